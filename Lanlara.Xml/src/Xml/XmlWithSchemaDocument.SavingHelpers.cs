/*
 * Copies a dictionary's records, the schema text and stored files into a database, and turns a
 * copy of the document into the form that is saved. The copy paths read records, schema text and
 * files from the current database and write them to another DatabaseWrapper. SaveDictionaryToDB
 * writes the document's changed and removed records back to the current database, then unlocks
 * them and raises the saved event. PrepareToSave runs two passes over a document copy. The first
 * removes temporary attributes and nodes marked for removal, converts enumeration text and
 * collects anchored nodes by anchor. The second replaces the content of each node that refers to
 * an anchor with insert, remove and change instructions computed against the referenced node,
 * using the map the first pass filled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.DB;
using Lanlara.ConfigMaster;
using Lanlara.ConfigMaster.Attributes;
using Lanlara.LogRoute;


namespace Lanlara.Xml
{
    /// <summary>
    /// Xml Document Model 
    /// </summary>
    public partial class XmlWithSchemaDocument
    {
        /// <summary>
        /// Builds save records for one page of a dictionary read from the current database. It
        /// first asks for the whole dictionary in one asynchronous call; if that call returns
        /// false, it loads each table of the dictionary separately. Each loaded record becomes an
        /// XML element, is prepared together with the shared links and refs lists, is wrapped in a
        /// ConfigDBRecord and is returned. Progress advances once per 100 records unless silent.
        /// </summary>
        private List<ConfigDBRecord> SaveToDBCopyAllLoadRecordsHelper(XmlNodeCM dictionaryNode, List<LinksInfo> links, List<ReferencesInfo> refs, int pageNumber, int pageNodeSize, bool silent)
        {
            var recordsForSaving = new List<ConfigDBRecord>();

            XmlSchemaElement dictionarySchema = GetSchemaElement(dictionaryNode);
            // This page of anchors, sorted by id ascending, is the filter for both loading paths
            // below, so pageNumber and pageNodeSize decide which records this call returns.
            List<CAnchor> dictionaryRecords = database.GetDictionaryRecords(dictionaryNode.Name, pageNumber, pageNodeSize, DictionarySortType.SortByIdAsc);

            // The record schema is the first child of the dictionary schema; a dictionary schema
            // with no children makes this indexing throw.
            XmlSchemaElement recordElement = (XmlSchemaElement)GetSchemaChildren(dictionarySchema)[0];

            var i = 0;
            var storeAsXml = database.IsStoreAsXml;
            var saveBoth = database.IsSaveBothXmlNonXml;
            var recordsToWrite = new List<ConfigDBRecordBase>();                    
            // Stays true unless the single whole-dictionary load is accepted, and then selects the
            // per-table fallback below.
            var needAsynchLoad = true;

            //  Using threads
            using (var evWaithandler = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset))
            {
                // The buffer filled by the asynchronous loader is disposed as soon as its records
                // have been copied into recordsToWrite.
                using (var list = new ListMarshalAsRef<ConfigDBRecordBase>())
                {
                    // Read Entire Dictionary
                    evWaithandler.Reset();
                    string dictionaryName = GetFullNodePath(dictionarySchema);
                    // The event is manual-reset, so it stays signalled after a load; it is reset
                    // before each load so that WaitOne blocks until that load has finished. The
                    // buffer is read only after WaitOne returns. On false the code does not wait
                    // and falls through to per-table loading.
                    if (database.LoadDictionaryByFilterAsync(dictionaryName, dictionaryRecords, list, evWaithandler))
                    {
                        evWaithandler.WaitOne();
                        recordsToWrite.AddRange(list.list);
                        needAsynchLoad = false;
                    }
                }

                if (needAsynchLoad)
                {
                    Dictionary<XmlSchemaElement, List<string>> recordColumns;
                    // With XML storage a single entry, keyed by the dictionary schema with a null
                    // column list, is loaded. Otherwise GetRecordColumns supplies one entry per
                    // schema element together with its column names.
                    if (!database.IsStoreAsXml)
                    {
                        recordColumns = GetRecordColumns(dictionarySchema);
                    }
                    else
                    {
                        recordColumns = new Dictionary<XmlSchemaElement, List<string>> { { dictionarySchema, null } };
                    }

                    foreach (var ls in recordColumns)
                    {
                        var list = new ListMarshalAsRef<ConfigDBRecordBase>();
                        try
                        {
                            evWaithandler.Reset();                                                      
                            // When storage is not XML and there is more than one table, the table
                            // named like the dictionary itself is filtered by a single empty
                            // anchor instead of the page. All other tables, and the single-table
                            // case, are filtered by the page of anchors. Records from every table
                            // are appended in the order the map enumerates them.
                            database.LoadDictionaryByFilterAsync(ls.Key.Name, (!database.IsStoreAsXml && recordColumns.Count > 1 && ls.Key.Name == dictionarySchema.Name) ? new List<CAnchor> { CAnchor.Empty() } : dictionaryRecords, false, ls.Value, list, evWaithandler);
                            evWaithandler.WaitOne();
                            recordsToWrite.AddRange(list.list);
                        }
                        finally
                        {
                            // The buffer is disposed even if the load or the wait throws.
                            list?.Dispose();
                        }
                    }
                }
            }

            // Records from either path are handled one at a time; because i is incremented before
            // the test, the first progress step comes after the 100th record.
            foreach (ConfigDBRecordBase record in recordsToWrite)
            {
                if (!silent && ++i % 100 == 0) Progress.Progress_Step();

                XmlNodeCM dictionaryElement = null;
                try
                {
                    // A conversion failure is logged and swallowed. The record is still added
                    // below, but the preparation step is skipped for it.
                    dictionaryElement = LoadXml(record, recordElement, DBConnection, document);
                }
                catch (Exception exp)
                {
                    Log.Write(exp);
                }

                var recordFordb = new ConfigDBRecord(record);
                if (dictionaryElement != null)
                {
                    // PrepareRecordForSaving is handed the output list and the shared links and
                    // refs lists together with this record, so its work for this record lands in
                    // the same result.
                    PrepareRecordForSaving(dictionaryElement, recordElement, dictionarySchema, recordFordb, recordsForSaving, links, refs, storeAsXml, saveBoth);
                }
                recordsForSaving.Add(recordFordb);
            }

            return recordsForSaving;
        }

        /// <summary>
        /// Copies the schema text and all stored files from the current database into newDatabase,
        /// and does nothing when newDatabase is null. Files move in batches of 100, and each batch
        /// is fully loaded into memory before any of its files is written.
        /// </summary>
        private void SaveToDBSaveFiles(bool dropDictionary, DatabaseWrapper newDatabase, bool silent)
        {
            if (newDatabase != null)
            {
                //  Saving files
                ConfigFileInfo[] files = database.GetFiles(null);

                // The schema is copied before the files and even when the file list is null, so a
                // database without files still receives the schema.
                string schemaAfterDropping = database.LoadSchemaAsString(false);

                SaveSchemaFromStringToDB(schemaAfterDropping, newDatabase);

                if (files != null)
                {
                    // With dropDictionary the file table of the target is dropped and recreated,
                    // so it starts empty before the copy.
                    if (dropDictionary)
                    {
                        newDatabase.DropDictionary(CreateTableType.ForFiles, null, null);
                        newDatabase.CreateDictionary(CreateTableType.ForFiles);
                    }

                    // Example: 250 files give batches starting at 0, 100 and 200; the last batch
                    // holds files 200 to 249.
                    for (var rangeBegin = 0; rangeBegin < files.Length; rangeBegin += 100)
                    {
                        // rangeBegin only takes multiples of 100, so this test passes for every
                        // batch and progress is reported once per batch, for example "(100/250)"
                        // for the second batch.
                        if (!silent && (rangeBegin) % 50 == 0)
                        {
                            Progress.Progress_TaskStarted(string.Format(Messages.Get("FileProcessing"), "") + $" ({rangeBegin}/{files.Length})", 0, false);
                            Progress.Progress_Step();
                        }

                        //  Loading
                        var filesRange = new List<Tuple<string, byte[], string>>(100);
                        // The second bound stops the last batch at the end of the array when fewer
                        // than 100 files remain.
                        for (int jInLoop = 0; jInLoop < 100 && rangeBegin + jInLoop < files.Length; jInLoop++)
                        {
                            var data = database.LoadFile(files[rangeBegin + jInLoop].fileName);
                            filesRange.Add(new Tuple<string, byte[], string>(files[rangeBegin + jInLoop].fileName, data, files[rangeBegin + jInLoop].userName));
                        }

                        //  Saving
                        foreach (var file in filesRange)
                        {
                            // The file with this fixed name is not copied; it is deleted from the
                            // target instead.
                            if (file.Item1 != "{D67B38F6-F481-4356-A30F-2074C87185E7}") //Схема в бд не затиралась при сохранении копии
                            {
                                // Each copied file keeps its stored user name but is stamped with
                                // the current time. The third argument is true exactly when that
                                // user name is null or empty.
                                newDatabase.SaveFile(file.Item1, file.Item2, string.IsNullOrEmpty(file.Item3), DateTime.Now, file.Item3);
                            }
                            else {
                                newDatabase.DeleteFile(file.Item1);
                            }
                        }
                    }
                }
            }

        }
        /// <summary>
        /// Writes each dictionary of the in-memory document into newDatabase, reloading the records
        /// from the current database. The records under each child of a dictionary node are loaded
        /// by anchor and converted to XML. Each gets its favourite flag, identity and extra
        /// columns, is prepared, and the child's records are saved in one SaveNodes call per child.
        /// </summary>
        private void SaveToDBSaveAllDictionaries(DatabaseWrapper newDatabase)
        {
            // The storage mode is read from the current database, not from newDatabase, so records
            // are prepared in the source format.
            var storeAsXml = database.IsStoreAsXml;
            var saveBoth = database.IsSaveBothXmlNonXml;

            // Сохранение словарей
            foreach (XmlNodeCM dictionaryNode in Xml.ChildNodes)
            {
                //  Saving dictionaries
                var recordsForSaving = new List<ConfigDBRecord>();
                var linksForSaving = new List<LinksInfo>();            // Ссылочная таблица по БД для каждого справочника
                var refsForSaving = new List<ReferencesInfo>();        // Таблица с ссылками схемы из данного справочника для таблицы метаданных

                foreach (XmlNodeCM recordNode in dictionaryNode.ChildNodes)
                {
                    // This child node's schema serves as the dictionary schema, and the column map
                    // is indexed by that same element below, so GetRecordColumns has to return an
                    // entry keyed by it or the lookup throws.
                    XmlSchemaElement dictionarySchema = GetSchemaElement(recordNode);
                    Dictionary<XmlSchemaElement, List<string>> recordColumns;

                    recordColumns = GetRecordColumns(dictionarySchema);

                    // The three lists are reused and cleared for each child node, so each
                    // SaveNodes call receives only that node's records, refs and links.
                    recordsForSaving.Clear();
                    linksForSaving.Clear();
                    refsForSaving.Clear();

                    foreach (XmlNodeCM record in recordNode.ChildNodes)
                    {
                        XmlSchemaElement recordSchema = GetSchemaElement(record);

                        // The record content comes from the current database. The document node
                        // supplies only the anchor, the schema and the identity text.
                        var recordFromXml = database.LoadNode(recordNode.Name, GetRecordAnchor(record, true), recordColumns[dictionarySchema]);


                        var recordToSave = LoadXml(recordFromXml, recordSchema, database, null);
                        var identityNode = GetIdentityNode(record, GetSchemaElement(record), false);

                        // The favourite flag is looked up by the loaded record's table name and
                        // id.
                        recordFromXml.favorite = database.CheckFavoriteRecord(recordFromXml.tableName, recordFromXml.Id);
                        if (identityNode != null)
                        {

                            // The identity comes from the document node's identity child when one
                            // exists; otherwise the loaded value is kept.
                            recordFromXml.identity = identityNode.InnerText;

                        }

                        FillAdditionalColumns(GetSchemaElement(record), recordFromXml, database);
                        PrepareRecordForSaving(recordToSave, recordSchema, dictionarySchema, recordFromXml, recordsForSaving, linksForSaving, refsForSaving, storeAsXml, saveBoth);



                        recordsForSaving.Add(recordFromXml);
                    }

                    newDatabase.SaveNodes(recordsForSaving, null, refsForSaving, linksForSaving, null);
                }
            }
        }

        /// <summary>
        /// Отдельный сейв словаря при сохранении через текущую СУБД
        /// </summary>
        /// <param name="savingDictionaryName"> имя словаря, который необходимо сохранить</param>
        /// <param name="dropDictionary">требуется ли очистить словарь перед сохранением</param>
        public bool SaveDictionaryToDB(string savingDictionaryName, bool dropDictionary, bool forceSave)
        {
            // Returns false only when an exception was caught and logged; it also returns true
            // when there was nothing to save. Events are switched off for the whole save and
            // switched back on in finally.
            bool result = true;
            try
            {
                // Nothing is written unless the save is forced, the document is modified, or some
                // anchors were changed or removed. Otherwise an informational NothingToSave
                // message is logged.
                if (forceSave || Modified || changedAnchors.Count > 0 || removedAnchors.Count > 0)
                {
                    enableEvents = false;

                    var recordsForSaving = new List<ConfigDBRecord>();
                    var recordsForDeleting = new List<ConfigDBRecord>();


                    // A removed anchor is deleted only when its recorded dictionary is the one
                    // being saved. Anchors of other dictionaries, or anchors with no recorded
                    // dictionary, stay in removedAnchors and are not touched here.
                    foreach (CAnchor removedRecordID in removedAnchors)
                    {
                        string dictionaryName = removedAnchorsDictionaries.ContainsKey(removedRecordID) ? removedAnchorsDictionaries[removedRecordID] : null;
                        if (dictionaryName != null && dictionaryName == savingDictionaryName)
                        {
                            var dbRecord = new ConfigDBRecord
                            {
                                tableName = dictionaryName,
                                Id = removedRecordID,
                            };
                            var schemaElement = GetSchemaElement(GetDictionary(Xml, dictionaryName));
                            // The delete record carries only the table name and id, plus the extra
                            // columns filled from the dictionary schema.
                            FillAdditionalColumns(schemaElement, dbRecord);
                            recordsForDeleting.Add(dbRecord);
                        }
                    }

                    var savingOrUpdatingAnchorsDictionaries = new Dictionary<string, UniqueList<CAnchor>>();
                    var linksForSaving = new List<LinksInfo>();    // Ссылочная таблица по БД для каждого справочника

                    // Fills a map from dictionary name to the unique anchors that need saving or
                    // updating.
                    SavePreparationAsListForDB(savingOrUpdatingAnchorsDictionaries, true);

                    // Without dropDictionary only the anchors of savingDictionaryName are
                    // prepared. If that dictionary has no entry in the map, no records are saved,
                    // but deletions are still sent.
                    if (!dropDictionary)
                    {
                        if (savingOrUpdatingAnchorsDictionaries.ContainsKey(savingDictionaryName))
                        {
                            var dictionary = GetChildByName(Xml.DocumentElement, savingDictionaryName);
                            SaveToDBPrepareListHelper(
                                savingOrUpdatingAnchorsDictionaries[savingDictionaryName],
                                dictionary,
                                recordsForSaving,
                                linksForSaving,
                                true, 
                                false, 
                                null);
                        }
                    }
                    else
                    {
                        // With dropDictionary, every dictionary in anchorRefsProcessOrder is
                        // dropped and recreated in the current database, walking that order
                        // backwards, and not only savingDictionaryName. Each dictionary's anchors
                        // are prepared right after it is recreated, and its entry is removed from
                        // the map so the loop below does not prepare it twice.
                        for (var i = anchorRefsProcessOrder.Count - 1; i >= 0; i--)
                        {
                            var dictionaryName = anchorRefsProcessOrder[i];

                            //Дроп словаря
                            database.DropDictionary(dictionaryName);
                            database.CreateDictionary(dictionaryName);

                            if (savingOrUpdatingAnchorsDictionaries.ContainsKey(dictionaryName))
                            {
                                var dictionary = GetChildByName(Xml.DocumentElement, dictionaryName);
                                SaveToDBPrepareListHelper(
                                    savingOrUpdatingAnchorsDictionaries[dictionaryName],
                                    dictionary,
                                    recordsForSaving,
                                    linksForSaving,
                                    true, 
                                    false, 
                                    null);
                                savingOrUpdatingAnchorsDictionaries.Remove(dictionaryName);
                            }
                        }

                        // Dictionaries that have anchors to save but are missing from
                        // anchorRefsProcessOrder are prepared last, after all drops, and are not
                        // dropped.
                        foreach (string dictionaryName in savingOrUpdatingAnchorsDictionaries.Keys)
                        {
                            var dictionary = GetChildByName(Xml.DocumentElement, dictionaryName);
                            SaveToDBPrepareListHelper(
                                savingOrUpdatingAnchorsDictionaries[dictionaryName],
                                dictionary,
                                recordsForSaving,
                                linksForSaving,
                                 true, 
                                 false, 
                                 null);
                        }
                    }

                    // Reference info is gathered only for records whose document node and schema
                    // are both found; a null result from GetReferencesInfo adds nothing.
                    var refs = new List<ReferencesInfo>(recordsForSaving.Count);
                    foreach (ConfigDBRecord rec in recordsForSaving)
                    {
                        XmlNodeCM node = GetDictionaryRecord(rec.Id);
                        XmlSchemaElement schema = GetSchemaElement(node);
                        if (node != null && schema != null)
                        {
                            ReferencesInfo info = GetReferencesInfo(node, schema);
                            if (info != null)
                                refs.Add(info);
                        }
                    }

                    // Saves and deletions go to the database in one call, together with the
                    // collected refs and links.
                    database.SaveNodes(recordsForSaving, recordsForDeleting, refs, linksForSaving, null);

                    var savedDictionaryAnchors = new List<CAnchor>();
                    foreach (var item in recordsForSaving)
                    {
                        savedDictionaryAnchors.Add(item.Id);
                    }

                    // Saved records are unlocked first. Each saved id is then removed from every
                    // set in createdByAnchorIdentityAnchor. The same list is then cleared,
                    // refilled and used to unlock the deleted records.
                    UnlockRecordsInDatabase(savedDictionaryAnchors);

                    foreach (var rec in recordsForSaving)
                    {
                        // Example: if two temporary anchors both list id X and X was saved, X is
                        // removed from both sets; anchors whose sets become empty stay as keys.
                        foreach (var tempAnchor in createdByAnchorIdentityAnchor.Keys)
                        {
                            if (createdByAnchorIdentityAnchor[tempAnchor].Contains(rec.Id))
                                createdByAnchorIdentityAnchor[tempAnchor].Remove(rec.Id);
                        }
                    }

                    savedDictionaryAnchors.Clear();
                    foreach (var item in recordsForDeleting)
                    {
                        savedDictionaryAnchors.Add(item.Id);
                    }

                    UnlockRecordsInDatabase(savedDictionaryAnchors);

                    var saveCopy = new List<CAnchor>(recordsForSaving.Count);
                    foreach (var rec in recordsForSaving)
                    {
                        saveCopy.Add(rec.Id);
                    }

                    // Listeners receive only the ids of saved records, not of deleted ones. An
                    // exception anywhere above skips this and leaves Modified set.
                    FireDocumentSaved(null, saveCopy);
                    Modified = false;

                }
                else
                {
                    Log.Write(Messages.Get("NothingToSave"), LogRoute.Log.LogLevel.Info);
                }

            }
            catch (Exception exp)
            {
                Log.Write(exp);
                result = false;
            }
            finally
            {
                // Events are switched back on whether the save succeeded, failed or found nothing
                // to do.
                enableEvents = true;
            }

            return result;
        }
        
        /// <summary>
        /// Runs both preparation phases on a node tree under an optional progress job. The anchor
        /// map filled by phase 1 is handed to phase 2 and cleared afterwards. The job is stopped in
        /// finally even if a phase throws.
        /// </summary>
        private void PrepareToSave(XmlNodeCM copy, bool indicateProgress, bool backgroundProgress)
        {
            // Stays Guid.Empty when progress is off, so the phases then receive an empty job id.
            Guid jobId = Guid.Empty;

            try
            {
                if (indicateProgress)
                {
                    jobId = Progress.Progress_JobStarted(Messages.Get("DocumentProcessing"), backgroundProgress);
                    Progress.Progress_TaskStarted(string.Format(Messages.Get("ReferencesRefreshing"), 1), 0, false, jobId);
                }
                var savingAnchorsToNodes = new Dictionary<CAnchor, XmlNodeCM>();

                //  Фаза обработки каждого элемента документа независимо: перестановка значений перечислений местами, удаление временных узлов и атрибутов, сохранение узлов документа в отдельную коллекцию узлов документа
                PrepareToSavePhase1(copy, indicateProgress, jobId, 0, savingAnchorsToNodes);
                Log.Write(GetType().Name, "PrepareToSavePhase1() End ", LogRoute.Log.LogLevel.Info);

                //  Фаза после обработки каждого элемента документа независимо, все необходимое для начала формирования списка изменений документа
                if (indicateProgress)
                {
                    Progress.Progress_TaskStarted(string.Format(Messages.Get("ReferencesRefreshing"), 2), 0, false);
                }
                // Phase 2 has to follow phase 1, because it looks up referenced nodes in
                // savingAnchorsToNodes, which phase 1 fills.
                PrepareToSavePhase2(copy, indicateProgress, jobId, savingAnchorsToNodes);
                Log.Write(GetType().Name, "PrepareToSavePhase2() End ", LogRoute.Log.LogLevel.Info);

                //  Обработка завершена, очистка ресурсов
                savingAnchorsToNodes.Clear();
            }
            finally
            {
                if (indicateProgress)
                    Progress.Progress_JobStopped(jobId);
            }
        }

        /// <summary>
        /// Prepares a whole document copy. The schema cache is pointed at the copy so that schema
        /// lookups resolve its nodes. Externally edited values are processed, and both phases run
        /// on the root element. In finally the cache is pointed back at the main document, even on
        /// failure.
        /// </summary>
        private void PrepareToSave(XmlDocumentCM doc, bool indicateProgress, bool backgroundProgress = false)
        {
            try
            {
                InitNodesToSchemaCache(doc);
                ProcessExternalEditingValues(doc.DocumentElement, false);
                PrepareToSave(doc.DocumentElement, indicateProgress, backgroundProgress);
            }
            finally
            {
                InitNodesToSchemaCache(document);
            }
        }
             
        /// <summary>
        /// Depth-first first pass. For each element it removes temporary attributes, records its
        /// anchor and adds xml:space="preserve" where the schema allows spaces. It then converts
        /// enumeration text, removes child nodes marked for removal and recurses into the remaining
        /// element children.
        /// </summary>
        public void PrepareToSavePhase1(XmlNodeCM node, bool indicateProgress, Guid jobId, int levelOfRecursion, Dictionary<CAnchor, XmlNodeCM> savingAnchorsToNodes)
        {
            if (indicateProgress)
            {
                // PrepareToSave starts at level 0 on the root, so level 1 is the root's direct
                // children and each gets a named progress step. Deeper levels step only at
                // multiples of 10, and level 0 also passes that test.
                if (levelOfRecursion == 1)
                {
                    Progress.Progress_Step(string.Format(Messages.Get("ProcessingNode"), GetNodeUINameInternal(node, GetSchemaElement(node), false, null)), 0, jobId);
                }
                else if (levelOfRecursion % 10 == 0)
                {
                    Progress.Progress_Step(jobId);
                }
            }

            XmlSchemaElement schemaElement = GetSchemaElement(node);

            node.RemoveAttribute("StopProcessAnchorReferences");
            node.RemoveAttribute("TempAnchor");
            node.RemoveAttribute(SchemeAttributes.GetShortName("Lanlara:ReadOnly"));
            node.RemoveAttribute("Lanlara:Omit");

            // When several nodes share an anchor, the node visited last is the one kept in the
            // map.
            var anchor = GetRecordAnchor(node, true);

            if (!anchor.IsEmpty())
            {
                savingAnchorsToNodes[anchor] = node;
            }

            // The attribute is created through the owner document, so a node without one does not
            // get it.
            if (schemaElement != null && GetSchemaAttributeInternal(schemaElement, "Lanlara:AllowSpaces", false) && node.OwnerDocument != null)
            {
                var xml = node.OwnerDocument.CreateAttribute("xml:space");
                xml.Value = "preserve";
                node.Attributes.Append(xml);
            }

            // Enumeration text is converted without recursion, because this method already walks
            // every element itself.
            ProcessIndexesInternal(node, schemaElement);

            if (node.HasChildNodes)
            {
                // Removal runs before the loop, so removed children are never visited by the
                // recursion.
                RemoveMustDieNodes(node);

                foreach (XmlNodeCM child in node.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        PrepareToSavePhase1(child, indicateProgress, jobId, levelOfRecursion + 1, savingAnchorsToNodes);
                    }
                }
            }
        }

        /// <summary>
        /// Second pass. It visits top-level dictionaries in the order of anchorRefsProcessOrder and
        /// transforms each one. Root children whose names are not in that order are not processed,
        /// and for each name only the first matching child is used.
        /// </summary>
        public void PrepareToSavePhase2(XmlNodeCM documentRoot, bool indicateProgress, Guid jobId, Dictionary<CAnchor, XmlNodeCM> savingAnchorsToNodes)
        {
            foreach (var dictionaryName in anchorRefsProcessOrder)
            {
                foreach (XmlNodeCM dictionary in documentRoot.ChildNodes)
                {
                    if (dictionary.Name.Equals(dictionaryName))
                    {
                        PrepareToSavePhase2Imp(dictionary, indicateProgress, jobId, 0, savingAnchorsToNodes);
                        break;
                    }
                }
            }
        }
        
        /// <summary>
        /// For a node that refers to an anchor, its children are replaced by the change list
        /// computed against the referenced node, and it is not recursed into. Other nodes are
        /// recursed into. Every visited node loses its own Number attribute at the end.
        /// </summary>
        private void PrepareToSavePhase2Imp(XmlNodeCM node, bool indicateProgress, Guid jobId, int levelOfRecursion, Dictionary<CAnchor, XmlNodeCM> savingAnchorsToNodes)
        {
            if (indicateProgress)
            {
                if (levelOfRecursion == 0)
                {
                    Progress.Progress_Step(string.Format(Messages.Get("ProcessingNode"), GetNodeUINameInternal(node, GetSchemaElement(node), false, null)), 0, jobId);
                }
                else if (levelOfRecursion % 10 == 0)
                {
                    Progress.Progress_Step(jobId);
                }
            }

            var anchorRef = GetRecordAnchorRef(node, true);

            if (!anchorRef.IsEmpty())
            {

                List<XmlNodeCM> changesList = null;
                // No change list is built for read-only or combo-box-selection schemas, or when
                // the referenced anchor is not in the map. The children are still removed below,
                // so such a node ends up empty.
                if (!GetSchemaAttributeInternal(GetSchemaElement(node), "Lanlara:ReadOnly", false) && !HasSchemaAttributeInternal(GetSchemaElement(node), "Lanlara:ComboBoxSelection") && savingAnchorsToNodes.ContainsKey(anchorRef))
                {
                    changesList = CreateChangesList(node, savingAnchorsToNodes[anchorRef], new List<int>(8), indicateProgress, jobId, savingAnchorsToNodes);
                }

                // The children are cleared only after CreateChangesList has read them. The list
                // holds newly created elements, so clearing does not affect them.
                RemoveAllChildren(node);

                if (changesList != null)
                {
                    foreach (var xmlNodeCM in changesList)
                    {
                        node.AppendChild(xmlNodeCM);
                    }
                }
            }
            else if (node.HasChildNodes)
            {
                foreach (XmlNodeCM child in node.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        PrepareToSavePhase2Imp(child, indicateProgress, jobId, levelOfRecursion + 1, savingAnchorsToNodes);
                    }
                }
            }

            RemoveXmlAttribute(node, "Number");
        }

        /// <summary>
        /// Compares the children of copy with the children of the referenced anchor node and
        /// returns insert, remove and change instruction elements. It returns null when nothing
        /// differs or when local reference changes are disabled. A copy child taken from the anchor
        /// carries a Number attribute with its index among the anchor's children; a child without
        /// one is new. The path is put back to its starting state before returning.
        /// </summary>
        private List<XmlNodeCM> CreateChangesList(XmlNodeCM copy, XmlNodeCM anchor, List<int> path, bool indicateProgress, Guid jobId, Dictionary<CAnchor, XmlNodeCM> savingAnchorsToNodes)
        {
            List<XmlNodeCM> list = null;

            if (CanUseLocalReferenceChanges)
            {
                XmlNodeCM childCandidate = anchor.FirstChild;
                // indexCandidateInPath is the position in the anchor as already edited by earlier
                // instructions, counting inserts and leaving out removed children. indexCopyInPath
                // is the next Number expected when no anchor children were skipped.
                Int32 indexCandidateInPath = 0;
                Int32 indexCopyInPath = 0;

                var copyOwnerDocument = copy.OwnerDocument;

                foreach (XmlNodeCM newChild in copy.ChildNodes.OfType<XmlNodeCM>().Where(node => node.NodeType == XmlNodeType.Element))
                {
                    XmlAttributeCM insertNumberAttr = newChild.GetAttributeNode("Number");

                    //  if we add an item
                    if (insertNumberAttr == null || childCandidate == null)
                    {
                        if (copyOwnerDocument != null)
                        {
                            var insertNode = copyOwnerDocument.CreateElement(strInsert);
                            AddXmlAttribute(insertNode, "Path", Util.CreatePathAsString(path));
                            AddXmlAttribute(insertNode, "Index", indexCandidateInPath.ToString());

                            // The new child goes through phase 2 before being serialized, so
                            // anchor references inside it are already replaced in the inserted
                            // XML.
                            PrepareToSavePhase2Imp(newChild, indicateProgress, jobId, 0, savingAnchorsToNodes);
                            
                            insertNode.InnerXml = newChild.OuterXml;

                            (list ?? (list = new List<XmlNodeCM>())).Add(insertNode);

                        }

                        indexCandidateInPath++;

                        continue;
                    }

                    // Number has to be an integer string; anything else makes Convert.ToInt32
                    // throw.
                    var insertNumber = Convert.ToInt32(insertNumberAttr.Value);

                    // Example: anchor children A, B, C and copy children A (Number 0), C (Number
                    // 2), D (no Number). A matches and moves both counters to 1. C has Number 2,
                    // which is above 1, so one remove at index 1 is emitted and the candidate
                    // moves from B to C. C then matches at index 1, leaving the candidate null. D
                    // becomes an insert at Index 2.
                    if (insertNumber > indexCopyInPath)
                    {
                        //  Дошли до ноды, в которой нужно пропустить какие-то элементы Candidate
                        path.Add(indexCandidateInPath);
                        // All removes for one gap share the same path, because after each removal
                        // the next anchor child moves into that position. For example, Number 4
                        // with indexCopyInPath 2 emits two removes at the same index.
                        var oldPath = Util.CreatePathAsString(path);
                        path.RemoveAt(path.Count - 1);

                        //шагаем по кандидату и удаляем итемы, пока не дойдем до того, откуда они брались
                        for (int i = indexCopyInPath; i < insertNumber; i++)
                        {
                            if (copyOwnerDocument != null)
                            {
                                //  источник догнал candidate - удаляем узел у candidate
                                var deleteNode = copyOwnerDocument.CreateElement(strRemove);
                                AddXmlAttribute(deleteNode, "Path", oldPath);
                                (list ?? (list = new List<XmlNodeCM>())).Add(deleteNode);
                            }
                            
                            childCandidate = childCandidate?.NextSibling;
                        }

                        indexCopyInPath = insertNumber;
                    }

                    path.Add(indexCandidateInPath);

                    // Children with equal text produce nothing. A differing child whose only
                    // content is text gets a change instruction carrying the new text. Otherwise
                    // the comparison recurses one level, with the child index pushed onto the
                    // path.
                    if (childCandidate != null && !newChild.InnerText.Equals(childCandidate.InnerText))
                    {
                        list = list ?? (new List<XmlNodeCM>());

                        if (IsContainOnlyOneChild(newChild) && newChild.FirstChild.NodeType == XmlNodeType.Text)
                        {
                            if (copyOwnerDocument != null)
                            {
                                var changeNode = copyOwnerDocument.CreateElement(strChange);
                                AddXmlAttribute(changeNode, "Path", Util.CreatePathAsString(path));
                                changeNode.InnerText = newChild.InnerText;
                                list.Add(changeNode);
                            }
                        }
                        else
                        {
                            var childList = CreateChangesList(newChild, childCandidate, path, indicateProgress, jobId, savingAnchorsToNodes);
                            if (childList != null)
                                list.AddRange(childList);
                        }
                    }

                    indexCandidateInPath++;
                    indexCopyInPath++;

                    childCandidate = childCandidate?.NextSibling;
                    // The child index pushed above is popped, so the path is back at the parent's
                    // chain for the next sibling.
                    path.RemoveAt(path.Count - 1);
                }

                // Anchor children left over after the copy's children run out are removed one by
                // one, all at the current edited position, because each removal shifts the next
                // child into it.
                if (childCandidate != null)
                {
                    list = list ?? new List<XmlNodeCM>();

                    //  Источник закончился - удаляем все дочерние узлы у candidate начиная с текущей позиции
                    path.Add(indexCandidateInPath);
                    var oldPath = Util.CreatePathAsString(path);
                    path.RemoveAt(path.Count - 1);
                    while (childCandidate != null)
                    {
                        if (copyOwnerDocument != null)
                        {
                            var deleteNode = copyOwnerDocument.CreateElement(strRemove);
                            AddXmlAttribute(deleteNode, "Path", oldPath);
                            list.Add(deleteNode);
                        }
                        childCandidate = childCandidate.NextSibling;
                    }
                }
            }


            return list;
        }

        /// <summary>
        /// Removes direct children that IsMustDieNode flags or whose PartialNode attribute is
        /// "true". A PartialNode attribute with any other value is only stripped. Nested levels are
        /// handled when the caller recurses.
        /// </summary>
        public void RemoveMustDieNodes(XmlNodeCM node)
        {
            if (node.HasChildNodes)
            {
                XmlNodeCM childNode = node.FirstChild;

                while (childNode != null)
                {
                    var isNextNeed = true;
                    if (childNode.NodeType == XmlNodeType.Element)
                    {
                        var partialNodeAttribute = childNode.GetAttributeNode("PartialNode");

                        if (IsMustDieNode(childNode))
                        {
                            // After a removal the walk steps back to the previous sibling, so the
                            // NextSibling step below lands on the node after the removed one. With
                            // no previous sibling it restarts at the first child and skips that
                            // step.
                            XmlNodeCM prevNode = childNode.PreviousSibling;

                            RemoveChildNode(node, childNode, false);

                            if (prevNode != null)
                            {
                                childNode = prevNode;
                            }
                            else
                            {
                                childNode = node.FirstChild;
                                isNextNeed = false;
                            }
                        }
                        else if (partialNodeAttribute != null)
                        {
                            if (partialNodeAttribute.Value.Equals("true"))
                            {
                                XmlNodeCM prevNode = childNode.PreviousSibling;

                                RemoveChildNode(node, childNode, false);

                                if (prevNode != null)
                                {
                                    childNode = prevNode;
                                }
                                else
                                {
                                    childNode = node.FirstChild;
                                    isNextNeed = false;
                                }
                            }
                            else
                            {
                                // The comparison is case-sensitive, so "True" keeps the node and
                                // only drops the attribute.
                                childNode.RemoveAttribute(partialNodeAttribute);
                            }
                        }
                    }

                    if (isNextNeed)
                    {
                        childNode = childNode.NextSibling;
                    }
                }
            }
        }

        /// <summary>
        /// Converts a node's enumeration text from display names to stored values, or to the
        /// value's index when the schema sets SaveAsIndex. List types and ChoiceDropDown schemas
        /// hold several ';'-separated values. With recurse, for a schema that is not a simple type,
        /// element children are processed against the child schema of the same name.
        /// </summary>
        public static void ProcessIndexes(XmlNodeCM node, XmlSchemaElement schema, bool recurse = false)
        {
            if (schema != null)
            {
                
                var schemaSimpleType = CheckSchemaSimpleType(schema);
                if (schemaSimpleType != null)
                {
                    var i = 0;
                    // For a list type the enumeration facets come from the restriction of its item
                    // type. A simple type with neither kind of restriction is left untouched.
                    var restriction = schemaSimpleType.Content as XmlSchemaSimpleTypeRestriction;
                    var list = schemaSimpleType.Content as XmlSchemaSimpleTypeList;
                    if (list != null)
                        restriction = list.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
                    if (restriction != null)
                    {
                        // The text is split once, before any facet rewrites it, and empty segments
                        // are dropped, so "a;;b;" yields two values.
                        var values = new List<string>(node.InnerText.Split(new[] { ';'}, StringSplitOptions.RemoveEmptyEntries));
                        foreach (var facet in restriction.Facets)
                        {
                            var enumSchema = (XmlSchemaFacet)facet;

                            if (enumSchema is XmlSchemaEnumerationFacet)
                            {                        
                                // A display name matching the whole text is replaced by its facet
                                // value. Example: facets "x", "y", "z" with text equal to the
                                // display name of "y" gives "y"; with SaveAsIndex the next check
                                // in the same iteration then turns it into "1".
                                var enumValue = GetEnumerationValue((XmlSchemaEnumerationFacet)enumSchema);

                                if (enumValue.Equals(node.InnerText))
                                {
                                    node.InnerText = ((XmlSchemaEnumerationFacet) enumSchema).Value;
                                    node.RemoveAttribute("EnumAsName");
                                }

                                if (GetSchemaAttribute(schema, "Lanlara:SaveAsIndex", false) &&
                                    ((XmlSchemaEnumerationFacet) enumSchema).Value.Equals(node.InnerText))
                                {
                                    // i counts only enumeration facets, so other facet kinds do
                                    // not shift the index.
                                    node.InnerText = i.ToString();
                                    node.RemoveAttribute("EnumAsIndex");
                                }

                                if (GetSchemaAttribute(schema, "Lanlara:ChoiceDropDown", false) || list != null)
                                {
                                    // IndexOf finds the first occurrence, so only that occurrence
                                    // of a display name in the list is replaced.
                                    if (values.Contains(enumValue))
                                    {
                                        var ind = values.IndexOf(GetEnumerationValue((XmlSchemaEnumerationFacet)enumSchema));
                                        values[ind] = ((XmlSchemaEnumerationFacet) enumSchema).Value;
                                    }
                                }

                                i++;
                            }
                        }
                        // For multi-value nodes the rebuilt list overwrites whatever the facet
                        // loop wrote, and every value gets a trailing ';'. Example: display names
                        // "A;B" whose values are a and b become "a;b;", and empty text stays
                        // empty.
                        if (GetSchemaAttribute(schema, "Lanlara:ChoiceDropDown", false) || list != null)
                        {
                            var sb = new StringBuilder();
                            foreach (var value in values)
                            {
                                sb.Append(value + ";");
                            }
                            node.InnerText = sb.ToString();
                        }
                        // EnumAsName is removed whenever a restriction was found, whether or not a
                        // facet matched.
                        node.RemoveAttribute("EnumAsName");
                    }

                }
                else if (recurse)
                {
                    // Children that have no child schema with their name are skipped.
                    var dict = GetSchemaChildrenDictionary(schema);
                    if (dict != null)
                    {
                        if (node.HasChildNodes)
                        {
                            foreach (XmlNodeCM child in node.ChildNodes)
                            {
                                if (child.NodeType == XmlNodeType.Element)
                                {
                                    if (dict.TryGetValue(child.Name, out var childSchema))
                                    {
                                        ProcessIndexes(child, childSchema, true);
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Instance counterpart of ProcessIndexes with the same steps, using the Internal lookups
        /// for enumeration display names, schema attributes and child schemas. PrepareToSavePhase1
        /// calls it without recursion.
        /// </summary>
        public void ProcessIndexesInternal(XmlNodeCM node, XmlSchemaElement schema, bool recurse = false)
        {
            if (schema != null)
            {

                var schemaSimpleType = CheckSchemaSimpleType(schema);
                if (schemaSimpleType != null)
                {
                    var i = 0;
                    var restriction = schemaSimpleType.Content as XmlSchemaSimpleTypeRestriction;
                    var list = schemaSimpleType.Content as XmlSchemaSimpleTypeList;
                    if (list != null)
                        restriction = list.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
                    if (restriction != null)
                    {
                        // As in the static version, the split uses the text before any facet
                        // rewrites it.
                        var values = new List<string>(node.InnerText.Split(new[] { ';'}, StringSplitOptions.RemoveEmptyEntries));
                        foreach (var xmlSchemaObject in restriction.Facets)
                        {
                            var enumSchema = (XmlSchemaFacet)xmlSchemaObject;

                            if (enumSchema is XmlSchemaEnumerationFacet)
                            {
                                var enumValue = GetEnumerationValueInternal((XmlSchemaEnumerationFacet)enumSchema);

                                if (enumValue.Equals(node.InnerText))
                                {
                                    node.InnerText = ((XmlSchemaEnumerationFacet)enumSchema).Value;
                                    node.RemoveAttribute("EnumAsName");
                                }

                                if (GetSchemaAttributeInternal(schema, "Lanlara:SaveAsIndex", false) &&
                                    ((XmlSchemaEnumerationFacet)enumSchema).Value.Equals(node.InnerText))
                                {
                                    // Because this value test follows the display-name
                                    // replacement, one iteration can turn a display name into its
                                    // index.
                                    node.InnerText = i.ToString();
                                    node.RemoveAttribute("EnumAsIndex");
                                }

                                if (GetSchemaAttributeInternal(schema, "Lanlara:ChoiceDropDown", false) || list != null)
                                {
                                    if (values.Contains(enumValue))
                                    {
                                        var ind = values.IndexOf(GetEnumerationValueInternal((XmlSchemaEnumerationFacet)enumSchema));
                                        values[ind] = ((XmlSchemaEnumerationFacet)enumSchema).Value;
                                    }
                                }

                                i++;
                            }
                        }
                        if (GetSchemaAttributeInternal(schema, "Lanlara:ChoiceDropDown", false) || list != null)
                        {
                            var sb = new StringBuilder();
                            foreach (var value in values)
                            {
                                sb.Append(value + ";");
                            }
                            // The joined list replaces any single-value replacement made in the
                            // loop.
                            node.InnerText = sb.ToString();
                        }

                        node.RemoveAttribute("EnumAsName");
                    }

                }
                else if (recurse)
                {
                    var dict = GetSchemaChildrenDictionaryInternal(schema);
                    if (dict != null)
                    {
                        if (node.HasChildNodes)
                        {
                            foreach (XmlNodeCM child in node.ChildNodes)
                            {
                                if (child.NodeType == XmlNodeType.Element)
                                {
                                    if (dict.TryGetValue(child.Name, out var childSchema))
                                    {
                                        // Recursion carries recurse=true down, so the whole
                                        // subtree below a complex-typed node is converted.
                                        ProcessIndexesInternal(child, childSchema, true);
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }

    }
}
