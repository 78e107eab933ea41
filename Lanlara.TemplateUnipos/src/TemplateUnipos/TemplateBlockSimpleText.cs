/*
 * Represents a run of literal template text. Parse stores the string verbatim in SimpleText,
 * GetTemplateText returns it unchanged for saving, and GetText appends it to the printed result.
 */
using System.ComponentModel;
using Lanlara.Xml;

namespace Lanlara.TemplateUnipos
{
    [CategoryAttributeLocalized("MiscTemplateUnipos")]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class TemplateBlockSimpleText : TemplateBase
    {
        [DisplayNameAttributeLocalized("SimpleTextTemplatePlugin")]
        [DescriptionAttributeLocalized("SimpleTextDescriptionTemplatePlugin")]
        [CategoryAttributeLocalized("PrintItemTemplatePlugin")]
        public string SimpleText
        {
            get;
            set;
        }

        public TemplateBlockSimpleText(string text)
        {
            Parse(text);
        }

        protected override bool Parse(string text)
        {
            SimpleText = text;
            return true;
        }

        public override string GetTemplateText()
        {
            return SimpleText;
        }

        public override bool GetText(ref string result)
        {
            // Appends rather than assigns, so several blocks can build one shared result string.
            result += SimpleText;
            return true;
        }
    }
}
