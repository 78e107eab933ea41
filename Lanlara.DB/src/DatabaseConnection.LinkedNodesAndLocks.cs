/*
 * Per-client database reads and lock removal on the shared DatabaseConnection: it loads records
 * linked through a link table between two dictionary tables, loads whole or filtered dictionaries
 * and builds XML nodes for them, deletes rows from LocksTable and reads favorite ids. Every
 * database call first locks the client's entry in connectionsOdbc, so work for one client runs one
 * call at a time. Readers from GetData are read through the client-keyed GetReader helpers and are
 * closed with CloseReader in a finally block. Queries over many anchors are split by
 * WhereConditionsAndParameters into blocks limited by MaxSQLQueryLength. Loaded records are taken
 * from and added to the shared cache, and CreateNodesHelper hands the wrapper lambdas that call
 * LoadNodesLinkedBy2 back on the same client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data.Odbc;
using System.Xml.Schema;
using Lanlara.Xml;
using Lanlara.LogRoute;
using ICSharpCode.SharpZipLib.Zip;
using System.Net.Sockets;
using System.Threading;

namespace Lanlara.DB
{
    /// <summary>
    /// Используется сервером, представляет собой постоянное подключение для каждого клиента.
    /// </summary>
    public partial class DatabaseConnection : MarshalByRefObject, IDisposable
    {
        #region nodes and records
        /// <summary>
        /// Returns the dictionary2 records linked from each anchor of dictionary1, grouped by
        /// parent id, with the requested columns filled. In the link table id1 is the parent and
        /// id2 the child. A parent with no links gets no key in the result. Within one block, rows
        /// come ordered by parent and then sequenceNumber, so each list keeps its link order.
        /// </summary>
        public Dictionary<CAnchor, List<ConfigDBRecordBase>> LoadNodesLinkedBy2(string dictionary1, List<CAnchor> anchors1,
                string dictionary2, List<string> columns2, Guid clientId)
        {
            var result = new Dictionary<CAnchor, List<ConfigDBRecordBase>>();
            string table1 = DatabaseUtil.GetTableName(dictionary1);
            string table2 = DatabaseUtil.GetTableName(dictionary2);
            string tableLinksName = DatabaseUtil.GetTablesLinksTableName(table1, table2);

            // Builds the select list from the mapped column names and puts ", " only between
            // items, so ["a", "b"] becomes "<A>, <B>" with no trailing comma.
            StringBuilder columns = new StringBuilder();
            int i = 0;
            foreach (string column2 in columns2)
            {
                columns.Append(DatabaseUtil.GetColumnName(column2));                
                if (i < columns2.Count - 1) columns.Append(", ");
                i++;
            }
            // Splits anchors1 into blocks so that each IN list keeps the query under
            // MaxSQLQueryLength. CurrentParameters is the placeholder text for a block and
            // CurrentBlock holds its values.
            var whereConditionsAndParameters = new WhereConditionsAndParameters(anchors1, MaxSQLQueryLength);
            // The lock is held over all blocks, so no other call for this client can use its
            // connection or reader between two blocks.
            lock (connectionsOdbc[clientId])
            {
                while (whereConditionsAndParameters.MoveNext())
                {
                    // Result column positions are 0 id, 1 recordVersion, 2 identityNode, 3
                    // favorite, 4 creationDate, 5 link id1 (the parent), and then the requested
                    // columns from 6 in columns2 order. Every numeric index read below depends on
                    // this order.
                    using (var r = GetData(String.Format("SELECT id, recordVersion, identityNode, favorite, creationDate, {2}.id1, {0} FROM {1} INNER JOIN {2} ON {1}.id={2}.id2 WHERE {2}.id1 IN ({3}) ORDER BY {2}.id1, sequenceNumber", columns, table2, tableLinksName, whereConditionsAndParameters.CurrentParameters), whereConditionsAndParameters.CurrentBlock, Guid.Empty, clientId))
                    {
                        try
                        {
                            while (r.Read())
                            {
                                CAnchor anchor = CAnchor.CreateNew(GetReaderString(0, clientId));

                                int recordVersion = GetReaderInt32WithCheckDBNull(1, clientId);

                                ConfigDBRecordBase record = new ConfigDBRecordBase
                                {
                                    Id = anchor,
                                    dictionary = dictionary2
                                };

                                // The row's recordVersion and the connection string hash are part
                                // of the cache lookup, so entries from another database or another
                                // record version are kept apart.
                                var cachedRecord = cache.Get(table2, anchor, recordVersion, connectionsOdbc[clientId].connectionStringHash);

                                CAnchor parentId;
                                if (cachedRecord != null)
                                {
                                    // Cached values win over the row. A null identity or a
                                    // MinValue creation date falls back to the row, while favorite
                                    // is taken from the cache with no fallback.
                                    record.identity = cachedRecord.identity ?? GetReaderString(2, clientId);
                                    record.favorite = cachedRecord.isFavorite;
                                    record.creationDate = cachedRecord.creationDate != DateTime.MinValue
                                                            ? cachedRecord.creationDate
                                                            : GetReaderStringAsDateTime(4, clientId);
                                    // The parent id always comes from the row, not from the cache,
                                    // because the same child can be linked under several parents
                                    // and the cache entry describes only the child.
                                    parentId = CAnchor.CreateNew(GetReaderString(5, clientId));

                                    // The cached entry has no columns yet, so they are read from
                                    // this row and the entry is added again with them. A later hit
                                    // can then copy the columns without reading the row.
                                    if (cachedRecord.columns == null)
                                    {
                                        int iCol = 6;
                                        foreach (string column2 in columns2)
                                        {
                                            record.columns[column2] = GetReaderString(iCol, clientId);
                                            iCol++;
                                        }

                                        cache.Add(
                                            table2, 
                                            anchor, 
                                            record.identity, 
                                            null, 
                                            record.favorite, 
                                            recordVersion, 
                                            record.columns, 
                                            record.linkedRecords, 
                                            record.creationDate, 
                                            connectionsOdbc[clientId].connectionStringHash);
                                    }
                                    else
                                    {
                                        // Copies the cached column values into the new record
                                        // instead of reading columns 6 and up from the row.
                                        Util.AddRange(record.columns, cachedRecord.columns);
                                    }
                                }
                                else
                                {
                                    // On a cache miss every field comes from the row. favorite is
                                    // true only when the column value equals 1.
                                    record.identity = GetReaderString(2, clientId);
                                    record.favorite = GetReaderInt32WithCheckDBNull(3, clientId) == 1;
                                    record.creationDate = GetReaderStringAsDateTime(4, clientId);
                                    parentId = CAnchor.CreateNew(GetReaderString(5, clientId));

                                    int iCol = 6;
                                    foreach (string column2 in columns2)
                                    {
                                        record.columns[column2] = GetReaderString(iCol, clientId);
                                        iCol++;
                                    }
                                    cache.Add(
                                        table2, 
                                        anchor, 
                                        record.identity, 
                                        null, 
                                        record.favorite, 
                                        recordVersion, 
                                        record.columns, 
                                        record.linkedRecords, 
                                        record.creationDate, 
                                        connectionsOdbc[clientId].connectionStringHash);
                                }

                                // The first child of a parent creates its list. Later children are
                                // appended in the order the rows are read.
                                if (!result.ContainsKey(parentId))
                                    result.Add(parentId, new List<ConfigDBRecordBase>());
                                result[parentId].Add(record);
                            }
                        }
                        finally
                        {
                            // Closes the client's current reader even when reading throws, so the
                            // next query on this connection starts without an open reader.
                            CloseReader(clientId);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the ids of dictionary2 records linked from the single anchor1, in sequenceNumber
        /// order. The list is empty when there are no links.
        /// </summary>
        public List<CAnchor> LoadNodesLinkedBy(string dictionary1, CAnchor anchor1, string dictionary2, Guid clientId)
        {
            List<CAnchor> result = new List<CAnchor>();
            string table1 = DatabaseUtil.GetTableName(dictionary1);
            string table2 = DatabaseUtil.GetTableName(dictionary2);
            string tableLinksName = DatabaseUtil.GetTablesLinksTableName(table1, table2);
            lock (connectionsOdbc[clientId])
            {
                // The one placeholder in the query is bound to anchor1.
                using (var r = GetData(String.Format("SELECT id FROM {0} INNER JOIN {1} ON {0}.id={1}.id2 WHERE {1}.id1=? ORDER BY sequenceNumber", table2, tableLinksName), new List<CAnchor>{anchor1}, Guid.Empty, clientId))
                {
                    try
                    {
                        while (r.Read())
                        {
                            CAnchor anchor = CAnchor.CreateNew(GetReaderString(0, clientId));
                            result.Add(anchor);
                        }
                    }
                    finally
                    {
                        CloseReader(clientId);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same blocking and grouping as the overload with columns, but it returns only the linked
        /// ids per source anchor and does not touch the cache.
        /// </summary>
        public Dictionary<CAnchor, List<CAnchor>> LoadNodesLinkedBy2(string dictionary1, List<CAnchor> anchors1,
                string dictionary2, Guid clientId)
        {
            Dictionary<CAnchor, List<CAnchor>> result = new Dictionary<CAnchor, List<CAnchor>>();
            string table1 = DatabaseUtil.GetTableName(dictionary1);
            string table2 = DatabaseUtil.GetTableName(dictionary2);
            string tableLinksName = DatabaseUtil.GetTablesLinksTableName(table1, table2);

            WhereConditionsAndParameters whereConditionsAndParameters =
                new WhereConditionsAndParameters(anchors1, MaxSQLQueryLength);
            lock (connectionsOdbc[clientId])
            {
                while (whereConditionsAndParameters.MoveNext())
                {
                    // Format arguments map as {0} table2, {1} the block's placeholders, and {2}
                    // and {3} both the link table name.
                    using (
                        var r =
                            GetData(
                                String.Format(
                                    "SELECT id, {3}.id1 FROM {0} INNER JOIN {2} ON {0}.id={2}.id2 WHERE {2}.id1 IN ({1}) ORDER BY {2}.id1, sequenceNumber",
                                    table2, whereConditionsAndParameters.CurrentParameters,
                                    tableLinksName, tableLinksName), whereConditionsAndParameters.CurrentBlock, Guid.Empty, clientId))
                    {
                        try
                        {
                            while (r.Read())
                            {
                                // Column 0 is the linked child id and column 1 the source id1 that
                                // keys the result.
                                CAnchor linkedId = CAnchor.CreateNew(GetReaderString(0, clientId));
                                CAnchor sourceId = CAnchor.CreateNew(GetReaderString(1, clientId));
                                if (!result.ContainsKey(sourceId))
                                    result.Add(sourceId, new List<CAnchor>());
                                result[sourceId].Add(linkedId);
                            }
                        }
                        finally
                        {
                            CloseReader(clientId);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reverse lookup: given anchor2 on the id2 side, returns the id1 side records from
        /// dictionary1's table in sequenceNumber order. The link table name comes from the caller
        /// instead of being derived from the two table names.
        /// </summary>
        public List<CAnchor> LoadNodesLinkedByInverted(string dictionary1, CAnchor anchor2, string dictionary2, string tableLinksName, Guid clientId)
        {
            List<CAnchor> result = new List<CAnchor>();
            string table1 = DatabaseUtil.GetTableName(dictionary1);
            lock (connectionsOdbc[clientId])
            {
                // The join is on id1 and the filter on id2, the opposite of LoadNodesLinkedBy.
                using (var r = GetData(String.Format("SELECT id FROM {0} INNER JOIN {1} ON {0}.id={1}.id1 WHERE {1}.id2=? ORDER BY sequenceNumber", table1, tableLinksName), new List<CAnchor>{anchor2}, Guid.Empty, clientId))
                {
                    try
                    {
                        while (r.Read())
                        {
                            CAnchor anchor = CAnchor.CreateNew(GetReaderString(0, clientId));
                            result.Add(anchor);
                        }
                    }
                    finally
                    {
                        CloseReader(clientId);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Finds dictionarySchemaPath under the root element of the client's schema, loads its
        /// records group by group and builds their nodes. Returns null when GetSchemaChild finds no
        /// element for the path.
        /// </summary>
        public List<ConfigDBRecordBase> LoadDictionary(string dictionarySchemaPath, DateTime? fromDate, DateTime? toDate, string user, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, Guid clientId)
        {
            lock (connectionsOdbc[clientId])
            {
                // The root element is taken as the first item of the client's schema. It is null
                // when the client has no schema.
                XmlSchemaElement schema = connectionsOdbc[clientId].schema != null
                                              ? (XmlSchemaElement) connectionsOdbc[clientId].schema.Items[0]
                                              : null;

                XmlSchemaElement dictionarySchema =
                    XMl.XmlSchemaElementUtils.GetSchemaChild(schema, dictionarySchemaPath);

                if (dictionarySchema != null)
                {
                    // When records are stored as XML there is one group, the dictionary itself
                    // with a null column list. Otherwise GetRecordColumns gives one entry per
                    // record schema element with its columns.
                    Dictionary<XmlSchemaElement, List<string>> columns = GetIsStoreAsXml(clientId)
                                                                             ? new Dictionary<XmlSchemaElement, List<string>>()
                                                                               {
                                                                                   {dictionarySchema, null}
                                                                               }
                                                                             : XMl.XmlSchemaElementUtils.GetRecordColumns(dictionarySchema);

                    List<ConfigDBRecordBase> result = new List<ConfigDBRecordBase>();
                    foreach (var column in columns)
                    {
                        // When there are several groups and this group is the dictionary element
                        // itself, it is loaded through the filter overload with a single empty
                        // anchor instead of by page, dates, user and sort. Every other group uses
                        // the paged overload.
                        if (!GetIsStoreAsXml(clientId) && columns.Count > 1 && column.Key.Name == dictionarySchema.Name)
                        {
                            result.AddRange(LoadDictionaryByFilter(column.Key.Name,
                                                               new List<CAnchor>() {CAnchor.Empty()}, false, column.Value, clientId)); 
                        }
                        else
                        {
                            result.AddRange(LoadDictionary(column.Key.Name, 
                                                           fromDate, toDate, user,
                                                           pageNumber, numberOfRecordsForPage, dictionarySort, false,
                                                           column.Value, clientId));
                        }
                    }
                    // Runs only after all groups are appended. For non-normal dictionaries
                    // CreateNodesHelper also reorders the list it is given.
                    CreateNodesHelper(dictionarySchema, result, clientId);

                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks the path under the lock, queues the actual load on the thread pool and returns
        /// true at once. Returns false when the path is not found, and in that case nothing is
        /// queued and readyEvent is never set. The queued work takes the same client lock on a pool
        /// thread, so it cannot start loading until this method has released the lock.
        /// </summary>
        public bool LoadDictionaryAsync(string dictionarySchemaPath, DateTime? fromDate, DateTime? toDate, string user,
            int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, 
            ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent, Guid clientId)
        {
            lock (connectionsOdbc[clientId])
            {
                XmlSchemaElement schema = connectionsOdbc[clientId].schema != null
                                              ? (XmlSchemaElement) connectionsOdbc[clientId].schema.Items[0]
                                              : null;

                XmlSchemaElement dictionarySchema =
                    XMl.XmlSchemaElementUtils.GetSchemaChild(schema, dictionarySchemaPath);

                if (dictionarySchema != null)
                {
                    ThreadPool.QueueUserWorkItem(e =>
                    {
                        try
                        {
                            try
                            {
                                // Results are added to records only after LoadDictionary returns,
                                // so a load that throws adds nothing.
                                records.AddRange(LoadDictionary(dictionarySchemaPath, fromDate, toDate, user,
                                        pageNumber, numberOfRecordsForPage, dictionarySort,
                                        clientId));
                            }
                            catch (SocketException se)
                            {
                                // A SocketException gets one retry. If the retry also fails, the
                                // first socket exception is logged, not the retry's.
                                try
                                {
                                    records.AddRange(LoadDictionary(dictionarySchemaPath, fromDate, toDate, user,
                                            pageNumber, numberOfRecordsForPage, dictionarySort,
                                            clientId));
                                }
                                catch
                                {
                                    Log.Write(se);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex);
                            }
                        }
                        finally
                        {
                            try
                            {
                                // Set runs in finally, so a waiter is released after success,
                                // after a logged failure and after a failed retry. Exceptions from
                                // Set are swallowed because an exception escaping a thread-pool
                                // work item ends the process.
                                readyEvent.Set();
                            }
                            catch
                            {
                            }
                        }
                    });
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Like LoadDictionary, but every group is loaded through the filter overload limited to
        /// filteredNodes, with no paging, dates, user or sort. Returns null when the path is not
        /// found.
        /// </summary>
        public List<ConfigDBRecordBase> LoadDictionaryByFilter(string dictionarySchemaPath, List<CAnchor> filteredNodes, Guid clientId)
        {
            lock (connectionsOdbc[clientId])
            {
                XmlSchemaElement schema =
                    connectionsOdbc[clientId].schema != null
                        ? (XmlSchemaElement) connectionsOdbc[clientId].schema.Items[0]
                        : null;

                XmlSchemaElement dictionarySchema =
                    XMl.XmlSchemaElementUtils.GetSchemaChild(schema, dictionarySchemaPath);

                if (dictionarySchema != null)
                {
                    Dictionary<XmlSchemaElement, List<string>> columns = 
                        GetIsStoreAsXml(clientId)
                            ? new Dictionary<XmlSchemaElement, List<string>> 
                                {
                                    {dictionarySchema, null}
                                }
                            : XMl.XmlSchemaElementUtils.GetRecordColumns(dictionarySchema);

                    List<ConfigDBRecordBase> result = new List<ConfigDBRecordBase>();
                    foreach (var column in columns)
                    {
                        // When there are several groups, the dictionary's own element is loaded
                        // with a single empty anchor. The other groups, and the single group in
                        // XML mode, get filteredNodes.
                        result.AddRange(LoadDictionaryByFilter(column.Key.Name,
                                                               !GetIsStoreAsXml(clientId) && columns.Count > 1 && column.Key.Name == dictionarySchema.Name 
                                                                   ? new List<CAnchor> { CAnchor.Empty() } 
                                                                   : filteredNodes, false,
                                                               column.Value, clientId));
                    }
                    CreateNodesHelper(dictionarySchema, result, clientId);

                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Thread-pool counterpart of LoadDictionaryByFilter, with the same rules: returns false
        /// without queuing when the path is not found, retries once on SocketException and always
        /// sets readyEvent after a queued run.
        /// </summary>
        public bool LoadDictionaryByFilterAsync(string dictionarySchemaPath, List<CAnchor> filteredNodes,
           ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent, Guid clientId)
        {
            lock (connectionsOdbc[clientId])
            {
                XmlSchemaElement schema = connectionsOdbc[clientId].schema != null
                                              ? (XmlSchemaElement) connectionsOdbc[clientId].schema.Items[0]
                                              : null;

                XmlSchemaElement dictionarySchema =
                    XMl.XmlSchemaElementUtils.GetSchemaChild(schema, dictionarySchemaPath);

                if (dictionarySchema != null)
                {
                    ThreadPool.QueueUserWorkItem(e =>
                    {
                        try
                        {
                            try
                            {
                                // If LoadDictionaryByFilter throws, nothing is added to records.
                                records.AddRange(LoadDictionaryByFilter(dictionarySchemaPath, filteredNodes, clientId));
                            }
                            catch (SocketException se)
                            {
                                try
                                {
                                    records.AddRange(LoadDictionaryByFilter(dictionarySchemaPath, filteredNodes, clientId));
                                }
                                catch
                                {
                                    Log.Write(se);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex);
                            }
                        }
                        finally
                        {
                            try
                            {
                                readyEvent.Set();
                            }
                            catch
                            {
                            }
                        }
                    });
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds XML nodes for the loaded records with CreateXmlNodeCMWrapper on a scratch
        /// document using the client's schema. Non-normal dictionaries, when not stored as XML, are
        /// split by sub-dictionary first, so each group uses its own record schema.
        /// </summary>
        private void CreateNodesHelper(XmlSchemaElement dictionarySchema, List<ConfigDBRecordBase> records, Guid clientId)
        {
            XmlSchemaElement dictionaryRecordSchema = XMl.XmlSchemaElementUtils.GetDictionaryRecordSchema(dictionarySchema);
            // A new document with caching turned off is made for each call and closed at the end.
            XmlDocumentCM doc = new XmlDocumentCM
            {
                UseCaching = false,
                Schema = connectionsOdbc[clientId].schema
            };
            if (!XMl.XmlSchemaElementUtils.IsNormalDictionary(dictionarySchema) && !GetIsStoreAsXml(clientId))
                //словарь с типом KeyPair или MapSimple
            {
                // Records are matched to a sub-dictionary by comparing record.dictionary with the
                // sub-dictionary's element name.
                List<XmlSchemaElement> subDics = XMl.XmlSchemaElementUtils.GetSubDictionaries(dictionarySchema);
                Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>> recordsBySchema =
                    new Dictionary<XmlSchemaElement, List<ConfigDBRecordBase>>();
                foreach (XmlSchemaElement subDic in subDics)
                {
                    XmlSchemaElement schemaElemForSubDic =
                        XMl.XmlSchemaElementUtils.GetDictionaryRecordSchema(subDic);
                    // Dictionary.Add throws if two sub-dictionaries return the same record schema
                    // element.
                    recordsBySchema.Add(schemaElemForSubDic, new List<ConfigDBRecordBase>());
                    // After RemoveAt, i is stepped back so the element that moved into slot i is
                    // checked. For [A(sub1), B(sub2), C(sub1)] and sub1, A and C are moved out and
                    // [B] remains.
                    for (int i = 0; i < records.Count; i++)
                    {
                        if (records[i].dictionary == subDic.Name)
                        {
                            recordsBySchema[schemaElemForSubDic].Add(records[i]);
                            records.RemoveAt(i);
                            i--;
                        }
                    }
                }
                // Each group is processed and then appended back. Records that matched no
                // sub-dictionary stay at the front, and the groups follow in GetSubDictionaries
                // order.
                foreach (var recordGroup in recordsBySchema)
                {
                    // The lambdas bind clientId, so the wrapper loads linked records through
                    // LoadNodesLinkedBy2 on this client's connection and cache.
                    CreateXmlNodeCMWrapper createHelper = new CreateXmlNodeCMWrapper(doc, recordGroup.Value, 
                        recordGroup.Key, cache, connectionsOdbc[clientId].connectionStringHash,
                        (dictionary1, anchors1, dictionary2) => LoadNodesLinkedBy2(dictionary1, anchors1, dictionary2, clientId),
                        (dictionary1, anchors1, dictionary2, columns2) => LoadNodesLinkedBy2(dictionary1, anchors1, dictionary2, columns2, clientId));
                    // IsUseCachingLinkedRecords selects FillLinkedRecords(false) over
                    // LoadXml(true). The same choice is made in both branches.
                    if (IsUseCachingLinkedRecords)
                        createHelper.FillLinkedRecords(false);
                    else
                        createHelper.LoadXml(true);
                    records.AddRange(recordGroup.Value);
                }
            }
            else
            {
                // Normal dictionaries, and any dictionary when records are stored as XML, are
                // handled as one group under the dictionary's record schema.
                CreateXmlNodeCMWrapper createHelper = new CreateXmlNodeCMWrapper(doc, records, 
                    dictionaryRecordSchema, cache, connectionsOdbc[clientId].connectionStringHash,
                    (dictionary1, anchors1, dictionary2) => LoadNodesLinkedBy2(dictionary1, anchors1, dictionary2, clientId),
                    (dictionary1, anchors1, dictionary2, columns2) =>LoadNodesLinkedBy2(dictionary1, anchors1, dictionary2, columns2, clientId));
                if (IsUseCachingLinkedRecords)
                    createHelper.FillLinkedRecords(false);
                else
                    createHelper.LoadXml(true);
            }
            doc.Close();
        }
        #endregion nodes and records

        #region Locks

        /// <summary>
        /// Deletes the LocksTable rows for ids in dictionaryName, block by block. Only clients in
        /// selfGuids or hearBeatClients may do this; anyone else gets false with no database
        /// access. Returns true once all blocks succeed. Any failure is logged and returns false.
        /// </summary>
        public bool UnlockRecords(List<CAnchor> ids, string dictionaryName, Guid clientId)
        {
            if (!selfGuids.Contains(clientId) && !hearBeatClients.Contains(clientId))
                return false;

            lock (connectionsOdbc[clientId])
            {
                try
                {
                    // With SaveAllAsOneTransaction set, one transaction covers every block.
                    // Otherwise the id starts as Guid.Empty and a new transaction is opened for
                    // each block.
                    Guid transactionId = SaveAllAsOneTransaction ? BeginTransaction(clientId) : Guid.Empty;
                    WhereConditionsAndParameters whereConditionsAndParameters = new WhereConditionsAndParameters(ids, MaxSQLQueryLength);
                    while (whereConditionsAndParameters.MoveNext())
                    {
                        string sqlUnlock = string.Format("DELETE FROM {0} WHERE id IN ({1}) AND tableName = ?",
                                                         "LocksTable",
                                                         whereConditionsAndParameters.CurrentParameters);
                        // The block's ids come first and dictionaryName last, matching the order
                        // of the IN placeholders and the trailing "tableName = ?".
                        List<string> parameters = new List<string>(whereConditionsAndParameters.CurrentBlock){dictionaryName};
                        try
                        {
                            if (!SaveAllAsOneTransaction)
                                transactionId = BeginTransaction(clientId);

                            Execute(sqlUnlock, parameters, clientId, transactionId, 30);

                            if (!SaveAllAsOneTransaction)
                                CommitTransaction(transactionId, clientId);
                        }
                        catch
                        {
                            // Rolls back the transaction in use and rethrows to the outer catch.
                            // In single-transaction mode this undoes the blocks already deleted.
                            RollbackTransaction(transactionId, clientId);
                            throw;
                        }
                    }
                    // Commits the shared transaction once all blocks have run.
                    CommitTransaction(transactionId, clientId);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            return false;
        }


        /// <summary>
        /// Deletes every lock held by user in all tables in one transaction. Returns true only when
        /// at least one row was deleted. On failure it logs the error and rolls back.
        /// </summary>
        public bool UnlockRecordsByUser(string user, Guid clientId)
        {
            // CheckConnectedClient runs before the lock is taken on the client's entry.
            CheckConnectedClient(clientId);
            int res = 0;
            lock (connectionsOdbc[clientId])
            {
                Guid transactionId = BeginTransaction(clientId);

                try
                {
                    string sqlUnlock = string.Format("DELETE FROM {0} WHERE userName = ?",
                                                 "LocksTable");
                    res = Execute(sqlUnlock, new List<string> {user}, clientId, transactionId, 30);
                    CommitTransaction(transactionId, clientId);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    RollbackTransaction(transactionId, clientId);
                }
            }
            return res != 0;
        }

        /// <summary>
        /// Deletes one record's lock for dictionaryName in its own transaction. Returns true only
        /// when a row was deleted.
        /// </summary>
        public bool UnlockRecord(CAnchor id, string dictionaryName, Guid clientId)
        {
            CheckConnectedClient(clientId);
            int res = 0;
            lock (connectionsOdbc[clientId])
            {
                Guid transactionId = BeginTransaction(clientId);

                try
                {
                    string sqlUnlock = String.Format("DELETE FROM {0} WHERE id = ? AND tableName = ?",
                                                           "LocksTable");

                    // The id is passed as its string form, in the same order as the two
                    // placeholders.
                    res = Execute(sqlUnlock, new List<string>{id.ToString(), dictionaryName}, clientId, transactionId, 30);

                    CommitTransaction(transactionId, clientId);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    RollbackTransaction(transactionId, clientId);
                }
            }
            return res != 0;
        }

        /// <summary>
        /// Returns the ids of rows in the dictionary's table whose favorite column is 1. Errors are
        /// logged rather than thrown, so the caller may get the ids read before the failure, or an
        /// empty list.
        /// </summary>
        public List<CAnchor> GetFavoriteRecordsId(string dictionaryName, Guid clientId)
        {
            List<CAnchor> idList = new List<CAnchor>();

            string table = DatabaseUtil.GetTableName(dictionaryName);
            try
            {
                lock (connectionsOdbc[clientId])
                {
                    var sql = String.Format(
                        "SELECT id FROM {0} WHERE favorite=1",
                        table);

                    using (var reader = GetData(sql, Guid.Empty, clientId))
                    {
                        try
                        {
                            // With no rows the loop is skipped and the reader is still closed in
                            // finally.
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // A null id value is passed to CAnchor.CreateNew as an empty
                                    // string.
                                    idList.Add(CAnchor.CreateNew(GetReaderString(0, clientId) ?? ""));
                                }
                            }
                        }
                        finally
                        {
                            CloseReader(clientId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return idList;
        }

        #endregion Locks
    }
}
