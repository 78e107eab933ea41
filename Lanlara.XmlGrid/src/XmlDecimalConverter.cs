/*
 * Converts text entered for an XML node into a decimal, checking it against the node's schema
 * first. The caption used in messages is the schema's Lanlara:Caption, defaulting to the node
 * name. Empty input gives either a "required" InvalidValue or an empty string. Text the schema
 * rejects, or an exception during the checks, gives an InvalidValue. Only text that passes reaches
 * the base DecimalConverter.
 */
using System;
using System.Globalization;
using System.ComponentModel;
using Lanlara.Xml;

namespace Lanlara.XmlGrid
 {
     public class XmlDecimalConverter : DecimalConverter
     {
         private readonly XmlWithSchemaDocument document;
         private readonly XmlNodeCM xmlNode;

         public XmlDecimalConverter(XmlNodeCM xmlNode, XmlWithSchemaDocument document)
         {
             this.document = document;
             this.xmlNode = xmlNode;
         }

         public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
         {

             string caption = document.GetSchemaAttributeInternal(document.GetSchemaElement(xmlNode),
                                                                   "Lanlara:Caption", xmlNode.Name);
             // Filled through ref by IsBadValueOfSimpleType; it stays empty if an exception is
             // thrown before that call sets it.
             string bad_value_Error = "";
             var str = value as string;

             try
             {
                 if (string.IsNullOrEmpty(str))
                 {
                     var required = document.GetSchemaAttributeInternal(document.GetSchemaElement(xmlNode),
                                                                         "Lanlara:Required", false);

                     // Whether the value is required comes from Lanlara:Required, which defaults
                     // to false; an optional empty value converts to an empty string rather than a
                     // decimal.
                     return required ? new InvalidValue(string.Format(Lanlara.Xml.Messages.Get("RequiredParamNotFilled"), caption)) : "";
                 }

                 if (XmlWithSchemaDocument.IsBadValueOfSimpleType(xmlNode, document.GetSchemaElement(xmlNode), str, ref bad_value_Error))
                     return new InvalidValue(string.Format(Lanlara.Xml.Messages.Get("InvalidValue"), caption, bad_value_Error));
             }
             catch 
             {
                 return new InvalidValue(string.Format(Lanlara.Xml.Messages.Get("InvalidValue"), caption, bad_value_Error));
             }
          
  
             object result;
             // Decimal separators are first turned into commas. If the base parse throws, they are
             // turned into dots and parsing is retried. The culture argument decides which form
             // succeeds, and a failure on the second try propagates to the caller.
             try
             {
                 if (!string.IsNullOrEmpty(str))
                 {
                     value = str.Replace(".", ",");               
                 }

                 result = base.ConvertFrom(context, culture, value);
             }
             catch
             {
                 if (!string.IsNullOrEmpty(str))
                 {
                     value = str.Replace(",", ".");
                 }

                 result = base.ConvertFrom(context, culture, value);    
             }

             return result;
         }
     }
}
