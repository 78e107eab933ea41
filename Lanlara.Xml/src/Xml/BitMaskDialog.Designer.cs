namespace Lanlara.Xml
{
    partial class BitMaskDialog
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.tabControl = new Nevron.UI.WinForm.Controls.NTabControl();
            this.ok = new Nevron.UI.WinForm.Controls.NButton();
            this.cancel = new Nevron.UI.WinForm.Controls.NButton();
            this.nDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            this.nGroupBox1 = new Nevron.UI.WinForm.Controls.NGroupBox();
            this.valueMaskedTextBox = new Nevron.UI.WinForm.Controls.NMaskedTextBox();
            this.clearButton = new Nevron.UI.WinForm.Controls.NButton();
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
            this.nDecorator1.SuspendLayout();
            this.nGroupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl.CloseTabOnMiddleClick = false;
            this.tabControl.Location = new System.Drawing.Point(3, 3);
            this.tabControl.Name = "tabControl";
            this.tabControl.Padding = new System.Windows.Forms.Padding(4, 24, 4, 4);
            this.tabControl.Selectable = true;
            this.tabControl.SelectedIndex = -1;
            this.tabControl.Size = new System.Drawing.Size(630, 248);
            this.tabControl.TabIndex = 0;
            // 
            // ok
            // 
            this.ok.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ok.Location = new System.Drawing.Point(477, 309);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(75, 23);
            this.ok.TabIndex = 1;
            this.ok.Text = "%DialogOk%";
            this.ok.UseVisualStyleBackColor = false;
            // 
            // cancel
            // 
            this.cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancel.Location = new System.Drawing.Point(559, 309);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(75, 23);
            this.cancel.TabIndex = 2;
            this.cancel.Text = "%DialogCancel%";
            this.cancel.UseVisualStyleBackColor = false;
            // 
            // nDecorator1
            // 
            this.nDecorator1.Controls.Add(this.nGroupBox1);
            this.nDecorator1.Controls.Add(this.clearButton);
            this.nDecorator1.Controls.Add(this.tabControl);
            this.nDecorator1.Controls.Add(this.cancel);
            this.nDecorator1.Controls.Add(this.ok);
            this.nDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nDecorator1.Location = new System.Drawing.Point(0, 0);
            this.nDecorator1.Name = "nDecorator1";
            this.nDecorator1.Size = new System.Drawing.Size(638, 344);
            this.nDecorator1.TabIndex = 3;
            this.nDecorator1.Text = "nuiPanel1";
            // 
            // nGroupBox1
            // 
            this.nGroupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.nGroupBox1.Controls.Add(this.valueMaskedTextBox);
            this.nGroupBox1.Location = new System.Drawing.Point(4, 257);
            this.nGroupBox1.Name = "nGroupBox1";
            this.nGroupBox1.Size = new System.Drawing.Size(629, 41);
            this.nGroupBox1.Style = default(Nevron.UI.WinForm.Controls.GroupBoxStyle);
            this.nGroupBox1.TabIndex = 5;
            this.nGroupBox1.TabStop = false;
            this.nGroupBox1.Text = "%Value%";
            // 
            // valueMaskedTextBox
            // 
            this.valueMaskedTextBox.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.valueMaskedTextBox.Location = new System.Drawing.Point(8, 17);
            this.valueMaskedTextBox.Name = "valueMaskedTextBox";
            this.valueMaskedTextBox.Size = new System.Drawing.Size(100, 20);
            this.valueMaskedTextBox.TabIndex = 5;
            this.valueMaskedTextBox.TextChanged += new System.EventHandler(this.valueMaskedTextBox_TextChanged);
            // 
            // clearButton
            // 
            this.clearButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.clearButton.DialogResult = System.Windows.Forms.DialogResult.Abort;
            this.clearButton.Location = new System.Drawing.Point(4, 309);
            this.clearButton.Name = "clearButton";
            this.clearButton.Size = new System.Drawing.Size(108, 23);
            this.clearButton.TabIndex = 3;
            this.clearButton.Text = "%ClearAndExit%";
            this.clearButton.UseVisualStyleBackColor = false;
            this.clearButton.Visible = false;
            // 
            // BitMaskDialog
            // 
            this.AcceptButton = this.ok;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancel;
            this.ClientSize = new System.Drawing.Size(638, 344);
            this.Controls.Add(this.nDecorator1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "BitMaskDialog";
            this.ShowInTaskbar = false;
            this.Sizable = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Load += new System.EventHandler(this.BitMaskDialog_Load);
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
            this.nDecorator1.ResumeLayout(false);
            this.nGroupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private Nevron.UI.WinForm.Controls.NTabControl tabControl;
        private Nevron.UI.WinForm.Controls.NButton ok;
        private Nevron.UI.WinForm.Controls.NButton cancel;
        private Nevron.UI.WinForm.Controls.NDecorator nDecorator1;
        private Nevron.UI.WinForm.Controls.NButton clearButton;
        private Nevron.UI.WinForm.Controls.NGroupBox nGroupBox1;
        private Nevron.UI.WinForm.Controls.NMaskedTextBox valueMaskedTextBox;
    }
}
