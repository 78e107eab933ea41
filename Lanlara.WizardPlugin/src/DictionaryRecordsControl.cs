/*
 * Lists one dictionary's records and reports the picks as text. SetNode must run first: it stores
 * the document and schema, decides whether to page from the database, and calls Fill. Fill
 * rebuilds the list from the database page, from a filtered set of record ids, or from the
 * document's nodes. Each item's Tag holds the record's anchor, which SetNode uses to re-select the
 * current record and Text uses to build its result. The navigator's page and filter events are the
 * only things that refill the list afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
using Lanlara.Xml;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.XmlGrid
{
    /// <summary>
    /// Picks records of one dictionary. When the document keeps them in the database they are
    /// read a page of 200 at a time (the navigator turns the pages and finds records by identity);
    /// otherwise, and for records of a sub-dictionary, the records in the document are listed.
    /// Text gives the picked records (ticked, or else selected) joined with ';', as anchors when
    /// ReturnTextAsAnchor is set, else as their names.
    /// </summary>
    public class DictionaryRecordsControl : UserControl
    {
        /// <summary>
        /// The same size goes to SetMaxPage and to the page query, so the page count and the page
        /// contents agree.
        /// </summary>
        private const int numberOfRecordsForPage = 200;

        private NListBox recordsListBox;
        private NodePageNavigator nodePageNavigator;

        private DocumentProxy document;
        private XmlSchemaElement recordSchema;
        private string dictionaryName;
        private bool usePaging;
        private List<CAnchor> filteredRecords;
        private string filter;

        /// <summary>
        /// Raised when a record of the list is double-clicked.
        /// </summary>
        public event EventHandler DoubleClickListBox;

        public DictionaryRecordsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hide the control once a record is double-clicked.
        /// </summary>
        public bool CloseAfterSelect { get; set; }

        public bool ReturnTextAsAnchor { get; set; }

        /// <summary>
        /// Load the picked records that the document does not hold yet when Text is read.
        /// </summary>
        public bool LoadSelectedNodes { get; set; }

        public bool ShowCheckboxes
        {
            get { return recordsListBox.CheckBoxes; }
            set
            {
                recordsListBox.CheckBoxes = value;
                recordsListBox.CheckOnClick = value;
            }
        }

        /// <summary>
        /// Lists the records of recordSchema's dictionary and selects currentRecord among them.
        /// </summary>
        public void SetNode(DocumentProxy doc, XmlSchemaElement dictionaryRecordSchema, XmlNodeCM currentRecord)
        {
            document = doc;
            recordSchema = dictionaryRecordSchema;
            XmlSchemaElement dictionarySchema = XmlWithSchemaDocument.GetDictionaryForNode(recordSchema);
            dictionaryName = dictionarySchema != null ? dictionarySchema.Name : null;
            // Paging needs a known dictionary name, a record schema that is a dictionary node and
            // an open connection that is not MS Access; if any of these fails, the document's
            // records are listed.
            usePaging = dictionaryName != null && XmlWithSchemaDocument.IsDictionaryNode(recordSchema) &&
                        doc.DBConnection != null && doc.DBConnection.IsOpened && !doc.DBConnection.IsMSAccess;
            // Clears the filter state of any earlier SetNode, so a new dictionary does not start
            // out filtered.
            filteredRecords = null;
            filter = null;
            nodePageNavigator.MaxPage = 0;
            if (usePaging)
            {
                nodePageNavigator.SetMaxPage(doc.DBConnection.GetNumberOfRecords(dictionaryName), numberOfRecordsForPage);
            }
            Fill();

            // With no current record the anchor is empty, and the IsEmpty test then keeps the loop
            // from matching any item.
            CAnchor current = currentRecord != null ? XmlWithSchemaDocument.GetRecordAnchor(currentRecord) : CAnchor.Empty();
            for (int i = 0; i < recordsListBox.Items.Count; i++)
            {
                // The first item whose anchor equals the current record is selected.
                if (!current.IsEmpty() && (CAnchor)recordsListBox.Items[i].Tag == current)
                {
                    recordsListBox.SelectedIndex = i;
                    break;
                }
            }
        }

        private void Fill()
        {
            // BeginUpdate and EndUpdate stop the list from repainting while it is cleared and
            // refilled.
            recordsListBox.BeginUpdate();
            recordsListBox.Items.Clear();
            if (usePaging)
            {
                // When a filter id list is set, the current page is ignored and all filtered
                // records come back in one call.
                List<ConfigDBRecordBase> records = filteredRecords == null
                    ? document.DBConnection.GetDictionaryRecordsInfo(dictionaryName, nodePageNavigator.CurrentPage, numberOfRecordsForPage, DictionarySortType.Default)
                    : document.DBConnection.GetDictionaryRecordsInfo(dictionaryName, filteredRecords);
                foreach (ConfigDBRecordBase record in records)
                {
                    // The Id is stored as the Tag and cast back to CAnchor in SetNode and Text.
                    recordsListBox.Items.Add(new NListBoxItem(record.identity) { Tag = record.Id });
                }
            }
            else if (recordSchema != null)
            {
                foreach (XmlNodeCM record in XmlWithSchemaDocument.GetNodesBySchemaPath(document.Xml, XmlWithSchemaDocument.GetFullNodePath(recordSchema)))
                {
                    string name = XmlWithSchemaDocument.GetNodeUIName(record, recordSchema, false, null);
                    // Case-insensitive substring match on the shown name; a null or empty filter
                    // keeps every record.
                    if (string.IsNullOrEmpty(filter) || name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        recordsListBox.Items.Add(new NListBoxItem(name) { Tag = XmlWithSchemaDocument.GetRecordAnchor(record) });
                    }
                }
            }
            recordsListBox.EndUpdate();
        }

        /// <summary>
        /// Ticks every listed record, or selects them all without check boxes.
        /// </summary>
        public void SelectAll()
        {
            for (int i = 0; i < recordsListBox.Items.Count; i++)
            {
                // Without check boxes the list allows several selected items, so selection stands
                // in for ticking.
                if (ShowCheckboxes)
                    recordsListBox.Items[i].Checked = true;
                else
                    recordsListBox.SetSelected(i, true);
            }
        }

        public void DeselectAll()
        {
            for (int i = 0; i < recordsListBox.Items.Count; i++)
            {
                // Clears both ticks and selection in either mode, because Text falls back to the
                // selection when nothing is ticked.
                recordsListBox.Items[i].Checked = false;
            }
            recordsListBox.ClearSelected();
        }

        public override string Text
        {
            get
            {
                // Ticked items win; the selection is used only when none are ticked.
                List<NListBoxItem> picked = new List<NListBoxItem>(recordsListBox.CheckedItems);
                if (picked.Count == 0)
                {
                    foreach (object item in recordsListBox.SelectedItems)
                        picked.Add((NListBoxItem)item);
                }
                List<string> texts = new List<string>();
                foreach (NListBoxItem item in picked)
                {
                    CAnchor anchor = (CAnchor)item.Tag;
                    // Only records the document does not hold yet are loaded, one at a time. If
                    // the dictionary node is missing, nothing is loaded, but the record is still
                    // added to the text.
                    if (LoadSelectedNodes && document.GetDictionaryRecord(anchor) == null)
                    {
                        XmlNodeCM dictionary = XmlWithSchemaDocument.GetDictionary(document.Xml, dictionaryName);
                        if (dictionary != null)
                            document.LoadDictionaryByFilterFromDB(dictionary, new List<CAnchor> { anchor }, true, false, false);
                    }
                    texts.Add(ReturnTextAsAnchor ? anchor.ToString() : item.Text);
                }
                // Returns an empty string when nothing is picked.
                return string.Join(";", texts.ToArray());
            }
        }

        private void recordsListBox_DoubleClick(object sender, EventArgs e)
        {
            // Subscribers are notified before the control is hidden.
            if (DoubleClickListBox != null)
                DoubleClickListBox(this, e);
            if (CloseAfterSelect)
                Hide();
        }

        private void nodePageNavigator_OnPageValueChanged(int currPage)
        {
            // A page change only refills; if a filter id list is set, Fill ignores the page.
            Fill();
        }

        private void nodePageNavigator_OnApplyFilterButtonClicked(string filterValue)
        {
            if (usePaging)
            {
                // An empty filter goes back to plain paging; otherwise the ids of records whose
                // identity matches are fetched and kept.
                filteredRecords = string.IsNullOrEmpty(filterValue)
                                      ? null
                                      : document.DBConnection.GetRecordsIdByIdentity(dictionaryName, filterValue, false, DictionarySortType.Default);
            }
            else
            {
                // In document mode the text is only stored here and is applied on each Fill.
                filter = filterValue;
            }
            Fill();
        }

        private void InitializeComponent()
        {
            this.recordsListBox = new Nevron.UI.WinForm.Controls.NListBox();
            this.nodePageNavigator = new Lanlara.Xml.NodePageNavigator();
            this.SuspendLayout();
            // 
            // recordsListBox
            // 
            this.recordsListBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.recordsListBox.IntegralHeight = false;
            this.recordsListBox.Name = "recordsListBox";
            this.recordsListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.recordsListBox.TabIndex = 0;
            this.recordsListBox.DoubleClick += new System.EventHandler(this.recordsListBox_DoubleClick);
            // 
            // nodePageNavigator
            // 
            this.nodePageNavigator.AllowFind = true;
            this.nodePageNavigator.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.nodePageNavigator.Name = "nodePageNavigator";
            this.nodePageNavigator.Size = new System.Drawing.Size(296, 52);
            this.nodePageNavigator.TabIndex = 1;
            this.nodePageNavigator.OnPageValueChanged += new Lanlara.Xml.NodePageNavigator.PageValueChangedHandler(this.nodePageNavigator_OnPageValueChanged);
            this.nodePageNavigator.OnApplyFilterButtonClicked += new Lanlara.Xml.NodePageNavigator.ApplyFilterButtonClickedHandler(this.nodePageNavigator_OnApplyFilterButtonClicked);
            // 
            // DictionaryRecordsControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.recordsListBox);
            this.Controls.Add(this.nodePageNavigator);
            this.Name = "DictionaryRecordsControl";
            this.Size = new System.Drawing.Size(296, 364);
            this.ResumeLayout(false);
        }
    }
}
