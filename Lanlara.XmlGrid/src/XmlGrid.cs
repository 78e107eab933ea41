using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Schema;
using System.Text;
using System.Reflection;
using System.CodeDom.Compiler;
using System.Xml;
using Nevron.UI.WinForm.Controls;
using Nevron.UI;
using Lanlara.ResourceLibrary;
using System.Globalization;
using System.Resources;
using Lanlara.Xml;
using Lanlara.Xml.UI;

namespace Lanlara.XmlGrid
{

    [GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public class XmlGrid : PropertyGrid, InplaceXmlEditor
    {
        public const string PropertyGridName = "grid";
        public event OnContextMenuOpeningHandler ContextMenuOpening;

        #region implementation of InplaceXmlEditor
        bool InplaceXmlEditor.FillIn(XmlWithSchemaDocument doc, XmlNodeCM node, XmlSchemaElement schemaNode)
        {
            if (DefaultCategory == null)
                DefaultCategory = " " + Messages.Get("XmlGridDefaultCategory");

            SelectedObject = null;

            _xmlGridNodeTop = null;
            document = doc;

            string DelimeterAttrib = doc != null ? XmlWithSchemaDocument.GetSchemaFlagsAttributeValue(doc.Schema, "ParentEntryDelimiter") : null;

            if (DelimeterAttrib != null)
                ParentEntryDelimiter = DelimeterAttrib;

            if (doc != null)
            {
                CAnchor anchorRef = XmlWithSchemaDocument.GetRecordAnchorRef(node, true);

                if (document.ExpandAnchorRefs || anchorRef.IsEmpty())
                    _xmlGridNodeTop = new XmlGridNode(node, schemaNode, doc.Schema, this, doc);
                else
                {
                    bool bAllChildrenReadOnly = node.AnchorRefChildrenReadOnly;
                    node = document.GetDictionaryRecord(anchorRef);
                    _xmlGridNodeTop = new XmlGridNode(node, schemaNode, doc.Schema, this, doc);
                    _xmlGridNodeTop.xmlGridNodeSchemaBinded.readOnlyAllChildren = bAllChildrenReadOnly;
                }
            }

            SelectedObject = _xmlGridNodeTop;
            _xmlFileName = null;
            _xmlSchemaFileName = null;

            LineColor = Color.FromArgb(216, 216, 216);
            CategoryForeColor = Color.FromArgb(77, 77, 77);
            return true;
        }

        void InplaceXmlEditor.Close()
        {
            if (m_TextBox != null)
            {
                m_TextBox.KeyDown -= new KeyEventHandler(m_TextBox_KeyDown);
                m_TextBox.DoubleClick -= new EventHandler(m_TextBox_DoubleClick);
                m_TextBox = null;
            }
            _xmlGridNodeTop = null;
            document = null;
            this.Refresh();
        }

        string InplaceXmlEditor.UserName { get; set;}
        int InplaceXmlEditor.UserLevel { get; set; }

        void InplaceXmlEditor.RefreshIfNeeded()
        {
            if (needRefresh)
            {
                this.Refresh();
                needRefresh = false;
            }
        }

        void InplaceXmlEditor.CopyText()
        {
            if (ActiveControl != null)
                Clipboard.SetDataObject(ActiveControl.Text);
        }

        void InplaceXmlEditor.CutText()
        {
            if (ActiveControl != null)
            {
                Clipboard.SetDataObject(ActiveControl.Text);
                ActiveControl.Text = "";
            }
        }

        void InplaceXmlEditor.PasteText()
        {
            if (ActiveControl != null)
            {
                IDataObject iData = Clipboard.GetDataObject();
                if (iData != null)
                    ActiveControl.Text = (string)iData.GetData(typeof(string));
            }
        }

        bool InplaceXmlEditor.AllowCutCopy
        {
            get
            {
                return ActiveControl != null &&
                    !ActiveControl.Text.Equals("PropertyGridView");
            }
        }

        void InplaceXmlEditor.SaveAllChanges()
        {
        }
        #endregion

        public void RefreshRequired()
        {
            needRefresh = true;
        }

        bool needRefresh = false;
        bool canDirectEdit = true;
        bool reselecting = false;
        private TextBox m_TextBox;

        NTooltip toolTipGrid = new NTooltip();

        public EditCollectionModes EditCollectionMode = EditCollectionModes.BothEditors;
        int indexOfCreatingElement = -1;

        #region Private methods
        public XmlGrid()
            : base()
        {
            InitializeComponent();

            // Устанавливаем поддержку BufferedGraphics для этого контрола
            ControlHelper.SetDoubleBuffered(this, true);

            ParentEntryDelimiter = ";";
            PropertySort = PropertySort.Categorized;

            PropertyValueChanged += new PropertyValueChangedEventHandler(XmlGrid_PropertyValueChanged);

            propertyGridView = GetPropertyGridView();
        }

        private void SaveExpandStatus(GridItem item)
        {
            if (item != null)
            {
                if (item.PropertyDescriptor != null)
                {
                    XmlGridNodePropertyDescriptor xmlNodePropDescr = item.PropertyDescriptor as XmlGridNodePropertyDescriptor;
                    if (xmlNodePropDescr != null)
                        xmlNodePropDescr.Expanded = item.Expanded;
                    else
                    {
                        SimpleTypePropertyDescriptor simpleTypePropDescr = item.PropertyDescriptor as SimpleTypePropertyDescriptor;
                        if (simpleTypePropDescr != null && SelectedGridItem == item)
                            simpleTypePropDescr.Selected = true;
                    }
                }

                foreach (GridItem childItem in item.GridItems)
                    SaveExpandStatus(childItem);
            }
        }

        private static void RestoreExpandStatus(GridItem item)
        {
            if (item != null)
            {
                XmlGridNodePropertyDescriptor xmlNodePropDescr = item.PropertyDescriptor as XmlGridNodePropertyDescriptor;
                if (xmlNodePropDescr != null)
                    item.Expanded = xmlNodePropDescr.Expanded;

                foreach (GridItem childItem in item.GridItems)
                    RestoreExpandStatus(childItem);
            }
        }

        private static void RestoreSelectStatus(GridItem item)
        {
            if (item.PropertyDescriptor != null)
            {
                SimpleTypePropertyDescriptor simpleTypePropDescr = item.PropertyDescriptor as SimpleTypePropertyDescriptor;
                if (simpleTypePropDescr != null && simpleTypePropDescr.Selected)
                    item.Select();
            }

            foreach (GridItem childItem in item.GridItems)
                RestoreSelectStatus(childItem);
        }

        protected override void Dispose(bool disposing)
        {
            toolTipGrid.RemoveTooltip();
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Component Designer generated code
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ContextMenuStrip itemsContextMenu;

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            itemsContextMenu = new System.Windows.Forms.ContextMenuStrip(components);
            this.SuspendLayout();
            // 
            // itemsContextMenu
            // 
            itemsContextMenu.Name = "itemsContextMenu";
            itemsContextMenu.Size = new System.Drawing.Size(61, 4);
            itemsContextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.itemsContextMenu_Opening);
            // 
            // XmlGrid
            // 
            this.ContextMenuStrip = itemsContextMenu;
            this.ResumeLayout(false);
        }
        #endregion

        static void SetAdditionalInfo(PropertyDescriptor propDescr, object info)
        {
            if (info != null)
            {

                SimpleTypePropertyDescriptor simpleTypePropDescr = propDescr as SimpleTypePropertyDescriptor;
                if (simpleTypePropDescr != null && simpleTypePropDescr.CustomDlg != null &&
                    !string.IsNullOrEmpty(simpleTypePropDescr.CustomDlg.TypeName) && simpleTypePropDescr.CustomDlg.TypeName.Equals("BitMaskDialog")
                    )
                {
                    try
                    {
                        BitMaskDialog bitMaskDialog = new BitMaskDialog();
                        ((CustomDialog)bitMaskDialog).Document = simpleTypePropDescr.CustomDlg.xmlDocument;
                        ((CustomDialog)bitMaskDialog).Params = simpleTypePropDescr.CustomDlg.Params;
                        string infoString = bitMaskDialog.GetValueDescription(info.ToString());
                        StringBuilder sb = new StringBuilder(infoString);
                        sb.Replace("&", "");
                        simpleTypePropDescr.AdditionalDescription = sb.ToString();
                    }
                    catch
                    {
                    }
                }
            }
        }

        //перейти к выбранному в справочнике элементу
        public void DoDictionaryRefChange(bool isSingle, string anchorref)
        {

            //получаем необходимые параметры
            try
            {
                XmlNodeCM node = SelectedNode;
                XmlSchemaElement nodeSchema = SelectedNodeSchema;

                //вызываем диалог со справочником
                if (isSingle)
                {
                    DictionaryRefSingle refDialog = new DictionaryRefSingle(document, anchorref, node);
                    if (refDialog.ShowDialog(Parent) == DialogResult.OK)
                    {
                        RefreshCurrentNode();
                    }

                }
                else
                {   //множественная ссылка
                    // Получаем нужный узел
                    XmlNodeCM record = node;
                    XmlSchemaElement schemaChild = (XmlSchemaElement)XmlWithSchemaDocument.GetSchemaChildren(document.GetSchemaElement(record))[0];
                    int minoccurs = (int)schemaChild.MinOccurs;
                    int maxoccurs = ((schemaChild.MaxOccurs == decimal.MaxValue) ? -1 : (int)schemaChild.MaxOccurs);

                    string editor = document.GetSchemaAttributeInternal(nodeSchema, "Lanlara:Editor", (string)null);
                    if (editor != null)
                    {
                        string editorParams = document.GetSchemaAttributeInternal(nodeSchema, "Lanlara:EditorParams", (string)null);
                        var dlgFactory = new CustomDialogFactory(editor, editorParams, document);
                        var dlg = dlgFactory.CreateDialog(record, (string)null);
                        dlgFactory.InitDialog(dlg, (string)null, record);
                        if (dlg.DoModal())
                        {
                            RefreshCurrentNode();
                        }
                    }
                    else
                    {
                        Form editForm;
                        if (minoccurs == 1 && maxoccurs == 1 && record.HasChildNodes)
                        {   // Единственное значение
                            editForm = new DictionaryRefSingle(document, anchorref, record.FirstChild);
                        }
                        else //множественное значение
                        {
                            editForm = new DictionaryRefs(document, anchorref, record, document.GetSchemaElement(record));
                        }

                        if (editForm.ShowDialog(Parent) == DialogResult.OK)
                        {
                            RefreshCurrentNode();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MessagesGUI.DisplayError(exc);
            }
        }

        protected XmlNodeCM CreateChildNodeImpl()
        {
            XmlNodeCM node = SelectedNode;
            XmlSchemaElement nodeSchema = SelectedNodeSchema;
            XmlSchemaElement schemaOfCreatingChild = (XmlSchemaElement)XmlWithSchemaDocument.GetSchemaChildren(nodeSchema)[indexOfCreatingElement];

            string impossibilityReason = null;
            try
            {
                if (document.CanInsertItem(node, schemaOfCreatingChild, ref impossibilityReason))
                    return CreateChildNodeHelper(node, schemaOfCreatingChild);
            }
            catch (Exception exc)
            {
                impossibilityReason = exc.Message;
            }
            MessagesGUI.DisplayImpossible(impossibilityReason);
            return null;
        }

        protected XmlNodeCM CreateChildNodeHelper(XmlNodeCM parent, XmlSchemaElement schemaOfCreatingChild)
        {
            XmlNodeCM node = null;
            string identity = document.GetSchemaAttributeInternal(schemaOfCreatingChild, "Lanlara:Identity", (string)null);
            if (!string.IsNullOrEmpty(identity))
            {
                IdentityValueDialog ivDlg = new IdentityValueDialog(Messages.Get("DialogCreating"), parent, schemaOfCreatingChild, document, false, false);
                if (ivDlg.ShowDialog(Parent)== DialogResult.OK)
                    node = document.CreateSubNodeByDefault(parent, schemaOfCreatingChild, identity, ivDlg.Identity[0]);
            }
            else
            {
                node = document.CreateSubNodeByDefault(parent, schemaOfCreatingChild);
                string anchorRef = document.GetSchemaAttributeInternal(schemaOfCreatingChild, "Lanlara:AnchorRef", (string)null);
                if (!string.IsNullOrEmpty(anchorRef))
                {
                    DictionaryRefSingle refDialog = new DictionaryRefSingle(document, anchorRef, node);
                    if (refDialog.ShowDialog(Parent) != DialogResult.OK)
                        document.RemoveNode(node);
                }
            }
            return node;
        }

        public void CopySelectedNode()
        {
            nodeToCopy = SelectedNode;
            CopyMode = true;
        }

        XmlNodeCM nodeToCopy = null;
        bool CopyMode = false;

        public void Paste()
        {
            if (nodeToCopy != null)
            {
                XmlNodeCM nodeTo = SelectedNode;
                string impossibilityReason = null;

                string impossibilityReasonRemove;


                if (!CopyMode)
                {
                    impossibilityReasonRemove = null;

                    if (!document.CanRemoveItem(nodeToCopy, ref impossibilityReasonRemove, false))
                    {
                        MessagesGUI.DisplayImpossible(Messages.Get(impossibilityReasonRemove));
                        return;
                    }
                }

                if (!document.CanInsertItem(nodeTo, nodeToCopy, ref impossibilityReason))
                {                    
                    nodeTo = nodeTo.ParentNode;
                    if (!document.CanInsertItem(nodeTo, nodeToCopy, ref impossibilityReason)) 
                    {
                        MessagesGUI.DisplayImpossible(Messages.Get(impossibilityReason));
                        return;
                    }
                }


                XmlSchemaElement schemaOfCopyingChild = document.GetSchemaElement(nodeToCopy);
                string identity = document.GetSchemaAttributeInternal(schemaOfCopyingChild, "Lanlara:Identity", (string)null);
                //появилась начинка в диалоге что-бы можно было что-то менять при вставке
                if (identity != null)
                {
                    IdentityValueDialog ivDlg = new IdentityValueDialog(Messages.Get(CopyMode ? "DialogCopying" : "DialogMoving"), nodeTo, schemaOfCopyingChild, document, CopyMode, true);
                    if (ivDlg.ShowDialog(Parent) == DialogResult.OK)
                    {
                        if (CopyMode)
                            document.AddNodeClone(nodeTo, nodeToCopy, identity, ivDlg.Identity, true);
                        else
                            document.MoveNode(nodeTo, nodeToCopy, identity, ivDlg.Identity[0]);
                    }
                }
                else
                {
                    //появилась возможность определить Unique список для дочерних записей
                    if (CopyMode)
                        document.AddNodeClone(nodeTo, nodeToCopy);
                    else
                        document.MoveNode(nodeTo, nodeToCopy);
                }

                if (!CopyMode)
                    nodeToCopy = null;
                RefreshCurrentNode();

            }
        }

        private void RefreshCollection()
        {
            XmlNodeCM node = SelectedNode;
            GridItem root = GetRootItem(SelectedGridItem);
            XmlGridNode gridNode = root != null ? root.Value as XmlGridNode : null;
            if (gridNode != null)
                gridNode.RefreshPropertyDesctiptorCollection = true;

            int scrollValue = GetScrollValue();

            Refresh();

            root = GetRootItem(SelectedGridItem);
            RestoreExpandStatus(root);
            RestoreSelectStatus(root);
            GridItem item = FindGridItem(root, node);
            if (item != null)
                SelectedGridItem = item;

            SetScrollValue(scrollValue);
        }

        public void RefreshCurrentNode()
        {
            GridItem rootGridItem = GetRootItem(SelectedGridItem);
            SaveExpandStatus(rootGridItem);
            RefreshCollection();
        }

        private GridItem FindGridItem(GridItem item, XmlNodeCM node)
        {
            if (item != null)
            {
                if (item.PropertyDescriptor != null)
                {
                    XmlGridNodePropertyDescriptor xmlNodePropDescr = item.PropertyDescriptor as XmlGridNodePropertyDescriptor;
                    SimpleTypePropertyDescriptor SimpleTypePropDescr = item.PropertyDescriptor as SimpleTypePropertyDescriptor;
                    XmlNodeCM xmlNode = SimpleTypePropDescr != null ? SimpleTypePropDescr.XmlGridNodeSchemaBinded.XmlNode : (xmlNodePropDescr != null ? xmlNodePropDescr.XmlGridNodeSchemaBinded.XmlNode : null);
                    if (xmlNode == node)
                        return item;
                }

                foreach (GridItem childItem in item.GridItems)
                {
                    GridItem res = FindGridItem(childItem, node);
                    if (res != null)
                        return res;
                }
            }
            return null;
        }

        // The row under root whose labels, up from it, are those of item: the same row after the
        // rows were rebuilt.
        private static GridItem FindGridItem(GridItem root, GridItem item)
        {
            if (item.Parent == null)
                return root;
            GridItem parent = FindGridItem(root, item.Parent);
            if (parent != null)
                foreach (GridItem childItem in parent.GridItems)
                    if (childItem.Label == item.Label)
                        return childItem;
            return null;
        }

        private Control propertyGridView;

        private Control GetPropertyGridView()
        {
            Control propertyGridView = null;

            MethodInfo mi = typeof(PropertyGrid).GetMethod("GetPropertyGridView", System.Reflection.BindingFlags.NonPublic |
                                                                        System.Reflection.BindingFlags.Instance |
                                                                        System.Reflection.BindingFlags.DeclaredOnly, null, new Type[0], null);

            if (mi != null)
            {
                propertyGridView = mi.Invoke(this, null) as Control;
            }
            return propertyGridView;
        }

        private int GetScrollValue()
        {
            int scrollValue = 0;

            // Mono's PropertyGrid has no GetPropertyGridView, so there the view is absent.
            MethodInfo mi = propertyGridView == null ? null : propertyGridView.GetType().GetMethod("GetScrollOffset", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, null, new Type[0], null);

            if (mi != null)
            {
                scrollValue = (int)mi.Invoke(propertyGridView, null);
            }
            return scrollValue;
        }

        private void SetScrollValue(int value)
        {
            MethodInfo mi = propertyGridView == null ? null : propertyGridView.GetType().GetMethod("SetScrollOffset", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, new Type[] { typeof(int) }, null);
            if (mi != null)
                mi.Invoke(propertyGridView, new object[] { value });
        }


        // Поиск свойства EditIndirect Для родительского свойства и отделение person.Id от person.Name
        // Для этого устанавливается поле canEdirectEdit
        private void SetupPropertyStyle(Control thisControl, GridItem viewItem)
        {
            if (thisControl != null && viewItem != null)
            {
                PropertyDescriptor propDesc = viewItem.PropertyDescriptor;

                if (propDesc != null)
                {
                    // Анализирую атрибуты
                    foreach (Attribute att in propDesc.Attributes)
                    {
                        if (att.GetType() == typeof(PropertyViewFormatAttribute) && (((PropertyViewFormatAttribute)att).AttributeFlags & PropertyViewAttributeEnum.PropertyViewAttributes.EditIndirect) == PropertyViewAttributeEnum.PropertyViewAttributes.EditIndirect)
                        {
                            canDirectEdit = false;
                        }
                    }
                }
            }
        }

        void m_TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            e.SuppressKeyPress = !canDirectEdit;
        }

        private void SetToolTipOnTextBox(string title, string text)
        {
            if (m_TextBox != null)
            {
                if (text == null)
                    text = "";

                toolTipGrid.Heading.Text = "<b>" + title + "</b>";
                toolTipGrid.Content.Text = Lanlara.Xml.Text.WrapText(text, 64, "<br/>");

                toolTipGrid.SetTooltip(m_TextBox);
            }
        }

        #region Event handlers
        void XmlGrid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            if (e.ChangedItem != null)
            {
                SetAdditionalInfo(e.ChangedItem.PropertyDescriptor, e.ChangedItem.Value);
                SimpleTypePropertyDescriptor simpleTypePropDescr = e.ChangedItem.PropertyDescriptor as SimpleTypePropertyDescriptor;
                if (simpleTypePropDescr != null)
                    SetToolTipOnTextBox(simpleTypePropDescr.DisplayName, simpleTypePropDescr.Description);

                GridItem selectedItem = e.ChangedItem;
                Control thisControl = ActiveControl;
                GridItem rootGridItem = GetRootItem(selectedItem);
                SaveExpandStatus(rootGridItem);
                RefreshCollection();

                ActiveControl = thisControl;
            }
        }

        //выбираем текущий item
        protected override void OnSelectedGridItemChanged(SelectedGridItemChangedEventArgs e)
        {
            SetAdditionalInfo(e.NewSelection.PropertyDescriptor, e.NewSelection.Value);
			if(!e.NewSelection.Expandable && !reselecting)
            {
                Refresh();
                // Mono's Refresh rebuilds the rows and selects the first one: the row chosen is
                // selected again among the new rows, and that selection does the rest.
                GridItem item = FindGridItem(GetRootItem(SelectedGridItem), e.NewSelection);
                if (item != null && item != SelectedGridItem)
                {
                    reselecting = true;
                    item.Select();
                    reselecting = false;
                    return;
                }
            }
			canDirectEdit = true;
			Control currentControl = ActiveControl;
			GridItem currentItem = SelectedGridItem;

			SetupPropertyStyle(currentControl, currentItem);

			if (currentControl == null)
				currentControl = GetPropertyGridView();

			if (m_TextBox != null)
			{
				m_TextBox.KeyDown -= new KeyEventHandler(m_TextBox_KeyDown);
				m_TextBox.DoubleClick -= new EventHandler(m_TextBox_DoubleClick);
				m_TextBox.KeyDown += new KeyEventHandler(m_TextBox_KeyDown);
				m_TextBox.DoubleClick += new EventHandler(m_TextBox_DoubleClick);
			}
			else if (currentControl != null)
			{
				// Поиск editBox.
				foreach (Control inside in currentControl.Controls)
					if (inside.GetType().ToString().Equals("System.Windows.Forms.PropertyGridInternal.PropertyGridView+GridViewEdit") && inside is TextBox)
					{
						m_TextBox = inside as TextBox;
						break;
					}
			}

            PropertyDescriptor property = currentItem.PropertyDescriptor;
            SimpleTypePropertyDescriptor simpleTypePropDescr = property as SimpleTypePropertyDescriptor;
            if (simpleTypePropDescr != null)
                SetToolTipOnTextBox(simpleTypePropDescr.DisplayName, simpleTypePropDescr.Description);
            else
            {
                XmlGridNodePropertyDescriptor xmlNodePropDescr = property as XmlGridNodePropertyDescriptor;
                if (xmlNodePropDescr != null)
                    SetToolTipOnTextBox(xmlNodePropDescr.DisplayName, xmlNodePropDescr.Description);
            }

            base.OnSelectedGridItemChanged(e);
        }

        private string anchorRef;

        //вызываем при dblclik свойств value из dict
        private void OnDictionaryRefSingle(object sender, EventArgs e)
        {
            DoDictionaryRefChange(true, anchorRef);
        }
        private void OnDictionaryRef(object sender, EventArgs e)
        {
            DoDictionaryRefChange(false, anchorRef);
        }

        private void itemsContextMenu_Opening(object sender, CancelEventArgs e)
        {
            ContextMenuStrip.Items.Clear();

            XmlNodeCM node = SelectedGridItem != null ? SelectedNode : null;
            XmlSchemaElement nodeSchema = SelectedGridItem != null ? SelectedNodeSchema : null;
            XmlSchemaElement nodeSchemaParent = nodeSchema != null ? XmlWithSchemaDocument.GetSchemaParent(nodeSchema) : null;

            Size sz = new Size(16, 16);

            // Expand
            string expand = Messages.Get("ExpandNodes");
            if (SelectedGridItem != null && SelectedGridItem.PropertyDescriptor != null)
            {
                XmlGridNodePropertyDescriptor xmlNodePropDescr = SelectedGridItem.PropertyDescriptor as XmlGridNodePropertyDescriptor;
                expand = xmlNodePropDescr != null ? string.Format("{0} '{1}'", Messages.Get("ExpandNodes"), XmlWithSchemaDocument.GetNodeUIName(node, nodeSchema, false, true)) : string.Format("{0} {1}", Messages.Get("ExpandNodes"), Messages.Get("AllNodes"));
            }

            ContextMenuStrip.Items.Add(new ToolStripMenuItem(expand, ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.распахнуть.ico", sz), new EventHandler(this.OnExpandNodes)));

            if (node != null)
            {
                anchorRef = document.GetSchemaAttributeInternal(nodeSchema, "Lanlara:AnchorRef", (string)null);
                int hasAnchorRef;

                //получаем тип имеющейся ссылки
                if (!document.GetSchemaAttributeInternal(nodeSchemaParent, "Lanlara:ReadOnly", false) && !XmlWithSchemaDocument.IsNodeReadOnly(node.ParentNode))
                {
                    hasAnchorRef = XmlWithSchemaDocument.IsChangeableReference(nodeSchema, ref anchorRef);

                    if (hasAnchorRef == 1)  //единственная ссылка
                    {
                        ContextMenuStrip.Items.Add(new ToolStripMenuItem(Messages.Get("DictionaryRef"), ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.изменить ссылку на элемент.ico", sz), new EventHandler(this.OnDictionaryRefSingle)));
                    }
                    else if (hasAnchorRef == 2) //коллекция ссылок
                    {
                        ContextMenuStrip.Items.Add(new ToolStripMenuItem(Messages.Get("DictionaryRef"), ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.изменить ссылку на элемент.ico", sz), new EventHandler(this.OnDictionaryRef)));
                    }
                }
                
                if (document.GetSchemaAttributeInternal(nodeSchema, "Lanlara:Creatable", false))
                {
                    if (!document.GetSchemaAttributeInternal(nodeSchemaParent, "Lanlara:ReadOnly", false) && !XmlWithSchemaDocument.IsNodeReadOnly(node.ParentNode))
                        ContextMenuStrip.Items.Add(new ToolStripMenuItem(string.Format("{0} '{1}'", Messages.Get("CopyNode"), XmlWithSchemaDocument.GetNodeUIName(node, nodeSchema, false, true)), ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.копировать.ico", sz), new EventHandler(this.OnDuplicateCurrentNode)));

                    if (!XmlWithSchemaDocument.IsNodeReadOnly(node) && !document.GetSchemaAttributeInternal(nodeSchemaParent, "Lanlara:ReadOnly", false) && !XmlWithSchemaDocument.IsNodeReadOnly(node.ParentNode))
                        ContextMenuStrip.Items.Add(new ToolStripMenuItem(string.Format("{0} '{1}'", Messages.Get("RemoveNode"), XmlWithSchemaDocument.GetNodeUIName(node, nodeSchema, false, true)), ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.удалить.ico", sz), new EventHandler(this.OnDeleteCurrentNode)));
                }
                
                indexOfCreatingElement = 0;
                XmlSchemaObjectCollection nodeSchemaChildren = XmlWithSchemaDocument.GetSchemaChildren(nodeSchema);
                if (nodeSchemaChildren != null && !document.GetSchemaAttributeInternal(nodeSchema, "Lanlara:ReadOnly", false) && !XmlWithSchemaDocument.IsNodeReadOnly(node))
                {
                    foreach (XmlSchemaObject xmlSchemaObject in nodeSchemaChildren)
                    {
                        XmlSchemaElement childSchema = (XmlSchemaElement)xmlSchemaObject;
                        if (document.GetSchemaAttributeInternal(childSchema, "Lanlara:Creatable", false))
                        {
                            XmlNodeCM childNode = XmlWithSchemaDocument.GetNode(node, childSchema.Name) ?? node;
                            ContextMenuStrip.Items.Add(new ToolStripMenuItem(string.Format("{0} '{1}'", Messages.Get("CreateChildNode"), XmlWithSchemaDocument.GetNodeUICaption(childNode, childSchema, false, (string)null)), ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.добавить элемент.ico", sz), new EventHandler(this.OnCreateChildNode)));
                            break;
                        }
                        ++indexOfCreatingElement;
                    }
                }

                if (ContextMenuOpening != null)
                    ContextMenuOpening(node, nodeSchema, ContextMenuStrip);
            }

            e.Cancel = ContextMenuStrip.Items.Count == 0;
        }

        private void OnCreateChildNode(object sender, EventArgs e)
        {
            CreateChildNodeImpl();
            RefreshCurrentNode();
        }

        private void OnDeleteCurrentNode(object sender, EventArgs e)
        {
            string impossibilityReason = null;
            XmlNodeCM node = SelectedNode;
            if (Lanlara.Xml.MessagesGUI.MessageBox(Parent, string.Format(Messages.Get("ConfirmDelete"), XmlWithSchemaDocument.GetNodeUIName(node, document.GetSchemaElement(node), false, true)), Messages.Get("Confirm"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                UniqueList<CAnchor> anchorList = new UniqueList<CAnchor>();
                document.GetAnchorsReferencedTo(node, anchorList, true, document.DBConnection != null);
                bool removeLinks = false;

                if (anchorList.Count > 0)
                {
                    var dr = MessagesGUI.MessageBox(Messages.Get("DictRecordHasLinksWarning"),
                                string.Format(Messages.Get("ConfirmDelete"), XmlWithSchemaDocument.GetNodeUIName(node, document.GetSchemaElement(node), false, true)),
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (dr == DialogResult.Yes)
                        removeLinks = true;
                }

                if (document.CanRemoveItem(node, ref impossibilityReason, removeLinks))
                {
                    if (removeLinks)
                        document.RemoveAllChildrenRecursively(node);

                    document.RemoveNode(node);
                    RefreshCurrentNode();
                    /* вернем фокус на элемент выше */
                    GridItem parentItem = SelectedGridItem.Parent;
                    if (parentItem != null)
                        parentItem.Select();
                }
                else
                    MessagesGUI.DisplayImpossible(Messages.Get(impossibilityReason));
            }

        }

        private void OnDuplicateCurrentNode(object sender, EventArgs e)
        {
            CopySelectedNode();
            Paste();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (msg.Msg == 0x0100)
            {
                switch (keyData)
                {
                    case Keys.Tab:
                        {
                            if (SelectedGridItem != null && SelectedGridItem.Parent != null && SelectedGridItem.Parent.GridItems.Count > 0)
                            {
                                ArrayList list = new ArrayList(SelectedGridItem.Parent.GridItems);
                                int ind = list.IndexOf(SelectedGridItem) + 1;
                                if (ind >= SelectedGridItem.Parent.GridItems.Count)
                                    ind = 0;
                                SelectedGridItem.Parent.GridItems[ind].Select();
                            }
                        }
                        break;
                    case Keys.Add:
                        {
                            if (SelectedGridItem != null)
                                RestoreExpandStatus(SelectedGridItem);
                        }
                        break;
                    case Keys.Subtract:
                        {
                            if (SelectedGridItem != null)
                                SaveExpandStatus(SelectedGridItem);
                        }
                        break;
                    case Keys.Return:
                        {
                            if (SelectedGridItem != null && SelectedGridItem.Expandable)
                            {
                                SelectedGridItem.Expanded = true;
                                if (SelectedGridItem.GridItems != null && SelectedGridItem.GridItems.Count > 0)
                                    SelectedGridItem.GridItems[0].Select();
                            }
                        }
                        break;
                    case Keys.Back:
                        {
                            if (SelectedGridItem != null && (ActiveControl != m_TextBox || SelectedGridItem.Expandable))
                            {
                                SelectedGridItem.Expanded = false;
                                if (SelectedGridItem.Parent != null)
                                    SelectedGridItem.Parent.Select();
                            }
                        }
                        break;
                    default:
                        return base.ProcessCmdKey(ref msg, keyData);
                }
                return false;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected virtual void OnExpandNodes(object sender, EventArgs e)
        {
            if (SelectedGridItem != null && SelectedGridItem.PropertyDescriptor != null)
            {
                XmlGridNodePropertyDescriptor xmlNodePropDescr = SelectedGridItem.PropertyDescriptor as XmlGridNodePropertyDescriptor;
                if (xmlNodePropDescr != null)
                {
                    RestoreExpandStatus(SelectedGridItem);
                }
                else
                {
                    SimpleTypePropertyDescriptor simpleTypePropDescr = SelectedGridItem.PropertyDescriptor as SimpleTypePropertyDescriptor;
                    if (simpleTypePropDescr != null)
                    {
                        GridItem rootGridItem = GetRootItem(SelectedGridItem);
                        RestoreExpandStatus(rootGridItem);
                    }
                }
            }
        }

        protected GridItem GetRootItem(GridItem item)
        {
            while (item != null && item.GridItemType != GridItemType.Root)
                item = item.Parent;
            return item;
        }

        private void m_TextBox_DoubleClick(object sender, EventArgs e)
        {
            if (!canDirectEdit)
            {
                SimpleTypePropertyDescriptor simpleTypePropDescr = SelectedGridItem.PropertyDescriptor as SimpleTypePropertyDescriptor;
                if (simpleTypePropDescr != null && simpleTypePropDescr.CustomDlg != null)
                {
                    Control propertyGridView = GetPropertyGridView();
                    if (propertyGridView != null)
                    {
                        MethodInfo mi = propertyGridView.GetType().GetMethod("F4Selection", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, new Type[] { typeof(bool) }, null);
                        F4SelectionMethod F4SelectionGridView = Delegate.CreateDelegate(typeof(F4SelectionMethod), propertyGridView, mi) as F4SelectionMethod;
                        if (F4SelectionGridView != null)
                        {
                            F4SelectionGridView(true);
                        }
                    }
                }
            }
        }

        private static ComponentResourceManager resources = null;
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;
        private delegate void F4SelectionMethod(bool popupModalDialog);
        #endregion

        private XmlGridNode _xmlGridNodeTop;
        private string _xmlFileName;
        private string _xmlSchemaFileName;
        protected XmlWithSchemaDocument document;

        public XmlDocumentCM XmlDocument
        {
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            get
            {
                if (_xmlGridNodeTop != null)
                    return (XmlDocumentCM)_xmlGridNodeTop.xmlGridNodeSchemaBinded.XmlNode;
                else
                    return null;
            }
        }

        public XmlSchema XmlSchema
        {
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            get
            {
                if (_xmlGridNodeTop != null)
                    return _xmlGridNodeTop.xmlGridNodeSchemaBinded.XmlSchema;
                else
                    return null;
            }
        }

        public bool CaptionIsName
        {
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            get
            {
                return _xmlGridNodeTop.xmlGridNodeSchemaBinded.xmlGridDocumentSchemaBinded.CaptionIsName;
            }
        }

        public bool OmitXmlDeclaration
        {
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            get
            {
                return _xmlGridNodeTop.xmlGridNodeSchemaBinded.xmlGridDocumentSchemaBinded.OmitXmlDeclaration;
            }
        }

        public string XmlFileName
        {
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            get
            {
                return _xmlFileName;
            }
        }

        public string XmlSchemaFileName
        {
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            get
            {
                return _xmlSchemaFileName;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(XmlGrid.resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Lanlara.XmlGrid.XmlGrid", typeof(XmlGrid).Assembly);
                    XmlGrid.resourceMan = temp;
                }
                return XmlGrid.resourceMan;
            }
        }

        public static global::System.ComponentModel.ComponentResourceManager GridResource
        {
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            get
            {
                return resources;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return XmlGrid.resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static global::System.Drawing.Point itemsContextMenu_TrayLocation
        {
            get
            {
                object obj = ResourceManager.GetObject("itemsContextMenu.TrayLocation", resourceCulture);
                return ((global::System.Drawing.Point)(obj));
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static global::System.Drawing.Point toolTip1_TrayLocation
        {
            get
            {
                object obj = ResourceManager.GetObject("toolTip1.TrayLocation", resourceCulture);
                return ((global::System.Drawing.Point)(obj));
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static global::System.Drawing.Bitmap xmlattribute
        {
            get
            {
                object obj = ResourceManager.GetObject("xmlattribute", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }

        public static string DefaultCategory;

        /// <summary>
        /// Description:
        ///     Текущий выбранный узел в гриде (может отсутствовать)
        /// </summary>
        public XmlNodeCM SelectedNode
        {
            get
            {
                XmlGridNodePropertyDescriptor xmlNodePropDescr = SelectedGridItem.PropertyDescriptor as XmlGridNodePropertyDescriptor;
                SimpleTypePropertyDescriptor SimpleTypePropDescr = SelectedGridItem.PropertyDescriptor as SimpleTypePropertyDescriptor;
                return SimpleTypePropDescr != null ? SimpleTypePropDescr.XmlGridNodeSchemaBinded.XmlNode : (xmlNodePropDescr != null ? xmlNodePropDescr.XmlGridNodeSchemaBinded.XmlNode : null);
            }
        }

        /// <summary>
        /// Description:
        ///     Схема узла который является текущим в гриде (может отсутствовать)
        /// </summary>
        public XmlSchemaElement SelectedNodeSchema
        {
            get
            {
                XmlGridNodePropertyDescriptor xmlNodePropDescr =
                    SelectedGridItem.PropertyDescriptor as XmlGridNodePropertyDescriptor;

                SimpleTypePropertyDescriptor SimpleTypePropDescr =
                    SelectedGridItem.PropertyDescriptor as SimpleTypePropertyDescriptor;

                return SimpleTypePropDescr != null
                                                     ? SimpleTypePropDescr.XmlGridNodeSchemaBinded.XmlSchemaElement
                                                     : (xmlNodePropDescr != null
                                                            ? xmlNodePropDescr.XmlGridNodeSchemaBinded.XmlSchemaElement
                                                            : null);
            }
        }

        public new bool Visible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                base.Visible = value;
            }
        }

        public GridItemCollection AllItems
        {
            get
            {
                FieldInfo fviGridView;
                object gridView, allGridEntries;

                fviGridView = typeof(PropertyGrid).GetField("gridView", BindingFlags.Instance | BindingFlags.NonPublic);
                gridView = fviGridView.GetValue(this);

                allGridEntries = gridView.GetType().InvokeMember("GetAllGridEntries",
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.InvokeMethod,
                    null,
                    gridView,
                    null);

                return (GridItemCollection)allGridEntries;
            }
        }

        public string ParentEntryDelimiter { get; set; }
    }
}
