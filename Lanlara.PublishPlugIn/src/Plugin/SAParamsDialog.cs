/*
 * Exposes the SA loading parameters as typed properties over controls that the base dialog's
 * AddNumber and AddCheck helpers create in the constructor. Each property reads and writes its
 * control directly, so values set before the dialog is shown appear in it, and reads return
 * whatever the controls hold at that moment.
 */
using System.Windows.Forms;

namespace Lanlara.ConfigMaster.Plugin
{
    /// <summary>
    /// The SA protocol's loading parameters: packet size and timeouts, NAK/ENQ counts, ENQ pause,
    /// byte timeout, and whether the loader works as the client.
    /// </summary>
    public class SAParamsDialog : ParamsDialog
    {
        private readonly NumericUpDown packetSize;
        private readonly NumericUpDown packetTimeout;
        private readonly NumericUpDown ackTimeout;
        private readonly NumericUpDown nakCount;
        private readonly NumericUpDown enqCount;
        private readonly NumericUpDown enqPause;
        private readonly NumericUpDown byteTimeout;
        private readonly CheckBox clientMode;

        /// <summary>
        /// Every AddNumber and AddCheck call comes before EndRows, which the constructor calls
        /// last, so any new row should be added above that call.
        /// </summary>
        public SAParamsDialog() : base("SAParams")
        {
            packetSize = AddNumber("SAPacketSize");
            packetTimeout = AddNumber("SAPacketTimeout");
            ackTimeout = AddNumber("SAACKTimeout");
            nakCount = AddNumber("SANAKCount");
            enqCount = AddNumber("SAENQCount");
            enqPause = AddNumber("SAENQPause");
            byteTimeout = AddNumber("SAByteTimeout");
            clientMode = AddCheck("SAClientMode");
            EndRows();
        }

        /// <summary>
        /// Value is a decimal, so each getter's int cast drops any fraction: 2.7 reads as 2. Each
        /// setter throws ArgumentOutOfRangeException when the number lies outside the control's
        /// Minimum to Maximum range.
        /// </summary>
        public int SAPacketSize { get { return (int)packetSize.Value; } set { packetSize.Value = value; } }
        public int SAPacketTimeout { get { return (int)packetTimeout.Value; } set { packetTimeout.Value = value; } }
        public int SAACKTimeout { get { return (int)ackTimeout.Value; } set { ackTimeout.Value = value; } }
        public int SANAKCount { get { return (int)nakCount.Value; } set { nakCount.Value = value; } }
        public int SAENQCount { get { return (int)enqCount.Value; } set { enqCount.Value = value; } }
        public int SAENQPause { get { return (int)enqPause.Value; } set { enqPause.Value = value; } }
        public int SAByteTimeout { get { return (int)byteTimeout.Value; } set { byteTimeout.Value = value; } }
        /// <summary>
        /// ClientMode maps to the check box alone, so unlike the numeric properties its setter has
        /// no range to break.
        /// </summary>
        public bool ClientMode { get { return clientMode.Checked; } set { clientMode.Checked = value; } }
    }
}
