/*
 * Adds a template-editing command to the host editor's main menu, toolbar and tree context menu,
 * but only while the selected tree node's schema lists this assembly's name in its Lanlara:Plugin
 * attribute. The Application setter subscribes to the host window's events. Each selection of a
 * non-root tree node first takes down whatever the previous matching selection inserted, then
 * inserts the menu and toolbar items again and records the node and schema if the new schema
 * matches. The selection handlers also keep the multi-select tree, the last grid row and the
 * lowercase view type. Edit uses these to pick the first selected template element from either the
 * tree or the data grid, and EditTemplate writes the edited text into that element's TemplateBody
 * child. Unload saves settings that were loaded, removes the toolbar items and detaches the window
 * events.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Lanlara.ConfigMaster.Automation;
using System.Windows.Forms;
using System.Reflection;
using System.Xml;
using Lanlara.ResourceLibrary;
using System.Drawing;
using Lanlara.XmlTree;
using Lanlara.Xml;
using Lanlara.XmlDataGrid;
using System.Xml.Schema;

namespace Lanlara.TemplateUnipos
{
    /// <summary>
    /// Plug-in that shows a template menu, toolbar button and context-menu item only while the
    /// selected tree node's schema names this assembly in its Lanlara:Plugin attribute.
    /// </summary>
    public class PlugIn : IPlugin
    {
        /// <summary>
        /// Host application handed in through IPlugin.Application; its Document receives the edited
        /// template text and its GetMessage supplies the localized strings.
        /// </summary>
        private Lanlara.ConfigMaster.Automation.Application appl;
        /// <summary>
        /// Host window whose events drive the plug-in; set to null in Unload after its handlers are
        /// removed.
        /// </summary>
        private Window window;

        /// <summary>
        /// Top-level menu put into the host main menu while a matching node is selected; its
        /// drop-down items are built lazily the first time it opens.
        /// </summary>
        private ToolStripMenuItem PlugInMenuItemTemplate;
        /// <summary>
        /// Name of the drop-down edit item; item_Click and SetMenuIcons both dispatch on it.
        /// </summary>
        private const string TemplateEditMenuItem = "TemplateEditItem";
        /// <summary>
        /// Lowercase view-type names compared with viewType in Edit: "grid" edits from the tree
        /// selection, "datagrid" from the data grid's selected rows.
        /// </summary>
        private const string dataGridViewName = "datagrid";
        private const string xmlGridViewName = "grid";

        /// <summary>
        /// Toolbar items built once by MakePlugInToolBar and reinserted on every matching
        /// selection; RemovePlugInToolBar removes only these from the host toolbar.
        /// </summary>
        private readonly List<ToolStripItem> toolBarsElements = new List<ToolStripItem>(4);
        /// <summary>
        /// Icon size last applied, so window_SettingsEdited redraws icons only when the setting
        /// actually changes.
        /// </summary>
        private bool IsToolBarBigIcon;
        /// <summary>
        /// True while the menu, the toolbar items and the SettingsEdited subscription are in the
        /// host, so the next selection removes them exactly once before deciding whether to add
        /// them back.
        /// </summary>
        private bool isItemInserted;

        private const string BUTTON_TEMPLATE_EDIT = "buttonTemplateEdit";

        /// <summary>
        /// Tree node and schema of the last matching selection; Edit does nothing on the tree path
        /// unless both are set, and both are cleared when the selection moves away.
        /// </summary>
        private TreeNode treeNodeSelected;
        private XmlSchemaElement schema;
        /// <summary>
        /// Taken from the TreeView of the first non-root node selected and then kept; OnEdit also
        /// compares context-menu item tags against this object.
        /// </summary>
        private MultiSelectTreeview multiTreeView;

        /// <summary>
        /// Last grid row selected for a non-root node; the data-grid path of Edit reaches the grid
        /// through this row's table.
        /// </summary>
        private XmlDataRow xmlRow;
        /// <summary>
        /// Current view mode in lowercase, updated by window_ViewTypeChanged.
        /// </summary>
        private string viewType;

        #region IPlugin Members

        /// <summary>
        /// The setter is the plug-in's entry point and must run before any handler, since every
        /// handler reads appl or window.
        /// </summary>
        Lanlara.ConfigMaster.Automation.Application IPlugin.Application
        {
            set
            {
                appl = value;
                window = appl.Window;
                window.TreeNodeSelected += new TreeNodeSelectedHandler(window_TreeNodeSelected);              
                
                PlugInMenuItemTemplate = new ToolStripMenuItem();
                PlugInMenuItemTemplate.Name = "MenuItemTemplatePlugin";
                PlugInMenuItemTemplate.Size = new System.Drawing.Size(60, 20);
                // appl is assigned above first; otherwise GetMessage would return its "(NoName)"
                // fallback.
                PlugInMenuItemTemplate.Text = GetMessage("MenuItemTemplatePlugin");
                // The handler fills the drop-down on its first opening and then unsubscribes
                // itself.
                PlugInMenuItemTemplate.DropDownOpening += new System.EventHandler(PlugInMenuItemTemplate_DropDownOpening);
                PlugInMenuItemTemplate.Enabled = true;

                isItemInserted = false;
                // SettingsEdited is not subscribed here: window_TreeNodeSelected adds and removes
                // it together with the menu.
                window.TreePopupMenuCreating += new TreePopupMenuCreatingHandler(window_TreePopupMenuCreating);
                window.RowSelected += new RowSelectedHandler(window_RowSelected);
                window.ViewTypeChanged += new ViewTypeChangedHandler(window_ViewTypeChanged);
                // Lowercased so that the comparisons in Edit ignore the host's casing of the mode
                // name.
                viewType = window.ViewType.ToLower();
            }
        }

        #region IPlugin members

        public string Name
        {
            // This is the name the schema attributes must contain, compared with exact,
            // case-sensitive equality.
            get { return Assembly.GetExecutingAssembly().GetName().Name; }
        }

        public string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        void IPlugin.Unload()
        {
            // Settings are written back only where Load read them from: before any edit nothing was
            // loaded, and saving would replace the stored settings and condition groups with empty
            // ones.
            if (TemplatePluginSettings.LoadedPath != null)
            {
                // Saves to the same path and database that the load used.
                TemplatePluginSettings.Save(TemplatePluginSettings.LoadedPath, TemplatePluginSettings.LoadedDatabase);
            }
            
            RemovePlugInToolBar();
            schema = null;

            if (PlugInMenuItemTemplate != null)
            {
                window_TreeNodeSelected(null, null, null);

                PlugInMenuItemTemplate.Dispose();
                PlugInMenuItemTemplate = null;
            }
            if (window != null)
            {
                // Removing a newly built delegate works because delegates compare equal when their
                // target and method match.
                window.TreeNodeSelected -= new TreeNodeSelectedHandler(window_TreeNodeSelected);
                window.SettingsEdited -= new SettingsEditedHandler(window_SettingsEdited);
                window.TreePopupMenuCreating -= new TreePopupMenuCreatingHandler(window_TreePopupMenuCreating);
                window.RowSelected -= new RowSelectedHandler(window_RowSelected);
                window.ViewTypeChanged -= new ViewTypeChangedHandler(window_ViewTypeChanged);
            }
            window = null;
        }
        #endregion

        #endregion

        #region Eventhaandlers
        private void window_SettingsEdited()
        {
            // Only a real change of the host setting re-applies images to both the toolbar and the
            // menu.
            if (IsToolBarBigIcon != Settings.UseBigIcons)
            {
                IsToolBarBigIcon = Settings.UseBigIcons;
                SetToolBarIcons(IsToolBarBigIcon);
                SetMenuIcons(IsToolBarBigIcon);
            }
        }

        void PlugInMenuItemTemplate_DropDownOpening(object sender, EventArgs e)
        {
            // On the first opening the items are built, given icons, and the handler removed, so
            // later openings keep the existing items.
            if (PlugInMenuItemTemplate.DropDownItems.Count == 0)
            {
                MakeTemplateMenu();
                SetMenuIcons(Settings.UseBigIcons);
               PlugInMenuItemTemplate.DropDownOpening -= new System.EventHandler(PlugInMenuItemTemplate_DropDownOpening);
            }

        }

        void window_TreeNodeSelected(TreeNode treeNode, Xml.XmlNodeCM xmlNode, XmlSchemaElement selectedSchema)
        {
            // Null selections and root nodes (no parent) leave the current menu and toolbar state
            // untouched.
            if (xmlNode != null && ((XmlElementCM)xmlNode).ParentNode != null)
            {
                if (multiTreeView == null)
                {
                    // Captured only once, from the first qualifying node's TreeView; later
                    // selections reuse it.
                    multiTreeView = treeNode.TreeView as MultiSelectTreeview;
                }

                #region Check if there app is allowed to used
                // Every qualifying selection first tears down what the previous matching selection
                // added, so the items never appear twice and disappear when the new schema does
                // not name this plug-in.
                if (isItemInserted)
                {
                    isItemInserted = false;
                    window.MainMenu.Items.Remove(PlugInMenuItemTemplate);

                    RemovePlugInToolBar();
                    schema = null;

                    treeNodeSelected = null;

                    window.SettingsEdited -= new SettingsEditedHandler(window_SettingsEdited);
                }
                #endregion

                if (selectedSchema != null)
                {
                    #region Attributes Lanlara:Plugin
                    // The attribute is a comma-separated list of plug-in names, each compared
                    // exactly with the assembly name; in "A, B" the second entry is " B" with its
                    // leading space, so it does not match B.
                    string attr = Document.GetSchemaAttribute(selectedSchema, "Lanlara:Plugin", null);
                    if (attr != null)
                    {
                        string[] pluginNames = attr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string pluginName in pluginNames)
                        {
                            if (pluginName.Equals(Assembly.GetExecutingAssembly().GetName().Name))
                            {
                                #region Load Template settings
                                // Inserted just before the host's last main-menu item.
                                window.MainMenu.Items.Insert(window.MainMenu.Items.Count - 1, PlugInMenuItemTemplate);

                                MakePlugInToolBar();

                                isItemInserted = true;
                                schema = selectedSchema;
                        
                                treeNodeSelected = treeNode;

                                window.SettingsEdited += new SettingsEditedHandler(window_SettingsEdited);

                                // Stops at the first match so a repeated name does not insert the
                                // menu twice.
                                break;
                                #endregion
                            }
                        }
                    }
                    #endregion

                    #region Attributes Lanlara:PluginParameters
                    // Read whether or not the Plugin attribute matched. The format is
                    // comma-separated name/parameters pairs, the parameters being '|'-separated
                    // key/value pairs: with N the assembly name, "N,Template|Tpl" gives
                    // pluginNames ["N","Template|Tpl"], then parameters ["Template","Tpl"], so
                    // TemplateNode becomes "Tpl".
                    attr = Document.GetSchemaAttribute(selectedSchema, "Lanlara:PluginParameters", null);
                    if (attr != null)
                    {
                        string[] pluginNames = attr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        // Steps two at a time over name/parameters pairs; a trailing entry without
                        // a partner is skipped.
                        for (int i = 0; i < pluginNames.Length - 1; i += 2)
                        {
                            if (pluginNames[i].Equals(Assembly.GetExecutingAssembly().GetName().Name))
                            {
                                string[] pluginParameters = pluginNames[i + 1].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                                // Likewise walks key/value pairs; keys the switch does not list
                                // are ignored.
                                for (int j = 0; j < pluginParameters.Length - 1; j += 2)
                                {
                                    switch (pluginParameters[j])
                                    {
                                        #region TemplateNode
                                        case "Template":
                                            // Static setting shared by the whole plug-in; it keeps
                                            // its value until another schema sets it, and
                                            // IsTemplateNode uses it to recognise template
                                            // elements.
                                            TemplatePluginSettings.TemplateNode = pluginParameters[j + 1];
                                            break;
                                        #endregion

                                    }
                                }
                                // Only the first pair naming this plug-in is applied.
                                break;
                            }
                        }
                    }
                    #endregion

                }
            }
        }

        void item_Click(object sender, EventArgs e)
        {
            // Only menu items whose Name the switch lists run OnEdit; here that is the drop-down
            // edit item.
            if (sender is ToolStripMenuItem)
            {
                switch (((ToolStripMenuItem)sender).Name)
                {
                    case TemplateEditMenuItem: OnEdit(sender, e); break;
                }
            }
        }

        /// <summary>
        /// Добавляем пункт редактирования шаблона в контекстное меню дерева
        /// </summary>
        /// <param name="popupMenu"></param>
        /// <param name="selectedNode"></param>
        /// <param name="selectedSchema"></param>
        void window_TreePopupMenuCreating(object sender, ContextMenuStrip popupMenu, XmlNodeCM selectedNode, XmlSchemaElement selectedSchema)
        {
            #region Attributes Lanlara:Plugin
            // The context-menu item is added whenever the schema names this plug-in, independent
            // of whether the main menu is inserted.
            string attr = Document.GetSchemaAttribute(selectedSchema, "Lanlara:Plugin", null);
            if (attr != null)
            {
                string[] pluginNames = attr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string pluginName in pluginNames)
                {
                    if (pluginName.Equals(Assembly.GetExecutingAssembly().GetName().Name))
                    {
                        ToolStripMenuItem item = new ToolStripMenuItem(Messages.Get("MenuEditTemplatePlugin"), null, OnEdit);
                        // The Tag records the control that raised the popup; OnEdit forces tree
                        // editing when it is the multi-select tree.
                        item.Tag = sender;
                        popupMenu.Items.Add(item);

                        break;
                    }
                }
            }
            #endregion
        }

        void OnEdit(object sender, EventArgs e)
        {
            try
            {
                ToolStripMenuItem item = sender as ToolStripMenuItem;
                // Non-menu senders such as the toolbar button always force tree editing. Menu
                // items force it only when their Tag is the same object as multiTreeView. The
                // drop-down item gets no Tag in this code, so it follows the view type unless
                // multiTreeView is still null.
                Edit((item != null? item.Tag == multiTreeView: true));
            }
            catch (Exception ex)
            {
                // Editing errors are shown to the user and written to the host log, not passed on
                // to the host.
                MessagesGUI.DisplayError(ex);
                appl.WriteLog(ex);
            }
        }

        void window_RowSelected(DataRow row, Xml.XmlNodeCM xmlNode, XmlSchemaElement selectedSchema)
        {
            // Same root filter as tree selection; otherwise xmlRow keeps the previous row, and the
            // as-cast stores null for rows that are not XmlDataRow.
            if (xmlNode != null && ((XmlElementCM)xmlNode).ParentNode != null)
            {
                xmlRow = row as XmlDataRow;
            }
        }

        void window_ViewTypeChanged(string mode)
        {
            // Lowercased for the same comparisons as in the Application setter.
            viewType = mode.ToLower();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Создание панели инструментов для программ
        /// </summary>
        private void MakePlugInToolBar()
        {
            // Records the current icon size so that window_SettingsEdited can detect later
            // changes.
            IsToolBarBigIcon = Settings.UseBigIcons;
            // The items are created only on the first call; later calls reinsert the same
            // instances.
            if (toolBarsElements.Count == 0)
            {
                // A leading separator divides the plug-in's button from the host's buttons.
                toolBarsElements.Add(new ToolStripSeparator());

                //Шаблоны
                ToolStripButton buttonTemplateEdit = new ToolStripButton();
                buttonTemplateEdit.Name = BUTTON_TEMPLATE_EDIT;
                buttonTemplateEdit.Size = new System.Drawing.Size(23, 22);
                buttonTemplateEdit.ImageScaling = ToolStripItemImageScaling.None;
                buttonTemplateEdit.ToolTipText = GetMessage("ToolbarTipEditTemplatePlugin");
                buttonTemplateEdit.Click += new EventHandler(OnEdit);
                toolBarsElements.Add(buttonTemplateEdit);
            }

            #region Иконки
            SetToolBarIcons(IsToolBarBigIcon);
            // Before the drop-down first opens the menu has no items, so this affects the menu
            // only after MakeTemplateMenu has run.
            SetMenuIcons(IsToolBarBigIcon);
            #endregion Setting Icons


            //ищем последний сепаратор
            int separatorIndex = window.ToolBar.Items.Count - 1;
            // Finds the last separator in the host toolbar; separatorIndex ends at -1 when there
            // is none.
            for (; separatorIndex >= 0; separatorIndex--)
            {
                if (window.ToolBar.Items[separatorIndex] is ToolStripSeparator)
                    break;
            }

            // Items go in before the host's last separator, in order, because separatorIndex++
            // advances after each insert. For host items [A, |, B] with the separator at 1: our
            // separator goes to 1 and the button to 2, giving [A, S, Btn, |, B]. With no
            // separator, or one only at index 0, the items are appended at the end.
            if (separatorIndex > 0)
            {
                foreach (ToolStripItem item in toolBarsElements)
                {
                    window.ToolBar.Items.Insert(separatorIndex++, item);
                }
            }
            else
            {
                window.ToolBar.Items.AddRange(toolBarsElements.ToArray());
            }

        }

        /// <summary>
        /// Only buttons named BUTTON_TEMPLATE_EDIT get images; the separator fails the as-cast and
        /// is skipped.
        /// </summary>
        private void SetToolBarIcons(bool bigIcon)
        {
            foreach (ToolStripItem toolstrip in toolBarsElements)
            {
                ToolStripButton button = toolstrip as ToolStripButton;
                if (button != null)
                {
                    switch (button.Name)
                    {
                        case BUTTON_TEMPLATE_EDIT:
                            if (bigIcon)
                            {
                                button.Image = Lanlara.ResourceLibrary.ResourceLibrary.GetImage("Lanlara.ResourceLibrary.Images_32x32.paste_p5.bmp");
                                // Each bitmap is given its own transparency key colour.
                                button.ImageTransparentColor = Color.FromArgb(201, 201, 201);
                            }
                            else
                            {
                                button.Image = Lanlara.ResourceLibrary.ResourceLibrary.GetImage("Lanlara.ResourceLibrary.Images_16x16.page_white_paintbrush.bmp");
                                button.ImageTransparentColor = Color.White;
                            }
                            break;
                    }
                }
            }
        }

        private void RemovePlugInToolBar()
        {
            // The guards make the method usable from Unload and before anything was inserted; the
            // Contains check means items already removed are skipped.
            if (window != null && window.ToolBar != null && window.ToolBar.Items != null && toolBarsElements != null)
            {
                //удаляем кнопки только из своей панели (приложения
                foreach (ToolStripItem items in toolBarsElements)
                {
                    if (window.ToolBar.Items.Contains(items))
                        window.ToolBar.Items.Remove(items);
                }
            }
        }

        /// <summary>
        /// Инициализация выпадающего меню для приложения 
        /// </summary>
        private void MakeTemplateMenu()
        {
            ToolStripMenuItem itemTemplateEdit = new ToolStripMenuItem();
            itemTemplateEdit.Name = TemplateEditMenuItem;
            itemTemplateEdit.Text = GetMessage("MenuEditTemplatePlugin");

            ToolStripItem[] items = new ToolStripItem[] { itemTemplateEdit };

            foreach (ToolStripItem item in items)
            {
                // Placeholder transparency key; SetMenuIcons replaces it when it assigns the real
                // image.
                item.ImageTransparentColor = Color.Fuchsia;
                if (item is ToolStripMenuItem)
                {
                    item.Size = new System.Drawing.Size(220, 22);
                    // Clicks go through item_Click, which dispatches on the item's Name.
                    item.Click += new EventHandler(item_Click);
                }
            }

            if (PlugInMenuItemTemplate != null)
                PlugInMenuItemTemplate.DropDownItems.AddRange(items);                
        }

        private void SetMenuIcons(bool bigIcon)
        {
            foreach (ToolStripItem toolstrip in PlugInMenuItemTemplate.DropDownItems)
            {
                ToolStripMenuItem item = toolstrip as ToolStripMenuItem;
                if (item != null)
                {
                    switch (item.Name)
                    {
                        case TemplateEditMenuItem:
                            if (bigIcon)
                            {
                                item.Image = Lanlara.ResourceLibrary.ResourceLibrary.GetImage("Lanlara.ResourceLibrary.Images_32x32.paste_p5.bmp");
                                item.ImageTransparentColor = Color.FromArgb(212, 226, 193);
                            }
                            else
                            {
                                item.Image = Lanlara.ResourceLibrary.ResourceLibrary.GetImage("Lanlara.ResourceLibrary.Images_16x16.page_white_paintbrush.bmp");
                                item.ImageTransparentColor = Color.White;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Получение локализованных сообщений
        /// </summary>
        /// <param name="DictionaryMessage"></param>
        /// <returns></returns>
        private string GetMessage(string DictionaryMessage)
        {
            // Fallback text returned when there is no application yet or when the host lookup
            // throws.
            string message = "(NoName)";
            if (appl != null)
            {
                try
                {
                    message = appl.GetMessage(DictionaryMessage);
                }
                catch
                {
                }
            }
            return message;
        }

        private static bool IsTemplateNode(XmlNodeCM node)
        {
            // The comparison ignores case, so an element named "template" matches a TemplateNode
            // of "Template"; a null node gives false.
            XmlElementCM element = (XmlElementCM)node;
            return element != null && string.Compare(element.Name, TemplatePluginSettings.TemplateNode, true) == 0;
        }

        /// <summary>
        /// Edit template
        /// </summary>
        protected void Edit(bool forceXmlGrid)
        {
            // The tree path runs in grid view, or whenever the caller forces it regardless of the
            // view.
            if (viewType == xmlGridViewName || forceXmlGrid)
            {
                if (treeNodeSelected != null && schema != null && multiTreeView != null)
                {
                    List<XmlTreeNode> xmlTreeNodes = null;
                    // With no selected nodes xmlTreeNodes stays null and Edit returns silently;
                    // with selections but no template elements among them, a warning is shown.
                    if (multiTreeView.SelectedNodes.Count > 0)
                    {
                        xmlTreeNodes = new List<XmlTreeNode>(multiTreeView.SelectedNodes.Count);
                        foreach (TreeNode treeNode in multiTreeView.SelectedNodes)
                        {
                            XmlTreeNode currentNode = treeNode as XmlTreeNode;
                            if (currentNode != null && IsTemplateNode(currentNode.XML))
                                xmlTreeNodes.Add(currentNode);
                        }
                    }
                    if (xmlTreeNodes != null)
                    {
                        if (xmlTreeNodes.Count == 0)
                        {
                            MessagesGUI.MessageBox(GetMessage("PleaseSelectTemplatePlugin"), GetMessage("Attention"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            return;
                        }
                        // Only the first qualifying node is edited, even when several are
                        // selected.
                        EditTemplate(xmlTreeNodes[0].XML);
                    }
                }
            }
            else if (viewType == dataGridViewName)
            {
                // The grid is found through the table of the last row selected in data-grid view.
                Lanlara.XmlDataGrid.XmlDataGrid xmldataGrid = ((XmlDataTable)xmlRow.Table).Grid;
                if (xmldataGrid != null && xmldataGrid.SelectedRows.Count > 0)
                {
                    List<XmlDataRow> rows = new List<XmlDataRow>(xmldataGrid.SelectedRows.Count);
                    // SelectedRows yields indexes into the grid's DataView, which are mapped back
                    // to their rows.
                    foreach (int curIndex in xmldataGrid.SelectedRows)
                    {
                        XmlDataRow currentRow = ((DataView)xmldataGrid.View)[curIndex].Row as XmlDataRow;
                        if (currentRow != null && IsTemplateNode(currentRow.XML))
                            rows.Add(currentRow);
                    }
                    if (rows.Count == 0)
                    {
                        MessagesGUI.MessageBox(GetMessage("PleaseSelectTemplatePlugin"), GetMessage("Attention"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    // As on the tree path, only the first matching row is edited.
                    EditTemplate(rows[0].XML);
                }
            }
        }

        /// <summary>
        /// Opens the template in the editor as a schema editor is opened (DoModal loads the
        /// settings and conditions), and writes the edited text back to its TemplateBody when the
        /// editor is closed with OK.
        /// </summary>
        private void EditTemplate(XmlNodeCM node)
        {
            FormTemplateCheck formTemplate = new FormTemplateCheck(node) { Document = appl.Document, Node = node };
            if (formTemplate.DoModal())
            {
                // Written only when DoModal returns true; a cancelled edit leaves the document
                // unchanged.
                appl.Document.SetInnerText(XmlWithSchemaDocument.GetChildByName(node, "TemplateBody"), formTemplate.Value);
            }
        }
        #endregion
    }
}
