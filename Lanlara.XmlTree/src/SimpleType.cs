/*
 * Keeps the value range, length limits, enumeration list and custom Lanlara attributes of an
 * xs:element that has a simple type. The element constructor runs Load, which reads the custom
 * attributes and then either reads the facets through LoadSimpleTypeEnum or only keeps the
 * declared type name. The simple-type constructor goes straight to LoadSimpleTypeEnum with no
 * element. Each enumeration facet is appended to the newline-separated Enums text and also becomes
 * an EnumType child whose Parent is this item. Save writes the element back, adding a nested
 * xs:simpleType restriction only when some limit or enumeration differs from its unset value.
 * Int32.MaxValue marks each of the four limits as unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Schema;
using Lanlara.WinAPI;
using Lanlara.Xml;

namespace Lanlara.XmlTree
{
    /// <summary>
    /// A schema element of simple type with its restrictions and custom Lanlara attributes, which
    /// Load reads and Save writes back.
    /// </summary>
    public class SimpleType : SchemaType
    {
        #region Свойства и члены

        public int MinValue
        {
            get { return minValue; }
            set { Set(value, ref minValue); }
        }
        public long MaxValue
        {
            get { return maxValue; }
            set { Set(value, ref maxValue); }
        }
        public int MinLength
        {
            get { return minLength; }
            set { Set(value, ref minLength); }
        }
        public int MaxLength
        {
            get { return maxLength; }
            set { Set(value, ref maxLength); }
        }
        public int PageIndex
        {
            get { return pageIndex; }
            set { Set(value, ref pageIndex); }
        }
        public int ColumnWidth
        {
            get { return columnWidth; }
            set { Set(value, ref columnWidth); }
        }
        public string DefaultValue
        {
            get { return defaultValue; }
            set { Set(value, ref defaultValue); }
        }
        public string Type
        {
            get { return type; }
            set { Set(value, ref type); }
        }
        public string Enums
        {
            get { return enums; }
            set { Set(value, ref enums); }
        }
        public string Editor
        {
            get { return editor; }
            set { Set(value, ref editor); }
        }
        public string EditorParam
        {
            get { return editorParam; }
            set { Set(value, ref editorParam); }
        }
        public string Mask
        {
            get { return mask; }
            set { Set(value, ref mask); }
        }
        public bool Required
        {
            get { return required; }
            set { Set(value, ref required); }
        }
        public bool ResetAfterPublish
        {
            get { return resetAfterPublish; }
            set { Set(value, ref resetAfterPublish); }
        }
        public bool ReadOnly
        {
            get { return readOnly; }
            set { Set(value, ref readOnly); }
        }
        public bool SaveAsIndex
        {
            get { return saveAsIndex; }
            set { Set(value, ref saveAsIndex); }
        }
        public bool PublishFolder
        {
            get { return publishFolder; }
            set { Set(value, ref publishFolder); }
        }
        public bool ParentEntry
        {
            get { return parentEntry; }
            set { Set(value, ref parentEntry); }
        }

        /// <summary>
        /// Holds one EnumType per enumeration facet, in schema order; only LoadSimpleTypeEnum adds
        /// to it.
        /// </summary>
        public List<EnumType> EnumChildren { get; private set; }

        #region переменные откуда берутся свойства.
        /// <summary>
        /// Int32.MaxValue means "no limit". Load and Save compare against it, so a limit equal to
        /// Int32.MaxValue is treated as unset and is not written back; maxValue is a long but uses
        /// the same marker.
        /// </summary>
        private Int32 minValue = System.Int32.MaxValue;
        private Int64 maxValue = System.Int32.MaxValue;
        private Int32 minLength = System.Int32.MaxValue;
        private Int32 maxLength = System.Int32.MaxValue;
        /// <summary>
        /// -1 means no page; Save writes Lanlara:PageIndex only for values &gt;= 0.
        /// </summary>
        private Int32 pageIndex = -1;
        /// <summary>
        /// 0 means no width; Save writes Lanlara:ColumnWidth only when it is positive.
        /// </summary>
        private Int32 columnWidth = 0;
        private String defaultValue = "";
        /// <summary>
        /// Holds the XSD type name without a prefix; Save writes it as "xs:" + type, so "int"
        /// becomes "xs:int".
        /// </summary>
        private String type = "string";
        /// <summary>
        /// Enumeration values separated by line breaks; each loaded value ends with "\r\n", and
        /// Save splits on CR and LF.
        /// </summary>
        private String enums = "";
        private String editor = "";
        private String editorParam = "";
        private String mask = "";
        private Boolean required = false;
        private Boolean resetAfterPublish = false;
        private Boolean readOnly = false;
        private Boolean saveAsIndex = false;
        private Boolean publishFolder = false;
        private Boolean parentEntry = false;
        #endregion

        #endregion
        /// <summary>
        /// Leaves every field at its initializer value, with no schema element and no enum
        /// children.
        /// </summary>
        public SimpleType()
        {
            this.EnumChildren = new List<EnumType>();
        }
        /// <summary>
        /// EnumChildren must exist before Load, because LoadSimpleTypeEnum adds to it. The
        /// localization name is computed last, once the tag and children are set.
        /// </summary>
        public SimpleType(XmlSchemaElement schema)
            : base(schema)
        {
            EnumChildren = new List<EnumType>() ;
            Load(schema);
            LocalizationName = GetElementLocalizationName();
        }
        /// <summary>
        /// Takes the tag from the simple type's name and passes a null element, so enum children
        /// build their keys from this item's tag.
        /// </summary>
        public SimpleType(XmlSchemaSimpleType simpleType)
        {
            EnumChildren = new List<EnumType>();
            this.tagName = simpleType.Name;
            LoadSimpleTypeEnum(simpleType, null);
            LocalizationName = GetElementLocalizationName();
        }
        /// <summary>
        /// Writes the opening tag and base attributes, then each custom attribute only when it
        /// differs from the default Load uses. A value read by Load therefore comes back unchanged,
        /// while defaults are left out of the file.
        /// </summary>
        public void Save(StreamWriter stream, int indentLevel)
        {
            stream.Write(Indention(indentLevel) + "<xs:element");
            base.Save(stream);
            if (this.defaultValue.Length > 0)
                base.SaveAttr("default", this.defaultValue, stream);
            if (this.required)
                base.SaveAttr("Lanlara:Required", "true", stream);
            if (this.resetAfterPublish)
                base.SaveAttr("Lanlara:ResetAfterPublish", "true", stream);
            if (this.columnWidth > 0)
                base.SaveAttr("Lanlara:ColumnWidth", this.columnWidth.ToString(), stream);
            if (this.readOnly)
                base.SaveAttr("Lanlara:ReadOnly", "true", stream);
            if (this.saveAsIndex)
                base.SaveAttr("Lanlara:SaveAsIndex", "true", stream);
            if (this.editor.Length > 0)
                base.SaveAttr("Lanlara:Editor", this.editor, stream);
            if (this.editorParam.Length > 0)
                base.SaveAttr("Lanlara:EditorParams", this.editorParam, stream);
            if (this.mask.Length > 0)
                base.SaveAttr("Lanlara:Mask", this.mask, stream);
            if (this.publishFolder)
                base.SaveAttr("Lanlara:PublishFolder", this.publishFolder, stream);
            if (this.parentEntry)
                base.SaveAttr("Lanlara:ParentEntry", "true", stream);
            if (this.pageIndex >= 0)
                base.SaveAttr("Lanlara:PageIndex", this.pageIndex, stream);
            // The valid entries are joined with '|', e.g. ["a=1", "b=2"] gives
            // Lanlara:SetAttributes="a=1|b=2". An entry counts only if it contains '=' after its
            // first character.
            if (Attributes.Count > 0)
            {
                stream.Write(" Lanlara:SetAttributes=\"");
                Boolean separator = false;
                foreach (String attr in Attributes)
                {
                    if (separator)
                        stream.Write('|');
                    if (attr.Length > 0 && attr.IndexOf('=') > 0)
                    {
                        separator = true;
                        stream.Write(attr);
                    }
                }
                stream.Write('"');
            }
            string schemaType = "xs:" + this.type;
            // Any enumeration or set limit needs an inline xs:simpleType with a restriction on the
            // base type. Without one, the element keeps a plain type attribute and closes itself.
            if (this.enums.Length > 0 || this.minValue != System.Int32.MaxValue ||
                this.maxValue != System.Int32.MaxValue || this.maxLength != System.Int32.MaxValue || this.minLength != System.Int32.MaxValue)
            {
                stream.WriteLine(">");
                stream.WriteLine(Indention(indentLevel + 1) + "<xs:simpleType>");
                stream.Write(Indention(indentLevel + 2) + "<xs:restriction");
                base.SaveAttr("base", schemaType, stream);
                stream.WriteLine(">");
                // Only string, int, long and short types get facets; other types with restrictions
                // write an empty restriction block.
                switch (this.type)
                {
                    // Both the capitalized and the lowercase spellings are accepted for string and
                    // int.
                    case "String":
                    case "string":
                        if (this.enums.Length > 0)
                        {
                            // "A\r\nB\r\n" splits into "A" and "B", because empty pieces between
                            // CR and LF are dropped; each piece becomes one xs:enumeration.
                            string[] lines = this.enums.Split(new Char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string str in lines)
                                WriteRestriction(stream, "enumeration", str, indentLevel);
                        }
                        if (this.maxLength != System.Int32.MaxValue)
                            WriteRestriction(stream, "maxLength", this.maxLength.ToString(), indentLevel);
                        if (this.minLength != System.Int32.MaxValue)
                            WriteRestriction(stream, "minLength", this.minLength.ToString(), indentLevel);
                        break;
                    case "Int":
                    case "int":
                    case "long":
                    case "short":
                        if (this.minValue != System.Int32.MaxValue)
                            WriteRestriction(stream, "minInclusive", this.minValue.ToString(), indentLevel);
                        if (this.maxValue != System.Int32.MaxValue)
                            WriteRestriction(stream, "maxInclusive", this.maxValue.ToString(), indentLevel);
                        break;
                }
                // The closing tags mirror the indentation of the opening ones at +2, +1 and the
                // element level.
                stream.WriteLine(Indention(indentLevel + 2) + "</xs:restriction>");
                stream.WriteLine(Indention(indentLevel + 1) + "</xs:simpleType>");
                stream.WriteLine(Indention(indentLevel) + "</xs:element>");
            }
            else
            {
                // No restriction is needed, so the type goes on the element itself, e.g.
                // <xs:element ... type="xs:string"/>.
                base.SaveAttr("type", schemaType, stream);
                stream.WriteLine("/>");
            }
        }
        /// <summary>
        /// Facets sit three levels deeper than the element, one level inside the restriction
        /// written at +2.
        /// </summary>
        void WriteRestriction(StreamWriter stream, string name, string val, int indentLevel)
        {
            stream.Write(Indention(indentLevel + 3) + "<xs:" + name);
            base.SaveAttr("value", val, stream);
            stream.WriteLine("/>");
        }
        /// <summary>
        /// Reads the base properties first. The custom attributes then fall back to the same
        /// defaults as the field initializers, so a missing attribute leaves the property
        /// unchanged.
        /// </summary>
        protected void Load(XmlSchemaElement element)
        {
            base.Load(element);
            if (element != null)
            {
                if (element.DefaultValue != null)
                    this.defaultValue = element.DefaultValue;
                this.required = GetUserAttributeValueAsBool(element, "Lanlara:Required", false);
                this.resetAfterPublish = GetUserAttributeValueAsBool(element, "Lanlara:ResetAfterPublish", false);
                this.columnWidth = GetUserAttributeValueAsInt(element, "Lanlara:ColumnWidth", 0);
                this.readOnly = GetUserAttributeValueAsBool(element, "Lanlara:ReadOnly", false);
                this.editor = GetUserAttributeValueAsString(element, "Lanlara:Editor", "");
                this.editorParam = GetUserAttributeValueAsString(element, "Lanlara:EditorParams", "");
                this.saveAsIndex = GetUserAttributeValueAsBool(element, "Lanlara:SaveAsIndex", false);
                this.mask = GetUserAttributeValueAsString(element, "Lanlara:Mask", "");
                this.publishFolder = GetUserAttributeValueAsBool(element, "Lanlara:PublishFolder", false);
                this.pageIndex = GetUserAttributeValueAsInt(element, "Lanlara:PageIndex", -1);
                this.parentEntry = GetUserAttributeValueAsBool(element, "Lanlara:ParentEntry", false);
            }
            // When a simple type is returned for the element, its facets and value type decide the
            // properties. Otherwise only the declared type name is kept, e.g. xs:int gives "int".
            XmlSchemaType schemaType = XmlWithSchemaDocument.CheckSchemaSimpleType(element);
            if (schemaType != null)
            {
                LoadSimpleTypeEnum(schemaType, element);
            }
            else if (element != null)
                this.type = element.SchemaTypeName.Name;
        }

        /// <summary>
        /// Maps the CLR value type of the XSD datatype back to an XSD type name, e.g. SByte to
        /// "byte" and Byte to "unsignedByte". An unmatched type keeps the earlier value, which is
        /// "string" by default. The casts below require schemaType to be an XmlSchemaSimpleType and
        /// throw InvalidCastException otherwise.
        /// </summary>
        private void LoadSimpleTypeEnum(XmlSchemaType schemaType, XmlSchemaElement element)
        {
            System.Type t = schemaType.Datatype.ValueType;
            if (t == typeof(System.String))
                this.type = "string";
            else if (t == typeof(Int64))
                this.type = "long";
            else if (t == typeof(Int32))
                this.type = "int";
            else if (t == typeof(Int16))
                this.type = "short";
            else if (t == typeof(SByte))
                this.type = "byte";
            else if (t == typeof(UInt64))
                this.type = "unsignedLong";
            else if (t == typeof(UInt32))
                this.type = "unsignedInt";
            else if (t == typeof(UInt16))
                this.type = "unsignedShort";
            else if (t == typeof(Byte))
                this.type = "unsignedByte";
            else if (t == typeof(Decimal))
                this.type = "decimal";
            else if (t == typeof(Double))
                this.type = "double";
            else if (t == typeof(Single))
                this.type = "float";
            else if (t == typeof(Boolean))
                this.type = "boolean";
            else if (t == typeof(DateTime))
                this.type = "dateTime";

            // Content that is neither a restriction nor a list gives no facets; for a list the
            // facets are read from its item type instead.
            XmlSchemaSimpleTypeRestriction restriction = ((XmlSchemaSimpleType)schemaType).Content as XmlSchemaSimpleTypeRestriction;
            // For an xs:list, the facets are taken from the list's item type, replacing any
            // restriction found above.
            var list = ((XmlSchemaSimpleType)schemaType).Content as XmlSchemaSimpleTypeList;
            if(list != null)
                restriction = list.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
            if (restriction != null)
            {
                foreach (XmlSchemaObject obj in restriction.Facets)
                {
                    XmlSchemaFacet facet = (XmlSchemaFacet)obj;
                    XmlSchemaMaxInclusiveFacet maxInc = facet as XmlSchemaMaxInclusiveFacet;
                    XmlSchemaMinInclusiveFacet minInc = facet as XmlSchemaMinInclusiveFacet;
                    XmlSchemaMaxLengthFacet maxLen = facet as XmlSchemaMaxLengthFacet;
                    XmlSchemaMinLengthFacet minLen = facet as XmlSchemaMinLengthFacet;
                    XmlSchemaEnumerationFacet enumeration = facet as XmlSchemaEnumerationFacet;
                    // If maxInclusive or minInclusive cannot be parsed, TryParse stores 0 in the
                    // field, e.g. minInclusive "1.5" sets minValue to 0. When a facet repeats, the
                    // last value wins.
                    if (maxInc != null)
                        long.TryParse(maxInc.Value, out this.maxValue);
                    if (minInc != null)
                        int.TryParse(minInc.Value, out this.minValue);
                    // Unlike the range facets, a non-numeric length value makes Convert.ToInt32
                    // throw FormatException.
                    if (maxLen != null)
                        this.maxLength = Convert.ToInt32(maxLen.Value);
                    if (minLen != null)
                        this.minLength = Convert.ToInt32(minLen.Value);
                    // Enumerations accumulate rather than replace each other. The element passed
                    // in, which may be null, decides how the child builds its localization key.
                    if (enumeration != null)
                    {
                        this.enums += enumeration.Value + "\r\n";
                        this.EnumChildren.Add(new EnumType(element, enumeration) { Parent = this });
                    }
                }
            }
        }

        /// <summary>
        /// After the base localization, each enum child's Parent is pointed at this item again,
        /// since EnumType uses its parent's tag when it has no schema element.
        /// </summary>
        protected override void Localize()
        {
            base.Localize();
            foreach(EnumType enumType in EnumChildren)
            {
                enumType.Parent = this;
            }
        }

        /// <summary>
        /// Prepends ancestor tags up to and including the first ancestor that is a ref element. For
        /// example, City under Person under a ref Address gives "AddressPersonCity", and tags above
        /// Address are not used. With no schema element, only this item's own tag is used.
        /// </summary>
        protected override string GetElementLocalizationName()
        {
            SchemaType item = this;
            string localizationName;
            localizationName = item.TagName;
            if (SchemaElement != null)
            {
                while ( item.Parent != null)
                {
                    item = item.Parent;
                    localizationName = item.TagName + localizationName;
                    if (item.SchemaElement != null && !item.SchemaElement.RefName.IsEmpty)
                        break;  // достигли верха если встретился элемент ссылка
                }
            }
            return localizationName;
        }
    }
}
