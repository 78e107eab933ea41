using System.Windows.Forms;

namespace Lanlara.PublishPlugIn
{
    /// <summary>
    /// The flow panel of the loading window's progress bars, double buffered so that the bars,
    /// updated many times a second, do not flicker.
    /// </summary>
    public class FlowLayoutPanelEx : FlowLayoutPanel
    {
        public FlowLayoutPanelEx()
        {
            DoubleBuffered = true;
        }
    }
}
