/*
 * Holds the condition model shown in property grids and a converter that summarises a condition
 * list as one line of text. Condition keeps a static registry, AllConditions, shared by every
 * caller, which GetConditionFromConditions searches by ID. Descriptions come from localized
 * messages whose keys are built from the ID. CollectionTypeConverter renders a List<Condition> as
 * Description(Value) entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Design;
using System.Drawing.Text;
using System.Windows.Forms;
using Lanlara.Xml;
using ResourceLibrary = Lanlara.ResourceLibrary.ResourceLibrary;
using System.ComponentModel;

namespace Lanlara.TemplateUnipos
{
    /// <summary>
    /// Converts only to string. For a List&lt;Condition&gt; each entry adds "Description(Value);":
    /// conditions A/1 and B/2 give "A(1);B(2);" and an empty list gives "". Any other value gets
    /// the localized ListTemplateUnipos text.
    /// </summary>
    internal class CollectionTypeConverter : TypeConverter
    {
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destType)
        {
            return destType == typeof(string);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
        {
            List<Condition> conds = value as List<Condition>;
            string res = Messages.Get("ListTemplateUnipos");

            if (conds != null)
            {
                res = "";
                foreach (Condition cond in conds)
                {
                    res += string.Format("{0}({1});", cond.Description, cond.Value);
                }
                return res;
            }
            
            return res;
        }
    }

    [Serializable]
    public class Condition
    {
        #region conditions

        /// <summary>
        /// Process-wide list; the setter replaces the whole list, so a reference taken from
        /// AllConditions before a set still points to the old list.
        /// </summary>
        private static List<Condition> allConditions = new List<Condition>();

        public static List<Condition> AllConditions
        {
            get { return Condition.allConditions; }
            set { Condition.allConditions = value; }
        }
        #endregion

        /// <summary>
        /// Linear search using ordinal string equality; when IDs repeat the first match wins, and
        /// the method returns null when nothing matches or the list is empty.
        /// </summary>
        public static Condition GetConditionFromConditions(string conditionID)
        {
            Condition result = null;
            foreach (Condition cond in allConditions)
            {
                if (cond.ID == conditionID)
                {
                    result = cond;
                    break;
                }
            }
            return result;
        }
        

        public Condition()
        {
            this.ID = "";
            this.Value = "";
            this.Description = "";
        }

        public Condition(string ID, string desc, string value)
        {
            this.ID = ID;
            this.Value = value;
            this.Description = desc;
        }

        /// <summary>
        /// The description is looked up from the ID, and the value starts empty.
        /// </summary>
        public Condition(string ID)
        {
            this.ID = ID;
            this.Value = "";
            this.Description = GetConditionDescription(ID);
        }

        public Condition(string ID, string value)
        {
            this.ID = ID;
            this.Value = value;
            this.Description = GetConditionDescription(ID);
        }

        public override string ToString()
        {
            // For example, ID "7" with Description "Total" gives "[7] Total".
            return string.Format("[{0}] {1}", ID, Description);
        }

        /// <summary>
        /// ID and Description are read-only in the property grid; only Value can be edited there.
        /// </summary>
        [DescriptionAttributeLocalized("ConditionIDDescriptionTemplatePlugin"),
       CategoryAttributeLocalized("MiscTemplateUnipos"), ReadOnly(true),
       DisplayNameAttributeLocalized("ConditionIDTemplatePlugin")]
        public string ID { get; set; }

        [ReadOnly(true),
             DisplayNameAttributeLocalized("ConditionDescriptionTemplatePlugin"),
             DescriptionAttributeLocalized("ConditionDescriptionDescriptionTemplatePlugin"),
             CategoryAttributeLocalized("MiscTemplateUnipos") ]
        public string Description { get; set; }

        [DisplayNameAttributeLocalized("ConditionValueTemplatePlugin"),
         CategoryAttributeLocalized("MiscTemplateUnipos"),
         DescriptionAttributeLocalized("ConditionValueDescriptionTemplatePlugin")]
        public string Value { get; set; }

        public static string GetConditionDescription(string ID)
        {
            // The message key is "Condition" + ID + "TemplateUnipos", so ID "7" looks up
            // "Condition7TemplateUnipos".
            return Messages.Get(string.Format("Condition{0}TemplateUnipos", ID));
        }

        public static string GetConditionFullDescription(string ID)
        {
            string result = Messages.Get(string.Format("Condition{0}TemplateUniposFull", ID));
            // When the lookup returns its key text unchanged, the method returns "" instead, so
            // conditions without a full description yield empty text.
            if (result != string.Format("Condition{0}TemplateUniposFull", ID))
                return result;
            return "";
        }
    }
}
