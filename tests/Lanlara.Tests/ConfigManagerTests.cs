/*
 * Exercises the configuration program end to end: its start, the main window's views, menus and
 * dialogs, database storage, plug-ins and several value editors and converters. Every test runs
 * with its own settings file and, when it needs one, its own database. The constructor moves any
 * real settings file aside and Dispose puts it back. Modal dialogs that would block a menu click
 * are answered by a timer built from AnswerDialogs with actions from Type and Press. Documents are
 * built either from the sample files, with the signature check skipped, or from a database that
 * SampleDatabase fills the way an import stores a signed schema.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.ConfigMaster;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
using Lanlara.Xml;
using Lanlara.Xml.UI;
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
        /// <summary>
        /// Sample data folder, two levels above the test assembly's folder. It holds Sample.xsd,
        /// Sample.xml and Flags.xml, and has a ConfigManager folder next to it.
        /// </summary>
        private static readonly string DataFolder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ConfigManagerTests).Assembly.Location), "..", "..", "Data", "Sample"));
        /// <summary>
        /// GetTempFileName creates an empty file here. The constructor deletes it at once, so in
        /// Dispose File.Exists(saved) is true only if a real settings file was moved to this path.
        /// </summary>
        private readonly string saved = Path.GetTempFileName();
        /// <summary>
        /// Database name unique to this test instance, built from the first 12 hex digits of a new
        /// GUID. CREATE DATABASE and DROP DATABASE use it, so tests running side by side never
        /// share a database.
        /// </summary>
        private readonly string database = "lanlara_texe_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// Set only by tests that create the database, so Dispose drops the database only when one
        /// was made.
        /// </summary>
        private DatabaseWrapper db;

        public ConfigManagerTests()
        {
            // Message windows are hidden for the whole test. Tests that must answer a message box
            // turn this back on themselves.
            MessagesGUI.HideWindow = true;
            File.Delete(saved);
            if (File.Exists(Settings.SettingsPath))
                File.Move(Settings.SettingsPath, saved);
            // File storage is the starting point for every test; Start reads this file, and the
            // first test checks the status bar against it.
            File.WriteAllText(Settings.SettingsPath, "<Settings><Storage>File</Storage></Settings>");
        }

        public void Dispose()
        {
            // Static flags are reset here because later tests in the same process would otherwise
            // inherit the state this test left.
            MessagesGUI.HideWindow = false;
            XmlWithSchemaDocument.isDataBase = false;
            File.Delete(Settings.SettingsPath);
            if (File.Exists(saved))
                File.Move(saved, Settings.SettingsPath);
            if (db != null)
            {
                db.Close();
                // Closes this test's own connection first. WITH (FORCE) lets the drop go ahead
                // even if other connections to the database are still open.
                AdminExecute("DROP DATABASE IF EXISTS " + database + " WITH (FORCE)");
            }
        }

        /// <summary>
        /// Runs one statement on the DSN's default database, outside the test's database, so it can
        /// create and drop that database.
        /// </summary>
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
        /// Searches only the first level of each top menu's drop-down items and returns the first
        /// item with that Name. It returns null when there is no match, so Click needs the name to
        /// exist.
        /// </summary>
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
            // Handles pending window messages so that work the click queued is done before the
            // test asserts on it.
            System.Windows.Forms.Application.DoEvents();
        }

        /// <summary>
        /// Depth-first search in tree order. It returns the first node whose Text matches and casts
        /// it to XmlTreeNode. Each node it passes without a match is expanded before its children
        /// are searched, so the tree is left expanded along the path that was searched.
        /// </summary>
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
            // Start reads the settings file written by the constructor, so the storage panel must
            // show File.
            Lanlara.ConfigMaster.Automation.Application application = Program.Start();
            Window window = application.Window;
            Assert.IsType<XmlTree.XmlTree>(window.GetControl("tree"));
            Assert.IsType<XmlGrid.XmlGrid>(window.GetControl("grid"));
            Assert.Equal("grid", window.ViewType);
            // The help menu must stay last; the plug-in test relies on this when it expects the
            // plug-in's item second from the end.
            Assert.Equal("menuHelp", window.MainMenu.Items[window.MainMenu.Items.Count - 1].Name);
            Assert.NotNull(MenuItem(window, "menuOpenDatabase"));
            // Tool bar order is checked by index: the save button third, then a separator.
            Assert.Equal("buttonSave", window.ToolBar.Items[2].Name);
            Assert.IsType<ToolStripSeparator>(window.ToolBar.Items[3]);
            Assert.Equal(new System.Drawing.Size(16, 16), window.ToolBar.Items[0].Image.Size);
            Assert.Equal(4, window.StatusBar.Panels.Count);
            // Status bar panel index 2 shows the storage type as the settings chose it.
            Assert.Equal(Settings.StorageType.File.ToString(), window.StatusBar.Panels[2].Text);

            // The security schema is unsigned: the log-in ends there and the user is not logged in.
            Assert.False(Program.LogIn(application.ConfigManagerSecurityInstance));
            Assert.False(application.ConfigManagerSecurityInstance.IsLogged);
        }

        [Fact]
        public void WindowShowsDocumentSwitchesViewsAndSavesChangedRecordToDatabase()
        {
            // Identities are stored with the records, so FindNodeByIdentity can find T1 and T2 by
            // name.
            Lanlara.ConfigMaster.Automation.Application application = new Lanlara.ConfigMaster.Automation.Application(null, SampleDatabase(true));
            Assert.True(application.OpenFromDatabase());
            Document doc = application.Document;

            Window window = application.Window;
            List<string> views = new List<string>();
            // Records each view switch, to check later which actions raise the event.
            window.ViewTypeChanged += mode => views.Add(mode);
            using (Form form = (Form)window.MainWindowInstance)
            {
                form.Show();
                window.Refresh();
                XmlTree.XmlTree tree = (XmlTree.XmlTree)window.GetControl("tree");
                XmlTreeNode t1 = Find(tree.Nodes, "T1");
                // The tree node found by its text must wrap the very document node found by
                // identity, not a copy.
                Assert.Same(doc.FindNodeByIdentity(doc.GetNode("Terminals"), "T1"), t1.XML);
                XmlGrid.XmlGrid grid = (XmlGrid.XmlGrid)window.GetControl("grid");
                tree.SelectedNode = t1;
                // Selecting a record in the tree fills the property grid.
                Assert.NotNull(grid.SelectedObject);

                Click(window, "menuDataGrid");
                XmlDataGrid.XmlDataGrid dataGrid = (XmlDataGrid.XmlDataGrid)window.GetControl("datagrid");
                Assert.True(dataGrid.Visible);
                Assert.Equal(3, dataGrid.View.Count);
                // opened again from the database while the data grid shows
                Click(window, "menuOpenDatabase");
                // Reopening removes the data grid control. The expected list below has no entry
                // between the two menu switches, so reopening must not raise ViewTypeChanged.
                Assert.Null(window.GetControl("datagrid"));
                Click(window, "menuGrid");
                Assert.Equal(new[] { "datagrid", "grid" }, views);

                // One save after a value change and one after a removal, so both kinds of change
                // must reach the database.
                doc.SetValue(XmlWithSchemaDocument.GetNode(doc.FindNodeByIdentity(doc.GetNode("Terminals"), "T1"), "Port"), "9090");
                Click(window, "menuSave");
                doc.RemoveNode(doc.FindNodeByIdentity(doc.GetNode("Terminals"), "T2"));
                Click(window, "menuSave");
            }

            // A new document on the same connection reads the records back from the database, not
            // from the window's document.
            XmlWithSchemaDocument read = new XmlWithSchemaDocument(doc.Schema, false, false, null, db);
            read.LoadDictionary(read.GetNode("Terminals"));
            Assert.Equal("9090", XmlWithSchemaDocument.GetNode(read.FindNodeByIdentity(read.GetNode("Terminals"), "T1"), "Port").InnerText);
            Assert.Null(read.FindNodeByIdentity(read.GetNode("Terminals"), "T2"));
        }

        [Fact]
        public void UnsignedSchemaOpenedFromTheMenuIsRefused()
        {
            // No connection, so the application works with files.
            Lanlara.ConfigMaster.Automation.Application application = new Lanlara.ConfigMaster.Automation.Application(null, null);
            bool opened = false;
            application.DocumentOpened += d => opened = true;
            // OpenFromFiles checks the schema's signature; the sample schema fails it, so nothing
            // opens, no event fires, no schema is set and the tree stays empty.
            Assert.False(application.OpenFromFiles(Path.Combine(DataFolder, "Sample.xsd"), Path.Combine(DataFolder, "Sample.xml")));
            Assert.False(opened);
            Assert.Null(application.Document.Schema);
            Assert.Empty(((XmlTree.XmlTree)application.Window.GetControl("tree")).Nodes);
        }

        [Fact]
        public void StartTakesTheLanguageOfTheDatabasesMessagesAndGoesOnPastAnUnknownOne()
        {
            // This test creates its own database and sets db directly, so Dispose drops it.
            AdminExecute("CREATE DATABASE " + database);
            db = new DatabaseWrapper();
            db.Open("DSN=Lanlara;Database=" + database + ";");
            // A messages file for language "eo" holding one translated entry, stored in the
            // database where Start looks for it under database storage.
            db.SaveFile("MessagesEo.xml", System.Text.Encoding.UTF8.GetBytes("<Messages><Esperanto language=\"eo\"><Save>Konservi</Save></Esperanto></Messages>"), false);
            // Database storage, with the recent DSN pointing at this test's database and the
            // language set to eo.
            File.WriteAllText(Settings.SettingsPath, "<Settings><Storage>Database</Storage><RecentDSN>DSN=Lanlara;Database=" + database + ";</RecentDSN><Language>eo</Language></Settings>");
            try
            {
                Program.Start();
                Assert.Equal("eo", Messages.Language);
                // Second start: file storage and a language with no messages file. Start must
                // still return an application, and messages keep their English text, as the filter
                // string shows.
                File.WriteAllText(Settings.SettingsPath, "<Settings><Storage>File</Storage><Language>de</Language></Settings>");
                Assert.NotNull(Program.Start());
                Assert.Equal("XML files (*.xml)|*.xml", Messages.Get("XmlFilter"));
            }
            finally
            {
                // Messages.Language is static, so it is set back to English for the tests that
                // follow.
                Messages.Language = "en";
            }
        }

        /// <summary>
        /// The DLLs of the receipt template and wizard plug-ins beside ConfigManager.exe (copied from the tests' folder,
        /// where the project references put them); the sample's terminals name the template plug-in in Lanlara:Plugin.
        /// </summary>
        [Fact]
        public void PluginBesideTheExeIsLoadedAddsItsMenuItemAndIsUnloadedOnExit()
        {
            // The project references put the executable and plug-in DLLs in the test assembly's
            // folder. They are copied to a fresh temporary folder so that only these plug-ins are
            // loaded.
            string bin = Path.GetDirectoryName(typeof(ConfigManagerTests).Assembly.Location);
            string folder = Path.Combine(Path.GetTempPath(), "lanlara_texe_" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(folder);
            try
            {
                foreach (string file in new[] { "ConfigManager.exe", "Lanlara.TemplateUnipos.dll", "Lanlara.WizardPlugin.dll" })
                    File.Copy(Path.Combine(bin, file), Path.Combine(folder, file));
                Lanlara.ConfigMaster.Automation.Application application = Program.Start();
                // The plug-ins must be loaded, and DocumentClosed subscribed, before the document
                // is created and the window closed.
                application.LoadPlugins(folder);
                bool closed = false;
                application.DocumentClosed += d => closed = true;

                Document doc = application.Document;
                XmlDocumentCM xml = new XmlDocumentCM();
                xml.Load(Path.Combine(DataFolder, "Sample.xml"));
                // The schema from the ConfigManager folder next to the sample, read past the
                // signature check. Going by the summary, its terminals name the template plug-in.
                doc.Create(xml, XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(Path.Combine(DataFolder, "..", "ConfigManager", "Plugin.xsd")));
                Window window = application.Window;
                using (Form form = (Form)window.MainWindowInstance)
                {
                    form.Show();
                    window.Refresh();
                    XmlTree.XmlTree tree = (XmlTree.XmlTree)window.GetControl("tree");
                    // Selecting T1 lets the template plug-in add its menu item, placed just before
                    // the help menu.
                    tree.SelectedNode = Find(tree.Nodes, "T1");
                    Assert.Equal("MenuItemTemplatePlugin", window.MainMenu.Items[window.MainMenu.Items.Count - 2].Name);

                    // The window's own Exit closes the document for the plug-ins and unloads them: the
                    // wizard plug-in writes its settings.
                    Click(window, "menuExit");
                    Assert.True(form.IsDisposed);
                    Assert.True(closed);
                    // The wizard plug-in's settings node exists only after the plug-ins were
                    // unloaded on exit.
                    Assert.NotNull(Settings.GetPlugInSettings("Lanlara.WizardPlugin").Node);
                }
            }
            finally
            {
                // Recursive delete removes the copied executable and DLLs, and runs even when an
                // assertion fails.
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// A new Application on the connection, its window shown.
        /// </summary>
        private static Lanlara.ConfigMaster.Automation.Application Shown(DatabaseWrapper connection)
        {
            // The caller owns the shown form and disposes it at the end of its test.
            Lanlara.ConfigMaster.Automation.Application application = new Lanlara.ConfigMaster.Automation.Application(null, connection);
            ((Form)application.Window.MainWindowInstance).Show();
            return application;
        }

        /// <summary>
        /// The sample opened in the window of a new Application (file storage), its tree filled.
        /// </summary>
        private static Lanlara.ConfigMaster.Automation.Application SampleInWindow()
        {
            // A null connection means file storage. The schema is read past the signature check,
            // and Refresh fills the tree from the new document.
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
            // With identities true, each record's identity is the text of its first child element,
            // such as T1 for a terminal.
            return SampleDatabase(identities, SampleText("Sample.xsd"), SampleText("Sample.xml"));
        }

        /// <summary>
        /// The test's database with the given schema and records in it, as SampleDatabase stores the sample.
        /// </summary>
        private DatabaseWrapper SampleDatabase(bool identities, string schemaText, string xmlText)
        {
            // CREATE DATABASE fails if the name is already taken, so each test may call this at
            // most once.
            AdminExecute("CREATE DATABASE " + database);
            db = new DatabaseWrapper();
            db.Open("DSN=Lanlara;Database=" + database + ";");
            StoreSchemaAsImported(db, schemaText);
            XmlDocumentCM xml = new XmlDocumentCM();
            xml.LoadXml(xmlText);
            // Each child of the sample's root is a dictionary, such as Terminals or Groups, and
            // gets its own table. Each of its children is one record, saved with the anchor the
            // record carries.
            foreach (XmlNodeCM dictionary in xml.DocumentElement.ChildNodes)
            {
                db.CreateDictionary(dictionary.Name);
                foreach (XmlNodeCM record in dictionary.ChildNodes)
                    db.SaveNode(new ConfigDBRecord { Id = XmlWithSchemaDocument.GetRecordAnchor(record), tableName = dictionary.Name, identity = identities ? record.FirstChild.InnerText : null, xml = record.OuterXml });
            }
            return db;
        }

        /// <summary>
        /// The text of a sample file with each pair of strings given (the old, the new) replaced.
        /// </summary>
        private static string SampleText(string file, params string[] replacements)
        {
            // Each pair replaces every occurrence of the old text. Assert.Contains fails the test
            // when the old text is missing, so a changed sample cannot leave the text silently
            // unchanged. An odd count of strings reads past the array's end.
            string text = File.ReadAllText(Path.Combine(DataFolder, file));
            for (int i = 0; i < replacements.Length; i += 2)
            {
                Assert.Contains(replacements[i], text);
                text = text.Replace(replacements[i], replacements[i + 1]);
            }
            return text;
        }

        /// <summary>
        /// The records opened with the schema (read past the signature check) in a document of files.
        /// </summary>
        private static XmlWithSchemaDocument FileDocument(string schemaText, string xmlText)
        {
            // LoadSchemaWithoutValidateCRC takes a path, so the schema text is written to a
            // temporary file that is deleted once the document is created.
            string schemaFile = Path.GetTempFileName();
            File.WriteAllText(schemaFile, schemaText);
            XmlDocumentCM xml = new XmlDocumentCM();
            xml.LoadXml(xmlText);
            // Neither a database nor a connection: the document is built from the records in
            // memory only.
            XmlWithSchemaDocument doc = new XmlWithSchemaDocument(false, false, null, null);
            doc.Create(xml, XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(schemaFile));
            File.Delete(schemaFile);
            return doc;
        }

        /// <summary>
        /// The schema and records stored in the test's database, and a document of it with the given
        /// dictionaries loaded.
        /// </summary>
        private XmlWithSchemaDocument DatabaseDocument(string schemaText, string xmlText, params string[] dictionaries)
        {
            // Fills the database and sets db, so Dispose drops it.
            SampleDatabase(true, schemaText, xmlText);
            // Static flag for database mode. Dispose clears it again after the test.
            XmlWithSchemaDocument.isDataBase = true;
            XmlWithSchemaDocument doc = new XmlWithSchemaDocument(XmlWithSchemaDocument.LoadSchemaFromDB(db), false, false, null, db);
            // Only the dictionaries named here are loaded, in the given order, so records of
            // others are absent from the document.
            foreach (string dictionary in dictionaries)
                doc.LoadDictionary(doc.GetNode(dictionary));
            return doc;
        }

        private static XmlNodeCM Terminal(XmlWithSchemaDocument doc, string name)
        {
            // Finds a terminal record by its identity, which is its name in the sample.
            return doc.FindNodeByIdentity(doc.GetNode("Terminals"), name);
        }

        /// <summary>
        /// The schema stored in the database as an import stores a signed one: its text and its prepared
        /// form, which OpenFromDatabase reads.
        /// </summary>
        internal static void StoreSchemaAsImported(DatabaseWrapper db, string schemaText)
        {
            // Two schema records: the text under the empty anchor and the prepared form under
            // anchor "1". The prepared form is made from a separate parse, so the stored text
            // stays as given.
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
            // Forms that already got an answer, so each dialog is answered once even if it stays
            // open across several ticks.
            HashSet<Form> answered = new HashSet<Form>();
            int next = 0;
            // A Windows Forms timer ticks on the UI thread. It keeps ticking inside the modal loop
            // of a dialog the clicked menu shows, which is how that dialog gets answered before
            // Click returns. Disposing the timer stops it.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // OpenForms is copied first because answering a dialog can close a form, and
                // closing changes the collection while it is being enumerated.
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
                // Every label's text is collected before a button is pressed, since pressing can
                // close the form and its controls.
                foreach (Control control in All(form))
                    if (control is Label)
                        messages.Add(control.Text);
                // Presses only the first matching button in the order All visits. If none matches,
                // the dialog stays open.
                foreach (Control control in All(form))
                    if (control is Button && control.Text == button)
                    {
                        ((Button)control).PerformClick();
                        return;
                    }
            };
        }

        /// <summary>
        /// Yields every descendant in preorder: each child, then that child's own descendants,
        /// before the next sibling.
        /// </summary>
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
            // Opens the context menu at the tree's top-left corner, as a user would, then presses
            // the item whose Name matches and closes the menu.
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
            // Sets the value through the document, so the change goes onto the undo history that
            // menuUndo reads.
            application.Document.SetValue(port, "9090");

            Click(window, "menuUndo");
            // Undo brings back the sample's own value and selects the record that holds the
            // changed field.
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

            // The lower-case search text must still find T2, and the tree selection moves from T1
            // to it.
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
            // Appending ".xml" makes a new path beside the temporary file, so the file dialog is
            // given a name with the XML extension.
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
            // The Terminals dictionary node is selected, so the import adds to it.
            tree.SelectedNode = Find(tree.Nodes, "Terminals");

            // One terminal, T3, that references the existing group anchor 1001. With the sample's
            // two terminals the dictionary then holds three, and T3 appears in the tree.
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
            // Gives the document a file path, so menuSave writes there without asking for one.
            doc.XmlPath = Path.GetTempFileName();
            doc.SetValue(XmlWithSchemaDocument.GetNode(doc.FindNodeByIdentity(doc.GetNode("Terminals"), "T2"), "Port"), "9090");
            // The import of text that is not XML fails, and the save after it must still write the
            // document as it stood.
            Import(application.Window, "not XML");
            Click(application.Window, "menuSave");
            ((Form)application.Window.MainWindowInstance).Dispose();

            XmlDocumentCM xml = new XmlDocumentCM();
            xml.Load(doc.XmlPath);
            File.Delete(doc.XmlPath);
            // Reloads the saved file through the same document object.
            doc.Create(xml, XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(Path.Combine(DataFolder, "Sample.xsd")));
            XmlNodeCM group = XmlWithSchemaDocument.GetNode(doc.FindNodeByIdentity(doc.GetNode("Terminals"), "T1"), "Group");
            // T1's Group reference must still resolve, through its anchor, to the Shops record of
            // the Groups dictionary.
            Assert.Same(doc.FindNodeByIdentity(doc.GetNode("Groups"), "Shops"), XmlWithSchemaDocument.FindAnchor(doc.Xml.DocumentElement, XmlWithSchemaDocument.GetRecordAnchorRef(group)));
        }

        [Fact]
        public void BackupOfTheDatabaseMenuIsRestoredAfterAChange()
        {
            Lanlara.ConfigMaster.Automation.Application application = Shown(SampleDatabase(true));
            Window window = application.Window;
            Assert.True(application.OpenFromDatabase());
            // OwnerItem is the top menu that holds Backup; opening from the database must enable
            // it.
            Assert.True(MenuItem(window, "menuBackup").OwnerItem.Enabled);
            // The backup dialog's text box takes a description before it is accepted.
            using (AnswerDialogs(Type("before the change")))
                Click(window, "menuBackup");
            Document doc = application.Document;
            doc.SetValue(XmlWithSchemaDocument.GetNode(doc.FindNodeByIdentity(doc.GetNode("Terminals"), "T1"), "Port"), "9090");
            Click(window, "menuSave");

            // Setting DialogResult closes the modal restore dialog as if OK were pressed.
            using (AnswerDialogs(form => form.DialogResult = DialogResult.OK))
                Click(window, "menuRestore");
            // After the restore, the port the saved change set is back to the sample's value.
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
            // Records saved without identities, so T1 cannot be found by identity before the
            // update.
            Lanlara.ConfigMaster.Automation.Application application = Shown(SampleDatabase(false));
            Window window = application.Window;
            Assert.Empty(db.GetRecordsIdByIdentity("Terminals", "T1", true));
            // The update question is a message box, so it must be shown to be answered.
            MessagesGUI.HideWindow = false;
            List<string> messages = new List<string>();
            using (AnswerDialogs(Press("Yes", messages)))
                Click(window, "menuOpenDatabase");
            // Exactly one message is shown; the test expects its label text to be the key
            // NeedUpdateDatabase.
            Assert.Equal(new[] { "NeedUpdateDatabase" }, messages);
            // After the user agrees, filling the identities makes T1 findable by identity.
            Assert.Single(db.GetRecordsIdByIdentity("Terminals", "T1", true));
            ((Form)window.MainWindowInstance).Dispose();
        }

        [Fact]
        public void RecordLockedThroughOneConnectionIsRefusedToAnother()
        {
            // Two connections to the same database, each with its own user name, each behind its
            // own window with T1 selected.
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
            // The first window locks T1 through the first connection.
            ClickTreeMenu(windows[0], "menuLockRecord");

            MessagesGUI.HideWindow = false;
            List<string> messages = new List<string>();
            using (AnswerDialogs(Press("OK", messages)))
                ClickTreeMenu(windows[1], "menuLockRecord");
            // The second lock is refused with a message that begins with RecordLocked: and then
            // the first connection's user name.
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
            // Clones T1 four times, as T3 to T6, which with the sample's T1 and T2 makes six
            // terminals.
            for (int i = 3; i <= 6; i++)
                doc.AddNodeClone(doc.GetNode("Terminals"), doc.FindNodeByIdentity(doc.GetNode("Terminals"), "T1"), "Name", "T" + i);

            MessagesGUI.HideWindow = false;
            List<string> messages = new List<string>();
            using (AnswerDialogs(Press("OK", messages)))
                Click(application.Window, "menuSave");
            // The licence refusal surfaces as a single message box holding only the SaveError
            // text.
            Assert.Equal(new[] { Messages.Get("SaveError") }, messages);
            ((Form)application.Window.MainWindowInstance).Dispose();
        }

        [Fact]
        public void UnsignedSchemaIsNotSavedToTheDatabase()
        {
            AdminExecute("CREATE DATABASE " + database);
            db = new DatabaseWrapper();
            db.Open("DSN=Lanlara;Database=" + database + ";");
            // Saving the unsigned sample schema to the database is refused, and nothing is left
            // stored that LoadSchemaFromDB would find.
            Assert.False(XmlWithSchemaDocument.SaveSchemaToDB(Path.Combine(DataFolder, "Sample.xsd"), db));
            Assert.Null(XmlWithSchemaDocument.LoadSchemaFromDB(db));
        }

        /// <summary>
        /// The Group element exactly as it appears in Sample.xsd. Tests replace it with itself plus
        /// new elements, to add fields to a terminal right after it.
        /// </summary>
        private const string GroupField = "<xs:element name=\"Group\" Lanlara:AnchorRef=\"Groups/Group\" />";

        /// <summary>
        /// The wizard's multiple edit: a new record's enum field (no node) takes the schema default, and
        /// a choice field ticks only the whole items its text holds.
        /// </summary>
        [Fact]
        public void MultipleEditReportsTheDefaultOfANewEnumFieldAndOnlyTheWholeItemsOfAChoice()
        {
            // Adds to the terminal an enum Mode with default B and no node in the records, and a
            // drop-down choice Cards whose T1 text is GiftCard followed by a semicolon.
            XmlWithSchemaDocument doc = FileDocument(
                SampleText("Sample.xsd", GroupField, GroupField
                    + "<xs:element name=\"Mode\" default=\"B\"><xs:simpleType><xs:restriction base=\"xs:string\"><xs:enumeration value=\"A\" /><xs:enumeration value=\"B\" /><xs:enumeration value=\"C\" /></xs:restriction></xs:simpleType></xs:element>"
                    + "<xs:element name=\"Cards\" Lanlara:ChoiceDropDown=\"true\"><xs:simpleType><xs:restriction base=\"xs:string\"><xs:enumeration value=\"Card\" /><xs:enumeration value=\"GiftCard\" /></xs:restriction></xs:simpleType></xs:element>"),
                SampleText("Sample.xml", "<Group AnchorRef=\"1001\" />", "<Group AnchorRef=\"1001\" /><Cards>GiftCard;</Cards>"));
            XmlSchemaElement mode = XmlWithSchemaDocument.GetSchemaChildByName(doc.GetSchemaElement(Terminal(doc, "T1")), "Mode");
            XmlNodeCM cards = XmlWithSchemaDocument.GetNode(Terminal(doc, "T1"), "Cards");
            using (MultiNodesParametersSetControl panel = new MultiNodesParametersSetControl())
            {
                // No node is passed for Mode, so the reported value must come from the schema
                // default.
                panel.Add(doc, mode, null);
                panel.Add(doc, doc.GetSchemaElement(cards), cards);
                Assert.Equal("B", panel.NodeSchemasAndValues[mode]);
                // Card is part of GiftCard's text but is not a whole item, so only GiftCard is
                // ticked and the value stays as stored.
                Assert.Equal("GiftCard;", panel.NodesAndValues[cards].Second);
            }
        }

        /// <summary>
        /// The multiple edit of a reference shown by the records' optional titles: records without a
        /// title come first, and the record referenced is the one reported and shown.
        /// </summary>
        [Fact]
        public void MultipleEditReportsTheReferencedRecordUnderItsOwnTitle()
        {
            // Adds an optional Title to records, and makes Group a reference shown by the
            // referenced record's Title. A new group 1003 with a title is added, and T1 is pointed
            // at it.
            XmlWithSchemaDocument doc = FileDocument(
                SampleText("Sample.xsd", "<xs:element name=\"Name\" type=\"xs:string\" />", "<xs:element name=\"Name\" type=\"xs:string\" /><xs:element name=\"Title\" type=\"xs:string\" minOccurs=\"0\" />",
                    GroupField, "<xs:element name=\"Group\" Lanlara:AnchorRef=\"Configuration/Groups/Group\" Lanlara:ComboBoxSelection=\"Title\" />"),
                SampleText("Sample.xml", "</Groups>", "<Group Anchor=\"1003\"><Name>Bars</Name><Title>Bar</Title></Group></Groups>", "<Group AnchorRef=\"1001\" />", "<Group AnchorRef=\"1003\" />"));
            XmlNodeCM group = XmlWithSchemaDocument.GetNode(Terminal(doc, "T1"), "Group");
            using (MultiNodesParametersSetControl panel = new MultiNodesParametersSetControl())
            {
                panel.Add(doc, doc.GetSchemaElement(group), group);
                // The reference is reported by anchor, and the single parameter control shows the
                // referenced group's title rather than its name.
                Assert.Equal("1003", panel.NodesAndValues[group].Second);
                Assert.Equal("Bar", All(panel).OfType<MultiNodeParameterControl>().Single().ParameterText);
            }
        }

        /// <summary>
        /// The multiple edit of a date field reports the stored date in the schema's form.
        /// </summary>
        [Fact]
        public void MultipleEditReportsADateInTheSchemasForm()
        {
            // Adds an xs:date field Installed to the terminal and gives T1 a value in the schema's
            // form.
            XmlWithSchemaDocument doc = FileDocument(
                SampleText("Sample.xsd", GroupField, GroupField + "<xs:element name=\"Installed\" type=\"xs:date\" />"),
                SampleText("Sample.xml", "<Group AnchorRef=\"1001\" />", "<Group AnchorRef=\"1001\" /><Installed>2024-03-04</Installed>"));
            XmlNodeCM installed = XmlWithSchemaDocument.GetNode(Terminal(doc, "T1"), "Installed");
            using (MultiNodesParametersSetControl panel = new MultiNodesParametersSetControl())
            {
                panel.Add(doc, doc.GetSchemaElement(installed), installed);
                // The reported value must equal the stored text unchanged.
                Assert.Equal("2024-03-04", panel.NodesAndValues[installed].Second);
            }
        }

        /// <summary>
        /// The bit mask editor of a document with no schema path and no open database reads its
        /// definition file beside the program's assembly.
        /// </summary>
        [Fact]
        public void BitMaskEditorReadsItsDefinitionBesideTheAssemblyWhenNoSchemaPathIsKnown()
        {
            // A unique definition file name, so copying it beside the assembly cannot clash with
            // an existing file.
            string name = "Flags" + Guid.NewGuid().ToString("N") + ".xml";
            string definition = Path.Combine(Path.GetDirectoryName(typeof(BitMaskDialog).Assembly.Location), name);
            File.Copy(Path.Combine(DataFolder, "Flags.xml"), definition);
            try
            {
                XmlWithSchemaDocument doc = FileDocument(SampleText("Sample.xsd"), SampleText("Sample.xml"));
                // A connection object that was never opened, so the document has neither a schema
                // path nor an open database.
                doc.DBConnection = new DatabaseWrapper();
                XmlNodeCM flags = XmlWithSchemaDocument.GetNode(Terminal(doc, "T1"), "Flags");
                CustomDialogFactory factory = new CustomDialogFactory("BitMaskDialog", name, doc);
                using (Form dialog = (Form)factory.CreateDialog(flags, flags.InnerText))
                {
                    factory.InitDialog((CustomDialog)dialog, flags.InnerText, flags);
                    // The dialog's title comes from the definition file, which proves that file
                    // was found beside the assembly.
                    Assert.Equal("Terminal devices", dialog.Text);
                }
            }
            finally
            {
                File.Delete(definition);
            }
        }

        /// <summary>
        /// The ordered set editor of a collection whose references come in the reverse order of the
        /// dictionary's records, the first to a record that is not there: OK writes the references of
        /// the records in their own order.
        /// </summary>
        [Fact]
        public void OrderedSetEditorKeepsTheOrderOfTheReferencesPastAMissingRecord()
        {
            // Adds to the terminal an ordered set Shops of references to groups, and two more
            // groups, 1003 and 1004. T1's set refers first to anchor 1009, which no group carries,
            // and then to the groups from 1004 down to 1001.
            XmlWithSchemaDocument doc = DatabaseDocument(
                SampleText("Sample.xsd", GroupField, GroupField
                    + "<xs:element name=\"Shops\" minOccurs=\"0\" Lanlara:Editor=\"SelectOrderedSetDialog\" Lanlara:EditorParams=\"anchorref|false|true\"><xs:complexType><xs:sequence>"
                    + "<xs:element name=\"Shop\" minOccurs=\"0\" maxOccurs=\"unbounded\" Lanlara:AnchorRef=\"Groups/Group\" /></xs:sequence></xs:complexType></xs:element>"),
                SampleText("Sample.xml", "</Groups>", "<Group Anchor=\"1003\"><Name>Bars</Name></Group><Group Anchor=\"1004\"><Name>Pubs</Name></Group></Groups>",
                    "<Group AnchorRef=\"1001\" />", "<Group AnchorRef=\"1001\" /><Shops><Shop AnchorRef=\"1009\" /><Shop AnchorRef=\"1004\" /><Shop AnchorRef=\"1003\" /><Shop AnchorRef=\"1002\" /><Shop AnchorRef=\"1001\" /></Shops>"),
                "Groups", "Terminals");
            XmlNodeCM shops = XmlWithSchemaDocument.GetNode(Terminal(doc, "T1"), "Shops");
            CustomDialogFactory factory = new CustomDialogFactory("SelectOrderedSetDialog", "anchorref|false|true", doc);
            // The dialog's OK button is found by a recursive search, since it may sit inside a
            // container.
            using (AnswerDialogs(form => ((Button)form.Controls.Find("buttonOk", true)[0]).PerformClick()))
                factory.Edit(shops, shops.InnerText);
            // The reference to the missing record is dropped, and the remaining four keep the
            // order they had.
            Assert.Equal(new[] { "1004", "1003", "1002", "1001" }, shops.ChildNodes.Cast<XmlNodeCM>().Select(shop => XmlWithSchemaDocument.GetRecordAnchorRef(shop, true).ToString()));
        }

        [Fact]
        public void OrderedSetDialogsSelectedItemsAreTheOnesLastSetAmongAllItems()
        {
            using (SelectOrderedSetDialog dialog = new SelectOrderedSetDialog())
            {
                SelectOrderedSetDialog.SelectableItem a = new SelectOrderedSetDialog.SelectableItem { Text = "A" };
                SelectOrderedSetDialog.SelectableItem b = new SelectOrderedSetDialog.SelectableItem { Text = "B" };
                dialog.SetItems(new List<SelectOrderedSetDialog.SelectableItem> { a, b });
                dialog.SetSelectedItems(new List<SelectOrderedSetDialog.SelectableItem> { a });
                // The second selection replaces the first. The full item list is not changed by
                // selecting.
                dialog.SetSelectedItems(new List<SelectOrderedSetDialog.SelectableItem> { b });
                Assert.Equal(new[] { a, b }, dialog.AllItems);
                Assert.Equal(new[] { b }, dialog.SelectedItems);
            }
        }

        /// <summary>
        /// An optional reference to a dictionary that holds more records in the database than in the
        /// document (over a page of 200, added after the document was opened): its current record is
        /// the first of the page, and OK keeps it.
        /// </summary>
        [Fact]
        public void ReferencePagedFromTheDatabaseKeepsItsRecordFirstOnThePage()
        {
            // Makes Group optional by inserting minOccurs before the Lanlara attribute of the
            // Group field.
            XmlWithSchemaDocument doc = DatabaseDocument(SampleText("Sample.xsd", GroupField, GroupField.Replace(" Lanlara:", " minOccurs=\"0\" Lanlara:")), SampleText("Sample.xml"), "Groups", "Terminals");
            // Saves 199 groups, anchors 1003 to 1201, straight to the database after the document
            // was loaded. The database now holds more groups than the document and more than one
            // page.
            for (int anchor = 1003; anchor <= 1201; anchor++)
                db.SaveNode(new ConfigDBRecord { Id = CAnchor.CreateNew(anchor.ToString()), tableName = "Groups", identity = "G" + anchor, xml = "<Group Anchor=\"" + anchor + "\"><Name>G" + anchor + "</Name></Group>" });
            XmlNodeCM group = XmlWithSchemaDocument.GetNode(Terminal(doc, "T1"), "Group");
            using (DictionaryRefSingle dialog = new DictionaryRefSingle(doc, "Groups/Group", group))
            {
                // The dialog is shown and then accepted with OK, without any choice being made.
                dialog.Show();
                ((Button)dialog.Controls.Find("buttonOK", true)[0]).PerformClick();
            }
            // T1 still references 1001, the group it held before the dialog opened.
            Assert.Equal("1001", XmlWithSchemaDocument.GetRecordAnchorRef(XmlWithSchemaDocument.GetNode(Terminal(doc, "T1"), "Group"), true).ToString());
        }

        [Fact]
        public void FilterChoicesOfThePageNavigatorAreTheLastOnesAdded()
        {
            using (NodePageNavigator navigator = new NodePageNavigator { PromptAddition = "Name" })
            {
                // Two rounds of clear-and-add, so choices from the first round must not remain
                // beside those of the second.
                for (int round = 0; round < 2; round++)
                {
                    navigator.ClearFilterBy();
                    navigator.AddToFilterBy("Port");
                    navigator.AddToFilterBy("Group");
                }
                Nevron.UI.WinForm.Controls.NOptionButton button = (Nevron.UI.WinForm.Controls.NOptionButton)navigator.Controls.Find("filterByOptionButton", true)[0];
                // Expected choices: the PromptAddition field first, then the two added fields once
                // each, every one formatted as the FilterBy message followed by the quoted field
                // name.
                Assert.Equal(new[] { "Name", "Port", "Group" }.Select(field => string.Format("{0} '{1}'", Messages.Get("FilterBy"), field)), button.Commands.Select(command => command.Properties.Text));
            }
        }

        /// <summary>
        /// A group action over the terminals whose processing fails on one record: that record is not
        /// saved and the action reports the failure.
        /// </summary>
        [Fact]
        public void RecordsGroupActionSavesNoRecordWhoseProcessingFailed()
        {
            // Only Terminals is loaded. The action works on the database records of that
            // dictionary's schema element.
            XmlWithSchemaDocument doc = DatabaseDocument(SampleText("Sample.xsd"), SampleText("Sample.xml"), "Terminals");
            XmlSchemaElement terminals = XmlWithSchemaDocument.GetDictionaries(doc.Schema).Single(dictionary => dictionary.Name == "Terminals");
            // NeedSave writes each record that was processed without error. Errors are passed to a
            // handler that does nothing, so the failure shows only in Process's result.
            DictionaryRecordsGroupAction action = new DictionaryRecordsGroupAction(db, terminals) { NeedSave = true, LogErrorFunc = ex => { } };
            List<CAnchor> records = new List<CAnchor> { XmlWithSchemaDocument.GetRecordAnchor(Terminal(doc, "T1")), XmlWithSchemaDocument.GetRecordAnchor(Terminal(doc, "T2")) };
            Assert.False(action.Process(records, (node, schema, record) =>
            {
                // The port is changed before the throw, so a saved T1 would show the change.
                XmlWithSchemaDocument.GetNode(node, "Port").InnerText = "9090";
                if (XmlWithSchemaDocument.GetNode(node, "Name").InnerText == "T1")
                    throw new InvalidOperationException();
                return true;
            }));

            // A fresh document on the same connection checks what was stored: T1 keeps the
            // sample's port and T2 holds the new one.
            XmlWithSchemaDocument read = new XmlWithSchemaDocument(doc.Schema, false, false, null, db);
            read.LoadDictionary(read.GetNode("Terminals"));
            Assert.Equal("8080", XmlWithSchemaDocument.GetNode(Terminal(read, "T1"), "Port").InnerText);
            Assert.Equal("9090", XmlWithSchemaDocument.GetNode(Terminal(read, "T2"), "Port").InnerText);
        }

        [Fact]
        public void SingleSelectEditorOpensOnTheStoredValue()
        {
            // Parameters: a field name followed by pairs of values and texts. No document is
            // needed.
            CustomDialogFactory factory = new CustomDialogFactory("SingleSelectDialog", "Mode|a|A|b|B", null);
            using (AnswerDialogs(form => form.DialogResult = DialogResult.OK))
                Assert.Equal("B", factory.Edit(null, "B"));
        }

        /// <summary>
        /// The publishing form of a table whose column type has a pattern beside its enumerations, and of
        /// a multiple enumeration whose value has a name and a published code; of a date stored in the
        /// saving format, which the display format, its day and month the other way round, also reads;
        /// and of a table whose types carry no flags.
        /// </summary>
        [Fact]
        public void ConvertersPublishTheColumnsOfTheEnumerationsAndTheCodeOfAStoredValue()
        {
            // Inserts the new simple types before PortType. ColumnType has a pattern beside its
            // enumerations; KindType's A carries a display name and a published code, while B
            // carries neither.
            XmlWithSchemaDocument doc = FileDocument(
                SampleText("Sample.xsd", "<xs:simpleType name=\"PortType\">",
                    "<xs:simpleType name=\"RowType\" Lanlara:SaveAsHex=\"false\"><xs:restriction base=\"xs:string\"><xs:enumeration value=\"1\" /></xs:restriction></xs:simpleType>"
                    + "<xs:simpleType name=\"ColumnType\" Lanlara:SaveAsHex=\"false\"><xs:restriction base=\"xs:string\"><xs:pattern value=\"[0-9]\" /><xs:enumeration value=\"1\" /><xs:enumeration value=\"2\" /></xs:restriction></xs:simpleType>"
                    + "<xs:simpleType name=\"CodeType\"><xs:restriction base=\"xs:string\"><xs:enumeration value=\"1\" /></xs:restriction></xs:simpleType>"
                    + "<xs:simpleType name=\"KindType\"><xs:restriction base=\"xs:string\"><xs:enumeration value=\"A\" Lanlara:Name=\"Alpha\" Lanlara:PublishEnumValue=\"10\" /><xs:enumeration value=\"B\" /></xs:restriction></xs:simpleType>"
                    + "<xs:simpleType name=\"PortType\">"),
                SampleText("Sample.xml"));
            XmlSchemaElement port = doc.GetSchemaElement(XmlWithSchemaDocument.GetNode(Terminal(doc, "T1"), "Port"));
            // Each converter is created from a type name and its parameter text, then initialised
            // with T1's Port schema element as context.
            Func<string, string, CustomValueConverter> converter = (type, parameters) =>
            {
                CustomValueConverterFactory factory = new CustomValueConverterFactory(type, parameters, doc, null);
                CustomValueConverter created = factory.CreateConverter(null);
                factory.InitConverter(created, null, port);
                return created;
            };
            // A table with RowType rows and ColumnType columns, whose types are marked not to save
            // as hex. The expected publishing string is compared as concatenated fixed pieces.
            Assert.Equal("0002" + "0001" + "000101" + "000200", converter("TableRadioSelectConverter", "RowType|ColumnType").ConvertValueToPublishing("1#1^True#2^False#|"));
            // A gets its published code 10 while B, with no code, is published as itself, and the
            // semicolons between items are kept.
            Assert.Equal("10;B;", converter("MultipleEnumValueConverter", "enum|KindType").ConvertValueToPublishing("A;B;"));
            // Parameters give three formats. The expected output shows the input was read with the
            // second format, day before month, and written in the third.
            Assert.Equal("20240403", converter("DateTimeConverter", "MM.dd.yyyy|dd.MM.yyyy|yyyyMMdd").ConvertValueToPublishing("03.04.2024"));
            // A table whose row and column type, CodeType, has no SaveAsHex flag.
            Assert.Equal("0001" + "0001" + "000101", converter("TableRadioSelectConverter", "CodeType|CodeType").ConvertValueToPublishing("1#1^True#|"));
        }
    }
}
