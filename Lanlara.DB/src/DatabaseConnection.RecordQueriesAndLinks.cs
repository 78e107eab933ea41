/*
 * Runs record, file and link-table queries over a per-client ODBC connection: it finds record ids
 * by identity or by filtered columns, counts rows, checks that tables exist through a cache keyed
 * by connection string, reads and writes file checksums and file info, and rewrites link tables.
 * Every method takes a client Guid, and many first call CheckConnectedClient. Most reads lock that
 * client's connectionsOdbc entry, so calls for one client run one at a time. Reads go through
 * GetData and the GetReader* helpers and end with CloseReader(clientId). Parameter lists must
 * follow the order of the "?" placeholders. Most methods log exceptions and return an empty or
 * default value instead of throwing; GetNumberOfRecords returns -1 on failure, and TestTableExists
 * reads that as a missing table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Odbc;
using System.Diagnostics;
using Lanlara.Xml;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Data.OleDb;
using System.Data.Common;
using System.Data;
using System.Threading;

namespace Lanlara.DB
{
    public partial class DatabaseConnection : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Returns the ids of records whose identityNode matches identity. Two queries are built,
        /// an exact one and a wildcard one, and strongCompare decides which one runs. Only the
        /// wildcard query gets an ORDER BY, so dictionarySort has no effect when strongCompare is
        /// true.
        /// </summary>
        public List<CAnchor> GetRecordsIdByIdentity(
            string dictionaryName,
            string identity,
            bool strongCompare,
            DateTime? fromDate,
            DateTime? toDate,
            DictionarySortType dictionarySort,
            Guid idClient)
        {
            // The client must be connected, because the connectionsOdbc[idClient] lock further
            // down depends on that entry.
            CheckConnectedClient(idClient);

            var ids = new List<CAnchor>();
            var tableName = DatabaseUtil.GetTableName(dictionaryName);

            try
            {
                List<Pair<string, OdbcType>> parameters;
                string strQuery;

                // Parameters follow placeholder order: identity first, then fromDate, then toDate.
                // A null identity adds no parameter because the query then uses IS NULL instead of
                // a placeholder.
                if (identity != null)
                    parameters = new List<Pair<string, OdbcType>> { new Pair<string, OdbcType>(identity, OdbcType.NVarChar) };
                else
                    parameters = new List<Pair<string, OdbcType>>();

                if (identity != null)
                    strQuery = string.Format("SELECT id FROM {0} WHERE identityNode=?", tableName);
                else
                    strQuery = string.Format("SELECT id FROM {0} WHERE identityNode IS NULL", tableName);

                if (fromDate != null)
                {
                    strQuery += " AND creationDate >= ?";
                    // Dates are sent as VarChar strings produced by DateTimeToStringForRecord, so
                    // creationDate is compared with that string form.
                    parameters.Add(new Pair<string, OdbcType>(DatabaseUtil.DateTimeToStringForRecord(fromDate.Value, false), OdbcType.VarChar));
                }

                if (toDate != null)
                {
                    strQuery += " AND creationDate <= ?";
                    parameters.Add(new Pair<string, OdbcType>(DatabaseUtil.DateTimeToStringForRecord(toDate.Value, false), OdbcType.VarChar));
                }

                // In the exact-match case this builder stays a bare "SELECT ... WHERE" and is
                // never run; the condition group is added only when strongCompare is false.
                var strQueryNonStrongCompare = new StringBuilder(string.Format("SELECT id FROM {0} WHERE", tableName));
                var parametersNonStrongCompare = new List<Pair<string, OdbcType>>();
                if (!strongCompare)
                {
                    // "a*, b?" becomes the patterns "a%" and "b_" joined by OR. A null or
                    // all-separator identity gives no pattern and matches the records without
                    // identity (empty or NULL).
                    var identitysArray = identity != null ? identity.Split(new[] { ',', ';' },
                            StringSplitOptions.RemoveEmptyEntries) : new string[0];
                    strQueryNonStrongCompare.Append(" (");
                    for (var j = 0; j < identitysArray.Length; j++)
                    {
                        // Only spaces are trimmed, so " a*" becomes "a*" and then "a%". Tabs or
                        // other whitespace stay part of the pattern.
                        var identityNode = identitysArray[j].Trim(new[] { ' ' });
                        // Only * and ? are translated. A literal % or _ already in the identity
                        // still works as a LIKE wildcard.
                        identityNode = identityNode.Replace('*', '%').Replace('?', '_');

                        strQueryNonStrongCompare.Append(" identityNode LIKE ?");
                        parametersNonStrongCompare.Add(new Pair<string, OdbcType>(identityNode, OdbcType.NVarChar));

                        // An OR goes between terms but not after the last one. For example, three
                        // terms give "LIKE ? OR LIKE ? OR LIKE ?".
                        if (j < identitysArray.Length - 1)
                        {
                            strQueryNonStrongCompare.Append(" OR");
                        }
                    }
                    if (identitysArray.Length == 0)
                    {
                        strQueryNonStrongCompare.Append(" identityNode = '' OR identityNode IS NULL");
                    }
                    strQueryNonStrongCompare.Append(")");

                    // The OR chain is bracketed, so the date conditions apply to every LIKE term.
                    if (fromDate != null)
                    {
                        strQueryNonStrongCompare.Append(" AND creationDate >= ?");
                        parametersNonStrongCompare.Add(new Pair<string, OdbcType>(DatabaseUtil.DateTimeToStringForRecord(fromDate.Value, false), OdbcType.VarChar));
                    }

                    if (toDate != null)
                    {
                        strQueryNonStrongCompare.Append(" AND creationDate <= ?");
                        parametersNonStrongCompare.Add(new Pair<string, OdbcType>(DatabaseUtil.DateTimeToStringForRecord(toDate.Value, false),
                                OdbcType.VarChar));
                    }

                    // The sort type becomes the ORDER BY clause only for this wildcard query.
                    var sortString = DatabaseUtil.GetSortDictionaryString(dictionarySort, false);
                    strQueryNonStrongCompare.AppendFormat(" ORDER BY {0}", sortString);
                }

                string readString;
                // The reader is opened, read and closed while the client's connection is locked,
                // so no other call on the same client can interleave with it.
                lock (connectionsOdbc[idClient])
                {
                    // The query and its parameter list are chosen by the same flag. Pairing one
                    // query with the other list would shift the placeholders.
                    using (
                        var reader = GetData(strongCompare
                                                 ? strQuery
                                                 : strQueryNonStrongCompare.ToString(), strongCompare ? parameters : parametersNonStrongCompare, Guid.Empty, idClient))
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                // A null id becomes "" before CAnchor.CreateNew, so every row adds
                                // an anchor.
                                readString = GetReaderString(0, idClient);
                                ids.Add(CAnchor.CreateNew(readString ?? ""));
                            }
                        }
                        CloseReader(idClient);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged. The caller gets whatever ids were read before the
                // failure and cannot tell an error from no match.
                Lanlara.LogRoute.Log.Write(e);
            }

            return ids;
        }

        /// <summary>
        /// get ids of identities by filtered columns
        /// </summary>
        public List<CAnchor> GetRecordsIdByFilteredColumns(
            string dictionaryName,
            ICollection<KeyValuePair<string, string>> filteredColumns,
            bool strongCompare,
            bool andClause,
            bool splitMultipleValues,
            DictionarySortType dictionarySort,
            Guid idClient)
        {
            // Calls the paged overload with no date range, no user, page 0 and 0 records per page.
            return GetRecordsIdByFilteredColumns(dictionaryName, null, null, null, filteredColumns, strongCompare, andClause, splitMultipleValues, 0, 0, dictionarySort, idClient);
        }

        /// <summary>
        /// get ids of identities by filtered columns, using paging for tables with many lines
        /// </summary>
        public List<CAnchor> GetRecordsIdByFilteredColumns(
            string dictionaryName,
            DateTime?   fromDate,
            DateTime?   toDate,
            string      user,
            ICollection<KeyValuePair<string, string>> filteredColumns,
            bool        strongCompare,
            bool        andClause,
            bool        splitMultipleValues,
            int         pageNumber,
            int         numberOfRecordsForPage,
            DictionarySortType dictionarySort,
            Guid idClient)
        {
            CheckConnectedClient(idClient);

            var ids = new List<CAnchor>();
            var tableName = DatabaseUtil.GetTableName(dictionaryName);

            try
            {
                // DatabaseUtil builds the whole query. The two flags come from
                // IsUseSinglePageQuery and the page size. With single-page mode on and 0 records
                // per page, both flags are false. With single-page mode on and 50 records per
                // page, the first flag is true and the second is false. With single-page mode off,
                // both are true.
                string queryString = DatabaseUtil.GetShortQueryStringForLoadingDictionary(tableName,
                    fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort,
                    IsOracle(idClient), IsMSAccess(idClient), !IsUseSinglePageQuery || numberOfRecordsForPage > 0,
                    !IsUseSinglePageQuery,
                    filteredColumns, strongCompare, andClause, splitMultipleValues);

                lock (connectionsOdbc[idClient])
                {
                    // No parameter list is passed, so the query text itself must carry any filter
                    // values.
                    using (var reader = GetData(queryString, Guid.Empty, idClient))
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                // A null id is turned into "" so that each row still adds an
                                // anchor.
                                ids.Add(CAnchor.CreateNew(GetReaderString(0, idClient) ?? ""));
                            }
                        }
                        CloseReader(idClient);
                    }
                }
            }
            catch (Exception e)
            {
                Lanlara.LogRoute.Log.Write(e);
            }

            return ids;
        }

		/// <summary>
		/// Loads the records for one page, in the order of the paging query. Depending on the flags
		/// it loads only identities, XML records, or selected columns. It does not call
		/// CheckConnectedClient, but the lock still needs the client's connectionsOdbc entry.
		/// </summary>
		private ConfigDBRecordBase[] GetRecordsIdsHelper(
            List<string> columns,
			string dictionaryName,
			DateTime? fromDate,
			DateTime? toDate,
			string user,
			int pageNumber,
			int numberOfRecordsForPage,
			bool loadIdentityOnly,
            DictionarySortType dictionarySort,
			Guid clientId)
		{
			var tableName = DatabaseUtil.GetTableName(dictionaryName);
            // Uses the same paging query builder as GetRecordsIdByFilteredColumns, with no column
            // filters, strongCompare and andClause set to false, and multiple-value splitting set
            // to true.
            string queryString = DatabaseUtil.GetShortQueryStringForLoadingDictionary(tableName,
				fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort,
				IsOracle(clientId), IsMSAccess(clientId), !IsUseSinglePageQuery || numberOfRecordsForPage > 0, !IsUseSinglePageQuery,
				null, false, false, true);

			lock (connectionsOdbc[clientId])
			{
                var stringForSelect = new StringBuilder();
                // The select list is used only for non-XML storage with an explicit column list.
                // Otherwise it stays empty and the XML loaders are used.
                if (!GetIsStoreAsXml(clientId) && columns != null)
                {
                    int counter = 0;
                    // PostgreSQL and Oracle take bare column names; other servers get square
                    // brackets. Two columns give "[x], [y]", where x and y are the results of
                    // GetColumnName.
                    string columnFormat = IsPostGre(clientId) || IsOracle(clientId) ? "{0}" : "[{0}]";
                    foreach (string column in columns)
                    {
                        stringForSelect.AppendFormat(columnFormat, DatabaseUtil.GetColumnName(column));
                        // A comma goes after every column except the last.
                        if (counter < columns.Count - 1)
                            stringForSelect.Append(", ");
                        counter++;
                    }
                }

				// In single-page mode the paging query built above selects the ids in one query;
				// the records are fetched with an ORDER BY taken from the sort type.
				if (IsUseSinglePageQuery)
				{
					string orderBySqlClause = DatabaseUtil.GetSortDictionaryString(dictionarySort, false);
					// The paging query text is passed in as the condition, so the record fetch is
					// limited by it in one round trip.
					var whereConditionsAndParameters = new WhereConditionsAndParameters(queryString);

                    ConfigDBRecordBase[] recordsArray;
                    // Chooses the XML loader when only identities are wanted, when records are
                    // stored as XML, or when no columns were given; otherwise the column loader is
                    // used with the select list.
                    if (loadIdentityOnly || GetIsStoreAsXml(clientId) || columns == null)
                    {
                        recordsArray = GetDictionaryRecordsFromServer(whereConditionsAndParameters, orderBySqlClause,
																  loadIdentityOnly, dictionaryName, Guid.Empty, clientId);
                    }
                    else
                    {
                        recordsArray = GetDictionaryRecordsFromServerNonXml(whereConditionsAndParameters,
                            stringForSelect.ToString(), orderBySqlClause,
                            columns, dictionaryName, Guid.Empty, clientId);
                    }

                    // A null result falls through to the empty array returned at the end of the
                    // method.
                    if (recordsArray != null)
                        return recordsArray;
				}
				else
				{
					// Multi-query mode: first read all page ids, then fetch the records in blocks
					// and put them back in the order the ids were read.
					Dictionary<CAnchor, int> anchorIndexDictionary;

                    ConfigDBRecordBase[] recordsArray;
                    // Both collections start with a capacity of 512. anchorIndexDictionary gives
                    // each distinct id its position in order of first appearance; ids read as A,
                    // B, A give A=0 and B=1.
                    var uniqueList = new UniqueList<CAnchor>(512);
                    anchorIndexDictionary = new Dictionary<CAnchor, int>(512);

                    var tempIdNumber = 0;
					using (var reader = GetData(queryString, Guid.Empty, clientId))
					{
						if (reader.HasRows)
						{
							while (reader.Read())
							{
								var idString = GetReaderString(0, clientId);
								var recordId = CAnchor.CreateNew(idString);
                                uniqueList.Add(recordId);
                                if (!anchorIndexDictionary.ContainsKey(recordId))
                                {
                                    // tempIdNumber grows only for new ids, so the indexes run from
                                    // 0 to the number of distinct ids minus 1.
                                    anchorIndexDictionary.Add(recordId, tempIdNumber++);
                                }
							}
						}
						CloseReader(clientId);
					}
                    // The result array is sized from uniqueList and filled through the indexes in
                    // anchorIndexDictionary.
                    var sortedRecords = new ConfigDBRecordBase[uniqueList.Count];
                    // Splits the id list into IN-list blocks that fit MaxSQLQueryLength.
                    var whereConditionsAndParameters = new WhereConditionsAndParameters(uniqueList, MaxSQLQueryLength);
					while (whereConditionsAndParameters.MoveNext())// для случаев если всё не вмещается в 1 запрос
					{
                        if (loadIdentityOnly || GetIsStoreAsXml(clientId) || columns == null)
                        {
                            // No ORDER BY is passed here, because the order is restored from
                            // anchorIndexDictionary and not taken from the server.
                            recordsArray = GetDictionaryRecordsFromServer(whereConditionsAndParameters, null,
                                                                          loadIdentityOnly, dictionaryName,
                                                                          Guid.Empty, clientId);
                        }
                        else
                        {
                            recordsArray = GetDictionaryRecordsFromServerNonXml(whereConditionsAndParameters,
                                stringForSelect.ToString(), null,
                                columns, dictionaryName, Guid.Empty, clientId);
                        }

					    if (recordsArray != null)
					    {
					        foreach (var configDBRecordBase in recordsArray)
					        {
                                // Each record goes into the slot of its id, so the output follows
                                // the order of the paging query. Ids with no returned record leave
                                // a null slot.
                                sortedRecords[anchorIndexDictionary[configDBRecordBase.Id]] = configDBRecordBase;
					        }
					    }
					}

					return sortedRecords;
				}
			}

			// Reached only when the single-page loader returned null.
			return new ConfigDBRecordBase[0];
		}

        /// <summary>
        /// Проверка наличия таблицы
        /// </summary>
        public bool TestTableExists(string tableName, CreateTableType tableType, Guid parentTransaction, Guid clientId)
        {
            // Checks whether tables exist by counting their rows; a count of -1 means the table is
            // missing. Each table found is cached in testDictionaryFlags under the connection
            // string hash, so later calls with the same connection string skip the query.
            // Dictionary tables also require XmlDataTable, B_XmlDataTable, their own B_ backup
            // table and ConfigManagerBackupTable. Reference tables also require B_ReferencesTable.
            CheckConnectedClient(clientId);
            bool locked = false;
            try
            {
                // Passing locked by ref lets the finally block release the monitor only if it was
                // acquired.
                Monitor.Enter(connectionsOdbc[clientId], ref locked);

                // The cache is keyed by connection string hash, not by client, so clients with the
                // same connection string share one set of known tables.
                if (!testDictionaryFlags.ContainsKey(connectionsOdbc[clientId].connectionStringHash))
                {
                    testDictionaryFlags.Add(connectionsOdbc[clientId].connectionStringHash,
                                            new HashSet<string>());
                }
                if (connectionsOdbc.ContainsKey(clientId))
                {
                    // A table already cached skips every check below, including the extra tables,
                    // and the method returns true.
                    if (!testDictionaryFlags[connectionsOdbc[clientId].connectionStringHash].Contains(tableName))
                    {
                        // The count runs inside parentTransaction, so a table created in that
                        // transaction but not yet committed can still be counted.
                        if (GetNumberOfRecords(tableName, parentTransaction, clientId) == -1)
                        {
                            return false;
                        }
                        // B_XmlDataTable is checked inside this block, so it is checked only while
                        // XmlDataTable is not yet cached.
                        if (tableType == CreateTableType.Dictionary &&
                            !testDictionaryFlags[connectionsOdbc[clientId].connectionStringHash].Contains("XmlDataTable"))
                        {
                            if (GetNumberOfRecords("XmlDataTable", parentTransaction, clientId) == -1)
                            {
                                return false;
                            }
                            testDictionaryFlags[connectionsOdbc[clientId].connectionStringHash].Add("XmlDataTable");

                            if (!testDictionaryFlags[connectionsOdbc[clientId].connectionStringHash].Contains("B_XmlDataTable"))
                            {
                                if (GetNumberOfRecords("B_XmlDataTable", parentTransaction, clientId) == -1)
                                {
                                    return false;
                                }
                                testDictionaryFlags[connectionsOdbc[clientId].connectionStringHash].Add("B_XmlDataTable");
                            }
                        }
                        // The table itself is cached here, before the backup tables for its type
                        // are checked.
                        testDictionaryFlags[connectionsOdbc[clientId].connectionStringHash].Add(tableName);

                        if (tableType == CreateTableType.Dictionary)
                        {
                            // The backup name is formed by prefixing "B_" and passing the result
                            // through GetTableName; table "X" gives GetTableName("B_X").
                            var tableNameBackup = DatabaseUtil.GetTableName("B_" + tableName);
                            if (!testDictionaryFlags[connectionsOdbc[clientId].connectionStringHash].Contains(tableNameBackup))
                            {
                                if (GetNumberOfRecords(tableNameBackup, parentTransaction, clientId) == -1)
                                {
                                    return false;
                                }
                                testDictionaryFlags[connectionsOdbc[clientId].connectionStringHash].Add(tableNameBackup);
                            }

                            if (!testDictionaryFlags[connectionsOdbc[clientId].connectionStringHash].Contains("ConfigManagerBackupTable"))
                            {
                                if (GetNumberOfRecords("ConfigManagerBackupTable", parentTransaction, clientId) == -1)
                                {
                                    return false;
                                }
                                testDictionaryFlags[connectionsOdbc[clientId].connectionStringHash].Add("ConfigManagerBackupTable");
                            }
                        }
                        // Reference tables need only the shared B_ReferencesTable as an extra
                        // table.
                        if (tableType == CreateTableType.ForReferences &&
                            !testDictionaryFlags[connectionsOdbc[clientId].connectionStringHash].Contains("B_ReferencesTable"))
                        {
                            if (GetNumberOfRecords("B_ReferencesTable", parentTransaction, clientId) == -1)
                            {
                                return false;
                            }
                            testDictionaryFlags[connectionsOdbc[clientId].connectionStringHash].Add("B_ReferencesTable");
                        }
                    }

                    return true;
                }
            }
            finally
            {
                if (locked)
                    Monitor.Exit(connectionsOdbc[clientId]);
            }
            // Reached only when connectionsOdbc has no entry for clientId at the ContainsKey
            // check.
            return false;
        }

        /// <summary>
        /// Removes tables from the existence cache so the next TestTableExists queries the server
        /// again. A null or empty tableName clears every entry for this connection string. It takes
        /// the same lock as TestTableExists but does not call CheckConnectedClient.
        /// </summary>
        public void RemoveFromTestTableExists(string tableName, Guid parentTransaction, Guid clientId)
        {
            bool locked = false;
            try
            {
                Monitor.Enter(connectionsOdbc[clientId], ref locked);

                if (!testDictionaryFlags.ContainsKey(connectionsOdbc[clientId].connectionStringHash))
                {
                    testDictionaryFlags.Add(connectionsOdbc[clientId].connectionStringHash,
                                            new HashSet<string>());
                }
                if (connectionsOdbc.ContainsKey(clientId))
                {
                    // Only the given name is removed. Extra tables cached with it, such as its B_
                    // backup, stay in the cache.
                    if (string.IsNullOrEmpty(tableName))
                        testDictionaryFlags[connectionsOdbc[clientId].connectionStringHash].Clear();
                    else
                        testDictionaryFlags[
                            connectionsOdbc[clientId].connectionStringHash].Remove(tableName);
                }
            }
            finally
            {
                if (locked)
                    Monitor.Exit(connectionsOdbc[clientId]);
            }
        }

		/// <summary>
		/// get numer of records for slice parameters
		/// </summary>
		public int GetNumberOfRecords(
			string dictionaryName,
			DateTime? fromDate,
			DateTime? toDate,
			string user,
			ICollection<KeyValuePair<string, string>> filteredColumns,
			bool strongCompare,
			bool andClause,
			Guid clientId)
		{
			// Counts the rows that match a date range, user and column filters. It returns -1 on
			// any error, and 0 when no row is read.
			int numberOfRecords = 0;

			try
			{
				var tableName = DatabaseUtil.GetTableName(dictionaryName);

				var strQuery = new StringBuilder(string.Format("SELECT COUNT(*) FROM {0}", tableName));

				//преобраз. к нужному формату и добавление условий в where
				var whereCondition = DatabaseUtil.GetWhereString(fromDate, toDate, user, filteredColumns,
					strongCompare, andClause, true, IsMSAccess(clientId), true);

				//добавление условиий в where
				strQuery.Append(whereCondition.First);

				lock (connectionsOdbc[clientId])
				{
                    // GetWhereString returns both the condition text, which is appended to the
                    // query, and the matching parameter list, which is passed here.
                    using (var reader = GetData(strQuery.ToString(), whereCondition.Second, Guid.Empty, clientId))
                    {
                        try
                        {
                            if (reader.HasRows && reader.Read())
                            {
                                numberOfRecords = GetReaderInt32(0, clientId);
                            }
                        }
                        finally
                        {
                            // The reader is closed in finally, so it is released even when reading
                            // the count throws.
                            CloseReader(clientId);
                        }
                    }
				}
			}
			catch (Exception e)
			{
				Lanlara.LogRoute.Log.Write(e);
				// -1 marks a failure, which keeps it apart from a real count of 0 for an empty
				// table.
				numberOfRecords = -1;
			}

			return numberOfRecords;
		}

		/// <summary>
		/// get numer of records in table
		/// </summary>
		public int GetNumberOfRecords(string dictionaryName, Guid transaction, Guid clientId)
		{
			// Counts all rows of one table inside the given transaction. It takes no lock itself;
			// TestTableExists calls it while holding the client's monitor.
			int numberOfRecords = 0;

			try
			{
				var tableName = DatabaseUtil.GetTableName(dictionaryName);

				var strQuery = new StringBuilder(string.Format("SELECT COUNT(*) FROM {0}", tableName));
				using (var reader = GetData(strQuery.ToString(), transaction, clientId))
				{
					try
					{
						if (reader.HasRows && reader.Read())
						{
							numberOfRecords = GetReaderInt32(0, clientId);
						}
					}
					finally
					{
						CloseReader(clientId);
					}
				}
			}
			catch (Exception e)
			{
				Lanlara.LogRoute.Log.Write(e);
				// TestTableExists treats this -1 as "table missing".
				numberOfRecords = -1;
			}

			return numberOfRecords;
		}

        /// <summary>
        /// Reports whether FilesTable has a row whose fileName equals fileName or, without
        /// strongCompare, contains it. Exceptions are not caught here, so they reach the caller.
        /// </summary>
        public bool CheckFileExists(string fileName, bool strongCompare, Guid clientId)
        {
            CheckConnectedClient(clientId);

            var result = false;

            lock (connectionsOdbc[clientId])
            {
                string strQuery;
                if (strongCompare)
                    strQuery = string.Format("SELECT fileName FROM {0} WHERE fileName = ?", "FilesTable");
                else
                    strQuery = string.Format("SELECT fileName FROM {0} WHERE fileName LIKE ?", "FilesTable");

                // The non-strict value is wrapped in % on both sides. On PostgreSQL, backslashes
                // are doubled because LIKE uses backslash as its default escape character there;
                // "a\b" becomes "%a\\b%".
                using (
                    var reader = GetData(strQuery,
                                         new List<string> {strongCompare ? fileName : string.Format("%{0}%", IsPostGre(clientId) ? fileName.Replace("\\", "\\\\") : fileName)},
                                         Guid.Empty, clientId))
                {
                    try
                    {
                        // One row is enough to return true.
                        if (reader.Read())
                        {
                            result = true;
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
		/// get rId from dictionary
		/// </summary>
		public CAnchor GetRecordIdByIdentity(string dictionaryName, string identity, Guid clientId)
		{
			// Returns the id of the first record whose identityNode equals identity. It returns
			// CAnchor.Empty when nothing matches or when the query fails.
			CheckConnectedClient(clientId);

			CAnchor result = CAnchor.Empty();

			lock (connectionsOdbc[clientId])
			{
				var tableName = DatabaseUtil.GetTableName(dictionaryName);
				try
				{
					string strQuery;
					strQuery = string.Format("SELECT id FROM {0} WHERE identityNode=?", tableName);

					string str;
					using (
						var reader = GetData(strQuery,
							new List<Pair<string, OdbcType>> { new Pair<string, OdbcType>(identity, OdbcType.NVarChar) },
							Guid.Empty, clientId))
					{
						try
						{
							if (reader.HasRows)
							{
								while (reader.Read())
								{
									// Reads the column with reader.GetString and not
									// GetReaderString, and the break keeps only the first matching
									// row.
									str = reader.GetString(0);
									result = CAnchor.CreateNew(str ?? "");
									break;
								}
							}
						}
						finally
						{
							CloseReader(clientId);
						}
					}
				}
				catch (Exception e)
				{
					Lanlara.LogRoute.Log.Write(e);
				}
			}
			return result;
		}

		/// <summary>
		/// получение id записей справочника по списку identity
		/// </summary>
		public Dictionary<string, CAnchor> GetRecordsIdByIdentitys(
			string dictionaryName,
			List<string> identitys, Guid clientId)
		{
			// Every requested identity starts as CAnchor.Empty, so identities with no match stay
			// in the result. A duplicate or null identity makes Dictionary.Add throw before the
			// try block, so that error reaches the caller.
			Dictionary<string, CAnchor> result = new Dictionary<string, CAnchor>();
			foreach (string identity in identitys)
				result.Add(identity, CAnchor.Empty());

			var tableName = DatabaseUtil.GetTableName(dictionaryName);

			try
			{
				// Splits the identities into IN-list blocks that each stay within
				// MaxSQLQueryLength, and runs one query per block.
				var whereConditionsAndParameters = new WhereConditionsAndParametersTemplate<string>(identitys, MaxSQLQueryLength);
				while (whereConditionsAndParameters.MoveNext())
				{
					// The IN list uses QueryOnly when it is non-empty and CurrentParameters
					// otherwise, and CurrentBlock supplies the values.
					string strQuery = string.Format("SELECT id, identityNode FROM {0} WHERE identityNode IN ({1})", tableName,
                                                    string.IsNullOrEmpty(whereConditionsAndParameters.QueryOnly) ?
                                                    whereConditionsAndParameters.CurrentParameters : whereConditionsAndParameters.QueryOnly);

					using (var reader = GetData(strQuery, whereConditionsAndParameters.CurrentBlock, Guid.Empty, clientId))
					{
						while (reader.Read())
						{
							var id = CAnchor.CreateNew(GetReaderString(0, clientId));
							string identity = GetReaderString(1, clientId);
							// Rows with an empty identityNode are skipped. The indexer adds a new
							// key if a returned identity is not among the prefilled ones.
							if (!string.IsNullOrEmpty(identity))
							{
								result[identity] = id;
							}
						}
						CloseReader(clientId);
					}
				}
			}
			catch (Exception e)
			{
				Lanlara.LogRoute.Log.Write(e);
			}
			return result;
		}

        /// <summary>
        /// Stores one checksum row per fileName by deleting any existing row and then inserting the
        /// new one, both in parentTransaction with a timeout value of 30. Errors are logged and not
        /// rethrown, so the caller cannot tell whether the save failed.
        /// </summary>
        public void SaveFileChecksum(string fileName, string checksum, Guid parentTransaction, Guid clientId)
        {
            CheckConnectedClient(clientId);

            lock (connectionsOdbc[clientId])
            {
                try
                {
                    const int timeout = 30;
                    var tableName = "FileChecksumTable";
                    {
                        var strQuery = string.Format("DELETE FROM {0} WHERE fileName = ?", tableName);
                        Execute(strQuery, new List<string> {fileName}, clientId, parentTransaction, timeout);
                    }

                    string strQuerySql;
                    strQuerySql = string.Format("INSERT INTO {0} ( fileName, checksum ) VALUES ( ?, ?) ", tableName);
                    Execute(strQuerySql,
                            new List<string> {fileName, checksum},
                            clientId, parentTransaction, timeout);
                }
                catch (Exception e)
                {
                    Lanlara.LogRoute.Log.Write(e);
                }
            }
        }

        /// <summary>
        /// Returns the stored checksum for fileName. It returns "" when the column is DBNull, and
        /// null when there is no row or the query fails.
        /// </summary>
        public string LoadFileChecksum(string fileName, Guid parentTransaction, Guid clientId)
        {
            CheckConnectedClient(clientId);
            
            string fileCheckSum = null;

            lock (connectionsOdbc[clientId])
            {
                try
                {
                    var tableName = "FileChecksumTable";

                    var strQuery = string.Format("SELECT checksum FROM {0} WHERE fileName=?", tableName);

                    using (var reader = GetData(strQuery, new List<string> { fileName }, parentTransaction, clientId))
                    {
                        try
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // Only the first row is read; a DBNull or null value becomes
                                    // "".
                                    fileCheckSum = !IsReaderDBNull(0, clientId) ? (GetReaderString(0, clientId) ?? "") : ("");
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            CloseReader(clientId);
                        }
                    }
                }
                catch (Exception e)
                {
                    Lanlara.LogRoute.Log.Write(e);
                }
            }

            return fileCheckSum;
        }

        /// <summary>
        /// Returns name, user, creation date and size for fileName from FilesTable, or null when
        /// there is no row.
        /// </summary>
        public ConfigFileInfo GetFile(string fileName, Guid clientId)
        {
            CheckConnectedClient(clientId);

            ConfigFileInfo result = null;

            lock (connectionsOdbc[clientId])
            {
                IDataReader reader;
                var tableName = "FilesTable";
                string strQuery;
                try
                {
                    strQuery = string.Format("SELECT fileName, userName, creationDate, fileSize FROM {0} WHERE fileName = ?",
                                             tableName);
                    // If the four-column query throws, the catch block retries with only fileName.
                    // Errors in that retry are not caught.
                    reader = GetData(strQuery, new List<string> { fileName }, Guid.Empty, clientId);
                }
                catch
                {
                    strQuery = string.Format("SELECT fileName FROM {0} WHERE fileName = ?", tableName);
                    reader = GetData(strQuery, new List<string> { fileName }, Guid.Empty, clientId);
                }

                try
                {
                    // Every row overwrites result, so the last matching row is the one returned.
                    while (reader.Read())
                    {
                        result = new ConfigFileInfo { fileName = GetReaderString(0, clientId) };
                        // Fewer than four fields means the fallback query ran, so only fileName is
                        // set.
                        if (reader.FieldCount >= 4)
                        {
                            result.userName = IsReaderDBNull(1, clientId) ? "" : GetReaderString(1, clientId);
                            // A DBNull creation date is replaced with the current local time.
                            result.creationDate = IsReaderDBNull(2, clientId)
                                                      ? DateTime.Now
                                                      : GetReaderDateTime(2, clientId);
                            result.fileSize = GetReaderInt32WithCheckDBNull(3, clientId);
                        }
                    }
                }
                finally
                {
                    // This reader is closed directly with reader.Close, not with CloseReader.
                    reader.Close();
                }
            }

            return result;
        }
        #region DBType

        /// <summary>
        /// Reads the stored file under a fixed key and parses its ASCII text as a DatabaseType
        /// name, ignoring case. A missing or empty file leaves Xml. Text that does not parse makes
        /// TryParse set result to default(DatabaseType).
        /// </summary>
        private DatabaseType GetDatabaseType(Guid clientId)
        {
            var result = DatabaseType.Xml;
            try
            {
                var stringArray = LoadFile("{D67B38F6-F481-4356-A30F-2074C87185E9}", clientId);
                if (stringArray != null && stringArray.Length > 0)
                {
                    Enum.TryParse(Encoding.ASCII.GetString(stringArray), true, out result);
                }
            }
            catch (Exception e)
            {
                Lanlara.LogRoute.Log.Write(e);
            }
            // The chosen type is always logged at Trace level, including when an exception
            // occurred.
            Lanlara.LogRoute.Log.Write("DatabaseType: " + result, Lanlara.LogRoute.Log.LogLevel.Trace);
            return result;
        }
        #endregion

        #region LinkTable
        /// <summary>
        /// Replaces every link row for Id1: all old rows are deleted, then one row is inserted per
        /// Id2 with sequenceNumber set to its position. It returns 1 on success and 0 after logging
        /// any exception.
        /// </summary>
        public int SaveLinksTable(LinkInfo links, Guid transaction, Guid clientId)
        {
            try
            {
                Execute(string.Format("DELETE FROM {0} WHERE id1 = ?", links.LinksTableName),
                        new List<CAnchor> {links.Id1}, clientId, transaction, 30);
                
                // Rows are inserted one at a time when there is at most one target, on MS Access,
                // or when multi-insert is turned off. Otherwise the rows are batched into
                // multi-row inserts.
                if (links.Id2.Count <= 1 || IsMSAccess(clientId) || !IsUseMultiInsert)
                {
                    int i = 0;
                    foreach (var id2 in links.Id2)
                    {
                        // The sequence number goes into the SQL text as a number, and the two ids
                        // are sent as parameters. Id2 = [X, Y] gives the rows (Id1, X, 0) and
                        // (Id1, Y, 1).
                        var strQuery = String.Format("INSERT INTO {0} ( id1, id2, sequenceNumber ) VALUES ( ?, ?, {1})",
                                                     links.LinksTableName, i);
                        Execute(strQuery, new List<CAnchor> {links.Id1, id2}, clientId, transaction, 30);

                        i++;
                    }
                }
                else
                {
                    // Builds a flat list of string triples in column order (id1, id2,
                    // sequenceNumber); InsertValuesAndParameters relies on that order.
                    var parameters = new List<string>();
                    int j = 0;
                    foreach (var id2 in links.Id2)
                    {
                        parameters.AddRange(new List<string>
                                              {
                                                  links.Id1.ToString(),
                                                  id2.ToString(),
                                                  j.ToString()
                                              });
                        j++;
                    }
                    bool isOracle = IsOracle(clientId);
                    var columnNames = new List<string> {"id1", "id2", "sequenceNumber"};
                    // Splits the rows into insert statements that stay within MaxSQLQueryLength,
                    // and takes the Oracle flag into account when building them.
                    var queryParametersClass = new InsertValuesAndParameters(columnNames, parameters, MaxSQLQueryLength,
                        links.LinksTableName, isOracle);
                    while (queryParametersClass.MoveNext())
                    {
                        Execute(queryParametersClass.CurrentQuery, queryParametersClass.CurrentBlock, clientId, transaction, 30);
                    }
                }
            }
            catch (Exception e)
            {
                Lanlara.LogRoute.Log.Write(e);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Combines the results with bitwise AND, so the result is 1 only if every call returned 1.
        /// Later items are still saved after one fails, and an empty list gives 1.
        /// </summary>
        public int SaveLinksTable(List<LinksInfo> links, Guid transaction, Guid clientId)
        {
            int result = 1;
            foreach (var linksInfo in links)
            {
                result &= SaveLinksTable(linksInfo, transaction, clientId);
            }
            return result;
        }

        /// <summary>
        /// Saves each entry of links.Links through the single-entry overload and ANDs the results
        /// the same way.
        /// </summary>
        public int SaveLinksTable(LinksInfo links, Guid transaction, Guid clientId)
        {
            int result = 1;
            foreach (var linkInfo in links.Links)
            {
                result &= SaveLinksTable(linkInfo, transaction, clientId);
            }
            return result;
        }
        #endregion
    }
}
