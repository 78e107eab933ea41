/*
 * Publishes a list of configuration records to their terminals and then hands out copies of the
 * parameters files that were produced. It publishes either through a remote publish server or
 * locally with NodePublisher. Publish resets the shared state and counts the records that carry a
 * terminal ID. In local mode it then works through them synchronously; in server mode it only
 * submits each record, and the outcomes arrive later through OnNodeVerifiedByServer and
 * OnNodePublishedByServer. Both paths tally results in the static counters of PublishResultData
 * and collect the produced file paths per terminal in publishedFiles. AllPublishedEvent is reset
 * when Publish starts and set once the run ends, and GetPublishedParametersFiles waits on it
 * before copying files.
 */
namespace Lanlara.PublishPlugIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Schema;
    using Lanlara;
    using Lanlara.LogRoute;
    using Lanlara.PublishLibrary;
    using Lanlara.PublishLoadingCommandProcessor;
    using Lanlara.Xml;

    /// <summary>
    /// Inherits MarshalByRefObject so an instance can be used by reference across an application
    /// domain boundary. Each instance holds the document, the optional log callback and the per-run
    /// state. The result counters, however, are static and shared with every other instance in the
    /// process.
    /// </summary>
    public class TerminalPublisherHelper : MarshalByRefObject
    {
        /// <summary>
        /// Result of one terminal's publish. Creating an instance also raises SuccessCount or
        /// ErrorCount, so one instance has to be constructed per outcome for the tallies to line up
        /// with TotalCount.
        /// </summary>
        public class PublishResultData
        {
            /// <summary>
            /// Static tallies for the current run: Publish sets TotalCount, the constructor raises
            /// SuccessCount and ErrorCount, and the server callbacks raise Processed. A server run
            /// is complete once SuccessCount plus ErrorCount reaches TotalCount.
            /// </summary>
            public static int TotalCount,
                              SuccessCount,
                              ErrorCount,
                              Processed;

            public PublishResultData(string _terminalId, bool _isSuccess, string _error)
            {
                this.TerminalId = _terminalId;
                this.IsSuccess = _isSuccess;
                this.Error = _error;
                if (_isSuccess)
                {
                    SuccessCount++;
                }
                else
                {
                    ErrorCount++;
                }
            }

            public string TerminalId;
            public bool IsSuccess;
            public string Error;
            /// <summary>
            /// Guards the counters in ClearCounters and in both server callbacks, where results are
            /// tallied and compared against TotalCount.
            /// </summary>
            public static object LockObject = new object();

            public static void ClearCounters()
            {
                lock (LockObject)
                {
                    TotalCount = 0;
                    SuccessCount = 0;
                    ErrorCount = 0;
                    Processed = 0;
                }
            }
        }

        /// <summary>
        /// Results of the current run. Every Publish call replaces this list, and either the local
        /// loop or the server callbacks append to it. The error summary lists its failed entries.
        /// </summary>
        private List<PublishResultData> _publishResults;

        /// <summary>
        /// Manual-reset and initially unset, so a waiter blocks until a run has ended. Once set, it
        /// stays set until the next Publish resets it.
        /// </summary>
        public readonly EventWaitHandle AllPublishedEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

        /// <summary>
        /// Paths of produced files per terminal ID, guarded by locking on this dictionary itself.
        /// Cleared at the start of each Publish and read by GetPublishedParametersFiles.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, List<string>> publishedFiles =
                        new System.Collections.Generic.Dictionary<string, List<string>>();
        private readonly Lanlara.ConfigMaster.Automation.DocumentProxy _document;
        private CommandProcessorProxyWrapper _commandProxy;
        private readonly LogMessage _log;
        /// <summary>
        /// Read from the schema's forced settings in the constructor; false unless that setting is
        /// present and true.
        /// </summary>
        private readonly bool separatePublishFolderForTerminal;

        //for prepare publish dictionary
        private XmlSchemaElement nodeSchema;
        readonly Lanlara.PublishLibrary.NodeNamesResolver nodeNamesResolver;

        public delegate void LogMessage(string message);

        public TerminalPublisherHelper(Lanlara.ConfigMaster.Automation.DocumentProxy document, LogMessage log)
        {
            _log = log;
            _document = document;

            // Only the SeparatePublishFolderForTerminal forced setting is recognized; any other
            // setting name is ignored. Its value is taken from the first element of the setting's
            // second part.
            var settings = XmlWithSchemaDocument.GetForcedSettings(document.Schema);
            foreach (var setting in settings)
                switch (setting.First)
                {
                    case "SeparatePublishFolderForTerminal":
                        separatePublishFolderForTerminal = Lanlara.ConfigMaster.Automation.Settings.IsTRUEstring(setting.Second.First);
                        break;
                }

            nodeNamesResolver = new NodeNamesResolver(_document);
        }

        public void Close()
        {
            // Only server mode holds a connection, and failures while disconnecting are logged
            // rather than thrown.
            if (PublishPluginSettings.IsUsePublishServer)
            {
                try
                {
                    DisconnectFromServer();
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    LogWrite(ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs one publish pass over publishList, skipping records without a terminal ID and
        /// leaving them out of the count. In server mode the method returns after submitting the
        /// records, and the callbacks signal completion later. In local mode it publishes,
        /// summarizes and signals before returning.
        /// </summary>
        public void Publish(List<XmlNodeCM> publishList)
        {
            int count = 1;
            _publishResults = new List<PublishResultData>();

            lock (publishedFiles)
            {
                publishedFiles.Clear();
            }
            // The counters are static, so they are cleared before TotalCount is set; clearing them
            // afterwards would zero the total.
            PublishResultData.ClearCounters();
            // TotalCount covers only records with a terminal ID, since only those are published and
            // tallied.
            PublishResultData.TotalCount = publishList.Count(n => !string.IsNullOrEmpty(nodeNamesResolver.GetTerminalID(n)));

            // Reset before any work so GetPublishedParametersFiles cannot pass its wait on the
            // previous run's signal.
            AllPublishedEvent.Reset();

            // The schema of the first record decides which parameters file name is searched for
            // later. With an empty list it stays null.
            nodeSchema = (publishList.Count > 0) ? _document.GetSchemaElement(publishList[0]) : null;

            LogWrite(Messages.Get("PublishStart_PubPlugin") + Environment.NewLine);

            if (PublishPluginSettings.IsUsePublishServer)
            {
                try
                {
                    // Each run replaces any earlier connection, so the event handlers are never
                    // subscribed twice and no callback is tallied twice.
                    ConnectToServer();

                    if (_commandProxy != null)
                    {
                        foreach (var node in publishList)
                        {
                            var terminalId = nodeNamesResolver.GetTerminalID(node);
                            if (!string.IsNullOrEmpty(terminalId))
                            {
                                // count numbers only records with a terminal ID: five records of
                                // which three have IDs give 1, 2 and 3 of 3.
                                LogWrite(string.Format(Messages.Get("PublishDS_PubPlugin"), terminalId, count, PublishResultData.TotalCount));

                                var anchor = XmlWithSchemaDocument.GetRecordAnchor(node);
                                // Each record is sent on its own. Verification and publish results
                                // come back through the subscribed callbacks, not from this call.
                                _commandProxy.VerifyAndPublish(new List<CAnchor>() { anchor }, _document.DBConnection.DatabaseID);
                                count++;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    LogWrite(ex.Message);
                    // Signals the end on failure so GetPublishedParametersFiles stops waiting,
                    // even though callbacks for records already submitted may still arrive.
                    AllPublishedEvent.Set();
                }
            }
            else
            {
                try
                {
                    // Files reported by NodePublisher for the record currently being published.
                    // The list is emptied before each record and merged into publishedFiles only
                    // when that record succeeds.
                    var publishedFilesLocal = new List<string>();

                    var nodePublisher = new NodePublisher(_document)
                    {
                        ConfigPublishFolder = PublishPluginSettings.ConfigPublishFolder,
                        SeparatePublishFolderForTerminal = separatePublishFolderForTerminal,

                        ConfigPublishFolderFTPAddressPort = PublishPluginSettings.ConfigPublishFolderFTPAddressPort,
                        ConfigPublishFolderFTPLogin = PublishPluginSettings.ConfigPublishFolderFTPLogin,
                        ConfigPublishFolderFTPPassword = PublishPluginSettings.ConfigPublishFolderFTPPassword,
                        ConfigPublishFolderFTPFlag = PublishPluginSettings.ConfigPublishFolderFTPFlag,
                    };

                    // Builds the local path of each produced file from three parts: the publish
                    // folder, the relative folder part of FileNameShort and, when enabled, a
                    // per-terminal folder.
                    nodePublisher.FilePublished += delegate(TerminalPublisher.FilePublishedHandlerArgs args)
                    {
                        var name = Path.GetFileName(args.FileName);
                        if (name != null)
                        {
                            var terminalId = nodeNamesResolver.GetTerminalID(args.Node);
                            // The relative folder part is FileNameShort minus its file name, so
                            // sub\x.xml gives sub\. A name with no backslash gives no folder part.
                            var filenameTail = args.FileNameShort.Contains("\\") ? args.FileNameShort.Substring(0, args.FileNameShort.Length - name.Length) : null;

                            var localFullFilename = string.Format("{0}\\{1}{2}", PublishPluginSettings.ConfigPublishFolder, filenameTail ?? "", nodePublisher.SeparatePublishFolderForTerminal ? terminalId + '\\' : "");

                            publishedFilesLocal.Add(localFullFilename + '\\' + name);
                        }
                    };

                    foreach (var node in publishList)
                    {
                        var terminalId = nodeNamesResolver.GetTerminalID(node);
                        if (!string.IsNullOrEmpty(terminalId))
                        {
                            lock (publishedFiles)
                            {
                                publishedFilesLocal.Clear();
                            }

                            LogWrite(string.Format(Messages.Get("PublishLocal_PubPlugin"), terminalId, count, PublishResultData.TotalCount));

                            // An exception from NodePublisher is logged and leaves res false, so
                            // the record counts as a failure.
                            var res = false;
                            try
                            {
                                res = nodePublisher.Publish(node, terminalId);
                            }
                            catch (Exception e)
                            {
                                Log.Write(e);
                                LogWrite(e.Message);
                            }

                            if (res)
                            {
                                var s = string.Format(Messages.Get("PublishStatus_PubPlugin"), terminalId, Messages.Get("Successfull"));
                                LogWrite(s);
                                Log.Write(s, Log.LogLevel.Info);

                                var termInfo = new Logger.TerminalInfo() { TerminalID = terminalId, Time = DateTime.Now, Action = Logger.TerminalInfo.ActionType.NormalPublish, node = node, doc = _document };
                                // Passes the terminal, the current time and the node to Logger as
                                // a normal publish.
                                Logger.ModifyLogNode(termInfo, true);

                                var data = new PublishResultData(terminalId, true, Messages.Get("Successful"));
                                _publishResults.Add(data);

                                // A terminal ID that appears on several records keeps adding to
                                // the same list.
                                lock (publishedFiles)
                                {
                                    if (!publishedFiles.ContainsKey(termInfo.TerminalID))
                                    {
                                        publishedFiles.Add(termInfo.TerminalID, new List<string>());
                                    }
                                    foreach (var str in publishedFilesLocal)
                                        publishedFiles[termInfo.TerminalID].Add(str);
                                }
                            }
                            else
                            {
                                var s = string.Format(Messages.Get("PublishStatus_PubPlugin"), terminalId, Messages.Get("Failed"));
                                LogWrite(s);
                                Log.Write(s, Log.LogLevel.Info);

                                var data = new PublishResultData(terminalId, false, Messages.Get("Failed"));
                                _publishResults.Add(data);
                            }

                            count++;
                        }
                    }

                    // The summary reads the tallies while they are still set; the finally block
                    // clears them afterwards.
                    string message = string.Format(Messages.Get("PublishFinished_PubPlugin"), PublishResultData.TotalCount, PublishResultData.SuccessCount, PublishResultData.ErrorCount);
                    LogWrite(Environment.NewLine + message + Environment.NewLine);
                    Log.Write(message, Log.LogLevel.Info);

                    if (PublishResultData.ErrorCount > 0)
                    {
                        LogWrite(Messages.Get("PublishErrorMessage_PubPlugin"));

                        // Restarts the numbering so failed terminals are listed from 1.
                        count = 1;
                        foreach (var result in _publishResults.Where(item => !item.IsSuccess))
                        {
                            Log.Write(string.Format(Messages.Get("PublishErrorItem_PubPlugin"), count, result.TerminalId));
                            LogWrite(string.Format(Messages.Get("PublishErrorItem_PubPlugin"), count, result.TerminalId));
                            count++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    LogWrite(ex.Message);
                }
                finally
                {
                    // Clearing here leaves the counters at zero after a local run. Setting the
                    // event in finally releases waiters even when the loop threw.
                    PublishResultData.ClearCounters();
                    AllPublishedEvent.Set();
                }
            }
        }

        /// <summary>
        /// Waits up to msForWait milliseconds for the run to end, then copies every recorded file
        /// whose path ends with the parameters file name into folder combined with subFolder. It
        /// returns the copied paths per terminal ID, or null on timeout or on any exception. Copies
        /// keep only the file name, so two terminals with files of the same name share one target
        /// path and the later copy replaces the earlier one.
        /// </summary>
        public Dictionary<string, List<string>> GetPublishedParametersFiles(int msForWait, string folder,
                                                                            string subFolder,
                                                                            bool subFolderForTerminal)
        {
            try
            {
                if (!AllPublishedEvent.WaitOne(msForWait))
                    return null;

                var ourFolder = Path.Combine(folder, subFolder);
                // Creates the target folder if it is missing; an existing folder is left as is.
                Directory.CreateDirectory(ourFolder);

                // Holding the lock keeps server callbacks from adding paths while the dictionary
                // is enumerated.
                lock (publishedFiles)
                {
                    var result =
                        new System.Collections.Generic.Dictionary<string, List<string>>(publishedFiles.Count);

                    // Built from the schema of the first record of the last run, so the same tail
                    // is used for every terminal.
                    var parametersTail = TLVFileGenerator.GetParametersFileName(nodeSchema, null, null);

                    foreach (var pair in publishedFiles)
                    {
                        if (!result.ContainsKey(pair.Key))
                        {
                            result.Add(pair.Key, new List<string>(pair.Value.Count));
                        }
                        foreach (var fullpath in publishedFiles[pair.Key])
                        {
                            if (fullpath.EndsWith(parametersTail))
                            {
                                var copiedFullpath = Path.Combine(ourFolder, Path.GetFileName(fullpath));

                                //Copy
                                if (PublishPluginSettings.IsUsePublishServer)
                                {
                                    if (_commandProxy != null)
                                    {
                                        // In server mode the paths come from the server's
                                        // callbacks, so the content is fetched through the proxy
                                        // and written locally, replacing any existing file.
                                        var buffer = _commandProxy.GetFile(fullpath);
                                        if (buffer != null)
                                        {
                                            using (var writer = new BinaryWriter(File.Open(copiedFullpath, FileMode.Create, FileAccess.ReadWrite)))
                                            {
                                                writer.Write(buffer);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        LogWrite(string.Format(Messages.Get("ConnectionWithPublishServerFailed"), PublishPluginSettings.PublishServerAddressPort));
                                    }
                                }
                                else
                                    File.Copy(fullpath, copiedFullpath, true);

                                result[pair.Key].Add(copiedFullpath);
                            }
                        }
                    }

                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
            }

            return null;
        }

        /// <summary>
        /// Disconnects first, then creates a new wrapper from the plugin settings. Handlers are
        /// attached only when the proxy is created, and a failure is reported through the log
        /// callback.
        /// </summary>
        private void ConnectToServer()
        {
            DisconnectFromServer();
            _commandProxy = new CommandProcessorProxyWrapper
                                {
                                    PublishServerAddressPort = PublishPluginSettings.PublishServerAddressPort,
                                    SinkPortForPublishServer = PublishPluginSettings.SinkPortForPublishServer,
                                    MachineName = PublishPluginSettings.MachineName,
                                    ProcessDocumentChangedEventsFromServer = PublishPluginSettings.ProcessDocumentChangedEventsFromServer
                                };

            if (_commandProxy.CreateCommandProxy(true))
            {
                SubscribeCommandProxyEvents();
            }
            else
            {
                LogWrite(string.Format(Messages.Get("ConnectionWithPublishServerFailed"), PublishPluginSettings.PublishServerAddressPort));
            }
        }

        private void DisconnectFromServer()
        {
            if (_commandProxy != null)
            {
                // Handlers are removed before the proxy is deleted, so events from the old proxy
                // no longer reach this instance.
                UnsubscribeCommandProxyEvents();
                _commandProxy.DeleteCommandProxy(false);
                _commandProxy.Close();
            }
        }

        private void SubscribeCommandProxyEvents()
        {
            _commandProxy.NodeVerifiedByServer += OnNodeVerifiedByServer;
            _commandProxy.NodePublishedByServer += OnNodePublishedByServer;
        }

        private void UnsubscribeCommandProxyEvents()
        {
            _commandProxy.NodeVerifiedByServer -= OnNodeVerifiedByServer;
            _commandProxy.NodePublishedByServer -= OnNodePublishedByServer;
        }

        /// <summary>
        /// Server callback for one finished publish. On success the record is looked up by its
        /// anchor in the main dictionary and logged with Logger. Files are recorded for the
        /// terminal whether or not it succeeded, and the result is tallied under LockObject.
        /// Exceptions are discarded.
        /// </summary>
        public void OnNodePublishedByServer(NodePublishedHandlerArgs arg)
        {
            try
            {
                var statusMessage = arg.Success ? Messages.Get("Successful") : Messages.Get("Failed");
                var errorCode = arg.ErrorCode;
                // For example, success with error code 0 gives the localized success text followed
                // by (0).
                var result = string.Format("{0} ({1})", statusMessage, errorCode);

                var terminalId = arg.TerminalId;

                if (arg.Success)
                {
                    var anchor = arg.Anchor;

                    XmlNodeCM root = _document.GetMainDictionary();
                    XmlNodeCM node = XmlWithSchemaDocument.FindAnchor(root, anchor);

                    var termInfo = new Logger.TerminalInfo() { TerminalID = terminalId, Time = DateTime.Now, Action = Logger.TerminalInfo.ActionType.NormalPublish, node = node, doc = _document };
                    Logger.ModifyLogNode(termInfo, true);
                }

                lock (publishedFiles)
                {
                    if (!publishedFiles.ContainsKey(arg.TerminalId))
                    {
                        publishedFiles.Add(arg.TerminalId, new List<string>());
                    }
                    if (arg.PublishedFiles != null)
                        foreach (var pair in arg.PublishedFiles)
                        {
                            publishedFiles[arg.TerminalId].Add(pair);
                        }
                }

                lock (PublishResultData.LockObject)
                {
                    var data = new PublishResultData(terminalId, arg.Success, result);
                    _publishResults.Add(data);

                    var message = string.Format(Messages.Get("PublishStatus_PubPlugin"), terminalId, result);
                    LogWrite(message);
                    Log.Write(message, Log.LogLevel.Info);

                    PublishResultData.Processed++;

                    // Completion is judged from the success and error tallies, not from Processed.
                    // For example, TotalCount 3 with one failed verification and two successful
                    // publishes gives 1 + 2 = 3, so this callback writes the summary and sets the
                    // event. With TotalCount of zero nothing was submitted, and the event is not
                    // set here.
                    if (PublishResultData.TotalCount != 0 && PublishResultData.TotalCount == (PublishResultData.ErrorCount + PublishResultData.SuccessCount))
                    {
                        message = string.Format(Messages.Get("PublishFinished_PubPlugin"), PublishResultData.TotalCount, PublishResultData.SuccessCount, PublishResultData.ErrorCount);
                        LogWrite(Environment.NewLine + message + Environment.NewLine);
                        Log.Write(message, Log.LogLevel.Info);

                        if (PublishResultData.ErrorCount > 0)
                        {
                            LogWrite(Messages.Get("PublishErrorMessage_PubPlugin"));

                            int count = 1;
                            foreach (var item in _publishResults.Where(item => !item.IsSuccess))
                            {
                                Log.Write(string.Format(Messages.Get("PublishErrorItem_PubPlugin"), count, item.TerminalId));
                                LogWrite(string.Format(Messages.Get("PublishErrorItem_PubPlugin"), count, item.TerminalId));
                                count++;
                            }
                        }

                        AllPublishedEvent.Set();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Server callback after verification. Only a failed verification is tallied; a passed one
        /// waits for its publish callback. The run ends here when this failure brings the success
        /// and error tallies to TotalCount, as in the publish callback.
        /// </summary>
        public void OnNodeVerifiedByServer(NodeVerifiedHandlerArgs arg)
        {
            try
            {
                var anchor = arg.Anchor;

                XmlNodeCM root = _document.GetMainDictionary();
                XmlNodeCM node = XmlWithSchemaDocument.FindAnchor(root, anchor);

                // The terminal ID is read from the document node, not from the callback arguments.
                string terminalId = nodeNamesResolver.GetTerminalID(node);

                var statusMessage = arg.Success ? Messages.Get("Successful") : Messages.Get("Failed");
                // Verification supplies no error code, so the parentheses stay empty.
                var result = string.Format("{0} ({1})", statusMessage, string.Empty);

                var message = string.Format(Messages.Get("VerifiedStatus_PubPlugin"), statusMessage);
                LogWrite(message);
                Log.Write(message, Log.LogLevel.Info);

                lock (PublishResultData.LockObject)
                {
                    if (!arg.Success)
                    {
                        var data = new PublishResultData(terminalId, arg.Success, result);
                        _publishResults.Add(data);
                    }

                    // Processed counts every verification callback, passed or failed.
                    PublishResultData.Processed++;

                    if (PublishResultData.TotalCount != 0 && PublishResultData.TotalCount == PublishResultData.ErrorCount + PublishResultData.SuccessCount)
                    {
                        message = string.Format(Messages.Get("PublishFinished_PubPlugin"), PublishResultData.TotalCount, PublishResultData.SuccessCount, PublishResultData.ErrorCount);
                        LogWrite(Environment.NewLine + message + Environment.NewLine);
                        Log.Write(message, Log.LogLevel.Info);

                        if (PublishResultData.ErrorCount > 0)
                        {
                            LogWrite(Messages.Get("PublishErrorMessage_PubPlugin"));

                            int count = 1;
                            foreach (var item in _publishResults.Where(item => !item.IsSuccess))
                            {
                                Log.Write(string.Format(Messages.Get("PublishErrorItem_PubPlugin"), count, item.TerminalId));
                                LogWrite(string.Format(Messages.Get("PublishErrorItem_PubPlugin"), count, item.TerminalId));
                                count++;
                            }
                        }

                        AllPublishedEvent.Set();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Forwards to the delegate passed to the constructor; with a null delegate the message is
        /// dropped.
        /// </summary>
        private void LogWrite(string msg)
        {
            if (_log != null)
                _log(msg);
        }

    }
}
