/*
 * A WinForms user control that edits an array parameter of a schema-backed XML document, in one of
 * two modes that the parameter's schema picks. In the plain mode, Add creates a default child
 * under parameterNode, Remove deletes the selected child from the XML, and Change edits that
 * child's own children through a dialog. In the reference mode, Add picks from the existing nodes
 * that the AnchorRef path names, and Remove only drops the list entry. Each list item keeps its
 * XML node in Tag, which the handlers and Text read back. ValueChanged fires after reference-mode
 * adds and removes, and after any confirmed change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using Nevron.UI.WinForm.Controls;
using Lanlara.LogRoute;

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// Serves as an IMultiNodeValidation participant, but ValidateNode does no checking of its own.
    /// </summary>
    public class MultiNodeParameterArrayControl : UserControl, IMultiNodeValidation
    {
        #region IMultiNodeValidation

        /// <summary>
        /// Returns true whatever the list holds, so this control never blocks validation.
        /// </summary>
        public bool ValidateNode()
        {
            return true;
        }

        #endregion

        #region Fields

        /// <summary>
        /// The sender passed is always this control, so a listener can read Text to get the current
        /// reference list.
        /// </summary>
        public delegate void ValueChangedHandler(object sender);
        public event ValueChangedHandler ValueChanged;

        /// <summary>
        /// May be null; removeButton_Click checks for null before touching its children.
        /// </summary>
        readonly XmlNodeCM parameterNode;
        readonly XmlSchemaElement parameterSchema;
        readonly XmlWithSchemaDocument document;
        /// <summary>
        /// In the reference mode this is the first schema child of the parameter; otherwise it is
        /// the child schema that GetCreatableChild reports.
        /// </summary>
        readonly XmlSchemaElement creatableChildSchema;
        readonly bool isRefsArray;
        /// <summary>
        /// Assigned only in the reference mode and left null otherwise; addButton_Click reads it
        /// only on the reference branch.
        /// </summary>
        readonly List<XmlNodeCM> references;
        readonly XmlSchemaElement referenceSchema;

        #endregion

        #region Constructors

        public MultiNodeParameterArrayControl(
            XmlWithSchemaDocument doc,
            XmlNodeCM parameterNode, 
            XmlSchemaElement parameterSchema)
        {
            this.parameterNode = parameterNode;
            this.parameterSchema = parameterSchema;
            this.document = doc;
            // The AnchorRef attribute on the child schema names the schema path of the target
            // nodes. Both the target schema and the list of matching nodes are looked up once,
            // here in the constructor.
            this.isRefsArray = XmlWithSchemaDocument.IsRefsArray(parameterSchema);
            if(isRefsArray)
            {
                creatableChildSchema = XmlWithSchemaDocument.GetSchemaChildren(parameterSchema)[0] as XmlSchemaElement;
                string referenceSchemaName = XmlWithSchemaDocument.GetSchemaAttribute(
                    creatableChildSchema, "Lanlara:AnchorRef");
                referenceSchema = XmlWithSchemaDocument.GetSchemaChild(document.SchemaRoot, referenceSchemaName);
                references = XmlWithSchemaDocument.GetNodesBySchemaPath(document.Xml, referenceSchemaName);
            }
            else
            {
                creatableChildSchema = XmlWithSchemaDocument.GetCreatableChild(parameterSchema);
            }
            // Must run before the lines below, because it creates the combo box and buttons they
            // use.
            InitializeComponent();

            // The combo box is visible only in the reference mode; index 0 ("Adding") is the
            // default, and its item starts the string that Text builds.
            this.actionComboBox.Visible = isRefsArray;
            this.actionComboBox.Items.Add(new NListBoxItem(Messages.Get("Adding")));
            this.actionComboBox.Items.Add(new NListBoxItem(Messages.Get("Removing")));
            this.actionComboBox.SelectedIndex = 0;

            // With the combo box hidden, Add and Remove move up by its height to fill the gap:
            // with the designer values, Add goes from y=32 to 32-23=9 and Remove from 61 to 38.
            // Change is bottom-anchored and stays where it is.
            if (!isRefsArray)
            {
                addButton.Location = new System.Drawing.Point(addButton.Left, addButton.Top - actionComboBox.Height);
                removeButton.Location = new System.Drawing.Point(removeButton.Left, removeButton.Top - actionComboBox.Height);
            }
        }

        #endregion

        #region Event Handlers

        private void addButton_Click(object sender, EventArgs e)
        {
            if (!isRefsArray)
            {
                XmlNodeCM newNode = null;
                // If the child schema declares an Identity attribute, a dialog asks for the value
                // first, and its first Identity entry is passed to the new node.
                string schemaIdentity = XmlWithSchemaDocument.GetSchemaAttribute(creatableChildSchema, "Lanlara:Identity");
                // The Modified flag is restored after creation, so adding a default node leaves
                // the flag as it was, whether or not the dialog was confirmed.
                bool savedModified = document.Modified;
                if (!string.IsNullOrEmpty(schemaIdentity))
                {
                    IdentityValueDialog dlg = new IdentityValueDialog(Messages.Get("DialogCreating"), 
                                                                      parameterNode, 
                                                                      creatableChildSchema,
                                                                      document.Xml.DocumentElement, 
                                                                      false, false);
                    if (dlg.ShowDialog(this.Parent) == DialogResult.OK)
                    {
                        newNode = document.CreateSubNodeByDefault(this.parameterNode,
                                                          this.creatableChildSchema,
                                                          schemaIdentity,
                                                          dlg.Identity[0]);
                    }
                }
                else
                {
                    newNode = document.CreateSubNodeByDefault(this.parameterNode, this.creatableChildSchema);
                }
                document.Modified = savedModified;
                // newNode stays null when the identity dialog is not confirmed, and then nothing
                // is listed. No ValueChanged is raised on this branch.
                if (newNode != null)
                {
                    NListBoxItem newLBI = new NListBoxItem();
                    newLBI.Text = XmlWithSchemaDocument.GetNodeUIName(newNode, creatableChildSchema, false, null);
                    newLBI.Tag = newNode;
                    itemsListBox.Items.Add(newLBI);
                    itemsListBox.SelectedIndex = itemsListBox.Items.Count - 1;
                    removeButton.Enabled = true;
                    changeButton.Enabled = true;
                }
            }
            else if (references.Count > 0)
            {
                string editorName = XmlWithSchemaDocument.GetSchemaAttribute(parameterSchema, "Lanlara:Editor");                
                CustomDialog dlg = new SelectOrderedSetDialog();
                (dlg as SelectOrderedSetDialog).Text = Messages.Get("SelectNode");                
                // When the schema's editor is SelectOrderedSetDialog, the text from the first '|'
                // onward, bar included, becomes the dialog's Params: "X|true|false" gives
                // "|true|false". Without a bar, Params keeps the dialog's own value. Any other
                // editor gets "|false|false".
                if (editorName == "SelectOrderedSetDialog")
                {
                    string editorParams = XmlWithSchemaDocument.GetSchemaAttribute(parameterSchema, "Lanlara:EditorParams");
                    int barIndex = editorParams.IndexOf('|');
                    if (barIndex != -1)
                    {
                        dlg.Params = editorParams.Substring(barIndex);
                    }
                }
                else
                {
                    dlg.Params = "|false|false";
                }
                List<SelectOrderedSetDialog.SelectableItem> items =
                    new List<SelectOrderedSetDialog.SelectableItem>();                
                // Index records each node's position in references, in document order.
                int i = 0;
                foreach (XmlNodeCM node in references)
                {
                    string text = XmlWithSchemaDocument.GetNodeUIName(node, referenceSchema, false, null);                    
                    SelectOrderedSetDialog.SelectableItem item = new SelectOrderedSetDialog.SelectableItem();
                    item.Text = text;
                    item.Item = node;
                    item.Index = i++;
                    items.Add(item);
                }
                (dlg as SelectOrderedSetDialog).SetItems(items);
                if (dlg.DoModal())
                {
                    // Each selected node is appended in turn, without checking it against entries
                    // already listed, and the last one appended ends up selected.
                    foreach (SelectOrderedSetDialog.SelectableItem item in (dlg as SelectOrderedSetDialog).SelectedItems)
                    {
                        NListBoxItem newLBI = new NListBoxItem();
                        newLBI.Text = item.Text;
                        newLBI.Tag = item.Item as XmlNodeCM;
                        itemsListBox.Items.Add(newLBI);
                        itemsListBox.SelectedIndex = itemsListBox.Items.Count - 1;
                    }
                    if (isRefsArray && ValueChanged != null)
                    {
                        ValueChanged.Invoke(this);
                    }
                    // Change stays disabled on this branch, so reference entries are never opened
                    // in the edit dialog.
                    removeButton.Enabled = true;
                }
            }
        }

        private void removeButton_Click(object sender, EventArgs e)
        {
            // By operator precedence this reads (plain mode and parameterNode has children) or
            // reference mode.
            if (!isRefsArray &&
                (null != parameterNode && parameterNode.HasChildNodes) ||
                isRefsArray)
            {
                if (itemsListBox.SelectedIndex >= 0)
                {
                    if (!isRefsArray && null != parameterNode)
                    {
                        // In the plain mode the node is removed from the XML as well; in the
                        // reference mode only the list entry goes.
                        parameterNode.RemoveChild((XmlNodeCM)((NListBoxItem)itemsListBox.SelectedItem).Tag);
                    }
                    // The same index is selected again, so the next item takes the removed one's
                    // place. Example: with 3 items, removing index 2 leaves 2 items, 2 > 2 is
                    // false, and no selection is set.
                    int index = itemsListBox.SelectedIndex;
                    itemsListBox.Items.RemoveAt(itemsListBox.SelectedIndex);
                    if (itemsListBox.Items.Count > index)
                    {
                        itemsListBox.SelectedIndex = index;
                    }
                    if (isRefsArray && ValueChanged != null)
                    {
                        ValueChanged.Invoke(this);
                    }
                }
            }
            // Checked even when nothing was removed, so an empty list always leaves both buttons
            // disabled.
            if (itemsListBox.Items.Count == 0)
            {
                removeButton.Enabled = false;
                changeButton.Enabled = false;
            }
        }

        private void changeButton_Click(object sender, EventArgs e)
        {
            if (itemsListBox.SelectedIndex >= 0)
            {
                XmlNodeCM node = itemsListBox.SelectedItemTag as XmlNodeCM;
                List<Pair<XmlNodeCM, XmlSchemaElement>> childrenWithSchema =
                    new List<Pair<XmlNodeCM, XmlSchemaElement>>();
                // Each child of the selected node is paired with the schema element of the same
                // name directly under creatableChildSchema. A null Tag yields an empty list.
                for (XmlNodeCM childNode = node != null ? node.FirstChild : null;
                     childNode != null;
                     childNode = childNode.NextSibling)
                {
                    childrenWithSchema.Add(
                        new Pair<XmlNodeCM, XmlSchemaElement>(
                            childNode,
                            XmlWithSchemaDocument.GetImmediateSchemaChildByName(creatableChildSchema, childNode.Name)));
                }
                MultiNodesDialog dlg = new MultiNodesDialog()
                {
                    Document = document,
                    Node =  node,
                    Nodes = childrenWithSchema,
                    CheckVisibleIf = false
                };
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    foreach (Pair<XmlNodeCM, XmlSchemaElement> childWithSchema in dlg.Nodes)
                    {
                        try
                        {
                            Pair<XmlSchemaElement, string> schemaAndValue;
                            // Only children for which the dialog returned a value are written
                            // back.
                            if (dlg.NodesAndValues.TryGetValue(childWithSchema.First, out schemaAndValue))
                            {
                                // Children whose schema carries both AnchorRef and
                                // ComboBoxSelection take the value as an anchor; all other
                                // children get it as plain InnerText.
                                if (document.HasSchemaAttributeInternal(childWithSchema.Second, "Lanlara:AnchorRef") &&
                                document.HasSchemaAttributeInternal(childWithSchema.Second, "Lanlara:ComboBoxSelection"))
                                {
                                    CAnchor anchor = CAnchor.CreateNew(schemaAndValue.Second);
                                    // An empty anchor leaves the child unchanged. A valid one sets
                                    // the reference and, on a no-item placeholder, clears its
                                    // NoItemNode, Value and MustDie state.
                                    if (!anchor.IsEmpty())
                                    {
                                        XmlWithSchemaDocument.SetRecordAnchorRef(childWithSchema.First, anchor);
                                        if (XmlWithSchemaDocument.IsNoItemNode(childWithSchema.First))
                                        {
                                            childWithSchema.First.NoItemNode = false;
                                            childWithSchema.First.Value = null;
                                            childWithSchema.First.MustDie = false;
                                        }
                                    }
                                }
                                else
                                {
                                    childWithSchema.First.InnerText = schemaAndValue.Second;
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            // Failures are logged one child at a time, so the loop goes on with
                            // the remaining children.
                            Log.Write(ex);
                        }
                    }
                    // The entry's text is rebuilt from the edited node, so changed values show up
                    // in the list.
                    itemsListBox.Items[itemsListBox.SelectedIndex].Text =
                        XmlWithSchemaDocument.GetNodeUIName(node, creatableChildSchema, false, null);
                    itemsListBox.Refresh();
                    if (ValueChanged != null)
                    {                        
                        ValueChanged.Invoke(this);
                    }
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// In the reference mode this returns the selected action's string form followed by each
        /// listed node's record anchor, each ending in ';', for example
        /// "{action};{anchor1};{anchor2};". In the plain mode it returns null.
        /// </summary>
        public override string Text
        {
            get
            {
                if (this.isRefsArray)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(actionComboBox.SelectedItem + ";");
                    foreach (NListBoxItem item in itemsListBox.Items)
                    {
                        sb.AppendFormat("{0};", XmlWithSchemaDocument.GetRecordAnchor(item.Tag as XmlNodeCM, true));
                    }
                    return sb.ToString();
                }
                return null;
            }
        }
        /// <summary>
        /// Always returns null; no node is exposed by this control.
        /// </summary>
        public XmlNodeCM Node
        {
            get
            {
                return null;
            }
        }

        #endregion

        #region Overridden Methods

        /// <summary>
        /// Disposes the designer component container, if one was created, before the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Code generated with Visual Studio

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Lays the list out on the left, stretching with the control, and the buttons in a
        /// 98-pixel column at x=198 on the right. The combo box sits at the top, which is why the
        /// constructor shifts the buttons when it is hidden.
        /// </summary>
        private void InitializeComponent()
        {
            this.itemsListBox = new Nevron.UI.WinForm.Controls.NListBox();
            this.addButton = new Nevron.UI.WinForm.Controls.NButton();
            this.removeButton = new Nevron.UI.WinForm.Controls.NButton();
            this.changeButton = new Nevron.UI.WinForm.Controls.NButton();
            this.actionComboBox = new Nevron.UI.WinForm.Controls.NComboBox();
            this.SuspendLayout();
            // 
            // itemsListBox
            // 
            this.itemsListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.itemsListBox.Location = new System.Drawing.Point(3, 3);
            this.itemsListBox.Name = "itemsListBox";
            this.itemsListBox.Size = new System.Drawing.Size(189, 124);
            this.itemsListBox.TabIndex = 0;
            // 
            // addButton
            // 
            this.addButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.addButton.Location = new System.Drawing.Point(198, 32);
            this.addButton.Name = "addButton";
            this.addButton.Size = new System.Drawing.Size(98, 23);
            this.addButton.TabIndex = 1;
            this.addButton.Text = "+";
            this.addButton.Click += new System.EventHandler(this.addButton_Click);
            // 
            // removeButton
            // 
            this.removeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.removeButton.Location = new System.Drawing.Point(198, 61);
            this.removeButton.Name = "removeButton";
            this.removeButton.Size = new System.Drawing.Size(98, 23);
            this.removeButton.TabIndex = 2;
            this.removeButton.Text = "-";
            this.removeButton.Click += new System.EventHandler(this.removeButton_Click);
            // 
            // changeButton
            // 
            this.changeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.changeButton.Enabled = false;
            this.changeButton.Location = new System.Drawing.Point(198, 104);
            this.changeButton.Name = "changeButton";
            this.changeButton.Size = new System.Drawing.Size(98, 23);
            this.changeButton.TabIndex = 3;
            this.changeButton.Text = "...";
            this.changeButton.Click += new System.EventHandler(this.changeButton_Click);
            // 
            // actionComboBox
            // 
            this.actionComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.actionComboBox.Location = new System.Drawing.Point(198, 3);
            this.actionComboBox.Name = "actionComboBox";
            this.actionComboBox.Size = new System.Drawing.Size(98, 23);
            this.actionComboBox.TabIndex = 4;
            // 
            // MultiNodeParameterArrayControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.actionComboBox);
            this.Controls.Add(this.changeButton);
            this.Controls.Add(this.removeButton);
            this.Controls.Add(this.addButton);
            this.Controls.Add(this.itemsListBox);
            this.Name = "MultiNodeParameterArrayControl";
            this.Size = new System.Drawing.Size(305, 138);
            this.ResumeLayout(false);

        }

        private Nevron.UI.WinForm.Controls.NListBox itemsListBox;
        private Nevron.UI.WinForm.Controls.NButton addButton;
        private Nevron.UI.WinForm.Controls.NButton removeButton;
        private Nevron.UI.WinForm.Controls.NButton changeButton;
        private Nevron.UI.WinForm.Controls.NComboBox actionComboBox;

        #endregion
    }
}
