using System;

namespace Lanlara.WizardPlugin
{
    partial class MultipleEditDialog
    {
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        
        private void InitializeComponent()
        {
            this.tabControl = new Nevron.UI.WinForm.Controls.NTabControl();
            this.selectParamsTabPage = new Nevron.UI.WinForm.Controls.NTabPage();
            this.panel2 = new System.Windows.Forms.Panel();
            this.panel22 = new System.Windows.Forms.Panel();
            this.quickFindVisibleTextBox = new Lanlara.Xml.TextBoxWithPrompt();
            this.selectedItemsListBox = new Nevron.UI.WinForm.Controls.NListBox();
            this.selectedItemsLabel = new System.Windows.Forms.Label();
            this.panel21 = new System.Windows.Forms.Panel();
            this.quickFindAllTextBox = new Lanlara.Xml.TextBoxWithPrompt();
            this.allItemsListBox = new Nevron.UI.WinForm.Controls.NListBox();
            this.addParamButton = new Nevron.UI.WinForm.Controls.NButton();
            this.addAllParamsButton = new Nevron.UI.WinForm.Controls.NButton();
            this.allItemsLabel = new System.Windows.Forms.Label();
            this.removeAllParamsButton = new Nevron.UI.WinForm.Controls.NButton();
            this.removeParamButton = new Nevron.UI.WinForm.Controls.NButton();
            this.filterNodesTabPage = new Nevron.UI.WinForm.Controls.NTabPage();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel12 = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.selectedNodesListBox = new Nevron.UI.WinForm.Controls.NListBox();
            this.panel11 = new System.Windows.Forms.Panel();
            this.addAllAllNodesButton = new Nevron.UI.WinForm.Controls.NButton();
            this.label1 = new System.Windows.Forms.Label();
            this.dictionaryRecords = new Lanlara.XmlGrid.DictionaryRecordsControl();
            this.loadNodesFromFileButton = new Nevron.UI.WinForm.Controls.NButton();
            this.addNodeButton = new Nevron.UI.WinForm.Controls.NButton();
            this.addAllNodesButton = new Nevron.UI.WinForm.Controls.NButton();
            this.removeAllNodesButton = new Nevron.UI.WinForm.Controls.NButton();
            this.removeNodeButton = new Nevron.UI.WinForm.Controls.NButton();
            this.filterByColumnsTabPage = new Nevron.UI.WinForm.Controls.NTabPage();
            this.nuiPanel = new Nevron.UI.WinForm.Controls.NUIPanel();
            this.editParamsTabPage = new Nevron.UI.WinForm.Controls.NTabPage();
            this.parametersControl = new Lanlara.Xml.UI.MultiNodesParametersSetControl();
            this.applyTabPage = new Nevron.UI.WinForm.Controls.NTabPage();
            this.saveReportButton = new Nevron.UI.WinForm.Controls.NButton();
            this.loggingTextBox = new Nevron.UI.WinForm.Controls.NRichTextBox();
            this.progressLabel = new System.Windows.Forms.Label();
            this.progressBar = new Nevron.UI.WinForm.Controls.NProgressBar();
            this.backButton = new Nevron.UI.WinForm.Controls.NButton();
            this.forwardButton = new Nevron.UI.WinForm.Controls.NButton();
            this.cancelButton = new Nevron.UI.WinForm.Controls.NButton();
            this.nDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            this.formTooltip = new Nevron.UI.WinForm.Controls.NTooltip();
            this.tabControl.SuspendLayout();
            this.selectParamsTabPage.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel22.SuspendLayout();
            this.panel21.SuspendLayout();
            this.filterNodesTabPage.SuspendLayout();
            this.panel1.SuspendLayout();
            this.panel12.SuspendLayout();
            this.panel11.SuspendLayout();
            this.filterByColumnsTabPage.SuspendLayout();
            this.editParamsTabPage.SuspendLayout();
            this.applyTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
            this.nDecorator1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl.Controls.Add(this.filterNodesTabPage);
            this.tabControl.Controls.Add(this.filterByColumnsTabPage);
            this.tabControl.Controls.Add(this.selectParamsTabPage);
            this.tabControl.Controls.Add(this.editParamsTabPage);
            this.tabControl.Controls.Add(this.applyTabPage);
            this.tabControl.Location = new System.Drawing.Point(4, 4);
            this.tabControl.Name = "tabControl";
            this.tabControl.Padding = new System.Windows.Forms.Padding(4, 29, 4, 4);
            this.tabControl.Selectable = true;
            this.tabControl.SelectedIndex = 0;
            this.tabControl.ShowFocusRect = false;
            this.tabControl.Size = new System.Drawing.Size(721, 450);
            this.tabControl.TabIndex = 0;
            this.tabControl.CloseTabOnMiddleClick = false;
            this.tabControl.SelectedTabChanged += new System.EventHandler(this.tabControl_SelectedTabChanged);

            // 
            // selectParamsTabPage
            // 
            this.selectParamsTabPage.Controls.Add(this.panel2);
            this.selectParamsTabPage.Location = new System.Drawing.Point(4, 29);
            this.selectParamsTabPage.Name = "selectParamsTabPage";
            this.selectParamsTabPage.Size = new System.Drawing.Size(713, 417);
            this.selectParamsTabPage.TabIndex = 2;
            this.selectParamsTabPage.Text = "%SelectParamsWizard%";
            // 
            // panel2
            // 
            this.panel2.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panel2.BackColor = System.Drawing.Color.Transparent;
            this.panel2.Controls.Add(this.panel22);
            this.panel2.Controls.Add(this.panel21);
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(708, 414);
            this.panel2.TabIndex = 18;
            this.panel2.SizeChanged += new System.EventHandler(this.panel2_SizeChanged);
            // 
            // panel22
            // 
            this.panel22.Controls.Add(this.quickFindVisibleTextBox);
            this.panel22.Controls.Add(this.selectedItemsListBox);
            this.panel22.Controls.Add(this.selectedItemsLabel);
            this.panel22.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel22.Location = new System.Drawing.Point(364, 0);
            this.panel22.Name = "panel22";
            this.panel22.Size = new System.Drawing.Size(344, 414);
            this.panel22.TabIndex = 1;
            // 
            // quickFindVisibleTextBox
            // 
            this.quickFindVisibleTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.quickFindVisibleTextBox.CustomCopyPasteKeyHandle = false;
            this.quickFindVisibleTextBox.DelayedChangedEventTimeout = 500;
            this.quickFindVisibleTextBox.EnableDelayedChangedEvent = true;
            this.quickFindVisibleTextBox.Location = new System.Drawing.Point(3, 37);
            this.quickFindVisibleTextBox.Name = "quickFindVisibleTextBox";
            this.quickFindVisibleTextBox.Prompt = "";
            this.quickFindVisibleTextBox.Size = new System.Drawing.Size(338, 18);
            this.quickFindVisibleTextBox.TabIndex = 10;
            this.quickFindVisibleTextBox.TrimWhenPaste = false;
            this.quickFindVisibleTextBox.DelayedTextChanged += new System.EventHandler(this.quickFindVisibleTextBox_DelayedTextChanged);
            // 
            // selectedItemsListBox
            // 
            this.selectedItemsListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.selectedItemsListBox.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.selectedItemsListBox.Location = new System.Drawing.Point(3, 63);
            this.selectedItemsListBox.Name = "selectedItemsListBox";
            this.selectedItemsListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.selectedItemsListBox.Size = new System.Drawing.Size(338, 324);
            this.selectedItemsListBox.TabIndex = 9;
            this.selectedItemsListBox.DoubleClick += new System.EventHandler(this.removeParamButton_Click);
            this.selectedItemsListBox.MouseLeave += new System.EventHandler(this.itemsListBox_MouseLeave);
            this.selectedItemsListBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.itemsListBox_MouseMove);
            // 
            // selectedItemsLabel
            // 
            this.selectedItemsLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.selectedItemsLabel.BackColor = System.Drawing.Color.Transparent;
            this.selectedItemsLabel.Location = new System.Drawing.Point(3, 3);
            this.selectedItemsLabel.Name = "selectedItemsLabel";
            this.selectedItemsLabel.Size = new System.Drawing.Size(338, 18);
            this.selectedItemsLabel.TabIndex = 8;
            this.selectedItemsLabel.Text = "%VisibleColumns%";
            // 
            // panel21
            // 
            this.panel21.Controls.Add(this.quickFindAllTextBox);
            this.panel21.Controls.Add(this.allItemsListBox);
            this.panel21.Controls.Add(this.addParamButton);
            this.panel21.Controls.Add(this.addAllParamsButton);
            this.panel21.Controls.Add(this.allItemsLabel);
            this.panel21.Controls.Add(this.removeAllParamsButton);
            this.panel21.Controls.Add(this.removeParamButton);
            this.panel21.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel21.Location = new System.Drawing.Point(0, 0);
            this.panel21.Name = "panel21";
            this.panel21.Size = new System.Drawing.Size(364, 414);
            this.panel21.TabIndex = 0;
            // 
            // quickFindAllTextBox
            // 
            this.quickFindAllTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.quickFindAllTextBox.CustomCopyPasteKeyHandle = false;
            this.quickFindAllTextBox.DelayedChangedEventTimeout = 500;
            this.quickFindAllTextBox.EnableDelayedChangedEvent = true;
            this.quickFindAllTextBox.Location = new System.Drawing.Point(4, 37);
            this.quickFindAllTextBox.Name = "quickFindAllTextBox";
            this.quickFindAllTextBox.Prompt = "";
            this.quickFindAllTextBox.Size = new System.Drawing.Size(273, 18);
            this.quickFindAllTextBox.TabIndex = 8;
            this.quickFindAllTextBox.TrimWhenPaste = false;
            this.quickFindAllTextBox.DelayedTextChanged += new System.EventHandler(this.quickFindAllTextBox_DelayedTextChanged);
            // 
            // allItemsListBox
            // 
            this.allItemsListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.allItemsListBox.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.allItemsListBox.Location = new System.Drawing.Point(4, 63);
            this.allItemsListBox.Name = "allItemsListBox";
            this.allItemsListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.allItemsListBox.Size = new System.Drawing.Size(273, 324);
            this.allItemsListBox.TabIndex = 1;
            this.allItemsListBox.DoubleClick += new System.EventHandler(this.addParamButton_Click);
            this.allItemsListBox.MouseLeave += new System.EventHandler(this.itemsListBox_MouseLeave);
            this.allItemsListBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.itemsListBox_MouseMove);
            // 
            // addParamButton
            // 
            this.addParamButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.addParamButton.Location = new System.Drawing.Point(283, 100);
            this.addParamButton.Name = "addParamButton";
            this.addParamButton.Size = new System.Drawing.Size(75, 23);
            this.addParamButton.TabIndex = 2;
            this.addParamButton.Text = ">";
            this.addParamButton.UseVisualStyleBackColor = false;
            this.addParamButton.Click += new System.EventHandler(this.addParamButton_Click);
            // 
            // addAllParamsButton
            // 
            this.addAllParamsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.addAllParamsButton.Location = new System.Drawing.Point(283, 129);
            this.addAllParamsButton.Name = "addAllParamsButton";
            this.addAllParamsButton.Size = new System.Drawing.Size(75, 23);
            this.addAllParamsButton.TabIndex = 3;
            this.addAllParamsButton.Text = ">>";
            this.addAllParamsButton.UseVisualStyleBackColor = false;
            this.addAllParamsButton.Click += new System.EventHandler(this.addAllParamsButton_Click);
            // 
            // allItemsLabel
            // 
            this.allItemsLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.allItemsLabel.BackColor = System.Drawing.Color.Transparent;
            this.allItemsLabel.Location = new System.Drawing.Point(3, 3);
            this.allItemsLabel.Name = "allItemsLabel";
            this.allItemsLabel.Size = new System.Drawing.Size(274, 18);
            this.allItemsLabel.TabIndex = 0;
            this.allItemsLabel.Text = "%AllColumns%";
            // 
            // removeAllParamsButton
            // 
            this.removeAllParamsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.removeAllParamsButton.Location = new System.Drawing.Point(283, 202);
            this.removeAllParamsButton.Name = "removeAllParamsButton";
            this.removeAllParamsButton.Size = new System.Drawing.Size(75, 23);
            this.removeAllParamsButton.TabIndex = 5;
            this.removeAllParamsButton.Text = "<<";
            this.removeAllParamsButton.UseVisualStyleBackColor = false;
            this.removeAllParamsButton.Click += new System.EventHandler(this.removeAllParamsButton_Click);
            // 
            // removeParamButton
            // 
            this.removeParamButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.removeParamButton.Location = new System.Drawing.Point(283, 173);
            this.removeParamButton.Name = "removeParamButton";
            this.removeParamButton.Size = new System.Drawing.Size(75, 23);
            this.removeParamButton.TabIndex = 4;
            this.removeParamButton.Text = "<";
            this.removeParamButton.UseVisualStyleBackColor = false;
            this.removeParamButton.Click += new System.EventHandler(this.removeParamButton_Click);
            // 
            // filterNodesTabPage
            // 
            this.filterNodesTabPage.Controls.Add(this.panel1);
            this.filterNodesTabPage.Location = new System.Drawing.Point(4, 29);
            this.filterNodesTabPage.Name = "filterNodesTabPage";
            this.filterNodesTabPage.Size = new System.Drawing.Size(713, 417);
            this.filterNodesTabPage.TabIndex = 1;
            this.filterNodesTabPage.Text = "%FilterBy%";
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.BackColor = System.Drawing.Color.Transparent;
            this.panel1.Controls.Add(this.panel12);
            this.panel1.Controls.Add(this.panel11);
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(708, 414);
            this.panel1.TabIndex = 4;
            this.panel1.SizeChanged += new System.EventHandler(this.panel1_SizeChanged);
            // 
            // panel12
            // 
            this.panel12.Controls.Add(this.label2);
            this.panel12.Controls.Add(this.selectedNodesListBox);
            this.panel12.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel12.Location = new System.Drawing.Point(390, 0);
            this.panel12.Name = "panel12";
            this.panel12.Size = new System.Drawing.Size(318, 414);
            this.panel12.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.Color.Transparent;
            this.label2.Location = new System.Drawing.Point(92, 18);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(135, 13);
            this.label2.TabIndex = 16;
            this.label2.Text = "%SelectedNodes_Wizard%";
            // 
            // selectedNodesListBox
            // 
            this.selectedNodesListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.selectedNodesListBox.Location = new System.Drawing.Point(6, 39);
            this.selectedNodesListBox.Name = "selectedNodesListBox";
            this.selectedNodesListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.selectedNodesListBox.Size = new System.Drawing.Size(309, 364);
            this.selectedNodesListBox.TabIndex = 10;
            // 
            // panel11
            // 
            this.panel11.Controls.Add(this.addAllAllNodesButton);
            this.panel11.Controls.Add(this.label1);
            this.panel11.Controls.Add(this.dictionaryRecords);
            this.panel11.Controls.Add(this.loadNodesFromFileButton);
            this.panel11.Controls.Add(this.addNodeButton);
            this.panel11.Controls.Add(this.addAllNodesButton);
            this.panel11.Controls.Add(this.removeAllNodesButton);
            this.panel11.Controls.Add(this.removeNodeButton);
            this.panel11.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel11.Location = new System.Drawing.Point(0, 0);
            this.panel11.Name = "panel11";
            this.panel11.Size = new System.Drawing.Size(390, 414);
            this.panel11.TabIndex = 0;
            // 
            // addAllAllNodesButton
            // 
            this.addAllAllNodesButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.addAllAllNodesButton.Location = new System.Drawing.Point(309, 100);
            this.addAllAllNodesButton.Name = "addAllAllNodesButton";
            this.addAllAllNodesButton.Size = new System.Drawing.Size(75, 23);
            this.addAllAllNodesButton.TabIndex = 18;
            this.addAllAllNodesButton.Text = ">>>";
            this.addAllAllNodesButton.UseVisualStyleBackColor = false;
            this.addAllAllNodesButton.Click += new System.EventHandler(this.addAllAllNodesButton_Click);
            this.addAllAllNodesButton.MouseEnter += new System.EventHandler(this.addAllAllNodesButton_MouseEnter);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Location = new System.Drawing.Point(4, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 13);
            this.label1.TabIndex = 15;
            this.label1.Text = "%AllNodes%";
            // 
            // dictionaryRecords
            // 
            this.dictionaryRecords.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dictionaryRecords.BackColor = System.Drawing.Color.White;
            this.dictionaryRecords.CloseAfterSelect = true;
            this.dictionaryRecords.LoadSelectedNodes = false;
            this.dictionaryRecords.Location = new System.Drawing.Point(7, 37);
            this.dictionaryRecords.Margin = new System.Windows.Forms.Padding(0);
            this.dictionaryRecords.Name = "dictionaryRecords";
            this.dictionaryRecords.ReturnTextAsAnchor = false;
            this.dictionaryRecords.ShowCheckboxes = false;
            this.dictionaryRecords.Size = new System.Drawing.Size(296, 364);
            this.dictionaryRecords.TabIndex = 0;
            // 
            // loadNodesFromFileButton
            // 
            this.loadNodesFromFileButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.loadNodesFromFileButton.Location = new System.Drawing.Point(309, 378);
            this.loadNodesFromFileButton.Name = "loadNodesFromFileButton";
            this.loadNodesFromFileButton.Size = new System.Drawing.Size(75, 23);
            this.loadNodesFromFileButton.TabIndex = 17;
            this.loadNodesFromFileButton.Text = "%LoadFromFileWizard%";
            this.loadNodesFromFileButton.UseVisualStyleBackColor = false;
            this.loadNodesFromFileButton.Click += new System.EventHandler(this.loadNodesFromFileButton_Click);
            this.loadNodesFromFileButton.MouseEnter += new System.EventHandler(this.loadNodesFromFileButton_MouseEnter);
            // 
            // addNodeButton
            // 
            this.addNodeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.addNodeButton.Location = new System.Drawing.Point(309, 131);
            this.addNodeButton.Name = "addNodeButton";
            this.addNodeButton.Size = new System.Drawing.Size(75, 23);
            this.addNodeButton.TabIndex = 11;
            this.addNodeButton.Text = ">";
            this.addNodeButton.UseVisualStyleBackColor = false;
            this.addNodeButton.Click += new System.EventHandler(this.addNodeButton_Click);
            this.addNodeButton.MouseEnter += new System.EventHandler(this.addNodeButton_MouseEnter);
            // 
            // addAllNodesButton
            // 
            this.addAllNodesButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.addAllNodesButton.Location = new System.Drawing.Point(309, 160);
            this.addAllNodesButton.Name = "addAllNodesButton";
            this.addAllNodesButton.Size = new System.Drawing.Size(75, 23);
            this.addAllNodesButton.TabIndex = 12;
            this.addAllNodesButton.Text = ">>";
            this.addAllNodesButton.UseVisualStyleBackColor = false;
            this.addAllNodesButton.Click += new System.EventHandler(this.addAllNodesButton_Click);
            this.addAllNodesButton.MouseEnter += new System.EventHandler(this.addAllNodesButton_MouseEnter);
            // 
            // removeAllNodesButton
            // 
            this.removeAllNodesButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.removeAllNodesButton.Location = new System.Drawing.Point(309, 233);
            this.removeAllNodesButton.Name = "removeAllNodesButton";
            this.removeAllNodesButton.Size = new System.Drawing.Size(75, 23);
            this.removeAllNodesButton.TabIndex = 14;
            this.removeAllNodesButton.Text = "<<";
            this.removeAllNodesButton.UseVisualStyleBackColor = false;
            this.removeAllNodesButton.Click += new System.EventHandler(this.removeAllNodesButton_Click);
            this.removeAllNodesButton.MouseEnter += new System.EventHandler(this.removeAllNodesButton_MouseEnter);
            // 
            // removeNodeButton
            // 
            this.removeNodeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.removeNodeButton.Location = new System.Drawing.Point(309, 204);
            this.removeNodeButton.Name = "removeNodeButton";
            this.removeNodeButton.Size = new System.Drawing.Size(75, 23);
            this.removeNodeButton.TabIndex = 13;
            this.removeNodeButton.Text = "<";
            this.removeNodeButton.UseVisualStyleBackColor = false;
            this.removeNodeButton.Click += new System.EventHandler(this.removeNodeButton_Click);
            this.removeNodeButton.MouseEnter += new System.EventHandler(this.removeNodeButton_MouseEnter);
            // 
            // filterByColumnsTabPage
            // 
            this.filterByColumnsTabPage.Controls.Add(this.nuiPanel);
            this.filterByColumnsTabPage.Location = new System.Drawing.Point(4, 29);
            this.filterByColumnsTabPage.Name = "filterByColumnsTabPage";
            this.filterByColumnsTabPage.Size = new System.Drawing.Size(713, 417);
            this.filterByColumnsTabPage.TabIndex = 5;
            this.filterByColumnsTabPage.Text = "%FilterByColumns%";
            // 
            // nuiPanel
            // 
            this.nuiPanel.AutoScroll = true;
            this.nuiPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nuiPanel.Location = new System.Drawing.Point(0, 0);
            this.nuiPanel.Name = "nuiPanel";
            this.nuiPanel.Size = new System.Drawing.Size(713, 417);
            this.nuiPanel.TabIndex = 0;
            this.nuiPanel.Text = "nuiPanel1";
            // 
            // editParamsTabPage
            // 
            this.editParamsTabPage.Controls.Add(this.parametersControl);
            this.editParamsTabPage.Location = new System.Drawing.Point(4, 29);
            this.editParamsTabPage.Name = "editParamsTabPage";
            this.editParamsTabPage.Size = new System.Drawing.Size(713, 417);
            this.editParamsTabPage.TabIndex = 3;
            this.editParamsTabPage.Text = "%EditParamsWizard%";
            // 
            // parametersControl
            // 
            this.parametersControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.parametersControl.Location = new System.Drawing.Point(0, 3);
            this.parametersControl.Name = "parametersControl";
            this.parametersControl.Size = new System.Drawing.Size(713, 411);
            this.parametersControl.TabIndex = 1;
            // 
            // applyTabPage
            // 
            this.applyTabPage.Controls.Add(this.saveReportButton);
            this.applyTabPage.Controls.Add(this.loggingTextBox);
            this.applyTabPage.Controls.Add(this.progressLabel);
            this.applyTabPage.Controls.Add(this.progressBar);            
            this.applyTabPage.Location = new System.Drawing.Point(4, 29);
            this.applyTabPage.Name = "applyTabPage";
            this.applyTabPage.Size = new System.Drawing.Size(713, 417);
            this.applyTabPage.TabIndex = 4;
            this.applyTabPage.Text = "%Apply%";
            // 
            // saveReportButton
            // 
            this.saveReportButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.saveReportButton.Location = new System.Drawing.Point(633, 381);
            this.saveReportButton.Name = "saveReportButton";
            this.saveReportButton.Size = new System.Drawing.Size(75, 23);
            this.saveReportButton.TabIndex = 3;
            this.saveReportButton.Text = "%SaveReportWizard%";
            this.saveReportButton.UseVisualStyleBackColor = false;
            this.saveReportButton.Click += new System.EventHandler(this.saveReportButton_Click);
            // 
            // loggingTextBox
            // 
            this.loggingTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.loggingTextBox.Location = new System.Drawing.Point(4, 79);
            this.loggingTextBox.Name = "loggingTextBox";
            this.loggingTextBox.ReadOnly = true;
            this.loggingTextBox.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this.loggingTextBox.Size = new System.Drawing.Size(704, 296);
            this.loggingTextBox.TabIndex = 2;
            this.loggingTextBox.WordWrap = false;
            // 
            // progressLabel
            // 
            this.progressLabel.AutoSize = true;
            this.progressLabel.BackColor = System.Drawing.Color.Transparent;
            this.progressLabel.Location = new System.Drawing.Point(4, 14);
            this.progressLabel.Name = "progressLabel";
            this.progressLabel.Size = new System.Drawing.Size(64, 13);
            this.progressLabel.TabIndex = 1;
            this.progressLabel.Text = "%Progress%";
            // 
            // progressBar
            // 
            this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar.Location = new System.Drawing.Point(4, 39);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(704, 24);
            this.progressBar.TabIndex = 0;
            // 
            // backButton
            // 
            this.backButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.backButton.Location = new System.Drawing.Point(479, 460);
            this.backButton.Name = "backButton";
            this.backButton.Size = new System.Drawing.Size(75, 23);
            this.backButton.TabIndex = 1;
            this.backButton.Text = "%BackButtonWizard%";
            this.backButton.UseVisualStyleBackColor = false;
            this.backButton.Click += new System.EventHandler(this.backButton_Click);
            // 
            // forwardButton
            // 
            this.forwardButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.forwardButton.Location = new System.Drawing.Point(560, 460);
            this.forwardButton.Name = "forwardButton";
            this.forwardButton.Size = new System.Drawing.Size(75, 23);
            this.forwardButton.TabIndex = 0;
            this.forwardButton.Text = "%ForwardButtonWizard%";
            this.forwardButton.UseVisualStyleBackColor = false;
            this.forwardButton.Click += new System.EventHandler(this.forwardButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(641, 460);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "%DialogCancel%";
            this.cancelButton.UseVisualStyleBackColor = false;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // nDecorator1
            // 
            this.nDecorator1.Controls.Add(this.tabControl);
            this.nDecorator1.Controls.Add(this.cancelButton);
            this.nDecorator1.Controls.Add(this.backButton);
            this.nDecorator1.Controls.Add(this.forwardButton);
            this.nDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nDecorator1.Location = new System.Drawing.Point(0, 0);
            this.nDecorator1.Name = "nDecorator1";
            this.nDecorator1.Size = new System.Drawing.Size(729, 495);
            this.nDecorator1.TabIndex = 0;
            this.nDecorator1.Text = "nDecorator1";
            // 
            // formTooltip
            // 
            this.formTooltip.Content.AutoSizeMask = ((Nevron.UI.AutoSizeMask)((Nevron.UI.AutoSizeMask.Width | Nevron.UI.AutoSizeMask.Height)));
            this.formTooltip.Content.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this.formTooltip.Content.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.formTooltip.Content.TreatAsOneEntity = false;
            this.formTooltip.Heading.AutoSizeMask = ((Nevron.UI.AutoSizeMask)((Nevron.UI.AutoSizeMask.Width | Nevron.UI.AutoSizeMask.Height)));
            this.formTooltip.Heading.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this.formTooltip.Heading.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.formTooltip.Heading.TreatAsOneEntity = false;
            this.formTooltip.HideDelay = 100;
            this.formTooltip.ShowDelay = 700;
            // 
            // MultipleEditDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(729, 495);
            this.CloseButton = false;
            this.ControlBox = true;
            this.Controls.Add(this.nDecorator1);
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.MinimumSize = new System.Drawing.Size(550, 500);
            this.Name = "MultipleEditDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ControlBox = false;
            this.Text = "%MultipleEditCaption%";
            this.tabControl.ResumeLayout(false);
            this.selectParamsTabPage.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel22.ResumeLayout(false);
            this.panel21.ResumeLayout(false);
            this.filterNodesTabPage.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel12.ResumeLayout(false);
            this.panel12.PerformLayout();
            this.panel11.ResumeLayout(false);
            this.panel11.PerformLayout();
            this.filterByColumnsTabPage.ResumeLayout(false);
            this.editParamsTabPage.ResumeLayout(false);
            this.applyTabPage.ResumeLayout(false);
            this.applyTabPage.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
            this.nDecorator1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private const int startPositionButtonOffset = 3;
        private const int pageNodeSize = 200;

        private Nevron.UI.WinForm.Controls.NTabControl tabControl;
        private Nevron.UI.WinForm.Controls.NButton backButton;
        private Nevron.UI.WinForm.Controls.NButton forwardButton;
        private Nevron.UI.WinForm.Controls.NButton cancelButton;
        private Nevron.UI.WinForm.Controls.NDecorator nDecorator1;
        private Nevron.UI.WinForm.Controls.NTooltip formTooltip;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel12;
        private System.Windows.Forms.Panel panel11;
        private Nevron.UI.WinForm.Controls.NTabPage filterNodesTabPage;
        private Lanlara.XmlGrid.DictionaryRecordsControl dictionaryRecords;
        private Nevron.UI.WinForm.Controls.NListBox selectedNodesListBox;
        private Nevron.UI.WinForm.Controls.NButton addNodeButton;
        private Nevron.UI.WinForm.Controls.NButton addAllNodesButton;
        private Nevron.UI.WinForm.Controls.NButton removeAllNodesButton;
        private Nevron.UI.WinForm.Controls.NButton removeNodeButton;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private Nevron.UI.WinForm.Controls.NTabPage selectParamsTabPage;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Panel panel22;
        private System.Windows.Forms.Panel panel21;
        private Lanlara.Xml.TextBoxWithPrompt quickFindVisibleTextBox;
        private Nevron.UI.WinForm.Controls.NListBox selectedItemsListBox;
        private System.Windows.Forms.Label selectedItemsLabel;
        private Lanlara.Xml.TextBoxWithPrompt quickFindAllTextBox;
        private Nevron.UI.WinForm.Controls.NListBox allItemsListBox;
        private Nevron.UI.WinForm.Controls.NButton addParamButton;
        private Nevron.UI.WinForm.Controls.NButton addAllParamsButton;
        private System.Windows.Forms.Label allItemsLabel;
        private Nevron.UI.WinForm.Controls.NButton removeAllParamsButton;
        private Nevron.UI.WinForm.Controls.NButton removeParamButton;
        private Nevron.UI.WinForm.Controls.NTabPage editParamsTabPage;
        private Lanlara.Xml.UI.MultiNodesParametersSetControl parametersControl;
        private Nevron.UI.WinForm.Controls.NTabPage applyTabPage;
        private System.Windows.Forms.Label progressLabel;
        private Nevron.UI.WinForm.Controls.NProgressBar progressBar;
        private Nevron.UI.WinForm.Controls.NRichTextBox loggingTextBox;
        private Nevron.UI.WinForm.Controls.NButton saveReportButton;
        private Nevron.UI.WinForm.Controls.NButton loadNodesFromFileButton;
    	private Nevron.UI.WinForm.Controls.NButton addAllAllNodesButton;
        private Nevron.UI.WinForm.Controls.NTabPage filterByColumnsTabPage;
        private Nevron.UI.WinForm.Controls.NUIPanel nuiPanel;
    }
}
