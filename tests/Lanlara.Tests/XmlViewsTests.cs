/*
 * Loads a sample schema and data file into an XmlWithSchemaDocument, puts each view of the main
 * window on a real shown form, and drives it through its controls, asserting both what is
 * displayed and what is written back into the XML nodes. Open builds the document, either from the
 * shared sample or from a temporary copy whose schema and data text were edited. Host shows a
 * control so that its handles exist before it is filled. Find, Item and Controls walk the tree
 * nodes, grid items and child controls depth-first. Static switches such as MessagesGUI.HideWindow
 * and XmlWithSchemaDocument.isDataBase are set around a step and reset in finally blocks.
 */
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
        /// <summary>
        /// Goes two levels up from the folder of the test assembly and then into Data/Sample, so a
        /// build output in bin/Debug resolves to the project's Data/Sample. The ".." segments stay
        /// in the string until Open(string) calls GetFullPath on it.
        /// </summary>
        private static readonly string DataFolder = Path.Combine(Path.GetDirectoryName(typeof(XmlViewsTests).Assembly.Location), "..", "..", "Data", "Sample");

        /// <summary>
        /// Reads the shared sample in place without copying it, so tests using this overload change
        /// the document only in memory.
        /// </summary>
        private static XmlWithSchemaDocument Open()
        {
            return Open(DataFolder);
        }

        /// <summary>
        /// The sample with its schema and data changed by the given edits, from a folder of its own.
        /// </summary>
        private static XmlWithSchemaDocument Open(Func<string, string> schema, Func<string, string> data)
        {
            // A random folder gives each edited copy its own files, so tests editing the sample
            // differently cannot see each other's changes.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // Copies every top-level file of the sample, not only the schema and data, so
            // companion files read beside the schema (such as the Flags.xml the bit mask editor
            // opens) are present in the copy too.
            foreach (string file in Directory.GetFiles(DataFolder))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // The edits are plain text transforms of the whole file. If a searched fragment is
            // missing, String.Replace leaves the text unchanged, and the difference only shows
            // later as a failing assertion.
            File.WriteAllText(Path.Combine(folder, "Sample.xsd"), schema(File.ReadAllText(Path.Combine(folder, "Sample.xsd"))));
            File.WriteAllText(Path.Combine(folder, "Sample.xml"), data(File.ReadAllText(Path.Combine(folder, "Sample.xml"))));
            // Loads the edited copy exactly like the shared sample.
            return Open(folder);
        }

        private static XmlWithSchemaDocument Open(string folder)
        {
            // GetFullPath folds the ".." segments, so the paths stored on the document are
            // absolute and normalised.
            string schemaFile = Path.GetFullPath(Path.Combine(folder, "Sample.xsd"));
            string dataFile = Path.GetFullPath(Path.Combine(folder, "Sample.xml"));
            XmlWithSchemaDocument doc = new XmlWithSchemaDocument(false, false, null, null);
            XmlDocumentCM xml = new XmlDocumentCM();
            // The XML is loaded into the node class the document works with before the document
            // exists, and the paths are stored before Create binds the XML to the schema.
            xml.Load(dataFile);
            doc.SchemaPath = schemaFile;
            doc.XmlPath = dataFile;
            // The schema is read through LoadSchemaWithoutValidateCRC, the method that bypasses
            // the signature check.
            doc.Create(xml, XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(schemaFile));
            return doc;
        }

        /// <summary>
        /// In these tests the identity passed is the record's Name, for example "T1" under
        /// "Terminals" or "Cafes" under "Groups".
        /// </summary>
        private static XmlNodeCM Record(XmlWithSchemaDocument doc, string dictionary, string identity)
        {
            return doc.FindNodeByIdentity(doc.GetNode(dictionary), identity);
        }

        /// <summary>
        /// Puts the control on a form with a window, as the main window does.
        /// </summary>
        private static Form Host(Control control)
        {
            // The fixed size gives the grids a real client area, which the cell bounds used for
            // the simulated header click depend on.
            Form form = new Form { Size = new System.Drawing.Size(800, 600) };
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);
            // Showing the form creates the window handles. DoEvents then drains the messages
            // queued by creation and layout, so the control is ready before the test touches it.
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Shows the document in the tree, on a form of its own.
        /// </summary>
        private static Form Host(XmlTree.XmlTree tree, XmlWithSchemaDocument doc)
        {
            Form form = Host(tree);
            // The tree is filled only after it is on a shown form, so its nodes are created on a
            // control that already has a handle.
            tree.FillIn(doc);
            return form;
        }

        /// <summary>
        /// Opens the tree down to the node with the given text. Drawing is held meanwhile: Mono
        /// scrolls the rows below an opened node on the X server and can wait there for an event
        /// that a fresh window never gets.
        /// </summary>
        private static XmlTreeNode Find(TreeView tree, string text)
        {
            // The finally block resumes drawing even when the search throws, so a failing Find
            // does not leave the tree frozen for the rest of the test.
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

        /// <summary>
        /// Searches depth-first in pre-order and returns the first node whose text matches. Each
        /// node passed on the way is expanded before its children are searched, so children added
        /// on expansion are included. Those nodes stay expanded afterwards. The match is cast to
        /// XmlTreeNode, which throws if it is a plain TreeNode, and null means no node anywhere had
        /// that text.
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
        /// Checks that the tree lists the three dictionaries and the record T1, that T1's tree node
        /// holds the very document node rather than a copy, and that selecting it raises
        /// OnNodeSelected with that node.
        /// </summary>
        [Fact]
        public void TreeShowsDictionariesAndRecordsAndRaisesSelection()
        {
            XmlWithSchemaDocument doc = Open();
            XmlTree.XmlTree tree = new XmlTree.XmlTree();
            using (Form form = Host(tree, doc))
            {
                XmlNodeCM selected = null;
                // The handler only records the node. Setting SelectedNode raises it synchronously,
                // so the assertion right after the assignment sees the value.
                tree.OnNodeSelected += (node, schema, refresh) => selected = node;

                // Finding T1 first expands the path down to it, so the dictionary searches below
                // also pass over open nodes.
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

        /// <summary>
        /// Covers the tree's own multi-selection: a second record added to the selection is
        /// highlighted, and collapsing their parent drops both of them.
        /// </summary>
        [Fact]
        public void TreeSelectsTwoRecordsTogether()
        {
            XmlWithSchemaDocument doc = Open();
            XmlTree.XmlTree tree = new XmlTree.XmlTree();
            using (Form form = Host(tree, doc))
            {
                XmlTreeNode t1 = Find(tree, "T1");
                XmlTreeNode t2 = Find(tree, "T2");

                // A click selects one node; a Ctrl+click adds the next one.
                tree.SelectedNode = t1;
                tree.ToggleNode(t2, true);
                Assert.Equal(new TreeNode[] { t1, t2 }, tree.SelectedNodes);
                // Membership in the multi-selection shows as the system highlight colour on the
                // node's BackColor, which is what the later NotEqual check relies on.
                Assert.Equal(System.Drawing.SystemColors.Highlight, t2.BackColor);

                // Collapsing their dictionary takes them out of the selection, with their colours;
                // the dictionary, now the tree's current node, is selected instead.
                tree.BeginUpdate();
                // Drawing is held around the collapse for the same reason as in Find. t1.Parent is
                // the Terminals dictionary node.
                tree.CollapseNode(t1.Parent);
                tree.EndUpdate();
                Assert.Equal(new TreeNode[] { t1.Parent }, tree.SelectedNodes);
                Assert.NotEqual(System.Drawing.SystemColors.Highlight, t2.BackColor);
            }
        }

        /// <summary>
        /// Depth-first, pre-order search over grid items by label, returning the first match.
        /// Nested rows such as fields inside a category group are found too, so a label shared by
        /// two fields would return the one met first.
        /// </summary>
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

        /// <summary>
        /// Climbs from the selected row to the top of the item hierarchy. It needs a filled grid:
        /// with no SelectedGridItem the first read of Parent throws.
        /// </summary>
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
            // The second slot receives the method's out string. Invoke writes it back into args,
            // but nothing here reads it.
            object[] args = { text, null };
            // SetValue is looked up by reflection with the signature (object, ref string). If the
            // grid item type has no such method, GetMethod returns null and the Invoke call
            // throws, failing the test.
            item.GetType().GetMethod("SetValue", new[] { typeof(object), typeof(string).MakeByRefType() }).Invoke(item, args);
        }

        /// <summary>
        /// Checks that the property grid lists T1's fields, that a typed port reaches the XML node,
        /// and that values refused by the schema leave the node as it was.
        /// </summary>
        [Fact]
        public void GridShowsRecordFieldsAndWritesTypedValueToDocument()
        {
            XmlWithSchemaDocument doc = Open();
            XmlNodeCM t1 = Record(doc, "Terminals", "T1");
            XmlGrid.XmlGrid grid = new XmlGrid.XmlGrid();
            using (Form form = Host(grid))
            {
                // The cast selects the FillIn declared by InplaceXmlEditor. The schema element
                // passed is the one bound to T1 itself.
                Assert.True(((InplaceXmlEditor)grid).FillIn(doc, t1, doc.GetSchemaElement(t1)));
                GridItem root = RootOf(grid);
                GridItem port = Item(root, "Port");
                Assert.NotNull(Item(root, "Name"));
                Assert.NotNull(Item(root, "Flags"));
                // The sample stores 8080 as T1's port.
                Assert.Equal("8080", port.Value);

                // Text typed into a cell and committed, as the grid's row does it.
                Type(port, "9090");
                Assert.Equal("9090", XmlWithSchemaDocument.GetNode(t1, "Port").InnerText);

                // A port above the facet's 65535 and flags that miss the pattern are refused.
                MessagesGUI.HideWindow = true;
                try
                {
                    // Each row is looked up again from the current root instead of reusing port,
                    // so a row item replaced after the previous commit is not used.
                    Type(Item(RootOf(grid), "Port"), "70000");
                    Type(Item(RootOf(grid), "Flags"), "XY");
                }
                finally
                {
                    MessagesGUI.HideWindow = false;
                }
                // 70000 is above the 65535 bound, so the port keeps the 9090 committed before. The
                // flags keep their stored "05" because "XY" misses the pattern.
                Assert.Equal("9090", XmlWithSchemaDocument.GetNode(t1, "Port").InnerText);
                Assert.Equal("05", XmlWithSchemaDocument.GetNode(t1, "Flags").InnerText);
            }
        }

        /// <summary>
        /// Follows the path of a real keystroke: the row is selected, its in-place box gets the
        /// text, and Enter is handed to the box's message preprocessing, which commits the value.
        /// </summary>
        [Fact]
        public void GridKeepsAPlainRowSelectedAndStoresTheValueTypedInIt()
        {
            XmlWithSchemaDocument doc = Open();
            XmlNodeCM t1 = Record(doc, "Terminals", "T1");
            XmlGrid.XmlGrid grid = new XmlGrid.XmlGrid();
            using (Form form = Host(grid))
            {
                Assert.True(((InplaceXmlEditor)grid).FillIn(doc, t1, doc.GetSchemaElement(t1)));
                Assert.True(Item(RootOf(grid), "Port").Select());
                Assert.Equal("Port", grid.SelectedGridItem.Label);
                // 9101 typed into the row's box and Enter pressed, as the key comes to the box.
                TextBox box = Controls<TextBox>(grid).First(b => b.Visible);
                box.Text = "9101";
                // The message is built for the box's own handle with the Return key, the shape a
                // key press has when it reaches the box.
                Message enter = Message.Create(box.Handle, 0x100, (IntPtr)Keys.Return, IntPtr.Zero);
                // PreProcessMessage returns true when the control consumed the key. The value must
                // already be in the XML node once it returns.
                Assert.True(box.PreProcessMessage(ref enter));
                Assert.Equal("9101", XmlWithSchemaDocument.GetNode(t1, "Port").InnerText);
            }
        }

        /// <summary>
        /// A lazy recursive generator that yields every descendant of type T in depth-first
        /// pre-order, the parent before its children. First and Single consume it, and Single
        /// throws when there is not exactly one match.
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
        /// Collects Name values in the order of the view, so a sort shows in the result. Rows with
        /// no XML node, such as the filter row kept at index 0, are skipped.
        /// </summary>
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

        /// <summary>
        /// Covers the dictionary data grid on a tab page: the records shown, moving to a cell,
        /// sorting by a header click with the filter row kept first, and refilling after the column
        /// dialog hides a column.
        /// </summary>
        [Fact]
        public void DataGridShowsDictionarySortsAndHidesColumn()
        {
            XmlWithSchemaDocument doc = Open();
            XmlNodeCM terminals = doc.GetNode("Terminals");
            // The column schema is the one of a record (the dictionary's first child), not of the
            // dictionary node itself.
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
                // Row 0 is the filter row, row 1 is T1 and row 2 is T2, so this is T2's port cell.
                grid.CurrentCell = new DataGridCell(2, port);
                Assert.Same(XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T2"), "Port"), grid.Table.CurrentXmlNode);

                // A click on the Flags header sorts the records by their flags ("00" before
                // "05"); the filter row stays on top.
                System.Drawing.Rectangle cell = grid.GetCellBounds(0, grid.Table.Columns.IndexOf("Flags"));
                // The point is centred horizontally on the Flags column and 5 pixels above the top
                // of its cell in row 0, which lands on the column header.
                MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, cell.X + cell.Width / 2, cell.Y - 5, 0);
                // OnMouseDown and OnMouseUp are protected. They are fetched from Control and
                // invoked on the grid, so virtual dispatch runs the grid's own overrides.
                typeof(Control).GetMethod("OnMouseDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(grid, new object[] { click });
                typeof(Control).GetMethod("OnMouseUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(grid, new object[] { click });
                // T2 has flags "00" and T1 has "05", so an ascending sort puts T2 first. The XML
                // check below confirms the filter row stayed at index 0.
                Assert.Equal(new[] { "T2", "T1" }, RecordNames(grid));
                Assert.Null(((XmlDataRow)grid.View[0].Row).XML);

                // The port column is unticked in the column dialog and the grid is filled with the rest.
                List<string> shown = grid.Table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName).ToList();
                using (SelectColumnsDialog dialog = new SelectColumnsDialog(doc.GetSchemaElement(terminals), null, 0, shown))
                {
                    // The handler runs once the dialog is up, inside the modal loop started by
                    // ShowDialog. That lets it drive the list and press OK, which ends the loop
                    // with DialogResult.OK.
                    dialog.Shown += (s, e) =>
                    {
                        CheckedListBox list = Controls<CheckedListBox>(dialog).Single();
                        Assert.Equal(new[] { "Name", "Port", "Flags" }, list.Items.Cast<object>().Select(o => o.ToString()));
                        Assert.Equal(3, list.CheckedItems.Count);
                        // Index 1 is Port in the order Name, Port, Flags asserted just above.
                        list.SetItemChecked(1, false);
                        Controls<Button>(dialog).First(b => b.DialogResult == DialogResult.OK).PerformClick();
                    };
                    Assert.Equal(DialogResult.OK, dialog.ShowDialog(form));
                    // The grid is hidden before FillIn rebuilds its table from the columns left
                    // checked, here Name and Flags.
                    grid.HideGrid();
                    grid.FillIn("Terminals", terminals, terminalSchema, dialog.SelectedColumns, doc, null, 0);
                }
                Assert.True(grid.Table.Columns.Contains("Name"));
                Assert.False(grid.Table.Columns.Contains("Port"));
                Assert.Equal(new[] { "T1", "T2" }, RecordNames(grid));
            }
        }

        /// <summary>
        /// The sample whose terminals have column widths, a group column picked by name from the
        /// document, and a last column Note (at most 3 characters, "x" by default; T1 has "ab").
        /// </summary>
        private static XmlWithSchemaDocument OpenWithNote()
        {
            // The schema text gets column widths of 200 for Name and 50 for Port. The group
            // element gets its combo-box and XPath attributes plus a following Note element
            // limited to 3 characters with default "x". Only T1's data gets a Note, "ab", so T2
            // has none.
            return Open(s => s.Replace("<xs:element name=\"Name\">", "<xs:element name=\"Name\" Lanlara:ColumnWidth=\"200\">")
                    .Replace("type=\"PortType\" />", "type=\"PortType\" Lanlara:ColumnWidth=\"50\" />")
                    .Replace("<xs:element name=\"Group\" Lanlara:AnchorRef=\"Groups/Group\" />",
                        "<xs:element name=\"Group\" Lanlara:AnchorRef=\"Groups/Group\" Lanlara:ComboBoxSelection=\"Name\" Lanlara:AnchorXPath=\"Groups/Group\" />" +
                        "<xs:element name=\"Note\" default=\"x\" Lanlara:ColumnWidth=\"60\"><xs:simpleType><xs:restriction base=\"xs:string\"><xs:maxLength value=\"3\" /></xs:restriction></xs:simpleType></xs:element>"),
                d => d.Replace("<Group AnchorRef=\"1001\" /></Terminal>", "<Group AnchorRef=\"1001\" /><Note>ab</Note></Terminal>"));
        }

        /// <summary>
        /// Opens the terminals in the data grid, as the main window does.
        /// </summary>
        private static Form HostTerminals(XmlWithSchemaDocument doc, out XmlDataGrid.XmlDataGrid grid)
        {
            // Sets up the page and grid the same way DataGridShowsDictionarySortsAndHidesColumn
            // does. The caller disposes the returned form, and the grid comes back through the out
            // parameter.
            XmlNodeCM terminals = doc.GetNode("Terminals");
            Page page = new Page();
            TabControl tabs = new TabControl();
            tabs.TabPages.Add(page);
            Form form = Host(tabs);
            page.Initialize("Terminals", doc, terminals, doc.GetSchemaElement(terminals.FirstChild), null, 0);
            page.Fill();
            grid = page.Grid;
            return form;
        }

        /// <summary>
        /// Checks that each column takes the width given in its schema element, and keeps it when
        /// the grid is refilled with a subset of the columns.
        /// </summary>
        [Fact]
        public void DataGridGivesEachColumnItsSchemaWidth()
        {
            XmlWithSchemaDocument doc = OpenWithNote();
            using (Form form = HostTerminals(doc, out XmlDataGrid.XmlDataGrid grid))
            {
                GridColumnStylesCollection styles = grid.TableStyles[0].GridColumnStyles;
                // Name, Port and Note get the widths 200, 50 and 60 from their Lanlara:ColumnWidth
                // attributes.
                Assert.Equal(new[] { 200, 50, 60 }, new[] { styles["Name"].Width, styles["Port"].Width, styles["Note"].Width });

                // Filled again with the columns picked in the column dialog.
                XmlNodeCM terminals = doc.GetNode("Terminals");
                XmlSchemaElement terminal = doc.GetSchemaElement(terminals.FirstChild);
                grid.HideGrid();
                // The refill passes only Port and Note, so their styles must keep 50 and 60
                // without Name before them.
                grid.FillIn("Terminals", terminals, terminal, new List<XmlSchemaElement> { XmlWithSchemaDocument.GetSchemaChild(terminal, "Port"), XmlWithSchemaDocument.GetSchemaChild(terminal, "Note") }, doc, null, 0);
                styles = grid.TableStyles[0].GridColumnStyles;
                Assert.Equal(new[] { 50, 60 }, new[] { styles["Port"].Width, styles["Note"].Width });
            }
        }

        /// <summary>
        /// Checks that the Note column, the last one, rejects text longer than its 3-character
        /// limit, both in the grid row and in the XML node.
        /// </summary>
        [Fact]
        public void DataGridRefusesATooLongValueInItsLastColumn()
        {
            XmlWithSchemaDocument doc = OpenWithNote();
            using (Form form = HostTerminals(doc, out XmlDataGrid.XmlDataGrid grid))
            {
                int note = grid.Table.Columns.IndexOf("Note");
                // Row 1 is T1, whose Note is "ab".
                grid.CurrentCell = new DataGridCell(1, note);
                // "ABCDE" has 5 characters, above the maxLength of 3. The visible GridTextBox is
                // the editor of the current cell.
                Controls<GridTextBox>(grid).Single(c => c.Visible).Text = "ABCDE";
                MessagesGUI.HideWindow = true;
                try
                {
                    ((XmlDataGridCustomEditor)grid.TableStyles[0].GridColumnStyles["Note"]).StopEdit();
                }
                finally
                {
                    MessagesGUI.HideWindow = false;
                }
                // The refused value leaves the stored "ab" both in the grid row and in the XML
                // node.
                Assert.Equal("ab", grid.View[1].Row[note]);
                Assert.Equal("ab", XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T1"), "Note").InnerText);
            }
        }

        /// <summary>
        /// Covers the reference column editor: it opens on the current name, stores the record
        /// typed, and shows no value when moved to the empty filter row.
        /// </summary>
        [Fact]
        public void DataGridReferenceCellTakesTheNameTypedAndTheFilterRowStartsEmptyAfterIt()
        {
            XmlWithSchemaDocument doc = OpenWithNote();
            using (Form form = HostTerminals(doc, out XmlDataGrid.XmlDataGrid grid))
            {
                // T1's group cell opens the column's editor on its value, though Mono raises the
                // grid's Enter while the editor fills and refuses a window whose text is null.
                int group = grid.Table.Columns.IndexOf("Group");
                grid.CurrentCell = new DataGridCell(1, group);
                GridAnchorReferencesControl editor = Controls<GridAnchorReferencesControl>(grid).Single();
                Assert.True(editor.Visible);
                // T1 references the Shops group in the sample, and the editor shows the referenced
                // record's name.
                Assert.Equal("Shops", editor.Text);
                editor.Controls.OfType<TextBox>().Single().Text = "Cafes";
                ((XmlDataGridCustomEditor)grid.TableStyles[0].GridColumnStyles["Group"]).StopEdit();
                // The stored reference must equal the anchor of the Cafes record.
                Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(Record(doc, "Groups", "Cafes")), XmlWithSchemaDocument.GetRecordAnchorRef(XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T1"), "Group"), true));
                // One editor serves every cell of the column: the filter row's, which is empty, does
                // not start on the reference of the cell before it.
                grid.CurrentCell = new DataGridCell(0, group);
                // Row 0 is the filter row, whose cell is empty, so the shared editor must show no
                // value rather than Cafes.
                Assert.Null(((CustomEditControl)editor).Value);
            }
        }

        /// <summary>
        /// A new row must take the default of its own column: "x" from Note's schema default.
        /// </summary>
        [Fact]
        public void DataGridNewRowTakesTheDefaultOfItsOwnColumn()
        {
            XmlWithSchemaDocument doc = OpenWithNote();
            using (Form form = HostTerminals(doc, out XmlDataGrid.XmlDataGrid grid))
            {
                // AddEmptyRow fills each column from its own schema default, so Note gets "x".
                XmlDataRow row = grid.Table.AddEmptyRow();
                Assert.Equal("x", row["Note"]);
            }
        }

        /// <summary>
        /// Covers a boolean stored as "1" and a date with seconds, each shown as a typed value, and
        /// a new row where these columns have no default.
        /// </summary>
        [Fact]
        public void DataGridShowsABooleanOneAndTheSecondsOfADateAndAddsARowWithoutTheirDefaults()
        {
            // T1 is active, stored as "1", the schema's other form of true, since a time with seconds.
            XmlWithSchemaDocument doc = Open(s => s.Replace("<xs:element name=\"Group\" Lanlara:AnchorRef=\"Groups/Group\" />",
                    "<xs:element name=\"Group\" Lanlara:AnchorRef=\"Groups/Group\" /><xs:element name=\"Active\" type=\"xs:boolean\" minOccurs=\"0\" /><xs:element name=\"Since\" type=\"xs:dateTime\" minOccurs=\"0\" />"),
                d => d.Replace("<Group AnchorRef=\"1001\" /></Terminal>", "<Group AnchorRef=\"1001\" /><Active>1</Active><Since>2020-01-02T10:20:30</Since></Terminal>"));
            using (Form form = HostTerminals(doc, out XmlDataGrid.XmlDataGrid grid))
            {
                Assert.Equal(new[] { "T1", "T2" }, RecordNames(grid));
                // The stored "1" is read as the boolean true, and the date keeps its seconds.
                Assert.Equal(true, grid.View[1].Row["Active"]);
                Assert.Equal(new DateTime(2020, 1, 2, 10, 20, 30), grid.View[1].Row["Since"]);

                // Neither column has a default, so a new row leaves them empty.
                XmlDataRow row = grid.Table.AddEmptyRow();
                // With no default in the schema, the cells stay DBNull.Value rather than false or
                // a date.
                Assert.Equal(DBNull.Value, row["Active"]);
                Assert.Equal(DBNull.Value, row["Since"]);
            }
        }

        /// <summary>
        /// With T1 and T2 both selected, closing the editor on T2's empty date without a change
        /// must not copy the empty value to T1.
        /// </summary>
        [Fact]
        public void DataGridKeepsTheDatesOfSelectedRowsWhenAnEmptyDateIsLeftAsItIs()
        {
            XmlWithSchemaDocument doc = Open(s => s.Replace("<xs:element name=\"Group\" Lanlara:AnchorRef=\"Groups/Group\" />",
                    "<xs:element name=\"Group\" Lanlara:AnchorRef=\"Groups/Group\" /><xs:element name=\"Since\" type=\"xs:dateTime\" minOccurs=\"0\" />"),
                d => d.Replace("<Group AnchorRef=\"1001\" /></Terminal>", "<Group AnchorRef=\"1001\" /><Since>2020-01-02T10:20:30</Since></Terminal>"));
            using (Form form = HostTerminals(doc, out XmlDataGrid.XmlDataGrid grid))
            {
                // Both records are selected, and T2's empty date is opened and left unchanged.
                grid.Select(1);
                grid.Select(2);
                MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, grid.RowHeaderWidth + 5, 5, 0);
                typeof(Control).GetMethod("OnMouseUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(grid, new object[] { click });
                Assert.Equal(new[] { 1, 2 }, grid.SelectedRows);
                // T2 has no Since value, so its cell opens empty and StopEdit closes it with
                // nothing typed.
                grid.CurrentCell = new DataGridCell(2, grid.Table.Columns.IndexOf("Since"));
                ((XmlDataGridCustomEditor)grid.TableStyles[0].GridColumnStyles["Since"]).StopEdit();
                // T1 keeps its date, so leaving T2's empty cell unchanged did not spread to the
                // other selected row.
                Assert.Equal("2020-01-02T10:20:30", XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T1"), "Since").InnerText);
            }
        }

        /// <summary>
        /// Saving a name that another record already has must throw and leave the record's node
        /// unchanged.
        /// </summary>
        [Fact]
        public void DataGridSaveForSelectedRowsReportsANameThatAnotherRecordHas()
        {
            XmlWithSchemaDocument doc = Open();
            using (Form form = HostTerminals(doc, out XmlDataGrid.XmlDataGrid grid))
            {
                // T2 given T1's name, as a value typed for several selected rows is saved.
                XmlDataRow t2 = (XmlDataRow)grid.View[2].Row;
                // Row 2 is T2, and "T1" is the Name of another record. Assert.Throws<Exception>
                // passes only when the thrown exception is exactly of type Exception, not a
                // subclass.
                Assert.Throws<Exception>(() => XmlDataRow.SaveItemChangesToXml(t2, t2.XML, "T1", grid.Table.Columns.IndexOf("Name"), true, false));
                Assert.Equal("T2", XmlWithSchemaDocument.GetNode(t2.XML, "Name").InnerText);
            }
        }

        /// <summary>
        /// Needs a database reachable through the connection string "DSN=Lanlara". Writes the
        /// sample to it, reopens the two dictionaries from it, and checks that the reference picker
        /// changes T1's group there.
        /// </summary>
        [Fact]
        public void AnchorReferencesControlSetsReferenceToRecordPicked()
        {
            XmlWithSchemaDocument file = Open();
            DB.DatabaseWrapper db = new DB.DatabaseWrapper();
            db.Open("DSN=Lanlara");
            // The static switch affects every document. The finally block resets it and closes the
            // connection even when an assertion fails.
            XmlWithSchemaDocument.isDataBase = true;
            try
            {
                file.DBConnection = db;
                // Every record is marked changed, so that the whole sample is written.
                foreach (string dictionary in new[] { "Groups", "Terminals" })
                    foreach (XmlNodeCM record in file.GetNode(dictionary).ChildNodes)
                    {
                        // Setting the name to a different value and then back marks the record
                        // changed while leaving its value as it was, for example "T1", then "T1~",
                        // then "T1".
                        XmlNodeCM name = XmlWithSchemaDocument.GetNode(record, "Name");
                        string value = name.InnerText;
                        file.SetValue(name, value + "~");
                        file.SetValue(name, value);
                    }
                // The save result must report SaveErrorEnum.OK before the records are read back.
                Assert.Equal(XmlWithSchemaDocument.SaveErrorEnum.OK, file.SaveToDB(true, null, true, true).Error);
                // A second document on the same schema and connection. Its dictionaries are loaded
                // from the database, so the records checked below come from the stored data, not
                // from the file.
                XmlWithSchemaDocument doc = new XmlWithSchemaDocument(file.Schema, false, false, null, db);
                doc.LoadDictionary(doc.GetNode("Groups"));
                doc.LoadDictionary(doc.GetNode("Terminals"));

                XmlNodeCM group = XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T1"), "Group");
                // The binding pairs the Group node with its schema element and document, and its
                // Value is the name of the referenced record.
                XmlNodeSchemaBinded binded = new XmlNodeSchemaBinded(group, doc.GetSchemaElement(group), doc);
                Assert.Equal("Shops", binded.Value);
                AnchorReferencesControl control = new AnchorReferencesControl(binded);
                using (Form form = Host(control))
                {
                    // The records of the dictionary are listed from the database; typing a name
                    // picks its record.
                    control.Controls.OfType<TextBox>().Single().Text = "Cafes";
                    Assert.Equal("Cafes", control.Text);
                    // Copying the control's text into the binding is the step that writes the
                    // reference.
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

        /// <summary>
        /// Covers three editors on a file-based document: the single-reference dialog, the bit mask
        /// dialog and the reference drop-down.
        /// </summary>
        [Fact]
        public void ReferenceAndBitMaskEditorsWorkWithNoDatabaseConnection()
        {
            // A document opened in file storage has no database connection.
            XmlWithSchemaDocument doc = Open();
            XmlNodeCM t1 = Record(doc, "Terminals", "T1");
            XmlNodeCM group = XmlWithSchemaDocument.GetNode(t1, "Group");
            using (DictionaryRefSingle dialog = new DictionaryRefSingle(doc, "Groups/Group", group))
            {
                // Showing the dialog without a modal loop lets the test set the list and press OK
                // itself. The using block disposes it afterwards.
                dialog.Show();
                ListBox list = Controls<ListBox>(dialog).Single();
                Assert.Equal(new[] { "Shops", "Cafes" }, list.Items.Cast<object>().Select(o => o.ToString()));
                // Index 1 is Cafes in the list order asserted just above.
                list.SelectedIndex = 1;
                Controls<Button>(dialog).Single(b => b.Name == "buttonOK").PerformClick();
            }
            Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(Record(doc, "Groups", "Cafes")), XmlWithSchemaDocument.GetRecordAnchorRef(XmlWithSchemaDocument.GetNode(t1, "Group"), true));

            // The bit mask editor reads its definition beside the schema.
            XmlNodeCM flags = XmlWithSchemaDocument.GetNode(t1, "Flags");
            // The factory is given the dialog kind and the definition file name, and the dialog's
            // title comes from that definition.
            CustomDialogFactory factory = new CustomDialogFactory("BitMaskDialog", "Flags.xml", doc);
            using (Form dialog = (Form)factory.CreateDialog(flags, flags.InnerText))
            {
                // InitDialog is called after CreateDialog with the same text and node, and the
                // title is checked only after that.
                factory.InitDialog((CustomDialog)dialog, flags.InnerText, flags);
                Assert.Equal("Terminal devices", dialog.Text);
            }

            // The drop-down of the reference lists the groups of the document.
            group = XmlWithSchemaDocument.GetNode(t1, "Group");
            XmlNodeSchemaBinded binded = new XmlNodeSchemaBinded(group, doc.GetSchemaElement(group), doc);
            AnchorReferencesControl control = new AnchorReferencesControl(binded);
            using (Form form = Host(control))
            {
                Assert.Equal(new[] { "Shops", "Cafes" }, Controls<ListView>(control).Single().Items.Cast<ListViewItem>().Select(i => i.Text));
                control.Controls.OfType<TextBox>().Single().Text = "Shops";
                binded.Value = control.Text;
            }
            // Typing Shops and committing it sets the reference back, and the binding then reports
            // that name.
            Assert.Equal("Shops", binded.Value);
        }

        [Fact]
        public void OrderedSetGivesTheChosenEntriesInTheOrderTheyWereMovedTo()
        {
            SelectOrderedSetControl control = new SelectOrderedSetControl();
            using (Form form = Host(control))
            {
                // The three entries A, B and C go into the chosen list in this order.
                control.SelectedItems = new[] { "A", "B", "C" }.Select(t => new SelectOrderedSetControl.SelectableItem { Text = t }).ToList();
                // C alone is picked in the chosen list and moved up once.
                ListBox chosen = Controls<ListBox>(control).Single(b => b.Name == "selectedItemsListBox");
                // Clearing first matters because, in a multi-select ListBox, setting SelectedIndex
                // adds to the selection instead of replacing it. That way C alone is moved.
                chosen.ClearSelected();
                chosen.SelectedIndex = 2;
                Controls<Button>(control).Single(b => b.Name == "moveUpButton").PerformClick();
                // C moves from position 2 to 1 and swaps with B.
                Assert.Equal(new[] { "A", "C", "B" }, control.SelectedItems.Select(i => i.Text));
            }
        }

        [Fact]
        public void TreeFormGivesThePathOfTheNodePicked()
        {
            XmlWithSchemaDocument doc = Open();
            using (XmlTreeForm dialog = new XmlTreeForm())
            {
                // Document, Params and DoModal are reached through the CustomDialog type.
                CustomDialog custom = dialog;
                custom.Document = doc;
                // The text before the "|" becomes the dialog title, asserted below. The text after
                // it is not checked here.
                custom.Params = "Pick|ignored";
                // The handler runs inside the modal loop started by DoModal, picks T2 and presses
                // OK, so DoModal returns true.
                dialog.Shown += (s, e) =>
                {
                    XmlTree.XmlTree tree = Controls<XmlTree.XmlTree>(dialog).Single();
                    tree.SelectedNode = Find(tree, "T2");
                    Controls<Button>(dialog).First(b => b.DialogResult == DialogResult.OK).PerformClick();
                };
                Assert.True(custom.DoModal());
                Assert.Equal("Pick", dialog.Text);
                XmlNodeCM t2 = Record(doc, "Terminals", "T2");
                // The dialog's value is the full path of T2 as GetFullNodePath gives it for T2 and
                // its schema element.
                Assert.Equal(doc.GetFullNodePath(t2, doc.GetSchemaElement(t2), true), custom.Value);
            }
        }

        /// <summary>
        /// Checks that a reference accepts only the name of an existing record, and that empty text
        /// replaces it with an empty placeholder.
        /// </summary>
        [Fact]
        public void ReferenceTakesOnlyTheNameOfARecordAndIsClearedByEmptyText()
        {
            XmlWithSchemaDocument doc = Open();
            XmlNodeCM group = XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T2"), "Group");
            XmlNodeSchemaBinded binded = new XmlNodeSchemaBinded(group, doc.GetSchemaElement(group), doc);
            XmlNodeSchemaBinded.DictionaryReferences references = (XmlNodeSchemaBinded.DictionaryReferences)binded.GetRestriction(XmlNodeSchemaBindedRestrictionsType.Enumeration);
            // Names and record nodes come in the same order, so position i of Entities names the
            // node at position i of Values.
            Assert.Equal(new[] { "Shops", "Cafes" }, references.Entities());
            Assert.Equal(new object[] { Record(doc, "Groups", "Shops"), Record(doc, "Groups", "Cafes") }, references.Values());
            // T2 references Cafes in the sample.
            Assert.Equal("Cafes", binded.Value);

            // "Bars" matches no group, so the reference still points at the Cafes anchor.
            binded.Value = "Bars";
            Assert.Equal(XmlWithSchemaDocument.GetRecordAnchor(Record(doc, "Groups", "Cafes")), XmlWithSchemaDocument.GetRecordAnchorRef(group, true));

            // Emptied, the reference is put back as an empty placeholder.
            binded.Value = "";
            // The node is fetched again because emptying puts a placeholder in its place. The
            // fresh binding below reads an empty string from it.
            group = XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T2"), "Group");
            Assert.True(XmlWithSchemaDocument.GetRecordAnchorRef(group, true).IsEmpty());
            Assert.Equal("", new XmlNodeSchemaBinded(group, doc.GetSchemaElement(group), doc).Value);
        }

        /// <summary>
        /// Checks that each extra field of the referenced records gets its own column in the
        /// picker, with an empty cell where a record lacks that field.
        /// </summary>
        [Fact]
        public void ReferenceListShowsEachExtraFieldUnderItsOwnColumn()
        {
            // Groups get a Code and a City, listed beside the name; Cafes has a City but no Code.
            XmlWithSchemaDocument doc = Open(s => s.Replace("<xs:element name=\"Name\" type=\"xs:string\" />",
                        "<xs:element name=\"Name\" type=\"xs:string\" /><xs:element name=\"Code\" type=\"xs:string\" minOccurs=\"0\" /><xs:element name=\"City\" type=\"xs:string\" minOccurs=\"0\" />")
                    .Replace("Lanlara:AnchorRef=\"Groups/Group\" />", "Lanlara:AnchorRef=\"Groups/Group\" Lanlara:AnchorXPath=\"Groups/Group\" Lanlara:EditorParams=\"columns^Code^City\" />"),
                d => d.Replace("<Name>Shops</Name>", "<Name>Shops</Name><Code>S1</Code><City>Bergen</City>").Replace("<Name>Cafes</Name>", "<Name>Cafes</Name><City>Oslo</City>"));
            XmlNodeCM group = XmlWithSchemaDocument.GetNode(Record(doc, "Terminals", "T1"), "Group");
            AnchorReferencesControl control = new AnchorReferencesControl(new XmlNodeSchemaBinded(group, doc.GetSchemaElement(group), doc));
            using (Form form = Host(control))
            {
                ListView list = Controls<ListView>(control).Single();
                // Each row gives the name first, then the extra fields in the order listed by the
                // editor parameters.
                Assert.Equal(new[] { "Shops", "S1", "Bergen" }, list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text));
                // Cafes has no Code, so its middle cell is empty and Oslo stays under the City
                // column.
                Assert.Equal(new[] { "Cafes", "", "Oslo" }, list.Items[1].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text));
            }
        }

        /// <summary>
        /// Checks that a password field nested inside a group bound as a category is still masked
        /// in the property grid.
        /// </summary>
        [Fact]
        public void GridMasksAPasswordInsideACategoryGroup()
        {
            XmlWithSchemaDocument doc = Open(s => s.Replace("<xs:element name=\"Group\" Lanlara:AnchorRef=\"Groups/Group\" />",
                    "<xs:element name=\"Group\" Lanlara:AnchorRef=\"Groups/Group\" /><xs:element name=\"Conn\" minOccurs=\"0\" Lanlara:BindAsCategory=\"true\"><xs:complexType><xs:sequence>" +
                    "<xs:element name=\"Pwd\" type=\"xs:string\" Lanlara:Password=\"true\" /></xs:sequence></xs:complexType></xs:element>"),
                d => d.Replace("<Group AnchorRef=\"1001\" /></Terminal>", "<Group AnchorRef=\"1001\" /><Conn><Pwd>secret</Pwd></Conn></Terminal>"));
            XmlNodeCM t1 = Record(doc, "Terminals", "T1");
            XmlGrid.XmlGrid grid = new XmlGrid.XmlGrid();
            using (Form form = Host(grid))
            {
                Assert.True(((InplaceXmlEditor)grid).FillIn(doc, t1, doc.GetSchemaElement(t1)));
                // Item searches recursively, so it reaches Pwd inside the Conn category row.
                GridItem pwd = Item(RootOf(grid), "Pwd");
                // The row's property descriptor must carry a PasswordPropertyTextAttribute whose
                // Password is true.
                Assert.True(((PasswordPropertyTextAttribute)pwd.PropertyDescriptor.Attributes[typeof(PasswordPropertyTextAttribute)]).Password);
            }
        }

        /// <summary>
        /// Checks that a date stored in a form other than the schema's dateTime lexical form is
        /// shown as stored, not reformatted or refused.
        /// </summary>
        [Fact]
        public void GridShowsADateStoredInAnotherFormatAsItIs()
        {
            XmlWithSchemaDocument doc = Open(s => s.Replace("<xs:element name=\"Group\" Lanlara:AnchorRef=\"Groups/Group\" />",
                    "<xs:element name=\"Group\" Lanlara:AnchorRef=\"Groups/Group\" /><xs:element name=\"Since\" type=\"xs:dateTime\" minOccurs=\"0\" />"),
                d => d.Replace("<Group AnchorRef=\"1001\" /></Terminal>", "<Group AnchorRef=\"1001\" /><Since>31.12.2020 10:00</Since></Terminal>"));
            XmlNodeCM t1 = Record(doc, "Terminals", "T1");
            XmlGrid.XmlGrid grid = new XmlGrid.XmlGrid();
            using (Form form = Host(grid))
            {
                Assert.True(((InplaceXmlEditor)grid).FillIn(doc, t1, doc.GetSchemaElement(t1)));
                GridItem since = Item(RootOf(grid), "Since");
                // The grid item itself is passed as the descriptor context, which requires the
                // grid item class to implement ITypeDescriptorContext. The text converted from the
                // row's value must equal the stored text exactly.
                Assert.Equal("31.12.2020 10:00", since.PropertyDescriptor.Converter.ConvertToString((ITypeDescriptorContext)since, since.Value));
            }
        }

        /// <summary>
        /// Direct children only. Deeper levels are not included.
        /// </summary>
        private static IEnumerable<string> Texts(TreeNode node)
        {
            return node.Nodes.Cast<TreeNode>().Select(n => n.Text);
        }

        /// <summary>
        /// With the sample as loaded, sorting modified records old first gives T1 before T2, and
        /// new first reverses them.
        /// </summary>
        [Fact]
        public void TreeSortsModifiedRecordsNewOrOldFirst()
        {
            XmlWithSchemaDocument doc = Open();
            XmlTree.XmlTree tree = new XmlTree.XmlTree();
            using (Form form = Host(tree, doc))
            {
                XmlTreeNode terminals = Find(tree, "Terminals");
                tree.SetSort(XmlTree.XmlTree.TreeSortType.ModifiedOldFirst);
                Assert.Equal(new[] { "T1", "T2" }, Texts(terminals));
                tree.SetSort(XmlTree.XmlTree.TreeSortType.ModifiedNewFirst);
                Assert.Equal(new[] { "T2", "T1" }, Texts(terminals));
            }
        }

        /// <summary>
        /// Covers finding tree nodes by path and by document node, and keeping the tree in step
        /// with records removed and added.
        /// </summary>
        [Fact]
        public void TreeFindsPathsAndFollowsAddedAndRemovedRecords()
        {
            XmlWithSchemaDocument doc = Open();
            XmlTree.XmlTree tree = new XmlTree.XmlTree();
            using (Form form = Host(tree, doc))
            {
                XmlTreeNode t1 = Find(tree, "T1");

                // A path is found only when each of its steps is.
                Assert.Same(t1, tree.FindTreeNode("Terminals\\T1"));
                Assert.Null(tree.FindTreeNode("Terminals\\X\\T1"));
                Assert.Null(tree.FindTreeNode("X\\Terminals"));

                // A deleted record is no longer found.
                XmlNodeCM t2 = Record(doc, "Terminals", "T2");
                // The record is removed through the document, and the tree must no longer find a
                // node for it.
                doc.RemoveNode(t2);
                Assert.Null(tree.FindTreeNode(t2));

                // Of two records added together, one that must die is left out, not the other.
                XmlNodeCM terminals = doc.GetNode("Terminals");
                // Deep clones of T1 stand in for new records. One is renamed Dying and flagged
                // MustDie, the other is renamed T3. Both are appended to the dictionary before the
                // tree is told about them.
                XmlNodeCM dying = (XmlNodeCM)t1.XML.CloneNode(true);
                XmlNodeCM t3 = (XmlNodeCM)t1.XML.CloneNode(true);
                XmlWithSchemaDocument.GetNode(dying, "Name").InnerText = "Dying";
                XmlWithSchemaDocument.GetNode(t3, "Name").InnerText = "T3";
                dying.MustDie = true;
                terminals.AppendChild(dying);
                terminals.AppendChild(t3);
                // Both are passed in one call, so skipping the flagged record must not skip T3
                // after it.
                tree.Add(new List<XmlNodeCM> { dying, t3 });
                Assert.Null(tree.FindTreeNode(dying));
                Assert.Equal("T3", tree.FindTreeNode(t3)?.Text);
            }
        }

        /// <summary>
        /// Checks the image lists when a schema image cannot be loaded, and the icon used when the
        /// tree keeps its own images.
        /// </summary>
        [Fact]
        public void TreeGivesEachSchemaImageItsOwnIcon()
        {
            // The Terminal element gets an image attribute whose file cannot be loaded.
            XmlWithSchemaDocument doc = Open(s => s.Replace("<xs:element name=\"Terminal\" ", "<xs:element name=\"Terminal\" Lanlara:Image=\"bad#terminal.ico\" "), d => d);
            // An image that cannot be loaded still takes its place in both image lists.
            XmlTree.XmlTree tree = new XmlTree.XmlTree();
            using (Form form = Host(tree, doc))
            {
                // Both the small and the 32-pixel lists hold one image per entry of ListOfImages,
                // so the unloadable image still takes its slot and later indexes stay aligned.
                Assert.Equal(new[] { tree.ListOfImages.Count, tree.ListOfImages.Count }, new[] { tree.ImgList.Images.Count, tree.ImageList32.Images.Count });
            }
            // A tree that keeps its own images has none for the terminals: they get icon 1.
            tree = new XmlTree.XmlTree { AllowReloadImages = false };
            using (Form form = Host(tree, doc))
            {
                // With AllowReloadImages false, the schema images are not loaded, and T1 shows
                // image index 1.
                Assert.Equal(1, Find(tree, "T1").ImageIndex);
            }
        }

        /// <summary>
        /// A small schema for the schema editor tests: Hidden carries a User attribute, Code
        /// carries SetAttributes and a minimum length of 2, and Mode allows Fast and Slow.
        /// </summary>
        private const string SettingsSchema = @"<?xml version=""1.0"" encoding=""utf-8""?>
<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"" xmlns:Lanlara=""urn:lanlara:sample"">
  <xs:element name=""Settings"">
    <xs:complexType>
      <xs:sequence>
        <xs:element name=""Hidden"" type=""xs:string"" Lanlara:User=""nobody"" />
        <xs:element name=""Code"" Lanlara:SetAttributes=""a=1"">
          <xs:simpleType><xs:restriction base=""xs:string""><xs:minLength value=""2"" /></xs:restriction></xs:simpleType>
        </xs:element>
        <xs:element name=""Mode"">
          <xs:simpleType><xs:restriction base=""xs:string""><xs:enumeration value=""Fast"" /><xs:enumeration value=""Slow"" /></xs:restriction></xs:simpleType>
        </xs:element>
      </xs:sequence>
    </xs:complexType>
  </xs:element>
</xs:schema>";

        /// <summary>
        /// Each call writes to a new random .xsd file in the temp folder, so a test can overwrite
        /// its copy without affecting another test.
        /// </summary>
        private static string WriteSettingsSchema()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xsd");
            File.WriteAllText(path, SettingsSchema);
            return path;
        }

        [Fact]
        public void SchemaTreeOpenedOnAFileShowsEnumMembers()
        {
            XSDSchemaTree tree = new XSDSchemaTree(WriteSettingsSchema());
            using (Form form = Host(tree))
            {
                // The root node is Settings, and the enumeration values appear as the children of
                // its Mode node.
                Assert.Equal(new[] { "Fast", "Slow" }, Texts(tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "Mode")));
            }
        }

        [Fact]
        public void SchemaSavedKeepsHiddenElementsMinLengthAndSetAttributes()
        {
            string path = WriteSettingsSchema();
            // Open and Save rewrite the schema at the same path, and the checks below read the
            // rewritten text.
            Assert.True(XmlTree.Schema.Open(path).Save());
            string saved = File.ReadAllText(path);
            Assert.Contains("name=\"Hidden\" Lanlara:User=\"nobody\"", saved);
            // The expected text has no space before "/>", unlike the source, so it matches only
            // the rewritten file, not the original.
            Assert.Contains("<xs:minLength value=\"2\"/>", saved);
            Assert.Contains("Lanlara:SetAttributes=\"a=1\"", saved);
        }

        /// <summary>
        /// Checks that saving keeps the bounds of a long restriction and escapes an ampersand in a
        /// caption once, when the schema also contains a list type.
        /// </summary>
        [Fact]
        public void SchemaWithAListSavesTheBoundsOfALongAndACaptionWithAnAmpersand()
        {
            string path = WriteSettingsSchema();
            // Inserts, before Mode, a Tags element with a string list type and a Count element
            // restricted to long values from 1 to 99 with an escaped ampersand in its caption.
            File.WriteAllText(path, SettingsSchema.Replace("<xs:element name=\"Mode\">",
                "<xs:element name=\"Tags\"><xs:simpleType><xs:list itemType=\"xs:string\" /></xs:simpleType></xs:element>" +
                "<xs:element name=\"Count\" Lanlara:Caption=\"Tills &amp; cards\"><xs:simpleType><xs:restriction base=\"xs:long\"><xs:minInclusive value=\"1\" /><xs:maxInclusive value=\"99\" /></xs:restriction></xs:simpleType></xs:element>" +
                "<xs:element name=\"Mode\">"));
            Assert.True(XmlTree.Schema.Open(path).Save());
            string saved = File.ReadAllText(path);
            // The ampersand must stay escaped exactly once after saving, neither raw nor as
            // "&amp;amp;".
            Assert.Contains("Lanlara:Caption=\"Tills &amp; cards\"", saved);
            Assert.Contains("<xs:minInclusive value=\"1\"/>", saved);
            Assert.Contains("<xs:maxInclusive value=\"99\"/>", saved);
            // Opening and saving the already rewritten file a second time must succeed as well.
            Assert.True(XmlTree.Schema.Open(path).Save());
        }
    }
}
