/*
 * Lets a property grid edit a condition-flags value in a drop-down instead of a modal dialog.
 * GetEditStyle asks for the drop-down style whenever a context is given. The grid then calls
 * EditValue, which shows a ConditionsControl built from the current value and returns a clone of
 * that control's conditions after it closes.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Lanlara.TemplateUnipos;

namespace Lanlara.TemplateMidedex
{
    /// <summary>
    /// 
    /// Class <b>ConditionsDropDownEditor</b>
    /// <para>UITypeEditor for conditions combobox</para>
    /// <para>Replaces SendKeys('{F4}') for showing dropdown list</para>
    /// </summary>
    public class ConditionsDropDownEditor : UITypeEditor
    {
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            if ((context != null) && (provider != null))
            {
                IWindowsFormsEditorService editorService = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));

                if ((editorService != null) && (value != null))
                {
                    // Displays the drop-down editor
                    ConditionsControl control = new ConditionsControl((TemplateLineProperty.ConditionFlags)value);
                    control.Tag = editorService;
                    // DropDownControl returns only when the drop-down closes, so CurrentConditions
                    // is read after the user has finished choosing.
                    editorService.DropDownControl(control);
                    value = control.CurrentConditions.Clone();
                }
            }
            // If the context, provider, editor service or value is missing, the incoming value
            // passes through unchanged.
            return base.EditValue(context, provider, value);
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return context == null ? base.GetEditStyle(context) : UITypeEditorEditStyle.DropDown;
        }
    }
}
