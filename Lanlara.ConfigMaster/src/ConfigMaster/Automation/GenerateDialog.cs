/*
 * A modal dialog that asks for a COM port, a baud rate and an output folder. The constructor
 * places every control at fixed coordinates. The caller reads ComPort, ComSpeed and
 * GenerateFilesFolder after ShowDialog returns OK. Only OK and Cancel close the dialog, and they
 * do so through their DialogResult values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lanlara.ConfigMaster.Automation
{
    /// <summary>
    /// Asks where to write the files for loading terminals over a COM port: the port (0 for
    /// COM1), its speed and the folder.
    /// </summary>
    public class GenerateDialog : Form
    {
        /// <summary>
        /// Holds "COM1" to "COM16" in that order, so a selected index is the port number minus one.
        /// </summary>
        private readonly ComboBox portComboBox;
        private readonly ComboBox speedComboBox;
        private readonly TextBox folderTextBox;

        public GenerateDialog()
        {
            Text = Lanlara.Xml.Messages.Get("GenerateFiles");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 130);

            portComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(120, 10), Size = new Size(100, 21) };
            // Sixteen entries are added, so with index 0 preselected and DropDownList allowing
            // only listed items, ComPort stays in 0..15. For example, picking "COM6" gives 5.
            for (int i = 1; i <= 16; i++)
                portComboBox.Items.Add("COM" + i);
            portComboBox.SelectedIndex = 0;

            speedComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(120, 37), Size = new Size(100, 21) };
            // The speeds are boxed ints, which is why ComSpeed can cast SelectedItem straight to
            // int. Preselecting 115200 works because the list finds an item equal to that boxed
            // value.
            speedComboBox.Items.AddRange(new object[] { 9600, 19200, 38400, 57600, 115200 });
            speedComboBox.SelectedItem = 115200;

            // The folder starts as the process's current directory. The text is free to edit, so
            // GenerateFilesFolder returns whatever is typed, without any check.
            folderTextBox = new TextBox { Location = new Point(120, 64), Size = new Size(199, 20), Text = Environment.CurrentDirectory };
            Button browse = new Button { Text = "...", Location = new Point(325, 63), Size = new Size(25, 22) };
            browse.Click += (sender, e) =>
            {
                // The browser opens at the folder currently typed. Cancelling it leaves the text
                // box unchanged.
                using (FolderBrowserDialog dlg = new FolderBrowserDialog { SelectedPath = folderTextBox.Text })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        folderTextBox.Text = dlg.SelectedPath;
                }
            };

            // Because the buttons carry a DialogResult, clicking either one closes the modal
            // dialog with that result, with no handler needed.
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(194, 98), Size = new Size(75, 23) };
            Button cancel = new Button { Text = Lanlara.Xml.Messages.Get("Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(275, 98), Size = new Size(75, 23) };

            Controls.AddRange(new Control[]
            {
                new Label { Text = Lanlara.Xml.Messages.Get("ComPort"), Location = new Point(10, 13), Size = new Size(105, 20) },
                portComboBox,
                new Label { Text = Lanlara.Xml.Messages.Get("ComSpeed"), Location = new Point(10, 40), Size = new Size(105, 20) },
                speedComboBox,
                new Label { Text = Lanlara.Xml.Messages.Get("GenerateFilesFolder"), Location = new Point(10, 67), Size = new Size(105, 20) },
                folderTextBox, browse, ok, cancel
            });
            // Enter presses OK and Escape presses Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public int ComPort
        {
            // Zero-based: 0 stands for COM1.
            get { return portComboBox.SelectedIndex; }
        }

        public int ComSpeed
        {
            get { return (int)speedComboBox.SelectedItem; }
        }

        public string GenerateFilesFolder
        {
            get { return folderTextBox.Text; }
        }
    }
}
