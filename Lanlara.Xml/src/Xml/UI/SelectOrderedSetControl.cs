/*
 * A two-list picker: items move between an "all" list and a "selected" list, and the selected list
 * can be reordered. Two dictionaries keyed by each item's Text hold the model, and the two list
 * boxes show it, possibly narrowed by the quick find boxes. Each move handler updates map and box
 * together, then calls UpdateButtons, then raises its parameterless event, so listeners already
 * see the new state. When AllowAddAllAll is on, the "*" entry can stand alone in the selection,
 * and while it is there the add actions do nothing.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Windows.Forms;


#endregion

namespace Lanlara.Xml.UI
{
	public partial class SelectOrderedSetControl : UserControl
	{
		#region Type definitions
		[Serializable]
		public class SelectableItem
		{
			public object Item { get; set; }
			public string Text { get; set; }
			public int Index { get; set; }

			#region Overrides
			public override string ToString()
			{
				return Text;
			}
			#endregion //Overrides
		}

		public delegate void AddItemHandler();
		public delegate void AddAllItemsHandler();
		public delegate void RemoveItemHandler();
		public delegate void RemoveAllItemsHandler();
		public delegate void AddAllAllItemsHandler();
		#endregion //Type definitions

		#region Events
		public event AddItemHandler OnAddItem;
		public event AddAllItemsHandler OnAddAllItems;
		public event RemoveItemHandler OnRemoveItem;
		public event RemoveAllItemsHandler OnRemoveAllItems;
		public event AddAllAllItemsHandler OnAddAllAllItems;
		#endregion

		#region Fields

		private const string allAllItemName = "*";
		/// <summary>
		/// Shared by every instance of the control. Its Text matches allAllItemName, so the
		/// ContainsKey("*") checks find it.
		/// </summary>
		public static readonly SelectableItem AllAllItem = new SelectableItem(){Text = "*"};

		/// <summary>
		/// Model for the left list box. The boxes can be filtered by quick find, so these maps, not
		/// the boxes, are the full sets.
		/// </summary>
		Dictionary<string, SelectableItem> allItems = new Dictionary<string, SelectableItem>();
		Dictionary<string, SelectableItem> selectedItems = new Dictionary<string, SelectableItem>();

		private bool allowReorder; 
		private bool allowAddAllAll;
		#endregion //Fields

		#region Properties

		/// <summary>
		/// True only while the "*" entry is selected and the feature is on. Add actions are blocked
		/// and removed entries are not returned to the "all" list.
		/// </summary>
		private bool IsAllAllSelectedAdded
		{
			get { return allowAddAllAll && selectedItems.ContainsKey(allAllItemName); }
		}

		public string AllItemsText { get; set; }

		public string SelectedItemsText { get; set; }
        
        public List<SelectableItem> AllItems // input
		{
			get
			{
                return new List<SelectableItem>(allItems.Values);
			}

			set
			{
				// A null list gives an empty map. Two items with the same Text make Dictionary.Add
				// throw. Entries also present in SelectedItems are not removed, so both boxes can
				// show them.
				allItems = new Dictionary<string, SelectableItem>(value != null ? value.Count : 0);
				if(value != null)
					foreach (SelectableItem item in value)
						allItems.Add(item.Text, item);
				FillListBoxes();
			}
		}

        public List<SelectableItem> SelectedItems // input and output
        {
            get
            {
                // The chosen order is taken from the list box, so reordering with the move buttons
                // is kept; entries the quick find hides from the box follow in map order.
                List<SelectableItem> items = new List<SelectableItem>(selectedItems.Count);
                // Each box entry is read as an NListBoxItem whose Tag holds the SelectableItem
                // that was added.
                foreach (Nevron.UI.WinForm.Controls.NListBoxItem item in selectedItemsListBox.Items)
                    items.Add((SelectableItem)item.Tag);
                foreach (SelectableItem item in selectedItems.Values)
                    if (!items.Contains(item))
                        items.Add(item);
                return items;
            }

            set
            {
				selectedItems = new Dictionary<string, SelectableItem>(value != null ? value.Count : 0);
				if(value != null)
					foreach (SelectableItem item in value)
						selectedItems.Add(item.Text, item);
				FillListBoxes();
            }
        }

        public bool AllowReorder  // input. Whether to allow the components order to be changed
        {
            get { return allowReorder; }

            // Only visibility changes here. The Enabled state comes from UpdateButtons and the box
            // Enter handlers.
            set
            {
				allowReorder = value;
				moveUpButton.Visible = allowReorder;
				moveDownButton.Visible = allowReorder;
            }
        }

		public bool AllowAddAllAll // input. Whether to allow add all *
		{
			get { return allowAddAllAll; }

			set
			{
				allowAddAllAll = value;
				addAllAllButton.Visible = allowAddAllAll;
			}
		}
        #endregion //Properties

		#region Constructors

		public SelectOrderedSetControl()
		{
			InitializeComponent();

			// Reduce flicker
			ControlHelper.SetDoubleBuffered(this, true);

			AllItemsText = "";
			SelectedItemsText = "";

			// Goes through the property so the move buttons are made visible along with the field.
			AllowReorder = true;
        }
        #endregion //Constructors

        #region Input and Output Methods

		// Fill list boxes
		public void FillListBoxes()
		{
			selectedItemsListBox.BeginUpdate();
			allItemsListBox.BeginUpdate();

			try
			{
				allItemsListBox.Items.Clear();
				selectedItemsListBox.Items.Clear();

				foreach (KeyValuePair<string, SelectableItem> keyValuePair in allItems)
				{
					allItemsListBox.Items.Add(keyValuePair.Value);
				}

				foreach (KeyValuePair<string, SelectableItem> keyValuePair in selectedItems)
				{
					selectedItemsListBox.Items.Add(keyValuePair.Value);
				}

				if (selectedItemsListBox.Items.Count > 0)
				{
					selectedItemsListBox.SelectedIndex = 0;
				}
				if (allItemsListBox.Items.Count > 0)
				{
					allItemsListBox.SelectedIndex = 0;
				}
			}
			finally
			{
				selectedItemsListBox.EndUpdate();
				allItemsListBox.EndUpdate();
			}
			
			// Runs after EndUpdate so the button state reflects the refilled boxes.
			UpdateButtons();
		}
        #endregion  //Input and Output Methods

		#region Utilities

		/// <summary>
		/// Puts the entries shown in the "all" box back in ascending Index order. Example: the box
		/// shows C(2), A(0), B(1). A moves from slot 1 to 0, then B from 2 to 1, and C is left at
		/// 2. Items hidden by quick find are skipped and take no slot. List.Sort is not stable, so
		/// equal Index values may land in any order.
		/// </summary>
		private void SortAllItems()
		{
			List<SelectableItem> items = new List<SelectableItem>(allItems.Values);

			items.Sort(
				delegate(SelectableItem item1, SelectableItem item2)
				{
					if (item1.Index < item2.Index)
						return -1;

					if (item1.Index > item2.Index)
						return 1;

					return 0;
				}
			);

			int last = 0;

			// Set the sorted order.

			foreach (SelectableItem selectableItem in items)
			{
				int index = allItemsListBox.Items.IndexOf(selectableItem);

				if (index != -1)
				{
					allItemsListBox.Items.SetIndex(index, last++);
				}
			}
		}

		/// <summary>
		/// Shows only items whose Text contains the filter, ignoring case, and selects the first
		/// match. The maps are left unchanged.
		/// </summary>
		private static void FillBox(Nevron.UI.WinForm.Controls.NListBox listBox, List<SelectableItem> items, string filter)
		{
			listBox.BeginUpdate();

			listBox.Items.Clear();
			foreach (var item in items)
			{
				if (item.ToString().IndexOf(filter, StringComparison.OrdinalIgnoreCase) != -1)
				{
					listBox.Items.Add(item);
				}
			}

			if (listBox.Items.Count > 0)
			{
				listBox.SelectedIndex = 0;
			}

			listBox.EndUpdate();
		}
		
		// Update status of buttons
		private void UpdateButtons()
		{
			// The second condition equals !IsAllAllSelectedAdded: while "*" is selected, every add
			// button is disabled.
			addAllItemsButton.Enabled = allItemsListBox.Items.Count > 0 &&
				(!AllowAddAllAll || !selectedItems.ContainsKey(allAllItemName));
			addItemButton.Enabled = allItemsListBox.Items.Count > 0 && allItemsListBox.SelectedIndex != -1 &&
				(!AllowAddAllAll || !selectedItems.ContainsKey(allAllItemName));
			removeAllItemsButton.Enabled = selectedItemsListBox.Items.Count > 0;
			removeItemButton.Enabled = selectedItemsListBox.Items.Count > 0 && selectedItemsListBox.SelectedIndex != -1;
			// The non-short-circuit & still gives a plain boolean AND here.
			moveDownButton.Enabled = AllowReorder & selectedItemsListBox.Items.Count > 0;
			moveUpButton.Enabled = AllowReorder & selectedItemsListBox.Items.Count > 0;
			addAllAllButton.Enabled = allItemsListBox.Items.Count > 0 &&
				(!AllowAddAllAll || !selectedItems.ContainsKey(allAllItemName));
		}
		#endregion //Utilities

		private void SelectOrderedSetControl_Load(object sender, EventArgs e)
		{
			// At run time the localized texts replace any AllItemsText and SelectedItemsText the
			// caller set earlier. In the designer the caller's values are kept.
			if (!DesignMode)
			{
				quickFindAllTextBox.Prompt = Messages.Get("QuickFind");
				quickFindVisibleTextBox.Prompt = Messages.Get("QuickFind");

				quickFindAllTextBox.Text = "";
				quickFindVisibleTextBox.Text = "";

				Text = Messages.Get("DialogDictionaryRefsCaption");

				AllItemsText = Messages.Get("AllElements");
				SelectedItemsText = Messages.Get("SelectedElements");
			}

			allItemsLabel.Text = AllItemsText;
			selectedItemsLabel.Text = SelectedItemsText;
			
			FillListBoxes();
		}

		private void addItemButton_Click(object sender, EventArgs e)
		{
			selectedItemsListBox.BeginUpdate();
			allItemsListBox.BeginUpdate();

			try
			{
				// Saved before any removal so the highlight can stay near the same row afterwards.
				int selectedIndex = allItemsListBox.SelectedIndex;

				if (selectedIndex != -1 && !IsAllAllSelectedAdded)
				{
					foreach (Nevron.UI.WinForm.Controls.NListBoxItem item in allItemsListBox.SelectedItems)
					{
						// An entry whose Text is already selected is not added again. It is still
						// removed from the "all" side below.
						if(!selectedItems.ContainsKey(item.Text))
						{
							selectedItems.Add(item.Text, ((SelectableItem)item.Tag));
							selectedItemsListBox.Items.Add(item);
						}
					}

					// Always removes the first remaining selected entry, so the loop ends once
					// SelectedItems empties.
					while (allItemsListBox.SelectedItems.Count > 0)
					{
                        Nevron.UI.WinForm.Controls.NListBoxItem item = allItemsListBox.SelectedItems[0] as Nevron.UI.WinForm.Controls.NListBoxItem;

						if (item != null)
						{
							allItemsListBox.Items.Remove(item);
							allItems.Remove(((SelectableItem)item.Tag).Text);
						}
					}

					// Clamp: with 5 rows, index 4 selected and that row moved, 4 rows remain, so
					// the index becomes 3. With no rows left it becomes -1.
					if (selectedIndex >= allItemsListBox.Items.Count)
					{
						selectedIndex = allItemsListBox.Items.Count > 0 ? allItemsListBox.Items.Count - 1 : -1;
					}

					allItemsListBox.SelectedIndex = selectedIndex;
				}
			}
			finally
			{
				selectedItemsListBox.EndUpdate();
				allItemsListBox.EndUpdate();
			}

			// Update 
			UpdateButtons();

			// fire "add item" event
			if (OnAddItem != null)
				OnAddItem();
		}

		private void addAllItemsButton_Click(object sender, EventArgs e)
		{
			selectedItemsListBox.BeginUpdate();
			allItemsListBox.BeginUpdate();

			try
			{
				if (!IsAllAllSelectedAdded)
				{
					// Walks the map, not the box, so items hidden by quick find are moved as well.
					foreach (SelectableItem item in allItems.Values)
					{
						if(!selectedItems.ContainsKey(item.Text))
						{
							selectedItemsListBox.Items.Add(item);
							selectedItems.Add(item.Text, item);
						}
					}

					allItemsListBox.Items.Clear();
					allItems.Clear();
				}
			}
			finally
			{
				selectedItemsListBox.EndUpdate();
				allItemsListBox.EndUpdate();
			}

			// Update 
			UpdateButtons();

			// fire "add all items" event
			if (OnAddAllItems != null)
				OnAddAllItems();

		}

		private void removeItemButton_Click(object sender, EventArgs e)
		{
			selectedItemsListBox.BeginUpdate();
			allItemsListBox.BeginUpdate();

			try
			{
				int selectedIndex = selectedItemsListBox.SelectedIndex;

				if (selectedIndex != -1)
				{
					// Read once before the loop. While "*" is selected, removed entries are
					// dropped instead of going back to the "all" list.
					bool allAllSelected = IsAllAllSelectedAdded;
					foreach (Nevron.UI.WinForm.Controls.NListBoxItem item in selectedItemsListBox.SelectedItems)
					{
						if (!allAllSelected && !allItems.ContainsKey(item.Text))
						{
							allItems.Add(item.Text, (SelectableItem)item.Tag);
							allItemsListBox.Items.Add(item);
						}
					}

					// Returned entries were appended at the end. Sorting restores their Index
					// order before they leave the selected box.
					SortAllItems();

					while (selectedItemsListBox.SelectedItems.Count > 0)
					{
                        Nevron.UI.WinForm.Controls.NListBoxItem item = selectedItemsListBox.SelectedItems[0] as Nevron.UI.WinForm.Controls.NListBoxItem;

						if (item != null)
						{
							selectedItems.Remove(item.Text);
							selectedItemsListBox.Items.Remove(item);
						}
					}

					if (selectedIndex >= selectedItemsListBox.Items.Count)
					{
						selectedIndex = selectedItemsListBox.Items.Count > 0 ? selectedItemsListBox.Items.Count - 1 : -1;
					}

					selectedItemsListBox.SelectedIndex = selectedIndex;
				}
			}
			finally
			{
				selectedItemsListBox.EndUpdate();
				allItemsListBox.EndUpdate();
			}

			// Update 
			UpdateButtons();

			// fire "remove item" event
			if (OnRemoveItem != null)
				OnRemoveItem();
		}

		private void removeAllItemsButton_Click(object sender, EventArgs e)
		{
			allItemsListBox.BeginUpdate();
			selectedItemsListBox.BeginUpdate();

			try
			{
				bool allAllSelected = IsAllAllSelectedAdded;

				// Iterates the map, so entries hidden by the selected box's quick find are
				// returned as well.
				foreach (SelectableItem item in selectedItems.Values)
				{
					if (!allAllSelected && !allItems.ContainsKey(item.Text))
					{
						allItemsListBox.Items.Add(item);
						allItems.Add(item.Text, item);
					}
				}

				SortAllItems();

				selectedItemsListBox.Items.Clear();
				selectedItems.Clear();
			}
			finally
			{
				allItemsListBox.EndUpdate();
				selectedItemsListBox.EndUpdate();
			}

			// Update 
			UpdateButtons();

			// fire "remove all items" event
			if (OnRemoveAllItems != null)
				OnRemoveAllItems();
		}

		/// <summary>
		/// Moves only the focused SelectedItem, even under multi-select. Only the box order
		/// changes, which the SelectedItems getter then reports.
		/// </summary>
		private void moveUpButton_Click(object sender, EventArgs e)
		{
			if (selectedItemsListBox.SelectedIndex != -1)
			{
				object selectedItem = selectedItemsListBox.SelectedItem;
				int selectedIndex = selectedItemsListBox.SelectedIndex;

				Nevron.UI.WinForm.Controls.NListBox.ObjectCollection items = selectedItemsListBox.Items;

				items.Remove(selectedItem);

				// At the top row the index stays 0, so the item is put back where it was.
				if (selectedIndex > 0)
					--selectedIndex;

				items.Insert(selectedIndex, selectedItem);
				selectedItemsListBox.SelectedItem = selectedItem;
			}
		}

		private void moveDownButton_Click(object sender, EventArgs e)
		{
			if (selectedItemsListBox.SelectedIndex != -1)
			{
				object selectedItem = selectedItemsListBox.SelectedItem;
				int selectedIndex = selectedItemsListBox.SelectedIndex;

				Nevron.UI.WinForm.Controls.NListBox.ObjectCollection items = selectedItemsListBox.Items;

				items.Remove(selectedItem);

				// Count has already dropped by one. Example: 3 rows with the last (2) selected
				// leaves Count 2, so the index stays 2 and the item stays last. Index 0 becomes 1.
				if (selectedIndex < items.Count)
					++selectedIndex;

				items.Insert(selectedIndex, selectedItem);
				selectedItemsListBox.SelectedItem = selectedItem;
			}
		}

		private void SelectOrderedSetControl_SizeChanged(object sender, EventArgs e)
		{
			// Integer arithmetic gives the left panel 5/9 of the width: 740 * 5 / 9 = 411. The
			// right panel fills the rest by docking.
			panel2.Width = panel1.Width * 5 / 9;
		}

		private void allItemsListBox_DoubleClick(object sender, EventArgs e)
		{
			// The click handlers ignore sender and args, so nulls are passed.
			addItemButton_Click(null, null);
		}

		private void selectedItemsListBox_DoubleClick(object sender, EventArgs e)
		{
			removeItemButton_Click(null, null);
		}

		private void selectedItemsListBox_Enter(object sender, EventArgs e)
		{
			// Enables both move buttons on focus regardless of row count or AllowReorder. Hidden
			// buttons stay hidden. The next UpdateButtons call resets this.
			moveUpButton.Enabled = true;
            moveDownButton.Enabled = true;
		}

		private void allItemsListBox_Enter(object sender, EventArgs e)
		{
			moveUpButton.Enabled = false;
            moveDownButton.Enabled = false;
		}

		private void quickFindAllTextBox_DelayedTextChanged(object sender, EventArgs e)
		{
			// Refilling only the box leaves the maps whole. Button state is not recomputed here.
			FillBox(allItemsListBox, new List<SelectableItem>(allItems.Values), quickFindAllTextBox.Text);
		}

		private void quickFindVisibleTextBox_DelayedTextChanged(object sender, EventArgs e)
		{
			FillBox(selectedItemsListBox, new List<SelectableItem>(selectedItems.Values), quickFindVisibleTextBox.Text);
		}

		private void addAllAllButton_Click(object sender, EventArgs e)
		{
			allItemsListBox.BeginUpdate();
			selectedItemsListBox.BeginUpdate();

			try
			{
				// Keyed by the dictionary key, which equals each item's Text. Every current
				// selection goes back to the "all" list before "*" replaces it.
				foreach (KeyValuePair<string, SelectableItem> keyValuePair in selectedItems)
				{
					if (!allItems.ContainsKey(keyValuePair.Key))
					{
						allItemsListBox.Items.Add(keyValuePair.Value);
						allItems.Add(keyValuePair.Key, keyValuePair.Value);
					}
				}

				SortAllItems();

				selectedItemsListBox.Items.Clear();
				selectedItems.Clear();

				selectedItemsListBox.Items.Add(AllAllItem);
				// "*" becomes the only selected entry. This is the state IsAllAllSelectedAdded
				// tests for.
				selectedItems.Add(AllAllItem.Text, AllAllItem);
			}
			finally
			{
				allItemsListBox.EndUpdate();
				selectedItemsListBox.EndUpdate();
			}

			// Update 
			UpdateButtons();

			// fire "add all all" event
			if (OnAddAllAllItems != null)
				OnAddAllAllItems();
		}

		private void addAllAllButton_MouseEnter(object sender, EventArgs e)
		{
			// A single tooltip serves every button. Its text is swapped on each MouseEnter before
			// it is attached to the hovered button.
			tooltip.Content.Text = Messages.Get("AddAllAllTooltip");
			tooltip.SetTooltip(addAllAllButton);
		}

		private void addItemButton_MouseEnter(object sender, EventArgs e)
		{
			tooltip.Content.Text = Messages.Get("AddItemTooltip");
			tooltip.SetTooltip(addItemButton);
		}

		private void addAllItemsButton_MouseEnter(object sender, EventArgs e)
		{
			tooltip.Content.Text = Messages.Get("AddAllItemsTooltip");
			tooltip.SetTooltip(addAllItemsButton);
		}

		private void removeItemButton_MouseEnter(object sender, EventArgs e)
		{
			tooltip.Content.Text = Messages.Get("RemoveItemTooltip");
			tooltip.SetTooltip(removeItemButton);
		}

		private void removeAllItemsButton_MouseEnter(object sender, EventArgs e)
		{
			tooltip.Content.Text = Messages.Get("RemoveAllItemsTooltip");
			tooltip.SetTooltip(removeAllItemsButton);
		}

		private void moveUpButton_MouseEnter(object sender, EventArgs e)
		{
			tooltip.Content.Text = Messages.Get("MoveUpTooltip");
			tooltip.SetTooltip(moveUpButton);
		}

		private void moveDownButton_MouseEnter(object sender, EventArgs e)
		{
			tooltip.Content.Text = Messages.Get("MoveDownTooltip");
			tooltip.SetTooltip(moveDownButton);
		}

		private void allItemsListBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Repeats the add-item rule from UpdateButtons so the button follows selection changes
			// made between full updates.
			addItemButton.Enabled = allItemsListBox.Items.Count > 0 && allItemsListBox.SelectedIndex != -1 && 
				(!AllowAddAllAll || !selectedItems.ContainsKey(allAllItemName));
		}
	}
}
