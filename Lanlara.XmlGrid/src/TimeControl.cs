/*
 * A small time-only editor made of a time picker with up/down spinners and an OK button inside a
 * docked decorator panel. Value reads and writes the picker directly. Picker changes are re-raised
 * as ValueChanged with this control as the sender. OK either closes the drop-down of an editor
 * service stored in Tag, or hides the control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using Lanlara.Xml;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.XmlGrid
{
	public class TimeControl : UserControl
	{
		private IContainer components;
		private NDateTimePicker timeDateTimePicker;
		private NButton okButton;
		private NDecorator nDecorator1;

		#region public properties and delegates

	  	  public delegate void ValueChangedHandler(object sender);
        public event ValueChangedHandler ValueChanged;

        public DateTime Value
        {
            get
            {
                return timeDateTimePicker.Value;
            }
            set
            {
                timeDateTimePicker.Value = value;
            }
        }


        #endregion

        public TimeControl()
		{
			InitializeComponent();
		    timeDateTimePicker.ValueChanged += new EventHandler(timeDateTimePicker_ValueChanged);
			
		}

		public TimeControl(XmlNodeCM node)
		{
			InitializeComponent();
		    DateTime tmpDateTime;
		    // Node text that does not parse as a date and time falls back to the current time.
		    Value = Lanlara.Xml.Util.TryParseDateTime(node.InnerText, out tmpDateTime) ? tmpDateTime : DateTime.Now;
			
            // The handler is attached only after Value is set, so loading the node's value raises
            // no ValueChanged.
            timeDateTimePicker.ValueChanged += new EventHandler(timeDateTimePicker_ValueChanged);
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
			this.timeDateTimePicker = new NDateTimePicker();
			this.okButton = new NButton();
			this.nDecorator1 = new NDecorator();
			((ISupportInitialize)(this.nDecorator1)).BeginInit();
			this.nDecorator1.SuspendLayout();
			this.SuspendLayout();
			// 
			// timeDateTimePicker
			// 
			this.timeDateTimePicker.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.timeDateTimePicker.BackColor = Color.FromArgb(245, 245, 245);
			this.timeDateTimePicker.CalendarForeColor = Color.FromArgb(0, 0, 0);
			this.timeDateTimePicker.CalendarMonthBackground = Color.FromArgb(235, 235, 235);
			this.timeDateTimePicker.CalendarTitleBackColor = Color.FromArgb(76, 76, 76);
			this.timeDateTimePicker.CalendarTitleForeColor = Color.FromArgb(242, 242, 242);
			this.timeDateTimePicker.CalendarTrailingForeColor = Color.FromArgb(153, 153, 153);
			this.timeDateTimePicker.ForeColor = Color.FromArgb(0, 0, 0);
			this.timeDateTimePicker.Format = DateTimePickerFormat.Time;
			this.timeDateTimePicker.Location = new Point(3, 4);
			this.timeDateTimePicker.Name = "timeDateTimePicker";
			this.timeDateTimePicker.ShowUpDown = true;
			this.timeDateTimePicker.Size = new Size(113, 21);
			this.timeDateTimePicker.TabIndex = 0;
			// 
			// okButton
			// 
			this.okButton.Anchor = AnchorStyles.Right;
			this.okButton.Location = new Point(67, 31);
			this.okButton.Name = "okButton";
			this.okButton.Size = new Size(47, 23);
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			this.okButton.UseVisualStyleBackColor = false;
			this.okButton.Click += new EventHandler(this.okButton_Click);
			// 
			// nDecorator1
			// 
			this.nDecorator1.Controls.Add(this.okButton);
			this.nDecorator1.Controls.Add(this.timeDateTimePicker);
			this.nDecorator1.Dock = DockStyle.Fill;
			this.nDecorator1.Location = new Point(0, 0);
			this.nDecorator1.Name = "nDecorator1";
			this.nDecorator1.Size = new Size(118, 62);
			this.nDecorator1.TabIndex = 2;
			this.nDecorator1.Text = "nDecorator1";
			// 
			// TimeControl
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.nDecorator1);
			this.Name = "TimeControl";
			this.Size = new Size(118, 62);
			((ISupportInitialize)(this.nDecorator1)).EndInit();
			this.nDecorator1.ResumeLayout(false);
			this.ResumeLayout(false);
		}


        #region UserControl Handlers

        private void okButton_Click(object sender, EventArgs e)
        {
			// Tag holds an IWindowsFormsEditorService when the control is shown as a drop-down
			// editor; otherwise OK just hides it.
			if (Tag is IWindowsFormsEditorService)			  
			((IWindowsFormsEditorService)Tag).CloseDropDown();
			else
			Hide();
		}		




		private void timeDateTimePicker_ValueChanged(object sender, EventArgs e)
		{
			if (ValueChanged!=null)
			ValueChanged(this);
		}
		#endregion
	}


}
