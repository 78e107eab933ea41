/*
 * Lets the user manage .tlv license files kept in the database under a group taken from the Params
 * string. When storage is not the database, or the schema carries the StoreFilesOnDisk flag, it
 * only lets the user pick a folder, which is returned through Value. The host sets Params, Node
 * and DocProxy before calling DoModal; Params yields setGroupName, which every database query and
 * every saved name uses. FillFileList reads the group's files into licensesInfo, keyed by license
 * name, and shows them in the grid, and adding and deleting keep licensesInfo, the database and
 * the grid in step. A license name is matched case-insensitively against terminal serial numbers
 * from the TerminalPreset dictionary, and the matching terminal's log record gets its licensed
 * field set to Yes or No.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Schema;
using Nevron.UI;
using Nevron.UI.WinForm;
using Nevron.UI.WinForm.Controls;
using Lanlara.LogRoute;
using Lanlara.ConfigMaster.Automation;
using System.Collections.Generic;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Lanlara.DB;
using Lanlara.PublishLibrary;

namespace Lanlara.BelveLix
{
    public class LicenseFilesDialog : LocalizableDialog, CustomDialog
    {
        /// <summary>
        /// Shared by every instance of the dialog. FillProducts replaces it on each DoModal, and
        /// addFileButton_Click files every uploaded license under its first entry.
        /// </summary>
        public static string[]	Products = new string[0];
        /// <summary>
        /// Progress text is refreshed once per this many items, at counts 0, 500, 1000 and so on.
        /// </summary>
        private const int stepEveryTerminals = 500;
        /// <summary>
        /// These are the choices offered after a folder is picked in addFileButton_Click. The
        /// values also serve as task dialog button ids, and files are processed only when the id
        /// returned by the task dialog is positive.
        /// </summary>
        private enum LoadLicensesType
        {
            LoadAll = 100,
            LoadOnlyAbsent = 101,
            LoadAbsentAndNewest = 102,
            AskEvery = 103
        };
        /// <summary>
        /// Name of the document dictionary whose children are the terminal nodes.
        /// </summary>
        const string terminalsNodePath = "TerminalPreset";
        /// <summary>
        /// Terminal nodes keyed by lower-cased serial number; when two terminals share a serial,
        /// the first in document order is kept.
        /// </summary>
        Dictionary<string, XmlNodeCM> terminals = new Dictionary<string, XmlNodeCM>();
        /// <summary>
        /// Database entries grouped by license name, which is the .tlv file name without extension,
        /// compared case-sensitively. A key stays in the map after a delete or a replace empties
        /// its list.
        /// </summary>
        Dictionary<string, List<ConfigFileInfo>> licensesInfo = new Dictionary<string, List<ConfigFileInfo>>();

        private System.ComponentModel.IContainer components;
        private NDecorator nDecorator1;
        private NButton deleteFileButton;
        private NButton addFileButton;
        private NButton okButton;
        private NEntryBox filterByTerminalEntryBox;
        private NButton applyFilterButton;
        private NGroupBox nGroupBox1;
        private NGroupBox nGroupBox2;
        private NButton linkLicensesButton;
        private NDataGridView licensesDataGridView;
        private System.Data.DataSet licensesDataSet;
        private System.Data.DataTable licensesDataTable;
        private System.Data.DataColumn fileNameDataColumn;
        private System.Data.DataColumn fullLicenseNameDataColumn;
        private System.Data.DataColumn fileSizeDataColumn;
        private System.Data.DataColumn creationDateDataColumn;
        private System.Data.DataColumn loginDataColumn;
        private System.Data.DataColumn linkedDataColumn;
        private System.Data.DataColumn nameFromDBDataColumn;
        private DataGridViewTextBoxColumn fileNameColumnDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn fullLicenseNameColumnDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn fileSizeColumnDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn creationDateColumnDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn loginColumnDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn linkedColumnDataGridViewTextBoxColumn;
        private NButton unloadLicenseButton;
        /// <summary>
        /// Cached TerminalPreset dictionary node; while it is null, each terminal lookup tries to
        /// find it again.
        /// </summary>
        private XmlNodeCM terminalsNode;

        public DocumentProxy DocProxy { get; set; }

        /// <summary>
        /// The Resize handler is called by hand once, because it only runs when the grid's size
        /// changes and the columns need their shares from the start.
        /// </summary>
        public LicenseFilesDialog()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            Localize();
            ControlHelper.SetDoubleBuffered(licensesDataGridView, true);
            licensesDataGridView_Resize(null, null);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Builds the controls. The grid's six columns bind by DataPropertyName to the table
        /// columns of the same name. The table's primary key, nameFromDBColumn, holds the full
        /// database file name; it has no grid column and is what Rows.Find and the database calls
        /// use.
        /// </summary>
        private void InitializeComponent()
        {
            this.nDecorator1 = new NDecorator();
            this.licensesDataGridView = new NDataGridView();
            this.fileNameColumnDataGridViewTextBoxColumn = new DataGridViewTextBoxColumn();
            this.fullLicenseNameColumnDataGridViewTextBoxColumn = new DataGridViewTextBoxColumn();
            this.fileSizeColumnDataGridViewTextBoxColumn = new DataGridViewTextBoxColumn();
            this.creationDateColumnDataGridViewTextBoxColumn = new DataGridViewTextBoxColumn();
            this.loginColumnDataGridViewTextBoxColumn = new DataGridViewTextBoxColumn();
            this.linkedColumnDataGridViewTextBoxColumn = new DataGridViewTextBoxColumn();
            this.licensesDataSet = new System.Data.DataSet();
            this.licensesDataTable = new System.Data.DataTable();
            this.nameFromDBDataColumn = new System.Data.DataColumn();
            this.fileNameDataColumn = new System.Data.DataColumn();
            this.fullLicenseNameDataColumn = new System.Data.DataColumn();
            this.fileSizeDataColumn = new System.Data.DataColumn();
            this.creationDateDataColumn = new System.Data.DataColumn();
            this.loginDataColumn = new System.Data.DataColumn();
            this.linkedDataColumn = new System.Data.DataColumn();
            this.nGroupBox2 = new NGroupBox();
            this.unloadLicenseButton = new NButton();
            this.linkLicensesButton = new NButton();
            this.addFileButton = new NButton();
            this.deleteFileButton = new NButton();
            this.nGroupBox1 = new NGroupBox();
            this.applyFilterButton = new NButton();
            this.filterByTerminalEntryBox = new NEntryBox();
            this.okButton = new NButton();
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
            this.nDecorator1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.licensesDataGridView)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.licensesDataSet)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.licensesDataTable)).BeginInit();
            this.nGroupBox2.SuspendLayout();
            this.nGroupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.filterByTerminalEntryBox)).BeginInit();
            this.SuspendLayout();
            // 
            // nDecorator1
            // 
            this.nDecorator1.BackColor = Color.Transparent;
            this.nDecorator1.Controls.Add(this.licensesDataGridView);
            this.nDecorator1.Controls.Add(this.nGroupBox2);
            this.nDecorator1.Controls.Add(this.nGroupBox1);
            this.nDecorator1.Controls.Add(this.okButton);
            this.nDecorator1.Dock = DockStyle.Fill;
            this.nDecorator1.Location = new Point(0, 0);
            this.nDecorator1.Name = "nDecorator1";
            this.nDecorator1.Size = new Size(939, 434);
            this.nDecorator1.TabIndex = 0;
            this.nDecorator1.Text = "nDecorator1";
            // 
            // licensesDataGridView
            // 
            this.licensesDataGridView.AllowUserToAddRows = false;
            this.licensesDataGridView.AllowUserToDeleteRows = false;
            this.licensesDataGridView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.licensesDataGridView.AutoGenerateColumns = false;
            this.licensesDataGridView.BackgroundColor = Color.FromArgb(225, 225, 225);
            this.licensesDataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.licensesDataGridView.Columns.AddRange(new DataGridViewColumn[] {
                this.fileNameColumnDataGridViewTextBoxColumn,
                this.fullLicenseNameColumnDataGridViewTextBoxColumn,
                this.fileSizeColumnDataGridViewTextBoxColumn,
                this.creationDateColumnDataGridViewTextBoxColumn,
                this.loginColumnDataGridViewTextBoxColumn,
                this.linkedColumnDataGridViewTextBoxColumn});
            // Bound to the table itself, as the code binds it again after each reload (a DataMember
            // of the data set would stay behind on a table on Mono).
            this.licensesDataGridView.DataSource = this.licensesDataTable;
            this.licensesDataGridView.GridColor = Color.FromArgb(180, 180, 180);
            this.licensesDataGridView.Location = new Point(4, 4);
            this.licensesDataGridView.Name = "licensesDataGridView";
            this.licensesDataGridView.ReadOnly = true;
            this.licensesDataGridView.RowHeadersWidth = 11;
            this.licensesDataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.licensesDataGridView.ShowEditingIcon = false;
            this.licensesDataGridView.Size = new Size(716, 426);
            this.licensesDataGridView.TabIndex = 0;
            this.licensesDataGridView.Resize += new EventHandler(this.licensesDataGridView_Resize);
            // 
            // fileNameColumnDataGridViewTextBoxColumn
            // 
            this.fileNameColumnDataGridViewTextBoxColumn.DataPropertyName = "FileNameColumn";
            this.fileNameColumnDataGridViewTextBoxColumn.HeaderText = "%FileName%";
            this.fileNameColumnDataGridViewTextBoxColumn.Name = "fileNameColumnDataGridViewTextBoxColumn";
            this.fileNameColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // fullLicenseNameColumnDataGridViewTextBoxColumn
            // 
            this.fullLicenseNameColumnDataGridViewTextBoxColumn.DataPropertyName = "FullLicenseNameColumn";
            this.fullLicenseNameColumnDataGridViewTextBoxColumn.HeaderText = "%FullLicenseName_BRAVADOR%";
            this.fullLicenseNameColumnDataGridViewTextBoxColumn.Name = "fullLicenseNameColumnDataGridViewTextBoxColumn";
            this.fullLicenseNameColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // fileSizeColumnDataGridViewTextBoxColumn
            // 
            this.fileSizeColumnDataGridViewTextBoxColumn.DataPropertyName = "FileSizeColumn";
            this.fileSizeColumnDataGridViewTextBoxColumn.HeaderText = "%FileSize%";
            this.fileSizeColumnDataGridViewTextBoxColumn.Name = "fileSizeColumnDataGridViewTextBoxColumn";
            this.fileSizeColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // creationDateColumnDataGridViewTextBoxColumn
            // 
            this.creationDateColumnDataGridViewTextBoxColumn.DataPropertyName = "CreationDateColumn";
            this.creationDateColumnDataGridViewTextBoxColumn.HeaderText = "%LicenseAddedDate_BRAVADOR%";
            this.creationDateColumnDataGridViewTextBoxColumn.Name = "creationDateColumnDataGridViewTextBoxColumn";
            this.creationDateColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // loginColumnDataGridViewTextBoxColumn
            // 
            this.loginColumnDataGridViewTextBoxColumn.DataPropertyName = "LoginColumn";
            this.loginColumnDataGridViewTextBoxColumn.HeaderText = "%Login%";
            this.loginColumnDataGridViewTextBoxColumn.Name = "loginColumnDataGridViewTextBoxColumn";
            this.loginColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // linkedColumnDataGridViewTextBoxColumn
            // 
            this.linkedColumnDataGridViewTextBoxColumn.DataPropertyName = "LinkedColumn";
            this.linkedColumnDataGridViewTextBoxColumn.HeaderText = "%LinkedToTerminal_BRAVADOR%";
            this.linkedColumnDataGridViewTextBoxColumn.Name = "linkedColumnDataGridViewTextBoxColumn";
            this.linkedColumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // licensesDataSet
            // 
            this.licensesDataSet.DataSetName = "LicensesDataSet";
            this.licensesDataSet.Tables.AddRange(new System.Data.DataTable[] {
                this.licensesDataTable});
            // 
            // licensesDataTable
            // 
            this.licensesDataTable.Columns.AddRange(new System.Data.DataColumn[] {
                this.nameFromDBDataColumn,
                this.fileNameDataColumn,
                this.fullLicenseNameDataColumn,
                this.fileSizeDataColumn,
                this.creationDateDataColumn,
                this.loginDataColumn,
                this.linkedDataColumn});
            this.licensesDataTable.Constraints.AddRange(new System.Data.Constraint[] {
                new System.Data.UniqueConstraint("Constraint1", new string[] {
                        "nameFromDBColumn"}, true)});
            this.licensesDataTable.PrimaryKey = new System.Data.DataColumn[] {
                this.nameFromDBDataColumn};
            this.licensesDataTable.TableName = "LicensesDataTable";
            // 
            // nameFromDBDataColumn
            // 
            this.nameFromDBDataColumn.AllowDBNull = false;
            this.nameFromDBDataColumn.ColumnName = "nameFromDBColumn";
            // 
            // fileNameDataColumn
            // 
            this.fileNameDataColumn.Caption = "%FileName%";
            this.fileNameDataColumn.ColumnName = "FileNameColumn";
            // 
            // fullLicenseNameDataColumn
            // 
            this.fullLicenseNameDataColumn.Caption = "%FullLicenseName_BRAVADOR%";
            this.fullLicenseNameDataColumn.ColumnName = "FullLicenseNameColumn";
            // 
            // fileSizeDataColumn
            // 
            this.fileSizeDataColumn.Caption = "%FileSize%";
            this.fileSizeDataColumn.ColumnName = "FileSizeColumn";
            // 
            // creationDateDataColumn
            // 
            this.creationDateDataColumn.Caption = "%LicenseAddedDate_BRAVADOR%";
            this.creationDateDataColumn.ColumnName = "CreationDateColumn";
            this.creationDateDataColumn.DataType = typeof(System.DateTime);
            // 
            // loginDataColumn
            // 
            this.loginDataColumn.Caption = "%Login%";
            this.loginDataColumn.ColumnName = "LoginColumn";
            // 
            // linkedDataColumn
            // 
            this.linkedDataColumn.Caption = "%Linked%";
            this.linkedDataColumn.ColumnName = "LinkedColumn";
            // 
            // nGroupBox2
            // 
            this.nGroupBox2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.nGroupBox2.Controls.Add(this.unloadLicenseButton);
            this.nGroupBox2.Controls.Add(this.linkLicensesButton);
            this.nGroupBox2.Controls.Add(this.addFileButton);
            this.nGroupBox2.Controls.Add(this.deleteFileButton);
            this.nGroupBox2.Location = new Point(726, 4);
            this.nGroupBox2.Name = "nGroupBox2";
            this.nGroupBox2.Size = new Size(209, 133);
            this.nGroupBox2.TabIndex = 1;
            this.nGroupBox2.TabStop = false;
            this.nGroupBox2.Text = "%MenuItemBelveLixPlugin%";
            // 
            // unloadLicenseButton
            // 
            this.unloadLicenseButton.Location = new Point(126, 77);
            this.unloadLicenseButton.Name = "unloadLicenseButton";
            this.unloadLicenseButton.Size = new Size(75, 23);
            this.unloadLicenseButton.TabIndex = 2;
            this.unloadLicenseButton.Text = "%Unload%";
            this.unloadLicenseButton.UseVisualStyleBackColor = false;
            this.unloadLicenseButton.Click += new EventHandler(this.unloadLicenseButton_Click);
            // 
            // linkLicensesButton
            // 
            this.linkLicensesButton.Location = new Point(126, 110);
            this.linkLicensesButton.Name = "linkLicensesButton";
            this.linkLicensesButton.Size = new Size(75, 23);
            this.linkLicensesButton.TabIndex = 3;
            this.linkLicensesButton.Text = "%LinkLicenses_BRAVADOR%";
            this.linkLicensesButton.UseVisualStyleBackColor = false;
            this.linkLicensesButton.Click += new EventHandler(this.linkLicensesButton_Click);
            // 
            // addFileButton
            // 
            this.addFileButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.addFileButton.Location = new Point(126, 19);
            this.addFileButton.Name = "addFileButton";
            this.addFileButton.Size = new Size(75, 23);
            this.addFileButton.TabIndex = 0;
            this.addFileButton.Text = "%Add%";
            this.addFileButton.UseVisualStyleBackColor = false;
            this.addFileButton.Click += new EventHandler(this.addFileButton_Click);
            // 
            // deleteFileButton
            // 
            this.deleteFileButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.deleteFileButton.Location = new Point(126, 48);
            this.deleteFileButton.Name = "deleteFileButton";
            this.deleteFileButton.Size = new Size(75, 23);
            this.deleteFileButton.TabIndex = 1;
            this.deleteFileButton.Text = "%Remove%";
            this.deleteFileButton.UseVisualStyleBackColor = false;
            this.deleteFileButton.Click += new EventHandler(this.deleteFileButton_Click);
            // 
            // nGroupBox1
            // 
            this.nGroupBox1.Anchor = AnchorStyles.Right;
            this.nGroupBox1.Controls.Add(this.applyFilterButton);
            this.nGroupBox1.Controls.Add(this.filterByTerminalEntryBox);
            this.nGroupBox1.Location = new Point(726, 158);
            this.nGroupBox1.Name = "nGroupBox1";
            this.nGroupBox1.Size = new Size(209, 167);
            this.nGroupBox1.TabIndex = 2;
            this.nGroupBox1.TabStop = false;
            this.nGroupBox1.Text = "%Filter_BRAVADOR%";
            // 
            // applyFilterButton
            // 
            this.applyFilterButton.Anchor = AnchorStyles.Right;
            this.applyFilterButton.Location = new Point(126, 88);
            this.applyFilterButton.Name = "applyFilterButton";
            this.applyFilterButton.Size = new Size(75, 23);
            this.applyFilterButton.TabIndex = 2;
            this.applyFilterButton.Text = "%ApplyFilter_BRAVADOR%";
            this.applyFilterButton.UseVisualStyleBackColor = false;
            this.applyFilterButton.Click += new EventHandler(this.applyFilterButton_Click);
            // 
            // filterByTerminalEntryBox
            // 
            this.filterByTerminalEntryBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.filterByTerminalEntryBox.EditControl.Border.Style = BorderStyle3D.Flat;
            this.filterByTerminalEntryBox.EditControl.Location = new Point(3, 27);
            this.filterByTerminalEntryBox.EditControl.Name = "";
            this.filterByTerminalEntryBox.EditControl.Size = new Size(184, 14);
            this.filterByTerminalEntryBox.EditControl.TabIndex = 0;
            this.filterByTerminalEntryBox.LabelControlRelation = LabelControlRelation.Top;
            this.filterByTerminalEntryBox.Location = new Point(6, 19);
            this.filterByTerminalEntryBox.Name = "filterByTerminalEntryBox";
            this.filterByTerminalEntryBox.Size = new Size(195, 54);
            this.filterByTerminalEntryBox.TabIndex = 1;
            this.filterByTerminalEntryBox.Text = "%FilterByTerminal_BRAVADOR%";
            // 
            // okButton
            // 
            this.okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new Point(860, 399);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(75, 23);
            this.okButton.TabIndex = 3;
            this.okButton.Text = "%DialogOk%";
            this.okButton.UseVisualStyleBackColor = false;
            // 
            // LicenseFilesDialog
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(939, 434);
            this.Controls.Add(this.nDecorator1);
            this.Name = "LicenseFilesDialog";
            this.ShowCaptionImage = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "%LicenseFilesDialog_BRAVADOR%";
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
            this.nDecorator1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.licensesDataGridView)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.licensesDataSet)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.licensesDataTable)).EndInit();
            this.nGroupBox2.ResumeLayout(false);
            this.nGroupBox1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.filterByTerminalEntryBox)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion

        #region CustomDialog Members

		/// <summary>
		/// Only the group part of the split value is kept. It selects the files read by
		/// FillFileList and linkLicensesButton_Click and prefixes the group of every uploaded file.
		/// </summary>
		string CustomDialog.Params
		{
			set
			{
                string setName = null;
                DatabaseUtil.SplitFileName(value, out setName, out setGroupName);
			}
		}

		/// <summary>
		/// Document node whose schema element FillProducts uses to reach the schema root.
		/// </summary>
		private XmlNodeCM node;
		XmlNodeCM CustomDialog.Node
		{
			set
			{
				node = value;
			}
		}

		/// <summary>
		/// Starting folder for the folder browsers. In folder mode DoModal stores the chosen folder
		/// here, and the host reads it back through Value.
		/// </summary>
		private string savedFolderName;
		string CustomDialog.Value
		{
			set
			{
				savedFolderName = value;
			}

			get
			{
				return savedFolderName;
			}
		}

		private XmlWithSchemaDocument document;
		XmlWithSchemaDocument CustomDialog.Document
		{
			set
			{
				document = value;
			}
		}

		/// <summary>
		/// Database mode is used only when the storage setting is Database and the schema lacks the
		/// StoreFilesOnDisk flag; it shows this dialog and returns true however the dialog is
		/// closed. Otherwise only a folder browser is shown, and the method returns true only when
		/// the user confirms it with OK, after which Value holds the new folder.
		/// </summary>
		bool CustomDialog.DoModal()
		{
            // Products is filled before either branch runs, so Products[0] is ready when the user
            // adds files.
            FillProducts();
            // When the schema carries this flag, the folder browser branch is taken even with
            // database storage.
            bool fullGroupStoring = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(this.DocProxy.Schema,
                "StoreFilesOnDisk");
            if (Settings.Storage == Settings.StorageType.Database && !fullGroupStoring)
            {
                FillFileList();
                ShowDialog();
                return true;
            }
            else
            {
                FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
                folderBrowserDialog.SelectedPath = savedFolderName;
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    savedFolderName = folderBrowserDialog.SelectedPath;
                    return true;
                }
            }

            return false;
		}
        #endregion

        private string setGroupName;

        /// <summary>
        /// Rebuilds licensesInfo and the grid from the database. Files are fetched by a name that
        /// starts with '%', the group name and '|', and ends with .tlv; for a group named Lic the
        /// prefix is %Lic|. Each name is split into its set and group parts, and the set's file
        /// name without extension becomes the license key. The filter is applied to the grid only,
        /// so licensesInfo always holds the whole group.
        /// </summary>
        void FillFileList()
        {
            this.licensesDataGridView.SuspendLayout();
            try
            {
                Cursor = Cursors.WaitCursor;
                DocProxy.Progress.Progress_JobStarted(Messages.Get("LoadingFromDatabase"), false);
                DocProxy.Progress.Progress_TaskStarted(Messages.Get("LoadingFromDatabase"), 0, false);
                DocProxy.Progress.Progress_Step();

                licensesInfo.Clear();
                string licenseGroupName = String.Format("%{0}|", setGroupName);
                ConfigFileInfo[] licensesFiles = DocProxy.DBConnection.GetFilesStartedEndedWith(licenseGroupName, ".tlv");
                if(licensesFiles != null)
                    for(int i = 0; i < licensesFiles.Length; i++)
                    {
                        string setName = null, group = null, licenseName;
                        DatabaseUtil.SplitFileName(licensesFiles[i].fileName, out setName, out group);
                        licenseName = System.IO.Path.GetFileNameWithoutExtension(setName);
                        // A null license name comes only from a null set name, and such entries
                        // are skipped.
                        if (licenseName == null)
                            continue;
                        if (licensesInfo.ContainsKey(licenseName))
                        {
                            licensesInfo[licenseName].Add(licensesFiles[i]);
                        }
                        else
                        {
                            licensesInfo.Add(licenseName, new List<ConfigFileInfo> { licensesFiles[i] });
                        }
                    }
                // The title shows the number of files in the group, counted before the filter is
                // applied.
                this.Text = String.Format("{0} - {1}", Messages.Get("LicenseFilesDialog_BRAVADOR"), licensesFiles != null ? licensesFiles.Length : 0);

                // The grid is unbound while its rows change, so it does not refresh for each row;
                // the finally block binds it again.
                this.licensesDataGridView.DataSource = null;
                licensesDataTable.Rows.Clear();
                DocProxy.Progress.Progress_TaskStarted(Messages.Get("FillingDatagrid"), 0, false);
                DocProxy.Progress.Progress_Step();
                // The filter keeps licenses whose name starts with the entered text, compared
                // case-sensitively under the current culture. An empty box keeps every license.
                bool filterIsEmpty = filterByTerminalEntryBox.EditControl.Text.Length == 0;
                string filterText = filterByTerminalEntryBox.EditControl.Text;
                var licenseCounter = 0;
                // BeginLoadData turns off notifications, index upkeep and constraint checks until
                // EndLoadData.
                licensesDataTable.BeginLoadData();
                foreach (var licenseData in licensesInfo)
                {
                    // For example, when the 501st of 1200 licenses is reached, the step text reads
                    // the message followed by (500/1200).
                    if (licenseCounter % stepEveryTerminals == 0)
                    {
                        var txt = string.Format("{0} ({1}/{2})", Messages.Get("FillingDatagrid"), licenseCounter, licensesInfo.Count);
                        DocProxy.Progress.Progress_Step(txt, 0);
                    }
                    // Every database entry of a license is listed, so a license stored several
                    // times shows several rows.
                    foreach (var licenseFile in licenseData.Value)
                    {
                        string setName = null, groupName = null;
                        DatabaseUtil.SplitFileName(licenseFile.fileName, out setName, out groupName);
                        // The group is stripped of its '%' marks and split on '|'. Names with
                        // fewer than two parts, such as a group with no product, are not listed;
                        // an upload stores group|product, which gives two parts.
                        groupName = groupName != null ? groupName.Trim('%') : null;
                        string[] allInfo = groupName != null ? groupName.Split('|') : null;
                        if (allInfo == null || allInfo.Length <= 1) continue;
                        if (filterIsEmpty || licenseData.Key.StartsWith(filterText))
                        {
                            // Any row with the same database name is removed before LoadDataRow
                            // adds the new one.
                            var row = licensesDataTable.Rows.Find(licenseFile.fileName);
                            if (row != null)
                            {
                                licensesDataTable.Rows.Remove(row);
                            }
                            // The values follow the table's column order: database name, file
                            // name, set name, size, creation date, user, and whether a terminal
                            // serial equals the license name.
                            licensesDataTable.LoadDataRow(new object[] {
                                    licenseFile.fileName,
                                    Path.GetFileName(setName),
                                    setName,
                                    licenseFile.fileSize.ToString(),
                                    licenseFile.creationDate,
                                    licenseFile.userName,
                                    FindTerminalNode(licenseData.Key) != null ? Messages.Get("Yes") : Messages.Get("No")
                                }, false);
                        }
                    }
                    // The counter counts licenses, not files, which is why the step text is
                    // measured against licensesInfo.Count.
                    licenseCounter++;
                }
                licensesDataTable.EndLoadData();
            }
            finally
            {
                // This rebinding runs even when loading throws, so the grid gets its data source
                // back either way.
                licensesDataGridView.DataSource = licensesDataTable;
                this.licensesDataGridView.ResumeLayout(true);
                Cursor = Cursors.Default;
                DocProxy.Progress.Progress_JobStopped();
            }
        }

        /// <summary>
        /// Reads the product list from the schema. Starting at the first item of the schema root,
        /// it looks up the Product element at pathToProduct and, when that element is an
        /// enumeration, collects its enumeration values in schema order. Without such an element
        /// Products becomes the single default name; an enumeration whose type has no restriction
        /// content leaves Products as it was.
        /// </summary>
        void FillProducts()
        {
            XmlSchemaElement elt = DocProxy.GetSchemaElement(node);
            XmlSchema root = XmlWithSchemaDocument.GetSchemaRoot(elt);
            XmlSchemaElement eltProduct = root != null ? XmlWithSchemaDocument.GetSchemaChild((XmlSchemaElement)root.Items[0], pathToProduct) : null;
            if (eltProduct != null && XmlWithSchemaDocument.IsEnum(eltProduct))
            {
                XmlSchemaSimpleType st = XmlWithSchemaDocument.CheckSchemaSimpleType(eltProduct);
                XmlSchemaSimpleTypeRestriction str = st != null ? st.Content as XmlSchemaSimpleTypeRestriction : null;
                if (str != null)
                {
                    List<string> list = new List<string>();
                    foreach (XmlSchemaObject obj in str.Facets)
                    {
                        XmlSchemaFacet facet = (XmlSchemaFacet)obj;
                        {
                            XmlSchemaEnumerationFacet ef = facet as XmlSchemaEnumerationFacet;
                            if (ef != null)
                            {
                                list.Add(XmlWithSchemaDocument.GetEnumerationValue(ef));
                            }
                        }
                    }
                    // The first enumeration value becomes Products[0], the product placed in the
                    // group of every upload.
                    Products = list.ToArray();
                    return;
                }
            }
            else
            {
                Products = new string[] { defaultProductName };
            }
        }

        /// <summary>
        /// Finds the TerminalPreset dictionary and rebuilds the serial-number map from its
        /// children. Children without a serial number, including nodes that are not terminals, are
        /// skipped.
        /// </summary>
        void FillTerminals()
        {
            // The dictionary is looked up only while no node is cached; later calls rebuild the
            // map from the cached node.
            if (terminalsNode == null)
                    terminalsNode = DocProxy.Xml != null ? XmlWithSchemaDocument.GetDictionary(DocProxy.Xml, terminalsNodePath) : null;
            if (terminalsNode != null)
            {
                terminals.Clear();
                if (terminalsNode.HasChildNodes)
                    foreach (XmlNodeCM item in terminalsNode.ChildNodes)
                    {
                        var termSN = GetTerminalSerialNumber(item);
                        if (string.IsNullOrEmpty(termSN)) continue;
                        if (!terminals.ContainsKey(termSN.ToLower()))
                        {
                            terminals.Add(termSN.ToLower(), item);
                        }
                    }
            }
        }

        /// <summary>
        /// Walks from the terminal with the given serial to its log node, follows that node's
        /// anchor to the log dictionary record, and writes Yes or No into the record's licensed
        /// child. If any step fails, for example no terminal has that serial or the anchor is
        /// empty, the document is left unchanged.
        /// </summary>
        void SetLicensedInLog(string terminalSN, bool isLicensed)
        {
            XmlNodeCM termNode = FindTerminalNode(terminalSN);
            if (termNode != null)
            {
                XmlNodeCM logNode = FindLogNode(termNode, pathToLog);
                if (logNode != null)
                {
                    // The anchor is read from the log node and names the dictionary record that
                    // holds the licensed field.
                    CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchorRef(logNode, true);
                    if (!anchor.IsEmpty())
                    {
                        XmlNodeCM recordNode = DocProxy.GetDictionaryRecord(anchor);
                        if (recordNode != null)
                        {
                            XmlNodeCM licensedNode = XmlWithSchemaDocument.GetChildByName(recordNode, licensedNodePath);
                            if (licensedNode != null)
                            {
                                DocProxy.SetInnerText(licensedNode,
                                     isLicensed ? Messages.Get("Yes") : Messages.Get("No"),
                                     true, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Performs the same walk as the serial-number overload, but starts from a terminal node
        /// already in hand. linkLicensesButton_Click uses it to reset every child of the terminal
        /// dictionary.
        /// </summary>
        void SetLicensedInLog(XmlNodeCM terminalNodе, bool isLicensed)
        {
            if (terminalNodе != null)
            {
                XmlNodeCM logNode = FindLogNode(terminalNodе, pathToLog);
                if (logNode != null)
                {
                    CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchorRef(logNode, true);
                    if (!anchor.IsEmpty())
                    {
                        XmlNodeCM recordNode = DocProxy.GetDictionaryRecord(anchor);
                        if (recordNode != null)
                        {
                            XmlNodeCM licensedNode = XmlWithSchemaDocument.GetChildByName(recordNode, licensedNodePath);
                            if (licensedNode != null)
                            {
                                DocProxy.SetInnerText(licensedNode,
                                     isLicensed ? Messages.Get("Yes") : Messages.Get("No"),
                                     true, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search for the first descendant whose schema element has a
        /// Lanlara:AnchorRef attribute equal to the given path. That descendant's anchor leads to
        /// the log dictionary record.
        /// </summary>
        XmlNodeCM FindLogNode(XmlNodeCM termNode, string localLogPath)
        {
            XmlNodeCM retNode = null;
            if (termNode.HasChildNodes)
            { 
                foreach (XmlNodeCM item in termNode.ChildNodes)
                {
                    XmlSchemaElement schemaElement = DocProxy.GetSchemaElement(item);
                    string logPath = XmlWithSchemaDocument.GetSchemaAttribute(schemaElement,
                        "Lanlara:AnchorRef", null);
                    // Only the children are tested, never termNode itself. A child that does not
                    // match is searched through before its next sibling, so the first match in
                    // document order wins.
                    if (logPath != null && logPath == localLogPath)
                    {
                        retNode = item;
                        break;
                    }
                    retNode = FindLogNode(item, localLogPath);
                    if (retNode != null) break;
                }
            }
            return retNode;
        }

        /// <summary>
        /// Builds the terminal map on first use. The serial is lower-cased to match the map's keys,
        /// so AB12 finds a terminal whose SerialNo is ab12.
        /// </summary>
        XmlNodeCM FindTerminalNode(string terminalSN)
        {
            if (terminalsNode == null)
                FillTerminals();

            string fullName = terminalSN.ToLower();
            if (terminals.ContainsKey(fullName))
                return terminals[fullName];
            return null;
        }

        /// <summary>
        /// Returns the trimmed text of the first element child named SerialNo, in any letter case.
        /// It returns null when the node is null, has no children, is not a terminal, or has no
        /// such child.
        /// </summary>
        public string GetTerminalSerialNumber(XmlNodeCM n)
        {
            string retVal = null;
            if (n != null && n.HasChildNodes && NodeNamesResolverStatic.IsTerminalNode(DocProxy, n))
            {
                foreach (XmlNodeCM item in n.ChildNodes)
                {
                    if (item.NodeType == XmlNodeType.Element && 
                        String.Compare(((XmlElementCM)item).Name, serialNumberPath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        retVal = item.InnerText.Trim();
                        break;
                    }
                }
            }
            return retVal;
        }    

        /// <summary>
        /// Splits the grid width, less one pixel per gap between columns, by fixed shares that add
        /// up to 98 percent. At the designer width of 716 the capacity is 711, which gives columns
        /// of 142, 298, 78, 49, 85 and 42 pixels.
        /// </summary>
        private void licensesDataGridView_Resize(object sender, EventArgs e)
        {
            int capacity =  licensesDataGridView.Width - (licensesDataGridView.Columns.Count - 1);
            fileNameColumnDataGridViewTextBoxColumn.Width = (int)(capacity * 0.2);
            fullLicenseNameColumnDataGridViewTextBoxColumn.Width = (int)(capacity * 0.42);
            fileSizeColumnDataGridViewTextBoxColumn.Width = (int)(capacity * 0.11);
            creationDateColumnDataGridViewTextBoxColumn.Width = (int)(capacity * 0.07);
            loginColumnDataGridViewTextBoxColumn.Width = (int)(capacity * 0.12);
            linkedColumnDataGridViewTextBoxColumn.Width = (int)(capacity * 0.06);
        }

        /// <summary>
        /// Uploads .tlv files from a chosen folder and its subfolders into the database, following
        /// the variant picked in a task dialog. Each file is stored under the group
        /// setGroupName|first product. Any earlier entries with the same license name are first
        /// deleted from the database and the grid, and the terminal whose serial matches is then
        /// marked licensed.
        /// </summary>
        private void addFileButton_Click(object sender, EventArgs e)
        {
            try
            {      
                // With an empty Products array this index throws before any dialog appears, and
                // the outer catch logs the error.
                string prodName = Products[0];
                FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
                folderBrowserDialog.SelectedPath = savedFolderName;
                // The current directory is captured here and set back after the dialogs and
                // uploads finish.
                string launchDir = Directory.GetCurrentDirectory();
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    LoadLicensesType loadType;
                    try
                    {
                        this.licensesDataGridView.SuspendLayout();
                        // Unbinding stops the grid from repainting for each added or removed row;
                        // the finally block binds the table again.
                        this.licensesDataGridView.DataSource = null;
                        savedFolderName = folderBrowserDialog.SelectedPath;
                        NTaskDialog taskDialog = new NTaskDialog();
                        taskDialog.Title = Messages.Get("SelectLoadLicensesVariant_BRAVADOR");
                        taskDialog.PredefinedButtons = TaskDialogButtons.Cancel;
                        NPushButtonElement button1 = new NPushButtonElement();
                        button1.Text = Messages.Get("LoadAllLicenses_BRAVADOR");
                        button1.Image = NSystemImages.Question;
                        button1.TreatAsOneEntity = false;
                        button1.ContentAlign = ContentAlignment.MiddleLeft;
                        button1.ImageAlign = ContentAlignment.TopLeft;
                        button1.TextAlign = ContentAlignment.TopLeft;
                        button1.ImageSize = new Nevron.GraphicsCore.NSize(32, 32);
                        button1.Id = (int)LoadLicensesType.LoadAll;
                        NPushButtonElement button2 = new NPushButtonElement();
                        button2.Text = Messages.Get("LoadOnlyAbsentLicenses_BRAVADOR");
                        button2.Image = NSystemImages.Question;
                        button2.TreatAsOneEntity = false;
                        button2.ContentAlign = ContentAlignment.MiddleLeft;
                        button2.ImageAlign = ContentAlignment.TopLeft;
                        button2.TextAlign = ContentAlignment.TopLeft;
                        button2.ImageSize = new Nevron.GraphicsCore.NSize(32, 32);
                        button2.Id = (int)LoadLicensesType.LoadOnlyAbsent;
                        NPushButtonElement button3 = new NPushButtonElement();
                        button3.Text = Messages.Get("LoadAbsentAndNewLicenses_BRAVADOR");
                        button3.Image = NSystemImages.Question;
                        button3.TreatAsOneEntity = false;
                        button3.ContentAlign = ContentAlignment.MiddleLeft;
                        button3.ImageAlign = ContentAlignment.TopLeft;
                        button3.TextAlign = ContentAlignment.TopLeft;
                        button3.ImageSize = new Nevron.GraphicsCore.NSize(32, 32);
                        button3.Id = (int)LoadLicensesType.LoadAbsentAndNewest;
                        NPushButtonElement button4 = new NPushButtonElement();
                        button4.Text = Messages.Get("LoadAskLicenses_BRAVADOR");
                        button4.Image = NSystemImages.Question;
                        button4.TreatAsOneEntity = false;
                        button4.ContentAlign = ContentAlignment.MiddleLeft;
                        button4.ImageAlign = ContentAlignment.TopLeft;
                        button4.TextAlign = ContentAlignment.TopLeft;
                        button4.ImageSize = new Nevron.GraphicsCore.NSize(32, 32);
                        button4.Id = (int)LoadLicensesType.AskEvery;
                        taskDialog.LargeUserButtons = new NPushButtonElement[] { button1, button2, button3, button4 };
                        // LoadAll is the default choice.
                        taskDialog.DefaultButtonId = button1.Id;
                        loadType = (LoadLicensesType)taskDialog.Show();
                        // The current database user fills the login column of the new rows.
                        string by = DocProxy.DBConnection.UserName;
                        DocProxy.Progress.Progress_JobStarted(Messages.Get("LoadingLicenses_BRAVADOR"), false);
                        DocProxy.Progress.Progress_TaskStarted(Messages.Get("LoadingLicenses_BRAVADOR"), 0, false);
                        DocProxy.Progress.Progress_Step();
                        int filesCount = 0;
                        // Tolerance for LoadAbsentAndNewest: a local file counts as newer only if
                        // its last write time is more than one second after a stored creation
                        // date.
                        const int timeDiffSeconds = 1;
                        TimeSpan diff = new TimeSpan(0, 0, 0, timeDiffSeconds);
                        // Subfolders are searched too.
                        foreach (string fileName in Directory.EnumerateFiles(folderBrowserDialog.SelectedPath, "*.tlv", System.IO.SearchOption.AllDirectories))
                        {
                            if (filesCount % stepEveryTerminals == 0)
                            {
                                var txt = string.Format("{0} ({1})", Messages.Get("LoadingLicenses_BRAVADOR"), filesCount);
                                DocProxy.Progress.Progress_Step(txt, 0);
                            }
                            // Only the positive ids of the four variants lead to any processing.
                            if ((int)loadType > 0)
                            {
                                string setName = Path.GetFileName(fileName);
                                // For group Lic and product P the group becomes Lic|P. The full
                                // local path, not just the file name, is passed as the name part.
                                string groupName = String.Format("{0}|{1}", setGroupName, prodName);
                                string dbFileName = DatabaseUtil.MakeFileNameWithGroup(fileName, groupName);

                                string licenseName = Path.GetFileNameWithoutExtension(fileName);
                                // Earlier uploads are found by license name only, so files with
                                // the same name in different subfolders count as the same license.
                                List<ConfigFileInfo> existingLicenses = licenseName != null && licensesInfo.ContainsKey(licenseName) ? licensesInfo[licenseName] : null;
                                bool needLoad = false, cancel = false;
                                switch (loadType)
                                {
                                    case LoadLicensesType.LoadAll:
                                        needLoad = true;
                                        break;
                                    case LoadLicensesType.LoadOnlyAbsent:
                                        needLoad = existingLicenses == null || existingLicenses.Count == 0;
                                        break;
                                    // For example, a local file written at 10:00:05 against a
                                    // stored date of 10:00:03 differs by 2 seconds and is loaded.
                                    // Against a stored date of 10:00:04.5 the difference is 0.5
                                    // seconds, and the file is skipped unless another stored entry
                                    // is older.
                                    case LoadLicensesType.LoadAbsentAndNewest:
                                        if (existingLicenses != null && existingLicenses.Count > 0)
                                        {
                                            FileInfo info = new FileInfo(fileName);
                                            foreach (ConfigFileInfo existingLicense in existingLicenses)
                                            {
                                                needLoad |= info.LastWriteTime - existingLicense.creationDate > diff;
                                            }
                                        }
                                        else
                                        {
                                            needLoad = existingLicenses == null || existingLicenses.Count == 0;
                                        }
                                        break;
                                    // The question is asked whenever the license name is known,
                                    // even if a delete has emptied its list. No skips the file;
                                    // Cancel stops the whole folder scan and keeps the files
                                    // already uploaded.
                                    case LoadLicensesType.AskEvery:
                                        if (licenseName == null || licensesInfo.ContainsKey(licenseName))
                                        {
                                            DialogResult result = MessagesGUI.MessageBox(this, string.Format(Messages.Get("AreYouSureReplaceLicense_BRAVADOR"), setName), 
                                                Messages.Get("Confirm"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                                            if (result == DialogResult.Cancel)
                                            {
                                                cancel = true;
                                            }
                                            needLoad = result == DialogResult.Yes;
                                        }
                                        else
                                        {
                                            needLoad = true;
                                        }
                                        break;
                                }
                                // This break leaves the file loop, not the switch.
                                if (cancel) break;
                                if (needLoad)
                                {
                                    // Replacing removes every earlier database entry for the
                                    // license along with its grid row, so the license keeps a
                                    // single entry after the upload.
                                    if(existingLicenses != null)
                                    {
                                        foreach (ConfigFileInfo info in existingLicenses)
                                        {
                                            DocProxy.DBConnection.DeleteFile(info.fileName);
                                            DataRow row = licensesDataTable.Rows.Find(info.fileName);
                                            if (row != null)
                                            {
                                                licensesDataTable.Rows.Remove(row);
                                            }
                                        }
                                        // The same list object stays in licensesInfo and receives
                                        // the new entry below.
                                        existingLicenses.Clear();
                                    }
                                    byte[] readBuffer;
                                    // The whole file is read into memory, so its length must fit
                                    // in an int.
                                    using (var reader = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
                                    {
                                        readBuffer = reader.ReadBytes((int)reader.BaseStream.Length);
                                    }
                                    FileInfo fileInfo = new FileInfo(fileName);
                                    DocProxy.DBConnection.SaveFile(dbFileName, readBuffer, false, fileInfo.LastWriteTime, null);
                                    // The Linked cell stays empty for new rows; FillFileList fills
                                    // it with Yes or No on the next reload.
                                    licensesDataTable.Rows.Add(new object[] {
                                            dbFileName,
                                            Path.GetFileName(setName),
                                            fileName,
                                            fileInfo.Length.ToString(),
                                            fileInfo.LastWriteTime,
                                            by,
                                            ""
                                        });
                                    // The entry is read back from the database so that
                                    // licensesInfo holds the stored record for later comparisons
                                    // and deletes.
                                    ConfigFileInfo newFileInfo = DocProxy.DBConnection.GetFile(dbFileName);
                                    if (!string.IsNullOrEmpty(licenseName))
                                    {
                                        if (!licensesInfo.ContainsKey(licenseName))
                                        {
                                            licensesInfo.Add(licenseName, new List<ConfigFileInfo>());
                                        }
                                        licensesInfo[licenseName].Add(newFileInfo);
                                    }
                                    // Marks the terminal whose serial equals the license name;
                                    // nothing changes if no terminal has that serial.
                                    SetLicensedInLog(licenseName, true);
                                }
                            }
                            filesCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error ends the scan at the failing file; files uploaded before it
                        // stay in the database and the grid.
                        MessagesGUI.DisplayError(ex);
                        Log.Write(ex);
                    }
                    finally
                    {
                        DocProxy.Progress.Progress_JobStopped();
                        this.licensesDataGridView.DataSource = licensesDataTable;
                        this.licensesDataGridView.ResumeLayout(true);
                    }
                }

                Directory.SetCurrentDirectory(launchDir);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Deletes every selected license after a single confirmation. Each file is removed from
        /// the database, from its licensesInfo list and from the grid, and the terminal matching
        /// its license name is marked unlicensed. The prompt names the file when one row is
        /// selected and leaves the name empty when several are.
        /// </summary>
        private void deleteFileButton_Click(object sender, EventArgs e)
        {
            try
            {
                this.licensesDataGridView.SuspendLayout();
                if (this.licensesDataGridView.SelectedRows.Count > 0)
                {
                    DataGridViewRow row = this.licensesDataGridView.SelectedRows[0];
                    DataRow dataRow = ((DataRowView)row.DataBoundItem).Row;
                    string itemName = this.licensesDataGridView.SelectedRows.Count > 1 ? "" : (string)dataRow.ItemArray[1];
                    if (MessagesGUI.MessageBox(this,
                                    string.Format(Messages.Get("ConfirmDelete"), itemName),
                                    Messages.Get("Confirm"),
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // The selected grid rows are turned into their DataRows before the grid is
                        // unbound below, because unbinding clears the grid's rows and selection.
                        DataGridViewRow[] selectedRows = new DataGridViewRow[this.licensesDataGridView.SelectedRows.Count];
                        this.licensesDataGridView.SelectedRows.CopyTo(selectedRows, 0);
                        List<DataRow> selectedDataRows = new List<DataRow>(selectedRows.Length);
                        foreach (DataGridViewRow selectedRow in selectedRows)
                        {
                            dataRow = ((DataRowView)selectedRow.DataBoundItem).Row;
                            selectedDataRows.Add(dataRow);
                        }

                        try
                        {
                            DocProxy.Progress.Progress_JobStarted(Messages.Get("DeletingFromDatabase"), false);
                            DocProxy.Progress.Progress_TaskStarted(Messages.Get("DeletingFromDatabase"), selectedDataRows.Count, false);
                            this.licensesDataGridView.DataSource = null;

                            foreach (DataRow selectedDataRow in selectedDataRows)
                            {
                                string setName = null, group = null;
                                // ItemArray[0] is the database name, the table's primary key; its
                                // set part without extension gives the license key.
                                DatabaseUtil.SplitFileName((string)selectedDataRow.ItemArray[0], out setName, out group);
                                var licenseName = Path.GetFileNameWithoutExtension(setName);
                                DocProxy.DBConnection.DeleteFile((string)selectedDataRow.ItemArray[0]);
                                // The license key stays in licensesInfo, with a shorter list.
                                if (licensesInfo.TryGetValue(licenseName, out var l)) l.RemoveAll(f => f.fileName == (string)selectedDataRow.ItemArray[0]);
                                SetLicensedInLog(licenseName, false);
                                licensesDataTable.Rows.Remove(selectedDataRow);
                                DocProxy.Progress.Progress_Step();
                            }
                        }
                        finally
                        {
                            DocProxy.Progress.Progress_JobStopped();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; deletions made before the error remain in effect.
                Log.Write(ex);
            }
            finally
            {
                this.licensesDataGridView.DataSource = licensesDataTable;
                this.licensesDataGridView.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Re-reads the whole group from the database and applies the current filter text.
        /// </summary>
        private void applyFilterButton_Click(object sender, EventArgs e)
        {
            FillFileList();
        }

        /// <summary>
        /// Schema paths and node names used to reach the terminals, their serials, their log
        /// records and the product list. FindLogNode compares pathToLog with each node's
        /// Lanlara:AnchorRef schema attribute.
        /// </summary>
        const string pathToLog = "UNIPOS.Common\\LogPreset\\Log";
        const string licensedNodePath = "licensed";
        const string serialNumberPath = "SerialNo";
        const string defaultProductName = "UNIPOS Terminal 1.0";
        const string pathToProduct = "InstallationPreset/Installation/Product";

        /// <summary>
        /// Recomputes the licensed flags from scratch. Every child of the terminal dictionary is
        /// first set to No. Then each .tlv entry of the group whose group part includes a product
        /// sets the terminal with the matching serial to Yes. The publish hint appears only when
        /// the database returned a list.
        /// </summary>
        private void linkLicensesButton_Click(object sender, EventArgs e)
        {
            try
            {
                DocProxy.Progress.Progress_JobStarted(Messages.Get("LinkingLicenses_BRAVADOR"), false);
                DocProxy.Progress.Progress_TaskStarted(Messages.Get("LinkingLicenses_BRAVADOR"), 0, false);
                DocProxy.Progress.Progress_Step();
                if (terminalsNode == null)
                    FillTerminals();
                if (terminalsNode != null)
                    foreach (XmlNodeCM item in terminalsNode.ChildNodes)
                    {
                        SetLicensedInLog(item, false);
                    }
                string licenseGroupName = String.Format("%{0}|", setGroupName);
                // Only the names are fetched here, which is enough to split out the license and
                // the group.
                ConfigFileInfo[] licensesFiles = DocProxy.DBConnection.GetFilesNamesStartedEndedWith(licenseGroupName, ".tlv");
                if (licensesFiles != null)
                {
                    for (int i = 0; i < licensesFiles.Length; i++)
                    {
                        if (i % stepEveryTerminals == 0)
                        {
                            var txt = string.Format("{0} ({1}/{2})", Messages.Get("LinkingLicenses_BRAVADOR"), i, licensesFiles.Length);
                            DocProxy.Progress.Progress_Step(txt, 0);
                        }
                        string setName = null, group = null;
                        DatabaseUtil.SplitFileName(licensesFiles[i].fileName, out setName, out group);
                        var licenseName = System.IO.Path.GetFileNameWithoutExtension(setName);
                        group = group != null ? group.Trim('%') : null;
                        string[] allInfo = group != null ? group.Split('|') : null;
                        if (allInfo != null && allInfo.Length > 1)
                        {
                            SetLicensedInLog(licenseName, true);
                        }
                    }
                    MessagesGUI.MessageBox(Messages.Get("PublishMayBeNeeded_BRAVADOR"), Messages.Get("LicenseFilesDialog_BRAVADOR"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            finally
            {
                DocProxy.Progress.Progress_JobStopped();
            }
        }

        /// <summary>
        /// Writes the selected licenses from the database to disk. A single row goes to a file
        /// chosen in a save dialog; several rows go into a chosen folder under their file names,
        /// overwriting files of the same name. Entries whose content the database returns as null
        /// are skipped.
        /// </summary>
        private void unloadLicenseButton_Click(object sender, EventArgs e)
        {
            if (this.licensesDataGridView.SelectedRows.Count > 0)
            {
                DataGridViewRow row = this.licensesDataGridView.SelectedRows[0];
                DataRow dataRow = ((DataRowView)row.DataBoundItem).Row;
                CommonDialog saveDlg;
                // CommonDialog is the base of both dialogs, so one variable and one ShowDialog
                // call serve either case.
                if (this.licensesDataGridView.SelectedRows.Count == 1)
                {
                    saveDlg = new SaveFileDialog();
                    ((SaveFileDialog)saveDlg).FileName = (string)dataRow.ItemArray[1];
                }
                else
                {
                    // The folder browser starts in the directory of the first row's set name,
                    // which is the local path recorded when the file was uploaded.
                    saveDlg = new FolderBrowserDialog();
                    ((FolderBrowserDialog)saveDlg).SelectedPath = Path.GetDirectoryName((string)dataRow.ItemArray[2]);
                }

                string launchDir = Directory.GetCurrentDirectory();
                if (saveDlg.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        if (this.licensesDataGridView.SelectedRows.Count == 1)
                        {
                            // LoadFile is given the database name from the hidden key column.
                            byte[] readBuffer = DocProxy.DBConnection.LoadFile((string)dataRow.ItemArray[0]);
                            if (readBuffer != null)
                            {
                                using (var writer = new BinaryWriter(File.Open(((SaveFileDialog)saveDlg).FileName, 
                                    FileMode.Create, FileAccess.ReadWrite)))
                                {
                                    writer.Write(readBuffer);
                                }
                            }
                        }
                        else
                        {
                            string selPath = ((FolderBrowserDialog)saveDlg).SelectedPath;
                            foreach (DataGridViewRow licenseRow in this.licensesDataGridView.SelectedRows)
                            {
                                DataRow licenseDataRow = ((DataRowView)licenseRow.DataBoundItem).Row;
                                string fileName = Path.Combine(selPath, (string)licenseDataRow.ItemArray[1]);
                                byte[] readBuffer = DocProxy.DBConnection.LoadFile((string)licenseDataRow.ItemArray[0]);
                                if (readBuffer != null)
                                {
                                    using (var writer = new BinaryWriter(File.Open(fileName, FileMode.Create, FileAccess.ReadWrite)))
                                    {
                                        writer.Write(readBuffer);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessagesGUI.DisplayError(ex);
                        Log.Write(ex);
                    }
                }

                // The current directory is restored only when rows were selected, the only case in
                // which a dialog was shown.
                Directory.SetCurrentDirectory(launchDir);
            }
        }
    }
}
