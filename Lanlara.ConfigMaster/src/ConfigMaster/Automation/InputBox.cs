/*
 * A fixed-size modal prompt with a single text box, prefilled with the default value. OK and
 * Cancel close it through their DialogResult, and Enter and Escape press them. The caller then
 * reads textString.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Lanlara.ConfigMaster
{
    /// <summary>
    /// Asks for one line of text; textString holds it after OK.
    /// </summary>
    public class InputBox : Form
    {
        private readonly TextBox textBox;

        public InputBox(string caption, string prompt, string defaultValue)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 100);

            Label label = new Label { Text = prompt, Location = new Point(10, 10), Size = new Size(340, 20) };
            textBox = new TextBox { Text = defaultValue, Location = new Point(10, 35), Size = new Size(340, 20) };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(194, 68), Size = new Size(75, 23) };
            Button cancel = new Button { Text = Lanlara.Xml.Messages.Get("Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(275, 68), Size = new Size(75, 23) };

            Controls.AddRange(new Control[] { label, textBox, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string textString
        {
            // Read live from the box, so it also holds the edited text after Cancel. Callers check
            // the dialog result before using it.
            get { return textBox.Text; }
        }
    }
}
