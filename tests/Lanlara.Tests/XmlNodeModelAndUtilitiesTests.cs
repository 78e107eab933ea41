/*
 * Tests the XmlDocumentCM/XmlNodeCM node model and a set of helpers. For the node model they cover
 * walking by path, anchors and anchor references, edits with their events, saving and reloading,
 * XPath navigation and cleaning. The helpers tested are CAnchor, ProgressIndication, text
 * wrapping, bug report zips, HexCoder and schema path resolution. EMailSender is tested against a
 * minimal SMTP server run on a thread, and WebDataLoader against HttpServerCM on a local port.
 * Private helpers give each test a unique temp folder or a free loopback port, and wait until a
 * listener accepts connections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using ICSharpCode.SharpZipLib.Zip;
using Lanlara.Utils;
using Lanlara.Xml;
using ProtoBuf;
using Xunit;

namespace Lanlara.Tests
{
    public class XmlNodeModelAndUtilitiesTests
    {
        /// <summary>
        /// Two Terminal records carry anchors 100 and 200, and Shop points at 200 through
        /// AnchorRef. The escaped ampersand in the first Name checks that "&amp;amp;" reads back as
        /// "&amp;" and is escaped again when written.
        /// </summary>
        private const string ConfigXml =
            "<Config schemaLocation=\"rel:Config.xsd\"><Terminals>" +
            "<Terminal Anchor=\"100\"><Id>T1</Id><Name>First &amp; one</Name></Terminal>" +
            "<Terminal Anchor=\"200\" Mode=\"x\"><Id>T2</Id></Terminal>" +
            "</Terminals><Shop AnchorRef=\"200\" /></Config>";

        private static string NewFolder(string name)
        {
            // The GUID suffix gives every call its own folder, so parallel or repeated runs do not
            // share files.
            string folder = Path.Combine(Path.GetTempPath(), name + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped again so the server
            // under test can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            // Up to 100 attempts, 100 ms apart, give the server about 10 seconds. The method
            // returns on the first successful connect. If no attempt succeeds it returns quietly,
            // and the test's own wait then fails.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static string Save(XmlDocumentCM doc)
        {
            var sw = new StringWriter();
            // The XML declaration is left out so the result compares directly with element markup.
            using (XmlWriter w = XmlWriter.Create(sw, new XmlWriterSettings { OmitXmlDeclaration = true }))
                doc.WriteTo(w);
            return sw.ToString();
        }

        [Fact]
        public void DocumentIsWalkedChangedSavedAndReloaded()
        {
            var doc = new XmlDocumentCM();
            doc.LoadXml(ConfigXml);
            var inserted = new List<string>();
            // Each insertion is recorded as "child>parent", so the assertion below shows which
            // edits raised the event.
            doc.NodeInserted += (sender, e) => inserted.Add(e.Node.Name + ">" + e.NewParent.Name);

            XmlNodeCM root = doc.DocumentElement;
            Assert.Equal("Config", root.Name);
            List<XmlNodeCM> terminals = doc.GetNodes(root, "Terminals/Terminal");
            Assert.Equal(2, terminals.Count);
            // The Anchor attribute is read into a CAnchor equal to one parsed from "100".
            Assert.Equal(CAnchor.CreateNew("100"), terminals[0].Anchor);
            Assert.Equal("First & one", doc.GetNode(terminals[0], "Name").InnerText);
            Assert.Equal("x", terminals[1].GetAttributeNode("Mode").Value);
            Assert.True(doc.GetNode(root, "Shop").IsAnchorRef);

            // T2 already has Mode="x". After the reload its attributes list Mode=y then
            // Kind=<pos>, so appending Mode leaves a single Mode holding the new value, in its old
            // place. Anchor is not among the attributes and is read through the Anchor property
            // instead.
            terminals[1].AppendAttribute(doc.CreateAttribute("Mode", "y", terminals[1]));
            terminals[1].AppendAttribute(doc.CreateAttribute("Kind", "<pos>", terminals[1]));
            XmlNodeCM name = doc.CreateElement("Name");
            name.Value = "Second";
            terminals[1].AppendChild(name);
            doc.GetNode(root, "Terminals").RemoveChild(terminals[0]);
            // Only the appended Name element raised NodeInserted; the attribute appends and the
            // removal added no entries.
            Assert.Equal(new[] { "Name>Terminal" }, inserted);

            var reloaded = new XmlDocumentCM();
            reloaded.Load(new StringReader(Save(doc)));
            // The markup is unchanged by saving and reloading, so "<pos>" is escaped on write and
            // decoded on read.
            Assert.Equal(doc.DocumentElement.OuterXml, reloaded.DocumentElement.OuterXml);
            XmlNodeCM terminal = reloaded.GetNode(reloaded.DocumentElement, "Terminals/Terminal");
            Assert.Equal(CAnchor.CreateNew("200"), terminal.Anchor);
            // With T1 removed, T2 is the only Terminal left and has no next sibling.
            Assert.Null(terminal.NextSibling);
            Assert.Equal(new[] { "Mode=y", "Kind=<pos>" }, terminal.Attributes.Select(a => a.Name + "=" + a.Value));
            Assert.Equal("Second", reloaded.GetNode(terminal, "Name").Value);
            Assert.Equal(CAnchor.CreateNew("200"), reloaded.GetNode(reloaded.DocumentElement, "Shop").AnchorRef);
        }

        [Fact]
        public void GetNodesOfAReferenceSearchesTheChildrenOfTheReferencedRecord()
        {
            // The sample data sits two folder levels above the folder of the test assembly.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(XmlNodeModelAndUtilitiesTests).Assembly.Location), "..", "..", "Data", "Sample");
            var xml = new XmlDocumentCM();
            xml.Load(Path.Combine(folder, "Sample.xml"));
            var doc = new XmlWithSchemaDocument(false, false, null, null);
            // The schema is loaded without its CRC check.
            doc.Create(xml, XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(Path.GetFullPath(Path.Combine(folder, "Sample.xsd"))));
            XmlNodeCM t1 = doc.FindNodeByIdentity(doc.GetNode("Terminals"), "T1");
            // T1's Group is a reference, and GetNodes follows it into the referenced Group record,
            // returning that record's Name, "Shops".
            Assert.Equal(new[] { "Shops" }, XmlWithSchemaDocument.GetNodes(t1, "Group/Name").Select(n => n.InnerText));
        }

        [Fact]
        public void WriteToEscapesTheValuesOfTheChildrenToo()
        {
            var doc = new XmlDocumentCM();
            doc.LoadXml(ConfigXml);
            var sw = new StringWriter();
            using (XmlWriter w = XmlWriter.Create(sw, new XmlWriterSettings { OmitXmlDeclaration = true }))
                doc.DocumentElement.WriteTo(w, true);
            Assert.Contains("<Name>First &amp;amp; one</Name>", sw.ToString());
        }

        [Fact]
        public void BackgroundJobStepsBeforeItsTaskIsStarted()
        {
            var progress = new ProgressIndication();
            // An empty handler is attached so background steps have a listener.
            progress.OnBackgroundProgressStep += (args, id) => { };
            // The job is started but no task in it. Steps by job id, with and without a text, must
            // still return true.
            Guid job = progress.Progress_JobStarted("x", true);
            Assert.True(progress.Progress_Step(job));
            Assert.True(progress.Progress_Step("text", 0, job));
        }

        [Fact]
        public void ForegroundTaskStartedWithAJobIdKeepsTheCurrentProgress()
        {
            var progress = new ProgressIndication();
            int reported = 0;
            progress.OnProgressStep += args => reported = args.Progress;
            // The task is started with the value 100 and an empty job id. One step then reports
            // 101, so the given value is kept and not reset.
            progress.Progress_TaskStarted("t", 150, false, 100, Guid.Empty);
            progress.Progress_Step();
            Assert.Equal(101, reported);
        }

        [Fact]
        public void WrapTextCountsTheJoiningSpaceAndStartsWithNoEmptyLine()
        {
            // "abc" plus the joining space and "de" needs 6 characters, which is over the width of
            // 5, so "de" goes to a new line.
            Assert.Equal("abc<br/>de", Lanlara.Xml.Text.WrapText("abc de", 5, "<br/>"));
            string word = new string('x', 70);
            // The 70-character word is longer than the width of 64. It stays whole on the first
            // line with no empty line before it, and "y" follows the break.
            Assert.Equal(word + "<br/>y", Lanlara.Xml.Text.WrapText(word + " y", 64, "<br/>"));
        }

        [Fact]
        public void XPathNavigatorSeesValuesAttributesAndAnchors()
        {
            var doc = new XmlDocumentCM();
            doc.LoadXml(ConfigXml);
            XPathNavigator nav = doc.DocumentElement.CreateNavigator();

            // The predicate combines a child's text with an attribute, and only T2 matches it.
            XPathNodeIterator found = nav.Select("Terminals/Terminal[Id='T2' and @Mode='x']");
            Assert.True(found.MoveNext());
            // UnderlyingObject gives back the XmlNodeCM behind the navigator position.
            var terminal = (XmlNodeCM)found.Current.UnderlyingObject;
            Assert.Equal(CAnchor.CreateNew("200"), terminal.Anchor);
            Assert.False(found.MoveNext());
            // XPath sees Anchor as an attribute, so both terminals count. XPath numbers are
            // doubles, hence 2.0.
            Assert.Equal(2.0, nav.Evaluate("count(//Terminal[@Anchor])"));
            Assert.Equal("First & one", nav.Evaluate("string(Terminals/Terminal[1]/Name)"));
            // From Id, the three steps up pass Terminal and Terminals and reach Config.
            Assert.Equal("Config", nav.Evaluate("name(Terminals/Terminal/Id/../../..)"));

            var sw = new StringWriter();
            using (XmlWriter w = XmlWriter.Create(sw, new XmlWriterSettings { OmitXmlDeclaration = true }))
                w.WriteNode(terminal.CreateNavigator(), false);
            // Written through its navigator, the element shows the Anchor attribute after Mode.
            Assert.Equal("<Terminal Mode=\"x\" Anchor=\"200\"><Id>T2</Id></Terminal>", sw.ToString());
        }

        [Fact]
        public void CleanNodeDropsInternalAttributesAndDoomedChildren()
        {
            var doc = new XmlDocumentCM();
            doc.LoadXml("<Root FavoriteNode=\"1\" Keep=\"k\"><A TempAnchor=\"5\" ReadOnly=\"true\" Other=\"o\"><B>b</B></A>" +
                        "<C><D>1</D></C><E AnchorRef=\"7\"><F>2</F></E></Root>");
            XmlNodeCM root = doc.DocumentElement;
            // C is marked to be removed by CleanNode.
            doc.GetNode(root, "C").MustDie = true;

            root.CleanNode(null);

            // FavoriteNode is removed from Root, and TempAnchor and ReadOnly from A. C is dropped
            // because it was marked. E keeps its AnchorRef but loses its child F. Keep, Other and
            // A's child B stay.
            Assert.Equal("<Root Keep=\"k\"><A Other=\"o\"><B>b</B></A><E AnchorRef=\"7\"></E></Root>", Save(doc));
        }

        [Fact]
        public void AnchorParsesFormatsOrdersAndSerializes()
        {
            // An anchor is a digit string, and ToString gives the same digits back.
            CAnchor anchor = CAnchor.CreateNew("637000000000000001");
            Assert.Equal("637000000000000001", anchor.ToString());
            Assert.True(anchor.IsNotEmpty());
            // A null string gives the empty anchor, and it equals CAnchor.Empty().
            Assert.True(CAnchor.CreateNew((string)null).IsEmpty());
            Assert.Equal(CAnchor.Empty(), CAnchor.CreateNew((string)null));
            // A non-digit character makes the parse throw.
            Assert.Throws<FormatException>(() => CAnchor.CreateNew("12a"));

            CAnchor first = CAnchor.CreateNew();
            // Anchors compare in creation order. The first new anchor comes before the batch of
            // three, the batch ascends, and a later CreateNew comes after all of them.
            CAnchor[] next = CAnchor.CreateNew(3);
            Assert.Equal(-1, CAnchor.Compare(first, next[0]));
            Assert.Equal(1, CAnchor.Compare(next[2], next[1]));
            Assert.Equal(-1, CAnchor.Compare(next[2], CAnchor.CreateNew()));

            using (var stream = new MemoryStream())
            {
                // The anchor survives a protobuf round trip through a stream rewound to the start.
                Serializer.Serialize(stream, anchor);
                stream.Position = 0;
                Assert.Equal(anchor, Serializer.Deserialize<CAnchor>(stream));
            }
        }

        [Fact]
        public void BugReportZipHoldsSettingsAndLog()
        {
            string folder = NewFolder("bugreport");
            string settings = Path.Combine(folder, "Settings.xml");
            string log = Path.Combine(folder, "ConfigManager.log");
            File.WriteAllText(settings, "<Settings />");
            File.WriteAllText(log, "log line");

            // The arguments are the report's file name, the settings and log paths, a version text
            // and an extra text.
            string zip = BugReport.MakeSilentBugReport("report.zip", settings, log, "Version 1.2.3", "extra");

            // The report is written into the folder that holds the given files.
            Assert.Equal(Path.Combine(folder, "report.zip"), zip);
            using (var zipFile = new ZipFile(zip))
            {
                var names = zipFile.Cast<ZipEntry>().Select(e => e.Name).ToList();
                Assert.Contains("Settings.xml", names);
                Assert.Contains("ConfigManager.log", names);
                using (var reader = new StreamReader(zipFile.GetInputStream(zipFile.GetEntry("ConfigManager.log"))))
                    Assert.Equal("log line", reader.ReadToEnd());
                // The version text is carried in the zip's comment, not as an entry.
                Assert.Contains("Version 1.2.3", zipFile.ZipFileComment);
            }
            // the log's folder is gone, so no report can be put there
            Assert.Null(BugReport.MakeSilentBugReport("report.zip", settings, Path.Combine(folder, "gone", "ConfigManager.log"), "Version 1.2.3", null));
        }

        [Fact]
        public void EMailSenderDeliversMessageWithAttachmentToSmtpServer()
        {
            string attachment = Path.Combine(NewFolder("mail"), "report.zip");
            File.WriteAllBytes(attachment, new byte[] { 1, 2, 3 });
            // Port 0 picks a free port, and the listener stays open for the server thread to
            // accept on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var commands = new List<string>();
            var data = new StringBuilder();
            // The server greets with 220 and records the first word of every command in upper
            // case. DATA gets 354, the lines up to a lone "." are collected, and 250 follows. QUIT
            // gets 221 and ends the loop. Any other command gets 250.
            var server = new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                    writer.WriteLine("220 localhost SMTP");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        commands.Add(line.Split(' ')[0].ToUpperInvariant());
                        if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                        {
                            writer.WriteLine("354 go on");
                            while ((line = reader.ReadLine()) != null && line != ".")
                                data.AppendLine(line);
                            writer.WriteLine("250 queued");
                        }
                        else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                        {
                            writer.WriteLine("221 bye");
                            break;
                        }
                        else
                            writer.WriteLine("250 ok");
                    }
                }
            });
            server.Start();

            // The sender address, a password, one recipient, the loopback host and port are given,
            // with both flags false.
            var sender = new EMailSender(new MailAddress("server@example.com"), "secret",
                new List<MailAddress> { new MailAddress("admin@example.com") }, "127.0.0.1", port, false, false, null);
            bool sent = sender.Send("Bug report", new List<string> { "first line", "second line" }, new List<string> { attachment });
            // The server thread must see QUIT within 10 seconds, and only then are the collected
            // commands and data read.
            Assert.True(server.Join(10000));
            listener.Stop();

            // On failure the sender's Error text is shown as the assertion message.
            Assert.True(sent, sender.Error);
            Assert.Contains("MAIL", commands);
            Assert.Contains("RCPT", commands);
            string message = data.ToString();
            Assert.Contains("Subject: Bug report", message);
            Assert.Contains("first line", message);
            // The message holds the attachment's file name and the MIME type application/zip.
            Assert.Contains("report.zip", message);
            Assert.Contains("application/zip", message);
        }

        [Fact]
        public void EMailSenderStartsAnAsyncSendWhileTheFirstIsUnderWay()
        {
            // the server takes no one in, so the first send stays under way
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The second flag is true here. The listener never accepts, so the first send cannot
            // finish, and the second Send must still return true while it is pending.
            var sender = new EMailSender(new MailAddress("server@example.com"), "secret",
                new List<MailAddress> { new MailAddress("admin@example.com") }, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, false, true, null);
            Assert.True(sender.Send("First", new List<string> { "one" }));
            Assert.True(sender.Send("Second", new List<string> { "two" }), sender.Error);
            listener.Stop();
        }

        [Fact]
        public void WebDataLoaderPostsToHttpServerAndGetsItsAnswer()
        {
            // The log texts come from the localization, loaded before the work as the programs do.
            string messages = NewFolder("messages014");
            File.WriteAllText(Path.Combine(messages, "Messages014.xml"),
                "<Messages><English language=\"en\"><RequestToServer_Util>#{1} {2} {3}</RequestToServer_Util></English></Messages>");
            // the shipped messages loaded first, as in the programs (a file loaded before them stops their loading)
            Messages.Get("TXTFilter");
            Messages.LoadFromFolder(messages, false);
            Messages.Language = "en";
            int port = FreePort();
            var server = new HttpServerCM { HostForListening = "127.0.0.1", Port = port, ListenMaxConnections = 2 };
            // The server answers 201 with the method, the URL, the body and the "id" query value,
            // joined by spaces.
            server.OnRequestFrom += request => new HttpServerCM.ResponseInfo
            {
                StatusCode = HttpStatusCode.Created,
                Body = request.Method + " " + request.Url + " " + request.Body + " " + request.QueryString["id"]
            };
            server.Start();
            try
            {
                var answered = new ManualResetEvent(false);
                // These are set by the response callback on another thread and read only after the
                // event is signalled.
                HttpStatusCode code = 0;
                string body = null;
                var loader = new WebDataLoader("127.0.0.1:" + port);
                var log = new List<string>();
                loader.OnLogMessage += (block, message) => log.Add(block + ": " + message);
                loader.OnResponse += (config, responseCode, responseBody, error) =>
                {
                    code = responseCode;
                    body = responseBody;
                    answered.Set();
                };
                // The request goes out only once the server accepts connections.
                WaitForPort(port);
                loader.Post(new WebDataLoader.RequestInfo { Url = "terminals/add?id=7", Config = "{\"name\":\"T1\"}", ContentType = "application/json", RequestCount = 3 });
                Assert.True(answered.WaitOne(10000));
                Assert.Equal(HttpStatusCode.Created, code);
                // Traced: "POST" + " " + "terminals/add?id=7" + " " + the JSON body + " " + "7".
                Assert.Equal("POST terminals/add?id=7 {\"name\":\"T1\"} 7", body);
                Assert.Contains("WebDataLoader: #3 POST http://127.0.0.1:" + port + "/terminals/add?id=7", log);
            }
            finally
            {
                server.Stop();
            }
        }

        /// <summary>
        /// The same base address is tried with and without a scheme, and both must reach the
        /// server.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("http://")]
        public void WebDataLoaderReportsAnErrorStatusToTheCaller(string scheme)
        {
            int port = FreePort();
            var server = new HttpServerCM { HostForListening = "127.0.0.1", Port = port, ListenMaxConnections = 2 };
            server.OnRequestFrom += request => new HttpServerCM.ResponseInfo { StatusCode = HttpStatusCode.NotFound, Body = "no such terminal" };
            server.Start();
            try
            {
                var answered = new ManualResetEvent(false);
                HttpStatusCode code = 0;
                string error = null;
                var loader = new WebDataLoader(scheme + "127.0.0.1:" + port);
                loader.OnResponse += (config, responseCode, responseBody, errorMessage) =>
                {
                    code = responseCode;
                    error = errorMessage;
                    answered.Set();
                };
                WaitForPort(port);
                loader.Get(new WebDataLoader.RequestInfo { Url = "terminals/7" });
                Assert.True(answered.WaitOne(10000));
                Assert.Equal(HttpStatusCode.NotFound, code);
                // A 404 from the server reaches the callback with its status code and an error
                // text that is not null.
                Assert.NotNull(error);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ChildMovedBeforeASiblingAndCDataInAnElementLoad()
        {
            var doc = new XmlDocumentCM();
            // The CDATA section in Note must load, and Note keeps its place as the last child.
            doc.LoadXml("<Config><A /><B /><C /><Note><![CDATA[a < b]]></Note></Config>");
            XmlNodeCM root = doc.DocumentElement;
            XmlNodeCM a = doc.GetNode(root, "A");
            XmlNodeCM b = doc.GetNode(root, "B");

            // A is moved from first place to before C. The children become B, A, C, Note, and the
            // sibling links follow the move.
            root.InsertBefore(a, doc.GetNode(root, "C"));

            Assert.Equal(new[] { "B", "A", "C", "Note" }, root.ChildNodes.Select(n => n.Name));
            Assert.Null(b.PreviousSibling);
            Assert.Same(a, b.NextSibling);
        }

        [Fact]
        public void AnchorsOfRecordsThatReferenceEachOtherAreListedOnce()
        {
            var doc = new XmlDocumentCM();
            doc.LoadXml("<Config><Groups><Group Anchor=\"1\"><Name>Shops</Name><Owner AnchorRef=\"2\" /></Group></Groups>" +
                        "<Terminals><Terminal Anchor=\"2\"><Id>T1</Id><Group AnchorRef=\"1\" /></Terminal></Terminals></Config>");
            // the copy indexes its records by anchor
            var copy = (XmlDocumentCM)doc.CloneNode(true);
            // UniqueList keeps each anchor once.
            var anchors = new UniqueList<CAnchor>();

            // Terminal 2 references Group 1, whose Owner references 2 again. Despite the cycle the
            // list holds 1 then 2, each once.
            copy.GetAnchorsReferencedFrom(copy.GetNode(copy.DocumentElement, "Terminals/Terminal"), anchors);

            Assert.Equal(new[] { CAnchor.CreateNew("1"), CAnchor.CreateNew("2") }, anchors);
        }

        [Fact]
        public void HexCoderRoundTripsAndRejectsBadText()
        {
            byte[] bytes = { 0x00, 0x1F, 0xA0, 0xFF };
            // The output is upper case, two digits per byte.
            Assert.Equal("001FA0FF", HexCoder.FromByteToHex(bytes));
            // Lower-case and mixed-case input parse alike.
            Assert.Equal(bytes, HexCoder.FromHexToByte("001fa0FF"));
            // An odd length and non-hex characters are both rejected.
            Assert.Throws<FormatException>(() => HexCoder.FromHexToByte("ABC"));
            Assert.Throws<FormatException>(() => HexCoder.FromHexToByte("ZZ"));
        }

        [Fact]
        public void SchemaLocationAndSchemaPathsResolve()
        {
            string folder = NewFolder("schema");
            string document = Path.Combine(folder, "docs", "Config.xml");
            string schema = Path.Combine(folder, "schemas", "Config.xsd");
            Directory.CreateDirectory(Path.GetDirectoryName(document));
            Directory.CreateDirectory(Path.GetDirectoryName(schema));

            // The path from docs/Config.xml to schemas/Config.xsd is made relative to the
            // document's folder and marked with "rel:".
            string location = Util.CreateRelativePath(document, schema);
            Assert.Equal("rel:.." + Path.DirectorySeparatorChar + "schemas" + Path.DirectorySeparatorChar + "Config.xsd", location);
            File.WriteAllText(document, "<Config schemaLocation=\"" + location + "\" />");
            // GetSchemaLocation reads the attribute from the file, and CreateAbsolutePath resolves
            // it against the document's folder. GetFullPath removes the ".." left in the joined
            // path before the comparison.
            Assert.Equal(Path.GetFullPath(schema), Path.GetFullPath(Util.CreateAbsolutePath(document, Util.GetSchemaLocation(document))));
            // A path without the "rel:" mark comes back unchanged.
            Assert.Equal(schema, Util.CreateAbsolutePath(document, schema));

            var xsd = new XmlDocument();
            xsd.LoadXml("<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\">" +
                        "<xs:element name=\"Settings\"><xs:complexType><xs:sequence>" +
                        "<xs:element ref=\"PlugIn\" /><xs:element name=\"Port\" type=\"xs:int\" />" +
                        "</xs:sequence></xs:complexType></xs:element>" +
                        "<xs:element name=\"PlugIn\"><xs:complexType><xs:sequence><xs:element name=\"Name\" /></xs:sequence></xs:complexType></xs:element>" +
                        "</xs:schema>");
            // The "ref" to PlugIn is followed to the top-level PlugIn element definition.
            XmlNode plugIn = Util.GetSchemaTypeDef(xsd.DocumentElement, "Settings/PlugIn");
            Assert.Equal("PlugIn", plugIn.Attributes["name"].Value);
            XmlNode sequence = Util.GetNode(plugIn, "xs:complexType/xs:sequence");
            Assert.Equal("Name", sequence.FirstChild.Attributes["name"].Value);
            XmlNode port = Util.GetSchemaTypeDef(xsd.DocumentElement, "Settings/Port");
            // "../PlugIn" from Port's definition reaches the very same XmlNode.
            Assert.Same(plugIn, Util.GetSchemaTypeDef(port, "../PlugIn"));
            // A name with no definition gives null.
            Assert.Null(Util.GetSchemaTypeDef(xsd.DocumentElement, "Settings/Missing"));
        }
    }
}
