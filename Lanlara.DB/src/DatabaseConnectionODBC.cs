/*
 * Loads dictionary records, keyed by CAnchor ids, through an ODBC connection, and derives from
 * MarshalByRefObject so it can be used across remoting boundaries. Open keeps the connection
 * string and its hash, opens the OdbcConnection and loads the schema; Close stops the change-event
 * thread, empties the event queue and drops the connection; Reopen runs the two in turn. The table
 * loaders work in two phases: first they read id and recordVersion for the requested ids, take
 * rows whose version matches the shared records cache, then fetch the rest in a second query and
 * write them back to the cache under the connection-string hash. The dictionary loaders catch and
 * log exceptions and return empty or null results instead. Each Async variant runs its loader on
 * the thread pool or inline, depending on AllowAsync, and sets the ready event in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;

using System.Data.Odbc;
using System.Runtime.InteropServices;

using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Text;
using System.Threading;

using Microsoft.Win32;


using System.Xml.Schema;

using Lanlara.LogRoute;

using Lanlara.Xml;

namespace Lanlara.DB
{
  public partial class DatabaseConnectionODBC : MarshalByRefObject, IDisposable
  {
    /// <summary>
    /// Handlers are attached through SubscribeToChangeEvents and removed through
    /// UnsubscribeChangeEvents; the event is private, so outside code can only reach it through
    /// those two methods.
    /// </summary>
    private event DatabaseConnection.RecordsChangedExHandler RecordsChangedExByODBC;

    /// <summary>
    /// A fresh Guid per instance, written into the open and close log lines so both entries of one
    /// connection object can be matched.
    /// </summary>
    private readonly Guid connectionId = Guid.NewGuid();
    /// <summary>
    /// Close empties this queue after the worker thread has been joined, so no queued notification
    /// is kept past Close.
    /// </summary>
    private readonly ConcurrentQueue<RecordChangedHandlerArgs> changeEventsQueue = new ConcurrentQueue<RecordChangedHandlerArgs>();
    /// <summary>
    /// Manual reset: once Close sets it, every waiter sees it as signalled until Reset is called.
    /// </summary>
    private readonly EventWaitHandle stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
    /// <summary>
    /// Transactions keyed by the Guid that callers pass to the loaders; the filter and page loaders
    /// here pass Guid.Empty.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DbTransaction> transactions = new ConcurrentDictionary<Guid, DbTransaction>();

    private string connectionString;
    /// <summary>
    /// Passed to every cache.Get and cache.Add, so cached records are scoped to this connection
    /// string. Two instances opened with the identical string share entries. Close sets it back to
    /// 0.
    /// </summary>
    private int connectionStringHash;
    private string dsnName;
    private DbDataReader dataReader;
    private OdbcConnection connectionOdbc;

    /// <summary>
    /// Created by the first SubscribeToChangeEvents call, then joined and cleared by Close.
    /// </summary>
    private Thread changeEventsThread;
    private XmlSchema schema;

    #region Construction, destruction, lifetime routine

    /// <summary>
    /// Sets the default feature flags. AllowAsync starts false, so every Async method runs its
    /// loader inline until the flag is changed.
    /// </summary>
    public DatabaseConnectionODBC()
    {
      IsWorkWithBlobs = true;
      IsUseRecordsCache = true;
      IsZipXmlData = false;
      RecordsCacheSize = 64000;
      // MaxSQLQueryLength is the block limit given to WhereConditionsAndParameters when the filter
      // loaders split a list of ids into several IN queries.
      MaxSQLQueryLength = 1024;
      IsUseSinglePageQuery = false;
      IsStoreAsXml = true;
      IsSaveBothXmlNonXml = false;
      IsUseCachingLinkedRecords = false;
      AllowAsync = false;
      IsUseMultiInsert = true;
      SaveAllAsOneTransaction = true;
      stopEvent.Reset();
    }

    /// <summary>
    /// mdbPath is used unchanged as the full ODBC connection string. The result is true only if
    /// opening and schema loading both succeed. Any exception is logged, not rethrown.
    /// </summary>
    public bool Open(string mdbPath)
    {
      var result = true;
      try
      {
        #region common connection

          connectionString = mdbPath;
        // The hash is taken from the exact string, so two strings that differ only in spacing or
        // key order get separate cache partitions.
        connectionStringHash = connectionString.GetHashCode();

        dsnName = DatabaseUtil.GetDSN(connectionString);

        connectionOdbc = new OdbcConnection {ConnectionString = connectionString};
        connectionOdbc.Open();

        // With blobs off, xmlData is read as an ordinary string, and values cut off at
        // DatabaseUtil.MaxVarCharPart are completed later through LoadNodeVarchar.
        if (IsOracle)
          IsWorkWithBlobs = false;

        #endregion

        // загружаем информацию об узлах и схему
        // The schema is loaded right after the connection opens; if this fails the method still
        // returns false, but the connection stays open.
        schema = DatabaseUtil.LoadSchema(LoadSchemaAsString(false));

        // The X8 format prints the hash as eight hex digits; for example, 255 is logged as
        // 0x000000FF.
        Log.Write(string.Format("ODBC connection open: {0} ('{1}'), hash: 0x{2:X8}", connectionId, DriverName, connectionStringHash), Log.LogLevel.High);
      }
      catch (Exception ex)
      {
        Log.Write(ex);
        result = false;
      }
      return result;
    }

    /// <summary>
    /// The order is: signal stop, join the worker, drain the queue, close the reader, close the
    /// connection, then clear the identity fields. Joining first means the worker thread has ended
    /// before the queue is emptied.
    /// </summary>
    public void Close()
    {
      stopEvent.Set();

      if (changeEventsThread != null)
      {
        // Join has no timeout, so Close blocks for as long as the worker thread keeps running.
        changeEventsThread.Join();
        changeEventsThread = null;
      }
      RecordChangedHandlerArgs notificationEvent;
      while (!changeEventsQueue.IsEmpty)
        changeEventsQueue.TryDequeue(out notificationEvent);

      try
      {
        // Kept in its own try block so that a failure while closing the reader is only logged and
        // the connection below is still closed.
        CloseReader();
      }
      catch (Exception ex)
      {
        Log.Write(ex);
      }

      // The null check lets Close run before Open or a second time, as happens when Dispose
      // follows an explicit Close.
      if (connectionOdbc != null)
        connectionOdbc.Close();
      connectionOdbc = null;

      connectionString = null;
      connectionStringHash = 0;
      dsnName = null;

      Log.Write(string.Format("ODBC connection close: {0}", connectionId), Log.LogLevel.High);
    }

    /// <summary>
    /// The string is saved first because Close sets connectionString to null. If Open then fails,
    /// Reopen returns false and leaves the instance closed.
    /// </summary>
    public bool Reopen()
    {
      var savedConnectionString = connectionString;
      Close();
      return Open(savedConnectionString);
    }

    /// <summary>
    /// The worker thread starts once per open session and receives this instance as its start
    /// argument. A null handler still starts the thread but adds nothing to the event.
    /// </summary>
    public void SubscribeToChangeEvents(DatabaseConnection.RecordsChangedExHandler recordsChangedExByODBC)
    {
      if (changeEventsThread == null)
      {
        changeEventsThread = new Thread(ChangeEventsThreadFunc) {Name = "DatabaseConnectionODBC::ChangeEventsThread"};
        changeEventsThread.Start(this);
      }
      if (recordsChangedExByODBC != null)
        RecordsChangedExByODBC += recordsChangedExByODBC;
    }

    /// <summary>
    /// Removing the last handler does not stop the worker thread; only Close does.
    /// </summary>
    public void UnsubscribeChangeEvents(DatabaseConnection.RecordsChangedExHandler recordsChangedExByODBC)
    {
      if (recordsChangedExByODBC != null)
        RecordsChangedExByODBC -= recordsChangedExByODBC;
    }

    public void Dispose()
    {
      Close();
    }

    #endregion

    #region Table loading routine

    /// <summary>
    /// Records come back in the order of the first query, including orderBy. Trace: ids A, B, C
    /// where only B is cached at its current version. The first pass builds result [A, B, C],
    /// idsToLoad [A, C] and idsToIndex {A:0, C:2}. The second query then fills result[0] and
    /// result[2] in place. Returns null on any failure.
    /// </summary>
    private ConfigDBRecordBase[] GetDictionaryRecordsFromDatabase(WhereConditionsAndParameters conditions, string orderBy, bool loadIdentityOnly, string dictionaryName, Guid transaction)
    {
      var result = new List<ConfigDBRecordBase>(512);
      string tableName = DatabaseUtil.GetTableName(dictionaryName);

      try
      {
        // Holds the ids served from the cache, so the non-blob pass below completes and re-caches
        // only rows that were freshly read.
        var notLoadedIds = new HashSet<CAnchor>();

        // загружаем список идентификаторов записей с классом
        string query = string.Format("SELECT id, recordVersion FROM {0} WHERE id IN ({1})", tableName, string.IsNullOrEmpty(conditions.QueryOnly) ? conditions.CurrentParameters : conditions.QueryOnly);

        // orderBy is appended to the SQL text exactly as given.
        if (!string.IsNullOrEmpty(orderBy))
          query += string.Format(" ORDER BY {0}", orderBy);

        var idsToLoad = new List<CAnchor>();
        var idsToIndex = new Dictionary<CAnchor, int>();

        using (DbDataReader reader = GetData(query, conditions.CurrentBlock, transaction))
        {
          int i = 0;
          while (reader.Read())
          {
            // читаем идентификатор записи
              CAnchor id = CAnchor.CreateNew(GetReaderString(0));

            // читаем версию записи
            int version = GetReaderInt32WithCheckDBNull(1);

            ConfigDBRecordBase record;
            // The current version and the connection hash are passed so that a hit means the
            // cached copy matches the row just read.
            RecordsCache.CachedRecordInfo cachedRecord = cache.Get(tableName, id, version, connectionStringHash);

            if (loadIdentityOnly)
            {
              // Identity-only mode needs only the cached identity, while full mode also needs
              // xmlData. An entry cached by an identity-only load, which has null xmlData,
              // therefore counts as a miss for a full load.
              if (cachedRecord == null || cachedRecord.identity == null)
              {
                // запись не в кеше или версия не совпадает с текущей
                record = new ConfigDBRecordBase
                             {
                               Id = id,
                               version = version,
                               dictionary = dictionaryName
                             };

                // The indexer keeps the last position for a repeated id. The NonXml loader uses
                // Add instead, which throws on a repeat and makes that loader return null.
                idsToIndex[id] = i;
                idsToLoad.Add(id);
              }
              else
              {
                // запись в кеше и ее версия совпадает с текущей
                record = new ConfigDBRecordBase
                             {
                               Id = id,
                               favorite = cachedRecord.isFavorite,
                               version = version,
                               dictionary = dictionaryName,
                               xml = cachedRecord.identity,
                               identity = cachedRecord.identity
                             };
                // In identity-only mode the record's xml is set to the identity text, matching
                // what the second phase does for freshly read rows.
                notLoadedIds.Add(id);
              }
            }
            else
            {
              if (cachedRecord == null || cachedRecord.xmlData == null)
              {
                // запись не в кеше или версия не совпадает с текущей
                record = new ConfigDBRecordBase
                  {
                    Id = id,
                    version = version,
                    dictionary = dictionaryName
                  };

                idsToIndex[id] = i;
                idsToLoad.Add(id);
              }
              else
              {
                // запись в кеше и ее версия совпадает с текущей
                record = new ConfigDBRecordBase
                  {
                    Id = id,
                    favorite = cachedRecord.isFavorite,
                    version = version,
                    xml = cachedRecord.xmlData,
                    dictionary = dictionaryName,
                    identity = cachedRecord.identity,
                    creationDate = cachedRecord.creationDate
                  };
                notLoadedIds.Add(id);
              }
            }

            // i is advanced once for each record added, so it always equals that record's index in
            // result.
            i++;

            result.Add(record);
          }
          CloseReader();
        }

        if (idsToLoad.Count > 0)
        {
          // Only one MoveNext call is made, so this query covers the first block of ids. The limit
          // passed here is int.MaxValue, not MaxSQLQueryLength.
          WhereConditionsAndParameters conditionsForLoading = new WhereConditionsAndParameters(idsToLoad, int.MaxValue);
          conditionsForLoading.MoveNext();

          // грузим загружаемые записи целиком, чтобы максимально сократить количество запросов к БД
          string nodeColumns = loadIdentityOnly
            ? "id, identityNode, favorite"
            : "id, identityNode, xmlData, favorite, creationDate";

          // No ORDER BY is needed here, because each row is placed back into result through
          // idsToIndex and not by its position in this query.
          query = string.Format("SELECT {0} FROM {1} WHERE id IN ({2})", nodeColumns, tableName, conditionsForLoading.CurrentParameters);

          using (var reader = GetData(query, conditionsForLoading.CurrentBlock, transaction))
          {
            // A 65535-byte buffer is shared by every GetBLOBAsString call in this loop, instead of
            // one allocation per row.
            var buffer = new byte[0xFFFF];
            while (reader.Read())
            {
              // читаем идентификатор записи
                CAnchor id = CAnchor.CreateNew(GetReaderString(0));

              // после загрузки узла, записываем загруженные данные в запись
              ConfigDBRecordBase record = result[idsToIndex[id]];

              // в случае loadIdentityOnly xml запись содержит только узел.
              if (loadIdentityOnly)
              {
                // Cached with null xmlData, which is why a later full load of the same version
                // treats this entry as a miss.
                record.xml = record.identity = GetReaderString(1);
                // favorite is stored as an integer, and only 1 means true; any other value, such
                // as 0 or 2, gives false.
                record.favorite = (GetReaderInt32WithCheckDBNull(2) == 1);
                cache.Add(tableName, id, record.identity, null, record.favorite, record.version, null, null, DateTime.MinValue, connectionStringHash);
              }
              else
              {
                record.identity = GetReaderString(1);
                // Without blob support, the string read here may be cut off at
                // DatabaseUtil.MaxVarCharPart; the block below completes it.
                record.xml = (IsWorkWithBlobs ? GetBLOBAsString(2, buffer) : GetReaderString(2));
                record.favorite = (GetReaderInt32WithCheckDBNull(3) == 1);
                record.creationDate = GetReaderStringAsDateTime(4);

                // обрезанные nvarchar записывать в кеш не будем (flag: IsWorkWithBlobs == false)
                if (IsWorkWithBlobs)
                  cache.Add(tableName, id, record.identity, record.xml, record.favorite, record.version, null, null, record.creationDate, connectionStringHash);
              }
            }
            CloseReader();
          }

          // если нужно выгрузить только часть словаря и не нужны BLOB-поля, то нужно будет загрузить отдельно
          if (!IsWorkWithBlobs && !loadIdentityOnly)
          {
            // Runs only in non-blob full mode. Each freshly read record whose xml length equals
            // DatabaseUtil.MaxVarCharPart exactly is treated as cut off, gets its tail from
            // LoadNodeVarchar, and is cached after that. A value that is naturally exactly that
            // long also triggers a tail load.
            foreach (var record in result)
              // если записи не входили в notLoadedIds, значит она свежая загруженная и сразу же сохраняем её в кеше
              if (!notLoadedIds.Contains(record.Id))
              {
                if (record.xml != null && record.xml.Length == DatabaseUtil.MaxVarCharPart)
                  record.xml += LoadNodeVarchar(tableName, record.Id);
                cache.Add(tableName, record.Id, record.identity, record.xml, record.favorite, record.version, null, null, record.creationDate, connectionStringHash);
              }
          }
        }
      }
      catch (Exception ex)
      {
        // Returning null lets LoadDictionaryByFilter skip this block and keep the records of the
        // other blocks.
        Log.Write(ex);
        result = null;
      }

      return result == null ? null : result.ToArray();
    }

    // загружает кусок словаря целиком (ордер)
    private ConfigDBRecordBase[] GetDictionaryRecordsFromDatabaseNonXml(WhereConditionsAndParameters conditions, string columnsString, string orderBy, List<string> columns, string dictionaryName, Guid transaction)
    {
      // Follows the same two-phase scheme as GetDictionaryRecordsFromDatabase. Here a cache hit
      // requires a cached column map, and the second query reads the requested columns into
      // record.columns instead of xmlData.
      var result = new List<ConfigDBRecordBase>(512);
      string tableName = DatabaseUtil.GetTableName(dictionaryName);

      try
      {
        // запоминаем, все ли записи прочитались из кэша
        var notLoadedIds = new HashSet<CAnchor>();

        // загружаем список идентификаторов записей с классом
        string query = string.Format("SELECT id, recordVersion FROM {0} WHERE id IN ({1})", tableName, string.IsNullOrEmpty(conditions.QueryOnly) ? conditions.CurrentParameters : conditions.QueryOnly);
        if (!string.IsNullOrEmpty(orderBy))
          query += string.Format(" ORDER BY {0}", orderBy);

        // массив записей на загрузку узлов
        var idsToLoad = new List<CAnchor>();

        // идентификаторы записей в словаре, нужны для быстрого доступа к записям при загрузке узлов (с самого начала в этом словаре пусто)
        var idsToIndex = new Dictionary<CAnchor, int>();

        using (DbDataReader reader = GetData(query, conditions.CurrentBlock, transaction))
        {
          int i = 0;
          while (reader.Read())
          {
            // читаем идентификатор записи
              CAnchor id = CAnchor.CreateNew(GetReaderString(0));

            // читаем версию записи
            int version = GetReaderInt32WithCheckDBNull(1);

            // пытаемся прочитать из кэша, если версии в кэше и в БД разнятся, то грузим заново
            RecordsCache.CachedRecordInfo cachedRecord = cache.Get(tableName, id, version, connectionStringHash);
            ConfigDBRecordBase record;

            // An entry cached by the XML loader has no columns, so it counts as a miss here even
            // when its version matches.
            if (cachedRecord == null || cachedRecord.columns == null)
            {
              // запись не в кеше или в кеше нет колонок
              record = new ConfigDBRecordBase {Id = id, version = version, dictionary = dictionaryName};
              // Add throws on an id the first query returned twice; the catch below then turns the
              // whole result into null.
              idsToIndex.Add(id, i);

              // добавляем id записи в массив записей на загрузку, для последующей загрузки информации
              idsToLoad.Add(id);
            }
            else
            {
              // запись в кеше и ее версия совпадает с текущей
              record = new ConfigDBRecordBase
                         {
                           Id = id,
                           favorite = cachedRecord.isFavorite,
                           version = version,
                           dictionary = dictionaryName,
                           identity = cachedRecord.identity,
                           creationDate = cachedRecord.creationDate,
                           linkedRecords = cachedRecord.linkedRecords != null ? new Dictionary<string, List<ConfigDBRecordBase>>(cachedRecord.linkedRecords.Count) : null
                         };

              // The dictionary and each list are copied, so adding to or removing from the
              // record's linked lists does not change the cache entry. The linked records inside
              // the lists are not copied.
              if (cachedRecord.linkedRecords != null)
                foreach (var kvp in cachedRecord.linkedRecords)
                  record.linkedRecords.Add(kvp.Key, new List<ConfigDBRecordBase>(kvp.Value));

              // Cached values are copied into the record's own column map rather than sharing the
              // cache's map.
              Util.AddRange(record.columns, cachedRecord.columns);
              notLoadedIds.Add(id);
            }

            i++;

            result.Add(record);
          }
          CloseReader();
        }

        if (idsToLoad.Count > 0)
        {
          // если в result имеется хоть один не загруженный из кэша, грузим его со всеми столбцами
          WhereConditionsAndParameters conditionsForLoading = new WhereConditionsAndParameters(idsToLoad, int.MaxValue);
          conditionsForLoading.MoveNext();

          // The order of names in columnsString must match the columns list, because values are
          // read by position from ordinal 4 onward. For example, with columns ["a", "b"], "a" is
          // read from ordinal 4 and "b" from ordinal 5.
          if (!string.IsNullOrEmpty(columnsString))
            query = string.Format("SELECT id, identityNode, favorite, creationDate, {0} FROM {1} WHERE id IN ({2})", columnsString, tableName, conditionsForLoading.CurrentParameters);
          else
            query = string.Format("SELECT id, identityNode, favorite, creationDate FROM {0} WHERE id IN ({1})", tableName, conditionsForLoading.CurrentParameters);

          if (!string.IsNullOrEmpty(orderBy))
            query += string.Format(" ORDER BY {0}", orderBy);

          using (var reader = GetData(query, conditionsForLoading.CurrentBlock, transaction))
          {
            while (reader.Read())
            {
              // читаем идентификатор записи
                CAnchor id = CAnchor.CreateNew(GetReaderString(0));

              // после загрузки узла, записываем загруженные данные в запись
              ConfigDBRecordBase record = result[idsToIndex[id]];

              record.identity = GetReaderString(1);
              record.favorite = (GetReaderInt32WithCheckDBNull(2) == 1);
              record.creationDate = GetReaderStringAsDateTime(3);

              // Ordinals 0 to 3 hold id, identityNode, favorite and creationDate, so the first
              // requested column is at ordinal 4.
              int k = 4;
              foreach (string column in columns)
              {
                record.columns[column] = GetReaderString(k);

                ++k;
              }
            }
            CloseReader();
          }

          // Only freshly read records are completed and cached. Records served from the cache
          // already hold full values.
          foreach (var record in result)
            // если записи не входили в notLoadedIds, значит она свежая загруженная и сразу же сохраняем её в кеше
            if (!notLoadedIds.Contains(record.Id))
            {
              // Tails are gathered in a separate dictionary and applied afterwards, because
              // changing record.columns while enumerating it would throw.
              var columnTails = new Dictionary<string, StringBuilder>();
              foreach (var column in record.columns)
                if (column.Value != null && column.Value.Length == DatabaseUtil.MaxVarCharPart) // varchar
                  columnTails.Add(column.Key, LoadNodeVarchar(DatabaseUtil.GetTableName(column.Key), record.Id));

              foreach (var kvp in columnTails)
                record.columns[kvp.Key] += kvp.Value;

              // Cached with null xmlData and with the column map, which is the form the cache
              // check above looks for.
              cache.Add(tableName, record.Id, record.identity, null, record.favorite, record.version, record.columns, record.linkedRecords, record.creationDate, connectionStringHash);
            }
        }
      }
      catch (Exception ex)
      {
        Log.Write(ex);
        result = null;
      }
      return result == null ? null : result.ToArray();
    }

    #endregion Table loading routine

    #region Loading from db

    /// <summary>
    /// Any exception is logged and an empty array is returned, so a failed load looks the same as
    /// an empty page to the caller.
    /// </summary>
    public ConfigDBRecordBase[] LoadDictionary(string nodeDictionaryName, DateTime? fromDate, DateTime? toDate,
                                               string user, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, bool loadIdentityOnly, List<string> columns)
    {
      try
      {
        return GetRecordsIdsHelper(columns, nodeDictionaryName, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, loadIdentityOnly, dictionarySort);
      }
      catch (Exception ex)
      {
        Log.Write(ex);
      }
      return new ConfigDBRecordBase[0];
    }

    /// <summary>
    /// Passes null columns, which selects the XML path.
    /// </summary>
    public void LoadDictionaryAsync(string nodeDictionaryName, DateTime? fromDate, DateTime? toDate,
                                    string user, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, bool loadIdentityOnly,
                                    ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
    {
      LoadDictionaryAsync(nodeDictionaryName, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, loadIdentityOnly, null, records, readyEvent);
    }

    /// <summary>
    /// records is filled and readyEvent is set in either mode. Exceptions from the loader are
    /// logged, and a failure of Set itself is ignored, so a waiter never gets an error from here.
    /// When AllowAsync is false, the call returns only after loading finishes.
    /// </summary>
    public void LoadDictionaryAsync(string nodeDictionaryName, DateTime? fromDate, DateTime? toDate,
                                    string user, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort, bool loadIdentityOnly, List<string> columns,
                                    ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
    {
      if (AllowAsync)
        ThreadPool.QueueUserWorkItem((e) =>
                                  {
                                    try
                                    {
                                      try
                                      {
                                        records.AddRange(LoadDictionary(nodeDictionaryName, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, loadIdentityOnly, columns));
                                      }
                                      catch (Exception ex)
                                      {
                                        Log.Write(ex);
                                      }
                                    }
                                    finally
                                    {
                                      try
                                      {
                                        readyEvent.Set();
                                      }
                                      catch
                                      {
                                        // ignored
                                      }
                                    }
                                  });
      else
      {
        try
        {
          try
          {
            records.AddRange(LoadDictionary(nodeDictionaryName, fromDate, toDate, user, pageNumber, numberOfRecordsForPage, dictionarySort, loadIdentityOnly, columns));
          }
          catch (Exception ex)
          {
            Log.Write(ex);
          }
        }
        finally
        {
          try
          {
            readyEvent.Set();
          }
          catch
          {
            // ignored
          }
        }
      }
    }

    /// <summary>
    /// filteredNodes is split into id blocks no longer than MaxSQLQueryLength, with one loader call
    /// per block, and the results are concatenated. The XML loader is used when loading identity
    /// only, when IsStoreAsXml is set, or when no columns are given.
    /// </summary>
    public List<ConfigDBRecordBase> LoadDictionaryByFilter(string nodeDictionaryName, List<CAnchor> filteredNodes, bool loadIdentityOnly, List<string> columns)
    {
      var result = new List<ConfigDBRecordBase>();
      try
      {
        // PostgreSQL and Oracle get bare column names; other drivers get them in square brackets,
        // so a name x from GetColumnName becomes [x].
        string columnPattern = IsPostGre || IsOracle ? "{0}" : "[{0}]";
        result = new List<ConfigDBRecordBase>(filteredNodes.Count);

        WhereConditionsAndParameters conditions = new WhereConditionsAndParameters(filteredNodes, MaxSQLQueryLength);

        while(conditions.MoveNext())
        {
          ConfigDBRecordBase[] toAdd;
          if (loadIdentityOnly || IsStoreAsXml || columns == null)
            toAdd = GetDictionaryRecordsFromDatabase(conditions, null, loadIdentityOnly, nodeDictionaryName, Guid.Empty);
          else
          {
            var sb = new StringBuilder();

            // Joins the columns with ", " and adds no separator after the last, so three columns
            // give "[a], [b], [c]".
            int i = 0;
            foreach (string c in columns)
            {
              sb.AppendFormat(columnPattern, DatabaseUtil.GetColumnName(c));

              if (i < columns.Count - 1)
                sb.Append(", ");

              ++i;
            }

            toAdd = GetDictionaryRecordsFromDatabaseNonXml(conditions, sb.ToString(), null, columns, nodeDictionaryName, Guid.Empty);
          }

          // A block whose loader failed returns null and is skipped, so its records are missing
          // while the other blocks' records are kept.
          if (toAdd != null)
            result.AddRange(toAdd);
        }
      }
      catch (Exception ex)
      {
        Log.Write(ex);
        // Any exception, including a null filteredNodes list, yields an empty list.
        result.Clear();
      }
      return result;
    }

    public void LoadDictionaryByFilterAsync(string nodeDictionaryName, List<CAnchor> filteredNodes, bool loadIdentityOnly,
                                            ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
    {
      LoadDictionaryByFilterAsync(nodeDictionaryName, filteredNodes, loadIdentityOnly, null, records, readyEvent);
    }

    public void LoadDictionaryByFilterAsync(string nodeDictionaryName, List<CAnchor> filteredNodes, bool loadIdentityOnly, List<string> columns,
                                            ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
    {
      if (AllowAsync)
        ThreadPool.QueueUserWorkItem((e) =>
                                  {
                                    try
                                    {
                                      try
                                      {
                                        records.AddRange(LoadDictionaryByFilter(nodeDictionaryName, filteredNodes, loadIdentityOnly, columns));
                                      }
                                      catch (Exception ex)
                                      {
                                        Log.Write(ex);
                                      }
                                    }
                                    finally
                                    {
                                      try
                                      {
                                        readyEvent.Set();
                                      }
                                      catch
                                      {
                                        // ignored
                                      }
                                    }
                                  });
      else
      {
        try
        {
          try
          {
            records.AddRange(LoadDictionaryByFilter(nodeDictionaryName, filteredNodes, loadIdentityOnly, columns));
          }
          catch (Exception ex)
          {
            Log.Write(ex);
          }
        }
        finally
        {
          try
          {
            readyEvent.Set();
          }
          catch
          {
            // ignored
          }
        }
      }
    }

    /// <summary>
    /// Returns only the ids of one page. The query built by DatabaseUtil is expected to return the
    /// id in the first column.
    /// </summary>
    public List<CAnchor> GetDictionaryRecords(string dictionaryName, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort)
    {
      var result = new List<CAnchor>();
      try
      {
        string tableName = DatabaseUtil.GetTableName(dictionaryName);
        string query = DatabaseUtil.GetShortQueryStringForLoadingDictionary(tableName, null, null, null, pageNumber, numberOfRecordsForPage, dictionarySort, IsOracle, IsMSAccess, true, true, null, false, false, true);

        using (DbDataReader reader = GetData(query, Guid.Empty))
        {
          // If there are no rows, nothing is read and an empty list is returned.
          if (reader.HasRows)
            while (reader.Read())
              result.Add(CAnchor.CreateNew(GetReaderString(0)));
          CloseReader();
        }
      }
      catch (Exception ex)
      {
        Log.Write(ex);
        result.Clear();
      }
      return result;
    }

    public void GetDictionaryRecordsAsync(string dictionaryName, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort,
                                          ListMarshalAsRef<CAnchor> records, EventWaitHandle readyEvent)
    {
      if (AllowAsync)
        ThreadPool.QueueUserWorkItem((obj) =>
                                  {
                                    try
                                    {
                                      try
                                      {
                                        records.AddRange(GetDictionaryRecords(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort));
                                      }
                                      catch (Exception ex)
                                      {
                                        Log.Write(ex);
                                      }
                                    }
                                    finally
                                    {
                                      try
                                      {
                                        readyEvent.Set();
                                      }
                                      catch
                                      {
                                        // ignored
                                      }
                                    }
                                  });
      else
      {
        try
        {
          try
          {
            records.AddRange(GetDictionaryRecords(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort));
          }
          catch (Exception ex)
          {
            Log.Write(ex);
          }
        }
        finally
        {
          try
          {
            readyEvent.Set();
          }
          catch
          {
            // ignored
          }
        }
      }
    }

    /// <summary>
    /// Loads the page in identity-only mode with no date, user or column filters, and copies the
    /// result into a new list. Any exception gives an empty list.
    /// </summary>
    public List<ConfigDBRecordBase> GetDictionaryRecordsInfo(string dictionaryName, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort)
    {
      try
      {
        var records = GetRecordsIdsHelper(null, dictionaryName, null, null, null, pageNumber, numberOfRecordsForPage, true, dictionarySort);

        return new List<ConfigDBRecordBase>(records);
      }
      catch (Exception ex)
      {
        Log.Write(ex);
      }
      return new List<ConfigDBRecordBase>();
    }

    public void GetDictionaryRecordsInfoAsync(string dictionaryName, int pageNumber, int numberOfRecordsForPage, DictionarySortType dictionarySort,
                                              ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
    {
      if (AllowAsync)
        ThreadPool.QueueUserWorkItem((obj) =>
        {
          try
          {
            try
            {
              records.AddRange(GetDictionaryRecordsInfo(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort));
            }
            catch (Exception ex)
            {
              Log.Write(ex);
            }
          }
          finally
          {
            try
            {
              readyEvent.Set();
            }
            catch
            {
              // ignored
            }
          }
        });
      else
      {
        try
        {
          try
          {
            records.AddRange(GetDictionaryRecordsInfo(dictionaryName, pageNumber, numberOfRecordsForPage, dictionarySort));
          }
          catch (Exception ex)
          {
            Log.Write(ex);
          }
        }
        finally
        {
          try
          {
            readyEvent.Set();
          }
          catch
          {
            // ignored
          }
        }
      }
    }

    /// <summary>
    /// filteredNodes.Count is read before the try block, so a null list throws to the caller here
    /// instead of producing an empty list.
    /// </summary>
    public List<ConfigDBRecordBase> GetDictionaryRecordsInfo(string dictionaryName, List<CAnchor> filteredNodes)
    {
      var result = new List<ConfigDBRecordBase>(filteredNodes.Count);
      try
      {
        string table = DatabaseUtil.GetTableName(dictionaryName);

        WhereConditionsAndParameters conditions = new WhereConditionsAndParameters(filteredNodes, MaxSQLQueryLength);

        // One lock on the connection object covers all blocks. If the connection is null, lock
        // throws, and the catch returns an empty list.
        lock (connectionOdbc)
        while (conditions.MoveNext())
        {
          // запрос для загрузки записей по фильтрам без учета страниц
          var query = string.Format("SELECT id, identityNode FROM {0} WHERE id IN ({1})", table, conditions.CurrentParameters);

          // The rows are read through the instance's reader helpers, not through the local
          // variable; CloseReader in the finally block runs for every block, even when reading
          // fails.
          using (var reader = GetData(query, conditions.CurrentBlock, Guid.Empty))
            try
            {
              if (GetReaderHasRows())
                while (ReadReader())
                {
                  ConfigDBRecordBase record =
                    new ConfigDBRecordBase
                      {
                        Id = CAnchor.CreateNew(GetReaderString(0)),
                        identity = GetReaderString(1),
                        dictionary = dictionaryName
                      };
                  result.Add(record);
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
        result.Clear();
      }
      return result;
    }

    public void GetDictionaryRecordsInfoAsync(string dictionaryName, List<CAnchor> filteredNodes,
                                              ListMarshalAsRef<ConfigDBRecordBase> records, EventWaitHandle readyEvent)
    {
      if (AllowAsync)
        ThreadPool.QueueUserWorkItem((obj) =>
                                  {
                                    try
                                    {
                                      try
                                      {
                                        records.AddRange(GetDictionaryRecordsInfo(dictionaryName, filteredNodes));
                                      }
                                      catch (Exception ex)
                                      {
                                        Log.Write(ex);
                                      }
                                    }
                                    finally
                                    {
                                      try
                                      {
                                        readyEvent.Set();
                                      }
                                      catch
                                      {
                                        // ignored
                                      }
                                    }
                                  });
      else
      {
        try
        {
          try
          {
            records.AddRange(GetDictionaryRecordsInfo(dictionaryName, filteredNodes));
          }
          catch (Exception ex)
          {
            Log.Write(ex);
          }
        }
        finally
        {
          try
          {
            readyEvent.Set();
          }
          catch
          {
            // ignored
          }
        }
      }
    }

    #endregion

    #region Internal load methods
    /// <summary>
    /// In blob mode the whole value is read in one call. Otherwise a string whose length equals
    /// DatabaseUtil.MaxVarCharPart is completed by LoadNodeVarchar. The current reader is closed
    /// first, so the caller cannot read further from it after this returns.
    /// </summary>
    private string LoadXmlDataHelper(string tableName, CAnchor id, int ordinal)
    {
      if (IsWorkWithBlobs)
        return GetBLOBAsString(ordinal, null);

      StringBuilder sb = new StringBuilder(GetReaderString(ordinal));
      if (sb.Length == DatabaseUtil.MaxVarCharPart)
      {
        // если поле Varchar имеет предельный размер 2000 символов его нужно дозагрузить в поток
        CloseReader();
        sb.Append(LoadNodeVarchar(tableName, id));
      }

      return sb.ToString();
    }
    #endregion Internal load methods

    /// <summary>
    /// Null columns send the call to the XML path.
    /// </summary>
    public ConfigDBRecord LoadNode(string dictionaryName, CAnchor id)
    {
      return LoadNode(dictionaryName, id, null);
    }

    public ConfigDBRecord LoadNode(string dictionaryName, CAnchor id, List<string> columns)
    {
      // The column path is used only when records are not stored as XML and a column list is
      // given.
      if (IsStoreAsXml || columns == null)
        return LoadNodeXml(dictionaryName, id);
      return LoadNodeNonXml(dictionaryName, id, columns);
    }
  }
}
