/*
 * Extends the Nevron numeric up-down so that presses of its spin buttons are reported before the
 * base control changes the value. Each override invokes its delegate field, if one is assigned,
 * and then calls the base method.
 */
using System;
using System.Windows.Forms;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.Xml
{
    public class NumericUpDownEx : NNumericUpDown
    {
        public delegate void UpButtonPressedEventHandler(object sender, EventArgs e);
        public delegate void DownButtonPressedEventHandler(object sender, EventArgs e);

        /// <summary>
        /// These are public delegate fields, not events, so any holder can replace or invoke them
        /// directly.
        /// </summary>
        public UpButtonPressedEventHandler UpButtonPressed; 
        public DownButtonPressedEventHandler DownButtonPressed;

        public override void UpButton()
        {
            if (UpButtonPressed != null)
            {
                UpButtonPressed(this, new EventArgs());
            }
            base.UpButton();
        }

        public override void DownButton()
        {
            if (DownButtonPressed != null)
            {
                DownButtonPressed(this, new EventArgs()); 
            }
            base.DownButton();
        }
    }
}
