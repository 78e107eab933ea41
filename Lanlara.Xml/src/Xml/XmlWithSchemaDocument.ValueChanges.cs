/*
 * Edits a schema-backed XML document while keeping its change-tracking state consistent. It covers
 * moving siblings, setting values, generating automatic values and indexes, cleaning cloned
 * subtrees, text search, undo, anchor reference bookkeeping, value import and default child
 * creation. Value changes go through SetInnerText, which validates uniqueness and lets
 * FireNodeChanging veto or rewrite the value. It then records an undo entry and updates local
 * dictionaries, linked nodes and anchor state before raising FireNodeChanged. The methods share
 * the Modified flag, changedAnchors, removedAnchors, removedAnchorsDictionaries, changedWOAnchors,
 * undoValues, refsToAnchor and document.anchorsToNodes, and most recursive walks visit element
 * children only, skipping nodes that hold an anchor reference.
 */
namespace Lanlara.Xml
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.XPath;
    using Lanlara.ConfigMaster.Attributes;

    public partial class XmlWithSchemaDocument
    {
        #region Move

        /// <summary>
        /// Reorders movedChild so it sits directly before beforeChild under their shared parent,
        /// then lets local dictionary processing react. With setModified false, the move happens
        /// but the Modified flag and all anchor tracking lists are put back to their prior contents
        /// afterwards.
        /// </summary>
        public void MoveChildBefore(XmlNodeCM movedChild, XmlNodeCM beforeChild, bool setModified = true)
        {
            // Nothing happens unless both nodes exist and already share the same parent; moving
            // between parents is not supported here.
            if (movedChild == null || beforeChild == null || movedChild.ParentNode != beforeChild.ParentNode)
            {
                return;
            }
            var parentNode = movedChild.ParentNode;
            if (parentNode != null)
            {
                // Captured before the move because a parent's InnerText concatenates its
                // descendants' text in document order, so reordering children can change it;
                // ProcessLocalDictionaryChanges receives this as the previous value.
                string oldValue = parentNode.InnerText;

                // Snapshots of the tracking state are taken as copies, so later edits to the live
                // collections do not alter them.
                var before_Modified = Modified;
                var before_changedAnchors = new List<CAnchor>(changedAnchors);
                var before_removedAnchors = new List<CAnchor>(removedAnchors);
                var before_removedAnchorsDictionaries = new Dictionary<CAnchor, string>(removedAnchorsDictionaries);
                try
                {
                    // The child is detached first and then reinserted relative to beforeChild; the
                    // parent keeps the same set of children, only their order changes.
                    parentNode.RemoveChild(movedChild);
                    parentNode.InsertBefore(movedChild, beforeChild);
                    // Runs after the node is in its new place so dictionary processing sees the
                    // final order.
                    ProcessLocalDictionaryChanges(parentNode, movedChild, oldValue, false);
                    if (setModified)
                    {
                        Modified = true;
                    }
                }
                finally
                {
                    // Restoring in finally means a move requested without modification leaves
                    // Modified, changedAnchors, removedAnchors and removedAnchorsDictionaries as
                    // they were even if dictionary processing throws partway.
                    if (!setModified)
                    {
                        Modified = before_Modified;
                        changedAnchors.Clear();
                        changedAnchors.AddRange(before_changedAnchors);
                        removedAnchors.Clear();
                        removedAnchors.AddRange(before_removedAnchors);
                        // The field is replaced by a fresh dictionary built from the snapshot
                        // instead of being cleared and refilled.
                        removedAnchorsDictionaries = new Dictionary<CAnchor, string>(before_removedAnchorsDictionaries);
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of MoveChildBefore that places movedChild directly after afterChild, with the
        /// same guard, snapshot and restore behaviour when setModified is false.
        /// </summary>
        public void MoveChildAfter(XmlNodeCM movedChild, XmlNodeCM afterChild, bool setModified = true)
        {
            if (movedChild == null || afterChild == null || movedChild.ParentNode != afterChild.ParentNode)
            {
                return;
            }
            var parentNode = movedChild.ParentNode;
            if (parentNode != null)
            {
                string oldValue = parentNode.InnerText;

                var before_Modified = Modified;
                var before_changedAnchors = new List<CAnchor>(changedAnchors);
                var before_removedAnchors = new List<CAnchor>(removedAnchors);
                var before_removedAnchorsDictionaries = new Dictionary<CAnchor, string>(removedAnchorsDictionaries);
                try
                {
                    parentNode.RemoveChild(movedChild);
                    parentNode.InsertAfter(movedChild, afterChild);
                    ProcessLocalDictionaryChanges(parentNode, movedChild, oldValue, false);
                    if (setModified)
                    {
                        Modified = true;
                    }
                }
                finally
                {
                    if (!setModified)
                    {
                        Modified = before_Modified;
                        changedAnchors.Clear();
                        changedAnchors.AddRange(before_changedAnchors);
                        removedAnchors.Clear();
                        removedAnchors.AddRange(before_removedAnchors);
                        removedAnchorsDictionaries = new Dictionary<CAnchor, string>(before_removedAnchorsDictionaries);
                    }
                }
            }
        }
        #endregion


        #region Set property/value and propagate modification

        /// <summary>
        /// Central value setter: trims the value for the schema, checks identity and unique
        /// constraints, asks FireNodeChanging for permission, pushes an undo entry, writes the
        /// text, then updates dictionaries, links and anchor tracking and raises FireNodeChanged.
        /// setModified false keeps a clean document clean; addToUndo false is used by Undo so
        /// restoring does not push a new entry.
        /// </summary>
        public void SetInnerText(XmlNodeCM node, string newValue, bool setModified = true, bool addToUndo = true)
        {
            // An unchanged value is a no-op: no validation, events, undo entry or tracking
            // updates.
            if (!node.InnerText.Equals(newValue))
            {
                // Element nodes act as their own owner; any other node type, such as text, is
                // handled through its parent element, which is used for schema lookup, events,
                // undo and anchors.
                var parent = node.NodeType == XmlNodeType.Element ? node : node.ParentNode;
                // The old text is taken from the node being written, not from the owning element.
                string oldValue = node.InnerText;
                if (parent != null)
                {
                    // Trimming happens before the uniqueness checks, so the checks and the stored
                    // text use the same trimmed value.
                    newValue = TrimStringValue(GetSchemaElement(parent), newValue);

                    // Identity and unique constraint violations are reported through
                    // MessagesGUI.ThrowMessage with the element's caption; the unique check also
                    // names the conflicting entry in the formatted message.
                    if (!CheckIdentityUniqueness(parent, newValue))
                    {
                        MessagesGUI.ThrowMessage("IdentityViolationError", GetCaption(GetSchemaElement(parent),false));
                    }
                    var duplicateName = CheckUniqueness(parent, newValue);
                    if (duplicateName != null)
                    {
                        string strMsgError = string.Format(Messages.Get("UniqueViolationError"),GetCaption(GetSchemaElement(parent),false), duplicateName);
                        MessagesGUI.ThrowMessage(strMsgError);
                    }

                    // FireNodeChanging takes the value by reference, so handlers may rewrite it; a
                    // false result cancels the change and nothing further runs.
                    if (FireNodeChanging(parent, ref newValue, setModified))
                    {
                        if (addToUndo)
                        {
                            // The undo entry is keyed by the owning element and holds the text as
                            // it was before this call.
                            undoValues.Push(new Pair<XmlNodeCM, UndoInformation>(parent, new UndoInformation(oldValue)));
                        }
                        node.InnerText = newValue;
                        // Taken after the write but before Modified is touched here, so the final
                        // block can tell whether the document was clean on entry.
                        var before_Modified = Modified;

                        if (setModified)
                        {
                            Modified = true;
                        }

                        // Follow-up order: local dictionary bookkeeping, anchor identity links for
                        // the record (the owner's parent), linked node updates, and only then the
                        // NodeChanged event, so listeners see consistent state.
                        ProcessLocalDictionaryChanges(parent, parent, oldValue, false);
                        LinkNodesWithAnchorIdentity(parent.ParentNode, true);
                        ChangeLinkedNodes(parent);
                        ChangeLinkedNode(parent);

                        FireNodeChanged(parent);

                        // A non-empty record anchor means the edited value belongs to an anchored
                        // record, which drives reference propagation; otherwise only the
                        // containing dictionary's name is recorded in changedWOAnchors.
                        CAnchor anc = GetRecordAnchor(parent);
                        if (!anc.IsEmpty())
                        {
                            var dict = GetSchemaElement(parent.ParentNode);
                            if (dict != null)
                            {
                                var identityNode = GetIdentityNode(parent.ParentNode, dict);
                                // Only when the edited element is the record's identity node are
                                // anchors created through this record's identity revisited.
                                if (identityNode == parent)
                                {
                                    if (createdByAnchorIdentityAnchor.ContainsKey(anc))
                                    {
                                        // Anchors to drop are collected first so the collection
                                        // being enumerated is not modified during the loop.
                                        var anchorsToRemove = new List<CAnchor>();
                                        foreach (CAnchor crAnc in createdByAnchorIdentityAnchor[anc])
                                        {
                                            HashSet<XmlNodeCM> refsToCrAnc;
                                            if (refsToAnchor.TryGetValue(crAnc, out refsToCrAnc))
                                            {
                                                // An anchor created by identity whose reference set
                                                // exists but is empty is no longer used, so it is
                                                // removed from changedAnchors and from the
                                                // created-by list; anchors with no entry in
                                                // refsToAnchor are left alone.
                                                if (refsToCrAnc.Count == 0)
                                                {
                                                    changedAnchors.Remove(crAnc);
                                                    anchorsToRemove.Add(crAnc);
                                                }
                                            }
                                        }
                                        foreach (CAnchor remAnc in anchorsToRemove)
                                        {
                                            createdByAnchorIdentityAnchor[anc].Remove(remAnc);
                                        }
                                    }
                                }
                            }

                            // The temporary anchor is read once here and captured by the callback
                            // together with the new and old values.
                            CAnchor tempAnchor = GetRecordTempAnchor(parent);
                            // Each node reached by PropagateRecordModification for this anchor
                            // gets PropagateDictionaryItemChange with the same new value, old
                            // value and temporary anchor.
                            PropagateRecordModification(anc, changedNode =>
                            {
                                PropagateDictionaryItemChange(changedNode, newValue, oldValue, tempAnchor);
                            });
                            // The record anchor is marked changed after propagation.
                            changedAnchors.Add(anc);
                        }
                        else
                        {
                            XmlNodeCM dictionary = GetDictionaryForNode(parent, GetSchemaElement(parent));
                            if (dictionary != null)
                            {
                                changedWOAnchors.Add(dictionary.Name);
                            }
                        }
                        // With setModified true the document ends modified. Otherwise, if it was
                        // clean before this call, Modified is reset to false in case any follow-up
                        // step set it; a document that was already modified stays so.
                        if (setModified)
                        {
                            Modified = true;
                        }
                        else if (!before_Modified)
                        {
                            Modified = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recursively gives a subtree fresh identities. Temporary anchors are set when requested,
        /// and elements whose schema has Lanlara:AutoAnchor get a new record anchor registered in
        /// document.anchorsToNodes. assignAnchorsInsideReferences controls whether elements
        /// carrying an anchor reference also get new anchors.
        /// </summary>
        private void AssignNewAnchors(XmlNodeCM node, 
            bool assignTempAnchors, 
            bool assignAnchorsInsideReferences, 
            bool removeOldAnchorFromList = true)
        {
            if (assignTempAnchors)
            {
                SetRecordTempAnchor(node, CAnchor.CreateNew());
            }
            if (GetSchemaAttributeInternal(GetSchemaElement(node), "Lanlara:AutoAnchor", false))
            {
                // An element with a non-empty anchor reference keeps its anchor unless
                // assignAnchorsInsideReferences is set.
                if (assignAnchorsInsideReferences || GetRecordAnchorRef(node, false) == CAnchor.Empty())
                {
                    CAnchor newAnchor = CAnchor.CreateNew();
                    CAnchor oldAnchor = GetRecordAnchor(node);
                    // When requested, the old anchor's entry is dropped from the lookup so it no
                    // longer maps to this node before the new anchor is mapped.
                    if (removeOldAnchorFromList && !oldAnchor.IsEmpty())
                    {
                        document.anchorsToNodes.Remove(oldAnchor);
                    }
                    document.anchorsToNodes[newAnchor] = node;
                    SetRecordAnchor(node, newAnchor);
                }
            }
            if (node.HasChildNodes)
            {
                foreach (XmlNodeCM child in node.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        CAnchor anchorRef = GetRecordAnchorRef(child);
                        // Recursion always continues into element children, but temporary anchors
                        // stop at the first child holding an anchor reference and are not passed
                        // into that branch.
                        AssignNewAnchors(child, 
                            assignTempAnchors && anchorRef.IsEmpty(), 
                            assignAnchorsInsideReferences, 
                            removeOldAnchorFromList);
                    }
                }
            }
        }

        /// <summary>
        /// Fills values for elements marked Lanlara:AutoGenerate in this node and, when forChild is
        /// set, in schema-known element children, skipping children that hold an anchor reference.
        /// </summary>
        private void AssignNewAutoGenerated(XmlNodeCM node, XmlSchemaElement nodeSchema, bool forChild)
        {
            // Values are written directly to InnerText, bypassing SetInnerText, so no validation,
            // events, undo entries or tracking changes occur.
            AssignNewAutoGeneratedHelper(node, nodeSchema, false);
            if (forChild && node.HasChildNodes)
            {
                var children = GetSchemaChildrenDictionaryInternal(nodeSchema);
                if (children.Count > 0)
                {
                    foreach (XmlNodeCM child in node.ChildNodes)
                    {
                        XmlSchemaElement childSchema;
                        // Only element children whose name is a key in the schema's child
                        // dictionary are visited, each with its own schema element.
                        if (child.NodeType == XmlNodeType.Element && children.TryGetValue(child.Name, out childSchema))
                        {
                            CAnchor childRecordAnchor = GetRecordAnchorRef(child);
                            if (childRecordAnchor.IsEmpty())
                            {
                                AssignNewAutoGenerated(child, childSchema, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Produces a value for a simple-typed element whose schema sets Lanlara:AutoGenerate to
        /// true. Integer types get a random number, DateTime gets the current local time, and
        /// anything else gets a new GUID string.
        /// </summary>
        private void AssignNewAutoGeneratedHelper(XmlNodeCM node, XmlSchemaElement nodeSchema, bool setInnerText = true)
        {
            if (nodeSchema != null && GetSchemaAttributeInternal(nodeSchema, "Lanlara:AutoGenerate", false))
            {
                var curType = CheckSchemaSimpleType(nodeSchema);
                if (curType != null)
                {
                    var datatype = curType.Datatype;
                    Type valueType = datatype.ValueType;
                    string value;
                    if (IsIntType(valueType))
                    {
                        // Random.Next returns a non-negative int, so generated integers are never
                        // negative.
                        value = Convert.ToString(rand.Next());
                    }
                    else if (valueType == typeof(DateTime))
                    {
                        // The "g" format is the culture's general short date and short time, for
                        // example a date followed by hours and minutes without seconds.
                        value = DateTime.Now.ToString("g");
                    }
                    else
                    {
                        value = Guid.NewGuid().ToString();
                    }
                    // When setInnerText is true the value goes through SetInnerText with its
                    // default flags, so it is validated, can be vetoed and is undoable; otherwise
                    // it is written directly.
                    if (setInnerText)
                    {
                        SetInnerText(node, value);
                    }
                    else
                    {
                        node.InnerText = value;
                    }
                }
            }
        }

        /// <summary>
        /// Applies automatic index generation to this node and, if forChild is set, recursively to
        /// element children whose schema has no Lanlara:AnchorRef attribute.
        /// </summary>
        private void AssignNewAutoGeneratedIndexes(XmlNodeCM node, bool forChild)
        {
            XmlSchemaElement nodeSchema = GetSchemaElement(node);
            AssignNewAutoGeneratedIndexes(node, nodeSchema);
            if (forChild && node.HasChildNodes)
            {
                foreach (XmlNodeCM child in node.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        var childElementSchema = GetSchemaElement(child);
                        // Here recursion is cut by the child's schema attribute, not by the node's
                        // record anchor reference as in AssignNewAutoGenerated.
                        if (!HasSchemaAttributeInternal(childElementSchema, "Lanlara:AnchorRef"))
                        {
                            AssignNewAutoGeneratedIndexes(child, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Assigns the next index to an integer element whose schema has Lanlara:AutoGenerateIndex.
        /// The sibling values are collected across its dictionary, and the value is written through
        /// SetInnerText, so it is validated, raises events and is undoable.
        /// </summary>
        private void AssignNewAutoGeneratedIndexes(XmlNodeCM node, XmlSchemaElement nodeSchema)
        {
            if (nodeSchema != null && HasSchemaAttributeInternal(nodeSchema, "Lanlara:AutoGenerateIndex"))
            {
                var curType = CheckSchemaSimpleType(nodeSchema);
                if (curType != null)
                {
                    var datatype = curType.Datatype;
                    Type valueType = datatype.ValueType;
                    if (IsIntType(valueType))
                    {
                        var dictionary = GetDictionaryForNode(node,nodeSchema, false);
                        if (dictionary != null)
                        {
                            // The attribute value is split on '|': the first part is the starting
                            // index and the second, compared case-insensitively to "true", selects
                            // gap-filling mode. For example "5|true" starts at 5 and fills gaps; a
                            // single part leaves the start at 0 and uses next-after-last mode.
                            // Convert.ToInt32 throws FormatException on a non-numeric first part.
                            string[] options = GetSchemaAttributeInternal(nodeSchema, "Lanlara:AutoGenerateIndex", null).Split('|');

                            int initialValue = 0;
                            bool loadIndexesFromDictionary = false;
                            if (options.Length > 1)
                            {
                                initialValue = Convert.ToInt32(options[0]);
                                loadIndexesFromDictionary = options[1].ToLower() == "true";
                            }

                            XmlNodeCM dictionaryRecord = GetDictionaryRecordForNode(node);
                            string strPath = GetFullNodePath(node, true);
                            var nodes = new List<XmlNodeCM>();

                            // The node's full path is split on both backslash and slash so either
                            // separator works.
                            List<string> pathList = new List<string>(strPath.Split(new[] { '\\', '/' }));
                            XmlNodeCM dictionaryForParent = GetDictionaryForNode(node.ParentNode, GetSchemaParent(nodeSchema), true);

                            // If the node's dictionary differs from its parent's, the search
                            // starts from the node's dictionary record and the first three path
                            // segments are dropped; otherwise it starts from the dictionary itself
                            // with two dropped. The rest is resolved from that root by
                            // GetNodesBySchemaPath into nodes.
                            if (dictionary != dictionaryForParent)
                            {
                                for (int i = 0; i < 3 && pathList.Count > 0; i++)
                                {
                                    pathList.RemoveAt(0);
                                }
                                GetNodesBySchemaPath(dictionaryRecord, pathList.ToArray(), nodes);
                            }
                            else
                            {
                                for (int i = 0; i < 2 && pathList.Count > 0; i++)
                                {
                                    pathList.RemoveAt(0);
                                }
                                GetNodesBySchemaPath(dictionary, pathList.ToArray(), nodes);
                            }

                            if (!loadIndexesFromDictionary)
                            {
                                // Next-after-last mode: the last non-empty value in collection
                                // order plus one is used. For texts "1", "4" and "" the scan skips
                                // "" and picks 4 + 1 = 5; with no non-empty values the start value
                                // is used.
                                for (int i = nodes.Count - 1; i >= 0; i--)
                                {
                                    if (!string.IsNullOrEmpty(nodes[i].InnerText))
                                    {
                                        initialValue = Convert.ToInt32(nodes[i].InnerText) + 1;
                                        break;
                                    }
                                }
                                SetInnerText(node, Convert.ToString(initialValue));
                            }
                            else
                            {
                                // Gap-filling mode: every existing value is collected and the
                                // maximum tracked, starting from the start value.
                                var indexesAll = new HashSet<int>();
                                int maxIndex = initialValue;
                                foreach (XmlNodeCM attrNode in nodes)
                                {
                                    if (!string.IsNullOrEmpty(attrNode.InnerText))
                                    {
                                        int attrSchemaIndex = Convert.ToInt32(attrNode.InnerText);
                                        if (attrSchemaIndex > maxIndex)
                                        {
                                            maxIndex = attrSchemaIndex;
                                        }
                                        indexesAll.Add(attrSchemaIndex);
                                    }
                                }

                                // The smallest unused number from the start value up to max + 1 is
                                // chosen. With start 1 and existing {1, 2, 4}, max is 4 and the
                                // scan picks 3; with {1, 2, 3} it picks 4, since max + 1 exceeds
                                // every collected value. Values below the start are never chosen.
                                for (int i = initialValue; i <= maxIndex + 1; i++)
                                {
                                    if (!indexesAll.Contains(i))
                                    {
                                        SetInnerText(node, Convert.ToString(i));
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears automatically generated integer indexes on this node and, with forChild, on
        /// element children whose schema lacks Lanlara:AnchorRef, using the same recursion rule as
        /// AssignNewAutoGeneratedIndexes.
        /// </summary>
        private void CleanAutoGeneratedIndexes(XmlNodeCM node, bool forChild)
        {
            XmlSchemaElement nodeSchema = GetSchemaElement(node);
            // The node's own index is cleared by direct assignment, without validation, events or
            // undo.
            CleanAutoGeneratedIndexes(node, nodeSchema, false);
            if (forChild && node.HasChildNodes)
            {
                foreach (XmlNodeCM child in node.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        var childElementSchema = GetSchemaElement(child);
                        if (!HasSchemaAttributeInternal(childElementSchema, "Lanlara:AnchorRef"))
                        {
                            CleanAutoGeneratedIndexes(child, true);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Empties the text of an integer element marked Lanlara:AutoGenerateIndex, either through
        /// SetInnerText or directly, depending on setInnerText.
        /// </summary>
        private void CleanAutoGeneratedIndexes(XmlNodeCM node, XmlSchemaElement nodeSchema, bool setInnerText = true)
        {
            if (nodeSchema != null && HasSchemaAttributeInternal(nodeSchema, "Lanlara:AutoGenerateIndex"))
            {
                var curType = CheckSchemaSimpleType(nodeSchema);
                if (curType != null)
                {
                    var datatype = curType.Datatype;
                    Type valueType = datatype.ValueType;
                    if (IsIntType(valueType))
                    {
                        if (setInnerText)
                        {
                            SetInnerText(node, "");
                        }
                        else
                        {
                            node.InnerText = "";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies Lanlara:CleanAfterClone handling across a subtree. The node named
        /// ignoreNodeName, compared case-insensitively, is not cleaned itself, but its schema-known
        /// element children are still visited.
        /// </summary>
        private void CleanCloneNodesWithCleanAttribute(XmlNodeCM node, bool forChild, XmlSchemaElement nodeSchema, string ignoreNodeName)
        {
            // A null or empty ignoreNodeName means every visited node is cleaned.
            if (string.IsNullOrEmpty(ignoreNodeName) || !node.Name.Equals(ignoreNodeName, StringComparison.OrdinalIgnoreCase))
            {
                CleanCloneNodesWithCleanAttribute(node, nodeSchema, false);
            }
            if (forChild && node.HasChildNodes)
            {
                var children = GetSchemaChildrenDictionaryInternal(nodeSchema);
                if (children.Count > 0)
                {
                    // The children are copied to a list first because cleaning a reference child
                    // removes it and appends a replacement, which would disturb a live child
                    // enumeration.
                    foreach (XmlNodeCM child in new List<XmlNodeCM>(node.ChildNodes))
                    {
                        XmlSchemaElement childSchema;
                        if (child.NodeType == XmlNodeType.Element && children.TryGetValue(child.Name, out childSchema))
                        {
                            CleanCloneNodesWithCleanAttribute(child, true, childSchema, ignoreNodeName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads Lanlara:CleanAfterClone, case-insensitively parsed into CleanAfterCloneOptions.
        /// For simple types, Default writes the schema default value and Clear empties the text;
        /// for complex types, Clear replaces a reference item with a placeholder. Unparseable
        /// values do nothing.
        /// </summary>
        private void CleanCloneNodesWithCleanAttribute(XmlNodeCM node, XmlSchemaElement nodeSchema, bool setInnerText = true)
        {
            if (nodeSchema != null)
            {
                string strCleanType = GetSchemaAttributeInternal(nodeSchema, "Lanlara:CleanAfterClone", null);
                if (strCleanType != null && !string.IsNullOrEmpty(strCleanType))
                {
                    SchemeAttributes.CleanAfterCloneOptions option;
                    if (Enum.TryParse(strCleanType, true, out option))
                    {
                        var curType = CheckSchemaSimpleType(nodeSchema);
                        if (curType != null)
                        {
                            switch (option)
                            {
                                case SchemeAttributes.CleanAfterCloneOptions.Default:
                                    {
                                        // Under Default an element without a schema default value
                                        // keeps its cloned text.
                                        string defVal = nodeSchema.DefaultValue;
                                        if (defVal != null)
                                        {
                                            if (setInnerText)
                                            {
                                                SetInnerText(node, defVal);
                                            }
                                            else
                                            {
                                                node.InnerText = defVal;
                                            }
                                        }
                                    }
                                    break;
                                case SchemeAttributes.CleanAfterCloneOptions.Clear:
                                    {
                                        if (setInnerText)
                                        {
                                            SetInnerText(node, "");
                                        }
                                        else
                                        {
                                            node.InnerText = "";
                                        }
                                    }
                                    break;
                            }
                        }
                        var complexType = CheckSchemaComplexType(nodeSchema);
                        if (complexType != null)
                        {
                            switch (option)
                            {
                                case SchemeAttributes.CleanAfterCloneOptions.Clear:
                                    {
                                        if (HasSchemaAttributeInternal(nodeSchema, "Lanlara:AnchorRef"))
                                        {
                                            // The parent is saved before RemoveNode detaches the
                                            // node. The placeholder from
                                            // CreateFakeRefCollectionItem is appended at the end
                                            // of the parent's children, not at the removed node's
                                            // position, and is not attached if the node had no
                                            // parent.
                                            var parent = node.ParentNode;
                                            RemoveNode(node);
                                            var fake = CreateFakeRefCollectionItem(nodeSchema);
                                            if (parent != null)
                                            {
                                                parent.AppendChild(fake);
                                            }
                                        }
                                    }
                                    break;
                                // Any option other than Clear leaves complex-typed elements
                                // unchanged.
                                default:
                                    {
                                        return;
                                    }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empties the Anchor of this node and, recursively, of its element children. Children
        /// holding an anchor reference, and their subtrees, are skipped unless
        /// cleanAnchorsInsideReferences is set. document.anchorsToNodes is not updated here.
        /// </summary>
        private void CleanAnchorForNodes(XmlNodeCM node, bool cleanAnchorsInsideReferences)
        {
            node.Anchor = CAnchor.Empty();
            if (node.HasChildNodes)
            {
                foreach (XmlNodeCM child in node.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        CAnchor anchorRef = GetRecordAnchorRef(child);
                        if (anchorRef.IsEmpty() || cleanAnchorsInsideReferences)
                        {
                            CleanAnchorForNodes(child, cleanAnchorsInsideReferences);
                        }
                    }
                }
            }
        }
        #endregion
            #region Find

        /// <summary>
        /// Depth-first text search starting at forcedCurrentNode, or at the search context's
        /// current node when that is null. The node itself is tested first, then its children in
        /// order, and the first accepted match is returned. Null means nothing was found.
        /// </summary>
        public XmlNodeCM FindNodeByText(SearchContext searchContext, XmlNodeCM forcedCurrentNode)
        {
            XmlNodeCM results = null;
            XmlNodeCM node = forcedCurrentNode ?? searchContext.currentNode;
            string text = searchContext.findingText;
            FindMode mode = searchContext.findMode;

            if (node != null)
            {
                XmlSchemaElement nodeSchema = GetSchemaElement(node);

                // Each enabled FindMode flag tests a different source: the schema annotation, the
                // node's own Value, and the schema caption or name. Any one match marks this node
                // as found.
                if ((mode & FindMode.FindInAnnotations) == FindMode.FindInAnnotations)
                {
                    string currentAnnot = GetAnnotation(node, nodeSchema);

                    if (!string.IsNullOrEmpty(currentAnnot) && CheckTextForFind(currentAnnot, text, mode))
                    {
                        results = node;
                    }
                }

                if ((mode & FindMode.FindInNodes) == FindMode.FindInNodes && node.Value != null && CheckTextForFind(node.Value, text, mode))
                {
                    results = node;
                }

                if ((mode & FindMode.FindInNames) == FindMode.FindInNames)
                {
                    string nodeCaptionOrName = GetCaptionOrName(nodeSchema);
                    if (CheckTextForFind(nodeCaptionOrName, text, mode))
                    {
                        results = node;
                    }
                }

                // Only when this node does not match are children searched, so a matching node
                // hides matches below it.
                if (results == null)
                {
                    XmlNodeCM child = node.FirstChild;
                    while (child != null)
                    {
                        var nextChild = child;

                        XmlSchemaElement childSchema = GetSchemaElement(child);
                        CAnchor anchorRef = GetRecordAnchorRef(nextChild);
                        XmlNodeCM innerNode = null;
                        // Children that hold an anchor reference are not searched, so referenced
                        // records are not reached through their referrers.
                        if (anchorRef.IsEmpty())
                        {
                            innerNode = FindNodeByText(searchContext, nextChild);
                        }
                        if (innerNode != null)
                        {
                            XmlSchemaElement innerNodeSchema = GetSchemaElement(innerNode);
                            // A child's match is accepted only if the matched node's schema is not
                            // Lanlara:Omit and the child passes its Lanlara:VisibleIf condition;
                            // otherwise the search moves to the next sibling.
                            if (!GetSchemaAttributeInternal(innerNodeSchema, "Lanlara:Omit", false))
                            {
                                var visibleIfExt = GetSchemaAttributeInternal(childSchema, "Lanlara:VisibleIf");
                                if (CheckVisibleIf(child, childSchema, visibleIfExt))
                                {
                                    results = innerNode;
                                    break;
                                }
                            }
                        }
                        child = nextChild.NextSibling;
                    }
                }
                else
                {
                    XmlSchemaElement resultsSchema = GetSchemaElement(results);
                    // A direct match is checked against VisibleIf only when the schema does not
                    // mark it Omit; an invisible node yields null.
                    if (!GetSchemaAttributeInternal(resultsSchema, "Lanlara:Omit", false))
                    {
                        var visibleIfExt = GetSchemaAttributeInternal(nodeSchema, "Lanlara:VisibleIf");
                        if (!CheckVisibleIf(node, nodeSchema, visibleIfExt))
                        {
                            results = null;
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Compares node text against the search text using the FindNoCase and FindPart flags. With
        /// both set, "Server Name" matches "name" because "server name" contains "name"; with
        /// neither, only an exact, case-sensitive match counts.
        /// </summary>
        private static bool CheckTextForFind(string text, string textToCompare, FindMode mode)
        {
            if ((mode & FindMode.FindNoCase) == FindMode.FindNoCase)
            {
                // Lowercasing uses the current culture.
                text = text.ToLower();
                textToCompare = textToCompare.ToLower();
            }
            if ((mode & FindMode.FindPart) == FindMode.FindPart)
            {
                return text.Contains(textToCompare);
            }
            return text == textToCompare;
        }
        #endregion

        #region Undo

        /// <summary>
        /// Reverts the most recent recorded value change. The entry is popped before
        /// FireNodeUndoing is asked, so a vetoed undo still discards the entry, and the method
        /// returns false only when the stack is empty or the undo is vetoed.
        /// </summary>
        public bool Undo()
        {
            bool ret = false;
            if (undoValues.Count > 0)
            {
                var pair = undoValues.Pop();
                if (FireNodeUndoing(pair.First, pair.Second))
                {
                    XmlNodeCM dictionary = GetDictionaryForNode(pair.First);
                    if (pair.Second.OldValue != null && dictionary != null)
                    {
                        // The old value is restored with setModified true and addToUndo false, so
                        // the document becomes modified and no new undo entry is pushed. Nodes
                        // without a dictionary or entries without an old value are skipped, but
                        // the method still returns true.
                        SetInnerText(pair.First, pair.Second.OldValue, true, false);
                        FireNodeUndo(pair.First);
                    }
                    ret = true;
                }
            }
            return ret;
        }
        #endregion

        #region Anchors

        /// <summary>
        /// Adds every node in this subtree whose anchor reference already has a set in refsToAnchor
        /// to that set. Unlike FillRefsToAnchorHelper it creates no new sets and also descends into
        /// reference nodes.
        /// </summary>
        private void CheckRefsToAnchor(XmlNodeCM node)
        {
            CAnchor nodeAnchorRef = GetRecordAnchorRef(node);
            HashSet<XmlNodeCM> refNodes;
            if (!nodeAnchorRef.IsEmpty() && refsToAnchor.TryGetValue(nodeAnchorRef, out refNodes) && !refNodes.Contains(node))
            {
                refNodes.Add(node);
            }
            if (node.HasChildNodes)
            {
                foreach (XmlNodeCM child in node.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        CheckRefsToAnchor(child);
                    }
                }
            }
        }

        public void RemoveFromChangedNodes(CAnchor anc)
        {
            changedAnchors.Remove(anc);
        }
        public void AddToChangedNodes(CAnchor anc)
        {
            changedAnchors.Add(anc);
        }
        /// <summary>
        /// Removes the anchor from both the removed-anchors list and the removedAnchorsDictionaries
        /// map, keeping the two in step.
        /// </summary>
        public void RemoveFromRemovedNodes(CAnchor anc)
        {
            removedAnchors.Remove(anc);
            removedAnchorsDictionaries.Remove(anc);
        }
        /// <summary>
        /// Rebuilds refsToAnchor by scanning the document's top-level dictionaries in reverse order
        /// of anchorRefsProcessOrder. document.anchorsToNodes must already be filled, because
        /// references to anchors not listed there are ignored.
        /// </summary>
        public void FillRefsToAnchor()
        {
            if (document != null && document.DocumentElement != null)
            {
                for (int i = anchorRefsProcessOrder.Count - 1; i >= 0; i--)
                {
                    string dictionaryName = anchorRefsProcessOrder[i];
                    // Only the first top-level child with a matching name is scanned; names with
                    // no such child are skipped.
                    foreach (XmlNodeCM child in document.DocumentElement.ChildNodes)
                    {
                        if (child.Name.Equals(dictionaryName))
                        {
                            FillRefsToAnchorHelper(child);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records references to anchors that exist in the document. Each reference is added to
        /// its anchor's set. Reference nodes are not descended into.
        /// </summary>
        private void  FillRefsToAnchorHelper(XmlNodeCM node)
        {
            CAnchor nodeAnchorRef = GetRecordAnchorRef(node);
            if (!nodeAnchorRef.IsEmpty())
            {
                if (document.anchorsToNodes.ContainsKey(nodeAnchorRef))
                {
                    // GetOrAdd creates the set on the first reference to an anchor, and the set
                    // ignores a node already recorded.
                    refsToAnchor.GetOrAdd(nodeAnchorRef, _ => new HashSet<XmlNodeCM>()).Add(node);
                }
            }
            else if (node.HasChildNodes)
            {
                foreach (XmlNodeCM child in node.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        FillRefsToAnchorHelper(child);
                    }
                }
            }
        }
        /// <summary>
        /// Imports a text value into a node. Simple types are normalized, with enumeration names or
        /// facet values mapped to stored values, validated and written through SetInnerText.
        /// Reference elements are pointed at the dictionary record whose identity equals the value;
        /// if none is found, nothing changes.
        /// </summary>
        public void SetValue(XmlNodeCM node, string value)
        {
            string reasonMessage = "";
            var schemaElement = GetSchemaElement(node);
            var schemaType = CheckSchemaSimpleType(schemaElement);
            if (schemaType != null)
            {
                var restriction = schemaType.Content as XmlSchemaSimpleTypeRestriction;
                var list = schemaType.Content as XmlSchemaSimpleTypeList;
                if (list != null)
                {
                    // For list types, facets come from the list's item type so each selected entry
                    // is checked against the item enumeration.
                    restriction = list.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
                }
                if (IsEnumInternal(schemaElement))
                {
                    // Entries are separated by ';' and empty entries dropped, so "a;;b;" yields
                    // two entries.
                    var selectedValues = new List<string>(value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                    var attributeRestrictionValues = new List<string>();
                    var attributeRestrictionFacetValues = new List<string>();
                    // ChoiceDropDown enumerations accept several entries and need every facet's
                    // stored value and facet value; plain enumerations stop at the first facet
                    // whose stored value equals the whole input.
                    bool isChoiceDropDown = GetSchemaAttributeInternal(schemaElement, "Lanlara:ChoiceDropDown", false);
                    bool valueFound = false;
                    if (restriction != null)
                    {
                        foreach (var curFacet in restriction.Facets)
                        {
                            var curXmlSchemaFacet = (XmlSchemaFacet)curFacet;
                            var enumFacet = curXmlSchemaFacet as XmlSchemaEnumerationFacet;
                            if (enumFacet != null)
                            {
                                if (isChoiceDropDown)
                                {
                                    attributeRestrictionValues.Add(GetEnumerationValueInternal(enumFacet));
                                    attributeRestrictionFacetValues.Add(enumFacet.Value);
                                }
                                else if (GetEnumerationValueInternal(enumFacet) == value)
                                {
                                    valueFound = true;
                                    break;
                                }
                            }
                        }

                        // Entries that are already stored values are removed; if nothing remains,
                        // the input is kept as it is.
                        if (isChoiceDropDown)
                        {
                            foreach (string val in attributeRestrictionValues)
                            {
                                if (selectedValues.Contains(val))
                                {
                                    selectedValues.Remove(val);
                                }
                            }
                            if (selectedValues.Count != 0)
                            {
                                // Otherwise the input is re-split and each entry that equals a
                                // facet value is replaced by the stored value at the same index.
                                selectedValues = new List<string>(value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                                var selectedStoredValues = new List<string>();
                                foreach (string val in selectedValues)
                                {
                                    if (attributeRestrictionFacetValues.Contains(val))
                                    {
                                        selectedStoredValues.Add(attributeRestrictionValues[attributeRestrictionFacetValues.IndexOf(val)]);
                                    }
                                }
                                // If any entry matched no facet value, the invalid-data message is
                                // raised with an empty reason.
                                if (selectedStoredValues.Count != selectedValues.Count)
                                {
                                    MessagesGUI.ThrowMessage("Import_InvalidData", 
                                        string.Format(Messages.Get("Import_InvalidValue"), 
                                        GetFullNodePath(node), value, reasonMessage));
                                }
                                // The result is rebuilt with a ';' after every entry, so two
                                // mapped entries "x" and "y" become "x;y;".
                                value = "";
                                foreach (var storedValue in selectedStoredValues)
                                {
                                    value = value + storedValue + ";";
                                }
                                valueFound = true;
                            }
                        }

                        // For a plain enumeration whose input matched no stored value, a numeric
                        // input is passed to GetEnumerationName and replaced by the returned name
                        // when one is found.
                        if (!isChoiceDropDown && !valueFound)
                        {
                            int indexValue;
                            if (int.TryParse(value, out indexValue))
                            {
                                string namedFacet = GetEnumerationName(value, schemaElement);
                                if (namedFacet != null)
                                {
                                    value = namedFacet;
                                }
                            }
                        }
                    }
                }

                // IsBadValueOfSimpleType fills reasonMessage, which is included in the
                // invalid-data message.
                if (IsBadValueOfSimpleType(node, schemaElement, value, ref reasonMessage))
                {
                    MessagesGUI.ThrowMessage("Import_InvalidData", 
                        string.Format(Messages.Get("Import_InvalidValue"), GetFullNodePath(node), value, reasonMessage));
                }
                // The final write goes through SetInnerText, so uniqueness checks, events, undo
                // and tracking all apply.
                SetInnerText(node, value);
            }
            else
            {
                // Non-simple elements are handled only when they carry Lanlara:AnchorRef; the
                // attribute's value serves only as a presence check here, and the dictionary is
                // found through GetReferencedDictionary.
                string dictName = GetSchemaAttributeInternal(schemaElement, "Lanlara:AnchorRef", null);
                if (dictName != null)
                {

                    XmlSchemaElement dictSchema = GetReferencedDictionary(schemaElement);
                    XmlNodeCM dictionary = GetDictionary(Xml, dictSchema.Name);
                    // The value is matched against record identities in the referenced dictionary.
                    XmlNodeCM foundNode = FindNodeByIdentity(dictionary, value);
                    if (foundNode != null)
                    {
                        ChangeReference(node, foundNode);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a default child for the schema element and, unless FireNodeInserting vetoes it,
        /// appends it to parent and wires it into links, dictionaries and automatic indexes. The
        /// new node is returned even when vetoed, in which case it is not attached.
        /// </summary>
        public XmlNodeCM CreateSubNodeByDefault(XmlNodeCM parent, XmlSchemaElement childSchema)
        {
            XmlNodeCM newNode = CreateDefaultXmlNode(childSchema, false);
            //Event
            if (FireNodeInserting(parent, newNode))
            {
                // Captured before any child is removed or added so dictionary processing receives
                // the parent's previous text.
                string oldValue = parent.InnerText;
                // A parent whose only child is a no-item placeholder loses that placeholder before
                // the real child is appended.
                if (IsContainOnlyOneChild(parent) && IsNoItemNode(parent.FirstChild))
                {
                    RemoveChildNode(parent, parent.FirstChild);
                }
                parent.AppendChild(newNode);
                // Linking and dictionary processing run after the append so they see the node in
                // its final position.
                LinkNodesWithAnchorIdentity(newNode, true);
                LinkNodesWithLink(newNode);
                ProcessLocalDictionaryChanges(parent, newNode, oldValue, false);
                // Indexes are assigned last because the index search reads sibling values through
                // the document path, which needs the node attached.
                AssignNewAutoGeneratedIndexes(newNode, true);

                FireNodeInserted(parent, newNode);
                Modified = true;
            }
            return newNode;
        }
        #endregion
    }
}
