/*
 * Runs SQL over one shared ODBC connection and stores configuration records through it, splitting
 * long text into sequenced chunk rows. Each command is built under a lock on connectionOdbc and
 * joined to the transaction that GetTransaction returns for a Guid. On InvalidOperationException
 * the connection is reopened and the work is retried once. GetData keeps its open reader in the
 * dataReader field, and GetBLOBAsString and GetBLOBAsBytes read from that field chunk by chunk, so
 * they depend on a prior GetData call. SaveNode checks the licence limit and identity uniqueness,
 * opens a transaction when the caller gave none, and hands off to a blob or varchar path; each
 * path backs up, deletes and reinserts the record, then saves references and links and updates the
 * cache. Additional columns are written by a separate UPDATE, whose over-long values spill into a
 * chunk table chosen through the varcharPartsTable field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.IO;
using System.Text;
using Lanlara.LogRoute;
using Lanlara.Xml;
using ConfigManagerException = Lanlara.LogRoute.ConfigManagerException;
using Log = Lanlara.LogRoute.Log;

namespace Lanlara.DB
{
    using Messages = Lanlara.Xml.Messages;

    /// <summary>
    /// Database Connection.
    /// </summary>
    public partial class DatabaseConnectionODBC : MarshalByRefObject, IDisposable
    {
        #region Getting data

        /// <summary>
        /// Getting data by executing some sqlStatement, using defined parameters.
        /// </summary>
        /// <param name="sqlStatement">SQL statement to be used.</param>
        /// <param name="parameters">Parameters to be used in SQL statement.</param>
        /// <param name="transactionId"></param>
        /// <returns>Parameter of the DbDataReader type, that represents query execution result.</returns>
        public DbDataReader GetData(string sqlStatement, IList parameters, Guid transactionId)
        {
            // A null list is not treated like an empty one: null goes to the overload without
            // parameters, while an empty list runs the statement here with nothing bound.
            if (parameters == null)
            {
                return GetData(sqlStatement, transactionId);
            }
            // The statement is logged before the connection check, so it appears in the log even
            // when connectionOdbc is null and nothing runs.
            DatabaseUtil.LogSQLString(sqlStatement, parameters, connectionId);
            // Only one reader is kept per instance: a reader left open by an earlier GetData call
            // is closed here, so any caller still reading it loses it.
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
            DbDataReader result = null;

            // With no connection the method returns null without executing anything, so callers
            // must handle a null reader.
            if (connectionOdbc != null)
            {
                // Locking the connection object makes every command in this class that uses it run
                // one at a time, so two threads never drive it mid-command.
                lock (connectionOdbc)
                {
                    // The transaction is looked up once and reused by the retry below, so the
                    // retried command joins the same transaction.
                    DbTransaction tmpTransaction = GetTransaction(transactionId);
                    try
                    {
                        using (var cmdSql = new OdbcCommand(sqlStatement, connectionOdbc))
                        {
                            if (tmpTransaction != null)
                            {
                                cmdSql.Transaction = (tmpTransaction as OdbcTransaction);
                            }
                            int i = 0;
                            foreach (object param in parameters)
                            {
                                // The ODBC provider binds parameters by position to the ? markers
                                // in the statement. The @prm0, @prm1… names only keep them
                                // distinct, so list order must match marker order.
                                var parameter = cmdSql.Parameters.Add(string.Format("@prm{0}", i++),
                                    OdbcType.VarChar);
                                // Each value is sent as text through ToString, so elements must be
                                // non-null and the database converts the text to the column type;
                                // the Pair overload declares a type instead.
                                parameter.Value = param.ToString();
                            }
                            // SequentialAccess means columns must be read in ascending ordinal
                            // order, and large fields can be streamed with GetBytes, as the
                            // GetBLOB methods do through the dataReader field.
                            result = cmdSql.ExecuteReader(CommandBehavior.SequentialAccess);
                            dataReader = result;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        //Подключение к БД либо закрыто, либо отключен автоматический реконнект. Пытаемся автоматически переподключиться.
                        Log.Write(Messages.Get("TryToReconnectToDB"));
                        // The retry reopens the connection and repeats the same steps once; a
                        // second InvalidOperationException reaches the caller.
                        connectionOdbc.Open();
                        using (var cmdSql = new OdbcCommand(sqlStatement, connectionOdbc))
                        {
                            if (tmpTransaction != null)
                            {
                                cmdSql.Transaction = (tmpTransaction as OdbcTransaction);
                            }
                            int i = 0;
                            foreach (object param in parameters)
                            {
                                var parameter = cmdSql.Parameters.Add(string.Format("@prm{0}", i++),
                                    OdbcType.VarChar);
                                parameter.Value = param.ToString();
                            }
                            result = cmdSql.ExecuteReader(CommandBehavior.SequentialAccess);
                            dataReader = result;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Typed overload: each pair's First is the value and its Second the ODBC type it is bound
        /// as. Otherwise it follows the IList overload step by step, including closing the previous
        /// reader, returning null with no connection, and one retry after reopening.
        /// </summary>
        public DbDataReader GetData(string sqlStatement, List<Pair<string, OdbcType>> parameters, Guid transactionId)
        {
            if (parameters == null)
            {
                return GetData(sqlStatement, transactionId);
            }
            DatabaseUtil.LogSQLString(sqlStatement, parameters, connectionId);

            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }

            DbDataReader result = null;
            if (connectionOdbc != null)
            {
                lock (connectionOdbc) //чтобы исключить одновременное использование коннекции из разных потоков
                {
                    DbTransaction tmpTransaction = GetTransaction(transactionId);
                    try
                    {
                        using (var cmdSql = new OdbcCommand(sqlStatement, connectionOdbc))
                        {
                            if (tmpTransaction != null)
                            {
                                cmdSql.Transaction = (tmpTransaction as OdbcTransaction);
                            }
                            int i = 0;
                            foreach (var param in parameters)
                            {
                                // The declared type from Second, not text, tells the driver how to
                                // bind the string in First; position i still decides which ?
                                // marker it fills.
                                var parameter = cmdSql.Parameters.Add(string.Format("@prm{0}", i++), param.Second);
                                parameter.Value = param.First;
                            }
                            result = cmdSql.ExecuteReader(CommandBehavior.SequentialAccess);
                            dataReader = result;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        //Подключение к БД либо закрыто, либо отключен автоматический реконнект. Пытаемся автоматически переподключиться.
                        Log.Write(Messages.Get("TryToReconnectToDB"));
                        // Same single reopen-and-retry as in the other GetData overload, with the
                        // same transaction reused.
                        connectionOdbc.Open();
                        using (var cmdSql = new OdbcCommand(sqlStatement, connectionOdbc))
                        {
                            if (tmpTransaction != null)
                            {
                                cmdSql.Transaction = (tmpTransaction as OdbcTransaction);
                            }
                            int i = 0;
                            foreach (var param in parameters)
                            {
                                var parameter = cmdSql.Parameters.Add(string.Format("@prm{0}", i++), param.Second);
                                parameter.Value = param.First;
                            }
                            result = cmdSql.ExecuteReader(CommandBehavior.SequentialAccess);
                            dataReader = result;
                        }
                    }
                }
            }
            return result;
        }

        #endregion

        #region Executing queries
        /// <summary>
        /// Executing SQL query.
        /// </summary>
        /// <param name="sqlStatement">SQL statement to be executed.</param>
        /// <param name="cmdTimeout"></param>
        /// <returns>Number of records affected.</returns>
        public int Execute(string sqlStatement, Guid parentTransactionId, int cmdTimeout = 30)
        {
            // Null is passed to the logger because this overload binds nothing, so any values must
            // already be inline in the statement text.
            DatabaseUtil.LogSQLString(sqlStatement, null, connectionId);
            // Stays 0 when connectionOdbc is null, so a 0 result does not tell "nothing affected"
            // apart from "not executed".
            int result = 0;
            if (connectionOdbc != null) //если пришеё таймер в момент активированого reconnect
            {
                lock (connectionOdbc) //чтобы исключить одновременное использование коннекции из разных потоков
                {
                    DbTransaction tmpTransaction = GetTransaction(parentTransactionId);
                    try
                    {
                        using (var cmd = new OdbcCommand(sqlStatement, connectionOdbc))
                        {
                            if (tmpTransaction != null)
                            {
                                cmd.Transaction = (tmpTransaction as OdbcTransaction);
                            }
                            // CommandTimeout is in seconds, so the default of 30 allows half a
                            // minute before the provider gives up on the command.
                            cmd.CommandTimeout = cmdTimeout;
                            // ExecuteNonQuery returns the count of rows affected by insert, update
                            // or delete; other statements report -1.
                            result = cmd.ExecuteNonQuery();
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        //Подключение к БД либо закрыто, либо отключен автоматический реконнект. Пытаемся автоматически переподключиться.
                        Log.Write(Messages.Get("TryToReconnectToDB"));
                        // The connection is reopened and the command rebuilt once; the timeout and
                        // transaction are applied again to the new command.
                        connectionOdbc.Open();
                        using (var cmd = new OdbcCommand(sqlStatement, connectionOdbc))
                        {
                            if (tmpTransaction != null)
                            {
                                cmd.Transaction = (tmpTransaction as OdbcTransaction);
                            }
                            cmd.CommandTimeout = cmdTimeout;
                            result = cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            // The result is logged at verbose level with the connection id on every path,
            // including the no-connection case where it is 0.
            Log.Write(string.Format("{0} ({1})", string.Format(Messages.Get("ExecutingSQLResult"), result), connectionId), Log.LogLevel.Verbose);
            return result;
        }

        /// <summary>
        /// Executing SQL query to database with parameters.
        /// </summary>
        /// <param name="sqlStatement">SQL statement to be executed.</param>
        /// <param name="parameters">SQL parameters to be used.</param>
        /// <param name="cmdTimeout"></param>
        /// <returns>Number of records affected.</returns>
        public int Execute(string sqlStatement, IList parameters, Guid parentTransactionId, int cmdTimeout = 30)
        {
            // Null parameters fall back to the plain overload and keep the caller's timeout; an
            // empty list still runs through this path with nothing bound.
            if (parameters == null)
            {
                return Execute(sqlStatement, parentTransactionId, cmdTimeout);
            }
            DatabaseUtil.LogSQLString(sqlStatement, parameters, connectionId);
            int result = 0;
            if (connectionOdbc != null)
            {
                lock (connectionOdbc) //чтобы исключить одновременное использование коннекции из разных потоков
                {
                    DbTransaction tmpTransaction = GetTransaction(parentTransactionId);
                    try
                    {
                        using (var cmd = new OdbcCommand(sqlStatement, connectionOdbc))
                        {
                            if (tmpTransaction != null)
                            {
                                cmd.Transaction = (tmpTransaction as OdbcTransaction);
                            }
                            int i = 0;
                            // Values are bound by position as VarChar text from ToString, the same
                            // scheme the IList GetData overload uses.
                            foreach (object param in parameters)
                            {
                                var parameter = cmd.Parameters.Add(string.Format("@prm{0}", i++),
                                    OdbcType.VarChar);
                                parameter.Value = param.ToString();
                            }
                            cmd.CommandTimeout = cmdTimeout;
                            result = cmd.ExecuteNonQuery();
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        //Подключение к БД либо закрыто, либо отключен автоматический реконнект. Пытаемся автоматически переподключиться.
                        Log.Write(Messages.Get("TryToReconnectToDB"));
                        connectionOdbc.Open();
                        using (var cmd = new OdbcCommand(sqlStatement, connectionOdbc))
                        {
                            if (tmpTransaction != null)
                            {
                                cmd.Transaction = (tmpTransaction as OdbcTransaction);
                            }
                            int i = 0;
                            foreach (object param in parameters)
                            {
                                var parameter = cmd.Parameters.Add(string.Format("@prm{0}", i++),
                                    OdbcType.VarChar);
                                parameter.Value = param.ToString();
                            }
                            cmd.CommandTimeout = cmdTimeout;
                            result = cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            Log.Write(string.Format("{0} ({1})", string.Format(Messages.Get("ExecutingSQLResult"), result), connectionId), Log.LogLevel.Verbose);
            return result;
        }

        /// <summary>
        /// Executing SQL query.
        /// </summary>
        /// <param name="sqlStatement">SQL statement to be executed.</param>
        /// <param name="cmdTimeout"></param>
        /// <returns>Number of records affected.</returns>
        public int Execute(string sqlStatement, List<Pair<string, OdbcType>> parameters, Guid parentTransactionId, int cmdTimeout = 30)
        {
            // Null parameters fall back to the plain overload; otherwise each pair binds First as
            // the value with Second as its ODBC type.
            if (parameters == null)
            {
                return Execute(sqlStatement, parentTransactionId, cmdTimeout);
            }
            DatabaseUtil.LogSQLString(sqlStatement, parameters, connectionId);
            int result = 0;
            if (connectionOdbc != null)
            {
                lock (connectionOdbc) //чтобы исключить одновременное использование коннекции из разных потоков
                {
                    DbTransaction tmpTransaction = GetTransaction(parentTransactionId);
                    try
                    {
                        using (var cmd = new OdbcCommand(sqlStatement, connectionOdbc))
                        {
                            if (tmpTransaction != null)
                            {
                                cmd.Transaction = (tmpTransaction as OdbcTransaction);
                            }
                            int i = 0;
                            foreach (var param in parameters)
                            {
                                // Binding here is positional too: pair i fills the i-th ? marker,
                                // whatever its name.
                                var parameter = cmd.Parameters.Add(string.Format("@prm{0}", i++), param.Second);
                                parameter.Value = param.First;
                            }
                            cmd.CommandTimeout = cmdTimeout;
                            result = cmd.ExecuteNonQuery();
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        //Подключение к БД либо закрыто, либо отключен автоматический реконнект. Пытаемся автоматически переподключиться.
                        Log.Write(Messages.Get("TryToReconnectToDB"));
                        connectionOdbc.Open();
                        using (var cmd = new OdbcCommand(sqlStatement, connectionOdbc))
                        {
                            if (tmpTransaction != null)
                            {
                                cmd.Transaction = (tmpTransaction as OdbcTransaction);
                            }
                            int i = 0;
                            foreach (var param in parameters)
                            {
                                var parameter = cmd.Parameters.Add(string.Format("@prm{0}", i++), param.Second);
                                parameter.Value = param.First;
                            }
                            cmd.CommandTimeout = cmdTimeout;
                            result = cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            Log.Write(string.Format("{0} ({1})", string.Format(Messages.Get("ExecutingSQLResult"), result), connectionId), Log.LogLevel.Verbose);
            return result;
        }

        #endregion

        #region Get record methods

        /// <summary>
        /// Reads field ordinal of the current dataReader row as bytes, decompresses them when
        /// IsZipXmlData is set, and decodes the result as UTF-16 text; returns null when no reader
        /// is open. The optional bts buffer is reused for every read, and its length sets the chunk
        /// size, 65536 bytes when none is given.
        /// </summary>
        public string GetBLOBAsString(int ordinal, byte[] bts = null)
        {
            const int chunkSize = 65536;
            if (dataReader != null)
            {
                if (bts == null)
                {
                    bts = new byte[chunkSize];
                }
                // The buffer length, not chunkSize, controls both the read size and the
                // end-of-field test below.
                int size = bts.Length;

                using (var ms = new MemoryStream(size))
                {
                    long available = size;
                    long fieldOffset = 0;
                    // Reading goes on while a read fills the whole buffer; a shorter read marks
                    // the end. With size 65536 and a 150000-byte field the reads return 65536,
                    // 65536 and 18928, so the loop stops after three. A field of exactly 131072
                    // bytes needs a third read that returns 0.
                    while (available == size)
                    {
                        try
                        {
                            // GetBytes copies up to size bytes from fieldOffset into bts at index
                            // 0 and returns the count copied. Under SequentialAccess the offset
                            // may only grow, and this loop keeps it that way.
                            available = dataReader.GetBytes(ordinal, fieldOffset, bts, 0, size);
                            ms.Write(bts, 0, (int)available);
                        }
                        catch
                        {
                            // Any exception from the read ends the loop and keeps the bytes
                            // already collected, so a failed read gives a shorter or empty result
                            // rather than an error.
                            break;
                        }
                        // The offset moves by the number of bytes just copied, so the next read
                        // continues exactly where this one ended.
                        fieldOffset += available;
                    }

                    byte[] buffer;
                    // The IsZipXmlData state decides decompression for both read methods, so it
                    // must match how the field was written.
                    if (IsZipXmlData)
                    {
                        DatabaseUtil.UncompressBlob(ms.ToArray(), out buffer);
                    }
                    else
                    {
                        buffer = ms.ToArray();
                    }
                    // Encoding.Unicode is UTF-16 little-endian, so the stored bytes must be text
                    // in that encoding or the characters come out wrong.
                    string result = Encoding.Unicode.GetString(buffer);
                    ms.Close();
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Byte counterpart of GetBLOBAsString: reads field ordinal of the current dataReader row
        /// in fixed 65536-byte chunks and returns the bytes, decompressed when IsZipXmlData is set.
        /// Returns null when no reader is open.
        /// </summary>
        public byte[] GetBLOBAsBytes(int ordinal)
        {
            const int chunkSize = 65536;
            if (dataReader != null)
            {
                using (var ms = new MemoryStream(chunkSize))
                {
                    byte[] outByte = new byte[chunkSize];
                    long available = chunkSize;
                    long fieldOffset = 0;
                    // Same end test as in GetBLOBAsString: a read shorter than chunkSize,
                    // including 0 when the length is an exact multiple, ends the loop.
                    while (available == chunkSize)
                    {
                        try
                        {
                            available = dataReader.GetBytes(ordinal, fieldOffset, outByte, 0, chunkSize);
                            ms.Write(outByte, 0, (int)available);
                        }
                        catch
                        {
                            // A failing read ends the loop silently, so the bytes gathered so far
                            // are returned, or an empty array when the first read fails.
                            break;
                        }
                        fieldOffset += available;
                    }
                    byte[] buffer;
                    if (IsZipXmlData)
                    {
                        DatabaseUtil.UncompressBlob(ms.ToArray(), out buffer);
                    }
                    else
                    {
                        buffer = ms.ToArray();
                    }
                    ms.Close();
                    return buffer;
                }
            }
            return null;
        }
        #endregion

        #region Save record methods

        // Table that receives the text chunks written by SaveNodeVarcharPartsHelper.
        private string varcharPartsTable = "XmlDataTable";

        /// <summary>
        /// Saves rec with IsStoreAsXml forced on and then reloads the schema from rec.xml,
        /// returning what SaveNode returned.
        /// </summary>
        public int SaveSchema(ConfigDBRecord rec)
        {
            // The previous flag is kept so the finally block restores it even when SaveNode
            // throws.
            bool prev = IsStoreAsXml;
            IsStoreAsXml = true;

            try
            {
                // Guid.Empty makes SaveNode open and commit its own transaction. The null
                // references and links skip those saves, and useShortDateFormat is off.
                var result = SaveNode(rec, null, null, Guid.Empty, false);

                // The schema is reloaded only after a successful save.
                if (result > 0)
                {
                    // Neither the -2147483647 licence result nor the 0 returned with no connection
                    // passes the > 0 test, so the schema stays as it was in those cases.
                    schema = DatabaseUtil.LoadSchema(rec.xml);    
                }

                return result;
            }
            finally
            {
                IsStoreAsXml = prev;
            }
        }
        /// <summary>
        /// Сохраняет узел в БД
        /// </summary>
        public int SaveNode(ConfigDBRecord rec, ReferencesInfo referencesInfo, LinksInfo links, Guid parentTransaction, bool useShortDateFormat)
        {
            // Only records of the main dictionary are counted against License.MaxNodes.
            if (rec.isMainDictionary)
            {
                var cnt = 0;
                // Any exception in the count or the check below is swallowed, and the save then
                // continues with the limit not applied.
                try
                {
                    // The table name is formatted straight into the SQL, and the unparameterised
                    // GetData overload runs it.
                    using (var reader = GetData(string.Format("SELECT COUNT(*) FROM {0}", rec.tableName), parentTransaction))
                    {
                        // HasRows and Read guard an empty result, in which case cnt stays 0.
                        if (reader.HasRows && reader.Read())
                        {
                            cnt = reader.GetInt32(0);
                        }
                        // CloseReader also clears the shared dataReader before the later commands
                        // use the connection.
                        CloseReader();
                    }
                    // Refused only when the count is at or above the limit and CheckRecordId
                    // returns false for rec.Id. With MaxNodes at 100 and 100 rows counted, a save
                    // goes ahead only if CheckRecordId returns true.
                    if (cnt >= License.MaxNodes && !CheckRecordId(rec.tableName, rec.Id, parentTransaction))
                    {
                        Log.Write(Messages.Get("MaxElementsExceededInDBAllowedByLicense"));
                        // -2147483647, which is int.MinValue + 1, is returned as a sentinel
                        // instead of an exception, so callers must test for it.
                        return -2147483647;
                    }
                }
                catch
                { }
            }
            int result = 0;
            DateTime creationDate;
            int writedVersion;
            // The stored creation date and version are copied into rec, so the cache entries
            // written by the save paths carry the stored creation date and the stored version plus
            // one.
            string identity = GetRecordIdentity(rec.tableName, rec.Id, out creationDate, out writedVersion, parentTransaction);
            rec.creationDate = creationDate;
            rec.version = writedVersion;
            // writedVersion is reused from here on as the number of identity matches allowed in
            // the check below.
            writedVersion = 0;
            if (identity != null)
            {
                // The allowance is 1 when the stored row already carries rec.identity, so the
                // row's own match is tolerated; it is 0 when identities differ or no row was
                // found.
                writedVersion = (identity == rec.identity) ? 1 : 0;
            }
            // The save goes ahead when identity checking is off, when rec.identity is empty, or
            // when CheckRecordIdentity returns no more than the allowance. Re-saving a record
            // under its own identity gives allowance 1, so a result of 1 passes. A record whose
            // identity differs from the stored one gets allowance 0, so a result of 1 throws the
            // duplicate error below.
            if (!rec.checkIdentity || ((!string.IsNullOrEmpty(rec.identity) && CheckRecordIdentity(rec.tableName, rec.identity, parentTransaction) <= writedVersion) || string.IsNullOrEmpty(rec.identity)))
            {
                Guid tmpTransactionGuid = Guid.Empty;
                try
                {
                    if (connectionOdbc != null) //если пришеё таймер в момент активированого reconnect
                    {
                        lock (connectionOdbc) //чтобы исключить одновременное использование коннекции из разных потоков
                        {
                            // A local transaction is opened only when the caller passed none;
                            // otherwise all writes join the caller's transaction.
                            if (parentTransaction == Guid.Empty)
                            {
                                tmpTransactionGuid = this.BeginTransaction();
                            }
                            // IsWorkWithBlobs selects the storage path, and both paths receive the
                            // effective transaction: the caller's when given, otherwise the local
                            // one.
                            result = IsWorkWithBlobs ? SaveNodeAsBlob(rec, referencesInfo, links, parentTransaction != Guid.Empty ? parentTransaction : tmpTransactionGuid, useShortDateFormat) : SaveNodeAsVarchar(rec, referencesInfo, links, parentTransaction != Guid.Empty ? parentTransaction : tmpTransactionGuid, useShortDateFormat);
                            // CommitTransaction receives tmpTransactionGuid, which stays
                            // Guid.Empty when the caller supplied a transaction.
                            this.CommitTransaction(tmpTransactionGuid);
                        }
                        // The event is queued after the lock is released and only when a
                        // connection existed. It is RecordAddedEx when GetRecordIdentity found no
                        // identity and RecordChangedEx otherwise.
                        var args = new RecordChangedExHandlerArgs(rec.Id, rec.tableName, rec.dictionary, Guid.Empty, dsnName, Guid.Empty, rec.xml, rec.identity, rec.columns, identity == null ? DatabaseConnection.DatabaseConnectionEvents.RecordAddedEx : DatabaseConnection.DatabaseConnectionEvents.RecordChangedEx);
                        AddChangeEvent(args);
                    }
                }
                catch
                {
                    // The rollback uses the same local id as the commit, and the original
                    // exception is rethrown unchanged.
                    this.RollbackTransaction(tmpTransactionGuid);
                    throw;
                }
            }
            else
            {
                // Raised when the identity check fails, before any transaction is opened or any
                // row is touched.
                throw new ConfigManagerException(ConfigManagerExceptionIDs.ERROR_CONFIGMANAGER_DB_DUPLICATE_IDENTITY_STRING_FIELD, string.Format(Messages.Get("ErrorRecordWithSameIdentityExistsLog"), rec.identity, rec.tableName));
            }
            // Logged on every path that does not throw, even when result is 0 because there was no
            // connection.
            Log.Write(string.Format("{0} ({1})", string.Format(Messages.Get("SaveNodeResult"), rec.Id, rec.tableName, result), connectionId), Log.LogLevel.Verbose);
            return result;
        }

        /// <summary>
        /// Blob path: backs up the current record, deletes its row, inserts it again through
        /// SaveNodeAsBlobHelper, then saves references and links and updates the cache, all within
        /// parentTransaction.
        /// </summary>
        private int SaveNodeAsBlob(ConfigDBRecord rec, ReferencesInfo referencesInfo, LinksInfo links, Guid parentTransaction, bool useShortDateFormat)
        {
            // The backup is taken before the delete, while the row being replaced still exists.
            this.MakeRecordBackup(rec, ActionRecordType.Modify, parentTransaction);
            // List<CAnchor> matches the IList overload of Execute, so rec.Id is bound as text
            // through ToString.
            this.Execute(string.Format("DELETE FROM {0} WHERE id = ?", rec.tableName),
                new List<CAnchor> { rec.Id }, parentTransaction);
            var result = 0;
            try
            {
                // After a reopen only the insert is retried; the backup and delete above are not
                // repeated.
                result = SaveNodeAsBlobHelper(rec, parentTransaction, useShortDateFormat);
            }
            catch (InvalidOperationException)
            {
                //Подключение к БД либо закрыто, либо отключен автоматический реконнект. Пытаемся автоматически переподключиться.
                Log.Write(Messages.Get("TryToReconnectToDB"));
                connectionOdbc.Open();
                result = SaveNodeAsBlobHelper(rec, parentTransaction, useShortDateFormat);
            }
            // References are saved only when given, and links only when the list has entries.
            if (referencesInfo != null)
            {
                this.SaveReferences(referencesInfo, parentTransaction);
            }
            if (links != null && links.Links.Count > 0)
            {
                this.SaveLinksTable(links, parentTransaction);
            }
            // rec.version holds the stored version set by SaveNode, so the cache gets that version
            // plus one.
            cache.Add(rec.tableName, rec.Id, rec.identity, rec.xml, rec.favorite, rec.version + 1,
                rec.columns, rec.linkedRecords, rec.creationDate, connectionStringHash);
            return result;
        }

        /// <summary>
        /// Varchar path: like the blob path, but it also removes the record's text chunks before
        /// reinserting, and it updates the cache before saving references and links.
        /// </summary>
        private int SaveNodeAsVarchar(ConfigDBRecord rec, ReferencesInfo referencesInfo, LinksInfo links, Guid parentTransaction, bool useShortDateFormat)
        {
            this.MakeRecordBackup(rec, ActionRecordType.Modify, parentTransaction);
            this.Execute(string.Format("DELETE FROM {0} WHERE id = ?", rec.tableName),
                new List<CAnchor> { rec.Id }, parentTransaction);
            // Chunks are matched by record id and table name and deleted from XmlDataTable
            // directly, not through varcharPartsTable, so the previous value's chunks are gone
            // before the helper writes new ones.
            this.Execute(string.Format("DELETE FROM {0} WHERE id = ? AND tableName = ?", "XmlDataTable"),
                new List<string> { rec.Id.ToString(), rec.tableName }, parentTransaction);
            int result;
            try
            {
                result = SaveNodeAsVarcharHelper(rec, parentTransaction, useShortDateFormat);
            }
            catch (InvalidOperationException)
            {
                //Подключение к БД либо закрыто, либо отключен автоматический реконнект. Пытаемся автоматически переподключиться.
                Log.Write(Messages.Get("TryToReconnectToDB"));
                connectionOdbc.Open();
                // As in the blob path, only the insert is repeated after reopening the connection.
                result = SaveNodeAsVarcharHelper(rec, parentTransaction, useShortDateFormat);
            }
            cache.Add(rec.tableName, rec.Id, rec.identity, rec.xml, rec.favorite, rec.version + 1,
                rec.columns, rec.linkedRecords, rec.creationDate, connectionStringHash);
            if (referencesInfo != null)
            {
                this.SaveReferences(referencesInfo, parentTransaction);
            }
            if (links != null && links.Links.Count > 0)
            {
                this.SaveLinksTable(links, parentTransaction);
            }
            return result;
        }

        /// <summary>
        /// Inserts each part as a row of varcharPartsTable, numbered by sequenceNumber from 0 in
        /// list order, and returns the affected count of the last INSERT only. It takes no lock
        /// itself and uses whatever table varcharPartsTable names at call time.
        /// </summary>
        private int SaveNodeVarcharPartsHelper(CAnchor id, string tableName, List<string> parts, Guid parentTransactionId)
        {
            int result = 0;
            // Если кусочков данных 1, то do not multiinsert, because don't need
            if (parts.Count == 1 || IsMSAccess || !IsUseMultiInsert)
            {
                int i = 0;
                foreach (string part in parts)
                {
                    using (
                        var cmd =
                            new OdbcCommand(
                                string.Format(
                                    "INSERT INTO {0} ( id, xmlData, tableName, sequenceNumber ) VALUES ( ?, ?, ?, ? ) ",
                                    varcharPartsTable), connectionOdbc))
                    {
                        cmd.CommandType = CommandType.Text;
                        // The four parameters follow the column list id, xmlData, tableName,
                        // sequenceNumber, since ODBC binds them by position.
                        cmd.Parameters.Add("@IDENT", OdbcType.VarChar).Value = id.ToString();
                        cmd.Parameters.Add("@DATA", OdbcType.NText, part.Length).Value = part;
                        cmd.Parameters.Add("@TABLENAME", OdbcType.NVarChar, tableName.Length).Value = tableName;
                        // The sequence number is the part's index, so joining the rows in
                        // ascending sequenceNumber gives back the parts in their original order.
                        cmd.Parameters.Add("@SEQUENCENUMBER", OdbcType.Int).Value = i;
                        DbTransaction tmpTransaction = GetTransaction(parentTransactionId);
                        if (tmpTransaction != null)
                        {
                            cmd.Transaction = (tmpTransaction as OdbcTransaction);
                        }
                        DatabaseUtil.LogSQLString(cmd.CommandText, cmd.Parameters, connectionId);
                        // result is overwritten on each pass, so it reflects only the last part
                        // inserted.
                        result = cmd.ExecuteNonQuery();
                    }
                    i++;
                }
            }
            else
            {
                // Every part gets the same four column/placeholder pairs, which
                // MergeConditionsForInsert turns into one multi-row INSERT.
                var xmlParts = new List<List<Pair<string, string>>>();
                for (int i = 0; i < parts.Count; i++)
                {
                    var tmpList = new List<Pair<string, string>>();
                    tmpList.Add(new Pair<string, string>("id", "?"));
                    tmpList.Add(new Pair<string, string>("xmlData", "?"));
                    tmpList.Add(new Pair<string, string>("tableName", "?"));
                    tmpList.Add(new Pair<string, string>("sequenceNumber", "?"));
                    xmlParts.Add(tmpList);
                }
                int sequenceNumber = 0;
                var hasAlias = IsOracle; //колонки с именем "value" существуют в оракле.
                //бьется на пакеты с такой длиной, что не превышается максимальная длина sql - запроса
                for (int nextPart = 0; nextPart < xmlParts.Count;)
                {
                    int firstPart = nextPart;
                    // The call returns SQL for the parts from nextPart on and moves nextPart past
                    // the last part that fits within MaxSQLQueryLength; firstPart keeps the start
                    // for binding. If 5 parts fit three per statement, the first pass covers 0 to
                    // 2 and sets nextPart to 3, and the second covers 3 and 4 and ends the loop.
                    string sql = DatabaseUtil.MergeConditionsForInsert(xmlParts, ref nextPart, MaxSQLQueryLength,
                        varcharPartsTable, hasAlias, true);
                    using (var cmd = new OdbcCommand(sql, connectionOdbc))
                    {
                        //create parameters
                        cmd.CommandType = CommandType.Text;
                        // Parameters are added only for the parts this statement holds, in the
                        // same four-column order per part, to line up with its ? markers.
                        for (int i = firstPart; i < nextPart; i++)
                        {
                            cmd.Parameters.Add("@IDENT" + i, OdbcType.VarChar).Value = id.ToString();
                            cmd.Parameters.Add("@DATA" + i, OdbcType.NText, parts[i].Length).Value = parts[i];
                            cmd.Parameters.Add("@TABLENAME" + i, OdbcType.NVarChar, tableName.Length).Value = tableName;
                            // sequenceNumber keeps counting across batches, so it always equals
                            // the part's index in parts.
                            cmd.Parameters.Add("@SEQUENCENUMBER" + i, OdbcType.Int).Value = sequenceNumber;
                            sequenceNumber++;
                        }
                        DbTransaction tmpTransaction = GetTransaction(parentTransactionId);
                        if (tmpTransaction != null)
                        {
                            cmd.Transaction = (tmpTransaction as OdbcTransaction);
                        }
                        DatabaseUtil.LogSQLString(cmd.CommandText, cmd.Parameters, connectionId);
                        // As in the other branch, only the last batch's affected count is
                        // returned.
                        result = cmd.ExecuteNonQuery();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Splits data into parts of DatabaseUtil.MaxVarCharPart characters and writes them through
        /// the helper, reopening and retrying once on InvalidOperationException.
        /// </summary>
        private int SaveNodeVarcharParts(CAnchor id, string tableName, string data, Guid parentTransaction)
        {
            int result;
            var parts = new List<string>();
            // The loop starts at MaxVarCharPart, so the first MaxVarCharPart characters are never
            // put in parts; callers store that prefix elsewhere. For text 2.5 times MaxVarCharPart
            // long, the parts are [M, 2M) and [2M, 2.5M), where M is MaxVarCharPart. Text of
            // length M or less gives an empty list and no rows.
            for (int pos = DatabaseUtil.MaxVarCharPart; pos < data.Length; pos += DatabaseUtil.MaxVarCharPart)
            {
                parts.Add(data.Substring(pos, Math.Min(data.Length - pos, DatabaseUtil.MaxVarCharPart)));
            }
            try
            {
                result = SaveNodeVarcharPartsHelper(id, tableName, parts, parentTransaction);
            }
            catch (InvalidOperationException)
            {
                //Подключение к БД либо закрыто, либо отключен автоматический реконнект. Пытаемся автоматически переподключиться.
                Log.Write(Messages.Get("TryToReconnectToDB"));
                connectionOdbc.Open();
                // The retry rebuilds nothing and sends the same parts list again.
                result = SaveNodeVarcharPartsHelper(id, tableName, parts, parentTransaction);
            }
            return result;
        }

        /// <summary>
        /// Writes the record's additional columns, plus modificationDate and recordVersion when
        /// given, with one UPDATE keyed by id. A value too long for a column keeps its first
        /// MaxVarCharPart characters there and the rest in the chunk table, the backup one when
        /// isBackup is set.
        /// </summary>
        private void SaveNodeHelperAdditionalColumns(string tableName, CAnchor recId, Dictionary<string, string> additionalColumns, bool isBackup, DateTime modificationDate, bool useShortDateFormat, int recordVersion, Guid parentTransactionId)
        {
            // An empty dictionary sends no SQL at all, so modificationDate and recordVersion are
            // not written either.
            if (additionalColumns.Count > 0)
            {
                var stringBuild = new StringBuilder();
                stringBuild.AppendFormat("UPDATE {0} SET ", tableName);
                int i = 0;
                // Column names are quoted with brackets except for PostgreSQL and Oracle, where
                // they go in bare.
                string columnTemplate = (IsPostGre || IsOracle) ? "{0} = ?" : "[{0}] = ?";
                foreach (var additionalColumn in additionalColumns)
                {
                    stringBuild.AppendFormat(columnTemplate, DatabaseUtil.GetColumnName(additionalColumn.Key));
                    // A comma is added between dictionary columns only; the optional columns below
                    // bring their own leading comma.
                    if (i < additionalColumns.Count - 1)
                    {
                        stringBuild.Append(", ");
                    }
                    i++;
                }
                // DateTime.MinValue means "no date", and a negative recordVersion means "no
                // version"; either way that column and its value are left out.
                if (modificationDate != DateTime.MinValue)
                {
                    stringBuild.Append(", ");
                    stringBuild.AppendFormat(columnTemplate, "modificationDate");
                }
                if (recordVersion >= 0)
                {
                    stringBuild.Append(", ");
                    stringBuild.AppendFormat(columnTemplate, "recordVersion");
                }
                // The id placeholder always comes last, matching the value bound last below.
                stringBuild.Append(" WHERE id = ?");
                // Values of 2000 characters or more are stored cut to 2000 in the column, and the
                // full text goes to the chunk table (replacing the parts of an older, longer value).
                var tooLongItems = new List<Pair<string, string>>(); //поля для которых значение слишком длинное
                DbTransaction tmpTransaction = GetTransaction(parentTransactionId);
                using (var cmd = new OdbcCommand(stringBuild.ToString(), connectionOdbc))
                {
                    cmd.CommandType = CommandType.Text;
                    i = 0;
                    // The same dictionary is enumerated again with no change in between, so the
                    // values come out in the order the placeholders were written.
                    foreach (var additionalColumn in additionalColumns)
                    {
                        // A value of exactly MaxVarCharPart characters also counts as too long:
                        // the column gets all of it, and the later split yields no parts, so the
                        // old chunks are deleted and none are written.
                        if (additionalColumn.Value != null && additionalColumn.Value.Length >= DatabaseUtil.MaxVarCharPart)
                        {
                            cmd.Parameters.Add(string.Format("PRM{0}", i), OdbcType.NVarChar).Value =
                                additionalColumn.Value.Substring(0, DatabaseUtil.MaxVarCharPart);
                            tooLongItems.Add(new Pair<string, string>(additionalColumn.Key, additionalColumn.Value));
                        }
                        else
                        {
                            // A null value is written as an empty string, not as SQL NULL.
                            cmd.Parameters.Add(string.Format("PRM{0}", i), OdbcType.NVarChar).Value =
                                additionalColumn.Value ?? "";
                        }
                        i++;
                    }
                    if (modificationDate != DateTime.MinValue)
                    {
                        // The date is bound as text from DateTimeToStringForRecord, with
                        // useShortDateFormat choosing the format.
                        cmd.Parameters.Add(string.Format("PRM{0}", i), OdbcType.NVarChar).Value =
                            DatabaseUtil.DateTimeToStringForRecord(modificationDate, useShortDateFormat);
                        i++;
                    }
                    if (recordVersion >= 0)
                    {
                        // The name differs from the PRM pattern, but binding is positional, so
                        // only its place before the id counts.
                        cmd.Parameters.Add("@RECORDVERSION", OdbcType.Int).Value = recordVersion;
                        i++;
                    }
                    // The record id is bound last, as text, for the WHERE clause.
                    cmd.Parameters.Add(string.Format("PRM{0}", i), OdbcType.NVarChar).Value = recId.ToString();
                    if (tmpTransaction != null)
                    {
                        cmd.Transaction = (tmpTransaction as OdbcTransaction);
                    }
                    DatabaseUtil.LogSQLString(cmd.CommandText, cmd.Parameters, connectionId);
                    cmd.ExecuteNonQuery();
                }
                if (tooLongItems.Count > 0)
                {
                    foreach (var longItem in tooLongItems)
                    {
                        // Old chunks for this record are deleted by record id and by the table
                        // name derived from the column key, which is the value the chunk rows
                        // carry in their tableName column.
                        Execute(string.Format("DELETE FROM {0} WHERE id = ? AND tableName = ?",
                            isBackup ? "B_XmlDataTable" : "XmlDataTable"),
                            new List<string> { recId.ToString(), DatabaseUtil.GetTableName(longItem.First) },
                            parentTransactionId);
                        // The lock on the connection is re-entrant for the current thread, and
                        // holding it across the swap keeps varcharPartsTable pointing at the
                        // chosen table only while this write runs.
                        lock (connectionOdbc)
                        {
                            var prevPartsTable = varcharPartsTable;
                            // Chunks of a backup record go to B_XmlDataTable, and all others go to
                            // XmlDataTable.
                            varcharPartsTable = isBackup ? "B_XmlDataTable" : "XmlDataTable";
                            try
                            {
                                SaveNodeVarcharParts(recId, DatabaseUtil.GetTableName(longItem.First), longItem.Second,
                                    parentTransactionId);
                            }
                            finally
                            {
                                // Restored in finally, so an exception during the write still
                                // leaves the previous table name in place.
                                varcharPartsTable = prevPartsTable;
                            }
                        }
                    }
                }
            }
        }
        #endregion

    }
}
