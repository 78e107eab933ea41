/*
 * Carries a cell's column, row and current value to a handler, which may set its font, back and
 * fore brushes, or a replacement value.
 */
using System;
using System.Drawing;

namespace Lanlara.XmlDataGrid
{
	public class DataGridColorEventArgs : EventArgs
	{
		public readonly int Column;
		public readonly int Row;
		public readonly object CurrentCellValue;
		public Font TextFont;
		public Brush BackBrush;
		public Brush ForeBrush;
		public object NewCellValue;

		public DataGridColorEventArgs(int column, int row, object currentCellValue)
		{
			Column = column;
			Row = row;
			CurrentCellValue = currentCellValue;
		}
	}
}
