using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using Lanlara.Xml;

namespace Lanlara.XmlGrid
{
    /// <summary>
    /// An XML node of a document bound to its schema element: its value as the editors show it and
    /// the restrictions its schema puts on it.
    /// </summary>
    public class XmlNodeSchemaBinded
    {
        public XmlNodeSchemaBinded(XmlNodeCM node, XmlSchemaElement schemaElement, XmlWithSchemaDocument document)
        {
            XmlNode = node;
            XmlSchemaElement = schemaElement;
            Document = document;
        }

        public XmlWithSchemaDocument Document { get; private set; }
        public XmlNodeCM XmlNode { get; private set; }
        public XmlSchemaElement XmlSchemaElement { get; private set; }

        /// <summary>
        /// A reference (a complex node with AnchorRef) is the text of the record it points to; any
        /// other node is its text. Setting a reference looks the text up among the records of the
        /// dictionary; an empty text clears it.
        /// </summary>
        public virtual object Value
        {
            get
            {
                if (IsReference)
                {
                    XmlNodeCM record = Document.GetDictionaryRecord(XmlWithSchemaDocument.GetRecordAnchorRef(XmlNode, true));
                    return record == null ? "" : References.GetNodeName(record, false);
                }
                return XmlNode.InnerText;
            }
            set
            {
                string text = value == null ? "" : value.ToString();
                if (IsReference)
                {
                    DictionaryReferences references = References;
                    string[] entities = references.Entities();
                    object[] records = references.Values();
                    for (int i = 0; i < entities.Length; i++)
                        if (entities[i] == text)
                        {
                            Document.ChangeReference(XmlNode, (XmlNodeCM)records[i]);
                            return;
                        }
                    if (text.Length == 0)
                        Document.ChangeReference(XmlNode, null);
                    return;
                }
                Document.SetInnerText(XmlNode, text, true, true);
            }
        }

        private bool IsReference
        {
            get
            {
                return XmlSchemaElement != null && XmlWithSchemaDocument.CheckSchemaSimpleType(XmlSchemaElement) == null &&
                       Document.HasSchemaAttributeInternal(XmlSchemaElement, "Lanlara:AnchorRef");
            }
        }

        private DictionaryReferences References
        {
            get { return (DictionaryReferences)GetRestriction(XmlNodeSchemaBindedRestrictionsType.Enumeration); }
        }

        /// <summary>
        /// Enumeration: the records a reference may point to (DictionaryReferences), or the
        /// enumeration facets of a simple type; null when the node has none.
        /// </summary>
        public object GetRestriction(XmlNodeSchemaBindedRestrictionsType restrictionType)
        {
            if (restrictionType != XmlNodeSchemaBindedRestrictionsType.Enumeration || XmlSchemaElement == null)
                return null;

            string anchorRef = Document.GetSchemaAttributeInternal(XmlSchemaElement, "Lanlara:AnchorRef", null);
            if (anchorRef != null)
            {
                return new DictionaryReferences(Document, XmlNode, Document.GetNode(anchorRef),
                    Document.GetSchemaAttributeInternal(XmlSchemaElement, "Lanlara:ComboBoxSelection", null),
                    XmlSchemaElement.MinOccurs == 0);
            }

            XmlSchemaSimpleType simpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(XmlSchemaElement);
            XmlSchemaSimpleTypeRestriction restriction = simpleType != null ? simpleType.Content as XmlSchemaSimpleTypeRestriction : null;
            if (restriction == null || !XmlWithSchemaDocument.ContainsEnumFacets(restriction))
                return null;
            return new EnumerationRestriction(restriction);
        }

        /// <summary>
        /// The facets' names, and beside each the Lanlara:VisibleIf condition under which it is
        /// offered (null: always).
        /// </summary>
        private class EnumerationRestriction : IEnumerationRestriction
        {
            private readonly List<string> entities = new List<string>();
            private readonly List<string> visibleIfs = new List<string>();

            public EnumerationRestriction(XmlSchemaSimpleTypeRestriction restriction)
            {
                foreach (XmlSchemaObject facet in restriction.Facets)
                {
                    XmlSchemaEnumerationFacet enumerationFacet = facet as XmlSchemaEnumerationFacet;
                    if (enumerationFacet == null)
                        continue;
                    XmlAttribute visibleIf = enumerationFacet.UnhandledAttributes == null ? null :
                        Array.Find(enumerationFacet.UnhandledAttributes, attr => string.Equals(attr.Name, "Lanlara:VisibleIf", StringComparison.OrdinalIgnoreCase));
                    entities.Add(XmlWithSchemaDocument.GetEnumerationValue(enumerationFacet));
                    visibleIfs.Add(visibleIf != null && visibleIf.Value.Length > 0 ? visibleIf.Value : null);
                }
            }

            public string[] Entities()
            {
                return entities.ToArray();
            }

            public object[] Values()
            {
                return visibleIfs.ToArray();
            }
        }

        /// <summary>
        /// The records of the dictionary a reference points to: Entities() are their texts (the
        /// child named by ComboBoxSelection, else their UI name), Values() the record nodes, in the
        /// same order. An optional reference starts with an empty entry whose value is null.
        /// </summary>
        public class DictionaryReferences : IEnumerationRestriction
        {
            private readonly XmlWithSchemaDocument document;
            private readonly XmlNodeCM dictionaryRecord;
            private readonly string selection;
            private readonly bool addEmpty;
            private readonly List<string> entities = new List<string>();
            private readonly List<object> values = new List<object>();

            public DictionaryReferences(XmlWithSchemaDocument document, XmlNodeCM node, XmlNodeCM dictionaryRecord, string selection, bool addEmpty)
            {
                this.document = document;
                this.dictionaryRecord = dictionaryRecord;
                this.selection = selection;
                this.addEmpty = addEmpty;
                Fill();
            }

            /// <summary>
            /// Reads the records again from the document.
            /// </summary>
            public void Fill()
            {
                entities.Clear();
                values.Clear();
                if (addEmpty)
                {
                    entities.Add("");
                    values.Add(null);
                }
                if (dictionaryRecord == null)
                    return;

                XmlSchemaElement recordSchema = document.GetSchemaElement(dictionaryRecord);
                foreach (XmlNodeCM record in document.GetNodesBySchemaPath(XmlWithSchemaDocument.GetFullNodePath(recordSchema)))
                {
                    if (XmlWithSchemaDocument.GetXmlAttribute(record, "Lanlara:Omit", false))
                        continue;
                    entities.Add(GetNodeName(record, false));
                    values.Add(record);
                }
            }

            /// <summary>
            /// The text of a record; withParent puts the name of its parent record before it.
            /// </summary>
            public string GetNodeName(XmlNodeCM record, bool withParent)
            {
                if (record == null)
                    return "";
                if (!string.IsNullOrEmpty(selection))
                {
                    XmlNodeCM selected = XmlWithSchemaDocument.GetChildByName(record, selection);
                    if (selected != null)
                        return selected.InnerText;
                }
                XmlSchemaElement recordSchema = document.GetSchemaElement(record);
                return withParent
                    ? XmlWithSchemaDocument.GetNodeUINameWithParent(record, recordSchema, " :: ")
                    : XmlWithSchemaDocument.GetNodeUIName(record, recordSchema, false, null);
            }

            public string[] Entities()
            {
                return entities.ToArray();
            }

            public object[] Values()
            {
                return values.ToArray();
            }
        }
    }
}
