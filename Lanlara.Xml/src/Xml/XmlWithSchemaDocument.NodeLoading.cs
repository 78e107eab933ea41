/*
 * Builds the in-memory XML tree of dictionaries from database records, guided by the XSD schema:
 * each record is parsed by LoadXml and placed under its dictionary node or under a sub-list node
 * whose path comes from the schema. Records loaded in summary form become default-based copies
 * marked PartialNode, and LoadXmlNode later reads full records again by anchor. References
 * declared by the Lanlara:AnchorRef schema attribute are followed transitively by
 * LoadReferencedNodes and LoadReferencedHelper, which attach each record through
 * AddDictionaryChildNode. LoadNodeAndReferenced wraps this, saving and restoring change tracking,
 * Modified, events and record locking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Windows.Forms;
using System.Data.SqlClient;
using Lanlara.DB;

namespace Lanlara.Xml
{
    /// <summary>
    /// Класс находится в процессе разработки, сохранение в БД постепенно отрабатывается
    /// </summary>
    public partial class XmlWithSchemaDocument
    {
        #region Load

        /// <summary>
        /// Places a loaded record in the first entry of subDictionaries that accepts it. It returns
        /// false only to tell the caller to stop loading a list marked Lanlara:Standalone. The
        /// accepting entry is either the dictionary itself (same name as nodeDictionary), where the
        /// record is appended directly and checked for duplicates, or a sub-list whose schema has a
        /// child named like the record, where the record goes under that sub-list node. If no entry
        /// matches, the loop attaches the record nowhere.
        /// </summary>
        private bool LoadDictionaryHelper(XmlNodeCM nodeDictionary, XmlNodeCM node, String nodeIdentity, Dictionary<String, CAnchor> anchorsToRecords,
                                            List<XmlSchemaElement> subDictionaries, Dictionary<XmlSchemaElement, bool> subDictionariesClearedFlag,
                                            List<CAnchor> duplicatesForDelete, bool deleteDuplicates)
        {
            foreach (XmlSchemaElement elem in subDictionaries)
            {
                if (nodeDictionary.Name == elem.Name)
                {
                    // The record is attached before the duplicate check, so a rejected duplicate
                    // has to be detached again below.
                    nodeDictionary.AppendChild(node);

                    //Если надо проверять на дублирование записей и идентификатор записи строковый - производим проверку
                    if (deleteDuplicates && !String.IsNullOrEmpty(nodeIdentity))
                    {
                        // Duplicates are keyed by the string identity passed in. The first record
                        // seen keeps the entry in anchorsToRecords. A later record with the same
                        // identity but a different anchor is queued in duplicatesForDelete and
                        // removed from the tree, while one with an equal anchor stays attached.
                        CAnchor curRecordAnchor = GetRecordAnchor(node);
                        CAnchor anchorForRecord;
                        if (!anchorsToRecords.TryGetValue(nodeIdentity, out anchorForRecord)) // Запись с таким идентификатором встречается впервые
                            anchorsToRecords.Add(nodeIdentity, curRecordAnchor);
                        else // Запись с таким идентификатором уже встречалась, необходимо удалить
                             // запись с меньшей ревизией из списка
                        {
                            if (anchorForRecord != curRecordAnchor) // AnchorRevision отличается
                            {
                                duplicatesForDelete.Add(curRecordAnchor);
                                nodeDictionary.RemoveChild(node);
                            }
                        }
                    }
                    // Only the first matching entry is used, and the duplicate check is made only
                    // in this branch, not for records placed in a sub-list.
                    break;
                }
                // Looks for a sub-list whose schema declares an element named like the record. The
                // sub-list's schema path is then built under nodeDictionary, creating any missing
                // intermediate nodes.
                var recordSchema = GetSchemaChildByNameInternal(elem, node.Name);
                if (recordSchema != null)
                {
                    string p = GetSchemaElementPath(elem);
                    XmlNodeCM intermediateNode = CreateIntermediateNodes(nodeDictionary, p);
                    XmlNodeCM subDictionaryNode = GetImmediateChildByName(intermediateNode, elem.Name);

                    // subDictionariesClearedFlag is shared over all calls of one load. A sub-list
                    // whose flag is present and still false, or one that does not exist yet, is
                    // emptied the first time a record is routed to it and then flagged true. This
                    // removes older contents once and keeps records added during this load. A
                    // sub-list that exists but has no key in the map is left as is.
                    if ((subDictionariesClearedFlag.ContainsKey(elem) &&
                        !subDictionariesClearedFlag[elem]) || subDictionaryNode == null)
                    {
                        if (subDictionaryNode != null)
                        {
                            // Children are removed one at a time through
                            // RemoveChildNodeRecursively, taking FirstChild again after each
                            // removal until none is left.
                            while (subDictionaryNode.HasChildNodes)
                            {
                                RemoveChildNodeRecursively(subDictionaryNode, subDictionaryNode.FirstChild);
                            }
                        }
                        subDictionariesClearedFlag[elem] = true;
                    }

                    // Reuses the existing sub-list node or appends a new element named after the
                    // schema entry. A schema entry without a name leaves nothing to attach to, and
                    // the record is dropped.
                    intermediateNode = subDictionaryNode ?? (elem.Name != null ? intermediateNode.AppendChild(Xml.CreateElement(elem.Name)) : null);
                    if (intermediateNode == null) 
                        break;
                    intermediateNode.AppendChild(node);
                    break;
                }
            }

            // With no sub-lists, a record that has children takes the place of the list node
            // itself. A false return for a list marked Lanlara:Standalone tells the caller to
            // stop adding records.
            if (subDictionaries.Count == 0 && node.HasChildNodes)
            {
                bool isStandalone = GetSchemaAttributeInternal(GetSchemaElement(nodeDictionary), "Lanlara:Standalone",
                                                                false);
                // The record replaces the list node only when that node has a parent. The
                // standalone flag is read from nodeDictionary's schema before the replacement
                // happens.
                if (nodeDictionary.ParentNode != null)
                    nodeDictionary.ParentNode.ReplaceChild(node, nodeDictionary);
                if (isStandalone)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Variant for a dictionary without sub-lists: the record is always appended to
        /// nodeDictionary. When deleteDuplicates is set, its identity is read from the text of its
        /// identity node rather than passed in. Records whose identity node is missing or empty
        /// skip the duplicate check and stay attached.
        /// </summary>
        private void LoadDictionaryHelper2(XmlNodeCM nodeDictionary, XmlNodeCM node, Dictionary<String, CAnchor> anchorsToRecords,
                                            List<CAnchor> duplicatesForDelete,
                                            bool deleteDuplicates)
        {
            nodeDictionary.AppendChild(node);

            //Если надо проверять на дублирование записей для словаря не имеющего подсловарей 
            //и идентификатор записи строковый - производим проверку
            if (deleteDuplicates)
            {
                // Получаем узел с идентификатором записи
                XmlNodeCM idNode = GetIdentityNode(node, GetSchemaElement(node));
                string nodeIdentity = (idNode != null) ? idNode.InnerText : null;

                // Если узел с идентификатором записи содержит содержательный идентификатор
                // производим проверку записи на дублирование
                if (!String.IsNullOrEmpty(nodeIdentity))
                {
                    // As in LoadDictionaryHelper, the first record with a given identity is kept
                    // in anchorsToRecords. A later one with a different anchor is queued for
                    // deletion and detached, and one with the same anchor is kept.
                    CAnchor curRecordAnchor = GetRecordAnchor(node);
                    CAnchor anchorForRecord;
                    if (!anchorsToRecords.TryGetValue(nodeIdentity, out anchorForRecord)) // Запись с таким идентификатором встречается впервые
                        anchorsToRecords.Add(nodeIdentity, curRecordAnchor);
                    else // Запись с таким идентификатором уже встречалась, необходимо удалить
                    // запись с меньшей ревизией из списка
                    {
                        if (anchorForRecord != curRecordAnchor) // AnchorRevision отличается
                        {
                            duplicatesForDelete.Add(curRecordAnchor);
                            nodeDictionary.RemoveChild(node);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reloads one dictionary node from the database, replacing its current contents. Returns 0
        /// in every path shown.
        /// </summary>
        public int LoadFirstLevelOfDictionaryFromDB(XmlNodeCM nodeDictionary, string user = null, DictionarySortType dictionarySort = DictionarySortType.None)
        {
            // Every existing child is removed first, so the node ends up holding only what this
            // call loads.
            RemoveAllChildrenRecursivelyFromRootDictionary(nodeDictionary);
            XmlSchemaElement nodeDictionarySchema = GetSchemaElement(nodeDictionary);
            List<XmlSchemaElement> subDictionaries = this.GetSubDictionaries(GetSchemaElement(nodeDictionary));

            Dictionary<XmlSchemaElement, List<string>> recordColumns;

            // With column storage, GetRecordColumns gives one column list per schema element, and
            // LoadDictionary is called once per entry using that element's name. With XML storage,
            // a single entry maps the dictionary's own schema to a null column list, so exactly
            // one call is made for the dictionary name.
            if(!database.IsStoreAsXml)
                recordColumns = GetRecordColumns(GetSchemaElement(nodeDictionary));
            else
                recordColumns = new Dictionary<XmlSchemaElement, List<string>> { { GetSchemaElement(nodeDictionary), null } };

            var records = new List<ConfigDBRecordBase>();
            foreach (KeyValuePair<XmlSchemaElement, List<string>> pair in recordColumns)
            {
                // Paging arguments are zero. The results of all calls are concatenated in the
                // order of the recordColumns entries before any node is built.
                records.AddRange(database.LoadDictionary(pair.Key.Name, null, null, user, 0, 0, dictionarySort, false, pair.Value).Cast<ConfigDBRecordBase>());
            }

            foreach (ConfigDBRecordBase record in records)
            {
                // Each record is turned into a node in load order. A false result stops the loop
                // and leaves later records unloaded.
                if (!LoadFirstLevelOfDictionaryConstructNode(record, nodeDictionary, nodeDictionarySchema, subDictionaries, record.favorite))
                    break;
            }
            return 0;
        }

        /// <summary>
        /// Builds the tree node for one database record and returns true. For a record with a
        /// non-empty Id, the parsed node itself is not attached. Instead, a copy built from schema
        /// defaults is placed in the first matching sub-list or in the dictionary itself. A record
        /// with an empty Id holds the dictionary's own content, and its declared child elements are
        /// imported directly under nodeDictionary.
        /// </summary>
        private bool LoadFirstLevelOfDictionaryConstructNode(ConfigDBRecordBase record, XmlNodeCM nodeDictionary, XmlSchemaElement nodeDictionarySchema, List<XmlSchemaElement> subDictionaries, bool isFavorite)
        {
            XmlNodeCM node = null;
            try
            {
                // The record is parsed against the first child element of the dictionary schema,
                // which serves as the record element. A parse failure is logged and the record is
                // skipped because node stays null.
                XmlSchemaElement dictionaryElement = (XmlSchemaElement)GetSchemaChildren(nodeDictionarySchema)[0];
                node = LoadXml(record, dictionaryElement, database, document);
            }
            catch (Exception ex) // в случае ошибки -- просто не включаем узел с ошибкой
            {
                LogRoute.Log.Write(ex);
            }
            if (node != null)
            {
                if (!record.Id.IsEmpty())
                {
                    // Cleaned with a null schema element, whereas LoadXmlNode passes the record's
                    // schema element.
                    CleanNodeInternal(node, null);
                    if (isFavorite)
                    {
                        AddXmlAttribute(node, "FavoriteNode", "true");
                    }
                    // если загрузили неполную запись -- заполняем поля reference
                    foreach (XmlSchemaElement subDictionarySchema in subDictionaries)
                    {
                        // Case for a sub-list other than the dictionary itself whose schema
                        // declares an element named like the record. Only the first sub-list
                        // matching either case is used, and an empty schema child list in that
                        // sub-list ends the whole search.
                        if (nodeDictionary.Name != subDictionarySchema.Name && GetSchemaChildByNameInternal(subDictionarySchema, node.Name) != null)
                        {
                            var schemaChildren = GetSchemaChildren(subDictionarySchema);
                            if (schemaChildren == null || schemaChildren.Count == 0)
                                break;
                            string schemaSubdictionaryPath = GetSchemaElementPath(subDictionarySchema);
                            XmlNodeCM intermediateSubdictionaryNode = CreateIntermediateNodes(nodeDictionary, schemaSubdictionaryPath);
                            XmlNodeCM immediateSubdictionaryNode = GetImmediateChildByName(intermediateSubdictionaryNode, subDictionarySchema.Name);
                            // The sub-list node is reused if present, otherwise appended under the
                            // intermediate path. A nameless schema entry stops the loop without
                            // attaching anything.
                            intermediateSubdictionaryNode = immediateSubdictionaryNode ?? (subDictionarySchema.Name != null ? intermediateSubdictionaryNode.AppendChild(Xml.CreateElement(subDictionarySchema.Name)) : null);
                            if (intermediateSubdictionaryNode == null) 
                                break;

                            XmlSchemaElement recordSchemaElement = (XmlSchemaElement)schemaChildren[0];
                            // The copy starts from the schema default of the sub-list's first
                            // record element and gets the loaded record's Id as its anchor. It
                            // then receives the inner text of every loaded child whose name
                            // matches an immediate child of the default node. Other children are
                            // not copied.
                            XmlNodeCM recordRefNode = CreateDefaultXmlNode(recordSchemaElement, false, 0);

                            SetRecordAnchor(recordRefNode, record.Id);
                            foreach (XmlNodeCM nd in node.ChildNodes)
                            {
                                var tmpNodeRef = GetImmediateChildByName(recordRefNode, nd.Name);
                                if (tmpNodeRef != null)
                                    tmpNodeRef.InnerText = nd.InnerText;
                            }
                            // LoadXmlNode reads a record from the database again when
                            // IsPartialNode reports it, which is how copies marked here get
                            // completed later.
                            AddXmlAttribute(recordRefNode, "PartialNode", "true");
                            intermediateSubdictionaryNode.AppendChild(recordRefNode);
                            break;
                        }
                        else if (nodeDictionary.Name == subDictionarySchema.Name)
                        {
                            var schemaChildren = GetSchemaChildren(subDictionarySchema);
                            if (schemaChildren == null || schemaChildren.Count == 0)
                                break;
                            XmlSchemaElement dictionaryRecordSchema = (XmlSchemaElement)schemaChildren[0];
                            if (dictionaryRecordSchema.Name != node.Name)
                                break;

                            XmlNodeCM partialDictionaryRecordNode = CreateDefaultXmlNode(dictionaryRecordSchema, false, 0);

                            SetRecordAnchor(partialDictionaryRecordNode, record.Id);

                            // Each loaded child declared in the record schema is copied into the
                            // same-named child of the default node. Simple-typed fields take only
                            // the text, while other fields get a deep copy of the loaded subtree
                            // imported into document. Children not declared in the schema, or
                            // absent from the default node, are dropped.
                            var subRecordSchemaElementsDict = GetSchemaChildrenDictionaryInternal(dictionaryRecordSchema);
                            if (subRecordSchemaElementsDict.Count > 0)
                            {
                                foreach (XmlNodeCM oldRecordNode in node.ChildNodes)
                                {
                                    XmlSchemaElement subDictionaryRecordSchema;
                                    if (subRecordSchemaElementsDict.TryGetValue(oldRecordNode.Name, out subDictionaryRecordSchema))
                                    {
                                        XmlNodeCM newRecordNode = GetImmediateChildByName(partialDictionaryRecordNode, oldRecordNode.Name);
                                        XmlSchemaSimpleType schemaSimpleType = CheckSchemaSimpleType(subDictionaryRecordSchema);
                                        if (newRecordNode != null && schemaSimpleType != null)
                                        {
                                            newRecordNode.InnerText = oldRecordNode.InnerText;
                                        }
                                        else
                                            if (newRecordNode != null)
                                            {
                                                // добавляем узел без загрузки документов 
                                                newRecordNode.AppendChild(document.ImportNode(oldRecordNode, true));
                                            }
                                    }
                                }
                            }

                            AddXmlAttribute(partialDictionaryRecordNode, "PartialNode", "true");
                            nodeDictionary.AppendChild(partialDictionaryRecordNode);
                            break;
                        }
                    }
                }
                else
                {
                    // если загрузили нашу самую последнюю, устойчивую, родную запись -- SubDictionary / root
                    var subRecordSchemaElementsDict = GetSchemaChildrenDictionaryInternal(nodeDictionarySchema);
                    // No Id means the record is the dictionary itself. Each of its children
                    // declared in the dictionary schema is deep-imported into Xml and appended,
                    // and undeclared children are skipped.
                    if (node.HasChildNodes)
                    {
                        foreach (XmlNodeCM oldRecordNode in node.ChildNodes)
                        {
                            XmlSchemaElement subDictionaryRecordSchema;
                            if (subRecordSchemaElementsDict.TryGetValue(oldRecordNode.Name, out subDictionaryRecordSchema))
                            {
                                XmlNodeCM newRecordNode = Xml.ImportNode(oldRecordNode, true);
                                nodeDictionary.AppendChild(newRecordNode);
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Gets nodes that reference by specified node
        /// </summary>
        /// <param name="node"></param>
        /// <returns>Key -- dictionary name; Value -- node</returns>
        protected Dictionary<string, Dictionary<CAnchor, XmlNodeCM>> LoadReferencedNodes(XmlNodeCM node, bool forceLoad,
            Dictionary<CAnchor, XmlNodeCM> allLoadedNodes, HashSet<XmlNodeCM> partialNodes)
        {
            // Collects every record referenced from the subtree of node, grouped by dictionary
            // name and keyed by anchor. An element with a non-empty anchor reference is resolved
            // and not searched further. Any other element with children is searched recursively.
            // Each distinct anchor is loaded once per dictionary through LoadXmlNode, sharing
            // allLoadedNodes and partialNodes with the caller.
            var retVal = new Dictionary<string, Dictionary<CAnchor, XmlNodeCM>>();

            for (var child = node.FirstChild; child != null; child = child.NextSibling)
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    CAnchor recordRef = GetRecordAnchorRef(child);
                    if (!recordRef.IsEmpty())
                    {
                        var schemaDictionary = GetSchemaElement(child);
                        // A reference counts only if the element's schema carries
                        // Lanlara:AnchorRef. Otherwise the element is skipped without descending
                        // into it.
                        var anchorRef = GetSchemaAttributeInternal(schemaDictionary, "Lanlara:AnchorRef", null);
                        if (anchorRef != null)
                        {
                            // The attribute is a path split on either slash kind with empty parts
                            // dropped. It needs at least three parts, and the second names the
                            // dictionary. Example: "A/B/C" or "/A\B/C" gives A, B, C, so the
                            // record is loaded from dictionary B, while "A/B" throws.
                            string[] tokens = anchorRef.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                            if (tokens.Length < 3)
                                throw new Exception("Invalid value of Lanlara:AnchorRef attribute in schema: " + anchorRef);

                            string dictionaryName = tokens[1];
                            if (!retVal.ContainsKey(dictionaryName))
                                retVal.Add(dictionaryName, new Dictionary<CAnchor, XmlNodeCM>());

                            if (!retVal[dictionaryName].ContainsKey(recordRef))
                            {
                                // A null result is not stored, so a later element with the same
                                // reference tries the load again.
                                var recordNode = LoadXmlNode(dictionaryName, recordRef, forceLoad, true, allLoadedNodes, partialNodes);
                                if (recordNode != null)
                                    retVal[dictionaryName].Add(recordRef, recordNode);
                            }
                        }
                    }
                    else
                    {
                        // Results from a nested search are merged so that the first node found for
                        // a given dictionary and anchor wins.
                        Dictionary<string, Dictionary<CAnchor, XmlNodeCM>> nodes = (child.HasChildNodes) ?
                            LoadReferencedNodes(child, forceLoad, allLoadedNodes, partialNodes) : null;

                        if (nodes != null)
                        {
                            foreach (string dictionaryName in nodes.Keys)
                            {
                                if (!retVal.ContainsKey(dictionaryName))
                                    retVal.Add(dictionaryName, new Dictionary<CAnchor, XmlNodeCM>());
                                foreach (CAnchor anchor in nodes[dictionaryName].Keys)
                                {
                                    if (!retVal[dictionaryName].ContainsKey(anchor))
                                        retVal[dictionaryName].Add(anchor, nodes[dictionaryName][anchor]);
                                }
                            }
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the record or fragment carrying anchorRef, loading it from the database when
        /// needed, or null when it cannot be found. An empty anchor gives null. If no stored record
        /// has that anchor, it is looked for inside other records of the dictionary by several
        /// searches tried in turn. Each non-null result is added to allLoadedNodes.
        /// </summary>
        public XmlNodeCM LoadXmlNode(string dictionaryName, CAnchor anchorRef, 
            bool forceLoad, bool tryLoadAllDictionary = true, 
            Dictionary<CAnchor, XmlNodeCM> allLoadedNodes = null,
            HashSet<XmlNodeCM> partialNodes = null,
            bool useDocumentCaches = true)
        {
            XmlNodeCM loadedNode = null;
            if (!anchorRef.IsEmpty())
            {
                if (!isDataBase)
                    throw new NotSupportedException();

                // A node already loaded in this pass is returned directly from allLoadedNodes.
                if(allLoadedNodes != null && allLoadedNodes.ContainsKey(anchorRef))
                    return allLoadedNodes[anchorRef];

                var nodeInXml = GetDictionaryRecord(anchorRef);
                var storeAsXml = DBConnection.IsStoreAsXml;
                // A database read happens in three cases: partial mode is on and the document
                // lacks the record, the record present is a partial copy, or forceLoad is set. In
                // any other case the node already in the document is used.
                if ((IsPartialMode && nodeInXml == null) || IsPartialNode(nodeInXml) || forceLoad)
                {
                    var dictionaryNode = GetDictionary(Xml, dictionaryName);
                    var dictionarySchema = GetSchemaElement(dictionaryNode);
                    // The dictionary schema's first child is taken as the record element. In
                    // column storage, the column list for the dictionary's own schema element is
                    // passed to LoadNode; in XML storage, null is passed.
                    var recordSchema = (XmlSchemaElement)GetSchemaChildren(dictionarySchema)[0];
                    Dictionary<XmlSchemaElement, List<string>> recordColumns = (storeAsXml) ? null : GetRecordColumns(dictionarySchema);
                    var record = database.LoadNode(dictionaryNode.Name, anchorRef, (!storeAsXml) ? recordColumns[dictionarySchema] : null);
                    if (record != null)
                    {
                        // With useDocumentCaches false, LoadXml gets null in place of document.
                        // The parsed node is moved to Xml's ownership and cleaned against the
                        // record's schema element. It is marked FavoriteNode when the record is a
                        // favourite and reported in partialNodes.
                        XmlNodeCM loadedRecord = LoadXml(record, recordSchema, database, useDocumentCaches ? document : null);
                        if (loadedRecord != null)
                        {
                            loadedNode = loadedRecord;
                            loadedNode.ChangeOwner(Xml);
                            var loadedNodeSchema = GetSchemaChildByNameInternal(dictionarySchema, loadedNode.Name);
                            CleanNodeInternal(loadedNode, loadedNodeSchema);
                            if (record.favorite)
                            {
                                AddXmlAttribute(loadedNode, "FavoriteNode", "true");
                            }

                            if (partialNodes != null)
                                partialNodes.Add(loadedNode);
                        }
                    }
                    else
                    {
                        // No stored record has this anchor, so it may be a fragment inside another
                        // record. First the node that references the anchor is found, and its
                        // Lanlara:AnchorRef gives the schema it points to.
                        string dictionarySchemaPath = GetSchemaElementPath(dictionarySchema);

                        var nodeWithSpecifiedAnchor = FindAnchorRef(document.DocumentElement, anchorRef);
                        var nodeWithSpecifiedAnchorSchema = GetSchemaElement(nodeWithSpecifiedAnchor);
                        var referencedElementSchemaDestineExpression =
                              GetSchemaAttributeInternal(nodeWithSpecifiedAnchorSchema, "Lanlara:AnchorRef", null);

                        var schemaReferencedDictionary = document.GetSchemaChildInternal(SchemaRoot, referencedElementSchemaDestineExpression);

                        // With no referencing node, the node carrying the anchor is looked up. If
                        // that node is itself a whole dictionary record, which the database just
                        // did not return, null is returned.
                        if (nodeWithSpecifiedAnchor == null)
                        {
                            nodeWithSpecifiedAnchor = FindAnchor(document.DocumentElement, anchorRef);
                            if (nodeWithSpecifiedAnchor != null)
                            {
                                var dictRec = GetDictionaryRecordForNode(nodeWithSpecifiedAnchor);
                                if (dictRec == nodeWithSpecifiedAnchor)
                                    return null;
                            }
                        }

                        // A reference whose target schema is a dictionary denotes a whole record
                        // rather than a fragment, and it too yields null.
                        if (nodeWithSpecifiedAnchor != null && 
                                schemaReferencedDictionary != null && 
                                IsDictionaryNode(schemaReferencedDictionary))
                        {
                            return null;
                        }

                        // Decides whether the dictionary has nested sub-lists. An anchor path
                        // counts when it starts with the dictionary's schema path and, after that
                        // prefix and one separator, still contains a separator. Example: with
                        // dictionary path "R/D", "R/D/S/X" leaves "S/X" and sets the flag, while
                        // "R/D/X" leaves "X" and does not. Every search below except the last runs
                        // only when this flag is set.
                        bool existsSubDictsNodes = false;
                        foreach (string anchor in GetAllAnchorRefs())
                        {
                            if (anchor.StartsWith(dictionarySchemaPath))
                            {
                                var rest = anchor.Remove(0, dictionarySchemaPath.Length);
                                if (rest.StartsWith("/") || rest.StartsWith("\\"))
                                    rest = rest.Remove(0, 1);

                                if (rest.Contains("\\") || rest.Contains("/"))
                                {
                                    existsSubDictsNodes = true;
                                    break;
                                }
                            }
                        }

                        // curDictRecord stays on the dictionary's first record for the last
                        // search, since the first search walks a separate variable.
                        var curDictRecord = dictionaryNode.FirstChild;
                        // First search: finds the first record in the document whose subtree holds
                        // anchorRef. If that record is a partial copy other than the target, it is
                        // fully loaded with its references, and the target is then read from the
                        // document. The search stops at that record even if the target is still
                        // not found.
                        if (tryLoadAllDictionary)
                        {
                            if (existsSubDictsNodes)
                            {
                                var dictRecord = curDictRecord;
                                while (dictRecord != null)
                                {
                                    UniqueList<CAnchor> curFragmentAnchors = GetAllAnchors(dictRecord);
                                    if (curFragmentAnchors.Find(a => a == anchorRef) != CAnchor.Empty())
                                    {
                                        CAnchor curRecordAnchorRef = GetRecordAnchor(dictRecord);
                                        if (IsPartialNode(dictRecord) && anchorRef != curRecordAnchorRef)
                                        {
                                            LoadNodeAndReferencedHelper(dictionaryNode, ref dictRecord, forceLoad, allLoadedNodes, partialNodes);
                                        }
                                        loadedNode = GetDictionaryRecord(anchorRef);
                                        break;
                                    }
                                    dictRecord = dictRecord.NextSibling;
                                }
                            }
                        }

                        // Second search, only for an anchor not already in the document: returns a
                        // node loaded earlier in this pass that contains the anchor. That is the
                        // containing record, not the fragment.
                        if (loadedNode == null && nodeInXml == null)
                        {
                            if (existsSubDictsNodes)
                            {
                                if (tryLoadAllDictionary)
                                {
                                    if (allLoadedNodes != null)
                                    {
                                        foreach (CAnchor keyKey in allLoadedNodes.Keys)
                                        {
                                            if (FindAnchor(allLoadedNodes[keyKey], anchorRef) != null)
                                            {
                                                loadedNode = allLoadedNodes[keyKey];
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (loadedNode == null && nodeInXml == null)
                        {
                            if (existsSubDictsNodes)
                            {
                                if (tryLoadAllDictionary)
                                {
                                    // Third search: runs only when the database record count
                                    // differs from the number of record nodes present. Candidates
                                    // come from GetRecordsListForLoadSubdictsHelper or, if it
                                    // returns false, from every record anchor of the dictionary in
                                    // DictionarySort order.
                                    if (database.GetNumberOfRecords(dictionaryName) != (dictionaryNode.HasChildNodes ? dictionaryNode.ChildNodes.Count : 0))
                                    {
                                        var dictRecords = new List<CAnchor>();
                                        bool breakIfNotFound;
                                        if (!GetRecordsListForLoadSubdictsHelper(anchorRef, dictionaryNode, dictRecords, out breakIfNotFound))
                                        {
                                            // создать анкоры для сохранённых записей
                                            dictRecords = database.GetDictionaryRecords(dictionaryName, 0, 0, DictionarySort);
                                        }

                                        foreach (CAnchor recordAnchorRef in dictRecords)
                                        {
                                            if (!recordAnchorRef.IsEmpty())
                                            {
                                                XmlNodeCM partialRecord = GetDictionaryRecord(recordAnchorRef);
                                                // && binds tighter than ||, so a candidate is read
                                                // in two cases. Either it is absent from the
                                                // document, or it is a partial copy not yet loaded
                                                // in this pass and allLoadedNodes is given.
                                                if (partialRecord == null || IsPartialNode(partialRecord) && 
                                                    allLoadedNodes != null && !allLoadedNodes.ContainsKey(GetRecordAnchor(partialRecord)))
                                                {
                                                    var foundRecord = database.LoadNode(dictionaryName, recordAnchorRef, !storeAsXml ? recordColumns[dictionarySchema] : null);
                                                    // Each candidate is read and parsed only to test
                                                    // whether it holds anchorRef. On a match, a document
                                                    // node is created if needed, fully loaded with its
                                                    // references, and the target is read from the
                                                    // document. A failed node creation ends the search.
                                                    var loadedRecord = LoadXml(foundRecord, recordSchema, database, document);

                                                    if (loadedRecord != null && FindAnchor(loadedRecord, anchorRef) != null)
                                                    {
                                                        #region partial node

                                                        if (partialRecord == null)
                                                            partialRecord = CreateAndLoadNode(dictionaryNode, recordAnchorRef, false);
                                                        if (partialRecord == null)
                                                            break;
                                                        LoadNodeAndReferencedHelper(dictionaryNode, ref partialRecord, forceLoad, allLoadedNodes, partialNodes);
                                                        loadedNode = GetDictionaryRecord(anchorRef);
                                                        break;

                                                        #endregion
                                                    }
                                                        
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Last search, run regardless of the sub-list flag: each partial record
                        // other than the target itself is read from the database. The first one
                        // containing anchorRef is fully loaded in place through the ref argument.
                        if (loadedNode == null)
                        {
                            while (curDictRecord != null)
                            {
                                CAnchor curRecordAnchorRef = GetRecordAnchor(curDictRecord);
                                if (IsPartialNode(curDictRecord) && anchorRef != curRecordAnchorRef)
                                {
                                    var curRecord = database.LoadNode(dictionaryName, curRecordAnchorRef, !storeAsXml ? recordColumns[dictionarySchema] : null);
                                    var loadedRecord = LoadXml(curRecord, recordSchema, database, document);
                                    if (loadedRecord != null && FindAnchor(loadedRecord, anchorRef) != null)
                                    {
                                        LoadNodeAndReferencedHelper(dictionaryNode, ref curDictRecord, forceLoad, allLoadedNodes, partialNodes);
                                        loadedNode = GetDictionaryRecord(anchorRef);
                                        break;
                                    }
                                }
                                curDictRecord = curDictRecord.NextSibling;
                            }
                        }
                    }
                }
                else
                {
                    loadedNode = nodeInXml;
                }
                // Every non-null result, whether read from the database or taken from the
                // document, is cached under the requested anchor for later calls in the same pass.
                if (allLoadedNodes != null && loadedNode != null)
                    allLoadedNodes.Add(anchorRef, loadedNode);
            }
            return loadedNode;
        }
   
        /// <summary>
        /// Attaches a loaded record to the dictionary named dictionaryName, searched among the
        /// children of each top-level child of Xml. The record goes into the first sub-list entry
        /// whose schema accepts its element name. If a record with the same anchor is already in
        /// the document, the new node takes its place and position, and document.anchorsToNodes is
        /// pointed at it. Returns true once the dictionary is found, even if no entry accepted the
        /// record, and false otherwise.
        /// </summary>
        protected bool AddDictionaryChildNode(string dictionaryName, XmlNodeCM node)
        {
            List<XmlSchemaElement> subDictionaries;
            CAnchor anchor;
            XmlNodeCM prevNode;
            foreach (XmlNodeCM dictionaryGroup in Xml.ChildNodes)
            {
                foreach (XmlNodeCM dictionary in dictionaryGroup.ChildNodes)
                {
                    if (dictionary.Name != dictionaryName)
                        continue;
                    subDictionaries = GetSubDictionaries(GetSchemaElement(dictionary));
                    anchor = GetRecordAnchor(node);

                    // A record without an anchor has nothing to replace and is simply appended.
                    prevNode = !anchor.IsEmpty() ? GetDictionaryRecord(anchor) : null;

                    foreach (XmlSchemaElement elem in subDictionaries)
                    {
                        // Nested case: a sub-list other than the dictionary itself whose schema
                        // declares the record element. Missing path nodes and the sub-list node
                        // are created as needed.
                        if (dictionary.Name != elem.Name && GetSchemaChildByNameInternal(elem, node.Name) != null)
                        {
                            string p = GetSchemaElementPath(elem);
                            XmlNodeCM intermediateNode = CreateIntermediateNodes(dictionary, p);
                            XmlNodeCM subDictionaryNode = GetImmediateChildByName(intermediateNode, elem.Name);

                            intermediateNode = subDictionaryNode ?? intermediateNode.AppendChild(Xml.CreateElement(elem.Name));

                            if (prevNode == null)
                            {
                                intermediateNode.AppendChild(node);
                                break;
                            }

                            // Nothing happens when the node is already the one in the tree, or
                            // when the old record sits under a different parent than the sub-list
                            // node found here.
                            if (node == prevNode)
                                break;

                            if (prevNode.ParentNode != intermediateNode)
                                break;

                            // The new node is inserted after the old one first so it takes the old
                            // position. Then the old record's subtree is removed and the anchor
                            // map is updated to the new node.
                            intermediateNode.InsertAfter(node, prevNode);
                            RemoveAllChildrenRecursively(prevNode);
                            intermediateNode.RemoveChild(prevNode);
                            document.anchorsToNodes[anchor] = node;
                            break;
                        }

                        // Direct case: records of the dictionary itself, matched against its
                        // immediate schema children. Replacement works as above, inserting next to
                        // prevNode inside dictionary.
                        if (dictionary.Name == elem.Name && GetImmediateSchemaChildByNameInternal(elem, node.Name) != null)
                        {
                            if (prevNode == null)
                            {
                                dictionary.AppendChild(node);
                                break;
                            }

                            if (node == prevNode)
                                break;

                            dictionary.InsertAfter(node, prevNode);
                            RemoveAllChildrenRecursively(prevNode);
                            dictionary.RemoveChild(prevNode);

                            document.anchorsToNodes[anchor] = node;
                            break;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Loads what node references and merges each new anchor into referencedNodes. It attaches
        /// the loaded record to its dictionary and then recurses into it, so references of
        /// references are followed. An anchor already in referencedNodes is neither attached again
        /// nor revisited, which ends the recursion on reference cycles.
        /// </summary>
        private void LoadReferencedHelper(XmlNodeCM node, Dictionary<string, Dictionary<CAnchor, XmlNodeCM>> referencedNodes, bool forceLoad, Dictionary<CAnchor, XmlNodeCM> allLoadedNodes, HashSet<XmlNodeCM> partialNodes)
        {
            var referencedNodesOfNode = LoadReferencedNodes(node, forceLoad, allLoadedNodes, partialNodes);

            foreach (string key in referencedNodesOfNode.Keys)
            {
                foreach (CAnchor anchor in referencedNodesOfNode[key].Keys)
                {
                    if (!referencedNodes.ContainsKey(key))
                        referencedNodes.Add(key, new Dictionary<CAnchor, XmlNodeCM>());
                    if (!referencedNodes[key].ContainsKey(anchor))
                    {
                        referencedNodes[key].Add(anchor, referencedNodesOfNode[key][anchor]);
                        AddDictionaryChildNode(key, referencedNodes[key][anchor]);
                        LoadReferencedHelper(referencedNodesOfNode[key][anchor], referencedNodes, forceLoad, allLoadedNodes, partialNodes);
                    }
                }
            }
        }
        /// <summary>
        /// Single-node form: runs the list form with fresh caches and reads node back from the
        /// list, so whatever the loading leaves in slot 0 is what the caller holds afterwards.
        /// </summary>
        public void LoadNodeAndReferenced(XmlNodeCM dictionary, ref XmlNodeCM node, bool forceLoad = false)
        {
            var nodeList = new List<XmlNodeCM> { node };
            LoadNodeAndReferenced(dictionary, nodeList, new Dictionary<CAnchor, XmlNodeCM>(), new HashSet<XmlNodeCM>(), forceLoad);
            node = nodeList[0];
        }
        /// <summary>
        /// Loads readed items with all referenced items that are needed for displaying referenced items
        /// rurthermore it populates dictionary object making it non-partial
        /// </summary>
        public virtual void LoadNodeAndReferenced(XmlNodeCM dictionary, List<XmlNodeCM> nodes, Dictionary<CAnchor, XmlNodeCM> allLoadedNodes, HashSet<XmlNodeCM> partialNodes, bool forceLoad = false, bool silent = true)
        {
            // Loads nodes fully with everything they reference, then restores the document's
            // change-tracking state so the loading is not recorded as an edit. Events and record
            // locking are off for the duration. The snapshots are taken before the try, so the
            // finally block restores them even when loading throws.
            bool tmpEnableEvents = this.enableEvents;
            this.enableEvents = false;
            bool tmpModified = Modified;

            var tmpChangedAnchors = new UniqueList<CAnchor>(changedAnchors);
            var tmpRemovedAnchors = new UniqueList<CAnchor>(removedAnchors);
            var tmpRemovedAnchorsDictionaries = new Dictionary<CAnchor, string>(removedAnchorsDictionaries);
            var tmpDoLockRecords = DoLockRecords;
            try
            {
                // partialFullLoadedNodes is emptied now and replaced by this run's set only when
                // loading succeeds. On an exception it stays empty.
                var newPartialFullLoadedNodes = new HashSet<XmlNodeCM>();
                partialFullLoadedNodes.Clear();
                DoLockRecords = false;
                LoadNodeAndReferencedHelper(dictionary, nodes, forceLoad, allLoadedNodes, newPartialFullLoadedNodes, silent);

                // Anchor references are processed only after all loading is done, both for the
                // requested nodes and for every node gathered in allLoadedNodes.
                foreach (var node in nodes)
                    ProcessAnchorReferencesInXmlImpl(node);

                foreach (var item in allLoadedNodes)
                    ProcessAnchorReferencesInXmlImpl(item.Value);

                partialFullLoadedNodes = newPartialFullLoadedNodes;

                // Nodes collected in this run are also added to the running set
                // allPartialFullLoadedNodes and to the caller's partialNodes. The helper itself is
                // given the fresh set, not partialNodes.
                foreach (var item in newPartialFullLoadedNodes)
                {
                    allPartialFullLoadedNodes.Add(item);
                    partialNodes.Add(item);
                }
            }
            finally
            {

                //Убираем из списков ключей изменения и удаления всё, что было сделано
                //во время загрузки связанных Node
                this.changedAnchors.Clear();
                this.removedAnchors.Clear();
                this.changedAnchors.AddRange(tmpChangedAnchors);
                this.removedAnchors.AddRange(tmpRemovedAnchors);
                // removedAnchorsDictionaries gets a new copy of the snapshot rather than the
                // snapshot object itself.
                this.removedAnchorsDictionaries = new Dictionary<CAnchor, string>(tmpRemovedAnchorsDictionaries);
           
                //Убираем флаг Modified, который мог выставиться
                this.Modified = tmpModified;

                this.enableEvents = tmpEnableEvents;
                this.Modified = tmpModified;
                DoLockRecords = tmpDoLockRecords;
            }
        }

        /// <summary>
        /// ref form used inside LoadXmlNode. It shares the caller's allLoadedNodes and partial-node
        /// set, and writes slot 0 of the list back into the caller's variable, which the searches
        /// then use before reading the target from the document.
        /// </summary>
        private void LoadNodeAndReferencedHelper(XmlNodeCM dictionary, ref XmlNodeCM node, bool forceLoad, Dictionary<CAnchor, XmlNodeCM> allLoadedNodes, HashSet<XmlNodeCM> partialNodes)
        {
            var nodeList = new List<XmlNodeCM> { node };
            LoadNodeAndReferencedHelper(dictionary, nodeList, forceLoad, allLoadedNodes, partialNodes);
            node = nodeList[0];
        }


        #endregion
    }
}
