/*
 * Binds XML nodes and their schema elements to a PropertyGrid. XmlGridNodeSchemaBinded wraps one
 * node with flags read from the schema and caches the wrappers of its children, so that row state
 * survives a rebuild. XmlGridNode exposes a wrapper's visible children as a
 * PropertyDescriptorCollection. Simple children become SimpleTypePropertyDescriptor, complex ones
 * become an XmlGridNodePropertyDescriptor whose value is a nested XmlGridNode, and repeated ones
 * become a collection descriptor. Every wrapper created through GetChildren gets the same
 * XmlGridDocumentSchemaBinded as its parent, so the settings it holds are shared by the whole
 * tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using Lanlara.Xml;
using Lanlara.Xml.UI;

namespace Lanlara.XmlGrid
{
    /// <summary>
    /// What the nodes shown in one grid share: the grid and how their names are shown.
    /// </summary>
    public class XmlGridDocumentSchemaBinded
    {
        /// <summary>
        /// GetChildren reads the user name and level from this grid; when it is null, the user name
        /// is null and the level is 0.
        /// </summary>
        public readonly XmlGrid _xmlGrid;
        /// <summary>
        /// Read only when a wrapper is constructed, so changing it affects only wrappers created
        /// afterwards; cached children keep their old names.
        /// </summary>
        public bool CaptionIsName;
        public bool OmitXmlDeclaration;

        public XmlGridDocumentSchemaBinded(XmlGrid grid)
        {
            _xmlGrid = grid;
        }
    }

    /// <summary>
    /// A node shown in the record editor grid, with what the grid needs of its schema element and
    /// the state of its row (selected, expanded), which outlives the grid's refreshes.
    /// </summary>
    public class XmlGridNodeSchemaBinded : XmlNodeSchemaBinded
    {
        public enum DateTimeTypes { None, Date, Time, DateTime }

        /// <summary>
        /// Passed unchanged to each child wrapper that GetChildren creates.
        /// </summary>
        public readonly XmlGridDocumentSchemaBinded xmlGridDocumentSchemaBinded;
        public string displayedName;
        public string arrayCaption;
        public bool ExternCreate;
        public bool isPasswordField;
        public bool readOnly;
        /// <summary>
        /// Copied from the parent when the wrapper is created, so a later change reaches only
        /// children created after it. A node's own Lanlara:ReadOnly sets readOnly but does not set
        /// this flag.
        /// </summary>
        public bool readOnlyAllChildren;
        /// <summary>
        /// Selected and Expanded live on the wrapper. Because GetChildren reuses wrappers, they
        /// keep their values across property rebuilds.
        /// </summary>
        public bool Selected;
        public bool Expanded;

        /// <summary>
        /// Wrapper cache keyed by document node; GetChildren adds missing entries and drops entries
        /// for nodes it no longer finds.
        /// </summary>
        private readonly Dictionary<XmlNodeCM, XmlGridNodeSchemaBinded> children = new Dictionary<XmlNodeCM, XmlGridNodeSchemaBinded>();

        public XmlGridNodeSchemaBinded(XmlNodeCM node, XmlSchemaElement schemaElement, XmlSchema schema,
            XmlGridDocumentSchemaBinded documentBinded, XmlWithSchemaDocument document, XmlGridNodeSchemaBinded parent)
            : base(node, schemaElement, document)
        {
            XmlSchema = schema;
            ParentNode = parent;
            xmlGridDocumentSchemaBinded = documentBinded;

            // A null schema element always falls back to the node name, whatever CaptionIsName
            // says.
            displayedName = documentBinded.CaptionIsName || schemaElement == null ? node.Name : XmlWithSchemaDocument.GetCaption(schemaElement, false);
            isPasswordField = document.GetSchemaAttributeInternal(schemaElement, "Lanlara:Password", false);
            readOnlyAllChildren = parent != null && parent.readOnlyAllChildren;
            // Read-only if any of three holds: inherited from the parent, the schema's
            // Lanlara:ReadOnly, or the document marks the node read-only.
            readOnly = readOnlyAllChildren || document.GetSchemaAttributeInternal(schemaElement, "Lanlara:ReadOnly", false) ||
                       XmlWithSchemaDocument.IsNodeReadOnly(node);

            DateTimeType = DateTimeTypes.None;
            // Only the Date, Time and DateTime type codes set a kind; other simple types, and
            // elements without a simple type, stay None.
            XmlSchemaSimpleType simpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(schemaElement);
            if (simpleType != null)
            {
                switch (simpleType.TypeCode)
                {
                    case XmlTypeCode.Date:
                        DateTimeType = DateTimeTypes.Date;
                        break;
                    case XmlTypeCode.Time:
                        DateTimeType = DateTimeTypes.Time;
                        break;
                    case XmlTypeCode.DateTime:
                        DateTimeType = DateTimeTypes.DateTime;
                        break;
                }
            }
        }

        public string Name
        {
            get { return XmlNode.Name; }
        }

        public XmlSchema XmlSchema { get; private set; }

        public XmlNodeSchemaBinded ParentNode { get; private set; }

        public DateTimeTypes DateTimeType { get; private set; }

        /// <summary>
        /// Date and time values are edited as DateTime; the others as the text they are stored as.
        /// </summary>
        public Type SystemType
        {
            // Null means the value is edited as plain text.
            get { return DateTimeType != DateTimeTypes.None ? typeof(DateTime) : null; }
        }

        /// <summary>
        /// The xs:documentation text of the schema element, or "".
        /// </summary>
        public string Documentation
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                // All markup of all documentation items is joined with no separator, e.g. items
                // "A" and "B" give "AB".
                if (XmlSchemaElement != null && XmlSchemaElement.Annotation != null)
                {
                    foreach (XmlSchemaObject item in XmlSchemaElement.Annotation.Items)
                    {
                        XmlSchemaDocumentation documentation = item as XmlSchemaDocumentation;
                        if (documentation != null && documentation.Markup != null)
                            foreach (XmlNode markup in documentation.Markup)
                                sb.Append(markup.InnerText);
                    }
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// The text shown in the value cell of a complex node: its UI name.
        /// </summary>
        public string PropertyString
        {
            get { return Document.GetNodeUINameInternal(XmlNode, XmlSchemaElement, false, null); }
        }

        /// <summary>
        /// Simple values and references are edited in their own cell; other nodes open into their
        /// children.
        /// </summary>
        public bool IsSimple
        {
            get
            {
                // A reference counts as simple only when both Lanlara:AnchorRef and
                // Lanlara:ComboBoxSelection are present; one of them alone is not enough.
                return XmlWithSchemaDocument.CheckSchemaSimpleType(XmlSchemaElement) != null ||
                       (Document.HasSchemaAttributeInternal(XmlSchemaElement, "Lanlara:AnchorRef") &&
                        Document.HasSchemaAttributeInternal(XmlSchemaElement, "Lanlara:ComboBoxSelection"));
            }
        }

        /// <summary>
        /// The child nodes the grid's user may see, grouped by schema element in schema order. The
        /// objects of nodes seen before are kept, with their row state.
        /// </summary>
        public List<List<XmlGridNodeSchemaBinded>> GetChildren()
        {
            // An element without schema children yields an empty list.
            var result = new List<List<XmlGridNodeSchemaBinded>>();
            XmlSchemaObjectCollection schemaChildren = XmlWithSchemaDocument.GetSchemaChildren(XmlSchemaElement);
            if (schemaChildren == null)
                return result;

            InplaceXmlEditor editor = xmlGridDocumentSchemaBinded._xmlGrid;
            string userName = editor != null ? editor.UserName : null;
            int userLevel = editor != null ? editor.UserLevel : 0;
            var seen = new HashSet<XmlNodeCM>();
            // The outer loop runs over schema children, so groups follow schema order, while nodes
            // inside a group follow document order.
            foreach (XmlSchemaObject schemaObject in schemaChildren)
            {
                XmlSchemaElement childSchema = schemaObject as XmlSchemaElement;
                // Schema entries that are not elements, and elements hidden for this user in the
                // property grid, yield no group.
                if (childSchema == null || !XmlWithSchemaDocument.VisibleForUser(childSchema, userName, userLevel, XmlGrid.PropertyGridName))
                    continue;
                // Read once per schema element and then tested against each matching node.
                string visibleIf = Document.GetSchemaAttributeInternal(childSchema, "Lanlara:VisibleIf", null);
                var group = new List<XmlGridNodeSchemaBinded>();
                // Each schema element rescans all child nodes, matching element nodes by name
                // only.
                for (XmlNodeCM child = XmlNode.FirstChild; child != null; child = child.NextSibling)
                {
                    if (child.NodeType != XmlNodeType.Element || child.Name != childSchema.Name || !Document.CheckVisibleIf(child, visibleIf))
                        continue;
                    XmlGridNodeSchemaBinded binded;
                    // Reusing the cached wrapper keeps its Selected, Expanded and other field
                    // values.
                    if (!children.TryGetValue(child, out binded))
                    {
                        binded = new XmlGridNodeSchemaBinded(child, childSchema, XmlSchema, xmlGridDocumentSchemaBinded, Document, this);
                        children[child] = binded;
                    }
                    seen.Add(child);
                    group.Add(binded);
                }
                // Empty groups are left out, so every returned group has at least one node;
                // AddProperties relies on this when it reads group[0].
                if (group.Count > 0)
                    result.Add(group);
            }
            // The keys are copied first because removing entries while enumerating the dictionary
            // throws. A node that disappears and comes back later gets a fresh wrapper, with
            // Selected and Expanded false.
            foreach (XmlNodeCM gone in new List<XmlNodeCM>(children.Keys))
                if (!seen.Contains(gone))
                    children.Remove(gone);
            return result;
        }
    }

    /// <summary>
    /// The object a PropertyGrid shows for a complex node: one property per simple child, an
    /// expandable one per complex child and a collection per repeated child.
    /// </summary>
    public class XmlGridNode : CustomTypeDescriptor
    {
        public readonly XmlGridNodeSchemaBinded xmlGridNodeSchemaBinded;
        private PropertyDescriptorCollection properties;

        /// <summary>
        /// A single converter instance is shared by every XmlGridNode,
        /// XmlGridNodePropertyDescriptor and XmlGridNodesCollection.
        /// </summary>
        private static readonly TypeConverter converter = new XmlGridNodeConverter();

        /// <summary>
        /// Builds a root wrapper, with a null parent and a new shared settings object for this
        /// grid.
        /// </summary>
        public XmlGridNode(XmlNodeCM node, XmlSchemaElement schemaNode, XmlSchema schema, XmlGrid grid, XmlWithSchemaDocument doc)
            : this(new XmlGridNodeSchemaBinded(node, schemaNode, schema, new XmlGridDocumentSchemaBinded(grid), doc, null))
        {
        }

        public XmlGridNode(XmlGridNodeSchemaBinded node)
        {
            xmlGridNodeSchemaBinded = node;
        }

        public static TypeConverter Converter
        {
            get { return converter; }
        }

        /// <summary>
        /// Set when nodes were added or removed: the properties are read again from the document.
        /// </summary>
        public bool RefreshPropertyDesctiptorCollection { get; set; }

        public static PropertyDescriptor GetPropertyDescriptor(XmlGridNodeSchemaBinded node)
        {
            // The second argument tells the simple descriptor whether its parent is bound as a
            // category.
            if (node.IsSimple)
                return new SimpleTypePropertyDescriptor(node, IsBoundAsCategory(node.ParentNode));
            return new XmlGridNodePropertyDescriptor(node);
        }

        private static bool IsBoundAsCategory(XmlNodeSchemaBinded node)
        {
            // A null node, such as the parent of the root, is never a category.
            return node != null && node.Document.GetSchemaAttributeInternal(node.XmlSchemaElement, "Lanlara:BindAsCategory", false);
        }

        public override PropertyDescriptorCollection GetProperties()
        {
            // The collection is built once and reused, and it is built again only after the
            // refresh flag is set; the flag is then cleared.
            if (properties == null || RefreshPropertyDesctiptorCollection)
            {
                properties = new PropertyDescriptorCollection(null);
                AddProperties(xmlGridNodeSchemaBinded);
                RefreshPropertyDesctiptorCollection = false;
            }
            return properties;
        }

        /// <summary>
        /// A complex child bound as a category shows its children here, under its own name.
        /// </summary>
        private void AddProperties(XmlGridNodeSchemaBinded node)
        {
            foreach (List<XmlGridNodeSchemaBinded> group in node.GetChildren())
            {
                XmlGridNodeSchemaBinded first = group[0];
                // Repetition is decided by the schema's MaxOccurs, so a repeatable element present
                // only once still becomes a collection, and this check comes before the category
                // check.
                if (first.XmlSchemaElement.MaxOccurs > 1)
                    properties.Add(new XmlGridNodesCollectionPropertyDescriptor(group, IsBoundAsCategory(node)));
                else if (!first.IsSimple && IsBoundAsCategory(first))
                    AddProperties(first);
                else
                    properties.Add(GetPropertyDescriptor(first));
            }
        }

        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            // Attribute filters are ignored; the same cached collection is returned.
            return GetProperties();
        }

        public override object GetPropertyOwner(PropertyDescriptor pd)
        {
            // Every property is owned by this descriptor object, not by the wrapper or the XML
            // node.
            return this;
        }

        public override TypeConverter GetConverter()
        {
            return converter;
        }
    }

    /// <summary>
    /// The expandable property of a complex child node.
    /// </summary>
    public class XmlGridNodePropertyDescriptor : PropertyDescriptor, IPropertyDescriptorCommon
    {
        private readonly XmlGridNodeSchemaBinded node;
        private readonly XmlGridNode value;
        private readonly string category;

        public XmlGridNodePropertyDescriptor(XmlGridNodeSchemaBinded node)
            : base(node.Name, null)
        {
            this.node = node;
            // The nested XmlGridNode is made once per descriptor, so its property cache lives as
            // long as this descriptor does.
            value = new XmlGridNode(node);
            // Taken from Lanlara:Category, or XmlGrid.DefaultCategory when that attribute is
            // missing, and passed through resource replacement.
            category = Lanlara.Xml.XmlWithSchemaDocument.GetNodeUINameWithReplacedResource(
                node.Document.GetSchemaAttributeInternal(node.XmlSchemaElement, "Lanlara:Category", XmlGrid.DefaultCategory));
        }

        public XmlGridNodeSchemaBinded XmlGridNodeSchemaBinded
        {
            get { return node; }
        }

        public bool Expanded
        {
            get { return node.Expanded; }
            // Writes through to the wrapper, so the expanded state outlives this descriptor.
            set { node.Expanded = value; }
        }

        public override string DisplayName
        {
            get { return node.displayedName; }
        }

        public override string Description
        {
            get { return node.Documentation; }
        }

        public override string Category
        {
            get { return category; }
        }

        public override TypeConverter Converter
        {
            get { return XmlGridNode.Converter; }
        }

        public override bool IsReadOnly
        {
            // The nested object is never replaced; edits happen through its own child properties.
            get { return true; }
        }

        public override Type ComponentType
        {
            get { return null; }
        }

        public override Type PropertyType
        {
            get { return typeof(XmlGridNode); }
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override void ResetValue(object component)
        {
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }

        public override object GetValue(object component)
        {
            // The component is ignored; each call returns the same nested XmlGridNode.
            return value;
        }

        public override void SetValue(object component, object value)
        {
        }
    }

    /// <summary>
    /// The value of a repeated child's property: the properties of its nodes.
    /// </summary>
    public class XmlGridNodesCollection : CustomTypeDescriptor
    {
        /// <summary>
        /// Supplied by the caller and returned as is by both overloads; this class never builds or
        /// refreshes it.
        /// </summary>
        private readonly PropertyDescriptorCollection properties;

        public XmlGridNodesCollection(PropertyDescriptorCollection properties)
        {
            this.properties = properties;
        }

        public override PropertyDescriptorCollection GetProperties()
        {
            return properties;
        }

        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            return properties;
        }

        public override object GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

        public override TypeConverter GetConverter()
        {
            // Same shared converter as XmlGridNode, so collections display like complex nodes.
            return XmlGridNode.Converter;
        }
    }
}
