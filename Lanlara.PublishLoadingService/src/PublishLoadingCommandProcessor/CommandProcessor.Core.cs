using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using Lanlara.ConfigMaster;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara.PublishLibrary;
using Lanlara.PublishLoadingService.Automation;
using Lanlara.Xml;

namespace Lanlara.PublishLoadingCommandProcessor
{
    /// <summary>
    /// Derives from MarshalByRefObject so that Remoting calls and client callbacks reach the one
    /// live instance by reference, not a copy; InitializeLifetimeService below keeps that reference
    /// alive for as long as the process runs.
    /// </summary>
    public class CommandProcessor : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Interval in milliseconds of the one-shot timer: with AutoReset off, OnTimerTick starts
        /// the timer again in its finally block unless stopEvent is set, so ticks never overlap and
        /// the period is one second plus the time the tick itself takes.
        /// </summary>
        private const int timerTimeout = 1000;
        /// <summary>
        /// Polling period in milliseconds of EventsThreadFunc; it is also reused as the sleep step
        /// while loader_OnTerminalConnecting waits for an earlier loading session of the same
        /// terminal to end.
        /// </summary>
        private const int eventsThreadTimeout = 10;
        /// <summary>
        /// The messages-and-progress thread wakes every 50 ms and takes at most 100 queued entries
        /// per pass into one batch, so a burst of 250 messages is delivered as three batches of
        /// 100, 100 and 50 over roughly 150 ms.
        /// </summary>
        private const int messagesAndProgressEventsThreadTimeout = 50;
        private const int maxMessagesAndProgressEvents = 100;
        /// <summary>
        /// Same batching rule for NodeChanged and NodeInserted entries: up to 100 per 50 ms pass,
        /// delivered to subscribers as one plural argument object per event type.
        /// </summary>
        private const int changeNodesEventsThreadTimeout = 50;
        private const int maxChangeNodesEvents = 100; 

        /// <summary>
        /// Schema flag names looked up by LoadInstallationsDictionaries; the OS and soft
        /// installation dictionaries are loaded only when the schema carries the matching flag.
        /// </summary>
        private const string SmartOSLoadingFlag = "SmartOSLoading";
        private const string SmartSoftLoadingFlag = "SmartSoftLoading";
        /// <summary>
        /// Archive name handed to BugReport.MakeSilentBugReport; GetBugReport then reads the
        /// produced file back as bytes.
        /// </summary>
        private const string zipBugReportFile = "DownloadServerReportBug.zip";
        /// <summary>
        /// Paths used by GetConfigSchema: the first selects the Settings/PlugIn type definition in
        /// a settings schema, the second the xs:sequence inside it, where plugin schema fragments
        /// are appended.
        /// </summary>
        private const string settingsPluginNode = "Settings/PlugIn";
        private const string settingsPluginNodeAdditional = "xs:complexType/xs:sequence";
        /// <summary>
        /// Name of the element holding localized messages, both in the server localization file and
        /// in each plugin's localization text merged into it.
        /// </summary>
        private const string localizationMessagesNodeName = "Messages";
        /// <summary>
        /// Fallback schema file, looked for in the settings folder when the schema location
        /// referenced by the settings file does not exist.
        /// </summary>
        private const string defaultSchemaName = "SettingsServer.xsd";

        /// <summary>
        /// Created on the first read of Instance; the constructor is private, so that getter is the
        /// only way an instance comes into being.
        /// </summary>
        private static CommandProcessor instance;
        /// <summary>
        /// Set to true as the last step of a successful Start and to false as the first step of
        /// Stop; the subscription and queueing methods return without doing anything while it is
        /// false, so requests made before start-up finishes or after a failed start are dropped
        /// silently.
        /// </summary>
        private bool isInited;
        private Thread publishThread;
        private Thread verifyThread;
        private Thread eventsThread;
        private Thread messagesAndProgressEventsThread;
        private Thread changeNodesEventsThread;
        /// <summary>
        /// Created in Start; null while Start has not reached it, which GetStatus and Stop check
        /// before using it.
        /// </summary>
        private Loader loader;
        /// <summary>
        /// Database id, taken from the first connection of the verify/publish pool, to the pools
        /// and schema data of that database; filled in Start and emptied in Stop, and used by
        /// request handlers to resolve the database id sent with each request.
        /// </summary>
        private readonly Dictionary<Guid, DatabaseInfo> databases = new Dictionary<Guid, DatabaseInfo>();
        /// <summary>
        /// Pending publish requests as anchor, requesting client id and database id; the verify
        /// queue adds a fourth flag that is true when the terminal must be published right after a
        /// successful verification.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<CAnchor, Guid, Guid>> publishingQueue = new ConcurrentQueue<Tuple<CAnchor, Guid, Guid>>();
        private readonly ConcurrentQueue<Tuple<CAnchor, Guid, Guid, bool>> verifyingQueue = new ConcurrentQueue<Tuple<CAnchor, Guid, Guid, bool>>();
        /// <summary>
        /// Event entries as event type plus client id and argument; a client id of Guid.Empty means
        /// the event goes to every subscriber of that type, any other id to that client's delegates
        /// alone.
        /// </summary>
        private readonly ConcurrentQueue<Pair<CommandProcessorEvents, Pair<Guid, object>>> eventsQueue = new ConcurrentQueue<Pair<CommandProcessorEvents, Pair<Guid, object>>>();
        private readonly ConcurrentQueue<Pair<CommandProcessorEvents, Pair<Guid, object>>> messagesAndProgressEventsQueue = new ConcurrentQueue<Pair<CommandProcessorEvents, Pair<Guid, object>>>();
        private readonly ConcurrentQueue<Pair<CommandProcessorEvents, Pair<Guid, object>>> changeNodesEventsQueue = new ConcurrentQueue<Pair<CommandProcessorEvents, Pair<Guid, object>>>();
        /// <summary>
        /// Manual-reset, so once Stop sets it every polling loop and the folder clean-up see it on
        /// their next check and exit; Start resets it before creating the threads, which matters
        /// when Start runs after an earlier Stop.
        /// </summary>
        private readonly EventWaitHandle stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Event type to client id to that client's delegates; guarded by lock(events), and
        /// delivery works on a copy taken by FirePrepareDelegatesHelper, so subscribing or
        /// unsubscribing during delivery does not alter the lists being iterated.
        /// </summary>
        private readonly Dictionary<CommandProcessorEvents, Dictionary<Guid, UniqueList<Delegate>>> events = new Dictionary<CommandProcessorEvents, Dictionary<Guid, UniqueList<Delegate>>>();
        /// <summary>
        /// Terminal id to the document built for that terminal while it is loading;
        /// OnPublishNeeded, OnParametersRepackNeeded and doc_NodeChanged look documents up here.
        /// </summary>
        private readonly ConcurrentDictionary<string, XmlWithSchemaDocument> terminalDocuments = new ConcurrentDictionary<string, XmlWithSchemaDocument>();
        /// <summary>
        /// Terminal id to the serial number of the device loading it; loader_OnTerminalConnecting
        /// rejects a second connection for the same id when the serial differs.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> loadingTerminals = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Set by OpenDatabase when the terminals table holds more records than License.MaxNodes
        /// and LicenseOnSAM.CheckLicenseOnSAM(true) returns true; GetStatus reports it as
        /// MaxTerminalsExceeded.
        /// </summary>
        private bool maxTerminalsExceeded;
        /// <summary>
        /// Starts at construction time, so the first timer tick sends a heartbeat at once; later
        /// ticks push it HeartbeatTimeout seconds ahead.
        /// </summary>
        private DateTime nextHeartBeatTime = DateTime.Now;
        private readonly StatisticInfo statistic = new StatisticInfo();
        /// <summary>
        /// Created in Start with initial and maximum count both
        /// ServerMaxPublishingVerifyingTerminalsThreads; OnPublishNeeded holds one slot while it
        /// verifies and publishes, which caps how many loader-triggered publications run at the
        /// same time.
        /// </summary>
        private Semaphore currentOnPublishNeeded;
        /// <summary>
        /// Number of PublishNodes work items currently running, changed with Interlocked;
        /// PublishThreadFunc subtracts it from the thread limit to decide how many new batches to
        /// hand out.
        /// </summary>
        private int currentPublishingThreads;
        private int currentVerifyingThreads;
        /// <summary>
        /// Starts at construction time, so the first tick clears memory; Start sets it to
        /// DateTime.MaxValue when GCTimeout is 0, which turns the periodic clear off.
        /// </summary>
        private DateTime nextClearMemTime = DateTime.Now;
        private int clearMemIdleTimeoutMinutes = 2; // задается параметром GCTimeout
        private readonly System.Timers.Timer timer;
        /// <summary>
        /// Anchors currently inside a verify batch; the value is only a placeholder.
        /// VerifyThreadFunc drops, with a DuplicateTerminal log entry, an anchor that is already
        /// present, and VerifyNodesHelper removes the anchor once its result has been reported.
        /// </summary>
        private readonly ConcurrentDictionary<CAnchor, bool> currentVerifyingTerminals = new ConcurrentDictionary<CAnchor, bool>();
        /// <summary>
        /// Same bookkeeping for publish batches: filled by PublishThreadFunc and emptied per anchor
        /// by PublishNodesHelper.
        /// </summary>
        private readonly ConcurrentDictionary<CAnchor, bool> currentPublishingTerminals = new ConcurrentDictionary<CAnchor, bool>();
        /// <summary>
        /// Schedule of the automatic publish folder clean-up, copied from PublishPluginSettings in
        /// Start and read by OnTimerTick.
        /// </summary>
        private static bool useCleanPublishFolder;
        private static string cleanPublishFolderTime;
        /// <summary>
        /// Defaults to one day after the type is first used; Start recomputes it from
        /// CleanPublishFolderTime when the clean-up is enabled.
        /// </summary>
        private static DateTime nextCleanPublishFolderTime = DateTime.Now.AddDays(1);
        private static Log.WeekDays cleanPublishFolderWeekdays;
        /// <summary>
        /// Non-null while a background clean-up runs; the thread clears it when it finishes, so
        /// CleanPublishFolderAsync starts a new thread only after the previous one is done.
        /// </summary>
        private Thread cleanPublishFolderThread;
        private readonly IPAddress localIP;

        /// <summary>
        /// The order matters: the timer must exist before Start starts it, and plugins are loaded
        /// and their event handler attached before Start so that FireDatabaseOpened and
        /// FireOnStarted reach them.
        /// </summary>
        private CommandProcessor()
        {
            // AutoReset is off, so each Elapsed runs once and OnTimerTick decides whether to start
            // the next tick.
            timer = new System.Timers.Timer { AutoReset = false, Interval = timerTimeout };
            timer.Elapsed += OnTimerTick;

            AutoApplication = new DownloadServerApplication();
            AutoApplication.LoadApplicationPlugins();
            AutoApplication.OnSendEventFromPlugin += AutoApplication_OnSendEventFromPlugin;

            localIP = Util.GetLocalAddress();

            // Start catches its own exceptions, so construction completes even when databases fail
            // to open; in that case isInited stays false and the queueing methods ignore calls.
            Start();
        }

        public void Dispose()
        {
            // Called by the hosting service when it stops; plugins are detached and unloaded, then
            // Stop joins the threads and closes the pools, and finally the timer is released.
            AutoApplication.OnSendEventFromPlugin -= AutoApplication_OnSendEventFromPlugin;
            AutoApplication.UnloadPlugins();
            Stop();
            if (timer != null)
                timer.Close();
            GC.SuppressFinalize(this);
        }

        public override Object InitializeLifetimeService()  
        {
            // A null lease means the Remoting infrastructure never expires this object, so idle
            // clients do not lose their reference.
            return null;
        }

        /// <summary>
        /// Общедоступный экземпляр объекта приложения (создаётся при необходимости)
        /// </summary>
        internal static CommandProcessor Instance
        {
            get
            {
                // The first access runs the constructor, which opens the databases and starts the
                // threads; later accesses return the same object.
                if (instance == null)
                    instance = new CommandProcessor();
                return instance;
            }
        }

        /// <summary>
        /// Плагин приложения
        /// </summary>
        public DownloadServerApplication AutoApplication { get; private set; }

        private void Start()
        {
            // Only database storage is supported; with any other storage type Start logs and
            // returns before anything is started, leaving isInited false.
            if (Settings.Storage != Settings.StorageType.Database)
            {
                Log.Write("%ServiceDoesntWorkWithFiles_DS%");
                return;
            }
            try
            {
                #region init threadpool parameter
                // Only positive settings are applied, and the same value is used for worker and
                // completion-port threads; the actual limits are read back afterwards so the log
                // shows what the pool really uses.
                if (PublishPluginSettings.MaxThreadsInThreadPool > 0)
                    ThreadPool.SetMaxThreads(PublishPluginSettings.MaxThreadsInThreadPool, PublishPluginSettings.MaxThreadsInThreadPool);
                if (PublishPluginSettings.MinThreadsInThreadPool > 0)
                    ThreadPool.SetMinThreads(PublishPluginSettings.MinThreadsInThreadPool, PublishPluginSettings.MinThreadsInThreadPool);
                int workerThreads, completionPortThreads;
                ThreadPool.GetMinThreads(out workerThreads, out completionPortThreads);
                int maxWorkerThreads, maxCompletionPortThreads;
                ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxCompletionPortThreads);

                Log.Write("Info", string.Format("MinThreadsInThreadPool={0}, MaxThreadsInThreadPool={1}", workerThreads, maxWorkerThreads), Log.LogLevel.Full);
                Log.Write("Info", string.Format("ServerMaxPublishingVerifyingConnectionsPoolSize={0}, ServerMaxLoadingConnectionsPoolSize={1}",
                    PublishPluginSettings.ServerMaxPublishingVerifyingConnectionsPoolSize, PublishPluginSettings.ServerMaxLoadingConnectionsPoolSize), Log.LogLevel.Full);

                #endregion
                // The clean-up schedule is kept in static fields so that OnTimerTick reads it
                // without going back to the settings.
                useCleanPublishFolder = PublishPluginSettings.UseCleanPublishFolder;
                cleanPublishFolderWeekdays = PublishPluginSettings.CleanPublishFolderWeekdays;
                cleanPublishFolderTime = PublishPluginSettings.CleanPublishFolderTime;

                clearMemIdleTimeoutMinutes = PublishPluginSettings.GCTimeout;

                // A GCTimeout of 0 pushes the next clear to DateTime.MaxValue so the
                // memory-clearing branch of OnTimerTick never fires.
                if (clearMemIdleTimeoutMinutes == 0)
                    nextClearMemTime = DateTime.MaxValue;

                if (useCleanPublishFolder)
                {
                    // An empty time means midnight. For "23:30" the next run is today at 23:30, or
                    // tomorrow at 23:30 if that moment has already passed; a text without a colon
                    // keeps the earlier value, and a non-numeric part throws inside the try and is
                    // ignored, also keeping the earlier value.
                    if (string.IsNullOrEmpty(cleanPublishFolderTime))
                        cleanPublishFolderTime = "00:00";
                    try
                    {
                        var arr = cleanPublishFolderTime.Split(':');
                        if (arr.Length > 1)
                        {
                            nextCleanPublishFolderTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, Convert.ToInt32(arr[0]), Convert.ToInt32(arr[1]), 0, 0);
                        }
                        if (nextCleanPublishFolderTime < DateTime.Now)
                            nextCleanPublishFolderTime = nextCleanPublishFolderTime.AddDays(1);
                    }
                    catch { }
                }

                // Static switch read by XmlWithSchemaDocument, set before any document is created
                // so all of them work against the database.
                XmlWithSchemaDocument.isDataBase = true;
                // Both counts equal, so every slot is free at start.
                currentOnPublishNeeded = new Semaphore(PublishPluginSettings.ServerMaxPublishingVerifyingTerminalsThreads, PublishPluginSettings.ServerMaxPublishingVerifyingTerminalsThreads);

                // The main DSN is opened first; a database is registered only when its
                // verify/publish pool exists, because OpenDatabase sets both pools to null on any
                // failure. The key is the DatabaseID reported by a connection from that pool.
                var database = OpenDatabase(Settings.RecentDSN);
                if (database.databasePoolVerifyPublish != null)
                {
                    databases.Add(database.databasePoolVerifyPublish.GetConnection().DatabaseID, database);
                    AutoApplication.FireDatabaseOpened(database);
                }
                // An additional DSN whose DatabaseID is already registered reaches a database that
                // is open already; its new pools are closed and discarded so each database id
                // appears once.
                foreach(var additionalDSN in PublishPluginSettings.AdditionalDSNs)
                {
                    database = OpenDatabase(additionalDSN);
                    if ((database.databasePoolVerifyPublish != null) && !databases.ContainsKey(database.databasePoolVerifyPublish.GetConnection().DatabaseID))
                    {
                        databases.Add(database.databasePoolVerifyPublish.GetConnection().DatabaseID, database);
                        AutoApplication.FireDatabaseOpened(database);
                    }
                    else if (database.databasePoolVerifyPublish != null)
                    {
                        database.databasePoolVerifyPublish.Close();
                        database.databasePoolLoading.Close();
                    }
                }

                // Handlers are attached before loader.Start so that no early callback is missed;
                // Stop detaches exactly the same set. OnFileUploaded and OnTerminalConnectingEx
                // are static events of Loader, not of this loader instance.
                loader = new Loader(false) { IsLoadingFeatureEnabled = true };
                loader.ApplLogWrite += LogMessageToLog;
                loader.ApplLogWriteWithSubstr += SubstrMessageToLog;
                loader.ApplLogWriteException += LogExceptionToLog;
                Loader.OnFileUploaded += OnFileUploaded;
                loader.OnParametersRepackNeeded += OnParametersRepackNeeded;
                loader.OnPublishNeeded += OnPublishNeeded;
                loader.PrintMessage += OnPrintMessage;
                loader.OnProgress += OnProgress;
                loader.OnTerminalProcessed += OnTerminalProcessed;
                loader.OnTerminalConnecting += loader_OnTerminalConnecting;
                Loader.OnTerminalConnectingEx += loader_OnTerminalConnectingEx;
                loader.Start();

                // The timer and threads start only after databases and loader are ready, because
                // ticks and batches read databases and loader.
                timer.Start();

                stopEvent.Reset();
                // The thread functions are static, so each thread receives this instance as its
                // start argument.
                publishThread = new Thread(PublishThreadFunc) { Name = "CommandProcessor::PublishThread" };
                publishThread.Start(this);

                verifyThread = new Thread(VerifyThreadFunc) { Name = "CommandProcessor::VerifyThread" };
                verifyThread.Start(this);

                eventsThread = new Thread(EventsThreadFunc) { Name = "CommandProcessor::EventsThread" };
                eventsThread.Start(this);

                messagesAndProgressEventsThread = new Thread(MessagesAndProgressEventsThreadFunc) { Name = "CommandProcessor::MessagesAndProgressEventsThread" };
                messagesAndProgressEventsThread.Start(this);

                changeNodesEventsThread = new Thread(ChangeNodesEventsThreadFunc) { Name = "CommandProcessor::ChangeNodesEventsThread" };
                changeNodesEventsThread.Start(this);

                // Set only after every thread is running; a request arriving earlier is ignored
                // rather than queued into a processor that is not fully started.
                isInited = true;

                AutoApplication.FireOnStarted();
            }
            catch (ConfigManagerLicenseException ex)
            {
                Log.Write(ex);
                Stop();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Open database and load schema, check trigger
        /// </summary>
        /// <param name="dsn">database dsn</param>
        /// <returns>database object</returns>
        private DatabaseInfo OpenDatabase(string dsn)
        {
            // The returned object is never null; failure shows as a null
            // databasePoolVerifyPublish, which Start checks before registering the database.
            var database = new DatabaseInfo();
            Log.Write("%OpeningDSN%", new[] { DatabaseUtil.GetDSN(dsn) }, Log.LogLevel.Short);
            try
            {
                // Two pools are built on the same DSN and the same connection set-up: one for
                // verification and publishing, sized by
                // ServerMaxPublishingVerifyingConnectionsPoolSize, and one for loader callbacks,
                // sized by ServerMaxLoadingConnectionsPoolSize, so loading terminals and publish
                // batches draw on separate connections.
                database.databasePoolVerifyPublish = new DatabaseWrapperPool(PublishPluginSettings.ServerMaxPublishingVerifyingConnectionsPoolSize,
                    (db) => {
                        db.Open(dsn);
                        db.UserName = Messages.Get("DownloadServerSignature_PubPlugin");
                        db.IsBackupRecords = PublishPluginSettings.IsBackupRecords;
                        db.MaxSQLQueryLength = PublishPluginSettings.MaxSQLQueryLength;
                        db.IsUseSinglePageQuery = PublishPluginSettings.IsUseSinglePageQuery;
                        db.IsSaveBothXmlNonXml = PublishPluginSettings.IsSaveBothXmlNonXml;
                        db.SaveAllAsOneTransaction = PublishPluginSettings.SaveAllAsOneTransaction;
                        db.IsUseMultiInsert = PublishPluginSettings.IsUseMultiInsert;
                    });
                database.databasePoolLoading = new DatabaseWrapperPool(PublishPluginSettings.ServerMaxLoadingConnectionsPoolSize,
                    (db) => {
                        db.Open(dsn);
                        db.UserName = Messages.Get("DownloadServerSignature_PubPlugin");
                        db.IsBackupRecords = PublishPluginSettings.IsBackupRecords;
                        db.MaxSQLQueryLength = PublishPluginSettings.MaxSQLQueryLength;
                        db.IsUseSinglePageQuery = PublishPluginSettings.IsUseSinglePageQuery;
                        db.IsSaveBothXmlNonXml = PublishPluginSettings.IsSaveBothXmlNonXml;
                        db.SaveAllAsOneTransaction = PublishPluginSettings.SaveAllAsOneTransaction;
                        db.IsUseMultiInsert = PublishPluginSettings.IsUseMultiInsert;
                    });

                // One connection from the verify/publish pool loads the schema, and a document is
                // built from it only to read schema attributes and the terminals table.
                var db1 = database.databasePoolVerifyPublish.GetConnection();
                XmlWithSchemaDocument.isDataBase = true;
                database.schema = XmlWithSchemaDocument.LoadSchemaFromDB(db1);
                var schemaDoc = new XmlWithSchemaDocument(database.schema, true, false, false, null, db1) { ExpandAnchorRefs = true };
                // Every schema element marked Lanlara:Plugin may override the default dictionary
                // names and paths with parameters of the plugin named BelveLix; unknown parameter
                // names are skipped, and when several elements set the same name the last one
                // wins.
                var schemaElements = XmlWithSchemaDocument.GetElementsWithAttribute(schemaDoc.SchemaRoot, "Lanlara:Plugin");
                foreach (var item in schemaElements)
                {
                    var pluginParameters = ConfigMaster.Automation.Application.GetPluginParameters(item, "BelveLix");
                    foreach (var parameter in pluginParameters)
                        switch (parameter.First)
                        {
                            case "InstallationsNode":
                                database.installationPreset = parameter.Second;
                                break;
                            case "InstallationsOSNode":
                                database.installationOSPreset = parameter.Second;
                                break;
                            case "Soft":
                                database.pathToInstalledSoft = parameter.Second;
                                break;
                            case "OS":
                                database.pathToInstalledOS = parameter.Second;
                                break;
                            case "SoftInstallFlag":
                                database.pathToInstallSoftFlag = parameter.Second;
                                break;
                            case "OSInstallFlag":
                                database.pathToInstallOSFlag = parameter.Second;
                                break;
                        }
                    // Forced settings come from the whole schema rather than from the element, so
                    // each pass of the loop sets the same value; with no plugin elements
                    // separatePublishFolderForTerminal keeps its default false.
                    var forcedSettings = XmlWithSchemaDocument.GetForcedSettings(schemaDoc.Schema);
                    foreach (var forcedSetting in forcedSettings)
                    {
                        switch (forcedSetting.First)
                        {
                            case "SeparatePublishFolderForTerminal":
                                database.separatePublishFolderForTerminal = Settings.IsTRUEstring(forcedSetting.Second.First);
                                break;
                        }
                    }
                }
                // The resolver and the list of elements carrying Lanlara:AnchorIdentity or
                // Lanlara:Link are built once here and passed to every document created later for
                // this database.
                var docProxy = new DocumentProxy(schemaDoc);
                database.nodeNamesResolver = new NodeNamesResolver(docProxy);
                database.elementsWithAnchorIdentityAndLink = new Dictionary<string, List<XmlSchemaElement>>();
                schemaDoc.GetSchemaWithSchemaAttributeInternal(schemaDoc.SchemaRoot, new List<string> { "Lanlara:AnchorIdentity", "Lanlara:Link" }, database.elementsWithAnchorIdentityAndLink, true);
                var terminalsNode = database.nodeNamesResolver.FindTerminalsNode(schemaDoc);
                // When the terminals table holds more records than the licence allows, demo mode
                // and a five-node limit are applied whatever the result of CheckLicenseOnSAM; that
                // check decides only whether maxTerminalsExceeded is set before the message is
                // raised.
                if (terminalsNode != null && db1.GetNumberOfRecords(terminalsNode.Name) > License.MaxNodes)
                {
                    if (LicenseOnSAM.CheckLicenseOnSAM(true))
                        maxTerminalsExceeded = true;
                    License.IsDemoMode = true;
                    License.MaxNodes = 5;
                    MessagesGUI.ThrowMessage("MaxTerminalsExceededServer");
                }
                //установка значения паблишера
                var publisher = new TerminalPublisher(docProxy);
                // The publisher name is read from the Lanlara:Publisher attribute of the first
                // schema child of the terminals element; with no terminals node the publisher
                // keeps its default name.
                if (terminalsNode != null)
                {
                    var terminalSchemaElement = schemaDoc.GetSchemaElement(terminalsNode);
                    var secondSequenceNode = (XmlSchemaElement)XmlWithSchemaDocument.GetSchemaChildren(terminalSchemaElement)[0];
                    publisher.PublisherName = schemaDoc.GetSchemaAttributeInternal(secondSequenceNode, "Lanlara:Publisher", null);
                }
                    
                // Create builds the document's structure; its AnchorRefsProcessOrder and
                // LinksToNode are then kept in DatabaseInfo so later documents receive them in
                // their constructor instead of working them out again.
                schemaDoc.Create(schemaDoc.Xml, database.schema, database.elementsWithAnchorIdentityAndLink);
                database.anchorRefsProcessOrder = schemaDoc.AnchorRefsProcessOrder;
                database.linksToNode = new List<XmlSchemaElement>(schemaDoc.LinksToNode.Keys);
                Log.Write(string.Format("Schema: {0}, version {1}", schemaDoc.SchemaName, schemaDoc.SchemaVersion));
            }
            catch (Exception ex)
            {
                // Both pools are closed and cleared on any failure, whichever step threw, so
                // callers see one failure signal; other fields may already be partly filled.
                if (database.databasePoolVerifyPublish != null)
                    database.databasePoolVerifyPublish.Close();
                database.databasePoolVerifyPublish = null;
                if (database.databasePoolLoading != null)
                    database.databasePoolLoading.Close();
                database.databasePoolLoading = null;
                Log.Write(ex);
            }
            return database;
        }


        /// <summary>
        /// Останов активности командного процессора
        /// </summary>
        public void Stop()
        {
            // Cleared first, so the queueing methods ignore new requests while shutdown is under
            // way.
            isInited = false;
            if (loader != null)
            {
                // The loader is stopped before its handlers are removed, so the callbacks of
                // terminals still loading can still be handled while it stops.
                loader.Stop(true, false);
                loader.ApplLogWrite -= LogMessageToLog;
                loader.ApplLogWriteWithSubstr -= SubstrMessageToLog;
                loader.ApplLogWriteException -= LogExceptionToLog;
                Loader.OnFileUploaded -= OnFileUploaded;
                loader.OnParametersRepackNeeded -= OnParametersRepackNeeded;
                loader.OnPublishNeeded -= OnPublishNeeded;
                loader.PrintMessage -= OnPrintMessage;
                loader.OnProgress -= OnProgress;
                loader.OnTerminalProcessed -= OnTerminalProcessed;
                loader.OnTerminalConnecting -= loader_OnTerminalConnecting;
                Loader.OnTerminalConnectingEx -= loader_OnTerminalConnectingEx;
            }

            // The timer stops before stopEvent is set; a tick already running sees stopEvent in
            // its finally block and does not start the timer again.
            timer.Stop();
            stopEvent.Set();
            // Threads are joined in the order they were started; each exits on its next stopEvent
            // check, at most one polling interval later.
            if (publishThread != null)
            {
                publishThread.Join();
                publishThread = null;
            }
            if (verifyThread != null)
            {
                verifyThread.Join();
                verifyThread = null;
            }
            if (eventsThread != null)
            {
                eventsThread.Join();
                eventsThread = null;
            }
            if (messagesAndProgressEventsThread != null)
            {
                messagesAndProgressEventsThread.Join();
                messagesAndProgressEventsThread = null;
            }
            if (changeNodesEventsThread != null)
            {
                changeNodesEventsThread.Join();
                changeNodesEventsThread = null;
            }

            // Requests and events still pending after the threads have exited are discarded, not
            // processed or delivered.
            while(!publishingQueue.IsEmpty)
            {
                Tuple<CAnchor, Guid, Guid> t;
                publishingQueue.TryDequeue(out t);
            }
            while (!verifyingQueue.IsEmpty)
            {
                Tuple<CAnchor, Guid, Guid, bool> t;
                verifyingQueue.TryDequeue(out t);
            }
            while(!eventsQueue.IsEmpty)
            {
                Pair<CommandProcessorEvents, Pair<Guid, object>> ev;
                eventsQueue.TryDequeue(out ev);
            }
            while (!messagesAndProgressEventsQueue.IsEmpty)
            {
                Pair<CommandProcessorEvents, Pair<Guid, object>> ev;
                messagesAndProgressEventsQueue.TryDequeue(out ev);
            }
            while (!changeNodesEventsQueue.IsEmpty)
            {
                Pair<CommandProcessorEvents, Pair<Guid, object>> ev;
                changeNodesEventsQueue.TryDequeue(out ev);
            }

            // Every subscription is dropped, so clients have to subscribe again after the
            // processor restarts.
            lock (events)
            {
                events.Clear();
            }

            terminalDocuments.Clear();
            statistic.Clear();
            // Both pools of every database are closed and plugins are told the database is gone;
            // clearing the map lets a later Start build it again from the settings.
            foreach (var db in databases)
            {
                db.Value.databasePoolLoading.Close();
                db.Value.databasePoolVerifyPublish.Close();
                AutoApplication.FireDatabaseClosed(db.Value);
            }
            databases.Clear();
        }

        /// <summary>
        /// Подписка на события командного процессора
        /// </summary>
        /// <param name="ev">тип регистрируемого события</param>
        /// <param name="func">обработчик события</param>
        /// <param name="id">ID клиента</param>
        public void SubscribeEvent(CommandProcessorEvents ev, Delegate func, Guid id)
        {
            // Subscriptions made before Start completes are dropped, because isInited is still
            // false.
            if (!isInited)
                return;

            // The map has three levels. For example, client A subscribing to NodePublished with
            // handler f gives events[NodePublished][A] = {f}, and a later subscription of A with g
            // adds g to that same list.
            lock (events)
            {
                // если событие еще ни разу не заказывалось, то добавляем его в коллекцию событий
                if (!events.ContainsKey(ev))
                {
                    var eventClients = new Dictionary<Guid, UniqueList<Delegate>>();
                    var clientHandlers = new UniqueList<Delegate> {func};
                    eventClients.Add(id, clientHandlers);
                    events.Add(ev, eventClients);
                }
                else
                {
                    var eventClients = events[ev];
                    if (!eventClients.ContainsKey(id)) // если учётная запись подчиненного отсутствует в указанном событии
                    {
                        // то регистрируем
                        eventClients.Add(id, new UniqueList<Delegate>()); // вначале создаём коллекцию объектов (для информирования о событии) подчинённого
                    }
                    
                    eventClients[id].Add(func);    // потом добавляем в коллекцию объектов подчинённого
                }
                Log.Write(string.Format(Messages.Get("AddedEvent_DS"), ev, id), Log.LogLevel.Short);
            }
        }

        /// <summary>
        /// Отписка от событий командного процессора
        /// </summary>
        /// <param name="ev">тип удаляемого события</param>
        /// <param name="func">обработчик события</param>
        /// <param name="id">ID клиента</param>
        public void UnsubscribeEvent(CommandProcessorEvents ev, Delegate func, Guid id)
        {
            // Removes the first stored delegate equal to func, using the delegate equality
            // operator, and stops iterating straight after Remove so the list is not enumerated
            // after it changed; empty client lists and event keys stay in the map.
            // FireEventDelegateHelper also calls this for a handler that failed.
            if (!isInited)
                return;

            lock (events)
            {
                // если событие с указанным типом есть в коллекции
                if (events.ContainsKey(ev))
                {
                    // и среди учётных записей событий присутствует искомая запись, удаляемая запись
                    var eventClients = events[ev];
                    if (eventClients.ContainsKey(id))
                    {
                        foreach (var item in eventClients[id])
                        {
                            if (item == func)
                            {
                                eventClients[id].Remove(item);
                                Log.Write(string.Format(Messages.Get("RemovedEvent_DS"), ev, id), Log.LogLevel.Short);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Запуск на публикацию терминальной записи по якорю
        /// </summary>
        /// <param name="anchor">якорь записи</param>
        /// <param name="clientId">ID клиента, инициализировавшего публикацию записи</param>
        /// <param name="databaseId">ID базы данных</param>
        public void Publish(CAnchor anchor, Guid clientId, Guid databaseId)
        {
            // Only queues the request and returns; PublishThreadFunc picks it up, and the result
            // reaches clientId later as a NodePublished event.
            if (!isInited)
                return;

            publishingQueue.Enqueue(new Tuple<CAnchor, Guid, Guid>(anchor, clientId, databaseId));
            Log.Write(string.Format(Messages.Get("AddedForPublishing_DS"), anchor, clientId), Log.LogLevel.Short);
        }

        /// <summary>
        /// Запуск на публикацию терминальных записей по якорям
        /// </summary>
        /// <param name="anchors">якоря записей</param>
        /// <param name="clientId">ID клиента, инициализировавшего публикацию записи</param>
        /// <param name="databaseId">ID базы данных</param>
        public void Publish(List<CAnchor> anchors, Guid clientId, Guid databaseId)
        {
            if (!isInited)
                return;

            // Each anchor becomes its own request with the same client and database; an empty list
            // queues nothing.
            foreach (var anchor in anchors)
            {
                publishingQueue.Enqueue(new Tuple<CAnchor, Guid, Guid>(anchor, clientId, databaseId));
                Log.Write(string.Format(Messages.Get("AddedForPublishing_DS"), anchor, clientId), Log.LogLevel.Short);
            }
        }

        /// <summary>
        /// Проверка терминальной записи
        /// </summary>
        /// <param name="anchor">якорь записи</param>
        /// <param name="clientId">ID клиента, инициализировавшего проверку записи</param>
        /// <param name="databaseId">ID базы данных</param>
        public void Verify(CAnchor anchor, Guid clientId, Guid databaseId)
        {
            if (!isInited)
                return;

            // The false flag asks for verification only; the NodeVerified event carries the
            // result.
            verifyingQueue.Enqueue(new Tuple<CAnchor, Guid, Guid, bool>(anchor, clientId, databaseId, false));
            Log.Write(string.Format(Messages.Get("AddedForVerifying_DS"), anchor, clientId), Log.LogLevel.Short);
        }

        /// <summary>
        /// Проверка терминальных записей
        /// </summary>
        /// <param name="anchors">якоря записей</param>
        /// <param name="clientId">ID клиента, инициализировавшего проверку записи</param>
        /// <param name="databaseId">ID базы данных</param>
        public void Verify(List<CAnchor> anchors, Guid clientId, Guid databaseId)
        {
            if (!isInited)
                return;

            foreach (var anchor in anchors)
            {
                verifyingQueue.Enqueue(new Tuple<CAnchor, Guid, Guid, bool>(anchor, clientId, databaseId, false));
                Log.Write(string.Format(Messages.Get("AddedForVerifying_DS"), anchor, clientId), Log.LogLevel.Short);
            }
        }

        /// <summary>
        /// Проверка и публикация терминальной записи
        /// </summary>
        /// <param name="anchor">якорь записи</param>
        /// <param name="clientId">ID клиента, инициализировавшего проверку и публикацию записи</param>
        /// <param name="databaseId">ID базы данных</param>
        public void VerifyAndPublish(CAnchor anchor, Guid clientId, Guid databaseId)
        {
            if (!isInited)
                return;

            // The true flag makes VerifyNodes publish the terminal straight after a verification
            // without errors, using the document it already loaded.
            verifyingQueue.Enqueue(new Tuple<CAnchor, Guid, Guid, bool>(anchor, clientId, databaseId, true));
            Log.Write(string.Format(Messages.Get("AddedForVerifying_DS"), anchor, clientId), Log.LogLevel.Short);
        }

        /// <summary>
        /// Проверка и публикация терминальных записей
        /// </summary>
        /// <param name="anchors">якоря записей</param>
        /// <param name="clientId">ID клиента, инициализировавшего проверку и публикацию записи</param>
        /// <param name="databaseId">ID базы данных</param>
        public void VerifyAndPublish(List<CAnchor> anchors, Guid clientId, Guid databaseId)
        {
            if (!isInited)
                return;

            foreach (var anchor in anchors)
            {
                verifyingQueue.Enqueue(new Tuple<CAnchor, Guid, Guid, bool>(anchor, clientId, databaseId, true));
                Log.Write(string.Format(Messages.Get("AddedForVerifying_DS"), anchor, clientId), Log.LogLevel.Short);
            }
        }

        /// <summary>
        /// Получение конфига сервера
        /// </summary>
        /// <returns>конфиг сервера</returns>
        public string GetConfig()
        {
            string res = null;

            try
            {
                // The settings file is returned as UTF-8 text, or null when it cannot be read; the
                // error goes to the log.
                using (TextReader reader = new StreamReader(Settings.SettingsPath, Encoding.UTF8))
                {
                    res = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return res;
        }

        /// <summary>
        /// Получение схемы конфига сервера
        /// </summary>
        /// <returns>схема конфига сервера</returns>
        public string GetConfigSchema()
        {
            string res = null;

            try
            {
                // Each plugin pair carries its settings schema text in First and its localization
                // text in Second; only First is used here.
                var schemas = AutoApplication.GetPluginsConfigSchemas();

                // The schema location written in the settings file is resolved relative to that
                // file; if no such file exists, the default schema in the settings folder is used.
                var schemaLocation = Util.CreateAbsolutePath(Settings.SettingsPath, Util.GetSchemaLocation(Settings.SettingsPath));
                if (!File.Exists(schemaLocation))
                    schemaLocation = Util.GetFolder(Settings.SettingsPath) + defaultSchemaName;

                var schemaDoc = new XmlDocument();
                schemaDoc.Load(schemaLocation);
                var xsdDoc = schemaDoc.DocumentElement;
                var settingsPluginTypeNode =  XmlWithSchemaDocument.GetSchemaTypeDef(xsdDoc, settingsPluginNode);
                var typesNode = XmlWithSchemaDocument.GetNode(settingsPluginTypeNode, settingsPluginNodeAdditional);

                // добавляем схемы плагинов
                foreach (var plugin in schemas)
                {
                    // A plugin whose schema cannot be parsed is logged and skipped, and the
                    // remaining plugins are still merged.
                    try
                    {
                        var newTypeDoc = new XmlDocument();
                        newTypeDoc.LoadXml(plugin.First);
                        var settingsPluginTypeNodeAdditional = XmlWithSchemaDocument.GetSchemaTypeDef(newTypeDoc.DocumentElement, settingsPluginNode);
                        if (settingsPluginTypeNodeAdditional != null)
                        {
                            var nodesToAppend = XmlWithSchemaDocument.GetNode(settingsPluginTypeNodeAdditional, settingsPluginNodeAdditional);
                            if (nodesToAppend != null)
                            {
                                // ImportNode copies the plugin's sequence into the server schema
                                // document; only its first child is appended, so each plugin
                                // contributes one element to the Settings/PlugIn sequence.
                                var nodesToAppendImported = schemaDoc.ImportNode(nodesToAppend, true);
                                typesNode.AppendChild(nodesToAppendImported.FirstChild);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }


                res = schemaDoc.OuterXml;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return res;
        }


        /// <summary>
        /// Получение локализации схемы сервера
        /// </summary>
        /// <returns>локализация схемы</returns>
        public string GetConfigSchemaLocalization()
        {
            string res = null;

            try
            {
                // The localization file sits in the settings folder and is named after the
                // schema's localization name with the suffix .DownloadServer.
                var schemaLocation = Util.CreateAbsolutePath(Settings.SettingsPath, Util.GetSchemaLocation(Settings.SettingsPath));
                var schema = XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(schemaLocation);
                if (schema != null)
                {
                    var localizationFileName = Util.GetFolder(Settings.SettingsPath) + Util.GetLocalizationFileName(schema) + ".DownloadServer";

                    var mainMessagesDoc = new XmlDocument();
                    mainMessagesDoc.Load(localizationFileName);
                    var mainMessages = XmlWithSchemaDocument.GetNode(mainMessagesDoc.DocumentElement, localizationMessagesNodeName);

                    // Top-level sections of the server messages are indexed by element name; a
                    // name that appears twice makes Add throw, and the method then logs and
                    // returns null.
                    var mainMessagesDict = new Dictionary<string, XmlNode>();
                    for (XmlNode node = mainMessages.FirstChild; node != null; node = node.NextSibling)
                    {
                        mainMessagesDict.Add(node.Name, node);
                    }

                    var schemas = AutoApplication.GetPluginsConfigSchemas();
                    foreach (var plugin in schemas)
                    {
                        try
                        {
                            var newLocalizationDoc = new XmlDocument();
                            newLocalizationDoc.LoadXml(plugin.Second);
                            var newLocalizationMessages = XmlWithSchemaDocument.GetNode(newLocalizationDoc.DocumentElement, localizationMessagesNodeName);
                            // Plugin sections are merged by name: if the server file has an Errors
                            // section and a plugin contributes Errors with children A and B,
                            // copies of A and B are appended under the server's Errors. Sections
                            // absent from the server file are left out.
                            for (XmlNode node = newLocalizationMessages.FirstChild; node != null; node = node.NextSibling)
                            {
                                XmlNode parentNode;
                                if (mainMessagesDict.TryGetValue(node.Name, out parentNode))
                                {
                                    XmlNode nextNode;
                                    for (var tempNode = node.FirstChild; tempNode != null; tempNode = nextNode)
                                    {
                                        nextNode = tempNode.NextSibling;
                                        parentNode.AppendChild(mainMessagesDoc.ImportNode(tempNode, true));
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex);
                        }
                    }
                    res = mainMessagesDoc.OuterXml;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return res;
            
        }

        /// <summary>
        /// Установка конфига сервера
        /// </summary>
        /// <param name="config">конфиг сервера</param>
        public void SetConfig(string config)
        {
            try
            {
                // Attributes are reset to Normal so that deleting a read-only settings file does
                // not fail; the new text then replaces the file completely. Errors are only
                // logged, so the caller gets no sign of failure.
                if (File.Exists(Settings.SettingsPath))
                {
                    File.SetAttributes(Settings.SettingsPath, FileAttributes.Normal);
                    File.Delete(Settings.SettingsPath);
                }
                using (var fs = new StreamWriter(Settings.SettingsPath))
                {
                    fs.Write(config);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Получение файла с сервера
        /// </summary>
        /// <param name="fileName">имя файла</param>
        /// <returns>бинарное представление файла</returns>
        public byte[] GetFile(string fileName)
        {
            byte[] bytes;
            // Reads the whole file into memory with shared read access; the int cast limits it to
            // files under 2 GB, and exceptions such as a missing file go back to the caller.
            using (var fs = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                bytes = fs.ReadBytes((int)fs.BaseStream.Length);
            }
            return bytes;
        }

        /// <summary>
        /// Получение статуса сервера
        /// </summary>
        /// <returns>статус сервера</returns>
        public StatusInfo GetStatus()
        {
            // Status flags are combined bit by bit; DatabaseOpened is set when a connection from
            // any registered verify/publish pool reports itself open.
            var flags = StatusInfo.StatusFlagsInfo.None;
            if (License.IsDemoMode)
                flags |= StatusInfo.StatusFlagsInfo.DemoMode;
            if (maxTerminalsExceeded)
                flags |= StatusInfo.StatusFlagsInfo.MaxTerminalsExceeded;

            var ids = new List<Guid>();
            var versions = new List<string>();
            foreach (var db in databases)
            {
                ids.Add(db.Key);
                versions.Add(XmlWithSchemaDocument.GetSchemaVersion(db.Value.schema));
                if (db.Value.databasePoolVerifyPublish.GetConnection().IsOpened)
                    flags |= StatusInfo.StatusFlagsInfo.DatabaseOpened;
            }

            var info = new StatusInfo(ids.ToArray(), versions.ToArray(), flags);
            // Request counters are copied from statistic; Loading adds the loader's FTP and SA
            // sessions in progress, and both loader figures stay zero or default when no loader
            // exists.
            info.Statistic.Fill(statistic);
            info.Statistic.Loading = loader != null ? loader.LoadingsInProgressFTP + loader.LoadingsInProgressSA : 0;
            var loaderStatictic = new Loader.StatisticInfo();
            if (loader != null)
                loaderStatictic = loader.GetLoaderStatictic();
            info.Statistic.AvailableConnections = loaderStatictic.availableConnections;
            
            return info;
        }

        /// <summary>
        /// Получение отчёта об ошибке
        /// </summary>
        /// <returns>отчёт об ошибке</returns>
        public byte[] GetBugReport()
        {
            try
            {
                // The archive contains the settings file, the log and the text from
                // GetVersionInfoBugReport; its bytes are returned, or null when building or
                // reading it fails.
                var zipFileName = BugReport.MakeSilentBugReport(zipBugReportFile, Settings.SettingsPath, Log.LogFileName, GetVersionInfoBugReport(), null);
                return GetFile(zipFileName);
            }
            catch(Exception ex)
            {
                Log.Write(ex);
            }
            return null;
        }

        /// <summary>
        /// Проверка параметра PublishFolder
        /// </summary>
        /// <returns></returns>
        public bool CheckPublishFolder()
        {
            try
            {
                Log.Write(Messages.Get("CheckPublichFolderStart"));
                // Write access is proven by creating and deleting a file named temp inside the
                // folder; true is returned only when folder creation, file creation and deletion
                // all succeed.
                if (!Directory.Exists(PublishPluginSettings.ConfigPublishFolder))
                    Directory.CreateDirectory(PublishPluginSettings.ConfigPublishFolder);
                var tempFile = PublishPluginSettings.ConfigPublishFolder + "\\temp";
                using (var fs = File.Create(tempFile)) {};
                File.Delete(tempFile);
                Log.Write(Messages.Get("CheckPublichFolderFinish"));
                return true;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                return false;
            }
        }

        /// <summary>
        /// Отправка сообщения плагину
        /// </summary>
        /// <param name="pluginName">имя плагина</param>
        /// <param name="messageName">название сообщения, отправляемого плагину</param>
        /// <param name="parameter">объект-параметр сообщения</param>
        /// <returns>результат работы метода</returns>
        public object SendPluginMessage(string pluginName, string messageName, object parameter)
        {
            try
            {
                // Returns the plugin's answer as it is, and null when the call throws, so a null
                // result may mean either.
                return AutoApplication.SendMessage(pluginName, messageName, parameter);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return null;
        }

        /// <summary>
        /// Запуск на очистку списка файлов в папке публикации
        /// </summary>
        public void CleanPublishFolderAsync()
        {
            // Starts a background clean-up unless one is already running; the thread clears the
            // field itself when it finishes. OnTimerTick also calls this on its schedule.
            if (cleanPublishFolderThread == null)
            {
                cleanPublishFolderThread = new Thread(() => {
                    CleanPublishFolder();
                    cleanPublishFolderThread = null;
                }) {Name = "CommandProcessor::CleanPublishFolderAsync"};
                cleanPublishFolderThread.Start();
            }
        }

        /// <summary>
        /// Очистка списка файлов в папке публикации
        /// </summary>
        /// <returns>список удаленных файлов</returns>
        public string CleanPublishFolder()
        {
            Log.Write(Messages.Get("CleanPublishFolder_DS"), Log.LogLevel.Short);
            StringBuilder sb;
            try
            {
                // Identities of each database are filled before files are examined, because
                // CleanFolderHelper looks terminals up by identity; a stop request here returns an
                // empty string.
                foreach (var db in databases)
                {
                    if (stopEvent.WaitOne(0, false))
                        return string.Empty;
                    DatabaseUpdater.FillIdentities(db.Value.schema, db.Value.databasePoolVerifyPublish.GetConnection(), null, false);
                }

                // The root folder is cleaned first, then each direct subfolder except SourceXml,
                // compared case-insensitively; deeper subfolders are not visited.
                var files = CleanFolder(PublishPluginSettings.ConfigPublishFolder);  // в корневую
                var subFolders = new List<string>(Directory.EnumerateDirectories(PublishPluginSettings.ConfigPublishFolder));    // для всех подпапок
                foreach (var subFolder in subFolders)
                {
                    if (stopEvent.WaitOne(0, false))
                        return string.Empty;

                    if (!subFolder.Equals(PublishPluginSettings.ConfigPublishFolder + "\\SourceXml", StringComparison.InvariantCultureIgnoreCase))
                        files.AddRange(CleanFolder(subFolder));
                }

                // The result lists the deleted paths one per line; it is null when an exception
                // occurred and an empty string when a stop request interrupted the work.
                sb = new StringBuilder();
                foreach (var fileName in files)
                    sb.AppendLine(fileName);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                sb = null;
            }
            Log.Write(Messages.Get("CleanPublishFolderEnd_DS"), Log.LogLevel.Short);
            return sb != null ? sb.ToString() : null;
        }

        /// <summary>
        /// Получение версии Data Server'а
        /// </summary>
        /// <returns>версия Data Server'а</returns>
        public string GetVersion()
        {
            // Version of the entry assembly, formatted by ControlHelper.ToCustomString.
            return ControlHelper.ToCustomString(Assembly.GetEntryAssembly().GetName().Version);
        }

        /// <summary>
        /// Установка плагина к Data Server'у
        /// </summary>
        /// <param name="pluginFileName">имя файла плагина</param>
        /// <param name="fileData">бинарное представление файла плагина</param>
        /// <returns>флаг успешного завершения операции</returns>
        public bool InstallPlugin(string pluginFileName, byte[] fileData)
        {
            var result = true;

            try
            {
                // The file goes to the Scripts folder beside the executing assembly, created if
                // missing; Path.GetFileName keeps only the name part of the client's path, and
                // .plugin is appended to it.
                var scriptsPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Scripts";
                Directory.CreateDirectory(scriptsPath);
                string fileName = Path.Combine(scriptsPath, Path.GetFileName(pluginFileName) + ".plugin"); 
                Log.Write(string.Format(Messages.Get("InstallingPlugin", Path.GetFileName(pluginFileName))), Log.LogLevel.Full);
                // File.Delete does nothing for a missing file, and the write below creates the
                // file anew, so an existing plugin of the same name is replaced.
                File.Delete(fileName);
                using (var writer = new BinaryWriter(File.Open(fileName, FileMode.Create, FileAccess.ReadWrite)))
                {
                    writer.Write(fileData);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                result = false;
            }

            return result;
        }

        #region Event handler
        private static void PublishThreadFunc(object arg)
        {
            var commandProcessorObject = (CommandProcessor)arg;

            // Each pass waits ServerMaxPublishingVerifyingTerminalsQueueTimeout milliseconds. With
            // a thread limit of 4, one batch running, a batch size of 10 and 25 queued requests,
            // three free slots give batches of 10, 10 and 5, each handed to its own ThreadPool
            // item.
            while(!commandProcessorObject.stopEvent.WaitOne(PublishPluginSettings.ServerMaxPublishingVerifyingTerminalsQueueTimeout, false))
            {
                var currentPublishingThreads = commandProcessorObject.currentPublishingThreads;
                var extraPublishingThreads = (currentPublishingThreads < PublishPluginSettings.ServerMaxPublishingVerifyingTerminalsThreads)
                    ? PublishPluginSettings.ServerMaxPublishingVerifyingTerminalsThreads - currentPublishingThreads : 0;
                for (var i = 0; i < extraPublishingThreads; ++i)
                {
                    var toPublishSize = commandProcessorObject.publishingQueue.Count;
                    var maxTasksToRun = toPublishSize < PublishPluginSettings.ServerMaxPublishingVerifyingTerminalsInQueue ? toPublishSize : PublishPluginSettings.ServerMaxPublishingVerifyingTerminalsInQueue;
                    if (maxTasksToRun > 0)
                    {
                        // все записи закачиваем в очередь на публикацию
                        var publishingNodes = new Queue<Tuple<CAnchor, Guid, Guid>>(maxTasksToRun);
                        for(var j=0; j < maxTasksToRun; ++j)
                        {
                            if (commandProcessorObject.publishingQueue.IsEmpty)
                                break;
                            Tuple<CAnchor, Guid, Guid> node;
                            if (commandProcessorObject.publishingQueue.TryDequeue(out node))
                            {
                                // TryAdd marks the anchor as being published; if it is already
                                // marked, the request is logged as a duplicate and dropped, not
                                // queued again.
                                if (commandProcessorObject.currentPublishingTerminals.TryAdd(node.Item1, true))
                                {
                                    publishingNodes.Enqueue(node);
                                }
                                else
                                {
                                    Log.Write(string.Format(Messages.Get("DuplicateTerminal_DS"), node.Item1));
                                }
                            }
                        } 
                        if (publishingNodes.Count > 0)
                        {
                            // The counter rises only when PublishNodes starts, so batches still
                            // waiting in the ThreadPool are not counted on the next pass.
                            ThreadPool.QueueUserWorkItem(commandProcessorObject.PublishNodes, publishingNodes);
                        }
                    }
                }
            }
        }

        private static void VerifyThreadFunc(object arg)
        {
            var commandProcessorObject = (CommandProcessor)arg;
            
            // Same batching as PublishThreadFunc, applied to the verify queue and counted against
            // currentVerifyingThreads.
            while(!commandProcessorObject.stopEvent.WaitOne(PublishPluginSettings.ServerMaxPublishingVerifyingTerminalsQueueTimeout, false))
            {
                var currentVerifyingThreads = commandProcessorObject.currentVerifyingThreads;
                var extraVerifyingThreads = (currentVerifyingThreads < PublishPluginSettings.ServerMaxPublishingVerifyingTerminalsThreads)
                    ? PublishPluginSettings.ServerMaxPublishingVerifyingTerminalsThreads - currentVerifyingThreads : 0;
                for (var i = 0; i < extraVerifyingThreads; ++i)
                {
                    var toVerifySize = commandProcessorObject.verifyingQueue.Count;
                    var maxTasksToRun = toVerifySize < PublishPluginSettings.ServerMaxPublishingVerifyingTerminalsInQueue ? toVerifySize : PublishPluginSettings.ServerMaxPublishingVerifyingTerminalsInQueue;
                    if (maxTasksToRun > 0)
                    {
                        var verifyingNodes = new Queue<Tuple<CAnchor, Guid, Guid, bool>>(maxTasksToRun);
                        for (var j = 0; j < maxTasksToRun; ++j)
                        {
                            if (commandProcessorObject.verifyingQueue.IsEmpty)
                                break;
                            Tuple<CAnchor, Guid, Guid, bool> node;
                            if(commandProcessorObject.verifyingQueue.TryDequeue(out node))
                            {
                                // An anchor already under verification is logged as a duplicate
                                // and dropped; VerifyNodesHelper removes the mark once its result
                                // has been reported.
                                if (commandProcessorObject.currentVerifyingTerminals.TryAdd(node.Item1, true))
                                {
                                    verifyingNodes.Enqueue(node);
                                }
                                else
                                {
                                    Log.Write(string.Format(Messages.Get("DuplicateTerminal_DS"), node.Item1));
                                }
                            }
                        } 
                        if (verifyingNodes.Count > 0)
                        {
                            ThreadPool.QueueUserWorkItem(commandProcessorObject.VerifyNodes, verifyingNodes);
                        }
                    }
                }
            }
        }

        private static void EventsThreadFunc(object arg)
        {
            var commandProcessorObject = (CommandProcessor) arg;

            // Every 10 ms the whole queue is drained, one ThreadPool item per event, so events of
            // this queue carry no order relative to each other on delivery.
            while (!commandProcessorObject.stopEvent.WaitOne(eventsThreadTimeout, false))
            {
                while (!commandProcessorObject.stopEvent.WaitOne(0, false) && !commandProcessorObject.eventsQueue.IsEmpty)
                {
                    Pair<CommandProcessorEvents, Pair<Guid, object>> ev;
                    if (commandProcessorObject.eventsQueue.TryDequeue(out ev))
                    {
                        var args = new FireEventHandlerInfo { commandProcessorObject = commandProcessorObject, eventInfo = ev };
                        try
                        {
                            ThreadPool.QueueUserWorkItem(FireEventHandler, args);
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex);
                        }
                    }
                }
            }
        }

        private static void MessagesAndProgressEventsThreadFunc(object arg)
        {
            var commandProcessorObject = (CommandProcessor)arg;

            while (!commandProcessorObject.stopEvent.WaitOne(messagesAndProgressEventsThreadTimeout, false))
            {
                // The counter also advances when TryDequeue fails, so a pass never takes more than
                // 100 tries; all entries gathered go to one ThreadPool item and are fired as one
                // batch.
                var count = 0;
                var events = new List<Pair<CommandProcessorEvents, Pair<Guid, object>>>(maxMessagesAndProgressEvents);
                while (count < maxMessagesAndProgressEvents && !commandProcessorObject.messagesAndProgressEventsQueue.IsEmpty)
                {
                    Pair<CommandProcessorEvents, Pair<Guid, object>> ev;
                    if (commandProcessorObject.messagesAndProgressEventsQueue.TryDequeue(out ev))
                    {
                        events.Add(ev);
                    }
                    count++;
                }

                try
                {
                    if (events.Count > 0)
                    {
                        var args = new FireEventsHandlerInfo { commandProcessorObject = commandProcessorObject, eventsInfo = events };
                        ThreadPool.QueueUserWorkItem(FireMessagesAndProgressEventHandler, args);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
        }

        private static void ChangeNodesEventsThreadFunc(object arg)
        {
            var commandProcessorObject = (CommandProcessor)arg;
            // Same batching for NodeChanged and NodeInserted entries, fired together by
            // FireChangeNodesEvent.
            while (!commandProcessorObject.stopEvent.WaitOne(changeNodesEventsThreadTimeout, false))
            {
                var count = 0;
                var events = new List<Pair<CommandProcessorEvents, Pair<Guid, object>>>(maxChangeNodesEvents);
                while (count < maxChangeNodesEvents && !commandProcessorObject.changeNodesEventsQueue.IsEmpty)
                {
                    Pair<CommandProcessorEvents, Pair<Guid, object>> ev;
                    if (commandProcessorObject.changeNodesEventsQueue.TryDequeue(out ev))
                    {
                        events.Add(ev);
                    }
                    count++;
                }
                try
                {
                    if (events.Count > 0)
                    {
                        var args = new FireEventsHandlerInfo { commandProcessorObject = commandProcessorObject, eventsInfo = events };
                        ThreadPool.QueueUserWorkItem(FireChangeNodesEventHandler, args);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
        }

        /// <summary>
        /// These static wrappers match the WaitCallback signature and unpack the state object for
        /// the instance method.
        /// </summary>
        private static void FireEventHandler(object obj)
        {
            var info = (FireEventHandlerInfo)obj;
            info.commandProcessorObject.FireEvent(info.eventInfo.First, info.eventInfo.Second.First, info.eventInfo.Second.Second);
        }

        private static void FireMessagesAndProgressEventHandler(object obj)
        {
            var info = (FireEventsHandlerInfo)obj;
            info.commandProcessorObject.FireMessagesAndProgressEvent(info.eventsInfo);
        }

        private static void FireChangeNodesEventHandler(object obj)
        {
            var info = (FireEventsHandlerInfo)obj;
            info.commandProcessorObject.FireChangeNodesEvent(info.eventsInfo);
        }

        private void FireEvent(CommandProcessorEvents ev, Guid id, object evArg)
        {
            try
            {
                // With Guid.Empty the event goes to every subscriber; otherwise only the delegates
                // of that client id receive it, and an id with no subscription drops the event.
                // Each delegate runs in its own ThreadPool item.
                var fireDelegates = FirePrepareDelegatesHelper(ev);
                if (fireDelegates != null)
                {
                    if (id == Guid.Empty)
                    {
                        FireBroadcastHelper(ev, fireDelegates, evArg);
                    }
                    else
                    {
                        if (fireDelegates.ContainsKey((id)))
                        {
                            foreach (var function in fireDelegates[id])
                            {
                                var args = new FireEventDelegateHandlerInfo
                                {
                                    commandProcessorObject = this,
                                    function = function,
                                    arguments = evArg,
                                    cmEvent = ev,
                                    clientId = id,
                                    realClientId = id
                                };

                                try
                                {
                                    ThreadPool.QueueUserWorkItem(FireEventDelegateHelper, args);
                                }
                                catch (Exception ex)
                                {
                                    Log.Write(ex);
                                }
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

        private void FireBroadcastHelper(CommandProcessorEvents evType, Dictionary<Guid, UniqueList<Delegate>> delegates, object args)
        {
            // A null map, meaning no subscriber for this type, sends nothing. clientId stays
            // Guid.Empty to mark a broadcast in the log, while realClientId names the subscriber
            // so that a failing delegate can be unsubscribed.
            if (delegates != null)
            {
                foreach (var target in delegates.Keys)
                {
                    foreach (var function in delegates[target])
                    {
                        var toInvoke = new FireEventDelegateHandlerInfo
                        {
                            commandProcessorObject = this,
                            function = function,
                            arguments = args,
                            cmEvent = evType,
                            clientId = Guid.Empty,
                            realClientId = target
                        };
                        try
                        {
                            ThreadPool.QueueUserWorkItem(FireEventDelegateHelper, toInvoke);
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex);
                        }
                    }
                }
            }
        }

        private Dictionary<Guid, UniqueList<Delegate>> FirePrepareDelegatesHelper(CommandProcessorEvents evType)
        {
            Dictionary<Guid, UniqueList<Delegate>> fireDelegates = null;
            // The delegates are copied under the lock so delivery runs without it; the result is
            // null when nobody ever subscribed to the type.
            lock (events)
            {
                if (events.ContainsKey(evType))
                {
                    fireDelegates = new Dictionary<Guid, UniqueList<Delegate>>();
                    foreach (var target in events[evType].Keys)
                    {
                        fireDelegates.Add(target, new UniqueList<Delegate>(events[evType][target]));
                    }
                }
            }
            return fireDelegates;
        }

        private void FireMessagesAndProgressEvent(List<Pair<CommandProcessorEvents, Pair<Guid, object>>> eventsInfo)
        {
            Dictionary<Guid, UniqueList<Delegate>> fireDelegatesMessages = null;
            Dictionary<Guid, UniqueList<Delegate>> fireDelegatesProgress = null;
            try
            {
                var messages = new PrintMessagesHandlerArgs(eventsInfo.Count);
                var progresses = new ProgressesHandlerArgs(eventsInfo.Count);
                // AddEvent routes only PrintMessage and Progress into this batch, so every entry
                // that is not a message is cast as progress; each subscriber then gets one call
                // per type carrying the whole batch.
                foreach (var ev in eventsInfo)
                {
                    if (ev.First == CommandProcessorEvents.PrintMessage)
                    {
                        messages.Add((PrintMessageHandlerArgs)ev.Second.Second);
                    }
                    else
                    {
                        progresses.Add((ProgressHandlerArgs)ev.Second.Second);
                    }
                }
                // A type with no entries keeps its delegate map null, so FireBroadcastHelper sends
                // nothing for it.
                if (messages.Count > 0)
                    fireDelegatesMessages = FirePrepareDelegatesHelper(CommandProcessorEvents.PrintMessage);
                if (progresses.Count > 0)
                    fireDelegatesProgress = FirePrepareDelegatesHelper(CommandProcessorEvents.Progress);

                FireBroadcastHelper(CommandProcessorEvents.PrintMessage, fireDelegatesMessages, messages);
                FireBroadcastHelper(CommandProcessorEvents.Progress, fireDelegatesProgress, progresses);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        private void FireChangeNodesEvent(List<Pair<CommandProcessorEvents, Pair<Guid, object>>> eventsInfo)
        {
            Dictionary<Guid, UniqueList<Delegate>> fireDelegatesNodesChanged = null;
            Dictionary<Guid, UniqueList<Delegate>> fireDelegatesNodesInserted = null;
            try
            {
                var nodesChanged = new NodesChangedHandlerArgs(eventsInfo.Count);
                var nodesInserted = new NodesInsertedHandlerArgs(eventsInfo.Count);
                // AddEvent routes only NodeChanged and NodeInserted here, so entries that are not
                // NodeChanged are cast as inserts and grouped into one NodesInsertedHandlerArgs.
                foreach (var ev in eventsInfo)
                {
                    if (ev.First == CommandProcessorEvents.NodeChanged)
                    {
                        nodesChanged.Add((NodeChangedHandlerArgs)ev.Second.Second);
                    }
                    else
                    {
                        nodesInserted.Add((NodeInsertedHandlerArgs)ev.Second.Second);
                    }
                }
                if (nodesChanged.Count > 0)
                    fireDelegatesNodesChanged = FirePrepareDelegatesHelper(CommandProcessorEvents.NodeChanged);
                if (nodesInserted.Count > 0)
                    fireDelegatesNodesInserted = FirePrepareDelegatesHelper(CommandProcessorEvents.NodeInserted);

                FireBroadcastHelper(CommandProcessorEvents.NodeChanged, fireDelegatesNodesChanged, nodesChanged);
                FireBroadcastHelper(CommandProcessorEvents.NodeInserted, fireDelegatesNodesInserted, nodesInserted);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        private static void FireEventDelegateHelper(object obj)
        {
            var info = (FireEventDelegateHandlerInfo)obj;
            var when = Guid.Empty;
            try
            {
                Log.Write(string.Format(Messages.Get("ExecutingEventEx"), info.clientId, info.cmEvent, info.realClientId, info.arguments), Log.LogLevel.Full);
                // The argument object is passed as the single parameter of the client's delegate;
                // for batched types it is the plural argument object built above.
                info.function.DynamicInvoke(info.arguments);
            }
            catch (System.Runtime.Remoting.RemotingException ex)
            {
                Log.Write(string.Format(Messages.Get("ErrorOnClientSide"), info.clientId, info.cmEvent, when));
                Log.Write(ex);
                info.commandProcessorObject.UnsubscribeEvent(info.cmEvent, info.function, info.realClientId);
            }
            catch (TargetInvocationException ex)
            {
                Log.Write(string.Format(Messages.Get("ErrorOnClientSide"), info.clientId, info.cmEvent, when));
                Log.Write(ex);
                info.commandProcessorObject.UnsubscribeEvent(info.cmEvent, info.function, info.realClientId);
            }
            catch (Exception ex)
            {
                Log.Write(string.Format(Messages.Get("ErrorOnClientSide"), info.clientId, info.cmEvent, when));
                Log.Write(ex);
                info.commandProcessorObject.UnsubscribeEvent(info.cmEvent, info.function, info.realClientId);
            }
        }

        private void AddEvent(CommandProcessorEvents ev, Guid id, object evArg, bool insertFirst = false)
        {
            // insertFirst skips the polling threads and goes straight to the ThreadPool;
            // verification and publishing results and heartbeats use it so they do not wait for a
            // polling pass. A PrintMessage is wrapped in a one-entry batch because its subscribers
            // expect the plural argument type.
            if (insertFirst)
            {
                var clientIdAndArgs = new Pair<Guid, object>(id, evArg);
                var eventEntry = new Pair<CommandProcessorEvents, Pair<Guid, object>>(ev, clientIdAndArgs);
                try
                {
                    if (ev != CommandProcessorEvents.PrintMessage)
                    {
                        var args = new FireEventHandlerInfo { commandProcessorObject = this, eventInfo = eventEntry };
                        ThreadPool.QueueUserWorkItem(FireEventHandler, args);
                    }
                    else
                    {
                        var args = new FireEventsHandlerInfo
                        {
                            commandProcessorObject = this,
                            eventsInfo = new List<Pair<CommandProcessorEvents, Pair<Guid, object>>> { eventEntry }
                        };
                        ThreadPool.QueueUserWorkItem(FireMessagesAndProgressEventHandler, args);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            else
            {
                var clientIdAndArgs = new Pair<Guid, object>(id, evArg);
                var eventEntry = new Pair<CommandProcessorEvents, Pair<Guid, object>>(ev, clientIdAndArgs);
                // Queued events are routed by type: messages and progress to the 50 ms batching
                // queue, node changes and inserts to the second batching queue, and everything
                // else to the queue fired one event at a time.
                switch (ev)
                {
                    case CommandProcessorEvents.PrintMessage:
                    case CommandProcessorEvents.Progress:
                        messagesAndProgressEventsQueue.Enqueue(eventEntry);
                        break;
                    case CommandProcessorEvents.NodeChanged:
                    case CommandProcessorEvents.NodeInserted:
                        changeNodesEventsQueue.Enqueue(eventEntry);
                        break;
                    default:
                        eventsQueue.Enqueue(eventEntry);
                        break;
                }
            }
        }
        #endregion

        #region Command Processor Private Helpers
        private static void LoadTerminalNodeFromDocument(CAnchor anchor, string terminalId,
            XmlWithSchemaDocument document, XmlNodeCM terminalsNode, DatabaseInfo dbInfo)
        {
            // Loads one terminal record by anchor into the terminals dictionary, replacing an
            // earlier node for the same terminal id; a null document does nothing and errors are
            // only logged.
            if (document != null)
            {
                try
                {
                    Log.Write(string.Format(Messages.Get("StartConstructNode_DS"), terminalId, anchor.ToString()), Log.LogLevel.Full);
                    if (terminalsNode != null)
                    {
                        #region terminal node
                        var terminalNode = document.LoadXmlNode(terminalsNode.Name, anchor, true);
                        if (terminalNode != null)
                        {
                            var doc = new DocumentProxy(document);
                            var oldTerminalNode = dbInfo.nodeNamesResolver.FindTerminalNode(terminalId, terminalsNode, doc);
                            if (oldTerminalNode != null)
                            {
                                document.RemoveNode(oldTerminalNode);
                            }
                            terminalsNode.AppendChild(terminalNode);

                            // The terminal's log record is loaded first; installation data follows
                            // only when an install flag holds the text "1", and enumerations and
                            // links are processed last over the finished node.
                            LoadLogNode(terminalNode, terminalId, document, dbInfo);
                            var installSoftFlag = XmlWithSchemaDocument.GetNode(terminalNode, dbInfo.pathToInstallSoftFlag);
                            var installOSFlag = XmlWithSchemaDocument.GetNode(terminalNode, dbInfo.pathToInstallOSFlag);
                            var isInstalledSoft = installSoftFlag != null && installSoftFlag.InnerText == "1";
                            var isInstalledOS = installOSFlag != null && installOSFlag.InnerText == "1";
                            if ((isInstalledSoft || isInstalledOS))
                            {
                                // The installation dictionaries are loaded whole only when the
                                // terminal does not reference a specific set; LoadSoftNode and
                                // LoadOSNode then add the referenced record.
                                LoadInstallationsDictionaries(terminalNode, document, dbInfo, true);
                                if (isInstalledSoft)
                                    LoadSoftNode(terminalNode, document, dbInfo);
                                if (isInstalledOS)
                                    LoadOSNode(terminalNode, document, dbInfo);
                            }
                            document.ProcessEnumerationsInternal(document.GetSchemaElement(terminalNode), terminalNode);
                            document.LinkNodes(terminalNode, null);
                        }
                        #endregion  
                    }
                    Log.Write(string.Format(Messages.Get("EndConstructNode_DS"), terminalId, anchor.ToString()), Log.LogLevel.Full);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
        }

        private static void LoadNodesFromDocument(List<CAnchor> anchors, 
            XmlWithSchemaDocument document, 
            XmlNodeCM terminalsNode, DatabaseInfo dbInfo)
        {
            // Works only with database storage, matching the check in Start.
            if (Settings.Storage != Settings.StorageType.Database)
                return;

            if (document != null)
            {
                try
                {
                    // The log names the first and last anchors and the count: anchors A to Z give
                    // "A - Z (26)". An empty list makes the indexing throw, which is caught and
                    // logged.
                    var anchorsStr = string.Format("{0} - {1} ({2})", anchors[0].ToString(), anchors[anchors.Count - 1].ToString(), anchors.Count);
                    Log.Write(string.Format(Messages.Get("StartConstructNode_DS"), string.Empty, anchorsStr), Log.LogLevel.Full);
                    if (terminalsNode != null)
                    {
                        // A null terminal node loads the installation dictionaries whole, because
                        // a batch can reference any installation set.
                        LoadInstallationsDictionaries(null, document, dbInfo, false);

                        LoadNodesFromDocumentHelper(anchors, document, dbInfo);
                    }
                    Log.Write(string.Format(Messages.Get("EndConstructNode_DS"), string.Empty, anchorsStr), Log.LogLevel.Full);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
        }

        private static void LoadNodesFromDocumentHelper(List<CAnchor> anchors, XmlWithSchemaDocument document, DatabaseInfo dbInfo)
        {
            var anchorsReferencedFromDict = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();
            var loadedDictionaries = new HashSet<XmlNodeCM>();
            // Dictionaries marked MainDictionary load only the records of the requested anchors;
            // dictionaries marked Published load whole and are remembered so they are not loaded
            // again; the anchors referenced from every loaded record are collected.
            foreach (XmlNodeCM dictionaries in document.Xml.ChildNodes)
            {
                for (var dic = dictionaries.FirstChild; dic != null; dic = dic.NextSibling)
                {
                    var dicSchemaElement = document.GetSchemaElement(dic);
                    var isMainDictionary = document.GetSchemaAttributeInternal(dicSchemaElement, "Lanlara:MainDictionary", false);
                    var isSimple = document.GetSchemaAttributeInternal(dicSchemaElement, "Lanlara:Published", false);
                    if (isMainDictionary)
                    {
                        document.LoadDictionaryByFilterFromDB(dic, anchors, true, true, false);
                        for (var node = dic.FirstChild; node != null; node = node.NextSibling)
                        {
                            document.GetAnchorsReferencedFrom(node, anchorsReferencedFromDict);
                        }
                    }
                    else if (isSimple)
                    {
                        document.LoadDictionaryFromDB(dic, null, null, null, 0, 0, true, true);
                        loadedDictionaries.Add(dic);
                        for (var node = dic.FirstChild; node != null; node = node.NextSibling)
                        {
                            document.GetAnchorsReferencedFrom(node, anchorsReferencedFromDict);
                        }
                    }
                }
                // The referenced records are then loaded, skipping the fully loaded dictionaries;
                // the collected references accumulate across groups, so a later group also
                // revisits references found earlier.
                if (anchorsReferencedFromDict.Count > 0)
                {
                    // load only right records in all dictionaries
                    var success = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();

                    document.LoadOnlyReferencedNodes(anchorsReferencedFromDict, success, false, null, loadedDictionaries);
                }
            }
            // Create rebuilds the document structure after the loads, using the identity and link
            // elements of the database.
            document.Create(document.Xml, document.Schema, dbInfo.elementsWithAnchorIdentityAndLink);
        }

        private static void LoadSubdictionaries(XmlWithSchemaDocument document)
        {
            // Only the dictionaries under the first root child are examined, and for those whose
            // schema reports subdictionaries only the first level is loaded.
            for (var dic = document.Xml.FirstChild.FirstChild; dic != null; dic = dic.NextSibling)
            {
                var schemaElement = document.GetSchemaElement(dic);
                if (document.CheckForSubdictionaries(schemaElement))
                {
                    document.LoadFirstLevelOfDictionaryFromDB(dic);
                }
            }
        }

        private static void LoadInstallationsDictionaries(XmlNodeCM terminalNode, XmlWithSchemaDocument document, DatabaseInfo dbInfo, bool needProcessEnums)
        {
            var hasInstallOSNode = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(document.Schema, SmartOSLoadingFlag);
            var hasInstallSoftNode = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(document.Schema, SmartSoftLoadingFlag);
            // With a terminal node, the dictionary is loaded whole only when the terminal's
            // installation set reference is empty; with a null terminal node it is always loaded
            // whole.
            if (hasInstallSoftNode)
            {
                var isLoadSoft = true;
                if (terminalNode != null)
                {
                    var installedSoftNode = XmlWithSchemaDocument.GetNode(terminalNode, dbInfo.pathToInstalledSoft); 
                    var installedSoftNodeAnchor = XmlWithSchemaDocument.GetRecordAnchorRef(installedSoftNode, true);
                    isLoadSoft = installedSoftNodeAnchor.IsEmpty();
                }
                if (isLoadSoft)
                {
                    var installationsNode = XmlWithSchemaDocument.GetDictionary(document.Xml, dbInfo.installationPreset);
                    document.LoadDictionaryFromDB(installationsNode, null, null, null, 0, 0, false, true);
                    if (needProcessEnums)
                        document.ProcessEnumerationsInternal(document.GetSchemaElement(installationsNode), installationsNode);
                }
            }
            if (hasInstallOSNode)
            {
                var isLoadOS = true;
                if (terminalNode != null)
                {
                    var installedOSNode = XmlWithSchemaDocument.GetNode(terminalNode, dbInfo.pathToInstalledOS);
                    isLoadOS = XmlWithSchemaDocument.GetRecordAnchorRef(installedOSNode, true).IsEmpty();
                }
                if (isLoadOS)
                {
                    var installationsNode = XmlWithSchemaDocument.GetDictionary(document.Xml, dbInfo.installationOSPreset);
                    // An OS installation dictionary missing from the document is skipped.
                    if (installationsNode != null)
                    {
                        document.LoadDictionaryFromDB(installationsNode, null, null, null, 0, 0, false, true);
                        if (needProcessEnums)
                            document.ProcessEnumerationsInternal(document.GetSchemaElement(installationsNode), installationsNode);
                    }
                }
            }
        }

        private static void LoadLogNode(XmlNodeCM terminalNode, string terminalId, XmlWithSchemaDocument document, DatabaseInfo dbInfo)
        {
            var doc = new DocumentProxy(document);
            // The resolver finds the node inside the terminal that references its log record; an
            // empty reference leaves the log unloaded.
            var node = dbInfo.nodeNamesResolver.FindLogNode(terminalNode, doc);

            var anchor = XmlWithSchemaDocument.GetRecordAnchorRef(node, true);
            if (!anchor.IsEmpty())
            {
                var root = document.LoadXmlNode(dbInfo.nodeNamesResolver.logsNodeName, anchor, true);
                if (root != null)
                {
                    var dict = XmlWithSchemaDocument.GetDictionary(document.Xml, dbInfo.nodeNamesResolver.logsNodeName);
                    // An earlier log record for this terminal is removed before the freshly loaded
                    // one is appended to the logs dictionary.
                    var oldNode = dbInfo.nodeNamesResolver.FindLogNodeInDictionary(terminalId, dict, document);
                    if (oldNode != null)
                    {
                        document.RemoveNode(oldNode);
                    }
                    dict.AppendChild(root);

                    // Copies of the log record's children are appended under the terminal's
                    // reference node, so the terminal carries the log content inline.
                    for (var child = root.FirstChild; child != null; child = child.NextSibling)
                    {
                        node.AppendChild(document.CloneNodeWithTempAttributes(child));
                    }
                    document.ProcessEnumerationsInternal(document.GetSchemaElement(root), root);
                }
            }
        }

        private static void LoadSoftNode(XmlNodeCM terminalNode, XmlWithSchemaDocument document, DatabaseInfo dbInfo)
        {
            var node = XmlWithSchemaDocument.GetNode(terminalNode, dbInfo.pathToInstalledSoft);
            var anchor = XmlWithSchemaDocument.GetRecordAnchorRef(node, true);
            if (!anchor.IsEmpty())
            {
                // A set already in the document is reused; otherwise it is loaded from the
                // database and appended to the installation dictionary.
                var dictRec = document.GetDictionaryRecord(anchor);
                var subNode = dictRec ?? document.LoadXmlNode(dbInfo.installationPreset, anchor, true);
                if (subNode != null)
                {
                    var dict = XmlWithSchemaDocument.GetDictionary(document.Xml, dbInfo.installationPreset);
                    if (dictRec == null)
                    {
                        var oldSubNode = document.GetDictionaryRecord(anchor);
                        if (oldSubNode != null)
                            document.RemoveNode(oldSubNode);
                        dict.AppendChild(subNode);
                    }

                    // Copies of the set's children are appended under the terminal's reference
                    // node so the terminal carries them inline.
                    for (var child = subNode.FirstChild; child != null; child = child.NextSibling)
                    {
                        node.AppendChild(document.CloneNodeWithTempAttributes(child));
                    }
                    document.ProcessEnumerationsInternal(document.GetSchemaElement(subNode), subNode);
                }
            }
        }

        private static void LoadOSNode(XmlNodeCM terminalNode, XmlWithSchemaDocument document, DatabaseInfo dbInfo)
        {
            // Same as LoadSoftNode, for the OS installation set and its dictionary.
            var node = XmlWithSchemaDocument.GetNode(terminalNode, dbInfo.pathToInstalledOS);
            var anchor = XmlWithSchemaDocument.GetRecordAnchorRef(node, true);
            if (!anchor.IsEmpty())
            {
                var dictRec = document.GetDictionaryRecord(anchor);
                var subNode = dictRec ?? document.LoadXmlNode(dbInfo.installationOSPreset, anchor, true);
                if (subNode != null)
                {
                    var dict = XmlWithSchemaDocument.GetDictionary(document.Xml, dbInfo.installationOSPreset);
                    if (dictRec == null)
                    {
                        var oldSubNode = document.GetDictionaryRecord(anchor);
                        if (oldSubNode != null)
                            document.RemoveNode(oldSubNode);
                        dict.AppendChild(subNode);
                    }

                    for (var child = subNode.FirstChild; child != null; child = child.NextSibling)
                    {
                        node.AppendChild(document.CloneNodeWithTempAttributes(child));
                    }
                    document.ProcessEnumerationsInternal(document.GetSchemaElement(subNode), subNode);
                }
            }
        }

        private void VerifyNodes(object p)
        {
            // The counter rises when the batch starts and falls after every database has been
            // handled, and VerifyThreadFunc uses it to limit parallel batches.
            var verifyingThreads = Interlocked.Increment(ref currentVerifyingThreads);

            var nodesToVerify = (Queue<Tuple<CAnchor, Guid, Guid, bool>>)p;
            var blockId = Guid.NewGuid();

            Log.Write(string.Format("start verify block: {0}, currentVerifyingThreads: {1}, in queue: {2}", blockId, verifyingThreads, nodesToVerify.Count), Log.LogLevel.Full);

            // распределяем терминалы по базам данных, из которых они пришли
            var terminalsPerDatabase = new Dictionary<Guid, Dictionary<CAnchor, Pair<Guid, bool>>>();
            // Requests are grouped by database id, and within a database by anchor, keeping the
            // client id and the publish-after-verify flag.
            foreach (var nodeToVerify in nodesToVerify)
            {
                if (!terminalsPerDatabase.ContainsKey(nodeToVerify.Item3))
                {
                    terminalsPerDatabase.Add(nodeToVerify.Item3, new Dictionary<CAnchor, Pair<Guid, bool>>());
                }
                terminalsPerDatabase[nodeToVerify.Item3].Add(nodeToVerify.Item1, new Pair<Guid, bool>(nodeToVerify.Item2, nodeToVerify.Item4));
            }

            // для каждой базы отдельно верифицируем список терминалов, которые в ней находятся 
            foreach (var terminalDBId in terminalsPerDatabase.Keys)
            {
                try
                {
                    // An unknown database id fails every terminal of that group with NodeNotFound
                    // and an empty database id.
                    if (!databases.ContainsKey(terminalDBId))
                    {
                        var err = string.Format(Messages.Get("DatabaseNotFound_DS"), terminalDBId.ToString()); 
                        Log.Write(err);
                        foreach (var item in terminalsPerDatabase[terminalDBId])
                        {
                            VerifyNodesHelper( new Pair<CAnchor, Guid>(item.Key, terminalsPerDatabase[terminalDBId][item.Key].First), item.Key.ToString(), Guid.Empty, false, NodeVerifyPublishErrorCode.NodeNotFound, new List<NodeVerifiedHandlerArgs.NodeVerifiedHandlerErrorInfo>() , new List<NodeVerifiedHandlerArgs.NodeVerifiedHandlerErrorInfo>());
                        }
                    }
                    else
                    {
                        var db = databases[terminalDBId].databasePoolVerifyPublish.GetConnection();
                        if (db != null)
                        {
                            bool result = false;
                            NodeVerifyPublishErrorCode errorCode = NodeVerifyPublishErrorCode.Unknown;
                            try
                            {
                                // Captured by the NodeChanged handler below: a change directly
                                // under the terminals node sets it, and PublishNodeHelper uses it
                                // to save the terminal record after publishing. Each change is
                                // also broadcast as a NodeChanged event.
                                var terminalNodeChanged = false;
                                var dbId = db.DatabaseID;
                                var document = new XmlWithSchemaDocument(databases[terminalDBId].schema, true, false, false, null,
                                    db, databases[terminalDBId].anchorRefsProcessOrder, databases[terminalDBId].linksToNode)
                                {
                                    ExpandAnchorRefs = true
                                };
                                var terminals =
                                    databases[terminalDBId].nodeNamesResolver.FindTerminalsNode(document);
                                document.Create(document.Xml, databases[terminalDBId].schema, databases[terminalDBId].elementsWithAnchorIdentityAndLink);
                                document.NodeChanged += n =>
                                {
                                    try
                                    {
                                        var args = new NodeChangedHandlerArgs(
                                            document.GetFullNodePath(n, document.GetSchemaElement(n), true), n.InnerText, dbId,
                                            XmlWithSchemaDocument.GetRecordAnchor(n));
                                        AddEvent(CommandProcessorEvents.NodeChanged, Guid.Empty, args);
                                        if (n.ParentNode == terminals)
                                        {
                                            terminalNodeChanged = true;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Write(ex);
                                    }
                                };

                                // All terminals of the group load into one document together with
                                // the dictionary records they reference, and the document is
                                // verified terminal by terminal.
                                var anchors = new List<CAnchor>(terminalsPerDatabase[terminalDBId].Keys);

                                // загружаем в текущую схему всех указанных терминалов и словари, на которые они ссылаются
                                LoadNodesFromDocument(anchors, document, terminals,
                                    databases[terminalDBId]);

                                var nodeVerifier = new NodeVerifier(document);

                                var publishedFiles = new List<string>();
                                var nodePublisher = new NodePublisher(document, true)
                                {
                                    ConfigPublishFolder = PublishPluginSettings.ConfigPublishFolder,
                                    SeparatePublishFolderForTerminal = databases[terminalDBId].separatePublishFolderForTerminal,
                                    ConfigPublishFolderFTPAddressPort = PublishPluginSettings.ConfigPublishFolderFTPAddressPort,
                                    ConfigPublishFolderFTPLogin = PublishPluginSettings.ConfigPublishFolderFTPLogin,
                                    ConfigPublishFolderFTPPassword = PublishPluginSettings.ConfigPublishFolderFTPPassword,
                                    ConfigPublishFolderFTPFlag = PublishPluginSettings.ConfigPublishFolderFTPFlag
                                };
                                // Collects the full path of each file written: the publish root,
                                // then the directory part of the short name, then a folder named
                                // after the terminal when terminals have separate folders, then
                                // the file name; the list is cleared before each terminal so it
                                // holds only that terminal's files.
                                nodePublisher.FilePublished += (args) =>
                                {
                                    var fileName = Path.GetFileName(args.FileName);
                                    if (fileName != null)
                                    {
                                        var terminalId = databases[terminalDBId].nodeNamesResolver.GetTerminalID(args.Node);
                                        var filePath = args.FileNameShort.Contains("\\")
                                            ? args.FileNameShort.Substring(0, args.FileNameShort.Length - fileName.Length)
                                            : null;
                                        var publisherFolder = string.Format("{0}\\{1}{2}",
                                            PublishPluginSettings.ConfigPublishFolder,
                                            filePath ?? "",
                                            databases[dbId].separatePublishFolderForTerminal ? terminalId + '\\' : "");
                                        publishedFiles.Add(publisherFolder + "\\" + fileName);
                                    }
                                };

                                // проверяем загруженные терминалы
                                foreach (var terminal in terminalsPerDatabase[terminalDBId])
                                {
                                    // State is reset per terminal; statistic counts the
                                    // verification in progress and is decremented once, either in
                                    // the publish branch or in the finally block.
                                    result = false;
                                    errorCode = NodeVerifyPublishErrorCode.Unknown;
                                    var errorNodes = new List<NodeVerifiedHandlerArgs.NodeVerifiedHandlerErrorInfo>();
                                    var warningNodes = new List<NodeVerifiedHandlerArgs.NodeVerifiedHandlerErrorInfo>();
                                    var tid = terminal.Key.ToString();
                                    var needPublish = false;
                                    statistic.IncrementVerifying();
                                    try
                                    {
                                        var terminalNode = document.GetDictionaryRecord(terminal.Key);
                                        if (terminalNode != null)
                                        {
                                            tid = databases[terminalDBId].nodeNamesResolver.GetTerminalID(terminalNode);
                                            var verifyInfo = new NodeVerifier.VerifyTerminalErrorInfo(terminalNode);
                                            nodeVerifier.VerifyNode(terminalNode, 1, verifyInfo);
                                            result = verifyInfo.errors.Count == 0;
                                            // Publishing follows only when verification found no
                                            // errors and the request asked for it; the
                                            // NodeVerified event is sent before publishing, so the
                                            // client receives it ahead of NodePublished.
                                            needPublish = result && terminalsPerDatabase[terminalDBId][terminal.Key].Second;
                                            if (needPublish)
                                            {
                                                statistic.DecrementVerifying();
                                                VerifyNodesHelper(new Pair<CAnchor, Guid>(terminal.Key, terminalsPerDatabase[terminalDBId][terminal.Key].First), tid, dbId, result, errorCode, errorNodes, warningNodes);

                                                publishedFiles.Clear();
                                                PublishNodeHelper(document, terminal.Key, nodePublisher,
                                                    terminalsPerDatabase[terminalDBId][terminal.Key].First, terminalDBId, dbId,
                                                    publishedFiles, ref terminalNodeChanged);
                                            }
                                            else
                                            {
                                                // Verified marks a clean result; errors and warnings
                                                // are converted into their full node path, report
                                                // text and record anchor for the event.
                                                errorCode = result ? NodeVerifyPublishErrorCode.Verified : NodeVerifyPublishErrorCode.Unknown;
                                                foreach (var error in verifyInfo.errors)
                                                {
                                                    var fullPath = document.GetFullNodePath(error.node,
                                                        document.GetSchemaElement(error.node), true);
                                                    errorNodes.Add(new NodeVerifiedHandlerArgs.NodeVerifiedHandlerErrorInfo(fullPath, error.report,
                                                        XmlWithSchemaDocument.GetRecordAnchor(error.node)));
                                                }

                                                foreach (var error in verifyInfo.warnings)
                                                {
                                                    var fullPath = document.GetFullNodePath(error.node,
                                                        document.GetSchemaElement(error.node), true);
                                                    warningNodes.Add(new NodeVerifiedHandlerArgs.NodeVerifiedHandlerErrorInfo(fullPath, error.report,
                                                        XmlWithSchemaDocument.GetRecordAnchor(error.node)));
                                                }

                                                // A clean verification without publishing is written
                                                // into the terminal's log as
                                                // TerminalAlreadyVerified.
                                                if (verifyInfo.errors.Count == 0)
                                                {
                                                    var info = new Logger.TerminalInfo
                                                    {
                                                        TerminalID = tid,
                                                        Time = DateTime.Now,
                                                        Action = Logger.TerminalInfo.ActionType.TerminalAlreadyVerified,
                                                        node = terminalNode,
                                                        doc = new DocumentProxy(document)
                                                    };
                                                    Logger.ModifyLogNode(info, true);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // An anchor not found in the loaded document is
                                            // reported as NodeNotFound and logged with anchor and
                                            // client.
                                            errorCode = NodeVerifyPublishErrorCode.NodeNotFound;
                                            Log.Write("%VerifingFromNotFound%",
                                                new[]
                                                {
                                                    terminal.Key.ToString(),
                                                    terminalsPerDatabase[terminalDBId][terminal.Key].First.ToString()
                                                });
                                        }
                                    }
                                    catch (ConfigManagerLicenseException ex)
                                    {
                                        Log.Write(ex);
                                        Stop();
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Write(ex);
                                    }
                                    finally
                                    {
                                        // Reports the verification here unless the publish branch
                                        // already did, including after an exception.
                                        if (!needPublish)
                                        {
                                            statistic.DecrementVerifying();
                                            VerifyNodesHelper(new Pair<CAnchor, Guid>(terminal.Key, terminalsPerDatabase[terminalDBId][terminal.Key].First), tid, dbId, result, errorCode, errorNodes, warningNodes);
                                        }
                                    }
                                }
                                // Closed without saving; records changed during publishing were
                                // already saved by PublishNodeHelper.
                                document.Close(false);
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex);
                                foreach (var terminal in terminalsPerDatabase[terminalDBId])
                                {
                                    VerifyNodesHelper(new Pair<CAnchor, Guid>(terminal.Key, terminalsPerDatabase[terminalDBId][terminal.Key].First), terminal.Key.ToString(), Guid.Empty, false, NodeVerifyPublishErrorCode.NodeNotFound, new List<NodeVerifiedHandlerArgs.NodeVerifiedHandlerErrorInfo>(), new List<NodeVerifiedHandlerArgs.NodeVerifiedHandlerErrorInfo>());
                                }
                            }
                        }
                        else
                        {
                            foreach (var terminal in terminalsPerDatabase[terminalDBId])
                            {
                                VerifyNodesHelper(new Pair<CAnchor, Guid>(terminal.Key, terminalsPerDatabase[terminalDBId][terminal.Key].First), terminal.Key.ToString(), Guid.Empty, false, NodeVerifyPublishErrorCode.NodeNotFound, new List<NodeVerifiedHandlerArgs.NodeVerifiedHandlerErrorInfo>(), new List<NodeVerifiedHandlerArgs.NodeVerifiedHandlerErrorInfo>());
                            }
                        }
                    }
                }
                catch (ConfigManagerLicenseException ex)
                {
                    Log.Write(ex);
                    Stop();
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            Interlocked.Decrement(ref currentVerifyingThreads);
            Log.Write(string.Format("end verify block: {0}", blockId), Log.LogLevel.Full);
        }

        private void VerifyNodesHelper(Pair<CAnchor, Guid> terminalAnchorAndClient, string terminalId, Guid dbId, bool result, NodeVerifyPublishErrorCode errorCode, List<NodeVerifiedHandlerArgs.NodeVerifiedHandlerErrorInfo> errInfo, List<NodeVerifiedHandlerArgs.NodeVerifiedHandlerErrorInfo> warnInfo)
        {
            // Sends NodeVerified straight to the requesting client, frees the anchor so it can be
            // queued again and updates the counters.
            Log.Write(string.Format(Messages.Get("Verified_DS"), terminalAnchorAndClient.First, terminalId, terminalAnchorAndClient.Second, result), Log.LogLevel.Short);
            var args = new NodeVerifiedHandlerArgs(terminalAnchorAndClient.First, result, terminalId, errInfo, errorCode, warnInfo, dbId);
            AddEvent(CommandProcessorEvents.NodeVerified, terminalAnchorAndClient.Second, args, true);
            bool val;
            currentVerifyingTerminals.TryRemove(terminalAnchorAndClient.First, out val);
            statistic.IncrementTotalVerified();
            if (result)
            {
                statistic.IncrementSuccessfullyVerified();
            }
        }

        private void PublishNodes(object p)
        {
            // Same structure as VerifyNodes: group by database, one document per database, one
            // report per terminal.
            var publishingThreads = Interlocked.Increment(ref currentPublishingThreads);
            var nodesToPublish = (Queue<Tuple<CAnchor, Guid, Guid>>)p;
            var blockId = Guid.NewGuid();
            Log.Write(string.Format("start publish block: {0}, currentPublishingThreads: {1}, in queue: {2}", blockId, publishingThreads, nodesToPublish.Count), Log.LogLevel.Full);
            // распределяем терминалы по базам данных, из которых они пришли
            var terminalsPerDatabase = new Dictionary<Guid, Dictionary<CAnchor, Guid>>();
            foreach (var nodeToPublish in nodesToPublish)
            {
                if (!terminalsPerDatabase.ContainsKey(nodeToPublish.Item3))
                {
                    terminalsPerDatabase.Add(nodeToPublish.Item3, new Dictionary<CAnchor, Guid>());
                }
                terminalsPerDatabase[nodeToPublish.Item3].Add(nodeToPublish.Item1, nodeToPublish.Item2);
            }

            // для каждой базы отдельно публикуем список терминалов, которые в ней находятся
            foreach (var terminalDBId in terminalsPerDatabase.Keys)
            {
                try
                {
                    // An unknown database id fails every terminal of that group, with the error
                    // text as report.
                    if (!databases.ContainsKey(terminalDBId))
                    {
                        var err = string.Format(Messages.Get("DatabaseNotFound_DS"), terminalDBId.ToString());
                        Log.Write(err);
                        foreach (var item in terminalsPerDatabase[terminalDBId])
                        {
                            PublishNodesHelper(null, null,  new Pair<CAnchor, Guid>(item.Key, item.Value), Guid.Empty, new List<string>(), false, NodeVerifyPublishErrorCode.NodeNotFound, err);
                        }
                    }
                    else
                    {
                        var db = databases[terminalDBId].databasePoolVerifyPublish.GetConnection();
                        if (db != null)
                        {
                            var publishedFiles = new List<string>();
                            try
                            {
                                // Captured by the NodeChanged handler: a change under the
                                // terminals node sets it, and PublishNodeHelper resets it before
                                // each terminal and saves the record when it is set.
                                var terminalNodeChanged = false;
                                var dbId = db.DatabaseID;
                                var document = new XmlWithSchemaDocument(databases[terminalDBId].schema, true, false, false, null,
                                    db, databases[terminalDBId].anchorRefsProcessOrder, databases[terminalDBId].linksToNode)
                                {
                                    ExpandAnchorRefs = true
                                };
                                var terminals =
                                    databases[terminalDBId].nodeNamesResolver.FindTerminalsNode(document);
                                document.Create(document.Xml, databases[terminalDBId].schema,
                                    databases[terminalDBId].elementsWithAnchorIdentityAndLink);
                                document.NodeChanged += n =>
                                {
                                    try
                                    {
                                        var args = new NodeChangedHandlerArgs(
                                            document.GetFullNodePath(n, document.GetSchemaElement(n), true), n.InnerText, dbId,
                                            XmlWithSchemaDocument.GetRecordAnchor(n));
                                        AddEvent(CommandProcessorEvents.NodeChanged, Guid.Empty, args);
                                        if (n.ParentNode == terminals)
                                        {
                                            terminalNodeChanged = true;
                                        }
                                    }
                                    catch (Exception ex1)
                                    {
                                        Log.Write(ex1);
                                    }
                                };
                                var anchors = new List<CAnchor>(terminalsPerDatabase[terminalDBId].Keys);

                                LoadNodesFromDocument(anchors, document, terminals,
                                    databases[terminalDBId]);

                                // публикуем терминалы
                                var nodePublisher = new NodePublisher(document, true)
                                {
                                    ConfigPublishFolder = PublishPluginSettings.ConfigPublishFolder,
                                    SeparatePublishFolderForTerminal = databases[terminalDBId].separatePublishFolderForTerminal,
                                    ConfigPublishFolderFTPAddressPort = PublishPluginSettings.ConfigPublishFolderFTPAddressPort,
                                    ConfigPublishFolderFTPLogin = PublishPluginSettings.ConfigPublishFolderFTPLogin,
                                    ConfigPublishFolderFTPPassword = PublishPluginSettings.ConfigPublishFolderFTPPassword,
                                    ConfigPublishFolderFTPFlag = PublishPluginSettings.ConfigPublishFolderFTPFlag
                                };

                                // Collects the full path of each written file as in VerifyNodes;
                                // the list is cleared before each terminal.
                                nodePublisher.FilePublished += (args) =>
                                {
                                    var fileName = Path.GetFileName(args.FileName);
                                    if (fileName != null)
                                    {
                                        var terminalId = databases[terminalDBId].nodeNamesResolver.GetTerminalID(args.Node);
                                        var filePath = args.FileNameShort.Contains("\\")
                                            ? args.FileNameShort.Substring(0, args.FileNameShort.Length - fileName.Length)
                                            : null;
                                        var publisherFolder = string.Format("{0}\\{1}{2}",
                                            PublishPluginSettings.ConfigPublishFolder,
                                            filePath ?? "",
                                            databases[dbId].separatePublishFolderForTerminal ? terminalId + '\\' : "");
                                        publishedFiles.Add(publisherFolder + "\\" + fileName);
                                    }
                                };

                                foreach (var terminal in terminalsPerDatabase[terminalDBId])
                                {
                                    publishedFiles.Clear();
                                    PublishNodeHelper(document, terminal.Key, nodePublisher, terminal.Value,
                                        terminalDBId, dbId, publishedFiles, ref terminalNodeChanged);
                                }
                                document.Close(false);
                            }
                            catch (Exception ex)
                            {
                                // A failure while preparing the document fails every terminal of
                                // that database, with the exception message as report.
                                Log.Write(ex);
                                foreach (var terminal in terminalsPerDatabase[terminalDBId])
                                {
                                    PublishNodesHelper(null, null, new Pair<CAnchor, Guid>(terminal.Key, terminal.Value), Guid.Empty, publishedFiles, false, NodeVerifyPublishErrorCode.NodeNotFound, ex.Message);
                                }
                            }
                        }
                        else
                        {
                            // Without a connection from the pool, every terminal is reported as
                            // NodeNotFound.
                            foreach (var terminal in terminalsPerDatabase[terminalDBId])
                            {
                                PublishNodesHelper(null, null, new Pair<CAnchor, Guid>(terminal.Key, terminal.Value), Guid.Empty, new List<string>(), false, NodeVerifyPublishErrorCode.NodeNotFound, null);
                            }
                        }
                    }
                }
                catch (ConfigManagerLicenseException ex)
                {
                    Log.Write(ex);
                    Stop();
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            Interlocked.Decrement(ref currentPublishingThreads);
            Log.Write(string.Format("end publish block: {0}", blockId), Log.LogLevel.Full);
        }

        private void PublishNodesHelper(XmlWithSchemaDocument document, string terminalId, Pair<CAnchor, Guid> terminalAnchorAndClient, Guid dbId, List<string> publishedFiles, bool result, NodeVerifyPublishErrorCode errorCode, string report)
        {
            // File names are sent only when the terminal id is known; the event goes straight to
            // the requesting client, the anchor is freed and plugins receive the result together
            // with the document.
            Log.Write(string.Format(Messages.Get("Published_DS"), terminalAnchorAndClient.First, terminalId, terminalAnchorAndClient.Second, result), Log.LogLevel.Short);
            var args = new NodePublishedHandlerArgs(terminalAnchorAndClient.First, result, errorCode, terminalId, terminalId != null ? publishedFiles.ToArray() : null, report, dbId);
            AddEvent(CommandProcessorEvents.NodePublished, terminalAnchorAndClient.Second, args, true);
            bool val;
            currentPublishingTerminals.TryRemove(terminalAnchorAndClient.First, out val);
            var newArgs = new NodePublishedInternalHandlerArgs(new DocumentProxy(document), terminalAnchorAndClient.First, result, errorCode, terminalId, terminalId != null ? publishedFiles.ToArray() : null, report, dbId);
            AutoApplication.FireTerminalPublished(newArgs);
            statistic.IncrementTotalPublished();
            if (result)
            {
                statistic.IncrementSuccessfullyPublished();
            }
        }

        private void PublishNodeHelper(XmlWithSchemaDocument document, CAnchor termAnchor, NodePublisher nodePublisher, 
            Guid clientId, Guid terminalDBId, Guid dbId, List<string> publishedFiles, ref bool terminalNodeChanged)
        {
            // Counts the publication in progress; decremented below after either outcome, since
            // both catch blocks fall through to the report.
            statistic.IncrementPublishing();
            var result = false;
            var errorCode = NodeVerifyPublishErrorCode.Unknown;
            string terminalId = null;
            string errReport = null;
            try
            {
                // Reset here so that only changes made during this terminal's publication lead to
                // a save.
                terminalNodeChanged = false;
                var terminalNode = document.GetDictionaryRecord(termAnchor);
                if (terminalNode != null)
                {
                    terminalId = databases[terminalDBId].nodeNamesResolver.GetTerminalID(terminalNode);
                    result = nodePublisher.Publish(terminalNode, terminalId);
                    errorCode = result ? NodeVerifyPublishErrorCode.Published : NodeVerifyPublishErrorCode.Unknown;
                    // A successful publication is written into the terminal's log as
                    // TerminalPublished, and the record is saved when publishing changed it.
                    if (result)
                    {
                        var logInfo = new Logger.TerminalInfo
                        {
                            TerminalID = databases[terminalDBId].nodeNamesResolver.GetTerminalID(terminalNode),
                            Time = DateTime.Now,
                            Action = Logger.TerminalInfo.ActionType.TerminalPublished,
                            node = terminalNode,
                            doc = new DocumentProxy(document)
                        };
                        Logger.ModifyLogNode(logInfo, true);

                        if (terminalNodeChanged)
                        {
                            document.SaveNodeToDB(termAnchor, null, true);
                            Log.Write("%NodeUpdated%", new string[] { logInfo.TerminalID }, Log.LogLevel.Full);
                        }
                    }
                }
                else
                {
                    // An anchor not found in the document is reported as NodeNotFound.
                    errorCode = NodeVerifyPublishErrorCode.NodeNotFound;
                    Log.Write("%PublishingFromNotFound%",
                        new[] { termAnchor.ToString(), clientId.ToString() });
                }
            }
            catch (ConfigManagerLicenseException ex)
            {
                Log.Write(ex);
                Stop();
            }
            catch (Exception ex)
            {
                // Only general exceptions supply a report text; a licence failure stops the
                // processor and reports without one.
                errReport = ex.Message;
                Log.Write(ex);
            }
            statistic.DecrementPublishing();
            PublishNodesHelper(document, terminalId, new Pair<CAnchor, Guid>(termAnchor, clientId), 
                dbId, publishedFiles, result, errorCode, errReport);
        }
        #endregion

        #region Event Handlers Helpers
        /// <summary>
        /// Forward loader log output to the service log unchanged.
        /// </summary>
        private static void LogMessageToLog(string message, Log.LogLevel level)
        {
            Log.Write(message, level);
        }
        private static void SubstrMessageToLog(string message, string[] strFormatParams, Log.LogLevel level)
        {
            Log.Write(message, strFormatParams, level);
        }
        private static void LogExceptionToLog(Exception ex, Log.LogLevel level)
        {
            Log.Write(ex, level);
        }

        private void OnFileUploaded(DocumentProxy docProxy, string fileName)
        {
            // Only .rpt files are handled, compared in lower case; other uploads are ignored here.
            var ext = Path.GetExtension(fileName);
            if (ext != null && ext.ToLower().Equals(".rpt"))
            {
                // Without FTP the name is passed on as received; with FTP the file is first
                // downloaded into a temporary folder and that local path is passed on, and a
                // failed download raises FTPDownloadFileError_PubPlugin.
                if (!PublishPluginSettings.ConfigPublishFolderFTPFlag)
                {
                    AddToUploadedFiles(docProxy, fileName);
                    return;
                }
                var tempFolder = Util.GetTempFolder(null, false);
                if (PublishPluginSettings.ConfigPublishFolderFTPFlag)
                {
                    var ftpWrapper = new FTPWrapper(PublishPluginSettings.ConfigPublishFolderFTPAddressPort, PublishPluginSettings.ConfigPublishFolderFTPLogin, PublishPluginSettings.ConfigPublishFolderFTPPassword);
                    Log.Write("%FTPDownloadFile_PubPlugin%", new string[] { fileName }, Log.LogLevel.Short );
                    var err = FtpStatusCode.Undefined;
                    if (!ftpWrapper.DownloadFile(fileName, tempFolder + fileName, out err))
                        MessagesGUI.ThrowMessage("FTPDownloadFileError_PubPlugin", new object[] { fileName, err });
                }
                AddToUploadedFiles(docProxy, tempFolder + fileName);
            }
        }

        private bool OnPublishNeeded(XmlNodeCM node, string terminalId)
        {
            var result = false;
            try
            {
                // Acts only in ParamAndLoad and ParamOnly modes; in any other mode false is
                // returned with nothing done.
                if ((PublishPluginSettings.PublishMode == PublishPluginSettings.PublishModes.ParamAndLoad) || (PublishPluginSettings.PublishMode == PublishPluginSettings.PublishModes.ParamOnly))
                {
                    Log.Write("%PublishTerminalPublishMode_DS%", new string[] { terminalId }, Log.LogLevel.Short);
                    DatabaseWrapper db = null;
                    try
                    {
                        // Holds one semaphore slot while verifying and publishing; the finally
                        // block below returns it whatever happens.
                        currentOnPublishNeeded.WaitOne();
                        CAnchor terminalAnchor;
                        // The database is found by querying each registered database for the
                        // terminal id; an unknown id is logged and nothing is published.
                        var dbId = FindTerminalInDatabases(terminalId, out terminalAnchor);
                        if (!databases.ContainsKey(dbId))
                        {
                            Log.Write("%ErrorNodeNotFoundInDatabases%", new string[] { terminalId } );
                        }
                        else
                        {
                            db = databases[dbId].databasePoolLoading.GetConnection();
                        }

                        if (db != null)
                        {
                            // Works on the document built for the terminal when it connected; a
                            // terminal without such a document is not published.
                            var document = GetDocumentFromTerminalDocument(terminalId);
                            if (document != null)
                            {
                                var docProxy = new DocumentProxy(document);

                                var terminalNode = databases[dbId].nodeNamesResolver.GetTerminalNodeFromDocument(docProxy, terminalId);

                                if (terminalNode != null)
                                {
                                    var verifyInfo = new NodeVerifier.VerifyTerminalErrorInfo(terminalNode);
                                    var verifier = new NodeVerifier(document);
                                    statistic.IncrementVerifying();
                                    try
                                    {
                                        verifier.VerifyNode(terminalNode, 0, verifyInfo);
                                        statistic.IncrementTotalVerified();
                                    }
                                    finally
                                    {
                                        statistic.DecrementVerifying();
                                    }
                                    // Publishing follows only a verification without errors; the
                                    // log entry uses the node passed by the loader, while
                                    // verification and publishing use the node from the document.
                                    if (verifyInfo.errors.Count == 0)
                                    {
                                        statistic.IncrementSuccessfullyVerified();
                                        var publisher = new NodePublisher(document, true)
                                                        {
                                                            ConfigPublishFolder =
                                                                PublishPluginSettings.ConfigPublishFolder,
                                                            SeparatePublishFolderForTerminal =
                                                                databases[dbId].separatePublishFolderForTerminal,
                                                            ConfigPublishFolderFTPAddressPort =
                                                                PublishPluginSettings.ConfigPublishFolderFTPAddressPort,
                                                            ConfigPublishFolderFTPLogin =
                                                                PublishPluginSettings.ConfigPublishFolderFTPLogin,
                                                            ConfigPublishFolderFTPPassword =
                                                                PublishPluginSettings.ConfigPublishFolderFTPPassword,
                                                            ConfigPublishFolderFTPFlag =
                                                                PublishPluginSettings.ConfigPublishFolderFTPFlag
                                                        };
                                        statistic.IncrementPublishing();
                                        try
                                        {
                                            result = publisher.Publish(terminalNode, terminalId);
                                            statistic.IncrementTotalPublished();
                                            if (result)
                                            {
                                                statistic.IncrementSuccessfullyPublished();
                                                var logInfo = new Logger.TerminalInfo
                                                {
                                                    TerminalID = databases[dbId].nodeNamesResolver.GetTerminalID(node),
                                                    Time = DateTime.Now,
                                                    Action = Logger.TerminalInfo.ActionType.TerminalPublished,
                                                    node = node,
                                                    doc = new DocumentProxy(document)
                                                };
                                                Logger.ModifyLogNode(logInfo, true);
                                            }
                                        }
                                        finally
                                        {
                                            statistic.DecrementPublishing();
                                        }
                                        // When publishing resets fields of the terminal to their
                                        // defaults, the terminal record is saved back to the
                                        // database.
                                        if (NodePublisher.ResetToDefaultAfterPublish(terminalNode,
                                            document.GetSchemaElement(terminalNode), docProxy))
                                        {
                                            document.SaveNodeToDB(XmlWithSchemaDocument.GetRecordAnchor(terminalNode, false), null, true);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        currentOnPublishNeeded.Release();
                    }
                }
            }
            catch (ConfigManagerLicenseException ex)
            {
                Log.Write(ex);
                Stop();
            }
            catch (Exception ex)
            {
                Log.Write(terminalId + " : " + ex);
            }
            return result;
        }

        private bool OnParametersRepackNeeded(string terminalId, string folderName)
        {
            // The response file is the terminal id with .dir in the given folder: folder C:\pub
            // and terminal T1 give C:\pub\T1.dir.
            var fileName = string.Format("{0}\\{1}{2}", folderName, terminalId, ".dir");
            var result = false;
            try
            {
                var removeFlag = false;
                var document = GetDocumentFromTerminalDocument(terminalId);
                var dbId = document != null ? document.DBConnection.DatabaseID : Guid.Empty;
                DatabaseWrapper db = null;
                // Without a loading document, a temporary one is built with only the terminal
                // record and registered so that doc_NodeChanged can report its changes; removeFlag
                // makes the finally block close and unregister it.
                if (document == null)
                {
                    CAnchor terminalAnchor;
                    dbId = FindTerminalInDatabases(terminalId, out terminalAnchor);
                    if (!databases.ContainsKey(dbId))
                    {
                        Log.Write("%ErrorNodeNotFoundInDatabases%", new string[] { terminalId } );
                    }
                    else
                    {
                        db = databases[dbId].databasePoolLoading.GetConnection();
                    }
                    //гружу если полностью дамп ноды с ее потомками
                    if (db != null)
                    {
                        document = new XmlWithSchemaDocument(databases[dbId].schema, true, false, false, null,
                            db, databases[dbId].anchorRefsProcessOrder, databases[dbId].linksToNode) { ExpandAnchorRefs = true };
                        var terminals = databases[dbId].nodeNamesResolver.FindTerminalsNode(document);
                        document.Create(document.Xml, databases[dbId].schema,
                            databases[dbId].elementsWithAnchorIdentityAndLink);
                        document.NodeChanged += doc_NodeChanged;
                        removeFlag = true;

                        // Registered without a loading entry, so the serial bookkeeping of
                        // loader_OnTerminalConnecting is not touched.
                        AddToTerminalDocuments(terminalId, null, document, false);
                        if (!terminalAnchor.IsEmpty())
                        {
                            LoadTerminalNodeFromDocument(terminalAnchor, terminalId, document, terminals, databases[dbId]);
                        }
                    }
                }

                if (document != null)
                {
                    var docProxy = new DocumentProxy(document);
                    var node = databases[dbId].nodeNamesResolver.GetTerminalNodeFromDocument(docProxy, terminalId);
                    var publisher = (TerminalPublisher)null;
                    try
                    {
                        if (node != null)
                        {
                            var publishedFolders = new PublishPaths();
                            var publishedFiles = new PublishPaths();
                            // Folders and files published for the terminal are gathered from its
                            // node and from its earlier manifest before the response is processed.
                            NodePublisher.FindPublishFolders(publishedFolders, publishedFiles, node, document.GetSchemaElement(node), false, document.SchemaPath, docProxy);
                            NodePublisher.FindPublishedFilesFromOldManifest(terminalId, folderName, publishedFiles);
                            publisher = new TerminalPublisher(docProxy)
                            {
                                TerminalName = terminalId,
                                FolderName = folderName,
                                ConfigPublishFolderFTPAddressPort = PublishPluginSettings.ConfigPublishFolderFTPAddressPort,
                                ConfigPublishFolderFTPLogin = PublishPluginSettings.ConfigPublishFolderFTPLogin,
                                ConfigPublishFolderFTPPassword = PublishPluginSettings.ConfigPublishFolderFTPPassword,
                                ConfigPublishFolderFTPFlag = PublishPluginSettings.ConfigPublishFolderFTPFlag,
                                PublishedFiles = publishedFiles,
                                PublishedFolders = publishedFolders,
                                FromServer = true
                            };
                            // Publisher messages are forwarded as PrintMessage events while the
                            // response is processed; the handler is removed in the finally block.
                            publisher.PrintMessage += OnPrintMessage;
                            result = publisher.ProcessTerminalResponse(node, fileName);
                        }
                    }
                    finally
                    {
                        if (publisher != null)
                        {
                            publisher.PrintMessage -= OnPrintMessage;
                        }
                        if (removeFlag)
                        {
                            document.NodeChanged -= doc_NodeChanged;
                            document.Close(false);
                            RemoveFromTerminalDocument(terminalId, false);
                        }
                    }
                }
            }
            catch (ConfigManagerLicenseException ex)
            {
                Log.Write(ex);
                Stop();
            }
            catch (Exception ex)
            {
                Log.Write(terminalId + " : " + ex);
            }
            return result;
        }
        #endregion

        #region Event Handler
        protected void OnTimerTick(object sender, EventArgs e)
        {
            try
            {
                #region проверка на остановку службы
                // A heartbeat is broadcast every HeartbeatTimeout seconds, directly through the
                // ThreadPool with a null argument.
                if (DateTime.Now >= nextHeartBeatTime)
                {
                    nextHeartBeatTime = DateTime.Now.AddSeconds(PublishPluginSettings.HeartbeatTimeout);
                    AddEvent(CommandProcessorEvents.HeartBeat, Guid.Empty, null, true);
                }
                #endregion

                #region очистка памяти
                // Memory is cleared every GCTimeout minutes; at the Full log level the working set
                // in kilobytes and the free worker threads are logged.
                if (DateTime.Now >= nextClearMemTime)
                {
                    nextClearMemTime = DateTime.Now.AddMinutes(clearMemIdleTimeoutMinutes);
                    Util.ClearMem(true);
                    #region для дебага - запись состояния в лог
                    if (Log.Level == Log.LogLevel.Full)
                    {
                        int availableWorkerThreads, availableCompletionPortThreads;
                        ThreadPool.GetAvailableThreads(out availableWorkerThreads, out availableCompletionPortThreads);
                        Log.Write("Info", string.Format(Messages.Get("CleaningMemory_DS"), Environment.WorkingSet / 1024, availableWorkerThreads), Log.LogLevel.Full);
                    }
                    #endregion
                }
                #endregion

                #region очистка папки публикации
                // Once due, the next run is set one day from now, and the clean-up starts only
                // when the English name of today's DayOfWeek, such as Friday, appears in the text
                // of the configured weekdays.
                if (useCleanPublishFolder && DateTime.Now >= nextCleanPublishFolderTime)
                {
                    nextCleanPublishFolderTime = DateTime.Now.AddDays(1);
                    var date = DateTime.Now;
                    var dayOfWeek = date.DayOfWeek.ToString();
                    var weeksDays = cleanPublishFolderWeekdays.ToString();
                    if (cleanPublishFolderWeekdays != Log.WeekDays.None && weeksDays.Contains(dayOfWeek))
                        CleanPublishFolderAsync();
                }
                #endregion
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            finally
            {
                // The timer is started again only while no stop is requested.
                if (!stopEvent.WaitOne(0, false))
                    timer.Start();
            }
        }

        private void AddToUploadedFiles(DocumentProxy document, string fileName)
        {
            var node = NodeNamesResolverStatic.FindTerminalsNode(document);
            // A leading slash is removed, and the name without extension is taken as the terminal
            // id to find the terminal node.
            var trimmedFileName = fileName.Length > 0 && fileName[0] == '/' ? fileName.TrimStart('/') : fileName;
            var dbId = document.DBConnection.DatabaseID;
            var info = new Logger.TerminalInfo
            {
                Action = Logger.TerminalInfo.ActionType.FileUploaded,
                node = NodeNamesResolverStatic.FindTerminalNode(Path.GetFileNameWithoutExtension(trimmedFileName), node, document),
                TerminalID = !string.IsNullOrEmpty(Path.GetDirectoryName(trimmedFileName)) && Path.IsPathRooted(trimmedFileName) ? trimmedFileName :
                string.Format("{0}\\{1}\\{2}", PublishPluginSettings.ConfigPublishFolder, 
                (databases.ContainsKey(dbId) && databases[dbId].separatePublishFolderForTerminal) ? Path.GetFileNameWithoutExtension(trimmedFileName) + '\\' : "", trimmedFileName).Replace('/', '\\'),
                doc = document
            };
            var log = Logger.ModifyLogNode(info, true);
            // FileUploaded is broadcast with that path; when the log was changed, NodeInserted
            // carries the log's files node as XML.
            AddEvent(CommandProcessorEvents.FileUploaded, Guid.Empty, info.TerminalID);

            if (log != null)
            {
                var logFiles = Logger.FindFilesNode(log);
                var args = new NodeInsertedHandlerArgs(
                    document.GetFullNodePath(log, document.GetSchemaElement(log), true), 
                    logFiles.OuterXml, 
                    dbId, 
                    XmlWithSchemaDocument.GetRecordAnchor(log));
                AddEvent(CommandProcessorEvents.NodeInserted, Guid.Empty, args);
            }
        }

        private void OnPrintMessage(string message)
        {
            // Loader messages are queued as PrintMessage events and reach subscribers in batches.
            var args = new PrintMessageHandlerArgs(message);
            AddEvent(CommandProcessorEvents.PrintMessage, Guid.Empty, args);
        }

        private void OnPrintMessage(string message, PrintMessageHandlerArgs.MessageDestination destination)
        {
            var args = new PrintMessageHandlerArgs(message, destination);
            AddEvent(CommandProcessorEvents.PrintMessage, Guid.Empty, args);
        }

        private void OnProgress(string terminalid, string filename, int currentprogress, int filesize, int totalsize)
        {
            // Progress reports join the same batched queue as messages.
            var args = new ProgressHandlerArgs(terminalid, filename, currentprogress, filesize, totalsize);
            AddEvent(CommandProcessorEvents.Progress, Guid.Empty, args);
        }

        private void OnTerminalProcessed(string terminalId, string serialNumber, bool result, Loader.ProcessedResult processedResult)
        {
            // The database id stays empty when no document exists for the terminal, and the event
            // and counters are still produced.
            var dbId = Guid.Empty;
            try
            {
                var document = GetDocumentFromTerminalDocument(terminalId);
                if (document != null)
                {
                    var terminalsNode = NodeNamesResolverStatic.FindTerminalsNode(document);
                    var docProxy = new DocumentProxy(document);
                    //write log only now, because need full nodepath for writing
                    var info = new Logger.TerminalInfo
                               {
                                   Action = Logger.TerminalInfo.ActionType.TerminalProcessed,
                                   node = NodeNamesResolverStatic.FindTerminalNode(terminalId, terminalsNode, docProxy),
                                   TerminalID = terminalId,
                                   doc =  docProxy,
                                   result = result
                               };
                    // The TerminalProcessed log entry is written now because it needs the full
                    // node path from the loading document.
                    Logger.ModifyLogNode(info, true);

                    //save does not need here, because it's no any image was modified
                    dbId = document.DBConnection.DatabaseID;
                    // The document is marked unmodified and closed without saving, then removed
                    // together with the terminal's serial entry, which ends the loading session.
                    document.Modified = false;
                    document.NodeChanged -= doc_NodeChanged;
                    document.Close(false);
                    RemoveFromTerminalDocument(terminalId, true);
                }
            }
            catch (Exception ex)
            {
                Log.Write(terminalId + " : " + ex);
            }
            var args = new TerminalProcessedHandlerArgs(terminalId, serialNumber, result, processedResult, dbId);
            AddEvent(CommandProcessorEvents.TerminalProcessed, Guid.Empty, args);
            AutoApplication.FireTerminalProcessed(args);
            statistic.IncrementTotalLoaded();
            if (result)
            {
                statistic.IncrementSuccessfullyLoaded();
            }
        } 

        private void doc_NodeChanged(XmlNodeCM node)
        {
            try
            {
                // Only documents registered in terminalDocuments are searched, so changes in other
                // documents are not reported here.
                var doc = FindDocumentForNode(node);
                if (doc != null)
                {
                    var args = new NodeChangedHandlerArgs(doc.GetFullNodePath(node, doc.GetSchemaElement(node), true), node.InnerText, doc.DBConnection.DatabaseID, XmlWithSchemaDocument.GetRecordAnchor(node));
                    AddEvent(CommandProcessorEvents.NodeChanged, Guid.Empty, args);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        private DocumentProxy loader_OnTerminalConnecting(Loader.TerminalConnectingInfo info)
        {
            try
            {
                //если документ для терминала уже существует - закрываем (фтп из-за проблем с чтением зависает и в конце попыток отправляет терминал на переподключение)
                if (terminalDocuments.ContainsKey(info.TerminalId))
                {
                    string serial;
                    if (loadingTerminals.TryGetValue(info.TerminalId, out serial) && serial != info.SerialNumber)
                    {
                        Log.Write(string.Format(Messages.Get("DuplicateTerminal_DS"), info.TerminalId));
                        return null;
                    }
                    loader.StopTerminalLoading(info.TerminalId);
                    
                    // Waits up to five seconds, in 10 ms steps, for OnTerminalProcessed to clear
                    // the serial entry, and carries on after logging if it does not.
                    var time = DateTime.Now + new TimeSpan(0, 0, 5);
                    while (loadingTerminals.ContainsKey(info.TerminalId) && DateTime.Now < time)
                        Thread.Sleep(eventsThreadTimeout);
                    if (loadingTerminals.ContainsKey(info.TerminalId))
                        Log.Write(string.Format("Force stop terminal {0} loading failed by timeout", info.TerminalId));
                }
                DatabaseWrapper db = null;
                CAnchor terminalAnchor;
                var dbId = FindTerminalInDatabases(info.TerminalId, out terminalAnchor);
                if (!databases.ContainsKey(dbId))
                {
                    Log.Write("%ErrorNodeNotFoundInDatabases%", new string[] { info.TerminalId } );
                }
                else
                {
                    db = databases[dbId].databasePoolLoading.GetConnection();
                }
                if (db != null)
                {
                    var document = new XmlWithSchemaDocument(databases[dbId].schema, true, false, false, null,
                        db, databases[dbId].anchorRefsProcessOrder, databases[dbId].linksToNode
                        ) {ExpandAnchorRefs = true};

                    // A terminal with no record in any database gets no parameters, and null is
                    // returned after the NoParamsForConnectedTerminal log entry.
                    if (!terminalAnchor.IsEmpty())
                    {
                        var terminalsNode = databases[dbId].nodeNamesResolver.FindTerminalsNode(document);
                        document.Create(document.Xml, databases[dbId].schema,
                            databases[dbId].elementsWithAnchorIdentityAndLink);
                        document.NodeChanged += doc_NodeChanged;

                        var isFull = false;
                        // The manifest path follows the publish layout: root C:\pub and terminal
                        // T1 give C:\pub\T1\T1.mnf with separate folders and C:\pub\T1.mnf
                        // without.
                        var publishFolder = PublishPluginSettings.ConfigPublishFolder + "\\" + (databases[dbId].separatePublishFolderForTerminal ? info.TerminalId + '\\' : "");
                        var manifestPath = publishFolder + info.TerminalId + ".mnf";
                        // если манифест еще не сформирован для нужного терминала, загружаем терминал и параметры которые от и на него зависят
                        if ((!File.Exists(manifestPath)) && (PublishPluginSettings.PublishMode == PublishPluginSettings.PublishModes.ParamAndLoad) || (PublishPluginSettings.PublishMode == PublishPluginSettings.PublishModes.ParamOnly))
                        {
                            isFull = true;
                        }
                        // A full load brings in the terminal with the dictionary records it
                        // references; otherwise only the terminal record with its log and
                        // installation records is loaded.
                        if (isFull)
                        {
                            var anchors = new List<CAnchor> {terminalAnchor};
                            LoadNodesFromDocument(anchors, document, terminalsNode,
                            databases[dbId]);
                        }
                        else
                        {
                            LoadTerminalNodeFromDocument(terminalAnchor, info.TerminalId, document, terminalsNode,
                            databases[dbId]);
                        }
                        // The document is registered with the device serial before plugins are
                        // notified, and its proxy is returned to the loader.
                        AddToTerminalDocuments(info.TerminalId, info.SerialNumber, document, true);
                        var docProxy = new DocumentProxy(document);
                        var args = new TerminalConnectingHandlerArgs(info.TerminalId, docProxy);
                        AutoApplication.FireTerminalConnecting(args);
                        return docProxy;
                    }
                }
                Log.Write(string.Format(Messages.Get("NoParamsForConnectedTerminal"), info.TerminalId));
            }
            catch (Exception ex)
            {
                Log.Write(info.TerminalId + " : " + ex);
            }
            return null;
        }

        private void loader_OnTerminalConnectingEx(Loader.TerminalConnectingExInfo info)
        {
            // Forwards the extended connection data to plugins unchanged.
            var args = new TerminalConnectingExHandlerArgs(info.TerminalId, info.SerialNumber, info.Sam, info.Document);
            AutoApplication.FireTerminalConnectingEx(args);
        }
        #endregion

        #region Terminal Document Helpers
        /// <summary>
        /// Формирование информации для багрепорта
        /// </summary>
        /// <returns>информация для багрепорта</returns>
        private static string GetVersionInfoBugReport()
        {
            var sb = new StringBuilder();

            try
            {
                // Lists the licence or demo mode, the computer id, the program version and then
                // one line per loaded plugin; errors are logged and the text gathered so far is
                // returned.
                sb.AppendLine(License.IsDemoMode ? Messages.Get("Demo") : string.Format(Messages.Get("LicenseID"), License.LicenseID, License.ValidTill.ToShortDateString()));
                sb.AppendLine(string.Format(Messages.Get("ComputerID"), LicenseOnSAM.GetComputerID(true)));
                sb.AppendLine();
                var version = Assembly.GetEntryAssembly().GetName().Version;
                sb.AppendLine(Messages.Get("ShortProgramName") + " " + ControlHelper.ToCustomString(version));
                // выводим список установленных плагинов
                if (Instance != null)
                {
                    if ((Instance.AutoApplication.applicationPlugins != null))
                    {
                        foreach (var plugin in Instance.AutoApplication.applicationPlugins)
                        {
                            sb.AppendLine(string.Format("{0} {1}", plugin.Name, plugin.Version));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return sb.ToString();
        }

        #endregion

        #region Terminal Documents
        private void AddToTerminalDocuments(string terminalId, string serialNumber, XmlWithSchemaDocument document, bool addToLoading)
        {
            if (!string.IsNullOrEmpty(terminalId) && document != null)
            {
                // An existing entry for the terminal is replaced; the serial is recorded only when
                // requested and not null.
                if (!terminalDocuments.ContainsKey(terminalId))
                {
                    terminalDocuments.TryAdd(terminalId, document);
                }
                else
                {
                    terminalDocuments[terminalId] = document;
                }
                if (addToLoading)
                {
                    if (serialNumber != null)
                    {
                        if (!loadingTerminals.ContainsKey(terminalId))
                        {
                            loadingTerminals.TryAdd(terminalId, serialNumber);
                        }
                        else
                        {
                            loadingTerminals[terminalId] = serialNumber;
                        }
                    }
                }
            }
        }

        private void RemoveFromTerminalDocument(string terminalId, bool removeFromLoading)
        {
            // The serial entry is removed only on request, so that OnParametersRepackNeeded does
            // not end a loading session it did not start.
            if (!string.IsNullOrEmpty(terminalId))
            {
                XmlWithSchemaDocument document;
                terminalDocuments.TryRemove(terminalId, out document);
                if (removeFromLoading)
                {
                    string serialNumber;
                    loadingTerminals.TryRemove(terminalId, out serialNumber);
                }
            }
        }

        private XmlWithSchemaDocument GetDocumentFromTerminalDocument(string terminalId)
        {
            XmlWithSchemaDocument res = null;
            // Returns null for an empty id or a terminal that is not loading.
            if (!string.IsNullOrEmpty(terminalId))
            {
                terminalDocuments.TryGetValue(terminalId, out res);
            }
            return res;
        }

        private XmlWithSchemaDocument FindDocumentForNode(XmlNodeCM node)
        {
            // Scans the registered documents and matches the node's owner document.
            foreach (var doc in terminalDocuments)
            {
                if (node.OwnerDocument == doc.Value.Xml)
                {
                    return doc.Value;
                }
            }
            return null;
        }

        private Guid FindTerminalInDatabases(string terminalId, out CAnchor terminalAnchor)
        {
            var dbId = Guid.Empty;
            terminalAnchor = CAnchor.Empty();
            // Databases are queried in map order and the first non-empty anchor wins; when none
            // matches, Guid.Empty is returned, which callers detect with databases.ContainsKey.
            foreach (var db in databases)
            {
                terminalAnchor = db.Value.databasePoolVerifyPublish.GetConnection().GetRecordIdByIdentity(db.Value.nodeNamesResolver.terminalsNodeName, terminalId);
                if (!terminalAnchor.IsEmpty())
                {
                    dbId = db.Key;
                    Log.Write(string.Format(Messages.Get("TerminalNodeFoundInDatabase_DS"), terminalId, dbId), Log.LogLevel.Full);
                    break;
                }
            }
            return dbId;
        }
        #endregion

        #region CleanPublishFolder Try
        private List<string> CleanFolder(string folder)
        {
            var neededFiles = new UniqueList<string>();
            try
            {
                var addedFiles = new UniqueList<string>();
                const int max = 500;
                var manifestFiles = Directory.GetFiles(folder, "*.mnf");
                // Manifests are handled in batches of 500, so 1200 manifests give batches of 500,
                // 500 and 200; a stop request returns an empty list.
                for (var j = 0; j < manifestFiles.Length; )
                {
                    if (stopEvent.WaitOne(0, false))
                        return new UniqueList<String>();
                    var manifestFilesBatch = new List<string>(max);
                    for(var i=0; (i<max) && (j < manifestFiles.Length); ++i, ++j)
                    {
                        manifestFilesBatch.Add(manifestFiles[j]);
                    }
                    neededFiles.AddRange(CleanFolderHelper(folder, manifestFilesBatch, addedFiles));
                }
                // Files kept by a live manifest in any batch are removed from the delete list, so
                // a file shared with a terminal that no longer exists survives.
                neededFiles.RemoveAll(addedFiles.Contains);

                // Exclusion patterns are separated by commas or semicolons and matched against
                // file names; they spare only files that no manifest lists.
                var excludeFilesFromCleanPublish = !string.IsNullOrEmpty(PublishPluginSettings.ExcludeFilesFromCleanPublishFolder) ? PublishPluginSettings.ExcludeFilesFromCleanPublishFolder.Split(',', ';') : null;
                if (stopEvent.WaitOne(0, false))
                    return new UniqueList<String>();
                var allFiles = Directory.GetFiles(folder, "*.*");
                foreach (var file in allFiles)
                {
                    if (addedFiles.Contains(file))
                        continue;
                    if(excludeFilesFromCleanPublish != null && excludeFilesFromCleanPublish.Length > 0)
                    {
                        var excluded = false;
                        foreach (var pattern in excludeFilesFromCleanPublish)
                        {
                            if (PatternMatcher.StrictMatchPattern(pattern.Trim(), Path.GetFileName(file)))
                            {
                                excluded = true;
                                break;
                            }
                        }
                        if (!excluded)
                            neededFiles.Add(file);
                    }
                    else
                        neededFiles.Add(file);
                }
                // The returned list names the files deleted; after an exception it holds whatever
                // was gathered until then.
                foreach(var file in neededFiles)
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return neededFiles;
        }

        private List<string> CleanFolderHelper(string folder, List<string> manifestFiles, UniqueList<string> neededFiles)
        {
            var filesToDelete = new UniqueList<string>();
            var terminalsIdList = new List<string>(manifestFiles.Count);
            foreach (var manifestFile in manifestFiles)
            {
                // Terminal ids come from manifest file names without the extension.
                terminalsIdList.Add(Path.GetFileNameWithoutExtension(manifestFile));
            }

            var terminalsIds = new HashSet<string>();
            foreach (var dbPair in databases)
            {
                if (stopEvent.WaitOne(0, false))
                    return new UniqueList<String>();
                // One query per database resolves the whole batch, and the loop ends early once
                // every id has been found.
                var terminalIdToAnchor = dbPair.Value.databasePoolVerifyPublish.GetConnection().GetRecordsIdByIdentitys(dbPair.Value.nodeNamesResolver.terminalsNodeName, terminalsIdList);
                foreach (var termPair in terminalIdToAnchor)
                {
                    if (!termPair.Value.IsEmpty())
                        terminalsIds.Add(termPair.Key);
                }
                if (terminalsIds.Count == terminalsIdList.Count)
                    break;
            }

            // проверяем фалы по манифесту, который, возможно, в папке и терминал еще существует, то в любом случае общие файлы надо оставить
            foreach (var manifestFile in manifestFiles)
            {
                var tid = Path.GetFileNameWithoutExtension(manifestFile);
                var manifest = new Manifest(manifestFile, null);
                // A live terminal keeps its manifest and every file listed in it, taking them back
                // out of this batch's delete list.
                if (terminalsIds.Contains(tid))
                {
                    neededFiles.Add(manifestFile);
                    foreach (var block in manifest.Blocks)
                    {
                        if (!string.IsNullOrEmpty(block.path))
                        {
                            var filePath = Path.Combine(folder, block.path);
                            neededFiles.Add(filePath);
                            filesToDelete.Remove(filePath);
                        }
                    }
                }
                // если терминала НЕТ то удаляем его манифест и все оставшиеся в нем файлы,
                // здесь нюанс общих файлов - файл НЕ придется удалить, если его манифест не удалится, но он будет отмечен как удаляемый сразу
                else
                {
                    // A terminal that no longer exists loses its manifest and the listed files not
                    // already kept; for example common.bin listed by a live A.mnf and a dead B.mnf
                    // stays in whichever order they come.
                    filesToDelete.Add(manifestFile);
                    foreach (var block in manifest.Blocks)
                    {
                        if (!string.IsNullOrEmpty(block.path))
                        {
                            var filePath = Path.Combine(folder, block.path);
                            if (!neededFiles.Contains(filePath))
                            {
                                filesToDelete.Add(filePath);
                            }
                        }
                    }
                }
            }
            return filesToDelete;
        }

        #endregion

        private void AutoApplication_OnSendEventFromPlugin(PluginEventParameters parameters)
        {
            // Plugin events are broadcast through the single-event queue.
            AddEvent(CommandProcessorEvents.SendEventFromPlugin, Guid.Empty, parameters);
        }

        private class FireEventHandlerInfo
        {
            /// <summary>
            /// State for the one-event ThreadPool callback.
            /// </summary>
            public CommandProcessor commandProcessorObject;
            public Pair<CommandProcessorEvents, Pair<Guid, object>> eventInfo;
        }

        private class FireEventsHandlerInfo
        {
            /// <summary>
            /// State for the batched ThreadPool callbacks.
            /// </summary>
            public CommandProcessor commandProcessorObject;
            public List<Pair<CommandProcessorEvents, Pair<Guid, object>>> eventsInfo;
        }

        private class FireEventDelegateHandlerInfo
        {
            /// <summary>
            /// clientId is the requested target, Guid.Empty for a broadcast; realClientId is the
            /// subscriber whose delegate runs and is unsubscribed if it fails.
            /// </summary>
            public CommandProcessor commandProcessorObject;
            public CommandProcessorEvents cmEvent;
            public Guid clientId;
            public Delegate function;
            public Guid realClientId;
            public object arguments;
        }

        /// <summary>
        /// Сведения об открытой базе данных
        /// </summary>
        public class DatabaseInfo
        {
            /// <summary>
            /// Built once per database by OpenDatabase and used by every request for that database.
            /// </summary>
            public DatabaseWrapperPool databasePoolVerifyPublish;
            public DatabaseWrapperPool databasePoolLoading;
            public XmlSchema schema;
            public bool separatePublishFolderForTerminal;
            public NodeNamesResolver nodeNamesResolver;
            public Dictionary<string, List<XmlSchemaElement>> elementsWithAnchorIdentityAndLink;
            public List<string> anchorRefsProcessOrder;
            public List<XmlSchemaElement> linksToNode;
            /// <summary>
            /// Default dictionary names and in-record paths for installation data; plugin
            /// parameters in the schema can override them.
            /// </summary>
            public string installationPreset = "installationpreset";
            public string pathToInstalledSoft = "installation/installationset";
            public string pathToInstallSoftFlag = "installation/installflag";
            public string installationOSPreset = "installationospreset";
            public string pathToInstalledOS = "installationos/installationset";
            public string pathToInstallOSFlag = "installationos/installosflag";
        }

        /// <summary>
        /// События командного процессора
        /// </summary>
        public enum CommandProcessorEvents
        {
            /// <summary>
            /// AddEvent batches PrintMessage and Progress together, and NodeChanged and
            /// NodeInserted together; the other types are fired one event at a time.
            /// </summary>
            NodeVerified = 0,
            NodePublished = 1,
            PrintMessage = 2,
            FileUploaded = 3,
            Progress = 4,
            TerminalProcessed = 5,
            NodeChanged = 6,
            SendEventFromPlugin = 7,
            NodeInserted = 8,
            HeartBeat = 9,
        }

        /// <summary>
        /// Delegate shapes clients register for each type; batched types receive plural argument
        /// objects, and HeartBeat receives null.
        /// </summary>
        public delegate void FileUploadedHandler(string fileName);
        public delegate void HeartBeatHandler(object arg);
        public delegate void NodePublishedHandler(NodePublishedHandlerArgs args);
        public delegate void NodeVerifiedHandler(NodeVerifiedHandlerArgs args);
        public delegate void OnNodeChangedHandler(NodesChangedHandlerArgs args);
        public delegate void OnNodeInsertedHandler(NodesInsertedHandlerArgs args);
        public delegate void OnProgressHandler(ProgressesHandlerArgs args);
        public delegate void OnTerminalProcessedHandler(TerminalProcessedHandlerArgs args);
        public delegate void PrintMessageHandler(PrintMessagesHandlerArgs args);
    }
}
