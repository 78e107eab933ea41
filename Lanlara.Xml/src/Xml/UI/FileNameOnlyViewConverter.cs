using System;
using System.Globalization;
using System.IO;
using System.Xml.Schema;

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// Class is used to display only the file name instead of full path.
    /// </summary>
    class FileNameOnlyConverter: CustomValueConverter
    {
        #region custom value converter members

        /// <summary>
        /// For example, "C:\data\in.xml" is shown as "in.xml". ConvertRepresentationToValue returns
        /// its input unchanged, so the stored full path is kept only as long as the edited text is
        /// not fed back.
        /// </summary>
        String CustomValueConverter.ConvertValueToRepresentation(String value)
        {
            return Path.GetFileName(value);
        }

        String CustomValueConverter.ConvertRepresentationToValue(String representation)
        {
            return representation;
        }

        String CustomValueConverter.ConvertValueToPublishing(String value)
        {
            return value;
        }

        XmlWithSchemaDocument CustomValueConverter.Document
        {
            set { this.document = value; }
        }

        XmlNodeCM CustomValueConverter.Node
        {
            set { this.node = value; }
        }

        XmlSchemaElement CustomValueConverter.NodeSchema
        {
           set { this.nodeSchema = value; }
        }

        String CustomValueConverter.Params
        {
            set {}
        }

        #endregion

        private XmlSchemaElement nodeSchema;
        private XmlNodeCM node;
        private XmlWithSchemaDocument document;
    }


    /// <summary>
    /// Class is used to display only the file name instead of full path. It is a standard .Net type converter.
    /// </summary>
    public class FileNameOnlyViewConverter : System.ComponentModel.TypeConverter
    {

        public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context, Type destType)
        {
            return (destType == typeof(string));
        }

        /// <summary>
        /// A non-string value becomes null, and Path.GetFileName(null) returns null.
        /// </summary>
        public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
        {
            return Path.GetFileName(value as string);
        }
    }
}
