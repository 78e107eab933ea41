using System.Drawing;
using System.Windows.Forms;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.BelveLix
{
    partial class SelectSoftProductDialog
    {
        private System.ComponentModel.IContainer components;
        private NDecorator nDecorator1;
        private NComboBox softProductComboBox;
        private NButton cancelButton;
        private NButton okButton;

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
            this.nDecorator1 = new NDecorator();
            this.cancelButton = new NButton();
            this.okButton = new NButton();
            this.softProductComboBox = new NComboBox();
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
            this.nDecorator1.SuspendLayout();
            this.SuspendLayout();
            // 
            // nDecorator1
            // 
            this.nDecorator1.Controls.Add(this.cancelButton);
            this.nDecorator1.Controls.Add(this.okButton);
            this.nDecorator1.Controls.Add(this.softProductComboBox);
            this.nDecorator1.Dock = DockStyle.Fill;
            this.nDecorator1.Location = new Point(0, 0);
            this.nDecorator1.Name = "nDecorator1";
            this.nDecorator1.Size = new Size(247, 91);
            this.nDecorator1.TabIndex = 0;
            this.nDecorator1.Text = "nDecorator1";
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(160, 51);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "%DialogCancel%";
            this.cancelButton.UseVisualStyleBackColor = false;
            // 
            // okButton
            // 
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new Point(79, 51);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(75, 23);
            this.okButton.TabIndex = 1;
            this.okButton.Text = "%DialogOk%";
            this.okButton.UseVisualStyleBackColor = false;
            // 
            // softProductComboBox
            // 
            this.softProductComboBox.Location = new Point(12, 12);
            this.softProductComboBox.Name = "softProductComboBox";
            this.softProductComboBox.Size = new Size(223, 22);
            this.softProductComboBox.TabIndex = 0;
            // 
            // SelectSoftProductDialog
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(247, 91);
            this.Controls.Add(this.nDecorator1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SelectSoftProductDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Sizable = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "%SelectSoftProductDialog_BRAVADOR%";
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
            this.nDecorator1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
