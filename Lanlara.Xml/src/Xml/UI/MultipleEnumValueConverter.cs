/*
 * Converts semicolon-separated lists of enumeration items between stored values, displayed names
 * and published values, using the enumeration facets of a schema type named in the parameters.
 * NodeSchema must be set before Params, because Params looks the type up in the schema root found
 * there. The three conversion methods then read the facets that Params picked. Document and Node
 * are accepted and ignored.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// Конвертор для захвата значения из списка доступных значений, взятых из перечисления.
    /// </summary>
    public class MultipleEnumValueConverter : CustomValueConverter
    {
        private XmlSchema schema;
        private XmlSchemaSimpleType simple;
        /// <summary>
        /// Source of the facets: the type's own restriction, or for a list type the restriction of
        /// its item type.
        /// </summary>
        private XmlSchemaSimpleTypeRestriction restrictions;
        private String[] parametersConverter;

        #region CustomValueConverter Member

        XmlWithSchemaDocument CustomValueConverter.Document
        {
            set { }
        }

        XmlNodeCM CustomValueConverter.Node
        {
            set {}
        }

        XmlSchemaElement CustomValueConverter.NodeSchema
        {
            set
            {
                schema = XmlWithSchemaDocument.GetSchemaRoot(value);
            }
        }

        String CustomValueConverter.Params
        {
            set
            {
                // Params take the form "enum|TypeName". Anything not starting with enum, in any
                // case, leaves the restriction unset. The type name is looked up without a
                // namespace.
                parametersConverter = value.Split('|');
                if (parametersConverter.Length > 0 && parametersConverter[0].Equals("enum", StringComparison.OrdinalIgnoreCase))
                {
                    XmlQualifiedName typeName = new XmlQualifiedName(parametersConverter[1]);
                    XmlSchemaType type = (XmlSchemaType)schema.SchemaTypes[typeName];
                    if (type != null)
                    {
                        simple = type as XmlSchemaSimpleType;
                        if (simple != null)
                        {
                            restrictions = simple.Content as XmlSchemaSimpleTypeRestriction;
                            XmlSchemaSimpleTypeList listRestrictions = simple.Content as XmlSchemaSimpleTypeList;
                            //получение элемента скписком
                            if (listRestrictions != null)
                            {
                                // For a list type, the item type's restriction holds the
                                // enumeration.
                                restrictions =
                                    listRestrictions.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
                            }
                        }
                    }
                }
            }
        }

		//конвертация значения в представление: для множественного перечисления - перевод всех значений в списке
		String CustomValueConverter.ConvertValueToRepresentation(String value)
		{
            // Empty items are dropped. Items for which GetEnumerationValue gives null are replaced
            // by GetEnumerationName, and the rest are kept. Each item is then followed by ';', so
            // "a;;b" comes back as two items with a trailing ';'.
            List<String> values = new List<string>(value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            for (int i = 0; i < values.Count; i++)
            {
                if (XmlWithSchemaDocument.GetEnumerationValue(values[i], restrictions.Facets) == null)
                  values[i] = XmlWithSchemaDocument.GetEnumerationName(values[i], restrictions.Facets);
            }
            value = "";
            foreach (String val in values) { value = value + val + ";"; }
			return value;
		}
        
		//конвертация представления в значения: для множественного перечисления - перевод всех значений из списка
		String CustomValueConverter.ConvertRepresentationToValue(String representation)
		{
            // Every item is passed through GetEnumerationValue, and the list is rejoined with a
            // ';' after each item.
            List<String> representations = new List<string>(representation.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            for (int i = 0; i < representations.Count; i++)
                representations[i] = XmlWithSchemaDocument.GetEnumerationValue(representations[i], restrictions.Facets);
            representation = "";
            foreach (String rep in representations) { representation = representation + rep + ";"; }
            return representation;
		}

		//конвертация значения в publish: для множественного перечисления - перевод всех значений из списка. Значение с атрибутом Lanlara:PublishEnumValue имеет иное значение при публикации
		String CustomValueConverter.ConvertValueToPublishing(String value)
		{
            List<String> values = new List<string>(value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            // Only facets that carry a Lanlara:PublishEnumValue attribute change the output; all
            // other items pass through unchanged.
            foreach (XmlSchemaObject o in restrictions.Facets)
            {
                XmlSchemaFacet facet = (XmlSchemaFacet)o;
                XmlSchemaEnumerationFacet enumerationFacet = facet as XmlSchemaEnumerationFacet;
                if ((enumerationFacet != null) && (enumerationFacet.UnhandledAttributes != null))
                {
                    XmlAttribute xmlAttr = Array.Find(enumerationFacet.UnhandledAttributes, FindPublishEnumValuePredicate);
                    if (xmlAttr != null)
                    {
                        // IndexOf finds only the first matching item, so a repeated value is
                        // replaced once.
                        int i = values.IndexOf(enumerationFacet.Value);
                        if (i != -1)
                        {
                            values[i] = xmlAttr.Value;
                        }
                    }
                }
            }
            value = "";
            foreach (String val in values) { value = value + val + ";"; }
            return value;
        }

		/// <summary>
		/// Matches the attribute's qualified name ignoring case, so any prefix casing of
		/// Lanlara:PublishEnumValue is accepted.
		/// </summary>
		private static bool FindPublishEnumValuePredicate(XmlAttribute attr)
		{
			return attr.Name.ToLower() == "Lanlara:PublishEnumValue".ToLower();
		}

        #endregion
    }
}
