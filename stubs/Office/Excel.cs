// Stand-in for Microsoft Office Excel interop (Excel is a host program no registry serves): a
// worksheet that keeps the values put into its cells, with only the members the project calls;
// SaveAs writes the cells out as plain text, one row a line, the cells separated by tabs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlWBATemplate
    {
        xlWBATWorksheet = -4167
    }

    /// <summary>
    /// An Excel instance: it holds the workbooks made in it.
    /// </summary>
    public class Application
    {
        private readonly Workbooks workbooks = new Workbooks();

        public Workbooks Workbooks
        {
            get { return workbooks; }
        }

        public bool Visible { get; set; }

        public void Quit()
        {
        }
    }

    public class ApplicationClass : Application
    {
    }

    public class Workbooks
    {
        /// <summary>
        /// A new workbook of one empty worksheet.
        /// </summary>
        public Workbook Add(object template)
        {
            return new Workbook();
        }
    }

    public class Workbook
    {
        private readonly Worksheet sheet = new Worksheet();

        public object ActiveSheet
        {
            get { return sheet; }
        }

        public void Close(object saveChanges, object fileName, object routeWorkbook)
        {
        }
    }

    public class Worksheet
    {
        private readonly Dictionary<Tuple<int, int>, object> values = new Dictionary<Tuple<int, int>, object>();

        /// <summary>
        /// All cells of the sheet, addressed from row 1, column 1.
        /// </summary>
        public Range Cells
        {
            get { return new Range(this, 1, 1, 1048576, 16384); }
        }

        /// <summary>
        /// The smallest block holding every cell that has a value.
        /// </summary>
        public Range UsedRange
        {
            get
            {
                var used = values.Where(p => p.Value != null).Select(p => p.Key).ToList();
                if (used.Count == 0)
                    return new Range(this, 1, 1, 1, 1);
                int top = used.Min(k => k.Item1), left = used.Min(k => k.Item2);
                return new Range(this, top, left, used.Max(k => k.Item1) - top + 1, used.Max(k => k.Item2) - left + 1);
            }
        }

        /// <summary>
        /// The block from the cell named by cell1 (e.g. "B3") to the one named by cell2.
        /// </summary>
        public Range get_Range(object cell1, object cell2)
        {
            int row1, column1, row2, column2;
            ParseAddress(Convert.ToString(cell1), out row1, out column1);
            ParseAddress(Convert.ToString(cell2 ?? cell1), out row2, out column2);
            return new Range(this, Math.Min(row1, row2), Math.Min(column1, column2), Math.Abs(row2 - row1) + 1, Math.Abs(column2 - column1) + 1);
        }

        private static void ParseAddress(string address, out int row, out int column)
        {
            column = 0;
            int i = 0;
            for (; i < address.Length && char.IsLetter(address[i]); i++)
                column = column * 26 + char.ToUpperInvariant(address[i]) - 'A' + 1;
            row = int.Parse(address.Substring(i));
        }

        /// <summary>
        /// Writes the used cells as text: one line a row from row 1, the cells of a row separated
        /// by tabs. The other arguments (format, passwords, ...) are those of Excel and not used.
        /// </summary>
        public void SaveAs(string fileName, object fileFormat, object password, object writeResPassword, object readOnlyRecommended,
            object createBackup, object addToMru, object textCodepage, object textVisualLayout, object local)
        {
            int rows = values.Where(p => p.Value != null).Select(p => p.Key.Item1).DefaultIfEmpty(0).Max();
            int columns = values.Where(p => p.Value != null).Select(p => p.Key.Item2).DefaultIfEmpty(0).Max();
            var text = new StringBuilder();
            for (int row = 1; row <= rows; row++)
            {
                text.AppendLine(string.Join("\t", Enumerable.Range(1, columns).Select(column => Convert.ToString(GetValue(row, column)))));
            }
            File.WriteAllText(fileName, text.ToString(), Encoding.UTF8);
        }

        internal object GetValue(int row, int column)
        {
            object value;
            return values.TryGetValue(Tuple.Create(row, column), out value) ? value : null;
        }

        internal void SetValue(int row, int column, object value)
        {
            values[Tuple.Create(row, column)] = value;
        }
    }

    /// <summary>
    /// A block of cells of a worksheet. Rows and Columns are the same block counted by rows or
    /// by columns; Cells[row, column] is one cell, counted from the block's top left corner.
    /// </summary>
    public class Range
    {
        private readonly Worksheet sheet;
        private readonly int row, column, rows, columns, count;

        internal Range(Worksheet sheet, int row, int column, int rows, int columns)
            : this(sheet, row, column, rows, columns, rows * columns)
        {
        }

        private Range(Worksheet sheet, int row, int column, int rows, int columns, int count)
        {
            this.sheet = sheet;
            this.row = row;
            this.column = column;
            this.rows = rows;
            this.columns = columns;
            this.count = count;
        }

        public int Count
        {
            get { return count; }
        }

        public Range Rows
        {
            get { return new Range(sheet, row, column, rows, columns, rows); }
        }

        public Range Columns
        {
            get { return new Range(sheet, row, column, rows, columns, columns); }
        }

        public Range Cells
        {
            get { return new Range(sheet, row, column, rows, columns); }
        }

        public object this[object rowIndex, object columnIndex]
        {
            get { return new Range(sheet, row + Convert.ToInt32(rowIndex) - 1, column + Convert.ToInt32(columnIndex) - 1, 1, 1); }
        }

        /// <summary>
        /// The value of the block's top left cell.
        /// </summary>
        public object Value2
        {
            get { return sheet.GetValue(row, column); }
            set { sheet.SetValue(row, column, value); }
        }

        /// <summary>
        /// Layout only: kept, not shown in the text SaveAs writes.
        /// </summary>
        public object ColumnWidth { get; set; }

        public object NumberFormat { get; set; }

        private readonly Font font = new Font();

        public Font Font
        {
            get { return font; }
        }
    }

    public class Font
    {
        public object Bold { get; set; }
    }
}
