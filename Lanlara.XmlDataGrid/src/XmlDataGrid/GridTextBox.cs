/*
 * Plain text cell editor: Value reads and writes Text, storing any assigned value in its ToString
 * form, and the edit commands go to the text box's own clipboard methods.
 */
using System.Windows.Forms;
using Lanlara.Xml;
using NevronNet = Nevron.UI.WinForm.Controls;
using Lanlara.LogRoute;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.XmlDataGrid
{
	public class GridTextBox:NevronNet.NTextBox,CustomEditControl
	{
		#region CustomEditControl Members
		public object Value
		{
			get
			{
				return Text;
			}
			set
			{
				Text = value.ToString();
			}
		}
		void CustomEditControl.Copy()
		{
			Copy();
		}
		void CustomEditControl.Cut()
		{
			Cut();
		}
		void CustomEditControl.Paste()
		{
			Paste();
		}
		#endregion
	}
}
