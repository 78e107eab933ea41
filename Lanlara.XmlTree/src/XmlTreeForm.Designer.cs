using Lanlara.Xml.UI;
namespace Lanlara.XmlTree
{
    using System.ComponentModel;
    using System.Windows.Forms;
    
    partial class XmlTreeForm
    {
        private System.ComponentModel.IContainer components;
        private Nevron.UI.WinForm.Controls.NDecorator nDecorator1;
        private Lanlara.XmlTree.XmlTree xmlTree;
        private Nevron.UI.WinForm.Controls.NButton cancelButton;
        private Nevron.UI.WinForm.Controls.NButton okButton;
        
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(XmlTreeForm));
            this.nDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            this.cancelButton = new Nevron.UI.WinForm.Controls.NButton();
            this.okButton = new Nevron.UI.WinForm.Controls.NButton();
            this.xmlTree = new Lanlara.XmlTree.XmlTree();
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
            this.nDecorator1.SuspendLayout();
            this.SuspendLayout();
            // 
            // nDecorator1
            // 
            this.nDecorator1.Controls.Add(this.cancelButton);
            this.nDecorator1.Controls.Add(this.okButton);
            this.nDecorator1.Controls.Add(this.xmlTree);
            this.nDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nDecorator1.Location = new System.Drawing.Point(0, 0);
            this.nDecorator1.Name = "nDecorator1";
            this.nDecorator1.Size = new System.Drawing.Size(400, 262);
            this.nDecorator1.TabIndex = 0;
            this.nDecorator1.Text = "nDecorator1";
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(313, 41);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "%DialogCancel%";
            this.cancelButton.UseVisualStyleBackColor = false;
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(313, 12);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 1;
            this.okButton.Text = "%DialogOk%";
            this.okButton.UseVisualStyleBackColor = false;
            // 
            // xmlTree
            // 
            this.xmlTree.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                        | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.xmlTree.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.xmlTree.FilterRefNode = null;
            this.xmlTree.HideSelection = false;
            this.xmlTree.LineColor = System.Drawing.Color.FromArgb(((int)(((byte)(127)))), ((int)(((byte)(127)))), ((int)(((byte)(127)))));
            this.xmlTree.Location = new System.Drawing.Point(4, 4);
            this.xmlTree.Name = "xmlTree";
            this.xmlTree.SelectedNodes = (System.Collections.Generic.List<System.Windows.Forms.TreeNode>)(resources.GetObject("xmlTree.SelectedNodes"));
            this.xmlTree.SelectNewNodes = true;
            this.xmlTree.Size = new System.Drawing.Size(303, 254);
            this.xmlTree.TabIndex = 0;
            this.xmlTree.UserLevel = 0;
            // 
            // XmlTreeForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 262);
            this.Controls.Add(this.nDecorator1);
            this.Name = "XmlTreeForm";
            this.ShowCaptionImage = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "XmlTreeForm";
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
            this.nDecorator1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
