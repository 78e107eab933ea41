using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Lanlara.ConfigMaster;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
using Lanlara.PublishLibrary;
using Lanlara.PublishLoadingCommandProcessor;
using Lanlara.Xml;
using Lanlara.XmlTree;
using Xunit;

namespace Lanlara.Tests
{
    /// <summary>
    /// The Publish plug-in (Lanlara.PublishPlugIn.dll) as ConfigManager loads it: found beside ConfigManager.exe
    /// by Application.LoadPlugins, given the Application of a shown main window whose configuration is opened from
    /// a database of the test's own, and working through a Download Server (DownloadServer.exe under mono-service,
    /// ServiceRun) on a free loopback port that serves the same database. The configuration's schema is stored in
    /// the database prepared, as ConfigManager stores a schema whose signature it has checked, so both programs
    /// open it past the check. The user is an administrator of a security read past its own schema's check.
    /// </summary>
    public class PublishPluginTests : IDisposable
    {
        private static readonly string Bin = Path.GetDirectoryName(typeof(PublishPluginTests).Assembly.Location);
        private static readonly string DataFolder = Path.GetFullPath(Path.Combine(Bin, "..", "..", "Data", "PublishPlugIn"));
        private readonly string database = "lanlara_t019_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "lanlara_t019_" + Guid.NewGuid().ToString("N"));
        private readonly string saved = Path.GetTempFileName();
        private readonly int port = ServiceRun.FreePort();
        private readonly DatabaseWrapper db = new DatabaseWrapper();
        private readonly ServiceRun server;
        private readonly Lanlara.ConfigMaster.Automation.Application application;
        private readonly Form window;
        private readonly List<string> infoMessages = new List<string>();
        private readonly bool usePublishServer = PublishPluginSettings.IsUsePublishServer;
        private readonly string publishServer = PublishPluginSettings.PublishServerAddressPort, sinkPort = PublishPluginSettings.SinkPortForPublishServer;

        public PublishPluginTests()
        {
            MessagesGUI.HideWindow = true;
            File.Delete(saved);
            if (File.Exists(Settings.SettingsPath))
                File.Move(Settings.SettingsPath, saved);
            Directory.CreateDirectory(folder);
            AdminExecute("CREATE DATABASE " + database);
            string dsn = "DSN=Lanlara;Database=" + database + ";";
            File.WriteAllText(Settings.SettingsPath, "<Settings><Storage>Database</Storage><RecentDSN>" + dsn + "</RecentDSN></Settings>");
            db.Open(dsn);
            FillDatabase();
            server = StartServer(port);

            // the plug-in's settings: its Download Server is the test's
            PublishPluginSettings.IsUsePublishServer = true;
            PublishPluginSettings.PublishServerAddressPort = "127.0.0.1:" + port;
            PublishPluginSettings.SinkPortForPublishServer = ServiceRun.FreePort().ToString();
            PublishPluginSettings.MachineName = null;
            PublishPluginSettings.AdditionalDownloadServers.Clear();

            // ConfigManager with its plug-in beside it
            string program = Path.Combine(folder, "program");
            Directory.CreateDirectory(program);
            foreach (string file in new[] { "ConfigManager.exe", "Lanlara.PublishPlugIn.dll" })
                File.Copy(Path.Combine(Bin, file), Path.Combine(program, file));
            application = new Lanlara.ConfigMaster.Automation.Application(Administrator(), db);
            application.LoadPlugins(program);
            window = (Form)application.Window.MainWindowInstance;
            window.Show();
            application.Window.GetControl("infoLine").TextChanged += (s, e) => infoMessages.Add(((Control)s).Text);
            Assert.True(application.OpenFromDatabase());
        }

        public void Dispose()
        {
            // as ConfigManager ends: the main window (and the plug-in's windows it owns) closed, then the
            // plug-ins unloaded
            foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f != window).ToList())
                form.Close();
            window.Close();
            System.Windows.Forms.Application.DoEvents();
            application.UnloadPlugins();
            window.Dispose();
            server.Dispose();
            PublishPluginSettings.IsUsePublishServer = usePublishServer;
            PublishPluginSettings.PublishServerAddressPort = publishServer;
            PublishPluginSettings.SinkPortForPublishServer = sinkPort;
            db.Close();
            AdminExecute("DROP DATABASE IF EXISTS " + database + " WITH (FORCE)");
            XmlWithSchemaDocument.isDataBase = false;
            MessagesGUI.HideWindow = false;
            File.Delete(Settings.SettingsPath);
            if (File.Exists(saved))
                File.Move(saved, Settings.SettingsPath);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The Download Server on the port given, serving the test's database and publishing into its folder "pub".
        /// </summary>
        private ServiceRun StartServer(int serverPort)
        {
            return new ServiceRun("DownloadServer.exe", serverPort, "CommandProcessorProxy", string.Format(
                "<Settings><Storage>Database</Storage><RecentDSN>DSN=Lanlara;Database={0};</RecentDSN><PlugIn><PublishPlugIn><Parameters>" +
                "<PublishServerAddressPort>127.0.0.1:{1}</PublishServerAddressPort><ConfigPublishFolder>{2}/</ConfigPublishFolder>" +
                "</Parameters></PublishPlugIn></PlugIn></Settings>", database, serverPort, Path.Combine(folder, "pub")));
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
        /// The sample's schema (raw and prepared) and records in the test's database.
        /// </summary>
        private void FillDatabase()
        {
            string schemaText = File.ReadAllText(Path.Combine(DataFolder, "Publish.xsd"));
            ConfigManagerTests.StoreSchemaAsImported(db, schemaText);

            var xml = new XmlDocumentCM();
            xml.Load(Path.Combine(DataFolder, "Publish.xml"));
            foreach (XmlNodeCM dictionary in xml.DocumentElement.ChildNodes)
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
        }

        /// <summary>
        /// The security with a logged-in administrator: its schema read past the signature check and handed to
        /// the security where its Load puts it, as ConfigManagerSecurityTests do.
        /// </summary>
        private static ConfigManagerSecurity Administrator()
        {
            string path = Path.GetTempFileName();
            try
            {
                using (Stream resource = ResourceLibrary.ResourceLibrary.GetResource("Lanlara.ResourceLibrary.Schemas.ConfigManagerSecurity.xsd"))
                using (FileStream file = File.Create(path))
                    resource.CopyTo(file);
                var security = new ConfigManagerSecurity(null);
                var doc = new XmlWithSchemaDocument(XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(path), false, false, security, null) { ExpandAnchorRefs = false };
                typeof(ConfigManagerSecurity).GetField("doc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(security, doc);
                typeof(ConfigManagerSecurity).GetMethod("LoadHelper", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(security, null);
                ConfigManagerUserGroup group = security.AddGroup("Administrators");
                group.IsAdminGroup = true;
                ConfigManagerUser user = security.AddUser("admin");
                security.SetGroupForUser(user, group);
                user.Password = "Secret12";
                user.PasswordExpires = DateTime.Now.AddDays(30);
                Assert.True(security.LoginAs("admin", "Secret12", null));
                return security;
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Runs the window's messages until the condition holds or the time is up.
        /// </summary>
        private bool Pump(Func<bool> done, int seconds = 60)
        {
            for (DateTime until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(50))
            {
                System.Windows.Forms.Application.DoEvents();
                if (done())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// While it lives, each open form of the type named is handed once to the action (modal dialogs
        /// included: the timer runs in their message loops).
        /// </summary>
        private static System.Windows.Forms.Timer Answer(string formType, Action<Form> action)
        {
            var answered = new HashSet<Form>();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
                    if (form.GetType().Name == formType && form.Visible && answered.Add(form))
                        action(form);
            };
            timer.Start();
            return timer;
        }

        private static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Selects the terminal in the main window's tree, where the plug-in adds its Terminal menu.
        /// </summary>
        private void SelectTerminal(string name)
        {
            var tree = (XmlTree.XmlTree)application.Window.GetControl("tree");
            XmlNodeCM terminal = application.Document.FindNodeByIdentity(application.Document.GetNode("Terminals"), name);
            tree.FindTreeNode(terminal.ParentNode).Expand();
            tree.SelectedNode = tree.FindTreeNode(terminal);
        }

        private void ClickTerminalMenu(string item)
        {
            var menu = (ToolStripMenuItem)application.Window.MainMenu.Items["PlugInMenuItemTerminal"];
            menu.DropDownItems[item].PerformClick();
        }

        private static Form OpenForm(string formType)
        {
            return System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == formType);
        }

        [Fact]
        public void ConnectsToTheDownloadServerAndShowsItsState()
        {
            // the loading window shows the server's statistic, polled by the plug-in's connection
            Messages.AddMessage("StatisticServerAddress_PubPlugin", "server {0}");
            Messages.AddMessage("StatisticAvailableConnections_PubPlugin", "free {0}");
            try
            {
                SelectTerminal("T1");
                ClickTerminalMenu("TerminalUploadItem");
                Label statistic = Find<Label>(OpenForm("TerminalLoading"), "statisticRichTextLabel");
                Assert.True(Pump(() => statistic.Text.Contains("server 127.0.0.1:" + port)), statistic.Text + "\n" + server.Log);
                Assert.Contains("free " + PublishPluginSettings.MaxLoadingTaskCount, statistic.Text);
            }
            finally
            {
                Messages.Clear("StatisticServerAddress_PubPlugin");
                Messages.Clear("StatisticAvailableConnections_PubPlugin");
            }
        }

        [Fact]
        public void AServerThatDoesNotAnswerIsReportedInTheWindow()
        {
            // the configuration opened again, the plug-in's server now an address where nothing listens
            PublishPluginSettings.PublishServerAddressPort = "127.0.0.1:" + ServiceRun.FreePort();
            Messages.AddMessage("ConnectionWithPublishServerFailedGUI", "no server at {0}");
            try
            {
                Assert.True(application.OpenFromDatabase());
                Assert.Contains("no server at " + PublishPluginSettings.PublishServerAddressPort, infoMessages);
            }
            finally
            {
                Messages.Clear("ConnectionWithPublishServerFailedGUI");
            }
        }

        [Fact]
        public void PublishesTheSelectedTerminalOnTheServerAndGetsTheResult()
        {
            Messages.AddMessage("PublishedTerminalOnServer", "published {0}");
            try
            {
                SelectTerminal("T1");
                ClickTerminalMenu("TerminalPublishItem");
                Assert.True(Pump(() => infoMessages.Contains("TotalTerminalsPublished_PlugIn 1")), string.Join("\n", infoMessages) + "\n" + server.Log);
                Assert.Contains("published T1 : Successful", infoMessages);
                Assert.True(File.Exists(Path.Combine(folder, "pub", "T1.mnf")));
                Assert.True(File.Exists(Path.Combine(folder, "pub", "T1_Terminal.cfg")));
            }
            finally
            {
                Messages.Clear("PublishedTerminalOnServer");
            }
        }

        [Fact]
        public void PublishesOnTheServerWithVerifyBeforePublishTurnedOff()
        {
            // the publishing properties' "verify before publish" unticked for this session
            bool verify = PublishPluginSettings.VerifyBeforePublish;
            PublishPluginSettings.VerifyBeforePublish = false;
            Messages.AddMessage("PublishedTerminalOnServer", "published {0}");
            try
            {
                SelectTerminal("T1");
                ClickTerminalMenu("TerminalPublishItem");
                Assert.True(Pump(() => infoMessages.Contains("TotalTerminalsPublished_PlugIn 1")), string.Join("\n", infoMessages) + "\n" + server.Log);
                Assert.True(File.Exists(Path.Combine(folder, "pub", "T1.mnf")));
            }
            finally
            {
                PublishPluginSettings.VerifyBeforePublish = verify;
                Messages.Clear("PublishedTerminalOnServer");
            }
        }

        [Fact]
        public void SavingWithPublishAfterSavePublishesAndLeavesTheDocumentFree()
        {
            bool afterSave = PublishPluginSettings.PublishAfterSave;
            PublishPluginSettings.PublishAfterSave = true;
            try
            {
                XmlNodeCM t1 = application.Document.FindNodeByIdentity(application.Document.GetNode("Terminals"), "T1");
                application.Document.SetInnerText(XmlWithSchemaDocument.GetNode(t1, "Header"), "Bar", true, false);
                Assert.Equal(XmlWithSchemaDocument.SaveErrorEnum.OK, application.Document.SaveToDB(false, null, false, true).Error);
                Assert.True(Pump(() => infoMessages.Contains("TotalTerminalsPublished_PlugIn 1")), string.Join("\n", infoMessages) + "\n" + server.Log);
                // the plug-in's next wait for the document (a reference changed, a log node reloaded) gets it
                Assert.True(application.Document.LockDocumentProcessing(1000));
                application.Document.UnlockDocumentProcessing();
            }
            finally
            {
                PublishPluginSettings.PublishAfterSave = afterSave;
            }
        }

        [Fact]
        public void PublishingTerminalsOnTheServerEndsWhenARecordHasNoTerminalId()
        {
            // as TransferHelper publishes a terminals dictionary: T1, and a record whose id is not filled in
            XmlNodeCM terminals = application.Document.GetNode("Terminals");
            XmlNodeCM t1 = application.Document.FindNodeByIdentity(terminals, "T1");
            XmlNodeCM noId = (XmlNodeCM)application.Document.FindNodeByIdentity(terminals, "T2").CloneNode(true);
            XmlWithSchemaDocument.GetNode(noId, "Name").InnerText = "";
            var helper = new Lanlara.PublishPlugIn.TerminalPublisherHelper(new DocumentProxy(application.Document), null);
            try
            {
                helper.Publish(new List<XmlNodeCM> { t1, noId });
                Assert.True(helper.AllPublishedEvent.WaitOne(60000), server.Log);
                Assert.Equal(1, Lanlara.PublishPlugIn.TerminalPublisherHelper.PublishResultData.SuccessCount);
            }
            finally
            {
                helper.Close();
            }
        }

        [Fact]
        public void PublishingTerminalsOnTheServerEndsWhenTheLastResultIsAFailedVerification()
        {
            // as TransferHelper publishes a terminals dictionary: T1 and T2; the server is stopped, so the run only
            // counts them, and its results are handed in by the test: T1 publishes, then T2 fails verification
            XmlNodeCM terminals = application.Document.GetNode("Terminals");
            XmlNodeCM t1 = application.Document.FindNodeByIdentity(terminals, "T1"), t2 = application.Document.FindNodeByIdentity(terminals, "T2");
            var helper = new Lanlara.PublishPlugIn.TerminalPublisherHelper(new DocumentProxy(application.Document), null);
            try
            {
                Assert.True(server.Stop());
                helper.Publish(new List<XmlNodeCM> { t1, t2 });
                Assert.False(helper.AllPublishedEvent.WaitOne(0));
                helper.OnNodePublishedByServer(new NodePublishedHandlerArgs(XmlWithSchemaDocument.GetRecordAnchor(t1), true, NodeVerifyPublishErrorCode.Published, "T1", null, null, Guid.Empty));
                helper.OnNodeVerifiedByServer(new NodeVerifiedHandlerArgs(XmlWithSchemaDocument.GetRecordAnchor(t2), false, "T2", null, NodeVerifyPublishErrorCode.Unknown, null, Guid.Empty));
                Assert.True(helper.AllPublishedEvent.WaitOne(0));
                Assert.Equal(1, Lanlara.PublishPlugIn.TerminalPublisherHelper.PublishResultData.SuccessCount);
                Assert.Equal(1, Lanlara.PublishPlugIn.TerminalPublisherHelper.PublishResultData.ErrorCount);
            }
            finally
            {
                helper.Close();
            }
        }

        [Fact]
        public void PublishOnTheServerThatFailsStillEndsTheRun()
        {
            // the server cannot write its publish folder: a file stands at its path
            string pub = Path.Combine(folder, "pub");
            if (Directory.Exists(pub))
                Directory.Delete(pub, true);
            File.WriteAllText(pub, "");
            Messages.AddMessage("PublishedTerminalOnServer", "published {0}");
            try
            {
                SelectTerminal("T1");
                using (Answer("VerifyResultDlg", dialog => dialog.Close()))
                {
                    ClickTerminalMenu("TerminalPublishItem");
                    Assert.True(Pump(() => infoMessages.Contains("TotalTerminalsPublished_PlugIn 1")), string.Join("\n", infoMessages) + "\n" + server.Log);
                }
                Assert.Contains(infoMessages, m => m.StartsWith("published T1 : Failed"));
            }
            finally
            {
                Messages.Clear("PublishedTerminalOnServer");
            }
        }

        [Fact]
        public void VerifyOnceTheServerIsBackGetsItsTotalAfterOneTriedWhileItWasDown()
        {
            // the Download Server stops; T1 is verified meanwhile
            int retry = PublishPluginSettings.RetryHeartbeatTimeout;
            PublishPluginSettings.RetryHeartbeatTimeout = 1;
            Messages.AddMessage("VerifiedTerminalOnServer", "verified {0}");
            try
            {
                Assert.True(server.Stop());
                SelectTerminal("T1");
                ClickTerminalMenu("TerminalVerifyItem");
                Assert.Contains("ConnectionWithPublishServerFailed", infoMessages);

                // the server is started again; T2 is verified once the plug-in reaches it
                using (ServiceRun again = StartServer(port))
                using (Answer("VerifyResultDlg", dialog => dialog.Close()))
                {
                    for (DateTime until = DateTime.Now.AddSeconds(60); DateTime.Now < until && !infoMessages.Contains("verified T2 : Failed"); )
                    {
                        // each verify refills the tree, after which its selection (and so the plug-in's menu) can
                        // leave T2 under Mono
                        SelectTerminal("T2");
                        ClickTerminalMenu("TerminalVerifyItem");
                        Pump(() => infoMessages.Contains("verified T2 : Failed"), 2);
                    }
                    Assert.True(Pump(() => infoMessages.Contains("TotalTerminalsVerified_PlugIn 1"), 10), string.Join("\n", infoMessages) + "\n" + again.Log);
                }
            }
            finally
            {
                PublishPluginSettings.RetryHeartbeatTimeout = retry;
                Messages.Clear("VerifiedTerminalOnServer");
            }
        }

        [Fact]
        public void UploadOpensNoLoadingWindowWhenThePublishBeforeItFails()
        {
            // publishing by the plug-in itself before each upload, into a folder that is missing and cannot be
            // made, as a file stands in its way
            string publishFolder = PublishPluginSettings.ConfigPublishFolder, blocked = Path.Combine(folder, "blocked");
            PublishPluginSettings.PublishModes mode = PublishPluginSettings.PublishMode;
            File.WriteAllText(blocked, "");
            PublishPluginSettings.IsUsePublishServer = false;
            PublishPluginSettings.PublishMode = PublishPluginSettings.PublishModes.OnSelectedNodes;
            PublishPluginSettings.ConfigPublishFolder = Path.Combine(blocked, "pub") + "/";
            MessagesGUI.HideWindow = false;
            try
            {
                // the user agrees to create the folder
                using (Answer("Form", box => box.BeginInvoke((MethodInvoker)(() => box.AcceptButton.PerformClick()))))
                {
                    SelectTerminal("T1");
                    ClickTerminalMenu("TerminalUploadItem");
                    Pump(() => false, 2);
                }
                Assert.Null(OpenForm("TerminalLoading"));
            }
            finally
            {
                MessagesGUI.HideWindow = true;
                PublishPluginSettings.ConfigPublishFolder = publishFolder;
                PublishPluginSettings.PublishMode = mode;
            }
        }

        [Fact]
        public void ATerminalLoadingAgainWhileItsBarLingersShowsItsNewResult()
        {
            SelectTerminal("T1");
            ClickTerminalMenu("TerminalUploadItem");
            Lanlara.PublishPlugIn.TerminalLoading loading = Lanlara.PublishPlugIn.TerminalLoading.Instance;
            // the server reports T9 loading and loaded; while its bar still shows, T9 loads again and fails
            loading.Progress("T9", "T9.cfg", 50, 100, 100);
            Assert.True(Pump(() => loading.Controls.Find("T9", true).Length > 0));
            loading.TerminalProcessed("T9", "", true, Loader.ProcessedResult.Success);
            loading.Progress("T9", "T9.cfg", 50, 100, 100);
            loading.TerminalProcessed("T9", "", false, Loader.ProcessedResult.Fail);
            var bar = (Lanlara.PublishPlugIn.TerminalLoadingProgressControl)loading.Controls.Find("T9", true).Single();
            Assert.Equal(System.Drawing.Color.LightSalmon, bar.TerminalColor);
        }

        /// <summary>
        /// Verifies T2, whose required Port is empty, from the Terminal menu: the summary's Report button opens the
        /// details, whose one error is T2's Port.
        /// </summary>
        private void VerifyTheBrokenTerminal()
        {
            SelectTerminal("T2");
            using (Answer("VerifyResultDlg", dialog => Find<Button>(dialog, "report").PerformClick()))
            {
                ClickTerminalMenu("TerminalVerifyItem");
                Assert.True(Pump(() => OpenForm("VerifyResultDetailsEx") != null), string.Join("\n", infoMessages) + "\n" + server.Log);
            }

            TreeView errors = Find<TreeView>(OpenForm("VerifyResultDetailsEx"), "errorsTreeView");
            TreeNode terminal = Assert.Single(errors.Nodes.Cast<TreeNode>());
            TreeNode error = Assert.Single(terminal.Nodes.Cast<TreeNode>());
            Assert.StartsWith("RequiredParamNotFilled", error.Text);
            XmlNodeCM t2 = application.Document.FindNodeByIdentity(application.Document.GetNode("Terminals"), "T2");
            Assert.Same(XmlWithSchemaDocument.GetNode(t2, "Port"), error.Tag);
        }

        [Fact]
        public void VerifyOfABrokenTerminalShowsItsRecordInTheResult()
        {
            VerifyTheBrokenTerminal();
        }

        [Fact]
        public void ThePlugInAlonePublishesATerminalAndVerifiesABrokenOne()
        {
            string publishFolder = PublishPluginSettings.ConfigPublishFolder, local = Path.Combine(folder, "local");
            Directory.CreateDirectory(local);
            PublishPluginSettings.IsUsePublishServer = false;
            PublishPluginSettings.ConfigPublishFolder = local + "/";
            try
            {
                SelectTerminal("T1");
                ClickTerminalMenu("TerminalPublishItem");
                Assert.True(Pump(() => File.Exists(Path.Combine(local, "T1.mnf"))), string.Join("\n", infoMessages));
                Assert.True(File.Exists(Path.Combine(local, "T1_Terminal.cfg")));
                // the commands by the publisher that their schema names (Lanlara.BelveLix.dll's): one line each
                Assert.Contains("SET;Beep;1\n", Encoding.GetEncoding(1251).GetString(File.ReadAllBytes(Path.Combine(local, "T1_Commands.cfg"))));

                VerifyTheBrokenTerminal();
            }
            finally
            {
                PublishPluginSettings.ConfigPublishFolder = publishFolder;
            }
        }

        [Fact]
        public void PublishingPropertiesEditedInTheDialogAreSaved()
        {
            bool sslEthernet = PublishPluginSettings.IsSSLEthernet, sslFtp = PublishPluginSettings.IsSSLFTP;
            int packetSize = PublishPluginSettings.SAPacketSize;
            bool afterSave = PublishPluginSettings.PublishAfterSave;
            PublishPluginSettings.IsSSLEthernet = true;
            PublishPluginSettings.IsSSLFTP = false;
            try
            {
                // publishing by the plug-in itself, a smaller SA packet, publishing after each save
                using (Answer("SAParamsDialog", dialog =>
                {
                    Find<NumericUpDown>(dialog, "SAPacketSize").Value = 4096;
                    Find<Button>(dialog, "ok").PerformClick();
                }))
                using (Answer("PublishPropertiesDialog", dialog =>
                {
                    Find<ComboBox>(dialog, "useForPublishComboBox").SelectedIndex = 0;
                    Find<TabControl>(dialog, "nTabControl1").SelectedTab = Find<TabPage>(dialog, "loadTabPage");
                    Find<Button>(dialog, "saParamsButton").PerformClick();
                    Find<CheckBox>(dialog, "publishAfterSaveCheckbox").Checked = true;
                    Find<Button>(dialog, "ok").PerformClick();
                }))
                {
                    SelectTerminal("T1");
                    ClickTerminalMenu("TerminalPublishParamsItem");
                }

                // saved into the program's settings when ConfigManager unloads its plug-ins
                application.UnloadPlugins();
                var settings = new XmlDocument();
                settings.Load(Settings.SettingsPath);
                XmlNode parameters = settings.SelectSingleNode("Settings/PlugIn/PublishPlugIn/Parameters");
                Assert.Equal("false", parameters["IsUsePublishServer"].InnerText.ToLower());
                Assert.Equal("4096", parameters["SAPacketSize"].InnerText);
                Assert.Equal("true", parameters["PublishAfterSave"].InnerText.ToLower());
                // the SSL flags the dialog does not show are kept, each under its own name
                Assert.Equal("true", parameters["IsSSLEthernet"].InnerText.ToLower());
                Assert.Equal("false", parameters["IsSSLFTP"].InnerText.ToLower());
            }
            finally
            {
                PublishPluginSettings.IsSSLEthernet = sslEthernet;
                PublishPluginSettings.IsSSLFTP = sslFtp;
                PublishPluginSettings.SAPacketSize = packetSize;
                PublishPluginSettings.PublishAfterSave = afterSave;
            }
        }
        /// <summary>
        /// The Download Server's own dialog, opened from its connection in the publishing properties, handed to the
        /// action; returns the connection shown.
        /// </summary>
        private string WithServerProperties(Action<Form> action)
        {
            string connection = null;
            using (Answer("DownloadServerProperties", action))
            using (Answer("PublishPropertiesDialog", dialog =>
            {
                connection = Find<TextBox>(dialog, "connectionWithPublishServerTextBox").Text;
                Find<Button>(dialog, "downloadServerPropertiesButton").PerformClick();
                Find<Button>(dialog, "cancel").PerformClick();
            }))
            {
                SelectTerminal("T1");
                ClickTerminalMenu("TerminalPublishParamsItem");
            }
            return connection;
        }

        [Fact]
        public void OneOfTwoConnectionsIsRemovedInTheProperties()
        {
            // a second Download Server connection, removed from the properties through its context menu
            PublishPluginSettings.AdditionalDownloadServers.Add(new PublishPluginSettings.DownloadServerInfo
                { PublishServerAddressPort = "127.0.0.1:" + ServiceRun.FreePort(), SinkPortForPublishServer = sinkPort });
            using (Answer("PublishPropertiesDialog", dialog =>
            {
                Control[] connections = dialog.Controls.Find("downloadServerConnectionExpander", true);
                Assert.Equal(2, connections.Length);
                connections[1].ContextMenuStrip.Items["removeToolStripMenuItem"].PerformClick();
                Find<Button>(dialog, "ok").PerformClick();
            }))
            {
                SelectTerminal("T1");
                ClickTerminalMenu("TerminalPublishParamsItem");
            }
            Assert.Empty(PublishPluginSettings.AdditionalDownloadServers);
            Assert.Equal("127.0.0.1:" + port, PublishPluginSettings.PublishServerAddressPort);
        }

        [Fact]
        public void ServiceControlOfTheConnectionsServerFindsNoServiceManagerUnderMono()
        {
            // The Download Server's own dialog reaches the server; its service control looks the server up with
            // ServiceController, which Mono does not implement, so no service is found and the control form is
            // not shown.
            var opened = new List<string>();
            string connection = WithServerProperties(dialog =>
            {
                Find<Button>(dialog, "dsControlButton").PerformClick();
                opened.AddRange(System.Windows.Forms.Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name));
                Find<Button>(dialog, "cancelButton").PerformClick();
            });
            Assert.Equal("127.0.0.1:" + port, connection);
            Assert.Contains("DownloadServerProperties", opened);
            Assert.DoesNotContain("ServiceControlForm", opened);
        }

        [Fact]
        public void TheDownloadServersPropertiesShowItsSettingsAndKeepAChange()
        {
            // the server's settings in its dialog: its publish folder changed and saved on the server
            string changed = Path.Combine(folder, "other") + "/";
            var shown = new List<string>();
            Func<Form, XmlNodeCM> parameters = dialog => XmlWithSchemaDocument.GetNode(
                Find<XmlEditor>(dialog, "xmlEditor").Document.Xml.DocumentElement, "PlugIn/PublishPlugIn/Parameters");
            WithServerProperties(dialog =>
            {
                shown.Add(XmlWithSchemaDocument.GetNode(parameters(dialog), "PublishServerAddressPort").InnerText);
                Find<XmlEditor>(dialog, "xmlEditor").Document.SetValue(XmlWithSchemaDocument.GetNode(parameters(dialog), "ConfigPublishFolder"), changed);
                Find<Button>(dialog, "okButton").PerformClick();
            });
            // opened again, the dialog shows what the server reads back, the rest of its settings kept
            WithServerProperties(dialog =>
            {
                shown.Add(XmlWithSchemaDocument.GetNode(parameters(dialog), "ConfigPublishFolder").InnerText);
                shown.Add(XmlWithSchemaDocument.GetNode(parameters(dialog), "PublishServerAddressPort").InnerText);
                Find<Button>(dialog, "cancelButton").PerformClick();
            });
            Assert.Equal(new[] { "127.0.0.1:" + port, changed, "127.0.0.1:" + port }, shown);
        }
    }
}
