/*
 * Helpers for XmlWithSchemaDocument that walk XmlNode and XmlNodeCM trees and their matching
 * XmlSchemaElement trees. They resolve name paths to nodes, build display paths and
 * backslash-separated full paths, and read and write typed attributes. They also find
 * dictionaries, which are direct children of the document element, and saving dictionaries, which
 * are dictionaries or schema elements marked Lanlara:DatabaseTable. Several instance methods work
 * through the shared `document` field and its anchorsToNodes map, or through GetSchemaElement to
 * pair a node with its schema. NumberNodes writes "Number" attributes on element children, and
 * RemoveNumberAttrs strips them from a subtree again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data.Common;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace Lanlara.Xml
{
    using System.Diagnostics.CodeAnalysis;
    using Lanlara;

    public partial class XmlWithSchemaDocument
    {
        #region methods to work with nodes in xml and xsd (static methods are declared first)

        /// <summary>
        /// Resolves pathParts step by step from startNode, then returns the node reached plus any
        /// run of directly following siblings with the same name. A null pathParts gives an empty
        /// list, not the start node.
        /// </summary>
        private static List<XmlNode> GetNodes(XmlNode startNode, string[] pathParts)
        {
            List<XmlNode> retVal = new List<XmlNode>();
            XmlNode node = startNode;
            if (pathParts != null) {
                foreach (string part in pathParts) {
                    // A part equal to the current node's own name leaves the position unchanged,
                    // so a path may start with the start node's name. This check is
                    // case-sensitive, while the child lookup below ignores case. A node named
                    // "Item" with a child "Item" therefore stays put on the part "Item".
                    if (!node.Name.Equals(part)) {
                        if (part == "..") {
                            // ".." climbs one level. Climbing above the root makes node null, and
                            // the result is then an empty list.
                            node = node.ParentNode;
                            if (node == null) {
                                break;
                            }
                        }
                        else if (part.Length > 0) {
                            // Reached only for a non-empty part that is not ".."; empty parts, as
                            // produced by doubled separators, are skipped. The first element child
                            // whose name matches ignoring case is taken, and text and comment
                            // children are never matched.
                            XmlNodeList children = node.ChildNodes;
                            // Cleared before the search so that a part with no matching child
                            // leaves null and stops the walk.
                            node = null;
                            foreach (XmlNode child in children) {
                                if (child.NodeType==XmlNodeType.Element && (string.Compare(child.Name,part,StringComparison.OrdinalIgnoreCase)== 0)) {
                                    node = child;
                                    break;
                                }
                            }
                            // A failed step ends the walk with node null, so the sibling loop adds
                            // nothing and the method returns an empty list.
                            if (node == null) {
                                break;
                            }
                        }
                    }
                }
                // Collects the matched node and its adjacent same-named siblings, compared
                // case-sensitively. For <Items><Item/><Item/><Note/><Item/></Items> and path
                // "Item" from Items, the first two Item nodes are returned; the Note breaks the
                // run, so the last Item is not included.
                while (node != null) {
                    retVal.Add(node);
                    if (node.NextSibling != null && node.NextSibling.Name == node.Name) {
                        node = node.NextSibling;
                    } else {
                        break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Resolves pathParts the same way as GetNodes, but returns only the single node reached,
        /// or null when a step fails. Unlike GetNodes, a null pathParts returns startNode itself.
        /// </summary>
        private static XmlNodeCM GetNode(XmlNodeCM startNode, string[] pathParts, bool ignoreCase)
        {
            XmlNodeCM node = startNode;
            if (pathParts != null) {
                foreach (string namePart in pathParts) {
                    // ignoreCase governs both this self-name check and the child match below. With
                    // ignoreCase false, the path is fully case-sensitive.
                    if (string.Compare(node.Name,namePart,ignoreCase) != 0) {
                        if (namePart == "..") {
                            // ".." above the root yields null, and that null is returned.
                            node = node.ParentNode;
                            if (node == null) {
                                break;
                            }
                        }
                        else if (namePart.Length > 0) {
                            // Only element children can match; the first match in document order
                            // wins even if more share the name.
                            List<XmlNodeCM> children = node.ChildNodes;
                            node = null;
                            foreach (XmlNodeCM child in children) {
                                if (child.NodeType==XmlNodeType.Element && string.Compare(child.Name,namePart,ignoreCase)==0) {
                                    node = child;
                                    break;
                                }
                            }
                            if (node == null) {
                                break;
                            }
                        }
                    }
                }
            }
            return node;
        }

        /// <summary>
        /// The XmlNodeCM form of the path resolver that also gathers same-named siblings.
        /// ignoreCase applies to path steps only; the sibling run at the end always compares names
        /// ordinally. A null pathParts yields an empty list.
        /// </summary>
        private static List<XmlNodeCM> GetNodes(XmlNodeCM startNode, string[] pathParts, bool ignoreCase)
        {
            List<XmlNodeCM> retVal = new List<XmlNodeCM>();
            XmlNodeCM node = startNode;
            if (pathParts != null) {
                foreach (string part in pathParts) {
                    // A part equal to the current node's name, under the ignoreCase rule, consumes
                    // the part without moving.
                    if (string.Compare(node.Name,part,ignoreCase) != 0) {
                        if (part == "..") {
                            node = node.ParentNode;
                            if (node == null) {
                                break;
                            }
                        }
                        else if (part.Length > 0) {
                            List<XmlNodeCM> children = node.ChildNodes;
                            // Reset so that a part matching no element child leaves null and ends
                            // the walk with an empty result.
                            node = null;
                            foreach (XmlNodeCM child in children) {
                                if (child.NodeType==XmlNodeType.Element && (string.Compare(child.Name,part,ignoreCase)==0)) {
                                    node = child;
                                    break;
                                }
                            }
                            if (node == null) {
                                break;
                            }
                        }
                    }
                }
                // Example: from <Root> with parts {"Root","Rows","Row"}, Root matches itself, then
                // Rows and the first Row are entered. Every directly following Row sibling is then
                // appended until a differently named sibling or the end is met.
                while (node != null) {
                    retVal.Add(node);
                    if (node.NextSibling != null && node.NextSibling.Name == node.Name) {
                        node = node.NextSibling;
                    } else {
                        break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Accepts only ASCII-style digit runs with at most one '.'. "12.5", "12." and ".5" give
        /// true, while "1.2.3", "-3" and "1e5" give false. An empty string gives true because the
        /// loop never runs. char.IsDigit also accepts other Unicode decimal digits.
        /// </summary>
        private static bool IsDecimal(string str)
        {
            bool pointExists = false;
            foreach (char ch in str) {
                if (!char.IsDigit(ch)) {
                    if (ch == '.' && !pointExists) {
                        pointExists = true;
                    } else {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Removes every direct element child whose name equals tagName case-sensitively, and
        /// returns true when at least one was removed. Grandchildren are not touched.
        /// </summary>
        public static bool RemoveChildren(XmlNodeCM node, string tagName)
        {
            List<XmlNodeCM> children = null;
            bool retVal = false;
            if (node.HasChildNodes) {
                // Matches are gathered first because ChildNodes is a List, and removing from a
                // List while a foreach runs over it throws InvalidOperationException. The list is
                // only allocated once a match is found.
                foreach(XmlNodeCM child in node.ChildNodes) {
                    if (child.NodeType == XmlNodeType.Element && child.Name.Equals(tagName)) {
                        if (children == null) {
                            children = new List<XmlNodeCM>();
                        }
                        children.Add(child);
                    }
                }
                if (children != null) {
                    foreach(XmlNodeCM child in children) {
                        node.RemoveChild(child);
                        retVal = true;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Strips the "Number" attribute from node and, recursively, from every element descendant.
        /// It undoes the numbering that NumberNodes adds.
        /// </summary>
        private void RemoveNumberAttrs(XmlNodeCM node)
        {
            XmlAttributeCM attr = node.GetAttributeNode("Number");
            if (attr != null) {
                node.RemoveAttribute(attr);
            }
            foreach(XmlNodeCM child in node.ChildNodes) {
                if (child.NodeType == XmlNodeType.Element) {
                    RemoveNumberAttrs(child);
                }
            }
        }

        #region path getters
        /// <summary>
        /// Builds a backslash-separated display path from node up toward the document. Each level
        /// uses the node's UI name, or the schema caption or name when the UI name is empty. The
        /// walk stops at the first node with no schema element, so only the schema-backed part of
        /// the chain is shown.
        /// </summary>
        public string GetNodePath(XmlNodeCM node)
        {
            StringBuilder path = new StringBuilder(200);
            XmlNodeCM tempnode = node;
            do {
                XmlSchemaElement nodeSchema = GetSchemaElement(tempnode);
                if (nodeSchema == null) break;

                string nodeUIName = GetNodeUINameInternal(tempnode, nodeSchema, false, null);
                // Segments are inserted at the front with a leading backslash. For levels C, B, A
                // the buffer grows "\C", then "\B\C", then "\A\B\C", and the leading backslash is
                // removed below to give "A\B\C".
                path.Insert(0, "\\" + ((string.IsNullOrEmpty(nodeUIName) ? GetCaptionOrName(nodeSchema, false) : nodeUIName)));
                tempnode = tempnode.ParentNode;
            } while (tempnode != null && tempnode.NodeType != XmlNodeType.Document);
            // Guarded because the path stays empty when node itself has no schema element.
            if (path.Length > 0) {
                path.Remove(0, 1);
            }
            return path.ToString();
        }

        /// <summary>
        /// Like GetNodePath(node), but the number of segments is the node's depth below the
        /// document minus postpone, so the topmost postpone ancestors are left out.
        /// </summary>
        public string GetNodePath(XmlNodeCM node, int postpone)
        {
            StringBuilder path = new StringBuilder(200);
            XmlNodeCM tempnode = node;
            int len = 0;
            // Counts element levels up to the document. A node directly under the document
            // element, for example, has depth 2.
            while (tempnode != null && tempnode.NodeType != XmlNodeType.Document) {
                len++;
                tempnode = tempnode.ParentNode;
            }
            // Example: depth 3 with postpone 1 gives 2 segments, node and its parent. Because the
            // loop below is a do-while, at least one segment is always written, even when postpone
            // is equal to or larger than the depth.
            len -= postpone;
            tempnode = node;
            do {
                XmlSchemaElement nodeSchema = GetSchemaElement(tempnode);
                // Unlike the one-argument overload, this does not stop on a null schema; each
                // node's schema is looked up and passed on as is.
                string nodeUIName = GetNodeUINameInternal(tempnode, nodeSchema, false, null);
                path.Insert(0, "\\" + ((string.IsNullOrEmpty(nodeUIName) ? GetCaptionOrName(nodeSchema, false) : nodeUIName)));
                // Guards against climbing past a detached root while the counter still asks for
                // more segments.
                tempnode = tempnode != null ? tempnode.ParentNode : null;
                len--;
            } while (len > 0);
            // Always valid here, since the do-while has inserted at least one "\"-prefixed
            // segment.
            path.Remove(0, 1);
            return path.ToString();
        }

        /// <summary>
        /// A static form of the postponed display path, driven by a supplied schema. The schema
        /// chain is walked upward with GetSchemaParent in step with the node chain, so nodeSchema
        /// must describe node, and each parent schema must describe the matching parent node.
        /// </summary>
        public static string GetNodePath(XmlNodeCM node, XmlSchemaElement nodeSchema, int postpone)
        {
            StringBuilder path = new StringBuilder(200);
            XmlNodeCM tempnode = node;
            int len = 0;
            while (tempnode != null && tempnode.NodeType != XmlNodeType.Document) {
                len++;
                tempnode = tempnode.ParentNode;
            }
            len -= postpone;
            tempnode = node;
            XmlSchemaElement tempSchema = nodeSchema;
            do {
                XmlSchemaElement curSchema = tempSchema;
                string nodeUIName = GetNodeUIName(tempnode, curSchema, false, null);
                path.Insert(0, "\\" + ((string.IsNullOrEmpty(nodeUIName) ? GetCaptionOrName(curSchema, false) : nodeUIName)));
                // Advances the schema in lockstep with the node move below; the two climbs must
                // stay paired or names would come from the wrong level.
                tempSchema = GetSchemaParent(tempSchema);

                tempnode = tempnode != null ? tempnode.ParentNode : null;
                len--;
            } while (len > 0);
            path.Remove(0, 1);
            return path.ToString();
        }
        #endregion
        #region default node and dictionary getters

        /// <summary>
        /// Looks up node's schema and delegates to the static overload.
        /// </summary>
        public bool IsDefaultNode(XmlNodeCM node)
        {
            return IsDefaultNode(node, GetSchemaElement(node));
        }

        /// <summary>
        /// Decides whether node still holds only default content. A simple-typed node is default
        /// when it has no schema default and no text, when it matches the schema default, or, for
        /// enumerations, when it equals any enumeration value. A complex node is default when every
        /// child that matches a schema child is itself default.
        /// </summary>
        public static bool IsDefaultNode(XmlNodeCM node, XmlSchemaElement schema)
        {
            XmlSchemaSimpleType simpleType = CheckSchemaSimpleType(schema);
            XmlSchemaComplexType complexType = CheckSchemaComplexType(schema);

            // Treated as a simple type when an inline simple type is found or the element refers
            // to a named type through SchemaTypeName.
            if (simpleType != null || !schema.SchemaTypeName.IsEmpty) { //simple type
                // With no schema default, an empty text counts as default. Non-empty text with no
                // default goes on to the checks below.
                if (schema.DefaultValue == null && node.InnerText.Length == 0) {
                    return true; //no default, no inner text
                } else {
                    // For enumerations, any allowed value counts as default, not just the declared
                    // default value.
                    if (IsEnum(schema) && simpleType != null) {
                        // cdata value: we have to compare all enumeration values
                        XmlSchemaSimpleTypeRestriction restriction = simpleType.Content as XmlSchemaSimpleTypeRestriction;
                        if (restriction != null) {
                            foreach (XmlSchemaObject childschema in restriction.Facets) {
                                // Each facet is cast to XmlSchemaFacet; only enumeration facets
                                // are compared, using GetEnumerationValue.
                                var facet = (XmlSchemaFacet) childschema;
                                XmlSchemaEnumerationFacet enumFacet = facet as XmlSchemaEnumerationFacet;
                                if (enumFacet != null && node.InnerText == GetEnumerationValue(enumFacet)) {
                                    return true;
                                }
                            }
                        }
                        return false;
                    } else {
                        // A plain ordinal comparison with the schema default. If the default is
                        // null, non-empty text gives false.
                        return (node.InnerText.Equals(schema.DefaultValue));
                    }
                }
            } else if (complexType != null && complexType.Particle != null && node.HasChildNodes) {
                // Assumes the complex type's particle is a sequence of elements; another particle
                // type or item type throws InvalidCastException here.
                XmlSchemaSequence child = (XmlSchemaSequence) complexType.Particle;
                foreach (XmlSchemaObject item in child.Items) {
                    XmlSchemaElement childelement = (XmlSchemaElement) item;
                    foreach (XmlNodeCM childnode in node.ChildNodes) {
                        // Children are matched to schema items by exact name, and the check
                        // recurses. A single non-default descendant makes the whole node
                        // non-default.
                        if (childnode.Name.Equals(childelement.Name) && !IsDefaultNode(childnode, childelement)) {
                            return false;
                        }
                    }
                }
            }
            // Reached for default simple content that fell through, for complex nodes without
            // children or particle, and when all matched children were default.
            return true;
        }
        #endregion

        #region iterators for constraints, number changer should not deal with temporary node

        /// <summary>
        /// Depth-first, pre-order search of node and its element descendants for the first node
        /// whose own anchor reference equals anchor. It returns null when none matches. Empty
        /// anchors never match.
        /// </summary>
        public static XmlNodeCM FindAnchorRef(XmlNodeCM node, CAnchor anchor)
        {
            // noParent true reads only this node's own value, so an ancestor's anchor is not
            // inherited during the search.
            CAnchor anc = GetRecordAnchorRef(node, true);
            if (!anc.IsEmpty() && anc == anchor) {
                return node;
            } else {
                if (node.HasChildNodes) {
                    foreach (XmlNodeCM child in node.ChildNodes) {
                        if (child.NodeType == XmlNodeType.Element) {
                            XmlNodeCM rv = FindAnchorRef(child, anchor);
                            if (rv != null) {
                                return rv;
                            }
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Same depth-first search as FindAnchorRef, but it compares each node's own Anchor. The
        /// first match in document order is returned.
        /// </summary>
        public static XmlNodeCM FindAnchor(XmlNodeCM node, CAnchor anchor)
        {
            CAnchor anc = GetRecordAnchor(node, true);
            if (!anc.IsEmpty() && anc == anchor) {
                return node;
            } else {
                if (node.HasChildNodes) {
                    foreach (XmlNodeCM child in node.ChildNodes) {
                        if (child.NodeType == XmlNodeType.Element) {
                            XmlNodeCM rv = FindAnchor(child, anchor);
                            if (rv != null) {
                                return rv;
                            }
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Recursively gives every element child a "Number" attribute equal to its position among
        /// its parent's element children, starting at 0 for each parent. Text children do not use
        /// up a number. Nothing is done unless CanUseLocalReferenceChanges is set.
        /// </summary>
        public void NumberNodes(XmlNodeCM node)
        {
            if (CanUseLocalReferenceChanges && node.HasChildNodes) {
                int num = 0;
                foreach (XmlNodeCM child in node.ChildNodes) {
                    if (child.NodeType == XmlNodeType.Element) {
                        // Appended through AddXmlAttribute without checking for an existing
                        // "Number". RemoveNumberAttrs clears these again.
                        AddXmlAttribute(child, "Number", (num++).ToString());
                        NumberNodes(child);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the node registered for anchor in the document's anchorsToNodes map. It returns
        /// null when there is no document or no entry.
        /// </summary>
        public XmlNodeCM GetDictionaryRecord(CAnchor anchor)
        {
            XmlNodeCM found;
            if (document != null && document.anchorsToNodes.TryGetValue(anchor, out found))
                return found;
            else
                return null;
        }
        #endregion
        #region XmlNode copying with changes application

        /// <summary>
        /// Creates and returns a xmlnode element corresponding to given schema with no inner text and
        /// with attribute noItemNode. Is used when a collection has no items and still should be visible in ui.
        /// </summary>
        /// <param name="schema">schema to create an element from</param>
        public XmlNodeCM CreateFakeRefCollectionItem(XmlSchemaElement schema)
        {
            // Uses this instance's document as the owner of the placeholder element.
            return CreateFakeRefCollectionItem(schema, document);
        }

        /// <summary>
        /// The placeholder is created in doc but not attached anywhere. It is flagged MustDie and
        /// NoItemNode, and its text is the localized "NoItems" message.
        /// </summary>
        public static XmlNodeCM CreateFakeRefCollectionItem(XmlSchemaElement schema, XmlDocumentCM doc)
        {
            XmlNodeCM nullnode = doc.CreateElement(schema.Name);
            nullnode.MustDie = true;
            nullnode.NoItemNode = true;
            nullnode.InnerText = Messages.Get("NoItems");
            return nullnode;
        }

        /// <summary>
        /// Clones a node from another document into this instance's document through
        /// XmlNodeCM.Clone.
        /// </summary>
        protected XmlNodeCM CopyFromAnotherDocument(XmlNodeCM nodeFromAnotherDoc)
        {
            return XmlNodeCM.Clone(nodeFromAnotherDoc, document);
        }

        /// <summary>
        /// Static form of the cross-document clone, with the destination document given explicitly.
        /// </summary>
        public static XmlNodeCM InterdocCopy(XmlDocumentCM destDocument, XmlNodeCM node)
        {
            return XmlNodeCM.Clone(node, destDocument);
        }

        #endregion

        #region attribute operations

        /// <summary>
        /// Returns defaultValue when node is null or lacks the attribute. Otherwise only "true" in
        /// any casing gives true, and every other value, including "1" or "yes", gives false.
        /// </summary>
        public static bool GetXmlAttribute(XmlNodeCM node, string attrName, bool defaultValue)
        {
            XmlAttributeCM attr = null;
            if (node != null) attr = node.GetAttributeNode(attrName);
            if (attr == null)
            {
                return defaultValue;
            }
            return string.Compare(attr.Value, "true", StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Returns defaultValue when node is null or lacks the attribute. A present but non-numeric
        /// value makes Convert.ToInt32 throw FormatException rather than fall back.
        /// </summary>
        public static int GetXmlAttribute(XmlNodeCM node, string attrName, int defaultValue)
        {
            XmlAttributeCM attr = null;
            if (node != null) attr = node.GetAttributeNode(attrName);
            if (attr == null)
            {
                return defaultValue;
            }
            return Convert.ToInt32(attr.Value);
        }

        /// <summary>
        /// Returns the raw attribute value, or defaultValue when node is null or has no such
        /// attribute.
        /// </summary>
        public static string GetXmlAttribute(XmlNodeCM node, string attrName, string defaultValue)
        {
            XmlAttributeCM attr = null;
            if (node != null) attr = node.GetAttributeNode(attrName);
            if (attr == null)
            {
                return defaultValue;
            }
            return attr.Value;
        }

        /// <summary>
        /// System.Xml form; the lookup goes through Util.GetAttributeNode instead of a method on
        /// the node.
        /// </summary>
        public static string GetXmlAttribute(XmlNode node, string attrName, string defaultValue) {
            XmlAttribute attr = null;
            if (node != null) attr = Util.GetAttributeNode(node, attrName);
            if (attr == null) {
                return defaultValue;
            }
            return attr.Value;
        }

        /// <summary>
        /// System.Xml form of the boolean reader; "true" in any casing gives true, and any other
        /// present value gives false.
        /// </summary>
        public static bool GetXmlAttribute(XmlNode node, string attrName, bool defaultValue) {
            XmlAttribute attr = null;
            if (node != null) attr = Util.GetAttributeNode(node, attrName);
            if (attr == null) {
                return defaultValue;
            }
            return string.Compare(attr.Value, "true", StringComparison.OrdinalIgnoreCase)==0;
        }

        /// <summary>
        /// Appends a new attribute, so it ends up last on the node. Nothing happens when value is
        /// null or node has no owner document.
        /// </summary>
        public static void AddXmlAttribute(XmlNodeCM node, string attrName, string value)
        {
            if (value != null && node.OwnerDocument != null) {
                XmlAttributeCM attr = node.OwnerDocument.CreateAttribute(attrName);
                attr.Value = value;
                node.AppendAttribute(attr);
            }
        }

        /// <summary>
        /// Unlike the XmlNodeCM overload, this one inserts the attribute first in the attribute
        /// list through Prepend. Null values and nodes without an owner document are skipped.
        /// </summary>
        public static void AddXmlAttribute(XmlNode node, string attrName, string value) {
            if (value != null && node.OwnerDocument != null) {
                XmlAttribute attr = node.OwnerDocument.CreateAttribute(attrName);
                attr.Value = value;
                node.Attributes.Prepend(attr);
            }
        }

        public static void AddXmlAttribute(XmlNodeCM node, string attrName, int value)
        {
            AddXmlAttribute(node, attrName, value.ToString());
        }

        /// <summary>
        /// Updates the value in place when the attribute exists, keeping its position. Otherwise it
        /// creates it through AddXmlAttribute, which adds nothing for a null value.
        /// </summary>
        public static void SetXmlAttribute(XmlNodeCM node, string attrName, string value)
        {
            XmlAttributeCM attr = null;
            attr = node.GetAttributeNode(attrName);
            if (attr != null)
            {
                attr.Value = value;
            }
            else
            {
                AddXmlAttribute(node, attrName, value);
            }
        }

        /// <summary>
        /// System.Xml counterpart; a new attribute created here goes to the front of the attribute
        /// list.
        /// </summary>
        public static void SetXmlAttribute(XmlNode node, string attrName, string value) {
            XmlAttribute attr = Util.GetAttributeNode(node, attrName);
            if (attr != null) {
                attr.Value = value;
            } else {
                AddXmlAttribute(node, attrName, value);
            }
        }

        public static void SetXmlAttribute(XmlNodeCM node, string attrName, int value)
        {
            SetXmlAttribute(node, attrName, value.ToString());
        }

        /// <summary>
        /// Booleans are written as lowercase "true" or "false", the form the boolean readers above
        /// accept.
        /// </summary>
        public static void SetXmlAttribute(XmlNodeCM node, string attrName, bool value)
        {
            SetXmlAttribute(node, attrName, value ? "true" : "false");
        }
        #endregion

        /// <summary>
        /// Retrieves the children from schema. 
        /// </summary>
        /// <param name="element">The element to retrieve children from.</param>
        public static XmlSchemaObjectCollection GetSchemaChildren(XmlSchemaElement element)
        {
            // Delegates to XmlSchemaElementUtils.
            return Lanlara.XMl.XmlSchemaElementUtils.GetSchemaChildren(element);
        }

        /// <summary>
        /// Retrieves the children from schema. 
        /// </summary>
        /// <param name="element">The element to retrieve children from.</param>
        /// <param name="recursively">if true, complextypes will be exploded into their subproperties (useful for search box)</param>
        /// <param name="processAnchorRef">if true, anchorref elements will be processed - for the system to function correctly it must not be false
        /// it should be true - otherwise only copies of anchorref are selected, not the original nodes. can be false in search box only</param>
        public static List<XmlSchemaElement> GetSchemaChildren(XmlSchemaElement element, bool recursively, bool processAnchorRef)
        {
            // Same as the four-argument overload with includeCreatable false.
            return GetSchemaChildren(element, recursively, processAnchorRef, false);
        }


        /// <summary>
        /// Retrieves the children from schema. 
        /// </summary>
        /// <param name="element">The element to retrieve children from.</param>
        /// <param name="recursively">if true, complextypes will be exploded into their subproperties (useful for search box)</param>
        /// <param name="processAnchorRef">if true, anchorref elements will be processed - for the system to function correctly it must not be false
        /// it should be true - otherwise only copies of anchorref are selected, not the original nodes. can be false in search box only</param>
        /// <param name="includeCreatable">if true, nodes which have Lanlara:Creatable schema attribute will be included and added to result. used in search box</param>
        /// <returns>list of xmlschemaelements which are child nodes of this element.</returns>
        public static List<XmlSchemaElement> GetSchemaChildren(XmlSchemaElement element, bool recursively, bool processAnchorRef, bool includeCreatable)
        {
            // Collects the element items of element's sequence. Non-complex children, and all
            // children when recursively is false, are added directly. When recursing, a complex
            // child is added itself only if it has a non-empty Lanlara:AnchorRef, and its own
            // children are expanded in its place.
            List<XmlSchemaElement> retVal = new List<XmlSchemaElement>();
            XmlSchemaComplexType complexType = CheckSchemaComplexType(element);
            if (complexType != null && complexType.Particle != null) {
                // The particle must be a sequence whose items are all elements, or the casts throw
                // InvalidCastException.
                XmlSchemaObjectCollection items = ((XmlSchemaSequence) complexType.Particle).Items;
                foreach (XmlSchemaObject childitem in items) {
                    XmlSchemaElement childElement = (XmlSchemaElement)childitem;
                    XmlSchemaComplexType childComplexType = CheckSchemaComplexType(childElement);
                    if (childComplexType != null && recursively) {
                        string anchorRef = GetSchemaAttribute(childElement, "Lanlara:AnchorRef", null);
                        if (!string.IsNullOrEmpty(anchorRef)) {
                            retVal.Add(childElement);
                        }
                        if (includeCreatable && GetSchemaAttribute(childElement, "Lanlara:Creatable", false)) {
                            retVal.Add(element);
                        }
                        // An AnchorRef child is expanded only when processAnchorRef is true.
                        // Children for which CheckRecurseElementType holds are never expanded.
                        if ((processAnchorRef || string.IsNullOrEmpty(anchorRef)) && !CheckRecurseElementType(childElement)) {
                            retVal.AddRange(GetSchemaChildren(childElement, true, processAnchorRef, includeCreatable));
                        }
                    } else {
                        // Example: a non-complex child "Name" is always added; a complex "Address"
                        // with no AnchorRef, under recursion, is not added itself, but its leaves
                        // such as "Street" are.
                        retVal.Add(childElement);
                    }
                }
            }
            return retVal;
        }

        public ConcurrentDictionary<string, XmlSchemaElement> GetSchemaChildrenDictionaryInternal(XmlSchemaElement element)
        {
            // Delegates to the document's internal cached lookup, which returns a
            // ConcurrentDictionary keyed by name, with its second argument false.
            return document.GetSchemaChildrenDictionaryInternal(element, false);
        }

        public static Dictionary<string, XmlSchemaElement> GetSchemaChildrenDictionary(XmlSchemaElement element)
        {
            // Delegates to XmlSchemaElementUtils.
            return Lanlara.XMl.XmlSchemaElementUtils.GetSchemaChildrenDictionary(element);
        }


        /// <summary>
        /// Checks if node has any simple content - others are System.Xml.XmlNodeType.Text and System.Xml.XmlNodeType.SignificantWhitespaces.
        /// </summary>
        public static bool IsText(XmlNodeCM node)
        {
            // Only Text and SignificantWhitespace count as simple content here. CDATA, plain
            // Whitespace and element nodes give false.
            XmlNodeType type = node.NodeType;
            return type == System.Xml.XmlNodeType.Text || type == System.Xml.XmlNodeType.SignificantWhitespace;
        }

        private static bool IsReservedTagName(string tagName)
        {
            if (tagName != null) {
                // The cached hash of each reserved name is compared first, so a full string
                // comparison only runs when the hash matches one of the insert, change or remove
                // tag names.
                int tagNameHash = tagName.GetHashCode();
                return ((tagNameHash == hashInsert && tagName.Equals(strInsert))
                         || (tagNameHash == hashChange && tagName.Equals(strChange))
                         || (tagNameHash == hashRemove && tagName.Equals(strRemove)));
            }
            return false;
        }

        /// <summary>
        /// A node is a dictionary exactly when its grandparent is the Document, that is, when it is
        /// a direct child of the document element. In &lt;Root&gt;&lt;Customers/&gt;&lt;/Root&gt;,
        /// Customers is a dictionary and Root is not.
        /// </summary>
        public static bool IsDictionary(XmlNodeCM node)
        {
            if (node.ParentNode != null && node.ParentNode.ParentNode != null && node.ParentNode.ParentNode.NodeType == XmlNodeType.Document) {
                    return true;
            }
            return false;
        }

        public static bool IsDictionary(XmlSchemaElement nodeSchema)
        {
            // Schema-side dictionary test, delegated to XmlSchemaElementUtils.
            return Lanlara.XMl.XmlSchemaElementUtils.IsDictionary(nodeSchema);
        }

        /// <summary>
        /// Gets the absolute path of a given node, starting at document element and ending at given node.
        /// </summary>
        public static string GetFullNodePath (XmlNodeCM node)
        {
            // Requires the node to be attached under a document, since stopAtDocument is true; a
            // detached node yields null.
            return GetFullNodePath(node, true);
        }

        /// <summary>
        /// Gets the absolute path of a given node, ending at given node and starting at document element or undefined if stopAtDocument is false.
        /// </summary>
        /// <param name="node">Node to compose a path to.</param>
        /// <param name="stopAtDocument">Indicates that document should be considered an absolute root node for the absolute path.</param>
        public static string GetFullNodePath (XmlNodeCM node, bool stopAtDocument)
        {
            // Builds "name\" segments from node upward until the Document is reached.
            string retVal = "";
            do {
                // Prepending walks bottom-up. For Root > Customers > Customer the buffer becomes
                // "Customer\", "Customers\Customer\" and "Root\Customers\Customer\" before the
                // trailing backslash is trimmed.
                retVal = node.Name + "\\" + retVal;
                node = node.ParentNode;
                // Running out of parents before a Document means the node is detached. With
                // stopAtDocument this returns null; otherwise the path up to the detached root is
                // kept.
                if (node == null) {
                    if (stopAtDocument) {
                        return null;
                    } else {
                        break;
                    }
                }
            } while (node.NodeType != XmlNodeType.Document);
            if (retVal.Length > 1 && retVal[retVal.Length-1]=='\\') {
                retVal = retVal.Remove(retVal.Length - 1);
            }
            return retVal;
        }

        /// <summary>
        /// Returns an anchor of a first anchored parent of given node, or an empty anchor if <paramref name="node"/> has no anchored parents.
        /// </summary>
        /// <remarks>The result anchor does not necessarily points to current dictionary record.</remarks>
        public static CAnchor GetRecordAnchor(XmlNodeCM node)
        {
            // Checks node itself first, then its ancestors, and returns the first non-empty Anchor
            // on an element. The walk ends at the Document and returns an empty anchor if none is
            // set.
            while (node != null && node.NodeType != XmlNodeType.Document) {
                if (node.NodeType == XmlNodeType.Element) {
                    if (!node.Anchor.IsEmpty()) {
                        return node.Anchor;
                    }
                }
                node = node.ParentNode;
            }
            return CAnchor.Empty();
        }

        public static CAnchor GetRecordAnchor(XmlNodeCM node, bool noParent)
        {
            // With noParent, only the node's own Anchor is returned, with an empty anchor for
            // null; otherwise the nearest anchored ancestor is searched.
            return noParent ? (node != null ? node.Anchor : CAnchor.Empty()) : GetRecordAnchor(node);
        }

        /// <summary>
        /// Ignored for null and non-element nodes.
        /// </summary>
        public static void SetRecordAnchor(XmlNodeCM node, CAnchor anc) {
            if (node != null && node.NodeType == XmlNodeType.Element) {
                node.Anchor = anc;
            }
        }

        /// <summary>
        /// Also sets IsAnchorRef, so the node is marked as a reference even when anc is empty. Null
        /// and non-element nodes are ignored.
        /// </summary>
        public static void SetRecordAnchorRef(XmlNodeCM node, CAnchor anc) {
            if (node != null && node.NodeType == XmlNodeType.Element) {
                node.AnchorRef = anc;
                node.IsAnchorRef = true;
            }
        }

        public static bool IsPartialNode(XmlNodeCM node) {
            // Exact, case-sensitive "true" only, unlike GetXmlAttribute, which ignores case;
            // "True" gives false here.
            XmlAttributeCM attr = node!=null ? node.GetAttributeNode("PartialNode") : null;
            return attr != null && attr.Value=="true";
        }

        /// <summary>
        /// Collects unique names enclosed in braces or brackets in the Lanlara:Name (or Lanlara:Caption) attribute.
        /// </summary>
        public static UniqueList<string> GetElementsForUIName(XmlSchemaElement schemaElement)
        {
            // Lanlara:Name takes priority and Lanlara:Caption is the fallback. If both are absent,
            // uiName is null and reading its Length throws NullReferenceException.
            string uiName = (GetUserAttribute(schemaElement, "Lanlara:Name") ?? GetUserAttribute(schemaElement, "Lanlara:Caption"));
            UniqueList<string> result = new UniqueList<string>();
            for (int i = 0; i < uiName.Length; i++) {
                // Example: "{First} {Last} [Code]" yields First, Last and Code. A '[' segment must
                // close with ']' and a '{' segment with '}'. Braces inside a segment are part of
                // the name, and duplicates are dropped by UniqueList.
                if (uiName[i] == '{' || uiName[i] == '[') {
                    bool noSpec = uiName[i] == '[';
                    int j = i + 1;
                    while(j < uiName.Length && (noSpec ? (uiName[j] != ']') : (uiName[j] != '}'))) {
                        j++;
                    }
                    // An unclosed bracket is reported through ErrorInSchema. If that call returns,
                    // the rest of the string after the opening bracket is taken as the name.
                    if (j==uiName.Length) {
                        ErrorInSchema(schemaElement, Messages.Get("InvalidFormatOfName"));
                    }
                    string child = uiName.Substring(i+1, j-i-1);
                    result.Add(child);
                    // Jumps to the closing bracket so scanning continues after it.
                    i = j;
                }
            }
            return result;
        }

        /// <summary>
        /// Collects names of child elements which have Lanlara:Unique with a value of 'true'
        /// </summary>
        public static List<string> GetElementsForUnique(XmlSchemaElement schemaElement)
        {
            // Checks the direct schema children only; each must be an XmlSchemaElement or the cast
            // throws.
            List<string> result = new List<string>();
            XmlSchemaObjectCollection children = GetSchemaChildren(schemaElement);
            if (children != null) {
                foreach(XmlSchemaObject child in children) {
                    XmlSchemaElement elem = (XmlSchemaElement)child;
                    if (GetSchemaAttribute(elem, "Lanlara:Unique", false)) {
                        // Elements declared by ref have no Name, so the referenced name is used.
                        result.Add(elem.Name ?? elem.RefName.Name);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Instance version for Lanlara:UniqueSibling; it reads attributes through the
        /// instance-level GetSchemaAttributeInternal, and duplicate names collapse in the HashSet.
        /// </summary>
        public HashSet<string> GetElementsForUniqueSibling(XmlSchemaElement schemaElement)
        {
            HashSet<string> result = new HashSet<string>();
            XmlSchemaObjectCollection children = GetSchemaChildren(schemaElement);
            if (children != null) {
                foreach(XmlSchemaObject child in children) {
                    XmlSchemaElement elem = (XmlSchemaElement)child;
                    if (GetSchemaAttributeInternal(elem, "Lanlara:UniqueSibling", false)) {
                        result.Add(elem.Name ?? elem.RefName.Name);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Searches upward from node for the first schema element carrying
        /// Lanlara:SetTypeAttribute and uses its value. It returns false when no ancestor sets the
        /// attribute.
        /// </summary>
        public bool SetTypeAttributeForNode(XmlNodeCM node)
        {
            bool useType = false;
            XmlNodeCM tmpNode = node;
            // Starts with node itself, so its own schema setting wins over any ancestor's.
            do {
                XmlSchemaElement parentSchema = GetSchemaElement(tmpNode);
                string attr = GetUserAttribute(parentSchema, "Lanlara:SetTypeAttribute");
                if (attr != null) {
                    // The first ancestor that declares the attribute decides, even when its value
                    // converts to false; higher ancestors are not checked.
                    useType = ConvertAttrValueToBool(parentSchema, "Lanlara:SetTypeAttribute", attr, false);
                    break;
                }
                tmpNode = tmpNode.ParentNode;
            } while (tmpNode != null && tmpNode.NodeType != XmlNodeType.Document);
            return useType;
        }

        /// <summary>
        /// Gets the absolute path of a given object, ending at given object.
        /// http://msdn.microsoft.com/en-us/library/system.xml.schema.xmlschemaobject.parent.aspx
        /// </summary>
        /// <param name="schema">Schemaobject to compose a path to.</param>
        public static string GetFullNodePath(XmlSchemaObject schema)
        {
            // Only XmlSchemaElement objects add a segment; sequences, complex types and the schema
            // itself are passed through silently. For Root > complexType > sequence > Order the
            // result is "Root\Order".
            string retVal = "";
            if (schema != null) {
                do {
                    XmlSchemaElement element = schema as XmlSchemaElement;
                    if (element != null) {
                        retVal = element.Name + "\\" + retVal;
                    }
                    schema = schema.Parent;
                } while (schema != null);
                if (retVal.Length > 1 && retVal[retVal.Length-1]=='\\') {
                    retVal = retVal.Remove(retVal.Length - 1);
                }
            }
            return retVal;
        }

        public static XmlNodeCM GetDictionary(XmlDocumentCM doc, string name)
        {
            // Returns the first child of the document element whose name matches ignoring case, or
            // null when there is none or the document is empty.
            XmlNodeCM retVal = null;
            if (doc != null && doc.HasChildNodes && doc.DocumentElement != null) {
                foreach (XmlNodeCM child in doc.DocumentElement.ChildNodes) {
                    if (string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase)) {
                        retVal = child;
                        break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// System.Xml counterpart of the dictionary lookup, with the same case-insensitive match.
        /// </summary>
        public static XmlNode GetDictionary(XmlDocument doc, string name) {
            XmlNode retVal = null;
            if (doc != null && doc.HasChildNodes && doc.DocumentElement != null) {
                foreach (XmlNode child in doc.DocumentElement.ChildNodes) {
                    if (string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase)) {
                        retVal = child;
                        break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// A direct schema child with that exact name is preferred. Failing that, the first element
        /// marked Lanlara:DatabaseTable with that name is used.
        /// </summary>
        public static XmlSchemaElement GetDictionaryOrSavingDictionary(XmlSchemaElement schemaRoot, string name)
        {
            // Direct children are compared case-sensitively, unlike the node-side GetDictionary.
            XmlSchemaElement retval = null;
            if (schemaRoot != null) {
                ICollection docrecords = GetSchemaChildren(schemaRoot);
                if (docrecords != null) {
                    foreach (XmlSchemaElement elem in docrecords) {
                        if (elem.Name == name) {
                            retval = elem;
                            break;
                        }
                    }
                }
            }
            if (retval == null) {
                // The fallback searches for schema elements carrying Lanlara:DatabaseTable, again
                // matching the name case-sensitively; it returns null when neither lookup
                // succeeds.
                List<XmlSchemaElement> results = GetSchemaWithSchemaAttribute(schemaRoot, "Lanlara:DatabaseTable", false);
                foreach(XmlSchemaElement elem in results) {
                    if(elem.Name == name) {
                        retval = elem;
                        break;
                    }
                }
            }
            return retval;
        }

        public static XmlNodeCM GetDictionaryForNode(XmlNodeCM node)
        {
            return GetDictionaryForNode(node, null, false);
        }

        /// <summary>
        /// Returns the nearest dictionary strictly above node, since the walk starts at the parent,
        /// or null. With stopAtSubdictionary and a schema, it also stops at a subdictionary
        /// ancestor.
        /// </summary>
        public static XmlNodeCM GetDictionaryForNode(XmlNodeCM node, XmlSchemaElement nodeSchema, bool stopAtSubdictionary = false)
        {
            XmlNodeCM curNode = (node != null)? node.ParentNode : null;
            if (nodeSchema == null) {
                // A subdictionary test needs schemas, so without nodeSchema the plain dictionary
                // walk is used.
                stopAtSubdictionary = false;
            }
            if (stopAtSubdictionary) {
                // The schema starts at nodeSchema's parent to stay in step with curNode, which
                // already starts at node's parent; both climb together in the loop.
                XmlSchemaElement tmpSchema = GetSchemaParent(nodeSchema);
                while (curNode != null && !IsSubDictionaryNode(curNode, tmpSchema) && !IsDictionary(curNode)) {
                    curNode = curNode.ParentNode;
                    tmpSchema = GetSchemaParent(tmpSchema);
                }
            } else {
                while (curNode != null && !IsDictionary(curNode)) {
                    curNode = curNode.ParentNode;
                }
            }
            return curNode;
        }

        public static XmlSchemaElement GetDictionaryForNode(XmlSchemaElement nodeSchema)
        {
            XmlSchemaElement curSchema = nodeSchema;
            // Includes nodeSchema itself, and returns null if no schema ancestor is a dictionary.
            while (curSchema != null && !IsDictionary(curSchema)) {
                curSchema = GetSchemaParent(curSchema);
            }
            return curSchema;
        }

        public static XmlSchemaElement GetSubDictionaryForNode(XmlSchemaElement nodeSchema, bool isNormalSubdictionary)
        {
            XmlSchemaElement tmpSchema = nodeSchema;
            // Includes nodeSchema itself; isNormalSubdictionary is passed on to IsSubDictionary to
            // pick which kind is accepted.
            while (tmpSchema != null && !IsSubDictionary(tmpSchema, isNormalSubdictionary)) {
                tmpSchema = GetSchemaParent(tmpSchema);
            }
            return tmpSchema;
        }

        public static XmlNodeCM GetSavingDictionaryForNode(XmlNodeCM node, XmlSchemaElement nodeSchema)
        {
            XmlNodeCM curNode = node;
            XmlSchemaElement tmpSchema = nodeSchema;
            // Unlike GetDictionaryForNode, node itself is tested first. The walk stops at a
            // dictionary node or at a level whose paired schema is marked Lanlara:DatabaseTable,
            // and nodeSchema must match node for the lockstep climb.
            while (curNode != null && !IsDictionary(curNode) && !GetSchemaAttribute(tmpSchema, "Lanlara:DatabaseTable", false)) {
                curNode = curNode.ParentNode;
                tmpSchema = GetSchemaParent(tmpSchema);
            }
            return curNode;
        }

        public static XmlSchemaElement GetSavingDictionaryForNode(XmlSchemaElement nodeSchema)
        {
            XmlSchemaElement tmp = nodeSchema;
            // Schema-only version; it stops at the first dictionary or DatabaseTable element,
            // itself included, or returns null.
            while (tmp != null && !IsDictionary(tmp) && !GetSchemaAttribute(tmp, "Lanlara:DatabaseTable", false)) {
                tmp = GetSchemaParent(tmp);
            }
            return tmp;
        }

        public static XmlSchemaElement GetSavingDictionaryForNode(XmlSchemaElement schemaRoot, string anchorPath)
        {
            XmlSchemaElement schemaForDict = null;
            // The first path part is skipped, since it is taken to name schemaRoot itself.
            string[] pathParts = anchorPath.Split('\\');
            if (pathParts.Length > 0) {
                schemaForDict = schemaRoot;
                for (int i = 1; i < pathParts.Length; i++) {
                    // Each part is looked up as an immediate child of the last dictionary or table
                    // found, not of the previous part. The current schema only advances when the
                    // child is a dictionary or a DatabaseTable.
                    XmlSchemaElement schemaChild = GetImmediateSchemaChildByName(schemaForDict, pathParts[i]);
                    // Example: "Root\Orders\Order", with Orders a dictionary and Order unmarked,
                    // gives Orders. A path with no dictionary or table parts returns schemaRoot.
                    if (IsDictionary(schemaChild) || GetSchemaAttribute(schemaChild, "Lanlara:DatabaseTable", false)) {
                        schemaForDict = schemaChild;
                    }
                }
            }
            return schemaForDict;
        }

        public static void AddXmlAttributeForChildren(XmlNodeCM node, string attr, string value)
        {
            // Adds the attribute to every element child and recurses into it. Since
            // AddXmlAttribute appends, an attribute already present is not updated in place.
            if (node != null && node.HasChildNodes) {
                foreach (XmlNodeCM child in node.ChildNodes) {
                    if (child.NodeType == XmlNodeType.Element) {
                        AddXmlAttribute(child, attr, value);
                        // Only descends when the child's first child is an element. A child whose
                        // content starts with text is not descended into, even if elements follow.
                        if (child.HasChildNodes && child.FirstChild.NodeType == XmlNodeType.Element) {
                            AddXmlAttributeForChildren(child, attr, value);
                        }
                    }
                }
            }
        }
        #endregion
    }
}
