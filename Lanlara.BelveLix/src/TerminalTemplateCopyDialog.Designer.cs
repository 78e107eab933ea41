namespace Lanlara.BelveLix
{
    using System.Drawing;
    using System.Windows.Forms;
    using Nevron.UI.WinForm.Controls;
    using Lanlara.Xml.UI;

    partial class TerminalTemplateCopyDialog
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
            this.nDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            this.startButton = new Nevron.UI.WinForm.Controls.NButton();
            this.loggingTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
            this.nGroupBox1 = new Nevron.UI.WinForm.Controls.NGroupBox();
            this.selectFilesRadioButton = new Nevron.UI.WinForm.Controls.NRadioButton();
            this.selectButton = new Nevron.UI.WinForm.Controls.NButton();
            this.selectFolderRadioButton = new Nevron.UI.WinForm.Controls.NRadioButton();
            this.okButton = new Nevron.UI.WinForm.Controls.NButton();
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
            this.nDecorator1.SuspendLayout();
            this.nGroupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // nDecorator1
            // 
            this.nDecorator1.Controls.Add(this.startButton);
            this.nDecorator1.Controls.Add(this.loggingTextBox);
            this.nDecorator1.Controls.Add(this.nGroupBox1);
            this.nDecorator1.Controls.Add(this.okButton);
            this.nDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nDecorator1.Location = new System.Drawing.Point(0, 0);
            this.nDecorator1.Name = "nDecorator1";
            this.nDecorator1.Size = new System.Drawing.Size(405, 348);
            this.nDecorator1.TabIndex = 0;
            this.nDecorator1.Text = "nDecorator1";
            // 
            // startButton
            // 
            this.startButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.startButton.Enabled = false;
            this.startButton.Location = new System.Drawing.Point(320, 70);
            this.startButton.Name = "startButton";
            this.startButton.Size = new System.Drawing.Size(75, 23);
            this.startButton.TabIndex = 2;
            this.startButton.Text = "%Start_BRAVADOR%";
            this.startButton.UseVisualStyleBackColor = false;
            this.startButton.Click += new System.EventHandler(this.startButton_Click);
            // 
            // loggingTextBox
            // 
            this.loggingTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.loggingTextBox.Location = new System.Drawing.Point(4, 70);
            this.loggingTextBox.Multiline = true;
            this.loggingTextBox.Name = "loggingTextBox";
            this.loggingTextBox.ReadOnly = true;
            this.loggingTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.loggingTextBox.Size = new System.Drawing.Size(301, 266);
            this.loggingTextBox.TabIndex = 1;
            // 
            // nGroupBox1
            // 
            this.nGroupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.nGroupBox1.BackColor = System.Drawing.Color.Transparent;
            this.nGroupBox1.Controls.Add(this.selectFilesRadioButton);
            this.nGroupBox1.Controls.Add(this.selectButton);
            this.nGroupBox1.Controls.Add(this.selectFolderRadioButton);
            this.nGroupBox1.Location = new System.Drawing.Point(4, 4);
            this.nGroupBox1.Name = "nGroupBox1";
            this.nGroupBox1.Size = new System.Drawing.Size(397, 60);
            this.nGroupBox1.Style = Nevron.UI.WinForm.Controls.GroupBoxStyle.OfficeXP;
            this.nGroupBox1.TabIndex = 0;
            this.nGroupBox1.TabStop = false;
            // 
            // selectFilesRadioButton
            // 
            this.selectFilesRadioButton.AutoSize = true;
            this.selectFilesRadioButton.ButtonProperties.BorderOffset = 2;
            this.selectFilesRadioButton.Location = new System.Drawing.Point(6, 31);
            this.selectFilesRadioButton.Name = "selectFilesRadioButton";
            this.selectFilesRadioButton.Size = new System.Drawing.Size(123, 17);
            this.selectFilesRadioButton.TabIndex = 1;
            this.selectFilesRadioButton.Text = "%SelectFiles_BRAVADOR%";
            this.selectFilesRadioButton.TransparentBackground = true;
            this.selectFilesRadioButton.UseVisualStyleBackColor = false;
            // 
            // selectButton
            // 
            this.selectButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.selectButton.Location = new System.Drawing.Point(368, 14);
            this.selectButton.Name = "selectButton";
            this.selectButton.Size = new System.Drawing.Size(23, 23);
            this.selectButton.TabIndex = 2;
            this.selectButton.Text = "...";
            this.selectButton.UseVisualStyleBackColor = false;
            this.selectButton.Click += new System.EventHandler(this.selectButton_Click);
            // 
            // selectFolderRadioButton
            // 
            this.selectFolderRadioButton.AutoSize = true;
            this.selectFolderRadioButton.ButtonProperties.BorderOffset = 2;
            this.selectFolderRadioButton.Checked = true;
            this.selectFolderRadioButton.Location = new System.Drawing.Point(6, 8);
            this.selectFolderRadioButton.Name = "selectFolderRadioButton";
            this.selectFolderRadioButton.Size = new System.Drawing.Size(131, 17);
            this.selectFolderRadioButton.TabIndex = 0;
            this.selectFolderRadioButton.TabStop = true;
            this.selectFolderRadioButton.Text = "%SelectFolder_BRAVADOR%";
            this.selectFolderRadioButton.TransparentBackground = true;
            this.selectFolderRadioButton.UseVisualStyleBackColor = false;
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(320, 313);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 3;
            this.okButton.Text = "%MenuFileExit%";
            this.okButton.UseVisualStyleBackColor = false;
            // 
            // TerminalTemplateCopyDialog
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(405, 348);
            this.Controls.Add(this.nDecorator1);
            this.Name = "TerminalTemplateCopyDialog";
            this.ShowCaptionImage = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "%TerminalTemplateCopyDialog_BRAVADOR%";
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
            this.nDecorator1.ResumeLayout(false);
            this.nGroupBox1.ResumeLayout(false);
            this.nGroupBox1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private NDecorator nDecorator1;
        private NGroupBox nGroupBox1;
        private NRadioButton selectFilesRadioButton;
        private NButton selectButton;
        private NRadioButton selectFolderRadioButton;
        private NButton okButton;
        private NButton startButton;
        private NTextBox loggingTextBox;
    }
}
