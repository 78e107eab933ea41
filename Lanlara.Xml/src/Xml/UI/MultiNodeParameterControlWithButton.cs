/*
 * Provides a read-only text box with a "..." button anchored to its right edge, and exposes both
 * inner controls so the owner can fill in the text and handle the button click; validation always
 * passes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// Класс поля ввода с кнопкой
    /// </summary>
    public class MultiNodeParameterControlWithButton : UserControl, IMultiNodeValidation
    {
        private IContainer components;
        private NButton button;
        private NTextBox textBox;

        public MultiNodeParameterControlWithButton()
        {
            InitializeComponent();
        }

        #region Public methods

        public NTextBox TextBoxControl
        {
            get { return textBox; }
        }

        public NButton ButtonControl
        {
            get { return button; }
        }

        /// <summary>
        /// Only the getter is overridden, so reading Text returns the text box contents, while
        /// assigning Text still sets the base UserControl's text, not the text box.
        /// </summary>
        public override String Text
        {
            get { return textBox.Text;  }
        }

        public bool ValidateNode()
        {
            return true;
        }

        #endregion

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
            this.button = new NButton();
            this.textBox = new NTextBox();
            this.SuspendLayout();
            // 
            // button
            // 
            this.button.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            this.button.Location = new Point(110, 3);
            this.button.Name = "button";
            this.button.Size = new Size(37, 18);
            this.button.TabIndex = 0;
            this.button.Text = "...";
            // 
            // textBox
            // 
            this.textBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.textBox.Location = new Point(4, 3);
            this.textBox.Name = "textBox";
            this.textBox.ReadOnly = true;
            this.textBox.Size = new Size(100, 18);
            this.textBox.TabIndex = 1;
            // 
            // MultiNodeParameterControlWithButton
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Transparent;
            this.Controls.Add(this.textBox);
            this.Controls.Add(this.button);
            this.Name = "WizardParameterControlWithButton";
            this.Size = new Size(150, 25);
            this.ResumeLayout(false);
        }
    }
}
