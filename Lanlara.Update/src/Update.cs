/*
 * Finds newer versions of a named file, either in a configured folder or among files stored in a
 * database, and hands them to an embedded helper executable that does the replacement.
 * CheckForUpdates and CheckForRollback only record candidate paths in the instance's two lists.
 * DoUpdate and DoRollback then extract the helper and start it with those paths, so each check
 * must run before its matching Do call on the same instance. Before an update starts, each queued
 * file is copied into a Rollbacks subfolder named after its version, which is where
 * CheckForRollback later looks. Failures are logged and reported as false instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara.Xml;

namespace Lanlara.Update
{
    public class Update
    {
        /// <summary>
        /// When non-empty, updates are read from this folder; when null or empty, they are read
        /// from the database.
        /// </summary>
        private readonly string softFolderName;
        /// <summary>
        /// Filled by the update checks and read by DoUpdate; it keeps entries from every successful
        /// check made on this instance.
        /// </summary>
        private readonly UniqueList<string> pathToUpdate;
        /// <summary>
        /// Filled by CheckForRollback and passed to the helper by DoRollback.
        /// </summary>
        private readonly UniqueList<string> pathToRollback;
        private readonly DatabaseWrapper database;

        public Update(string folderName, DatabaseWrapper dbConnection)
        {
            softFolderName = folderName;
            database = dbConnection;
            pathToUpdate = new UniqueList<string>();
            pathToRollback = new UniqueList<string>();
        }

        public bool CheckForUpdates(string updateName, string oldVersion, out string newVersion)
        {
            if (!string.IsNullOrEmpty(softFolderName))
                return CheckForUpdatesInFolder(updateName, softFolderName, oldVersion, out newVersion);
            else
                return CheckForUpdatesInDatabase(updateName, oldVersion, out newVersion);
        }

        private bool CheckForUpdatesInDatabase(string updateName, string oldVersion, out string newVersion)
        {
            newVersion = null;
            var result = false;
            try
            {
                if (database.IsOpened)
                {
                    // Names are upper-cased before the lookup, so the temp copy below also gets
                    // the upper-cased name.
                    updateName = updateName.ToUpper();
                    if (database.CheckFileExists(updateName))
                    {
                        var file = database.LoadFile(updateName);
                        // The stored file is written to the temp folder, replacing any earlier
                        // copy, so the folder check can read its file version from disk.
                        var fullPath = Util.GetTempFolder(null, false) + updateName;
                        if (File.Exists(fullPath))
                            File.Delete(fullPath);
                        using (var writer = new BinaryWriter(File.Open(fullPath, FileMode.Create, FileAccess.Write)))
                            writer.Write(file);
                        result = CheckForUpdatesInFolder(updateName, Util.GetTempFolder(null, false), oldVersion, out newVersion);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        private bool CheckForUpdatesInFolder(string updateName, string folderName, string oldVersion, out string newVersion)
        {
            var result = false;
            newVersion = null;
            try
            {
                var fullPath = folderName + @"\" + updateName;

                if (File.Exists(fullPath))
                {
                    var newFileVersion = Util.GetFileVersion(fullPath);
                    // A malformed oldVersion throws here; the catch logs it and the method returns
                    // false.
                    var oldFileVersion = new Version(oldVersion);
                    if (oldFileVersion.CompareTo(newFileVersion) < 0)
                    {
                        pathToUpdate.Add(fullPath);
                        result = true;
                        newVersion = newFileVersion.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        public void DoUpdate()
        {
            try
            {
                // This is null when the resource is missing.
                var fullUpdateExePath = ExtractUpdatingApp();

                foreach (var updatePath in pathToUpdate)
                {
                    var fileVersion = Util.GetFileVersion(updatePath);
                    var fileRollbackPath = Util.GetTempFolder("Rollbacks", false) + fileVersion;
                    Directory.CreateDirectory(fileRollbackPath);
                    var rollbackPath = fileRollbackPath + @"\" + Path.GetFileName(updatePath);
                    File.Copy(updatePath, rollbackPath, true);
                }

                StartUpdatingProcess(fullUpdateExePath, pathToUpdate);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Extract updating app from resourses and copy it on temp folder 
        /// </summary>
        /// <returns>Full path to updating app</returns>
        private string ExtractUpdatingApp()
        {
            string fullUpdateExePath = null;
            // The executable is shipped as a manifest resource of this assembly and written to the
            // temp folder before each run.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Lanlara.Update.Lanlara.UpdateHelper.exe"))
            {
                if (stream != null)
                {
                    fullUpdateExePath = Util.GetTempFolder(null, false) + "Lanlara.UpdateHelper.exe";
                    if (File.Exists(fullUpdateExePath))
                        File.Delete(fullUpdateExePath);

                    var buffer = new byte[stream.Length];
                    stream.Read(buffer, 0, buffer.Length);
                    using (var writer = new BinaryWriter(File.Open(fullUpdateExePath, FileMode.Create, FileAccess.Write)))
                        writer.Write(buffer);
                }
            }
            return fullUpdateExePath;
        }

        private void StartUpdatingProcess(string fullUpdateExePath, UniqueList<string> updatePaths)
        {
            var process = new Process();
            process.StartInfo.FileName = fullUpdateExePath;
            // The handle is formatted as eight hex digits, so 0x1A4 becomes 000001A4. The helper
            // also gets "/S" as its update arguments, the entry assembly's path and the current
            // language.
            process.StartInfo.Arguments = string.Format(CultureInfo.InvariantCulture, "/pid:{0:X8} /updatecmdargs:\"{1}\" /parentexecname:\"{2}\" /language:{3}",
                Process.GetCurrentProcess().Handle.ToInt32(), "/S", Assembly.GetEntryAssembly().Location, Messages.Language);
            foreach (var path in updatePaths)
            {
                // One quoted /path argument is appended per file, in the list's enumeration order.
                process.StartInfo.Arguments += string.Format(CultureInfo.InvariantCulture, " /path:\"{0}\"", path);
            }
            process.Start();
        }

        public bool CheckForRollback(string updateName, string currentVersion, out string rollbackVersion)
        {
            rollbackVersion = null;
            var result = false;
            try
            {
                // An unparsable current version, a missing Rollbacks folder or a subfolder name
                // that is not a version all throw and end in the catch with false.
                var currentVer = new Version(currentVersion);

                var pathList = Directory.GetDirectories(Util.GetTempFolder("Rollbacks", false));

                var verList = new List<Version>();
                foreach (var path in pathList)
                {
                    var dirname = Path.GetFileName(path);
                    if (!string.IsNullOrEmpty(dirname))
                    {
                        verList.Add(new Version(dirname));
                    }
                }
                verList.Sort();
                // A rollback needs at least two saved versions; with only one, the method returns
                // false.
                if (verList.Count > 1)
                {
                    // The search runs from the highest version down and takes the first one below
                    // the current one. With 1.0, 1.1 and 1.2 saved and 1.2 current, it picks 1.1.
                    for (int i = verList.Count - 1; i >= 0; i--)
                    {
                        if (verList[i] < currentVer)
                        {
                            rollbackVersion = verList[i].ToString();
                            break;
                        }
                    }
                    // The rollback file of that name, whatever its case (the database store upper-cases names)
                    var rollbackPath = rollbackVersion == null ? null : Array.Find(Directory.GetFiles(Util.GetTempFolder("Rollbacks", false) + rollbackVersion),
                        f => string.Equals(Path.GetFileName(f), updateName, StringComparison.OrdinalIgnoreCase));
                    // This is false when no older version exists or that version's folder lacks
                    // the named file.
                    result = rollbackPath != null;
                    if (result) pathToRollback.Add(rollbackPath);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        public void DoRollback(string rollbackVersion)
        {
            try
            {
                // The helper receives the paths collected by CheckForRollback, with the same
                // arguments as an update.
                StartUpdatingProcess(ExtractUpdatingApp(), pathToRollback);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
    }
}
