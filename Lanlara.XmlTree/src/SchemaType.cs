/*
 * Holds the settings shared by every schema element node: tag name, occurrence limits, visibility
 * and other Lanlara-prefixed attributes read from an XmlSchemaElement's unhandled attributes. Load
 * reads these values and Save writes them back as XSD attribute text. The static helpers find
 * attribute values by exact qualified name and convert them. Nodes form a tree through Parent, and
 * assigning Parent re-runs Localize; LocalizationName and GetElementPath are built by walking up
 * that chain. Property setters go through Set, which marks the node and the top of its Parent
 * chain as modified and raises ModifiedStatusChanged, and Save clears the flag again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.ComponentModel;
using Lanlara.Xml;

namespace Lanlara.XmlTree
{
    /// <summary>
    /// Конвертация схемы из внутреннего формата .Элемент. в формат .XSD.
    /// </summary>
    public class SchemaType
    {
        /// <summary>
        /// Starts true for a node built without a schema element; Load sets it to false.
        /// </summary>
        private bool changed = true;
        protected string tagName = "TagName";
        private string image = "";
        /// <summary>
        /// Both limits default to 1, the XSD default, so Save writes them only when they differ.
        /// Int32.MaxValue stands for unbounded.
        /// </summary>
        private int minOccurs = 1;
        private int maxOccurs = 1;
        /// <summary>
        /// Together these two encode Lanlara:User: both true means all, only one true means user or
        /// admin, and both false means nobody.
        /// </summary>
        private bool visibleForUser = true;
        private bool visibleForAdmin = true;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public SchemaType()
        {
            Attributes = new List<string>();
        }

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="schema"></param>
        public SchemaType(XmlSchemaElement schema)
        {
            // Attributes must exist before Load clears and refills it.
            Attributes = new List<string>();
            SchemaElement = schema;
            Load(schema);
            // There is no parent yet, so this is just the tag name until Parent is assigned.
            LocalizationName = GetElementLocalizationName();
        }


        /// <summary>
        /// Освобождает подчиненные элементы схемы. Повисшие ссылки приводят к утечке памяти
        /// </summary>
        public virtual void Destroy()
        {
        }

        /// <summary>
        /// Сохранить.
        /// </summary>
        /// <param name="stream"></param>
        public void Save(StreamWriter stream)
        {
            SaveAttr("name", tagName, stream);

            // Occurrence, creatable, omit and visibility attributes are written for every node
            // except a Schema instance.
            if ((this is Schema) == false)
            {
                if (minOccurs != 1)
                    SaveAttr("minOccurs", minOccurs, stream);
                // For example, a maxOccurs of 1 writes nothing and 5 writes "5". Int32.MaxValue,
                // which Load uses for unbounded, writes "unbounded".
                if (maxOccurs != 1)
                    if (maxOccurs == Int32.MaxValue)
                        SaveAttr("maxOccurs", "unbounded", stream);
                    else
                        SaveAttr("maxOccurs", maxOccurs, stream);

                if (creatable)
                    SaveAttr("Lanlara:Creatable", "true", stream);
                if (omit)
                    SaveAttr("Lanlara:Omit", "true", stream);

                // Visibility is written only when it differs from the default "all": user-only
                // writes "user", admin-only writes "admin", and neither writes "nobody".
                if (visibleForUser)
                {
                    if (visibleForAdmin == false)
                        SaveAttr("Lanlara:User", "user", stream);
                }
                else
                {
                    if (visibleForAdmin)
                        SaveAttr("Lanlara:User", "admin", stream);
                    else
                        SaveAttr("Lanlara:User", "nobody", stream);
                }
            }

            if (image.Length > 0)
                SaveAttr("Lanlara:Image", image, stream);
            if (!String.IsNullOrEmpty(caption))
                SaveAttr("Lanlara:Caption", caption, stream);
            if (!String.IsNullOrEmpty(name))
                SaveAttr("Lanlara:Name", name, stream);

            // The modified flag is cleared after the attributes are written, and the event fires
            // only on a true-to-false change. ComplexType calls this before writing its own
            // attributes and children.
            if (changed)
            {
                changed = false;
                if (ModifiedStatusChanged != null)
                    ModifiedStatusChanged(false);
            }
        }

        /// <summary>
        /// Загрузить.
        /// </summary>
        /// <param name="element"></param>
        protected void Load(XmlSchemaElement element)
        {
            // Cleared first, so a node loaded from a schema starts unmodified. None of the
            // assignments below go through Set.
            changed = false;
            if (element != null)
            {
                // An element written with ref has no Name, so the referenced name is used instead.
                tagName = element.Name ?? element.RefName.Name;

                // The XSD object model gives occurrence limits as decimals and reports an
                // unbounded maxOccurs as Decimal.MaxValue. That value is mapped to Int32.MaxValue
                // for the int field.
                minOccurs = (int)element.MinOccurs;
                decimal maxO = element.MaxOccurs;
                if (maxO == Decimal.MaxValue)
                    maxOccurs = Int32.MaxValue;
                else
                    maxOccurs = (int)maxO;

                // Caption and Name stay null when absent, unlike Image, which defaults to an empty
                // string. Their setters depend on this difference.
                caption = GetUserAttributeValueAsString(element, "Lanlara:Caption", null);
                name = GetUserAttributeValueAsString(element, "Lanlara:Name", null);
                creatable = GetUserAttributeValueAsBool(element, "Lanlara:Creatable", false);
                image = GetUserAttributeValueAsString(element, "Lanlara:Image", "");
                omit = GetUserAttributeValueAsBool(element, "Lanlara:Omit", false);

                Documentation = XmlWithSchemaDocument.GetAnnotation(null, element);
                Category = GetUserAttributeValueAsString(element, "Lanlara:Category", null);
                EditorParams = GetUserAttributeValueAsString(element, "Lanlara:EditorParams", null);
                ColorInTree = GetUserAttributeValueAsString(element, "Lanlara:ColorInTree", null);
                ColorInDataGrid = GetUserAttributeValueAsString(element, "Lanlara:ColorInDatagrid", null);
                // Clearing matters because ComplexType construction runs this method twice on the
                // same node.
                Attributes.Clear();
                ParseSetAttributesAttribute(GetUserAttributeValueAsString(element, "Lanlara:SetAttributes", null), Attributes);
                Default = element.DefaultValue;
                IdentityPrompt = GetUserAttributeValueAsString(element, "Lanlara:IdentityPrompt", null);

                // A value split by '|' is applied in order, so the last known token wins, e.g.
                // "user|all" leaves both flags true. "nobody" clears both flags; unknown tokens
                // change nothing and keep the field defaults.
                string[] userTokens = GetUserAttributeValueAsString(element, "Lanlara:User", "all").ToLower().Split('|');
                // Tokens are lower-cased before matching, so "User" and "USER" match "user".
                foreach (string token in userTokens)
                {
                    switch (token)
                    {
                        case "all":
                            visibleForUser = visibleForAdmin = true;
                            break;
                        case "user":
                            visibleForUser = true;
                            visibleForAdmin = false;
                            break;
                        case "admin":
                            visibleForAdmin = true;
                            visibleForUser = false;
                            break;
                        case "nobody":
                            visibleForUser = visibleForAdmin = false;
                            break;
                    }
                }

                // setTypeAttributes keeps three states: 0 when the attribute is absent, 1 for a
                // true value and 2 for any other value.
                string setTypeAttrAttr = GetUserAttribute(element, "Lanlara:SetTypeAttribute");
                if (setTypeAttrAttr != null)
                    setTypeAttributes = ConvertAttrValueToBool(setTypeAttrAttr) ? 1 : 2;
            }
        }

        /// <summary>
        /// Writes a leading space followed by name="value", so calls can be chained straight after
        /// the opening tag text.
        /// </summary>
        protected void SaveAttr(string attrName, object attrValue, StreamWriter stream)
        {
            // The value is XML-escaped before it is written.
            stream.Write(" {0}=\"{1}\"", attrName, System.Security.SecurityElement.Escape(Convert.ToString(attrValue)));
        }

        /// <summary>
        /// Uses one tab per level, so level 3 gives three tabs.
        /// </summary>
        protected string Indention(int level)
        {
            return new string('\t', level);
        }

        public static string GetUserAttributeValueAsString(XmlSchemaElement SchemaElement, string AttrName, string DefaultValue)
        {
            string value = GetUserAttribute(SchemaElement, AttrName);
            return value ?? DefaultValue;
        }

        /// <summary>
        /// A value that is present but not a valid integer makes Convert.ToInt32 throw
        /// FormatException instead of returning the default.
        /// </summary>
        public static Int32 GetUserAttributeValueAsInt(XmlSchemaElement SchemaElement, string AttrName, Int32 DefaultValue)
        {
            string value = GetUserAttribute(SchemaElement, AttrName);
            if (value == null)
                return DefaultValue;
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// The match ignores case. Only true, yes, 1 and on give true, so "false", "no" or a typo
        /// all give false.
        /// </summary>
        private static bool ConvertAttrValueToBool(string val)
        {
            switch (val.ToLower())
            {
                case "true":
                case "yes":
                case "1":
                case "on":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The default applies only when the attribute is absent. For example,
        /// Lanlara:Expandable="maybe" yields false even though the default passed for it is true.
        /// </summary>
        public static bool GetUserAttributeValueAsBool(XmlSchemaElement schemaElement, string attrName, bool defaultValue)
        {
            string value = GetUserAttribute(schemaElement, attrName);
            bool ret = defaultValue;
            if (value != null)
            {
                ret = ConvertAttrValueToBool(value);
            }
            return ret;
        }

        /// <summary>
        /// Matches on the qualified name as written, prefix included, e.g. "Lanlara:Caption", and
        /// is case-sensitive. The first match wins, and null means absent.
        /// </summary>
        private static string GetUserAttribute(XmlSchemaElement SchemaElement, string AttrName)
        {
            string value = null;

            // UnhandledAttributes holds the attributes the XSD object model does not handle
            // itself, which is where prefixed attributes like these appear.
            if (SchemaElement.UnhandledAttributes != null)
            {
                foreach (XmlAttribute attribute in SchemaElement.UnhandledAttributes)
                {
                    if (attribute.Name.Equals(AttrName))
                    {
                        value = attribute.Value;
                        break;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Splits on '|' and keeps only entries with a non-empty key before '='. For example,
        /// "a=1||=2|b" adds only "a=1", and a null value adds nothing.
        /// </summary>
        private static void ParseSetAttributesAttribute(string value, List<string> list)
        {
            if (value != null)
            {
                string[] attrs = value.Split('|');
                foreach (string attr in attrs)
                {
                    if (attr.Length > 0 && attr.IndexOf('=') > 0)
                        list.Add(attr);
                }
            }
        }

        /// <summary>
        /// Follows Parent links up to the top-most node, which is this node itself when it has no
        /// parent.
        /// </summary>
        protected SchemaType GetSchema()
        {
            if (parent == null)
                return this;
            return parent.GetSchema();
        }

        /// <summary>
        /// Marks this node and then the root of its chain. The root's own call stops there because
        /// its parent is null, so intermediate ancestors keep their flags unchanged.
        /// </summary>
        protected void SetModified()
        {
            changed = true;
            if (ModifiedStatusChanged != null)
                ModifiedStatusChanged(true);

            if (parent != null)
                GetSchema().SetModified();
        }

        /// <summary>
        /// Every Set overload marks the node modified only on an actual change, so assigning the
        /// same value raises no event.
        /// </summary>
        protected void Set(bool newValue, ref bool variable)
        {
            if (variable != newValue)
            {
                variable = newValue;
                SetModified();
            }
        }

        protected void Set(int newValue, ref int variable)
        {
            if (variable != newValue)
            {
                variable = newValue;
                SetModified();
            }
        }

        protected void Set(long newValue, ref long variable)
        {
            if (variable != newValue)
            {
                variable = newValue;
                SetModified();
            }
        }

        /// <summary>
        /// Calls Equals on the current value, so that value must not be null. Caption and Name
        /// guard against this in their setters.
        /// </summary>
        protected void Set(string newValue, ref string variable)
        {
            if (!variable.Equals(newValue))
            {
                variable = newValue;
                SetModified();
            }
        }

        /// <summary>
        /// Concatenates tag names from this node upward with no separator; for example, Order under
        /// Root gives "RootOrder". The walk stops after adding the first ancestor whose schema
        /// element is a reference.
        /// </summary>
        protected virtual string GetElementLocalizationName()
        {
            SchemaType currentElem = this;
            string path = currentElem.TagName;
            while (currentElem.Parent != null)
            {
                currentElem = currentElem.Parent;
                path = currentElem.TagName + path;
                if (currentElem.SchemaElement != null && !currentElem.SchemaElement.RefName.IsEmpty)
                    break;
            }

            return path;
        }

        /// <summary>
        /// Uses the same upward walk as GetElementLocalizationName but joins with '/', giving for
        /// example "Root/Order/Item". Only ancestors are checked for the reference stop, not this
        /// node itself.
        /// </summary>
        protected static string GetElementPath(SchemaType element)
        {
            string ret = element.TagName;
            while (element.Parent != null)
            {
                element = element.Parent;
                ret = element.TagName + '/' + ret;
                if (element.SchemaElement != null && !element.SchemaElement.RefName.IsEmpty)
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Called from the Parent setter. ComplexType extends it to re-localize its descendants.
        /// </summary>
        protected virtual void Localize()
        {
            LocalizationName = GetElementLocalizationName();
        }

        public event ModifiedStatusChangedHandler ModifiedStatusChanged;



        /// <summary>
        /// True after any change made through a setter, until the next Save. The protected setter
        /// changes the flag without raising ModifiedStatusChanged.
        /// </summary>
        public bool Modified
        {
            get { return changed; }
            protected set { changed = value; }
        }

        private SchemaType parent;
        public String TagName { get { return tagName; } set { Set(value, ref tagName); } }
        private string caption;
        public String Caption {
            get { return caption; }
            // While caption is null, the value is stored directly without marking the node
            // modified, because Set would call Equals on null. Later changes go through Set.
            set { if (caption == null) caption = value; else Set(value, ref caption); }
        }
        private string name;
        public String Name {
            get { return name; }
            // Same null handling as Caption: the first assignment to a null name is stored without
            // marking the node modified.
            set { if (name == null)  name = value; else Set(value, ref name); }
        }
        public String Image { get { return image; } set { Set(value, ref image); } }
        public int MinOccurs { get { return minOccurs; } set { Set(value, ref minOccurs); } }
        public int MaxOccurs { get { return maxOccurs; } set { Set(value, ref maxOccurs); } }
        public int SetTypeAttributes { get { return setTypeAttributes; } set { Set(value, ref setTypeAttributes); } }
        private bool creatable;
        public bool Creatable { get { return creatable; } set { Set(value, ref creatable); } }
        private int setTypeAttributes;
        public bool Omit { get { return omit; } set { Set(value, ref omit); } }
        private bool omit;
        public bool VisibleForUser { get { return visibleForUser; } set { Set(value, ref visibleForUser); } }
        public bool VisibleForAdmin { get { return visibleForAdmin; } set { Set(value, ref visibleForAdmin); } }

        public bool ReplaceNameAndCaption { get; set; }

        /// <summary>
        /// Имя файла элементы и ключ в нем.
        /// </summary>
        public string LocalizationName { get; protected set; }
        /// <summary>
        /// Every assignment re-runs Localize and recomputes LocalizationName, even when the value
        /// is the same parent or null. It does not mark the node modified.
        /// </summary>
        public SchemaType Parent { get { return parent; } set { parent = value; Localize(); } }
        /// <summary>
        /// Entries are "name=value" strings, filled from Lanlara:SetAttributes and, for
        /// ComplexType, from fixed xs:attribute values.
        /// </summary>
        public List<string> Attributes { get; private set; }
        /// <summary>
        /// These plain properties are set by Load but are not written by Save, and setting them
        /// does not mark the node modified.
        /// </summary>
        public string Documentation { get; set; }
        public string Category { get; set; }
        public string EditorParams { get; set; }
        public string ColorInTree { get; set; }
        public string ColorInDataGrid { get; set; }
        public string Default { get; set; }
        public string IdentityPrompt { get; set; }
        public XmlSchemaElement SchemaElement { get; private set; }
    }
}
