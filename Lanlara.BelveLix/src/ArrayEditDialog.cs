/*
 * Lets a user edit a comma-separated array of short text, byte or BCD elements in a list view,
 * within an element count and per-element length. The host first sets CustomDialog.Params to
 * configure the type, limits and masking checkbox, then sets Value to fill the list, calls
 * DoModal, and reads Value back as the items' texts joined by commas. Add, Delete and Edit change
 * the list. The label-edit handler applies the length limit and type-specific rules to every
 * committed edit. Owner drawing masks the item texts with bullets while the checkbox is shown and
 * unchecked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using Lanlara.Xml.UI;
using Lanlara.Xml;

namespace Lanlara.BelveLix
{
    public partial class ArrayEditDialog : LocalizableDialog, CustomDialog
    {
        private XmlDocumentCM document;

        /// <summary>
        /// Selects the edit rules in listViewElements_AfterLabelEdit and the placeholder text of
        /// new items; it is parsed by name from the second Params field.
        /// </summary>
        private enum ArrayEditDialogType
        {
            String,
            Byte,
            BCD
        };

        private ArrayEditDialogType dialogType;
        /// <summary>
        /// Both limits stay 0 until Params supplies parseable numbers; with maxArrayLength at 0,
        /// Add never inserts anything.
        /// </summary>
        private int maxElemLength;
        private int maxArrayLength;

        public ArrayEditDialog()
        {
            InitializeComponent();
            Localize();
            listViewElements.SetDoubleBuffered(true);
            // The checkbox stays hidden unless Params carries a non-empty fifth field, so masking
            // in DrawItem is off by default.
            CBShowPsw.Visible = false;
        }

        #region CustomDialog Members

        string CustomDialog.Params
        {
            set
            {
                // Expected layout is "caption|type|maxCount|maxElemLength|showFlag", for example
                // "Name|BCD|10|6|x"; only the caption is required, and missing fields keep their
                // current values.
                string[] sVals = value.Split('|');
                Text = XmlWithSchemaDocument.GetNodeUINameWithReplacedResource(sVals[0]);
                if (sVals.Length > 1)
                {
                    // Enum.Parse is case-sensitive here, so the field must match String, Byte or
                    // BCD exactly, or an ArgumentException is thrown.
                    dialogType = (ArrayEditDialogType)Enum.Parse(typeof(ArrayEditDialogType), sVals[1]);
                }
                if (sVals.Length > 2)
                {
                    // A non-numeric count leaves maxArrayLength unchanged instead of failing the
                    // whole Params assignment.
                    try
                    {
                        maxArrayLength = Convert.ToInt32(sVals[2]);
                    }
                    catch (Exception)
                    {
                    }
                }
                if (sVals.Length > 3)
                {
                    try
                    {
                        maxElemLength = Convert.ToInt32(sVals[3]);
                    }
                    catch (Exception)
                    {
                    }
                }
                if (sVals.Length > 4)
                {
                    CBShowPsw.Visible = !string.IsNullOrEmpty(sVals[4]);  // NodeRefGroupUIGroup for control's show
                }
                // The labels are refreshed after all fields are read, so they show the final
                // limits, including 0 when none were given.
                labelMaxElemSize.Text = string.Format(Messages.Get("ArrayEditMaxElemSize"), maxElemLength);
                labelMaxArraySize.Text = string.Format(Messages.Get("ArrayEditMaxArraySize"), maxArrayLength);
            }
        }

        XmlNodeCM CustomDialog.Node
        {
            set { }
        }

        string CustomDialog.Value
        {
            get
            {
                // Capacity allows each element plus a separating comma. For example, 3 items with
                // maxElemLength 6 give 3*7+1 = 22.
                StringBuilder sb = new StringBuilder(listViewElements.Items.Count * (maxElemLength+1) + 1);
                foreach (ListViewItem li in listViewElements.Items)
                {
                    sb.Append(li.Text);
                    sb.Append(",");
                }
                // Removes the trailing comma, so "A," and "B," become "A,B"; with no items the
                // result is an empty string.
                if (sb.Length > 0)
                {
                    sb.Remove(sb.Length - 1, 1);
                }
                return sb.ToString();
            }
            set
            {
                // An empty string adds no items and leaves Delete as it was. Items are appended to
                // what is already in the list and are not length-checked, because the edit rules
                // run only on label edits.
                if (value.Length > 0)
                {
                    string[] elems = value.Split(',');
                    foreach (string elem in elems)
                    {
                        listViewElements.Items.Add(elem);
                    }
                    if (elems.Length > 0)
                    {
                        buttonDelete.Enabled = true;
                    }
                }
            }
        }

        XmlWithSchemaDocument CustomDialog.Document
        {
            set { document = value.Xml; }
        }

        bool CustomDialog.DoModal()
        {
            // buttonOk carries DialogResult.OK, so only that button, not Cancel or closing the
            // window, makes this return true.
            DialogResult res = ShowDialog();

            if (res == DialogResult.OK)
            {
                return true;
            }
            return false;
        }
        #endregion

        private void buttonAdd_Click(object sender, EventArgs e)
        {
            // New items are capped at maxArrayLength. Text elements start as "..." and byte and
            // BCD elements as "00". The new item is selected so Edit applies to it.
            if (listViewElements.Items.Count < this.maxArrayLength)
            {
                listViewElements.Items.Add(dialogType == ArrayEditDialogType.String ? "..." : "00");
                listViewElements.Items[listViewElements.Items.Count - 1].Selected = true;
                buttonDelete.Enabled = true;
            }
        }

        private void buttonDelete_Click(object sender, EventArgs e)
        {
            if (listViewElements.SelectedIndices.Count != 0)
            {
                // MultiSelect is off, so at most one index is selected. After removal, the item
                // that moved into the same slot is selected, or the new last item. For example,
                // deleting index 2 of 3 selects index 1.
                int index = listViewElements.SelectedIndices[0];
                listViewElements.Items.RemoveAt(index);
                if (listViewElements.Items.Count > 0)
                {
                    listViewElements.Items[Math.Min(index, listViewElements.Items.Count - 1)].Selected = true;
                }
            }
            if (listViewElements.Items.Count == 0)
            {
                buttonDelete.Enabled = false;
            }
        }

        private void listViewElements_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            // A null label means the user cancelled; the item keeps its old text.
            if (e.Label == null) // cancel edit -> nothing to change
            {
                e.CancelEdit = true;
                return;
            }
            // Too-long input is cut to maxElemLength and written directly, and the edit is
            // cancelled so that text is not overwritten with the raw label. Processing still
            // continues into the switch with the original label.
            if (e.Label.Length > this.maxElemLength)
            {
                listViewElements.Items[e.Item].Text = e.Label.Substring(0, this.maxElemLength);
                e.CancelEdit = true;
            }
            else if (e.Label.Length == 0)
            {
                // Clearing a label deletes the element, and a neighbour is selected as in
                // buttonDelete_Click.
                listViewElements.Items.RemoveAt(e.Item);
                if (listViewElements.Items.Count > 0)
                {
                    listViewElements.Items[Math.Min(e.Item, listViewElements.Items.Count - 1)].Selected = true;
                }
                e.CancelEdit = true;
                return;
            }

            switch (dialogType)
            {
                case ArrayEditDialogType.String:
                    // Shorter strings are right-padded with spaces, so every committed text
                    // element is exactly maxElemLength characters long.
                    if (e.Label.Length < this.maxElemLength)
                    {
                        listViewElements.Items[e.Item].Text = e.Label.PadRight(this.maxElemLength, ' ');
                        e.CancelEdit = true;
                    }
                    break;
                case ArrayEditDialogType.Byte:
                    try
                    {
                        // Convert.ToByte accepts only decimal 0..255. Anything else cancels the
                        // edit, so the old text stays.
                        Convert.ToByte(e.Label);
                    }
                    catch (Exception)
                    {
                        e.CancelEdit = true;
                    }
                    break;
                case ArrayEditDialogType.BCD:
                    string label = e.Label.Length > this.maxElemLength ? e.Label.Substring(0, this.maxElemLength) : e.Label;
                    // With maxElemLength 6, "123" (shorter than 5) becomes "000123". "12345" skips
                    // this step, and the odd-length check below makes it "012345". Each BCD byte
                    // needs two digits.
                    if (e.Label.Length < this.maxElemLength-1)  // filling with 0
                    {
                        label = e.Label.PadLeft(this.maxElemLength, '0');
                        listViewElements.Items[e.Item].Text = label;
                        e.CancelEdit = true;
                    }
                    if (label != null && label.Length % 2 != 0)  // filling with 0
                    {
                        listViewElements.Items[e.Item].Text = "0" + label;
                        e.CancelEdit = true;
                    }
                    break;
            }
            return;
        }


        private void listViewElements_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            // This also fires on deselection; buttonDelete_Click checks for a selection itself.
            buttonDelete.Enabled = true;
        }

        private void listViewElements_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            // OwnerDraw is on, so the handler paints the selection background and the text itself.
            if ((e.State & ListViewItemStates.Selected) != 0  || e.Item.Selected)
            {
                // Draw the background for a selected item.
                e.Graphics.FillRectangle(Brushes.LightGray, e.Bounds);
                e.DrawFocusRectangle();
            }
            if (CBShowPsw.Visible && !CBShowPsw.Checked)
            {                
                string s = e.Item.Text;
                // The real text is swapped for an equal number of bullets only while drawing and
                // restored at once, so Value and editing still see the real content.
                e.Item.Text = new string('●', s.Length);
                e.DrawText();
                e.Item.Text = s;
            }
            else
            {
                e.DrawText();
            }
        }

        private void CBShowPsw_CheckStateChanged(object sender, EventArgs e)
        {
            // Forces a repaint so DrawItem switches between masked and plain text right away.
            listViewElements.Invalidate();
        }

        private void buttonEdit_Click(object sender, EventArgs e)
        {
            if (listViewElements.SelectedIndices.Count > 0)  // must be only 0 or 1 count
            {
                // Works because LabelEdit is enabled on the list view. The committed text goes
                // through listViewElements_AfterLabelEdit.
                listViewElements.Items[listViewElements.SelectedIndices[0]].BeginEdit(); // will run AfterLabelEdit if user enters changes
            }
        }
    }
}
