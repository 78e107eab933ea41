/*
 * A composite editor made of a read-only text box beside a "..." button. WizardParameterControl
 * seeds the text box, hooks its TextChanged, and opens a custom dialog on the button's Click. Text
 * reports the text box's contents.
 */
using System.Windows.Forms;
using Lanlara.Xml;
using Lanlara.Xml.UI;

namespace Lanlara.WizardPlugin
{
    /// <summary>
    /// UserControl для редактирования параметров мастера, содержащих кнопку выбора
    /// </summary>
    public partial class WizardParameterControlWithButton : UserControl
    {
        public WizardParameterControlWithButton()
        {
            InitializeComponent();
        }

        public Nevron.UI.WinForm.Controls.NTextBox TextBoxControl
        {
            get { return textBox; }
        }

        public Nevron.UI.WinForm.Controls.NButton ButtonControl
        {
            get { return button; }
        }

        public override string Text
        {
            get { return textBox.Text; }
        }       
    }
}
