using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Schema;

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// Chooses the records of the dictionary named by anchorRef that a reference collection holds.
    /// The records the collection refers to now are checked at start; CheckedNodes gives the
    /// checked records after OK.
    /// </summary>
    public class DictionaryRefs : LocalizableDialog
    {
        private readonly CheckedListBox listView;
        private readonly List<XmlNodeCM> dictionaryNodes = new List<XmlNodeCM>();

        public DictionaryRefs(XmlWithSchemaDocument doc, string anchorRef, XmlNodeCM currentRefs, XmlSchemaElement currentRefsSchema)
        {
            listView = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
            Button ok = new Button { Text = "%DialogOk%", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
            Button cancel = new Button { Text = "%DialogCancel%", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
            Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 35 };
            ok.Location = new Point(buttons.Width - 160, 6);
            cancel.Location = new Point(buttons.Width - 80, 6);
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            Controls.Add(listView);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new Size(400, 360);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            ShowCaptionImage = false;
            Text = XmlWithSchemaDocument.GetCaption(currentRefsSchema);
            Localize();

            List<CAnchor> checkedAnchors = new List<CAnchor>();
            foreach (XmlNodeCM child in currentRefs.ChildNodes)
            {
                CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchorRef(child, true);
                if (!anchor.IsEmpty())
                    checkedAnchors.Add(anchor);
            }

            XmlNodeCM records = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(currentRefs, anchorRef) : doc.GetNode(anchorRef);
            if (records == null)
                MessagesGUI.ThrowMessage("CannotSelectFromEmptyDict");
            XmlSchemaElement recordsSchema = doc.GetSchemaElement(records);
            for (; records != null; records = records.NextSibling)
            {
                CAnchor recordAnchor = XmlWithSchemaDocument.GetRecordAnchor(records, true);
                if (recordAnchor.IsEmpty())
                    continue;
                dictionaryNodes.Add(records);
                listView.Items.Add(XmlWithSchemaDocument.GetNodeUIName(records, recordsSchema, false, false), checkedAnchors.Contains(recordAnchor));
            }
        }

        public List<XmlNodeCM> CheckedNodes
        {
            get
            {
                List<XmlNodeCM> result = new List<XmlNodeCM>();
                foreach (int index in listView.CheckedIndices)
                    result.Add(dictionaryNodes[index]);
                return result;
            }
        }
    }
}
