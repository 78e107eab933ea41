using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Xml.Schema;
using Lanlara.Xml;
using Lanlara.Xml.UI;

namespace Lanlara.XmlGrid
{
    /// <summary>
    /// Drop-down editor for a list of enumeration values: the values are ticked in a
    /// ChoiceDropDownControl and given back joined with ';'.
    /// </summary>
    public class ChoiceDropDownEditor : UITypeEditor
    {
        private readonly XmlNodeCM node;
        private readonly XmlSchemaElement nodeSchema;

        public ChoiceDropDownEditor(XmlNodeCM node, XmlSchemaElement nodeSchema)
        {
            this.node = node;
            this.nodeSchema = nodeSchema;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            if (context != null && provider != null)
            {
                IWindowsFormsEditorService svc = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
                if (svc != null)
                {
                    ChoiceDropDownControl control = new ChoiceDropDownControl(node, nodeSchema, true);
                    // The control closes the drop-down through the editor service in its Tag.
                    control.Tag = svc;
                    svc.DropDownControl(control);
                    value = control.Text;
                }
            }
            return value;
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            if (context != null)
                return UITypeEditorEditStyle.DropDown;
            return base.GetEditStyle(context);
        }
    }
}
