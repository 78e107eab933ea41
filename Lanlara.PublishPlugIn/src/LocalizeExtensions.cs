using System.Windows.Forms;
using Lanlara.Xml.UI;

namespace Lanlara.PublishPlugIn
{
    /// <summary>
    /// Localize() for controls that are not dialogs: each "%Key%" in their texts, and in those of
    /// their children and menu items, becomes the message of the current language.
    /// </summary>
    internal static class LocalizeExtensions
    {
        public static void Localize(this Control control)
        {
            control.Text = LocalizableDialog.LocalizeString(control.Text);
            if (control is ToolStrip strip)
                Localize(strip.Items);
            foreach (Control child in control.Controls)
                child.Localize();
        }

        private static void Localize(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                item.Text = LocalizableDialog.LocalizeString(item.Text);
                if (item is ToolStripDropDownItem dropDown)
                    Localize(dropDown.DropDownItems);
            }
        }
    }
}
