/*
 * Keeps a .NET Remoting connection from this client to a publish server and relays the server's
 * callbacks as local events. CreateCommandProxy registers channels, gets a remote
 * CommandProcessorProxy from a tcp URL built from PublishServerAddressPort, and registers this
 * object's internal delegates with the server under heartBeat.clientId. The server calls those
 * delegates, and the OnXxxInternal methods re-raise each call through the matching public event. A
 * one-second Windows Forms timer drives heartbeat checks. When the heartbeat is lost and the proxy
 * no longer answers, the timer tears the proxy down; otherwise it retries a connection when
 * heartBeat says a retry is due. Proxy calls, connects and teardowns all hold commandProxyLock,
 * and blockTimersFlag, set by connect and teardown, makes timer ticks and CheckServerStatus skip
 * their work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Lanlara.LogRoute;
using Lanlara.PublishLoadingService.Automation;
using Lanlara.Xml;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization.Formatters;

namespace Lanlara.PublishLoadingCommandProcessor
{
    /// <summary>
    /// Derives from MarshalByRefObject, so delegates that point at its methods reach the server as
    /// remote references. The server's event calls then come back to this instance over the
    /// listening channel.
    /// </summary>
    public class CommandProcessorProxyWrapper : MarshalByRefObject
    {
        /// <summary>
        /// Key under which the NAT client sink provider is registered and later unregistered.
        /// CreateChannelForNAT and DeleteCommandProxy use the same string.
        /// </summary>
        private const string serverHostNameOrIpDS = "serverHostNameOrIpDS";
        /// <summary>
        /// Prefix of the callback channel's name; the chosen port is appended, so port 9001 gives
        /// "downloadservertcp9001". Every lookup and unregistration builds the name the same way.
        /// </summary>
        private const string channelName = "downloadservertcp";
        /// <summary>
        /// Fixed name of the static NAT client channel. Because the name never changes, a second
        /// registration fails, and CreateChannelForNAT then removes the old registration found
        /// under this name.
        /// </summary>
        private const string natChannelName = "configmanagertcpnat";
        
        /// <summary>
        /// Keeps proxy calls from running while commandProxy is being replaced or set to null.
        /// Monitor locks are reentrant, which lets CreateCommandProxy call CheckServerStatus and
        /// DeleteCommandProxy call CheckCommandProxy while it already holds the lock.
        /// </summary>
        private readonly object commandProxyLock = new object();
        /// <summary>
        /// Manual-reset event used as a stop flag. Close sets it, and timer_Tick polls it with a
        /// zero timeout to decide whether to restart the timer.
        /// </summary>
        private readonly EventWaitHandle stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

        #region Public events
        /// <summary>
        /// Local events raised by the OnXxxInternal relay methods below when the server calls back.
        /// </summary>
        public event CommandProcessor.NodeVerifiedHandler NodeVerifiedByServer;
        public event CommandProcessor.NodePublishedHandler NodePublishedByServer;
        public event CommandProcessor.PrintMessageHandler PrintMessageFromServer;
        public event CommandProcessor.FileUploadedHandler FileUploadedByServer;
        public event CommandProcessor.OnProgressHandler ProgressByServer;
        public event CommandProcessor.OnTerminalProcessedHandler TerminalProcessedByServer;
        /// <summary>
        /// NodeChangedByServer and NodeInsertedByServer are only fed by the server if
        /// ProcessDocumentChangedEventsFromServer was true when CreateCommandProxy subscribed.
        /// </summary>
        public event CommandProcessor.OnNodeChangedHandler NodeChangedByServer;
        public event SendEventFromPluginHandler SendEventFromPlugin;
        public event CommandProcessor.OnNodeInsertedHandler NodeInsertedByServer;

        #endregion Public events

        #region Public variables
        /// <summary>
        /// Delegates handed to the server as subscription targets. Keeping them in fields lets
        /// UnsubscribeEvent and UnsubscribeCommandProxyEvents pass the same delegate instances that
        /// were subscribed. The constructor fills them and Close sets them to null.
        /// </summary>
        public CommandProcessor.NodeVerifiedHandler NodeVerifiedByServerInternal;
        public CommandProcessor.NodePublishedHandler NodePublishedByServerInternal;
        public CommandProcessor.PrintMessageHandler PrintMessageFromServerInternal;
        public CommandProcessor.FileUploadedHandler FileUploadedByServerInternal;
        public CommandProcessor.OnProgressHandler ProgressByServerInternal;
        public CommandProcessor.OnTerminalProcessedHandler TerminalProcessedByServerInternal;
        public CommandProcessor.OnNodeChangedHandler NodeChangedByServerInternal;
        public SendEventFromPluginHandler SendEventFromPluginInternal;
        public CommandProcessor.OnNodeInsertedHandler NodeInsertedByServerInternal;
        /// <summary>
        /// Remote proxy set by CreateCommandProxy. It is null before the first connection and after
        /// a failed connect or DeleteCommandProxy. Most pass-through methods below then raise a
        /// NullReferenceException that their catch blocks log.
        /// </summary>
        private CommandProcessorProxy commandProxy;
        /// <summary>
        /// Supplies the client id sent with the subscriptions and with Publish, Verify and
        /// VerifyAndPublish, and answers the timer's heartbeat and retry questions. It is null
        /// after Close.
        /// </summary>
        private HeartBeatHelper heartBeat;

        /// <summary>
        /// Listening TCP channel on which the server's callbacks arrive. It is kept across
        /// reconnects, because CreateProxyChannel returns early while it is set; only
        /// DeleteProxyChannel or a failed connect clears it.
        /// </summary>
        private TcpChannel serverChannel;
        /// <summary>
        /// Static, so one NAT client channel is shared by every instance of the wrapper in the
        /// process, and each CreateChannelForNAT call replaces it.
        /// </summary>
        private static TcpChannel natChannel;
        /// <summary>
        /// Client sink provider placed after the binary formatter in natChannel's client chain. It
        /// is unregistered under serverHostNameOrIpDS before it is replaced or dropped.
        /// </summary>
        private MyClientChannelSinkProvider customSinkProvider;
        /// <summary>
        /// Port of the callback channel and part of its registered name. It stays 0 until
        /// CreateProxyChannel picks a port, so lookups before then use "downloadservertcp0".
        /// </summary>
        private int sinkPortForDownloadServer;
        /// <summary>
        /// Set by CreateCommandProxy and DeleteCommandProxy. While it is true, timer_Tick and
        /// CheckServerStatus do nothing. CreateCommandProxy clears it in its finally block.
        /// </summary>
        private bool blockTimersFlag = false;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the thread whose message loop created it rather
        /// than on a pool thread.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Server address in "host:port" form. It is used whole in the proxy URL and split on ':'
        /// to get the host for the NAT sink provider.
        /// </summary>
        private string publishServerAddressPort;

        public string PublishServerAddressPort
        {
            get { return publishServerAddressPort; }
            set
            {
                // The setter also copies the value into heartBeat.localIP when the helper exists;
                // after Close only this field changes.
                publishServerAddressPort = value;
                if(heartBeat != null)
                {
                    heartBeat.localIP = value;
                }
            }
        }

        /// <summary>
        /// Port specification that CreateProxyChannel parses with TCPIPPortInfo to pick a free
        /// callback port. If it does not parse, or no port is free, the callback channel is not
        /// created and the error is only logged.
        /// </summary>
        public string SinkPortForPublishServer { get; set; }
        /// <summary>
        /// Read on every subscribe and unsubscribe. If it changes while connected, the next
        /// unsubscribe includes or skips NodeChanged and NodeInserted by the new value, not by the
        /// value used when subscribing.
        /// </summary>
        public bool ProcessDocumentChangedEventsFromServer { get; set; }
        /// <summary>
        /// When non-empty, it turns on the NAT client channel and becomes the callback channel's
        /// "machineName" property, the host name that channel puts into object references it hands
        /// out.
        /// </summary>
        public string MachineName { get; set; }
        #endregion Public variables

        /// <summary>
        /// Binds the internal delegates and starts a 1000 ms timer at once. No connection is made
        /// here; the first one comes from a CreateCommandProxy call or a timer retry.
        /// </summary>
        public CommandProcessorProxyWrapper()
        {
            heartBeat = new HeartBeatHelper();
            SubscribeCommandProxyEventsInternal();

            timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += timer_Tick;
            timer.Start();
        }

        public void Close()
        {
            // The event is set before the timer stops, so a tick that is already running does not
            // restart the timer in its finally block. After Close the internal delegates are null,
            // so UnsubscribeEvent sends nothing.
            stopEvent.Set();
            timer.Stop();
            timer.Tick -= timer_Tick;
            UnsubscribeCommandProxyEventsInternal();

            if (heartBeat != null)
                heartBeat.Disconnect();

            heartBeat = null;
        }

        /// <summary>
        /// Binds each internal delegate field to its relay method. These instances are what the
        /// server receives in SubscribeCommandProxyEvents.
        /// </summary>
        private void SubscribeCommandProxyEventsInternal()
        {
            NodeVerifiedByServerInternal = OnNodeVerifiedByServerInternal;
            NodePublishedByServerInternal = OnNodePublishedByServerInternal;
            PrintMessageFromServerInternal = OnPrintMessageInternal;
            FileUploadedByServerInternal = OnFileUploadedByServerInternal;
            ProgressByServerInternal = OnProgressByServerInternal;
            TerminalProcessedByServerInternal = OnTerminalProcessedByServerInternal;
            SendEventFromPluginInternal = OnSendEventFromPluginInternal;
            NodeChangedByServerInternal = OnNodeChangedByServerInternal;
            NodeInsertedByServerInternal = OnNodeInsertedByServerInternal;
        }

        /// <summary>
        /// Registers each internal delegate under heartBeat.clientId, adds the two document-change
        /// events only when the flag is true, and registers heartBeat.HeartBeat last. Errors are
        /// logged and rethrown, so CreateCommandProxy treats a failed subscription as a failed
        /// connection.
        /// </summary>
        void SubscribeCommandProxyEvents(bool processDocumentChangedEventsFromServer)
        {
            try
            {
                commandProxy.Instance.SubscribeEvent(CommandProcessor.CommandProcessorEvents.NodeVerified, NodeVerifiedByServerInternal, heartBeat.clientId);
                commandProxy.Instance.SubscribeEvent(CommandProcessor.CommandProcessorEvents.NodePublished, NodePublishedByServerInternal, heartBeat.clientId);
                commandProxy.Instance.SubscribeEvent(CommandProcessor.CommandProcessorEvents.PrintMessage, PrintMessageFromServerInternal, heartBeat.clientId);
                commandProxy.Instance.SubscribeEvent(CommandProcessor.CommandProcessorEvents.FileUploaded, FileUploadedByServerInternal, heartBeat.clientId);
                commandProxy.Instance.SubscribeEvent(CommandProcessor.CommandProcessorEvents.Progress, ProgressByServerInternal, heartBeat.clientId);
                commandProxy.Instance.SubscribeEvent(CommandProcessor.CommandProcessorEvents.TerminalProcessed, TerminalProcessedByServerInternal, heartBeat.clientId);
                commandProxy.Instance.SubscribeEvent(CommandProcessor.CommandProcessorEvents.SendEventFromPlugin, SendEventFromPluginInternal, heartBeat.clientId);
                if (processDocumentChangedEventsFromServer)
                {
                    commandProxy.Instance.SubscribeEvent(CommandProcessor.CommandProcessorEvents.NodeChanged, NodeChangedByServerInternal, heartBeat.clientId);
                    commandProxy.Instance.SubscribeEvent(CommandProcessor.CommandProcessorEvents.NodeInserted, NodeInsertedByServerInternal, heartBeat.clientId);
                }

                commandProxy.Instance.SubscribeEvent(CommandProcessor.CommandProcessorEvents.HeartBeat, heartBeat.HeartBeat, heartBeat.clientId);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw;
            }
        }

        /// <summary>
        /// Only clears the local fields; nothing is sent to the server.
        /// </summary>
        private void UnsubscribeCommandProxyEventsInternal()
        {
            NodeVerifiedByServerInternal = null;
            NodePublishedByServerInternal = null;
            PrintMessageFromServerInternal = null;
            FileUploadedByServerInternal = null;
            ProgressByServerInternal = null;
            TerminalProcessedByServerInternal = null;
            SendEventFromPluginInternal = null;
            NodeChangedByServerInternal = null;
            NodeInsertedByServerInternal = null;
        }

        /// <summary>
        /// Server-side mirror of SubscribeCommandProxyEvents. Here errors are logged and swallowed,
        /// so a failure never stops CreateCommandProxy from going on to subscribe. Once one call
        /// throws, the rest of the block is skipped.
        /// </summary>
        void UnsubscribeCommandProxyEvents(bool processDocumentChangedEventsFromServer)
        {
            try
            {
                commandProxy.Instance.UnsubscribeEvent(CommandProcessor.CommandProcessorEvents.NodeVerified, NodeVerifiedByServerInternal, heartBeat.clientId);
                commandProxy.Instance.UnsubscribeEvent(CommandProcessor.CommandProcessorEvents.NodePublished, NodePublishedByServerInternal, heartBeat.clientId);
                commandProxy.Instance.UnsubscribeEvent(CommandProcessor.CommandProcessorEvents.PrintMessage, PrintMessageFromServerInternal, heartBeat.clientId);
                commandProxy.Instance.UnsubscribeEvent(CommandProcessor.CommandProcessorEvents.FileUploaded, FileUploadedByServerInternal, heartBeat.clientId);
                commandProxy.Instance.UnsubscribeEvent(CommandProcessor.CommandProcessorEvents.Progress, ProgressByServerInternal, heartBeat.clientId);
                commandProxy.Instance.UnsubscribeEvent(CommandProcessor.CommandProcessorEvents.TerminalProcessed, TerminalProcessedByServerInternal, heartBeat.clientId);
                commandProxy.Instance.UnsubscribeEvent(CommandProcessor.CommandProcessorEvents.SendEventFromPlugin, SendEventFromPluginInternal, heartBeat.clientId);
                if (processDocumentChangedEventsFromServer)
                {
                    commandProxy.Instance.UnsubscribeEvent(CommandProcessor.CommandProcessorEvents.NodeChanged, NodeChangedByServerInternal, heartBeat.clientId);
                    commandProxy.Instance.UnsubscribeEvent(CommandProcessor.CommandProcessorEvents.NodeInserted, NodeInsertedByServerInternal, heartBeat.clientId);
                }

                commandProxy.Instance.UnsubscribeEvent(CommandProcessor.CommandProcessorEvents.HeartBeat, heartBeat.HeartBeat, heartBeat.clientId);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Returns null while blockTimersFlag is set, when the proxy is missing or unreadable, or
        /// when GetStatus throws. It never tries to reconnect.
        /// </summary>
        public StatusInfo CheckServerStatus()
        {
            StatusInfo status = null;
            lock (commandProxyLock)
            {
                try
                {
                    if (!blockTimersFlag)
                        if (CheckCommandProxy(false))
                        {
                            status = commandProxy.Instance.GetStatus();
                        }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }

            return status;
        }

        /// <summary>
        /// Reports whether a proxy exists and its Instance can be read, without reconnecting.
        /// Exceptions are logged and give false.
        /// </summary>
        public bool CheckServerConnected()
        {
            bool connected = false;
            lock (commandProxyLock)
            {
                try
                {
                    lock (commandProxyLock)
                    {
                        connected = CheckCommandProxy(false);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }

            return connected;
        }

        private bool CheckCommandProxy (bool tryReconnect) 
        {
            bool connected;
            try
            {
                // If reading Instance throws, the connection counts as lost and
                // heartBeat.ConnectionFailed(false) is called.
                connected = commandProxy != null && commandProxy.Instance != null;
            }
            catch 
            {
                connected = false;
                heartBeat.ConnectionFailed(false);
            }

            try
            {
                // With tryReconnect set, the proxy is rebuilt from scratch and the callback
                // channel is kept. Every caller in this class passes false.
                if (!connected)
                    if (tryReconnect)
                    {
                        DeleteCommandProxy(false);
                        CreateCommandProxy(true);
                        connected = commandProxy != null && commandProxy.Instance != null;
                    }
            }
            catch
            {
                connected = false;
                heartBeat.ConnectionFailed(false);
            }
            return connected;
        }

        /// <summary>
        /// Removes one server subscription by sending the stored delegate for that event. HeartBeat
        /// and any value not listed leave dlg null, and nothing is sent. The field itself is kept,
        /// so the next CreateCommandProxy subscribes the event again.
        /// </summary>
        public void UnsubscribeEvent(CommandProcessor.CommandProcessorEvents ev)
        {
            try
            {
                Delegate dlg = null;
                switch (ev)
                {
                    case CommandProcessor.CommandProcessorEvents.NodeVerified:
                        dlg = NodeVerifiedByServerInternal;
                        break;
                    case CommandProcessor.CommandProcessorEvents.NodePublished:
                        dlg = NodePublishedByServerInternal;
                        break;
                    case CommandProcessor.CommandProcessorEvents.PrintMessage:
                        dlg = PrintMessageFromServerInternal;
                        break;
                    case CommandProcessor.CommandProcessorEvents.FileUploaded:
                        dlg = FileUploadedByServerInternal;
                        break;
                    case CommandProcessor.CommandProcessorEvents.Progress:
                        dlg = ProgressByServerInternal;
                        break;
                    case CommandProcessor.CommandProcessorEvents.TerminalProcessed:
                        dlg = TerminalProcessedByServerInternal;
                        break;
                    case CommandProcessor.CommandProcessorEvents.NodeChanged:
                        dlg = NodeChangedByServerInternal;
                        break;
                    case CommandProcessor.CommandProcessorEvents.SendEventFromPlugin:
                        dlg = SendEventFromPluginInternal;
                        break;
                    case CommandProcessor.CommandProcessorEvents.NodeInserted:
                        dlg = NodeInsertedByServerInternal;
                        break;
                }
                if (dlg != null)
                    lock (commandProxyLock)
                    {
                        commandProxy.Instance.UnsubscribeEvent(ev, dlg, heartBeat.clientId);
                    }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Like the pass-through calls below, it holds commandProxyLock for the remote call. Any
        /// failure, including a null proxy before connecting, is logged and not rethrown, so the
        /// caller gets no sign that the call failed.
        /// </summary>
        public void Publish(List<CAnchor> anchors, Guid databaseId)
        {
            try
            {
                lock(commandProxyLock)
                    commandProxy.Instance.Publish(anchors, heartBeat.clientId, databaseId);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Returns null both when the call fails and when the server returns null, so callers
        /// cannot tell the two apart.
        /// </summary>
        public byte[] GetFile(string fileName)
        {
            try
            {
                lock (commandProxyLock)
                    return commandProxy.Instance.GetFile(fileName);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return null;
        }

        public void Verify(List<CAnchor> anchors, Guid databaseId)
        {
            try
            {
                lock(commandProxyLock)
                    commandProxy.Instance.Verify(anchors, heartBeat.clientId, databaseId);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        public void VerifyAndPublish(List<CAnchor> anchors, Guid databaseId)
        {
            try
            {
                lock (commandProxyLock)
                    commandProxy.Instance.VerifyAndPublish(anchors, heartBeat.clientId, databaseId);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Unlike the other pass-through calls, it checks for a null proxy first and returns null
        /// in that case instead of logging a NullReferenceException.
        /// </summary>
        public object SendPluginMessage(string pluginName, string messageName, object parameter)
        {
            object result = null;
            try
            {
                lock(commandProxyLock)
                    if (commandProxy != null)
                        result = commandProxy.Instance.SendPluginMessage(pluginName, messageName, parameter);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        /// <summary>
        /// Returns null on any failure, which callers see the same way as a null from the server;
        /// the two schema getters below behave the same.
        /// </summary>
        public String GetConfig()
        {
            string result = null;
            try
            {
                lock (commandProxyLock)
                    result = commandProxy.Instance.GetConfig();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        public String GetConfigSchema()
        {
            string result = null;
            try
            {
                lock (commandProxyLock)
                    result = commandProxy.Instance.GetConfigSchema();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }
        public String GetConfigSchemaLocalization()
        {
            string result = null;
            try
            {
                lock (commandProxyLock)
                    result = commandProxy.Instance.GetConfigSchemaLocalization();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        /// <summary>
        /// A failed SetConfig is only logged, so the caller cannot tell whether the server applied
        /// the configuration.
        /// </summary>
        public void SetConfig(string config)
        {
            try
            {
                lock (commandProxyLock)
                    commandProxy.Instance.SetConfig(config);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Unlike CheckServerStatus, it ignores blockTimersFlag and does not check the proxy before
        /// calling.
        /// </summary>
        public StatusInfo GetStatus()
        {
            StatusInfo result = null;
            try
            {
                lock (commandProxyLock)
                    result = commandProxy.Instance.GetStatus();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        public byte[] GetBugReport()
        {
            byte[] result = null;
            try
            {
                lock (commandProxyLock)
                    result = commandProxy.Instance.GetBugReport();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        /// <summary>
        /// False means either that the server reported false or that the call failed.
        /// </summary>
        public bool CheckPublishFolder()
        {
            bool result = false;
            try
            {
                lock (commandProxyLock)
                    result = commandProxy.Instance.CheckPublishFolder();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        public String CleanPublishFolder()
        {
            string result = null;
            try
            {
                lock (commandProxyLock)
                    result = commandProxy.Instance.CleanPublishFolder();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        /// <summary>
        /// Unless forceCreate is set, it does nothing and returns false until
        /// heartBeat.nextRetryHeartBeatTime has passed. Activator.GetObject only builds a local
        /// proxy without contacting the server, so CheckCommandProxy is the first step that touches
        /// the remote object. Any exception leaves commandProxy null, reports
        /// ConnectionFailed(false) and returns false.
        /// </summary>
        public bool CreateCommandProxy(bool forceCreate)
        {
            bool result = false;
            lock (commandProxyLock)
            {
                try
                {
                    // Set for the whole attempt so that timer_Tick and CheckServerStatus skip
                    // their work; the finally block always clears it.
                    blockTimersFlag = true;
                    if (forceCreate || DateTime.Now >= heartBeat.nextRetryHeartBeatTime)
                    {
                        // The channels are registered before GetObject, so the tcp URL has a
                        // registered channel to go through and the server can call the subscribed
                        // delegates back.
                        CreateChannelForNAT();
                        CreateProxyChannel();
                        Log.Write(String.Format(Messages.Get("ConnectingDownloadServerAddress"), PublishServerAddressPort), Log.LogLevel.Debug);

                        commandProxy = (CommandProcessorProxy)Activator.GetObject(typeof(CommandProcessorProxy), String.Format("tcp://{0}/CommandProcessorProxy", PublishServerAddressPort));

                        // An unreachable proxy unregisters the callback channel and throws into
                        // the catch below, so the next attempt builds the channel again.
                        if (!CheckCommandProxy(false))
                        {
                            ChannelServices.UnregisterChannel(serverChannel);
                            serverChannel = null;
                            throw new Exception(String.Format(Messages.Get("ConnectionWithPublishServerFailed"),
                                                              PublishServerAddressPort));
                        }

                        // Removes any registrations of these delegates that the server still holds
                        // under this client id before adding them again; failures in this step are
                        // only logged.
                        UnsubscribeCommandProxyEvents(processDocumentChangedEventsFromServer: ProcessDocumentChangedEventsFromServer);
                        SubscribeCommandProxyEvents(processDocumentChangedEventsFromServer: ProcessDocumentChangedEventsFromServer);
                        CheckServerStatus();
                        result = true;
                        // heartBeat is told the connection is back here, and timer_Tick calls
                        // ConnectionRestored again after a successful retry.
                        heartBeat.ConnectionRestored();
                        Log.Write(String.Format("{0}, guid={1}",                                                                       
                            String.Format(Messages.Get("ConnectionWithPublishServerRestored"), PublishServerAddressPort), heartBeat.clientId), Log.LogLevel.Debug);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(String.Format(Messages.Get("ConnectionWithPublishServerFailed"), PublishServerAddressPort));
                    Log.Write(ex);
                    // Whatever step failed, the proxy reference is dropped so later checks see the
                    // client as disconnected. heartBeat is checked for null because Close sets it
                    // to null.
                    commandProxy = null;
                    if (heartBeat != null)
                        heartBeat.ConnectionFailed(false);

                }
                finally
                {
                    blockTimersFlag = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Creates and registers the listening channel through which the server's callbacks reach
        /// this process, reusing an already registered one where it can. All failures are logged
        /// and swallowed, so CreateCommandProxy carries on even when no callback channel could be
        /// set up.
        /// </summary>
        private void CreateProxyChannel()
        {
            if (serverChannel != null)
            {
                return;
            }

            try
            {
                // Adopts a channel already registered under the name for the current port if it is
                // a TcpChannel. Before any port is chosen, the name ends in 0.
                IChannel ch = ChannelServices.GetChannel(channelName + sinkPortForDownloadServer);
                if (ch != null)
                {
                    serverChannel = ch as TcpChannel;
                    if (serverChannel != null)
                    {
                        return;
                    }
                }

                // The Full filter level lets incoming callback calls deserialize types that the
                // default Low level rejects, such as object references and delegates.
                BinaryServerFormatterSinkProvider formatterSinkProvider = new BinaryServerFormatterSinkProvider
                {
                    TypeFilterLevel = TypeFilterLevel.Full
                };

                IDictionary properties = new Hashtable();
                // Opens the listening socket without exclusive use, so it does not block other
                // sockets from sharing the port.
                properties["exclusiveAddressUse"] = false;

                TCPIPPortInfo tcpip = new TCPIPPortInfo();
                // The spec must parse and yield a free port; GetFreePort's -1 means none was free.
                // Both failures throw into the outer catch, which only logs them.
                if (tcpip.Parse(SinkPortForPublishServer))
                {
                    sinkPortForDownloadServer = tcpip.GetFreePort();
                    if (sinkPortForDownloadServer != -1)
                    {
                        properties["port"] = sinkPortForDownloadServer;
                    }
                    else
                    {
                        throw new Exception(Messages.Get("SinkPortNotFound"));
                    }
                }
                else
                {
                    throw new Exception(Messages.Get("SinkPortNotFound"));
                }

                if (!string.IsNullOrEmpty(MachineName))
                {
                    properties["machineName"] = MachineName;
                }

                // Naming the channel after its port lets DeleteProxyChannel and the retries below
                // find it with ChannelServices.GetChannel.
                properties["name"] = channelName + sinkPortForDownloadServer;

                Lanlara.LogRoute.Log.Write(string.Format(Lanlara.Xml.Messages.Get("BackwardClientAddress"), sinkPortForDownloadServer, MachineName ?? ""), Log.LogLevel.Debug);

                // If construction throws, a channel registered under the same name is removed and
                // construction is tried once more; a second failure goes to the outer catch.
                try
                {
                    if (serverChannel != null)
                    {
                        ChannelServices.UnregisterChannel(serverChannel);
                        serverChannel = null;
                    }
                    serverChannel = new TcpChannel(properties, null, formatterSinkProvider);

                }
                catch
                {
                    IChannel currentChannel = ChannelServices.GetChannel(channelName + sinkPortForDownloadServer);
                    if (currentChannel != null)
                    {
                        ChannelServices.UnregisterChannel(currentChannel);
                    }
                    serverChannel = new TcpChannel(properties, null, formatterSinkProvider);
                }

                // Registration fails when a channel with this name is already registered, so the
                // old one is unregistered by name and registration is retried once.
                try
                {
                    ChannelServices.RegisterChannel(serverChannel, false);
                }
                catch 
                {
                    IChannel currentChannel = ChannelServices.GetChannel(channelName + sinkPortForDownloadServer);
                    if (currentChannel != null)
                    {
                        ChannelServices.UnregisterChannel(currentChannel);
                    }
                    ChannelServices.RegisterChannel(serverChannel, false);
                }
            }
            catch (Exception ex)
            {
                Lanlara.LogRoute.Log.Write(ex);
            }
        }

        /// <summary>
        /// Runs only when MachineName is set. It replaces the process-wide client channel with one
        /// whose sink chain runs the binary formatter and then MyClientChannelSinkProvider, created
        /// for the server host. The old provider registration and channel are removed first, and a
        /// failure to unregister the old channel is only logged.
        /// </summary>
        private void CreateChannelForNAT()
        {
            if (!string.IsNullOrEmpty(MachineName))
            {
                Lanlara.LogRoute.Log.Write(string.Format(Lanlara.Xml.Messages.Get("ClientSubstAddress"), 
                    Lanlara.Xml.Util.GetLocalAddress()), Log.LogLevel.Debug);

                if (customSinkProvider != null)
                {
                    customSinkProvider.Unregister(serverHostNameOrIpDS);
                    customSinkProvider = null;
                }

                if (natChannel != null)
                {
                    try
                    {
                        ChannelServices.UnregisterChannel(natChannel);
                    }
                    catch (Exception ex)
                    {
                        Lanlara.LogRoute.Log.Write(ex);
                    }
                    natChannel = null;
                }

                // Takes the text before the first ':' as the host, so "server:8085" gives
                // "server". A value without ':' is used whole, and a null address throws into
                // CreateCommandProxy's catch.
                string[] hostPort = PublishServerAddressPort.Split(new char[] { ':' });


                customSinkProvider = new MyClientChannelSinkProvider(hostPort[0], serverHostNameOrIpDS);

                // The custom provider is the formatter's Next, so outgoing messages reach it after
                // they are serialized.
                BinaryClientFormatterSinkProvider formatterSinkProvider = new BinaryClientFormatterSinkProvider
                {
                    Next = customSinkProvider
                };

                IDictionary props = new Hashtable();
                props["name"] = natChannelName;

                natChannel = new TcpChannel(
                    props, formatterSinkProvider, null);

                // Same recovery as for the callback channel: on a name conflict, the channel
                // registered as natChannelName is removed and registration is tried once more.
                try
                {
                    ChannelServices.RegisterChannel(natChannel, false);
                }
                catch 
                {
                    IChannel currentChannel = ChannelServices.GetChannel(natChannelName);
                    if (currentChannel != null)
                    {
                        ChannelServices.UnregisterChannel(currentChannel);
                    }
                    ChannelServices.RegisterChannel(natChannel, false);
                }
            }
        }

        /// <summary>
        /// Drops the proxy and, when deleteChannel is true, the listening channel too. Server
        /// unsubscription and NAT cleanup run only while the proxy still answers, and their errors
        /// are ignored. commandProxy is set to null either way.
        /// </summary>
        public void DeleteCommandProxy(bool deleteChannel)
        {
            try
            {
                lock (commandProxyLock)
                {
                    blockTimersFlag = true;
                    if (CheckCommandProxy(false))
                    {
                        Log.Write(String.Format(Messages.Get("DisconnectingDownloadServer"), PublishServerAddressPort), Log.LogLevel.Debug);
                        try
                        {
                            UnsubscribeCommandProxyEvents(processDocumentChangedEventsFromServer: ProcessDocumentChangedEventsFromServer);

                            if (customSinkProvider != null)
                            {
                                customSinkProvider.Unregister(serverHostNameOrIpDS);
                                customSinkProvider = null;
                            }

                            if (natChannel != null)
                            {
                                ChannelServices.UnregisterChannel(natChannel);
                                natChannel = null;
                            }
                        }
                        catch
                        {
                        }
                    }
                    commandProxy = null;
                    if (deleteChannel)
                        DeleteProxyChannel();
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Stops listening before unregistering. It then also unregisters any channel still
        /// registered under the current port's name, so a channel not held in serverChannel is
        /// removed as well.
        /// </summary>
        private void DeleteProxyChannel()
        {
            if (serverChannel != null)
            {
                serverChannel.StopListening(null);
                ChannelServices.UnregisterChannel(serverChannel);
                serverChannel = null;
            }

            IChannel currentChannel = ChannelServices.GetChannel(channelName + sinkPortForDownloadServer);
            if (currentChannel != null)
            {
                ChannelServices.UnregisterChannel(currentChannel);
            }
        }

        /// <summary>
        /// Stops the timer during the tick, so the one-second interval counts from the end of each
        /// tick, and restarts it in finally unless Close has set stopEvent. A lost heartbeat with
        /// an unreachable proxy leads to teardown that keeps the listening channel; a lost
        /// heartbeat with a live proxy is only logged. Without heartbeat loss, a due retry calls
        /// CreateCommandProxy(false), and a false result is reported as ConnectionFailed(true).
        /// </summary>
        void timer_Tick(object sender, EventArgs e)
        {
            try
            {
                timer.Stop();
                if (!blockTimersFlag)
                    if (heartBeat.CheckHearbeatLost())
                    {
                        if(!CheckServerConnected())
                        {
                            heartBeat.ConnectionFailed(false);
                            Log.Write(String.Format(Messages.Get("ConnectionWithPublishServerFailed"), PublishServerAddressPort));
                            DeleteCommandProxy(false);
                        }
                        else
                        {
                            Log.Write("Connection with Download Server exist, but no heartbeat", Log.LogLevel.Debug);
                        }
                    }
                    else
                        if (heartBeat.CheckForNextConnectionTry())
                        {
                            if (CreateCommandProxy(false))
                            {
                                heartBeat.ConnectionRestored();
                                Log.Write(String.Format(Messages.Get("ConnectionWithPublishServerRestored"), PublishServerAddressPort));
                            }
                            else
                            {
                                heartBeat.ConnectionFailed(true);
                            }
                        }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            finally
            {
                if (!stopEvent.WaitOne(0, false))
                {
                    timer.Start();
                }
            }
        } 

        /// <summary>
        /// The server calls these relays through the callback channel, on a channel thread rather
        /// than the timer's thread. Each relay checks for local subscribers and does nothing when
        /// there are none.
        /// </summary>
        public void OnPrintMessageInternal(PrintMessagesHandlerArgs args)
        {
            if (PrintMessageFromServer != null)
                PrintMessageFromServer(args);
        }

        public void OnNodeVerifiedByServerInternal(NodeVerifiedHandlerArgs arg)
        {
            if (NodeVerifiedByServer != null)
                NodeVerifiedByServer(arg);
        }

        public void OnNodePublishedByServerInternal(NodePublishedHandlerArgs arg)
        {
            if (NodePublishedByServer != null)
                NodePublishedByServer(arg);
        }

        /// <summary>
        /// Only the file name is passed on; FileUploadedByServer has no argument object.
        /// </summary>
        public void OnFileUploadedByServerInternal(string fileName)
        {
            if (FileUploadedByServer != null)
                FileUploadedByServer(fileName);
        }

        public void OnProgressByServerInternal(ProgressesHandlerArgs args)
        {
            if (ProgressByServer != null)
                ProgressByServer(args);
        }

        public void OnTerminalProcessedByServerInternal(TerminalProcessedHandlerArgs args)
        {
            if (TerminalProcessedByServer != null)
                TerminalProcessedByServer(args);
        }

        /// <summary>
        /// The server calls this relay only when document-change events were subscribed, as set by
        /// ProcessDocumentChangedEventsFromServer.
        /// </summary>
        public void OnNodeChangedByServerInternal(NodesChangedHandlerArgs arg)
        {
            if (NodeChangedByServer != null)
                NodeChangedByServer(arg);
        }

        public void OnSendEventFromPluginInternal(PluginEventParameters parameters)
        {
            if (SendEventFromPlugin != null)
                SendEventFromPlugin(parameters);

        }

        /// <summary>
        /// Like the NodeChanged relay, it is fed only when ProcessDocumentChangedEventsFromServer
        /// was true when CreateCommandProxy subscribed.
        /// </summary>
        public void OnNodeInsertedByServerInternal(NodesInsertedHandlerArgs arg)
        {
            if (NodeInsertedByServer != null)
                NodeInsertedByServer(arg);
        }
    }
}
