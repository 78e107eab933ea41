/*
 * A modal dialog that shows a document's tree and returns the path of the chosen node. Document
 * and Params are set before DoModal. DoModal fills the tree, shows the dialog, and then stores the
 * selected node's full path in Value.
 */
using System;
using System.Windows.Forms;
using Lanlara.Xml.UI;
using Lanlara.Xml;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.XmlTree
{
    public partial class XmlTreeForm : LocalizableDialog, CustomDialog
    {
        public XmlTreeForm()
        {
            InitializeComponent();

            if(!DesignMode)
                Localize();
        }

        public XmlWithSchemaDocument Document { private get; set; }
        public string Params
        {
            set
            {
                // Only the first '|'-separated part becomes the caption. Split always returns at
                // least one part, so any non-null value sets Text.
                string[] param = value.Split('|');
                if (param.Length > 0)
                    Text = param[0];
            }
        }

        public string Value { get; set; }
        public XmlNodeCM Node { private get; set; }

        public bool DoModal()
        {
            if (Document != null)
                xmlTree.FillIn(Document);

            bool ret;

            ret = ShowDialog() == DialogResult.OK;
            // The path is stored whether the dialog closed with OK or Cancel, so callers must
            // check the return value before using Value.
            if (xmlTree.SelectedNode != null)
            {
                XmlTreeNode selectedNode = xmlTree.SelectedNode as XmlTreeNode;
                if (Document != null && selectedNode != null)
                {
                    Value = Document.GetFullNodePath(selectedNode.XML, Document.GetSchemaElement(selectedNode.XML), true);
                }
            }

            return ret;
        }
    }
}
