/*
 * Runs parameterised ODBC statements for a registered SQL client, reads BLOB columns from the
 * client's current data reader, and saves configuration records with their schema, reference, link
 * and overflow-text rows. SaveSchema and SaveNode are the entry points. SaveNode checks the
 * client, the licence limit and identity uniqueness, opens a transaction when none is given, and
 * then hands off to the BLOB or varchar writer, which delete the old row, write the new one,
 * update the cache and save references and links. Statements touching one client's connection run
 * inside a lock on that client's entry in connectionsOdbc, and nested calls from the same thread
 * re-enter it. Most database steps catch InvalidOperationException once, reopen the connection and
 * repeat the step, so a second failure reaches the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.IO;
using System.Text;
using Lanlara.LogRoute;
using Lanlara.Xml;
using System.Data;

namespace Lanlara.DB
{
    public partial class DatabaseConnection 
    {
        /// <summary>
        /// Выполняет SQL-выражение.
        /// </summary>
        /// <param name="sqlStatement">SQL-выражение</param>
        /// <param name="parameters">Список входных параметров</param>
        /// <param name="id">Идентификатор SQL-клиента</param>
        /// <param name="parentTransactionId">Идентификатор родительской транзакции</param>
        /// <param name="cmdTimeout"> время ожидания выполнения комманды</param>
        public int Execute(string sqlStatement, IList parameters, Guid id, Guid parentTransactionId, int cmdTimeout = 0x1E)
        {
            // A null list falls through to the overload without parameters, passing the same
            // client, transaction and timeout.
            if (parameters == null)
                return Execute(sqlStatement, id, parentTransactionId, cmdTimeout);

            // Only ids known as own clients or heartbeat clients may execute; any other id gets
            // Int32.MinValue, which callers can tell apart from a real affected-row count.
            if (!selfGuids.Contains(id) && !hearBeatClients.Contains(id))
                return Int32.MinValue;

            DatabaseUtil.LogSQLString(sqlStatement, parameters, id);

            // Stays 0 if the client has no connection object, so the caller sees 0 rather than an
            // error in that case.
            int res = 0;
            lock (connectionsOdbc[id])
            {
                OdbcConnection connectionOdbc = null;
                if (connectionsOdbc.ContainsKey(id))
                {
                    connectionOdbc = connectionsOdbc[id].connection;
                }
                if (connectionOdbc != null)
                {
                    // The parent transaction is looked up once, before the first attempt, so the
                    // retry after reconnecting enlists in the same transaction.
                    DbTransaction transaction = GetTransaction(parentTransactionId);
                    try
                    {
                        using (OdbcCommand cmd = new OdbcCommand(sqlStatement, connectionOdbc))
                        {
                            if (transaction != null)
                            {
                                cmd.Transaction = transaction as OdbcTransaction;
                            }

                            // ODBC binds parameters by position to the "?" markers, so the @prm0,
                            // @prm1 names are only labels and the list order must match the marker
                            // order in the SQL text.
                            int paramNum = 0;
                            foreach (object param in parameters)
                            {
                                // Every value is sent as VarChar through ToString, so each element
                                // must be non-null; a CAnchor or number reaches the database as
                                // its string form.
                                cmd.Parameters.Add(string.Format("@prm{0}", paramNum++), OdbcType.VarChar).Value = param.ToString();
                            }

                            // CommandTimeout is in seconds; the default 0x1E is 30 seconds.
                            cmd.CommandTimeout = cmdTimeout;
                            res = cmd.ExecuteNonQuery();
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // The connection is reopened and the statement built again from scratch,
                        // because the failed command object was already disposed by its using
                        // block.
                        Log.Write(Messages.Get("TryToReconnectToDB"));
                        connectionOdbc.Open();
                        using (OdbcCommand cmd = new OdbcCommand(sqlStatement, connectionOdbc))
                        {
                            if (transaction != null)
                            {
                                cmd.Transaction = transaction as OdbcTransaction;
                            }

                            int paramNum = 0;
                            foreach (object param in parameters)
                            {
                                cmd.Parameters.Add(string.Format("@prm{0}", paramNum++), OdbcType.VarChar).Value = param.ToString();
                            }

                            cmd.CommandTimeout = cmdTimeout;
                            res = cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            // The result is logged together with the client id at SQL-execute level; a client
            // without a connection logs 0.
            Log.Write(string.Format("{0} ({1})", string.Format(Messages.Get("ExecutingSQLResult"), res), id), Log.LogLevel.SQLExecute);

            return res;
        }

        /// <summary>
        /// Выполняет SQL-выражение.
        /// </summary>
        /// <param name="sqlStatement">SQL-выражение</param>
        /// <param name="parameters">Список входных параметров</param>
        /// <param name="id">Идентификатор SQL-клиента</param>
        /// <param name="parentTransactionId">Идентификатор родительской транзакции</param>
        /// <param name="cmdTimeout">время ожидания выполнения комманды</param>
        public int Execute(string sqlStatement, List<Pair<string, OdbcType>> parameters, Guid id, Guid parentTransactionId, int cmdTimeout = 0x1E)
        {
            // Same flow as the IList overload, except that each parameter carries its own ODBC
            // type, so numbers, dates or long text can be bound with the type the column expects.
            if (parameters == null)
                return Execute(sqlStatement, id, parentTransactionId, cmdTimeout);

            if (!selfGuids.Contains(id) && !hearBeatClients.Contains(id))
                return Int32.MinValue;

            DatabaseUtil.LogSQLString(sqlStatement, parameters, id);

            int res = 0;
            lock (connectionsOdbc[id])
            {
                OdbcConnection connectionOdbc = null;
                if (connectionsOdbc.ContainsKey(id))
                {
                    connectionOdbc = connectionsOdbc[id].connection;
                }
                if (connectionOdbc != null)
                {
                    DbTransaction transaction = GetTransaction(parentTransactionId);
                    try
                    {
                        using (OdbcCommand cmd = new OdbcCommand(sqlStatement, connectionOdbc))
                        {
                            if (transaction != null)
                            {
                                cmd.Transaction = transaction as OdbcTransaction;
                            }

                            int paramNum = 0;
                            foreach (Pair<string, OdbcType> param in parameters)
                            {
                                // Pair.First is the value and Pair.Second its OdbcType; the value
                                // is assigned as is, without ToString.
                                cmd.Parameters.Add(string.Format("@prm{0}", paramNum++),
                                                   param.Second).Value = param.First;
                            }

                            cmd.CommandTimeout = cmdTimeout;
                            res = cmd.ExecuteNonQuery();
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        Log.Write(Messages.Get("TryToReconnectToDB"));
                        connectionOdbc.Open();
                        using (OdbcCommand cmd = new OdbcCommand(sqlStatement, connectionOdbc))
                        {
                            if (transaction != null)
                            {
                                cmd.Transaction = transaction as OdbcTransaction;
                            }

                            int paramNum = 0;
                            foreach (Pair<string, OdbcType> param in parameters)
                            {
                                cmd.Parameters.Add(string.Format("@prm{0}", paramNum++), param.Second).Value = param.First;
                            }

                            cmd.CommandTimeout = cmdTimeout;
                            res = cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            Log.Write(string.Format("{0} ({1})", string.Format(Messages.Get("ExecutingSQLResult"), res), id), Log.LogLevel.SQLExecute);

            return res;
        }

        /// <summary>
        /// Получает данные типа BLOB в БД в строковом репрезентате.
        /// </summary>
        /// <param name="ordinal">Номер колонки</param>
        /// <param name="id">Идентификатор клиента</param>
        /// <param name="bts">используемый буфер (по-умолчанию равен null)</param>
        public string GetBLOBAsString(int ordinal, Guid id, byte[] bts = null)
        {
            // Runs before the reader lookup, so an unknown client is handled there rather than
            // reaching the null return at the end.
            CheckConnectedClient(id);

            // Works on the reader already opened for this client, usually by an earlier GetData
            // call, and returns null when none is open.
            if (dataReaders.ContainsKey(id) && dataReaders[id] != null)
            {
                // A caller may pass its own buffer to reuse it across calls; its length sets the
                // chunk size of each read.
                if (bts == null)
                    bts = new byte[65536];

                // The stream starts with room for one chunk and grows as further chunks are
                // written.
                int bufferSize = bts.Length;
                using (var memoryStream = new MemoryStream(bufferSize))
                {
                    long bytesRead;
                    long startBlockIndex = 0;
                    // Seeded with the buffer size so the loop runs at least once.
                    bytesRead = bufferSize;

                    // Reading goes on only while a full buffer came back. With a 65536-byte buffer
                    // and a 150000-byte value, the reads return 65536, 65536 and 18928, and the
                    // loop stops after the third. A value of exactly 131072 bytes needs a third
                    // read that returns 0.
                    while (bytesRead == bufferSize)
                    {
                        try
                        {
                            // startBlockIndex is the byte offset in the field, so each call
                            // continues where the previous one ended.
                            bytesRead = dataReaders[id].GetBytes(ordinal, startBlockIndex, bts, 0, bufferSize);
                            memoryStream.Write(bts, 0, (int)bytesRead);
                        }
                        catch
                        {
                            // Any read error ends the loop quietly, and the bytes gathered up to
                            // then are still decoded and returned.
                            break;
                        }
                        startBlockIndex += bytesRead;
                    }
                    byte[] bytes;
                    // When IsZipXmlData is set, the stored bytes are compressed and are expanded
                    // before decoding.
                    if (IsZipXmlData)
                    {
                        DatabaseUtil.UncompressBlob(memoryStream.ToArray(), out bytes);
                    }
                    else
                    {
                        bytes = memoryStream.ToArray();
                    }
                    // Encoding.Unicode is UTF-16 little-endian, so the stored bytes must have been
                    // written in that encoding to give readable XML.
                    string xml = Encoding.Unicode.GetString(bytes);
                    memoryStream.Close();
                    return xml;
                }
            }
            return null;
        }

        #region SaveDataHelpers
        /// <summary>
        /// Получает данные типа BLOB в БД к массиву байтов.
        /// </summary>
        /// <param name="ordinal">Номер колонки</param>
        public byte[] GetBLOBAsBytes(int ordinal, Guid id)
        {
            // Same chunked read as GetBLOBAsString, but with a fixed 65536-byte buffer, and the
            // raw (or decompressed) bytes are returned without text decoding.
            CheckConnectedClient(id);

            if (dataReaders.ContainsKey(id) && dataReaders[id] != null)
            {
                using (var memoryStream = new MemoryStream(65536))
                {
                    byte[] bts = new byte[65536];

                    long bytesRead = 65536;
                    long startBlockIndex = 0;

                    // Stops on the first short read; for example, 70000 bytes are read as 65536
                    // and then 4464.
                    while (bytesRead == 65536)
                    {
                        try
                        {
                            bytesRead = dataReaders[id].GetBytes(ordinal, startBlockIndex, bts, 0, 65536);
                            memoryStream.Write(bts, 0, (int)bytesRead);
                        }
                        catch
                        {
                            // A failing GetBytes ends the read with whatever was collected, as in
                            // GetBLOBAsString.
                            break;
                        }
                        startBlockIndex += bytesRead;
                    }
                    byte[] bytes;
                    // Decompression depends on the connection-wide IsZipXmlData flag, not on the
                    // column.
                    if (IsZipXmlData)
                    {
                        DatabaseUtil.UncompressBlob(memoryStream.ToArray(), out bytes);
                    }
                    else
                    {
                        bytes = memoryStream.ToArray();
                    }
                    memoryStream.Close();
                    return bytes;
                }
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Сохраняет XML-схему в выбранной схеме БД.
        /// </summary>
        /// <param name="rec">XML-схема</param>
        /// <param name="clientId">Идентификатор клиента</param>
        public int SaveSchema(ConfigDBRecord rec, Guid clientId)
        {
            // The client's store-as-XML setting is saved here and restored in the finally block,
            // so forcing it on for the schema save doesn't leak into later saves, even when
            // SaveNode throws.
            var backupXmlStoreConf = GetIsStoreAsXml(clientId);
            SetIsStoreAsXml(clientId, true);
            try
            {
                // A schema is saved with no references, no links, no parent transaction (so
                // SaveNode opens and commits its own) and the long date format.
                var result = SaveNode(rec, null, null, clientId, Guid.Empty, false);

                // The schema cached on the connection is reloaded only when SaveNode wrote rows,
                // so a failed or refused save leaves the old schema in place.
                if (result > 0)
                {
                    lock (connectionsOdbc[clientId])
                    {
                        // The parsed schema is replaced under the client's lock, so other
                        // operations holding the lock never see it half-swapped.
                        connectionsOdbc[clientId].schema = DatabaseUtil.LoadSchema(rec.xml);
                    }
                }

                // Negative sentinels from SaveNode, such as Int32.MinValue for an unknown client,
                // pass through unchanged.
                return result;
            }
            finally
            {
                SetIsStoreAsXml(clientId, backupXmlStoreConf);
            }
        }

        /// <summary>
        /// Сохраняет узел в базу данных.
        /// </summary>
        /// <param name="rec">Запись в конфигурационной БД</param>
        /// <param name="referencesInfo">Информация о ссылках</param>
        /// <param name="links">Информация о ссылках</param>
        /// <param name="id">Идентификатор SQL-клиента</param>
        /// <param name="parentTransaction">Идентификатор родительской транзакции</param>
        public int SaveNode(ConfigDBRecord rec, ReferencesInfo referencesInfo, LinksInfo links, Guid id, Guid parentTransaction, bool useShortDateFormat)
        {
            // Unknown clients get Int32.MinValue, the same sentinel that Execute uses.
            if (!selfGuids.Contains(id) && !hearBeatClients.Contains(id))
                return Int32.MinValue;

            // The table name is put into SQL text by string.Format, so it is screened for quote,
            // comment and statement characters first.
            CheckSqlIdentifier(rec.tableName);

            // Only main-dictionary tables count toward the licence limit on stored nodes.
            if (rec.isMainDictionary)
            {
                int elementsCount = 0;
                try
                {
                    {
                        using (var reader = GetData(string.Format("SELECT COUNT(*) FROM {0}", rec.tableName), parentTransaction, id))
                        {
                            if (reader.HasRows && reader.Read())
                                elementsCount = reader.GetInt32(0);

                            // The client's reader is closed here so that later GetData or GetBLOB
                            // calls for this client start from a fresh reader.
                            CloseReader(id);
                        }
                    }

                    // Saving is refused when the table already holds License.MaxNodes rows or more
                    // and the record's id is not found by CheckRecordId, so records already stored
                    // can still be updated at the limit. The caller then gets Int32.MinValue + 1.
                    if (elementsCount >= License.MaxNodes && !CheckRecordId(rec.tableName, rec.Id, parentTransaction, id))
                    {
                        Log.Write(Messages.Get("MaxElementsExceededInDBAllowedByLicense"));
                        return Int32.MinValue + 1;
                    }
                }
                catch { }
            }

            int result = 0;

            DateTime creationDate;
            int version;

            // Returns the identity stored for this id, or null when the id is not stored yet; the
            // stored creation date and version are copied onto rec so the cache entry and backup
            // keep them.
            string curIdentity = GetRecordIdentity(rec.tableName, rec.Id, out creationDate, out version, parentTransaction, id);
            rec.creationDate = creationDate;
            rec.version = version;

            // When the record already exists with the same identity, one matching row (the record
            // itself) is allowed in the uniqueness check below.
            int identityDifference = 0;
            // For example, re-saving an existing record with its identity unchanged gives a
            // difference of 1, and CheckRecordIdentity returning 1 passes. A new record whose
            // identity is already used gives 0 and a count of 1, so the ConfigManagerException is
            // thrown.
            if (curIdentity != null)
                identityDifference = (curIdentity == rec.identity) ? 1 : 0;

            // Проверяем, что идентификаторная запись (если есть) отсутствует в конфигурационной БД или она уникальна
            if (!rec.checkIdentity ||
                (!string.IsNullOrEmpty(rec.identity) && CheckRecordIdentity(rec.tableName, rec.identity, parentTransaction,
                                                                             id) <= identityDifference) ||
                string.IsNullOrEmpty(rec.identity))
            {
                // Сохраняем данные в БД
                Guid newTransaction = Guid.Empty;

                // Runs under the client's lock; the Execute and helper calls made inside take the
                // same lock again, which C# locks allow on the same thread.
                try
                {
                    lock (connectionsOdbc[id])
                    {
                        OdbcConnection connectionOdbc = null;
                        if (connectionsOdbc.ContainsKey(id))
                        {
                            connectionOdbc = connectionsOdbc[id].connection;
                        }
                        if (connectionOdbc != null)
                        {
                            // A transaction is opened only when the caller supplied none; with a
                            // parent transaction, commit and rollback are left to the caller.
                            if (parentTransaction == Guid.Empty)
                                newTransaction = BeginTransaction(id);

                            // The client's work-with-BLOBs setting chooses the storage layout, and
                            // both writers get the parent transaction or the one just opened.
                            result = GetIsWorkWithBlobs(id)
                                         ? SaveNodeAsBlob(rec, referencesInfo, links,
                                                          parentTransaction != Guid.Empty ? parentTransaction : newTransaction,
                                                          connectionOdbc, id, useShortDateFormat)
                                         : SaveNodeAsVarchar(rec, referencesInfo, links,
                                                             parentTransaction != Guid.Empty ? parentTransaction : newTransaction,
                                                             connectionOdbc, id, useShortDateFormat);

                            // Commits only the transaction opened here, never the parent.
                            CommitTransaction(newTransaction, id);
                        }

                        // The event kind depends on whether an identity was found before saving:
                        // null means the record was added, otherwise it was changed.
                        var args = new RecordChangedExHandlerArgs(rec.Id, rec.tableName, rec.dictionary, id,
                                                                  connectionsOdbc[id].dsnName, connectionsOdbc[id].selfGuid, rec.xml, rec.identity,
                                                                  rec.columns,
                                                                  curIdentity == null ? DatabaseConnectionEvents.RecordAddedEx : DatabaseConnectionEvents.RecordChangedEx);

                        // The event is queued against the parent transaction id rather than raised
                        // at once, so listeners are told only about committed changes.
                        AddEventForCommit(parentTransaction, args);
                    }
                }
                catch
                {
                    // Only the transaction opened here is rolled back; the exception is rethrown
                    // so the caller's own transaction can be undone too.
                    RollbackTransaction(newTransaction, id);
                    throw;
                }
            }
            else
            {
                // Вставку новой записи мы не проводим, т.к. в таблице уже есть запись с указанным идентификатором
                throw new ConfigManagerException(ConfigManagerExceptionIDs.RecordWithIdentityAlreadyExists, string.Format(Messages.Get("ErrorRecordWithSameIdentityExistsLog"), rec.identity, rec.tableName));
            }

            // Reached only on success; the refused-identity path throws before it.
            Log.Write(string.Format("{0} ({1})", string.Format(Messages.Get("SaveNodeResult"), rec.Id, rec.tableName, result), id), Log.LogLevel.SQLExecute);

            return result;
        }

        #region SaveNodeHelpers
        private static void CheckSqlIdentifier(string name)
        {
            if (string.IsNullOrEmpty(name))
                return;

            if (name.IndexOfAny(new[] { '\'', '"', ';', '[', ']', '`' }) >= 0 || name.Contains("--") || name.Contains("/*"))
                throw new ArgumentException("Invalid SQL identifier", "name");
        }

        /// <summary>
        /// The current row is backed up and then deleted, and the helper inserts the new row; all
        /// of it runs in the given transaction, so a later failure undoes the delete as well.
        /// </summary>
        private int SaveNodeAsBlob(ConfigDBRecord rec, ReferencesInfo referencesInfo, LinksInfo links, Guid parentTransaction, OdbcConnection connectionOdbc, Guid id, bool useShortDateFormat)
        {
            MakeRecordBackup(rec, ActionRecordType.Modify, parentTransaction, id);
            // The DELETE uses a positional "?" marker, and the id is sent through the IList
            // overload of Execute as its string form.
            Execute(string.Format("DELETE FROM {0} WHERE id = ?", rec.tableName), new List<CAnchor> { rec.Id }, id, parentTransaction);

            int result;
            try
            {
                // A closed connection is reopened and the insert is tried once more; any other
                // exception goes up to SaveNode, which rolls back.
                result = SaveNodeAsBlobHelper(rec, parentTransaction, connectionOdbc, id, useShortDateFormat);
            }
            catch (InvalidOperationException)
            {
                Log.Write(Messages.Get("TryToReconnectToDB"));

                connectionOdbc.Open();
                result = SaveNodeAsBlobHelper(rec, parentTransaction, connectionOdbc, id, useShortDateFormat);
            }

            if (referencesInfo != null)
                SaveReferences(referencesInfo, parentTransaction, id);

            if (links != null && links.Links.Count > 0)
                SaveLinksTable(links, parentTransaction, id);

            // The cache gets the version increased by one, matching what the new row holds after
            // the save.
            cache.Add(rec.tableName, rec.Id, rec.identity, rec.xml, rec.favorite, rec.version + 1, rec.columns, rec.linkedRecords, rec.creationDate, connectionsOdbc[id].connectionStringHash);

            return result;
        }

        /// <summary>
        /// Same steps as SaveNodeAsBlob, but the text stored beyond the main row's column lives in
        /// XmlDataTable rows keyed by record id and table name, so those rows are deleted as well
        /// before the rewrite.
        /// </summary>
        private int SaveNodeAsVarchar(ConfigDBRecord rec, ReferencesInfo referencesInfo, LinksInfo links, Guid parentTransaction, OdbcConnection connectionOdbc, Guid id, bool useShortDateFormat)
        {
            MakeRecordBackup(rec, ActionRecordType.Modify, parentTransaction, id);
            Execute(string.Format("DELETE FROM {0} WHERE id = ?", rec.tableName), new List<CAnchor> { rec.Id }, id, parentTransaction);
            Execute(string.Format("DELETE FROM {0} WHERE id = ? AND tableName = ?", "XmlDataTable"),
                    new List<string> { rec.Id.ToString(), rec.tableName }, id, parentTransaction);

            int result;
            try
            {
                result = SaveNodeAsVarcharHelper(rec, parentTransaction, connectionOdbc, id, useShortDateFormat);
            }
            catch (InvalidOperationException)
            {
                Log.Write(Messages.Get("TryToReconnectToDB"));
                connectionOdbc.Open();
                result = SaveNodeAsVarcharHelper(rec, parentTransaction, connectionOdbc, id, useShortDateFormat);
            }

            // In this path the cache is updated before references and links are saved, whereas
            // SaveNodeAsBlob does it after.
            cache.Add(rec.tableName, rec.Id, rec.identity, rec.xml, rec.favorite, rec.version + 1, rec.columns, rec.linkedRecords, rec.creationDate, connectionsOdbc[id].connectionStringHash);

            if (referencesInfo != null)
                SaveReferences(referencesInfo, parentTransaction, id);

            if (links != null && links.Links.Count > 0)
                SaveLinksTable(links, parentTransaction, id);

            return result;
        }

        /// <summary>
        /// Writes to the default XmlDataTable; the other overload lets the backup code pass
        /// B_XmlDataTable instead.
        /// </summary>
        private int SaveNodeVarcharPartsHelper(CAnchor id, string tableName, List<string> parts, Guid parentTransactionId, OdbcConnection connectionOdbc, Guid clientId)
        {
            return SaveNodeVarcharPartsHelper(id, tableName, parts, parentTransactionId, connectionOdbc, clientId, "XmlDataTable");
        }

        /// <summary>
        /// Each part becomes one row of id, text, table name and a sequence number counting from 0,
        /// so the text can be rebuilt in order. The return value is the affected-row count of the
        /// last statement only, and an empty list writes nothing and returns 0.
        /// </summary>
        private int SaveNodeVarcharPartsHelper(CAnchor id, string tableName, List<string> parts, Guid parentTransactionId, OdbcConnection connectionOdbc, Guid clientId, string partsTable)
        {
            int result = 0;

            // One INSERT per part is used for a single part, for MS Access clients, or when
            // multi-row inserts are turned off.
            if (parts.Count == 1 || IsMSAccess(clientId) || !IsUseMultiInsert)
            {
                int sequenceNumber = 0;
                foreach (string part in parts)
                {
                    using (var command = new OdbcCommand(string.Format("INSERT INTO {0} ( id, xmlData, tableName, sequenceNumber ) VALUES ( ?, ?, ?, ? ) ", partsTable), connectionOdbc))
                    {
                        command.CommandType = CommandType.Text;
                        // The four parameters are added in the column order of the INSERT, because
                        // ODBC matches them to the "?" markers by position.
                        command.Parameters.Add("@IDENT", OdbcType.VarChar).Value = id.ToString();
                        command.Parameters.Add("@DATA", OdbcType.NText, part.Length).Value = part;
                        command.Parameters.Add("@TABLENAME", OdbcType.NVarChar, tableName.Length).Value = tableName;
                        command.Parameters.Add("@SEQUENCENUMBER", OdbcType.Int).Value = sequenceNumber;

                        // The transaction is looked up for each statement, so each row enlists in
                        // the current state of the parent transaction.
                        DbTransaction transaction = GetTransaction(parentTransactionId);
                        if (transaction != null)
                        {
                            command.Transaction = transaction as OdbcTransaction;
                        }

                        DatabaseUtil.LogSQLString(command.CommandText, command.Parameters, clientId);

                        result = command.ExecuteNonQuery();
                        sequenceNumber++;
                    }
                }
            }
            else
            {
                // Each row is described as column/placeholder pairs in the same column order as
                // the single-row INSERT, so parameters can be added four per row in that order.
                var sqlParts = new List<List<Pair<string, string>>>();
                for (int i = 0; i < parts.Count; i++)
                {
                    var bigSqlPart = new List<Pair<string, string>>
                                         {
                                             new Pair<string, string>("id", "?"),
                                             new Pair<string, string>("xmlData", "?"),
                                             new Pair<string, string>("tableName", "?"),
                                             new Pair<string, string>("sequenceNumber", "?"),
                                         };
                    sqlParts.Add(bigSqlPart);
                }
                int nextPart = 0;
                bool isOracle = IsOracle(clientId);

                int sequenceNumber = 0;
                // Each pass lets MergeConditionsForInsert take as many rows as fit in
                // MaxSQLQueryLength and advance nextPart. Parameters are then bound for rows firstPart to
                // nextPart-1 only.
                while (nextPart < sqlParts.Count)
                {
                    int firstPart = nextPart;
                    // The Oracle flag is passed on because the merged multi-row INSERT is built
                    // differently for Oracle clients.
                    string sql = DatabaseUtil.MergeConditionsForInsert(sqlParts, ref nextPart, MaxSQLQueryLength, partsTable, isOracle, true);
                    using (var command = new OdbcCommand(sql, connectionOdbc))
                    {
                        command.CommandType = CommandType.Text;

                        // For example, if the first statement takes rows 0 to 2, nextPart becomes
                        // 3 and twelve parameters are bound; the next pass starts at row 3 with
                        // sequence number 3.
                        for (int i = firstPart; i < nextPart; i++)
                        {
                            command.Parameters.Add("@IDENT" + i, OdbcType.VarChar).Value = id.ToString();
                            command.Parameters.Add("@DATA" + i, OdbcType.NText, parts[i].Length).Value = parts[i];
                            command.Parameters.Add("@TABLENAME" + i, OdbcType.NVarChar, tableName.Length).Value = tableName;
                            // sequenceNumber carries on across batches, so sequence numbers stay
                            // continuous over several statements.
                            command.Parameters.Add("@SEQUENCENUMBER" + i, OdbcType.Int).Value = sequenceNumber;
                            sequenceNumber++;
                        }

                        DbTransaction transaction = GetTransaction(parentTransactionId);
                        if (transaction != null)
                        {
                            command.Transaction = transaction as OdbcTransaction;
                        }

                        DatabaseUtil.LogSQLString(command.CommandText, command.Parameters, clientId);

                        result = command.ExecuteNonQuery();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Writes to the default XmlDataTable; the other overload takes the target table.
        /// </summary>
        private int SaveNodeVarcharParts(CAnchor id, string tableName, string data, Guid parentTransaction, OdbcConnection connectionOdbc, Guid clientId)
        {
            return SaveNodeVarcharParts(id, tableName, data, parentTransaction, connectionOdbc, clientId, "XmlDataTable");
        }

        /// <summary>
        /// Splits data into MaxVarCharPart-sized parts and writes them as rows, reconnecting once
        /// on InvalidOperationException.
        /// </summary>
        private int SaveNodeVarcharParts(CAnchor id, string tableName, string data, Guid parentTransaction, OdbcConnection connectionOdbc, Guid clientId, string partsTable)
        {
            int result;

            List<string> parts = new List<string>();

            // Splitting starts at offset MaxVarCharPart, so the leading part kept in the main
            // column is not repeated here. If MaxVarCharPart is 2000, 4500 characters give parts
            // at 2000–3999 and 4000–4499, and text up to 2000 characters gives no parts.
            for (int i = DatabaseUtil.MaxVarCharPart; i < data.Length; i += DatabaseUtil.MaxVarCharPart)
            {
                parts.Add(data.Substring(i, Math.Min(data.Length - i, DatabaseUtil.MaxVarCharPart)));
            }

            // The parts are built before the first attempt, so the retry writes the same list.
            try
            {
                result = SaveNodeVarcharPartsHelper(id, tableName, parts, parentTransaction, connectionOdbc, clientId, partsTable);
            }
            catch (InvalidOperationException)
            {
                Log.Write(Messages.Get("TryToReconnectToDB"));

                connectionOdbc.Open();
                result = SaveNodeVarcharPartsHelper(id, tableName, parts, parentTransaction, connectionOdbc, clientId, partsTable);
            }

            return result;
        }

        /// <summary>
        /// Writes extra columns to an existing row with a single UPDATE, and optionally the
        /// modification date and record version. An empty dictionary skips the whole method,
        /// including the date and version.
        /// </summary>
        private void SaveNodeHelperAdditionalColumns(string tableName, CAnchor recId, Dictionary<string, string> additionalColumns, bool isBackup, DateTime modificationDate, bool useShortDateFormat, int recordVersion, Guid parentTransactionId, Guid id)
        {
            if (additionalColumns.Count > 0)
            {
                // Column names from the dictionary keys are checked too, since both they and the
                // table name are put into the SQL text.
                CheckSqlIdentifier(tableName);

                var sb = new StringBuilder();
                sb.AppendFormat("UPDATE {0} SET ", tableName);

                int parameterIndex = 0;
                // PostgreSQL and Oracle clients get bare column names, and all others get names in
                // square brackets.
                string columnTemplate = IsPostGre(id) || IsOracle(id)
                                            ? "{0} = ?"
                                            : "[{0}] = ?";

                // The comma is left out after the last custom column; the optional date and
                // version clauses bring their own leading comma.
                foreach (var customColumn in additionalColumns)
                {
                    string columnName = DatabaseUtil.GetColumnName(customColumn.Key);
                    CheckSqlIdentifier(columnName);
                    sb.AppendFormat(columnTemplate, columnName);
                    if (parameterIndex < additionalColumns.Count - 1)
                        sb.Append(", ");

                    parameterIndex++;
                }

                // DateTime.MinValue means the modification date is left unchanged, and a negative
                // version leaves recordVersion unchanged.
                if (modificationDate != DateTime.MinValue)
                {
                    sb.Append(", ");
                    sb.AppendFormat(columnTemplate, "modificationDate");
                }
                if (recordVersion >= 0)
                {
                    sb.Append(", ");
                    sb.AppendFormat(columnTemplate, "recordVersion");
                }

                // For example, two custom columns with a date and a version give "UPDATE t SET [a]
                // = ?, [b] = ?, [modificationDate] = ?, [recordVersion] = ? WHERE id = ?" with
                // five parameters bound in the same order below.
                sb.Append(" WHERE id = ?");

                lock (connectionsOdbc[id])
                {
                    OdbcConnection connectionOdbc = null;
                    if (connectionsOdbc.ContainsKey(id))
                    {
                        connectionOdbc = connectionsOdbc[id].connection;
                    }
                    if (connectionOdbc != null)
                    {
                        DbTransaction transaction = GetTransaction(parentTransactionId);

                        // Collects the columns whose full text goes beyond the column as key and
                        // full value, to be written as parts once the UPDATE has run.
                        var linksRecord = new List<Pair<string, string>>();

                        using (var command = new OdbcCommand(sb.ToString(), connectionOdbc))
                        {
                            command.CommandType = CommandType.Text;

                            parameterIndex = 0;
                            foreach (var customColumn in additionalColumns)
                            {
                                // A value of 2000 characters or more is cut to 2000 for the column. The
                                // full text is remembered so the rest can be stored as parts (none at
                                // exactly 2000, replacing the parts of an older, longer value).
                                if (customColumn.Value != null && customColumn.Value.Length >= DatabaseUtil.MaxVarCharPart)
                                {
                                    command.Parameters.Add(string.Format("PRM{0}", parameterIndex), OdbcType.NVarChar).Value = customColumn.Value.Substring(0, DatabaseUtil.MaxVarCharPart);
                                    linksRecord.Add(new Pair<string, string>(customColumn.Key, customColumn.Value));
                                }
                                else
                                {
                                    // A null value is stored as an empty string, not as a database
                                    // NULL.
                                    command.Parameters.Add(string.Format("PRM{0}", parameterIndex), OdbcType.NVarChar).Value = customColumn.Value ?? "";
                                }

                                parameterIndex++;
                            }

                            if (modificationDate != DateTime.MinValue)
                            {
                                // The date is written as text, formatted by DatabaseUtil in short
                                // or long form according to useShortDateFormat.
                                command.Parameters.Add(string.Format("PRM{0}", parameterIndex), OdbcType.NVarChar).Value = DatabaseUtil.DateTimeToStringForRecord(modificationDate, useShortDateFormat);
                                parameterIndex++;
                            }

                            if (recordVersion >= 0)
                            {
                                // Unlike the others, this parameter has its own name and the Int
                                // type; only its position counts for ODBC binding.
                                command.Parameters.Add("@RECORDVERSION", OdbcType.Int).Value = recordVersion;
                                parameterIndex++;
                            }

                            // The record id is always the last parameter, matching the WHERE
                            // clause.
                            command.Parameters.Add(string.Format("PRM{0}", parameterIndex), OdbcType.NVarChar).Value = recId.ToString();


                            if (transaction != null)
                            {
                                command.Transaction = transaction as OdbcTransaction;
                            }
                            DatabaseUtil.LogSQLString(command.CommandText, command.Parameters, id);
                            command.ExecuteNonQuery();
                        }

                        if (linksRecord.Count > 0)
                        {
                            foreach (var customColumn in linksRecord)
                            {
                                // Old parts are deleted first, in the backup table when isBackup
                                // is set, and the new parts are written to the same table.
                                Execute(string.Format("DELETE FROM {0} WHERE id = ? AND tableName = ?", isBackup ? "B_XmlDataTable" : "XmlDataTable"), new List<string> { recId.ToString(), DatabaseUtil.GetTableName(customColumn.First) }, id, parentTransactionId);
                                // Parts are stored under the table name that GetTableName derives
                                // from the column key, not under tableName, and they use the
                                // connection already taken from the client's entry inside this
                                // lock.
                                SaveNodeVarcharParts(recId, DatabaseUtil.GetTableName(customColumn.First), customColumn.Second, parentTransactionId, connectionOdbc, id, isBackup ? "B_XmlDataTable" : "XmlDataTable");
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
