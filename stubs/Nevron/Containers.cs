// Stand-in for Nevron UI (not served by any registry): the Nevron.UI.WinForm.Controls containers (panels,
// decorators, group boxes, expanders, tabs, status bar, navigation pane, gallery) the project's forms use,
// each a thin subclass of the Windows Forms control it plays; purely visual members (appearances, colour
// schemes, styles) are plain settable properties that do nothing. Called members only.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Nevron.GraphicsCore;
using Nevron.UI;

namespace Nevron.UI.WinForm.Controls
{
    /// <summary>
    /// Each control here is a thin Windows Forms subclass: appearance members are plain settable
    /// properties with no visible effect, BeginInit and EndInit do nothing, scroll and tab events
    /// map onto the base control's own, and NGalleryPanel is the only class that paints its own
    /// content.
    /// </summary>
    public enum GroupBoxStyle { Default, Simple, Style1, OfficeStyle, OfficeXP, MSOffice2000 }
    public enum GalleryPanelLayout { SingleItem }
    public enum GalleryPanelSelectionMode { None }

    public class NBackgroundAppearance
    {
        public Nevron.BrushType BrushType { get; set; }
        public Color Color { get; set; }
        public Color GrayedColor { get; set; }
        public Color GradientFinishColor { get; set; }
    }

    /// <summary>The horizontal scroll position of a panel.</summary>
    public class NScrollInfo
    {
        private readonly ScrollableControl owner;
        internal NScrollInfo(ScrollableControl owner) { this.owner = owner; }

        public int Value
        {
            get { return -owner.AutoScrollPosition.X; }
            set { owner.AutoScrollPosition = new Point(value, -owner.AutoScrollPosition.Y); }
        }
    }

    public class NUIPanel : Panel
    {
        public NUIPanel() { HScroll = new NScrollInfo(this); }
        public new NScrollInfo HScroll { get; private set; }
    }

    public class NDecorator : Panel, ISupportInitialize
    {
        public NBackgroundAppearance BackgroundAppearance { get; } = new NBackgroundAppearance();
        public OfficeColorScheme OfficeColorScheme { get; set; }
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class NShadowDecorator : Panel, ISupportInitialize
    {
        public NStrokeInfo StrokeInfo { get; } = new NStrokeInfo();
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class NGroupBox : GroupBox
    {
        public GroupBoxStyle Style { get; set; }
    }

    /// <summary>A captioned group of an explorer bar.</summary>
    public class NExpander : GroupBox, ISupportInitialize
    {
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class NExplorerBar : Panel, ISupportInitialize
    {
        public NExplorerBar() { AutoScroll = true; }
        public NPadding ClientPadding { get; set; }
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class NTabControl : TabControl
    {
        public bool Selectable { get; set; }
        public bool ShowFocusRect { get; set; }
        public bool CloseTabOnMiddleClick { get; set; }
        public new Padding Padding { get; set; }
        public event EventHandler SelectedTabChanged;

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            if (SelectedTabChanged != null) SelectedTabChanged(this, e);
        }
    }

    public class NTabPage : TabPage { }

    /// <summary>The strip of tab headers; keeps the selected one in view.</summary>
    public class NTabStrip : Control
    {
        public NTabPage SelectedTab { get; set; }
        public void EnsureVisible(NTabPage tab) { }
        public void UpdateTabs() { Invalidate(); }
    }

    public class NStatusBar : StatusBar { }

    public class NStatusBarPanel : StatusBarPanel
    {
        public Control Control { get; set; }
        public Color BackColor { get; set; }
    }

    public class NNavigationPane : Panel
    {
        public int ButtonsPreferredHeight { get; set; }
        public Size ButtonSize { get; set; }
        protected virtual void OnConfigureCommandClicked(CommandEventArgs args) { }
    }

    public class NGalleryItem
    {
        public NImageAndTextItem Label { get; } = new NImageAndTextItem();
    }

    /// <summary>A scrollable panel showing its items' pictures one under the other.</summary>
    public class NGalleryPanel : Panel, ISupportInitialize
    {
        private NSize itemSize;

        public NGalleryPanel() { AutoScroll = true; DoubleBuffered = true; }

        public List<NGalleryItem> Items { get; } = new List<NGalleryItem>();
        public GalleryPanelLayout ItemLayout { get; set; }
        public GalleryPanelSelectionMode SelectionMode { get; set; }
        public NSize ItemSize
        {
            get { return itemSize; }
            set { itemSize = value; AutoScrollMinSize = new Size(value.Width, value.Height * Items.Count); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int y = AutoScrollPosition.Y;
            foreach (NGalleryItem item in Items)
            {
                if (item.Label.Image != null)
                    e.Graphics.DrawImage(item.Label.Image, AutoScrollPosition.X, y, item.Label.Image.Width, item.Label.Image.Height);
                y += itemSize.Height;
            }
        }

        public void BeginInit() { }
        public void EndInit() { }
    }
}
