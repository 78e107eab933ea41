using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Schema;

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// List of the records of a dictionary for choosing the one a new record's identity refers to.
    /// Text is the identity of the chosen record.
    /// </summary>
    public class IdentityAnchorReferencesControl : UserControl
    {
        private readonly ListBox listBox;
        private readonly List<string> identities = new List<string>();

        public IdentityAnchorReferencesControl()
        {
            listBox = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            listBox.SelectedIndexChanged += (s, e) => OnTextChanged(e);
            listBox.DoubleClick += listBox_DoubleClick;
            Controls.Add(listBox);
        }

        /// <summary>
        /// With check boxes, several records can be marked.
        /// </summary>
        public bool CheckBoxes
        {
            get { return listBox.SelectionMode == SelectionMode.MultiSimple; }
            set { listBox.SelectionMode = value ? SelectionMode.MultiSimple : SelectionMode.One; }
        }

        /// <summary>
        /// A double click on a record closes the form with OK.
        /// </summary>
        public bool CloseAfterSelect { get; set; }

        public void Fill(List<XmlNodeCM> records, XmlSchemaElement recordSchema)
        {
            listBox.Items.Clear();
            identities.Clear();
            if (records == null)
                return;
            foreach (XmlNodeCM record in records)
            {
                XmlNodeCM identity = XmlWithSchemaDocument.GetIdentityNodeStatic(record, recordSchema, true);
                identities.Add(identity != null ? identity.InnerText : record.InnerText);
                listBox.Items.Add(XmlWithSchemaDocument.GetNodeUIName(record, recordSchema, false, false));
            }
            if (listBox.Items.Count > 0)
                listBox.SelectedIndex = 0;
        }

        public override string Text
        {
            get { return listBox != null && listBox.SelectedIndex >= 0 ? identities[listBox.SelectedIndex] : ""; }
            set { }
        }

        private void listBox_DoubleClick(object sender, System.EventArgs e)
        {
            Form form = FindForm();
            if (CloseAfterSelect && form != null && listBox.SelectedIndex >= 0)
            {
                form.DialogResult = DialogResult.OK;
            }
        }
    }
}
