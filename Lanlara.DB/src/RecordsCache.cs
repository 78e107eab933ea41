/*
 * Keeps record data in memory per table, keyed by anchor and held to a size limit, and groups such
 * caches by connection and table name. RecordsCache pairs a dictionary with a linked list of the
 * same anchors in the order they were added. The dictionary finds an entry, and the list gives the
 * oldest entry to drop when the limit is reached. All changes to the two collections happen under
 * one lock, and each entry keeps its own list node so it can be unlinked directly. RecordsCacheEx
 * creates a RecordsCache on first use for each connection-string hash and table name, then passes
 * its calls on to it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using Lanlara.Xml;

namespace Lanlara.DB
{
    /// <summary>
    /// A class to cache records for a specific db-table / directory.
    /// </summary>
    public class RecordsCache
    {
        /// <summary>
        /// Get returns this object itself, not a copy, so changing its fields changes the cached
        /// entry.
        /// </summary>
        public class CachedRecordInfo 
        {
            public string identity;
            public string xmlData;
            public bool isFavorite;
            public int recordVersion;
            public Dictionary<string, string> columns;
            public Dictionary<string, List<ConfigDBRecordBase>> linkedRecords;
            public DateTime creationDate;

        }

        #region Entire records caching utilities

        // Optimization
        // 1. Keep all records cached in memory for faster record retrieval. 
        // 2. Thread Safe through locks.
        // 3. Uses LinkedList and HashTable in combination as proposed [http://blogs.msdn.com/shawnfa/archive/2009/02/02/implementing-an-lru-cache-in-net.aspx] for caching.
        // 4. Also provides explicit control over cache size.

        #region Fields
        private Dictionary<CAnchor, Pair<CachedRecordInfo, LinkedListNode<CAnchor>>> entireRecordsCache = new Dictionary<CAnchor, Pair<CachedRecordInfo, LinkedListNode<CAnchor>>>();
        /// <summary>
        /// Holds exactly the keys of entireRecordsCache, oldest first. Each Pair.Second in the
        /// dictionary is the matching node here, which lets the node be unlinked in constant time.
        /// Get and updates through Add don't move a node, so eviction follows the order in which
        /// entries were first added.
        /// </summary>
        private LinkedList<CAnchor> entireRecordsCacheQueue = new LinkedList<CAnchor>();
        
        private readonly Object entireRecordsCacheLock = new object();
        
        /// <summary>
        /// Starts at 0. The parameterless constructor leaves the cache disabled with this limit.
        /// </summary>
        private int recordsCacheSize;

        public RecordsCache()
        {
            
        }

        public RecordsCache(bool isUseCache, int cacheSize)
        {
            IsUseRecordsCache = isUseCache;
            RecordsCacheSize = cacheSize;
        }
        #endregion

        #region Cache Methods

        /// <summary>
        /// This method is used to retrieve a cached record if it is available.
        /// </summary>
        /// <param name="anc">The anchor of the record to be retrieved.</param>
        /// <param name="recordVersion"></param>
        /// <returns></returns>
        public CachedRecordInfo Get(CAnchor anc, int recordVersion)
        {
            CachedRecordInfo recordData = null;
            bool lockTaken = false;
            // A disabled cache, or an anchor whose IsEmpty is true, gives a miss. lockTaken lets
            // finally release the monitor only if Enter actually took it.
            if (IsUseRecordsCache && !anc.IsEmpty())
            {
                try
                {
                    Monitor.Enter(entireRecordsCacheLock, ref lockTaken);
                    Pair<CachedRecordInfo, LinkedListNode<CAnchor>> cacheData;
                    if (entireRecordsCache.TryGetValue(anc, out cacheData))
                    {
                        recordData = cacheData.First;
                        // A cached entry of another version than the requested one is dropped and
                        // reported as a miss. Only an equal version is returned.
                        if (recordData.recordVersion != recordVersion)
                        {
                            // Removing the stale entry means the caller's next Add creates it
                            // again at the end of the queue.
                            entireRecordsCache.Remove(anc);
                            entireRecordsCacheQueue.Remove(cacheData.Second);
                            recordData = null;
                        }
                    }
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(entireRecordsCacheLock);
                }
            }
            return recordData;
        }

        /// <summary>
        /// This method is used to add a record to the cache.
        /// </summary>
        /// <param name="anc">The anchor of the record to be retrieved.</param>
        /// <param name="identity">The record identity to add to the cache. Use null to not modify value already in the cache for that key</param>
        /// <param name="value">The record xmlData to add to the cache. Use null to not modify value already in the cache for that key</param>
        /// <param name="isFavorite">Indicates whether the record is favorited.</param>
        /// <param name="recordVersion">Version of the record</param>
        public void Add(CAnchor anc, string identity, string value, bool isFavorite, int recordVersion, 
            Dictionary<string, string> columns, Dictionary<string, List<ConfigDBRecordBase>> linkedRecords, DateTime creationDate)
        {
            bool lockTaken = false;
            if (IsUseRecordsCache && !anc.IsEmpty())
            {
                try
                {
                    Monitor.Enter(entireRecordsCacheLock, ref lockTaken);
                    if (!entireRecordsCache.ContainsKey(anc))
                    {
                        // At the limit, the oldest entry is evicted before adding. With an
                        // empty queue nothing is evicted.
                        if (entireRecordsCache.Count >= RecordsCacheSize && entireRecordsCacheQueue.Count > 0)
                        {
                            // With a limit of 2 and A, B cached, adding C drops A and leaves B, C.
                            // With a limit of 0 the first Add finds the queue empty and stores the
                            // entry anyway. Each later Add then drops that one entry before
                            // adding, so one entry stays.
                            LinkedListNode<CAnchor> node = entireRecordsCacheQueue.First;
                            entireRecordsCacheQueue.Remove(node);
                            entireRecordsCache.Remove(node.Value);
                        }
                        // The maps and lists are copied so that later changes by the caller don't
                        // alter the cache, though the records inside the lists are shared. A null
                        // columns or linkedRecords stays null in the entry.
                        CachedRecordInfo recordData = new CachedRecordInfo
                                                          {
                                                              identity = identity,
                                                              xmlData = value,
                                                              isFavorite = isFavorite,
                                                              recordVersion = recordVersion,
                                                              columns = columns != null
                                                                            ? new Dictionary<string, string>(columns)
                                                                            : null,
                                                              linkedRecords = linkedRecords != null
                                                                                  ? new Dictionary<string, List<ConfigDBRecordBase>>(
                                                                                        linkedRecords.Count)
                                                                                  : null,
                                                              creationDate = creationDate
                                                          };
                        if (linkedRecords != null)
                        {
                            foreach (var pair in linkedRecords)
                            {
                                recordData.linkedRecords.Add(pair.Key,
                                                             new List<ConfigDBRecordBase>(pair.Value));
                            }
                        }
                        var newNode = new LinkedListNode<CAnchor>(anc);
                        entireRecordsCache.Add(anc, new Pair<CachedRecordInfo, LinkedListNode<CAnchor>>(recordData, newNode));
                        entireRecordsCacheQueue.AddLast(newNode);
                    }
                    else
                    {
                        CachedRecordInfo data = entireRecordsCache[anc].First;
                        // A newer version clears all content first, so fields passed as null below
                        // don't keep data from the older version. Example: with version 3 cached
                        // holding xml X, an Add with version 4 and value null leaves xmlData null,
                        // while an Add with version 3 and value null keeps X. An older version
                        // skips the clearing but still lowers recordVersion and overwrites the
                        // non-null fields.
                        if (data.recordVersion < recordVersion)
                        {
                            data.recordVersion = -1;
                            data.xmlData = null;
                            data.identity = null;
                            data.columns = null;
                            data.linkedRecords = null;
                            data.creationDate = DateTime.MinValue;
                        }
                        data.recordVersion = recordVersion;
                        if (value != null)
                        {
                            data.xmlData = value;
                        }
                        if (identity != null)
                        {
                            data.identity = identity;
                        }                        
                        if (columns != null)
                        {
                            data.columns = new Dictionary<string, string>(columns);
                        }
                        if (linkedRecords != null)
                        {
                            data.linkedRecords = new Dictionary<string, List<ConfigDBRecordBase>>(linkedRecords.Count);
                            foreach (var pair in linkedRecords)
                            {
                                data.linkedRecords.Add(pair.Key,
                                                             new List<ConfigDBRecordBase>(pair.Value));
                            }
                        }
                        // isFavorite and creationDate are written on every update, whatever the
                        // version.
                        data.isFavorite = isFavorite;
                        data.creationDate = creationDate;
                    }
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(entireRecordsCacheLock);
                }
            }
        }

        /// <summary>
        /// This method is used to remove a record from the cache.
        /// </summary>
        /// <param name="anc">The anchor of the record to be retrieved.</param>
        public void Remove(CAnchor anc)
        {
            bool lockTaken = false;
            if (IsUseRecordsCache && !anc.IsEmpty())
            {
                try
                {
                    Monitor.Enter(entireRecordsCacheLock, ref lockTaken);
                    Pair<CachedRecordInfo, LinkedListNode<CAnchor>> cacheData;
                    // An anchor not in the cache is ignored.
                    if (entireRecordsCache.TryGetValue(anc, out cacheData))
                    {
                        entireRecordsCache.Remove(anc);
                        entireRecordsCacheQueue.Remove(cacheData.Second);
                    }
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(entireRecordsCacheLock);
                }
            }
        }

        public void Clear()
        {
            // Clear doesn't check IsUseRecordsCache; it empties both collections unconditionally.
            bool lockTaken = false;
            try
            {
                Monitor.Enter(entireRecordsCacheLock, ref lockTaken);
                entireRecordsCache.Clear();
                entireRecordsCacheQueue.Clear();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(entireRecordsCacheLock);
            }
        }

        public string GetStatistic()
        {
            return string.Format("DB cache info: size: {0}, used: {1}", recordsCacheSize, entireRecordsCache.Count);
        }

        /// <summary>
        /// Turning this off makes Get, Add and Remove do nothing, but the current entries stay.
        /// </summary>
        public bool IsUseRecordsCache { get;set; }
        public int RecordsCacheSize
        {
            get
            {
                return recordsCacheSize;
            }
            set
            {                
                bool lockTaken = false;                
                try
                {
                    Monitor.Enter(entireRecordsCacheLock, ref lockTaken);
                    // Shrinking drops the oldest entries until the count fits, so with 5 entries
                    // and a new limit of 3 the two oldest go. Growing only stores the new number.
                    if (value < recordsCacheSize)
                    {
                        while (entireRecordsCacheQueue.Count > value)
                        {
                            LinkedListNode<CAnchor> node = entireRecordsCacheQueue.First;
                            entireRecordsCacheQueue.Remove(node);
                            entireRecordsCache.Remove(node.Value);
                        }
                    }
                    recordsCacheSize = value;
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(entireRecordsCacheLock);
                }                
            }
        }

        public int UsedCache
        {
            get
            {
                return entireRecordsCache.Count;
            }
        }

        #endregion
        #endregion
    }

    public class RecordsCacheEx
    {
        /// <summary>
        /// Keyed first by connection-string hash, then by table name.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConcurrentDictionary<string, RecordsCache>> caches =
            new ConcurrentDictionary<int, ConcurrentDictionary<string, RecordsCache>>();

        public RecordsCache.CachedRecordInfo Get(string dictionaryName, CAnchor anc, int recordVersion, int connectionStringHash)
        {
            if (IsUseRecordsCache)
            {
                RecordsCache cache = GetCache(dictionaryName, connectionStringHash);
                return cache.Get(anc, recordVersion);
            }
            return null;
        }

        public void Add(string dictionaryName, CAnchor anc, string identity, string value, bool isFavorite, int recordVersion, 
            Dictionary<string, string> columns, Dictionary<string, List<ConfigDBRecordBase>> linkedRecords, DateTime creationDate, int connectionStringHash)
        {
            if (IsUseRecordsCache)
            {
                RecordsCache cache = GetCache(dictionaryName, connectionStringHash);
                cache.Add(anc, identity, value, isFavorite, recordVersion, columns, linkedRecords, creationDate);
            }
        }

        public void Remove(string dictionaryName, CAnchor anc, int connectionStringHash)
        {
            if (IsUseRecordsCache)
            {
                RecordsCache cache = GetCache(dictionaryName, connectionStringHash);
                cache.Remove(anc);
            }
        }

        /// <summary>
        /// Empties each per-table cache, then the inner maps and the outer map. The next call
        /// through GetCache creates fresh caches.
        /// </summary>
        public void Clear()
        {
            foreach (var pair in caches)
            {
                foreach (var dictionaryCache in pair.Value)
                {
                    dictionaryCache.Value.Clear();
                }
                pair.Value.Clear();
            }
            caches.Clear();
        }

        public string GetStatistic()
        {
            var buffer = new System.Text.StringBuilder();
            // Shows the current RecordsCacheSize setting. Caches created before a change to it
            // keep the size they were created with.
            buffer.AppendFormat("[DB cache] info: size per cache: {0}, ", RecordsCacheSize);
            int used;
            foreach (var pair in caches)
            {
                used = 0;
                foreach (var dictionaryCache in pair.Value)
                {
                    used += dictionaryCache.Value.UsedCache;
                }
                // Sums the entries of all tables under one connection hash. The hash is printed as
                // eight hex digits, so 255 shows as 0x000000FF.
                buffer.AppendFormat("used by db 0x{0:X8}: {1}, ", pair.Key, used);
            }
            return buffer.ToString();
        }

        private RecordsCache GetCache(string dictionaryName, int connectionStringHash)
        {
            // A new RecordsCache takes IsUseRecordsCache and RecordsCacheSize as they are at that
            // moment, and later changes to these properties don't reach caches that already exist.
            // IsUseRecordsCache is also tested here before every call. Under concurrent first use
            // GetOrAdd may run a factory more than once, but only one cache is stored, and that
            // one is returned to every caller.
            ConcurrentDictionary<string, RecordsCache> cacheList = caches.GetOrAdd(connectionStringHash, k => new ConcurrentDictionary<string, RecordsCache>());
            return cacheList.GetOrAdd(dictionaryName, k => new RecordsCache(IsUseRecordsCache, RecordsCacheSize));
        }

        public bool IsUseRecordsCache { get; set; }
        public int RecordsCacheSize { get; set; }        
    }
}
