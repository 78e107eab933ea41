/*
 * Converts between text and DateTime for date, time and date-time grid fields. ConvertTo formats a
 * DateTime with the current culture's short pattern picked by DateTimeType, passes strings through
 * untouched and shows null as empty text. ConvertFrom turns null, DBNull or empty text into null
 * and otherwise parses with the base converter. Any parse failure becomes an InvalidValue whose
 * message names the field. The node and document are used only to look up that field name.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Globalization;
using System.Windows.Forms;
using Lanlara.Xml.UI;
using Lanlara.Xml;
using Messages=Lanlara.Xml.Messages;

namespace Lanlara.XmlGrid
{
    /// <summary>
    /// Converter for DateTime Control with masked
    /// </summary>
    public class DateTimeConverter : System.ComponentModel.DateTimeConverter
    {
        /// <summary>
        /// Selects the display pattern in ConvertTo; a value outside the three date kinds leaves
        /// formatting to the base converter.
        /// </summary>
        private readonly XmlGridNodeSchemaBinded.DateTimeTypes DateTimeType;
        private readonly XmlWithSchemaDocument document;
        private readonly XmlNodeCM xmlNode;

        public DateTimeConverter(XmlNodeCM xmlNode, XmlWithSchemaDocument document, XmlGridNodeSchemaBinded.DateTimeTypes dateTimeType)
        {
            this.document = document;
            this.xmlNode = xmlNode;
            this.DateTimeType = dateTimeType; 
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            var converter = context.PropertyDescriptor.Converter;
            // Stored text that is not a date is shown as it is.
            if (value is string)
                return value;

            // The three branches differ only in pattern: "g" gives the short date with short time,
            // "d" the short date alone, and "T" the long time alone.
            if (DateTimeType == XmlGridNodeSchemaBinded.DateTimeTypes.DateTime)
            {
                if (value == null)
                    return "";
                return ((DateTime)value).ToString("g");
            }
            else if (DateTimeType == XmlGridNodeSchemaBinded.DateTimeTypes.Date)
            {
                if (value == null)
                    return "";
                
                return ((DateTime)value).ToString("d");
            }
            else if (DateTimeType == XmlGridNodeSchemaBinded.DateTimeTypes.Time)
            {
                if (value == null)
                    return "";

            return ((DateTime)value).ToString("T");

            }
            // Reached only when DateTimeType is none of the three date kinds.
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // The test runs before the try, and the cast treats any other non-null value as a
            // string.
            if (value == null || value == DBNull.Value || ((string)value).Equals(""))
                return null;
            else
            {
                try
                {
                    return base.ConvertFrom(context, culture, value);
                }
                catch
                {
                    // A parse failure returns InvalidValue instead of throwing, so SetValue can
                    // show the message. The field is named by Lanlara:Caption, falling back to
                    // the node name.
                    string name = document.GetSchemaAttributeInternal(document.GetSchemaElement(xmlNode), "Lanlara:Caption", xmlNode.Name);
                    return new InvalidValue(string.Format(Messages.Get("InvalidValue"), name, value));

                }
            }
        }

    }
}
