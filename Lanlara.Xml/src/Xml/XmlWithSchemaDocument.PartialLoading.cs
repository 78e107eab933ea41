/*
 * Loads dictionary records into the in-memory schema-bound document on demand, either as
 * lightweight first-level stubs or as full records. Full loads swap the placeholder nodes for
 * loaded ones, pull in the records they reference from other dictionaries, and then normalize,
 * convert and link the touched records. The loaders save the Modified flag and the changed and
 * removed anchor lists, switch off events, and put all of it back afterwards, so the load is not
 * recorded as an edit. Converter-driven value conversion walks elements recursively, either from
 * the schema alone (static) or with this document and its database connection (instance).
 */
#region Using directives

using System;

using System.Xml;
using System.Collections;
using System.Collections.Generic;
using Lanlara.DB;
using Lanlara.ResourceLibrary;
using Lanlara.LogRoute;

using System.Xml.Schema;
using System.Windows.Forms;
using Lanlara.Xml.UI;
using System.Collections.Concurrent;
using System.Threading.Tasks;
#endregion

namespace Lanlara.Xml
{
    partial class XmlWithSchemaDocument
    {
        #region Load

        /// <summary>
        /// Replaces each placeholder in nodes with the record loaded for its anchor and stores the
        /// loaded node back into the same list slot. It loads referenced records from other
        /// dictionaries into a shared accumulator, then normalizes and links the target
        /// dictionaries. Tracking state is restored before any node is reported through
        /// nodePartialLoaded. When silent is true, progress is not stepped.
        /// </summary>
        private void LoadNodeAndReferencedHelper(XmlNodeCM dictionary, List<XmlNodeCM> nodes, bool forceLoad,
                                                Dictionary<CAnchor, XmlNodeCM> allLoadedNodes, HashSet<XmlNodeCM> partialNodes, bool silent = false)
        {
            // Events stay off for the whole load, and the finally block puts back whatever value
            // was there before, even when an exception is thrown.
            bool enableEventsOld = enableEvents;
            enableEvents = false;
            try
            {
                // Snapshots of the tracking state taken before the load. They are written back
                // near the end so that inserting and removing nodes here leaves Modified and the
                // anchor lists as the caller had them.
                bool modifiedOld = Modified;
                UniqueList<CAnchor> changedAnchorsOld = new UniqueList<CAnchor>(changedAnchors);
                UniqueList<CAnchor> removedAnchorsOld = new UniqueList<CAnchor>(removedAnchors);
                Dictionary<CAnchor, String> removedAnchorsDictionariesOld = new Dictionary<CAnchor, String>(removedAnchorsDictionaries);

                // Shared across all nodes and passed into LoadReferencedHelper, keyed by
                // dictionary name and then anchor, so a referenced record reached from two places
                // is added only once.
                Dictionary<String, Dictionary<CAnchor, XmlNodeCM>> toLoadFromAnotherDictionaries =
                    new Dictionary<String, Dictionary<CAnchor, XmlNodeCM>>();

                // Used to decide whether each node sits under a subdictionary element or directly
                // under the dictionary.
                List<XmlSchemaElement> subDictionaries = GetSubDictionaries(GetSchemaElement(dictionary));

                //запомнить пары узлов нового/старого справочника
                var listDOMreplaced = new List<Pair<XmlNodeCM, XmlNodeCM>>();


                for (int i = 0; i < nodes.Count; i++)
                {
                    if (!silent)
                        Progress.Progress_Step();
                    XmlNodeCM node = nodes[i];
                    CAnchor anchor = GetRecordAnchor(node);
                    // The returned node may be the same object as node, meaning it is already in
                    // place. It may also be null for a record that no longer exists, in which case
                    // the node is left untouched and gets no referenced loading.
                    XmlNodeCM dictionaryNode = LoadXmlNode(dictionary.Name, anchor, forceLoad, true, allLoadedNodes, partialNodes, true);
                    if (dictionaryNode != null) //позиция может ссылаться на удаленную запись, так что не при partial load её не надо отлавливать
                    {
                        // The first schema that matches decides where the node lives. A different
                        // subdictionary whose schema declares a child named like node wins;
                        // otherwise the dictionary's own schema entry is used. Either branch
                        // breaks, so at most one replacement happens per node.
                        foreach (XmlSchemaElement subDictSchema in subDictionaries)
                        {
                            if (dictionary.Name != subDictSchema.Name && GetSchemaChildByNameInternal(subDictSchema, node.Name) != null)
                            {
                                String path = GetSchemaElementPath(subDictSchema);
                                // Ensures the chain of elements down to the subdictionary exists
                                // under dictionary and returns its end.
                                XmlNodeCM pathNode = CreateIntermediateNodes(dictionary, path);

                                XmlNodeCM subDictionary = GetImmediateChildByName(pathNode, subDictSchema.Name);
                                // Reuses an existing subdictionary element or appends a new empty
                                // one.
                                pathNode = subDictionary ?? pathNode.AppendChild(this.Xml.CreateElement(subDictSchema.Name));

                                // Nothing to swap when the loaded node is the placeholder itself.
                                if (dictionaryNode == node)
                                    break;

                                // The new node is inserted next to the old one before the old one
                                // is removed, so it keeps the placeholder's position among its
                                // siblings.
                                pathNode.InsertAfter(dictionaryNode, node); //node still refers to the old document

                                // Children are removed first and then the node itself.
                                RemoveAllChildrenRecursively(node);
                                pathNode.RemoveChild(node); //no need to remove OldAnchor because we remove only subtree containing it and OldAnchor exists
                                // Repoints the anchor lookup from the removed placeholder to the
                                // loaded record.
                                document.anchorsToNodes[anchor] = dictionaryNode;
                                break;
                            }
                            else if (dictionary.Name == subDictSchema.Name)
                            {
                                if (dictionaryNode == node)
                                    break;

                                dictionary.InsertAfter(dictionaryNode, node); //node still refers to the old document
                                RemoveAllChildrenRecursively(node);
                                dictionary.RemoveChild(node); //no need to remove OldAnchor because we remove only subtree containing it and OldAnchor exists
                                document.anchorsToNodes[anchor] = dictionaryNode;
                                break;
                            }
                        }

                        //сохранить ссылку на старый узел чтобы не потерять его небыло проблем с restoreDocument
                        XmlNodeCM oldNode = node;
                        // The caller's list is updated in place, so afterwards it holds the loaded
                        // records instead of the placeholders.
                        nodes[i] = dictionaryNode;


                        // Old/new pairs are kept until the end. The old node must stay reachable
                        // for the callback nodePartialLoaded after tracking has been restored.
                        listDOMreplaced.Add(new Pair<XmlNodeCM, XmlNodeCM>(oldNode, dictionaryNode));

                        // Returns, per dictionary name, the records that the loaded node refers
                        // to.
                        Dictionary<String, Dictionary<CAnchor, XmlNodeCM>> otherNodes = LoadReferencedNodes(dictionaryNode, forceLoad, allLoadedNodes, partialNodes);

                        foreach (String dictName in otherNodes.Keys)
                        {
                            foreach (CAnchor anchoredRecord in otherNodes[dictName].Keys)
                            {
                                // Creates the per-dictionary bucket the first time that dictionary
                                // name shows up.
                                if (!toLoadFromAnotherDictionaries.ContainsKey(dictName))
                                    toLoadFromAnotherDictionaries.Add(dictName, new Dictionary<CAnchor, XmlNodeCM>());
                                if (!toLoadFromAnotherDictionaries[dictName].ContainsKey(anchoredRecord))
                                {
                                    // The existing record is fetched before the new one is added,
                                    // so that it can still be checked for partial status and
                                    // passed to nodePartialLoaded as the record being replaced.
                                    XmlNodeCM inserted = GetDictionaryRecord(anchoredRecord);
                                    // Recorded in the accumulator before the recursive call, so a
                                    // cycle of references that leads back to this anchor finds it
                                    // already present and stops.
                                    toLoadFromAnotherDictionaries[dictName].Add(anchoredRecord, otherNodes[dictName][anchoredRecord]);
                                    // Attaches the referenced record to its dictionary, and then
                                    // its own references are followed with the same accumulator.
                                    AddDictionaryChildNode(dictName, otherNodes[dictName][anchoredRecord]);
                                    LoadReferencedHelper(otherNodes[dictName][anchoredRecord], toLoadFromAnotherDictionaries, forceLoad, allLoadedNodes, partialNodes);
                                    // A referenced record replacing a partial stub is itself
                                    // marked partial and reported immediately, unlike the main
                                    // nodes, which are reported after tracking is restored.
                                    if (IsPartialNode(inserted))
                                    {
                                        partialNodes.Add(otherNodes[dictName][anchoredRecord]);
                                        if (nodePartialLoaded != null)
                                            nodePartialLoaded(otherNodes[dictName][anchoredRecord], inserted);
                                    }
                                }
                            }
                        }
                    }
                }

                //обработка внешних ссылок только для целевых справочников
                if (document.DocumentElement != null)
                {
                    // The removedNodes map is built only when files are neither stored on disk nor
                    // excluded from database checks. Otherwise null is passed on and collects
                    // nothing.
                    bool modeFiles = CheckSchemaFlagsAttribute(Schema, XmlWithSchemaDocument.StoreFilesOnDiskFlag);
                    bool doNotCheckFiles = CheckSchemaFlagsAttribute(Schema, XmlWithSchemaDocument.DoNotCheckFilesInDatabase);
                    Dictionary<String, Pair<Boolean?, List<XmlNodeCM>>> removedNodes = !modeFiles && !doNotCheckFiles ? new Dictionary<string, Pair<bool?, List<XmlNodeCM>>>() : null;
                    // Dictionaries are handled in reverse anchorRefsProcessOrder. For example,
                    // with the order [A, B, C], C is processed first and A last.
                    for (int i = anchorRefsProcessOrder.Count - 1; i >= 0; i--)
                    {
                        String dictionaryName = anchorRefsProcessOrder[i];
                        // Scans every child of the document element and keeps only non-empty
                        // dictionary elements whose name matches the current entry.
                        foreach (XmlNodeCM dictNode in document.DocumentElement.ChildNodes)
                        {
                            if (dictNode.Name.Equals(dictionaryName) && dictNode.HasChildNodes)
                            {
                                foreach (XmlNodeCM node in dictNode.ChildNodes)
                                {
                                    // New partial strategy: partial nodes are the ones newly loaded and normally shoudn't contain any references
                                    // Currently the main processing loop is synchronous and processes all changes including references so some node created in the loop (child of a dictionary record) is also treated as 
                                    // partial node and references aren't processed
                                    if (IsPartialMode && IsPartialNode(node))
                                        continue;

                                    // Each record is first normalized against its schema children,
                                    // when it has any, and converted to representation. It then
                                    // gets temp anchors if they are missing, has its anchors
                                    // processed, its children reordered and enumerations resolved,
                                    // its references resolved, and its links built.
                                    XmlSchemaElement nodeSchema = GetSchemaElement(node);
                                    ConcurrentDictionary<String, XmlSchemaElement> childrenDictionary =
                                        GetSchemaChildrenDictionaryInternal(nodeSchema);
                                    if (childrenDictionary.Count > 0)
                                        NormalizeNodeHelper(node, childrenDictionary, removedNodes);
                                    ProcessExternalEditingValues(node, true);

                                    // Only the first child is checked. If it has no temp anchor,
                                    // the children are treated as not yet anchored and
                                    // AssignTempAnchors is run on the record.
                                    if (node.HasChildNodes) //проверить догенерировались ли анкоры
                                        if (GetRecordTempAnchor(node.FirstChild).IsEmpty())
                                            AssignTempAnchors(node);

                                    ProcessAnchors(node, new List<XmlNodeCM>(), false);
                                    // Clears the record from the cache named for stopping anchor
                                    // reference processing before its references are resolved
                                    // below.
                                    RemoveFromStopProcessAnchorRefCache(node);

                                    ReorderChildNodesAndProcessEnumerations(node, GetSchemaChildren(GetSchemaElement(node)));

                                    ProcessAnchorReferencesInXmlImpl(node, false);

                                    LinkNodesWithAnchorIdentity(node, true, 0 /*doesn't matter*/, null, null);
                                    LinkNodesWithLink(node);
                                }
                            }
                        }
                    }
                    // Runs after all dictionaries, with the map collected by the normalization
                    // calls above.
                    CheckNodesWithFilesInDatabase(removedNodes, database);
                }

                // Tracking is put back to the snapshot by clearing and refilling the lists. The
                // dictionary is rebuilt as a fresh copy rather than refilled.
                changedAnchors.Clear();
                removedAnchors.Clear();
                changedAnchors.AddRange(changedAnchorsOld);
                removedAnchors.AddRange(removedAnchorsOld);

                removedAnchorsDictionaries = new Dictionary<CAnchor, string>(removedAnchorsDictionariesOld);

                Modified = modifiedOld;

                // New records are marked partial and reported only after tracking is restored, so
                // that whatever nodePartialLoaded does is not undone by the restore.
                foreach (Pair<XmlNodeCM, XmlNodeCM> pr in listDOMreplaced)
                {
                    partialNodes.Add(pr.Second);
                    if (nodePartialLoaded != null)
                        nodePartialLoaded(pr.Second, pr.First);
                }
            }
            finally
            {
                // Restores the event flag saved on entry.
                enableEvents = enableEventsOld;
            }
        }

        #endregion


        #region Partial load by first level

        /// <summary>
        /// Удаляет все дочерние узлы первого порядка в справочниках 
        /// Удаляет анкоры для узлов глубже первого порядка
        /// Удаляет ссылки между узлами
        /// Номера элементов справочников остаются
        /// Нормализация позиционных ссылок в справочниках таким образом нарушается
        /// </summary>
        public void PartialLoadFirstLevel()
        {
            // Empties every dictionary, which sits at the second level of the document, before
            // refilling it with stubs below.
            foreach (XmlNodeCM dictionaries in this.Xml.ChildNodes)
            {
                foreach (XmlNodeCM dictionary in dictionaries.ChildNodes)
                {
                    dictionary.RemoveAll();
                }
            }

            // Removal tracking is cleared because the records just dropped were not deleted by the
            // user.
            removedAnchors.Clear();

            // Node events are off while the stubs are appended. The finally block sets all three
            // back to true, not to their previous values.
            ProcessNodeChangedEvents = false;
            ProcessNodeRemovedEvents = false;
            ProcessNodeInsertedEvents = false;
            try
            {
                Progress.Progress_JobStarted(Messages.Get("DocumentProcessing"), false);
                Progress.Progress_TaskStarted(Messages.Get("LoadingDictionaries"), 0, false); // !!! false

                foreach (XmlNodeCM dictionaries in this.Xml.ChildNodes)
                {
                    foreach (XmlNodeCM dictionary in dictionaries.ChildNodes)
                    {
                        // One progress step per dictionary, labelled with its UI name.
                        Progress.Progress_Step(string.Format(Messages.Get("LoadingDictionary"), GetNodeUINameInternal(dictionary, GetSchemaElement(dictionary), false, null)), 0);
                        FillFirstLevelOfDictionary(dictionary);
                    }
                }
            }
            finally
            {
                ProcessNodeChangedEvents = true;
                ProcessNodeRemovedEvents = true;
                ProcessNodeInsertedEvents = true;
                Progress.Progress_JobStopped();
            }


            Log.Write(GetType().Name, "PartialLoadFirstLevel() End", Log.LogLevel.Primary);
        }

        /// <summary>
        /// Without a database, streams the XML file at XmlPath and builds one stub per record of
        /// the dictionary. Each stub carries the record's attributes, a PartialNode marker and only
        /// the fields used for its UI name or uniqueness. With a database, the first level comes
        /// from LoadFirstLevelOfDictionaryFromDB instead.
        /// </summary>
        protected void FillFirstLevelOfDictionary(XmlNodeCM nodeDict)
        {
            if (!isDataBase)
            {
                //первый глубины узел справочника в xml
                XmlSchemaElement xmlschDict = GetSchemaElement(nodeDict);
                // The first schema child of the dictionary is taken as the record element.
                XmlSchemaElement xmlschElem = (XmlSchemaElement)GetSchemaChildren(xmlschDict)[0];
                //здесь не используется GetXmlSchemaDefinitionChildrenDictionary, т.к. внутри секвенции внутренние элементы могут быть объявлены не с 
                //отношением 1:1 к элементам в документе

                //поля первого уровня для справочника
                Dictionary<String, String> fudlFields = new Dictionary<string, string>();

                // A null value in fudlFields means the field has not been read yet for the current
                // record. Unique fields already listed for the UI name are not added twice.
                List<String> fields = GetElementsForUIName(xmlschElem);

                foreach (String field in fields)
                    fudlFields.Add(field, null);
                fields = GetElementsForUnique(xmlschElem);
                foreach (String field in fields)
                    if (!fudlFields.ContainsKey(field))
                        fudlFields.Add(field, null);

                using (var loader = new XmlTextReader(XmlPath))
                {
                    // External resources are not resolved, and only significant whitespace is
                    // reported as nodes.
                    loader.XmlResolver = null;
                    loader.WhitespaceHandling = WhitespaceHandling.Significant;
                    // These three calls leave the reader inside the root element, on its first
                    // child, so the loop walks the dictionaries.
                    loader.Read();
                    loader.MoveToContent();
                    loader.ReadStartElement();


                    // Skips sibling elements until the dictionary with this name is found. After
                    // that one dictionary is read, the loop breaks, so later dictionaries in the
                    // file are not scanned.
                    while (!loader.EOF)
                    {
                        if (loader.Name == nodeDict.Name)
                        {
                            // The subtree reader is limited to this dictionary element. Disposing
                            // it leaves the outer reader on the dictionary's end tag.
                            using (XmlReader records = loader.ReadSubtree())
                            {
                                records.ReadStartElement();
                                // An empty dictionary ends the subtree at once, so no stub is
                                // created. Each later pass moves to the next record and stops at
                                // the dictionary's end element.
                                if (!records.EOF)
                                    do
                                    {
                                        //перебор записей
                                        Dictionary<String, String> recordAttrs = new Dictionary<string, string>();

                                        // Per-record reader. Disposing it moves the dictionary
                                        // reader past the rest of the record, including fields
                                        // never read after the early break.
                                        using (XmlReader record = records.ReadSubtree())
                                        {
                                            //перебор полей
                                            record.Read(); //start element record
                                            if (record.HasAttributes)
                                                while (record.MoveToNextAttribute())
                                                    recordAttrs.Add(record.Name, record.Value);

                                            // The record's attributes are copied first. The reader
                                            // is then moved back to the element and onto its first
                                            // child.
                                            record.MoveToContent();
                                            // сдвигаем текущую позицию к следующему узлу
                                            record.Read();

                                            while (!record.EOF && record.NodeType != XmlNodeType.EndElement)
                                            {// пока текущий узел содержит дочерние узлы
                                             //и не конец интересующего узла
                                             //читаем дочерние
                                             // element во внешнем цикле для отлова <record></record>
                                                if (record.NodeType == XmlNodeType.Element
                                                    && (fudlFields.ContainsKey(record.Name)))
                                                {
                                                    // ReadInnerXml already moves past the element, so
                                                    // Skip runs only for an element that was not read.
                                                    fudlFields[record.Name] = record.ReadInnerXml();
                                                    //проверяем все ли искомые узлы прочитаны и выходим из цикла
                                                    if (!fudlFields.ContainsValue(null))
                                                        break;
                                                }
                                                else record.Skip();
                                            }
                                        }
                                        //добавляем в xml то что нашли
                                        //формируем заготовку для xml
                                        XmlNodeCM node = CreateDefaultXmlNode(xmlschElem, false, 0);

                                        foreach (String Name in recordAttrs.Keys)
                                        {
                                            AddXmlAttribute(node, Name, recordAttrs[Name]);
                                        }
                                        AddXmlAttribute(node, "PartialNode", "true");

                                        // Only direct children of the default node that match a
                                        // read field get a value. A field with no matching default
                                        // child is dropped.
                                        foreach (XmlNodeCM childNode in node.ChildNodes)
                                        {
                                            String val;
                                            if (fudlFields.TryGetValue(childNode.Name, out val))
                                                if (val != null)
                                                    childNode.InnerText = val;
                                        }

                                        nodeDict.AppendChild(node);

                                        //очищаем список карт полей
                                        String[] keys = new String[fudlFields.Keys.Count];
                                        fudlFields.Keys.CopyTo(keys, 0);
                                        for (int i = 0; i < keys.Length; i++)
                                            fudlFields[keys[i]] = null;
                                    } while (records.Read() && records.NodeType != XmlNodeType.EndElement);
                            }
                            break;
                        }
                        loader.Skip();
                    }
                }
            }
            else
                LoadFirstLevelOfDictionaryFromDB(nodeDict, null, DictionarySort);
        }
        #endregion

        #region Обработка ДобавленийРедактирования для Сохранения на диск

        /// <summary>
        /// Converts the node's inner text only when the schema element has a simple type and a
        /// Converter attribute. The direction is set by convertToRepresentation. The converter is
        /// built with no document and no connection, and if the factory returns no converter, the
        /// text is left as is.
        /// </summary>
        public static void ProcessExternalEditingValue(XmlNodeCM node, XmlSchemaElement element, bool convertToRepresentation)
        {
            var simpleType = CheckSchemaSimpleType(element);
            if (simpleType != null)
            {
                string converter = GetSchemaAttribute(element, "Lanlara:Converter", null);
                if (converter != null)
                {
                    string converterParams = GetSchemaAttribute(element, "Lanlara:ConverterParams", null);

                    string val = node.InnerText;

                    CustomValueConverterFactory converterFactory = new CustomValueConverterFactory(converter, converterParams, null, null);
                    var cvt = converterFactory.CreateConverter(node);
                    if (cvt != null)
                    {
                        converterFactory.InitConverter(cvt, node, element);
                        node.InnerText = convertToRepresentation ? cvt.ConvertValueToRepresentation(val) : cvt.ConvertRepresentationToValue(val);
                    }
                }
            }
        }
        /// <summary>
        /// Same conversion as the static version, but attributes are looked up through the internal
        /// accessor and the factory receives this document and DBConnection.
        /// </summary>
        public void ProcessExternalEditingValueInternal(XmlNodeCM node, XmlSchemaElement element, bool convertToRepresentation)
        {
            var simpleType = CheckSchemaSimpleType(element);
            if (simpleType != null)
            {
                string converter = GetSchemaAttributeInternal(element, "Lanlara:Converter", null);
                if (converter != null)
                {
                    string converterParams = GetSchemaAttributeInternal(element, "Lanlara:ConverterParams", null);

                    string val = node.InnerText;

                    CustomValueConverterFactory converterFactory = new CustomValueConverterFactory(converter, converterParams, this, DBConnection);
                    var cvt = converterFactory.CreateConverter(node);
                    if (cvt != null)
                    {
                        converterFactory.InitConverter(cvt, node, element);
                        node.InnerText = convertToRepresentation ? cvt.ConvertValueToRepresentation(val) : cvt.ConvertRepresentationToValue(val);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the record children of every top-level dictionary, or the dictionary itself
        /// when it has no children. It then converts them all to representation concurrently, in no
        /// guaranteed order.
        /// </summary>
        public void ProcessExternalEditingValuesParallel()
        {
            List<XmlNodeCM> nodes = new List<XmlNodeCM>();
            for (XmlNodeCM node = document.DocumentElement != null ? document.DocumentElement.FirstChild : null;
                node != null; node = node.NextSibling)
            {
                if (node.HasChildNodes)
                {
                    for (XmlNodeCM record = node.FirstChild; record != null; record = record.NextSibling)
                        nodes.Add(record);
                }
                else
                    nodes.Add(node);
            }

            Parallel.ForEach(nodes, ProcessExternalEditingValuesParallelHelper);
        }

        private void ProcessExternalEditingValuesParallelHelper(XmlNodeCM node)
        {
            ProcessExternalEditingValues(node, true);
        }

        /// <summary>
        /// Converts the node and each of its element children. It descends only into children that
        /// are not simple-typed and whose first child is an element. In partial mode a partial node
        /// is skipped together with its whole subtree. Example: in
        /// &lt;Rec&gt;&lt;Amount&gt;5&lt;/Amount&gt;&lt;Items&gt;&lt;Item/&gt;&lt;/Items&gt;&lt;/Rec&gt;,
        /// Amount is converted without descending, while Items is descended into.
        /// </summary>
        public void ProcessExternalEditingValues(XmlNodeCM node, bool convertToRepresentation)
        {
            if (!IsPartialMode || !IsPartialNode(node))
            {
                ProcessExternalEditingValueInternal(node, GetSchemaElement(node), convertToRepresentation);

                if (node.HasChildNodes)
                {
                    for (XmlNodeCM subnode = node.FirstChild; subnode != null; subnode = subnode.NextSibling)
                    {
                        if (subnode.NodeType == XmlNodeType.Element)
                        {
                            XmlSchemaElement subnodeSchema = GetSchemaElement(subnode);
                            ProcessExternalEditingValueInternal(subnode, subnodeSchema, convertToRepresentation);
                            if (subnode.HasChildNodes && subnode.FirstChild.NodeType == XmlNodeType.Element && CheckSchemaSimpleType(subnodeSchema) == null)
                                ProcessExternalEditingValues(subnode, convertToRepresentation);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Schema-driven counterpart that needs no document. Only children whose names appear in
        /// the node schema's children dictionary are processed, and when that dictionary is empty
        /// nothing below the node is touched.
        /// </summary>
        public static void ProcessExternalEditingValues(XmlNodeCM node, XmlSchemaElement nodeSchema, bool convertToRepresentation)
        {
            ProcessExternalEditingValue(node, nodeSchema, convertToRepresentation);

            if (node.HasChildNodes)
            {
                Dictionary<String, XmlSchemaElement> childElements = GetSchemaChildrenDictionary(nodeSchema);

                if (childElements.Count > 0)
                {
                    for (XmlNodeCM subnode = node.FirstChild; subnode != null; subnode = subnode.NextSibling)
                    {
                        XmlSchemaElement subnodeSchema;
                        if (subnode.NodeType == XmlNodeType.Element && childElements.TryGetValue(subnode.Name, out subnodeSchema))
                        {
                            var subSimpleType = CheckSchemaSimpleType(subnodeSchema);
                            ProcessExternalEditingValue(subnode, subnodeSchema, convertToRepresentation);
                            if (subSimpleType == null)
                                if (subnode.HasChildNodes && subnode.FirstChild.NodeType == XmlNodeType.Element)
                                    ProcessExternalEditingValues(subnode, subnodeSchema, convertToRepresentation);
                        }
                    }
                }
            }
        }

        #endregion

        #region Загрузка справочников по списку и их связей

        /// <summary>
        /// Загружает список указанных элементов справочника и все связанные с ними элементы других справочников
        /// При этом очищает списки изменений и удалений
        /// Выполняет нормализацию свойств DestinationAnchor для вновь загруженных справочников
        /// </summary>
        /// <param name="dictNode">корневой элемент справочника</param>
        /// <param name="listForLoad">список CAnchor источник которых является данный справочник</param>
        /// <param name="listDictionaries">словарь узлов справочников и списков CAnchor для них</param>
        /// <param name="loadSubdictionariesFromDatabaseTables">произвести прямую загрузку связанных справочники, 
        /// подотдчетных основному из таблиц БД</param>
        public virtual void LoadRequiredOnlyReferencedNodes(XmlNodeCM dictNode, List<CAnchor> listForLoad,
            Dictionary<XmlNodeCM, UniqueList<CAnchor>> listDictionaries, bool loadSubdictionariesFromDatabaseTables = true,
            ProgressIndication progressI = null)
        {
            // Events are off and tracking state is saved, as in the helper above. The finally
            // block restores only the event flag; the tracking state is restored at the end of the
            // try block.
            bool enableEventsOld = enableEvents;
            enableEvents = false;

            try
            {
                bool modifiedOld = Modified;
                UniqueList<CAnchor> changedAnchorsOld = new UniqueList<CAnchor>(changedAnchors);
                UniqueList<CAnchor> removedAnchorsOld = new UniqueList<CAnchor>(removedAnchors);
                Dictionary<CAnchor, String> removedAnchorsDictionariesOld = new Dictionary<CAnchor, String>(removedAnchorsDictionaries);

                Dictionary<XmlSchemaElement, bool> loadedSubdictionaries = new Dictionary<XmlSchemaElement, bool>();
                XmlSchemaElement dictElement = GetSchemaElement(dictNode);
                bool hasSubdictionaries = CheckForSubdictionaries(dictElement);

                // With subdictionaries, the caller's listForLoad is extended in place with every
                // anchor of the dictionary and every record under its subdictionary nodes.
                if (hasSubdictionaries)
                {
                    //if have subdictionaries - need to include all records of this dictionary and parent dictionaries
                    //with Target attribute or loadSubdictionariesFromDatabaseTables == false

                    listForLoad.AddRange(GetAllAnchors(dictNode));

                    List<XmlNodeCM> subdictionaries = GetSubDictionaries(dictNode);
                    foreach (XmlNodeCM subdictNode in subdictionaries)
                    {
                        for (XmlNodeCM record = subdictNode.FirstChild; record != null; record = record.NextSibling)
                            listForLoad.Add(GetRecordAnchor(record));
                    }
                }


                // Also fills loadedSubdictionaries, which is passed on to LoadOnlyReferencedNodes
                // below.
                LoadDictionaryByFilterFromDB(dictNode, listForLoad, loadSubdictionariesFromDatabaseTables,
                    false /* loadReferencedNotTargeted */, false, loadedSubdictionaries);



                //загрузка справочника по списку и ссылкам
                for (XmlNodeCM dict = dictNode.FirstChild; dict != null; dict = dict.NextSibling)
                    GetAnchorsReferencedFrom(dict, listDictionaries);

                if (listDictionaries.Count > 0)
                {
                    HashSet<XmlNodeCM> referencedDictionaries = new HashSet<XmlNodeCM>();
                    Dictionary<XmlNodeCM, UniqueList<CAnchor>> loadForListDictionaries = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();

                    foreach (KeyValuePair<XmlNodeCM, UniqueList<CAnchor>> pair in listDictionaries)
                    {
                        XmlSchemaElement tableSchema = GetSchemaElement(pair.Key);
                        // For dictionaries that are not normal ones, their subdictionary schemas
                        // are marked as loaded, so that the following load treats them as already
                        // present.
                        if (!IsNormalDictionary(tableSchema))
                        {
                            // отмечаем точечные анкоры на подсправочники в уже загруженных справочниках,
                            // для того, чтобы при дальнейшей загрузке 
                            // oптимизация - более полно загружать только необходимые подсправочники
                            List<XmlSchemaElement> subdictionariesLocal = GetSubDictionaries(tableSchema);
                            foreach (XmlSchemaElement subdictionary in subdictionariesLocal)
                                loadedSubdictionaries[subdictionary] = true;
                        }
                    }

                    // The non-empty HashSet fills the excludeFromLoading position. keepExisting is
                    // passed as true, and loadedSubdictionaries fills the extra slot of the fuller
                    // overload.
                    LoadOnlyReferencedNodes(listDictionaries, loadForListDictionaries,
                        false, referencedDictionaries, new HashSet<XmlNodeCM>(), true, loadedSubdictionaries, progressI);

                    // заново отмечаем позиционные ссылки в справочниках, списки должны быть абсолютно самостоятельными
                    foreach (var pair in listDictionaries)
                    {
                        XmlSchemaElement tableSchema = GetSchemaElement(pair.Key);
                        if (!IsNormalDictionary(tableSchema))
                            ProcessAnchors(pair.Key, new List<XmlNodeCM>(), false);
                    }

                    //нормализация обязательных элементов в хранимых справочниках
                    foreach (XmlNodeCM dict in listDictionaries.Keys)
                        LoadRequiredOnlyReferencedNodesHelper(listDictionaries[dict]);
                    foreach (XmlNodeCM dict in loadForListDictionaries.Keys)
                        LoadRequiredOnlyReferencedNodesHelper(loadForListDictionaries[dict]);
                }
                //нормализация обязательных элементов в нужном справочнике
                LoadRequiredOnlyReferencedNodesHelper(listForLoad);

                // Restores the tracking state saved on entry.
                changedAnchors.Clear();
                removedAnchors.Clear();

                changedAnchors.AddRange(changedAnchorsOld);
                removedAnchors.AddRange(removedAnchorsOld);
                removedAnchorsDictionaries = new Dictionary<CAnchor, string>(removedAnchorsDictionariesOld);
                Modified = modifiedOld;
            }
            finally
            {
                enableEvents = enableEventsOld;
            }
        }

        /// <summary>
        /// For each anchor, finds its record and, when the record has a schema element, normalizes
        /// it and converts it to representation. It then assigns missing temp anchors, reorders
        /// children and resolves enumerations, processes anchors and references, and links the
        /// record. The file check runs once at the end with the map collected along the way.
        /// </summary>
        private void LoadRequiredOnlyReferencedNodesHelper(IEnumerable<CAnchor> listDictionaries)
        {
            bool modeFiles = CheckSchemaFlagsAttribute(Schema, XmlWithSchemaDocument.StoreFilesOnDiskFlag);
            bool doNotCheckFiles = CheckSchemaFlagsAttribute(Schema, XmlWithSchemaDocument.DoNotCheckFilesInDatabase);
            // Null unless files are kept in the database and the checks are enabled, the same rule
            // as in LoadNodeAndReferencedHelper.
            Dictionary<String, Pair<Boolean?, List<XmlNodeCM>>> removedNodes = !modeFiles && !doNotCheckFiles ? new Dictionary<string, Pair<bool?, List<XmlNodeCM>>>() : null;
            foreach (var anchor in listDictionaries)
            {
                XmlNodeCM dictNode = GetDictionaryRecord(anchor);
                XmlSchemaElement nodeSchema = GetSchemaElement(dictNode);
                if (nodeSchema != null)
                {
                    ConcurrentDictionary<String, XmlSchemaElement> childrenDictionary =
                        GetSchemaChildrenDictionaryInternal(nodeSchema);
                    NormalizeNodeHelper(dictNode, childrenDictionary, removedNodes);

                    ProcessExternalEditingValues(dictNode, true);
                    if (dictNode.HasChildNodes) //проверить догенерировались ли анкоры
                        if (GetRecordTempAnchor(dictNode.FirstChild).IsEmpty())
                            AssignTempAnchors(dictNode);

                    ReorderChildNodesAndProcessEnumerations(dictNode, GetSchemaChildren(nodeSchema));
                    ProcessAnchors(dictNode, new List<XmlNodeCM>(), false);

                    // References here are resolved with true, whereas LoadNodeAndReferencedHelper
                    // passes false.
                    ProcessAnchorReferencesInXmlImpl(dictNode, true);

                    LinkNodesWithAnchorIdentity(dictNode, true, 0 /*doesn't matter*/, null, null);
                    LinkNodesWithLink(dictNode);
                }
            }
            CheckNodesWithFilesInDatabase(removedNodes, database);
        }

        #endregion

        #region Загрузка ссылочных справочников
        /// <summary>
        /// Загружает элементы справочников, на которые ссылаются "эталоны" справочников.
        /// </summary>
        /// <param name="listDictionaries"></param>
        /// <param name="alreadyLoadedDictionaries"> Загруженные в document ребенки, которые могут принадлежать искомым справочнкам</param>
        /// <param name="needRemoveOld">Удалить ли те узлы документа, на которые больше нет ссылки
        /// Удаление нужно делать только, если очистка и загрузка делалась в одном множестве (а не частями),
        /// т.е. lastToAdd = true в ClearAllButRecordsWithAnchorDestinations()
        /// </param>
        /// <param name="excludeFromLoading">Не загружать из БД, если не найдена в текущем документе</param>
        public void LoadOnlyReferencedNodes(Dictionary<XmlNodeCM, UniqueList<CAnchor>> listDictionaries,
            Dictionary<XmlNodeCM, UniqueList<CAnchor>> alreadyLoadedDictionaries, bool needRemoveOld,
            HashSet<XmlNodeCM> needRemoveOldSet, HashSet<XmlNodeCM> excludeFromLoading = null,
            bool keepExisting = false, ProgressIndication progressI = null)
        {
            // Forwards to the fuller overload, passing null where LoadRequiredOnlyReferencedNodes
            // supplies its loadedSubdictionaries map.
            LoadOnlyReferencedNodes(listDictionaries, alreadyLoadedDictionaries, needRemoveOld, needRemoveOldSet,
                excludeFromLoading, keepExisting, null, progressI);
        }
        #endregion
    }
}
