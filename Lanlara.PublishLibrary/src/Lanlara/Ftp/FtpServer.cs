/*
 * Runs an FTP server. Start binds a listener on the lowest port and starts a background thread
 * that accepts clients. Each client is wrapped in an FtpConnection with a new id and kept in a
 * shared list until Closed removes it. Connections call back into the server for three things: a
 * file system for the user's starting directory, a passive data listener, and the host's events,
 * where the check events return the host's answer. Start must come before Stop, and Stop ends the
 * accept loop before closing the connections that are still open.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Lanlara.Ftp.FileSystem;
using Lanlara.Ftp.General;

namespace Lanlara.Ftp
{
    /// <summary>
    /// The FTP server terminals load from: it listens on the lowest port of its range and opens
    /// passive data connections on the ports above it. Users, passwords and starting directories
    /// come from UserData. The host is asked before a file is sized or downloaded (it may refuse
    /// by setting the flag to false) and told when a transfer ends and a connection closes.
    /// </summary>
    public class FtpServer
    {
        public delegate void FileTransferredHandler(int connectionId, string fileName, bool succeeded);

        /// <summary>
        /// The handler receives succeeded already set to true and may set it to false to refuse.
        /// With several handlers, all of them share the one variable, so the last one to write
        /// decides.
        /// </summary>
        public delegate void FileCheckHandler(int connectionId, string fileName, ref bool succeeded);

        public delegate void ProgressHandler(int connectionId, string fileName, int currentProgress, int fileSize);

        public delegate void ConnectionClosedHandler(int connectionId);

        public event FileTransferredHandler OnFileDownloaded;
        public event FileTransferredHandler OnFileUploaded;
        public event FileCheckHandler OnFileDownloading;
        public event FileCheckHandler OnFileGetSize;
        public event ProgressHandler OnProgress;
        public event ConnectionClosedHandler ConnectionClosed;

        /// <summary>
        /// Used by CreateFileSystem to build the file system for each login.
        /// </summary>
        private readonly StandardFileSystemClassFactory fileSystemClassFactory;
        /// <summary>
        /// The open connections; its lock also guards nextPassivePort.
        /// </summary>
        private readonly List<FtpConnection> connections = new List<FtpConnection>();
        private TcpListener listener;
        private Thread listenThread;
        /// <summary>
        /// Starts at 0 and is incremented before use, so the first connection gets 1 and 0 stays
        /// free for messages about the server itself.
        /// </summary>
        private int lastConnectionId;
        private int portMin;
        private int portMax;
        /// <summary>
        /// The next port to try for a passive listener, cycling from portMin+1 through portMax.
        /// </summary>
        private int nextPassivePort;

        public FtpServer(StandardFileSystemClassFactory fileSystemClassFactory)
        {
            this.fileSystemClassFactory = fileSystemClassFactory;
        }

        /// <summary>
        /// The address the server listens on; all addresses of the machine unless set.
        /// </summary>
        public IPAddress ListenAddress { get; set; }

        /// <summary>
        /// Null unless Start was called with ssl.
        /// </summary>
        internal X509Certificate2 Certificate { get; private set; }

        internal bool ClientAuthentication { get; private set; }

        /// <summary>
        /// With ssl, clients may switch to TLS (AUTH TLS) with the certificate whose subject names
        /// sslCertificateCN, from the user's or the machine's personal store; without it the
        /// server does not start.
        /// </summary>
        public void Start(int portMin, int portMax, bool ssl, string sslCertificateCN, bool sslClientAuth)
        {
            this.portMin = portMin;
            this.portMax = portMax;
            // Passive ports begin one above the control port, because the main listener holds
            // portMin itself.
            nextPassivePort = portMin + 1;
            // FindCertificate throws when nothing matches, so a missing certificate stops Start
            // before anything listens.
            Certificate = ssl ? FindCertificate(sslCertificateCN) : null;
            ClientAuthentication = sslClientAuth;
            listener = new TcpListener(ListenAddress ?? IPAddress.Any, portMin);
            listener.Start();
            FtpServerMessageHandler.SendMessage(0, "FTPServerStarted", portMin.ToString());
            // A background thread does not keep the process alive if the host exits without
            // calling Stop.
            listenThread = new Thread(Listen) { Name = "FtpServer::Listen", IsBackground = true };
            listenThread.Start();
        }

        public void Stop()
        {
            // Makes Stop do nothing before Start and on a second call, since listener is cleared
            // at the end.
            if (listener == null)
                return;
            // Stopping the listener makes the blocked AcceptTcpClient throw, which ends the Listen
            // loop; Join then waits up to five seconds for that thread.
            listener.Stop();
            listenThread.Join(5000);
            FtpConnection[] open;
            // Closing from a copy lets entries leave the list (through Closed) while the loop
            // runs, and the lock is not held during Close.
            lock (connections)
                open = connections.ToArray();
            foreach (FtpConnection connection in open)
                connection.Close();
            listener = null;
        }

        private void Listen()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    // Blocks until a client connects; any exception, including the one caused by
                    // Stop, ends the thread.
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    break;
                }
                // The connection is in the list before it starts, so Stop and Closed can see it
                // from the moment it runs.
                FtpConnection connection = new FtpConnection(this, Interlocked.Increment(ref lastConnectionId), client);
                lock (connections)
                    connections.Add(connection);
                connection.Start();
            }
        }

        private static X509Certificate2 FindCertificate(string commonName)
        {
            // The current user's store is searched first, so a match there wins over one in the
            // machine store; within a store the first match in enumeration order is taken.
            foreach (StoreLocation location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                X509Store store = new X509Store(StoreName.My, location);
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    foreach (X509Certificate2 certificate in store.Certificates)
                    {
                        // Only certificates with a private key qualify, since the server has to
                        // sign in the TLS handshake. The name comparison is exact and
                        // case-sensitive.
                        if (certificate.HasPrivateKey && certificate.GetNameInfo(X509NameType.SimpleName, false) == commonName)
                            return certificate;
                    }
                }
                finally
                {
                    // The store is closed in finally, including when a match returns early.
                    store.Close();
                }
            }
            throw new InvalidOperationException("No certificate with a private key for " + commonName);
        }

        internal StandardFileSystem CreateFileSystem(string startingDirectory)
        {
            return fileSystemClassFactory.Create(startingDirectory);
        }

        /// <summary>
        /// A listener on the next free port above the control port, taken in turn.
        /// </summary>
        internal TcpListener OpenPassiveListener(IPAddress address)
        {
            // Example: portMin 2121 and portMax 2124 give 3 tries over 2122, 2123 and 2124, after
            // which the counter wraps back to 2122. When portMax equals portMin the loop never
            // runs and the call throws.
            int count = portMax - portMin;
            for (int i = 0; i < count; i++)
            {
                int port;
                lock (connections)
                {
                    port = nextPassivePort;
                    // The port is read and advanced under the lock, so two connections that open
                    // data channels at the same time get different ports.
                    nextPassivePort = port >= portMax ? portMin + 1 : port + 1;
                }
                // If the port is in use, Start throws SocketException and the loop tries the next
                // port.
                TcpListener passive = new TcpListener(address, port);
                try
                {
                    passive.Start();
                    return passive;
                }
                catch (SocketException)
                {
                }
            }
            // Reached only after every passive port has failed once.
            throw new InvalidOperationException("No free port for a data connection");
        }

        internal void Closed(FtpConnection connection)
        {
            lock (connections)
                connections.Remove(connection);
            // Raised after removal, so the handler runs when the server no longer lists the
            // connection.
            if (ConnectionClosed != null)
                ConnectionClosed(connection.Id);
        }

        internal bool FireFileGetSize(int connectionId, string fileName)
        {
            // Defaults to allowing the request, so with no subscriber the size request goes ahead.
            bool succeeded = true;
            if (OnFileGetSize != null)
                OnFileGetSize(connectionId, fileName, ref succeeded);
            return succeeded;
        }

        internal bool FireFileDownloading(int connectionId, string fileName)
        {
            // As in FireFileGetSize, the download goes ahead unless a handler sets the flag to
            // false.
            bool succeeded = true;
            if (OnFileDownloading != null)
                OnFileDownloading(connectionId, fileName, ref succeeded);
            return succeeded;
        }

        internal void FireFileDownloaded(int connectionId, string fileName, bool succeeded)
        {
            if (OnFileDownloaded != null)
                OnFileDownloaded(connectionId, fileName, succeeded);
        }

        internal void FireFileUploaded(int connectionId, string fileName, bool succeeded)
        {
            if (OnFileUploaded != null)
                OnFileUploaded(connectionId, fileName, succeeded);
        }

        internal void FireProgress(int connectionId, string fileName, long current, long size)
        {
            if (OnProgress != null)
                OnProgress(connectionId, fileName, (int)current, (int)size);
        }
    }
}
