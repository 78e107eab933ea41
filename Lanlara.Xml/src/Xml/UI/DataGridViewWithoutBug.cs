using System.Windows.Forms;
using Nevron.UI.WinForm.Controls;
using Nevron.GraphicsCore;
using Nevron.UI;

namespace Lanlara.Xml.UI
{
	/// <summary>
	/// !!!Removes bug with force update in Nevron'sDataGridView class.
	/// </summary>
	public class NDataGridViewWithoutBug : NDataGridView 
	{
		/// <summary>
		/// Any exception from the base mouse-down handling is swallowed, so a click on a cell never
		/// fails outward.
		/// </summary>
		protected override void  OnCellMouseDown(System.Windows.Forms.DataGridViewCellMouseEventArgs e)
		{
			try
			{
				base.OnCellMouseDown(e);
			}
			catch
			{
				//!!УБЬЕТ INVALIDATE
			}
		}
	}
}

/******************/
namespace Lanlara.Xml.UI
{
	/// <summary>
	/// !!!Removes bug with force update in NTreeList class.
	/// </summary>
    public class NTreeListWithoutBug : NTreeList
    {
        /// <summary>
        /// Falls back to the unmapped rectangle when the base mapping throws.
        /// </summary>
        public override NRectangle MapRect(NRectangle rect, NLightUIItem item)
        {
            try
            {
                return base.MapRect(rect, item);
            }
            catch
            {
                //!!бывает непонятно
            }

            return rect;
        }
    }
}

/******************/
namespace Lanlara.Xml.UI
{
	/// <summary>
	/// !!!Removes bug with force update in Nevron's TreeView class.
	/// </summary>
	public class NTreeViewWithoutBug : NTreeView 
	{
        /// <summary>
        /// Every exception from base message handling is discarded, for all messages.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            try
            {
                base.WndProc(ref m);
            }
            catch
            {
                //!!УБЬЕТ ЗАВИСИМОСТЬ ОТ ОТРИСОВКИ ЭЛЕМЕНОВ ДЕРЕВА С ПРИМЕНЕНИЕМ КРАСОК И НАКРЫТИЕМ ИХ ДРУГИМИ ОТРИСОВЩИКАМИ.
            }
        }
	}
}

/******************/
namespace Lanlara.Xml.UI
{
	/// <summary>
	/// !!!Removes bug with force update in nevron's StatusBar class.
	/// </summary>
	public class NStatusBarWithoutBug : NStatusBar
	{
		protected override void WndProc(ref Message m)
		{
			// Only WM_MOVE has its exceptions swallowed; every other message lets them propagate.
			if (m.Msg == 0x3) // WM_MOVE
			{
				try
				{
					base.WndProc(ref m);
				}
				catch
				{
					//!!Empty recursive call
				}
			}
			else
			{
				base.WndProc(ref m);
			}
		}
	}
}

/******************/
namespace Lanlara.Xml.UI
{
    public class NNavigationPaneWithoutBug : NNavigationPane
    {
        protected override void OnConfigureCommandClicked(CommandEventArgs args)
        {
            base.OnConfigureCommandClicked(args);

            //! need to redraw navbar due to when changing the configuration view the panel is not redrawn
            //это сделано, потому что NNavigationPane иногда неправильно перерисовывается при очистке
            Refresh();
        }

        /// <summary>
        /// Setting the button height to a different value and back forces the pane to lay out
        /// again; drawing is suspended so the interim height is never seen.
        /// </summary>
        public void RefreshPane()
        {
            ControlHelper.SuspendDrawing(this);
            try
            {
                var originalHeight = ButtonsPreferredHeight;

                // Toggles to 0, or to the button height when the height is already 0, so the value
                // always really changes.
                ButtonsPreferredHeight = originalHeight != 0 ? 0 : ButtonSize.Height;
                ButtonsPreferredHeight = originalHeight;
            }
            finally
            {
                ControlHelper.ResumeDrawing(this);
            }
        }
    }
}
