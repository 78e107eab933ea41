/*
 * Holds at most one open report window in the static instance field. The first call to Show builds
 * it and shows it modelessly, owned by the given parent. Every later call reuses that window: it
 * swaps in the new text, makes it visible, restores it if minimized and focuses it. Closing the
 * form resets the field, so the next Show builds a new window instead of reusing a closed one.
 */
using System.Drawing;
using System.Windows.Forms;
using Lanlara.Xml.UI;

namespace Lanlara.PublishPlugIn
{
    /// <summary>
    /// Single-instance window showing a verify report as text; Show reuses the open window and
    /// the instance is cleared when the form closes.
    /// </summary>
    public class VerifyResultDetails : LocalizableDialog
    {
        private static VerifyResultDetails instance;
        private readonly TextBox reportTextBox;

        private VerifyResultDetails()
        {
            // With WordWrap off and both scroll bars on, long report lines stay whole and scroll
            // sideways.
            reportTextBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
            Controls.Add(reportTextBox);
            ClientSize = new Size(492, 373);
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "%VerifyResultDetails_PlugIn%";
            // Without this reset, Show would keep returning a closed form.
            FormClosed += (sender, e) => instance = null;
            Localize();
        }

        internal static VerifyResultDetails Instance
        {
            get { return instance; }
        }

        public string Report
        {
            get { return reportTextBox.Text; }
            set { reportTextBox.Text = value; }
        }

        public static void Show(string report, IWin32Window parent)
        {
            if (instance == null)
            {
                instance = new VerifyResultDetails();
                // Show(parent) is modeless, so the caller keeps running while the report stays
                // open.
                instance.Show(parent);
            }
            instance.Report = report;
            instance.Visible = true;
            // Restores a minimized window so the new report can be seen.
            instance.WindowState = FormWindowState.Normal;
            instance.Focus();
        }
    }
}
