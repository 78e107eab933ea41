using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Lanlara.XmlDataGrid;
using Lanlara.XmlGrid;
using Lanlara.XmlTree;
using Xunit;

namespace Lanlara.Tests
{
    /// <summary>
    /// The three views of the main window (tree, record editor grid, data grid) and the reference
    /// picker, on the sample configuration, read past the signature check.
    /// </summary>
    public class XmlViewsTests
    {
        private static readonly string DataFolder = Path.Combine(Path.GetDirectoryName(typeof(XmlViewsTests).Assembly.Location), "..", "..", "Data", "Sample");

        private static XmlWithSchemaDocument Open()
        {
            string schemaFile = Path.GetFullPath(Path.Combine(DataFolder, "Sample.xsd"));
            string dataFile = Path.GetFullPath(Path.Combine(DataFolder, "Sample.xml"));
            XmlWithSchemaDocument doc = new XmlWithSchemaDocument(false, false, null, null);
            XmlDocumentCM xml = new XmlDocumentCM();
            xml.Load(dataFile);
            doc.SchemaPath = schemaFile;
            doc.XmlPath = dataFile;
            doc.Create(xml, XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(schemaFile));
            return doc;
        }

        private static XmlNodeCM Record(XmlWithSchemaDocument doc, string dictionary, string identity)
        {
            return doc.FindNodeByIdentity(doc.GetNode(dictionary), identity);
        }

        /// <summary>
        /// Puts the control on a form with a window, as the main window does.
        /// </summary>
        private static Form Host(Control control)
        {
            Form form = new Form { Size = new System.Drawing.Size(800, 600) };
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Opens the tree down to the node with the given text. Drawing is held meanwhile: Mono
        /// scrolls the rows below an opened node on the X server and can wait there for an event
        /// that a fresh window never gets.
        /// </summary>
        private static XmlTreeNode Find(TreeView tree, string text)
        {
            tree.BeginUpdate();
            try
            {
                return Find(tree.Nodes, text);
            }
            finally
            {
                tree.EndUpdate();
            }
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
        public void TreeShowsDictionariesAndRecordsAndRaisesSelection()
        {
            XmlWithSchemaDocument doc = Open();
            XmlTree.XmlTree tree = new XmlTree.XmlTree();
            using (Form form = Host(tree))
            {
                tree.FillIn(doc);
                XmlNodeCM selected = null;
                tree.OnNodeSelected += (node, schema, refresh) => selected = node;

                XmlTreeNode t1 = Find(tree, "T1");
                Assert.NotNull(Find(tree, "Groups"));
                Assert.NotNull(Find(tree, "Terminals"));
                Assert.NotNull(Find(tree, "Cafes"));
                Assert.NotNull(t1);
                Assert.Same(Record(doc, "Terminals", "T1"), t1.XML);

                tree.SelectedNode = t1;
                Assert.Same(t1.XML, selected);
                Assert.Equal(new TreeNode[] { t1 }, tree.SelectedNodes);
            }
        }

        [Fact]
        public void TreeSelectsTwoRecordsTogether()
        {
            XmlWithSchemaDocument doc = Open();
            XmlTree.XmlTree tree = new XmlTree.XmlTree();
            using (Form form = Host(tree))
            {
                tree.FillIn(doc);
                XmlTreeNode t1 = Find(tree, "T1");
                XmlTreeNode t2 = Find(tree, "T2");

                // A click selects one node; a Ctrl+click adds the next one.
                tree.SelectedNode = t1;
                tree.ToggleNode(t2, true);
                Assert.Equal(new TreeNode[] { t1, t2 }, tree.SelectedNodes);
                Assert.Equal(System.Drawing.SystemColors.Highlight, t2.BackColor);

                // Collapsing their dictionary takes them out of the selection, with their colours;
                // the dictionary, now the tree's current node, is selected instead.
                tree.BeginUpdate();
                tree.CollapseNode(t1.Parent);
                tree.EndUpdate();
                Assert.Equal(new TreeNode[] { t1.Parent }, tree.SelectedNodes);
                Assert.NotEqual(System.Drawing.SystemColors.Highlight, t2.BackColor);
            }
        }

        private static GridItem Item(GridItem parent, string label)
        {
            foreach (GridItem item in parent.GridItems)
            {
                if (item.Label == label)
                    return item;
                GridItem found = Item(item, label);
                if (found != null)
                    return found;
            }
            return null;
        }

        private static GridItem RootOf(PropertyGrid grid)
        {
            GridItem root = grid.SelectedGridItem;
            while (root.Parent != null)
                root = root.Parent;
            return root;
        }

        /// <summary>
        /// Commits text to a row of the grid the way Mono's PropertyGrid does when it is typed.
        /// </summary>
        private static void Type(GridItem item, string text)
        {
            object[] args = { text, null };
            item.GetType().GetMethod("SetValue", new[] { typeof(object), typeof(string).MakeByRefType() }).Invoke(item, args);
        }

        [Fact]
        public void GridShowsRecordFieldsAndWritesTypedValueToDocument()
        {
            XmlWithSchemaDocument doc = Open();
            XmlNodeCM t1 = Record(doc, "Terminals", "T1");
            XmlGrid.XmlGrid grid = new XmlGrid.XmlGrid();
            using (Form form = Host(grid))
            {
                Assert.True(((InplaceXmlEditor)grid).FillIn(doc, t1, doc.GetSchemaElement(t1)));
                GridItem root = RootOf(grid);
                GridItem port = Item(root, "Port");
                Assert.NotNull(Item(root, "Name"));
                Assert.NotNull(Item(root, "Flags"));
                Assert.Equal("8080", port.Value);

                // Text typed into a cell and committed, as the grid's row does it.
                Type(port, "9090");
                Assert.Equal("9090", XmlWithSchemaDocument.GetNode(t1, "Port").InnerText);

                // A port above the facet's 65535 and flags that miss the pattern are refused.
                MessagesGUI.HideWindow = true;
                try
                {
                    Type(Item(RootOf(grid), "Port"), "70000");
                    Type(Item(RootOf(grid), "Flags"), "XY");
                }
                finally
                {
                    MessagesGUI.HideWindow = false;
                }
                Assert.Equal("9090", XmlWithSchemaDocument.GetNode(t1, "Port").InnerText);
                Assert.Equal("05", XmlWithSchemaDocument.GetNode(t1, "Flags").InnerText);
            }
        }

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

        private static List<string> RecordNames(XmlDataGrid.XmlDataGrid grid)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < grid.View.Count; i++)
            {
                XmlDataRow row = (XmlDataRow)grid.View[i].Row;
                if (row.XML != null)
                    names.Add(XmlWithSchemaDocument.GetNode(row.XML, "Name").InnerText);
            }
            return names;
        }

        [Fact]
        public void DataGridShowsDictionarySortsAndHidesColumn()
        {
            XmlWithSchemaDocument doc = Open();
            XmlNodeCM terminals = doc.GetNode("Terminals");
            XmlSchemaElement terminalSchema = doc.GetSchemaElement(terminals.FirstChild);
            Page page = new Page();
            TabControl tabs = new TabControl();
            tabs.TabPages.Add(page);
            using (Form form = Host(tabs))
            {
                page.Initialize("Terminals", doc, terminals, terminalSchema, null, 0);
                page.Fill();
                XmlDataGrid.XmlDataGrid grid = page.Grid;
                Assert.Equal(new[] { "T1", "T2" }, RecordNames(grid));

                // Moving to the second record's port cell.
                int port = grid.Table.Columns.IndexOf("Port");
                grid.CurrentCell = new DataGridCell(2, port);
                Assert.Same(XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T2"), "Port"), grid.Table.CurrentXmlNode);

                // A click on the Flags header sorts the records by their flags ("00" before
                // "05"); the filter row stays on top.
                System.Drawing.Rectangle cell = grid.GetCellBounds(0, grid.Table.Columns.IndexOf("Flags"));
                MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, cell.X + cell.Width / 2, cell.Y - 5, 0);
                typeof(Control).GetMethod("OnMouseDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(grid, new object[] { click });
                typeof(Control).GetMethod("OnMouseUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(grid, new object[] { click });
                Assert.Equal(new[] { "T2", "T1" }, RecordNames(grid));
                Assert.Null(((XmlDataRow)grid.View[0].Row).XML);

                // The port column is unticked in the column dialog and the grid is filled with the rest.
                List<string> shown = grid.Table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName).ToList();
                using (SelectColumnsDialog dialog = new SelectColumnsDialog(doc.GetSchemaElement(terminals), null, 0, shown))
                {
                    dialog.Shown += (s, e) =>
                    {
                        CheckedListBox list = Controls<CheckedListBox>(dialog).Single();
                        Assert.Equal(new[] { "Name", "Port", "Flags" }, list.Items.Cast<object>().Select(o => o.ToString()));
                        Assert.Equal(3, list.CheckedItems.Count);
                        list.SetItemChecked(1, false);
                        Controls<Button>(dialog).First(b => b.DialogResult == DialogResult.OK).PerformClick();
                    };
                    Assert.Equal(DialogResult.OK, dialog.ShowDialog(form));
                    grid.HideGrid();
                    grid.FillIn("Terminals", terminals, terminalSchema, dialog.SelectedColumns, doc, null, 0);
                }
                Assert.True(grid.Table.Columns.Contains("Name"));
                Assert.False(grid.Table.Columns.Contains("Port"));
                Assert.Equal(new[] { "T1", "T2" }, RecordNames(grid));
            }
        }

        [Fact]
        public void AnchorReferencesControlSetsReferenceToRecordPicked()
        {
            XmlWithSchemaDocument file = Open();
            DB.DatabaseWrapper db = new DB.DatabaseWrapper();
            db.Open("DSN=Lanlara");
            XmlWithSchemaDocument.isDataBase = true;
            try
            {
                file.DBConnection = db;
                // Every record is marked changed, so that the whole sample is written.
                foreach (string dictionary in new[] { "Groups", "Terminals" })
                    foreach (XmlNodeCM record in file.GetNode(dictionary).ChildNodes)
                    {
                        XmlNodeCM name = XmlWithSchemaDocument.GetNode(record, "Name");
                        string value = name.InnerText;
                        file.SetValue(name, value + "~");
                        file.SetValue(name, value);
                    }
                Assert.Equal(XmlWithSchemaDocument.SaveErrorEnum.OK, file.SaveToDB(true, null, true, true).Error);
                XmlWithSchemaDocument doc = new XmlWithSchemaDocument(file.Schema, false, false, null, db);
                doc.LoadDictionary(doc.GetNode("Groups"));
                doc.LoadDictionary(doc.GetNode("Terminals"));

                XmlNodeCM group = XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T1"), "Group");
                XmlNodeSchemaBinded binded = new XmlNodeSchemaBinded(group, doc.GetSchemaElement(group), doc);
                Assert.Equal("Shops", binded.Value);
                AnchorReferencesControl control = new AnchorReferencesControl(binded);
                using (Form form = Host(control))
                {
                    // The records of the dictionary are listed from the database; typing a name
                    // picks its record.
                    control.Controls.OfType<TextBox>().Single().Text = "Cafes";
                    Assert.Equal("Cafes", control.Text);
                    binded.Value = control.Text;
                }
                Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(Record(doc, "Groups", "Cafes")), XmlWithSchemaDocument.GetRecordAnchorRef(group, true));
                Assert.Equal("Cafes", binded.Value);
            }
            finally
            {
                XmlWithSchemaDocument.isDataBase = false;
                db.Close();
            }
        }

        [Fact]
        public void TreeFormGivesThePathOfTheNodePicked()
        {
            XmlWithSchemaDocument doc = Open();
            using (XmlTreeForm dialog = new XmlTreeForm())
            {
                CustomDialog custom = dialog;
                custom.Document = doc;
                custom.Params = "Pick|ignored";
                dialog.Shown += (s, e) =>
                {
                    XmlTree.XmlTree tree = Controls<XmlTree.XmlTree>(dialog).Single();
                    tree.SelectedNode = Find(tree, "T2");
                    Controls<Button>(dialog).First(b => b.DialogResult == DialogResult.OK).PerformClick();
                };
                Assert.True(custom.DoModal());
                Assert.Equal("Pick", dialog.Text);
                XmlNodeCM t2 = Record(doc, "Terminals", "T2");
                Assert.Equal(doc.GetFullNodePath(t2, doc.GetSchemaElement(t2), true), custom.Value);
            }
        }

        [Fact]
        public void ReferenceTakesOnlyTheNameOfARecordAndIsClearedByEmptyText()
        {
            XmlWithSchemaDocument doc = Open();
            XmlNodeCM group = XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T2"), "Group");
            XmlNodeSchemaBinded binded = new XmlNodeSchemaBinded(group, doc.GetSchemaElement(group), doc);
            XmlNodeSchemaBinded.DictionaryReferences references = (XmlNodeSchemaBinded.DictionaryReferences)binded.GetRestriction(XmlNodeSchemaBindedRestrictionsType.Enumeration);
            Assert.Equal(new[] { "Shops", "Cafes" }, references.Entities());
            Assert.Equal(new object[] { Record(doc, "Groups", "Shops"), Record(doc, "Groups", "Cafes") }, references.Values());
            Assert.Equal("Cafes", binded.Value);

            binded.Value = "Bars";
            Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(Record(doc, "Groups", "Cafes")), XmlWithSchemaDocument.GetRecordAnchorRef(group, true));

            // Emptied, the reference is put back as an empty placeholder.
            binded.Value = "";
            group = XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T2"), "Group");
            Assert.True(XmlWithSchemaDocument.GetRecordAnchorRef(group, true).IsEmpty());
            Assert.Equal("", new XmlNodeSchemaBinded(group, doc.GetSchemaElement(group), doc).Value);
        }
    }
}
