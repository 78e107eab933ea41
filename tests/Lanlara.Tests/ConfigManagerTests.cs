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
            AdminExecute("CREATE DATABASE " + database);
            db = new DatabaseWrapper();
            db.Open("DSN=Lanlara;Database=" + database + ";");
            Lanlara.ConfigMaster.Automation.Application application = new Lanlara.ConfigMaster.Automation.Application(null, db);
            Document doc = application.Document;
            XmlDocumentCM xml = new XmlDocumentCM();
            xml.Load(Path.Combine(DataFolder, "Sample.xml"));
            doc.Create(xml, XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(Path.Combine(DataFolder, "Sample.xsd")));
            XmlWithSchemaDocument.isDataBase = true;
            // The sample is first written whole, every record marked changed.
            foreach (string dictionary in new[] { "Groups", "Terminals" })
                foreach (XmlNodeCM record in doc.GetNode(dictionary).ChildNodes)
                {
                    XmlNodeCM name = XmlWithSchemaDocument.GetNode(record, "Name");
                    string value = name.InnerText;
                    doc.SetValue(name, value + "~");
                    doc.SetValue(name, value);
                }
            Assert.Equal(XmlWithSchemaDocument.SaveErrorEnum.OK, doc.SaveToDB(true, null, true, true).Error);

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
                Assert.Null(grid.SelectedObject);
                tree.SelectedNode = t1;
                Assert.NotNull(grid.SelectedObject);

                Click(window, "menuDataGrid");
                XmlDataGrid.XmlDataGrid dataGrid = (XmlDataGrid.XmlDataGrid)window.GetControl("datagrid");
                Assert.True(dataGrid.Visible);
                Assert.Equal(3, dataGrid.View.Count);
                Click(window, "menuGrid");
                Assert.Equal(new[] { "datagrid", "grid" }, views);

                doc.SetValue(XmlWithSchemaDocument.GetNode(t1.XML, "Port"), "9090");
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

        /// <summary>
        /// The DLL of the plug-in 021 beside ConfigManager.exe (both copied from the tests' folder,
        /// where the project references put them); the sample's terminals name it in Lanlara:Plugin.
        /// </summary>
        [Fact]
        public void PluginBesideTheExeIsLoadedAddsItsMenuItemAndIsUnloadedOnExit()
        {
            string bin = Path.GetDirectoryName(typeof(ConfigManagerTests).Assembly.Location);
            string folder = Path.Combine(Path.GetTempPath(), "lanlara_texe_" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(folder);
            try
            {
                foreach (string file in new[] { "ConfigManager.exe", "Lanlara.TemplateUnipos.dll" })
                    File.Copy(Path.Combine(bin, file), Path.Combine(folder, file));
                Lanlara.ConfigMaster.Automation.Application application = Program.Start();
                application.LoadPlugins(folder);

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

                    application.UnloadPlugins();
                    Assert.Equal(new[] { "menuFile", "menuView", "menuHelp" }, new List<ToolStripItem>(new ToolStripItem[] { window.MainMenu.Items[0], window.MainMenu.Items[1], window.MainMenu.Items[2] }).ConvertAll(i => i.Name));
                    Assert.Equal(3, window.MainMenu.Items.Count);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
