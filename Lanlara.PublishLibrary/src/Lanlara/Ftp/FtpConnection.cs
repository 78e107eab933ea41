/*
 * Runs one FTP client session on its own background thread. Run reads CRLF command lines from the
 * control connection and hands each to Process. Process answers session commands directly; once
 * PASS has produced a file system, it maps the argument to an FTP path and a local path before
 * handling file commands. Listings and file copies go through Transfer, which opens the data
 * connection set up by the latest PASV, EPSV or PORT, optionally wraps it in TLS, runs a callback
 * over it and then discards that setup, so every transfer needs a new one. AUTH TLS replaces the
 * control reader and writer with ones over an SslStream.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using Lanlara.Ftp.FileSystem;
using Lanlara.Ftp.General;

namespace Lanlara.Ftp
{
    /// <summary>
    /// One client of the FTP server: reads its commands on the control connection and answers
    /// them (RFC 959 with SIZE, MDTM, EPSV and AUTH TLS), sending files over passive or active
    /// data connections in binary.
    /// </summary>
    internal class FtpConnection
    {
        /// <summary>
        /// UTF-8 without a byte order mark, so neither replies nor listings begin with BOM bytes on
        /// the wire.
        /// </summary>
        private static readonly Encoding encoding = new UTF8Encoding(false);

        private readonly FtpServer server;
        private readonly TcpClient control;
        /// <summary>
        /// Kept so AUTH can wrap the current stream in TLS; after AUTH it is the SslStream.
        /// </summary>
        private Stream controlStream;
        private StreamReader reader;
        private StreamWriter writer;
        /// <summary>
        /// Name from the latest USER, passed with the password to Login by PASS.
        /// </summary>
        private string user;
        /// <summary>
        /// Null until a successful PASS; USER sets it back to null, which logs the session out
        /// until the next PASS.
        /// </summary>
        private StandardFileSystem fileSystem;
        /// <summary>
        /// Absolute FTP path as produced by GetPath, reset to "/" on each login.
        /// </summary>
        private string currentDirectory = "/";
        /// <summary>
        /// At most one of these two holds the data-connection setup: PASV and EPSV clear the
        /// endpoint, PORT stops the listener, and Transfer clears both once it ends.
        /// </summary>
        private TcpListener passiveListener;
        private IPEndPoint activeEndPoint;
        /// <summary>
        /// Set only by PROT P on a server that has a certificate; makes Transfer wrap each data
        /// connection in TLS.
        /// </summary>
        private bool protectData;
        /// <summary>
        /// Local path remembered by RNFR and used by the next RNTO.
        /// </summary>
        private string renameFrom;

        public FtpConnection(FtpServer server, int id, TcpClient control)
        {
            this.server = server;
            this.control = control;
            Id = id;
        }

        public int Id { get; private set; }

        public void Start()
        {
            // A background thread, so open sessions do not keep the process alive.
            new Thread(Run) { Name = "FtpServer::Connection" + Id, IsBackground = true }.Start();
        }

        public void Close()
        {
            control.Close();
        }

        private void Run()
        {
            try
            {
                SetControlStream(control.GetStream());
                FtpServerMessageHandler.SendLog(Id, "connected from " + control.Client.RemoteEndPoint);
                Reply(220, "Service ready");
                string line;
                // ReadLine returns null when the client closes the control connection, which ends
                // the session normally.
                while ((line = reader.ReadLine()) != null)
                {
                    try
                    {
                        if (!Process(line))
                            break;
                    }
                    catch (Exception ex)
                    {
                        // Stream and socket failures end the session; any other error in a single
                        // command is logged and answered with 451, and the loop goes on.
                        if (ex is IOException || ex is ObjectDisposedException)
                            throw;
                        FtpServerMessageHandler.SendError(Id, ex);
                        Reply(451, "Local error");
                    }
                }
            }
            catch (Exception ex)
            {
                // I/O errors here are the connection going away, so only other exceptions are
                // reported.
                if (!(ex is IOException || ex is ObjectDisposedException))
                    FtpServerMessageHandler.SendError(Id, ex);
            }
            finally
            {
                // Runs however the session ends, so the passive port is released and the server
                // drops this connection.
                StopPassive();
                control.Close();
                server.Closed(this);
            }
        }

        private void SetControlStream(Stream stream)
        {
            controlStream = stream;
            // Called again after AUTH so that both directions go through the TLS stream.
            reader = new StreamReader(stream, encoding);
            // AutoFlush sends each reply at once; FTP requires CRLF line ends.
            writer = new StreamWriter(stream, encoding) { NewLine = "\r\n", AutoFlush = true };
        }

        private void Reply(int code, string text)
        {
            FtpServerMessageHandler.SendLog(Id, code + " " + text);
            writer.WriteLine(code + " " + text);
        }

        /// <summary>
        /// Answers one command line; false after QUIT.
        /// </summary>
        private bool Process(string line)
        {
            // The command is the text before the first space, upper-cased; the argument is
            // everything after it, untrimmed. Example: "retr /a b.txt" gives command "RETR" and
            // argument "/a b.txt".
            int space = line.IndexOf(' ');
            string command = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
            string argument = space < 0 ? "" : line.Substring(space + 1);
            // The password is masked in the log.
            FtpServerMessageHandler.SendLog(Id, command == "PASS" ? "PASS ***" : line);

            switch (command)
            {
                case "QUIT":
                    Reply(221, "Goodbye");
                    return false;
                case "USER":
                    user = argument;
                    fileSystem = null;
                    Reply(331, "Password required");
                    return true;
                case "PASS":
                    // Yields the user's starting directory, or null when the name and password are
                    // not accepted.
                    string startingDirectory = UserData.Get().Login(user, argument);
                    if (startingDirectory == null)
                    {
                        Reply(530, "Login incorrect");
                        return true;
                    }
                    fileSystem = server.CreateFileSystem(startingDirectory);
                    currentDirectory = "/";
                    Reply(230, "Logged in");
                    return true;
                case "AUTH":
                    if (server.Certificate == null || !argument.Trim().Equals("TLS", StringComparison.OrdinalIgnoreCase))
                    {
                        Reply(504, "Not supported");
                        return true;
                    }
                    // The 234 reply must go out in plain text before the handshake, since the
                    // client starts TLS only after reading it.
                    Reply(234, "Starting TLS");
                    SslStream ssl = new SslStream(controlStream, false);
                    // TLS 1.2 only, with no revocation check; the server's ClientAuthentication
                    // flag decides whether a client certificate is required.
                    ssl.AuthenticateAsServer(server.Certificate, server.ClientAuthentication, SslProtocols.Tls12, false);
                    SetControlStream(ssl);
                    return true;
                case "PBSZ":
                    Reply(200, "PBSZ=0");
                    return true;
                case "PROT":
                    // Only P with a certificate turns protection on. C answers 200 and turns it
                    // off. Anything else, including P on a server without a certificate, gets 536
                    // and also leaves protection off.
                    protectData = server.Certificate != null && argument.Trim().ToUpperInvariant() == "P";
                    Reply(protectData || argument.Trim().ToUpperInvariant() == "C" ? 200 : 536, "Protection level " + argument);
                    return true;
                case "FEAT":
                    // A multi-line reply: "211-" opens it, each feature goes on its own
                    // space-indented line, and Reply closes it with "211 End". Only that last line
                    // is logged.
                    writer.WriteLine("211-Features:");
                    writer.WriteLine(" SIZE");
                    writer.WriteLine(" MDTM");
                    writer.WriteLine(" EPSV");
                    writer.WriteLine(" UTF8");
                    if (server.Certificate != null)
                        writer.WriteLine(" AUTH TLS\r\n PBSZ\r\n PROT");
                    Reply(211, "End");
                    return true;
                case "SYST":
                    Reply(215, "UNIX Type: L8");
                    return true;
                case "NOOP":
                // Accepted without effect; files are always sent byte for byte.
                case "OPTS":
                case "TYPE":
                case "MODE":
                case "STRU":
                    Reply(200, "OK");
                    return true;
            }

            // Every command handled below requires a login.
            if (fileSystem == null)
            {
                Reply(530, "Not logged in");
                return true;
            }

            // Computed for every remaining command, even those that ignore their argument; an
            // empty argument resolves to the current directory.
            string path = fileSystem.GetPath(currentDirectory, argument);
            string localPath = fileSystem.GetLocalPath(path);
            switch (command)
            {
                case "PWD":
                case "XPWD":
                    Reply(257, "\"" + currentDirectory + "\" is the current directory");
                    break;
                case "CWD":
                case "XCWD":
                case "CDUP":
                    if (command == "CDUP")
                        path = fileSystem.GetPath(currentDirectory, "..");
                    if (Directory.Exists(fileSystem.GetLocalPath(path)))
                    {
                        currentDirectory = path;
                        Reply(250, "Directory changed to " + path);
                    }
                    else
                        Reply(550, "No such directory");
                    break;
                case "PASV":
                case "EPSV":
                    StopPassive();
                    activeEndPoint = null;
                    // The passive address is the local address the client reached. An IPv4-mapped
                    // IPv6 address is turned back into IPv4 so PASV can print it as four numbers.
                    IPAddress address = ((IPEndPoint)control.Client.LocalEndPoint).Address;
                    if (address.IsIPv4MappedToIPv6)
                        address = address.MapToIPv4();
                    passiveListener = server.OpenPassiveListener(address);
                    int port = ((IPEndPoint)passiveListener.LocalEndpoint).Port;
                    if (command == "EPSV")
                        Reply(229, "Entering Extended Passive Mode (|||" + port + "|)");
                    else
                        Reply(227, string.Format("Entering Passive Mode ({0},{1},{2})", address.ToString().Replace('.', ','), port >> 8, port & 0xFF));
                    break;
                case "PORT":
                    string[] numbers = argument.Split(',');
                    StopPassive();
                    activeEndPoint = new IPEndPoint(IPAddress.Parse(string.Join(".", numbers, 0, 4)),
                        int.Parse(numbers[4]) * 256 + int.Parse(numbers[5]));
                    Reply(200, "PORT command successful");
                    break;
                case "LIST":
                case "NLST":
                    // An argument starting with "-" is taken as ls options such as "-la", so the
                    // current directory is listed.
                    string listPath = argument.StartsWith("-") ? currentDirectory : path;
                    SendList(command == "NLST", fileSystem.GetLocalPath(listPath));
                    break;
                case "SIZE":
                    // The host is asked before the file is checked; a refusal, or an exception in
                    // the host, gives the same 550 as a missing file.
                    if (Ask(server.FireFileGetSize, path) && File.Exists(localPath))
                        Reply(213, new FileInfo(localPath).Length.ToString());
                    else
                        Reply(550, "File not available");
                    break;
                case "MDTM":
                    if (File.Exists(localPath))
                        Reply(213, File.GetLastWriteTimeUtc(localPath).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                    else
                        Reply(550, "File not available");
                    break;
                case "RETR":
                    if (Ask(server.FireFileDownloading, path) && File.Exists(localPath))
                        SendFile(path, localPath);
                    else
                        Reply(550, "File not available");
                    break;
                case "STOR":
                    // File.Create replaces an existing file at the target.
                    ReceiveFile(path, localPath);
                    break;
                case "DELE":
                    if (File.Exists(localPath))
                    {
                        File.Delete(localPath);
                        Reply(250, "File deleted");
                    }
                    else
                        Reply(550, "File not available");
                    break;
                case "MKD":
                case "XMKD":
                    if (Directory.Exists(localPath) || File.Exists(localPath))
                        Reply(550, "Already exists");
                    else
                    {
                        Directory.CreateDirectory(localPath);
                        Reply(257, "\"" + path + "\" created");
                    }
                    break;
                case "RMD":
                case "XRMD":
                    // Only an empty directory is removed, and never the root of the user's tree.
                    if (Directory.Exists(localPath) && Directory.GetFileSystemEntries(localPath).Length == 0 && path != "/")
                    {
                        Directory.Delete(localPath);
                        Reply(250, "Directory removed");
                    }
                    else
                        Reply(550, "Directory not removed");
                    break;
                case "RNFR":
                    // The source is remembered only if a file or directory exists there; otherwise
                    // any earlier RNFR is forgotten.
                    renameFrom = File.Exists(localPath) || Directory.Exists(localPath) ? localPath : null;
                    Reply(renameFrom != null ? 350 : 550, renameFrom != null ? "Ready for RNTO" : "File not available");
                    break;
                case "RNTO":
                    if (renameFrom == null)
                        Reply(503, "RNFR first");
                    else
                    {
                        // Moves as a directory or a file depending on what the source is;
                        // localPath is the RNTO target.
                        if (Directory.Exists(renameFrom))
                            Directory.Move(renameFrom, localPath);
                        else
                            File.Move(renameFrom, localPath);
                        // Cleared only after a successful move; if the move throws, the source
                        // stays remembered for another RNTO.
                        renameFrom = null;
                        Reply(250, "Renamed");
                    }
                    break;
                default:
                    Reply(502, "Command not implemented");
                    break;
            }
            return true;
        }

        /// <summary>
        /// The host's answer; a host that throws refuses.
        /// </summary>
        private bool Ask(Func<int, string, bool> question, string path)
        {
            try
            {
                // The callback receives the session Id and the FTP path.
                return question(Id, path);
            }
            catch (Exception ex)
            {
                FtpServerMessageHandler.SendError(Id, ex);
                return false;
            }
        }

        private void SendList(bool namesOnly, string localPath)
        {
            StringBuilder list = new StringBuilder();
            FileSystemInfo[] entries;
            // A directory lists its entries; a single file lists just itself.
            if (Directory.Exists(localPath))
                entries = new DirectoryInfo(localPath).GetFileSystemInfos();
            else if (File.Exists(localPath))
                entries = new FileSystemInfo[] { new FileInfo(localPath) };
            else
            {
                Reply(550, "No such file or directory");
                return;
            }
            foreach (FileSystemInfo entry in entries)
            {
                FileInfo file = entry as FileInfo;
                if (namesOnly)
                    list.Append(entry.Name).Append("\r\n");
                else
                    list.AppendFormat(CultureInfo.InvariantCulture, "{0}rw-r--r-- 1 ftp ftp {1} {2:MMM dd HH:mm} {3}\r\n",
                        file != null ? '-' : 'd', file != null ? file.Length : 0, entry.LastWriteTime, entry.Name);
            }
            // The whole listing is built in memory first, then written as UTF-8 over the data
            // connection.
            Transfer(null, data => { byte[] bytes = encoding.GetBytes(list.ToString()); data.Write(bytes, 0, bytes.Length); });
        }

        private void SendFile(string path, string localPath)
        {
            bool succeeded = Transfer(path, data =>
            {
                using (FileStream file = File.OpenRead(localPath))
                    Copy(path, file, data, file.Length);
            });
            // The host hears whether the download succeeded after the 226 or 426 reply has been
            // sent.
            server.FireFileDownloaded(Id, path, succeeded);
        }

        private void ReceiveFile(string path, string localPath)
        {
            bool succeeded = Transfer(path, data =>
            {
                using (FileStream file = File.Create(localPath))
                    Copy(path, data, file, 0);
            });
            server.FireFileUploaded(Id, path, succeeded);
        }

        private void Copy(string path, Stream from, Stream to, long size)
        {
            // Copies in 64 KiB chunks and reports the running total after each chunk, until Read
            // returns 0.
            byte[] buffer = new byte[65536];
            long done = 0;
            int read;
            while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                to.Write(buffer, 0, read);
                done += read;
                server.FireProgress(Id, path, done, size);
            }
        }

        /// <summary>
        /// Opens the data connection, runs the transfer over it and closes it, answering 150 and
        /// then 226, or the failure.
        /// </summary>
        private bool Transfer(string path, Action<Stream> transfer)
        {
            Reply(150, "Opening data connection");
            TcpClient data = null;
            try
            {
                if (passiveListener != null)
                {
                    // If no client is waiting yet, Poll waits up to 30,000,000 microseconds (30
                    // seconds) for one before giving up.
                    if (!passiveListener.Pending() && !passiveListener.Server.Poll(30000000, SelectMode.SelectRead))
                        throw new IOException("No data connection");
                    data = passiveListener.AcceptTcpClient();
                }
                else if (activeEndPoint != null)
                {
                    // Active mode: the server connects out to the address given by PORT.
                    data = new TcpClient(activeEndPoint.AddressFamily);
                    data.Connect(activeEndPoint);
                }
                else
                {
                    Reply(425, "Use PORT or PASV first");
                    return false;
                }
                Stream stream = data.GetStream();
                if (protectData)
                {
                    SslStream ssl = new SslStream(stream, false);
                    ssl.AuthenticateAsServer(server.Certificate, server.ClientAuthentication, SslProtocols.Tls12, false);
                    stream = ssl;
                }
                // Disposing the stream closes the data connection, which signals end of file to
                // the client in stream mode.
                using (stream)
                    transfer(stream);
                Reply(226, "Transfer complete");
                return true;
            }
            catch (Exception ex)
            {
                FtpServerMessageHandler.SendError(Id, ex);
                Reply(426, "Transfer aborted");
                return false;
            }
            finally
            {
                if (data != null)
                    data.Close();
                // A passive listener or PORT address serves one transfer only, whether it
                // succeeded or failed.
                StopPassive();
                activeEndPoint = null;
            }
        }

        private void StopPassive()
        {
            // Safe to call repeatedly; it does nothing once the listener is gone.
            if (passiveListener != null)
            {
                passiveListener.Stop();
                passiveListener = null;
            }
        }
    }
}
