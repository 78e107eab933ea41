/*
 * Keeps the settings, driver detection and query helpers of one direct ODBC connection: counts,
 * identity-to-id lookups, loading of additional columns, custom selects, stored files and
 * checksums, and link tables. Each query is run through GetData, read through the GetReader*
 * helpers and ReadReader, and closed with CloseReader in a finally block. Most failures are logged
 * and turned into a sentinel result such as -1, 0, null or an empty anchor. Long id or identity
 * lists are split into blocks sized by MaxSQLQueryLength and run one block per MoveNext. The
 * driver flags choose column quoting, LIKE escaping and the insert strategy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.Text;
using Lanlara.LogRoute;
using Lanlara.Xml;

namespace Lanlara.DB
{
	/// <summary>
	/// Settings, driver information and the file, count, identity, link and custom-select members of the
	/// direct ODBC connection (the same work as DatabaseConnection does on the server, for one connection).
	/// </summary>
	public partial class DatabaseConnectionODBC : MarshalByRefObject, IDisposable
	{
		/// <summary>
		/// Backing store for IsUseRecordsCache and RecordsCacheSize; those properties forward to it
		/// and keep no value of their own.
		/// </summary>
		private readonly RecordsCacheEx cache = new RecordsCacheEx();

		/// <summary>
		/// The change-events thread delivers its batches to the handlers subscribed through SubscribeToChangeEvents.
		/// </summary>
		private DatabaseConnection.RecordsChangedExHandler RecordsChangedHandlers
		{
			get { return RecordsChangedExByODBC; }
		}

		#region Settings

		public bool IsWorkWithBlobs { get; set; }
		public bool IsUseRecordsCache
		{
			get { return cache.IsUseRecordsCache; }
			set { cache.IsUseRecordsCache = value; }
		}
		public int RecordsCacheSize
		{
			get { return cache.RecordsCacheSize; }
			set { cache.RecordsCacheSize = value; }
		}
		public bool IsZipXmlData { get; set; }
		public int MaxSQLQueryLength { get; set; }
		public bool IsUseSinglePageQuery { get; set; }
		public bool IsStoreAsXml { get; set; }
		public bool IsSaveBothXmlNonXml { get; set; }
		public bool IsUseCachingLinkedRecords { get; set; }
		public bool AllowAsync { get; set; }
		public bool IsUseMultiInsert { get; set; }
		public bool SaveAllAsOneTransaction { get; set; }
		public bool IsBackupRecords { get; set; }
		public string UserName { get; set; }

		#endregion

		#region Connection information

		public string ConnectionString
		{
			get { return connectionString; }
		}

		public Guid ConnectionId
		{
			get { return connectionId; }
		}

		public bool IsOpened
		{
			// False both when no connection object exists and when one exists in any state other
			// than Open.
			get { return connectionOdbc != null && connectionOdbc.State == ConnectionState.Open; }
		}

		/// <summary>
		/// File name of the ODBC driver, empty when the connection is closed.
		/// </summary>
		public string DriverName
		{
			get { return connectionOdbc != null ? connectionOdbc.Driver : string.Empty; }
		}

		public bool IsMSAccess
		{
			// Case-insensitive prefix match on the driver file name with the invariant culture, so
			// "ACEODBC.DLL" matches. A closed connection gives an empty DriverName, so all three
			// driver flags are then false.
			get { return DriverName.StartsWith("odbcjt", true, CultureInfo.InvariantCulture) || DriverName.StartsWith("aceodbc", true, CultureInfo.InvariantCulture); }
		}

		public bool IsOracle
		{
			get { return DriverName.StartsWith("msorcl32", true, CultureInfo.InvariantCulture) || DriverName.StartsWith("sqora32", true, CultureInfo.InvariantCulture); }
		}

		public bool IsPostGre
		{
			get { return DriverName.StartsWith("psqlodbc", true, CultureInfo.InvariantCulture); }
		}

		#endregion

		#region Records

		/// <summary>
		/// Number of records of the slice, or -1 when the query fails (the table does not exist).
		/// </summary>
		public int GetNumberOfRecords(string dictionaryName, DateTime? fromDate, DateTime? toDate, string user,
			ICollection<KeyValuePair<string, string>> filteredColumns, bool strongCompare, bool andClause)
		{
			int numberOfRecords = 0;
			try
			{
				var strQuery = new StringBuilder(string.Format("SELECT COUNT(*) FROM {0}", DatabaseUtil.GetTableName(dictionaryName)));
				// First holds the WHERE text and Second its parameters. IsMSAccess is passed so
				// the condition text can follow the driver's dialect.
				var whereCondition = DatabaseUtil.GetWhereString(fromDate, toDate, user, filteredColumns, strongCompare, andClause, true, IsMSAccess, true);
				strQuery.Append(whereCondition.First);

				using (var reader = GetData(strQuery.ToString(), whereCondition.Second, Guid.Empty))
				{
					try
					{
						// With no row the count stays 0, which is kept apart from the -1 returned
						// on failure.
						if (reader.HasRows && reader.Read())
							numberOfRecords = GetReaderInt32(0);
					}
					finally
					{
						CloseReader();
					}
				}
			}
			catch (Exception e)
			{
				Log.Write(e);
				// -1 marks failure, so callers can tell a missing table from an empty one (0).
				numberOfRecords = -1;
			}
			return numberOfRecords;
		}

		/// <summary>
		/// Number of records in the table, or -1 when the query fails (the table does not exist).
		/// </summary>
		public int GetNumberOfRecords(string dictionaryName, Guid transaction)
		{
			int numberOfRecords = 0;
			try
			{
				using (var reader = GetData(string.Format("SELECT COUNT(*) FROM {0}", DatabaseUtil.GetTableName(dictionaryName)), transaction))
				{
					try
					{
						if (reader.HasRows && reader.Read())
							numberOfRecords = GetReaderInt32(0);
					}
					finally
					{
						CloseReader();
					}
				}
			}
			catch (Exception e)
			{
				Log.Write(e);
				numberOfRecords = -1;
			}
			return numberOfRecords;
		}

		public bool CheckRecordId(string dictionaryName, CAnchor id)
		{
			return CheckRecordId(dictionaryName, id, Guid.Empty);
		}

		/// <summary>
		/// Id of the first record with the given identity, or an empty anchor.
		/// </summary>
		public CAnchor GetRecordIdByIdentity(string dictionaryName, string identity)
		{
			CAnchor result = CAnchor.Empty();
			try
			{
				// The identity is bound as an NVarChar parameter rather than written into the SQL
				// text. Only the first matching row is read.
				string strQuery = string.Format("SELECT id FROM {0} WHERE identityNode=?", DatabaseUtil.GetTableName(dictionaryName));
				using (var reader = GetData(strQuery, new List<Pair<string, OdbcType>> { new Pair<string, OdbcType>(identity, OdbcType.NVarChar) }, Guid.Empty))
				{
					try
					{
						if (reader.HasRows && reader.Read())
							result = CAnchor.CreateNew(GetReaderString(0) ?? "");
					}
					finally
					{
						CloseReader();
					}
				}
			}
			catch (Exception e)
			{
				Log.Write(e);
			}
			return result;
		}

		/// <summary>
		/// Ids of the records by their identities; an identity not found maps to an empty anchor.
		/// </summary>
		public Dictionary<string, CAnchor> GetRecordsIdByIdentitys(string dictionaryName, List<string> identitys)
		{
			var result = new Dictionary<string, CAnchor>();
			// Pre-filling gives every requested identity a key even when no row matches. A
			// duplicate identity in the list makes Dictionary.Add throw here, outside the try
			// block.
			foreach (string identity in identitys)
				result.Add(identity, CAnchor.Empty());

			try
			{
				var tableName = DatabaseUtil.GetTableName(dictionaryName);
				// Each MoveNext yields one block of identities. The block's inline text QueryOnly
				// is used when it is set; otherwise its placeholder list CurrentParameters is
				// used, with CurrentBlock as the bound values.
				var conditions = new WhereConditionsAndParametersTemplate<string>(identitys, MaxSQLQueryLength);
				while (conditions.MoveNext())
				{
					string strQuery = string.Format("SELECT id, identityNode FROM {0} WHERE identityNode IN ({1})", tableName,
						string.IsNullOrEmpty(conditions.QueryOnly) ? conditions.CurrentParameters : conditions.QueryOnly);
					using (var reader = GetData(strQuery, conditions.CurrentBlock, Guid.Empty))
					{
						try
						{
							while (reader.Read())
							{
								var id = CAnchor.CreateNew(GetReaderString(0));
								string identity = GetReaderString(1);
								// Rows with an empty identity are skipped. The indexer overwrites
								// the empty anchor, and a repeated identity keeps the id of the
								// last row read.
								if (!string.IsNullOrEmpty(identity))
									result[identity] = id;
							}
						}
						finally
						{
							CloseReader();
						}
					}
				}
			}
			catch (Exception e)
			{
				// After a failure, ids found in earlier blocks are kept and the rest stay empty
				// anchors.
				Log.Write(e);
			}
			return result;
		}

		/// <summary>
		/// Fills the additional columns of the record from its row. When the query fails the missing columns
		/// are added to the table and the query is run once more.
		/// </summary>
		public void LoadAdditionalColumns(ConfigDBRecord rec)
		{
			if (rec.additionalColumns.Count == 0)
				return;

			// PostgreSQL and Oracle get bare column names; other drivers get names in brackets, so
			// "x" becomes "[x]".
			string columnPattern = IsPostGre || IsOracle ? "{0}" : "[{0}]";
			var query = new StringBuilder("SELECT ");
			// Keeps the dictionary's key order, so reader ordinal i matches columnsList[i].
			var columnsList = new List<string>(rec.additionalColumns.Count);
			foreach (var pair in rec.additionalColumns)
			{
				if (columnsList.Count > 0)
					query.Append(", ");
				query.AppendFormat(columnPattern, DatabaseUtil.GetColumnName(pair.Key));
				columnsList.Add(pair.Key);
			}
			// Uses rec.tableName as given, not passed through GetTableName as in the other
			// queries.
			query.AppendFormat(" FROM {0} WHERE id = ?", rec.tableName);

			try
			{
				LoadAdditionalColumnsHelper(rec, query.ToString(), columnsList);
			}
			catch (Exception ex)
			{
				// The first failure is treated as missing columns: the table is updated with the
				// record's columns and the query is tried once more. Only the first exception is
				// logged if the retry also fails.
				UpdateDictionaryColumns(rec.tableName, rec.additionalColumns, Guid.Empty);
				try
				{
					LoadAdditionalColumnsHelper(rec, query.ToString(), columnsList);
				}
				catch (Exception)
				{
					Log.Write(ex);
				}
			}
		}

		private void LoadAdditionalColumnsHelper(ConfigDBRecord rec, string query, List<string> columnsList)
		{
			// rec.Id fills the single id placeholder. Rows are read through ReadReader rather than
			// through the returned reader.
			using (GetData(query, new List<CAnchor> { rec.Id }, Guid.Empty))
			{
				try
				{
					// Only the first row is used; with no row, the column values are left as they
					// were.
					if (ReadReader())
					{
						int i = 0;
						foreach (var column in columnsList)
						{
							// NULL becomes "" so callers never see null here.
							rec.additionalColumns[column] = IsReaderDBNull(i) ? "" : GetReaderString(i);
							i++;
						}
					}
				}
				finally
				{
					CloseReader();
				}
			}
		}

		/// <summary>
		/// Fills, in place, the additional columns of records of one dictionary; the columns asked for are
		/// those of the first record.
		/// </summary>
		public void LoadAdditionalColumns(string dictionaryName, List<ConfigDBRecord> recs)
		{
			if (recs.Count == 0)
				return;
			try
			{
				// A duplicate record Id makes Add throw. The catch at the end then logs it and
				// nothing is loaded.
				var map = new Dictionary<CAnchor, ConfigDBRecord>(recs.Count);
				var ids = new List<CAnchor>(recs.Count);
				foreach (var rec in recs)
				{
					map.Add(rec.Id, rec);
					ids.Add(rec.Id);
				}

				string columnPattern = IsPostGre || IsOracle ? "{0}" : "[{0}]";
				var columns = new StringBuilder();
				// The column list comes from recs[0] only. Other records get these columns set
				// through the indexer, which adds any key they lack.
				var columnList = new List<string>(recs[0].additionalColumns.Count);
				foreach (var pair in recs[0].additionalColumns)
				{
					if (columnList.Count > 0)
						columns.Append(", ");
					columns.AppendFormat(columnPattern, DatabaseUtil.GetColumnName(pair.Key));
					columnList.Add(pair.Key);
				}

				var tableName = DatabaseUtil.GetTableName(dictionaryName);
				var conditions = new WhereConditionsAndParameters(ids, MaxSQLQueryLength);
				while (conditions.MoveNext())
				{
					// id is column 0, so additional columns start at ordinal 1.
					var query = string.Format("SELECT id, {0} FROM {1} WHERE id IN ({2})", columns, tableName, conditions.CurrentParameters);
					using (GetData(query, conditions.CurrentBlock, Guid.Empty))
					{
						try
						{
							while (ReadReader())
							{
								// A returned id missing from map throws KeyNotFoundException. That
								// exception is logged and stops the remaining blocks.
								var rec = map[CAnchor.CreateNew(GetReaderString(0))];
								int i = 1;
								foreach (var column in columnList)
								{
									rec.additionalColumns[column] = GetReaderString(i);
									i++;
								}
							}
						}
						finally
						{
							CloseReader();
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Write(e);
			}
		}

		/// <summary>
		/// Runs SELECT fields FROM table postfix and returns the rows as strings (null for NULL).
		/// </summary>
		public List<List<string>> GetCustomSelect(List<string> fields, string tableName, string postfix)
		{
			var result = new List<List<string>>();
			try
			{
				// Fields are joined as given and postfix is appended raw. For example, fields
				// ["a","b"] with postfix "ORDER BY a" gives "SELECT a, b FROM <table> ORDER BY a";
				// a null postfix becomes "".
				string query = string.Format("SELECT {0} FROM {1} {2}", string.Join(", ", fields), DatabaseUtil.GetTableName(tableName), postfix ?? "");
				using (GetData(query, Guid.Empty))
				{
					try
					{
						while (ReadReader())
						{
							var item = new List<string>(fields.Count);
							for (int i = 0; i < fields.Count; i++)
							{
								// NULL gives null, a string is kept, an int uses ToString, and any
								// other value uses Convert.ToString with the current culture, so a
								// decimal 1.5 may come out as "1,5".
								object value = IsReaderDBNull(i) ? null : GetReaderValue(i);
								string s = value as string;
								if (s == null && value is int)
									s = ((int)value).ToString();
								else if (s == null && value != null)
									s = Convert.ToString(value);
								item.Add(s);
							}
							result.Add(item);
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
			// After a failure, the rows read before it are still returned.
			return result;
		}

		#endregion

		#region Files

		/// <summary>
		/// Loose mode finds any file whose name contains fileName.
		/// </summary>
		public bool CheckFileExists(string fileName, bool strongCompare)
		{
			bool result = false;
			// Strong mode matches the whole name. Loose mode wraps the name as "%name%", so
			// "a.txt" matches "dir\a.txt".
			string strQuery = strongCompare
				? string.Format("SELECT fileName FROM {0} WHERE fileName = ?", "FilesTable")
				: string.Format("SELECT fileName FROM {0} WHERE fileName LIKE ?", "FilesTable");
			// Under PostgreSQL each backslash is doubled, because backslash is the default LIKE
			// escape there.
			using (var reader = GetData(strQuery, new List<string> { strongCompare ? fileName : string.Format("%{0}%", IsPostGre ? fileName.Replace("\\", @"\\") : fileName) }, Guid.Empty))
			{
				try
				{
					// True when at least one row exists. Query errors are not caught here and
					// reach the caller.
					result = reader.Read();
				}
				finally
				{
					CloseReader();
				}
			}
			return result;
		}

		/// <summary>
		/// Information on one file of FilesTable, or null when there is none.
		/// </summary>
		public ConfigFileInfo GetFile(string fileName)
		{
			ConfigFileInfo result = null;
			DbDataReader reader;
			try
			{
				// If the full query fails for any reason, only fileName is queried. A failure of
				// that second query propagates.
				reader = GetData(string.Format("SELECT fileName, userName, creationDate, fileSize FROM {0} WHERE fileName = ?", "FilesTable"),
					new List<string> { fileName }, Guid.Empty);
			}
			catch
			{
				reader = GetData(string.Format("SELECT fileName FROM {0} WHERE fileName = ?", "FilesTable"),
					new List<string> { fileName }, Guid.Empty);
			}

			try
			{
				// When several rows match, the last one read wins.
				while (reader.Read())
				{
					result = new ConfigFileInfo { fileName = GetReaderString(0) };
					// FieldCount tells which query ran; after the fallback, only fileName is set.
					if (reader.FieldCount >= 4)
					{
						result.userName = IsReaderDBNull(1) ? "" : GetReaderString(1);
						// A NULL creation date is reported as the current local time.
						result.creationDate = IsReaderDBNull(2) ? DateTime.Now : GetReaderDateTime(2);
						result.fileSize = GetReaderInt32WithCheckDBNull(3);
					}
				}
			}
			finally
			{
				CloseReader();
			}
			return result;
		}

		/// <summary>
		/// Replaces the stored checksum of the file; failures are logged.
		/// </summary>
		public void SaveFileChecksum(string fileName, string checksum, Guid parentTransaction)
		{
			try
			{
				// Deleting first and then inserting leaves one row per file from this method when
				// both statements succeed.
				Execute(string.Format("DELETE FROM {0} WHERE fileName = ?", "FileChecksumTable"), new List<string> { fileName }, parentTransaction, 30);
				Execute(string.Format("INSERT INTO {0} ( fileName, checksum ) VALUES ( ?, ?) ", "FileChecksumTable"), new List<string> { fileName, checksum }, parentTransaction, 30);
			}
			catch (Exception e)
			{
				Log.Write(e);
			}
		}

		/// <summary>
		/// The stored checksum of the file, "" when it is NULL, null when there is none.
		/// </summary>
		public string LoadFileChecksum(string fileName, Guid parentTransaction)
		{
			string fileCheckSum = null;
			try
			{
				using (var reader = GetData(string.Format("SELECT checksum FROM {0} WHERE fileName=?", "FileChecksumTable"), new List<string> { fileName }, parentTransaction))
				{
					try
					{
						if (reader.HasRows && reader.Read())
							fileCheckSum = !IsReaderDBNull(0) ? (GetReaderString(0) ?? "") : "";
					}
					finally
					{
						CloseReader();
					}
				}
			}
			catch (Exception e)
			{
				Log.Write(e);
			}
			return fileCheckSum;
		}

		#endregion

		#region Links

		/// <summary>
		/// Rewrites all links of Id1: the old rows are deleted, then each Id2 is inserted with its position as
		/// sequenceNumber. Returns 1 on success, 0 after logging a failure.
		/// </summary>
		public int SaveLinksTable(LinkInfo links, Guid transaction)
		{
			try
			{
				// All rows of Id1 are removed first, so the list written afterwards replaces the
				// old one completely.
				Execute(string.Format("DELETE FROM {0} WHERE id1 = ?", links.LinksTableName), new List<CAnchor> { links.Id1 }, transaction, 30);

				// Rows go one at a time when there is at most one Id2, under Access, or when
				// multi-insert is off. Id2 [x, y] writes (Id1,x,0) and (Id1,y,1); an empty Id2
				// only deletes.
				if (links.Id2.Count <= 1 || IsMSAccess || !IsUseMultiInsert)
				{
					int i = 0;
					foreach (var id2 in links.Id2)
					{
						Execute(string.Format("INSERT INTO {0} ( id1, id2, sequenceNumber ) VALUES ( ?, ?, {1})", links.LinksTableName, i),
							new List<CAnchor> { links.Id1, id2 }, transaction, 30);
						i++;
					}
				}
				else
				{
					var parameters = new List<string>();
					int j = 0;
					foreach (var id2 in links.Id2)
					{
						// Values are flattened into id1, id2, sequenceNumber triples as strings.
						// InsertValuesAndParameters splits them into statements that fit
						// MaxSQLQueryLength, with IsOracle passed for the dialect.
						parameters.AddRange(new List<string> { links.Id1.ToString(), id2.ToString(), j.ToString() });
						j++;
					}
					var insert = new InsertValuesAndParameters(new List<string> { "id1", "id2", "sequenceNumber" }, parameters, MaxSQLQueryLength, links.LinksTableName, IsOracle);
					while (insert.MoveNext())
						Execute(insert.CurrentQuery, insert.CurrentBlock, transaction, 30);
				}
			}
			catch (Exception e)
			{
				Log.Write(e);
				return 0;
			}
			return 1;
		}

		/// <summary>
		/// Each LinksInfo is saved through the overload below. The loop goes on after a failure,
		/// and the result is 1 only if every part returned 1; an empty list gives 1.
		/// </summary>
		public int SaveLinksTable(List<LinksInfo> links, Guid transaction)
		{
			int result = 1;
			foreach (var linksInfo in links)
				result &= SaveLinksTable(linksInfo, transaction);
			return result;
		}

		public int SaveLinksTable(LinksInfo links, Guid transaction)
		{
			// Bitwise AND of 0/1 results, so one failed LinkInfo makes the whole result 0 while
			// the rest are still saved.
			int result = 1;
			foreach (var linkInfo in links.Links)
				result &= SaveLinksTable(linkInfo, transaction);
			return result;
		}

		#endregion
	}
}
