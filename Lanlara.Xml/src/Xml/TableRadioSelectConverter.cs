/*
 * Converts a grid of yes/no cells between its stored form, an on-screen form and a hex publishing
 * form. Both the rows and the columns are keyed by XML Schema enumerations. NodeSchema must be set
 * before Params, because Params looks up the row and column simple types by name in the schema
 * root that NodeSchema stores. Unless both restrictions resolve, every conversion returns an empty
 * string. Each conversion walks the row enumeration facets in schema order and, inside each row,
 * the column facets, so every declared row and cell appears in the output even when the input
 * lacks it. IsUseEnumValue decides whether stored rows are keyed by facet Value or by the name
 * from GetEnumerationValue, and lookups through TableRadioSelectDialog follow that choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using Lanlara.Xml.UI;

namespace Lanlara.Xml
{
    /// <summary>
    /// Document and Node are accepted but ignored; all of the converter's state comes from
    /// NodeSchema and Params.
    /// </summary>
    public class TableRadioSelectConverter : CustomValueConverter
    {
        /// <summary>
        /// Schema root of the node's element; Params resolves the row and column types here, so it
        /// must be set first.
        /// </summary>
        private XmlSchema schema = null;
        private XmlSchemaSimpleType simpleRows = null;
        /// <summary>
        /// Restriction whose enumeration facets list the rows; it is taken from the item type when
        /// the row type is a list type. While this is null, every conversion returns an empty
        /// string.
        /// </summary>
        private XmlSchemaSimpleTypeRestriction restrictionsRows = null;
        /// <summary>
        /// Column type and its restriction, resolved the same way as the row fields.
        /// </summary>
        private XmlSchemaSimpleType simpleColumns = null;
        private XmlSchemaSimpleTypeRestriction restrictionsColumns = null;

        private string[] parametersConverter = null;

        public string Params
        {
            set
            {
                // Expected form is "RowTypeName|ColumnTypeName", looked up with an empty
                // namespace; with fewer than two parts nothing is resolved and any earlier
                // resolved types stay in place.
                parametersConverter = value.Split('|');
                if (parametersConverter.Length >= 2)
                {
                    XmlQualifiedName qname = new XmlQualifiedName(parametersConverter[0]);
                    XmlSchemaType typeRows = schema.SchemaTypes[qname] as XmlSchemaType;
                    if (typeRows != null)
                    {
                        simpleRows = typeRows as XmlSchemaSimpleType;
                        if (simpleRows != null)
                        {
                            // A restriction type carries its facets directly, while a list type
                            // carries them on its item type, so for a list the second assignment
                            // overrides the null from the first.
                            restrictionsRows = simpleRows.Content as XmlSchemaSimpleTypeRestriction;
                            XmlSchemaSimpleTypeList list = simpleRows.Content as XmlSchemaSimpleTypeList;
                            if (list != null)
                            {
                                restrictionsRows = list.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
                            }
                        }
                    }
                    // The column type resolves independently of the row type, so one can succeed
                    // while the other fails.
                    qname = new XmlQualifiedName(parametersConverter[1]);
                    XmlSchemaType typeColumns = schema.SchemaTypes[qname] as XmlSchemaType;
                    if (typeColumns != null)
                    {
                        simpleColumns = typeColumns as XmlSchemaSimpleType;
                        if (simpleColumns != null)
                        {
                            restrictionsColumns = simpleColumns.Content as XmlSchemaSimpleTypeRestriction;
                            XmlSchemaSimpleTypeList list = simpleColumns.Content as XmlSchemaSimpleTypeList;
                            if (list != null)
                            {
                                restrictionsColumns = list.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
                            }
                        }
                    }
                }
            }
        }

        public XmlWithSchemaDocument Document
        {
            set
            {
            }
        }

        public XmlNodeCM Node
        {
            set
            {
            }
        }

        public XmlSchemaElement NodeSchema
        {
            set
            {
                schema = XmlWithSchemaDocument.GetSchemaRoot(value);
            }
        }

        /// <summary>
        /// Output keeps the stored layout but uses GetEnumerationValue names for rows and columns.
        /// Each cell is FindColumnValue's bool, which string.Format writes as "True" or "False".
        /// </summary>
        public string ConvertValueToRepresentation(string value)
        {
            //Структура значения: Строка#Столбец1^значение#Столбец2^значение#|...|
            //Структура представления: Строка#Столбец1^значение#Столбец2^значение#|...| (с отображаемыми именами)
            string representation = "";
            if (restrictionsRows != null && restrictionsColumns != null)
            {
                // Empty segments are dropped, so a trailing '|' produces no extra row.
                string[] valueRows = value.Split(new char[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries);
                // An empty stored value counts as keyed by facet Value; otherwise IsUseEnumValue
                // inspects the row prefixes.
                bool useEnumValue = string.IsNullOrEmpty(value) || IsUseEnumValue(valueRows, restrictionsRows.Facets);
                foreach (XmlSchemaFacet facet in restrictionsRows.Facets)
                {
                    XmlSchemaEnumerationFacet facetRows = facet as XmlSchemaEnumerationFacet;
                    if (facetRows != null)
                    {
                        representation += string.Format("{0}{1}", XmlWithSchemaDocument.GetEnumerationValue(facetRows), '#');
                        // When the row is not found, valueColumns becomes null and FindColumnValue
                        // receives null for every column of that row.
                        string row = TableRadioSelectDialog.FindRowName(useEnumValue ? facetRows.Value : XmlWithSchemaDocument.GetEnumerationValue(facetRows), valueRows);
                        string[] valueColumns = row == null || string.IsNullOrEmpty(row) ? null : row.Split(new char[] { '#' });
                        foreach (XmlSchemaObject objectColumns in restrictionsColumns.Facets)
                        {
                            XmlSchemaFacet facetColumns = objectColumns as XmlSchemaFacet;
                            XmlSchemaEnumerationFacet valueFacetColumns = facetColumns as XmlSchemaEnumerationFacet;
                            if (valueFacetColumns != null)
                            {
                                representation += string.Format("{0}{1}{2}{3}",
                                                                XmlWithSchemaDocument.GetEnumerationValue(valueFacetColumns),
                                                                '^', TableRadioSelectDialog.FindColumnValue(useEnumValue ? valueFacetColumns.Value : XmlWithSchemaDocument.GetEnumerationValue(valueFacetColumns), valueColumns), '#');
                            }
                        }
                        // Every row segment ends with '|', including the last one.
                        representation += '|';
                    }
                }
            }
            return representation;
        }

        /// <summary>
        /// Inverse of ConvertValueToRepresentation: rows and columns are matched by their
        /// GetEnumerationValue names and written back with facet Value. Rows always come out in
        /// schema order, whatever their order in the input.
        /// </summary>
        public string ConvertRepresentationToValue(string representation)
        {
            //Структура представления: Строка#Столбец1^значение#Столбец2^значение#|...| (с отображаемыми именами)
            //Структура значения: Строка#Столбец1^значение#Столбец2^значение#|...|
            string value = "";
            if (restrictionsRows != null && restrictionsColumns != null)
            {
                // Unlike the other two conversions, this split keeps empty segments.
                string[] representationRows = representation.Split('|');
                foreach (XmlSchemaObject objectRows in restrictionsRows.Facets)
                {
                    XmlSchemaFacet facetRows = objectRows as XmlSchemaFacet;
                    XmlSchemaEnumerationFacet valueFacetRows = facetRows as XmlSchemaEnumerationFacet;
                    if (valueFacetRows != null)
                    {
                        value += string.Format("{0}{1}", valueFacetRows.Value, '#');
                        string row = TableRadioSelectDialog.FindRowName(XmlWithSchemaDocument.GetEnumerationValue(valueFacetRows), representationRows);
                        string[] valueColumns = row == null || string.IsNullOrEmpty(row) ? null : row.Split(new char[] { '#' });
                        foreach (XmlSchemaObject objectColumns in restrictionsColumns.Facets)
                        {
                            XmlSchemaFacet facetColumns = objectColumns as XmlSchemaFacet;
                            XmlSchemaEnumerationFacet valueFacetColumns = facetColumns as XmlSchemaEnumerationFacet;
                            if (valueFacetColumns != null)
                            {
                                value += string.Format("{0}{1}{2}{3}",
                                                       valueFacetColumns.Value, '^',
                                                       TableRadioSelectDialog.FindColumnValue(XmlWithSchemaDocument.GetEnumerationValue(valueFacetColumns), valueColumns), '#');
                            }
                        }
                        value += '|';
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Example with two columns and row code 1: "0002" + "0001" + per column code "00XX" + "00"
        /// or "01". The column count is the number of enumeration facets.
        /// </summary>
        public string ConvertValueToPublishing(string value)
        {
            //Структура представления (HEX): 2 байта на кол-во столбцов | 2 байта код строки | для каждого столбца: 2 байта код столбца, 1 байт значение ячейки | 2 байта код строки...
            string publishText = "";
            // Codes come from a facet's Lanlara:PublishEnumValue attribute when present, else from
            // its Value. They are parsed as hex when the owning simple type has Lanlara:SaveAsHex
            // set to true, and as decimal otherwise. Convert.ToUInt16 throws for text that is not
            // a number in that base or that exceeds 65535.
            if (restrictionsRows != null && restrictionsColumns != null)
            {
                string[] valueRows = value.Split(new char[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries);
                //Устанавливаем количество столбцов
                publishText = restrictionsColumns.Facets.OfType<XmlSchemaEnumerationFacet>().Count().ToString("X4");
                bool useEnumValue = IsUseEnumValue(valueRows, restrictionsRows.Facets);
                foreach (XmlSchemaFacet facet in restrictionsRows.Facets)
                {
                    XmlSchemaEnumerationFacet facetRows = facet as XmlSchemaEnumerationFacet;
                    if (facetRows != null)
                    {
                        // Attributes are matched by their qualified name text, ignoring case, so
                        // the prefix must be exactly Lanlara.
                        XmlAttribute saveAsHex = simpleRows.UnhandledAttributes == null ? null : Array.Find(simpleRows.UnhandledAttributes, attr => attr.Name.ToLower() == "Lanlara:SaveAsHex".ToLower());
                        bool isHex = false;
                        if (saveAsHex != null)
                        {
                            // Any value that bool.TryParse rejects leaves the row codes decimal.
                            if (!bool.TryParse(saveAsHex.Value, out isHex))
                            {
                                isHex = false;
                            }
                        }

                        XmlAttribute publishEnumValue = null;
                        if (facetRows.UnhandledAttributes != null)
                        {
                            publishEnumValue = Array.Find(facetRows.UnhandledAttributes, attr => attr.Name.ToLower() == "Lanlara:PublishEnumValue".ToLower());
                        }

                        // Row Value "1A" with SaveAsHex true parses to 26 and is written "001A";
                        // Value "26" without it is also written "001A".
                        publishText += publishEnumValue == null ? Convert.ToUInt16(facetRows.Value, isHex ? 16 : 10).ToString("X4") : Convert.ToUInt16(publishEnumValue.Value, isHex ? 16 : 10).ToString("X4");

                        //Ищем строку со значениями в строке
                        string row = TableRadioSelectDialog.FindRowName(useEnumValue ? facetRows.Value : XmlWithSchemaDocument.GetEnumerationValue(facetRows), valueRows);
                        string[] valueColumns = row == null || string.IsNullOrEmpty(row) ? null : row.Split(new char[] { '#' });
                        // Hex mode is read again from the column type, so rows and columns may use
                        // different bases.
                        saveAsHex = simpleColumns.UnhandledAttributes == null ? null : Array.Find(simpleColumns.UnhandledAttributes, attr => attr.Name.ToLower() == "Lanlara:SaveAsHex".ToLower());
                        isHex = false;
                        if (saveAsHex != null)
                        {
                            if (!bool.TryParse(saveAsHex.Value, out isHex))
                            {
                                isHex = false;
                            }
                        }
                        foreach (XmlSchemaObject objectColumns in restrictionsColumns.Facets)
                        {
                            XmlSchemaFacet facetColumns = objectColumns as XmlSchemaFacet;
                            XmlSchemaEnumerationFacet valueFacetColumns = facetColumns as XmlSchemaEnumerationFacet;
                            if (valueFacetColumns != null)
                            {
                                publishEnumValue = null;
                                if (valueFacetColumns.UnhandledAttributes != null)
                                {
                                    publishEnumValue = Array.Find(valueFacetColumns.UnhandledAttributes, attr => attr.Name.ToLower() == "Lanlara:PublishEnumValue".ToLower());
                                }

                                ushort code = Convert.ToUInt16(publishEnumValue == null ? valueFacetColumns.Value : publishEnumValue.Value, isHex ? 16 : 10);
                                bool columnResult = TableRadioSelectDialog.FindColumnValue(
                                      useEnumValue ? valueFacetColumns.Value : XmlWithSchemaDocument.GetEnumerationValue(valueFacetColumns),
                                      valueColumns);
                                // Each cell adds six hex digits: four for the column code, then
                                // "01" for true or "00" for false.
                                publishText += code.ToString("X4") + Convert.ToByte(columnResult).ToString("X2");
                            }
                        }
                    }
                }
            }
            return publishText;
        }

        /// <summary>
        /// Returns true when the stored rows look keyed by facet Value. That holds when every row
        /// string starts with some facet's Value, or when at least one row matched a Value and no
        /// row that was inspected matched a GetEnumerationValue name.
        /// </summary>
        private bool IsUseEnumValue(string[] valueRows, XmlSchemaObjectCollection facetsRows)
        {
            List<string> list = new List<string>(valueRows);
            bool existsRedundantValue = false;
            bool existsRedundantEnumValue = false;

            foreach (XmlSchemaObject node in facetsRows)
            {
                XmlSchemaFacet facet = node as XmlSchemaFacet;
                XmlSchemaEnumerationFacet facetRows = facet as XmlSchemaEnumerationFacet;
                if (facetRows != null)
                {
                    // For each facet at most one row is consumed; rows seen before the match are
                    // also tested against that facet's name.
                    foreach (string rowValue in list)
                    {
                        if (rowValue.StartsWith(facetRows.Value))
                        {
                            // Removing inside foreach works here only because the loop breaks
                            // immediately afterwards.
                            list.Remove(rowValue);
                            existsRedundantValue = true;
                            break;
                        }
                        else
                        {
                            string enumName = XmlWithSchemaDocument.GetEnumerationValue(facetRows);
                            if (rowValue.StartsWith(enumName))
                            {
                                existsRedundantEnumValue = true;
                            }
                        }
                    }
                }
            }
            // Example: a facet has Value "1" and name "First". Rows {"1#..."} leave the list
            // empty, so the result is true. Rows {"First#..."} stay in the list and set the name
            // flag, so the result is false and lookups use names.
            return list.Count == 0 || (existsRedundantValue && !existsRedundantEnumValue);
        }
    }
}
