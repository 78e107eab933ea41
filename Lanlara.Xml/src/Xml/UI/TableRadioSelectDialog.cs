using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// Editor of a table whose rows and columns are the enumerations of two schema types named by
    /// Params ("rowsTypeName|columnsTypeName"); in each row one column is chosen. The value has the
    /// form "Row#Column1^True#Column2^False#|Row2#...|", keyed by the enumeration values, the same
    /// form TableRadioSelectConverter reads.
    /// </summary>
    public class TableRadioSelectDialog : LocalizableDialog, CustomDialog
    {
        private readonly DataGridView grid;
        private XmlNodeCM node;
        private XmlWithSchemaDocument document;
        private string parameters;
        private string value;
        private XmlSchemaSimpleTypeRestriction rows;
        private XmlSchemaSimpleTypeRestriction columns;

        public TableRadioSelectDialog()
        {
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect
            };
            grid.CellContentClick += grid_CellContentClick;

            Button ok = new Button { Text = "%DialogOk%", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
            Button cancel = new Button { Text = "%DialogCancel%", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
            Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 35 };
            ok.Location = new Point(buttons.Width - 160, 6);
            cancel.Location = new Point(buttons.Width - 80, 6);
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);

            Controls.Add(grid);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new Size(450, 300);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            ShowCaptionImage = false;
            Text = "%TableRadioSelectDialog%";
            Localize();
        }

        /// <summary>
        /// The row of rowsValue (the part up to the first '#' of each row), or null.
        /// </summary>
        public static string FindRowName(string rowName, string[] rowsValue)
        {
            if (rowsValue != null)
            {
                foreach (string row in rowsValue)
                {
                    string[] parts = row.Split('#');
                    if (parts[0] == rowName)
                        return row;
                }
            }
            return null;
        }

        /// <summary>
        /// Whether the column "columnName^True" is chosen among the parts of a row.
        /// </summary>
        public static bool FindColumnValue(string columnName, string[] columnsValue)
        {
            if (columnsValue != null)
            {
                foreach (string column in columnsValue)
                {
                    int index = column.IndexOf('^');
                    if (index >= 0 && column.Substring(0, index) == columnName)
                    {
                        bool result;
                        return bool.TryParse(column.Substring(index + 1), out result) && result;
                    }
                }
            }
            return false;
        }

        #region CustomDialog Members

        XmlWithSchemaDocument CustomDialog.Document
        {
            set { document = value; }
        }

        string CustomDialog.Params
        {
            set { parameters = value; }
        }

        string CustomDialog.Value
        {
            get { return value; }
            set { this.value = value; }
        }

        XmlNodeCM CustomDialog.Node
        {
            set { node = value; }
        }

        bool CustomDialog.DoModal()
        {
            XmlSchemaElement nodeSchema = document != null && node != null ? document.GetSchemaElement(node) : null;
            XmlSchema schema = nodeSchema != null ? XmlWithSchemaDocument.GetSchemaRoot(nodeSchema) : null;
            string[] names = parameters != null ? parameters.Split('|') : new string[0];
            if (schema == null || names.Length < 2)
                return false;
            rows = GetRestriction(schema, names[0]);
            columns = GetRestriction(schema, names[1]);
            if (rows == null || columns == null)
                return false;

            Fill();
            if (ShowDialog() != DialogResult.OK)
                return false;

            string result = "";
            foreach (DataGridViewRow gridRow in grid.Rows)
            {
                result += ((XmlSchemaEnumerationFacet)gridRow.Tag).Value + "#";
                for (int i = 1; i < grid.Columns.Count; i++)
                {
                    result += ((XmlSchemaEnumerationFacet)grid.Columns[i].Tag).Value + "^" + Convert.ToBoolean(gridRow.Cells[i].Value) + "#";
                }
                result += "|";
            }
            value = result;
            return true;
        }

        #endregion

        private static XmlSchemaSimpleTypeRestriction GetRestriction(XmlSchema schema, string typeName)
        {
            XmlSchemaSimpleType simple = schema.SchemaTypes[new XmlQualifiedName(typeName)] as XmlSchemaSimpleType;
            if (simple == null)
                return null;
            XmlSchemaSimpleTypeList list = simple.Content as XmlSchemaSimpleTypeList;
            return list != null ? list.BaseItemType.Content as XmlSchemaSimpleTypeRestriction : simple.Content as XmlSchemaSimpleTypeRestriction;
        }

        private void Fill()
        {
            grid.Columns.Clear();
            grid.Columns.Add(new DataGridViewTextBoxColumn { ReadOnly = true, HeaderText = "" });
            foreach (XmlSchemaObject facet in columns.Facets)
            {
                XmlSchemaEnumerationFacet column = facet as XmlSchemaEnumerationFacet;
                if (column != null)
                    grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = XmlWithSchemaDocument.GetEnumerationValue(column), Tag = column });
            }

            string[] valueRows = (value ?? "").Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (XmlSchemaObject facet in rows.Facets)
            {
                XmlSchemaEnumerationFacet row = facet as XmlSchemaEnumerationFacet;
                if (row == null)
                    continue;
                string rowValue = FindRowName(row.Value, valueRows);
                string[] valueColumns = string.IsNullOrEmpty(rowValue) ? null : rowValue.Split('#');
                int index = grid.Rows.Add();
                DataGridViewRow gridRow = grid.Rows[index];
                gridRow.Tag = row;
                gridRow.Cells[0].Value = XmlWithSchemaDocument.GetEnumerationValue(row);
                for (int i = 1; i < grid.Columns.Count; i++)
                {
                    gridRow.Cells[i].Value = FindColumnValue(((XmlSchemaEnumerationFacet)grid.Columns[i].Tag).Value, valueColumns);
                }
            }
        }

        /// <summary>
        /// Choosing a cell clears the other cells of its row.
        /// </summary>
        private void grid_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 1)
                return;
            DataGridViewRow gridRow = grid.Rows[e.RowIndex];
            for (int i = 1; i < grid.Columns.Count; i++)
            {
                gridRow.Cells[i].Value = i == e.ColumnIndex;
            }
            grid.EndEdit();
        }
    }
}
