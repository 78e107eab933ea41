using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Lanlara.LogRoute;
using Lanlara.Xml;
using Lanlara.XmlTree;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.ConfigMaster.Automation
{
    /// <summary>
    /// The host's main window as plug-ins see it: its menu, toolbar and status bar that they add
    /// to, the controls found by name (the tree is "tree"), the current view ("grid" or
    /// "datagrid"), the info line, and the events of the tree, the views and the settings.
    /// </summary>
    public class Window
    {
        public event TreeNodeSelectedHandler TreeNodeSelected;
        public event TreePopupMenuCreatingHandler TreePopupMenuCreating;
        public event RowSelectedHandler RowSelected;
        public event ViewTypeChangedHandler ViewTypeChanged;
        public event SettingsEditedHandler SettingsEdited;
        public event DocumentRefreshingHandler DocumentRefreshing;
        public event DocumentRefreshedHandler DocumentRefreshed;

        private readonly Application application;
        private readonly Form form;
        private readonly Label infoLine;
        private readonly Timer infoTimer;
        private string viewType = "grid";

        internal Window(Application application)
        {
            this.application = application;

            form = new Form { Name = "MainWindow", Text = Messages.Get("FullProgramName") };
            MainMenu = new MenuStrip { Name = "mainMenu" };
            ToolBar = new ToolStrip { Name = "toolBar" };
            StatusBar = new NStatusBar { Name = "statusBar", ShowPanels = true };
            infoLine = new Label { Name = "infoLine", Dock = DockStyle.Top, Visible = false, AutoSize = false, Height = 20, TextAlign = ContentAlignment.MiddleLeft };
            infoTimer = new Timer();
            infoTimer.Tick += (sender, e) => { infoTimer.Stop(); infoLine.Visible = false; };

            form.Controls.Add(infoLine);
            form.Controls.Add(ToolBar);
            form.Controls.Add(MainMenu);
            form.Controls.Add(StatusBar);
            form.MainMenuStrip = MainMenu;
        }

        public MenuStrip MainMenu { get; private set; }

        public ToolStrip ToolBar { get; private set; }

        public NStatusBar StatusBar { get; private set; }

        /// <summary>
        /// The form the window is, as owner for the plug-ins' dialogs.
        /// </summary>
        public IWin32Window MainWindowInstance
        {
            get { return form; }
        }

        internal Form Form
        {
            get { return form; }
        }

        /// <summary>
        /// True when the program runs without showing its window.
        /// </summary>
        public bool HideWindow { get; internal set; }

        /// <summary>
        /// The view beside the tree: "grid" or "datagrid".
        /// </summary>
        public string ViewType
        {
            get { return viewType; }
            internal set
            {
                if (viewType != value)
                {
                    viewType = value;
                    if (ViewTypeChanged != null)
                        ViewTypeChanged(value);
                }
            }
        }

        /// <summary>
        /// The control of that name anywhere in the window, or null.
        /// </summary>
        public Control GetControl(string name)
        {
            Control[] found = form.Controls.Find(name, true);
            return found.Length > 0 ? found[0] : null;
        }

        private Lanlara.XmlTree.XmlTree Tree
        {
            get { return GetControl(Lanlara.XmlTree.XmlTree.TreeName) as Lanlara.XmlTree.XmlTree; }
        }

        /// <summary>
        /// Selects the node in the tree, expanding its parents so that its tree node is built.
        /// </summary>
        public void SelectNode(XmlNodeCM node)
        {
            Lanlara.XmlTree.XmlTree tree = Tree;
            if (tree == null || node == null)
                return;

            List<XmlNodeCM> parents = new List<XmlNodeCM>();
            for (XmlNodeCM parent = node.ParentNode; parent != null; parent = parent.ParentNode)
                parents.Insert(0, parent);
            foreach (XmlNodeCM parent in parents)
            {
                XmlTreeNode treeNode = tree.FindTreeNode(parent);
                if (treeNode != null && !treeNode.IsExpanded)
                    treeNode.Expand();
            }

            XmlTreeNode selected = tree.FindTreeNode(node);
            if (selected != null)
            {
                tree.SelectedNode = selected;
                selected.EnsureVisible();
            }
        }

        public void RefreshCurrentNode()
        {
            Lanlara.XmlTree.XmlTree tree = Tree;
            if (tree != null)
                tree.RefreshNodeAndChildren(tree.SelectedNode as XmlTreeNode, true);
        }

        /// <summary>
        /// Fills the tree again from the document.
        /// </summary>
        public void Refresh()
        {
            if (DocumentRefreshing != null)
                DocumentRefreshing();

            Lanlara.XmlTree.XmlTree tree = Tree;
            if (tree != null && application.Document.Xml != null)
                tree.FillIn(application.Document);

            if (DocumentRefreshed != null)
                DocumentRefreshed();
        }

        /// <summary>
        /// Shows the text on the info line in that colour for the given seconds; without a window
        /// the text goes to the log.
        /// </summary>
        public void PrintInfoMessage(string text, Color color, int seconds)
        {
            PrintInfoMessage(new InfoMessage(text, null, color, seconds));
        }

        public void PrintInfoMessage(InfoMessage message)
        {
            if (HideWindow || !form.IsHandleCreated)
            {
                Log.Write(message.Text);
                return;
            }
            if (form.InvokeRequired)
            {
                form.BeginInvoke(new Action<InfoMessage>(PrintInfoMessage), message);
                return;
            }

            infoLine.Text = message.Text;
            infoLine.BackColor = message.Color;
            infoLine.Visible = true;
            if (!string.IsNullOrEmpty(message.ButtonName))
            {
                ToolStripItem[] buttons = ToolBar.Items.Find(message.ButtonName, true);
                if (buttons.Length > 0)
                    buttons[0].Select();
            }
            infoTimer.Stop();
            if (message.Seconds > 0)
            {
                infoTimer.Interval = message.Seconds * 1000;
                infoTimer.Start();
            }
        }

        /// <summary>
        /// Adds a button before the toolbar's last separator, with the 16x16 or the 32x32 image as
        /// Settings.UseBigIcons says.
        /// </summary>
        public ToolStripItem AddToToolbar(string name, string tooltip, EventHandler onClick, Pair<Image, Image> icons16and32, bool enabled)
        {
            ToolStripButton button = new ToolStripButton
            {
                Name = name,
                ToolTipText = tooltip,
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                Enabled = enabled
            };
            button.Image = Settings.UseBigIcons ? icons16and32.Second : icons16and32.First;
            if (onClick != null)
                button.Click += onClick;

            int n = ToolBar.Items.Count - 1;
            while (n >= 0 && !(ToolBar.Items[n] is ToolStripSeparator))
                n--;
            if (n > 0)
                ToolBar.Items.Insert(n, button);
            else
                ToolBar.Items.Add(button);
            return button;
        }

        public void RemoveFromToolbar(ToolStripItem item)
        {
            if (item != null && ToolBar.Items.Contains(item))
                ToolBar.Items.Remove(item);
        }

        internal void FireTreeNodeSelected(TreeNode treeNode, XmlNodeCM xmlNode, System.Xml.Schema.XmlSchemaElement selectedSchema)
        {
            if (TreeNodeSelected != null)
                TreeNodeSelected(treeNode, xmlNode, selectedSchema);
        }

        internal void FireTreePopupMenuCreating(object sender, ContextMenuStrip popupMenu, XmlNodeCM selectedNode, System.Xml.Schema.XmlSchemaElement selectedSchema)
        {
            if (TreePopupMenuCreating != null)
                TreePopupMenuCreating(sender, popupMenu, selectedNode, selectedSchema);
        }

        internal void FireRowSelected(System.Data.DataRow row, XmlNodeCM xmlNode, System.Xml.Schema.XmlSchemaElement selectedSchema)
        {
            if (RowSelected != null)
                RowSelected(row, xmlNode, selectedSchema);
        }

        internal void FireSettingsEdited()
        {
            if (SettingsEdited != null)
                SettingsEdited();
        }
    }
}
