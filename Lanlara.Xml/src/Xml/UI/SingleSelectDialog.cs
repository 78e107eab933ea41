/*
 * Modal single-choice list driven through the CustomDialog interface. The caller sets Params and
 * Value, and DoModal builds the caption and items from Params and pre-selects from Value. On OK it
 * writes the chosen text back into Value. Double-click accepts the selection, and when
 * AllowReorder is on the items can be dragged to a new position.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.Xml.UI
{
    public sealed class SingleSelectDialog : LocalizableDialog, CustomDialog
    {
        private Nevron.UI.WinForm.Controls.NButton cancel;
        private Nevron.UI.WinForm.Controls.NButton ok;
        private Nevron.UI.WinForm.Controls.NListBox listBox;
        private Nevron.UI.WinForm.Controls.NDecorator NDecorator1;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components;
        /// <summary>
        /// Comma-separated current value on the way in, the selected item text on the way out.
        /// </summary>
        private string values;
        private string param;

        public SingleSelectDialog()
        {
            InitializeComponent();
            this.Localize();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region CustomDialog Members

        string CustomDialog.Params
        {
            set { this.param = value; }
        }

        string CustomDialog.Value
        {
            get { return values; }
            set { this.values = value; }
        }

        /// <summary>
        /// Document and Node are accepted and ignored.
        /// </summary>
        XmlWithSchemaDocument CustomDialog.Document
        {
            set {}
        }
        XmlNodeCM CustomDialog.Node
        {
            set { }
        }
        /// <summary>
        /// Params reads "caption|key1|text1|key2|text2…". Value is a comma-separated list of texts;
        /// the first item of the list found in it is pre-selected. Returns true only on OK with a
        /// selection.
        /// </summary>
        bool CustomDialog.DoModal()
        {
            int idx = param.IndexOf('|');
            if (idx < 0)
                MessagesGUI.ThrowMessage("SingleSelectInvalidParam");
            // ThrowMessage is expected to end the call when no '|' is present; the text before the
            // first '|' becomes the localized caption.
            Text = LocalizeString(param.Substring(0, idx));
            param = param.Substring(idx + 1);
            string[] arVals = values.Split(',');
            string[] arParam = param.Split('|');
            // After the caption is removed, the rest must split into key/text pairs. The keys are
            // never read, so the list shows and returns texts only.
            if (arParam.Length % 2 != 0)
                MessagesGUI.ThrowMessage("SingleSelectInvalidParam");
            for (int i = 0; i < arParam.Length; i += 2)
            {
                // Texts are localized before they are compared with Value, so Value must hold
                // localized text. For example, Params "Color|r|Red|g|Green" with Value "Green"
                // lists Red and Green and selects index 2 / 2 = 1.
                string s = LocalizeString(arParam[i + 1]);
                listBox.Items.Add(s);
                if (Array.IndexOf(arVals, s) >= 0 && listBox.SelectedIndex < 0)
                    listBox.SelectedIndex = i / 2;
            }
            // Without a match the first item is selected, if there is one.
            if (listBox.SelectedIndex < 0 && listBox.Items.Count > 0)
                listBox.SelectedIndex = 0;
            if (ShowDialog() == DialogResult.OK && listBox.SelectedItem != null)
            {
                // Value changes only on OK; Cancel leaves the caller's value as it was.
                values = listBox.SelectedItem.ToString();
                return true;
            }

            return false;
        }
        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.cancel = new Nevron.UI.WinForm.Controls.NButton();
            this.ok = new Nevron.UI.WinForm.Controls.NButton();
            this.listBox = new Nevron.UI.WinForm.Controls.NListBox();
            this.NDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).BeginInit();
            this.NDecorator1.SuspendLayout();
            this.SuspendLayout();
            // 
            // cancel
            // 
            this.cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancel.Location = new System.Drawing.Point(398, 228);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(75, 23);
            this.cancel.TabIndex = 2;
            this.cancel.Text = "%DialogCancel%";
            this.cancel.UseVisualStyleBackColor = false;
            // 
            // ok
            // 
            this.ok.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ok.Location = new System.Drawing.Point(317, 228);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(75, 23);
            this.ok.TabIndex = 1;
            this.ok.Text = "%DialogOk%";
            this.ok.UseVisualStyleBackColor = false;
            // 
            // listBox
            // 
            this.listBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.listBox.Location = new System.Drawing.Point(3, 4);
            this.listBox.Name = "listBox";
            this.listBox.Size = new System.Drawing.Size(476, 204);
            this.listBox.TabIndex = 0;
            this.listBox.DragDrop += new System.Windows.Forms.DragEventHandler(this.listBox_DragDrop);
            this.listBox.DragOver += new System.Windows.Forms.DragEventHandler(this.listBox_DragOver);
            this.listBox.DoubleClick += new System.EventHandler(this.listBox_DoubleClick);
            this.listBox.MouseDown += new System.Windows.Forms.MouseEventHandler(this.listBox_MouseDown);
            // 
            // NDecorator1
            // 
            this.NDecorator1.Controls.Add(this.listBox);
            this.NDecorator1.Controls.Add(this.ok);
            this.NDecorator1.Controls.Add(this.cancel);
            this.NDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.NDecorator1.Location = new System.Drawing.Point(0, 0);
            this.NDecorator1.Name = "NDecorator1";
            this.NDecorator1.Size = new System.Drawing.Size(482, 263);
            this.NDecorator1.TabIndex = 3;
            // 
            // SingleSelectDialog
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(482, 263);
            this.MinimumSize = new System.Drawing.Size(200, 150);
            this.Controls.Add(this.NDecorator1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SingleSelectDialog";
            this.ShowCaptionImage = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).EndInit();
            this.NDecorator1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
        #region Files

        private void listBox_DoubleClick(object sender, EventArgs e)
        {
            // A double-click with nothing selected does nothing.
            if (listBox.SelectedItem != null)
            {
                DialogResult = DialogResult.OK;
                Close(); /// без этого Close или сброса DialogResult в OnClosing мы не можем закрыть форму кликанув 2 раза
            }
        }
        private void listBox_DragDrop(object sender, DragEventArgs e)
        {
            // Determine whether the user has dropped the item over the ListBox.
            Point point = listBox.PointToClient(new Point(e.X, e.Y));
            // Determine the index of the item the user is currently dragging.
            int itemIndex = listBox.IndexFromPoint(point);
            if (itemIndex < 0)           // We are either over the bottom of the last item in the list
                // or below the last item in the list.  Either way, we want
                // to insert the item in the last position in the list.
                itemIndex = listBox.Items.Count - 1;

            // The target index is found before the item is removed. For example, with items A, B,
            // C and A dropped onto C the index is 2. Removing A leaves B, C, and inserting at 2
            // gives B, C, A.
            object item = listBox.SelectedItem;
            listBox.Items.Remove(item);
            listBox.Items.Insert(itemIndex, item);
            listBox.SelectedIndex = itemIndex;
        }
        private void listBox_DragOver(object sender, DragEventArgs e)
        {
            // Every drag over the list shows as a move, which DragDrop then performs.
            e.Effect = DragDropEffects.Move;
        }
        private void listBox_MouseDown(object sender, MouseEventArgs e)
        {
            // Dragging starts only when reordering is enabled, and it carries the currently
            // selected item.
            if (listBox.AllowDrop)
            {
                if (listBox.SelectedItem == null)
                    return;
                listBox.DoDragDrop(listBox.SelectedItem, DragDropEffects.Move);
            }
        }
        public bool AllowReorder { get { return listBox.AllowDrop; } set { listBox.AllowDrop = value; } }
        /// <summary>
        /// Returns the texts of all items in their current list order, not just the selected one.
        /// </summary>
        public System.Collections.Generic.List<string> Values
        {
            get
            {
                System.Collections.Generic.List<string> selected = new System.Collections.Generic.List<string>();
                foreach (NListBoxItem item in listBox.Items)
                {
                    selected.Add(item.Text);
                }
                return selected;
            }
        }

        #endregion
    }
}
