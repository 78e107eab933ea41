/*
 * Compiles small self-updating test programs from the embedded source and runs them under mono to
 * check that Lanlara.Update swaps the program file for a newer build and can restore the previous
 * one. Each test builds a base program beside the Lanlara DLLs, then builds newer versions as
 * update sources, either in folders or in a database file store. RunAndWaitForRestart runs the
 * program once with a source or "rollback". It waits for the restarted copy to write its marker,
 * then checks both the marker text and the file version on disk.
 */
using System;
using System.CodeDom.Compiler;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Lanlara.DB;
using Lanlara.Xml;
using Microsoft.CSharp;
using Xunit;

namespace Lanlara.Tests
{
    public class UpdateTests
    {
        // A program that updates itself from the folder or database (DSN) given, or rolls back, through Lanlara.Update; restarted
        // by the update helper with "/S", it only notes that it ran.
        const string AppSource = @"
[assembly: System.Reflection.AssemblyFileVersion(""{0}"")]
static class App
{{
    static void Main(string[] args)
    {{
        if (args[0] == ""/S"") {{ System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + ""restarted.txt"", ""{0}""); return; }}
        var db = args[0].StartsWith(""DSN="") ? new Lanlara.DB.DatabaseWrapper() : null;
        if (db != null) db.Open(args[0]);
        var update = new Lanlara.Update.Update(args[0] == ""rollback"" || db != null ? null : args[0], db);
        string version;
        if (args[0] == ""rollback"") {{ if (update.CheckForRollback(""{1}"", ""{0}"", out version)) update.DoRollback(version); }}
        else if (update.CheckForUpdates(""{1}"", ""{0}"", out version)) update.DoUpdate();
    }}
}}";

        /// <summary>
        /// Compiles the test program into folder/TestApp.exe with the given file version;
        /// updateName is the file name the program asks the update source for.
        /// </summary>
        static void BuildApp(string folder, string version, string updateName = "TestApp.exe")
        {
            Directory.CreateDirectory(folder);
            var options = new CompilerParameters(new[] { typeof(Lanlara.Update.Update).Assembly.Location },
                Path.Combine(folder, "TestApp.exe"), false) { GenerateExecutable = true };
            // Placeholder {0} fills both the version attribute and the marker text, and {1} the
            // update name; doubled braces in AppSource come out as single ones.
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, string.Format(AppSource, version, updateName));
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Output.Cast<string>().ToArray()));
        }

        static void RunAndWaitForRestart(string programFolder, string argument, string expectedVersion)
        {
            string marker = Path.Combine(programFolder, "restarted.txt");
            // The old marker is removed first so that a marker left by an earlier run cannot
            // satisfy the check below.
            File.Delete(marker);
            // Only the first process is awaited; the "/S" run that writes the marker is started
            // afterwards by the update helper.
            using (var process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"", Path.Combine(programFolder, "TestApp.exe"), argument)) { UseShellExecute = false }))
                process.WaitForExit();
            // Polls up to 100 times at 200 ms, about 20 seconds; if the marker is still missing,
            // ReadAllText throws and the test fails.
            for (int i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(200);
            Assert.Equal(expectedVersion, File.ReadAllText(marker));
            // Checks the replaced file on disk too, not only the marker written by the program
            // that ran.
            Assert.Equal(new Version(expectedVersion), Util.GetFileVersion(Path.Combine(programFolder, "TestApp.exe")));
        }

        [Fact]
        public void UpdateFromFolderReplacesProgramFileAndRollbackRestoresIt()
        {
            // A fresh GUID-named root keeps every run's files apart.
            string root = Path.Combine(Path.GetTempPath(), "update_" + Guid.NewGuid().ToString("N"));
            string program = Path.Combine(root, "program");
            Util.GetTempFolder("Rollbacks", true);
            BuildApp(program, "1.0.0.0");
            // The Lanlara DLLs go beside the program so it can load Lanlara.Update when started
            // from its own folder.
            foreach (var dll in Directory.GetFiles(Path.GetDirectoryName(typeof(Lanlara.Update.Update).Assembly.Location), "*.dll"))
                File.Copy(dll, Path.Combine(program, Path.GetFileName(dll)));
            BuildApp(Path.Combine(root, "v2"), "2.0.0.0");
            BuildApp(Path.Combine(root, "v3"), "3.0.0.0");

            // Each run must finish restarted at the new version before the next one starts, so v3
            // updates an already-updated program.
            RunAndWaitForRestart(program, Path.Combine(root, "v2"), "2.0.0.0");
            RunAndWaitForRestart(program, Path.Combine(root, "v3"), "3.0.0.0");
            // Both updates were kept for rollback; the one before the current version comes back
            RunAndWaitForRestart(program, "rollback", "2.0.0.0");
        }

        [Fact]
        public void UpdateFromDatabaseStoreReplacesProgramFileWhateverItsCaseAndRollbackRestoresIt()
        {
            string root = Path.Combine(Path.GetTempPath(), "update_" + Guid.NewGuid().ToString("N"));
            string program = Path.Combine(root, "program");
            // The random suffix, 12 hex characters, gives each run its own database.
            string database = "lanlara_t013_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            AdminExecute("CREATE DATABASE " + database);
            try
            {
                Util.GetTempFolder("Rollbacks", true);
                // Files in the database store go by upper-case names; the program asks for its update and rollback by its own name
                BuildApp(program, "1.0.0.0");
                foreach (var dll in Directory.GetFiles(Path.GetDirectoryName(typeof(Lanlara.Update.Update).Assembly.Location), "*.dll"))
                    File.Copy(dll, Path.Combine(program, Path.GetFileName(dll)));
                var db = new DatabaseWrapper();
                db.Open("DSN=Lanlara;Database=" + database + ";");
                foreach (var version in new[] { "2.0.0.0", "3.0.0.0" })
                {
                    BuildApp(Path.Combine(root, version), version);
                    // Each version is stored under the same name, so the second save holds version
                    // 3 when the program next checks.
                    db.SaveFile("TESTAPP.EXE", File.ReadAllBytes(Path.Combine(root, version, "TestApp.exe")), false);
                    RunAndWaitForRestart(program, "DSN=Lanlara;Database=" + database + ";", version);
                }
                // Rollback is run without a DSN, so the database connection is no longer needed.
                db.Close();
                RunAndWaitForRestart(program, "rollback", "2.0.0.0");
                // A byte-for-byte match shows the restored file is exactly the version 2 build,
                // not just a file that carries its version number.
                Assert.Equal(File.ReadAllBytes(Path.Combine(root, "2.0.0.0", "TestApp.exe")), File.ReadAllBytes(Path.Combine(program, "TestApp.exe")));
            }
            finally
            {
                // Runs in finally so the database is dropped even when an assertion fails; IF
                // EXISTS and FORCE let the drop succeed if the database is gone or still has
                // connections.
                AdminExecute("DROP DATABASE IF EXISTS " + database + " WITH (FORCE)");
            }
        }

        /// <summary>
        /// Runs one statement through the plain "Lanlara" DSN, with no database named, and disposes
        /// the command and connection.
        /// </summary>
        static void AdminExecute(string sql)
        {
            using (var connection = new OdbcConnection("DSN=Lanlara;"))
            {
                connection.Open();
                using (var command = new OdbcCommand(sql, connection))
                    command.ExecuteNonQuery();
            }
        }
    }
}
