/*
 * Edits a table cell's time with an up-down picker whose check box marks whether a time is set.
 * The grid reads the time as HH:mm:ss text, or DBNull when the box is unticked, and writes text
 * back, which the picker parses. Copy, Cut and Paste carry that same text through the clipboard.
 */
using System;
using System.Windows.Forms;

using Nevron.UI.WinForm.Controls;

using Lanlara.Xml;

namespace Lanlara.XmlDataGrid
{
    /// <summary>
    /// Represents a time picker in the cell of a table; the value is the time as xs:time text.
    /// </summary>
    public class GridTimeControl : NDateTimePicker, CustomEditControl
    {
        public GridTimeControl()
        {
            this.Format = DateTimePickerFormat.Time;
            this.ShowUpDown = true;
            this.ShowCheckBox = true;
            this.Checked = true;
        }

        object CustomEditControl.Value
        {
            get
            {
                // An unticked box means the cell is empty, so the grid gets DBNull rather than a
                // time.
                if (!Checked)
                    return DBNull.Value;
                return Value.ToString("HH:mm:ss");
            }
            set
            {
                DateTime time;
                if (value is string && Util.TryParseDateTime((string)value, out time))
                {
                    Value = time;
                    Checked = true;
                }
                else
                {
                    // Text that fails to parse, or a value that is not a string, unticks the box.
                    Value = DateTime.Now;
                    Checked = false;
                }
            }
        }

        void CustomEditControl.Copy()
        {
            Clipboard.SetDataObject(Value.ToString("HH:mm:ss"));
        }

        void CustomEditControl.Cut()
        {
            // Cut copies the time like Copy and leaves the picker's value unchanged.
            Clipboard.SetDataObject(Value.ToString("HH:mm:ss"));
        }

        void CustomEditControl.Paste()
        {
            IDataObject o = Clipboard.GetDataObject();
            if (o == null) return;
            DateTime time;
            // Text that fails to parse leaves the time as it was, and Checked is never changed
            // here.
            if (Util.TryParseDateTime(o.GetData(typeof(string)) as string, out time))
                Value = time;
        }
    }
}
