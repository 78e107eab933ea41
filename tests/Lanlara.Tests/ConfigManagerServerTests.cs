/*
 * Tests of the configuration server run as a real service process. ServiceRun copies the test
 * output folder to a temporary folder, writes Settings.xml, starts mono-service and polls the
 * remoting endpoint until it answers. SIGTERM stops it, with a forced kill as fallback. Each
 * ConfigManagerServerTests instance creates its own database holding the Terminals dictionary and
 * the sample schema, then starts the server. Connect builds proxy-mode clients and records them,
 * so Dispose closes them before it stops the server and drops the database. Restart serves tests
 * that need other plug-in parameters or a fresh process.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara.Xml;
using Xunit;

namespace Lanlara.Tests
{
    /// <summary>
    /// A service program run as its users run it: under mono-service, from a copy of the test's folder holding
    /// its own Settings.xml, on a free loopback port; stopped as mono-service stops a service (SIGTERM).
    /// </summary>
    internal sealed class ServiceRun : IDisposable
    {
        /// <summary>
        /// A unique folder per run. Dispose deletes it with everything in it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "lanlara_service_" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        public static int FreePort()
        {
            // Port 0 lets the operating system pick an unused port. It is read back and released
            // so the caller can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts the program and waits until it answers at tcp://127.0.0.1:port/uri; prepare, when
        /// given, gets the program's folder before the start.
        /// </summary>
        public ServiceRun(string exe, int port, string uri, string settings, Action<string> prepare = null)
        {
            Directory.CreateDirectory(folder);
            // Only the top level of the test assembly's folder is copied. Subfolders are not.
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(typeof(ServiceRun).Assembly.Location)))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // Written after the copy, so it replaces any Settings.xml that came from the test
            // folder.
            File.WriteAllText(Path.Combine(folder, "Settings.xml"), settings);
            // Runs after the settings are written and before the start, so added files are there
            // when the service starts.
            if (prepare != null)
                prepare(folder);
            Exe = Path.Combine(folder, exe);
            // --no-daemon keeps the service in this process, so the Process object and kill reach
            // it. The lock file and working directory are both in the copy.
            process = Process.Start(new ProcessStartInfo("mono-service",
                string.Format("--no-daemon -l:{0}/service.lock -d:{0} {1}", folder, Exe)) { UseShellExecute = false });
            // Polls every 200 ms for up to 60 s.
            for (var until = DateTime.Now.AddSeconds(60); ; Thread.Sleep(200))
            {
                try
                {
                    ((MarshalByRefObject)Activator.GetObject(typeof(MarshalByRefObject), "tcp://127.0.0.1:" + port + "/" + uri)).InitializeLifetimeService();
                    return;
                }
                catch (Exception)
                {
                }
                // Fails at once when the process has already exited, with the service's log in the
                // message.
                if (process.HasExited || DateTime.Now > until)
                    throw new Exception(exe + " does not serve on port " + port + ":\n" + Log);
            }
        }

        public string Exe { get; private set; }

        /// <summary>The service's own log (beside the program).</summary>
        public string Log
        {
            // All *.log files in the top of the folder, joined. It is empty when there are none.
            get { return string.Concat(Directory.GetFiles(folder, "*.log").Select(File.ReadAllText)); }
        }

        /// <summary>True when the service stops by itself on SIGTERM.</summary>
        public bool Stop()
        {
            // Skips the signal when the process is gone, so Stop can be called again from Dispose.
            if (!process.HasExited)
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            // Returns false when the process is still running after 30 s.
            return process.WaitForExit(30000);
        }

        public void Dispose()
        {
            // A service that ignores SIGTERM is killed, and then the folder is removed.
            if (!Stop())
                process.Kill();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// ConfigManagerServer.exe under mono-service on a free loopback port, serving a database of its own on the
    /// PostgreSQL of test.sh (the "Lanlara" DSN with another Database=) that holds the sample schema; clients are
    /// DatabaseWrappers in proxy mode, as the program's are.
    /// </summary>
    public class ConfigManagerServerTests : IDisposable
    {
        private readonly string database = "lanlara_t002_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// Not readonly because Restart moves the server to a new port.
        /// </summary>
        private int port = ServiceRun.FreePort();
        private ServiceRun server;
        /// <summary>
        /// Every client made by Connect or added by a test. Dispose closes them all before the
        /// server stops.
        /// </summary>
        private readonly List<DatabaseWrapper> clients = new List<DatabaseWrapper>();

        public ConfigManagerServerTests()
        {
            // Runs on the admin connection. The setup below then works inside the new database.
            AdminExecute("CREATE DATABASE " + database);
            string dsn = "DSN=Lanlara;Database=" + database + ";";
            var db = new DatabaseWrapper();
            db.Open(dsn);
            db.CreateDictionary("Terminals");
            // Sample.xsd is looked up two folders above the test assembly, under Data/Sample.
            string sample = Path.Combine(Path.GetDirectoryName(typeof(ConfigManagerServerTests).Assembly.Location), "..", "..", "Data", "Sample", "Sample.xsd");
            // The schema is stored under the empty anchor.
            db.SaveNodeAsSchema(new ConfigDBRecord { Id = CAnchor.Empty(), xml = File.ReadAllText(sample) });
            db.Close();

            // Started last, so the service opens a database that already holds the dictionary and
            // schema.
            server = Serve("");
        }

        /// <summary>
        /// Starts the service on port with these further parameters of its plug-in settings.
        /// </summary>
        private ServiceRun Serve(string parameters, Action<string> prepare = null)
        {
            // Settings point the service at the test database through RecentDSN. The plug-in
            // parameters carry the same port as the remoting endpoint, and the extra parameters
            // are spliced in as raw XML.
            return new ServiceRun("ConfigManagerServer.exe", port, "DatabaseConnectionProxy", string.Format(
                "<Settings><Storage>Database</Storage><RecentDSN>{0}</RecentDSN><LogLevel>Debug</LogLevel><PlugIn><ConfigManagerServerPlugIn><Parameters>" +
                "<SinkPortForConfigManagerServer>{1}</SinkPortForConfigManagerServer><MachineName>127.0.0.1</MachineName>{2}" +
                "</Parameters></ConfigManagerServerPlugIn></PlugIn></Settings>", "DSN=Lanlara;Database=" + database + ";", port, parameters), prepare);
        }

        /// <summary>
        /// Stops the service and starts it again on a new port, as Serve does.
        /// </summary>
        private void Restart(string parameters, Action<string> prepare = null)
        {
            // The old service is stopped, and its folder deleted, before the new one starts.
            // Clients still hold the old address, so tests reconnect afterwards.
            server.Dispose();
            server = null;
            port = ServiceRun.FreePort();
            server = Serve(parameters, prepare);
        }

        public void Dispose()
        {
            // Clients go first, then the service, and the drop comes last so nothing holds the
            // database.
            foreach (var client in clients)
                client.Close();
            if (server != null)
                server.Dispose();
            AdminExecute("DROP DATABASE IF EXISTS " + database + " WITH (FORCE)");
        }

        private static void AdminExecute(string sql)
        {
            using (var connection = new OdbcConnection("DSN=Lanlara;"))
            {
                connection.Open();
                using (var command = new OdbcCommand(sql, connection))
                    command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A client of the server; with a main client it is one more connection of that client's program.
        /// </summary>
        private DatabaseWrapper Connect(string user, DatabaseWrapper main = null)
        {
            // The client's range runs from a port found free to 100 above it, written as
            // "from-to".
            int sink = ServiceRun.FreePort();
            var db = new DatabaseWrapper
            {
                IsUseConfigManagerServer = true,
                ConfigManagerServerAddressPort = "127.0.0.1:" + port,
                SinkPortForConfigManagerServer = sink + "-" + (sink + 100)
            };
            if (main == null)
                db.Open("Lanlara");
            else
                db.Open("Lanlara", main.ConnectionId);
            // Set after Open. Saved records carry this name, as the first test checks.
            db.UserName = user;
            clients.Add(db);
            return db;
        }

        /// <summary>
        /// Saves rec through the client first and returns its change as a second connection of
        /// that client's program receives it.
        /// </summary>
        private RecordChangedExHandlerArgs ChangeSeenByASecondConnection(DatabaseWrapper first, ConfigDBRecord rec)
        {
            var second = Connect("alice", first);
            var changes = new List<RecordChangedExHandlerArgs>();
            var received = new ManualResetEvent(false);
            // Subscribes before the save so the event cannot arrive unobserved. The handler may
            // run on another thread, so the list is locked and the event signalled.
            second.SubscribeToChangeEvents(null, args =>
            {
                lock (changes)
                    changes.AddRange(args);
                received.Set();
            });
            first.SaveNode(rec);

            // Waits up to 30 s, and on timeout the assertion message is the service log.
            Assert.True(received.WaitOne(30000), server.Log);
            lock (changes)
                return changes.First(c => c.id == rec.Id);
        }

        /// <summary>
        /// Each call gets a new anchor. The identity may be null, as one test uses.
        /// </summary>
        private static ConfigDBRecord Record(string identity)
        {
            return new ConfigDBRecord
            {
                Id = CAnchor.CreateNew(),
                tableName = "Terminals",
                identity = identity,
                xml = "<Terminal><Name>" + identity + "</Name><Port>8080</Port><Flags>05</Flags></Terminal>"
            };
        }

        [Fact]
        public void RecordSavedByOneClientIsReadBackByASecond()
        {
            var first = Connect("alice");
            var second = Connect("alice", first);
            var rec = Record("T1");
            first.SaveNode(rec);

            // Read through the second connection of the same program, not the one that saved.
            var read = second.LoadNode("Terminals", rec.Id, null);
            Assert.Equal("T1", read.identity);
            Assert.Equal(rec.xml, read.xml);
            Assert.Equal("alice", read.userName);
            // Both connections report the same database.
            Assert.Equal(first.DatabaseID, second.DatabaseID);
        }

        [Fact]
        public void ChangeByOneClientReachesTheOtherAsRecordChangeEvent()
        {
            var change = ChangeSeenByASecondConnection(Connect("alice"), Record("T1"));
            Assert.Equal("Terminals", change.tableName);
            Assert.Equal("T1", change.identity);
        }

        [Fact]
        public void LockTakenByOneClientIsSeenByTheOther()
        {
            var first = Connect("alice");
            // Bob is a second connection of alice's program, yet her lock still blocks him.
            var second = Connect("bob", first);
            var rec = Record("T1");
            first.SaveNode(rec);

            Assert.True(first.LockRecord(rec.Id, "Terminals"));
            LockRecordInfo info;
            // The out info names the holder of the lock.
            Assert.False(second.LockRecord(rec.Id, "Terminals", out info));
            Assert.True(info.locked);
            Assert.Equal("alice", info.userName);
            Assert.True(first.UnlockRecord(rec.Id, "Terminals"));
            // After the unlock the record reads as unlocked from the other connection.
            Assert.False(second.GetLockInfo(rec.Id).locked);
        }

        [Fact]
        public void ClientBeyondLicenseMaxConnectionsIsRefused()
        {
            // Asserts the licence limit this test depends on, 1.
            Assert.Equal(1, License.MaxConnections);
            Connect("alice");

            // A second program, not joined to the first, is refused with the limit's error id.
            // Connections with a main client are not refused in the other tests.
            var error = Assert.Throws<ConfigManagerException>(() => Connect("bob"));
            Assert.Equal((int)ConfigManagerExceptionIDs.MaxConnectionNumError, error.Id);
        }

        /// <summary>
        /// The program's own start with the setting on (Settings.xml beside it): its database through
        /// the service, and a second program refused at the licence's connection limit.
        /// </summary>
        [Fact]
        public void ProgramStartOpensItsDatabaseThroughTheServerAndASecondIsRefused()
        {
            // The program's own settings file. Its content is saved and restored in the finally
            // block.
            string settings = Lanlara.ConfigMaster.Automation.Settings.SettingsPath;
            string saved = File.Exists(settings) ? File.ReadAllText(settings) : null;
            // Turns on the server setting and points it at this test's service.
            File.WriteAllText(settings, "<Settings><Storage>Database</Storage><IsUseConfigManagerServer>true</IsUseConfigManagerServer>" +
                "<ConfigManagerServerAddressPort>127.0.0.1:" + port + "</ConfigManagerServerAddressPort></Settings>");
            // Hidden so a refusal message from the second start does not wait for a click.
            MessagesGUI.HideWindow = true;
            try
            {
                DatabaseWrapper first = Lanlara.ConfigMaster.Program.Start().Document.DBConnection;
                Assert.True((first.CheckServerStatus().StatusFlags & ConfigManagerServerStatusInfo.StatusFlagsInfo.DatabaseOpened) != 0, server.Log);
                // Added so Dispose closes it.
                clients.Add(first);
                // The second start runs at the licence limit and gets no connection.
                Assert.Null(Lanlara.ConfigMaster.Program.Start().Document.DBConnection);
            }
            finally
            {
                MessagesGUI.HideWindow = false;
                File.Delete(settings);
                if (saved != null)
                    File.WriteAllText(settings, saved);
            }
        }

        [Fact]
        public void StatusVersionAndClientsAreReadAndTheServerStopsCleanly()
        {
            var first = Connect("alice");
            Connect("bob", first);

            var status = first.CheckServerStatus();
            Assert.True((status.StatusFlags & ConfigManagerServerStatusInfo.StatusFlagsInfo.DatabaseOpened) != 0, server.Log);
            // The licence's node limit is reported back through the status.
            Assert.Equal<uint>(License.MaxNodes, status.MaxNodes);

            var proxy = (DatabaseConnectionProxy)Activator.GetObject(typeof(DatabaseConnectionProxy), "tcp://127.0.0.1:" + port + "/DatabaseConnectionProxy");
            // The service's version must equal its exe's assembly version formatted by
            // ControlHelper.ToCustomString.
            Assert.Equal(ControlHelper.ToCustomString(AssemblyName.GetAssemblyName(server.Exe).Version), proxy.Instance.GetVersion());
            // Second of each pair is the user name. Sorted, they are the two connected users.
            Assert.Equal(new[] { "alice", "bob" }, proxy.Instance.GetUsers().Select(u => u.Second).OrderBy(u => u));

            // Clients are closed before the stop.
            foreach (var client in clients)
                client.Close();
            clients.Clear();
            // True means the service exited within 30 s of SIGTERM on its own.
            Assert.True(server.Stop());
            Assert.Contains("ConfigManagerServer stopped", server.Log);
        }

        [Fact]
        public void SinglePageQueryModeLoadsTheDictionary()
        {
            // Restarts with the single-page query parameter on.
            Restart("<IsUseSinglePageQuery>true</IsUseSinglePageQuery>");
            var db = Connect("alice");
            db.SaveNode(Record("T1"));
            db.SaveNode(Record("T2"));

            // Sorted by identity descending, so T2 comes before T1.
            var records = db.LoadDictionary("Terminals", null, null, null, 0, 0, DictionarySortType.SortByIdentityDesc, false, null);
            Assert.Equal(new[] { "T2", "T1" }, records.Select(r => r.identity));
        }

        /// <summary>
        /// A script of the service's Scripts folder with an upper-case extension and a warning
        /// (an unused local) is compiled and loaded at start.
        /// </summary>
        [Fact]
        public void ScriptPluginWithAnUpperCaseExtensionAndAWarningIsLoaded()
        {
            // The script is written before the start so the service finds it in its Scripts
            // folder. The upper-case .CS extension and the unused local in SendMessage are what
            // the test exercises.
            Restart("", folder =>
            {
                Directory.CreateDirectory(Path.Combine(folder, "Scripts"));
                File.WriteAllText(Path.Combine(folder, "Scripts", "Echo.CS"),
                    "using Lanlara.ConfigManagerServer.Automation;\n" +
                    "public class Echo : IConfigManagerServerPlugin\n{\n" +
                    "    public ConfigManagerServerApplication Application { set { } }\n" +
                    "    public string Name { get { return \"Echo\"; } }\n" +
                    "    public string Version { get { return \"1.0\"; } }\n" +
                    "    public object SendMessage(string messageName, object parameter) { int unused; return messageName + \" answered\"; }\n" +
                    "    public string GetConfigSchema() { return null; }\n" +
                    "    public string GetConfigSchemaLocalization() { return null; }\n" +
                    "    public void Unload() { }\n}\n");
            });

            var proxy = (DatabaseConnectionProxy)Activator.GetObject(typeof(DatabaseConnectionProxy), "tcp://127.0.0.1:" + port + "/DatabaseConnectionProxy");
            // The message goes to the plug-in named Echo, whose answer is the message name plus "
            // answered".
            Assert.Equal("ping answered", proxy.Instance.SendMessageToPlugins("Echo", "ping", null));
        }

        [Fact]
        public void FileWithABackslashInItsNameIsFoundByALooseCheck()
        {
            var db = Connect("alice");
            // The stored name contains a backslash.
            db.SaveFile(@"InstantScanService\a.jpg", new byte[] { 1, 2, 3 }, false);

            Assert.True(db.CheckFileExists(@"InstantScanService\a.jpg", false));
        }

        [Fact]
        public void ClientRefusedAtTheLimitConnectsOnceTheFirstHasClosed()
        {
            var first = Connect("alice");
            int sink = ServiceRun.FreePort();
            // Built by hand instead of through Connect so Open can be retried. It is listed in
            // clients first so Dispose closes it whichever way the test ends.
            var second = new DatabaseWrapper
            {
                IsUseConfigManagerServer = true,
                ConfigManagerServerAddressPort = "127.0.0.1:" + port,
                SinkPortForConfigManagerServer = sink + "-" + (sink + 100)
            };
            clients.Add(second);
            // Two refusals in a row show that a refused Open leaves the wrapper able to try again.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var error = Assert.Throws<ConfigManagerException>(() => second.Open("Lanlara"));
                Assert.Equal((int)ConfigManagerExceptionIDs.MaxConnectionNumError, error.Id);
            }
            // Closing the first program frees its place, and the next Open succeeds.
            first.Close();
            clients.Remove(first);

            second.Open("Lanlara");
            var rec = Record("T1");
            second.SaveNode(rec);
            Assert.Equal("T1", second.LoadNode("Terminals", rec.Id, null).identity);
        }

        [Fact]
        public void FilterDeleteFileLookupAndCyclicReferencesWorkThroughTheServer()
        {
            var db = Connect("alice");
            db.CreateDictionary("Shops");
            // The reference table must exist before references are saved.
            db.CreateDictionary(CreateTableType.ForReferences);
            var terminal = Record("T1");
            var shop = Record("S1");
            shop.tableName = "Shops";
            db.SaveNode(shop);
            var references = new ReferencesInfo(terminal.Id, "Terminals");
            references.References.Add(new ReferenceInfo(shop.Id, "Shops"));
            // The terminal refers to the shop, and the shop is then re-saved referring back, which
            // makes the cycle.
            db.SaveNode(terminal, references);
            var back = new ReferencesInfo(shop.Id, "Shops");
            back.References.Add(new ReferenceInfo(terminal.Id, "Terminals"));
            db.SaveNode(shop, back);
            Assert.Contains(shop.Id, db.LoadReferencesTo(new ReferenceInfo(terminal.Id, "Terminals"), true).Select(r => r.Id));

            db.SaveFile(@"InstantScanService\b.jpg", new byte[] { 1, 2, 3 }, false);
            // The database is new for this test, so the prefix and suffix match only the file just
            // saved.
            Assert.Equal(new[] { @"InstantScanService\b.jpg" }, db.GetFilesStartedEndedWith(@"InstantScanService\", ".jpg").Select(f => f.fileName));

            db.SaveNode(Record("T2"));
            db.SaveNode(Record("T3"));
            // Both identities in the semicolon list are deleted, 2 rows, while T1 stays.
            Assert.Equal(2, db.DeleteNodes("Terminals", new Dictionary<string, string> { { "identityNode", "T2;T3" } }, new Dictionary<string, string>()));
        }

        [Fact]
        public void LooseIdentitySearchWithoutAPatternFindsTheRecordsWithoutIdentityThroughTheServer()
        {
            var db = Connect("alice");
            var unnamed = Record(null);
            db.SaveNode(unnamed);
            db.SaveNode(Record("T1"));

            // Only the record saved with a null identity is returned, not T1.
            Assert.Equal(new[] { unnamed.Id }, db.GetRecordsIdByIdentity("Terminals", ";", false));
        }

        [Fact]
        public void ChangeEventOfADictionaryWithALongNameCarriesTheWholeName()
        {
            // 35 characters. The event must carry all of them.
            const string dictionary = "TerminalsOfTheNorthernRegionalShops";
            var first = Connect("alice");
            first.CreateDictionary(dictionary);
            var rec = Record("T1");
            rec.tableName = dictionary;
            Assert.Equal(dictionary, ChangeSeenByASecondConnection(first, rec).dictionaryName);
        }

        [Fact]
        public void ColumnValueOf2000CharactersSavedOverALongerOneIsReadAsSavedAfterARestart()
        {
            const string column = "Description";
            var db = Connect("alice");
            // Adds the Description column to Terminals through the tuple list.
            db.UpdateDictionary("Terminals", null, new UniqueList<Tuple<string, int, string>> { Tuple.Create(column, int.MaxValue, "") }, null);
            db.IsStoreAsXml = false;
            var rec = Record("T1");
            // A 3000-character value is saved first, then overwritten with 2000 characters.
            rec.columns = new Dictionary<string, string> { { column, new string('d', 3000) } };
            db.SaveNode(rec);
            rec.columns[column] = new string('e', 2000);
            db.SaveNode(rec);
            // Closed and removed from clients because the restart ends its server.
            db.Close();
            clients.Remove(db);

            // A fresh service process means the value below comes from the database.
            Restart("");
            db = Connect("alice");
            db.IsStoreAsXml = false;
            // Must equal the 2000-character value exactly, with nothing left of the longer one.
            Assert.Equal(rec.columns[column], db.LoadNode("Terminals", rec.Id, new List<string> { column }).columns[column]);
        }

        /// <summary>
        /// The service gives out files of its own folder only: its bug report and settings, but no file outside.
        /// </summary>
        [Fact]
        public void FileGetterServesFilesOfTheServiceFolderOnly()
        {
            var proxy = (DatabaseConnectionProxy)Activator.GetObject(typeof(DatabaseConnectionProxy), "tcp://127.0.0.1:" + port + "/DatabaseConnectionProxy");
            // A real file outside the service folder, so the refusal below is not caused by a
            // missing file.
            string outside = Path.GetTempFileName();
            try
            {
                Assert.NotEmpty(proxy.Instance.GetBugReport());
                // A relative name is read from the service's own folder, and here it matches the
                // Settings.xml written there.
                Assert.Equal(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(server.Exe), "Settings.xml")), proxy.Instance.GetFile("Settings.xml"));
                // An absolute path outside that folder raises UnauthorizedAccessException through
                // the remoting call.
                Assert.ThrowsAny<UnauthorizedAccessException>(() => proxy.Instance.GetFile(outside));
            }
            finally
            {
                File.Delete(outside);
            }
        }
    }
}
