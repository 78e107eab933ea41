/*
 * Runs DownloadServer.exe as a mono service through ServiceRun on a free loopback port and drives
 * it as a publishing client would. Each instance creates its own temporary folder and its own
 * PostgreSQL database, and Dispose closes the client, stops the service, drops the database and
 * deletes the folder. Every test except the plugin one calls FillDatabase before Start, so the
 * service opens a database that already holds the sample configuration. Results come back as
 * client events that the handlers append to locked lists, and Wait polls those lists.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using ICSharpCode.SharpZipLib.Zip;
using Lanlara.DB;
using Lanlara.PublishLibrary;
using Lanlara.PublishLoadingCommandProcessor;
using Lanlara.Xml;
using Xunit;

namespace Lanlara.Tests
{
    /// <summary>
    /// DownloadServer.exe under mono-service on a free loopback port (ServiceRun), serving a database of its own
    /// on the PostgreSQL of test.sh (the "Lanlara" DSN with another Database=) that holds the publishing sample
    /// configuration (Data/Publish, its schema as Data/DownloadServer/Publish.xsd); clients are CommandProcessorProxyWrappers, as the PublishPlugIn's are.
    /// </summary>
    public class DownloadServerTests : IDisposable
    {
        /// <summary>
        /// The Data folder lies two levels above the test assembly's directory.
        /// </summary>
        private static readonly string DataFolder = Path.Combine(Path.GetDirectoryName(typeof(DownloadServerTests).Assembly.Location), "..", "..", "Data");
        private readonly string database = "lanlara_t018_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "lanlara_t018_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The port is chosen when the instance is built. The service listens on it, and the
        /// client's PublishServerAddressPort points at it.
        /// </summary>
        private readonly int port = ServiceRun.FreePort();
        private readonly string dsn;
        private ServiceRun server;
        private CommandProcessorProxyWrapper client;

        public DownloadServerTests()
        {
            Directory.CreateDirectory(folder);
            AdminExecute("CREATE DATABASE " + database);
            // The DSN keeps the base "Lanlara" entry and overrides only its database.
            dsn = "DSN=Lanlara;Database=" + database + ";";
        }

        public void Dispose()
        {
            // Both fields may still be null when a test fails before Start or never calls it.
            if (client != null)
                client.Close();
            if (server != null)
                server.Dispose();
            AdminExecute("DROP DATABASE IF EXISTS " + database + " WITH (FORCE)");
            Directory.Delete(folder, true);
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
        /// The sample configuration saved into the server's database as ConfigManager saves it, its schema
        /// stored prepared (as ConfigManager stores a schema whose signature it has checked), T1's software an
        /// archive in the test folder; the anchors of its terminals by name.
        /// </summary>
        private Dictionary<string, CAnchor> FillDatabase()
        {
            string schemaPath = Path.GetFullPath(Path.Combine(DataFolder, "DownloadServer", "Publish.xsd"));
            var db = new DatabaseWrapper();
            db.Open(dsn);
            string schemaText = File.ReadAllText(schemaPath);
            // Reuses the schema storing from the ConfigManager tests.
            ConfigManagerTests.StoreSchemaAsImported(db, schemaText);

            // The schema is loaded without validating its CRC.
            XmlSchema schema = XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(schemaPath);
            var doc = new XmlWithSchemaDocument(false, false, null, null);
            var xml = new XmlDocumentCM();
            xml.Load(Path.Combine(DataFolder, "Publish", "Publish.xml"));
            doc.SchemaPath = schemaPath;
            doc.Create(xml, schema);
            string software = Path.Combine(folder, "App.zip");
            // The archive holds a single 3-byte entry named part0.out, enough for publishing T1 to
            // have real software to handle.
            using (var zip = new ZipOutputStream(File.Create(software)))
            {
                zip.PutNextEntry(new ZipEntry("part0.out"));
                zip.Write(new byte[] { 1, 2, 3 }, 0, 3);
            }
            var terminals = doc.GetNode("Terminals");
            // T1's Software value is set to the archive path, and it is saved to the database
            // along with the rest.
            doc.SetValue(XmlWithSchemaDocument.GetNode(doc.FindNodeByIdentity(terminals, "T1"), "Software"), software);
            // Each child of the root element becomes a dictionary, and each of its children
            // becomes a record. The record's identity is the text of its first child, and its xml
            // is the record's outer XML.
            foreach (XmlNodeCM dictionary in doc.Xml.DocumentElement.ChildNodes)
            {
                db.CreateDictionary(dictionary.Name);
                foreach (XmlNodeCM record in dictionary.ChildNodes)
                    db.SaveNode(new ConfigDBRecord
                    {
                        Id = XmlWithSchemaDocument.GetRecordAnchor(record),
                        tableName = dictionary.Name,
                        identity = record.FirstChild.InnerText,
                        xml = record.OuterXml
                    });
            }
            // Closed so that the test holds no open connection once the service starts.
            db.Close();
            // Maps each terminal's Name, for example "T1", to its anchor, so tests can address
            // terminals by name.
            return terminals.ChildNodes.Cast<XmlNodeCM>().ToDictionary(t => XmlWithSchemaDocument.GetNode(t, "Name").InnerText, t => XmlWithSchemaDocument.GetRecordAnchor(t));
        }

        /// <summary>
        /// Starts the service, with the given further PublishPlugIn parameters, and connects the client.
        /// </summary>
        private void Start(string parameters = "")
        {
            // The settings store everything in the database at this DSN with Debug logging. The
            // PublishPlugIn parameters point the publish server at this port and the output at
            // folder/pub, set a heartbeat timeout of 1, and append any extra parameters inside
            // Parameters.
            server = new ServiceRun("DownloadServer.exe", port, "CommandProcessorProxy", string.Format(
                "<Settings><Storage>Database</Storage><RecentDSN>{0}</RecentDSN><LogLevel>Debug</LogLevel><PlugIn><PublishPlugIn><Parameters>" +
                "<PublishServerAddressPort>127.0.0.1:{1}</PublishServerAddressPort><ConfigPublishFolder>{2}</ConfigPublishFolder>" +
                "<HeartbeatTimeout>1</HeartbeatTimeout>{3}</Parameters></PublishPlugIn></PlugIn></Settings>", dsn, port, Path.Combine(folder, "pub"), parameters));
            int sink = ServiceRun.FreePort();
            // The sink range starts at a free port and spans 100 more. A free port of 40000 gives
            // "40000-40100".
            client = new CommandProcessorProxyWrapper { PublishServerAddressPort = "127.0.0.1:" + port, SinkPortForPublishServer = sink + "-" + (sink + 100) };
            // The service log becomes the failure message, so a failed connect shows what the
            // service did.
            Assert.True(client.CreateCommandProxy(true), server.Log);
        }

        /// <summary>
        /// Polls every 100 ms for up to 60 seconds. It takes the same lock as the event handlers
        /// and returns the first matching item. On timeout it throws with the service log.
        /// </summary>
        private static T Wait<T>(List<T> received, Func<T, bool> match, ServiceRun server)
        {
            for (var until = DateTime.Now.AddSeconds(60); DateTime.Now < until; Thread.Sleep(100))
                lock (received)
                    if (received.Any(match))
                        return received.First(match);
            throw new Exception("nothing came from the server:\n" + server.Log);
        }

        [Fact]
        public void ConnectedClientGetsHeartbeats()
        {
            FillDatabase();
            Start();
            Assert.True(client.CheckServerConnected());

            // the client's heartbeat object, subscribed as the client subscribes its own: each beat moves
            // its deadline on
            var helper = new HeartBeatHelper();
            // A direct remoting proxy to the same object the client uses, so the test's own
            // heartbeat helper can be subscribed.
            var proxy = (CommandProcessorProxy)Activator.GetObject(typeof(CommandProcessorProxy), "tcp://127.0.0.1:" + port + "/CommandProcessorProxy");
            proxy.Instance.SubscribeEvent(CommandProcessor.CommandProcessorEvents.HeartBeat, helper.HeartBeat, helper.clientId);
            var deadlines = new List<DateTime> { helper.nextHeartBeatTime };
            // Records each new, later deadline until there are three, meaning the starting value
            // plus two beats, or until 30 seconds pass.
            for (var until = DateTime.Now.AddSeconds(30); deadlines.Count < 3 && DateTime.Now < until; Thread.Sleep(100))
                if (helper.nextHeartBeatTime > deadlines.Last())
                    deadlines.Add(helper.nextHeartBeatTime);
            Assert.True(deadlines.Count == 3, server.Log);
            Assert.False(helper.CheckHearbeatLost());
        }

        [Fact]
        public void PublishRequestProducesTheTerminalsFilesAndTheResultReachesTheClient()
        {
            var terminals = FillDatabase();
            Start();
            var published = new List<NodePublishedHandlerArgs>();
            client.NodePublishedByServer += args => { lock (published) published.Add(args); };
            var status = client.GetStatus();
            // The flags are exactly DatabaseOpened, with no demo mode. Single asserts that the
            // status lists exactly one database ID.
            Assert.Equal(StatusInfo.StatusFlagsInfo.DatabaseOpened, status.StatusFlags);

            client.Publish(new List<CAnchor> { terminals["T1"], terminals["T2"] }, status.DatabaseID.Single());

            // Publishing is asynchronous, so the test waits for T1's result event.
            var result = Wait(published, p => p.Anchor == terminals["T1"], server);
            Assert.True(result.Success, result.Report + "\n" + server.Log);
            Assert.Equal(NodeVerifyPublishErrorCode.Published, result.ErrorCode);
            Assert.Equal("T1", result.TerminalId);
            string publishFolder = Path.Combine(folder, "pub");
            Assert.True(File.Exists(Path.Combine(publishFolder, "T1.mnf")));
            Assert.True(File.Exists(Path.Combine(publishFolder, "T1_Terminal.cfg")));
            Assert.Contains("T1_Terminal.cfg", result.PublishedFiles.Select(Path.GetFileName));
            // the commands by the publisher that their schema names, beside the server (Lanlara.BelveLix.dll's): one line each
            Assert.Contains("SET;Beep;1\n", Encoding.GetEncoding(1251).GetString(File.ReadAllBytes(Path.Combine(publishFolder, "T1_Commands.cfg"))));
            // T2, published after T1 in the same block, reports its own files only
            var t2 = Wait(published, p => p.Anchor == terminals["T2"], server);
            Assert.Contains("T2_Terminal.cfg", t2.PublishedFiles.Select(Path.GetFileName));
            Assert.DoesNotContain("T1_Terminal.cfg", t2.PublishedFiles.Select(Path.GetFileName));
        }

        [Fact]
        public void VerifyRequestReportsTheBrokenRecord()
        {
            var terminals = FillDatabase();
            Start();
            var verified = new List<NodeVerifiedHandlerArgs>();
            client.NodeVerifiedByServer += args => { lock (verified) verified.Add(args); };

            // after T1, a record that is no longer in the database
            var gone = CAnchor.CreateNew();
            // The middle anchor was never saved. The test checks that verification still reports
            // T2 after it.
            client.Verify(new List<CAnchor> { terminals["T1"], gone, terminals["T2"] }, client.GetStatus().DatabaseID.Single());

            var t1 = Wait(verified, v => v.Anchor == terminals["T1"], server);
            var t2 = Wait(verified, v => v.Anchor == terminals["T2"], server);
            Assert.True(t1.Success);
            Assert.Equal(NodeVerifyPublishErrorCode.Verified, t1.ErrorCode);
            Assert.False(t2.Success);
            var error = Assert.Single(t2.Errors);
            // T2 fails with one error of type RequiredParamNotFilled, on a path that mentions
            // Port.
            Assert.StartsWith("RequiredParamNotFilled", error.Report);
            Assert.Contains("Port", error.Path);
            var missing = Wait(verified, v => v.Anchor == gone, server);
            Assert.False(missing.Success);
            Assert.Equal(NodeVerifyPublishErrorCode.NodeNotFound, missing.ErrorCode);
        }

        [Fact]
        public void CleaningThePublishFolderKeepsTheFilesItsMasksExclude()
        {
            FillDatabase();
            string publishFolder = Path.Combine(folder, "pub");
            Directory.CreateDirectory(publishFolder);
            foreach (var name in new[] { "keep.txt", "loader.log", "stale.cfg" })
                File.WriteAllText(Path.Combine(publishFolder, name), name);
            // The masks are separated by a semicolon and a space. "*.log" keeps loader.log and
            // "keep.txt" keeps keep.txt, so only stale.cfg is removed.
            Start("<ExcludeFilesFromCleanPublishFolder>*.log; keep.txt</ExcludeFilesFromCleanPublishFolder>");

            client.CleanPublishFolder();

            // Sorted by name so that the order of the file listing does not matter.
            Assert.Equal(new[] { "keep.txt", "loader.log" }, Directory.GetFiles(publishFolder).Select(Path.GetFileName).OrderBy(n => n));
        }

        /// <summary>
        /// C# source compiled at run time into a plugin. SendMessage echoes the message name
        /// followed by " answered".
        /// </summary>
        private const string EchoPlugin = @"
public class Echo : Lanlara.PublishLoadingService.Automation.IDownloadServerPlugin
{
    public Lanlara.PublishLoadingService.Automation.DownloadServerApplication Application { set { } }
    public string Name { get { return ""Echo""; } }
    public string Version { get { return ""1""; } }
    public object SendMessage(string messageName, object parameter) { return messageName + "" answered""; }
    public string GetConfigSchema() { return """"; }
    public string GetConfigSchemaLocalization() { return """"; }
    public void Unload() { }
}";

        [Fact]
        public void PluginInstalledUnderAnUpperCaseExtensionIsLoadedAtTheNextStart()
        {
            string dll = Path.Combine(folder, "Echo.dll");
            // Compiles against System.dll and the assembly holding CommandProcessor, writing
            // Echo.dll into the test folder.
            var compiled = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(
                new CompilerParameters(new[] { "System.dll", typeof(CommandProcessor).Assembly.Location }, dll), EchoPlugin);
            Assert.Empty(compiled.Errors);
            Start();
            var url = "tcp://127.0.0.1:" + port + "/CommandProcessorProxy";
            // Installed under an upper-case ".DLL" extension, which the test name says must still
            // load at the next start.
            Assert.True(((CommandProcessorProxy)Activator.GetObject(typeof(CommandProcessorProxy), url)).Instance.InstallPlugin("Echo.DLL", File.ReadAllBytes(dll)));
            string serviceFolder = Path.GetDirectoryName(server.Exe);

            // the service started again in its folder
            Assert.True(server.Stop());
            // The service is restarted by hand with mono-service in the foreground, using a lock
            // file and working directory in its own folder.
            var again = Process.Start(new ProcessStartInfo("mono-service",
                string.Format("--no-daemon -l:{0}/service.lock -d:{0} {1}", serviceFolder, server.Exe)) { UseShellExecute = false });
            try
            {
                object answer = null;
                // Retries every 200 ms for up to 60 seconds. Exceptions are swallowed while the
                // restarted service is not yet reachable.
                for (var until = DateTime.Now.AddSeconds(60); answer == null && DateTime.Now < until; Thread.Sleep(200))
                {
                    try
                    {
                        answer = ((CommandProcessorProxy)Activator.GetObject(typeof(CommandProcessorProxy), url)).Instance.SendPluginMessage("Echo", "ping", null);
                    }
                    catch (Exception)
                    {
                    }
                }
                Assert.Equal("ping answered", answer);
            }
            finally
            {
                // Sends TERM to the restarted service and waits up to 30 seconds for it to exit.
                Process.Start("kill", "-TERM " + again.Id).WaitForExit();
                again.WaitForExit(30000);
                Directory.Delete(serviceFolder + "\\Scripts", true);
            }
        }

        [Fact]
        public void LoadingOverSaWaitsForATerminalAndEndsWithNoneConnected()
        {
            FillDatabase();
            Start();
            var processed = new List<TerminalProcessedHandlerArgs>();
            client.TerminalProcessedByServer += args => { lock (processed) processed.Add(args); };

            // the loader waits over SA on the SALoader.dll stand-in, where no terminal ever connects: every
            // loading connection free, none loading, none loaded
            var status = client.GetStatus();
            // Before any terminal connects, every one of the MaxLoadingTaskCount loading
            // connections is free, and nothing is loading or loaded.
            Assert.Equal(PublishPluginSettings.MaxLoadingTaskCount, status.Statistic.AvailableConnections);
            Assert.Equal(0, status.Statistic.Loading);
            Assert.Equal(0, status.Statistic.TotalLoaded);

            // stopping the service ends the loading thread with no terminal processed
            Assert.True(server.Stop());
            Assert.Contains("ThreadProc ended", server.Log);
            Assert.DoesNotContain("Join() not successfull", server.Log);
            Assert.Empty(processed);
        }

        [Fact]
        public void MoreTerminalsThanLicenseMaxNodesPutTheServerInDemoMode()
        {
            FillDatabase();
            // a database filled under a larger licence: terminals stored beyond the demo limit
            var db = new DatabaseWrapper();
            db.Open(dsn);
            // Adds records from the current count up to MaxNodes inclusive, leaving MaxNodes + 1
            // terminals. With 2 stored and MaxNodes of 10, i runs from 2 to 10, which adds 9 for a
            // total of 11.
            for (int i = db.GetNumberOfRecords("Terminals"); i <= License.MaxNodes; i++)
                db.SaveNode(new ConfigDBRecord { Id = CAnchor.CreateNew(), tableName = "Terminals", identity = "X" + i, xml = "<Terminal><Name>X" + i + "</Name></Terminal>" });
            db.Close();
            Start();

            var status = client.GetStatus();
            // Too many terminals puts the service into demo mode, and it then reports no database
            // ID.
            Assert.Equal(StatusInfo.StatusFlagsInfo.DemoMode, status.StatusFlags);
            Assert.Empty(status.DatabaseID);
        }
    }
}
