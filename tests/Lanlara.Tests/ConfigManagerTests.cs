using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Windows.Forms;
using Lanlara.ConfigMaster;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
using Lanlara.Xml;
using Lanlara.XmlTree;
using Xunit;

namespace Lanlara.Tests
{
    /// <summary>
    /// The program ConfigManager: its start, its main window on the sample configuration (read past
    /// the signature check) saved through a database of the test's own, and the refusal of an unsigned
    /// schema opened from its menu.
    /// </summary>
    public class ConfigManagerTests : IDisposable
    {
        private static readonly string DataFolder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ConfigManagerTests).Assembly.Location), "..", "..", "Data", "Sample"));
        private readonly string saved = Path.GetTempFileName();
        private readonly string database = "lanlara_texe_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private DatabaseWrapper db;

        public ConfigManagerTests()
        {
            MessagesGUI.HideWindow = true;
            File.Delete(saved);
            if (File.Exists(Settings.SettingsPath))
                File.Move(Settings.SettingsPath, saved);
            File.WriteAllText(Settings.SettingsPath, "<Settings><Storage>File</Storage></Settings>");
        }

        public void Dispose()
        {
            MessagesGUI.HideWindow = false;
            XmlWithSchemaDocument.isDataBase = false;
            File.Delete(Settings.SettingsPath);
            if (File.Exists(saved))
                File.Move(saved, Settings.SettingsPath);
            if (db != null)
            {
                db.Close();
                AdminExecute("DROP DATABASE IF EXISTS " + database + " WITH (FORCE)");
            }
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

        private static ToolStripItem MenuItem(Window window, string name)
        {
            foreach (ToolStripMenuItem menu in window.MainMenu.Items)
                foreach (ToolStripItem item in menu.DropDownItems)
                    if (item.Name == name)
                        return item;
            return null;
        }

        private static void Click(Window window, string name)
        {
            MenuItem(window, name).PerformClick();
            System.Windows.Forms.Application.DoEvents();
        }

        private static XmlTreeNode Find(TreeNodeCollection nodes, string text)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Text == text)
                    return (XmlTreeNode)node;
                node.Expand();
                XmlTreeNode found = Find(node.Nodes, text);
                if (found != null)
                    return found;
            }
            return null;
        }

        [Fact]
        public void StartBuildsTheMainWindowAndTheUnsignedSecuritySchemaStopsTheLogIn()
        {
            Lanlara.ConfigMaster.Automation.Application application = Program.Start();
            Window window = application.Window;
            Assert.IsType<XmlTree.XmlTree>(window.GetControl("tree"));
            Assert.IsType<XmlGrid.XmlGrid>(window.GetControl("grid"));
            Assert.Equal("grid", window.ViewType);
            Assert.Equal("menuHelp", window.MainMenu.Items[window.MainMenu.Items.Count - 1].Name);
            Assert.NotNull(MenuItem(window, "menuOpenDatabase"));
            Assert.Equal("buttonSave", window.ToolBar.Items[2].Name);
            Assert.IsType<ToolStripSeparator>(window.ToolBar.Items[3]);
            Assert.Equal(new System.Drawing.Size(16, 16), window.ToolBar.Items[0].Image.Size);
            Assert.Equal(4, window.StatusBar.Panels.Count);
            Assert.Equal(Settings.StorageType.File.ToString(), window.StatusBar.Panels[2].Text);

            // The security schema is unsigned: the log-in ends there and the user is not logged in.
            Assert.False(Program.LogIn(application.ConfigManagerSecurityInstance));
            Assert.False(application.ConfigManagerSecurityInstance.IsLogged);
        }

        [Fact]
        public void WindowShowsDocumentSwitchesViewsAndSavesChangedRecordToDatabase()
        {
            Lanlara.ConfigMaster.Automation.Application application = new Lanlara.ConfigMaster.Automation.Application(null, SampleDatabase(true));
            Assert.True(application.OpenFromDatabase());
            Document doc = application.Document;

            Window window = application.Window;
            List<string> views = new List<string>();
            window.ViewTypeChanged += mode => views.Add(mode);
            using (Form form = (Form)window.MainWindowInstance)
            {
                form.Show();
                window.Refresh();
                XmlTree.XmlTree tree = (XmlTree.XmlTree)window.GetControl("tree");
                XmlTreeNode t1 = Find(tree.Nodes, "T1");
                Assert.Same(doc.FindNodeByIdentity(doc.GetNode("Terminals"), "T1"), t1.XML);
                XmlGrid.XmlGrid grid = (XmlGrid.XmlGrid)window.GetControl("grid");
                tree.SelectedNode = t1;
                Assert.NotNull(grid.SelectedObject);

                Click(window, "menuDataGrid");
                XmlDataGrid.XmlDataGrid dataGrid = (XmlDataGrid.XmlDataGrid)window.GetControl("datagrid");
                Assert.True(dataGrid.Visible);
                Assert.Equal(3, dataGrid.View.Count);
                // opened again from the database while the data grid shows
                Click(window, "menuOpenDatabase");
                Assert.Null(window.GetControl("datagrid"));
                Click(window, "menuGrid");
                Assert.Equal(new[] { "datagrid", "grid" }, views);

                doc.SetValue(XmlWithSchemaDocument.GetNode(doc.FindNodeByIdentity(doc.GetNode("Terminals"), "T1"), "Port"), "9090");
                Click(window, "menuSave");
                doc.RemoveNode(doc.FindNodeByIdentity(doc.GetNode("Terminals"), "T2"));
                Click(window, "menuSave");
            }

            XmlWithSchemaDocument read = new XmlWithSchemaDocument(doc.Schema, false, false, null, db);
            read.LoadDictionary(read.GetNode("Terminals"));
            Assert.Equal("9090", XmlWithSchemaDocument.GetNode(read.FindNodeByIdentity(read.GetNode("Terminals"), "T1"), "Port").InnerText);
            Assert.Null(read.FindNodeByIdentity(read.GetNode("Terminals"), "T2"));
        }

        [Fact]
        public void UnsignedSchemaOpenedFromTheMenuIsRefused()
        {
            Lanlara.ConfigMaster.Automation.Application application = new Lanlara.ConfigMaster.Automation.Application(null, null);
            bool opened = false;
            application.DocumentOpened += d => opened = true;
            Assert.False(application.OpenFromFiles(Path.Combine(DataFolder, "Sample.xsd"), Path.Combine(DataFolder, "Sample.xml")));
            Assert.False(opened);
            Assert.Null(application.Document.Schema);
            Assert.Empty(((XmlTree.XmlTree)application.Window.GetControl("tree")).Nodes);
        }

        [Fact]
        public void StartTakesTheLanguageOfTheDatabasesMessagesAndGoesOnPastAnUnknownOne()
        {
            AdminExecute("CREATE DATABASE " + database);
            db = new DatabaseWrapper();
            db.Open("DSN=Lanlara;Database=" + database + ";");
            db.SaveFile("MessagesEo.xml", System.Text.Encoding.UTF8.GetBytes("<Messages><Esperanto language=\"eo\"><Save>Konservi</Save></Esperanto></Messages>"), false);
            File.WriteAllText(Settings.SettingsPath, "<Settings><Storage>Database</Storage><RecentDSN>DSN=Lanlara;Database=" + database + ";</RecentDSN><Language>eo</Language></Settings>");
            try
            {
                Program.Start();
                Assert.Equal("eo", Messages.Language);
                File.WriteAllText(Settings.SettingsPath, "<Settings><Storage>File</Storage><Language>de</Language></Settings>");
                Assert.NotNull(Program.Start());
                Assert.Equal("XML files (*.xml)|*.xml", Messages.Get("XmlFilter"));
            }
            finally
            {
                Messages.Language = "en";
            }
        }

        /// <summary>
        /// The DLLs of the plug-ins 021 and 022 beside ConfigManager.exe (copied from the tests' folder,
        /// where the project references put them); the sample's terminals name 021 in Lanlara:Plugin.
        /// </summary>
        [Fact]
        public void PluginBesideTheExeIsLoadedAddsItsMenuItemAndIsUnloadedOnExit()
        {
            string bin = Path.GetDirectoryName(typeof(ConfigManagerTests).Assembly.Location);
            string folder = Path.Combine(Path.GetTempPath(), "lanlara_texe_" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(folder);
            try
            {
                foreach (string file in new[] { "ConfigManager.exe", "Lanlara.TemplateUnipos.dll", "Lanlara.WizardPlugin.dll" })
                    File.Copy(Path.Combine(bin, file), Path.Combine(folder, file));
                Lanlara.ConfigMaster.Automation.Application application = Program.Start();
                application.LoadPlugins(folder);
                bool closed = false;
                application.DocumentClosed += d => closed = true;

                Document doc = application.Document;
                XmlDocumentCM xml = new XmlDocumentCM();
                xml.Load(Path.Combine(DataFolder, "Sample.xml"));
                doc.Create(xml, XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(Path.Combine(DataFolder, "..", "ConfigManager", "Plugin.xsd")));
                Window window = application.Window;
                using (Form form = (Form)window.MainWindowInstance)
                {
                    form.Show();
                    window.Refresh();
                    XmlTree.XmlTree tree = (XmlTree.XmlTree)window.GetControl("tree");
                    tree.SelectedNode = Find(tree.Nodes, "T1");
                    Assert.Equal("MenuItemTemplatePlugin", window.MainMenu.Items[window.MainMenu.Items.Count - 2].Name);

                    // The window's own Exit closes the document for the plug-ins and unloads them: the
                    // wizard plug-in writes its settings.
                    Click(window, "menuExit");
                    Assert.True(form.IsDisposed);
                    Assert.True(closed);
                    Assert.NotNull(Settings.GetPlugInSettings("Lanlara.WizardPlugin").Node);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// A new Application on the connection, its window shown.
        /// </summary>
        private static Lanlara.ConfigMaster.Automation.Application Shown(DatabaseWrapper connection)
        {
            Lanlara.ConfigMaster.Automation.Application application = new Lanlara.ConfigMaster.Automation.Application(null, connection);
            ((Form)application.Window.MainWindowInstance).Show();
            return application;
        }

        /// <summary>
        /// The sample opened in the window of a new Application (file storage), its tree filled.
        /// </summary>
        private static Lanlara.ConfigMaster.Automation.Application SampleInWindow()
        {
            Lanlara.ConfigMaster.Automation.Application application = Shown(null);
            XmlDocumentCM xml = new XmlDocumentCM();
            xml.Load(Path.Combine(DataFolder, "Sample.xml"));
            application.Document.Create(xml, XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(Path.Combine(DataFolder, "Sample.xsd")));
            application.Window.Refresh();
            return application;
        }

        /// <summary>
        /// The test's database with the sample in it: its schema stored as the import stores a signed one
        /// (the text and its prepared form), and its records.
        /// </summary>
        private DatabaseWrapper SampleDatabase(bool identities)
        {
            AdminExecute("CREATE DATABASE " + database);
            db = new DatabaseWrapper();
            db.Open("DSN=Lanlara;Database=" + database + ";");
            string schemaText = File.ReadAllText(Path.Combine(DataFolder, "Sample.xsd"));
            StoreSchemaAsImported(db, schemaText);
            XmlDocumentCM xml = new XmlDocumentCM();
            xml.Load(Path.Combine(DataFolder, "Sample.xml"));
            foreach (XmlNodeCM dictionary in xml.DocumentElement.ChildNodes)
            {
                db.CreateDictionary(dictionary.Name);
                foreach (XmlNodeCM record in dictionary.ChildNodes)
                    db.SaveNode(new ConfigDBRecord { Id = XmlWithSchemaDocument.GetRecordAnchor(record), tableName = dictionary.Name, identity = identities ? record.FirstChild.InnerText : null, xml = record.OuterXml });
            }
            return db;
        }

        /// <summary>
        /// The schema stored in the database as an import stores a signed one: its text and its prepared
        /// form, which OpenFromDatabase reads.
        /// </summary>
        internal static void StoreSchemaAsImported(DatabaseWrapper db, string schemaText)
        {
            db.SaveNodeAsSchema(new ConfigDBRecord { Id = CAnchor.Empty(), xml = schemaText });
            System.Xml.XmlDocument prepared = new System.Xml.XmlDocument();
            prepared.LoadXml(schemaText);
            XmlWithSchemaDocument.PrepareSchemaAsXmlDocument(prepared);
            db.SaveNodeAsSchema(new ConfigDBRecord { Id = CAnchor.CreateNew("1"), xml = prepared.OuterXml });
        }

        /// <summary>
        /// While it lives, hands each modal dialog the program shows, once, to the next answer.
        /// </summary>
        private static Timer AnswerDialogs(params Action<Form>[] answers)
        {
            HashSet<Form> answered = new HashSet<Form>();
            int next = 0;
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                List<Form> forms = new List<Form>();
                foreach (Form form in System.Windows.Forms.Application.OpenForms)
                    forms.Add(form);
                foreach (Form form in forms)
                    if (next < answers.Length && form.Modal && form.Visible && answered.Add(form))
                        answers[next++](form);
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Types the text into the dialog's text box (a file dialog's file name) and accepts it.
        /// </summary>
        private static Action<Form> Type(string text)
        {
            return form =>
            {
                foreach (Control control in form.Controls)
                    if (control is TextBox || control is ComboBox && ((ComboBox)control).DropDownStyle == ComboBoxStyle.DropDown)
                    {
                        control.Text = text;
                        break;
                    }
                ((Button)form.AcceptButton).PerformClick();
            };
        }

        /// <summary>
        /// Presses the message box's button of that text, its message kept.
        /// </summary>
        private static Action<Form> Press(string button, List<string> messages)
        {
            return form =>
            {
                foreach (Control control in All(form))
                    if (control is Label)
                        messages.Add(control.Text);
                foreach (Control control in All(form))
                    if (control is Button && control.Text == button)
                    {
                        ((Button)control).PerformClick();
                        return;
                    }
            };
        }

        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in All(child))
                    yield return grandChild;
            }
        }

        private static void ClickTreeMenu(Window window, string name)
        {
            XmlTree.XmlTree tree = (XmlTree.XmlTree)window.GetControl("tree");
            tree.ContextMenuStrip.Show(tree, System.Drawing.Point.Empty);
            tree.ContextMenuStrip.Items[name].PerformClick();
            tree.ContextMenuStrip.Close();
            System.Windows.Forms.Application.DoEvents();
        }

        [Fact]
        public void UndoOfTheEditMenuPutsTheValueBack()
        {
            Lanlara.ConfigMaster.Automation.Application application = SampleInWindow();
            Window window = application.Window;
            XmlNodeCM port = XmlWithSchemaDocument.GetNode(application.Document.FindNodeByIdentity(application.Document.GetNode("Terminals"), "T1"), "Port");
            application.Document.SetValue(port, "9090");

            Click(window, "menuUndo");
            Assert.Equal("8080", port.InnerText);
            Assert.Same(port.ParentNode, ((XmlTreeNode)((XmlTree.XmlTree)window.GetControl("tree")).SelectedNode).XML);
            ((Form)window.MainWindowInstance).Dispose();
        }

        [Fact]
        public void FindOfTheEditMenuSelectsTheRecordHoldingTheText()
        {
            Lanlara.ConfigMaster.Automation.Application application = SampleInWindow();
            Window window = application.Window;
            XmlTree.XmlTree tree = (XmlTree.XmlTree)window.GetControl("tree");
            tree.SelectedNode = Find(tree.Nodes, "T1");

            using (AnswerDialogs(Type("t2")))
                Click(window, "menuFind");
            Assert.Same(application.Document.FindNodeByIdentity(application.Document.GetNode("Terminals"), "T2"), ((XmlTreeNode)tree.SelectedNode).XML);
            ((Form)window.MainWindowInstance).Dispose();
        }

        /// <summary>
        /// The file menu's Import of a file holding the text.
        /// </summary>
        private static void Import(Window window, string text)
        {
            string file = Path.GetTempFileName() + ".xml";
            File.WriteAllText(file, text);
            using (AnswerDialogs(Type(file)))
                Click(window, "menuImport");
            File.Delete(file);
        }

        [Fact]
        public void ImportOfTheFileMenuAddsTheFilesRecordsToTheSelectedDictionary()
        {
            Lanlara.ConfigMaster.Automation.Application application = SampleInWindow();
            Window window = application.Window;
            XmlTree.XmlTree tree = (XmlTree.XmlTree)window.GetControl("tree");
            tree.SelectedNode = Find(tree.Nodes, "Terminals");

            Import(window, "<Configuration schemaName=\"Sample\"><Terminals><Terminal><Name>T3</Name><Port>8082</Port><Flags>00</Flags><Group AnchorRef=\"1001\" /></Terminal></Terminals></Configuration>");
            Assert.Equal(3, application.Document.GetNode("Terminals").ChildNodes.Count);
            Assert.NotNull(Find(tree.Nodes, "T3"));
            ((Form)window.MainWindowInstance).Dispose();
        }

        [Fact]
        public void ImportOfAFileThatIsNotXmlThenSaveKeepsTheRecordsReferences()
        {
            Lanlara.ConfigMaster.Automation.Application application = SampleInWindow();
            Document doc = application.Document;
            doc.XmlPath = Path.GetTempFileName();
            doc.SetValue(XmlWithSchemaDocument.GetNode(doc.FindNodeByIdentity(doc.GetNode("Terminals"), "T2"), "Port"), "9090");
            Import(application.Window, "not XML");
            Click(application.Window, "menuSave");
            ((Form)application.Window.MainWindowInstance).Dispose();

            XmlDocumentCM xml = new XmlDocumentCM();
            xml.Load(doc.XmlPath);
            File.Delete(doc.XmlPath);
            doc.Create(xml, XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(Path.Combine(DataFolder, "Sample.xsd")));
            XmlNodeCM group = XmlWithSchemaDocument.GetNode(doc.FindNodeByIdentity(doc.GetNode("Terminals"), "T1"), "Group");
            Assert.Same(doc.FindNodeByIdentity(doc.GetNode("Groups"), "Shops"), XmlWithSchemaDocument.FindAnchor(doc.Xml.DocumentElement, XmlWithSchemaDocument.GetRecordAnchorRef(group)));
        }

        [Fact]
        public void BackupOfTheDatabaseMenuIsRestoredAfterAChange()
        {
            Lanlara.ConfigMaster.Automation.Application application = Shown(SampleDatabase(true));
            Window window = application.Window;
            Assert.True(application.OpenFromDatabase());
            Assert.True(MenuItem(window, "menuBackup").OwnerItem.Enabled);
            using (AnswerDialogs(Type("before the change")))
                Click(window, "menuBackup");
            Document doc = application.Document;
            doc.SetValue(XmlWithSchemaDocument.GetNode(doc.FindNodeByIdentity(doc.GetNode("Terminals"), "T1"), "Port"), "9090");
            Click(window, "menuSave");

            using (AnswerDialogs(form => form.DialogResult = DialogResult.OK))
                Click(window, "menuRestore");
            Assert.Equal("8080", XmlWithSchemaDocument.GetNode(doc.FindNodeByIdentity(doc.GetNode("Terminals"), "T1"), "Port").InnerText);
            ((Form)window.MainWindowInstance).Dispose();
        }

        /// <summary>
        /// The update stops where it reads the security schema (the signature check refuses it), so the
        /// tables' columns stay; its filling of the records' identities runs.
        /// </summary>
        [Fact]
        public void OpeningFromTheDatabaseUpdatesItsTablesWhenTheUserAgrees()
        {
            Lanlara.ConfigMaster.Automation.Application application = Shown(SampleDatabase(false));
            Window window = application.Window;
            Assert.Empty(db.GetRecordsIdByIdentity("Terminals", "T1", true));
            MessagesGUI.HideWindow = false;
            List<string> messages = new List<string>();
            using (AnswerDialogs(Press("Yes", messages)))
                Click(window, "menuOpenDatabase");
            Assert.Equal(new[] { "NeedUpdateDatabase" }, messages);
            Assert.Single(db.GetRecordsIdByIdentity("Terminals", "T1", true));
            ((Form)window.MainWindowInstance).Dispose();
        }

        [Fact]
        public void RecordLockedThroughOneConnectionIsRefusedToAnother()
        {
            SampleDatabase(true).UserName = "ivan";
            DatabaseWrapper other = new DatabaseWrapper();
            other.Open("DSN=Lanlara;Database=" + database + ";");
            other.UserName = "petr";
            List<Window> windows = new List<Window>();
            foreach (DatabaseWrapper connection in new[] { db, other })
            {
                Lanlara.ConfigMaster.Automation.Application application = Shown(connection);
                Assert.True(application.OpenFromDatabase());
                XmlTree.XmlTree tree = (XmlTree.XmlTree)application.Window.GetControl("tree");
                tree.SelectedNode = Find(tree.Nodes, "T1");
                windows.Add(application.Window);
            }
            ClickTreeMenu(windows[0], "menuLockRecord");

            MessagesGUI.HideWindow = false;
            List<string> messages = new List<string>();
            using (AnswerDialogs(Press("OK", messages)))
                ClickTreeMenu(windows[1], "menuLockRecord");
            Assert.Contains(messages, m => m.StartsWith("RecordLocked: ivan"));
            foreach (Window window in windows)
                ((Form)window.MainWindowInstance).Dispose();
            other.Close();
        }

        [Fact]
        public void SaveOfASixthTerminalRefusedByTheLicenceShowsSaveError()
        {
            Lanlara.ConfigMaster.Automation.Application application = Shown(SampleDatabase(true));
            Assert.True(application.OpenFromDatabase());
            Document doc = application.Document;
            for (int i = 3; i <= 6; i++)
                doc.AddNodeClone(doc.GetNode("Terminals"), doc.FindNodeByIdentity(doc.GetNode("Terminals"), "T1"), "Name", "T" + i);

            MessagesGUI.HideWindow = false;
            List<string> messages = new List<string>();
            using (AnswerDialogs(Press("OK", messages)))
                Click(application.Window, "menuSave");
            Assert.Equal(new[] { Messages.Get("SaveError") }, messages);
            ((Form)application.Window.MainWindowInstance).Dispose();
        }

        [Fact]
        public void UnsignedSchemaIsNotSavedToTheDatabase()
        {
            AdminExecute("CREATE DATABASE " + database);
            db = new DatabaseWrapper();
            db.Open("DSN=Lanlara;Database=" + database + ";");
            Assert.False(XmlWithSchemaDocument.SaveSchemaToDB(Path.Combine(DataFolder, "Sample.xsd"), db));
            Assert.Null(XmlWithSchemaDocument.LoadSchemaFromDB(db));
        }
    }
}
