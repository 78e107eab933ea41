/*
 * Loads configuration records from per-dictionary tables and reads the stored schema text. Records
 * can be loaded singly, in batches of ids, or through a link table. Batch and single-record reads
 * first learn each record's recordVersion, then look in the shared cache keyed by table, id,
 * version and the client connection's connection-string hash; only misses go back to the database
 * for the full row, and freshly read rows are written back into that cache. Records come in one of
 * two shapes: a single xmlData text, or named columns, chosen by GetIsStoreAsXml and by whether a
 * column list is given. The methods that query record tables lock the client's entry in
 * connectionsOdbc and pass each reader to CloseReader before the next query on that client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;

using Lanlara.Xml;
using Lanlara.LogRoute;

namespace Lanlara.DB
{
	public partial class DatabaseConnection : MarshalByRefObject, IDisposable
	{
		#region IDatabaseConnection Members

		/// <summary>
		/// Loads the records whose ids are in filteredNodes, splitting the ids into blocks bounded
		/// by MaxSQLQueryLength and concatenating each block's records in the order the blocks are
		/// visited. A null columns list, or a client set to store XML, selects the xmlData path;
		/// otherwise the named columns are selected. Any exception, including one from a null
		/// filteredNodes, is logged and yields an empty list; a block whose loader returns null is
		/// skipped while the other blocks are kept.
		/// </summary>
		public List<ConfigDBRecord> LoadNodes(string nodeDictionaryName, List<CAnchor> filteredNodes,
									   List<string> columns, Guid clientId)
		{
			// Starts non-null so a failure before any block is read still returns an empty list.
			List<ConfigDBRecord> result = new List<ConfigDBRecord>();

			try
			{
                // PostgreSQL and Oracle get bare column names; other providers get them wrapped in
                // square brackets, e.g. a name x from GetColumnName becomes [x].
                string format = IsPostGre(clientId) || IsOracle(clientId) ? "{0}" : "[{0}]";

                // Sized to the number of requested ids; ids that have no row simply add nothing.
                result = new List<ConfigDBRecord>(filteredNodes.Count);

                // Each MoveNext advances to the next block of ids; the loaders put
                // CurrentParameters into the IN (...) text and pass CurrentBlock to GetData
                // alongside it.
                WhereConditionsAndParameters parameters = new WhereConditionsAndParameters(filteredNodes, MaxSQLQueryLength);

                while (parameters.MoveNext())
                {
                    List<ConfigDBRecord> records;

                    // Both loaders are called with no ORDER BY and with Guid.Empty as the
                    // transaction.
                    if (GetIsStoreAsXml(clientId) || columns == null)
                    {
                        records = LoadNodesXml(parameters, null, nodeDictionaryName, Guid.Empty, clientId);
                    }
                    else
                    {
                        // The list has no leading comma because LoadNodesNonXml places it after
                        // its own fixed columns; an empty columns list leaves it empty and only
                        // the fixed columns are selected. Example: columns x and y on SQL Server
                        // give "[x], [y]".
                        StringBuilder sb = new StringBuilder();
                        int i = 0;

                        foreach (string columnName in columns)
                        {
                            sb.AppendFormat(format, DatabaseUtil.GetColumnName(columnName));

                            // A separator follows every name except the last.
                            if (i < columns.Count - 1)
                            {
                                sb.Append(", ");
                            }

                            i++;
                        }

                        // The columns list goes along too, because second-pass values are matched
                        // to names by walking this same list in this same order.
                        records = LoadNodesNonXml(parameters, sb.ToString(), null, columns, nodeDictionaryName,
                          Guid.Empty, clientId);
                    }

                    // Null means that block's loader caught and logged an error; its ids are left
                    // out while other blocks still contribute.
                    if (records != null)
                    {
                        result.AddRange(records);
                    }

                }
			}
			catch (Exception x)
			{
				Log.Write(x);
				// Discards records gathered from earlier blocks, so an exception raised here
				// leaves the caller an empty list rather than a partial one.
				result.Clear();
			}

			return result;
		}

		/// <summary>
		/// Loads one block of records in two passes: the first reads only id and recordVersion so
		/// cached XML can be reused, the second fetches full rows only for ids whose cache entry is
		/// absent or has no xmlData. Result order follows the first query, including its optional
		/// ORDER BY; second-pass rows are placed by index, so their arrival order does not matter.
		/// Returns null after logging if anything throws.
		/// </summary>
		private List<ConfigDBRecord> LoadNodesXml(WhereConditionsAndParameters conditions, string orderBy,
           string dictionaryName, Guid transaction, Guid clientId)
		{
            CheckConnectedClient(clientId);

			List<ConfigDBRecord> result = new List<ConfigDBRecord>(512);
			string tableName = DatabaseUtil.GetTableName(dictionaryName);

			// Locking the client's connection entry serializes this method with the other loaders
			// that lock the same object, so their queries and CloseReader calls on that client do
			// not interleave.
			lock (connectionsOdbc[clientId])
			{
				try
				{
					// Holds the ids served from the cache; the final loop uses it to skip them so
					// they are neither extended nor re-cached.
					HashSet<CAnchor> recordsToAdd = new HashSet<CAnchor>();

					string sqlString = String.Format("SELECT id, recordVersion FROM {0} WHERE id IN ({1})",
															  tableName, conditions.CurrentParameters);

					if (!String.IsNullOrEmpty(orderBy))
						sqlString += String.Format(" ORDER BY {0}", orderBy);

					List<CAnchor> xmlColumnAnchors = new List<CAnchor>();
					// Maps each id needing a second fetch to its position in result; assigned
					// through the indexer, so a repeated id just points to its later position.
					Dictionary<CAnchor, int> xmlColumnIndexesInResult = new Dictionary<CAnchor, int>();
					using (DbDataReader reader = GetData(sqlString, conditions.CurrentBlock, transaction, clientId))
					{
						int currentRecord = 0;
						while (reader.Read())
						{
							CAnchor recordId = CAnchor.CreateNew(GetReaderString(0, clientId));
							int recordVersKey = GetReaderInt32WithCheckDBNull(1, clientId);

							ConfigDBRecord record;
							// A hit needs the same table, id, recordVersion and connection-string
							// hash, so a record whose version changed in the database misses and
							// is reloaded.
							RecordsCache.CachedRecordInfo cachedRecordInfo =
								 cache.Get(tableName, recordId, recordVersKey, connectionsOdbc[clientId].connectionStringHash);

							// An entry without xmlData, such as one stored by the column loaders,
							// which cache null XML, counts as a miss here.
							if (cachedRecordInfo == null || cachedRecordInfo.xmlData == null)
							{
								// Placeholder with only id, version and table; the second pass
								// fills in the remaining fields in place.
								record = new ConfigDBRecord
												{
													Id = recordId,
													version = recordVersKey,
													tableName = tableName,
												};

								// currentRecord equals the index this record is about to receive,
								// because every row is added to result exactly once below.
								xmlColumnIndexesInResult[recordId] = currentRecord;
								xmlColumnAnchors.Add(recordId);
							}
							else
							{
								record = new ConfigDBRecord
												{
													Id = recordId,
													favorite = cachedRecordInfo.isFavorite,
													version = recordVersKey,
													xml = cachedRecordInfo.xmlData,
													tableName = tableName,
													identity = cachedRecordInfo.identity,
													creationDate = cachedRecordInfo.creationDate,
												};
								recordsToAdd.Add(recordId);
							}

							currentRecord++;
							result.Add(record);
						}

						// Called before the second query is issued on the same client.
						CloseReader(clientId);
					}

					if (xmlColumnAnchors.Count > 0)
					{
						// With Int32.MaxValue as the limit, a single MoveNext is taken to cover
						// every missing id, so all misses are fetched in one query.
						WhereConditionsAndParameters xmlParameters = new WhereConditionsAndParameters(xmlColumnAnchors, Int32.MaxValue);
						xmlParameters.MoveNext();

						string fields = "id, creationDate, modificationDate, userName, identityNode, favorite, xmlData";
						sqlString = String.Format("SELECT {0} FROM {1} WHERE id IN ({2})",
															fields, tableName, xmlParameters.CurrentParameters);

						// With blob storage, xmlData is read through GetBLOBAsString and is
						// complete as read; otherwise it is read as a string that may hold only
						// the first part of a longer value.
						bool isWorkWithBlobs = GetIsWorkWithBlobs(clientId);
						using (DbDataReader reader = GetData(sqlString, xmlParameters.CurrentBlock, transaction, clientId))
						{
							// One 65535-byte buffer is reused for every row of this reader instead
							// of being allocated per row.
							byte[] buffer = new byte[65535];

							while (reader.Read())
							{
								CAnchor recordId = CAnchor.CreateNew(GetReaderString(0, clientId));
								// The lookup finds the placeholder made in the first pass; an id
								// not seen there would throw KeyNotFoundException and end in the
								// catch below.
								ConfigDBRecord record = result[xmlColumnIndexesInResult[recordId]];
								record.creationDate = GetReaderStringAsDateTime(1, clientId);
								record.modificationDate = GetReaderStringAsDateTime(2, clientId);
								record.userName = GetReaderString(3, clientId);
								record.identity = GetReaderString(4, clientId);
								// Any favorite value other than 1 reads as false.
								record.favorite = GetReaderInt32WithCheckDBNull(5, clientId) == 1;
								record.xml = isWorkWithBlobs ? GetBLOBAsString(6, clientId, buffer): GetReaderString(6, clientId);

								// Blob rows are already complete, so they are cached at once;
								// varchar rows are cached only after any remainder is appended
								// below.
								if (isWorkWithBlobs)
								{
									cache.Add(tableName,
											  recordId,
											  record.identity,
											  record.xml,
											  record.favorite,
											  record.version,
											  null,
											  null,
											  record.creationDate,
											  connectionsOdbc[clientId].connectionStringHash);   
								}
							}

							CloseReader(clientId);
						}

						if (!isWorkWithBlobs)
						{
							//grab remaining xml
							foreach (ConfigDBRecord record in result)
							{
								// Skips cache hits; every first-pass miss is finished and cached
								// here.
								if (!recordsToAdd.Contains(record.Id))
								{
									// A value exactly MaxVarCharPart characters long is taken as
									// cut off at the varchar limit, and the text from
									// LoadNodeVarchar is appended; a shorter value is taken as
									// complete.
									if (record.xml != null && record.xml.Length == DatabaseUtil.MaxVarCharPart)
									{
										record.xml += LoadNodeVarchar(tableName, record.Id, clientId);
									}

									cache.Add(tableName,
											  record.Id,
											  record.identity,
											  record.xml,
											  record.favorite,
											  record.version,
											  null,
											  null,
											  record.creationDate,
											  connectionsOdbc[clientId].connectionStringHash);
								}
							}
						}

					}
				}
				catch (Exception x)
				{
					Log.Write(x);
					// Null rather than an empty list signals failure; LoadNodes skips a null
					// block.
					result = null;
				}
			}

			return result;
		}

        /// <summary>
        /// Column-mode counterpart of LoadNodesXml with the same two passes, but a cache hit needs
        /// stored columns rather than xmlData, and hits also bring a copy of the cached linked
        /// records. columnsString must name the same columns in the same order as columns, because
        /// second-pass values are read from ordinal 6 onward by walking columns. Misses are cached
        /// with null XML plus their columns and linked records; failure is logged and returns null.
        /// </summary>
        private List<ConfigDBRecord> LoadNodesNonXml(WhereConditionsAndParameters conditions, string columnsString,
           string orderBy, List<string> columns, string dictionaryName, Guid transaction, Guid clientId)
		{
            CheckConnectedClient(clientId);

            List<ConfigDBRecord> result = new List<ConfigDBRecord>(512);
            string tableName = DatabaseUtil.GetTableName(dictionaryName);

            // Same per-client lock as LoadNodesXml.
            lock (connectionsOdbc[clientId])
            {
                try
                {
                    HashSet<CAnchor> recordsToAdd = new HashSet<CAnchor>();

                    string sqlString = String.Format("SELECT id, recordVersion FROM {0} WHERE id IN ({1})",
                                                              tableName, conditions.CurrentParameters);

                    if (!String.IsNullOrEmpty(orderBy))
                        sqlString += String.Format(" ORDER BY {0}", orderBy);

                    List<CAnchor> xmlColumnAnchors = new List<CAnchor>();
                    Dictionary<CAnchor, int> xmlColumnIndexesInResult = new Dictionary<CAnchor, int>();

                    using (DbDataReader reader = GetData(sqlString, conditions.CurrentBlock, transaction, clientId))
                    {
                        int currentRecord = 0;
                        while (reader.Read())
                        {
                            CAnchor recordId = CAnchor.CreateNew(GetReaderString(0, clientId));
                            int recordVersKey = GetReaderInt32WithCheckDBNull(1, clientId);

                            ConfigDBRecord record;

                            // Пробуем получить запись из кэша
                            RecordsCache.CachedRecordInfo cachedRecordInfo = cache.Get(tableName, recordId, recordVersKey,
                                                                 connectionsOdbc[clientId].connectionStringHash);

                            if (cachedRecordInfo == null || cachedRecordInfo.columns == null)
                            {
                                // запись в кэше не найдена - надо её извлечь из БД
                                // будем её добавлять в кэш после выборки
                                record = new ConfigDBRecord
                                            {
                                                Id = recordId,
                                                version = recordVersKey,
                                                tableName = tableName,
                                            };
                                // Dictionary.Add throws ArgumentException on a repeated id, which
                                // the catch below turns into a null result.
                                xmlColumnIndexesInResult.Add(recordId, currentRecord);
                                xmlColumnAnchors.Add(recordId);
                            }
                            else
                            {
                                // запись в кэше найдена - получим её оттуда

                                // создадим и запакуем результирующую запись
                                record = new ConfigDBRecord
                                            {
                                                Id = recordId,
                                                favorite = cachedRecordInfo.isFavorite,
                                                version = recordVersKey,
                                                tableName = tableName,
                                                identity = cachedRecordInfo.identity,
                                                creationDate = cachedRecordInfo.creationDate,
                                                linkedRecords = cachedRecordInfo.linkedRecords != null ? new Dictionary<string, List<ConfigDBRecordBase>>(cachedRecordInfo.linkedRecords.Count) : null,
                                            };
                                // Each linked list is copied into a new List, so changing the
                                // returned record's lists leaves the cached lists alone; the list
                                // elements themselves are shared.
                                if (cachedRecordInfo.linkedRecords != null)
                                {
                                    foreach (KeyValuePair<string, List<ConfigDBRecordBase>> pair in cachedRecordInfo.linkedRecords)
                                    {
                                        record.linkedRecords.Add(pair.Key, new List<ConfigDBRecordBase>(pair.Value));
                                    }
                                }
                                // Columns come from the cache entry, and the id is marked so the
                                // final loop neither extends nor re-caches this record.
                                Lanlara.Xml.Util.AddRange(record.columns, cachedRecordInfo.columns);
                                recordsToAdd.Add(recordId);
                            }

                            currentRecord++;
                            result.Add(record);
                        }

                        CloseReader(clientId);
                    }

                    // Only misses trigger the second query; when every id was cached, the cached
                    // copies are returned without further database work.
                    if (xmlColumnIndexesInResult.Count > 0)
                    {
                        WhereConditionsAndParameters xmlParameters = new WhereConditionsAndParameters(xmlColumnAnchors, Int32.MaxValue);
                        xmlParameters.MoveNext();

                        // columnsString is placed after "favorite, ", so it must not begin with a
                        // comma; when it is empty only the six fixed columns are read.
                        if (!String.IsNullOrEmpty(columnsString))
                            sqlString = String.Format("SELECT id, creationDate, modificationDate, userName, identityNode, favorite, {0} FROM {1} WHERE id IN ({2})",
                                                                columnsString, tableName, xmlParameters.CurrentParameters);
                        else
                            sqlString = String.Format("SELECT id, creationDate, modificationDate, userName, identityNode, favorite FROM {0} WHERE id IN ({1})",
                                                              tableName, xmlParameters.CurrentParameters);

                        // This ORDER BY does not change result order, which the first pass already
                        // fixed; rows are placed by index.
                        if (!String.IsNullOrEmpty(orderBy))
                            sqlString += String.Format(" ORDER BY {0}", orderBy);

                        using (DbDataReader reader = GetData(sqlString, xmlParameters.CurrentBlock, transaction, clientId))
                        {
                            while (reader.Read())
                            {
                                CAnchor recordId = CAnchor.CreateNew(GetReaderString(0, clientId));
                                ConfigDBRecord record = result[xmlColumnIndexesInResult[recordId]];
                                record.creationDate = GetReaderStringAsDateTime(1, clientId);
                                record.modificationDate = GetReaderStringAsDateTime(2, clientId);
                                record.userName = GetReaderString(3, clientId);
                                record.identity = GetReaderString(4, clientId);
                                record.favorite = GetReaderInt32WithCheckDBNull(5, clientId) == 1;

                                int pos = 6;

                                // Ordinal 6 is the first requested column, so with columns [a, b]
                                // the value of a is read at 6 and b at 7.
                                foreach (string columnName in columns)
                                {
                                    record.columns[columnName] = GetReaderString(pos, clientId);

                                    pos++;
                                }

                            }

                            CloseReader(clientId);
                        }

                        //grab remaining columns and cache
                        foreach (ConfigDBRecord record in result)
                        {
                            if (recordsToAdd.Contains(record.Id))
                                continue;

                            // Continuations are collected first and appended after the loop, so
                            // record.columns is not modified while it is being enumerated.
                            Dictionary<string, StringBuilder> xmlColumns = new Dictionary<string, StringBuilder>();

                            foreach (KeyValuePair<string, string> pair in record.columns)
                            {
                                if (pair.Value != null && pair.Value.Length == DatabaseUtil.MaxVarCharPart)
                                {
                                    // The overflow lookup is keyed by the table name
                                    // DatabaseUtil.GetTableName derives from the column name, not
                                    // by this record's table.
                                    xmlColumns.Add(pair.Key, LoadNodeVarchar(DatabaseUtil.GetTableName(pair.Key), record.Id, clientId));
                                }
                            }

                            foreach (KeyValuePair<string, StringBuilder> pair in xmlColumns)
                                record.columns[pair.Key] += pair.Value;

                            // XML is cached as null in column mode; the entry carries the final
                            // columns and linked records instead.
                            cache.Add(tableName,
                                      record.Id,
                                      record.identity,
                                      null,
                                      record.favorite,
                                      record.version,
                                      record.columns,
                                      record.linkedRecords,
                                      record.creationDate,
                                      connectionsOdbc[clientId].connectionStringHash);                                  
                        }
                    }
                }
                catch (Exception x)
                {
                    Log.Write(x);
                    result = null;
                }
            }

            return result;
        }

		/// <summary>
		/// Reads the schema text from SchemaTable: the row whose id is the empty anchor, or the row
		/// with id "1" when loadPreprocessedSchema is true. The reader only shows that the row
		/// exists; the text itself comes from LoadXmlDataHelper at ordinal 0. A missing row or a
		/// logged exception gives null.
		/// </summary>
		public string LoadSchemaAsString(bool loadPreprocessedSchema, Guid clientId)
		{
			string result = null;

			try
			{
				if (!loadPreprocessedSchema)
				{
					using (DbDataReader reader = GetData(String.Format("SELECT xmlData FROM {0} WHERE id = ?",
						"SchemaTable"),
						new CAnchor[1] { CAnchor.Empty() }, Guid.Empty, clientId))
					{
						try
						{
							// The loop with break acts as an if: at most the first row is used.
							while (reader.Read())
							{
								result = LoadXmlDataHelper("SchemaTable", CAnchor.Empty(), 0, clientId);
								break;
							}
						}
						finally
						{
							// In finally, so CloseReader runs even when LoadXmlDataHelper throws.
							CloseReader(clientId);
						}
					}
				}
				else
				{
					// Id "1" selects the preprocessed schema row; the plain schema uses the empty
					// anchor.
					CAnchor idPreproc = CAnchor.CreateNew("1");

					using (DbDataReader reader = GetData(String.Format("SELECT xmlData FROM {0} WHERE id = ?",
                        "SchemaTable"),
                        new CAnchor[1] { idPreproc }, Guid.Empty, clientId))
					{
						try
						{
							while (reader.Read())
							{
								result = LoadXmlDataHelper("SchemaTable", idPreproc, 0, clientId);
								break;
							}
						}
						finally
						{
							CloseReader(clientId);
						}
					}

				}
				 
			}
			catch (Exception x)
			{
				Log.Write(x);
			}

			return result;
		}

        /// <summary>
        /// Chooses the schema row automatically: when the base row with the empty anchor exists,
        /// the row with id "1" is preferred and isPreprocessed becomes true once it is read;
        /// otherwise the base row is read. When the base row is missing nothing is read, and the
        /// result is null with isPreprocessed false even if row "1" exists.
        /// </summary>
        public string LoadSchemaAsString(out bool isPreprocessed, Guid clientId)
        {
            string result = null;
            // Set before the try so the out parameter has a value even when an exception is
            // logged.
            isPreprocessed = false;
            try
            {
                // CheckRecordId tests that the row exists before any reader is opened.
                if (CheckRecordId("SchemaTable", CAnchor.Empty(), Guid.Empty, clientId))
                {
                    CAnchor idPreproc = CAnchor.CreateNew("1");
                    if (CheckRecordId("SchemaTable", idPreproc, Guid.Empty, clientId))
                    {
                        using (DbDataReader reader = GetData(String.Format("SELECT xmlData FROM {0} WHERE id = ?",
                            "SchemaTable"),
                            new CAnchor[1] { idPreproc }, Guid.Empty, clientId))
                        {
                            try
                            {
                                while (reader.Read())
                                {
                                    result = LoadXmlDataHelper("SchemaTable", idPreproc, 0, clientId);
                                    isPreprocessed = true;
                                    break;
                                }
                            }
                            finally
                            {
                                CloseReader(clientId);
                            }
                        }
                    }
                    else
                    {
                        using (DbDataReader reader = GetData(String.Format("SELECT xmlData FROM {0} WHERE id = ?",
                            "SchemaTable"),
                            new CAnchor[1] { CAnchor.Empty() }, Guid.Empty, clientId))
                        {
                            try
                            {
                                while (reader.Read())
                                {
                                    result = LoadXmlDataHelper("SchemaTable", CAnchor.Empty(), 0, clientId);
                                    break;
                                }
                            }
                            finally
                            {
                                CloseReader(clientId);
                            }
                        }
                    }
                }

            }
            catch (Exception x)
            {
                Log.Write(x);
            }

            return result;
        }

		/// <summary>
		/// Passes no column list, so this always takes the XML path.
		/// </summary>
		public ConfigDBRecord LoadNode(string dictionaryName, CAnchor id, Guid clientId)
		{
			return LoadNode(dictionaryName, id, null, clientId);
		}

        /// <summary>
        /// Routes to the XML loader when the client stores XML or no column list is given,
        /// otherwise to the column loader. Unlike the batch loaders, the single-record paths have
        /// no catch, so database errors reach the caller.
        /// </summary>
        public ConfigDBRecord LoadNode(string dictionaryName, CAnchor id, List<string> columns, Guid clientId)
        {
            if (GetIsStoreAsXml(clientId) || columns == null)
            {
				return LoadNodeXml(dictionaryName, id, clientId);
            }

            return LoadNodeNonXml(dictionaryName, id, columns, clientId);
		}

        #region Private methods

		/// <summary>
		/// Reads one record's fields in a single query, then takes identity, creation date,
		/// favorite and XML from the cache when an entry for the current version exists. A miss, or
		/// a hit without xmlData, loads the XML through LoadXmlDataHelper and stores it in the
		/// cache. Returns null when no row has the id.
		/// </summary>
		private ConfigDBRecord LoadNodeXml(string dictionaryName, CAnchor id, Guid clientId)
		{
            CheckConnectedClient(clientId);

			string tableName = DatabaseUtil.GetTableName(dictionaryName);
			ConfigDBRecord configRecord = null;

			lock (connectionsOdbc[clientId])
			{
				// Ordinals: 0 recordVersion, 1 modificationDate, 2 userName, 3 identityNode, 4
				// creationDate, 5 favorite, 6 xmlData.
				using (DbDataReader reader = GetData(String.Format("SELECT recordVersion, modificationDate, userName, identityNode, creationDate, favorite, xmlData FROM {0} WHERE id = ?", tableName),
					new CAnchor[1] { id }, Guid.Empty, clientId))
				{
					try
					{
						if (reader.Read())
						{
							int recordVersKey = GetReaderInt32WithCheckDBNull(0, clientId);

							// modificationDate and userName always come from the row; only the
							// remaining fields may come from the cache.
							configRecord = new ConfigDBRecord
											{
												Id = id,
												tableName = tableName,
												modificationDate = GetReaderStringAsDateTime(1, clientId),
												userName = GetReaderString(2, clientId),
											};

							RecordsCache.CachedRecordInfo cachedRecordInfo = cache.Get(tableName, id, recordVersKey,
								connectionsOdbc[clientId].connectionStringHash);
							// On a hit, the cached identity and creation date are used unless
							// unset (null, or DateTime.MinValue), in which case the row's values
							// fill in; favorite always comes from the cache.
							if (cachedRecordInfo != null)
							{
								configRecord.identity = cachedRecordInfo.identity ?? GetReaderString(3, clientId);
								configRecord.creationDate = cachedRecordInfo.creationDate != DateTime.MinValue ? cachedRecordInfo.creationDate : GetReaderStringAsDateTime(4, clientId);
								configRecord.favorite = cachedRecordInfo.isFavorite;

								if (cachedRecordInfo.xmlData == null)
								{
									// Ordinal 6 is xmlData; the loaded text is cached under this
									// version so a later call can take it from the cache.
									configRecord.xml = LoadXmlDataHelper(tableName, id, 6, clientId);
									cache.Add(tableName,
											  id,
											  configRecord.identity,
											  configRecord.xml,
											  configRecord.favorite,
											  recordVersKey,
											  null,
											  null,
											  configRecord.creationDate,
											  connectionsOdbc[clientId].connectionStringHash);
								}
								else
								{
									configRecord.xml = cachedRecordInfo.xmlData;
								}
							}
							else
							{
								configRecord.identity = GetReaderString(3, clientId);
								configRecord.creationDate = GetReaderStringAsDateTime(4, clientId);
								configRecord.favorite = GetReaderInt32WithCheckDBNull(5, clientId) == 1;
								configRecord.xml = LoadXmlDataHelper(tableName, id, 6, clientId);
								cache.Add(tableName,
										  id,
										  configRecord.identity,
										  configRecord.xml,
										  configRecord.favorite,
										  recordVersKey,
										  null,
										  null,
										  configRecord.creationDate,
										  connectionsOdbc[clientId].connectionStringHash);
							}
						}
					}
					finally
					{
						// In finally, so CloseReader runs even when a read or cache call throws.
						CloseReader(clientId);
					}
				}
			}
			return configRecord;
		}

        /// <summary>
        /// Column-mode single-record loader: one query returns the fixed fields plus the requested
        /// columns, and a cache hit with stored columns supplies the column values instead of the
        /// row. Columns not taken from the cache are extended past the varchar limit and the record
        /// is cached. A missing row yields null and nothing is cached.
        /// </summary>
        private ConfigDBRecord LoadNodeNonXml(string dictionaryName, CAnchor id, List<string> columns, Guid clientId)
        {
            string tableName = DatabaseUtil.GetTableName(dictionaryName);
            ConfigDBRecord configRecord = null;
            StringBuilder sbColumns = new StringBuilder();

            // The list starts with ", " because the query places it directly after favorite; e.g.
            // columns x and y on SQL Server give ", [x], [y]". With no columns it stays empty and
            // only the six fixed fields are selected.
            if (columns.Count > 0)
            {
                sbColumns.Append(", ");

                int i = 0;

                string format = IsPostGre(clientId) || IsOracle(clientId) ? "{0}" : "[{0}]";

                foreach (string columnName in columns)
                {
                    sbColumns.AppendFormat(format, DatabaseUtil.GetColumnName(columnName));
                    if (i < columns.Count - 1)
                    {
                        sbColumns.Append(", ");
                    }
                    i++;
                }
            }

            lock (connectionsOdbc[clientId])
            {
                // Declared outside the using so the version is still available for the cache.Add
                // after the reader is closed.
                int recordVersKey = 0;
                // Set only when columns come from a cache hit; it makes the method skip overflow
                // loading and re-caching.
                bool columnsFromCache = false;

                using (DbDataReader reader = GetData(String.Format("SELECT recordVersion, modificationDate, userName, identityNode, creationDate, favorite {0} FROM {1} WHERE id = ?", sbColumns, tableName),
                    new CAnchor[1] { id }, Guid.Empty, clientId))
	            {
                    try
                    {
                        if (reader.Read())
                        {
                            recordVersKey = GetReaderInt32WithCheckDBNull(0, clientId);

                            configRecord = new ConfigDBRecord
                                            {
                                                Id = id,
                                                tableName = tableName,
                                                modificationDate = GetReaderStringAsDateTime(1, clientId),
                                                userName = GetReaderString(2, clientId),
                                            };

                            RecordsCache.CachedRecordInfo cachedRecordInfo = cache.Get(tableName, id, recordVersKey, connectionsOdbc[clientId].connectionStringHash);
                            // Hit handling for identity, creation date and favorite matches
                            // LoadNodeXml; only the source of the columns differs.
                            if (cachedRecordInfo != null)
                            {
                                configRecord.identity = cachedRecordInfo.identity ?? GetReaderString(3, clientId);
                                configRecord.creationDate = cachedRecordInfo.creationDate != DateTime.MinValue ? cachedRecordInfo.creationDate : GetReaderStringAsDateTime(4, clientId);
                                configRecord.favorite = cachedRecordInfo.isFavorite;

                                // A hit without stored columns, such as an entry cached by the XML
                                // loaders, still reads column values from this row, from ordinal 6
                                // in the order of columns.
                                if (cachedRecordInfo.columns == null)
                                {
                                    int pos = 6;

                                    foreach (string columnName in columns)
                                    {
                                        configRecord.columns[columnName] = GetReaderString(pos, clientId);
                                        pos++;
                                    }
                                }
                                else
                                {
                                    columnsFromCache = true;
                                    Xml.Util.AddRange(configRecord.columns, cachedRecordInfo.columns);
                                }
                            }
                            else
                            {
                                configRecord.identity = GetReaderString(3, clientId);
                                configRecord.creationDate = GetReaderStringAsDateTime(4, clientId);
                                configRecord.favorite = GetReaderInt32WithCheckDBNull(5, clientId) == 1;

                                int pos = 6;

                                foreach (string columnName in columns)
                                {
                                    configRecord.columns[columnName] = GetReaderString(pos, clientId);
                                    pos++;
                                }
                            }
                        }
                    }
                    finally
                    {
                        CloseReader(clientId);
                    }

                }

                // Runs after the reader is closed but still under the lock, so the LoadNodeVarchar
                // queries start only once this query's reader is done.
                if (!columnsFromCache && configRecord != null)
                {
                    Dictionary<string, StringBuilder> xmlColumns = new Dictionary<string, StringBuilder>();

                    foreach (KeyValuePair<string, string> pair in configRecord.columns)
                    {
                        if (pair.Value != null && pair.Value.Length == DatabaseUtil.MaxVarCharPart)
                        {
                            xmlColumns.Add(pair.Key, LoadNodeVarchar(DatabaseUtil.GetTableName(pair.Key), configRecord.Id, clientId));
                        }
                    }

                    foreach (KeyValuePair<string, StringBuilder> pair in xmlColumns)
                        configRecord.columns[pair.Key] += pair.Value;

                    // Cached with null XML, the final column values and the record's
                    // linkedRecords.
                    cache.Add(tableName, id, configRecord.identity, null, configRecord.favorite, recordVersKey, configRecord.columns, configRecord.linkedRecords, configRecord.creationDate, connectionsOdbc[clientId].connectionStringHash);
                }

                return configRecord;
            }
		}

		/// <summary>
		/// Returns the dictionary2 records linked from anchor1 of dictionary1, in the link table's
		/// sequenceNumber order, each as a ConfigDBRecordBase with identity, favorite, creation
		/// date and the columns in columns2. The query joins the link table on id2 equal to the
		/// record id and filters on id1. Cached columns are reused when the version matches;
		/// otherwise the row's columns are read and the cache is updated. Errors propagate to the
		/// caller.
		/// </summary>
		public List<ConfigDBRecordBase> LoadNodesLinkedBy(string dictionary1, CAnchor anchor1, string dictionary2, List<string> columns2, Guid clientId)
		{
            List<ConfigDBRecordBase> result = new List<ConfigDBRecordBase>();
            string tableName1 = DatabaseUtil.GetTableName(dictionary1);
            string tableName2 = DatabaseUtil.GetTableName(dictionary2);
            string linksTableName = DatabaseUtil.GetTablesLinksTableName(tableName1, tableName2);            

            StringBuilder sbColumns = new StringBuilder();
            int i = 0;
            // Names here are not bracketed for any provider, and the list has no leading comma
            // because the query text supplies ", " before it.
            foreach (string columnName in columns2)
            {
                sbColumns.Append(DatabaseUtil.GetColumnName(columnName));
                if (i < columns2.Count - 1)
                {
                    sbColumns.Append(", ");
                }
                i++;
            }

            lock (connectionsOdbc[clientId])
            {
                // Ordinals: 0 id, 1 recordVersion, 2 identityNode, 3 favorite, 4 creationDate,
                // then columns2 from 5; this differs from the order in the single-record queries.
                using (DbDataReader reader = GetData(String.Format("SELECT id, recordVersion, identityNode, favorite, creationDate, {0} FROM {1} INNER JOIN {2} ON {1}.id={2}.id2 WHERE {2}.id1=? ORDER BY sequenceNumber",
                    sbColumns, tableName2, linksTableName), new CAnchor[1] { anchor1 }, Guid.Empty, clientId))
                {
                    try
                    {
                        while (reader.Read())
                        {
                            CAnchor recordId = CAnchor.CreateNew(GetReaderString(0, clientId));
                            int recordVersKey = GetReaderInt32WithCheckDBNull(1, clientId);

                            ConfigDBRecordBase configRecord = new ConfigDBRecordBase
                                                                {
                                                                    Id = recordId
                                                                };

                            RecordsCache.CachedRecordInfo cachedRecordInfo = cache.Get(tableName2, recordId, recordVersKey, connectionsOdbc[clientId].connectionStringHash);

                            // On a hit the cached identity, favorite and creation date are used,
                            // with the row filling in a null identity or a DateTime.MinValue date.
                            if (cachedRecordInfo != null)
                            {
                                configRecord.identity = cachedRecordInfo.identity ?? GetReaderString(2, clientId);
                                configRecord.favorite = cachedRecordInfo.isFavorite;
                                configRecord.creationDate = cachedRecordInfo.creationDate != DateTime.MinValue ? cachedRecordInfo.creationDate : GetReaderStringAsDateTime(4, clientId);

                                // A hit without stored columns reads them from ordinal 5 and
                                // re-caches the record so a later lookup finds them; e.g. columns2
                                // [a, b] reads a at 5 and b at 6.
                                if (cachedRecordInfo.columns == null)
                                {
                                    int pos = 5;

                                    foreach (string columnName in columns2)
                                    {
                                        configRecord.columns[columnName] = GetReaderString(pos, clientId);
                                        pos++;
                                    }

                                    cache.Add(tableName2, recordId, configRecord.identity, null, configRecord.favorite,
                                        recordVersKey, configRecord.columns, configRecord.linkedRecords,
                                        configRecord.creationDate, connectionsOdbc[clientId].connectionStringHash);
                                }
                                else
                                {
                                    Xml.Util.AddRange(configRecord.columns, cachedRecordInfo.columns);
                                }
                            }
                            else
                            {
                                configRecord.identity = GetReaderString(2, clientId);
                                configRecord.favorite = GetReaderInt32WithCheckDBNull(3, clientId) == 1;
                                configRecord.creationDate = GetReaderStringAsDateTime(4, clientId);

                                int pos = 5;

                                foreach (string columnName in columns2)
                                {
                                    configRecord.columns[columnName] = GetReaderString(pos, clientId);
                                    pos++;
                                }

                                // Column values are cached exactly as read from this row.
                                cache.Add(tableName2, recordId, configRecord.identity, null, configRecord.favorite, recordVersKey, configRecord.columns, configRecord.linkedRecords, configRecord.creationDate, connectionsOdbc[clientId].connectionStringHash);
                            }

                            result.Add(configRecord);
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

        #endregion

		#endregion
	}
}
