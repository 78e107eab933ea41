using System.Windows.Forms;

namespace Lanlara.ConfigMaster.Plugin
{
    /// <summary>
    /// SSL of one loading channel: on or off, whether the terminal must show a client
    /// certificate, and the common name of the certificate the loader presents.
    /// </summary>
    public class SSLDialog : ParamsDialog
    {
        private readonly CheckBox useSSL;
        private readonly CheckBox useClientAuth;
        private readonly TextBox certCommonName;

        public SSLDialog() : base("SSLParams")
        {
            useSSL = AddCheck("UseSSL");
            useClientAuth = AddCheck("UseClientAuthSSL");
            certCommonName = AddText("SSLCertCommonName");
            EndRows();
        }

        public bool IsUseSSL { get { return useSSL.Checked; } set { useSSL.Checked = value; } }
        public bool IsUseClientAuthSSL { get { return useClientAuth.Checked; } set { useClientAuth.Checked = value; } }
        public string SSLCertCommonName { get { return certCommonName.Text; } set { certCommonName.Text = value; } }
    }
}
