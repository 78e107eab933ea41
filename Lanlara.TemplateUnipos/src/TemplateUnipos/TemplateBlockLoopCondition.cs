/*
 * Holds a block's loop rule as three conditions (Init, Switch, Count), read from text shaped like
 * "L[a,b,c]" and written back in that shape from the conditions' IDs. The string constructor runs
 * Parse. GetTemplateText rebuilds the text. The block start-line parser uses IsLoopCondition to
 * decide that a braced token is a loop rule before creating this type. GetText adds no printed
 * text.
 */
using System;
using Lanlara.Xml;
using System.ComponentModel;
using Lanlara.TemplateMidedex;

namespace Lanlara.TemplateUnipos
{
    [CategoryAttributeLocalized("MiscTemplateUnipos")]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class TemplateBlockLoopCondition : TemplateBase
    {        
        [DisplayNameAttributeLocalized("InitBlockLoopConditionTemplatePlugin")]
        [DescriptionAttributeLocalized("InitBlockLoopConditionDescriptionTemplatePlugin")]
        [TypeConverter(typeof(PossibleConditionsTypeConverter))]
        public Condition Init { get; set; }

        [DisplayNameAttributeLocalized("SwitchBlockLoopConditionTemplatePlugin")]
        [DescriptionAttributeLocalized("SwitchBlockLoopConditionDescriptionTemplatePlugin")]
        [TypeConverter(typeof(PossibleConditionsTypeConverter))]
        public Condition Switch { get; set; }

        [DescriptionAttributeLocalized("CountBlockLoopConditionDescriptionTemplatePlugin")]
        [TypeConverter(typeof(PossibleConditionsTypeConverter))]
        [DisplayNameAttributeLocalized("CountBlockLoopConditionTemplatePlugin")]
        public Condition Count { get; set; }
        
        public TemplateBlockLoopCondition()
        {            
        }

        public TemplateBlockLoopCondition(string format)
        {
            // The result of Parse is dropped. A malformed string leaves all three conditions null,
            // and GetTemplateText then returns "".
            Parse(format);
        }

        /// <summary>
        /// Returns false for empty input, for text not starting with 'L', or for fewer than three
        /// comma-separated parts; the conditions are then left unset.
        /// </summary>
        protected override bool Parse(string format)
        {
            bool allOk = true;
            if (!string.IsNullOrEmpty(format))
            {
                if (format[0] == 'L')
                {
                    //     Splitting the string
                    string conds = format.Substring(1).Trim(new char[] { '[', ']' });
                    // Trim only strips brackets at the two ends, so "L[a,b,c]" gives "a,b,c" and
                    // three parts. Spaces around the commas are not removed and reach the
                    // Condition constructor as they are.
                    string[] conditions = conds.Split(new char[] { ',' });

                    // Extra parts past the third are ignored.
                    if (conditions.Length >= 3)
                    {
                        Init = new Condition(conditions[0]);
                        Switch = new Condition(conditions[1]);
                        Count = new Condition(conditions[2]);
                    }
                    else
                    {
                        allOk = false;
                    }
                }
                else
                {
                    allOk = false;
                }
            }
            else
            {
                allOk = false;
            }
            return allOk;
        }

        public override string GetTemplateText()
        {
            string str = "";

            // Writes nothing unless all three conditions are set, so a half-filled loop leaves no
            // text.
            if (Init != null && Switch != null && Count != null)
            {
                // Written from each Condition's ID, not from the parsed part. Example: IDs "a",
                // "b" and "c" give "L[a,b,c]", which Parse splits back into the same three parts.
                str = String.Format("L[{0},{1},{2}]", Init.ID, Switch.ID, Count.ID);
            }

            return str;
        }

        public override bool GetText(ref string result)
        {
            // Appends nothing to result, so a loop rule adds no printed text.
            return true;
        }
        
        public static bool IsLoopCondition(string rule)
        {
            // Only the first character is checked, so a token such as "Lx" counts as a loop rule
            // even though Parse later rejects it.
            return !string.IsNullOrEmpty(rule) && rule[0] == 'L';
        }

        public override string ToString()
        {
            return "";
        }
    }

}
