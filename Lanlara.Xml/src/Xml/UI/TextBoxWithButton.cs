/*
 * A composite control with a caption label above a text box and a button on the right. Its
 * properties forward to those child controls, and button clicks are raised again as ButtonClick
 * with the composite control as the sender.
 */
namespace Lanlara.Xml.UI
{
    using System.ComponentModel;
	using System.Windows.Forms;
    using Nevron.UI.WinForm.Controls;


    public class TextBoxWithButton : UserControl
    {
        public TextBoxWithButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The click is raised again with this control as the sender, so handlers never see the
        /// child button.
        /// </summary>
        private void button_Click(object sender, System.EventArgs e)
        {
            if (ButtonClick != null)
                ButtonClick(this, e);
        }

        public string ButtonCaption
        {
            get { return button.Text; }
            set { button.Text = value; }
        }

        public string LabelCaption
        {
            get { return textLabel.Text; }
            set { textLabel.Text = value; }
        }

        /// <summary>
        /// Reads and writes the inner text box, not the user control's own text.
        /// </summary>
        public override string Text
        {
            get { return textBox.Text; }
            set { textBox.Text = value; }
        }

        /// <summary>
        /// Forwards to the inner box only, so the button stays clickable while the text is
        /// read-only.
        /// </summary>
        public bool ReadOnly
        {
            get { return textBox.ReadOnly; }
            set { textBox.ReadOnly = value; }
        }

        public event System.EventHandler ButtonClick;

        #region Implementation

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
            this.button = new Nevron.UI.WinForm.Controls.NButton();
            this.textLabel = new System.Windows.Forms.Label();
            this.textBox = new Nevron.UI.WinForm.Controls.NTextBox();
            this.SuspendLayout();
            // 
            // button
            // 
            this.button.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.button.Location = new System.Drawing.Point(200, 26);
            this.button.Name = "button";
            this.button.Size = new System.Drawing.Size(68, 23);
            this.button.TabIndex = 0;
            this.button.Click += new System.EventHandler(this.button_Click);
            // 
            // textLabel
            // 
            this.textLabel.AutoSize = true;
            this.textLabel.Location = new System.Drawing.Point(3, 0);
            this.textLabel.Name = "textLabel";
            this.textLabel.Size = new System.Drawing.Size(0, 13);
            this.textLabel.TabIndex = 1;
            // 
            // textBox
            // 
            this.textBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.textBox.Location = new System.Drawing.Point(0, 29);
            this.textBox.Name = "textBox";
            this.textBox.Size = new System.Drawing.Size(194, 18);
            this.textBox.TabIndex = 2;
            // 
            // TextBoxWithButton
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.textBox);
            this.Controls.Add(this.textLabel);
            this.Controls.Add(this.button);
            this.Name = "TextBoxWithButton";
            this.Size = new System.Drawing.Size(268, 49);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private IContainer components = null;
        private Nevron.UI.WinForm.Controls.NButton button;
        private System.Windows.Forms.Label textLabel;
        private Nevron.UI.WinForm.Controls.NTextBox textBox;

        #endregion
    }
}
