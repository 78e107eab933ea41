/*
 * Keeps backups of configuration records at two levels: snapshots of single records in B_-prefixed
 * companion tables, and whole-table copies named with a timestamp and registered in
 * ConfigManagerBackupTable. Every call works through per-client connection state keyed by
 * clientId, and readers are released through CloseReader before the next statement for that
 * client. Multi-step work runs either in a transaction the method opens or in a parentTransaction
 * supplied by the caller. MakeRecordBackup writes a snapshot under a fresh id and
 * RestoreRecordBackup copies it back; MakeFullBackup and RestoreFullBackup loop over tables
 * through BackupTable and RestoreTable, and ClearBackups and ClearRecordBackups prune by age. Most
 * public methods log exceptions and report failure as false, 0, null or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Lanlara.LogRoute;
using Lanlara.Xml;

namespace Lanlara.DB
{
    public partial class DatabaseConnection
    {
        /// <summary>
        /// Функция определения является ли запись избранной
        /// </summary>
        public bool CheckFavoriteRecord(string dictionaryName, CAnchor id, Guid clientId)
        {
            // Starts as false and is returned unchanged when no row matches or when the query
            // throws.
            bool favorite = false;
            try
            {
                // The reader is read through GetReader* calls that take only clientId, so reader
                // state is per client; locking the client's connection entry keeps concurrent
                // callers on the same clientId from interleaving reads.
                lock (connectionsOdbc[clientId])
                {
                    // The dictionary name is mapped to its physical table name here; the other
                    // methods map names the same way.
                    var tableName = DatabaseUtil.GetTableName(dictionaryName);

                    // The id is bound to the ? placeholder. Guid.Empty sits where other calls pass
                    // a transaction id, so this read is not tied to one.
                    using (var reader = GetData(string.Format("SELECT favorite FROM {0} WHERE id=?", tableName),
                        new List<CAnchor> { id }, Guid.Empty, clientId))
                    {
                        try
                        {
                            // Only the first row is used. The break right after the first Read
                            // ends the loop even if several rows share the id.
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // A stored value of 1 means favorite; any other value counts
                                    // as not favorite.
                                    favorite = GetReaderInt32WithCheckDBNull(0, clientId) == 1;
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            // Runs in finally so the per-client reader is closed even if reading
                            // throws; the using block then disposes the reader object.
                            CloseReader(clientId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is only logged, and the caller gets false.
                Log.Write(ex);
            }

            return favorite;
        }

        public bool RestoreRecordBackup(CAnchor backupId, ConfigDBRecord record, Guid clientId)
        {
            // Called before the try, so anything it throws reaches the caller instead of turning
            // into a false result.
            CheckConnectedClient(clientId);
            bool result;

            // Set before the try so the catch can pass a defined value to RollbackTransaction even
            // if BeginTransaction itself throws.
            Guid transaction = Guid.Empty;
            try
            {
                transaction = BeginTransaction(clientId);

                DateTime modificationDate;
                int recordVersion;
                // Reads the live row's current recordVersion. The restored row is written with
                // recordVersion + 1, so the version keeps rising even though an older snapshot is
                // copied back. For example, live version 4 gives a restored row with version 5.
                GetRecordIdentity(record.tableName, record.Id, out modificationDate, out recordVersion,transaction, clientId);

                // сначала удаляем запись из таблицы верхнего уровня и дочерних объектов, чтобы не было ошибок в нарушении целостности.
                // Дочерние объекты востановятся при восстановлении ссылок
                Execute(String.Format("DELETE FROM {0} WHERE id = ?", record.tableName),
                    new List<CAnchor> { record.Id }, clientId, transaction, 30);

                // Copies the snapshot into the live table. The backup's idSrc becomes the id,
                // which is the id of the record it was taken from. The new version number is put
                // into the SQL as a literal, and the backup table name goes through
                // GetTableName("B_" + tableName).
                var sql = String.Format("INSERT INTO {0} (id, xmlData, creationDate, userName, identityNode, favorite, recordVersion) SELECT idSrc, xmlData, creationDate, userName, identityNode, favorite, {1} FROM {2} WHERE id = ?", record.tableName, recordVersion + 1, DatabaseUtil.GetTableName("B_" + record.tableName));
                // Selects the snapshot row by backupId. If no such row exists, the delete above
                // has still removed the live row inside this transaction.
                Execute(sql, new List<CAnchor> { backupId }, clientId, transaction, 30);
               
                // Records the restoring user (an empty string when userName is null) and the
                // current time as modificationDate, so the restore counts as a fresh edit. All
                // parameters are passed as strings here.
                sql = String.Format("UPDATE {0} SET userName = ?, modificationDate = ? WHERE id = ?", record.tableName);
                Execute(sql, new List<string> { record.userName ?? "", DatabaseUtil.DateTimeToStringForRecord(DateTime.Now, false), record.Id.ToString() }, clientId, transaction, 30);

                // востанавливаем дополнительные поля
                RestoreRecordBackupAdditionalColumnsHelper(backupId, record, transaction, clientId);

                // In non-blob mode the xml is also kept as numbered parts (sequenceNumber) in
                // XmlDataTable. The live parts for this id and table are replaced by the parts
                // saved under the backup id. In blob mode this step is skipped.
                if (!GetIsWorkWithBlobs(clientId))
                {
                    sql = String.Format("DELETE FROM {0} WHERE id = ? AND tableName = ?",
                        "XmlDataTable");
                    Execute(sql, new List<string> {record.Id.ToString(), record.tableName}, clientId, transaction, 30);

                    sql = String.Format("INSERT INTO {0} (id, xmlData, tableName, sequenceNumber) SELECT idSrc, xmlData, tableName, sequenceNumber FROM {1} WHERE id = ?",
                        "XmlDataTable",
                        "B_XmlDataTable");
                    Execute(sql, new List<CAnchor> {backupId}, clientId, transaction, 30);
                }

                // Only references where this record is the source are replaced. Rows in
                // ReferencesTable that point to this record from other records are left as they
                // are.
                sql = String.Format("DELETE FROM {0} WHERE idSrc = ? AND srcTableName = ?", "ReferencesTable");
                Execute(sql, new List<string>() { record.Id.ToString(), record.tableName }, clientId, transaction, 30);

                sql = String.Format("INSERT INTO {0} (idSrc, srcTableName, idDest, destTableName) SELECT idSrc, srcTableName, idDest, destTableName FROM {1} WHERE id = ?", "ReferencesTable", "B_ReferencesTable");
                Execute(sql, new List<CAnchor>() { backupId }, clientId, transaction, 30);

                // The commit comes before the cache eviction, so a reload that follows the
                // eviction sees committed data.
                CommitTransaction(transaction, clientId);
                result = true;

                lock (connectionsOdbc[clientId])
                {
                // The cache key combines table, record id and the connection string hash, so only
                // this record's entry for this connection is dropped.
                cache.Remove(record.tableName, record.Id, connectionsOdbc[clientId].connectionStringHash);
                }
            }
            catch(Exception ex)
            {
                // Any failing step undoes every statement above, and the method returns false.
                RollbackTransaction(transaction, clientId);
                Log.Write(ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// востановление дополнительных полей в записи
        /// </summary>
        private void RestoreRecordBackupAdditionalColumnsHelper(CAnchor backupId, ConfigDBRecord record, Guid parentTransaction, Guid clientId)
        {
            // востанавливаем дополнительные поля если данные есть
            if (record.additionalColumns.Count > 0) 
            {
                // When additionalColumns is empty, nothing is restored. Otherwise the values come
                // from the same B_ table that holds the snapshot row.
                var bckTableName = DatabaseUtil.GetTableName("B_" + record.tableName);
                try
                {
                    // Reads the additional-column values from the backup row (selected by
                    // backupId) and writes them onto the live record. The fourth argument is false
                    // here but true in MakeRecordBackupAdditionalColumnsHelper, which writes in
                    // the other direction.
                    var getAdditionalColumnsValues = MakeRecordBackupAdditionalColumnsHelperHelper(bckTableName, backupId, record.additionalColumns, parentTransaction, clientId);
                    // сохраняем эти свойства блока 
                    SaveNodeHelperAdditionalColumns(record.tableName, record.Id, getAdditionalColumnsValues, false, default(DateTime), false, -1, parentTransaction, clientId);
                }
                catch (Exception ex)
                {
                    //  т.к. возможно, что дополнительные поля изменились - с момента, когда был сделан бэкап
                    //  сначала обновить структура таблицы с дополнительными полями(удалить дополнительные поля, котрых сейчас нет и добавить поля, котрых раньше не было)
                    UpdateDictionaryColumns(bckTableName, record.additionalColumns, parentTransaction, clientId);
                    //
                    //  после удачного обновления еще раз сохраняем дополнительные поля
                    try
                    {
                        // UpdateDictionaryColumns logs its own errors and never throws, so this
                        // retry always runs once after a first failure.
                        var getAdditionalColumnsValues = MakeRecordBackupAdditionalColumnsHelperHelper(bckTableName, backupId, record.additionalColumns, parentTransaction, clientId);
                        SaveNodeHelperAdditionalColumns(record.tableName, record.Id, getAdditionalColumnsValues, false, default(DateTime), false, -1, parentTransaction, clientId);
                    }
                    catch
                    {
                        // в случае неудачи - пробрасываем первое пойманное исключение
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Copies one table into a new table named B&lt;time&gt;_&lt;table&gt; and records that
        /// copy in ConfigManagerBackupTable. Returns 1 on success and 0 on an exception.
        /// </summary>
        private int BackupTable(string tableName, DateTime backupDate, string comment, Guid parentTransaction, Guid clientId)
        {
            CheckConnectedClient(clientId);

            int result = 0;
            Guid transaction = Guid.Empty;
            // The name is normalized once, so the count check, the copy source and the registry
            // row all use the same form.
            tableName = DatabaseUtil.GetTableName(tableName);
            try
            {
                // A -1 from GetNumberOfRecords skips the copy and the registry row, yet result
                // still becomes 1. MakeFullBackup therefore moves on past such a table.
                if (GetNumberOfRecords(tableName, parentTransaction, clientId) != -1)
                {
                    // A transaction is opened here only when the caller supplied none. Under a
                    // parent transaction, this local value stays Guid.Empty and is the one handed
                    // to CommitTransaction and RollbackTransaction below.
                    if (parentTransaction == Guid.Empty)
                    {
                        transaction = BeginTransaction(clientId);
                    }

                    // The second argument is true here, unlike the per-record timestamps. The same
                    // string goes into both the table name and the registry's creationDate, so
                    // RestoreFullBackup can find every table of one run by an exact match.
                    string bckTime = DatabaseUtil.DateTimeToStringForRecord(backupDate, true);
                    // For example, table "X" and time string T give GetTableName("BT_X"). Every
                    // table from one MakeFullBackup run carries the same T.
                    string bckTableName = DatabaseUtil.GetTableName(string.Format("B{0}_{1}", bckTime, tableName));
                    string sql;
                    // Oracle and PostgreSQL copy with CREATE TABLE ... AS SELECT; other providers
                    // use SELECT ... INTO. Both create the target table from the source's rows.
                    if (IsOracle(clientId) || IsPostGre(clientId))
                        sql = string.Format("CREATE TABLE {0} AS SELECT * FROM {1}", bckTableName, tableName);
                    else
                        sql = string.Format("SELECT * INTO {0} FROM {1}", bckTableName, tableName);

                    // A 3600-second timeout instead of the usual 30, because the whole table is
                    // copied.
                    Execute(sql, clientId, (transaction != Guid.Empty ? transaction : parentTransaction), 3600);

                    // The registry row is what RestoreFullBackup, GetBackups and ClearBackups
                    // read. creationDate holds the time string built above, not a parsed date.
                    var backupConfigSql =
                        string.Format(
                            "INSERT INTO {0} ( creationDate, srcTableName, destTableName, commentary ) VALUES ( ?, ?, ?, ?) ",
                            "ConfigManagerBackupTable");
                    Execute(backupConfigSql, new List<string> { bckTime, tableName, bckTableName, comment }, clientId,
                        (transaction != Guid.Empty ? transaction : parentTransaction), 30);

                    CommitTransaction(transaction, clientId);
                }

                // Also reached when the table was skipped at the -1 check.
                result = 1;
            }
            catch (Exception ex)
            {
                // 0 is returned. MakeFullBackup turns it into an exception, which rolls back the
                // whole run.
                RollbackTransaction(transaction, clientId);
                Log.Write(ex);
            }

            return result;
        }

        /// <summary>
        /// Returns 1 only when every dictionary, SchemaTable and ReferencesTable are copied in one
        /// transaction; otherwise the copies are rolled back and it returns 0.
        /// </summary>
        public int MakeFullBackup(string comment, UniqueList<string> dictionaries, Guid clientId)
        {
            int result = 0;
            CheckConnectedClient(clientId);

            Guid transaction = Guid.Empty;

            try
            {
                // One transaction is passed to every BackupTable call, so none of them opens its
                // own and all copies commit or roll back together.
                transaction = BeginTransaction(clientId);

                // Captured once so every copy in this run shares one time suffix and one
                // creationDate. GetBackups then lists the run as a single entry.
                DateTime backupDateTime = DateTime.Now;
                
                // Dictionaries are copied in the order given. SchemaTable and ReferencesTable
                // follow after them on every run.
                foreach(string tableName in dictionaries)
                {
                    // если при бэкапе справочника (или другой таблицы) произошла ошибка - восстановить и выйти из функции
                    if (BackupTable(tableName, backupDateTime, comment, transaction, clientId) != 1)
                    {
                        // Throwing sends control to the catch, which rolls back the copies already
                        // made.
                        throw new Exception(Messages.Get("ErrorDuringMakingBackup"));
                    }
                }

                // если при бэкапе справочника (или другой таблицы) произошла ошибка - восстановить и выйти из функции
                if (BackupTable("SchemaTable", backupDateTime, comment, transaction, clientId) != 1)
                {
                    throw new Exception(Messages.Get("ErrorDuringMakingBackup"));
                }

                // если при бэкапе справочника (или другой таблицы) произошла ошибка - восстановить и выйти из функции
                if (BackupTable("ReferencesTable", backupDateTime, comment, transaction, clientId) != 1)
                {
                    throw new Exception(Messages.Get("ErrorDuringMakingBackup"));
                }

                // Only reached when every BackupTable call returned 1.
                CommitTransaction(transaction, clientId);
                result = 1;

            }
            catch (Exception ex)
            {
                RollbackTransaction(transaction, clientId);
                Log.Write(ex);
            }

            return result;
        }

        /// <summary>
        /// Replaces srcTableName with a fresh copy of bckTableName. Returns 1 on success and 0 on
        /// an exception; RestoreFullBackup treats 0 as a failure.
        /// </summary>
        private int RestoreTable(string srcTableName, string bckTableName, Guid parentTransaction, Guid clientId)
        {
            CheckConnectedClient(clientId);

            int result;
            Guid transaction = Guid.Empty;
            try
            {

                // Opens its own transaction only when the caller supplied none, the same pattern
                // as in BackupTable.
                if (parentTransaction == Guid.Empty)
                {
                    transaction = BeginTransaction(clientId);
                }

                // The COUNT(*) result is never read. The query serves as an existence check: if
                // the backup table is missing, GetData throws here, before the live table is
                // dropped.
                using (GetData(String.Format("SELECT COUNT(*) FROM {0}", bckTableName), (transaction != Guid.Empty ? transaction : parentTransaction), clientId))
                {
                    CloseReader(clientId);
                }

                // The live table is dropped and rebuilt from the backup. Its structure becomes
                // whatever CREATE TABLE AS or SELECT INTO derive from the backup copy.
                Execute(String.Format("DROP TABLE {0}", srcTableName), clientId, (transaction != Guid.Empty ? transaction : parentTransaction), 30);

                string sql;
                if (IsOracle(clientId) || IsPostGre(clientId))
                {
                    sql = String.Format("CREATE TABLE {0} AS SELECT * FROM {1}", srcTableName, bckTableName);
                }
                else
                {
                    sql = String.Format("SELECT * INTO {0} FROM {1}", srcTableName, bckTableName);
                }

                // A 3600-second timeout, because the whole table is copied back.
                Execute(sql, clientId, (transaction != Guid.Empty ? transaction : parentTransaction), 3600);

                CommitTransaction(transaction, clientId);

                result = 1;
            }
            catch (Exception ex)
            {
                // Rolls back only a transaction opened here; under a parent, the caller's catch
                // performs the rollback.
                RollbackTransaction(transaction, clientId);
                Log.Write(ex);
                result = 0;
            }

            return result;
        }

        /// <summary>
        /// Restores every table registered under one backup time inside a single transaction.
        /// Returns 1 on success and 0 otherwise.
        /// </summary>
        public int RestoreFullBackup(DateTime backupDateTime, Guid clientId)
        {
            CheckConnectedClient(clientId);

            int result = 0;

            // Opened outside the try, so a failure to begin reaches the caller directly.
            var transaction = BeginTransaction(clientId);

            try
            {
                List<Pair<string, string>> dictionaries = new List<Pair<string, string>>();

                // Uses the same formatting (second argument true) as BackupTable, so the string
                // matches the stored creationDate exactly.
                string backupDateTimeStr = DatabaseUtil.DateTimeToStringForRecord(backupDateTime, true);

                string sql = String.Format("SELECT srcTableName, destTableName FROM {0} WHERE creationDate = ?", "ConfigManagerBackupTable");

                // All pairs are read and the reader is closed before any table is restored,
                // because RestoreTable issues further statements for the same client.
                using (var reader = GetData(sql, new List<string>() { backupDateTimeStr }, transaction, clientId))
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dictionaries.Add(new Pair<string, string>(GetReaderString(0, clientId),
                                                                      GetReaderString(1, clientId)));
                        }
                    }
                    CloseReader(clientId);
                }

                // When no registry rows match, the loop does nothing and the method still returns
                // 1.
                foreach (var pair in dictionaries)
                {
                    // если при восстановлении справочника произошла ошибка - восстановить и выйти из функции
                    if (RestoreTable(pair.First, pair.Second, transaction, clientId) != 1)
                    {
                         // Throwing rolls back every table already restored in this run.
                         throw new Exception(Messages.Get("ErrorDuringMakingRestore"));
                    }

                }

                CommitTransaction(transaction, clientId);
                result = 1;
                // Restored tables can change any number of records, so the whole cache is cleared
                // rather than single entries.
                cache.Clear();
            }
            catch (Exception ex)
            {
                RollbackTransaction(transaction, clientId);
                Log.Write(ex);
            }

            return result;
        }

        /// <summary>
        /// Lists full-backup runs as pairs of time and comment. Returns an empty or partial list on
        /// error.
        /// </summary>
        public List<Pair<DateTime, string>> GetBackups(Guid clientId)
        {
            CheckConnectedClient(clientId);

            List<Pair<DateTime, string>> backups = new List<Pair<DateTime, string>>();

            try
            {
                // DISTINCT collapses the per-table registry rows of one run into one entry, as
                // long as they share creationDate and commentary.
                var sql = String.Format("SELECT DISTINCT creationDate, commentary FROM {0} ORDER BY creationDate DESC", "ConfigManagerBackupTable");
                using (var reader = GetData(sql, Guid.Empty, clientId))
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // The stored time string is parsed back. The value can be passed to
                            // RestoreFullBackup, which formats it again for the exact match.
                            DateTime time = DatabaseUtil.TryParseDateTimeForRecord(GetReaderString(0, clientId));
                            backups.Add(new Pair<DateTime, string>(time, GetReaderString(1, clientId)));
                        }
                    }

                    CloseReader(clientId);
                }
            }
            catch (Exception ex)
            {
                // Entries read before the failure stay in the returned list.
                Log.Write(ex);
            }

            return backups;
        }

        /// <summary>
        /// Removes full-backup registry rows older than the given number of days and drops the
        /// tables they name.
        /// </summary>
        public void ClearBackups(int days, Guid clientId)
        {
            CheckConnectedClient(clientId);

            try
            {
                // The cutoff is now minus the given days. For example, days = 7 removes runs
                // registered more than 7 days before the call, and days = 0 compares against the
                // current moment.
                TimeSpan span = new TimeSpan(days, 0, 0, 0);
                DateTime maxTime = DateTime.Now.Subtract(span);

                List<string> dictionariesNames = new List<string>();

                // Table names are collected first, because the registry rows that hold them are
                // deleted before the tables are dropped.
                var sql = String.Format("SELECT destTableName FROM {0} WHERE creationDate < ?", "ConfigManagerBackupTable");
                using (var reader = GetData(sql, new List<string>() { DatabaseUtil.DateTimeToStringForRecord(maxTime, true) }, Guid.Empty, clientId))
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            dictionariesNames.Add(GetReaderString(0, clientId));
                        }
                    }

                    CloseReader(clientId);
                }

                // No transaction is used (Guid.Empty), so each statement stands on its own.
                sql = String.Format("DELETE FROM {0} WHERE creationDate < ?", "ConfigManagerBackupTable");
                Execute(sql, new List<string>() { DatabaseUtil.DateTimeToStringForRecord(maxTime, true) }, clientId, Guid.Empty, 30);

                foreach (var name in dictionariesNames)
                {
                    // An exception from one DROP ends the loop through the catch, and the tables
                    // after it are not dropped.
                    Execute(String.Format("DROP TABLE {0}", name), clientId, Guid.Empty, 30);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Сохранние резервной копии объекта
        /// </summary>
        /// <param name="rec">Запись</param>
        /// <param name="action">Добавление/удаление/обновление</param>
        /// <param name="parentTransaction">Транзакция</param>
        /// <param name="clientId">ID подключения</param>
        /// <returns>Успешно?</returns>
        public bool MakeRecordBackup(ConfigDBRecord rec, ActionRecordType action, Guid parentTransaction, Guid clientId)
        {
            // Runs even when backups are off, so a disconnected client fails here first.
            CheckConnectedClient(clientId);

            bool result = true;
            // When record backups are off globally or for this record, nothing is written and true
            // is returned.
            if (IsBackupRecords && rec.backup)
            {
                try
                {
                    // генерируем уникальный идентификатор для будущей резервной вероятной копии
                    var newAnc = CAnchor.CreateNew();

                    var bckTableName = DatabaseUtil.GetTableName("B_" + rec.tableName);
                    string sql;
                    // Copies the live row as it is at call time into the B_ table. newAnc becomes
                    // the backup id, the live id goes into idSrc, and the action code is stored as
                    // its integer value. Both the anchor and the action are put into the SQL as
                    // literals.
                    sql = String.Format("INSERT INTO {0} (id, action, idSrc, xmlData, creationDate, userName, identityNode, favorite) SELECT '{1}', {3}, id, xmlData, creationDate, userName, identityNode, favorite FROM {2} WHERE id = ?", bckTableName, newAnc, rec.tableName, (int)action);
                    Execute(sql, new List<CAnchor>() { rec.Id }, clientId, parentTransaction, 30);

                    // Overwrites the creationDate copied from the live row with the current time,
                    // with the second argument false, and sets the acting user. ClearRecordBackups
                    // filters on this time, and GetRecordBackups reports it.
                    sql = String.Format("UPDATE {0} SET userName = ?, creationDate = ? WHERE id = ?", bckTableName);
                    Execute(sql, new List<string> { rec.userName ?? "", DatabaseUtil.DateTimeToStringForRecord(DateTime.Now, false), newAnc.ToString() }, clientId, parentTransaction, 30);

                    // бэкапим дополнительные поля, если есть данные
                    MakeRecordBackupAdditionalColumnsHelper(newAnc, rec, parentTransaction, clientId);

                    // The xml parts are copied only in non-blob mode. This matches
                    // RestoreRecordBackup, which reads them back from B_XmlDataTable under the
                    // backup id.
                    if (!GetIsWorkWithBlobs(clientId))
                    {
                        sql = String.Format("INSERT INTO {0} (id, idSrc, xmlData, tableName, sequenceNumber) SELECT '{1}', id, xmlData, tableName, sequenceNumber FROM {2} WHERE id = ? AND tableName = ?", "B_XmlDataTable", newAnc, "XmlDataTable");
                        Execute(sql, new List<string>() { rec.Id.ToString(), rec.tableName }, clientId, parentTransaction, 30);
                    }

                    // Saves the outgoing references of the record under the backup id;
                    // RestoreRecordBackup later selects them by that id.
                    sql = String.Format("INSERT INTO {0} (id, idSrc, srcTableName, idDest, destTableName) SELECT '{1}', idSrc, srcTableName, idDest, destTableName FROM {2} WHERE idSrc = ? AND srcTableName = ?", "B_ReferencesTable", newAnc, "ReferencesTable");
                    Execute(sql, new List<string>() { rec.Id.ToString(), rec.tableName }, clientId, parentTransaction, 30);
                }
                catch (Exception ex)
                {
                    // No rollback happens here. Statements already run belong to
                    // parentTransaction, and the caller sees only the false result.
                    Log.Write(ex);
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// бекап дополнительных полей
        /// </summary>
        private void MakeRecordBackupAdditionalColumnsHelper(CAnchor newAnc, ConfigDBRecord rec, Guid parentTransaction, Guid clientId)
        {
            // если есть дополнительные поля
            if (rec.additionalColumns.Count > 0)
            {
                // создаем таблицу с резервной копией по аналогии с основной таблицей
                var backupTableName = DatabaseUtil.GetTableName("B_" + rec.tableName);
                // Reads the live values of the additional columns for rec.Id and writes them onto
                // the new backup row newAnc in the B_ table.
                try
                {
                    // создаем и получаем значения таблицы с дополнительными полями
                    var createdAdditionalColumnsValues = MakeRecordBackupAdditionalColumnsHelperHelper(rec.tableName, rec.Id, rec.additionalColumns, parentTransaction, clientId);
                    // создаем дополнительные поля в таблице бэкапа и в строке созданного бэкапа записываем те же значения, что и в оригинальной таблице 
                    SaveNodeHelperAdditionalColumns(backupTableName, newAnc, createdAdditionalColumnsValues, true, default(DateTime), false,
                                                -1, parentTransaction, clientId);
                }
                catch (Exception ex)
                {
                    //  т.к. возможно, что дополнительные поля изменились - с момента, когда был сделан бэкап
                    //  сначала обновить структура таблицы с дополнительными полями(удалить дополнительные поля, котрых сейчас нет и добавить поля, котрых раньше не было)
                    UpdateDictionaryColumns(backupTableName, rec.additionalColumns, parentTransaction, clientId);
                    // после удачного обновления еще раз создаем/получаем значения таблицы с дополнительными полями
                    try
                    {
                        // создаем и получаем значения таблицы с дополнительными полями
                        var createdAdditionalColumnsValues = MakeRecordBackupAdditionalColumnsHelperHelper(rec.tableName, rec.Id, rec.additionalColumns, parentTransaction, clientId);
                        // Retried once after UpdateDictionaryColumns has tried to add the columns
                        // to the backup table. A second failure rethrows the first exception.
                        SaveNodeHelperAdditionalColumns(backupTableName, newAnc, createdAdditionalColumnsValues, true, default(DateTime), false,
                                                        -1, parentTransaction, clientId);
                    }
                    catch
                    {
                        // в случае неудачи - пробрасываем первое пойманное исключение
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Reads one row's additional-column values into a dictionary keyed by column name. It
        /// returns an empty dictionary when the id matches no row.
        /// </summary>
        private Dictionary<string, string> MakeRecordBackupAdditionalColumnsHelperHelper(string tableName, CAnchor recId, Dictionary<string, string> additionalColumns, Guid parentTransaction, Guid clientId)
        {
            // Builds a select list from the keys. For example, keys C1 and C2 on table T give
            // "SELECT C1,C2 FROM T WHERE id = ?".
            StringBuilder builderColumns = new StringBuilder("SELECT ");
            foreach (string fieldName in additionalColumns.Keys)
            {
                builderColumns.Append(fieldName + ",");
            }
            // Removes the trailing comma. Both callers check Count > 0 first; with no keys this
            // would cut the space after SELECT.
            builderColumns.Remove(builderColumns.Length - 1, 1);
            builderColumns.AppendFormat(" FROM {0} WHERE id = ?", tableName);

            var dataGet = new Dictionary<string, string>();
            using (var readerSrc = GetData(builderColumns.ToString(), new List<CAnchor> { recId }, parentTransaction, clientId))
            {
                try
                {
                    if (readerSrc.HasRows)
                    {
                        bool isMSAccess = IsMSAccess(clientId);

                        while (readerSrc.Read())
                        {
                            // Values are read by position in the same key order used to build the
                            // select list. Enumerating an unchanged Dictionary twice yields the
                            // same order.
                            var counter = 0;
                            foreach (string key in additionalColumns.Keys)
                            {
                                // т.к. доступ в MSAccess  появилась ошибка при доступе к данным по имени - [<ИСТОЧНИК ДАННЫХ>].['<НАЗВАНИЕ КОЛОНКИ,
                                // Source data [Коэффициенты БС].['Идентификатор бонусной схемы' неверно указан, возможно, неверный синтаксис для имени ]
                                //проблема в том, что в названии столбца используются знаки одинарной кавычки
                                var dataFieldStr = !isMSAccess
                                                ? GetReaderString(counter++, clientId)
                                                : GetBLOBAsString(counter++, clientId, null);
                                // A null value is stored as an empty string. Add throws on a
                                // duplicate key, but dictionary keys are already unique.
                                dataGet.Add(key, dataFieldStr ?? "");
                            }
                            // Only the first matching row is read.
                            break;
                        }
                    }
                    CloseReader(clientId);
                }
                finally
                {
                    readerSrc.Dispose();
                }
            }

            return dataGet;
        }

        /// <summary>
        /// обновление полей в сериализованой записи полями из таблицы с дополнительными полями
        /// </summary>
        private void UpdateDictionaryColumns(string tableName, Dictionary<string, string> additionalColumns, Guid parentTransaction, Guid clientId)
        {
            try
            {
                var providerName = DriverName(clientId);
                CreateTableType tableType = CreateTableType.Dictionary;
                // Selects the script group by storage mode: BLOB when working with blobs,
                // otherwise VARCHAR.
                string storageType = GetIsWorkWithBlobs(clientId) ? "BLOB" : "VARCHAR";
                var scriptElement = DatabaseUtil.dbScriptsContainer.GetScriptByProviderName(providerName);

                if (scriptElement != null)
                {
                    try
                    {
                        // First throws when the provider has no CreateColumnScripts element for
                        // this storage type. The inner catch logs that, and no column is added.
                        XElement createColumnScripts = scriptElement.Elements().First(e => e.Name == "CreateColumnScripts" && e.Attribute("storageType") != null && e.Attribute("storageType").Value == storageType);
                        List<XElement> scriptElements;
                        // Only scripts tagged with the Dictionary table type are used, and of
                        // those only the first one.
                        scriptElements = createColumnScripts.Elements().Where(e => e.Attribute("tableType") != null && e.Attribute("tableType").Value == tableType.ToString()).ToList();
                        if (scriptElements.Count != 0)
                        {
                            List<string> additionalColumn = new List<string>(additionalColumns.Count);
                            foreach (var col in additionalColumns)
                            {
                                additionalColumn.Add(col.Key);
                            }

                            foreach (var str in additionalColumn)
                            {
                                // The script is a format template with {0} for the table and {1}
                                // for the column. For table B_X and key C1 they become B_X and C1.
                                string textSql = String.Format(scriptElements[0].Value, tableName, str);
                                if (!string.IsNullOrEmpty(textSql))
                                {
                                    try
                                    {
                                        // Each column is executed separately, so a column that
                                        // already exists only makes its own script fail. Scripts
                                        // for the other columns still run.
                                        Execute(textSql, clientId, parentTransaction, 30);
                                    }
                                    catch
                                    {
                                        // если не удалось выполнить скрипт - еще не проблема, т.к. возможно такое змя дополнительного поля
                                        // уже существует - просто "запихиваем " ошибку в пустоту - эксепшена не будет, приложений не закроется.
                                        // Все будет продолжаться выполняться, т.к. имя из дополнительных полей было получено из словаря - оно 
                                        // же гарантиирует, что дополнительные поля не будут повторяться (просто для перестраховки стваили вот такой try-catch).
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
                else
                {
                    // With no script set for the provider, nothing is changed and only a message
                    // is logged.
                    Log.Write(string.Format(Messages.Get("ErrorNoDBProviderFound"), providerName));
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Загрузка списка резервных копий
        /// </summary>
        /// <param name="recordId">ID</param>
        /// <param name="dictionaryName">Справочник</param>
        /// <param name="clientId">ID подключения</param>
        /// <returns>Список</returns>
        public List<BackupRecordInfo> GetRecordBackups(CAnchor recordId, string dictionaryName, bool isDeleted, Guid clientId)
        {
            CheckConnectedClient(clientId);

            List<BackupRecordInfo> backupRecords = new List<BackupRecordInfo>();
            // With record backups off, an empty list is returned without any query.
            if (IsBackupRecords)
            {
                string query;
                var parameters = new List<string>();
                // isDeleted lists every delete-action backup in the dictionary and ignores
                // recordId. Otherwise all backups whose idSrc equals recordId are listed.
                if (isDeleted)
                {
                    query = String.Format("SELECT id, creationDate, userName, action, idSrc, identityNode FROM {0} WHERE action = ? ORDER BY id DESC",
                                          DatabaseUtil.GetTableName("B_" + dictionaryName));
                    parameters.Add(((int) ActionRecordType.Delete).ToString());
                }
                else 
                {
                    query = String.Format("SELECT id, creationDate, userName, action, idSrc, identityNode FROM {0} WHERE idSrc = ? ORDER BY id DESC",
                                          DatabaseUtil.GetTableName("B_" + dictionaryName));
                    parameters.Add(recordId.ToString());
                }
                try
                {
                    using (var reader = GetData(query, parameters, Guid.Empty, clientId))
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                BackupRecordInfo record = new BackupRecordInfo();
                                record.id = CAnchor.CreateNew(GetReaderString(0, clientId));
                                record.creationDate = DatabaseUtil.TryParseDateTimeForRecord(GetReaderString(1, clientId));
                                // Both a DBNull and a null string become an empty user name;
                                // identityNode is handled the same way below.
                                record.userName = IsReaderDBNull(2, clientId) ? "" : GetReaderString(2, clientId) ?? "";
                                // Casts back the integer that MakeRecordBackup stored as the
                                // action code.
                                record.action = (ActionRecordType)GetReaderInt32(3, clientId);
                                record.idSrc = CAnchor.CreateNew(GetReaderString(4, clientId));
                                record.identity = IsReaderDBNull(5, clientId) ? "" : GetReaderString(5, clientId) ?? "";

                                backupRecords.Add(record);
                            }
                        }
                        CloseReader(clientId);
                    }
                }
                catch (Exception ex)
                {
                    // Backups read before the failure stay in the returned list.
                    Log.Write(ex);
                }
            }

            return backupRecords;
        }

        /// <summary>
        /// очистка таблиц с бэкапом записей старше days дней
        /// </summary>
        public bool ClearRecordBackups(int days, string[] dictionariesNames, Guid transaction, Guid clientId)
        {
            // Deletes record backups older than the given days from each dictionary's B_ table and
            // from the dependent backup tables. Nothing is caught here, so errors reach the
            // caller.
            CheckConnectedClient(clientId);

            TimeSpan span = new TimeSpan(days, 0, 0, 0);
            // The cutoff is formatted below with the second argument false, the same way
            // MakeRecordBackup writes a backup's creationDate.
            DateTime maxTime = DateTime.Now.Subtract(span);

            string tableName;
            foreach (var dictionaryName in dictionariesNames)
            {
                // Resolved once; the B_ name is then built from this resolved name and resolved
                // again.
                tableName = DatabaseUtil.GetTableName(dictionaryName);

                // The subquery reads the backup ids from the B_ table; rows in the dependent tables
                // carry those ids.
                Execute(String.Format("DELETE FROM {0} WHERE id IN (SELECT id FROM {1} WHERE creationDate < ?)", "B_ReferencesTable", DatabaseUtil.GetTableName("B_" + tableName)),
                        new List<string> { DatabaseUtil.DateTimeToStringForRecord(maxTime, false) }, clientId, transaction, 30);

                // B_XmlDataTable holds rows only in non-blob mode, matching MakeRecordBackup.
                if (!GetIsWorkWithBlobs(clientId))
                {
                    Execute(String.Format("DELETE FROM {0} WHERE id IN (SELECT id FROM {1} WHERE creationDate < ?)", "B_XmlDataTable", DatabaseUtil.GetTableName("B_" + tableName)),
                            new List<string> { DatabaseUtil.DateTimeToStringForRecord(maxTime, false) }, clientId, transaction, 30);
                }
                // The B_ rows are deleted last, because the two deletes above find their rows
                // through a subquery on this table.
                Execute(String.Format("DELETE FROM {0} WHERE creationDate < ?", DatabaseUtil.GetTableName("B_" + tableName)),
                        new List<string> { DatabaseUtil.DateTimeToStringForRecord(maxTime, false) }, clientId, transaction, 30);
            }
            // Reaching this line means every delete succeeded; a failure would have thrown
            // instead.
            return true;
        }

        /// <summary>
        /// Загрузка бекапа записи
        /// </summary>
        /// <param name="backupId">ID бэкапа</param>
        /// <param name="dictionaryName">Справочник</param>
        /// <param name="clientId">ID подключения</param>
        /// <returns>Запись словаря</returns>
        public ConfigDBRecord LoadBackupRecord(CAnchor backupId, string dictionaryName, List<string> columns, Guid clientId)
        {
            // The xml path is used when records are stored as xml or when no column list is given;
            // otherwise the column-based loader runs.
            if (GetIsStoreAsXml(clientId) || columns == null)
                return LoadBackupRecordXml(backupId, dictionaryName, clientId);
            else
                return LoadBackupRecordNonXml(backupId, dictionaryName, columns, clientId);
        }

        /// <summary>
        /// Загрузка бекапа записи (в режиме хранения записи в виде xml)
        /// </summary>
        /// <param name="backupId">ID бэкапа</param>
        /// <param name="dictionaryName">Справочник</param>
        /// <param name="clientId">ID подключения</param>
        /// <returns>Запись словаря</returns>
        private ConfigDBRecord LoadBackupRecordXml(CAnchor backupId, string dictionaryName, Guid clientId)
        {
            ConfigDBRecord record = null;
            try
            {
                var tableName = DatabaseUtil.GetTableName(dictionaryName);
                StringBuilder xml = new StringBuilder();

                // The query selects by backup id, not by the source record's id.
                using (DbDataReader reader = GetData(
                    String.Format("SELECT creationDate, userName, identityNode, favorite, xmlData FROM {0} WHERE id = ?",
                                  DatabaseUtil.GetTableName("B_" + tableName)),
                    new List<CAnchor> { backupId }, Guid.Empty, clientId))
                {
                    try
                    {
                        // Only one row is read. With no row the record stays null, and the method
                        // returns null.
                        if (reader.Read())
                        {
                            // The loaded record carries the backup id as its Id and the live table
                            // name.
                            record = new ConfigDBRecord { Id = backupId, tableName = tableName };
                            var creationDateText = GetReaderString(0, clientId);
                            // An empty date string leaves creationDate at its default.
                            if (!string.IsNullOrEmpty(creationDateText))
                            {
                                record.creationDate = DatabaseUtil.TryParseDateTimeForRecord(creationDateText);
                            }
                            record.userName = GetReaderString(1, clientId);
                            record.identity = GetReaderString(2, clientId);
                            record.favorite = GetReaderInt32WithCheckDBNull(3, clientId) == 1;
                            // Blob mode reads the xml column as a BLOB; otherwise it is read as a
                            // string.
                            xml.Append(GetIsWorkWithBlobs(clientId)
                                                  ? GetBLOBAsString(4, clientId, null)
                                                  : GetReaderString(4, clientId));
                        }
                    }
                    finally
                    {
                        CloseReader(clientId);
                    }
                }
                //
                // кежающая обработка
                // на случай, если в тестовой всегда для VARCHAR.MAX сохраняется по 2000 знаков - ответственное решение
                if (!GetIsWorkWithBlobs(clientId) && xml.Length == DatabaseUtil.MaxVarCharPart)
                {
                    // проверить - если прочитано 2000 знаков числового типа - вероятно, вся строка записи была прочитана не полностью, и нужно прочитать еще
                    xml.Append(LoadBackupNodeVarchar(backupId, clientId));
                }
                //
                if (record != null)
                    record.xml = xml.ToString();
            }
            catch(Exception ex)
            {
                Log.Write(ex);
                // Any error is logged and yields null.
                record = null;
            }

            return record;
        }
    }
}
