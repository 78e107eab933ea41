/*
 * Rewrites enumeration-typed node text from stored forms into display values and normalizes an
 * XmlNodeCM tree against its schema. ProcessEnumerations starts at the document element, and
 * ProcessEnumerationsInternal walks complex-type sequences down to simple-typed elements, which
 * the helper methods convert: a SaveAsIndex ordinal or an IsEnum facet Value becomes the text from
 * GetEnumerationValue*, and ';'-separated lists are mapped item by item. Each node's
 * EnumAsNameOrIndex flag is shared state that keeps the single-value conversion from running twice
 * on the same node. NormalizeNodeHelper removes child elements the schema does not know, adds
 * required ones through CheckMinOccurs, recurses, and records Link nodes in linksToNode.
 * ReorderChildNodesAndProcessEnumerations detaches children and appends them back in schema order
 * while insert/remove events are switched off, and restores the event flags in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using Lanlara.DB;

namespace Lanlara.Xml
{
    public partial class XmlWithSchemaDocument
    {
        /// <summary>
        /// Converts the stored value in node's text into the display value of a matching
        /// enumeration facet, using the schema element's simple type. It returns true whenever e
        /// has a simple type, even when no restriction is found, so a caller can tell it not to
        /// look for complex content. For example, with enumeration facets [A, B, C] and SaveAsIndex
        /// set, text "2" becomes GetEnumerationValue(C), text "7" is out of range and falls back to
        /// A, and empty text also gives A.
        /// </summary>
        private static bool ProcessEnumerationsHelper(XmlSchemaElement e, XmlNodeCM node)
        {
            XmlSchemaSimpleType simpleType = CheckSchemaSimpleType(e);
            if (simpleType != null)
            {
                // A simple type holds either a restriction or a list; for a list, the facets of
                // the item type are used, so each list entry is checked against them on its own.
                XmlSchemaSimpleTypeRestriction simpleTypeRestriction = simpleType.Content as XmlSchemaSimpleTypeRestriction;
                XmlSchemaSimpleTypeList simpleTypeList = simpleType.Content as XmlSchemaSimpleTypeList;
                if (simpleTypeList != null)
                {
                    simpleTypeRestriction = simpleTypeList.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
                }
                if (simpleTypeRestriction != null)
                {
                    // The index conversion runs only once per node, because EnumAsNameOrIndex is
                    // set at the end of this branch and tested here.
                    if (GetSchemaAttribute(e, "Lanlara:SaveAsIndex", false) && !node.EnumAsNameOrIndex)
                    {
                        int i = 0;
                        string data = node.InnerText;
                        if (data.Length > 0)
                        {
                            if (!CollectionTest<char>.ForAll(data,
                                    delegate(char c)
                                    {
                                        return char.IsDigit(c);
                                    }))
                            {
                                // Text that is not a plain number is kept when it already equals
                                // some facet's display value (i = -1 skips the rewrite). Text that
                                // matches none of them leaves i at 0, so it is replaced by the
                                // first enumeration value.
                                foreach (XmlSchemaFacet f in simpleTypeRestriction.Facets)
                                {
                                    XmlSchemaEnumerationFacet enumFacet = f as XmlSchemaEnumerationFacet;
                                    if (enumFacet != null && data.Equals(GetEnumerationValue(enumFacet)))
                                    {
                                        i = -1;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // Convert.ToInt32 throws OverflowException for a digit string
                                // above int.MaxValue, for example "99999999999".
                                i = Convert.ToInt32(data);
                                // The index is counted against all facets; any index at or past
                                // Facets.Count is reset to 0, which selects the first enumeration
                                // value.
                                if (i >= simpleTypeRestriction.Facets.Count)
                                {
                                    i = 0;
                                }
                            }
                        }
                        if (i >= 0)
                        {
                            // Only enumeration facets decrease i, so the index counts enumeration
                            // facets alone. For i = 1 over [A, B], A brings i to 0 and B is
                            // written.
                            foreach (XmlSchemaFacet f in simpleTypeRestriction.Facets)
                            {
                                XmlSchemaEnumerationFacet enumFacet = f as XmlSchemaEnumerationFacet;
                                if (enumFacet != null)
                                {
                                    if (i == 0)
                                    {
                                        node.InnerText = GetEnumerationValue(enumFacet);
                                        break;
                                    }
                                    --i;
                                }
                            }
                        }
                        // Marking the node keeps a later pass from reading the already converted
                        // display text as a stored index.
                        node.EnumAsNameOrIndex = true;
                    }
                    else if (IsEnum(e) && !node.EnumAsNameOrIndex)
                    {
                        // Only an exact, case-sensitive match on a facet's stored Value is
                        // replaced; text that matches nothing stays as it is, but the node is
                        // still marked as converted.
                        string data = node.InnerText;
                        foreach (XmlSchemaFacet f in simpleTypeRestriction.Facets)
                        {
                            XmlSchemaEnumerationFacet enumFacet = f as XmlSchemaEnumerationFacet;
                            if (enumFacet != null && data.Equals(enumFacet.Value))
                            {
                                node.InnerText = GetEnumerationValue(enumFacet);
                                break;
                            }
                        }
                        node.EnumAsNameOrIndex = true;
                    }

                    // Unlike the branches above, this mapping is not guarded by EnumAsNameOrIndex,
                    // so it runs on each call for list types and ChoiceDropDown elements.
                    if (GetSchemaAttribute(e, "Lanlara:ChoiceDropDown", false) || simpleTypeList != null)
                    {
                        // Empty entries from ";;" or a trailing ';' are dropped by
                        // RemoveEmptyEntries, so "a;;b;" yields the items a and b.
                        var dataNameList = new UniqueList<string>(node.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));

                        foreach (XmlSchemaFacet f in simpleTypeRestriction.Facets)
                        {
                            XmlSchemaEnumerationFacet enumFacet = f as XmlSchemaEnumerationFacet;
                            if (enumFacet != null && dataNameList.Contains(enumFacet.Value))
                            {
                                // Only the first position holding this Value is replaced on this
                                // facet's pass.
                                int index = dataNameList.IndexOf(enumFacet.Value);
                                if (index >= 0)
                                {
                                    dataNameList[index] = GetEnumerationValue(enumFacet);
                                }
                            }
                        }

                        // The original length is only a capacity hint; the rebuilt text ends each
                        // item with ';', so "a;b" mapped to display values X and Y becomes "X;Y;",
                        // and empty text becomes "".
                        var sb = new StringBuilder(node.InnerText.Length);
                        foreach (string s in dataNameList)
                        {
                            sb.Append(s);
                            sb.Append(";");
                        }
                        node.InnerText = sb.ToString();
                    }
                }
            }
            // True means the element was handled as a simple type; ProcessEnumerationsInternal
            // then does not descend into it.
            return (simpleType != null);
        }

        /// <summary>
        /// Converts enumeration text for node and, when e is not a simple type, recurses into the
        /// children of a complex type whose particle is a sequence. Children are matched to schema
        /// items by exact name; the outer loop follows schema order, so all children named after
        /// the first item are handled before those of the second. The foreach casts every sequence
        /// item to XmlSchemaElement, so the sequence must hold only element particles. Choice or
        /// all particles are not descended into.
        /// </summary>
        public void ProcessEnumerationsInternal(XmlSchemaElement e, XmlNodeCM node)
        {
            if (!ProcessEnumerationsHelperInternal(e, node))
            {
                XmlSchemaComplexType complexType = CheckSchemaComplexType(e);
                if (complexType != null)
                {
                    XmlSchemaSequence sequence = complexType.Particle as XmlSchemaSequence;
                    if (sequence != null && node.HasChildNodes)
                    {
                        foreach (XmlSchemaElement el in sequence.Items)
                        {
                            foreach (XmlNodeCM n in node.ChildNodes)
                            {
                                // Non-element children such as text or comments are skipped;
                                // several children with the same name are each processed with the
                                // same schema element.
                                if (n.NodeType == XmlNodeType.Element && n.Name.Equals(el.Name))
                                {
                                    ProcessEnumerationsInternal(el, n);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same conversion as ProcessEnumerationsHelper, but it reads schema attributes and display
        /// values through the instance *Internal lookups. The list mapping builds a dictionary from
        /// stored facet Value to display value, so each list item needs one lookup instead of a
        /// scan. dic.Add throws ArgumentException if two enumeration facets share a Value, so facet
        /// values must be unique.
        /// </summary>
        private bool ProcessEnumerationsHelperInternal(XmlSchemaElement e, XmlNodeCM node)
        {
            XmlSchemaSimpleType simpleType = CheckSchemaSimpleType(e);
            if (simpleType != null)
            {
                XmlSchemaSimpleTypeRestriction simpleTypeRestriction = simpleType.Content as XmlSchemaSimpleTypeRestriction;
                XmlSchemaSimpleTypeList simpleTypeList = simpleType.Content as XmlSchemaSimpleTypeList;
                if (simpleTypeList != null)
                {
                    simpleTypeRestriction = simpleTypeList.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
                }
                if (simpleTypeRestriction != null)
                {
                    // Testing the flag first skips the schema attribute lookup for nodes that are
                    // already converted.
                    if (!node.EnumAsNameOrIndex && GetSchemaAttributeInternal(e, "Lanlara:SaveAsIndex", false))
                    {
                        int i = 0;
                        string data = node.InnerText;
                        if (data.Length > 0)
                        {
                            // A plain loop over the characters; empty text never reaches it, so i
                            // stays 0 there and the first enumeration value is written.
                            bool testResult = true;
                            for (int k = 0; k < data.Length; k++)
                            {
                                if (!char.IsDigit(data[k]))
                                {
                                    testResult = false;
                                    break;
                                }
                            }

                            if (!testResult)
                            {
                                foreach (XmlSchemaFacet f in simpleTypeRestriction.Facets)
                                {
                                    XmlSchemaEnumerationFacet enumFacet = f as XmlSchemaEnumerationFacet;
                                    if (enumFacet != null && data.Equals(GetEnumerationValueInternal(enumFacet)))
                                    {
                                        i = -1;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // Index "1" with facets [A, B, C] selects B; an index at or beyond
                                // Facets.Count falls back to 0, meaning A.
                                i = Convert.ToInt32(data);
                                if (i >= simpleTypeRestriction.Facets.Count)
                                {
                                    i = 0;
                                }
                            }
                        }
                        if (i >= 0)
                        {
                            foreach (XmlSchemaFacet f in simpleTypeRestriction.Facets)
                            {
                                XmlSchemaEnumerationFacet enumFacet = f as XmlSchemaEnumerationFacet;
                                if (enumFacet != null)
                                {
                                    if (i == 0)
                                    {
                                        node.InnerText = GetEnumerationValueInternal(enumFacet);
                                        break;
                                    }
                                    --i;
                                }
                            }
                        }
                        node.EnumAsNameOrIndex = true;
                    }
                    else if (!node.EnumAsNameOrIndex && IsEnumInternal(e))
                    {
                        string data = node.InnerText;
                        foreach (XmlSchemaFacet f in simpleTypeRestriction.Facets)
                        {
                            XmlSchemaEnumerationFacet enumFacet = f as XmlSchemaEnumerationFacet;
                            if (enumFacet != null && data.Equals(enumFacet.Value))
                            {
                                node.InnerText = GetEnumerationValueInternal(enumFacet);
                                break;
                            }
                        }
                        node.EnumAsNameOrIndex = true;
                    }

                    // The list check comes first, so list types skip the ChoiceDropDown attribute
                    // lookup.
                    if (simpleTypeList != null || GetSchemaAttributeInternal(e, "Lanlara:ChoiceDropDown", false))
                    {
                        var dataNameList = new UniqueList<string>(node.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                        var dic = new Dictionary<string, string>(simpleTypeRestriction.Facets.Count);
                        foreach (XmlSchemaFacet f in simpleTypeRestriction.Facets)
                        {
                            XmlSchemaEnumerationFacet enumFacet = f as XmlSchemaEnumerationFacet;
                            if (enumFacet != null)
                            {
                                dic.Add(enumFacet.Value, GetEnumerationValueInternal(enumFacet));
                            }
                        }

                        // Items with no matching stored Value, including ones already in display
                        // form, are left as they are.
                        for (int k = 0; k < dataNameList.Count; k++)
                        {
                            string newValue;
                            if (dic.TryGetValue(dataNameList[k], out newValue))
                            {
                                dataNameList[k] = newValue;
                            }
                        }

                        // The result ends each item with ';'; a node with only separators or empty
                        // text ends up with "".
                        var sb = new StringBuilder(node.InnerText.Length);
                        foreach (string s in dataNameList)
                        {
                            sb.Append(s);
                            sb.Append(";");
                        }
                        node.InnerText = sb.ToString();
                    }
                }
            }
            return (simpleType != null);
        }

        /// <summary>
        /// Variant that takes SaveAsIndex, ChoiceDropDown and IsEnum as arguments, so a caller
        /// handling many siblings of one schema element reads those attributes only once. When
        /// externEnumList is not null, AddFacetsFromExternalSource is called on the restriction
        /// before any conversion, so the added facets take part in the matching below. Unlike the
        /// other helpers, isEnum is checked only when saveAsIndex is false, inside the
        /// not-yet-converted branch.
        /// </summary>
        private bool ProcessEnumerationsHelperInternal2(XmlSchemaElement e, XmlNodeCM node, string externEnumList, bool saveAsIndex, bool choiceDropDown, bool isEnum)
        {
            XmlSchemaSimpleType simpleType = CheckSchemaSimpleType(e);
            if (simpleType != null)
            {
                XmlSchemaSimpleTypeRestriction simpleTypeRestriction = simpleType.Content as XmlSchemaSimpleTypeRestriction;
                XmlSchemaSimpleTypeList simpleTypeList = simpleType.Content as XmlSchemaSimpleTypeList;
                if (simpleTypeList != null)
                {
                    simpleTypeRestriction = simpleTypeList.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
                }
                if (simpleTypeRestriction != null)
                {
                    if (externEnumList != null)
                    {
                        AddFacetsFromExternalSource(simpleTypeRestriction, externEnumList);
                    }

                    // "saveAsIndex != false" is the same as saveAsIndex; a node already marked as
                    // converted skips both single-value branches.
                    if (!node.EnumAsNameOrIndex && saveAsIndex != false)
                    {
                        int i = 0;
                        string data = node.InnerText;
                        if (data.Length > 0)
                        {
                            bool testResult = true;
                            for (int k = 0; k < data.Length; k++)
                            {
                                if (!char.IsDigit(data[k]))
                                {
                                    testResult = false;
                                    break;
                                }
                            }

                            if (!testResult)
                            {
                                foreach (XmlSchemaFacet f in simpleTypeRestriction.Facets)
                                {
                                    XmlSchemaEnumerationFacet enumFacet = f as XmlSchemaEnumerationFacet;
                                    if (enumFacet != null && data.Equals(GetEnumerationValueInternal(enumFacet)))
                                    {
                                        i = -1;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // With facets [A, B, C], "0" writes A's display value and "5"
                                // resets to 0 and writes A as well.
                                i = Convert.ToInt32(data);
                                if (i >= simpleTypeRestriction.Facets.Count)
                                {
                                    i = 0;
                                }
                            }
                        }
                        if (i >= 0)
                        {
                            foreach (XmlSchemaFacet f in simpleTypeRestriction.Facets)
                            {
                                XmlSchemaEnumerationFacet enumFacet = f as XmlSchemaEnumerationFacet;
                                if (enumFacet != null)
                                {
                                    if (i == 0)
                                    {
                                        node.InnerText = GetEnumerationValueInternal(enumFacet);
                                        break;
                                    }
                                    --i;
                                }
                            }
                        }
                        node.EnumAsNameOrIndex = true;
                    }
                    else if (!node.EnumAsNameOrIndex)
                    {
                        // The node is marked as converted only when isEnum holds; otherwise it
                        // stays unmarked and a later SaveAsIndex pass could still convert it.
                        if (isEnum)
                        {
                            string data = node.InnerText;
                            foreach (XmlSchemaFacet f in simpleTypeRestriction.Facets)
                            {
                                XmlSchemaEnumerationFacet enumFacet = f as XmlSchemaEnumerationFacet;
                                if (enumFacet != null && data.Equals(enumFacet.Value))
                                {
                                    node.InnerText = GetEnumerationValueInternal(enumFacet);
                                    break;
                                }
                            }
                            node.EnumAsNameOrIndex = true;
                        }
                    }

                    if (simpleTypeList != null || choiceDropDown != false)
                    {
                        var dataNameList = new UniqueList<string>(node.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                        // Keys are the stored Values; duplicate Values make dic.Add throw,
                        // including ones added from the external list.
                        var dic = new Dictionary<string, string>(simpleTypeRestriction.Facets.Count);
                        foreach (XmlSchemaFacet f in simpleTypeRestriction.Facets)
                        {
                            XmlSchemaEnumerationFacet enumFacet = f as XmlSchemaEnumerationFacet;
                            if (enumFacet != null)
                            {
                                dic.Add(enumFacet.Value, GetEnumerationValueInternal(enumFacet));
                            }
                        }

                        for (int k = 0; k < dataNameList.Count; k++)
                        {
                            string newValue;
                            if (dic.TryGetValue(dataNameList[k], out newValue))
                            {
                                dataNameList[k] = newValue;
                            }
                        }

                        var sb = new StringBuilder(node.InnerText.Length);
                        foreach (string s in dataNameList)
                        {
                            sb.Append(s);
                            sb.Append(";");
                        }
                        node.InnerText = sb.ToString();
                    }
                }
            }
            return (simpleType != null);
        }

        /// <summary>
        /// Each global schema element is applied to the document element itself; names are compared
        /// only from its children downward, in ProcessEnumerationsInternal.
        /// </summary>
        public void ProcessEnumerations()
        {
            foreach (XmlSchemaElement e in documentSchema.Elements.Values)
            {
                ProcessEnumerationsInternal(e, document.DocumentElement);
            }
         }

        /// <summary>
        /// Runs the recursive normalization with a null attachment map, which turns off PublishFile
        /// gathering in NormalizeNodeHelper, then calls CheckNodesWithFilesInDatabase with the same
        /// null map and the database field.
        /// </summary>
        private void NormalizeNode(XmlNodeCM node, ConcurrentDictionary<string, XmlSchemaElement> schemaSubElements)
        {
            NormalizeNodeHelper(node, schemaSubElements, null);
            CheckNodesWithFilesInDatabase(null, database);
        }

        /// <summary>
        /// Normalizes one level of the tree and then recurses. The first pass classifies each child
        /// element by name against schemaSubElements, so unknown ones can be removed after the walk
        /// and xml:space markers can be stripped. CheckMinOccurs then adds missing required
        /// children, and the second pass recurses into complex children and records Link nodes. The
        /// attachment map groups PublishFile nodes by attachment name across the whole recursion,
        /// because the same dictionary instance is passed down.
        /// </summary>
        private void NormalizeNodeHelper(XmlNodeCM node,
                                         ConcurrentDictionary<string, XmlSchemaElement> schemaSubElements,
                                         Dictionary<string, Pair<bool?, List<XmlNodeCM>>> nodesWithFilesForCheck)
        {
            if(node == null)
            {
                return;
            }

            // In partial mode a partial node and its whole subtree are left as they are.
            if (IsPartialMode && IsPartialNode(node))
            {
                return;
            }

            // Запоминаем, что текущая позиция находится в под-ноде, которая удаляется при обработке отдельной записи  
            // Это нужно, чтобы не удалить дочерние элементы данной ноды уже в процессе обработки записи 
            bool mustDieNode = IsMustDieNode(node);
            List<XmlNodeCM> nodesToRemove = null;
            int counter = 0;
            for(XmlNodeCM subNode = node.FirstChild; subNode != null; subNode = subNode.NextSibling)
            {
                // Advances the progress bar once per 100 children scanned, at the 100th, 200th and
                // so on; nodes of every type are counted, not just elements.
                if((++counter % 100) == 0)
                {
                    // Еще одна полоска прогресса
                    Progress.Progress_Step();
                }

                bool nodeRecognized = false;
                if(subNode.NodeType == XmlNodeType.Element)
                {
                    // Проверяем, есть ли нода в схеме
                    XmlSchemaElement subSchemaElement;
                    if(schemaSubElements.TryGetValue(subNode.Name, out subSchemaElement))
                    {
                        nodeRecognized = true;
                        // Attachment names are collected only when a map was supplied; nodes with
                        // the same text share one entry, and its first value starts as null.
                        if(nodesWithFilesForCheck != null && GetSchemaAttributeInternal(subSchemaElement, "Lanlara:PublishFile", false))
                        {
                            string newAttachmentName = subNode.InnerText;
                            if(!String.IsNullOrEmpty(newAttachmentName))
                            {
                                if(!nodesWithFilesForCheck.ContainsKey(newAttachmentName))
                                {
                                    nodesWithFilesForCheck.Add(
                                           newAttachmentName,
                                           new Pair<bool?, List<XmlNodeCM>>(
                                               null,
                                               new List<XmlNodeCM>()
                                           )
                                       );
                                }
                                nodesWithFilesForCheck[newAttachmentName].Second.Add(subNode);
                            }
                        }
                    }
                    // Unknown children are removed only outside a must-die node; inside one they
                    // fall through to the xml:space handling instead.
                    if(!nodeRecognized && !mustDieNode)
                    {
                        if(nodesToRemove == null)
                        {
                            nodesToRemove = new List<XmlNodeCM>();
                        }
                        nodesToRemove.Add(subNode);
                    }
                    // <... xml:space=preserve ...>
                    else if(subNode.GetAttributeNode("xml:space") != null)
                    {
                        // The text is read before the attribute and whitespace children are
                        // removed, and it is written back only when RemoveChildren returns true,
                        // so the visible value survives the cleanup.
                        string s = subNode.InnerText;
                        subNode.RemoveAttribute("xml:space");
                        if(RemoveChildren(subNode, "#significant-whitespace"))
                        {
                            subNode.InnerText = s;
                        }
                    }
                }
            }
            //Процесс удаления дочерних элементов ноды, из схемы которой удалится
            if(nodesToRemove != null)
            {
                // Removal happens after the sibling walk, because removing a node during the walk
                // would break the NextSibling chain the loop follows. RemoveChildNode is called
                // with true for each queued child.
                foreach(XmlNodeCM subNode in nodesToRemove)
                {
                    RemoveChildNode(node, subNode, true);
                }
            }

            // Проверям количество дочерних элементов ноды, заполняем нужным количеством
            CheckMinOccurs(node, schemaSubElements);

            // This pass also sees children that CheckMinOccurs has just appended, so newly created
            // default nodes are normalized recursively too.
            for(XmlNodeCM subNode = node.FirstChild; subNode != null; subNode = subNode.NextSibling)
            {
                if(subNode.NodeType == XmlNodeType.Element)
                {
                    XmlSchemaElement subSchemaElement;
                    if(schemaSubElements.TryGetValue(subNode.Name, out subSchemaElement))
                    {
                        XmlSchemaComplexType subSchemaComplexType = CheckSchemaComplexType(subSchemaElement);
                        // Обработка ссылки на запись
                        CAnchor anchor = GetRecordAnchorRef(subNode, true);
                        // An empty anchor means an ordinary child; a non-empty anchor means the
                        // child refers to a record and is only reopened below when it holds the
                        // NoItems placeholder.
                        if(anchor.IsEmpty())
                        {
                            if(subSchemaComplexType != null)
                            {
                                XmlSchemaSequence sequence = subSchemaComplexType.Particle as XmlSchemaSequence;
                                if(sequence != null && !IsNoItemNode(subNode))
                                {
                                    XmlSchemaElement parentOfsubSchemaElement = GetSchemaParent(subSchemaElement);
                                    // Recursion happens when the child already has element
                                    // content, or when its schema parent is not marked
                                    // DatabaseTable. So an empty or text-only child under a
                                    // DatabaseTable element is not expanded.
                                    if((subNode.HasChildNodes && subNode.FirstChild.NodeType == XmlNodeType.Element)
                                        || (!GetSchemaAttributeInternal(parentOfsubSchemaElement, "Lanlara:DatabaseTable", false)))
                                    {
                                        NormalizeNodeHelper(subNode,
                                                          GetSchemaChildrenDictionaryInternal(subSchemaElement),
                                                          nodesWithFilesForCheck);
                                    }
                                }
                            }
                            // Обработка ноды, которая указывает свое расположение в дереве
                            else
                            {
                                // For a simple child with Lanlara:Link, the link is resolved
                                // relative to the child's own schema element, and the node is
                                // registered under the parent of the resolved element.
                                string linkValue = GetSchemaAttributeInternal(subSchemaElement, "Lanlara:Link", null);
                                XmlSchemaElement linkedSchemaElement = null;
                                if(!String.IsNullOrEmpty(linkValue))
                                {
                                    linkedSchemaElement = document.GetSchemaChildInternal(subSchemaElement, linkValue);
                                    linkedSchemaElement = GetSchemaParent(linkedSchemaElement);
                                }
                                if(linkedSchemaElement != null)
                                {
                                    // A set is created for each linked schema element on first
                                    // sight; the HashSet keeps the same node from being listed
                                    // twice if normalization runs again.
                                    if(!linksToNode.ContainsKey(linkedSchemaElement))
                                    {
                                        linksToNode.TryAdd(linkedSchemaElement, new HashSet<XmlNodeCM>());
                                    }
                                    linksToNode[linkedSchemaElement].Add(subNode);
                                }
                            }
                        }
                        else if(subSchemaComplexType != null)
                        {
                            XmlSchemaSequence sequence = subSchemaComplexType.Particle as XmlSchemaSequence;
                            // A referenced complex child that still shows the NoItems text is
                            // turned back into an ordinary node: its placeholder flags and value
                            // are cleared and it is normalized like any other child.
                            if(sequence != null && subNode.InnerText == Messages.Get("NoItems"))
                            {
                                subNode.MustDie = false;
                                subNode.NoItemNode = false;
                                subNode.Value = null;
                                NormalizeNodeHelper(subNode, GetSchemaChildrenDictionaryInternal(subSchemaElement),
                                                  nodesWithFilesForCheck);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Ensures each schema child element occurs at least MinOccurs times under node, appending
        /// default nodes and clones where needed. It also manages the placeholder item for optional
        /// elements marked Lanlara:AnchorRef. The name-to-node map from GetImmediateChildren is
        /// built only when node has more than one child, and it is used only for counts of 0 or 1.
        /// Larger counts, or nodes without the map, use a linear scan that stops once minOccurs
        /// matches are found.
        /// </summary>
        private void CheckMinOccurs(XmlNodeCM node, ConcurrentDictionary<string, XmlSchemaElement> schemaSubElements)
        {
            Dictionary<string, XmlNodeCM> immediateChildren = node.HasChildNodes && node.ChildNodes.Count > 1 ? GetImmediateChildren(node) : null;
            foreach(KeyValuePair<string, XmlSchemaElement> item in schemaSubElements)
            {
                XmlSchemaElement e = item.Value;
                int minOccurs = (int)e.MinOccurs;
                // Elements with MinOccurs 0 and no AnchorRef need nothing and are skipped.
                if(minOccurs > 0 || HasSchemaAttributeInternal(e, "Lanlara:AnchorRef"))
                {
                    int foundOccurs = 0;
                    XmlNodeCM lastFoundNode = null;
                    if(immediateChildren != null)
                    {
                        // The map gives at most one node per name, so here foundOccurs can only
                        // become 0 or 1.
                        if(minOccurs == 1 || minOccurs == 0)
                        {
                            if(immediateChildren.TryGetValue(e.Name, out lastFoundNode))
                            {
                                foundOccurs = 1;
                            }
                        }
                    }
                    if(immediateChildren == null || minOccurs > 1)
                    {
                        XmlNodeCM subNode = node.FirstChild;
                        // The scan starts only when the first child is an element; it counts
                        // children with the same name and remembers the last one seen.
                        if(subNode != null && subNode.NodeType == XmlNodeType.Element)
                        {
                            for(; subNode != null; subNode = subNode.NextSibling)
                            {
                                if(subNode.Name.Equals(e.Name))
                                {
                                    lastFoundNode = subNode;
                                    if((++foundOccurs) >= minOccurs)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if(foundOccurs < minOccurs)
                    {
                        // For example, minOccurs 3 with 1 found gives k = 2: one default node is
                        // created, then the loop runs once (k goes to 1) to append one clone,
                        // bringing the total to 3.
                        int k = minOccurs - foundOccurs;
                        XmlNodeCM newNode = CreateDefaultXmlNode(e, false, 0);
                        node.AppendChild(newNode);
                        AssignNewAutoGeneratedIndexes(newNode, e);

                        // копируем, если элементов более 1
                        while((--k) > 0)
                        {
                            XmlNodeCM clonedNode = CloneNodeWithTempAttributes(newNode);
                            node.AppendChild(clonedNode);
                            AssignNewAutoGeneratedIndexes(clonedNode, e);
                        }
                    }
                    else if(minOccurs == 0 && HasSchemaAttributeInternal(e, "Lanlara:AnchorRef"))
                    {
                        // An optional anchor-ref element that is missing gets a fake reference
                        // collection item, so the parent always shows one entry for it.
                        if(foundOccurs == 0)
                        {
                            node.AppendChild(this.CreateFakeRefCollectionItem(e));
                        }
                        else
                        {
                            if(foundOccurs == 1 && lastFoundNode != null)
                            {
                                // A single childless occurrence with an empty anchor becomes the
                                // NoItems placeholder. It is flagged MustDie and NoItemNode, and
                                // continue skips the second check.
                                if(lastFoundNode.FirstChild == null)
                                {
                                    CAnchor anchor = GetRecordAnchorRef(lastFoundNode, true);
                                    if(anchor.IsEmpty())
                                    {
                                        lastFoundNode.MustDie = true;
                                        lastFoundNode.NoItemNode = true;
                                        lastFoundNode.InnerText = Messages.Get("NoItems");
                                        continue;
                                    }
                                }
                            }
                            if(foundOccurs == 1 && lastFoundNode != null)
                            {
                                // A single occurrence that already carries the NoItems text and
                                // has no anchor only has its placeholder flags set again.
                                if(GetRecordAnchorRef(lastFoundNode, true).IsEmpty() && lastFoundNode.InnerText == Messages.Get("NoItems"))
                                {
                                    lastFoundNode.MustDie = true;
                                    lastFoundNode.NoItemNode = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        private static void CheckNodesWithFilesInDatabase(
            Dictionary<string, Pair<bool?, List<XmlNodeCM>>> nodesWithFilesForCheck,
            DatabaseWrapper dbConnection)
        {
        }

        /// <summary>
        /// Converts enumeration text for node, then puts its children into the schema order given
        /// by nodeColl and processes them recursively. A null nodeColl means node is a leaf, so
        /// only its own text is converted.
        /// </summary>
        protected void ReorderChildNodesAndProcessEnumerations(XmlNodeCM node, XmlSchemaObjectCollection nodeColl)
        {
            if (IsPartialMode && IsPartialNode(node))
            {
                return;
            }

            XmlSchemaElement e = GetSchemaElement(node);
            ProcessEnumerationsHelperInternal(e, node);
            if (nodeColl == null)
            {
                return;
            }
            int collCnt = nodeColl.Count;
            // With exactly one schema child, all children are handled with the first child's
            // schema element, its children collection and its attribute flags, which are read
            // once. Children are not reordered in this case.
            if (collCnt == 1)
            {
                // Список нод, по которым пройтись
                XmlNodeCM subNode = node.FirstChild;
                if (subNode != null)
                {
                    XmlSchemaElement schEl = GetSchemaElement(subNode);
                    XmlSchemaObjectCollection nodeColl2 = GetSchemaChildren(schEl);
                    bool hasSubEls = (nodeColl2 != null);
                    bool saveAsIndex = GetSchemaAttributeInternal(schEl, "Lanlara:SaveAsIndex", false);
                    bool choiceDropDown = GetSchemaAttributeInternal(schEl, "Lanlara:ChoiceDropDown", false);
                    bool isEnum = IsEnumInternal(schEl);

                    for (; subNode != null; subNode = subNode.NextSibling)
                    {
                        if (subNode.NodeType == XmlNodeType.Element)
                        {
                            if (hasSubEls)
                            {
                                // When the shared schema element has children, each element child
                                // is reordered recursively; otherwise each leaf goes through the
                                // variant that takes the precomputed flags.
                                ReorderChildNodesAndProcessEnumerations(subNode, nodeColl2);
                            }
                            else
                            {
                                ProcessEnumerationsHelperInternal2(schEl, subNode, null, saveAsIndex, choiceDropDown, isEnum);
                            }
                        }
                    }
                }
            }
            else if (collCnt > 0)
            {
                // The current flags are saved so the finally block can restore them. Nested calls
                // save the already switched-off values, so events stay suppressed until the
                // outermost call ends.
                bool processNodeRemovedEventsOrig = ProcessNodeRemovedEvents;
                bool processNodeInsertedEventsOrig = ProcessNodeInsertedEvents;
                bool fireEventsOrig = Xml.FireEvents;
                try
                {
                    ProcessNodeRemovedEvents = false;
                    ProcessNodeInsertedEvents = false;
                    Xml.FireEvents = false;
                    // Returning here still goes through finally, so the flags are restored.
                    if (!node.HasChildNodes)
                    {
                        // не должно быть
                        return;
                    }

                    // Every child is detached and grouped by Name; within each name the document
                    // order is kept. Next sibling is read before RemoveFirstChild, since detaching
                    // clears the link.
                    var existingNodes = new Dictionary<string, List<XmlNodeCM>>(collCnt);
                    XmlNodeCM subNode;
                    for (subNode = node.FirstChild; subNode != null;)
                    {
                        XmlNodeCM nextSubNode = subNode.NextSibling;
                        if (!existingNodes.ContainsKey(subNode.Name))
                        {
                            existingNodes.Add(subNode.Name, new List<XmlNodeCM>());
                        }
                        existingNodes[subNode.Name].Add(subNode);
                        node.RemoveFirstChild();

                        subNode = nextSubNode;
                    }

                    // Children are appended back one schema element at a time. For schema [A, B]
                    // and children B1, A1, B2, the result is A1, B1, B2. Children whose names
                    // appear in no schema element, including text nodes, are not appended back.
                    foreach (XmlSchemaObject obj in nodeColl)
                    {
                        // The cast requires every entry in nodeColl to be an XmlSchemaElement; any
                        // other schema object throws InvalidCastException.
                        XmlSchemaElement schElem = (XmlSchemaElement)obj;
                        List<XmlNodeCM> nodesFound;
                        if (existingNodes.TryGetValue(schElem.Name, out nodesFound))
                        {
                            XmlSchemaObjectCollection nodeColl2 = GetSchemaChildren(schElem);
                            foreach (XmlNodeCM existNode in nodesFound)
                            {
                                node.AppendChild(existNode);
                                // Nodes whose schema element has children are reordered
                                // recursively; element leaves get only the enumeration conversion.
                                if (nodeColl2 != null)
                                {
                                    ReorderChildNodesAndProcessEnumerations(existNode, nodeColl2);
                                }
                                else if (existNode.NodeType == XmlNodeType.Element)
                                {
                                    ProcessEnumerationsHelperInternal(schElem, existNode);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    ProcessNodeRemovedEvents = processNodeRemovedEventsOrig;
                    ProcessNodeInsertedEvents = processNodeInsertedEventsOrig;
                    Xml.FireEvents = fireEventsOrig;
                }
            }
        }
    }
}
