using System;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Schema;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Generic;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
using Lanlara.PublishLibrary;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Xunit;

namespace Lanlara.Tests
{
    /// <summary>
    /// The Unipos Customization plug-in (Lanlara.BelveLix.dll), reached as the program reaches it:
    /// its converter and editors by the "dll#type" of the schema, its publishers by the schema's
    /// Lanlara:Publisher, the plug-in itself as the host loads it beside the exe.
    /// </summary>
    public class BelveLixPluginTests
    {
        private const string PluginDll = "Lanlara.BelveLix.dll";
        private static readonly string BinFolder = Path.GetDirectoryName(typeof(BelveLixPluginTests).Assembly.Location);
        private static readonly string DataFolder = Path.GetFullPath(Path.Combine(BinFolder, "..", "..", "Data", "BelveLix"));

        /// <summary>
        /// The program with its plug-ins loaded from beside the exe (ConfigManager.exe and the
        /// plug-in's DLL in a folder of their own, as the program loads them) and the sample
        /// configuration open in a folder of its own, read past the signature check.
        /// </summary>
        private sealed class Host : IDisposable
        {
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "belvelix_" + Guid.NewGuid().ToString("N"));
            public readonly Lanlara.ConfigMaster.Automation.Application App;
            // the program's settings, kept aside: the test's are the shipped ones (configurations
            // in a database), and the plug-in writes its own into them when unloaded
            private readonly string settings = File.Exists(Settings.SettingsPath) ? File.ReadAllText(Settings.SettingsPath) : null;

            /// <param name="sample">changes the sample's schema and configuration (the texts) before they are opened</param>
            public Host(string schemaFlags = null, ConfigMaster.ConfigManagerSecurity security = null, DatabaseWrapper db = null, Func<string, string> sample = null)
            {
                File.WriteAllText(Settings.SettingsPath, "<Settings><Storage>Database</Storage></Settings>");
                string program = Path.Combine(Folder, "program");
                Directory.CreateDirectory(program);
                foreach (string file in new[] { "ConfigManager.exe", PluginDll })
                    File.Copy(Path.Combine(BinFolder, file), Path.Combine(program, file));
                App = new Lanlara.ConfigMaster.Automation.Application(security, db);
                App.LoadPlugins(program);

                string xsd = Path.Combine(Folder, "BelveLix.xsd"), xmlPath = Path.Combine(Folder, "BelveLix.xml");
                string schemaText = File.ReadAllText(Path.Combine(DataFolder, "BelveLix.xsd"));
                if (schemaFlags != null)
                    schemaText = schemaText.Replace("xmlns:Lanlara=\"urn:lanlara:sample\"", "xmlns:Lanlara=\"urn:lanlara:sample\" Lanlara:Flags=\"" + schemaFlags + "\"");
                string xmlText = File.ReadAllText(Path.Combine(DataFolder, "BelveLix.xml"));
                if (sample != null)
                {
                    schemaText = sample(schemaText);
                    xmlText = sample(xmlText);
                }
                File.WriteAllText(xsd, schemaText);
                File.WriteAllText(xmlPath, xmlText);
                XmlDocumentCM xml = new XmlDocumentCM();
                xml.Load(xmlPath);
                App.Document.Create(xml, XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(xsd));
                App.Document.SchemaPath = xsd;
                App.Document.XmlPath = xmlPath;
            }

            /// <summary>
            /// The main window shown, its tree filled from the document.
            /// </summary>
            public void ShowWindow()
            {
                ((Form)App.Window.MainWindowInstance).Show();
                App.Window.Refresh();
            }

            /// <summary>
            /// Selects the node in the main window's tree (the window tells the plug-ins).
            /// </summary>
            public void Select(XmlNodeCM node)
            {
                App.Window.SelectNode(node);
            }

            /// <summary>
            /// The plug-in's command in the main menu.
            /// </summary>
            public ToolStripMenuItem Command(string name)
            {
                return App.Window.MainMenu.Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()).Single(i => i.Name == name);
            }

            /// <summary>
            /// Writes the open configuration into its (empty) database. The tables are made as
            /// DatabaseUpdater makes them for each dictionary (its own run stops at the security
            /// schema, which the signature check refuses here); every record is edited and put
            /// back, so that the save writes it.
            /// </summary>
            public void StoreInDatabase()
            {
                DatabaseWrapper db = App.Document.DBConnection;
                db.CreateDictionary(CreateTableType.ForReferences);
                foreach (XmlSchemaElement dictionary in XmlWithSchemaDocument.GetDictionaries(App.Document.Schema))
                {
                    ConfigDBRecord columns = new ConfigDBRecord();
                    XmlWithSchemaDocument.FillAdditionalColumns(dictionary, columns);
                    db.CreateDictionary(dictionary.Name);
                    db.UpdateDictionary(dictionary.Name, columns.additionalColumns, null, null);
                    db.CreateDictionaryIndex(dictionary.Name, false, null);
                }
                foreach (XmlNodeCM dictionary in App.Document.Xml.DocumentElement.ChildNodes)
                    foreach (XmlNodeCM record in dictionary.ChildNodes)
                    {
                        XmlNodeCM first = record.FirstChild;
                        string value = first.InnerText;
                        App.Document.SetInnerText(first, value + "~", true, false);
                        App.Document.SetInnerText(first, value, true, false);
                    }
                Assert.Equal(XmlWithSchemaDocument.SaveErrorEnum.OK, App.Document.SaveToDB(false, null, false, true).Error);
            }

            /// <summary>
            /// Opens the configuration of the database again through the program's own
            /// OpenFromDatabase: the schema stored as an import stores a signed one (its text and its
            /// prepared form), the database's version that of the program.
            /// </summary>
            public void OpenFromDatabase()
            {
                DatabaseWrapper db = App.Document.DBConnection;
                if (XmlWithSchemaDocument.LoadSchemaFromDB(db) == null)
                {
                    string schemaText = File.ReadAllText(App.Document.SchemaPath);
                    ConfigManagerTests.StoreSchemaAsImported(db, schemaText);
                    db.DatabaseVersion = typeof(XmlWithSchemaDocument).Assembly.GetName().Version;
                    db.SaveDatabaseVersion();
                }
                Assert.True(App.OpenFromDatabase());
            }

            public XmlNodeCM Record(string dictionary, string identity)
            {
                return App.Document.FindNodeByIdentity(App.Document.GetNode(dictionary), identity);
            }

            public void Dispose()
            {
                App.UnloadPlugins();
                ((Form)App.Window.MainWindowInstance).Dispose();
                XmlWithSchemaDocument.isDataBase = false;
                if (settings != null)
                    File.WriteAllText(Settings.SettingsPath, settings);
                else
                    File.Delete(Settings.SettingsPath);
                Directory.Delete(Folder, true);
            }
        }

        /// <summary>
        /// An empty database of its own on the PostgreSQL of test.sh (the DSN "Lanlara" with
        /// another Database=), opened as the program opens it, dropped afterwards.
        /// </summary>
        private sealed class TestDatabase : IDisposable
        {
            private readonly string name = "lanlara_t015_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            public readonly DatabaseWrapper Connection;

            public TestDatabase()
            {
                AdminExecute("CREATE DATABASE " + name);
                Connection = new DatabaseWrapper { UserName = "tester" };
                Connection.Open("DSN=Lanlara;Database=" + name + ";");
                Connection.UserName = "tester";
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

            public string Text(string file)
            {
                return Encoding.UTF8.GetString(Connection.LoadFile(file));
            }

            public void Dispose()
            {
                Connection.Close();
                AdminExecute("DROP DATABASE IF EXISTS " + name + " WITH (FORCE)");
            }
        }

        /// <summary>
        /// The program's security with "tester" signed in as an administrator. Its schema is one
        /// the program loads through the signature check, which refuses it here; the security
        /// begins behind it, as the ConfigManager tests do: the schema read with
        /// LoadSchemaWithoutValidateCRC is given to it where its Load puts it.
        /// </summary>
        private static ConfigMaster.ConfigManagerSecurity SignedInAdministrator()
        {
            string path = Path.GetTempFileName();
            XmlSchema schema;
            try
            {
                using (Stream resource = ResourceLibrary.ResourceLibrary.GetResource("Lanlara.ResourceLibrary.Schemas.ConfigManagerSecurity.xsd"))
                using (FileStream file = File.Create(path))
                    resource.CopyTo(file);
                schema = XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(path);
            }
            finally
            {
                File.Delete(path);
            }
            var security = new ConfigMaster.ConfigManagerSecurity(null);
            typeof(ConfigMaster.ConfigManagerSecurity).GetField("doc", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(security, new XmlWithSchemaDocument(schema, false, false, security, null) { ExpandAnchorRefs = false });
            typeof(ConfigMaster.ConfigManagerSecurity).GetMethod("LoadHelper", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(security, null);
            ConfigMaster.ConfigManagerUserGroup administrators = security.AddGroup("Administrators");
            administrators.IsAdminGroup = true;
            security.SetGroupForUser(security.AddUser("tester"), administrators);
            Assert.True(security.LoginAs("tester", null, "Administrators"));
            return security;
        }

        private static void WriteZip(string fileName, params Tuple<string, string>[] entries)
        {
            using (var zip = new ZipOutputStream(File.Create(fileName)))
            {
                foreach (var entry in entries)
                {
                    byte[] data = Encoding.ASCII.GetBytes(entry.Item2);
                    zip.PutNextEntry(new ZipEntry(entry.Item1) { Size = data.Length });
                    zip.Write(data, 0, data.Length);
                    zip.CloseEntry();
                }
            }
        }

        /// <summary>
        /// Runs start (a command) and answers the windows it opens, one answer after another: an
        /// answer handles the window on top when it is its window, and returns true. What opens a
        /// modal window is posted (Post), so that the next answers run inside it. A window no
        /// answer takes within a minute fails the test.
        /// </summary>
        private static void Drive(Action start, params Func<Form, bool>[] answers)
        {
            int next = 0;
            Exception failure = null;
            var watch = Stopwatch.StartNew();
            var before = System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList();
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    if (next >= answers.Length)
                        return;
                    Form top = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    try
                    {
                        if (top != null && answers[next](top))
                        {
                            next++;
                            watch.Restart();
                        }
                        else if (watch.Elapsed > TimeSpan.FromSeconds(30))
                            throw new TimeoutException("answer " + next + " not given; on top: " + (top != null ? top.GetType().Name + " " + top.Text + ": " + string.Join(" ", Descendants(top).OfType<Label>().Select(l => l.Text)) : "nothing"));
                    }
                    catch (Exception e)
                    {
                        failure = e;
                        next = answers.Length;
                        foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Except(before).Reverse().ToList())
                            form.Close();
                    }
                };
                timer.Start();
                start();
                // modeless windows: the loop runs here
                while (next < answers.Length)
                {
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(20);
                }
            }
            if (failure != null)
                throw failure;
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        private static void Click(Form form, string button)
        {
            Find<Button>(form, button).PerformClick();
        }

        /// <summary>
        /// Clicks the button once the current answer is done (for a button that opens a modal window).
        /// </summary>
        private static void Post(Form form, string button)
        {
            form.BeginInvoke((MethodInvoker)(() => Click(form, button)));
        }

        /// <summary>
        /// What a user does in the folder browser: the folder is the one the field named holds, OK.
        /// </summary>
        private static void SetField(object owner, string field, object value)
        {
            owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(owner, value);
        }

        private static bool AcceptFolderBrowser(Form form)
        {
            if (form.Text != "Browse For Folder" || form.AcceptButton == null)
                return false;
            form.AcceptButton.PerformClick();
            return true;
        }

        /// <summary>
        /// Chooses the button of that text in a task dialog.
        /// </summary>
        private static Func<Form, bool> Choose(string buttonText)
        {
            return form =>
            {
                Button button = Descendants(form).OfType<Button>().FirstOrDefault(b => b.Text == buttonText);
                if (button == null)
                    return false;
                button.PerformClick();
                return true;
            };
        }

        /// <summary>
        /// Answers the message box of that caption with the button of that text.
        /// </summary>
        private static Func<Form, bool> Message(string caption, string buttonText)
        {
            return form => form.Text == caption && Choose(buttonText)(form);
        }

        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control control)
        {
            foreach (Control child in control.Controls)
            {
                yield return child;
                foreach (Control grandChild in Descendants(child))
                    yield return grandChild;
            }
        }

        private static bool Is(Form form, string typeName)
        {
            return form.GetType().Name == typeName;
        }

        private static string Child(XmlNodeCM node, string name)
        {
            return XmlWithSchemaDocument.GetChildByName(node, name).InnerText;
        }

        private static CustomValueConverter Converter(string language)
        {
            var factory = new CustomValueConverterFactory(PluginDll + "#Lanlara.BelveLix.CodepageConverter", language, null, null);
            var converter = factory.CreateConverter(null);
            factory.InitConverter(converter, null, null);
            return converter;
        }

        [Fact]
        public void CodepageConverterKeepsTheValueAndPublishesNationalLettersInTheirCp1251Slots()
        {
            CustomValueConverter mongolian = Converter("mn");
            Assert.NotNull(mongolian);
            // the value is edited and stored as it is, both ways
            Assert.Equal("Өргөө", mongolian.ConvertValueToRepresentation("Өргөө"));
            Assert.Equal("Өргөө", mongolian.ConvertRepresentationToValue("Өргөө"));
            // published: Ө and ө take the slots of ѕ and ї, the Cyrillic letters keep their own
            Assert.Equal(HexCoder.FromByteToHex(Encoding.GetEncoding(1251).GetBytes("ѕргїї")), mongolian.ConvertValueToPublishing("Өргөө"));
            // another language maps other letters; an unknown one only encodes
            Assert.Equal(HexCoder.FromByteToHex(Encoding.GetEncoding(1251).GetBytes("Ab")), Converter("xx").ConvertValueToPublishing("Ab"));
            // Kazakh pairs: the capital in a slot A0+k, its small letter in B0+k (Ұ ¤ A4 and ұ ґ B4, Ү Ґ A5 and ү µ B5)
            Assert.Equal(HexCoder.FromByteToHex(Encoding.GetEncoding(1251).GetBytes("¤ґҐµ")), Converter("kz").ConvertValueToPublishing("ҰұҮү"));
        }

        [Fact]
        public void CodepageConverterShapesArabicLettersByTheirPlaceInTheWordAndLine()
        {
            CustomValueConverter arabic = Converter("ar");
            Func<string, string> slots = text => HexCoder.FromByteToHex(Encoding.GetEncoding(1251).GetBytes(text));
            // a letter alone on its line takes its isolated form (AIN: Я, not the final Е)
            Assert.Equal(slots("\u042F"), arabic.ConvertValueToPublishing("\u0639"));
            // alef joins no following letter, so the AIN after it is isolated too; the alef itself
            // starts the word (visual order: AIN, then ALEF З)
            Assert.Equal(slots("\u042F\u0417"), arabic.ConvertValueToPublishing("\u0627\u0639"));
            // a lone LF ends a line as CR LF does; each line is shaped and reversed on its own
            // (BEH TEH: TEH final Є, BEH initial И; BEH THEH: THEH final «, BEH initial И)
            Assert.Equal(slots("\u0404\u0418\r\n\u00AB\u0418"), arabic.ConvertValueToPublishing("\u0628\u062A\n\u0628\u062B"));
        }

        [Fact]
        public void ChosenSoftwareArchiveFillsItsInstallationFromReleaseTxtAndGetsACutCopy()
        {
            using (var host = new Host("StoreFilesOnDisk"))
            {
                string zip = Path.Combine(host.Folder, "soft.zip");
                WriteZip(zip, Tuple.Create("release.txt", "Product: UNIPOS\r\nVersion: 2.1.0\r\nModel: VX520_VX680\r\nMinVersionOS: QT000500\r\nInstallType: full\r\nExcludingComponent: libextra.so\r\n"),
                    Tuple.Create("app.bin", "application"), Tuple.Create("libextra.so", "component"));
                XmlNodeCM installation = host.Record("InstallationPreset", "Soft");

                host.App.Document.SetInnerText(XmlWithSchemaDocument.GetChildByName(installation, "FileName"), zip);

                Assert.Equal(zip, Child(installation, "FileName"));
                Assert.Equal("UNIPOS", Child(installation, "Product"));
                Assert.Equal("2.1.0", Child(installation, "Version"));
                Assert.Equal("VX520;VX680;", Child(installation, "DeviceModels"));
                Assert.Equal("QT000500", Child(installation, "MinVersionOS"));
                Assert.Equal("full", Child(installation, "InstallType"));
                Assert.Equal("", Child(installation, "ExcludingComponentFlag"));

                // the copy without the excluded component, as an installation of its own
                XmlNodeCM cut = host.Record("InstallationPreset", "Soft.cut");
                Assert.NotNull(cut);
                string cutZip = Path.Combine(host.Folder, "soft.cut.zip");
                Assert.Equal(cutZip, Path.GetFullPath(Child(cut, "FileName")));
                Assert.Equal("cut", Child(cut, "ExcludingComponentFlag"));
                Assert.Equal("2.1.0", Child(cut, "Version"));
                using (var archive = new ZipFile(cutZip))
                {
                    Assert.Equal(new[] { "release.txt", "app.bin" }, archive.Cast<ZipEntry>().Select(e => e.Name));
                }

                // another archive: a value keeps the colons in it, and a key the parse does not know,
                // given twice, leaves the lines after it read
                string other = Path.Combine(host.Folder, "soft2.zip");
                WriteZip(other, Tuple.Create("release.txt", "Product: UNIPOS\r\nNote: built\r\nNote: signed\r\nVersion: 2.2.0\r\nSignType: RSA:SHA1\r\n"));
                host.App.Document.SetInnerText(XmlWithSchemaDocument.GetChildByName(installation, "FileName"), other);
                Assert.Equal(new[] { "2.2.0", "RSA:SHA1" }, new[] { Child(installation, "Version"), Child(installation, "SignType") });
            }
        }

        [Fact]
        public void NewOSArchiveOfAnInstallationClearsTheMinimumVersionsItsReleaseNoLongerStates()
        {
            // the sample's installations as OS installations, with minimum versions of the OS, the EOS and the CTLS
            using (var host = new Host("StoreFilesOnDisk", sample: text => text.Replace("InstallationPreset", "InstallationOSPreset")
                .Replace("<xs:element name=\"MinVersionOS\" type=\"xs:string\" />", "<xs:element name=\"MinVersionOS\" type=\"xs:string\" /><xs:element name=\"MinVersionEOS\" type=\"xs:string\" /><xs:element name=\"MinVersionCTLS\" type=\"xs:string\" />")
                .Replace("<MinVersionOS />", "<MinVersionOS>QT000400</MinVersionOS><MinVersionEOS>EOS0100</MinVersionEOS><MinVersionCTLS>CTLS0100</MinVersionCTLS>")))
            {
                string zip = Path.Combine(host.Folder, "os.zip");
                WriteZip(zip, Tuple.Create("release.txt", "Product: UNIPOS\r\nVersion: QT000500\r\nModel: VX520\r\n"));
                XmlNodeCM installation = host.Record("InstallationOSPreset", "Soft");

                host.App.Document.SetInnerText(XmlWithSchemaDocument.GetChildByName(installation, "FileName"), zip);

                Assert.Equal(new[] { "QT000500", "VX520;" }, new[] { Child(installation, "Version"), Child(installation, "DeviceModels") });
                Assert.Equal(new[] { "", "", "" }, new[] { "MinVersionOS", "MinVersionEOS", "MinVersionCTLS" }.Select(n => Child(installation, n)));
            }
        }

        /// <summary>
        /// The terminal 10000001 answers a publishing that asks it to install an OS (SmartOSLoading,
        /// files on disk), as the publish plug-in hands the answer to the publisher: the sample's
        /// software installations are installations of the OS here, an OS and an ApiSo of the
        /// load order given; the terminal runs VX520 with OS QT000500, ApiSo 1.0 and soft 1.0.0.
        /// Returns the install list (pkg_inst.man) put into the terminal's new parameters archive,
        /// null when there is none, and the files of its new folder.
        /// </summary>
        private static Tuple<string, string[]> LoadOSOnTerminal(string loadOrder, string setAttributes = "")
        {
            string archives = Path.Combine(Path.GetTempPath(), "belvelix_os_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(archives);
            try
            {
                Func<string, string, string> installation = (product, version) =>
                {
                    string zip = Path.Combine(archives, product + ".zip");
                    WriteZip(zip, Tuple.Create("release.txt", "Product: " + product + "\r\nVersion: " + version + "\r\nModel: VX520\r\n"));
                    return "<Installation><InstallName>" + product + "</InstallName><FileName>" + zip + "</FileName><DateStamp /><Product>" + product + "</Product><Version>" + version
                        + "</Version><DeviceModels>VX520;</DeviceModels><MinVersionOS /><SubProduct /><InstallType /><SignType /><ExcludingComponent /><ExcludingComponentFlag /><LoadOrder>" + loadOrder + "</LoadOrder><Variables /></Installation>";
                };
                string installations = installation("OS", "QT000600") + installation("ApiSo", "2.0");
                using (var host = new Host("StoreFilesOnDisk|SmartOSLoading", sample: text => System.Text.RegularExpressions.Regex.Replace(text.Replace("InstallationPreset", "InstallationOSPreset")
                    .Replace("Lanlara:EditorParams=\"%soft%\"", "Lanlara:EditorParams=\"%soft%\" Lanlara:SetAttributes=\"" + setAttributes + "\"")
                    .Replace("<xs:element name=\"ExcludingComponentFlag\" type=\"xs:string\" />", "<xs:element name=\"ExcludingComponentFlag\" type=\"xs:string\" /><xs:element name=\"LoadOrder\" type=\"xs:string\" />")
                    .Replace("Lanlara:Plugin=\"PublishPlugIn,Lanlara.BelveLix\"", "Lanlara:Plugin=\"PublishPlugIn,Lanlara.BelveLix\" Lanlara:Compress=\"zip,PARAMS.ZIP\""),
                    "<Installation Anchor=\"1501\">.*?</Installation>", installations, System.Text.RegularExpressions.RegexOptions.Singleline)))
                {
                    // published before: the parameters archive, its block in the manifest with the OS install flag
                    string folder = Path.Combine(host.Folder, "publish"), parameters = Path.Combine(folder, "10000001_PARAMS.ZIP");
                    Directory.CreateDirectory(folder);
                    WriteZip(parameters, Tuple.Create("params.tlv", "parameters"));
                    var block = new BlockManifest { type = 128, path = Path.GetFileName(parameters), fileName = parameters };
                    block.additionalFlags.Add(new Pair<string, string>("installosflag", "1"));
                    new Manifest(new[] { block }).Generate(folder, "10000001", 1);
                    // the terminal's answer: a manifest of what it runs
                    string answer = Path.Combine(host.Folder, "answer");
                    Directory.CreateDirectory(answer);
                    var terminal = new BlockManifest { type = 128, path = "info" };
                    foreach (string flag in new[] { "Model=VX520", "VersionOS=QT000500", "VersionApiSo=1.0", "VersionSoft=1.0.0" })
                        terminal.additionalFlags.Add(new Pair<string, string>(flag.Split('=')[0], flag.Split('=')[1]));
                    new Manifest(new[] { terminal }).Generate(answer, "10000001", 1);

                    var generator = (TLVFileGenerator)Activator.CreateInstanceFrom(Path.Combine(BinFolder, PluginDll), "Lanlara.BelveLix.BRAVADORPublisher2").Unwrap();
                    generator.Document = new DocumentProxy(host.App.Document);
                    generator.FolderName = folder + Path.DirectorySeparatorChar;
                    generator.TerminalName = "10000001";
                    generator.PublishedFiles = new PublishPaths { { parameters, new PublishInfo() } };
                    generator.PublishedFolders = new PublishPaths();
                    Assert.True(generator.ProcessTerminalResponse(host.Record("TerminalPreset", "10000001"), Path.Combine(answer, "10000001.mnf")));

                    string terminalFolder = Path.Combine(folder, "10000001");
                    using (var zip = new ZipFile(Path.Combine(terminalFolder, Path.GetFileName(parameters))))
                    {
                        ZipEntry list = zip.GetEntry("pkg_inst.man");
                        return Tuple.Create(list != null ? new StreamReader(zip.GetInputStream(list)).ReadToEnd() : null,
                            Directory.GetFiles(terminalFolder).Select(Path.GetFileName).OrderBy(f => f).ToArray());
                    }
                }
            }
            finally
            {
                Directory.Delete(archives, true);
            }
        }

        [Fact]
        public void TerminalAskingForAnOSGetsTheOSAndItsComponentsInTheLoadOrderOfTheirReleases()
        {
            // a product name in mixed case (ApiSo); eleven names in the order, the last two the
            // halves of EXTPP_FW, and no product for those two places
            Tuple<string, string[]> loaded = LoadOSOnTerminal("ApiSo_OS_EOS_CTLS_BaseSo_WiFi01Mpatch_WiFi03Mpatch_LibBT_SBI_EXTPP_FW");
            Assert.Equal("F:1/APISO.ZIP\r\nF:1/OS.ZIP\r\n", loaded.Item1);
            Assert.Equal(new[] { "10000001.mnf", "10000001_PARAMS.ZIP", "APISO.ZIP", "OS.ZIP" }, loaded.Item2);
        }

        [Fact]
        public void ForbiddenSoftVersionOnTheTerminalHoldsBackTheOS()
        {
            Tuple<string, string[]> loaded = LoadOSOnTerminal("OS_ApiSo", "ForbiddenSoftVersionsForUpdateOS=0.9.0;1.0.0");
            Assert.Null(loaded.Item1);
            Assert.Equal(new[] { "10000001.mnf", "10000001_PARAMS.ZIP" }, loaded.Item2);
        }

        [Fact]
        public void SplitSoftwareWhosePartsTheTerminalHoldsClearsTheSoftInstallFlag()
        {
            // the terminal's software (SoftFileName) is SOFT.ZIP, published split: its first part
            // SOFT_001.ZIP, an archive of two parts, lies in the terminal's folder (SmartSoftLoading)
            using (var host = new Host("StoreFilesOnDisk|SmartSoftLoading", sample: text => text.Replace("Lanlara.BelveLix,KeySearch", "Lanlara.BelveLix,SoftFileName|Soft|KeySearch")
                .Replace("<xs:element name=\"Model\" type=\"xs:string\" />", "<xs:element name=\"Model\" type=\"xs:string\" /><xs:element name=\"Soft\" type=\"xs:string\" />")
                .Replace("<Model>VX520</Model>", "<Model>VX520</Model><Soft>SOFT.ZIP</Soft>")))
            {
                string folder = Path.Combine(host.Folder, "publish"), terminalFolder = Path.Combine(folder, "10000001"), parts = Path.Combine(host.Folder, "parts");
                Directory.CreateDirectory(terminalFolder);
                Directory.CreateDirectory(parts);
                File.WriteAllText(Path.Combine(parts, "release.txt"), "Product: UNIPOS\r\nVersion: 2.0.0\r\nModel: VX520\r\n");
                WriteZip(Path.Combine(parts, "1.SOFT.ZIP"), Tuple.Create("app1.bin", "one"));
                WriteZip(Path.Combine(parts, "2.SOFT.ZIP"), Tuple.Create("app2.bin", "two"));
                using (ZipFile zip = ZipFile.Create(Path.Combine(terminalFolder, "SOFT_001.ZIP")))
                {
                    zip.BeginUpdate();
                    foreach (string part in new[] { "release.txt", "1.SOFT.ZIP", "2.SOFT.ZIP" })
                        zip.Add(Path.Combine(parts, part), part);
                    zip.CommitUpdate();
                }
                // published before: the parameters with the soft install flag set
                string parameters = Path.Combine(folder, "10000001_PARAMS.ZIP");
                WriteZip(parameters, Tuple.Create("params.tlv", "parameters"));
                var block = new BlockManifest { type = 128, path = Path.GetFileName(parameters), fileName = parameters };
                block.additionalFlags.Add(new Pair<string, string>("installflag", "1"));
                new Manifest(new[] { block }).Generate(folder, "10000001", 1);
                // the terminal's answer lists the files of both parts
                string answer = Path.Combine(host.Folder, "answer");
                Directory.CreateDirectory(answer);
                var terminal = new BlockManifest { type = 128, path = "info" };
                terminal.additionalFlags.Add(new Pair<string, string>("Model", "VX520"));
                terminal.additionalFlags.Add(new Pair<string, string>("VersionSoft", "1.0.0"));
                var loaded = new[] { "one", "two" }.Select((text, i) => new BlockManifest { type = 128, path = "app" + (i + 1) + ".bin", checksum = System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(text)) });
                new Manifest(new[] { terminal }.Concat(loaded).ToArray()).Generate(answer, "10000001", 1);

                var generator = (TLVFileGenerator)Activator.CreateInstanceFrom(Path.Combine(BinFolder, PluginDll), "Lanlara.BelveLix.BRAVADORPublisher2").Unwrap();
                generator.Document = new DocumentProxy(host.App.Document);
                generator.FolderName = folder + Path.DirectorySeparatorChar;
                generator.TerminalName = "10000001";
                generator.PublishedFiles = new PublishPaths();
                generator.PublishedFolders = new PublishPaths();
                Assert.True(generator.ProcessTerminalResponse(host.Record("TerminalPreset", "10000001"), Path.Combine(answer, "10000001.mnf")));

                // nothing to load: the manifest is written again with the flag cleared
                Assert.Equal("0", new Manifest(Path.Combine(folder, "10000001.mnf"), null).FindBlockByPath(Path.GetFileName(parameters)).FindAdditionalFlag("installflag"));
            }
        }

        [Fact]
        public void KeySearchShowsTheWorkAndMasterKeysOfTheTerminal()
        {
            using (var host = new Host())
            {
                host.ShowWindow();
                host.Select(host.Record("TerminalPreset", "10000001"));
                TreeView keys = null;
                Drive(() => host.Command("BelveLixItemKeySearch").PerformClick(),
                    dialog =>
                    {
                        if (!Is(dialog, "TerminalsKeysSearchDialog"))
                            return false;
                        // the terminal selected; then another one typed in
                        Assert.Equal("10000001", Find<Control>(dialog, "terminalTextBox").Text);
                        Find<Control>(dialog, "terminalTextBox").Text = "10000002";
                        Click(dialog, "findButton");
                        keys = Find<TreeView>(dialog, "keysTreeView");
                        Assert.Equal(new[] { "TDK - 00112233445566778899AABBCCDDEEFF" }, keys.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                        Assert.Equal(new[] { "TMK - 3" }, keys.Nodes[1].Nodes.Cast<TreeNode>().Select(n => n.Text));
                        Click(dialog, "okButton");
                        return true;
                    });
            }
        }
    
        [Fact]
        public void KeySearchShowsTheMasterKeysOfTheKeyTemplateOfATerminalReadFromTheDatabase()
        {
            using (var db = new TestDatabase())
            using (var host = new Host(db: db.Connection))
            {
                host.StoreInDatabase();
                host.OpenFromDatabase();
                host.ShowWindow();
                host.Select(host.Record("TerminalPreset", "10000002"));
                Drive(() => host.Command("BelveLixItemKeySearch").PerformClick(),
                    dialog =>
                    {
                        if (!Is(dialog, "TerminalsKeysSearchDialog"))
                            return false;
                        // the key template is referred to only (AnchorRef): its master keys are the record's
                        Click(dialog, "findButton");
                        Assert.Equal(new[] { "TMK - 3" }, Find<TreeView>(dialog, "keysTreeView").Nodes[1].Nodes.Cast<TreeNode>().Select(n => n.Text));
                        Click(dialog, "okButton");
                        return true;
                    });
            }
        }

        [Fact]
        public void EMVKeyThatIsNoHexBytesCannotBeStoredWithTheCheckSwitchedOff()
        {
            using (var host = new Host(sample: text => text
                .Replace("<xs:element name=\"MKeys\">", "<xs:element name=\"RID\" /><xs:element name=\"MKeys\">")
                .Replace("<xs:element name=\"SlotNo\" type=\"xs:int\" />", "<xs:element name=\"SlotNo\" type=\"xs:int\" /><xs:element name=\"Index\" /><xs:element name=\"Exponent\" /><xs:element name=\"CheckValue\" /><xs:element name=\"Modulus\" />")
                .Replace("<MKeys><MKey><KeyProfile>TMK</KeyProfile><SlotNo>3</SlotNo>", "<RID>A000000003</RID><MKeys><MKey><KeyProfile>TMK</KeyProfile><SlotNo>3</SlotNo><Index>01</Index><Exponent>3</Exponent><CheckValue>00</CheckValue><Modulus />")))
            {
                XmlNodeCM key = XmlWithSchemaDocument.GetNode(host.Record("KeyTemplatePreset", "Keys"), "MKeys/MKey");
                var editor = new CustomDialogFactory(PluginDll + "#Lanlara.BelveLix.EMVKeyEditDialog", null, host.App.Document);
                var okEnabled = new List<bool>();
                string stored = null;
                // the check switched off, an odd-length key and then a whole one typed in
                Drive(() => stored = editor.Edit(XmlWithSchemaDocument.GetNode(key, "Modulus"), "AB"), dialog =>
                {
                    if (!Is(dialog, "EMVKeyEditDialog"))
                        return false;
                    Find<CheckBox>(dialog, "checksumCheckBox").Checked = false;
                    foreach (string text in new[] { "ABC", "ABCD" })
                    {
                        Find<TextBox>(dialog, "keyTextBox").Text = text;
                        okEnabled.Add(Find<Button>(dialog, "okButton").Enabled);
                    }
                    Click(dialog, "okButton");
                    return true;
                });
                Assert.Equal(new[] { false, true }, okEnabled);
                Assert.Equal("ABCD", stored);
                using (var sha1 = System.Security.Cryptography.SHA1.Create())
                    Assert.Equal(HexCoder.FromByteToHex(sha1.ComputeHash(HexCoder.FromHexToByte("A00000000301ABCD03"))), Child(key, "CheckValue"));
            }
        }

        /// <summary>
        /// Template copy of the selected terminal for the terminals of the file (in a folder chosen
        /// in the dialog, or the file itself chosen in its open dialog); a terminal that is there
        /// already is replaced.
        /// </summary>
        private static void CopyTemplate(Host host, string terminals, bool chooseFile = false)
        {
            string templates = Path.Combine(host.Folder, "templates");
            Directory.CreateDirectory(templates);
            File.WriteAllText(Path.Combine(templates, "terminals.xml"), terminals);
            Form copyDialog = null;
            Drive(() => host.Command("BelveLixItemTerminalsTemplateCopy").PerformClick(),
                dialog =>
                {
                    if (!Is(dialog, "TerminalTemplateCopyDialog"))
                        return false;
                    copyDialog = dialog;
                    if (chooseFile)
                        Find<RadioButton>(dialog, "selectFilesRadioButton").Checked = true;
                    else
                        SetField(dialog, "selectedFolder", templates);
                    Post(dialog, "selectButton");
                    return true;
                },
                chooseFile ? SaveAs(Path.Combine(templates, "terminals.xml")) : AcceptFolderBrowser,
                dialog =>
                {
                    if (dialog != copyDialog || !Find<Button>(dialog, "startButton").Enabled)
                        return false;
                    Click(dialog, "startButton");
                    return true;
                },
                Choose("ReplaceTerminal_BRAVADOR"),
                dialog =>
                {
                    if (dialog != copyDialog || Find<Button>(dialog, "startButton").Text != "Start_BRAVADOR")
                        return false;
                    Click(dialog, "okButton");
                    return true;
                });
        }

        [Fact]
        public void TemplateCopyClonesTheSelectedTerminalForEachTerminalOfTheFilesAndReplacesAnExistingOne()
        {
            using (var host = new Host())
            {
                // the file types of the open dialog come from the program's messages, in the language
                // that Program.Start selects from the settings
                Messages.Language = Settings.Language;
                host.ShowWindow();
                host.Select(host.Record("TerminalPreset", "10000001"));
                CopyTemplate(host,
                    "<Terminals><Terminal><TerminalId>10000003</TerminalId><Address>Hill Rd 3</Address><SerialNo>SN-003</SerialNo>" +
                    "<RegisteredTerminal><VirtualPOSID>POS003</VirtualPOSID><WKeyTPK>11112222333344445555666677778888</WKeyTPK><WKeyTDK>AAAABBBBCCCCDDDD</WKeyTDK></RegisteredTerminal></Terminal>" +
                    "<Terminal><TerminalId>10000002</TerminalId><Address>Lake Rd 2</Address><SerialNo>SN-022</SerialNo></Terminal></Terminals>", true);

                XmlNodeCM template = host.Record("TerminalPreset", "10000001");
                XmlNodeCM added = host.Record("TerminalPreset", "10000003");
                XmlNodeCM replaced = host.Record("TerminalPreset", "10000002");
                Assert.Equal(3, host.App.Document.GetNode("TerminalPreset").ChildNodes.Count);
                Assert.Equal(new[] { "Hill Rd 3", "SN-003", "VX520" }, new[] { Child(added, "Address"), Child(added, "SerialNo"), Child(added, "Model") });
                string registered = "PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/RegisteredTerminals/RegisteredTerminal/";
                Assert.Equal("POS003", XmlWithSchemaDocument.GetNode(added, registered + "VirtualPOSID").InnerText);
                Assert.Equal(new[] { "TPK:11112222333344445555666677778888", "TDK:AAAABBBBCCCCDDDD" },
                    XmlWithSchemaDocument.GetNode(added, registered + "SecurityKeys").ChildNodes.Cast<XmlNodeCM>().Select(k => Child(k, "KeyProfile") + ":" + Child(k, "KeyValue")));
                Assert.NotEqual(XmlWithSchemaDocument.GetRecordAnchor(template), XmlWithSchemaDocument.GetRecordAnchor(added));
                Assert.Equal(new[] { "Lake Rd 2", "SN-022", "POS001" }, new[] { Child(replaced, "Address"), Child(replaced, "SerialNo"), XmlWithSchemaDocument.GetNode(replaced, registered + "VirtualPOSID").InnerText });
                Assert.Equal(new[] { "Main St 1", "SN-001" }, new[] { Child(template, "Address"), Child(template, "SerialNo") });
            }
        }
    
        [Fact]
        public void TerminalReplacedByTemplateCopyIsSavedAndReadBackFromTheDatabase()
        {
            using (var db = new TestDatabase())
            using (var host = new Host(db: db.Connection))
            {
                host.StoreInDatabase();
                host.OpenFromDatabase();
                host.ShowWindow();
                host.Select(host.Record("TerminalPreset", "10000001"));
                CopyTemplate(host, "<Terminals><Terminal><TerminalId>10000002</TerminalId><Address>Lake Rd 2</Address><SerialNo>SN-022</SerialNo></Terminal></Terminals>");

                // saved by the main window's Save (an error shown would stay on top), then read back
                Form window = (Form)host.App.Window.MainWindowInstance;
                Drive(() => host.Command("menuSave").PerformClick(), form => form == window);
                host.OpenFromDatabase();
                Assert.Equal(2, host.App.Document.GetNode("TerminalPreset").ChildNodes.Count);
                XmlNodeCM replaced = host.Record("TerminalPreset", "10000002");
                Assert.Equal(new[] { "Lake Rd 2", "SN-022", "VX520" }, new[] { Child(replaced, "Address"), Child(replaced, "SerialNo"), Child(replaced, "Model") });
            }
        }

        [Fact]
        public void SignKeyPairIsGeneratedIntoTheDatabaseOnceAndRefusedWhenThere()
        {
            using (var db = new TestDatabase())
            using (var host = new Host(security: SignedInAdministrator(), db: db.Connection))
            {
                host.ShowWindow();
                host.Select(host.Record("TerminalPreset", "10000001"));
                Func<Form, bool> generate = dialog =>
                {
                    if (!Is(dialog, "GenerateSignKeyPairDialog"))
                        return false;
                    Post(dialog, "generateButton");
                    return true;
                };
                Drive(() => host.Command("BelveLixItemSignKeyPairGenerate").PerformClick(),
                    generate,
                    Message("GenerateSignKeyPairDialogCaption_BRAVADOR", "OK"),
                    dialog => { if (!Is(dialog, "GenerateSignKeyPairDialog")) return false; Click(dialog, "exitButton"); return true; });

                var rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
                rsa.FromXmlString(db.Text("CMSignPrivateKey"));
                System.Security.Cryptography.RSAParameters key = rsa.ExportParameters(true);
                Assert.Equal(128, key.Modulus.Length);
                string publicKey = "Modulus=" + HexCoder.FromByteToHex(key.Modulus) + "\r\nExponent=" + HexCoder.FromByteToHex(key.Exponent);
                Assert.Equal(publicKey, db.Text("CMSignPublicKey"));
                Assert.Equal(publicKey, db.Text("CMSignPublicKey.bak"));
                Assert.Equal(db.Text("CMSignPrivateKey"), db.Text("CMSignPrivateKey.bak"));

                // a second pair is refused: the first stays
                Drive(() => host.Command("BelveLixItemSignKeyPairGenerate").PerformClick(),
                    generate,
                    Message("Error", "OK"),
                    dialog => { if (!Is(dialog, "GenerateSignKeyPairDialog")) return false; Click(dialog, "exitButton"); return true; });
                Assert.Equal(publicKey, db.Text("CMSignPublicKey"));
            }
        }
    
        /// <summary>
        /// The file name typed into the save (or open) dialog, then Save (or Open).
        /// </summary>
        private static Func<Form, bool> SaveAs(string fileName)
        {
            return form =>
            {
                if (!Is(form, "DialogForm") || !Descendants(form).OfType<ComboBox>().Any())
                    return false;
                // the second plain combo box is the file name's (the first, the file types)
                Descendants(form).OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).ElementAt(1).Text = fileName;
                form.AcceptButton.PerformClick();
                return true;
            };
        }

        /// <summary>
        /// Waits on the window until the condition holds (work done by the window in the background).
        /// </summary>
        private static Func<Form, bool> WaitFor(string typeName, Func<bool> condition)
        {
            return form => Is(form, typeName) && condition();
        }

        /// <summary>
        /// Publishes the node for the terminal as TerminalPublisher.Publish does for a node whose
        /// publisher is "Lanlara.BelveLix.dll#type": the generator made from the plug-in's file, the
        /// node's configuration file, then the files the generator adds; returns the blocks of the
        /// manifest.
        /// </summary>
        private static List<BlockManifest> Publish(Host host, string type, string parameters, XmlNodeCM node, string folder)
        {
            Directory.CreateDirectory(folder);
            var generator = (TLVFileGenerator)Activator.CreateInstanceFrom(Path.Combine(BinFolder, PluginDll), "Lanlara.BelveLix." + type).Unwrap();
            generator.Document = new DocumentProxy(host.App.Document);
            generator.Params = parameters;
            generator.FolderName = folder + Path.DirectorySeparatorChar;
            generator.TerminalName = "10000001";
            generator.PublishedFiles = new PublishPaths();
            generator.PublishedFolders = new PublishPaths();
            generator.RecordSize = 1;
            byte[] data = new xTag.PublishFileGenerator(node) { IsWorkWithFiles = false, Generator = generator }.Generate(new List<XmlNodeCM>(), !node.HasChildNodes);
            var blocks = new List<BlockManifest> { generator.GenerateConfig(node.Name, node, data) };
            blocks.AddRange(generator.GenerateFiles());
            return blocks;
        }

        private static string[][] Rows(Form dialog, string grid, params string[] columns)
        {
            var table = (System.Data.DataTable)Find<DataGridView>(dialog, grid).DataSource;
            return table.Rows.Cast<System.Data.DataRow>().Select(r => columns.Select(c => Convert.ToString(r[c])).ToArray()).OrderBy(r => r[0]).ToArray();
        }

        [Fact]
        public void LicenceFilesOfAFolderAreImportedListedAndLinkedToTheTerminalsOfTheirSerialNumbers()
        {
            using (var db = new TestDatabase())
            using (var host = new Host(security: SignedInAdministrator(), db: db.Connection))
            {
                host.ShowWindow();
                host.Select(host.App.Document.GetNode("InstallationPreset"));
                string licences = Path.Combine(host.Folder, "licences");
                Directory.CreateDirectory(Path.Combine(licences, "more"));
                File.WriteAllText(Path.Combine(licences, "SN-001.tlv"), "licence of SN-001");
                File.WriteAllText(Path.Combine(licences, "more", "SN-999.tlv"), "licence of SN-999");
                File.WriteAllText(Path.Combine(licences, "readme.txt"), "not a licence");
                Form licenceDialog = null;
                Drive(() => host.Command("BelveLixItemLoadLicenses").PerformClick(),
                    dialog =>
                    {
                        if (!Is(dialog, "LicenseFilesDialog"))
                            return false;
                        licenceDialog = dialog;
                        Assert.Empty(Rows(dialog, "licensesDataGridView", "FileNameColumn"));
                        SetField(dialog, "savedFolderName", licences);
                        Post(dialog, "addFileButton");
                        return true;
                    },
                    AcceptFolderBrowser,
                    Choose("LoadAllLicenses_BRAVADOR"),
                    dialog =>
                    {
                        if (dialog != licenceDialog)
                            return false;
                        Assert.Equal(new[] { "SN-001.tlv", "SN-999.tlv" }, Rows(dialog, "licensesDataGridView", "FileNameColumn").Select(r => r[0]));
                        Click(dialog, "okButton");
                        return true;
                    });

                // stored in the database among the licences of the first product, by the file they came from
                string stored = db.Connection.GetFilesNamesStartedEndedWith("%licenses|UNIPOS%", "SN-001.tlv").Single().fileName;
                Assert.Equal(DatabaseUtil.MakeFileNameWithGroup(Path.Combine(licences, "SN-001.tlv"), "licenses|UNIPOS"), stored);
                Assert.Equal("licence of SN-001", db.Text(stored));
                // the terminal of that serial number is licensed now, the other one not
                XmlNodeCM log = host.App.Document.GetDictionaryRecord(XmlWithSchemaDocument.GetRecordAnchorRef(XmlWithSchemaDocument.GetChildByName(host.Record("TerminalPreset", "10000001"), "log"), true));
                Assert.Equal("Yes", Child(log, "licensed"));
                Assert.Equal("No", Child(host.Record("LogPreset", "10000002"), "licensed"));

                // listed from the database when the dialog opens again
                Drive(() => host.Command("BelveLixItemLoadLicenses").PerformClick(),
                    dialog =>
                    {
                        if (!Is(dialog, "LicenseFilesDialog"))
                            return false;
                        Assert.Equal(new[] { new[] { "SN-001.tlv", "Yes" }, new[] { "SN-999.tlv", "No" } },
                            Rows(dialog, "licensesDataGridView", "FileNameColumn", "LinkedColumn"));
                        Click(dialog, "okButton");
                        return true;
                    });
            }
        }
    
        [Fact]
        public void TerminalsReportIsExportedToPdfAndToTextWithTheChosenColumns()
        {
            string windir = Environment.GetEnvironmentVariable("WINDIR");
            using (var db = new TestDatabase())
            using (var host = new Host(security: SignedInAdministrator(), db: db.Connection))
            {
                // the PDF is written in %WINDIR%\Fonts\cour.ttf: a monospace font of the system stands for it
                Directory.CreateDirectory(Path.Combine(host.Folder, "Fonts"));
                File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf", Path.Combine(host.Folder, "Fonts", "cour.ttf"));
                Environment.SetEnvironmentVariable("WINDIR", host.Folder);
                try
                {
                    host.StoreInDatabase();
                    // the file types of the save dialog come from the program's messages, in the language
                    // that Program.Start selects from the settings
                    Messages.Language = Settings.Language;
                    host.ShowWindow();
                    host.Select(host.Record("TerminalPreset", "10000001"));
                    string pdf = Path.Combine(host.Folder, "report.pdf"), text = Path.Combine(host.Folder, "report.txt");
                    Func<string, string, Func<Form, bool>> export = (format, fileName) => dialog =>
                    {
                        if (!Is(dialog, "TerminalsReportDialog"))
                            return false;
                        Find<RadioButton>(dialog, format).Checked = true;
                        Post(dialog, "exportButton");
                        return true;
                    };
                    Func<Form, bool> chooseColumns = dialog =>
                    {
                        if (!Is(dialog, "TerminalsReportChooseColumnsDialog"))
                            return false;
                        foreach (Nevron.UI.WinForm.Controls.NListBoxItem item in Find<Nevron.UI.WinForm.Controls.NListBox>(dialog, "enumCheckedListBox").Items)
                            item.Checked = item.Text == "TerminalID_BRAVADOR" || item.Text == "SerialNumber_BRAVADOR" || item.Text == "Address";
                        Click(dialog, "okButton");
                        return true;
                    };
                    Drive(() => host.Command("BelveLixItemTerminalsReport").PerformClick(),
                        export("pdfRadioButton", pdf), chooseColumns, SaveAs(pdf),
                        WaitFor("TerminalsReportDialog", () => File.Exists(pdf + ".zip")),
                        export("textRadioButton", text), chooseColumns, SaveAs(text),
                        WaitFor("TerminalsReportDialog", () => File.Exists(text + ".zip")),
                        dialog => { dialog.Close(); return true; });

                    string[] lines = File.ReadAllLines(text);
                    Assert.Equal(new[] { "TerminalID_BRAVADOR SerialNumber_BRAVADOR Address", "", "10000001            SN-001                Main St 1", "10000002            SN-002                Park Av 2" },
                        lines.Skip(1).Select(l => l.TrimEnd()));
                    Assert.Equal("%PDF", File.ReadAllText(pdf).Substring(0, 4));
                    Assert.Equal(1, new iTextSharp.text.pdf.PdfReader(pdf).NumberOfPages);
                    // each export also leaves the report zipped with its checksum
                    using (var zip = new ZipFile(text + ".zip"))
                        Assert.Equal(new[] { "report.txt", "report.txt.sha1" }, zip.Cast<ZipEntry>().Select(e => e.Name));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("WINDIR", windir);
                }
            }
        }
    
        [Fact]
        public void TerminalsReportJoinsThePortsOfEveryAcquiringOfATerminal()
        {
            // the acquirings with the ports of their authorisation hosts; the first terminal
            // registered with both of them
            const string ports = "<xs:element name=\"AuthorisationHost\" minOccurs=\"0\"><xs:complexType><xs:sequence><xs:element name=\"PortSets\"><xs:complexType><xs:sequence>"
                + "<xs:element name=\"PortSet\"><xs:complexType><xs:sequence><xs:element name=\"NetPorts\"><xs:complexType><xs:sequence><xs:element name=\"NetPort\" maxOccurs=\"unbounded\">"
                + "<xs:complexType><xs:sequence><xs:element name=\"Address\" type=\"xs:string\" /></xs:sequence></xs:complexType></xs:element></xs:sequence></xs:complexType></xs:element>"
                + "</xs:sequence></xs:complexType></xs:element></xs:sequence></xs:complexType></xs:element></xs:sequence></xs:complexType></xs:element>";
            Func<string, string> authorisationHost = addresses => "<AuthorisationHost><PortSets><PortSet><NetPorts>" + string.Concat(addresses.Split(',').Select(a => "<NetPort><Address>" + a + "</Address></NetPort>")) + "</NetPorts></PortSet></PortSets></AuthorisationHost>";
            using (var db = new TestDatabase())
            using (var host = new Host(security: SignedInAdministrator(), db: db.Connection, sample: text => text
                .Replace("<xs:element name=\"AcquiringName\" type=\"xs:string\" />", "<xs:element name=\"AcquiringName\" type=\"xs:string\" />" + ports)
                .Replace("<xs:element name=\"RegisteredTerminal\">", "<xs:element name=\"RegisteredTerminal\" maxOccurs=\"unbounded\">")
                .Replace("Net1</AcquiringName>", "Net1</AcquiringName>" + authorisationHost("80,443")).Replace("Net2</AcquiringName>", "Net2</AcquiringName>" + authorisationHost("8080"))
                .Replace("<KeyValue>FEDCBA9876543210</KeyValue></WKey></SecurityKeys>", "<KeyValue>FEDCBA9876543210</KeyValue></WKey></SecurityKeys></RegisteredTerminal>"
                    + "<RegisteredTerminal><VirtualPOSID>POS011</VirtualPOSID><AcquiringRef AnchorRef=\"1202\" /><KeyTemplateRef AnchorRef=\"1301\" /><SecurityKeys />")))
            {
                host.StoreInDatabase();
                host.ShowWindow();
                host.Select(host.Record("TerminalPreset", "10000001"));
                Drive(() => host.Command("BelveLixItemTerminalsReport").PerformClick(),
                    dialog =>
                    {
                        if (!Is(dialog, "TerminalsReportDialog"))
                            return false;
                        // the filter's Apply (the page navigator has a button of that name too)
                        ((Button)dialog.GetType().GetField("applyFilterButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog)).PerformClick();
                        var table = ((System.Data.DataSet)Find<DataGridView>(dialog, "terminalsReportDataGridView").DataSource).Tables["TerminalsReportTable"];
                        Assert.Equal(new[] { new[] { "10000001", "POS001,POS011", "80,443,8080" }, new[] { "10000002", "POS002", "8080" } },
                            table.Rows.Cast<System.Data.DataRow>().Select(r => new[] { "terminalIdColumn", "TIDColumn", "AcquiringAuthHostPorts" }.Select(c => Convert.ToString(r[c])).ToArray()).OrderBy(r => r[0]));
                        dialog.Close();
                        return true;
                    });
            }
        }

        [Fact]
        public void ParametersAutoReportListsTheDropDownValuesOfEveryPageOfTerminals()
        {
            // the terminal's model chosen from a drop-down list
            using (var db = new TestDatabase())
            using (var host = new Host(db: db.Connection, sample: text => text.Replace("<xs:element name=\"Model\" type=\"xs:string\" />", "<xs:element name=\"Model\" type=\"xs:string\" Lanlara:ChoiceDropDown=\"true\" />")))
            {
                // the report takes the terminals a page at a time, here one terminal a page
                object report = Activator.CreateInstanceFrom(Path.Combine(BinFolder, PluginDll), "Lanlara.BelveLix.TerminalsReportAuto").Unwrap();
                string sample = File.ReadAllText(host.App.Document.XmlPath);
                foreach (string other in new[] { "2002", "2001" })
                {
                    string page = Path.Combine(host.Folder, "page" + other + ".xml");
                    File.WriteAllText(page, System.Text.RegularExpressions.Regex.Replace(sample, "<Terminal Anchor=\"" + other + "\">.*?</Terminal>", "", System.Text.RegularExpressions.RegexOptions.Singleline));
                    XmlDocumentCM xml = new XmlDocumentCM();
                    xml.Load(page);
                    var document = new XmlWithSchemaDocument(host.App.Document.Schema, false, false, null, host.App.Document.DBConnection);
                    document.Create(xml, host.App.Document.Schema);
                    report.GetType().GetMethod("Process").Invoke(report, new object[] { document });
                }
                // the save dialog's file types come from the program's messages, in the language of the settings
                Messages.Language = Settings.Language;
                string text = Path.Combine(host.Folder, "auto.txt");
                Assert.True((bool)report.GetType().GetMethod("SaveToTextFile").Invoke(report, new object[] { true, text, host.App.Document.Progress, Guid.Empty }));

                // the models of both pages, each on a line of its own under the parameter's name
                Assert.Equal(new[] { "\tVX520", "\tVX680" }, File.ReadAllLines(text).SkipWhile(l => l != "ParametersAutoReportName01_BRAVADOR:").Skip(1).Take(2));
            }
        }

        [Fact]
        public void ParametersAutoReportInXMLKeepsAValueWithAnAmpersandWellFormed()
        {
            // the terminal's model, chosen from a drop-down list, holds an ampersand
            using (var db = new TestDatabase())
            using (var host = new Host(db: db.Connection, sample: text => text.Replace("<xs:element name=\"Model\" type=\"xs:string\" />", "<xs:element name=\"Model\" type=\"xs:string\" Lanlara:ChoiceDropDown=\"true\" />")
                .Replace("<Model>VX520</Model>", "<Model>VX520 &amp; PP</Model>")))
            {
                object report = Activator.CreateInstanceFrom(Path.Combine(BinFolder, PluginDll), "Lanlara.BelveLix.TerminalsReportAuto").Unwrap();
                report.GetType().GetMethod("Process").Invoke(report, new object[] { host.App.Document });
                // the save dialog's file types come from the program's messages, in the language of the settings
                Messages.Language = Settings.Language;
                string xml = Path.Combine(host.Folder, "auto.xml");
                Assert.True((bool)report.GetType().GetMethod("SaveToXML").Invoke(report, new object[] { true, xml, host.App.Document.Progress, Guid.Empty }));

                Assert.Contains("VX520 & PP", System.Xml.Linq.XDocument.Load(xml).Descendants("value").Select(v => v.Value));
            }
        }

        [Fact]
        public void DuplicateNodeCopiesTheTerminalWithNewIdsAndTheChosenReferences()
        {
            using (var db = new TestDatabase())
            using (var host = new Host(security: SignedInAdministrator(), db: db.Connection))
            {
                host.StoreInDatabase();
                host.ShowWindow();
                XmlNodeCM template = host.Record("TerminalPreset", "10000001");
                host.Select(template);
                Form duplicateDialog = null;
                Func<string, Func<Form, bool>> modifyWithId = terminalId => dialog =>
                {
                    if (!Is(dialog, "DublicateNodeModifiedDialog"))
                        return false;
                    duplicateDialog = dialog;
                    Find<TextBox>(dialog, "textboxTerminalId").Text = terminalId;
                    Post(dialog, "buttonModify");
                    return true;
                };
                Drive(() => host.Command("BelveLixItemDublicateNodeModified").PerformClick(),
                    dialog =>
                    {
                        // the template's values to start from, the dictionaries from the database
                        if (!Is(dialog, "DublicateNodeModifiedDialog"))
                            return false;
                        Assert.Equal(new[] { "", "POS001", "SN-001" }, new[] { "textboxTerminalId", "textboxPOSId", "textboxSerialNumber" }.Select(n => Find<TextBox>(dialog, n).Text));
                        Assert.Equal(new object[] { "Shop", "Cafe" }, Find<ComboBox>(dialog, "comboboxPossessors").Items.Cast<object>());
                        Assert.Equal("Shop", Find<ComboBox>(dialog, "comboboxPossessors").SelectedItem);
                        return true;
                    },
                    // an identity that another terminal has is refused
                    modifyWithId("10000002"),
                    dialog => dialog.Text == "Error" && Descendants(dialog).Any(c => c.Text.StartsWith("IdentityViolationError")) && Choose("OK")(dialog),
                    dialog =>
                    {
                        if (dialog != duplicateDialog)
                            return false;
                        Find<TextBox>(dialog, "textboxPOSId").Text = "POS005";
                        Find<TextBox>(dialog, "textboxSerialNumber").Text = "SN-005";
                        Find<ComboBox>(dialog, "comboboxPossessors").SelectedItem = "Cafe";
                        Find<ComboBox>(dialog, "comboboxTerminalProfile").SelectedItem = "Restaurant";
                        Find<ComboBox>(dialog, "comboboxNet").SelectedItem = "Net2";
                        return true;
                    },
                    modifyWithId("10000005"));

                Assert.Equal(3, host.App.Document.GetNode("TerminalPreset").ChildNodes.Count);
                XmlNodeCM copy = host.Record("TerminalPreset", "10000005");
                string registered = "PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/";
                Func<XmlNodeCM, string, CAnchor> reference = (terminal, path) => XmlWithSchemaDocument.GetRecordAnchorRef(XmlWithSchemaDocument.GetNode(terminal, path), true);
                Assert.NotEqual(XmlWithSchemaDocument.GetRecordAnchor(template), XmlWithSchemaDocument.GetRecordAnchor(copy));
                Assert.Equal(new[] { "SN-005", "VX520", "POS005" }, new[] { Child(copy, "SerialNo"), Child(copy, "Model"), XmlWithSchemaDocument.GetNode(copy, registered + "RegisteredTerminals/RegisteredTerminal/VirtualPOSID").InnerText });
                Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(host.Record("PossessorPreset", "Cafe")), reference(copy, "PossessorLinks/PossessorLink/PossessorRef"));
                Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(host.Record("TerminalProfilePreset", "Restaurant")), reference(copy, registered + "TerminalProfileRef"));
                Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(host.Record("AcquiringPreset", "Net2")), reference(copy, registered + "RegisteredTerminals/RegisteredTerminal/AcquiringRef"));
                // the template keeps its own
                Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(host.Record("PossessorPreset", "Shop")), reference(template, "PossessorLinks/PossessorLink/PossessorRef"));
                Assert.Equal("SN-001", Child(template, "SerialNo"));
            }
        }
    
        [Fact]
        public void EachPublisherProducesItsPackageForTheTerminal()
        {
            using (var host = new Host("StoreFilesOnDisk"))
            {
                XmlNodeCM terminal = host.Record("TerminalPreset", "10000001");
                Encoding cp1251 = Encoding.GetEncoding(1251);
                Func<string, byte[]> published = folder => File.ReadAllBytes(Path.Combine(host.Folder, folder, "10000001_" + (folder == "commands" ? "Commands" : folder == "installation" ? "Installation" : "Terminal") + ".cfg"));

                // commands: one line a command, its fields joined by the separator of the parameters
                Publish(host, "BRAVADORCommandPublisher", ";", host.App.Document.GetNode("CommandPreset").FirstChild, Path.Combine(host.Folder, "commands"));
                Assert.Equal(cp1251.GetBytes("1;Beep;3\n2;Show;Hello\n"), published("commands"));

                // installation variables: one line of the template each
                Publish(host, "BRAVADORPublisher3", "Installation|Variables|1;SET;{0}\n", host.Record("InstallationPreset", "Soft"), Path.Combine(host.Folder, "installation"));
                Assert.Equal(cp1251.GetBytes("1;SET;KEYBOARD=QWERTY\n1;SET;BEEP=ON\n"), published("installation"));

                // the values as BER-TLV, each complex child of the terminal a fixed-size record: length,
                // number, its values, zeros up to the size; the checksum is the MD5 of the file
                BlockManifest records = Publish(host, "BRAVADORPublisher", "256|md5", terminal, Path.Combine(host.Folder, "records"))[0];
                byte[] data = published("records");
                Func<int, string, byte[]> tlv = (tag, value) => new[] { (byte)tag, (byte)value.Length }.Concat(Encoding.ASCII.GetBytes(value)).ToArray();
                byte[] values = tlv(1, "10000001").Concat(tlv(2, "SN-001")).Concat(tlv(3, "INV-1")).Concat(tlv(4, "Main St 1")).Concat(tlv(5, "VX520")).ToArray();
                Assert.Equal(values.Length + 2 * 256, data.Length);
                Assert.Equal(values, data.Take(values.Length));
                // the log record (the terminal's log: its name and licence flag), then the owner links
                Assert.Equal(new byte[] { 0, 14, 0, 1 }.Concat(tlv(1, "10000001")).Concat(tlv(2, "No")).Concat(new byte[256 - 18]), data.Skip(values.Length).Take(256));
                Assert.Equal(new byte[] { 0, 2 }, data.Skip(values.Length + 256 + 2).Take(2));
                Assert.Equal(System.Security.Cryptography.MD5.Create().ComputeHash(data), records.checksum);

                // the terminal's parameters in the terminal's own TLV: 2-byte tags, 4-byte lengths, a
                // value's type in the byte before it
                Publish(host, "BRAVADORPublisher2", "", terminal, Path.Combine(host.Folder, "parameters"));
                data = published("parameters");
                Assert.Equal(new byte[] { 0, 1 }, data.Take(2));
                Assert.Equal(data.Length - 6, (data[2] << 24) + (data[3] << 16) + (data[4] << 8) + data[5]);
                Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 9, (byte)Lanlara.BelveLix.xClassDescr.xHostBatch.STRING }.Concat(Encoding.ASCII.GetBytes("10000001")), data.Skip(6).Take(15));

                // JSON of the values named for it, when the condition holds for the terminal
                List<BlockManifest> json = Publish(host, "BRAVADORPublisherJSON", "PARAMS.JSON|Model='VX520'", terminal, Path.Combine(host.Folder, "json"));
                Assert.Equal("{\n  \"terminalId\" : \"10000001\",\n  \"address\" : \"Main St 1\"\n}", File.ReadAllText(Path.Combine(host.Folder, "json", "PARAMS.JSON")));
                Assert.Contains(json, b => b.path == "PARAMS.JSON");
                // a single value named for JSON ends the object without a comma as well
                XmlWithSchemaDocument.GetChildByName(terminal, "Address").RemoveAttribute("jsonName");
                Publish(host, "BRAVADORPublisherJSON", "ONE.JSON|Model='VX520'", terminal, Path.Combine(host.Folder, "json"));
                Assert.Equal("{\n  \"terminalId\" : \"10000001\"\n}", File.ReadAllText(Path.Combine(host.Folder, "json", "ONE.JSON")));
            }
        }

        [Fact]
        public void JSONOfAMainNodeTheTerminalHoldsTwiceHoldsTheValuesOfBoth()
        {
            // the terminal's two printers, each the main node: the second is appended to the file of the first
            using (var host = new Host("StoreFilesOnDisk", sample: text => text
                .Replace("<xs:element name=\"Model\" type=\"xs:string\" />", "<xs:element name=\"Model\" type=\"xs:string\" /><xs:element name=\"Printer\" minOccurs=\"0\" maxOccurs=\"unbounded\"><xs:complexType><xs:sequence><xs:element name=\"Device\" type=\"xs:string\" /></xs:sequence></xs:complexType></xs:element>")
                .Replace("<Model>VX520</Model>", "<Model>VX520</Model><Printer><Device jsonName=\"printer1\">EPSON</Device></Printer><Printer><Device jsonName=\"printer2\">STAR</Device></Printer>")))
            {
                Publish(host, "BRAVADORPublisherJSON", "PRINTERS.JSON|Device='EPSON'|Printer", host.Record("TerminalPreset", "10000001"), Path.Combine(host.Folder, "json"));
                string json = File.ReadAllText(Path.Combine(host.Folder, "json", "PRINTERS.JSON"));
                var parsed = System.Xml.Linq.XElement.Load(System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), System.Xml.XmlDictionaryReaderQuotas.Max));
                Assert.Equal(new[] { "printer1=EPSON", "printer2=STAR" }, parsed.Elements().Select(e => e.Name.LocalName + "=" + e.Value));
                Assert.EndsWith("\"STAR\"\n}", json);
            }
        }

        [Fact]
        public void JSONKeepsTheBackslashesOfAValue()
        {
            // a value holding a Windows path: the file is valid JSON and gives the path back
            using (var host = new Host("StoreFilesOnDisk"))
            {
                XmlNodeCM terminal = host.Record("TerminalPreset", "10000001");
                XmlWithSchemaDocument.GetChildByName(terminal, "Address").InnerText = @"C:\Shops\Main St 1";
                Publish(host, "BRAVADORPublisherJSON", "PARAMS.JSON|Model='VX520'", terminal, Path.Combine(host.Folder, "json"));
                string json = File.ReadAllText(Path.Combine(host.Folder, "json", "PARAMS.JSON"));
                var parsed = System.Xml.Linq.XElement.Load(System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), System.Xml.XmlDictionaryReaderQuotas.Max));
                Assert.Equal(@"C:\Shops\Main St 1", parsed.Element("address").Value);
            }
        }

        [Fact]
        public void TerminalWithASignKeyIsPublishedSignedInFileStorage()
        {
            // the terminal's publisher is BRAVADORPublisher2, its sign key goes into its parameters archive
            using (var host = new Host("StoreFilesOnDisk", sample: text => text
                .Replace("Lanlara:Plugin=\"PublishPlugIn,Lanlara.BelveLix\"", "Lanlara:Plugin=\"PublishPlugIn,Lanlara.BelveLix\" Lanlara:Publisher=\"Lanlara.BelveLix.dll#Lanlara.BelveLix.BRAVADORPublisher2\" Lanlara:Compress=\"zip,PARAMS.ZIP\"")
                .Replace("<xs:element name=\"Model\" type=\"xs:string\" />", "<xs:element name=\"Model\" type=\"xs:string\" /><xs:element name=\"installation\" minOccurs=\"0\"><xs:complexType><xs:sequence><xs:element name=\"parameterssignkey\" type=\"xs:string\" Lanlara:Compress=\"zip,PARAMS.ZIP\" /></xs:sequence></xs:complexType></xs:element>")
                .Replace("<Model>VX520</Model>", "<Model>VX520</Model><installation><parameterssignkey>CMSignPublicKey</parameterssignkey></installation>")))
            {
                // files, no database connection; parameters signing on, the key pair in the sign keys folder
                File.WriteAllText(Settings.SettingsPath, "<Settings><Storage>File</Storage></Settings>");
                Assert.Null(host.App.Document.DBConnection);
                string keys = Path.Combine(host.Folder, "keys"), folder = Path.Combine(host.Folder, "publish");
                Directory.CreateDirectory(keys);
                using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(1024))
                    File.WriteAllText(Path.Combine(keys, "CMSignPrivateKey"), rsa.ToXmlString(true));
                File.WriteAllText(Path.Combine(keys, "CMSignPublicKey"), "public key");
                PropertyInfo signKeys = Assembly.LoadFrom(Path.Combine(BinFolder, PluginDll)).GetType("Lanlara.BelveLix.BelveLixPluginSettings").GetProperty("SignKeysFolder");
                string oldKeys = (string)signKeys.GetValue(null);
                bool signing = PublishPluginSettings.UseParametersSigning;
                signKeys.SetValue(null, keys);
                PublishPluginSettings.UseParametersSigning = true;
                try
                {
                    Assert.True(new NodePublisher(host.App.Document, false) { ConfigPublishFolder = folder + Path.DirectorySeparatorChar }.Publish(host.Record("TerminalPreset", "10000001"), "10000001"));
                    // the archive holds the key and its signature; its checksum in the manifest is its signature
                    using (var zip = new ZipFile(Path.Combine(folder, "10000001_PARAMS.ZIP")))
                        Assert.Equal(new[] { "CMSIGNPUBLIC", "CMSIGNPUBLIC.sig", "DIRPARAM.mnf" }, zip.Cast<ZipEntry>().Select(e => e.Name));
                    Assert.Equal(128, new Manifest(Path.Combine(folder, "10000001.mnf"), null).FindBlockByPath("10000001_PARAMS.ZIP").checksum.Length);
                }
                finally
                {
                    signKeys.SetValue(null, oldKeys);
                    PublishPluginSettings.UseParametersSigning = signing;
                }
            }
        }
    }
}
