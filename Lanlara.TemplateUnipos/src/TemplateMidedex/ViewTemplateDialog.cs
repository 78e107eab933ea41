/*
 * Shows a bitmap in a single-item gallery panel with an OK button that returns DialogResult.OK.
 * The constructor builds the controls, calls Localize, then sizes the gallery item and panel to
 * the bitmap; selection is turned off, so the image is only viewed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

using Lanlara.Xml;
using Lanlara.Xml.UI;
using Nevron.GraphicsCore;
using Nevron.UI;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.TemplateMidedex
{
    /// <summary>
    /// 
    /// Class <b>ViewTemplateDialog</b>
    /// <para>
    /// Dialog for displaying printer template
    /// </para>
    /// </summary>
    public class ViewTemplateDialog : Lanlara.Xml.UI.LocalizableDialog
    {
        /// <summary>
        /// Creates dialog showing template bitmap
        /// </summary>
        /// <param name="bmp">Bitmap for template</param>
        public ViewTemplateDialog(Bitmap bmp)
        {
            InitializeComponent();
            // Called after InitializeComponent, so the controls already exist when the dialog is
            // localized.
            Localize();
            // With a null bitmap, the gallery keeps its designer sizes and shows no image.
            if (bmp != null)
            {
                templateGalleryItem.Label.Image = bmp;
                // The panel item size is made to match the image, so the single item shows at full
                // size.
                templateGalleryItem.Label.ImageSize = new NSize(bmp.Size);
                templateGalleryPanel.ItemSize = templateGalleryItem.Label.ImageSize;
            }

        }

        /// <summary>
        /// IDisposable.Dispose
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    // The container stays null here because the designer code assigns no
                    // components to it.
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code


        private Nevron.UI.WinForm.Controls.NDecorator nDecorator1;
        private Nevron.UI.WinForm.Controls.NButton okButton;
        private Nevron.UI.WinForm.Controls.NGalleryPanel templateGalleryPanel;
        private Nevron.UI.WinForm.Controls.NGalleryItem templateGalleryItem;


         /// <summary>
         /// The gallery is anchored on all sides and the button bottom right, so resizing stretches
         /// the image area while the button keeps its corner.
         /// </summary>
         private void InitializeComponent()
        {
            this.nDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            this.templateGalleryPanel = new Nevron.UI.WinForm.Controls.NGalleryPanel();
            this.templateGalleryItem = new Nevron.UI.WinForm.Controls.NGalleryItem();
            this.okButton = new Nevron.UI.WinForm.Controls.NButton();
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
            this.nDecorator1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.templateGalleryPanel)).BeginInit();
            this.SuspendLayout();
            // 
            // nDecorator1
            // 
            this.nDecorator1.Controls.Add(this.templateGalleryPanel);
            this.nDecorator1.Controls.Add(this.okButton);
            this.nDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nDecorator1.Location = new System.Drawing.Point(0, 0);
            this.nDecorator1.Name = "nDecorator1";
            this.nDecorator1.Size = new System.Drawing.Size(363, 488);
            this.nDecorator1.TabIndex = 0;
            this.nDecorator1.Text = "nDecorator1";
            // 
            // templateGalleryPanel
            // 
            this.templateGalleryPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.templateGalleryPanel.ItemLayout = Nevron.UI.WinForm.Controls.GalleryPanelLayout.SingleItem;
            this.templateGalleryPanel.Items.AddRange(new Nevron.UI.WinForm.Controls.NGalleryItem[] {
            this.templateGalleryItem});
            this.templateGalleryPanel.Location = new System.Drawing.Point(4, 4);
            this.templateGalleryPanel.Name = "templateGalleryPanel";
            this.templateGalleryPanel.SelectionMode = Nevron.UI.WinForm.Controls.GalleryPanelSelectionMode.None;
            this.templateGalleryPanel.Size = new System.Drawing.Size(355, 439);
            this.templateGalleryPanel.TabIndex = 2;
            this.templateGalleryPanel.Text = "nGalleryPanel1";
            // 
            // templateGalleryItem
            // 
            this.templateGalleryItem.Label.ImageSizeMode = Nevron.UI.ImageSizeMode.Autosize;
            this.templateGalleryItem.Label.ItemStyle = Nevron.UI.ItemStyle.Vista;
            this.templateGalleryItem.Label.Padding = new Nevron.UI.NPadding(4, 4, 4, 4);
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(284, 450);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 25);
            this.okButton.TabIndex = 1;
            this.okButton.Text = "%DialogOk%";
            this.okButton.UseVisualStyleBackColor = false;
            // 
            // ViewTemplateDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(363, 488);
            this.Controls.Add(this.nDecorator1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ViewTemplateDialog";
            this.ShowCaptionImage = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "%ViewTemplate%";
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
            this.nDecorator1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.templateGalleryPanel)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

     }
}
