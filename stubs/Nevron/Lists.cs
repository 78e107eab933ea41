// Stand-in for Nevron UI (not served by any registry): the Nevron.UI.WinForm.Controls list controls (list box
// and combo box with checkable items, tree view, list view, data grid view, tree list with columns) the
// project's forms use, each a thin subclass of the Windows Forms control it plays; purely visual members are
// plain settable properties that do nothing. Called members only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Nevron.GraphicsCore;
using Nevron.UI;

namespace Nevron.UI.WinForm.Controls
{
    public enum ItemCheckStyle { None, CheckBox, RadioButton }
    public enum ItemCheckState { Unchecked, Checked }

    /// <summary>An item of an NListBox or NComboBox: a text with a check mark and a tag.</summary>
    public class NListBoxItem
    {
        private bool isChecked;
        internal Control Owner;

        public NListBoxItem() { Text = ""; }
        public NListBoxItem(string text) { Text = text; }
        public NListBoxItem(string text, int imageIndex, bool isChecked, int indent, Size size) { Text = text; this.isChecked = isChecked; }

        public string Text { get; set; }
        public object Tag { get; set; }
        public bool Checked
        {
            get { return isChecked; }
            set { isChecked = value; if (Owner != null) Owner.Invalidate(); }
        }

        public override string ToString() { return Text; }
    }

    public class NListBoxItemCheckEventArgs : EventArgs
    {
        public NListBoxItemCheckEventArgs(NListBoxItem item) { Item = item; }
        public NListBoxItem Item { get; private set; }
    }

    public delegate void NListBoxItemCheckedEventHandler(object sender, NListBoxItemCheckEventArgs e);

    /// <summary>A list box whose items are NListBoxItems (other objects are wrapped when added); with CheckBoxes
    /// each item shows a check box, toggled by a click on it (or anywhere on the item with CheckOnClick).</summary>
    public class NListBox : ListBox
    {
        private bool checkBoxes;

        public bool CheckBoxes
        {
            get { return checkBoxes; }
            set { checkBoxes = value; DrawMode = value ? DrawMode.OwnerDrawFixed : DrawMode.Normal; Invalidate(); }
        }
        public bool CheckOnClick { get; set; }
        public event NListBoxItemCheckedEventHandler CheckedChanged;

        public new ObjectCollection Items { get { return (ObjectCollection)base.Items; } }

        public NListBoxItem[] CheckedItems
        {
            get { return base.Items.OfType<NListBoxItem>().Where(i => i.Checked).ToArray(); }
        }

        public object SelectedItemTag
        {
            get { NListBoxItem item = SelectedItem as NListBoxItem; return item != null ? item.Tag : null; }
        }

        protected override ListBox.ObjectCollection CreateItemCollection() { return new ObjectCollection(this); }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (!checkBoxes || e.Index < 0 || e.Index >= base.Items.Count) { base.OnDrawItem(e); return; }
            e.DrawBackground();
            NListBoxItem item = Items[e.Index];
            int box = e.Bounds.Height - 2;
            CheckBoxRenderer.DrawCheckBox(e.Graphics, new Point(e.Bounds.X + 1, e.Bounds.Y + (e.Bounds.Height - 13) / 2),
                item.Checked ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
            TextRenderer.DrawText(e.Graphics, item.Text, e.Font, new Rectangle(e.Bounds.X + 16, e.Bounds.Y, e.Bounds.Width - 16, e.Bounds.Height),
                e.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
            e.DrawFocusRectangle();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int index = IndexFromPoint(e.Location);
            if (checkBoxes && index >= 0 && (CheckOnClick || e.X < 16)) Toggle(index);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (checkBoxes && e.KeyChar == ' ' && SelectedIndex >= 0) { Toggle(SelectedIndex); e.Handled = true; }
        }

        private void Toggle(int index)
        {
            NListBoxItem item = Items[index];
            item.Checked = !item.Checked;
            if (CheckedChanged != null) CheckedChanged(this, new NListBoxItemCheckEventArgs(item));
        }

        /// <summary>The items of an NListBox, each an NListBoxItem.</summary>
        public new class ObjectCollection : ListBox.ObjectCollection
        {
            private readonly NListBox owner;
            public ObjectCollection(NListBox owner) : base(owner) { this.owner = owner; }

            private NListBoxItem Wrap(object item)
            {
                NListBoxItem listItem = item as NListBoxItem ?? new NListBoxItem(item == null ? "" : item.ToString()) { Tag = item };
                listItem.Owner = owner;
                return listItem;
            }

            public new NListBoxItem this[int index]
            {
                get { return Wrap(base[index]); }
            }

            public new int Add(object item) { return base.Add(Wrap(item)); }
            public new void Insert(int index, object item) { base.Insert(index, Wrap(item)); }

            /// <summary>Moves the item at oldIndex to newIndex.</summary>
            public void SetIndex(int oldIndex, int newIndex)
            {
                object item = base[oldIndex];
                RemoveAt(oldIndex);
                base.Insert(newIndex, item);
            }
        }
    }

    public class NComboBoxListProperties
    {
        public bool ColumnOnLeft { get; set; }
        public bool CheckBoxes { get; set; }
    }

    /// <summary>The items of an NComboBox: those of the combo box, read as NListBoxItems (an item of another type
    /// as one of its text, with the object added as the Tag).</summary>
    public class NComboBoxItemCollection : IEnumerable
    {
        private readonly ComboBox owner;
        internal NComboBoxItemCollection(ComboBox owner) { this.owner = owner; }
        private ComboBox.ObjectCollection Inner { get { return owner.Items; } }

        /// <summary>An object of another type read as an NListBoxItem; selecting it selects the object.</summary>
        internal class Added : NListBoxItem
        {
            public Added(object item) : base(item == null ? "" : item.ToString()) { Tag = item; }
        }

        private static NListBoxItem Read(object item) { return item as NListBoxItem ?? new Added(item); }

        public int Count { get { return Inner.Count; } }
        public NListBoxItem this[int index]
        {
            get { return Read(Inner[index]); }
        }
        /// <summary>The first item shown with the given text, or null.</summary>
        public object this[string text]
        {
            get { foreach (object item in Inner) if (item != null && item.ToString() == text) return item; return null; }
        }
        public int Add(object item) { return Inner.Add(item); }
        public void AddRange(object[] items) { Inner.AddRange(items); }
        public void Insert(int index, object item) { Inner.Insert(index, item); }
        public void Remove(object item) { Inner.Remove(item); }
        public void Clear() { Inner.Clear(); }
        public bool Contains(object item) { return Inner.Contains(item); }
        public IEnumerator GetEnumerator() { return Inner.Cast<object>().Select(Read).GetEnumerator(); }

        public NListBoxItem[] CheckedItems
        {
            get { return Inner.OfType<NListBoxItem>().Where(i => i.Checked).ToArray(); }
        }
    }

    public class NComboBox : ComboBox
    {
        public NComboBox() { Items = new NComboBoxItemCollection(this); }

        public NComboBoxListProperties ListProperties { get; } = new NComboBoxListProperties();
        public new NComboBoxItemCollection Items { get; private set; }

        /// <summary>The item selected, as added; an item read from Items selects what was added.</summary>
        public new object SelectedItem
        {
            get { return base.SelectedItem; }
            set { NComboBoxItemCollection.Added item = value as NComboBoxItemCollection.Added; base.SelectedItem = item != null ? item.Tag : value; }
        }

        /// <summary>Raised before the list drops down, so that it can be filled.</summary>
        public event EventHandler BeforeDrop;

        protected override void OnDropDown(EventArgs e)
        {
            if (BeforeDrop != null) BeforeDrop(this, e);
            base.OnDropDown(e);
        }
    }

    public class NTreeView : TreeView { }

    public class NListView : ListView
    {
        public Color AlternateRowColorBackColor { get; set; }
    }

    public class NDataGridView : DataGridView { }

    /// <summary>An element of a light UI control (e.g. a node of an NTreeList).</summary>
    public class NLightUIItem { }

    public class NLightUIItemNotifyData
    {
        public NLightUIItemNotifyData(int notifyCode) { NotifyCode = notifyCode; }
        public int NotifyCode { get; private set; }
    }

    public delegate void NLightUIItemNotifyEventHandler(object sender, NLightUIItemNotifyData data);

    public class NTreeListColumnHeader
    {
        private readonly ColumnHeader header;
        internal NTreeListColumnHeader(ColumnHeader header) { this.header = header; }
        public string Name { get { return header.Name; } set { header.Name = value ?? ""; } }
        public string Text { get { return header.Text; } set { header.Text = value; } }
    }

    /// <summary>A column of an NTreeList, shown as a column of the list view.</summary>
    public class NTreeListColumn
    {
        internal readonly ColumnHeader ColumnHeader = new ColumnHeader { Width = 150 };
        public NTreeListColumn() { Header = new NTreeListColumnHeader(ColumnHeader); }
        public string Name { get; set; }
        public NTreeListColumnHeader Header { get; private set; }
    }

    public class NTreeListColumnCollection
    {
        private readonly ListView owner;
        private readonly List<NTreeListColumn> columns = new List<NTreeListColumn>();
        internal NTreeListColumnCollection(ListView owner) { this.owner = owner; }

        public NTreeListColumn this[int index] { get { return columns[index]; } }
        internal int Count { get { return columns.Count; } }
        public void Add(NTreeListColumn column) { columns.Add(column); owner.Columns.Add(column.ColumnHeader); }
        public void Clear() { columns.Clear(); owner.Columns.Clear(); }
        internal int IndexOf(NTreeListColumn column) { return columns.IndexOf(column); }
    }

    public class NTreeListNodeSubItem
    {
        public NTreeListColumn Column { get; set; }
    }

    public class NTreeListNodeStringSubItem : NTreeListNodeSubItem
    {
        public string Text { get; set; }
    }

    /// <summary>A row of an NTreeList: its sub items go to the columns they name; shown as a list view item.</summary>
    public class NTreeListNode : NLightUIItem
    {
        internal readonly ListViewItem ListItem = new ListViewItem();
        public NTreeListNode() { ListItem.Tag = this; }

        public object Tag { get; set; }
        public List<NTreeListNodeSubItem> SubItems { get; } = new List<NTreeListNodeSubItem>();
        public bool Selected { get { return ListItem.Selected; } set { ListItem.Selected = value; } }
        public string Text
        {
            get { NTreeListNodeStringSubItem first = SubItems.Count > 0 ? SubItems[0] as NTreeListNodeStringSubItem : null; return first != null ? first.Text : ""; }
        }

        /// <summary>Puts the sub items' texts into the list view item's cells, by column.</summary>
        internal void Fill(NTreeListColumnCollection columns)
        {
            string[] cells = new string[Math.Max(columns.Count, 1)];
            for (int i = 0; i < SubItems.Count; i++)
            {
                NTreeListNodeStringSubItem sub = SubItems[i] as NTreeListNodeStringSubItem;
                int column = SubItems[i].Column != null ? columns.IndexOf(SubItems[i].Column) : i;
                if (sub != null && column >= 0 && column < cells.Length) cells[column] = sub.Text;
            }
            ListItem.SubItems.Clear();
            ListItem.Text = cells[0] ?? "";
            for (int i = 1; i < cells.Length; i++) ListItem.SubItems.Add(cells[i] ?? "");
        }
    }

    public class NTreeListNodeCollection : IEnumerable<NTreeListNode>
    {
        private readonly NTreeList owner;
        internal NTreeListNodeCollection(NTreeList owner) { this.owner = owner; }

        private IEnumerable<NTreeListNode> All { get { return owner.ListItems.Cast<ListViewItem>().Select(i => (NTreeListNode)i.Tag); } }

        public void Add(NTreeListNode node) { node.Fill(owner.Columns); owner.ListItems.Add(node.ListItem); }
        public void Insert(int index, NTreeListNode node) { node.Fill(owner.Columns); owner.ListItems.Insert(index, node.ListItem); }
        public void Clear() { owner.ListItems.Clear(); }

        public NTreeListNode[] GetItemsByCheckState(ItemCheckState state, bool deep)
        {
            return All.Where(n => n.ListItem.Checked == (state == ItemCheckState.Checked)).ToArray();
        }

        public IEnumerator<NTreeListNode> GetEnumerator() { return All.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class NItemState
    {
        public NFillInfo FillInfo { get; } = new NFillInfo();
    }

    /// <summary>A list of rows with columns, played by a list view in details view: a click or a key on a row
    /// raises ItemNotify (code 11 click, 14 key).</summary>
    public class NTreeList : ListView
    {
        private ItemCheckStyle itemCheckStyle;

        public NTreeList()
        {
            View = View.Details;
            FullRowSelect = true;
            HideSelection = false;
            MultiSelect = false;
            Columns = new NTreeListColumnCollection(this);
            Nodes = new NTreeListNodeCollection(this);
        }

        internal ListViewItemCollection ListItems { get { return base.Items; } }

        public new NTreeListColumnCollection Columns { get; private set; }
        public NTreeListNodeCollection Nodes { get; private set; }
        public NTreeListNode[] SelectedNodes { get { return SelectedItems.Cast<ListViewItem>().Select(i => (NTreeListNode)i.Tag).ToArray(); } }
        public ItemCheckStyle ItemCheckStyle
        {
            get { return itemCheckStyle; }
            set { itemCheckStyle = value; CheckBoxes = value == ItemCheckStyle.CheckBox; }
        }
        public bool ShowRowHeader { get; set; }
        public bool TrackHotState { get; set; }
        public NItemState SelectedState { get; } = new NItemState();
        public NItemState InactiveSelectedState { get; } = new NItemState();
        public event NLightUIItemNotifyEventHandler ItemNotify;

        public virtual NRectangle MapRect(NRectangle rect, NLightUIItem item) { return rect; }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            ListViewItem hit = GetItemAt(e.X, e.Y);
            if (hit != null) Notify(11);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (SelectedItems.Count > 0) Notify(14);
        }

        private void Notify(int code)
        {
            if (ItemNotify != null) ItemNotify(this, new NLightUIItemNotifyData(code));
        }
    }

    public class NPalette
    {
        public Color Highlight { get; set; }
        public Color HighlightText { get; set; }
        public Color Caption { get; set; }
        public Color CaptionText { get; set; }
    }

    public class NSkin
    {
        public NPalette Palette { get; } = new NPalette();
    }

    /// <summary>The skin the controls are drawn with; none is set in the stand-in.</summary>
    public class NSkinManager
    {
        public static NSkinManager Instance { get; } = new NSkinManager();
        public NSkin Skin { get; set; }
    }
}
