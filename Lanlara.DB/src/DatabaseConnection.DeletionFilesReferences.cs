/*
 * Deletes configuration records together with the reference rows that start from them, lists
 * stored configuration files by name patterns, and saves and walks record-to-record references, as
 * part of the partial DatabaseConnection class. Each public method first passes its client id to
 * CheckConnectedClient, and most then hold a lock on that client's entry in connectionsOdbc while
 * their queries run. The delete methods share one transaction rule: an empty parentTransaction
 * makes the method begin, commit and, on failure, roll back its own transaction, while a given one
 * is used as is and left for the caller to finish. The file listings log read errors instead of
 * throwing and return null, not an empty array, when no row matched. Reference lookups go one hop
 * through ReferencesTable and, when asked, follow further hops breadth-first with a visited set so
 * that cycles end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using Lanlara.LogRoute;
using Lanlara.Xml;

namespace Lanlara.DB
{
    public partial class DatabaseConnection : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Reads the first LocksTable row for id and reports it as a held lock. With no row, or
        /// when the read throws, the result keeps locked false and its other fields at their
        /// defaults.
        /// </summary>
        public LockRecordInfo GetLockInfo(CAnchor id, Guid parentTransaction, Guid clientId)
        {
            CheckConnectedClient(clientId);
            LockRecordInfo lockInfo = new LockRecordInfo { locked = false };
            lock (connectionsOdbc[clientId])
            {
                // The table name is written into the SQL text, while the id is bound to the
                // positional ? parameter.
                using (DbDataReader reader = GetData(string.Format("SELECT tableName, userName, creationDate FROM {0} WHERE id = ?", "LocksTable"), new List<CAnchor> { id }, parentTransaction, clientId))
                {
                    try
                    {
                        try
                        {
                            // The row is read through helpers keyed by clientId, not through the
                            // local reader variable, so they rely on the reader that GetData
                            // registered for this client.
                            if (ReadReader(clientId))
                            {
                                lockInfo.id = id;
                                lockInfo.locked = true;
                                // A NULL table or user name becomes an empty string.
                                lockInfo.dictionaryName = IsReaderDBNull(0, clientId) ? "" : GetReaderString(0, clientId);
                                lockInfo.userName = IsReaderDBNull(1, clientId) ? "" : GetReaderString(1, clientId);
                                // A NULL creationDate becomes the current time, so such a lock
                                // reads as if it had just been taken.
                                lockInfo.creationDate = IsReaderDBNull(2, clientId) ? DateTime.Now : GetReaderDateTime(2, clientId);
                            }
                        }
                        finally
                        {
                            // The client's reader is closed even when a read throws; the outer
                            // catch then sees the exception.
                            CloseReader(clientId);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error is only logged, so a failed read returns the same unlocked
                        // result as a missing row.
                        Log.Write(ex);
                    }
                }
            }
            return lockInfo;
        }

        /// <summary>
        /// Deletes one record, together with the references that start from it, after taking a
        /// backup of the record. The id argument is the client id. Returns the number of rows
        /// removed from the record's own table.
        /// </summary>
        public int DeleteNode(ConfigDBRecord record, Guid id, Guid parentTransaction)
        {
            CheckConnectedClient(id);
            int result;
            lock (connectionsOdbc[id])
            {
                // The caller's transaction is used if one is given. Otherwise this method opens
                // its own, and only in that case commits it or rolls it back.
                Guid transaction = parentTransaction;
                try
                {
                    if (parentTransaction == Guid.Empty)
                    {
                        transaction = BeginTransaction(id);
                    }
                    // The backup runs before either delete and with the same transaction id.
                    MakeRecordBackup(record, ActionRecordType.Delete, transaction, id);
                    string tableName = DatabaseUtil.GetTableName(record.tableName);
                    // ReferencesTable stores the source table as DatabaseUtil.GetTableName returns
                    // it, while the record itself is deleted from record.tableName as given. The
                    // record's outgoing reference rows are removed first.
                    Execute(string.Format("DELETE FROM {0} WHERE idSrc = ? AND srcTableName = ?", "ReferencesTable"), new List<string> { record.Id.ToString(), tableName }, id, transaction, 30);
                    result = Execute(string.Format("DELETE FROM {0} WHERE id = ?", record.tableName), new List<CAnchor> { record.Id }, id, transaction, 30);
                    if (parentTransaction == Guid.Empty)
                    {
                        CommitTransaction(transaction, id);
                    }
                    // The cache entry is keyed by table name, record id and this connection's
                    // connectionStringHash. It is dropped only after the deletes, and the commit
                    // when this method owns the transaction, have succeeded.
                    cache.Remove(record.tableName, record.Id, connectionsOdbc[id].connectionStringHash);
                }
                catch
                {
                    // Only a transaction this method began is rolled back. A caller's transaction
                    // is left for the caller, and the exception is rethrown either way.
                    if (parentTransaction == Guid.Empty)
                    {
                        RollbackTransaction(transaction, id);
                    }
                    throw;
                }
                // No event is queued when no row was deleted. AddEventForCommit receives
                // parentTransaction, not the local transaction, so it gets Guid.Empty whenever
                // this method owns the transaction.
                if (result > 0)
                {
                    RecordChangedExHandlerArgs args = new RecordChangedExHandlerArgs(record.Id, record.tableName, record.dictionary, id, connectionsOdbc[id].dsnName, connectionsOdbc[id].selfGuid, null, null, null, DatabaseConnectionEvents.RecordRemovedEx);
                    AddEventForCommit(parentTransaction, args);
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes the records with the given ids from the table that DatabaseUtil.GetTableName
        /// gives for dictionaryName, each with its outgoing reference rows. No backup is taken
        /// here. Returns the total number of deleted records. An empty list still begins and
        /// commits an own transaction and returns 0.
        /// </summary>
        public int DeleteNodes(List<CAnchor> records, string dictionaryName, Guid id, Guid parentTransaction)
        {
            CheckConnectedClient(id);
            int result = 0;
            lock (connectionsOdbc[id])
            {
                string tableName = DatabaseUtil.GetTableName(dictionaryName);
                Guid transaction = parentTransaction;
                try
                {
                    if (parentTransaction == Guid.Empty)
                    {
                        transaction = BeginTransaction(id);
                    }
                    // Each id is handled in turn: its reference rows, then its row. For example, 3
                    // ids of which 2 exist give result 2 and queue 2 removal events.
                    foreach (CAnchor recordId in records)
                    {
                        Execute(string.Format("DELETE FROM {0} WHERE idSrc = ? AND srcTableName = ?", "ReferencesTable"), new List<string> { recordId.ToString(), tableName }, id, transaction, 30);
                        int deleted = Execute(string.Format("DELETE FROM {0} WHERE id = ?", tableName), new List<CAnchor> { recordId }, id, transaction, 30);
                        result += deleted;
                        if (deleted > 0)
                        {
                            RecordChangedExHandlerArgs args = new RecordChangedExHandlerArgs(recordId, tableName, dictionaryName, id, connectionsOdbc[id].dsnName, connectionsOdbc[id].selfGuid, null, null, null, DatabaseConnectionEvents.RecordRemovedEx);
                            AddEventForCommit(parentTransaction, args);
                        }
                        // The cache entry is dropped for every id, including ids that deleted
                        // nothing, and this happens before the commit.
                        cache.Remove(tableName, recordId, connectionsOdbc[id].connectionStringHash);
                    }
                    if (parentTransaction == Guid.Empty)
                    {
                        CommitTransaction(transaction, id);
                    }
                }
                catch
                {
                    if (parentTransaction == Guid.Empty)
                    {
                        RollbackTransaction(transaction, id);
                    }
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes the rows of tableName that match every column filter and none of the excluded
        /// values, using one DELETE statement. Here the own transaction is begun before the try, so
        /// a failure inside BeginTransaction is not followed by a rollback.
        /// </summary>
        public int DeleteNodes(string tableName, ICollection<KeyValuePair<string, string>> filteredColumns, ICollection<KeyValuePair<string, string>> filteredNotColumns, Guid clientId, Guid parentTransaction)
        {
            CheckConnectedClient(clientId);
            int result;
            Guid transaction = parentTransaction;
            lock (connectionsOdbc[clientId])
            {
                if (parentTransaction == Guid.Empty)
                {
                    transaction = BeginTransaction(clientId);
                }
                try
                {
                    // Table and column names go into the SQL text; only the filter values are
                    // bound as parameters.
                    StringBuilder query = new StringBuilder(string.Format("DELETE FROM {0} WHERE ", tableName));
                    int index = 0;
                    List<string> parameters = new List<string>();
                    bool isAccess = IsMSAccess(clientId);
                    foreach (KeyValuePair<string, string> column in filteredColumns)
                    {
                        // Each filter value is a ';'-separated list with empty entries dropped.
                        // For example, Key "state" with Value "A;B" gives "(state = ? OR state =
                        // ?)" and adds the parameters A and B.
                        string[] values = column.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        if (values.Length > 0)
                        {
                            int valueIndex = 0;
                            query.Append("(");
                            foreach (string value in values)
                            {
                                query.AppendFormat("{0} = ?", column.Key);
                                parameters.Add(value);
                                if (valueIndex < values.Length - 1)
                                {
                                    query.Append(" OR ");
                                }
                                valueIndex++;
                            }
                            query.Append(")");
                        }
                        else
                        {
                            // A value with no entries, such as "" or ";;", matches an empty string
                            // or NULL. The N prefix makes the literal Unicode except on Access, so
                            // SQL Server-style output is "(name = N'' OR name IS NULL)".
                            query.AppendFormat("({0} = {1}'' OR {0} IS NULL)", column.Key, isAccess ? "" : "N");
                        }
                        // Groups are joined with AND, and the index is compared with Count so that
                        // no AND is left trailing.
                        if (index < filteredColumns.Count - 1)
                        {
                            query.Append(" AND ");
                        }
                        index++;
                    }
                    // Exclusions follow one more AND. Each value becomes "col <> ?", joined by AND
                    // with no parentheses. For example, Key "kind" with Value "X;Y" gives "kind <>
                    // ? AND kind <> ?", and an empty value gives "(kind <> N'' AND kind IS NOT
                    // NULL)".
                    if (filteredNotColumns.Count > 0)
                    {
                        query.Append(" AND ");
                        index = 0;
                        foreach (KeyValuePair<string, string> column in filteredNotColumns)
                        {
                            string[] values = column.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            if (values.Length > 0)
                            {
                                int valueIndex = 0;
                                foreach (string value in values)
                                {
                                    query.AppendFormat("{0} <> ?", column.Key);
                                    parameters.Add(value);
                                    if (valueIndex < values.Length - 1)
                                    {
                                        query.Append(" AND ");
                                    }
                                    valueIndex++;
                                }
                            }
                            else
                            {
                                query.AppendFormat("({0} <> {1}'' AND {0} IS NOT NULL)", column.Key, isAccess ? "" : "N");
                            }
                            if (index < filteredNotColumns.Count - 1)
                            {
                                query.Append(" AND ");
                            }
                            index++;
                        }
                    }
                    // Parameters were added in the same pass that wrote each ?, so their order
                    // matches the placeholders. For example, {state:"A;B"} plus exclusion
                    // {kind:""} gives "DELETE FROM T WHERE (state = ? OR state = ?) AND (kind <>
                    // N'' AND kind IS NOT NULL)" with the parameters [A, B].
                    result = Execute(query.ToString(), parameters, clientId, transaction, 30);
                    if (parentTransaction == Guid.Empty)
                    {
                        CommitTransaction(transaction, clientId);
                    }
                }
                catch
                {
                    if (parentTransaction == Guid.Empty)
                    {
                        RollbackTransaction(transaction, clientId);
                    }
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// Lists every row of FilesTable without taking the client lock. If the full-column query
        /// throws, it retries with fileName alone. Row read errors are logged, and the rows read
        /// before the error are kept.
        /// </summary>
        public ConfigFileInfo[] GetFiles(Guid idClient, Guid transaction)
        {
            CheckConnectedClient(idClient);
            List<ConfigFileInfo> files = new List<ConfigFileInfo>();
            try
            {
                try
                {
                    DbDataReader reader;
                    try
                    {
                        reader = GetData(string.Format("SELECT fileName, userName, creationDate, fileSize FROM {0}", "FilesTable"), transaction, idClient);
                    }
                    catch
                    {
                        reader = GetData(string.Format("SELECT fileName FROM {0}", "FilesTable"), transaction, idClient);
                    }
                    while (reader.Read())
                    {
                        ConfigFileInfo file = new ConfigFileInfo { fileName = GetReaderString(0, idClient) };
                        // FieldCount tells the full query from the fallback. After the fallback,
                        // only fileName is filled in and the other fields keep their defaults.
                        if (reader.FieldCount >= 4)
                        {
                            file.userName = IsReaderDBNull(1, idClient) ? "" : GetReaderString(1, idClient);
                            file.creationDate = IsReaderDBNull(2, idClient) ? DateTime.Now : GetReaderDateTime(2, idClient);
                            // A NULL creationDate becomes the current time.
                            file.fileSize = GetReaderInt32WithCheckDBNull(3, idClient);
                        }
                        files.Add(file);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            finally
            {
                CloseReader(idClient);
            }
            // Callers get null, not an empty array, when nothing was read.
            if (files.Count <= 0)
            {
                return null;
            }
            return files.ToArray();
        }

        /// <summary>
        /// With strongCompare, fileName must match exactly. Otherwise it is a LIKE '%fileName%'
        /// substring match, in which a % or _ inside fileName acts as a wildcard. With onlyNames,
        /// only the name column is fetched.
        /// </summary>
        public ConfigFileInfo[] GetFiles(string fileName, bool strongCompare, bool onlyNames, Guid idClient)
        {
            CheckConnectedClient(idClient);
            List<ConfigFileInfo> files = new List<ConfigFileInfo>();
            lock (connectionsOdbc[idClient])
            {
                DbDataReader reader;
                try
                {
                    string columns = onlyNames ? "fileName" : "fileName, userName, creationDate, fileSize";
                    if (strongCompare)
                    {
                        reader = GetData(string.Format("SELECT {0} FROM {1} WHERE fileName = ?", columns, "FilesTable"), new List<string> { fileName }, Guid.Empty, idClient);
                    }
                    else
                    {
                        // On PostgreSQL, backslashes are doubled because backslash is LIKE's
                        // default escape character there. For example, "cfg\a" becomes "%cfg\\a%".
                        reader = GetData(string.Format("SELECT {0} FROM {1} WHERE fileName LIKE ?", columns, "FilesTable"), new List<string> { string.Format("%{0}%", IsPostGre(idClient) ? fileName.Replace("\\", "\\\\") : fileName) }, Guid.Empty, idClient);
                    }
                }
                catch
                {
                    // When the first query throws, the same filter is run for fileName only. An
                    // exception from this retry is not caught and leaves the method.
                    if (strongCompare)
                    {
                        reader = GetData(string.Format("SELECT fileName FROM {0} WHERE fileName = ?", "FilesTable"), new List<string> { fileName }, Guid.Empty, idClient);
                    }
                    else
                    {
                        reader = GetData(string.Format("SELECT fileName FROM {0} WHERE fileName LIKE ?", "FilesTable"), new List<string> { string.Format("%{0}%", IsPostGre(idClient) ? fileName.Replace("\\", "\\\\") : fileName) }, Guid.Empty, idClient);
                    }
                }
                try
                {
                    try
                    {
                        while (reader.Read())
                        {
                            ConfigFileInfo file = new ConfigFileInfo { fileName = GetReaderString(0, idClient) };
                            // Four columns come back only when onlyNames was false and the first
                            // query succeeded.
                            if (reader.FieldCount >= 4)
                            {
                                file.userName = IsReaderDBNull(1, idClient) ? "" : GetReaderString(1, idClient);
                                file.creationDate = IsReaderDBNull(2, idClient) ? DateTime.Now : GetReaderDateTime(2, idClient);
                                file.fileSize = GetReaderInt32WithCheckDBNull(3, idClient);
                            }
                            files.Add(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
                finally
                {
                    CloseReader(idClient);
                }
            }
            // As in the other listings, no match gives null.
            if (files.Count <= 0)
            {
                return null;
            }
            return files.ToArray();
        }

        /// <summary>
        /// Lists files whose name begins with fileName (pattern "fileName%"). For example, "app"
        /// matches "app.xml" and "apps.cfg". The reader is disposed by using and is also closed
        /// through CloseReader in finally.
        /// </summary>
        public ConfigFileInfo[] GetFilesStartedWith(string fileName, Guid idClient)
        {
            CheckConnectedClient(idClient);
            List<ConfigFileInfo> files = new List<ConfigFileInfo>();
            lock (connectionsOdbc[idClient])
            {
                try
                {
                    try
                    {
                        // The same PostgreSQL backslash doubling is applied before the trailing %
                        // is added.
                        using (DbDataReader reader = GetData(string.Format("SELECT fileName, userName, creationDate, fileSize FROM {0} WHERE fileName LIKE ?", "FilesTable"), new List<string> { string.Format("{0}%", IsPostGre(idClient) ? fileName.Replace("\\", "\\\\") : fileName) }, Guid.Empty, idClient))
                        {
                            while (reader.Read())
                            {
                                ConfigFileInfo file = new ConfigFileInfo { fileName = GetReaderString(0, idClient) };
                                if (reader.FieldCount >= 4)
                                {
                                    file.userName = IsReaderDBNull(1, idClient) ? "" : GetReaderString(1, idClient);
                                    file.creationDate = IsReaderDBNull(2, idClient) ? DateTime.Now : GetReaderDateTime(2, idClient);
                                    file.fileSize = GetReaderInt32WithCheckDBNull(3, idClient);
                                }
                                files.Add(file);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
                finally
                {
                    CloseReader(idClient);
                }
            }
            if (files.Count <= 0)
            {
                return null;
            }
            return files.ToArray();
        }

        /// <summary>
        /// Lists files whose name ends with fileName (pattern "%fileName"), with the full column
        /// set and the same backslash handling on PostgreSQL.
        /// </summary>
        public ConfigFileInfo[] GetFilesEndedWith(string fileName, Guid idClient)
        {
            CheckConnectedClient(idClient);
            List<ConfigFileInfo> files = new List<ConfigFileInfo>();
            lock (connectionsOdbc[idClient])
            {
                try
                {
                    try
                    {
                        using (DbDataReader reader = GetData(string.Format("SELECT fileName, userName, creationDate, fileSize FROM {0} WHERE fileName LIKE ?", "FilesTable"), new List<string> { string.Format("%{0}", IsPostGre(idClient) ? fileName.Replace("\\", "\\\\") : fileName) }, Guid.Empty, idClient))
                        {
                            while (reader.Read())
                            {
                                ConfigFileInfo file = new ConfigFileInfo { fileName = GetReaderString(0, idClient) };
                                if (reader.FieldCount >= 4)
                                {
                                    file.userName = IsReaderDBNull(1, idClient) ? "" : GetReaderString(1, idClient);
                                    file.creationDate = IsReaderDBNull(2, idClient) ? DateTime.Now : GetReaderDateTime(2, idClient);
                                    file.fileSize = GetReaderInt32WithCheckDBNull(3, idClient);
                                }
                                files.Add(file);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
                finally
                {
                    CloseReader(idClient);
                }
            }
            if (files.Count <= 0)
            {
                return null;
            }
            return files.ToArray();
        }

        /// <summary>
        /// Lists files whose name begins with fileNameStart and ends with fileNameEnd, with
        /// anything in between.
        /// </summary>
        public ConfigFileInfo[] GetFilesStartedEndedWith(string fileNameStart, string fileNameEnd, Guid idClient)
        {
            CheckConnectedClient(idClient);
            List<ConfigFileInfo> files = new List<ConfigFileInfo>();
            lock (connectionsOdbc[idClient])
            {
                try
                {
                    try
                    {
                        // A % in fileNameStart is made literal: Access uses "[%]", other databases
                        // use "^%" together with ESCAPE '^'. fileNameEnd is used unchanged.
                        fileNameStart = fileNameStart.Replace("%", IsMSAccess(idClient) ? "[%]" : "^%");
                        // For example, start "50%" and end ".xml" on a non-Access database give
                        // "50^%%.xml", which matches names that begin with the literal "50%" and
                        // end in ".xml".
                        string pattern = string.Format("{0}%{1}",
                            fileNameStart,
                            fileNameEnd);
                        // The ESCAPE clause is left out for Access, where the bracket form already
                        // makes the % literal.
                        using (DbDataReader reader = GetData(string.Format("SELECT fileName, userName, creationDate, fileSize FROM {0} WHERE fileName LIKE ? {1}", "FilesTable", IsMSAccess(idClient) ? "" : "ESCAPE '^'"), new List<string> { pattern }, Guid.Empty, idClient))
                        {
                            while (reader.Read())
                            {
                                ConfigFileInfo file = new ConfigFileInfo { fileName = GetReaderString(0, idClient) };
                                if (reader.FieldCount >= 4)
                                {
                                    file.userName = IsReaderDBNull(1, idClient) ? "" : GetReaderString(1, idClient);
                                    file.creationDate = IsReaderDBNull(2, idClient) ? DateTime.Now : GetReaderDateTime(2, idClient);
                                    file.fileSize = GetReaderInt32WithCheckDBNull(3, idClient);
                                }
                                files.Add(file);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
                finally
                {
                    CloseReader(idClient);
                }
            }
            if (files.Count <= 0)
            {
                return null;
            }
            return files.ToArray();
        }

        /// <summary>
        /// Same start and end pattern as GetFilesStartedEndedWith, but only fileName is queried, so
        /// each result carries just the name.
        /// </summary>
        public ConfigFileInfo[] GetFilesNamesStartedEndedWith(string fileNameStart, string fileNameEnd, Guid idClient)
        {
            CheckConnectedClient(idClient);
            List<ConfigFileInfo> files = new List<ConfigFileInfo>();
            lock (connectionsOdbc[idClient])
            {
                try
                {
                    try
                    {
                        fileNameStart = fileNameStart.Replace("%", IsMSAccess(idClient) ? "[%]" : "^%");
                        string pattern = string.Format("{0}%{1}",
                            fileNameStart,
                            fileNameEnd);
                        using (DbDataReader reader = GetData(string.Format("SELECT fileName FROM {0} WHERE fileName LIKE ? {1}", "FilesTable", IsMSAccess(idClient) ? "" : "ESCAPE '^'"), new List<string> { pattern }, Guid.Empty, idClient))
                        {
                            while (reader.Read())
                            {
                                ConfigFileInfo file = new ConfigFileInfo { fileName = GetReaderString(0, idClient) };
                                files.Add(file);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
                finally
                {
                    CloseReader(idClient);
                }
            }
            if (files.Count <= 0)
            {
                return null;
            }
            return files.ToArray();
        }

        /// <summary>
        /// Replaces the stored outgoing references of one record: its existing ReferencesTable rows
        /// are deleted, then one row is written per reference. Everything runs in the given
        /// transaction without a client lock, and the method returns 1 whenever nothing throws.
        /// </summary>
        public int SaveReferences(ReferencesInfo referencesInfo, Guid transaction, Guid idClient)
        {
            CheckConnectedClient(idClient);
            string sourceTableName = DatabaseUtil.GetTableName(referencesInfo.Record.Dictionary);
            Execute(string.Format("DELETE FROM {0} WHERE idSrc = ? AND srcTableName = ?", "ReferencesTable"), new List<string> { referencesInfo.Record.Id.ToString(), sourceTableName }, idClient, transaction, 30);
            // One INSERT per reference is used for zero or one reference, on Access, or when
            // IsUseMultiInsert is off. Otherwise the rows are batched.
            if (referencesInfo.References.Count <= 1 || IsMSAccess(idClient) || !IsUseMultiInsert)
            {
                foreach (ReferenceInfo reference in referencesInfo.References)
                {
                    string query = string.Format("INSERT INTO {0} (idSrc, srcTableName, idDest, destTableName) VALUES (?, ?, ?, ?) ", "ReferencesTable");
                    Execute(query, new List<string> { referencesInfo.Record.Id.ToString(), sourceTableName, reference.Id.ToString(), DatabaseUtil.GetTableName(reference.Dictionary) }, idClient, transaction, 30);
                }
            }
            else
            {
                // The values are flattened row by row, four per reference in the column order
                // listed below. For example, 2 references give 8 values.
                List<string> values = new List<string>();
                foreach (ReferenceInfo reference in referencesInfo.References)
                {
                    List<string> row = new List<string> { referencesInfo.Record.Id.ToString(), sourceTableName, reference.Id.ToString(), DatabaseUtil.GetTableName(reference.Dictionary) };
                    values.AddRange(row);
                }
                bool isOracle = IsOracle(idClient);
                List<string> columns = new List<string> { "idSrc", "srcTableName", "idDest", "destTableName" };
                // Each step of InsertValuesAndParameters yields one statement and its parameter
                // block. The statements are sized by MaxSQLQueryLength and built in the Oracle
                // form when isOracle is true.
                InsertValuesAndParameters inserts = new InsertValuesAndParameters(columns, values, MaxSQLQueryLength, "ReferencesTable", isOracle);
                while (inserts.MoveNext())
                {
                    Execute(inserts.CurrentQuery, inserts.CurrentBlock, idClient, transaction, 30);
                }
            }
            return 1;
        }

        /// <summary>
        /// Appends to referencesInfo.References the targets whose source is this record. With
        /// allowIndirect it also follows those targets further. Returns 1.
        /// </summary>
        public int LoadReferencesFrom(ReferencesInfo referencesInfo, bool allowIndirect, Guid idClient)
        {
            CheckConnectedClient(idClient);
            string query = string.Format("SELECT idDest, destTableName FROM {0} WHERE idSrc = ? AND srcTableName = ?", "ReferencesTable");
            using (DbDataReader reader = GetData(query, new List<string> { referencesInfo.Record.Id.ToString(), DatabaseUtil.GetTableName(referencesInfo.Record.Dictionary) }, Guid.Empty, idClient))
            {
                try
                {
                    while (reader.Read())
                    {
                        // Each target id is parsed back into a CAnchor from its stored string,
                        // paired with the stored table name.
                        CAnchor destId = CAnchor.CreateNew(GetReaderString(0, idClient));
                        string destTableName = GetReaderString(1, idClient);
                        ReferenceInfo reference = new ReferenceInfo(destId, destTableName);
                        referencesInfo.References.Add(reference);
                    }
                }
                finally
                {
                    // The client's reader is closed before any further lookups below open their
                    // own readers.
                    CloseReader(idClient);
                }
            }
            // Breadth-first walk over "id|table" keys. The start record is marked visited first.
            // Each new reference is expanded by a one-hop recursive call with allowIndirect false,
            // and its targets are collected and queued.
            if (allowIndirect)
            {
                UniqueList<ReferenceInfo> indirectReferences = new UniqueList<ReferenceInfo>();
                HashSet<string> visited = new HashSet<string> { referencesInfo.Record.Id + "|" + DatabaseUtil.GetTableName(referencesInfo.Record.Dictionary) };
                Queue<ReferenceInfo> pending = new Queue<ReferenceInfo>();
                foreach (ReferenceInfo reference in referencesInfo.References)
                {
                    pending.Enqueue(reference);
                }
                while (pending.Count > 0)
                {
                    ReferenceInfo reference = pending.Dequeue();
                    // An already-seen key is skipped, so cycles end. For example, with A→B, B→C
                    // and C→A, starting at A: B yields C, C yields A, and A is then skipped as
                    // visited, so the lists end up as [B] plus [C, A].
                    if (!visited.Add(reference.Id + "|" + DatabaseUtil.GetTableName(reference.Dictionary)))
                    {
                        continue;
                    }
                    ReferencesInfo nested = new ReferencesInfo(reference.Id, reference.Dictionary);
                    LoadReferencesFrom(nested, false, idClient);
                    indirectReferences.AddRange(nested.References);
                    foreach (ReferenceInfo next in nested.References)
                    {
                        pending.Enqueue(next);
                    }
                }
                // Indirect targets are appended after the direct ones.
                referencesInfo.References.AddRange(indirectReferences);
            }
            return 1;
        }

        /// <summary>
        /// Reverse lookup: returns a new list of the sources that reference node, found by matching
        /// idDest and destTableName. With allowIndirect, the sources of those sources are added by
        /// the same visited-set walk used in LoadReferencesFrom.
        /// </summary>
        public UniqueList<ReferenceInfo> LoadReferencesTo(ReferenceInfo node, bool allowIndirect, Guid idClient)
        {
            CheckConnectedClient(idClient);
            UniqueList<ReferenceInfo> references = new UniqueList<ReferenceInfo>();
            string query = string.Format("SELECT idSrc, srcTableName FROM {0} WHERE idDest = ? AND destTableName = ?", "ReferencesTable");
            using (DbDataReader reader = GetData(query, new List<string> { node.Id.ToString(), DatabaseUtil.GetTableName(node.Dictionary) }, Guid.Empty, idClient))
            {
                try
                {
                    while (reader.Read())
                    {
                        CAnchor sourceId = CAnchor.CreateNew(GetReaderString(0, idClient));
                        string sourceTableName = GetReaderString(1, idClient);
                        ReferenceInfo reference = new ReferenceInfo(sourceId, sourceTableName);
                        references.Add(reference);
                    }
                }
                finally
                {
                    CloseReader(idClient);
                }
            }
            if (allowIndirect)
            {
                UniqueList<ReferenceInfo> indirectReferences = new UniqueList<ReferenceInfo>();
                // The node itself is marked visited first, so a chain that leads back to it stops
                // there.
                HashSet<string> visited = new HashSet<string> { node.Id + "|" + DatabaseUtil.GetTableName(node.Dictionary) };
                Queue<ReferenceInfo> pending = new Queue<ReferenceInfo>();
                foreach (ReferenceInfo reference in references)
                {
                    pending.Enqueue(reference);
                }
                while (pending.Count > 0)
                {
                    ReferenceInfo reference = pending.Dequeue();
                    if (!visited.Add(reference.Id + "|" + DatabaseUtil.GetTableName(reference.Dictionary)))
                    {
                        continue;
                    }
                    // Each expansion is a one-hop call, and the walk itself is driven by the
                    // pending queue rather than by recursion depth.
                    UniqueList<ReferenceInfo> nested = LoadReferencesTo(reference, false, idClient);
                    indirectReferences.AddRange(nested);
                    foreach (ReferenceInfo next in nested)
                    {
                        pending.Enqueue(next);
                    }
                }
                references.AddRange(indirectReferences);
            }
            return references;
        }
    }
}
