/*
 * Edits a grid cell holding a date, or a date and time, with a check box that marks the cell as
 * empty when cleared. The edit value travels as a string in the current culture: the getter
 * formats the picked value and the setter parses strings back the same way, while DBNull maps to
 * an unchecked box.
 */
using System.Windows.Forms;
using System.Globalization;
using System;

using Nevron.UI.WinForm.Controls;

namespace Lanlara.XmlDataGrid
{
    /// <summary>
    /// Represents a DateTimePicker in the cell of a table.
    /// </summary>
    public class GridDateTimePicker : NDateTimePicker, CustomEditControl
    {
        public GridDateTimePicker(bool showTime)
        {
            this.Format = DateTimePickerFormat.Custom;
            // The display pattern follows the current thread culture, matching the culture the
            // setter parses in.
            DateTimeFormatInfo df = (DateTimeFormatInfo)System.Threading.Thread.CurrentThread.CurrentCulture.GetFormat(typeof(DateTimeFormatInfo));
            if (showTime)
            {
                this.CustomFormat = df.ShortDatePattern + " " + df.LongTimePattern;
            }
            else
            {
                this.CustomFormat = df.ShortDatePattern;
            }
            // The check box is how the user clears the cell; an unchecked box reads back as
            // DBNull.
            this.ShowCheckBox = true;
            this.Checked = true;
        }

        object CustomEditControl.Value
        {
            get
            {

                if (!Checked)
                    return DBNull.Value;
                // The result is a culture-formatted string, not a DateTime.
                return Value.ToString();
            }
            set
            {
                // The value must not be null, since GetType is called on it; DBNull shows today's
                // date but unchecked.
                if (value.GetType() == typeof(System.DBNull))
                {
                    Value = DateTime.Now;
                    Checked = false;
                }
                else
                {
					if (value is string)
                    {
						// A string is parsed in the current culture; if it cannot be parsed it is
						// replaced by the current time and shown as set.
						DateTime parsed;
						if (DateTime.TryParse((string)value, out parsed))
							Value = parsed;
						else
							Value = DateTime.Now;
					}
                    else
                    {
						// Any value that is neither DBNull nor a string must be a DateTime, or
						// this cast throws.
						Value = (DateTime)value;
					}
                    Checked = true;
                }
            }
        }

        void CustomEditControl.Copy()
        {
            // The DateTime itself goes on the clipboard, which is the form Paste reads back.
            Clipboard.SetDataObject(Value);
        }

        void CustomEditControl.Cut()
        {
            Clipboard.SetDataObject(Value);
        }

        void CustomEditControl.Paste()
        {
            IDataObject o = Clipboard.GetDataObject();
            if (o == null) return;
            // Only DateTime clipboard data is accepted; text or anything else leaves the value
            // unchanged.
            object data = o.GetData(typeof(DateTime));
            if (data is DateTime)
                Value = (DateTime)data;
        }

    }
}
