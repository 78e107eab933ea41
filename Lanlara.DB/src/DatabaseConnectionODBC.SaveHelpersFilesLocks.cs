/*
 * Writes and reads record rows, stored files and user-level record locks over one ODBC connection.
 * The two save helpers build a positional INSERT. SaveNodeAsVarcharNonXmlFillParams supplies the
 * column names and "?" placeholders, and SaveNodeAsVarcharNonXmlFillParamsContent binds the values
 * in the same order. Values too long for one column are then written as ordered parts in
 * XmlDataTable, and LoadNodeVarchar joins them back together. SaveFile and both LockRecord
 * overloads retry once after reopening the connection when an InvalidOperationException occurs.
 * UpdateNodeAdditionalColumns and DeleteNode start their own transaction only when given
 * Guid.Empty, take a backup before changing data, then update the record cache and pass a change
 * event to AddChangeEvent.
 */
using Lanlara.Xml;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.Text;
using Lanlara.LogRoute;

namespace Lanlara.DB
{
        /// <summary>
        /// Работа с СУБД через ODBC соединения
        /// </summary>
        public partial class DatabaseConnectionODBC : MarshalByRefObject, IDisposable
        {
                /// <summary>
		/// сохраняет XML запись из набора строк
		/// </summary>
                /// <param name="rec">запись</param>
                /// <param name="parentTransactionId">Идентификатор родительской транзакции</param>
		/// <param name="useShortDateFormat">флаг использования краткого формата даты</param>
                /// <returns>возвращет кол-во добавленных записей или -1 в случае возникновения ошибки</returns>
                private int SaveNodeAsVarcharHelper(ConfigDBRecord rec, Guid parentTransactionId, bool useShortDateFormat)
                {
                        // Holds the INSERT's affected-row count, or, when the xml is split into
                        // parts further down, the value returned by SaveNodeVarcharParts instead.
                        int addedCount;
                        // Collects the additional columns whose values reach 2000 characters.
                        // Each one gets only its first 2000 characters in the main INSERT, and its
                        // full text is written afterwards as parts in XmlDataTable.
                        List<Pair<string, string>> longVarcharColumns = new List<Pair<string, string>>();

                        StringBuilder sb = new StringBuilder();
                        // The xmlData column is left out only in plain column mode: not
                        // IsStoreAsXml, columns present and not IsSaveBothXmlNonXml. Otherwise it
                        // is the second column. The placeholder list and the @DATA binding below
                        // use the same three-part test, so names, placeholders and bound values
                        // keep the same count and order.
                        sb.Append(!IsStoreAsXml && rec.columns != null && !IsSaveBothXmlNonXml ? "id, creationDate, userName, identityNode, favorite, recordVersion, modificationDate" : "id, xmlData, creationDate, userName, identityNode, favorite, recordVersion, modificationDate");

                        StringBuilder sbValues = new StringBuilder();
                        // Seven or eight positional placeholders, one per fixed column just named;
                        // the extra column placeholders are appended after them.
                        sbValues.Append(!IsStoreAsXml && rec.columns != null && !IsSaveBothXmlNonXml ? "?, ?, ?, ?, ?, ?, ?" : "?, ?, ?, ?, ?, ?, ?, ?");

                        // Additional columns go in first and rec.columns after them. The merged
                        // dictionary is walked twice, once for names and once for values, and is
                        // not modified in between, which keeps names and values in step.
                        Dictionary<string, string> columns = new Dictionary<string, string>();
                        Util.AddRange(columns, rec.additionalColumns);
                        // rec.columns are merged whenever the record is not stored as xml. This
                        // includes IsSaveBothXmlNonXml mode, where they are written alongside
                        // xmlData.
                        if (!IsStoreAsXml && rec.columns != null)
                                Util.AddRange(columns, rec.columns);

                        // Appends ", [col1], [col2]" style names and ", ?, ?" placeholders; with
                        // no extra columns both builders stay as they are.
                        SaveNodeAsVarcharNonXmlFillParams(columns, sb, sbValues);

                        // Example: table T with one extra column c, in plain column mode on a
                        // connection that is neither PostgreSQL nor Oracle, gives INSERT INTO T (
                        // id, creationDate, userName, identityNode, favorite, recordVersion,
                        // modificationDate, [c] ) VALUES ( ?, ?, ?, ?, ?, ?, ?, ? ).
                        String sql = String.Format(CultureInfo.InvariantCulture,
                                                                "INSERT INTO {0} ( {1} ) VALUES ( {2} ) ",
                                                                rec.tableName,
                                                                sb,
                                                                sbValues);

                        // OdbcCommand binds "?" placeholders by position, not by name, so the Add
                        // calls below must follow exactly the column order built above; the
                        // @-names are labels only.
                        using (OdbcCommand cmd = new OdbcCommand(sql, connectionOdbc))
                        {
                                cmd.CommandType = CommandType.Text;

                                // The record id is stored as its string form and always takes the
                                // first placeholder.
                                cmd.Parameters.Add("@IDENT", OdbcType.VarChar).Value = rec.Id.ToString();

                                // Empty branch: in plain column mode there is no xmlData
                                // placeholder. No @DATA parameter may be added here, or every
                                // later value would shift by one position.
                                if (!IsStoreAsXml && rec.columns != null && !IsSaveBothXmlNonXml) { }
                                else
                                {
                                        if (rec.xml != null)
                                        {
                                                // Only the first MaxVarCharPart characters go into
                                                // the row. For example, with a limit of 2000, a
                                                // 4500-character xml stores its first 2000
                                                // characters here and is written in full as parts
                                                // after the INSERT, while a 1200-character xml is
                                                // stored whole.
                                                cmd.Parameters.Add("@DATA", OdbcType.NText , Math.Min(rec.xml.Length, DatabaseUtil.MaxVarCharPart))
                                                        .Value = rec.xml.Substring(0, Math.Min(rec.xml.Length, DatabaseUtil.MaxVarCharPart));
                                        }
                                        else
                                        {
                                                // A null xml is stored as an empty string with size
                                                // 0, and no parts are written for it later.
                                                cmd.Parameters.Add("@DATA", OdbcType.NText , 0)
                                                        .Value = string.Empty;
                                        }
                                }

                                // DateTime.MinValue means the date was never set, so the current
                                // local time is used instead. Both dates are stored as text
                                // formatted by DateTimeToStringForRecord, short or long according
                                // to useShortDateFormat.
                                DateTime dt = rec.creationDate;
                                cmd.Parameters.Add("@CREATIONDATE", OdbcType.VarChar)
                                        .Value = (dt == DateTime.MinValue ? DatabaseUtil.DateTimeToStringForRecord(System.DateTime.Now, useShortDateFormat) : DatabaseUtil.DateTimeToStringForRecord(dt, useShortDateFormat));

                                // With no user on the record, the connection's UserName is used,
                                // or an empty string when that is null too; the parameter size
                                // follows the string length.
                                if (rec.userName == null)
                                    cmd.Parameters.Add("@USERNAME", OdbcType.NVarChar,(UserName != null ? UserName.Length : 0)).Value = UserName ?? "";
                                else
                                    cmd.Parameters.Add("@USERNAME", OdbcType.NVarChar,rec.userName.Length).Value = rec.userName;

                                // A null identity is stored as an empty string with size 0.
                                cmd.Parameters.Add("@IDENTITYNODE", OdbcType.NVarChar, rec.identity != null ? rec.identity.Length : 0)
                                        .Value = rec.identity ?? "";
                                // The boolean is stored as the integer 1 or 0.
                                cmd.Parameters.Add("@FAVORITE", OdbcType.Int).Value = rec.favorite ? 1 : 0;
                                // The stored version is one past the record's version: a record at
                                // version 3 is inserted as version 4.
                                cmd.Parameters.Add("@RECORDVERSION", OdbcType.Int).Value = rec.version + 1;
                                cmd.Parameters.Add("@MODIFICATIONDATE", OdbcType.VarChar)
                                        .Value = (rec.modificationDate == DateTime.MinValue ? DatabaseUtil.DateTimeToStringForRecord(System.DateTime.Now, useShortDateFormat) : DatabaseUtil.DateTimeToStringForRecord(rec.modificationDate, useShortDateFormat));
                                // Binds the extra column values after the fixed ones, matching the
                                // names appended earlier. It also fills longVarcharColumns with
                                // every value too long for one column.
                                SaveNodeAsVarcharNonXmlFillParamsContent(columns, longVarcharColumns, cmd);

                                // The command joins the transaction registered under
                                // parentTransactionId. When none is found, or it is not an
                                // OdbcTransaction, cmd.Transaction stays unset.
                                DbTransaction dbXact = GetTransaction(parentTransactionId);
                                if (dbXact != null)
                                        cmd.Transaction = dbXact as OdbcTransaction;

                                // The SQL and its parameter values are logged under this
                                // connection's id before the statement runs.
                                DatabaseUtil.LogSQLString(cmd.CommandText, cmd.Parameters, connectionId);

                                addedCount = cmd.ExecuteNonQuery();
                        }

                        // Parts are written only in the modes where xmlData was in the INSERT, and
                        // only when the xml is longer than MaxVarCharPart; an xml of exactly that
                        // length fits in the row. The call passes the record id and rec.tableName,
                        // the kind of pair LoadNodeVarchar filters XmlDataTable on. Its count
                        // replaces the INSERT count.
                        if (IsStoreAsXml || rec.columns == null || IsSaveBothXmlNonXml)
                                if (rec.xml != null && rec.xml.Length > DatabaseUtil.MaxVarCharPart)
                                {
                                        // сохранять длинный текст
                                        addedCount = SaveNodeVarcharParts(rec.Id, rec.tableName, rec.xml, parentTransactionId);
                                }

                        // Each long extra column gets its own set of parts, keyed by the record id
                        // and by DatabaseUtil.GetTableName of the column name in place of a table
                        // name.
                        if (longVarcharColumns.Count > 0)
                        {
                                // INFO_ Доуалить лишние записи из таблицы XmlDataTable
                                foreach (Pair<string, string> longVarcharColumn in longVarcharColumns)
                                {
                                        // Old parts for this id and column are deleted first.
                                        // LoadNodeVarchar appends every matching part in sequence
                                        // order, so parts left from an earlier, longer value would
                                        // otherwise be joined onto the new one. Both statements
                                        // run in the caller's transaction.
                                        Execute(String.Format(CultureInfo.InvariantCulture,
                                                "DELETE FROM {0} WHERE id = ? AND tableName = ?",
                                                "XmlDataTable"),
                                                new List<string>() { rec.Id.ToString(), DatabaseUtil.GetTableName(longVarcharColumn.First) },
                                                parentTransactionId);

                                        // Writes the full, untruncated value. Its returned count
                                        // is not kept, so the method still returns the INSERT
                                        // count or the xml-parts count.
                                        SaveNodeVarcharParts(rec.Id, DatabaseUtil.GetTableName(longVarcharColumn.First), longVarcharColumn.Second, parentTransactionId);
                                }
                        }
                        return addedCount;
                }

                /// <summary>
		/// сохраняет XML запись из набора строк
		/// </summary>
                /// <param name="rec">запись</param>
                /// <param name="parentTransactionId">Идентификатор родительской транзакции, в рамках которой выполняется данная операция</param>
                /// <param name="useShortDateFormat">флаг использования краткого формата даты</param>
                /// <returns>возвращет кол-во добавленных записей или -1 в случае возникновения ошибки</returns>
                private int SaveNodeAsBlobHelper(ConfigDBRecord rec, Guid parentTransactionId, bool useShortDateFormat)
                {
                        // Counts the INSERT's affected rows. Unlike in the varchar variant nothing
                        // later replaces this count, because the xml is never split into parts
                        // here.
                        int addedCount;
                        // Filled by SaveNodeAsVarcharNonXmlFillParamsContent with extra column
                        // values too long for one column; these are still written as XmlDataTable
                        // parts after the INSERT.
                        List<Pair<string, string>> longVarcharColumns = new List<Pair<string, string>>();

                        StringBuilder sb = new StringBuilder();
                        // Same choice as in the varchar helper: xmlData is omitted only in plain
                        // column mode, and the placeholder list and the @DATA binding follow the
                        // same test.
                        sb.Append(!IsStoreAsXml && rec.columns != null && !IsSaveBothXmlNonXml ? "id, creationDate, userName, identityNode, favorite, recordVersion, modificationDate" : "id, xmlData, creationDate, userName, identityNode, favorite, recordVersion, modificationDate");

                        StringBuilder sbValues = new StringBuilder();
                        sbValues.Append(!IsStoreAsXml && rec.columns != null && !IsSaveBothXmlNonXml ? "?, ?, ?, ?, ?, ?, ?" : "?, ?, ?, ?, ?, ?, ?, ?");

                        Dictionary<string, string> columns = new Dictionary<string, string>();
                        Util.AddRange(columns, rec.additionalColumns);
                        if (!IsStoreAsXml && rec.columns != null)
                                Util.AddRange(columns, rec.columns);

                        SaveNodeAsVarcharNonXmlFillParams(columns, sb, sbValues);

                        String sql = String.Format(CultureInfo.InvariantCulture,
                                                                "INSERT INTO {0} ( {1} ) VALUES ( {2} ) ",
                                                                rec.tableName,
                                                                sb,
                                                                sbValues);

                        // Values below are bound by position, in the order the columns were
                        // listed.
                        using (OdbcCommand cmd = new OdbcCommand(sql, connectionOdbc))
                        {
                                cmd.CommandType = CommandType.Text;

                                cmd.Parameters.Add("@IDENT", OdbcType.VarChar).Value = rec.Id.ToString();

                                // No @DATA in plain column mode, matching the seven-placeholder
                                // list.
                                if (!IsStoreAsXml && rec.columns != null && !IsSaveBothXmlNonXml) { }
                                else
                                {
                                        // The xml becomes UTF-16 little-endian bytes, two per
                                        // character, so "abc" becomes 6 bytes; a null xml becomes
                                        // an empty array.
                                        byte[] data = Encoding.Unicode.GetBytes(rec.xml ?? "");

                                        // With IsZipXmlData the bytes pass through
                                        // DatabaseUtil.CompressBlob before binding. The parameter
                                        // size uses the compressed length when CompressBlob
                                        // produced an array and the raw length otherwise.
                                        if (IsZipXmlData)
                                        {
                                                byte[] zipped;
                                                DatabaseUtil.CompressBlob(data, out zipped, 9);
                                                cmd.Parameters.Add("@DATA", OdbcType.Image, zipped != null ? zipped.Length : data.Length).Value = zipped;
                                        }
                                        else
                                        {
                                                // Uncompressed: the whole byte array is stored as
                                                // one binary value, with no length limit applied
                                                // here.
                                                cmd.Parameters.Add("@DATA", OdbcType.Image, data.Length).Value = data;
                                        }
                                }

                                // Unset creation or modification dates fall back to the current
                                // time and are formatted as text, as in the varchar helper.
                                DateTime dt = rec.creationDate;
                                cmd.Parameters.Add("@CREATIONDATE", OdbcType.VarChar).Value = (dt == DateTime.MinValue ? DatabaseUtil.DateTimeToStringForRecord(System.DateTime.Now, useShortDateFormat) : DatabaseUtil.DateTimeToStringForRecord(dt, useShortDateFormat));
                                if (rec.userName == null)
                                    cmd.Parameters.Add("@USERNAME", OdbcType.NVarChar,(UserName != null ? UserName.Length : 0)).Value = UserName ?? "";
                                else
                                    cmd.Parameters.Add("@USERNAME", OdbcType.NVarChar,rec.userName.Length).Value = rec.userName;

                                cmd.Parameters.Add("@IDENTITYNODE", OdbcType.NVarChar, rec.identity != null ? rec.identity.Length : 0)
                                        .Value = rec.identity ?? "";
                                cmd.Parameters.Add("@FAVORITE", OdbcType.Int).Value = rec.favorite ? 1 : 0;
                                // The version is stored one past rec.version.
                                cmd.Parameters.Add("@RECORDVERSION", OdbcType.Int).Value = rec.version + 1;
                                cmd.Parameters.Add("@MODIFICATIONDATE", OdbcType.VarChar).Value = (rec.modificationDate == DateTime.MinValue ? DatabaseUtil.DateTimeToStringForRecord(System.DateTime.Now, useShortDateFormat) : DatabaseUtil.DateTimeToStringForRecord(rec.modificationDate, useShortDateFormat));
                                // Extra column values are bound after the fixed ones. On MS Access
                                // they become byte arrays; elsewhere they are text truncated to
                                // MaxVarCharPart, with the full value queued for parts.
                                SaveNodeAsVarcharNonXmlFillParamsContent(columns, longVarcharColumns, cmd);

                                // Enlists in the caller's transaction when one is registered under
                                // the id.
                                DbTransaction dbXact = GetTransaction(parentTransactionId);
                                if (dbXact != null)
                                        cmd.Transaction = dbXact as OdbcTransaction;

                                DatabaseUtil.LogSQLString(cmd.CommandText, cmd.Parameters, connectionId);

                                addedCount = cmd.ExecuteNonQuery();
                        }
                        // Only the long extra columns are split into parts here. Deleting before
                        // writing keeps stale parts from being appended when the value is loaded.
                        if (longVarcharColumns.Count > 0)
                        {
                                // INFO_ Доуалить лишние записи из таблицы XmlDataTable
                                foreach (Pair<string, string> longVarcharColumn in longVarcharColumns)
                                {
                                        Execute(String.Format(CultureInfo.InvariantCulture,
                                                "DELETE FROM {0} WHERE id = ? AND tableName = ?",
                                                "XmlDataTable"),
                                                new List<string>() { rec.Id.ToString(), DatabaseUtil.GetTableName(longVarcharColumn.First) },
                                                parentTransactionId);

                                        // Writes the full value in parts; its count does not
                                        // change the returned INSERT count.
                                        SaveNodeVarcharParts(rec.Id, DatabaseUtil.GetTableName(longVarcharColumn.First), longVarcharColumn.Second, parentTransactionId);
                                }
                        }
                        return addedCount;
                }

                /// <summary>
		/// дописывает имена дополнительных колонок и параметры их значений в запрос
		/// </summary>
                /// <param name="columns">колонки и их рсходны значения</param>
                /// <param name="sbParams">строкка, в которую складываются имена колонок</param>
                /// <param name="sbValues">строка, в которую складываются параметры значений</param>
                private void SaveNodeAsVarcharNonXmlFillParams(Dictionary<string, string> columns, StringBuilder sbParams, StringBuilder sbValues)
                {
                        // Does nothing for a null or empty dictionary, so the fixed column list
                        // and its placeholders are left unchanged.
                        if (columns != null && columns.Count > 0)
                        {
                                // A leading separator joins the extra names onto the fixed list,
                                // which never ends with a comma.
                                sbParams.Append(", ");
                                sbValues.Append(", ");

                                int idx = 0;
                                foreach (KeyValuePair<string, string> pair in columns)
                                {
                                        // PostgreSQL and Oracle get the bare column name from
                                        // GetColumnName; other databases get it wrapped in square
                                        // brackets.
                                        if (IsPostGre || IsOracle)
                                                sbParams.Append(DatabaseUtil.GetColumnName(pair.Key));
                                        else
                                                sbParams.AppendFormat(CultureInfo.InvariantCulture, "[{0}]", DatabaseUtil.GetColumnName(pair.Key));
                                        // One placeholder per column, in the same enumeration
                                        // order as the names.
                                        sbValues.Append("?");
                                        // idx counts the columns written so far, and the separator
                                        // is skipped after the last one. With columns a and b on a
                                        // bracket-quoting database, the builders gain ", [a], [b]"
                                        // and ", ?, ?".
                                        if (idx < columns.Count - 1)
                                        {
                                                sbParams.Append(", ");
                                                sbValues.Append(", ");
                                        }
                                        idx++;
                                }
                        }
                }

                /// <summary>
		/// сохраняет данные ОБязательной колонки из набора строк
		/// </summary>
                /// <param name="columns">колонки и их рсходны значения</param>
                /// <param name="longVarcharColumns">если значение колонки превышает 2000 байт,
		///                                   то данные из последней помещаются в эту коллекцию</param>
                /// <param name="cmd">ODBC команда</param>
                private void SaveNodeAsVarcharNonXmlFillParamsContent(Dictionary<string, string> columns, List<Pair<string, string>> longVarcharColumns, OdbcCommand cmd)
                {
                        // Must walk the same dictionary as SaveNodeAsVarcharNonXmlFillParams,
                        // because each value lands on the placeholder at its position. A null or
                        // empty dictionary adds nothing, as it does there.
                        if (columns != null && columns.Count > 0)
                        {
                                // The property is read once into a local before the loop.
                                bool IsMSAccess = this.IsMSAccess;

                                foreach (KeyValuePair<string, string> pair in columns)
                                {
                                        if (!IsMSAccess)
                                        {
                                                // A value of 2000 characters or more gets its first 2000
                                                // characters in the row. The full value is queued so
                                                // the caller can store it as parts (none at exactly
                                                // 2000, but the parts of an older, longer value, which
                                                // a load would append, are removed).
                                                if (pair.Value != null && pair.Value.Length >= DatabaseUtil.MaxVarCharPart)
                                                {
                                                        cmd.Parameters
                                                                .Add(String.Format(CultureInfo.InvariantCulture, "@{0}", DatabaseUtil.GetColumnName(pair.Key)), OdbcType.NVarChar)
                                                                .Value = pair.Value.Substring(0, DatabaseUtil.MaxVarCharPart);

                                                        // The original key is queued, not GetColumnName's
                                                        // result; the caller maps it to a parts key with
                                                        // DatabaseUtil.GetTableName.
                                                        longVarcharColumns.Add(new Pair<string, string>(pair.Key, pair.Value));
                                                }
                                                else
                                                {
                                                        // A null value is stored as an empty string; values
                                                        // shorter than MaxVarCharPart are stored whole.
                                                        cmd.Parameters.Add(String.Format(CultureInfo.InvariantCulture, "@{0}", DatabaseUtil.GetColumnName(pair.Key)), OdbcType.NVarChar)
                                                                .Value = pair.Value ?? "";
                                                }
                                        }
                                        else
                                        {
                                                // On MS Access every extra value is stored as UTF-16
                                                // bytes with no truncation and is never queued for
                                                // parts; null becomes an empty array.
                                                byte[] data = Encoding.Unicode.GetBytes(pair.Value ?? "");

                                                cmd.Parameters.Add(String.Format(CultureInfo.InvariantCulture, "@{0}", DatabaseUtil.GetColumnName(pair.Key)), OdbcType.Image, data.Length)
                                                        .Value = data;
                                        }
                                }
                        }
                }

                /// <summary>
		/// сохраняет изменения с дополнительными колонками в записи
		/// </summary>
                /// <param name="rec">запись</param>
                /// <param name="parentTransaction">Идентификатор родительской транзакции, в рамках которой выполняется данная операция</param>
		/// <param name="useShortDateFormat">флаг использования краткого формата даты</param>
		public void UpdateNodeAdditionalColumns(ConfigDBRecord rec, Guid parentTransaction, bool useShortDateFormat)
                {
                        // Nothing to write when there are no additional columns: no transaction,
                        // backup, cache update or event.
                        if (rec.additionalColumns.Count == 0)
                                return;

                        // Stays Guid.Empty when the caller supplies a transaction; the commit and
                        // rollback below receive this id, not the caller's.
                        Guid localTransactionId = Guid.Empty;
                        try
                        {
                                // Without a connection the method returns before any work, and no
                                // event is raised.
                                if (connectionOdbc == null)
                                        return;
                                // Holding the connection lock keeps the other locking methods of
                                // this object off the connection during the read, backup and
                                // update.
                                lock (connectionOdbc)
                                {
                                        // Начинаем транзакцию
                                        if (parentTransaction == Guid.Empty)
                                                localTransactionId = BeginTransaction();
                                        // The transaction that every following step joins: the
                                        // caller's when given, otherwise the one just started.
                                        Guid tx = parentTransaction != Guid.Empty ? parentTransaction : localTransactionId;

                                        DateTime creationDate;
                                        int recordVersion;
                                        // Reads the stored identity, creation date and version. A
                                        // null identity means the row was not found or the read
                                        // failed, since GetRecordIdentity logs and swallows
                                        // errors.
                                        string recordIdentity = GetRecordIdentity(rec.tableName, rec.Id, out creationDate, out recordVersion, tx);
                                        // The record takes the stored creation date and version,
                                        // overwriting what the caller set, so the new version is
                                        // derived from the database value.
                                        rec.creationDate = creationDate;
                                        rec.version = recordVersion;

                                        if (recordIdentity != null)
                                        {
                                                // The backup is made before the update so it holds
                                                // the row as it was.
                                                MakeRecordBackup(rec, ActionRecordType.Modify, tx);

                                                // Обновляем информацию о записи и проверяем её наличие
                                                SaveNodeHelperAdditionalColumns(rec.tableName, rec.Id, rec.additionalColumns,
                                                    false,
                                                    rec.modificationDate == DateTime.MinValue ? DateTime.Now : rec.modificationDate,
                                                    useShortDateFormat,
                                                    rec.version + 1,
                                                    parentTransaction != Guid.Empty ? parentTransaction : localTransactionId);

                                                // сохраняем в кеш
                                                cache.Add(rec.tableName, rec.Id, rec.identity, rec.xml, rec.favorite, recordVersion + 1, rec.columns, rec.linkedRecords, rec.creationDate, connectionStringHash);
                                        }

                                        // Runs whether or not the record was found. It receives
                                        // localTransactionId, which is Guid.Empty when the caller
                                        // owns the transaction.
                                        CommitTransaction(localTransactionId);
                                }

                                // The RecordChangedEx event is built after the lock is released
                                // and is passed on even when no row matched. The record's xml,
                                // identity and columns travel with it.
                                RecordChangedExHandlerArgs args = new RecordChangedExHandlerArgs(rec.Id, rec.tableName, rec.dictionary, Guid.Empty, dsnName, Guid.Empty, rec.xml, rec.identity, rec.columns, DatabaseConnection.DatabaseConnectionEvents.RecordChangedEx);
                                AddChangeEvent(args);

                        }
                        catch
                        {
                                // Only the locally started transaction id is passed here; with a
                                // parent transaction, localTransactionId is Guid.Empty. The
                                // exception is rethrown unchanged.
                                RollbackTransaction(localTransactionId);
                                throw;
                        }
                }

                /// <summary>
		/// обратная операция с SaveNodeAsVarchar
		/// </summary>
                /// <param name="tableName">имя таблицы</param>
                /// <param name="id">идентификатор записи</param>
		/// <returns>возвращет XML-текст, из которого формируется запись из таблицы БД</returns>
		private StringBuilder LoadNodeVarchar(string tableName, CAnchor id)
                {
                        // Rebuilds a long text by appending every part stored in XmlDataTable for
                        // this id and table name, in sequenceNumber order. Three parts of 2000,
                        // 2000 and 500 characters give a 4500-character string; with no parts the
                        // builder comes back empty.
                        StringBuilder sb = new StringBuilder();
                        using (DbDataReader reader = GetData(String.Format(CultureInfo.InvariantCulture,
                                                                                                "SELECT xmlData FROM {0} WHERE id = ? AND tableName = ? ORDER BY sequenceNumber",
                                                                                                "XmlDataTable"),
                                                                                        new List<Pair<string, OdbcType>>()
                                                                                        {
                                                                                                new Pair<string, OdbcType>(id.ToString(), OdbcType.VarChar),
                                                                                                new Pair<string, OdbcType>(tableName, OdbcType.NVarChar)
                                                                                        },
                                                                                        Guid.Empty))
                        {
                                try
                                {
                                        while (reader.Read())
                                        {
                                                sb.Append(reader.GetString(0));
                                        }
                                }
                                finally
                                {
                                        // CloseReader runs in finally, so it is called even when
                                        // reading a part throws.
                                        CloseReader();
                                }
                        }
                        return sb;
                }

                /// <summary>
		/// обратная операция с SaveNodeAsVarchar
		/// </summary>
		/// <param name="backupId">идентификатор записи бэкапа</param>
		/// <returns>Возвращает XML-текст, из которого формируется запись из таблицы БД</returns>
		private StringBuilder LoadBackupNodeVarchar(CAnchor backupId)
                {
                        // Same joining as LoadNodeVarchar, but over B_XmlDataTable, keyed by the
                        // backup id alone with no table name filter, and each part is read through
                        // GetReaderString.
                        StringBuilder sb = new StringBuilder();
                        using (DbDataReader reader = GetData(String.Format(CultureInfo.InvariantCulture,
                                                                                                "SELECT xmlData FROM {0} WHERE id = ? ORDER BY sequenceNumber",
                                                                                                "B_XmlDataTable"),
                                                                                        new List<CAnchor>() { backupId },
                                                                                        Guid.Empty))
                        {
                                try
                                {
                                        while (reader.Read())
                                        {
                                                sb.Append(GetReaderString(0));
                                        }
                                }
                                finally
                                {
                                        CloseReader();
                                }
                        }
                        return sb;
                }

                /// <summary>
		/// сохраняет файл в таблицу файлов
		/// </summary>
                /// <param name="fileName">имя файла</param>
                /// <param name="data">данные вутри файла в виде байтов</param>
                /// <param name="isSystem">признак системного файла</param>
                /// <param name="creationDate">дату создания</param>
                /// <param name="userName">имя пользователя</param>
                /// <param name="filesTableName">имя таблицы файлов</param>
                /// <param name="parentTransaction">Идентификатор родительской транзакции, в рамках которой выполняется данная операция</param>
                /// <returns>возвращает кол-во добавленных записей</returns>
                public int SaveFile(string fileName, byte[] data, bool isSystem, DateTime creationDate, string userName, string filesTableName, Guid parentTransaction)
                {
                        // Stays 0 when there is no connection or no data, in which case nothing is
                        // written.
                        int ret = 0;
                        if (connectionOdbc != null && data != null)
                        {
                                // The lock covers both the first attempt and the retry.
                                lock (connectionOdbc)
                                {
                                        try
                                        {
                                                ret = SaveFileHelper(fileName, data, isSystem, creationDate, userName, filesTableName, parentTransaction);
                                        }
                                        catch (InvalidOperationException)
                                        {
                                                // An InvalidOperationException is handled by
                                                // logging, reopening the connection and trying the
                                                // insert once more. A second failure, or any other
                                                // exception, reaches the caller.
                                                Log.Write(Lanlara.Xml.Messages.Get("TryToReconnectToDB"));

                                                // переоткрываемся
                                                connectionOdbc.Open();

                                                ret = SaveFileHelper(fileName, data, isSystem, creationDate, userName, filesTableName, parentTransaction);
                                        }
                                }
                        }

                        return ret;
                }

                /// <summary>
		/// сохраняет файл в таблицу файлов без проверки на соединение
		/// </summary>
                /// <param name="fileName">имя файла</param>
		/// <param name="data">данные внутри файла в виде байтов</param>
		/// <param name="isSystem">признак системного файла</param>
		/// <param name="creationDate">дату создания</param>
		/// <param name="userName">имя пользователя</param>
		/// <param name="filesTableName">имя таблицы файлов</param>
                /// <param name="parentTransactionId">Идентификатор родительской транзакции, в рамках которой выполняется данная операция</param>
                /// <returns>Возвращает кол-во добавленных записей</returns>
                private int SaveFileHelper(string fileName, byte[] data, bool isSystem, DateTime creationDate, string userName, string filesTableName, Guid parentTransactionId)
                {
                        int rowsAdded;

                        // Writes into the table named by filesTableName, while LoadFile and
                        // DeleteFile always use FilesTable.
                        using (OdbcCommand cmd = new OdbcCommand(String.Format(CultureInfo.InvariantCulture,
                                                                                                                "INSERT INTO {0} ( id, fileName, fileData, userName, creationDate, fileSize ) VALUES ( ?, ?, ?, ?, ?, ? ) ",
                                                                                                                filesTableName),
                                                                                                        connectionOdbc))
                        {
                                cmd.CommandType = CommandType.Text;
                                // Each call gets a freshly created id, so saving the same file
                                // name twice leaves two rows. DeleteFile removes all of them, and
                                // LoadFile returns the first one its reader yields.
                                cmd.Parameters.Add("@IDENT", OdbcType.VarChar).Value = CAnchor.CreateNew().ToString();
                                cmd.Parameters.Add("@FILENAME", OdbcType.VarChar, fileName.Length).Value = fileName;
                                cmd.Parameters.Add("@DATA", OdbcType.Image, data.Length).Value = data;
                                // System files are stored with an empty user name, as are calls
                                // with a null userName.
                                cmd.Parameters.Add("@USERNAME", OdbcType.VarChar, ((userName != null) && !isSystem) ? userName.Length : 0).Value = ((userName != null) && !isSystem) ? userName : "";
                                cmd.Parameters.Add("@CREATIONDATE", OdbcType.DateTime).Value = creationDate;
                                // Scale 3 keeps three fractional-second digits of the creation
                                // time, that is, milliseconds.
                                cmd.Parameters[("@CREATIONDATE")].Scale = 3;
                                // fileSize is the byte count of the array stored in fileData, for
                                // example 1024 for a 1024-byte file.
                                cmd.Parameters.Add("@FILESIZE", OdbcType.Int).Value = data.Length;

                                // транзакция
                                DbTransaction dbXact = GetTransaction(parentTransactionId);
                                // The insert joins the caller's transaction when one is registered
                                // under the id.
                                if (dbXact != null)
                                        cmd.Transaction = dbXact as OdbcTransaction;

                                DatabaseUtil.LogSQLString(cmd.CommandText, cmd.Parameters, connectionId);

                                rowsAdded = cmd.ExecuteNonQuery();
                                // The affected-row count is logged at FullDebug level together
                                // with the connection id.
                                Log.Write(String.Format("{0} ({1})",
                                        String.Format(CultureInfo.InvariantCulture, Lanlara.Xml.Messages.Get("ExecutingSQLResult"),rowsAdded),
                                        connectionId),
                                        Log.LogLevel.FullDebug);
                        }
                        return rowsAdded;
                }

                /// <summary>
		/// загружает файл из таблицы файлов
		/// </summary>
		/// <param name="fileName">имя файла</param>
		/// <returns>возвращает данные из файла в виде байтов</returns>
                public byte[] LoadFile(string fileName)
                {
                        // Stays null when no row has the given name.
                        byte[] bt = null;
                        lock (connectionOdbc)
                        {
                                // Looks up FilesTable by name, whatever filesTableName the file
                                // was saved with.
                                using (DbDataReader reader = GetData(String.Format(CultureInfo.InvariantCulture,
                                                                                                        "SELECT fileData FROM {0} WHERE fileName = ?",
                                                                                                        "FilesTable"),
                                                                                                new List<string>() { fileName },
                                                                                                Guid.Empty))
                                {
                                        try
                                        {
                                                // Only the first row is read; GetBLOBAsBytes returns
                                                // its fileData as bytes.
                                                if (reader.Read())
                                                        bt = GetBLOBAsBytes(0);
                                        }
                                        finally
                                        {
                                                CloseReader();
                                        }
                                }
                        }
                        return bt;
                }

                /// <summary>
		/// удаляет файл из таблицы файлов
		/// </summary>
                /// <param name="fileName">имя файла</param>
                /// <param name="parentTransaction">Идентификатор родительской транзакции, в рамках которой выполняется данная операция</param>
                /// <returns>возвращает кол-во удаленных записей</returns>
                public int DeleteFile(string fileName, Guid parentTransaction)
                {
                        int removedRecordsCount;
                        lock (connectionOdbc)
                        {
                                // Removes every FilesTable row with this file name and returns how
                                // many were removed, 0 when none matched.
                                removedRecordsCount = Execute(String.Format(CultureInfo.InvariantCulture,
                                                                                                        "DELETE FROM {0} WHERE fileName = ?",
                                                                                                        "FilesTable"),
                                                                                                new List<string>() { fileName },
                                                                                                parentTransaction);
                        }
                        return removedRecordsCount;
                }

                /// <summary>
		/// проверяет наличие записи в таблице БД
		/// </summary>
		/// <param name="dictionaryName">имя таблицы</param>
		/// <param name="id">идентификатор записи</param>
		/// <param name="parentTransaction">Идентификатор родительской транзакции, в рамках которой выполняется данная операция</param>
		/// <returns>Возвращает false в случае ошибки,или если записи не существует</returns>
		private bool CheckRecordId(string dictionaryName, CAnchor id, Guid parentTransaction)
                {
                        bool retVal = false;
                        try
                        {
                                // The dictionary name is mapped to its table name before the
                                // query.
                                string tableName = DatabaseUtil.GetTableName(dictionaryName);
                                using (DbDataReader reader = GetData(String.Format(CultureInfo.InvariantCulture,
                                                                                                        "SELECT id FROM {0} WHERE id=?",
                                                                                                        tableName),
                                                                                                new List<CAnchor>() { id },
                                                                                                parentTransaction))
                                {
                                        // HasRows alone answers the question, and no row is read.
                                        // Any error is logged and the method returns false, the
                                        // same as for a missing record.
                                        retVal = reader.HasRows;
                                        CloseReader();
                                }
                        }
                        catch (Exception e)
                        {
                                Log.Write(e);
                        }
                        return retVal;
                }

                /// <summary>
		/// проверяет наличие идентификатора
		/// </summary>
                /// <param name="dictionaryName">имя таблицы</param>
                /// <param name="identity">идентификатор записи</param>
                /// <param name="parentTransaction">Идентификатор родительской транзакции, в рамках которой выполняется данная операция</param>
                /// <returns>Возвращает кол-во найденных записей с таким идентификатором</returns>
                private int CheckRecordIdentity(string dictionaryName, string identity, Guid parentTransaction)
                {
                        int result = 0;
                        try
                        {
                                string tableName = DatabaseUtil.GetTableName(dictionaryName);
                                string sql = String.Format(CultureInfo.InvariantCulture,
                                                                                "SELECT COUNT(*) FROM {0} WHERE identityNode=?",
                                                                                tableName);
                                using (DbDataReader reader = GetData(sql, new List<Pair<string, OdbcType>> { new Pair<string, OdbcType>(identity, OdbcType.NVarChar) }, parentTransaction))
                                {
                                        try
                                        {
                                                // COUNT(*) returns one row, so result is the number
                                                // of records with this identity; 0 covers both no
                                                // match and a logged error.
                                                if (reader.HasRows && reader.Read())
                                                {
                                                        result = reader.GetInt32(0);
                                                }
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
        /// Возвращает идентификатор записи из БД по идентификатору
        /// </summary>
        /// <param name="dictionaryName">имя таблицы</param>
        /// <param name="id">идентификатор записи</param>
        /// <param name="recordVersion">версия требуемой записи</param>
        /// <param name="creationDate">дата создания записи</param>
        /// <param name="parentTransaction">идентификатор родительской транзакции, в рамках которой выполняется данная операция</param>
        /// <returns>Возвращает идентификатор записи в БД</returns>
        public string GetRecordIdentity(string dictionaryName, CAnchor id, out DateTime creationDate, out int recordVersion, Guid parentTransaction)
                {
                        // These defaults are returned when the row is missing or the query fails:
                        // a null identity, DateTime.MinValue and version 0.
                        string identity = null;
                        creationDate = DateTime.MinValue;
                        recordVersion = 0;
                        try
                        {
                                string tableName = DatabaseUtil.GetTableName(dictionaryName);
                                string sql = String.Format(CultureInfo.InvariantCulture,
                                                                                "SELECT recordVersion, identityNode, creationDate FROM {0} WHERE id=?",
                                                                                tableName);
                                List<CAnchor> param = new List<CAnchor> { id };
                                using (DbDataReader reader = GetData(sql, param, parentTransaction))
                                {
                                        try
                                        {
                                                if (reader.HasRows)
                                                {
                                                        while (reader.Read())
                                                        {
                                                                // The cache is looked up by table, id, this stored
                                                                // version and the connection string hash.
                                                                recordVersion = GetReaderInt32WithCheckDBNull(0);

                                                                RecordsCache.CachedRecordInfo rci = cache.Get(tableName, id, recordVersion, connectionStringHash);

                                                                if (rci != null)
                                                                {
                                                                        // Cached values win. The identity comes from the
                                                                        // cache unless it is null there, then from
                                                                        // identityNode, then an empty string, so an existing
                                                                        // row never yields null. The creation date comes
                                                                        // from the cache unless it is DateTime.MinValue
                                                                        // there.
                                                                        identity = rci.identity ?? GetReaderString(1) ?? "";
                                                                        creationDate = (rci.creationDate != DateTime.MinValue ? rci.creationDate : GetReaderStringAsDateTime(2));
                                                                        // Both branches break, so only the first row counts.
                                                                        break;
                                                                }
                                                                else
                                                                {
                                                                        identity = GetReaderString(1) ?? "";
                                                                        creationDate = GetReaderStringAsDateTime(2);
                                                                        break;
                                                                }
                                                        }
                                                }
                                        }
                                        finally
                                        {
                                                CloseReader();
                                        }
                                }
                        }
                        catch (Exception e)
                        {
                                // Errors are logged and not rethrown; the caller sees the defaults
                                // or whatever was read before the failure.
                                Log.Write(e);
                        }
                        return identity;
                }

                /// <summary>
		/// блокирует данную запись БД. Используется для предотвращения взаимоисключающих изменений разными пользователями/
                /// Блокировка действует на уровне пользователя.
		/// </summary>
                /// <param name="id">идентификатор записи БД</param>
                /// <param name="dictionaryName">имя таблицы</param>
                /// <param name="locksTableName">имя таблицы блокировок</param>
                /// <param name="userName">имя пользователя</param>
                /// <param name="parentTransaction">Идентификатор родительской транзакции, в рамках которой выполняется данная операция</param>
                /// <returns>возвращает кол-во заблокированных записей</returns>
                public int LockRecord(CAnchor id, string dictionaryName, string locksTableName, string userName, Guid parentTransaction)
                {
                        int retVal = 0;

                        // Returns 0 without touching the lock table when there is no connection.
                        if (connectionOdbc == null)
                                return 0;
                        lock (connectionOdbc)
                        {
                                // снимаем прежнюю блокировку данной записи
                                string sql = String.Format(CultureInfo.InvariantCulture,
                                        "DELETE FROM {0} WHERE id = ? AND tableName = ?",
                                        locksTableName);
                                // Any existing lock on this id and table is deleted first, whoever
                                // holds it, so this overload replaces it with one owned by
                                // userName, or leaves none when userName is empty. The delete is
                                // not part of the retry below.
                                Execute(sql, new List<string>() { id.ToString(), dictionaryName }, parentTransaction);

                                try
                                {
                                        // Returns the inserted row count.
                                        retVal = LockRecordHelper(id, dictionaryName, locksTableName, userName, parentTransaction);
                                }
                                catch (InvalidOperationException)
                                {
                                        // On InvalidOperationException the connection is reopened
                                        // and only the insert is repeated, once.
                                        Log.Write(Lanlara.Xml.Messages.Get("TryToReconnectToDB"));

                                        // переоткрываемся
                                        connectionOdbc.Open();

                                        retVal = LockRecordHelper(id, dictionaryName, locksTableName, userName, parentTransaction);
                                }
                        }
                        return retVal;

                }

                /// <summary>
		/// блокирует данную запись БД, если она ещё не заблокирована
		/// </summary>
                /// <param name="id">идентификатор записи БД</param>
                /// <param name="dictionaryName">имя таблицы</param>
                /// <param name="userName">имя пользователя</param>
                /// <param name="lockInfo">информация о существующей блокировке записи</param>
                /// <param name="parentTransaction">Идентификатор родительской транзакции, в рамках которой выполняется данная операция</param>
                /// <returns>возвращает кол-во заблокированных записей</returns>
                public int LockRecord(CAnchor id, string dictionaryName, string userName, out LockRecordInfo lockInfo, Guid parentTransaction)
                {
                        int retVal = 0;
                        // The current lock is read before the connection check and the lock
                        // statement. lockInfo tells the caller who holds the record when this call
                        // does not lock it. GetLockInfo matches on id only, so a lock taken under
                        // any table name counts.
                        lockInfo = GetLockInfo(id, parentTransaction);

                        if (connectionOdbc == null)
                                return 0;
                        lock (connectionOdbc)
                        {
                                // Inserts into LocksTable only when no lock exists. An already
                                // locked record returns 0 and keeps its existing lock, even when
                                // the same user holds it.
                                if (!lockInfo.locked)
                                {
                                        try
                                        {
                                                retVal = LockRecordHelper(id, dictionaryName, "LocksTable", userName, parentTransaction);
                                        }
                                        catch (InvalidOperationException)
                                        {
                                                // Same single retry after reopening the connection
                                                // as in the other overload.
                                                Log.Write(Lanlara.Xml.Messages.Get("TryToReconnectToDB"));

                                                // переоткрываемся
                                                connectionOdbc.Open();

                                                retVal = LockRecordHelper(id, dictionaryName, "LocksTable", userName, parentTransaction);
                                        }
                                }
                        }
                        return retVal;
                }

                /// <summary>
		/// блокирует данную запись БД без проверок на соединение с SQL
		/// </summary>
                /// <param name="id">идентификатор записи БД</param>
                /// <param name="dictionaryName">имя таблицы</param>
                /// <param name="locksTableName">имя таблицы блокировок</param>
                /// <param name="userName">имя пользователя</param>
                /// <param name="parentTransactionId">Идентификатор родительской транзакции, в рамках которой выполняется данная операция</param>
                /// <returns>Возвращает кол-во заблокированных записей</returns>
                private int LockRecordHelper(CAnchor id, string dictionaryName, string locksTableName, string userName, Guid parentTransactionId)
                {
                        // Starts at 1, so an empty or null userName returns 1 without inserting a
                        // row.
                        int rowsAdded = 1;

                        if (!string.IsNullOrEmpty(userName))
                        {
                                using (OdbcCommand cmd = new OdbcCommand(String.Format(CultureInfo.InvariantCulture,
                                                                                        "INSERT INTO {0} ( id, tableName, userName, creationDate ) VALUES ( ?, ?, ?, ? ) ",
                                                                                        locksTableName),
                                                                        connectionOdbc))
                                {
                                        cmd.CommandType = CommandType.Text;
                                        // The lock row stores the record id as text, the table
                                        // name as given, the user and the current local time.
                                        cmd.Parameters.Add("@IDENT", OdbcType.VarChar).Value = id.ToString();
                                        cmd.Parameters.Add("@TABLENAME", OdbcType.VarChar).Value = dictionaryName;
                                        cmd.Parameters.Add("@USERNAME", OdbcType.VarChar, userName.Length).Value = userName;
                                        cmd.Parameters.Add("@CREATIONDATE", OdbcType.DateTime).Value = DateTime.Now;

                                        DbTransaction dbXact = GetTransaction(parentTransactionId);
                                        // The insert joins the caller's transaction when one is
                                        // registered under the id.
                                        if (dbXact != null)
                                                cmd.Transaction = dbXact as OdbcTransaction;

                                        DatabaseUtil.LogSQLString(cmd.CommandText, cmd.Parameters, connectionId);

                                        rowsAdded = cmd.ExecuteNonQuery();
                                }
                        }
                        return rowsAdded;
                }

                /// <summary>
		/// возвращает информацию о блокировке записи
		/// </summary>
                /// <param name="id">идентификатор записи БД</param>
                /// <param name="parentTransaction">Идентификатор родительской транзакции, в рамках которой выполняется данная операция</param>
                /// <returns>возвращает блокировку</returns>
                public LockRecordInfo GetLockInfo(CAnchor id, Guid parentTransaction)
                {
                        // Starts as not locked; this is what comes back with no connection, no
                        // lock row, or a read error before the first row.
                        LockRecordInfo lockInfo = new LockRecordInfo();
                        lockInfo.locked = false;
                        if (connectionOdbc == null)
                                return lockInfo;
                        lock (connectionOdbc)
                        {
                                // Filtered by record id only; the table name is read back rather
                                // than matched. A failure of the query itself happens outside the
                                // try below and reaches the caller.
                                using (DbDataReader reader = GetData(String.Format(CultureInfo.InvariantCulture,
                                                                                                        "SELECT tableName, userName, creationDate FROM {0} WHERE id = ?",
                                                                                                        "LocksTable"),
                                                                                                new List<CAnchor>() { id },
                                                                                                parentTransaction))
                                {
                                        try
                                        {
                                                try
                                                {
                                                        // Only the first matching row is used.
                                                        if (ReadReader())
                                                        {
                                                                lockInfo.id = id;
                                                                lockInfo.locked = true;
                                                                // NULL table or user names become empty strings, and
                                                                // a NULL creation date becomes the current time.
                                                                lockInfo.dictionaryName = IsReaderDBNull(0) ? "" : GetReaderString(0);
                                                                lockInfo.userName = IsReaderDBNull(1) ? "" : GetReaderString(1);
                                                                lockInfo.creationDate = IsReaderDBNull(2) ? DateTime.Now : GetReaderDateTime(2);
                                                        }
                                                }
                                                finally
                                                {
                                                        CloseReader();
                                                }
                                        }
                                        catch (Exception e)
                                        {
                                                // Errors while reading are logged, and the partly
                                                // filled lockInfo is returned.
                                                Log.Write(e);
                                        }
                                }
                        }
                        return lockInfo;
                }

                /// <summary>
        /// удаляет XML-узел из БД
        /// </summary>
        /// <param name="record">запись с данными в XML-формате</param>
        /// <param name="parentTransaction">Идентификатор родительской транзакции, в рамках которой выполняется данная операция</param>
        /// <returns>Возвращает кол-во удаленных записей</returns>
        public int DeleteNode(ConfigDBRecord record, Guid parentTransaction)
                {
                        int removedRecordsCount;
                        // Starts as the caller's transaction and is replaced by a new one only
                        // when none was given.
                        Guid localTransactionId = parentTransaction;

                        try
                        {
                                if (parentTransaction == Guid.Empty)
                                        localTransactionId = BeginTransaction();

                                // The backup is taken before any delete so it still sees the row.
                                MakeRecordBackup(record, ActionRecordType.Delete, localTransactionId);

				// удаляем нужные записи
                                string tableName = DatabaseUtil.GetTableName(record.tableName);

                                // References whose source is this record are deleted first,
                                // matched by id and the mapped table name; their count is not
                                // returned.
                                Execute(String.Format(CultureInfo.InvariantCulture,
                                        "DELETE FROM {0} WHERE idSrc = ? AND srcTableName = ?",
                                        "ReferencesTable"),
                                        new List<string>() { record.Id.ToString(), tableName },
                                        localTransactionId);

                                // The record row itself is deleted from record.tableName as given,
                                // not through GetTableName. This count is the return value, 0 when
                                // the row was already gone.
                                removedRecordsCount = Execute(String.Format(CultureInfo.InvariantCulture,
                                        "DELETE FROM {0} WHERE id = ?",
                                        record.tableName),
                                        new List<CAnchor>() { record.Id },
                                        localTransactionId);

                                // Only a transaction started here is committed; a caller's
                                // transaction is left for the caller.
                                if (parentTransaction == Guid.Empty)
                                        CommitTransaction(localTransactionId);

                                // The cache entry is dropped after the commit, so a failure before
                                // this point leaves the cache unchanged.
                                cache.Remove(record.tableName, record.Id, connectionStringHash);

                                // The removal event is raised only when a row was actually deleted
                                // and RecordsChangedHandlers is set.
                                if ((removedRecordsCount > 0) && (RecordsChangedHandlers != null))
                                {
                                        // The event carries only ids and names, with no xml,
                                        // identity or columns.
                                        RecordChangedExHandlerArgs args = new RecordChangedExHandlerArgs(record.Id, record.tableName, record.dictionary, Guid.Empty, dsnName, Guid.Empty, null, null, null, Lanlara.DB.DatabaseConnection.DatabaseConnectionEvents.RecordRemovedEx);
                                        AddChangeEvent(args);
                                }
                        }
                        catch
                        {
                                // Rolls back only its own transaction; a caller's transaction is
                                // left for the caller, and the exception is rethrown.
                                if (parentTransaction == Guid.Empty)
                                        RollbackTransaction(localTransactionId);
                                throw;
                        }
                        return removedRecordsCount;
                }
        }
}
