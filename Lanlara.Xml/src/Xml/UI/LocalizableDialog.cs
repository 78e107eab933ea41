using System.Windows.Forms;

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// Base form of the program's dialogs. Texts written as "%Key%" in the designers are replaced
    /// by the messages of the current language when the dialog calls Localize().
    /// </summary>
    public class LocalizableDialog : Form
    {
        private bool closeButton = true;

        public LocalizableDialog()
        {
        }

        /// <summary>
        /// Replaces each "%Key%" in the text with Messages.Get("Key").
        /// </summary>
        public static string LocalizeString(string text)
        {
            return XmlWithSchemaDocument.GetNodeUINameWithReplacedResource(text);
        }

        /// <summary>
        /// Localizes the caption of the dialog and the texts of all its controls.
        /// </summary>
        public void Localize()
        {
            Text = LocalizeString(Text);
            LocalizeControls(Controls);
        }

        private static void LocalizeControls(Control.ControlCollection controls)
        {
            foreach (Control control in controls)
            {
                // Only texts holding a key are set, so controls whose text is their value keep it.
                string text = LocalizeString(control.Text);
                if (text != control.Text)
                    control.Text = text;

                if (control is DataGridView grid)
                {
                    foreach (DataGridViewColumn column in grid.Columns)
                    {
                        column.HeaderText = LocalizeString(column.HeaderText);
                    }
                }
                else if (control is ToolStrip strip)
                {
                    LocalizeItems(strip.Items);
                }

                LocalizeControls(control.Controls);
            }
        }

        private static void LocalizeItems(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                item.Text = LocalizeString(item.Text);
                if (item is ToolStripDropDownItem dropDown)
                {
                    LocalizeItems(dropDown.DropDownItems);
                }
            }
        }

        /// <summary>
        /// Whether the user can resize the dialog by its border.
        /// </summary>
        public bool Sizable
        {
            get { return FormBorderStyle == FormBorderStyle.Sizable || FormBorderStyle == FormBorderStyle.SizableToolWindow; }
            set
            {
                if (value != Sizable)
                    FormBorderStyle = value ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog;
            }
        }

        /// <summary>
        /// Whether the icon is shown in the caption.
        /// </summary>
        public bool ShowCaptionImage
        {
            get { return ShowIcon; }
            set { ShowIcon = value; }
        }

        /// <summary>
        /// Whether the caption has a close button.
        /// </summary>
        public bool CloseButton
        {
            get { return closeButton; }
            set
            {
                closeButton = value;
                ControlBox = value;
            }
        }
    }
}
