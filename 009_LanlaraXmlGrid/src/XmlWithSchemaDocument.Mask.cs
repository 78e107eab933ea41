using System;
using System.Xml.Schema;

namespace Lanlara.Xml
{
    public partial class XmlWithSchemaDocument
    {
        /// <summary>
        /// The regular expression a value of the element must match (Lanlara:Mask), or null when
        /// the schema gives none.
        /// </summary>
        public static string GetMask(Type valueType, XmlNodeCM node, XmlSchemaElement schemaElement)
        {
            string mask = GetSchemaAttribute(schemaElement, "Lanlara:Mask", (string)null);
            return string.IsNullOrEmpty(mask) ? null : mask;
        }
    }
}
