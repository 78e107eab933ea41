/*
 * Reads configuration records and the stored schema over ODBC. Each row's recordVersion is
 * combined with a shared cache keyed by table, anchor, version and connectionStringHash, so XML or
 * column data the cache already holds is not read again. The single-record loaders query one id.
 * The batch loaders first fetch only ids and versions for a block of anchors, then run one detail
 * query for the anchors the cache could not serve and fill placeholder records in place. Text
 * values exactly DatabaseUtil.MaxVarCharPart long are completed with LoadNodeVarchar before
 * caching. The GetReader* helpers receive only a column index and every query ends in CloseReader,
 * so all reads must happen while the reader opened by GetData is still open.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Security.Permissions;
using System.Text;
using Lanlara.Xml;
using Lanlara.LogRoute;
using Microsoft.Win32;
using System.Runtime.Remoting.Lifetime;

#endregion

namespace Lanlara.DB
{
  public partial class DatabaseConnectionODBC : MarshalByRefObject, IDisposable
  {
    #region Private/Internal/Protected methods
    /// <summary>
    /// Loads the record from specified Dictionary of the database by unique identifier. 
    /// </summary>
    /// <param name="dictionaryName">The name of the dictionary.</param>
    /// <param name="id">The anchor(unique identifier).</param>
    /// <returns>Configuration record.</returns>
    private ConfigDBRecord LoadNodeXml(string dictionaryName, CAnchor id)
    {
      // Stays null when no row has the given id, and that null is what the caller gets back.
      ConfigDBRecord record = null;

      string tableName = DatabaseUtil.GetTableName(dictionaryName);
      #region Query

      // The column order in this SELECT fixes the indexes used below: 0 recordVersion, 1
      // modificationDate, 2 userName, 3 identityNode, 4 creationDate, 5 favorite, 6 xmlData. The
      // single parameter is bound from the id in the list.
      using (DbDataReader reader = GetData(
        String.Format("SELECT recordVersion, modificationDate, userName, identityNode, creationDate, favorite, xmlData FROM {0} WHERE id = ?",
          tableName
        ), new List<CAnchor> { id }, Guid.Empty))
      {
        try
        {

          // Only the first row is read.
          if (reader.Read())
          {
            // The version goes to cache.Get together with the table, id and connection hash, so
            // which cache entry is consulted depends on the version currently stored in the row.
            int version = GetReaderInt32WithCheckDBNull(0);

            
            // cache.Add below is never given modification date or user name, so these two values
            // come from the row on every path.
            DateTime modificationDate = GetReaderStringAsDateTime(1);
            string userName = GetReaderString(2);

            record = new ConfigDBRecord()
                        {
                          Id = id,
                          tableName = tableName,
                          modificationDate = modificationDate,
                          userName = userName
                        };

            RecordsCache.CachedRecordInfo ci = cache.Get(tableName, id, version, connectionStringHash);

            if (ci != null)
            {
              // On a cache hit the cached values win. The row is consulted only for what the entry
              // lacks: a null identity, or a creationDate left at DateTime.MinValue. Favorite has
              // no fallback to column 5.
              record.identity = ci.identity == null ? GetReaderString(3) : ci.identity;
              record.creationDate = ci.creationDate != DateTime.MinValue ? ci.creationDate : GetReaderStringAsDateTime(4);
              record.favorite = ci.isFavorite;

              // An entry can exist without XML, for example one written by the column loaders,
              // which pass null xml to cache.Add. In that case the XML is loaded now and the entry
              // is rewritten with it.
              if (ci.xmlData == null)
              {
                // LoadXmlDataHelper receives the table, the id and column index 6 instead of a
                // value already read, so how the XML text is fetched is left to it.
                string xmlData = LoadXmlDataHelper(tableName, id, 6);

                record.xml = xmlData;

                cache.Add(tableName, id, record.identity, xmlData, record.favorite, version,
                          null, null, record.creationDate, connectionStringHash);
              }
              else
                record.xml = ci.xmlData;
              
              
              
            }           
            else
            {
              // Cache miss: every field comes from the row, and favorite is true only when column
              // 5 equals 1.
              record.identity = GetReaderString(3);
              record.creationDate = GetReaderStringAsDateTime(4);
              record.favorite = GetReaderInt32WithCheckDBNull(5) == 1;


              string xmlData = LoadXmlDataHelper(tableName, id, 6);

              record.xml = xmlData;

              // The new entry carries null columns and linked records, so the column loaders will
              // still read columns from the database for this record.
              cache.Add(tableName, id, record.identity, xmlData,
                        record.favorite, version, null, null, record.creationDate, connectionStringHash);
              
            }
          }

        }
        finally
        {
          // Runs even when a read throws. The using block then disposes the reader object.
          CloseReader();
        }
      }

      #endregion

      return record;
    }

    /// <summary>
    /// Loads the record from the specified Dictionary of the database by unique identifier. Include only specific columns.
    /// </summary>
    /// <param name="dictionaryName">The name of the dictionary.</param>
    /// <param name="id">The anchor(unique identifier).</param>
    /// <param name="columns">List of column names which will be selected.</param>
    /// <returns>Configuration record.</returns>
    private ConfigDBRecord LoadNodeNonXml(string dictionaryName, CAnchor id,
                             List<string> columns)
    {
      ConfigDBRecord record = null;

      string tableName = DatabaseUtil.GetTableName(dictionaryName);
      #region Query

      // Built with a leading comma so it can follow the fixed favorite column directly. With an
      // empty list it stays empty and only the six fixed columns are queried. Example: columns a
      // and b give ", [A], [B]", where A and B are what DatabaseUtil.GetColumnName returns.
      StringBuilder columnString = new StringBuilder();
      if (columns.Count > 0)
      {
        columnString.Append(", ");
        int i = 0;

        // Square-bracket quoting is used everywhere except PostgreSQL and Oracle, which get the
        // bare name.
        string columnPattern = IsPostGre || IsOracle ? "{0}" : "[{0}]";

        foreach (string column in columns)
        {
          columnString.AppendFormat(columnPattern, DatabaseUtil.GetColumnName(column));
          // The separator is added between names only, never after the last one.
          if (i < columns.Count - 1)
            columnString.Append(", ");
          i++;
        }

      }

      // Set only when the cache entry supplied the columns. It then skips both the continuation
      // loading and the cache refresh after the query.
      bool useCacheForAllColumns = false;
      // Declared outside the reader block because the cache.Add after it needs the version. It
      // stays 0 only if no row was read, and then record is null and nothing is cached.
      int version = 0;
      
      // Requested columns start at index 6, after recordVersion, modificationDate, userName,
      // identityNode, creationDate and favorite.
      using (DbDataReader reader = GetData(
        String.Format("SELECT recordVersion, modificationDate, userName, identityNode, creationDate, favorite {0} FROM {1} WHERE id = ?",
          columnString, tableName
        ), new List<CAnchor> { id }, Guid.Empty))
      {
        try
        {
          if (reader.Read())
          {
            version = GetReaderInt32WithCheckDBNull(0);

          
              DateTime modificationDate = GetReaderStringAsDateTime(1);
              string userName = GetReaderString(2);


              record = new ConfigDBRecord()
                       {
                              Id = id,
                              tableName = tableName,
                              modificationDate = modificationDate,
                              userName = userName
                       };

              RecordsCache.CachedRecordInfo ci = cache.Get(tableName, id, version, connectionStringHash);

              if (ci != null)
              {

                record.identity = ci.identity == null ? GetReaderString(3) : ci.identity;
                record.creationDate = ci.creationDate != DateTime.MinValue ? ci.creationDate : GetReaderStringAsDateTime(4);
                record.favorite = ci.isFavorite;

                // An entry without columns, such as one made by LoadNodeXml, is filled from the
                // row. Columns are read from index 6 in the order of the columns list, which is
                // the order they were appended to the SELECT.
                if (ci.columns == null)
                {
                  
                  int i = 6;
                  foreach (string column in columns)
                  {
                    string val = GetReaderString(i);
                      
                    record.columns[column] = val;

                    i++;
                    
                  }
                }
                else
                {
                  useCacheForAllColumns = true;
                  // The cached columns are copied without being matched against the requested
                  // list.
                  Util.AddRange(record.columns, ci.columns);
                }

              }
              else
              {

                // Cache miss: all fields come from the row, and favorite is true only for the
                // value 1.
                record.identity = GetReaderString(3);
                record.creationDate = GetReaderStringAsDateTime(4);
                record.favorite = GetReaderInt32WithCheckDBNull(5) == 1;

                int i = 6;

                foreach(string column in columns)
                {
                  record.columns[column] = GetReaderString(i);

                  i++;
                }

              }

          
          }

        }
        finally
        {
          CloseReader();
        }
      }

      #endregion

      // Runs for rows read from the database, including cache hits whose entry had no columns.
      // When no row matched, record is null and this is skipped.
      if(!useCacheForAllColumns && record != null)
      {
        // Continuations are collected first and applied after the loop, because assigning into
        // record.columns while it is being enumerated would invalidate the enumerator.
        Dictionary<string, StringBuilder> varchars = null;

        foreach (KeyValuePair<string, string> column in record.columns)
        {
          // A value exactly MaxVarCharPart characters long is treated as the first part of a
          // longer text; one character shorter is taken as complete. The remainder is fetched with
          // a table name derived from the column name and with this record's id.
          if (column.Value != null && column.Value.Length == DatabaseUtil.MaxVarCharPart)
          {
            if (varchars == null)
              varchars = new Dictionary<string, StringBuilder>();
            varchars.Add(column.Key, LoadNodeVarchar(DatabaseUtil.GetTableName(column.Key), record.Id));
          }
        }

        if (varchars != null)
        {
          foreach (KeyValuePair<string, StringBuilder> pair in varchars)
          {
            // Appending the continuation to the first part gives the full text.
            record.columns[pair.Key] = record.columns[pair.Key] + pair.Value;
          }
        }

        // Stores the completed columns with null XML under the version read above.
        cache.Add(tableName, id,
                   record.identity, null, record.favorite, version,
                   record.columns, record.linkedRecords, record.creationDate, connectionStringHash);
      }

      // Null when no row matched the id.
      return record;
    }
    #endregion

    #region Public methods
    /// <summary>
    /// Loads the record(s) from the specified Dictionary of the database by unique identifier. Include only specific columns.
    /// </summary>
    /// <param name="nodeDictionaryName">Name of the node dictionary.</param>
    /// <param name="filteredNodes">List of anchors</param>
    /// <param name="columns">List of column names which will be selected. If it is null then all columns are selected.</param>
    /// <returns>Configuration records.</returns>
    public List<ConfigDBRecord> LoadNodes(string nodeDictionaryName, List<CAnchor> filteredNodes, List<string> columns)
    {
      // Returned empty when the catch below runs.
      var records = new List<ConfigDBRecord>();

      try
      {
        string columnPattern = IsPostGre || IsOracle ? "{0}" : "[{0}]";

        // filteredNodes is first dereferenced inside the try, so a null list ends in the catch and
        // an empty result.
        records = new List<ConfigDBRecord>(filteredNodes.Count);
        // The anchors are split into blocks, with MaxSQLQueryLength as the limit. Each MoveNext
        // moves to the next block: CurrentParameters is placed in the IN list and CurrentBlock
        // supplies the parameter values.
        WhereConditionsAndParameters conditions = new WhereConditionsAndParameters(filteredNodes, MaxSQLQueryLength);
        while (conditions.MoveNext())
        {
          List<ConfigDBRecord> blockRecords;
          // XML storage, or a null column list, loads whole XML records. Otherwise only the named
          // columns are loaded.
          if (IsStoreAsXml || columns == null)
            blockRecords = LoadNodesXml(conditions, null, nodeDictionaryName, Guid.Empty);
          else
          {
            // No leading comma here, because LoadNodesNonXml puts its own ", " before the list.
            StringBuilder columnString = new StringBuilder();
            int i = 0;
            foreach (string column in columns)
            {
              columnString.AppendFormat(columnPattern, DatabaseUtil.GetColumnName(column));
              
              if (i < columns.Count - 1)
                columnString.Append(", ");
              i++;
            }

            blockRecords = LoadNodesNonXml(conditions, columnString.ToString(), null, columns, nodeDictionaryName, Guid.Empty);
          }
          // A block whose loader failed yields null, since the loader logs the error and returns
          // null. That block is skipped, so the result can lack its records.
          if (blockRecords != null)
            records.AddRange(blockRecords);
        }


      }
      catch (Exception ex)
      {
        Log.Write(ex);

        // An exception outside the block loaders discards everything gathered so far, so the
        // caller gets an empty list rather than a partial one.
        records.Clear();
      }

      return records;
    }

    /// <summary>
    /// Loads the record(s) from the specified Dictionary of the database by unique identifier. Include only specific columns.
    /// </summary>
    /// <param name="conditions">WhereConditionsAndCondition instance.</param>
    /// <param name="orderBy">The column which will be used for SQL "Order By".</param>
    /// <param name="dictionaryName">The name of the dictionary which will be used for the query.</param>
    /// <param name="transaction">Transaction GUID.</param>
    /// <returns>Configuration records.</returns>
    private List<ConfigDBRecord> LoadNodesXml(WhereConditionsAndParameters conditions, string orderBy, string dictionaryName,
      Guid transaction)
    {
      var records = new List<ConfigDBRecord>(512);

      string tableName = DatabaseUtil.GetTableName(dictionaryName);

      try
      {
        // Holds ids served from the cache. The second phase neither fills these records nor writes
        // them back to the cache.
        HashSet<CAnchor> processed = new HashSet<CAnchor>();

        #region Query
        // Phase one reads only ids and versions, which is enough to decide for each record whether
        // the cache can serve it.
        string sqlString = String.Format("SELECT id, recordVersion FROM {0} WHERE id IN ({1})",
                                         tableName, conditions.CurrentParameters);

      

        // orderBy is inserted as raw SQL text. The order it produces is the order of the returned
        // list, because phase two fills records in place.
        if (!String.IsNullOrEmpty(orderBy))
          sqlString += String.Format(" ORDER BY {0}", orderBy);

        List<CAnchor> unprocessedRecords = new List<CAnchor>();
        // Maps each anchor that needs a detail read to its index in records, so each phase-two row
        // lands on its phase-one placeholder regardless of the order rows arrive in.
        Dictionary<CAnchor, int> anchors = new Dictionary<CAnchor, int>();

        using (DbDataReader reader = GetData(sqlString, conditions.CurrentBlock, transaction))
        {
          // Always equals records.Count before each Add, so it is the index the record is about to
          // get.
          int count = 0;
          while (reader.Read())
          {
            CAnchor id = CAnchor.CreateNew(GetReaderString(0));
            int recordVersion = GetReaderInt32WithCheckDBNull(1);

            ConfigDBRecord record;

            RecordsCache.CachedRecordInfo ci = cache.Get(tableName, id, recordVersion, connectionStringHash);

            // A cached entry without XML, for instance one written by a column loader, counts as a
            // miss.
            if (ci == null || ci.xmlData == null)
            {
              record = new ConfigDBRecord { Id = id, version = recordVersion, tableName = tableName };
              // Indexer assignment: if an id repeats, only its last position is kept.
              anchors[id] = count;
              unprocessedRecords.Add(id);
            }
            else
            {
              // Served entirely from the cache. modificationDate and userName are not set on this
              // path.
              record = new ConfigDBRecord()
                       {
                              Id = id, favorite = ci.isFavorite,
                              version = recordVersion, xml = ci.xmlData, tableName = tableName,
                              identity = ci.identity, creationDate = ci.creationDate
                       };

              processed.Add(id);
            }

            ++count;
            records.Add(record);
          }
          // The reader is closed before the second query is issued.
          CloseReader();
        }
        #endregion Query

        if (unprocessedRecords.Count > 0)
        {

          // The limit is Int32.MaxValue and only one MoveNext is made, so the detail query relies
          // on all unprocessed anchors fitting into that first block.
          WhereConditionsAndParameters subConditions = new WhereConditionsAndParameters(unprocessedRecords, Int32.MaxValue);
          
          subConditions.MoveNext();
          // Index layout: 0 id, 1 creationDate, 2 modificationDate, 3 userName, 4 identityNode, 5
          // favorite, 6 xmlData.
          const string columns = "id, creationDate, modificationDate, userName, identityNode, favorite, xmlData";

          sqlString = String.Format("SELECT {0} FROM {1} WHERE id IN ({2})",
                                    columns, tableName, subConditions.CurrentParameters);

          using (DbDataReader reader = GetData(sqlString, subConditions.CurrentBlock, transaction))
          {
            // One 65535-byte buffer is shared by GetBLOBAsString across all rows.
            byte[] data = new byte[65535];
            
            while (reader.Read())
            {

              CAnchor id = CAnchor.CreateNew(GetReaderString(0));
              // Finds the placeholder by anchor. This requires an anchor made by CAnchor.CreateNew
              // from the same text to match the key stored in phase one; otherwise the lookup
              // throws and the catch nulls the block.
              ConfigDBRecord record = records[anchors[id]];
              
              record.creationDate = GetReaderStringAsDateTime(1);
              record.modificationDate = GetReaderStringAsDateTime(2);
              record.userName = GetReaderString(3);
              record.identity = GetReaderString(4);
              record.favorite = GetReaderInt32WithCheckDBNull(5) == 1;
                            
              record.xml = IsWorkWithBlobs ? GetBLOBAsString(6, data) : GetReaderString(6);
              
              // With BLOBs the XML is complete once read, so it is cached at once. The varchar
              // path caches only after continuations are appended.
              if (IsWorkWithBlobs)
                cache.Add(tableName, id, record.identity, record.xml,
                        record.favorite, record.version, null, null, record.creationDate, connectionStringHash);

            }
            CloseReader();
          }

          // Runs after the detail reader is closed, so LoadNodeVarchar is called only once that
          // reader is closed.
          if (!IsWorkWithBlobs)
          {
            foreach (ConfigDBRecord record in records)
            {
              // Only records that went through the detail query are handled; cache-served ones are
              // already complete.
              if (!processed.Contains(record.Id))
              {
                // Same split-text rule as the column loaders: XML exactly MaxVarCharPart
                // characters long is extended with the continuation loaded for this table and id.
                if (record.xml != null && record.xml.Length == DatabaseUtil.MaxVarCharPart)
                {
                  record.xml += LoadNodeVarchar(tableName, record.Id);
                }

                cache.Add(tableName, record.Id, record.identity, record.xml,
                          record.favorite, record.version, null, null, record.creationDate, connectionStringHash);
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.Write(ex);

        // Any failure turns the whole block into null, and LoadNodes then skips it.
        records = null;
      }
      return records;
    }

    /// <summary>
    /// Loads the record(s) from the specified Dictionary of the database by unique identifier. Include only specific columns.
    /// </summary>
    /// <param name="conditions">WhereConditionsAndCondition instance.</param>
    /// <param name="columnsString">Specified columns.</param>
    /// <param name="orderBy">The column which will be used for SQL "Order By".</param>
    /// <param name="columns">List of column names which will be selected. If it is null then all columns are selected.</param>
    /// <param name="dictionaryName">The name of the dictionary which will be used for the query.</param>
    /// <param name="transaction">Transaction GUID.</param>
    /// <returns>Configuration records.</returns>
    private List<ConfigDBRecord> LoadNodesNonXml(WhereConditionsAndParameters conditions, string columnsString, string orderBy, List<string> columns,
      string dictionaryName, Guid transaction)
    {
      var records = new List<ConfigDBRecord>(512);


      string tableName = DatabaseUtil.GetTableName(dictionaryName);

       
      try
      {
       
        // Holds ids served from the cache; they are neither refilled nor recached below.
        HashSet<CAnchor> processed = new HashSet<CAnchor>();
        

        #region Query

        // Phase one: only ids and versions, to decide per record whether the cache can serve it.
        string sqlString = String.Format("SELECT id, recordVersion FROM {0} WHERE id IN ({1})",
                                         tableName, conditions.CurrentParameters);

        if (!String.IsNullOrEmpty(orderBy))
          sqlString += String.Format(" ORDER BY {0}", orderBy);

        List<CAnchor> unprocessedRecords = new List<CAnchor>();
        Dictionary<CAnchor, int> anchors = new Dictionary<CAnchor, int>();

        using (DbDataReader reader = GetData(sqlString, conditions.CurrentBlock, transaction))
        {
          int count = 0;
          while (reader.Read())
          {
            CAnchor id = CAnchor.CreateNew(GetReaderString(0));
            int recordVersion = GetReaderInt32WithCheckDBNull(1);

            ConfigDBRecord record;

            RecordsCache.CachedRecordInfo ci = cache.Get(tableName, id, recordVersion, connectionStringHash);

            // A hit needs cached columns, so an entry holding only XML is a miss.
            if (ci == null || ci.columns == null)
            {
              record = new ConfigDBRecord { Id = id, version = recordVersion, tableName = tableName };
              // Add throws on a repeated id, and the catch then makes the whole block null.
              anchors.Add(id, count);
              unprocessedRecords.Add(id);
            }
            else
            {
              // linkedRecords gets a new dictionary, and below each key gets a new list. Adding to
              // or removing from the record's lists therefore leaves the cached lists unchanged,
              // although the list elements are shared.
              record = new ConfigDBRecord
                       {
                              Id = id, favorite = ci.isFavorite, version = recordVersion, tableName = tableName,
                              identity = ci.identity, creationDate = ci.creationDate,
                              linkedRecords = ci.linkedRecords != null ? new Dictionary<string, List<ConfigDBRecordBase>>(ci.linkedRecords.Count) : null
                       };

              if(ci.linkedRecords != null)
              {
                foreach (var linkedRecordKvp in ci.linkedRecords)
                {
                  record.linkedRecords.Add(linkedRecordKvp.Key, new List<ConfigDBRecordBase>(linkedRecordKvp.Value));
                }
              }

              // Cached columns are copied without being matched against the requested list.
              Util.AddRange(record.columns, ci.columns);

              processed.Add(id);
            }

            ++count;
            records.Add(record);
          }
          CloseReader();
        }
        #endregion

        if (unprocessedRecords.Count > 0)
        {
          // As in LoadNodesXml, one block with an Int32.MaxValue limit and a single MoveNext
          // covers the detail query.
          WhereConditionsAndParameters subConditions = new WhereConditionsAndParameters(unprocessedRecords, Int32.MaxValue);
         
          subConditions.MoveNext();

          // Index layout: 0 id, 1 creationDate, 2 modificationDate, 3 userName, 4 identityNode, 5
          // favorite, 6 creationDate again, then the requested columns from 7. A null or empty
          // columnsString drops the extra columns.
          if (!String.IsNullOrEmpty(columnsString))
            sqlString = String.Format("SELECT id, creationDate, modificationDate, userName, identityNode, favorite, creationDate, {0} FROM {1} WHERE id IN ({2})",
                                    columnsString, tableName, subConditions.CurrentParameters);
          else sqlString = String.Format("SELECT id, creationDate, modificationDate, userName, identityNode, favorite, creationDate FROM {0} WHERE id IN ({1})",
                                    tableName, subConditions.CurrentParameters);

          // The order of rows here does not affect the result, because rows are routed to their
          // placeholders through anchors.
          if (!String.IsNullOrEmpty(orderBy))
            sqlString += String.Format(" ORDER BY {0}", orderBy);


          using(DbDataReader reader = GetData(sqlString, subConditions.CurrentBlock, transaction))
          {
            while (reader.Read())
            {

              CAnchor id = CAnchor.CreateNew(GetReaderString(0));
              ConfigDBRecord record = records[anchors[id]];

              record.creationDate = GetReaderStringAsDateTime(1);
              record.modificationDate = GetReaderStringAsDateTime(2);
              record.userName = GetReaderString(3);
              record.identity = GetReaderString(4);
              record.favorite = GetReaderInt32WithCheckDBNull(5) == 1;


              // Starts at 7 to skip the repeated creationDate at index 6. The columns list must
              // name the columns in the same order as columnsString.
              int i = 7;
              foreach (string column in columns)
              {
                string val = GetReaderString(i);

                record.columns[column] = val;

                i++;
              }

            }
            CloseReader();
          }


          // Runs after the detail reader is closed. Cache-served records are left as they are.
          foreach (ConfigDBRecord record in records)
          {
            if (!processed.Contains(record.Id))
            {
              // Collected separately so that record.columns is not modified while it is being
              // enumerated.
              Dictionary<string, StringBuilder> varchars = null;

              foreach (var column in record.columns)
              {
                // Exactly MaxVarCharPart characters marks a value as split, and the rest is
                // fetched with a table name derived from the column name and with the record id.
                if (column.Value != null && column.Value.Length == DatabaseUtil.MaxVarCharPart)
                {
                  if (varchars == null)
                    varchars = new Dictionary<string, StringBuilder>();
                  varchars.Add(column.Key, LoadNodeVarchar(DatabaseUtil.GetTableName(column.Key), record.Id));
                }
              }

              if (varchars != null)
              {
                foreach (KeyValuePair<string, StringBuilder> pair in varchars)
                {
                  record.columns[pair.Key] = record.columns[pair.Key] + pair.Value;
                }
              }


              // Cached with null XML, so LoadNodeXml and LoadNodesXml will still load the XML for
              // this record.
              cache.Add(tableName, record.Id, record.identity, null,
                          record.favorite, record.version, record.columns, record.linkedRecords, record.creationDate, connectionStringHash);
            }
          }
        }

      }
      catch (Exception ex)
      {
        Log.Write(ex);

        records = null;
      }
      return records;
    }


    /// <summary>
    /// Loads schema from data base.
    /// </summary>
    /// <param name="loadPreprocessedSchema">Whether the preprocessed schema version is loaded.</param>
    /// <returns>String with the requested schema.</returns>
    public string LoadSchemaAsString(bool loadPreprocessedSchema)
    {

      // Stays null when the row is missing or the query fails.
      string xmlData = null;
      try
      {
        // The schema not preprocessed is read from the row with the anchor CAnchor.Empty(), the
        // preprocessed one from the row with anchor "1".
        if(!loadPreprocessedSchema)
        {
          #region Query
          using (DbDataReader reader = GetData(
            String.Format("SELECT xmlData FROM {0} WHERE id = ?", "SchemaTable"),
            new List<CAnchor> {CAnchor.Empty()}, Guid.Empty))
          {
            try
            {
              // The while with break reads at most one row. LoadXmlDataHelper is given the table,
              // the anchor and column 0 and fetches the XML itself.
              while (reader.Read())
              {
                xmlData = LoadXmlDataHelper("SchemaTable", CAnchor.Empty(), 0);
                break;
              }
            }
            finally
            {
              CloseReader();
            }
          }
          #endregion
        }
        else
        {
          CAnchor anchor = CAnchor.CreateNew("1");
          #region Query
          using (DbDataReader reader = GetData(
            String.Format("SELECT xmlData FROM {0} WHERE id = ?", "SchemaTable"),
            new List<CAnchor> {anchor}, Guid.Empty))
          {
            try
            {
              while (reader.Read())
              {
                xmlData = LoadXmlDataHelper("SchemaTable", anchor, 0);
                break;
              }
            }
            finally
            {
              CloseReader();
            }
          }
          #endregion
        }

      }
      catch (Exception ex)
      {
        // Errors are logged and swallowed, and the caller sees null.
        Log.Write(ex);
      }

      return xmlData;

    }



    /// <summary>
    /// Loads schema from data base.
    /// </summary>
    /// <param name="isPreprocessed">Whether loaded schema version is preprocessed.</param>
    /// <returns>String with the requested schema.</returns>
    public string LoadSchemaAsString(out bool isPreprocessed)
    {

      string xmlData = null;
      // Assigned before the try, so it is false on every path that does not read the preprocessed
      // row, including errors.
      isPreprocessed = false;
      try
      {
      
        // If there is no row under CAnchor.Empty(), nothing is loaded, even when a row "1" exists,
        // and null is returned.
        if (CheckRecordId("SchemaTable", CAnchor.Empty(), Guid.Empty))
        {
          CAnchor anchor = CAnchor.CreateNew("1");
          // The preprocessed row is preferred whenever it exists.
          if (CheckRecordId("SchemaTable", anchor, Guid.Empty))
          {
            #region Query

            using (DbDataReader reader = GetData(
            String.Format("SELECT xmlData FROM {0} WHERE id = ?", "SchemaTable"),
            new List<CAnchor> { anchor }, Guid.Empty))
            {
              try
              {

                while (reader.Read())
                {
                  xmlData = LoadXmlDataHelper("SchemaTable", anchor, 0);
                  // Set only after a row has actually been read.
                  isPreprocessed = true;
                  break;
                }
              }
              finally
              {
                CloseReader();
              }
            }

            #endregion


          }
          else
          {
            #region Query
            // Falls back to the row under CAnchor.Empty(), so isPreprocessed stays false.
            using (DbDataReader reader = GetData(
            String.Format("SELECT xmlData FROM {0} WHERE id = ?", "SchemaTable"),
            new List<CAnchor> { CAnchor.Empty() }, Guid.Empty))
            {
              try
              {
                while (reader.Read())
                {
                  xmlData = LoadXmlDataHelper("SchemaTable", CAnchor.Empty(), 0);
                  break;
                }
              }
              finally
              {
                CloseReader();
              }
            }
            #endregion
          }

        }
      }
      catch (Exception ex)
      {
        // Errors are logged and swallowed; the result is null and isPreprocessed keeps its last
        // value.
        Log.Write(ex);
      }

      return xmlData;
    }

    /// <summary>
    /// Loads the records of the second dictionary which are linked to the specified record of the first dictionary.
    /// </summary>
    /// <param name="dictionary1">The name of the first dictionary.</param>
    /// <param name="anchor1">The anchor of the record in the first dictionary.</param>
    /// <param name="dictionary2">The name of the second dictionary.</param>
    /// <param name="columns2">List of column names of the second dictionary which will be selected.</param>
    /// <returns>Linked records.</returns>
    public List<ConfigDBRecordBase> LoadNodesLinkedBy(string dictionary1, CAnchor anchor1, string dictionary2, List<string> columns2)
    {
      var records = new List<ConfigDBRecordBase>();

      string tableName1 = DatabaseUtil.GetTableName(dictionary1);
      string tableName2 = DatabaseUtil.GetTableName(dictionary2);
      // The links table for this pair of tables joins id1, a record of the first dictionary, to
      // id2, a record of the second, and holds the sequenceNumber used for ordering.
      string linksTableName = DatabaseUtil.GetTablesLinksTableName(tableName1, tableName2);

      // Comma-separated without a leading comma or bracket pattern; the SELECT text provides the
      // comma before it.
      StringBuilder columnString = new StringBuilder();
      int i = 0;
      foreach (string column in columns2)
      {
        columnString.Append(DatabaseUtil.GetColumnName(column));

        if (i < columns2.Count - 1)
          columnString.Append(", ");
        i++;
      }

      // Held for the whole query and read loop, so this method runs serialized with other code
      // that locks connectionOdbc.
      lock (connectionOdbc)
      {
        // Index layout: 0 id, 1 recordVersion, 2 identityNode, 3 favorite, 4 creationDate, then
        // the requested columns from 5. Rows come in sequenceNumber order, and that is the order
        // of the returned list.
        using (DbDataReader reader = GetData(
          String.Format("SELECT id, recordVersion, identityNode, favorite, creationDate, {0} FROM {1} INNER JOIN {2} ON {1}.id={2}.id2 WHERE {2}.id1=? ORDER BY sequenceNumber",
            columnString, tableName2, linksTableName
          ), new List<CAnchor> { anchor1 }, Guid.Empty))
        {
          try
          {
            while (reader.Read())
            {
              CAnchor id = CAnchor.CreateNew(GetReaderString(0));
              int version = GetReaderInt32WithCheckDBNull(1);

              ConfigDBRecordBase record = new ConfigDBRecordBase { Id = id };

              RecordsCache.CachedRecordInfo ci = cache.Get(tableName2, id, version, connectionStringHash);

              if (ci != null)
              {
                // Cached values win; the row is used only for a null identity or a creationDate at
                // DateTime.MinValue.
                record.identity = ci.identity ?? GetReaderString(2);
                record.favorite = ci.isFavorite;
                record.creationDate = ci.creationDate != DateTime.MinValue ? ci.creationDate : GetReaderStringAsDateTime(4);

                // A cache hit without columns reads them from the row and rewrites the entry with
                // them.
                if (ci.columns == null)
                {
                  int index = 5;
                  foreach (string column in columns2)
                  {
                    record.columns[column] = GetReaderString(index);

                    index++;
                  }

                  cache.Add(tableName2, id, record.identity, null, record.favorite, version,
                            record.columns, record.linkedRecords, record.creationDate, connectionStringHash);
                }
                else
                  Util.AddRange(record.columns, ci.columns);
              }
              else
              {
                record.identity = GetReaderString(2);
                // Favorite sits at index 3 in this query and is true only for the value 1.
                record.favorite = GetReaderInt32WithCheckDBNull(3) == 1;
                record.creationDate = GetReaderStringAsDateTime(4);

                int index = 5;
                foreach (string column in columns2)
                {
                  string val = GetReaderString(index);

                  record.columns[column] = val;

                  index++;
                }

                cache.Add(tableName2, id, record.identity, null, record.favorite, version,
                          record.columns, record.linkedRecords, record.creationDate, connectionStringHash);
              }

              records.Add(record);
            }
          }
          finally
          {
            // There is no catch in this method, so errors reach the caller after CloseReader has
            // run.
            CloseReader();
          }
        }
      }

      return records;
    }

    /// <summary>
    /// Loads the records of the second dictionary which are linked to the specified records of the first dictionary.
    /// </summary>
    /// <param name="dictionary1">The name of the first dictionary.</param>
    /// <param name="anchors1">The anchors of the records in the first dictionary.</param>
    /// <param name="dictionary2">The name of the second dictionary.</param>
    /// <param name="columns2">List of column names of the second dictionary which will be selected.</param>
    /// <returns>Linked records grouped by the anchor of the record in the first dictionary.</returns>
    public Dictionary<CAnchor, List<ConfigDBRecordBase>> LoadNodesLinkedBy2(string dictionary1, List<CAnchor> anchors1, string dictionary2, List<string> columns2)
    {
      // Keys are the anchors of records in the first dictionary. A record with no links gets no
      // key at all.
      var result = new Dictionary<CAnchor, List<ConfigDBRecordBase>>();

      string tableName1 = DatabaseUtil.GetTableName(dictionary1);
      string tableName2 = DatabaseUtil.GetTableName(dictionary2);
      string linksTableName = DatabaseUtil.GetTablesLinksTableName(tableName1, tableName2);

      StringBuilder columnString = new StringBuilder();
      int i = 0;
      foreach (string column in columns2)
      {
        columnString.Append(DatabaseUtil.GetColumnName(column));

        if (i < columns2.Count - 1)
          columnString.Append(", ");
        i++;
      }

      // One lock covers every block, so the whole batch runs as one serialized unit on the
      // connection.
      lock (connectionOdbc)
      {
        // Splits anchors1 into blocks with MaxSQLQueryLength as the limit, and one query runs per
        // block.
        WhereConditionsAndParameters conditions = new WhereConditionsAndParameters(anchors1, MaxSQLQueryLength);
        while (conditions.MoveNext())
        {
          // id1 is selected at index 5 to show which parent each row belongs to, so the requested
          // columns start at 6. Ordering by id1 and then sequenceNumber keeps each parent's list
          // in sequence order.
          using (DbDataReader reader = GetData(
            String.Format("SELECT id, recordVersion, identityNode, favorite, creationDate, {2}.id1, {0} FROM {1} INNER JOIN {2} ON {1}.id={2}.id2 WHERE {2}.id1 IN ({3}) ORDER BY {2}.id1, sequenceNumber",
              columnString, tableName2, linksTableName, conditions.CurrentParameters
            ), conditions.CurrentBlock, Guid.Empty))
          {
            try
            {
              while (reader.Read())
              {
                CAnchor id = CAnchor.CreateNew(GetReaderString(0));
                int version = GetReaderInt32WithCheckDBNull(1);

                // Unlike LoadNodesLinkedBy, this method sets the second dictionary's name on each
                // record.
                ConfigDBRecordBase record = new ConfigDBRecordBase { Id = id, dictionary = dictionary2 };
                CAnchor parentId;

                RecordsCache.CachedRecordInfo ci = cache.Get(tableName2, id, version, connectionStringHash);

                if (ci != null)
                {
                  record.identity = ci.identity ?? GetReaderString(2);
                  record.favorite = ci.isFavorite;
                  record.creationDate = ci.creationDate != DateTime.MinValue ? ci.creationDate : GetReaderStringAsDateTime(4);
                  // The parent anchor is taken from the row on both paths, because the cache entry
                  // does not supply it.
                  parentId = CAnchor.CreateNew(GetReaderString(5));

                  // A cache hit without columns reads them from index 6 and rewrites the entry
                  // with them.
                  if (ci.columns == null)
                  {
                    int index = 6;
                    foreach (string column in columns2)
                    {
                      string val = GetReaderString(index);

                      record.columns[column] = val;

                      index++;
                    }

                    cache.Add(tableName2, id, record.identity, null, record.favorite, version,
                              record.columns, record.linkedRecords, record.creationDate, connectionStringHash);
                  }
                  else
                    Util.AddRange(record.columns, ci.columns);
                }
                else
                {
                  record.identity = GetReaderString(2);
                  record.favorite = GetReaderInt32WithCheckDBNull(3) == 1;
                  record.creationDate = GetReaderStringAsDateTime(4);
                  parentId = CAnchor.CreateNew(GetReaderString(5));

                  int index = 6;
                  foreach (string column in columns2)
                  {
                    record.columns[column] = GetReaderString(index);

                    index++;
                  }

                  cache.Add(tableName2, id, record.identity, null, record.favorite, version,
                            record.columns, record.linkedRecords, record.creationDate, connectionStringHash);
                }

                // Grouping relies on anchors created from the same id1 text comparing equal as
                // dictionary keys. The first row seen for a parent creates its list.
                if (!result.ContainsKey(parentId))
                  result.Add(parentId, new List<ConfigDBRecordBase>());

                result[parentId].Add(record);
              }
            }
            finally
            {
              CloseReader();
            }
          }
        }
      }

      return result;
    }
    #endregion

  }
}
