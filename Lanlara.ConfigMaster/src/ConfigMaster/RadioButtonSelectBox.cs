/*
 * Dialog that asks the user to pick one of two labelled options and reports the choice through
 * isFirstSelected. The constructor builds the designer layout first and then fills in the caption
 * and option texts. Only the OK click handler copies the radio state into that field.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Lanlara.Xml.UI;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.ConfigMaster
{
    /// <summary>
    /// Modal choice between two options; read isFirstSelected only after the dialog returns OK.
    /// </summary>
    public class RadioButtonSelectBox : LocalizableDialog
    {
        private IContainer components;
        private NButton buttonOK;
        private NDecorator NDecorator1;
        private NButton cancelButton;
        private RadioButton rButtonSecond;
        private RadioButton rButtonFirst;

        /// <summary>
        /// Set only in the OK click handler, so after Cancel it keeps its default of false.
        /// </summary>
        public bool isFirstSelected;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonOK = new Nevron.UI.WinForm.Controls.NButton();
            this.NDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            this.rButtonSecond = new System.Windows.Forms.RadioButton();
            this.rButtonFirst = new System.Windows.Forms.RadioButton();
            this.cancelButton = new Nevron.UI.WinForm.Controls.NButton();
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).BeginInit();
            this.NDecorator1.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonOK
            // 
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(138, 58);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "%DialogOk%";
            this.buttonOK.UseVisualStyleBackColor = false;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // NDecorator1
            // 
            this.NDecorator1.Controls.Add(this.rButtonSecond);
            this.NDecorator1.Controls.Add(this.rButtonFirst);
            this.NDecorator1.Controls.Add(this.cancelButton);
            this.NDecorator1.Controls.Add(this.buttonOK);
            this.NDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.NDecorator1.Location = new System.Drawing.Point(0, 0);
            this.NDecorator1.Name = "NDecorator1";
            this.NDecorator1.Size = new System.Drawing.Size(299, 88);
            this.NDecorator1.TabIndex = 3;
            // 
            // rButtonSecond
            // 
            this.rButtonSecond.AutoSize = true;
            this.rButtonSecond.BackColor = System.Drawing.Color.Transparent;
            this.rButtonSecond.Location = new System.Drawing.Point(4, 35);
            this.rButtonSecond.Name = "rButtonSecond";
            this.rButtonSecond.Size = new System.Drawing.Size(112, 17);
            this.rButtonSecond.TabIndex = 5;
            this.rButtonSecond.TabStop = true;
            this.rButtonSecond.Text = "alternative second";
            this.rButtonSecond.UseVisualStyleBackColor = false;
            // 
            // rButtonFirst
            // 
            this.rButtonFirst.AutoSize = true;
            this.rButtonFirst.BackColor = System.Drawing.Color.Transparent;
            this.rButtonFirst.Location = new System.Drawing.Point(4, 12);
            this.rButtonFirst.Name = "rButtonFirst";
            this.rButtonFirst.Size = new System.Drawing.Size(93, 17);
            this.rButtonFirst.TabIndex = 4;
            this.rButtonFirst.TabStop = true;
            this.rButtonFirst.Text = "alternative first";
            this.rButtonFirst.UseVisualStyleBackColor = false;
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(219, 58);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = "%DialogCancel%";
            this.cancelButton.UseVisualStyleBackColor = false;
            // 
            // RadioButtonSelectBox
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(299, 88);
            this.Controls.Add(this.NDecorator1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RadioButtonSelectBox";
            this.ShowCaptionImage = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Sizable = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "RadioButtonSelectBox";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).EndInit();
            this.NDecorator1.ResumeLayout(false);
            this.NDecorator1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        public RadioButtonSelectBox(string caption, string alternativeFirst, string alternativeSecond)
        {
            InitializeComponent();
            Localize();
            // Leading space keeps the caption off the window edge.
            Text = " " + caption;

            // Option texts are set after InitializeComponent and Localize, so they replace the
            // designer's placeholder labels instead of being overwritten by them.
            rButtonFirst.Text = alternativeFirst; 
            rButtonSecond.Text = alternativeSecond;

            // The first option starts checked so that OK always has a selection to report.
            rButtonFirst.Checked = true;
            buttonOK.State = Nevron.UI.WinForm.Controls.InteractiveState.MouseOver;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // The modal form closes only after this click handler returns, so the value is already
            // stored when ShowDialog returns OK.
            isFirstSelected = rButtonFirst.Checked;
        }
    }
}
