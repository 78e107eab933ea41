/*
 * Builds schema-driven views of an XML configuration document. It finds which child nodes or
 * schema elements are flagged Lanlara:VisibleInTopDataGrid, which descendant schemas carry given
 * attributes, and which dictionary record a node belongs to. It frees nodes held in the
 * partial/full load sets and turns record text into detached nodes, switching raw document events
 * off while it does so and back on in a finally block. It also builds the list of outgoing
 * references of a record and compares two records against one schema, producing
 * DifferenceParameterInfo entries. The tree walks follow one pattern: each element child is
 * matched to its schema element, simple types are tested directly, and complex types are descended
 * into unless they carry Lanlara:AnchorRef, which marks a reference to a record held elsewhere.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using Lanlara.DB;
using Lanlara.LogRoute;

namespace Lanlara.Xml
{
    public partial class XmlWithSchemaDocument
    {
        #region Недокументировано

        /// <summary>
        /// Walks the real document subtree under node, not the schema, and returns the element
        /// descendants whose schema sets Lanlara:VisibleInTopDataGrid. Text, comment and other
        /// non-element children are skipped. The list is in depth-first document order, with a
        /// complex element placed before anything found inside it.
        /// </summary>
        public List<XmlNodeCM> GetNodesVisibleInTopDataGrid(XmlNodeCM node)
        {
            List<XmlNodeCM> result = new List<XmlNodeCM>();
            // The subtree is searched only if node's own schema is a complex type and node
            // actually has children. Otherwise the empty list is returned.
            if (CheckSchemaComplexType(GetSchemaElement(node)) != null && node.HasChildNodes)
            {
                XmlSchemaElement childSchema;
                foreach (XmlNodeCM childNode in node.ChildNodes)
                {
                    if (childNode.NodeType == XmlNodeType.Element)
                    {
                        childSchema = GetSchemaElement(childNode);
                        if (CheckSchemaSimpleType(childSchema) != null)
                        {
                            // A simple-type child is a leaf, so it is either added or ignored.
                            // There is nothing below it to visit.
                            if (GetSchemaAttributeInternal(childSchema, "Lanlara:VisibleInTopDataGrid", false))
                            {
                                result.Add(childNode);
                            }
                        }
                        else if (CheckSchemaComplexType(childSchema) != null)
                        {
                            // A complex child is tested for the flag itself, and its own children
                            // are then searched separately. Both the child and its descendants can
                            // end up in the result.
                            if (GetSchemaAttributeInternal(childSchema, "Lanlara:VisibleInTopDataGrid", false))
                            {
                                result.Add(childNode);
                            }
                            // A child whose schema carries Lanlara:AnchorRef at all is not
                            // descended into. What lies below it belongs to a referenced record,
                            // not to this one.
                            if (!HasSchemaAttributeInternal(childSchema, "Lanlara:AnchorRef"))
                            {
                                GetNodesVisibleInTopDataGridHelper(childNode, result);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Repeats the per-child logic of the public overload on a node already known to be complex
        /// and appends into the caller's list. Recursion follows actual child nodes, so it ends at
        /// the leaves of the document tree.
        /// </summary>
        private void GetNodesVisibleInTopDataGridHelper(XmlNodeCM node, List<XmlNodeCM> result)
        {
            if (node.HasChildNodes)
            {
                XmlSchemaElement childSchema;
                foreach (XmlNodeCM childNode in node.ChildNodes)
                {
                    if (childNode.NodeType == XmlNodeType.Element)
                    {
                        childSchema = GetSchemaElement(childNode);
                        if (CheckSchemaSimpleType(childSchema) != null)
                        {
                            if (GetSchemaAttributeInternal(childSchema, "Lanlara:VisibleInTopDataGrid", false))
                            {
                                result.Add(childNode);
                            }
                        }
                        else if (CheckSchemaComplexType(childSchema) != null)
                        {
                            if (GetSchemaAttributeInternal(childSchema, "Lanlara:VisibleInTopDataGrid", false))
                            {
                                result.Add(childNode);
                            }
                            if (!HasSchemaAttributeInternal(childSchema, "Lanlara:AnchorRef"))
                            {
                                GetNodesVisibleInTopDataGridHelper(childNode, result);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Schema-only counterpart of the node overload. It walks child particles of nodeSchema and
        /// needs no document instance, so it is static and uses GetSchemaAttribute instead of the
        /// Internal lookups. The result lists schema elements in depth-first schema order.
        /// </summary>
        public static List<XmlSchemaElement> GetNodesVisibleInTopDataGrid(XmlSchemaElement nodeSchema)
        {
            List<XmlSchemaElement> result = new List<XmlSchemaElement>();
            if (CheckSchemaComplexType(nodeSchema) != null)
            {
                // A complex type without child particles yields null here, and the method then
                // returns the empty list.
                ICollection childSchemas = GetSchemaChildren(nodeSchema);
                if (childSchemas != null)
                {
                    // The foreach casts each child to XmlSchemaElement. Any other item type in the
                    // collection would raise InvalidCastException.
                    foreach (XmlSchemaElement childSchema in childSchemas)
                    {
                        if (CheckSchemaSimpleType(childSchema) != null)
                        {
                            if (GetSchemaAttribute(childSchema, "Lanlara:VisibleInTopDataGrid", false))
                            {
                                result.Add(childSchema);
                            }
                        }
                        else if (CheckSchemaComplexType(childSchema) != null)
                        {
                            if (GetSchemaAttribute(childSchema, "Lanlara:VisibleInTopDataGrid", false))
                            {
                                result.Add(childSchema);
                            }
                            // The test is for null, so an AnchorRef attribute that is present but
                            // empty still stops the descent.
                            if (GetSchemaAttribute(childSchema, "Lanlara:AnchorRef") == null)
                            {
                                GetNodesVisibleInTopDataGridHelper(childSchema, result);
                            }
                        }
                    }
                }
            }
            return result;
        }

        private static void GetNodesVisibleInTopDataGridHelper(XmlSchemaElement nodeSchema, List<XmlSchemaElement> result)
        {
            // It is reached only for complex types, which may still have no child particles.
            ICollection childSchemas = GetSchemaChildren(nodeSchema);
            if (childSchemas == null)
                return;
            foreach (XmlSchemaElement childSchema in childSchemas)
            {
                if (CheckSchemaSimpleType(childSchema) != null)
                {
                    if (GetSchemaAttribute(childSchema, "Lanlara:VisibleInTopDataGrid", false))
                    {
                        result.Add(childSchema);
                    }
                }
                else if (CheckSchemaComplexType(childSchema) != null)
                {
                    if (GetSchemaAttribute(childSchema, "Lanlara:VisibleInTopDataGrid", false))
                    {
                        result.Add(childSchema);
                    }
                    // Besides the AnchorRef test, descent also stops where CheckRecurseElementType
                    // reports the child. Unlike the node walk, which ends at document leaves, a
                    // schema walk has no such natural end if a type refers back to itself.
                    if (GetSchemaAttribute(childSchema, "Lanlara:AnchorRef") == null && !CheckRecurseElementType(childSchema))
                    {
                        GetNodesVisibleInTopDataGridHelper(childSchema, result);
                    }
                }
            }
        }

        /// <summary>
        /// Освобождает частично-полностью загруженные ноды, кроме исключенных
        /// </summary>
        /// <param name="excludeNodes">Ноды, которые не освобождаются</param>
        public void FreePartialFullLoadedNodes(HashSet<XmlNodeCM> excludeNodes = null)
        {
            // The set is copied into an array first, so the loop runs over a fixed snapshot even
            // if FreeNode removes entries from partialFullLoadedNodes while it works.
            XmlNodeCM[] nodes = new XmlNodeCM[partialFullLoadedNodes.Count];
            partialFullLoadedNodes.CopyTo(nodes);
            for (int i = 0; i < nodes.Length; i++)
            {
                // A null excludeNodes frees every node in the snapshot. Otherwise only nodes
                // absent from the set are freed; membership follows the HashSet's equality for
                // XmlNodeCM.
                if (excludeNodes == null || !excludeNodes.Contains(nodes[i]))
                {
                    FreeNode(nodes[i], true);
                }
            }
        }

        public void FreeAllPartialFullLoadedNodes()
        {
            // Same snapshot-then-free pattern as FreePartialFullLoadedNodes, but over
            // allPartialFullLoadedNodes and with no exclusions.
            XmlNodeCM[] nodes = new XmlNodeCM[allPartialFullLoadedNodes.Count];
            allPartialFullLoadedNodes.CopyTo(nodes);
            for (int i = 0; i < nodes.Length; i++)
            {
                FreeNode(nodes[i], true);
            }
        }


        public void FreeLoadedNodes(XmlNodeCM dictionary)
        {
            // Each sub-dictionary returned for dictionary is handled separately. Only its direct
            // children are visited, not deeper descendants.
            List<XmlNodeCM> subDictionaries = GetSubDictionaries(dictionary);

            foreach (XmlNodeCM subDictionary in subDictionaries)
            {
                for (XmlNodeCM node = subDictionary.FirstChild; node != null; node = node.NextSibling)
                {
                    // Nodes that IsPartialNode reports stay loaded. Every other direct child is
                    // freed, and IsDictionaryNode decides the second argument of FreeNode for each
                    // one.
                    if (!IsPartialNode(node))
                    {
                        FreeNode(node, IsDictionaryNode(node));
                    }
                }
            }
        }

        /// <summary>
        /// Находит ноду-справочник, к которой относится данная нода 
        /// </summary>
        public XmlNodeCM GetDictionaryRecordForNode(XmlNodeCM node)
        {
            // Climbs from node toward the root and stops at the first node whose parent is a
            // dictionary, or at the top when there is no parent. Example: starting at a field
            // inside Dictionary/Record/Field, the loop steps up to Record, sees that Record's
            // parent is a dictionary, and returns Record. A null node is returned as null.
            XmlNodeCM result = node;
            // The schema is looked up once, for the starting node only, and is not refreshed while
            // climbing. If the starting node's schema has Lanlara:DatabaseTable set, the loop
            // never runs and node itself is returned. A non-element start gets a null schema.
            XmlSchemaElement nodeSchema = node != null && node.NodeType == XmlNodeType.Element ? GetSchemaElement(node) : null;
            while (result != null && result.ParentNode != null && !IsDictionary(result.ParentNode) && !GetSchemaAttributeInternal(nodeSchema, "Lanlara:DatabaseTable", false))
            {
                result = result.ParentNode;
            }

            return result;
        }

        #endregion

        // Загружает подчиненные ноды справочников, соответствующие записям records. Схемы нод загружаемых объектов берутся из схемы newNodeSchema
        private List<XmlNodeCM> LoadXmlInternalParallel(List<ConfigDBRecordBase> records, XmlSchemaElement newNodeSchema, bool loadIdentityOnly)
        {
            // копируем текущее значение
            bool wasEventsSubscribed = rawDocumentEventsSubscribed;

            // чтобы отключить события
            if (wasEventsSubscribed)
            {
                // Events stay detached for the whole build, so nodes created and filled in here
                // raise no raw document events to subscribers. The finally block reattaches them
                // only if they were attached on entry.
                UnsubscribeToRawDocumentEvents();
            }

            // On failure the list holds whatever was built before the exception. In full mode that
            // is the empty list, because result is replaced only after LoadNodes returns.
            List<XmlNodeCM> result = new List<XmlNodeCM>();
            try
            {
                if (!loadIdentityOnly)
                {
                    // Full mode hands all records to CreateXmlNodeCMWrapper, which builds complete
                    // nodes from them against newNodeSchema. Its LoadNodes(true) result becomes
                    // the return value.
                    CreateXmlNodeCMWrapper builder = new CreateXmlNodeCMWrapper(document, records, newNodeSchema, null, 0, database.LoadNodesLinkedBy2, database.LoadNodesLinkedBy2);
                    result = builder.LoadNodes(true);

                }
                else
                {
                    foreach (ConfigDBRecordBase record in records)
                    {
                        // Identity-only mode needs newNodeSchema to build the default node. With a
                        // null schema every record is skipped and the result stays empty.
                        if (newNodeSchema != null)
                        {
                            XmlNodeCM newNode = CreateDefaultXmlNode(newNodeSchema);
                            XmlNodeCM identityNode = GetIdentityNode(newNode, newNodeSchema);
                            if (identityNode != null)
                            {
                                // The stored record text becomes the text content of the identity
                                // node. It is not parsed as markup here, which is what separates
                                // this path from the full load.
                                identityNode.InnerText = record.xml;
                            }
                            // Records with an empty Id get no record anchor on their node.
                            if (!record.Id.IsEmpty())
                            {
                                SetRecordAnchor(newNode, record.Id);
                            }

                            // CleanNode runs before the marker attributes are added, so
                            // FavoriteNode and PartialNode are present on the returned node
                            // whatever CleanNode does.
                            CleanNode(newNode, newNodeSchema);

                            if (record.favorite) //избранная нода
                                AddXmlAttribute(newNode, "FavoriteNode", "true");
                            // Every node built in identity-only mode is tagged PartialNode="true",
                            // favourite or not.
                            AddXmlAttribute(newNode, "PartialNode", "true");

                            result.Add(newNode);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed rather than passed to the caller. The
                // caller may therefore get fewer nodes than records, or none.
                Log.Write(ex);
            }
            finally
            {
                // включаем события обратно
                if (wasEventsSubscribed)
                {
                    SubscribeToRawDocumentEvents();
                }
            }

            return result;
        }

        /// <summary>
        /// Создает ноду в документе по данному текстовому представлению без добавления в документ
        /// </summary>
        public XmlNodeCM LoadXmlInternal(string xml)
        {
            // копируем текущее значение
            bool wasEventsSubscribed = rawDocumentEventsSubscribed;

            // чтобы отключить события
            if (wasEventsSubscribed)
            {
                // Same event suspension as the parallel loader. Here the parse is a single call,
                // and the finally block restores events whether or not it throws.
                UnsubscribeToRawDocumentEvents();
            }

            // If reading throws, events are subscribed again and the exception is passed on.
            XmlNodeCM result;
            try
            {
                // The node is read with an empty anchor. The returned node is not inserted into
                // the document tree.
                result = CreateXmlNodeCMWrapper.ReadNodeFromXml(document, xml, CAnchor.Empty());
            }
            finally
            {
                // включаем события обратно
                if (wasEventsSubscribed)
                {
                    SubscribeToRawDocumentEvents();
                }
            }

            return result;
        }
        /// <summary>
        /// Создает ноды в документе по данным текстовым представлениям без добавления в документ и с исправлением ошибок,
        /// возникающих в результате неоднозначностей, вызванных особенностями устройства XML.
        /// </summary>
        public List<Pair<ConfigDBRecord, XmlNodeCM>> LoadXmlInternalMultiple(List<ConfigDBRecord> records)
        {
            // Capacity is records.Count, but the result can be shorter: records with null or empty
            // text, or text that no parse attempt accepts, add no pair. Surviving pairs keep the
            // order of records.
            List<Pair<ConfigDBRecord, XmlNodeCM>> result = new List<Pair<ConfigDBRecord, XmlNodeCM>>(records.Count);

            // копируем текущее значение
            bool wasEventsSubscribed = rawDocumentEventsSubscribed;

            // чтобы отключить события
            if (wasEventsSubscribed)
            {
                UnsubscribeToRawDocumentEvents();
            }

            try
            {
                // One NameTable is shared across the records, so element and attribute names that
                // repeat between records are stored once.
                XmlNameTable nameTable = new NameTable();
                foreach (ConfigDBRecord c in records)
                {
                    if (!String.IsNullOrEmpty(c.xml))
                    {
                        XmlNodeCM xcm = null;
                        string xml = c.xml;
                        try
                        {
                            // WhitespaceHandling.Significant keeps significant whitespace nodes
                            // and drops insignificant whitespace-only text between elements.
                            using (XmlTextReader reader = new XmlTextReader(new StringReader(xml), nameTable) { WhitespaceHandling = WhitespaceHandling.Significant })
                            {
                                // First attempt: parse the stored text as is. Only an XmlException
                                // moves on to the fallbacks; other exceptions go to the outer
                                // catch and end the whole loop.
                                xcm = document.ReadNode(reader);
                            }
                        }
                        catch (XmlException ex)
                        {
                            Log.Write(ex);
                            try
                            {
                                // Second attempt: strip invalid characters and parse again, this
                                // time without the shared name table. xml is reassigned, so the
                                // wrapping attempt below also works on the cleaned text.
                                string newXml = CreateXmlNodeCMWrapper.RemoveInvalidXmlChars(xml);
                                if (newXml != xml)
                                {
                                    xml = newXml;
                                    using (XmlTextReader reader = new XmlTextReader(new StringReader(xml)) { WhitespaceHandling = WhitespaceHandling.Significant })
                                    {
                                        xcm = document.ReadNode(reader);
                                    }
                                }
                                else
                                {
                                    // When cleaning changed nothing, a reparse would fail the same
                                    // way. The rethrow is caught by the bare catch just below,
                                    // which goes straight to the wrapping attempt; a failed
                                    // reparse of cleaned text ends up there too.
                                    throw;
                                }
                            }
                            catch
                            {
                                try
                                {
                                    // Third attempt: wrap the text in a temporary element so that
                                    // content not valid as a standalone document can still be
                                    // read. Example: the stored text plain fails at root level,
                                    // becomes <tempNodeForWrap>plain</tempNodeForWrap>, and yields
                                    // the text node plain.
                                    using (XmlTextReader reader = new XmlTextReader(new StringReader(String.Format("<tempNodeForWrap>{0}</tempNodeForWrap>", xml)), nameTable) { WhitespaceHandling = WhitespaceHandling.Significant })
                                    {
                                        xcm = document.ReadNode(reader);
                                        // Only the wrapper's first child is kept, and it may be a
                                        // text node rather than an element. An empty wrapper gives
                                        // null, and that record is then dropped.
                                        xcm = xcm != null ? xcm.FirstChild : null;

                                    }
                                }
                                catch(Exception e)
                                {
                                    Log.Write(e);
                                }
                            }
                        }
                        // A record none of the three attempts could read leaves xcm null and adds
                        // no pair.
                        if (xcm != null)
                        {
                            result.Add(new Pair<ConfigDBRecord, XmlNodeCM>(c, xcm));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure outside the per-record fallbacks stops processing. The pairs collected
                // so far are still returned.
                Log.Write(e);
            }
            finally
            {
                // включаем события обратно
                if (wasEventsSubscribed)
                {
                    SubscribeToRawDocumentEvents();
                }
            }

            return result;
        }

        /// <summary>
        /// Проверяет, есть ли подчиненные справочники
        /// </summary>
        public static bool CheckForSubdictionaries(List<XmlNodeCM> subDictionaries, string dictionaryName)
        {
            // Examples: an empty list gives false; a single entry named dictionaryName gives
            // false; a single entry with another name, or any two entries, gives true.
            return subDictionaries.Count > 1 || (subDictionaries.Count == 1 && subDictionaries[0].Name != dictionaryName);
        }
        /// <summary>
        /// Проверяет, есть ли подчиненные справочники
        /// </summary>
        public bool CheckForSubdictionaries(XmlSchemaElement dictSchema)
        {
            // Same rule as the static overload, applied to the schema elements GetSubDictionaries
            // returns, with dictSchema.Name as the name to compare against.
            List<XmlSchemaElement> subDictionaries = GetSubDictionaries(dictSchema);
            return subDictionaries.Count > 1 || (subDictionaries.Count == 1 && subDictionaries[0].Name != dictSchema.Name);
        }
        #region Поиск в схеме

        /// <summary>
        /// Находит схемы дочерних нод с указанным атрибутом
        /// </summary>
        public static List<XmlSchemaElement> GetSchemaWithSchemaAttribute(XmlSchemaElement nodeSchema, string attributeName, bool processAnchorRefs = true)
        {
            // Depth-first over descendant schema elements. Each one is added before its own
            // descendants if attributeName is present on it with any value, even an empty one,
            // since the test is only for null.
            List<XmlSchemaElement> result = new List<XmlSchemaElement>();

            // Схема дочерних элементов
            ICollection childSchemas = GetSchemaChildren(nodeSchema);
            if (childSchemas != null)
            {
                foreach (XmlSchemaElement childSchema in childSchemas)
                {
                    string attributeValue = GetSchemaAttribute(childSchema, attributeName);
                    if (attributeValue != null)
                    {
                        result.Add(childSchema);
                    }
                    // Elements reported by CheckRecurseElementType are still tested themselves but
                    // not descended into.
                    if (!CheckRecurseElementType(childSchema))
                    {
                        // With processAnchorRefs false, children with a non-empty AnchorRef are
                        // not entered. When it is true, this static version descends into the
                        // AnchorRef child's own schema and does not follow the reference.
                        if (processAnchorRefs || string.IsNullOrEmpty(GetSchemaAttribute(childSchema, "Lanlara:AnchorRef")))
                        {
                            result.AddRange(GetSchemaWithSchemaAttribute(childSchema, attributeName, processAnchorRefs));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Находит схемы дочерних нод с указанным атрибутом
        /// </summary>
        public List<XmlSchemaElement> GetSchemaWithSchemaAttributeInternal(XmlSchemaElement nodeSchema, string attributeName, bool processAnchorRefs = true)
        {
            // Same traversal as the static version, but with the Internal lookups. An AnchorRef
            // child is followed to the schema element it names under SchemaRoot instead of being
            // searched in place.
            List<XmlSchemaElement> result = new List<XmlSchemaElement>();

            // Схема дочерних элементов
            ICollection childSchemas = GetSchemaChildren(nodeSchema);
            if (childSchemas != null)
            {
                foreach (XmlSchemaElement childSchema in childSchemas)
                {
                    string attributeValue = GetSchemaAttributeInternal(childSchema, attributeName);
                    if (attributeValue != null)
                    {
                        result.Add(childSchema);
                    }
                    if (!CheckRecurseElementTypeInternal(childSchema))
                    {
                        string refAttrValue = GetSchemaAttributeInternal(childSchema, "Lanlara:AnchorRef");
                        if (processAnchorRefs || string.IsNullOrEmpty(refAttrValue))
                        {
                            XmlSchemaElement processedSchema = childSchema;
                            if (!string.IsNullOrEmpty(refAttrValue))
                            {
                                // The reference value is resolved as a path from SchemaRoot, so
                                // the search continues in the referenced record's schema.
                                processedSchema = GetSchemaChild(SchemaRoot, refAttrValue);
                            }
                            result.AddRange(GetSchemaWithSchemaAttributeInternal(processedSchema, attributeName, processAnchorRefs));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Multi-attribute form of the search. A single pass fills result with one list per
        /// attribute name, so the schema tree is walked once rather than once per name.
        /// </summary>
        public void GetSchemaWithSchemaAttributeInternal(XmlSchemaElement nodeSchema, List<string> attributeNames, Dictionary<string, List<XmlSchemaElement>> result, bool processAnchorRefs = true)
        {
            // Схема дочерних элементов
            ICollection childSchemas = GetSchemaChildren(nodeSchema);
            if (childSchemas != null)
            {
                foreach (XmlSchemaElement childSchema in childSchemas)
                {
                    foreach (string attributeName in attributeNames)
                    {
                        string attributeValue = GetSchemaAttributeInternal(childSchema, attributeName);
                        if (attributeValue != null)
                        {
                            // A key is created only when the first match for that name is found.
                            // Names with no match get no key at all. Example: names A and B, with
                            // one child carrying only A, leave result holding A with that child
                            // and no B entry.
                            if (!result.ContainsKey(attributeName))
                            {
                                result.Add(attributeName, new List<XmlSchemaElement>());
                            }
                            // result belongs to the caller and is only appended to. A dictionary
                            // passed in non-empty keeps its earlier entries, and an element
                            // carrying several of the names appears in several lists.
                            result[attributeName].Add(childSchema);
                        }
                    }
                    
                    if (!CheckRecurseElementTypeInternal(childSchema))
                    {
                        string refAttrValue = GetSchemaAttributeInternal(childSchema, "Lanlara:AnchorRef");
                        if (processAnchorRefs || string.IsNullOrEmpty(refAttrValue))
                        {
                            XmlSchemaElement processedSchema = childSchema;
                            if (!string.IsNullOrEmpty(refAttrValue))
                            {
                                processedSchema = GetSchemaChild(SchemaRoot, refAttrValue);
                            }
                            GetSchemaWithSchemaAttributeInternal(processedSchema, attributeNames, result, processAnchorRefs);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Returns true if parentSchema or any descendant schema has a Lanlara:VisibleIf condition
        /// whose text mentions node.Name.
        /// </summary>
        public bool CheckNodeInVisibleIf(XmlSchemaElement parentSchema, XmlNodeCM node)
        {
            //Visible If
            List<XmlSchemaElement> visibleIfNodeSchemas = GetSchemaWithSchemaAttributeInternal(parentSchema, "Lanlara:VisibleIf");
            // parentSchema is put first so that its own condition is checked before those of its
            // descendants.
            visibleIfNodeSchemas.Insert(0, parentSchema);
            foreach (XmlSchemaElement visibleIfNodeSchema in visibleIfNodeSchemas)
            {
                string visibleIfCondition = GetSchemaAttributeInternal(visibleIfNodeSchema, "Lanlara:VisibleIf");
                // This is a plain case-sensitive substring test on the condition text. A condition
                // that mentions TotalCost therefore also matches a node named Cost.
                if (!string.IsNullOrEmpty(visibleIfCondition) && visibleIfCondition.Contains(node.Name))
                    return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Builds the list of records the given record points to. It returns null unless the node
        /// has a record anchor, its schema maps to a saving dictionary, and a root schema element
        /// exists.
        /// </summary>
        public static ReferencesInfo GetReferencesInfo(XmlNodeCM node, XmlSchemaElement nodeSchema)
        {
            XmlSchema schemaRoot = GetSchemaRoot(nodeSchema);
            // The first item of the schema root is taken as the root element. That item must be an
            // XmlSchemaElement or the cast throws.
            XmlSchemaElement rootSchema = schemaRoot != null ? (XmlSchemaElement)schemaRoot.Items[0] : null;

            CAnchor nodeId = GetRecordAnchor(node, true);
            XmlSchemaElement thisDictionarySchema = GetSavingDictionaryForNode(nodeSchema);
            ReferencesInfo result = null;
            if (!nodeId.IsEmpty() && thisDictionarySchema != null && rootSchema != null)
            {
                result = new ReferencesInfo(nodeId, thisDictionarySchema.Name);
                // Each node carrying an anchor reference is mapped back to its schema. Its full
                // path is resolved against nodeSchema, and the AnchorRef path found there is then
                // resolved from the root to reach the referenced dictionary.
                List<XmlNodeCM> anchorRefs = GetNodesWithAnchorRef(node, false);
                foreach (XmlNodeCM anchorRef in anchorRefs)
                {
                    string schemaPath = GetFullNodePath(anchorRef, false);
                    XmlSchemaElement schemaInRecord = GetSchemaChild(nodeSchema, schemaPath);
                    string schemaRef = GetSchemaAttribute(schemaInRecord, "Lanlara:AnchorRef");
                    XmlSchemaElement refSchema = GetSchemaChild(rootSchema, schemaRef);
                    XmlSchemaElement refDictionarySchema = GetSavingDictionaryForNode(refSchema);
                    CAnchor refAnchor = GetRecordAnchorRef(anchorRef, false);
                    // References with an empty target anchor, or whose target schema has no saving
                    // dictionary, are skipped rather than added as blank entries.
                    if (!refAnchor.IsEmpty() && refDictionarySchema != null)
                    {
                        ReferenceInfo refInfo = new ReferenceInfo(refAnchor, refDictionarySchema.Name);
                        result.References.Add(refInfo);
                    }
                }
            }
            return result;
        }

        #region Сравнение

        // Проверить на различия между двумя XmlNodeCM с одинаковыми схемами  и в случае обнаружения различий сформировать сообщение
        // processEnumsInOld - если задан, то применять енумы к элементу oldRecord
        // compareAnchorRefs - если задан, то для схем, содержащих Lanlara:AnchorRef в дочернем элементе, будут записаны различия
        // database - обрабатывать Lanlara:AnchorRef
        public static void CollectDifferences(XmlNodeCM oldRecord, XmlNodeCM newRecord, XmlSchemaElement recordSchema,
            List<DifferenceParameterInfo> differences, bool processEnumsInOld = false, bool compareAnchorRefs = false,
            DatabaseWrapper database = null)
        {
            // Для всех нод oldRecord
            XmlNodeCM child = oldRecord.FirstChild;
            // identity is the index of child among all children of oldRecord, non-element nodes
            // included, because it is incremented on every loop pass. It is used to pair a
            // repeated old element with the element at the same index in newRecord.
            int identity = 0;
            while (child != null)
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    // Only the direct child schema with the same name is looked up. Elements not
                    // described there are skipped together with everything below them.
                    XmlSchemaElement childSchema = GetImmediateSchemaChildByName(recordSchema, child.Name);
                    // Elements without a schema entry, or marked Lanlara:Omit, are never
                    // compared.
                    if (childSchema != null && !GetSchemaAttribute(childSchema, "Lanlara:Omit", false))
                    {
                        if (CheckSchemaSimpleType(childSchema) != null)
                        {
                            // A simple-type child is compared by text with the new node of the
                            // same schema name.
                            XmlNodeCM newChild = GetNode(newRecord, childSchema.Name);

                            // Если ноды в newSchema вообще нет, то в любом случае добавляем различия
                            if (newChild != null)
                            {
                                // This and the converters below overwrite InnerText in place.
                                // newRecord is always changed, and oldRecord only when
                                // processEnumsInOld is set, so with the flag off converted new
                                // text is compared with raw old text.
                                ProcessEnumerations(childSchema, newChild);

                                if (processEnumsInOld)
                                    ProcessEnumerations(childSchema, child);

                                string convertorName = GetSchemaAttribute(childSchema, "Lanlara:Converter");
                                if (convertorName != null)
                                {
                                    string convertorParams = GetSchemaAttribute(childSchema, "Lanlara:ConverterParams");
                                    // The factory is created only when Lanlara:Converter is
                                    // present. ConverterParams may be absent and is then passed as
                                    // null.
                                    UI.CustomValueConverterFactory factory = new UI.CustomValueConverterFactory(convertorName, convertorParams, null, database);
                                    UI.CustomValueConverter converter = factory.CreateConverter(newChild);
                                    if (converter != null)
                                    {
                                        factory.InitConverter(converter, newChild, childSchema);
                                        // The new value is replaced by the converter's display
                                        // form, so differences are recorded in display terms
                                        // rather than stored terms.
                                        newChild.InnerText = converter.ConvertValueToRepresentation(newChild.InnerText);
                                    }
                                    if (processEnumsInOld)
                                    {
                                        converter = factory.CreateConverter(child);
                                        if (converter != null)
                                        {
                                            factory.InitConverter(converter, child, childSchema);
                                            child.InnerText = converter.ConvertValueToRepresentation(child.InnerText);
                                        }
                                    }
                                }

                                // The texts are compared with ordinary string equality, which is
                                // ordinal and case-sensitive. Only unequal values produce an
                                // entry.
                                if (child.InnerText != newChild.InnerText)
                                {
                                    // The parameter label is the node's UI name, or its UI caption
                                    // when the name is empty. Every branch that uses GetNodeUIName
                                    // applies this fallback.
                                    string parameterName = GetNodeUIName(child, childSchema, false);

                                    if (string.IsNullOrEmpty(parameterName))
                                        parameterName = GetNodeUICaption(child, childSchema, false);

                                    differences.Add(new DifferenceParameterInfo(parameterName, child.InnerText, newChild.InnerText));
                                }
                            }
                            else
                            {
                                string parameterName = GetNodeUIName(child, childSchema, false);

                                if (string.IsNullOrEmpty(parameterName))
                                    parameterName = GetNodeUICaption(child, childSchema, false);

                                // A simple child missing from newRecord is recorded with its old
                                // text and an empty new value.
                                differences.Add(new DifferenceParameterInfo(parameterName, child.InnerText, ""));
                            }

                        }
                        else // Содержит дочерние элементы 
                        {
                            // A complex child without AnchorRef is compared field by field through
                            // recursion. The new counterpart is chosen by position when newRecord
                            // has several children of that name and by uniqueness when it has one.
                            if (string.IsNullOrEmpty(GetSchemaAttribute(childSchema, "Lanlara:AnchorRef")))
                            {
                                XmlNodeCM[] newChildren = GetImmediateChildrenByName(newRecord, childSchema.Name);
                                // В случае, если есть несколько дочерних элементов с одинаковыми именами в childSchema,то встаем на определенного элемента в newRecord, не дожидаясь отработки обработчиком ссылочных валидаторов
                                if (newChildren != null && newChildren.Length > 1 && newChildren.Length > identity)
                                {
                                    CollectDifferences(child, newChildren[identity], childSchema, differences, processEnumsInOld, compareAnchorRefs, database);
                                }                                
                                else if (newChildren != null && newChildren.Length == 1)
                                {
                                    CollectDifferences(child, newChildren[0], childSchema, differences, processEnumsInOld, compareAnchorRefs, database);
                                }
                                else
                                {
                                    string parameterName = GetNodeUIName(child, childSchema, false);

                                    if (string.IsNullOrEmpty(parameterName))
                                        parameterName = GetNodeUICaption(child, childSchema, false);

                                    // When no counterpart can be chosen, a single entry naming the
                                    // element is recorded, with both values empty.
                                    differences.Add(new DifferenceParameterInfo(parameterName, "", ""));
                                }
                            }
                            // Сравниваем ссылки, используется для сравнения ноды Анкор    
                            else if (compareAnchorRefs)
                            {
                                XmlNodeCM[] newChildren = GetImmediateChildrenByName(newRecord, childSchema.Name);
                                XmlSchemaObjectCollection childSchemaCollection = GetSchemaChildren(recordSchema);
                                string anchorRef = GetSchemaAttribute(childSchema, "Lanlara:AnchorRef");
                                // isArray holds when recordSchema has exactly one child particle,
                                // meaning the record is a list of references of a single kind.
                                // That list is compared as a whole.
                                bool isArray = childSchemaCollection != null && childSchemaCollection.Count == 1 && !string.IsNullOrEmpty(anchorRef);


                                XmlSchema schemaRoot = GetSchemaRoot(recordSchema);
                                XmlSchemaElement rootSchema = schemaRoot != null ? (XmlSchemaElement)schemaRoot.Items[0] : null;
                                // The reference path is resolved from the root schema element to
                                // find the referenced dictionary. That dictionary name is used to
                                // look up readable identities for anchors.
                                XmlSchemaElement refSchema = GetSchemaChild(rootSchema, anchorRef);
                                XmlSchemaElement refDictionarySchema = GetSavingDictionaryForNode(refSchema);

                                if (newChildren != null)
                                {
                                    if (isArray)
                                    {
                                        XmlNodeCM[] oldChildren = GetImmediateChildrenByName(oldRecord, childSchema.Name);
                                        // Positions are compared up to the longer list, and a
                                        // missing side counts as an empty anchor. Example: old
                                        // refs A, B and new ref A compare equal at 0 and give one
                                        // entry at 1, B against the EmptyNode text.
                                        int countOfIterations = Math.Max(newChildren.Length, oldChildren.Length);
                                        for (int i = 0; i < countOfIterations; i++)
                                        {
                                            CAnchor oldNodeRef = i < oldChildren.Length
                                              ? GetRecordAnchorRef(oldChildren[i], true)
                                              : CAnchor.Empty();

                                            CAnchor newNodeRef = i < newChildren.Length
                                                ? GetRecordAnchorRef(newChildren[i], true)
                                                : CAnchor.Empty();

                                            if (oldNodeRef != newNodeRef)
                                            {
                                                string oldIdentity = "";
                                                string newIdentity = "";
                                                // Identities are looked up only when a database and
                                                // the referenced dictionary are both available. Each
                                                // value then reads (identity)<anchor>; without them
                                                // it is just <anchor>, and an empty anchor shows the
                                                // localized EmptyNode text.
                                                if (database != null && refDictionarySchema != null)
                                                {
                                                    DateTime creationDate;
                                                    int recordVersion;
                                                    oldIdentity =
                                                        !oldNodeRef.IsEmpty()
                                                            ? database.GetRecordIdentity(refDictionarySchema.Name, oldNodeRef, out creationDate, out recordVersion)
                                                            : "";
                                                    if (!string.IsNullOrEmpty(oldIdentity))
                                                        oldIdentity = $"({oldIdentity})";

                                                    newIdentity =
                                                        !newNodeRef.IsEmpty()
                                                            ? database.GetRecordIdentity(refDictionarySchema.Name, newNodeRef, out creationDate, out recordVersion)
                                                            : "";
                                                    if (!string.IsNullOrEmpty(newIdentity))
                                                        newIdentity = $"({newIdentity})";
                                                }
                                                string oldRefStr = $"{oldIdentity}<{(oldNodeRef.IsEmpty() ? Messages.Get("EmptyNode") : oldNodeRef.ToString())}>";
                                                string newRefStr = $"{newIdentity}<{(newNodeRef.IsEmpty() ? Messages.Get("EmptyNode") : newNodeRef.ToString())}>";
                                                // Entries are labelled
                                                // RecordUIName/ChildCaptionOrName, so list positions
                                                // under one record share a label.
                                                string differenceDescription = $"{GetNodeUIName(oldRecord, recordSchema, false)}/{GetCaptionOrName(childSchema)}";

                                                differences.Add(new DifferenceParameterInfo(differenceDescription, oldRefStr,
                                                    newRefStr));
                                            }
                                        }

                                        // Jumping to the last child ends the outer loop after this
                                        // pass. The whole array has just been compared, so without
                                        // the jump every later sibling of the same name would
                                        // repeat the comparison.
                                        child = oldRecord.LastChild;
                                    }
                                    else if (newChildren.Length >= 1 && newChildren.Length > identity)
                                    {
                                        // Non-array case with a counterpart at the same index: the
                                        // two reference anchors are compared directly.
                                        CAnchor oldRef = GetRecordAnchorRef(child, true);
                                        CAnchor newRef = GetRecordAnchorRef(newChildren[identity], true);
                                        if (oldRef != newRef)
                                        {
                                            string oldIdentity = "";
                                            string newIdentity = "";
                                            if (database != null && refDictionarySchema != null)
                                            {
                                                DateTime creationDate;
                                                int recordVersion;
                                                oldIdentity =
                                                    !oldRef.IsEmpty()
                                                        ? database.GetRecordIdentity(refDictionarySchema.Name, oldRef, out creationDate, out recordVersion)
                                                        : "";
                                                if (!string.IsNullOrEmpty(oldIdentity))
                                                    oldIdentity = $"({oldIdentity})";

                                                newIdentity =
                                                    !newRef.IsEmpty()
                                                        ? database.GetRecordIdentity(refDictionarySchema.Name, newRef, out creationDate, out recordVersion)
                                                        : "";
                                                if (!string.IsNullOrEmpty(newIdentity))
                                                    newIdentity = $"({newIdentity})";
                                            }

                                            string oldRefString = $"{oldIdentity}<{(oldRef.IsEmpty() ? Messages.Get("EmptyNode") : oldRef.ToString())}>";
                                            string newRefString = $"{newIdentity}<{(newRef.IsEmpty() ? Messages.Get("EmptyNode") : newRef.ToString())}>";
                                            // This branch labels the entry with the child's
                                            // caption or name alone, without the record prefix
                                            // used by the other reference branches.
                                            string procedureName = GetCaptionOrName(childSchema);
                                            differences.Add(new DifferenceParameterInfo(procedureName, oldRefString, newRefString));
                                        }
                                    }
                                    else if (newChildren.Length == 1)
                                    {
                                        // Fallback for a single new child when identity lies past
                                        // it: the child is compared with that one counterpart.
                                        // With several new children and identity past their end,
                                        // no entry is recorded.
                                        CAnchor oldRef = GetRecordAnchorRef(child, true);
                                        CAnchor newRef = GetRecordAnchorRef(newChildren[0], true);
                                        if (oldRef != newRef)
                                        {
                                            string oldIdentity = "";
                                            string newIdentity = "";
                                            if (database != null && refDictionarySchema != null)
                                            {
                                                DateTime creationDate;
                                                int recordVersion;
                                                oldIdentity =
                                                    !oldRef.IsEmpty()
                                                        ? database.GetRecordIdentity(refDictionarySchema.Name, oldRef, out creationDate, out recordVersion)
                                                        : "";
                                                if (!string.IsNullOrEmpty(oldIdentity))
                                                    oldIdentity = $"({oldIdentity})";

                                                newIdentity =
                                                    !newRef.IsEmpty()
                                                        ? database.GetRecordIdentity(refDictionarySchema.Name, newRef, out creationDate, out recordVersion)
                                                        : "";
                                                if (!string.IsNullOrEmpty(newIdentity))
                                                    newIdentity = $"({newIdentity})";
                                            }


                                            string oldRefString = $"{oldIdentity}<{(oldRef.IsEmpty() ? Messages.Get("EmptyNode") : oldRef.ToString())}>";
                                            string newRefString = $"{newIdentity}<{(newRef.IsEmpty() ? Messages.Get("EmptyNode") : newRef.ToString())}>";
                                            string differenceDescription = $"{GetNodeUIName(oldRecord, recordSchema, false)}/{GetCaptionOrName(childSchema)}";
                                            differences.Add(new DifferenceParameterInfo(differenceDescription, oldRefString, newRefString));
                                        }
                                    }
                                }
                                else if (!IsNoItemNode(child)) // если обрабатываемый элемент не элемент-пустышка
                                {
                                    CAnchor oldRef = GetRecordAnchorRef(child, true);
                                    string identityString = "";
                                    if (database != null && refDictionarySchema != null && !oldRef.IsEmpty())
                                    {
                                        DateTime creationDate;
                                        int recordVersion;
                                        identityString = database.GetRecordIdentity(refDictionarySchema.Name, oldRef, out creationDate, out recordVersion);
                                        if (!String.IsNullOrEmpty(identityString))
                                            identityString = $"({identityString})";
                                    }
                                    string differenceName = GetNodeUIName(oldRecord, recordSchema, false) + "/"
                                                            + GetCaptionOrName(childSchema);
                                    string oldRefString = $"{identityString}<{(oldRef.IsEmpty() ? Messages.Get("EmptyNode") : oldRef.ToString())}>";
                                    string newRefString = $"<{Messages.Get("EmptyNode")}>";
                                    differences.Add(new DifferenceParameterInfo(differenceName, oldRefString,
                                        newRefString));
                                }
                            }
                        }
                    }
                }
                // NextSibling of the last child is null, which ends the loop. This is also how the
                // jump to LastChild in the array branch takes effect.
                child = child.NextSibling;
                identity++;
            }
        }


        #endregion

        #region Проверки

        /// <summary>
        /// Проверяет, не входит ли нода в ссылку к справочнику
        /// </summary>
        /// <param name="node"></param>
        /// <returns>true - входит в ссылку, false - не входит в ссылку</returns>
        public static bool CheckNodeContainsInReference(XmlNodeCM node)
        {
            // The first lookup passes true and the second false. A node on which the first lookup
            // finds an anchor is tested through its parent instead of itself.
            bool result = false;
            if (!GetRecordAnchorRef(node, true).IsEmpty())
                node = node.ParentNode;
            if (!GetRecordAnchorRef(node, false).IsEmpty())
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Проверяет, принадлежит ли нода своему документу, т.е. находится ли она в дереве этого документа
        /// </summary>
        /// <param name="node">Проверяемая нода</param>
        private static bool CheckNodeForDocumentParent(XmlNodeCM node)
        {
            // Climbs ParentNode links until it meets the owner document, returning true, or runs
            // out of parents, returning false. A node created but never inserted, or one removed
            // from the tree, has a chain that ends before the document.
            if (node == null)
                return false;

            XmlDocumentCM document = node.OwnerDocument;

            while (node != null)
            {
                // This compares object references, so the node counts only if the very document
                // object it reports as owner sits at the top of its parent chain.
                if (node == document)
                    return true;

                node = node.ParentNode;
            }
            return false;
        }

        #endregion
    }
}
