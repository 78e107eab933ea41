/*
 * Verifies terminal records, publishes them into files locally, over FTP or through publish
 * servers, generates batch files for manual loading, and keeps a per-terminal action log in the
 * document. Setting the Application property builds the menu, subscribes to host events and starts
 * two dispatcher threads; Unload undoes this. Commands turn the selection into record anchors and
 * pass them to VerifyTerminals or PublishHelper. These either work on the calling thread, queue
 * items for the dispatcher threads to hand to the thread pool, or forward the anchors to a server
 * connection. Workers share results through locked collections, and the last worker of a batch
 * reports the outcome.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara.PublishLibrary;
using Lanlara.Xml;
using Nevron.UI.WinForm.Controls;
using Application = Lanlara.ConfigMaster.Automation.Application;

namespace Lanlara.PublishPlugIn
{
	/// <summary>
	/// The host assigns IPlugin.Application once, which wires everything up, and calls
	/// IPlugin.Unload to tear it down. Instance state is used by the UI thread, by the two
	/// dispatcher threads and by their thread-pool workers, so the queues, in-progress lists, job
	/// counters and error info are changed under a lock on the collection itself.
	/// </summary>
	public class PlugIn : IPlugin
	{
        public enum PublishPluginFeatures
        {
            Publishing = 1 << 1,
            Loading = 3
        }

        /// <summary>
        /// Parses one command-line argument. Only the /pubverifyfirst: prefix is recognised,
        /// compared without regard to case. Any other argument keeps CommandType Unknown and a null
        /// CommandParameter, and ProcessCommandArguments drops it.
        /// </summary>
        public class CommandArgument
        {
            public enum CommandArgumentType
            {
                Unknown,

                /// <summary>
                /// Флаг проверки перед публикацией, задаваемый параметром командной строки.
                /// </summary>
                PubPlugin_VerifyFirst
            }

            public CommandArgument(string arg)
            {                
                // Example: "/PubVerifyFirst:1" matches the prefix, so CommandParameter becomes
                // "1". "/pubverifyfirst:" gives an empty parameter, which int.TryParse later
                // rejects.
                if (arg.StartsWith("/pubverifyfirst:", StringComparison.OrdinalIgnoreCase))
                {
                    CommandType = CommandArgumentType.PubPlugin_VerifyFirst;
                    CommandParameter = arg.Substring("/pubverifyfirst:".Length);
                }
            }

            public CommandArgumentType CommandType { get; private set; }

            public string CommandParameter { get; private set; }
        }

        /// <summary>
        /// One unit of background work, shared by the verify and publish pipelines. DocumentContent
        /// holds the terminal serialized from the open document, or null when the worker must read
        /// the record from the database. JobId keys the remaining-item counter in verifyingJobs or
        /// publishingJobs. Index and Total start at 1 and only feed progress and log messages.
        /// </summary>
        private class PublishVerifyInBackgroungInfo
        {
            public CAnchor NodeAnchor;
            public StringBuilder DocumentContent;
            public Guid JobId;
            public int Index;
            public int Total;
        }

        #region Публикация

        /// <summary>
        /// Verification results per terminal record anchor, read by the results dialogs. Verify
        /// workers replace the entry for their anchor. Publish workers reuse an existing entry, or
        /// create one, to append a publish error. VerifyTerminals, and publishing without prior
        /// verification, clear it first. All writes lock the dictionary.
        /// </summary>
        private readonly Dictionary<CAnchor, NodeVerifier.VerifyTerminalErrorInfo> terminalsErrorInfo = new Dictionary<CAnchor, NodeVerifier.VerifyTerminalErrorInfo>();
        /// <summary>
        /// Pending verify items. VerifyTerminalsLocallyInBackground fills it under its lock, and
        /// VerifyThreadFunc drains it in chunks sized to the free worker slots.
        /// </summary>
        private readonly Queue<PublishVerifyInBackgroungInfo> verifyingQueue = new Queue<PublishVerifyInBackgroungInfo>();
        /// <summary>
        /// Anchors handed to a verify worker that has not finished yet. VerifyThreadFunc adds an
        /// anchor before queueing the worker, and the worker removes it in its finally block, so
        /// the count equals the running verifications. A second item for an anchor still present is
        /// logged and dropped. A non-zero count also refuses closing, reopening, tab switching and
        /// tab creation.
        /// </summary>
        private readonly List<CAnchor> currentVerifyingTerminals = new List<CAnchor>();
        /// <summary>
        /// Remaining item count per background verify progress job. The worker that brings a count
        /// to zero stops that progress job.
        /// </summary>
        private readonly Dictionary<Guid, int> verifyingJobs = new Dictionary<Guid, int>();
        /// <summary>
        /// The plug-in's top-level menu. It is built once in the Application setter, and
        /// window_TreeNodeSelected inserts it into or removes it from the main menu as the
        /// selection changes.
        /// </summary>
        private ToolStripMenuItem PlugInMenuItemTerminal = null;
        /// <summary>
        /// Names of the drop-down items under PlugInMenuItemTerminal. item_Click and SetMenuIcons
        /// both switch on these names, so a renamed item loses both its action and its icon.
        /// </summary>
        private const string TerminalPublishMenuItem = "TerminalPublishItem";
        private const string TerminalVerifyMenuItem = "TerminalVerifyItem";
        private const string TerminalUploadMenuItem = "TerminalUploadItem";
        private const string TerminalPublishParamsMenuItem = "TerminalPublishParamsItem";
        private const string TerminalGenerateMenuItem = "TerminalGenerateItem";
        /// <summary>
        /// Toolbar items owned by the plug-in. They are built on the first MakePlugInToolBar call
        /// and reused afterwards, and they are inserted into and removed from the host toolbar as a
        /// group.
        /// </summary>
        private readonly List<ToolStripItem> toolBarsElements = new List<ToolStripItem>(6);
        /// <summary>
        /// Item names that SetToolBarIcons switches on to assign images. The generate button keeps
        /// the same name whichever button type MakePlugInToolBar currently uses for it.
        /// </summary>
        private const string BUTTON_TERMINAL_PUBLISH = "buttonTerminalPublish";
        private const string BUTTON_TERMINAL_VERIFY = "buttonTerminalVerify";
        private const string BUTTON_TERMINAL_UPLOAD = "buttonTerminalUpload";
        public const string BUTTON_TERMINAL_PARAMS = "buttonTerminalParams";
        private const string BUTTON_TERMINAL_GENERATE = "buttonTerminalGenerate";
        private const string BUTTON_OPEN_PUBLISH_FOLDER = "openPublishFolderToolStripMenuItem";
        private const string BUTTON_PUBLISH_ALL = "publishAllToolStripMenuItem";
        private const string BUTTON_GENERATE_LOCAL = "generateLocalToolStripMenuItem";
        /// <summary>
        /// Флаг проверять перед публикацией берется из настроек, если не указаны параметры для пакетной публикации.
        /// </summary>
        private int cmdLineVerifyBeforePublish;
        /// <summary>
        /// Set only in Unload, and reset in the Application setter before the threads start. Both
        /// dispatcher loops exit once it is set, and workers check it so that no end-of-batch
        /// dialog is shown after it is set.
        /// </summary>
        private readonly EventWaitHandle stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Set when the document is saving, refreshing or closing, and reset after saving and after
        /// refreshing. While it is set, the document event handlers write no log entries. It is
        /// also handed to every DownloadServerConnection.
        /// </summary>
        private readonly EventWaitHandle stopProcessServerEvents = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Created in appl_DocumentOpened from the opened document. It supplies the terminal,
        /// terminals-container and log names and the terminal IDs used throughout, so most handlers
        /// rely on a document having been opened first.
        /// </summary>
        private NodeNamesResolver nodeNamesResolver = null;
        /// <summary>
        /// Re-entrancy guards: inPublish for Publish and PublishAll, inGenerate for Generate. They
        /// are plain flags set and cleared on the calling thread, so they refuse a second command
        /// started while one runs. For example, LoadingTerminals calling Publish during a publish
        /// gets false and does not open the loading window.
        /// </summary>
        private bool inPublish;
        private bool inGenerate;
        /// <summary>
        /// Files written, per terminal ID. publisher_FilePublished fills it, and background publish
        /// workers fill it under its lock. It is cleared at the start of every Publish, PublishAll
        /// and Generate, and GenerateLocally builds its batch files from it.
        /// </summary>
        private readonly Dictionary<string, List<string>> publishedFiles = new Dictionary<string, List<string>>();
        /// <summary>
        /// Pending publish items. PublishTerminalsLocallyInBackground fills it, and so does the
        /// last verify worker of a verify-then-publish batch. PublishThreadFunc drains it.
        /// </summary>
        private readonly Queue<PublishVerifyInBackgroungInfo> publishingQueue = new Queue<PublishVerifyInBackgroungInfo>();
        /// <summary>
        /// Anchors handed to a publish worker that has not finished yet. It plays the same role as
        /// currentVerifyingTerminals, for the publish pipeline.
        /// </summary>
        private readonly List<CAnchor> currentPublishingTerminals = new List<CAnchor>();
        /// <summary>
        /// Items that passed background verification while publishAfterVerify was set. They wait
        /// here until the whole verify batch is done, then the last verify worker moves them into
        /// publishingQueue.
        /// </summary>
        private readonly List<PublishVerifyInBackgroungInfo> publishAfterVerifyList = new List<PublishVerifyInBackgroungInfo>();
        /// <summary>
        /// Remaining item count per background publish progress job, decremented by each publish
        /// worker.
        /// </summary>
        private readonly Dictionary<Guid, int> publishingJobs = new Dictionary<Guid, int>();
        /// <summary>
        /// PublishHelper sets this from the command line or the settings, and VerifyTerminals
        /// clears it before a verify-only run. Verify workers read it to decide whether passed
        /// terminals go on to publishing and whether the results dialog is shown.
        /// </summary>
        public bool publishAfterVerify;
        /// <summary>
        /// GenerateViaPublishServer sets this just before calling Publish. Whichever of
        /// VerifyTerminals or PublishHelper reaches the server branch first sends a generate
        /// request instead of a publish request and clears the flag, so the request is sent once.
        /// </summary>
        public bool generateAfterPublish;
        #endregion

        #region Менеджер публикации
        /// <summary>
        /// Log dictionary and terminals container of the open document. window_TreeNodeSelected and
        /// FindTerminalNode look them up again when they are missing or stale, and
        /// appl_DocumentClosed clears them.
        /// </summary>
        private XmlNodeCM logDictionaryNode = null;
        private XmlNodeCM terminalsNode = null;
        /// <summary>
        /// Writes the per-terminal log. It is created when a document opens, or when
        /// window_TreeNodeSelected first finds the log dictionary.
        /// </summary>
        private Logger logger = null;
        /// <summary>
        /// Status-bar panel whose icon marks a minimized loading window. While the icon is set,
        /// clicking the panel restores the window.
        /// </summary>
        private NStatusBarPanel loadTerminal = null;
        /// <summary>
        /// Open server connections keyed by server address and port. ConnectToServers adds the
        /// primary server from the settings first. The command handlers look the clicked menu
        /// item's text up here.
        /// </summary>
        private readonly Dictionary<string, DownloadServerConnection> downloadServers = new Dictionary<string, DownloadServerConnection>();
        #endregion

        #region Код плагина
        /// <summary>
        /// View type names, compared with the lower-cased window.ViewType to choose between the
        /// tree selection (grid) and the data-grid rows (datagrid), plus the control name of the
        /// tree.
        /// </summary>
        private const string dataGridViewName = "datagrid";
        private const string xmlGridViewName = "grid";
        private const string treeViewName = "tree";
        private Application appl = null;
        private Window window = null;
        /// <summary>
        /// Icon size currently applied to the plug-in toolbar. window_SettingsEdited compares it
        /// with the setting, so icons are reloaded only when the size changed.
        /// </summary>
        private bool IsToolBarBigIcon = false;
        /// <summary>
        /// True while PlugInMenuItemTerminal and the toolbar items are in the host UI. It stops
        /// them being inserted twice or removed when absent.
        /// </summary>
        private bool isItemInserted = false;
        /// <summary>
        /// The host's multi-select tree, looked up by name on open, reopen and refresh. Popup menu
        /// items carry the tree as their Tag, and handlers compare that Tag with this field to
        /// force reading the tree selection.
        /// </summary>
        XmlTree.XmlTree multiTreeView = null;
        /// <summary>
        /// Last tree node whose schema enabled the plug-in. It is passed back to
        /// window_TreeNodeSelected when a grid row is selected.
        /// </summary>
        private TreeNode treeNodeSelected = null;
        /// <summary>
        /// Current data-grid row and its grid, both set by window_RowSelected. In data-grid view
        /// the row overrides the tree selection. The row is cleared when the view type changes.
        /// </summary>
        private XmlDataGrid.XmlDataRow xmlRow = null;
        private XmlDataGrid.XmlDataGrid grid = null;
        /// <summary>
        /// View type in lower case, updated by window_ViewTypeChanged.
        /// </summary>
        private string viewType = null;
        /// <summary>
        /// Progress reporter of the host document, taken in the Application setter. Synchronous
        /// loops stop when a step returns false.
        /// </summary>
        private ProgressIndication progress = null;
        /// <summary>
        /// Read from the schema's forced settings when a document opens. When true, paths of
        /// published and uploaded files include a folder named after the terminal.
        /// </summary>
        private bool separatePublishFolderForTerminal = false;
        /// <summary>
        /// Subfolder of the publish folder, created at Debug log level and handed to each Logger.
        /// </summary>
        private const string sourceXmlFolderName = "SourceXml";
        /// <summary>
        /// Cache from a record's schema element to the element names that make up its tree caption.
        /// RefreshTreeNodeComplexName fills it, and it is cleared when the document reopens,
        /// refreshes or closes.
        /// </summary>
        private readonly Dictionary<XmlSchemaElement, UniqueList<string>> treeNameElements = new Dictionary<XmlSchemaElement, UniqueList<string>>();

        /// <summary>
        /// Verify command body. publishAfterVerify is cleared first, so background workers treat
        /// this as a verify-only run: they show their results dialog and queue nothing for
        /// publishing. Verification runs in the background with logging and dictionary loading, and
        /// an empty selection only shows a warning.
        /// </summary>
        private void VerifyTerminals(DownloadServerConnection downloadServer, bool forceXmlGrid)
        {
            try
            {
                List<CAnchor> selected = GetSelectedTerminals(forceXmlGrid);
                publishAfterVerify = false;
                if (selected.Count > 0)
                    VerifyTerminals(downloadServer, selected, true, true, true, false);
                else
                {
                    MessagesGUI.MessageBox(GetMessage("PleaseSelectTerminals_PlugIn"), GetMessage("Attention"),
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // Errors, including those from reading the selection, are only written to the log.
                appl.WriteLog(ex);
            }
        }

        /// <summary>
        /// Dispatches verification of the given anchors. Locally, it picks the background queue or
        /// the synchronous loop. With a publish server it sends a verify request; when
        /// verifyAndPublish is set (calls from PublishHelper), it sends a publish request or the
        /// pending generate request instead. The result is false only when a synchronous local run
        /// is cancelled. It does not tell whether terminals passed; callers read that from
        /// terminalsErrorInfo.
        /// </summary>
        private bool VerifyTerminals(DownloadServerConnection downloadServer, List<CAnchor> selected, bool needLogging, bool needLoadDictionaries, bool inBackground, bool verifyAndPublish)
        {
            bool ok = true;
            try
            {
                progress.Progress_JobStarted(Messages.Get("Verifying"), false);
                // Results of a previous run are dropped here, before any worker of this run writes
                // its own.
                lock (terminalsErrorInfo)
                    terminalsErrorInfo.Clear();
                if (!PublishPluginSettings.IsUsePublishServer)
                    ok = inBackground ? VerifyTerminalsLocallyInBackground(selected, needLoadDictionaries) : VerifyTerminalsLocally(selected, needLogging, needLoadDictionaries);
                else
                {
                    // On the server path, verify-then-publish is a single publish or generate
                    // request, so PublishHelper sends nothing more afterwards.
                    if (verifyAndPublish)
                    {
                        if (generateAfterPublish)
                        {
                            downloadServer.GenerateTerminalsOnServer(selected);
                            generateAfterPublish = false;
                        }
                        else
                            downloadServer.PublishTerminalsOnServer(selected);
                    }
                    else
                        downloadServer.VerifyTerminalsOnServer(selected, false);
                }
            }
            finally
            {
                // The progress job is stopped even when dispatching throws; the exception still
                // reaches the caller.
                progress.Progress_JobStopped();
            }
            return ok;
        }


        #region Проверка терминалов

        /// <summary>
        /// Verifies terminals one at a time on the calling thread. A fully loaded record is
        /// serialized and parsed into a private document. A missing or partial record is read from
        /// the database instead. A record that is present but is not a terminal is passed to
        /// VerifyTerminalLocally unchanged, which rejects it, and it is logged as failed.
        /// </summary>
        private bool VerifyTerminalsLocally(List<CAnchor> selected, bool needLogging, bool needLoadDictionaries)
        {
            bool ok = true;
            int number = 0;
            if (needLoadDictionaries)
                LoadForcedForPublishDictionaries();
            foreach (CAnchor anc in selected)
            {
                XmlWithSchemaDocument docSelected = null;
                XmlNodeCM node = appl.Document.GetDictionaryRecord(anc);
                if (node == null || nodeNamesResolver.IsTerminalNode(node))
                {
                    // Example: a fully loaded terminal is exported to XML and parsed into a new
                    // document. A partial or missing one yields null here, so
                    // LoadNodeAndCreateDocument reads it from the database.
                    StringBuilder sb = (node == null || XmlWithSchemaDocument.IsPartialNode(node)) ? (StringBuilder)null : CreateXmlForNode(node);
                    docSelected = sb == null ? LoadNodeAndCreateDocument(anc) : CreateDocumentForNode(sb);
                    // When a document was built, node switches to that document's copy of the
                    // record. Otherwise the original record, or null, is kept.
                    if (docSelected != null)
                        node = docSelected.GetDictionaryRecord(anc);
                }
                string terminalId = nodeNamesResolver.GetTerminalID(node);
                // Anchors that resolve to no record in either document are skipped without a log
                // entry or a progress step.
                if (node != null)
                {
                    appl.WriteLog(string.Format(Messages.Get("VerifyingTerminal"), terminalId, number, selected.Count), LogRoute.Log.LogLevel.Error);
                    string task = string.Format(Messages.Get("VerifyingTerminal"), terminalId, number, selected.Count);
                    progress.Progress_TaskStarted(task, 0, true);
                    if (VerifyTerminalLocally(node, docSelected, needLogging))
                    {
                        string msg = string.Format(Messages.Get("VerifyedTerminal"), terminalId, number, selected.Count);
                        msg += " : " + Messages.Get("Successful");
                        appl.WriteLog(msg);
                    }
                    else
                    {
                        string msg = string.Format(Messages.Get("VerifyedTerminal"), terminalId, number, selected.Count);
                        msg += " : " + Messages.Get("Failed");
                        appl.WriteLog(msg);
                    }
                    // A false step ends the loop and makes the method return false. Terminals
                    // already verified keep their entries in terminalsErrorInfo.
                    if (!progress.Progress_Step())
                    {
                        ok = false;
                        break;
                    }
                    //очищаем кэши и удаялем неиспользуемые узлы, чтобы заново загрузить терминалы, но не очищаем из памяти подсловари с данными, чтобы их не перезагружать
                    ++number;
                    // Example: with 250 terminals the caches are cleared twice, after the 100th
                    // and after the 200th terminal.
                    if (number % 100 == 0)
                    {
                        appl.Document.ClearCaches();
                        Util.ClearMem(true);
                    }
                }
            }
            return ok;
        }

        /// <summary>
        /// Verifies one terminal record against the given document and stores the result under the
        /// record's anchor, replacing any earlier entry. It returns true only for a terminal node
        /// with no errors; warnings do not count. A passed terminal is logged as Verified when
        /// needLogging is set.
        /// </summary>
        private bool VerifyTerminalLocally(XmlNodeCM node, XmlWithSchemaDocument doc, bool needLogging)
        {
            bool ok = false;
            if (nodeNamesResolver.IsTerminalNode(node))
            {
                // The entry is stored before verification runs. VerifyNode fills the same object,
                // so readers of terminalsErrorInfo see its final contents.
                NodeVerifier.VerifyTerminalErrorInfo vtei = new NodeVerifier.VerifyTerminalErrorInfo(node);
                lock (terminalsErrorInfo)
                {
                    CAnchor ta = XmlWithSchemaDocument.GetRecordAnchor(node, true);
                    if (!terminalsErrorInfo.ContainsKey(ta))
                        terminalsErrorInfo.Add(ta, null);
                    terminalsErrorInfo[ta] = vtei;
                }
                NodeVerifier verifier = new NodeVerifier(doc);
                verifier.VerifyNode(node, 1, vtei);
                if (vtei.errors.Count == 0)
                {
                    ok = true;
                    if (needLogging)
                        AddToPublishedTerminals(nodeNamesResolver.GetTerminalID(node), node, new DocumentProxy(doc), Logger.TerminalInfo.ActionType.Verified, true, false);
                }
            }
            return ok;
        }

        /// <summary>
        /// Проверка узлов в отдельных потоках.
        /// </summary>
        private bool VerifyTerminalsLocallyInBackground(List<CAnchor> selected, bool needLoadDictionaries)
        {
            //дочитываем файл с XML, чтобы создать для него документ в потоке
            List<Pair<CAnchor, StringBuilder>> nodesDocs = new List<Pair<CAnchor, StringBuilder>>(selected.Count);
            // First phase, on the calling thread. Each terminal loaded in the open document is
            // serialized now, so the worker only parses text. Missing or partial records get null
            // and are read from the database by the worker. Records that are present but are not
            // terminals are left out.
            try
            {
                progress.Progress_JobStarted(Messages.Get("Verifying"), false);
                lock (terminalsErrorInfo)
                    terminalsErrorInfo.Clear();
                if (needLoadDictionaries)
                    LoadForcedForPublishDictionaries();
                progress.Progress_TaskStarted(Messages.Get("PrepareForVerifying_PubPlugin"), selected.Count, false);
                foreach (CAnchor anc in selected)
                {
                    progress.Progress_Step();
                    var node = appl.Document.GetDictionaryRecord(anc);
                    if (node == null || nodeNamesResolver.IsTerminalNode(node))
                        nodesDocs.Add(new Pair<CAnchor, StringBuilder>(anc, (node == null || XmlWithSchemaDocument.IsPartialNode(node)) ? (StringBuilder)null : CreateXmlForNode(node)));
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged. Whatever was prepared before it is still queued
                // below.
                LogRoute.Log.Write(ex);
            }
            finally
            {
                progress.Progress_JobStopped();
            }

            //размещаем проверку каждой в отдельном потоке
            if (nodesDocs.Count > 0)
            {
                // Second phase: one progress job counts the items, and each item is queued under
                // the queue lock, where VerifyThreadFunc picks it up on its next pass. The method
                // returns true without waiting for any result.
                try
                {
                    var jobId = progress.Progress_JobStarted(Messages.Get("Verifying"), true);
                    // The counter is registered before any item is queued, so a worker that
                    // finishes early finds its job entry.
                    lock (verifyingJobs)
                        verifyingJobs.Add(jobId, nodesDocs.Count);
                    lock (verifyingQueue)
                    {
                        int index = 1;
                        foreach (var nd in nodesDocs)
                        {
                            progress.Progress_TaskStarted(string.Format(Messages.Get("VerifyEnqueueLocally_PubPlugin"), nd.First), 0, false, jobId);
                            // Example: three nodes give items with Index 1, 2 and 3 and Total 3,
                            // all sharing the same JobId.
                            var verifyInBackgroungInfo = new PublishVerifyInBackgroungInfo() { NodeAnchor = nd.First, DocumentContent = nd.Second, JobId = jobId, Index = index++, Total = nodesDocs.Count };
                            verifyingQueue.Enqueue(verifyInBackgroungInfo);
                            progress.Progress_Step(jobId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogRoute.Log.Write(ex);
                }
            }
            return true;
        }


        /// <summary>
        /// Thread-pool worker for one verify item. It builds a private document, verifies the
        /// terminal and stores the result under the record anchor. It then points each error and
        /// warning at the matching node of the open document, because the private document is
        /// closed in the finally block. The worker that leaves no verification running shows the
        /// results and passes the terminals that passed on to publishing.
        /// </summary>
        private void VerifyTerminalLocallyInBackground(object arg)
        {
            try
            {
                var verifyInBackgroungInfo = (PublishVerifyInBackgroungInfo)arg;
                XmlWithSchemaDocument doc = null;
                // Stays empty if the document could not be built or has no record. The finally
                // block removes the queued anchor from currentVerifyingTerminals either way.
                CAnchor ta = CAnchor.Empty();
                string terminalId = "";
                bool ok = false;
                int countInPublishList = 0;
                int currentVerifyingTerminalsCount;
                try
                {
                    // Same choice as the synchronous path: parse the serialized text when there is
                    // any, otherwise read the record from the database.
                    doc = verifyInBackgroungInfo.DocumentContent == null ? LoadNodeAndCreateDocument(verifyInBackgroungInfo.NodeAnchor) : CreateDocumentForNode(verifyInBackgroungInfo.DocumentContent);
                    if (doc != null)
                    {
                        var node = doc.GetDictionaryRecord(verifyInBackgroungInfo.NodeAnchor);
                        terminalId = nodeNamesResolver.GetTerminalID(node);
                        string msg = string.Format(Messages.Get("VerifyingTerminal"), terminalId, verifyInBackgroungInfo.Index, verifyInBackgroungInfo.Total);
                        appl.WriteLog(msg, LogRoute.Log.LogLevel.Error);
                        progress.Progress_Step(msg, 0, verifyInBackgroungInfo.JobId);
                        // The anchor taken from the private copy keys terminalsErrorInfo and finds
                        // the matching record of the open document below.
                        ta = XmlWithSchemaDocument.GetRecordAnchor(node, true);
                        NodeVerifier.VerifyTerminalErrorInfo vtei = new NodeVerifier.VerifyTerminalErrorInfo(node);
                        lock (terminalsErrorInfo)
                        {
                            if (!terminalsErrorInfo.ContainsKey(ta))
                                terminalsErrorInfo.Add(ta, null);
                            terminalsErrorInfo[ta] = vtei;
                        }
                        NodeVerifier verifier = new NodeVerifier(doc);
                        verifier.VerifyNode(node, 1, vtei);
                        ok = vtei.errors.Count == 0;
                        // The result keeps the open document's record, which is null when that
                        // record is not loaded there. A passed terminal is logged only when that
                        // record is present.
                        Lanlara.Xml.XmlNodeCM terminalNode = appl.Document.GetDictionaryRecord(ta);
                        vtei.terminalNode = terminalNode;
                        if (ok)
                        {
                            if (terminalNode != null)
                                AddToPublishedTerminals(terminalId, node, new DocumentProxy(doc), Logger.TerminalInfo.ActionType.Verified, true, false);
                        }
                        else
                        {
                            foreach (NodeVerifier.VerifyNodeErrorInfo vni in vtei.errors)
                            {
                                Lanlara.Xml.CAnchor anc = Lanlara.Xml.XmlWithSchemaDocument.GetRecordAnchor(vni.node);
                                XmlNodeCM vniNode;
                                // An error node without a record anchor of its own is looked up in
                                // the open document by its full node path, split on backslashes.
                                if (anc.IsEmpty())
                                {
                                    var path = appl.Document.GetFullNodePath(vni.node, doc.GetSchemaElement(vni.node), true);
                                    vniNode = appl.Document.GetNearestNode(path.Split(new char[] { '\\' }));
                                }
                                else
                                {
                                    // With an anchor, the open document's record is used, narrowed
                                    // to its child of the same name when one exists.
                                    vniNode = appl.Document.GetDictionaryRecord(anc);
                                    //не простое сравнение, т.к. certAuth - это копия psrif
                                    vniNode = XmlWithSchemaDocument.GetNode(vniNode, vni.node.Name) ?? vniNode;
                                }
                                vni.node = vniNode;
                            }
                            // Warnings are remapped in the same way, except that the matched
                            // record is used directly, without looking up a child by name.
                            foreach (NodeVerifier.VerifyNodeErrorInfo vni in vtei.warnings)
                            {
                                Lanlara.Xml.CAnchor anc = Lanlara.Xml.XmlWithSchemaDocument.GetRecordAnchor(vni.node);
                                XmlNodeCM vniNode;
                                if (anc.IsEmpty())
                                {
                                    var path = appl.Document.GetFullNodePath(vni.node, doc.GetSchemaElement(vni.node), true);
                                    vniNode = appl.Document.GetNearestNode(path.Split(new char[] { '\\' }));
                                }
                                else
                                {
                                    vniNode = appl.Document.GetDictionaryRecord(anc);
                                }
                                vni.node = vniNode;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogRoute.Log.Write(ex);
                }
                finally
                {
                    // This runs even when building or verifying failed, so the anchor leaves the
                    // in-progress list and the job counter moves on. Otherwise the batch would
                    // never reach zero and closing the document would stay refused.
                    lock (currentVerifyingTerminals)
                    {
                        currentVerifyingTerminals.Remove(verifyInBackgroungInfo.NodeAnchor);
                        currentVerifyingTerminalsCount = currentVerifyingTerminals.Count;
                    }
                    // Only passed terminals are kept for publishing. countInPublishList records
                    // how many the list holds at this moment.
                    if (publishAfterVerify)
                    {
                        lock (publishAfterVerifyList)
                        {
                            if (ok)
                                publishAfterVerifyList.Add(verifyInBackgroungInfo);
                            countInPublishList = publishAfterVerifyList.Count;
                        }
                    }
                    if (doc != null)
                        doc.Close(false);
                    // Example: a job of three items stops its progress job when one of its workers
                    // brings the counter from 1 to 0, in whatever order they finish.
                    lock (verifyingJobs)
                        if (verifyingJobs.ContainsKey(verifyInBackgroungInfo.JobId))
                        {
                            --verifyingJobs[verifyInBackgroungInfo.JobId];
                            if (verifyingJobs[verifyInBackgroungInfo.JobId] == 0)
                                progress.Progress_JobStopped(verifyInBackgroungInfo.JobId);
                        }
                }

                // The per-terminal result is written to the log and shown in green or red for 5
                // seconds, after the bookkeeping above.
                string logString = string.Format(Messages.Get("VerifiedTerminalLocally_PubPlugin"), terminalId) + " : " + (ok ? Messages.Get("Successful") : Messages.Get("Failed"));
                LogRoute.Log.Write(logString, LogRoute.Log.LogLevel.Error);
                appl.Window.PrintInfoMessage(logString, ok ? Color.Green : Color.Red, 5);
                // Only the worker that leaves no verification running reports, and not once
                // stopEvent is set. If another batch was started meanwhile, the report waits until
                // that one is done as well and covers both.
                if (currentVerifyingTerminalsCount == 0 && !stopEvent.WaitOne(0))
                {
                    MethodInvoker showNext = null;
                    {
                        // These counts cover every entry in the shared results, not just this
                        // worker's terminal.
                        bool wasErrors = NodeVerifier.GetVerifiedTerminalsWithErrorCount(terminalsErrorInfo) > 0;
                        bool wasWarnings = NodeVerifier.GetVerifiedTerminalsWithWarningsCount(terminalsErrorInfo) > 0;
                        // A worker thread cannot show forms itself. When the first open form needs
                        // invoking, the dialog code runs on that form's thread through Invoke; the
                        // other branch runs the same code directly.
                        if (System.Windows.Forms.Application.OpenForms[0] != null && System.Windows.Forms.Application.OpenForms[0].InvokeRequired)
                        {
                            Form form = System.Windows.Forms.Application.OpenForms[0];
                            if (showNext == null)
                            {
                                showNext = () =>
                                {
                                    if (wasErrors || wasWarnings)
                                    {
                                        // In verify-then-publish mode the dialog is skipped when
                                        // the publish list holds at least one terminal, because
                                        // those go on to publishing. When none passed, the dialog
                                        // is shown.
                                        if (!publishAfterVerify || countInPublishList == 0)
                                            using (VerifyResultDlg vrd = new VerifyResultDlg(appl, terminalsErrorInfo, System.Windows.Forms.Application.OpenForms[0], true))
                                                vrd.ShowDialog(System.Windows.Forms.Application.OpenForms[0]);
                                    }
                                    // A batch with no errors and no warnings clears the docked
                                    // details panel left from an earlier run.
                                    if (!wasErrors && !wasWarnings && Settings.DockableInterface && VerifyResultDetailsEx.Instance != null)
                                        VerifyResultDetailsEx.Instance.Clear();
                                };
                            }
                            form.Invoke(showNext);
                        }
                        else
                        {
                            if (wasErrors || wasWarnings)
                            {
                                if (!publishAfterVerify || countInPublishList == 0)
                                    using (VerifyResultDlg vrd = new VerifyResultDlg(appl, terminalsErrorInfo, System.Windows.Forms.Application.OpenForms[0], true))
                                        vrd.ShowDialog(System.Windows.Forms.Application.OpenForms[0]);
                            }
                            if (!wasErrors && !wasWarnings && Settings.DockableInterface && VerifyResultDetailsEx.Instance != null)
                                VerifyResultDetailsEx.Instance.Clear();
                        }
                    }

                    // Hands the passed terminals to the publish dispatcher. The list lock is taken
                    // before the queue lock. The list is empty unless publishAfterVerify was set.
                    lock (publishAfterVerifyList)
                    {
                        lock (publishingQueue)
                        {
                            foreach (var info in publishAfterVerifyList)
                                publishingQueue.Enqueue(info);
                        }
                        publishAfterVerifyList.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
            }
        }
        #endregion

        /// <summary>
        /// Verify dispatcher loop, started by the Application setter. Every 10 ms, until stopEvent
        /// is set, it takes as many queued items as there are free worker slots (the thread-count
        /// setting minus running verifications) and starts each on the thread pool. Example: with a
        /// limit of 4 and 1 running, at most 3 items are taken in a pass; the rest wait for the
        /// next pass.
        /// </summary>
        private void VerifyThreadFunc(object arg)
        {
            while (!stopEvent.WaitOne(10, false))
            {
                int availableThreads;
                Queue<PublishVerifyInBackgroungInfo> verifyQueue;
                lock (verifyingQueue)
                {
                    lock (currentVerifyingTerminals)
                        availableThreads = PublishPluginSettings.ServerMaxPublishingVerifyingTerminalsThreads - currentVerifyingTerminals.Count;
                    verifyQueue = new Queue<PublishVerifyInBackgroungInfo>(availableThreads);
                    for (int i = 0; i < availableThreads; i++)
                    {
                        if (verifyingQueue.Count <= 0)
                            break;
                        verifyQueue.Enqueue(verifyingQueue.Dequeue());
                    }
                }

                // Dispatching happens after the queue lock is released, so enqueuing is not
                // blocked while workers are started.
                foreach (var v in verifyQueue)
                {
                    try
                    {
                        //если узел еще проверяется, то проверять его больше нет смысла.
                        lock (currentVerifyingTerminals)
                        {
                            if (!currentVerifyingTerminals.Contains(v.NodeAnchor))
                            {
                                // The anchor is added under the same lock, before the worker is
                                // queued. The next pass already counts it as running, and the
                                // worker cannot remove it before it is added.
                                currentVerifyingTerminals.Add(v.NodeAnchor);
                                ThreadPool.QueueUserWorkItem(VerifyTerminalLocallyInBackground, v);
                            }
                            else
                                LogRoute.Log.Write(string.Format(Messages.Get("DuplicateTerminal_PubPlugin"), v.NodeAnchor));
                        }
                    }
                    catch (Exception ex)
                    {
                        LogRoute.Log.Write(ex);
                    }
                }
            }
        }
        #endregion

        #region Выгрузка на терминал
        /// <summary>
        /// Opens the terminal loading window for the selected terminals. Without a publish server,
        /// the terminal nodes selected in the tree or the data grid are collected. In the
        /// OnSelectedNodes publish mode they are first published synchronously on this thread. With
        /// a publish server the list stays empty.
        /// </summary>
        private void LoadingTerminals(bool forceXmlGrid)
        {
            if (appl.Document != null)
            {
                List<XmlNodeCM> ls = new List<XmlNodeCM>();
                if (!PublishPluginSettings.IsUsePublishServer)
                {
                    if (viewType == xmlGridViewName || forceXmlGrid)
                    {
                        for (int i = 0; i < multiTreeView.SelectedNodes.Count; ++i)
                        {
                            XmlTree.XmlTreeNode xmlTreeNode = multiTreeView.SelectedNodes[i] as XmlTree.XmlTreeNode;
                            if (xmlTreeNode != null && nodeNamesResolver.IsTerminalNode(xmlTreeNode.XML))
                                ls.Add(xmlTreeNode.XML);
                        }

                        // Publish reads the selection again itself, from the same control as the
                        // list above.
                        if (PublishPluginSettings.PublishMode == PublishPluginSettings.PublishModes.OnSelectedNodes)
                            if (!Publish(null, forceXmlGrid, false, true, false))
                                //если публикация прервана, то выгружать на терминал не нужно
                                return;
                    }
                    else if (viewType == dataGridViewName)
                    {
                        if (grid != null)
                        {
                            for (int i = 0; i < grid.SelectedRows.Count; ++i)
                            {
                                XmlDataGrid.XmlDataRow xmlRow = ((DataView)grid.View)[grid.SelectedRows[i]].Row as XmlDataGrid.XmlDataRow;
                                if (xmlRow != null && nodeNamesResolver.IsTerminalNode(xmlRow.XML))
                                    ls.Add(xmlRow.XML);
                            }

                            if (PublishPluginSettings.PublishMode == PublishPluginSettings.PublishModes.OnSelectedNodes)
                                if (!Publish(null, false, false, true, false))
                                    return;
                        }
                        else
                        {
                            // In data-grid view with no grid known yet, there is nothing to select
                            // from, so only a message is shown.
                            MessagesGUI.DisplayImpossible(Messages.Get("PleaseSelectTerminals"));
                            return;
                        }
                    }
                }

                // The loading window gets this plug-in and the terminal nodes. Its publish and
                // repack events are handled by TerminalLoading_OnPublishNeeded and
                // TerminalLoading_OnParametersRepackNeeded.
                TerminalLoading.Show(appl.Document, this, Form.ActiveForm, ls);
            }
        }

        /// <summary>
        /// Loading window callbacks: minimizing sets an icon on the status panel, and closing
        /// removes it.
        /// </summary>
        private void TerminalLoading_OnMinimize()
        {
            loadTerminal.Icon = ResourceLibrary.ResourceLibrary.GetIcon(("Lanlara.ResourceLibrary.Icons.загрузить в терминал.ico"), new Size(16, 16));
        }

        private void TerminalLoading_OnClose()
        {
            loadTerminal.Icon = null;
        }

        /// <summary>
        /// Restoring shows the window again only while the panel icon is set, and removes the icon.
        /// </summary>
        private void TerminalLoading_OnRestore()
        {
            if (loadTerminal.Icon != null)
            {
                loadTerminal.Icon = null;
                TerminalLoading.ShowWindow();
            }
        }

        /// <summary>
        /// Handles only clicks on the plug-in's own panel, and only while it shows the minimized
        /// icon.
        /// </summary>
        private void loadTerminal_Click(object sender, StatusBarPanelClickEventArgs e)
        {
            if (e.StatusBarPanel == loadTerminal)
            {
                if (loadTerminal.Icon != null)
                {
                    loadTerminal.Icon = null;
                    TerminalLoading.ShowWindow();
                }
            }
        }

        /// <summary>
        /// Called when a file has been uploaded from a terminal. Only .rpt files, in any letter
        /// case, are logged. Without FTP the received name is logged as it is. With FTP the file is
        /// first downloaded into a temporary folder and that local path is logged; a failed
        /// download goes to ThrowMessage with the FTP status code.
        /// </summary>
        private void Loader_OnFileUploaded(DocumentProxy doc, string fileName)
        {
            string ext = System.IO.Path.GetExtension(fileName);
            if (ext != null && ext.ToLower().Equals(".rpt"))
            {
                if (!PublishPluginSettings.ConfigPublishFolderFTPFlag)
                {
                    AddToUploadedFiles(fileName);
                    return;
                }
                string tempFolder = Util.GetTempFolder(null, false);
                if (PublishPluginSettings.ConfigPublishFolderFTPFlag)
                {
                    //отчет терминала выложен на FTP, копируем его на локальный диск
                    FTPWrapper ftp = new FTPWrapper(PublishPluginSettings.ConfigPublishFolderFTPAddressPort, PublishPluginSettings.ConfigPublishFolderFTPLogin, PublishPluginSettings.ConfigPublishFolderFTPPassword);
                    FtpStatusCode code;
                    if (!ftp.DownloadFile(fileName, tempFolder + fileName, out code))
                        MessagesGUI.ThrowMessage("FTPDownloadFileError_PubPlugin", fileName, code);
                }
                AddToUploadedFiles(tempFolder + fileName);
            }
        }

        /// <summary>
        /// Publish callback from the loading window, acting only in the OnTerminalLoading and
        /// OnFirstTerminalConnection publish modes; in other modes it returns false at once. It
        /// reads the terminal from the database into a private document, verifies it, publishes
        /// only when there are no errors, and logs a Published entry on success.
        /// </summary>
        private bool TerminalLoading_OnPublishNeeded(XmlNodeCM node, string terminalName)
        {
            bool ok = false;

            if (PublishPluginSettings.PublishMode == PublishPluginSettings.PublishModes.OnTerminalLoading
                || PublishPluginSettings.PublishMode == PublishPluginSettings.PublishModes.OnFirstTerminalConnection)
            {
                CAnchor ancNode = XmlWithSchemaDocument.GetRecordAnchor(node);
                XmlWithSchemaDocument docSelected = LoadNodeAndCreateDocument(ancNode);
                XmlNodeCM currentNode = docSelected.GetDictionaryRecord(ancNode);

                //проверяем, что терминал корректен для публикации
                NodeVerifier.VerifyTerminalErrorInfo vtei = new NodeVerifier.VerifyTerminalErrorInfo(currentNode);
                NodeVerifier verifier = new NodeVerifier(docSelected);
                verifier.VerifyNode(currentNode, 0, vtei);
                if (vtei.errors.Count == 0)
                {
                    NodePublisher publisher = new NodePublisher(docSelected, false)
                    {
                        ConfigPublishFolder = PublishPluginSettings.ConfigPublishFolder,
                        SeparatePublishFolderForTerminal = this.separatePublishFolderForTerminal,
                        ConfigPublishFolderFTPAddressPort = PublishPluginSettings.ConfigPublishFolderFTPAddressPort,
                        ConfigPublishFolderFTPLogin = PublishPluginSettings.ConfigPublishFolderFTPLogin,
                        ConfigPublishFolderFTPPassword = PublishPluginSettings.ConfigPublishFolderFTPPassword,
                        ConfigPublishFolderFTPFlag = PublishPluginSettings.ConfigPublishFolderFTPFlag
                    };
                    // The four handlers forward file and tag events to the host. They are detached
                    // in finally, so the publisher keeps no reference to this plug-in after the
                    // call.
                    publisher.FilePublishing += publisher_FilePublishing;
                    publisher.FilePublished += publisher_FilePublished;
                    publisher.BerTlvTagPublishing += publisher_BerTlvTagPublishing;
                    publisher.BerTlvTagPublished += publisher_BerTlvTagPublished;

                    try
                    {
                        ok = publisher.Publish(currentNode, terminalName);
                        if (ok)
                            AddToPublishedTerminals(terminalName, currentNode, new DocumentProxy(docSelected), Logger.TerminalInfo.ActionType.Published, false, false);
                    }
                    finally
                    {
                        publisher.FilePublishing -= publisher_FilePublishing;
                        publisher.FilePublished -= publisher_FilePublished;
                        publisher.BerTlvTagPublishing -= publisher_BerTlvTagPublishing;
                        publisher.BerTlvTagPublished -= publisher_BerTlvTagPublished;
                    }
                }
            }
            return ok;
        }

        /// <summary>
        /// Repack callback from the loading window. It reads the terminal from the database into a
        /// private document, collects the publish folders and the files listed in the terminal's
        /// old manifest in folderName, and lets a TerminalPublisher process the terminal's response
        /// file. Returns false when the terminal is not found.
        /// </summary>
        private bool TerminalLoading_OnParametersRepackNeeded(string terminalName, string folderName)
        {
            // Example: folderName C:\In and terminal T1 give the response path C:\In\T1.dir.
            string rptFile = string.Format(@"{0}\{1}{2}", folderName, terminalName, ".dir");
            bool ok = false;

            XmlNodeCM terminalsNode = nodeNamesResolver.GetTerminalNodeFromDocument(new DocumentProxy(appl.Document), terminalName);
            XmlWithSchemaDocument docSelected = LoadNodeAndCreateDocument(XmlWithSchemaDocument.GetRecordAnchor(terminalsNode));
            DocumentProxy docOld = new DocumentProxy(docSelected);
            XmlNodeCM currentNode = nodeNamesResolver.GetTerminalNodeFromDocument(docOld, terminalName);
            if (currentNode != null)
            {
                PublishPaths docParam = new PublishPaths();
                PublishPaths old = new PublishPaths();
                NodePublisher.FindPublishFolders(docParam, old, currentNode, docOld.GetSchemaElement(currentNode), false, docOld.SchemaPath, docOld);
                // The old manifest is read from the same folder the response file is in.
                NodePublisher.FindPublishedFilesFromOldManifest(terminalName, folderName, old);

                // The publisher's messages are routed to the loading window's log through
                // publisher_PrintMessage, and every handler is detached again in finally.
                TerminalPublisher publisher = new TerminalPublisher(docOld);
                try
                {
                    publisher.BerTlvTagPublishing += publisher_BerTlvTagPublishing;
                    publisher.BerTlvTagPublished += publisher_BerTlvTagPublished;
                    publisher.FilePublishing += publisher_FilePublishing;
                    publisher.FilePublished += publisher_FilePublished;
                    publisher.PrintMessage += publisher_PrintMessage;
                    publisher.TerminalName = terminalName;
                    publisher.FolderName = folderName;
                    publisher.SeparatePublishFolderForTerminal = separatePublishFolderForTerminal;
                    publisher.ConfigPublishFolderFTPAddressPort = PublishPluginSettings.ConfigPublishFolderFTPAddressPort;
                    publisher.ConfigPublishFolderFTPLogin = PublishPluginSettings.ConfigPublishFolderFTPLogin;
                    publisher.ConfigPublishFolderFTPPassword = PublishPluginSettings.ConfigPublishFolderFTPPassword;
                    publisher.ConfigPublishFolderFTPFlag = PublishPluginSettings.ConfigPublishFolderFTPFlag;

                    publisher.PublishedFiles = old;
                    publisher.PublishedFolders = docParam;

                    ok = publisher.ProcessTerminalResponse(currentNode, rptFile);
                }
                finally
                {
                    publisher.BerTlvTagPublishing -= publisher_BerTlvTagPublishing;
                    publisher.BerTlvTagPublished -= publisher_BerTlvTagPublished;
                    publisher.FilePublishing -= publisher_FilePublishing;
                    publisher.FilePublished -= publisher_FilePublished;
                    publisher.PrintMessage -= publisher_PrintMessage;
                }
            }

            return ok;
        }
        #endregion

        #region Implements IPlugin Members

        /// <summary>
        /// Start-up, run once by the host. The order matters. appl must be set before
        /// MakeTerminalMenu, whose GetMessage calls read it. The menu must exist before
        /// SetMenuIcons walks its items. The -1 default is stored before the command line is read,
        /// so an argument can override it. stopEvent is reset before the two dispatcher threads
        /// start, since their loops run only while it is unset.
        /// </summary>
        Application IPlugin.Application
        {
            set
            {
                appl = value;
                window = appl.Window;
                progress = appl.Document.Progress;

                // The top-level menu is created here but is only put into the main menu when a
                // node whose schema enables the plug-in is selected.
                PlugInMenuItemTerminal = new ToolStripMenuItem
                {
                    Name = "PlugInMenuItemTerminal",
                    Size = new System.Drawing.Size(60, 20),
                    Text = GetMessage("MenuTerminal_PubPlugIn"),
                    Enabled = true
                };

                MakeTerminalMenu();
                SetMenuIcons(Settings.UseBigIcons);
                isItemInserted = false;

                #region Подписка на события

                appl.DocumentOpened += new DocumentOpenCloseHandler(appl_DocumentOpened);
                appl.DocumentClosed += new DocumentOpenCloseHandler(appl_DocumentClosed);
                appl.Document.Closing += new DocumentClosingHandler(Document_Closing);
                appl.Document.NodeChanged += new NodeChangedHandler(Document_NodeChanged);
                appl.Document.NodeInserted += new NodeAddRemoveHandler(Document_NodeInserted);
                appl.Document.NodeRemoved += new NodeAddRemoveHandler(Document_NodeRemoved);
                appl.Document.NodeFreePartialLoaded += new NodeFreePartialLoadedHandler(Document_NodeFreePartialLoaded);
                appl.Document.ReferenceChanged += new ReferenceChangedHandler(Document_ReferenceChanged);
                
                appl.OnPluginControlsNeeded += new OnPluginControlsNeededHandler(appl_OnPluginControlsNeeded);
                appl.OnTabSelecting += new OnTabSelectingHandler(appl_OnTabSelecting);
                appl.OnTabCreating += new OnTabCreatingHandler(appl_OnTabCreating);
                appl.DocumentReopening += new DocumentReopeningHandler(appl_DocumentReopening);

                appl.Document.Saved += new DocumentSavedHandler(Document_Saved);
                appl.Document.Saving += new DocumentSavingHandler(Document_Saving);
                window.TreeNodeSelected += new TreeNodeSelectedHandler(window_TreeNodeSelected);
                window.SettingsEdited += new SettingsEditedHandler(window_SettingsEdited);
                window.TreePopupMenuCreating += new TreePopupMenuCreatingHandler(window_TreePopupMenuCreating);
                window.RowSelected += new RowSelectedHandler(window_RowSelected);
                window.ViewTypeChanged += new ViewTypeChangedHandler(window_ViewTypeChanged);
                window.DocumentRefreshing += new DocumentRefreshingHandler(window_DocumentRefreshing);
                window.DocumentRefreshed += new DocumentRefreshedHandler(window_DocumentRefreshed);
                #endregion

                // Lower-cased, like every later update, so it compares equal to the view name
                // constants.
                viewType = window.ViewType.ToLower();
                cmdLineVerifyBeforePublish = -1;
                ProcessCommandArguments();

                stopEvent.Reset();
                verifyThread = new Thread(VerifyThreadFunc);
                verifyThread.Name = "PublishPlugin::VerifyThread";
                verifyThread.Start(this);

                publishThread = new Thread(PublishThreadFunc);
                publishThread.Name = "PublishPlugin::PublishThread";
                publishThread.Start(this);
            }
        }

        public string Name
        {
            get { return "Publish & Loading plugin"; }
        }

        public string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        void IPlugin.Unload()
        {
            // Shutdown. stopEvent is set first, so both dispatcher loops leave after their current
            // 10 ms wait and the Join calls return. Server connections are closed before waiting.
            stopEvent.Set();
            CloseServers();
            verifyThread.Join();
            publishThread.Join();

            PublishPluginSettings.Save();

            RemovePlugInToolBar();

            if (PlugInMenuItemTerminal != null)
            {
                window_TreeNodeSelected(null, null, null);
                PlugInMenuItemTerminal.Dispose();
                PlugInMenuItemTerminal = null;
            }

            if (window != null)
            {
                // Handlers are detached with new delegate instances. This works because delegate
                // removal matches on target and method, not on the instance.
                window.TreeNodeSelected -= new TreeNodeSelectedHandler(window_TreeNodeSelected);
                window.SettingsEdited -= new SettingsEditedHandler(window_SettingsEdited);
                window.TreePopupMenuCreating -= new TreePopupMenuCreatingHandler(window_TreePopupMenuCreating);
                window.RowSelected -= new RowSelectedHandler(window_RowSelected);
                window.ViewTypeChanged -= new ViewTypeChangedHandler(window_ViewTypeChanged);
                window.DocumentRefreshing -= new DocumentRefreshingHandler(window_DocumentRefreshing);
                window.DocumentRefreshed -= new DocumentRefreshedHandler(window_DocumentRefreshed);
            }

            if (appl != null)
            {
                appl.DocumentOpened -= new DocumentOpenCloseHandler(appl_DocumentOpened);
                appl.DocumentClosed -= new DocumentOpenCloseHandler(appl_DocumentClosed);
                appl.Document.Closing -= new DocumentClosingHandler(Document_Closing);
                appl.Document.NodeChanged -= new NodeChangedHandler(Document_NodeChanged);
                appl.Document.NodeInserted -= new NodeAddRemoveHandler(Document_NodeInserted);
                appl.Document.NodeRemoved -= new NodeAddRemoveHandler(Document_NodeRemoved);
                appl.Document.NodeFreePartialLoaded -= new NodeFreePartialLoadedHandler(Document_NodeFreePartialLoaded);
                appl.Document.ReferenceChanged -= new ReferenceChangedHandler(Document_ReferenceChanged);

                appl.OnPluginControlsNeeded -= new OnPluginControlsNeededHandler(appl_OnPluginControlsNeeded);
                appl.OnTabSelecting -= new OnTabSelectingHandler(appl_OnTabSelecting);
                appl.OnTabCreating -= new OnTabCreatingHandler(appl_OnTabCreating);
                appl.DocumentReopening -= new DocumentReopeningHandler(appl_DocumentReopening);

                appl.Document.Saved -= new DocumentSavedHandler(Document_Saved);
                appl.Document.Saving -= new DocumentSavingHandler(Document_Saving);                
            }

            // Forgetting these references leaves the plug-in unusable until the host assigns
            // Application again.
            treeNodeSelected = null;
            xmlRow = null;
            progress = null;
            multiTreeView = null;
            grid = null;
            window = null;
            appl = null;
        }

        /// <summary>
        /// Per-document set-up. The name resolver is created first, because every lookup below uses
        /// its names. It then finds the terminals and log dictionaries, creates the Logger and the
        /// status panel, and subscribes to the loading window and uploader. After that it applies
        /// the forced setting, opens the minimized loading window when auto-loading is on, and
        /// connects to the publish servers when they are used.
        /// </summary>
        private void appl_DocumentOpened(Document doc)
        {
            nodeNamesResolver = new NodeNamesResolver(new DocumentProxy(doc));
            terminalsNode = XmlWithSchemaDocument.GetDictionary(appl.Document.Xml, nodeNamesResolver.terminalsNodeName);
            logDictionaryNode = XmlWithSchemaDocument.GetDictionary(appl.Document.Xml, nodeNamesResolver.logsNodeName);
            if (logDictionaryNode != null)
            {
                XmlWithSchemaDocument.GetSchemaChild(appl.Document.GetSchemaElement(logDictionaryNode), nodeNamesResolver.logNodeName);
            }
            logger = new Logger(doc) { SourceXmlFolderName = sourceXmlFolderName };
            
            MakePlugInStatusBar();

            TerminalLoading.Application = appl;
            TerminalLoading.OnMinimize += new TerminalLoading.OnMinimizeHandler(TerminalLoading_OnMinimize);
            TerminalLoading.OnClose += new TerminalLoading.OnCloseHandler(TerminalLoading_OnClose);
            TerminalLoading.OnRestore += new TerminalLoading.OnRestoreHandler(TerminalLoading_OnRestore);
            Loader.OnFileUploaded += new Loader.OnFileUploadedHandler(Loader_OnFileUploaded);
            TerminalLoading.OnPublishNeeded += new Loader.OnPublishNeededHandler(TerminalLoading_OnPublishNeeded);
            TerminalLoading.OnParametersRepackNeeded += new Loader.OnParametersRepackNeededHandler(TerminalLoading_OnParametersRepackNeeded);
            // Only the SeparatePublishFolderForTerminal forced setting is read; other forced
            // settings are ignored here. The value counts as true when Settings.IsTRUEstring
            // accepts it.
            foreach (Pair<string, Pair<string, bool>> fs in XmlWithSchemaDocument.GetForcedSettings(appl.Document.Schema))
            {
                switch (fs.First)
                {
                    case "SeparatePublishFolderForTerminal":
                        separatePublishFolderForTerminal = Settings.IsTRUEstring(fs.Second.First);
                        break;
                }
            }

            if (PublishPluginSettings.AutoLoadingOnStartup)
            {
                // Auto-loading needs a publish folder. Without one a message is shown and the
                // method returns here.
                if (string.IsNullOrEmpty(PublishPluginSettings.ConfigPublishFolder))
                {
                    MessagesGUI.DisplayImpossible(Messages.Get("ConfigPublishFolderIsEmpty"));
                    return;
                }
                TerminalLoading.ShowMinimized(appl.Document, this, Form.ActiveForm);
            }

            if (PublishPluginSettings.IsUsePublishServer)
            {
                ConnectToServers();
            }
            multiTreeView = appl.Window.GetControl(treeViewName) as XmlTree.XmlTree;
        }

        /// <summary>
        /// Per-document tear-down, mirroring appl_DocumentOpened. It detaches the loading window
        /// and uploader events, stops loading, removes the status panel, and forgets the
        /// document-bound nodes and the caption cache.
        /// </summary>
        private void appl_DocumentClosed(Document doc)//на закрытие
        {
            TerminalLoading.OnMinimize -= new TerminalLoading.OnMinimizeHandler(TerminalLoading_OnMinimize);
            TerminalLoading.OnClose -= new TerminalLoading.OnCloseHandler(TerminalLoading_OnClose);
            TerminalLoading.OnRestore -= new TerminalLoading.OnRestoreHandler(TerminalLoading_OnRestore);
            Loader.OnFileUploaded -= new Loader.OnFileUploadedHandler(Loader_OnFileUploaded);
            TerminalLoading.OnPublishNeeded -= new Loader.OnPublishNeededHandler(TerminalLoading_OnPublishNeeded);
            TerminalLoading.OnParametersRepackNeeded -= new Loader.OnParametersRepackNeededHandler(TerminalLoading_OnParametersRepackNeeded);

            appl.OnPluginControlsNeeded -= new OnPluginControlsNeededHandler(appl_OnPluginControlsNeeded);

            TerminalLoading.Stop(true);
            window.StatusBar.PanelClick -= new StatusBarPanelClickEventHandler(loadTerminal_Click);
            if (loadTerminal != null)
            {
                window.StatusBar.Panels.Remove(loadTerminal);
            }
            loadTerminal = null;
            logger = null;
            terminalsNode = null;
            logDictionaryNode = null;
            multiTreeView = null;
            treeNameElements.Clear();
            // Servers are disconnected without the force flag, and the connections stay in
            // downloadServers.
            if (PublishPluginSettings.IsUsePublishServer)
                DisconnectFromServers(false);
        }

        /// <summary>
        /// Closing is refused while any background verification or publishing runs. Otherwise the
        /// log dictionary is saved and stopProcessServerEvents is set, so later document events
        /// write no log entries.
        /// </summary>
        private void Document_Closing(DocumentClosingHandlerArgs args)//на закрытие
        {
            if (!args.Cancel)
            {
                if (currentPublishingTerminals.Count > 0 || currentVerifyingTerminals.Count > 0)
                {
                    appl.Window.PrintInfoMessage(Messages.Get("PublishingVerifyingInBackgroundInProgress_PubPlugin"), Color.Yellow, 5);
                    args.Cancel = true;
                }
                else
                {
                    if (logDictionaryNode != null)
                        appl.Document.SaveDictionary(logDictionaryNode.Name, false, false);
                    stopProcessServerEvents.Set();
                }
            }
        }

        /// <summary>
        /// Reopening is refused under the same condition as closing. When allowed, the tree control
        /// is looked up again and the caption cache is cleared.
        /// </summary>
        private bool appl_DocumentReopening(DocumentReopeningArgs args)
        {
            if (currentPublishingTerminals.Count > 0 || currentVerifyingTerminals.Count > 0)
            {
                appl.Window.PrintInfoMessage(Messages.Get("PublishingVerifyingInBackgroundInProgress_PubPlugin"), Color.Yellow, 5);
                args.Cancel = true;
                return false;
            }
            multiTreeView = appl.Window.GetControl(treeViewName) as XmlTree.XmlTree;
            treeNameElements.Clear();
            return true;
        }

        /// <summary>
        /// Pauses logging while saving; Document_Saved resets the event.
        /// </summary>
        private void Document_Saving(DocumentSavingHandlerArgs args)
        {
            stopProcessServerEvents.Set();
        }


        /// <summary>
        /// When PublishAfterSave is on, publishes the saved records that are terminals in the
        /// background, without a success message or logging, through the primary server when
        /// servers are used. LockDocumentProcessing(0) tries the lock without waiting. On success,
        /// PublishHelper is told not to lock and the lock is released at the end. On failure, the
        /// method releases the processing lock, lets PublishHelper take its own, and locks again
        /// with a timeout of 10 afterwards.
        /// </summary>
        private void Document_Saved(DocumentSavedHandlerArgs args)
        {
            if (PublishPluginSettings.PublishAfterSave)
            {
                List<CAnchor> selected = new List<CAnchor>();
                // With null records the list stays empty and PublishHelper gets no terminals.
                if (args.records != null)
                {
                    foreach (CAnchor anc in args.records)
                    {
                        XmlNodeCM node = appl.Document.GetDictionaryRecord(anc);
                        if (node != null && nodeNamesResolver.IsTerminalNode(node))
                            selected.Add(anc);
                    }
                }

                //блокируем документ, чтобы время проверки и публикации коллекции терминалов не заполнялся Undo-буфер
                bool lockTaken = appl.Document.LockDocumentProcessing(0);
                try
                {
                    if (!lockTaken)
                        appl.Document.UnlockDocumentProcessing();
                    DownloadServerConnection downloadServer;
                    // TryGetValue leaves downloadServer null when no server is connected. Only the
                    // server branches use it.
                    downloadServers.TryGetValue(PublishPluginSettings.PublishServerAddressPort, out downloadServer);
                    PublishHelper(downloadServer, selected, false, false, true, !lockTaken);
                }
                finally
                {
                    if (!lockTaken)
                        appl.Document.LockDocumentProcessing(10);
                    else
                        appl.Document.UnlockDocumentProcessing();
                }
            }
            // Logging resumes whether or not anything was published.
            stopProcessServerEvents.Reset();
        }

        /// <summary>
        /// Reloads toolbar and menu icons only when the icon-size setting changed since they were
        /// last applied.
        /// </summary>
        private void window_SettingsEdited()
        {
            if (IsToolBarBigIcon != Settings.UseBigIcons)
            {
                IsToolBarBigIcon = Settings.UseBigIcons;
                SetToolBarIcons(IsToolBarBigIcon);
                SetMenuIcons(IsToolBarBigIcon);
            }
        }

        /// <summary>
        /// Shows the plug-in's menu and toolbar only while the selected node's schema lists this
        /// assembly in its Lanlara:Plugin attribute. In the data-grid view, the current row
        /// overrides the tree selection.
        /// </summary>
        private void window_TreeNodeSelected(TreeNode treeNode, XmlNodeCM xmlNode, XmlSchemaElement selectedSchema)
        {
            if (viewType == dataGridViewName && xmlRow != null && xmlRow.XML != null)
            {
                treeNode = null;
                xmlNode = xmlRow.XML;
                selectedSchema = appl.Document.GetSchemaElement(xmlRow.XML);
            }

            if (xmlNode != null)
            {
                // The tree is taken from the selected tree node when it was not found by name.
                if (multiTreeView == null && treeNode != null)
                    multiTreeView = treeNode.TreeView as XmlTree.XmlTree;

                bool show = false;

                if (selectedSchema != null)
                {
                    string pluginName = appl.Document.GetSchemaAttributeInternal(selectedSchema, "Lanlara:Plugin", null);
                    if (pluginName != null)
                    {
                        // The Plugin schema attribute is a comma-separated list of assembly names.
                        // Only an exact, case-sensitive match with this assembly's name enables
                        // the plug-in. For example, "A,Pub" matches an assembly named Pub but not
                        // one named pub.
                        string[] pluginNames = pluginName.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string name in pluginNames)
                        {
                            if (name.Equals(Assembly.GetExecutingAssembly().GetName().Name))
                            {
                                show = true;
                                treeNodeSelected = treeNode;
                                break;
                            }
                        }
                    }

                    if (show)
                    {
                        if (!isItemInserted)
                        {
                            if (window.MainMenu.Items.Count > 0)
                            {
                                // Inserting at Count - 1 places the menu just before the last
                                // main-menu item. With an empty main menu, only the toolbar is
                                // added.
                                window.MainMenu.Items.Insert(window.MainMenu.Items.Count - 1, PlugInMenuItemTerminal);
                            }
                            MakePlugInToolBar();

                            isItemInserted = true;
                        }
                    }
                    else
                    {
                        if (isItemInserted)
                        {
                            isItemInserted = false;
                            window.MainMenu.Items.Remove(PlugInMenuItemTerminal);

                            RemovePlugInToolBar();
                            treeNodeSelected = null;
                        }
                    }

                    // While they are still unknown, the terminals and log dictionaries are looked
                    // up again on each selection, and a Logger is created once the log dictionary
                    // is found.
                    if (terminalsNode == null)
                    {
                        terminalsNode = appl.Document.Xml != null ? XmlWithSchemaDocument.GetDictionary(appl.Document.Xml, nodeNamesResolver.terminalsNodeName) : null;
                    }
                    if (logDictionaryNode == null && appl.Document.Xml != null)
                    {
                        logDictionaryNode = XmlWithSchemaDocument.GetDictionary(appl.Document.Xml, nodeNamesResolver.logsNodeName);
                        if (logDictionaryNode != null)
                        {
                            XmlWithSchemaDocument.GetSchemaChild(appl.Document.GetSchemaElement(logDictionaryNode), nodeNamesResolver.logNodeName);
                            logger = new Logger(appl.Document) { SourceXmlFolderName = sourceXmlFolderName };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Publish settings command for administrators and groups with publishing rights. After the
        /// dialog is confirmed, the server connections follow the new settings: switching servers
        /// on connects, switching them off disconnects, and keeping them on reconnects so a changed
        /// server list takes effect. When the menu and toolbar are shown, they are taken out and
        /// put back, because MakePlugInToolBar changes the buttons by mode.
        /// </summary>
        private void toolButtonTerminalParams_Click(object sender, EventArgs e)
        {
            try
            {
                if (appl.ConfigManagerSecurityInstance.IsCurrentUserInAdminGroup || appl.ConfigManagerSecurityInstance.CurrentUserGroup.CanPublish)
                {
                    if (VerifyResultDetailsEx.Instance != null && !Settings.DockableInterface)
                        VerifyResultDetailsEx.Instance.Hide();
                    using (PublishPropertiesDialog dlg = new PublishPropertiesDialog(appl))
                    {
                        bool oldIsUsePublishServer = PublishPluginSettings.IsUsePublishServer;
                        bool oldProcessDocumentChangedEventsFromServer = PublishPluginSettings.ProcessDocumentChangedEventsFromServer;
                        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            if (PublishPluginSettings.IsUsePublishServer && !oldIsUsePublishServer)
                            {
                                ConnectToServers();
                                if (isItemInserted)
                                {
                                    window.MainMenu.Items.Remove(PlugInMenuItemTerminal);

                                    RemovePlugInToolBar();

                                    if (window.MainMenu.Items.Count > 0)
                                    {
                                        window.MainMenu.Items.Insert(window.MainMenu.Items.Count - 1, PlugInMenuItemTerminal);
                                    }
                                    MakePlugInToolBar();
                                }
                            }
                            else if (!PublishPluginSettings.IsUsePublishServer && oldIsUsePublishServer)
                            {
                                // Force flag example: an old
                                // ProcessDocumentChangedEventsFromServer of true with a new value
                                // of false gives true. A new value of true gives false.
                                DisconnectFromServers(PublishPluginSettings.ProcessDocumentChangedEventsFromServer ? false : oldProcessDocumentChangedEventsFromServer);
                                if (isItemInserted)
                                {
                                    window.MainMenu.Items.Remove(PlugInMenuItemTerminal);

                                    RemovePlugInToolBar();

                                    if (window.MainMenu.Items.Count > 0)
                                    {
                                        window.MainMenu.Items.Insert(window.MainMenu.Items.Count - 1, PlugInMenuItemTerminal);
                                    }
                                    MakePlugInToolBar();
                                }
                            }
                            else if (PublishPluginSettings.IsUsePublishServer)
                            {
                                if (oldIsUsePublishServer)
                                {
                                    DisconnectFromServers(PublishPluginSettings.ProcessDocumentChangedEventsFromServer ? false : oldProcessDocumentChangedEventsFromServer);
                                    ConnectToServers();
                                    if (isItemInserted)
                                    {
                                        window.MainMenu.Items.Remove(PlugInMenuItemTerminal);

                                        RemovePlugInToolBar();

                                        if (window.MainMenu.Items.Count > 0)
                                        {
                                            window.MainMenu.Items.Insert(window.MainMenu.Items.Count - 1, PlugInMenuItemTerminal);
                                        }
                                        MakePlugInToolBar();
                                    }
                                }
                            }

                            // With the docked interface and no server, the loading window is
                            // restarted after any confirmed change.
                            if (Settings.DockableInterface && !PublishPluginSettings.IsUsePublishServer)
                                TerminalLoading.Restart();

                        }
                    }
                }
                else
                {
                    MessagesGUI.DisplayImpossible(Messages.Get("GenerateForbiddenForCurrentUser_PubPlugin"));
                }
            }
            catch (Exception ex)
            {
                appl.WriteLog(ex);
            }
        }

        private void configPublishFolderOpen_Click(object sender, EventArgs e)
        {
            // Opens the publish folder in the shell's file browser, passing an empty argument when
            // no folder is set.
            ProcessStartInfo psi = new ProcessStartInfo("explorer.exe");//открыть папку
            psi.WindowStyle = ProcessWindowStyle.Normal;
            psi.Arguments = !string.IsNullOrEmpty(PublishPluginSettings.ConfigPublishFolder) ? PublishPluginSettings.ConfigPublishFolder : "";

            // Start the process.
            Process.Start(psi);
        }

        /// <summary>
        /// Dispatches main-menu items by Name to the same handlers the toolbar and popup use. The
        /// item is passed on as sender, so its Text and Tag steer the server choice and the
        /// selection source as they do there.
        /// </summary>
        private void item_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem item = sender as ToolStripMenuItem;
            if (item != null)
            {
                switch (item.Name)
                {
                    case TerminalPublishMenuItem:
                        OnPublish(sender, e);
                        break;
                    case TerminalVerifyMenuItem:
                        OnVerify(sender, e);
                        break;
                    case TerminalUploadMenuItem:
                        OnUpload(sender, e);
                        break;
                    case TerminalPublishParamsMenuItem:
                        toolButtonTerminalParams_Click(sender, e);
                        break;
                    case TerminalGenerateMenuItem:
                        OnGenerate(sender, e);
                        break;
                    default:
                        break;

                }
            }
        }

        /// <summary>
        /// With the docked interface, creates the loading window and the results details window
        /// hidden, and hands their controls to the host. Otherwise args is left unchanged.
        /// </summary>
        private void appl_OnPluginControlsNeeded(PluginControlsArgs args)
        {
            if (Settings.DockableInterface)
            {
                List<Control> controls = new List<Control>();
                TerminalLoading.Show(appl.Document, this, Form.ActiveForm, null);
                TerminalLoading.Instance.Visible = false;
                controls.Add(TerminalLoading.Instance.GetControl());
                VerifyResultDetailsEx.Show(appl, null, Form.ActiveForm, true);
                VerifyResultDetailsEx.Instance.Visible = false;
                controls.Add(VerifyResultDetailsEx.Instance.GetControl());
                if (controls.Count>0)
                    args.Controls = controls.ToArray();
            }
        }

        /// <summary>
        /// Adds the plug-in's commands to the tree's context menu when the selected schema lists
        /// this assembly. A terminal gets verify, publish, generate and, when the interface is not
        /// docked, upload. The terminals container gets verify and, when the interface is not
        /// docked, upload. Each item's Tag is the sending tree, which the handlers compare with
        /// multiTreeView to read the selection from the tree even in data-grid view.
        /// </summary>
        private void window_TreePopupMenuCreating(object sender, ContextMenuStrip popupMenu, XmlNodeCM selectedNode, XmlSchemaElement selectedSchema)
        {
            string pluginName = appl.Document.GetSchemaAttributeInternal(selectedSchema, "Lanlara:Plugin", null);
            if (pluginName != null)
            {
                Size size = (Settings.UseBigIcons) ? new Size(32, 32) : new Size(16, 16);
                string[] pluginNames = pluginName.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string name in pluginNames)
                {
                    if (name.Equals(Assembly.GetExecutingAssembly().GetName().Name))
                    {
                        popupMenu.Items.Add(new ToolStripSeparator());
                        if (nodeNamesResolver.IsTerminalNode(selectedNode))
                        {
                            ToolStripMenuItem itemVerify = new ToolStripMenuItem(Messages.Get("MenuTerminalVerify"), null, new EventHandler(OnVerify));
                            // With servers, the item gets one sub-item per additional server,
                            // whose text is the server address. The handlers look that text up in
                            // downloadServers, so clicking a sub-item sends the request to that
                            // server.
                            if (PublishPluginSettings.IsUsePublishServer)
                                AddDownloadServersToContextMenu(itemVerify, new EventHandler(OnVerify));
                            itemVerify.Tag = sender;
                            itemVerify.Image = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.проверить текущие настройки.ico", size);
                            popupMenu.Items.Add(itemVerify);

                            ToolStripMenuItem itemPublish = new ToolStripMenuItem(Messages.Get("MenuTerminalPublish"), null, new EventHandler(OnPublish));
                            if (PublishPluginSettings.IsUsePublishServer)
                                AddDownloadServersToContextMenu(itemPublish, new EventHandler(OnPublish));
                            itemPublish.Tag = sender;
                            itemPublish.Image = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.опубликовать.ico", size);
                            popupMenu.Items.Add(itemPublish);

                            ToolStripMenuItem itemGenerate;
                            if (PublishPluginSettings.IsUsePublishServer)
                            {
                                // With servers, generate becomes a sub-menu holding the server
                                // entry, with its per-server sub-items, and an entry that
                                // generates locally through OnGenerateForceLocal.
                                itemGenerate = new ToolStripMenuItem(Messages.Get("MenuTerminalGenerate_PubPlugIn"), null);
                                ToolStripMenuItem itemGenerateServer = new ToolStripMenuItem(Messages.Get("MenuTerminalGenerateServer_PubPlugIn"), ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.генерация файлов.ico", size), new EventHandler(OnGenerate));
                                AddDownloadServersToContextMenu(itemGenerateServer, new EventHandler(OnGenerate));
                                itemGenerate.DropDownItems.Add(itemGenerateServer);
                                itemGenerate.DropDownItems.Add(new ToolStripMenuItem(Messages.Get("MenuTerminalGenerateLocal_PubPlugIn"), ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.генерация файлов.ico", size), new EventHandler(OnGenerateForceLocal)));
                            }
                            else
                            {
                                itemGenerate = new ToolStripMenuItem(Messages.Get("MenuTerminalGenerate_PubPlugIn"), null, new EventHandler(OnGenerate));
                            }
                            itemGenerate.Tag = sender;
                            itemGenerate.Image = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.генерация файлов.ico", size);
                            popupMenu.Items.Add(itemGenerate);

                            if (Settings.DockableInterface)
                                return;

                            // Upload reads the tree selection only without servers. With servers,
                            // the item is relabelled and given a different icon.
                            ToolStripMenuItem itemUpload = new ToolStripMenuItem(
                                PublishPluginSettings.IsUsePublishServer ? GetMessage("MenuTerminalUploadServer_PubPlugIn") : GetMessage("MenuTerminalUpload_PubPlugIn"),
                                null, new EventHandler(OnUpload));
                            itemUpload.Tag = sender;
                            itemUpload.Image = PublishPluginSettings.IsUsePublishServer ?
                                ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.сообщение.ico", size)
                                : ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.загрузить в терминал.ico", size);
                            popupMenu.Items.Add(itemUpload);
                            return;
                        }
                        else if (nodeNamesResolver.IsTerminalsNode(selectedNode))
                        {
                            ToolStripMenuItem itemVerify = new ToolStripMenuItem(Messages.Get("MenuTerminalVerify"), null, new EventHandler(OnVerify));
                            itemVerify.Tag = sender;
                            itemVerify.Image = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.проверить текущие настройки.ico", size);
                            popupMenu.Items.Add(itemVerify);

                            if (Settings.DockableInterface)
                                return;

                            ToolStripMenuItem itemUpload = new ToolStripMenuItem(Messages.Get("MenuTerminalUpload"), null, new EventHandler(OnUpload));
                            itemUpload.Tag = sender;
                            itemUpload.Image = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.загрузить в терминал.ico", size);
                            popupMenu.Items.Add(itemUpload);
                            return;
                        }
                        return;
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Verify command from the menu, toolbar or popup. The server is looked up by the clicked
        /// item's text, so a server sub-item picks that server and any other item falls back to the
        /// primary server. For example, a sub-item with text host:9000 uses that connection when it
        /// exists. Without the docked interface, the results details window is hidden first.
        /// </summary>
        private void OnVerify(object sender, EventArgs e)
        {
            try
            {
                if (VerifyResultDetailsEx.Instance != null && !Settings.DockableInterface)
                    VerifyResultDetailsEx.Instance.Hide();
                // Toolbar split buttons are not ToolStripMenuItem, so item is null for them and
                // the primary server is used.
                ToolStripMenuItem item = sender as ToolStripMenuItem;
                DownloadServerConnection downloadServer;
                if (!downloadServers.TryGetValue(item != null ? item.Text : PublishPluginSettings.PublishServerAddressPort, out downloadServer))
                    downloadServers.TryGetValue(PublishPluginSettings.PublishServerAddressPort, out downloadServer);
                // item.Tag equals multiTreeView only for popup items created from the tree, which
                // forces reading the tree selection.
                VerifyTerminals(downloadServer, item != null && item.Tag == multiTreeView);
                appl.Window.Refresh();
            }
            catch (Exception ex)
            {
                MessagesGUI.DisplayError(ex);
                appl.WriteLog(ex);
            }
        }

        /// <summary>
        /// Publish command for administrators or groups allowed to publish. It uses the same server
        /// and selection rules as OnVerify, and publishes in the background with logging and a
        /// success message.
        /// </summary>
        private void OnPublish(object sender, EventArgs e)
        {
            try
            {
                if (appl.ConfigManagerSecurityInstance.IsCurrentUserInAdminGroup || appl.ConfigManagerSecurityInstance.CurrentUserGroup.CanPublish)
                {
                    if (VerifyResultDetailsEx.Instance != null && !Settings.DockableInterface)
                        VerifyResultDetailsEx.Instance.Hide();
                    ToolStripMenuItem item = sender as ToolStripMenuItem;
                    DownloadServerConnection downloadServer;
                    if (!downloadServers.TryGetValue(item != null ? item.Text : PublishPluginSettings.PublishServerAddressPort, out downloadServer))
                        downloadServers.TryGetValue(PublishPluginSettings.PublishServerAddressPort, out downloadServer);

                    Publish(downloadServer, item != null && item.Tag == multiTreeView, true, true, true);
                    appl.Window.Refresh();
                }
                else
                {
                    MessagesGUI.DisplayImpossible(Messages.Get("PublishingForbiddenForCurrentUser_PubPlugin"));
                }
            }
            catch (Exception ex)
            {
                MessagesGUI.DisplayError(ex);
                appl.WriteLog(ex);
            }
        }

        /// <summary>
        /// Publishes every record of the terminals dictionary read from the database, through the
        /// primary server when servers are used.
        /// </summary>
        private void OnPublishAll(object sender, EventArgs e)
        {
            try
            {
                if (appl.ConfigManagerSecurityInstance.IsCurrentUserInAdminGroup || appl.ConfigManagerSecurityInstance.CurrentUserGroup.CanPublish)
                {
                    DownloadServerConnection downloadServer;
                    downloadServers.TryGetValue(PublishPluginSettings.PublishServerAddressPort, out downloadServer);
                    PublishAll(downloadServer, true, true, true);
                    appl.Window.Refresh();
                }
                else
                {
                    MessagesGUI.DisplayImpossible(Messages.Get("PublishingForbiddenForCurrentUser_PubPlugin"));
                }
            }
            catch (Exception ex)
            {
                MessagesGUI.DisplayError(ex);
                appl.WriteLog(ex);
            }
        }

        /// <summary>
        /// Upload command. It opens the loading window for the selection, reading the tree when the
        /// item came from the tree popup.
        /// </summary>
        private void OnUpload(object sender, EventArgs e)
        {
            try
            {
                if (VerifyResultDetailsEx.Instance != null && !Settings.DockableInterface)
                    VerifyResultDetailsEx.Instance.Hide();
                ToolStripMenuItem item = sender as ToolStripMenuItem;
                LoadingTerminals(item != null && item.Tag == multiTreeView);
            }
            catch (Exception ex)
            {
                MessagesGUI.DisplayError(ex);
                appl.WriteLog(ex);
            }
        }

        /// <summary>
        /// Generate command for administrators or groups allowed to publish. Locally, the outcome
        /// is logged and shown for 60 seconds in green or red. With servers, only a successful
        /// request is reported, as queued on the server.
        /// </summary>
        private void OnGenerate(object sender, EventArgs e)
        {
            try
            {
                if (appl.ConfigManagerSecurityInstance.IsCurrentUserInAdminGroup || appl.ConfigManagerSecurityInstance.CurrentUserGroup.CanPublish)
                {
                    if (VerifyResultDetailsEx.Instance != null && !Settings.DockableInterface)
                        VerifyResultDetailsEx.Instance.Hide();
                    ToolStripMenuItem item = sender as ToolStripMenuItem;
                    DownloadServerConnection downloadServer;
                    if (!downloadServers.TryGetValue(item != null ? item.Text : PublishPluginSettings.PublishServerAddressPort, out downloadServer))
                        downloadServers.TryGetValue(PublishPluginSettings.PublishServerAddressPort, out downloadServer);
                    bool ok = Generate(downloadServer, item != null && item.Tag == multiTreeView);
                    if (!PublishPluginSettings.IsUsePublishServer)
                    {
                        string logString = string.Format("{0}: {1}", Messages.Get("MenuTerminalGenerate_PubPlugIn"), ok ? Messages.Get("Successful") : Messages.Get("Failed"));
                        appl.WriteLog(logString);
                        appl.Window.PrintInfoMessage(logString, ok ? Color.Green : Color.Red, 60);
                        appl.Window.Refresh();
                    }
                    else
                    {
                        if (ok)
                        {
                            string logString = Messages.Get("GenerateEnqueueOnServer");
                            appl.WriteLog(logString);
                            appl.Window.PrintInfoMessage(logString, Color.Yellow, 5);
                        }
                    }
                }
                else
                {
                    MessagesGUI.DisplayImpossible(Messages.Get("GenerateForbiddenForCurrentUser_PubPlugin"));
                }
            }
            catch (Exception ex)
            {
                MessagesGUI.DisplayError(ex);
                appl.WriteLog(ex);
            }
        }

        /// <summary>
        /// Runs OnGenerate with the server setting switched off, so Generate takes the local path.
        /// The old value is restored in finally.
        /// </summary>
        private void OnGenerateForceLocal(object sender, EventArgs e)
        {
            bool oldIsUsePublishServer = PublishPluginSettings.IsUsePublishServer;
            try
            {
                PublishPluginSettings.IsUsePublishServer = false;
                OnGenerate(sender, e);
            }
            finally
            {
                PublishPluginSettings.IsUsePublishServer = oldIsUsePublishServer;
            }
        }

        /// <summary>
        /// Remembers the selected row and its grid, then passes the selection on to
        /// window_TreeNodeSelected, so the menu and toolbar follow rows as they follow tree nodes.
        /// Rows without XML are ignored.
        /// </summary>
        private void window_RowSelected(System.Data.DataRow row, XmlNodeCM xmlNode, XmlSchemaElement selectedSchema)
        {
            xmlRow = row as XmlDataGrid.XmlDataRow;
            if (xmlRow != null && xmlRow.XML != null)
            {
                grid = ((XmlDataGrid.XmlDataTable)xmlRow.Table).Grid;
                window_TreeNodeSelected(treeNodeSelected, xmlRow.XML, appl.Document.GetSchemaElement(xmlRow.XML));
            }
        }

        /// <summary>
        /// Stores the view type in lower case and forgets the current row, so the tree selection
        /// applies again.
        /// </summary>
        private void window_ViewTypeChanged(string mode)
        {
            viewType = mode.ToLower();
            xmlRow = null;
        }

        /// <summary>
        /// After a refresh, logging resumes, the tree is looked up again and the caption cache is
        /// cleared.
        /// </summary>
        private void window_DocumentRefreshed()
        {
            stopProcessServerEvents.Reset();
            multiTreeView = appl.Window.GetControl(treeViewName) as XmlTree.XmlTree;
            treeNameElements.Clear();
        }

        private void window_DocumentRefreshing()
        {
            stopProcessServerEvents.Set();
        }

        /// <summary>
        /// Tab switching and tab creation are refused while background verification or publishing
        /// runs, under the same check as closing.
        /// </summary>
        private bool appl_OnTabSelecting(TabSelectingArgs args)
        {
            if (currentPublishingTerminals.Count > 0 || currentVerifyingTerminals.Count > 0)
            {
                appl.Window.PrintInfoMessage(Messages.Get("PublishingVerifyingInBackgroundInProgress_PubPlugin"), Color.Yellow, 5);
                args.Cancel = true;
                return false;
            }
            return true;
        }

        private bool appl_OnTabCreating(TabCreatingArgs args)
        {
            if (currentPublishingTerminals.Count > 0 || currentVerifyingTerminals.Count > 0)
            {
                appl.Window.PrintInfoMessage(Messages.Get("PublishingVerifyingInBackgroundInProgress_PubPlugin"), Color.Yellow, 5);
                args.Cancel = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Default width of a split button's drop-down arrow, taken from the verify button when it
        /// is first built. MakePlugInToolBar sets the width to 0 when there are no additional
        /// servers and restores this value otherwise.
        /// </summary>
        private static int defaultDropDownButtonWidth = -1;

        /// <summary>
        /// Builds the toolbar items once, adapts them to the current server mode, then inserts them
        /// into the host toolbar. With servers, verify and publish get per-server drop-down
        /// entries, and generate becomes a split button with a local option. Without servers, the
        /// server entries are removed and generate goes back to a plain button. Replacing the
        /// generate item moves it to the end of toolBarsElements.
        /// </summary>
        private void MakePlugInToolBar()
        {
            IsToolBarBigIcon = Settings.UseBigIcons;

            if (toolBarsElements.Count == 0)
            {
                toolBarsElements.Add(new ToolStripSeparator());
                ToolStripSplitButton button = new ToolStripSplitButton
                {
                    Name = BUTTON_TERMINAL_PARAMS,
                    Size = new System.Drawing.Size(23, 22),
                    ImageScaling = ToolStripItemImageScaling.None,
                    ToolTipText = GetMessage("ToolbarTipPublishParams_PubPlugIn")
                };
                button.ButtonClick += new EventHandler(toolButtonTerminalParams_Click);
                toolBarsElements.Add(button);

                ToolStripMenuItem menuPublishParamsOpenPublishFolder = new ToolStripMenuItem { Text = Messages.Get("DialogPropertiesConfigPublishFolder_PlugIn"), Name = BUTTON_OPEN_PUBLISH_FOLDER, Image = ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.папка2.ico").ToBitmap() };
                menuPublishParamsOpenPublishFolder.Click += new System.EventHandler(this.configPublishFolderOpen_Click);
                button.DropDownItems.Add(menuPublishParamsOpenPublishFolder);

                ToolStripSplitButton buttonVerify = new ToolStripSplitButton
                {
                    Name = BUTTON_TERMINAL_VERIFY,
                    Size = new System.Drawing.Size(23, 22),
                    ImageScaling = ToolStripItemImageScaling.None,
                    ToolTipText = GetMessage("ToolbarTipVerify_PubPlugIn")
                };
                buttonVerify.ButtonClick += new EventHandler(OnVerify);
                toolBarsElements.Add(buttonVerify);

                defaultDropDownButtonWidth = buttonVerify.DropDownButtonWidth;

                // Upload is built only for the undocked interface. The other buttons are built in
                // both cases.
                if (!Settings.DockableInterface)
                {
                    ToolStripButton buttonUpload = new ToolStripButton
                    {
                        Name = BUTTON_TERMINAL_UPLOAD,
                        Size = new System.Drawing.Size(23, 22),
                        ImageScaling = ToolStripItemImageScaling.None,
                        ToolTipText = PublishPluginSettings.IsUsePublishServer ? GetMessage("ToolbarTipUploadServer_PubPlugIn") : GetMessage("ToolbarTipUpload_PubPlugIn")
                    };
                    buttonUpload.Click += new EventHandler(OnUpload);
                    toolBarsElements.Add(buttonUpload);
                }

                ToolStripSplitButton buttonPublish = new ToolStripSplitButton
                {
                    Name = BUTTON_TERMINAL_PUBLISH,
                    Size = new System.Drawing.Size(23, 22),
                    ImageScaling = ToolStripItemImageScaling.None,
                    ToolTipText = GetMessage("ToolbarTipPublish_PubPlugIn")
                };
                buttonPublish.ButtonClick += new EventHandler(OnPublish);
                toolBarsElements.Add(buttonPublish);

                ToolStripMenuItem menuPublish = new ToolStripMenuItem { Text = Messages.Get("ToolbarTipPublishAll_PubPlugIn"), Name = BUTTON_PUBLISH_ALL, Image = ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.генерация файлов.ico").ToBitmap() } ;
                menuPublish.Click += new System.EventHandler(this.OnPublishAll);
                buttonPublish.DropDownItems.Add(menuPublish);

                ToolStripButton buttonGenerate = new ToolStripButton
                {
                    Name = BUTTON_TERMINAL_GENERATE,
                    Size = new System.Drawing.Size(23, 22),
                    ImageScaling = ToolStripItemImageScaling.None,
                    ToolTipText = GetMessage("ToolbarTipGenerate_PubPlugIn")
                };
                buttonGenerate.Click += new EventHandler(OnGenerate);
                toolBarsElements.Add(buttonGenerate);
            }
            if (PublishPluginSettings.IsUsePublishServer)
            {
                ToolStripSplitButton button = (ToolStripSplitButton)toolBarsElements.First(tbe => tbe.Name == BUTTON_TERMINAL_VERIFY && tbe is ToolStripSplitButton);
                AddDownloadServersToStripMenu(button, new EventHandler(OnVerify));
                // Example: with no additional servers the verify arrow width is 0, and with one it
                // is the default. The publish button keeps its arrow because it always has the
                // publish-all entry.
                button.DropDownButtonWidth = PublishPluginSettings.AdditionalDownloadServers.Count > 0 ? defaultDropDownButtonWidth : 0;
                button = (ToolStripSplitButton)toolBarsElements.First(tbe => tbe.Name == BUTTON_TERMINAL_PUBLISH && tbe is ToolStripSplitButton);
                AddDownloadServersToStripMenu(button, new EventHandler(OnPublish));
                // The swap happens only while the generate item is still of the other type, so
                // repeated calls in the same mode leave it as it is.
                if (toolBarsElements.Any(tbe => tbe.Name == BUTTON_TERMINAL_GENERATE && tbe is ToolStripButton))
                {
                    ToolStripItem buttonGenerate = toolBarsElements.First(tbe => tbe.Name == BUTTON_TERMINAL_GENERATE && tbe is ToolStripButton);
                    toolBarsElements.Remove(buttonGenerate);

                    ToolStripSplitButton buttonGenerateServer = new ToolStripSplitButton
                    {
                        Name = BUTTON_TERMINAL_GENERATE,
                        Size = new System.Drawing.Size(23, 22),
                        ImageScaling = ToolStripItemImageScaling.None,
                        ToolTipText = GetMessage("ToolbarTipGenerate_PubPlugIn")
                    };
                    buttonGenerateServer.ButtonClick += new EventHandler(OnGenerate);
                    toolBarsElements.Add(buttonGenerateServer);

                    AddDownloadServersToStripMenu(buttonGenerateServer, new EventHandler(OnGenerate));

                    ToolStripMenuItem menuGenerateLocally = new ToolStripMenuItem { Text = Messages.Get("ToolbarTipGenerateLocal_PubPlugIn"), Name = BUTTON_GENERATE_LOCAL, Image = ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.генерация файлов.ico").ToBitmap() };
                    menuGenerateLocally.Click += new EventHandler(OnGenerateForceLocal);
                    buttonGenerateServer.DropDownItems.Add(menuGenerateLocally);
                }
            }
            else
            {
                ToolStripSplitButton button = (ToolStripSplitButton)toolBarsElements.First(tbe => tbe.Name == BUTTON_TERMINAL_VERIFY && tbe is ToolStripSplitButton);
                RemoveDownloadServersFromStripMenu(button);
                button.DropDownButtonWidth = 0;
                button = (ToolStripSplitButton)toolBarsElements.First(tbe => tbe.Name == BUTTON_TERMINAL_PUBLISH && tbe is ToolStripSplitButton);
                RemoveDownloadServersFromStripMenu(button);

                if (toolBarsElements.Any(tbe => tbe.Name == BUTTON_TERMINAL_GENERATE && tbe is ToolStripSplitButton))
                {
                    ToolStripItem buttonGenerate = toolBarsElements.First(tbe => tbe.Name == BUTTON_TERMINAL_GENERATE && tbe is ToolStripSplitButton);
                    toolBarsElements.Remove(buttonGenerate);

                    ToolStripButton buttonGenerateLocally = new ToolStripButton
                    {
                        Name = BUTTON_TERMINAL_GENERATE,
                        Size = new System.Drawing.Size(23, 22),
                        ImageScaling = ToolStripItemImageScaling.None,
                        ToolTipText = GetMessage("ToolbarTipGenerate_PubPlugIn")
                    };
                    buttonGenerateLocally.Click += new EventHandler(OnGenerate);
                    toolBarsElements.Add(buttonGenerateLocally);
                }
            }

            SetToolBarIcons(IsToolBarBigIcon);
            SetMenuIcons(IsToolBarBigIcon);

            //ищем последний разделитель на панели инструментов
            int i = window.ToolBar.Items.Count - 1;
            for (; i >= 0; i--)
            {
                if (window.ToolBar.Items[i] is ToolStripSeparator)
                    break;
            }

            // Example: a toolbar [A, |, B, |, C] has its last separator at index 3. The plug-in
            // items are inserted from index 3 on, ending up between B and that separator. With no
            // separator, or only one at index 0, they are appended at the end.
            if (i > 0)
            {
                foreach (ToolStripItem tbe in toolBarsElements)
                {
                    window.ToolBar.Items.Insert(i++, tbe);
                }
            }
            else
            {
                window.ToolBar.Items.AddRange(toolBarsElements.ToArray());
            }
        }

        /// <summary>
        /// Adds one entry per additional server to a split button's drop-down, skipping servers
        /// whose address already has an entry. Existing items are taken out first and appended back
        /// afterwards, so server entries come first. For example, [Publish all] becomes [host:9000,
        /// Publish all], and a second call leaves it unchanged.
        /// </summary>
        private void AddDownloadServersToStripMenu(ToolStripSplitButton button, EventHandler eventHandler)
        {
            ToolStripItem[] tsi = null;
            if (button.DropDownItems.Count > 0)
            {
                tsi = new ToolStripItem[button.DropDownItems.Count];
                button.DropDownItems.CopyTo(tsi, 0);
                button.DropDownItems.Clear();
            }

            foreach (var server in PublishPluginSettings.AdditionalDownloadServers)
            {
                var serverExists = false;
                if (tsi != null)
                    foreach (var item in tsi)
                    {
                        if (item.Text == server.PublishServerAddressPort)
                        {
                            serverExists = true;
                            break;
                        }
                    }
                if (!serverExists)
                {
                    ToolStripMenuItem additionalMenuIem = new ToolStripMenuItem { Text = server.PublishServerAddressPort, Name = server.PublishServerAddressPort, Image = ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.коммуникационные провайдеры.ico").ToBitmap() };
                    additionalMenuIem.Click += eventHandler;
                    button.DropDownItems.Add(additionalMenuIem);
                }
            }

            if (tsi != null)
                button.DropDownItems.AddRange(tsi);
        }

        /// <summary>
        /// Context-menu variant. The popup items are built afresh each time, so every additional
        /// server is added without a duplicate check.
        /// </summary>
        private void AddDownloadServersToContextMenu(ToolStripMenuItem menuItem, EventHandler eventHandler)
        {
            foreach (var server in PublishPluginSettings.AdditionalDownloadServers)
            {
                ToolStripMenuItem additionalMenuIem = new ToolStripMenuItem { Text = server.PublishServerAddressPort, Name = server.PublishServerAddressPort, Image = ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.коммуникационные провайдеры.ico").ToBitmap() };
                additionalMenuIem.Click += eventHandler;
                menuItem.DropDownItems.Add(additionalMenuIem);
            }
        }

        /// <summary>
        /// Removes drop-down entries whose text is a key of downloadServers. The index steps back
        /// after each removal, so the item that moved into that place is checked too.
        /// </summary>
        private void RemoveDownloadServersFromStripMenu(ToolStripSplitButton button)
        {
            for (int i = 0; i < button.DropDownItems.Count; ++i )
                if (downloadServers.ContainsKey(button.DropDownItems[i].Text))
                {
                    button.DropDownItems.RemoveAt(i);
                    --i;
                }
        }

        /// <summary>
        /// Assigns 32- or 16-pixel images by item name. A plain button and a split button are
        /// different types, so each item is handled by one of the two switches at most. The upload
        /// button also gets its tooltip, which depends on server mode.
        /// </summary>
        private void SetToolBarIcons(bool bigIcon)
        {
            Size size = (bigIcon) ? new Size(32, 32) : new Size(16, 16);
            foreach (ToolStripItem tbe in toolBarsElements)
            {
                ToolStripButton tb = tbe as ToolStripButton;
                if (tb != null)
                {
                    switch (tb.Name)
                    {
                        case BUTTON_TERMINAL_VERIFY:
                            tb.Image = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.проверить текущие настройки.ico", size);
                            break;

                        case BUTTON_TERMINAL_UPLOAD:
                            tb.ToolTipText = PublishPluginSettings.IsUsePublishServer ? GetMessage("ToolbarTipUploadServer_PubPlugIn") : GetMessage("ToolbarTipUpload_PubPlugIn");
                            tb.Image = PublishPluginSettings.IsUsePublishServer ?
                                ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.сообщение.ico", size)
                                : ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.загрузить в терминал.ico", size);
                            break;
                        case BUTTON_TERMINAL_PARAMS:
                            tb.Image = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.параметры публикации.ico", size);
                            break;
                        case BUTTON_TERMINAL_GENERATE:
                            tb.Image = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.генерация файлов.ico", size);
                            break;
                        default:
                            break;
                    }
                }
                ToolStripSplitButton tsb = tbe as ToolStripSplitButton;
                if (tsb != null)
                {
                    switch (tsb.Name)
                    {
                        case BUTTON_TERMINAL_VERIFY:
                            tsb.Image = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.проверить текущие настройки.ico", size);
                            break;
                        case BUTTON_TERMINAL_PUBLISH:
                            tsb.Image = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.опубликовать.ico", size);
                            break;
                        case BUTTON_TERMINAL_PARAMS:
                            tsb.Image = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.параметры публикации.ico", size);
                            break;
                        case BUTTON_TERMINAL_GENERATE:
                            tsb.Image = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.генерация файлов.ico", size);
                            break;
                        default:
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Removes the plug-in's items from the host toolbar without disposing them, so
        /// MakePlugInToolBar can insert the same items again.
        /// </summary>
        private void RemovePlugInToolBar()
        {
            if (window != null && window.ToolBar != null && toolBarsElements != null)
            {
                foreach (ToolStripItem item in toolBarsElements)
                {
                    if (window.ToolBar.Items.Contains(item))
                    {
                        window.ToolBar.Items.Remove(item);
                    }
                }
            }
        }
        /// <summary>
        /// Builds the plug-in menu's drop-down in this order: publish, generate, verify, upload
        /// (only when the interface is not docked), a separator, and publish parameters. Publish,
        /// verify, upload and generate have the Ctrl+Alt shortcuts P, T, U and G. Every menu item
        /// is routed through item_Click.
        /// </summary>
        private void MakeTerminalMenu()
        {
            ToolStripMenuItem PlugInMenuItemTerminalSaveMenu = new ToolStripMenuItem { Name = TerminalPublishMenuItem, ShortcutKeys = Keys.Control | Keys.Alt | Keys.P, Text = GetMessage("MenuTerminalPublish_PubPlugIn") };
            ToolStripMenuItem PlugInMenuItemTerminalVerifyMenu = new ToolStripMenuItem { Name = TerminalVerifyMenuItem, ShortcutKeys = Keys.Control | Keys.Alt | Keys.T, Text = GetMessage("MenuTerminalVerify_PubPlugIn") };
            ToolStripMenuItem PlugInMenuItemTerminalUploadMenu = null;
            if (!Settings.DockableInterface)
            {
                PlugInMenuItemTerminalUploadMenu = new ToolStripMenuItem { Name = TerminalUploadMenuItem, ShortcutKeys = Keys.Control | Keys.Alt | Keys.U, Text = PublishPluginSettings.IsUsePublishServer ? GetMessage("MenuTerminalUploadServer_PubPlugIn") : GetMessage("MenuTerminalUpload_PubPlugIn") };
            }
            ToolStripMenuItem PlugInMenuItemTerminalParamsMenu = new ToolStripMenuItem { Name = TerminalPublishParamsMenuItem, Text = GetMessage("MenuTerminalPublishParams_PubPlugIn") };
            ToolStripMenuItem PlugInMenuItemTerminalGenerateMenu = new ToolStripMenuItem { Name = TerminalGenerateMenuItem, ShortcutKeys = Keys.Control | Keys.Alt | Keys.G, Text = GetMessage("MenuTerminalGenerate_PubPlugIn") };

            List<ToolStripItem> menus = new List<ToolStripItem>();
            menus.Add(PlugInMenuItemTerminalSaveMenu);
            menus.Add(PlugInMenuItemTerminalGenerateMenu);
            menus.Add(PlugInMenuItemTerminalVerifyMenu);
            if (!Settings.DockableInterface)
                menus.Add(PlugInMenuItemTerminalUploadMenu);
            if (menus.Count>0)
                menus.Add(new ToolStripSeparator());
            menus.Add(PlugInMenuItemTerminalParamsMenu);

            ToolStripItem[] menuItems = menus.ToArray();

            foreach (ToolStripItem item in menuItems)
            {
                if (item is ToolStripMenuItem)
                {
                    item.Size = new System.Drawing.Size(220, 22);
                    item.Click += new EventHandler(item_Click);
                }
            }

            if (PlugInMenuItemTerminal != null)
            {
                PlugInMenuItemTerminal.DropDownItems.AddRange(menuItems);
            }
        }

        /// <summary>
        /// Adds the loading-window panel to the status bar once per document. With more than three
        /// panels it goes before the last three; for example, with 5 panels it is inserted at index
        /// 2. Otherwise it is appended.
        /// </summary>
        private void MakePlugInStatusBar()
        {            
            IsToolBarBigIcon = Settings.UseBigIcons;
            if (loadTerminal == null)
            {
                loadTerminal = new NStatusBarPanel
                {
                    Name = "loadTerminal",
                    AutoSize = StatusBarPanelAutoSize.Contents
                };
                window.StatusBar.PanelClick += new StatusBarPanelClickEventHandler(loadTerminal_Click);
                if (window.StatusBar.Panels.Count > 3)
                {
                    window.StatusBar.Panels.Insert(window.StatusBar.Panels.Count - 3, loadTerminal);
                }
                else
                {
                    window.StatusBar.Panels.Add(loadTerminal);
                }
            }
        }

        /// <summary>
        /// Applies 32- or 16-pixel icons to the plug-in menu's items by name. The separator is
        /// skipped because it is not a menu item.
        /// </summary>
        private void SetMenuIcons(bool bigIcon)
        {
            Size size = (bigIcon) ? new Size(32, 32) : new Size(16, 16);
            foreach (ToolStripItem item in PlugInMenuItemTerminal.DropDownItems)
            {
                ToolStripMenuItem menuItem = item as ToolStripMenuItem;
                if (menuItem != null)
                {
                    switch (menuItem.Name)
                    {
                        case TerminalPublishMenuItem:
                            menuItem.Image = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.опубликовать.ico", size);
                            break;
                        case TerminalVerifyMenuItem:
                            menuItem.Image = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.проверить текущие настройки.ico", size);
                            break;
                        case TerminalUploadMenuItem:
                            menuItem.Image = PublishPluginSettings.IsUsePublishServer ?
                                ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.сообщение.ico", size)
                                : ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.загрузить в терминал.ico", size);
                            break;
                        case TerminalPublishParamsMenuItem:
                            menuItem.Image = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.параметры публикации.ico", size);
                            break;
                        case TerminalGenerateMenuItem:
                            menuItem.Image = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.генерация файлов.ico", size);
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a localized text through the host. It returns "(NoName)" when there is no host
        /// yet or the lookup throws, so menu building does not fail on a missing text.
        /// </summary>
        private string GetMessage(string DictionaryMessage)
        {
            if (appl != null)
            {
                try
                {
                    return appl.GetMessage(DictionaryMessage);
                }
                catch
                {
                    return "(NoName)";
                }
            }
            else
            {
                return "(NoName)";
            }
        }

        /// <summary>
        /// Turns the current selection into record anchors of terminals whose schema lists this
        /// assembly. The tree selection is used in grid view or when forced; otherwise the selected
        /// data-grid rows are used. Non-terminal nodes are skipped. The list is empty when nothing
        /// qualifies, and also in data-grid view when no grid is known.
        /// </summary>
        private List<CAnchor> GetSelectedTerminals(bool forceXmlGrid)
        {
            List<CAnchor> selected = new List<CAnchor>();
            if (viewType == xmlGridViewName || forceXmlGrid)
            {
                foreach (XmlTree.XmlTreeNode xmlTreeNode in multiTreeView.SelectedNodes)
                {
                    // Each node's own schema is checked, so nodes of other plug-ins selected
                    // alongside are ignored.
                    string pluginName = appl.Document.GetSchemaAttributeInternal(appl.Document.GetSchemaElement(xmlTreeNode.XML), "Lanlara:Plugin", null);
                    if (pluginName != null)
                    {
                        string[] pluginNames = pluginName.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string name in pluginNames)
                        {
                            if (name.Equals(Assembly.GetExecutingAssembly().GetName().Name))
                            {
                                if (!nodeNamesResolver.IsTerminalNode(xmlTreeNode.XML))
                                    break;
                                selected.Add(XmlWithSchemaDocument.GetRecordAnchor(xmlTreeNode.XML, true));
                                break;
                            }
                        }
                    }
                }
            }
            else if (viewType == dataGridViewName)
            {
                if (grid != null)
                {
                    for (int i = 0; i < grid.SelectedRows.Count; ++i)
                    {
                        XmlDataGrid.XmlDataRow xmlRow = ((DataView)grid.View)[grid.SelectedRows[i]].Row as XmlDataGrid.XmlDataRow;
                        if (xmlRow != null)
                        {
                            string pluginName = appl.Document.GetSchemaAttributeInternal(appl.Document.GetSchemaElement(xmlRow.XML), "Lanlara:Plugin", null);
                            if (pluginName != null)
                            {
                                string[] pluginNames = pluginName.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (string name in pluginNames)
                                {
                                    if (name.Equals(Assembly.GetExecutingAssembly().GetName().Name))
                                    {
                                        // View row 0 is the data grid's filter row (its XML is null), never a terminal.
                                        if (grid.SelectedRows[i] == 0 || !nodeNamesResolver.IsTerminalNode(xmlRow.XML))
                                            break;
                                        selected.Add(XmlWithSchemaDocument.GetRecordAnchor(xmlRow.XML, true));
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return selected;
        }

        /// <summary>
        /// Создает документ из выгруженного XML выбранного узла
        /// </summary>
        private XmlWithSchemaDocument CreateDocumentForNode(StringBuilder sb)
        {
            // Parses the exported XML into a new standalone document that shares the open
            // document's schema, security and database connection. It then calls SortDictionary,
            // with no sort type, on every second-level node whose schema has the Published
            // attribute. Any failure is logged and returns null, which the callers check for.
            try
            {
                XmlDocumentCM doc = new XmlDocumentCM();
                doc.LoadXml(sb.ToString());
                XmlWithSchemaDocument document = new XmlWithSchemaDocument(appl.Document.Schema, false, false, appl.ConfigManagerSecurityInstance, appl.Document.DBConnection) { ExpandAnchorRefs = true };
                document.Create(doc, appl.Document.Schema);
                foreach (XmlNodeCM dicNode in document.Xml.ChildNodes)
                {
                    for (XmlNodeCM node = dicNode.FirstChild; node != null; node = node.NextSibling)
                    {
                        XmlSchemaElement schemaNode = document.GetSchemaElement(node);
                        if (document.GetSchemaAttributeInternal(schemaNode, "Lanlara:Published", false))
                            XmlWithSchemaDocument.SortDictionary(node, schemaNode, DB.DictionarySortType.None);
                    }
                }
                return document;
            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
            }
            return null;
        }

        /// <summary>
        /// Exports one loaded node, tab-indented, into a builder that a worker can parse later. A
        /// null node gives an empty builder. An export failure is logged and returns null, and the
        /// callers then read the record from the database instead.
        /// </summary>
        private StringBuilder CreateXmlForNode(XmlNodeCM node)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                if (node != null)
                {
                    using (StringWriter sw = new StringWriter(sb))
                    {
                        XmlTextWriter xd = new XmlTextWriter(sw) { Formatting = Formatting.Indented, Indentation = 1, IndentChar = '\t' };
                        appl.Document.ExportNodesToWriter(new List<XmlNodeCM>() { node }, xd);
                    }
                }
                return sb;

            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
            }
            return null;
        }

        /// <summary>
        /// Builds a private document holding one terminal read from the database by anchor. The
        /// loaded record replaces any terminal with the same ID in the new document's container.
        /// Subdictionaries and the dictionaries needed for publishing are then loaded, followed by
        /// the terminal's referenced nodes, and ProcessAnchorReferencesInXml runs last. Any failure
        /// is logged and returns null.
        /// </summary>
        internal XmlWithSchemaDocument LoadNodeAndCreateDocument(CAnchor anc)
        {
            try
            {
                XmlWithSchemaDocument document = new XmlWithSchemaDocument(appl.Document.Schema, true, false, appl.ConfigManagerSecurityInstance, appl.Document.DBConnection) { ExpandAnchorRefs = true };
                XmlNodeCM termsNode = nodeNamesResolver.FindTerminalsNode(document);
                document.Create(document.Xml, appl.Document.Schema);
                XmlNodeCM termNode = document.LoadXmlNode(termsNode.Name, anc, true, false, null, null, true);
                DocumentProxy doc = new DocumentProxy(document);
                XmlNodeCM oldTerm = nodeNamesResolver.FindTerminalNode(nodeNamesResolver.GetTerminalID(termNode, false), termsNode, doc);
                if (oldTerm != null)
                    document.RemoveNode(oldTerm);
                termsNode.AppendChild(termNode);
                //грузим словари, чтобы они были в кэше предварительно загруженными
                LoadSubdictionaries(document);
                XmlWithSchemaDocument.LoadForcedForPublishDictionaries(document, true);
                document.LoadNodeAndReferenced(termsNode, ref termNode, true);
                document.ProcessAnchorReferencesInXml(false);
                return document;
            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
            }
            return null;
        }
        #endregion

        #region Команда вызова программы

        /// <summary>
        /// Интерпретация аргументов командной строки
        /// </summary>
        public void ProcessCommandArguments()
        {
            // Scans the process arguments after the program path. Example: /pubverifyfirst:1 sets
            // cmdLineVerifyBeforePublish to 1, and PublishHelper then uses it instead of the
            // VerifyBeforePublish setting. When several are given, the last numeric one wins.
            List<CommandArgument> cmdList = new List<CommandArgument>();
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                for (int i = 1; i < args.Length; i++)
                {
                    CommandArgument item = new CommandArgument(args[i]);
                    if (item.CommandType != CommandArgument.CommandArgumentType.Unknown)
                        cmdList.Add(item);
                }
            }
            for (int i = 0; i < cmdList.Count; i++)
            {
                CommandArgument item = cmdList[i];
                switch (item.CommandType)
                {
                    case CommandArgument.CommandArgumentType.PubPlugin_VerifyFirst:
                        int val;
                        // A parameter that is not a number is ignored, so the settings decide.
                        if (int.TryParse(item.CommandParameter, out val)) cmdLineVerifyBeforePublish = val;
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Refresh callback handed to each server connection. In grid view, when the changed node
        /// or its dictionary record is the selected tree node, the current view is refreshed.
        /// Otherwise only the record's tree caption is refreshed, and only if the changed element
        /// is part of it.
        /// </summary>
        private void OnRefreshTreeNode(XmlNodeCM node)
        {
            if(Tree != null)
            {
                bool handled = false;
                XmlNodeCM dictionaryRecord = XmlWithSchemaDocument.GetRootDictionaryRecord(node);
                XmlTree.XmlTreeNode dictionaryRecordTreeNode = Tree.FindTreeNode(dictionaryRecord);
                if(viewType == xmlGridViewName)
                {
                    TreeNode treeNode = Tree.FindTreeNode(node);
                    if(Tree.SelectedNode == treeNode || Tree.SelectedNode == dictionaryRecordTreeNode)
                    {
                        appl.Window.RefreshCurrentNode();
                        handled = true;
                    }
                }
                if(!handled)
                    RefreshTreeNodeComplexName(node, dictionaryRecord, dictionaryRecordTreeNode);
            }
        }

        /// <summary>
        /// Refreshes the record's tree caption only when the changed element's name is among the
        /// elements that build it. That list is cached per schema element in treeNameElements.
        /// </summary>
        private void RefreshTreeNodeComplexName(XmlNodeCM node, XmlNodeCM dictionaryRecord, XmlTree.XmlTreeNode dictionaryRecordTreeNode)
        {
            if(dictionaryRecordTreeNode != null)
            {
                XmlSchemaElement se = appl.Document.GetSchemaElement(dictionaryRecord);
                if(!treeNameElements.ContainsKey(se))
                    treeNameElements.Add(se, XmlWithSchemaDocument.GetElementsForUIName(se));
                if(treeNameElements[se].Contains(node.Name))
                    dictionaryRecordTreeNode.RefreshText();
            }
        }

        /// <summary>
        /// Closes every connection and empties the dictionary, so ConnectToServers starts afresh.
        /// </summary>
        private void CloseServers()
        {
            foreach(KeyValuePair<string, DownloadServerConnection> pair in downloadServers)
            {
                pair.Value.Close();
            }
            downloadServers.Clear();
        }

        /// <summary>
        /// Replaces all connections. The primary server from the settings is connected first, then
        /// each additional server whose address is not yet connected; a repeated address is skipped
        /// rather than connected twice. Every connection gets the same resolver, stop event, tree
        /// refresh callback and upload logger.
        /// </summary>
        private void ConnectToServers()
        {
            CloseServers();
            DownloadServerConnection downloadServer = new DownloadServerConnection(appl, nodeNamesResolver, stopProcessServerEvents, OnRefreshTreeNode, AddToUploadedFiles);
            downloadServer.ConnectToServer(PublishPluginSettings.PublishServerAddressPort, PublishPluginSettings.SinkPortForPublishServer, PublishPluginSettings.MachineName, PublishPluginSettings.ProcessDocumentChangedEventsFromServer);
            downloadServers.Add(PublishPluginSettings.PublishServerAddressPort, downloadServer);

            foreach (var item in PublishPluginSettings.AdditionalDownloadServers)
            {
                if (!downloadServers.ContainsKey(item.PublishServerAddressPort))
                {
                    downloadServer = new DownloadServerConnection(appl, nodeNamesResolver, stopProcessServerEvents, OnRefreshTreeNode, AddToUploadedFiles);
                    downloadServer.ConnectToServer(item.PublishServerAddressPort, item.SinkPortForPublishServer, item.MachineName, item.ProcessDocumentChangedEventsFromServer);
                    downloadServers.Add(item.PublishServerAddressPort, downloadServer);
                }
            }
        }

        private void DisconnectFromServers(bool forceDisconnectDocumentChangedEvents)
        {
            foreach (KeyValuePair<string, DownloadServerConnection> item in downloadServers)
                item.Value.DisconnectFromServer(forceDisconnectDocumentChangedEvents);
        }

        public XmlTree.XmlTree Tree
        {
            get
            {
                return multiTreeView;
            }
        }

        /// <summary>
        /// Command proxy of the primary server connection, or null while no connection exists.
        /// </summary>
        public PublishLoadingCommandProcessor.CommandProcessorProxyWrapper CommandProxy
        {
            get
            {
                if (downloadServers.Count > 0)
                    return downloadServers[PublishPluginSettings.PublishServerAddressPort].CommandProxy;
                return null;
            }
        }

        /// <summary>
        /// Writes a log entry for a terminal with the current time, only when no publish server is
        /// used. The document is not locked here.
        /// </summary>
        private void AddToPublishedTerminals(string terminalName, XmlNodeCM terminalNode, DocumentProxy doc, Logger.TerminalInfo.ActionType action, bool reloadLogNode, bool refreshNeeded)
        {
            if (!PublishPluginSettings.IsUsePublishServer)
            {
                Logger.TerminalInfo termInfo = new Logger.TerminalInfo { TerminalID = terminalName, Time = DateTime.Now, Action = action, node = terminalNode, doc = doc };
                ModifyLogNode(termInfo, false, reloadLogNode, true, refreshNeeded);
            }
        }

        /// <summary>
        /// Logs an uploaded file, only when no publish server is used. A leading slash is dropped,
        /// and the name without extension is taken as the terminal name. Example: /T1.rpt becomes
        /// T1.rpt for terminal T1. It has no directory, so the entry is built from the publish
        /// folder (plus a T1 folder when terminals have their own folders) followed by the name. A
        /// name that already has a directory is kept as it is.
        /// </summary>
        private void AddToUploadedFiles(string fileName)
        {
            if (!PublishPluginSettings.IsUsePublishServer)
            {
                string trimmedFileName = fileName.Length > 0 && fileName[0]=='/'? fileName.Substring(1) : fileName;
                string terminalName = Path.GetFileNameWithoutExtension(trimmedFileName);
                string publishFilesFolderName = PublishPluginSettings.ConfigPublishFolder + '\\' + (separatePublishFolderForTerminal ? terminalName + '\\' : "");
                Logger.TerminalInfo termInfo = new Logger.TerminalInfo { TerminalID = !string.IsNullOrEmpty(Path.GetDirectoryName(trimmedFileName)) ? trimmedFileName : (publishFilesFolderName + '\\'+ trimmedFileName), Action = Logger.TerminalInfo.ActionType.Uploaded, node = FindTerminalNode(terminalName), doc = new DocumentProxy(appl.Document) };
                ModifyLogNode(termInfo, false, false, true, true);
            }
        }
        #region Подписка на события
        /// <summary>
        /// Logs a Modified entry for the terminal containing a changed node. Nothing is logged
        /// while logging is paused, when the log dictionary is missing, when the node has no
        /// grandparent, or when CheckNodeContainsInReference is true for it. The document is locked
        /// while writing.
        /// </summary>
        private void Document_NodeChanged(XmlNodeCM node)
        {
            if (!stopProcessServerEvents.WaitOne(0)
                && node.ParentNode != null && node.ParentNode.ParentNode != null && logDictionaryNode != null && !XmlWithSchemaDocument.CheckNodeContainsInReference(node))
            {
                XmlNodeCM terminalNode = XmlWithSchemaDocument.GetRootDictionaryRecord(node);
                if (nodeNamesResolver.IsTerminalNode(terminalNode))
                {
                    Logger.TerminalInfo termInfo = new Logger.TerminalInfo { TerminalID = nodeNamesResolver.GetTerminalID(terminalNode), Time = DateTime.Now, Action = Logger.TerminalInfo.ActionType.Modified, node = terminalNode, doc = new DocumentProxy(appl.Document) };
                    ModifyLogNode(termInfo, true, false, false, false);
                }
            }
        }

        /// <summary>
        /// A node inserted directly into the terminals container is logged as Created. Any other
        /// insertion inside a terminal is logged as Modified for that terminal.
        /// </summary>
        private void Document_NodeInserted(XmlNodeCM parentNode, XmlNodeCM node)
        {
            if (!stopProcessServerEvents.WaitOne(0) && logDictionaryNode != null)
            {
                if (nodeNamesResolver.IsTerminalsNode(parentNode))
                {
                    Logger.TerminalInfo termInfo = new Logger.TerminalInfo { TerminalID = nodeNamesResolver.GetTerminalID(node), Time = DateTime.Now, Action = Logger.TerminalInfo.ActionType.Created, node = node, doc = new DocumentProxy(appl.Document) };
                    ModifyLogNode(termInfo, true, false, false, false);
                    return;
                }

                if (!XmlWithSchemaDocument.CheckNodeContainsInReference(node))
                {
                    XmlNodeCM dictionaryRecord = XmlWithSchemaDocument.GetRootDictionaryRecord(node);
                    if (nodeNamesResolver.IsTerminalNode(dictionaryRecord))
                    {
                        Logger.TerminalInfo termInfo = new Logger.TerminalInfo { TerminalID = nodeNamesResolver.GetTerminalID(dictionaryRecord), Time = DateTime.Now, Action = Logger.TerminalInfo.ActionType.Modified, node = dictionaryRecord, doc = new DocumentProxy(appl.Document) };
                        ModifyLogNode(termInfo, true, false, false, false);
                    }
                }
            }
        }

        /// <summary>
        /// Only nodes removed directly from the terminals container are logged, as Deleted.
        /// Removals elsewhere are not logged.
        /// </summary>
        private void Document_NodeRemoved(XmlNodeCM parentNode, XmlNodeCM node)
        {
            bool isTerminalNode = nodeNamesResolver.IsTerminalsNode(parentNode);
            if (!stopProcessServerEvents.WaitOne(0))
            {
                if (isTerminalNode && logDictionaryNode != null)
                {
                    Logger.TerminalInfo termInfo = new Logger.TerminalInfo { TerminalID = nodeNamesResolver.GetTerminalID(node), Time = DateTime.Now, Action = Logger.TerminalInfo.ActionType.Deleted, node = node, doc = new DocumentProxy(appl.Document) };
                    ModifyLogNode(termInfo, true, false, false, false);
                }
            }
        }

        /// <summary>
        /// When NodeFreePartialLoaded reports a terminal node, the record that its log node's
        /// anchor reference points to is freed as well. Nothing happens while logging is paused or
        /// the log dictionary is missing.
        /// </summary>
        private void Document_NodeFreePartialLoaded(XmlNodeCM node)
        {
            if (!stopProcessServerEvents.WaitOne(0) && nodeNamesResolver.IsTerminalNode(node))
            {
                if (logDictionaryNode != null)
                {
                    XmlNodeCM log = logger.FindLogNode(node);
                    CAnchor anc = XmlWithSchemaDocument.GetRecordAnchorRef(log, true);
                    XmlNodeCM dictionaryRecord = null;
                    if (!anc.IsEmpty())
                        dictionaryRecord = appl.Document.GetDictionaryRecord(anc);
                    if (dictionaryRecord != null)
                        appl.Document.FreeNode(dictionaryRecord);
                }
            }
        }

        /// <summary>
        /// A changed reference marks its terminal as Modified, after the same checks as
        /// Document_NodeChanged applied to the reference's record.
        /// </summary>
        private void Document_ReferenceChanged(XmlNodeCM reference, CAnchor newAnchor)
        {
            XmlNodeCM node = XmlWithSchemaDocument.GetRootDictionaryRecord(reference);
            if (!stopProcessServerEvents.WaitOne(0) && node != null
                && node.ParentNode != null && node.ParentNode.ParentNode != null && logDictionaryNode != null)
            {
                XmlNodeCM terminalNode = XmlWithSchemaDocument.GetRootDictionaryRecord(node);
                if (nodeNamesResolver.IsTerminalNode(terminalNode))
                {
                    Logger.TerminalInfo termInfo = new Logger.TerminalInfo { TerminalID = nodeNamesResolver.GetTerminalID(terminalNode), Time = DateTime.Now, Action = Logger.TerminalInfo.ActionType.Modified, node = terminalNode, doc = new DocumentProxy(appl.Document) };
                    ModifyLogNode(termInfo, true, false, false, false);
                }
            }
        }
        #endregion

        #region Код для манипулирования узлами и логом

        /// <summary>
        /// Finds a terminal of the open document by ID by scanning the container's children. When
        /// the cached container no longer has a schema element, both cached dictionaries are looked
        /// up again. Returns null when no child matches.
        /// </summary>
        internal XmlNodeCM FindTerminalNode(string terminalId)
        {
            if (appl.Document.GetSchemaElement(terminalsNode) == null)
            {
                terminalsNode = appl.Document.Xml != null ? XmlWithSchemaDocument.GetDictionary(appl.Document.Xml, nodeNamesResolver.terminalsNodeName) : null;
                logDictionaryNode = XmlWithSchemaDocument.GetDictionary(appl.Document.Xml, nodeNamesResolver.logsNodeName);
            }
            if (terminalsNode != null)
            {
                foreach (XmlNodeCM child in terminalsNode.ChildNodes)
                {
                    if (nodeNamesResolver.GetTerminalID(child) == terminalId)
                        return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes a log entry through Logger, saving it to the database when saveToDB is set. With
        /// reloadLogNode, the log record is then reloaded; otherwise, with refreshNeeded, the tree
        /// is refreshed for the log record and the terminal. With lockDocument, the lock is held
        /// only around the write, and a false result from LockDocumentProcessing skips everything.
        /// </summary>
        internal void ModifyLogNode(Logger.TerminalInfo termInfo, bool lockDocument, bool reloadLogNode, bool saveToDB, bool refreshNeeded)
        {
            //если вдруг мы хотим вызвать ModifyLogNode в цикле (например, терминалы публикуются на сервере), то не нужно лочить документ, т.к. он уже залочен в этом потоке
            if (!lockDocument || appl.Document.LockDocumentProcessing(-1))
            {
                try
                {
                    Logger.ModifyLogNode(termInfo, saveToDB);
                }
                finally
                {
                    if (lockDocument)
                        appl.Document.UnlockDocumentProcessing();
                }
                if (!reloadLogNode)
                {
                    if (refreshNeeded)
                    {
                        XmlNodeCM logNode = logger.FindLogNode(termInfo.node);
                        CAnchor logNodeAnc = XmlWithSchemaDocument.GetRecordAnchorRef(logNode, true);
                        if (!logNodeAnc.IsEmpty())
                        {
                            XmlNodeCM dictionaryRecord = appl.Document.GetDictionaryRecord(logNodeAnc);
                            // Log records that are partial or have no parent are not refreshed.
                            if (dictionaryRecord != null && dictionaryRecord.ParentNode != null && !XmlWithSchemaDocument.IsPartialNode(dictionaryRecord))
                            {
                                RefreshHelper(dictionaryRecord);
                                RefreshHelper(termInfo.node);
                            }
                        }
                    }
                }
                else
                    ReloadLogNode(termInfo, true);
            }
        }

        /// <summary>
        /// Reloads a terminal's log record from the database into the open document, then refreshes
        /// the tree for it and for the terminal. The locked flag makes the lock be released once:
        /// the inner finally releases it right after the reload and clears the flag, and the outer
        /// finally releases it only when the reload was skipped. Exceptions are logged while a host
        /// exists.
        /// </summary>
        private void ReloadLogNode(Logger.TerminalInfo termInfo, bool lockDocument)
        {
            try
            {
                if (logger != null)
                {
                    XmlNodeCM logNode = nodeNamesResolver.FindLogNode(termInfo.node, termInfo.doc);
                    CAnchor logNodeAnc = XmlWithSchemaDocument.GetRecordAnchorRef(logNode, true);
                    CAnchor termNodeAnc = XmlWithSchemaDocument.GetRecordAnchor(termInfo.node, true);
                    if (!logNodeAnc.IsEmpty())
                    {
                        XmlNodeCM dictionaryRecord = appl.Document.GetDictionaryRecord(logNodeAnc);
                        bool locked = false;
                        try
                        {
                            if (!lockDocument || (locked = appl.Document.LockDocumentProcessing(-1)))
                            {
                                if (dictionaryRecord != null
                                    && dictionaryRecord.ParentNode != null && !XmlWithSchemaDocument.IsPartialNode(dictionaryRecord))
                                {
                                    try
                                    {
                                        appl.Document.ReloadNode(dictionaryRecord.ParentNode, logNodeAnc);
                                    }
                                    finally
                                    {
                                        if (lockDocument)
                                            appl.Document.UnlockDocumentProcessing();
                                        locked = false;
                                    }
                                    RefreshHelper(dictionaryRecord);
                                    XmlNodeCM record = appl.Document.GetDictionaryRecord(termNodeAnc);
                                    RefreshHelper(record);
                                }
                            }
                        }
                        finally
                        {
                            if (lockDocument)
                            {
                                if (locked)
                                    appl.Document.UnlockDocumentProcessing();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (appl != null)
                    appl.WriteLog(ex);
            }
        }

        /// <summary>
        /// Refreshes the host's current-node view only when the node is the selected tree node,
        /// using Invoke on the tree when called from another thread.
        /// </summary>
        private void RefreshHelper(XmlNodeCM node)
        {
            XmlTree.XmlTreeNode dictTreeNode = Tree != null ? Tree.FindTreeNode(node) : null;
            if (dictTreeNode != null)
                if (Tree.SelectedNode == dictTreeNode)
                    if (Tree.InvokeRequired)
                    {
                        MethodInvoker showNext = () => appl.Window.RefreshCurrentNode();
                        Tree.Invoke(showNext);
                    }
                    else
                        appl.Window.RefreshCurrentNode();
        }
        #endregion
        #region Проверка
        /// <summary>
        /// Dispatcher threads started by the Application setter and joined by Unload.
        /// </summary>
        private Thread verifyThread;
        private Thread publishThread;
        #endregion

        #region Публикация

        /// <summary>
        /// Публикация выбранных в дереве терминалов
        /// </summary>
        /// <param name="needShowOkMsg">Было ли нажатие кнопки пользователем, т.е. была ли операция запущена вручную</param>
        /// <returns></returns>
        protected bool Publish(DownloadServerConnection downloadServer, bool forceXmlGrid, bool needShowOkMsg, bool needLogging, bool inBackground)
        {
            // Locally, without FTP, an unset publish folder is refused, and a folder that does not
            // exist can be created after asking. At Debug log level the SourceXml subfolder is
            // created as well, and a failure there is only logged. inPublish is cleared in
            // finally.
            if (inPublish)
            {
                MessagesGUI.DisplayImpossible(Messages.Get("PublishInProgress_PubPlugin"));
                return false;
            }

            inPublish = true;
            try
            {
                publishedFiles.Clear();
                if (!PublishPluginSettings.IsUsePublishServer)
                {
                    if (!PublishPluginSettings.ConfigPublishFolderFTPFlag)
                    {
                        if (string.IsNullOrEmpty(PublishPluginSettings.ConfigPublishFolder))
                        {
                            MessagesGUI.DisplayImpossible(Messages.Get("ConfigPublishFolderIsEmpty"));
                            ConfigManagerException ex = new ConfigManagerException(ConfigManagerExceptionIDs.ConfigManagerException_PublishPropsDirectoryNotSet);
                            appl.WriteLog(ex);
                            return false;
                        }

                        if (!Directory.Exists(PublishPluginSettings.ConfigPublishFolder))
                        {
                            if (MessagesGUI.MessageBox(string.Format(Messages.Get("ConfigPublishFolderNotFound"), PublishPluginSettings.ConfigPublishFolder), Messages.Get("Error"),
                                           MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                            {
                                try
                                {
                                    Directory.CreateDirectory(PublishPluginSettings.ConfigPublishFolder);
                                }
                                catch (Exception)
                                {
                                    MessagesGUI.ThrowMessage("CannotCreateFolder", PublishPluginSettings.ConfigPublishFolder);
                                }
                            }
                            else
                                return false;
                        }
                    }
                    if (Settings.LogLevel == LogRoute.Log.LogLevel.Debug)
                    {
                        string sourceXmlPath = PublishPluginSettings.ConfigPublishFolder + "\\" + sourceXmlFolderName;
                        if (!Directory.Exists(sourceXmlPath))
                        {
                            try
                            {
                                Directory.CreateDirectory(sourceXmlPath);
                            }
                            catch (Exception ex)
                            {
                                appl.WriteLog(ex);
                            }
                        }
                    }
                }
                List<CAnchor> selected = GetSelectedTerminals(forceXmlGrid);
                // The result is PublishHelper's: false when verification beforehand was cancelled,
                // or found errors on the calling thread.
                return PublishHelper(downloadServer, selected, needShowOkMsg, needLogging, inBackground, true);
            }
            catch (Exception ex)
            {
                appl.WriteLog(ex);
            }
            finally
            {
                inPublish = false;
            }
            // Reached only after an exception, which is logged and reported as false.
            return false;
        }

        /// <summary>
        /// Publishes every terminal record in the database. The folder checks match Publish, but
        /// inPublish is set only after them. The result is true whenever the checks pass, even if
        /// loading or publishing failed.
        /// </summary>
        protected bool PublishAll(DownloadServerConnection downloadServer, bool needShowOkMsg, bool needLogging, bool inBackground)
        {
            if (inPublish)
            {
                MessagesGUI.DisplayImpossible(Messages.Get("PublishInProgress_PubPlugin"));
                return false;
            }

            try
            {
                publishedFiles.Clear();
                if (!PublishPluginSettings.IsUsePublishServer)
                {
                    if (!PublishPluginSettings.ConfigPublishFolderFTPFlag)
                    {
                        if (string.IsNullOrEmpty(PublishPluginSettings.ConfigPublishFolder))
                        {
                            MessagesGUI.DisplayImpossible(Messages.Get("ConfigPublishFolderIsEmpty"));
                            ConfigManagerException ex = new ConfigManagerException(ConfigManagerExceptionIDs.ConfigManagerException_PublishPropsDirectoryNotSet);
                            appl.WriteLog(ex);
                            return false;
                        }

                        if (!Directory.Exists(PublishPluginSettings.ConfigPublishFolder))
                        {
                            if (MessagesGUI.MessageBox(string.Format(Messages.Get("ConfigPublishFolderNotFound"), PublishPluginSettings.ConfigPublishFolder), Messages.Get("Error"),
                                           MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                            {
                                try
                                {
                                    Directory.CreateDirectory(PublishPluginSettings.ConfigPublishFolder);
                                }
                                catch (Exception)
                                {
                                    MessagesGUI.ThrowMessage("CannotCreateFolder", PublishPluginSettings.ConfigPublishFolder);
                                }
                            }
                            else
                                return false;
                        }
                    }
                    if (Settings.LogLevel == LogRoute.Log.LogLevel.Debug)
                    {
                        string sourceXmlPath = PublishPluginSettings.ConfigPublishFolder + "\\" + sourceXmlFolderName;
                        if (!Directory.Exists(sourceXmlPath))
                        {
                            try
                            {
                                Directory.CreateDirectory(sourceXmlPath);
                            }
                            catch (Exception ex)
                            {
                                appl.WriteLog(ex);
                            }
                        }
                    }
                }

                inPublish = true;
                // Get currently existing records.
                DatabaseWrapper rdb = appl.Document.DBConnection;
                List<CAnchor> selected = new List<CAnchor>();
                if (rdb != null)
                {
                    int nPageSize = Settings.PageNodeSize;
                    int numOfRecords = rdb.GetNumberOfRecords(nodeNamesResolver.terminalsNodeName);
                    // Page count minus one, which is the last page index. Example: 250 records
                    // with a page size of 100 give 2 + 1 - 1 = 2, so pages 0, 1 and 2 are read. 0
                    // records give -1, and the loop does not run.
                    int nNumOfPages = numOfRecords / nPageSize + ((numOfRecords % nPageSize > 0) ? 1 : 0) - 1;
                    int nFetchPageSize = nPageSize;
                    if (rdb.IsMSAccess)
                    { // Jet provider does not support GetRecords by limited number.
                        nNumOfPages = 0; // Get all of them.
                        nFetchPageSize = 0;
                    }
                    int recCount = 0;
                    try
                    {
                        progress.Progress_JobStarted(Messages.Get("LoadingFromDatabase"), false);
                        for (int i = 0; i <= nNumOfPages; i++)
                        {
                            progress.Progress_TaskStarted(string.Format(Messages.Get("LoadingDictionary"), nodeNamesResolver.terminalsNodeName) + string.Format(" {0}/{1}", recCount, numOfRecords), 0, false);
                            progress.Progress_Step();
                            selected.AddRange(rdb.GetDictionaryRecords(nodeNamesResolver.terminalsNodeName, i, nFetchPageSize, DB.DictionarySortType.None));
                            // recCount only feeds the progress label: 0/250, 100/250 and 200/250
                            // for the example above.
                            recCount += nPageSize;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogRoute.Log.Write(ex);
                    }
                    finally
                    {
                        progress.Progress_JobStopped();
                    }
                }
                PublishHelper(downloadServer, selected, needShowOkMsg, needLogging, inBackground, true);
            }
            catch (Exception ex)
            {
                appl.WriteLog(ex);
            }
            finally
            {
                inPublish = false;
            }
            return true;
        }

        /// <summary>
        /// Публикация заданных терминалов
        /// </summary>
        /// <param name="needShowOkMsg">Было ли нажатие кнопки пользователем, т.е. была ли операция запущена вручную</param>
        /// <returns></returns>
        private bool PublishHelper(DownloadServerConnection downloadServer, List<CAnchor> publishingTerminals, bool needShowOkMsg, bool needLogging, bool inBackground, bool needLock)
        {
            // Publishes the given anchors. The verify-first choice comes from the command line
            // when one was given, and from the VerifyBeforePublish setting otherwise; only the
            // value 1 turns it on, so 0 or 2 publish without verifying.
            int cmdLineVerifyBeforePublishLocal;

            // Read setup data
            if (cmdLineVerifyBeforePublish == -1)
                cmdLineVerifyBeforePublishLocal = PublishPluginSettings.VerifyBeforePublish ? 1 : 0;
            else
                cmdLineVerifyBeforePublishLocal = cmdLineVerifyBeforePublish;
            publishAfterVerify = cmdLineVerifyBeforePublishLocal == 1;
            if (!PublishPluginSettings.IsUsePublishServer)// ПубЛиб всегда публикует данные из XML, которые есть сейчас, поэтому перед публикацией нужно вывгружать необходимые данные из БД
                LoadForcedForPublishDictionaries(needLock);
            // Verify-first paths. Locally in the background, verification is queued, and its last
            // worker queues the passed terminals for publishing; the
            // PublishTerminalsLocallyInBackground call below gets verifyFirst true and queues
            // nothing. Synchronously, any error shows the results dialog and stops here. With
            // servers, VerifyTerminals has already sent the publish or generate request.
            if (publishAfterVerify)
            {
                //перед публикацией проверяем выбранные терминалы
                if (!VerifyTerminals(downloadServer, publishingTerminals, needLogging, false, inBackground, true))
                    return false;
                if (!PublishPluginSettings.IsUsePublishServer && !inBackground && NodeVerifier.GetVerifiedTerminalsWithErrorCount(terminalsErrorInfo) > 0)
                {
                    using (VerifyResultDlg vrd = new VerifyResultDlg(appl, terminalsErrorInfo, System.Windows.Forms.Application.OpenForms[0], true))
                        vrd.ShowDialog(System.Windows.Forms.Application.OpenForms[0]);
                    return false;
                }
            }
            else
                lock (terminalsErrorInfo)
                    terminalsErrorInfo.Clear();
            // The loading window is pointed at the current document before any terminal is
            // published.
            TerminalLoading.Document = appl.Document;
            if (!PublishPluginSettings.IsUsePublishServer)
            {
                if (!inBackground)
                    PublishTerminalsLocally(publishingTerminals, needShowOkMsg, needLogging);
                else
                    PublishTerminalsLocallyInBackground(publishingTerminals, publishAfterVerify);
            }
            else if (generateAfterPublish)
            {
                // Server generate request without verify-first. The flag is cleared, so a later
                // publish is a normal one.
                downloadServer.GenerateTerminalsOnServer(publishingTerminals);
                generateAfterPublish = false;
            }
            else if (!publishAfterVerify)
                downloadServer.PublishTerminalsOnServer(publishingTerminals);
            return true;
        }

        /// <summary>
        /// Publishes one terminal from its private document into the configured folder or FTP
        /// target, forwarding file and tag events to the host while it runs. A thrown exception is
        /// logged, stored in errorMessage for the caller's summary, and returns false.
        /// </summary>
        private bool PublishTerminalLocally(XmlNodeCM pubNode, XmlWithSchemaDocument doc, bool needLogging, ref string errorMessage)
        {
            bool ok = false;
            string terminalName = nodeNamesResolver.GetTerminalID(pubNode);
            NodePublisher publisher = new NodePublisher(doc, false)
            {
                ConfigPublishFolder = PublishPluginSettings.ConfigPublishFolder,
                SeparatePublishFolderForTerminal = this.separatePublishFolderForTerminal,
                ConfigPublishFolderFTPAddressPort = PublishPluginSettings.ConfigPublishFolderFTPAddressPort,
                ConfigPublishFolderFTPLogin = PublishPluginSettings.ConfigPublishFolderFTPLogin,
                ConfigPublishFolderFTPPassword = PublishPluginSettings.ConfigPublishFolderFTPPassword,
                ConfigPublishFolderFTPFlag = PublishPluginSettings.ConfigPublishFolderFTPFlag,
                Progress = this.progress
            };
            publisher.FilePublishing += publisher_FilePublishing;
            publisher.FilePublished += publisher_FilePublished;
            publisher.BerTlvTagPublishing += publisher_BerTlvTagPublishing;
            publisher.BerTlvTagPublished += publisher_BerTlvTagPublished;
            try
            {
                if (publisher.Publish(pubNode, terminalName))
                {
                    ok = true;
                    if (needLogging)
                        AddToPublishedTerminals(terminalName, pubNode, new DocumentProxy(doc), Logger.TerminalInfo.ActionType.Published, true, false);
                }
            }
            catch (Exception ex)
            {
                appl.WriteLog(ex);
                errorMessage = ex.Message;
            }
            finally
            {
                publisher.FilePublishing -= publisher_FilePublishing;
                publisher.FilePublished -= publisher_FilePublished;
                publisher.BerTlvTagPublishing -= publisher_BerTlvTagPublishing;
                publisher.BerTlvTagPublished -= publisher_BerTlvTagPublished;
            }
            return ok;
        }

        /// <summary>
        /// Publishes terminals one at a time on the calling thread, building a private document for
        /// each as VerifyTerminalsLocally does. At the end, if fewer terminals succeeded than were
        /// selected, a warning shows the failed and succeeded counts and the last error message.
        /// For example, 10 selected and 8 published report 2 failed. Otherwise a success text is
        /// shown when requested. A cancelled step ends the loop, and the remaining terminals count
        /// as failed.
        /// </summary>
        private void PublishTerminalsLocally(List<CAnchor> publishingTerminals, bool needShowOkMsg, bool needLogging)
        {
            int nSelectedTerms, nPubTerms;
            int numSuccess = 0;
            string errorMessage = "";
            try
            {
                progress.Progress_JobStarted(Messages.Get("Publishing"), false);
                nSelectedTerms = publishingTerminals.Count;
                int index = 1;
                foreach (CAnchor anc in publishingTerminals)
                {
                    try
                    {
                        XmlWithSchemaDocument docSelected = null;
                        XmlNodeCM node = appl.Document.GetDictionaryRecord(anc);
                        if (node == null || nodeNamesResolver.IsTerminalNode(node))
                        {
                            StringBuilder sb = (node == null || XmlWithSchemaDocument.IsPartialNode(node)) ? (StringBuilder)null : CreateXmlForNode(node);
                            docSelected = sb == null ? LoadNodeAndCreateDocument(anc) : CreateDocumentForNode(sb);
                            if (docSelected != null)
                                node = docSelected.GetDictionaryRecord(anc);
                        }
                        if (node != null)
                        {
                            string terminalId = nodeNamesResolver.GetTerminalID(node);
                            appl.WriteLog(string.Format(Messages.Get("PublishingTerminal"), terminalId, index, nSelectedTerms), LogRoute.Log.LogLevel.Error);
                            string task = string.Format(Messages.Get("PublishingTerminal"), terminalId, index, nSelectedTerms);
                            progress.Progress_TaskStarted(task, 0, true);
                            bool ok = PublishTerminalLocally(node, docSelected, needLogging, ref errorMessage);
                            if (ok)
                            {
                                ++numSuccess;
                                string msg = string.Format(Messages.Get("PublishedTerminal"), terminalId, index, nSelectedTerms);
                                msg += " : " + Messages.Get("Successful");
                                appl.WriteLog(msg);
                                appl.Window.PrintInfoMessage(msg, Color.Gray, 5);
                            }
                            else
                            {
                                string msg = string.Format(Messages.Get("PublishedTerminal"), terminalId, index, nSelectedTerms);
                                msg += " : " + Messages.Get("Failed");
                                appl.WriteLog(msg);
                                appl.WriteLog(errorMessage);
                                appl.Window.PrintInfoMessage(msg, Color.Gray, 5);
                            }
                            if (!progress.Progress_Step())
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        appl.WriteLog(ex);
                    }
                    //очищаем кэши и удаялем неиспользуемые узлы, чтобы заново загрузить терминалы, но не очищаем из памяти подсловари с данными, чтобы их не перезагружать
                    if (++index % 100 == 0)
                    {
                        appl.Document.ClearCaches();
                        Util.ClearMem(true);
                    }
                }
            }
            finally
            {
                progress.Progress_JobStopped();
            }
            nPubTerms = numSuccess;
            if (nSelectedTerms != nPubTerms)
            {
                MessagesGUI.MessageBox(string.Format(Messages.Get("PublishingFailed"),
                    nSelectedTerms - nPubTerms, numSuccess, errorMessage),
                    Messages.Get("PublishingResult"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (needShowOkMsg)
            {
                appl.Window.PrintInfoMessage(Messages.Get("PublishingSucceeded"), Color.Green, 60);
            }
        }

        /// <summary>
        /// Для публикации терминалов в фоновых потоках
        /// </summary>
        private void PublishTerminalLocallyInBackground(object arg)
        {
            // Thread-pool worker for one publish item. It builds the private document, publishes
            // it, and adds the paths it wrote to publishedFiles under its lock. On success, the
            // open document's record may be reset to defaults and saved, and a Published entry is
            // logged. On failure, the exception text is added as an error to the terminal's result
            // entry. The worker that leaves no publishing running shows the results dialog when
            // any terminal has errors.
            try
            {
                var publishInBackgroungInfo = (PublishVerifyInBackgroungInfo)arg;
                XmlWithSchemaDocument doc = null;
                CAnchor ta = CAnchor.Empty();
                string terminalId = "";
                bool ok = false;
                List<string> publishedFilesLocal = new List<string>();
                try
                {
                    doc = publishInBackgroungInfo.DocumentContent == null ? LoadNodeAndCreateDocument(publishInBackgroungInfo.NodeAnchor) : CreateDocumentForNode(publishInBackgroungInfo.DocumentContent);
                    if (doc != null)
                    {
                        var node = doc.GetDictionaryRecord(publishInBackgroungInfo.NodeAnchor);
                        terminalId = nodeNamesResolver.GetTerminalID(node);
                        ta = XmlWithSchemaDocument.GetRecordAnchor(node, true);
                        string msg = string.Format(Messages.Get("PublishingTerminal"), terminalId, publishInBackgroungInfo.Index, publishInBackgroungInfo.Total);
                        appl.WriteLog(msg, LogRoute.Log.LogLevel.Error);
                        progress.Progress_Step(msg, 0, publishInBackgroungInfo.JobId);
                        NodePublisher publisher = new NodePublisher(doc, false)
                        {
                            ConfigPublishFolder = PublishPluginSettings.ConfigPublishFolder,
                            SeparatePublishFolderForTerminal = this.separatePublishFolderForTerminal,
                            ConfigPublishFolderFTPAddressPort = PublishPluginSettings.ConfigPublishFolderFTPAddressPort,
                            ConfigPublishFolderFTPLogin = PublishPluginSettings.ConfigPublishFolderFTPLogin,
                            ConfigPublishFolderFTPPassword = PublishPluginSettings.ConfigPublishFolderFTPPassword,
                            ConfigPublishFolderFTPFlag = PublishPluginSettings.ConfigPublishFolderFTPFlag
                        };
                        // Collects the full paths written for this terminal, so the shared
                        // dictionary is locked only once, after publishing. A path is built from
                        // the publish folder, then the folder part of the short file name, then a
                        // terminal ID folder when terminals have their own folders, then the file
                        // name.
                        publisher.FilePublished += e =>
                        {
                            string fileName = Path.GetFileName(e.FileName);
                            if (fileName != null)
                            {
                                string folderOffset = e.FileNameShort.Contains("\\") ? e.FileNameShort.Substring(0, e.FileNameShort.Length - fileName.Length) : null;
                                string publishFilesFolderName = string.Format(@"{0}\{1}{2}", PublishPluginSettings.ConfigPublishFolder, folderOffset ?? "", publisher.SeparatePublishFolderForTerminal ? terminalId + '\\' : "");
                                publishedFilesLocal.Add(publishFilesFolderName + '\\' + fileName);
                            }
                        };
                        string errorMessage = null;
                        try
                        {
                            ok = publisher.Publish(node, terminalId);
                        }
                        catch (Exception ex)
                        {
                            LogRoute.Log.Write(ex);
                            errorMessage = ex.Message;
                        }
                        lock (publishedFiles)
                        {
                            if (!publishedFiles.ContainsKey(terminalId))
                                publishedFiles.Add(terminalId, new List<string>());
                            foreach (string fileName in publishedFilesLocal)
                                publishedFiles[terminalId].Add(fileName);
                        }
                        // A result entry is created or reused only when the record is loaded in
                        // the open document. Otherwise a failure is logged but not added to the
                        // results.
                        NodeVerifier.VerifyTerminalErrorInfo vtei = null;
                        var terminalNode = appl.Document.GetDictionaryRecord(ta);
                        if (terminalNode != null)
                        {
                            lock (terminalsErrorInfo)
                            {
                                if (!terminalsErrorInfo.ContainsKey(ta))
                                {
                                    vtei = new NodeVerifier.VerifyTerminalErrorInfo(terminalNode);
                                    terminalsErrorInfo.Add(ta, vtei);
                                }
                                else
                                    vtei = terminalsErrorInfo[ta];
                            }
                        }
                        if (ok)
                        {
                            if (terminalNode != null)
                            {
                                // The reset works on the open document's record, which is saved to
                                // the database only when ResetToDefaultAfterPublish returns true.
                                if (NodePublisher.ResetToDefaultAfterPublish(terminalNode, appl.Document.GetSchemaElement(terminalNode), new DocumentProxy(appl.Document)))
                                    appl.Document.SaveNodeToDB(ta, null, true, true);
                                AddToPublishedTerminals(terminalId, node, new DocumentProxy(doc), Logger.TerminalInfo.ActionType.Published, true, false);
                            }
                        }
                        else
                        {
                            if (vtei != null)
                            {
                                NodeVerifier.VerifyNodeErrorInfo vni = new NodeVerifier.VerifyNodeErrorInfo(null, errorMessage);
                                vtei.errors.Add(vni);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogRoute.Log.Write(ex);
                }
                finally
                {
                    // Same bookkeeping as the verify worker: even after a failure, the anchor
                    // leaves the in-progress list and the job counter is decremented.
                    int currentPublishingTerminalsCount;
                    lock (currentPublishingTerminals)
                    {
                        currentPublishingTerminals.Remove(publishInBackgroungInfo.NodeAnchor);
                        currentPublishingTerminalsCount = currentPublishingTerminals.Count;
                    }
                    lock (publishingJobs)
                        if (publishingJobs.ContainsKey(publishInBackgroungInfo.JobId))
                        {
                            --publishingJobs[publishInBackgroungInfo.JobId];
                            if (publishingJobs[publishInBackgroungInfo.JobId] == 0)
                                progress.Progress_JobStopped(publishInBackgroungInfo.JobId);
                        }
                    // Reported once no publishing is running and stopEvent is not set. The dialog
                    // opens only when at least one terminal in the shared results has errors.
                    if (currentPublishingTerminalsCount == 0 && !stopEvent.WaitOne(0))
                    {
                        MethodInvoker showNext = null;
                        {
                            bool wasErrors = NodeVerifier.GetVerifiedTerminalsWithErrorCount(terminalsErrorInfo) > 0;
                            if (System.Windows.Forms.Application.OpenForms[0] != null && System.Windows.Forms.Application.OpenForms[0].InvokeRequired)
                            {
                                Form form = System.Windows.Forms.Application.OpenForms[0];
                                if (showNext == null)
                                {
                                    showNext = () =>
                                    {
                                        if (wasErrors)
                                            using (VerifyResultDlg vrd = new VerifyResultDlg(appl, terminalsErrorInfo, System.Windows.Forms.Application.OpenForms[0], false))
                                                vrd.ShowDialog(System.Windows.Forms.Application.OpenForms[0]);
                                    };
                                }
                                form.Invoke(showNext);
                            }
                            else
                            {
                                if (wasErrors)
                                    using (VerifyResultDlg vrd = new VerifyResultDlg(appl, terminalsErrorInfo, System.Windows.Forms.Application.OpenForms[0], false))
                                        vrd.ShowDialog(System.Windows.Forms.Application.OpenForms[0]);
                            }
                        }
                    }


                    if (doc != null)
                        doc.Close(false);
                }

                string logString = string.Format(Messages.Get("PublishedTerminalLocally_PubPlugin"), terminalId) + " : " + (ok ? Messages.Get("Successful") : Messages.Get("Failed"));
                LogRoute.Log.Write(logString, LogRoute.Log.LogLevel.Error);
                appl.Window.PrintInfoMessage(logString, ok ? Color.Green : Color.Red, 5);
            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
            }
        }

        /// <param name="verifyFirst">Терминалы уже проверяются, не нужно проверять еще раз</param>
        private void PublishTerminalsLocallyInBackground(List<CAnchor> publishingTerminals, bool verifyFirst)
        {
            // Does for publishing what VerifyTerminalsLocallyInBackground does for verifying:
            // serializes the loaded terminals, then queues one item per terminal under one
            // progress job. With verifyFirst set, nothing is prepared or queued here, because the
            // verify workers queue the terminals that pass.
            List<Pair<CAnchor, StringBuilder>> nodesDocs = new List<Pair<CAnchor, StringBuilder>>(publishingTerminals.Count);
            try
            {
                if (!verifyFirst)
                {
                    // Results are cleared only when publishing without verification, so errors
                    // from a verify step stay visible alongside publish errors.
                    progress.Progress_JobStarted(Messages.Get("Publishing"), false);
                    lock (terminalsErrorInfo)
                        terminalsErrorInfo.Clear();

                    progress.Progress_TaskStarted(Messages.Get("PrepareForPublishing_PubPlugin"), publishingTerminals.Count, false);
                    foreach (CAnchor anc in publishingTerminals)
                    {
                        progress.Progress_Step();
                        var node = appl.Document.GetDictionaryRecord(anc);
                        if (node == null || nodeNamesResolver.IsTerminalNode(node))
                            nodesDocs.Add(new Pair<CAnchor, StringBuilder>(anc, (node == null || XmlWithSchemaDocument.IsPartialNode(node)) ? (StringBuilder)null : CreateXmlForNode(node)));
                    }
                }
            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
            }
            finally
            {
                progress.Progress_JobStopped();
            }
            if (!verifyFirst && nodesDocs.Count > 0)
            {
                try
                {
                    var jobId = progress.Progress_JobStarted(Messages.Get("Publishing"), true);
                    // As with verifying, the job counter is registered before any item is queued.
                    lock (publishingJobs)
                        publishingJobs.Add(jobId, nodesDocs.Count);
                    lock (publishingQueue)
                    {
                        int index = 1;
                        foreach (var nd in nodesDocs)
                        {
                            progress.Progress_TaskStarted(string.Format(Messages.Get("PublishEnqueueLocally_PubPlugin"), nd.First), 0, false, jobId);
                            var publishInBackgroungInfo = new PublishVerifyInBackgroungInfo() { NodeAnchor = nd.First, DocumentContent = nd.Second, JobId = jobId, Index = index++, Total = nodesDocs.Count };
                            publishingQueue.Enqueue(publishInBackgroungInfo);
                            progress.Progress_Step(jobId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogRoute.Log.Write(ex);
                }
            }
        }

        /// <summary>
        /// Publish dispatcher: the same loop as VerifyThreadFunc, over publishingQueue and
        /// currentPublishingTerminals. Both use the same thread-count setting, each for its own
        /// pipeline.
        /// </summary>
        private void PublishThreadFunc(object arg)
        {
            while (!stopEvent.WaitOne(10, false))
            {
                int availableThreads;
                Queue<PublishVerifyInBackgroungInfo> publishQueue;
                lock (publishingQueue)
                {
                    lock (currentPublishingTerminals)
                        availableThreads = PublishPluginSettings.ServerMaxPublishingVerifyingTerminalsThreads - currentPublishingTerminals.Count;
                    publishQueue = new Queue<PublishVerifyInBackgroungInfo>(availableThreads);
                    for (int i = 0; i < availableThreads; i++)
                    {
                        if (publishingQueue.Count <= 0)
                            break;
                        publishQueue.Enqueue(publishingQueue.Dequeue());
                    }
                }

                foreach (var v in publishQueue)
                {
                    try
                    {
                        //если узел еще публикуется, то публиковать его больше нет смысла.
                        lock (currentPublishingTerminals)
                        {
                            if (!currentPublishingTerminals.Contains(v.NodeAnchor))
                            {
                                currentPublishingTerminals.Add(v.NodeAnchor);
                                ThreadPool.QueueUserWorkItem(PublishTerminalLocallyInBackground, v);
                            }
                            else
                                LogRoute.Log.Write(string.Format(Messages.Get("DuplicateTerminal_PubPlugin"), v.NodeAnchor));
                        }
                    }
                    catch (Exception ex)
                    {
                        LogRoute.Log.Write(ex);
                    }
                }
            }
        }
        #endregion

        #region Генерация фалов для ручной выгрузки в терминал
        /// <summary>
        /// Generate command body. An empty generate-folder setting is first set to the publish
        /// folder. The work goes to GenerateViaPublishServer or GenerateLocally; exceptions are
        /// logged and return false, and inGenerate is cleared in finally.
        /// </summary>
        protected bool Generate(DownloadServerConnection downloadServer, bool forceXmlGrid)
        {
            if (inGenerate)
            {
                MessagesGUI.DisplayImpossible(Messages.Get("PublishInProgress_PubPlugin"));
                return false;
            }

            bool ok = false;
            inGenerate = true;
            try
            {
                publishedFiles.Clear();
                if (string.IsNullOrEmpty(PublishPluginSettings.GenerateFilesFolder))
                    PublishPluginSettings.GenerateFilesFolder = PublishPluginSettings.ConfigPublishFolder;
                ok = PublishPluginSettings.IsUsePublishServer ? GenerateViaPublishServer(downloadServer, forceXmlGrid) : GenerateLocally(forceXmlGrid);
            }
            catch (Exception ex)
            {
                appl.WriteLog(ex);
            }
            finally
            {
                inGenerate = false;
            }
            return ok;
        }

        /// <summary>
        /// Generates batch files for manual loading. The publish settings are switched to a
        /// temporary folder without FTP, and the selection is published synchronously. If any files
        /// were published and the user confirms the dialog, each terminal gets a batch file named
        /// after its ID in the chosen folder. The temporary folder is then deleted, and the
        /// settings are restored in finally.
        /// </summary>
        private bool GenerateLocally(bool forceXmlGrid)
        {
            bool ok = false;
            string publishFolder = PublishPluginSettings.ConfigPublishFolder;
            bool ftpFlag = PublishPluginSettings.ConfigPublishFolderFTPFlag;
            try
            {
                PublishPluginSettings.ConfigPublishFolder = Util.GetTempFolder("Generate", false);
                PublishPluginSettings.ConfigPublishFolderFTPFlag = false;
                if (Publish(null, forceXmlGrid, false, false, false) && publishedFiles.Keys.Count > 0)
                {
                    GenerateDialog dlg = new GenerateDialog();
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        foreach (string terminalId in publishedFiles.Keys)
                        {
                            StringBuilder sbPathBat = new StringBuilder();
                            // Example: a port value of 0 and a speed of 115200 give "-p1
                            // -b115200", since the dialog's port value is increased by one.
                            sbPathBat.AppendFormat(@"ddl.exe -p{0} -b{1} ", dlg.ComPort + 1, dlg.ComSpeed);
                            StringBuilder sbUnZipFiles = new StringBuilder("*UNZIP2=");
                            StringBuilder sbIncludeFiles = new StringBuilder();

                            bool pkgInstFileExists = false;
                            foreach (string filePath in publishedFiles[terminalId])
                            {
                                string fileName = Path.GetFileName(filePath);
                                string ext = fileName != null ? Path.GetExtension(fileName) : null;
                                // Only published .zip files, in any letter case, go into the
                                // command line. Other files are ignored.
                                if (ext != null && ext.Equals(@".zip", StringComparison.OrdinalIgnoreCase))
                                {
                                    bool zipHasPkgInst = false;
                                    string zipSubFolder = null;
                                    // The zip is searched for anywhere under the temporary publish
                                    // folder, and the part of its directory below that folder is
                                    // kept. Example: publish folder C:\T and file C:\T\T1\a.zip
                                    // give the subfolder \T1\ and the copy source C:\T\T1\a.zip.
                                    string[] filesFound = Directory.GetFiles(PublishPluginSettings.ConfigPublishFolder, fileName, SearchOption.AllDirectories);
                                    if (filesFound.Length > 0)
                                    {
                                        string zipFolder = Path.GetDirectoryName(filesFound[0]) + @"\";
                                        zipSubFolder = zipFolder.Substring(PublishPluginSettings.ConfigPublishFolder.Length);
                                    }
                                    string folder = !string.IsNullOrEmpty(zipSubFolder) ? PublishPluginSettings.ConfigPublishFolder + zipSubFolder : PublishPluginSettings.ConfigPublishFolder;
                                    string fileToCopyPath = folder + fileName;
                                    string generatedZipPath = dlg.GenerateFilesFolder + @"\" + fileName;
                                    // The copy overwrites a zip of the same name already in the
                                    // chosen folder.
                                    File.Copy(fileToCopyPath, generatedZipPath, true);
                                    // The copied zip is opened to check whether it has a file
                                    // entry named PkgInst.out, compared without regard to case.
                                    // The search stops at the first match.
                                    using (ICSharpCode.SharpZipLib.Zip.ZipFile zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(generatedZipPath))
                                    {
                                        for (int i = 0; i < zipFile.Count; ++i)
                                        {
                                            ICSharpCode.SharpZipLib.Zip.ZipEntry ze = zipFile[i];
                                            if (ze.IsFile && ze.Name.Equals("PkgInst.out", StringComparison.OrdinalIgnoreCase))
                                            {
                                                zipHasPkgInst = pkgInstFileExists = true;
                                                break;
                                            }
                                        }
                                    }
                                    sbIncludeFiles.AppendFormat(@"-i{0} ", fileName);
                                    // Only a zip that itself holds PkgInst.out gets the "F:" prefix.
                                    sbUnZipFiles.AppendFormat("{0}{1},", zipHasPkgInst ? @"F:" : "", fileName);
                                }
                            }
                            // Example: a.zip without PkgInst.out and b.zip with it give
                            // "*UNZIP2=a.zip,F:b.zip *GO=PkgInst.out setdrive.f -ia.zip -ib.zip "
                            // after the port and speed. The trailing comma of the unzip list is
                            // removed first. A terminal with no zip gets only the port and speed.
                            if (sbIncludeFiles.Length > 0)
                            {
                                sbUnZipFiles = sbUnZipFiles.Remove(sbUnZipFiles.Length - 1, 1);
                                if (pkgInstFileExists)
                                {
                                    sbUnZipFiles.AppendFormat(" *GO={0}", "PkgInst.out");
                                    sbUnZipFiles.Append(" setdrive.f");
                                }
                                sbPathBat.Append(sbUnZipFiles);
                                sbPathBat.Append(@" ");
                                sbPathBat.Append(sbIncludeFiles);
                            }
                            // The batch file is named after the terminal ID, for example T1.bat,
                            // and File.CreateText overwrites an existing one.
                            string pathBat = dlg.GenerateFilesFolder + @"\" + terminalId + @".bat";
                            using (StreamWriter sw = File.CreateText(pathBat))
                            {
                                sw.WriteLine(sbPathBat);
                                sw.Close();
                            }
                        }
                        ok = true;
                    }
                }
                // The temporary folder is deleted whether or not anything was generated, but not
                // when an exception leaves the block.
                Directory.Delete(PublishPluginSettings.ConfigPublishFolder, true);
            }
            finally
            {
                PublishPluginSettings.ConfigPublishFolder = publishFolder;
                PublishPluginSettings.ConfigPublishFolderFTPFlag = ftpFlag;
            }
            return ok;
        }

        /// <summary>
        /// Server generation. The flag makes the verify or publish path send a generate request
        /// instead of a publish request. Publish runs synchronously, without messages or logging.
        /// </summary>
        private bool GenerateViaPublishServer(DownloadServerConnection downloadServer, bool forceXmlGrid)
        {
            generateAfterPublish = true;
            return Publish(downloadServer, forceXmlGrid, false, false, false);
        }
        #endregion
        #region Словари, необходимые для публикации

        /// <summary>
        /// Догружает из БД в документ записи публикуемых словарей и словари, на которые они ссылаются.
        /// </summary>
        private void LoadForcedForPublishDictionaries(bool needLock = true)
        {
            // With needLock, the document lock is held for the whole walk, and a false result from
            // LockDocumentProcessing skips loading. Dictionaries are the children of the
            // document's first node. Only those whose schema has the Published attribute get their
            // partial records loaded in full and their references followed.
            if (!needLock || appl.Document.LockDocumentProcessing(-1))
            {
                try
                {
                    for (XmlNodeCM dictionary = appl.Document.Xml.FirstChild.FirstChild; dictionary != null; dictionary = dictionary.NextSibling)
                    {
                        XmlSchemaElement dictSchemaNode = appl.Document.GetSchemaElement(dictionary);
                        if (appl.Document.GetSchemaAttributeInternal(dictSchemaNode, "Lanlara:Published", false))
                        {
                            for (XmlNodeCM record = dictionary.FirstChild; record != null; record = record.NextSibling)
                                if (XmlWithSchemaDocument.IsPartialNode(record))
                                    appl.Document.LoadNodeAndReferenced(dictionary, ref record);
                            LoadForcedForPublishDictionariesHelper(dictionary);
                        }
                    }
                }
                finally
                {
                    if (needLock)
                        appl.Document.UnlockDocumentProcessing();
                }
            }
        }

        /// <summary>
        /// Walks every element below the node, depth first. For an element whose schema has an
        /// AnchorRef path and whose anchor reference is set, the referenced record is loaded: the
        /// whole target dictionary when the record is not in the document, or the record with its
        /// references when it is only partial.
        /// </summary>
        private void LoadForcedForPublishDictionariesHelper(XmlNodeCM node)
        {
            for (XmlNodeCM child = node.FirstChild; child != null; child = child.NextSibling)
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    XmlSchemaElement schemaNode = appl.Document.GetSchemaElement(child);
                    string anchorRef = appl.Document.GetSchemaAttributeInternal(schemaNode, "Lanlara:AnchorRef", null);
                    if (!string.IsNullOrEmpty(anchorRef))
                    {
                        CAnchor anc = XmlWithSchemaDocument.GetRecordAnchorRef(child, false);
                        if (!anc.IsEmpty())
                        {
                            XmlNodeCM dst = appl.Document.GetDictionaryRecord(anc);
                            XmlNodeCM src = appl.Document.GetNodeByPath(appl.Document.Xml.DocumentElement, anchorRef);
                            if (src == null)
                            {
                                // When the path does not resolve, its second segment is taken as
                                // the dictionary name. For example, /Currencies/Currency splits
                                // into an empty first part, Currencies and Currency, so Currencies
                                // is used. A path without a separator leaves src null.
                                string[] folders = anchorRef.Split(new char[] { '/', '\\' });
                                if (folders.Length > 1)
                                    src = XmlWithSchemaDocument.GetDictionary(appl.Document.Xml, folders[1]);
                            }
                            else
                            {
                                // A resolved path is widened to the dictionary that contains the
                                // node it points to.
                                src = XmlWithSchemaDocument.GetDictionaryForNode(src);
                            }
                            if (dst == null)
                                appl.Document.LoadDictionary(src);
                            else if (XmlWithSchemaDocument.IsPartialNode(dst))
                                appl.Document.LoadNodeAndReferenced(src, ref dst);
                        }
                    }
                    LoadForcedForPublishDictionariesHelper(child);
                }
            }
        }

        /// <summary>
        /// Loads the first level from the database for each dictionary whose schema has
        /// subdictionaries.
        /// </summary>
        private static void LoadSubdictionaries(XmlWithSchemaDocument document)
        {
            for (XmlNodeCM dictionary = document.Xml.FirstChild.FirstChild; dictionary != null; dictionary = dictionary.NextSibling)
            {
                XmlSchemaElement dictSchemaNode = document.GetSchemaElement(dictionary);
                if (document.CheckForSubdictionaries(dictSchemaNode))
                    document.LoadFirstLevelOfDictionaryFromDB(dictionary, null, DB.DictionarySortType.None);
            }
        }

        #endregion

        #region Обработчики событий плагина
        /// <summary>
        /// Forwards the event to the host, then files the published path under the ID of the
        /// terminal that is the node itself or its nearest ancestor. A node outside any terminal is
        /// not recorded. Background workers do not attach this handler; they collect their paths
        /// themselves.
        /// </summary>
        void publisher_FilePublished(TerminalPublisher.FilePublishedHandlerArgs args)
        {
            appl.FireFilePublished(args.FileName, args.Node);
            XmlNodeCM node = args.Node;
            while (node != null)
            {
                if (nodeNamesResolver.IsTerminalNode(node, false))
                    break;
                node = node.ParentNode;
            }
            if (node != null)
            {
                string terminalId = nodeNamesResolver.GetTerminalID(node, false);
                if (terminalId != null)
                {
                    if (!publishedFiles.ContainsKey(terminalId))
                        publishedFiles.Add(terminalId, new List<string>());
                    publishedFiles[terminalId].Add(args.FileName);
                }
            }
        }

        /// <summary>
        /// Passes the file name by reference, so host handlers can change it.
        /// </summary>
        void publisher_FilePublishing(TerminalPublisher.FilePublishingHandlerArgs args)
        {
            appl.FireFilePublishing(ref args.FileName, args.Node);
        }

        /// <summary>
        /// Forwards a published tag to the host.
        /// </summary>
        void publisher_BerTlvTagPublished(XmlNodeCM node, int id, Object value)
        {
            appl.FireBerTlvTagPublished(node, id, value);
        }

        void publisher_BerTlvTagPublishing(xTag.PublishFileGenerator.BerTlvTagPublishingHandlerArgs args)
        {
            appl.FireBerTlvTagPublished(args.Node, args.Id, args.Value);
        }

        /// <summary>
        /// Routes publisher messages to the loading window's log.
        /// </summary>
        private void publisher_PrintMessage(string s)
        {
            TerminalLoading.LogMessage(s);
        }
        #endregion
    }
}
