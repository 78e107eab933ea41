/*
 * Provides a grid cell editor made of a read-only text box and a "..." button, where every change
 * comes from a dialog opened by clicking the button or double-clicking the text. OpenDialog_Click
 * chooses the dialog from the schema: a reference-array element gets a SelectOrderedSetDialog or a
 * DictionaryRefs list, the class reference MultiNodesDialog gets a dialog over the current nodes
 * and selected rows, and any other class reference goes through CustomDialogFactory. The chosen
 * text lands in the text box, and the Value getter hands it to the grid as a RefsNodeItem, a
 * MultiNodesItem with per-node values, or plain text. The click handler ends by raising Leave.
 */
using System;
using System.Windows.Forms;
using Nevron.UI.WinForm.Controls;
using System.Xml.Schema;
using System.Collections.Generic;
using System.Drawing;

namespace Lanlara.XmlDataGrid
{
	public class GridDialogBox : UserControl, CustomEditControl
	{
		#region DataMembers
		private NButton OpenDialog;
		private NTextBox Edit;

        /// <summary>
        /// Created on the first click that reaches the generic branch and reused afterwards.
        /// </summary>
        protected Lanlara.Xml.UI.CustomDialogFactory dialog = null;
        protected readonly XmlDataTable dataTable;
        readonly private Lanlara.Xml.XmlWithSchemaDocument xmlDoc;
        /// <summary>
        /// Computed once from the schema element in the constructor; together with isMultiNodes it
        /// picks both the dialog and the shape of Value.
        /// </summary>
        readonly private bool isRefsArray;
        readonly  XmlSchemaElement nodeSchema=null;
        /// <summary>
        /// refDialog is created once and kept, while refsDialog and multiNodesDialog are replaced
        /// on each click; multiNodesDialog is kept so the Value getter can read its results.
        /// </summary>
        Lanlara.Xml.SelectOrderedSetDialog refDialog = null;
        Lanlara.Xml.UI.DictionaryRefs refsDialog = null;
        /// <summary>
        /// First schema child of the reference array, refreshed on each click when the array has
        /// children; used for the items' display names and the AnchorRef lookup.
        /// </summary>
        XmlSchemaElement refNodeSchema = null;
        readonly private string dlgClassRef="";
        readonly private string dlgParam="";
        readonly private bool isMultiNodes=false;
        Lanlara.Xml.UI.MultiNodesDialog multiNodesDialog = null;
		#endregion

        public GridDialogBox(string dialogClassRef, string dialogParam, Lanlara.Xml.XmlWithSchemaDocument doc, XmlDataTable table, XmlSchemaElement element, bool multiNodes)
		{
			xmlDoc = doc;
            isRefsArray = Lanlara.Xml.XmlWithSchemaDocument.IsRefsArray(element);
            nodeSchema = element;
            dataTable = table;
            dlgClassRef = dialogClassRef;
            dlgParam = dialogParam;
            isMultiNodes = multiNodes;
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            // Set after InitializeComponent, which has to create the button first.
            OpenDialog.BackColor = System.Drawing.Color.FromKnownColor(System.Drawing.KnownColor.Control);
        }

        #region CustomEditControl Members

        public object Value
        {
            get 
            {
                // A reference array yields a RefsNodeItem tied to the current node, unless
                // multi-node mode is on, which takes precedence.
                if(isRefsArray && !isMultiNodes)
                {
                    return new XmlDataGrid.RefsNodeItem(Edit.Text, dataTable.CurrentXmlNode);

                }
                else if (isMultiNodes)
                {
                    List<string> param = new List<string>();

                    if (multiNodesDialog != null)
                    {
                        // Per-node values win: one entry per current node, in CurrentXmlNodes
                        // order, looked up by node. Only when there are none are the schema-keyed
                        // values used, in the dictionary's enumeration order.
                        if (multiNodesDialog.NodesAndValues.Count > 0)
                        {
                            foreach (Lanlara.Xml.XmlNodeCM cmNode in dataTable.CurrentXmlNodes)
                            {
                                param.Add(multiNodesDialog.NodesAndValues[cmNode].Second);
                            }
                        }
                        else if (multiNodesDialog.NodeSchemasAndValues.Count > 0)
                        {
                            foreach (KeyValuePair<XmlSchemaElement, string> item in multiNodesDialog.NodeSchemasAndValues)
                            {
                                param.Add(item.Value);
                            }
                        }
                        // When the dialog offered the add button, each selected row is re-read
                        // from its XML node.
                        if (multiNodesDialog.ShowAddButton)
                        {
                            foreach (int rowIndex in dataTable.Grid.SelectedRows)
                            {
                                XmlDataRow row = dataTable.Grid.View[rowIndex].Row as XmlDataRow;
                                if (row != null)
                                {
                                    dataTable.Grid.Table.RefreshRow(row.XML, rowIndex);
                                }

                            }

                        }
                    }
                    // param stays empty when no dialog has been opened yet or it returned no
                    // values.
                    return new XmlDataGrid.MultiNodesItem(Edit.Text, dataTable.CurrentXmlNodes, param);


                }
                return Edit.Text;
	 
            }
            set 
            {
                // Masking is switched on when the current node's schema element has
                // Lanlara:Password set; nothing here switches it back off.
                if (xmlDoc.GetSchemaAttributeInternal(xmlDoc.GetSchemaElement(dataTable.CurrentXmlNode), "Lanlara:Password", false))
                 {
                     Edit.UseSystemPasswordChar = true;
                 }
                Edit.Text = value.ToString();
            }
        }

        /// <summary>
        /// The clipboard commands go straight to the inner text box.
        /// </summary>
        void CustomEditControl.Copy()
        {
            Edit.Copy();
        }

        void CustomEditControl.Cut()
        {
            Edit.Cut();
        }

        void CustomEditControl.Paste()
        {
            Edit.Paste();
         }

        #endregion

        #region Windows Form Designer generated code
		private void InitializeComponent()
		{
            this.OpenDialog = new Nevron.UI.WinForm.Controls.NButton();
            this.Edit = new Nevron.UI.WinForm.Controls.NTextBox();
            this.SuspendLayout();
            // 
            // OpenDialog
            // 
            this.OpenDialog.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.OpenDialog.Location = new System.Drawing.Point(129, 1);
            this.OpenDialog.Name = "OpenDialog";
            this.OpenDialog.Size = new System.Drawing.Size(22, 14);
            this.OpenDialog.TabIndex = 1;
            this.OpenDialog.Text = "...";
            this.OpenDialog.Click += new System.EventHandler(this.OpenDialog_Click);
            // 
            // Edit
            // 
            this.Edit.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.Edit.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.Edit.Location = new System.Drawing.Point(1, 1);
            this.Edit.Name = "Edit";
            this.Edit.ReadOnly = true;
            this.Edit.Size = new System.Drawing.Size(128, 13);
            this.Edit.TabIndex = 0;
            this.Edit.DoubleClick += new System.EventHandler(this.OpenDialog_Click);
            // 
            // GridDialogBox
            // 
            this.Controls.Add(this.Edit);
            this.Controls.Add(this.OpenDialog);
            this.Name = "GridDialogBox";
            this.Size = new System.Drawing.Size(150, 14);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

        protected void OpenDialog_Click(object sender, System.EventArgs e)
		{
            if (isRefsArray)
            {
                // The editor attribute is read only on the first click; a missing attribute or any
                // other editor name leaves refDialog null, so the DictionaryRefs branch runs
                // instead.
                if (refDialog == null)
                {
                    string editor = xmlDoc.GetSchemaAttributeInternal(nodeSchema, "Lanlara:Editor", (string)null);
                    if (String.Compare(editor, "SelectOrderedSetDialog", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string editorParams = xmlDoc.GetSchemaAttributeInternal(nodeSchema, "Lanlara:EditorParams", (string)null);
                        refDialog = new Lanlara.Xml.SelectOrderedSetDialog();
                        ((Lanlara.Xml.UI.CustomDialog)refDialog).Document = xmlDoc;
                        ((Lanlara.Xml.UI.CustomDialog)refDialog).Params = editorParams;
                    }
                }
                // get schema node for element of references array node
                XmlSchemaObjectCollection refSchemaChildNodes = Lanlara.Xml.XmlWithSchemaDocument.GetSchemaChildren(nodeSchema);
                // Without schema children, refNodeSchema keeps the value from an earlier click, or
                // null.
                if (refSchemaChildNodes != null && refSchemaChildNodes.Count > 0)
                {
                    refNodeSchema = (XmlSchemaElement)refSchemaChildNodes[0];
                }
                if (refDialog != null)
                {
                    ((Lanlara.Xml.UI.CustomDialog)refDialog).Node = dataTable.CurrentXmlNode;
                    ((Lanlara.Xml.UI.CustomDialog)refDialog).Value = Edit.Text;
                    refDialog.NodeSchema = nodeSchema;
                    // Text is replaced only when the dialog returns true.
                    if (((Lanlara.Xml.UI.CustomDialog)refDialog).DoModal())
                    {
                        string uiname = "";
                        // Each chosen item adds its display name plus a trailing separator, so two
                        // items named A and B give A;B;.
                        foreach (Lanlara.Xml.SelectOrderedSetDialog.SelectableItem item in refDialog.SelectedItems)
                        {
                            uiname += Lanlara.Xml.XmlWithSchemaDocument.GetNodeUIName((Lanlara.Xml.XmlNodeCM)item.Item, refNodeSchema, false)
                                + ";";
                        }
                        Edit.Text = uiname;
                    }
                }
                else
                {
                    string anchorRef = xmlDoc.GetSchemaAttributeInternal(refNodeSchema, "Lanlara:AnchorRef", (String)null);
                    // A new DictionaryRefs is built on each click, anchored by the AnchorRef
                    // attribute of the element schema.
                    refsDialog = new Lanlara.Xml.UI.DictionaryRefs(xmlDoc, anchorRef, dataTable.CurrentXmlNode, nodeSchema);
                    if (refsDialog.ShowDialog() == DialogResult.OK)
                    {
                        string uiname = "";
                        foreach (Lanlara.Xml.XmlNodeCM checkedNode in refsDialog.CheckedNodes)
                        {

                            uiname += Lanlara.Xml.XmlWithSchemaDocument.GetNodeUIName(checkedNode, refNodeSchema, false) + ";";
                        }
                        Edit.Text = uiname;
                    }
                }
            }
            else if (String.Compare(dlgClassRef, "MultiNodesDialog", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // create multiple nodes dialog
                List<Lanlara.Xml.Pair<Lanlara.Xml.XmlNodeCM, XmlSchemaElement>> nodesSchemas =
                    new List<Lanlara.Xml.Pair<Lanlara.Xml.XmlNodeCM, XmlSchemaElement>>();
                // Every current node is paired with the same column schema element.
                foreach (Lanlara.Xml.XmlNodeCM cmNode in dataTable.CurrentXmlNodes)
                {
                    nodesSchemas.Add(new Lanlara.Xml.Pair<Lanlara.Xml.XmlNodeCM, XmlSchemaElement>(cmNode, nodeSchema));
                }

                List<int> selectedRows = dataTable.Grid.SelectedRows;
                List<Lanlara.Xml.XmlNodeCM> selectedParentNodes = new List<Lanlara.Xml.XmlNodeCM>();
                // Parent nodes come from the selected rows; with nothing selected, the current row
                // alone is used.
                if (selectedRows.Count > 0)
                {
                    foreach (int index in selectedRows)
                    {
                        XmlDataRow row = dataTable.Grid.View[index].Row as XmlDataRow;
                        if (row != null)
                        {
                            selectedParentNodes.Add(row.XML);
                        }
                    }
                }
                else
                {
                    XmlDataRow currentRow = dataTable.Grid.View[dataTable.Grid.CurrentRowIndex].Row as XmlDataRow;
                    if (currentRow != null)
                    {
                        selectedParentNodes.Add(currentRow.XML);
                    }
                }

                multiNodesDialog = new Lanlara.Xml.UI.MultiNodesDialog();
                multiNodesDialog.Document = xmlDoc;
                multiNodesDialog.Node = dataTable.CurrentXmlNode;
                multiNodesDialog.Nodes = nodesSchemas;
                // The schema list is empty when there are existing nodes and otherwise holds just
                // the column element, so the dialog works from either the nodes or the schema.
                multiNodesDialog.NodesSchema = (nodesSchemas.Count != 0) ? (new List<XmlSchemaElement>()) : 
                    (new List<XmlSchemaElement>() { nodeSchema });
                multiNodesDialog.ParentNodes = selectedParentNodes;
                // The add button is hidden on grid row 0 and shown on every other row.
                multiNodesDialog.ShowAddButton = !(dataTable.Grid.CurrentRowIndex == 0);

                if (multiNodesDialog.ShowDialog() == DialogResult.OK)
                {
                    Edit.Text = multiNodesDialog.Value;
                }
            }
            else
            {
                if (dialog == null)
                {
                    dialog = new Lanlara.Xml.UI.CustomDialogFactory(dlgClassRef, dlgParam, xmlDoc);
                }
                // The factory's Edit receives the current node and text, and its return value
                // becomes the new text.
                this.Edit.Text = dialog.Edit(dataTable.CurrentXmlNode, Edit.Text);
            }
            // Leave is raised with null event args after every branch, whether or not a dialog was
            // accepted.
            this.OnLeave(null);
        }


    }
}
