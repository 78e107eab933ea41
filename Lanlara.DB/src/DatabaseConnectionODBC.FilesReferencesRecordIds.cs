/*
 * Handles the delete, file-lookup, reference-link and record-id parts of an ODBC-backed store of
 * dictionary records and configuration files. The delete methods and SaveReferences run SQL
 * through Execute against a transaction Guid; the delete methods treat Guid.Empty as a request to
 * open, commit and roll back their own transaction, and otherwise leave that to the caller. The
 * file and reference readers call GetData, read columns through GetReader* helpers that take no
 * reader argument, and then call CloseReader, so those helpers depend on reader state kept by the
 * class between the two calls. The file and id lookups log and swallow errors, returning null or
 * an empty list. References are rows in ReferencesTable keyed by id and table name, and
 * LoadReferencesFrom and LoadReferencesTo can follow them transitively with a visited set.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Text;
using Lanlara.Xml;

namespace Lanlara.DB
{
	/// <summary>
	/// Класс для чтения и записи конфигурационных файлов из БД
	/// через ODBC драйвер
	/// </summary>
	public partial class DatabaseConnectionODBC : MarshalByRefObject, IDisposable
	{
		#region Работа с файлами

        #region Работа с ссылками
        /// <summary>
        /// Удалить все ссылки на указанную запись в справочнике
        /// </summary>
        /// <param name="records">Перечень удаляемых записей</param>
        /// <param name="dictionaryName">Название справочника</param>
        /// <param name="parentTransaction">Идентификатор родительской транзакции</param>
        /// <returns>0 - удаление не будет выполнено</returns>
        /// <returns>число - кол-во элементов, которые были удалены</returns>
        public int DeleteNodes(List<CAnchor> records, string dictionaryName, Guid parentTransaction)
        {
            // Running total of rows removed from the dictionary table; rows removed from
            // ReferencesTable are not counted.
            int deleted = 0;
            string tableName = DatabaseUtil.GetTableName(dictionaryName);

            // When no parent transaction is given, a local one is opened, and the same Guid.Empty
            // test later decides whether this method commits or rolls it back.
            Guid transaction = parentTransaction;
            try
            {
                if (parentTransaction == Guid.Empty)
                {
                    transaction = BeginTransaction();
                }

                // Change events are collected here and raised only after the loop, so a failure
                // partway through raises none of them.
                var changes = new List<RecordChangedExHandlerArgs>(records.Count);
                foreach (var item in records)
                {
                    // Outgoing reference rows are removed before the record itself, inside the
                    // same transaction, so a rollback restores both together.
                    Execute(string.Format("DELETE FROM {0} WHERE idSrc = ? AND srcTableName = ?", "ReferencesTable"),
                        new List<string>() { item.ToString(), tableName }, transaction);
                    int ret =
                        Execute(string.Format("DELETE FROM {0} WHERE id = ?", tableName), new List<CAnchor>() { item }, transaction);

                    deleted += ret;

                    // The cache entry is dropped even when the DELETE matched no row, so a stale
                    // cached copy of a missing record is cleared as well.
                    cache.Remove(tableName, item, connectionStringHash);

                    // An event is created only for an id that actually removed a row, so unknown
                    // or repeated ids produce no notification.
                    if (ret > 0)
                    {
                        var args = new RecordChangedExHandlerArgs(item, tableName, dictionaryName, Guid.Empty, dsnName, Guid.Empty, null, null, null, DatabaseConnection.DatabaseConnectionEvents.RecordRemovedEx);
                        changes.Add(args);
                    }
                }

                // Events are queued only after this commit when the method owns the transaction;
                // with a parent transaction they are queued once all the deletes have run, before
                // the caller commits.
                if (parentTransaction == Guid.Empty)
                {
                    CommitTransaction(transaction);
                }

                for (int i = 0; i < changes.Count; i++)
                {
                    AddChangeEvent(changes[i]);
                }
            }
            catch
            {
                // Only a transaction opened here is rolled back; a parent transaction is left for
                // the caller, and the exception is rethrown either way.
                if (parentTransaction == Guid.Empty)
                {
                    RollbackTransaction(transaction);
                }
                throw;
            }

            return deleted;
        }

        /// <summary>
        /// Удалить записи по переданным полям
        /// </summary>
        /// <param name="tableName">Имя таблицы, откуда нужно удалять записи</param>
        /// <param name="filteredColumns">Искомые поля</param>
        /// <param name="filteredNotColumns">Не искомые поля</param>
        /// <param name="parentTransaction">Родительская транзакция</param>
        /// <returns>Количество удаленных записей</returns>
        public int DeleteNodes(string tableName, ICollection<KeyValuePair<string, string>> filteredColumns,
                               ICollection<KeyValuePair<string, string>> filteredNotColumns, Guid parentTransaction)
        {
            // Builds and runs a single DELETE whose WHERE clause comes from two filter sets,
            // holding a lock on the connection object for the whole build-and-execute. Example:
            // filteredColumns {a:"1;2", b:""} and filteredNotColumns {c:"x"} give "DELETE FROM T
            // WHERE (a = ? OR a = ?) AND (b = N'' OR b IS NULL) AND c <> ?" with values [1, 2, x].
            int deleted;
            Guid transaction = parentTransaction;

            // The lock covers BeginTransaction through CommitTransaction, so two calls on the same
            // connection object never interleave their statements.
            lock (connectionOdbc)
            {
                if (parentTransaction == Guid.Empty)
                {
                    transaction = BeginTransaction();
                }

                try
                {
                    var sb = new StringBuilder(string.Format("DELETE FROM {0} WHERE ", tableName));

                    int i = 0;

                    var values = new List<string>();
                    // The MS Access flag is read once, because it decides whether empty-string
                    // literals get the N (Unicode) prefix, which other dialects accept and Access
                    // does not.
                    bool isMsAccess = IsMSAccess;

                    foreach (var column in filteredColumns)
                    {
                        // Each filter value may hold several alternatives separated by ';'; empty
                        // pieces are dropped, so "" or ";;" leaves no alternatives and falls into
                        // the empty-or-NULL test below.
                        string[] _values = column.Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        if (_values.Length > 0)
                        {
                            int j = 0;
                            sb.Append("(");
                            foreach (var item in _values)
                            {
                                // Alternatives for one column are ORed inside parentheses and sent
                                // as parameters, so "1;2" on column a yields (a = ? OR a = ?) with
                                // two values.
                                sb.AppendFormat("{0} = ?", column.Key);
                                values.Add(item);

                                if (j < _values.Length - 1)
                                    sb.Append(" OR ");
                                j++;
                            }
                            sb.Append(")");
                        }
                        else
                        {
                            // With no usable value the column must be empty or NULL; the literal
                            // '' is written into the SQL text because there is no value to bind.
                            sb.AppendFormat("({0} = {1}'' OR {0} IS NULL)", column.Key, isMsAccess ? "" : "N");
                        }

                        // Column groups are joined with AND; the counter i only decides whether a
                        // separator follows the current group.
                        if (i < filteredColumns.Count - 1)
                            sb.Append(" AND ");
                        i++;
                    }

                    // The exclusion part is appended only when it has entries, and the leading AND
                    // joins it to the inclusion part.
                    if (filteredNotColumns.Count > 0)
                    {
                        sb.Append(" AND ");

                        i = 0;
                        foreach (var column in filteredNotColumns)
                        {
                            // Exclusion values split the same way, but each alternative becomes
                            // column <> ? joined by AND, so a row is deleted only if it differs
                            // from every listed value.
                            string[] _values = column.Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            if (_values.Length > 0)
                            {
                                int j = 0;
                                foreach (var item in _values)
                                {
                                    sb.AppendFormat("{0} <> ?", column.Key);
                                    values.Add(item);

                                    if (j < _values.Length - 1)
                                        sb.Append(" AND ");
                                    j++;
                                }
                            }
                            else
                            {
                                // An exclusion with no values requires the column to be both
                                // non-empty and non-NULL.
                                sb.AppendFormat("({0} <> {1}'' AND {0} IS NOT NULL)", column.Key, isMsAccess ? "" : "N");
                            }

                            if (i < filteredNotColumns.Count - 1)
                                sb.Append(" AND ");
                            i++;
                        }
                    }

                    // Parameters are bound in the order the placeholders were appended, inclusion
                    // values first and exclusion values after, which keeps them lined up with the
                    // ? marks.
                    deleted = Execute(sb.ToString(), values, transaction);

                    if (parentTransaction == Guid.Empty)
                    {
                        CommitTransaction(transaction);
                    }
                }
                catch
                {
                    // Only a transaction opened by this call is rolled back; the lock is released
                    // as the exception leaves the lock block.
                    if (parentTransaction == Guid.Empty)
                    {
                        RollbackTransaction(transaction);
                    }

                    throw;
                }
            }

            return deleted;
        }
        #endregion

        /// <summary>
        /// Возвращает перечень имен файлов в базе
        /// </summary>
        /// <returns>массив имен файлов или null</returns>
        public ConfigFileInfo[] GetFiles(DatabaseTransaction transaction = null)
        {
            // Lists every row of FilesTable; the result is null both when the table is empty and
            // when reading failed, because errors are logged and not rethrown.
            var configFilesList = new List<ConfigFileInfo>();

            try
            {
                DbDataReader reader;
                // The four-column query is tried first; if it throws, the query is repeated with
                // fileName only, and the FieldCount check below tells which form succeeded.
                try
                {
                    reader = GetData(string.Format("SELECT fileName, userName, creationDate, fileSize FROM {0}",
                        "FilesTable"), (Guid)transaction);
                }
                catch
                {
                    reader = GetData(string.Format("SELECT fileName FROM {0}", "FilesTable"), (Guid)transaction);
                }

                while (reader.Read())
                {
                    var cfileInfo = new ConfigFileInfo { fileName = GetReaderString(0) };
                    // Extra details are filled only when the reader returned at least four
                    // columns; otherwise userName, creationDate and fileSize keep their defaults.
                    if (reader.FieldCount >= 4)
                    {
                        cfileInfo.userName = IsReaderDBNull(1) ? "" : GetReaderString(1);
                        // A NULL creation date is reported as the current time, not as a missing
                        // value.
                        cfileInfo.creationDate = IsReaderDBNull(2) ? DateTime.Now : GetReaderDateTime(2);
                        cfileInfo.fileSize = GetReaderInt32WithCheckDBNull(3);
                    }
                    configFilesList.Add(cfileInfo);
                }
            }
            catch (Exception e)
            {
                LogRoute.Log.Write(e);
            }
            finally
            {
                // CloseReader runs on every path, including after a logged error, so the reader
                // state shared by the GetReader* helpers is released before the next query.
                CloseReader();
            }

            // An empty list is turned into null, so callers must check for null and never get an
            // empty array.
            if (configFilesList.Count <= 0)
                return null;

            return configFilesList.ToArray();
        }

        /// <summary>
        /// Проверяет наличие конфигурационного файла в базе
        /// </summary>
        /// <param name="fileName">Имя искомого файла</param>
        /// <param name="strongCompare">Проверять ли полное совпадение имен файлов, а не через операцию Like</param>
        /// <returns>существует ли указанный файл в базе</returns>
        public ConfigFileInfo[] GetFiles(string fileName, bool strongCompare, bool onlyNames)
        {
            // Looks up files by exact name or by substring; onlyNames limits the query to the
            // fileName column, and the FieldCount check later skips the details in that case.
            var configFilesList = new List<ConfigFileInfo>();

            DbDataReader reader;
            try
            {
                string columns = onlyNames ? "fileName" : "fileName, userName, creationDate, fileSize";
                if (strongCompare)
                {
                    // Exact match binds the name as a parameter with '='.
                    reader = GetData(string.Format("SELECT {0} FROM {1} WHERE fileName = ?", columns, "FilesTable"),
                        new List<string> { fileName }, Guid.Empty);
                }
                else
                {
                    // Substring match wraps the name in % on both sides; on PostgreSQL each
                    // backslash is doubled because backslash is the default LIKE escape there.
                    // Example: "dir\a" becomes "%dir\\a%".
                    reader =
                        GetData(string.Format("SELECT {0} FROM {1} WHERE fileName LIKE ?", columns, "FilesTable"),
                            new List<string> { string.Format("%{0}%", IsPostGre ? fileName.Replace("\\", @"\\") : fileName) }, Guid.Empty);
                }
            }
            catch
            {
                // The fallback repeats the same filter with fileName only; it sits outside any
                // try, so an error from this second query reaches the caller, unlike errors raised
                // while reading rows.
                if (strongCompare)
                {
                    reader = GetData(string.Format("SELECT fileName FROM {0} WHERE fileName = ?", "FilesTable"),
                        new List<string> { fileName }, Guid.Empty);
                }
                else
                {
                    reader =
                        GetData(string.Format("SELECT fileName FROM {0} WHERE fileName LIKE ?", "FilesTable"),
                            new List<string> { string.Format("%{0}%", IsPostGre ? fileName.Replace("\\", @"\\") : fileName) }, Guid.Empty);
                }
            }

            try
            {
                // Rows are read in a separate try so that a read error is logged, CloseReader
                // still runs, and whatever rows were collected are returned.
                while (reader.Read())
                {
                    var cfileInfo = new ConfigFileInfo { fileName = GetReaderString(0) };
                    if (reader.FieldCount >= 4)
                    {
                        cfileInfo.userName = IsReaderDBNull(1) ? "" : GetReaderString(1);
                        cfileInfo.creationDate = IsReaderDBNull(2) ? DateTime.Now : GetReaderDateTime(2);
                        cfileInfo.fileSize = GetReaderInt32WithCheckDBNull(3);
                    }
                    configFilesList.Add(cfileInfo);
                }
            }
            catch (Exception e)
            {
                LogRoute.Log.Write(e);
            }
            finally
            {
                CloseReader();
            }

            if (configFilesList.Count <= 0)
                return null;

            return configFilesList.ToArray();
        }

        /// <summary>
        /// Проверяет наличие конфигурационных файлов, которые начинаются с переданного в качестве параметра текста
        /// </summary>
        /// <param name="fileName">Текст, с которого начинается имя файла/файлов</param>
        /// <returns>Перечень файлов, начинающихся с указанного текста</returns>
        public ConfigFileInfo[] GetFilesStartedWith(string fileName)
        {
            // Prefix search: the pattern is the name followed by %, with backslashes doubled for
            // PostgreSQL as in the substring search.
            var configFilesList = new List<ConfigFileInfo>();

            try
            {
                // The reader is disposed by the using block and CloseReader is also called in
                // finally, so both the local reader and the class-held reader state are released.
                using (DbDataReader reader = GetData(string.Format("SELECT fileName, userName, creationDate, fileSize FROM {0} WHERE fileName LIKE ?", "FilesTable"),
                    new List<string> { string.Format("{0}%", IsPostGre ? fileName.Replace("\\", @"\\") : fileName) }, Guid.Empty))
                {
                    while (reader.Read())
                    {
                        var cfileInfo = new ConfigFileInfo { fileName = GetReaderString(0) };
                        if (reader.FieldCount >= 4)
                        {
                            cfileInfo.userName = IsReaderDBNull(1) ? "" : GetReaderString(1);
                            cfileInfo.creationDate = IsReaderDBNull(2) ? DateTime.Now : GetReaderDateTime(2);
                            cfileInfo.fileSize = GetReaderInt32WithCheckDBNull(3);
                        }
                        configFilesList.Add(cfileInfo);
                    }
                }
            }
            catch (Exception e)
            {
                LogRoute.Log.Write(e);
            }
            finally
            {
                CloseReader();
            }

            if (configFilesList.Count <= 0)
                return null;

            return configFilesList.ToArray();
        }

        /// <summary>
        /// Проверяет наличие конфигурационных файлов, которые заканчиваются на переданный в качестве параметра текст
        /// </summary>
        /// <param name="fileName">Текст, которым заканчивается имя файла/файлов</param>
        /// <returns>Перечень файлов, заканчивающихся на указанный текст</returns>
        public ConfigFileInfo[] GetFilesEndedWith(string fileName)
        {
            // Suffix search: the pattern is % followed by the name, so "abc" matches any fileName
            // that ends in "abc".
            var configFilesList = new List<ConfigFileInfo>();

            try
            {
                using (DbDataReader reader = GetData(string.Format("SELECT fileName, userName, creationDate, fileSize FROM {0} WHERE fileName LIKE ?", "FilesTable"),
                    new List<string> { string.Format("%{0}", IsPostGre ? fileName.Replace("\\", @"\\") : fileName) }, Guid.Empty))
                {
                    while (reader.Read())
                    {
                        var cfileInfo = new ConfigFileInfo { fileName = GetReaderString(0) };
                        if (reader.FieldCount >= 4)
                        {
                            cfileInfo.userName = IsReaderDBNull(1) ? "" : GetReaderString(1);
                            cfileInfo.creationDate = IsReaderDBNull(2) ? DateTime.Now : GetReaderDateTime(2);
                            cfileInfo.fileSize = GetReaderInt32WithCheckDBNull(3);
                        }
                        configFilesList.Add(cfileInfo);
                    }
                }
            }
            catch (Exception e)
            {
                LogRoute.Log.Write(e);
            }
            finally
            {
                CloseReader();
            }

            if (configFilesList.Count <= 0)
                return null;

            return configFilesList.ToArray();
        }

        /// <summary>
        /// Проверяет наличие конфигурационных файлов, которые начинаются и заканчиваются на переданные в качестве параметра текст
        /// </summary>
        /// <param name="fileNameStart">Текст, с которого начинается имя файла/файлов</param>
        /// <param name="fileNameEnd">Текст, которым заканчивается имя файла/файлов</param>
        /// <returns>Перечень файлов, начинающихся и заканчивающихся на указанный текст</returns>
        public ConfigFileInfo[] GetFilesStartedEndedWith(string fileNameStart, string fileNameEnd)
        {
            // Matches names that start with fileNameStart and end with fileNameEnd, with anything
            // in between.
            var configFilesList = new List<ConfigFileInfo>();

            try
            {
                // A literal % in the start text is escaped before it is placed in the pattern:
                // Access uses the bracket form [%], other databases use ^% together with the
                // ESCAPE '^' clause added to the query. Example: start "50%" and end ".xml" give
                // "50^%%.xml" outside Access and "50[%]%.xml" in Access.
                fileNameStart = fileNameStart.Replace("%", IsMSAccess ? "[%]" : @"^%");
                // The ESCAPE clause is emitted only outside Access, matching the escape form
                // chosen in the line above.
                using (DbDataReader reader = GetData(string.Format("SELECT fileName, userName, creationDate, fileSize FROM {0} WHERE fileName LIKE ? {1}", "FilesTable", IsMSAccess ? "" : "ESCAPE '^'"),
                    new List<string>
							{
								string.Format(@"{0}%{1}",
									fileNameStart,
									fileNameEnd)
							}, Guid.Empty))
                {
                    while (reader.Read())
                    {
                        var cfileInfo = new ConfigFileInfo { fileName = GetReaderString(0) };
                        if (reader.FieldCount >= 4)
                        {
                            cfileInfo.userName = IsReaderDBNull(1) ? "" : GetReaderString(1);
                            cfileInfo.creationDate = IsReaderDBNull(2) ? DateTime.Now : GetReaderDateTime(2);
                            cfileInfo.fileSize = GetReaderInt32WithCheckDBNull(3);
                        }
                        configFilesList.Add(cfileInfo);
                    }
                }
            }
            catch (Exception e)
            {
                LogRoute.Log.Write(e);
            }
            finally
            {
                CloseReader();
            }

            if (configFilesList.Count <= 0)
                return null;

            return configFilesList.ToArray();
        }

        /// <summary>
        /// Проверяет наличие конфигурационных файлов, которые начинаются и заканчиваются на переданные в качестве параметра текст
        /// </summary>
        /// <param name="fileNameStart">Текст, с которого начинается имя файла/файлов</param>
        /// <param name="fileNameEnd">Текст, которым заканчивается имя файла/файлов</param>
        /// <returns>Перечень файлов, начинающихся и заканчивающихся на указанный текст</returns>
        public ConfigFileInfo[] GetFilesNamesStartedEndedWith(string fileNameStart, string fileNameEnd)
        {
            // Same pattern rules as GetFilesStartedEndedWith, but only fileName is selected and
            // each result carries just the name.
            var configFilesList = new List<ConfigFileInfo>();

            try
            {
                // The start text is escaped the same way as in GetFilesStartedEndedWith, so the
                // two methods match the same set of names.
                fileNameStart = fileNameStart.Replace("%", IsMSAccess ? "[%]" : @"^%");
                using (DbDataReader reader = GetData(
                    string.Format("SELECT fileName FROM {0} WHERE fileName LIKE ? {1}", "FilesTable", IsMSAccess ? "" : @"ESCAPE '^'"),
                    new List<string>
							{
								string.Format(@"{0}%{1}",
									fileNameStart,
									fileNameEnd)
							}, Guid.Empty))
                {
                    while (reader.Read())
                    {
                        var cfileInfo = new ConfigFileInfo { fileName = GetReaderString(0) };
                        configFilesList.Add(cfileInfo);
                    }
                }
            }
            catch (Exception e)
            {
                LogRoute.Log.Write(e);
            }
            finally
            {
                CloseReader();
            }

            if (configFilesList.Count <= 0)
                return null;

            return configFilesList.ToArray();
        }
        #endregion

		#region Работа с ссылками
		/// <summary>
		/// Сохранить ссылки
		/// </summary>
		/// <param name="referencesInfo">Перечень ссылок на документы</param>
		/// <param name="transaction">Идентификатор транзакции</param>
		/// <returns></returns>
		public int SaveReferences(ReferencesInfo referencesInfo, Guid transaction)
		{
			// Replaces every outgoing reference of the record: the old rows for this source id and
			// table are deleted first, so an empty References list simply clears them. No
			// transaction is opened here; the caller's Guid is passed through unchanged.
			string srcTableName = DatabaseUtil.GetTableName(referencesInfo.Record.Dictionary);
			Execute(string.Format("DELETE FROM {0} WHERE idSrc = ? AND srcTableName = ?", "ReferencesTable"),
				new List<string> { referencesInfo.Record.Id.ToString(), srcTableName }, transaction);
			// Rows are inserted one statement at a time when there is at most one reference, when
			// the database is Access, or when multi-row inserts are turned off.
			if (referencesInfo.References.Count <= 1 || IsMSAccess || !IsUseMultiInsert)
			{
				foreach (ReferenceInfo reference in referencesInfo.References)
				{
					// Each row binds four values in column order: source id, source table,
					// destination id and destination table name.
					string sqlQuery = string.Format("INSERT INTO {0} (idSrc, srcTableName, idDest, destTableName) VALUES (?, ?, ?, ?) ", "ReferencesTable");
					Execute(sqlQuery,
						new List<string>
						{
							referencesInfo.Record.Id.ToString(),
							srcTableName,
							reference.Id.ToString(),
							DatabaseUtil.GetTableName(reference.Dictionary)
						}, transaction);
				}
			}
			else
			{
				// For batch insert the values are flattened, four per reference in the same column
				// order as the list below, so row k occupies positions 4k to 4k+3.
				var values = new List<string>();
				foreach (ReferenceInfo reference in referencesInfo.References)
				{
					var row = new List<string> { referencesInfo.Record.Id.ToString(), srcTableName, reference.Id.ToString(), DatabaseUtil.GetTableName(reference.Dictionary) };
					values.AddRange(row);
				}
				var columns = new List<string>() { "idSrc", "srcTableName", "idDest", "destTableName" };
				// InsertValuesAndParameters cuts the flattened rows into statements bounded by
				// MaxSQLQueryLength, with Oracle passed as a separate flag, and each MoveNext
				// yields one query with its parameter block.
				var inserts = new InsertValuesAndParameters(columns, values, MaxSQLQueryLength, "ReferencesTable", IsOracle);
				while (inserts.MoveNext())
				{
					Execute(inserts.CurrentQuery, inserts.CurrentBlock, transaction);
				}
			}

			// Always returns 1 when no exception is thrown; a failure propagates to the caller.
			return 1;
		}

		/// <summary>
		/// Загрузить перечень ссылок node в списке references
		/// </summary>
		/// <param name="referencesInfo">Перечень ссылок</param>
		/// <param name="allowIndirect">Разрешить получение ссылок в обратном направлении</param>
		/// <returns></returns>
		public int LoadReferencesFrom(ReferencesInfo referencesInfo, bool allowIndirect)
		{
			// Appends the record's direct outgoing references to referencesInfo.References without
			// clearing it first, then, if allowIndirect is set, also appends the references
			// reachable from those.
			string sqlQuery = string.Format("SELECT idDest, destTableName FROM {0} WHERE idSrc = ? AND srcTableName = ?", "ReferencesTable");

			// The reader is disposed by using, and CloseReader in finally releases the class-held
			// reader state even if a row fails to parse.
			using (DbDataReader reader = GetData(sqlQuery, new List<string>() { referencesInfo.Record.Id.ToString(), DatabaseUtil.GetTableName(referencesInfo.Record.Dictionary) }, Guid.Empty))
			{
				try
				{
					while (reader.Read())
					{
						var id = CAnchor.CreateNew(GetReaderString(0));
						string destTableName = GetReaderString(1);
						var refInfo = new ReferenceInfo(id, destTableName);

						referencesInfo.References.Add(refInfo);
					}
				}
				finally
				{
					CloseReader();
				}
			}

			if (allowIndirect)
			{
				// Visited keys are "id|table" strings seeded with the starting record, so a cycle
				// that leads back to it stops there. Example: A→B, B→C, C→A: the walk from B adds
				// C, the walk from C adds A and then stops because A is already visited, so A's
				// list becomes B plus C and A.
				var visited = new HashSet<string> { referencesInfo.Record.Id.ToString() + "|" + DatabaseUtil.GetTableName(referencesInfo.Record.Dictionary) };
				var referencesToReferences = new UniqueList<ReferenceInfo>();
				foreach (ReferenceInfo reference in referencesInfo.References)
				{
					CollectReferencesFrom(reference, visited, referencesToReferences);
				}

				// Indirect references are added after all direct ones, so the direct references
				// come first in the list.
				referencesInfo.References.AddRange(referencesToReferences);
			}

			return 1;
		}

		/// <summary>
		/// Рекурсивно собрать ссылки из документа node, пропуская уже обработанные документы
		/// </summary>
		private void CollectReferencesFrom(ReferenceInfo node, HashSet<string> visited, UniqueList<ReferenceInfo> result)
		{
			// Marks the node visited before querying it, so each node is expanded at most once
			// even when reachable by several paths; an already visited node returns without adding
			// anything.
			if (!visited.Add(node.Id.ToString() + "|" + DatabaseUtil.GetTableName(node.Dictionary)))
				return;
			var referencesInfoReference = new ReferencesInfo(node.Id, node.Dictionary);
			// Called with allowIndirect false so that each call fetches one level only, and the
			// depth-first walk is driven by this method and its visited set.
			LoadReferencesFrom(referencesInfoReference, false);
			foreach (ReferenceInfo reference in referencesInfoReference.References)
			{
				// A reference is added to result before the visited check in the recursive call,
				// so nodes already visited, including the start record, can still appear in the
				// result.
				result.Add(reference);
				CollectReferencesFrom(reference, visited, result);
			}
		}

		/// <summary>
		/// Загрузить перечень ссылок на документ node
		/// </summary>
		/// <param name="node">Ссылка на документ, для которого надо загрузить перечень ссылок</param>
		/// <param name="allowIndirect">Разрешить косвенное получение ссылок</param>
		/// <returns></returns>
		public UniqueList<ReferenceInfo> LoadReferencesTo(ReferenceInfo node, bool allowIndirect)
		{
			// Reverse lookup: reads the rows whose destination is the node and returns each source
			// id with its table, in a new list rather than one passed in.
			var references = new UniqueList<ReferenceInfo>();

			string sqlQuery = string.Format("SELECT idSrc, srcTableName FROM {0} WHERE idDest = ? AND destTableName = ?", "ReferencesTable");
			using (DbDataReader reader = GetData(sqlQuery, new List<string> { node.Id.ToString(), DatabaseUtil.GetTableName(node.Dictionary) }, Guid.Empty))
			{
				try
				{
					while (reader.Read())
					{
						var id = CAnchor.CreateNew(GetReaderString(0));
						string srcTableName = GetReaderString(1);
						var refInfo = new ReferenceInfo(id, srcTableName);

						references.Add(refInfo);
					}
				}
				finally
				{
					CloseReader();
				}
			}

			// With allowIndirect, the sources of those sources are collected transitively, using
			// the same visited-key scheme as LoadReferencesFrom.
			if (allowIndirect)
			{
				var referencesToReferences = new UniqueList<ReferenceInfo>();
				var visited = new HashSet<string> { node.Id.ToString() + "|" + DatabaseUtil.GetTableName(node.Dictionary) };
				foreach (ReferenceInfo reference in references)
				{
					CollectReferencesTo(reference, visited, referencesToReferences);
				}

				references.AddRange(referencesToReferences);
			}

			return references;
		}

		/// <summary>
		/// Рекурсивно собрать ссылки на документ node, пропуская уже обработанные документы
		/// </summary>
		private void CollectReferencesTo(ReferenceInfo node, HashSet<string> visited, UniqueList<ReferenceInfo> result)
		{
			// The visited check stops cycles; each node is queried once through LoadReferencesTo
			// with allowIndirect false, which returns only direct referrers.
			if (!visited.Add(node.Id.ToString() + "|" + DatabaseUtil.GetTableName(node.Dictionary)))
				return;
			foreach (ReferenceInfo reference in LoadReferencesTo(node, false))
			{
				result.Add(reference);
				CollectReferencesTo(reference, visited, result);
			}
		}
		#endregion

        #region Работа со справочниками записей
        /// <summary>
        /// Загрузить перечень идентификаторов записей по идентификатору
        /// </summary>
        /// <param name="dictionaryName">Имя справочника</param>
        /// <param name="identity">Идентификатор записи</param>
        /// <param name="strongCompare">true - строгое сравнение, false - свободное сравнение (знак * или ?)</param>
        /// <param name="fromDate">Начиная с указанной даты (creationDate)</param>
        /// <param name="toDate">Заканчивая указанной датой (creationDate)</param>
        /// <param name="dictionarySort"></param>
        /// <returns></returns>
        public List<CAnchor> GetRecordsIdByIdentity(string dictionaryName, string identity, bool strongCompare, DateTime? fromDate, DateTime? toDate, DictionarySortType dictionarySort)
        {
            // Returns record ids whose identityNode matches the given identity; errors are logged
            // and whatever ids were read before the error are returned.
            var nodes = new List<CAnchor>();
            string tableName = DatabaseUtil.GetTableName(dictionaryName);

            try
            {
                // The exact-match query and its parameter list are always built, but they are used
                // only when strongCompare is true; a null identity turns the test into
                // identityNode IS NULL with no parameter.
                var parameters = identity != null ? new List<Pair<string, OdbcType>> { new Pair<string, OdbcType>(identity, OdbcType.NVarChar) } : new List<Pair<string, OdbcType>>();
                string sqlQuery =
                    identity != null ? string.Format("SELECT id FROM {0} WHERE identityNode=?", tableName) : string.Format("SELECT id FROM {0} WHERE identityNode IS NULL", tableName);
                if (fromDate != null)
                {
                    sqlQuery += " AND creationDate >= ?";
                    // Date limits are sent as strings produced by DateTimeToStringForRecord and
                    // compared against creationDate.
                    parameters.Add(new Pair<string, OdbcType>(DatabaseUtil.DateTimeToStringForRecord(fromDate.Value, false), OdbcType.VarChar));
                }
                if (toDate != null)
                {
                    sqlQuery += " AND creationDate <= ?";
                    parameters.Add(new Pair<string, OdbcType>(DatabaseUtil.DateTimeToStringForRecord(toDate.Value, false), OdbcType.VarChar));
                }
                // The pattern query is assembled separately with its own value list, and the
                // strongCompare flag at the GetData call chooses which query and list are sent.
                var sb = new StringBuilder(string.Format("SELECT id FROM {0} WHERE", tableName));
                var values = new List<Pair<string, OdbcType>>();

                if (!strongCompare)
                {
                    // For pattern matching the identity is split on ',' and ';', and each piece
                    // becomes one LIKE alternative. Example: "ab*, c?d" gives ( identityNode LIKE
                    // ? OR identityNode LIKE ?) with "ab%" and "c_d".
                    var idElems = identity != null ? identity.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                    sb.Append(" (");
                    for (int i = 0; i < idElems.Length; i++)
                    {
                        string val = idElems[i].Trim(' ');
                        // The user wildcards * and ? are translated to the SQL LIKE wildcards %
                        // and _.
                        val = val.Replace('*', '%').Replace('?', '_');
                        sb.Append(" identityNode LIKE ?");
                        values.Add(new Pair<string, OdbcType>(val, OdbcType.NVarChar));

                        if (i < idElems.Length - 1)
                            sb.Append(" OR");
                    }
                    // When no pieces remain (null or only separators), the group matches empty or
                    // NULL identities instead of producing an empty pair of parentheses.
                    if (idElems.Length == 0)
                        sb.Append(" identityNode = '' OR identityNode IS NULL");
                    sb.Append(")");
                    if (fromDate != null)
                    {
                        sb.Append(" AND creationDate >= ?");
                        values.Add(new Pair<string, OdbcType>(DatabaseUtil.DateTimeToStringForRecord(fromDate.Value, false), OdbcType.VarChar));
                    }
                    if (toDate != null)
                    {
                        sb.Append(" AND creationDate <= ?");
                        values.Add(new Pair<string, OdbcType>(DatabaseUtil.DateTimeToStringForRecord(toDate.Value, false), OdbcType.VarChar));
                    }
                    // Only the pattern query gets an ORDER BY; the exact-match query returns rows
                    // in database order.
                    string sortClause = DatabaseUtil.GetSortDictionaryString(dictionarySort, false);
                    sb.AppendFormat(" ORDER BY {0}", sortClause);
                }

                using (DbDataReader reader =
                    GetData(strongCompare ? sqlQuery : sb.ToString(), strongCompare ? parameters : values, Guid.Empty))
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                            nodes.Add(CAnchor.CreateNew(GetReaderString(0) ?? ""));
                    }

                    CloseReader();
                }
            }
            catch (Exception e)
            {
                LogRoute.Log.Write(e);
            }

            return nodes;
        }

        /// <summary>
        /// Загрузить перечень идентификаторов записей по фильтрам
        /// </summary>
        /// <param name="dictionaryName">Имя справочника</param>
        /// <param name="filteredColumns">Перечень фильтров</param>
        /// <param name="strongCompare">true - строгое сравнение, false - свободное сравнение (знак * или ?)</param>
        /// <param name="andClause">true - условия в фильтрах объединять через AND, false - через OR</param>
        /// <param name="splitMultipleValues">true - каждое значения в фильтрах разбивать через ';' и объединять как OR</param>
        /// <param name="dictionarySort"></param>
        /// <returns></returns>
        public List<CAnchor> GetRecordsIdByFilteredColumns(string dictionaryName, ICollection<KeyValuePair<string, string>> filteredColumns, bool strongCompare, bool andClause, bool splitMultipleValues, DictionarySortType dictionarySort)
        {
            // Shortcut with no date range, no user and page number and page size both 0,
            // delegating to the full overload.
            return GetRecordsIdByFilteredColumns(dictionaryName, null, null, null, filteredColumns, strongCompare, andClause, splitMultipleValues, 0, 0, dictionarySort);
        }

        /// <summary>
        /// Загрузить перечень идентификаторов записей по фильтрам с учетом диапазона (для возможности указания страниц)
        /// </summary>
        /// <param name="dictionaryName">Имя справочника</param>
        /// <param name="fromDate">Начиная с указанной даты (creationDate)</param>
        /// <param name="toDate">Заканчивая указанной датой (creationDate)</param>
        /// <param name="user">Пользоваетль, загрузивший записи</param>
        /// <param name="filteredColumns">Перечень фильтров</param>
        /// <param name="strongCompare">true - строгое сравнение, false - свободное сравнение (знак * или ?)</param>
        /// <param name="andClause">true - условия в фильтрах объединять через AND, false - через OR</param>
        /// <param name="splitMultipleValues">true - каждое значения в фильтрах разбивать через ';' и объединять как OR</param>
        /// <param name="pageNumber">Страница, для которой выполнять возврат результата</param>
        /// <param name="numberOfRecordsForPage">Количество записей на странице</param>
        /// <param name="dictionarySort">Способ сортировки справочника записей</param>
        /// <returns></returns>
        public List<CAnchor> GetRecordsIdByFilteredColumns(string dictionaryName, DateTime? fromDate, DateTime? toDate, string user,
            ICollection<KeyValuePair<string, string>> filteredColumns, bool strongCompare, bool andClause, bool splitMultipleValues, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort)
        {
            var nodes = new List<CAnchor>();
            string tableName = DatabaseUtil.GetTableName(dictionaryName);

            try
            {
                // DatabaseUtil builds the complete SQL text, including filters, paging and sort,
                // from the dialect flags, so the query is sent without a separate parameter list.
                string sqlQuery = DatabaseUtil.GetShortQueryStringForLoadingDictionary(tableName, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, IsOracle, IsMSAccess, !IsUseSinglePageQuery || numberOfRecordsForPage > 0, !IsUseSinglePageQuery, filteredColumns, strongCompare, andClause, splitMultipleValues);
                using (DbDataReader reader = GetData(sqlQuery, Guid.Empty))
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                            nodes.Add(CAnchor.CreateNew(GetReaderString(0) ?? ""));
                    }
                    CloseReader();
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so an empty list may mean either no match or a
                // failure.
                LogRoute.Log.Write(e);
            }

            return nodes;
        }

        /// <summary>
        /// Загрузить записи по списку записей
        /// </summary>
        /// <param name="columns">Столбцы, которые будут возвращены из данного справочника (если null - то все)</param>
        /// <param name="dictionaryName">Имя справочника</param>
        /// <param name="fromDate">Начиная с указанной даты (creationDate)</param>
        /// <param name="toDate">Заканчивая указанной датой (creationDate)</param>
        /// <param name="user">Пользоваетль, загрузивший записи</param>
        /// <param name="pageNumber">Страница, для которой выполнять возврат результата</param>
        /// <param name="numberOfRecordsForPage">Количество записей на странице</param>
        /// <param name="loadIdentityOnly">Загружать поле identity в записи только</param>
        /// <param name="dictionarySort">Способ сортировки справочника записей</param>
        /// <returns></returns>
        private ConfigDBRecordBase[] GetRecordsIdsHelper(List<string> columns, string dictionaryName, DateTime? fromDate, DateTime? toDate, string user, int pageNumber, int numberOfRecordsForPage, bool loadIdentityOnly, DictionarySortType dictionarySort)
        {
            // Loads records page by page either in two steps (ids first, then records in chunks)
            // or in one step, depending on IsUseSinglePageQuery; both paths use the same id query
            // from DatabaseUtil.
            string tableName = DatabaseUtil.GetTableName(dictionaryName);

            string sqlQuery = DatabaseUtil.GetShortQueryStringForLoadingDictionary(tableName, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, IsOracle, IsMSAccess, !IsUseSinglePageQuery || numberOfRecordsForPage > 0, !IsUseSinglePageQuery, null, false, false, true);
            ConfigDBRecordBase[] nodes;

            var sbCols = new StringBuilder();
            // An explicit column list is built only when records are not stored as XML and columns
            // were requested; names are bracket-quoted except on PostgreSQL and Oracle.
            if (!IsStoreAsXml && columns != null)
            {
                int i = 0;
                string colNamePattern = IsPostGre || IsOracle ? "{0}" : @"[{0}]";
                foreach (string column in columns)
                {
                    sbCols.AppendFormat(colNamePattern, DatabaseUtil.GetColumnName(column));
                    if (i < columns.Count - 1)
                        sbCols.Append(", ");
                    i++;
                }
            }

            if (!IsUseSinglePageQuery)
            {
                // nodePos records the first position of each id in the id query's result, so
                // records loaded in any order can be put back into that order.
                var nodesId = new UniqueList<CAnchor>(512);
                var nodePos = new Dictionary<CAnchor, int>(512);
                int pos = 0;
                // Если есть страницы - то выполняем вначале получение идентификаторов записей, а уже потом загружаем записи
                using (DbDataReader reader = GetData(sqlQuery, Guid.Empty))
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            var id = CAnchor.CreateNew(GetReaderString(0));
                            nodesId.Add(id);
                            // Only the first occurrence of an id gets a position, which keeps pos
                            // in step with the entries of nodesId.
                            if (!nodePos.ContainsKey(id))
                                nodePos.Add(id, pos++);
                        }
                    }
                    CloseReader();
                }

                // Разбиваем идентификаторы записей на запросы и загружаем
                nodes = new ConfigDBRecordBase[nodesId.Count];
                // WhereConditionsAndParameters splits the ids into WHERE conditions bounded by
                // MaxSQLQueryLength, and each MoveNext yields one batch to load.
                var wcap = new WhereConditionsAndParameters(nodesId, MaxSQLQueryLength);
                while (wcap.MoveNext())
                {
                    ConfigDBRecordBase[] records;
                    // The full loader is used for identity-only loads, XML storage or when no
                    // column list was given; otherwise only the selected columns are read.
                    if (loadIdentityOnly || IsStoreAsXml || columns == null)
                    {
                        records = GetDictionaryRecordsFromDatabase(wcap, null, loadIdentityOnly, dictionaryName, Guid.Empty);
                    }
                    else
                    {
                        records = GetDictionaryRecordsFromDatabaseNonXml(wcap, sbCols.ToString(), null, columns, dictionaryName, Guid.Empty);
                    }
                    if (records != null)
                        for (int i = 0; i < records.Length; i++)
                        {
                            // Each record goes to the slot of its id. Example: ids [X, Y, Z] with
                            // a batch returning Z then X fill slots 2 and 0; a slot whose id
                            // returns no record stays null.
                            nodes[nodePos[records[i].Id]] = records[i];
                        }
                }
            }
            else
            {
                // In one-step mode the id query is wrapped as the condition itself and the sort
                // clause is passed along, since no position map restores the order.
                string tableSortClause = DatabaseUtil.GetSortDictionaryString(dictionarySort, false);
                var wcap = new WhereConditionsAndParameters(sqlQuery);
                ConfigDBRecordBase[] records;
                if (loadIdentityOnly || IsStoreAsXml || columns == null)
                {
                    records = GetDictionaryRecordsFromDatabase(wcap, tableSortClause, loadIdentityOnly, dictionaryName, Guid.Empty);
                }
                else
                {
                    records = GetDictionaryRecordsFromDatabaseNonXml(wcap, sbCols.ToString(), tableSortClause, columns, dictionaryName, Guid.Empty);
                }
                if (records != null)
                    return records;
                // A null result from the loader becomes an empty array, while the two-step path
                // returns its slot array, which may contain null slots.
                return new ConfigDBRecordBase[0];
            }

            return nodes;
        }
        #endregion
	}
}
