/*
 * Wraps four Zontalk timing and count values in int properties over numeric controls that the base
 * dialog's AddNumber creates in the constructor, reading and writing those controls directly.
 */
using System.Windows.Forms;

namespace Lanlara.ConfigMaster.Plugin
{
    /// <summary>
    /// The Zontalk protocol's loading parameters: ENQ pings and timeout, response timeout and the
    /// pause between sends.
    /// </summary>
    public class ZontalkParamsDialog : ParamsDialog
    {
        private readonly NumericUpDown maxPingEnqCount;
        private readonly NumericUpDown enqTimeout;
        private readonly NumericUpDown timeoutResponse;
        private readonly NumericUpDown sendPause;

        public ZontalkParamsDialog() : base("ZontalkParams")
        {
            maxPingEnqCount = AddNumber("ZontalkMaxPingENQCount");
            enqTimeout = AddNumber("ZontalkENQTimeout");
            timeoutResponse = AddNumber("ZontalkTimeoutResponse");
            sendPause = AddNumber("ZontalkSendPause");
            EndRows();
        }

        /// <summary>
        /// As in SAParamsDialog, each getter truncates the control's decimal Value to an int. Each
        /// setter throws when the number falls outside the control's range.
        /// </summary>
        public int MaxPingENQCount { get { return (int)maxPingEnqCount.Value; } set { maxPingEnqCount.Value = value; } }
        public int ENQTimeout { get { return (int)enqTimeout.Value; } set { enqTimeout.Value = value; } }
        public int TimeoutResponse { get { return (int)timeoutResponse.Value; } set { timeoutResponse.Value = value; } }
        public int SendPause { get { return (int)sendPause.Value; } set { sendPause.Value = value; } }
    }
}
