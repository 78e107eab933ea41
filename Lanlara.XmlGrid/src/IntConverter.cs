/*
 * Validates integer input for grid fields against the node's schema before converting it to a
 * long. ConvertFrom first looks up the field caption for messages. Empty text is rejected only for
 * required fields and otherwise returns an empty string. A schema failure, or an exception from
 * the checks, returns an InvalidValue. Only text that passes the checks reaches the Int64 parse.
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
	/// Converter for integer values
	/// </summary>
	public class IntConverter: Int64Converter
	{	
	    private readonly XmlWithSchemaDocument document;
	    private readonly XmlNodeCM xmlNode;

        public IntConverter(XmlNodeCM xmlNode, XmlWithSchemaDocument document)
        {
            this.document = document;
            this.xmlNode = xmlNode;

        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string name = document.GetSchemaAttributeInternal(document.GetSchemaElement(xmlNode), "Lanlara:Caption", xmlNode.Name);

            // Filled through ref by the schema check; if a lookup throws before that, the message
            // carries an empty detail.
            string err = "";
            try
            {
                // Empty input is rejected only when Lanlara:Required is true; otherwise an empty
                // string is returned.
                if (string.IsNullOrEmpty(value as string))
                {
                    var required = document.GetSchemaAttributeInternal(document.GetSchemaElement(xmlNode), "Lanlara:Required", false);
                    // The cast to object gives both branches of the conditional a common type.
                    return required ? new InvalidValue(string.Format(Messages.Get("RequiredParamNotFilled"), name)) : "" as object;
                }

                if (XmlWithSchemaDocument.IsBadValueOfSimpleType(xmlNode, document.GetSchemaElement(xmlNode), (string)value, ref err))
                {
                    return new InvalidValue(string.Format(Messages.Get("InvalidValue"), name, err));
                }
            }			
            catch 
            {                
                return new InvalidValue(string.Format(Messages.Get("InvalidValue"), name, err));
            }

            // Exceptions from the base parse are not caught here.
            return base.ConvertFrom(context, culture, value);
        }       
    }
}
