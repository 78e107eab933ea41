using System;
using System.Windows.Forms;
using System.Collections;

namespace Lanlara.Xml
{
	/// <summary>
	/// This class is an implementation of the 'IComparer' interface.
	/// </summary>
	public class ListViewColumnSorter: IComparer 
	{
		/// <summary>
		/// Specifies the column to be sorted
		/// </summary>
		private int ColumnToSort;
		/// <summary>
		/// Specifies the order in which to sort (i.e. 'Ascending').
		/// </summary>
		private SortOrder OrderOfSort;
		/// <summary>
		/// Case insensitive comparer object
		/// </summary>
		private readonly CaseInsensitiveComparer ObjectCompare;

		/// <summary>
		/// Class constructor.  Initializes various elements
		/// </summary>
		public ListViewColumnSorter()           
		{
			// Initialize the column to '0'
			ColumnToSort = 0;

			// Initialize the sort order to 'none'
			OrderOfSort = SortOrder.None;
			
			// Initialize the CaseInsensitiveComparer object
			ObjectCompare = new CaseInsensitiveComparer();
		}
        
		/// <summary>
		/// Column 2 is compared as numbers, column 3 as dates, all others as case-insensitive text.
		/// </summary>
		public int Compare(object x, object y) 
		{
			// Compare the two items
			ListViewItem listviewX, listviewY;
			listviewX = (ListViewItem)x;
			listviewY = (ListViewItem)y;
			int compareResult = 0;
			// Null items, or items lacking the sort column, compare as equal rather than throwing.
			if (listviewX != null && listviewY != null && listviewX.SubItems.Count > ColumnToSort && listviewY.SubItems.Count > ColumnToSort)
			{
				if (ColumnToSort == 2)
				{
					double doubleX, doubleY;
					// Text that does not parse becomes 0, so it sorts together with real zeros.
					double.TryParse(listviewX.SubItems[ColumnToSort].Text, out doubleX);
					double.TryParse(listviewY.SubItems[ColumnToSort].Text, out doubleY);
					compareResult = ObjectCompare.Compare(doubleX, doubleY);
				}
				else
					if (ColumnToSort == 3)
					{
						DateTime dateTimeX, dateTimeY;
						// Unparsable dates become DateTime.MinValue and sort before every real
						// date.
						DateTime.TryParse(listviewX.SubItems[ColumnToSort].Text, out dateTimeX);
						DateTime.TryParse(listviewY.SubItems[ColumnToSort].Text, out dateTimeY);
						compareResult = DateTime.Compare(dateTimeX, dateTimeY);
					}
					else
						compareResult = ObjectCompare.Compare(listviewX.SubItems[ColumnToSort].Text, listviewY.SubItems[ColumnToSort].Text);
			}

			// Calculate correct return value based on object comparison
			if (OrderOfSort == SortOrder.Ascending)
			{
				// Ascending sort is selected, return normal result of compare operation
				return compareResult;
			}
			else 
				if (OrderOfSort == SortOrder.Descending)
				{
					// Descending sort is selected, return negative result of compare operation
					return (-compareResult);
				}
				else
				{
					// Return '0' to indicate they are equal
					return 0;
				}
		}

        public int SortColumn
        {
            set
            {
                ColumnToSort = value;
            }

            get
            {
                return ColumnToSort;
            }
        }

        public SortOrder Order
        {
            set
            {
                OrderOfSort = value;
            }

            get
            {
                return OrderOfSort;
            }
        }
	}
}
