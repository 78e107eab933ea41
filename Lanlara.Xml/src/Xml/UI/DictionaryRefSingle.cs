/*
 * A modal dialog that lets the user choose one dictionary record as the target of a reference node
 * in an XmlWithSchemaDocument. The constructor picks one of two modes. In paged mode, FillPartial
 * pulls one page of record summaries from the database connection into entities, and FillListbox
 * shows them. In filtered mode, the Load handler runs FillWithFilter. That method builds a
 * separate document with LoadFromDatabase and fills the list from the AnchorFilter or AnchorXPath
 * schema attribute, or from the whole dictionary. The filter combo box and the apply button then
 * re-query that temporary document through tmpDocument and tmpReference. On OK, the anchor in the
 * selected row's DictionaryItem is resolved in the main document, loading the record first if
 * needed, and passed to ChangeReference.
 */
using System;
using System.Collections.Generic;
using CodePlex.XPathParser;
using Nevron.UI.WinForm.Controls;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using Lanlara.ConfigMaster.Attributes;
using Lanlara.DB;
using Lanlara.LogRoute;
using Nevron.GraphicsCore;
using Nevron.UI;
using System.Globalization;

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// The dialog applies the choice itself through document.ChangeReference before it closes;
    /// SelectedDictionaryNode only exposes the record that was resolved on OK.
    /// </summary>
    public class DictionaryRefSingle : LocalizableDialog
    {
	    /// <summary>Class <c>DictionaryItem</c> is container 
	    /// used as list box item for storing anchor and textual value</summary>
	    private class DictionaryItem
	    {
		    /// <summary>
		    /// Display text of the row: a UI name built from the node, or the identity string of a
		    /// database record in paged mode.
		    /// </summary>
		    public string AsString { get; set; }
		    /// <summary>
		    /// Anchor of the record the row stands for; buttonOK looks the record up by it. It is
		    /// left unset for enumeration values in the filter combo box.
		    /// </summary>
		    public CAnchor Anchor { get; set; }
		    /// <summary>
		    /// Returning AsString lets the item show its text wherever it is rendered through
		    /// ToString, as in filterComboBox.
		    /// </summary>
		    public override string ToString() { return AsString; }
	    }

        /// <summary>
        /// Serves as page size, paging threshold and cap on identity-filter hits. For example, 450
        /// records in the database give MaxPage 2, that is pages 0 to 2.
        /// </summary>
        private const int numberOfRecordsForCache = 200;

        private Nevron.UI.WinForm.Controls.NButton buttonOK;
        private Nevron.UI.WinForm.Controls.NButton buttonCancel;
        private Nevron.UI.WinForm.Controls.NListBox listBox;
        private Nevron.UI.WinForm.Controls.NComboBox filterComboBox;
        private Nevron.UI.WinForm.Controls.NTextBox filterTextBox;
        private Nevron.UI.WinForm.Controls.NButton applyButton;
        private Nevron.UI.WinForm.Controls.NGroupBox filterGroupBox;
	    private Nevron.UI.WinForm.Controls.NDecorator NDecorator1;
	    private NodePageNavigator nodePageNavigator;
        /// <summary>
        /// Main document being edited; the final record lookup and ChangeReference both act on it,
        /// never on tmpDocument.
        /// </summary>
        private readonly XmlWithSchemaDocument document;
        /// <summary>
        /// Set only in buttonOK; it stays null unless a record row was chosen.
        /// </summary>
        private XmlNodeCM selectedDictionaryNode;
	    /// <summary>
	    /// Reference node being edited; its schema's MinOccurs and MaxOccurs decide whether an
	    /// empty entry heads the list.
	    /// </summary>
	    private readonly XmlNodeCM reference;
	    private readonly XmlSchemaElement referenceSchema;
	    /// <summary>
	    /// Path to the dictionary records. A path containing ".." is resolved relative to the
	    /// reference node; any other path is resolved from the document.
	    /// </summary>
	    private readonly string anchorRef;
        /// <summary>
        /// First node matched by a braced AnchorFilter path; its schema decides which filter
        /// control is shown.
        /// </summary>
        private XmlNodeCM filterFieldNode;
        private XmlSchemaElement filterFieldNodeSchema;
        /// <summary>
        /// Filled only by FillPartial from cachedRecords and rendered by FillListbox; it is cleared
        /// for every page.
        /// </summary>
        private readonly List<DictionaryItem> entities = new List<DictionaryItem>();
        private List<DB.ConfigDBRecordBase> cachedRecords;
        private readonly string dictionaryName;
        /// <summary>
        /// Null means plain paging. A list of record ids means FillPartial fetches exactly those
        /// records instead of a page.
        /// </summary>
        private List<CAnchor> filterNodePage;
        /// <summary>
        /// Anchor the reference currently points to; the fill methods select the row whose anchor
        /// equals it.
        /// </summary>
        private CAnchor currentAnchorRef;
        private readonly XmlSchemaElement dictionarySchema;
        /// <summary>
        /// Final value is fixed in the constructor; when true, the Load handler skips
        /// FillWithFilter.
        /// </summary>
        private readonly bool usePaging;
        // Документ и ссылка, по которым строится фильтр
        private XmlWithSchemaDocument tmpDocument;
        /// <summary>
        /// Copy of the reference inside tmpDocument, or null if the path lookup in LoadFromDatabase
        /// fails.
        /// </summary>
        private XmlNodeCM tmpReference;

        /// <summary>The constructor.</summary>
        /// <param name="doc">Source document.</param>
        /// <param name="anchorRef">Reference to dictionary.</param>
        /// <param name="currentRef">Existed node.</param>
        public DictionaryRefSingle(XmlWithSchemaDocument doc, string anchorRef, XmlNodeCM currentRef)
        {
			// Must come first: the rest of the constructor adds items to listBox and configures
			// nodePageNavigator.
			this.InitializeComponent();

			// make sure localization is applied
	        Localize();

            this.document = doc;
		    reference = currentRef;
		    referenceSchema = document.GetSchemaElement(reference);
            this.anchorRef = anchorRef;

            tmpDocument = document;
		    tmpReference = reference;
            // Read before any list is filled so that FillListbox can preselect the current record.
            this.currentAnchorRef = XmlWithSchemaDocument.GetRecordAnchorRef(currentRef, true);
			// If neither lookup finds the dictionary node, the constructor reports
			// CannotSelectFromEmptyDict through MessagesGUI.ThrowMessage.
			XmlNodeCM dictionaryNode = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(currentRef, anchorRef) : doc.GetNode(anchorRef);
			if (dictionaryNode == null)
                MessagesGUI.ThrowMessage("CannotSelectFromEmptyDict");

            // An optional single reference (minOccurs 0, maxOccurs 1) gets an empty entry at index
            // 0, which shifts every record row down by one; buttonOK's index checks rely on that
            // offset.
            if (referenceSchema.MinOccurs == 0 && referenceSchema.MaxOccurs == 1)
            {
				this.listBox.Items.Add(Messages.Get("EmptyNode"));
            }

            // anchorRef names a record element, so its schema parent is taken as the dictionary's
            // schema.
            this.dictionarySchema = XmlWithSchemaDocument.GetSchemaChild(document.SchemaRoot, anchorRef);
            this.dictionarySchema = XmlWithSchemaDocument.GetSchemaParent(this.dictionarySchema);

            if (!string.IsNullOrEmpty(anchorRef))
            {
                // The dictionary name is the second-to-last segment, with either slash accepted:
                // "Dicts/Colors/Color" gives "Colors". With fewer than two segments it stays null,
                // and FillPartial then does nothing.
                var pathSegments = anchorRef.Split(new[] { '\\', '/' });
                if (pathSegments.Length >= 2)
                    this.dictionaryName = pathSegments[pathSegments.Length - 2];
            }
            // && binds tighter than ||, so partial mode alone turns paging on. Otherwise paging
            // needs no AnchorXPath, no AnchorFilter and a database connection that is not MS
            // Access.
            usePaging = string.IsNullOrEmpty(document.GetSchemaAttributeInternal(referenceSchema, "Lanlara:AnchorXPath", null)) &&
				string.IsNullOrEmpty(document.GetSchemaAttributeInternal(referenceSchema, "Lanlara:AnchorFilter", null)) &&
				document.DBConnection != null && !document.DBConnection.IsMSAccess || document.IsPartialMode;
            if (usePaging)
            {
                this.nodePageNavigator.Visible = true;
                // Records are counted only for a dictionary or a DatabaseTable element; any other
                // element counts as 0, which switches paging off below.
                var isDic = XmlWithSchemaDocument.IsDictionary(dictionarySchema) || document.GetSchemaAttributeInternal(dictionarySchema, "Lanlara:DatabaseTable", false);
                var totalRecords = isDic ? document.DBConnection.GetNumberOfRecords(this.dictionaryName) : 0;
                var dictionary = XmlWithSchemaDocument.GetDictionary(document.Xml, this.dictionaryName);
                // Number of records already present in the main document's copy of the dictionary.
                var allRecords = dictionary == null || !dictionary.HasChildNodes ? 0 : dictionary.ChildNodes.Count;
                // если было выбрано слишком много элементов, переключаться в режим разбиения на страницы
                if ((totalRecords) > allRecords && totalRecords > numberOfRecordsForCache && !document.DBConnection.IsMSAccess)
                {
                    this.nodePageNavigator.OnPageValueChanged += nodePageNavigator_OnPageValueChanged;
                    this.nodePageNavigator.OnApplyFilterButtonClicked += nodePageNavigator_OnApplyFilterButtonClicked;
                    // The last page is zero-based and rounded up: 400 records give 2 + 0 - 1 = 1,
                    // and 401 give 2 + 1 - 1 = 2.
                    this.nodePageNavigator.MaxPage = totalRecords / numberOfRecordsForCache + (totalRecords % numberOfRecordsForCache > 0 ? 1 : 0) - 1;
                    // Loads page nodePageNavigator.CurrentPage, which InitializeComponent sets to
                    // 0.
                    this.FillPartial();
                }
                else
                {
                    usePaging = false;
                    this.nodePageNavigator.Visible = false;
				}
            }
            listBox.Select();
        }

        /// <summary>
        /// Заполняет список записями словаря, загруженными для текущей страницы
        /// </summary>
        protected void FillListbox()
        {
            try
            {
                // The wait cursor is set on whatever form is active and restored in the finally
                // block, even if filling fails.
                if (Form.ActiveForm != null) Form.ActiveForm.Cursor = Cursors.WaitCursor;

                this.listBox.BeginUpdate();
                this.listBox.Items.Clear();
                // Items.Clear removed the constructor's empty entry, so it is added again to keep
                // the index offset.
                if (referenceSchema.MinOccurs == 0 && referenceSchema.MaxOccurs == 1)
                    this.listBox.Items.Add(Messages.Get("EmptyNode"));

                // Если надо выбрать элемент из списка, запомним его здесь
                int selectedIndex = this.listBox.Items.Count;

                // In paged mode, rows carry only the anchor and identity text from the database
                // record, not a node.
                foreach (var entity in entities)
                {
                    var listBoxItem = new NListBoxItem(entity.AsString) { Tag = entity };
                    this.listBox.Items.Add(listBoxItem);
                    // Anchors are compared with ==, which is resolved by CAnchor's own operator.
                    // selectedIndex starts after the empty entry, so it matches the listbox index.
                    if (entity.Anchor == currentAnchorRef)
                    {
                        // When no anchor matches, no row is selected after the Clear above.
                        listBox.SelectedIndex = selectedIndex;
                    }
                    ++selectedIndex;
                }
            }
            finally
            {
                this.listBox.EndUpdate();
                if (Form.ActiveForm != null) Form.ActiveForm.Cursor = Cursors.Default;
            }
        }

        private void FillWithFilter()
        {
            try
            {
				// Если надо выбрать элемент из списка, запомним его здесь
                int selectedIndex = (currentAnchorRef.IsEmpty() && listBox.Items.Count > 0) ? 0 : -1;

                listBox.BeginUpdate();

                // From here on all lookups go to the document built by LoadFromDatabase, not to
                // the main document.
                tmpDocument = LoadFromDatabase(out tmpReference);
                // AnchorFilter takes precedence over AnchorXPath; with neither, the whole
                // dictionary is listed.
                var filterStr = tmpDocument.GetSchemaAttributeInternal(referenceSchema, "Lanlara:AnchorFilter");
                var filterXPath = tmpDocument.GetSchemaAttributeInternal(referenceSchema, "Lanlara:AnchorXPath");
                

                if (!string.IsNullOrEmpty(filterStr)) // Если есть фильтр, применяем его.
                {
                    // Re-read from tmpReference so the anchor comes from the copy inside the new
                    // document.
                    currentAnchorRef = XmlWithSchemaDocument.GetRecordAnchorRef(tmpReference, true);
                    // A braced value such as "{Kind}" names a field to filter by interactively.
                    // Any other value is an XPath predicate applied at once.
                    if (filterStr.Contains("{") && filterStr.Contains("}"))
                    {
                        filterStr = filterStr.Trim('{', '}');
						// ищем поле, которое используется для фильтрации
						filterFieldNode = null;
						// The field path is evaluated relative to the dictionary node, and the
						// first XmlNodeCM it yields becomes the filter field.
						XmlNodeCM baseNode = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(tmpReference, anchorRef) : tmpDocument.GetNode(anchorRef);

						XPathNavigator xpn = baseNode.CreateNavigator();
						XPathExpression formulaExpr = xpn.Compile(filterStr);
						XPathNodeIterator nodes = (XPathNodeIterator)xpn.Evaluate(formulaExpr);

						if (nodes != null)
						{
							while (nodes.MoveNext())
							{
								XmlNodeCM currNode = nodes.Current.UnderlyingObject as XmlNodeCM;
								if (currNode != null)
								{
									filterFieldNode = currNode;
									break;
								}
							}
						}
						if (filterFieldNode != null)
						{
							filterFieldNodeSchema = tmpDocument.GetSchemaElement(filterFieldNode);
							if (filterFieldNodeSchema != null)
							{
								var filterFieldDictRef = tmpDocument.GetSchemaAttributeInternal(filterFieldNodeSchema, "Lanlara:AnchorRef");
								this.filterGroupBox.Visible = true;
								// Enumerations and fields that reference another dictionary get
								// the combo box. Any other field gets the text box and the apply
								// button.
								this.filterComboBox.Visible = (tmpDocument.IsEnumInternal(filterFieldNodeSchema) || !string.IsNullOrEmpty(filterFieldDictRef));
								this.filterTextBox.Visible = !this.filterComboBox.Visible;
								this.filterGroupBox.Text = string.Format("{0} '{1}'", Messages.Get("FilterBy"), XmlWithSchemaDocument.GetNodeUIName(filterFieldNode, filterFieldNodeSchema, false, null));
								this.applyButton.Visible = this.filterTextBox.Visible;

								if (filterComboBox.Visible)
								{
									// Only enumeration facets become combo items; any other facet
									// of the restriction is skipped.
									XmlSchemaSimpleType simpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(filterFieldNodeSchema);
									if (simpleType != null)
									{
										var restriction = simpleType.Content as XmlSchemaSimpleTypeRestriction;

										if (restriction != null)
										{
											foreach (var facet in restriction.Facets)
											{
												var facetItem = (XmlSchemaFacet)facet;

												var enumerationFacet = facetItem as XmlSchemaEnumerationFacet;
												if (enumerationFacet != null)
												{
													DictionaryItem dict = new DictionaryItem { AsString = tmpDocument.GetEnumerationValueInternal(enumerationFacet) };
													filterComboBox.Items.Add(dict);
												}
											}
										}
									}
									else if (!string.IsNullOrEmpty(filterFieldDictRef))
									{
										// Walks from the first record of the referenced dictionary
										// through its following siblings, skipping Omit records.
										// Each item keeps the record's anchor, which the selection
										// handler matches against.
										XmlNodeCM node = tmpDocument.GetNode(filterFieldDictRef);
										while (node != null)
										{
											if (!XmlWithSchemaDocument.GetXmlAttribute(node, "Lanlara:Omit", false))
											{
												DictionaryItem dict = new DictionaryItem { Anchor = XmlWithSchemaDocument.GetRecordAnchor(node, true), AsString = tmpDocument.GetNodeUINameInternal(node, tmpDocument.GetSchemaElement(node), false)};
												filterComboBox.Items.Add(dict);
											}
											node = node.NextSibling;
										}
									}

									if (this.filterComboBox.Items.Count > 0)
									{
										// Selecting the first value lets
										// filterComboBox_SelectedIndexChanged, wired in
										// InitializeComponent, rebuild the list for it.
										this.filterComboBox.SelectedIndex = 0;
									}
								}
								else
								{
									// Text-box case: a record is listed only when its whole
									// InnerText equals filterTextBox.Text as it stands at this
									// moment. Substring filtering happens later in
									// applyButton_Click.
									XmlNodeCM node = tmpDocument.GetNode(anchorRef);
									while (node != null)
									{
										if (!XmlWithSchemaDocument.GetXmlAttribute(node, "Lanlara:Omit", false) && node.InnerText == this.filterTextBox.Text)
										{
											var anchor = XmlWithSchemaDocument.GetRecordAnchor(node, true);
											if (anchor == currentAnchorRef)
											{
												// Count is taken before the Add, so it equals the
												// index the new row will get.
												selectedIndex = listBox.Items.Count;
											}
											var dict = new DictionaryItem { Anchor = XmlWithSchemaDocument.GetRecordAnchor(node, true), AsString = tmpDocument.GetNodeUINameInternal(node, tmpDocument.GetSchemaElement(node), false) };
											var item = new NListBoxItem { Text = tmpDocument.GetNodeUINameInternal(node, tmpDocument.GetSchemaElement(node), false), Tag = dict };
											this.listBox.Items.Add(item);
										}
										node = node.NextSibling;
									}
								}
							}
						}
                    }
                    else // Это xpath-выражение
                    {
                        // The predicate is rewritten by ModifyFilterExpression into
                        // "../Name[...]". Evaluated from the base node, this selects the sibling
                        // records that satisfy it.
                        XmlNodeCM baseNode = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(tmpReference, anchorRef) : tmpDocument.GetNode(anchorRef);
                        XPathNavigator xpn = baseNode.CreateNavigator();
                        string filterExpr = ModifyFilterExpression(filterStr, baseNode, tmpDocument);
                        XPathExpression formulaExpr = xpn.Compile(filterExpr);
                        XPathNodeIterator nodes = xpn.Select(formulaExpr);
                        while (nodes.MoveNext())
                        {
                            XmlNodeCM currNode = nodes.Current.UnderlyingObject as XmlNodeCM;
                            if (currNode != null && !XmlWithSchemaDocument.GetXmlAttribute(currNode, "Lanlara:Omit", false))
                            {
                                var anchor = XmlWithSchemaDocument.GetRecordAnchor(currNode, true);
                                if (anchor == currentAnchorRef)
                                {
                                    selectedIndex = listBox.Items.Count;
                                }
                                var dict = new DictionaryItem { Anchor = XmlWithSchemaDocument.GetRecordAnchor(currNode, true), AsString = tmpDocument.GetNodeUINameInternal(currNode, tmpDocument.GetSchemaElement(currNode), false) };
                                var item = new NListBoxItem { Text = tmpDocument.GetNodeUINameInternal(currNode, tmpDocument.GetSchemaElement(currNode), false), Tag = dict };
                                this.listBox.Items.Add(item);
                            }
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(filterXPath))
                {
                    // AnchorXPath is evaluated relative to the reference copy, not to the
                    // dictionary, so it can select records through the reference's own context.
                    currentAnchorRef = XmlWithSchemaDocument.GetRecordAnchorRef(tmpReference, true);
                    // проверяем, есть ли в xpath выражении переменная в фигурных скобках

                    int curlyOpen = filterXPath.IndexOf('{');
                    // Only the first braced path is replaced, by the text of the node it finds.
                    // For example, "../R[@k='{../Code}']" becomes "../R[@k='A1']" when ../Code
                    // holds A1. If that node is missing, the braces stay in the expression.
                    int curlyClose = filterXPath.IndexOf('}');
                    if (curlyOpen != -1 && curlyClose != -1)
                    {
                        string pathExpr = filterXPath.Substring(curlyOpen + 1, curlyClose - curlyOpen - 1);
                        XmlNodeCM baseNode = pathExpr.Contains("..") ? XmlWithSchemaDocument.GetNode(tmpReference, pathExpr) : tmpDocument.GetNode(pathExpr);
                        if (baseNode != null)
                            filterXPath = filterXPath.Replace("{" + pathExpr + "}", baseNode.InnerText);
                    }

                    // Rows here are labelled with the node's UI name together with its parents',
                    // joined by " :: ".
                    XPathNavigator xpnRef = tmpReference.CreateNavigator();
                    XPathExpression xpathRefExpr = xpnRef.Compile(filterXPath);
                    XPathNodeIterator refListIter = xpnRef.Select(xpathRefExpr);

                    while (refListIter.MoveNext())
                    {
                        XmlNodeCM xmlnodeRef = refListIter.Current.UnderlyingObject as XmlNodeCM;
                        if (xmlnodeRef != null && !XmlWithSchemaDocument.GetXmlAttribute(xmlnodeRef, "Lanlara:Omit", false))
                        {
                            var anchor = XmlWithSchemaDocument.GetRecordAnchor(xmlnodeRef, true);
                            if (anchor == currentAnchorRef)
                            {
                                selectedIndex = listBox.Items.Count;
                            }
                            var dict = new DictionaryItem { Anchor = XmlWithSchemaDocument.GetRecordAnchor(xmlnodeRef, true), AsString = tmpDocument.GetNodeUINameWithParents(xmlnodeRef, " :: ") };
                            var item = new NListBoxItem { Text = tmpDocument.GetNodeUINameWithParents(xmlnodeRef, " :: "), Tag = dict };
                            this.listBox.Items.Add(item);
                        }
                    }

                }
                else
                {

                    // Хватаем полный список
                    var dict = XmlWithSchemaDocument.GetDictionaryForNode(this.dictionarySchema);
                    XmlNodeCM currNode;
                    // For a dictionary that is not "normal", the records sit under a child named
                    // after dictionarySchema inside the dictionary returned above. Otherwise the
                    // dictionary named after dictionarySchema holds them directly.
                    if (!XmlWithSchemaDocument.IsNormalDictionary(dict))
                    {
                        var xDict = XmlWithSchemaDocument.GetDictionary(tmpDocument.Xml, dict.Name);
                        currNode = XmlWithSchemaDocument.GetNode(xDict, this.dictionarySchema.Name);
                    }
                    else currNode = XmlWithSchemaDocument.GetDictionary(tmpDocument.Xml, this.dictionarySchema.Name);
                    if (currNode != null)
                    {
                        // Each row is built before the Omit check, but only rows that pass it are
                        // added and can become the selection.
                        for (XmlNodeCM iter = currNode.FirstChild; iter != null; iter = iter.NextSibling)
                        {
                            var dictionaryItem = new DictionaryItem { Anchor = XmlWithSchemaDocument.GetRecordAnchor(iter, true), AsString = tmpDocument.GetNodeUINameInternal(iter, tmpDocument.GetSchemaElement(iter), false) }; ;
                            var item = new NListBoxItem { Text = tmpDocument.GetNodeUINameInternal(iter, tmpDocument.GetSchemaElement(iter), false), Tag = dictionaryItem };
                            var anchor = XmlWithSchemaDocument.GetRecordAnchor(iter, true);
                            if (!XmlWithSchemaDocument.GetXmlAttribute(iter, "Lanlara:Omit", false))
                            {
                                if (anchor == currentAnchorRef)
                                {
                                    selectedIndex = listBox.Items.Count;
                                }
                                this.listBox.Items.Add(item);
                            }
                        }
                    }
                }

                // An index of -1 means no row matched, and the current selection is kept.
                if (selectedIndex != -1)
                {
                    this.listBox.SelectedIndex = selectedIndex;
                }
            }
            finally
            {
                // EndUpdate runs in finally so the list repaints even when an XPath compile or
                // lookup throws.
                listBox.EndUpdate();
            }
        }

        private void FillPartial()
        {
            // Without a dictionary name, the list and entities are left as they are.
            if (!string.IsNullOrEmpty(dictionaryName))
            {
                // With no identity filter, one page of 200 records is fetched at CurrentPage. With
                // a filter, exactly the stored ids are fetched.
                if (filterNodePage == null)
                {
                    cachedRecords = document.DBConnection.GetDictionaryRecordsInfo(dictionaryName, nodePageNavigator.CurrentPage, numberOfRecordsForCache, DictionarySortType.None);
                }
                else
                {
                    cachedRecords = document.DBConnection.GetDictionaryRecordsInfo(dictionaryName, filterNodePage);
                }
                entities.Clear();
                foreach (var item in cachedRecords)
                {
                    // The database identity string becomes the row text and the record id its
                    // anchor. The previous page's entities are discarded first.
                    var dict = new DictionaryItem { AsString = item.identity, Anchor = item.Id };
                    entities.Add(dict);
                }
                this.FillListbox();
            }
        }

        /// <summary>
        /// Создаёт данные для фильтрации на основе базы данных и словаря.
        /// </summary>
        private XmlWithSchemaDocument LoadFromDatabase(out XmlNodeCM tempReference)
        {
            // Stays null when there is no reference node or the path lookup below finds nothing.
            tempReference = null;
            // The new document shares the main document's schema, security instance and database
            // connection, so the records come from the same database.
            var selectDoc = new XmlWithSchemaDocument(document.Schema, true, false, document.ConfigManagerSecurityInstance, document.DBConnection);
            var selectedDict = XmlWithSchemaDocument.GetDictionaryForNode(this.dictionarySchema);
            var selectDict = XmlWithSchemaDocument.GetDictionary(selectDoc.Xml, selectedDict.Name);
            // Loads only the dictionary that dictionarySchema belongs to into the new document.
            selectDoc.LoadDictionary(selectDict);
            // Удаляем словарные записи, удалённые в документе
            foreach (var currAnchor in document.RemovedAnchors)
            {
                // Records the main document has removed are dropped, so they cannot be offered
                // again.
                var dictRecord = selectDoc.GetDictionaryRecord(currAnchor);
                if (dictRecord != null)
                    selectDoc.RemoveNode(dictRecord);
            }
            selectDoc.Create(selectDoc.Xml, document.Schema);
            // The main document's in-memory copy of the dictionary is copied into selectDoc and
            // merged with the loaded one, so that its contents are part of what the dialog lists.
            var xSelectDict = XmlWithSchemaDocument.GetDictionary(document.Xml, selectedDict.Name);
            selectDoc.MergeDictionaries(selectDict, XmlWithSchemaDocument.InterdocCopy(selectDoc.Xml, xSelectDict), selectDoc.GetSchemaElement(selectDict));
            // Компенсируем слияние текущим элементом
            if (this.reference != null)
            {
                // The root record that holds the reference is copied into selectDoc, so the
                // reference copy can be found there by path.
                var root = XmlWithSchemaDocument.GetRootDictionaryRecord(this.reference);
                var dictElement = XmlWithSchemaDocument.GetDictionaryForNode(root);
                if (dictElement != null)
                {
                    var dict = XmlWithSchemaDocument.GetDictionary(selectDoc.Xml, dictElement.Name);
                    var rootCopy = XmlWithSchemaDocument.InterdocCopy(selectDoc.Xml, root);
                    if (!XmlWithSchemaDocument.IsNormalDictionary(selectedDict))
                    {
                        // Для ненормальных словарей необходимо проверить, содержится ли уже такой элемент в каталоге, иначе при добавлении словаря у него будет два чилдрена
                        var node = XmlWithSchemaDocument.GetChildByName(dict, rootCopy.Name);
                        // Removes the same-named child that already exists before the copy is
                        // added.
                        selectDoc.RemoveNode(node);
                    }
                    selectDoc.AddChildNode(dict, rootCopy);
                }
                // Обрезаем путь ссылки после последнего вхождения имени узла
                string refPath = document.GetFullNodePath(this.reference, this.referenceSchema, true);
                int dictionaryNameNodeIndex = refPath.LastIndexOf(this.reference.Name, StringComparison.Ordinal);
                if (dictionaryNameNodeIndex >= 0 && dictionaryNameNodeIndex < refPath.Length - this.reference.Name.Length) // Проверяем, есть ли элемент после найденного включения и не заканчивается ли строка
                    refPath = refPath.Remove(dictionaryNameNodeIndex + this.reference.Name.Length);
                // The path is resolved in selectDoc, so tempReference points into the new
                // document.
                tempReference = selectDoc.GetNodeByPath(selectDoc.Xml, refPath);
                
            }
            return selectDoc;
        }

	    /// <summary>
	    /// This method is called from constructor in order to initialize all components.
	    /// </summary>
	    private void InitializeComponent()
        {
		    this.buttonOK = new Nevron.UI.WinForm.Controls.NButton();
		    this.buttonCancel = new Nevron.UI.WinForm.Controls.NButton();
		    this.listBox = new Nevron.UI.WinForm.Controls.NListBox();
            this.filterComboBox = new Nevron.UI.WinForm.Controls.NComboBox();
            this.filterTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
            this.applyButton = new Nevron.UI.WinForm.Controls.NButton();
            this.filterGroupBox = new Nevron.UI.WinForm.Controls.NGroupBox();
		    this.nodePageNavigator = new Lanlara.Xml.NodePageNavigator();
		    this.NDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            this.filterGroupBox.SuspendLayout();
		    ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).BeginInit();
		    this.NDecorator1.SuspendLayout();
		    this.SuspendLayout();
		    // 
		    // buttonOK
		    // 
		    this.buttonOK.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
		    this.buttonOK.DialogResult = DialogResult.OK;
		    this.buttonOK.Location = new System.Drawing.Point(312, 324);
		    this.buttonOK.Name = "buttonOK";
		    this.buttonOK.Size = new System.Drawing.Size(72, 23);
		    this.buttonOK.TabIndex = 2;
		    this.buttonOK.Text = "%DialogOk%";
		    this.buttonOK.UseVisualStyleBackColor = false;
		    this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
		    // 
		    // buttonCancel
		    // 
		    this.buttonCancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
		    this.buttonCancel.DialogResult = DialogResult.Cancel;
		    this.buttonCancel.Location = new System.Drawing.Point(390, 324);
		    this.buttonCancel.Name = "buttonCancel";
		    this.buttonCancel.Size = new System.Drawing.Size(72, 23);
		    this.buttonCancel.TabIndex = 3;
		    this.buttonCancel.Text = "%DialogCancel%";
		    this.buttonCancel.UseVisualStyleBackColor = false;
		    // 
		    // listBox
		    // 
            this.listBox.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right));
		    this.listBox.Location = new System.Drawing.Point(4, 3);
		    this.listBox.Name = "listBox";
		    this.listBox.Size = new System.Drawing.Size(458, 284);
		    this.listBox.TabIndex = 0;
		    this.listBox.DoubleClick += new System.EventHandler(this.buttonOK_Click);
		    // filterComboBox
		    // 
		    this.filterComboBox.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right));
		    this.filterComboBox.Location = new System.Drawing.Point(4, 14);
		    this.filterComboBox.Name = "filterComboBox";
		    this.filterComboBox.Size = new System.Drawing.Size(187, 21);
		    this.filterComboBox.TabIndex = 3;
		    this.filterComboBox.Visible = false;
		    this.filterComboBox.SelectedIndexChanged += new System.EventHandler(this.filterComboBox_SelectedIndexChanged);
		    // 
		    // filterTextBox
		    // 
		    this.filterTextBox.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right));
		    this.filterTextBox.Location = new System.Drawing.Point(4, 16);
		    this.filterTextBox.Name = "filterTextBox";
		    this.filterTextBox.Size = new System.Drawing.Size(187, 18);
		    this.filterTextBox.TabIndex = 0;
		    this.filterTextBox.Visible = false;
		    // 
		    // applyButton
		    // 
		    this.applyButton.Anchor = ((AnchorStyles)(AnchorStyles.Right));
		    this.applyButton.Location = new System.Drawing.Point(197, 14);
		    this.applyButton.Name = "applyButton";
		    this.applyButton.Size = new System.Drawing.Size(57, 23);
		    this.applyButton.TabIndex = 1;
		    this.applyButton.Text = "%DialogOk%";
		    this.applyButton.UseVisualStyleBackColor = false;
		    this.applyButton.Visible = false;
		    this.applyButton.Click += new System.EventHandler(this.applyButton_Click);
		    // 
		    // filterGroupBox
		    // 
		    this.filterGroupBox.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right));
		    this.filterGroupBox.BackColor = System.Drawing.Color.Transparent;
		    this.filterGroupBox.Controls.Add(this.filterTextBox);
		    this.filterGroupBox.Controls.Add(this.applyButton);
		    this.filterGroupBox.Controls.Add(this.filterComboBox);
		    this.filterGroupBox.Location = new System.Drawing.Point(13, 300);
		    this.filterGroupBox.Name = "filterGroupBox";
		    this.filterGroupBox.Size = new System.Drawing.Size(260, 47);
		    this.filterGroupBox.Style = GroupBoxStyle.MSOffice2000;
		    this.filterGroupBox.TabIndex = 1;
		    this.filterGroupBox.TabStop = false;
		    this.filterGroupBox.Visible = false;
		    // 
		    // nodePageNavigator
		    // 
		    this.nodePageNavigator.AllowFind = true;
		    this.nodePageNavigator.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right));
		    this.nodePageNavigator.CurrentPage = 0;
		    this.nodePageNavigator.FilterBy = 0;
		    this.nodePageNavigator.FilterValue = "";
		    this.nodePageNavigator.IsUseHistory = false;
		    this.nodePageNavigator.Location = new System.Drawing.Point(13, 300);
		    this.nodePageNavigator.MaxPage = 0;
		    this.nodePageNavigator.Name = "nodePageNavigator";
		    this.nodePageNavigator.PromptAddition = "";
		    this.nodePageNavigator.Size = new System.Drawing.Size(290, 52);
		    this.nodePageNavigator.TabIndex = 1;
		    this.nodePageNavigator.Visible = false;
		    // 
		    // NDecorator1
		    // 
		    this.NDecorator1.Controls.Add(this.listBox);
		    this.NDecorator1.Controls.Add(this.nodePageNavigator);
		    this.NDecorator1.Controls.Add(this.filterGroupBox);
		    this.NDecorator1.Controls.Add(this.buttonOK);
		    this.NDecorator1.Controls.Add(this.buttonCancel);
		    this.NDecorator1.Dock = DockStyle.Fill;
		    this.NDecorator1.Location = new System.Drawing.Point(0, 0);
		    this.NDecorator1.Name = "NDecorator1";
		    this.NDecorator1.Size = new System.Drawing.Size(465, 354);
		    this.NDecorator1.TabIndex = 0;
		    // 
		    // DictionaryRefSingle
		    // 
		    this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
		    this.CancelButton = this.buttonCancel;
		    this.ClientSize = new System.Drawing.Size(465, 354);
		    this.Controls.Add(this.NDecorator1);
		    this.MaximizeBox = false;
		    this.MinimizeBox = false;
		    this.Name = "DictionaryRefSingle";
		    this.ShowCaptionImage = false;
		    this.ShowIcon = false;
		    this.ShowInTaskbar = false;
		    this.StartPosition = FormStartPosition.CenterParent;
		    this.Text = "%DialogDictionaryRefsCaption%";
		    this.Load += new System.EventHandler(this.DictionaryRefSingle_Load);
            this.filterGroupBox.ResumeLayout(false);
		    ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).EndInit();
		    this.NDecorator1.ResumeLayout(false);
		    this.ResumeLayout(false);

        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // The Tag of the selected row holds the DictionaryItem built by whichever fill method
            // produced the row.
            DictionaryItem dict = listBox.SelectedItem == null ? null : (((NListBoxItem) (listBox.SelectedItem)).Tag as DictionaryItem);
            var recordNode = dict == null ? null : document.GetDictionaryRecord( dict.Anchor);
            // The record is missing from the main document, or only partly loaded there, so it is
            // loaded from the database before it is referenced.
            if (dict != null && (recordNode == null || XmlWithSchemaDocument.IsPartialNode(recordNode)) )
            {
                XmlSchemaElement dictSchemaElement = XmlWithSchemaDocument.GetDictionaryForNode(this.dictionarySchema);
                XmlNodeCM xDictionary = XmlWithSchemaDocument.GetDictionary(document.Xml, dictSchemaElement.Name);
                // The record is found in tmpDocument so its root record can be determined. The
                // root is loaded if it has an anchor; otherwise the record itself is loaded.
                var nodeFromAnotherDoc = tmpDocument.GetDictionaryRecord(dict.Anchor);
                var rootNode = XmlWithSchemaDocument.GetRootDictionaryRecord(nodeFromAnotherDoc);
                CAnchor rootDictAnchor = XmlWithSchemaDocument.GetRecordAnchor(rootNode);

                if (xDictionary != null)
                {
                    var dictCopyToMerge = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();

                    var dictListForMerging = new List<CAnchor>() { !rootDictAnchor.IsEmpty() ? rootDictAnchor : dict.Anchor }; // Загружаем корневую запись словаря, если она есть
                    // The partial node is removed first so the reload does not leave it alongside
                    // the full copy.
                    if (XmlWithSchemaDocument.IsPartialNode(recordNode)) // Удаляем частично загруженный узел перед повторной загрузкой
                        document.RemoveNode(recordNode, false, false);
                    document.LoadRequiredOnlyReferencedNodes(xDictionary, dictListForMerging, dictCopyToMerge, true, null);
                }
            }

            // Если узел ещё не является ссылкой, запросим у пользователя подтверждение замены
            if ((document.IsPartialMode == false))
            {
                // When the reference is optional, index 0 is the empty entry and only indexes
                // above it choose a record. When it is required, any selected index counts.
                // Otherwise selectedDictionaryNode keeps its value, null at first.
                if (referenceSchema.MinOccurs == 0 && referenceSchema.MaxOccurs == 1 && listBox.SelectedIndex > 0 ||
                    !(referenceSchema.MinOccurs == 0 && referenceSchema.MaxOccurs == 1) && listBox.SelectedIndex >= 0)
                {
                    selectedDictionaryNode = dict == null
                        ? null
                        : document.GetDictionaryRecord( dict.Anchor);
                }

                // Confirmation is asked only when the reference has no anchor yet and is not a
                // default node. Answering No closes with Cancel, and nothing is changed.
                if (XmlWithSchemaDocument.GetRecordAnchorRef(reference, true).IsEmpty() && !document.IsDefaultNode(reference) &&
                    MessagesGUI.MessageBox(this, Messages.Get("ReplaceWithReference"), Messages.Get("Confirm"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                    return;
                }
            }
            else
            {
                // In partial mode no confirmation is asked and the selection is used as it is.
                selectedDictionaryNode = dict == null
                    ? null
                    : document.GetDictionaryRecord( dict.Anchor);
            }
            this.DialogResult = DialogResult.OK;
            // ChangeReference is called even when selectedDictionaryNode is null, which happens
            // when no record row was chosen.
            document.ChangeReference(this.reference, selectedDictionaryNode);
            this.Close();
        }

        private void DictionaryRefSingle_Load(object sender, EventArgs e)
        {
            try
            {
                // Paged mode was already filled in the constructor; only filtered mode is filled
                // here, once the form loads.
                if (!usePaging)
                {
                    this.FillWithFilter();
                }
            }
            catch (Exception ex)
            {
                // Any exception is shown and logged, and the dialog still opens with whatever rows
                // were added before the failure.
                MessagesGUI.DisplayError(ex);
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Wraps the predicate as "../Name[filter]", for example "../Color[Active=1]", and rewrites
        /// it through XPathParser with an XPathStringBuilder. The builder is schema-aware when the
        /// entry has a schema element. The text between the first '[' and the last ']' of the
        /// result is then wrapped again as "../Name[...]". If there are no brackets, the parser's
        /// output is returned unchanged.
        /// </summary>
        public static string ModifyFilterExpression(string filterField, XmlNodeCM dictionaryEntry, XmlWithSchemaDocument doc)
        {
            XPathParser<string> xpp = new XPathParser<string>();
            string expr = string.Format(CultureInfo.InvariantCulture, "../{0}[{1}]", dictionaryEntry.Name, filterField);
            if (doc.GetSchemaElement(dictionaryEntry) != null)
            {
                expr = xpp.Parse(expr, new XPathStringBuilder(dictionaryEntry, doc.GetSchemaElement(dictionaryEntry)));
            }
            else
            {
                expr = xpp.Parse(expr, new XPathStringBuilder(dictionaryEntry, doc));
            }

            int predicateIdxOpen = expr.IndexOf('[');
            int predicateIdxClose = expr.LastIndexOf(']');

            if (predicateIdxOpen >= 0 && predicateIdxClose >= 0 && predicateIdxOpen <= predicateIdxClose)
            {
                expr = expr.Substring(predicateIdxOpen + 1, predicateIdxClose - predicateIdxOpen - 1);
                expr = string.Format(CultureInfo.InvariantCulture, "../{0}[{1}]", dictionaryEntry.Name, expr);
            }
            return expr;
        }

        private void filterComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Replaces every row, including those from FillWithFilter, and restores the empty
            // entry for optional references.
            listBox.Items.Clear();
            if (referenceSchema.MinOccurs == 0 && referenceSchema.MaxOccurs == 1)
                listBox.Items.Add(Messages.Get("EmptyNode"));
            int selectedIndex = -1;
            // Reads tmpReference and tmpDocument, so this handler works on the document built by
            // FillWithFilter.
            currentAnchorRef = XmlWithSchemaDocument.GetRecordAnchorRef(tmpReference, true);
            string filterStr = tmpDocument.GetSchemaAttributeInternal(referenceSchema, "Lanlara:AnchorFilter", null).Trim('{', '}');
            XmlNodeCM xcurrItem = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(tmpReference, anchorRef) : tmpDocument.GetNode(anchorRef);
            XPathNavigator xpn = xcurrItem.CreateNavigator();
            string referenceXpression;
            if (tmpDocument.IsEnumInternal(filterFieldNodeSchema))
            {
                // Enumeration case: records whose field equals the chosen value. For example, for
                // Color and Kind: "../Color[Kind=" + quoted value + "]".
                referenceXpression = string.Format("../{0}[{1}={2}]", xcurrItem.Name, filterStr, XPathStringBuilder.QuoteXPathAttributeString(this.filterComboBox.Items[this.filterComboBox.SelectedIndex].ToString()));
                XPathExpression formulaExpr = xpn.Compile(referenceXpression);
                XPathNodeIterator nodes = xpn.Select(formulaExpr);
                while (nodes.MoveNext())
                {
                    xcurrItem = nodes.Current != null ? nodes.Current.UnderlyingObject as XmlNodeCM : null;
                    if (xcurrItem != null && !XmlWithSchemaDocument.GetXmlAttribute(xcurrItem, "Lanlara:Omit", false))
                    {
                        var dict = new DictionaryItem { Anchor = XmlWithSchemaDocument.GetRecordAnchor(xcurrItem, true), AsString = tmpDocument.GetNodeUINameInternal(xcurrItem, tmpDocument.GetSchemaElement(xcurrItem), false) };
                        var item = new NListBoxItem { Text = tmpDocument.GetNodeUINameInternal(xcurrItem, tmpDocument.GetSchemaElement(xcurrItem), false), Tag = dict };
                        var anchor = XmlWithSchemaDocument.GetRecordAnchor(xcurrItem, true);
                        if (anchor == currentAnchorRef)
                        {
                            selectedIndex = listBox.Items.Count;
                        }
                        this.listBox.Items.Add(item);
                    }
                }
            }
            else
            {
                // The Tag holds the DictionaryItem added in FillWithFilter, with the anchor of the
                // record chosen.
                var filterAnchor = ((DictionaryItem)( this.filterComboBox.Items[this.filterComboBox.SelectedIndex].Tag)).Anchor;
                // Dictionary-reference case: selects field nodes whose short AnchorRef attribute
                // equals the chosen record's anchor. The listed record is the field's parent, so
                // the anchor and label come from ParentNode, while Omit is read on the field node.
                referenceXpression = string.Format("../{0}/{1}[@{2}='{3}']", xcurrItem.Name, filterStr, SchemeAttributes.GetShortName("Lanlara:AnchorRef"),filterAnchor );
                XPathExpression formulaExpr = xpn.Compile(referenceXpression);
                XPathNodeIterator nodes = xpn.Select(formulaExpr);
                while (nodes.MoveNext())
                {
                    xcurrItem = nodes.Current != null ? nodes.Current.UnderlyingObject as XmlNodeCM : null;
                    if (xcurrItem != null && xcurrItem.ParentNode != null && !XmlWithSchemaDocument.GetXmlAttribute(xcurrItem, "Lanlara:Omit", false))
                    {
                        var dict = new DictionaryItem { Anchor = XmlWithSchemaDocument.GetRecordAnchor(xcurrItem.ParentNode, true), AsString = tmpDocument.GetNodeUINameInternal(xcurrItem.ParentNode, tmpDocument.GetSchemaElement(xcurrItem.ParentNode), false) };
                        var item = new NListBoxItem { Text = tmpDocument.GetNodeUINameInternal(xcurrItem.ParentNode, tmpDocument.GetSchemaElement(xcurrItem.ParentNode), false), Tag = dict };
                        var anchor = XmlWithSchemaDocument.GetRecordAnchor(xcurrItem.ParentNode, true);
                        if (anchor == currentAnchorRef)
                        {
                            selectedIndex = listBox.Items.Count;
                        }
                        this.listBox.Items.Add(item);
                    }
                }
            }
            // As in FillWithFilter, -1 leaves the selection unchanged.
            if (selectedIndex != -1)
            {
                listBox.SelectedIndex = selectedIndex;
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch and does not preselect the current record.
        /// </summary>
        private void applyButton_Click(object sender, EventArgs e)
        {
            listBox.Items.Clear();
            if (referenceSchema.MinOccurs == 0 && referenceSchema.MaxOccurs == 1)
                listBox.Items.Add(Messages.Get("EmptyNode"));
            string filterStr = tmpDocument.GetSchemaAttributeInternal(referenceSchema, "Lanlara:AnchorFilter").Trim('{', '}');
            XmlNodeCM xcurrItem = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(tmpReference, anchorRef) : tmpDocument.GetNode(anchorRef);
            XPathNavigator xpn = xcurrItem.CreateNavigator();
            // Substring match on the field text: with field Name and text "ab" it selects
            // "../Color[contains(./Name," + quoted "ab" + ")]".
            string referenceXpression = string.Format("../{0}[contains(./{1},{2})]", xcurrItem.Name, filterStr, XPathStringBuilder.QuoteXPathAttributeString(this.filterTextBox.Text));
            XPathExpression formulaExpr = xpn.Compile(referenceXpression);
            XPathNodeIterator nodes = xpn.Select(formulaExpr);
            while (nodes.MoveNext())
            {
                xcurrItem = nodes.Current.UnderlyingObject as XmlNodeCM;
                if (xcurrItem != null && !XmlWithSchemaDocument.GetXmlAttribute(xcurrItem, "Lanlara:Omit", false))
                {
                    var dict = new DictionaryItem { Anchor = XmlWithSchemaDocument.GetRecordAnchor(xcurrItem, true), AsString = tmpDocument.GetNodeUINameInternal(xcurrItem, tmpDocument.GetSchemaElement(xcurrItem), false) };
                    var item = new NListBoxItem { Text = tmpDocument.GetNodeUINameInternal(xcurrItem, tmpDocument.GetSchemaElement(xcurrItem), false), Tag = dict };
                    this.listBox.Items.Add(item);
                }
            }
        }

        /// <summary>Обработчик изменения диапазона записей. Перезаполняет список</summary>
        private void nodePageNavigator_OnPageValueChanged(Int32 currPage)
        {
            // FillPartial reads nodePageNavigator.CurrentPage rather than currPage. While an
            // identity filter is active, changing the page reloads the same filtered ids.
            this.FillPartial();
        }
        private void nodePageNavigator_OnApplyFilterButtonClicked(String filterValue)
        {
            // An empty value with no filter active does nothing. An empty value with a filter
            // active clears it and returns to plain paging.
            if (filterNodePage != null || !string.IsNullOrEmpty(filterValue))
            {
                filterNodePage = !string.IsNullOrEmpty(filterValue) ? document.DBConnection.GetRecordsIdByIdentity(dictionaryName, filterValue, false, DictionarySortType.None) : null;
                if (filterNodePage != null && filterNodePage.Count > numberOfRecordsForCache)
                {
                    // Only the first 200 matching ids are kept, so 350 hits are cut to 200.
                    filterNodePage.RemoveRange(numberOfRecordsForCache, filterNodePage.Count - numberOfRecordsForCache);
                }
                this.FillPartial();
            }
        }

		/// <summary>
		/// Gets selected node.
		/// </summary>
		public XmlNodeCM SelectedDictionaryNode
        {
            // Null unless buttonOK resolved a record; it points into the main document.
            get { return selectedDictionaryNode; }
        }
	}
}
