namespace COM_POS
{
    partial class PosForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.MenuStrip menuDevice;
        private System.Windows.Forms.ToolStripMenuItem deviceMenuItem;
        private System.Windows.Forms.ToolStripMenuItem printerMenuItem;
        private System.Windows.Forms.ToolStripMenuItem trackMenuItem;
        private System.Windows.Forms.ToolStripMenuItem paramMenuItem;
        private System.Windows.Forms.Panel panelPrn;
        private System.Windows.Forms.PictureBox pbPrn;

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
            this.components = new System.ComponentModel.Container();
            this.menuDevice = new System.Windows.Forms.MenuStrip();
            this.deviceMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.printerMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.trackMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.paramMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.SuspendLayout();
            // 
            // menuDevice
            // 
            this.menuDevice.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.deviceMenuItem,
                this.printerMenuItem,
                this.trackMenuItem,
                this.paramMenuItem});
            this.menuDevice.Location = new System.Drawing.Point(0, 0);
            this.menuDevice.Name = "menuDevice";
            this.menuDevice.Size = new System.Drawing.Size(350, 24);
            this.menuDevice.Text = "menuDevice";
            // 
            // deviceMenuItem
            // 
            this.deviceMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {});
            this.deviceMenuItem.Name = "deviceMenuItem";
            this.deviceMenuItem.Size = new System.Drawing.Size(51, 20);
            this.deviceMenuItem.Text = "Device";
            // 
            // printerMenuItem
            // 
            this.printerMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {});
            this.printerMenuItem.Name = "printerMenuItem";
            this.printerMenuItem.Size = new System.Drawing.Size(51, 20);
            this.printerMenuItem.Text = "Printer";
            // 
            // trackMenuItem
            // 
            this.trackMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {});
            this.trackMenuItem.Name = "trackMenuItem";
            this.trackMenuItem.Size = new System.Drawing.Size(51, 20);
            this.trackMenuItem.Text = "Tracks";
            // 
            // paramMenuItem
            // 
            this.paramMenuItem.Name = "paramMenuItem";
            this.paramMenuItem.Size = new System.Drawing.Size(51, 20);
            this.paramMenuItem.Text = "Parameters";
            this.paramMenuItem.Click += new System.EventHandler(this.paramMenuItem_Click);
            // 
            // PosForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(660, 550);
            this.ControlBox = false;
            this.Controls.Add(this.menuDevice);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "PosForm";
            this.Text = "POS";
            this.Load += new System.EventHandler(this.PosForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
