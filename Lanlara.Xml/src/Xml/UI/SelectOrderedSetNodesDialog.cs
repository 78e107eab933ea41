/*
 * Modal dialog that lists the records of one dictionary in a SelectOrderedSetControl and exposes
 * what the user selected. It shows one page of up to numberOfRecordsForCache records at a time.
 * The constructor sizes the NodePageNavigator from the record count. Page changes and the identity
 * filter both call LoadNodes, which fetches either the current page or the filtered ids
 * asynchronously and rebuilds the item list. filterNodePage holds the active filter and, while it
 * is set, takes priority over the page number.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Nevron.UI.WinForm.Controls;

using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara.ResourceLibrary;

namespace Lanlara.Xml.UI
{
    public class SelectOrderedSetNodesDialog : LocalizableDialog
    {
        private readonly int numberOfRecordsForCache;
        private List<ConfigDBRecordBase> cachedTerminalRecords;
        /// <summary>
        /// Ids matching the current filter, or null when no filter is active.
        /// </summary>
        private List<CAnchor> filterNodePage = null;

        private readonly ProgressIndication progress;
        private readonly DatabaseWrapper dbConnection;
        private readonly string dictionarySchemaName, dictionaryCaption;

        private IContainer components;
        protected NDecorator decorator;
        protected SelectOrderedSetControl selectNodesControl;
        protected NodePageNavigator nodePageNavigator;
        protected NButton cancelButton;
        protected NButton okButton;

        #region Конструкторы
        protected SelectOrderedSetNodesDialog()
        {
            InitializeComponent();
            this.Localize();
        }

        public SelectOrderedSetNodesDialog(DatabaseWrapper dbConnection, string dictionarySchemaName, string dictionaryCaption, 
            ProgressIndication progress, int numberOfRecordsForCache = 1000)
        {
            InitializeComponent();
            this.Localize();

            Icon = ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.импорт.ico", new Size(16, 16));
            this.dbConnection = dbConnection;
            this.dictionarySchemaName = dictionarySchemaName;
            this.progress = progress;
            this.numberOfRecordsForCache = numberOfRecordsForCache;
            this.dictionaryCaption = dictionaryCaption;

            this.Text = String.Format(Messages.Get("SelectOrderedSetNodedDialogCaption"), dictionaryCaption);

            int numberOfRecords = dbConnection.GetNumberOfRecords(dictionarySchemaName);
            // Last page index, ceil(count / cache) - 1: 2500 records with 1000 per page give 2,
            // and 0 records give -1.
            int pageNumber = (numberOfRecords / numberOfRecordsForCache) + (numberOfRecords % numberOfRecordsForCache > 0 ? 1 : 0) - 1;
            // For MS Access paging is off: there is a single page 0 and a cache size of 0, which
            // also turns off the truncation of filter results.
            if (dbConnection.IsMSAccess)
            {
                pageNumber = 0;
                this.numberOfRecordsForCache = 0;
            }
            nodePageNavigator.MaxPage = pageNumber;

            if (nodePageNavigator.MaxPage == 0)
            {
                nodePageNavigator.Enabled = false;
            }
        }

        #endregion

        #region Методы
        public void LoadNodes()
        {
            if (progress != null)
            {
                progress.Progress_Resume();
                progress.Progress_TaskStarted(String.Format(Messages.Get("LoadingDictionary"), dictionaryCaption), 0, false);
                progress.Progress_Step();
            }

            // The navigator is disabled during the fetch and then restored to its previous state,
            // so a navigator disabled for a single page stays disabled.
            bool wasEnabled = nodePageNavigator.Enabled;
            try
            {
                nodePageNavigator.Enabled = false;

                using (var waiter = new EventWaitHandle(false, EventResetMode.ManualReset))
                using (var terminalRecords = new ListMarshalAsRef<ConfigDBRecordBase>())
                {
                    if (filterNodePage == null)
                    {
                        dbConnection.GetDictionaryRecordsInfoAsync(dictionarySchemaName, nodePageNavigator.CurrentPage,
                            numberOfRecordsForCache, DictionarySortType.Date, terminalRecords, waiter);
                    }
                    else
                    {
                        dbConnection.GetDictionaryRecordsInfoAsync(dictionarySchemaName, filterNodePage, terminalRecords, waiter);
                    }

                    // Blocks the UI thread until the async fetch signals, stepping the progress
                    // indicator every 100 ms in the meantime.
                    while (!waiter.WaitOne(100))
                    {
                        if (progress != null)
                            progress.Progress_Step();
                    }
                    // Copied out before the using block disposes terminalRecords.
                    cachedTerminalRecords = new List<ConfigDBRecordBase>(terminalRecords.list);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                // On failure the dialog shows an empty list instead of the previous page.
                cachedTerminalRecords = new List<ConfigDBRecordBase>();
            }
            finally
            {
                nodePageNavigator.Enabled = wasEnabled;
                if (progress != null)
                    progress.Progress_Pause(true);
            }

            var items = new List<SelectOrderedSetControl.SelectableItem>(cachedTerminalRecords.Count);
            var selectedItems = new List<SelectOrderedSetControl.SelectableItem>();
            int i = 0;
            foreach (var item in cachedTerminalRecords)
            {
                // Index follows the order the database returned; Text is the record identity.
                var selItem = new SelectOrderedSetControl.SelectableItem {Item = item, Text = item.identity, Index = i++};
                items.Add(selItem);
            }
            // Replacing AllItems drops whatever the previous page showed.
            selectNodesControl.AllItems = items;
            if (selectedItems.Count > 0)
                selectNodesControl.SelectedItems = selectedItems;
        }

        #endregion

        #region События
        private void nodePageNavigator_OnPageValueChanged(int currPage)
        {
            LoadNodes();
        }

        private void nodePageNavigator_OnApplyFilterButtonClicked(string filterValue)
        {
            // Does nothing only when no filter is active and the new value is empty, since there
            // is nothing to clear. An empty value with an active filter clears it and returns to
            // paging.
            if ((filterNodePage == null && String.IsNullOrEmpty(filterValue)) == false)
            {
                if (String.IsNullOrEmpty(filterValue))
                {
                    filterNodePage = null;
                }
                else
                {
                    filterNodePage = dbConnection.GetRecordsIdByIdentity(dictionarySchemaName, filterValue, false, DictionarySortType.Date);
                    // Keeps at most one cache page of matches: with a cache of 1000 and 1500 ids,
                    // RemoveRange(1000, 500) keeps the first 1000. A cache size of 0 keeps them
                    // all.
                    if (filterNodePage != null && numberOfRecordsForCache > 0 && filterNodePage.Count > numberOfRecordsForCache)
                        filterNodePage.RemoveRange(numberOfRecordsForCache, filterNodePage.Count - numberOfRecordsForCache);
                }
                LoadNodes();
            }
        }
        #endregion

        #region Свойства
        public List<SelectOrderedSetControl.SelectableItem> SelectedItems
        {
            get
            {
                // Read from the control on each access, so it reflects the current selection.
                return selectNodesControl.SelectedItems;
            }
        } 
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SelectOrderedSetNodesDialog));
            this.decorator = new NDecorator();
            this.cancelButton = new NButton();
            this.okButton = new NButton();
            this.selectNodesControl = new SelectOrderedSetControl();
            this.nodePageNavigator = new NodePageNavigator();
            ((ISupportInitialize)(this.decorator)).BeginInit();
            this.decorator.SuspendLayout();
            this.SuspendLayout();
            // 
            // decorator
            // 
            this.decorator.Controls.Add(this.cancelButton);
            this.decorator.Controls.Add(this.okButton);
            this.decorator.Controls.Add(this.selectNodesControl);
            this.decorator.Controls.Add(this.nodePageNavigator);
            this.decorator.Dock = DockStyle.Fill;
            this.decorator.Location = new Point(0, 0);
            this.decorator.Name = "decorator";
            this.decorator.Size = new Size(719, 523);
            this.decorator.TabIndex = 0;
            this.decorator.Text = "nDecorator1";
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(640, 488);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = "%DialogCancel%";
            this.cancelButton.UseVisualStyleBackColor = false;
            // 
            // okButton
            // 
            this.okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new Point(559, 488);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(75, 23);
            this.okButton.TabIndex = 2;
            this.okButton.Text = "%DialogOk%";
            this.okButton.UseVisualStyleBackColor = false;
            // 
            // selectNodesControl
            // 
            this.selectNodesControl.AllItems = (List<SelectOrderedSetControl.SelectableItem>)resources.GetObject("selectNodesControl.AllItems");
            this.selectNodesControl.AllItemsText = "";
            this.selectNodesControl.AllowAddAllAll = true;
            this.selectNodesControl.AllowReorder = false;
            this.selectNodesControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.selectNodesControl.BackColor = Color.Transparent;
            this.selectNodesControl.Location = new Point(4, 4);
            this.selectNodesControl.Name = "selectNodesControl";
            this.selectNodesControl.SelectedItems = (List<SelectOrderedSetControl.SelectableItem>)resources.GetObject("selectNodesControl.SelectedItems");
            this.selectNodesControl.SelectedItemsText = "";
            this.selectNodesControl.Size = new Size(711, 449);
            this.selectNodesControl.TabIndex = 0;
            // 
            // nodePageNavigator
            // 
            this.nodePageNavigator.AllowFind = true;
            this.nodePageNavigator.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.nodePageNavigator.CurrentPage = 0;
            this.nodePageNavigator.FilterBy = 0;
            this.nodePageNavigator.FilterValue = "";
            this.nodePageNavigator.History = (UniqueList<string>)resources.GetObject("nodePageNavigator.History");
            this.nodePageNavigator.IsUseHistory = false;
            this.nodePageNavigator.Location = new Point(12, 459);
            this.nodePageNavigator.MaxPage = 0;
            this.nodePageNavigator.Name = "nodePageNavigator";
            this.nodePageNavigator.PromptAddition = "";
            this.nodePageNavigator.Size = new Size(291, 52);
            this.nodePageNavigator.TabIndex = 1;
            this.nodePageNavigator.OnPageValueChanged += new NodePageNavigator.PageValueChangedHandler(this.nodePageNavigator_OnPageValueChanged);
            this.nodePageNavigator.OnApplyFilterButtonClicked += new NodePageNavigator.ApplyFilterButtonClickedHandler(this.nodePageNavigator_OnApplyFilterButtonClicked);
            // 
            // SelectOrderedSetNodesDialog
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(719, 523);
            this.Controls.Add(this.decorator);
            this.MinimumSize = new Size(700, 500);
            this.Name = "SelectOrderedSetNodesDialog";
            this.ShowCaptionImage = true;
            this.ShowIcon = true;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "%SelectOrderedSetNodedDialogCaption%";
            ((ISupportInitialize)(this.decorator)).EndInit();
            this.decorator.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
