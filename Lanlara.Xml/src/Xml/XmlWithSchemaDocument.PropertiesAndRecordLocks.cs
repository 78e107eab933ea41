/*
 * Keeps the document's record bookkeeping in step with edits, decides element visibility per user,
 * and takes and releases record locks in the database. The removal and change handlers update
 * several shared maps: `anchorsToNodes`, `refsToAnchor`, `changedAnchors`, `removedAnchors`,
 * `removedAnchorsDictionaries`, `linksToNode` and `partialFullLoadedNodes`. The two reload methods
 * clear nodes with these handlers switched off, so a reload is not recorded as user deletions. The
 * lock and unlock methods share the `lockedNodes` map from record anchor to dictionary name and
 * raise lock and unlock events. The static `isDataBase` flag chooses between the database path and
 * scanning the XML file, and the rest of the code is properties and static tree-search helpers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using Lanlara.DB;
using System.Windows.Forms;

namespace Lanlara.Xml
{
    /// <summary>
    /// Модель документа.
    /// </summary>
    public partial class XmlWithSchemaDocument
    {
        #region Partial Mode

        #region Variables

        /// <summary>
        /// When true, both handlers take the affected dictionary record out of
        /// `partialFullLoadedNodes`. The private setter means only this class can switch the mode.
        /// </summary>
        public bool IsPartialMode { get; private set; }

        #endregion

        #endregion Partial Mode

        /// <summary>
        /// Static, so one value is shared by every document instance. Locking, disconnecting and
        /// subdictionary reloads act only when it is true, and `CheckAnchorRef` scans the XML file
        /// only when it is false.
        /// </summary>
        public static bool isDataBase { get; set; }

        #region Event Handlers
        /// <summary>
        /// Обработчик события удаления узла документа.
        /// </summary>
        /// <param name="sender">Отправитель</param>
        /// <param name="e">Аргументы события</param>
        private void document_NodeRemoved(object sender, XmlDocumentCM.XmlNodeChangedEventArgsCM e)
        {
            // Bulk reload methods set this to false while they strip children, so their removals
            // are not booked as deletions.
            if (ProcessNodeRemovedEvents)
            {
                XmlNodeCM oldNode = e.Node;

                if (oldNode != null)
                {
                    // Only element nodes carry record anchors; removed text and other node kinds
                    // skip all bookkeeping.
                    if (oldNode.NodeType == XmlNodeType.Element)
                    {
                        // `rAnchor` stays empty unless the removed node is the very instance
                        // registered for its own anchor in `anchorsToNodes`. A detached copy
                        // carrying the same anchor therefore does not count as a dictionary
                        // member.
                        CAnchor rAnchor = CAnchor.Empty();
                        CAnchor rAnchorIdentity = GetRecordAnchor(oldNode);
                        // Read now so that, further down, the node can be taken out of the
                        // referrer set of the record it points to.
                        CAnchor rAnchorRef = GetRecordAnchorRef(oldNode, false);

                        XmlNodeCM tNodeRemoved;
                        if (document.anchorsToNodes.TryGetValue(rAnchorIdentity, out tNodeRemoved))
                        {
                            // Reference comparison, not value comparison.
                            if (tNodeRemoved == oldNode)
                            {
                                rAnchor = rAnchorIdentity;
                            }
                        }

                        //в это условие ВХОДИМ только если член словаря!!
                        if (!rAnchor.IsEmpty())
                        {
                            // Both lookups use `e.OldParent` because the removed node is already
                            // detached. The saving dictionary's name is what gets recorded for the
                            // deleted anchor.
                            XmlNodeCM oldDictNode = GetSavingDictionaryForNode(e.OldParent, GetSchemaElement(e.OldParent));
                            XmlNodeCM dictRecord = GetDictionaryRecordForNode(e.OldParent);

                            //сообщаем документу об удалении члена словаря
                            document.anchorsToNodes.Remove(rAnchor);
                            HashSet<XmlNodeCM> removedRefs;
                            // The whole referrer set for the deleted record is dropped; the
                            // removed set itself is not used.
                            refsToAnchor.TryRemove(rAnchor, out removedRefs);

                            //ставим метку на удаление
                            removedAnchors.Add(rAnchor);

                            // The first dictionary name recorded for an anchor is kept; a later
                            // removal of the same anchor does not overwrite it.
                            if (!removedAnchorsDictionaries.ContainsKey(rAnchor))
                            {
                                removedAnchorsDictionaries.Add(rAnchor, oldDictNode != null ? oldDictNode.Name : null);
                            }

                            // A record queued for deletion must not also be saved as changed.
                            if (changedAnchors.Contains(rAnchor))
                            {
                                changedAnchors.Remove(rAnchor);
                            }

                            if (dictRecord != null)
                            {
                                XmlSchemaElement dictSchemaElement = GetSchemaElement(dictRecord);

                                // Unless the dictionary schema sets `Lanlara:AutoAnchor` (default
                                // false), anchored descendants of the removed record are marked
                                // removed as well. Descendants whose reference anchor is non-empty
                                // are skipped, so only nodes with their own identity are deleted
                                // with the parent.
                                if (dictSchemaElement != null && !GetSchemaAttributeInternal(dictSchemaElement, "Lanlara:AutoAnchor", false))
                                {
                                    List<XmlNodeCM> listClearAnchorsSub = GetNodesWithAnchor(oldNode, true);

                                    foreach (XmlNodeCM tClearAnchorsSub in listClearAnchorsSub)
                                    {
                                        if (GetRecordAnchorRef(tClearAnchorsSub, true).IsEmpty())
                                        {
                                            // The descendant's own anchor is recorded under the
                                            // parent's saving dictionary name, not under a name of
                                            // its own.
                                            CAnchor oldRAnchor = GetRecordAnchor(tClearAnchorsSub, true);
                                            removedAnchors.Add(oldRAnchor);

                                            if (!removedAnchorsDictionaries.ContainsKey(oldRAnchor))
                                            {
                                                removedAnchorsDictionaries.Add(oldRAnchor, oldDictNode != null ? oldDictNode.Name : null);
                                            }
                                        }
                                    }
                                }
                            }


                            // Anchors recorded in `createdByAnchorIdentityAnchor` as created from
                            // this record are deleted with it. Each one leaves `changedAnchors`
                            // and gets its dictionary name from its own dictionary record. After
                            // the loop they are all appended to `removedAnchors`.
                            if (createdByAnchorIdentityAnchor.ContainsKey(rAnchor))
                            {

                                foreach (CAnchor thisAnchor in createdByAnchorIdentityAnchor[rAnchor])
                                {
                                    //запись могла быть изменена, но теперь она будет удалена - поэтому из списка на изменения ее следует исключить
                                    changedAnchors.Remove(thisAnchor);

                                    XmlNodeCM dictNode = GetDictionaryRecord(thisAnchor);
                                    // `oldDictNode` is reused here. Each dependent anchor is
                                    // therefore recorded under the dictionary its own record
                                    // belongs to, not under the removed node's dictionary.
                                    oldDictNode = GetSavingDictionaryForNode(dictNode, GetSchemaElement(dictNode));

                                    if (!removedAnchorsDictionaries.ContainsKey(thisAnchor))
                                    {
                                        removedAnchorsDictionaries.Add(thisAnchor, oldDictNode != null ? oldDictNode.Name : null);
                                    }
                                }
                                removedAnchors.AddRange(createdByAnchorIdentityAnchor[rAnchor]);
                            }
                        }

                        // This runs whether or not the node was a dictionary member. A node that
                        // referenced another record leaves that record's referrer set, and an
                        // emptied set is dropped so `refsToAnchor` holds no empty entries.
                        if (!rAnchorRef.IsEmpty() && refsToAnchor.TryGetValue(rAnchorRef, out HashSet<XmlNodeCM> refs))
                        {
                            refs.Remove(oldNode);
                            if (refs.Count == 0)
                            {
                                refsToAnchor.TryRemove(rAnchorRef, out _);
                            }
                        }

                        if(IsPartialMode)
                        {
                            // The record is looked up from the old parent, since the removed node
                            // no longer has one.
                            XmlNodeCM dictRecord = GetDictionaryRecordForNode(e.OldParent);
                            if (dictRecord != null)
                            {
                                partialFullLoadedNodes.Remove(dictRecord);
                            }
                        }
                        //удаляем ноду из кэша ссылаемых нод (linksToNode)
                        foreach (XmlSchemaElement nodeKey in linksToNode.Keys)
                        {
                            // For each schema key, the key's schema ancestors are searched for one
                            // whose name equals the removed element's name. The match is by name,
                            // not identity, and only a match leads to a scan of that key's cached
                            // nodes.
                            if (linksToNode[nodeKey].Count > 0)
                            {
                                bool remove = false;

                                XmlSchemaElement tParent = GetSchemaParent(nodeKey);
                                while (tParent != null)
                                {
                                    if (tParent.Name == oldNode.Name)
                                    {
                                        remove = true;
                                        break;
                                    }

                                    tParent = GetSchemaParent(tParent);
                                }

                                if (remove)
                                {
                                    // Matching nodes are gathered first and removed afterwards,
                                    // because removing from a `HashSet` while enumerating it
                                    // throws.
                                    List<XmlNodeCM> temp = new List<XmlNodeCM>();
                                    foreach (XmlNodeCM node in linksToNode[nodeKey])
                                    {
                                        // `IsParentOf(node, oldNode)` walks up from the cached
                                        // node, so this picks nodes that lie inside the removed
                                        // subtree, or the removed node itself.
                                        if (IsParentOf(node, oldNode))
                                        {
                                            temp.Add(node);
                                        }
                                    }

                                    foreach (XmlNodeCM node in temp)
                                    {
                                        linksToNode[nodeKey].Remove(node);
                                    }
                                }
                            }
                        }

                        // The last step purges cached temporary attributes for the removed node.
                        RemoveFromTempAttributesCache(oldNode, true);
                    }
                }
            }
        }

        /// <summary>
        /// Обработчик события изменения узла документа.
        /// </summary>
        /// <param name="sender">Отправитель</param>
        /// <param name="e">Аргументы события</param>
        private void document_NodeChanged(object sender, XmlDocumentCM.XmlNodeChangedEventArgsCM e)
        {
            // Suppressed during bulk reloads the same way as removals.
            if (ProcessNodeChangedEvents)
            {
                // If the changed node yields a record anchor, that record is queued for saving.
                // Nodes without an anchor change nothing here.
                CAnchor anchor = GetRecordAnchor(e.Node);
                if (!anchor.IsEmpty())
                {
                    changedAnchors.Add(anchor);

                    if (IsPartialMode)
                    {
                        XmlNodeCM dictRecord = GetDictionaryRecordForNode(e.Node);
                        if (dictRecord != null)
                        {
                            partialFullLoadedNodes.Remove(dictRecord);
                        }
                    }
                }
            }
        }
        #endregion


        /// <summary>
        /// True if any ancestor node has definite AnchorRef value
        /// </summary>
        public bool IsValueInherited(XmlNodeCM node)
        {
            // Walks from the node up to the document node. At each level it inserts the level's
            // `Number` attribute, or -1 when absent, at the front of `xPathWay`, so the list ends
            // up ordered from root to node.
            XmlNodeCM anchoredElement = null;
            CAnchor anchorRef = CAnchor.Empty();
            XmlNodeCM currentElement = node;
            // The capacity of 20 is only an initial size; deeper trees grow the list.
            List<int> xPathWay = new List<int>(20);
            int nestedness = 0;
            int nestednessWhenAnchorFound = 0;
            while(currentElement != null && currentElement.NodeType != XmlNodeType.Document)
            {
                CAnchor anchor = GetRecordAnchorRef(currentElement, true);
                XmlAttributeCM number = currentElement.GetAttributeNode("Number");
                if (number == null)
                {
                    xPathWay.Insert(0, -1);
                }
                else
                {
                    // `Number` must hold an integer; `Convert.ToInt32` throws `FormatException` on
                    // other text.
                    xPathWay.Insert(0, Convert.ToInt32(number.Value));
                }

                nestedness++;

                // Each hit overwrites the previous one and the walk goes upward, so the ancestor
                // kept is the highest one with a non-empty reference anchor, possibly the node
                // itself.
                if (!anchor.IsEmpty())
                {
                    anchoredElement = currentElement;
                    anchorRef = anchor;
                    nestednessWhenAnchorFound = nestedness;
                }
                currentElement = currentElement.ParentNode;
            }

            if (anchoredElement == null)
            {
                return false;
            }

            // Keeps only the steps below the anchored ancestor. Example: root R, anchored A, B
            // with `Number` 2, node with `Number` 0 gives the list [r,a,2,0], and A is found at
            // nestedness 3. RemoveRange(0, 4-3+1=2) leaves [2,0]. If the anchored element is the
            // node itself, nestedness is 1 and the list is emptied.
            xPathWay.RemoveRange(0, xPathWay.Count - nestednessWhenAnchorFound + 1);
            
            // The referenced record is the start of the walk. Each `Number` value is used as a
            // child index there, so [2,0] means the third child, then that child's first child.
            if (document.anchorsToNodes.TryGetValue(anchorRef, out XmlNodeCM refAnchorNode))
            {
                currentElement = refAnchorNode;
                foreach(int xpathPart in xPathWay)
                {
                    // A level without a `Number` attribute cannot be matched positionally, so the
                    // value is reported as not inherited.
                    if(xpathPart < 0)
                    {
                        return false;
                    }
                    currentElement = currentElement.ChildNodes[xpathPart];
                }
            }

            if (currentElement != null)
            {
                // The value counts as inherited when the text at the mirrored position equals the
                // node's own text.
                return currentElement.InnerText.Equals(node.InnerText);
            }
            return false;
        }

        /// <summary>
        /// Checks run in this order. `Lanlara:Omit` hides the element outright. If
        /// `Lanlara:AccessLevel` exists, only a match among its '|'-separated levels shows the
        /// element, and `Lanlara:User` is ignored. Otherwise a `Lanlara:User` list must contain the
        /// user name, compared case-insensitively. With neither attribute present, the element is
        /// shown unless `Lanlara:HideIn` names the control.
        /// </summary>
        public static bool VisibleForUser(XmlSchemaElement schemaElement, string userName, int userLevel, string control)
        {
            if (!GetSchemaAttribute(schemaElement, "Lanlara:Omit", false))
            {
                string userAttr = GetUserAttribute(schemaElement, "Lanlara:User");
                string accessLevel = GetUserAttribute(schemaElement, "Lanlara:AccessLevel");
                if (accessLevel != null)
                {
                    string[] accessLevelList = accessLevel.Split('|');
                    foreach (string tAccessLevel in accessLevelList)
                    {
                        int tLevel = 0;
                        try
                        {
                            // Entries that do not parse stay 0. With `"1||3"`, the empty middle
                            // entry becomes 0, so a user at level 0 matches; with level 3 the
                            // third entry matches.
                            tLevel = Convert.ToInt32(tAccessLevel);
                        }
                        catch { };

                        // No match in the level list falls through to the final `return false`;
                        // the user list is not consulted.
                        if (tLevel == userLevel) return true;
                    }

                }
                else
                {
                    if (userAttr != null)
                    {
                        string[] accessList = userAttr.Split('|');
                        foreach (string tAccess in accessList)
                        {
                            if (String.Compare(tAccess, userName, true) == 0)
                            {
                                return true;
                            }
                        }
                    }
                    else
                    {
                        // Only reached when neither access levels nor users are set.
                        string hideIn = GetUserAttribute(schemaElement, "Lanlara:HideIn");
                        if (hideIn != null)
                        {
                            string[] hideInArray = hideIn.Split('|');
                            foreach (string ctrl in hideInArray)
                            {
                                if (String.Compare(ctrl, control, true) == 0)
                                {
                                    return false;
                                }
                            }
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same decision order as the schema overload, but it reads the attributes from the node
        /// itself through `GetXmlAttribute`, with the same defaults.
        /// </summary>
        public static bool VisibleForUser(XmlNodeCM element, string userName, int userLevel, string control)
        {
            if (!GetXmlAttribute(element, "Lanlara:Omit", false))
            {
                string userAttr = GetXmlAttribute(element, "Lanlara:User", null);
                string accessLevel = GetXmlAttribute(element, "Lanlara:AccessLevel", null);
                if (accessLevel != null)
                {
                    string[] accessLevelList = accessLevel.Split('|');
                    foreach (string tAccessLevel in accessLevelList)
                    {
                        int tLevel = 0;
                        try
                        {
                            // A bad or empty entry leaves `tLevel` at 0, the same as in the schema
                            // overload.
                            tLevel = Convert.ToInt32(tAccessLevel);
                        } catch { };

                        if (tLevel == userLevel) return true;
                    }
                    
                }
                else
                {
                    if (userAttr != null)
                    {
                        string[] accessList = userAttr.Split('|');
                        foreach (string tAccess in accessList)
                        {
                            if (String.Compare(tAccess, userName, true) == 0)
                            {
                                return true;
                            }
                        }
                    }
                    else
                    {
                        // Control names are compared case-insensitively, so "grid" matches "Grid".
                        string hideIn = GetXmlAttribute(element, "Lanlara:HideIn", null);
                        if (hideIn != null)
                        {
                            string[] hideInArray = hideIn.Split('|');
                            foreach (string ctrl in hideInArray)
                            {
                                if (String.Compare(ctrl, control, true) == 0)
                                {
                                    return false;
                                }
                            }
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Построить список игображений в документе.
        /// </summary>
        /// <param name="list">Список.</param>
        public void BuildImagesList(List<string> list)
        {
            // построить список игображений в документе
            BuildImagesList(list, documentSchemaRoot);
        }

        /// <summary>
        /// Построить список игображений в документе.
        /// </summary>
        /// <param name="list">Список.</param>
        private static void BuildImagesList(List<string> list, XmlSchemaElement currentSchemaElement)
        {
            // Collects, depth-first over the schema tree, the values of `Lanlara:Image` and
            // `Lanlara:ImageNavigationPane`. Each name is added once, in first-seen order.
            string imageName = GetUserAttribute(currentSchemaElement, "Lanlara:Image");
            XmlSchemaComplexType schemaComplexType = CheckSchemaComplexType(currentSchemaElement);

            // `list.Contains` is a linear scan, which keeps the output free of duplicates.
            if (imageName != null && !list.Contains(imageName))
            {
                list.Add(imageName);
            }

            imageName = GetUserAttribute(currentSchemaElement, "Lanlara:ImageNavigationPane");

            if (imageName != null && !list.Contains(imageName))
            {
                list.Add(imageName);
            }

            if (schemaComplexType != null && schemaComplexType.Particle != null)
            {
                // Requires the content particle to be an `XmlSchemaSequence` whose items are all
                // `XmlSchemaElement`. Any other particle or item type throws
                // `InvalidCastException`.
                foreach (XmlSchemaElement schemaElement in ((XmlSchemaSequence)schemaComplexType.Particle).Items)
                {
                    // Elements that `CheckRecurseElementType` reports are not descended into.
                    if (!CheckRecurseElementType(schemaElement))
                    {
                        BuildImagesList(list, schemaElement);
                    }
                }
            }
        }

        internal void DBDisconnect()
        {
            // Does nothing in file mode or when no database wrapper has been assigned.
            if (isDataBase && database != null)
            {
                database.Close();
            }
        }


        protected bool CheckAnchorRef(XmlNodeCM node)
        {
            // Tells whether any element in the saved XML file holds a reference anchor equal to
            // this node's anchor. It streams the file at `XmlPath` rather than the in-memory
            // document, and returns false in database mode.
            CAnchor rAnchor = GetRecordAnchor(node, true);
            // The attribute is searched by the short name configured for `Lanlara:AnchorRef`, the
            // form in which it is stored in the file.
            String AnchorRefName = Lanlara.ConfigMaster.Attributes.SchemeAttributes.GetShortName("Lanlara:AnchorRef");

            if (!isDataBase)
            {
                using (XmlTextReader tReader = new XmlTextReader(XmlPath))
                {
                    // With no resolver set, the reader does not fetch external resources while
                    // parsing.
                    tReader.XmlResolver = null;
                    tReader.WhitespaceHandling = WhitespaceHandling.Significant;
                    tReader.Read();

                    // `ReadStartElement` moves past any prolog and consumes the root start tag, so
                    // the loop below sees the root's children, the dictionaries.
                    tReader.ReadStartElement();

                    while (!tReader.EOF && tReader.NodeType != XmlNodeType.EndElement)
                    {
                        // Each dictionary gets its own subtree reader, so a malformed or unusual
                        // dictionary cannot push the outer reader past its end.
                        using (XmlReader dictionaryReader = tReader.ReadSubtree())
                        {
                            dictionaryReader.Read();
                            if (!dictionaryReader.EOF)
                            {
                                dictionaryReader.ReadStartElement();
                                if (!dictionaryReader.EOF && dictionaryReader.NodeType != XmlNodeType.EndElement)
                                {
                                    do
                                    {
                                        // Every element in each record subtree is checked, the
                                        // record element itself included. The first equal
                                        // non-empty anchor ends the whole scan with true.
                                        using (XmlReader subReader = dictionaryReader.ReadSubtree())
                                        {
                                            while (subReader.Read())
                                            {
                                                if (subReader.NodeType == XmlNodeType.Element)
                                                {
                                                    // Читаем элемент
                                                    CAnchor t_anchor = CAnchor.CreateNew(subReader.GetAttribute(AnchorRefName));
                                                    if (!t_anchor.IsEmpty() && t_anchor == rAnchor)
                                                    {
                                                        //Найдено совпадение 
                                                        return true;
                                                    }
                                                }
                                            }
                                        }

                                        // Disposing the subtree reader leaves `dictionaryReader`
                                        // on the record's end tag, and this consumes it before the
                                        // next record.
                                        dictionaryReader.ReadEndElement();
                                    } while (!dictionaryReader.EOF && dictionaryReader.NodeType != XmlNodeType.EndElement);
                                }
                            }
                            if (!dictionaryReader.EOF)
                            {
                                dictionaryReader.ReadEndElement();
                            }
                        }
                        // Moves the outer reader past the dictionary just read.
                        tReader.Read();
                    }
                }
            }
            return false;
        }




        /// <summary>
        /// Works only in database mode and for nodes whose schema sets `Lanlara:DatabaseTable`. It
        /// notes the anchors of the current children, removes them all, and reloads those same
        /// records from the database.
        /// </summary>
        public void LoadSubdictionaryFromDatabaseTable(XmlNodeCM node, bool loadSubdictionaries)
        {
            if (isDataBase)
            {
                XmlSchemaElement schemaElement = GetSchemaElement(node);
                if (GetSchemaAttributeInternal(schemaElement, "Lanlara:DatabaseTable", false))
                {
                    List<CAnchor> nodeAnchors = new List<CAnchor>();
                    foreach (XmlNodeCM child in node.ChildNodes)
                    {
                        CAnchor childAnchor = GetRecordAnchor(child, true);
                        if (!childAnchor.IsEmpty())
                        {
                            nodeAnchors.Add(childAnchor);
                        }
                    }

                    try
                    {
                        // Removal and change events are off, so clearing the children does not add
                        // them to `removedAnchors` or `changedAnchors`.
                        ProcessNodeRemovedEvents = false;
                        ProcessNodeChangedEvents = false;

                        while (node.HasChildNodes)
                        {
                            node.RemoveChild(node.FirstChild);
                        }

                        // The reload uses the anchors collected above as its filter; the three
                        // boolean arguments are passed through unchanged.
                        LoadDictionaryByFilterFromDB(node, nodeAnchors, loadSubdictionaries, true, false);

                        ProcessEnumerationsInternal(schemaElement, node);

                        // Freshly loaded records are taken off the changed list so the reload does
                        // not look like an edit.
                        foreach(CAnchor anchor in nodeAnchors)
                        {
                            RemoveFromChangedNodes(anchor);
                        }
                    }
                    finally
                    {
                        // Both flags end up true after the call, whatever they were before it.
                        ProcessNodeRemovedEvents = true;
                        ProcessNodeChangedEvents = true;
                    }
                }
            }
        }

        public void ClearSubdictionaryForLoadingFromDatabaseTable(XmlNodeCM node)
        {
            // Keeps the direct children (the records) and removes everything beneath each one.
            // Only removal events are suppressed, and unlike the loader this does not check
            // `isDataBase`.
            try
            {
                ProcessNodeRemovedEvents = false;

                XmlSchemaElement schemaElement = GetSchemaElement(node);
                if (GetSchemaAttributeInternal(schemaElement, "Lanlara:DatabaseTable", false))
                {
                    foreach(XmlNodeCM child in node.ChildNodes)
                    {
                        while (child.HasChildNodes)
                        {
                            // `FirstChild` is taken again on each pass, since removal shifts the
                            // remaining children forward.
                            RemoveChildNodeRecursively(child, child.FirstChild, false);
                        }
                    }

                }
            }
            finally
            {
                ProcessNodeRemovedEvents = true;
            }
        }

        /// <summary>
        /// Блокирует запись
        /// </summary>
        /// <param name="node">ID текущей ноды - не DictionaryRecord</param>
        public bool LockRecordInDatabase(XmlNodeCM node, out LockRecordInfo lockInfo)
        {
            // Returns true without any locking when it does not apply: file mode, `DoLockRecords`
            // off, the node is a dictionary, or no root dictionary record with a parent is found.
            // Otherwise up to two records are locked in the table named after that record's parent
            // element.
            lockInfo = null;
            bool tRet = false;
            if (isDataBase && DoLockRecords)
            {
                // Если редактируется не словарь
                if (!IsDictionary(node))
                {
                    XmlNodeCM dictNode = GetRootDictionaryRecord(node);

                    // Если такой словарь найден
                    if (dictNode != null
                        && dictNode.ParentNode != null)
                    {
                        CAnchor dictRAnchor = GetRecordAnchor(dictNode);

                        XmlSchemaElement dictSchemaElement = GetSchemaElement(dictNode.ParentNode);
                        List<XmlNodeCM> subDicts = GetSubDictionaries(dictNode.ParentNode);

                        // проверка на блокирование запись в смежной таблице
                        if (CheckForSubdictionaries(subDicts, dictSchemaElement.Name))
                        {
                            XmlNodeCM parentNode = node.ParentNode;
                            CAnchor tParentRAnchor = GetRecordAnchor(parentNode);
                            CAnchor tParentRAnchor_F = tParentRAnchor;

                            while (!tParentRAnchor.IsEmpty() && parentNode != null)
                            {
                                tParentRAnchor_F = GetRecordAnchor(parentNode);
                                parentNode = parentNode.ParentNode;
                                tParentRAnchor = GetRecordAnchor(parentNode);
                            }

                            // `lockedNodes` caches held locks, so a record already held counts as
                            // success without another database call.
                            if (!lockedNodes.ContainsKey(tParentRAnchor_F))
                            {

                                if (database.LockRecord(tParentRAnchor_F, dictNode.ParentNode.Name, out lockInfo))
                                {
                                    // The dictionary name is stored with the anchor, which is what
                                    // the unlock methods later pass back to the database.
                                    lockedNodes.Add(tParentRAnchor_F, dictNode.ParentNode.Name);
                                    tRet = true;

                                    FireNodeLocked(GetDictionaryRecord(tParentRAnchor_F));
                                }
                            }
                            else
                            {
                                tRet = true;
                            }

                        }

                        // А также родительский словарь
                        if (!lockedNodes.ContainsKey(dictRAnchor))
                        {

                            if (database.LockRecord(dictRAnchor, dictNode.ParentNode.Name, out lockInfo))
                            {
                                lockedNodes.Add(dictRAnchor, dictNode.ParentNode.Name);

                                tRet = true;

                                FireNodeLocked(dictNode);
                            }
                        }
                        else
                        {
                            tRet = true;
                        }
                    }
                    else
                    {
                        tRet = true;
                    }
                }
                else
                {
                    tRet = true;
                }
            }
            else
            {
                tRet = true;
            }
            return tRet;
        }

        public bool UnlockRecordInDatabase(XmlNodeCM node, bool forceUnblock)
        {
            // Mirrors the locking path but starts from true: any failed database unlock makes the
            // result false. There is no check of `DoLockRecords` or of whether the node is a
            // dictionary.
            bool tRet = true;
            if (isDataBase)
            {
                XmlNodeCM dictNode = GetRootDictionaryRecord(node);

                // Если такой словарь найден
                if (dictNode != null
                    && dictNode.ParentNode != null)
                {
                    CAnchor dictRAnchor = GetRecordAnchor(dictNode);

                    XmlSchemaElement dictSchemaElement = GetSchemaElement(dictNode.ParentNode);
                    List<XmlNodeCM> subDicts = GetSubDictionaries(dictNode.ParentNode);

                    if (CheckForSubdictionaries(subDicts, dictSchemaElement.Name))
                    {

                        XmlNodeCM parentNode = node.ParentNode;
                        CAnchor tParentRAnchor = GetRecordAnchor(parentNode);
                        CAnchor tParentRAnchor_F = tParentRAnchor;

                        while (!tParentRAnchor.IsEmpty() && parentNode != null)
                        {
                            tParentRAnchor_F = GetRecordAnchor(parentNode);
                            parentNode = parentNode.ParentNode;
                            tParentRAnchor = GetRecordAnchor(parentNode);
                        }

                        if (lockedNodes.ContainsKey(tParentRAnchor_F))
                        {
                            // An anchor stays in `lockedNodes` when the database refuses the
                            // unlock, so a later call can try again.
                            if (!database.UnlockRecord(tParentRAnchor_F, dictNode.ParentNode.Name))
                            {
                                tRet = false;
                            }
                            else
                            {
                                lockedNodes.Remove(tParentRAnchor_F);
                                FireNodeUnlocked(GetDictionaryRecord(tParentRAnchor_F), false);
                            }

                        }
                    }

                    // `forceUnblock` asks the database to release the root record even when this
                    // document has not recorded a lock on it.
                    if (lockedNodes.ContainsKey(dictRAnchor) || forceUnblock)
                    {
                        if (!database.UnlockRecord(dictRAnchor, dictNode.ParentNode.Name))
                        {
                            tRet = false;
                        }
                        else
                        {
                            lockedNodes.Remove(dictRAnchor);

                            // The false argument marks a single-record unlock; `UnlockHelper`
                            // passes true for batch unlocks.
                            FireNodeUnlocked(dictNode, false);
                        }
                    }
                }
            }
            return tRet;
        }


        public void UnlockRecords(string userName = null)
        {
            if (isDataBase)
            {
                // Locks are grouped by dictionary name first, so each dictionary gets one batch
                // call. `UnlockHelper` also removes entries from `lockedNodes`, which cannot
                // happen while enumerating it.
                Dictionary<string, List<CAnchor>> lockedNodesByDictionary = new Dictionary<string, List<CAnchor>>();

                foreach (KeyValuePair<CAnchor, string> nodeToUnlock in lockedNodes)
                {
                    if (!lockedNodesByDictionary.ContainsKey(nodeToUnlock.Value))
                    {
                        lockedNodesByDictionary.Add(nodeToUnlock.Value, new List<CAnchor>());
                    }

                    lockedNodesByDictionary[nodeToUnlock.Value].Add(nodeToUnlock.Key);
                }

                if (lockedNodesByDictionary.Count > 0)
                {
                    UnlockHelper(lockedNodesByDictionary);
                }
                // The map is cleared even for batches the database refused, so those locks are no
                // longer tracked here.
                lockedNodes.Clear();
            }
        }

        private void UnlockHelper(Dictionary<string, List<CAnchor>> lockedNodesByDictionary)
        {
            foreach (KeyValuePair<string, List<CAnchor>> nodesByDictionary in lockedNodesByDictionary)
            {
                // On batch success each anchor is removed from `lockedNodes` and an unlock event
                // is raised with the batch flag true. On failure the anchors stay in
                // `lockedNodes`.
                if (database.UnlockRecords(nodesByDictionary.Value, nodesByDictionary.Key))
                {
                    foreach (CAnchor UnblockedRecord in nodesByDictionary.Value)
                    {
                        lockedNodes.Remove(UnblockedRecord);

                        XmlNodeCM unLockedNode = GetDictionaryRecord(UnblockedRecord);

                        FireNodeUnlocked(unLockedNode, true);
                    }
                }
            }
        }

        public void UnlockRecordInDatabase(CAnchor anc)
        {
            // Releases a single anchor only if this document holds it.
            if (isDataBase
                && lockedNodes.ContainsKey(anc))
            {
                // The result of `database.UnlockRecord` is ignored; the entry is removed and the
                // event raised either way.
                database.UnlockRecord(anc, lockedNodes[anc]);

                lockedNodes.Remove(anc);
                XmlNodeCM unlockedNode = GetDictionaryRecord(anc);
                FireNodeUnlocked(unlockedNode, false);
            }
        }

        public void UnlockRecordsInDatabase(List<CAnchor> ancs)
        {
            // Разделить эти якоря по словарям
            if (isDataBase)
            {
                Dictionary<string, List<CAnchor>> lockedNodesByDictionary = new Dictionary<string, List<CAnchor>>();

                // Anchors not held in `lockedNodes` are skipped, so only this document's locks are
                // released, each under its recorded dictionary name.
                foreach (CAnchor anchElement in ancs)
                {
                    if (lockedNodes.ContainsKey(anchElement))
                    {
                        string dictionary = lockedNodes[anchElement];

                        if (!lockedNodesByDictionary.ContainsKey(dictionary))
                        {
                            lockedNodesByDictionary.Add(dictionary, new List<CAnchor>());
                        }

                        lockedNodesByDictionary[dictionary].Add(anchElement);
                    }
                }

                if (lockedNodesByDictionary.Count > 0)
                {
                    UnlockHelper(lockedNodesByDictionary);
                }
            }
        }

        /// <summary>
        /// Проверяем, открыта ли запись на основные операции
        /// </summary>
        public bool CheckLockedRecordInDatabase(CAnchor anc)
        {
            // Asks the database rather than the local `lockedNodes` map, and answers false when
            // the connection is not open.
            bool tRet = false;

            if (database.IsOpened)
            {
                LockRecordInfo tLockInfo = database.GetLockInfo(anc);

                tRet = tLockInfo.locked;
            }

            return tRet;
        }

        /// <summary>
        /// Получаем информацию о блокировке записи
        /// </summary>
        /// <param name="anc">Якорь записи словаря</param>
        public LockRecordInfo GetRecordLockInfoInDatabase(CAnchor anc)
        {
            // Returns null in file mode; otherwise it returns whatever the database reports.
            LockRecordInfo tLockInfo = null;

            if (isDataBase)
            {
                tLockInfo = database.GetLockInfo(anc);
            }
            return tLockInfo;
        }

        #region Properties

        #region DB
        /// <summary>
        /// Every lock, unlock and reload call uses this wrapper. The setter only replaces the
        /// reference and does not close the previous one.
        /// </summary>
        public DatabaseWrapper DBConnection
        {
            get { return database; }
            set { database = value; }
        }
        #endregion

        #region Xml
        public XmlDocumentCM Xml
        {
            get { return document; }
        }

        /// <summary>
        /// `CheckAnchorRef` reads this file in file mode.
        /// </summary>
        public string XmlPath { get; set; }
        #endregion

        #region Schema
        public XmlSchema Schema
        {
            get
            {
                return documentSchema;
            }
            set
            {
                // The setter's order matters. The schema is stored, its first top-level item is
                // taken as the root and must be an `XmlSchemaElement`, then the node-to-schema
                // bindings and caches are rebuilt, and only then is the schema handed to the XML
                // document.
                documentSchema = value;

                documentSchemaRoot = documentSchema != null ? (XmlSchemaElement)documentSchema.Items[0] : null;

                ResetNodeSchema(Xml);
                InitNodesToSchemaCache(Xml);
                InitSchemaToChildren();

                Xml.Schema = value;
            }
        }

        public string SchemaPath { get; set; }
        #endregion








        /// <summary>
        /// Собственность: изменен ли документ.
        /// </summary>
        public bool Modified
        {
            // The setter raises `FireModifiedChanged` on every assignment, even when the value
            // stays the same, passing the old and new values.
            get
            {
                return modified;
            }

            set
            {
                bool oldValue = modified;
                modified = value;

                FireModifiedChanged(oldValue, modified);
            }
        }

        /// <summary>
        /// Собственность: индикатор прогресса действий.
        /// </summary>
        public virtual ProgressIndication Progress
        {
            get { return progress; }
            private set { progress = value; }
        }





        public string SchemaVersion
        {
            get
            {
                return GetSchemaVersion(documentSchema);
            }
        }

        /// <summary>
        /// Reads `Lanlara:Caption` from the schema's own unhandled attributes, matched by exact
        /// qualified name; null when there is no schema or no such attribute.
        /// </summary>
        public string SchemaCaption
        {
            get
            {
                string caption = null;

                if (Schema != null
                    && Schema.UnhandledAttributes != null)
                {
                    foreach (XmlAttribute tUnhandled in Schema.UnhandledAttributes)
                    {
                        if (tUnhandled.Name == "Lanlara:Caption")
                        {
                            caption = tUnhandled.Value;
                            break;
                        }
                    }
                }

                return caption;
            }
        }

        public XmlSchemaElement SchemaRoot
        {
            get { return documentSchemaRoot; }
        }

        /// <summary>
        /// Reads `Lanlara:Name` from the root element's unhandled attributes. A schema must be set
        /// first, since `SchemaRoot` is dereferenced without a null check.
        /// </summary>
        public string SchemaName
        {
            get
            {
                string name = null;

                if (SchemaRoot.UnhandledAttributes != null)
                {
                    foreach (XmlAttribute att in SchemaRoot.UnhandledAttributes)
                    {
                        if (att.Name == "Lanlara:Name")
                        {
                            name = att.Value;
                            break;
                        }
                    }
                }

                return name;
            }
        }









        /// <summary>
        /// Свойство: можно ли отменить действие в документе.
        /// </summary>
        public bool CanUndo
        {
            get { return undoValues.Count > 0; }
        }
        #region Paging
        public bool IsPagingEnabled { get; set; }

        public int PageNodeSize { get; set; }
        #endregion
        #region Event properties

        /// <summary>
        /// Свойство: признак обработки событий вставки узла документа
        /// </summary>
        public bool ProcessNodeInsertedEvents { get; set; }

        /// <summary>
        /// Свойство: признак обработки событий удаления узла документа
        /// </summary>
        public bool ProcessNodeRemovedEvents { get; set; }

        /// <summary>
        /// Cвойство: признак обработки событий модификации узла документа
        /// </summary>
        public bool ProcessNodeChangedEvents { get; set; }

        #endregion

        /// <summary>
        /// Only `LockRecordInDatabase` checks this; the unlock methods run regardless of it.
        /// </summary>
        public bool DoLockRecords { get; set; }

        public DictionarySortType DictionarySort { get; set; }

        /// <summary>
        /// Свойство: использовать таблицу изменений ссылок для определения измененных записей
        /// (корректно только при изменении записей при режиме ReadOnlyDB)
        /// </summary>
        public bool CanUseLocalReferenceChanges { get; set; }

        public ConfigMaster.ConfigManagerSecurity ConfigManagerSecurityInstance
        {
            get { return configManagerSecurityInstance; }
        }


        /// <summary>Свойство: в каком порядке обрабатывать AnchorRef. Может применяться для нетипичных случаев обработки с неопределенными хнанчениями ключей со ссылками на несуществующие AnchorID</summary>
        public List<string> AnchorRefsProcessOrder
        {
            // Returns a copy, so callers cannot reorder or edit the internal list.
            get { return new List<string>(anchorRefsProcessOrder); }
        }

        public Dictionary<XmlSchemaElement, HashSet<XmlNodeCM>> LinksToNode
        {
            get 
            {

                // Builds a new dictionary with new sets, so callers cannot alter the cache through
                // it; the node objects themselves are shared.
                Dictionary<XmlSchemaElement, HashSet<XmlNodeCM>> result = new Dictionary<XmlSchemaElement, HashSet<XmlNodeCM>>();
                foreach (KeyValuePair<XmlSchemaElement, HashSet<XmlNodeCM>> kvp in linksToNode)
                {
                    result.Add(kvp.Key, new HashSet<XmlNodeCM>(kvp.Value));
                }
                return result;
            }
        }



        /// <summary>
        /// Свойство: производить ли раскрытие ссылок AnchorRef на целевые объекты
        /// </summary>
        public bool ExpandAnchorRefs { get; set; }


        public bool EnableFireEvents
        {
            get { return enableEvents; }
            set { enableEvents = value; }
        }

        /// <summary>
        /// Собственность: измененные узлы в документе.
        /// </summary>
        public UniqueList<CAnchor> ChangedAnchors
        {
            // A copy; edits to the returned list do not reach `changedAnchors`.
            get { return new UniqueList<CAnchor>(changedAnchors); }
        }


        /// <summary>
        /// Собственность: удаленные узлы в документе.
        /// </summary>
        public UniqueList<CAnchor> RemovedAnchors
        {
            // A copy of the anchors queued for deletion.
            get { return new UniqueList<CAnchor>(removedAnchors); }
        }


        /// <summary>
        /// Собственность: нужно ли использовать обращения к БД при загрузке значений атрибутов и управляющих элементов в форме.
        /// </summary>
        public bool UseCaching
        {
            get { return useCaching; }
            // The value is pushed to the XML document when one exists; otherwise it is only stored
            // here.
            set
            {
                useCaching = value;
                if (Xml != null)
                {
                    Xml.UseCaching = useCaching;
                }
            }
        }
        #endregion

        #region Static

        public static void RemoveAttributes(XmlNodeCM node, bool processChildren, params string[] attrNames)
        {
            XmlNodeCMUtils.RemoveAttributes(node, processChildren, attrNames);
        }

        public static void RemoveAttributes(XmlNodeCM node, bool processChildren, HashSet<string> attrNames)
        {
            XmlNodeCMUtils.RemoveAttributes(node, processChildren, attrNames);
        }

        #region Types
        public static bool IsIntType(System.Type type)
        {
            // Covers the eight integral primitive types from `SByte` and `Byte` to `Int64` and
            // `UInt64`; `Char`, `Decimal` and floating types give false.
            return type == typeof(Int64) || type == typeof(UInt64) || type == typeof(Int32) || type == typeof(UInt32) || type == typeof(Int16) || type == typeof(UInt16) || type == typeof(SByte) || type == typeof(byte);
        }
        #endregion
        #endregion

        #region Public

        #region Xml
        public XmlAttributeCM CreateAttribute(string name, string val)
        {
            // The attribute belongs to this document but is not attached to any element; the
            // caller must add it.
            XmlAttributeCM att = document.CreateAttribute(name);
            att.Value = val;

            return att;
        }
        #endregion

        #region Model

        #region Utility
        /// <summary>
        /// True when at least `neededCount` direct children have exactly this name, compared
        /// case-sensitively. A count of zero or less succeeds immediately. Example: with 2 needed
        /// and three matching children, it returns true at the second.
        /// </summary>
        private static bool CheckChildCount(XmlNodeCM parent, string tagName, decimal neededCount)
        {
            if (neededCount <= 0)
            {
                return true;
            }

            if (parent.HasChildNodes)
            {
                foreach (XmlNodeCM child in parent.ChildNodes)
                {
                    if (child.Name.Equals(tagName))
                    {
                        if (--neededCount == 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        #endregion

        #region Xml

        /// <summary>
        /// Метод: получить дочерний элемент с указанным именем.
        /// </summary>
        /// <param name="node">Узел, родительский для искомого дочернего узла.</param>
        /// <param name="name">Имя дочернего узла.</param>
        public static XmlNodeCM GetImmediateChildByName(XmlNodeCM node, string name)
        {
            // Returns the first direct child whose name matches, ignoring case; non-element nodes
            // always give null.
            if (node.HasChildNodes && node.NodeType == XmlNodeType.Element)
            {
                foreach (XmlNodeCM child in node.ChildNodes)
                {
                    if (String.Compare(child.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return child;
                    }
                }
            }

            return null;
        }

        public static XmlNodeCM[] GetImmediateChildrenByName(XmlNodeCM node, string name)
        {
            List<XmlNodeCM> tNodeList = new List<XmlNodeCM>();

            if (node.HasChildNodes && node.NodeType == XmlNodeType.Element)
            {
                foreach (XmlNodeCM child in node.ChildNodes)
                {
                    if (String.Compare(child.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        tNodeList.Add(child);
                    }
                }
            }

            // Returns null rather than an empty array when nothing matches.
            return tNodeList.Count > 0 ? tNodeList.ToArray() : null;
        }

        public static Dictionary<string, XmlNodeCM> GetImmediateChildren(XmlNodeCM node)
        {
            Dictionary<string, XmlNodeCM> childList = new Dictionary<string, XmlNodeCM>();

            // A null node gives an empty map. Keys compare case-sensitively, and only the first
            // child of each name is kept.
            if (node != null && node.HasChildNodes && node.NodeType == XmlNodeType.Element)
            {
                foreach (XmlNodeCM child in node.ChildNodes)
                {
                    if (!childList.ContainsKey(child.Name))
                    {
                        childList.Add(child.Name, child);
                    }
                }
            }

            return childList;
        }

        public static XmlNodeCM GetChildByName(XmlNodeCM node, string name)
        {
            return node.OwnerDocument.GetChildByName(node, name);
        }

        /// <summary>
        /// Checks all direct children first, so a direct child always wins. Only then does it
        /// search each child's subtree depth-first, and the first hit in child order is returned.
        /// </summary>
        public static XmlNode GetChildByName(XmlNode node, string name)
        {
            if (node.HasChildNodes && node.NodeType == XmlNodeType.Element)
            {
                // Сначала проверим потомков первого уровня
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element
                        && String.Compare(child.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return child;
                    }
                }

                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        XmlNode tNode = GetChildByName(child, name);

                        if (tNode != null)
                        {
                            return tNode;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Walks up from `child`, so a node counts as its own parent. The walk stops at the
        /// document node, so the document itself never matches.
        /// </summary>
        public static bool IsParentOf(XmlNodeCM child, XmlNodeCM parent)
        {
            // По иерархии документа
            for (XmlNodeCM tChild = child; tChild != null && tChild.NodeType != XmlNodeType.Document; tChild = tChild.ParentNode)
            {
                if (tChild == parent) // По ссылке
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same ancestor walk for plain `XmlNode` instances, with the same rule that a node is its
        /// own parent.
        /// </summary>
        public static bool IsParentOf(XmlNode child, XmlNode parent)
        {
            // По иерархии документа
            for (XmlNode tChild = child; tChild != null && tChild.NodeType != XmlNodeType.Document; tChild = tChild.ParentNode)
            {
                if (tChild == parent) // По ссылке
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Разбить путь для выборки на фрагменты через разделители "\\" и "/"
        /// </summary>
        /// <param name="path">Путь</param>
        public XmlNodeCM GetNode(string path)
        {
            // Null when no document is loaded. The path is split on both '\' and '/', so "A/B\C"
            // becomes [A, B, C], and the search starts at the document element with references
            // resolved.
            if (document == null)
            {
                return null;
            }
            return GetNode(document.DocumentElement, path.Split('\\', '/'));
        }

        public static XmlNodeCM GetNode(XmlNodeCM startNode, string path)
        {
            // Starts from any node and resolves reference anchors along the path through the
            // private overload.
            return GetNode(startNode, path.Split('\\', '/'));
        }

        /// <summary>
        /// Разбить путь для выборки на фрагменты через разделители "\\" и "/"
        /// </summary>
        /// <param name="path">Путь</param>
        public static XmlNodeCM GetNode(XmlNodeCM startNode, string path, bool resolveRefs)
        {
            // Like the overload above, but the caller decides whether reference anchors are
            // followed.
            return startNode.OwnerDocument.GetNode(startNode, path.Split('\\', '/'), resolveRefs);
        }

        /// <summary>
        /// Разбить путь для выборки на фрагменты через разделители "\\" и "/"
        /// </summary>
        /// <param name="path">Путь</param>
        public static XmlNode GetNode(XmlNode startNode, string path)
        {
            // Plain `XmlNode` paths go to `Util.GetNode`, which does the splitting itself.
            return Util.GetNode(startNode, path);
        }

        /// <summary>
        /// Разбить путь для выборки на фрагменты через разделители "\\" и "/"
        /// </summary>
        /// <param name="path">Путь</param>
        public static List<XmlNodeCM> GetNodes(XmlNodeCM startNode, string path)
        {
            // Splits on both separators, then returns every matching node rather than the first.
            return GetNodes(startNode, path.Split('\\', '/'));
        }

        /// <summary>
        /// Разбить путь для выборки на фрагменты через разделители "\\" и "/"
        /// </summary>
        /// <param name="path">Путь</param>
        public static List<XmlNode> GetNodes(XmlNode startNode, string path)
        {
            // The plain `XmlNode` variant, split the same way.
            return GetNodes(startNode, path.Split('\\', '/'));
        }

        /// <summary>
        /// Алгоритм поиска узла по пути.
        /// </summary>
        /// <param name="startNode">Узел, откуда начинается поиск.</param>
        /// <param name="pathParts">Путь для поиска.</param>
        private static XmlNodeCM GetNode(XmlNodeCM startNode, string[] pathParts)
        {
            // AnchorRef links are resolved along the path.
            return startNode.OwnerDocument.GetNode(startNode, pathParts, true);
        }

        /// <summary>
        /// Алгоритм поиска узла по пути.
        /// </summary>
        /// <param name="startNode">Узел, откуда начинается поиск.</param>
        /// <param name="pathParts">Путь для поиска.</param>
        private static List<XmlNodeCM> GetNodes(XmlNodeCM startNode, string[] pathParts)
        {
            // The owning document performs the multi-node search.
            return startNode.OwnerDocument.GetNodes(startNode, pathParts);
        }
        #endregion
        #endregion

        #endregion
    }
}
