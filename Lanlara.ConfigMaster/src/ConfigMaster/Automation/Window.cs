/*
 * Builds the main form in code and hands its parts to plug-ins: the menu, the toolbar, the status
 * bar, a tree on the left, and on the right either a property grid or a tab control of data grids.
 * Selecting in the tree runs ShowNode, which fills the grid or opens or reselects a tab for the
 * node's dictionary, and then raises TreeNodeSelected. The viewType field decides which right-hand
 * control is visible and what ShowNode does, and it should change only through ViewType.
 * Application.Document and Settings are read each time they are needed. ShowStatus addresses the
 * last three status panels by their position from the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.LogRoute;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Lanlara.XmlDataGrid;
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
        /// <summary>
        /// Every event is raised after a null check, either by the Fire methods at the bottom or
        /// inline, so having no subscribers is harmless.
        /// </summary>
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
        /// <summary>
        /// A one-shot timer: its Tick stops it and hides the info line. PrintInfoMessage sets its
        /// interval and restarts it for each new message.
        /// </summary>
        private readonly Timer infoTimer;
        /// <summary>
        /// Compared by value in ShowNode and ViewType. Changing it only through ViewType keeps the
        /// grid and tabs visibility in step with it.
        /// </summary>
        private string viewType = "grid";

        internal Window(Application application)
        {
            this.application = application;

            form = new Form { Name = "MainWindow", Text = Messages.Get("FullProgramName"), Size = new Size(1000, 700) };
            MainMenu = new MenuStrip { Name = "mainMenu" };
            ToolBar = new ToolStrip { Name = "toolBar" };
            StatusBar = new NStatusBar { Name = "statusBar", ShowPanels = true };
            infoLine = new Label { Name = "infoLine", Dock = DockStyle.Top, Visible = false, AutoSize = false, Height = 20, TextAlign = ContentAlignment.MiddleLeft };
            infoTimer = new Timer();
            // Stopping first makes each timed message hide once, instead of the timer firing again
            // every interval.
            infoTimer.Tick += (sender, e) => { infoTimer.Stop(); infoLine.Visible = false; };

            // The menu: plug-ins put theirs before the last one, Help.
            ToolStripMenuItem file = new ToolStripMenuItem(Messages.Get("File")) { Name = "menuFile" };
            // The menu handlers call the Application when clicked, so they act on whatever
            // document is open at that moment.
            file.DropDownItems.Add(new ToolStripMenuItem(Messages.Get("OpenFromDatabase"), null, (s, e) => application.OpenFromDatabase()) { Name = "menuOpenDatabase" });
            file.DropDownItems.Add(new ToolStripMenuItem(Messages.Get("OpenFromFiles"), null, OnOpenFiles) { Name = "menuOpenFiles" });
            file.DropDownItems.Add(new ToolStripMenuItem(Messages.Get("Save"), null, (s, e) => application.Save()) { Name = "menuSave" });
            file.DropDownItems.Add(new ToolStripMenuItem(Messages.Get("Import"), null, OnImport) { Name = "menuImport" });
            file.DropDownItems.Add(new ToolStripMenuItem(Messages.Get("Settings"), null, OnEditSettings) { Name = "menuSettings" });
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add(new ToolStripMenuItem(Messages.Get("Exit"), null, (s, e) => form.Close()) { Name = "menuExit" });
            ToolStripMenuItem edit = new ToolStripMenuItem(Messages.Get("Edit")) { Name = "menuEdit" };
            // Undo goes to the current document. Its NodeUndo event then brings the views to the
            // undone node through OnNodeUndo.
            edit.DropDownItems.Add(new ToolStripMenuItem(Messages.Get("Undo"), null, (s, e) => application.Document.Undo()) { Name = "menuUndo" });
            edit.DropDownItems.Add(new ToolStripMenuItem(Messages.Get("Find"), null, OnFind) { Name = "menuFind" });
            ToolStripMenuItem view = new ToolStripMenuItem(Messages.Get("View")) { Name = "menuView" };
            // Setting ViewType to the view already shown does nothing, so repeated clicks raise no
            // event.
            view.DropDownItems.Add(new ToolStripMenuItem(Messages.Get("Grid"), null, (s, e) => ViewType = Lanlara.XmlGrid.XmlGrid.PropertyGridName) { Name = "menuGrid" });
            view.DropDownItems.Add(new ToolStripMenuItem(Messages.Get("DataGrid"), null, (s, e) => ViewType = Lanlara.XmlDataGrid.XmlDataGrid.DataGridName) { Name = "menuDataGrid" });
            // Kept as a field so that ShowStatus can enable the database commands only while a
            // database connection is open.
            databaseMenu = new ToolStripMenuItem(Messages.Get("Database")) { Name = "menuDatabase" };
            databaseMenu.DropDownItems.Add(new ToolStripMenuItem(Messages.Get("Backup"), null, OnBackup) { Name = "menuBackup" });
            databaseMenu.DropDownItems.Add(new ToolStripMenuItem(Messages.Get("Restore"), null, OnRestore) { Name = "menuRestore" });
            ToolStripMenuItem help = new ToolStripMenuItem(Messages.Get("Help")) { Name = "menuHelp" };
            help.DropDownItems.Add(new ToolStripMenuItem(Messages.Get("About"), null, (s, e) => MessagesGUI.MessageBox(form, Messages.Get("FullProgramName") + " " + GetType().Assembly.GetName().Version, Messages.Get("About"), MessageBoxButtons.OK, MessageBoxIcon.Information)) { Name = "menuAbout" });
            // Help is added last, which is what leaves plug-ins the position before it.
            MainMenu.Items.AddRange(new ToolStripItem[] { file, edit, view, databaseMenu, help });

            // The toolbar: plug-ins put their buttons before its last separator.
            ToolBar.Items.Add(new ToolStripButton(Messages.Get("OpenFromDatabase"), null, (s, e) => application.OpenFromDatabase()) { Name = "buttonOpenDatabase", DisplayStyle = ToolStripItemDisplayStyle.ImageAndText });
            ToolBar.Items.Add(new ToolStripButton(Messages.Get("OpenFromFiles"), null, OnOpenFiles) { Name = "buttonOpenFiles", DisplayStyle = ToolStripItemDisplayStyle.ImageAndText });
            ToolBar.Items.Add(new ToolStripButton(Messages.Get("Save"), null, (s, e) => application.Save()) { Name = "buttonSave", DisplayStyle = ToolStripItemDisplayStyle.ImageAndText });
            ToolBar.Items.Add(new ToolStripSeparator());
            ToolBar.Items.Add(new ToolStripButton(Messages.Get("Grid"), null, (s, e) => ViewType = Lanlara.XmlGrid.XmlGrid.PropertyGridName) { Name = "buttonGrid", DisplayStyle = ToolStripItemDisplayStyle.ImageAndText });
            ToolBar.Items.Add(new ToolStripButton(Messages.Get("DataGrid"), null, (s, e) => ViewType = Lanlara.XmlDataGrid.XmlDataGrid.DataGridName) { Name = "buttonDataGrid", DisplayStyle = ToolStripItemDisplayStyle.ImageAndText });
            // Runs after the built-in buttons exist so that each of them gets an image.
            // OnEditSettings calls it again after the icon size changes.
            SetIcons();

            // The status bar: the document, then the user, the storage and the view; plug-ins
            // put their panels before the last three.
            foreach (string panel in new[] { "panelDocument", "panelUser", "panelStorage", "panelView" })
                StatusBar.Panels.Add(new NStatusBarPanel { Name = panel, AutoSize = StatusBarPanelAutoSize.Contents });
            // The first panel, which shows the document, stretches to take the spare width. The
            // other three size to their text.
            StatusBar.Panels[0].AutoSize = StatusBarPanelAutoSize.Spring;

            // The tree on the left, the record's grid or the dictionaries' data grids on the right.
            tree = new Lanlara.XmlTree.XmlTree { Name = Lanlara.XmlTree.XmlTree.TreeName, Dock = DockStyle.Fill, NoLinesAndPlusSignStyle = Settings.NoLinesAndPlusSignStyle };
            // Starts empty; OnTreePopupMenuOpening fills it again on every opening.
            tree.ContextMenuStrip = new ContextMenuStrip();
            tree.ContextMenuStrip.Opening += OnTreePopupMenuOpening;
            tree.OnNodeSelected += OnTreeNodeSelected;
            // When a value is undone, the tree selection and the grids follow it.
            application.Document.NodeUndo += OnNodeUndo;
            grid = new Lanlara.XmlGrid.XmlGrid { Name = Lanlara.XmlGrid.XmlGrid.PropertyGridName, Dock = DockStyle.Fill };
            // Starts hidden because the grid is the view shown first. A false result from
            // FireTabSelecting cancels the change of tab.
            tabs = new NTabControl { Name = "tabs", Dock = DockStyle.Fill, Visible = false };
            tabs.Selecting += (s, e) => e.Cancel = !application.FireTabSelecting();
            // Panel1 is fixed, so resizing the window resizes only the right-hand view. The tree
            // keeps its 300-pixel width.
            SplitContainer split = new SplitContainer { Name = "split", Size = form.ClientSize, Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
            split.SplitterDistance = 300;
            split.Panel1.Controls.Add(tree);
            split.Panel2.Controls.Add(grid);
            // The grid and the tabs both fill Panel2. ViewType keeps exactly one of them visible.
            split.Panel2.Controls.Add(tabs);

            // The Fill container is added first and the docked bars after it. WinForms docks the
            // last-added control outermost, so the menu ends up above the toolbar, the toolbar
            // above the info line, and the split takes what is left.
            form.Controls.Add(split);
            form.Controls.Add(infoLine);
            form.Controls.Add(ToolBar);
            form.Controls.Add(MainMenu);
            form.Controls.Add(StatusBar);
            form.MainMenuStrip = MainMenu;
            // Updates the status panels once the window appears, in addition to the call made at
            // the end of construction.
            form.Shown += (s, e) => ShowStatus();
            // Closing the window closes the document for the plug-ins (the publish plug-in then
            // stops its loader and closes its loading window) and unloads them.
            form.FormClosed += (s, e) =>
            {
                // DocumentClosed is raised only when a schema is loaded, meaning a document is
                // open. Plug-ins are unloaded in every case.
                if (application.Document.Schema != null)
                    application.FireDocumentClosed();
                application.UnloadPlugins();
            };
            ShowStatus();
        }

        private readonly Lanlara.XmlTree.XmlTree tree;
        private readonly Lanlara.XmlGrid.XmlGrid grid;
        private readonly NTabControl tabs;
        private readonly ToolStripMenuItem databaseMenu;

        /// <summary>
        /// Blank placeholder images of the toolbar's own buttons, 16x16 or 32x32 as
        /// Settings.UseBigIcons says.
        /// </summary>
        private void SetIcons()
        {
            // The same size feeds the toolbar's scaling and the built-in buttons' bitmaps: 32 with
            // big icons, otherwise 16.
            int size = Settings.UseBigIcons ? 32 : 16;
            ToolBar.ImageScalingSize = new Size(size, size);
            foreach (ToolStripItem item in ToolBar.Items)
            {
                // Only buttons whose name begins with "button" get a fresh image. A plug-in button
                // keeps its own image unless its name also starts that way.
                if (item is ToolStripButton && item.Name.StartsWith("button"))
                    item.Image = new Bitmap(size, size);
            }
        }

        internal void ShowStatus()
        {
            Document doc = application.Document;
            // Shows the file path for a document opened from files. Otherwise it shows the stored
            // DSN while a database connection is open, and is empty when neither applies.
            StatusBar.Panels[0].Text = doc.XmlPath ?? (doc.DBConnection != null && doc.DBConnection.IsOpened ? Settings.RecentDSN : "");
            ConfigManagerSecurity security = application.ConfigManagerSecurityInstance;
            // The panels are counted from the end, so the user, storage and view panels keep their
            // places however many panels plug-ins insert before them.
            StatusBar.Panels[StatusBar.Panels.Count - 3].Text = security != null && security.CurrentUser != null ? security.CurrentUser.Login : "";
            StatusBar.Panels[StatusBar.Panels.Count - 2].Text = Settings.Storage.ToString();
            StatusBar.Panels[StatusBar.Panels.Count - 1].Text = viewType;
            // The backup and restore menu is available only in database mode with an open
            // connection.
            databaseMenu.Enabled = XmlWithSchemaDocument.isDataBase && doc.DBConnection != null && doc.DBConnection.IsOpened;
        }

        private void OnOpenFiles(object sender, EventArgs e)
        {
            using (OpenFileDialog schemaDialog = new OpenFileDialog { Title = Messages.Get("OpenSchema"), Filter = "XSD (*.xsd)|*.xsd" })
            using (OpenFileDialog xmlDialog = new OpenFileDialog { Title = Messages.Get("OpenFromFiles"), Filter = "XML (*.xml)|*.xml", CheckFileExists = false })
            {
                // The schema is asked for first, and the data file is asked for only after it is
                // chosen; cancelling either dialog opens nothing. CheckFileExists is off, so a new
                // XML file name is accepted.
                if (schemaDialog.ShowDialog(form) == DialogResult.OK && xmlDialog.ShowDialog(form) == DialogResult.OK)
                    application.OpenFromFiles(schemaDialog.FileName, xmlDialog.FileName);
            }
        }

        /// <summary>
        /// Imports an XML file or an archive into the dictionary of the selected node (the whole
        /// file when nothing is selected).
        /// </summary>
        private void OnImport(object sender, EventArgs e)
        {
            Document doc = application.Document;
            if (doc.Xml == null)
                return;
            using (OpenFileDialog dialog = new OpenFileDialog { Title = Messages.Get("Import"), Filter = Messages.Get("XmlFilter") + "|" + Messages.Get("ZIPFilter") })
            {
                if (dialog.ShowDialog(form) != DialogResult.OK)
                    return;
                // Climbs from the selected node to the nearest ancestor that is a dictionary. With
                // no selection, or no dictionary above it, null is passed and the whole file is
                // imported.
                XmlTreeNode selected = tree.SelectedNode as XmlTreeNode;
                XmlNodeCM dictionary = selected != null ? selected.XML : null;
                while (dictionary != null && !XmlWithSchemaDocument.IsDictionary(dictionary))
                    dictionary = dictionary.ParentNode;
                try
                {
                    string message;
                    // An error message appears only for an Error result that carries text.
                    // Exceptions are logged and shown. Either way the tree is refilled afterwards,
                    // which also closes the data-grid tabs.
                    if (doc.Import(dialog.FileName, dictionary, out message) == XmlWithSchemaDocument.ImportExportResult.Error && !string.IsNullOrEmpty(message))
                        MessagesGUI.DisplayError(form, message);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    MessagesGUI.DisplayError(form, ex.Message);
                }
                Refresh();
            }
        }

        /// <summary>
        /// Finds the text asked for in the values, from the selected node on, and selects what holds it.
        /// </summary>
        private void OnFind(object sender, EventArgs e)
        {
            Document doc = application.Document;
            if (doc.Xml == null)
                return;
            using (InputBox input = new InputBox(Messages.Get("Find"), Messages.Get("InputSearchString"), ""))
            {
                if (input.ShowDialog(form) != DialogResult.OK)
                    return;
                // The search starts at the selected node, or at the document element when nothing
                // is selected. Matching is case-insensitive and partial, inside node values.
                XmlTreeNode selected = tree.SelectedNode as XmlTreeNode;
                XmlWithSchemaDocument.SearchContext context = new XmlWithSchemaDocument.SearchContext
                {
                    findingText = input.textString,
                    findMode = XmlWithSchemaDocument.FindMode.FindInNodes | XmlWithSchemaDocument.FindMode.FindPart | XmlWithSchemaDocument.FindMode.FindNoCase
                };
                XmlNodeCM found = null;
                // When a subtree holds no match, GetNextSiblingOrParent moves on. The loop stops
                // at the first hit or when that returns null.
                for (XmlNodeCM node = selected != null ? selected.XML : doc.Xml.DocumentElement; node != null && found == null; node = context.GetNextSiblingOrParent(node))
                    found = doc.FindNodeByText(context, node);
                if (found == null)
                    MessagesGUI.MessageBox(form, Messages.Get("FindNotFound"), Messages.Get("Find"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    SelectNearest(found);
            }
        }

        /// <summary>
        /// The views follow an undone value: its record selected, the grids shown again.
        /// </summary>
        private void OnNodeUndo(XmlNodeCM node)
        {
            // Selecting comes first so that the grid is refilled for whichever tree node
            // SelectNearest managed to select. Then every open data-grid tab reloads its
            // dictionary.
            SelectNearest(node);
            XmlTreeNode selected = tree.SelectedNode as XmlTreeNode;
            if (selected != null)
                ShowNode(selected.XML, application.Document.GetSchemaElement(selected.XML));
            foreach (Page page in tabs.TabPages)
                page.Grid.RefreshCurrentDictionary();
        }

        /// <summary>
        /// Selects the node's own tree node, or else that of the nearest parent the tree shows.
        /// </summary>
        private void SelectNearest(XmlNodeCM node)
        {
            // Tries the node, then each parent in turn, and stops at the first whose own tree node
            // became selected. For example, a value the tree does not show leads to its record's
            // node being selected. If no ancestor matches, the selection is left as SelectNode
            // last set it.
            for (; node != null; node = node.ParentNode)
            {
                SelectNode(node);
                XmlTreeNode selected = tree.SelectedNode as XmlTreeNode;
                if (selected != null && selected.XML == node)
                    return;
            }
        }

        /// <summary>
        /// A full backup of every dictionary of the configuration, with the comment asked for.
        /// </summary>
        private void OnBackup(object sender, EventArgs e)
        {
            using (InputBox input = new InputBox(Messages.Get("Backup"), Messages.Get("Comment"), ""))
            {
                if (input.ShowDialog(form) != DialogResult.OK)
                    return;
                // The backup covers every dictionary the schema defines, by name. MakeFullBackup
                // must return 1, and any other result shows an error.
                UniqueList<string> dictionaries = new UniqueList<string>();
                foreach (XmlSchemaElement dictionary in XmlWithSchemaDocument.GetDictionaries(application.Document.Schema))
                    dictionaries.Add(dictionary.Name);
                if (application.Document.DBConnection.MakeFullBackup(input.textString, dictionaries) != 1)
                    MessagesGUI.DisplayError(form, Messages.Get("ErrorDuringMakingBackup"));
            }
        }

        /// <summary>
        /// Restores the backup chosen among the database's, then opens the configuration again.
        /// </summary>
        private void OnRestore(object sender, EventArgs e)
        {
            List<Pair<DateTime, string>> backups = application.Document.DBConnection.GetBackups();
            string param = Messages.Get("Restore");
            foreach (Pair<DateTime, string> backup in backups)
                param += "|" + backup.First.Ticks + "|" + backup.First + " " + backup.Second;
            CustomDialog dialog = new SingleSelectDialog();
            dialog.Params = param;
            dialog.Value = "";
            if (!dialog.DoModal())
                return;
            // Matches the chosen value against each backup's label, built exactly as above as date
            // plus space plus text. Only a result of 1 from RestoreFullBackup counts as success,
            // and then the configuration is reopened from the database.
            Pair<DateTime, string> chosen = backups.Find(b => b.First + " " + b.Second == dialog.Value);
            if (application.Document.DBConnection.RestoreFullBackup(chosen.First) != 1)
                MessagesGUI.DisplayError(form, Messages.Get("ErrorDuringMakingRestore"));
            else
                application.OpenFromDatabase();
        }

        /// <summary>
        /// Locks the record in the database, or shows who holds it locked.
        /// </summary>
        private void LockRecord(XmlNodeCM record)
        {
            Lanlara.DB.LockRecordInfo lockInfo;
            // The holder is shown only when locking fails and lock details came back. A failure
            // without details stays silent.
            if (!application.Document.LockRecordInDatabase(record, out lockInfo) && lockInfo != null)
                MessagesGUI.MessageBox(form, Messages.Get("RecordLocked") + ": " + lockInfo.userName + ", " + lockInfo.creationDate, Messages.Get("LockRecord"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// The settings dialog: where configurations are stored, the DSN, and the icon size.
        /// </summary>
        private void OnEditSettings(object sender, EventArgs e)
        {
            using (Form dialog = new Form { Text = Messages.Get("Settings"), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(360, 150), MinimizeBox = false, MaximizeBox = false })
            {
                ComboBox storage = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(120, 10), Width = 220 };
                storage.Items.AddRange(new object[] { Settings.StorageType.Database, Settings.StorageType.File });
                // Only Database and File are offered, and any other stored storage type is shown
                // as File. Pressing OK then saves File in its place.
                storage.SelectedItem = Settings.Storage == Settings.StorageType.Database ? Settings.StorageType.Database : Settings.StorageType.File;
                TextBox dsn = new TextBox { Text = Settings.RecentDSN, Location = new Point(120, 40), Width = 220 };
                CheckBox bigIcons = new CheckBox { Text = Messages.Get("UseBigIcons"), Checked = Settings.UseBigIcons, Location = new Point(10, 70), Width = 330 };
                Button ok = new Button { Text = Messages.Get("OK"), DialogResult = DialogResult.OK, Location = new Point(180, 110) };
                Button cancel = new Button { Text = Messages.Get("Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(265, 110) };
                dialog.Controls.AddRange(new Control[] { new Label { Text = Messages.Get("Storage"), Location = new Point(10, 13) }, storage, new Label { Text = "DSN", Location = new Point(10, 43) }, dsn, bigIcons, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                if (dialog.ShowDialog(form) != DialogResult.OK)
                    return;

                Settings.Storage = (Settings.StorageType)storage.SelectedItem;
                Settings.RecentDSN = dsn.Text;
                // Saved as bool.ToString, so "True" or "False", which IsTRUEstring reads without
                // regard to case.
                Settings.SetValue("UseBigIcons", bigIcons.Checked.ToString());
            }
            // Reached only after OK, since Cancel returns inside the using block. The icons and
            // status are redrawn before plug-ins hear of the change.
            SetIcons();
            ShowStatus();
            FireSettingsEdited();
        }

        private void OnTreeNodeSelected(XmlNodeCM node, XmlSchemaElement schemaNode, bool refresh)
        {
            ShowNode(node, schemaNode);
            // The view is updated before plug-ins are told, so their handlers see the node already
            // shown.
            FireTreeNodeSelected(tree.SelectedNode, node, schemaNode);
        }

        private void OnTreePopupMenuOpening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            XmlTreeNode selected = tree.SelectedNode as XmlTreeNode;
            XmlNodeCM node = selected != null ? selected.XML : null;
            // The tree rebuilds its own items on each opening, and the lock commands are appended
            // to them. They are offered only in database mode, for a node that is a dictionary
            // node.
            tree.FillInPopupMenu(tree.ContextMenuStrip);
            if (XmlWithSchemaDocument.isDataBase && node != null && XmlWithSchemaDocument.IsDictionaryNode(node))
            {
                tree.ContextMenuStrip.Items.Add(new ToolStripMenuItem(Messages.Get("LockRecord"), null, (s, a) => LockRecord(node)) { Name = "menuLockRecord" });
                tree.ContextMenuStrip.Items.Add(new ToolStripMenuItem(Messages.Get("UnlockRecord"), null, (s, a) => application.Document.UnlockRecordInDatabase(node, false)) { Name = "menuUnlockRecord" });
            }
            FireTreePopupMenuCreating(tree, tree.ContextMenuStrip, node, node != null ? application.Document.GetSchemaElement(node) : null);
            // A menu left with no items, even after plug-ins have added theirs, is not shown.
            e.Cancel = tree.ContextMenuStrip.Items.Count == 0;
        }

        /// <summary>
        /// Shows the node in the current view: in the grid its fields, in the data grid the records
        /// of its dictionary on a tab of their own (one a plug-in may refuse).
        /// </summary>
        private void ShowNode(XmlNodeCM node, XmlSchemaElement schemaNode)
        {
            Document doc = application.Document;
            if (node == null || doc.Xml == null)
                return;
            // In the grid view, the node's fields are shown and no tab is touched.
            if (viewType == Lanlara.XmlGrid.XmlGrid.PropertyGridName)
            {
                ((InplaceXmlEditor)grid).FillIn(doc, node, schemaNode);
                return;
            }

            XmlNodeCM dictionary = node;
            // Climbs to the dictionary that holds the node. A node outside any dictionary shows
            // nothing in the data-grid view.
            while (dictionary != null && !XmlWithSchemaDocument.IsDictionary(dictionary))
                dictionary = dictionary.ParentNode;
            if (dictionary == null)
                return;
            // Tabs are named after their dictionary, so one that is already open is reselected
            // rather than opened twice.
            foreach (TabPage shown in tabs.TabPages)
            {
                if (shown.Name == dictionary.Name)
                {
                    tabs.SelectedTab = shown;
                    return;
                }
            }
            // A false result from FireTabCreating leaves the view without a new tab.
            if (!application.FireTabCreating())
                return;

            // The row schema is taken as the first schema child of the dictionary's element.
            XmlSchemaElement rowSchema = XmlWithSchemaDocument.GetSchemaChildren(doc.GetSchemaElement(dictionary))[0] as XmlSchemaElement;
            ConfigManagerSecurity security = application.ConfigManagerSecurityInstance;
            Page page = new Page { Name = dictionary.Name };
            // The current user's login is passed, or null when no user is signed in.
            page.Initialize(dictionary.Name, doc, dictionary, rowSchema, security != null && security.CurrentUser != null ? security.CurrentUser.Login : null, 0);
            page.Grid.Name = Lanlara.XmlDataGrid.XmlDataGrid.DataGridName;
            page.Grid.CurrentCellChanged += OnDataGridCellChanged;
            tabs.TabPages.Add(page);
            tabs.SelectedTab = page;
            // Filled only after it has been added and selected.
            page.Fill();
        }

        private void OnDataGridCellChanged(object sender, EventArgs e)
        {
            Lanlara.XmlDataGrid.XmlDataGrid dataGrid = (Lanlara.XmlDataGrid.XmlDataGrid)sender;
            // Skips a current row index outside the view's rows, such as -1 when there is no
            // current row.
            if (dataGrid.CurrentRowIndex < 0 || dataGrid.CurrentRowIndex >= dataGrid.View.Count)
                return;
            // Indexing the view rather than the table maps the on-screen row to its data row in
            // the view's current order.
            XmlDataRow row = dataGrid.View[dataGrid.CurrentRowIndex].Row as XmlDataRow;
            if (row != null && row.XML != null)
                FireRowSelected(row, row.XML, dataGrid.Table.SchemaElement);
        }

        /// <summary>
        /// Empties the views, for a document opened anew.
        /// </summary>
        internal void ClearViews()
        {
            // Always removes the first page until none is left, hiding each one and calling
            // HidePage on it as it goes.
            while (tabs.TabPages.Count > 0)
            {
                Page page = (Page)tabs.TabPages[0];
                tabs.TabPages.Remove(page);
                page.Hide();
                page.HidePage();
            }
            grid.SelectedObject = null;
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
                // Assigning the current value returns at once: nothing is redrawn and no event is
                // raised.
                if (viewType != value)
                {
                    viewType = value;
                    // The grid is shown only for the property-grid name; any other value shows the
                    // tabs.
                    grid.Visible = value == Lanlara.XmlGrid.XmlGrid.PropertyGridName;
                    tabs.Visible = !grid.Visible;
                    XmlTreeNode selected = tree.SelectedNode as XmlTreeNode;
                    if (selected != null)
                        ShowNode(selected.XML, application.Document.GetSchemaElement(selected.XML));
                    ShowStatus();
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
            // Searches all nested controls, including those added by plug-ins, and returns the
            // first match.
            Control[] found = form.Controls.Find(name, true);
            return found.Length > 0 ? found[0] : null;
        }

        private Lanlara.XmlTree.XmlTree Tree
        {
            get { return tree; }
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
            // Parents are collected root first, so expansion runs top-down. Each expand builds the
            // child tree nodes that the next FindTreeNode needs. For a record under Root and then
            // Dict, Root is expanded, then Dict, and then the record is looked up.
            for (XmlNodeCM parent = node.ParentNode; parent != null; parent = parent.ParentNode)
                parents.Insert(0, parent);
            foreach (XmlNodeCM parent in parents)
            {
                XmlTreeNode treeNode = tree.FindTreeNode(parent);
                if (treeNode != null && !treeNode.IsExpanded)
                    treeNode.Expand();
            }

            // When the node has no tree node, the selection is left unchanged, which is how
            // SelectNearest tells that it must move on to a parent.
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
            // DocumentRefreshing comes before the views are cleared, and DocumentRefreshed after
            // the tree and status are refilled.
            if (DocumentRefreshing != null)
                DocumentRefreshing();

            Lanlara.XmlTree.XmlTree tree = Tree;
            ClearViews();
            if (tree != null && application.Document.Xml != null)
                tree.FillIn(application.Document);
            ShowStatus();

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
            // While the window is hidden, or before its handle exists, the text is only logged.
            if (HideWindow || !form.IsHandleCreated)
            {
                Log.Write(message.Text);
                return;
            }
            if (form.InvokeRequired)
            {
                // Calls from another thread are queued onto the UI thread, and this call returns
                // without waiting for them.
                form.BeginInvoke(new Action<InfoMessage>(PrintInfoMessage), message);
                return;
            }

            infoLine.Text = message.Text;
            infoLine.BackColor = message.Color;
            infoLine.Visible = true;
            if (!string.IsNullOrEmpty(message.ButtonName))
            {
                // Highlights the first toolbar item with that name, if there is one.
                ToolStripItem[] buttons = ToolBar.Items.Find(message.ButtonName, true);
                if (buttons.Length > 0)
                    buttons[0].Select();
            }
            // Any earlier timeout is cancelled. A positive duration hides the line after that many
            // seconds, for example 5 gives 5000 ms. A value of zero or less keeps the line until
            // the next message.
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
            // First is used as the 16x16 image and Second as the 32x32 one.
            button.Image = Settings.UseBigIcons ? icons16and32.Second : icons16and32.First;
            if (onClick != null)
                button.Click += onClick;

            // Looks for the last separator. Inserting at its index puts the button just before it.
            // With the built-in toolbar the separator is at index 3, so the first plug-in button
            // goes to 3, and the next one finds the separator at 4 and goes to 4, after the first.
            // With no separator, or one at index 0, the button is appended at the end.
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
            // Null items and items no longer on the toolbar are ignored.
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
