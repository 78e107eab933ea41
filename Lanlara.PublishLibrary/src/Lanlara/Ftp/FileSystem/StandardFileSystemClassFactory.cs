using System;
using System.Collections.Generic;
using System.IO;

namespace Lanlara.Ftp.FileSystem
{
    /// <summary>
    /// Gives each FTP session the local disk below its user's starting directory.
    /// </summary>
    public class StandardFileSystemClassFactory
    {
        internal StandardFileSystem Create(string startingDirectory)
        {
            return new StandardFileSystem(startingDirectory);
        }
    }

    /// <summary>
    /// The local disk seen from a root folder: the FTP path "/a/b.txt" is the file a\b.txt below
    /// the root, and ".." never leads above the root.
    /// </summary>
    internal class StandardFileSystem
    {
        private readonly string root;

        public StandardFileSystem(string root)
        {
            this.root = root.TrimEnd('\\', '/');
        }

        /// <summary>
        /// The absolute FTP path of path (absolute, or relative to currentDirectory).
        /// </summary>
        public string GetPath(string currentDirectory, string path)
        {
            List<string> parts = new List<string>();
            string full = path.StartsWith("/") ? path : currentDirectory + "/" + path;
            foreach (string part in full.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == "..")
                {
                    if (parts.Count > 0)
                        parts.RemoveAt(parts.Count - 1);
                }
                else if (part != ".")
                {
                    parts.Add(part);
                }
            }
            return "/" + string.Join("/", parts.ToArray());
        }

        public string GetLocalPath(string ftpPath)
        {
            return ftpPath == "/" ? root : root + ftpPath.Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
