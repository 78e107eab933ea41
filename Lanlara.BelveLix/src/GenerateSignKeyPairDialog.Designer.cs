namespace Lanlara.BelveLix
{
    partial class GenerateSignKeyPairDialog
    {
        private System.ComponentModel.IContainer components = null;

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
            this.nDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            this.exportKeysButton = new Nevron.UI.WinForm.Controls.NButton();
            this.label1 = new System.Windows.Forms.Label();
            this.folderOptionButton = new Nevron.UI.WinForm.Controls.NOptionButton();
            this.exitButton = new Nevron.UI.WinForm.Controls.NButton();
            this.generateButton = new Nevron.UI.WinForm.Controls.NButton();
            this.nTooltip = new Nevron.UI.WinForm.Controls.NTooltip();
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
            this.nDecorator1.SuspendLayout();
            this.SuspendLayout();
            // 
            // nDecorator1
            // 
            this.nDecorator1.Controls.Add(this.exportKeysButton);
            this.nDecorator1.Controls.Add(this.label1);
            this.nDecorator1.Controls.Add(this.folderOptionButton);
            this.nDecorator1.Controls.Add(this.exitButton);
            this.nDecorator1.Controls.Add(this.generateButton);
            this.nDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nDecorator1.Location = new System.Drawing.Point(0, 0);
            this.nDecorator1.Name = "nDecorator1";
            this.nDecorator1.Size = new System.Drawing.Size(283, 184);
            this.nDecorator1.TabIndex = 0;
            this.nDecorator1.Text = "nDecorator1";
            // 
            // exportKeysButton
            // 
            this.exportKeysButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.exportKeysButton.Location = new System.Drawing.Point(12, 104);
            this.exportKeysButton.Name = "exportKeysButton";
            this.exportKeysButton.Size = new System.Drawing.Size(259, 23);
            this.exportKeysButton.TabIndex = 4;
            this.exportKeysButton.Text = "%ExportSignKeyPair_BRAVADOR%";
            this.exportKeysButton.UseVisualStyleBackColor = false;
            this.exportKeysButton.Click += new System.EventHandler(this.exportKeysButton_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Location = new System.Drawing.Point(12, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(121, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "%FolderForKeys_BRAVADOR%";
            // 
            // folderOptionButton
            // 
            this.folderOptionButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.folderOptionButton.ArrowWidth = 14;
            this.folderOptionButton.Location = new System.Drawing.Point(12, 33);
            this.folderOptionButton.Name = "folderOptionButton";
            this.folderOptionButton.Size = new System.Drawing.Size(259, 23);
            this.folderOptionButton.TabIndex = 1;
            this.folderOptionButton.UseVisualStyleBackColor = false;
            this.folderOptionButton.ArrowClick += new System.EventHandler(this.folderOptionButton_Click);
            this.folderOptionButton.Click += new System.EventHandler(this.folderOptionButton_Click);
            this.folderOptionButton.MouseHover += new System.EventHandler(this.folderOptionButton_MouseHover);
            // 
            // exitButton
            // 
            this.exitButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.exitButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.exitButton.Location = new System.Drawing.Point(12, 149);
            this.exitButton.Name = "exitButton";
            this.exitButton.Size = new System.Drawing.Size(259, 23);
            this.exitButton.TabIndex = 3;
            this.exitButton.Text = "%MenuFileExit%";
            this.exitButton.UseVisualStyleBackColor = false;
            this.exitButton.Click += new System.EventHandler(this.exitButton_Click);
            // 
            // generateButton
            // 
            this.generateButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.generateButton.Location = new System.Drawing.Point(12, 75);
            this.generateButton.Name = "generateButton";
            this.generateButton.Size = new System.Drawing.Size(259, 23);
            this.generateButton.TabIndex = 2;
            this.generateButton.Text = "%GenerateSignKeyPair_BRAVADOR%";
            this.generateButton.UseVisualStyleBackColor = false;
            this.generateButton.Click += new System.EventHandler(this.generateButton_Click);
            // 
            // nTooltip
            // 
            this.nTooltip.Content.AutoSizeMask = ((Nevron.UI.AutoSizeMask)((Nevron.UI.AutoSizeMask.Width | Nevron.UI.AutoSizeMask.Height)));
            this.nTooltip.Content.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this.nTooltip.Content.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.nTooltip.Content.TreatAsOneEntity = false;
            this.nTooltip.Heading.AutoSizeMask = ((Nevron.UI.AutoSizeMask)((Nevron.UI.AutoSizeMask.Width | Nevron.UI.AutoSizeMask.Height)));
            this.nTooltip.Heading.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this.nTooltip.Heading.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.nTooltip.Heading.TreatAsOneEntity = false;
            this.nTooltip.HideDelay = 100;
            this.nTooltip.ShowDelay = 700;
            // 
            // GenerateSignKeyPairDialog
            // 
            this.AcceptButton = this.exitButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(283, 184);
            this.Controls.Add(this.nDecorator1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "GenerateSignKeyPairDialog";
            this.ShowCaptionImage = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Sizable = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "%GenerateSignKeyPairDialogCaption_BRAVADOR%";
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
            this.nDecorator1.ResumeLayout(false);
            this.nDecorator1.PerformLayout();
            this.ResumeLayout(false);
        }

        private Nevron.UI.WinForm.Controls.NDecorator nDecorator1;
        private Nevron.UI.WinForm.Controls.NButton exitButton;
        private Nevron.UI.WinForm.Controls.NButton generateButton;
        private System.Windows.Forms.Label label1;
        private Nevron.UI.WinForm.Controls.NOptionButton folderOptionButton;
        private Nevron.UI.WinForm.Controls.NTooltip nTooltip;
        private Nevron.UI.WinForm.Controls.NButton exportKeysButton;
    }
}
