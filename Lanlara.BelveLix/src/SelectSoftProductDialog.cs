/*
 * Dialog that lists LicenseFilesDialog.Products in a combo box, preselects the first entry, and
 * exposes the chosen entry as SoftProduct.
 */
using System.Windows.Forms;
using Lanlara.Xml.UI;

namespace Lanlara.BelveLix
{
    public partial class SelectSoftProductDialog : LocalizableDialog
    {
        public SelectSoftProductDialog()
        {
            InitializeComponent();
            Localize();

            softProductComboBox.Items.AddRange(LicenseFilesDialog.Products);
            // Setting index 0 requires Products to hold at least one item; otherwise the combo box
            // throws.
            softProductComboBox.SelectedIndex = 0;
        }

        public string SoftProduct
        {
            get 
            {
                // Returns null when nothing is selected.
                if (softProductComboBox.SelectedItem == null)
                    return null;

                return (string)softProductComboBox.SelectedItem; 
            }
        }
    }
}
