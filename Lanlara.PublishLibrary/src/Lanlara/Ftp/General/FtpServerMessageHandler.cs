using System;

namespace Lanlara.Ftp.General
{
    /// <summary>
    /// What the FTP server tells its host: messages for the user (a message name and its
    /// parameters), errors, and the protocol log, each with the connection id (0 for the server).
    /// </summary>
    public static class FtpServerMessageHandler
    {
        public delegate void MessageEventHandler(int nId, string sMessage, params string[] param);

        public delegate void ErrorEventHandler(int nId, Exception e);

        public delegate void LogEventHandler(int nId, string sMessage);

        public static event MessageEventHandler Message;

        public static event ErrorEventHandler Error;

        public static event LogEventHandler Log;

        internal static void SendMessage(int nId, string sMessage, params string[] param)
        {
            MessageEventHandler handler = Message;
            if (handler != null)
                handler(nId, sMessage, param);
        }

        internal static void SendError(int nId, Exception e)
        {
            ErrorEventHandler handler = Error;
            if (handler != null)
                handler(nId, e);
        }

        internal static void SendLog(int nId, string sMessage)
        {
            LogEventHandler handler = Log;
            if (handler != null)
                handler(nId, sMessage);
        }
    }
}
