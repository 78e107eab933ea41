/*
 * Manages the server's ODBC connections per client id, enforces the licensed connection count, and
 * hosts plugins, background event threads and the settings file. The constructor sets defaults,
 * loads plugins, starts a one-shot timer and two worker threads fed by concurrent queues. Open()
 * then connects the main DSN and each additional DSN under fresh self ids, while clients go
 * through the public Open overload, which records them as heartbeat, counted or additional clients
 * before reusing or opening a connection. Close, CloseAll and Dispose reverse this under the same
 * lock. The config methods read and write the settings file and merge plugin schema and
 * localization fragments into the main documents.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using Lanlara.ConfigManagerServer.Automation;
using Lanlara.LogRoute;
using Lanlara.Xml;

namespace Lanlara.DB
{
    public partial class DatabaseConnection : System.MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// File name handed to the bug report builder in GetBugReport.
        /// </summary>
        private const string zipBugReportFile = "ConfigManagerServerReportBug.zip";

        /// <summary>
        /// Path of the plugin settings type, looked up in both the main schema and each plugin
        /// schema.
        /// </summary>
        private const string settingsPluginNode = "Settings/PlugIn";
        /// <summary>
        /// Relative path, under the plugin settings type, to the sequence that receives merged
        /// plugin elements.
        /// </summary>
        private const string settingsPluginNodeAdditional = "xs:complexType/xs:sequence";
        /// <summary>
        /// Name of the node whose children are the localization message groups, in both the main
        /// file and plugin files.
        /// </summary>
        private const string localizationMessagesNodeName = "Messages";

        private static DatabaseConnection instance;

        /// <summary>
        /// Data readers keyed by client id; Close and CloseAll release them through CloseReader.
        /// </summary>
        private readonly Dictionary<Guid, DbDataReader> dataReaders = new Dictionary<Guid, DbDataReader>();
        /// <summary>
        /// Ids that opened with a non-null handler; Open treats a repeat id as a handler refresh,
        /// and Close acts only on ids listed here.
        /// </summary>
        private readonly List<Guid> hearBeatClients = new List<Guid>();
        /// <summary>
        /// Ids checked against License.MaxConnections; additional clients are not added here unless
        /// promoted by RemoveFromAdditionalClients.
        /// </summary>
        private readonly List<Guid> countedClients = new List<Guid>();
        /// <summary>
        /// Maps a main client id to the extra ids it opened; these ride on the main client's
        /// licence slot.
        /// </summary>
        private readonly Dictionary<Guid, UniqueList<Guid>> additionalClients = new Dictionary<Guid, UniqueList<Guid>>(); 
        /// <summary>
        /// Subscriptions per event kind and client id; UniqueList keeps a delegate from being
        /// registered twice for the same client.
        /// </summary>
        private readonly Dictionary<DatabaseConnectionEvents, Dictionary<Guid, UniqueList<Delegate>>> events = new Dictionary<DatabaseConnectionEvents, Dictionary<Guid, UniqueList<Delegate>>>();
        /// <summary>
        /// Pending events, each an event kind with a Guid and an argument, consumed by the events
        /// thread and discarded on shutdown.
        /// </summary>
        private readonly ConcurrentQueue<Pair<DatabaseConnectionEvents, Pair<Guid, object>>> eventsQueue = new ConcurrentQueue<Pair<DatabaseConnectionEvents, Pair<Guid, object>>>();
        /// <summary>
        /// Manual reset, so once set at shutdown it stays signalled for both worker threads.
        /// </summary>
        private readonly EventWaitHandle stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset); 
        private Thread eventsThread;
        private readonly System.Timers.Timer timer;
        private DateTime nextHeartBeatTime = DateTime.Now;
        private bool isOpened;
        /// <summary>
        /// ODBC connection details keyed by the client id that owns the connection.
        /// </summary>
        private readonly Dictionary<Guid, ConnectionInfo> connectionsOdbc = new Dictionary<Guid, ConnectionInfo>();
        /// <summary>
        /// Per client and per transaction, the change records collected while that transaction is
        /// open.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<DbTransaction, List<RecordChangedHandlerArgs>>> eventsTransactions = new Dictionary<Guid, Dictionary<DbTransaction, List<RecordChangedHandlerArgs>>>();

        #region Memory Manager

        private DateTime nextClearMemTime = DateTime.Now;
        /// <summary>
        /// Copied from GCTimeout in Open(); a value of 0 turns the memory clearing schedule off.
        /// </summary>
        private int clearMemIdleTimeoutMinutes = 2;

        #endregion

        /// <summary>
        /// Self ids parallel to selfDsns: index 0 is the main DSN and index i + 1 is
        /// AdditionalDSNs[i].
        /// </summary>
        public UniqueList<Guid> selfGuids = new UniqueList<Guid>();
        public List<string> selfDsns = new List<string>();

        private readonly RecordsCacheEx cache = new RecordsCacheEx();
        private readonly ConcurrentDictionary<Guid, string> users = new ConcurrentDictionary<Guid, string>();
        /// <summary>
        /// Record change notifications waiting for the change events thread.
        /// </summary>
        private readonly ConcurrentQueue<RecordChangedHandlerArgs> changeEventsQueue = new ConcurrentQueue<RecordChangedHandlerArgs>(); 

        /// <summary>
        /// Cleared with the other per-connection state in CloseAll.
        /// </summary>
        private readonly Dictionary<int, HashSet<string>> testDictionaryFlags = new Dictionary<int, HashSet<string>>();
        private Thread changeEventsThread;

        /// <summary>
        /// Open transactions keyed by Guid; cleared in CloseAll.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DbTransaction> transactions = new ConcurrentDictionary<Guid, DbTransaction>();

        /// <summary>
        /// Private, so callers cannot create instances directly; it sets defaults before loading
        /// plugins and starting the timer and threads.
        /// </summary>
        private DatabaseConnection()
        {
            IsUseRecordsCache = true;
            RecordsCacheSize = 64000;
            IsZipXmlData = false;
            IsBackupRecords = false;
            AdditionalDSNs = new List<string>();
            MaxSQLQueryLength = 1024;
            IsUseSinglePageQuery = false;
            IsUseCachingLinkedRecords = false;
            DefaultIsSaveBothXmlNonXml = false;

            GCTimeout = 2;

            SaveAllAsOneTransaction = true;
            IsUseMultiInsert = true;

            // Reading Console.Title is used as a probe: if it throws, the flag stays true and the
            // Mono form of the program folder is used.
            bool isRunningOnMono = true;
            try
            {
                string title = Console.Title; // exception in this place..
                isRunningOnMono = false;
            }
            catch
            {                
            }

            // The settings file sits in the program folder found above; GetConfig, SetConfig and
            // the schema methods all resolve from this path.
            SettingsPath = Lanlara.Xml.Util.GetProgramFolder(isRunningOnMono) + "SettingsConfigManagerServer.xml";

            // Plugins get a back reference to this object before they load, and their events are
            // routed into this class.
            AutoApplication = new ConfigManagerServerApplication { DBConnection = this };
            AutoApplication.LoadApplicationPlugins();
            AutoApplication.OnSendEventFromPlugin += AutoApplication_OnSendEventFromPlugin;

            // AutoReset is false, so each Start yields a single Elapsed call after one second.
            timer = new System.Timers.Timer { Interval = 1000, AutoReset = false };
            timer.Elapsed += OnTimerTick;
            timer.Start();

            // Cleared before the threads start so they do not see a leftover stop signal.
            stopEvent.Reset();
            eventsThread = new Thread(EventsThreadFunc) { Name = "DatabaseConnection::EventsThread" };
            // The thread receives this instance as its start argument.
            eventsThread.Start(this);

            changeEventsThread = new Thread(ChangeEventsThreadFunc) { Name = "DatabaseConnection::ChangeEventsThread" };
            changeEventsThread.Start(this);
        }

        /// <summary>
        /// Returns how many connections opened; each failure is logged and skipped, so two
        /// additional DSNs with one failing returns 2.
        /// </summary>
        public int Open()
        {
            int numberOpenedConnections = 0;

            // Both lists are rebuilt, so earlier self ids are dropped on every call.
            selfGuids = new UniqueList<Guid>(AdditionalDSNs.Count + 1);
            selfDsns = new List<string>(AdditionalDSNs.Count + 1);

            selfGuids.Add(Guid.NewGuid());
            selfDsns.Add(DatabaseUtil.GetDSN(RecentDSN));

            clearMemIdleTimeoutMinutes = GCTimeout;
            // GCTimeout of 0 pushes the next clear time to DateTime.MaxValue, which is never
            // reached.
            if (clearMemIdleTimeoutMinutes == 0)
            {
                nextClearMemTime = DateTime.MaxValue;
            }

            try
            {
                // A null handler means this internal connection is neither a heartbeat client nor
                // counted against the licence.
                Open(null, selfGuids[0]);
                numberOpenedConnections += 1;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            for (int i = 0; i < AdditionalDSNs.Count; i++)
            {
                try
                {
                    selfGuids.Add(Guid.NewGuid());
                    selfDsns.Add(DatabaseUtil.GetDSN(AdditionalDSNs[i]));

                    // Index i + 1 because slot 0 belongs to the main DSN; checkConnectedCount is
                    // true but a null handler still adds no counted client.
                    Open(selfDsns[i + 1], null, selfGuids[i + 1], Guid.Empty, true);
                    numberOpenedConnections += 1;
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            
            // Set even when no connection opened, so GetStatus then reports the database as
            // opened.
            isOpened = true;

            // Plugins are told the databases are open only after every DSN has been tried.
            AutoApplication.DoDatabasesOpened();

            return numberOpenedConnections;
        } 

        /// <summary>
        /// Opens the main DSN for the given id, applying the licence limit; it follows the same
        /// steps as the public overload without matching a DSN name.
        /// </summary>
        private OpenDBErrors Open(Delegate func, Guid id)
        {
            OpenDBErrors result;

            Log.Write("%OpeningDSN%", new[] { DatabaseUtil.GetDSN(RecentDSN) }, LogRoute.Log.LogLevel.Debug);

            lock (currentConnectionsLock)
            {
                // A known id only has its heartbeat handler replaced; no second connection is
                // opened.
                if (hearBeatClients.Contains(id))
                {
                    UnsubscribeEvent(DatabaseConnectionEvents.HeartBeat, id);
                    SubscribeEvent(DatabaseConnectionEvents.HeartBeat, func, id);
                    result = OpenDBErrors.OK;
                }
                else
                {
                    // The limit counts only clients that opened with a handler, so internal
                    // null-handler opens never use a slot.
                    if (countedClients.Count < License.MaxConnections)
                    {
                        result = OpenDBErrors.OK;
                        SubscribeEvent(DatabaseConnectionEvents.HeartBeat, func, id);
                        if (func != null)
                        {
                            hearBeatClients.Add(id);
                            countedClients.Add(id);
                        }

                        // The lock covers a new local object, so it only serialises work within
                        // this block.
                        var connection = new OdbcConnection();
                        lock (connection)
                        {
                            connection.ConnectionString = RecentDSN;
                            connection.Open();
                            ConnectionInfo info =
                                new ConnectionInfo
                                {
                                    connection = connection,
                                    isWorkWithBlobs = true,
                                    connectionStringHash = RecentDSN.GetHashCode(),
                                    dsnName = DatabaseUtil.GetDSN(RecentDSN),
                                    selfGuid = GetSelfGuid(DatabaseUtil.GetDSN(RecentDSN)),
                                    isStoreAsXml = true,
                                    isSaveBothXmlNonXml = DefaultIsSaveBothXmlNonXml
                                };

                            // Registered before the calls below that take id, so they run after
                            // the connection is stored under that id.
                            connectionsOdbc.Add(id, info);

                            // load the database type for this connection
                            info.isStoreAsXml = GetDatabaseType(id) == DatabaseType.Xml;

                            // Oracle connections are marked as not handling byte data.
                            if (IsOracle(id))
                            {
                                info.isWorkWithBlobs = false;
                            }

                            // preload schema info for this connection
                            string schemaAsString = LoadSchemaAsString(false, info.selfGuid);
                            // Schema and version are read once here and kept in ConnectionInfo for
                            // later use on this connection.
                            info.schema = DatabaseUtil.LoadSchema(schemaAsString);

                            // preload the version number from the database for this connection
                            info.version = GetDatabaseVersionHelper(info.selfGuid);

                            // X8 prints the connection string hash as eight hex digits.
                            Log.Write(string.Format("ODBC connection open: {0} ('{1}'), hash: {2:X8}", id, connection.Driver, info.connectionStringHash), LogRoute.Log.LogLevel.Debug);
                        }
                    }
                    else
                    {
                        result = OpenDBErrors.MaxConnectionsExceeded;
                    }
                }

                if (func != null)
                {
                    Log.Write(string.Format(Lanlara.Xml.Messages.Get("CurrentAndMaxConnections_CMServer"), countedClients.Count, License.MaxConnections));
                }
            }
            Log.Write("Result: " + result, LogRoute.Log.LogLevel.Verbose);
            
            return result;
        }

        /// <summary>
        /// Opens a connection for a client, picking the connection string by matching dsn against
        /// AdditionalDSNs first and RecentDSN second.
        /// </summary>
        public OpenDBErrors Open(string dsn, Delegate func, Guid id, Guid mainClientId, bool checkConnectedCount)
        {
            OpenDBErrors result;
            // When no DSN name can be extracted, the raw string is used for the log line.
            string name = DatabaseUtil.GetDSN(dsn);
            if (string.IsNullOrEmpty(name))
            {
                name = dsn;
            }
            Log.Write("%OpeningDSN%", new[] { name }, LogRoute.Log.LogLevel.Debug);

            lock (currentConnectionsLock)
            {
                // A repeat id only swaps its heartbeat handler; its connection and counts stay as
                // they are.
                if (hearBeatClients.Contains(id))
                {
                    UnsubscribeEvent(DatabaseConnectionEvents.HeartBeat, id);
                    SubscribeEvent(DatabaseConnectionEvents.HeartBeat, func, id);
                    result = OpenDBErrors.OK;
                }
                else
                {
                    // The licence check is skipped when checkConnectedCount is false or when
                    // mainClientId is already connected, since such a client joins its main
                    // client.
                    if (!checkConnectedCount || countedClients.Count < License.MaxConnections || (mainClientId != Guid.Empty && hearBeatClients.Contains(mainClientId)))
                    {
                        // The result and client registration are recorded before any DSN is
                        // matched, so a DSNNotFound result below comes after these have been set.
                        result = OpenDBErrors.OK;
                        SubscribeEvent(DatabaseConnectionEvents.HeartBeat, func, id);
                        if (func != null)
                        {
                            hearBeatClients.Add(id);
                            // Without a main client the id takes a licence slot; otherwise it is
                            // filed under its main client and uncounted.
                            if (mainClientId == Guid.Empty)
                            {
                                countedClients.Add(id);
                            }
                            else
                            {
                                if (!additionalClients.ContainsKey(mainClientId))
                                {
                                    additionalClients.Add(mainClientId, new UniqueList<Guid>());
                                }
                                additionalClients[mainClientId].Add(id);
                            }
                        }

                        bool foundConnection = false;

                        foreach (string strAdditionalDSN in AdditionalDSNs)
                        {
                            // Matches the full string, its extracted DSN against dsn, or both
                            // extracted DSNs; only the first matching entry is used.
                            if (strAdditionalDSN == dsn 
                                || DatabaseUtil.GetDSN(strAdditionalDSN) == dsn 
                                || DatabaseUtil.GetDSN(strAdditionalDSN) == DatabaseUtil.GetDSN(dsn))
                            {
                                // An id that already has a connection keeps it, though the DSN
                                // still counts as found.
                                if (!connectionsOdbc.ContainsKey(id))
                                {
                                    var connection = new OdbcConnection();
                                    lock (connection)
                                    {
                                        connection.ConnectionString = strAdditionalDSN;
                                        connection.Open();
                                        ConnectionInfo info =
                                            new ConnectionInfo
                                            {
                                                connection = connection,
                                                isWorkWithBlobs = true,
                                                connectionStringHash = strAdditionalDSN.GetHashCode(),
                                                dsnName = DatabaseUtil.GetDSN(strAdditionalDSN),
                                                selfGuid = GetSelfGuid(DatabaseUtil.GetDSN(strAdditionalDSN)),
                                                isStoreAsXml = true,
                                                isSaveBothXmlNonXml = DefaultIsSaveBothXmlNonXml
                                            };

                                        connectionsOdbc.Add(id, info);

                                        // load the database type for this connection
                                        info.isStoreAsXml = GetDatabaseType(id) == DatabaseType.Xml;

                                        if (IsOracle(id))
                                        {
                                            info.isWorkWithBlobs = false;
                                        }

                                        // preload schema info for this connection
                                        string schemaAsString = LoadSchemaAsString(false, info.selfGuid);
                                        info.schema = DatabaseUtil.LoadSchema(schemaAsString);

                                        // preload the version number from the database for this connection
                                        info.version = GetDatabaseVersionHelper(info.selfGuid);

                                        Log.Write(string.Format("ODBC connection open: {0} ('{1}'), hash: {2:X8}", id, connection.Driver, info.connectionStringHash), LogRoute.Log.LogLevel.Debug);
                                    }
                                }
                                foundConnection = true;
                                break;
                            }
                        }

                        if (!foundConnection)
                        {
                            // With no main DSN configured, any unmatched dsn gives DSNNotFound.
                            if (!String.IsNullOrEmpty(RecentDSN))
                            {
                                // The literal "Config Manager Server" and a null or empty dsn also
                                // select the main DSN.
                                if (RecentDSN == dsn 
                                    || DatabaseUtil.GetDSN(RecentDSN) == dsn 
                                    || DatabaseUtil.GetDSN(RecentDSN) == DatabaseUtil.GetDSN(dsn)
                                    || dsn == "Config Manager Server"
                                    || string.IsNullOrEmpty(dsn))
                                {
                                    if (!connectionsOdbc.ContainsKey(id))
                                    {
                                        var connection = new OdbcConnection();
                                        lock (connection)
                                        {
                                            connection.ConnectionString = RecentDSN;
                                            connection.Open();
                                            ConnectionInfo info =
                                                new ConnectionInfo
                                                {
                                                    connection = connection,
                                                    isWorkWithBlobs = true,
                                                    connectionStringHash = RecentDSN.GetHashCode(),
                                                    dsnName = DatabaseUtil.GetDSN(RecentDSN),
                                                    selfGuid = GetSelfGuid(DatabaseUtil.GetDSN(RecentDSN)),
                                                    isStoreAsXml = true,
                                                    isSaveBothXmlNonXml = DefaultIsSaveBothXmlNonXml
                                                };

                                            connectionsOdbc.Add(id, info);

                                            // load the database type for this connection
                                            info.isStoreAsXml = GetDatabaseType(id) == DatabaseType.Xml;

                                            if (IsOracle(id))
                                            {
                                                info.isWorkWithBlobs = false;
                                            }

                                            // preload schema info for this connection
                                            string schemaAsString = LoadSchemaAsString(false, info.selfGuid);
                                            info.schema = DatabaseUtil.LoadSchema(schemaAsString);

                                            // preload the version number from the database for this connection
                                            info.version = GetDatabaseVersionHelper(info.selfGuid);

                                            Log.Write(string.Format("ODBC connection open: {0} ('{1}'), hash: {2:X8}", id, connection.Driver, info.connectionStringHash), LogRoute.Log.LogLevel.Debug);
                                        }
                                    }
                                }
                                else
                                {
                                    result = OpenDBErrors.DSNNotFound;
                                }
                            }
                            else
                            {
                                result = OpenDBErrors.DSNNotFound;
                            }
                        }
                    }
                    else
                    {
                        result = OpenDBErrors.MaxConnectionsExceeded;
                    }
                }

                if (func != null)
                {
                    if (checkConnectedCount)
                    {
                        Log.Write(string.Format(Lanlara.Xml.Messages.Get("CurrentAndMaxConnections_CMServer"), countedClients.Count, License.MaxConnections));
                    }
                }
            }
            Log.Write("Result: " + result, LogRoute.Log.LogLevel.Verbose);

            return result;
        }

        
        /// <summary>
        /// Only ids in hearBeatClients are closed; any other id just leads to the count being
        /// logged when func is set.
        /// </summary>
        public void Close(Delegate func, Guid id)
        {
            lock (currentConnectionsLock)
            {
                if (hearBeatClients.Contains(id))
                {
                    try
                    {
                        // A reader failure is logged so the rest of the cleanup still runs.
                        CloseReader(id);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }

                    UnsubscribeEvent(DatabaseConnectionEvents.HeartBeat, func, id);
                    // List removal is tied to a non-null handler, matching Open, which adds ids to
                    // these lists only when a handler is given.
                    if (func != null)
                    {
                        hearBeatClients.Remove(id);
                        countedClients.Remove(id);
                        // Reassigns or detaches additional clients so the licence count stays
                        // consistent after this id leaves.
                        RemoveFromAdditionalClients(id);
                    }
                    UnsubscribeAllEvents(id);
                    if (connectionsOdbc.ContainsKey(id))
                    {
                        // Closed and removed inside a lock on its ConnectionInfo.
                        lock (connectionsOdbc[id])
                        {
                            connectionsOdbc[id].connection.Close();
                            connectionsOdbc.Remove(id);
                        }
                    }

                    if (eventsTransactions.ContainsKey(id))
                    {
                        eventsTransactions[id].Clear();
                        eventsTransactions.Remove(id);
                    }

                    string msg;
                    // The removed value is not needed; only the entry is dropped.
                    users.TryRemove(id, out msg);
                }

                if (func != null)
                {
                    Log.Write(string.Format(Lanlara.Xml.Messages.Get("CurrentAndMaxConnections_CMServer"), countedClients.Count, License.MaxConnections));
                }
            }
        }

        /// <summary>
        /// Tears down plugins, worker threads, queued events and every connection, leaving the
        /// object in the unopened state.
        /// </summary>
        public void CloseAll()
        {
            // Unhooked before plugins unload so no plugin event arrives during teardown.
            AutoApplication.OnSendEventFromPlugin -= AutoApplication_OnSendEventFromPlugin;
            AutoApplication.UnloadPlugins();

            // The stop signal is set before each Join, and each thread field is nulled so a later
            // call skips the Join.
            stopEvent.Set();
            if (eventsThread != null)
            {
                eventsThread.Join();
                eventsThread = null;
            }

            if (changeEventsThread != null)
            {
                changeEventsThread.Join();
                changeEventsThread = null;
            }

            // Queued events are discarded, not delivered.
            while (!eventsQueue.IsEmpty)
            {
                Pair<DatabaseConnectionEvents, Pair<Guid, object>> eventPair;
                eventsQueue.TryDequeue(out eventPair);
            }

            while (!changeEventsQueue.IsEmpty)
            {
                RecordChangedHandlerArgs recordChangedHandlerArgs;
                changeEventsQueue.TryDequeue(out recordChangedHandlerArgs);
            }

            // Cleared under a lock on the dictionary itself.
            lock (events)
            {
                events.Clear();
            }

            lock (currentConnectionsLock)
            {
                eventsTransactions.Clear();
                // Connections are closed inside the loop and the dictionary is cleared only after
                // it, so the key collection is not modified during enumeration.
                foreach (Guid guid in connectionsOdbc.Keys)
                {
                    try
                    {
                        CloseReader(guid);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }

                    connectionsOdbc[guid].connection.Close();
                }
                hearBeatClients.Clear();
                connectionsOdbc.Clear();
                countedClients.Clear();
                additionalClients.Clear();
                users.Clear();
                testDictionaryFlags.Clear();
                transactions.Clear();
                // GetStatus stops reporting DatabaseOpened from here on.
                isOpened = false;
            }
        }

        /// <summary>
        /// Handles a leaving client in one of two roles: a main client, whose first additional
        /// client takes its place, or an additional client, which is unlinked.
        /// </summary>
        private void RemoveFromAdditionalClients(Guid id)
        {
            try
            {
                if (additionalClients.ContainsKey(id))
                {
                    // Example: main M with additional [A, B] leaves; A becomes a main client with
                    // [B] and is added to countedClients.
                    if (additionalClients[id].Count > 0)
                    {
                        // Copied so the entry for id can be removed before the list is reused.
                        var activeClients = new UniqueList<Guid>(additionalClients[id]);
                        var mainClient = activeClients[0];
                        activeClients.RemoveAt(0);
                        additionalClients.Remove(id);
                        // If the promoted client already has its own additional list, the
                        // remaining ids are appended to it.
                        if (additionalClients.ContainsKey(mainClient))
                        {
                            additionalClients[mainClient].AddRange(activeClients);
                        }
                        else
                        {
                            additionalClients.Add(mainClient, new UniqueList<Guid>(activeClients));
                        }
                        countedClients.Add(mainClient);
                    }
                    else
                    {
                        // A main client with no additional clients just loses its empty entry.
                        additionalClients.Remove(id);
                    }
                }
                else
                {
                    // The id is looked for in every main client's list; only the first list
                    // holding it is changed.
                    foreach (var pair in additionalClients)
                    {
                        if (pair.Value.Contains(id))
                        {
                            pair.Value.Remove(id);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Stops the threads and drains the queues, closes the self connections and timer, then
        /// calls CloseAll, whose thread steps are skipped because the fields are already null.
        /// </summary>
        public void Dispose()
        {
            stopEvent.Set();
            if (eventsThread != null)
            {
                eventsThread.Join();
                eventsThread = null;
            }

            if (changeEventsThread != null)
            {
                changeEventsThread.Join();
                changeEventsThread = null;
            }

            while (!eventsQueue.IsEmpty)
            {
                Pair<DatabaseConnectionEvents, Pair<Guid, object>> eventPair;
                eventsQueue.TryDequeue(out eventPair);
            }

            while (!changeEventsQueue.IsEmpty)
            {
                RecordChangedHandlerArgs recordChangedHandlerArgs;
                changeEventsQueue.TryDequeue(out recordChangedHandlerArgs);
            }

            foreach (Guid guid in selfGuids)
            {
                // Close with a null handler acts only on ids present in hearBeatClients.
                Close(null, guid);
            }

            if (timer != null) timer.Close();

            CloseAll();
        }

        /// <summary>
        /// Returns the settings file text read as UTF-8, or null after logging a read error.
        /// </summary>
        public string GetConfig()
        {
            string result = null;
            try
            {
                using (TextReader tr = new StreamReader(SettingsPath, Encoding.UTF8))
                {
                    result = tr.ReadToEnd();
                }
            }
            catch(Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        /// <summary>
        /// Returns the main settings schema with plugin settings merged into its plugin sequence,
        /// or null if the main schema cannot be loaded.
        /// </summary>
        public string GetConfigSchema()
        {
            string result = null;
            try
            {
                var pluginsConfigSchemas = AutoApplication.GetPluginsConfigSchemas();
                // The schema file is found through the schema location in the settings file,
                // resolved relative to it.
                string schemaPath = Lanlara.Xml.Util.CreateAbsolutePath(SettingsPath, Lanlara.Xml.Util.GetSchemaLocation(SettingsPath));
                var document = new XmlDocument();
                document.Load(schemaPath);

                var typeNodeSettings = Lanlara.Xml.Util.GetSchemaTypeDef(document.DocumentElement, settingsPluginNode);
                var nodeWhereAdd = Lanlara.Xml.Util.GetNode(typeNodeSettings, settingsPluginNodeAdditional);

                // Each pair's First holds a plugin schema; a plugin that fails to parse is logged
                // and skipped.
                foreach (var pair in pluginsConfigSchemas)
                {
                    try
                    {
                        var additionalDocument = new XmlDocument();
                        additionalDocument.LoadXml(pair.First);
                        var additionalTypeNodeSettings = Lanlara.Xml.Util.GetSchemaTypeDef(additionalDocument.DocumentElement, settingsPluginNode);
                        if (additionalTypeNodeSettings != null)
                        {
                            var nodeWhatAdd = Lanlara.Xml.Util.GetNode(additionalTypeNodeSettings, settingsPluginNodeAdditional);
                            if (nodeWhatAdd != null)
                            {
                                var importNode = document.ImportNode(nodeWhatAdd, true);
                                // Only the first child of the plugin's sequence is appended to the
                                // main sequence.
                                nodeWhereAdd.AppendChild(importNode.FirstChild);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
                
                result = document.OuterXml;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        /// <summary>
        /// Returns the main localization document with each plugin's messages added to the groups
        /// of the same name, or null on failure.
        /// </summary>
        public string GetConfigSchemaLocalization()
        {
            string result = null;
            try
            {
                string fullPathToSchema = Lanlara.Xml.Util.CreateAbsolutePath(SettingsPath, Lanlara.Xml.Util.GetSchemaLocation(SettingsPath));
                XmlSchema schema = LoadSchemaHelper(fullPathToSchema);
                if (schema != null)
                {
                    // The file name comes from the compiled schema plus a fixed
                    // ".ConfigManagerServer" suffix, in the settings folder.
                    string pathLocalization = Lanlara.Xml.Util.GetFolder(SettingsPath) + Lanlara.Xml.Util.GetLocalizationFileName(schema) + ".ConfigManagerServer";
                    var document = new XmlDocument();
                    document.Load(pathLocalization);
                    var messagesNode = Lanlara.Xml.Util.GetNode(document.DocumentElement, localizationMessagesNodeName);
                    var nodes = new Dictionary<string, XmlNode>();
                    var node = messagesNode.FirstChild;
                    while (node != null)
                    {
                        // Groups are indexed by element name; a repeated name makes Add throw, and
                        // the outer catch then returns null.
                        nodes.Add(node.Name, node);
                        node = node.NextSibling;
                    }

                    var pluginsConfigSchemas = AutoApplication.GetPluginsConfigSchemas();
                    foreach (var pair in pluginsConfigSchemas)
                    {
                        try
                        {
                            var additionalDocument = new XmlDocument();
                            // Each pair's Second holds a plugin localization document.
                            additionalDocument.LoadXml(pair.Second);
                            var additionalMessagesNode = Lanlara.Xml.Util.GetNode(additionalDocument.DocumentElement, localizationMessagesNodeName);
                            var nodeWhatAdd = additionalMessagesNode.FirstChild;
                            while (nodeWhatAdd != null)
                            {
                                // Plugin groups without a same-named group in the main file are
                                // ignored.
                                if (nodes.TryGetValue(nodeWhatAdd.Name, out node))
                                {
                                    var nodeMessage = nodeWhatAdd.FirstChild;
                                    while (nodeMessage != null)
                                    {
                                        // The next sibling is read first, and each message is
                                        // copied into the main document before being appended.
                                        var next = nodeMessage.NextSibling;
                                        var importNode = document.ImportNode(nodeMessage, true);
                                        node.AppendChild(importNode);
                                        nodeMessage = next;
                                    }
                                }
                                nodeWhatAdd = nodeWhatAdd.NextSibling;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex);
                        }
                    }
                    result = document.OuterXml;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        /// <summary>
        /// Reads and compiles one schema file and returns the first schema in the set, or null
        /// after a schema error.
        /// </summary>
        private static XmlSchema LoadSchemaHelper(string schemaPath)
        {
            string schemaText = String.Empty;

            try
            {
                using (TextReader tr = new StreamReader(schemaPath))
                {
                    schemaText = tr.ReadToEnd();
                }

                var myXmlSchemaSet = new XmlSchemaSet();

                using (XmlReader xmlreader = XmlReader.Create(new StringReader(schemaText)))
                {
                    // A null target namespace makes the set take the namespace declared in the
                    // schema itself.
                    myXmlSchemaSet.Add(null, xmlreader);
                    myXmlSchemaSet.Compile();

                    foreach (XmlSchema myschema in myXmlSchemaSet.Schemas())
                    {
                        return myschema;
                    }
                }
            }
            catch (XmlSchemaException exception)
            {
                // On a schema error it logs the message with up to 128 characters either side of
                // the error position on the failing line.
                string[] lines = schemaText.Split('\n');
                string snippet = "";
                if (exception.LineNumber > 0 && lines.Length >= exception.LineNumber)
                {
                    int start = (exception.LinePosition - 128) >= 0 ? exception.LinePosition - 128 : 0;
                    // Example: position 50 on a 300-character line gives start 0 and end 178.
                    int end = (exception.LinePosition + 128) < lines[exception.LineNumber - 1].Length ? exception.LinePosition + 128 : lines[exception.LineNumber - 1].Length;
                    snippet = lines[exception.LineNumber - 1].Substring(start, end - start);
                }
                string message = string.Format("{0}\n( {1} )", exception.Message, snippet);
                Log.Write(message);
            }

            return null;
        }

        /// <summary>
        /// Replaces the settings file with the given text; errors are logged, not thrown.
        /// </summary>
        public void SetConfig(string config)
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    // Attributes are reset to Normal first so Delete also works on a read-only
                    // file.
                    File.SetAttributes(SettingsPath, FileAttributes.Normal);
                    File.Delete(SettingsPath);
                }

                using (TextWriter tw = new StreamWriter(SettingsPath))
                {
                    tw.Write(config);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Builds the status flags from licence mode and whether Open() has run since the last
        /// CloseAll.
        /// </summary>
        public ConfigManagerServerStatusInfo GetStatus()
        {
            var flags = new ConfigManagerServerStatusInfo.StatusFlagsInfo();
            if (License.IsDemoMode)
            {
                flags |= ConfigManagerServerStatusInfo.StatusFlagsInfo.DemoMode;
            }
            if (isOpened)
            {
                flags |= ConfigManagerServerStatusInfo.StatusFlagsInfo.DatabaseOpened;
            }
            return new ConfigManagerServerStatusInfo(flags);
        }

        /// <summary>
        /// Builds a bug report with the settings file, log file and version info, then returns the
        /// bytes GetFile gives for the returned string, or null after logging a failure.
        /// </summary>
        public byte[] GetBugReport()
        {
            try
            {
                string result = BugReport.MakeSilentBugReport(
                    zipBugReportFile, 
                    SettingsPath, 
                    LogRoute.Log.LogFileName,
                    GetVersionInfoBugReport(),
                    null);

                return GetFile(result);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return null;
        }
    }
}
