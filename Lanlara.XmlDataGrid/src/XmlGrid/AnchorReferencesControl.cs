/*
 * Shows a drop-down picker listing the records a schema-bound XML node may reference, lets the
 * user narrow the list by typing, and reports the choice back as display text or as an anchor.
 * SetNode records the node's document, schema element, enumeration restriction and current value.
 * Initialize then chooses between two sources: the in-memory restriction merged with a
 * database-loaded copy of the dictionary, or pages read from the database through the
 * NodePageNavigator. Fill and FillHelper build the entity list and the rows, and the enableEvents
 * flag is cleared around every programmatic change so the handlers react only to the user. The
 * Text getter reads the selected or checked rows, makes sure the referenced records are loaded
 * into the document, and returns names or anchors.
 */
namespace Lanlara.XmlGrid {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    using Nevron.UI.WinForm.Controls;

    using Lanlara.Xml;
    using Lanlara.Xml.UI;
    using Lanlara.DB;
    using System.Xml.Schema;
    using System.Xml;
    using System.Windows.Forms.Design;

    public class AnchorReferencesControl : UserControl {
        /// <summary>
        /// Page size for database paging and the cap on a filtered id list. Example: 450 records
        /// give MaxPage = 450/200 + 1 - 1 = 2, so pages 0 to 2.
        /// </summary>
        private const int numberOfRecordsForCache = 200;
        /// <summary>
        /// Compared with the list's NotifyCode in referencesListBox_ItemNotify; this code or
        /// ItemKeyDownNotifyCode triggers the selection handling.
        /// </summary>
        private const int ItemClickNotifyCode = 11;
        private const int ItemKeyDownNotifyCode = 14;
        private IContainer components;
        protected NTreeListColumn identityColumn;
        protected NTextBox filterTextBox;
        protected NodePageNavigator nodePageNavigator;
        protected NTreeListWithoutBug referencesListBox;
        protected XmlWithSchemaDocument xmlDoc = null;
        protected XmlSchemaElement nodeSchema = null;
        /// <summary>
        /// Set only when the enumeration restriction is a DictionaryReferences; while null,
        /// MakeFiltering leaves the list untouched and the non-paged fill adds nothing.
        /// </summary>
        internal XmlNodeSchemaBinded.DictionaryReferences dictRestriction = null;
        /// <summary>
        /// Null makes Fill skip filling entirely, so the list stays as it was.
        /// </summary>
        protected object enumRestriction = null;
        /// <summary>
        /// Display text of the current value, returned by Text when no name could be resolved and
        /// no empty entry is offered.
        /// </summary>
        protected string oldValueAsString = null;

        /// <summary>
        /// Cleared around every programmatic change of list or filter text so the TextChanged and
        /// ItemNotify handlers do not react to the control's own updates.
        /// </summary>
        private bool enableEvents = false;

        /// <summary>
        /// One list row: Text fills the first column and additionalValues fill the following
        /// columns by position; anchor identifies the chosen record, and the Text getter looks up
        /// anchorParent instead when it is set.
        /// </summary>
        private class ReferenceInfo {
            public string Text;
            public CAnchor anchor;
            public CAnchor anchorParent; // первый найденный родитель данного элемента (нужен для определения принадлежности к данному словарю)
            public readonly List<string> additionalValues = new List<string>();
        }
        /// <summary>
        /// Full unfiltered list for the current page or source; MakeFiltering rebuilds the visible
        /// rows from it without reloading.
        /// </summary>
        private readonly List<ReferenceInfo> entities = new List<ReferenceInfo>();

        /// <summary>
        /// Record children named in EditorParams, in order; position k here is list column k+1 and
        /// navigator FilterBy value k+1.
        /// </summary>
        private readonly List<XmlSchemaElement> additionalColumns = new List<XmlSchemaElement>();

        /// <summary>
        /// Set only in Initialize's database branch; it switches FillHelper to LoadRecords and the
        /// Text getter to its paging branch.
        /// </summary>
        private bool usePaging;
        private string dictionaryName;
        /// <summary>
        /// Null means plain paging; otherwise it holds the ids from the last applied filter, capped
        /// at numberOfRecordsForCache.
        /// </summary>
        private List<CAnchor> filterNodePage;
        private bool addEmptyElement;
        private XmlSchemaElement dictionaryRecordSchema;
        /// <summary>
        /// Schema path of the referenced record, taken from SetNode's argument or else from the
        /// AnchorRef schema attribute.
        /// </summary>
        private string anchorRef;
        /// <summary>
        /// Schema element whose name is queried in the database; Initialize may replace it with the
        /// dictionary schema when records are not stored as XML.
        /// </summary>
        private XmlSchemaElement savingDictionarySchema;

        /// <summary>
        /// Releases the designer components, then the base control.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Код, автоматически созданный конструктором Windows Форм

        /// <summary>
        /// Lays out the filter box on top, the list below it and the page navigator at the bottom,
        /// and wires their events to this control's handlers.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AnchorReferencesControl));
            this.referencesListBox = new Lanlara.Xml.UI.NTreeListWithoutBug();
            this.filterTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
            this.nodePageNavigator = new Lanlara.Xml.NodePageNavigator();
            this.SuspendLayout();
            // 
            // referencesListBox
            // 
            this.referencesListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.referencesListBox.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(245)))));
            this.referencesListBox.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.referencesListBox.Location = new System.Drawing.Point(0, 19);
            this.referencesListBox.Margin = new System.Windows.Forms.Padding(0);
            this.referencesListBox.Name = "referencesListBox";
            this.referencesListBox.ShowRowHeader = false;
            this.referencesListBox.Size = new System.Drawing.Size(334, 197);
            this.referencesListBox.TabIndex = 1;
            this.referencesListBox.TrackHotState = true;
            // 
            // 
            // 
            this.referencesListBox.InactiveSelectedState.FillInfo.Gradient1 = this.referencesListBox.SelectedState.FillInfo.Gradient1;
            this.referencesListBox.InactiveSelectedState.FillInfo.Gradient2 = this.referencesListBox.SelectedState.FillInfo.Gradient2;
            this.referencesListBox.ItemNotify += new Nevron.UI.WinForm.Controls.NLightUIItemNotifyEventHandler(this.referencesListBox_ItemNotify);
            // 
            // filterTextBox
            // 
            this.filterTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.filterTextBox.Location = new System.Drawing.Point(0, 3);
            this.filterTextBox.Margin = new System.Windows.Forms.Padding(0);
            this.filterTextBox.Name = "filterTextBox";
            this.filterTextBox.Size = new System.Drawing.Size(334, 18);
            this.filterTextBox.TabIndex = 0;
            this.filterTextBox.TextChanged += new System.EventHandler(this.filterTextBox_TextChanged);
            this.filterTextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.filterTextBox_KeyPress);
            // 
            // nodePageNavigator
            // 
            this.nodePageNavigator.AllowFind = true;
            this.nodePageNavigator.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.nodePageNavigator.CurrentPage = 0;
            this.nodePageNavigator.FilterValue = "";
            this.nodePageNavigator.History = ((UniqueList<string>)(resources.GetObject("nodePageNavigator.History")));
            this.nodePageNavigator.IsUseHistory = false;
            this.nodePageNavigator.Location = new System.Drawing.Point(0, 219);
            this.nodePageNavigator.MaxPage = 0;
            this.nodePageNavigator.Name = "nodePageNavigator";
            this.nodePageNavigator.PromptAddition = null;
            this.nodePageNavigator.Size = new System.Drawing.Size(334, 52);
            this.nodePageNavigator.TabIndex = 2;
            // 
            // AnchorReferencesControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.nodePageNavigator);
            this.Controls.Add(this.referencesListBox);
            this.Controls.Add(this.filterTextBox);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "AnchorReferencesControl";
            this.Size = new System.Drawing.Size(334, 271);
            this.Load += new System.EventHandler(this.AnchorReferencesControl_Load);
            this.ResumeLayout(false);

        }

        #endregion


        /// <summary>
        /// Defaults to closing after a pick, returning display text and single radio-style
        /// selection; SetNode must be called before the list has content.
        /// </summary>
        public AnchorReferencesControl() {
            InitializeComponent();
            CloseAfterSelect = true;
            ReturnTextAsAnchor = false;
            ShowCheckboxes = false;
        }

        /// <summary>
        /// Same defaults as the parameterless constructor, then binds to the given node at once.
        /// </summary>
        public AnchorReferencesControl(XmlNodeSchemaBinded xmlXsdGridNode) {
            InitializeComponent();
            CloseAfterSelect = true;
            ReturnTextAsAnchor = false;
            ShowCheckboxes = false;
            SetNode(xmlXsdGridNode);
        }
        /// <summary>
        /// Anchor of the record currently referenced; FillHelper preselects its row and Text
        /// returns it as a fallback in anchor mode.
        /// </summary>
        protected CAnchor oldValueAnchor;
        /// <summary>
        /// True when the record lives in a dictionary other than its parent's; rows are then built
        /// per subrecord and filters run in memory.
        /// </summary>
        private bool isSubdictionary;
        private bool isNormalDictionary;
        /// <summary>
        /// The edited node; LoadFromDatabase copies its root record into the database copy so
        /// unsaved edits are listed.
        /// </summary>
        private XmlNodeCM currNode;

        /// <summary>
        /// Captures everything Initialize needs from the node. An empty ancRef keeps any anchorRef
        /// set earlier, and Initialize reads the schema attribute only while anchorRef is still
        /// empty.
        /// </summary>
        public void SetNode(XmlNodeSchemaBinded xmlXsdGridNode, string ancRef = null) {
            this.xmlDoc = xmlXsdGridNode.Document;
            this.nodeSchema = xmlXsdGridNode.XmlSchemaElement;
            this.enumRestriction = xmlXsdGridNode.GetRestriction(XmlNodeSchemaBindedRestrictionsType.Enumeration);
            this.dictRestriction = this.enumRestriction as XmlNodeSchemaBinded.DictionaryReferences;
            oldValueAsString = xmlXsdGridNode.Value as string;
            oldValueAnchor = XmlWithSchemaDocument.GetRecordAnchorRef(xmlXsdGridNode.XmlNode, true);
            currNode = xmlXsdGridNode.XmlNode;
            if (!string.IsNullOrEmpty(ancRef)) anchorRef = ancRef;
            Initialize(false);
        }
        
        /// <summary>
        /// Resolves the record, saving and parent dictionary schemas from anchorRef, parses extra
        /// columns, builds columns, picks the data source and fills. CreateColumns must run before
        /// Fill because AddToListBoxHelper indexes columns by position.
        /// </summary>
        protected void Initialize(bool addEmpty = false) {
            this.filterTextBox.Width = Width;
            this.referencesListBox.Width = Width;
            addEmptyElement = addEmpty;
            if (string.IsNullOrEmpty(anchorRef)) //если не сработал AnchorXPath
                anchorRef = xmlDoc.GetSchemaAttributeInternal(nodeSchema, "Lanlara:AnchorRef");
            dictionaryRecordSchema = XmlWithSchemaDocument.GetSchemaChild(xmlDoc.SchemaRoot, anchorRef); // запись в словаре
            savingDictionarySchema = XmlWithSchemaDocument.GetSavingDictionaryForNode(dictionaryRecordSchema) // если запись в словаре
                                     ?? XmlWithSchemaDocument.GetSavingDictionaryForNode(xmlDoc.SchemaRoot, anchorRef); // или cам словарь (в этом случае dictionaryRecordSchema == savingDictionarySchema, если храним в БД, иначе - разные объекты)
            var dictionarySchema = XmlWithSchemaDocument.GetSchemaParent(dictionaryRecordSchema);
            isNormalDictionary = XmlWithSchemaDocument.IsNormalDictionary(dictionarySchema);
            var identitySchema = XmlWithSchemaDocument.GetIdentitySchema(dictionaryRecordSchema); // идентификатор в словаре
            //определяем доп. колонки
            additionalColumns.Clear();
            // Example: "x|columns^Code^Name" splits on '|' into "x" and "columns^Code^Name"; the
            // first option starting with "columns" in any case splits on '^', index 0 is skipped,
            // and Code and Name are kept only if the record schema has such children.
            var prms = XmlWithSchemaDocument.GetSchemaAttribute(nodeSchema, "Lanlara:EditorParams", (string)null);
            if (!string.IsNullOrEmpty(prms)) {
                var opts = prms.Split('|');
                string[] columnsArray = null;
                foreach (var p in opts) {
                    if (p.StartsWith("columns", StringComparison.OrdinalIgnoreCase)) {
                        columnsArray = p.Split('^');
                        break;
                    }
                }

                if (columnsArray != null)
                    for (int i = 1; i < columnsArray.Length; i++) {
                            var colname = columnsArray[i];
                            var colSchema = XmlWithSchemaDocument.GetSchemaChildByName(dictionaryRecordSchema, colname);
                            if (colSchema != null)
                                additionalColumns.Add(colSchema);
                    }
            }

            // The identity caption becomes the navigator's prompt text.
            if (identitySchema != null)
                this.nodePageNavigator.PromptAddition = XmlWithSchemaDocument.GetCaption(identitySchema, false);

            CreateColumns();
            //определяем куда лазить за данными
            if (!string.IsNullOrEmpty(anchorRef) && savingDictionarySchema != null)
                dictionaryName = savingDictionarySchema.Name;
            // Subdictionary when the record has a parent dictionary whose name differs from the
            // saving dictionary and the record schema is a subdictionary node.
            isSubdictionary = dictionarySchema != null && dictionaryName != dictionarySchema.Name && XmlWithSchemaDocument.IsSubDictionaryNode(null, dictionaryRecordSchema);

            // The list comes from the document itself when an XPath or filter restricts it, when
            // the record has no parent dictionary, when there is no database or it is MS Access,
            // or for a subdictionary that is not a normal dictionary. Otherwise the list is paged
            // from the database.
            bool loadFromXml = !string.IsNullOrEmpty(xmlDoc.GetSchemaAttributeInternal(nodeSchema, "Lanlara:AnchorXPath"))
                               || !string.IsNullOrEmpty(xmlDoc.GetSchemaAttributeInternal(nodeSchema, "Lanlara:AnchorFilter"))
                               || dictionarySchema == null
                               || xmlDoc.DBConnection == null || xmlDoc.DBConnection.IsMSAccess
                               || (isSubdictionary && !isNormalDictionary);

            if (loadFromXml) {
                //загружаем список из самого документа 
                //без окна поиска и пейджинга, оно не имеет смысла
                if (Controls.Contains(nodePageNavigator)) {
                    // Removing the navigator gives its height, less 10, to the list; the Contains
                    // check keeps a repeated Initialize from growing the list again.
                    Controls.Remove(nodePageNavigator);
                    this.referencesListBox.Height += nodePageNavigator.Height - 10;
                }
            } else {
                // When records are not stored as XML, pages are read from the dictionary itself
                // rather than from each record.
                if (!xmlDoc.DBConnection.IsStoreAsXml) {
                    savingDictionarySchema = dictionarySchema; // грузим из словаря а не из каждой записи словаря
                }
                if (!string.IsNullOrEmpty(anchorRef) && savingDictionarySchema != null)
                    dictionaryName = savingDictionarySchema.Name;
                // Recomputed because savingDictionarySchema and dictionaryName may have changed
                // just above; dictionarySchema cannot be null in this branch.
                isSubdictionary = dictionaryName != dictionarySchema.Name && XmlWithSchemaDocument.IsSubDictionaryNode(null, dictionaryRecordSchema);
                var numberOfRecords = xmlDoc.DBConnection.GetNumberOfRecords(dictionaryName);
                this.usePaging = true;
                this.nodePageNavigator.OnPageValueChanged += this.nodePageNavigator_OnPageValueChanged;
                this.nodePageNavigator.OnApplyFilterButtonClicked += this.nodePageNavigator_OnApplyFilterButtonClicked;
                // Ceiling division minus one gives the last page index. Example: 400 records give
                // 2 + 0 - 1 = 1, and 0 records give -1.
                this.nodePageNavigator.MaxPage = numberOfRecords / numberOfRecordsForCache + (numberOfRecords % numberOfRecordsForCache > 0 ? 1 : 0) - 1;
            }
            Fill();
        }



        /// <summary>
        /// Fills only when an enumeration restriction exists, and always restores event handling
        /// afterwards.
        /// </summary>
        protected void Fill() {
            //если enumRestriction == null, значит мы не хотим отображать список
            //При выборе данного значения список исчезнет
            try {
                enableEvents = false;
                if (this.enumRestriction != null) { // очень часто бывает null
                    FillHelper(this.enumRestriction);
                }
            }
            finally {
                enableEvents = true;
            }
        }
        /// <summary>
        /// Without paging, rows come from the given restriction and then from a database-loaded
        /// copy of the dictionary, skipping anchors already listed; with paging, LoadRecords reads
        /// the current page. The rows are then rebuilt and the current value preselected.
        /// </summary>
        protected void FillHelper(object dictRest) {
            try {
                enableEvents = false;
                if (!usePaging) {
                    this.dictRestriction = dictRest as XmlNodeSchemaBinded.DictionaryReferences;
                    if (this.dictRestriction != null) {
                        entities.Clear();
                        // Anchors already listed, so the database copy does not repeat records
                        // taken from the restriction or the empty entry.
                        var added = new HashSet<CAnchor>();
                        if (addEmptyElement) {
                            ReferenceInfo empty = new ReferenceInfo() { Text = "", anchor = CAnchor.Empty() };
                            entities.Add(empty);
                            added.Add(empty.anchor);
                        }
                        // Entities and Values are parallel arrays; a null value gets an empty
                        // anchor and empty extra columns.
                        for (int i = 0; i < this.dictRestriction.Entities().Length; i++) {
                            ReferenceInfo ref_info = new ReferenceInfo() { Text = this.dictRestriction.Entities()[i],
                                                                           anchor = this.dictRestriction.Values()[i] != null ? XmlWithSchemaDocument.GetRecordAnchor((XmlNodeCM)this.dictRestriction.Values()[i], true) : CAnchor.Empty() };
                            foreach (var column in additionalColumns) {
                                var recordNode = this.dictRestriction.Values()[i] != null ? (XmlNodeCM)this.dictRestriction.Values()[i] : null;
                                var columnNode = recordNode != null ? XmlWithSchemaDocument.GetChildByName(recordNode, column.Name) : null;
                                ref_info.additionalValues.Add(columnNode != null ? columnNode.InnerText : "");
                            }
                            entities.Add(ref_info);
                            added.Add(ref_info.anchor);
                        }
                        var anchorPath = xmlDoc.GetSchemaAttributeInternal(nodeSchema, "Lanlara:AnchorXPath");
                        // The database copy is merged only when there is no AnchorXPath or it
                        // starts with "//".
                        if (string.IsNullOrEmpty(anchorPath) || anchorPath.StartsWith("//")) { //если путь простой
                            XmlNodeCM tempNode;
                            var xml = LoadFromDatabase(out tempNode);
                            if (xml != null && tempNode != null) {
                                var filter = xmlDoc.GetSchemaAttributeInternal(nodeSchema, "Lanlara:ComboBoxSelection");
                                // Builds a restriction over the loaded copy with the
                                // ComboBoxSelection filter, passing whether the node may be absent
                                // (MinOccurs 0).
                                var loadedReferences = new XmlNodeSchemaBinded.DictionaryReferences(xml, tempNode, anchorRef != null ? xml.GetNode(anchorRef) : null, 
                                    filter, nodeSchema.MinOccurs == 0);
                                for (int i = 0; i < loadedReferences.Entities().Length; i++) {
                                    // For a subdictionary each row remembers the anchor of its
                                    // root dictionary record, which the Text getter uses to load
                                    // the owning record.
                                    CAnchor parentAnchor = isSubdictionary ? XmlWithSchemaDocument.GetRecordAnchor(XmlWithSchemaDocument.GetRootDictionaryRecord((XmlNodeCM)loadedReferences.Values()[i])) : CAnchor.Empty();
                                    ReferenceInfo ref_info = new ReferenceInfo() { Text = loadedReferences.Entities()[i],
                                        anchor = loadedReferences.Values()[i] != null ? XmlWithSchemaDocument.GetRecordAnchor((XmlNodeCM)loadedReferences.Values()[i], true) : CAnchor.Empty(),
                                        anchorParent = parentAnchor, // добавляем его каждый раз, чтобы в Text получать тот пункт, который надо
                                    };
                                    // Skips records already listed from the in-memory restriction.
                                    if (added.Contains(ref_info.anchor)) continue;
                                    foreach (var column in additionalColumns) {
                                        var recordNode = loadedReferences.Values()[i] != null ? (XmlNodeCM)loadedReferences.Values()[i] : null;
                                        var columnNode = recordNode != null ? XmlWithSchemaDocument.GetChildByName(recordNode, column.Name) : null;
                                        ref_info.additionalValues.Add(columnNode != null ? columnNode.InnerText : "");
                                    }
                                    entities.Add(ref_info);
                                }
                            }
                        }
                    }
                } else {
                    LoadRecords();
                }
                // Rows are rebuilt from entities; every row whose anchor equals oldValueAnchor is
                // selected, and the text of the last match goes to the filter box.
                this.referencesListBox.Nodes.Clear();
                string selectedText = null;
                foreach (var info in entities) {
                    var item = AddToListBoxHelper(info);
                    if (info.anchor == this.oldValueAnchor) {
                        selectedText = info.Text??"";
                        item.Selected = true;
                    }
                }
                // Events are off here, so setting the text does not filter the list down to the
                // selected entry.
                this.filterTextBox.Text = selectedText??"";
                this.filterTextBox.Select();
            }
            finally {
                enableEvents = true;
            }
        }

        /// <summary>
        /// Tag keeps the ReferenceInfo so the selection handlers and the Text getter can recover
        /// the anchor. Example: with two extra values they go to Columns[1] and Columns[2].
        /// </summary>
        private NTreeListNode AddToListBoxHelper(ReferenceInfo info) {
            NTreeListNode item = new NTreeListNode() { Tag = info };
            NTreeListNodeStringSubItem subitem = new NTreeListNodeStringSubItem() { Text = info.Text ?? "", Column = this.referencesListBox.Columns[0] };
            item.SubItems.Add(subitem);
            int column_index = 1;
            foreach (var text in info.additionalValues) {
                // Columns are matched by position; a missing field is padded with an empty value.
                subitem = new NTreeListNodeStringSubItem() { Text = text, Column = this.referencesListBox.Columns[column_index++] };
                item.SubItems.Add(subitem);
            }
            this.referencesListBox.Nodes.Add(item);
            return item;
        }
        /// <summary>
        /// Column 0 shows the identity caption and each extra column gets its caption; while the
        /// navigator is visible, the same captions are added to its filter choices in the same
        /// order.
        /// </summary>
        private void CreateColumns() {
            this.referencesListBox.Columns.Clear();
            nodePageNavigator.ClearFilterBy();
            //задаем одну колонку для identity
            this.identityColumn = new NTreeListColumn { Name = "identityColumn" };
            this.identityColumn.Header.Name = null;
            var identitySchema = XmlWithSchemaDocument.GetIdentitySchema(dictionaryRecordSchema);
            this.identityColumn.Header.Text = XmlWithSchemaDocument.GetCaption(identitySchema, false);
            this.referencesListBox.Columns.Add(this.identityColumn);
            foreach (var column in additionalColumns) {
                var realColumn = XmlWithSchemaDocument.GetSchemaChildByName(dictionaryRecordSchema, column.Name);
                if (realColumn != null) {
                    // дополнительные колонки
                    var item = new NTreeListColumn { Name = column.Name };
                    item.Header.Name = null;
                    item.Header.Text = XmlWithSchemaDocument.GetCaption(realColumn, false);
                    this.referencesListBox.Columns.Add(item);
                    if (this.nodePageNavigator.Visible) {
                        this.nodePageNavigator.AddToFilterBy(XmlWithSchemaDocument.GetCaption(realColumn, false));
                    }
                }
            }
        }
        /// <summary>
        /// Builds a separate document on the same schema, security and connection, and loads the
        /// saving dictionary into it. Records the live document marks as removed are dropped, and
        /// the edited record's root is copied in so unsaved changes show. tempNode is the copy's
        /// counterpart of currNode, or null when there is no currNode or the path is not found.
        /// </summary>
        private XmlWithSchemaDocument LoadFromDatabase(out XmlNodeCM tempNode) {
            tempNode = null;
            var xml = new XmlWithSchemaDocument(xmlDoc.Schema, true, false, 
                xmlDoc.ConfigManagerSecurityInstance, xmlDoc.DBConnection);
            var savingDictionary = XmlWithSchemaDocument.GetDictionary(xml.Xml, savingDictionarySchema.Name);
            xml.LoadDictionary(savingDictionary);
            foreach (var anchor in xmlDoc.RemovedAnchors) {
                var node = xml.GetDictionaryRecord(anchor);
                if (node != null)
                    xml.RemoveNode(node);
            }
            xml.Create(xml.Xml, xmlDoc.Schema);
            if (currNode != null) {
                var rootRecord = XmlWithSchemaDocument.GetRootDictionaryRecord(currNode);
                var node = XmlWithSchemaDocument.GetDictionaryForNode(rootRecord);
                // добавление в словарь
                if (node != null) {
                    var dict = XmlWithSchemaDocument.GetDictionary(xml.Xml, node.Name);
                    var importNode = XmlWithSchemaDocument.InterdocCopy(xml.Xml, rootRecord);
                    var schema = xml.GetSchemaElement(importNode);
                    //проверка, является ли данный элемент подсловарем
                    if (XmlWithSchemaDocument.IsSubDictionary(schema)) {
                        var dictNode = XmlWithSchemaDocument.GetChildByName(dict, importNode.Name);
                        xml.InsertChildNode(dict, importNode, dictNode, false);
                        xml.RemoveNode(dictNode);
                    }
                    else {
                        xml.AddChildNode(dict, importNode);
                    }
                }
                //находим найденную ноду в новом документе - той что мы загрузили тут из базы
                var path = xmlDoc.GetFullNodePath(currNode, nodeSchema, true);
                var lastIndex = path.LastIndexOf(currNode.Name, StringComparison.Ordinal);
                if (lastIndex >= 0 && lastIndex < path.Length - currNode.Name.Length) {
                    path = path.Remove(lastIndex + currNode.Name.Length);
                }
                tempNode = xml.GetNodeByPath(xml.Xml, path);
            }
            return xml;
        }
        /// <summary>
        /// Rebuilds entities for the current page; an empty dictionaryName leaves them as they
        /// were. An optional single node (MinOccurs 0, MaxOccurs 1) gets an extra "EmptyNode" entry
        /// besides any addEmptyElement entry.
        /// </summary>
        private void LoadRecords() {
            if (!string.IsNullOrEmpty(dictionaryName)) {
                entities.Clear();
                if (addEmptyElement) {
                    ReferenceInfo empty = new ReferenceInfo() { Text = "", anchor = CAnchor.Empty() };
                    entities.Add(empty);
                }
                if (nodeSchema.MinOccurs == 0 && nodeSchema.MaxOccurs == 1) {
                    ReferenceInfo empty = new ReferenceInfo() { Text = Messages.Get("EmptyNode"), anchor = CAnchor.Empty() };
                    entities.Add(empty);
                }
                entities.AddRange(FillEntities(LoadCachedRecords(nodePageNavigator.CurrentPage)));
            }
        }
        /// <summary>
        /// Without a filter, reads one page of record info, and on page 0 prepends unsaved records
        /// of this dictionary. With a filter, reads the filtered ids. Each id is then wrapped in a
        /// ConfigDBRecord, and extra column values are loaded in one call when columns are
        /// configured.
        /// </summary>
        private List<ConfigDBRecord> LoadCachedRecords(int pageNumber) {
            List<ConfigDBRecordBase> idList;
            if (filterNodePage == null) {
                // Фильтр не указан - грузим первые из словаря 
                idList = xmlDoc.DBConnection.GetDictionaryRecordsInfo(dictionaryName, pageNumber, numberOfRecordsForCache, xmlDoc.DictionarySort);
                var idListSet = new HashSet<string>();
                foreach (var x in idList) idListSet.Add(x.identity);
                if (pageNumber == 0) { // на первой странице
                    var changedAnchors = xmlDoc.ChangedAnchors;
                    xmlDoc.RemoveNonDictionaryAnchors(changedAnchors); //оставляем новые записи и только дял этого словаря
                    foreach (var changedAnchor in changedAnchors) {
                        var changedNode = xmlDoc.GetDictionaryRecord(changedAnchor);
                        var changedRecord = xmlDoc.GetDictionaryRecordForNode(changedNode);
                        var changedDictionary = XmlWithSchemaDocument.GetDictionaryForNode(changedRecord);
                        if (changedDictionary != null && changedDictionary.Name == dictionaryName) {
                            /// Должно быть только одно
                            var idNode = xmlDoc.GetIdentityNode(changedRecord, xmlDoc.GetSchemaElement(changedRecord));
                            // A changed record is prepended only if its identity is not already on
                            // the page and CheckRecordId returns false for its anchor; Insert(0)
                            // leaves later changes first.
                            if (idNode != null && !idListSet.Contains(idNode.InnerText) && !xmlDoc.DBConnection.CheckRecordId(dictionaryName, changedAnchor))
                                idList.Insert(0, new ConfigDBRecordBase { identity = idNode.InnerText, Id = XmlWithSchemaDocument.GetRecordAnchor(changedRecord), dictionary = dictionaryName });
                        }
                    }
                }
            }
            else {
                // Фильтр указан
                idList = xmlDoc.DBConnection.GetDictionaryRecordsInfo(dictionaryName, filterNodePage);
            }
            List<ConfigDBRecord> resList = new List<ConfigDBRecord>(idList.Count);
            foreach (ConfigDBRecordBase id in idList) {
                var r = new ConfigDBRecord(id);
                if (additionalColumns.Count > 0) {
                    XmlWithSchemaDocument.FillAdditionalColumns(savingDictionarySchema, r);
                }
                resList.Add(r);
            }
            if (additionalColumns.Count > 0) {
                xmlDoc.DBConnection.LoadAdditionalColumns(dictionaryName, resList);
            }

            return resList;
        }

        /// <summary>
        /// Turns database records into rows. Subdictionary records are loaded one by one and
        /// expanded into subrecords, and other records are used directly with their identity and
        /// extra values. Removed anchors are left out.
        /// </summary>
        private List<ReferenceInfo> FillEntities(List<ConfigDBRecord> cachedRecords) {
            var res = new List<ReferenceInfo>(cachedRecords.Count);
            var storeAsXml = xmlDoc.DBConnection.IsStoreAsXml;
            var columns = XmlWithSchemaDocument.GetRecordColumns(savingDictionarySchema);
            //туту сыылки все на удаленных элементов, их нельзя выбирать
            var removedAnchors = new HashSet<CAnchor>(xmlDoc.RemovedAnchors);

            // Shortens anchorRef to a path relative to the record. Example: anchorRef
            // "Root/Dict/Rec/Sub/Item" with record path "Root/Dict/Rec" gives "Sub/Item"; if the
            // record path is not found, the path stays "".
            var dictionaryRecordPath = XmlWithSchemaDocument.GetFullNodePath(savingDictionarySchema);
            var iStart = anchorRef.IndexOf(dictionaryRecordPath, StringComparison.InvariantCultureIgnoreCase);
            var anchorPath = "";
            if (iStart != -1) {
                // если запись в подсловарь - ссылку !!! сокращаем
                anchorPath = anchorRef.Substring(iStart + dictionaryRecordPath.Length).Trim('\\','/');
            }
            var anchorSchema = XmlWithSchemaDocument.GetSchemaChild(xmlDoc.SchemaRoot, anchorRef);
            var subdictionaryPath = xmlDoc.GetSchemaAttributeInternal(nodeSchema, "Lanlara:AnchorXPath");
            // When AnchorXPath is set, captions include the parent, joined by " :: ".
            bool captionWithParent = !string.IsNullOrEmpty(subdictionaryPath);
            foreach (ConfigDBRecord id in cachedRecords) {
                // One database load per record on the page; a normal dictionary contributes every
                // node at anchorPath, otherwise only the record itself when its name matches the
                // anchor schema.
                if (isSubdictionary) {
                    // грузим подсловарь т.е. иногда идет кагдый раз
                    var item = xmlDoc.DBConnection.LoadNode(savingDictionarySchema.Name, id.Id, storeAsXml ? null : columns[savingDictionarySchema]);
                    var node = XmlWithSchemaDocument.LoadXml(item, dictionaryRecordSchema, xmlDoc.DBConnection, xmlDoc.Xml);
                    var nodeIds = new List<XmlNodeCM>();
                    if (isNormalDictionary) {
                        nodeIds = XmlWithSchemaDocument.GetNodes(node, anchorPath);
                    }
                    else if (node.Name == anchorSchema.Name) {
                        nodeIds = new List<XmlNodeCM> { node };
                    }
                    foreach (XmlNodeCM nodeId in nodeIds) {
                        var anchor = XmlWithSchemaDocument.GetRecordAnchor(nodeId);
                        // Skipped when either the subrecord or its owning record is marked
                        // removed.
                        if (removedAnchors.Contains(anchor) || removedAnchors.Contains(id.Id)) continue;
                        var r = new ReferenceInfo {
                            Text = captionWithParent ? XmlWithSchemaDocument.GetNodeUINameWithParent(nodeId, anchorSchema, " :: ") : XmlWithSchemaDocument.GetNodeUIName(nodeId, anchorSchema, false), 
                            anchor = anchor,
                            anchorParent = id.Id, // добавляем его каждый раз, чтобы в Text получать тот пункт, который надо
                        };

                        foreach (var column in additionalColumns) {
                            var colNode = XmlWithSchemaDocument.GetChildByName(nodeId, column.Name);
                            r.additionalValues.Add(colNode != null ? colNode.InnerText : "");
                        }
                        res.Add(r);
                    }
                }
                else if (!removedAnchors.Contains(id.Id)) {
                    var r = new ReferenceInfo { Text = id.identity, anchor = id.Id };
                    foreach (var column in additionalColumns) {
                        string addText;
                        // Enumeration values from the database are shown by their enumeration
                        // names.
                        if (id.additionalColumns.TryGetValue(column.Name, out addText)) {
                            if (XmlWithSchemaDocument.IsEnum(column)) {
                                addText = XmlWithSchemaDocument.GetEnumerationName(addText, column);
                            }
                        }
                        // A column the database did not return is padded with an empty value.
                        r.additionalValues.Add(addText??"");
                    }
                    res.Add(r);
                }
            }
            return res;
        }
        /// <summary>
        /// Inserts a row only in the list; entities is unchanged, so the next Fill or filter drops
        /// it.
        /// </summary>
        protected void InsertItem(int pos, NTreeListNode item) {
            this.referencesListBox.Nodes.Insert(pos, item);
        }
        /// <summary>
        /// Clears the selection and selects the first row whose first column matches,
        /// case-insensitively, exactly or, with onlyEndWith, as a suffix; events stay off so the
        /// filter text set here does not refilter.
        /// </summary>
        protected void SelectItem(string itemText, bool onlyEndWith) {
            try {
                enableEvents = false;
                foreach (var node in this.referencesListBox.SelectedNodes) {
                    node.Selected = false;
                }
                var newItemText = itemText.ToLower();
                foreach (NTreeListNode item in this.referencesListBox.Nodes) {
                    var subitem = item.SubItems[0] as NTreeListNodeStringSubItem;
                    if (subitem != null && ((onlyEndWith && subitem.Text.ToLower().EndsWith(newItemText)) || (!onlyEndWith && subitem.Text.ToLower() == newItemText))) {
                        item.Selected = true;
                        this.filterTextBox.Text = item.Text;
                        break;
                    }
                }
            }
            finally {
                enableEvents = true;
            }
        }
        /// <summary>
        /// Like the text overload, but matches the anchor stored in the row's Tag.
        /// </summary>
        protected void SelectItem(CAnchor anchor) {
            try {
                enableEvents = false;
                foreach (var node in this.referencesListBox.SelectedNodes) {
                    node.Selected = false;
                }
                foreach (NTreeListNode item in this.referencesListBox.Nodes) {
                    var info = item.Tag as ReferenceInfo;
                    if (info != null && info.anchor == anchor) {
                        item.Selected = true;
                        this.filterTextBox.Text = item.Text;
                        break;
                    }
                }
            }
            finally {
                enableEvents = true;
            }
        }

        /// <summary>
        /// When hosted in a property-grid drop-down, Tag holds the editor service that closes it;
        /// otherwise the control just hides.
        /// </summary>
        private void CloseControl() {
            if (this.Tag is IWindowsFormsEditorService) {
                ((IWindowsFormsEditorService)this.Tag).CloseDropDown();
            }
            else {
                this.Hide();
            }
        }

        /// <summary>
        /// Rebuilds rows from entities whose compared text contains the filter, case-insensitively,
        /// selecting exact matches; an empty filter lists all. While the navigator is shown and
        /// FilterBy is k &gt; 0, extra value k-1 is compared. Example: FilterBy 2 with values
        /// ["A1","Bx"] compares "bx".
        /// </summary>
        private void MakeFiltering(string filterValue)
        {
            try {
                enableEvents = false;
                if (this.dictRestriction != null) {
                    this.referencesListBox.Nodes.Clear();
                    var newFilterValue = filterValue.ToLower();
                    foreach (var info in entities) {
                        string entryText;
                        // Entities without extra values, such as the empty entries, match as "".
                        if (this.Controls.Contains(nodePageNavigator) && nodePageNavigator.FilterBy > 0) {
                            entryText = nodePageNavigator.FilterBy <= info.additionalValues.Count ? info.additionalValues[nodePageNavigator.FilterBy - 1].ToLower() : "";
                        }
                        else {
                            entryText = info.Text != null ? info.Text.ToLower() : "";
                        }
                        if (filterValue == "" || entryText.Contains(newFilterValue)) {
                            var item = AddToListBoxHelper(info);
                            if (newFilterValue == entryText) {
                                item.Selected = true;
                            }
                        }
                    }
                }
            }
            finally {
                enableEvents = true;
            }
        }

        /// <summary>
        /// The text value of the editor.
        /// </summary>
        public override string Text {
            get {
                string text = "";
                string textASAnchor = "";
                string filterText = this.filterTextBox.Text.ToLower();
                List<ReferenceInfo> xmlElementsToAppend = new List<ReferenceInfo>();
                // Single-value mode applies when checkboxes are off or nothing is checked;
                // otherwise each checked row is taken.
                if (!this.ShowCheckboxes || this.referencesListBox.Nodes.GetItemsByCheckState(ItemCheckState.Checked, true).Length == 0) {
                    // A selected row gives its anchor in anchor mode, else its first-column text.
                    if (this.referencesListBox.SelectedNodes.Length > 0) {
                        NTreeListNode item = this.referencesListBox.SelectedNodes[0] as NTreeListNode;
                        NTreeListNodeStringSubItem subitem = item != null ? item.SubItems[0] as NTreeListNodeStringSubItem : null;
                        ReferenceInfo info = item != null ? item.Tag as ReferenceInfo : null;
                        textASAnchor = info != null && ReturnTextAsAnchor ? info.anchor.ToString() : subitem != null ? subitem.Text : "";
                        if (xmlElementsToAppend.Count > 1) {
                            textASAnchor += ";";
                        }
                        if (item != null) xmlElementsToAppend.Add(item.Tag as ReferenceInfo);
                    }
                    else {
                        // With no selection, the first row whose text equals the filter text,
                        // case-insensitively, is taken.
                        foreach (NTreeListNode item in this.referencesListBox.Nodes) {
                            var subitem = item.SubItems[0] as NTreeListNodeStringSubItem;
                            if (filterText == subitem.Text.ToLower()) {//если идет сравнение фильтра с элементами, то игнорируем регистр символов
                                xmlElementsToAppend.Add(item.Tag as ReferenceInfo);
                                textASAnchor = xmlElementsToAppend[0] != null && ReturnTextAsAnchor
                                                   ? xmlElementsToAppend[0].anchor.ToString()
                                                   : item.Text;
                                if (xmlElementsToAppend.Count > 1) {
                                    textASAnchor += ";";
                                }
                                break;
                            }
                        }
                    }
                    text = textASAnchor;
                }
                else {
                    // Each checked row adds its anchor or text followed by ";", e.g. "A;B;".
                    foreach (NTreeListNode item in this.referencesListBox.Nodes.GetItemsByCheckState(ItemCheckState.Checked, true)) {
                        var refInfo = item.Tag as ReferenceInfo;
                        xmlElementsToAppend.Add(refInfo);
                        textASAnchor += ReturnTextAsAnchor ? refInfo.anchor.ToString() : item.Text;
                        textASAnchor += ";";
                    }
                }
                // For each chosen entry with a non-empty anchor, makes sure its record is loaded
                // into the document and, in text mode, replaces the listed text with the name the
                // restriction gives the node.
                foreach (ReferenceInfo element in xmlElementsToAppend) {
                    //replace reference to childs by reference to prent node 
                    if (element == null || element.anchor.IsEmpty()) continue;
                    // A subrecord is looked up through its owning record.
                    CAnchor pointToNode = !element.anchorParent.IsEmpty() ? element.anchorParent : element.anchor;
                    XmlNodeCM node = xmlDoc.GetDictionaryRecord(pointToNode); 
                    // Loading is needed when the record is absent from the document or only partly
                    // loaded.
                    if (node == null || XmlWithSchemaDocument.IsPartialNode(node)) {
                        var dictionary = XmlWithSchemaDocument.GetDictionary(xmlDoc.Xml, dictionaryName);
                        if (dictionary != null) {
                            var linked = new Dictionary<XmlNodeCM, UniqueList<CAnchor>> ();
                            var anchors = new List<CAnchor> { pointToNode };
                            var next = node != null ? node.NextSibling : null;
                            var isPartial = XmlWithSchemaDocument.IsPartialNode(node);
                            if (xmlDoc.IsPartialMode) {
                                //если ноды нет - загружаем ее целиком!
                                if (node == null) {
                                    // Dictionaries with subdictionaries are loaded whole; others
                                    // load just the requested anchor.
                                    if (xmlDoc.CheckForSubdictionaries(savingDictionarySchema))
                                        xmlDoc.LoadDictionaryFromDB(dictionary, null, null, null, 0, 0, true, true, xmlDoc.DictionarySort, false);
                                    else
                                        xmlDoc.LoadDictionaryByFilterFromDB(dictionary, anchors, true, false, xmlDoc.IsPartialMode);
                                }
                                var xn = node ?? xmlDoc.GetDictionaryRecord(pointToNode);
                                xmlDoc.LoadNodeAndReferenced(dictionary, ref xn);
                                if (xmlDoc.IsPartialMode && isSubdictionary) {
                                    // выбираем запись, а нашли родителя - ищем его и берем определенную ветку
                                    xn = xmlDoc.GetDictionaryRecord(element.anchor); //ищем родителя выбранного дочернего элемента
                                }
                                if (!ReturnTextAsAnchor)
                                    if (xmlElementsToAppend.Count > 1) {
                                        // GetNodeName's flag is true when the entry has a parent
                                        // different from its own anchor.
                                        text += dictRestriction.GetNodeName(xn, element.anchorParent != element.anchor);
                                        text += ";";
                                    }
                                    else {
                                        text = dictRestriction.GetNodeName(xn, element.anchorParent != element.anchor);
                                    }
                            }
                            else {
                                //тут только добавить в словарь, он и так загружен
                                xmlDoc.LoadRequiredOnlyReferencedNodes(dictionary, anchors, linked, true, null);

                                node = xmlDoc.GetDictionaryRecord(pointToNode);

                                /// Корректируем текст с идентификатором на тот который должен выйти в компонынет
                                /// т.к. запись гарантированно загружена - это корректно
                                if (!ReturnTextAsAnchor)
                                    if (xmlElementsToAppend.Count > 1) {
                                        textASAnchor += dictRestriction.GetNodeName(
                                            node, element.anchorParent != element.anchor);
                                        textASAnchor += ";";
                                    }
                                    else {
                                        textASAnchor = dictRestriction.GetNodeName(
                                            node, element.anchorParent != element.anchor);
                                    }
                            }

                            //если ноду перенесли, то вернем ее на старое место
                            if (next != null) {
                                var toMove = xmlDoc.GetDictionaryRecord(pointToNode);
                                xmlDoc.MoveChildBefore(toMove, next);
                            }

                            // After loading, the restriction is refilled and searched for the
                            // chosen value by anchor or by name; a hit replaces the text with the
                            // restriction's entry at that position.
                            if (node != null || isPartial) { // в режиме с Pull-ом при отсутствии ссылки - не делать заливку
                                int nearPos = 0;
                                bool nearestFound = false;
                                this.dictRestriction.Fill();
                                //ищем номер выбранного элемента в массиве элементов словаря
                                if (ReturnTextAsAnchor) {
                                    foreach (var xmlNodeCM in this.dictRestriction.Values()) {
                                        var xn = xmlNodeCM as XmlNodeCM;
                                        var anchor = XmlWithSchemaDocument.GetRecordAnchor(xn, true);
                                        if (ShowCheckboxes) {
                                            // In checkbox mode the value holds several "anchor;"
                                            // items, so containment is tested instead of equality.
                                            if (textASAnchor.Contains(anchor + ";"))
                                                nearestFound = true;
                                        }
                                        else if (anchor.ToString() == textASAnchor) {nearestFound = true;}
                                        if (nearestFound) break;
                                        ++nearPos;
                                    }
                                }
                                else {
                                    foreach (var entity in this.dictRestriction.Entities()) {
                                        if (ShowCheckboxes) {
                                            if (textASAnchor.Contains(entity + ";"))
                                                nearestFound = true;
                                        }
                                        else if (entity.Equals(textASAnchor)) { nearestFound = true; }
                                        if (nearestFound) break;
                                        ++nearPos;
                                    }
                                }
                                if (nearestFound && !ReturnTextAsAnchor) {//выбранный элемент найден
                                    if (xmlElementsToAppend.Count > 1) {
                                        text += this.dictRestriction.Entities()[nearPos]; //загружаем текст выбранного элемента
                                        text += ";";
                                    }
                                    else {
                                        text = this.dictRestriction.Entities()[nearPos];
                                    }
                                }
                            }
                        }
                    }
                    else if (usePaging) {
                        // With paging and a fully loaded record, a subrecord is named from its own
                        // node rather than the owner's.
                        if (isSubdictionary) { // грузим только подзапись реально требуемую
                            node = xmlDoc.GetDictionaryRecord(element.anchor);
                        }
                        if (!ReturnTextAsAnchor)
                            if (xmlElementsToAppend.Count > 1) {
                                text += this.dictRestriction.GetNodeName(node, element.anchorParent != element.anchor);
                                text += ";";
                            }
                            else {
                                text = this.dictRestriction.GetNodeName(node, element.anchorParent != element.anchor);
                            }
                    }
                }
                // In either mode, an offered empty entry lets an empty result through so the value
                // can be cleared; otherwise an empty result falls back to the old text or old
                // anchor.
                if (!ReturnTextAsAnchor) {
                    if (this.addEmptyElement)
                        return text;
                    if (!string.IsNullOrEmpty(text))
                        return text;
                    return oldValueAsString;
                }
                if (this.addEmptyElement)
                    return textASAnchor;
                if (!string.IsNullOrEmpty(textASAnchor))
                    return textASAnchor;
                return oldValueAnchor.ToString();
            }
        }

        public bool CloseAfterSelect { get; set; }
        public bool ReturnTextAsAnchor { get; set; }
        /// <summary>
        /// Checkboxes allow several picks joined by ";"; false switches the list to radio-style
        /// single selection.
        /// </summary>
        public bool ShowCheckboxes {
            get { return this.referencesListBox.ItemCheckStyle == ItemCheckStyle.CheckBox; }
            set { this.referencesListBox.ItemCheckStyle = value ? ItemCheckStyle.CheckBox : ItemCheckStyle.RadioButton; }
        }

        /// <summary>
        /// Focus starts in the filter box so typing filters at once.
        /// </summary>
        private void AnchorReferencesControl_Load(object sender, EventArgs e) {
            this.filterTextBox.Select();
        }

        /// <summary>
        /// A click or key on a row copies its text to the filter box with events off, so the list
        /// is not refiltered, and then closes if CloseAfterSelect is set.
        /// </summary>
        private void referencesListBox_ItemNotify(object sender, NLightUIItemNotifyData data) {
            if (enableEvents) {
                if (data.NotifyCode == ItemClickNotifyCode
                 || data.NotifyCode == ItemKeyDownNotifyCode) {
                    if (!this.ShowCheckboxes) {
                        NTreeListNode item = this.referencesListBox.SelectedNodes.Length > 0 ? this.referencesListBox.SelectedNodes[0] as NTreeListNode : null;
                        NTreeListNodeStringSubItem subitem = item != null ? item.SubItems[0] as NTreeListNodeStringSubItem : null;
                        try {
                            enableEvents = false;
                            this.filterTextBox.Text = subitem != null ? subitem.Text : "";
                        }
                        finally {
                            enableEvents = true;
                        }
                    }
                    if (this.CloseAfterSelect) {
                        this.CloseControl();
                    }
                }
            }
        }

        /// <summary>
        /// Typing filters the current entities in memory; programmatic text changes are skipped.
        /// </summary>
        private void filterTextBox_TextChanged(object sender, EventArgs e) {
            if (enableEvents) {
                this.MakeFiltering(this.filterTextBox.Text);
            }
        }
        /// <summary>
        /// Enter or Escape only closes; the value is read from the current selection through Text.
        /// </summary>
        private void filterTextBox_KeyPress(object sender, KeyPressEventArgs e) {
            if (e.KeyChar == (char)13 || e.KeyChar == (char)27) { //enter or escape
                if (CloseAfterSelect)
                    this.CloseControl();
            }
        }

        /// <summary>
        /// Clearing the text first refilters the old rows, then Fill loads the new page.
        /// </summary>
        private void nodePageNavigator_OnPageValueChanged(int currPage) {
            this.filterTextBox.Text = "";
            Fill();
        }

        /// <summary>
        /// Subdictionaries filter in memory. Otherwise a non-empty value queries ids by the chosen
        /// extra column, or by identity when FilterBy is 0, and an empty value after a filter
        /// restores plain paging; nothing happens when both are empty.
        /// </summary>
        private void nodePageNavigator_OnApplyFilterButtonClicked(string filterValue) {
            if (isSubdictionary) {
                // Фильтр в памяти в подзаписи - не делаем запрос в БД - 
                // т.к. так как там словарь, а не записи словаря!
                MakeFiltering(filterValue);
                return;
            }
            if (filterNodePage != null || !string.IsNullOrEmpty(filterValue)) {
                //пользователь написал новый текст, фильтруем его
                if (!string.IsNullOrEmpty(filterValue)) {
                    if (nodePageNavigator.FilterBy > 0) {
                        var column = additionalColumns[nodePageNavigator.FilterBy - 1];
                        if (XmlWithSchemaDocument.IsEnum(column)) {
                            // Enumeration columns are queried by stored value, so the typed
                            // display name is converted first.
                            filterValue = XmlWithSchemaDocument.GetEnumerationValue(filterValue, column);
                        }
                        filterNodePage = xmlDoc.DBConnection.GetRecordsIdByFilteredColumns(dictionaryName, new Dictionary<string, string>() { { column.Name, filterValue } }, false, true, xmlDoc.DictionarySort);
                    }
                    else {
                        filterNodePage = !string.IsNullOrEmpty(filterValue)
                                             ? xmlDoc.DBConnection.GetRecordsIdByIdentity(dictionaryName, filterValue, false, xmlDoc.DictionarySort)
                                             : null;
                    }

                    // Keeps at most numberOfRecordsForCache ids. Example: 350 ids lose the 150
                    // from index 200 on.
                    if (filterNodePage != null && filterNodePage.Count > numberOfRecordsForCache) {
                        filterNodePage.RemoveRange(numberOfRecordsForCache, filterNodePage.Count - numberOfRecordsForCache);
                    }
                }
                else {
                    filterNodePage = null;
                }
                // FillHelper is called directly, so the reload does not depend on enumRestriction
                // being set.
                this.filterTextBox.Text = "";
                FillHelper(dictRestriction);
            }
        }
    }
}
