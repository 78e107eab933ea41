/*
 * Hosts an outside editor control over a DataGrid text column, shows it when a cell enters edit,
 * and writes its value back to an XmlDataTable when it loses focus. Edit checks schema and node
 * attributes, places and fills the editor, records the starting text, and registers itself and the
 * editor on the table. The editor's Leave event calls StopEdit, which compares the new value with
 * that text and writes it either to the current row or, through StopEditHelper, to every selected
 * row. Paint lets CellPaint handlers swap brushes or the shown text for each cell. The editor must
 * implement CustomEditControl, since Edit and StopEdit both cast it to that interface.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.LogRoute;
using Lanlara.Xml;

namespace Lanlara.XmlDataGrid
{
    public class XmlDataGridCustomEditor : DataGridTextBoxColumn
    {
        public event DataGridColorEventHandler CellPaint;

        /// <summary>
        /// The hosted control. It stays hidden until Edit shows it and is added to the grid's
        /// controls on the first edit.
        /// </summary>
        private Control editor;
        private XmlDataTable table;
        /// <summary>
        /// The cell's value as text when editing began, with null and DBNull stored as an empty
        /// string; StopEdit compares against it.
        /// </summary>
        private string prevValue;
        private bool IsBound;
        /// <summary>
        /// Set by Edit and read by StopEdit to write the value back and end the row edit, so
        /// StopEdit relies on Edit having run first.
        /// </summary>
        private int RowNum;
        private CurrencyManager currencyManager;
        private XmlWithSchemaDocument document;
        /// <summary>
        /// True only while Edit runs, so that a nested call to Edit returns at once.
        /// </summary>
        private bool inEdit;

        public XmlDataGridCustomEditor(XmlDataTable Table, Control Editor, XmlWithSchemaDocument doc)
        {
            editor = Editor;
            table = Table;
			// Marks the column read-only; the hosted control does the editing, and its Leave event
			// ends the edit.
			this.ReadOnly = true;
			Editor.Leave += new EventHandler(Column_Leave);
            Editor.Visible = false;
            this.document = doc;
        }

        protected override void Edit(CurrencyManager source, int rowNum, Rectangle bounds, bool readOnly, string instantText, bool cellIsVisible)
        {
            // Setting the editor's value can select a control of the editor; Mono then raises the
            // grid's Enter, whose handler calls Edit again.
            if (inEdit) return;
            inEdit = true;
            try
            {
                List<XmlNodeCM> tableNodes = table.CurrentXmlNodes;
                // Schema lookups use a node only when exactly one node is current; otherwise node
                // and schemaNode are null and are passed on as null.
                XmlNodeCM node = (tableNodes.Count == 1 ? tableNodes[0] : null);
                XmlSchemaElement schemaNode = (node != null ? XmlWithSchemaDocument.GetSchemaChild(table.SchemaElement, node.Name) : null);
                string schemaVisibleIf = this.document.GetSchemaAttributeInternal(schemaNode, "Lanlara:VisibleIf", null);

                // Row 0 skips this check. For any other row, a schema ReadOnly flag, a read-only
                // node, an Omit attribute or a failed VisibleIf test returns without showing the
                // editor.
                if ((rowNum != 0) && (this.document.GetSchemaAttributeInternal(schemaNode, "Lanlara:ReadOnly", false) || XmlWithSchemaDocument.IsNodeReadOnly(node) || XmlWithSchemaDocument.GetXmlAttribute(node, "Lanlara:Omit", false) || (!this.document.CheckVisibleIf(node, schemaVisibleIf)))) return;

                CustomEditControl customEditor = (CustomEditControl)editor;
                // IsBound ensures the editor is added to the grid's controls once, on the first
                // edit only.
                if (!IsBound)
                {
                    IsBound = true;
                    this.DataGridTableStyle.DataGrid.Controls.Add(editor);
                }
                //enter edit mode
                this.RowNum = rowNum;
                currencyManager = source;
                editor.Font = TextBox.Font;
                editor.Bounds = bounds;
                editor.Visible = true;
                editor.Tag = rowNum;
                customEditor.Value = GetColumnValueAtRow(source, rowNum);
                object editorValue = customEditor.Value;
                prevValue = (editorValue == null || editorValue == DBNull.Value) ? "" : editorValue.ToString();
                editor.Focus();
                // Editing the slot one past the last row first appends an empty row, so that
                // Rows[RowNum] below exists; with 5 rows, editing row 5 adds a sixth.
                if (table.Rows.Count == this.RowNum)
                {
                    table.AddEmptyRow();
                }
                // A failure in this block is logged while the editor stays shown and filled.
                try
                {
                    table.Rows[this.RowNum].BeginEdit();
                    // Registering this editor and column on the table exposes the open edit;
                    // StopEdit clears both again.
                    table.CurrentEditor = customEditor;
                    table.CurrentStyle = this;
                    XmlDataGrid grid = (XmlDataGrid)this.DataGridTableStyle.DataGrid;
                    // When the edited row is part of a selection of several rows, each selected
                    // row is selected again.
                    if (grid.SelectedRows.Count > 1 && grid.SelectedRows.Contains(this.RowNum))
                    {
                        foreach (int index in grid.SelectedRows)
                        {
                            grid.Select(index);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            finally
            {
                inEdit = false;
            }
        }

        public void Column_Leave(object sender, EventArgs e)
        {
            StopEdit();
        }

        /// <summary>
        /// Reads the editor's value, decides whether it differs from what Edit recorded, writes it
        /// back, then ends the row edit and hides the editor. Any exception is logged and leaves
        /// the remaining steps undone.
        /// </summary>
        public void StopEdit()
        {
            try
            {
                List<XmlNodeCM> tableNodes = table.CurrentXmlNodes;
                XmlNodeCM node = (tableNodes.Count == 1 ? tableNodes[0] : null);
                XmlDataGrid grid = (XmlDataGrid)this.DataGridTableStyle.DataGrid;
                object newValue = ((CustomEditControl)editor).Value;
                // The value is tested against three item types, and each is converted explicitly
                // to string for the comparison. Only a single-reference item also records the
                // node's current reference anchor.
                XmlDataGrid.RefNodeItem refItem = newValue as XmlDataGrid.RefNodeItem;
                XmlDataGrid.RefsNodeItem refsItem = newValue as XmlDataGrid.RefsNodeItem;
                XmlDataGrid.MultiNodesItem multiItem = newValue as XmlDataGrid.MultiNodesItem;
                string strValue;
                CAnchor? oldRefAnchor;
                if (refItem != null)
                {
                    strValue = (string)refItem;
                    oldRefAnchor = XmlWithSchemaDocument.GetRecordAnchorRef(node, false);
                }
                else if (refsItem != null)
                {
                    strValue = (string)refsItem;
                    oldRefAnchor = null;
                }
                else if (multiItem != null)
                {
                    strValue = (string)multiItem;
                    oldRefAnchor = null;
                }
                else
                {
                    strValue = (newValue == null || newValue == DBNull.Value) ? "" : (string)newValue;
                    oldRefAnchor = null;
                }

                XmlDataView dataView = currencyManager.List as XmlDataView;
                // Rows come from the grid's selection. Indexes outside the table's row range and
                // rows that are not XmlDataRow are skipped, and without an XmlDataView the list
                // stays empty.
                List<Pair<XmlNodeCM, XmlDataRow>> rowNodes = new List<Pair<XmlNodeCM, XmlDataRow>>(grid.SelectedRows.Count);
                if (dataView != null)
                {
                    XmlDataRow row;
                    foreach (int i in grid.SelectedRows)
                    {
                        if (i >= 0 && i < table.Rows.Count)
                        {
                            row = dataView[i].Row as XmlDataRow;
                            if (row != null)
                            {
                                rowNodes.Add(new Pair<XmlNodeCM, XmlDataRow>(row.XML, row));
                            }
                        }
                    }
                }

                // check whether multiple rows selected and some of them are not refreshed
                bool needRefreshRows = (grid.SelectedRows.Count > 1 && grid.SelectedRows.Contains(this.RowNum));

                // check whether the new value is mismatching the previous value
                bool wasChanged =
                    ((newValue == null || newValue == DBNull.Value) && prevValue.Length != 0) ||
                    strValue != prevValue ||
                    (oldRefAnchor.HasValue && oldRefAnchor != XmlWithSchemaDocument.GetRecordAnchor(refItem.node));

                // The table's registration of this editor is cleared before any writing, whatever
                // happens next.
                table.CurrentEditor = null;
                table.CurrentStyle = null;

                // The anchor test in wasChanged only runs when refItem is set, because
                // oldRefAnchor has a value only in that branch. A change made outside a multi-row
                // selection is stored only if the currency position is still on RowNum.
                if (wasChanged)
                {
                    if (needRefreshRows)
                    {
                        // save the changed value to the xml
                        this.StopEditHelper(rowNodes, newValue);
                        // finish the edit
                        this.EndEdit();
                        // refresh the attributes of all the nodes
                        grid.RefreshCurrentDictionary();
                    }
                    else if (currencyManager.Position == this.RowNum)
                    {
                        // just finish the edit operation in a simpler way
                        if (refItem != null)
                        {
                            this.SetColumnValueAtRow(currencyManager, this.RowNum, refItem);
                        }
                        else if (refsItem != null)
                        {
                            this.SetColumnValueAtRow(currencyManager, this.RowNum, refsItem);
                        }
                        else if (multiItem != null)
                        {
                            this.SetColumnValueAtRow(currencyManager, this.RowNum, multiItem);
                        }
                        else
                        {
                            this.SetColumnValueAtRow(currencyManager, this.RowNum, newValue);
                        }
                    }
                }
                if (dataView != null)
                {
                    if (this.RowNum >= 0 && this.RowNum < table.Rows.Count)
                    {
                        // The view row at RowNum has its edit ended whether or not a value was
                        // written.
                        dataView[this.RowNum].EndEdit();
                    }
                }

                // When several rows were collected, they are selected again by their XML nodes
                // rather than by index.
                if (rowNodes.Count > 1)
                {
                    List<XmlNodeCM> select = new List<XmlNodeCM>();
                    foreach (Pair<XmlNodeCM, XmlDataRow> pair in rowNodes) { select.Add(pair.First); }
                    if (dataView != null) { dataView.SelectRowsByNodes(select, grid); }
                }
                this.EndEdit();
                editor.Visible = false;
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
        }

        /// <summary>
        /// Applies one value to many rows. It first builds a copy of each row's items with the
        /// edited column replaced, then verifies and saves the copies to XML in order. A progress
        /// job runs and grid drawing stays suspended the whole time.
        /// </summary>
        private void StopEditHelper(List<Pair<XmlNodeCM, XmlDataRow>> rowNodes, object newValue)
        {
            XmlDataGrid grid = (XmlDataGrid)this.DataGridTableStyle.DataGrid;
            // The reference items are read again from the editor, which holds the same value
            // StopEdit passes as newValue.
            XmlDataGrid.RefNodeItem refItem = ((CustomEditControl)editor).Value as XmlDataGrid.RefNodeItem;
            XmlDataGrid.RefsNodeItem refsItem = ((CustomEditControl)editor).Value as XmlDataGrid.RefsNodeItem;
            XmlDataGrid.MultiNodesItem multiItem = newValue as XmlDataGrid.MultiNodesItem;
            DataColumn column = table.Columns[this.MappingName];
            // gridColNum is the grid's current column and goes to verification and saving;
            // tableColNum below is the column's position in the table.
            int gridColNum = grid.CurrentCell.ColumnNumber;
            try
            {
                ControlHelper.SuspendDrawing(grid);
                this.document.Progress.Progress_JobStarted(Messages.Get("DocumentProcessing"), false);
                this.document.Progress.Progress_TaskStarted(Messages.Get("DocumentProcessing"), rowNodes.Count, false);
                // If no table column matches MappingName, nothing is written, but progress and
                // drawing are still started and then restored.
                if (column != null)
                {
                    int tableColNum = table.Columns.IndexOf(column);
                    List<Pair<Pair<XmlNodeCM, XmlDataRow>, object[]>> rawValues = new List<Pair<Pair<XmlNodeCM, XmlDataRow>, object[]>>(rowNodes.Count);
                    for (int i = 0; i < rowNodes.Count; i++)
                    {
                        XmlNodeCM node = rowNodes[i].First;
                        XmlDataRow row = rowNodes[i].Second;
                        // Rows without a node or a data row are left out, so rawValues can be
                        // shorter than the count the progress task was given.
                        if (node != null && row != null && tableColNum != -1)
                        {
                            object[] rawValue = new object[row.ItemArray.Length];
                            Array.Copy(row.ItemArray, rawValue, rawValue.Length);
                            if (refItem != null)
                            {
                                rawValue[tableColNum] = refItem;
                            }
                            else if (refsItem != null)
                            {
                                rawValue[tableColNum] = refsItem;
                            }
                            else if (multiItem != null)
                            {
                                XmlDataGrid.MultiNodesItem oldValue = rawValue[tableColNum] as XmlDataGrid.MultiNodesItem;
                                // The merged item keeps the nodes already stored in the row and
                                // takes its text and values from the edited item. A row with no
                                // earlier multi-node value starts from an empty node list.
                                XmlDataGrid.MultiNodesItem mergedValue = new XmlDataGrid.MultiNodesItem(multiItem.ToString(), oldValue != null ? oldValue.nodes : new List<XmlNodeCM>(), multiItem.values);
                                rawValue[tableColNum] = mergedValue;
                            }
                            else
                            {
                                rawValue[tableColNum] = newValue;
                            }
                            rawValues.Add(new Pair<Pair<XmlNodeCM, XmlDataRow>, object[]>(rowNodes[i], rawValue));
                        }
                    }
                    // first step -- verification
                    for (int i = 0; i < rawValues.Count; i++)
                    {
                        this.document.Progress.Progress_Step();
                        Pair<Pair<XmlNodeCM, XmlDataRow>, object[]> pair = rawValues[i];
                        // The first row that fails verification or saving stops the loop, and rows
                        // before it stay saved. tableColNum indexes the copied array, which follows
                        // table column order.
                        if (!XmlDataRow.VerifyItem(pair.First.Second, pair.First.First, pair.Second[tableColNum], gridColNum)) { break; }
                        // A save exception is shown to the user as an error and also ends the
                        // loop.
                        try { XmlDataRow.SaveItemChangesToXml(pair.First.Second, pair.First.First, pair.Second[tableColNum], gridColNum, true, false); }
                        catch (Exception ex) { MessagesGUI.DisplayError(ex); break; }
                        // check whether we are able to handle Windows events in the meantime
                        if (i % 10 == 0) { System.Windows.Forms.Application.DoEvents(); }
                    }
                }
            }
            finally
            {
                // Runs even after a failed save: it stops the progress job, resumes drawing and
                // resets the cursor.
                this.document.Progress.Progress_JobStopped();
                ControlHelper.ResumeDrawing(grid);
                Cursor.Current = Cursors.Default;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // A new delegate for the same method and target removes the handler added in the
            // constructor.
            editor.Leave -= new EventHandler(Column_Leave);
            editor = null;
            table = null;
            currencyManager = null;
            this.document = null;
            base.Dispose(disposing);
        }

        protected override void Paint(Graphics g, Rectangle bounds, CurrencyManager source, int rowNum, Brush backBrush, Brush foreBrush, bool alignToRight)
        {
            // paintBase stays true unless a handler supplied replacement text; in that case the base
            // paint is skipped.
            bool paintBase = true;
            try
            {
                int gridColNum;
                // The handlers receive the column's index among the table style's column styles,
                // along with the row number and the cell's value.
                gridColNum = this.DataGridTableStyle.GridColumnStyles.IndexOf(this);
                DataGridColorEventArgs extraParams = new DataGridColorEventArgs(
                    gridColNum,
                    rowNum,
                    this.GetColumnValueAtRow(source, rowNum));
                this.OnCellPaint(extraParams);
                // Handler brushes replace the given ones only when set, and they also apply if the
                // base paint runs.
                if (extraParams.BackBrush != null) { backBrush = extraParams.BackBrush; }
                if (extraParams.ForeBrush != null) { foreBrush = extraParams.ForeBrush; }
                // A non-string NewCellValue is ignored, and the cell is painted normally.
                if (extraParams.NewCellValue != null)
                {
                    String newCellText = extraParams.NewCellValue as String;
                    if (newCellText != null)
                    {
                        this.PaintText(g, bounds, newCellText, backBrush, foreBrush, alignToRight);
                        paintBase = false;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
            finally
            {
                if (paintBase)
                {
                    // Errors from the base paint are swallowed, so painting one cell cannot throw
                    // out of Paint.
                    try
                    {
                        base.Paint(g, bounds, source, rowNum, backBrush, foreBrush, alignToRight);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Raises CellPaint with this column as sender. With no subscribers the arguments stay
        /// unchanged, and Paint uses its own brushes and the base text.
        /// </summary>
        protected virtual void OnCellPaint(DataGridColorEventArgs e)
        {
            if (CellPaint != null)
            {
                CellPaint(this, e);
            }
        }
    }

    //This is a hack interface, which must be member of all of
    //the controls you want to use as inline editor
    public interface CustomEditControl
	{
		/// <summary>
		/// Edit fills Value from the cell and StopEdit reads it back; StopEdit handles null,
		/// DBNull, a string, or the grid's RefNodeItem, RefsNodeItem or MultiNodesItem.
		/// </summary>
		object Value { get; set; }
        void Copy();
        void Cut();
        void Paste();
	}

    /// <summary>
    /// Paint reads back the BackBrush, ForeBrush and NewCellValue that handlers set on the
    /// arguments.
    /// </summary>
    public delegate void DataGridColorEventHandler(object sender, DataGridColorEventArgs e);
    public delegate void OnRButtonUpHandler(object sender);
    public delegate void OnMouseDoubleClickHandler(object sender);
}
