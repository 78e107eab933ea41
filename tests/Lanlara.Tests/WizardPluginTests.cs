/*
 * Runs end-to-end checks of ConfigManager's wizard plug-in, multiple-edit dialog and references
 * dialog against a database created for each test and dropped afterwards. The constructor creates
 * the database, opens `db` on it and moves the user's settings file aside. `Dispose` unloads the
 * plug-ins, drops the database and puts the settings back. A test first calls
 * `SaveSampleToDatabase`, sometimes after setting `changeSchema` or `changeData`. It then calls
 * `StartConfigManager` with a security object from `LoggedInUser`, selects tree nodes, and clicks
 * a menu item or toolbar button inside an `Answering` scope whose timer works the modal dialogs
 * that the click opens. Results are checked in the open `Document` and, where saving matters, in a
 * fresh `XmlWithSchemaDocument` read back from the database.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using Lanlara.ConfigMaster;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
using Lanlara.Xml;
using Lanlara.XmlTree;
using Nevron.UI.WinForm.Controls;
using Xunit;
using Application = Lanlara.ConfigMaster.Automation.Application;

namespace Lanlara.Tests
{
    /// <summary>
    /// The wizard plug-in as ConfigManager loads it: Lanlara.WizardPlugin.dll beside ConfigManager.exe,
    /// loaded by the host's own loader into its main window, on the sample configuration kept in an empty
    /// database of its own (dropped afterwards). The schemas are read behind the signature check
    /// (XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC); the sample's Terminals name the plug-in and its
    /// wizard file, which lies in the database's file store. The dialogs are answered as a user would.
    /// </summary>
    public class WizardPluginTests : IDisposable
    {
        /// <summary>
        /// Two folders up from the test assembly's folder, then `Data`; `SaveSampleToDatabase`
        /// reads its `Sample` and `Wizard` subfolders.
        /// </summary>
        private static readonly string DataFolder = Path.Combine(Path.GetDirectoryName(typeof(WizardPluginTests).Assembly.Location), "..", "..", "Data");
        /// <summary>
        /// The `N` format has no hyphens, so the name is a plain identifier that the CREATE and
        /// DROP statements can use unquoted; twelve hex digits of a new GUID keep each test's
        /// database apart.
        /// </summary>
        private readonly string database = "lanlara_t022_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// Holds the edited schema, the copied program and the multiple-edit report; deleted with
        /// all its contents in `Dispose`.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "lanlara_t022_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// `GetTempFileName` creates an empty file; the constructor deletes it, so its existence
        /// afterwards shows whether a settings file was moved there.
        /// </summary>
        private readonly string savedSettings = Path.GetTempFileName();
        /// <summary>
        /// Connection to this test's own database, shared by the sample writer, the program and the
        /// read-back documents.
        /// </summary>
        private readonly DatabaseWrapper db;
        /// <summary>
        /// Set by `SaveSampleToDatabase`; `StartConfigManager` and every read-back document depend
        /// on it, so the sample must be saved first.
        /// </summary>
        private XmlSchema schema;
        /// <summary>
        /// Stays null until `StartConfigManager` runs, which `Dispose` checks before unloading
        /// plug-ins.
        /// </summary>
        private Application application;
        /// <summary>
        /// The main window's tree, fetched by `StartConfigManager`; `NodeOf` searches it.
        /// </summary>
        private XmlTree.XmlTree tree;
        /// <summary>
        /// Changes to the sample's schema and records, made to their text before SaveSampleToDatabase reads them.
        /// </summary>
        private Func<string, string> changeSchema = text => text, changeData = text => text;

        /// <summary>
        /// The order matters: the database must exist before `db` opens a connection naming it.
        /// </summary>
        public WizardPluginTests()
        {
            // `File.Move` throws when the target already exists, so the empty temp file is removed
            // before the settings can be moved onto its path.
            File.Delete(savedSettings);
            if (File.Exists(Settings.SettingsPath))
                File.Move(Settings.SettingsPath, savedSettings);
            Directory.CreateDirectory(folder);
            // Runs through a connection with no `Database` in its string, because the new database
            // cannot be the one the connection is opened on.
            AdminExecute("CREATE DATABASE " + database);
            db = new DatabaseWrapper();
            db.Open("DSN=Lanlara;Database=" + database + ";");
            // A static flag, so it holds for the whole process until `Dispose` sets it back.
            XmlWithSchemaDocument.isDataBase = true;
        }

        /// <summary>
        /// Plug-ins and the window go first, then the static flag and the connection, and only then
        /// is the database dropped.
        /// </summary>
        public void Dispose()
        {
            if (application != null)
            {
                // Unloaded before the window is disposed and before the database is dropped, while
                // the program's state is still whole.
                application.UnloadPlugins();
                ((Form)application.Window.MainWindowInstance).Dispose();
            }
            XmlWithSchemaDocument.isDataBase = false;
            db.Close();
            // `WITH (FORCE)` lets the drop go ahead even when other sessions are still connected
            // to the database; `IF EXISTS` keeps this from failing when creation did not get that
            // far.
            AdminExecute("DROP DATABASE IF EXISTS " + database + " WITH (FORCE)");
            // Removes whatever settings file the test run left; `File.Delete` does not throw for a
            // missing file. The saved one is then moved back only if one was moved aside.
            File.Delete(Settings.SettingsPath);
            if (File.Exists(savedSettings))
                File.Move(savedSettings, Settings.SettingsPath);
            // The `true` argument deletes recursively, so the program copy and the report go as
            // well.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Opens a fresh connection through the `Lanlara` DSN for each statement, used only for
        /// creating and dropping the test database.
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
        /// The sample configuration, its Terminals naming the plug-in and its wizard file, saved to the
        /// database with the extra terminals given; the wizard file goes to the database's file store.
        /// </summary>
        private void SaveSampleToDatabase(params string[] extraTerminals)
        {
            // The schema is edited as XML rather than as text, so the attributes land on the
            // `Terminals` element wherever it sits in the file.
            XmlDocument xsd = new XmlDocument();
            // `changeSchema` runs on the raw text before parsing; by default it returns the text
            // unchanged.
            xsd.LoadXml(changeSchema(File.ReadAllText(Path.Combine(DataFolder, "Sample", "Sample.xsd"))));
            XmlNamespaceManager ns = new XmlNamespaceManager(xsd.NameTable);
            // XPath needs a prefix bound to the XML Schema namespace to match `xs:element`,
            // whatever prefix the file itself uses.
            ns.AddNamespace("xs", "http://www.w3.org/2001/XMLSchema");
            XmlElement terminals = (XmlElement)xsd.SelectSingleNode("//xs:element[@name='Terminals']", ns);
            // Both attributes are put in the `urn:lanlara:sample` namespace. `PluginParameters` is
            // the plug-in name and the wizard file name joined by a comma; the same file name is
            // used for the file stored at the end of this method.
            terminals.SetAttribute("Plugin", "urn:lanlara:sample", "Lanlara.WizardPlugin");
            terminals.SetAttribute("PluginParameters", "urn:lanlara:sample", "Lanlara.WizardPlugin,TerminalWizard.xml");
            string schemaFile = Path.Combine(folder, "Sample.xsd");
            // Written to the test folder because `LoadSchemaWithoutValidateCRC` takes a path, and
            // `StartConfigManager` later points the program's document at this same file.
            xsd.Save(schemaFile);
            schema = XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(schemaFile);

            XmlDocument data = new XmlDocument();
            data.LoadXml(changeData(File.ReadAllText(Path.Combine(DataFolder, "Sample", "Sample.xml"))));
            // T2 is the template for every extra terminal; `CloneNode(true)` copies all its child
            // elements.
            XmlNode terminal = data.SelectSingleNode("//Terminal[Name='T2']");
            for (int i = 0; i < extraTerminals.Length; i++)
            {
                XmlElement copy = (XmlElement)terminal.CloneNode(true);
                // Anchors count up from 2003, so extra terminals `T3`, `T4`, `T5` get 2003, 2004
                // and 2005; each copy gets port 8080, which
                // `MultipleEditSetsPortOnThreeChosenTerminals` checks T3 keeps.
                copy.SetAttribute("Anchor", (2003 + i).ToString());
                copy["Name"].InnerText = extraTerminals[i];
                copy["Port"].InnerText = "8080";
                // Appended after the existing terminals in the same parent, in the order given.
                terminal.ParentNode.AppendChild(copy);
            }
            // Given `db`, so that its `SaveToDB` writes into the test database.
            XmlWithSchemaDocument sample = new XmlWithSchemaDocument(false, false, null, db);
            XmlDocumentCM xml = new XmlDocumentCM();
            xml.LoadXml(data.OuterXml);
            sample.SchemaPath = schemaFile;
            // Builds the document from the edited records under the schema that was just loaded.
            sample.Create(xml, schema);
            // Every record is written, as changed ones are.
            foreach (string dictionary in XmlWithSchemaDocument.GetDictionaries(schema).Select(d => d.Name))
                foreach (XmlNodeCM record in sample.GetNode(dictionary).ChildNodes)
                    sample.AddToChangedNodes(XmlWithSchemaDocument.GetRecordAnchor(record));
            // The save must report `OK`; otherwise the test fails here, before the program starts.
            Assert.Equal(XmlWithSchemaDocument.SaveErrorEnum.OK, sample.SaveToDB(true, null, true, true).Error);
            // Stored under `TerminalWizard.xml`, the name that `PluginParameters` gives the
            // plug-in.
            db.SaveFile("TerminalWizard.xml", File.ReadAllBytes(Path.Combine(DataFolder, "Wizard", "TerminalWizard.xml")), false);
        }

        /// <summary>
        /// A user of a group of its own, logged in; the security schema is read behind the signature check
        /// and handed to the security object where its Load puts it.
        /// </summary>
        private static ConfigManagerSecurity LoggedInUser(bool canCallPlugins)
        {
            // `LoadSchemaWithoutValidateCRC` takes a path, so the embedded schema is copied to a
            // temp file, which the `finally` block removes even when loading throws.
            string path = Path.GetTempFileName();
            XmlSchema securitySchema;
            try
            {
                using (Stream resource = ResourceLibrary.ResourceLibrary.GetResource("Lanlara.ResourceLibrary.Schemas.ConfigManagerSecurity.xsd"))
                using (FileStream file = File.Create(path))
                    resource.CopyTo(file);
                securitySchema = XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(path);
            }
            finally
            {
                File.Delete(path);
            }
            // The security object's document is supplied below through reflection.
            ConfigManagerSecurity security = new ConfigManagerSecurity(null);
            XmlWithSchemaDocument doc = new XmlWithSchemaDocument(securitySchema, false, false, security, null) { ExpandAnchorRefs = false };
            // Reflection reaches the private `doc` field and the private `LoadHelper` method. If
            // either is renamed, `GetField` or `GetMethod` returns null and the call on it throws
            // `NullReferenceException`.
            typeof(ConfigManagerSecurity).GetField("doc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(security, doc);
            typeof(ConfigManagerSecurity).GetMethod("LoadHelper", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(security, null);

            // A single group with a single user. `CanCallPlugins` on that group decides whether
            // the multiple-edit dialog may open.
            ConfigManagerUserGroup group = security.AddGroup("Operators");
            group.CanCallPlugins = canCallPlugins;
            security.SetGroupForUser(security.AddUser("ivan"), group);
            // The login must succeed with null for the remaining arguments, or every test using
            // this user stops here.
            Assert.True(security.LoginAs("ivan", null, null));
            return security;
        }

        /// <summary>
        /// ConfigManager with the configuration of the database open in its main window (as its
        /// OpenFromDatabase does, the schema read behind the check), the user logged in, and the plug-in
        /// loaded by its loader from the DLL beside the program.
        /// </summary>
        private void StartConfigManager(ConfigManagerSecurity security)
        {
            // The program object works on the same connection that the sample was saved through.
            application = new Application(security, db);
            Document doc = application.Document;
            XmlDocumentCM xml = new XmlDocumentCM();
            // The root holds no records; every dictionary is filled from the database by the loop
            // below.
            xml.LoadXml("<Configuration schemaName=\"Sample\" />");
            doc.Create(xml, schema);
            // The same schema file that `SaveSampleToDatabase` wrote.
            doc.SchemaPath = Path.Combine(folder, "Sample.xsd");
            foreach (XmlSchemaElement dictionary in XmlWithSchemaDocument.GetDictionaries(schema))
                doc.LoadDictionary(doc.GetNode(dictionary.Name));

            string bin = Path.GetDirectoryName(typeof(WizardPluginTests).Assembly.Location);
            string program = Path.Combine(folder, "program");
            Directory.CreateDirectory(program);
            // Only the program and the plug-in DLL are copied, so `LoadPlugins` sees exactly one
            // plug-in beside the program.
            foreach (string file in new[] { "ConfigManager.exe", "Lanlara.WizardPlugin.dll" })
                File.Copy(Path.Combine(bin, file), Path.Combine(program, file));
            application.LoadPlugins(program);

            ((Form)application.Window.MainWindowInstance).Show();
            application.Window.Refresh();
            // Looked up by the tree's own name; the cast throws if that control is not an
            // `XmlTree`.
            tree = (XmlTree.XmlTree)application.Window.GetControl(XmlTree.XmlTree.TreeName);
        }

        /// <summary>
        /// Searches the whole tree; returns the first node with the given text, or null.
        /// </summary>
        private XmlTreeNode NodeOf(string text)
        {
            return Find(tree.Nodes, text);
        }

        /// <summary>
        /// Depth-first and in order: a node is compared, then expanded and searched before its next
        /// sibling. Nodes that are passed stay expanded, and the first match wins when texts
        /// repeat.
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

        /// <summary>
        /// Looks a terminal up by identity in the `Terminals` dictionary of the given document. The
        /// T9 test relies on an absent record giving null.
        /// </summary>
        private static XmlNodeCM Record(XmlWithSchemaDocument doc, string identity)
        {
            return doc.FindNodeByIdentity(doc.GetNode("Terminals"), identity);
        }

        /// <summary>
        /// Yields every descendant of type `T` in pre-order, lazily; the parent itself is never
        /// yielded.
        /// </summary>
        private static IEnumerable<T> Controls<T>(Control parent) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T match)
                    yield return match;
                foreach (T inner in Controls<T>(c))
                    yield return inner;
            }
        }

        /// <summary>
        /// Answers the forms the program shows, each once, as they come up: the answer is called with
        /// each new visible form and returns whether it handled it. A failing answer, or a form left
        /// unanswered for half a minute, closes the program's dialogs, so that the test ends; the failure
        /// is thrown when the answering ends.
        /// </summary>
        private sealed class Answering : IDisposable
        {
            /// <summary>
            /// Forms already handed to the answer, or being answered; a form is only offered again
            /// after the answer returns false for it.
            /// </summary>
            private readonly HashSet<Form> seen = new HashSet<Form>();
            /// <summary>
            /// `System.Windows.Forms.Timer` ticks on the UI thread's message loop. A modal dialog
            /// runs its own message loop, so ticks go on while the click inside the `using` block
            /// waits in `ShowDialog`.
            /// </summary>
            private readonly Timer timer = new Timer { Interval = 100 };
            /// <summary>
            /// One deadline for the whole scope, not for each form: every click made inside one
            /// `Answering` shares these thirty seconds.
            /// </summary>
            private readonly DateTime until = DateTime.Now.AddSeconds(30);
            /// <summary>
            /// Set by an answer that throws; once set, each tick only closes dialogs.
            /// </summary>
            private Exception failure;

            public Answering(Func<Form, bool> answer)
            {
                timer.Tick += (sender, e) =>
                {
                    // Only visible modal forms count, so the main window is never offered to the
                    // answer or closed.
                    Form[] dialogs = System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToArray();
                    if (failure != null || DateTime.Now > until)
                    {
                        // Closed in reverse of `OpenForms` order, so a dialog opened from another
                        // is closed before the one under it, letting each `ShowDialog` return in
                        // turn.
                        foreach (Form dialog in dialogs.AsEnumerable().Reverse())
                            dialog.Close();
                        return;
                    }
                    foreach (Form form in dialogs)
                    {
                        // The form counts as seen while it is answered. The answer runs from the
                        // message loop, not inside this tick, so that the timer goes on while a
                        // dialog the answer opens is shown.
                        if (seen.Add(form))
                        {
                            // Posted with `BeginInvoke` so that the answer runs outside the tick
                            // handler.
                            form.BeginInvoke((MethodInvoker)(() =>
                            {
                                try
                                {
                                    // A false return frees the form for the next tick, 100 ms
                                    // later. A form that is never handled is offered again until
                                    // the deadline and then closed.
                                    if (!answer(form))
                                        seen.Remove(form);
                                }
                                catch (Exception ex)
                                {
                                    // Caught here so the exception does not escape into the
                                    // message loop; it is rethrown from `Dispose`.
                                    failure = ex;
                                }
                            }));
                        }
                    }
                };
                timer.Start();
            }

            /// <summary>
            /// Runs when the `using` block ends, that is, after the click has returned.
            /// </summary>
            public void Dispose()
            {
                timer.Dispose();
                // The answer's exception becomes the inner exception, so the test fails with its
                // cause. Running out of time throws nothing here; the test's own asserts report
                // it.
                if (failure != null)
                    throw new Exception("Answering a dialog failed", failure);
            }
        }

        /// <summary>
        /// The message of a message box the program shows, and the box answered with the given button.
        /// </summary>
        private static string AnswerMessage(Form form, string button)
        {
            // The labels are read before the click, because the click closes the box; several
            // labels are joined by newlines.
            string text = string.Join("\n", Controls<Label>(form).Select(l => l.Text));
            // Matches the button by its exact caption; `First` throws `InvalidOperationException`
            // if no such button exists, which makes the answer fail.
            Controls<Button>(form).First(b => b.Text == button).PerformClick();
            return text;
        }

        private static void Click(Form form, string buttonName)
        {
            // Matches by control `Name`, not by caption, so this does not depend on the language
            // of the captions.
            Controls<Button>(form).First(b => b.Name == buttonName).PerformClick();
        }

        /// <summary>
        /// Fills the wizard in as a user would, with name T3, port 8090 and group Cafes. It then
        /// checks the new record first in the open document and again in the database after saving.
        /// </summary>
        [Fact]
        public void WizardCreatesTerminalWithReferenceToGroupInDocumentAndDatabase()
        {
            SaveSampleToDatabase();
            StartConfigManager(LoggedInUser(false));
            tree.SelectedNode = NodeOf("Terminals");

            bool finished = false;
            using (new Answering(form =>
            {
                // Only the wizard is answered; any other form is left for the timeout.
                if (form.GetType().Name != "WizardForm")
                    return false;
                // The parameter controls come in the form's control order; the first takes the
                // name and the second the port.
                Control[] parameters = Controls<UserControl>(form).Where(c => c.GetType().Name == "WizardParameterControl").ToArray();
                Controls<NTextBox>(parameters[0]).First().Text = "T3";
                Controls<NTextBox>(parameters[1]).First().Text = "8090";
                Click(form, "forwardButton");
                // Only the visible references box is taken, that is, the one on the step now
                // shown.
                NComboBox groups = Controls<NComboBox>(form).First(c => c.Name == "referencesComboBox" && c.Visible);
                // Selects by the item's text rather than a fixed index, so the order of the groups
                // does not matter.
                groups.SelectedIndex = Enumerable.Range(0, groups.Items.Count).First(i => groups.Items[i].Text == "Cafes");
                Click(form, "forwardButton");
                // Read after the second Forward, which is expected to finish the wizard with `OK`.
                finished = form.DialogResult == DialogResult.OK;
                return true;
            }))
            {
                ((ToolStripMenuItem)application.Window.MainMenu.Items["WizardItem"]).PerformClick();
            }

            Assert.True(finished);
            Document doc = application.Document;
            // The anchor of Cafes, which the new terminal's `Group` reference must equal.
            CAnchor cafes = XmlWithSchemaDocument.GetRecordAnchor(doc.FindNodeByIdentity(doc.GetNode("Groups"), "Cafes"));
            XmlNodeCM t3 = Record(doc, "T3");
            Assert.Equal("8090", XmlWithSchemaDocument.GetNode(t3, "Port").InnerText);
            Assert.Equal(cafes, XmlWithSchemaDocument.GetRecordAnchorRef(XmlWithSchemaDocument.GetNode(t3, "Group"), true));
            // The wizard's record is in the document only, so the document must be marked changed.
            Assert.True(doc.Modified);

            // After saving, a separate document reads `Groups` and `Terminals` back from the
            // database to check the stored record.
            application.Save();
            XmlWithSchemaDocument read = new XmlWithSchemaDocument(schema, false, false, null, db);
            read.LoadDictionary(read.GetNode("Groups"));
            read.LoadDictionary(read.GetNode("Terminals"));
            XmlNodeCM saved = Record(read, "T3");
            Assert.Equal("8090", XmlWithSchemaDocument.GetNode(saved, "Port").InnerText);
            Assert.Equal(cafes, XmlWithSchemaDocument.GetRecordAnchorRef(XmlWithSchemaDocument.GetNode(saved, "Group"), true));
        }

        /// <summary>
        /// Giving the new terminal T2's name brings up an identity error and keeps the wizard on
        /// its first step; Cancel then leaves the terminals and the modified flag as they were.
        /// </summary>
        [Fact]
        public void WizardRefusesTheNameOfAnotherTerminalAndCancelTakesTheNewTerminalAway()
        {
            SaveSampleToDatabase();
            StartConfigManager(LoggedInUser(false));
            tree.SelectedNode = NodeOf("Terminals");
            Document doc = application.Document;
            // The document must start unchanged, so the later false shows that Cancel undid the
            // wizard's change.
            Assert.False(doc.Modified);

            List<string> messages = new List<string>();
            bool stayed = false;
            using (new Answering(form =>
            {
                if (form.GetType().Name != "WizardForm")
                {
                    // Each message box is recorded and closed with OK.
                    messages.Add(AnswerMessage(form, "OK"));
                    return true;
                }
                // The sample has two terminals, so three here shows that the new record is already
                // in the document while the wizard is open.
                Assert.Equal(3, doc.GetNode("Terminals").ChildNodes.Count);
                Control[] parameters = Controls<UserControl>(form).Where(c => c.GetType().Name == "WizardParameterControl").ToArray();
                Controls<NTextBox>(parameters[0]).First().Text = "T2";
                Controls<NTextBox>(parameters[1]).First().Text = "8090";
                Click(form, "forwardButton");
                // Tab index 0 means Forward did not move past the first step.
                stayed = Controls<NTabControl>(form).First().SelectedIndex == 0;
                Click(form, "cancelButton");
                return true;
            }))
            {
                ((ToolStripMenuItem)application.Window.MainMenu.Items["WizardItem"]).PerformClick();
            }

            Assert.True(stayed);
            // Exactly one message, the identity error formatted with the field name `Name`.
            Assert.Equal(new[] { string.Format(Messages.Get("IdentityViolationError"), "Name") }, messages);
            // Back to the sample's two terminals: Cancel removed the record the wizard had added.
            Assert.Equal(2, doc.GetNode("Terminals").ChildNodes.Count);
            Assert.False(doc.Modified);
        }

        /// <summary>
        /// The wizard called on the terminals, then on the groups, whose schema names no wizard file: the
        /// second call is not given the terminals' file, and tells that no file is found.
        /// </summary>
        [Fact]
        public void WizardCalledOnGroupsAfterTerminalsDoesNotOpenTheTerminalWizard()
        {
            SaveSampleToDatabase();
            StartConfigManager(LoggedInUser(false));

            List<string> shown = new List<string>();
            using (new Answering(form =>
            {
                if (form.GetType().Name != "WizardForm")
                {
                    shown.Add(AnswerMessage(form, "OK"));
                    return true;
                }
                shown.Add(form.Text);
                Click(form, "cancelButton");
                return true;
            }))
            {
                // Both calls run inside one `Answering`, so they share its thirty seconds.
                foreach (string node in new[] { "Terminals", "Groups" })
                {
                    tree.SelectedNode = NodeOf(node);
                    ((ToolStripMenuItem)application.Window.MainMenu.Items["WizardItem"]).PerformClick();
                }
            }

            // First the wizard's caption, then the file-not-found message formatted with an empty
            // file name.
            Assert.Equal(new[] { "New terminal", string.Format(Messages.Get("FileNotFoundEx"), "") }, shown);
        }

        /// <summary>
        /// A wizard that shows the terminal's group on two steps: the second step shows the group that the
        /// first one set.
        /// </summary>
        [Fact]
        public void WizardShowsTheGroupSetOnAnEarlierStep()
        {
            SaveSampleToDatabase();
            // A step whose only parameter is the terminal's `Group`, used twice so the second step
            // must show the value left by the first.
            string step = "<step><mainElement>Terminals/Terminal</mainElement><parameter left=\"10\" top=\"10\">Group</parameter></step>";
            // Saved after `SaveSampleToDatabase`, under the same file name, so the plug-in reads
            // this two-step wizard instead of the sample's.
            db.SaveFile("TerminalWizard.xml", System.Text.Encoding.UTF8.GetBytes("<wizard>" + step + step + "</wizard>"), false);
            StartConfigManager(LoggedInUser(false));
            tree.SelectedNode = NodeOf("Terminals");

            string[] shown = null;
            using (new Answering(form =>
            {
                if (form.GetType().Name != "WizardForm")
                    return false;
                // The text of every references box in the form, across both steps, read in control
                // order.
                shown = Controls<NComboBox>(form).Where(c => c.Name == "referencesComboBox").Select(c => c.Text).ToArray();
                Click(form, "cancelButton");
                return true;
            }))
            {
                ((ToolStripMenuItem)application.Window.MainMenu.Items["WizardItem"]).PerformClick();
            }

            Assert.Equal(new[] { "Shops", "Shops" }, shown);
        }

        /// <summary>
        /// The port, required, is shown only for the name Shop: Forward waits for it only while it is shown.
        /// </summary>
        [Fact]
        public void WizardForwardWaitsOnlyForTheRequiredParametersShown()
        {
            // Makes `Port` required and visible only when the name is `Shop`. If the searched text
            // does not occur in the schema, `Replace` changes nothing, and the test no longer
            // checks what it means to.
            changeSchema = text => text.Replace("name=\"Port\" type=\"PortType\"", "name=\"Port\" type=\"PortType\" Lanlara:Required=\"true\" Lanlara:VisibleIf=\"../Name = 'Shop'\"");
            SaveSampleToDatabase();
            StartConfigManager(LoggedInUser(false));
            tree.SelectedNode = NodeOf("Terminals");

            List<bool> enabled = new List<bool>();
            using (new Answering(form =>
            {
                if (form.GetType().Name != "WizardForm")
                    return false;
                NButton forward = Controls<NButton>(form).First(b => b.Name == "forwardButton");
                NTextBox name = Controls<NTextBox>(Controls<UserControl>(form).First(c => c.GetType().Name == "WizardParameterControl")).First();
                // Expected `true, false, true`. With an empty name the port is hidden, so Forward
                // is enabled. `Shop` shows the empty required port, which disables Forward.
                // `Kiosk` hides the port again.
                enabled.Add(forward.Enabled);
                foreach (string text in new[] { "Shop", "Kiosk" })
                {
                    name.Text = text;
                    enabled.Add(forward.Enabled);
                }
                Click(form, "cancelButton");
                return true;
            }))
            {
                ((ToolStripMenuItem)application.Window.MainMenu.Items["WizardItem"]).PerformClick();
            }

            Assert.Equal(new[] { true, false, true }, enabled);
        }

        [Fact]
        public void WizardDoesNotOpenAtTheLicenceLimit()
        {
            // The sample's two terminals plus three extra make five, the count that the next
            // assert compares with `License.MaxNodes`.
            SaveSampleToDatabase("T3", "T4", "T5");
            StartConfigManager(LoggedInUser(false));
            tree.SelectedNode = NodeOf("Terminals");
            Assert.Equal((int)License.MaxNodes, application.Document.GetNumberOfMainDictionaryElements());

            string message = null;
            bool wizardShown = false;
            using (new Answering(form =>
            {
                if (form.GetType().Name == "WizardForm")
                {
                    wizardShown = true;
                    Click(form, "cancelButton");
                }
                else
                {
                    // Any message box is recorded and closed with OK.
                    message = AnswerMessage(form, "OK");
                }
                return true;
            }))
            {
                ((ToolStripMenuItem)application.Window.MainMenu.Items["WizardItem"]).PerformClick();
            }

            Assert.False(wizardShown);
            // `Contains`, because the box's labels may carry more text than the licence message.
            Assert.Contains(Messages.Get("MaxElementsInLicense"), message);
            // Still five terminals: nothing was added.
            Assert.Equal(5, application.Document.GetNode("Terminals").ChildNodes.Count);
        }

        [Fact]
        public void MultipleEditSetsPortOnThreeChosenTerminals()
        {
            // Terminals T1 to T4. T1 is selected and T2 and T4 are toggled on, so three are chosen
            // and T3 is left at the 8080 that `SaveSampleToDatabase` gave it.
            SaveSampleToDatabase("T3", "T4");
            StartConfigManager(LoggedInUser(true));
            tree.SelectedNode = NodeOf("T1");
            tree.ToggleNode(NodeOf("T2"), true);
            tree.ToggleNode(NodeOf("T4"), true);
            // the save dialog's file types come from the program's messages, in the language Program.Start selects
            Messages.Language = Settings.Language;
            // The report path goes into the test folder, so `Dispose` removes it.
            string report = Path.Combine(folder, "report.txt"), log = null;

            bool finished = false;
            using (new Answering(form =>
            {
                if (form.GetType().Name == "MultipleEditDialog")
                {
                    // The first Forward takes the chosen terminals. `Port` is then added as the
                    // parameter to change, 9000 is entered, and the next Forward runs the edit.
                    Click(form, "forwardButton");
                    NListBox allItems = Controls<NListBox>(form).First(c => c.Name == "allItemsListBox");
                    allItems.SelectedIndex = Enumerable.Range(0, allItems.Items.Count).First(i => allItems.Items[i].Text == "Port");
                    Click(form, "addParamButton");
                    Click(form, "forwardButton");
                    Controls<NTextBox>(Controls<Control>(form).First(c => c.Name == "parametersControl")).First().Text = "9000";
                    Click(form, "forwardButton");
                    // This opens a save dialog while the answer is still running. Because the
                    // answer was posted from the message loop, the timer keeps ticking and the
                    // `DialogForm` branch below answers it.
                    Click(form, "saveReportButton");
                    // The log is read after the report is saved, to compare it with the file's
                    // contents.
                    log = Controls<RichTextBox>(form).First(c => c.Name == "loggingTextBox").Text;
                    Click(form, "forwardButton");
                    finished = form.DialogResult == DialogResult.OK;
                    return true;
                }
                if (form.GetType().Name == "DialogForm")
                {
                    // the save dialog: the second plain combo box is the file name's (the first, the file types)
                    Controls<ComboBox>(form).Where(c => c.GetType() == typeof(ComboBox)).ElementAt(1).Text = report;
                    // Confirms the dialog with its accept button rather than a caption, which may
                    // change with the language.
                    form.AcceptButton.PerformClick();
                    return true;
                }
                // Any other box, such as a confirmation, is answered Yes.
                AnswerMessage(form, "Yes");
                return true;
            }))
            {
                application.Window.ToolBar.Items["buttonMultipleEditCall"].PerformClick();
            }

            Assert.True(finished);
            Document doc = application.Document;
            foreach (string terminal in new[] { "T1", "T2", "T4" })
                Assert.Equal("9000", XmlWithSchemaDocument.GetNode(Record(doc, terminal), "Port").InnerText);
            Assert.Equal("8080", XmlWithSchemaDocument.GetNode(Record(doc, "T3"), "Port").InnerText);
            // The saved report must hold exactly the text the log shows.
            Assert.Equal(log, File.ReadAllText(report));
        }

        /// <summary>
        /// A terminal saved to the database after the configuration was opened is picked from the database's
        /// page of records; the multiple edit loads it into a document of its own and writes it back.
        /// </summary>
        [Fact]
        public void MultipleEditWritesTerminalPickedFromTheDatabaseBackToTheDatabase()
        {
            // T9 is written through a separate document after the program has loaded, so the
            // program's document does not have it, as the assert below confirms.
            SaveSampleToDatabase();
            StartConfigManager(LoggedInUser(true));
            XmlWithSchemaDocument other = new XmlWithSchemaDocument(schema, false, false, null, db);
            other.LoadDictionary(other.GetNode("Groups"));
            other.LoadDictionary(other.GetNode("Terminals"));
            // Built from the schema element of the first existing terminal, with T9 as the value
            // of `Name`.
            XmlNodeCM t9 = other.CreateSubNodeByDefault(other.GetNode("Terminals"), other.GetSchemaElement(other.GetNode("Terminals").FirstChild), "Name", "T9");
            other.SetInnerText(XmlWithSchemaDocument.GetNode(t9, "Port"), "8080");
            other.SetInnerText(XmlWithSchemaDocument.GetNode(t9, "Flags"), "00");
            other.ChangeReference(XmlWithSchemaDocument.GetNode(t9, "Group"), other.FindNodeByIdentity(other.GetNode("Groups"), "Shops"));
            // This two-argument save must also report `OK`, or T9 never reaches the database.
            Assert.Equal(XmlWithSchemaDocument.SaveErrorEnum.OK, other.SaveToDB(false, true).Error);
            Assert.Null(Record(application.Document, "T9"));
            tree.SelectedNode = NodeOf("T1");

            bool finished = false;
            using (new Answering(form =>
            {
                if (form.GetType().Name == "MultipleEditDialog")
                {
                    // Removes the preselected T1, so the edit applies only to T9 picked from the
                    // database's list.
                    Click(form, "removeAllNodesButton");
                    NListBox records = Controls<NListBox>(form).First(c => c.Name == "recordsListBox");
                    records.Items[Enumerable.Range(0, records.Items.Count).First(i => records.Items[i].Text == "T9")].Checked = true;
                    Click(form, "addNodeButton");
                    // The list of chosen records must hold only T9 before the wizard moves on.
                    Assert.Equal(new[] { "T9" }, Controls<NListBox>(form).First(c => c.Name == "selectedNodesListBox").Items.Cast<object>().Select(i => i.ToString()));
                    Click(form, "forwardButton");
                    NListBox allItems = Controls<NListBox>(form).First(c => c.Name == "allItemsListBox");
                    allItems.SelectedIndex = Enumerable.Range(0, allItems.Items.Count).First(i => allItems.Items[i].Text == "Port");
                    Click(form, "addParamButton");
                    Click(form, "forwardButton");
                    Controls<NTextBox>(Controls<Control>(form).First(c => c.Name == "parametersControl")).First().Text = "9000";
                    Click(form, "forwardButton");
                    Click(form, "forwardButton");
                    finished = form.DialogResult == DialogResult.OK;
                    return true;
                }
                AnswerMessage(form, "Yes");
                return true;
            }))
            {
                application.Window.ToolBar.Items["buttonMultipleEditCall"].PerformClick();
            }

            Assert.True(finished);
            // The edit went straight to the database: the open document still has no T9, and T1,
            // taken off the list, keeps port 8080 there.
            Assert.Null(Record(application.Document, "T9"));
            XmlWithSchemaDocument read = new XmlWithSchemaDocument(schema, false, false, null, db);
            read.LoadDictionary(read.GetNode("Terminals"));
            Assert.Equal("9000", XmlWithSchemaDocument.GetNode(Record(read, "T9"), "Port").InnerText);
            Assert.Equal("8080", XmlWithSchemaDocument.GetNode(Record(read, "T1"), "Port").InnerText);
        }

        /// <summary>
        /// The all-records entry put in place of the listed terminal and taken out again: the terminal can be
        /// listed once more.
        /// </summary>
        [Fact]
        public void MultipleEditListsARecordAgainAfterTheAllRecordsEntryIsRemoved()
        {
            // Replaces T1 with the all-records entry, removes that entry, and adds T1 back; the
            // list must then hold T1 once.
            SaveSampleToDatabase();
            StartConfigManager(LoggedInUser(true));
            tree.SelectedNode = NodeOf("T1");

            string[] listed = null;
            using (new Answering(form =>
            {
                if (form.GetType().Name != "MultipleEditDialog")
                    return false;
                NListBox selected = Controls<NListBox>(form).First(c => c.Name == "selectedNodesListBox");
                Click(form, "addAllAllNodesButton");
                // The all-records entry is expected at index 0 once it is added.
                selected.SelectedIndex = 0;
                Click(form, "removeNodeButton");
                NListBox records = Controls<NListBox>(form).First(c => c.Name == "recordsListBox");
                records.Items[Enumerable.Range(0, records.Items.Count).First(i => records.Items[i].Text == "T1")].Checked = true;
                Click(form, "addNodeButton");
                listed = selected.Items.Cast<object>().Select(i => i.ToString()).ToArray();
                Click(form, "cancelButton");
                return true;
            }))
            {
                application.Window.ToolBar.Items["buttonMultipleEditCall"].PerformClick();
            }

            // A single T1 shows that removing the all-records entry freed the record to be listed
            // again.
            Assert.Equal(new[] { "T1" }, listed);
        }

        /// <summary>
        /// The sample whose groups lie in regions, and whose T1 has a collection of group references for each
        /// way the references dialog lists the groups: all of them, by a record filter, by an XPath, by the
        /// region chosen, and by the name typed. The first three reference Cafes, the last two Shops.
        /// </summary>
        private void SaveSampleWithGroupCollections()
        {
            // `{0}` is the collection's element name and `{1}` extra attributes on its `Link`
            // element. The `{Region}` and `{Name}` filters are passed as arguments, not written
            // into the format string, so their braces need no escaping.
            const string collection = "<xs:element name=\"{0}\" minOccurs=\"0\"><xs:complexType><xs:sequence><xs:element name=\"Link\" " +
                "minOccurs=\"0\" maxOccurs=\"unbounded\" Lanlara:AnchorRef=\"Groups/Group\" {1} /></xs:sequence></xs:complexType></xs:element>";
            // The first `Replace` adds an optional `Region` reference after every `Name` element
            // written in exactly that form. The `Regions` dictionary is inserted by the second
            // `Replace`, so its own `Name` gets no `Region`.
            changeSchema = text => text
                .Replace("<xs:element name=\"Name\" type=\"xs:string\" />", "<xs:element name=\"Name\" type=\"xs:string\" />" +
                    "<xs:element name=\"Region\" minOccurs=\"0\" Lanlara:AnchorRef=\"Regions/Region\" />")
                .Replace("<xs:element name=\"Groups\"", "<xs:element name=\"Regions\"><xs:complexType><xs:sequence><xs:element name=\"Region\" " +
                    "minOccurs=\"0\" maxOccurs=\"unbounded\" Lanlara:Creatable=\"true\" Lanlara:AutoAnchor=\"true\" Lanlara:Identity=\"Name\" Lanlara:Name=\"{Name}\">" +
                    "<xs:complexType><xs:sequence>" +
                    "<xs:element name=\"Name\" type=\"xs:string\" /></xs:sequence></xs:complexType></xs:element></xs:sequence></xs:complexType></xs:element>" +
                    "<xs:element name=\"Groups\"")
                .Replace("<xs:element name=\"Group\" Lanlara:AnchorRef=\"Groups/Group\" />", "<xs:element name=\"Group\" Lanlara:AnchorRef=\"Groups/Group\" />" +
                    string.Format(collection, "Links", "") + string.Format(collection, "FilteredLinks", "Lanlara:AnchorFilter=\"Name != ''\"") +
                    string.Format(collection, "XPathLinks", "Lanlara:AnchorXPath=\"../../../../Groups/Group\"") +
                    string.Format(collection, "RegionLinks", "Lanlara:AnchorFilter=\"{Region}\"") + string.Format(collection, "NameLinks", "Lanlara:AnchorFilter=\"{Name}\""));
            // Two regions, with anchors 3001 and 3002, are added before `Groups`. Shops is put in
            // the first region and Cafes in the second, and each terminal whose `Group` is anchor
            // 1001 gets the five collections.
            changeData = text => text
                .Replace("<Groups>", "<Regions><Region Anchor=\"3001\"><Name>North</Name></Region><Region Anchor=\"3002\"><Name>South</Name></Region></Regions><Groups>")
                .Replace("<Name>Shops</Name>", "<Name>Shops</Name><Region AnchorRef=\"3001\" />")
                .Replace("<Name>Cafes</Name>", "<Name>Cafes</Name><Region AnchorRef=\"3002\" />")
                .Replace("<Group AnchorRef=\"1001\" /></Terminal>", "<Group AnchorRef=\"1001\" /><Links><Link AnchorRef=\"1002\" /></Links>" +
                    "<FilteredLinks><Link AnchorRef=\"1002\" /></FilteredLinks><XPathLinks><Link AnchorRef=\"1002\" /></XPathLinks>" +
                    "<RegionLinks><Link AnchorRef=\"1001\" /></RegionLinks><NameLinks><Link AnchorRef=\"1001\" /></NameLinks></Terminal>");
            // Saved only after both changes are set, since `SaveSampleToDatabase` applies them as
            // it reads the files.
            SaveSampleToDatabase();
        }

        /// <summary>
        /// The references dialog opened from the main window's tree on T1's collection, answered by the user.
        /// </summary>
        private void EditReferences(string collection, Action<Form> user)
        {
            // The collection node is found by its text anywhere in the tree.
            tree.SelectedNode = NodeOf(collection);
            using (new Answering(form =>
            {
                user(form);
                // After the user's actions, each dialog is confirmed with OK.
                Click(form, "buttonOK");
                return true;
            }))
            {
                // Opens the references dialog for the selected node, listing records of
                // `Groups/Group`.
                tree.DoDictionaryRefChange(false, "Groups/Group");
            }
        }

        /// <summary>
        /// The anchors that T1's links in the given collection point to, in document order.
        /// </summary>
        private CAnchor[] References(string collection)
        {
            return XmlWithSchemaDocument.GetNode(Record(application.Document, "T1"), collection).ChildNodes.Cast<XmlNodeCM>()
                .Select(link => XmlWithSchemaDocument.GetRecordAnchorRef(link, true)).ToArray();
        }

        [Fact]
        public void OmittedGroupTakesNoRowOfTheReferencesDialog()
        {
            SaveSampleWithGroupCollections();
            StartConfigManager(LoggedInUser(true));
            Document doc = application.Document;
            // Marks Shops omitted only in the open document; the database is untouched.
            XmlWithSchemaDocument.AddXmlAttribute(doc.FindNodeByIdentity(doc.GetNode("Groups"), "Shops"), "Lanlara:Omit", "true");

            // Shops is not listed; the row of Cafes shows ticked, and OK keeps Cafes, listed plainly, by the record
            // filter and by the XPath.
            string[] collections = { "Links", "FilteredLinks", "XPathLinks" };
            foreach (string collection in collections)
                EditReferences(collection, form => { });

            CAnchor cafes = XmlWithSchemaDocument.GetRecordAnchor(doc.FindNodeByIdentity(doc.GetNode("Groups"), "Cafes"));
            // Each of the three collections must hold Cafes alone.
            Assert.Equal(collections.Select(c => new[] { cafes }), collections.Select(References));
        }

        [Fact]
        public void FilteredReferencesDialogKeepsTheGroupReferenced()
        {
            SaveSampleWithGroupCollections();
            StartConfigManager(LoggedInUser(true));

            // Shops is listed as the group of the first region, North, and as the group whose name holds the
            // text applied; it shows ticked, and OK keeps it.
            EditReferences("RegionLinks", form => { });
            // The filter text is typed and applied before `EditReferences` confirms with OK.
            EditReferences("NameLinks", form =>
            {
                Controls<NTextBox>(form).First(c => c.Name == "filterTextBox").Text = "Shop";
                Click(form, "applyButton");
            });

            CAnchor shops = XmlWithSchemaDocument.GetRecordAnchor(application.Document.FindNodeByIdentity(application.Document.GetNode("Groups"), "Shops"));
            // Both filtered collections must still hold Shops alone after OK.
            Assert.Equal(new[] { new[] { shops }, new[] { shops } }, new[] { References("RegionLinks"), References("NameLinks") });
        }

        [Fact]
        public void MultipleEditIsRefusedToUserWhoseGroupMayNotCallPlugins()
        {
            // The user's group may not call plug-ins, so the multiple-edit dialog must not open
            // and a message must say why.
            SaveSampleToDatabase();
            StartConfigManager(LoggedInUser(false));
            tree.SelectedNode = NodeOf("T1");

            string message = null;
            bool dialogShown = false;
            using (new Answering(form =>
            {
                if (form.GetType().Name == "MultipleEditDialog")
                {
                    dialogShown = true;
                    Click(form, "cancelButton");
                }
                else
                {
                    message = AnswerMessage(form, "OK");
                }
                return true;
            }))
            {
                application.Window.ToolBar.Items["buttonMultipleEditCall"].PerformClick();
            }

            Assert.False(dialogShown);
            // `Contains`, because the box may hold more text than the refusal message.
            Assert.Contains(Messages.Get("CallPluginsForbiddenForCurrentUser"), message);
        }
    }
}
