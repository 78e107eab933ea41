/*
 * Makes and restores per-record backups and reads the connection's current data reader and
 * transactions. A backup copies a record row into its "B_" table under a new anchor with an action
 * code, then copies the record's XML chunk rows (when blobs are off), its additional columns and
 * its reference rows, keyed by that anchor. Restore does the reverse in one transaction, raises
 * the record version and evicts the cached record. GetData keeps one open reader in the dataReader
 * field, and the GetReader* accessors read only that field, so each reader must be finished before
 * the next query. Transactions are held in a Guid-keyed dictionary: BeginTransaction adds them,
 * and commit or rollback removes them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;
using System.Text;
using Lanlara.LogRoute;
using Lanlara.Xml;
using System.Xml.Linq;
using System.Collections.Concurrent;

namespace Lanlara.DB
{
	public partial class DatabaseConnectionODBC : MarshalByRefObject, IDisposable
	{
		#region create backup
		/// <summary>
		/// Runs inside the caller's transaction and opens none of its own. Any failure is logged
		/// and returns false. When backups are off for the connection or for the record, nothing
		/// runs and the result is true.
		/// </summary>
		public bool MakeRecordBackup(ConfigDBRecord rec, ActionRecordType action, Guid parentTransaction)
		{
			bool ok = true;
			if (IsBackupRecords && rec.backup)
			{
				try
				{
					// The fresh anchor becomes the backup row id. Every copy below is keyed by it,
					// so all parts of one backup can be found and deleted together.
					var newAnc = CAnchor.CreateNew(); 
					// Copies the live row as it is and stores the source id in idSrc so that
					// restore can put it back under its original id.
					string sql = string.Format("INSERT INTO {0} (id, action, idSrc, xmlData, creationDate, userName, identityNode, favorite) SELECT '{1}', {2}, id, xmlData, creationDate, userName, identityNode, favorite FROM {3} WHERE id = ?", DatabaseUtil.GetTableName("B_" + rec.tableName), newAnc, (int)action, rec.tableName);
					Execute(sql, new List<CAnchor>() { rec.Id }, parentTransaction, 30);
					// Overwrites the copied creationDate with the current time and user. From then
					// on creationDate is the backup time, which ClearRecordBackups compares
					// against its cutoff.
					sql = string.Format("UPDATE {0} SET userName = ?, creationDate = ? WHERE id = ?", DatabaseUtil.GetTableName("B_" + rec.tableName));
					Execute(sql, new List<string>() { rec.userName ?? "", DatabaseUtil.DateTimeToStringForRecord(DateTime.Now, false), newAnc.ToString() }, parentTransaction, 30);
					MakeRecordBackupAdditionalColumnsHelper(newAnc, rec, parentTransaction);
					// XmlDataTable rows are copied only when XML is not stored as blobs, which
					// matches the restore and delete paths below.
					if (!IsWorkWithBlobs)
					{
						sql = string.Format("INSERT INTO {0} (id, idSrc, xmlData, tableName, sequenceNumber) SELECT '{1}', id, xmlData, tableName, sequenceNumber FROM {2} WHERE id = ? AND tableName = ?", "B_XmlDataTable", newAnc, "XmlDataTable");
						Execute(sql, new List<string>() { rec.Id.ToString(), rec.tableName }, parentTransaction, 30);
					}
					// Reference rows are copied under the backup anchor. The original source id
					// stays in idSrc and is inserted back on restore.
					string sql1 = string.Format("INSERT INTO {0} (id, idSrc, srcTableName, idDest, destTableName) SELECT '{1}', idSrc, srcTableName, idDest, destTableName FROM {2} WHERE idSrc = ? AND srcTableName = ?", "B_ReferencesTable", newAnc, "ReferencesTable");
					Execute(sql1, new List<string>() { rec.Id.ToString(), rec.tableName }, parentTransaction, 30);
				}
				catch (Exception exc)
				{
					Log.Write(exc);
					ok = false;
				}
			}
			return ok;
		}

		/// <summary>
		/// Sets in backup table record columns, which are additional, with input data
		/// If we failed with additional columns for example not added in backup table, we add them for once,
		/// and try to set additional columns values again.
		/// </summary>
		/// <param name="newAnc"></param>
		/// <param name="rec"></param>
		/// <param name="parentTransaction"></param>
		/// <remarks>Since 2.3.3.7</remarks>
		private void MakeRecordBackupAdditionalColumnsHelper(CAnchor newAnc, ConfigDBRecord rec, Guid parentTransaction)
		{
			// additional columns backup			
			if (rec.additionalColumns.Count > 0)
			{
				// The backup table gets the values read from the live table. Values are copied
				// between tables as strings through a dictionary, not by INSERT…SELECT.
				string tableName = DatabaseUtil.GetTableName("B_" + rec.tableName);

				// A first failure is taken to mean the backup table lacks some additional columns.
				// UpdateDictionaryColumns tries to add them, and the read and save are repeated
				// once.
				try
				{
					Dictionary<string, string> dictAddColValues = MakeRecordBackupAdditionalColumnsHelperHelper(rec.tableName, rec.Id, rec.additionalColumns, parentTransaction);
					SaveNodeHelperAdditionalColumns(tableName, newAnc, dictAddColValues, true, DateTime.MinValue, false, -1, parentTransaction);            //DateTime.MinValue means that we should skip modification date attribute check
				}
				catch (Exception wainException)
				{
					// столбцы таблиц могут не существовать, поэтому перевоздаем их
					UpdateDictionaryColumns(tableName, rec.additionalColumns, parentTransaction);

					try
					{
						Dictionary<string, string> dictAddColValues = MakeRecordBackupAdditionalColumnsHelperHelper(rec.tableName, rec.Id, rec.additionalColumns, parentTransaction);
						SaveNodeHelperAdditionalColumns(tableName, newAnc, dictAddColValues, true, DateTime.MinValue, false, -1, parentTransaction);            //DateTime.MinValue means that we should skip modification date attribute check
					}
					catch
					{
						// If the retry also fails, the first exception is rethrown, so the caller
						// sees the original cause and not the retry error.
						throw wainException;
					}
				}
			}

		}

		/// <summary>
		/// Opens a recordset with record that correspond to rec param and searches there additional columns values.
		/// </summary>
		/// <param name="tableName"></param>
		/// <param name="recId"></param>
		/// <param name="additionalColumns">column name - column type</param>
		/// <param name="parentTransaction"></param>
		/// <returns></returns>
		/// <remarks>Since 2.3.3.7</remarks>
		private Dictionary<string, string> MakeRecordBackupAdditionalColumnsHelperHelper(string tableName, CAnchor recId, Dictionary<string, string> additionalColumns, Guid parentTransaction)
		{
			// Builds one SELECT from the dictionary keys. Columns {code, name} give "SELECT
			// code,name FROM T WHERE id = ?". Callers only call this when the dictionary is not
			// empty, since the trailing-comma removal needs at least one column.
			var sql = new StringBuilder("SELECT ");
			foreach (string columnName in additionalColumns.Keys)
			{
				sql.Append(columnName + ",");
			}
			sql.Remove(sql.Length - 1, 1);
			sql.AppendFormat(" FROM {0} WHERE id = ?", tableName);
			string additionalValue;

			var dictAddColValues = new Dictionary<string, string>();
			// GetData also stores this reader in the dataReader field, which is why
			// GetReaderString and GetBLOBAsString below read the same result set.
			using (DbDataReader dataReader = GetData(sql.ToString(), new List<CAnchor>() { recId }, parentTransaction))
			{
				if (dataReader.HasRows)
				{
					bool isMSAccess = IsMSAccess;
					while (dataReader.Read())
					{
						// Ordinals follow the same key order that built the SELECT. The dictionary
						// is not changed between the two loops, so ordinal n belongs to key n.
						int ordinal = 0;
						foreach (string columnName in additionalColumns.Keys)
						{
							if (!isMSAccess)
							{
								additionalValue = GetReaderString(ordinal++);
							}
							else
							{
								// On MS Access, additional column values are read through the BLOB
								// accessor instead of as plain strings.
								additionalValue = GetBLOBAsString(ordinal++, null);
							}
							dictAddColValues.Add(columnName, additionalValue ?? "");    // xml can't contain null value
						}
						// Only the first matching row is used. If no row matches, the result is an
						// empty dictionary, and the caller then saves no values.
						break;
					}
				}
				CloseReader();
			}
			return dictAddColValues;
		}

		/// <summary>
		/// Обновляет столбцы в соответствии с данными из коллекции
		/// </summary>
		/// <param name="tableName"></param>
		/// <param name="additionalColumns"></param>
		/// <param name="parentTransaction"></param>
		/// <remarks>2.3.3.9</remarks>
		private void UpdateDictionaryColumns(string tableName, Dictionary<string, string> additionalColumns, Guid parentTransaction)
		{
			try
			{
				// Column scripts are chosen by provider, by storage type ("BLOB" or "VARCHAR" from
				// IsWorkWithBlobs) and by the Dictionary table type.
				CreateTableType tableType = CreateTableType.Dictionary;
				string provider = DriverName;
				string storageType = IsWorkWithBlobs ? "BLOB" : "VARCHAR";
				XElement scriptNode = DatabaseUtil.dbScriptsContainer.GetScriptByProviderName(provider);
				if (scriptNode != null)
				{
					try
					{
						// First throws if the provider has no CreateColumnScripts element for this
						// storage type. The surrounding catch logs that, so this method never
						// throws, and the caller's retry decides the result.
						var createColumnScripts = scriptNode.Elements().First(e => e.Name == "CreateColumnScripts" && e.Attribute("storageType") != null && e.Attribute("storageType").Value == storageType);
						var scriptElements = createColumnScripts.Elements().Where(e => e.Attribute("tableType") != null && e.Attribute("tableType").Value == tableType.ToString()).ToList();

						if (scriptElements.Count != 0)
						{
							//создаем столбцы 
							var colNames = new List<string>(additionalColumns.Count);
							foreach (var item in additionalColumns)
							{
								colNames.Add(item.Key);
							}

							foreach (string columnName in colNames)
							{
								// Only the first matching script element is used, as a format
								// string: {0} gets the table name and {1} the column name.
								string sqlCreateNewColumnScript = string.Format(scriptElements[0].Value, tableName, columnName);
								if (!string.IsNullOrEmpty(sqlCreateNewColumnScript))
								{
									try
									{
										// Each column is added on its own. A failure is ignored
										// because it is taken to mean the column already exists,
										// so the other columns are still tried.
										Execute(sqlCreateNewColumnScript, parentTransaction, 30);
									}
									catch
									{
										// колонка уже существует 
									}
								}
							}
						}
					}
					catch (Exception exc)
					{
						Log.Write(exc);
					}
				}
				else
				{
					Log.Write(string.Format(Messages.Get("ErrorNoDBProviderFound"), provider));
				}
			}
			catch (Exception exc)
			{
				Log.Write(exc);
			}
		}
		#endregion create backup

		#region restore backup
		/// <summary>
		/// The steps depend on their order. The version is read first, the live row is deleted
		/// before the backup copy is inserted under the same id, and the chunk and reference rows
		/// are swapped after it. Any failure rolls back the whole restore and returns false.
		/// </summary>
		public bool RestoreRecordBackup(CAnchor backupId, ConfigDBRecord record)
		{
			bool ok;
			Guid newTransaction = Guid.Empty;
			try
			{
				newTransaction = BeginTransaction();
				// увеличиваем версию обновляемой записи
				DateTime creationDate;
				int recordVersion;				
				// The record's current version is read so that the restored row can be written one
				// version higher. For example, version 4 is restored as 5.
				GetRecordIdentity(record.tableName, record.Id, out creationDate, out recordVersion, newTransaction);

				// удаляем старую версию
				string sql = string.Format("DELETE FROM {0} WHERE id = ?", record.tableName);
				// The live row must be removed first because the backup row is inserted under the
				// same id (idSrc).
				Execute(sql, new List<CAnchor>() { record.Id }, newTransaction, 30);

				// порождаем новую		
				string sql1 = string.Format("INSERT INTO {0} (id, xmlData, creationDate, userName, identityNode, favorite, recordVersion) SELECT idSrc, xmlData, creationDate, userName, identityNode, favorite, {1} FROM {2} WHERE id = ?", record.tableName, recordVersion + 1, DatabaseUtil.GetTableName("B_" + record.tableName));
				Execute(sql1, new List<CAnchor>() { backupId }, newTransaction, 30);

				// обновляем данные записи
				string sql2 = string.Format("UPDATE {0} SET userName = ?, modificationDate = ? WHERE id = ?", record.tableName);
				// After the insert, userName and modificationDate show who restored the record and
				// when. creationDate keeps the value stored in the backup.
				Execute(sql2, new List<string>() { record.userName ?? "", DatabaseUtil.DateTimeToStringForRecord(DateTime.Now, false), record.Id.ToString() }, newTransaction, 30);

				// дополнительные столбцы словаря
				RestoreRecordBackupAdditionalColumnsHelper(backupId, record, newTransaction);

				if (!IsWorkWithBlobs)
				{
					// удаляем старую версию
					sql = string.Format("DELETE FROM {0} WHERE id = ? AND tableName = ?", "XmlDataTable");
					Execute(sql, new List<string>() { record.Id.ToString(), record.tableName }, newTransaction, 30);

					// порождаем новую
					sql = string.Format("INSERT INTO {0} (id, xmlData, tableName, sequenceNumber) SELECT idSrc, xmlData, tableName, sequenceNumber FROM {1} WHERE id = ?", "XmlDataTable", "B_XmlDataTable");
					Execute(sql, new List<CAnchor>() { backupId }, newTransaction, 30);
				}

				// восстанавливаем ссылки
				// удаляем ссылки
				sql1 = string.Format("DELETE FROM {0} WHERE idSrc = ? AND srcTableName = ?", "ReferencesTable");
				Execute(sql1, new List<string>() { record.Id.ToString(), record.tableName }, newTransaction, 30);

				// The backup's reference rows are inserted again with their stored idSrc. This
				// only works after the live references of that source were deleted just before.
				sql1 = string.Format("INSERT INTO {0} (idSrc, srcTableName, idDest, destTableName) SELECT idSrc, srcTableName, idDest, destTableName FROM {1} WHERE id = ?", "ReferencesTable", "B_ReferencesTable");
				Execute(sql1, new List<CAnchor>() { backupId }, newTransaction, 30);

				CommitTransaction(newTransaction);
				ok = true;
				// The cache entry is removed only after commit, so a rolled-back restore leaves
				// the cached record as it was.
				cache.Remove(record.tableName, record.Id, connectionStringHash);
			}
			catch (Exception exc)
			{
				// If BeginTransaction itself failed, the id is still Guid.Empty, and
				// RollbackTransaction does nothing for it.
				RollbackTransaction(newTransaction);
				Log.Write(exc);
				ok = false;
			}
			return ok;
		}

		/// <summary>
		/// Sets new values of additional columns 
		/// </summary>
		/// <param name="backupId"></param>
		/// <param name="record"></param>
		/// <param name="parentTransaction"></param>
		/// <remarks>Since 2.3.3.9</remarks>		
		private void RestoreRecordBackupAdditionalColumnsHelper(CAnchor backupId, ConfigDBRecord record, Guid parentTransaction)
		{
			if (record.additionalColumns.Count > 0)
			{
				string backupTable = DatabaseUtil.GetTableName("B_" + record.tableName);

				try
				{
					// In restore the direction is reversed: values are read from the backup row by
					// backup id and saved onto the live record id.
					Dictionary<string, string> dictAddColValues = MakeRecordBackupAdditionalColumnsHelperHelper(backupTable, backupId, record.additionalColumns, parentTransaction);
					SaveNodeHelperAdditionalColumns(record.tableName, record.Id, dictAddColValues, false, DateTime.MinValue, false, -1, parentTransaction);			//DateTime.MinValue means that we should skip modification date attribute check
				}
				catch (Exception wainException)
				{
					// Columns are added to the backup table, which is where the values are read
					// from, before the one retry.
					UpdateDictionaryColumns(backupTable, record.additionalColumns, parentTransaction);

					try
					{
						Dictionary<string, string> dictAddColValues = MakeRecordBackupAdditionalColumnsHelperHelper(backupTable, backupId, record.additionalColumns, parentTransaction);
						SaveNodeHelperAdditionalColumns(record.tableName, record.Id, dictAddColValues, false, DateTime.MinValue, false, -1, parentTransaction);			//DateTime.MinValue means that we should skip modification date attribute check
					}
					catch
					{
						throw wainException;
					}
				}
			}
		}
		#endregion restore backup

		#region get backup info
		/// <summary>
		/// get backup's info
		/// </summary>
		/// <param name="recordId"></param>
		/// <param name="dictionaryName"></param>
		/// <param name="isDeleted"></param>
		/// <returns></returns>
		public List<BackupRecordInfo> GetRecordBackups(CAnchor recordId, string dictionaryName, bool isDeleted)
		{
			var backupList = new List<BackupRecordInfo>();
			if (IsBackupRecords)
			{
				String sql;
				var parameters = new List<string>();
				// The deleted listing ignores recordId and returns every Delete-action backup in
				// the table. The other branch returns all backups of one source record.
				if (isDeleted)
				{
					sql = string.Format("SELECT id, creationDate, userName, action, idSrc, identityNode FROM {0} WHERE action = ? ORDER BY id DESC", DatabaseUtil.GetTableName("B_" + dictionaryName));
					parameters.Add(((int)ActionRecordType.Delete).ToString());
				}
				else
				{
					sql = string.Format("SELECT id, creationDate, userName, action, idSrc, identityNode FROM {0} WHERE idSrc = ? ORDER BY id DESC", DatabaseUtil.GetTableName("B_" + dictionaryName));
					parameters.Add(recordId.ToString());
				}
				try
				{
					// Guid.Empty runs the query with no transaction. Errors are logged, and the
					// list holds whatever was read before the failure.
					using (DbDataReader dataReader = GetData(sql, parameters, Guid.Empty))
					{
						if (dataReader.HasRows)
						{
							while (dataReader.Read())
							{
								var recordBackupInfo = new BackupRecordInfo
								{
									id = CAnchor.CreateNew(GetReaderString(0)),
									creationDate = DatabaseUtil.TryParseDateTimeForRecord(GetReaderString(1)),
									userName = !IsReaderDBNull(2) ? (GetReaderString(2) ?? "") : "",
									action = (ActionRecordType)GetReaderInt32(3),
									idSrc = CAnchor.CreateNew(GetReaderString(4)),
									identity = !IsReaderDBNull(5) ? (GetReaderString(5) ?? "") : ""
								};
								backupList.Add(recordBackupInfo);
							}
						}
						CloseReader();
					}
				}
				catch (Exception exc)
				{
					Log.Write(exc);
				}
			}
			return backupList;
		}

		/// <summary>
		/// Deletes old backup structures
		/// </summary>
                /// <param name="days"></param>
                /// <param name="dictionariesNames">Collection of dictionnaries names</param>
                /// <param name="transaction"></param>
		/// <remarks>2.3.4.0, 2.3.5.6</remarks>
		public bool ClearRecordBackups(int days, string[] dictionariesNames, Guid transaction)
		{
			// The cutoff is now minus the given number of days. With days = 30, backups whose
			// stored creationDate lies before thirty days ago are removed.
			TimeSpan time = new TimeSpan(days, 0, 0, 0);
			DateTime dateTime = DateTime.Now.Subtract(time);
			foreach (string dict in dictionariesNames)
			{
				string tableName = DatabaseUtil.GetTableName(dict);
				// Reference and XML-chunk rows are deleted before the backup rows because their
				// subquery finds them through the backup table's creationDate. Deleting the backup
				// rows first would leave those rows orphaned.
				Execute(string.Format("DELETE FROM {0} WHERE id IN (SELECT id FROM {1} WHERE creationDate < ?)", "B_ReferencesTable", DatabaseUtil.GetTableName("B_" + tableName)), new List<string>() { DatabaseUtil.DateTimeToStringForRecord(dateTime, false) }, transaction, 30);
				if (!IsWorkWithBlobs)
				{
					Execute(string.Format("DELETE FROM {0} WHERE id IN (SELECT id FROM {1} WHERE creationDate < ?)", "B_XmlDataTable", DatabaseUtil.GetTableName("B_" + tableName)), new List<string>() { DatabaseUtil.DateTimeToStringForRecord(dateTime, false) }, transaction, 30);
				}
				Execute(string.Format("DELETE FROM {0} WHERE creationDate < ?", DatabaseUtil.GetTableName("B_" + tableName)), new List<string>() { DatabaseUtil.DateTimeToStringForRecord(dateTime, false) }, transaction, 30);
			}
			// Exceptions from Execute are not caught here, so a failure propagates to the caller.
			// When all statements succeed, the result is true.
			return true;
		}

		/// <summary>
		/// Loads the record, that describes last being made backup.
		/// </summary>
		/// <param name="backupId"></param>
		/// <param name="dictionaryName"></param>
		/// <param name="columns"></param>
		/// <returns></returns>
		public ConfigDBRecord LoadBackupRecord(CAnchor backupId, string dictionaryName, List<string> columns)
		{
			// The XML path is taken when the connection stores records as XML or when no column
			// list is given.
			if (IsStoreAsXml || columns == null)
			{
				return LoadBackupRecordXml(backupId, dictionaryName);
			}
			else
			{
				return LoadBackupRecordNonXml(backupId, dictionaryName, columns);
			}
		}

		/// <summary>
		/// Reads one backup row into a record whose Id is the backup anchor, not the source id. Any
		/// error is logged and returns null.
		/// </summary>
		private ConfigDBRecord LoadBackupRecordXml(CAnchor backupId, string dictionaryName)
		{
			ConfigDBRecord configDBRecord = null;
			try
			{
				string tableName = DatabaseUtil.GetTableName(dictionaryName);
				StringBuilder xmlStringBuilder = new StringBuilder();
				using (DbDataReader dataReader = GetData(string.Format("SELECT creationDate, userName, identityNode, favorite, xmlData FROM {0} WHERE id = ?", DatabaseUtil.GetTableName("B_" + tableName))
					   , new List<CAnchor>() { backupId }, Guid.Empty))
				{
					try
					{
						if (dataReader.Read())
						{
							configDBRecord = new ConfigDBRecord();
							configDBRecord.Id = backupId;
							configDBRecord.tableName = tableName;
							string creationDateText = GetReaderString(0);
							if (!string.IsNullOrEmpty(creationDateText))
							{
								configDBRecord.creationDate = DatabaseUtil.TryParseDateTimeForRecord(creationDateText);
							}
							configDBRecord.userName = GetReaderString(1);
							configDBRecord.identity = GetReaderString(2);
							configDBRecord.favorite = GetReaderInt32WithCheckDBNull(3) == 1;
							xmlStringBuilder.Append(IsWorkWithBlobs ? GetBLOBAsString(4, null) : GetReaderString(4));
						}
					}
					finally
					{
						CloseReader();
					}
				}
				// Without blobs, a value exactly MaxVarCharPart long is taken to go on in further
				// parts. LoadBackupNodeVarchar fetches those parts and they are appended.
				if (!IsWorkWithBlobs && xmlStringBuilder.Length == DatabaseUtil.MaxVarCharPart)
				{
					xmlStringBuilder.Append(LoadBackupNodeVarchar(backupId));
				}
				if (configDBRecord != null)
				{
					configDBRecord.xml = xmlStringBuilder.ToString();
				}
			}
			catch (Exception exc)
			{
				Log.Write(exc);
				configDBRecord = null;
			}
			return configDBRecord;
		}

		/// <summary>
		/// Reads named columns from the backup row instead of one XML value. It has no catch of its
		/// own, so query errors reach the caller.
		/// </summary>
		private ConfigDBRecord LoadBackupRecordNonXml(CAnchor backupId, string dictionaryName, List<string> columns)
		{
			ConfigDBRecord record = null;
			
			string tableName = DatabaseUtil.GetTableName(dictionaryName);
			StringBuilder xmlStringBuilder = new StringBuilder();
			
			int ind = 0;
			// Column names are bracketed except on PostgreSQL and Oracle. For columns [a, b] this
			// gives "[a], [b]", or "a, b" there.
			string columnPattern = IsPostGre || IsOracle ? "{0}" : "[{0}]";
			foreach(string column in columns)
			{
				xmlStringBuilder.AppendFormat(columnPattern, DatabaseUtil.GetColumnName(column));
				if(ind < columns.Count - 1)
					xmlStringBuilder.Append(", ");
				ind++;
			}
			
			using (DbDataReader dataReader = GetData(string.Format("SELECT creationDate, userName, identityNode, favorite, {0} FROM {1} WHERE id = ?", xmlStringBuilder, DatabaseUtil.GetTableName("B_" + tableName))
				   , new List<CAnchor>() { backupId }, Guid.Empty))
			{
				try
				{
					if (dataReader.Read())
					{
						record = new ConfigDBRecord();
						record.Id = backupId;
						record.tableName = tableName;
						string text = GetReaderString(0);
						if (!string.IsNullOrEmpty(text))
						{
							record.creationDate = DatabaseUtil.TryParseDateTimeForRecord(text);
						}
						record.userName = GetReaderString(1);
						record.identity = GetReaderString(2);
						record.favorite = GetReaderInt32WithCheckDBNull(3) == 1;

                        // The fixed fields take ordinals 0 to 3, so the requested columns start at
                        // 4, in the same order as in the SELECT.
                        int ord = 4;
                        foreach(string column in columns)
                        {
							text = GetReaderString(ord);
                            record.columns[column] = text;
                            ord++;
                        }
					}
				}
				finally
				{
					CloseReader();
				}
			}
			
			if (record != null)
			{
                // The extra parts are first gathered in a separate dictionary because changing
                // record.columns while enumerating it would throw.
                Dictionary<string, StringBuilder> additionalData = new Dictionary<string, StringBuilder>();                
                foreach(var item in record.columns)
                {
                    if((item.Value != null) && (item.Value.Length == DatabaseUtil.MaxVarCharPart))
                    {
                        additionalData.Add(item.Key, LoadBackupNodeVarchar(backupId));
                    }
                }
                foreach(var item in additionalData)
                {
                    record.columns[item.Key] += item.Value;
                }
			}
			return record;
		}
		#endregion get backup info

		/// <summary>
		/// deletes full backup made at specified point in time
		/// </summary>
		/// <param name="backupDateTime"></param>
		/// <returns></returns>
		/// <remarks>2.3.3.7</remarks>
		public int DeleteFullBackup(DateTime backupDateTime)
		{
			int ok = 0;
			Guid transactionId = BeginTransaction();
			try
			{
				// Pairs are read in full and the reader is closed before any DROP runs, since
				// every command here uses the same connection and its single current reader.
				List<Pair<string, string>> tables = new List<Pair<string, string>>();
				string date = DatabaseUtil.DateTimeToStringForRecord(backupDateTime, true);
				// Backup tables are matched on creationDate equality, with the date formatted with
				// the flag set to true. The DELETE below uses the same format so that it removes
				// exactly the rows just read.
				string sql = string.Format("SELECT srcTableName, destTableName FROM {0} WHERE creationDate = ?", "ConfigManagerBackupTable");
				using (DbDataReader dataReader = GetData(sql, new List<string>() { date }, transactionId))
				{
					try
					{
						if (dataReader.HasRows)
						{
							while (dataReader.Read())
							{
								tables.Add(new Pair<string, string>(GetReaderString(0), GetReaderString(1)));
							}
						}
					}
					finally
					{
						CloseReader();
					}
				}
				// Only the destination table of each pair (Second) is dropped. The source tables
				// are left as they are.
				foreach (Pair<string, string> table in tables)
				{
					Execute(string.Format("DROP TABLE {0}", table.Second), transactionId, 30);
				}
				Execute(string.Format("DELETE FROM {0} WHERE creationDate = ?", "ConfigManagerBackupTable"), new List<string>() { DatabaseUtil.DateTimeToStringForRecord(backupDateTime, true) }, transactionId, 30);
				CommitTransaction(transactionId);
				// The result is 1 after commit and 0 after any failure, which is rolled back and
				// logged.
				ok = 1;
			}
			catch (Exception exc)
			{
				RollbackTransaction(transactionId);
				Log.Write(exc);
			}
			return ok;
		}

		/// <summary>
		/// deletes backup for specified record
		/// </summary>
		/// <param name="backupId"></param>
		/// <param name="dictionaryName"></param>
		/// <returns></returns>
		public bool DeleteRecordBackup(CAnchor backupId, string dictionaryName)
		{
			bool ok = true;
			Guid transactionId = BeginTransaction();
			try
			{
				string tableName = DatabaseUtil.GetTableName(dictionaryName);
				// The backup row, its XML chunks (without blobs) and its references are deleted in
				// one transaction, so a failure leaves all of them in place.
				Execute(string.Format("DELETE FROM {0} WHERE id = ?", DatabaseUtil.GetTableName("B_" + tableName)), new List<CAnchor>() { backupId }, transactionId, 30);
				if (!IsWorkWithBlobs)
				{
					Execute(string.Format("DELETE FROM {0} WHERE id = ?", "B_XmlDataTable"), new List<CAnchor>() { backupId }, transactionId, 30);
				}
				Execute(string.Format("DELETE FROM {0} WHERE id = ?", "B_ReferencesTable"), new List<CAnchor>() { backupId }, transactionId, 30);
				CommitTransaction(transactionId);
			}
			catch (Exception exc)
			{
				RollbackTransaction(transactionId);
				Log.Write(exc);
				ok = false;
			}
			return ok;
		}

		/// <summary>
		/// Like every accessor below, this acts on the reader last opened by GetData and returns a
		/// default when none is open.
		/// </summary>
		public bool ReadReader()
		{
			if (dataReader != null)
			{
				return dataReader.Read();
			}
			return false;
		}

		/// <summary>
		/// Setting the field to null makes the accessors return their defaults until GetData opens
		/// another reader.
		/// </summary>
		public void CloseReader()
		{
			if (dataReader != null)
			{
				dataReader.Close();
				dataReader = null;
			}
		}

		public object GetReaderValue(int ordinal)
		{
			if (dataReader != null)
				return dataReader[ordinal];
			return null;
		}

		public object GetReaderValue(string ordinal)
		{
			if (dataReader != null)
				return dataReader[ordinal];
			return null;
		}

		/// <summary>
		/// A SQL NULL gives null, not an empty string. Callers that need text use ?? "".
		/// </summary>
		public string GetReaderString(int ordinal)
		{
			if (dataReader != null)
			{
				if (dataReader.IsDBNull(ordinal))
					return null;
				else
				{
					return dataReader.GetString(ordinal);
				}
			}
			else
				return null;
		}

		/// <summary>
		/// -1 means no reader is open, which is different from a result with zero columns.
		/// </summary>
		public int GetReaderFieldCount()
		{
			if (dataReader != null)
				return dataReader.FieldCount;
			else
				return -1;
		}

		/// <summary>
		/// With no open reader every column is reported as NULL, so callers fall back to their
		/// defaults.
		/// </summary>
		public bool IsReaderDBNull(int ordinal)
		{
			if (dataReader != null)
				return dataReader.IsDBNull(ordinal);
			else
				return true;
		}

		/// <summary>
		/// Providers can return integer columns as Int32, Double or another numeric type. Double is
		/// rounded by Convert.ToInt32 to the nearest value, with ties to even, so 2.5 gives 2 and
		/// 3.5 gives 4. Other types go through GetDecimal.
		/// </summary>
		public int GetReaderInt32(int ordinal)
		{
			if (dataReader != null)
			{
				Type fieldType = dataReader.GetFieldType(ordinal);
				if (fieldType == typeof(Int32))
				{
					return dataReader.GetInt32(ordinal);
				}
				else if (fieldType == typeof(Double))
				{
					return Convert.ToInt32(dataReader.GetDouble(ordinal));
				}
				else
				{
					return Convert.ToInt32(dataReader.GetDecimal(ordinal));
				}
			}

			return -1;
		}

		/// <summary>
		/// Same conversion as GetReaderInt32, but a NULL gives 0. A NULL favorite flag is therefore
		/// read as not favorite.
		/// </summary>
		public int GetReaderInt32WithCheckDBNull(int ordinal)
		{
			if (dataReader != null)
			{
				if (dataReader.IsDBNull(ordinal))
				{
					return 0;
				}
				Type fieldType = dataReader.GetFieldType(ordinal);
				if (fieldType == typeof(Int32))
				{
					return dataReader.GetInt32(ordinal);
				}
				else if (fieldType == typeof(Double))
				{
					return Convert.ToInt32(dataReader.GetDouble(ordinal));
				}
				else
				{
					return Convert.ToInt32(dataReader.GetDecimal(ordinal));
				}
			}
			return -1;
		}


		/// <summary>
		/// The column must hold a real date value. For dates stored as text, use
		/// GetReaderStringAsDateTime.
		/// </summary>
		public DateTime GetReaderDateTime(int ordinal)
		{
			if (dataReader != null)
				return dataReader.GetDateTime(ordinal);
			else
				return DateTime.MinValue;
		}

		public bool GetReaderHasRows()
		{
			if (dataReader != null)
				return dataReader.HasRows;
			else
				return false;
		}

		/// <summary>
		/// Returns DateTime.MinValue for NULL or empty text and parses any other text with the
		/// record date format.
		/// </summary>
		public DateTime GetReaderStringAsDateTime(int ordinal)
		{
			string strVal = GetReaderString(ordinal);
			if (!string.IsNullOrEmpty(strVal))
			{
				return DatabaseUtil.TryParseDateTimeForRecord(strVal);
			}
			else
				return DateTime.MinValue;
		}

		/// <summary>
		/// Returns Guid.Empty when there is no connection. Every method here treats Guid.Empty as
		/// "no transaction", so callers can pass it on without checking.
		/// </summary>
		public Guid BeginTransaction()
		{
			Guid transactionGuid = Guid.Empty;
			if (connectionOdbc != null)
			{
				DbTransaction transaction = connectionOdbc.BeginTransaction();
				transactionGuid = Guid.NewGuid();
				transactions.TryAdd(transactionGuid, transaction);
			}
			return transactionGuid;

		}

		public void CommitTransaction(Guid transactionId)
		{
			if (transactionId != Guid.Empty)
			{
				DbTransaction transaction;
				// TryRemove takes the transaction out of the registry before commit, so an id is
				// committed at most once and unknown ids are ignored.
				if (transactions.TryRemove(transactionId, out transaction))
				{
					transaction.Commit();
				}
			}

		}

		/// <summary>
		/// Any exception from rollback is swallowed, so callers in catch blocks can roll back and
		/// then log their own exception.
		/// </summary>
		public void RollbackTransaction(Guid transactionId)
		{
			try
			{
				if (transactionId != Guid.Empty)
				{
					DbTransaction transaction;
					if (transactions.TryRemove(transactionId, out transaction))
					{
						transaction.Rollback();
					}
				}
			}
			catch
			{
				// точно не знаем, почему она не может откатить !!, те если транзакция закрыта, но mdb
				// файл блокируется, так что подавляем это исключение.
			}
		}

		/// <summary>
		/// Returns null for Guid.Empty or an unknown id. GetData then runs its command with no
		/// transaction.
		/// </summary>
		private DbTransaction GetTransaction(Guid transactionId)
		{
			DbTransaction transaction = null;
			if (transactionId != Guid.Empty)
			{
				transactions.TryGetValue(transactionId, out transaction);
			}
			return transaction;
		}

		/// <summary>
		/// Only one reader is kept per connection object. Opening a new one closes the previous
		/// one, so callers finish reading before the next query.
		/// </summary>
		public DbDataReader GetData(string sqlStatement, Guid transactionId)
		{
			DatabaseUtil.LogSQLString(sqlStatement, null, connectionId);

			if (dataReader != null)
			{
				dataReader.Close();
				dataReader = null;
			}
			DbDataReader result = null;
			if (connectionOdbc != null)
			{
				// The lock stops two threads from building and running commands on the shared ODBC
				// connection at the same time.
				lock (connectionOdbc)
				{
					var transaction = GetTransaction(transactionId);
					try
					{
						using (OdbcCommand command = new OdbcCommand(sqlStatement, connectionOdbc))
						{
							if (transaction != null)
							{
								command.Transaction = transaction as OdbcTransaction;
							}
							// SequentialAccess means columns must be read in ascending ordinal
							// order. That is why every reading loop in this class reads fields 0,
							// 1, 2, … in turn. The command is disposed after this, but the reader
							// stays open in the field.
							result = command.ExecuteReader(CommandBehavior.SequentialAccess);
							dataReader = result;
						}
					}
					catch (InvalidOperationException)
					{
						// An InvalidOperationException is taken to mean the connection is closed.
						// It is reopened and the same command is tried once more, and a second
						// failure propagates.
						Log.Write(Messages.Get("TryToReconnectToDB"));
						connectionOdbc.Open();
						using (OdbcCommand command = new OdbcCommand(sqlStatement, connectionOdbc))
						{
							if (transaction != null)
							{
								command.Transaction = transaction as OdbcTransaction;
							}
							result = command.ExecuteReader(CommandBehavior.SequentialAccess);
							dataReader = result;
						}
					}
				}
			}
			return result;
		}
	}

}
