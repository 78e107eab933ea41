/*
 * Each operation builds a fresh FtpWebRequest in CreateRequest against the base URI, with the
 * stored credentials, binary mode and no keep-alive. Execute sends that request, and callers
 * dispose the response it returns. Listing parses each LIST line as either the Unix or the DOS
 * format. Transfers copy streams between the local file and the server, then raise
 * OnFileDownloaded or OnFileUploaded with the outcome whether or not the call succeeded. Every
 * public method catches its own exceptions. Apart from the events, the instance holds only values
 * that are fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Lanlara.LogRoute;

namespace Lanlara.Xml
{
    /// <summary>
    /// FTP client of a publish folder on an FTP server, given as "host:port" (optionally followed
    /// by a folder). Remote names are relative to that folder, with '\' or '/' between folders.
    /// A failed call is logged and answered with false (null, -1), and with the server's status
    /// code where the server gave one.
    /// </summary>
    public class FTPWrapper
    {
        public class FTPFileInfo
        {
            public string Name;
            public bool IsDirectory;
        }

        public delegate void FileTransferHandler(string fileName, bool result);

        public event FileTransferHandler OnFileDownloaded;

        public event FileTransferHandler OnFileUploaded;

        /// <summary>
        /// Group 1 is the first permission character: 'd' for a directory, '-' for a file, 'l' for
        /// a link, which is reported as not a directory. Seven fields are skipped (link count,
        /// owner, group, numeric size and three date and time fields), and the rest of the line
        /// becomes the name, so names with spaces survive.
        /// </summary>
        private static readonly Regex unixListLine = new Regex(@"^([-dl])\S*\s+\S+\s+\S+\s+\S+\s+\d+\s+\S+\s+\S+\s+\S+\s(.+)$");
        /// <summary>
        /// Group 1 is "&lt;DIR&gt;" or a size after the date and AM/PM time, and group 2 is the
        /// name. Lines that match neither pattern, such as a "total" header, are skipped.
        /// </summary>
        private static readonly Regex dosListLine = new Regex(@"^\d\d-\d\d-\d\d\s+\d\d:\d\d\s*[AP]M\s+(<DIR>|\d+)\s+(.+)$", RegexOptions.IgnoreCase);

        private readonly string baseUri;
        private readonly NetworkCredential credential;

        public FTPWrapper(string addressPort, string login, string password)
        {
            baseUri = "ftp://" + addressPort.Trim().Replace('\\', '/').TrimEnd('/') + "/";
            credential = new NetworkCredential(login, password);
        }

        public List<FTPFileInfo> GetDirectoryList()
        {
            try
            {
                List<FTPFileInfo> files = new List<FTPFileInfo>();
                // An empty remote name lists the base folder itself.
                using (FtpWebResponse response = Execute("", WebRequestMethods.Ftp.ListDirectoryDetails))
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Match unix = unixListLine.Match(line);
                        // Both patterns are tried on each line; when both match, the Unix result
                        // is used.
                        Match dos = dosListLine.Match(line);
                        if (unix.Success)
                            files.Add(new FTPFileInfo { Name = unix.Groups[2].Value, IsDirectory = unix.Groups[1].Value == "d" });
                        else if (dos.Success)
                            files.Add(new FTPFileInfo { Name = dos.Groups[2].Value, IsDirectory = dos.Groups[1].Value == "<DIR>" });
                    }
                }
                return files;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                return null;
            }
        }

        public long GetFileSize(string fileName)
        {
            try
            {
                using (FtpWebResponse response = Execute(fileName, WebRequestMethods.Ftp.GetFileSize))
                {
                    // The SIZE reply is exposed as ContentLength, and -1 is also the failure
                    // answer.
                    return response.ContentLength;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                return -1;
            }
        }

        public bool DownloadFile(string remoteFileName, string localFileName, out FtpStatusCode statusCode)
        {
            bool result = false;
            // Stays Undefined when the failure came before any server response.
            statusCode = FtpStatusCode.Undefined;
            try
            {
                using (FtpWebResponse response = Execute(remoteFileName, WebRequestMethods.Ftp.DownloadFile))
                {
                    using (Stream input = response.GetResponseStream())
                    using (Stream output = File.Create(localFileName))
                    {
                        input.CopyTo(output);
                    }
                    // The status is read only after the data stream has been copied and closed.
                    statusCode = response.StatusCode;
                    result = true;
                }
            }
            catch (Exception ex)
            {
                statusCode = GetStatusCode(ex, statusCode);
                Log.Write(ex);
            }
            // Raised for success and failure alike, after any exception has been logged.
            if (OnFileDownloaded != null)
                OnFileDownloaded(remoteFileName, result);
            return result;
        }

        public bool UploadFile(string localFileName, out FtpStatusCode statusCode)
        {
            // The remote name is the local file name without its folder, and the transfer is
            // binary.
            return UploadFile(localFileName, Path.GetFileName(localFileName), out statusCode, true);
        }

        public bool UploadFile(string localFileName, string remoteFileName, out FtpStatusCode statusCode, bool binary)
        {
            bool result = false;
            statusCode = FtpStatusCode.Undefined;
            try
            {
                FtpWebRequest request = CreateRequest(remoteFileName, WebRequestMethods.Ftp.UploadFile);
                // False sends the file in ASCII mode, which lets the server convert line endings.
                request.UseBinary = binary;
                using (Stream input = File.OpenRead(localFileName))
                using (Stream output = request.GetRequestStream())
                {
                    input.CopyTo(output);
                }
                // The response is requested after the request stream is closed, and it carries the
                // server's final status for the upload.
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    statusCode = response.StatusCode;
                    result = true;
                }
            }
            catch (Exception ex)
            {
                statusCode = GetStatusCode(ex, statusCode);
                Log.Write(ex);
            }
            if (OnFileUploaded != null)
                OnFileUploaded(remoteFileName, result);
            return result;
        }

        public bool DeleteFile(string fileName)
        {
            return ExecuteSimple(fileName, WebRequestMethods.Ftp.DeleteFile);
        }

        public bool CreateDirectory(string directoryName)
        {
            return ExecuteSimple(directoryName, WebRequestMethods.Ftp.MakeDirectory);
        }

        public bool RemoveDirectory(string directoryName)
        {
            return ExecuteSimple(directoryName, WebRequestMethods.Ftp.RemoveDirectory);
        }

        private FtpWebRequest CreateRequest(string remoteName, string method)
        {
            // Leading slashes are trimmed so that "/a/b.txt" and "a\b.txt" both give baseUri +
            // "a/b.txt" and not a double slash.
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(baseUri + remoteName.Replace('\\', '/').TrimStart('/'));
            request.Method = method;
            request.Credentials = credential;
            request.UseBinary = true;
            // Each request uses its own control connection, which is closed afterwards.
            request.KeepAlive = false;
            return request;
        }

        private FtpWebResponse Execute(string remoteName, string method)
        {
            return (FtpWebResponse)CreateRequest(remoteName, method).GetResponse();
        }

        private bool ExecuteSimple(string remoteName, string method)
        {
            try
            {
                // The response is disposed at once; success means only that GetResponse did not
                // throw.
                using (Execute(remoteName, method))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, at Debug level, whereas the other methods log the
                // whole exception.
                Log.Write(ex.Message, Log.LogLevel.Debug);
                return false;
            }
        }

        private static FtpStatusCode GetStatusCode(Exception ex, FtpStatusCode statusCode)
        {
            WebException webException = ex as WebException;
            // A server code exists only when the exception is a WebException carrying an
            // FtpWebResponse; a local file error in UploadFile, for example, keeps the passed
            // Undefined.
            FtpWebResponse response = webException != null ? webException.Response as FtpWebResponse : null;
            return response != null ? response.StatusCode : statusCode;
        }
    }
}
