/*
 * Strips helper attributes from an XmlNodeCM subtree, deletes children marked MustDie and empties
 * elements that carry an anchor reference. CleanNode cleans the given node itself, then
 * CleanNodeHelper walks its children and recurses. While a schema element is known, each child is
 * matched by name against that element's schema children, and the schema's Lanlara:AnchorRef
 * setting also decides whether the child's content is dropped. Once a child has no schema match,
 * its branch is cleaned without a schema.
 */
using System;
using System.Xml;
using System.Xml.Xsl;
using Lanlara.XMl;
using Lanlara.ConfigMaster.Attributes;
using System.Xml.Schema;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Lanlara.Xml
{/// <summary>
 /// Summary description for XmlNodeCMUtils.
 /// </summary>
    public static class XmlNodeCMUtils
    {
        /// <summary>
        /// Removes each named attribute from the node and, if processChildren is set, from every
        /// element below it. The guard skips the loop when the node's only attribute is not in the
        /// set, since nothing could match: for example, a lone Id attribute with the set {Number}
        /// leaves the node unchanged.
        /// </summary>
        public static void RemoveAttributes(this XmlNodeCM node, bool processChildren, HashSet<string> attrNames)
        {
            if (node.HasAttributes)
            {
                if ((node.Attributes.Count > 1) || (attrNames.Contains(node.Attributes.FirstAttribute.Name)))
                {
                    foreach (string attr in attrNames)
                    {
                        node.RemoveAttribute(attr);
                    }
                }
            }
            if (processChildren && node.HasChildNodes)
            {
                foreach (XmlNodeCM child in node.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        child.RemoveAttributes(true, attrNames);
                    }
                }
            }
        }
        /// <summary>
        /// Works like the HashSet overload but without the single-attribute shortcut: every name is
        /// tried whenever the node has any attribute.
        /// </summary>
        public static void RemoveAttributes(this XmlNodeCM node, bool processChildren, params string[] attrNames)
        {
            if (node.HasAttributes)
            {
                foreach (string attr in attrNames)
                {
                    node.RemoveAttribute(attr);
                }
            }
            if (processChildren && node.HasChildNodes)
            {
                foreach (XmlNodeCM child in node.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        child.RemoveAttributes(true, attrNames);
                    }
                }
            }
        }
        /// <summary>
        /// nodeOnlyCleanAttrs is removed only from the node passed to CleanNode. Descendants are cleaned
        /// with subtreeCleanAttrs alone.
        /// </summary>
        private static readonly HashSet<string> nodeOnlyCleanAttrs = new HashSet<string> { "FavoriteNode", "PartialNode" };
        /// <summary>
        /// These are removed from the starting node and from each descendant that CleanNodeHelper
        /// reaches.
        /// </summary>
        private static readonly HashSet<string> subtreeCleanAttrs = new HashSet<string> { "StopProcessAnchorReferences", "TempAnchor", "EnumAsIndex", "EnumAsName", "RemoveAfterProcessing", "NoItemNode", SchemeAttributes.GetShortName("Lanlara:ReadOnly"), "Number", "Lanlara:Omit" }; 


        public static void CleanNode(this XmlNodeCM node, XmlSchemaElement nodeSchema, XmlDocumentCM doc = null)
        {
            node.RemoveAttributes(false, nodeOnlyCleanAttrs);
            node.RemoveAttributes(false, subtreeCleanAttrs);

            // Recursion starts only when the first child is an element, so a node whose first
            // child is text keeps its descendants untouched.
            if (node.HasChildNodes && node.FirstChild.NodeType == XmlNodeType.Element)
            {
                CleanNodeHelper(node, nodeSchema, subtreeCleanAttrs, doc);
            }
        }
        /// <summary>
        /// Cleans the children of node in place. If nodeSchema is null, the schemaless loop below
        /// handles this level and every deeper level.
        /// </summary>
        private static void CleanNodeHelper(XmlNodeCM node, XmlSchemaElement nodeSchema, HashSet<string> attrForClean, XmlDocumentCM doc)
        {
            if (nodeSchema != null)
            {

                // With a document, the children map comes from it; without one, a new dictionary
                // is built from the schema element on each call.
                ConcurrentDictionary<string, XmlSchemaElement> children = ((doc != null) ? doc.GetSchemaChildrenDictionaryInternal(nodeSchema, false) : new ConcurrentDictionary<string, XmlSchemaElement>(nodeSchema.GetSchemaChildrenDictionary()));

                XmlNodeCM child = node.FirstChild;

                while (child != null)
                {
                    if (child.MustDie)
                    {
                        // The next sibling is read before removal because a removed node is
                        // detached and no longer links to its former siblings.
                        XmlNodeCM tempNode = child.NextSibling;
                        node.RemoveChild(child);

                        child = tempNode;

                        continue;
                    }
                    else
                    {
                        child.RemoveAttributes(false, attrForClean);

                        XmlSchemaElement schemaChild;

                        if (children.TryGetValue(child.Name, out schemaChild))
                        {
                            if (child.HasChildNodes)
                            {
                                string anchorRef = ((doc != null) ? doc.GetSchemaAttributeInternal(schemaChild, "Lanlara:AnchorRef") : schemaChild.GetSchemaAttribute("Lanlara:AnchorRef"));

                                // Content is dropped when either the schema declares
                                // Lanlara:AnchorRef for this element or the instance node has its
                                // own anchor reference.
                                if (!String.IsNullOrEmpty(anchorRef) || (!child.AnchorRef.IsEmpty()))
                                {
                                    while (child.HasChildNodes)
                                    {
                                        child.RemoveChild(child.FirstChild);
                                    }
                                }
                            }

                            if (!child.AnchorRef.IsEmpty())
                            {
                                string schemaAnchorRef = ((doc != null) ? doc.GetSchemaAttributeInternal(schemaChild, "Lanlara:AnchorRef") : schemaChild.GetSchemaAttribute("Lanlara:AnchorRef"));

                                // If the instance has an anchor reference that the schema does not
                                // declare, that attribute is removed, after its content has
                                // already been cleared above.
                                if (String.IsNullOrEmpty(schemaAnchorRef))
                                {
                                    child.RemoveAttribute(SchemeAttributes.GetShortName("Lanlara:AnchorRef"));
                                }
                            }

                            // After clearing, no children remain, so only elements without an
                            // anchor reference are descended into.
                            if (child.HasChildNodes && child.FirstChild.NodeType == XmlNodeType.Element)
                            {
                                CleanNodeHelper(child, schemaChild, attrForClean, doc);
                            }
                        }
                        else
                        {
                            // A child with no match in the schema is treated as in the schemaless
                            // loop: content under an anchor reference is dropped, and deeper
                            // levels get a null schema.
                            if (!child.AnchorRef.IsEmpty())
                            {
                                while (child.HasChildNodes)
                                {
                                    child.RemoveChild(child.FirstChild);
                                }
                            }

                            if (child.HasChildNodes && child.FirstChild.NodeType == XmlNodeType.Element)
                            {
                                CleanNodeHelper(child, null, attrForClean, doc);
                            }

                        }
                        child = child.NextSibling;
                    }
                }

                // Returning here stops the schemaless loop below from making a second pass over
                // the same children.
                return;
            }

            // On the schemaless path, attributes are stripped before the MustDie check, and an
            // anchor reference empties the element but its attribute is kept.
            XmlNodeCM childNode = node.FirstChild;

            while (childNode != null)
            {
                childNode.RemoveAttributes(false, attrForClean);
    
                if (childNode.MustDie)
                {
                    XmlNodeCM tempNode = childNode.NextSibling;
                    node.RemoveChild(childNode);

                    childNode = tempNode;

                    continue;
                }
                else
                {
                    if (!childNode.AnchorRef.IsEmpty())
                    {
                        while (childNode.HasChildNodes)
                        {
                            childNode.RemoveChild(childNode.FirstChild);
                        }
                    }

                    if (childNode.HasChildNodes && childNode.FirstChild.NodeType == XmlNodeType.Element)
                    {
                        CleanNodeHelper(childNode, null, attrForClean, doc);
                    }

                    childNode = childNode.NextSibling;
                }
            }
        }
    }
}
