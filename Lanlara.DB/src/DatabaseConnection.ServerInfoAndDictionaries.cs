/*
 * Serves connected clients with server details (license and version text, the user list,
 * program-folder files, plugin install and plugin messages) and with dictionary records read over
 * each client's own database connection. Record reads lock that client's entry in connectionsOdbc
 * and run in two passes: ids and recordVersion values are checked against a shared cache keyed by
 * table, id, version and connection-string hash, and only the misses are fetched in full and
 * written back to the cache. The public load methods split anchor lists into query-sized blocks
 * with WhereConditionsAndParameters and pick either the XML path or the column path. Each public
 * load has an Async twin that runs it on the thread pool, appends to a caller-supplied list and
 * then signals an event. Most failures are logged and turned into empty or null results, but
 * CheckConnectedClient runs outside those try blocks, so its exceptions reach the caller.
 */
namespace Lanlara.DB;

using Lanlara.ConfigManagerServer.Automation;
using Lanlara.LogRoute;
using Lanlara.Xml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

public partial class DatabaseConnection : MarshalByRefObject, IDisposable {

    /// <summary>
    /// Builds a multi-line text with the license line, the computer line, a blank line, the program
    /// name with the entry assembly's version, and then one "name version" line for each loaded
    /// plugin.
    /// </summary>
    static string GetVersionInfoBugReport() {
        StringBuilder result = new StringBuilder();
        try {
            // In demo mode only the demo message is written; otherwise the license id and the
            // expiry date in short date form fill the message template.
            result.AppendLine(License.IsDemoMode ? Messages.Get("Demo") : string.Format(Messages.Get("LicenseID"), License.LicenseID, License.ValidTill.ToShortDateString()));
            result.AppendLine(string.Format(Messages.Get("ComputerID"), ""));
            result.AppendLine();
            result.AppendLine(Messages.Get("ShortProgramName") + " " + ControlHelper.ToCustomString(Assembly.GetEntryAssembly().GetName().Version));
            // The plugin lines are skipped when there is no Instance or its plugin list is null,
            // so the report can still be built before the application is fully set up.
            if (Instance != null && Instance.AutoApplication.applicationPlugins != null)
                foreach (IConfigManagerServerPlugin plugin in Instance.AutoApplication.applicationPlugins) {
                    result.AppendLine(string.Format("{0} {1}", plugin.Name, plugin.Version));
                }
        } catch (Exception ex) {
            // The exception is logged rather than rethrown, and whatever lines were already
            // appended are still returned.
            Log.Write(ex);
        }
        return result.ToString();
    }

    /// <summary>
    /// Copies the users dictionary into a new list of id/name pairs, so the caller never holds the
    /// live dictionary; the entries come out in the dictionary's enumeration order.
    /// </summary>
    public List<Pair<Guid, string>> GetUsers() {
        List<Pair<Guid, string>> result = new List<Pair<Guid, string>>();
        foreach (KeyValuePair<Guid, string> user in users) {
            result.Add(new Pair<Guid, string>(user.Key, user.Value));
        }
        return result;
    }

    /// <summary>
    /// A file of the application folder (a relative name is taken from there); a path outside it is refused.
    /// </summary>
    public byte[] GetFile(string fileName) {
        // Both paths are fully resolved, so "." and ".." segments are gone before the prefix test;
        // a name such as "..\x" resolves to the parent folder, fails the StartsWith check and
        // throws UnauthorizedAccessException.
        string folder = Path.GetFullPath(Lanlara.Xml.Util.GetProgramFolder());
        string filePath = Path.GetFullPath(Path.Combine(folder, fileName));
        if (!filePath.StartsWith(folder, StringComparison.Ordinal))
            throw new UnauthorizedAccessException(fileName);
        byte[] fileData;
        // The file is opened read-only with FileShare.Read, so other readers can keep it open
        // while its whole length is read in one call.
        using (BinaryReader br = new BinaryReader(File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))) {
            fileData = br.ReadBytes((int)br.BaseStream.Length);
        }
        return fileData;
    }

    /// <summary>
    /// Hands the message straight to AutoApplication; the plugin's reply, which may be null, is
    /// returned to the caller unchanged.
    /// </summary>
    public object SendMessageToPlugins(string pluginName, string messageName, object parameter) {
        return AutoApplication.SendMessage(pluginName, messageName, parameter);
    }

    public string GetVersion() {
        return ControlHelper.ToCustomString(Assembly.GetEntryAssembly().GetName().Version);
    }

    /// <summary>
    /// Writes the uploaded bytes into the Scripts folder next to the executing assembly and returns
    /// false instead of throwing when any step fails.
    /// </summary>
    public bool InstallPlugin(string pluginFileName, byte[] fileData) {
        bool result = true;
        try {
            string scriptsFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Scripts";
            Directory.CreateDirectory(scriptsFolder);
            // Path.GetFileName drops any directory part the caller sent, so the file always lands
            // directly in Scripts; the ".plugin" extension is appended, so "a.dll" is stored as
            // "a.dll.plugin".
            string pluginPath = Path.Combine(scriptsFolder, Path.GetFileName(pluginFileName) + ".plugin");
            Log.Write(string.Format(Messages.Get("InstallingPlugin", Path.GetFileName(pluginFileName)), new object[0]), Log.LogLevel.Info);
            // File.Delete does not throw when the file is absent, so a first-time install passes
            // through; FileMode.Create below truncates an existing file anyway.
            File.Delete(pluginPath);
            using (BinaryWriter writer = new BinaryWriter(File.Open(pluginPath, FileMode.Create, FileAccess.ReadWrite))) {
                writer.Write(fileData);
            }
        } catch (Exception ex) {
            Log.Write(ex);
            // Any failure (folder creation, delete, write) is logged and reported only through the
            // false return value.
            result = false;
        }

        return result;
    }

    /// <summary>
    /// Returns the version stored in this client's connection entry, reading it under the same lock
    /// that guards connectionsOdbc; an unknown client id gives null.
    /// </summary>
    public Version GetDatabaseVersion(Guid clientId) {
        ConnectionInfo con;
        lock (connectionsOdbc) {
            if (connectionsOdbc.TryGetValue(clientId, out con)) {
                return con.version;
            }
        }
        return null;
    }

    #region Helpers

    /// <summary>
    /// Loads a stored file under a fixed key for this connection and parses its bytes as ASCII
    /// version text; a missing or empty file, or text that Version cannot parse, yields null.
    /// </summary>
    Version GetDatabaseVersionHelper(Guid selfGuid) {
        try {
            byte[] data = LoadFile("{D67B38F6-F481-4356-A30F-2074C87185E8}", selfGuid);
            if (data != null && data.Length > 0) {
                // For example, the bytes of "3.1.2" become Version 3.1.2, while "abc" throws, and
                // the catch below logs it and returns null.
                return new Version(Encoding.ASCII.GetString(data));
            }
        } catch (Exception ex) {
            Log.Write(ex);
        }
        return null;
    }

    #endregion Helpers

    #region Dictionary

    /// <summary>
    /// Returns records in the order of the first query, taking each from the cache when its cached
    /// version matches and loading the rest in one follow-up query; null means the load failed and
    /// was logged.
    /// </summary>
    ConfigDBRecordBase[] GetDictionaryRecordsFromServer(WhereConditionsAndParameters conditions, string orderBy, bool loadIdentityOnly, string dictionaryName, Guid transaction, Guid id) {
        CheckConnectedClient(id);
        List<ConfigDBRecordBase> recordsResult = new List<ConfigDBRecordBase>(512);
        string tableName = DatabaseUtil.GetTableName(dictionaryName);
        // The lock serializes all work on this client's connection, because the reader helpers
        // below take the client id rather than a reader object.
        lock (connectionsOdbc[id]) {
            try {
                HashSet<CAnchor> recordsInCache = new HashSet<CAnchor>();
                // QueryOnly, when set, is a ready-made subquery for the IN clause; otherwise the
                // block's parameter placeholders are used, bound through conditions.CurrentBlock.
                string query = string.Format("SELECT id, recordVersion FROM {0} WHERE id IN ({1})", tableName, string.IsNullOrEmpty(conditions.QueryOnly) ? conditions.CurrentParameters : conditions.QueryOnly);
                if (!string.IsNullOrEmpty(orderBy))
                    query += string.Format(" ORDER BY {0}", orderBy);
                List<CAnchor> recordsNotInCache = new List<CAnchor>();
                Dictionary<CAnchor, int> indexOfRecordWhichNotInCache = new Dictionary<CAnchor, int>();
                using (var reader = GetData(query, conditions.CurrentBlock, transaction, id)) {
                    int resultIndex = 0;
                    while (reader.Read()) {
                        CAnchor anchor = CAnchor.CreateNew(GetReaderString(0, id));
                        int version = GetReaderInt32WithCheckDBNull(1, id);
                        // The cache lookup includes the current recordVersion and
                        // connection-string hash, so a record changed in the database, or one read
                        // through a different connection string, does not count as cached.
                        RecordsCache.CachedRecordInfo cachedRecord = cache.Get(tableName, anchor, version, connectionsOdbc[id].connectionStringHash);
                        ConfigDBRecordBase refRecordBase;
                        // In identity-only mode a cached identity is enough; in full mode the
                        // cached XML must be present, so an entry cached earlier with identity
                        // only still counts as a miss here.
                        if (loadIdentityOnly) {
                            if (cachedRecord == null || cachedRecord.identity == null) {
                                refRecordBase = new ConfigDBRecordBase { Id = anchor, version = version, dictionary = dictionaryName };
                                // The miss keeps its position in recordsResult, so the second
                                // query can fill the placeholder in place. With ids A, B, C and
                                // only B cached, A maps to 0 and C to 2.
                                indexOfRecordWhichNotInCache[anchor] = resultIndex;
                                recordsNotInCache.Add(anchor);
                            } else {
                                refRecordBase = new ConfigDBRecordBase { Id = anchor, favorite = cachedRecord.isFavorite, version = version, dictionary = dictionaryName, xml = cachedRecord.identity, identity = cachedRecord.identity };
                                recordsInCache.Add(anchor);
                            }
                        }
                        else if (cachedRecord == null || cachedRecord.xmlData == null) {
                            refRecordBase = new ConfigDBRecordBase { Id = anchor, version = version, dictionary = dictionaryName };
                            indexOfRecordWhichNotInCache[anchor] = resultIndex;
                            recordsNotInCache.Add(anchor);
                        }
                        else {
                            refRecordBase = new ConfigDBRecordBase { Id = anchor, favorite = cachedRecord.isFavorite, version = version, xml = cachedRecord.xmlData, identity = cachedRecord.identity, dictionary = dictionaryName, creationDate = cachedRecord.creationDate };
                            recordsInCache.Add(anchor);
                        }
                        resultIndex++;
                        recordsResult.Add(refRecordBase);
                    }
                    // The client's reader is closed before the second query, which runs on the
                    // same client connection.
                    CloseReader(id);
                }
                if (recordsNotInCache.Count > 0) {
                    // An int.MaxValue limit puts every miss into a single block, so one MoveNext
                    // is enough to reach it.
                    WhereConditionsAndParameters conditionsAndParameters = new WhereConditionsAndParameters(recordsNotInCache, int.MaxValue);
                    conditionsAndParameters.MoveNext();
                    // Column order sets the ordinals read below: identityNode is 1, then favorite
                    // is 2 in identity-only mode, while in full mode xmlData is 2, favorite 3 and
                    // creationDate 4.
                    string columnsstr = loadIdentityOnly ? "id, identityNode, favorite, creationDate" : "id, identityNode, xmlData, favorite, creationDate";
                    query = string.Format("SELECT {0} FROM {1} WHERE id IN ({2})", columnsstr, tableName, conditionsAndParameters.CurrentParameters);
                    using (var reader = GetData(query, conditionsAndParameters.CurrentBlock, transaction, id)) {
                        // One 64 KB buffer is reused for the BLOB reads of every row in this
                        // result.
                        byte[] buffer = new byte[65535];
                        while (reader.Read()) {
                            CAnchor anchor = CAnchor.CreateNew(GetReaderString(0, id));
                            // Rows can come back in any order; the index map puts each one into
                            // its own placeholder, so the result order from the first query is
                            // kept.
                            ConfigDBRecordBase refRecordBase = recordsResult[indexOfRecordWhichNotInCache[anchor]];
                            if (loadIdentityOnly) {
                                refRecordBase.xml = refRecordBase.identity = GetReaderString(1, id);
                                refRecordBase.favorite = GetReaderInt32WithCheckDBNull(2, id) == 1;
                                // Identity-only entries are cached with null XML and
                                // DateTime.MinValue, so a later full load still treats them as
                                // misses and fetches the XML.
                                cache.Add(tableName, anchor, refRecordBase.identity, null, refRecordBase.favorite, refRecordBase.version, null, null, DateTime.MinValue, connectionsOdbc[id].connectionStringHash);
                            }
                            else {
                                refRecordBase.identity = GetReaderString(1, id);
                                refRecordBase.xml = GetIsWorkWithBlobs(id) ? GetBLOBAsString(2, id, buffer) : GetReaderString(2, id);
                                refRecordBase.favorite = GetReaderInt32WithCheckDBNull(3, id) == 1;
                                refRecordBase.creationDate = GetReaderStringAsDateTime(4, id);
                                // With BLOB storage the XML is already complete, so it is cached
                                // straight away; varchar values may still need their remainder and
                                // are cached after the reader is closed.
                                if (GetIsWorkWithBlobs(id))
                                    cache.Add(tableName, anchor, refRecordBase.identity, refRecordBase.xml, refRecordBase.favorite, refRecordBase.version, null, null, refRecordBase.creationDate, connectionsOdbc[id].connectionStringHash);
                            }
                        }
                        CloseReader(id);
                    }
                    // Runs only for varchar storage in full mode, once the second reader is
                    // closed, because LoadNodeVarchar issues its own query on the client's
                    // connection.
                    if (!GetIsWorkWithBlobs(id) && !loadIdentityOnly)
                        foreach (ConfigDBRecordBase refRecordBase in recordsResult)
                            if (!recordsInCache.Contains(refRecordBase.Id)) {
                                // A value exactly MaxVarCharPart long is taken as a cut-off first
                                // part, and the rest is appended from LoadNodeVarchar before the
                                // record is cached.
                                if (refRecordBase.xml != null && refRecordBase.xml.Length == DatabaseUtil.MaxVarCharPart)
                                    refRecordBase.xml += LoadNodeVarchar(tableName, refRecordBase.Id, id);
                                cache.Add(tableName, refRecordBase.Id, refRecordBase.identity, refRecordBase.xml, refRecordBase.favorite, refRecordBase.version, null, null, refRecordBase.creationDate, connectionsOdbc[id].connectionStringHash);
                            }
                }
            } catch (Exception ex) {
                Log.Write(ex);
                // Any failure discards the partial list, so callers see null rather than records
                // with unfilled placeholders.
                recordsResult = null;
            }
        }
        return recordsResult == null ? null : recordsResult.ToArray();
    }

    /// <summary>
    /// Same two-pass scheme as GetDictionaryRecordsFromServer, but it loads named columns instead
    /// of the XML; columnsString must list the same columns as columns, in the same order.
    /// </summary>
    ConfigDBRecordBase[] GetDictionaryRecordsFromServerNonXml(WhereConditionsAndParameters conditions, string columnsString, string orderBy, List<string> columns, string dictionaryName, Guid transaction, Guid id) {
        CheckConnectedClient(id);
        List<ConfigDBRecordBase> recordsResult = new List<ConfigDBRecordBase>(512);
        string tableName;
        lock (connectionsOdbc[id]) {
            tableName = DatabaseUtil.GetTableName(dictionaryName);
            try {
                HashSet<CAnchor> recordsInCache = new HashSet<CAnchor>();
                string query = string.Format("SELECT id, recordVersion FROM {0} WHERE id IN ({1})", tableName, string.IsNullOrEmpty(conditions.QueryOnly) ? conditions.CurrentParameters : conditions.QueryOnly);
                if (!string.IsNullOrEmpty(orderBy))
                    query += string.Format(" ORDER BY {0}", orderBy);
                List<CAnchor> recordsNotInCache = new List<CAnchor>();
                Dictionary<CAnchor, int> indexOfRecordWhichNotInCache = new Dictionary<CAnchor, int>();
                using (var reader = GetData(query, conditions.CurrentBlock, transaction, id)) {
                        int resultIndex = 0;
                        while (reader.Read()) {
                            CAnchor anchor = CAnchor.CreateNew(GetReaderString(0, id));
                            int version = GetReaderInt32WithCheckDBNull(1, id);
                            RecordsCache.CachedRecordInfo cachedRecord = cache.Get(tableName, anchor, version, connectionsOdbc[id].connectionStringHash);
                            ConfigDBRecordBase refRecordBase;
                            // A cache hit here needs cached column values; entries holding only
                            // identity or XML count as misses.
                            if (cachedRecord == null || cachedRecord.columns == null) {
                                refRecordBase = new ConfigDBRecordBase { Id = anchor, version = version, dictionary = dictionaryName };
                                // Unlike the XML path, this uses Add, so an id returned twice
                                // throws, and the catch below turns the whole call into a null
                                // result.
                                indexOfRecordWhichNotInCache.Add(anchor, resultIndex);
                                recordsNotInCache.Add(anchor);
                            }
                            else {
                                // The linked-record lists are copied into new lists, so changes to
                                // the returned record's lists do not alter the cached ones,
                                // although the records inside them are shared.
                                refRecordBase = new ConfigDBRecordBase { Id = anchor, favorite = cachedRecord.isFavorite, version = version, dictionary = dictionaryName,
                                linkedRecords = cachedRecord.linkedRecords == null ? null : new Dictionary<string, List<ConfigDBRecordBase>>(cachedRecord.linkedRecords.Count) };
                                if (cachedRecord.linkedRecords != null)
                                    foreach (var pair in cachedRecord.linkedRecords)
                                        refRecordBase.linkedRecords.Add(pair.Key, new List<ConfigDBRecordBase>(pair.Value));
                                Util.AddRange(refRecordBase.columns, cachedRecord.columns);
                                recordsInCache.Add(anchor);
                            }
                            resultIndex++;
                            recordsResult.Add(refRecordBase);
                        }
                        CloseReader(id);
                }
                if (recordsNotInCache.Count > 0) {
                    WhereConditionsAndParameters conditionsAndParameters = new WhereConditionsAndParameters(recordsNotInCache, int.MaxValue);
                    conditionsAndParameters.MoveNext();
                    // Without any named columns only the four fixed columns are selected, and the
                    // loop over columns below must then have nothing to read.
                    if (!string.IsNullOrEmpty(columnsString))
                        query = string.Format("SELECT id, identityNode, favorite, creationDate, {0} FROM {1} WHERE id IN ({2})", columnsString, tableName, conditionsAndParameters.CurrentParameters);
                    else
                        query = string.Format("SELECT id, identityNode, favorite, creationDate FROM {0} WHERE id IN ({1})", tableName, conditionsAndParameters.CurrentParameters);
                    // ORDER BY has no effect on the result here, because each row is placed by its
                    // index from the first pass.
                    if (!string.IsNullOrEmpty(orderBy))
                        query += string.Format(" ORDER BY {0}", orderBy);
                    using (var reader = GetData(query, conditionsAndParameters.CurrentBlock, transaction, id)) {
                        while (reader.Read()) {
                            CAnchor anchor = CAnchor.CreateNew(GetReaderString(0, id));
                            ConfigDBRecordBase refRecordBase = recordsResult[indexOfRecordWhichNotInCache[anchor]];
                            refRecordBase.identity = GetReaderString(1, id);
                            refRecordBase.favorite = GetReaderInt32WithCheckDBNull(2, id) == 1;
                            refRecordBase.creationDate = GetReaderStringAsDateTime(3, id);
                            // Ordinals 0 to 3 hold id, identityNode, favorite and creationDate, so
                            // the named columns start at 4 in the order of the columns list.
                            int startIndex = 4;
                            foreach (string columnName in columns) {
                                refRecordBase.columns[columnName] = GetReaderString(startIndex, id);
                                startIndex++;
                            }
                        }
                        CloseReader(id);
                    }
                    foreach (ConfigDBRecordBase refRecordBase in recordsResult)
                        if (!recordsInCache.Contains(refRecordBase.Id)) {
                            // Remainders are collected first and applied afterward, because
                            // assigning to refRecordBase.columns while enumerating it would make
                            // the enumerator throw.
                            Dictionary<string, StringBuilder> tempColumnsWithLongValues = new Dictionary<string, StringBuilder>();
                            foreach (KeyValuePair<string, string> columnWithValue in refRecordBase.columns)
                                if (columnWithValue.Value != null && columnWithValue.Value.Length == DatabaseUtil.MaxVarCharPart) {
                                    // A cut-off column value has its remainder read from the table
                                    // whose name DatabaseUtil derives from the column name, not
                                    // from the dictionary's table.
                                    tempColumnsWithLongValues.Add(columnWithValue.Key, LoadNodeVarchar(DatabaseUtil.GetTableName(columnWithValue.Key), refRecordBase.Id, id));
                                }
                            foreach (KeyValuePair<string, StringBuilder> tempPair in tempColumnsWithLongValues)
                                refRecordBase.columns[tempPair.Key] += tempPair.Value;
                            // Column entries are cached with null XML, together with their linked
                            // records, under the current version and connection-string hash.
                            cache.Add(tableName, refRecordBase.Id, refRecordBase.identity, null, refRecordBase.favorite, refRecordBase.version, refRecordBase.columns, refRecordBase.linkedRecords, refRecordBase.creationDate, connectionsOdbc[id].connectionStringHash);
                    }
                }
            } catch (Exception ex) {
                Log.Write(ex);
                recordsResult = null;
            }
        }
        return recordsResult == null ? null : recordsResult.ToArray();
    }

    #region Helpers

    /// <summary>
    /// Loads one page of a dictionary through GetRecordsIdsHelper, with optional date, user and
    /// column filters; on failure it logs and returns an empty array, never null.
    /// </summary>
    public ConfigDBRecordBase[] LoadDictionary(string nodeDictionaryName, DateTime? fromDate, DateTime? toDate, string user, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, bool loadIdentityOnly, List<string> columns, Guid clientId) {
        CheckConnectedClient(clientId);
        try {
            return GetRecordsIdsHelper(columns, nodeDictionaryName, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, loadIdentityOnly, dictionarySort, clientId);
        } catch (Exception ex) {
            Log.Write(ex);
        }
        return new ConfigDBRecordBase[0];
    }

    /// <summary>
    /// Runs LoadDictionary on a thread-pool thread and appends the result to the caller's list;
    /// readyEvent is the only completion signal, and failures are only logged.
    /// </summary>
    public void LoadDictionaryAsync(string nodeDictionaryName, DateTime? fromDate, DateTime? toDate, string user, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, bool loadIdentityOnly, List<string> columns, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent, Guid clientId) {
        ThreadPool.QueueUserWorkItem(delegate {
            try {
                records.AddRange(LoadDictionary(nodeDictionaryName, fromDate, toDate, user, pageNumber,
                                              numberOfRecordsForPage, dictionarySort, loadIdentityOnly,
                                              columns, clientId));
            }
            catch (System.Net.Sockets.SocketException ex) {
                try {
                    records.AddRange(LoadDictionary(nodeDictionaryName, fromDate, toDate, user, pageNumber,
                                                 numberOfRecordsForPage, dictionarySort, loadIdentityOnly,
                                              columns, clientId));
                }
                catch {
                    Log.Write(ex);
                }
            }
            catch (Exception ex) {
                Log.Write(ex);
            }
            finally {
                try {
                    readyEvent.Set();
                }
                catch {
                }
            }
        });
    }

    #endregion Helpers

    /// <summary>
    /// Loads the given anchors in blocks bounded by MaxSQLQueryLength and concatenates the results
    /// of each block; a block that returns null is skipped, but an exception clears everything
    /// already loaded.
    /// </summary>
    public List<ConfigDBRecordBase> LoadDictionaryByFilter(string nodeDictionaryName, List<CAnchor> filteredNodes, bool loadIdentityOnly, List<string> columns, Guid clientId) {
        CheckConnectedClient(clientId);
        List<ConfigDBRecordBase> records = new List<ConfigDBRecordBase>();
        try {
            // PostgreSQL and Oracle names go unquoted; other databases get square brackets, so two
            // columns become "[x], [y]", with x and y produced by GetColumnName.
            string format = (IsPostGre(clientId) || IsOracle(clientId)) ? "{0}" : "[{0}]";
            records = new List<ConfigDBRecordBase>(filteredNodes.Count);
            WhereConditionsAndParameters conditionsAndParameters = new WhereConditionsAndParameters(filteredNodes, MaxSQLQueryLength);
            while (conditionsAndParameters.MoveNext()) {
                ConfigDBRecordBase[] res;
                // Identity-only loads, XML storage and a null column list all take the XML path;
                // only a column load from column storage builds the column list.
                if (loadIdentityOnly || GetIsStoreAsXml(clientId) || columns == null)
                    res = GetDictionaryRecordsFromServer(conditionsAndParameters, null, loadIdentityOnly, nodeDictionaryName, Guid.Empty, clientId);
                else {
                    StringBuilder columnsString = new StringBuilder();
                    int i = 0;
                    foreach (string col in columns) {
                        columnsString.AppendFormat(format, DatabaseUtil.GetColumnName(col));
                        // The separator is added after every column but the last, so a single
                        // column yields "[x]" with no trailing comma.
                        if (i < columns.Count - 1)
                            columnsString.Append(", ");
                        i++;
                    }
                    res = GetDictionaryRecordsFromServerNonXml(conditionsAndParameters, columnsString.ToString(), null, columns, nodeDictionaryName, Guid.Empty, clientId);
                }
                if (res != null)
                    records.AddRange(res);
            }
        } catch (Exception ex) {
            Log.Write(ex);
            records.Clear();
        }
        return records;
    }

    /// <summary>
    /// Thread-pool twin of LoadDictionaryByFilter, with the same single retry on SocketException
    /// and the same event signalling.
    /// </summary>
    public void LoadDictionaryByFilterAsync(string nodeDictionaryName, List<CAnchor> filteredNodes, bool loadIdentityOnly, List<string> columns, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent, Guid clientId) {
        ThreadPool.QueueUserWorkItem(delegate {
            try {
                records.AddRange(LoadDictionaryByFilter(nodeDictionaryName, filteredNodes, loadIdentityOnly, columns, clientId));
            }
            catch (System.Net.Sockets.SocketException ex) {
                try {
                    records.AddRange(LoadDictionaryByFilter(nodeDictionaryName, filteredNodes, loadIdentityOnly, columns, clientId));
                }
                catch {
                    Log.Write(ex);
                }
            }
            catch (Exception ex) {
                Log.Write(ex);
            }
            finally {
                try {
                    readyEvent.Set();
                }
                catch {
                }
            }
        });
    }

    /// <summary>
    /// Returns just the anchors of one dictionary page, reading only the first column of the query
    /// that DatabaseUtil builds for the page, sort order and database kind.
    /// </summary>
    public List<CAnchor> GetDictionaryRecords(string dictionaryName, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, Guid clientId) {
        CheckConnectedClient(clientId);
        List<CAnchor> nodes = new List<CAnchor>();

        string tableName;
        string query;

        lock (connectionsOdbc[clientId]) {
            try {
                tableName = DatabaseUtil.GetTableName(dictionaryName);
                query = DatabaseUtil.GetShortQueryStringForLoadingDictionary(tableName, null, null, null,
                    pageNumber, numberOfRecordsForPage, dictionarySort,
                    IsOracle(clientId), IsMSAccess(clientId), true, true, null, false, false, true);
                using (var reader = GetData(query, Guid.Empty, clientId)) {
                    if (reader.HasRows) {
                        while (reader.Read()) {
                            nodes.Add(CAnchor.CreateNew(GetReaderString(0, clientId)));
                        }
                    }
                    CloseReader(clientId);
                }
            } catch (Exception ex) {
                Log.Write(ex);
                // On failure the list is emptied rather than returning part of a page.
                nodes.Clear();
            }
        }
        return nodes;
    }

    /// <summary>
    /// Thread-pool twin of GetDictionaryRecords, with the same retry and signalling pattern.
    /// </summary>
    public void GetDictionaryRecordsAsync(string dictionaryName, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, ListMarshalAsRef<CAnchor> records, EventWaitHandle readyEvent, Guid clientId) {
        ThreadPool.QueueUserWorkItem(delegate {
            try {
                records.AddRange(GetDictionaryRecords(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort, clientId));
            }
            catch (System.Net.Sockets.SocketException ex) {
                try {
                    records.AddRange(GetDictionaryRecords(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort, clientId));
                }
                catch {
                    Log.Write(ex);
                }
            }
            catch (Exception ex) {
                Log.Write(ex);
            }
            finally {
                try {
                    readyEvent.Set();
                }
                catch {
                }
            }
        });
    }

    /// <summary>
    /// Fetches a page in identity-only mode with no column, date or user filters.
    /// </summary>
    public List<ConfigDBRecordBase> GetDictionaryRecordsInfo(string dictionaryName, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, Guid clientId) {
        CheckConnectedClient(clientId);
        List<ConfigDBRecordBase> allRec = new List<ConfigDBRecordBase>();
        try {
            ConfigDBRecordBase[] result = GetRecordsIdsHelper(null, dictionaryName, null, null, null, pageNumber, numberOfRecordsForPage, true, dictionarySort, clientId);
            // If the helper returns null, the list constructor throws ArgumentNullException, which
            // the catch turns into an empty list.
            return new List<ConfigDBRecordBase>(result);
        } catch (Exception ex) {
            Log.Write(ex);
        }
        return allRec;
    }

    /// <summary>
    /// Thread-pool twin of the paged GetDictionaryRecordsInfo.
    /// </summary>
    public void GetDictionaryRecordsInfoAsync(string dictionaryName, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent, Guid clientId) {
        ThreadPool.QueueUserWorkItem(delegate {
            try {
                records.AddRange(GetDictionaryRecordsInfo(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort, clientId));
            }
            catch (System.Net.Sockets.SocketException ex) {
                try {
                    records.AddRange(GetDictionaryRecordsInfo(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort, clientId));
                }
                catch {
                    Log.Write(ex);
                }
            }
            catch (Exception ex) {
                Log.Write(ex);
            }
            finally {
                try {
                    readyEvent.Set();
                }
                catch {
                }
            }
        });
    }

    /// <summary>
    /// Reads only id and identityNode for the given anchors, block by block, straight from the
    /// database without using or filling the cache.
    /// </summary>
    public List<ConfigDBRecordBase> GetDictionaryRecordsInfo(string dictionaryName, List<CAnchor> filteredNodes, Guid clientId) {
        CheckConnectedClient(clientId);
        List<ConfigDBRecordBase> records = new List<ConfigDBRecordBase>(filteredNodes.Count);
        try {
            string tableName = DatabaseUtil.GetTableName(dictionaryName);
            WhereConditionsAndParameters conditionsAndParameters = new WhereConditionsAndParameters(filteredNodes, MaxSQLQueryLength);
            // The lock is held across all blocks, so no other work on this client's connection
            // runs between them.
            lock (connectionsOdbc[clientId]) {
            while (conditionsAndParameters.MoveNext()) {
                string query = string.Format("SELECT id, identityNode FROM {0} WHERE id IN ({1})", tableName, conditionsAndParameters.CurrentParameters);
                using (var reader = GetData(query, conditionsAndParameters.CurrentBlock, Guid.Empty, clientId)) {
                    try {
                        if (reader.HasRows) {
                            while (reader.Read()) {
                                ConfigDBRecordBase rb = new ConfigDBRecordBase {
                                    Id = CAnchor.CreateNew(GetReaderString(0, clientId)),
                                    identity = GetReaderString(1, clientId),
                                    dictionary = dictionaryName
                                };
                                records.Add(rb);
                            }
                        }
                    } finally {
                        // The reader is closed in finally, so a read error in one block does not
                        // leave the client's reader open.
                        CloseReader(clientId);
                    }
                }
            }
            }
        } catch (Exception ex) {
            Log.Write(ex);
            // Records from blocks that finished earlier are dropped, so the result is either
            // complete or empty.
            records.Clear();
        }
        return records;
    }

    /// <summary>
    /// Thread-pool twin of the filtered GetDictionaryRecordsInfo.
    /// </summary>
    public void GetDictionaryRecordsInfoAsync(string dictionaryName, List<CAnchor> filteredNodes, ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent, Guid clientId) {
        ThreadPool.QueueUserWorkItem(delegate {
            try {
                records.AddRange(GetDictionaryRecordsInfo(dictionaryName, filteredNodes, clientId));
            }
            catch (System.Net.Sockets.SocketException ex) {
                try {
                    records.AddRange(GetDictionaryRecordsInfo(dictionaryName, filteredNodes, clientId));
                }
                catch {
                    Log.Write(ex);
                }
            }
            catch (Exception ex) {
                Log.Write(ex);
            }
            finally {
                try {
                    readyEvent.Set();
                }
                catch {
                }
            }
        });
    }

    /// <summary>
    /// Reads the XML at the given ordinal of the client's current row, from a BLOB or as varchar,
    /// and completes a cut-off varchar value with LoadNodeVarchar.
    /// </summary>
    private string LoadXmlDataHelper(string tableName, CAnchor id, int ordinal, Guid clientId) {
        if (GetIsWorkWithBlobs(clientId)) {
            return GetBLOBAsString(ordinal, clientId, null);
        } else {
            StringBuilder builder = new StringBuilder(GetReaderString(ordinal, clientId));
            if (builder.Length == DatabaseUtil.MaxVarCharPart) {
                // The client's reader is closed before the remainder is loaded on the same
                // connection, so after a long value the caller can no longer read from that row.
                CloseReader(clientId);
                builder.Append(LoadNodeVarchar(tableName, id, clientId));
            }
            return builder.ToString();
        }
    }

    #endregion Dictionary
}
