namespace Lanlara.WizardPlugin
{
    partial class WizardParameterControl
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label parameterName;
        private System.Windows.Forms.Control parameterControl;
        private Nevron.UI.WinForm.Controls.NTooltip parameterTooltip;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.parameterName = new System.Windows.Forms.Label();
            this.parameterControl = new System.Windows.Forms.Control();
            this.parameterTooltip = new Nevron.UI.WinForm.Controls.NTooltip();
            this.SuspendLayout();
            this.parameterName.AutoSize = true;
            this.parameterName.Location = new System.Drawing.Point(3, 0);
            this.parameterName.Name = "parameterName";
            this.parameterName.Size = new System.Drawing.Size(82, 13);
            this.parameterName.TabIndex = 0;
            this.parameterName.Text = "parameterName";

            this.parameterControl.Location = new System.Drawing.Point(0, 25);
            this.parameterControl.Name = "parameterControl";
            this.parameterControl.Size = new System.Drawing.Size(180, 22);
            this.parameterControl.TabIndex = 1;
            
            this.parameterTooltip.Content.AutoSizeMask = ((Nevron.UI.AutoSizeMask)((Nevron.UI.AutoSizeMask.Height | Nevron.UI.AutoSizeMask.Width)));
            this.parameterTooltip.Content.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this.parameterTooltip.Content.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.parameterTooltip.Content.TreatAsOneEntity = false;
            this.parameterTooltip.Heading.AutoSizeMask = ((Nevron.UI.AutoSizeMask)((Nevron.UI.AutoSizeMask.Height | Nevron.UI.AutoSizeMask.Width)));
            this.parameterTooltip.Heading.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this.parameterTooltip.Heading.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.parameterTooltip.Heading.TreatAsOneEntity = false;
            this.parameterTooltip.HideDelay = 100;
            this.parameterTooltip.ShowDelay = 700;

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.parameterName);
            this.Controls.Add(this.parameterControl);
            this.Name = "WizardParameterControl";
            this.Size = new System.Drawing.Size(180, 50);            
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
