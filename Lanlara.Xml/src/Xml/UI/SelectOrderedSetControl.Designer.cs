namespace Lanlara.Xml.UI
{
	partial class SelectOrderedSetControl
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.panel1 = new System.Windows.Forms.Panel();
			this.panel3 = new System.Windows.Forms.Panel();
			this.selectedItemsListBox = new Nevron.UI.WinForm.Controls.NListBox();
			this.quickFindVisibleTextBox = new Lanlara.Xml.TextBoxWithPrompt();
			this.selectedItemsLabel = new System.Windows.Forms.Label();
			this.panel2 = new System.Windows.Forms.Panel();
			this.addAllAllButton = new Nevron.UI.WinForm.Controls.NButton();
			this.quickFindAllTextBox = new Lanlara.Xml.TextBoxWithPrompt();
			this.allItemsListBox = new Nevron.UI.WinForm.Controls.NListBox();
			this.addItemButton = new Nevron.UI.WinForm.Controls.NButton();
			this.moveDownButton = new Nevron.UI.WinForm.Controls.NButton();
			this.addAllItemsButton = new Nevron.UI.WinForm.Controls.NButton();
			this.moveUpButton = new Nevron.UI.WinForm.Controls.NButton();
			this.allItemsLabel = new System.Windows.Forms.Label();
			this.removeAllItemsButton = new Nevron.UI.WinForm.Controls.NButton();
			this.removeItemButton = new Nevron.UI.WinForm.Controls.NButton();
			this.tooltip = new Nevron.UI.WinForm.Controls.NTooltip();
			this.panel1.SuspendLayout();
			this.panel3.SuspendLayout();
			this.panel2.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.panel1.BackColor = System.Drawing.Color.Transparent;
			this.panel1.Controls.Add(this.panel3);
			this.panel1.Controls.Add(this.panel2);
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(740, 534);
			this.panel1.TabIndex = 17;
			// 
			// panel3
			// 
			this.panel3.Controls.Add(this.selectedItemsListBox);
			this.panel3.Controls.Add(this.quickFindVisibleTextBox);
			this.panel3.Controls.Add(this.selectedItemsLabel);
			this.panel3.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel3.Location = new System.Drawing.Point(374, 0);
			this.panel3.Name = "panel3";
			this.panel3.Size = new System.Drawing.Size(366, 534);
			this.panel3.TabIndex = 1;
			// 
			// selectedItemsListBox
			// 
			this.selectedItemsListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.selectedItemsListBox.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.selectedItemsListBox.Location = new System.Drawing.Point(0, 60);
			this.selectedItemsListBox.Name = "selectedItemsListBox";
			this.selectedItemsListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
			this.selectedItemsListBox.Size = new System.Drawing.Size(363, 464);
			this.selectedItemsListBox.TabIndex = 2;
			this.selectedItemsListBox.DoubleClick += new System.EventHandler(this.selectedItemsListBox_DoubleClick);
			this.selectedItemsListBox.Enter += new System.EventHandler(this.selectedItemsListBox_Enter);
			// 
			// quickFindVisibleTextBox
			// 
			this.quickFindVisibleTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.quickFindVisibleTextBox.CustomCopyPasteKeyHandle = false;
			this.quickFindVisibleTextBox.DelayedChangedEventTimeout = 500;
			this.quickFindVisibleTextBox.EnableDelayedChangedEvent = true;
			this.quickFindVisibleTextBox.Location = new System.Drawing.Point(0, 26);
			this.quickFindVisibleTextBox.Name = "quickFindVisibleTextBox";
			this.quickFindVisibleTextBox.Prompt = "";
			this.quickFindVisibleTextBox.Size = new System.Drawing.Size(363, 18);
			this.quickFindVisibleTextBox.TabIndex = 1;
			this.quickFindVisibleTextBox.TrimWhenPaste = false;
			this.quickFindVisibleTextBox.DelayedTextChanged += new System.EventHandler(this.quickFindVisibleTextBox_DelayedTextChanged);
			// 
			// selectedItemsLabel
			// 
			this.selectedItemsLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.selectedItemsLabel.BackColor = System.Drawing.Color.Transparent;
			this.selectedItemsLabel.Location = new System.Drawing.Point(0, 5);
			this.selectedItemsLabel.Name = "selectedItemsLabel";
			this.selectedItemsLabel.Size = new System.Drawing.Size(360, 18);
			this.selectedItemsLabel.TabIndex = 0;
			// 
			// panel2
			// 
			this.panel2.Controls.Add(this.addAllAllButton);
			this.panel2.Controls.Add(this.quickFindAllTextBox);
			this.panel2.Controls.Add(this.allItemsListBox);
			this.panel2.Controls.Add(this.addItemButton);
			this.panel2.Controls.Add(this.moveDownButton);
			this.panel2.Controls.Add(this.addAllItemsButton);
			this.panel2.Controls.Add(this.moveUpButton);
			this.panel2.Controls.Add(this.allItemsLabel);
			this.panel2.Controls.Add(this.removeAllItemsButton);
			this.panel2.Controls.Add(this.removeItemButton);
			this.panel2.Dock = System.Windows.Forms.DockStyle.Left;
			this.panel2.Location = new System.Drawing.Point(0, 0);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(374, 534);
			this.panel2.TabIndex = 0;
			// 
			// addAllAllButton
			// 
			this.addAllAllButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.addAllAllButton.Location = new System.Drawing.Point(293, 90);
			this.addAllAllButton.Name = "addAllAllButton";
			this.addAllAllButton.Size = new System.Drawing.Size(75, 23);
			this.addAllAllButton.TabIndex = 9;
			this.addAllAllButton.Text = ">>>";
			this.addAllAllButton.Visible = false;
			this.addAllAllButton.Click += new System.EventHandler(this.addAllAllButton_Click);
			this.addAllAllButton.MouseEnter += new System.EventHandler(this.addAllAllButton_MouseEnter);
			// 
			// quickFindAllTextBox
			// 
			this.quickFindAllTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.quickFindAllTextBox.CustomCopyPasteKeyHandle = false;
			this.quickFindAllTextBox.DelayedChangedEventTimeout = 500;
			this.quickFindAllTextBox.EnableDelayedChangedEvent = true;
			this.quickFindAllTextBox.Location = new System.Drawing.Point(4, 26);
			this.quickFindAllTextBox.Name = "quickFindAllTextBox";
			this.quickFindAllTextBox.Prompt = "";
			this.quickFindAllTextBox.Size = new System.Drawing.Size(283, 18);
			this.quickFindAllTextBox.TabIndex = 1;
			this.quickFindAllTextBox.TrimWhenPaste = false;
			this.quickFindAllTextBox.DelayedTextChanged += new System.EventHandler(this.quickFindAllTextBox_DelayedTextChanged);
			// 
			// allItemsListBox
			// 
			this.allItemsListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.allItemsListBox.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.allItemsListBox.Location = new System.Drawing.Point(4, 60);
			this.allItemsListBox.Name = "allItemsListBox";
			this.allItemsListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
			this.allItemsListBox.Size = new System.Drawing.Size(283, 464);
			this.allItemsListBox.TabIndex = 2;
			this.allItemsListBox.SelectedIndexChanged += new System.EventHandler(this.allItemsListBox_SelectedIndexChanged);
			this.allItemsListBox.DoubleClick += new System.EventHandler(this.allItemsListBox_DoubleClick);
			this.allItemsListBox.Enter += new System.EventHandler(this.allItemsListBox_Enter);
			// 
			// addItemButton
			// 
			this.addItemButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.addItemButton.Location = new System.Drawing.Point(293, 119);
			this.addItemButton.Name = "addItemButton";
			this.addItemButton.Size = new System.Drawing.Size(75, 23);
			this.addItemButton.TabIndex = 3;
			this.addItemButton.Text = ">";
			this.addItemButton.UseVisualStyleBackColor = false;
			this.addItemButton.Click += new System.EventHandler(this.addItemButton_Click);
			this.addItemButton.MouseEnter += new System.EventHandler(this.addItemButton_MouseEnter);
			// 
			// moveDownButton
			// 
			this.moveDownButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.moveDownButton.Enabled = false;
			this.moveDownButton.Location = new System.Drawing.Point(293, 323);
			this.moveDownButton.Name = "moveDownButton";
			this.moveDownButton.Size = new System.Drawing.Size(75, 23);
			this.moveDownButton.TabIndex = 8;
			this.moveDownButton.Text = "%MoveDown_Nevron%";
			this.moveDownButton.UseVisualStyleBackColor = false;
			this.moveDownButton.Click += new System.EventHandler(this.moveDownButton_Click);
			this.moveDownButton.MouseEnter += new System.EventHandler(this.moveDownButton_MouseEnter);
			// 
			// addAllItemsButton
			// 
			this.addAllItemsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.addAllItemsButton.Location = new System.Drawing.Point(293, 148);
			this.addAllItemsButton.Name = "addAllItemsButton";
			this.addAllItemsButton.Size = new System.Drawing.Size(75, 23);
			this.addAllItemsButton.TabIndex = 4;
			this.addAllItemsButton.Text = ">>";
			this.addAllItemsButton.UseVisualStyleBackColor = false;
			this.addAllItemsButton.Click += new System.EventHandler(this.addAllItemsButton_Click);
			this.addAllItemsButton.MouseEnter += new System.EventHandler(this.addAllItemsButton_MouseEnter);
			// 
			// moveUpButton
			// 
			this.moveUpButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.moveUpButton.Enabled = false;
			this.moveUpButton.Location = new System.Drawing.Point(293, 294);
			this.moveUpButton.Name = "moveUpButton";
			this.moveUpButton.Size = new System.Drawing.Size(75, 23);
			this.moveUpButton.TabIndex = 7;
			this.moveUpButton.Text = "%MoveUp_Nevron%";
			this.moveUpButton.UseVisualStyleBackColor = false;
			this.moveUpButton.Click += new System.EventHandler(this.moveUpButton_Click);
			this.moveUpButton.MouseEnter += new System.EventHandler(this.moveUpButton_MouseEnter);
			// 
			// allItemsLabel
			// 
			this.allItemsLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.allItemsLabel.BackColor = System.Drawing.Color.Transparent;
			this.allItemsLabel.Location = new System.Drawing.Point(3, 5);
			this.allItemsLabel.Name = "allItemsLabel";
			this.allItemsLabel.Size = new System.Drawing.Size(284, 18);
			this.allItemsLabel.TabIndex = 0;
			// 
			// removeAllItemsButton
			// 
			this.removeAllItemsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.removeAllItemsButton.Location = new System.Drawing.Point(293, 221);
			this.removeAllItemsButton.Name = "removeAllItemsButton";
			this.removeAllItemsButton.Size = new System.Drawing.Size(75, 23);
			this.removeAllItemsButton.TabIndex = 6;
			this.removeAllItemsButton.Text = "<<";
			this.removeAllItemsButton.UseVisualStyleBackColor = false;
			this.removeAllItemsButton.Click += new System.EventHandler(this.removeAllItemsButton_Click);
			this.removeAllItemsButton.MouseEnter += new System.EventHandler(this.removeAllItemsButton_MouseEnter);
			// 
			// removeItemButton
			// 
			this.removeItemButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.removeItemButton.Location = new System.Drawing.Point(293, 192);
			this.removeItemButton.Name = "removeItemButton";
			this.removeItemButton.Size = new System.Drawing.Size(75, 23);
			this.removeItemButton.TabIndex = 5;
			this.removeItemButton.Text = "<";
			this.removeItemButton.UseVisualStyleBackColor = false;
			this.removeItemButton.Click += new System.EventHandler(this.removeItemButton_Click);
			this.removeItemButton.MouseEnter += new System.EventHandler(this.removeItemButton_MouseEnter);
			// 
			// tooltip
			// 
			// 
			// 
			// 
			this.tooltip.Content.AutoSizeMask = ((Nevron.UI.AutoSizeMask)((Nevron.UI.AutoSizeMask.Width | Nevron.UI.AutoSizeMask.Height)));
			this.tooltip.Content.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.tooltip.Content.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.tooltip.Content.TreatAsOneEntity = false;
			// 
			// 
			// 
			this.tooltip.Heading.AutoSizeMask = ((Nevron.UI.AutoSizeMask)((Nevron.UI.AutoSizeMask.Width | Nevron.UI.AutoSizeMask.Height)));
			this.tooltip.Heading.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.tooltip.Heading.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.tooltip.Heading.TreatAsOneEntity = false;
			this.tooltip.HideDelay = 100;
			this.tooltip.ShowDelay = 700;
			// 
			// SelectOrderedSetControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.panel1);
			this.Name = "SelectOrderedSetControl";
			this.Size = new System.Drawing.Size(743, 537);
			this.Load += new System.EventHandler(this.SelectOrderedSetControl_Load);
			this.SizeChanged += new System.EventHandler(this.SelectOrderedSetControl_SizeChanged);
			this.panel1.ResumeLayout(false);
			this.panel3.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel3;
		private Nevron.UI.WinForm.Controls.NListBox selectedItemsListBox;
		private TextBoxWithPrompt quickFindVisibleTextBox;
		private System.Windows.Forms.Label selectedItemsLabel;
		private System.Windows.Forms.Panel panel2;
		private TextBoxWithPrompt quickFindAllTextBox;
		private Nevron.UI.WinForm.Controls.NListBox allItemsListBox;
		private Nevron.UI.WinForm.Controls.NButton addItemButton;
		private Nevron.UI.WinForm.Controls.NButton moveDownButton;
		private Nevron.UI.WinForm.Controls.NButton addAllItemsButton;
		private Nevron.UI.WinForm.Controls.NButton moveUpButton;
		private System.Windows.Forms.Label allItemsLabel;
		private Nevron.UI.WinForm.Controls.NButton removeAllItemsButton;
		private Nevron.UI.WinForm.Controls.NButton removeItemButton;
		private Nevron.UI.WinForm.Controls.NButton addAllAllButton;
		private Nevron.UI.WinForm.Controls.NTooltip tooltip;
	}
}
