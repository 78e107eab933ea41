/*
 * Hosts one parameter control inside a panel that fills this control and scrolls automatically, so
 * content larger than the available space can be scrolled rather than clipped. The value is read
 * through Text, which forwards to the hosted control.
 */
using System.ComponentModel;

namespace Lanlara.WizardPlugin
{
    using System.Windows.Forms;

    /// <summary>
    /// Контрол для отображения UI элемента из окна визарда.
    /// </summary>
    public class WizardParameterResizableControl : UserControl
    {
        private Control parameterControl;

        /// <summary>
        /// Создание экземпляра класса. 
        /// </summary>
        public WizardParameterResizableControl()
        {
            InitializeComponent();
        }

        #region Properties

        /// <summary>
        /// Элемент формы, который будет отображен в контроле.
        /// </summary>
        public Control ParameterControl
        {
            get
            {
                return parameterControl;
            }

            set
            {
                // The previous control is taken out of the panel first, so at most one is hosted.
                // The new value is pinned to the panel origin and must not be null, since its
                // properties are set directly.
                this.nuiPanel.Controls.Remove(parameterControl);
                parameterControl = value;
                parameterControl.Location = new System.Drawing.Point(0, 0);
                parameterControl.Name = "parameterControl";
                parameterControl.TabIndex = 1;
                this.nuiPanel.Controls.Add(parameterControl);
            }
        }

        /// <summary>
        /// Значение отображаемого контрола.
        /// </summary>
        public override string Text
        {
            get
            {
                // Requires ParameterControl to have been set before it is read.
                return parameterControl.Text;
            }
        }

        #endregion Properties

        #region Overrides

        /// <summary>
        /// Очищает все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">Истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion Overrides

        #region Windows Form Designer generated code

        private IContainer components;
        private Nevron.UI.WinForm.Controls.NUIPanel nuiPanel;
        private Nevron.UI.WinForm.Controls.NTooltip parameterTooltip;

        private void InitializeComponent()
        {
            nuiPanel = new Nevron.UI.WinForm.Controls.NUIPanel();
            parameterTooltip = new Nevron.UI.WinForm.Controls.NTooltip();
            this.SuspendLayout();
            // 
            // nuiPanel
            // 
            nuiPanel.AutoScroll = true;
            nuiPanel.Dock = DockStyle.Fill;
            nuiPanel.Location = new System.Drawing.Point(0, 0);
            nuiPanel.Name = "nuiPanel";
            nuiPanel.Size = new System.Drawing.Size(150, 150);
            nuiPanel.TabIndex = 0;
            nuiPanel.Text = "nuiPanel1";
            // 
            // parameterTooltip
            // 
            parameterTooltip.Content.AutoSizeMask = Nevron.UI.AutoSizeMask.Width | Nevron.UI.AutoSizeMask.Height;
            parameterTooltip.Content.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            parameterTooltip.Content.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            parameterTooltip.Content.TreatAsOneEntity = false;
            parameterTooltip.Heading.AutoSizeMask = Nevron.UI.AutoSizeMask.Width | Nevron.UI.AutoSizeMask.Height;
            parameterTooltip.Heading.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            parameterTooltip.Heading.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            parameterTooltip.Heading.TreatAsOneEntity = false;
            parameterTooltip.HideDelay = 100;
            parameterTooltip.ShowDelay = 700;
            // 
            // WizardParameterResizableControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(nuiPanel);
            this.Name = "WizardParameterResizableControl";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
