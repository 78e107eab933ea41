/*
 * Provides the part of the ODBC database connection that reads link tables, loads dictionary
 * records and turns them into XML nodes, removes record locks, reads favorite flags, and makes,
 * lists, restores and prunes full backups held as copied tables. Link readers and dictionary
 * loaders share the connection lock and a close-reader step after each query, and the async
 * loaders wrap the synchronous ones, signalling a caller-supplied event when done.
 * CreateNodesHelper passes LoadNodesLinkedBy2 to the node builder so linked records can be fetched
 * in bulk. Backups are registered in ConfigManagerBackupTable under one shared creation date,
 * which is how restore and pruning find them later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Data.SqlClient;
using Lanlara.Xml;
using Lanlara.LogRoute;
using System.Threading;
using Lanlara.XMl;
using System.Xml.Schema;
using System.Data.Common;

namespace Lanlara.DB
{
    public partial class DatabaseConnectionODBC : MarshalByRefObject, IDisposable
    {
        #region public Methods

        public List<CAnchor> LoadNodesLinkedBy(string dictionary1, CAnchor anchor1, string dictionary2)
        {
            List<CAnchor> result = new List<CAnchor>();

            // The first table name is used only to derive the link table name; link rows hold the
            // source id in id1 and the target id in id2.
            string tableName1 = DatabaseUtil.GetTableName(dictionary1);
            string tableName2 = DatabaseUtil.GetTableName(dictionary2);
            string linkName = DatabaseUtil.GetTablesLinksTableName(tableName1, tableName2);

            // The lock serializes use of the shared connection, since each query here is followed
            // by CloseReader on the same connection state.
            lock (connectionOdbc)
            {
                // Returns the ids of dictionary2 records that anchor1 links to, ordered by the
                // link's sequenceNumber; an anchor with no links gives an empty list.
                using (DbDataReader reader = GetData(
                    string.Format("SELECT id FROM {0} INNER JOIN {1} ON {0}.id={1}.id2 WHERE {1}.id1=? ORDER BY sequenceNumber",
                    tableName2, linkName),
                    new List<CAnchor>() { anchor1 }, Guid.Empty))
                {
                    try
                    {
                        while (reader.Read())
                        {
                            result.Add(CAnchor.CreateNew(GetReaderString(0)));
                        }
                    }
                    finally
                    {
                        // CloseReader runs even when Read throws, so the next query on the shared
                        // connection does not start while this reader is still open.
                        CloseReader();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Bulk form of LoadNodesLinkedBy: maps each source anchor to the ordered ids it links to,
        /// and is handed to the XML node builder in CreateNodesHelper.
        /// </summary>
        public Dictionary<CAnchor, List<CAnchor>> LoadNodesLinkedBy2(string dictionary1, List<CAnchor> anchors1, string dictionary2)
        {
            Dictionary<CAnchor, List<CAnchor>> result = new Dictionary<CAnchor, List<CAnchor>>();

            string tableName1 = DatabaseUtil.GetTableName(dictionary1);
            string tableName2 = DatabaseUtil.GetTableName(dictionary2);
            string linkName = DatabaseUtil.GetTablesLinksTableName(tableName1, tableName2);

            lock (connectionOdbc)
            {
                // Splits anchors1 into blocks whose parameter list keeps each statement under
                // MaxSQLQueryLength; each MoveNext yields one block and its matching placeholder
                // text.
                WhereConditionsAndParameters wcp = new WhereConditionsAndParameters(anchors1, MaxSQLQueryLength);

                while (wcp.MoveNext())
                {
                    // Sorting by id1 and then sequenceNumber keeps each source's list in link
                    // order even though rows for many sources arrive together.
                    using (DbDataReader reader = GetData(
                        string.Format("SELECT id, {1}.id1 FROM {0} INNER JOIN {1} ON {0}.id={1}.id2 WHERE {1}.id1 IN ({2}) ORDER BY {1}.id1, sequenceNumber",
                        tableName2, linkName, wcp.CurrentParameters),
                        wcp.CurrentBlock, Guid.Empty))
                    {
                        try
                        {
                            while (reader.Read())
                            {
                                CAnchor linkedId = CAnchor.CreateNew(GetReaderString(0));
                                CAnchor sourceId = CAnchor.CreateNew(GetReaderString(1));

                                // A source with no links never gets a key, so callers must treat a
                                // missing key as an empty list.
                                if (!result.ContainsKey(sourceId))
                                {
                                    result.Add(sourceId, new List<CAnchor>());
                                }
                                result[sourceId].Add(linkedId);
                            }
                        }
                        finally
                        {
                            CloseReader();
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reverse lookup: returns the dictionary1 records that link to anchor2, reading id1 where
        /// id2 matches. The caller supplies the link table name instead of having it derived here.
        /// </summary>
        public List<CAnchor> LoadNodesLinkedByInverted(string dictionary1, CAnchor anchor2, string dictionary2, string tableLinksName)
        {
            List<CAnchor> result = new List<CAnchor>();

            string tableName1 = DatabaseUtil.GetTableName(dictionary1);

            lock (connectionOdbc)
            {
                using (DbDataReader reader = GetData(
                    string.Format("SELECT id FROM {0} INNER JOIN {1} ON {0}.id={1}.id1 WHERE {1}.id2=? ORDER BY sequenceNumber",
                    tableName1, tableLinksName),
                    new List<CAnchor>() { anchor2 }, Guid.Empty))
                {
                    try
                    {
                        while (reader.Read())
                        {
                            result.Add(CAnchor.CreateNew(GetReaderString(0)));
                        }
                    }
                    finally
                    {
                        CloseReader();
                    }
                }
            }
            return result;
        }

        public List<ConfigDBRecordBase> LoadDictionary(string dictionarySchemaPath, DateTime? fromDate, DateTime? toDate,
                                                       string user, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort)
        {
            // The model element is the first item of the loaded schema; the dictionary is found
            // under it by path, and a path that resolves to nothing makes the method return null.
            XmlSchemaElement schemaModel = schema != null ? schema.Items[0] as XmlSchemaElement : null;
            XmlSchemaElement schemaDictionary = XmlSchemaElementUtils.GetSchemaChild(schemaModel, dictionarySchemaPath);

            if (schemaDictionary != null)
            {
                Dictionary<XmlSchemaElement, List<string>> schemaColumns;

                // With column storage a dictionary may span several element/column sets; with XML
                // storage the whole dictionary is one entry and its column list is null.
                if (IsStoreAsXml == false)
                {
                    schemaColumns = XmlSchemaElementUtils.GetRecordColumns(schemaDictionary);
                }
                else
                {
                    schemaColumns = new Dictionary<XmlSchemaElement, List<string>> { { schemaDictionary, null } };
                }

                List<ConfigDBRecordBase> result = new List<ConfigDBRecordBase>();

                foreach (KeyValuePair<XmlSchemaElement, List<string>> sc in schemaColumns)
                {
                    // When there is more than one entry, the dictionary's own table is loaded
                    // through the filter overload with a single empty anchor, so the date, user,
                    // paging and sort arguments apply only to the other entries.
                    if (IsStoreAsXml == false && schemaColumns.Count > 1 && sc.Key.Name == schemaDictionary.Name)
                    {
                        result.AddRange(LoadDictionaryByFilter(sc.Key.Name, new List<CAnchor> { CAnchor.Empty() }, false, sc.Value));
                    }
                    else
                    {
                        // Calls the overload taking a table name, a flag and a column list, not
                        // this public method.
                        result.AddRange(LoadDictionary(sc.Key.Name, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, false, sc.Value));
                    }
                }

                // All rows from every entry are turned into XML nodes together before the list is
                // returned.
                CreateNodesHelper(schemaDictionary, result);

                return result;
            }

            return null;
        }

        #region async

        /// <summary>
        /// Returns false without touching readyEvent when the path does not resolve, so a caller
        /// must check the result before waiting. On true, readyEvent is set once loading has
        /// finished or failed.
        /// </summary>
        public Boolean LoadDictionaryAsync(string dictionarySchemaPath, DateTime? fromDate, DateTime? toDate, string user, int pageNumber,
            int numberOfRecordsForPage, DictionarySortType dictionarySort, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
        {
            XmlSchemaElement schemaModel = schema != null ? schema.Items[0] as XmlSchemaElement : null;
            XmlSchemaElement schemaDictionary = XmlSchemaElementUtils.GetSchemaChild(schemaModel, dictionarySchemaPath);

            WaitCallback loadDictionaryAsyncHelper = null;

            if (schemaDictionary != null)
            {
                if (AllowAsync)
                {
                    if (loadDictionaryAsyncHelper == null)
                    {
                        // The callback captures all arguments and fills the caller's records list
                        // on a thread-pool thread; a failure is only logged, so a signalled event
                        // may come with an empty or partial list.
                        loadDictionaryAsyncHelper = delegate(Object e)
                        {
                            try
                            {
                                records.AddRange(LoadDictionary(dictionarySchemaPath, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort));
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex);
                            }
                            finally
                            {
                                try
                                {
                                    // Errors from setting the event are swallowed so a disposed
                                    // handle cannot escape into the thread pool.
                                    readyEvent.Set();
                                }
                                catch { }
                            }
                        };
                    }

                    ThreadPool.QueueUserWorkItem(loadDictionaryAsyncHelper);
                }
                else
                {
                    // With async disabled the same load runs inline, and the event is already set
                    // when the method returns true.
                    try
                    {
                        records.AddRange(LoadDictionary(dictionarySchemaPath, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort));
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                    finally
                    {
                        try
                        {
                            readyEvent.Set();
                        }
                        catch { }
                    }
                }

                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Loads only the records whose anchors are in filteredNodes and builds their XML nodes;
        /// returns null when the schema path does not resolve.
        /// </summary>
        public List<ConfigDBRecordBase> LoadDictionaryByFilter(string dictionarySchemaPath, List<CAnchor> filteredNodes)
        {
            XmlSchemaElement schemaModel = schema != null ? schema.Items[0] as XmlSchemaElement : null;
            XmlSchemaElement schemaDictionary = XmlSchemaElementUtils.GetSchemaChild(schemaModel, dictionarySchemaPath);

            if (schemaDictionary != null)
            {
                Dictionary<XmlSchemaElement, List<string>> schemaColumns;

                if (IsStoreAsXml == false)
                {
                    schemaColumns = XmlSchemaElementUtils.GetRecordColumns(schemaDictionary);
                }
                else
                {
                    schemaColumns = new Dictionary<XmlSchemaElement, List<string>> { { schemaDictionary, null } };
                }

                List<ConfigDBRecordBase> result = new List<ConfigDBRecordBase>();

                foreach (KeyValuePair<XmlSchemaElement, List<string>> sc in schemaColumns)
                {
                    // As in LoadDictionary, the dictionary's own table is read with a single empty
                    // anchor when there are several entries; filteredNodes applies only to the
                    // other tables or to the single entry.
                    result.AddRange(LoadDictionaryByFilter(sc.Key.Name, (IsStoreAsXml == false && schemaColumns.Count > 1 && sc.Key.Name == schemaDictionary.Name) ? new List<CAnchor>() { CAnchor.Empty() } : filteredNodes, 
                        false, sc.Value));
                }

                CreateNodesHelper(schemaDictionary, result);

                return result;
            }

            return null;
        }

        /// <summary>
        /// Same contract as LoadDictionaryAsync: false means the path did not resolve and the event
        /// is left unset; true means readyEvent will be set after the filtered load, on a
        /// thread-pool thread when AllowAsync is set.
        /// </summary>
        public Boolean LoadDictionaryByFilterAsync(string dictionarySchemaPath, List<CAnchor> filteredNodes,
            ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
        {
            XmlSchemaElement schemaModel = schema != null ? schema.Items[0] as XmlSchemaElement : null;
            XmlSchemaElement schemaDictionary = XmlSchemaElementUtils.GetSchemaChild(schemaModel, dictionarySchemaPath);

            WaitCallback loadDictionaryAsyncHelper = null;

            if (schemaDictionary != null)
            {
                if (AllowAsync)
                {
                    if (loadDictionaryAsyncHelper == null)
                    {
                        loadDictionaryAsyncHelper = delegate(Object e)
                        {
                            try
                            {
                                records.AddRange(LoadDictionaryByFilter(dictionarySchemaPath, filteredNodes));
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex);
                            }
                            finally
                            {
                                try
                                {
                                    readyEvent.Set();
                                }
                                catch { }
                            }
                        };
                    }

                    ThreadPool.QueueUserWorkItem(loadDictionaryAsyncHelper);
                }
                else
                {
                    try
                    {
                        records.AddRange(LoadDictionaryByFilter(dictionarySchemaPath, filteredNodes));
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                    finally
                    {
                        try
                        {
                            readyEvent.Set();
                        }
                        catch { }
                    }
                }

                return true;
            }

            return false;
        }

        #endregion

        #region private Methods

        /// <summary>
        /// Builds XML nodes for the loaded records through CreateXmlNodeCMWrapper, either linking
        /// related records through the cache or loading full XML, as chosen by
        /// IsUseCachingLinkedRecords.
        /// </summary>
        private void CreateNodesHelper(XmlSchemaElement dictionarySchema, List<ConfigDBRecordBase> records)
        {
            XmlSchemaElement recordSchema = XmlSchemaElementUtils.GetDictionaryRecordSchema(dictionarySchema);

            if (XmlSchemaElementUtils.IsNormalDictionary(dictionarySchema) == false && !IsStoreAsXml)
            {
                //Для каждого иерархического справочника свой класс Документа
                //Это нужно для того чтобы при обновлении справочника значения указывали на свой справочник
                List<XmlSchemaElement> subDictionaries = XmlSchemaElementUtils.GetSubDictionaries(dictionarySchema);
                // Buckets are keyed by each sub-dictionary's record schema, so two
                // sub-dictionaries sharing a record schema would make Add throw.
                Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>> recordsBySchema = new Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>>();

                foreach (XmlSchemaElement dic in subDictionaries)
                {
                    XmlSchemaElement schemaElemForSubDic = XmlSchemaElementUtils.GetDictionaryRecordSchema(dic);

                    recordsBySchema.Add(schemaElemForSubDic, new List<ConfigDBRecordBase>());

                    // Matching records are moved from records into the bucket; the i-- step
                    // re-reads the index that RemoveAt just shifted. Records whose dictionary
                    // matches no sub-dictionary stay in records and get no node building here.
                    for (int i = 0; i < records.Count; i++)
                    {
                        ConfigDBRecordBase record = records[i];

                        if (record.dictionary == dic.Name)
                        {
                            recordsBySchema[schemaElemForSubDic].Add(record);
                            records.RemoveAt(i);
                            i--;
                        }
                    }
                }

                foreach (KeyValuePair<XmlSchemaElement, List<ConfigDBRecordBase>> dic in recordsBySchema)
                {
                    // Each bucket gets a fresh document with caching off, so nodes of each
                    // sub-dictionary hang off their own document and point at their own
                    // dictionary.
                    XmlDocumentCM document = new XmlDocumentCM();
                    document.UseCaching = false;
                    document.Schema = schema;

                    // LoadNodesLinkedBy2 is passed for both delegate parameters, so one bulk query
                    // serves both kinds of lookup the wrapper makes.
                    CreateXmlNodeCMWrapper createHelper = new CreateXmlNodeCMWrapper(document, dic.Value, dic.Key, cache,
                        connectionStringHash, LoadNodesLinkedBy2, LoadNodesLinkedBy2);

                    if (IsUseCachingLinkedRecords)
                    {
                        createHelper.FillLinkedRecords(false);
                    }
                    else
                    {
                        createHelper.LoadXml(true);
                    }

                    // Built records are appended back, so the final order is unmatched records
                    // first, then each bucket in sub-dictionary order.
                    records.AddRange(dic.Value);
                }
            }
            else
            {
                // Flat dictionaries, and any dictionary stored as XML, use one document and the
                // dictionary's record schema for every record.
                XmlDocumentCM document = new XmlDocumentCM();
                document.UseCaching = false;
                document.Schema = schema;

                CreateXmlNodeCMWrapper createHelper = new CreateXmlNodeCMWrapper(document, records, recordSchema, cache, connectionStringHash, LoadNodesLinkedBy2, LoadNodesLinkedBy2);

                if (IsUseCachingLinkedRecords)
                {
                    createHelper.FillLinkedRecords(false);
                }
                else
                {
                    createHelper.LoadXml(true);
                }
            }
        }

        private void AddChangeEvent(RecordChangedHandlerArgs evArg)
        {
            if (changeEventsThread != null) //вызвали Dispose, поток убили, элементы в очередь не добавлялись
            {
                // The queue is a concurrent queue, so callers on any thread can enqueue while the
                // event thread drains it.
                changeEventsQueue.Enqueue(evArg);
            }
        }

        /// <summary>
        /// Runs on the change-events thread until stopEvent is signalled, waking every 400 ms to
        /// deliver queued events in batches.
        /// </summary>
        private void ChangeEventsThreadFunc(Object arg)
        {
            while (!stopEvent.WaitOne(400, false))
            {
                if (changeEventsQueue.IsEmpty == false)
                {
                    int count = 0;

                    List<RecordChangedExHandlerArgs> eventsList = new List<RecordChangedExHandlerArgs>(DatabaseWrapper.maxChangeEvents);

                    // Each wake takes at most maxChangeEvents items; if that limit were 100 and
                    // 250 events were queued, they would go out as 100, 100 and 50 over three
                    // wakes.
                    while (count < DatabaseWrapper.maxChangeEvents && changeEventsQueue.IsEmpty == false)
                    {
                        RecordChangedHandlerArgs args;

                        if (changeEventsQueue.TryDequeue(out args))
                        {
                            // Items that are not the extended argument type are dequeued and
                            // counted toward the batch limit but never delivered.
                            RecordChangedExHandlerArgs argsEx = args as RecordChangedExHandlerArgs;

                            if (argsEx != null)
                            {
                                eventsList.Add(argsEx);
                            }
                        }

                        count++;
                    }

                    // A handler exception is logged and the loop carries on, so one failing
                    // subscriber does not stop later batches.
                    try
                    {
                        if (eventsList.Count > 0 && RecordsChangedHandlers != null)
                        {
                            RecordsChangedHandlers.Invoke(eventsList);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes lock rows for the given ids in one dictionary, in blocks limited by
        /// MaxSQLQueryLength. Returns true when every block ran, even if no rows matched, and false
        /// after logging any error.
        /// </summary>
        public bool UnlockRecords(List<CAnchor> ids, string dictionaryName)
        {
            Boolean result;

            lock (connectionOdbc)
            try
            {
                    // With SaveAllAsOneTransaction every block shares one transaction; otherwise
                    // each block opens and commits its own, so blocks committed before a failure
                    // stay deleted.
                    Guid transactionId = SaveAllAsOneTransaction ? BeginTransaction() : Guid.Empty;

                    WhereConditionsAndParameters wcp = new WhereConditionsAndParameters(ids, MaxSQLQueryLength);

                    while (wcp.MoveNext())
                    {
                        string sqlPrepCommand = 
                            string.Format("DELETE FROM {0} WHERE id IN ({1}) AND tableName = ?",
                                "LocksTable", wcp.CurrentParameters);

                        // The dictionary name is appended after the block's ids to match the final
                        // tableName placeholder.
                        List<string> parameters = new List<string>(wcp.CurrentBlock)
                        {
                            dictionaryName
                        };

                        try
                        {
                            if (!SaveAllAsOneTransaction) transactionId = BeginTransaction();
                            
                            Execute(sqlPrepCommand, parameters, transactionId, 30);

                            if (!SaveAllAsOneTransaction) CommitTransaction(transactionId);
                        }
                        catch
                        {
                            // The failing block's transaction is rolled back and the exception
                            // rethrown, so the outer catch logs it and returns false.
                            RollbackTransaction(transactionId);
                            throw;
                        }
                    }

                    CommitTransaction(transactionId);

                    result = true;        
            }
            catch (Exception ex)
            {
                Log.Write(ex);
        
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Removes every lock held by the user in one transaction; returns true only when the
        /// delete reported at least one row.
        /// </summary>
        public bool UnlockRecordsByUser(string user)
        {
            int result = 0;

            lock (connectionOdbc)
            {                                                
                Guid transactionId = BeginTransaction();
                
                try
                {
                    string sqlPrepCommand = 
                        string.Format("DELETE FROM {0} WHERE userName = ?", 
                            "LocksTable");
                    
                    result = Execute(sqlPrepCommand, new List<string> { user }, transactionId, 30);
                    
                    CommitTransaction(transactionId);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    RollbackTransaction(transactionId);
                }                
            }

            return result != 0;
        }

        /// <summary>
        /// Removes one lock row matching both the id and the dictionary; the id goes in as its
        /// string form. True means a row was deleted.
        /// </summary>
        public bool UnlockRecord(CAnchor id, string dictionaryName)
        {
            int result = 0;

            lock (connectionOdbc)
            {
                Guid transactionId = BeginTransaction();

                try
                {
                    string sqlPrepCommand = 
                        string.Format("DELETE FROM {0} WHERE id = ? AND tableName = ?", 
                            "LocksTable");

                    result = Execute(sqlPrepCommand, new List<string> { id.ToString(), dictionaryName }, transactionId, 30);

                    CommitTransaction(transactionId);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    RollbackTransaction(transactionId);
                }
            }

            return result != 0;
        }

        /// <summary>
        /// Runs under the connection lock. Errors are logged and give an empty or partial
        /// list.
        /// </summary>
        public List<CAnchor> GetFavoriteRecordsId(string dictionaryName)
        {
            List<CAnchor> result = new List<CAnchor>();

            string tableName = DatabaseUtil.GetTableName(dictionaryName);

            lock (connectionOdbc)
            try
            {
                string cmdText = string.Format("SELECT id FROM {0} WHERE favorite=1", tableName);

                using (DbDataReader reader = GetData(cmdText, Guid.Empty))
                {
                    try
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                // A null id value becomes an empty string before the anchor is
                                // created, so one anchor is added for each favorite row.
                                result.Add(CAnchor.CreateNew(GetReaderString(0) ?? ""));
                            }
                        }
                    }
                    finally
                    {
                        CloseReader();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            
            return result;
        }

        /// <summary>
        /// Reads the favorite column of one record without taking the connection lock. Only the
        /// first row is checked and only the value 1 gives true, and a missing record or any error
        /// gives false.
        /// </summary>
        public Boolean CheckFavoriteRecord(string dictionaryName, CAnchor id)
        {
            Boolean result = false;

            try
            {
                string tableName = DatabaseUtil.GetTableName(dictionaryName);
                
                using (DbDataReader reader = GetData(string.Format("SELECT favorite FROM {0} WHERE id=?", tableName), new List<CAnchor> { id }, Guid.Empty))
                {
                    try
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                result = (GetReaderInt32WithCheckDBNull(0) == 1);
                                break;
                            }
                        }
                    }
                    finally
                    {
                        CloseReader();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            
            return result;
        }

        /// <summary>
        /// Copies one table into a new backup table and registers the copy in
        /// ConfigManagerBackupTable. Returns 1 on success, 0 after logging an error.
        /// </summary>
        private int BackupTable(string tableName, DateTime backupDate, string comment, Guid parentTransaction)
        {
            int result = 0;

            Guid transactionId = Guid.Empty;

            tableName = DatabaseUtil.GetTableName(tableName);

            try
            {
                // A table that does not exist is skipped, yet the method still returns 1, so
                // missing dictionaries never fail a full backup.
                bool exists = GetNumberOfRecords(tableName, parentTransaction) != -1;

                //Если таблица не существует GetNumberOfRecords вернет -1

                if (exists)
                {
                    // A local transaction is opened only when no parent is given; with a parent,
                    // transactionId stays empty and every statement runs in the parent, which
                    // MakeFullBackup commits.
                    if (parentTransaction == Guid.Empty)
                    {
                        transactionId = BeginTransaction();
                    }

                    string backupDateString = DatabaseUtil.DateTimeToStringForRecord(backupDate, true);

                    // The copy is named from a leading B, the formatted backup date and the source
                    // table name, then passed through GetTableName.
                    string destinationTable = DatabaseUtil.GetTableName(string.Format("B{0}_{1}", backupDateString, tableName));

                    string cmdString;

                    // Oracle and PostgreSQL create the copy with CREATE TABLE AS SELECT; other
                    // engines use SELECT INTO. The copy gets a one-hour timeout because it moves
                    // the whole table.
                    if (IsOracle || IsPostGre)
                    {
                        cmdString = string.Format("CREATE TABLE {0} AS SELECT * FROM {1}", destinationTable, tableName);
                    }
                    else
                    {
                        cmdString = string.Format("SELECT * INTO {0} FROM {1}", destinationTable, tableName);
                    }

                    Execute(cmdString, transactionId != Guid.Empty ? transactionId : parentTransaction, 3600);

                    string backupConfigSql =
                        string.Format("INSERT INTO {0} ( creationDate, srcTableName, destTableName, commentary ) VALUES ( ?, ?, ?, ?) ",
                        "ConfigManagerBackupTable");

                    // The registration row stores the same date string used in the copy's name, so
                    // RestoreFullBackup can find every table of one run by that date.
                    Execute(backupConfigSql,
                        new List<string>() { backupDateString, tableName, destinationTable, comment },
                        transactionId != Guid.Empty ? transactionId : parentTransaction, 30);

                    CommitTransaction(transactionId);
                }

                result = 1;
            }
            catch (Exception ex)
            {
                RollbackTransaction(transactionId);
                Log.Write(ex);
            }

            return result;
        }

        /// <summary>
        /// Backs up each listed dictionary plus SchemaTable and ReferencesTable inside one
        /// transaction. Returns 1 only if all succeed; the first failure throws, rolls everything
        /// back and returns 0.
        /// </summary>
        public int MakeFullBackup(string comment, UniqueList<string> dictionaries)
        {
            int result = 0;
            Guid transactionId = Guid.Empty;
            
            try
            {
                transactionId = BeginTransaction();

                // One timestamp is shared by all tables so the whole run registers under a single
                // creationDate.
                DateTime date = DateTime.Now;

                foreach (string config in dictionaries)
                {
                    if (BackupTable(config, date, comment, transactionId) != 1 )
                    {
                        throw new Exception(Lanlara.Xml.Messages.Get("ErrorDuringMakingBackup"));
                    }
                }

                if (BackupTable("SchemaTable", date, comment, transactionId) != 1)
                {
                    throw new Exception(Lanlara.Xml.Messages.Get("ErrorDuringMakingBackup"));
                }

                if (BackupTable("ReferencesTable", date, comment, transactionId) != 1)
                {
                    throw new Exception(Lanlara.Xml.Messages.Get("ErrorDuringMakingBackup"));
                }

                CommitTransaction(transactionId);

                result = 1;
            }
            catch (Exception ex)
            {
                RollbackTransaction(transactionId);
                Log.Write(ex);
            }
            
            return result;
        }

        /// <summary>
        /// Replaces a live table with a copy of its backup: drops the source, then recreates it
        /// from the backup table. Returns 1 on success, 0 after logging.
        /// </summary>
        private int RestoreTable(string srcTableName, string bckTableName, Guid parentTransaction)
        {
            int result;

            Guid transactionId = Guid.Empty;

            try
            {
                if (parentTransaction == Guid.Empty)
                {
                    transactionId = BeginTransaction();
                }

                // The backup table is queried before anything is dropped, so if that query throws,
                // the source table is left untouched.
                using (DbDataReader reader = GetData(string.Format("SELECT COUNT(*) FROM {0}", bckTableName), transactionId != Guid.Empty ? transactionId : parentTransaction))
                {
                    CloseReader();
                }

                Execute(string.Format("DROP TABLE {0}", srcTableName), transactionId != Guid.Empty ? transactionId : parentTransaction, 30);

                string cmdString;

                if (IsOracle || IsPostGre)
                {
                    cmdString = string.Format("CREATE TABLE {0} AS SELECT * FROM {1}", srcTableName, bckTableName);
                }
                else
                {
                    cmdString = string.Format("SELECT * INTO {0} FROM {1}", srcTableName, bckTableName);
                }

                Execute(cmdString, transactionId != Guid.Empty ? transactionId : parentTransaction, 3600);

                CommitTransaction(transactionId);

                result = 1;
            }
            catch (Exception ex)
            {
                RollbackTransaction(transactionId);
                Log.Write(ex);

                result = 0;
            }

            return result;
        }

        /// <summary>
        /// Restores every table registered under the given backup date inside one transaction.
        /// Returns 1 on success and 0 after rollback on the first failed table.
        /// </summary>
        public int RestoreFullBackup(DateTime backupDateTime)
        {
            int result = 0;

            Guid transactionId = BeginTransaction();

            try
            {
                List<Xml.Pair<string, string>> files = new List<Pair<String, string>>();

                // The date is formatted the same way BackupTable stored it, so the lookup has to
                // match the stored string exactly.
                string chosenDateString = DatabaseUtil.DateTimeToStringForRecord(backupDateTime, true);

                string cmdText = string.Format("SELECT srcTableName, destTableName FROM {0} WHERE creationDate = ?", 
                    "ConfigManagerBackupTable");
                
                // All pairs are read and the reader closed before any restore starts, since
                // RestoreTable runs its own statements on the same connection.
                using (DbDataReader reader = GetData(cmdText, new List<string> { chosenDateString }, transactionId))
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            files.Add(new Pair<string, string>(GetReaderString(0), GetReaderString(1)));
                        }
                    }

                    CloseReader();
                }

                foreach (Pair<string, string> pair in files)
                {
                    if (RestoreTable(pair.First, pair.Second, transactionId) != 1)
                    {
                        throw new Exception(Lanlara.Xml.Messages.Get("ErrorDuringMakingRestore"));
                    }
                }

                CommitTransaction(transactionId);

                result = 1;

                // The cache is cleared only after a successful commit, because cached records may
                // reflect the pre-restore data.
                cache.Clear();
            }
            catch (Exception ex)
            {
                RollbackTransaction(transactionId);
                Log.Write(ex);
            }
            
            return result;
        }

        /// <summary>
        /// Lists backup runs newest first; DISTINCT on date and comment collapses the rows of one
        /// run into one entry. Errors are logged and give an empty or partial list.
        /// </summary>
        public List<Pair<DateTime, string>> GetBackups()
        {
            List<Pair<DateTime, String>> result = new List<Pair<DateTime, String>>();

            try
            {
                string cmdText = string.Format("SELECT DISTINCT creationDate, commentary FROM {0} ORDER BY creationDate DESC",
                    "ConfigManagerBackupTable");

                using (DbDataReader reader = GetData(cmdText, Guid.Empty))
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // Stored date strings are turned back into DateTime values for the
                            // caller.
                            DateTime dt = DatabaseUtil.TryParseDateTimeForRecord(GetReaderString(0));

                            result.Add(new Pair<DateTime, string>(dt, GetReaderString(1)));
                        }
                    }

                    CloseReader();
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        
            return result;
        }

        /// <summary>
        /// Удаление из БД бэкапов, созданных ранее чем (реальная дата - days, т.е. если days = 1, то удаляться будут бэкапы созданные вчера и ранее)
        /// </summary>
        /// <param name="days">Кол-во дней</param>
        public void ClearBackups(int days)
        {
            try
            {
                // days = 0 gives the current moment as the cutoff, so every backup made before now
                // is removed.
                TimeSpan timeSpan = new TimeSpan(days, 0, 0, 0);

                DateTime lastValidDate = DateTime.Now.Subtract(timeSpan);

                List<string> tablesToDelete = new List<string>();

                string cmdText = string.Format("SELECT destTableName FROM {0} WHERE creationDate < ?", 
                    "ConfigManagerBackupTable");

                // Names of the copy tables are gathered and the reader closed before the registry
                // rows are deleted, since those rows are the only record of which tables to drop.
                using (DbDataReader reader = GetData(cmdText, new List<string> { DatabaseUtil.DateTimeToStringForRecord(lastValidDate, true) }, Guid.Empty))
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            tablesToDelete.Add(GetReaderString(0));
                        }
                    }

                    CloseReader();
                }

                // The registry rows are deleted before the tables are dropped, outside any
                // transaction; an exception is logged and stops any remaining drops.
                cmdText = string.Format("DELETE FROM {0} WHERE creationDate < ?", 
                    "ConfigManagerBackupTable");

                Execute(cmdText, new List<string> { DatabaseUtil.DateTimeToStringForRecord(lastValidDate, true) }, Guid.Empty, 30);

                foreach (string table in tablesToDelete)
                {
                    Execute(string.Format("DROP TABLE {0}", table), Guid.Empty, 30);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
        #endregion
    }
}
