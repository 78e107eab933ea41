/*
 * Wizard dialog that lets the user choose records of one dictionary schema, optional database
 * column filters and a set of editable parameters, then edit those parameters for all chosen
 * records at once. The constructor captures the document's Modified flag, resolves the dictionary
 * nodes for the record schema, preselects the passed records and fills the list of editable
 * parameters. Chosen records and parameters are held both in list boxes and in backing
 * collections. The SelectedNodes and SelectedParameters getters read the list boxes, and
 * AdditionalColumns reads the filter text boxes, whenever navigation and SaveChanges need them.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Xml.Schema;
using System.IO;
using System.Windows.Forms;
using Lanlara.Xml.UI;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Lanlara.ConfigMaster;
using Lanlara.ConfigMaster.Automation;
using Lanlara.Xml;
using Nevron.UI.WinForm.Controls;
using Lanlara.DB;
using Lanlara.ResourceLibrary;

namespace Lanlara.WizardPlugin
{
    public partial class MultipleEditDialog : LocalizableDialog
    {
        private readonly Lanlara.ConfigMaster.Automation.Application appl;
        /// <summary>
        /// Index of the only page the tab control may show. tabControl_SelectedTabChanged restores
        /// it, so it must be updated before SelectedIndex is changed. It starts at 0, the first
        /// page.
        /// </summary>
        private int selectedTabIndex;
        /// <summary>
        /// Backing lists for the two parameter boxes. Quick-find filtering rebuilds each box from
        /// its list, so items hidden by a filter remain here.
        /// </summary>
        private readonly List<CheckedSchemaItem> allItems = new List<CheckedSchemaItem>();
        private readonly List<CheckedSchemaItem> selectedItems = new List<CheckedSchemaItem>();
        /// <summary>
        /// Created in FillParams and reused by the SelectedParameters getter, which clears and
        /// refills it on every read.
        /// </summary>
        private List<XmlSchemaElement> selectedParameters;

        /// <summary>
        /// Modified flag of the document when the dialog opened, restored by the cancel button.
        /// </summary>
        private readonly bool isDocumentModified;

        /// <summary>
        /// Schema of the records being edited; only records with exactly this schema are changed.
        /// </summary>
        private readonly XmlSchemaElement selectedNodeSchema;
        /// <summary>
        /// Node holding the edited records in the open document: either the dictionary itself or a
        /// sub-dictionary under rootDictionaryNode.
        /// </summary>
        private readonly XmlNodeCM dictionaryNode;        
        /// <summary>
        /// Top-level dictionary node; its name keys the database counts and paged reads in
        /// SaveChanges.
        /// </summary>
        private readonly XmlNodeCM rootDictionaryNode;
        /// <summary>
        /// Anchors currently listed in selectedNodesListBox, used to skip anchors already chosen
        /// when adding from the record list.
        /// </summary>
        private readonly HashSet<CAnchor> selectedList = new HashSet<CAnchor>();

        /// <summary>
        /// Sets up the wizard for records of dicRecordSchema. The Modified flag is captured before
        /// anything else touches the document. The first of selectedNodes, if any, positions the
        /// record list, and all of them are preselected.
        /// </summary>
        public MultipleEditDialog(Lanlara.ConfigMaster.Automation.Application appl, XmlSchemaElement dicRecordSchema, List<XmlNodeCM> selectedNodes)
        {
            this.appl = appl;
            isDocumentModified = appl.Document.Modified;
            selectedNodeSchema = dicRecordSchema;
            InitializeComponent();
            Localize();
            Icon = ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.WizardPlugin.multipleEdit.ico", new Size(16, 16), Assembly.GetExecutingAssembly());

            // A one-image list whose image 0 marks the tab of the current page.
            var tabImages = new ImageList();
            Image currentTabImage = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.избранное.ico", new Size(16, 16));
            tabImages.Images.Add(currentTabImage);
            tabControl.ImageList = tabImages;
            if (tabControl.TabPages.Count > 0)
            {
                tabControl.SelectedIndex = 0;
                tabControl.SelectedTab.ImageIndex = 0;
            }
            backButton.Enabled = tabControl.SelectedIndex > 0;
            forwardButton.Enabled = tabControl.TabPages.Count > 0 && tabControl.SelectedTab != null;

            // Checkboxes and ReturnTextAsAnchor are switched on here; addNodeButton_Click reads
            // the list's Text as ';'-separated anchors.
            dictionaryRecords.SetNode(new DocumentProxy(appl.Document), selectedNodeSchema, selectedNodes.Count > 0 ? selectedNodes[0] : null);
            dictionaryRecords.CloseAfterSelect = false;
            dictionaryRecords.ReturnTextAsAnchor = true;
            dictionaryRecords.ShowCheckboxes = true;
            dictionaryRecords.DoubleClickListBox += dictionaryRecords_DoubleClickListBox;

            // For a dictionary record, both nodes are found as dictionaries by schema name.
            // Otherwise dictionaryNode is the sub-dictionary found by name under the root
            // dictionary node.
            XmlSchemaElement dictionarySchema = XmlWithSchemaDocument.IsDictionaryNode(selectedNodeSchema)
                                                    ? XmlWithSchemaDocument.GetDictionaryForNode(selectedNodeSchema)
                                                    : XmlWithSchemaDocument.GetSubDictionaryForNode(selectedNodeSchema, true);
            XmlSchemaElement rootDictionarySchema = XmlWithSchemaDocument.GetDictionaryForNode(selectedNodeSchema);
            rootDictionaryNode = XmlWithSchemaDocument.GetDictionary(appl.Document.Xml, rootDictionarySchema.Name);
            dictionaryNode = XmlWithSchemaDocument.IsDictionaryNode(selectedNodeSchema)
                                 ? XmlWithSchemaDocument.GetDictionary(appl.Document.Xml, dictionarySchema.Name)
                                 : XmlWithSchemaDocument.GetChildByName(rootDictionaryNode, dictionarySchema.Name);

            foreach (XmlNodeCM node in selectedNodes)
            {
                CAnchor anc = XmlWithSchemaDocument.GetRecordAnchor(node);
                var item = new NListBoxItem
                               {
                                   Text = XmlWithSchemaDocument.GetNodeUIName(node, selectedNodeSchema, false, null),
                                   Tag = anc
                               };
                selectedNodesListBox.Items.Add(item);
                selectedList.Add(anc);
            }

            FillParams();

            // Without any schema element marked Lanlara:DatabaseColumn, the column-filter page is
            // removed. Navigation and validation switch on page names, so their cases are
            // unaffected by the shifted indices.
            List<XmlSchemaElement> dataBaseColumns = XmlWithSchemaDocument.GetSchemaWithSchemaAttribute(selectedNodeSchema, "Lanlara:DatabaseColumn", false);
            if (dataBaseColumns.Count > 0)
            {
                FillAdditionalColumns();
            }
            else
            {
                tabControl.TabPages.Remove(filterByColumnsTabPage);
            }
        }
                
        /// <summary>
        /// Fills the parameter editor with one entry per chosen parameter. A parameter with a
        /// creatable child that is not a changeable reference gets a default node with its children
        /// removed. That empty template's children are later cloned into each record by
        /// MakeChanges. Other parameters get a null node. A parameter that throws is logged and
        /// left out.
        /// </summary>
        private void FillParamControls()
        {
            List<XmlSchemaElement> selectedParameters = SelectedParameters;
            try
            {
                Cursor = Cursors.WaitCursor;
                parametersControl.Clear();                
                List<Pair<XmlNodeCM, XmlSchemaElement>> childNodes = new List<Pair<XmlNodeCM, XmlSchemaElement>>(selectedParameters.Count);
                foreach (XmlSchemaElement schemaElement in selectedParameters)
                {
                    try
                    {
                        XmlSchemaElement creatableElement = XmlWithSchemaDocument.GetCreatableChild(schemaElement);
                        XmlNodeCM node = null;
                        string refSchemaName = null;
                        if (creatableElement != null && XmlWithSchemaDocument.IsChangeableReference(schemaElement, ref refSchemaName) == 0)
                        {
                            node = appl.Document.CreateDefaultXmlNode(schemaElement);
                            while (node.HasChildNodes)
                            {
                                node.RemoveFirstChild();
                            }
                        }
                        childNodes.Add(new Pair<XmlNodeCM, XmlSchemaElement>(node, schemaElement));
                    }
                    catch (Exception ex)
                    {
                        appl.WriteLog(ex);
                    }
                }
                parametersControl.Add(appl.Document.BaseDocument, childNodes, false);
            }
            finally
            {
                Cursor = DefaultCursor;
            }
        }

        /// <summary>
        /// Returns a copy, so SaveChanges works on a snapshot of the editor's values.
        /// </summary>
        public Dictionary<XmlSchemaElement, string> NodeSchemasAndValues
        {
            get
            {
                return new Dictionary<XmlSchemaElement, string>(parametersControl.NodeSchemasAndValues);
            }
        }

        /// <summary>
        /// Returns a copy of the node-based edits, so later changes in the editor do not affect a
        /// running SaveChanges.
        /// </summary>
        public Dictionary<XmlNodeCM, Pair<XmlSchemaElement, string> > NodesAndValues
        {
            get
            {
                return new Dictionary<XmlNodeCM, Pair<XmlSchemaElement, string>>(parametersControl.NodesAndValues);
            }
        }

        /// <summary>
        /// Builds the list of parameters the user may edit. For each record type under the
        /// dictionary schema, it gathers the direct columns of its sequence, then the nodes each
        /// column shows in the top data grid, then the record type's schema children. It keeps
        /// those visible to the current user in the data grid and not marked Lanlara:ReadOnly. Of
        /// these, it offers only simple types, combo-box references (with both Lanlara:AnchorRef
        /// and Lanlara:ComboBoxSelection set), reference arrays and elements with a creatable
        /// child.
        /// </summary>
        private void FillParams()
        {            
            selectedParameters = new List<XmlSchemaElement>();
            ICollection schemaChildren = XmlWithSchemaDocument.GetSchemaChildren(appl.Document.GetSchemaElement(dictionaryNode));
            XmlSchemaElement root = appl.Document.SchemaRoot;
            foreach (XmlSchemaElement item in schemaChildren)
            {
                XmlSchemaComplexType type = XmlWithSchemaDocument.CheckSchemaComplexType(item);
                if (type != null && type.Particle != null)
                {
                    ICollection columns = ((XmlSchemaSequence)type.Particle).Items;
                    var baseList = new List<XmlSchemaElement>();
                    foreach (XmlSchemaElement column in columns)
                    {
                        baseList.AddRange(XmlWithSchemaDocument.GetNodesVisibleInTopDataGrid(column));
                    }
                    // Direct columns are added first, so they head the list ahead of grid-visible
                    // nodes and other schema children.
                    var nodesList = new UniqueList<XmlSchemaElement>();
                    foreach (XmlSchemaElement column in columns)
                    {
                        nodesList.Add(column);
                    }
                    nodesList.AddRange(baseList);
                    List<XmlSchemaElement> elementList = XmlWithSchemaDocument.GetSchemaChildren(item, true, false, true);
                    nodesList.AddRange(elementList);

                    foreach (XmlSchemaElement column in nodesList)
                    {
                        if (XmlWithSchemaDocument.VisibleForUser(column, appl.ConfigManagerSecurityInstance.CurrentUser.Login,
                                                                 WorkStates.Undefined, "datagrid")
                            && !XmlWithSchemaDocument.GetSchemaAttribute(column, "Lanlara:ReadOnly", false))
                        {
                            XmlSchemaSimpleType simpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(column);
                            XmlSchemaComplexType complexType = XmlWithSchemaDocument.CheckSchemaComplexType(column);
                            XmlSchemaElement creatableElem = XmlWithSchemaDocument.GetCreatableChild(column);

                            if (simpleType != null ||
                                    (complexType != null &&
                                        XmlWithSchemaDocument.GetSchemaAttribute(column, "Lanlara:AnchorRef", null) != null &&
                                        XmlWithSchemaDocument.GetSchemaAttribute(column, "Lanlara:ComboBoxSelection", null) != null) ||
                                    XmlWithSchemaDocument.IsRefsArray(column) || creatableElem != null)
                            {
                                var checkedItem = new CheckedSchemaItem()
                                    {
                                        SchemaRoot = root,
                                        RootElement = item,
                                        Element = column
                                    };
                                // The item is added to the box directly. The move handlers read
                                // box entries back as NListBoxItem with the CheckedSchemaItem in
                                // Tag.
                                allItemsListBox.Items.Add(checkedItem);
                                allItems.Add(checkedItem);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refills a box with the items whose caption contains filter, ignoring case; an empty
        /// filter keeps every item. The first shown item is then selected.
        /// </summary>
        private static void FillBox(NListBox listBox, List<CheckedSchemaItem> items, string filter)
        {
            listBox.BeginUpdate();
            listBox.Items.Clear();
            foreach (CheckedSchemaItem item in items)
            {
                if (item.ToString().IndexOf(filter, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    listBox.Items.Add(item);
                }
            }
            if (listBox.Items.Count > 0)
            {
                listBox.SelectedIndex = 0;
            }
            listBox.EndUpdate();
        }

        /// <summary>
        /// Moves the selected parameters to the chosen side, then selects the entry now at the old
        /// index, or the last one if the list got shorter. For example, with index 4 selected and 3
        /// entries left, entry 2 is selected; with none left, the selection is cleared.
        /// </summary>
        private void addParamButton_Click(object sender, EventArgs e)
        {
            int selectedIndex = allItemsListBox.SelectedIndex;
            if (selectedIndex != -1)
            {
                foreach (object obj in allItemsListBox.SelectedItems)
                {
                    NListBoxItem item = (NListBoxItem)obj;
                    selectedItems.Add((CheckedSchemaItem)item.Tag);
                    selectedItemsListBox.Items.Add(item);
                }
                // Removing entries changes SelectedItems, so they are removed one at a time from
                // its head rather than inside the loop above.
                while (allItemsListBox.SelectedItems.Count > 0)
                {
                    object item = allItemsListBox.SelectedItems[0];
                    allItemsListBox.Items.Remove(item);
                    allItems.Remove((CheckedSchemaItem) ((NListBoxItem) item).Tag);
                }

                if (selectedIndex >= allItemsListBox.Items.Count)
                {
                    selectedIndex = allItemsListBox.Items.Count > 0 ? allItemsListBox.Items.Count - 1 : -1;
                }
                allItemsListBox.SelectedIndex = selectedIndex;
            }
        }

        /// <summary>
        /// Iterates the backing list rather than the box, so entries hidden by the quick-find
        /// filter are moved too.
        /// </summary>
        private void addAllParamsButton_Click(object sender, EventArgs e)
        {
            foreach (CheckedSchemaItem item in allItems)
            {
                selectedItemsListBox.Items.Add(item);
                selectedItems.Add(item);
            }
            allItemsListBox.Items.Clear();
            allItems.Clear();
        }

        /// <summary>
        /// Mirror of addParamButton_Click, from the chosen side back to the available side, with
        /// the same selection clamping; double-clicking the chosen list also calls it.
        /// </summary>
        private void removeParamButton_Click(object sender, EventArgs e)
        {
            int selectedIndex = selectedItemsListBox.SelectedIndex;
            if (selectedIndex != -1)
            {
                foreach (object obj in selectedItemsListBox.SelectedItems)
                {
                    NListBoxItem item = (NListBoxItem)obj;
                    allItems.Add((CheckedSchemaItem)item.Tag);
                    allItemsListBox.Items.Add(item);
                }
                while (selectedItemsListBox.SelectedItems.Count > 0)
                {
                    object item = selectedItemsListBox.SelectedItems[0];
                    selectedItems.Remove((CheckedSchemaItem)((NListBoxItem)item).Tag);
                    selectedItemsListBox.Items.Remove(item);
                }

                if (selectedIndex >= selectedItemsListBox.Items.Count)
                {
                    selectedIndex = selectedItemsListBox.Items.Count > 0 ? selectedItemsListBox.Items.Count - 1 : -1;
                }
                selectedItemsListBox.SelectedIndex = selectedIndex;
            }
        }

        /// <summary>
        /// Moves every chosen parameter back, including entries hidden by the quick-find filter on
        /// the chosen box.
        /// </summary>
        private void removeAllParamsButton_Click(object sender, EventArgs e)
        {
            foreach (CheckedSchemaItem item in selectedItems)
            {
                allItemsListBox.Items.Add(item);
                allItems.Add(item);
            }
            selectedItemsListBox.Items.Clear();
            selectedItems.Clear();
        }

        /// <summary>
        /// Keeps the left half at five ninths of the panel width; for 708 pixels, integer division
        /// of 3540 by 9 gives 393.
        /// </summary>
        private void panel2_SizeChanged(object sender, EventArgs e)
        {
            panel21.Width = (5 * panel2.Width) / 9;
        }

        /// <summary>
        /// Raised through the delayed text-changed event enabled in the designer, so the box is not
        /// refilled on every keystroke.
        /// </summary>
        private void quickFindAllTextBox_DelayedTextChanged(object sender, EventArgs e)
        {
            FillBox(allItemsListBox, allItems, quickFindAllTextBox.Text);
        }

        private void quickFindVisibleTextBox_DelayedTextChanged(object sender, EventArgs e)
        {
            FillBox(selectedItemsListBox, selectedItems, quickFindVisibleTextBox.Text);
        }

        /// <summary>
        /// Shows the full caption of the entry under the cursor as a tooltip. The tooltip is
        /// reassigned only when the entry changes, so moving within one entry does not reset it.
        /// </summary>
        private void itemsListBox_MouseMove(object sender, MouseEventArgs e)
        {
            var itemsListBox = sender as NListBox;
            if (itemsListBox != null)
            {
                Point loc = Cursor.Position;
                loc = itemsListBox.PointToClient(loc);
                int index = itemsListBox.IndexFromPoint(loc);
                if (index != -1)
                {
                    NListBoxItem item = itemsListBox.Items[index];
                    if (formTooltip.Content.Text != item.Text)
                    {
                        formTooltip.Content.Text = item.Text;
                        formTooltip.SetTooltip(itemsListBox);
                    }
                }
            }
        }

        private void itemsListBox_MouseLeave(object sender, EventArgs e)
        {
            formTooltip.RemoveTooltip();
        }

        /// <summary>
        /// List entry for one editable schema element; RootElement is the record type it was found
        /// under.
        /// </summary>
        private class CheckedSchemaItem
        {
            public XmlSchemaElement SchemaRoot { get; set; }

            public XmlSchemaElement RootElement { get; set; }

            public XmlSchemaElement Element { get; set; }

            /// <summary>
            /// Shows the element's caption, prefixed with its schema parent's caption and a slash
            /// when that parent is not the record type, e.g. "Parent/Child". FillBox filters on
            /// this text.
            /// </summary>
            public override string ToString()
            {
                string caption = XmlWithSchemaDocument.GetCaption(Element, false);
                XmlSchemaElement parent = XmlWithSchemaDocument.GetSchemaParent(Element);

                if (RootElement == parent)
                {
                    return caption;
                }
                var sb = new StringBuilder();
                sb.AppendFormat("{0}/{1}", XmlWithSchemaDocument.GetCaption(parent, false), caption);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Rebuilds the shared selectedParameters list from the entries currently shown in
        /// selectedItemsListBox, in display order, and returns that same list instance.
        /// </summary>
        private List<XmlSchemaElement> SelectedParameters
        {
            get
            {                
                selectedParameters.Clear();
                for (int i = 0; i < selectedItemsListBox.Items.Count; i++)
                {                    
                    selectedParameters.Add(((CheckedSchemaItem) selectedItemsListBox.Items[i].Tag).Element);
                }
                return selectedParameters;
            }
        }

        /// <summary>
        /// Row counter for FillAdditionalColumns, reset at the start of each call.
        /// </summary>
        private int index;

        /// <summary>
        /// Rebuilds the column-filter page from scratch, with one read-only text box and "..."
        /// button per Lanlara:DatabaseColumn element that is not in a sub-dictionary. Values can
        /// only be set through the button's filter dialog. Rows are stacked by index: with a row
        /// height of 20, row 2 sits at 3 + 20*2 + 7*2 = 57. The first row measures the new control
        /// itself, since the panel is still empty.
        /// </summary>
        public void FillAdditionalColumns()
        {
            index = 0;
            ControlHelper.SuspendDrawing(nuiPanel);
            nuiPanel.SuspendLayout();

            nuiPanel.Controls.Clear();

            List<XmlSchemaElement> dataBaseColumns = XmlWithSchemaDocument.GetSchemaWithSchemaAttribute(selectedNodeSchema, "Lanlara:DatabaseColumn", false);
            if (dataBaseColumns.Count > 0)
            {
                foreach (XmlSchemaElement el in dataBaseColumns)    
                {                    
                    if (!XmlWithSchemaDocument.IsSubDictionaryNode(null, el))
                    {
                        TextBoxWithButton control = new TextBoxWithButton();
                        Control lastControl = nuiPanel.Controls.Count > 0 ? nuiPanel.Controls[nuiPanel.Controls.Count - 1] : control;
                        control.Location = new System.Drawing.Point(5, 3 + lastControl.Height*index + 7*index);
                        control.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
                        control.Width = nuiPanel.Width - 10;
                        control.Tag = el;
                        control.ButtonClick += additionalColumnButtonClick;
                        control.ButtonCaption = "...";
                        control.ReadOnly = true;
                        control.LabelCaption = XmlWithSchemaDocument.GetCaptionOrName(el, false);
                        nuiPanel.Controls.Add(control);

                        index++;
                    }
                }
            }
            
            nuiPanel.ResumeLayout();
            ControlHelper.ResumeDrawing(nuiPanel);
        }

        /// <summary>
        /// Opens the column filter dialog for the element stored in the box's Tag, without the AND
        /// option, and puts the accepted value into the box.
        /// </summary>
        private void additionalColumnButtonClick(object sender, EventArgs e)
        {
            TextBoxWithButton textBox = sender as TextBoxWithButton;
            XmlSchemaElement el = textBox != null ? textBox.Tag as XmlSchemaElement : null;
            if (el != null)
            {
                FilterByColumnDialog dlg = new FilterByColumnDialog(el, appl.Document.BaseDocument, null);
                dlg.ShowAndCondition = false;
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    textBox.Text = dlg.Value;
                }                
            }
        }

        /// <summary>
        /// Maps each filter box that has text to its schema element's name. Empty boxes are left
        /// out, so an empty result means no column filter. Two elements with the same name would
        /// make Add throw.
        /// </summary>
        public Dictionary<string, string> AdditionalColumns
        {
            get
            {
                Dictionary<string, string> res = new Dictionary<string, string>();
                foreach (Control c in nuiPanel.Controls)
                {
                    TextBoxWithButton tb = c as TextBoxWithButton;
                    XmlSchemaElement el = tb != null ? tb.Tag as XmlSchemaElement : null;
                    if (el != null && !string.IsNullOrEmpty(tb.Text))
                    {
                        res.Add(el.Name, tb.Text); 
                    }
                }
                return res;
            }
        }

        /// <summary>
        /// Adds the records whose identities are listed in a file. A .csv file is split on every
        /// comma and semicolon, and any other file on line breaks, so "a\r\nb" yields "a" and "b".
        /// Each identity is resolved through the database in the dictionary of dictionaryNode, and
        /// identities with no record are skipped. An exception stops the remaining identities and
        /// is only logged.
        /// </summary>
        private void LoadNodesFromFile(string fileName)
        {
            string extension = Path.GetExtension(fileName);
            string separator = "\r\n";
            // Lowercasing the extension makes ".CSV" match as well.
            if (!string.IsNullOrEmpty(extension) && extension.ToLower() == ".csv")
            {
                separator = ",;";
            }
            List<string> identifiers = LoadFromSeparatedFile(fileName, separator);
            
            selectedNodesListBox.BeginUpdate();
            try
            {
                foreach (string fileId in identifiers)
                {
                    CAnchor anc = appl.Document.DBConnection.GetRecordIdByIdentity(dictionaryNode.Name, fileId);
                    if (!anc.IsEmpty())
                    {
                        var item = new NListBoxItem
                                       {
                                           Text = fileId,
                                           Tag = anc
                                       };
                        selectedNodesListBox.Items.Add(item);
                        selectedList.Add(anc);
                    }
                }
            }
            catch (Exception ex)
            {
                appl.WriteLog(ex);
            }
            
            selectedNodesListBox.EndUpdate();
        }

        /// <summary>
        /// Reads the whole file with Encoding.Default and splits it on each separator character,
        /// dropping empty pieces. A read failure is logged and gives an empty list.
        /// </summary>
        private List<string> LoadFromSeparatedFile(string fileName, string separators)
        {
            try
            {
                string data;
// ReSharper disable AssignNullToNotNullAttribute
                using (TextReader reader = new StreamReader(fileName, Encoding.Default))
// ReSharper restore AssignNullToNotNullAttribute
                {
                    data = reader.ReadToEnd();
                }
                string[] elements = data.Split(separators.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                return new List<string>(elements);
            }
            catch (Exception ex)
            {
                appl.WriteLog(ex);
            }
            return new List<string>();
        }

        /// <summary>
        /// Adds the records checked in the record list. Its Text holds ';'-separated anchors; empty
        /// anchors and those already in selectedList are skipped. The caption comes from the loaded
        /// record if the open document holds it, otherwise from the database identity. colDate and
        /// colNum only receive that call's out values, and a failing anchor is logged without
        /// stopping the rest.
        /// </summary>
        private void addNodeButton_Click(object sender, EventArgs e)
        {
            DateTime colDate = default(DateTime);
            int colNum = 0;
            try
            {
                selectedNodesListBox.BeginUpdate();
                string[] s = dictionaryRecords.Text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string str in s)
                {
                    CAnchor anc = CAnchor.CreateNew(str);
                    if (!anc.IsEmpty() && !selectedList.Contains(anc))
                    {
                        try
                        {
                            var node = appl.Document.GetDictionaryRecord(anc);
                            string identity;
                            if (node == null)
                            {
                                identity = appl.Document.DBConnection.GetRecordIdentity(dictionaryNode.Name, anc, out colDate, out colNum);
                            }
                            else
                            {
                                identity = XmlWithSchemaDocument.GetNodeUIName(node, selectedNodeSchema, false, null);
                            }
                            var item = new NListBoxItem
                                           {
                                               Text = identity,
                                               Tag = anc
                                           };
                            selectedNodesListBox.Items.Add(item);
                            selectedList.Add(anc);
                        }
                        catch (Exception ex)
                        {
                            appl.WriteLog(ex);
                        }
                    }
                }
            }
            finally
            {                
                selectedNodesListBox.EndUpdate();
            }
        }

        /// <summary>
        /// Checks every record in the list, then adds them through the normal add path.
        /// </summary>
        private void addAllNodesButton_Click(object sender, EventArgs e)
        {
            dictionaryRecords.SelectAll();
            addNodeButton_Click(sender, e);
        }

        /// <summary>
        /// Removes the selected entries one at a time from the head of SelectedItems, then
        /// re-enables the add buttons that the select-everything button disables.
        /// </summary>
        private void removeNodeButton_Click(object sender, EventArgs e)
        {
            selectedNodesListBox.BeginUpdate();
            while (selectedNodesListBox.SelectedItems.Count > 0)
            {
                object item = selectedNodesListBox.SelectedItems[0];
                selectedNodesListBox.Items.Remove(item);
                selectedList.Remove((CAnchor)((NListBoxItem)item).Tag);
            }
            selectedNodesListBox.EndUpdate();
            addAllNodesButton.Enabled = true;
            addNodeButton.Enabled = true;
        }

        /// <summary>
        /// Clears the selection on both sides and re-enables the add buttons.
        /// </summary>
        private void removeAllNodesButton_Click(object sender, EventArgs e)
        {
            selectedNodesListBox.Items.Clear();
            selectedList.Clear();
            dictionaryRecords.DeselectAll();
            addAllNodesButton.Enabled = true;
            addNodeButton.Enabled = true;
        }

        /// <summary>
        /// Replaces the selection with a single "*" entry tagged CAnchor.Empty(), which SaveChanges
        /// reads as every record of the dictionary. The single and all add buttons stay disabled
        /// until the entry is removed.
        /// </summary>
        private void addAllAllNodesButton_Click(object sender, EventArgs e)
        {
            selectedNodesListBox.Items.Clear();
            selectedList.Clear();
            CAnchor anc = CAnchor.Empty();
            var item = new NListBoxItem
            {
                Text = "*",
                Tag = anc
            };
            selectedNodesListBox.Items.Add(item);
            selectedList.Add(anc);
            addAllNodesButton.Enabled = false;
            addNodeButton.Enabled = false;
        }

        private void loadNodesFromFileButton_Click(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.RestoreDirectory = true;
                dlg.Title = Messages.Get("LoadFromFileWizard");
                dlg.Filter = "Text files (.txt)|*.txt|CSV files (.csv)|*.csv|All files (*.*)|(*.*)";

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    LoadNodesFromFile(dlg.FileName);
                }
            }
        }

        /// <summary>
        /// Builds a new list of the anchors in selectedNodesListBox on each call, in display order,
        /// so SaveChanges can shrink its copy without touching the box.
        /// </summary>
        private UniqueList<CAnchor> SelectedNodes
        {
            get
            {
                var selectedNodes = new UniqueList<CAnchor>();
                foreach (NListBoxItem item in selectedNodesListBox.Items)
                {
                    selectedNodes.Add((CAnchor)item.Tag);
                }
                return selectedNodes;
            }
        }

        /// <summary>
        /// Applies the same five-ninths split as panel2_SizeChanged to the node selection page.
        /// </summary>
        private void panel1_SizeChanged(object sender, EventArgs e)
        {
            panel11.Width = (5 * panel1.Width) / 9;
        }

        /// <summary>
        /// Double-clicking in the record list adds the checked records, as the single add button
        /// does.
        /// </summary>
        private void dictionaryRecords_DoubleClickListBox(object sender, EventArgs e)
        {
            addNodeButton_Click(sender, e);
        }

        /// <summary>
        /// Each button's MouseEnter handler sets the shared tooltip's text and attaches the tooltip
        /// to that button.
        /// </summary>
        private void addAllAllNodesButton_MouseEnter(object sender, EventArgs e)
        {
            formTooltip.Content.Text = Messages.Get("AddAllAllTooltip");
            formTooltip.SetTooltip(addAllAllNodesButton);
        }

        private void addNodeButton_MouseEnter(object sender, EventArgs e)
        {
            formTooltip.Content.Text = Messages.Get("AddItemTooltip");
            formTooltip.SetTooltip(addNodeButton);
        }

        private void addAllNodesButton_MouseEnter(object sender, EventArgs e)
        {
            formTooltip.Content.Text = Messages.Get("AddAllItemsTooltip");
            formTooltip.SetTooltip(addAllNodesButton);
        }

        private void removeNodeButton_MouseEnter(object sender, EventArgs e)
        {
            formTooltip.Content.Text = Messages.Get("RemoveItemTooltip");
            formTooltip.SetTooltip(removeNodeButton);
        }

        private void removeAllNodesButton_MouseEnter(object sender, EventArgs e)
        {
            formTooltip.Content.Text = Messages.Get("RemoveAllItemsTooltip");
            formTooltip.SetTooltip(removeAllNodesButton);
        }

        private void loadNodesFromFileButton_MouseEnter(object sender, EventArgs e)
        {
            formTooltip.Content.Text = Messages.Get("LoadFromFileToolTipWizard");
            formTooltip.SetTooltip(loadNodesFromFileButton);
        }
    }
}
