using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Schema;

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// Edits several nodes at once, one parameter control per node (or per schema element for
    /// nodes that do not exist yet). The edited values are read from NodesAndValues and
    /// NodeSchemasAndValues after OK; nothing is written to the document here.
    /// </summary>
    public class MultiNodesDialog : LocalizableDialog, CustomDialog
    {
        private readonly MultiNodesParametersSetControl parametersControl;
        private string value;

        public MultiNodesDialog()
        {
            parametersControl = new MultiNodesParametersSetControl { Dock = DockStyle.Fill };

            Button ok = new Button { Text = "%DialogOk%", Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
            Button cancel = new Button { Text = "%DialogCancel%", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
            Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 35 };
            ok.Location = new Point(buttons.Width - 160, 6);
            cancel.Location = new Point(buttons.Width - 80, 6);
            ok.Click += (s, e) =>
            {
                if (parametersControl.ValidateNode())
                {
                    DialogResult = DialogResult.OK;
                }
            };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);

            Controls.Add(parametersControl);
            Controls.Add(buttons);
            CancelButton = cancel;
            ClientSize = new Size(420, 360);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            ShowCaptionImage = false;
            CheckVisibleIf = true;
            Text = "%MultiNodesDialog%";
            Localize();
            Load += (s, e) => Fill();
        }

        public XmlWithSchemaDocument Document { get; set; }

        public XmlNodeCM Node { get; set; }

        /// <summary>
        /// The nodes to edit with their schema elements. Without them the children of Node are edited.
        /// </summary>
        public List<Pair<XmlNodeCM, XmlSchemaElement>> Nodes { get; set; }

        /// <summary>
        /// Schema elements of values to enter for nodes that do not exist yet.
        /// </summary>
        public List<XmlSchemaElement> NodesSchema { get; set; }

        public List<XmlNodeCM> ParentNodes { get; set; }

        public bool ShowAddButton { get; set; }

        public bool CheckVisibleIf { get; set; }

        public string Params { get; set; }

        public Dictionary<XmlNodeCM, Pair<XmlSchemaElement, string>> NodesAndValues
        {
            get { return parametersControl.NodesAndValues; }
        }

        public Dictionary<XmlSchemaElement, string> NodeSchemasAndValues
        {
            get { return parametersControl.NodeSchemasAndValues; }
        }

        /// <summary>
        /// The value entered for Node, or the value given.
        /// </summary>
        public string Value
        {
            get
            {
                Pair<XmlSchemaElement, string> entered;
                if (Node != null && NodesAndValues.TryGetValue(Node, out entered))
                    return entered.Second;
                return value;
            }
            set { this.value = value; }
        }

        public bool DoModal()
        {
            return ShowDialog() == DialogResult.OK;
        }

        private void Fill()
        {
            parametersControl.Clear();
            if (Nodes == null && Node != null && Document != null)
            {
                Nodes = new List<Pair<XmlNodeCM, XmlSchemaElement>>();
                for (XmlNodeCM child = Node.FirstChild; child != null; child = child.NextSibling)
                {
                    XmlSchemaElement childSchema = Document.GetSchemaElement(child);
                    if (childSchema != null)
                        Nodes.Add(new Pair<XmlNodeCM, XmlSchemaElement>(child, childSchema));
                }
            }
            if (Nodes != null && Nodes.Count > 0)
                parametersControl.Add(Document, Nodes, CheckVisibleIf);
            if (NodesSchema != null)
            {
                foreach (XmlSchemaElement schema in NodesSchema)
                    parametersControl.Add(Document, schema, null, CheckVisibleIf);
            }
        }
    }
}
