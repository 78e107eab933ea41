/*
 * Adds a main-menu entry, toolbar buttons and context-menu commands for tree nodes whose schema
 * names this assembly, and turns uploaded installation archives into configured entries. Each tree
 * selection reads the node's schema attributes into command flags. The menu, toolbar and
 * context-menu builders then read those flags to decide what to show. Toolbar and context items
 * call the command handlers directly, while main-menu items go through item_Click.
 * Document_NodeChanging inspects a new OS or software FileName before it is stored, and may
 * unpack, strip or refuse the archive. The processNodeChangedEvents flag stops both document
 * handlers from reacting to FileName writes the plugin makes itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
using Lanlara.BelveLix.Models;
using Lanlara.PublishLibrary;
using Lanlara.ResourceLibrary;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Lanlara.XmlDataGrid;
using Lanlara.XmlTree;
using ICSharpCode.SharpZipLib.Zip;

namespace Lanlara.BelveLix
{
    using Application = Lanlara.ConfigMaster.Automation.Application;
    using Messages = Lanlara.Xml.Messages;
    using ResourceLibrary = Lanlara.ResourceLibrary.ResourceLibrary;
    using Util = Lanlara.Xml.Util;

    /// <summary>
    /// Конфигуратор UNIMASTER (модуль).
    /// </summary>
    public class BelveLixPlugin : IPlugin
    {
        /// <summary>
        /// These names tie the main-menu items together: MakeBelveLixMenu assigns them, item_Click
        /// dispatches on them and SetMenuIcons picks each item's image by them, so a renamed
        /// constant changes all three consistently, but a literal typed elsewhere would not match.
        /// </summary>
        private const string BelveLixMenuItemLoadLicenses = "BelveLixItemLoadLicenses";
        private const string BelveLixMenuItemKeySearch = "BelveLixItemKeySearch";
        private const string BelveLixMenuItemTerminalsReport = "BelveLixItemTerminalsReport";
        private const string BelveLixMenuItemTerminalsTemplateCopy = "BelveLixItemTerminalsTemplateCopy";
        private const string BelveLixMenuItemSignKeyPairGenerate = "BelveLixItemSignKeyPairGenerate";
        private const string BelveLixMenuItemDublicateNodeModified = "BelveLixItemDublicateNodeModified";
        /// <summary>
        /// These button names are used only by SetToolBarIcons to choose each button's image; the
        /// buttons' Click handlers are attached directly when MakePlugInToolBar creates them, so
        /// the names play no part in dispatch.
        /// </summary>
        private const string BUTTON_BELVELIX_LOAD_LICENSES = "buttonBelveLixLoadLicenses";
        private const string BUTTON_BELVELIX_KEY_SEARCH = "buttonBelveLixKeySearch";
        private const string BUTTON_BELVELIX_TERMINALS_REPORT = "buttonBRAVADORTerminalsReport";
        private const string BUTTON_BELVELIX_TERMINALS_TEMPLATE_COPY = "buttonBRAVADORTerminalsTemplateCopy";
        private const string BUTTON_BELVELIX_SIGN_KEY_PAIR_GENERATE = "buttonBelveLixSignKeyPairGenerate";
        private const string BUTTON_BELVELIX_DUBLICATE_NODE_MODIFIED = "buttonBelveLixDublicateNodeModified";

        /// <summary>
        /// Compared with viewType, which is always stored lower-cased by the Application setter and
        /// window_ViewTypeChanged, so the window's view-type string matches whatever its case.
        /// </summary>
        private const string dataGridViewName = "datagrid";

        /// <summary>
        /// Both are set by the Application setter and set to null by Unload; the event handlers use
        /// appl without a null check, so they rely on running only between those two calls.
        /// </summary>
        private Application appl;
        private Window window;
        /// <summary>
        /// Created once in the Application setter; it is inserted into and removed from the main
        /// menu as the selection changes, its drop-down is rebuilt on each qualifying selection,
        /// and it is disposed in Unload.
        /// </summary>
        private ToolStripMenuItem pluginMenuItemBelveLix;
        /// <summary>
        /// The icon size last applied to the plugin's toolbar and menu items; window_SettingsEdited
        /// compares it with the current setting so that icons are reloaded only when the size
        /// really changes.
        /// </summary>
        private bool isToolBarBigIcon;
        /// <summary>
        /// True while the plugin's menu entry and toolbar buttons are in the window; the next
        /// selection of a non-root node uses it to take them out before the command flags are
        /// recomputed.
        /// </summary>
        private bool isItemInserted;
        /// <summary>
        /// Holds the plugin's toolbar items, one separator followed by the buttons.
        /// MakePlugInToolBar fills it only when it is empty and RemovePlugInToolBar empties it, so
        /// it does not mix buttons built for two different selections.
        /// </summary>
        private readonly List<ToolStripItem> toolBarsElements = new List<ToolStripItem>();

        /// <summary>
        /// Set only when a selected node qualifies for the plugin and cleared when a later
        /// selection removes the plugin's menu; OnBelveLixKeySearch reads the tree node when the
        /// window is not in grid view.
        /// </summary>
        private TreeNode treeNodeSelected;
        private XmlSchemaElement schema;
        /// <summary>
        /// Taken from the selected node's tree view; the license, template-copy and duplicate
        /// handlers cast its SelectedNode, so they need this to be non-null. It is cleared on a
        /// document refresh and set again by the next selection.
        /// </summary>
        private MultiSelectTreeview multiTreeView;
        /// <summary>
        /// The last selected grid row, or null when the row isn't an XmlDataRow or the view type
        /// has changed since; OnBelveLixKeySearch reads it only in grid view.
        /// </summary>
        private XmlDataRow xmlRow;
        private string viewType;
        /// <summary>
        /// Command flags for the current selection. All six are reset on each selection of a
        /// non-root node and then set from the schema's plugin parameters; the main menu, toolbar
        /// and context menu show only the commands whose flag is true.
        /// </summary>
        private bool keySearchDialog;
        private bool licenseLoadDialog;
        private bool terminalsReportDialog;
        private bool signKeyPairGenerateDialog;
        private bool terminalsTemplateCopyDialog;
        private bool dublicateNodeModifiedDialog;
        /// <summary>
        /// Starts true; SetOSNodeValuesHelper clears it around its own FileName write so that
        /// Document_NodeChanging and Document_NodeChanged both skip that change instead of
        /// processing the archive a second time.
        /// </summary>
        private bool processNodeChangedEvents = true;

        #region IPlugin Members

        /// <summary>
        ///  устанавливает экземпляр приложения
        /// </summary>
        Application IPlugin.Application
        {
            // The window is read from the application before any handler is attached, because the
            // handlers below are attached to it. The menu entry is only created here; it appears
            // in the main menu once a node whose schema names this plugin is selected.
            set
            {
                appl = value;
                window = appl.Window;

                // создаем пункт главного меню
                pluginMenuItemBelveLix = new System.Windows.Forms.ToolStripMenuItem
                {
                    Name = "MenuItemBelveLixPlugin",
                    Size = new System.Drawing.Size(60, 20),
                    Text = Messages.Get("MenuItemBelveLixPlugin")
                };
                pluginMenuItemBelveLix.Enabled = true;

                // Nothing is in the main menu yet, so the first qualifying selection must not try
                // to remove the entry or the toolbar buttons.
                isItemInserted = false;

                // обработчики
                appl.Document.NodeChanged        += Document_NodeChanged;
                // NodeChanging runs the archive checks before a value is stored and can cancel the
                // edit; NodeChanged fills fields after a FileName or SerialNo change. Unload
                // removes both, but only while a document is attached.
                appl.Document.NodeChanging       += Document_NodeChanging;
                // The window events keep the plugin's copies of the selection, grid row, view type
                // and icon size current; Unload removes the same set of handlers.
                window.TreeNodeSelected          += window_TreeNodeSelected;
                window.TreePopupMenuCreating     += window_TreePopupMenuCreating;
                window.RowSelected               += window_RowSelected;
                window.ViewTypeChanged           += window_ViewTypeChanged;
                window.SettingsEdited            += window_SettingsEdited;
                window.DocumentRefreshed         += window_DocumentRefreshed;

                // Lower-cased so that OnBelveLixKeySearch can compare it with dataGridViewName
                // even before the first view-type change arrives.
                viewType = window.ViewType.ToLower();
            }
        }

        /// <summary>
        ///  имя плагина
        /// </summary>
        public string Name
        {
            // A fixed display name; the schema matching elsewhere uses the assembly name, not this
            // string.
            get { return "Unipos Customization plugin"; }
        }

        /// <summary>
        ///  версия плагина
        /// </summary>
        public string Version
        {
            // Read from the executing assembly's metadata on each access, so it always reports the
            // version of the loaded plugin file.
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        /// <summary>
        ///  снимает установку плагина
        /// </summary>
        void IPlugin.Unload()
        {
            // Settings, including the remembered license folder, are saved before anything is torn
            // down.
            BelveLixPluginSettings.Save();

            // Takes the plugin's buttons off the toolbar and empties toolBarsElements; it is
            // harmless when none are shown.
            RemovePlugInToolBar();

            schema = null;

            if (pluginMenuItemBelveLix != null)
            {
                // Calling the selection handler with nulls only resets state when a node is given.
                // It does nothing here, and the menu item is disposed below.
                window_TreeNodeSelected(null, null, null);

                // уничтожаем пункт главного меню
                pluginMenuItemBelveLix.Dispose();
                pluginMenuItemBelveLix = null;
            }

            // The document's handlers are removed only if a document is still attached; appl
            // itself must have been set by the Application setter before Unload is called.
            if (appl.Document != null)
            {
                appl.Document.NodeChanged -= Document_NodeChanged;
                appl.Document.NodeChanging -= Document_NodeChanging;
            }

            if (window != null)
            {
                window.TreeNodeSelected      -= window_TreeNodeSelected;
                window.SettingsEdited        -= window_SettingsEdited;
                window.TreePopupMenuCreating -= window_TreePopupMenuCreating;
                window.RowSelected           -= window_RowSelected;
                window.ViewTypeChanged       -= window_ViewTypeChanged;
                window.DocumentRefreshed     -= window_DocumentRefreshed;
            }

            // All references to the tree, selection, row, window and application are dropped, so
            // the unloaded plugin keeps none of the editor's objects alive.
            multiTreeView = null;
            treeNodeSelected = null;
            xmlRow = null;
            window = null;
            appl = null;
        }

        #endregion

        #region Events and helpers

        /// <summary>
        /// обработка события настроек
        /// </summary>
        /// <remarks>стиль меню</remarks>
        private void window_SettingsEdited()
        {
            // A settings edit that doesn't change the icon size does nothing here, so no images
            // are reloaded needlessly.
            if (isToolBarBigIcon!=Settings.UseBigIcons)
            {
                isToolBarBigIcon = Settings.UseBigIcons;

                // The toolbar buttons and the main-menu items are resized together; SetMenuIcons
                // goes through pluginMenuItemBelveLix, which exists from the Application setter
                // until Unload.
                SetToolBarIcons(isToolBarBigIcon);
                SetMenuIcons(isToolBarBigIcon);
            }
        }

        /// <summary>
        /// обработка события выбора ноды в дереве
        /// </summary>
        private void window_TreeNodeSelected(TreeNode treeNode, XmlNodeCM xmlNode, XmlSchemaElement selectedSchema)
        {
            // The root node (no parent) and a cleared selection are ignored. The menu and toolbar
            // from the previous selection then stay as they are.
            if (xmlNode != null && xmlNode.ParentNode != null)
            {
                // The tree view is taken from the tree node, so a selection that passes a non-root
                // XML node is expected to pass its tree node too.
                multiTreeView = treeNode.TreeView as MultiSelectTreeview;

                // был пункт меню - убираем его
                if (isItemInserted)
                {
                    isItemInserted = false;
                    // The entry is only removed from the main menu, not disposed; it is reused,
                    // with its drop-down rebuilt, on the next qualifying selection.
                    window.MainMenu.Items.Remove(pluginMenuItemBelveLix);
                    RemovePlugInToolBar();
                    // schema and treeNodeSelected are cleared so that a selection that doesn't
                    // qualify leaves no stale node behind for the key search.
                    schema = null;
                    treeNodeSelected = null;
                }

                // All commands start off; a node whose schema doesn't name this plugin ends with
                // none, and the menu and buttons removed above stay removed.
                keySearchDialog =
                licenseLoadDialog =
                terminalsReportDialog =
                terminalsTemplateCopyDialog =
                signKeyPairGenerateDialog = 
                dublicateNodeModifiedDialog =
                false;

                // есть ли у ноды нужный плагин ?
                if (selectedSchema != null)
                {
                    string pluginAttribute = appl.Document.GetSchemaAttributeInternal(selectedSchema, "Lanlara:Plugin", null);
                    // A schema element without the attribute offers none of the plugin's commands.
                    if (pluginAttribute != null)
                    {
                        // Example: "X,,Y" gives "X" and "Y". Items are compared with Equals, which
                        // is case-sensitive and doesn't trim, so "X, Y" gives " Y", which doesn't
                        // match an assembly named "Y".
                        string[] plugins = pluginAttribute.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string plugin in plugins)
                        {
                            // The plugin is shown only when the schema attribute "Lanlara:Plugin"
                            // lists this assembly's name. The list is comma-separated and empty
                            // items are ignored.
                            if (plugin.Equals(Assembly.GetExecutingAssembly().GetName().Name))
                            {
                                // The same variable is reused for the parameter attribute. When it
                                // is present, only the commands it lists are offered; when it is
                                // absent, license loading is the only command offered.
                                pluginAttribute = appl.Document.GetSchemaAttributeInternal(selectedSchema, "Lanlara:PluginParameters", null);
                                if (pluginAttribute!=null)
                                {
                                    // Only the First of each pair is read. Keys that aren't in the
                                    // switch are ignored, and no key enables license loading, so
                                    // license loading can't be combined with the commands listed
                                    // here.
                                    List<Pair<string, string>> pluginParameters = Application.GetPluginParameters(pluginAttribute, Assembly.GetExecutingAssembly().GetName().Name);
                                    foreach(Pair<string, string> pair in pluginParameters)
                                    {
                                        switch (pair.First)
                                        {
                                            case "KeySearch":
                                                keySearchDialog = true;
                                                break;
                                            case "TerminalsReport":
                                                terminalsReportDialog = true;
                                                break;
                                            case "TerminalsTemplateCopy":
                                                terminalsTemplateCopyDialog = true;
                                                break;
                                            case "SignKeyPairGenerate":
                                                signKeyPairGenerateDialog = true;
                                                break;
                                            case "DublicateNodeModified":
                                                dublicateNodeModifiedDialog = true;
                                                break;
                                        }
                                    }
                                }
                                else
                                {
                                    // License loading is the default command for a node that names
                                    // the plugin but gives no parameters.
                                    licenseLoadDialog = true;
                                }


                                // The flags must be set before the menu is built, because
                                // MakeBelveLixMenu reads them to decide which items to create; the
                                // icons are applied once the items exist.
                                MakeBelveLixMenu();
                                SetMenuIcons(Settings.UseBigIcons);

                                // The menu is inserted before the last main-menu item.
                                window.MainMenu.Items.Insert(window.MainMenu.Items.Count - 1, pluginMenuItemBelveLix);

                                // The toolbar list is empty here, either because this is the first
                                // insertion or because RemovePlugInToolBar emptied it above, so
                                // MakePlugInToolBar builds fresh buttons for the new flags.
                                MakePlugInToolBar();

                                // запоминаем вставку пункта меню
                                isItemInserted = true;

                                // Kept for OnBelveLixKeySearch until the next selection of a
                                // non-root node or Unload clears them.
                                schema = selectedSchema;
                                treeNodeSelected = treeNode;

                                // Only the first matching plugin name is used. Matching again
                                // would insert the menu a second time.
                                break;
                            }
                        }
                    }
                }
            }
            // нет необходимых параметров - плагин не поддерживается
        }

        /// <summary>
        /// обработка события click на главном меню плагина
        /// </summary>
        private void item_Click(object sender, EventArgs e)
        {
            // Only main-menu items reach this dispatcher, since toolbar and context items attach
            // their handlers directly; the item's Name decides the command, and an unknown name
            // does nothing.
            if (sender is ToolStripMenuItem)
            {
                switch (((ToolStripItem)sender).Name)
                {
                    case BelveLixMenuItemLoadLicenses:
                        OnBelveLixLoadLicenses(sender, e);
                        break;
                    case BelveLixMenuItemKeySearch:
                        OnBelveLixKeySearch(sender, e);
                        break;
                    case BelveLixMenuItemTerminalsReport:
                        OnBelveLixTerminalsReport(sender, e);
                        break;
                    case BelveLixMenuItemTerminalsTemplateCopy:
                        OnBelveLixTerminalsTemplateCopy(sender, e);
                        break;
                    case BelveLixMenuItemSignKeyPairGenerate:
                        OnBelveLixSignKeyPairGenerate(sender, e);
                        break;
                    case BelveLixMenuItemDublicateNodeModified:
                        OnBelveLixDublicateNodeModified(sender, e);
                        break;
                }
            }
        }

        /// <summary>
        /// обработчик вызова контекстного меню ноды в дереве
        /// </summary>
        private void window_TreePopupMenuCreating(object sender, ContextMenuStrip popupMenu, XmlNodeCM selectedNode, XmlSchemaElement selectedSchema)
        {
            // есть ли у ноды нужный плагин ?
            string pluginAttribute = appl.Document.GetSchemaAttributeInternal(selectedSchema, "Lanlara:Plugin", null);
            // The command flags read below were set by the last tree selection, not recomputed for
            // this node; the schema is only checked for this plugin's name.
            if (pluginAttribute != null)
            {
                string[] plugins = pluginAttribute.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string plugin in plugins)
                {
                    if (plugin.Equals(Assembly.GetExecutingAssembly().GetName().Name))
                    {
                        // Context items always use 16x16 icons, whatever the big-icon setting
                        // chosen for the toolbar and main menu.
                        if (licenseLoadDialog)
                        {
                            // Each offered command gets its own separator before it, so three
                            // offered commands add three separators to the popup.
                            popupMenu.Items.Add(new ToolStripSeparator());

                            ToolStripMenuItem belveLixMenuItem =
                                new ToolStripMenuItem(Messages.Get("MenuBelveLixLoadLicenses"), null, OnBelveLixLoadLicenses)
                                    {
                                        Tag = sender,
                                        Image = ResourceLibrary.GetIconAsBitmap(
                                                "Lanlara.ResourceLibrary.Icons.описания ключей.ico", new Size(16, 16))
                                    };

                            popupMenu.Items.Add(belveLixMenuItem);
                        }
                        if (keySearchDialog)
                        {
                            popupMenu.Items.Add(new ToolStripSeparator());

                            ToolStripMenuItem belveLixMenuItem =
                                new ToolStripMenuItem(Messages.Get("MenuBelveLixKeySearch"), null, OnBelveLixKeySearch)
                                    {
                                        Tag = sender,
                                        Image = ResourceLibrary.GetIconAsBitmap(
                                                "Lanlara.ResourceLibrary.Icons.описания ключей.ico", new Size(16, 16))
                                    };

                            popupMenu.Items.Add(belveLixMenuItem);
                        }
                        // The terminals report has no context item; it is reached only from the
                        // main menu and the toolbar.
                        if (terminalsTemplateCopyDialog)
                        {
                            popupMenu.Items.Add(new ToolStripSeparator());

                            ToolStripMenuItem belveLixMenuItem =
                                new ToolStripMenuItem(Messages.Get("MenuBelveLixTerminalsTemplateCopy"), null, OnBelveLixTerminalsTemplateCopy)
                                    {
                                        Tag = sender,
                                        Image = ResourceLibrary.GetIconAsBitmap(
                                                "Lanlara.ResourceLibrary.Icons.Terminal.ico", new Size(16, 16))
                                    };

                            popupMenu.Items.Add(belveLixMenuItem);
                        }
                        if (signKeyPairGenerateDialog)
                        {
                            popupMenu.Items.Add(new ToolStripSeparator());

                            ToolStripMenuItem belveLixMenuItem =
                                new ToolStripMenuItem(Messages.Get("MenuBelveLixSignKeyPairGenerate_BRAVADOR"), null, OnBelveLixSignKeyPairGenerate)
                                    {
                                        Tag = sender,
                                        Image = ResourceLibrary.GetIconAsBitmap(
                                                "Lanlara.ResourceLibrary.Icons.locked.ico", new Size(16, 16))
                                    };

                            popupMenu.Items.Add(belveLixMenuItem);
                        }
                        // The duplicate command is offered only for a single selected node, since
                        // the dialog works on one node.
                        if (dublicateNodeModifiedDialog && multiTreeView != null && multiTreeView.SelectedNodes.Count == 1)
                        {
                            popupMenu.Items.Add(new ToolStripSeparator());

                            ToolStripMenuItem belveLixMenuItem =
                                new ToolStripMenuItem(Messages.Get("MenuBelveLixDublicateNodeModified_BRAVADOR"), null, OnBelveLixDublicateNodeModified)
                                {
                                    Tag = sender,
                                    Image = ResourceLibrary.GetIconAsBitmap(
                                            "Lanlara.ResourceLibrary.Icons.копировать.ico", new Size(16, 16))
                                };

                            popupMenu.Items.Add(belveLixMenuItem);
                        }
                        // The context menu gets this plugin's items at most once, even if its name
                        // is listed twice.
                        return;
                    }
                }
            }
            // нет необходимых параметров - плагин не поддерживается
        }

        /// <summary>
        /// загрузка файлов лицензий
        /// </summary>
        private void OnBelveLixLoadLicenses(object sender, EventArgs e)
        {
            // The dialog works on the tree's selected node, so multiTreeView must have been set by
            // a selection; if it is null, the exception is caught below and shown as an error.
            try
            {
                CustomDialog dialog = new LicenseFilesDialog
                {
                    DocProxy = new DocumentProxy(appl.Document)
                };
                dialog.Node = ((XmlTreeNode)multiTreeView.SelectedNode).XML;
                // The format gives "%licenses%" as the dialog's parameter string.
                dialog.Params = string.Format("\x0025{0}\x0025", "licenses");
                // The dialog opens at the folder remembered from the last load with disk storage.
                dialog.Value = BelveLixPluginSettings.LicenseFolder;

                // DoModal blocks until the dialog closes; its Value then holds the user's last
                // choice and is read below.
                dialog.DoModal();

                // The chosen folder is remembered only when files are kept on disk. With database
                // storage the value is not a folder.
                bool storeFilesOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(appl.Document.Schema, "StoreFilesOnDisk");

                if (storeFilesOnDisk)
                {
                    // запоминаем папку для диалога
                    BelveLixPluginSettings.LicenseFolder = dialog.Value;
                }
            }
            catch (Exception exc)
            {
                // Errors are shown to the user and logged here instead of reaching the caller;
                // every command handler below follows the same pattern.
                MessagesGUI.DisplayError(exc);
                appl.WriteLog(exc);
            }
        }

        private void OnBelveLixKeySearch(object sender, EventArgs e)
        {
            try
            {
                // Stays null when nothing suitable is selected or the selection isn't a terminal;
                // the dialog then opens without a preset terminal.
                string terminalId = null;

                // The as-cast gives null for a stored node of another type, which leaves
                // terminalId null in tree view.
                XmlTreeNode terminalTreeNode = treeNodeSelected as XmlTreeNode;

                // One proxy over the document serves both the terminal check and the ID lookup.
                DocumentProxy proxy = new DocumentProxy(appl.Document);

                // In grid view the terminal comes from the selected row; otherwise it comes from
                // the selected tree node. A node that is not a terminal passes a null ID.
                if (viewType == dataGridViewName)
                {
                    // xmlRow is null after a view-type change until a row is selected again, so
                    // the dialog then gets no terminal.
                    if (xmlRow != null)
                    {
                        terminalId = !NodeNamesResolverStatic.IsTerminalNode(proxy, xmlRow.XML)
                                         ? null
                                         : NodeNamesResolverStatic.GetTerminalID(proxy, xmlRow.XML);
                    }
                }
                else
                {
                    if (terminalTreeNode != null)
                    {
                        terminalId = !NodeNamesResolverStatic.IsTerminalNode(proxy, terminalTreeNode.XML)
                                         ? null
                                         : NodeNamesResolverStatic.GetTerminalID(proxy, terminalTreeNode.XML);
                    }
                }

                // The search dialog is owned by the first open form.
                TerminalsKeysSearchDialog.Show(appl, terminalId, System.Windows.Forms.Application.OpenForms[0]);
            }
            catch (Exception exc)
            {
                MessagesGUI.DisplayError(exc);
                appl.WriteLog(exc);
            }
        }

        private void OnBelveLixTerminalsReport(object sender, EventArgs e)
        {
            try
            {
                // Users without a group are always refused. Otherwise, admins, or groups that may
                // call plugins, can open the report.
                if (appl.ConfigManagerSecurityInstance.CurrentUserGroup != null &&
                    (appl.ConfigManagerSecurityInstance.IsCurrentUserInAdminGroup ||
                     appl.ConfigManagerSecurityInstance.CurrentUserGroup.CanCallPlugins))
                {
                    // The report dialog is modal and owned by the main window.
                    TerminalsReportDialog dialog = new TerminalsReportDialog(appl);
                    dialog.ShowDialog(appl.Window.MainWindowInstance);
                }
                else
                {
                    // A refused user sees a message instead of the dialog; nothing is logged for a
                    // refusal.
                    MessagesGUI.DisplayImpossible(Messages.Get("CallPluginsForbiddenForCurrentUser"));
                }
            }
            catch (Exception exc)
            {
                MessagesGUI.DisplayError(exc);
                appl.WriteLog(exc);
            }
        }

        private void OnBelveLixTerminalsTemplateCopy(object sender, EventArgs e)
        {
            try
            {
                // The tree view is cast to the editor's XmlTree type; if it is another type, the
                // cast throws and the error is shown below.
                TerminalTemplateCopyDialog dlg = new TerminalTemplateCopyDialog(appl.Document, ((XmlTreeNode)multiTreeView.SelectedNode).XML, (Lanlara.XmlTree.XmlTree)multiTreeView);

                dlg.ShowDialog();
            }
            catch (Exception exc)
            {
                MessagesGUI.DisplayError(exc);
                appl.WriteLog(exc);
            }
        }

        private void OnBelveLixSignKeyPairGenerate(object sender, EventArgs e)
        {
            try
            {
                // Only members of the admin group may generate key pairs; unlike the terminals
                // report, a group's permission to call plugins isn't enough.
                if (appl.ConfigManagerSecurityInstance.IsCurrentUserInAdminGroup)
                {
                    // The dialog gets the whole document, not a selected node.
                    GenerateSignKeyPairDialog dlg = new GenerateSignKeyPairDialog(appl.Document);

                    dlg.ShowDialog();
                }
                else
                {
                    MessagesGUI.DisplayError(Messages.Get("AdminRightsRequired_BRAVADOR"));
                }
            }
            catch (Exception exc)
            {
                MessagesGUI.DisplayError(exc);
                appl.WriteLog(exc);
            }
        }

        private void OnBelveLixDublicateNodeModified(object sender, EventArgs e)
        {
            try
            {
                // The menu and toolbar offer this command only when exactly one node was selected,
                // so SelectedNode is that node.
                XmlNodeCM selectedTreeNode = ((XmlTreeNode)multiTreeView.SelectedNode).XML;

                DublicateNodeModifiedDialog dlg = new DublicateNodeModifiedDialog(appl.Document, selectedTreeNode);

                dlg.ShowDialog();
            }
            catch (Exception exc)
            {
                MessagesGUI.DisplayError(exc);
                appl.WriteLog(exc);
            }
        }

        #endregion

        #region XmlDataGrid

        /// <summary>
        /// обработка события выбора строки в XmlDataGrid
        /// </summary>
        private void window_RowSelected(DataRow row, XmlNodeCM xmlNode, XmlSchemaElement selectedSchema)
        {
            // A row of another type replaces the stored row with null rather than keeping the
            // previous one.
            xmlRow = row as XmlDataRow;
        }

        /// <summary>
        /// обработка события изменения вида
        /// </summary>
        private void window_ViewTypeChanged(string mode)
        {
            // Changing the view invalidates the selected grid row.
            viewType = mode.ToLower();
            xmlRow = null;
        }

        /// <summary>
        /// обработка события обновления документа
        /// </summary>
        private void window_DocumentRefreshed()
        {
            // After a refresh the old tree view is no longer valid. It is set again on the next
            // node selection.
            multiTreeView = null;
        }


        #endregion

        #region XmlNodeContextChanged

        /// <summary>
        /// обработка события изменения контекста ноды дерева
        /// </summary>
        private void Document_NodeChanged(XmlNodeCM node)
        {
            // Failures are only logged; the change has already been made and isn't undone.
            try
            {
                // не обрабатываем внутри обработчика, иначе будут непредвиденные последствия
                if (processNodeChangedEvents)
                {
                    // получим путь в стандартном варианте
                    string fullNodePath = XmlWithSchemaDocument.GetFullNodePath(node);

                    // ОС - ноды на проинсталляции  - type="InstallationPreset" и type="InstallationOSPreset"
                    // ПО - ноды на проинсталляции  - type="InstallationPreset"

                    // имя файла изменилось в ноде на установке - УСТАНОВЛЕН новый фаил
                    // сделать попытку получить данные из release.txt и выставить все нужные значения в ноде на установке
                    if (fullNodePath.Equals(@"UNIPOS.Common\InstallationPreset\Installation\FileName"))
                    {
                        // The Installation node that holds this file name receives the values read
                        // from the release info.
                        XmlNodeCM installationNode = node.ParentNode;

                        ReleaseTxtInfo releaseTxtInfo = new ReleaseTxtInfo();

                        // The release info is read using the node's new text as the file
                        // reference, through a document proxy.
                        releaseTxtInfo.ParseReleaseTxt(node, new DocumentProxy(appl.Document), node.InnerText, null);

                        // The helper's result isn't checked here; its failures are logged inside
                        // it and the entry keeps any fields already written.
                        SetSoftNodeValuesHelper(releaseTxtInfo, installationNode);
                    }
                    else
                    {
                        // Changing a terminal's serial number clears its InventoryNo.
                        if (fullNodePath.Equals(@"UNIPOS.Common\TerminalPreset\Terminal\SerialNo"))
                        {
                            // The relative path names the InventoryNo sibling of the changed
                            // SerialNo node; a terminal without that child is left as it is.
                            XmlNodeCM inventoryNoNode = XmlWithSchemaDocument.GetNode(node, @"..\InventoryNo");
                            if (inventoryNoNode != null)
                            {
                                // не помечать документ модифицированным - не будет вставлять в XmlDataGrid
                                appl.Document.SetInnerText(inventoryNoNode, "", true, true);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                appl.WriteLog(exc);
            }
        }

        /// <summary>
        /// обработка события контекста ноды дерева
        /// </summary>
        private void Document_NodeChanging(NodeChangingHandlerArgs args)
        {
            // Any exception that reaches the outer catch is logged and cancels the change, so a
            // failed archive process leaves the edited file name as it was.
            try
            {
                // не обрабатываем внутри обработчика, иначе будут непредвиденные последствия
                if (processNodeChangedEvents)
                {
                    // получим путь в стандартном варианте
                    string fullNodePath = XmlWithSchemaDocument.GetFullNodePath(args.Node);

                    // ОС - ноды на проинсталляции  - type="InstallationPreset" и type="InstallationOSPreset"
                    // ПО - ноды на проинсталляции  - type="InstallationPreset"
               
                    bool storeFilesOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(appl.Document.Schema, "StoreFilesOnDisk");

                    // флаг ошибки формата release.txt
                    bool badFormat = false;

                    {
                        // The node's EditorParams attribute may carry a group name; SplitFileName
                        // separates it, and groupName then goes into every database file name
                        // built below. Without the attribute groupName stays null.
                        string editorParams = appl.Document.GetSchemaAttributeInternal(appl.Document.GetSchemaElement(args.Node), "Lanlara:EditorParams", null);
                        string groupName = null;
                        if (editorParams != null)
                        {
                            DatabaseUtil.SplitFileName(editorParams, out editorParams, out groupName);
                        }

                        // операционная система нa терминал
                        if (fullNodePath.Equals(@"UNIPOS.Common\InstallationOSPreset\Installation\FileName"))
                        {
                            // установка нового файла выполняется на загрузку файла
                            if (IsZipArchiveContainsMultilpleOSes(args.NewValue))
                            {
                                // The job is stopped in the finally below, so the progress display
                                // closes even when unpacking throws.
                                try
                                {
                                    appl.Document.Progress.Progress_JobStarted(Messages.Get("ProcessingOSArchive_BRAVADOR"), false);

                                    // With disk storage, inner archives are written beside the
                                    // uploaded bundle and stay there; with database storage they
                                    // go to a temporary folder and are deleted after each one is
                                    // handled.
                                    string folderName = storeFilesOnDisk ? Path.GetDirectoryName(args.NewValue) + @"\" :
                                        Util.GetTempFolder("OSes", false);

                                    using (ZipFile zf = new ZipFile(args.NewValue))
                                    {
                                        // The task size counts every entry of the bundle, while a
                                        // progress step is reported only for inner ".zip" entries.
                                        appl.Document.Progress.Progress_TaskStarted(Messages.Get("ProcessingOSArchive_BRAVADOR"), (int)zf.Count, false);

                                        // The password is set before any entry is opened, so that
                                        // the encrypted entries can be read.
                                        zf.Password = "ZIP_ARCHIVE_PASSWORD";

                                        // далее перебираем все входные файлы
                                        for (int i = 0; i < zf.Count; i++)
                                        {
                                            ZipEntry entry = zf[i];

                                            // ищем внутренний архив
                                            if (entry.IsFile && entry.CanDecompress && entry.Name.ToLower().EndsWith(".zip"))
                                            {
                                                // Each inner archive reports its entry name as a
                                                // progress step.
                                                appl.Document.Progress.Progress_Step(entry.Name, 0);

                                                // The entry name is appended to the folder as it
                                                // stands, including any subfolder part; the check
                                                // below rejects names that resolve outside the
                                                // folder.
                                                string fullFileName = folderName + entry.Name;

                                                // An entry name with ".." or a rooted path could
                                                // resolve outside the target folder. Such entries
                                                // are skipped and counted as a bad format instead of
                                                // being written.
                                                if (!IsPathInsideFolder(folderName, fullFileName))
                                                {
                                                    // entry points outside the target folder
                                                    badFormat = true;
                                                    continue;
                                                }

                                                // Only ZipException is handled per entry. Any other
                                                // error leaves the loop and reaches the outer catch,
                                                // which cancels the change, while the finally still
                                                // deletes the temporary copy.
                                                try
                                                {
                                                    // выгружаем содержимое
                                                    using (BinaryReader reader = new BinaryReader(zf.GetInputStream(entry)))
                                                    {
                                                        using (
                                                            BinaryWriter writer =
                                                                new BinaryWriter(
                                                                    File.Open(fullFileName, FileMode.Create, FileAccess.ReadWrite)))
                                                        {
                                                            // The whole entry is read into memory in one call.
                                                            // The cast to int limits this path to entries
                                                            // smaller than 2 GB.
                                                            writer.Write(reader.ReadBytes((int) entry.Size));
                                                        }
                                                    }

                                                    // A parent and a grandparent are required because
                                                    // new Installation entries are added to the
                                                    // grandparent, the InstallationOSPreset.
                                                    if (args.Node.ParentNode != null &&
                                                        args.Node.ParentNode.ParentNode != null)
                                                    {
                                                        // A new info object per inner archive keeps values
                                                        // read from one entry out of the next.
                                                        ReleaseTxtInfo releaseTxtInfo = new ReleaseTxtInfo();

                                                        // The release info is read from the extracted inner
                                                        // archive; the parse result isn't checked, and
                                                        // CheckReleaseTxtForFields below decides whether the
                                                        // fields suffice.
                                                        releaseTxtInfo.ParseReleaseTxt(fullFileName);

                                                        // prepare device model
                                                        PrepareDeviceModel(releaseTxtInfo);

                                                        // When required fields are missing, nothing is added
                                                        // for this inner archive and the whole bundle is
                                                        // reported as badly formatted at the end.
                                                        if (BRAVADORPublisher2.CheckReleaseTxtForFields(releaseTxtInfo))
                                                        {
                                                            // Built after PrepareDeviceModel, so the name holds
                                                            // the ';' list. Example: product "P", version "2"
                                                            // and device model "A_B" give "P_2_A;B;".
                                                            string osFileName = GetOsFileName(releaseTxtInfo);

                                                            // owner is the Installation being edited, and its
                                                            // parent collects all OS entries, including those
                                                            // created from this bundle.
                                                            XmlNodeCM owner = args.Node.ParentNode;
                                                            XmlNodeCM installationPreset =
                                                                owner.ParentNode;

                                                            // проверим наличие by name и добавим по типу данных
                                                            List<XmlNodeCM> installations = XmlWithSchemaDocument.GetNodes(
                                                                installationPreset, "Installation");

                                                            // найдем первую с нужным именем
                                                            XmlNodeCM installation = installations.FirstOrDefault(
                                                                delegate(XmlNodeCM installation_)
                                                                {
                                                                    // An existing entry is matched when its InstallName
                                                                    // equals osFileName exactly; the first one returned
                                                                    // is reused instead of adding a duplicate.
                                                                    return XmlWithSchemaDocument.GetChildByName(
                                                                               installation_,
                                                                               "InstallName").InnerText == osFileName;
                                                                });

                                                            // фильтр не выдал node с нужным названием - добавим по типу данных
                                                            if (installation == null)
                                                            {
                                                                // добавляем ноду
                                                                installation =
                                                                    appl.Document.CreateDefaultXmlNode(
                                                                        appl.Document.GetSchemaElement(owner));
                                                                // The new entry is built from the owner's schema
                                                                // element, so it gets the same child nodes, and it
                                                                // is added under the same parent.
                                                                appl.Document.AddChildNode(
                                                                    args.Node.ParentNode
                                                                        .ParentNode, installation);

                                                                // True, so the new entry also gets its InstallName
                                                                // and its FileName pointing at the extracted inner
                                                                // archive.
                                                                bool setOsFileName = true;
                                                                // If release.txt does not give the version or device
                                                                // model, the node that was just added is removed.
                                                                // The archive is only saved to the database when the
                                                                // entry was kept.
                                                                if (!SetOSNodeValuesHelper(releaseTxtInfo, fullFileName, installation,
                                                                                           setOsFileName))
                                                                {
                                                                    // ноду стираем - фаил не для нас
                                                                    appl.Document.RemoveNode(installation);
                                                                }
                                                                else
                                                                {
                                                                    // в БД - читаем из памяти

                                                                    if (!storeFilesOnDisk)
                                                                    {
                                                                        // The database name combines the extracted file's
                                                                        // name with the group taken from EditorParams.
                                                                        string saveFileName = DatabaseUtil.MakeFileNameWithGroup(fullFileName, groupName);

                                                                        // сохраняем
                                                                        appl.Document.DBConnection.SaveFile(fullFileName,
                                                                                                            saveFileName,
                                                                                                            false);
                                                                    }
                                                                }
                                                            }
                                                                // нашли первую с нужным названием
                                                            else
                                                            {
                                                                // меняем установочный фаил
                                                                if (SetOSNodeValuesHelper(releaseTxtInfo, fullFileName, installation,
                                                                                          true))
                                                                {
                                                                    // в БД - читаем из памяти
                                                                    if (!storeFilesOnDisk)
                                                                    {
                                                                        // An existing entry whose values were updated has
                                                                        // its archive saved again under the same kind of
                                                                        // name.
                                                                        string saveFileName = DatabaseUtil.MakeFileNameWithGroup(fullFileName, groupName);

                                                                        // сохраняем
                                                                        appl.Document.DBConnection.SaveFile(fullFileName,
                                                                                                            saveFileName, false);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // req fields absent in release.txt
                                                            badFormat = true;
                                                        }
                                                    }
                                                }
                                                catch (ZipException)
                                                {
                                                    // skip to next entry - it's good for simple zip containings .txt file
                                                    badFormat = true;
                                                }
                                                finally
                                                {
                                                    // When files live in the database, the extracted
                                                    // inner archive is only a temporary copy. It is
                                                    // deleted whether or not parsing and saving worked.
                                                    if (!storeFilesOnDisk)
                                                    {
                                                        File.Delete(fullFileName);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                finally
                                {
                                    appl.Document.Progress.Progress_JobStopped();
                                }

                                // set operation failure
                                args.Cancel = true;

                                // The uploaded multi-OS archive is only removed from the database
                                // when nothing failed. If any entry had a bad format, it is kept
                                // so the user can inspect it or try again.
                                if (!badFormat && !storeFilesOnDisk)
                                {
                                    // This is the name the uploaded bundle itself has in the
                                    // database, built from the bundle's path and the same group.
                                    string saveFileName = DatabaseUtil.MakeFileNameWithGroup(args.NewValue, groupName);
                                    appl.Document.DBConnection.DeleteFile(saveFileName);
                                }

                                // With any bad entry the user gets one error message and the
                                // edited Installation stays; otherwise that Installation, which
                                // received the bundle, is removed and the entries created from it
                                // remain under its parent.
                                if (badFormat)
                                {
                                    MessagesGUI.DisplayError(
                                        Messages.Get("ReleaseTxtFormatErrorOrAbsent_BRAVADOR"));
                                }
                                else
                                {
                                    // remove grand parent node - OSPreset с его содержимым
                                    appl.Document.RemoveNode(args.Node.ParentNode);
                                }
                            }
                            else
                            {
                                // A first entry that isn't encrypted marks a single OS archive.
                                // Its values are written into the edited Installation itself, with
                                // setName false, because this edit is what sets FileName and
                                // InstallName stays as the user left it.
                                ReleaseTxtInfo releaseTxtInfo = new ReleaseTxtInfo();

                                // The release info is read using the new value as the file
                                // reference, through a document proxy.
                                releaseTxtInfo.ParseReleaseTxt(args.Node, new DocumentProxy(appl.Document), args.NewValue, null);

                                // prepare device model
                                PrepareDeviceModel(releaseTxtInfo);

                                // A single OS archive is handled in place on the edited node.
                                // Clearing the file name (an empty NewValue) is never refused,
                                // even though the helper returns false for it.
                                if (!SetOSNodeValuesHelper(releaseTxtInfo, args.NewValue, 
                                    args.Node.ParentNode, false) && !string.IsNullOrEmpty(args.NewValue))
                                {
                                    // release.txt format error
                                    MessagesGUI.DisplayError(
                                        Messages.Get("ReleaseTxtFormatErrorOrAbsent_BRAVADOR"));
                                    // set operation failure
                                    args.Cancel = true;
                                }
                            }
                        }
                        // программное обеспечение на терминал
                        else if (fullNodePath.Equals(@"UNIPOS.Common\InstallationPreset\Installation\FileName"))
                        {
                            // фаил архивный и содержит компоненты

                            ReleaseTxtInfo releaseTxtInfo;
                            // Only archives whose release info names components to exclude are
                            // handled here; other archives pass unchanged and are left to
                            // Document_NodeChanged. The edit isn't cancelled: the upload stays in
                            // the edited entry and the stripped copy becomes another entry.
                            if (IsZipArchiveContainsComponents(args.NewValue, out releaseTxtInfo))
                            {
                                // берем поле excludingComponent от release.txt и по нему смотрим
                                // какие компоненты в архиве уже вырезаны
                                // запоминаем в этом поле имя компонента исключенного из release.Txt
                                // формат вырезанного из list компонента имя_версия
                                HashSet<string> excludingComponents = new HashSet<string>(releaseTxtInfo.excludingComponent.Split(
                                                                                          new char[] { '_' },
                                                                                          StringSplitOptions.RemoveEmptyEntries));

                                // Example: an excludingComponent of "a.dll_b.dll" gives the set
                                // {"a.dll", "b.dll"}; an archive entry is dropped only when its
                                // full name equals one of them.
                                try
                                {
                                    // The job is stopped in the finally below, so the progress
                                    // display closes even when copying or stripping throws.
                                    appl.Document.Progress.Progress_JobStarted(Messages.Get("ProcessingSoftArchive_BRAVADOR"), false);

                                    // The same folder rule as for OS bundles: beside the upload
                                    // with disk storage, a temporary folder otherwise.
                                    string folderName = storeFilesOnDisk ? Path.GetDirectoryName(args.NewValue) + @"\" :
                                        Util.GetTempFolder("Soft", false);

                                    // файл пересохраняем в новый(cut) из соображений отладки
                                    string newFileName = string.Format("{0}{1}.{2}{3}", folderName, Path.GetFileNameWithoutExtension(args.NewValue), "cut", Path.GetExtension(args.NewValue));
                                    File.Copy(args.NewValue, newFileName, true);

                                    // вырезаем из zip-архива все компоненты помеченные к исключению
                                    using (ZipFile zipFile = new ZipFile(newFileName))
                                    {
                                        // From here until CommitUpdate, deletions are only
                                        // recorded against the copy.
                                        zipFile.BeginUpdate();

                                        appl.Document.Progress.Progress_TaskStarted(Messages.Get("ProcessingSoftArchive_BRAVADOR"), (int)zipFile.Count, false);

                                        // Deletes made between BeginUpdate and CommitUpdate are
                                        // staged, so removing entries does not shift the indexes
                                        // used by this loop.
                                        for (int i = 0; i < zipFile.Count; i++)
                                        {
                                            ZipEntry entry = zipFile[i];

                                            // Matching is exact and case-sensitive, on the entry's
                                            // full path inside the archive.
                                            if (excludingComponents.Contains(entry.Name))
                                            {
                                                zipFile.Delete(entry);
                                            }
                                        }

                                        // The stripped archive is written to newFileName here,
                                        // before any node refers to it.
                                        zipFile.CommitUpdate();
                                    }

                                    // A parent and grandparent are needed, because the ".cut"
                                    // entry is added beside the edited Installation.
                                    if (args.Node.ParentNode != null &&
                                    args.Node.ParentNode.ParentNode != null)
                                    {
                                        // owner is the edited Installation; its InstallName gives
                                        // the new entry's name, so "Soft" becomes "Soft.cut".
                                        XmlNodeCM owner = args.Node.ParentNode;
                                        XmlNodeCM installation = null;

                                        // installation child node
                                        XmlNodeCM installationInstallName = XmlWithSchemaDocument.GetChildByName(owner, "InstallName");

                                        // file name makeup
                                        string newInstallName = string.Format("{0}.{1}", installationInstallName.InnerText, "cut");
                                        // Becomes false once an existing ".cut" entry is found, so
                                        // a later failure removes only an entry created here.
                                        bool addNewInstallationItem = true;

                                        // поищем нужную в таблице - родные и соплеменники
                                        for (XmlNodeCM tInstallation = args.Node.ParentNode; tInstallation != null; tInstallation = tInstallation.NextSibling)
                                        {
                                            // The search starts at the edited entry and walks
                                            // forward through its following siblings only, so a
                                            // matching entry placed before it is not found.
                                            XmlNodeCM tInstallName = XmlWithSchemaDocument.GetChildByName(tInstallation, "InstallName");
                                            if (tInstallName != null && tInstallName.InnerText == newInstallName)
                                            {
                                                installation = tInstallation;
                                                addNewInstallationItem = false;
                                                break;
                                            }
                                        }

                                        // не нашли существующий
                                        if (installation == null)
                                        {
                                            // добавляем ноду
                                            installation =
                                                appl.Document.CreateDefaultXmlNode(appl.Document.GetSchemaElement(owner));
                                            // A new entry is added under the same parent as the
                                            // edited one and named with the ".cut" install name.
                                            appl.Document.AddChildNode(
                                                args.Node.ParentNode
                                                    .ParentNode, installation);

                                            XmlNodeCM newInstallation = XmlWithSchemaDocument.GetChildByName(installation, "InstallName");
                                            if (newInstallation != null)
                                            {
                                                // не помечать документ модифицированным
                                                appl.Document.SetInnerText(newInstallation, newInstallName, true, true);
                                            }
                                        }

                                        // The new or found entry is pointed at the stripped
                                        // archive.
                                        XmlNodeCM newInstallationFileName = XmlWithSchemaDocument.GetChildByName(installation, "FileName");
                                        if (newInstallationFileName != null)
                                        {
                                            // не помечать документ модифицированным
                                            newInstallationFileName.InnerText = newFileName;
                                        }

                                        // The flag reaches the ExcludingComponentFlag child
                                        // through additionalParameters in SetSoftNodeValuesHelper.
                                        releaseTxtInfo.additionalParameters.Add("ExcludingComponentFlag", "cut");

                                        // The same release info, now with the flag added, fills
                                        // the ".cut" entry.
                                        if (!SetSoftNodeValuesHelper(releaseTxtInfo, installation))
                                        {
                                            // Only a node created here is removed when the values
                                            // can't be written. An existing ".cut" entry that was
                                            // found is kept.
                                            if (addNewInstallationItem)
                                            {
                                                // удаляем бесполезную ноду
                                                appl.Document.RemoveNode(installation);
                                            }
                                        }
                                        else
                                        {
                                            // Only a successfully filled entry has its stripped
                                            // archive saved to the database.
                                            if (!storeFilesOnDisk)
                                            {
                                                string saveFileName = DatabaseUtil.MakeFileNameWithGroup(newFileName, groupName);

                                                // сохраняем
                                                appl.Document.DBConnection.SaveFile(newFileName, saveFileName, false);
                                            }
                                        }
                                    }
                                }
                                finally
                                {
                                    appl.Document.Progress.Progress_JobStopped();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                appl.WriteLog(exc);
                // set operation failure
                args.Cancel = true;
            }
        }

        // for OS Version
        private bool SetOSNodeValuesHelper(ReleaseTxtInfo releaseTxtInfo, string fileName, XmlNodeCM osNode, bool setName)
        {
            // Returns true only when the Version and DeviceModels children exist, the release info
            // gives both values, and no exception is thrown while writing.
            bool result = true;

            try
            {
                // A child missing from the node gives null; the optional ones are skipped below.
                XmlNodeCM deviceModelsNode = XmlWithSchemaDocument.GetChildByName(osNode, "DeviceModels");
                XmlNodeCM productNode = XmlWithSchemaDocument.GetChildByName(osNode, "Product");
                XmlNodeCM versionNode = XmlWithSchemaDocument.GetChildByName(osNode, "Version");

                XmlNodeCM installNameNode = XmlWithSchemaDocument.GetChildByName(osNode, "InstallName");
                XmlNodeCM fileNameNode = XmlWithSchemaDocument.GetChildByName(osNode, "FileName");

                XmlNodeCM minVersionOSNode = XmlWithSchemaDocument.GetChildByName(osNode, "MinVersionOS");
                XmlNodeCM minVersionEOSNode = XmlWithSchemaDocument.GetChildByName(osNode, "MinVersionEOS");
                XmlNodeCM minVersionCTLSNode = XmlWithSchemaDocument.GetChildByName(osNode, "MinVersionCTLS");

                XmlNodeCM loadOrderNode = XmlWithSchemaDocument.GetChildByName(osNode, "LoadOrder");
                XmlNodeCM partitionNumberNode = XmlWithSchemaDocument.GetChildByName(osNode, "PartitionNumber");
                XmlNodeCM buildDateNode = XmlWithSchemaDocument.GetChildByName(osNode, "BuildDate");
                XmlNodeCM controllerBTNode = XmlWithSchemaDocument.GetChildByName(osNode, "ControllerBT");

                // Version and device model are required. Without them, nothing is written and
                // false is returned, which callers use to refuse or drop the entry.
                if (versionNode != null && deviceModelsNode != null &&
                        !string.IsNullOrEmpty(releaseTxtInfo.version) &&
                        !string.IsNullOrEmpty(releaseTxtInfo.deviceModel))
                {
                    // DateStamp records when the values were written, in the current culture's
                    // short date and time ("g"), and is set only once the required values are
                    // known.
                    XmlNodeCM dateStampNode = XmlWithSchemaDocument.GetChildByName(osNode, "DateStamp");
                    if (dateStampNode != null)
                    {
                        appl.Document.SetInnerText(dateStampNode, (DateTime.Now).ToString("g"), true, true);
                    }

                    appl.Document.SetInnerText(versionNode, releaseTxtInfo.version ?? "", true, true);
                    appl.Document.SetInnerText(deviceModelsNode, releaseTxtInfo.deviceModel ?? "", true, true);

                    // Optional fields present in the node are overwritten, with an empty string
                    // where the release info gives no value.
                    if (productNode != null)
                    {
                        appl.Document.SetInnerText(productNode, releaseTxtInfo.product ?? "", true, true);
                    }
                    if (minVersionOSNode != null)
                    {
                        if (!string.IsNullOrEmpty(releaseTxtInfo.minVersionOS))
                        {
                            // Version lists in release.txt use '_' as a separator, and the node
                            // stores them with ';'.
                            releaseTxtInfo.minVersionOS = releaseTxtInfo.minVersionOS.Replace('_', ';');
                        }
                        appl.Document.SetInnerText(minVersionOSNode, releaseTxtInfo.minVersionOS ?? "", true, true);
                    }
                    if (minVersionEOSNode != null)
                    {
                        // Converting in place also changes releaseTxtInfo, so later readers see
                        // the ';' form; converting it again changes nothing.
                        if (!string.IsNullOrEmpty(releaseTxtInfo.minVersionEOS))
                        {
                            releaseTxtInfo.minVersionEOS = releaseTxtInfo.minVersionEOS.Replace('_', ';');
                        }
                        appl.Document.SetInnerText(minVersionEOSNode, releaseTxtInfo.minVersionEOS ?? "", true, true);
                    }
                    if (minVersionCTLSNode != null)
                    {
                        if (!string.IsNullOrEmpty(releaseTxtInfo.minVersionCTLS))
                        {
                            releaseTxtInfo.minVersionCTLS = releaseTxtInfo.minVersionCTLS.Replace('_', ';');
                        }
                        appl.Document.SetInnerText(minVersionCTLSNode, releaseTxtInfo.minVersionCTLS ?? "", true, true);
                    }
                    if (loadOrderNode != null)
                    {
                        appl.Document.SetInnerText(loadOrderNode, releaseTxtInfo.loadOrder ?? "", true, true);
                    }
                    if (partitionNumberNode != null)
                    {
                        appl.Document.SetInnerText(partitionNumberNode, releaseTxtInfo.partitionNumber ?? "", true, true);
                    }
                    if (buildDateNode != null)
                    {
                        appl.Document.SetInnerText(buildDateNode, releaseTxtInfo.buildDate ?? "", true, true);
                    }
                    if (controllerBTNode != null)
                    {
                        appl.Document.SetInnerText(controllerBTNode, releaseTxtInfo.controllerBT ?? "", true, true);
                    }
                    // InstallName and FileName are written only for entries created or matched
                    // from a bundle; the single-archive path passes false.
                    if (setName)
                    {
                        if (installNameNode != null && fileNameNode != null)
                        {
                            // Uses the deviceModel the caller already prepared, so the name
                            // matches the one used to find this entry.
                            string osFileName = GetOsFileName(releaseTxtInfo);

                            appl.Document.SetInnerText(installNameNode, osFileName, true, true);

                            // The OS entry's FileName is set with NodeChanging/NodeChanged
                            // handling switched off, so this write is not treated as a fresh user
                            // upload that would unpack and process the archive again. The flag is
                            // set back to true right after; if SetInnerText throws, it stays false
                            // until the next successful call.
                            processNodeChangedEvents = false;
                            appl.Document.SetInnerText(fileNameNode, fileName, true, true);
                            processNodeChangedEvents = true;
                        }
                    }
                }
                else
                {
                    // Missing required values give false and leave the node unchanged.
                    result = false;
                }
            }
            catch (Exception exc)
            {
                // Fields written before the exception stay written, and the result is false.
                appl.WriteLog(exc);
                result = false;
            }

            return result;
        }

        // for Software and Firmware Version
        private bool SetSoftNodeValuesHelper(ReleaseTxtInfo releaseTxtInfo, XmlNodeCM installationNode)
        {
            // Unlike the OS helper there are no required fields: false comes only from an
            // exception, and children missing from the node are skipped.
            bool result = true;

            try
            {
                XmlNodeCM dateStampNode = XmlWithSchemaDocument.GetChildByName(installationNode, "DateStamp");
                XmlNodeCM deviceModelsNode = XmlWithSchemaDocument.GetChildByName(installationNode, "DeviceModels");
                XmlNodeCM productNode = XmlWithSchemaDocument.GetChildByName(installationNode, "Product");
                XmlNodeCM versionNode = XmlWithSchemaDocument.GetChildByName(installationNode, "Version");

                XmlNodeCM minVersionOSNode = XmlWithSchemaDocument.GetChildByName(installationNode, "MinVersionOS");
                XmlNodeCM minVersionEOSNode = XmlWithSchemaDocument.GetChildByName(installationNode, "MinVersionEOS");
                XmlNodeCM minVersionCTLSNode = XmlWithSchemaDocument.GetChildByName(installationNode, "MinVersionCTLS");
                XmlNodeCM subProductNode = XmlWithSchemaDocument.GetChildByName(installationNode, "SubProduct");
                XmlNodeCM minVersionSchemaNode = XmlWithSchemaDocument.GetChildByName(installationNode, "MinVersionSchema");

                XmlNodeCM installTypeNode = XmlWithSchemaDocument.GetChildByName(installationNode, "InstallType");
                XmlNodeCM signTypeNode = XmlWithSchemaDocument.GetChildByName(installationNode, "SignType");

                XmlNodeCM excludingComponentNode = XmlWithSchemaDocument.GetChildByName(installationNode, "ExcludingComponent");
                XmlNodeCM excludingComponentVersionNode = XmlWithSchemaDocument.GetChildByName(installationNode, "ExcludingComponentVersion");
                XmlNodeCM excludingComponentVersionNameNode = XmlWithSchemaDocument.GetChildByName(installationNode, "ExcludingComponentVersionName");
                XmlNodeCM excludingComponentFlagNode = XmlWithSchemaDocument.GetChildByName(installationNode, "ExcludingComponentFlag");

                if (dateStampNode != null)
                {
                    appl.Document.SetInnerText(dateStampNode, (DateTime.Now).ToString("g"), true, true);
                }

                if (productNode != null)
                {
                    appl.Document.SetInnerText(productNode, releaseTxtInfo.product ?? "", true, true);
                }
                if (versionNode != null)
                {
                    appl.Document.SetInnerText(versionNode, releaseTxtInfo.version ?? "", true, true);
                }
                if (deviceModelsNode != null)
                {
                    // The conversion happens here rather than in PrepareDeviceModel. Example:
                    // "A_B" gives "A;B;", and an empty string gives ";". The new value is also
                    // kept in releaseTxtInfo.
                    if (releaseTxtInfo.deviceModel != null)
                    {
                        // The trailing ';' matches the list format that PrepareDeviceModel
                        // produces for OS entries.
                        releaseTxtInfo.deviceModel = releaseTxtInfo.deviceModel.Replace('_', ';');
                        releaseTxtInfo.deviceModel += ";"; // шаблонный разделитель
                        appl.Document.SetInnerText(deviceModelsNode, releaseTxtInfo.deviceModel, true, true);
                    }
                    else
                    {
                        // A missing device model clears the node.
                        appl.Document.SetInnerText(deviceModelsNode, "", true, true);
                    }
                }
                if (minVersionOSNode != null)
                {
                    if (!string.IsNullOrEmpty(releaseTxtInfo.minVersionOS))
                    {
                        releaseTxtInfo.minVersionOS = releaseTxtInfo.minVersionOS.Replace('_', ';');
                    }
                    appl.Document.SetInnerText(minVersionOSNode, releaseTxtInfo.minVersionOS ?? "", true, true);
                }
                if (minVersionEOSNode != null)
                {
                    if (!string.IsNullOrEmpty(releaseTxtInfo.minVersionEOS))
                    {
                        releaseTxtInfo.minVersionEOS = releaseTxtInfo.minVersionEOS.Replace('_', ';');
                    }
                    appl.Document.SetInnerText(minVersionEOSNode, releaseTxtInfo.minVersionEOS ?? "", true, true);
                }
                if (minVersionCTLSNode != null)
                {
                    if (!string.IsNullOrEmpty(releaseTxtInfo.minVersionCTLS))
                    {
                        releaseTxtInfo.minVersionCTLS = releaseTxtInfo.minVersionCTLS.Replace('_', ';');
                    }
                    appl.Document.SetInnerText(minVersionCTLSNode, releaseTxtInfo.minVersionCTLS ?? "", true, true);
                }
                if (subProductNode != null)
                {
                    appl.Document.SetInnerText(subProductNode, releaseTxtInfo.subProduct ?? "", true, true);
                }
                if (minVersionSchemaNode != null)
                {
                    appl.Document.SetInnerText(minVersionSchemaNode, releaseTxtInfo.minVersionSchema ?? "", true, true);
                }

                if (installTypeNode != null)
                {
                    appl.Document.SetInnerText(installTypeNode, releaseTxtInfo.installType ?? "", true, true);
                }
                if (signTypeNode != null)
                {
                    appl.Document.SetInnerText(signTypeNode, releaseTxtInfo.signType ?? "", true, true);
                }

                // The excluding-component values are stored as read, with their '_' separators.
                if (excludingComponentNode != null)
                {
                    appl.Document.SetInnerText(excludingComponentNode, releaseTxtInfo.excludingComponent ?? "", true, true);
                }
                if (excludingComponentVersionNode != null)
                {
                    appl.Document.SetInnerText(excludingComponentVersionNode, releaseTxtInfo.excludingComponentVersion ?? "", true, true);
                }
                if (excludingComponentVersionNameNode != null)
                {
                    appl.Document.SetInnerText(excludingComponentVersionNameNode, releaseTxtInfo.excludingComponentVersionName ?? "", true, true);
                }
                if (excludingComponentFlagNode != null)
                {
                    string excludingComponentFlagValue;

                    // When the flag is absent, TryGetValue leaves the value null, and the node is
                    // cleared to an empty string.
                    releaseTxtInfo.additionalParameters.TryGetValue("ExcludingComponentFlag", out excludingComponentFlagValue);
                    appl.Document.SetInnerText(excludingComponentFlagNode, excludingComponentFlagValue ?? "", true, true);
                }
            }
            catch (Exception exc)
            {
                // Fields written before the exception stay written, and the result is false.
                appl.WriteLog(exc);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// make os file name in canonic style
        /// </summary>
        private string GetOsFileName(ReleaseTxtInfo info)
        {
            // Example: product "P", version "1.2", deviceModel "A;B;" and partition "3" give
            // "P_1.2_A;B;_3". The product may be empty, and the partition part is left out when it
            // is empty.
            string result = string.Format("{0}_{1}_{2}", info.product ?? "", info.version, info.deviceModel);
            // A null partition number is treated like an empty one and adds nothing.
            if (!string.IsNullOrEmpty(info.partitionNumber))
            {
                result += "_" + info.partitionNumber;
            }
            return result;
        }

        /// <summary>
        /// check that file name resolves to a location inside folder
        /// </summary>
        private static bool IsPathInsideFolder(string folderName, string fileName)
        {
            // An empty folder name stands for the current directory, so GetFullPath is never given
            // an empty string.
            string baseFolder = Path.GetFullPath(string.IsNullOrEmpty(folderName) ? "." : folderName);
            // GetFullPath also resolves ".." in fileName, so "C:\OSes\..\x.zip" becomes "C:\x.zip"
            // and fails the check against "C:\OSes\".
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFolder += Path.DirectorySeparatorChar;
            }
            // The base folder always ends with a separator, so a sibling such as "C:\OSesX\a.zip"
            // does not pass as inside "C:\OSes". The comparison ignores case because Windows paths
            // are case-insensitive.
            return Path.GetFullPath(fileName).StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// replace sep char ('_' => ';') and add ending equal mandatory ';'
        /// </summary>
        private void PrepareDeviceModel(ReleaseTxtInfo info)
        {
            // Example: "A_B" becomes "A;B;". Null or empty values stay as they are. A second call
            // on the same info would add another ';', so it is called once per parsed info.
            if (!string.IsNullOrEmpty(info.deviceModel))
            {
                info.deviceModel = info.deviceModel.Replace('_', ';');
                info.deviceModel += ";"; // шаблонный разделитель
            }
        }

        /// <summary>
        /// find first multiple OSes zip archive encoded entry
        /// </summary>
        /// <param name="fileName">fileName</param>
        /// <returns>bool</returns>
        private bool IsZipArchiveContainsMultilpleOSes(string fileName)
        {
            try
            {
                // A missing file or an empty name gives false without opening anything.
                if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
                {
                    // raw zip archive with multiple (general single) os archives embedded
                    using (ZipFile zf = new ZipFile(fileName))
                    {
                        // An archive counts as a multi-OS bundle only when its first entry is
                        // encrypted. Plain zips go through the single-OS path.
                        if (zf.Count > 0 && zf[0].IsCrypted)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // A file that can't be read as a zip is logged and treated as not being a bundle.
                appl.WriteLog(exception);
            }

            return false;
        }

        /// <summary>
        /// find first single soft zip archive encoded entry
        /// </summary>
        /// <param name="fileName">fileName</param>
        /// <param name="releaseTxtInfo">releaseTxtInfo</param>
        /// <returns>releaseTxtInfo</returns>
        private bool IsZipArchiveContainsComponents(string fileName, out ReleaseTxtInfo releaseTxtInfo)
        {
            // releaseTxtInfo may be non-null even when false is returned, once parsing has
            // started.
            releaseTxtInfo = null;

            try
            {
                if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
                {
                    releaseTxtInfo = new ReleaseTxtInfo();
                    // The release info is read from the uploaded archive itself.
                    if (releaseTxtInfo.ParseReleaseTxt(fileName))
                    {
                        // An archive counts as having components only if release.txt parses and
                        // names at least one component to exclude.
                        return (!string.IsNullOrEmpty(releaseTxtInfo.excludingComponent));
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors are logged and give false, so the upload is then left unprocessed by
                // NodeChanging.
                appl.WriteLog(exception);
            }

            return false;
        }

        #endregion

        #region private functions

        /// <summary>
        /// создание плагина на тулбар
        /// </summary>
        private void MakePlugInToolBar()
        {
            // The current setting is recorded so that window_SettingsEdited can detect later
            // changes.
            isToolBarBigIcon = Settings.UseBigIcons;

            // генерим кнопки, если нет
            if (toolBarsElements.Count == 0)
            {
                // The separator stays null until the first offered command, so one separator
                // precedes all buttons and none is added when nothing is offered.
                ToolStripSeparator separator = null;
                ToolStripButton toolButton;

                if (licenseLoadDialog)
                {
                    if (separator == null)
                    {
                        // Create a separator.
                        separator = new ToolStripSeparator();
                        toolBarsElements.Add(separator);
                    }

                    // Buttons get no image here; SetToolBarIcons sets them below by name.
                    toolButton = new ToolStripButton
                    {
                        Name = BUTTON_BELVELIX_LOAD_LICENSES,
                        Size = new Size(23, 22),
                        ImageScaling = ToolStripItemImageScaling.None,
                        ToolTipText = Messages.Get("ToolbarTipBelveLixLoadLicenses")
                    };
                    toolButton.Click += OnBelveLixLoadLicenses;

                    toolBarsElements.Add(toolButton);
                }

                if (keySearchDialog)
                {
                    if (separator == null)
                    {
                        // Create a separator.
                        separator = new ToolStripSeparator();
                        toolBarsElements.Add(separator);
                    }

                    toolButton = new ToolStripButton
                    {
                        Name = BUTTON_BELVELIX_KEY_SEARCH,
                        Size = new Size(23, 22),
                        ImageScaling = ToolStripItemImageScaling.None,
                        ToolTipText = Messages.Get("ToolbarTipBelveLixKeySearch")
                    };
                    toolButton.Click += OnBelveLixKeySearch;

                    toolBarsElements.Add(toolButton);
                }

                // The terminals report gets a button even though it has no context-menu item.
                if (terminalsReportDialog)
                {
                    if (separator == null)
                    {
                        // Create a separator.
                        separator = new ToolStripSeparator();
                        toolBarsElements.Add(separator);
                    }

                    toolButton = new ToolStripButton
                    {
                        Name = BUTTON_BELVELIX_TERMINALS_REPORT,
                        Size = new Size(23, 22),
                        ImageScaling = ToolStripItemImageScaling.None,
                        ToolTipText = Messages.Get("ToolbarTipBelveLixTerminalsReport")
                    };
                    toolButton.Click += OnBelveLixTerminalsReport;

                    toolBarsElements.Add(toolButton);
                }
                if (terminalsTemplateCopyDialog)
                {
                    if (separator == null)
                    {
                        // Create a separator.
                        separator = new ToolStripSeparator();
                        toolBarsElements.Add(separator);
                    }

                    toolButton = new ToolStripButton
                    {
                        Name = BUTTON_BELVELIX_TERMINALS_TEMPLATE_COPY,
                        Size = new Size(23, 22),
                        ImageScaling = ToolStripItemImageScaling.None,
                        ToolTipText = Messages.Get("ToolbarTipBelveLixTerminalsTemplateCopy")
                    };
                    toolButton.Click += OnBelveLixTerminalsTemplateCopy;

                    toolBarsElements.Add(toolButton);
                }

                if (signKeyPairGenerateDialog)
                {
                    if (separator == null)
                    {
                        // Create a separator.
                        separator = new ToolStripSeparator();
                        toolBarsElements.Add(separator);
                    }

                    toolButton = new ToolStripButton
                    {
                        Name = BUTTON_BELVELIX_SIGN_KEY_PAIR_GENERATE,
                        Size = new Size(23, 22),
                        ImageScaling = ToolStripItemImageScaling.None,
                        ToolTipText = Messages.Get("ToolbarTipBelveLixSignKeyPairGenerate_BRAVADOR")
                    };
                    toolButton.Click += OnBelveLixSignKeyPairGenerate;

                    toolBarsElements.Add(toolButton);
                }

                // The same single-selection condition as in the menu, checked when the toolbar is
                // built; selecting another node rebuilds it, so the button reflects the selection
                // count at that moment.
                if (dublicateNodeModifiedDialog && multiTreeView != null && multiTreeView.SelectedNodes.Count == 1)
                {
                    if (separator == null)
                    {
                        // Create a separator.
                        separator = new ToolStripSeparator();
                        toolBarsElements.Add(separator);
                    }

                    toolButton = new ToolStripButton
                    {
                        Name = BUTTON_BELVELIX_DUBLICATE_NODE_MODIFIED,
                        Size = new Size(23, 22),
                        ImageScaling = ToolStripItemImageScaling.None,
                        ToolTipText = Messages.Get("ToolbarTipBelveLixDublicateNodeModified_BRAVADOR")
                    };
                    toolButton.Click += OnBelveLixDublicateNodeModified;

                    toolBarsElements.Add(toolButton);
                }
            }

            // Icons are applied after the buttons exist, and the menu icons are refreshed with the
            // same size.
            SetToolBarIcons(isToolBarBigIcon);
            SetMenuIcons(isToolBarBigIcon);

            // The plugin buttons go right after the last separator on the toolbar. If no separator
            // is found, or only the first item is one, they are added at the end.
            int index = window.ToolBar.Items.Count - 1;
            for (; index >= 0; index--)
            {
                if (window.ToolBar.Items[index] is ToolStripSeparator)
                {
                    break;
                }
            }

            // Example: toolbar [A, |, B] gives index 1, and inserting from 1 yields [A, plugin
            // items, |, B], so the plugin items land just before the last separator. With index 0
            // or -1 they are appended at the end.
            if (index > 0)
            {
                // add plugin buttons
                foreach (ToolStripItem item in toolBarsElements)
                {
                    // index++ keeps the plugin items in their list order.
                    window.ToolBar.Items.Insert(index++, item);
                }
            }
            else
            {
                window.ToolBar.Items.AddRange(toolBarsElements.ToArray());
            }
        }

        /// <summary>
        /// изменение иконок тулбара
        /// </summary>
        private void SetToolBarIcons(bool bigIcon)
        {
            // 32x32 when big icons are chosen, 16x16 otherwise.
            Size iconsSize = bigIcon ? new Size(32, 32) : new Size(16, 16);

            foreach (ToolStripItem item in toolBarsElements)
            {
                // The separator fails the cast and is skipped.
                ToolStripButton tsi = item as ToolStripButton;
                if (tsi != null) switch (tsi.Name)
                {
                    case BUTTON_BELVELIX_LOAD_LICENSES:
                        tsi.Image = ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.описания ключей.ico", iconsSize);
                        break;
                    case BUTTON_BELVELIX_KEY_SEARCH:
                        tsi.Image = ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.описания ключей.ico", iconsSize);
                        break;
                    case BUTTON_BELVELIX_TERMINALS_REPORT:
                        tsi.Image = ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.шаблоны отчетов.ico", iconsSize);
                        break;
                    case BUTTON_BELVELIX_TERMINALS_TEMPLATE_COPY:
                        tsi.Image = ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.Terminal.ico", iconsSize);
                        break;
                    case BUTTON_BELVELIX_SIGN_KEY_PAIR_GENERATE:
                        tsi.Image = ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.locked.ico", iconsSize);
                        break;
                    case BUTTON_BELVELIX_DUBLICATE_NODE_MODIFIED:
                        tsi.Image = ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.копировать.ico", iconsSize);
                        break;
                }
            }
        }

        /// <summary>
        /// удаление тулбара при выгрузке плагина
        /// </summary>
        private void RemovePlugInToolBar()
        {

            // Removing only the items the toolbar still holds allows this to run more than once,
            // from selection changes and from Unload.
            if (window != null && window.ToolBar != null && toolBarsElements != null)
            {
                foreach (ToolStripItem toolStripItem in toolBarsElements)
                {
                    if (window.ToolBar.Items.Contains(toolStripItem))
                    {
                        window.ToolBar.Items.Remove(toolStripItem);
                    }
                }
                // Emptying the list makes the next MakePlugInToolBar create new buttons for the
                // new flags.
                toolBarsElements.Clear();
            }
        }

        /// <summary>
        /// создание меню плагина
        /// </summary>
        private void MakeBelveLixMenu()
        {
            // The submenu is rebuilt on every selection, because which commands are enabled
            // depends on the node.
            if (pluginMenuItemBelveLix != null)
            {
                pluginMenuItemBelveLix.DropDownItems.Clear();
            }

            // создание пунктов меню
            List<ToolStripItem> popupMenuItems = new List<ToolStripItem>();

            // create the New submenu items and add click event handlers
            ToolStripMenuItem newItem;
            // Items get no image here; SetMenuIcons adds them after the menu is built.
            if (licenseLoadDialog)
            {
                newItem = new ToolStripMenuItem
                {
                    Name = BelveLixMenuItemLoadLicenses,
                    Text = Messages.Get("MenuBelveLixLoadLicenses")
                };
                popupMenuItems.Add(newItem);
            }

            if (keySearchDialog)
            {
                newItem = new ToolStripMenuItem
                {
                    Name = BelveLixMenuItemKeySearch,
                    Text = Messages.Get("MenuBelveLixKeySearch")
                };
                popupMenuItems.Add(newItem);
            }
            if (terminalsReportDialog)
            {
                newItem = new ToolStripMenuItem
                {
                    Name = BelveLixMenuItemTerminalsReport,
                    Text = Messages.Get("MenuBelveLixTerminalsReport")
                };
                popupMenuItems.Add(newItem);
            }
            if (terminalsTemplateCopyDialog)
            {
                newItem = new ToolStripMenuItem
                {
                    Name = BelveLixMenuItemTerminalsTemplateCopy,
                    Text = Messages.Get("MenuBelveLixTerminalsTemplateCopy")
                };
                popupMenuItems.Add(newItem);
            }
            if (signKeyPairGenerateDialog)
            {
                newItem = new ToolStripMenuItem
                {
                    Name = BelveLixMenuItemSignKeyPairGenerate,
                    Text = Messages.Get("MenuBelveLixSignKeyPairGenerate_BRAVADOR")
                };
                popupMenuItems.Add(newItem);
            }

            // The duplicate command needs exactly one selected node, as in the context menu.
            if (dublicateNodeModifiedDialog && multiTreeView != null && multiTreeView.SelectedNodes.Count == 1)
            {
                newItem = new ToolStripMenuItem
                {
                    Name = BelveLixMenuItemDublicateNodeModified,
                    Text = Messages.Get("MenuBelveLixDublicateNodeModified_BRAVADOR")
                };
                popupMenuItems.Add(newItem);
            }

            foreach (ToolStripItem item in popupMenuItems)
            {
                if (item is ToolStripMenuItem)
                {
                    // Every item gets the same fixed size.
                    item.Size = new Size(220, 22);
                    // All items share item_Click, which tells them apart by Name.
                    item.Click += item_Click;
                }
            }

            if (pluginMenuItemBelveLix != null)
            {
                // Items appear in the order the flags are checked above.
                pluginMenuItemBelveLix.DropDownItems.AddRange(popupMenuItems.ToArray());
            }
        }

        /// <summary>
        /// изменение иконок погружного меню плагина
        /// </summary>
        private void SetMenuIcons(bool bigIcon)
        {
            // 32x32 when big icons are chosen, 16x16 otherwise, matching SetToolBarIcons.
            Size iconsSize = bigIcon ? new Size(32, 32) : new Size(16, 16);

            // This is called only after the menu item is created. It would fail once Unload has
            // set the field to null.
            foreach (ToolStripItem item in pluginMenuItemBelveLix.DropDownItems)
            {
                // Items that aren't menu items are skipped.
                ToolStripMenuItem tsi = item as ToolStripMenuItem;
                if (tsi != null) switch (tsi.Name)
                {
                    case BelveLixMenuItemLoadLicenses:
                        tsi.Image = ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.описания ключей.ico", iconsSize);
                        break;
                    case BelveLixMenuItemKeySearch:
                        tsi.Image = ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.описания ключей.ico", iconsSize);
                        break;
                    case BelveLixMenuItemTerminalsReport:
                        tsi.Image = ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.шаблоны отчетов.ico", iconsSize);
                        break;
                    case BelveLixMenuItemTerminalsTemplateCopy:
                        tsi.Image = ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.Terminal.ico", iconsSize);
                        break;
                    case BelveLixMenuItemSignKeyPairGenerate:
                        tsi.Image = ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.locked.ico", iconsSize);
                        break;
                    case BelveLixMenuItemDublicateNodeModified:
                        tsi.Image = ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.копировать.ico", iconsSize);
                        break;
                }
            }
        }
        #endregion
    }
}
