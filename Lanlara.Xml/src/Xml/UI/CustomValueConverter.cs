/*
 * Two adapters for a DSN setting. DSNSettingConverter discards the document, node, schema and
 * params it is given, turns a stored value into its edited form with Util.DecodeDSN and back with
 * Util.EncodeDSN, and publishes the stored value unchanged. DSNSettingViewConverter converts only
 * to string, showing the localized "Database" label followed by the DSN from DatabaseUtil.GetDSN.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;

using Lanlara.DB;

namespace Lanlara.Xml.UI
{
    public class DSNSettingConverter : CustomValueConverter
    {
        #region CustomValueConverter Members

        /// <summary>
        /// The context setters keep nothing, so each conversion depends only on the string passed
        /// in.
        /// </summary>
        XmlWithSchemaDocument CustomValueConverter.Document
        {
            set { }
        }

        XmlNodeCM CustomValueConverter.Node
        {
            set { }
        }

        XmlSchemaElement CustomValueConverter.NodeSchema
        {
            set { }
        }

        string CustomValueConverter.Params
        {
            set { }
        }

        string CustomValueConverter.ConvertValueToRepresentation(string value)
        {
            return Util.DecodeDSN(value);
        }

        string CustomValueConverter.ConvertRepresentationToValue(string representation)
        {
            return Util.EncodeDSN(representation);
        }

        /// <summary>
        /// Publishing skips decoding and returns the stored value as is.
        /// </summary>
        string CustomValueConverter.ConvertValueToPublishing(string value)
        {
            return value;
        }

        #endregion
    }

    public class DSNSettingViewConverter : TypeConverter
    {
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destType)
        {
            return destType == typeof(string);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
        {
            // A value that is not a string reaches GetDSN as null through the as cast.
            return string.Format("{0}={1}", Xml.Messages.Get("Database"), DatabaseUtil.GetDSN(value as string));
        }
    }
}
