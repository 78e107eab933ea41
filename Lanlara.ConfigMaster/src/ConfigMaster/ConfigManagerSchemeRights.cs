/*
 * Holds one access-rights entry (a path, an access level, a custom integer and a group name) read
 * from the child elements of an XML node and kept in step with that node. A constructor parses the
 * node once into fields. After that, each property setter updates its field and, when both a
 * schema document and a node are present, writes the new text back into the matching child
 * element. Without a schema document the Rights text is read as a plain integer; with one it is
 * mapped from an enumeration name through the element's schema. The parameterless constructor
 * gives an entry that is not tied to any node.
 */
using System;
using System.IO;
using System.Xml.Schema;
using Lanlara.Xml;
using System.ComponentModel;

namespace Lanlara.ConfigMaster
{
    public class ConfigManagerSchemeRights
    {
        public const string ROOT_NODE = "ConfigManagerSchemeRight";
        internal const string NODE_PATH_NODE = "Path";
        internal const string NODE_RIGHT_NODE = "Rights";
        private const string NODE_CUSTOM_RIGHT_VALUE_NODE = "CustomRightValue";
        internal const string NODE_GROUP_NAME_NODE = "GroupName";

        /// <summary>
        /// Members take the implicit values 0 to 6, and these integers are what the Rights element
        /// holds, either directly or through the schema's enumeration mapping. Each Schema-suffixed
        /// member shares its localized description with the plain member three places before it.
        /// </summary>
        [TypeConverter(typeof (EnumTypeConverter))]
        public enum NodeAccessRights
        {
            [DescriptionAttributeLocalized("Invisible")]
            NotVisible,
            [DescriptionAttributeLocalized("ReadOnly")]
            ReadOnly,
            [DescriptionAttributeLocalized("FullAccess")]
            FullAccess,
            [DescriptionAttributeLocalized("Invisible")]
            NotVisibleSchema,
            [DescriptionAttributeLocalized("ReadOnly")]
            ReadOnlySchema,
            [DescriptionAttributeLocalized("FullAccess")]
            FullAccessSchema,
            CustomAccess
        }

        /// <summary>
        /// Null when built without a schema document; every setter checks it, so such an instance
        /// only changes its fields.
        /// </summary>
        private readonly XmlWithSchemaDocument doc;
        private string path;
        private NodeAccessRights rights;
        private int customRightValue;
        private string groupName;

        public ConfigManagerSchemeRights(XmlNodeCM xml, XmlWithSchemaDocument doc)
        {
            this.doc = doc;
            Node = xml;
            ParseXml(xml);
        }

        /// <summary>
        /// Without a document, Rights is parsed as a raw integer and no setter writes back to the
        /// node.
        /// </summary>
        public ConfigManagerSchemeRights(XmlNodeCM xml)
        {
            doc = null;
            Node = xml;
            ParseXml(xml);
        }

        public ConfigManagerSchemeRights()
        {
            doc = null;
            Node = null;
        }

        /// <summary>
        /// Unknown child elements are ignored and missing ones leave the field defaults, so an
        /// absent Rights reads as NotVisible and an absent CustomRightValue as 0. Non-numeric text
        /// in either throws from Convert.ToInt32.
        /// </summary>
        private void ParseXml(XmlNodeCM xml)
        {
            if (xml.HasChildNodes)
            {
                XmlNodeCM childNode;
                foreach (XmlNodeCM item in xml.ChildNodes)
                {
                    childNode = item;
                    switch (childNode.Name)
                    {
                        case NODE_PATH_NODE:
                            path = childNode.InnerText;
                            break;
                        case NODE_RIGHT_NODE:
                            if (string.IsNullOrEmpty(childNode.InnerText))
                                break;
                            // With a schema the stored text is an enumeration name, which
                            // GetEnumerationValue turns back into its numeric string before the
                            // cast.
                            if (doc != null)
                                rights =
                                    (NodeAccessRights) Convert.ToInt32(XmlWithSchemaDocument.GetEnumerationValue(childNode.InnerText, doc.GetSchemaElement(childNode)));
                            else
                                rights = (NodeAccessRights)Convert.ToInt32(childNode.InnerText);
                            break;
                        case NODE_CUSTOM_RIGHT_VALUE_NODE:
                            if (string.IsNullOrEmpty(childNode.InnerText))
                                break;
                            customRightValue = Convert.ToInt32(childNode.InnerText);
                            break;
                        case NODE_GROUP_NAME_NODE:
                            groupName = childNode.InnerText;
                            break;
                    }
                }
            }
        }

        public string Path
        {
            get { return path; }
            set
            {
                path = value;
                if (doc != null && Node != null)
                {
                    doc.SetInnerText(XmlWithSchemaDocument.GetChildByName(Node, NODE_PATH_NODE), value, true, true);
                }
            }
        }

        public NodeAccessRights Rights
        {
            get { return rights; }
            set
            {
                rights = value;
                if (doc != null && Node != null)
                {
                    XmlNodeCM currentNode = XmlWithSchemaDocument.GetChildByName(Node, NODE_RIGHT_NODE);
                    // Writing happens only if the Rights child exists. The enum is first converted
                    // to its integer string, e.g. FullAccess to "2", and then to the schema's
                    // enumeration name for that value.
                    if(currentNode != null)
                    doc.SetInnerText(currentNode,
                                     XmlWithSchemaDocument.GetEnumerationName(((int) value).ToString(), 
                                     doc.GetSchemaElement(currentNode)), true, true);
                }
            }
        }

        public XmlNodeCM Node { get; private set; }

        public int CustomRightValue
        {
            get { return customRightValue; }
            set
            {
                customRightValue = value;
                if (doc != null && Node != null)
                {
                    XmlNodeCM currentNode = XmlWithSchemaDocument.GetChildByName(Node, NODE_CUSTOM_RIGHT_VALUE_NODE);
                    if (currentNode != null)
                        doc.SetInnerText(currentNode, value.ToString(), true, true);
                }
            }
        }

        public string GroupName
        {
            get { return groupName; }
            set
            {
                groupName = value;
                if (doc != null && Node != null)
                {
                    XmlNodeCM currentNode = XmlWithSchemaDocument.GetChildByName(Node, NODE_GROUP_NAME_NODE);
                    if (currentNode != null)
                        doc.SetInnerText(currentNode, value, true, true);
                }
            }
        }
    }
}
