/*
 * A user control that shows one account as a docked 32×32 icon button inside a shadow decorator,
 * with the account name as its caption and a hover tooltip. The constructor picks one of two
 * embedded icons from the admin flag. Account and Group each rebuild the tooltip from both stored
 * strings, so they can be set in either order.
 */
namespace Lanlara.ConfigMaster
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;
    using Nevron.UI.WinForm.Controls;
    using System.Drawing;
    using Lanlara.Xml;
    using Lanlara.ResourceLibrary;

    public class AccountButton : UserControl
    {
        public AccountButton(bool isAdmin)
        {
            InitializeComponent();

            // This image replaces the designer image set in InitializeComponent, which must
            // therefore run first.
            button.Image = isAdmin ?
                ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.вид-эксперт.ico", new Size(32, 32)) :
                ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.Вид-пользователь.ico", new Size(32, 32)); 

            // account is still its empty initializer here, so the tooltip shows nothing useful
            // until Account or Group is set.
            toolTip.Content.Text = account;
        }

        private void button_MouseEnter(object sender, EventArgs e)
        {
            toolTip.SetTooltip(button);
        }

        public string Account
        {
            get { return account; }
            set
            {
                account = value;
                button.Text = account;
                // For account "admin" and group "ops" this gives "admin", a <br/> tag, the
                // localized group label and " 'ops'".
                toolTip.Content.Text = String.Format("{0}<br/>{1} '{2}'", account, Messages.Get("Group"), group);
            }
        }

        public string Group
        {
            get { return group; }
            set
            {
                group = value;
                toolTip.Content.Text = String.Format("{0}<br/>{1} '{2}'", account, Messages.Get("Group"), group);
            }
        }

        /// <summary>
        /// Exposes the inner button so callers can attach to its events, such as Click, which this
        /// control does not forward itself.
        /// </summary>
        public NButton ButtonControl { get { return button; } }

        protected override void Dispose(bool disposing)
        {
            // The tooltip is detached from the button before the child components are disposed.
            toolTip.RemoveTooltip();
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AccountButton));
            this.button = new Nevron.UI.WinForm.Controls.NButton();
            this.toolTip = new Nevron.UI.WinForm.Controls.NTooltip();
            this.nShadowDecorator1 = new Nevron.UI.WinForm.Controls.NShadowDecorator();
            ((System.ComponentModel.ISupportInitialize)(this.nShadowDecorator1)).BeginInit();
            this.nShadowDecorator1.SuspendLayout();
            this.SuspendLayout();
            // 
            // button
            // 
            this.button.ButtonProperties.ImageSize = new System.Drawing.Size(32, 32);
            this.button.ButtonProperties.WrapText = true;
            this.button.Dock = System.Windows.Forms.DockStyle.Fill;
            this.button.Image = ((System.Drawing.Image)(resources.GetObject("button.Image")));
            this.button.Location = new System.Drawing.Point(0, 0);
            this.button.Name = "button";
            this.button.Size = new System.Drawing.Size(81, 71);
            this.button.TabIndex = 0;
            this.button.Text = "Administrator";
            this.button.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.button.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.button.UseVisualStyleBackColor = false;
            this.button.MouseEnter += new System.EventHandler(this.button_MouseEnter);
            // 
            // toolTip
            // 
            this.toolTip.Content.AutoSizeMask = Nevron.UI.AutoSizeMask.Width | Nevron.UI.AutoSizeMask.Height;
            this.toolTip.Content.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this.toolTip.Content.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.toolTip.Content.TreatAsOneEntity = false;
            this.toolTip.Heading.AutoSizeMask = Nevron.UI.AutoSizeMask.Width | Nevron.UI.AutoSizeMask.Height;
            this.toolTip.Heading.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this.toolTip.Heading.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.toolTip.Heading.TreatAsOneEntity = false;
            this.toolTip.HideDelay = 100;
            this.toolTip.ShowDelay = 700;
            // 
            // nShadowDecorator1
            // 
            this.nShadowDecorator1.Controls.Add(this.button);
            this.nShadowDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nShadowDecorator1.Location = new System.Drawing.Point(0, 0);
            this.nShadowDecorator1.Name = "nShadowDecorator1";
            this.nShadowDecorator1.Size = new System.Drawing.Size(85, 75);
            this.nShadowDecorator1.StrokeInfo.Draw = false;
            this.nShadowDecorator1.TabIndex = 1;
            this.nShadowDecorator1.TabStop = false;
            this.nShadowDecorator1.Text = "nShadowDecorator1";
            // 
            // AccountButton
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.nShadowDecorator1);
            this.Name = "AccountButton";
            this.Size = new System.Drawing.Size(85, 75);
            ((System.ComponentModel.ISupportInitialize)(this.nShadowDecorator1)).EndInit();
            this.nShadowDecorator1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private IContainer components = null;
        private Nevron.UI.WinForm.Controls.NButton button;
        private Nevron.UI.WinForm.Controls.NTooltip toolTip;
        private Nevron.UI.WinForm.Controls.NShadowDecorator nShadowDecorator1;

        private string account = "";
        private string group = "";
    }
}
