/*
 * Defines what a plug-in reports about itself, and a base class that turns that description into
 * host UI. When the host sets IPlugin.Application, the base class stores the application and
 * window and asks the derived class for its configuration. From that configuration it builds the
 * icons, the menu item and the toolbar button, which all route to OnCMPluginCall. It then
 * subscribes to the window's tree events and finally calls OnAfterInit. Unload runs OnBeforeUnload
 * and then reverses these steps using the stored item fields. Derived classes override the virtual
 * hooks, each of which does nothing by default.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.Xml;

namespace Lanlara.ConfigMaster.Automation
{
    /// <summary>
    /// What a CM+ plug-in gives the host to make its main-menu item and toolbar button.
    /// </summary>
    public class CMPluginDefaultConfiguration
    {
        /// <summary>
        /// When a configuration is given, its PluginName and PluginVersion are reported by Name and
        /// Version instead of the assembly's name and version.
        /// </summary>
        public string PluginName { get; set; }
        public string PluginVersion { get; set; }
        public string IconName { get; set; }
        public string MenuItemName { get; set; }
        public string MenuItemCaption { get; set; }
        public string ToolbarItemName { get; set; }
        public string ToolbarItemTooltip { get; set; }
    }

    /// <summary>
    /// Base of the CM+ plug-ins: makes the menu item and the toolbar button from the plug-in's
    /// configuration (both call OnCMPluginCall), adds the plug-in's items to the tree's context
    /// menu, passes on the tree selection, and removes all that when the plug-in is unloaded.
    /// </summary>
    public abstract class CMDefaultPlugin : IPlugin
    {
        protected Window window;
        protected Application application;

        /// <summary>
        /// These fields are set by the Application setter and cleared by Unload. They stay null
        /// when there is no configuration or it names no such item.
        /// </summary>
        private CMPluginDefaultConfiguration configuration;
        private ToolStripMenuItem menuItem;
        private ToolStripItem toolbarItem;

        Application IPlugin.Application
        {
            set
            {
                application = value;
                window = value.Window;

                Assembly resourceContainer;
                configuration = GetConfiguration(out resourceContainer);
                if (configuration != null)
                {
                    // Both icons stay null unless an IconName and a resource assembly are given. A
                    // size whose icon comes back null leaves its slot null, and that item is then
                    // shown without an image.
                    Pair<Image, Image> icons = new Pair<Image, Image>(null, null);
                    if (!string.IsNullOrEmpty(configuration.IconName) && resourceContainer != null)
                    {
                        Icon icon16 = ResourceLibrary.ResourceLibrary.GetIcon(configuration.IconName, new Size(16, 16), resourceContainer);
                        Icon icon32 = ResourceLibrary.ResourceLibrary.GetIcon(configuration.IconName, new Size(32, 32), resourceContainer);
                        icons = new Pair<Image, Image>(icon16 != null ? icon16.ToBitmap() : null, icon32 != null ? icon32.ToBitmap() : null);
                    }

                    if (!string.IsNullOrEmpty(configuration.MenuItemName))
                    {
                        // First is the 16-pixel image used for the menu item; the whole pair, with
                        // both sizes, goes to the toolbar.
                        menuItem = new ToolStripMenuItem(configuration.MenuItemCaption, icons.First, OnCall)
                        {
                            Name = configuration.MenuItemName
                        };
                        // Inserts the item before the last main-menu item; for example, with 5
                        // items it goes at index 4. With an empty menu, Max keeps the index at 0.
                        window.MainMenu.Items.Insert(Math.Max(window.MainMenu.Items.Count - 1, 0), menuItem);
                    }
                    if (!string.IsNullOrEmpty(configuration.ToolbarItemName))
                    {
                        toolbarItem = window.AddToToolbar(configuration.ToolbarItemName, configuration.ToolbarItemTooltip, OnCall, icons, true);
                    }
                }

                // These subscriptions are made even without a configuration, so the context-menu
                // and selection hooks also work for plug-ins that build their own menus.
                window.TreeNodeSelected += OnTreeNodeSelected;
                window.TreePopupMenuCreating += Window_TreePopupMenuCreating;

                // Called last, so the overriding code finds window, application and the created
                // items already set.
                OnAfterInit();
            }
        }

        public string Name
        {
            // Without a configuration the assembly's name is used. A configuration whose
            // PluginName is null gives null here.
            get { return configuration != null ? configuration.PluginName : GetType().Assembly.GetName().Name; }
        }

        public string Version
        {
            get { return configuration != null ? configuration.PluginVersion : GetType().Assembly.GetName().Version.ToString(); }
        }

        void IPlugin.Unload()
        {
            // Runs before anything is removed, so the override can still see its menu and toolbar
            // items.
            OnBeforeUnload();

            // window is null when Application was never set, and then there is nothing to detach
            // or remove.
            if (window != null)
            {
                window.TreeNodeSelected -= OnTreeNodeSelected;
                window.TreePopupMenuCreating -= Window_TreePopupMenuCreating;
                if (menuItem != null)
                    window.MainMenu.Items.Remove(menuItem);
                if (toolbarItem != null)
                    window.RemoveFromToolbar(toolbarItem);
            }
            menuItem = null;
            toolbarItem = null;
        }

        private void OnCall(object sender, EventArgs e)
        {
            OnCMPluginCall(sender);
        }

        private void Window_TreePopupMenuCreating(object sender, ContextMenuStrip popupMenu, XmlNodeCM selectedNode, XmlSchemaElement selectedSchema)
        {
            // Items are added only when the override returns some and the host passed a menu.
            ToolStripItem[] items = OnAddContextMenuItems(selectedNode, selectedSchema);
            if (items != null && popupMenu != null)
                popupMenu.Items.AddRange(items);
        }

        /// <summary>
        /// The plug-in's configuration, or null when it makes its menu and buttons itself;
        /// resourceContainer is the assembly holding the icon named by IconName.
        /// </summary>
        protected abstract CMPluginDefaultConfiguration GetConfiguration(out Assembly resourceContainer);

        protected virtual void OnBeforeUnload()
        {
        }

        protected virtual void OnAfterInit()
        {
        }

        protected virtual ToolStripItem[] OnAddContextMenuItems(XmlNodeCM selectedNode, XmlSchemaElement selectedSchema)
        {
            return null;
        }

        protected virtual void OnTreeNodeSelected(TreeNode treeNode, XmlNodeCM xmlNode, XmlSchemaElement selectedSchema)
        {
        }

        protected virtual void OnCMPluginCall(object sender)
        {
        }
    }
}
