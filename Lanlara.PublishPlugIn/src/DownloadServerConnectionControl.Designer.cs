namespace Lanlara.PublishPlugIn
{
    partial class DownloadServerConnectionControl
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
            this.components = new System.ComponentModel.Container();
            this.machineNameLabel = new System.Windows.Forms.Label();
            this.processEventsFromServerCheckBox = new Nevron.UI.WinForm.Controls.NCheckBox();
            this.machineNameTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
            this.connectionWithPublishServerTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
            this.downloadServerPropertiesButton = new Nevron.UI.WinForm.Controls.NButton();
            this.label13 = new System.Windows.Forms.Label();
            this.sinkForPublishServerTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
            this.label12 = new System.Windows.Forms.Label();
            this.downloadServerConnectionExpander = new Nevron.UI.WinForm.Controls.NExpander();
            this.downloadServerConnectionContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.addToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.removeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.nDecorator2 = new Nevron.UI.WinForm.Controls.NDecorator();
            ((System.ComponentModel.ISupportInitialize)(this.downloadServerConnectionExpander)).BeginInit();
            this.downloadServerConnectionExpander.SuspendLayout();
            this.downloadServerConnectionContextMenuStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator2)).BeginInit();
            this.nDecorator2.SuspendLayout();
            this.SuspendLayout();
            // 
            // machineNameLabel
            // 
            this.machineNameLabel.BackColor = System.Drawing.Color.Transparent;
            this.machineNameLabel.Location = new System.Drawing.Point(4, 76);
            this.machineNameLabel.Name = "machineNameLabel";
            this.machineNameLabel.Size = new System.Drawing.Size(198, 20);
            this.machineNameLabel.TabIndex = 28;
            this.machineNameLabel.Text = "%MachineName%";
            // 
            // processEventsFromServerCheckBox
            // 
            this.processEventsFromServerCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.processEventsFromServerCheckBox.ButtonProperties.BorderOffset = 2;
            this.processEventsFromServerCheckBox.Location = new System.Drawing.Point(7, 116);
            this.processEventsFromServerCheckBox.Name = "processEventsFromServerCheckBox";
            this.processEventsFromServerCheckBox.Size = new System.Drawing.Size(403, 16);
            this.processEventsFromServerCheckBox.TabIndex = 31;
            this.processEventsFromServerCheckBox.Text = "%ProcessEventsFromServer_PlugIn%";
            this.processEventsFromServerCheckBox.TransparentBackground = true;
            this.processEventsFromServerCheckBox.UseVisualStyleBackColor = false;
            // 
            // machineNameTextBox
            // 
            this.machineNameTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.machineNameTextBox.Location = new System.Drawing.Point(212, 76);
            this.machineNameTextBox.Name = "machineNameTextBox";
            this.machineNameTextBox.Size = new System.Drawing.Size(309, 18);
            this.machineNameTextBox.TabIndex = 29;
            // 
            // connectionWithPublishServerTextBox
            // 
            this.connectionWithPublishServerTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.connectionWithPublishServerTextBox.Location = new System.Drawing.Point(212, 6);
            this.connectionWithPublishServerTextBox.Name = "connectionWithPublishServerTextBox";
            this.connectionWithPublishServerTextBox.Size = new System.Drawing.Size(309, 18);
            this.connectionWithPublishServerTextBox.TabIndex = 25;
            this.connectionWithPublishServerTextBox.TextChanged += new System.EventHandler(this.connectionWithPublishServerTextBox_TextChanged);
            this.connectionWithPublishServerTextBox.Leave += new System.EventHandler(this.connectionWithPublishServerTextBox_Leave);
            // 
            // downloadServerPropertiesButton
            // 
            this.downloadServerPropertiesButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.downloadServerPropertiesButton.Location = new System.Drawing.Point(446, 109);
            this.downloadServerPropertiesButton.Name = "downloadServerPropertiesButton";
            this.downloadServerPropertiesButton.Size = new System.Drawing.Size(75, 23);
            this.downloadServerPropertiesButton.TabIndex = 30;
            this.downloadServerPropertiesButton.Text = "%DownloadServerProperties_PubPlugin%";
            this.downloadServerPropertiesButton.UseVisualStyleBackColor = false;
            this.downloadServerPropertiesButton.Click += new System.EventHandler(this.downloadServerPropertiesButton_Click);
            // 
            // label13
            // 
            this.label13.BackColor = System.Drawing.Color.Transparent;
            this.label13.Location = new System.Drawing.Point(4, 10);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(198, 14);
            this.label13.TabIndex = 24;
            this.label13.Text = "%ConnectionWithPublishServer%";
            // 
            // sinkForPublishServerTextBox
            // 
            this.sinkForPublishServerTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.sinkForPublishServerTextBox.Location = new System.Drawing.Point(212, 42);
            this.sinkForPublishServerTextBox.Name = "sinkForPublishServerTextBox";
            this.sinkForPublishServerTextBox.Size = new System.Drawing.Size(309, 18);
            this.sinkForPublishServerTextBox.TabIndex = 27;
            this.sinkForPublishServerTextBox.Leave += new System.EventHandler(this.sinkForPublishServerTextBox_Leave);
            // 
            // label12
            // 
            this.label12.BackColor = System.Drawing.Color.Transparent;
            this.label12.Location = new System.Drawing.Point(4, 42);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(198, 18);
            this.label12.TabIndex = 26;
            this.label12.Text = "%SinkForPublishServer%";
            // 
            // downloadServerConnectionExpander
            // 
            this.downloadServerConnectionExpander.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.downloadServerConnectionExpander.BackColor = System.Drawing.Color.Transparent;
            this.downloadServerConnectionExpander.ContextMenuStrip = this.downloadServerConnectionContextMenuStrip;
            this.downloadServerConnectionExpander.Controls.Add(this.nDecorator2);
            this.downloadServerConnectionExpander.Location = new System.Drawing.Point(3, 3);
            this.downloadServerConnectionExpander.Name = "downloadServerConnectionExpander";
            this.downloadServerConnectionExpander.Size = new System.Drawing.Size(525, 164);
            this.downloadServerConnectionExpander.TabIndex = 32;
            // 
            // downloadServerConnectionContextMenuStrip
            // 
            this.downloadServerConnectionContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.addToolStripMenuItem,
            this.removeToolStripMenuItem});
            this.downloadServerConnectionContextMenuStrip.Name = "downloadServerConnectionContextMenuStrip";
            this.downloadServerConnectionContextMenuStrip.Size = new System.Drawing.Size(138, 48);
            // 
            // addToolStripMenuItem
            // 
            this.addToolStripMenuItem.Name = "addToolStripMenuItem";
            this.addToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
            this.addToolStripMenuItem.Text = "%Add%";
            this.addToolStripMenuItem.Click += new System.EventHandler(this.addToolStripMenuItem_Click);
            // 
            // removeToolStripMenuItem
            // 
            this.removeToolStripMenuItem.Name = "removeToolStripMenuItem";
            this.removeToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
            this.removeToolStripMenuItem.Text = "%Remove%";
            this.removeToolStripMenuItem.Click += new System.EventHandler(this.removeToolStripMenuItem_Click);
            // 
            // nDecorator2
            // 
            this.nDecorator2.Controls.Add(this.label13);
            this.nDecorator2.Controls.Add(this.machineNameLabel);
            this.nDecorator2.Controls.Add(this.label12);
            this.nDecorator2.Controls.Add(this.processEventsFromServerCheckBox);
            this.nDecorator2.Controls.Add(this.sinkForPublishServerTextBox);
            this.nDecorator2.Controls.Add(this.machineNameTextBox);
            this.nDecorator2.Controls.Add(this.downloadServerPropertiesButton);
            this.nDecorator2.Controls.Add(this.connectionWithPublishServerTextBox);
            this.nDecorator2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nDecorator2.Location = new System.Drawing.Point(0, 24);
            this.nDecorator2.Name = "nDecorator2";
            this.nDecorator2.Size = new System.Drawing.Size(525, 140);
            this.nDecorator2.TabIndex = 0;
            this.nDecorator2.Text = "nDecorator2";
            // 
            // DownloadServerConnectionControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.downloadServerConnectionExpander);
            this.Name = "DownloadServerConnectionControl";
            this.Size = new System.Drawing.Size(531, 170);
            ((System.ComponentModel.ISupportInitialize)(this.downloadServerConnectionExpander)).EndInit();
            this.downloadServerConnectionExpander.ResumeLayout(false);
            this.downloadServerConnectionContextMenuStrip.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator2)).EndInit();
            this.nDecorator2.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label machineNameLabel;
        private Nevron.UI.WinForm.Controls.NCheckBox processEventsFromServerCheckBox;
        private Nevron.UI.WinForm.Controls.NTextBox machineNameTextBox;
        private Nevron.UI.WinForm.Controls.NTextBox connectionWithPublishServerTextBox;
        private Nevron.UI.WinForm.Controls.NButton downloadServerPropertiesButton;
        private System.Windows.Forms.Label label13;
        private Nevron.UI.WinForm.Controls.NTextBox sinkForPublishServerTextBox;
        private System.Windows.Forms.Label label12;
        private Nevron.UI.WinForm.Controls.NExpander downloadServerConnectionExpander;
        private Nevron.UI.WinForm.Controls.NDecorator nDecorator2;
        private System.Windows.Forms.ContextMenuStrip downloadServerConnectionContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem removeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem addToolStripMenuItem;
    }
}
