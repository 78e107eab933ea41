/*
 * Tests the publishing library end to end, against the Publish.xml configuration and schemas under
 * Data. Open loads the configuration under a chosen schema, TerminalWithSoftware attaches a zip
 * archive to terminal T1, and NodePublisher or TerminalPublisher write TLV record files, archives
 * and a manifest into a folder or onto a loopback FTP server started by StartFtp. Tlv and Text
 * rebuild the expected record bytes, and Manifest reads back the block list to check names, types,
 * sizes and checksums. FTP users, PublishPluginSettings and the Loader are shared, static or
 * threaded state, so the tests that use them reset that state in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using ICSharpCode.SharpZipLib.Zip;
using Lanlara.ConfigMaster.Automation;
using Lanlara.Ftp;
using Lanlara.Ftp.FileSystem;
using Lanlara.Ftp.General;
using Lanlara.PublishLibrary;
using Lanlara.Xml;
using xTag;
using Xunit;

namespace Lanlara.Tests
{
    public class PublishLibraryTests : IDisposable
    {
        /// <summary>
        /// The Data folder two levels above the test assembly's folder.
        /// </summary>
        private static readonly string DataFolder = Path.Combine(Path.GetDirectoryName(typeof(PublishLibraryTests).Assembly.Location), "..", "..", "Data", "Publish");
        /// <summary>
        /// A unique folder for each test instance; Dispose deletes it with everything the test
        /// wrote into it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "PublishLibraryTests" + Guid.NewGuid().ToString("N"));

        public PublishLibraryTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The terminal configuration, read past the signature check (with the given schema of Data).
        /// </summary>
        private static XmlWithSchemaDocument Open(string schemaFile = "Publish.xsd")
        {
            // The schema is loaded without its CRC check, so a test can edit the schema in memory
            // or pick a different one.
            string schemaPath = Path.GetFullPath(Path.Combine(DataFolder, schemaFile));
            XmlSchema schema = XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(schemaPath);
            XmlWithSchemaDocument doc = new XmlWithSchemaDocument(false, false, null, null);
            XmlDocumentCM xml = new XmlDocumentCM();
            xml.Load(Path.Combine(DataFolder, "Publish.xml"));
            doc.SchemaPath = schemaPath;
            doc.Create(xml, schema);
            return doc;
        }

        private static XmlNodeCM Terminal(XmlWithSchemaDocument doc, string name)
        {
            // Finds a terminal under the Terminals node by its identity value, such as "T1".
            return doc.FindNodeByIdentity(doc.GetNode("Terminals"), name);
        }

        /// <summary>
        /// Terminal T1 with its software named: an archive of the given entries in the test folder.
        /// </summary>
        private XmlNodeCM TerminalWithSoftware(XmlWithSchemaDocument doc, params byte[][] entries)
        {
            // The archive always has the same path, so a second call in the same test overwrites
            // the first archive.
            string software = Path.Combine(folder, "App.zip");
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(software)))
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    // Each entry's size is set before it is written, and entry i is named "part" +
                    // i + ".out", the names the split-archive test checks.
                    zip.PutNextEntry(new ZipEntry("part" + i + ".out") { Size = entries[i].Length });
                    zip.Write(entries[i], 0, entries[i].Length);
                }
            }
            XmlNodeCM t1 = Terminal(doc, "T1");
            doc.SetValue(XmlWithSchemaDocument.GetNode(t1, "Software"), software);
            return t1;
        }

        private static byte[] Tlv(int tag, params byte[][] value)
        {
            BerTLVTag tlv = new BerTLVTag();
            // The values are concatenated into one value, and the last argument is true only when
            // more than one value is given.
            tlv.Init(tag, value.SelectMany(v => v).ToArray(), value.Length > 1);
            return tlv.Generate();
        }

        private static byte[] Text(string value)
        {
            // Record text is expected in code page 866, so Cyrillic text such as "Кафе" becomes
            // one byte per letter.
            return Encoding.GetEncoding(866).GetBytes(value);
        }

        private static int FreePort()
        {
            // Binding port 0 makes the system choose a free port, which is read back before the
            // listener is stopped.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// An FTP server on a free loopback port whose one user, "loader" with password "secret", has root as
        /// its home; the address to reach it.
        /// </summary>
        private static FtpServer StartFtp(string root, out string address)
        {
            Directory.CreateDirectory(root);
            // UserData.Get() is one shared user store, so every earlier user is removed to leave
            // "loader" as the only one.
            UserData.Get().RemoveAllUsers();
            UserData.Get().AddUser("loader");
            UserData.Get().SetUserPassword("loader", "secret");
            UserData.Get().SetUserStartingDirectory("loader", root);
            int port = FreePort();
            FtpServer server = new FtpServer(new StandardFileSystemClassFactory()) { ListenAddress = IPAddress.Loopback };
            server.Start(port, port + 20, false, null, false);
            // The address is written as "host:port", the form the publisher and FTPWrapper take.
            address = "127.0.0.1:" + port;
            return server;
        }

        /// <summary>
        /// A publisher of doc's terminals onto the FTP server at address, as StartFtp's user.
        /// </summary>
        private NodePublisher FtpPublisher(XmlWithSchemaDocument doc, string address)
        {
            // Files are still built in the local pub folder, while the FTP settings send the
            // published files to the server.
            return new NodePublisher(doc, false)
            {
                ConfigPublishFolder = Path.Combine(folder, "pub"),
                ConfigPublishFolderFTPFlag = true,
                ConfigPublishFolderFTPAddressPort = address,
                ConfigPublishFolderFTPLogin = "loader",
                ConfigPublishFolderFTPPassword = "secret"
            };
        }

        private static XmlAttribute[] WithAttribute(XmlAttribute[] attributes, string name, string value)
        {
            // Builds an attribute in the urn:lanlara:sample namespace and returns a new array with
            // it appended; the publisher reads these schema attributes as its options.
            XmlAttribute attribute = new XmlDocument().CreateAttribute("Lanlara", name, "urn:lanlara:sample");
            attribute.Value = value;
            return attributes.Concat(new[] { attribute }).ToArray();
        }

        [Fact]
        public void PublishingOneTerminalWritesItsRecordsAsTlvFilesListedInTheManifest()
        {
            XmlWithSchemaDocument doc = Open();
            XmlNodeCM t1 = TerminalWithSoftware(doc, new byte[] { 1, 2, 3 });
            string publishFolder = Path.Combine(folder, "pub");

            // The software archive is read from the path stored in T1, so it is published as well.
            Assert.True(new NodePublisher(doc, false) { ConfigPublishFolder = publishFolder }.Publish(t1, "T1"));

            // The terminal record: positional tags, the tag and type its Port carries, text in code
            // page 866; the published dictionary goes into a file of its own.
            byte[] terminal = File.ReadAllBytes(Path.Combine(publishFolder, "T1_Terminal.cfg"));
            Assert.Equal(Tlv(1, Tlv(1, Text("T1")), Tlv(0x9F02, new byte[] { 0x1F, 0x90 }), Tlv(3, Text("Кафе")),
                Tlv(4, Text(XmlWithSchemaDocument.GetNode(t1, "Software").InnerText))), terminal);
            // The currencies dictionary is nested one level deeper than the terminal record: a
            // list holding one entry, which holds code 643 and rate 1.00.
            byte[] currencies = File.ReadAllBytes(Path.Combine(publishFolder, "T1_Currencies.cfg"));
            Assert.Equal(Tlv(1, Tlv(1, Tlv(1, Text("643")), Tlv(2, Text("1.00")))), currencies);

            Manifest manifest = new Manifest(Path.Combine(publishFolder, "T1.mnf"));
            // The archive is listed under its name in upper case, after the two record files.
            Assert.Equal(new[] { "T1_Terminal.cfg", "T1_Currencies.cfg", "APP.ZIP" }, manifest.Blocks.Select(b => b.path));
            // The two record files carry type 0x81 and the archive carries 0x80.
            Assert.Equal(new[] { 0x81, 0x81, 0x80 }, manifest.Blocks.Select(b => b.type));
            TLVFileGenerator generator = new TLVFileGenerator();
            foreach (BlockManifest block in manifest.Blocks)
            {
                byte[] data = File.ReadAllBytes(Path.Combine(publishFolder, block.path));
                Assert.Equal(data.Length, block.size);
                // The checksum depends on both the bytes and the block's path, so it is computed
                // with the same path the manifest lists.
                Assert.Equal(generator.CalculateChecksum(data, block.path), block.checksum);
            }
        }

        [Fact]
        public void PublishingOverFtpFollowsTheTypesNamingFlagsAndCompressionTheSchemaGives()
        {
            string ftpRoot = Path.Combine(folder, "ftp");
            string address;
            FtpServer server = StartFtp(ftpRoot, out address);
            try
            {
                XmlWithSchemaDocument doc = Open();
                XmlNodeCM t1 = TerminalWithSoftware(doc, new byte[] { 1, 2, 3 });
                // a ulong beyond the signed 32-bit range, the record zipped, the software named after the
                // terminal before and after ("path|separator"), name|value pairs for the manifest
                XmlNodeCM port = XmlWithSchemaDocument.GetNode(t1, "Port");
                // 3000000000 is above int.MaxValue, 2147483647; as a ulong it is written in four
                // bytes, 0xB2D05E00, where the default publish gives 0x1F90.
                doc.SetValue(port, "3000000000");
                XmlWithSchemaDocument.SetXmlAttribute(port, "Type", "ulong");
                XmlWithSchemaDocument.SetXmlAttribute(t1, "xmlns:Lanlara", "urn:lanlara:sample");
                XmlWithSchemaDocument.SetXmlAttribute(t1, "Lanlara:Compress", "zip");
                XmlSchemaElement software = doc.GetSchemaElement(XmlWithSchemaDocument.GetNode(t1, "Software"));
                // "../Name|-" takes the terminal's Name, T1, with the separator "-", and the
                // postfix has an empty separator; "APP.ZIP" therefore becomes "T1-" + "APP" + "T1"
                // + ".ZIP", which is T1-APPT1.ZIP.
                software.UnhandledAttributes = WithAttribute(software.UnhandledAttributes, "PublishFileAddPrefix", "../Name|-");
                software.UnhandledAttributes = WithAttribute(software.UnhandledAttributes, "PublishFileAddPostfix", "../Name|");
                // The pairs are read in order as name, value, name, value, so the manifest gets
                // Model=VX520 and Region=EU.
                doc.Schema.UnhandledAttributes = WithAttribute(doc.Schema.UnhandledAttributes, "AddFlagsToManifest", "Model|VX520|Region|EU");

                // a terminal id that is no file name as it stands
                Assert.True(FtpPublisher(doc, address).Publish(t1, "T:1"));

                // The manifest file name has ':' replaced by '_', while the block names inside
                // keep "T:1" as given.
                Manifest manifest = new Manifest(Path.Combine(ftpRoot, "T_1.mnf"));
                Assert.Equal(new[] { "T:1_Terminal.cfg", "T:1_Currencies.cfg", "T1-APPT1.ZIP" }, manifest.Blocks.Select(b => b.path));
                // size and checksum both of the record before it was zipped
                byte[] terminal = Tlv(1, Tlv(1, Text("T1")), Tlv(0x9F02, new byte[] { 0xB2, 0xD0, 0x5E, 0x00 }), Tlv(3, Text("Кафе")),
                    Tlv(4, Text(XmlWithSchemaDocument.GetNode(t1, "Software").InnerText)));
                Assert.Equal(terminal.Length, manifest.Blocks[0].size);
                Assert.Equal(new TLVFileGenerator().CalculateChecksum(terminal, manifest.Blocks[0].path), manifest.Blocks[0].checksum);
                // The file on the server is the zipped record, so its length differs from the size
                // in the manifest.
                Assert.NotEqual(terminal.Length, new FileInfo(Path.Combine(ftpRoot, "T:1_Terminal.cfg")).Length);
                // Only the first two blocks, the record files, are checked for the added flags.
                foreach (BlockManifest config in manifest.Blocks.Take(2))
                {
                    Assert.Equal("VX520", config.FindAdditionalFlag("Model"));
                    Assert.Equal("EU", config.FindAdditionalFlag("Region"));
                    // A value of one pair must not be taken as a flag name.
                    Assert.Null(config.FindAdditionalFlag("VX520"));
                }
            }
            finally
            {
                server.Stop();
                // Stopping the server and clearing the shared user store keep later FTP tests from
                // seeing this test's user.
                UserData.Get().RemoveAllUsers();
            }
        }

        [Fact]
        public void UploadReportGivesTheLogItsStatusLine()
        {
            XmlWithSchemaDocument doc = Open();
            string report = Path.Combine(folder, "T1.rpt");
            // After the first line, each line of the report names one delivered file, so two files
            // are counted.
            File.WriteAllText(report, "12345\r\nT1_TERMINAL.CFG 12:00 0\r\nAPP.ZIP 12:01 0\r\n");
            // a terminal's log record in its dictionary, with the status it got when created
            XmlNodeCM log = doc.Xml.CreateElement("Log");
            doc.Xml.CreateElement("Logs").AppendChild(log);
            XmlNodeCM status = log.AppendChild(doc.Xml.CreateElement("status"));

            // Generate finds the status element in the log record and writes the outcome with the
            // count of delivered files into it.
            new Logger.UploadResults(new DocumentProxy(doc), report).Generate(log);

            // Messages.Get supplies the localized words, so the expected text is built the same
            // way.
            Assert.Equal(Messages.Get("Loaded") + ": " + Messages.Get("Successful") + ": 2", status.InnerText);
        }

        [Fact]
        public void AutoLoadingOnStartupIsReadBackAtTheNextStart()
        {
            // two runs of the program in the test's folder: the first stores the setting turned on, the next
            // reads the stored settings
            string bin = Path.GetDirectoryName(typeof(PublishLibraryTests).Assembly.Location);
            string settings = Path.Combine(bin, "Settings.xml");
            // The program's Settings.xml in the test's bin folder is changed by the first run, so
            // its text is saved here and written back in finally.
            string saved = File.ReadAllText(settings);
            try
            {
                Run(bin, TurnAutoLoadingOnStartupOn);
                // The second domain starts with fresh static state, so it can return true only if
                // the first run stored the setting in the file.
                Assert.Equal(true, Run(bin, ReadAutoLoadingOnStartup));
            }
            finally
            {
                File.WriteAllText(settings, saved);
            }
        }

        /// <summary>
        /// Runs the step in a domain of its own based in programFolder, as a start of the program there; what it
        /// left as "result".
        /// </summary>
        private static object Run(string programFolder, CrossAppDomainDelegate step)
        {
            // ApplicationBase makes the new domain resolve its files from programFolder as a
            // program started there would; statics such as PublishPluginSettings start over in
            // each domain.
            AppDomain domain = AppDomain.CreateDomain("run", null, new AppDomainSetup { ApplicationBase = programFolder });
            try
            {
                // step runs inside the new domain, so it can only hand a value back through the
                // domain's data slots, and that value must cross the domain boundary.
                domain.DoCallBack(step);
                return domain.GetData("result");
            }
            finally
            {
                // The domain is unloaded even when step throws, so no run's statics last into the
                // next run.
                AppDomain.Unload(domain);
            }
        }

        private static void TurnAutoLoadingOnStartupOn()
        {
            PublishPluginSettings.AutoLoadingOnStartup = true;
            PublishPluginSettings.Save();
        }

        private static void ReadAutoLoadingOnStartup()
        {
            // The bool is stored under "result", the key Run reads back.
            AppDomain.CurrentDomain.SetData("result", PublishPluginSettings.AutoLoadingOnStartup);
        }

        [Fact]
        public void TerminalIsFoundByAnIdStoredWithPadding()
        {
            // the schema that names the terminals' id (Name) to the resolver
            XmlWithSchemaDocument doc = Open(Path.Combine("..", "DownloadServer", "Publish.xsd"));
            XmlNodeCM t1 = Terminal(doc, "T1");
            // as a CHAR column gives it back
            doc.SetValue(XmlWithSchemaDocument.GetNode(t1, "Name"), "T1  ");
            DocumentProxy proxy = new DocumentProxy(doc);

            // The resolver must return the same node object, not a copy.
            Assert.Same(t1, new NodeNamesResolver(proxy).GetTerminalNodeFromDocument(proxy, "T1"));
        }

        [Fact]
        public void VerifierReportsAnEmptyRequiredValue()
        {
            XmlWithSchemaDocument doc = Open();
            NodeVerifier verifier = new NodeVerifier(doc);

            NodeVerifier.VerifyTerminalErrorInfo t1 = new NodeVerifier.VerifyTerminalErrorInfo(TerminalWithSoftware(doc, new byte[] { 1 }));
            // T1 is given software, so it should fill every required value and yield no errors.
            verifier.VerifyNode(t1.terminalNode, 0, t1);
            Assert.Empty(t1.errors);

            NodeVerifier.VerifyTerminalErrorInfo t2 = new NodeVerifier.VerifyTerminalErrorInfo(Terminal(doc, "T2"));
            verifier.VerifyNode(t2.terminalNode, 0, t2);
            // T2 has no Port value, so exactly one error is expected, attached to the Port node.
            NodeVerifier.VerifyNodeErrorInfo error = Assert.Single(t2.errors);
            Assert.Same(XmlWithSchemaDocument.GetNode(t2.terminalNode, "Port"), error.node);
            Assert.StartsWith("RequiredParamNotFilled", error.report);
            // Of the two terminals, only T2 has errors.
            Assert.Equal(1, NodeVerifier.GetVerifiedTerminalsWithErrorCount(new List<NodeVerifier.VerifyTerminalErrorInfo> { t1, t2 }));
        }

        [Fact]
        public void LargeArchiveIsSplitIntoPartsTheManifestLists()
        {
            XmlWithSchemaDocument doc = Open();
            // A fixed seed gives the same bytes on every run, and random bytes hardly compress, so
            // each entry stays close to 30000 bytes inside the archive.
            Random random = new Random(1);
            // three entries of 30000 bytes and an empty one
            byte[][] entries = new byte[4][];
            entries[3] = new byte[0];
            for (int i = 0; i < 3; i++)
            {
                entries[i] = new byte[30000];
                random.NextBytes(entries[i]);
            }
            XmlNodeCM t1 = TerminalWithSoftware(doc, entries);
            DocumentProxy proxy = new DocumentProxy(doc);
            PublishPaths folders = new PublishPaths();
            PublishPaths files = new PublishPaths();
            // Collects from T1 and its schema the folders and files to publish; the archive is the
            // only file, as Single() requires.
            NodePublisher.FindPublishFolders(folders, files, t1, doc.GetSchemaElement(t1), false, doc.SchemaPath, proxy);
            // parts of at most 64 KB: two entries of 30000 bytes fit in one
            files.Values.Single().MaxPartSize = 64;
            string publishFolder = Path.Combine(folder, "pub");
            TerminalPublisher publisher = new TerminalPublisher(proxy) { TerminalName = "T1", FolderName = publishFolder, PublishedFiles = files, PublishedFolders = folders };

            // Only the Terminal record is passed in, so the manifest lists no currencies file.
            Assert.True(publisher.Publish(new Dictionary<string, Pair<XmlNodeCM, XmlSchemaElement>> { { "Terminal", new Pair<XmlNodeCM, XmlSchemaElement>(t1, doc.GetSchemaElement(t1)) } }));

            Manifest manifest = new Manifest(Path.Combine(publishFolder, "T1.mnf"));
            Assert.Equal(new[] { "T1_Terminal.cfg", "APP_000.ZIP", "APP_001.ZIP" }, manifest.Blocks.Select(b => b.path));
            // The split parts replace the archive, so the whole archive is not left in the publish
            // folder.
            Assert.False(File.Exists(Path.Combine(publishFolder, "APP.ZIP")));
            List<string> names = new List<string>();
            foreach (BlockManifest part in manifest.Blocks.Skip(1))
            {
                Assert.Equal(0x80, part.type);
                using (ZipFile zip = new ZipFile(Path.Combine(publishFolder, part.path)))
                    names.AddRange(zip.Cast<ZipEntry>().Select(e => e.Name));
            }
            // The parts hold all four entries, including the empty one, each once; their order
            // across the parts is not checked.
            Assert.Equal(new[] { "part0.out", "part1.out", "part2.out", "part3.out" }, names.OrderBy(n => n));
        }

        [Fact]
        public void LoadingOverFtpFolderDeliversFilesAndReadsTheTerminalResponse()
        {
            string ftpRoot = Path.Combine(folder, "ftp");
            string address;
            FtpServer server = StartFtp(ftpRoot, out address);
            Loader loader = null;
            try
            {
                XmlWithSchemaDocument doc = Open();
                XmlNodeCM t1 = TerminalWithSoftware(doc, new byte[] { 1, 2, 3 });
                Assert.True(FtpPublisher(doc, address).Publish(t1, "T1"));
                Manifest manifest = new Manifest(Path.Combine(ftpRoot, "T1.mnf"));
                foreach (BlockManifest block in manifest.Blocks)
                    Assert.Equal(block.size, new FileInfo(Path.Combine(ftpRoot, block.path)).Length);

                // The terminal answers with the list of what it holds.
                string response = Path.Combine(folder, "T1.dir");
                // The terminal's response is uploaded under the terminal's name with the .dir
                // extension, where the loader looks for it.
                File.WriteAllText(response, "PART0.OUT 3");
                System.Net.FtpStatusCode status;
                Assert.True(new FTPWrapper(address, "loader", "secret").UploadFile(response, out status));

                // The Loader reads these static settings, so they must be set before Start; the
                // flag is reset in finally.
                PublishPluginSettings.ConfigPublishFolderFTPFlag = true;
                PublishPluginSettings.ConfigPublishFolderFTPAddressPort = address;
                PublishPluginSettings.ConfigPublishFolderFTPLogin = "loader";
                PublishPluginSettings.ConfigPublishFolderFTPPassword = "secret";
                string repacked = null;
                ManualResetEvent done = new ManualResetEvent(false);
                loader = new Loader();
                // The handler is called on the loader's thread, so it records the terminal and the
                // response text it got, and signals the test.
                loader.OnParametersRepackNeeded += (terminal, responseFolder) =>
                {
                    repacked = terminal + ": " + File.ReadAllText(Path.Combine(responseFolder, terminal + Loader.terminalResponseExt));
                    done.Set();
                    return true;
                };
                loader.Start();

                // Waits at most 30 seconds for the loader to find the response.
                Assert.True(done.WaitOne(30000));
                Assert.Equal("T1: PART0.OUT 3", repacked);
                // The loader removes the response from the server once it has taken it.
                Assert.False(File.Exists(Path.Combine(ftpRoot, "T1.dir")));
            }
            finally
            {
                if (loader != null)
                    loader.Stop(true, false);
                PublishPluginSettings.ConfigPublishFolderFTPFlag = false;
                server.Stop();
                UserData.Get().RemoveAllUsers();
            }
        }

        [Fact]
        public void LoadingOverSaReportsThatNoTerminalIsConnected()
        {
            PublishPluginSettings.ConfigPublishFolder = folder;
            // Loading goes over Ethernet only, where no terminal will connect.
            PublishPluginSettings.LoadViaRS232 = false;
            PublishPluginSettings.LoadViaEthernet = true;
            List<string> messages = new List<string>();
            bool processed = false;
            Loader loader = new Loader();
            // Messages come from the loader's thread, so additions to the list are locked.
            loader.PrintMessage += s => { lock (messages) messages.Add(s); };
            loader.OnTerminalProcessed += (terminal, serial, result, processedResult) => processed = true;
            try
            {
                loader.Start();
                // Polls every 50 ms, at most 100 times, that is about 5 seconds, until the loader
                // reports that no terminal connected.
                for (int i = 0; i < 100 && !messages.Contains("TerminalHasNotConnected"); i++)
                    Thread.Sleep(50);
                Assert.Contains("SAEthernetWaitingForConnect", messages);
                Assert.Contains("TerminalHasNotConnected", messages);
                // No connection was taken, so all MaxLoadingTaskCount connections are still free.
                Assert.Equal(PublishPluginSettings.MaxLoadingTaskCount, loader.GetLoaderStatictic().availableConnections);
            }
            finally
            {
                loader.Stop(true, false);
                // The static settings are put back to RS232 only, so later tests load as before.
                PublishPluginSettings.LoadViaRS232 = true;
                PublishPluginSettings.LoadViaEthernet = false;
            }
            Assert.False(loader.IsThreadAlive);
            // After Stop, the loader's thread has ended, and its last message reports that no
            // terminal connected.
            Assert.Equal("No terminal connected", messages.Last());
            Assert.False(processed);
        }
    }
}
