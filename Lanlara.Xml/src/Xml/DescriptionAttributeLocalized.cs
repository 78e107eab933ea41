/*
 * Attribute subclasses that pass property-grid display names, descriptions and categories through
 * Messages.Get, so each string given in code is used as a lookup key rather than shown as text.
 */
using System.ComponentModel;
using System.Resources;
using System.Windows.Forms;

namespace Lanlara.Xml
{
    /// <summary>
    /// Summary description for DisplayNameAttributeLocalized.
    /// </summary>
    public class DisplayNameAttributeLocalized : DisplayNameAttribute
    {
        public DisplayNameAttributeLocalized(string value)
        {
            // The name is resolved once, when the attribute is constructed.
            DisplayNameValue = Messages.Get(value);
        }
    }

    /// <summary>
    /// Summary description for DescriptionAttributeLocalized.
    /// </summary>
    public class DescriptionAttributeLocalized : DescriptionAttribute
    {
        public DescriptionAttributeLocalized(string value)
        {
            DescriptionValue = Messages.Get(value);
        }
    }
    public class CategoryAttributeLocalized : CategoryAttribute
    {
        public CategoryAttributeLocalized(string value)
            : base(value)
        {

        }
        /// <summary>
        /// CategoryAttribute calls this the first time its Category is read, so the category lookup
        /// is deferred until then.
        /// </summary>
        protected override string GetLocalizedString(string value)
        {
            return Messages.Get(value);
        }
    }
}
