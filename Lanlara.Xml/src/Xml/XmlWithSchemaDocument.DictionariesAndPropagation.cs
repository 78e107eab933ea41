#region

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using Lanlara.DB;
using Lanlara.LogRoute;


#endregion

namespace Lanlara.Xml
{
    /// <summary>
    /// Xml document that has it's schema and tree interface
    /// </summary>
    public partial class XmlWithSchemaDocument
    {
        protected XmlDocumentCM document;

        #region dictionary/schema helpers

        /// <summary>
        /// Check <paramref name="node"/>'s children node lengths by it's MAXLENGTH restruction values in <paramref name="nodeSchema"/>
        /// </summary>
        /// <param name="node">xml document node</param>
        /// <param name="nodeSchema">schema element [CANNOT BE NULL]</param>
        /// <returns>list of schema elements whose nodes are longer than declared in schema, with their lengths</returns>
        public static List<Pair<XmlSchemaElement, int>> CheckNodeMinMaxValues(XmlNodeCM node,
            XmlSchemaElement nodeSchema)
        {
            var retList = new List<Pair<XmlSchemaElement, int>>();

            // The node text and the text of every descendant are checked against the schema limit
            // for their own element. A child's schema is found by its element name, so only element
            // children are checked, and each must be an element that the schema knows.
            int maxLength = XmlWithSchemaDocument.GetSchemaElementMaxLength(nodeSchema);
            // InnerText contains all descendant text, so a parent can exceed its limit even when
            // each child is within its own.
            if (node.InnerText.Length > maxLength)
                retList.Add(new Pair<XmlSchemaElement, int>(nodeSchema, node.InnerText.Length));

            if (node.HasChildNodes)
            {
                foreach (XmlNodeCM child in node.ChildNodes)
                {
                    if (child.NodeType != XmlNodeType.Element)
                        continue;
                    XmlSchemaElement childSchema = XmlWithSchemaDocument.GetImmediateSchemaChildByName(nodeSchema,
                        child.Name);
                    retList.AddRange(XmlWithSchemaDocument.CheckNodeMinMaxValues(child, childSchema));
                }
            }

            return retList;
        }

        /// <summary>
        /// Find node in document by identity with schema
        /// </summary>
        /// <param name="dictionary">dictionary to find node in</param>
        /// <param name="dictionarySchema">dictionary schema element</param>
        /// <param name="identity">identity text</param>
        /// <returns>node with specified identity</returns>
        public static XmlNodeCM FindNodeByIdentity(XmlNodeCM dictionary, XmlSchemaElement dictionarySchema,
            string identity)
        {
            var recordSchema = XmlWithSchemaDocument.GetDictionaryRecordSchema(dictionarySchema);

            for (var node = dictionary.FirstChild; node != null; node = node.NextSibling)
            {
                // Records without an identity element are skipped rather than matched. The
                // comparison is ordinal and case-sensitive.
                var idElement = XmlWithSchemaDocument.GetIdentityNodeStatic(node, recordSchema, true);
                if (idElement != null && idElement.InnerText == identity)
                    return node;
            }

            return null;
        }

        /// <summary>
        /// Find node in document by identity
        /// </summary>
        /// <param name="dictionary">dictionary to find node in</param>
        /// <param name="identity">identity text</param>
        /// <returns>node with specified identity</returns>
        public XmlNodeCM FindNodeByIdentity(XmlNodeCM dictionary, string identity)
        {
            XmlSchemaElement dictionarySchema = GetSchemaElement(dictionary);
            XmlSchemaElement recordSchema = XmlWithSchemaDocument.GetDictionaryRecordSchema(dictionarySchema);

            for (XmlNodeCM node = dictionary.FirstChild; node != null; node = node.NextSibling)
            {
                XmlNodeCM idElement = GetIdentityNode(node, recordSchema, true);
                if (idElement != null && idElement.InnerText == identity)
                    return node;
            }

            return null;
        }

        /// <summary>
        /// False when the node is the identity of its record and another record of the same
        /// dictionary already has this identity.
        /// </summary>
        public bool CheckIdentityUniqueness(XmlNodeCM node, string value)
        {
            for (XmlNodeCM record = node.ParentNode; record != null && record.ParentNode != null; record = record.ParentNode)
            {
                XmlSchemaElement recordSchema = GetSchemaElement(record);
                if (recordSchema == null || !HasSchemaAttributeInternal(recordSchema, "Lanlara:Identity"))
                    continue;
                if (GetIdentityNode(record, recordSchema, true) != node)
                    return true;
                for (XmlNodeCM other = record.ParentNode.FirstChild; other != null; other = other.NextSibling)
                {
                    if (other == record || other.Name != record.Name)
                        continue;
                    XmlNodeCM otherIdentity = GetIdentityNode(other, recordSchema, true);
                    if (otherIdentity != null && otherIdentity.InnerText == value)
                        return false;
                }
                return true;
            }
            return true;
        }

        /// <summary>
        /// For a node marked Lanlara:Unique or Lanlara:UniqueSibling, returns the UI name of the
        /// other record of the same kind that already holds this value, else null.
        /// </summary>
        public string CheckUniqueness(XmlNodeCM node, string value)
        {
            XmlSchemaElement schemaElement = GetSchemaElement(node);
            XmlNodeCM record = node.ParentNode;
            if (schemaElement == null || record == null || record.ParentNode == null)
                return null;
            if (!GetSchemaAttributeInternal(schemaElement, "Lanlara:Unique", false) && !GetSchemaAttributeInternal(schemaElement, "Lanlara:UniqueSibling", false))
                return null;
            for (XmlNodeCM other = record.ParentNode.FirstChild; other != null; other = other.NextSibling)
            {
                if (other == record || other.Name != record.Name)
                    continue;
                XmlNodeCM otherNode = GetChildByName(other, node.Name);
                if (otherNode != null && otherNode.InnerText == value)
                    return GetNodeUIName(other, GetSchemaElement(other), false, false);
            }
            return null;
        }

        /// <summary>
        /// Merge two dictionaries by anchor reference in nodes. If dicts have subdicts and DictionaryType flag in schema is not Normal, merges its
        /// subdicts recurcively.
        /// </summary>
        /// <param name="destinationDictionary">destination dictionary</param>
        /// <param name="sourceDictionary">source dictionary</param>
        /// <param name="overwriteExisting">if destination has the record with same identity as in source dict, overwrite existing or not</param>
        /// <param name="dictionarySchema">the schema of the dictionary</param>
        public void MergeDictionaries(XmlNodeCM destinationDictionary, XmlNodeCM sourceDictionary,
            XmlSchemaElement dictionarySchema, bool overwriteExisting = false)
        {
            // A normal dictionary holds its records directly. Any other kind is treated as a
            // container of subdictionaries, and those are merged instead.
            if (XmlWithSchemaDocument.IsNormalDictionary(dictionarySchema))
            {
                XmlWithSchemaDocument.MergeDictionaries(destinationDictionary, sourceDictionary, overwriteExisting);
                return;
            }

            List<XmlNodeCM> subDictionariesDest = GetSubDictionaries2(destinationDictionary);
            List<XmlNodeCM> subDictionariesSrc = GetSubDictionaries2(sourceDictionary);

            // Subdictionaries are paired by position, so both sides must list them in the same
            // order. If the counts differ, nothing is merged at all.
            if (subDictionariesDest.Count == subDictionariesSrc.Count)
            {
                for (int i = 0; i < subDictionariesDest.Count; i++)
                {
                    XmlWithSchemaDocument.MergeDictionaries(subDictionariesDest[i], subDictionariesSrc[i],
                        overwriteExisting);
                }
            }
        }

        /// <summary>
        /// Merge two dictionaries by anchor reference in nodes
        /// </summary>
        /// <param name="destinationDictionary">destination dictionary</param>
        /// <param name="sourceDictionary">source dictionary</param>
        /// <param name="overwriteExisting">if destination has the record with same identity as in source dict, overwrite existing or not</param>
        public static void MergeDictionaries(XmlNodeCM destinationDictionary, XmlNodeCM sourceDictionary,
            bool overwriteExisting)
        {
            // Source records are moved, not copied: after the merge the source dictionary holds
            // only the records that matched an existing destination record while overwriteExisting
            // was false.
            XmlNodeCM currentNodeSrc = sourceDictionary.FirstChild;

            while (currentNodeSrc != null)
            {
                // The next source sibling is taken before anything else because AppendChild and
                // InsertAfter move the current node out of the source dictionary, and its
                // NextSibling would no longer lead through the source.
                XmlNodeCM nextNodeSrc = currentNodeSrc.NextSibling;

                CAnchor anchorSrc = XmlWithSchemaDocument.GetRecordAnchor(currentNodeSrc);
                bool srcIsPresentedInDestination = false;

                for (XmlNodeCM currentNodeDest = destinationDictionary.FirstChild;
                    currentNodeDest != null;
                    currentNodeDest = currentNodeDest.NextSibling)
                {
                    CAnchor anchorDest = XmlWithSchemaDocument.GetRecordAnchor(currentNodeDest);

                    // Records are matched by anchor, not by identity text. The destination is
                    // scanned linearly for every source record, so merging n records into m costs
                    // n*m anchor reads.
                    if (anchorDest == anchorSrc)
                    {
                        if (overwriteExisting)
                        {
                            // Overwrite moves the source record into place right after the
                            // matching destination record, then drops the old one, so the record
                            // keeps its position in the destination order.
                            destinationDictionary.InsertAfter(currentNodeSrc, currentNodeDest);
                            destinationDictionary.RemoveChild(currentNodeDest);
                        }

                        srcIsPresentedInDestination = true;
                        break;
                    }
                }

                // A source record with no matching anchor is appended at the end of the
                // destination, after all existing records.
                if (!srcIsPresentedInDestination)
                {
                    destinationDictionary.AppendChild(currentNodeSrc);
                }

                currentNodeSrc = nextNodeSrc;
            }
        }

        /// <summary>
        /// Create XmlNodeCMs by DB records and return this nodes and associtated records
        /// </summary>
        /// <param name="records">List of anchors to load and create nodes from</param>
        /// <param name="nodes">output list of CreateXmlNodeCMs</param>
        /// <param name="dbConnection">DB connection to load nodes with</param>
        /// <param name="progress">progress indication instance, may be null safely</param>
        /// <param name="columns">if is not null, returned nodes will have only the contents of specified columns</param>
        /// <param name="dictionaryRecordSchema">schema element of dictionary records in the dictionary with given name</param>
        /// <param name="dictionaryName">name of the dictionary</param>
        /// <returns>record and node association dict</returns>
        public static Dictionary<XmlNodeCM, ConfigDBRecord> LoadAndCreateNodes(List<CAnchor> records,
            out List<XmlNodeCM> nodes, DatabaseWrapper dbConnection, string dictionaryName,
            XmlSchemaElement dictionaryRecordSchema, List<string> columns, ProgressIndication progress)
        {
            Dictionary<XmlNodeCM, ConfigDBRecord> retDict =
                new Dictionary<XmlNodeCM, ConfigDBRecord>(records.Count);

            // load all db records in one transaction
            List<ConfigDBRecord> dbRecords =
                dbConnection.LoadNodes(dictionaryName, records, columns);

            // The progress bar advances twice, once after loading and once after parsing.
            if (progress != null)
                progress.Progress_Step();

            Dictionary<CAnchor, ConfigDBRecord> id2rec = new Dictionary<CAnchor, ConfigDBRecord>(dbRecords.Count);
            // If an anchor appears twice, the later record wins.
            foreach (ConfigDBRecord dbRecord in dbRecords)
                id2rec[dbRecord.Id] = dbRecord;

            // parse records loaded from DB (create nodes)
            nodes = XmlWithSchemaDocument.LoadXml(new List<ConfigDBRecordBase>(dbRecords),
                dictionaryRecordSchema, dbConnection, null);

            if (progress != null)
                progress.Progress_Step();

            // map nodes to its anchor
            foreach (XmlNodeCM nodeCm in nodes)
            {
                CAnchor nodeAnchor = XmlWithSchemaDocument.GetRecordAnchor(nodeCm);
                // A node whose anchor was not among the loaded records is left out of the result
                // and only logged, so the result may have fewer entries than nodes.
                if (id2rec.TryGetValue(nodeAnchor, out ConfigDBRecord record))
                    retDict.Add(nodeCm, record);
                else
                    Log.Write(string.Format("WARNING: anchor inside node: '{0}' not found in records list", nodeAnchor),
                        Log.LogLevel.Important);
            }

            return retDict;
        }

        /// <summary>
        /// Trivial trim string value function, is supposed to be used by XMLDocument implementors
        /// </summary>
        /// <param name="xmlSchemaElement">schema element</param>
        /// <param name="sValue">value</param>
        /// <returns>value trimmed as the schema element demands</returns>
        public string TrimStringValue(XmlSchemaElement xmlSchemaElement, string sValue)
        {
            // trim space type
            string trimSpace = GetSchemaAttributeInternal(xmlSchemaElement, "Lanlara:TrimSpace");
            if (!string.IsNullOrEmpty(trimSpace))
            {
                // Only spaces are trimmed, not tabs or newlines. Unknown modes leave the value as
                // it is.
                switch (trimSpace.ToLower())
                {
                    case "start":
                        sValue = sValue.TrimStart(' ');
                        break;
                    case "end":
                        sValue = sValue.TrimEnd(' ');
                        break;
                    case "both":
                        sValue = sValue.Trim(' ');
                        break;
                }
            }

            return sValue;
        }

        /// <summary>
        /// returns identity element schema within given dictRecordSchemaElement paramater 
        /// </summary>
        /// <param name="dictionaryRecordSchema">dictionary record schema element</param>
        /// <returns>identity element schema or null</returns>
        public static XmlSchemaElement GetIdentitySchema(XmlSchemaElement dictionaryRecordSchema)
        {
            var identityName = XmlWithSchemaDocument.GetSchemaAttribute(dictionaryRecordSchema, "Lanlara:Identity", null);
            if (!string.IsNullOrEmpty(identityName))
                return XmlWithSchemaDocument.GetSchemaChildByName(dictionaryRecordSchema, identityName);
            return null;
        }

        /// <summary>
        /// Get pairs (arrays of pairs of strings) from "suggest.setattr" docs.member of xsd scheme as array of pairs of "field name"-"field vale" entries
        /// </summary>
        /// <param name="schema">node schema element</param>
        /// <returns>pairs (array)</returns>
        public Pair<string, string>[] ExtractSetAttributes(XmlSchemaElement schema)
        {
            var listRetPair = new List<Pair<string, string>>();
            string setattr = GetSchemaAttributeInternal(schema, "Lanlara:SetAttributes");
            if (setattr != null)
            {
                string[] pairs = setattr.Split('|');

                foreach (string pair in pairs)
                {
                    int spIndex = pair.IndexOf('=');
                    // Each pair needs a name before "=". Pairs with no "=" or an empty name are
                    // ignored. The value may contain further "=" characters, so "a=b=c" gives a
                    // and "b=c".
                    if (spIndex > 0)
                    {
                        listRetPair.Add(new Pair<string, string>(pair.Substring(0, spIndex),
                            pair.Substring(spIndex + 1)));
                    }
                }
            }

            return listRetPair.ToArray();
        }

        /// <summary>
        /// Count total number of nodes in node's subtree
        /// </summary>
        /// <param name="node">subtree head</param>
        /// <returns>total number of nodes</returns>
        public static int CalculateTotalNodesCount(XmlNodeCM node)
        {
            int count = 0;

            if (node.HasChildNodes)
            {
                // Each level adds the count of its direct children and then recurses, so the root
                // itself is not counted. A leaf gives 0.
                count = node.ChildNodes.Count;

                foreach (XmlNodeCM childNode in node.ChildNodes)
                {
                    count += XmlWithSchemaDocument.CalculateTotalNodesCount(childNode);
                }
            }

            return count;
        }


        /// <summary>
        /// Sort dictionary via it's schema
        /// </summary>
        /// <param name="dictionary">dictionary node</param>
        /// <param name="dictionarySchema">dictionary schema element</param>
        /// <param name="sortType">the way to sort the dictionary</param>
        public static void SortDictionary(XmlNodeCM dictionary, XmlSchemaElement dictionarySchema,
            DictionarySortType sortType)
        {
            // Only normal dictionaries are sorted. For other kinds this call does nothing.
            if (XmlWithSchemaDocument.IsNormalDictionary(dictionarySchema))
                dictionary.SortChildren(new DictionarySorter(sortType));
        }

        /// <summary>
        /// Get schema elements with specified schema type name
        /// </summary>
        /// <param name="root">xml node to find element in</param>
        /// <param name="schemaTypeName">searched schema type name</param>
        /// <returns>list of schema elements with specified schema type</returns>
        public static List<XmlSchemaElement> GetSchemaElementsBySchemaType(XmlSchemaElement root, string schemaTypeName)
        {
            UniqueList<XmlSchemaElement> retList = new UniqueList<XmlSchemaElement>();

            ICollection children = XmlWithSchemaDocument.GetSchemaChildren(root);
            if (children != null)
            {
                foreach (XmlSchemaElement child in children)
                {
                    if (!child.SchemaTypeName.IsEmpty && child.SchemaTypeName.Name == schemaTypeName)
                        retList.Add(child);

                    // Elements whose type refers back to itself are not expanded, which stops
                    // endless recursion through schemas that contain themselves. UniqueList drops
                    // elements that are reached along more than one path.
                    if (!XmlWithSchemaDocument.CheckRecurseElementType(child))
                        retList.AddRange(XmlWithSchemaDocument.GetSchemaElementsBySchemaType(child, schemaTypeName));
                }
            }

            return retList;
        }

        /// <summary>
        /// Check records for identity. Check only sub dictionaries, not the global one.
        /// </summary>
        /// <param name="dictionaryName">name of the dictionary</param>
        /// <param name="text">identity text</param>
        /// <param name="dictionaryRecordName">name of the record element</param>
        /// <returns>anchor of the found record or an empty anchor</returns>
        public CAnchor CheckIdentityUniquessForSubdictionary(string dictionaryName, string text,
            string dictionaryRecordName)
        {
            var anchor = CAnchor.Empty();
            XmlDocumentCM tempDocument = new XmlDocumentCM();
            // The lookup by identity can return records of several kinds. Only the first one whose
            // root element has the requested record name counts.
            var anchors = DBConnection.GetRecordsIdByIdentity(dictionaryName, text, true);
            if (anchors.Count > 0)
            {
                List<ConfigDBRecord> records = DBConnection.LoadNodes(dictionaryName, anchors, null);
                foreach (ConfigDBRecord record in records)
                {
                    // Records are parsed into a throwaway document so the main document is never
                    // changed by this check.
                    XmlNodeCM node = CreateXmlNodeCMWrapper.ReadNodeFromXml(tempDocument, record.xml, record.Id);
                    if (node.Name == dictionaryRecordName)
                    {
                        anchor = record.Id;
                        break;
                    }
                }
            }

            return anchor;
        }

        private void PropagateRecordModification(CAnchor anchor, PropagateRecordModificationDelegate action)
        {
            UniqueList<XmlNodeCM> references = new UniqueList<XmlNodeCM>();
            // An empty anchor has no referrers, and nothing is done for it.
            if (!anchor.IsEmpty())
            {
                // When the anchor is in the document index, the cached reverse map refsToAnchor is
                // used. Otherwise the whole document is searched from the root.
                if (document.anchorsToNodes.ContainsKey(anchor))
                {
                    if (refsToAnchor.TryGetValue(anchor, out var refs))
                    {
                        references.AddRange(refs);
                    }

                    // The list grows while it is being walked, so the loop reads Count on every
                    // pass instead of using foreach. Every node found is followed up to the root,
                    // and each ancestor that is itself a record adds its own referrers. This
                    // catches indirect references. UniqueList keeps the closure finite by stopping
                    // repeats.
                    for (int i = 0; i < references.Count; i++)
                    {
                        for (XmlNodeCM current = references[i];
                            current != null;
                            current = current.ParentNode)
                        {
                            CAnchor anchorRef = XmlWithSchemaDocument.GetRecordAnchor(current);

                            if (!(anchorRef.IsEmpty()))
                            {
                                if (refsToAnchor.TryGetValue(anchorRef, out refs))
                                    references.AddRange(refs);
                            }
                        }
                    }
                }
                else
                {
                    XmlWithSchemaDocument.CreateReferencesList(anchor, references, document.DocumentElement);
                }

                // The action runs only after the full reference set is gathered, so changes made
                // by the action cannot affect which nodes are found.
                foreach (XmlNodeCM current in references)
                {
                    action(current);
                }
            }
        }

        private static void CreateReferencesList(CAnchor anchor, List<XmlNodeCM> references, XmlNodeCM currentNode)
        {
            // Subtrees whose IsDictionary attribute is false are skipped entirely. Judging by the
            // call, the default of true means nodes that lack the attribute are still searched.
            if (!XmlWithSchemaDocument.GetXmlAttribute(currentNode, "IsDictionary", true))
                return;

            CAnchor anchorRef = XmlWithSchemaDocument.GetRecordAnchorRef(currentNode, true);

            // Once a node matches, its children are not searched, so nested references under a
            // matching node are never collected twice.
            if (!anchorRef.IsEmpty() && anchorRef == anchor)
            {
                references.Add(currentNode);
                return;
            }

            if (currentNode.HasChildNodes)
            {
                foreach (XmlNodeCM node in currentNode.ChildNodes)
                {
                    if (node.NodeType == XmlNodeType.Element)
                        XmlWithSchemaDocument.CreateReferencesList(anchor, references, node);
                }
            }
        }

        private void PropagateDictionaryItemRemove(XmlNodeCM currentNode, CAnchor tempAnchor)
        {
            CAnchor anchor = GetRecordTempAnchor(currentNode);

            // Matching stops descending at the first node with the temp anchor. Nested matches
            // inside a removed node are not visited.
            if (!anchor.IsEmpty() && anchor == tempAnchor)
            {
                // The next sibling and the parent are captured before removal, because after
                // RemoveChild the node is detached and NextSibling and ParentNode no longer reach
                // the remaining records.
                XmlNodeCM nextSibling = currentNode.NextSibling;
                XmlNodeCM parent = currentNode.ParentNode;
                if (parent != null)
                    parent.RemoveChild(currentNode);
                else
                    currentNode.RemoveAll();
                LinkNodesWithLink(currentNode);

                if (CanUseLocalReferenceChanges)
                {
                    // Each later sibling's Number attribute is decreased by one to close the gap.
                    // For example, removing number 2 from 1,2,3,4 leaves 1,2,3. Convert.ToInt32
                    // throws if a Number value is not an integer.
                    while (nextSibling != null)
                    {
                        XmlAttributeCM num = nextSibling.GetAttributeNode("Number");
                        if (num != null)
                        {
                            num.Value = (Convert.ToInt32(num.Value) - 1).ToString();
                        }

                        nextSibling = nextSibling.NextSibling;
                    }
                }
            }
            else
            {
                if (currentNode.HasChildNodes)
                {
                    XmlNodeCM node = currentNode.FirstChild;
                    while (node != null)
                    {
                        XmlNodeCM next = node.NextSibling;
                        if (node.NodeType == XmlNodeType.Element)
                            PropagateDictionaryItemRemove(node, tempAnchor);
                        node = next;
                    }
                }
            }
        }

        private void PropagateDictionaryItemChange(XmlNodeCM currentNode, string newValue, string oldValue,
            CAnchor tempAnchor)
        {
            CAnchor anchor = GetRecordTempAnchor(currentNode);

            // The value is replaced only when the current text still equals oldValue, so a node
            // already edited to something else keeps its text.
            if (!anchor.IsEmpty() && anchor == tempAnchor && currentNode.InnerText.Equals(oldValue))
            {
                currentNode.InnerText = newValue;
                ChangeLinkedNodes(currentNode);
            }
            else
            {
                if (currentNode.HasChildNodes)
                {
                    foreach (XmlNodeCM node in currentNode.ChildNodes)
                    {
                        if (node.NodeType == XmlNodeType.Element)
                            PropagateDictionaryItemChange(node, newValue, oldValue, tempAnchor);
                    }
                }
            }
        }

        private void PropagateDictionaryAnchorRefChange(XmlNodeCM currentNode, XmlNodeCM newRefNode,
            CAnchor tempAnchor, CAnchor oldAnchorRef, CAnchor newAnchorRef)
        {
            CAnchor temp = GetRecordTempAnchor(currentNode);
            CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchorRef(currentNode, true);

            // Only nodes with the right temp anchor that either already refer to a record or are
            // the "no item" placeholder take part. Other nodes are searched for matching
            // descendants.
            if (!temp.IsEmpty() && temp == tempAnchor && (!anchor.IsEmpty() ||
                                                          XmlWithSchemaDocument.IsNoItemNode(currentNode)))
            {
                // A node that already refers to a different record than oldAnchorRef is left
                // unchanged and is not searched further.
                if (!((!anchor.IsEmpty() && anchor == oldAnchorRef) || XmlWithSchemaDocument.IsNoItemNode(currentNode)))
                    return;

                // A listener can cancel the change by returning false from FireReferenceChanging.
                // In that case the node is left untouched.
                if (!FireReferenceChanging(currentNode, newRefNode, oldAnchorRef, newAnchorRef))
                    return;

                // enableEvents is saved and restored in finally so that the bulk content copy
                // raises no per-node events, and an exception cannot leave events switched off.
                bool holdEvents = enableEvents; //prevent event generation for versioning
                try
                {
                    enableEvents = false;
                    //replace whole tree with new content
                    CopyContent(currentNode, newRefNode);
                }
                finally
                {
                    enableEvents = holdEvents;
                }

                // An empty anchor here means the node was the "no item" placeholder. After real
                // content is copied in, its placeholder flags and value are cleared.
                if (anchor.IsEmpty())
                {
                    currentNode.MustDie = false;
                    currentNode.NoItemNode = false;
                    currentNode.Value = null;
                }

                // The new anchor ref is set only after the copy, and the numbering is redone, so
                // the copied content does not overwrite them.
                XmlWithSchemaDocument.SetRecordAnchorRef(currentNode, newAnchorRef);
                NumberNodes(currentNode);

                // In partial mode the enclosing record is dropped from the loaded set, so its
                // changed subtree is treated as not fully loaded any more.
                if (IsPartialMode)
                {
                    XmlNodeCM subtreeNode = GetDictionaryRecordForNode(currentNode);
                    if (subtreeNode != null)
                        partialFullLoadedNodes.Remove(subtreeNode);
                }

                FireReferenceChanged(currentNode, newAnchorRef);
            }
            else
            {
                if (currentNode.HasChildNodes)
                {
                    foreach (XmlNodeCM node in currentNode.ChildNodes)
                    {
                        if (node.NodeType == XmlNodeType.Element)
                            PropagateDictionaryAnchorRefChange(node, newRefNode, tempAnchor, oldAnchorRef,
                                newAnchorRef);
                    }
                }
            }
        }

        private void PropagateDictionaryItemInsert(XmlNodeCM currentNode, XmlNodeCM insertedNode,
            CAnchor parentTempAnchor, int newNumber)
        {
            CAnchor anchor = GetRecordTempAnchor(currentNode);

            if (!anchor.IsEmpty() && anchor == parentTempAnchor)
            {
                // Each match gets its own clone of the inserted node, because one XmlNode can have
                // only one parent.
                XmlNodeCM nodeCopy = CloneNodeWithTempAttributes(insertedNode);

                if (FireNodeInserting(currentNode, nodeCopy))
                {
                    // Numbers are written by hand only in local-reference mode. Otherwise
                    // numbering is left to other code.
                    if (CanUseLocalReferenceChanges)
                        XmlWithSchemaDocument.AddXmlAttribute(nodeCopy, "Number", newNumber);

                    currentNode.AppendChild(nodeCopy);
                    FireNodeInserted(currentNode, nodeCopy);
                }
            }
            else
            {
                if (currentNode.HasChildNodes)
                {
                    foreach (XmlNodeCM node in currentNode.ChildNodes)
                    {
                        if (node.NodeType == XmlNodeType.Element)
                        {
                            PropagateDictionaryItemInsert(node, insertedNode, parentTempAnchor, newNumber);
                        }
                    }
                }
            }
        }

        private void PropagateDictionaryAnchorRefInsert(XmlNodeCM currentNode, XmlNodeCM insertedNode,
            CAnchor parentTempAnchor, CAnchor insertedAnchorRef, int newNumber)
        {
            CAnchor anchor = GetRecordTempAnchor(currentNode);

            if (!anchor.IsEmpty() && anchor == parentTempAnchor)
            {
                XmlNodeCM nodeWithSameValue = null;
                XmlAttributeCM numAttribute = null;

                // One attribute instance is made and attached to only one node: either the new
                // copy or the node that is moved back.
                if (CanUseLocalReferenceChanges)
                    numAttribute = CreateAttribute("Number", newNumber.ToString());

                // check for same node in children. refference could be readded
                foreach (XmlNodeCM child in currentNode.ChildNodes)
                {
                    CAnchor childRef = XmlWithSchemaDocument.GetRecordAnchorRef(child, true);

                    if (!childRef.IsEmpty() && childRef == insertedAnchorRef)
                    {
                        nodeWithSameValue = child;
                        break;
                    }
                }

                if (nodeWithSameValue == null)
                {
                    XmlNodeCM nodeCopy = CloneNodeWithTempAttributes(insertedNode);

                    if (FireNodeInserting(currentNode, nodeCopy))
                    {
                        // there can be a single 'NO ITEM' node. remove it
                        XmlNodeCM buff = currentNode.FirstChild;
                        if (buff != null && buff.NodeType == XmlNodeType.Element &&
                            XmlWithSchemaDocument.IsNoItemNode(buff))
                            RemoveChildNode(currentNode, buff, false);

                        if (numAttribute != null)
                            nodeCopy.Attributes.Append(numAttribute);

                        if (GetSchemaAttributeInternal(
                                GetSchemaElement(insertedNode), "Lanlara:ReadOnly", false))
                            XmlWithSchemaDocument.SetNodeChildrenReadOnly(nodeCopy, true, false);

                        currentNode.AppendChild(nodeCopy);
                        // LastChild is the copy that was just appended.
                        FireNodeInserted(currentNode, currentNode.LastChild);
                    }
                }
                else
                {
                    // Moving an existing child is a remove followed by an append. Insert and
                    // remove handling are switched off for that time so the move is not seen as a
                    // real delete and add. The finally block sets both flags to true, not back to
                    // their earlier values.
                    try
                    {
                        ProcessNodeInsertedEvents = false;
                        ProcessNodeRemovedEvents = false;
                        currentNode.RemoveChild(nodeWithSameValue);
                        currentNode.AppendChild(nodeWithSameValue);
                    }
                    finally
                    {
                        ProcessNodeInsertedEvents = true;
                        ProcessNodeRemovedEvents = true;
                    }

                    // add number attribute to the reinserted node
                    if (numAttribute != null)
                        nodeWithSameValue.Attributes.Append(numAttribute);
                }
            }
            else
            {
                foreach (XmlNodeCM child in currentNode.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        PropagateDictionaryAnchorRefInsert(child, insertedNode, parentTempAnchor, insertedAnchorRef,
                            newNumber);
                    }
                }
            }
        }

        private void PropagateDictionaryItemReplace(XmlNodeCM currentNode, XmlNodeCM replacedNode,
            CAnchor replacedNodeAnchor)
        {
            // ignore the parent node of sub dictionary elements (e.g. when replacing service, ignore 'Service' element)
            if (currentNode.ParentNode?.NodeType == XmlNodeType.Document)
            {
                string parentName = replacedNode.ParentNode?.Name;
                foreach (XmlNodeCM child in currentNode.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element
                        && !child.Name.Equals(parentName)
                        && XmlWithSchemaDocument.GetXmlAttribute(child, "IsDictionary", true))
                    {
                        PropagateDictionaryItemReplace(child, replacedNode, replacedNodeAnchor);
                    }
                }

                return;
            }

            // Nodes marked Imported come from another dictionary and are never rewritten here.
            if (currentNode.GetAttributeNode("Imported") != null) // from other dictionary, ex:OperPerTree in operator
                return;


            CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchorRef(currentNode, true);

            // traverse dictionaries and change nodes with refs to changed anchors
            if (!anchor.IsEmpty() && anchor == replacedNodeAnchor)
            {
                // Old children are cleared before the copy so the referencing node ends up as an
                // exact copy of the replaced record, then renumbered.
                RemoveAllChildren(currentNode);
                CopyContent(currentNode, replacedNode);
                NumberNodes(currentNode);
            }
            else
            {
                if (currentNode.HasChildNodes)
                {
                    foreach (XmlNodeCM node in currentNode.ChildNodes)
                    {
                        if (node.NodeType == XmlNodeType.Element)
                            PropagateDictionaryItemReplace(node, replacedNode, replacedNodeAnchor);
                    }
                }
            }
        }

        private void PropagateLocalDictionaryItemChange(XmlNodeCM currentNode, XmlNodeCM newValue, string oldValue,
            CAnchor tempAnchor, CAnchor anchorRef, CAnchor parentAnchor, bool checkTempAnchor)
        {
            CAnchor temp = GetRecordTempAnchor(currentNode);

            // The top-level call can skip the temp-anchor test through checkTempAnchor. Recursive
            // calls always pass true.
            if (!checkTempAnchor || (!temp.IsEmpty() && temp == tempAnchor))
            {
                CAnchor parRef = XmlWithSchemaDocument.GetRecordAnchor(currentNode.ParentNode, true);

                // An empty parentAnchor matches any parent. A non-empty one limits the change to
                // nodes whose parent record has that anchor.
                if (currentNode.InnerText.Equals(oldValue)
                    && ((!parentAnchor.IsEmpty() && (parentAnchor == parRef)) || (parentAnchor.IsEmpty()))
                   )
                {
                    //remove content
                    while (currentNode.FirstChild != null)
                        currentNode.RemoveChild(currentNode.FirstChild);

                    if (newValue.HasChildNodes)
                    {
                        foreach (XmlNodeCM inserted in newValue.ChildNodes)
                        {
                            XmlNodeCM nodeCopy = CloneNodeWithTempAttributes(inserted);
                            currentNode.AppendChild(nodeCopy);
                        }
                    }

                    if (GetSchemaAttributeInternal(
                            GetSchemaElement(currentNode.ParentNode), "Lanlara:ReadOnly",
                            false))
                        XmlWithSchemaDocument.SetNodeChildrenReadOnly(currentNode, true, false);

                    // check if it is mustfall node
                    XmlSchemaElement schema = GetSchemaElement(currentNode);
                    // An optional element that was a placeholder marked to be removed becomes a
                    // real item again once it has content.
                    if ((schema != null) && (schema.MinOccurs == 0) && XmlWithSchemaDocument.IsNoItemNode(currentNode)
                        && XmlWithSchemaDocument.IsMustDieNode(currentNode))
                    {
                        currentNode.MustDie = false;
                        currentNode.NoItemNode = false;
                        currentNode.Value = null;
                    }

                    // An empty anchorRef keeps the node's existing reference.
                    if (!anchorRef.IsEmpty())
                        XmlWithSchemaDocument.SetRecordAnchorRef(currentNode, anchorRef);

                    ChangeLinkedNodes(currentNode);
                    return;
                }
            }

            if (currentNode.HasChildNodes)
            {
                foreach (XmlNodeCM node in currentNode.ChildNodes)
                {
                    if (node.NodeType == XmlNodeType.Element)
                    {
                        PropagateLocalDictionaryItemChange(node, newValue, oldValue, tempAnchor, anchorRef, parentAnchor,
                            true);
                    }
                }
            }
        }

        #endregion

        #region UI labels' stuff

        /// <summary>
        /// For simple node. Generate name to be displayed in UI from xml node and its schema
        /// </summary>
        /// <param name="element">node whose name is necessary</param>
        /// <param name="schemaElement">node's schema element</param>
        /// <param name="markRequired">mark mandatory nodes</param>
        /// <returns>UI label</returns>
        public static string GetNodeUIName(XmlNodeCM element, XmlSchemaElement schemaElement,
            bool markRequired, string parentEntryDelimiter = null)
        {
            // NameEx is preferred. Only when it is missing does the code fall back to Name, with
            // useCaption set to false.
            bool useCaption = true; // to avoid inner text display for non-nameless nodes
            string name = XmlWithSchemaDocument.GetUserAttribute(schemaElement, "Lanlara:NameEx");
            if (string.IsNullOrEmpty(name))
            {
                name = XmlWithSchemaDocument.GetUserAttribute(schemaElement, "Lanlara:Name");
                useCaption = false;
            }

            return XmlWithSchemaDocument.GetNodeUINameByAttributeName(element, schemaElement, markRequired, name, false,
                false, useCaption, parentEntryDelimiter);
        }

        /// <summary>
        /// For simple node. Generate name to be displayed in UI from xml node and its schema
        /// </summary>
        /// <param name="element">node whose name is necessary</param>
        /// <param name="schemaElement">node's schema element</param>
        /// <param name="markRequired">mark mandatory nodes</param>
        /// <returns>UI label</returns>
        public string GetNodeUINameInternal(XmlNodeCM element, XmlSchemaElement schemaElement,
            bool markRequired, string parentEntryDelimiter = null)
        {
            bool useCaption = true; // to avoid inner text display for non-nameless nodes
            string name = GetSchemaAttributeInternal(schemaElement, "Lanlara:NameEx");
            if (string.IsNullOrEmpty(name))
            {
                name = GetSchemaAttributeInternal(schemaElement, "Lanlara:Name");
                useCaption = false;
            }

            return GetNodeUINameByAttributeNameInternal(element, schemaElement, markRequired, name, false, false,
                useCaption, parentEntryDelimiter);
        }

        /// <summary>
        /// For simple node. Generate name to be displayed in UI from xml node and its schema
        /// </summary>
        /// <param name="element">node whose name is necessary</param>
        /// <param name="schemaElement">node's schema element</param>
        /// <param name="markRequired">mark mandatory nodes</param>
        /// <returns>UI label</returns>
        public string GetNodeUINameInternal(XmlNodeCM element, XmlSchemaElement schemaElement,
            bool markRequired, bool useViewConverter, string parentEntryDelimiter = null)
        {
            bool useCaption = true; // to avoid inner text display for non-nameless nodes
            string name = GetSchemaAttributeInternal(schemaElement, "Lanlara:NameEx");
            if (string.IsNullOrEmpty(name))
            {
                name = GetSchemaAttributeInternal(schemaElement, "Lanlara:Name");
                useCaption = false;
            }

            return GetNodeUINameByAttributeNameInternal(element, schemaElement, markRequired, name, false,
                useViewConverter, useCaption, parentEntryDelimiter);
        }

        /// <summary>
        /// retunrs name in UI from xml node and its schema
        /// </summary>
        /// <param name="element">node whose caption is necessary</param>
        /// <param name="schemaElement">node's schema element</param>
        /// <param name="markRequired">mark mandatory nodes</param>
        /// <returns>UI caption</returns>
        public static string GetNodeUICaption(XmlNodeCM element, XmlSchemaElement schemaElement, bool markRequired = false,
            string parentEntryDelimiter = null)
        {
            bool useCaption = true; // to avoid inner text display for non-nameless nodes
            string caption = XmlWithSchemaDocument.GetUserAttribute(schemaElement, "Lanlara:CaptionEx");
            if (string.IsNullOrEmpty(caption))
            {
                caption = XmlWithSchemaDocument.GetUserAttribute(schemaElement, "Lanlara:Caption");
                useCaption = false;
            }
            return XmlWithSchemaDocument.GetNodeUINameByAttributeName(element, schemaElement, markRequired, caption,
                false, false, useCaption, parentEntryDelimiter);
        }

        public static string GetNodeUIIdentity(XmlNodeCM element, XmlSchemaElement schemaElement, bool markRequired)
        {
            string identity = XmlWithSchemaDocument.GetUserAttribute(schemaElement, "Lanlara:Identity");
            if (!string.IsNullOrEmpty(identity))
                identity = string.Format("{{{0}}}", identity);
            return XmlWithSchemaDocument.GetNodeUINameByAttributeName(element, schemaElement, markRequired, identity, false,
                false, false, null);
        }

        /// <summary>
        /// For simple node. Generate name to be displayed in UI from xml node and its schema
        /// </summary>
        /// <param name="element">node whose name is necessary</param>
        /// <param name="schemaElement">node's schema element</param>
        /// <param name="markRequired">mark mandatory nodes</param>
        /// <returns>UI label</returns>
        public static string GetNodeUIName(XmlNodeCM element, XmlSchemaElement schemaElement,
            bool markRequired, bool useValueViewConverter)
        {
            string name = XmlWithSchemaDocument.GetUserAttribute(schemaElement, "Lanlara:Name");
            return XmlWithSchemaDocument.GetNodeUINameByAttributeName(element, schemaElement, markRequired, name, false,
                useValueViewConverter, false, null);
        }

        /// <summary>
        /// Get Caption from schema, using all aux rules. Used for tree design.
        /// </summary>
        /// <param name="schemaElement">schema element</param>
        /// <param name="markRequired">mark mandatory nodes</param>
        /// <returns>caption</returns>
        public static string GetCaption(XmlSchemaElement schemaElement, bool markRequired = false)
        {
            if (schemaElement == null)
                return "";

            // The schema element's own name is the fallback when it has no Caption attribute, so
            // the result is never empty for a non-null element.
            string caption = XmlWithSchemaDocument.GetSchemaAttribute(schemaElement, "Lanlara:Caption", schemaElement.Name);
            caption = XmlWithSchemaDocument.GetNodeUINameWithReplacedResource(caption);

            if (markRequired)
            {
                // Required elements get the prefix "* ". For example, a required Port is shown as
                // "* Port".
                if (XmlWithSchemaDocument.GetSchemaAttribute(schemaElement, "Lanlara:Required", false))
                    return "* " + caption;
            }

            return caption;
        }

        public string GetCaptionInternal(XmlSchemaElement schemaElement, bool markRequired)
        {
            if (schemaElement == null)
                return "";

            string caption = GetSchemaAttributeInternal(schemaElement, "Lanlara:Caption",
                schemaElement.Name);
            caption = XmlWithSchemaDocument.GetNodeUINameWithReplacedResource(caption);

            if (markRequired)
            {
                if (GetSchemaAttributeInternal(schemaElement, "Lanlara:Required", false))
                    return "* " + caption;
            }

            return caption;
        }

        /// <summary>
        /// for simple node. generate name to be displayed in ui from xml node and its schema
        /// </summary>
        /// <param name="element">node whose name is necessary</param>
        /// <param name="schemaElement">node's schema element</param>
        /// <param name="markRequired">mark mandatory nodes</param>
        /// <returns>UI label</returns>
        public static string GetNodeUINameByAttributeName2(XmlNodeCM element, XmlSchemaElement schemaElement,
            bool markRequired, string name, bool useCaption)
        {
            // This public wrapper is the only path that passes true in the sixth position. The
            // other wrappers pass false there.
            return GetNodeUINameByAttributeNameInternal(element, schemaElement, markRequired, name, useCaption,
                true, false, false, null);
        }

        private static string GetNodeUINameByAttributeName(XmlNodeCM element, XmlSchemaElement schemaElement,
            bool markRequired, string name, bool useCaption, bool useValueViewConverter, bool allowMultipleReplaceValues, string parentEntryDelimiter)
        {
            return GetNodeUINameByAttributeNameInternal(element, schemaElement, markRequired, name, useCaption,
                false, useValueViewConverter, allowMultipleReplaceValues, parentEntryDelimiter);
        }

        private string GetNodeUINameByAttributeNameInternal(XmlNodeCM element, XmlSchemaElement schemaElement,
            bool markRequired, string name, bool useCaption, bool useValueViewConverter, bool allowMultipleReplaceValues, string parentEntryDelimiter)
        {
            return GetNodeUINameByAttributeNameInternalInternal(element, schemaElement, markRequired, name, useCaption,
                false, useValueViewConverter, allowMultipleReplaceValues, parentEntryDelimiter);
        }

        #endregion

    } // class XmlWithSchemaDocument
} // namespace Lanlara.Xml
