/*
 * Connects the plug-in to a publish server through a command processor proxy wrapper. It forwards
 * requests to verify, publish or generate terminals, and turns the server's asynchronous result
 * events into log lines, status messages, result dialogs and generated batch files. Server
 * callbacks about document changes are only queued under serverEventsLock. A 200 ms Windows Forms
 * timer drains that queue and applies each change to the open document under documentLock and the
 * document's processing lock, putting back whatever could not get that lock. A one-shot 2 s timer
 * polls server status, resubscribes events when needed and restarts itself until Close sets
 * stopEvent. Verify and publish runs share anchor lists, an error-info dictionary and counters,
 * which VerifyTerminalsOnServer resets and the result handlers consume.
 */
namespace Lanlara.PublishPlugIn
{
    #region Using

    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;
    using System.Reflection;
    using System.ComponentModel;

    using Lanlara.Xml;
    using Lanlara.ConfigMaster.Automation;
    using Lanlara.LogRoute;
    using Lanlara.PublishLibrary;
    using Lanlara.ConfigMaster;
    using Lanlara.PublishLoadingCommandProcessor;

    using Application = Lanlara.ConfigMaster.Automation.Application;
    #endregion

    /// <summary>
    /// Summary description for DownloadServerConnection.
    /// </summary>
    public class DownloadServerConnection
    {
        #region Private fields
        /// <summary>
        /// Stays null until ConnectToServer runs. Close, DisconnectFromServer and the statistic
        /// timer skip it while it is null, and each ConnectToServer call replaces it with a new
        /// wrapper.
        /// </summary>
        private CommandProcessorProxyWrapper commandProxy;

        private readonly Application appl;

        /// <summary>
        /// A System.Timers.Timer with AutoReset false fires once per Start on a thread-pool thread.
        /// Its handler restarts it in a finally block, so status polls never overlap and start 2 s
        /// after the previous one ends.
        /// </summary>
        private readonly System.Timers.Timer timerGetStatistic;
        /// <summary>
        /// A Windows Forms timer raises Tick through the message loop of the thread that created
        /// it. Its handler stops it while the queue is drained, so a slow drain is not re-entered.
        /// </summary>
        private readonly System.Windows.Forms.Timer timerServerEvents;
        /// <summary>
        /// Manual reset, so once Close sets it, it stays set. Both tick handlers test it with a
        /// zero timeout and restart their timer only while it is clear.
        /// </summary>
        private readonly EventWaitHandle stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

        /// <summary>
        /// Supplied by the caller. While it is signalled, incoming change events are dropped,
        /// queued ones are not applied, and the result handlers skip looking up terminal nodes in
        /// the document.
        /// </summary>
        private readonly EventWaitHandle stopProcessServerEvents;

        /// <summary>
        /// Pending NodeChanged and NodeInserted events, each stored with a newly built args object.
        /// Server callbacks append to it, OnTimerServerEvents takes a snapshot and clears it, and
        /// ProcessEventsFromServer puts back the events it could not apply. Every access goes
        /// through serverEventsLock.
        /// </summary>
        private readonly List<Pair<CommandProcessor.CommandProcessorEvents, Object>> serverEvents = new List<Pair<CommandProcessor.CommandProcessorEvents, Object>>();
        private readonly Object serverEventsLock = new Object();

        /// <summary>
        /// Anchors expected to report a publish result. OnNodeVerifiedByServer adds a terminal that
        /// verified cleanly in a verify-and-publish run, and OnNodePublishedByServer removes it
        /// again. Code locks on the list itself.
        /// </summary>
        private readonly UniqueList<CAnchor> publishByServerTerminal = new UniqueList<CAnchor>();
        /// <summary>
        /// Anchors still waiting for a verification result. VerifyTerminalsOnServer fills it and
        /// OnNodeVerifiedByServer removes each answered anchor, and the pass ends when it is empty.
        /// OnNodePublishedByServer also accepts publish results for anchors that are still in it.
        /// </summary>
        private readonly UniqueList<CAnchor> verifyByServerTerminal = new UniqueList<CAnchor>();
        
        /// <summary>
        /// Errors and warnings per terminal for the current run. Cleared at the start of each run,
        /// filled by both result handlers, and handed to VerifyResultDlg. Code locks on the
        /// dictionary itself.
        /// </summary>
        private readonly Dictionary<CAnchor, NodeVerifier.VerifyTerminalErrorInfo> terminalsErrorInfo =
            new Dictionary<CAnchor, NodeVerifier.VerifyTerminalErrorInfo>();

        /// <summary>
        /// Server file names per terminal ID. Filled only while generateAfterPublish is true, read
        /// when the batch files are written, and cleared after every generation attempt.
        /// </summary>
        private readonly Dictionary<String, List<String>> publishedFiles = new Dictionary<string, List<string>>();

        /// <summary>
        /// Taken from the publishAfter argument of each run. It decides whether a clean
        /// verification queues the terminal for publishing and whether
        /// countPublishedAndVerifyOnServer is tracked.
        /// </summary>
        private Boolean publishAfterVerify = false;
        /// <summary>
        /// Set only by GenerateTerminalsOnServer and cleared when a publish run completes. While it
        /// is set, publish results record their file lists and the run ends with batch-file
        /// generation instead of the result dialog.
        /// </summary>
        private Boolean generateAfterPublish;
        /// <summary>
        /// Counts every accepted publish result in the current run, failed or successful. The count
        /// appears in the total message at the end of the run.
        /// </summary>
        private int publishedAfterVerifyOnServer;
        /// <summary>
        /// Terminals still expected to publish in a verify-and-publish run. It starts at the
        /// selected count and drops on each publish result or a failed verification. Example: 3
        /// selected, 1 fails verification, 2 publish; 3 - 1 - 2 = 0, so the run counts as finished.
        /// </summary>
        private int countPublishedAndVerifyOnServer;

        /// <summary>
        /// Used only to read a terminal ID for the "verifying terminal" log line.
        /// </summary>
        private readonly NodeNamesResolver nodeNamesResolver;

        /// <summary>
        /// Held by the two helpers that edit the document's XML, so a change and an insert never
        /// run over the document at the same time.
        /// </summary>
        private readonly Object documentLock = new object();

        /// <summary>
        /// Optional callback that receives the node the server change was applied to, after the
        /// change is in place.
        /// </summary>
        private readonly Action<XmlNodeCM> OnRefreshNode;
        /// <summary>
        /// Optional callback that receives the names of uploaded files with an .rpt extension.
        /// </summary>
        private readonly Action<String> OnAddToUploadedFiles;

        /// <summary>
        /// True while the handlers are attached to the current proxy. The statistic timer
        /// reattaches them when it is false and the server answers a status request, so a
        /// disconnect followed by recovery gets its events back.
        /// </summary>
        private Boolean eventsSubscribed = false;

        #endregion

        /// <summary>
        /// Stores the collaborators and starts both timers at once, before any connection exists.
        /// Until ConnectToServer sets a proxy, the statistic tick finds no status and the events
        /// tick drains an empty queue.
        /// </summary>
        public DownloadServerConnection(Application application, NodeNamesResolver namesResolver,
            EventWaitHandle stopProcessSrvEvents, Action<XmlNodeCM> onRefreshNode, Action<string> onAddToUploadedFiles)
        {
            appl = application;
            nodeNamesResolver = namesResolver;
            stopProcessServerEvents = stopProcessSrvEvents;
            OnRefreshNode = onRefreshNode;
            OnAddToUploadedFiles = onAddToUploadedFiles;
                        
            // Clearing stopEvent before the timers start lets each tick handler restart its own
            // timer.
            stopEvent.Reset();

            // One shot every 2000 ms. Each firing is restarted from OnTimerGetStatisticTick, not
            // by the timer itself.
            timerGetStatistic = new System.Timers.Timer { AutoReset = false, Interval = 2000 }; //2 sec
            timerGetStatistic.Elapsed += OnTimerGetStatisticTick;
            timerGetStatistic.Start();

            // Repeats every 200 ms, but the handler stops it and starts it again around each
            // drain.
            timerServerEvents = new System.Windows.Forms.Timer { Interval = 200 }; //0,2 sec
            timerServerEvents.Tick += OnTimerServerEvents;
            timerServerEvents.Start();
        }

        /// <summary>
        /// Sets stopEvent first, so a tick that is running at this moment does not restart its
        /// timer in its finally block. Then it closes the proxy and detaches both timers. Proxy
        /// event handlers stay attached; only DisconnectFromServer removes them.
        /// </summary>
        public void Close()
        {
            stopEvent.Set();
            if (commandProxy != null)
            {
                commandProxy.Close();
            }
            timerGetStatistic.Stop();
            timerGetStatistic.Elapsed -= OnTimerGetStatisticTick;

            timerServerEvents.Stop();
            timerServerEvents.Tick -= OnTimerServerEvents;
        }

        #region ConnectToPublishServer
        /// <summary>
        /// Records the settings both on this object and on a new proxy wrapper, then asks the
        /// wrapper to create the proxy. On success the handlers are attached and the server status
        /// is checked once. When creation fails, a red status message is shown but the method still
        /// returns true. False comes back only when an exception is thrown and logged.
        /// </summary>
        public Boolean ConnectToServer(String publishServerAddressPort, String sinkPortForPublishServer, String machineName,
            Boolean processDocumentChangedEventsFromServer)
        {
            Boolean result = true;

            try
            {
                // These properties are set before the proxy is created because
                // SubscribeCommandProxyEvents reads ProcessDocumentChangedEventsFromServer and the
                // failure message reads PublishServerAddressPort.
                PublishServerAddressPort = publishServerAddressPort;
                SinkPortForPublishServer = sinkPortForPublishServer;
                MachineName = machineName;
                ProcessDocumentChangedEventsFromServer = processDocumentChangedEventsFromServer;
                
                commandProxy = new CommandProcessorProxyWrapper();
                commandProxy.PublishServerAddressPort = publishServerAddressPort;
                commandProxy.SinkPortForPublishServer = sinkPortForPublishServer;
                commandProxy.MachineName = machineName;
                commandProxy.ProcessDocumentChangedEventsFromServer = processDocumentChangedEventsFromServer;

                //create connection and subscribe event                
                if (commandProxy.CreateCommandProxy(true))
                {
                    // Handlers are attached before the status check, so server events that come in
                    // right away already have receivers.
                    SubscribeCommandProxyEvents(commandProxy);
                    CheckServerStatus(commandProxy);
                }
                else
                {
                    appl.Window.PrintInfoMessage(String.Format(
                        Messages.Get("ConnectionWithPublishServerFailedGUI"), PublishServerAddressPort), Color.Red, 5);
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Detaches the handlers and deletes the proxy but keeps the commandProxy reference.
        /// eventsSubscribed becomes false, so the statistic timer reattaches the handlers if this
        /// proxy answers a status request again. Returns false only when an exception is logged.
        /// </summary>
        public bool DisconnectFromServer(Boolean forcedUnsubscribeChangedInsertedEvent)
        {
            bool result = true;
            try
            {
                if (commandProxy != null)
                {
                    UnsubscribeCommandProxyEvents(commandProxy, forcedUnsubscribeChangedInsertedEvent);
                    commandProxy.DeleteCommandProxy(false);
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// The six result and progress handlers are always attached. The two document-change
        /// handlers are attached only when ProcessDocumentChangedEventsFromServer is true. Setting
        /// eventsSubscribed keeps the statistic timer from attaching everything a second time.
        /// </summary>
        private void SubscribeCommandProxyEvents(CommandProcessorProxyWrapper cmdProcessor)
        {
            cmdProcessor.NodeVerifiedByServer += OnNodeVerifiedByServer;
            cmdProcessor.NodePublishedByServer += OnNodePublishedByServer;
            cmdProcessor.PrintMessageFromServer += OnPrintLoadingMessage;
            cmdProcessor.FileUploadedByServer += this.OnFileUploadedByServer;
            cmdProcessor.ProgressByServer += OnProgressByServer;
            cmdProcessor.TerminalProcessedByServer += OnTerminalProcessedByServer;

            if (ProcessDocumentChangedEventsFromServer)
            {
                cmdProcessor.NodeChangedByServer += OnNodeChangedByServer;
                cmdProcessor.NodeInsertedByServer += OnNodeInsertedByServer;
            }

            eventsSubscribed = true;
        }

        private void UnsubscribeCommandProxyEvents(CommandProcessorProxyWrapper cmdProcessor, Boolean forcedUnsubscribeChangedInsertedEvent)
        {
            cmdProcessor.NodeVerifiedByServer -= OnNodeVerifiedByServer;
            cmdProcessor.NodePublishedByServer -= OnNodePublishedByServer;
            cmdProcessor.PrintMessageFromServer -= OnPrintLoadingMessage;
            cmdProcessor.FileUploadedByServer -= this.OnFileUploadedByServer;
            cmdProcessor.ProgressByServer -= OnProgressByServer;
            cmdProcessor.TerminalProcessedByServer -= OnTerminalProcessedByServer;

            // The forced flag also asks the wrapper to drop the NodeChanged and NodeInserted
            // subscriptions themselves, not just the local delegates.
            if (forcedUnsubscribeChangedInsertedEvent)
            {
                cmdProcessor.UnsubscribeEvent(CommandProcessor.CommandProcessorEvents.NodeChanged);
                cmdProcessor.UnsubscribeEvent(CommandProcessor.CommandProcessorEvents.NodeInserted);
            }


            // The change handlers are detached either when they were attached because of the
            // setting, or when the caller forces it.
            if (ProcessDocumentChangedEventsFromServer || forcedUnsubscribeChangedInsertedEvent)
            {
                cmdProcessor.NodeChangedByServer -= OnNodeChangedByServer;
                cmdProcessor.NodeInsertedByServer -= OnNodeInsertedByServer;
            }

            eventsSubscribed = false;
        }

        /// <summary>
        /// Builds at most one message. The conditions are tested in order and each later match
        /// overwrites msg, so the last match wins: demo mode, database not opened, schema mismatch,
        /// database ID not found on the server, maximum terminals exceeded. Example: database not
        /// opened plus maximum terminals exceeded shows only the yellow maximum-terminals message.
        /// A null status shows nothing.
        /// </summary>
        private void CheckServerStatus(CommandProcessorProxyWrapper cmdProcessor)
        {
            StatusInfo status = cmdProcessor.CheckServerStatus();
            if (status != null)
            {
                InfoMessage msg = null;

                if ((status.StatusFlags & StatusInfo.StatusFlagsInfo.DemoMode) == StatusInfo.StatusFlagsInfo.DemoMode)
                {
                    msg = new InfoMessage(Messages.Get("DownloadServerInDemoMode_PubPlugin"), "buttonTerminalParams", Color.Yellow, 60);
                }
                if ((status.StatusFlags & StatusInfo.StatusFlagsInfo.DatabaseOpened) != StatusInfo.StatusFlagsInfo.DatabaseOpened)
                {
                    msg = new InfoMessage(Messages.Get("DownloadServerDatabaseOpenError_PubPlugin"), "buttonTerminalParams", Color.Red, 60);
                }

                Boolean matchingDatabaseID = false;
                // SchemaVersions is read at the same index as DatabaseID, so the index of the
                // document's database ID gives the server's schema version for that database. The
                // loop stops at the first match.
                for (int i = 0; i < status.DatabaseID.Length; i++)
                {
                    if (status.DatabaseID[i] == appl.Document.DBConnection.DatabaseID)
                    {
                        matchingDatabaseID = true;
                        if (status.SchemaVersions[i] != appl.Document.SchemaVersion)
                        {
                            msg = new InfoMessage(Messages.Get("SchemaVersionDifferentInDSAAndCMS_PubPlugin"), null, Color.Red, 60);
                        }
                        break;
                    }
                }

                if (!matchingDatabaseID)
                {
                    msg = new InfoMessage(Messages.Get("DatabaseIdDifferentInDSAAndCMS_PubPlugin"), "buttonTerminalParams", Color.Red, 60);
                }

                if ((status.StatusFlags & StatusInfo.StatusFlagsInfo.MaxTerminalsExceeded) == StatusInfo.StatusFlagsInfo.MaxTerminalsExceeded)
                {
                    msg = new InfoMessage(Messages.Get("MaxTerminalsExceededServer"), null, Color.Yellow, 60);
                }

                // The message goes through appl.Window with its own colour and duration, naming
                // "buttonTerminalParams" for the database messages.
                if (msg != null)
                {
                    appl.Window.PrintInfoMessage(msg);
                }
            }
        }

        #endregion

        /// <summary>
        /// Does not touch the document. Each change that passes the filters is copied into
        /// serverEvents for the UI-thread timer to apply later. The filters are: processing not
        /// stopped, a document open, the same database ID as the document, and either an empty
        /// anchor or an anchor that resolves to a record in the document.
        /// </summary>
        public void OnNodeChangedByServer(NodesChangedHandlerArgs args)
        {
            try
            {                            
                foreach (NodeChangedHandlerArgs arg in args)
                {
                    //We work only with these modifying events that has the same database
                    if (!stopProcessServerEvents.WaitOne(0) && appl.Document != null && arg.DatabaseID == appl.Document.DBConnection.DatabaseID)
                    {                        
                        // Changes to records this document does not contain are dropped here. An
                        // empty anchor is let through without that lookup.
                        if (arg.Anchor.IsEmpty() || (appl.Document.GetDictionaryRecord(arg.Anchor) != null))
                        {                            
                            Log.Write(String.Format(Messages.Get("ReceivedEvent"), CommandProcessor.CommandProcessorEvents.NodeChanged, arg),
                                Log.LogLevel.Light);
                            Boolean canTry = false;
                            try
                            {
                                // The lockTaken overload sets canTry only once the lock is really
                                // held, so the finally block releases only a lock that was taken.
                                Monitor.Enter(serverEventsLock, ref canTry);
                                serverEvents.Add(new Pair<CommandProcessor.CommandProcessorEvents, object>(CommandProcessor.CommandProcessorEvents.NodeChanged, new NodeChangedHandlerArgs(arg)));
                            }
                            finally
                            {
                                if (canTry) Monitor.Exit(serverEventsLock);
                            }                                                   
                        }
                    }
                }
            }
            catch (Exception e)
            {                
                // An exception goes to the console, not the log, and ends the foreach, so the rest
                // of this batch is not queued.
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Same queueing and filters as OnNodeChangedByServer, except that the parent anchor must
        /// be empty or resolve to a record, since the new node goes under that parent.
        /// </summary>
        public void OnNodeInsertedByServer(NodesInsertedHandlerArgs args)
        {
            try
            {                
                foreach (NodeInsertedHandlerArgs arg in args)
                {
                    //We work only with these modifying events that has the same database
                    if (!stopProcessServerEvents.WaitOne(0) && appl.Document != null && arg.DatabaseID == appl.Document.DBConnection.DatabaseID)
                    {                        
                        // An insert under a parent the document does not hold is dropped, because
                        // the helper could not find where to append it.
                        if (arg.AnchorParent.IsEmpty() || (appl.Document.GetDictionaryRecord(arg.AnchorParent) != null))
                        {                            
                            Log.Write(String.Format(Messages.Get("ReceivedEvent"), CommandProcessor.CommandProcessorEvents.NodeInserted, arg),
                                Log.LogLevel.Light);
                            Boolean canTry = false;
                            try
                            {
                                Monitor.Enter(serverEventsLock, ref canTry);
                                serverEvents.Add(new Pair<CommandProcessor.CommandProcessorEvents, object>(
                                    CommandProcessor.CommandProcessorEvents.NodeInserted, new NodeInsertedHandlerArgs(arg)));
                            }
                            finally
                            {
                                if (canTry) Monitor.Exit(serverEventsLock);
                            }                            
                        }
                    }
                }
            }
            catch (Exception e)
            {                
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Runs on the timer's thread, with the document processing lock already held by
        /// ProcessEventsFromServer and documentLock taken here. The node is found by its full path
        /// from the document element, and the value is applied only when exactly one node matches.
        /// Zero or several matches are ignored without a message.
        /// </summary>
        private void OnNodeChangedByServerHelper(NodeChangedHandlerArgs arg)
        {
            if (!stopProcessServerEvents.WaitOne(0))
            {
                Boolean canTry = false;
                try
                {
                    Monitor.Enter(documentLock, ref canTry);

                    try
                    {
                        if (appl.Document != null)
                        {
                            //find node by node path and new value
                            String path = arg.FullPath;
                            String newValue = arg.NewValue;
                            List<XmlNodeCM> nodes = appl.Document.GetNodesByPath(appl.Document.Xml.DocumentElement, path);
                            if (nodes.Count == 1)
                            {
                                nodes[0].InnerText = newValue;
                                CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(nodes[0]);
                                // After taking the server's value, the record's anchor is removed
                                // from the document's changed nodes.
                                appl.Document.RemoveFromChangedNodes(anchor);
                                if (OnRefreshNode != null)
                                {
                                    //Update Modify Icon
                                    OnRefreshNode.Invoke(nodes[0]);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and affects only this event. Later queued events are
                        // still applied.
                        appl.WriteLog(ex);
                    }
                }
                finally
                {
                    if (canTry) Monitor.Exit(documentLock);
                }
            }
        }

        /// <summary>
        /// Parses NewValueXml into a separate document, removes the parent's existing child whose
        /// name matches the new root, and appends the new root. An insert therefore replaces a
        /// same-named child instead of adding a second one. Example: a parent that holds one
        /// element receives a new element of that name; the old one is removed and the new one goes
        /// at the end of the parent's children.
        /// </summary>
        private void OnNodeInsertedByServerHelper(NodeInsertedHandlerArgs arg)
        {
            if (!stopProcessServerEvents.WaitOne(0))
            {
                Boolean canTry = false;
                try
                {
                    Monitor.Enter(documentLock, ref canTry);
                    try
                    {
                        if (appl.Document != null)
                        {
                            //find node to insert into by path
                            String path = arg.FullPathToParent;
                            String newValue = arg.NewValueXml;
                            List<XmlNodeCM> nodes = appl.Document.GetNodesByPath(appl.Document.Xml.DocumentElement, path);
                            // As with changes, the parent path must match exactly one node or the
                            // insert is skipped.
                            if (nodes.Count == 1)
                            {
                                XmlDocumentCM tempXml = new XmlDocumentCM();
                                tempXml.LoadXml(newValue);
                                XmlNodeCM insertedNode = tempXml.DocumentElement;
                                
                                //Remove old inserted node with the same name                                
                                XmlNodeCM oldInsertedNode = XmlWithSchemaDocument.GetImmediateChildByName(nodes[0], insertedNode.Name);
                                nodes[0].RemoveChild(oldInsertedNode);

                                // The parsed node belongs to tempXml, so it is moved to the
                                // document's XML before it is appended.
                                insertedNode.ChangeOwner(appl.Document.Xml);
                                nodes[0].AppendChild(insertedNode);
                                CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(nodes[0]);
                                appl.Document.RemoveFromChangedNodes(anchor);
                                if (OnRefreshNode != null)
                                {
                                    //Update Modify Icon
                                    OnRefreshNode.Invoke(nodes[0]);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        appl.WriteLog(ex);
                    }
                }
                finally
                {
                    if (canTry) Monitor.Exit(documentLock);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. When the publish server is in use and the proxy returns a
        /// status, it reattaches the handlers if needed and passes the server's statistics to
        /// TerminalLoading under the server address. A failed poll is logged with a
        /// connection-failed line, and the next poll still follows.
        /// </summary>
        protected void OnTimerGetStatisticTick(Object sender, EventArgs e)
        {
            try
            {
                if (PublishPluginSettings.IsUsePublishServer)
                {
                    try
                    {
                        // With no proxy yet, the status stays null and this tick does nothing but
                        // reschedule.
                        StatusInfo status = commandProxy != null ? commandProxy.CheckServerStatus() : null;
                        if (status != null)
                        {
                            if (!eventsSubscribed)
                            {
                                SubscribeCommandProxyEvents(commandProxy);
                            }

                            TerminalLoading.SetStatistic(PublishServerAddressPort, status.Statistic);
                        }
                    }
                    catch (Exception ex)
                    {
                        appl.WriteLog(ex);
                        appl.WriteLog(String.Format(Messages.Get("ConnectionWithPublishServerFailed"),
                            PublishServerAddressPort));
                    }
                }
            }
            finally
            {
                // A zero timeout tests the handle without blocking. After Close sets it, the chain
                // of one-shot polls ends.
                if (!stopEvent.WaitOne(0, false))
                {
                    timerGetStatistic.Start();
                }
            }
        }

        /// <summary>
        /// Stops the timer first, so no tick fires during the drain. The queue is copied and
        /// cleared under serverEventsLock, and the copy is processed without the lock, so server
        /// callbacks can keep adding meanwhile. When the publish server is not in use, queued
        /// events stay in place. The finally block restarts the timer unless Close has run.
        /// </summary>
        protected void OnTimerServerEvents(Object sender, EventArgs e)
        {
            try
            {
                try
                {
                    timerServerEvents.Stop();
                    if (PublishPluginSettings.IsUsePublishServer)
                    {
                        List<Pair<CommandProcessor.CommandProcessorEvents, Object>> tempList;

                        Boolean canTry = false;
                        try
                        {
                            Monitor.Enter(serverEventsLock, ref canTry);
                            
                            //Place into thread safe list
                            tempList = new List<Pair<CommandProcessor.CommandProcessorEvents, Object>>(serverEvents);
                            serverEvents.Clear();
                        }
                        finally
                        {
                            if (canTry) Monitor.Exit(serverEventsLock);
                        }

                        // Called outside the queue lock, because ProcessEventsFromServer takes
                        // serverEventsLock itself when it puts events back.
                        ProcessEventsFromServer(tempList);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }                    
            }
            finally
            {
                if (!stopEvent.WaitOne(0, false))
                {
                    timerServerEvents.Start();
                }
            }
        }

        /// <summary>
        /// Asks for the document processing lock once per event, passing 10. On success it applies
        /// the event under that lock; otherwise it keeps the event for later. The kept events go
        /// back to the front of serverEvents in their original relative order. Example: snapshot A,
        /// B, C where only B misses the lock; A and C are applied now, and B ends up ahead of
        /// anything queued meanwhile. While stopProcessServerEvents is set, the whole snapshot is
        /// dropped.
        /// </summary>
        private void ProcessEventsFromServer(List<Pair<CommandProcessor.CommandProcessorEvents, Object>> events)
        {
            List<Pair<CommandProcessor.CommandProcessorEvents, Object>> unprocessedEvents = new List<Pair<CommandProcessor.CommandProcessorEvents, Object>>(); 
            
            if (!stopProcessServerEvents.WaitOne(0))
            {
                foreach (Pair<CommandProcessor.CommandProcessorEvents, Object> events1 in events)
                {
                    // The lock is released in the finally block only when it was granted. A
                    // refused event is never applied here, only put back.
                    if (appl.Document.LockDocumentProcessing(10))
                    {
                        try
                        {
                            switch (events1.First)
                            {
                                case CommandProcessor.CommandProcessorEvents.NodeChanged:
                                    OnNodeChangedByServerHelper(events1.Second as NodeChangedHandlerArgs);                                    
                                    break;
                                case CommandProcessor.CommandProcessorEvents.NodeInserted:                                    
                                    OnNodeInsertedByServerHelper(events1.Second as NodeInsertedHandlerArgs);                                    
                                    break;
                            }
                        }
                        finally
                        {
                            appl.Document.UnlockDocumentProcessing();
                        }
                    }
                    else
                    {
                        //write back into queue events that are unprocessed
                        unprocessedEvents.Add(events1);
                    }
                }
            }

            // A lock statement is used here; it has the same effect as the Monitor.Enter pattern
            // used elsewhere.
            if (unprocessedEvents.Count > 0)
            {
                lock (serverEventsLock)
                {
                    serverEvents.InsertRange(0, unprocessedEvents);
                }
            }
        }

        /// <summary>
        /// Publishing is always a verify-and-publish run: terminals that verify cleanly are queued
        /// for publishing by OnNodeVerifiedByServer.
        /// </summary>
        public void PublishTerminalsOnServer(List<CAnchor> publishingTerminals)
        {
            VerifyTerminalsOnServer(publishingTerminals, true);
        }

        /// <summary>
        /// Sets the flag before the run starts, so that every publish result records its file list
        /// and the end of the run writes batch files.
        /// </summary>
        public void GenerateTerminalsOnServer(List<CAnchor> publishingTerminals)
        {
            generateAfterPublish = true;
            VerifyTerminalsOnServer(publishingTerminals, true);
        }

        /// <summary>
        /// Accepts a result only for an anchor still in publishByServerTerminal or in
        /// verifyByServerTerminal. Any other result is only logged. It records files, logs and
        /// shows the outcome, adds a failure to the terminal's error info, updates the counters,
        /// and when nothing more is pending it either shows the result dialog or generates batch
        /// files.
        /// </summary>
        public void OnNodePublishedByServer(NodePublishedHandlerArgs arg)
        {
            try
            {
                Log.Write(String.Format(Messages.Get("ReceivedEvent"), CommandProcessor.CommandProcessorEvents.NodePublished, arg), Log.LogLevel.Light);

                // The second list is checked only when the first does not hold the anchor, each
                // under its own lock.
                Boolean eventProcessed = false;
                lock (publishByServerTerminal)
                {
                    eventProcessed |= publishByServerTerminal.Contains(arg.Anchor);
                }
                if (!eventProcessed)
                {
                    lock (verifyByServerTerminal)
                    {
                        eventProcessed |= verifyByServerTerminal.Contains(arg.Anchor);
                    }
                }

                if (eventProcessed)
                {
                    bool success = arg.Success;
                    NodeVerifyPublishErrorCode errorCode = arg.ErrorCode;

                    // Files are recorded only during a generate run and only when the result names
                    // a terminal ID. A terminal ID that reports more than once keeps all of its
                    // file names in one list.
                    if (arg.TerminalId != null && generateAfterPublish)
                    {
                        lock (publishedFiles)
                        {
                            if (!publishedFiles.ContainsKey(arg.TerminalId))
                            {
                                publishedFiles.Add(arg.TerminalId, new List<string>());
                            }
                            if (arg.PublishedFiles != null)
                            {
                                foreach (string files in arg.PublishedFiles)
                                {
                                    publishedFiles[arg.TerminalId].Add(files);
                                }
                            }
                        }
                    }

                    //TerminalList
                    NodeVerifier.VerifyTerminalErrorInfo verifyTerminalErrorInfo = null;

                    // The terminal node is looked up only while processing is not stopped. An
                    // existing entry, such as one created by verification, is reused, so a publish
                    // failure is listed beside that terminal's verification messages.
                    XmlNodeCM terminal = !stopProcessServerEvents.WaitOne(0) ? appl.Document.GetDictionaryRecord(arg.Anchor) : null;
                    if (terminal != null)
                    {
                        lock (terminalsErrorInfo)
                        {
                            if (!terminalsErrorInfo.ContainsKey(arg.Anchor))
                            {
                                verifyTerminalErrorInfo = new NodeVerifier.VerifyTerminalErrorInfo(terminal);
                                terminalsErrorInfo.Add(arg.Anchor, verifyTerminalErrorInfo);
                            }
                            else
                            {
                                verifyTerminalErrorInfo = terminalsErrorInfo[arg.Anchor];
                            }
                        }
                    }

                    if (success)
                    {
                        string msg = String.Format(Messages.Get("PublishedTerminalOnServer"), arg.TerminalId);
                        msg = msg + " : " + Messages.Get("Successful");
                        appl.WriteLog(msg);
                        appl.Window.PrintInfoMessage(msg, Color.Green, 5);
                    }
                    else
                    {
                        // The error code is turned into text through its TypeConverter, and the
                        // report follows in parentheses. A null report gives empty parentheses;
                        // for example, code text E with no report ends the line with "E ()".
                        TypeConverter converter = TypeDescriptor.GetConverter(typeof(NodeVerifyPublishErrorCode));
                        string errorStr = (string)converter.ConvertTo(errorCode, typeof(string));
                        string msg = String.Format(Messages.Get("PublishedTerminalOnServer"), arg.TerminalId);
                        msg = msg + " : " + Messages.Get("Failed");
                        msg = msg + " : " + errorStr + string.Format(" ({0})", (arg.Report ?? ""));
                        appl.WriteLog(msg);
                        appl.Window.PrintInfoMessage(msg, Color.Red, 5);

                        if (verifyTerminalErrorInfo != null)
                        {
                            NodeVerifier.VerifyNodeErrorInfo nodeErrorInfo = new NodeVerifier.VerifyNodeErrorInfo(null, errorStr + string.Format(" ({0})", (arg.Report ?? "")));
                            verifyTerminalErrorInfo.errors.Add(nodeErrorInfo);
                        }

                    }

                    // Counts the result whether it succeeded or failed.
                    Interlocked.Increment(ref publishedAfterVerifyOnServer);

                    if (publishAfterVerify)
                    {
                        // Every publish result, failed or not, reduces the remaining count, so
                        // a verify-and-publish run ends once each clean terminal has reported.
                        Interlocked.Decrement(ref countPublishedAndVerifyOnServer);
                    }

                    Boolean allPublished;
                    lock (publishByServerTerminal)
                    {
                        publishByServerTerminal.Remove(arg.Anchor);
                        // The run is finished when no anchor waits for a publish result and, in
                        // verify-and-publish mode, the remaining count is zero. Example: 3
                        // selected, and the first terminal verifies and publishes before the
                        // others are verified. The count drops from 3 to 2 and the publish list is
                        // empty, but 2 is not 0, so the run goes on.
                        allPublished = (publishByServerTerminal.Count == 0) && (!publishAfterVerify || countPublishedAndVerifyOnServer == 0);
                    }

                    if (allPublished)
                    {
                        // The summary colour follows only this last result's success. The dialog
                        // opens only when at least one terminal has errors, and it is passed false
                        // as its last argument.
                        if (!generateAfterPublish)
                        {
                            MethodInvoker publishedHandler = null;
                            {
                                string infoMsg = string.Format("{0} {1}", Messages.Get("TotalTerminalsPublished_PlugIn"), publishedAfterVerifyOnServer);
                                appl.Window.PrintInfoMessage(infoMsg, arg.Success ? Color.Green : Color.Red, 5);

                                bool wasErrors = NodeVerifier.GetVerifiedTerminalsWithErrorCount(terminalsErrorInfo) > 0;

                                // OpenForms[0] is used as the UI owner. When the call comes from
                                // another thread, the dialog is marshalled there with Invoke,
                                // which blocks this callback until the dialog closes; otherwise it
                                // is shown directly.
                                if (System.Windows.Forms.Application.OpenForms[0] != null && System.Windows.Forms.Application.OpenForms[0].InvokeRequired)
                                {
                                    Form openedWindow = System.Windows.Forms.Application.OpenForms[0];
                                    if (publishedHandler == null)
                                    {
                                        publishedHandler = () =>
                                        {
                                            if (wasErrors)
                                            {
                                                using (VerifyResultDlg dlg = new VerifyResultDlg(appl, terminalsErrorInfo, System.Windows.Forms.Application.OpenForms[0], false))
                                                {
                                                    dlg.ShowDialog(System.Windows.Forms.Application.OpenForms[0]);
                                                }
                                            }
                                        };
                                    }
                                    openedWindow.Invoke(publishedHandler);
                                }
                                else
                                {
                                    if (wasErrors)
                                    {
                                        using (VerifyResultDlg dlg = new VerifyResultDlg(appl, terminalsErrorInfo, System.Windows.Forms.Application.OpenForms[0], false))
                                        {
                                            dlg.ShowDialog(System.Windows.Forms.Application.OpenForms[0]);
                                        }
                                    }
                                }
                            }
                        }
                        else //create file for terminals
                        {
                            // Set inside the marshalled delegate when any batch file is written.
                            // Since Invoke blocks, its value is final when read below.
                            bool generated = false;

                            // The generate dialog and all the file work run on the first open
                            // form's thread through Invoke. Cancelling the dialog writes nothing
                            // and leaves generated false.
                            System.Windows.Forms.Application.OpenForms[0].Invoke(new System.Windows.Forms.MethodInvoker(() =>
                            {
                                GenerateDialog generateDlg = new GenerateDialog();
                                if (generateDlg.ShowDialog() == DialogResult.OK)
                                {
                                    // Files from the server are downloaded to this temporary
                                    // folder first. Only archives are copied on to the folder
                                    // chosen in the dialog.
                                    string tempFolder = Util.GetTempFolder(@"Generate", false);

                                    lock (publishedFiles)
                                    {
                                        // One batch file per terminal ID. Each starts with
                                        // ddl.exe, the dialog's port number plus one and its
                                        // speed. Example: port 2 and speed 115200 give "ddl.exe
                                        // -p3 -b115200 ".
                                        foreach (string terminalId in publishedFiles.Keys)
                                        {
                                            //--- for each terminalID
                                            string batFileContent = string.Format("ddl.exe -p{0} -b{1} ", generateDlg.ComPort + 1, generateDlg.ComSpeed);
                                            string unZipContent = "*UNZIP2=";
                                            string zipFilesContent = "";
                                            foreach (string fileName in publishedFiles[terminalId])
                                            {
                                                string filePath = tempFolder + System.IO.Path.GetFileName(fileName);
                                                // The connection is checked before each file. When
                                                // it is down, no file is fetched, the failure
                                                // message is shown, and that file is left out of the
                                                // batch line.
                                                bool isConnected = commandProxy.CheckServerConnected();
                                                byte[] file = null;
                                                if (isConnected)
                                                {
                                                    file = commandProxy.GetFile(fileName);
                                                }
                                                if (file != null)
                                                {
                                                    using (BinaryWriter output = new BinaryWriter(File.Open(filePath, FileMode.Create, FileAccess.ReadWrite)))
                                                    {
                                                        output.Write(file);
                                                    }
                                                }
                                                // Every file is fetched and written when the server
                                                // sends content. Only files with a case-insensitive
                                                // .zip extension are then copied to the target
                                                // folder, replacing an existing copy, and named in
                                                // the batch line.
                                                if (!isConnected)
                                                {
                                                    appl.Window.PrintInfoMessage(String.Format(
                                                        Messages.Get("ConnectionWithPublishServerFailedGUI"), PublishServerAddressPort), Color.Red, 5);
                                                }
                                                else
                                                {
                                                    string fName = System.IO.Path.GetFileName(filePath);
                                                    string extension = System.IO.Path.GetExtension(fName);
                                                    if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        //copy archive file into target folder
                                                        string sourcePath = string.Format(@"{0}\{1}", tempFolder, fName);
                                                        string destPath = string.Format(@"{0}\{1}", generateDlg.GenerateFilesFolder, fName);
                                                        System.IO.File.Copy(sourcePath, destPath, true);

                                                        zipFilesContent += string.Format("-i{0} ", fName);
                                                        unZipContent += string.Format("{0},", fName);
                                                    }
                                                }
                                            }
                                            // The archive list is added only when at least one
                                            // archive was found, with the trailing comma trimmed.
                                            // Example: files x.zip and y.txt with the base above
                                            // give "ddl.exe -p3 -b115200 *UNZIP2=x.zip -ix.zip ".
                                            if (!string.IsNullOrEmpty(zipFilesContent))
                                            {
                                                unZipContent = unZipContent.TrimEnd(new char[] { ',' });

                                                batFileContent += unZipContent + " " + zipFilesContent;
                                            }

                                            // The batch file is named after the terminal ID inside
                                            // the chosen folder, and any existing file of that
                                            // name is overwritten.
                                            string terminalFileName = string.Format(@"{0}\{1}.bat", generateDlg.GenerateFilesFolder, terminalId);
                                            StreamWriter sw = File.CreateText(terminalFileName);
                                            using (sw)
                                            {
                                                sw.WriteLine(batFileContent);
                                                sw.Close();
                                            }

                                            generated = true;
                                        }
                                    }
                                }
                            }));
                            // The file lists are cleared whether or not generation ran, so the
                            // next generate run starts empty.
                            lock (publishedFiles)
                            {
                                publishedFiles.Clear();
                            }

                            // Reports success when at least one batch file was written, shown for
                            // 60 in green or red.
                            string infoMsg = string.Format("{0}: {1}", Messages.Get("MenuTerminalGenerate_PubPlugIn"), generated ? Messages.Get("Successful") : Messages.Get("Failed"));
                            this.appl.WriteLog(infoMsg);
                            this.appl.Window.PrintInfoMessage(infoMsg, generated ? Color.Green : Color.Red, 60);
                        }

                        // Cleared once the run completes, so a later plain publish run ends with
                        // the result dialog again.
                        generateAfterPublish = false;
                    }
                }
            }
            catch (Exception ex)
            {
                appl.WriteLog(ex);
            }
        }

        /// <summary>
        /// Starts a run by clearing the error info, resetting the counters and setting
        /// publishAfterVerify. Each selected anchor is added to verifyByServerTerminal, then the
        /// request is sent as Verify or VerifyAndPublish for the document's database. Results come
        /// back later through OnNodeVerifiedByServer and OnNodePublishedByServer. Exceptions are
        /// logged and nothing is rethrown.
        /// </summary>
        public void VerifyTerminalsOnServer(List<CAnchor> selected, bool publishAfter)
        {
            try
            {
                lock (terminalsErrorInfo)
                {
                    terminalsErrorInfo.Clear();
                }

                // The counters are plain fields reset for the new run; the handlers change them
                // with Interlocked operations.
                publishedAfterVerifyOnServer = 0;
                countPublishedAndVerifyOnServer = 0;
                publishAfterVerify = publishAfter;
                Int32 i = 0;
                foreach (CAnchor anchor in selected)
                {
                    XmlNodeCM terminal = appl.Document.GetDictionaryRecord(anchor);
                    String terminalID = nodeNamesResolver.GetTerminalID(terminal);

                    // The index passed to the message is zero-based. With 3 selected terminals the
                    // lines show 0, 1 and 2, each with a total of 3.
                    appl.WriteLog(String.Format(Messages.Get("VerifyingTerminal"), (!String.IsNullOrEmpty(terminalID)) ? terminalID : anchor.ToString(), i++, selected.Count), Log.LogLevel.Medium);

                    lock (verifyByServerTerminal)
                    {
                        verifyByServerTerminal.Add(anchor);
                    }
                }

                // Anchors are already in the pending list when the request is sent, so a result
                // that arrives right after the call is accepted.
                Boolean serverConnected = commandProxy.CheckServerConnected();
                // When not connected, no result will arrive, so the anchors are taken out of
                // verifyByServerTerminal again.
                if (!serverConnected)
                {
                    lock (verifyByServerTerminal)
                    {
                        foreach (CAnchor a in selected)
                            verifyByServerTerminal.Remove(a);
                    }
                    String msg = String.Format(Messages.Get("ConnectionWithPublishServerFailed"), PublishServerAddressPort);
                    appl.WriteLog(msg);
                    appl.Window.PrintInfoMessage(msg, Color.Red, 5);
                }
                else
                {
                    // The progress task is started and stepped once while the request is queued on
                    // the server.
                    appl.Document.Progress.Progress_TaskStarted(Messages.Get("VerifyEnqueueOnServer"), 0, true);
                    appl.Document.Progress.Progress_Step();

                    if (publishAfterVerify)
                    {
                        // The full count is set before the request goes out, so decrements from
                        // early results start from the number selected.
                        countPublishedAndVerifyOnServer = selected.Count;
                    }

                    if (publishAfterVerify)
                    {
                        commandProxy.VerifyAndPublish(selected, appl.Document.DBConnection.DatabaseID);
                    }
                    else
                    {
                        commandProxy.Verify(selected, appl.Document.DBConnection.DatabaseID);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Accepts a result only for an anchor in verifyByServerTerminal. It maps each error and
        /// warning to a document node, replaces the terminal's error info, and adds a synthetic
        /// error for a failure that has no details. In verify-and-publish mode it queues a clean
        /// terminal for publishing or lowers the remaining count. When no verifications are
        /// pending, it prints a total and may show the dialog.
        /// </summary>
        public void OnNodeVerifiedByServer(NodeVerifiedHandlerArgs arg)
        {
            try
            {
                Log.Write(String.Format(Messages.Get("ReceivedEvent"), CommandProcessor.CommandProcessorEvents.NodeVerified, arg), Log.LogLevel.Light);

                Boolean eventProcessed;
                int countVerifyByServer;
                // The count is read together with the membership test and still includes this
                // terminal, so it serves as the number in the verified-terminal log line.
                lock (verifyByServerTerminal)
                {
                    eventProcessed = verifyByServerTerminal.Contains(arg.Anchor);
                    countVerifyByServer = (verifyByServerTerminal).Count;
                }
                if (eventProcessed)
                {
                    // While processing is stopped, the node stays null, and every error and
                    // warning is then stored with a null node.
                    XmlNodeCM terminalNode = !stopProcessServerEvents.WaitOne(0) ? appl.Document.GetDictionaryRecord(arg.Anchor) : null;

                    NodeVerifier.VerifyTerminalErrorInfo terminalErr = new NodeVerifier.VerifyTerminalErrorInfo(terminalNode);
                    string terminalId = arg.TerminalId;

                    string msg = String.Format(Messages.Get("VerifiedTerminalOnServer"), terminalId) + " : " + (arg.Success ? Messages.Get("Successful") : Messages.Get("Failed"));
                    appl.Window.PrintInfoMessage(msg, arg.Success ? Color.Green : Color.Red, 5);
                    foreach (NodeVerifiedHandlerArgs.NodeVerifiedHandlerErrorInfo err in arg.Errors)
                    {
                        XmlNodeCM errNode = null;
                        if (terminalNode != null)
                        {
                            CAnchor anchor = err.Anchor;
                            // An entry without an anchor is placed at the nearest node along its
                            // backslash-separated path. An entry with an anchor starts at that
                            // record and narrows to the property named after the last backslash,
                            // falling back to the record. Example: a path ending in "\Timeout"
                            // looks up Timeout under the record.
                            if (anchor.IsEmpty())
                            {
                                errNode = appl.Document.GetNearestNode(err.Path.Split('\\'));
                            }
                            else
                            {
                                errNode = appl.Document.GetDictionaryRecord(anchor);
                                if (errNode != null)
                                {
                                    int lastSlash = err.Path.LastIndexOf("\\", StringComparison.Ordinal);
                                    if (lastSlash != -1)
                                    {
                                        String propName = err.Path.Substring(lastSlash + 1);
                                        errNode = XmlWithSchemaDocument.GetNode(errNode, propName) ?? errNode;
                                    }
                                }
                            }
                        }
                        NodeVerifier.VerifyNodeErrorInfo nodeErr = new NodeVerifier.VerifyNodeErrorInfo(errNode, err.Report);
                        terminalErr.errors.Add(nodeErr);
                    }


                    // Warnings are mapped to nodes the same way as errors, but go to the warnings
                    // list.
                    foreach (NodeVerifiedHandlerArgs.NodeVerifiedHandlerErrorInfo err in arg.Warnings)
                    {
                        XmlNodeCM errNode = null;
                        if (terminalNode != null)
                        {
                            CAnchor anchor = err.Anchor;
                            if (anchor.IsEmpty())
                            {
                                errNode = appl.Document.GetNearestNode(err.Path.Split('\\'));
                            }
                            else
                            {
                                errNode = appl.Document.GetDictionaryRecord(anchor);
                                if (errNode != null)
                                {
                                    int lastSlash = err.Path.LastIndexOf("\\", StringComparison.Ordinal);
                                    if (lastSlash != -1)
                                    {
                                        String propName = err.Path.Substring(lastSlash + 1);
                                        errNode = XmlWithSchemaDocument.GetNode(errNode, propName) ?? errNode;
                                    }
                                }
                            }
                        }
                        NodeVerifier.VerifyNodeErrorInfo nodeErr = new NodeVerifier.VerifyNodeErrorInfo(errNode, err.Report);
                        terminalErr.warnings.Add(nodeErr);
                    }

                    bool success = arg.Success;
                    NodeVerifyPublishErrorCode errorCode = arg.ErrorCode;

                    //TerminalList
                    NodeVerifier.VerifyTerminalErrorInfo verifyTerminalErrorInfo = new NodeVerifier.VerifyTerminalErrorInfo(terminalNode);

                    // A new entry replaces whatever this anchor held before, including one left by
                    // an earlier result in the same run.
                    lock (terminalsErrorInfo)
                    {
                        if (!terminalsErrorInfo.ContainsKey(arg.Anchor))
                        {
                            terminalsErrorInfo.Add(arg.Anchor, null);
                        }
                        terminalsErrorInfo[arg.Anchor] = verifyTerminalErrorInfo;
                    }

                    verifyTerminalErrorInfo.errors.AddRange(terminalErr.errors);
                    verifyTerminalErrorInfo.warnings.AddRange(terminalErr.warnings);


                    // The third format argument is the pending count read under the lock; the
                    // second is empty.
                    if (!success)
                    {
                        String infoMessage = string.Format(Messages.Get("VerifyedTerminal"), terminalId, "", countVerifyByServer);
                        infoMessage = infoMessage + " : " + Messages.Get("Failed");
                        appl.WriteLog(infoMessage.ToString());
                    }


                    // A failure reported without any error entries still gets one error, built
                    // from the error code. Without it the terminal would count as clean, both in
                    // the dialog and when deciding whether to publish.
                    if (!success && verifyTerminalErrorInfo.errors.Count == 0)
                    {
                        TypeConverter converter = TypeDescriptor.GetConverter(typeof(NodeVerifyPublishErrorCode));
                        string errorStr = string.Format(Messages.Get("PublishServerError"), (string)converter.ConvertTo(errorCode, typeof(string)));
                        appl.WriteLog(errorStr);

                        NodeVerifier.VerifyNodeErrorInfo nodeErr = new NodeVerifier.VerifyNodeErrorInfo(null, errorStr);
                        verifyTerminalErrorInfo.errors.Add(nodeErr);
                    }

                    if (verifyTerminalErrorInfo.errors.Count == 0)
                    {
                        if (success)
                        {
                            string statusStr = string.Format(Messages.Get("VerifyedTerminal"), terminalId, "", countVerifyByServer);
                            statusStr += " : " + Messages.Get("Success");
                            appl.WriteLog(statusStr);
                        }
                    }

                    // A clean success goes onto the publish list. Any failure only lowers the
                    // remaining count, because no publish result will come for that terminal.
                    // Example: 3 selected and 1 fails, so the count goes from 3 to 2 and the run
                    // ends after 2 publish results.
                    if (publishAfterVerify)
                    {
                        lock (publishByServerTerminal)
                        {
                            if (verifyTerminalErrorInfo.errors.Count == 0 && success)
                            {
                                //We must publish after verification
                                //Add to publish queue
                                publishByServerTerminal.Add(arg.Anchor);
                            }
                            else
                            {
                                Interlocked.Decrement(ref countPublishedAndVerifyOnServer);
                            }
                        }
                    }

                    // The anchor is removed only after the publish list is updated, so when the
                    // pending verify list becomes empty, any publish work from it is already
                    // queued.
                    lock (verifyByServerTerminal)
                    {
                        verifyByServerTerminal.Remove(arg.Anchor);
                    }
                }

                // The pending count is read again after the removal. This check runs even when the
                // result was not accepted above.
                lock (verifyByServerTerminal)
                {
                    countVerifyByServer = (verifyByServerTerminal).Count;
                }

                if (countVerifyByServer == 0)
                {
                    MethodInvoker verifHandler = null;
                    {

                        // The total is the number of terminals that have an error-info entry in
                        // this run.
                        string infoMsg = string.Format("{0} {1}", Messages.Get("TotalTerminalsVerified_PlugIn"), terminalsErrorInfo.Count);
                        appl.Window.PrintInfoMessage(infoMsg, arg.Success ? Color.Green : Color.Red, 5);

                        bool wasErrors = NodeVerifier.GetVerifiedTerminalsWithErrorCount(terminalsErrorInfo) > 0;
                        bool wasWarnings = NodeVerifier.GetVerifiedTerminalsWithWarningsCount(terminalsErrorInfo) > 0;

                        if (System.Windows.Forms.Application.OpenForms[0] != null && System.Windows.Forms.Application.OpenForms[0].InvokeRequired)
                        {
                            Form openedWindow = System.Windows.Forms.Application.OpenForms[0];
                            if (verifHandler == null)
                            {
                                verifHandler = () =>
                                {
                                    if (wasErrors || wasWarnings)
                                    {
                                        // In verify-and-publish mode the dialog waits until the
                                        // remaining count is zero. Example: 2 selected, 1 fails
                                        // and 1 passes; the count is 1 here, so no dialog opens,
                                        // and the publish handler shows its own dialog once that
                                        // last result arrives.
                                        if (!publishAfterVerify || countPublishedAndVerifyOnServer == 0)
                                        {
                                            using (VerifyResultDlg dlg = new VerifyResultDlg(appl, terminalsErrorInfo, System.Windows.Forms.Application.OpenForms[0], true))
                                            {
                                                dlg.ShowDialog(System.Windows.Forms.Application.OpenForms[0]);
                                            }
                                        }
                                    }
                                };
                            }
                            openedWindow.Invoke(verifHandler);
                        }
                        else
                        {
                            if (wasErrors || wasWarnings)
                            {
                                if (!publishAfterVerify || countPublishedAndVerifyOnServer == 0)
                                {
                                    using (VerifyResultDlg dlg = new VerifyResultDlg(appl, terminalsErrorInfo, System.Windows.Forms.Application.OpenForms[0], true))
                                    {
                                        dlg.ShowDialog(System.Windows.Forms.Application.OpenForms[0]);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                appl.WriteLog(ex);
            }
        }

        /// <summary>
        /// Each message in the batch is handled on its own try, so a failure is logged and the next
        /// message is still processed.
        /// </summary>
        public void OnPrintLoadingMessage(PrintMessagesHandlerArgs args)
        {            
            foreach (PrintMessageHandlerArgs arg in args)
            {
                try
                {
                    // The destination is a flag set. A message marked for both the window and the
                    // status bar goes to both.
                    if ((arg.Destination & PrintMessageHandlerArgs.MessageDestination.Window) == PrintMessageHandlerArgs.MessageDestination.Window)
                    {
                        //important to use TerminalLoading.Instance == null as TerminalLoading started from PublishFlow
                        //used when download in downloading                                
                        if (TerminalLoading.Instance != null)
                        {
                            TerminalLoading.LogMessage(arg.Message);
                        }
                    }
                    // Status-bar messages always appear in red and stay for 60.
                    if ((arg.Destination & PrintMessageHandlerArgs.MessageDestination.StatusBar) == PrintMessageHandlerArgs.MessageDestination.StatusBar)
                    {
                        appl.Window.PrintInfoMessage(arg.Message, Color.Red, 60);
                    }
                }
                catch (Exception ex)
                {
                    appl.WriteLog(ex);
                }                
            }
        }

        /// <summary>
        /// Only file names with a case-insensitive .rpt extension are passed to the callback. A
        /// name without an extension yields an empty extension and is ignored.
        /// </summary>
        public void OnFileUploadedByServer(string fileName)
        {
            try
            {
                string extension = System.IO.Path.GetExtension(fileName);
                if (extension != null && extension.ToLower().Equals(".rpt"))
                {
                    if (this.OnAddToUploadedFiles != null)
                    {
                        this.OnAddToUploadedFiles.Invoke(fileName);
                    }
                }
            }
            catch (Exception ex)
            {
                appl.WriteLog(ex);
            }
        }

        /// <summary>
        /// Each progress item is forwarded only while a TerminalLoading instance exists. A failure
        /// is logged and the remaining items are still sent.
        /// </summary>
        public void OnProgressByServer(ProgressesHandlerArgs args)
        {
            foreach (ProgressHandlerArgs arg in args)
            {
                try
                {
                    if (TerminalLoading.Instance != null)
                    {
                        TerminalLoading.Instance.Progress(arg.TerminalID, arg.FileName, arg.CurrentProgress, arg.FileSize,
                            arg.TotalSize);
                    }
                }
                catch (Exception ex)
                {
                    appl.WriteLog(ex);
                }
            }
        }
        
        /// <summary>
        /// Forwards the terminal's name, serial number and both result values only while a
        /// TerminalLoading instance exists.
        /// </summary>
        public void OnTerminalProcessedByServer(TerminalProcessedHandlerArgs args)
        {
            try
            {
                if (TerminalLoading.Instance != null)
                {
                    TerminalLoading.Instance.TerminalProcessed(args.TerminalName, args.SerialNumber, args.Result, args.ProcessedResult);
                }
            }
            catch (Exception ex)
            {
                appl.WriteLog(ex);
            }
        }

        #region Properties
        /// <summary>
        /// Returns the current proxy wrapper, which is null before ConnectToServer and is replaced
        /// by each later call.
        /// </summary>
        public CommandProcessorProxyWrapper CommandProxy
        {
            get { return commandProxy; }
        }

        /// <summary>
        /// Set by ConnectToServer. It is used in connection-failure messages and as the key for the
        /// statistics passed to TerminalLoading.
        /// </summary>
        public String PublishServerAddressPort { get; set; }

        public String SinkPortForPublishServer { get; set; }

        /// <summary>
        /// Read when handlers are attached and again when they are removed. Changing it between the
        /// two alters which change handlers are detached, unless the removal is forced.
        /// </summary>
        public Boolean ProcessDocumentChangedEventsFromServer { get; set; }

        public String MachineName { get; set; }

        #endregion
    }
}
