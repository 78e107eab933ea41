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
            Form form = new Form();
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);
            form.Show();
            Application.DoEvents();
            return form;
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
                List<string> texts = new List<string>();
                XmlNodeCM selected = null;
                tree.OnNodeSelected += (node, schema, refresh) => selected = node;

                XmlTreeNode t1 = Find(tree.Nodes, "T1");
                Assert.NotNull(Find(tree.Nodes, "Groups"));
                Assert.NotNull(Find(tree.Nodes, "Terminals"));
                Assert.NotNull(Find(tree.Nodes, "Cafes"));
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
                XmlTreeNode t1 = Find(tree.Nodes, "T1");
                XmlTreeNode t2 = Find(tree.Nodes, "T2");

                // A click selects one node; a Ctrl+click adds the next one.
                tree.SelectedNode = t1;
                tree.ToggleNode(t2, true);
                Assert.Equal(new TreeNode[] { t1, t2 }, tree.SelectedNodes);
                Assert.Equal(System.Drawing.SystemColors.Highlight, t2.BackColor);

                // Collapsing their dictionary takes them out of the selection, with their colours;
                // the dictionary, now the tree's current node, is selected instead.
                tree.CollapseNode(t1.Parent);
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

        [Fact]
        public void GridShowsRecordFieldsAndWritesTypedValueToDocument()
        {
            XmlWithSchemaDocument doc = Open();
            XmlNodeCM t1 = Record(doc, "Terminals", "T1");
            XmlGrid.XmlGrid grid = new XmlGrid.XmlGrid();
            using (Form form = Host(grid))
            {
                Assert.True(((InplaceXmlEditor)grid).FillIn(doc, t1, doc.GetSchemaElement(t1)));
                GridItem root = grid.SelectedGridItem;
                while (root.Parent != null)
                    root = root.Parent;
                GridItem port = Item(root, "Port");
                Assert.NotNull(Item(root, "Name"));
                Assert.NotNull(Item(root, "Flags"));
                Assert.Equal("8080", port.Value);

                // What the grid does with the text typed into a cell.
                PropertyDescriptor descriptor = port.PropertyDescriptor;
                descriptor.SetValue(null, descriptor.Converter.ConvertFrom((ITypeDescriptorContext)port, null, "9090"));
                Assert.Equal("9090", XmlWithSchemaDocument.GetNode(t1, "Port").InnerText);

                // A port above the facet's 65535 and flags that miss the pattern are refused.
                MessagesGUI.HideWindow = true;
                try
                {
                    descriptor.SetValue(null, descriptor.Converter.ConvertFrom((ITypeDescriptorContext)port, null, "70000"));
                    GridItem flags = Item(root, "Flags");
                    flags.PropertyDescriptor.SetValue(null, flags.PropertyDescriptor.Converter.ConvertFrom((ITypeDescriptorContext)flags, null, "XY"));
                }
                finally
                {
                    MessagesGUI.HideWindow = false;
                }
                Assert.Equal("9090", XmlWithSchemaDocument.GetNode(t1, "Port").InnerText);
                Assert.Equal("05", XmlWithSchemaDocument.GetNode(t1, "Flags").InnerText);
            }
        }
    }
}
