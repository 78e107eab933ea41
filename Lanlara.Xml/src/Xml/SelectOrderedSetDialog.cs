/*
 * Shows a two-list picker: the user moves values from a left list of available items to a right
 * list of chosen ones, can reorder the chosen ones, and on OK the choice is written back. The host
 * sets Document, Node and Params through the CustomDialog interface and then calls DoModal. Params
 * picks the mode, "enum" or "anchorref", and says whether repeats and reordering are allowed. Enum
 * mode lists the enumeration facets of a schema type, and Value joins the chosen ones with ';'.
 * Anchorref mode lists dictionary records, from the edited document or from a copy loaded from the
 * database, and buttonOk rewrites the node's reference children in the chosen order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Lanlara.DB;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using Lanlara.ConfigMaster.Attributes;
using Lanlara.ResourceLibrary;

// XPath support
using System.Xml;
using System.Xml.XPath;
using System.Security.Principal;
using System.Xml.Schema;
using Nevron.UI.WinForm.Controls;

using Lanlara.LogRoute;
using System.Drawing.Drawing2D;
using Lanlara.Xml.UI;

namespace Lanlara.Xml 
{
    public class SelectOrderedSetDialog : LocalizableDialog, CustomDialog
    {
        /// <summary>
        /// The edited document. Both fill modes read its schema and dictionaries, and buttonOk
        /// writes references and loads missing records into it.
        /// </summary>
        XmlWithSchemaDocument document = null;

        /// <summary>
        /// The edited node. Its text holds the stored enumeration list, or its children hold the
        /// existing references. It may be null; FillForAnchorRef then takes the schema from
        /// NodeSchema and buttonOk writes nothing.
        /// </summary>
        XmlNodeCM node = null;

        /// <summary>
        /// Set by FillForEnum: the resolved simple type and the restriction whose enumeration
        /// facets become the items.
        /// </summary>
        XmlSchemaSimpleType simple = null;
        XmlSchemaSimpleTypeRestriction restrictions = null;

        /// <summary>
        /// Params split on '|'. Entry 0 selects the mode and is read again by Load and buttonOk, so
        /// Params has to be set before the dialog is shown.
        /// </summary>
        string[] parameters = null;

        /// <summary>
        /// Schema element of the reference child under the edited element. Its AnchorRef,
        /// AnchorFilter and AnchorXPath attributes drive anchorref filling and both filter
        /// handlers.
        /// </summary>
        XmlSchemaElement referenceSchema = null;
        /// <summary>
        /// Path of the referenced records. A value containing ".." is resolved relative to tmpNode;
        /// other values are resolved from the document root.
        /// </summary>
        string anchorRef = null;
        /// <summary>
        /// Schema of the field named by a brace filter. filterComboBox_SelectedIndexChanged uses it
        /// to tell an enumeration filter from a reference filter.
        /// </summary>
        XmlSchemaElement filterFieldNodeSchema = null;
        /// <summary>
        /// Name of the saving dictionary of the referenced records. It stays empty when anchorRef
        /// is empty or no saving dictionary is found, and is then passed as it is to the record
        /// count and the dictionary lookups.
        /// </summary>
        string dictionaryName = "";
        /// <summary>
        /// The document and node the lists are drawn from. They equal document and node until a
        /// partial load replaces them with a copy built from the database, and they hold the result
        /// of the most recent load.
        /// </summary>
        XmlWithSchemaDocument tmpDocument = null;
        XmlNodeCM tmpNode = null;
        /// <summary>
        /// Saving dictionary schema of the referenced records. LoadFromDatabase derives from it the
        /// dictionary it loads, and the database branch of FillForAnchorRef uses it for record
        /// columns and paths.
        /// </summary>
        XmlSchemaElement savingDictionarySchema = null;

        private IContainer components = null;
        private NDecorator nDecorator1;
        private NListBox allItemsListBox;
        private NListBox selectedItemsListBox;
        private NButton removeItemButton;
        private NButton addAllItemsButton;
        private NButton addItemButton;
        private NButton moveDownButton;
        private NButton moveUpButton;
        private NButton removeAllItemsButton;
        private NButton buttonCancel;
        private NButton buttonOk;
        private Label selectedItemsLabel;
        private Label allItemsLabel;
        protected NGroupBox filterGroupBox;
        private NTextBox filterTextBox;
        private NButton applyButton;
        private NComboBox filterComboBox;
        private Panel panel1;
        private Panel panel3;
        private Panel panel2;
        private TextBoxWithPrompt quickFindAllTextBox;
        private TextBoxWithPrompt quickFindVisibleTextBox;

        /// <summary>
        /// Captions for the two list labels. The constructor sets them from localized messages and
        /// Load copies them into the labels, so a caller can change them after construction and
        /// before showing.
        /// </summary>
        public string AllItemsText { get; set; }
        public string SelectedItemsText { get; set; }

        /// <summary>
        /// Models behind the left and right lists. FillListBoxes copies them into the boxes. After
        /// that, the move buttons keep AllItems in step in single mode, while SelectedItems is
        /// rebuilt from the right box only when OK is pressed.
        /// </summary>
        public List<SelectableItem> AllItems { get; private set; }
        public List<SelectableItem> SelectedItems { get; private set; }

        /// <summary>
        /// Both are read from Params. With AllowMultiple, chosen items also stay in the left list,
        /// so one item can be added more than once. AllowReorder shows or hides the move buttons on
        /// Load.
        /// </summary>
        public bool AllowMultiple { get; private set; }
        public bool AllowReorder { get; private set; }

        /// <summary>
        /// Schema used by FillForAnchorRef in place of the node's schema when Node is null.
        /// </summary>
        public XmlSchemaElement NodeSchema { get; set; }

        /// <summary>
        /// The defaults give single selection with reordering, and Params can override both.
        /// InitializeComponent has to run before the quick-find boxes and the captions are set,
        /// because it creates those controls.
        /// </summary>
        public SelectOrderedSetDialog()
            : base()
        {
            AllItemsText = "";
            SelectedItemsText = "";
            AllItems = new List<SelectableItem>();
            SelectedItems = new List<SelectableItem>();
            AllowReorder = true;
            AllowMultiple = false;
            InitializeComponent();
            this.Localize();
            this.Icon  = ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.импорт.ico", new Size(16, 16));

			// Финт ушами
			quickFindAllTextBox.Prompt = Messages.Get("QuickFind");
			quickFindVisibleTextBox.Prompt = Messages.Get("QuickFind");
			// The text is cleared after the prompt is set. Both TextChanged handlers return at
			// once for empty text, so this selects nothing.
			quickFindAllTextBox.Text = "";
			quickFindVisibleTextBox.Text = "";

			// These localized captions replace the designer text and the empty defaults set at the
			// top of the constructor.
			this.Text = Messages.Get("DialogDictionaryRefsCaption");
		    AllItemsText = Messages.Get("AllElements");
		    SelectedItemsText = Messages.Get("SelectedElements");
        }

	    #region CustomDialog Members
	    /// <summary>
	    /// Document and Node also seed tmpDocument and tmpNode, so enum mode and non-partial
	    /// anchorref mode work on the edited document itself.
	    /// </summary>
	    XmlWithSchemaDocument CustomDialog.Document
	    {
	        set
	        {
	            document = value;
	            tmpDocument = document;
	        }
	    }

	    string CustomDialog.Params
	    {
	        set
	        {
	            // Params has the form "kind|allowMultiple|allowReorder|..."; with fewer than three
	            // parts the defaults set in the constructor stay.
	            parameters = value.Split('|');
	            if (parameters != null && parameters.Length >= 3)
	            {
	                bool param;
	                // Values that fail to parse fall back to single selection and reorder allowed.
	                AllowMultiple = bool.TryParse(parameters[1], out param) ? param : false;
	                AllowReorder = bool.TryParse(parameters[2], out param) ? param : true;
	            }
	        }
	    }

	    string CustomDialog.Value
	    {
	        get
	        {
	            // Each selected item is followed by ';', so two items give "A;B;" and an empty
	            // selection gives "".
	            string value = "";
	            foreach (SelectableItem item in SelectedItems)
	            {
	                // Concatenation uses the result of Item's ToString. In enum mode Item holds
	                // the value string, so this joins the enumeration values. SelectedItems
	                // matches the right list only after buttonOk has rebuilt it; read after
	                // Cancel, it still holds the items loaded at the start.
	                value += item.Item + ";";
	            }

	            return value;
	        }

	        set
	        {
	        }
	    }

	    XmlNodeCM CustomDialog.Node
	    {
	        set
	        {
	            node = value;
	            tmpNode = node;
	        }
	    }

	    /// <summary>
	    /// Returns true only when the dialog closes with OK. Exceptions are logged and rethrown, so
	    /// a failure while filling or showing reaches the caller instead of becoming a false
	    /// result.
	    /// </summary>
	    bool CustomDialog.DoModal()
	    {
	        bool ok = false;
	        try
	        {
	            // With fewer than three parts nothing is filled here, but Load still reads
	            // parameters[0].
	            if (parameters != null && parameters.Length >= 3)
	            {
	                // Enumerations are filled here before showing; "anchorref" is filled in the
	                // Load handler so a failure can close the form.
	                switch (parameters[0].ToLower())
	                {
	                    case "enum":
	                        FillForEnum();
	                        break;
	                }
	            }

	            ok = ShowDialog() == DialogResult.OK;
	        }
	        catch (Exception e)
	        {
	            Log.Write(e);
	            throw;
	        }

	        return ok;
	    }

	    #endregion

	    /// <summary>
	    /// Replaces the left model and empties the chosen set, so call SetSelectedItems after this.
	    /// FillForEnum and FillForAnchorRef clear both lists, so items set here are shown only when
	    /// Params names another mode.
	    /// </summary>
	    public void SetItems(List<SelectableItem> items)
        {
            AllItems.Clear();
            SelectedItems.Clear();
            AllItems.AddRange(items);
        }

        /// <summary>
        /// The items are not taken out of AllItems, so an item passed to both SetItems and this
        /// method shows in both lists.
        /// </summary>
        public void SetSelectedItems(List<SelectableItem> items)
        {
            SelectedItems.Clear();
            SelectedItems.AddRange(items);
        }

        /// <summary>
        /// Rebuilds both list boxes from the models; any order or selection in the boxes is
        /// discarded.
        /// </summary>
        private void FillListBoxes()
        {
            selectedItemsListBox.BeginUpdate();
            allItemsListBox.BeginUpdate();
            
            allItemsListBox.Items.Clear();
            selectedItemsListBox.Items.Clear();
            foreach (SelectableItem item in AllItems)
            {
                // The SelectableItem objects added here are what the handlers later find in each
                // entry's Tag, and their ToString gives the shown text.
                allItemsListBox.Items.Add(item);
            }
            foreach (SelectableItem item in SelectedItems)
            {
                selectedItemsListBox.Items.Add(item);
            }

            selectedItemsListBox.EndUpdate();
            allItemsListBox.EndUpdate();
        }

        /// <summary>
        /// Builds the enum-mode lists. Values already in the node's text become chosen items; in
        /// single mode, only the facets not already chosen go to the left. Index records each
        /// facet's position in the schema, so SortAllItems can restore schema order. For example,
        /// with facets A, B, C and node text "C;A;", single mode gives left [B] with Index 1 and
        /// right [C, A], whose Index values become 2 and 0.
        /// </summary>
        private void FillForEnum()
        {
            AllItems.Clear();
            SelectedItems.Clear();            

            // parameters[3] is read without a length check; Params and DoModal only ensure three
            // parts.
            XmlQualifiedName enumTypeName = new XmlQualifiedName(parameters[3]);
            // The type is looked up by unqualified name in the document's schema. An unknown name
            // leaves restrictions as it was, null on a first call, and both lists then stay empty.
            XmlSchemaType schemaType = (XmlSchemaType)(document.Schema.SchemaTypes[enumTypeName]);
            if (schemaType != null)
            {
                simple = schemaType as XmlSchemaSimpleType;
                if (simple != null)
                {
                    // A restriction type lists its facets directly. For a list type, the facets
                    // come from the restriction of its item type, which replaces the null from the
                    // first cast.
                    restrictions = simple.Content as XmlSchemaSimpleTypeRestriction;
                    XmlSchemaSimpleTypeList tmpSch = simple.Content as XmlSchemaSimpleTypeList;
                    if (tmpSch != null)
                    {
                        restrictions = tmpSch.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
                    }
                }                
            }

            if (restrictions != null)
            {
                int i;
                // The stored value is a ';'-separated list; empty entries are dropped, so a
                // trailing ';' written by Value adds nothing.
                string[] values = node == null ? new string[0] : node.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                // Chosen items are built from the stored text, not from the schema, so a stored
                // value missing from the enumeration still appears on the right.
                for (i = 0; i < values.Length; i++)
                {
                    SelectableItem selected = new SelectableItem();
                    selected.Text = values[i];
                    selected.Item = selected.Text;
                    SelectedItems.Add(selected);
                }

                int index = 0;
                // index counts only enumeration facets, so other facet kinds such as patterns
                // leave no gaps in the order.
                foreach (XmlSchemaObject schObj in restrictions.Facets)
                {
                    XmlSchemaFacet current = (XmlSchemaFacet)schObj;
                    XmlSchemaEnumerationFacet rule = current as XmlSchemaEnumerationFacet;
                    if (rule != null)
                    {
                        // The facet value, as the document returns it, serves as both the shown
                        // text and the stored value.
                        SelectableItem item = new SelectableItem() { Text = document.GetEnumerationValueInternal(rule), Index = index++ };
                        item.Item = item.Text;
                        // The comparison with the schema values ignores case, while the index copy
                        // below matches exact text only.
                        string tmp = Array.Find(values, val => val.ToLower() == item.Text.ToLower());

                        // In multiple mode every enumeration value stays in the left list,
                        // including those already chosen.
                        if (string.IsNullOrEmpty(tmp) || AllowMultiple)
                        {
                            AllItems.Add(item);
                        }
                        else
                        {
                            // Меняем индексы в выделенном списке чтобы задать порядок
                            var tmpItem = SelectedItems.Find(it => it.Text == item.Text);
                            // A value that matched above only when case is ignored has no
                            // exact-text item here, so that chosen item keeps Index 0. The facet
                            // is also kept out of the left list.
                            if (tmpItem != null)
                            {
                                tmpItem.Index = item.Index;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the anchorref-mode lists, logging any exception and returning false. It first
        /// collects, in order, the anchors already referenced by tmpNode's children. It then lists
        /// the records reachable through anchorRef and puts the referenced ones on the right.
        /// Unfiltered records come from the in-memory siblings of the first anchorRef node, or from
        /// database records for a sub-dictionary node in partial mode. Filtered ones are left to
        /// FillFilteredAnchorRef. A final sort puts the right list in reference order, e.g.
        /// references [B, A] give right [B, A].
        /// </summary>
        private bool FillForAnchorRef()
        {
            AllItems.Clear();
            SelectedItems.Clear();
            bool ok = true;
            try
            {
                List<CAnchor> chosen = new List<CAnchor>();

                // With a Node, its schema is taken from the document; without one, NodeSchema must
                // be set by the caller.
                XmlSchemaElement el = node != null ? document.GetSchemaElement(node) : NodeSchema;
                // The first schema child of the edited element is taken as the reference element.
                // If there is none, the lookup throws and the catch below turns it into a failed
                // fill.
                referenceSchema = (XmlSchemaElement)XmlWithSchemaDocument.GetSchemaChildren(el)[0];
                // The reference element must carry AnchorRef, because every later step resolves
                // records through this path.
                anchorRef = document.GetSchemaAttributeInternal(referenceSchema, "Lanlara:AnchorRef", null);
                XmlSchemaElement anchorNode = XmlWithSchemaDocument.GetSchemaChild(document.SchemaRoot, anchorRef);
                savingDictionarySchema = XmlWithSchemaDocument.GetSavingDictionaryForNode(anchorNode);
                // dictElement, the schema parent of the anchor node, is compared with the saving
                // dictionary to detect sub-dictionaries and names the table for records loaded by
                // Id.
                XmlSchemaElement dictElement = XmlWithSchemaDocument.GetSchemaParent(anchorNode);

                if (!string.IsNullOrEmpty(anchorRef) && savingDictionarySchema != null)
                {
                    dictionaryName = savingDictionarySchema.Name;
                }

                // A sub-dictionary node is one whose saving dictionary differs from its schema
                // parent; in partial mode its records are read straight from the database below
                // instead of from an in-memory dictionary.
                bool isSubDictionaryNode = dictionaryName != dictElement.Name && XmlWithSchemaDocument.IsSubDictionaryNode(null, anchorNode);

                int numOfRecordsInDB = document.DBConnection.GetNumberOfRecords(dictionaryName);
                XmlNodeCM documentDict = XmlWithSchemaDocument.GetDictionary(document.Xml, dictionaryName);
                // A dictionary node that is missing or has no children counts as zero records, so
                // any records in the database make the load partial.
                int numberOfRecordsInDocument = documentDict != null && documentDict.HasChildNodes ? documentDict.ChildNodes.Count : 0;

                string anchorRefFilter = document.GetSchemaAttributeInternal(referenceSchema, "Lanlara:AnchorFilter", null);
                string anchorXPath = document.GetSchemaAttributeInternal(referenceSchema, "Lanlara:AnchorXPath", null);
                // The dictionary in the document is treated as incomplete when a filter or XPath
                // is set or when the database holds more records than the document; in that case
                // records are taken from a separate document loaded from the database.
                bool partial = !string.IsNullOrEmpty(anchorXPath) || !string.IsNullOrEmpty(anchorRefFilter) || numberOfRecordsInDocument < numOfRecordsInDB;
                // tmpNode must be cleared before LoadFromDatabase because that call sets it
                // through its out parameter and leaves it null on failure.
                tmpNode = partial ? null : node;
                tmpDocument = partial ? LoadFromDatabase(out tmpNode) : document;

                // With no tmpNode, nothing counts as already chosen and every record goes to the
                // left.
                if (tmpNode != null)
                {
                    foreach (XmlNodeCM child in tmpNode.ChildNodes)
                    {
                        // Each child's reference anchor, as GetRecordAnchorRef returns it, is
                        // collected, and empty ones are skipped. chosen keeps document order,
                        // which drives the final sort.
                        CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchorRef(child, true);
                        if (!anchor.IsEmpty())
                        {
                            chosen.Add(anchor);
                        }
                    }
                }

                if (!isSubDictionaryNode || !tmpDocument.IsPartialMode)
                {
                    // Paths containing ".." are relative and resolved from the current node; other
                    // anchor paths are resolved from the document root.
                    XmlNodeCM node =  anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(tmpNode, anchorRef) : tmpDocument.GetNode(anchorRef);
                    // No starting node means there are no records at anchorRef. The user is told,
                    // and the fill returns false without logging.
                    if (node == null)
                    {
                        MessagesGUI.DisplayError(Messages.Get("CannotSelectFromEmptyDict"));
                        return false;
                    }

                    // The first record's schema is also used to name each following sibling.
                    XmlSchemaElement schemaElement = tmpDocument.GetSchemaElement(node);

                    if (string.IsNullOrEmpty(anchorRefFilter) && string.IsNullOrEmpty(anchorXPath))
                    {
                        int index = 0;
                        // The first matching node is the start of the dictionary; all following
                        // siblings are its records, so the walk goes by NextSibling.
                        for (; node != null; node = node.NextSibling)
                        {
                            CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(node, true);
                            // Records without an anchor cannot be referenced, and Omit marks
                            // records hidden from selection.
                            if (!anchor.IsEmpty() && !XmlWithSchemaDocument.GetXmlAttribute(node, "Lanlara:Omit", false))
                            {
                                // Partial records carry only identity data, so they are named by
                                // that identity; full records use their UI name.
                                SelectableItem item = new SelectableItem()
                                {
                                    Item = node,
                                    Text = XmlWithSchemaDocument.IsPartialNode(node)
                                               ? XmlWithSchemaDocument.GetNodeUIIdentity(node, schemaElement, false)
                                               : XmlWithSchemaDocument.GetNodeUIName(node, schemaElement, false, null),
                                    Index = index++
                                };
                                // Membership uses CAnchor equality, so a record counts as chosen
                                // when its anchor equals one collected from the references.
                                if (chosen.Contains(anchor))
                                {
                                    SelectedItems.Add(item);
                                    // In multiple mode a chosen record stays in the left list as
                                    // well, so it can be added again.
                                    if (AllowMultiple)
                                    {
                                        AllItems.Add(item);
                                    }
                                }
                                else
                                {
                                    AllItems.Add(item);
                                }
                            }
                        }
                    }
                    else
                    {
                        FillFilteredAnchorRef();
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(anchorRefFilter) && string.IsNullOrEmpty(anchorXPath))
                    {
                        // Record infos are fetched first, and each record is then loaded one at a
                        // time by its Id.
                        List<ConfigDBRecordBase> infos = tmpDocument.DBConnection.GetDictionaryRecordsInfo(dictionaryName, 0, 0, DictionarySortType.None);
                        bool isStoreAsXml = tmpDocument.DBConnection.IsStoreAsXml;
                        // When records are not stored as XML, this map needs entries for both
                        // savingDictionarySchema and dictElement, because the load below indexes
                        // it with one of them.
                        Dictionary<XmlSchemaElement, List<string>> dicColumns = XmlWithSchemaDocument.GetRecordColumns(savingDictionarySchema);
                        foreach (ConfigDBRecordBase info in infos)
                        {
                            // When records are not stored as XML, a record with an empty Id is
                            // loaded as the saving dictionary itself, otherwise as the schema
                            // parent, each with its own column set.
                            ConfigDBRecord record = isStoreAsXml
                                                        ? tmpDocument.DBConnection.LoadNode(dictionaryName, info.Id, null)
                                                        : tmpDocument.DBConnection.LoadNode(
                                                              info.Id.IsEmpty()
                                                                  ? savingDictionarySchema.Name
                                                                  : dictElement.Name, info.Id,
                                                              dicColumns[info.Id.IsEmpty() ? savingDictionarySchema : dictElement]);
                            if (record != null)
                            {
                                // The loaded record becomes a node of tmpDocument's XML, shaped by
                                // the anchor node's schema. A null result skips the record.
                                XmlNodeCM dataNode = XmlWithSchemaDocument.LoadXml(record, anchorNode,
                                                                                   tmpDocument.DBConnection,
                                                                                   tmpDocument.Xml);
                                if (dataNode != null)
                                {
                                    // Marking the node as partial makes buttonOk load the full
                                    // record into the document before referencing it.
                                    XmlWithSchemaDocument.SetXmlAttribute(dataNode, "PartialNode",
                                                                          true);
                                    string partPath = XmlWithSchemaDocument.GetFullNodePath(savingDictionarySchema);
                                    // The part of anchorRef after the saving dictionary path is
                                    // the path of the referenced nodes inside each loaded record.
                                    // If the dictionary path is not found, path stays empty.
                                    int partPathIndex = anchorRef.IndexOf(partPath, StringComparison.InvariantCultureIgnoreCase);
                                    string path = "";
                                    if (partPathIndex != -1)
                                    {
                                        path = anchorRef.Substring(partPathIndex + partPath.Length).Trim('\\', '/');
                                    }
                                    // For example, with anchorRef "Root/Dict/Rec/Ref" and saving
                                    // dictionary path "Root/Dict", IndexOf gives 0, the substring
                                    // from 9 is "/Rec/Ref", and the trim leaves "Rec/Ref", whose
                                    // nodes are listed under each loaded record.
                                    List<XmlNodeCM> nodes = XmlWithSchemaDocument.GetNodes(dataNode, path);
                                    // index restarts at 0 for each loaded record, so Index orders
                                    // items only within one record.
                                    int index = 0;
                                    foreach (XmlNodeCM node in nodes)
                                    {
                                        // Every node found under the record is listed here,
                                        // without the anchor and Omit checks of the in-memory
                                        // walk.
                                        CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(node, true);
                                        SelectableItem item = new SelectableItem()
                                        {
                                            Item = node,
                                            Text = XmlWithSchemaDocument.GetNodeUIName(node, anchorNode, false, null),
                                            Index = index++
                                        };
                                        if (chosen.Contains(anchor))
                                        {
                                            SelectedItems.Add(item);
                                            if (AllowMultiple)
                                            {
                                                AllItems.Add(item);
                                            }
                                        }
                                        else
                                        {
                                            AllItems.Add(item);
                                        }
                                    }
                                }

                            }
                        }
                    }
                    else
                    {
                        FillFilteredAnchorRef();
                    }
                }
                // Reorder SelectedItems to match the order of references in the node.
                SelectedItems.Sort((a, b) => chosen.IndexOf(XmlWithSchemaDocument.GetRecordAnchor((XmlNodeCM)a.Item, true)).CompareTo(chosen.IndexOf(XmlWithSchemaDocument.GetRecordAnchor((XmlNodeCM)b.Item, true))));
            }
            catch (Exception e)
            {
                // Any failure aborts filling; the Load handler then closes the dialog.
                Log.Write(e);
                ok = false;
            }
            return ok;
        }

        /// <summary>
        /// Fills the lists when the reference element has AnchorFilter or AnchorXPath. A filter in
        /// braces sets up the filter controls, and a combo box then fills the lists through its
        /// SelectedIndexChanged handler. A filter without braces and an XPath are evaluated at
        /// once, and their results are split into left and right by the existing references.
        /// Exceptions are logged and rethrown, so the catch in FillForAnchorRef turns them into a
        /// failed fill.
        /// </summary>
        private void FillFilteredAnchorRef()
        {
            try
            {
                // The partial-load decision is repeated here with the same rule as
                // FillForAnchorRef, so the temporary document is loaded again from the database.
                int numOfRecordsInDB = document.DBConnection.GetNumberOfRecords(dictionaryName);
                XmlNodeCM documentDict = XmlWithSchemaDocument.GetDictionary(document.Xml, dictionaryName);
                int numberOfRecordsInDocument = documentDict != null && documentDict.HasChildNodes
                                                    ? documentDict.ChildNodes.Count
                                                    : 0;

                string anchorRefFilter = document.GetSchemaAttributeInternal(referenceSchema,
                                                                             "Lanlara:AnchorFilter", null);
                string anchorXPath = document.GetSchemaAttributeInternal(referenceSchema,
                                                                         "Lanlara:AnchorXPath", null);

                // This method is reached only when a filter or XPath is set, so partial is true
                // here and the temporary document is loaded from the database.
                bool partial = !string.IsNullOrEmpty(anchorXPath) ||
                               !string.IsNullOrEmpty(anchorRefFilter) ||
                               numberOfRecordsInDocument < numOfRecordsInDB;

                tmpNode = partial ? null : node;
                tmpDocument = partial ? LoadFromDatabase(out tmpNode) : document; 

                if (!string.IsNullOrEmpty(anchorRefFilter))
                {
                    List<CAnchor> chosen = new List<CAnchor>();
                    // chosen holds the anchors referenced before the dialog opened, read from the
                    // node's copy in the temporary document.
                    foreach (XmlNodeCM child in tmpNode.ChildNodes)
                    {
                        CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchorRef(child, true);
                        if (!anchor.IsEmpty())
                        {
                            chosen.Add(anchor);
                        }
                    }

                    // A filter in braces names a field of the records; the dialog then shows
                    // filter controls and the user chooses the value.
                    if (anchorRefFilter.Contains("{") && anchorRefFilter.Contains("}"))
                    {
                        // Stripping the braces leaves the field path; for example "{Kind}" becomes
                        // "Kind".
                        anchorRefFilter = anchorRefFilter.Trim('{', '}');
                        XmlNodeCM nodeField = null;
                        XmlNodeCM anchorRefNode = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(tmpNode, anchorRef) : tmpDocument.GetNode(anchorRef);

                        XPathNavigator navigator = anchorRefNode.CreateNavigator();

                        string expression = anchorRefFilter;
                        // The field path is evaluated relative to the first record at anchorRef,
                        // so it finds the field inside that record.
                        XPathExpression compiled = navigator.Compile(expression);
                        // Only the first node the expression finds is used, as a sample of the
                        // filter field to read its schema from.
                        XPathNodeIterator iterator = (XPathNodeIterator)navigator.Evaluate(compiled);
                        if (iterator != null)
                        {
                            while (iterator.MoveNext())
                            {
                                XmlNodeCM currentNode = iterator.Current != null
                                                            ? iterator.Current.UnderlyingObject as XmlNodeCM
                                                            : null;
                                if (currentNode != null)
                                {
                                    nodeField = currentNode;
                                    break;
                                }
                            }
                        }

                        // If the field is not found, the filter controls stay hidden and both
                        // lists stay empty.
                        if (nodeField != null)
                        {
                            filterFieldNodeSchema = tmpDocument.GetSchemaElement(nodeField);
                            if (filterFieldNodeSchema != null)
                            {
                                // A field with its own AnchorRef refers to another dictionary,
                                // whose records become the combo entries.
                                string refName = tmpDocument.GetSchemaAttributeInternal(filterFieldNodeSchema, "Lanlara:AnchorRef", null);
                                filterGroupBox.Visible = true;
                                // Enumerations and references get a combo box; any other field
                                // type gets a free-text box with an apply button.
                                filterComboBox.Visible = tmpDocument.IsEnumInternal(filterFieldNodeSchema) || !string.IsNullOrEmpty(refName);
                                filterTextBox.Visible = !filterComboBox.Visible;
                                filterGroupBox.Text = string.Format("{0} '{1}'", Messages.Get("FilterBy"), XmlWithSchemaDocument.GetNodeUIName(nodeField, filterFieldNodeSchema, false, null));
                                applyButton.Visible = filterTextBox.Visible;
                                if (filterComboBox.Visible)
                                {
                                    XmlSchemaSimpleType simpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(filterFieldNodeSchema);
                                    if (simpleType != null)
                                    {
                                        XmlSchemaSimpleTypeRestriction rest = simpleType.Content as XmlSchemaSimpleTypeRestriction;
                                        if (rest != null)
                                        {
                                            foreach (XmlSchemaObject schObj in rest.Facets)
                                            {
                                                XmlSchemaFacet current = (XmlSchemaFacet)schObj;
                                                XmlSchemaEnumerationFacet rule = current as XmlSchemaEnumerationFacet;
                                                if (rule != null)
                                                {
                                                    // Enumeration entries carry text only.
                                                    // filterComboBox_SelectedIndexChanged compares the
                                                    // field with the entry's string form.
                                                    SelectableItem item = new SelectableItem() { Text = tmpDocument.GetEnumerationValueInternal(rule) };
                                                    filterComboBox.Items.Add(item);
                                                }
                                            }
                                        }
                                    }
                                    else if (!string.IsNullOrEmpty(refName))
                                    {
                                        // The referred dictionary's records start at the first
                                        // node found at refName and continue through its siblings;
                                        // records marked Omit are skipped.
                                        anchorRefNode = tmpDocument.GetNode(refName);
                                        for (; anchorRefNode != null; anchorRefNode = anchorRefNode.NextSibling)
                                        {
                                            if (!XmlWithSchemaDocument.GetXmlAttribute(anchorRefNode, "Lanlara:Omit", false))
                                            {
                                                // The entry keeps the record node in Item. The
                                                // change handler reads its anchor to match the
                                                // field's reference attribute.
                                                SelectableItem item = new SelectableItem()
                                                {
                                                    Item = anchorRefNode,
                                                    Text = tmpDocument.GetNodeUINameInternal(anchorRefNode,
                                                                             tmpDocument.GetSchemaElement(anchorRefNode),
                                                                             false, null)
                                                };
                                                filterComboBox.Items.Add(item);
                                            }
                                        }
                                    }
                                    if (filterComboBox.Items.Count > 0)
                                    {
                                        // Setting the index raises SelectedIndexChanged, which
                                        // fills the lists for the first filter value.
                                        filterComboBox.SelectedIndex = 0;
                                    }
                                }
                                else
                                {
                                    anchorRefNode = tmpDocument.GetNode(anchorRef);
                                    // This is the first fill for the text-box filter.
                                    // applyButton_Click replaces it once the user enters text and
                                    // presses Apply.
                                    int index = 0;
                                    for (; anchorRefNode != null; anchorRefNode = anchorRefNode.NextSibling)
                                    {
                                        if (!XmlWithSchemaDocument.GetXmlAttribute(anchorRefNode, "Lanlara:Omit", false))
                                        {
                                            // Before Apply is pressed the text box is empty, so
                                            // this shows only records whose text equals the
                                            // current filter text.
                                            if (anchorRefNode.InnerText == filterTextBox.Text)
                                            {
                                                CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(anchorRefNode, true);
                                                SelectableItem item = new SelectableItem()
                                                                          {
                                                                              Item = anchorRefNode,
                                                                              Text =
                                                                                  tmpDocument.GetNodeUINameInternal(
                                                                                      anchorRefNode,
                                                                                      tmpDocument.GetSchemaElement(
                                                                                          anchorRefNode), false, null),
                                                                              Index = index++
                                                                          };
                                                if (!anchor.IsEmpty() && chosen.Contains(anchor))
                                                {
                                                    SelectedItems.Add(item);
                                                    if (AllowMultiple)
                                                    {
                                                        AllItems.Add(item);
                                                    }
                                                }
                                                else
                                                {
                                                    AllItems.Add(item);
                                                }
                                            }
                                        }

                                    }
                                }
                            }

                        }
                    }
                    else
                    {
                        XmlNodeCM anchorRefNode = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(tmpNode, anchorRef) : tmpDocument.GetNode(anchorRef);
                        XPathNavigator navigator = anchorRefNode.CreateNavigator();

                        // A filter without braces is a fixed expression, adjusted for the current
                        // node before evaluation.
                        var expr = DictionaryRefSingle.ModifyFilterExpression(anchorRefFilter, anchorRefNode, tmpDocument);
                        
                        // Select returns the matching nodes in document order, and each non-Omit
                        // result becomes an item whose Index follows that order.
                        XPathExpression compiled = navigator.Compile(expr);
                        XPathNodeIterator iterator = navigator.Select(compiled);

                        int index = 0;
                        while (iterator.MoveNext())
                        {
                            // Results whose underlying object is not an XmlNodeCM are skipped.
                            XmlNodeCM current = iterator.Current != null
                                                      ? iterator.Current.UnderlyingObject as XmlNodeCM
                                                      : null;
                            if (current != null && !XmlWithSchemaDocument.GetXmlAttribute(current, "Lanlara:Omit", false))
                            {
                                CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(current, true);
                                SelectableItem item = new SelectableItem()
                                {
                                    Item = current,
                                    Text = tmpDocument.GetNodeUINameInternal(current, tmpDocument.GetSchemaElement(current), false, null),
                                    Index = index++
                                };
                                if (!anchor.IsEmpty() && chosen.Contains(anchor))
                                {
                                    SelectedItems.Add(item);
                                    if (AllowMultiple)
                                    {
                                        AllItems.Add(item);
                                    }
                                }
                                else
                                {
                                    AllItems.Add(item);
                                }
                            }
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(anchorXPath))
                {
                    List<CAnchor> chosen = new List<CAnchor>();
                    foreach (XmlNodeCM child in tmpNode.ChildNodes)
                    {
                        CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchorRef(child, true);
                        if (!anchor.IsEmpty())
                        {
                            chosen.Add(anchor);
                        }
                    }
                    // A {expression} part in the XPath is replaced by the text of the node it
                    // names, so the XPath can depend on other values in the current record.
                    int left = anchorXPath.IndexOf('{');
                    int right = anchorXPath.IndexOf('}');
                    if (left != -1 && right != -1)
                    {
                        // For example, "Rec[Type='{../Type}']" with a Type node whose text is "A"
                        // becomes "Rec[Type='A']". Only the first brace pair is replaced.
                        var filterFieldExpression = anchorXPath.Substring(left + 1, right - left - 1);
                        // Relative field paths are resolved from the first child of the node when
                        // it has one, matching the navigator chosen below.
                        var filterFieldNode = filterFieldExpression.Contains("..") ? XmlWithSchemaDocument.GetNode(tmpNode.HasChildNodes ? tmpNode.FirstChild : tmpNode, filterFieldExpression) : tmpDocument.GetNode(filterFieldExpression);
                        // If the field node is not found, the braces stay in the XPath text.
                        if (filterFieldNode != null)
                        {
                            anchorXPath = anchorXPath.Replace("{" + filterFieldExpression + "}", filterFieldNode.InnerText);
                        }
                    }

                    XPathNavigator navigator;
                    if (anchorXPath.Contains(".."))
                    {
                        navigator = tmpNode.HasChildNodes ? tmpNode.FirstChild.CreateNavigator() : tmpNode.CreateNavigator();
                    }
                    else
                    {
                        navigator = tmpNode.CreateNavigator();
                    }

                    XPathExpression compiled = navigator.Compile(anchorXPath);
                    XPathNodeIterator iterator = navigator.Select(compiled);

                    int index = 0;
                    while (iterator.MoveNext())
                    {
                        XmlNodeCM current = iterator.Current != null
                                                  ? iterator.Current.UnderlyingObject as XmlNodeCM
                                                  : null;
                        if (current != null && !XmlWithSchemaDocument.GetXmlAttribute(current, "Lanlara:Omit", false))
                        {
                            CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(current, true);
                            // XPath results are named together with their parents, joined by " ::
                            // ", so records from different places can be told apart.
                            SelectableItem item = new SelectableItem()
                            {
                                Item = current,
                                Text = tmpDocument.GetNodeUINameWithParents(current, " :: "),
                                Index = index++
                            };
                            if (!anchor.IsEmpty() && chosen.Contains(anchor))
                            {
                                SelectedItems.Add(item);
                                if (AllowMultiple)
                                {
                                    AllItems.Add(item);
                                }
                            }
                            else
                            {
                                AllItems.Add(item);
                            }
                        }
                    }
                }
                
            }
            catch(Exception e)
            {
                Log.Write(e);
                throw;
            }
        }

        /// <summary>
        /// Builds a separate document holding the full dictionary from the database merged with the
        /// edited document's copy, and returns the node matching the current node in it. Returns
        /// null and leaves tempNode null on any error.
        /// </summary>
        private XmlWithSchemaDocument LoadFromDatabase(out XmlNodeCM tempNode)
        {
            tempNode = null;
            try
            {
                // The new document shares the schema, security instance and database connection of
                // the edited one.
                XmlWithSchemaDocument doc = new XmlWithSchemaDocument(document.Schema, true, false, document.ConfigManagerSecurityInstance, document.DBConnection);
                // dictSchema, derived from savingDictionarySchema, names the dictionary that is
                // loaded, cleaned of removed records and merged.
                XmlSchemaElement dictSchema = XmlWithSchemaDocument.GetDictionaryForNode(savingDictionarySchema);
                XmlNodeCM dbDict = XmlWithSchemaDocument.GetDictionary(doc.Xml, dictSchema.Name);
                doc.LoadDictionary(dbDict);

                // Records already deleted in the edited document are removed so they cannot be
                // offered again.
                foreach (CAnchor anchor in document.RemovedAnchors)
                {
                    XmlNodeCM dictRecord = doc.GetDictionaryRecord(anchor);
                    if (dictRecord != null)
                    {
                        doc.RemoveNode(dictRecord);
                    }
                }

                doc.Create(doc.Xml, document.Schema);

                XmlNodeCM tempDict = XmlWithSchemaDocument.GetDictionary(document.Xml, dictSchema.Name);
                // Merging the document's dictionary over the database copy keeps unsaved edits
                // visible in the list.
                doc.MergeDictionaries(dbDict, XmlWithSchemaDocument.InterdocCopy(doc.Xml, tempDict), doc.GetSchemaElement(dbDict), false);

                // With no Node, tempNode stays null and only the document is returned.
                if (node != null)
                {
                    // The root record that holds the current node is copied into the new document,
                    // so the path lookup below can find the node there.
                    XmlNodeCM nodeInDict = XmlWithSchemaDocument.GetRootDictionaryRecord(node);
                    XmlNodeCM schemaNode = XmlWithSchemaDocument.GetDictionaryForNode(nodeInDict);
                    if (schemaNode != null)
                    {
                        XmlNodeCM docDictionary = XmlWithSchemaDocument.GetDictionary(doc.Xml, schemaNode.Name);
                        XmlNodeCM copyNode = XmlWithSchemaDocument.InterdocCopy(doc.Xml, nodeInDict);
                        // For non-normal dictionaries the existing child with the same name is
                        // removed first, so the copied record replaces it rather than duplicating
                        // it.
                        if (!XmlWithSchemaDocument.IsNormalDictionary(dictSchema))
                        {
                            XmlNodeCM oldNode = XmlWithSchemaDocument.GetChildByName(docDictionary, copyNode.Name);
                            doc.RemoveNode(oldNode);
                        }

                        doc.AddChildNode(docDictionary, copyNode);
                    }
                    string pathCurrentNodeInDictionary = document.GetFullNodePath(node, document.GetSchemaElement(node), true);

                    // The path is cut just after the last occurrence of the node's own name,
                    // dropping any trailing part. For example "Dict/Rec/Refs/Item" with node name
                    // "Refs" becomes "Dict/Rec/Refs".
                    int indexOfDictionary = pathCurrentNodeInDictionary.LastIndexOf(node.Name, StringComparison.Ordinal);
                    if (indexOfDictionary >= 0 && indexOfDictionary < pathCurrentNodeInDictionary.Length - node.Name.Length)
                    {
                        pathCurrentNodeInDictionary = pathCurrentNodeInDictionary.Remove(indexOfDictionary + node.Name.Length);
                    }
                    // The node is found by path, so tempNode is the copy whose children hold the
                    // existing references.
                    tempNode = doc.GetNodeByPath(doc.Xml, pathCurrentNodeInDictionary);
                }
                return doc;

            }
            catch (Exception e)
            {
                Log.Write(e);
                return null;
            }
        }

        /// <summary>
        /// Only used in single mode: items moved back to the left list are put back in their
        /// original schema or dictionary order by Index, and the list box is reordered to match.
        /// </summary>
        private void SortAllItems()
        {
            if (!AllowMultiple)
            {                
                // The comparer sorts by Index ascending. List.Sort is not stable, so items with
                // equal Index, such as those whose Index was never set, end up in no fixed order.
                AllItems.Sort((SelectableItem item1, SelectableItem item2) => { 
                    if (item1.Index < item2.Index) return -1;
                    if (item1.Index > item2.Index) return 1;
                    return 0;
                });

                int indexInListBox = 0;
                foreach (SelectableItem item in AllItems)
                {
                    // Each model's entry is moved to its sorted position, e.g. left entries with
                    // Index [2, 0] become [0, 2]. Models not found in the box are skipped and take
                    // no position.
                    int i = allItemsListBox.Items.IndexOf(item);
                    if (i != -1)
                    {
                        allItemsListBox.Items.SetIndex(i, indexInListBox++);
                    }
                }
            }
        }        

        /// <summary>
        /// Runs when the form loads. It applies the captions and the reorder setting, fills the
        /// anchorref data, then copies the models into the list boxes.
        /// </summary>
        private void SelectOrderedSetDialog_Load(object sender, EventArgs e)
        {
            allItemsLabel.Text = AllItemsText;
            selectedItemsLabel.Text = SelectedItemsText;
            // AllowReorder only hides the move buttons; whether they are enabled follows list
            // focus.
            moveUpButton.Visible = AllowReorder;
            moveDownButton.Visible = AllowReorder;
            // parameters must be set before showing; a null value throws here.
            switch (parameters[0].ToLower())
            {
                case "anchorref":
                    // Close during Load ends the dialog with a non-OK result, so nothing is
                    // written.
                    if (!FillForAnchorRef())
                    {
                        this.Close();
                    }
                    break;
            }

            // This also runs after a failed fill, before the form closes.
            FillListBoxes();
        }

        /// <summary>
        /// Moves the selected left entries to the end of the right list in single mode, or copies
        /// them in multiple mode. In single mode each moved model is removed from AllItems;
        /// SelectedItems is not changed here.
        /// </summary>
        private void addItemButton_Click(object sender, EventArgs e)
        {
            selectedItemsListBox.BeginUpdate();
            allItemsListBox.BeginUpdate();
            // SelectedIndex is kept so that after removal the selection stays at the same
            // position, or moves to the last remaining item.
            int current = allItemsListBox.SelectedIndex;
            if (current != -1)
            {
                foreach (object item in allItemsListBox.SelectedItems)
                {
                    selectedItemsListBox.Items.Add(item);
                }
                // In multiple mode items are copied and stay available on the left; in single mode
                // they are moved.
                if (!AllowMultiple)
                {
                    while (allItemsListBox.SelectedItems.Count > 0)
                    {
                        object item = allItemsListBox.SelectedItems[0];
                        // List box entries are NListBoxItem wrappers; the SelectableItem model is
                        // in Tag.
                        SelectableItem model = (SelectableItem)((NListBoxItem)item).Tag;
                        allItemsListBox.Items.Remove(item);
                        AllItems.Remove(model);

                    }
                    // For example, with 5 entries, current at 4 and two removed, 3 remain and the
                    // selection moves to index 2; with none left it becomes -1.
                    if (current >= allItemsListBox.Items.Count)
                    {
                        current = allItemsListBox.Items.Count > 0 ? allItemsListBox.Items.Count - 1 : -1;
                    }
                    allItemsListBox.SelectedIndex = current;
                }
            }
            selectedItemsListBox.EndUpdate();
            allItemsListBox.EndUpdate();
        }

        /// <summary>
        /// In multiple mode the left list stays as it is, so pressing this twice adds every entry
        /// twice.
        /// </summary>
        private void addAllItemsButton_Click(object sender, EventArgs e)
        {
            selectedItemsListBox.BeginUpdate();
            foreach (object item in allItemsListBox.Items)
            {
                selectedItemsListBox.Items.Add(item);
            }
            if (!AllowMultiple)
            {
                allItemsListBox.Items.Clear();
                AllItems.Clear();
            }
            selectedItemsListBox.EndUpdate();
        }

        /// <summary>
        /// Removes the selected right entries. In single mode they go back to the left list and
        /// AllItems and are sorted into their original order.
        /// </summary>
        private void removeItemButton_Click(object sender, EventArgs e)
        {
            selectedItemsListBox.BeginUpdate();
            allItemsListBox.BeginUpdate();
            int current = selectedItemsListBox.SelectedIndex;
            if (current != -1)
            {
                // In multiple mode items are just dropped from the right list, since they never
                // left the left list.
                if (!AllowMultiple)
                {
                    foreach (object item in selectedItemsListBox.SelectedItems)
                    {
                        allItemsListBox.Items.Add(item);
                        // The model is read from the entry's Tag, the same way addItemButton_Click
                        // reads it when removing.
                        AllItems.Add((SelectableItem)((NListBoxItem)item).Tag);
                    }
                    SortAllItems();
                }
                while (selectedItemsListBox.SelectedItems.Count > 0)
                {
                    selectedItemsListBox.Items.Remove(selectedItemsListBox.SelectedItems[0]);
                }
                if (current >= selectedItemsListBox.Items.Count)
                {
                    current = selectedItemsListBox.Items.Count > 0 ? selectedItemsListBox.Items.Count - 1 : -1;
                }
                selectedItemsListBox.SelectedIndex = current;

            }
            selectedItemsListBox.EndUpdate();
            allItemsListBox.EndUpdate();
        }

        private void removeAllItemsButton_Click(object sender, EventArgs e)
        {
            allItemsListBox.BeginUpdate();
            if (!AllowMultiple)
            {
                foreach (object item in selectedItemsListBox.Items)
                {
                    allItemsListBox.Items.Add(item);
                    AllItems.Add((SelectableItem)((NListBoxItem)item).Tag);
                }
                SortAllItems();
            }
            // In multiple mode this only drops the copies, because the left list still has every
            // item.
            selectedItemsListBox.Items.Clear();
            allItemsListBox.EndUpdate();
        }

        private void moveUpButton_Click(object sender, System.EventArgs e)
        {
            if (selectedItemsListBox.SelectedIndex != -1)
            {
                object item = selectedItemsListBox.SelectedItem;
                int index = selectedItemsListBox.SelectedIndex;
                ListBox.ObjectCollection items = selectedItemsListBox.Items;
                items.Remove(item);
                // Moving the first item up reinserts it at index 0, leaving it in place.
                if (index > 0)
                {
                    --index;
                }
                items.Insert(index, item);
                // Reselecting the moved entry keeps it selected, so repeated clicks keep moving
                // it.
                selectedItemsListBox.SelectedItem = item;
            }
        }

        private void moveDownButton_Click(object sender, System.EventArgs e)
        {
            if (selectedItemsListBox.SelectedIndex != -1)
            {
                object item = selectedItemsListBox.SelectedItem;
                int index = selectedItemsListBox.SelectedIndex;
                ListBox.ObjectCollection items = selectedItemsListBox.Items;
                items.Remove(item);
                // After removal Count is one less, so the last item is reinserted at the end and
                // stays last.
                if (index < items.Count)
                {
                    ++index;
                }
                items.Insert(index, item);
                selectedItemsListBox.SelectedItem = item;
            }
        }

        /// <summary>
        /// Turns the right list into the result. In enum mode only SelectedItems is rebuilt, and
        /// the caller reads Value. In anchorref mode, each chosen record is resolved to a record of
        /// the edited document, loaded from the database when needed. The node's reference children
        /// are then rewritten in the chosen order.
        /// </summary>
        private void buttonOk_Click(object sender, EventArgs e)
        {
            try
            {
                // Rebuild SelectedItems from the list box tags so the model follows the order the
                // user set with the move buttons, not the load order.
                SelectedItems.Clear();
                for (int i = 0; i < selectedItemsListBox.Items.Count; i++)
                {
                    SelectedItems.Add((SelectableItem)selectedItemsListBox.Items[i].Tag);
                }

                switch (parameters[0].ToLower())
                {
                    case "anchorref":
                        // Without a node there is nothing to write references into, and anchorref
                        // mode changes nothing.
                        if (node != null)
                        {
                            // previousItems records the reference order before the change, for
                            // comparison with the new order below.
                            List<CAnchor> previousItems = new List<CAnchor>();
                            foreach (XmlNodeCM child in node.ChildNodes)
                            {
                                CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchorRef(child, true);
                                if (!anchor.IsEmpty())
                                {
                                    previousItems.Add(anchor);
                                }
                            }

                            List<XmlNodeCM> dictRecords = new List<XmlNodeCM>();
                            for (int i = 0; i < selectedItemsListBox.Items.Count; i++)
                            {
                                XmlNodeCM selectedRecord = ((SelectableItem)selectedItemsListBox.Items[i].Tag).Item as XmlNodeCM;
                                CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(selectedRecord);
                                XmlNodeCM dictRecord;
                                // A record picked from a database-loaded temporary document may
                                // not exist in the edited document yet; it has to be loaded into
                                // document before a reference to it can be written.
                                if (document.GetDictionaryRecord(anchor) == null)
                                {
                                    // A full record here comes from the temporary document, so its
                                    // root record is found in document by anchor and loaded there
                                    // rather than copied.
                                    if (!XmlWithSchemaDocument.IsPartialNode(selectedRecord))
                                    {
                                        XmlNodeCM selectedNode = selectedRecord;
                                        // Walk up to the top-level record, the node whose parent
                                        // is the document itself, so the whole root record is
                                        // loaded rather than a nested fragment.
                                        for (; selectedNode != null && selectedNode.ParentNode != selectedNode.OwnerDocument; selectedNode = selectedNode.ParentNode)
                                        {
                                            ;
                                        }
                                        var dictAnchor = XmlWithSchemaDocument.GetRecordAnchor(selectedNode, true);
                                        var anchorRefAnchor = XmlWithSchemaDocument.GetRecordAnchor(selectedRecord, true);
                                        // A root record without its own anchor falls back to the
                                        // anchor of the selected record.
                                        var rootAnchorToLoad = dictAnchor.IsEmpty() ? anchorRefAnchor : dictAnchor;
                                        var temp = document.GetDictionaryRecord(rootAnchorToLoad);
                                        // A partial node has only identity data loaded; it is
                                        // completed by LoadNodeAndReferenced, and it is fetched
                                        // from the database first only when absent altogether.
                                        if (temp == null || XmlWithSchemaDocument.IsPartialNode(temp))
                                        {
                                            XmlNodeCM dict = XmlWithSchemaDocument.GetDictionary(document.Xml,
                                                                                                 dictionaryName);
                                            if (dict != null)
                                            {
                                                var anchors = new List<CAnchor>() {rootAnchorToLoad};
                                                if (temp == null)
                                                {
                                                    // Only the one root record is loaded from the
                                                    // database into the document's dictionary, selected
                                                    // by its anchor.
                                                    document.LoadDictionaryByFilterFromDB(dict, anchors, true, false, document.IsPartialMode);
                                                }
                                                // An existing partial record is completed in place.
                                                // Otherwise the record just loaded is looked up by
                                                // the same anchor.
                                                XmlNodeCM node = temp ?? document.GetDictionaryRecord(rootAnchorToLoad);
                                                document.LoadNodeAndReferenced(dict, ref node, false);
                                                // Re-resolve by anchor because the loaded record is
                                                // a different node instance from the one shown in
                                                // the list.
                                                selectedRecord = document.GetDictionaryRecord(anchorRefAnchor);
                                            }
                                            else
                                            {
                                                // With no dictionary node in the document the record
                                                // cannot be loaded; a null record is skipped below
                                                // and no reference is written for it.
                                                selectedRecord = null;
                                            }
                                        }
                                        else
                                        {
                                            selectedRecord = document.GetDictionaryRecord(anchorRefAnchor);
                                        }
                                    }
                                    else
                                    {
                                        // A partial record is completed where it is.
                                        // LoadNodeAndReferenced may replace loadedNode through
                                        // ref, and the replacement is used.
                                        XmlNodeCM loadedNode = selectedRecord;
                                        if (selectedRecord != null)
                                        {
                                            document.LoadNodeAndReferenced(selectedRecord.ParentNode, ref loadedNode, false);
                                        }
                                        selectedRecord = loadedNode;
                                    }
                                }

                                // Records that could not be resolved are dropped, so the written
                                // collection can be shorter than the selected list.
                                if (selectedRecord != null)
                                {
                                    dictRecords.Add(selectedRecord);
                                }
                            }

                            // If any previously chosen reference now sits at a different position,
                            // every old reference node is removed before the collection is
                            // rewritten, so the new order is written from scratch. When positions
                            // match or a reference is new, the existing nodes are left for
                            // ChangeReferencesCollection to reconcile.
                            for (int i = 0; i < SelectedItems.Count; i++)
                            {
                                CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor((XmlNodeCM)SelectedItems[i].Item, true);
                                int modelIndex = previousItems.IndexOf(anchor);
                                // modelIndex equal to i means the item kept its place; -1 means it
                                // was not referenced before. Neither forces a rebuild.
                                if (modelIndex != i && modelIndex != -1)
                                {
                                    // For example, previous [A, B] and new [A, B, C] keep their
                                    // positions and nothing is removed. New [B, A] finds B at 1
                                    // instead of 0 and removes both old references.
                                    foreach (CAnchor item in previousItems)
                                    {
                                        document.RemoveNode(XmlWithSchemaDocument.FindAnchorRef(node, item));
                                    }
                                    break;
                                }
                            }

                            // The resolved records are passed in right-list order, minus any that
                            // could not be resolved.
                            document.ChangeReferencesCollection(node, dictRecords);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors are shown but the dialog still closes with OK, because buttonOk has
                // DialogResult.OK set in the designer.
                MessagesGUI.MessageBox(this, ex.Message, Messages.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Lists the records whose filter field contains the typed text. Every match goes to the
        /// left list, and the right list is emptied by FillListBoxes.
        /// </summary>
        private void applyButton_Click(object sender, EventArgs e)
        {            
            AllItems.Clear();
            SelectedItems.Clear();
            try
            {
                string anchorRefFilter = document.GetSchemaAttributeInternal(referenceSchema, "Lanlara:AnchorFilter", null).Trim('{', '}');
                XmlNodeCM anchorRefNode = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(tmpNode, anchorRef) : tmpDocument.GetNode(anchorRef);
                XPathNavigator navigator = anchorRefNode.CreateNavigator();

                // Apply keeps records of the same name as the anchor node whose filter field
                // contains the typed text.
                string expression = string.Format("../{0}[contains(./{1},{2})]", anchorRefNode.Name, anchorRefFilter, XPathStringBuilder.QuoteXPathAttributeString(filterTextBox.Text));
                XPathExpression compiled = navigator.Compile(expression);
                XPathNodeIterator iterator = navigator.Select(compiled);
                while (iterator.MoveNext())
                {
                    anchorRefNode = iterator.Current != null
                                                ? iterator.Current.UnderlyingObject as XmlNodeCM
                                                : null;
                    if (anchorRefNode != null && !XmlWithSchemaDocument.GetXmlAttribute(anchorRefNode, "Lanlara:Omit", false))
                    {
                        // Index is left at 0, so SortAllItems cannot restore an order among these
                        // items.
                        SelectableItem item = new SelectableItem()
                        {
                            Item = anchorRefNode,
                            Text = tmpDocument.GetNodeUINameInternal(anchorRefNode, tmpDocument.GetSchemaElement(anchorRefNode), false, null),
                        };
                        AllItems.Add(item);
                    }
                }

                FillListBoxes();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Refills both lists for the chosen filter value. It first runs when FillFilteredAnchorRef
        /// sets the index to 0, and Load then copies the same models into the boxes again.
        /// </summary>
        private void filterComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            AllItems.Clear();
            SelectedItems.Clear();
            try
            {
                List<CAnchor> chosen = new List<CAnchor>();
                foreach (XmlNodeCM child in tmpNode.ChildNodes)
                {
                    CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchorRef(child, true);
                    if (!anchor.IsEmpty())
                    {
                        chosen.Add(anchor);
                    }
                }
                string anchorRefFilter = tmpDocument.GetSchemaAttributeInternal(referenceSchema, "Lanlara:AnchorFilter", null).Trim('{', '}');
                XmlNodeCM anchorRefNode = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(tmpNode, anchorRef) : tmpDocument.GetNode(anchorRef);
                XPathNavigator navigator = anchorRefNode.CreateNavigator();

                // Enumeration filters compare the field value; reference filters match the field's
                // reference attribute against the chosen record's anchor.
                if (tmpDocument.IsEnumInternal(filterFieldNodeSchema))
                {
                    // Matches records whose field equals the entry's string form, with the form
                    // ../Rec[Field=value] and the value quoted as a literal.
                    string expression = string.Format("../{0}[{1}={2}]", anchorRefNode.Name, anchorRefFilter, XPathStringBuilder.QuoteXPathAttributeString(filterComboBox.Items[filterComboBox.SelectedIndex].ToString()));
                    XPathExpression compiled = navigator.Compile(expression);
                    XPathNodeIterator iterator = navigator.Select(compiled);
                    while (iterator.MoveNext())
                    {
                        anchorRefNode = iterator.Current != null
                                                    ? iterator.Current.UnderlyingObject as XmlNodeCM
                                                    : null;
                        if (anchorRefNode != null && !XmlWithSchemaDocument.GetXmlAttribute(anchorRefNode, "Lanlara:Omit", false))
                        {
                            CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(anchorRefNode, true);
                            SelectableItem item = new SelectableItem()
                            {
                                Item = anchorRefNode,
                                Text = tmpDocument.GetNodeUINameInternal(anchorRefNode, tmpDocument.GetSchemaElement(anchorRefNode), false, null),
                            };
                            if (!anchor.IsEmpty() && chosen.Contains(anchor))
                            {
                                SelectedItems.Add(item);
                                if (AllowMultiple)
                                {
                                    AllItems.Add(item);
                                }
                            }
                            else
                            {
                                AllItems.Add(item);
                            }
                        }
                    }
                }
                else
                {
                    XmlNodeCM nodeField = ((SelectableItem)filterComboBox.Items[filterComboBox.SelectedIndex].Tag).Item as XmlNodeCM;
                    CAnchor nodeAnchor = XmlWithSchemaDocument.GetRecordAnchor(nodeField, true);
                    // The expression ends at the field, ../Rec/Field[@attr='anchor'], where attr
                    // is the short name of the AnchorRef attribute. It therefore lists the
                    // matching field nodes themselves, not their records.
                    string expression = string.Format("../{0}/{1}[@{2}='{3}']", anchorRefNode.Name, anchorRefFilter, SchemeAttributes.GetShortName("Lanlara:AnchorRef"), nodeAnchor);

                    XPathExpression compiled = navigator.Compile(expression);
                    XPathNodeIterator iterator = navigator.Select(compiled);
                    while (iterator.MoveNext())
                    {
                        anchorRefNode = iterator.Current != null
                                                    ? iterator.Current.UnderlyingObject as XmlNodeCM
                                                    : null;
                        if (anchorRefNode != null && !XmlWithSchemaDocument.GetXmlAttribute(anchorRefNode, "Lanlara:Omit", false))
                        {
                            CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(anchorRefNode, true);
                            SelectableItem item = new SelectableItem()
                            {
                                Item = anchorRefNode,
                                Text = tmpDocument.GetNodeUINameInternal(anchorRefNode, tmpDocument.GetSchemaElement(anchorRefNode), false, null),
                            };
                            if (!anchor.IsEmpty() && chosen.Contains(anchor))
                            {
                                SelectedItems.Add(item);
                                if (AllowMultiple)
                                {
                                    AllItems.Add(item);
                                }
                            }
                            else
                            {
                                AllItems.Add(item);
                            }
                        }
                    }
                }
                FillListBoxes();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        private void SelectOrderedSetDialog_SizeChanged(object sender, EventArgs e)
        {
            // The left panel keeps 5/9 of the width; for a 518-pixel panel that is 287 pixels.
            panel2.Width = 5 * panel1.Width / 9;
        }

        /// <summary>
        /// A double-click acts like the arrow buttons. The handlers do not use their arguments, so
        /// null is passed.
        /// </summary>
        private void allItemsListBox_DoubleClick(object sender, EventArgs e)
        {
            this.addItemButton_Click(null,null);
        }

        private void selectedItemsListBox_DoubleClick(object sender, EventArgs e)
        {
            this.removeItemButton_Click(null, null);
        }

        /// <summary>
        /// Reordering only applies to the right list, so the move buttons are enabled only while it
        /// has focus.
        /// </summary>
        private void selectedItemsListBox_Enter(object sender, EventArgs e)
        {
            moveUpButton.Enabled = true;
            moveDownButton.Enabled = true;
        }

        /// <summary>
        /// Focus on the left list disables the move buttons, the same state the designer gives
        /// them.
        /// </summary>
        private void allItemsListBox_Enter(object sender, EventArgs e)
        {
            moveUpButton.Enabled = false;
            moveDownButton.Enabled = false; 
        }


	    #region Чтоб не находило только по первым буквам

        /// <summary>
        /// Если все items в списке, то при вводе текста в textbox фильтрация идёт по вхождению введённой последовательности, а не по началу
        /// </summary>
        private void quickFindAllTextBox_TextChanged(object sender, EventArgs e)
        {
            // Selects the first item whose text contains the typed text anywhere, ignoring case;
            // an empty box changes nothing.
            if (quickFindAllTextBox.Text != "")
            {
                foreach (NListBoxItem item in allItemsListBox.Items)
                {
                    SelectableItem model = item.Tag as SelectableItem;
                    if (model != null)
                    {
                        if (model.ToString().IndexOf(quickFindAllTextBox.Text, StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            allItemsListBox.SelectedItems.Clear();
                            allItemsListBox.SelectedItem = item;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Если выбранные items в списке, то при вводе текста в textbox фильтрация идёт по вхождению введённой последовательности, а не по началу
        /// </summary>
        private void quickFindVisibleTextBox_TextChanged(object sender, EventArgs e)
        {
            // The same search on the right list: a match replaces the current selection with that
            // one entry.
            if (quickFindVisibleTextBox.Text != "")
            {
                foreach (NListBoxItem item in selectedItemsListBox.Items)
                {
                    SelectableItem model = item.Tag as SelectableItem;
                    if (model != null)
                    {
                        if (model.ToString().IndexOf(quickFindVisibleTextBox.Text, StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            selectedItemsListBox.SelectedItems.Clear();
                            selectedItemsListBox.SelectedItem = item;
                            break;
                        }
                    }
                }
            }
        }

	    #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The left panel holds the available list, its quick-find box, and the arrow and move
        /// buttons. The right panel fills the remaining width with the chosen list. The filter
        /// group stays hidden at the bottom left until FillFilteredAnchorRef shows it. Both lists
        /// allow extended multi-selection, and OK and Cancel carry dialog results, so clicking
        /// either closes the form.
        /// </summary>
        private void InitializeComponent()
        {
            this.nDecorator1 = new NDecorator();
            this.panel1 = new Panel();
            this.panel3 = new Panel();
            this.selectedItemsListBox = new NListBox();
            this.quickFindVisibleTextBox = new TextBoxWithPrompt();
            this.selectedItemsLabel = new Label();
            this.panel2 = new Panel();
            this.quickFindAllTextBox = new TextBoxWithPrompt();
            this.allItemsListBox = new NListBox();
            this.addItemButton = new NButton();
            this.moveDownButton = new NButton();
            this.addAllItemsButton = new NButton();
            this.moveUpButton = new NButton();
            this.allItemsLabel = new Label();
            this.removeAllItemsButton = new NButton();
            this.removeItemButton = new NButton();
            this.filterGroupBox = new NGroupBox();
            this.filterTextBox = new NTextBox();
            this.applyButton = new NButton();
            this.filterComboBox = new NComboBox();
            this.buttonCancel = new NButton();
            this.buttonOk = new NButton();
            ((ISupportInitialize)(this.nDecorator1)).BeginInit();
            this.nDecorator1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.panel3.SuspendLayout();
            this.panel2.SuspendLayout();
            this.filterGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // nDecorator1
            // 
            this.nDecorator1.Controls.Add(this.panel1);
            this.nDecorator1.Controls.Add(this.filterGroupBox);
            this.nDecorator1.Controls.Add(this.buttonCancel);
            this.nDecorator1.Controls.Add(this.buttonOk);
            this.nDecorator1.Dock = DockStyle.Fill;
            this.nDecorator1.Location = new Point(0, 0);
            this.nDecorator1.Name = "nDecorator1";
            this.nDecorator1.Size = new Size(526, 494);
            this.nDecorator1.TabIndex = 0;
            this.nDecorator1.Text = "nDecorator1";
            // 
            // panel1
            // 
            this.panel1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.panel1.BackColor = Color.Transparent;
            this.panel1.Controls.Add(this.panel3);
            this.panel1.Controls.Add(this.panel2);
            this.panel1.Location = new Point(4, 4);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(518, 429);
            this.panel1.TabIndex = 16;
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.selectedItemsListBox);
            this.panel3.Controls.Add(this.quickFindVisibleTextBox);
            this.panel3.Controls.Add(this.selectedItemsLabel);
            this.panel3.Dock = DockStyle.Fill;
            this.panel3.Location = new Point(299, 0);
            this.panel3.Name = "panel3";
            this.panel3.Size = new Size(219, 429);
            this.panel3.TabIndex = 1;
            // 
            // selectedItemsListBox
            // 
            this.selectedItemsListBox.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.selectedItemsListBox.Font = new Font("Courier New", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.selectedItemsListBox.Location = new Point(0, 60);
            this.selectedItemsListBox.Name = "selectedItemsListBox";
            this.selectedItemsListBox.SelectionMode = SelectionMode.MultiExtended;
            this.selectedItemsListBox.Size = new Size(216, 344);
            this.selectedItemsListBox.TabIndex = 9;
            this.selectedItemsListBox.DoubleClick += new EventHandler(this.selectedItemsListBox_DoubleClick);
            this.selectedItemsListBox.Enter += new EventHandler(this.selectedItemsListBox_Enter);
            // 
            // quickFindVisibleTextBox
            // 
            this.quickFindVisibleTextBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.quickFindVisibleTextBox.CustomCopyPasteKeyHandle = false;
            this.quickFindVisibleTextBox.DelayedChangedEventTimeout = 500;
            this.quickFindVisibleTextBox.EnableDelayedChangedEvent = false;
            this.quickFindVisibleTextBox.Location = new Point(0, 26);
            this.quickFindVisibleTextBox.Name = "quickFindVisibleTextBox";
            this.quickFindVisibleTextBox.Prompt = "";
            this.quickFindVisibleTextBox.Size = new Size(216, 18);
            this.quickFindVisibleTextBox.TabIndex = 14;
            this.quickFindVisibleTextBox.TrimWhenPaste = false;
            this.quickFindVisibleTextBox.TextChanged += new EventHandler(this.quickFindVisibleTextBox_TextChanged);
            // 
            // selectedItemsLabel
            // 
            this.selectedItemsLabel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.selectedItemsLabel.BackColor = Color.Transparent;
            this.selectedItemsLabel.Location = new Point(0, 5);
            this.selectedItemsLabel.Name = "selectedItemsLabel";
            this.selectedItemsLabel.Size = new Size(213, 18);
            this.selectedItemsLabel.TabIndex = 8;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.quickFindAllTextBox);
            this.panel2.Controls.Add(this.allItemsListBox);
            this.panel2.Controls.Add(this.addItemButton);
            this.panel2.Controls.Add(this.moveDownButton);
            this.panel2.Controls.Add(this.addAllItemsButton);
            this.panel2.Controls.Add(this.moveUpButton);
            this.panel2.Controls.Add(this.allItemsLabel);
            this.panel2.Controls.Add(this.removeAllItemsButton);
            this.panel2.Controls.Add(this.removeItemButton);
            this.panel2.Dock = DockStyle.Left;
            this.panel2.Location = new Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(299, 429);
            this.panel2.TabIndex = 0;
            // 
            // quickFindAllTextBox
            // 
            this.quickFindAllTextBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.quickFindAllTextBox.CustomCopyPasteKeyHandle = false;
            this.quickFindAllTextBox.DelayedChangedEventTimeout = 500;
            this.quickFindAllTextBox.EnableDelayedChangedEvent = false;
            this.quickFindAllTextBox.Location = new Point(4, 26);
            this.quickFindAllTextBox.Name = "quickFindAllTextBox";
            this.quickFindAllTextBox.Prompt = "";
            this.quickFindAllTextBox.Size = new Size(208, 18);
            this.quickFindAllTextBox.TabIndex = 12;
            this.quickFindAllTextBox.TrimWhenPaste = false;
            this.quickFindAllTextBox.TextChanged += new EventHandler(this.quickFindAllTextBox_TextChanged);
            // 
            // allItemsListBox
            // 
            this.allItemsListBox.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.allItemsListBox.Font = new Font("Courier New", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.allItemsListBox.Location = new Point(4, 60);
            this.allItemsListBox.Name = "allItemsListBox";
            this.allItemsListBox.SelectionMode = SelectionMode.MultiExtended;
            this.allItemsListBox.Size = new Size(208, 344);
            this.allItemsListBox.TabIndex = 1;
            this.allItemsListBox.DoubleClick += new EventHandler(this.allItemsListBox_DoubleClick);
            this.allItemsListBox.Enter += new EventHandler(this.allItemsListBox_Enter);
            // 
            // addItemButton
            // 
            this.addItemButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.addItemButton.Location = new Point(218, 119);
            this.addItemButton.Name = "addItemButton";
            this.addItemButton.Size = new Size(75, 23);
            this.addItemButton.TabIndex = 2;
            this.addItemButton.Text = ">";
            this.addItemButton.UseVisualStyleBackColor = false;
            this.addItemButton.Click += new EventHandler(this.addItemButton_Click);
            // 
            // moveDownButton
            // 
            this.moveDownButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.moveDownButton.Enabled = false;
            this.moveDownButton.Location = new Point(218, 323);
            this.moveDownButton.Name = "moveDownButton";
            this.moveDownButton.Size = new Size(75, 23);
            this.moveDownButton.TabIndex = 7;
            this.moveDownButton.Text = "%MoveDown_Nevron%";
            this.moveDownButton.UseVisualStyleBackColor = false;
            this.moveDownButton.Click += new EventHandler(this.moveDownButton_Click);
            // 
            // addAllItemsButton
            // 
            this.addAllItemsButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.addAllItemsButton.Location = new Point(218, 148);
            this.addAllItemsButton.Name = "addAllItemsButton";
            this.addAllItemsButton.Size = new Size(75, 23);
            this.addAllItemsButton.TabIndex = 3;
            this.addAllItemsButton.Text = ">>";
            this.addAllItemsButton.UseVisualStyleBackColor = false;
            this.addAllItemsButton.Click += new EventHandler(this.addAllItemsButton_Click);
            // 
            // moveUpButton
            // 
            this.moveUpButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.moveUpButton.Enabled = false;
            this.moveUpButton.Location = new Point(218, 294);
            this.moveUpButton.Name = "moveUpButton";
            this.moveUpButton.Size = new Size(75, 23);
            this.moveUpButton.TabIndex = 6;
            this.moveUpButton.Text = "%MoveUp_Nevron%";
            this.moveUpButton.UseVisualStyleBackColor = false;
            this.moveUpButton.Click += new EventHandler(this.moveUpButton_Click);
            // 
            // allItemsLabel
            // 
            this.allItemsLabel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.allItemsLabel.BackColor = Color.Transparent;
            this.allItemsLabel.Location = new Point(3, 5);
            this.allItemsLabel.Name = "allItemsLabel";
            this.allItemsLabel.Size = new Size(209, 18);
            this.allItemsLabel.TabIndex = 0;
            // 
            // removeAllItemsButton
            // 
            this.removeAllItemsButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.removeAllItemsButton.Location = new Point(218, 221);
            this.removeAllItemsButton.Name = "removeAllItemsButton";
            this.removeAllItemsButton.Size = new Size(75, 23);
            this.removeAllItemsButton.TabIndex = 5;
            this.removeAllItemsButton.Text = "<<";
            this.removeAllItemsButton.UseVisualStyleBackColor = false;
            this.removeAllItemsButton.Click += new EventHandler(this.removeAllItemsButton_Click);
            // 
            // removeItemButton
            // 
            this.removeItemButton.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.removeItemButton.Location = new Point(218, 192);
            this.removeItemButton.Name = "removeItemButton";
            this.removeItemButton.Size = new Size(75, 23);
            this.removeItemButton.TabIndex = 4;
            this.removeItemButton.Text = "<";
            this.removeItemButton.UseVisualStyleBackColor = false;
            this.removeItemButton.Click += new EventHandler(this.removeItemButton_Click);
            // 
            // filterGroupBox
            // 
            this.filterGroupBox.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.filterGroupBox.BackColor = Color.Transparent;
            this.filterGroupBox.Controls.Add(this.filterTextBox);
            this.filterGroupBox.Controls.Add(this.applyButton);
            this.filterGroupBox.Controls.Add(this.filterComboBox);
            this.filterGroupBox.Location = new Point(4, 439);
            this.filterGroupBox.Name = "filterGroupBox";
            this.filterGroupBox.Size = new Size(260, 47);
            this.filterGroupBox.Style = default(GroupBoxStyle);
            this.filterGroupBox.TabIndex = 14;
            this.filterGroupBox.TabStop = false;
            this.filterGroupBox.Visible = false;
            // 
            // filterTextBox
            // 
            this.filterTextBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)));
            this.filterTextBox.Location = new Point(4, 16);
            this.filterTextBox.Name = "filterTextBox";
            this.filterTextBox.Size = new Size(187, 18);
            this.filterTextBox.TabIndex = 0;
            this.filterTextBox.Visible = false;
            // 
            // applyButton
            // 
            this.applyButton.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.applyButton.Location = new Point(197, 14);
            this.applyButton.Name = "applyButton";
            this.applyButton.Size = new Size(57, 23);
            this.applyButton.TabIndex = 1;
            this.applyButton.Text = "%DialogOk%";
            this.applyButton.UseVisualStyleBackColor = false;
            this.applyButton.Visible = false;
            this.applyButton.Click += new EventHandler(this.applyButton_Click);
            // 
            // filterComboBox
            // 
            this.filterComboBox.DropDownWidth = 187;
            this.filterComboBox.Location = new Point(4, 14);
            this.filterComboBox.Name = "filterComboBox";
            this.filterComboBox.Size = new Size(187, 20);
            this.filterComboBox.TabIndex = 3;
            this.filterComboBox.Visible = false;
            this.filterComboBox.SelectedIndexChanged += new EventHandler(this.filterComboBox_SelectedIndexChanged);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(447, 455);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 23);
            this.buttonCancel.TabIndex = 11;
            this.buttonCancel.Text = "%DialogCancel%";
            this.buttonCancel.UseVisualStyleBackColor = false;
            // 
            // buttonOk
            // 
            this.buttonOk.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.buttonOk.DialogResult = DialogResult.OK;
            this.buttonOk.Location = new Point(366, 455);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new Size(75, 23);
            this.buttonOk.TabIndex = 10;
            this.buttonOk.Text = "%DialogOk%";
            this.buttonOk.UseVisualStyleBackColor = false;
            this.buttonOk.Click += new EventHandler(this.buttonOk_Click);
            // 
            // SelectOrderedSetDialog
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(526, 494);
            this.Controls.Add(this.nDecorator1);
            this.MinimumSize = new Size(500, 500);
            this.Name = "SelectOrderedSetDialog";
            this.ShowCaptionImage = true;
            this.ShowIcon = true;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "SelectOrderedMultipleDialog";
            this.Load += new EventHandler(this.SelectOrderedSetDialog_Load);
            this.SizeChanged += new EventHandler(this.SelectOrderedSetDialog_SizeChanged);
            ((ISupportInitialize)(this.nDecorator1)).EndInit();
            this.nDecorator1.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.filterGroupBox.ResumeLayout(false);
            this.ResumeLayout(false);
        }

	    /// <summary>
	    /// List entry model: Item is the node or enum string written back, Text is shown, Index is
	    /// the original order used to restore the left list.
	    /// </summary>
	    public class SelectableItem
        {
            /// <summary>
            /// A record node in anchorref mode, the value string in enum mode, and unset for
            /// enumeration filter entries.
            /// </summary>
            public object Item { get; set; }
            public string Text { get; set; }
            /// <summary>
            /// Stays 0 when not set, as for chosen enum values that match no facet exactly and for
            /// Apply results.
            /// </summary>
            public int Index { get; set; }

            /// <summary>
            /// The list boxes show this Text, and the quick-find search matches against it.
            /// </summary>
            public override string ToString()
            {
                return Text;
            }
        };
    }
}
