/*
 * Validates text typed into a property grid before converting it to the property's type. An empty
 * string gives null. Otherwise the text must match the regex mask and then pass the document's
 * simple-type check for the node. A failure returns an InvalidValue carrying a localized message
 * instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Lanlara.XmlGrid
{
    public class MaskedConverter : StringConverter
    {
        string valueMask;
        Xml.XmlNodeCM xmlNode;
        Xml.XmlWithSchemaDocument document;

        public MaskedConverter(string mask, Xml.XmlNodeCM node, Xml.XmlWithSchemaDocument doc)
            : base()
        {
            this.valueMask = mask;
            this.xmlNode = node;
            this.document = doc;
        }

        public override object
            ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, Object value)
        {
            // Rebuilt on each call; IsMatch succeeds on a match anywhere in the text unless the
            // mask itself uses ^ and $ anchors.
            Regex mask = new Regex(valueMask); string strValue = value.ToString();
            Type type = context.PropertyDescriptor.PropertyType;

            // Checked before the mask, so empty input is always accepted as null.
            if (strValue.Length == 0) return null;
            if (!mask.IsMatch(strValue))
                return new InvalidValue(Xml.Messages.Get("InvalidFormat"));

            string errorMessage = null;
            if (document.IsBadValueOfSimpleType(xmlNode, strValue, ref errorMessage))
            {
                // The error text combines the field caption from the schema with the validator's
                // own message.
                string caption = document.GetSchemaAttributeInternal(document.GetSchemaElement(xmlNode),
                    @"Lanlara:Caption", xmlNode.Name);
                return new InvalidValue(string.Format(Xml.Messages.Get("InvalidValue"),
                    caption, errorMessage));
            }

            // The original value, not the string, is converted with the given culture to the type
            // of the property being edited.
            return Convert.ChangeType(value, type, culture);
        }
    }
}
