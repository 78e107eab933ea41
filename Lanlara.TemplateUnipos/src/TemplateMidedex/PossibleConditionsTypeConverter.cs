/*
 * Turns the list of all known conditions into a fixed choice list for a property grid, with an
 * empty first entry meaning no condition. Each Condition is shown as "[ID] Description". Text
 * chosen from the list is turned back into a Condition by reading the ID between the brackets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using Lanlara.TemplateMidedex;
using Lanlara.TemplateUnipos;

namespace Lanlara.TemplateMidedex
{
    /// <summary>
    /// 
    /// Class <b>PossibleConditionsTypeConverter</b>
    /// 
    /// 
    /// </summary>
    class PossibleConditionsTypeConverter : System.ComponentModel.StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // Exclusive, so the grid accepts only entries from GetStandardValues and no free text.
            return true;
        }

        public override System.ComponentModel.TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            List<Condition> ret = new List<Condition>(Condition.AllConditions);
            // This placeholder has ID "-1" and sits at index 0. ConvertTo shows it as empty text,
            // and ConvertFrom maps it back to null.
            ret.Insert(0, new Condition("-1","", ""));

            return new System.ComponentModel.TypeConverter.StandardValuesCollection(ret); 
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
        {
            string ret = "";
            Condition condition = value as Condition;
            if (condition != null)
            {
                ret = (condition.ID == "-1") ? "" : String.Format("[{0}] {1}", condition.ID, condition.Description);
            }
                return ret;
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            Condition ret = null;

            string str = value as string;
            if (str != null)
            {
                int pos = str.IndexOf(']');
                if (pos != -1)
                {
                    // Example: for "[12] Foo", pos is 3, the Substring is "[12", and trimming
                    // gives "12". The description is looked up again rather than taken from the
                    // text, and text without ']' yields null.
                    string condition = str.Substring(0, pos).Trim(new char[] { '[', ']' });
                    ret = (condition=="-1") ? null : new Condition(condition, Condition.GetConditionDescription(condition), "");
                 }
            }

            return ret;
        }
        
    }
}
