/*
 * Shows schema-described XML nodes in a WinForms DataGrid through an XmlDataTable and XmlDataView
 * pair that FillIn builds, binds and sizes column by column. Row 0 of the table acts as a filter
 * row: each change to it rebuilds the view's RowFilter from its cells. When a row is added, the
 * sort is rewritten so the XmlDataGridFilterColumn comes first. Column 0 of the view holds running
 * row numbers, which RefreshIndex rewrites after filtering or sorting. Clicks in the row header
 * keep SelectedRows up to date and raise the grid's own events, and Enter and Leave switch the
 * selection colour between full and lightened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.Xml;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.XmlDataGrid
{
    public class XmlDataGrid : System.Windows.Forms.DataGrid
    {
        public XmlDataGrid()
        {
            ControlHelper.SetDoubleBuffered(this, true);

            MouseDown += new MouseEventHandler(XmlDataGrid_MouseDown);
            MouseUp += new MouseEventHandler(XmlDataGrid_MouseUp);
            this.MouseDoubleClick += new MouseEventHandler(XmlDataGrid_MouseDoubleClick);
            this.Enter += new EventHandler(XmlDataGrid_Enter);
            this.Leave += new EventHandler(XmlDataGrid_Leave);

            // The table is still null here, so only the caption and background colours are set;
            // the selection colours wait for Init.
            SetSkinColors();
        }


        /// <summary>
        /// Pairs the text shown in a cell with a node. ToString and the string conversion both give
        /// the text, which is what the filter matches.
        /// </summary>
        public class RefNodeItem
        {
            public RefNodeItem(string text, XmlNodeCM node)
            {
                this.node = node;
                this.text = text;
            }

            public static explicit operator string(RefNodeItem i)
            {
                return i.text;
            }

            public override string ToString()
            {
                return text;
            }

            private readonly string text;
            public XmlNodeCM node { get; private set; }
        }


        /// <summary>
        /// Same shape as RefNodeItem, but the filter splits its text on ';' and matches any one of
        /// the parts.
        /// </summary>
        public class RefsNodeItem
        {
            public RefsNodeItem(string text, XmlNodeCM node)
            {
                this.node = node;
                this.text = text;
            }

            public static explicit operator string(RefsNodeItem i)
            {
                return i.text;
            }

            public override string ToString()
            {
                return text;
            }

            private readonly string text;
            public XmlNodeCM node { get; private set; }
        }


        /// <summary>
        /// Holds display text with lists of nodes and values. For filtering it is treated like
        /// RefsNodeItem, by splitting the text on ';'.
        /// </summary>
        public class MultiNodesItem
        {
            public MultiNodesItem(string text, List<XmlNodeCM> nodes, List<string> values)
            {
                this.nodes = nodes;
                this.text = text;
                this.values = values;
            }

            public static explicit operator string(MultiNodesItem i)
            {
                return i.text;
            }

            public override string ToString()
            {
                return text;
            }

            private readonly string text;
            public List<XmlNodeCM> nodes { get; private set; }
            public List<string> values { get; private set; }
        }


        /// <summary>
        /// Raised from MouseUp on a right-button release over a data row in the row header, after
        /// CurrentRowIndex and SelectedRows have been updated.
        /// </summary>
        public event OnRButtonUpHandler OnRButtonUp
        {
            add { rButtonUpHandler += value; }
            remove { rButtonUpHandler -= value; }
        }

        /// <summary>
        /// Raised only for a left-button double-click whose X lies inside the row header width.
        /// </summary>
        public event OnMouseDoubleClickHandler OnMouseDblClick
        {
            add { doubleClickHandler += value; }
            remove { doubleClickHandler -= value; }
        }

        /// <summary>
        /// Passed to VisibleForUser as the context that decides whether a schema element is shown
        /// as a grid column.
        /// </summary>
        public const string DataGridName = "datagrid";

        private OnRButtonUpHandler rButtonUpHandler;
        private OnMouseDoubleClickHandler doubleClickHandler;

        /// <summary>
        /// Holds view row indices of the selected rows. Init seeds it with 0 and FillSelectedRows
        /// rebuilds it after each mouse-up.
        /// </summary>
        private readonly UniqueList<int> selectedRows = new UniqueList<int>();

        private XmlDataView view;
        private XmlDataTable table;

        /// <summary>
        /// True while FillIn runs and while the ListChanged handler rewrites the sort, so ItemAdded
        /// notifications raised meanwhile are ignored.
        /// </summary>
        private bool isIniting;
        private XmlWithSchemaDocument document;
        /// <summary>
        /// Built by the FilterRefNode setter and handed to every table before Initialize; null when
        /// no reference node is set.
        /// </summary>
        private UniqueList<CAnchor> filteredNodes;
        private XmlNodeCM filterRefNode;

        /// <summary>
        /// Holds the column part of the last sort written, with its direction; it decides whether
        /// the next rewrite is ascending or descending.
        /// </summary>
        private string oldSortString = "";

        private const int WM_KEYUP = 0x0101;
        private const int WM_KEYDOWN = 0x0100;

        /// <summary>
        /// Order matters: the document is stored before the table uses it, FilteredNodes is set
        /// before Initialize, and Init binds the view before column widths are applied to the style
        /// that Init adds.
        /// </summary>
        public virtual void FillIn(string title, XmlNodeCM data, XmlSchemaElement schema, XmlWithSchemaDocument doc, string userName, int userLevel)
        {
            // The flag and the drawing suspension are undone in finally, even if initialization
            // throws.
            isIniting = true;
            ControlHelper.SuspendDrawing(this);
            try
            {
                document = doc;

                table = CreateTable();
                table.FilteredNodes = filteredNodes;
                table.Initialize(this, data, schema, document, userName, userLevel);

                view = CreateView();
                view.Initialize(data, document, table);

                Init(title);

                ICollection schemaChildren = XmlWithSchemaDocument.GetSchemaChildren(schema);
                int currentIdx = 1;
				// This node is the context against which Lanlara:VisibleColumnIf is evaluated for
				// each element.
				XmlNodeCM tableNode = XmlWithSchemaDocument.GetImmediateChildByName(data, schema.Name);

				foreach (XmlSchemaElement el in schemaChildren)
				{
					if (XmlWithSchemaDocument.VisibleForUser(el, userName, userLevel, DataGridName) && 
						document.CheckColumnVisibleIf(tableNode, el, "Lanlara:VisibleColumnIf"))
					{
						XmlSchemaSimpleType type = XmlWithSchemaDocument.CheckSchemaSimpleType(el);
						// Only the elements that XmlDataTable.Initialize turns into columns are
						// counted.
						if (type != null || !el.SchemaTypeName.IsEmpty || (
							XmlWithSchemaDocument.CheckSchemaComplexType(el) != null &&
							document.HasSchemaAttributeInternal(el, "Lanlara:AnchorRef") &&
							document.HasSchemaAttributeInternal(el, "Lanlara:ComboBoxSelection"))
							|| XmlWithSchemaDocument.IsRefsArray(el))
						{
							// A missing attribute yields 0, which leaves the style's own width in
							// place.
							int width = document.GetSchemaAttributeInternal(el, "Lanlara:ColumnWidth", 0);
							if (width > 0)
							{
								// currentIdx starts after the index column and counts only the
								// columns that get a style, so it has to advance in the same
								// order and under the same visibility and type checks that the
								// table uses to build its columns.
								TableStyles[0].GridColumnStyles[currentIdx].Width = width;
							}

							// For example, visible elements A (width 80) and B (no width) set
							// style 1 to 80 and leave style 2 unchanged.
							currentIdx++;
						}
					}
				}
            }
            finally
            {
                isIniting = false;
                ControlHelper.ResumeDrawing(this);
            }
        }

        /// <summary>
        /// Takes its columns from an explicit element list. Every visible element advances
        /// currentIdx here, with no type check as in the other overload.
        /// </summary>
        public virtual void FillIn(string title, XmlNodeCM data, XmlSchemaElement rowSchemaElement, List<XmlSchemaElement> schemaElements, XmlWithSchemaDocument doc, string userName, int userLevel)
        {
            isIniting = true;
            ControlHelper.SuspendDrawing(this);
            try
            {
                document = doc;

                table = CreateTable();
                table.FilteredNodes = filteredNodes;
                table.Initialize(this, data, rowSchemaElement, schemaElements, document, userName, userLevel);

                view = CreateView();
                view.Initialize(data, document, table);

                Init(title);

                int currentIdx = 1;
				XmlNodeCM tableNode = XmlWithSchemaDocument.GetImmediateChildByName(data, rowSchemaElement.Name);

				foreach (XmlSchemaElement el in schemaElements)
				{
					if (XmlWithSchemaDocument.VisibleForUser(el, userName, userLevel, DataGridName) && 
						document.CheckColumnVisibleIf(tableNode, el, "Lanlara:VisibleColumnIf"))
					{
						int width = document.GetSchemaAttributeInternal(el, "Lanlara:ColumnWidth", 0);
						if (width > 0)
						{
							TableStyles[0].GridColumnStyles[currentIdx].Width = width;
						}

						currentIdx++;
					}
				}
            }
            finally
            {
                isIniting = false;
                ControlHelper.ResumeDrawing(this);
            }
        }

        public void CopyText()
        {
            table.CopyText();
        }

        public void CutText()
        {
            table.CutText();
        }

        public void PasteText()
        {
            table.PasteText();
            // Refresh also reapplies the skin colours through the override below.
            Refresh();
        }

        public virtual void AcceptAllChanges()
        {
            table.AcceptChanges();
            Refresh();
        }

        /// <summary>
        /// Runs after the view exists. It fills the table, registers its style, binds the view, and
        /// only then can SetSkinColors reach the table's selection colours.
        /// </summary>
        protected virtual void Init(string title)
        {
            table.FillData(false);

            TableStyles.Add(table.Style);

            DataSource = view;
            CaptionText = XmlWithSchemaDocument.GetNodeUINameWithReplacedResource(title);

            selectedRows.Add(0);

            SetSkinColors();
        }

        /// <summary>
        /// The style is removed only if it is registered, so a second call does not try to remove
        /// it again.
        /// </summary>
        public virtual void HideGrid()
        {
            if (table != null)
            {
                if (TableStyles.Contains(table.Style))
                {
                    TableStyles.Remove(table.Style);
                }

                table.Hide();
            }
        }

        public virtual void StopEditing()
        {
            // Only custom editor column styles are told to stop editing; any other current style
            // is left as it is.
            if (table != null && table.CurrentStyle is XmlDataGridCustomEditor)
            {
                (table.CurrentStyle as XmlDataGridCustomEditor).StopEdit();
            }
        }

        /// <summary>
        /// Overrides must keep the ListChanged subscription, or sort rewriting and renumbering
        /// after an added row stop.
        /// </summary>
        protected virtual XmlDataView CreateView()
        {
            XmlDataView view = new XmlDataView();
            view.ListChanged += new ListChangedEventHandler(newView_ListChanged);
            return view;
        }

        /// <summary>
        /// Overrides must keep the RowChanged subscription, or edits to the filter row no longer
        /// change the view's RowFilter.
        /// </summary>
        protected virtual XmlDataTable CreateTable()
        {
            XmlDataTable table = new XmlDataTable();
            table.RowChanged += new DataRowChangeEventHandler(newTable_RowChanged);
            return table;
        }

        private void FillSelectedRows()
        {
            // Without a BindingContext the previous selection is kept unchanged.
            if (BindingContext != null)
            {
                selectedRows.Clear();

                CurrencyManager currencyManager = (CurrencyManager)BindingContext[DataSource, DataMember];
                // Assumes the bound list is a DataView; the cast throws otherwise.
                DataView dv = (DataView)currencyManager.List;
                for (int i = 0; i < dv.Count; i++)
                {
                    {
                        if (IsSelected(i))
                        {
                            selectedRows.Add(i);
                        }
                    }
                }

                // Row 0 is kept only when it is the sole selection: {0, 3, 5} becomes {3, 5},
                // while {0} stays.
                if (selectedRows.Count > 1 && selectedRows.Contains(0))
                {
                    selectedRows.Remove(0);
                }
            }
        }

        /// <summary>
        /// Unhooks handlers and clears the styles and binding before disposing the table and view,
        /// so the grid holds no reference to them; this runs whatever the disposing flag is.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            MouseDown -= new MouseEventHandler(XmlDataGrid_MouseDown);
            MouseUp -= new MouseEventHandler(XmlDataGrid_MouseUp);
            this.MouseDoubleClick -= new MouseEventHandler(XmlDataGrid_MouseDoubleClick);

            this.Enter -= new EventHandler(XmlDataGrid_Enter);
            this.Leave -= new EventHandler(XmlDataGrid_Leave);

            TableStyles.Clear();
            DataSource = null;
            CaptionText = null;

            if (table != null)
            {
                table.RowChanged -= new DataRowChangeEventHandler(newTable_RowChanged);
                table.Dispose();
                table = null;
            }

            if (view != null)
            {
                view.ListChanged -= new ListChangedEventHandler(newView_ListChanged);
                view.Dispose();
                view = null;
            }

            filterRefNode = null;

            base.Dispose(disposing);
        }

        /// <summary>
        /// Uses the Nevron skin palette when a skin is active and fixed colours otherwise.
        /// Selection colours are set only once a table exists.
        /// </summary>
        private void SetSkinColors()
        {
            if (NSkinManager.Instance.Skin != null)
            {
                if (table != null)
                {
                    table.Style.SelectionBackColor = NSkinManager.Instance.Skin.Palette.Highlight;
                    table.Style.SelectionForeColor = NSkinManager.Instance.Skin.Palette.HighlightText;
                }

                CaptionBackColor = NSkinManager.Instance.Skin.Palette.Caption;
                CaptionForeColor = NSkinManager.Instance.Skin.Palette.CaptionText;
            }
            else
            {
                if (table != null)
                {
                    table.Style.SelectionBackColor = Color.FromArgb(252, 197, 82);
                    table.Style.SelectionForeColor = Color.Black;                    
                }

                CaptionBackColor = Color.FromArgb(86, 86, 86);
                CaptionForeColor = Color.White;
            }

            BackgroundColor = SystemColors.Control;            
        }

        /// <summary>
        /// Any Refresh after Leave restores the full, unlightened selection colour.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();

            SetSkinColors();
        }

        public void RefreshCurrentDictionary()
        {
            if (table != null)
            {
                // Refilling reorders or replaces rows, so the row numbers are written again.
                table.FillData(true);

                RefreshIndex();
            }
        }

        /// <summary>
        /// Compares XML nodes by reference, not by content, scanning every table row. It needs
        /// FillIn to have run, since table is used without a null check.
        /// </summary>
        public XmlDataRow FindRow(XmlNodeCM node)
        {
            for (int i = 0; i < table.Rows.Count; i++)
            {
                XmlDataRow row = (XmlDataRow)table.Rows[i];
                if (ReferenceEquals(row.XML, node))
                {
                    return row;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes numbers into column 0 in current view order, starting at view row 1. For example,
        /// a four-row view gets 1, 2 and 3 in rows 1 to 3, and view row 0 is left untouched.
        /// </summary>
        internal void RefreshIndex()
        {
            if (view != null)
            {
                for (int i = 1; i < view.Count; i++)
                {
                    view[i][0] = i;	// FAQ 1-37 : Add a "Row Number" to a CDataGrid
                }
            }
        }

        /// <summary>
        /// Makes a value literal inside a RowFilter LIKE pattern: a quote is doubled, and *, %, [
        /// and ] are each wrapped in brackets. For example, 50% [a]'s becomes 50[%] [[]a[]]''s, and
        /// null becomes an empty string.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value ?? "";
            }

            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\'':
                        escaped.Append("''");
                        break;
                    case '*':
                    case '%':
                    case '[':
                    case ']':
                        escaped.Append('[').Append(c).Append(']');
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }

            return escaped.ToString();
        }

        #region Event Handling

        private void XmlDataGrid_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if ((e.Button == MouseButtons.Left) && (e.X < RowHeaderWidth))
            {
                if (doubleClickHandler != null)
                {
                    doubleClickHandler(this);
                }
            }
        }

        /// <summary>
        /// MouseDown event handler
        /// </summary>
        private void XmlDataGrid_MouseDown(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// MouseUp event handler
        /// </summary>
        private void XmlDataGrid_MouseUp(object sender, MouseEventArgs e)
        {
            // A release left of RowHeaderWidth counts as a row-header click. Every branch rebuilds
            // SelectedRows.
            if (e.X < RowHeaderWidth)
            {
                HitTestInfo ht = HitTest(e.X, e.Y);

                // HitTest gives -1 when the point is not over a data row.
                if (ht.Row != -1)
                {
                    CurrentRowIndex = ht.Row;

                    FillSelectedRows();

                    if ((e.Button == MouseButtons.Right) && (rButtonUpHandler != null))
                    {
                        rButtonUpHandler(this);
                    }
                }
                else
                {
                    FillSelectedRows();
                }
            }
            else
            {
                FillSelectedRows();
            }
        }

        /// <summary>
        /// ListChanged event handler
        /// </summary>			
        private void newView_ListChanged(object sender, ListChangedEventArgs e)
        {
            // Acts only on ItemAdded outside initialization, and only when a sort is set.
            if (!isIniting && e.ListChangedType == ListChangedType.ItemAdded)
            {
                int filterRowIndex = 0;
                // Finds where the filter row, table.Rows[0], sits in the view; if the current
                // filter hides it, nothing is rewritten.
                for (; filterRowIndex < view.Count; filterRowIndex++)
                {
                    XmlDataRow r = view[filterRowIndex].Row as XmlDataRow;
                    if (r != null && r == table.Rows[0])
                    {
                        break;
                    }
                }

                if (filterRowIndex < view.Count)
                {
                    // Stops nested ListChanged notifications raised by the sort and index rewrite
                    // from re-entering this branch.
                    isIniting = true;
                    try
                    {
                        if (!string.IsNullOrEmpty(view.Sort))
                        {
                            string newSort = oldSortString;

                            // Direction comes from oldSortString: ascending when it is empty,
                            // contains " ASC", or names no direction. It is then flipped when
                            // oldSortString contains the current Sort text.
                            bool sortAscending = string.IsNullOrEmpty(newSort) || newSort.Contains(" ASC") || (!newSort.Contains(" ASC") && !newSort.Contains(" DESC"));
                            if (newSort != null && newSort.Contains(view.Sort))
                            {
                                sortAscending = !sortAscending;
                            }

                            string ascDesc = sortAscending ? "ASC" : "DESC";

                            string filterString = string.Format("[{0}] ASC", "XmlDataGridFilterColumn");
                            // Strips the filter-column prefix and any ASC or DESC from the current
                            // sort to get the bare column, then appends the chosen direction.
                            string columnString = string.Format("{0} {1}", view.Sort.Replace(filterString + ",", "").Replace("ASC", "").Replace("DESC", ""), ascDesc);
                            // The filter column always leads the sort ascending, and the user's
                            // column follows.
                            newSort = string.Format("{0}, {1}", filterString, columnString);
                            view.Sort = newSort;
                            oldSortString = columnString;

                            RefreshIndex();
                        }
                    }
                    finally
                    {
                        isIniting = false;
                    }
                }
            }
        }

        /// <summary>
        /// RowChanged event handler
        /// </summary>			
        private void newTable_RowChanged(object sender, DataRowChangeEventArgs e)
        {
            // Only a change to the first table row, the filter row, rebuilds the filter. Edits to
            // any other row are ignored.
            XmlDataRow filterRow = (XmlDataRow)e.Row;

            if ((filterRow.Table.Rows.Count > 0) && (filterRow == filterRow.Table.Rows[0]))
            {
                if (view != null)
                {
                    StringBuilder filter = new StringBuilder();
                    for (int i = 0; i < filterRow.ItemArray.Length; i++)
                    {
                        // Strings, dates, node items and booleans each add a condition; cells of
                        // any other type, including empty ones, add nothing.
                        string s = filterRow.ItemArray[i] as string;
                        if (!string.IsNullOrEmpty(s))
                        {
                            filter.Append(string.Format(" AND [{0}] LIKE '*{1}*'", filterRow.Table.Columns[i].ColumnName, EscapeFilterValue(s)));
                        }
                        else 
                        {
                            if (filterRow.ItemArray[i] is DateTime)
                            {
                                // The date is compared in the current culture's short date form,
                                // against the column converted to a string.
                                filter.Append(string.Format(" AND CONVERT([{0}], 'System.String') LIKE '*{1}*'", filterRow.Table.Columns[i].ColumnName, ((DateTime)filterRow.ItemArray[i]).ToString("d")));
                            }
                            else if (filterRow.ItemArray[i] is RefNodeItem)
                            {
                                filter.Append(string.Format(" AND CONVERT([{0}], 'System.String') LIKE '*{1}*'", filterRow.Table.Columns[i].ColumnName, EscapeFilterValue(filterRow.ItemArray[i].ToString())));
                            }
                            else if (filterRow.ItemArray[i] is RefsNodeItem || filterRow.ItemArray[i] is MultiNodesItem)
                            {
                                // Each ';'-separated part becomes one LIKE test, and the parts are
                                // joined with OR inside parentheses. Text with no parts matches
                                // anything through LIKE '*'.
                                string[] components = filterRow.ItemArray[i].ToString().Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                                if (components.Length > 0)
                                {
                                    int current = 0;
                                    filter.Append(" AND (");
                                    foreach (string ss in components)
                                    {
                                        filter.Append(string.Format("CONVERT([{0}], 'System.String') LIKE '*{1}*'", filterRow.Table.Columns[i].ColumnName, EscapeFilterValue(ss)));

                                        if (current < components.Length - 1)
                                        {
                                            filter.Append(" OR ");
                                        }

                                        current++;
                                    }
                                    filter.Append(")");
                                }
                                else
                                {
                                    filter.Append(string.Format(" AND CONVERT([{0}], 'System.String') LIKE '*'", filterRow.Table.Columns[i].ColumnName));
                                }
                            }
                            else if (filterRow.ItemArray[i] is bool)
                            {
                                // A bool is written as True or False, so for example a Flag cell
                                // set to true together with a Name cell "ab" produces [Name] LIKE
                                // '*ab*' AND CONVERT([Flag], 'System.String') LIKE '*True*'.
                                filter.Append(string.Format(" AND CONVERT([{0}], 'System.String') LIKE '*{1}*'", filterRow.Table.Columns[i].ColumnName, ((bool)filterRow.ItemArray[i])));
                            }
                        }
                    }

                    // Every condition starts with " AND ", so the first prefix is cut off; no
                    // conditions clear the filter.
                    view.RowFilter = filter.Length > 0 ? filter.ToString().Substring(" AND ".Length) : "";

                    RefreshIndex();
                }
            }
        }

        protected override bool ProcessKeyPreview(ref Message m)
        {
            // Masking with Keys.KeyCode drops the modifier bits, so Shift+Tab is still matched as
            // Tab.
            Keys keyCode = (Keys)(int)m.WParam & Keys.KeyCode;
            if (m.Msg == WM_KEYDOWN || m.Msg == WM_KEYUP)
            {
                switch (keyCode)
                {
                    case Keys.Left:
                    case Keys.Right:
                    case Keys.Return:
                    case Keys.Tab:
                        {
                            if (keyCode == Keys.Return)
                            {
                                Select();
                            }

                            // Returning false without calling the base preview hands these keys to
                            // normal key processing. Return also moves focus to the grid first.
                            return false;
                        }
                }
            }
            return base.ProcessKeyPreview(ref m);
        }

        /// <summary>
        /// Restores the full selection colour, the same one SetSkinColors uses.
        /// </summary>
        private void XmlDataGrid_Enter(object sender, EventArgs e)
        {
            if (NSkinManager.Instance.Skin != null)
            {
                if (table != null)
                {
                    table.Style.SelectionBackColor = NSkinManager.Instance.Skin.Palette.Highlight;
                    table.Style.SelectionForeColor = NSkinManager.Instance.Skin.Palette.HighlightText;
                }
            }
            else
            {
                if (table != null)
                {
                    table.Style.SelectionBackColor = Color.FromArgb(252, 197, 82);
                    table.Style.SelectionForeColor = Color.Black;
                }
            }
        }

        /// <summary>
        /// Lightens each channel by 50, capped at 255, and keeps alpha: for example (252, 197, 82)
        /// becomes (255, 247, 132). Enter resets the colour, so the lightening does not pile up
        /// over one leave-enter cycle.
        /// </summary>
        private void XmlDataGrid_Leave(object sender, EventArgs e)
        {
            if (table != null)
            {
                Color skinColor = table.Style.SelectionBackColor;
                int r = skinColor.R + 50;
                int g = skinColor.G + 50;
                int b = skinColor.B + 50;
                r = r > 255 ? 255 : r;
                g = g > 255 ? 255 : g;
                b = b > 255 ? 255 : b;
                table.Style.SelectionBackColor = Color.FromArgb(skinColor.A, r, g, b);
            }
        }

        #endregion

        #region Properties

        public XmlNodeCM Data
        {
            get
            {
                // Returns null before FillIn has created a view.
                if (view == null)
                {
                    return null;
                }
                return view.Data;
            }
        }

        public XmlNodeCM CurrentXmlNode
        {
            get
            {
                if (table == null)
                {
                    return null;
                }
                return table.CurrentXmlNode;
            }
        }

        public XmlDataTable Table
        {
            get
            {
                return table;
            }
        }

        public XmlDataView View
        {
            get
            {
                return view;
            }
        }

        /// <summary>
        /// Returns the grid's own list, which the next mouse-up rebuilds in place.
        /// </summary>
        public List<int> SelectedRows
        {
            get
            {
                return selectedRows;
            }
        }

        public XmlNodeCM FilterRefNode
        {
            get
            {
                return filterRefNode;
            }

            // A non-null value needs document to be set, through FillIn or the Document setter,
            // because the filter nodes are built from it. The list is stored for later FillIn
            // calls and applied at once to an existing table, which is then refilled.
            set
            {
                filterRefNode = null;

                if (value != null)
                {
                    filteredNodes = new UniqueList<CAnchor>(document.MakeFilteringByRefNode(value));

                    filterRefNode = value;
                }
                else
                {
                    filteredNodes = null;
                }

                if (table != null)
                {
                    table.FilteredNodes = filteredNodes;
                    table.FillData(true);
                }
            }
        }

        /// <summary>
        /// Lets other code supply the document before FillIn, for example so that FilterRefNode can
        /// be set early.
        /// </summary>
        internal XmlWithSchemaDocument Document
        {
            set
            {
                document = value;
            }
        }

        #endregion
    }
}
