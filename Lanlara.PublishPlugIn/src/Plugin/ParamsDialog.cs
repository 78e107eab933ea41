using System.Drawing;
using System.Windows.Forms;
using Lanlara.Xml.UI;

namespace Lanlara.ConfigMaster.Plugin
{
    /// <summary>
    /// Base of the small parameter dialogs of the publish properties: one labelled field a row,
    /// OK and Cancel below. Texts are "%Key%" messages, localized when the dialog is built.
    /// </summary>
    public abstract class ParamsDialog : LocalizableDialog
    {
        private int rowTop = 12;

        protected ParamsDialog(string captionKey)
        {
            Text = "%" + captionKey + "%";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(330, 60);
        }

        protected NumericUpDown AddNumber(string labelKey)
        {
            return AddRow(labelKey, new NumericUpDown { Maximum = int.MaxValue, Width = 100 });
        }

        protected CheckBox AddCheck(string labelKey)
        {
            CheckBox check = new CheckBox { Name = labelKey, Text = "%" + labelKey + "%", Location = new Point(12, rowTop), Size = new Size(306, 20) };
            Controls.Add(check);
            rowTop += 27;
            return check;
        }

        protected TextBox AddText(string labelKey)
        {
            return AddRow(labelKey, new TextBox { Width = 150 });
        }

        private T AddRow<T>(string labelKey, T field) where T : Control
        {
            Controls.Add(new Label { Text = "%" + labelKey + "%", Location = new Point(12, rowTop + 3), Size = new Size(306 - field.Width - 6, 20) });
            field.Name = labelKey;
            field.Location = new Point(318 - field.Width, rowTop);
            Controls.Add(field);
            rowTop += 27;
            return field;
        }

        /// <summary>
        /// Adds OK and Cancel under the rows and localizes the texts; called once the rows are in.
        /// </summary>
        protected void EndRows()
        {
            Button ok = new Button { Name = "ok", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(162, rowTop + 8), Size = new Size(75, 23) };
            Button cancel = new Button { Name = "cancel", Text = "%Cancel%", DialogResult = DialogResult.Cancel, Location = new Point(243, rowTop + 8), Size = new Size(75, 23) };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new Size(330, rowTop + 42);
            Localize();
        }
    }
}
