/*
 * Static helpers for the database layer. They keep generated table, column and constraint names
 * within a 30-character limit and pack and unpack group-prefixed file names. They turn dictionary
 * sort choices into ORDER BY text and comparison signs, and build SQL text for batched IN lists,
 * multi-row inserts, paged dictionary loads and filtered WHERE clauses. The query builders form a
 * chain: GetShortQueryStringForLoadingDictionary calls GetWhereString, which calls
 * GetFilteredColumnsWhereString, and quoted text values pass through EscapeSQLString. The only
 * shared state is the reserved column list and the script container, both set once by the static
 * constructor. Other helpers compute MD5 checksums, zip and unzip blobs, load XSD text with error
 * context, format record dates, and call native ODBC to list system data sources or show the
 * driver connection dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.IO;
using System.Xml.Schema;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Lanlara.LogRoute;
using Lanlara.Xml;
using Lanlara.WinAPI;
using System.Runtime.InteropServices;
using System.Data.Odbc;
using ICSharpCode.SharpZipLib.Zip;

namespace Lanlara.DB
{
    /// <summary>
    /// Вспомогательный класс для работы с базой данных
    /// </summary>
    public class DatabaseUtil
    {
        #region Table names
        /// <summary>
        /// Fixed names of the service tables. The two backup names are built by putting the B_
        /// prefix in front of the base name, which gives B_XmlDataTable and B_ReferencesTable.
        /// </summary>
        internal const string schemaTableName = "SchemaTable";
        internal const string filesTableName = "FilesTable";
        internal const string locksTableName = "LocksTable";
        internal const string fileChecksumTableName = "FileChecksumTable";
        internal const string xmlDataTableName = "XmlDataTable";
        internal const string backupTableName = "ConfigManagerBackupTable";
        internal const string backupRecordTablePrefix = "B_";
        internal const string backupXmlDataTableName = backupRecordTablePrefix + xmlDataTableName;
        internal const string referencesTableName = "ReferencesTable";
        internal const string backupReferencesTableName = backupRecordTablePrefix + referencesTableName;

        /// <summary>
        /// Length limit used by GetTableName and GetColumnName. GetConstraintTableName allows one
        /// character less, and GetTablesLinksTableName splits the limit between its two parts.
        /// </summary>
        internal const int maxTableNameSize = 30;
        /// <summary>
        /// Marker placed around a group name at the start of a stored file name, as in %group%file.
        /// SplitFileName and MakeFileNameWithGroup both depend on it, so changing it breaks names
        /// that are already stored.
        /// </summary>
        private const string groupSymbol = "%";
        /// <summary>
        /// Имя каталога для хранения кеша загруженных файлов
        /// </summary>
        internal const string filesCacheFolderName = "FilesCache";
        #endregion
        #region Database properties file names
        /// <summary>
        /// Names of the files that hold the database id, version and type. Use them exactly as
        /// given.
        /// </summary>
        public const string databaseIdFileName = "{D67B38F6-F481-4356-A30F-2074C87185E7}";
        public const string databaseVersionFileName = "{D67B38F6-F481-4356-A30F-2074C87185E8}";
        public const string databaseTypeFileName = "{D67B38F6-F481-4356-A30F-2074C87185E9}";
        public const int MaxVarCharPart = 2000;

        #endregion
        /// <summary>
        /// Created once in the static constructor and then read through this field.
        /// </summary>
        internal static readonly DbScriptContainer dbScriptsContainer;
        /// <summary>
        /// Runs once before the class is first used. It fills the reserved column list that
        /// GetColumnName checks and creates the script container.
        /// </summary>
        static DatabaseUtil()
        {
            // GetColumnName compares against these names ignoring case, so 'ID', 'Index' or 'USER'
            // count as reserved as well.
            reservedColumnNames = new string[]{"id", "xmlData","creationDate","userName", "identityNode", "favorite",
            "recordVersion", "modificationDate", "user", "file", "index", "currency"};
            dbScriptsContainer = new DbScriptContainer();
        }

        /// <summary>
        /// Проверить размер имени таблицы
        /// </summary>
        /// <param name="tableName">Имя таблицы</param>
        /// <returns>true если размер допустимый</returns>
        public static string GetTableName(string tableName)
        {
            // A longer name is cut rather than rejected: a 35-character name keeps its first 30
            // characters. Two names that share their first 30 characters therefore produce the
            // same result.
            if (tableName.Length <= maxTableNameSize)
                return tableName;
            else
                return tableName.Substring(0, maxTableNameSize);
        }

        internal static readonly string[] reservedColumnNames;
        /// <summary>
        /// Проверить размер имени колонки
        /// </summary>
        /// <param name="columnName">Имя колонки</param>
        /// <returns>true если размер допустимый</returns>
        public static string GetColumnName(string columnName)
        {
            // A reserved name gets one trailing underscore, so 'Index' becomes 'Index_'. No
            // reserved entry ends in '_', so later iterations cannot match again and at most one
            // underscore is added.
            foreach (string item in reservedColumnNames)
            {
                if (item.Equals(columnName, StringComparison.OrdinalIgnoreCase))
                {
                    columnName += '_';
                }
            }
            
            // Truncation comes after the underscore is added, so the result never exceeds 30
            // characters.
            if (columnName.Length <= maxTableNameSize)
                return columnName;
            else
                return columnName.Substring(0, maxTableNameSize);
        }

        /// <summary>
        /// Проверить имя таблицы для констрейнта
        /// </summary>
        /// <param name="tableName">Имя таблицы</param>
        /// <returns>true если размер допустимый</returns>
        public static string GetConstraintTableName(string tableName)
        {
            // Keeps at most 29 characters, one fewer than GetTableName allows for the same input.
            if (tableName.Length <= maxTableNameSize - 1)
                return tableName;
            else
                return tableName.Substring(0, maxTableNameSize - 1);
        }

        /// <summary>
        /// Преобразовать строку SQL выражения с экранированием нужных символов
        /// </summary>
        /// <param name="s">Входная строка</param>
        /// <returns>Выходная строка</returns>
        public static string EscapeSQLString(string s)
        {
            // Doubles each single quote so the value can sit inside a '...' SQL literal, for
            // example O'Brien becomes O''Brien. Null is returned as null and is not turned into an
            // empty string.
            if (s == null)
                return null;
            return s.Replace("'", "''");
        }

        /// <summary>
        /// Разделитель имени файла и имени группы
        /// </summary>
        /// <param name="fileName">Имя файла в базе</param>
        /// <param name="groupNameOnly">Имя группы</param>
        /// <param name="fileNameOnly">Только имя файла</param>
        public static void SplitFileName(string fileName, out string fileNameOnly, out string groupNameOnly)
        {
            // These defaults are also the result when the input is null or does not begin with a
            // group: no group, and the whole input as the file name.
            groupNameOnly = null;
            fileNameOnly = fileName;
            if (fileName != null)
            {
                int pos1 = fileName.IndexOf(groupSymbol, StringComparison.Ordinal);
                int pos2 = -1;
                // A group is recognised only when the marker is the first character and a second
                // marker follows it. '%g%a.txt' gives group 'g' and file 'a.txt'; 'a%b%c' and
                // '%abc' keep the whole text as the file name with no group.
                if (pos1 == 0)
                    pos2 = fileName.IndexOf(groupSymbol, pos1 + 1, StringComparison.Ordinal);
                if ((pos1 != -1)
                    && (pos2 != -1))
                {
                    // The group is the text between the two markers and the file name is
                    // everything after the second one. For example, '%%a' gives an empty group and
                    // the file 'a'.
                    groupNameOnly = fileName.Substring(groupSymbol.Length, pos2 - groupSymbol.Length);
                    fileNameOnly = fileName.Substring(pos2 + 1);
                }
            }
        }

        /// <summary>
        /// Сформировать имя файла с группой
        /// </summary>
        /// <param name="fileName">Имя файла без группы</param>
        /// <param name="groupName">Имя группы</param>
        /// <returns>Имя файла с группой</returns>
        public static string MakeFileNameWithGroup(string fileName, string groupName)
        {
            // Inverse of SplitFileName: group 'g' and file 'a.txt' give '%g%a.txt'. A null or
            // empty group returns the file name unchanged, so there is no '%%' prefix.
            if (string.IsNullOrEmpty(groupName))
                return fileName;
            else
                return string.Format("{0}{1}{0}{2}", groupSymbol, groupName, fileName);
        }

        /// <summary>
        /// Определить название таблицы - связи
        /// </summary>
        /// <param name="table1">Родительская таблица</param>
        /// <param name="table2">Дочерняя таблица</param>
        /// <returns>Название таблицы - связи</returns>
        public static string GetTablesLinksTableName(string table1, string table2)
        {
            // Short pairs are joined as they are, for example 'A' and 'B' give 'A_B'. Otherwise
            // each side is cut to at most 14 characters, so 20 and 12 characters give 14 + '_' +
            // 12 = 27, and the result is never longer than 29.
            if ((table1.Length + table2.Length + 1) < maxTableNameSize)
            {
                return string.Format("{0}_{1}", table1, table2);
            }
            else
            {
                return string.Format("{0}_{1}",
                    table1.Length < (maxTableNameSize / 2) - 1 ? table1 : table1.Substring(0, (maxTableNameSize / 2) - 1),
                    table2.Length < (maxTableNameSize / 2) - 1 ? table2 : table2.Substring(0, (maxTableNameSize / 2) - 1));
            }
        }

        /// <summary>
        /// Получить строку SQL для завершения запроса словаря сортировкой
        /// </summary>
        /// <param name="sort">Критерий сортировки</param>
        /// <returns>Строка SQL выражения</returns>
        internal static string GetSortDictionaryString(DictionarySortType sort, bool inverted = false)
        {
            // 'id' ascending is the result for any sort value that is not listed. inverted keeps
            // the column and flips the direction: SortByIdDesc with inverted gives 'id', and
            // SortByCreationDateOldFirst gives 'creationDate DESC'.
            string orderType = "id";
            switch (sort)
            {
                case DictionarySortType.SortByIdAsc: orderType = !inverted ? "id" : "id DESC"; break;
                case DictionarySortType.SortByIdDesc: orderType = !inverted ? "id DESC" : "id"; break;
                case DictionarySortType.SortByCreationDateOldFirst: orderType = !inverted ? "creationDate" : "creationDate DESC"; break;
                case DictionarySortType.SortByCreationDateNewFirst: orderType = !inverted ? "creationDate DESC" : "creationDate"; break;
                case DictionarySortType.SortByIdentityAsc: orderType = !inverted ? "identityNode" : "identityNode DESC"; break;
                case DictionarySortType.SortByIdentityDesc: orderType = !inverted ? "identityNode DESC" : "identityNode"; break;
                case DictionarySortType.SortByModificationDateOldFirst: orderType = !inverted ? "modificationDate" : "modificationDate DESC"; break;
                case DictionarySortType.SortByModificationDateNewFirst: orderType = !inverted ? "modificationDate DESC" : "modificationDate"; break;
            }
            return orderType;
        }

        /// <summary>
        /// Returns only the column, without direction, for the same sort value.
        /// GetDictionarySortColumnSign supplies the matching comparison, so together they describe
        /// the order GetSortDictionaryString produces when inverted is false.
        /// </summary>
        internal static string GetDictionarySortColumn(DictionarySortType sort)
        {
            string orderType = "id";
            switch (sort)
            {
                case DictionarySortType.SortByIdAsc: orderType = "id"; break;
                case DictionarySortType.SortByIdDesc: orderType = "id"; break;
                case DictionarySortType.SortByCreationDateOldFirst: orderType = "creationDate"; break;
                case DictionarySortType.SortByCreationDateNewFirst: orderType = "creationDate"; break;
                case DictionarySortType.SortByIdentityAsc: orderType = "identityNode"; break;
                case DictionarySortType.SortByIdentityDesc: orderType = "identityNode"; break;
                case DictionarySortType.SortByModificationDateOldFirst: orderType = "modificationDate"; break;
                case DictionarySortType.SortByModificationDateNewFirst: orderType = "modificationDate"; break;
            }
            return orderType;
        }

        /// <summary>
        /// Ascending and oldest-first sorts give '&gt;', descending and newest-first sorts give
        /// '&lt;'. This follows the direction of the uninverted ORDER BY, and values that are not
        /// listed fall back to '&gt;'.
        /// </summary>
        internal static string GetDictionarySortColumnSign(DictionarySortType sort)
        {
            string orderType = ">";
            switch (sort)
            {
                case DictionarySortType.SortByIdAsc: orderType = ">"; break;
                case DictionarySortType.SortByIdDesc: orderType = "<"; break;
                case DictionarySortType.SortByCreationDateOldFirst: orderType = ">"; break;
                case DictionarySortType.SortByCreationDateNewFirst: orderType = "<"; break;
                case DictionarySortType.SortByIdentityAsc: orderType = ">"; break;
                case DictionarySortType.SortByIdentityDesc: orderType = "<"; break;
                case DictionarySortType.SortByModificationDateOldFirst: orderType = ">"; break;
                case DictionarySortType.SortByModificationDateNewFirst: orderType = "<"; break;
            }
            return orderType;
        }

        /// <summary>
        /// Создать уникальный код файла по его содержимому
        /// </summary>
        /// <param name="data">Массив байтов с содержимым файла</param>
        /// <returns>Уникальный код</returns>
        public static string CalculateFileChecksum(byte[] data)
        {
            // Wraps the array in a stream so both overloads hash the same way. Equal bytes give
            // the same code whichever overload is called.
            using (MemoryStream ms = new MemoryStream(data))
            {
                return CalculateFileChecksum(ms);
            }
        }

        /// <summary>
        /// Создать уникальный код файла по его содержимому
        /// </summary>
        /// <param name="stream">Поток с содержимым файла</param>
        /// <returns>Уникальный код</returns>
        public static string CalculateFileChecksum(Stream stream)
        {
            // MD5 reads from the stream's current position to its end, and the 16-byte digest is
            // turned into hex text by HexCoder. The result depends only on content, not on any
            // file name.
            MD5 md5 = MD5.Create();
            return HexCoder.FromByteToHex(md5.ComputeHash(stream));
        }

        #region XML to relational database backup
        /// <summary>
        /// Объединить условия в строку
        /// </summary>
        /// <param name="conditions">Список условий</param>
        /// <param name="index">Текущий индекс</param>
        /// <param name="maxLength">Максимальная длина строки</param>
        /// <returns></returns>
        public static string MergeConditionsForWhere(List<CAnchor> conditions, ref int index, int maxLength)
        {
            // Builds a comma-separated list of quoted, escaped values, starting at
            // conditions[index]. It stops before a value when the current length plus that value's
            // escaped length reaches maxLength. index is left at the first value not taken, so
            // repeated calls walk the list in batches until index equals Count. If no value fits,
            // the result is an empty string.
            StringBuilder sb = new StringBuilder();
            bool needSeparator = false;
            while (index < conditions.Count)
            {
                string value = EscapeSQLString(conditions[index].ToString());
                if ((sb.Length + value.Length) >= maxLength)
                    break;
                if (needSeparator)
                {
                    sb.Append(",");
                }
                else
                {
                    needSeparator = true;
                }
                sb.Append("'");
                sb.Append(value);
                sb.Append("'");
                index++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Объединить условия в строку
        /// </summary>
        /// <param name="values">Список условий</param>
        /// <param name="index">Текущий индекс списка условий</param>
        /// <param name="maxLength">Ограничение на длину строки</param>
        /// <param name="tableName">
        /// Имя таблицы для Oracle.
        /// Определяет общий вид выражения
        /// </param>
        /// <param name="isOracle">
        /// База данных Oracle?
        /// Определяет общий вид выражения
        /// </param>
        /// <param name="isParameterized">
        /// Параметризованный запрос?
        /// Нужен для того, чтобы не добавлять значения для параметризованных колонок
        /// </param>
        /// <returns>Строка запроса</returns>
        public static string MergeConditionsForInsert(List<List<Pair<string, string>>> values,
            ref int index, int maxLength, string tableName, bool isOracle, bool isParameterized)
        {
            // Without Oracle the result is one INSERT INTO t (cols) VALUES (...),(...) statement.
            // Its column list comes from values[0], so every row must list the same columns in the
            // same order. With Oracle the result is INSERT ALL INTO t (cols) VALUES (...) ...
            // SELECT * FROM DUAL, and each row names its own columns.
            StringBuilder sb = new StringBuilder();
            if (!isOracle)
            {
                sb.AppendFormat("INSERT INTO {0}", tableName);
                // The header is taken from the first row even when index is already past it, so
                // every batch after the first gets the same column list.
                if (values.Count > 0)
                {
                    sb.Append(" (");
                    for (int i = 0; i < values[0].Count; i++)
                    {
                        Pair<string, string> value = values[0][i];
                        sb.Append(value.First);
                        if (i != (values[0].Count - 1))
                            sb.Append(",");
                    }
                    sb.Append(") VALUES ");
                }
            }
            else
            {
                sb.Append("INSERT ALL ");
            }
            // Rows from index onward are appended while they fit. index ends at the first row not
            // appended, and the next call continues from there.
            while (index < values.Count)
            {
                StringBuilder sbRow = new StringBuilder(), sbNames = new StringBuilder(), sbValues = new StringBuilder();
                for (int i = 0; i < values[index].Count; i++)
                {
                    Pair<string, string> value = values[index][i];
                    sbNames.Append(value.First);
                    // With parameterization each value becomes '?', and the values must be bound
                    // in the same row and column order as the placeholders appear here.
                    if (!isParameterized)
                        sbValues.AppendFormat("'{0}'", EscapeSQLString(value.Second));
                    else
                        sbValues.Append("?");
                    if (i != (values[index].Count - 1))
                    {
                        sbValues.Append(",");
                        sbNames.Append(",");
                    }
                }
                if (!isOracle)
                {
                    // Each non-Oracle row ends with a comma. The comma after the last appended row
                    // is removed by TrimEnd on return.
                    sbRow.AppendFormat("({0}),", sbValues);
                }
                else
                {
                    sbRow.AppendFormat("INTO {0} ({1}) VALUES ({2}) ", tableName, sbNames, sbValues);
                }
                // The whole row text is measured, including 'INTO t (cols)' for Oracle. A row that
                // does not fit stops the batch and stays at index for the next call.
                if ((sb.Length + sbRow.Length) >= maxLength)
                    break;
                sb.Append(sbRow);
                index++;
            }
            // INSERT ALL needs a closing subquery. DUAL returns a single row, so each INTO clause
            // inserts exactly once.
            if (isOracle)
                sb.Append(" SELECT * FROM DUAL");
            return sb.ToString().TrimEnd(',');
        }

        /// <summary>
        /// Очистка кеша загруженных файлов
        /// </summary>
        public static void CleanFilesCache()
        {
            // The folder is emptied by deleting it and creating it again. Any exception is written
            // to the log and not rethrown; if the delete throws, the folder is not recreated.
            try
            {
                string cachePath = Lanlara.Xml.Util.GetTempFolder(filesCacheFolderName, false);
                Directory.Delete(cachePath, true);
                Directory.CreateDirectory(cachePath);
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
        }

        /// <summary>
        /// A folder that a published node names is read from disk: true when it is there
        /// </summary>
        public static bool CheckMethodUseAndTestDirectoryExists(string folderName, XmlSchemaElement nodeSchema)
        {
            // The result depends only on whether the folder exists on disk.
            return Directory.Exists(folderName);
        }

        /// <summary>
        /// The files of a published folder that match the pattern
        /// </summary>
        public static string[] GetFiles(string folderName, string searchPattern, XmlSchemaElement nodeSchema)
        {
            // Returns full paths of the matching files directly in the folder, not in subfolders.
            // Directory.GetFiles throws if the folder does not exist.
            return Directory.GetFiles(folderName, searchPattern);
        }
        #endregion

        /// <summary>
        /// Accepts the two forms that DateTimeToStringForRecord writes: 14 digits without
        /// milliseconds and 17 digits with them. Any other length returns DateTime.MinValue. A
        /// string of the right length that is not a valid date throws FormatException from
        /// ParseExact instead of returning MinValue.
        /// </summary>
        public static DateTime TryParseDateTimeForRecord(string dateTime)
        {
            DateTime result = DateTime.MinValue;
            if (dateTime.Length == 14)
                result = DateTime.ParseExact(dateTime, "yyyyMMddHHmmss", null);
            else if (dateTime.Length == 17)
                result = DateTime.ParseExact(dateTime, "yyyyMMddHHmmssfff", null);
            return result;
        }

        /// <summary>
        /// The long form has 17 characters and the short form 14. GetWhereString formats its
        /// creationDate bounds with the long form, and because the width is fixed, comparing these
        /// strings as text compares them in time order.
        /// </summary>
        public static string DateTimeToStringForRecord(DateTime dateTime, bool shortFormat = false)
        {
            return !shortFormat
                ? dateTime.ToString("yyyyMMddHHmmssfff")
                : dateTime.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Adds the text to a new schema set, compiles it and returns the first schema in the set.
        /// Null or empty text returns null, and so does an XmlSchemaException, after it has been
        /// logged. Other exceptions, such as malformed XML from the reader, are not caught here.
        /// </summary>
        public static XmlSchema LoadSchema(string schemaAsString)
        {
            try
            {
                if (!String.IsNullOrEmpty(schemaAsString))
                {
                    var schemaSet = new XmlSchemaSet();
                    using (var stringReader = new StringReader(schemaAsString))
                    using (var reader = System.Xml.XmlReader.Create(stringReader))
                    {
                        schemaSet.Add(null, reader);
                        schemaSet.Compile();
                        foreach (XmlSchema schema in schemaSet.Schemas())
                            return schema;
                    }
                }
            }
            catch (XmlSchemaException xe)
            {
                // LineNumber is 1-based, which is why it is read with -1. The excerpt spans up to
                // 128 characters on each side of LinePosition, clamped to the line: position 40 on
                // a 100-character line gives characters 0 to 99.
                var lines = schemaAsString.Split('\n');
                string part = "";
                if ((lines.Length >= xe.LineNumber))
                {
                    int begin = (xe.LinePosition - 128) >= 0 ? (xe.LinePosition - 128) : 0;
                    int end = (xe.LinePosition + 128) < lines[xe.LineNumber - 1].Length
                              ? (xe.LinePosition + 128)
                              : lines[xe.LineNumber - 1].Length;
                    part = lines[xe.LineNumber - 1].Substring(begin, end - begin);
                }
                var message = String.Format("{0}\n( {1} )", xe.Message, part);
                Log.Write(message);
            }
            return null;
        }

        /// <summary>
        /// An OdbcParameter contributes its Value, a Pair&lt;string, OdbcType&gt; such as those
        /// built by GetWhereString contributes its First, and any other item its ToString. Every
        /// item is followed by ', '. A null list returns null rather than an empty builder.
        /// </summary>
        public static StringBuilder GetParametersDebugString(IList parameters)
        {
            if (parameters != null)
            {
                var paramsValues = new StringBuilder("[SQL prm]: ");
                foreach (object t in parameters)
                {
                    var prm = t as OdbcParameter;
                    if (prm != null)
                        paramsValues.Append(prm.Value);
                    else if (t is Pair<string, OdbcType>)
                        paramsValues.Append(((Pair<string, OdbcType>)t).First);
                    else
                        paramsValues.Append(t);
                    paramsValues.Append(", ");
                }
                return paramsValues;
            }
            return null;
        }

        /// <summary>
        /// Writes at Verbose level the localized ExecutingSQL message with the statement filled in,
        /// followed by the connection id in parentheses.
        /// </summary>
        public static void LogSQLString(string sqlStatement, IList parameters, Guid connectionId)
        {
            Log.Write(String.Format("{0} ({1})", String.Format(Messages.Get("ExecutingSQL"), sqlStatement), connectionId), Log.LogLevel.Verbose);
        }

        /// <summary>
        /// Shows the ODBC driver manager connection dialog, starting from DSN=DEFAULT, and returns
        /// the connection string the dialog completes. SQL_NO_DATA, which the driver manager
        /// returns when the dialog is cancelled, gives an empty string. A zero owner handle falls
        /// back to the desktop window, and every failure is wrapped in ConfigManagerException.
        /// </summary>
        public static string AskOdbcDsn(IntPtr handle)
        {
            try
            {
                IntPtr pHenv;
                short code;
                // Only -1, SQL_ERROR in ODBC, counts as failure here. Any other code, including
                // success with info, goes on to the next step.
                code = WinAPI.WinAPI.SQLAllocHandle(WinAPI.WinAPI.SQL_HANDLE_ENV, IntPtr.Zero, out pHenv);
                if (code == -1)
                {
                    throw new Exception("SQL_HANDLE_ENV: " + code);
                }
                // ODBC requires the version attribute on the environment before a connection
                // handle can be allocated from it. On failure the environment handle is freed
                // before throwing.
                code = WinAPI.WinAPI.SQLSetEnvAttr(pHenv, WinAPI.WinAPI.SQL_ATTR_ODBC_VERSION, new IntPtr(WinAPI.WinAPI.SQL_OV_ODBC3), 0);
                if (code == -1)
                {
                    WinAPI.WinAPI.SQLFreeHandle(WinAPI.WinAPI.SQL_HANDLE_ENV, pHenv);
                    throw new Exception("SQLSetEnvAttr: " + code);
                }

                IntPtr pHdbc;
                code = WinAPI.WinAPI.SQLAllocHandle(WinAPI.WinAPI.SQL_HANDLE_DBC, pHenv, out pHdbc);
                if (code == -1)
                {
                    WinAPI.WinAPI.SQLFreeHandle(WinAPI.WinAPI.SQL_HANDLE_ENV, pHenv);
                    throw new Exception("SQL_HANDLE_DBC: " + code);
                }
                // A buffer of 2048 zero characters is copied to unmanaged memory to receive the
                // completed connection string, and its length is passed as the buffer size.
                string outConnectionString = new string('\0', 2048);
                IntPtr pOutConnectionString = Marshal.StringToCoTaskMemAnsi(outConnectionString);
                IntPtr pInConnectionString = Marshal.StringToCoTaskMemAnsi("DSN=DEFAULT");
                if (handle == IntPtr.Zero)
                    handle = WinAPI.WinAPI.GetDesktopWindow();
                short outConnectionStringLength;
                // Passing these flags lets the driver manager show its dialog so the user can pick
                // or complete a data source. The completed string is written to the unmanaged
                // buffer, and its length is written to outConnectionStringLength.
                code = WinAPI.WinAPI.SQLDriverConnect(
                    pHdbc
                    , handle
                    , pInConnectionString
                    , 0
                    , pOutConnectionString
                    , (short)(outConnectionString.Length)
                    , out outConnectionStringLength
                    , WinAPI.WinAPI.SQL_DRIVER_COMPLETE | WinAPI.WinAPI.SQL_DRIVER_PROMPT
                    );
                if (code == -1)
                {
                    WinAPI.WinAPI.SQLFreeHandle(WinAPI.WinAPI.SQL_HANDLE_DBC, pHdbc);
                    WinAPI.WinAPI.SQLFreeHandle(WinAPI.WinAPI.SQL_HANDLE_ENV, pHenv);
                    throw new Exception("SQLDriverConnect: " + code);
                }
                // A completed dialog leaves an open connection, so it is disconnected before the
                // handles are freed, connection first and then environment. After SQL_NO_DATA
                // there is no connection to close.
                if (code != WinAPI.WinAPI.SQL_NO_DATA)
                    WinAPI.WinAPI.SQLDisconnect(pHdbc);
                WinAPI.WinAPI.SQLFreeHandle(WinAPI.WinAPI.SQL_HANDLE_DBC, pHdbc);
                WinAPI.WinAPI.SQLFreeHandle(WinAPI.WinAPI.SQL_HANDLE_ENV, pHenv);
                if (code == WinAPI.WinAPI.SQL_NO_DATA)
                    return "";
                // Only the reported number of characters is read back, so the unused part of the
                // buffer is ignored.
                outConnectionString = Marshal.PtrToStringAnsi(pOutConnectionString, outConnectionStringLength);
                return outConnectionString;
            }
            catch (Exception e)
            {
                throw new ConfigManagerException(ConfigManagerExceptionIDs.CanNotInducingODBCDataSource, e);
            }
        }

        #region Get data sources
        /// <summary>
        /// Lists system DSN names: the first call uses SQL_FETCH_FIRST_SYSTEM, then SQL_FETCH_NEXT
        /// repeats until the result is neither success nor success with info. Descriptions are
        /// fetched into a buffer but not returned. With no system data sources the list is empty,
        /// and errors during the work are wrapped in ConfigManagerException.
        /// </summary>
        public static List<string> GetOdbcDataSources()
        {
            IntPtr pHenv = IntPtr.Zero;
            try
            {
                short serverNameLength = 0;
                // Each buffer's capacity is passed as its size to SQLDataSources. Under ODBC, a
                // name longer than the buffer is cut and reported as success with info, and it is
                // still added to the list.
                var serverName = new StringBuilder(0x20);
                var description = new StringBuilder(0x80);
                short pOut2len = 0;
                short descriptionLen = 0;
                var ret = new List<string>();

                short result = WinAPI.WinAPI.SQLAllocHandle(WinAPI.WinAPI.SQL_HANDLE_ENV, IntPtr.Zero, out pHenv);
                if (result != WinAPI.WinAPI.SQL_SUCCESS && result != WinAPI.WinAPI.SQL_SUCCESS_WITH_INFO)
                {
                    throw new Exception("Could not allocate ODBC Environment handle");
                }
                result = WinAPI.WinAPI.SQLSetEnvAttr(pHenv, WinAPI.WinAPI.SQL_ATTR_ODBC_VERSION, (IntPtr)WinAPI.WinAPI.SQL_OV_ODBC3, 0);
                if (result != WinAPI.WinAPI.SQL_SUCCESS && result != WinAPI.WinAPI.SQL_SUCCESS_WITH_INFO)
                {
                    throw new Exception("Could not setup ODBC Environment handle");
                }

                result = WinAPI.WinAPI.SQLDataSources(pHenv, WinAPI.WinAPI.SQL_FETCH_FIRST_SYSTEM, serverName, (short)serverName.Capacity, ref serverNameLength, description, (short)description.Capacity, ref descriptionLen);

                // SQL_NO_DATA on the first fetch means there are no system data sources. It is not
                // an error, and the loop below is simply skipped.
                if ((result != WinAPI.WinAPI.SQL_SUCCESS) && (result != WinAPI.WinAPI.SQL_SUCCESS_WITH_INFO) && (result != WinAPI.WinAPI.SQL_NO_DATA))
                {
                    throw new Exception("Error getting ODBC Data Sources");
                }
                while ((result == WinAPI.WinAPI.SQL_SUCCESS) || (result == WinAPI.WinAPI.SQL_SUCCESS_WITH_INFO))
                {
                    ret.Add(serverName.ToString());

                    result = WinAPI.WinAPI.SQLDataSources(pHenv, WinAPI.WinAPI.SQL_FETCH_NEXT, serverName, (short)serverName.Capacity, ref serverNameLength, description, (short)description.Capacity, ref descriptionLen);

                    if ((result != WinAPI.WinAPI.SQL_SUCCESS) && (result != WinAPI.WinAPI.SQL_SUCCESS_WITH_INFO) && (result != WinAPI.WinAPI.SQL_NO_DATA))
                    {
                        throw new Exception("Error getting ODBC Data Sources");
                    }
                }
                return ret;
            }
            catch (Exception e)
            {
                throw new ConfigManagerException(ConfigManagerExceptionIDs.CanNotInducingODBCDataSource, e);
            }
            finally
            {
                // The environment handle is freed on every path that allocated it. A failed free
                // throws a plain Exception from here, which is not wrapped in
                // ConfigManagerException.
                if (pHenv != IntPtr.Zero)
                {
                    var result = WinAPI.WinAPI.SQLFreeHandle(WinAPI.WinAPI.SQL_HANDLE_ENV, pHenv);
                    if (result != WinAPI.WinAPI.SQL_SUCCESS && result != WinAPI.WinAPI.SQL_SUCCESS_WITH_INFO)
                    {
                        throw new Exception("Could not free ODBC Environment handle");
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Removes every ';'-separated part that contains 'PWD' (case-sensitive) and every empty
        /// part, and adds ';' after each part kept. For example, 'DSN=a;UID=u;PWD=p' becomes
        /// 'DSN=a;UID=u;'. Null gives an empty string.
        /// </summary>
        public static string GetMaskedDSN(String dsn)
        {
            if (dsn != null)
            {
                var dsnParts = dsn.Split(';');
                var result = new StringBuilder();
                foreach (var part in dsnParts)
                    if (!String.IsNullOrEmpty(part) && (!part.Contains("PWD")))
                        result.Append(part + ";");
                return result.ToString();
            }
            return "";
        }

        /// <summary>
        /// Returns the text after the first 'DSN=' up to the next ';', so 'DSN=abc;UID=u' gives
        /// 'abc'. The value must be followed by ';' to match, so 'DSN=abc' with no ';' gives an
        /// empty string from the unmatched named group.
        /// </summary>
        public static string GetDSN(string cs)
        {
            if (String.IsNullOrEmpty(cs))
                return "";
            //обмазываемся регекспами, что бы заэкранировать групповые символы, иначе никак
            var dsnRegexp = new Regex("DSN=(?<dsn>[^;]+);");
            var match = dsnRegexp.Match(cs);
            if (match.Groups.Count == 0)
                return null;
            return match.Groups["dsn"].ToString();
        }

        /// <summary>
        /// Writes the bytes as a single zip entry named 'data' at the given SharpZipLib level,
        /// where 9 is the strongest compression. The output starts as the input, so after any
        /// exception the caller gets the original bytes back with no error raised.
        /// </summary>
        public static void CompressBlob(byte[] bytesNeededToCompress, out byte[] bytesCompress, int level = 9)
        {
            bytesCompress = bytesNeededToCompress;
            try
            {
                using (var compressed = new MemoryStream())
                {
                    using (var zipStream = new ZipOutputStream(compressed))
                    {
                        zipStream.SetLevel(level);
                        var entry = new ZipEntry("data") {DateTime = DateTime.Now};
                        zipStream.PutNextEntry(entry);
                        zipStream.Write(bytesNeededToCompress, 0, bytesNeededToCompress.Length);
                        zipStream.CloseEntry();
                        // Setting IsStreamOwner to false keeps closing the zip stream from closing
                        // the MemoryStream, and Finish writes the zip directory before the bytes
                        // are copied out.
                        zipStream.IsStreamOwner = false;
                        zipStream.Finish();
                        zipStream.Close();
                    }
                    bytesCompress = compressed.ToArray();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the first entry of a zip such as CompressBlob writes, sizing the buffer from the
        /// entry's Length. As in CompressBlob, the output starts as the input, so any exception
        /// returns the input bytes unchanged.
        /// </summary>
        public static void UncompressBlob(byte[] bytesNeededToUncompress, out byte[] bytesUncompress)
        {
            bytesUncompress = bytesNeededToUncompress;
            try
            {
                using (var ms = new MemoryStream(bytesNeededToUncompress))
                {
                    using (var zipStream = new ZipInputStream(ms))
                    {
                        zipStream.GetNextEntry();
                        var bytesStream = new MemoryStream();
                        var bytes = new byte[zipStream.Length];
                        zipStream.Read(bytes, 0, bytes.Length);
                        bytesStream.Write(bytes, 0, bytes.Length);
                        bytesUncompress = bytesStream.ToArray();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        #region Переделанные методы формирования запросов
        /// <summary>
        /// Сформировать строку кэширования словаря, для выбранной страницы
        /// </summary>
        /// <param name="fromDate">От даты создания записи</param>
        /// <param name="toDate">До даты создания записи</param>
        /// <param name="user">Содержит имя пользователя создавшего запись</param>
        /// <param name="pageNumber">Текущий номер страницы</param>
        /// <param name="numberOfRecordsForPage">Количество записей на странице</param>
        /// <param name="dictionarySort">Порядок выдачи записей</param>
        /// <param name="isOracle">Если True - строка предназначена для СУБД Oracle</param>
        /// <param name="isMSAccess">Если True - строка предназначена для Microsoft Access</param>
        /// <param name="needOrderBy">Если True выполняем OrderBy</param>
        /// <param name="needNullsLast">Если True добавляем NULLS LAST</param>
        /// <param name="filteredColumns">Фильтруемые колонки словаря</param>
        /// <param name="strongCompareFilteredColumns">Строгое сравнение для фильтрации по колонкам</param>
        /// <param name="andClauseFilteredColumns">Использовать условия И для фильтрации по колонкам?</param>
        /// <param name="splitMultipleValues">Разделять элемент фильтра по ;,</param>
        /// <returns></returns>
        public static string GetShortQueryStringForLoadingDictionary(string tableName,
            DateTime? fromDate, DateTime? toDate, string user,
            int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort,
            bool isOracle, bool isMSAccess, bool needOrderBy, bool needNullsLast,
            ICollection<KeyValuePair<string, string>> filteredColumns, bool strongCompareFilteredColumns,
            bool andClauseFilteredColumns, bool splitMultipleValues)
        {
            // Builds SQL that returns only the ids on page pageNumber, which is zero-based.
            // ROW_NUMBER numbers the rows in sort order and COUNT(*) OVER gives the total. The
            // outer query turns row numbers into 1-based page numbers and keeps the page equal to
            // pageNumber + 1. When numberOfRecordsForPage is 0 or less, all ids are returned
            // without paging. The WHERE text is always built with literals, never placeholders.
            var orderType = GetSortDictionaryString(dictionarySort);
            var orderColumn = GetDictionarySortColumn(dictionarySort);
            var sb = new StringBuilder();
            // Together with the CASE below, this rounds num/size up to a page number. With size
            // 10, rows 1 to 10 give page 1 and row 11 gives page 2. Oracle has no % operator, so
            // MOD is used there.
            var lastPageCondition = String.Format(isOracle ? "MOD(num, {0})" : "num % {0}", numberOfRecordsForPage);
            // The same rounding applied to the total gives the page count: 25 rows with size 10
            // give 3 pages.
            var numberOfPagesCondition = String.Format(isOracle ? "MOD(total, {0})" : "total % {0}", numberOfRecordsForPage);
            // The CASE sorts rows with a null sort column as 1, after the 0 given to non-null
            // rows, which puts nulls last. With needNullsLast the order reads, for example, 'ORDER
            // BY (CASE WHEN id IS NULL THEN 1 ELSE 0 END), id DESC'.
            var nullsLast = !isMSAccess
                                //для access не нужно и не поддерживается
                                ? String.Format("(CASE WHEN {0} IS NULL THEN 1 ELSE 0 END),", orderColumn)
                                : "";
            //для oracle это безопасно, для access нужно отключить
            var order = String.Format("ORDER BY {1} {0}", orderType, needNullsLast ? nullsLast : "");
            // Only a null filteredColumns selects this unfiltered branch. An empty collection
            // takes the filtered branch, where GetWhereString adds no text for it, so the SQL
            // comes out the same.
            if ((!fromDate.HasValue) && (!toDate.HasValue) && String.IsNullOrEmpty(user)
                && (filteredColumns == null))
            {
                if (numberOfRecordsForPage > 0)
                {
                    // Without needOrderBy the OVER clause is empty, and the numbering order is
                    // left to the database.
                    var subQuery1 = new StringBuilder(String.Format("" +
                        "(SELECT id, ROW_NUMBER() OVER({0}) AS num, " +
                        "COUNT(*) OVER() AS total FROM {1} T) X",
                            needOrderBy ? order : "", tableName));
                    var subQuery2 = new StringBuilder(String.Format(
                            "(SELECT id, " +
                            "CASE WHEN {0} = 0 THEN num/{2} ELSE num/{2} + 1 END AS page_num, " +
                            "CASE WHEN {1} = 0 THEN total/{2} ELSE total/{2} + 1 END AS num_of_pages " +
                            "FROM {3}) Y",
                            lastPageCondition, // 0 - если последняя страница
                            numberOfPagesCondition, // 0 - если последняя страница
                            numberOfRecordsForPage, // Количество записей на страницу
                            subQuery1));
                    // Because pageNumber is zero-based, page 0 selects page_num 1, which with size
                    // 10 means rows 1 to 10. The >= p+1 and < p+2 pair selects exactly that one
                    // page.
                    sb.AppendFormat("SELECT id FROM {0} WHERE page_num >= {1} AND page_num < {2}",
                                        subQuery2,  // Подзапрос (2)
                                        pageNumber + 1, // Первая запись страницы
                                        pageNumber + 2); // + 1 первая запись следующей страницы
                }
                else
                {
                    sb.AppendFormat("SELECT id FROM {0} {1}", tableName,
                                    (needOrderBy ? order : ""));
                }
            }
            else
            {
                if (numberOfRecordsForPage > 0)
                {
                    // The WHERE text goes inside the innermost subquery, so the numbering and the
                    // total count only filtered rows. Only the text (First) of the result is used.
                    var subQuery1 = new StringBuilder(String.Format(
                        "(SELECT id, " +
                        "ROW_NUMBER() OVER({0}) AS num, " +
                        "COUNT(*) OVER() AS total " +
                        "FROM {1} T",
                            (needOrderBy ? order : ""), tableName));
                    subQuery1.Append(GetWhereString(fromDate, toDate, user, filteredColumns,
                                strongCompareFilteredColumns, andClauseFilteredColumns,
                                splitMultipleValues, isMSAccess, false).First);
                    subQuery1.Append(") X");
                    var subQuery2 = new StringBuilder(String.Format(
                            "(SELECT id, " +
                            "CASE WHEN {0} = 0 THEN num/{2} ELSE num/{2} + 1 END AS page_num, " +
                            "CASE WHEN {1} = 0 THEN total/{2} ELSE total/{2} + 1 END AS num_of_pages " +
                            "FROM {3}) Y",
                            lastPageCondition, // 0 - если последняя страница
                            numberOfPagesCondition, // 0 - если последняя страница
                            numberOfRecordsForPage, // Количество записей на страницу
                            subQuery1));
                    sb.AppendFormat("SELECT id FROM {0} WHERE page_num >= {1} AND page_num < {2}",
                                        subQuery2, // Подзапрос (2)
                                        pageNumber + 1, // Первая запись страницы
                                        pageNumber + 2); // + 1 первая запись следующей страницы
                }
                else
                {
                    // The builder is replaced, giving the unpaged filtered form: SELECT id FROM t
                    // WHERE ... ORDER BY ...
                    sb = new StringBuilder(string.Format("SELECT id FROM {0}", tableName));
                    sb.Append(GetWhereString(fromDate, toDate, user, filteredColumns,
                                    strongCompareFilteredColumns, andClauseFilteredColumns,
                                    splitMultipleValues, isMSAccess, false).First);
                    if (needOrderBy)
                        sb.AppendFormat(" {0}", order);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Получить строку where, с условиями по фильтру словаря по колонкам
        /// </summary>
        /// <param name="filteredColumns">Фильтруемые колонки словаря</param>
        /// <param name="strongCompare">Строгое сравнение для фильтрации по колонкам</param>
        /// <param name="andClause">Использовать условия И для фильтрации по колонкам?</param>
        /// <param name="splitMultipleValues">Разделять элемент фильтра по ;,</param>
        /// <param name="isMSAccess">Если True - строка предназначена для Microsoft Access</param>
        /// <param name="isParametrized">Если True - строка параметризованная</param>
        /// <returns>Строка SQL запроса и список параметризованных колонок с типами</returns>
        public static Pair<string, List<Pair<string, OdbcType>>> GetFilteredColumnsWhereString(ICollection<KeyValuePair<string, string>> filteredColumns,
                                                                                        bool strongCompare, bool andClause, bool splitMultipleValues,
                                                                                        bool isMSAccess, bool isParametrized)
        {
            // Each column contributes one LIKE per term. Terms and columns are joined with the
            // same AND or OR, chosen by andClause, with no parentheses around a column's terms.
            // _params receives one NVarChar value per LIKE in the order the text is written, which
            // matches the '?' placeholders when isParametrized is set.
            var result = new StringBuilder();
            var _params = new List<Pair<string, OdbcType>>(filteredColumns.Count);
            var colsSeparator = andClause ? " AND " : " OR ";
            int j = 0;
            string[] terms;
            foreach (var kvp in filteredColumns)
            {
                // With splitting, 'a;b,c' gives the terms a, b and c, and empty pieces are
                // dropped, so a value made only of separators gives no terms. Without splitting
                // there is always exactly one term, even when it is empty.
                terms = splitMultipleValues ? kvp.Value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[] { kvp.Value };
                if (terms.Length > 0)
                {
                    int i = 0;
                    foreach (var term in terms)
                    {
                        // Strong compare passes the term to LIKE unchanged, so it only matches the
                        // exact value unless the term itself contains % or _.
                        if (strongCompare)
                        {
                            if (isParametrized)
                                result.AppendFormat("{0} LIKE ?", kvp.Key);
                            else
                                result.AppendFormat("{0} LIKE {1}'{2}'",
                                                kvp.Key,
                                                isMSAccess ? "" : "N",
                                                DatabaseUtil.EscapeSQLString(term));
                            _params.Add(new Pair<string, OdbcType>(term, OdbcType.NVarChar));
                        }
                        else
                        {
                            string t;
                            // A term without * or ? is wrapped for a contains match: 'abc' becomes
                            // '%abc%'. Otherwise * turns into % and ? into _, with no added
                            // wrapping, so 'ab*' matches values that start with 'ab'.
                            if (term.IndexOfAny(new[] { '*', '?' }) == -1)
                                t = String.Format("%{0}%", term);
                            else
                                t = term.Replace('*', '%').Replace('?', '_');
                            string exp = t;
                            if (isParametrized)
                                result.AppendFormat("{0} LIKE ?", kvp.Key);
                            else
                                result.AppendFormat("{0} LIKE {1}'{2}'",
                                                kvp.Key,
                                                isMSAccess ? "" : "N",
                                                DatabaseUtil.EscapeSQLString(exp));
                            _params.Add(new Pair<string, OdbcType>(exp, OdbcType.NVarChar));
                        }
                        // The separator goes between terms but not after the last one. The column
                        // separator below then joins this column to the next.
                        if (i < terms.Length - 1)
                            result.Append(colsSeparator);
                        ++i;
                    }
                }
                else
                {
                    // A value with no terms matches empty or null column values. No parameter is
                    // added here, so _params can hold fewer entries than there are columns.
                    result.AppendFormat("({0} = {1}'' OR {0} IS NULL)",
                                        kvp.Key,
                                        isMSAccess ? "" : "N");
                }
                if (j < filteredColumns.Count - 1)
                    result.Append(colsSeparator);
                ++j;
            }
            return new Pair<string, List<Pair<string, OdbcType>>>(result.ToString(), _params);
        }

        /// <summary>
        /// Получить строку where
        /// </summary>
        /// <param name="fromDate">От даты создания записи</param>
        /// <param name="toDate">До даты создания записи</param>
        /// <param name="user">Содержит имя пользователя создавшего запись</param>
        /// <param name="filteredColumns">Фильтруемые колонки словаря</param>
        /// <param name="strongCompareFilteredColumns">Строгое сравнение для фильтрации по колонкам</param>
        /// <param name="andClauseFilteredColumns">Использовать условия И для фильтрации по колонкам?</param>
        /// <param name="splitMultipleValues">Разделять элемент фильтра по ;,</param>
        /// <param name="isMSAccess">Если True - строка предназначена для Microsoft Access</param>
        /// <param name="isParametrized">Если True - строка параметризованная</param>
        /// <returns>Строка SQL запроса и список параметризованных колонок с типами</returns>
        public static Pair<string, List<Pair<string, OdbcType>>> GetWhereString(DateTime? fromDate, DateTime? toDate, string user,
                                                                          ICollection<KeyValuePair<string, string>> filteredColumns,
                                                                          bool strongCompareFilteredColumns, bool andClauseFilteredColumns, bool splitMultipleValues,
                                                                          bool isMSAccess, bool isParametrized)
        {
            // Each condition that is present adds ' WHERE' if it is the first and ' AND'
            // otherwise. The result therefore starts with a space and can be appended right after
            // a table name; with no conditions it is empty. valuesFilter gets the values in the
            // same order as the conditions, whether placeholders or literals are used.
            var sbFilter = new StringBuilder();
            var valuesFilter = new List<Pair<string, OdbcType>>();
            // Добавляем условия
            if (fromDate != null)
            {
                sbFilter.Append(" WHERE");
                if (isParametrized)
                    sbFilter.Append(" creationDate >= ?");
                else
                    sbFilter.AppendFormat(" creationDate >= '{0}'", DateTimeToStringForRecord(fromDate.Value));
                // The bound uses the 17-digit record form, compared as text with creationDate. The
                // same string is also stored as a VarChar parameter value.
                valuesFilter.Add(new Pair<string, OdbcType>(DateTimeToStringForRecord(fromDate.Value), OdbcType.VarChar));
            }
            if (toDate != null)
            {
                sbFilter.Append((fromDate != null) ? " AND" : " WHERE");
                if (isParametrized)
                    sbFilter.Append(" creationDate <= ?");
                else
                    sbFilter.AppendFormat(" creationDate <= '{0}'", DateTimeToStringForRecord(toDate.Value));
                valuesFilter.Add(new Pair<string, OdbcType>(DateTimeToStringForRecord(toDate.Value), OdbcType.VarChar));
            }
            // An empty or null user means no user filter. Otherwise userName must match exactly.
            if (!String.IsNullOrEmpty(user))
            {
                sbFilter.Append(((fromDate != null) || (toDate != null)) ? " AND" : " WHERE");
                if (isParametrized)
                    sbFilter.Append(" userName = ?");
                else
                    sbFilter.AppendFormat(" userName = '{0}'", EscapeSQLString(user));
                valuesFilter.Add(new Pair<string, OdbcType>(user, OdbcType.VarChar));
            }
            if ((filteredColumns != null) && (filteredColumns.Count > 0))
            {
                // When earlier conditions exist, the column filter is wrapped in parentheses so
                // its internal ORs stay inside the AND, as in ' WHERE userName = 'u' AND (A LIKE
                // ... OR B LIKE ...)'. When it stands alone it follows ' WHERE ' without
                // parentheses.
                sbFilter.Append(((fromDate != null) || (toDate != null) || !String.IsNullOrEmpty(user)) ? " AND (" : " WHERE ");
                var p = GetFilteredColumnsWhereString(filteredColumns, strongCompareFilteredColumns,
                        andClauseFilteredColumns, splitMultipleValues, isMSAccess, isParametrized);
                sbFilter.Append(p.First);
                valuesFilter.AddRange(p.Second);
                if ((fromDate != null) || (toDate != null) || !String.IsNullOrEmpty(user))
                    sbFilter.Append(")");
            }
            return new Pair<string, List<Pair<string, OdbcType>>>(sbFilter.ToString(), valuesFilter);
        }
        #endregion

        /// <summary>
        /// Splits the value on ';' and ',' and gives four LIKE patterns per term that match it as a
        /// whole element of a ';'-separated list: in the middle, first, last, or as the only value.
        /// 'A,B' gives '%;A;%', 'A;%', '%;A', 'A', then the same four for B. Input with no terms
        /// gives an empty list.
        /// </summary>
        public static List<string> TransformFilteredColumnCondition(string condition)
        {
            // Колонка.State = 'Наличные;Системный Немецкий;Недоступные;1/0'
            var terms = condition.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> result;
            if (terms.Length > 0)
            {
                result = new List<string>(terms.Length * 3);
                foreach (var term in terms)
                {
                    result.Add(String.Format("%;{0};%", term));
                    result.Add(String.Format("{0};%", term));
                    result.Add(String.Format("%;{0}", term));
                    result.Add(String.Format("{0}", term));
                }
            }
            else
            {
                result = new List<string>();
            }
            return result;
        }
    }
}
