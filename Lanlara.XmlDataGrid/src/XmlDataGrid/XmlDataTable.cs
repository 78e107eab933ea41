/*
 * Presents the repeated record children of an XML node, described by an XML schema, as a WinForms
 * DataGrid table and keeps the table and the document in step. An Initialize overload picks the
 * schema elements to show, InitHelper and CreateColumn turn each into a DataColumn plus a grid
 * column style and record its schema path, and FillData then builds a leading filter row and one
 * row per matching record node through CreateRowHelper. The column layout is an index column, one
 * column per data item and a hidden int column used for filtering and sorting. Row and column
 * events write edits back into the document while the editing flag is set, and document insert and
 * remove events update the rows unless handleDocumentEvents is cleared; the two flags keep each
 * side from echoing the other's change. Hide detaches the table from the document and the grid.
 */
namespace Lanlara.XmlDataGrid
{
    using Lanlara.Xml;
    using Lanlara.Xml.UI;
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Globalization;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.Schema;
    using System.Collections.Generic;

    /// <summary>
    /// Columns run from index column 0, through data columns 1 to columnsCount, to the filter/sort
    /// column last, so every values array built here has columnsCount + 2 slots.
    /// </summary>
    public class XmlDataTable : System.Data.DataTable
    {
        /// <summary>
        /// Grid style holding one column style per visible column; its MappingName is set to the
        /// table name so the grid applies it to this table.
        /// </summary>
        public readonly DataGridTableStyle Style = new DataGridTableStyle();

        /// <summary>
        /// Name of the last, int-typed column; the filter row holds Int32.MinValue there and each
        /// row built from a node holds Int32.MaxValue.
        /// </summary>
        public const string FilterSortColumnName = "XmlDataGridFilterColumn";
        /// <summary>
        /// Message key; the index column's actual name and header are the localized text returned
        /// by Messages.Get.
        /// </summary>
        public const string IndexColumnName = "XmlDataGridIndexColumn";

        /// <summary>
        /// Cleared around the table's own document edits so that document_NodeInserted and
        /// document_NodeRemoved ignore the events those edits raise.
        /// </summary>
        protected bool handleDocumentEvents = true;
        /// <summary>
        /// Element name of each data column, indexed by data column number minus one; every row
        /// gets a reference to this array.
        /// </summary>
        protected string[] tagNames;
        /// <summary>
        /// Full schema path of each data column, indexed the same way; used to find a column's
        /// nodes under a row node.
        /// </summary>
        protected string[] tagNamesFullPaths;
        /// <summary>
        /// Set by FillData(false) after the initial load; while true, row and column events are
        /// written to the document, so code that changes rows itself clears it and then restores
        /// the previous value.
        /// </summary>
        protected bool editing;
        protected XmlWithSchemaDocument document;
        /// <summary>
        /// Parent node whose record children become rows; inserts and removals are handled only
        /// when they happen directly under this node.
        /// </summary>
        protected XmlNodeCM topmostNode;
        /// <summary>
        /// Number of data columns, which sizes the values arrays; the index and filter columns are
        /// not included.
        /// </summary>
        protected int columnsCount;
        /// <summary>
        /// In the first Initialize overload, the number of columns found among the schema's direct
        /// children before columns from nodes visible in the top grid are appended; in the second,
        /// the total minus the elements flagged VisibleInTopDataGrid.
        /// </summary>
        protected int columnsImmediateCount;
        
        private string userName;
        private int userLevel;
        /// <summary>
        /// Row number to give the next record inserted into the document after the fill.
        /// </summary>
        private int maxCurrentIndex;
        /// <summary>
        /// Schema element of each data column in column order; CreateRowHelper and column_CellPaint
        /// read entry k for data column k + 1.
        /// </summary>
        private UniqueList<XmlSchemaElement> items;
        /// <summary>
        /// Parallel to items: whether that element may hold several nodes per row, which sends the
        /// column down the MultiNodesItem path in CreateRowHelper.
        /// </summary>
        private List<bool> itemsCanContainsMultipleNodes;
        /// <summary>
        /// Parallel to items: the column's path relative to the row, and whether that path is a
        /// single step that can be looked up among the record's immediate children.
        /// </summary>
        private UniqueList<Pair<string, bool>> immediatePaths;

        /// <summary>
        /// Derives the columns from the schema: first the direct child elements of schema, then the
        /// schema elements of nodes reported visible in the top data grid under existing records,
        /// skipping any element already listed. An element qualifies when it passes the user and
        /// VisibleColumnIf checks and is a simple type, has a named type, is a complex type with
        /// both AnchorRef and ComboBoxSelection, or is a refs array. The fields that CreateColumn
        /// reads are assigned before InitHelper runs.
        /// </summary>
        public virtual void Initialize(XmlDataGrid grid, XmlNodeCM data, XmlSchemaElement schema, XmlWithSchemaDocument doc,
            string usrName, int usrLevel)
        {
            // Element children of the row schema; each one is a candidate column.
            ICollection elements = XmlWithSchemaDocument.GetSchemaChildren(schema);
            // Existing container node under data named after the row schema; it may be null, in
            // which case no nodes are gathered, and it is passed as it is to the VisibleColumnIf
            // checks.
            var children = XmlWithSchemaDocument.GetImmediateChildByName(data, schema.Name);
            var allChildren = new List<XmlNodeCM>();
            if ((children != null) && children.HasChildNodes)
            {
                foreach (XmlNodeCM aChild in children.ChildNodes)
                {
                    // Collects, for every record, the nodes the document marks visible in the top
                    // data grid; their schema elements can add columns beyond the direct children.
                    allChildren.AddRange(doc.GetNodesVisibleInTopDataGrid(aChild));
                }
            }

            this.items = new UniqueList<XmlSchemaElement>();
            this.itemsCanContainsMultipleNodes = new List<bool>();
            XmlSchemaSimpleType simpleType;
            XmlSchemaComplexType complexType;

            XmlSchemaElement anElement;
            XmlSchemaSimpleType aSimpleType;
            XmlSchemaComplexType aComplexType;
            var nodesAndSchemas = new Dictionary<XmlSchemaElement, XmlNodeCM>();
            foreach (XmlSchemaElement element in elements)
            {
                if (XmlWithSchemaDocument.VisibleForUser(element, usrName, usrLevel, "datagrid") &&
                    doc.CheckColumnVisibleIf(children, element, "Lanlara:VisibleColumnIf"))
                {
                    simpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(element);
                    complexType = XmlWithSchemaDocument.CheckSchemaComplexType(element);

                    // A complex type qualifies only with both AnchorRef and ComboBoxSelection, the
                    // pair that CreateColumn shows as a reference combo box.
                    if ((simpleType != null) || (element.SchemaTypeName != XmlQualifiedName.Empty) || (
                        (complexType != null) &&
                        doc.HasSchemaAttributeInternal(element, "Lanlara:AnchorRef") &&
                        doc.HasSchemaAttributeInternal(element, "Lanlara:ComboBoxSelection"))
                        || XmlWithSchemaDocument.IsRefsArray(element))
                    {
                        this.columnsCount++;
                        // InitHelper checks VisibleColumnIf for direct-child columns again,
                        // against this container node.
                        nodesAndSchemas[element] = children;
                        this.items.Add(element);
                        this.itemsCanContainsMultipleNodes.Add(XmlWithSchemaDocument.IsCanContainMultipleNodes(element, schema));
                    }
                }
            }
            // Fixed at this point, before the loop below appends columns taken from existing
            // nodes.
            this.columnsImmediateCount = this.columnsCount;
            foreach (XmlNodeCM aChild in allChildren)
            {
                // Schema element describing this existing node; the same test as above decides
                // whether it becomes a column.
                anElement = doc.GetSchemaElement(aChild);
                if (XmlWithSchemaDocument.VisibleForUser(anElement, usrName, usrLevel, "datagrid") &&
                    doc.CheckColumnVisibleIf(aChild, anElement, "Lanlara:VisibleColumnIf"))
                {
                    aSimpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(anElement);
                    aComplexType = XmlWithSchemaDocument.CheckSchemaComplexType(anElement);

                    if ((aSimpleType != null) || (anElement.SchemaTypeName != XmlQualifiedName.Empty) || (
                        (aComplexType != null) &&
                        doc.HasSchemaAttributeInternal(anElement, "Lanlara:AnchorRef") &&
                        doc.HasSchemaAttributeInternal(anElement, "Lanlara:ComboBoxSelection"))
                        || XmlWithSchemaDocument.IsRefsArray(anElement))
                    {
                        // An element reached through several records is added once, which keeps
                        // items and the parallel list aligned.
                        if (!this.items.Contains(anElement))
                        {
                            this.columnsCount++;
                            XmlNodeCM parent = aChild.ParentNode;
                            // Columns found this way are checked against the node's parent; when
                            // several records share the element, the first record found supplies
                            // it.
                            nodesAndSchemas[anElement] = parent;
                            this.items.Add(anElement);
                            this.itemsCanContainsMultipleNodes.Add(XmlWithSchemaDocument.IsCanContainMultipleNodes(anElement, schema));
                        }
                    }
                }
            }

            // These assignments must come before InitHelper, because CreateColumn and
            // CreateColumnHelper read the document, SchemaElement, the user and the path arrays.
            this.Grid = grid;
            this.document = doc;
            this.SchemaElement = schema;
            this.topmostNode = data;
            this.TableName = "Table";
            Style.MappingName = TableName;
            // Sized by the candidate count; CreateColumnHelper fills only the slots of the columns
            // it actually creates.
            this.tagNames = new string[this.columnsCount];
            this.tagNamesFullPaths = new string[this.columnsCount];
            this.immediatePaths = new UniqueList<Pair<string, bool>>(columnsCount);
            this.userName = usrName;
            this.userLevel = usrLevel;

            this.InitHelper(nodesAndSchemas);
        }

        /// <summary>
        /// Builds columns from an explicit element list instead of the schema's children, checking
        /// each element against the user and against VisibleColumnIf on the container node under
        /// data named after rowSchemaElement. The path arrays are sized to the full list before
        /// filtering, and columnsCount is finally replaced by the number of columns InitHelper
        /// created.
        /// </summary>
        public virtual void Initialize(
            XmlDataGrid grid, XmlNodeCM data, XmlSchemaElement rowSchemaElement,
            List<XmlSchemaElement> schemaElements, XmlWithSchemaDocument doc, string usrName, int usrLevel)
        {
            this.Grid = grid;
            this.document = doc;
            this.SchemaElement = rowSchemaElement;
            this.topmostNode = data;
            this.TableName = "Table";
            Style.MappingName = TableName;
            this.tagNames = new string[schemaElements.Count];
            this.tagNamesFullPaths = new string[schemaElements.Count];
            this.immediatePaths = new UniqueList<Pair<string, bool>>(schemaElements.Count);
            this.columnsCount = schemaElements.Count;
            this.columnsImmediateCount = this.columnsCount;
            this.userName = usrName;
            this.userLevel = usrLevel;

            // Container node used for the VisibleColumnIf checks and for the check InitHelper
            // repeats; all elements share it.
            XmlNodeCM parent = XmlWithSchemaDocument.GetImmediateChildByName(data, rowSchemaElement.Name);
            this.items = new UniqueList<XmlSchemaElement>(schemaElements.Count);
            this.itemsCanContainsMultipleNodes = new List<bool>(schemaElements.Count);
            var nodesAndSchemas = new Dictionary<XmlSchemaElement, XmlNodeCM>();
            int count = 0;
            foreach (XmlSchemaElement element in schemaElements)
            {
                if (!XmlWithSchemaDocument.VisibleForUser(element, usrName, usrLevel, "datagrid") ||
                    !doc.CheckColumnVisibleIf(parent, element, "Lanlara:VisibleColumnIf"))
                {
                    continue;
                }
                nodesAndSchemas[element] = parent;
                this.items.Add(element);
                // Needs SchemaElement, assigned above, to decide whether the element repeats
                // within a row.
                itemsCanContainsMultipleNodes.Add(XmlWithSchemaDocument.IsCanContainMultipleNodes(element, this.SchemaElement));
                // Counts elements flagged VisibleInTopDataGrid; they are subtracted from the total
                // to give columnsImmediateCount. Example: 5 columns created with 2 flagged gives
                // 3.
                if (document.GetSchemaAttributeInternal(element, "Lanlara:VisibleInTopDataGrid", false))
                {
                    count++;
                }
            }

            // Replaced by the number of columns actually created, since CreateColumn can skip an
            // element.
            this.columnsCount = this.InitHelper(nodesAndSchemas);

            this.columnsImmediateCount = (this.columnsCount - count);
        }

        /// <summary>
        /// Creates the columns in table order: the index column first, a data column for each
        /// element of items that still passes the user and VisibleColumnIf checks against its
        /// mapped node, and the filter column last. Returns how many data columns
        /// CreateColumnHelper added, which is fewer than items when an element matches no branch of
        /// CreateColumn.
        /// </summary>
        private int InitHelper(Dictionary<XmlSchemaElement, XmlNodeCM> nodesAndSchemas)
        {
            this.CreateIndexColumn();
            int index = 0;
            foreach (XmlSchemaElement element in this.items)
            {
                // Elements with no mapped node are checked against null.
                XmlNodeCM data = nodesAndSchemas.ContainsKey(element) ? nodesAndSchemas[element] : null;
                if (XmlWithSchemaDocument.VisibleForUser(element, userName, userLevel, "datagrid") &&
                    document.CheckColumnVisibleIf(data, element, "Lanlara:VisibleColumnIf"))
                {
                    this.CreateColumn(element, ref index);
                }
            }
            this.CreateFilterColumn();

            return index;
        }

        /// <summary>
        /// Chooses the DataColumn type and grid editor for one element, in this order: repeating
        /// elements; elements without an inline simple type (named types, then anchor-reference and
        /// refs-array complex types); inline simple types (enumerations, custom editors, booleans,
        /// dates, times, plain text). Each branch that makes a column calls CreateColumnHelper,
        /// which advances index; an element that matches no branch adds nothing and leaves index
        /// unchanged.
        /// </summary>
        protected virtual void CreateColumn(XmlSchemaElement element, ref int index)
        {
            // Caption clashes are resolved by prefixing the parent caption, then the grandparent
            // caption, then by appending spaces. Example: with Name taken and parent caption
            // Author, the caption becomes Author/Name; if that is taken and the grandparent is
            // Book, Book/Author/Name; if that is still taken, spaces are appended until it is
            // unique.
            string caption = XmlWithSchemaDocument.GetCaption(element, true);
            if (Columns.Contains(caption))
            {
                var parent = XmlWithSchemaDocument.GetSchemaParent(element);
                caption = XmlWithSchemaDocument.GetCaption(parent, true) + "/" + caption;
                if (this.Columns.Contains(caption))
                {
                    var grandparent = XmlWithSchemaDocument.GetSchemaParent(parent);
                    caption = XmlWithSchemaDocument.GetCaption(grandparent, true) + "/" + caption;
                }
            }
            // The caption is also the column name, mapping name and header, so it must be unique
            // within Columns.
            while (this.Columns.Contains(caption))
            {
                caption += " ";
            }
            XmlSchemaSimpleType schemaSimpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(element);
            XmlSchemaComplexType complexType = XmlWithSchemaDocument.CheckSchemaComplexType(element);
            // Checked first, so a repeating element gets the multi-node column whatever its type.
            bool canContainMultipleNodes = XmlWithSchemaDocument.IsCanContainMultipleNodes(element, this.SchemaElement);
            if (canContainMultipleNodes)
            {
                var column = new DataColumn()
                {
                    ColumnName = caption,
                    DataType = typeof(XmlDataGrid.MultiNodesItem),
                    ReadOnly = XmlWithSchemaDocument.GetSchemaAttribute(element, "Lanlara:ReadOnly", false)
                };
                CreateColumnHelper(column, element, ref index);

                // The repeated values are edited in a dialog box rather than in the cell.
                GridDialogBox multiNodesBox = new GridDialogBox("MultiNodesDialog", null, document, this, element, 
                    true);
                XmlDataGridCustomEditor multiNodesEditor = new XmlDataGridCustomEditor(this, multiNodesBox, document);
                multiNodesEditor.CellPaint += column_CellPaint;
                multiNodesEditor.MappingName = multiNodesEditor.HeaderText = caption;
                multiNodesEditor.NullText = "";

                Style.GridColumnStyles.Add(multiNodesEditor);
                return;
            }
            if (schemaSimpleType == null)
            {
                // Element declared with a named type rather than an inline simple type; the checks
                // below match on the type's local name, ignoring case.
                if (element.SchemaTypeName != XmlQualifiedName.Empty)
                {
                    var column = new DataColumn()
                    {
                        ColumnName = caption,
                        DataType = typeof(string),
                        ReadOnly = XmlWithSchemaDocument.GetSchemaAttribute(element, "Lanlara:ReadOnly", false)
                    };
                    if (element.DefaultValue != null)
                        column.DefaultValue = element.DefaultValue;
                    CreateColumnHelper(column, element, ref index);
                    // The column is created as string and switched to bool only after it is added,
                    // which is possible while the column holds no data.
                    if (string.Compare(element.SchemaTypeName.Name, "boolean", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        GridCheckColumn cbColumn = new GridCheckColumn(this);
                        cbColumn.TrueValue = true;
                        cbColumn.FalseValue = false;
                        cbColumn.NullText = "";
                        cbColumn.AllowNull = false;
                        cbColumn.MappingName = caption;
                        cbColumn.HeaderText = caption;
                        cbColumn.CellPaint += column_CellPaint;
                        this.Style.GridColumnStyles.Add(cbColumn);
                        column.DataType = typeof(bool);
                        return;
                    }
                    // A named date or dateTime stays a string column; only the editor treats it as
                    // a date, and isTime adds the long time pattern to the display format.
                    if ((string.Compare(element.SchemaTypeName.Name, "datetime", StringComparison.OrdinalIgnoreCase) == 0) 
                        || (string.Compare(element.SchemaTypeName.Name, "date", StringComparison.OrdinalIgnoreCase) == 0))
                    {
                        bool isTime = string.Compare(element.SchemaTypeName.Name, "datetime", StringComparison.OrdinalIgnoreCase) == 0;
                        GridDateTimePicker dateColumn = new GridDateTimePicker(isTime);
                        XmlDataGridCustomEditor dateColumnEdit = new XmlDataGridCustomEditor(this, dateColumn, document);

                        dateColumnEdit.CellPaint += column_CellPaint;

                        dateColumnEdit.MappingName = dateColumnEdit.HeaderText = caption;
                        // Display format follows the current thread culture: short date, plus long
                        // time for dateTime.
                        DateTimeFormatInfo cultureDate = (DateTimeFormatInfo)System.Threading.Thread.CurrentThread.
                            CurrentCulture.GetFormat(typeof(DateTimeFormatInfo));
                        if (cultureDate != null)
                            dateColumnEdit.Format = isTime ? (cultureDate.ShortDatePattern + " " + 
                                cultureDate.LongTimePattern) : cultureDate.ShortDatePattern;
                        dateColumnEdit.NullText = "";

                        this.Style.GridColumnStyles.Add(dateColumnEdit);
                        return;
                    }

                    // A named editor from the schema is hosted in a dialog box together with its
                    // EditorParams.
                    string editorName = document.GetSchemaAttributeInternal(element, "Lanlara:Editor", null);
                    if (editorName != null)
                    {
                        string editorParams = document.GetSchemaAttributeInternal(element, "Lanlara:EditorParams", null);
                        GridDialogBox complexEditor = new GridDialogBox(editorName, editorParams, document, this, element, false);

                        XmlDataGridCustomEditor complexEditorEdit = new XmlDataGridCustomEditor(this, complexEditor, document);

                        complexEditorEdit.CellPaint += column_CellPaint;

                        complexEditorEdit.MappingName = complexEditorEdit.HeaderText = caption;
                        complexEditorEdit.NullText = "";
                        this.Style.GridColumnStyles.Add(complexEditorEdit);
                        return;
                    }

                    // Fallback for named types: a text box, masked when the schema sets Password.
                    GridTextBox textColumn = new GridTextBox();
                    if (document.GetSchemaAttributeInternal(element, "Lanlara:Password", false))
                        textColumn.UseSystemPasswordChar = true;
                    XmlDataGridCustomEditor textColumnEdit = new XmlDataGridCustomEditor(this, textColumn, document);
                    textColumnEdit.CellPaint += column_CellPaint;
                    textColumnEdit.MappingName = textColumnEdit.HeaderText = caption;
                    textColumnEdit.NullText = "";

                    this.Style.GridColumnStyles.Add(textColumnEdit);
                    return;
                }
                // Only complex types without a named type get here; complex types that are neither
                // anchor references nor refs arrays produce no column.
                if (complexType != null)
                {
                    if (document.HasSchemaAttributeInternal(element, "Lanlara:AnchorRef") &&
                        document.HasSchemaAttributeInternal(element, "Lanlara:ComboBoxSelection"))
                    {
                        // Reference chosen from a combo box; the cell values are RefNodeItem
                        // objects built in CreateRowHelper.
                        var column = new DataColumn()
                        {
                            ColumnName = caption,
                            DataType = typeof(XmlDataGrid.RefNodeItem),
                            ReadOnly = XmlWithSchemaDocument.GetSchemaAttribute(element, "Lanlara:ReadOnly", false)
                        };
                        if (element.DefaultValue != null)
                            column.DefaultValue = element.DefaultValue;
                        CreateColumnHelper(column, element, ref index);

                        GridAnchorReferencesControl anchorReferencesBox = new GridAnchorReferencesControl(document, this, element);

                        XmlDataGridCustomEditor anchorReferencesEditor = new XmlDataGridCustomEditor(this, anchorReferencesBox, document);

                        anchorReferencesEditor.CellPaint += column_CellPaint;

                        anchorReferencesEditor.MappingName = anchorReferencesEditor.HeaderText = caption;
                        anchorReferencesEditor.NullText = "";

                        this.Style.GridColumnStyles.Add(anchorReferencesEditor);
                        return;
                    }

                    // Array of references; the cell values are RefsNodeItem objects listing the
                    // referenced names.
                    if (XmlWithSchemaDocument.IsRefsArray(element))
                    {
                        var column = new DataColumn()
                        {
                            ColumnName = caption,
                            DataType = typeof(XmlDataGrid.RefsNodeItem),
                            ReadOnly = XmlWithSchemaDocument.GetSchemaAttribute(element, "Lanlara:ReadOnly", false)
                        };
                        if (element.DefaultValue != null)
                            column.DefaultValue = element.DefaultValue;
                        CreateColumnHelper(column, element, ref index);

                        GridDialogBox dialogBox = new GridDialogBox(null, null, document, this, element, false);
                        XmlDataGridCustomEditor dialogBoxEdit = new XmlDataGridCustomEditor(this, dialogBox, document);

                        dialogBoxEdit.CellPaint += column_CellPaint;

                        dialogBoxEdit.MappingName = dialogBoxEdit.HeaderText = caption;
                        dialogBoxEdit.NullText = "";

                        this.Style.GridColumnStyles.Add(dialogBoxEdit);
                    }
                }
            }
            else
            {
                // Inline simple type: the column starts as string and may become bool or DateTime
                // below.
                var column = new DataColumn(caption, typeof(string))
                {
                    ReadOnly = XmlWithSchemaDocument.GetSchemaAttribute(element, "Lanlara:ReadOnly", false)
                };
                CreateColumnHelper(column, element, ref index);

                // A list type's enumeration facets sit on its item type, so the restriction is
                // taken from there.
                XmlSchemaSimpleTypeRestriction schemaRestriction = schemaSimpleType.Content as XmlSchemaSimpleTypeRestriction;
                XmlSchemaSimpleTypeList schemaList = schemaSimpleType.Content as XmlSchemaSimpleTypeList;
                if (schemaList != null)
                {
                    schemaRestriction = schemaList.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
                }

                // Enumerations get a combo box: multi-choice when ChoiceDropDown is set or the
                // type is a list, otherwise a single-choice box over the restriction's values.
                if ((schemaRestriction != null) && XmlWithSchemaDocument.ContainsEnumFacets(schemaRestriction))
                {
                    XmlDataGridCustomEditor columnEdit;
                    if (document.GetSchemaAttributeInternal(element, "Lanlara:ChoiceDropDown", false) || schemaList != null)
                    {
                        GridMultiChoiceComboBox enumComboBox = new GridMultiChoiceComboBox(document, this, element);
                        columnEdit = new XmlDataGridCustomEditor(this, enumComboBox, document);
                    }
                    else
                    {
                        GridComboBox enumComboBox = new GridComboBox(schemaRestriction);
                        columnEdit = new XmlDataGridCustomEditor(this, enumComboBox, document);
                    }

                    columnEdit.CellPaint += column_CellPaint;

                    columnEdit.MappingName = columnEdit.HeaderText = caption;
                    columnEdit.NullText = "";

                    this.Style.GridColumnStyles.Add(columnEdit);
                    return;
                }

                // A custom editor takes precedence over the boolean, date and time editors below.
                string editorName = document.GetSchemaAttributeInternal(element, "Lanlara:Editor", null);
                if (editorName != null)
                {
                    string editorParams = document.GetSchemaAttributeInternal(element, "Lanlara:EditorParams", null);
                    GridDialogBox complexEditor = new GridDialogBox(editorName, editorParams, document, this, element, false);
                    XmlDataGridCustomEditor complexEditorEdit = new XmlDataGridCustomEditor(this, complexEditor, document);

                    complexEditorEdit.CellPaint += column_CellPaint;

                    complexEditorEdit.MappingName = complexEditorEdit.HeaderText = caption;
                    complexEditorEdit.NullText = "";

                    this.Style.GridColumnStyles.Add(complexEditorEdit);
                    return;
                }

                // Boolean detection goes by the element's type name, as in the named-type branch.
                if (string.Compare(element.SchemaTypeName.Name, "boolean", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    GridCheckColumn cbColumn = new GridCheckColumn(this);
                    cbColumn.TrueValue = true;
                    cbColumn.FalseValue = false;
                    cbColumn.AllowNull = false;
                    cbColumn.NullText = "";
                    cbColumn.MappingName = caption;
                    cbColumn.HeaderText = caption;
                    cbColumn.CellPaint += column_CellPaint;
                    this.Style.GridColumnStyles.Add(cbColumn);
                    column.DataType = typeof(bool);
                    return;
                } 
                // Types derived from dateTime or date, or of type dateTime, get a date picker and
                // a DateTime column; isTime adds the time to the display format.
                if (schemaSimpleType.BaseXmlSchemaType.TypeCode == XmlTypeCode.DateTime || 
                    schemaSimpleType.BaseXmlSchemaType.TypeCode == XmlTypeCode.Date || 
                    schemaSimpleType.TypeCode == XmlTypeCode.DateTime)
                {
                    bool isTime = schemaSimpleType.BaseXmlSchemaType.TypeCode == XmlTypeCode.DateTime || schemaSimpleType.TypeCode == XmlTypeCode.DateTime;
                    GridDateTimePicker dateColumn = new GridDateTimePicker(isTime);
                    XmlDataGridCustomEditor dateColumnEdit = new XmlDataGridCustomEditor(this, dateColumn, document);

                    dateColumnEdit.CellPaint += column_CellPaint;

                    dateColumnEdit.MappingName = dateColumnEdit.HeaderText = caption;
                    DateTimeFormatInfo cultureDate = (DateTimeFormatInfo)System.Threading.Thread.CurrentThread.
                        CurrentCulture.GetFormat(typeof(DateTimeFormatInfo));
                    if (cultureDate != null)
                        dateColumnEdit.Format = isTime ? (cultureDate.ShortDatePattern + " " + cultureDate.LongTimePattern) :
                            cultureDate.ShortDatePattern;
                    dateColumnEdit.NullText = "";

                    this.Style.GridColumnStyles.Add(dateColumnEdit);
                    column.DataType = typeof(DateTime);
                    return;
                } 
                // Time values stay in a string column and are edited with a time control using the
                // culture's long time pattern.
                if (schemaSimpleType.TypeCode == XmlTypeCode.Time)
                {
                    GridTimeControl timeColumn = new GridTimeControl();
                    XmlDataGridCustomEditor timeColumnEdit = new XmlDataGridCustomEditor(this, timeColumn, document);

                    timeColumnEdit.CellPaint += column_CellPaint;

                    timeColumnEdit.MappingName = timeColumnEdit.HeaderText = caption;
                    timeColumnEdit.NullText = "";
                    DateTimeFormatInfo cultureDate = (DateTimeFormatInfo)System.Threading.Thread.CurrentThread.
                        CurrentCulture.GetFormat(typeof(DateTimeFormatInfo));
                    if (cultureDate != null)
                        timeColumnEdit.Format = cultureDate.LongTimePattern;

                    this.Style.GridColumnStyles.Add(timeColumnEdit);
                    return;
                }

                // Plain text: masked for Password, and the text box itself is made read-only when
                // the schema sets ReadOnly, besides the DataColumn flag.
                GridTextBox textColumn = new GridTextBox();
                if (document.GetSchemaAttributeInternal(element, "Lanlara:Password", false))
                    textColumn.UseSystemPasswordChar = true;
                if (XmlWithSchemaDocument.GetSchemaAttribute(element, "Lanlara:ReadOnly", false))
                    textColumn.ReadOnly = true;
                XmlDataGridCustomEditor textColumnEdit = new XmlDataGridCustomEditor(this, textColumn, document);

                textColumnEdit.CellPaint += column_CellPaint;

                textColumnEdit.MappingName = textColumnEdit.HeaderText = caption;
                textColumnEdit.NullText = "";

                this.Style.GridColumnStyles.Add(textColumnEdit);
            }
        }

        /// <summary>
        /// Adds the column and records, at slot index, the element's full schema path, its path
        /// relative to the row schema and its name, then advances index. The relative path drops
        /// the row's own path and the separating backslash; when the full path is not longer than
        /// that, the last path step is used instead. Example: row path Root\Item with element path
        /// Root\Item\Address\City gives Address\City, marked not immediate; Root\Item\Name gives
        /// Name, marked immediate.
        /// </summary>
        private void CreateColumnHelper(DataColumn column, XmlSchemaElement element, ref int index)
        {
            this.Columns.Add(column);
            tagNamesFullPaths[index] = XmlWithSchemaDocument.GetSchemaElementPath(element);

            string path;
            string parentPath = XmlWithSchemaDocument.GetFullNodePath(SchemaElement);
            if (tagNamesFullPaths[index].Length > parentPath.Length + 1)
            {
                path = tagNamesFullPaths[index].Substring(parentPath.Length + 1);
            }
            else
            {
                string[] tokens = tagNamesFullPaths[index].Split('\\');
                path = tokens[tokens.Length - 1];
            }
            immediatePaths.Add(new Pair<string, bool>(path, !path.Contains("\\")));

            tagNames[index] = element.Name;
            index++;
        }

        /// <summary>
        /// Builds the rows: the filter row first, then one row for each child of topmostNode whose
        /// name equals the row schema's name, that is visible to the user and, for a dictionary,
        /// whose record anchor is in FilteredNodes (a null FilteredNodes lets every record
        /// through). Rows are numbered from 1 in document order. With refresh false the table also
        /// starts listening to the document and turns editing on; with refresh true it clears and
        /// rebuilds the rows with editing suppressed, then restores the editing state.
        /// </summary>
        public virtual void FillData(bool refresh)
        {
            UniqueList<CAnchor> filteredNodes;
            if (XmlWithSchemaDocument.IsDictionary(topmostNode))
            {
                filteredNodes = FilteredNodes;
            }
            else
            {
                filteredNodes = null;
            }

            // First fill: editing is still false, so adding rows does not write anything back into
            // the document.
            if (!refresh)
            {
                // add filter row
                this.AddFilterRow();

                // add other rows
                int rowIndex = 1;
                XmlNodeCM node = topmostNode.FirstChild;
                while (node != null)
                {
                    if (node.Name == SchemaElement.Name && XmlWithSchemaDocument.VisibleForUser(node, userName, userLevel, "datagrid"))
                    {
                        // Records are matched against the filter by their anchor.
                        var anchor = XmlWithSchemaDocument.GetRecordAnchor(node, true);
                        if (filteredNodes == null || filteredNodes.Contains(anchor))
                        {
                            this.AddRow(node, rowIndex++);
                        }
                    }
                    node = node.NextSibling;
                }
                // Next number for records inserted later through document_NodeInserted.
                this.maxCurrentIndex = rowIndex;
                // These subscriptions are removed again in Hide.
                this.document.NodeInserted += document_NodeInserted;
                this.document.NodeRemoved += document_NodeRemoved;
                // From here on, row edits are written to the document.
                editing = true;
            }
            else
            {
                bool wasEditing = editing;
                // Clearing and re-adding the rows must not be taken for user edits.
                editing = false;

                this.Rows.Clear();
                this.AddFilterRow();
                int rowIndex = 1;
                XmlNodeCM node = topmostNode.FirstChild;
                while (node != null)
                {
                    if (node.Name == SchemaElement.Name && XmlWithSchemaDocument.VisibleForUser(node, userName, userLevel, "datagrid"))
                    {
                        var anchor = XmlWithSchemaDocument.GetRecordAnchor(node, true);
                        if (filteredNodes == null || filteredNodes.Contains(anchor))
                        {
                            this.AddRow(node, rowIndex++);
                        }
                    }
                    node = node.NextSibling;
                }
                this.maxCurrentIndex = rowIndex;

                editing = wasEditing;
            }
        }

        /// <summary>
        /// Detaches the table: stops listening to the document, removes each column style, unhooks
        /// its CellPaint handler and disposes it, then drops the references to the grid, document
        /// and data node and empties the per-column lists. The DataColumns and rows stay in place.
        /// </summary>
        public virtual void Hide()
        {
            this.document.NodeInserted -= document_NodeInserted;
            this.document.NodeRemoved -= document_NodeRemoved;
            // Styles are removed from the front until none remain, since the collection shrinks
            // with each removal.
            while (Style.GridColumnStyles.Count > 0)
            {
                var styleElement = Style.GridColumnStyles[0];;
                Style.GridColumnStyles.Remove(styleElement);
                // Custom editors and check columns are the two style types subscribed to CellPaint
                // here, so those are the ones unhooked.
                var customEditor = styleElement as XmlDataGridCustomEditor;
                if (customEditor != null)
                {
                    customEditor.CellPaint -= column_CellPaint;
                }
                var checkColumn = styleElement as GridCheckColumn;
                if (checkColumn != null)
                {
                    checkColumn.CellPaint -= column_CellPaint;
                }
                styleElement.Dispose();
            }
            this.Grid = null;
            this.document = null;
            this.topmostNode = null;
            this.items.Clear();
            this.itemsCanContainsMultipleNodes.Clear();
            this.immediatePaths.Clear();
        }

        /// <summary>
        /// Adds a row with no XML node, filled with schema default values for simple and named-type
        /// columns; the index and filter slots stay null. Adding it while editing is on makes
        /// OnRowChanged create the record node in the document.
        /// </summary>
        public virtual XmlDataRow AddEmptyRow()
        {
            object[] values = new object[this.columnsCount + 2];
            int index = 1;
            foreach (XmlSchemaElement child in items)
            {
                XmlSchemaSimpleType simpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(child);
                if ((simpleType != null) || child.SchemaTypeName != XmlQualifiedName.Empty)
                {
                    // A missing default leaves the slot null, so the column keeps its own default.
                    values[index] = child.DefaultValue != null ? Convert.ChangeType(child.DefaultValue, this.Columns[index].DataType) : null;
                }
                // index advances for every item, as item k maps to column k + 1.
                ++index;
            }

            // NewRow returns an XmlDataRow because of NewRowFromBuilder.
            var dataRow = (XmlDataRow)this.NewRow();
            dataRow.ItemArray = values;
            dataRow.XML = null;
            dataRow.TagNames = tagNames;
            dataRow.TagNamesFullPaths = tagNamesFullPaths;

            Rows.Add(dataRow);
            return dataRow;
        }

        /// <summary>
        /// Appends a row for a record node with the given row number. Nodes marked must-die get no
        /// row, and any exception while building or adding the row is caught, so that node is left
        /// out and the caller carries on.
        /// </summary>
        protected virtual void AddRow(XmlNodeCM rowNode, int index)
        {
            try
            {
                if (XmlWithSchemaDocument.IsMustDieNode(rowNode))
                    return;

                object[] values = CreateRowHelper(rowNode, index);

                var dataRow = (XmlDataRow)this.NewRow();
                dataRow.ItemArray = values;
                dataRow.XML = rowNode;
                dataRow.TagNames = tagNames;
                dataRow.TagNamesFullPaths = tagNamesFullPaths;
                Rows.Add(dataRow);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Makes NewRow create XmlDataRow instances bound to the document, which the casts
        /// throughout this class rely on.
        /// </summary>
        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return new XmlDataRow(builder, document);
        }

        /// <summary>
        /// Reports the row type to the DataTable, matching NewRowFromBuilder.
        /// </summary>
        protected override Type GetRowType()
        {
            return typeof(XmlDataRow);
        }

        /// <summary>
        /// No column style is made for this column, so the grid does not show it; it only carries
        /// the Int32.MinValue and Int32.MaxValue marks that tell the filter row from node rows.
        /// </summary>
        private void CreateFilterColumn()
        {
            DataColumn column = new DataColumn(FilterSortColumnName, typeof(int));
            Columns.Add(column);
        }

        /// <summary>
        /// Column 0 holds the row number, shown read-only under its localized header; it is created
        /// before any data column so data columns start at 1.
        /// </summary>
        private void CreateIndexColumn()
        {
            DataColumn column = new DataColumn(Messages.Get(IndexColumnName), typeof(int));
            this.Columns.Add(column);

            GridTextBox indexTextBox = new GridTextBox { ReadOnly = true };

            XmlDataGridCustomEditor indexTextBoxEdit = new XmlDataGridCustomEditor(this, indexTextBox, document);

            indexTextBoxEdit.CellPaint += column_CellPaint;

            indexTextBoxEdit.MappingName = indexTextBoxEdit.HeaderText = Messages.Get(IndexColumnName);
            indexTextBoxEdit.NullText = "";
            indexTextBoxEdit.ReadOnly = true;
            this.Style.GridColumnStyles.Add(indexTextBoxEdit);
        }

        /// <summary>
        /// Clipboard commands go to the editor control held in CurrentEditor; with none set they do
        /// nothing.
        /// </summary>
        public void CopyText()
        {
            if (CurrentEditor != null)
                CurrentEditor.Copy();
        }

        public void CutText()
        {
            if (CurrentEditor != null)
                CurrentEditor.Cut();
        }

        public void PasteText()
        {
            if (CurrentEditor != null)
                CurrentEditor.Paste();
        }

        /// <summary>
        /// Rebuilds the values of the row at rowIndex in the grid's view from node, writing
        /// rowIndex into the index column. Editing is off meanwhile so the change is not written
        /// back, and every column's read-only flag is lifted for the assignment because setting
        /// ItemArray on a read-only column throws; both are restored in finally blocks. Conversion
        /// errors from CreateRowHelper are not caught here.
        /// </summary>
        public virtual void RefreshRow(XmlNodeCM node, int rowIndex)
        {
            if (rowIndex >= this.Rows.Count)
                return;
            bool wasEditing = editing;
            editing = false;
            try
            {
            var dataRow = this.Grid.View[rowIndex].Row as XmlDataRow;
            if (dataRow != null)
            {
                object[] values = CreateRowHelper(node, rowIndex);

                bool[] wasReadOnly = new bool[dataRow.Table.Columns.Count];
                for (int i = 0; i < dataRow.Table.Columns.Count; ++i)
                {
                    wasReadOnly[i] = dataRow.Table.Columns[i].ReadOnly;
                    dataRow.Table.Columns[i].ReadOnly = false;
                }
                try
                {
                    dataRow.ItemArray = values;
                    dataRow.XML = node;
                    dataRow.TagNames = tagNames;
                    dataRow.TagNamesFullPaths = tagNamesFullPaths;
                }
                finally
                {
                    for (int i = 0; i < dataRow.Table.Columns.Count; ++i)
                    {
                        dataRow.Table.Columns[i].ReadOnly = wasReadOnly[i];
                    }
                }
            }
            }
            finally
            {
                editing = wasEditing;
            }
        }

        /// <summary>
        /// Produces the values array for one record: slot 0 the row number, slot k the value of
        /// data column k, and the last slot Int32.MaxValue. For an anchor-reference row node,
        /// immediate children are read from the referenced dictionary record, while longer paths
        /// are still resolved from rowNode. Repeating columns yield a MultiNodesItem; other columns
        /// yield a RefNodeItem, a RefsNodeItem, converted text, or DBNull when the node is missing
        /// or hidden.
        /// </summary>
        private object[] CreateRowHelper(XmlNodeCM rowNode, int index)
        {
            object[] values = new object[columnsCount + 2];
            values[0] = index;
            XmlNodeCM recordNode = rowNode.IsAnchorRef ? document.GetDictionaryRecord(rowNode.AnchorRef) : rowNode;
            Dictionary<string, XmlNodeCM> immediateItems = XmlWithSchemaDocument.GetImmediateChildren(recordNode);
            for (int i = 1; i <= columnsCount; i++)
            {
                XmlSchemaElement child = this.items[i - 1];
                if (!itemsCanContainsMultipleNodes[i - 1])
                {
                    XmlNodeCM childNode;
                    Pair<string, bool> path = immediatePaths[i - 1];
                    // Single-step paths come from the immediate-children dictionary; longer ones
                    // are walked with GetNode.
                    if (path.Second)
                    {
                        immediateItems.TryGetValue(path.First, out childNode);
                    }
                    else
                    {
                        childNode = XmlWithSchemaDocument.GetNode(rowNode, path.First);
                    }
                    XmlDataGrid.RefNodeItem refNodeItem = null;
                    XmlDataGrid.RefsNodeItem refsNodeItem = null;
                    string result = null;
                    if (childNode != null)
                    {
                        var visibleIf = document.GetSchemaAttributeInternal(child, "Lanlara:VisibleIf", null);
                        // A node hidden by its VisibleIf condition or from this user counts as
                        // absent and gives DBNull.
                        if (document.CheckVisibleIf(childNode, visibleIf) && XmlWithSchemaDocument.VisibleForUser(childNode, userName, userLevel, "datagrid"))
                        {
                            if ((document.HasSchemaAttributeInternal(child, "Lanlara:AnchorRef")) &&
                                (document.HasSchemaAttributeInternal(child, "Lanlara:ComboBoxSelection")))
                            {
                                // The cell text defaults to the node's UI name, is replaced by the
                                // text of the ComboBoxSelection child when that child exists, and
                                // becomes the localized EmptyNode text for a no-item node.
                                var cbInnerNodeXPath = document.GetSchemaAttributeInternal(child, "Lanlara:ComboBoxSelection", null);
                                var nodeText = document.GetNodeUINameInternal(childNode, child, false, null);
                                if (!string.IsNullOrEmpty(cbInnerNodeXPath))
                                {
                                    var cbInnerNode = XmlWithSchemaDocument.GetChildByName(childNode, cbInnerNodeXPath);
                                    if (cbInnerNode != null)
                                    {
                                        nodeText = cbInnerNode.InnerText;
                                    }
                                }
                                if (XmlWithSchemaDocument.IsNoItemNode(childNode))
                                {
                                    nodeText = Messages.Get("EmptyNode");
                                }
                                refNodeItem = new XmlDataGrid.RefNodeItem(nodeText, childNode);
                            }
                            else
                                if (XmlWithSchemaDocument.IsRefsArray(child))
                                {
                                    // The text lists each referenced node's UI name followed by a
                                    // semicolon, named through the first child element of the
                                    // refs-array schema; a collection holding only the fake
                                    // element gives empty text. Example: references named A and B
                                    // give A;B;.
                                    var nodeText = "";
                                    var childSchemaElements = XmlWithSchemaDocument.GetSchemaChildren(child);
                                    var childSchema = (XmlSchemaElement)childSchemaElements[0];
                                    if (!XmlWithSchemaDocument.IsContainOnlyFakeRefCollectionElement(childNode))
                                    {
                                        if (childNode.HasChildNodes)
                                        {
                                            foreach (XmlNodeCM subNode in childNode.ChildNodes)
                                            {
                                                nodeText += document.GetNodeUINameInternal(subNode, childSchema, false, null) + ";";
                                            }
                                        }
                                    }
                                    refsNodeItem = new XmlDataGrid.RefsNodeItem(nodeText, childNode);
                                }
                                else
                                {
                                    // Plain value: the node's text, replaced by the
                                    // ValueViewConverter's string when the schema names a
                                    // converter and it returns a string; otherwise, for a complex
                                    // element, the texts of its leaves joined with semicolons.
                                    result = childNode.InnerText;

                                    var viewConverterName = document.GetSchemaAttributeInternal(child, "Lanlara:ValueViewConverter", null);
                                    if (viewConverterName != null)
                                    {
                                        var viewConverterParams = document.GetSchemaAttributeInternal(child, "Lanlara:ValueViewConverterParams", null);
                                        var converterFactory = new ValueViewConverterFactory(viewConverterName, viewConverterParams, null);
                                        var converter = converterFactory.CreateConverter(childNode, childNode.InnerText);
                                        if (converter != null)
                                        {
                                            var viewText = converter.ConvertTo(null, null, childNode.InnerText, typeof(string)) as string;
                                            if (viewText != null)
                                            {
                                                result = viewText;
                                            }
                                        }
                                    }
                                    else
                                        if (XmlWithSchemaDocument.CheckSchemaComplexType(child) != null)
                                        {
                                            var innerText = new StringBuilder();
                                            MakeComplexNodeString(childNode, innerText);
                                            result = innerText.ToString();
                                        }
                                }
                        }
                    }
                    // No text: a refs item, else a ref item, else DBNull. For non-empty text
                    // outside DateTime columns, 1 and 0 become true and false in a bool column and
                    // anything else goes through Convert.ChangeType, which throws on text it
                    // cannot convert; AddRow catches that, RefreshRow does not.
                    if (result == null)
                    {
                        if (refsNodeItem != null)
                        {
                            values[i] = refsNodeItem;
                        }
                        else
                            if (refNodeItem == null)
                            {
                                values[i] = DBNull.Value;
                            }
                            else
                            {
                                values[i] = refNodeItem;
                            }
                    }
                    else
                        if (result.Length == 0)
                        {
                            // Empty text: DateTime columns keep a null slot, integer columns get
                            // 0, bool columns false, and any other column the empty string.
                            var dataType = Columns[i].DataType;
                            if (dataType == typeof(DateTime))
                                continue;
                            if (dataType == typeof(int) || dataType == typeof(uint) || dataType == typeof(Int64))
                                values[i] = 0;
                            else
                                if (dataType == typeof(bool))
                                    values[i] = false;
                                else
                                    values[i] = result;
                        }
                        else
                            if (Columns[i].DataType == typeof(DateTime))
                            {
                                // needTime follows the same rule as CreateColumn's date branch:
                                // the type or its base type is dateTime.
                                var schemaSimpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(child);
                                var needTime = false;
                                if (schemaSimpleType != null)
                                {
                                    needTime = schemaSimpleType.BaseXmlSchemaType.TypeCode == XmlTypeCode.DateTime ||
                                        schemaSimpleType.TypeCode == XmlTypeCode.DateTime;
                                }
                                DateTime parsed;
                                // Dates are shown with the current culture: "G" gives short date
                                // and long time, "d" gives short date only. Text that cannot be
                                // parsed is kept as it is.
                                values[i] = Util.TryParseDateTime(result, out parsed) ? (needTime ? parsed.ToString("G"): parsed.ToString("d")) : result;
                            }
                            else
                                values[i] = (Columns[i].DataType == typeof(bool) && (result == "1" || result == "0"))
                                    ? (object)(result == "1") : Convert.ChangeType(result, Columns[i].DataType);
                }
                else
                {
                    // Repeating column: every matching node under the row is collected, the cell
                    // shows their texts joined by semicolons with trailing semicolons trimmed, and
                    // a separate list records anchor references. Example: texts a and b build
                    // a;b;, shown as a;b.
                    var nodePath = XmlWithSchemaDocument.GetFullNodePath(rowNode);
                    var nodes = this.GetNodesByTagNamesFullPath(rowNode, i, nodePath);
                    var innerTextBuilder = new StringBuilder();
                    var itemsAnchorRefs = new List<string>();
                    if ((document.HasSchemaAttributeInternal(child, "Lanlara:AnchorRef")) &&
                        (document.HasSchemaAttributeInternal(child, "Lanlara:ComboBoxSelection")))
                    {
                        // For reference combos, an anchor reference is recorded only for nodes
                        // with a ComboBoxSelection child, and the empty anchor for no-item nodes
                        // with empty text, so the list can be shorter than nodes.
                        var cbInnerNodeXPath = document.GetSchemaAttributeInternal(child, "Lanlara:ComboBoxSelection", null);
                        foreach (var theNode in nodes)
                        {
                            var nodeText = document.GetNodeUINameInternal(theNode, child, false, null);
                            if (!string.IsNullOrEmpty(cbInnerNodeXPath))
                            {
                                var cbInnerNode = XmlWithSchemaDocument.GetChildByName(theNode, cbInnerNodeXPath);
                                if (cbInnerNode != null)
                                {
                                    nodeText = cbInnerNode.InnerText;
                                    itemsAnchorRefs.Add((XmlWithSchemaDocument.GetRecordAnchorRef(cbInnerNode, true)).ToString());
                                }
                            }
                            if (string.IsNullOrEmpty(nodeText) && XmlWithSchemaDocument.IsNoItemNode(theNode))
                            {
                                nodeText = Messages.Get("EmptyNode");
                                itemsAnchorRefs.Add(CAnchor.Empty().ToString());
                            }
                            innerTextBuilder.Append(nodeText + ";");
                        }
                    }
                    else
                    {
                        // Otherwise each node's own text serves as both its display text and its
                        // list entry.
                        foreach (var theNode in nodes)
                        {
                            innerTextBuilder.Append(theNode.InnerText + ";");
                            itemsAnchorRefs.Add(theNode.InnerText);
                        }
                    }
                    var innerText = innerTextBuilder.ToString();
                    values[i] = new XmlDataGrid.MultiNodesItem(innerText.TrimEnd(';'), nodes, itemsAnchorRefs);
                }
            }
            // Marks a node row in the filter/sort column; the filter row holds Int32.MinValue
            // there.
            values[columnsCount + 1] = Int32.MaxValue;
            return values;
        }

        /// <summary>
        /// Walks the subtree depth-first in document order, descending into nodes that have
        /// children and appending the text of each childless node plus a semicolon, unless that
        /// text is empty or the node's schema element sets Omit.
        /// </summary>
        private void MakeComplexNodeString(XmlNodeCM node, StringBuilder innerText)
        {
            var child = node.FirstChild;
            while (child != null)
            {
                if (child.HasChildNodes)
                {
                    MakeComplexNodeString(child, innerText);
                }
                else
                {
                    var schemaElement = document.GetSchemaElement(child);
                    var omit = document.GetSchemaAttributeInternal(schemaElement, "Lanlara:Omit", false);
                    if (!omit && !string.IsNullOrEmpty(child.InnerText))
                    {
                        innerText.Append(child.InnerText);
                        innerText.Append(";");
                    }
                }
                child = child.NextSibling;
            }
        }

        /// <summary>
        /// Adds the first row, which has no XML node: data cells DBNull, index slot null and
        /// Int32.MinValue in the filter/sort column. OnRowChanged skips the table's first row, and
        /// column_CellPaint paints view row 0 without a node in gainsboro.
        /// </summary>
        private XmlDataRow AddFilterRow()
        {
            object[] values = new object[this.columnsCount + 2];
            for (int i = 0; i < this.columnsCount; i++)
            {
                values[i + 1] = DBNull.Value;
            }
            values[columnsCount + 1] = Int32.MinValue;
            var dataRow = (XmlDataRow)this.NewRow();
            dataRow.ItemArray = values;
            dataRow.XML = null;
            dataRow.TagNames = tagNames;
            dataRow.TagNamesFullPaths = tagNamesFullPaths;
            Rows.Add(dataRow);
            return dataRow;
        }

        /// <summary>
        /// Finds the nodes of 1-based data column column under node, given node's own path: the
        /// column's full schema path minus that path and a backslash, searched with
        /// GetNodesBySchemaPath, or, when the full path is not longer, its last step searched with
        /// GetNodes. A null nodePath gives an empty list.
        /// </summary>
        private List<XmlNodeCM> GetNodesByTagNamesFullPath(XmlNodeCM node, int column, string nodePath)
        {
            if (nodePath != null)
            {
                if (tagNamesFullPaths[column - 1].Length > nodePath.Length + 1)
                {
                    string childNodePath = tagNamesFullPaths[column - 1].Substring(nodePath.Length + 1);
                    return XmlWithSchemaDocument.GetNodesBySchemaPath(node, childNodePath);
                }
                string[] tokens = tagNamesFullPaths[column - 1].Split('\\');
                return XmlWithSchemaDocument.GetNodes(node, tokens[tokens.Length - 1]);
            }
            return new List<XmlNodeCM>();
        }

        /// <summary>
        /// Writes a row change into the document while editing is on, for rows still in the table
        /// other than its first row. A row without a node gets one created under topmostNode, with
        /// document events ignored so document_NodeInserted does not add a second row. If any
        /// column differs, the row is verified and saved, or its changes are rejected; editing is
        /// off meanwhile so RejectChanges and saving do not re-enter this handler. The base handler
        /// always runs.
        /// </summary>
        protected override void OnRowChanged(DataRowChangeEventArgs e)
        {
            if (editing)
            {
                var row = (XmlDataRow)e.Row;
                // exclude first row in filter mode
                if (row.RowState != DataRowState.Detached && row.RowState != DataRowState.Deleted && row != (XmlDataRow)e.Row.Table.Rows[0])
                {
                    if (row.XML == null)
                    {
                        row.TagNames = this.tagNames;
                        row.TagNamesFullPaths = this.tagNamesFullPaths;

                        // Handle insertion here
                        XmlNodeCM newNode;
                        try
                        {
                            handleDocumentEvents = false;
                            newNode = document.CreateSubNodeByDefault(topmostNode, SchemaElement);
                        }
                        finally
                        {
                            handleDocumentEvents = true;
                        }
                        // If creation returns null the row keeps no node and still goes through
                        // the check and save below.
                        if (newNode != null)
                        {
                            row.XML = newNode;
                        }
                    }

                    try
                    {
						editing = false;

                        if (XmlDataRow.HasColumnChanged(row, StringComparison.InvariantCultureIgnoreCase, false))
                        {
                            if (row.VerifyItem())
                            {
                                row.SaveItemChangesToXml();
                            }
                            else
                            {
                                row.RejectChanges();
                            }
                        }
                    }
                    finally
                    {
                        editing = true;
                    }
                }
            }
            base.OnRowChanged(e);
        }

        /// <summary>
        /// While editing, accepts the row's pending changes before each column change, so the
        /// original version holds the values from just before this edit and RejectChanges in
        /// OnRowChanged undoes only this edit. A detached row throws RowNotInTableException, which
        /// is ignored.
        /// </summary>
        protected override void OnColumnChanging(DataColumnChangeEventArgs e)
        {
            if (editing)
            {
                try
                {
                    e.Row.AcceptChanges();
                }
                catch (RowNotInTableException)
                {
                }
            }
            base.OnColumnChanging(e);
        }

        /// <summary>
        /// While editing, removes the row's node from the document with document events ignored, so
        /// document_NodeRemoved does not look for the row again. The base handler, and with it the
        /// RowDeleted event, runs only in that case.
        /// </summary>
        protected override void OnRowDeleted(DataRowChangeEventArgs e)
        {
            var item = (XmlDataRow)e.Row;
            var node = item.XML;
            if (editing)
            {
                // Handle deletion here
                try
                {
                    handleDocumentEvents = false;
                    this.document.RemoveNode(node);
                }
                finally
                {
                    handleDocumentEvents = true;
                }
                base.OnRowDeleted(e);
            }
        }

        /// <summary>
        /// Adds a row, numbered with the next maxCurrentIndex, for a node inserted directly under
        /// topmostNode while handleDocumentEvents is set, when its name matches the row schema and
        /// both the schema and the node are visible to the user. Editing is off while adding so the
        /// new row is not written back, and then the grid's index column is refreshed.
        /// </summary>
        protected virtual void document_NodeInserted(XmlNodeCM parentNode, XmlNodeCM node)
        {
            if (handleDocumentEvents && parentNode == topmostNode && node.Name.Equals(SchemaElement.Name)
                && XmlWithSchemaDocument.VisibleForUser(SchemaElement, userName, userLevel, "datagrid") && 
                XmlWithSchemaDocument.VisibleForUser(node, userName, userLevel, "datagrid"))
            {
                bool wasEditing = this.editing;
                try
                {
                    editing = false;
                    AddRow(node, maxCurrentIndex++);
                    if (Grid != null)
                    {
                        Grid.RefreshIndex();
                    }
                }
                finally
                {
                    editing = wasEditing;
                }
            }
        }

        /// <summary>
        /// Removes the row bound to a node removed from topmostNode, found by reference. Editing is
        /// off during removal so OnRowDeleted does not remove the node a second time; a node with
        /// no row is ignored.
        /// </summary>
        protected virtual void document_NodeRemoved(XmlNodeCM parentNode, XmlNodeCM node)
        {
            if (handleDocumentEvents && parentNode == topmostNode)
            {
                XmlDataRow target = null;
                foreach (XmlDataRow item in Rows)
                {
                    if (item.XML == node)
                    {
                        target = item;
                        break;
                    }
                }
                if (target != null)
                {
                    bool wasEditing = this.editing;
                    try
                    {
                        editing = false;
                        this.Rows.Remove(target);
                        if (Grid != null)
                        {
                            Grid.RefreshIndex();
                        }
                    }
                    finally
                    {
                        editing = wasEditing;
                    }
                }
            }
        }

        /// <summary>
        /// Adjusts the look of one cell: background from the ColorInDatagrid schema attribute, gray
        /// text for read-only cells, masking for Password columns and line breaks shown as spaces.
        /// The row is looked up through the grid's DataSource, which must be a DataView. View row 0
        /// without a node, the filter row, gets a gainsboro background.
        /// </summary>
        private void column_CellPaint(object sender, DataGridColorEventArgs e)
        {
            var drv = ((DataView)Grid.DataSource)[e.Row];
            var row = (XmlDataRow)drv.Row;

            var node = row.XML;
            if (node != null)
            {
                var schemaElement = document.GetSchemaElement(node);
                var colorInDataGrid = document.GetSchemaAttributeInternal(schemaElement, "Lanlara:ColorInDatagrid", null);
                if (!string.IsNullOrEmpty(colorInDataGrid))
                {
                    // Attribute format: pairs of r,g,b and a condition separated by |; the first
                    // pair whose condition is empty or holds sets the background. Example:
                    // 255,0,0|C|0,255,0| splits into four tokens, giving red when C holds and
                    // green otherwise, since the last condition is empty. A trailing color without
                    // a condition is ignored.
                    var tokens = colorInDataGrid.Split('|');
                    for (var i = 0; i < tokens.Length - 1; i += 2)
                    {
                        var stringColor = tokens[i];
                        var components = stringColor.Split(',');
                        if (components.Length >= 3)
                        {
                            var color = Color.FromArgb(Convert.ToInt32(components[0]),
                                Convert.ToInt32(components[1]),
                                Convert.ToInt32(components[2]));
                            if (string.IsNullOrEmpty(tokens[i + 1]) ||
                                XmlWithSchemaDocument.CheckVisibleIf(node, schemaElement, tokens[i + 1]))
                            {
                                e.BackBrush = new SolidBrush(color);
                                break;
                            }
                        }
                    }
                }

                bool isReadOnly = false;
                // Column 0 is the index column; data column k maps to items[k - 1].
                if (e.Column > 0)
                {
                    var nodePath = XmlWithSchemaDocument.GetFullNodePath(node);
                    var nodes = this.GetNodesByTagNamesFullPath(node, e.Column, nodePath);
                    foreach (var theNode in nodes)
                    {
                        // The cell turns gray when any of its nodes is read-only or carries the
                        // Omit XML attribute, or when the column's schema sets ReadOnly.
                        if (XmlWithSchemaDocument.IsNodeReadOnly(theNode)
                            || XmlWithSchemaDocument.GetXmlAttribute(theNode, "Lanlara:Omit", false))
                        {
                            isReadOnly = true;
                            break;
                        }
                    }

                    XmlSchemaElement columnSchemaElement = items[e.Column - 1];
                    if (document.GetSchemaAttributeInternal(columnSchemaElement, "Lanlara:Password", false))
                    {
                        // Masking keeps the length: abc is shown as ***.
                        var value = e.CurrentCellValue as string;
                        if (value != null)
                            e.NewCellValue = new string('*', value.Length);
                    }

                    if (isReadOnly || document.GetSchemaAttributeInternal(columnSchemaElement, "Lanlara:ReadOnly", false))
                    {
                        e.ForeBrush = new SolidBrush(Color.Gray);
                    }
                }

                // Line breaks are drawn as spaces so the cell stays on one line.
                var stringValue = e.CurrentCellValue as string;

                if ((stringValue != null) && stringValue.Contains("\n"))
                {
                    e.NewCellValue = stringValue.Replace("\n", " ");
                }
            }
            else if (e.Row == 0)
            {
                e.BackBrush = new SolidBrush(Color.Gainsboro);
            }
        }

        /// <summary>
        /// Set by Initialize and cleared by Hide; column_CellPaint, RefreshRow and the Current
        /// properties dereference it.
        /// </summary>
        public XmlDataGrid Grid { get; protected set; }

        /// <summary>
        /// Editor control that receives CopyText, CutText and PasteText; only this class and its
        /// subclasses can read it.
        /// </summary>
        public CustomEditControl CurrentEditor
        {
            protected get;
            set;
        }

        public DataGridColumnStyle CurrentStyle
        {
            get;
            set;
        }

        /// <summary>
        /// Row schema element; row nodes are the children of topmostNode that have its name.
        /// </summary>
        public XmlSchemaElement SchemaElement { get; protected set; }

        /// <summary>
        /// First node of the current cell's column in the current row; null for the index column,
        /// an empty table, or a row with no node such as the filter row.
        /// </summary>
        public XmlNodeCM CurrentXmlNode
        {
            get
            {
                var cell = Grid.CurrentCell;
                var index = cell.ColumnNumber;
                if (Rows.Count > 0)
                {
                    var row = Grid.View[Grid.CurrentCell.RowNumber].Row as XmlDataRow;
                    var node = row != null ? row.XML : null;
                    if ((node != null) && (index > 0))
                    {
                        var nodePath = XmlWithSchemaDocument.GetFullNodePath(node);
                        var nodes = GetNodesByTagNamesFullPath(node, index, nodePath);
                        return (nodes.Count > 0) ? nodes[0] : null;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// All nodes of the current cell's column in the current row, or an empty list in the cases
        /// where CurrentXmlNode gives null.
        /// </summary>
        public List<XmlNodeCM> CurrentXmlNodes
        {
            get
            {
                var cell = Grid.CurrentCell;
                var index = cell.ColumnNumber;
                if (Rows.Count > 0)
                {
                    var row = Grid.View[Grid.CurrentCell.RowNumber].Row as XmlDataRow;
                    var node = row != null ? row.XML : null;
                    if ((node != null) && (index > 0))
                    {
                        var nodePath = XmlWithSchemaDocument.GetFullNodePath(node);
                        return GetNodesByTagNamesFullPath(node, index, nodePath);
                    }
                }
                return new List<XmlNodeCM>();
            }
        }

        /// <summary>
        /// Record anchors allowed into the rows when topmostNode is a dictionary; null lets every
        /// record in. It takes effect on the next FillData.
        /// </summary>
        public UniqueList<CAnchor> FilteredNodes { get; set; }
    }
}
