/*
 * Supplies a drop-down time picker for grid properties. GetEditStyle asks for a drop-down whenever
 * a context exists. EditValue gets the Windows Forms editor service and shows a TimeControl bound
 * to the node, then returns that control's Value. With no context, provider or service, the
 * incoming value is returned unchanged.
 */
using System;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing.Design;
using Lanlara.XmlGrid;
using Lanlara.Xml;

namespace Lanlara.XmlGrid
{
	/// <summary>
	/// Editor for custom control.
	/// </summary>
	public class TimeEditor : System.Drawing.Design.UITypeEditor
    {
		private readonly XmlNodeCM node;
        public TimeEditor(XmlNodeCM node)
        {
			this.node = node;
		}

        /// <summary>
        /// Override EditValue for TimePicker
        /// </summary>
        /// <param name="context"></param>
        /// <param name="provider"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
			if (context != null && provider != null)
			{
				IWindowsFormsEditorService svc = (IWindowsFormsEditorService)
					provider.GetService(typeof(IWindowsFormsEditorService));

				if (svc != null) 
				{
					TimeControl control = new TimeControl(node);
					// Tag carries the editor service into the control.
					control.Tag = svc;
					// DropDownControl blocks until the drop-down closes, so Value is read only
					// after editing ends.
					svc.DropDownControl(control);
					value = control.Value;
				}
            }
			return value;
        }
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
			if (context != null)
			{
				return UITypeEditorEditStyle.DropDown;
			}
			return base.GetEditStyle(context);
        }
    }
}
