using System;
using System.Collections.Generic;

namespace Lanlara.Ftp.General
{
    /// <summary>
    /// The users the FTP server accepts, each with a password and the folder that is the root of
    /// what the user sees. One set for the process.
    /// </summary>
    public class UserData
    {
        private class User
        {
            public string Password = "";
            public string StartingDirectory = "";
        }

        private static readonly UserData instance = new UserData();
        private readonly Dictionary<string, User> users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);

        public static UserData Get()
        {
            return instance;
        }

        public void RemoveAllUsers()
        {
            lock (users)
                users.Clear();
        }

        public void AddUser(string name)
        {
            lock (users)
                users[name] = new User();
        }

        public void SetUserPassword(string name, string password)
        {
            lock (users)
                users[name].Password = password ?? "";
        }

        public void SetUserStartingDirectory(string name, string directory)
        {
            lock (users)
                users[name].StartingDirectory = directory;
        }

        /// <summary>
        /// The user's starting directory when the name and password match, otherwise null.
        /// </summary>
        internal string Login(string name, string password)
        {
            lock (users)
            {
                User user;
                if (name != null && users.TryGetValue(name, out user) && user.Password == (password ?? ""))
                    return user.StartingDirectory;
                return null;
            }
        }
    }
}
