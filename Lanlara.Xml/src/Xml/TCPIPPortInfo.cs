using System;
using System.Net;
using System.Net.Sockets;

namespace Lanlara.Xml
{
    /// <summary>
    /// A TCP port setting given as one port ("8688") or as a range of ports ("8688-8699").
    /// </summary>
    public class TCPIPPortInfo
    {
        private int firstPort = -1;
        private int lastPort = -1;

        /// <summary>
        /// The port when the setting is one port, -1 when it is a range.
        /// </summary>
        public int SinglePort
        {
            get { return firstPort == lastPort ? firstPort : -1; }
        }

        /// <summary>
        /// Reads "port" or "first-last"; false when the text is no port or range of ports 1..65535.
        /// </summary>
        public bool Parse(string text)
        {
            firstPort = lastPort = -1;
            if (string.IsNullOrEmpty(text))
                return false;

            string[] parts = text.Split('-');
            int first, last;
            if (parts.Length > 2 || !int.TryParse(parts[0].Trim(), out first))
                return false;
            if (parts.Length == 1)
                last = first;
            else if (!int.TryParse(parts[1].Trim(), out last))
                return false;
            if (first < IPEndPoint.MinPort + 1 || last > IPEndPoint.MaxPort || first > last)
                return false;

            firstPort = first;
            lastPort = last;
            return true;
        }

        /// <summary>
        /// The first port of the setting that no socket listens on, or -1.
        /// </summary>
        public int GetFreePort()
        {
            if (firstPort == -1)
                return -1;
            for (int port = firstPort; port <= lastPort; port++)
            {
                var listener = new TcpListener(IPAddress.Any, port);
                try
                {
                    listener.Start();
                    return port;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    listener.Stop();
                }
            }
            return -1;
        }
    }
}
