// Stand-in for Microsoft Office Excel interop (Excel is a host program no registry serves): a
// worksheet that keeps the values put into its cells, with only the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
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
    }
}
