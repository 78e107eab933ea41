/*
 * Writes dictionary records, stored files and record locks through per-client ODBC connections,
 * and reads record identity and text that is split into parts. The two record-save helpers build
 * one INSERT with positional "?" placeholders: a fixed set of system columns, then the merged
 * extra columns. The column list comes from SaveNodeAsVarcharNonXmlFillParams and the matching
 * values from SaveNodeAsVarcharNonXmlFillParamsContent, so the two must walk the same dictionary
 * in the same order. Text too long for one column is written after the main row as ordered parts
 * in XmlDataTable, and LoadNodeVarchar joins those parts back in sequenceNumber order. Public
 * entry points check that the client id is known and lock that client's connection entry; the save
 * and lock calls retry once after reopening the connection on InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Text;
using Lanlara.Xml;
using Lanlara.LogRoute;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using Lanlara.DB;

namespace Lanlara.DB
{
    public partial class DatabaseConnection : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Inserts one record row and writes any over-long text as separate parts. Returns the row
        /// count from the main INSERT, unless the XML itself had to be split; then it returns the
        /// result of SaveNodeVarcharParts.
        /// </summary>
        private int SaveNodeAsVarcharHelper(ConfigDBRecord rec, Guid parentTransactionId, OdbcConnection connectionOdbc, Guid id, bool useShortDateFormat)
        {
            int retVal;

            // These settings decide the column layout. The xmlData column is written when storing
            // as XML, when the record has no column dictionary, or when both forms are saved.
            bool storeAsXml = GetIsStoreAsXml(id);
            bool saveBothXmlNonXml = GetIsSaveBothXmlNonXml(id);
            bool postGreSQL = IsPostGre(id);
            bool oracle = IsOracle(id);
            // Collects columns whose values reach MaxVarCharPart characters. The main row keeps
            // only the first part of each, and the full values are written as parts after the
            // INSERT.
            var longVarcharColumns = new List<Pair<string, string>>();

            StringBuilder strParams = new StringBuilder();
            // The order of these names must match the order of the Parameters.Add calls below,
            // because ODBC binds "?" placeholders by position, not by name.
            strParams.Append(storeAsXml | rec.columns == null || saveBothXmlNonXml ?
                "id, xmlData, creationDate, userName, identityNode, favorite, recordVersion, modificationDate" :
                "id, creationDate, userName, identityNode, favorite, recordVersion, modificationDate");

            StringBuilder strValues = new StringBuilder();
            // The number of "?" must equal the number of names in strParams: 8 with xmlData and 7
            // without, before the extra columns are added.
            strValues.Append(storeAsXml | rec.columns == null || saveBothXmlNonXml ?
                "?, ?, ?, ?, ?, ?, ?, ?":
                "?, ?, ?, ?, ?, ?, ?");

            var mergedCols = new Dictionary<string, string>();
            // Additional columns are always merged. The record's own columns are added only when
            // they are not kept inside the XML.
            Util.AddRange(mergedCols, rec.additionalColumns);
            if (!storeAsXml && rec.columns != null) //columns we are inserting to main table, so let's merge them
            {
                Util.AddRange(mergedCols, rec.columns);
            }

            // Appends ", [col1], [col2]…" and ", ?, ?…" for the merged columns, so the INSERT
            // grows by one placeholder per extra column.
            SaveNodeAsVarcharNonXmlFillParams(mergedCols, strParams, strValues, postGreSQL, oracle);

            string strSql = string.Format(
                "INSERT INTO {0} ( {1} ) VALUES ( {2} ) ",
                    rec.tableName, strParams.ToString(), strValues.ToString());

            using (OdbcCommand cmd = new OdbcCommand(strSql, connectionOdbc))
            {
                cmd.CommandType = CommandType.Text;
                // The first placeholder is bound to id, given as the record id's string form.
                cmd.Parameters.Add("@IDENT", OdbcType.VarChar).Value = rec.Id.ToString();
                if (storeAsXml | rec.columns == null || saveBothXmlNonXml)
                {
                    if (rec.xml != null)
                    {
                        // Only the first MaxVarCharPart characters go into the main row. When the
                        // XML is longer, the full text is written as parts after this INSERT.
                        cmd.Parameters.Add("@DATA", OdbcType.NText, Math.Min(rec.xml.Length, DatabaseUtil.MaxVarCharPart)).Value = rec.xml.Substring(0, Math.Min(rec.xml.Length, DatabaseUtil.MaxVarCharPart));
                    }
                    else
                    {
                        // A record with no XML still needs a value bound here, because the xmlData
                        // placeholder is already in the SQL text.
                        cmd.Parameters.Add("@DATA", OdbcType.NText, 0).Value = string.Empty;
                    }
                }
                DateTime creationDate = rec.creationDate;
                // An unset creation date (DateTime.MinValue) is replaced by the current time.
                // Dates are stored as strings in the format picked by useShortDateFormat.
                cmd.Parameters.Add("@CREATIONDATE", OdbcType.VarChar).Value = creationDate != DateTime.MinValue ? DatabaseUtil.DateTimeToStringForRecord(creationDate, useShortDateFormat) : DatabaseUtil.DateTimeToStringForRecord(DateTime.Now, useShortDateFormat);
                if (rec.userName == null)
                {
                    // With no user name on the record, the connection's user name is used. If that
                    // is also null, an empty string is stored.
                    string userName = GetUserName(id);
                    cmd.Parameters.Add("@USERNAME", OdbcType.NVarChar, userName != null ? userName.Length : 0).Value = userName ?? "";
                }
                else
                {
                    cmd.Parameters.Add("@USERNAME", OdbcType.NVarChar, rec.userName.Length).Value = rec.userName;
                }
                cmd.Parameters.Add("@IDENTITYNODE", OdbcType.NVarChar, rec.identity != null ? rec.identity.Length : 0).Value = rec.identity ?? "";
                cmd.Parameters.Add("@FAVORITE", OdbcType.Int).Value = rec.favorite ? 1 : 0;
                // The stored version is one above the record's current version. For example, a
                // record loaded at version 3 is written as 4.
                cmd.Parameters.Add("@RECORDVERSION", OdbcType.Int).Value = (rec.version + 1);
                cmd.Parameters.Add("@MODIFICATIONDATE", OdbcType.VarChar).Value = rec.modificationDate != DateTime.MinValue
                    ? DatabaseUtil.DateTimeToStringForRecord(rec.modificationDate, useShortDateFormat)
                    : DatabaseUtil.DateTimeToStringForRecord(DateTime.Now, useShortDateFormat);

                // Binds the extra column values in the same dictionary order used for the column
                // names. Values that are too long are also added to longVarcharColumns here.
                SaveNodeAsVarcharNonXmlFillParamsContent(mergedCols, longVarcharColumns, cmd, id);

                DbTransaction transaction = GetTransaction(parentTransactionId);
                if (transaction != null)
                {
                    // A parent transaction that is not an OdbcTransaction becomes null through
                    // "as", so the command then runs outside it.
                    cmd.Transaction = transaction as OdbcTransaction;
                }

                DatabaseUtil.LogSQLString(cmd.CommandText, cmd.Parameters, id);

                retVal = cmd.ExecuteNonQuery();
            }

            // This uses the same test that decided whether xmlData was part of the INSERT.
            if (storeAsXml || rec.columns == null || saveBothXmlNonXml)
            {
                if (rec.xml != null && rec.xml.Length > DatabaseUtil.MaxVarCharPart)
                {
                    // The full XML, including the first part already in the main row, is handed to
                    // SaveNodeVarcharParts, and its result replaces the INSERT count.
                    retVal = SaveNodeVarcharParts(rec.Id, rec.tableName, rec.xml, parentTransactionId, connectionOdbc, id);
                }
            }

            if (longVarcharColumns.Count > 0)
            {
                foreach (var longVarcharColumn in longVarcharColumns)
                {
                    // Existing parts for this record and column are deleted first, so that parts
                    // from an older, longer value cannot be appended on load.
                    Execute(string.Format("DELETE FROM {0} WHERE id = ? AND tableName = ?", "XmlDataTable"), 
                        new List<string>(){ rec.Id.ToString(), DatabaseUtil.GetTableName(longVarcharColumn.First)} , id, parentTransactionId, 30);

                    // The part rows are keyed by record id and the table name derived from the
                    // column key, which is the same pair the DELETE above used.
                    SaveNodeVarcharParts(rec.Id, DatabaseUtil.GetTableName(longVarcharColumn.First),
                        longVarcharColumn.Second, parentTransactionId, connectionOdbc, id);
                }

            }

            return retVal;
        }

        /// <summary>
        /// Does the same as SaveNodeAsVarcharHelper, but stores the XML as one binary value,
        /// optionally compressed, instead of splitting it into text parts. Only over-long extra
        /// columns are written as parts here.
        /// </summary>
        private int SaveNodeAsBlobHelper(ConfigDBRecord rec, Guid parentTransactionId, OdbcConnection connectionOdbc, Guid id, bool useShortDateFormat)
        {
            int retVal;

            bool storeAsXml = GetIsStoreAsXml(id);
            bool saveBothXmlNonXml = GetIsSaveBothXmlNonXml(id);
            bool postGreSQL = IsPostGre(id);
            bool oracle = IsOracle(id);
            var longVarcharColumns = new List<Pair<string, string>>();

            StringBuilder strParams = new StringBuilder();
            // The column list and placeholders have the same layout as in the varchar helper, so
            // the positional binding order below must match in the same way.
            strParams.Append(storeAsXml | rec.columns == null || saveBothXmlNonXml ?
                "id, xmlData, creationDate, userName, identityNode, favorite, recordVersion, modificationDate" :
                "id, creationDate, userName, identityNode, favorite, recordVersion, modificationDate");

            StringBuilder strValues = new StringBuilder();
            strValues.Append(storeAsXml | rec.columns == null || saveBothXmlNonXml ?
                "?, ?, ?, ?, ?, ?, ?, ?":
                "?, ?, ?, ?, ?, ?, ?");

            var mergedCols = new Dictionary<string, string>();
            Util.AddRange(mergedCols, rec.additionalColumns);
            if (!storeAsXml && rec.columns != null) //columns we are inserting to main table, so let's merge them
            {
                Util.AddRange(mergedCols, rec.columns);
            }

            SaveNodeAsVarcharNonXmlFillParams(mergedCols, strParams, strValues, postGreSQL, oracle);

            string strSql = string.Format(
                "INSERT INTO {0} ( {1} ) VALUES ( {2} ) ",
                    rec.tableName, strParams.ToString(), strValues.ToString());

            using (OdbcCommand cmd = new OdbcCommand(strSql, connectionOdbc))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Add("@IDENT", OdbcType.VarChar).Value = rec.Id.ToString();
                if (storeAsXml | rec.columns == null || saveBothXmlNonXml)
                {
                    //поле XML имеет тип image. В SQL72 поле такого типа
                    //может записываться только с указанием параметра WRITE

                    var xmlBytes = Encoding.Unicode.GetBytes(rec.xml ?? string.Empty);
                    // When compression is on, the stored bytes are the compressed form of the
                    // UTF-16 XML. The declared parameter size is still the uncompressed length.
                    if (IsZipXmlData)
                    {
                        byte[] xmlCompressed;
                        // The 9 passed here is an argument of DatabaseUtil.CompressBlob.
                        DatabaseUtil.CompressBlob(xmlBytes, out xmlCompressed, 9);
                        cmd.Parameters.Add("@DATA", OdbcType.Image, xmlBytes.Length).Value = xmlCompressed;
                    }
                    else cmd.Parameters.Add("@DATA", OdbcType.Image, xmlBytes.Length).Value = xmlBytes;
                }
                DateTime creationDate = rec.creationDate;
                cmd.Parameters.Add("@CREATIONDATE", OdbcType.VarChar).Value = creationDate != DateTime.MinValue ? DatabaseUtil.DateTimeToStringForRecord(creationDate, useShortDateFormat) : DatabaseUtil.DateTimeToStringForRecord(DateTime.Now, useShortDateFormat);
                if (rec.userName == null)
                {
                    string userName = GetUserName(id);
                    cmd.Parameters.Add("@USERNAME", OdbcType.NVarChar, userName != null ? userName.Length : 0).Value = userName ?? "";
                }
                else
                {
                    cmd.Parameters.Add("@USERNAME", OdbcType.NVarChar, rec.userName.Length).Value = rec.userName;
                }
                cmd.Parameters.Add("@IDENTITYNODE", OdbcType.NVarChar, rec.identity != null ? rec.identity.Length : 0).Value = rec.identity ?? "";
                cmd.Parameters.Add("@FAVORITE", OdbcType.Int).Value = rec.favorite ? 1 : 0;

                // As in the varchar path, the stored version is the record's version plus one.
                cmd.Parameters.Add("@RECORDVERSION", OdbcType.Int).Value = (rec.version + 1);
                cmd.Parameters.Add("@MODIFICATIONDATE", OdbcType.VarChar).Value = rec.modificationDate != DateTime.MinValue
                    ? DatabaseUtil.DateTimeToStringForRecord(rec.modificationDate, useShortDateFormat)
                    : DatabaseUtil.DateTimeToStringForRecord(DateTime.Now, useShortDateFormat);
 
                // Extra columns get the same handling as in the varchar path, including the split
                // into parts for long values.
                SaveNodeAsVarcharNonXmlFillParamsContent(mergedCols, longVarcharColumns, cmd, id);

                DbTransaction transaction = GetTransaction(parentTransactionId);
                if (transaction != null)
                {
                    cmd.Transaction = transaction as OdbcTransaction;
                }

                DatabaseUtil.LogSQLString(cmd.CommandText, cmd.Parameters, id);

                retVal = cmd.ExecuteNonQuery();
            }

            if (longVarcharColumns.Count > 0)
            {
                foreach (var longVarcharColumn in longVarcharColumns)
                {
                    Execute(string.Format("DELETE FROM {0} WHERE id = ? AND tableName = ?", "XmlDataTable"),
                        new List<string>() { rec.Id.ToString(), DatabaseUtil.GetTableName(longVarcharColumn.First) }, id, parentTransactionId, 30);

                    SaveNodeVarcharParts(rec.Id, DatabaseUtil.GetTableName(longVarcharColumn.First),
                        longVarcharColumn.Second, parentTransactionId, connectionOdbc, id);
                }

            }

            return retVal;
        }

        /// <summary>
        /// Appends the extra column names and placeholders to the lists that already hold the fixed
        /// columns. Nothing is appended for a null or empty dictionary. For columns A and B on SQL
        /// Server this adds ", [A], [B]" and ", ?, ?".
        /// </summary>
        private void SaveNodeAsVarcharNonXmlFillParams(
            Dictionary<string, string> columns,
            StringBuilder sbParams,
            StringBuilder sbValues,
            bool isPostGre,
            bool isOracle)
        {
            if (columns != null && columns.Count > 0)
            {
                // The leading separator is needed because the fixed column list has no trailing
                // comma.
                sbParams.Append(", ");
                sbValues.Append(", ");
                int i = 0;

                foreach (var kvp in columns)
                {
                    // PostgreSQL and Oracle get bare names. Other databases get names in square
                    // brackets.
                    if (isPostGre || isOracle)
                    {
                        sbParams.Append(DatabaseUtil.GetColumnName(kvp.Key));
                    }
                    else
                    {
                        sbParams.AppendFormat("[{0}]", DatabaseUtil.GetColumnName(kvp.Key));
                    }
                    sbValues.Append("?");

                    // The counter leaves out the separator after the last column, so the SQL has
                    // no trailing comma.
                    if (i < (columns.Count - 1))
                    {
                        sbParams.Append(", ");
                        sbValues.Append(", ");
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Binds one parameter per extra column, in dictionary order, to match the names written by
        /// SaveNodeAsVarcharNonXmlFillParams. On MS Access each value is bound as UTF-16 bytes.
        /// Elsewhere it is bound as NVarChar, and long values are cut and queued.
        /// </summary>
        private void SaveNodeAsVarcharNonXmlFillParamsContent(
            Dictionary<string, string> columns,
            List<Pair<string, string>> longVarcharColumns,
            OdbcCommand cmd, 
            Guid id)
        {

            if (columns != null && columns.Count > 0)
            {
                bool requiresNonUnicodeLongPartChars = IsMSAccess(id); //access doesn't support multiple long NVarchar item at all - only one and only after all other fields! не важно что Nvarchar - view must be as utf-8.
                foreach (var kvp in columns)
                {
                    if (!requiresNonUnicodeLongPartChars)
                    {
                        // from 2000 characters on, so that a value of exactly 2000 also replaces
                        // the parts of an older, longer value, which a load would append
                        if (kvp.Value != null && kvp.Value.Length >= DatabaseUtil.MaxVarCharPart)
                        {
                            // The parameter name is only a label. Position in the collection is
                            // what matches the placeholder.
                            cmd.Parameters.Add(string.Format("@{0}", DatabaseUtil.GetColumnName(kvp.Key)), OdbcType.NVarChar)
                                .Value = kvp.Value.Substring(0, DatabaseUtil.MaxVarCharPart);
                            // The original key and the full value are queued, so the caller can
                            // write every part, including the first, to the parts table.
                            longVarcharColumns.Add(new Pair<string, string>(kvp.Key, kvp.Value));
                        }
                        else
                        {
                            // Null values are stored as empty strings, not as database NULL.
                            cmd.Parameters.Add(string.Format("@{0}", DatabaseUtil.GetColumnName(kvp.Key)), OdbcType.NVarChar)
                                .Value = kvp.Value ?? "";
                        }
                    }
                    else
                    {
                        //http://www.codeproject.com/Articles/15633/Manipulating-NText-or-Image-Columns-with-SqlClient
                        var valueBytes = Encoding.Unicode.GetBytes(kvp.Value ?? "");
                        // With Access, no value is split into parts: the whole UTF-16 byte array
                        // is bound as a single Image parameter.
                        cmd.Parameters.Add(string.Format("@{0}", DatabaseUtil.GetColumnName(kvp.Key)), OdbcType.Image, valueBytes.Length)
                            .Value = valueBytes;
                    }
                }
            }
        }
        /// <summary>
        /// Updates only the additional columns of an existing record. It makes a backup, bumps the
        /// version and refreshes the cache. The record-changed event is queued even when the record
        /// is not found.
        /// </summary>
        public void UpdateNodeAdditionalColumns(ConfigDBRecord rec, Guid parentTransaction, bool useShortDateFormat,
            Guid clientId)
        {
            // Nothing is done, and no event is raised, when there are no additional columns or the
            // client id is not registered.
            if (rec.additionalColumns.Count == 0) return;
            if (!selfGuids.Contains(clientId) && !hearBeatClients.Contains(clientId))
            {
                return;
            }

            // Stays Guid.Empty when a parent transaction is given. In that case the commit and
            // rollback below get Guid.Empty instead of the parent's id.
            Guid transactionId = Guid.Empty;

            try
            {
                lock (connectionsOdbc[clientId])
                {
                    OdbcConnection connection = null;
                    if (connectionsOdbc.ContainsKey(clientId))
                    {
                        connection = connectionsOdbc[clientId].connection;
                    }

                    if (connection != null)
                    {
                        if (parentTransaction == Guid.Empty)
                        {
                            // A local transaction is started only when the caller gave none, so
                            // the backup and the update commit or fail together.
                            transactionId = BeginTransaction(clientId);
                        }
                        Guid tx = parentTransaction != Guid.Empty ? parentTransaction : transactionId;

                        DateTime creationDate;
                        int version;
                        // Reads the stored identity, creation date and version. The identity is
                        // null when no row has this id or the read fails.
                        string identity = GetRecordIdentity(rec.tableName, rec.Id, out creationDate, out version, tx, clientId);
                        // The record's creation date and version are overwritten with the stored
                        // values before the save, so version + 1 is counted from the database's
                        // version.
                        rec.creationDate = creationDate;
                        rec.version = version;
                        if (identity != null)
                        {
                            // The pre-change state is backed up before the columns are changed.
                            MakeRecordBackup(rec, ActionRecordType.Modify, tx, clientId);
                            SaveNodeHelperAdditionalColumns(rec.tableName, rec.Id, rec.additionalColumns, false,
                                rec.modificationDate == DateTime.MinValue ? DateTime.Now : rec.modificationDate, useShortDateFormat, (rec.version + 1),
                                parentTransaction != Guid.Empty ? parentTransaction : transactionId, clientId);

                            // Updates the cache with the new version, keyed by this connection's
                            // connection-string hash, so later GetRecordIdentity calls find it.
                            cache.Add(rec.tableName, rec.Id, rec.identity, rec.xml, rec.favorite, (rec.version + 1), rec.columns, rec.linkedRecords, rec.creationDate, connectionsOdbc[clientId].connectionStringHash);
                        }
                        CommitTransaction(transactionId, clientId);
                    }
                    RecordChangedExHandlerArgs args =
                        new RecordChangedExHandlerArgs(rec.Id, rec.tableName,
                            rec.dictionary, clientId, connectionsOdbc[clientId].dsnName, connectionsOdbc[clientId].selfGuid, rec.xml,
                            rec.identity, rec.columns,
                            DatabaseConnectionEvents.RecordChangedEx);
                    // The event is tied to the parent transaction, not to the local transactionId.
                    AddEventForCommit(parentTransaction, args);

                }
            }
            catch
            {
                // Rolls back the local transaction, if one was started, and rethrows so the caller
                // sees the original error.
                RollbackTransaction(transactionId, clientId);
                throw;
            }
        }

        /// <summary>
        /// Rebuilds text stored as parts by joining every part for the record id and table name in
        /// sequenceNumber order. It returns an empty builder when there are no parts.
        /// </summary>
        private StringBuilder LoadNodeVarchar(string tableName, CAnchor id, Guid clientId)
        {
            StringBuilder retVal = new StringBuilder();
            string sql = string.Format("SELECT xmlData FROM {0} WHERE id = ? AND tableName = ? ORDER BY sequenceNumber", "XmlDataTable");
            // Runs outside any transaction, so it does not see parts written by a transaction that
            // has not yet committed.
            DbDataReader reader = GetData(
                sql,
                new List<Pair<string, OdbcType>>()
                    {
                        new Pair<string, OdbcType>(id.ToString(), OdbcType.VarChar),
                        new Pair<string, OdbcType>(tableName, OdbcType.NVarChar)
                    }, 
                    Guid.Empty, // parentTransaction
                    clientId);
            using (reader)
            {
                try
                {
                    while (reader.Read())
                    {
                        retVal.Append(reader.GetString(0));
                    }
                }
                finally
                {
                    // CloseReader releases the client's current reader even if reading throws. The
                    // using block then disposes it.
                    CloseReader(clientId);
                }
            }
            return retVal;
        }
        /// <summary>
        /// Does what LoadNodeVarchar does for backup records, reading parts from B_XmlDataTable
        /// keyed only by the backup id.
        /// </summary>
        private StringBuilder LoadBackupNodeVarchar(CAnchor backupId, Guid clientId)
        {
            StringBuilder retVal = new StringBuilder();
            using (DbDataReader reader = GetData(
                string.Format("SELECT xmlData FROM {0} WHERE id = ? ORDER BY sequenceNumber",
                 "B_XmlDataTable"),
                new List<CAnchor>() { backupId },
                Guid.Empty, // parentTransaction
                clientId))
            {
                try
                {
                    while (reader.Read())
                    {
                        retVal.Append(GetReaderString(0, clientId));
                    }
                }
                finally
                {
                    CloseReader(clientId);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Сохранение файла в переменную
        /// </summary>
        /// <param name="fileName">InstantScanService\10000_CZ59_22230506.jpg</param>
        /// <param name="data">Не может быть null или length = 0</param>
        /// <param name="filesTableName">Имя таблицы  FilesTable или B_FilesTable</param>
        public int SaveFile(string fileName, byte[] data, bool isSystem, DateTime creationDate, string userName,
            string filesTableName, Guid id, Guid parentTransaction)
        {
            // An unknown client gets int.MinValue, which tells this case apart from a zero row
            // count.
            if (!selfGuids.Contains(id) && !hearBeatClients.Contains(id))
            {
                return int.MinValue;
            }
            int retVal = 0;
            lock (connectionsOdbc[id])
            {
                OdbcConnection connection = null;
                if (connectionsOdbc.ContainsKey(id))
                {
                    connection = connectionsOdbc[id].connection;
                }

                // A null data array or a missing connection skips the insert and returns 0.
                if (connection != null && data != null)
                {
                    try
                    {
                        retVal = SaveFileHelper(fileName, data, isSystem, creationDate, userName, filesTableName,
                            id, parentTransaction, connection);
                    }
                    catch (System.InvalidOperationException)
                    {
                        Log.Write(Messages.Get("TryToReconnectToDB"));
                        // The connection is reopened and the insert retried once. A second
                        // InvalidOperationException reaches the caller.
                        connection.Open();
                        retVal = SaveFileHelper(fileName, data, isSystem, creationDate, userName, filesTableName,
                            id, parentTransaction, connection);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Inserts one file row with a newly generated id and returns the affected row count.
        /// </summary>
        private int SaveFileHelper(string fileName, byte[] data, bool isSystem, DateTime creationDate, string userName,
                                   string filesTableName, Guid id, Guid parentTransactionId, OdbcConnection connectionOdbc)
        {
            int retVal;
            string strSql = string.Format(
                        "INSERT INTO {0} ( id, fileName, fileData, userName, creationDate, fileSize ) VALUES ( ?, ?, ?, ?, ?, ? ) ",
                        filesTableName);
            using (OdbcCommand cmd = new OdbcCommand(strSql, connectionOdbc))
            {
                cmd.CommandType = CommandType.Text;
                // Each save gets a new id, so saving the same fileName twice adds a second row and
                // does not replace the first.
                cmd.Parameters.Add("@IDENT", OdbcType.VarChar).Value = CAnchor.CreateNew(null).ToString();
                cmd.Parameters.Add("@FILENAME", OdbcType.VarChar, fileName.Length).Value = fileName;
                cmd.Parameters.Add("@DATA", OdbcType.Image, data.Length).Value = data;
                // System files, and calls with no user name, store an empty user name.
                cmd.Parameters.Add("@USERNAME", OdbcType.VarChar, (userName != null && (!isSystem)) ? userName.Length : 0).Value = (userName != null && (!isSystem)) ? userName : ""; /// изменен размер для OleDb
                cmd.Parameters.Add("@CREATIONDATE", OdbcType.DateTime).Value = creationDate;
                // Scale 3 keeps the creation time to milliseconds when it is bound.
                cmd.Parameters["@CREATIONDATE"].Scale = 3;
                // fileSize is the byte length of the data as passed in.
                cmd.Parameters.Add("@FILESIZE", OdbcType.Int).Value = data.Length;
                DbTransaction transaction = GetTransaction(parentTransactionId);
                if (transaction != null)
                {
                    cmd.Transaction = transaction as OdbcTransaction;
                }

                DatabaseUtil.LogSQLString(cmd.CommandText, cmd.Parameters, id);

                retVal = cmd.ExecuteNonQuery();
                Log.Write(string.Format("{0} ({1})", string.Format(Messages.Get("ExecutingSQLResult"), retVal), id), Log.LogLevel.Info);
            }
            return retVal;
        }

        /// <summary>
        /// Получение из файла в переменную
        /// </summary>
        /// <param name="fileName">InstantScanService\10000_CZ59_22230506.jpg</param>
        public byte[] LoadFile(string fileName, Guid clientId)
        {
           // Reads only the first row that matches fileName in FilesTable. It returns null when
           // there is none.
           CheckConnectedClient(clientId);
            byte[] retVal = null;
            using (DbDataReader reader = GetData(string.Format("SELECT fileData FROM {0} WHERE fileName = ?", "FilesTable"),
                new List<string>() { fileName },
                Guid.Empty, // parentTransaction
                clientId))
            {
                try
                {
                    if (reader.Read())
                    {
                        retVal = GetBLOBAsBytes(0, clientId);
                    }
                }
                finally
                {
                    CloseReader(clientId);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Удаление файла из переменной
        /// </summary>
        /// <param name="fileName">InstantScanService\10000_CZ59_22230506.jpg</param>
        /// <param name="parentTransaction">Признак общей транзанкции</param>
        public int DeleteFile(string fileName, Guid parentTransaction, Guid clientId)
        {
            // Deletes every FilesTable row with this fileName and returns the count from Execute.
            CheckConnectedClient(clientId);
            int retVal;
            lock (connectionsOdbc[clientId])
            {
                retVal = Execute(string.Format("DELETE FROM {0} WHERE fileName = ?", "FilesTable"), new List<string>() { fileName }, clientId, parentTransaction, 30);
            }
            return retVal;
        }

        /// <summary>
        /// проверка существования записи в таблице.
        /// </summary>
        /// <param name="dictionaryName">имя справочника</param>
        /// <param name="id">ID записи</param>
        /// <param name="parentTransaction">ID родительской транзакции</param>
        /// <param name="clientId">ID клиента</param>
        /// <returns>флаг, записи с таким ключом</returns>
        public bool CheckRecordId(string dictionaryName, CAnchor id, Guid parentTransaction, Guid clientId)
        {
            // Returns whether any row with this id exists in the dictionary's table. A query error
            // is logged and reported as false.
            CheckConnectedClient(clientId);
            bool retVal = false;
            lock (connectionsOdbc[clientId])
            {
                try
                {
                    string scheme = DatabaseUtil.GetTableName(dictionaryName);
                    using (DbDataReader reader = GetData(string.Format("SELECT id FROM {0} WHERE id=?", scheme),
                        new List<CAnchor>() { id },
                        parentTransaction, clientId))
                    {
                        retVal = reader.HasRows;
                        CloseReader(clientId);
                    }
                }
                catch (Exception e)
                {
                    Log.Write(e);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Counts rows in the dictionary's table whose identityNode equals the given identity. It
        /// returns 0 when there are none or when the query fails, so the two cases look the same.
        /// </summary>
        private int CheckRecordIdentity(string dictionaryName, string identity, Guid parentTransaction, Guid clientId)
        {
            CheckConnectedClient(clientId);
            int retVal = 0;
            try
            {
                string scheme = DatabaseUtil.GetTableName(dictionaryName);
                string sql = string.Format(
                    "SELECT COUNT(*) FROM {0} WHERE identityNode=?", scheme);

                using (DbDataReader reader = GetData(sql,
                    new List<Pair<string, OdbcType>>()
                        {new Pair<string, OdbcType>(identity, OdbcType.NVarChar)}, parentTransaction, clientId))
                {
                    try
                    {
                        if (reader.HasRows)
                        {
                            if (reader.Read())
                            {
                                retVal = reader.GetInt32(0);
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
                Log.Write(e);
            }
            return retVal;
        }

        /// <summary>
        /// Returns the stored identity, creation date and version for a record id. The result is
        /// null when the row is missing or an error is logged, and an empty string when the row
        /// exists with no identity. The out values stay MinValue and 0 when nothing is read.
        /// </summary>
        public string GetRecordIdentity(string dictionaryName, CAnchor id, out DateTime creationDate, out int recordVersion, Guid parentTransaction, Guid clientId)
        {
            CheckConnectedClient(clientId);
            string retVal = null;
            creationDate = DateTime.MinValue;
            recordVersion = 0;
            lock (connectionsOdbc[clientId])
            {
                try
                {
                    string tableName = DatabaseUtil.GetTableName(dictionaryName);
                    using (
                        DbDataReader reader =
                            GetData(string.Format("SELECT recordVersion, identityNode, creationDate FROM {0} WHERE id=?", tableName),
                                    new List<CAnchor>() { id },
                                    parentTransaction, clientId))
                    {
                        try
                        {
                            if (reader.HasRows)
                            {
                                //только одна запись может быть с заданным ID (оно уникально)   
                                while (reader.Read())
                                {
                                    // The version is read first because it is part of the cache
                                    // key. A cache entry for an older version is therefore not
                                    // matched.
                                    recordVersion = GetReaderInt32WithCheckDBNull(0, clientId);
                                    RecordsCache.CachedRecordInfo cachedRec = cache.Get(tableName, id, recordVersion, connectionsOdbc[clientId].connectionStringHash);
                                    if (cachedRec != null)
                                    {
                                        // A cached identity takes precedence over the column
                                        // value. The cached creation date is used unless it is
                                        // DateTime.MinValue.
                                        retVal = cachedRec.identity ?? (GetReaderString(1, clientId) ?? "");
                                        creationDate = cachedRec.creationDate != DateTime.MinValue
                                            ? cachedRec.creationDate
                                            : GetReaderStringAsDateTime(2, clientId);
                                        break;
                                    }
                                    retVal = GetReaderString(1, clientId) ?? "";
                                    creationDate = GetReaderStringAsDateTime(2, clientId);
                                    // Only the first row is used, even if more were returned.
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
                    Log.Write(e);
                }
            }

            return retVal;
        }

        /// <summary>
        /// блокирует запись с указанным индентификатором.
        /// </summary>
        /// <param name="id">ID записи</param>
        /// <param name="dictionaryName">имя справочника</param>
        /// <param name="locksTableName">имя таблицы блокировки</param>
        /// <param name="idClient">идентификатор клиента, производящего блокировку</param>
        /// <param name="userName">имя пользователя</param>
        /// <param name="parentTransaction">ID транзакции</param>
        public int LockRecord(CAnchor id, string dictionaryName, string locksTableName, Guid idClient, string userName, Guid parentTransaction)
        {
            if (!selfGuids.Contains(idClient) && !hearBeatClients.Contains(idClient))
            {
                return int.MinValue;
            }
            int retVal = 0;
            lock (connectionsOdbc[idClient])
            {
                OdbcConnection connection = null;
                if (connectionsOdbc.ContainsKey(idClient))
                {
                    connection = connectionsOdbc[idClient].connection;
                }

                if (connection != null)
                {
                    var sql = string.Format("DELETE FROM {0} WHERE id = ? AND tableName = ?", locksTableName);

                    // The old lock row is deleted outside the retry block, so a reconnect retry
                    // repeats only the insert.
                    Execute(sql, new List<string>() { id.ToString(), dictionaryName}, idClient, parentTransaction, 30);

                    try
                    {
                        retVal = LockRecordHelper(id, dictionaryName, locksTableName, idClient, userName, parentTransaction, connection);
                    }
                    catch (System.InvalidOperationException)
                    {
                        Log.Write(Messages.Get("TryToReconnectToDB"));
                        connection.Open();
                        retVal = LockRecordHelper(id, dictionaryName, locksTableName, idClient, userName, parentTransaction, connection);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// блокирует запись с указанным индентификатором.
        /// </summary>
        /// <param name="id">ID записи</param>
        /// <param name="dictionaryName">имя справочника</param>
        /// <param name="userName">имя пользователя</param>
        /// <param name="lockInfo">информация о блокировке заблокированной записи</param>
        /// <param name="parentTransaction">родительская транзакция</param>
        /// <param name="clientId">идентификатор клиента, запрашивающего блокировку</param>
        /// <returns>признак выполения операции</returns>
        public int LockRecord(CAnchor id, string dictionaryName, string userName, out LockRecordInfo lockInfo, Guid parentTransaction, Guid clientId)
        {
            // The lock state is read before the connection lock is taken, so another client can
            // lock the record between this check and the insert.
            lockInfo = GetLockInfo(id, parentTransaction, clientId);
            int retVal = 0;
            lock (connectionsOdbc[clientId])
            {
                OdbcConnection connection = null;
                if (connectionsOdbc.ContainsKey(clientId))
                {
                    connection = connectionsOdbc[clientId].connection;
                }

                if (connection != null && !lockInfo.locked)
                {
                    try
                    {
                        retVal = LockRecordHelper(id, dictionaryName, "LocksTable", clientId, userName, parentTransaction, connection);
                    }
                    catch (System.InvalidOperationException)
                    {
                        Log.Write(Messages.Get("TryToReconnectToDB"));
                        connection.Open();
                        retVal = LockRecordHelper(id, dictionaryName, "LocksTable", clientId, userName, parentTransaction, connection);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Inserts one lock row with the current time. With a null or empty userName it inserts
        /// nothing and returns 1, which is the same value as a successful one-row insert.
        /// </summary>
        private int LockRecordHelper(CAnchor id, string dictionaryName, string locksTableName, Guid idClient, string userName, Guid parentTransactionId, OdbcConnection connectionOdbc)
        {
            int retVal = 1;
            if (!string.IsNullOrEmpty(userName))
            {
                using (OdbcCommand cmd = new OdbcCommand(string.Format("INSERT INTO {0} ( id, tableName, userName, creationDate ) VALUES ( ?, ?, ?, ? ) ",
                    locksTableName), connectionOdbc))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add("@IDENT", OdbcType.VarChar).Value = id.ToString();
                    cmd.Parameters.Add("@TABLENAME", OdbcType.VarChar).Value = dictionaryName;
                    cmd.Parameters.Add("@USERNAME", OdbcType.VarChar, userName.Length).Value = userName; /// изменен размер для OleDb
                    // The lock time is the time on this server, not a time supplied by the caller.
                    cmd.Parameters.Add("@CREATIONDATE", OdbcType.DateTime).Value = DateTime.Now;
                    DbTransaction transaction = GetTransaction(parentTransactionId);
                    if (transaction != null)
                    {
                        cmd.Transaction = transaction as OdbcTransaction;
                    }

                    DatabaseUtil.LogSQLString(cmd.CommandText, cmd.Parameters, idClient);

                    retVal = cmd.ExecuteNonQuery();
                }
            }
            return retVal;
        }
    }
}
