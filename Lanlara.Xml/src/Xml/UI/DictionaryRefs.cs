/*
 * Shows a modal checklist of dictionary records and lets the user choose which of them a reference
 * collection node points to. The constructor resolves the collection's reference schema and the
 * first dictionary record. It fills the list at once only when the reference schema declares no
 * filter. Otherwise the Load handler, the filter combo box or the apply button fill it, using the
 * schema attributes Lanlara:AnchorFilter or Lanlara:AnchorXPath. Every fill keeps dictionaryNodes
 * parallel to the list rows and pre-ticks rows whose anchor the collection already references. OK,
 * or the CheckedNodes property, maps the ticked rows back to nodes and loads any partial ones
 * first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml.Schema;
using System.Xml.XPath;
using Lanlara.ConfigMaster;
using Lanlara.ConfigMaster.Attributes;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.Xml.UI {
  /// <summary>
  /// Only the public constructor sets up the data; the protected parameterless one leaves document,
  /// collection and every control null.
  /// </summary>
  public class DictionaryRefs : LocalizableDialog {

    #region Вложенные типы, поля и константные поля
    /// <summary>
    /// A combo box entry: AsString is the shown text, and Node is the dictionary record it stands
    /// for, set only for reference-type filters. For enumeration filters Node stays null.
    /// </summary>
    private class DictionaryItem {
      private string _asString;
      private XmlNodeCM _node;

      public XmlNodeCM Node {
        get { return _node; }
        set { _node = value; }
      }
      public string AsString {
        get { return _asString; }
        set { _asString = value; }
      }

      public override string ToString() {
        return _asString;
      }
    }
    #endregion

    /// <summary>
    /// Wires the handlers through the virtual Get_* methods before localizing, then reads the
    /// occurrence limits and lays out the dialog. When there is no filter it also fills the list
    /// straight away.
    /// </summary>
    public DictionaryRefs(XmlWithSchemaDocument doc, string anchorRef, XmlNodeCM currentRefs, XmlSchemaElement currentRefsSchema) {
      InitializeComponent();
      buttonOK.Click += Get_ButtonOK_Click_EventHandler();
      applyButton.Click += Get_ButtonApply_Click_EventHandler();
      Load += Get_Load_EventHandler();
      filterComboBox.SelectedIndexChanged += Get_FilterComboBox_Changed_EventHandler();
      Localize();
      this.toolTip.SetToolTip(this.checkAll, Messages.Get("DialogCheckAllTip"));
      this.toolTip.SetToolTip(this.uncheckAll, Messages.Get("DialogUncheckAllTip"));
      this.document = doc;
      this.collection = currentRefs;
      this.anchorRef = anchorRef;
      // The first child element in the collection's schema is taken as the schema of one
      // reference. Its occurrence limits and Lanlara filter attributes drive the rest of the
      // dialog.
      referenceSchema = (XmlSchemaElement)XmlWithSchemaDocument.GetSchemaChildren(doc.GetSchemaElement(collection))[0];
      int min = (int)referenceSchema.MinOccurs;
      // Decimal.MaxValue in MaxOccurs means unbounded and becomes -1. For example, minOccurs 0
      // with no upper bound shows "Min=0  Max=" followed by the localized Unbounded text.
      int max = referenceSchema.MaxOccurs == Decimal.MaxValue ? -1 : (int)referenceSchema.MaxOccurs;
      this.maxMin.Text = String.Format("Min={0}  Max={1}", min, max == -1 ? Messages.Get("Unbounded") : max.ToString());
      List<CAnchor> checkedAnchors = new List<CAnchor>();
      // Anchors already referenced by the collection; a record is pre-ticked when its anchor is
      // among them. A list loaded from the database without items has no child list at all.
      if (currentRefs.HasChildNodes) {
        foreach (XmlNodeCM child in currentRefs.ChildNodes) {
          CAnchor referencedAnchor = XmlWithSchemaDocument.GetRecordAnchorRef(child, true);
          if (!referencedAnchor.IsEmpty())
            checkedAnchors.Add(referencedAnchor);
        }
      }
      XmlNodeCM firstChild = null;
      // A path containing ".." is resolved relative to the collection node; any other path is
      // looked up from the document. The Load and filter handlers repeat the same rule.
      if (anchorRef.Contains("..")) {
        firstChild = XmlWithSchemaDocument.GetNode(currentRefs, anchorRef);
      }
      else {
        firstChild = doc.GetNode(anchorRef);
      }
      // An empty dictionary is reported through ThrowMessage with the CannotSelectFromEmptyDict
      // key.
      if (firstChild == null)
        MessagesGUI.ThrowMessage("CannotSelectFromEmptyDict");
      var records = firstChild;
      XmlSchemaElement recordsSchema = document.GetSchemaElement(records);
      // Both attributes are read again in DictionaryRefs_Load, which does the filtered filling.
      // Here they only decide whether the list is filled now and whether the filter area is
      // collapsed.
      string filterOverRecord = XmlWithSchemaDocument.GetSchemaAttribute(referenceSchema, "Lanlara:AnchorFilter", null);
      string filterOverChildOrSibling = XmlWithSchemaDocument.GetSchemaAttribute(referenceSchema, "Lanlara:AnchorXPath", null);
      // The filter group box is needed only for a braced field filter such as "{Field}". In every
      // other case its space is removed from the form.
      if (String.IsNullOrEmpty(filterOverRecord) || !filterOverRecord.Contains("{") || !filterOverRecord.Contains("}")) {
        // With neither attribute set, all sibling records from firstChild onward are candidates,
        // so the list can be filled without waiting for Load.
        if (String.IsNullOrEmpty(filterOverRecord) && String.IsNullOrEmpty(filterOverChildOrSibling)) {
          int i = 0;
          while (records != null) {
            CAnchor recordAnchor = XmlWithSchemaDocument.GetRecordAnchor(records, true);
            // A record is listed only if it has an anchor and is not flagged Lanlara:Omit. Without
            // an anchor it could not be matched against existing references.
            if (!recordAnchor.IsEmpty() && !XmlWithSchemaDocument.GetXmlAttribute(records, "Lanlara:Omit", false)) {
              dictionaryNodes.Add(records);
              this.listView.Items.Add(XmlWithSchemaDocument.GetNodeUIName(records, recordsSchema, false, null));
              // The counter i only advances for rows actually added, so it is the index of the row
              // just added even when records are skipped.
              this.listView.Items[i].Checked = checkedAnchors.Contains(recordAnchor);
              ++i;
            }
            records = records.NextSibling;
          }
        }
        // With the designer layout, the group box bottom is 335+47=382 and the checkAll bottom is
        // 306+23=329, so delta is 53. The form shrinks by 53 and OK/Cancel move from 359 up to
        // 306, level with the check buttons.
        int delta = filterGroupBox.Bottom - checkAll.Bottom;
        this.Height -= delta;
        this.buttonOK.Top -= delta;
        this.buttonCancel.Top -= delta;
      }
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (components != null) {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code


    /// <summary>
    /// These virtual factories let a derived dialog supply its own handlers. The constructor
    /// subscribes whatever they return.
    /// </summary>
    protected virtual EventHandler Get_Load_EventHandler() {
      return DictionaryRefs_Load;
    }
    protected virtual EventHandler Get_ButtonOK_Click_EventHandler() {
      return buttonOK_Click;
    }
    protected virtual EventHandler Get_ButtonApply_Click_EventHandler() {
      return this.applyButton_Click;
    }
    protected virtual EventHandler Get_FilterComboBox_Changed_EventHandler() {
      return filterComboBox_SelectedIndexChanged;
    }

    /// <summary>
    /// This method contains the code generated by the Visual Designer.
    /// Don't modify it manually.
    /// </summary>
    protected void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      this.buttonOK = new Nevron.UI.WinForm.Controls.NButton();
      this.buttonCancel = new Nevron.UI.WinForm.Controls.NButton();
      this.maxMin = new System.Windows.Forms.Label();
      this.checkAll = new Nevron.UI.WinForm.Controls.NButton();
      this.uncheckAll = new Nevron.UI.WinForm.Controls.NButton();
      this.toolTip = new System.Windows.Forms.ToolTip(this.components);
      this.listView = new Nevron.UI.WinForm.Controls.NListBox();
      this.filterGroupBox = new Nevron.UI.WinForm.Controls.NGroupBox();
      this.filterTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
      this.applyButton = new Nevron.UI.WinForm.Controls.NButton();
      this.filterComboBox = new Nevron.UI.WinForm.Controls.NComboBox();
      this.NDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
      this.filterGroupBox.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).BeginInit();
      this.NDecorator1.SuspendLayout();
      this.SuspendLayout();
      // 
      // buttonOK
      // 
      this.buttonOK.Location = new System.Drawing.Point(281, 359);
      this.buttonOK.Name = "buttonOK";
      this.buttonOK.Size = new System.Drawing.Size(72, 23);
      this.buttonOK.TabIndex = 5;
      this.buttonOK.Text = "%DialogOk%";
      this.buttonOK.UseVisualStyleBackColor = false;
      // 
      // buttonCancel
      // 
      this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.buttonCancel.Location = new System.Drawing.Point(359, 359);
      this.buttonCancel.Name = "buttonCancel";
      this.buttonCancel.Size = new System.Drawing.Size(72, 23);
      this.buttonCancel.TabIndex = 6;
      this.buttonCancel.Text = "%DialogCancel%";
      this.buttonCancel.UseVisualStyleBackColor = false;
      // 
      // maxMin
      // 
      this.maxMin.BackColor = System.Drawing.Color.Transparent;
      this.maxMin.Location = new System.Drawing.Point(15, 285);
      this.maxMin.Name = "maxMin";
      this.maxMin.Size = new System.Drawing.Size(407, 18);
      this.maxMin.TabIndex = 1;
      this.maxMin.Text = "Label";
      // 
      // checkAll
      // 
      this.checkAll.Location = new System.Drawing.Point(15, 306);
      this.checkAll.Name = "checkAll";
      this.checkAll.Size = new System.Drawing.Size(113, 23);
      this.checkAll.TabIndex = 2;
      this.checkAll.Text = "%DialogCheckAll%";
      this.checkAll.UseVisualStyleBackColor = false;
      this.checkAll.Click += new System.EventHandler(this.checkAll_Click);
      // 
      // uncheckAll
      // 
      this.uncheckAll.Location = new System.Drawing.Point(134, 306);
      this.uncheckAll.Name = "uncheckAll";
      this.uncheckAll.Size = new System.Drawing.Size(113, 23);
      this.uncheckAll.TabIndex = 3;
      this.uncheckAll.Text = "%DialogUncheckAll%";
      this.uncheckAll.UseVisualStyleBackColor = false;
      this.uncheckAll.Click += new System.EventHandler(this.uncheckAll_Click);
      // 
      // listView
      // 
      this.listView.CheckBoxes = true;
      this.listView.CheckOnClick = true;
      this.listView.Location = new System.Drawing.Point(15, 3);
      this.listView.Name = "listView";
      this.listView.Size = new System.Drawing.Size(416, 264);
      this.listView.TabIndex = 0;
      // 
      // filterGroupBox
      // 
      this.filterGroupBox.BackColor = System.Drawing.Color.Transparent;
      this.filterGroupBox.Controls.Add(this.filterTextBox);
      this.filterGroupBox.Controls.Add(this.applyButton);
      this.filterGroupBox.Controls.Add(this.filterComboBox);
      this.filterGroupBox.Location = new System.Drawing.Point(15, 335);
      this.filterGroupBox.Name = "filterGroupBox";
      this.filterGroupBox.Size = new System.Drawing.Size(260, 47);
      this.filterGroupBox.Style = Nevron.UI.WinForm.Controls.GroupBoxStyle.Default;
      this.filterGroupBox.TabIndex = 4;
      this.filterGroupBox.TabStop = false;
      this.filterGroupBox.Visible = false;
      // 
      // filterTextBox
      // 
      this.filterTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
      this.filterTextBox.Location = new System.Drawing.Point(4, 16);
      this.filterTextBox.Name = "filterTextBox";
      this.filterTextBox.Size = new System.Drawing.Size(187, 18);
      this.filterTextBox.TabIndex = 0;
      this.filterTextBox.Visible = false;
      // 
      // applyButton
      // 
      this.applyButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
      this.applyButton.Location = new System.Drawing.Point(197, 14);
      this.applyButton.Name = "applyButton";
      this.applyButton.Size = new System.Drawing.Size(57, 23);
      this.applyButton.TabIndex = 1;
      this.applyButton.Text = "%DialogOk%";
      this.applyButton.UseVisualStyleBackColor = false;
      this.applyButton.Visible = false;
      // 
      // filterComboBox
      // 
      this.filterComboBox.DropDownWidth = 187;
      this.filterComboBox.Location = new System.Drawing.Point(4, 14);
      this.filterComboBox.Name = "filterComboBox";
      this.filterComboBox.Size = new System.Drawing.Size(187, 20);
      this.filterComboBox.TabIndex = 3;
      this.filterComboBox.Visible = false;
      // 
      // NDecorator1
      // 
      this.NDecorator1.Controls.Add(this.listView);
      this.NDecorator1.Controls.Add(this.filterGroupBox);
      this.NDecorator1.Controls.Add(this.buttonOK);
      this.NDecorator1.Controls.Add(this.buttonCancel);
      this.NDecorator1.Controls.Add(this.uncheckAll);
      this.NDecorator1.Controls.Add(this.maxMin);
      this.NDecorator1.Controls.Add(this.checkAll);
      this.NDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.NDecorator1.Location = new System.Drawing.Point(0, 0);
      this.NDecorator1.Name = "NDecorator1";
      this.NDecorator1.Size = new System.Drawing.Size(444, 395);
      this.NDecorator1.TabIndex = 0;
      // 
      // DictionaryRefs
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.CancelButton = this.buttonCancel;
      this.ClientSize = new System.Drawing.Size(444, 395);
      this.Controls.Add(this.NDecorator1);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.KeyPreview = true;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "DictionaryRefs";
      this.ShowCaptionImage = false;
      this.ShowInTaskbar = false;
      this.Sizable = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "%DialogDictionaryRefsCaption%";
      this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.DictionaryRefs_KeyDown);
      this.filterGroupBox.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).EndInit();
      this.NDecorator1.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion

    /// <summary>
    /// Builds the checked node list by relying on dictionaryNodes[i] being the node of row i. It
    /// then hands the list to ChangeReferencesCollection and closes with OK.
    /// </summary>
    protected virtual void buttonOK_Click(object sender, EventArgs e) {
      try {
        List<XmlNodeCM> checkedNodes = new List<XmlNodeCM>();
        for (int i = 0; i < this.listView.Items.Count; ++i) {
          if (this.listView.Items[i].Checked) {
            // A partial node is loaded in full together with what it references before it is used.
            // The loaded node replaces the entry in dictionaryNodes, so a later pass, such as
            // CheckedNodes, does not load it again.
            if (XmlWithSchemaDocument.IsPartialNode(dictionaryNodes[i])) {
              XmlNodeCM node = dictionaryNodes[i];
              document.LoadNodeAndReferenced(dictionaryNodes[i].ParentNode, ref node);
              dictionaryNodes[i] = node;
            }
            checkedNodes.Add(dictionaryNodes[i]);
          }
        }
        // This runs only after every ticked node is resolved. If anything throws, the collection
        // is not rewritten here and the dialog stays open.
        document.ChangeReferencesCollection(collection, checkedNodes);
        DialogResult = DialogResult.OK;
        Close();
      }
      catch ( Exception exp ) {
        // The dialog is not closed on failure, so the user can correct the selection and press OK
        // again.
        MessagesGUI.MessageBox(this, exp.Message, Messages.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    private void checkAll_Click(object sender, EventArgs e) {
      for (int i = 0; i < this.listView.Items.Count; ++i) {
        this.listView.Items[i].Checked = true;
      }
    }

    private void uncheckAll_Click(object sender, EventArgs e) {
      for (int i = 0; i < this.listView.Items.Count; ++i) {
        this.listView.Items[i].Checked = false;
      }
    }

    /// <summary>
    /// Горячие клавиши ctrl+A и ctrl+U
    /// </summary>
    private void DictionaryRefs_KeyDown(object sender, KeyEventArgs e) {
      if (e.Control) {
        switch (e.KeyCode) {
          case Keys.A:
            checkAll_Click(sender, e);
            break;
          case Keys.U:
            uncheckAll_Click(sender, e);
            break;
        }
      }
    }

    /// <summary>
    /// Fills the list for the filtered cases. The braced AnchorFilter form sets up the filter
    /// controls, a plain AnchorFilter is an XPath expression over the records, and AnchorXPath is
    /// an XPath with an optional placeholder. Any exception is shown through DisplayError rather
    /// than propagated.
    /// </summary>
    protected virtual void DictionaryRefs_Load(object sender, EventArgs e) {
      try {
        string filterOverRecord = XmlWithSchemaDocument.GetSchemaAttribute(referenceSchema, "Lanlara:AnchorFilter", null);
        string filterOverChildOrSibling = XmlWithSchemaDocument.GetSchemaAttribute(referenceSchema, "Lanlara:AnchorXPath", null);
        // Each branch rebuilds the set of already-referenced anchors from the collection's current
        // children so rows can be pre-ticked.
        if (!string.IsNullOrEmpty(filterOverRecord)) {
          List<CAnchor> checkedAnchors = new List<CAnchor>();
          foreach (XmlNodeCM child in collection.ChildNodes) {
            CAnchor referencedAnchor = XmlWithSchemaDocument.GetRecordAnchorRef(child, true);
            if (!referencedAnchor.IsEmpty())
              checkedAnchors.Add(referencedAnchor);
          }
          // Braces mark a field name rather than a full expression. For example, "{Kind}" names
          // the record child Kind, and the user then filters on that field's value.
          if (filterOverRecord.Contains("{") && filterOverRecord.Contains("}")) {
            // Trim only strips braces at the ends, so "{Kind}" becomes "Kind".
            filterOverRecord = filterOverRecord.Trim(new char[]{'{', '}'});
            // поиск по полю
            filterFieldNode = null;
            XmlNodeCM searchRoot = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(collection, anchorRef) : document.GetNode(anchorRef);
            XPathNavigator xpathNavigator =  searchRoot.CreateNavigator();
            if (xpathNavigator != null) {
              XPathExpression xpathExpression = xpathNavigator.Compile( filterOverRecord );
              XPathNodeIterator xpathNodeIterator = (XPathNodeIterator)xpathNavigator.Evaluate( xpathExpression );

              // Only the first matching node becomes the filter field. Its schema decides which
              // control is shown.
              while ( xpathNodeIterator.MoveNext() ) {
                XmlNodeCM node = xpathNodeIterator.Current.UnderlyingObject as XmlNodeCM;
                if ( node != null ) {
                  filterFieldNode = node;
                  break;
                }
              }

              if (this.filterFieldNode != null) {
                filterFieldNodeSchema = document.GetSchemaElement(filterFieldNode);
                if (filterFieldNodeSchema != null) {
                  string fieldAnchorRef = XmlWithSchemaDocument.GetSchemaAttribute(filterFieldNodeSchema, "Lanlara:AnchorRef",
                                  null);
                  filterGroupBox.Visible = true;
                  // A combo box is used when the field has a fixed value set: either an
                  // enumeration, or references to another dictionary through its own AnchorRef.
                  // Free-text fields get the text box and apply button.
                  filterComboBox.Visible = XmlWithSchemaDocument.IsEnum(filterFieldNodeSchema) || !String.IsNullOrEmpty(fieldAnchorRef);
                  filterTextBox.Visible = !filterComboBox.Visible;
                  filterGroupBox.Text = String.Format("{0} '{1}'", Messages.Get("FilterBy"),
                                  XmlWithSchemaDocument.GetNodeUIName(filterFieldNode, filterFieldNodeSchema, false, null));
                  this.applyButton.Visible = filterTextBox.Visible;
                  if (this.filterComboBox.Visible) {
                    // For an enumeration, each enumeration facet of the simple type's restriction
                    // becomes one combo entry. Other facets are skipped.
                    XmlSchemaSimpleType    simpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(filterFieldNodeSchema);
                    if (simpleType != null) {
                    XmlSchemaSimpleTypeRestriction restriction = simpleType.Content as XmlSchemaSimpleTypeRestriction;
                    if (restriction != null) {
                      foreach (XmlSchemaObject facet in restriction.Facets) {
                        XmlSchemaFacet schemaFacet = (XmlSchemaFacet)facet;
                        XmlSchemaEnumerationFacet enumFacet = schemaFacet as XmlSchemaEnumerationFacet;
                        if (enumFacet != null) {
                          DictionaryItem item = new DictionaryItem { AsString = XmlWithSchemaDocument.GetEnumerationValue(enumFacet) };
                          filterComboBox.Items.Add( item );
                        }
                      }
                    }
                    }
                    else if (!string.IsNullOrEmpty(fieldAnchorRef)) {
                      // For a reference field, every non-omitted record of the referenced
                      // dictionary becomes an entry that keeps its node.
                      // filterComboBox_SelectedIndexChanged needs that node to build the anchor
                      // filter.
                      XmlNodeCM refDict = document.GetNode(fieldAnchorRef);
                      while ( refDict != null ) {
                        if (!XmlWithSchemaDocument.GetXmlAttribute(refDict, "Lanlara:Omit", false)) {
                          DictionaryItem item = new DictionaryItem { Node = refDict, AsString = XmlWithSchemaDocument.GetNodeUIName(refDict, document.GetSchemaElement(refDict), false, null) };
                          filterComboBox.Items.Add( item );
                        }
                        refDict = refDict.NextSibling;
                      }
                    }
                    // Selecting the first entry fills the list for that value through the
                    // SelectedIndexChanged handler subscribed in the constructor. With no entries
                    // the list stays empty.
                    if ( filterComboBox.Items.Count > 0 )
                      filterComboBox.SelectedIndex = 0;
                  }
                  else {
                    // The text box is empty when the form loads, so this first pass lists only
                    // records whose whole inner text equals that text. Applying a typed text later
                    // goes through applyButton_Click.
                    XmlNodeCM records = document.GetNode(anchorRef);
                    int i = 0;
                    while (records != null) {
                      // Unlike the unfiltered fill, a record without an anchor is still listed
                      // here, just never pre-ticked.
                      if (!XmlWithSchemaDocument.GetXmlAttribute(records, "Lanlara:Omit", false) && records.InnerText == this.filterTextBox.Text) {
                        CAnchor recordAnchor = XmlWithSchemaDocument.GetRecordAnchor(records, true);
                        listView.Items.Add(XmlWithSchemaDocument.GetNodeUIName(records, document.GetSchemaElement(records), false, null));
                        if (!recordAnchor.IsEmpty())
                          listView.Items[i].Checked = checkedAnchors.Contains(recordAnchor);
                        ++i;
                        dictionaryNodes.Add(records);
                      }
                      records = records.NextSibling;
                    }
                  }
                }
              }
            }
          }
          else {
            // Without braces the attribute is a full XPath expression. It is evaluated with the
            // first record as the context node.
            XmlNodeCM records = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(collection, anchorRef) : document.GetNode(anchorRef);
            XPathNavigator nav = records.CreateNavigator();
            // The expression passes through DictionaryRefSingle.ModifyFilterExpression before
            // compiling. Whatever that method returns is what gets selected.
            string filter = DictionaryRefSingle.ModifyFilterExpression(filterOverRecord, records, document);
            if (nav != null) {
              XPathExpression expr = nav.Compile( filter );
              XPathNodeIterator iter = nav.Select( expr );
              int i = 0;
              while (iter.MoveNext()) {
                records = iter.Current.UnderlyingObject as XmlNodeCM;
                if (records != null) {
                  if (!XmlWithSchemaDocument.GetXmlAttribute(records, "Lanlara:Omit", false)) {
                    CAnchor recordAnchor = XmlWithSchemaDocument.GetRecordAnchor(records, true);
                    listView.Items.Add(XmlWithSchemaDocument.GetNodeUIName(records, document.GetSchemaElement(records), false, null));
                    if (!recordAnchor.IsEmpty())
                      listView.Items[i].Checked = checkedAnchors.Contains(recordAnchor);
                    ++i;
                    dictionaryNodes.Add(records);
                  }
                }
              }
            }
          }
        }
        else if (!string.IsNullOrEmpty(filterOverChildOrSibling)) {
          List<CAnchor> checkedAnchors = new List<CAnchor>();
          foreach (XmlNodeCM child in collection.ChildNodes) {
            CAnchor referencedAnchor = XmlWithSchemaDocument.GetRecordAnchorRef(child, true);
            if (!referencedAnchor.IsEmpty())
              checkedAnchors.Add(referencedAnchor);
          }
          // Only the first {...} placeholder is located. All occurrences of that same placeholder
          // are then replaced with the inner text of the node it names.
          int startVar = filterOverChildOrSibling.IndexOf('{');
          int endVar = filterOverChildOrSibling.IndexOf('}');
          if (startVar != -1 && endVar != -1) {
            // For "../Item[Group='{../GroupId}']", varPath is "../GroupId". If that node's text is
            // 7, the expression becomes "../Item[Group='7']". If the node is not found, the
            // placeholder stays in the expression.
            string varPath = filterOverChildOrSibling.Substring(startVar + 1, endVar - startVar - 1);
            XmlNodeCM varNode;
            // Relative paths start from the collection's first child when there is one, so ".."
            // reaches the collection itself. An empty collection is used directly.
            if (varPath.Contains(".."))
              varNode = XmlWithSchemaDocument.GetNode(collection.HasChildNodes ? collection.FirstChild : collection, varPath);
            else
              varNode = document.GetNode(varPath);
            if (varNode != null) {
              filterOverChildOrSibling = filterOverChildOrSibling.Replace("{" + varPath + "}", varNode.InnerText);
            }
          }
          // The same first-child-or-collection context is used to evaluate the final expression
          // when it still contains "..". Otherwise the collection is the context.
          XPathNavigator nav;
          if (filterOverChildOrSibling.Contains(".."))
            nav = collection.HasChildNodes ? collection.FirstChild.CreateNavigator() : collection.CreateNavigator();
          else
            nav = collection.CreateNavigator();
          if (nav != null) {
            XPathExpression expr = nav.Compile( filterOverChildOrSibling );
            XPathNodeIterator iter = nav.Select( expr );
            int i = 0;
            while ( iter.MoveNext() ) {
              XmlNodeCM refDict = iter.Current.UnderlyingObject as XmlNodeCM;
              if ( refDict != null ) {
                if ( !XmlWithSchemaDocument.GetXmlAttribute(refDict, "Lanlara:Omit", false) ) {
                CAnchor recordAnchor = XmlWithSchemaDocument.GetRecordAnchor(refDict, true);
                  // Rows here show the record name together with its parents, joined by " :: ".
                  this.listView.Items.Add( document.GetNodeUINameWithParents( refDict, " :: " ) );
                  if ( !recordAnchor.IsEmpty() )
                    this.listView.Items[i].Checked = checkedAnchors.Contains( recordAnchor );
                  ++i;
                  dictionaryNodes.Add( refDict );
                }
              }
            }
          }
        }
      }
      catch ( Exception exc ) {
        MessagesGUI.DisplayError(exc);
      }
    }
    /// <summary>
    /// Rebuilds the list with records whose filter field contains the typed text; the text is
    /// quoted for XPath so quotes in it do not break the expression. Rows of records the
    /// collection already references are pre-ticked.
    /// </summary>
    protected virtual void applyButton_Click(object sender, EventArgs e) {
      dictionaryNodes.Clear();
      listView.Items.Clear();
      List<CAnchor> checkedAnchors = new List<CAnchor>();
      foreach (XmlNodeCM child in collection.ChildNodes) {
        CAnchor referencedAnchor = XmlWithSchemaDocument.GetRecordAnchorRef(child, true);
        if (!referencedAnchor.IsEmpty())
          checkedAnchors.Add(referencedAnchor);
      }
        // Uses the braced field name with its braces stripped. For example, "{Name}" gives "Name".
        string filterOverRecord = XmlWithSchemaDocument.GetSchemaAttribute(referenceSchema, "Lanlara:AnchorFilter", null).Trim(new char[]{'{', '}'});
        XmlNodeCM records = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(collection, anchorRef) : document.GetNode(anchorRef);
        XPathNavigator nav = records.CreateNavigator();
      // The navigator starts at the first record, so ".." is the dictionary parent. With records
      // named Item, field Name and typed text ab, this selects roughly
      // ../Item[contains(./Name,ab-quoted)], a substring match rather than equality.
      string filter = String.Format("../{0}[contains(./{1},{2})]", records.Name, filterOverRecord, XPathStringBuilder.QuoteXPathAttributeString(this.filterTextBox.Text));
          if (nav != null) {
            XPathExpression expr = nav.Compile( filter );
            XPathNodeIterator iter = nav.Select( expr );
            while (iter.MoveNext()) {
              records = iter.Current.UnderlyingObject as XmlNodeCM;
              if (records != null && !XmlWithSchemaDocument.GetXmlAttribute(records, "Lanlara:Omit", false)) {
                dictionaryNodes.Add(records);
                listView.Items.Add(XmlWithSchemaDocument.GetNodeUIName(records, document.GetSchemaElement(records), false, null));
                // The row just added is the last one, so its index stays aligned with the
                // dictionaryNodes entry added above.
                listView.Items[listView.Items.Count - 1].Checked = checkedAnchors.Contains(XmlWithSchemaDocument.GetRecordAnchor(records, true));
              }
            }
          }
    }
    /// <summary>
    /// Rebuilds the list for the chosen combo value. The filterFieldNodeSchema set during Load
    /// decides between matching by enumeration value and matching by referenced record.
    /// </summary>
    protected virtual void filterComboBox_SelectedIndexChanged(object sender, EventArgs e) {
      dictionaryNodes.Clear();
      listView.Items.Clear();
      // подготовка о чекнутых
      List<CAnchor> checkedAnchors = new List<CAnchor>();
      foreach (XmlNodeCM child in collection.ChildNodes) {
        CAnchor referencedAnchor = XmlWithSchemaDocument.GetRecordAnchorRef(child, true);
        if (!referencedAnchor.IsEmpty())
          checkedAnchors.Add(referencedAnchor);
      }
      string filterOverRecord = XmlWithSchemaDocument.GetSchemaAttribute(referenceSchema, "Lanlara:AnchorFilter", null).Trim(new char[]{'{', '}'});
      XmlNodeCM records = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(collection, anchorRef) : document.GetNode(anchorRef);
      XPathNavigator nav = records.CreateNavigator();
      //фильтруем по значению егнума
      if (XmlWithSchemaDocument.IsEnum( filterFieldNodeSchema)) {
        // Enumeration values use exact equality. For example, field Kind with value A selects
        // records like ../Item[Kind=quoted A].
        string filter = string.Format("../{0}[{1}={2}]", records.Name, filterOverRecord, XPathStringBuilder.QuoteXPathAttributeString(filterComboBox.Items[filterComboBox.SelectedIndex].ToString()));
        if (nav != null) {
          XPathExpression expr = nav.Compile(filter);
          XPathNodeIterator iter = nav.Select(expr);
          int i = 0;
          while (iter.MoveNext()) {
            records = iter.Current != null ? iter.Current.UnderlyingObject as XmlNodeCM : null;
            if (records != null && !XmlWithSchemaDocument.GetXmlAttribute(records, "Lanlara:Omit", false)) {
              dictionaryNodes.Add(records);
              CAnchor recordAnchor = XmlWithSchemaDocument.GetRecordAnchor(records, true);
              listView.Items.Add(XmlWithSchemaDocument.GetNodeUIName(records, document.GetSchemaElement(records), false, null));
              if (!recordAnchor.IsEmpty())
                listView.Items[i].Checked = checkedAnchors.Contains(recordAnchor);
              ++i;
            }
          }
        }
      }
      else {//фильтруем по внешней записи по ключу этой записи
        // The record behind the selected entry is read from the item's Tag. Its anchor is what the
        // matching field nodes must reference.
        XmlNodeCM refRecord = ((DictionaryItem)filterComboBox.Items[filterComboBox.SelectedIndex].Tag).Node;
        CAnchor refAnchor = XmlWithSchemaDocument.GetRecordAnchor(refRecord, true);
        // This selects field nodes, not records. They are fields named by the filter whose
        // short-named AnchorRef attribute equals the chosen record's anchor, and the anchor is
        // inserted between single quotes.
        string filter = string.Format("../{0}/{1}[@{2}='{3}']", records.Name, filterOverRecord, SchemeAttributes.GetShortName("Lanlara:AnchorRef"), refAnchor);
        if (nav != null) {
          XPathExpression expr = nav.Compile(filter);
          XPathNodeIterator iter = nav.Select(expr);
          int i = 0;
          while (iter.MoveNext()) {
            records = iter.Current != null ? iter.Current.UnderlyingObject as XmlNodeCM : null;
            if (records != null && !XmlWithSchemaDocument.GetXmlAttribute(records, "Lanlara:Omit", false)) {
              // The list row and dictionaryNodes entry are the record that contains the matched
              // field, so OK still returns dictionary records.
              dictionaryNodes.Add(records.ParentNode);
              CAnchor recordAnchor = XmlWithSchemaDocument.GetRecordAnchor(records.ParentNode, true);
              listView.Items.Add(XmlWithSchemaDocument.GetNodeUIName(records.ParentNode, document.GetSchemaElement(records.ParentNode), false, null));
              // The checked state is looked up by the anchor of the parent record whose row this is.
              if (!recordAnchor.IsEmpty())
                listView.Items[i].Checked = checkedAnchors.Contains(recordAnchor);
              ++i;
            }
          }
        }
      }
    }
    /// <summary>
    /// Returns the ticked nodes in the same way as OK, loading partial ones and caching them back
    /// into dictionaryNodes. It does not change the collection.
    /// </summary>
    public List<XmlNodeCM> CheckedNodes {
      get {
        List<XmlNodeCM> checkedNodes = new List<XmlNodeCM>();
        for (int i = 0; i < this.listView.Items.Count; ++i) {
          if (this.listView.Items[i].Checked) {
            if (XmlWithSchemaDocument.IsPartialNode(dictionaryNodes[i])) {
              XmlNodeCM node = dictionaryNodes[i];
              document.LoadNodeAndReferenced(dictionaryNodes[i].ParentNode, ref node);
              dictionaryNodes[i] = node;
            }
            checkedNodes.Add(dictionaryNodes[i]);
          }
        }
        return checkedNodes;
      }
    }

    /// <summary>
    /// Creates the form without controls or data. The public constructor is the one that builds a
    /// working dialog.
    /// </summary>
    protected DictionaryRefs() {
    }

    protected Nevron.UI.WinForm.Controls.NButton buttonOK;
    protected Nevron.UI.WinForm.Controls.NButton buttonCancel;
    protected Label maxMin;
    protected Nevron.UI.WinForm.Controls.NButton checkAll;
    protected Nevron.UI.WinForm.Controls.NButton uncheckAll;
    protected System.Windows.Forms.ToolTip toolTip;
    protected Nevron.UI.WinForm.Controls.NListBox listView;
    protected Nevron.UI.WinForm.Controls.NGroupBox filterGroupBox;
    private Nevron.UI.WinForm.Controls.NTextBox filterTextBox;
    private Nevron.UI.WinForm.Controls.NButton applyButton;
    private Nevron.UI.WinForm.Controls.NComboBox filterComboBox;
    private System.ComponentModel.IContainer components;
    /// <summary>
    /// Parallel to the list rows: entry i is the node shown in row i. Every fill clears or appends
    /// to both together, and OK and CheckedNodes index it by row.
    /// </summary>
    protected readonly List<XmlNodeCM> dictionaryNodes = new List<XmlNodeCM>();
    private Nevron.UI.WinForm.Controls.NDecorator NDecorator1;

    private readonly XmlWithSchemaDocument document;
    /// <summary>
    /// The reference collection being edited. Its children provide the already-referenced anchors,
    /// and it is the context for relative paths.
    /// </summary>
    protected XmlNodeCM collection;
    /// <summary>
    /// Set by DictionaryRefs_Load for braced AnchorFilter attributes.
    /// filterComboBox_SelectedIndexChanged reads the schema to choose its matching mode.
    /// </summary>
    private XmlNodeCM filterFieldNode;
    private XmlSchemaElement filterFieldNodeSchema;
    /// <summary>
    /// Path to the dictionary records. If it contains "..", it is resolved from the collection;
    /// otherwise it is resolved from the document.
    /// </summary>
    protected string anchorRef;
    /// <summary>
    /// Schema of one collection entry. It holds the MinOccurs/MaxOccurs shown to the user and the
    /// Lanlara:AnchorFilter or Lanlara:AnchorXPath attributes.
    /// </summary>
    protected XmlSchemaElement referenceSchema;
  }
}
