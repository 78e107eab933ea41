/*
 * Dialog that lets the user tick which columns of a generated grid table to show. The constructor
 * lists every simple-typed, user-visible child of each complex child of the schema node, ticking
 * those whose caption is in the given list. Clicking OK copies the ticked elements into
 * SelectedColumns and closes with DialogResult.OK; cancelling leaves SelectedColumns empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Schema;

using Lanlara.Xml;
using Lanlara.Xml.UI;

namespace Lanlara.XmlDataGrid
{
    /// <summary>
    /// Represents a dialog form of selecting a columns of a generated data grid table.
    /// </summary>
    public class SelectColumnsDialog : LocalizableDialog
    {
        private System.ComponentModel.IContainer components;
        private Button okButton;
        private Button cancelButton;
        private CheckedListBox columnsCheckedListBox;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public SelectColumnsDialog(XmlSchemaElement schemaNode, 
            string currentUserName, int currentUserLevel, List<string> columns)
        {
            // Controls must exist before Localize runs and before the list box is filled below.
            InitializeComponent();

            Localize();

            ControlHelper.SetDoubleBuffered(this, true);

            // Created empty here, so a cancelled dialog still gives a non-null, empty list.
            SelectedColumns = new List<XmlSchemaElement>();

            // fill checked list box by columns
            ICollection schemaChildren = XmlWithSchemaDocument.GetSchemaChildren(schemaNode);
            foreach (XmlSchemaElement childSchema in schemaChildren)
            {
                XmlSchemaComplexType childSchemaComplexType = XmlWithSchemaDocument.CheckSchemaComplexType(childSchema);
                if (childSchemaComplexType != null)
                {
                    // A complex child's particle is assumed to be a sequence; any other particle
                    // kind makes this cast throw.
                    ICollection sequenceSchemaChildren = ((XmlSchemaSequence)childSchemaComplexType.Particle).Items;
                    foreach (XmlSchemaElement column in sequenceSchemaChildren)
                    {
                        // Only simple-typed elements that the user may see in the "datagrid"
                        // context become selectable columns.
                        if (XmlWithSchemaDocument.CheckSchemaSimpleType(column) != null &&
                            XmlWithSchemaDocument.VisibleForUser(column, currentUserName, currentUserLevel, "datagrid"))
                        {
                            string caption = XmlWithSchemaDocument.GetCaption(column, true);
                            columnsCheckedListBox.Items.Add(new ChechedSchemaItem { Element = column });
                            // Existing columns are matched by caption, so two elements with the
                            // same caption are both ticked if that caption is listed.
                            if (columns.Contains(caption))
                            {
                                // The item just added is the last one, so its index is Count - 1.
                                columnsCheckedListBox.SetItemChecked(columnsCheckedListBox.Items.Count - 1, true);
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Runs before the dialog closes with OK, and keeps the list box order of the ticked items.
        /// </summary>
        private void okButton_Click(object sender, EventArgs e)
        {
            SelectedColumns.Clear();
            for (int i = 0; i < columnsCheckedListBox.CheckedItems.Count; i++)
            {
                SelectedColumns.Add(((ChechedSchemaItem)columnsCheckedListBox.CheckedItems[i]).Element);
            }
        }

        /// <summary>
        /// Wraps a schema element so the list box shows its caption, taken from ToString.
        /// </summary>
        private class ChechedSchemaItem
        {
            public XmlSchemaElement Element { get; set; }

            public override string ToString()
            {
                return XmlWithSchemaDocument.GetCaption(Element, true);
            }
        }

        /// <summary>
        /// Gets the selected columns.
        /// </summary>
        public List<XmlSchemaElement> SelectedColumns { get; private set; }

        #region Component Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.columnsCheckedListBox = new System.Windows.Forms.CheckedListBox();
            this.SuspendLayout();
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(205, 12);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 0;
            this.okButton.Text = "%DialogOk%";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(205, 41);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "%DialogCancel%";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // columnsCheckedListBox
            // 
            this.columnsCheckedListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.columnsCheckedListBox.CheckOnClick = true;
            this.columnsCheckedListBox.FormattingEnabled = true;
            this.columnsCheckedListBox.Location = new System.Drawing.Point(12, 12);
            this.columnsCheckedListBox.Name = "columnsCheckedListBox";
            this.columnsCheckedListBox.Size = new System.Drawing.Size(187, 244);
            this.columnsCheckedListBox.TabIndex = 2;
            // 
            // SelectColumnsDialog
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Controls.Add(this.columnsCheckedListBox);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Name = "SelectColumnsDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "%EditColumns%";
            this.ResumeLayout(false);
        }
        #endregion
    }
}
