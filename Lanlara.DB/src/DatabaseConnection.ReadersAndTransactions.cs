namespace Lanlara.DB
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.Odbc;
    using System.Globalization;
    using System.Text;

    using Lanlara.LogRoute;
    using Lanlara.Xml;

    /// <summary>
    /// Contains information about database connection.
    /// </summary>
    public partial class DatabaseConnection : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Gets backup ConfigDBRecord from Non-XML storage from database.
        /// </summary>
        /// <param name="backupId">The id of backup ConfigDBRecord row.</param>
        /// <param name="dictionaryName">The name of dictionary which contains backup ConfigDBRecord.</param>
        /// <param name="columns">The columns to obtain. Result ConfigDBRecord will contain all columns of original tables and "creationDate" and "identityNode" columns.</param>
        /// <param name="clientId"><see cref="DatabaseConnection"/> client (calling) GUID.</param>
        /// <returns>Loaded backup ConfigDBRecord.</returns>
        private ConfigDBRecord LoadBackupRecordNonXml(CAnchor backupId, string dictionaryName, List<string> columns, Guid clientId)
        {
            ConfigDBRecord result = null;
            string tableName = DatabaseUtil.GetTableName(dictionaryName);

            StringBuilder columnsStr = new StringBuilder();
            int i = 0;

            // PostgreSQL and Oracle get bare column names; every other engine gets square-bracket
            // quoting, so a reserved word used as a column name only stays safe outside those two
            // engines.
            string columnFormat = IsPostGre(clientId) || IsOracle(clientId) ? "{0}" : "[{0}]";

            // The list is built by counting rather than with a trailing separator. For columns
            // "a", "b", "c" the result is "[a], [b], [c]", with no comma after the last column. If
            // the list is empty, the SELECT ends with a dangling comma.
            foreach (string column in columns)
            {
                columnsStr.AppendFormat(columnFormat, DatabaseUtil.GetColumnName(column));
                if (i < columns.Count - 1)
                {
                    columnsStr.Append(", ");
                }

                i++;
            }

            // The backup table name is formed by putting "B_" in front of the already resolved
            // table name and resolving the result again. The fixed columns take ordinals 0 to 3,
            // so the requested columns start at ordinal 4.
            using (DbDataReader dr = GetData(
                string.Format(
                    "SELECT creationDate, userName, identityNode, favorite, {0} FROM {1} WHERE id = ?",
                    columnsStr,
                    DatabaseUtil.GetTableName("B_" + tableName)),
                new List<CAnchor>() { backupId },
                Guid.Empty,
                clientId))
            {
                try
                {
                    // Only the first matching row is read. If no backup row has this id, the
                    // method returns null and the truncation pass below is skipped.
                    if (dr.Read())
                    {
                        result = new ConfigDBRecord
                        {
                            Id = backupId,
                            tableName = tableName
                        };

                        string buf = GetReaderString(0, clientId);
                        if (!string.IsNullOrEmpty(buf))
                        {
                            // An empty or null creationDate leaves the record's default date in
                            // place instead of trying to parse it.
                            result.creationDate = DatabaseUtil.TryParseDateTimeForRecord(buf);
                        }

                        result.userName = GetReaderString(1, clientId);

                        result.identity = GetReaderString(2, clientId);

                        // A NULL favorite reads as 0, so it counts as not favorite.
                        result.favorite = GetReaderInt32WithCheckDBNull(3, clientId) == 1;

                        // This must start at 4 and follow the same order as the columns list,
                        // because the SELECT puts the requested columns right after the four fixed
                        // ones.
                        int ord = 4;
                        foreach (string column in columns)
                        {
                            buf = GetReaderString(ord, clientId);
                            result.columns[column] = buf;
                            ord++;
                        }
                    }
                }
                finally
                {
                    // The reader is closed through the per-client slot as well as by the using
                    // block, so the client's shared reader slot is left empty for the next query.
                    CloseReader(clientId);
                }
            }

            if (result != null)
            {
                // The extra text is gathered in a separate dictionary first because result.columns
                // cannot be changed while it is being enumerated.
                var columnStrBuilders = new Dictionary<string, StringBuilder>();
                foreach (KeyValuePair<string, string> column in result.columns)
                {
                    // Если у нас в колонке длина строки 2000 символов, то это означает, что она была усечена.
                    if (column.Value != null && column.Value.Length == DatabaseUtil.MaxVarCharPart)
                    {
                        // The extra text is loaded by record id only, not per column. If more than
                        // one column is exactly 2000 characters long, each of them receives the
                        // same appended text.
                        columnStrBuilders.Add(column.Key, LoadBackupNodeVarchar(result.Id, clientId));
                    }
                }

                foreach (var columnStrBuilder in columnStrBuilders)
                {
                    // The loaded text is appended to the 2000-character prefix that is already
                    // stored, so the full value is the prefix followed by the loaded remainder.
                    result.columns[columnStrBuilder.Key] += columnStrBuilder.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes full config manager backup from database.
        /// </summary>
        /// <param name="backupDateTime">Date and time of backup for deleting.</param>
        /// <param name="clientId"><see cref="DatabaseConnection"/> client (calling) GUID.</param>
        /// <returns>1 if success, 0 otherwise.</returns>
        public int DeleteFullBackup(DateTime backupDateTime, Guid clientId)
        {
            CheckConnectedClient(clientId);

            int result = 0;

            // All the drops and the catalog delete run in one transaction, so a failure part-way
            // through rolls everything back and the method returns 0.
            Guid transactionId = BeginTransaction(clientId);
            try
            {
                List<Pair<string, string>> backupTableNames = new List<Pair<string, string>>();
                // The date is written in the same string form used by the catalog's creationDate
                // column. The match is an exact string comparison, so the format must agree with
                // how backups were recorded.
                string date = DatabaseUtil.DateTimeToStringForRecord(backupDateTime, true);

                string sqlExecCmd = string.Format("SELECT srcTableName, destTableName FROM {0} WHERE creationDate = ?", "ConfigManagerBackupTable");
                using (DbDataReader reader = GetData(sqlExecCmd, new List<string>() { date }, transactionId, clientId))
                {
                    try
                    {
                        // HasRows is checked before reading, but the while loop alone would
                        // already handle an empty result.
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                // Both names are collected first and the reader is closed before
                                // any DROP runs, because each client has only one active reader
                                // slot, and Execute shares the same connection.
                                backupTableNames.Add(new Pair<string, string>(GetReaderString(0, clientId), GetReaderString(1, clientId)));
                            }
                        }
                    }
                    finally
                    {
                        CloseReader(clientId);
                    }
                }

                foreach (Pair<string, string> tableNames in backupTableNames)
                {
                    // Only the destination table is dropped; the source table in the pair is kept.
                    // The table name goes straight into the SQL text, because identifiers cannot
                    // be bound as parameters.
                    Execute(string.Format("DROP TABLE {0}", tableNames.Second), clientId, transactionId);
                }

                // The catalog rows are deleted after the tables are dropped, inside the same
                // transaction, so the two stay consistent.
                Execute(string.Format("DELETE FROM {0} WHERE creationDate = ?", "ConfigManagerBackupTable"), new List<string> { DatabaseUtil.DateTimeToStringForRecord(backupDateTime, true) }, clientId, transactionId);

                CommitTransaction(transactionId, clientId);
                result = 1;
            }
            catch (Exception ex)
            {
                // Any failure, including one from the commit itself, is logged and swallowed.
                // Callers see only the 0 result.
                RollbackTransaction(transactionId, clientId);
                Log.Write(ex);
            }

            return result;
        }

        /// <summary>
        /// Deletes record backup from database.
        /// </summary>
        /// <param name="backupId">The id of backup row in backup table.</param>
        /// <param name="dictionaryName">Name of dictionary that contains yhis backup. It will be used to calculate backup table name.</param>
        /// <param name="clientId"><see cref="DatabaseConnection"/> client (calling) GUID.</param>
        /// <returns>True if success, false otherwise.</returns>
        public bool DeleteRecordBackup(CAnchor backupId, string dictionaryName, Guid clientId)
        {
            CheckConnectedClient(clientId);

            // The result stays true unless an exception occurs, and deleting an id that does not
            // exist still counts as success.
            bool result = true;

            Guid transactionId = BeginTransaction(clientId);
            try
            {
                string tableName = DatabaseUtil.GetTableName(dictionaryName);
                Execute(string.Format("DELETE FROM {0} WHERE id = ?", DatabaseUtil.GetTableName("B_" + tableName)), new List<CAnchor> { backupId }, clientId, transactionId);
                // The shared XML backup table is cleared only when the connection does not work
                // with blobs. In blob mode that table is left untouched.
                if (!GetIsWorkWithBlobs(clientId))
                {
                    Execute(string.Format("DELETE FROM {0} WHERE id = ?", "B_XmlDataTable"), new List<CAnchor> { backupId }, clientId, transactionId);
                }

                // The backup's reference rows are removed in the same transaction as the record
                // itself.
                Execute(string.Format("DELETE FROM {0} WHERE id = ?", "B_ReferencesTable"), new List<CAnchor> { backupId }, clientId, transactionId);

                CommitTransaction(transactionId, clientId);
            }
            catch (Exception ex)
            {
                RollbackTransaction(transactionId, clientId);
                Log.Write(ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Gives this remoting object an infinite lifetime.
        /// </summary>
        /// <returns>Always null.</returns>
        public override object InitializeLifetimeService()
        {
            // Returning null gives the object an infinite lease, so remoting never collects it
            // while clients still hold a proxy.
            return null;
        }

        /// <summary>
        /// Determines whether the db connection is opened.
        /// </summary>
        /// <param name="id">The id of db connection.</param>
        /// <returns>True if opened, false otherwise.</returns>
        public bool IsOpened(Guid id)
        {
            bool result;
            // The key is checked before locking because indexing a missing key would throw. The
            // method returns false for unknown connections instead of failing.
            if (connectionsOdbc.ContainsKey(id))
            {
                lock (connectionsOdbc[id])
                {
                    result = connectionsOdbc[id].connection.State == ConnectionState.Open;
                }
            }
            else
            {
                return false;
            }

            return result;
        }

        /// <summary>
        /// Gets db driver name.
        /// </summary>
        /// <param name="id">The id of connection.</param>
        /// <returns>Db driver name if connection exists and empty string otherwise.</returns>
        public string DriverName(Guid id)
        {
            // The indexer runs before the ContainsKey check, so an unknown id throws here rather
            // than falling through to the empty-string return. The same order appears in the other
            // lock-then-check accessors below.
            lock (connectionsOdbc[id])
            {
                if (connectionsOdbc.ContainsKey(id))
                {
                    return connectionsOdbc[id].connection.Driver;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Determines whether database is MS Access/JET.
        /// </summary>
        /// <param name="id">The id of connection.</param>
        /// <returns>True if MS Access/JET, false otherwise.</returns>
        public bool IsMSAccess(Guid id)
        {
            // NOTE: 64-bit OS/MS Access driver (aceodbc.dll)
            return DriverName(id).StartsWith("odbcjt", true, CultureInfo.InvariantCulture) || DriverName(id).StartsWith("aceodbc", true, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Determines whether database is Oracle.
        /// </summary>
        /// <param name="id">The id of connection.</param>
        /// <returns>True if Oracle, false otherwise.</returns>
        public bool IsOracle(Guid id)
        {
            // The two prefixes cover two different Oracle ODBC drivers; both are compared
            // case-insensitively.
            return DriverName(id).StartsWith("msorcl32", true, CultureInfo.InvariantCulture) || DriverName(id).StartsWith("sqora32", true, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Determines whether database is PostgreSQL.
        /// </summary>
        /// <param name="id">The id of connection.</param>
        /// <returns>True if PostgreSQL, false otherwise.</returns>
        public bool IsPostGre(Guid id)
        {
            return DriverName(id).StartsWith("psqlodbc", true, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets information whether the db connection is set to work with ODBC blobs. BLOB - Binary Large OBject.
        /// </summary>
        /// <param name="id">The id of connection.</param>
        /// <returns>True if work with ODBC blobs set, false otherwise.</returns>
        public bool GetIsWorkWithBlobs(Guid id)
        {
            lock (connectionsOdbc[id])
            {
                if (connectionsOdbc.ContainsKey(id))
                {
                    return connectionsOdbc[id].isWorkWithBlobs;
                }
            }

            // Unknown connections report blob mode as true, the same default used for the other
            // mode flags.
            return true;
        }

        /// <summary>
        /// Set the flag whether the connection is set to work with ODBC blobs. BLOB - Binary Large OBject.
        /// </summary>
        /// <param name="id">The id of connection.</param>
        /// <param name="isWorkWithBlobs">Flag to set.</param>
        public void SetIsWorkWithBlobs(Guid id, bool isWorkWithBlobs)
        {
            lock (connectionsOdbc[id])
            {
                if (connectionsOdbc.ContainsKey(id))
                {
                    connectionsOdbc[id].isWorkWithBlobs = isWorkWithBlobs;
                }
            }
        }

        /// <summary>
        /// Gets connection string of db conection with the passed id.
        /// </summary>
        /// <param name="id">The id of connection.</param>
        /// <returns>Connection string of connection with the passed id if exists, null otherwise.</returns>
        public string GetConnectionString(Guid id)
        {
            // Only registered clients can read the connection string; any other id gets null
            // without touching the dictionary.
            if (selfGuids.Contains(id) || hearBeatClients.Contains(id))
            {
                lock (connectionsOdbc[id])
                {
                    if (connectionsOdbc.ContainsKey(id))
                    {
                        return connectionsOdbc[id].connection.ConnectionString;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Sets a new connection string and records its hash, which is kept alongside the
        /// connection so a later change can be detected.
        /// </summary>
        public void SetConnectionString(Guid id, string connString)
        {
            lock (connectionsOdbc[id])
            {
                if (connectionsOdbc.ContainsKey(id))
                {
                    connectionsOdbc[id].connection.ConnectionString = connString;
                    // String.GetHashCode is not stable across processes or runtimes, so this hash
                    // is only meaningful for comparisons within the same process.
                    connectionsOdbc[id].connectionStringHash = connString.GetHashCode();
                }
            }
        }

        /// <summary>
        /// Checks that the client is connected; throws otherwise.
        /// </summary>
        /// <param name="clientId"><see cref="DatabaseConnection"/> client (calling) GUID.</param>
        private void CheckConnectedClient(Guid clientId)
        {
            // A client counts as connected if it is one of this object's own connection ids or a
            // client that is registered through heartbeat.
            if (!selfGuids.Contains(clientId) && !hearBeatClients.Contains(clientId))
            {
                throw new Exception(string.Format(Messages.Get("ClientGUIDNotFound"), clientId));
            }
        }

        /// <summary>
        /// Set username of client user.
        /// </summary>
        /// <param name="clientId">ID of client.</param>
        /// <param name="userName">User name of client user.</param>
        public void SetUserName(Guid clientId, string userName)
        {
            // Names for ids that are not registered are silently ignored instead of throwing.
            if (this.selfGuids.Contains(clientId) || this.hearBeatClients.Contains(clientId))
            {
                this.users[clientId] = userName;
            }
        }

        /// <summary>
        /// Get username of client user.
        /// </summary>
        /// <param name="clientId">ID of client.</param>
        /// <returns>User name of client user.</returns>
        public string GetUserName(Guid clientId)
        {
            if (this.users.TryGetValue(clientId, out string result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Get ID of config's kit connection by its database DSN name.
        /// </summary>
        /// <param name="dsnName">Database config's kit DSN name.</param>
        /// <returns>ID of config's kit connection.</returns>
        public Guid GetSelfGuid(string dsnName)
        {
            int index = this.selfDsns.IndexOf(dsnName);
            // selfDsns and selfGuids are parallel lists, so they must stay in the same order. An
            // unknown DSN maps to Guid.Empty.
            return index != -1 ? this.selfGuids[index] : Guid.Empty;
        }

        /// <summary>
        /// Does connection store config's records as Xml or separated into components.
        /// </summary>
        /// <param name="id">The ID of connection</param>
        /// <returns>For connection, flag whether config's records will be stored as Xml or separated into components.</returns>
        public bool GetIsStoreAsXml(Guid id)
        {
            ConnectionInfo ci;
            // A missing connection reports true, meaning records are treated as stored as XML by
            // default. This check takes no lock, unlike the setter.
            return !this.connectionsOdbc.TryGetValue(id, out ci) || ci.isStoreAsXml;
        }

        /// <summary>
        /// For connection, set flag whether config's records will be stored as Xml or separated into components.
        /// </summary>
        /// <param name="id">The ID of connection</param>
        /// <param name="isStoreAsXml">The new storeasxml value</param>
        public void SetIsStoreAsXml(Guid id, bool isStoreAsXml)
        {
            lock (this.connectionsOdbc[id])
            {
                if (this.connectionsOdbc.ContainsKey(id))
                {
                    this.connectionsOdbc[id].isStoreAsXml = isStoreAsXml;
                }
            }
        }

        /// <summary>
        /// Does connection save Xml part of config's records when mode of saving - separated into components.
        /// </summary>
        /// <param name="id">The ID of connection</param>
        /// <returns>For connection, flag whether save Xml part of config's records when mode of saving - separated into components.</returns>
        public bool GetIsSaveBothXmlNonXml(Guid id)
        {
            lock (this.connectionsOdbc[id])
            {
                if (this.connectionsOdbc.ContainsKey(id))
                {
                    return this.connectionsOdbc[id].isSaveBothXmlNonXml;
                }
            }

            // Unknown connections report true, so by default the XML part is saved as well.
            return true;
        }

        /// <summary>
        /// For connection, set flag whether save Xml part of config's records when mode of saving - separated into components.
        /// </summary>
        /// <param name="id">The ID of connection</param>
        /// <param name="isSaveBothXmlNonXml">The new saveboth value</param>
        public void SetIsSaveBothXmlNonXml(Guid id, bool isSaveBothXmlNonXml)
        {
            lock (this.connectionsOdbc[id])
            {
                if (this.connectionsOdbc.ContainsKey(id))
                {
                    this.connectionsOdbc[id].isSaveBothXmlNonXml = isSaveBothXmlNonXml;
                }
            }
        }

        /// <summary>
        /// For connection, reads first record from internal <see cref="DbDataReader"/>.
        /// </summary>
        /// <param name="id">The ID of connection</param>
        /// <returns>True if read the first record from internal <see cref="DbDataReader"/> was done success, false otherwise.</returns>
        public bool ReadReader(Guid id)
        {
            this.CheckConnectedClient(id);

            // This returns false instead of throwing when no reader is open for the client.
            return this.dataReaders.ContainsKey(id) && (this.dataReaders[id] != null) && this.dataReaders[id].Read();
        }

        /// <summary>
        /// For connection, close internal <see cref="DbDataReader"/>.
        /// </summary>
        /// <param name="id">The ID of connection</param>
        public void CloseReader(Guid id)
        {
            this.CheckConnectedClient(id);
            if (this.dataReaders.ContainsKey(id) && (this.dataReaders[id] != null))
            {
                // The slot is set to null rather than removed, so later reads see "no reader" and
                // return their default values.
                this.dataReaders[id].Close();
                this.dataReaders[id] = null;
            }
        }

        /// <summary>
        /// For connection, get value of internal <see cref="DbDataReader"/>.
        /// </summary>
        /// <param name="ordinal">Ordinal of value</param>
        /// <param name="id">The ID of connection</param>
        /// <returns>Value of internal <see cref="DbDataReader"/> for the ordinal specified.</returns>
        public object GetReaderValue(int ordinal, Guid id)
        {
            this.CheckConnectedClient(id);
            if (!this.dataReaders.ContainsKey(id) || (this.dataReaders[id] == null))
            {
                return null;
            }

            // Callers cannot tell a missing reader apart from a column that holds null, because
            // both come back as null here.
            return this.dataReaders[id][ordinal];
        }

        /// <summary>
        /// For connection, get value of internal <see cref="DbDataReader"/>.
        /// </summary>
        /// <param name="ordinal">Ordinal of value</param>
        /// <param name="id">The ID of connection</param>
        /// <returns>Value of internal <see cref="DbDataReader"/> for the ordinal specified.</returns>
        public object GetReaderValue(string ordinal, Guid id)
        {
            this.CheckConnectedClient(id);
            if (!this.dataReaders.ContainsKey(id) || (this.dataReaders[id] == null))
            {
                return null;
            }

            return this.dataReaders[id][ordinal];
        }

        /// <summary>
        /// For connection, get value as string of internal <see cref="DbDataReader"/>.
        /// </summary>
        /// <param name="ordinal">Ordinal of value</param>
        /// <param name="id">The ID of connection</param>
        /// <returns>Value as string of internal <see cref="DbDataReader"/> for the ordinal specified.</returns>
        public string GetReaderString(int ordinal, Guid id)
        {
            this.CheckConnectedClient(id);
            if (!this.dataReaders.ContainsKey(id) || (this.dataReaders[id] == null))
            {
                return null;
            }

            // A database NULL becomes null instead of the exception that GetString would raise on
            // DBNull.
            if (this.dataReaders[id].IsDBNull(ordinal))
            {
                return null;
            }

            return this.dataReaders[id].GetString(ordinal);
        }

        /// <summary>
        /// For connection, get number of columns in inner reader.
        /// </summary>
        /// <param name="id">The ID of connection</param>
        /// <returns>Number of columns in the current row.</returns>
        public int GetReaderFieldCount(Guid id)
        {
            this.CheckConnectedClient(id);
            if (!this.dataReaders.ContainsKey(id) || (this.dataReaders[id] == null))
            {
                // -1 means there is no open reader, which is different from a result with zero
                // columns.
                return -1;
            }

            return this.dataReaders[id].FieldCount;
        }

        /// <summary>
        /// For connection, Gets a value indicating whether the column contains non-existent or missing value.
        /// </summary>
        /// <param name="ordinal">Ordinal of value</param>
        /// <param name="id">The ID of connection</param>
        /// <returns>true if the specified column value is equivalent to System.DBNull; otherwise false.</returns>
        public bool IsReaderDBNull(int ordinal, Guid id)
        {
            this.CheckConnectedClient(id);

            // A missing reader is reported as DBNull, so callers treat it the same way as a null
            // column.
            return !this.dataReaders.ContainsKey(id) || (this.dataReaders[id] == null) || this.dataReaders[id].IsDBNull(ordinal);
        }

        /// <summary>
        /// For connection, get value as Int32 of internal <see cref="DbDataReader"/>.
        /// </summary>
        /// <param name="ordinal">Ordinal of value</param>
        /// <param name="id">The ID of connection</param>
        /// <returns>Value as Int32 of internal <see cref="DbDataReader"/> for the ordinal specified.</returns>
        public int GetReaderInt32(int ordinal, Guid id)
        {
            this.CheckConnectedClient(id);
            if (this.dataReaders.ContainsKey(id) && (this.dataReaders[id] != null))
            {
                // Providers report numeric columns with different CLR types: int, double, or
                // decimal (for example, Oracle NUMBER). The value is read with the matching getter
                // and then narrowed to int.
                Type fieldType = this.dataReaders[id].GetFieldType(ordinal);

                // https://stackoverflow.com/a/3115247
                if (fieldType == typeof(int))
                {
                    return this.dataReaders[id].GetInt32(ordinal);
                }
                else if (fieldType == typeof(double))
                {
                    // Convert.ToInt32 rounds to the nearest even number, so 2.5 becomes 2 and 3.5
                    // becomes 4. Values outside the Int32 range throw OverflowException.
                    return Convert.ToInt32(this.dataReaders[id].GetDouble(ordinal));
                }
                else
                {
                    return Convert.ToInt32(this.dataReaders[id].GetDecimal(ordinal));
                }
            }

            // -1 means there is no reader, and callers cannot tell it apart from a real value of
            // -1.
            return -1;
        }

        /// <summary>
        /// For connection, get value as Int32 of internal <see cref="DbDataReader"/>.
        /// </summary>
        /// <param name="ordinal">Ordinal of value</param>
        /// <param name="id">The ID of connection</param>
        /// <returns>Value as Int32 of internal <see cref="DbDataReader"/> for the ordinal specified.</returns>
        public int GetReaderInt32WithCheckDBNull(int ordinal, Guid id)
        {
            this.CheckConnectedClient(id);
            if (this.dataReaders.ContainsKey(id) && (this.dataReaders[id] != null))
            {
                // NULL maps to 0 here, while GetReaderInt32 would throw on a NULL value.
                if (this.dataReaders[id].IsDBNull(ordinal))
                {
                    return 0;
                }

                Type fieldType = this.dataReaders[id].GetFieldType(ordinal);

                // https://stackoverflow.com/a/3115247
                if (fieldType == typeof(int))
                {
                    return this.dataReaders[id].GetInt32(ordinal);
                }
                else if (fieldType == typeof(double))
                {
                    return Convert.ToInt32(this.dataReaders[id].GetDouble(ordinal));
                }
                else
                {
                    return Convert.ToInt32(this.dataReaders[id].GetDecimal(ordinal));
                }
            }

            return -1;
        }

        /// <summary>
        /// For connection, get value as DateTime of internal <see cref="DbDataReader"/>.
        /// </summary>
        /// <param name="ordinal">Ordinal of value</param>
        /// <param name="id">The ID of connection</param>
        /// <returns>Value as DateTime of internal <see cref="DbDataReader"/> for the ordinal specified.</returns>
        public DateTime GetReaderDateTime(int ordinal, Guid id)
        {
            this.CheckConnectedClient(id);
            if (!this.dataReaders.ContainsKey(id) || (this.dataReaders[id] == null))
            {
                // DateTime.MinValue is the marker for "no reader"; GetReaderStringAsDateTime also
                // uses it for an empty or NULL value.
                return DateTime.MinValue;
            }

            return this.dataReaders[id].GetDateTime(ordinal);
        }

        /// <summary>
        /// For connection, determine whether inner reader has at leas one row.
        /// <remarks>Some providers, for example, PostgreSQL (psqlodbc) bugs prevent this method from correct behaviour. Check PostgreSQL.</remarks>
        /// </summary>
        /// <param name="id">The ID of connection</param>
        /// <returns>True if <see cref="DbDataReader"/> has at leas one row, false otherwise.</returns>
        public bool GetReaderHasRows(Guid id)
        {
            this.CheckConnectedClient(id);

            // HasRows is not reliable on some drivers, for example psqlodbc, so callers should
            // depend on Read instead.
            return this.dataReaders.ContainsKey(id) && (this.dataReaders[id] != null) && this.dataReaders[id].HasRows;
        }

        /// <summary>
        /// For connection, get string value of internal <see cref="DbDataReader"/> parsed as DateTime.
        /// </summary>
        /// <param name="ordinal">Ordinal of value</param>
        /// <param name="id">The ID of connection</param>
        /// <returns>Value as DateTime of internal <see cref="DbDataReader"/> for the ordinal specified.</returns>
        public DateTime GetReaderStringAsDateTime(int ordinal, Guid id)
        {
            string date = this.GetReaderString(ordinal, id);
            if (!string.IsNullOrEmpty(date))
            {
                return DatabaseUtil.TryParseDateTimeForRecord(date);
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Begins database transaction.
        /// </summary>
        /// <param name="id">The id of db connection.</param>
        /// <returns>Transaction id.</returns>
        public Guid BeginTransaction(Guid id)
        {
            this.CheckConnectedClient(id);

            Guid result;

            lock (this.connectionsOdbc[id])
            {
                // The transaction is started under the connection lock, so two threads cannot
                // start transactions on the same connection at the same moment.
                DbTransaction transaction = this.connectionsOdbc[id].connection.BeginTransaction();

                // To store triggered events till the transaction will end
                if (!this.eventsTransactions.ContainsKey(id))
                {
                    // The per-client event buffer is created on first use and then reused by every
                    // later transaction of this client.
                    this.eventsTransactions.Add(id, new Dictionary<DbTransaction, List<RecordChangedHandlerArgs>>());
                }

                // Change events raised inside this transaction are held back here and only
                // published by CommitTransaction. Rollback throws them away.
                this.eventsTransactions[id].Add(transaction, new List<RecordChangedHandlerArgs>());

                Guid transactionId = Guid.NewGuid();
                // Callers get a new Guid instead of the DbTransaction object, so the object never
                // has to cross the remoting boundary. Guid.Empty is never issued, which is why it
                // can stand for "no transaction".
                this.transactions.TryAdd(transactionId, transaction);

                result = transactionId;
            }

            return result;
        }

        /// <summary>
        /// Commits database transaction.
        /// </summary>
        /// <param name="transactionId">The id of transaction.</param>
        /// <param name="clientId">Client id.</param>
        public void CommitTransaction(Guid transactionId, Guid clientId)
        {
            DbTransaction transaction;
            // TryRemove makes a second commit or rollback with the same id do nothing. The id is
            // removed before Commit runs, so if Commit throws, a later rollback with this id finds
            // nothing to roll back.
            if ((transactionId != Guid.Empty) && this.transactions.TryRemove(transactionId, out transaction))
            {
                // Events are published only after the commit succeeds. If the commit throws, the
                // buffered events are neither published nor removed.
                transaction.Commit();

                if (this.eventsTransactions.ContainsKey(clientId) &&
                    this.eventsTransactions[clientId].ContainsKey(transaction))
                {
                    foreach (RecordChangedHandlerArgs args in this.eventsTransactions[clientId][transaction])
                    {
                        // Events are replayed in the order they were raised within the
                        // transaction.
                        this.AddChangeEvent(args);
                    }

                    this.eventsTransactions[clientId][transaction].Clear();
                    this.eventsTransactions[clientId].Remove(transaction);
                }
            }
        }

        /// <summary>
        /// Rollback transaction.
        /// </summary>
        /// <param name="transactionId">The id of transaction.</param>
        /// <param name="clientId">Client id.</param>
        public void RollbackTransaction(Guid transactionId, Guid clientId)
        {
            try
            {
                DbTransaction transaction;
                // No lock is taken here; removal from the transaction dictionary is the only
                // synchronization.
                if ((transactionId != Guid.Empty) && this.transactions.TryRemove(transactionId, out transaction))
                {
                    if (transaction != null)
                    {
                        transaction.Rollback();
                    }

                    if (this.eventsTransactions.ContainsKey(clientId) &&
                        this.eventsTransactions[clientId].ContainsKey(transaction))
                    {
                        // The events raised during the transaction are dropped, so listeners never
                        // see changes that were rolled back.
                        this.eventsTransactions[clientId][transaction].Clear();
                        this.eventsTransactions[clientId].Remove(transaction);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gets db transaction by its id.
        /// </summary>
        /// <param name="transactionId">Transaction id.</param>
        /// <returns>Transaction if found, null otherwise.</returns>
        private DbTransaction GetTransaction(Guid transactionId)
        {
            DbTransaction transaction = null;

            // Guid.Empty means "run outside a transaction", as does an id that is unknown or
            // already finished.
            if (transactionId != Guid.Empty)
            {
                this.transactions.TryGetValue(transactionId, out transaction);
            }

            return transaction;
        }

        /// <summary>
        /// Gets data from the database.
        /// </summary>
        /// <param name="sqlStatement">SQL statement to execute.</param>
        /// <param name="transactionId">The id of transaction.</param>
        /// <param name="id">[Db connection] client id.</param>
        /// <returns>The output parameter.</returns>
        public DbDataReader GetData(string sqlStatement, Guid transactionId, Guid id)
        {
            DatabaseUtil.LogSQLString(sqlStatement, null, id);

            this.CheckConnectedClient(id);

            // Close previously openeed data reader
            if (this.dataReaders.ContainsKey(id) && (this.dataReaders[id] != null))
            {
                this.dataReaders[id].Close();
                this.dataReaders[id] = null;
            }

            DbDataReader result = null;

            // The indexer is used to take the lock before ContainsKey is checked, so an
            // unregistered id throws here.
            lock (this.connectionsOdbc[id])
            {
                OdbcConnection conn = null;

                if (this.connectionsOdbc.ContainsKey(id))
                {
                    conn = this.connectionsOdbc[id].connection;
                }

                if (conn != null)
                {
                    DbTransaction transaction = this.GetTransaction(transactionId);

                    try
                    {
                        // Disposing the command does not close the reader it produced; the reader
                        // stays open in dataReaders until it is closed or replaced.
                        using (OdbcCommand command = new OdbcCommand(sqlStatement, conn))
                        {
                            if (transaction != null)
                            {
                                command.Transaction = transaction as OdbcTransaction;
                            }

                            // SequentialAccess requires columns to be read in increasing ordinal
                            // order, and each column only once.
                            result = command.ExecuteReader(CommandBehavior.SequentialAccess);

                            if (!this.dataReaders.ContainsKey(id))
                            {
                                this.dataReaders.Add(id, result);
                            }
                            else
                            {
                                this.dataReaders[id] = result;
                            }
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        Log.Write(Messages.Get("TryToReconnectToDB"));

                        // This can happen if connection has been closed by server or after some time.
                        conn.Open();

                        using (OdbcCommand command = new OdbcCommand(sqlStatement, conn))
                        {
                            if (transaction != null)
                            {
                                command.Transaction = transaction as OdbcTransaction;
                            }

                            result = command.ExecuteReader(CommandBehavior.SequentialAccess);

                            if (!this.dataReaders.ContainsKey(id))
                            {
                                this.dataReaders.Add(id, result);
                            }
                            else
                            {
                                this.dataReaders[id] = result;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets data from the database with parameters.
        /// </summary>
        /// <param name="sqlStatement">SQL statement to execute.</param>
        /// <param name="transactionId">The id of transaction.</param>
        /// <param name="parameters">List of parameters.</param>
        /// <param name="id">[Db connection] client id.</param>
        /// <returns>The output parameter</returns>
        public DbDataReader GetData(string sqlStatement, IList parameters, Guid transactionId, Guid id)
        {
            // A null parameter list falls back to the plain overload, without binding any
            // parameters.
            if (parameters == null)
            {
                return this.GetData(sqlStatement, transactionId, id);
            }

            DatabaseUtil.LogSQLString(sqlStatement, parameters, id);

            this.CheckConnectedClient(id);

            // Close previously openeed data reader
            if (this.dataReaders.ContainsKey(id) && (this.dataReaders[id] != null))
            {
                this.dataReaders[id].Close();
                this.dataReaders[id] = null;
            }

            DbDataReader result = null;

            lock (this.connectionsOdbc[id])
            {
                OdbcConnection conn = null;

                if (this.connectionsOdbc.ContainsKey(id))
                {
                    conn = this.connectionsOdbc[id].connection;
                }

                if (conn != null)
                {
                    DbTransaction transaction = this.GetTransaction(transactionId);

                    try
                    {
                        using (OdbcCommand command = new OdbcCommand(sqlStatement, conn))
                        {
                            if (transaction != null)
                            {
                                command.Transaction = transaction as OdbcTransaction;
                            }

                            int paramNum = 0;
                            foreach (object parameter in parameters)
                            {
                                // ODBC binds parameters by position to the "?" markers, so the
                                // "@prm" names are only labels. Every value is sent as VarChar via
                                // ToString, which means a null element throws
                                // NullReferenceException here.
                                command.Parameters.Add(string.Format("@prm{0}", paramNum++), OdbcType.VarChar).Value = parameter.ToString();
                            }

                            result = command.ExecuteReader(CommandBehavior.SequentialAccess);

                            if (!this.dataReaders.ContainsKey(id))
                            {
                                this.dataReaders.Add(id, result);
                            }
                            else
                            {
                                this.dataReaders[id] = result;
                            }
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        Log.Write(Messages.Get("TryToReconnectToDB"));

                        // This can happen if connection has been closed by server or after some time.
                        conn.Open();

                        using (OdbcCommand command = new OdbcCommand(sqlStatement, conn))
                        {
                            if (transaction != null)
                            {
                                command.Transaction = transaction as OdbcTransaction;
                            }

                            int paramNum = 0;
                            foreach (object parameter in parameters)
                            {
                                command.Parameters.Add(string.Format("@prm{0}", paramNum++), OdbcType.VarChar).Value = parameter.ToString();
                            }

                            result = command.ExecuteReader(CommandBehavior.SequentialAccess);

                            if (!this.dataReaders.ContainsKey(id))
                            {
                                this.dataReaders.Add(id, result);
                            }
                            else
                            {
                                this.dataReaders[id] = result;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets data from the database with parameters.
        /// </summary>
        /// <param name="sqlStatement">SQL statement to execute.</param>
        /// <param name="transactionId">The id of transaction.</param>
        /// <param name="parameters">List of parameters.</param>
        /// <param name="id">[Db connection] client id.</param>
        /// <returns>The output parameter</returns>
        public DbDataReader GetData(string sqlStatement, List<Pair<string, OdbcType>> parameters, Guid transactionId, Guid id)
        {
            if (parameters == null)
            {
                return this.GetData(sqlStatement, transactionId, id);
            }

            DatabaseUtil.LogSQLString(sqlStatement, parameters, id);

            this.CheckConnectedClient(id);

            // Close previously openeed data reader
            if (this.dataReaders.ContainsKey(id) && (this.dataReaders[id] != null))
            {
                this.dataReaders[id].Close();
                this.dataReaders[id] = null;
            }

            DbDataReader result = null;

            lock (this.connectionsOdbc[id])
            {
                OdbcConnection conn = null;

                if (this.connectionsOdbc.ContainsKey(id))
                {
                    conn = this.connectionsOdbc[id].connection;
                }

                if (conn != null)
                {
                    DbTransaction transaction = this.GetTransaction(transactionId);

                    try
                    {
                        using (OdbcCommand command = new OdbcCommand(sqlStatement, conn))
                        {
                            if (transaction != null)
                            {
                                command.Transaction = transaction as OdbcTransaction;
                            }

                            int paramNum = 0;
                            foreach (Pair<string, OdbcType> param in parameters)
                            {
                                // Each pair supplies the value (First) and its ODBC type (Second).
                                // Binding is still by position.
                                command.Parameters.Add(string.Format("@prm{0}", paramNum++), param.Second).Value = param.First;
                            }

                            result = command.ExecuteReader(CommandBehavior.SequentialAccess);

                            if (!this.dataReaders.ContainsKey(id))
                            {
                                this.dataReaders.Add(id, result);
                            }
                            else
                            {
                                this.dataReaders[id] = result;
                            }
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        Log.Write(Messages.Get("TryToReconnectToDB"));

                        // This can happen if connection has been closed by server or after some time.
                        conn.Open();

                        using (OdbcCommand command = new OdbcCommand(sqlStatement, conn))
                        {
                            if (transaction != null)
                            {
                                command.Transaction = transaction as OdbcTransaction;
                            }

                            int paramNum = 0;
                            foreach (Pair<string, OdbcType> param in parameters)
                            {
                                command.Parameters.Add(string.Format("@prm{0}", paramNum++), param.Second).Value = param.First;
                            }

                            result = command.ExecuteReader(CommandBehavior.SequentialAccess);

                            if (!this.dataReaders.ContainsKey(id))
                            {
                                this.dataReaders.Add(id, result);
                            }
                            else
                            {
                                this.dataReaders[id] = result;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Executes non query sql statements.
        /// </summary>
        /// <param name="sqlStatement">Sql statement.</param>
        /// <param name="id">Client id.</param>
        /// <param name="parentTransactionId">The id of transaction.</param>
        /// <param name="cmdTimeout">Command timeout</param>
        /// <returns>Number of rows affected by this command.</returns>
        public int Execute(string sqlStatement, Guid id, Guid parentTransactionId, int cmdTimeout = 30)
        {
            // Unregistered clients get int.MinValue instead of an exception, which is different
            // from the CheckConnectedClient behaviour used elsewhere.
            if (!this.selfGuids.Contains(id) && !this.hearBeatClients.Contains(id))
            {
                return int.MinValue;
            }

            DatabaseUtil.LogSQLString(sqlStatement, null, id);

            int result = 0;

            lock (this.connectionsOdbc[id])
            {
                OdbcConnection conn = null;

                if (this.connectionsOdbc.ContainsKey(id))
                {
                    conn = this.connectionsOdbc[id].connection;
                }

                if (conn != null)
                {
                    DbTransaction parentTransaction = this.GetTransaction(parentTransactionId);

                    try
                    {
                        using (OdbcCommand command = new OdbcCommand(sqlStatement, conn))
                        {
                            if (parentTransaction != null)
                            {
                                command.Transaction = parentTransaction as OdbcTransaction;
                            }

                            // The timeout is in seconds; 0 means no limit under ADO.NET.
                            command.CommandTimeout = cmdTimeout;

                            // This does not touch the client's reader slot. On drivers that allow
                            // only one active statement per connection, it can still fail while a
                            // reader is open.
                            result = command.ExecuteNonQuery();
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        Log.Write(Messages.Get("TryToReconnectToDB"));

                        // This can happen if connection has been closed by server or after some time.
                        conn.Open();
                        using (OdbcCommand command = new OdbcCommand(sqlStatement, conn))
                        {
                            if (parentTransaction != null)
                            {
                                command.Transaction = parentTransaction as OdbcTransaction;
                            }

                            command.CommandTimeout = cmdTimeout;

                            result = command.ExecuteNonQuery();
                        }
                    }
                }
            }

            // The result is 0 when the connection entry has no connection object, so no command
            // ran.
            Log.Write(string.Format("{0} ({1})", string.Format(Messages.Get("ExecutingSQLResult"), result), id), Log.LogLevel.Trace);

            return result;
        }
    }
}
