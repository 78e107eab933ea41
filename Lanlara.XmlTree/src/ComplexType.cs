/*
 * Represents a schema element that can hold child elements, and loads, edits and writes back its
 * Lanlara-prefixed settings. Building one from an XmlSchemaElement runs the base load first and
 * then Load here. Load creates a child SchemaType for each nested element, recursing through this
 * constructor, and collects fixed xs:attribute values into Attributes. Save writes the element as
 * indented XSD text: the base Save writes the shared attributes, and the method then recurses into
 * the children at deeper tab levels. Assigning a child's Parent re-runs localization naming down
 * its subtree, and the property setters report changes through the base modification tracking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Schema;
using Lanlara.Xml;

namespace Lanlara.XmlTree
{
    /// <summary>
    /// Класс, описывающий сложные элементы.
    /// </summary>
    public class ComplexType : SchemaType
    {
        /// <summary>
        /// Read from Lanlara:AutoAnchor, which defaults to false, and written back only when true.
        /// </summary>
        private bool autoAnchor;
        /// <summary>
        /// Read from Lanlara:BindAsArray, which defaults to false, and written back only when true.
        /// </summary>
        private bool bindAsArray;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public ComplexType()
        {
            Children = new List<SchemaType>();
        }

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="schema"></param>
        public ComplexType(XmlSchemaElement schema) : base(schema)
        {
            // Children must exist before Load fills it. The base constructor has already run the
            // base Load once, and Load here runs it again, which is why the base Load clears
            // Attributes before refilling it.
            Children = new List<SchemaType>();
            Load(schema);
            // This element has no parent yet, so the name computed here is just its own tag name
            // until Parent is set.
            LocalizationName = GetElementLocalizationName();
        }

        /// <summary>
        /// Сохранить.
        /// </summary>
        /// <param name="stream">Поток записи</param>
        /// <param name="indentLevel">Текущий уровень отступа</param>
        public void Save(StreamWriter stream, int indentLevel)
        {
            // The element opens at the given tab depth. The base Save then adds the name, the
            // occurrence limits and the shared Lanlara attributes.
            stream.Write(Indention(indentLevel) + "<xs:element");

            Save(stream);
            if (identity.Length > 0)
                SaveAttr("Lanlara:Identity", identity, stream);

            // Only the non-default value is written. Load defaults Expandable to true, so an
            // absent attribute round-trips as true.
            if (!expandable)
                SaveAttr("Lanlara:Expandable", "false", stream);

            if (autoAnchor)
                SaveAttr("Lanlara:AutoAnchor", "true", stream);
            if (anchorRef.Length > 0)
                SaveAttr("Lanlara:AnchorRef", anchorRef, stream);
            if (configFile.Length > 0)
                SaveAttr("Lanlara:ConfigFileName", configFile, stream);
            if (pages.Length > 0)
                SaveAttr("Lanlara:Pages", pages, stream);

            if (bindAsArray)
                SaveAttr("Lanlara:BindAsArray", "true", stream);

            // Only the three listed display strings map to an attribute. "Авто" or any other text
            // writes no Lanlara:View, and Load turns that back into "Авто".
            string viewValue = "";
            switch (view)
            {
                case "Не отображается":
                    viewValue = "No";
                    break;
                case "Список":
                    viewValue = "Grid";
                    break;
                case "Таблица":
                    viewValue = "DataGrid";
                    break;
            }
            if (viewValue.Length > 0)
                SaveAttr("Lanlara:View", viewValue, stream);

            // With children, fixed attributes become xs:attribute declarations. Without children
            // the element is self-closed and they go into Lanlara:SetAttributes, which Load reads
            // back into Attributes.
            if (Children.Count > 0)
            {
                // Nesting depths: the element sits at indentLevel, xs:complexType at +1,
                // xs:sequence and the fixed attributes at +2, and the children at +3.
                stream.Write(">\r\n" + Indention(indentLevel + 1) + "<xs:complexType>\r\n" + Indention(indentLevel + 2) + "<xs:sequence>\r\n");
                foreach (SchemaType child in Children)
                {
                    // Each child must be either a ComplexType or a SimpleType; any other
                    // SchemaType here makes the cast throw InvalidCastException.
                    if (child is ComplexType)
                        ((ComplexType)child).Save(stream, indentLevel + 3);
                    else
                        ((SimpleType)child).Save(stream, indentLevel + 3);
                }

                stream.Write(Indention(indentLevel + 2) + "</xs:sequence>\r\n");
                if (Attributes.Count > 0)
                {
                    foreach (string attr in Attributes)
                    {
                        if (attr.Length > 0)
                        {
                            // Only entries that split into exactly two parts are written. For
                            // example, "Code=42" becomes name="Code" fixed="42", while "a=b=c"
                            // splits into three parts and is dropped.
                            string[] fv = attr.Split('=');
                            if (fv.Length == 2)
                                stream.WriteLine(Indention(indentLevel + 2) + "<xs:attribute name=\"" + fv[0] + "\" type=\"xs:string\" fixed=\"" + fv[1] + "\"/>");
                        }
                    }
                }

                stream.Write(Indention(indentLevel + 1) + "</xs:complexType>\r\n" + Indention(indentLevel) + "</xs:element>\r\n");
            }
            else
            {
                if (Attributes.Count > 0)
                {
                    // The '|' separator is written before the next entry once any entry has been
                    // written, matching the split in ParseSetAttributesAttribute on load. That
                    // parser skips empty segments.
                    bool spacerNeeded = false;
                    stream.Write(" Lanlara:SetAttributes=\"");
                    foreach (string attr in Attributes)
                    {
                        if (spacerNeeded)
                            stream.Write('|');

                        // A key must come before '=', which is the same filter the base Load
                        // applies.
                        if (attr.Length > 0 && attr.IndexOf('=') > 0)
                        {
                            spacerNeeded = true;
                            stream.Write(attr);
                        }
                    }
                    stream.Write('"');
                }
                stream.WriteLine("/>");
            }
        }


        /// <summary>
        /// Освобождает подчиненные элементы схемы. Повисшие ссылки приводят к утечке памяти
        /// </summary>
        public override void Destroy()
        {
            // Each Parent assignment runs Localize, so the child's LocalizationName falls back to
            // its own path. ComplexType children are then unlinked recursively, but the Children
            // lists themselves are kept.
            foreach (SchemaType st in Children)
            {
                st.Parent = null;
                if (st is ComplexType)
                    st.Destroy();
            }
        }

        /// <summary>
        /// Добавить подчиненный элемент.
        /// </summary>
        /// <param name="type">Объект типа SchemaType</param>
        public void AddChild(SchemaType type)
        {
            // Parent is set after the child is added, which runs the child's Localize so its
            // LocalizationName, and a ComplexType's whole subtree, picks up this element's path.
            // This call does not mark anything modified.
            Children.Add(type);
            type.Parent = this;
        }

        protected void Load(XmlSchemaElement element)
        {
            // The base load reads the name, the occurrence limits and the shared attributes, and
            // refills Attributes from Lanlara:SetAttributes. The fixed attribute values found
            // below are appended after those.
            base.Load(element);

            XmlSchemaComplexType complexType = XmlWithSchemaDocument.CheckSchemaComplexType(element);
            if (complexType != null)
            {
                ICollection elements = XmlWithSchemaDocument.GetSchemaChildren(element);
                if (elements != null)
                {
                    foreach (XmlSchemaElement childElement in elements)
                    {
                        // Elements for which CheckRecurseElementType returns true get no child
                        // node.
                        if (XmlWithSchemaDocument.CheckRecurseElementType(childElement))
                            continue;

                        SchemaType child;
                        // An element carrying Lanlara:AnchorRef becomes a ComplexType even without
                        // a complex type of its own. Its Load then finds no complex type and reads
                        // only the attributes.
                        if ((XmlWithSchemaDocument.CheckSchemaComplexType(childElement) != null) || (GetUserAttributeValueAsString(childElement, "Lanlara:AnchorRef", null) != null))
                            child = new ComplexType(childElement);
                        else
                            child = new SimpleType(childElement);
                        // Assigning Parent localizes the new child, and its subtree, against this
                        // element's path.
                        child.Parent = this;
                        Children.Add(child);
                    }
                }

                foreach (XmlSchemaObject attr in complexType.Attributes)
                {
                    XmlSchemaAttribute schemaAttribute = attr as XmlSchemaAttribute;
                    // Only XmlSchemaAttribute entries with a fixed value are kept, stored as
                    // "name=value". Attributes without a fixed value are not represented.
                    if (schemaAttribute != null && schemaAttribute.FixedValue != null)
                        Attributes.Add(schemaAttribute.Name + '=' + schemaAttribute.FixedValue);
                }
            }

            // The attribute values become the display strings that Save maps back. An absent or
            // unrecognized value becomes "Авто".
            view = GetUserAttributeValueAsString(element, "Lanlara:View", "");
            switch (view)
            {
                case "No": view = "Не отображается"; break;
                case "Grid": view = "Список"; break;
                case "DataGrid": view = "Таблица"; break;
                default: view = "Авто"; break;
            }

            identity = GetUserAttributeValueAsString(element, "Lanlara:Identity", "");
            expandable = GetUserAttributeValueAsBool(element, "Lanlara:Expandable", true);
            autoAnchor = GetUserAttributeValueAsBool(element, "Lanlara:AutoAnchor", false);
            anchorRef = GetUserAttributeValueAsString(element, "Lanlara:AnchorRef", "");
            configFile = GetUserAttributeValueAsString(element, "Lanlara:ConfigFileName", "");
            pages = GetUserAttributeValueAsString(element, "Lanlara:Pages", "");
            bindAsArray = GetUserAttributeValueAsBool(element, "Lanlara:BindAsArray", false);
        }

        /// <summary>
        /// After this element's own name is recomputed, each child's Parent is reassigned to re-run
        /// its Localize. A rename or reparent therefore propagates through the whole subtree.
        /// </summary>
        protected override void Localize()
        {
            base.Localize();
            foreach (SchemaType st in Children)
            {
                st.Parent = this;
            }
        }

        /// <summary>
        /// Kept in the order the xs:sequence is written. The setter is private, so the list is
        /// filled through Load, AddChild or the list's own methods.
        /// </summary>
        public List<SchemaType> Children { get; private set; }
        
        private string view = "Авто";
        public string View { get { return view; } set { Set(value, ref view); } }
        private string identity = "";
        public string Identity { get { return identity; } set { Set(value, ref identity); } }
        private string anchorRef = "";
        public string AnchorRef { get { return anchorRef; } set { Set(value, ref anchorRef); } }
        private string configFile = "";
        public string ConfigFile { get { return configFile; } set { Set(value, ref configFile); } }
        private string pages = "";
        public string Pages { get { return pages; } set { Set(value, ref pages); } }
        private bool expandable = true;
        public bool Expandable { get { return expandable; } set { Set(value, ref expandable); } }
        public bool AutoAnchor { get { return autoAnchor; } set { Set(value, ref autoAnchor); } }
        public bool BindAsArray { get { return bindAsArray; } set { Set(value, ref bindAsArray); } }
    }
}
