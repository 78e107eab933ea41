/*
 * Wraps a single enumeration facet of a schema simple type as a tree item. The facet value is used
 * as both TagName and Value. An optional custom name attribute replaces Name, and the display
 * properties are cleared. The localization key joins either the owning schema type's name or the
 * parent's tag with the facet value, with spaces removed.
 */
using System.Xml;
using System.Xml.Schema;
using System;


namespace Lanlara.XmlTree
{
    public class EnumType : SchemaType
    {
        readonly XmlSchemaEnumerationFacet facet;
        public EnumType(XmlSchemaElement schemaElement, XmlSchemaEnumerationFacet facet)
            : base(schemaElement)
        {
            this.facet = facet;
            this.TagName = facet.Value;
            this.Modified = false;
            this.Value = facet.Value;

            // The display name comes from a custom Lanlara:Name attribute on the facet, matched
            // case-insensitively; without it Name keeps the base value.
            if (facet.UnhandledAttributes != null)
            {
                XmlAttribute attr = Array.Find(facet.UnhandledAttributes, (attribute) =>
                {
                    return attribute.Name.ToLower() == "Lanlara:Name".ToLower();
                });
                if (attr != null)
                    this.Name = attr.Value;
            }
            // An enumeration item carries no caption, documentation, category, colours or default
            // of its own, so these are reset to null after the base constructor runs.
            Caption = null;
            Documentation = null;
            Category = null;
            ColorInDataGrid = null;
            ColorInTree = null;
            Default = null;
        }

        protected override string GetElementLocalizationName()
        {
            string localizationName = "";
            // The key comes from the element's named schema type when both element and facet
            // exist, e.g. type name "Color" and facet "Dark Red" give "ColorDark Red", which
            // becomes "ColorDarkRed" below.
            if (SchemaElement != null && facet != null && !SchemaElement.SchemaTypeName.IsEmpty)
            {
                localizationName = SchemaElement.SchemaTypeName.Name + facet.Value;
            }
            else if (SchemaElement == null)
            {
                // SimpleType builds its enum children with a null element when it is created from
                // a bare XmlSchemaSimpleType, so the key is then the parent's tag followed by this
                // item's tag.
                localizationName = (Parent != null ? Parent.TagName : "") + TagName;
            }
            else
            {
                localizationName = base.GetElementLocalizationName();
            }
            // Spaces are stripped from every branch's result, including the base one.
            localizationName = localizationName.Replace(" ", "");
            return localizationName;
        }
        
        public string Value { get; set; }
    }
}
