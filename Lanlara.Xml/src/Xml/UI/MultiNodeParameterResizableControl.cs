/*
 * Hosts a single parameter control inside a docked, scrollable panel, and exposes that control's
 * text as this control's Text. The hosted control can be swapped at any time, and validation
 * always passes.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Nevron.UI;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// Класс расширеного поля
    /// </summary>
    public class MultiNodeParameterResizableControl : UserControl, IMultiNodeValidation
    {
        private Control parameterControl;
        private IContainer components;
        private NUIPanel nuiPanel;
        private NTooltip parameterTooltip;

        public MultiNodeParameterResizableControl()
        {
            InitializeComponent();
        }

        public bool ValidateNode()
        {
            return true;
        }

        public Control ParameterControl
        {
            get
            {
                return parameterControl;
            }
            set
            {
                // The previous control is removed first so the panel holds only the current one;
                // the new control is pinned to the panel's top-left corner.
                nuiPanel.Controls.Remove(parameterControl);
                parameterControl = value;
                parameterControl.Location = new Point(0, 0);
                parameterControl.Name = "parameterControl";
                parameterControl.TabIndex = 1;
                nuiPanel.Controls.Add(parameterControl);
            }
        }

        public override string Text
        {
            get
            {
                // Reading Text before ParameterControl is assigned throws, since parameterControl
                // starts out null; setting Text goes to the base UserControl.
                return parameterControl.Text;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.nuiPanel = new NUIPanel();
            this.parameterTooltip = new NTooltip();
            this.SuspendLayout();
            // 
            // nuiPanel
            // 
            this.nuiPanel.AutoScroll = true;
            this.nuiPanel.Dock = DockStyle.Fill;
            this.nuiPanel.Location = new Point(0, 0);
            this.nuiPanel.Name = "nuiPanel";
            this.nuiPanel.Size = new Size(150, 150);
            this.nuiPanel.TabIndex = 0;
            this.nuiPanel.Text = "nuiPanel1";
            // 
            // parameterTooltip
            // 
            this.parameterTooltip.Content.AutoSizeMask = AutoSizeMask.Width | AutoSizeMask.Height;
            this.parameterTooltip.Content.ImageAlign = ContentAlignment.TopLeft;
            this.parameterTooltip.Content.TextAlign = ContentAlignment.TopLeft;
            this.parameterTooltip.Content.TreatAsOneEntity = false;
            this.parameterTooltip.Heading.AutoSizeMask = AutoSizeMask.Width | AutoSizeMask.Height;
            this.parameterTooltip.Heading.ImageAlign = ContentAlignment.TopLeft;
            this.parameterTooltip.Heading.TextAlign = ContentAlignment.TopLeft;
            this.parameterTooltip.Heading.TreatAsOneEntity = false;
            this.parameterTooltip.HideDelay = 100;
            this.parameterTooltip.ShowDelay = 700;
            // 
            // MultiNodeParameterResizableControl
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.nuiPanel);
            this.Name = "WizardParameterResizableControl";
            this.ResumeLayout(false);
        }
    }
}
