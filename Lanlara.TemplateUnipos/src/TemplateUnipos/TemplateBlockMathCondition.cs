/*
 * Keeps one arithmetic condition of a template as raw text, minus its leading 'E' marker. Parse
 * stores or merges 'E' rules into MathUnparsed, GetTemplateText puts the 'E' back for saving, and
 * the block adds no printed text.
 */
using System;
using System.ComponentModel;
using Lanlara.Xml;

namespace Lanlara.TemplateUnipos
{
    [CategoryAttributeLocalized("MiscTemplateUnipos")]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class TemplateBlockMathCondition : TemplateBase
    {
        [DisplayNameAttributeLocalized("MathConditionBlockUnparsedTemplatePlugin")]
        [DescriptionAttributeLocalized("MathConditionBlockUnparsedDescriptionTemplatePlugin")]
        public string MathUnparsed
        {
            get;
            set;
        }

        public TemplateBlockMathCondition()
        {
        }

        public TemplateBlockMathCondition(string format)
        {
            Parse(format);
        }
        protected override bool Parse(string format)
        {
            // Input without a leading 'E' is ignored, but the method still reports it as parsed.
            if (!string.IsNullOrEmpty(format) && format[0] == 'E')
            {
                if (MathUnparsed == null)
                {
                    MathUnparsed = format.Substring(1);
                }
                else
                {
                    // A second rule is joined with &&. The last character of the stored text and
                    // the first two characters of the new rule are dropped, so stored "(a>1)" plus
                    // "E(b<2)" gives "(a>1 && b<2)".
                    MathUnparsed = MathUnparsed.Substring(0, MathUnparsed.Length - 1) + " && " + format.Substring(2);
                }
            }
            return true;
        }

        public static bool IsMathCondition(string rule)
        {
            return !string.IsNullOrEmpty(rule) && rule[0] == 'E';
        }

        public override string GetTemplateText()
        {
            string str = "";
            
            if (!string.IsNullOrEmpty(MathUnparsed))
            {
                str = String.Format("E{0}", MathUnparsed);
            }
            
            return str;
        }

        public override bool GetText(ref string result)
        {
            return true;
        }

        public bool Check()
        {
            return true;
        }

        public override string ToString()
        {
            return "";
        }
    }
}
