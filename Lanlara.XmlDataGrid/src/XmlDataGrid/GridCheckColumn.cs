/*
 * Provides a checkbox grid column that edits one boolean per row and can copy a single change to
 * every row in a multi-row selection. Edit checks the schema and node read-only flags, saves the
 * row and its CurrencyManager, and sets the lockValue and beingEdited flags. Paint then watches
 * for the left mouse button or the space key over the current cell and calls Commit, which ends
 * editing through StopEdit. StopEdit copies the edited row's new value to the other selected rows,
 * ends each row's edit and rebuilds the selection from XML nodes. Paint also raises CellPaint so a
 * handler can swap the cell's brushes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using Lanlara.WinAPI;

namespace Lanlara.XmlDataGrid {
    /// <summary>
    /// Summary description for GridCheckColumn.
    /// </summary>
    public class GridCheckColumn: DataGridBoolColumn {
        /// <summary>
        /// Raised from each Paint call before drawing; a handler that sets BackBrush or ForeBrush
        /// on the args replaces the brush used for that cell.
        /// </summary>
        public event DataGridColorEventHandler CellPaint;
        /// <summary>
        /// Windows virtual-key code for the space bar, read through GetKeyState in Paint as a
        /// second way to toggle besides a mouse click.
        /// </summary>
        public const int VK_SPACE=0x20;
        /// <summary>
        /// Set only by the table constructor; the container constructor leaves it null.
        /// </summary>
        private readonly XmlDataTable table;

        public GridCheckColumn(XmlDataTable Table) {
            InitializeComponent();
            table=Table;
        }

        public GridCheckColumn(System.ComponentModel.IContainer container) {
            ///
            /// Required for Windows.Forms Class Composition Designer support
            ///
            container.Add(this);
            InitializeComponent();
        }

        #region DataMembers
        /// <summary>
        /// Row and CurrencyManager saved by Edit; StopEdit reads the value back from them and does
        /// nothing while currencyManager is still null.
        /// </summary>
        private int RowNum;
        private CurrencyManager currencyManager;

        /// <summary>
        /// Copy of the edited cell taken in Edit, with null or DBNull read as false, and inverted
        /// by Paint on each toggle.
        /// </summary>
        private bool saveValue;
        private int saveRow;
        /// <summary>
        /// lockValue blocks a toggle in Paint: Edit and Commit set it, and the next paint of
        /// saveRow clears it, so the paint that follows Edit cannot flip the value. beingEdited is
        /// true from Edit until Commit.
        /// </summary>
        private bool lockValue;
        private bool beingEdited;

        private System.ComponentModel.IContainer components;
        #endregion


        #region DataGridTextBoxColumn
        protected override void Edit(CurrencyManager source, int rowNum, Rectangle bounds, bool readOnly, string instantText, bool cellIsVisible) {
            Lanlara.Xml.XmlNodeCM node=table.CurrentXmlNode;
            System.Xml.Schema.XmlSchemaElement element=node!=null? Lanlara.Xml.XmlWithSchemaDocument.GetSchemaChild(table.SchemaElement, node.Name): null;
            // Row 0 is always editable; other rows only when neither the schema child for the
            // current node carries Lanlara:ReadOnly nor the node itself is read-only. Otherwise
            // the call returns without entering edit mode.
            if(rowNum==0 || !(Lanlara.Xml.XmlWithSchemaDocument.GetSchemaAttribute(element, "Lanlara:ReadOnly", false) || Lanlara.Xml.XmlWithSchemaDocument.IsNodeReadOnly(node))){
                // Only row 0 may stay in the null state; StopEdit turns AllowNull off again once a
                // real value exists.
                AllowNull=rowNum==0;
                lockValue=true;
                beingEdited=true;
                saveRow=rowNum;
                object val=base.GetColumnValueAtRow(source, rowNum);
                saveValue=(val==null || val is System.DBNull)? false: (bool)val;
                // readOnly is forced to false because the read-only decision was already made
                // above.
                base.Edit(source, rowNum, bounds, false, instantText, cellIsVisible);
                RowNum=rowNum;
                currencyManager=source;


                XmlDataGrid dataGrid=(XmlDataGrid)DataGridTableStyle.DataGrid;
                // When the edited row is part of a multi-row selection, each selected row is
                // selected again so the whole set stays marked during the edit.
                if(dataGrid.SelectedRows.Count>1 && dataGrid.SelectedRows.Contains(rowNum)) {
                    foreach(int row in dataGrid.SelectedRows) {
                        dataGrid.Select(row);
                    }
                }
            }
        }

        protected override bool Commit(CurrencyManager cm, int rowNum) {
            lockValue=true;
            beingEdited=false;
            // StopEdit runs only after a successful base commit, so a rejected value is not copied
            // to other selected rows.
            bool committed=base.Commit(cm, rowNum);
            if(committed) {
                StopEdit();
            }
            return committed;
        }

        public void StopEdit() {
            if(currencyManager!=null) {
                object val=GetColumnValueAtRow(currencyManager, RowNum);
                // A null or DBNull value, for example row 0 left empty, skips all propagation and
                // row ending below.
                if(val!=null && val.GetType()!=typeof(System.DBNull)) {
                    AllowNull=false;
                    XmlDataGrid dataGrid=(XmlDataGrid)DataGridTableStyle.DataGrid;
                    bool newVal=(bool)val;

                    // The selected rows' XML nodes are captured before any value changes, so the
                    // selection can later be rebuilt by node rather than by view position; indexes
                    // outside the table's row count are skipped.
                    List<Lanlara.Xml.XmlNodeCM> selectedRows=new List<Lanlara.Xml.XmlNodeCM>(dataGrid.SelectedRows.Count);
                    XmlDataView dataView=currencyManager.List as XmlDataView;
                    if(dataView!=null) {
                        foreach(int index in dataGrid.SelectedRows) {
                            if(index>=0 && index<table.Rows.Count) {
                                XmlDataRow row=dataView[index].Row as XmlDataRow;
                                if (row != null)
                                {
                                    selectedRows.Add(row.XML);
                                }
                            }
                        }
                    }


                    table.CurrentEditor=null;
                    table.CurrentStyle=null;
                    // Only selected rows whose value differs are written. E.g. rows 2, 5 and 7
                    // selected, row 5 toggled to true, row 2 already true: only row 7 is written.
                    if(dataGrid.SelectedRows.Count>1 && dataGrid.SelectedRows.Contains(RowNum)) {
                        foreach(int index in dataGrid.SelectedRows) {
                            object rowValue=GetColumnValueAtRow(currencyManager, index);
                            bool rowBoolValue=(rowValue==null || rowValue is System.DBNull)? false: (bool)rowValue;
                            if(rowBoolValue!=newVal) {
                                currencyManager.Position=index;
                                // If the CurrencyManager refuses the move, the loop stops and the
                                // remaining rows keep their old values.
                                if(currencyManager.Position!=index) {
                                    break;
                                }
                                SetColumnValueAtRow(currencyManager, index, newVal);
                            }
                        }
                    }
                    else if(currencyManager.Position==RowNum) {
                        SetColumnValueAtRow(currencyManager, RowNum, newVal);
                    }

                    // These view positions are mapped to rows through the view when there is one.
                    if(dataGrid.SelectedRows.Count>1 && dataGrid.SelectedRows.Contains(RowNum)) {
                        foreach(int index in dataGrid.SelectedRows) {
                            if(dataView!=null) {
                                dataView[index].Row.EndEdit();
                            }
                            else {
                                table.Rows[index].EndEdit();
                            }
                        }
                    }
                    else {
                        if(dataView!=null) {
                            dataView[RowNum].Row.EndEdit();
                        }
                        else {
                            table.Rows[RowNum].EndEdit();
                        }
                    }

                    // Rebuilds the grid selection from the nodes captured earlier, matched against
                    // the view's current row order.
                    if (dataGrid.SelectedRows.Count > 1 && dataView != null) {
                        dataView.SelectRowsByNodes(selectedRows, dataGrid);
                    }
                }
            }
        }

        protected override void Paint(System.Drawing.Graphics g, System.Drawing.Rectangle bounds, CurrencyManager source, int rowNum, System.Drawing.Brush backBrush, Brush foreBrush, bool alignToRight) {
            try {
                Point clientPoint=DataGridTableStyle.DataGrid.PointToClient(Form.MousePosition);
                DataGrid dataGrid=DataGridTableStyle.DataGrid;
                // A press is the left button held with the cursor inside the current cell, or the
                // space key held (GetKeyState returns a negative value while the key is down), and
                // counts only while the grid has focus.
                bool isClicked=Control.MouseButtons==MouseButtons.Left
                    && dataGrid.GetCellBounds(dataGrid.CurrentCell).Contains(clientPoint);
                bool isDown=dataGrid.Focused && (isClicked || WinAPI.WinAPI.GetKeyState(VK_SPACE)<0);

                // Toggles only the row being edited and only after an earlier paint of that row
                // cleared lockValue; Commit sets beingEdited to false, so one press gives one
                // toggle.
                if(!lockValue && beingEdited) {
                    if(isDown && saveRow==rowNum) {
                        saveValue = !saveValue;
                        lockValue=false;
                        Commit(currencyManager, rowNum);
                    }
                }
                // Clears the lock on each paint of the edited row, including right after a Commit
                // from this same call.
                if(saveRow==rowNum) {
                    lockValue=false;
                }

                // Column index is this style's position in the table style, passed to CellPaint
                // handlers with the row and its current value.
                int col=DataGridTableStyle.GridColumnStyles.IndexOf(this);
                DataGridColorEventArgs args=new DataGridColorEventArgs(col, rowNum, GetColumnValueAtRow(source, rowNum));
                OnCellPaint(args);
                if(args.BackBrush!=null)
                    backBrush=args.BackBrush;
                if(args.ForeBrush!=null)
                    foreBrush=args.ForeBrush;
            }
            finally {
                // Drawing sits in finally so the cell is still painted if any step above throws,
                // using whichever brushes were set by then.
                base.Paint(g, bounds, source, rowNum, backBrush, foreBrush, alignToRight);
            }
        }

        #endregion

        #region CellPaint Event
        /// <summary>
        /// Copies the delegate to a local before the null check so an unsubscribe between the check
        /// and the call cannot leave a null handler.
        /// </summary>
        protected virtual void OnCellPaint(DataGridColorEventArgs e) {
            DataGridColorEventHandler handler=CellPaint;
            if(handler!=null) handler(this, e);
        }
        #endregion

        protected override void Dispose(bool disposing) {
            if(disposing) {
                if(components!=null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            components=new System.ComponentModel.Container();
        }
    }
}
