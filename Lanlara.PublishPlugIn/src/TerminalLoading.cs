/*
 * Shows one shared loading dialog that tracks uploads to terminals in three places: a log pane, a
 * statistics panel and one progress control per active terminal. The static Show and ShowMinimized
 * methods create the single Instance or reuse it. When the publish server is not in use, the form
 * owns a Loader whose events fill shared buffers and dictionaries, sometimes from threads other
 * than the UI thread. A 500 ms UI timer drains those buffers into the controls and removes
 * progress controls whose display deadline has passed. Closing clears the static state, so the
 * next Show builds a fresh dialog.
 */
#region using

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Lanlara.ConfigMaster;
using Lanlara.ConfigMaster.Automation;
using Lanlara.LogRoute;
using Lanlara.PublishLibrary;
using static Lanlara.PublishLibrary.Logger;
using Lanlara.PublishLoadingCommandProcessor;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Lanlara.WinAPI;
using Nevron.UI;
using Nevron.UI.WinForm.Controls;

#endregion

namespace Lanlara.PublishPlugIn
{
    /// <summary> Class for displaying loading progress
    /// </summary>
    public class TerminalLoading: LocalizableDialog
    {
        /// <summary>
        /// Display state for one terminal. prevValue and useTotal let one bar cover either the
        /// whole upload or only the current file. dateTimeForDelete decides when the timer may drop
        /// the control.
        /// </summary>
        private class LoadingProgressInfo
        {
            public TerminalLoadingProgressControl control;
            public string fileName;
            /// <summary>
            /// Control value saved when the file changes; in useTotal mode the bar shows prevValue
            /// plus the current file's progress. Example: file A ends at 400 of a 1000 total, then
            /// file B reports 100, so prevValue is 400 and the bar shows 500.
            /// </summary>
            public int prevValue;
            public bool useTotal;
            /// <summary>
            /// Starts at MinValue, and each progress or processed event moves it 10 seconds ahead.
            /// The timer removes a control only after this moment has passed.
            /// </summary>
            public DateTime dateTimeForDelete = DateTime.MinValue;
        }

        public static Document Document { get; set; }
        public static TerminalLoading Instance { get; private set; }
        public static Lanlara.ConfigMaster.Automation.Application Application { get; set; }
        /// <summary>
        /// The value is stored statically even when no dialog exists. When a dialog exists and the
        /// publish server is off, it is handed to the loader, and the loader is created first if
        /// needed. Null is stored and forwarded as is.
        /// </summary>
        public static List<XmlNodeCM> SelectedTerminals
        {
            get
            {
                return selectedTerminals;
            }
            set
            {
                selectedTerminals = value;
                if (Instance != null && !PublishPluginSettings.IsUsePublishServer)
                {
                    if (Instance.loader == null)
                    {
                        Instance.CreateLoader();
                    }
                    Instance.loader.SelectedTerminals = selectedTerminals;
                }
            }
        }
        public static PlugIn Plugin { get; private set; }

        /// <summary>
        /// Shared log text. LogMessage appends to it under a lock on the builder itself, and the
        /// timer copies it into the events box, trimming the front to the box's MaxLength. The
        /// constructor and the Closed handler empty it.
        /// </summary>
        private static readonly StringBuilder uploadResult = new StringBuilder(65536);
        private static List<XmlNodeCM> selectedTerminals = new List<XmlNodeCM>();

        /// <summary>
        /// Terminals that are still reporting progress, keyed by terminal id. This list and
        /// loadingTerminalsForDelete are guarded by lockObject.
        /// </summary>
        private readonly Dictionary<string, LoadingProgressInfo> loadingTerminals = new Dictionary<string, LoadingProgressInfo>();
        /// <summary>
        /// Finished or stale terminals whose controls stay visible until their deadline passes.
        /// Matching is by control Name, which holds the terminal id.
        /// </summary>
        private readonly List<LoadingProgressInfo> loadingTerminalsForDelete = new List<LoadingProgressInfo>();
        /// <summary>
        /// Controls built on the UI thread inside OnProgress but added to the panel only by the
        /// timer. The list has its own lock, separate from lockObject.
        /// </summary>
        private readonly List<LoadingProgressInfo> loadingTerminalsForCreating = new List<LoadingProgressInfo>();
        /// <summary>
        /// Once 50 terminals are in loadingTerminals, a new terminal gets no control. Its later
        /// progress events then find no entry and change nothing.
        /// </summary>
        private const int maxLoadingTerminalsShowProgress = 50; //for off grozmojnih zagruzok ne pokazivat progress
        private const int secondsShowLoadedTerminals = 10; //for how long to show loaded terminals

        /// <summary>
        /// Counters shown in the statistics panel. SetStatistic fills them when a publish server is
        /// used; otherwise OnTerminalProcessed increments them locally. The timer reads them under
        /// a lock on this object.
        /// </summary>
        private static readonly StatisticInfo statistic = new StatisticInfo();

        #region events & delegats

        public static event Loader.OnPublishNeededHandler OnPublishNeeded;
        public static event Loader.OnParametersRepackNeededHandler OnParametersRepackNeeded;
        public static event OnMinimizeHandler OnMinimize;
        public static event OnCloseHandler OnClose;
        public static event OnRestoreHandler OnRestore;

        public delegate void OnMinimizeHandler();
        public delegate void OnCloseHandler();
        public delegate void OnRestoreHandler();

        #endregion

        #region other methods

        /// <summary>
        /// displayMessages goes back to true because Stop and cancel turn it off.
        /// </summary>
        public static void Show(Document doc, PlugIn plugin, IWin32Window parent, List<XmlNodeCM> selected)
        {
            displayMessages = true;

            // Reusing the dialog: it swaps Document and Plugin, copies the selection so later
            // changes to the caller's list have no effect, and restores a minimized window,
            // raising OnRestore. In dockable mode it also restarts a local loader whose thread has
            // ended.
            if (Instance != null)
            {
                Document = doc;
                Plugin = plugin;
                Instance.Focus();
                SelectedTerminals = selected != null ? new List<XmlNodeCM>(selected) : null;
                // если для диалога загрузки установлено свойство "свернутый", то развернуть
                if (Instance.WindowState == FormWindowState.Minimized)
                {
                    Instance.Visible = true;
                    Instance.WindowState = FormWindowState.Normal;
                    if (OnRestore != null)
                        OnRestore();
                }
                
                if (Settings.DockableInterface
                    && !PublishPluginSettings.IsUsePublishServer
                    && Instance.loader != null 
                    && !Instance.loader.IsThreadAlive)
                    Instance.loader.Restart();	
            }
            else
            {
                // SelectedTerminals is set after the constructor so that Instance exists and the
                // value reaches the loader the constructor made. The form is shown modeless; its
                // Load handler starts the loader and the timer.
                Instance = new TerminalLoading(doc, plugin);
                SelectedTerminals = selected != null ? new List<XmlNodeCM>(selected) : null;
                Instance.Show(parent);
            }
        }

        /// <summary>
        /// Passes a null selection through Show, then hides and minimizes the form and raises
        /// OnMinimize. A second Show(parent) call is needed when Show has just created the form.
        /// </summary>
        public static void ShowMinimized(Document doc, PlugIn plugin, IWin32Window parent)
        {
            Show(doc, plugin, parent, null);
            Instance.Visible = false;
            Instance.WindowState = FormWindowState.Minimized;
            Instance.Show(parent);

            if (OnMinimize != null)
                OnMinimize();
        }

        public static void ShowWindow()
        {
            if (Instance != null)
            {
                Instance.Focus();

                // если для диалога загрузки установлено свойство "свернутый", то развернуть
                if (Instance.WindowState == FormWindowState.Minimized)
                {
                    Instance.Visible = true;
                    Instance.WindowState = FormWindowState.Normal;
                    if (OnRestore != null)
                        OnRestore();
                }
            }
        }

        /// <summary>
        /// With immediately set, it also stops the timer and closes the form. Otherwise only the
        /// loader stops and the log pane stops refreshing, while the form stays open. Errors from
        /// loader.Stop are logged rather than thrown, so closing still happens.
        /// </summary>
        public static void Stop(bool immediately)
        {
            if (Instance != null)
            {
                displayMessages = false;
				
				// останавливаем процесс закачки
                try
                {
                    if (!PublishPluginSettings.IsUsePublishServer && Instance.loader != null)
                    	Instance.loader.Stop(immediately, true);
                }
                catch (Exception ex)
                {
                    Application.WriteLog(ex);
                }

                if (immediately)
                {
                    Instance.timer.Stop();
                    Instance.Close();
                }
                Application.WriteLog("stopped " + (immediately ? "immediately" : ""), Log.LogLevel.Verbose);
            }
        }

        /// <summary>
        /// Dereferences Instance directly, so a dialog must already exist when this is called.
        /// </summary>
        public static void Restart()
        {
            if (Instance.loader != null)
                Instance.loader.Restart();
        }

        /// <summary>
        /// Private, so dialogs are created only through Show. A font from settings is applied to
        /// the log box and the statistics label, and the Stop button is disabled in dockable mode.
        /// The shared log left over from an earlier dialog is cleared.
        /// </summary>
        private TerminalLoading(Document doc, PlugIn plugin)
        {		
            InitializeComponent();
            Localize();
            this.SetDoubleBuffered(true);
            Font f = Settings.CreateFontFromString(Settings.FontString);
            if (f != null)
            {
                this.events.Font = f;
                this.statisticRichTextLabel.Item.Style.FontInfo = NThemeFontInfo.FromFont(f);
            }

            Document = doc;
            Plugin = plugin;
            this.cancel.Enabled = !Settings.DockableInterface;

            uploadResult.Length = 0;
            wasChangeUploadResult = false;
            if (!PublishPluginSettings.IsUsePublishServer)
            {
                CreateLoader();
            }
        }

        /// <summary>
        /// Wires the loader's callbacks to this form. OnTerminalLoaded is a static Loader event and
        /// is subscribed at type level. The two static pass-through events are combined with the
        /// handlers they hold right now, so handlers added to TerminalLoading.OnPublishNeeded or
        /// OnParametersRepackNeeded after this point do not reach this loader.
        /// </summary>
        private void CreateLoader()
        {
            loader = new Loader(false);

            loader.IsLoadingFeatureEnabled = true;
            loader.ApplLogWrite += LogMessageToLog;
            loader.ApplLogWriteException += LogExceptionToLog;
            loader.ApplLogWriteWithSubstr += SubstrMessageToLog;

            loader.PrintMessage += LogMessage;
            loader.OnParametersRepackNeeded += OnParametersRepackNeeded;
            loader.OnPublishNeeded += OnPublishNeeded;
            loader.OnProgress += OnProgress;
            loader.OnTerminalProcessed += OnTerminalProcessed;
            Loader.OnTerminalLoaded += Loader_OnTerminalLoaded;
            loader.OnTerminalConnecting += loader_OnTerminalConnecting;
        }

        /// <summary>
        /// Stop(true) runs first, and only then are the loader handlers detached. Instance is
        /// cleared before the base class disposes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            Stop(true);
            if (loader != null)
            {
                loader.ApplLogWrite -= LogMessageToLog;
                loader.ApplLogWriteException -= LogExceptionToLog;
                loader.ApplLogWriteWithSubstr -= SubstrMessageToLog;
                loader.PrintMessage -= LogMessage;
                loader.OnParametersRepackNeeded -= OnParametersRepackNeeded;
                loader.OnPublishNeeded -= OnPublishNeeded;
                loader.OnProgress -= OnProgress;
                loader.OnTerminalProcessed -= OnTerminalProcessed;
                loader.OnTerminalConnecting -= loader_OnTerminalConnecting;
            }
            Loader.OnTerminalLoaded -= Loader_OnTerminalLoaded;
            Instance = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Null or empty messages are dropped. Others are logged at Verbose level and appended as
        /// "HH:mm:ss.fff", two spaces, then the message, and the flag is set so the next timer tick
        /// redraws the box.
        /// </summary>
        public static void LogMessage(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                Log.Write("Msg", message, Log.LogLevel.Verbose);

                lock (uploadResult)
                {
                    uploadResult.AppendLine(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + message);
                    wasChangeUploadResult = true;
                }
            }
        }

        private static void LogMessageToLog(string message, Log.LogLevel level)
        {
            Application.WriteLog(message, level);
        }

        private static void SubstrMessageToLog(string message, string[] strFormatParams, Log.LogLevel level)
        {
            Log.Write(message, strFormatParams, level);
		}

        private static void LogExceptionToLog(Exception ex, Log.LogLevel level)
        {
            Log.Write(ex, level);
		}
        
        /// <summary>
        /// The full exception goes to the application log, but the on-screen log gets only
        /// ex.Message, with a timestamp.
        /// </summary>
        public static void LogMessage(Exception ex)
        {
            Application.WriteLog(ex);

            lock (uploadResult)
            {
                uploadResult.AppendLine(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + ex.Message);
                wasChangeUploadResult = true;
            }
        }

        /// <summary>
        /// Set under the uploadResult lock whenever the buffer changes. The timer rewrites the text
        /// box only while it is true, then clears it.
        /// </summary>
        private static bool wasChangeUploadResult = false;

        /// <summary>
        /// When false, the timer leaves the log box untouched even if new text arrives.
        /// </summary>
        private static bool displayMessages = true;

        private Loader loader;

        private FlowLayoutPanelEx terminalsFlowLayoutPanel;

        /// <summary>
        /// In dockable mode the host gets the decorator that holds all of the content, tagged with
        /// the caption key, instead of the form.
        /// </summary>
        public Control GetControl()
        {
            if (Settings.DockableInterface)
            {
                NDecorator1.Tag = "%DialogTerminalLoading%";
                return NDecorator1;
            }

            return this;
        }

        /// <summary>
        /// Lets callers outside the loader feed progress into the same handler that the loader's
        /// OnProgress event uses.
        /// </summary>
        public void Progress(string terminalid, string filename, int currentprogress, int filesize, int totalsize)
        {
            OnProgress(terminalid, filename, currentprogress, filesize, totalsize);
        }

        /// <summary>
        /// Entry point that runs the same completion handling the loader's OnTerminalProcessed
        /// event triggers.
        /// </summary>
        public void TerminalProcessed(string terminalName, string serialNumber, bool result, Loader.ProcessedResult processedResult)
        {
            OnTerminalProcessed(terminalName, serialNumber, result, processedResult);
        }

        /// <summary>
        /// Set once by cancel_Click. After that the timer is not restarted and a tick closes the
        /// form.
        /// </summary>
        private bool isCancelled = false;

        private SplitContainer splitContainer1;
        private NRichTextLabel statisticRichTextLabel;
        private NShadowDecorator nShadowDecorator1;

        private static string statisticServerAddress;
        /// <summary>
        /// Copies the incoming counters and the server address under the statistic lock, so the
        /// timer never shows a half-updated set.
        /// </summary>
        public static void SetStatistic(string serverAddressPort, StatisticInfo info)
        {
            lock (statistic)
            {
                statistic.Fill(info);
                statisticServerAddress = serverAddressPort;
            }
        }

        /// <summary>
        /// Linear search by control Name. OnProgress calls it while already holding lockObject,
        /// which works because Monitor locks are reentrant. Returns the first match, or null.
        /// </summary>
        private LoadingProgressInfo FindLoadingTerminalForDelete(string terminalId)
        {
            LoadingProgressInfo result = null;
            lock (lockObject)
            {
                foreach (var info in loadingTerminalsForDelete)
                    if (info.control.Name == terminalId)
                    {
                        result = info;
                        break;
                    }
            }
            return result;
        }

        #endregion
        
        #region methods

        private readonly object lockObject = new object();

        /// <summary>
        /// MaxValue means no restart is pending. Loader_OnTerminalLoaded sets a real time, and the
        /// timer restarts the loader once that time has passed.
        /// </summary>
        DateTime timeForRestartLoader = DateTime.MaxValue;
        private void timer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped while a tick runs and restarted in finally, so a slow tick
            // never overlaps the next one.
            timer.Stop();//stop, chtoby ne nasla drug na druga

            try
            {
                // && binds tighter than ||. The UI refreshes while a local loader thread is alive,
                // or while a publish server is used and the dialog is not cancelled. Otherwise a
                // cancelled dialog closes.
                if (!PublishPluginSettings.IsUsePublishServer 
                    && loader != null && loader.IsThreadAlive
                    || PublishPluginSettings.IsUsePublishServer && !isCancelled)
                {
                    //show log
                    if (displayMessages)
                    {
                        lock (uploadResult)
                        {
                            if (wasChangeUploadResult)
                            {
                                try
                                {
                                    // Freezes painting of the box while its whole text is
                                    // replaced; finally always unlocks it.
                                    WinAPI.WinAPI.LockWindowUpdate(events.Handle);

                                    // With the caret at the start or end and nothing selected, the
                                    // view follows the newest text. Otherwise the user's selection
                                    // is put back after the text is replaced.
                                    var cursorToEnd = (events.SelectionStart == events.Text.Length || events.SelectionStart == 0)
                                                      && events.SelectionLength == 0;

                                    // save selection
                                    var selectionLength = events.SelectionLength;
                                    var selectionStart = events.SelectionStart;

                                    // Drops the oldest characters so the newest fit. Example:
                                    // MaxLength 1000 and a buffer of 1200 characters removes the
                                    // first 200.
                                    if (uploadResult.Length > events.MaxLength)
                                    {
                                        uploadResult.Remove(0, uploadResult.Length - events.MaxLength);
                                    }

                                    events.Text = uploadResult.ToString();

                                    if (cursorToEnd)
                                    {
                                        events.Select(uploadResult.Length, 0);
                                    }
                                    else
                                    {
                                        // restore selection
                                        events.Select(selectionStart, selectionLength);
                                    }

                                    events.ScrollToCaret();
                                }
                                finally
                                {
                                    WinAPI.WinAPI.LockWindowUpdate(IntPtr.Zero);
                                }
                                
                                wasChangeUploadResult = false;
                            }
                        }
                    }

                    //show statistic info
                    lock (statistic)
                    {
                        // With a publish server the reported count is shown; locally it is the
                        // loader's FTP plus SA counts. A negative result is shown as 0.
                        int loadings = PublishPluginSettings.IsUsePublishServer 
                            ? statistic.Loading : (loader != null ? loader.LoadingsInProgressFTP + loader.LoadingsInProgressSA : 0);
                        if (loadings < 0) { loadings = 0; }
                        // Lines are joined with <br/> markup, which the rich text label renders as
                        // line breaks.
                        var info = String.Format(Messages.Get("StatisticServerAddress_PubPlugin"), statisticServerAddress) + "<br/><br/>" +
                                   String.Format(Messages.Get("StatisticTotalLoaded_PubPlugin"), statistic.TotalLoaded) + "<br/>" +
                                   String.Format(Messages.Get("StatisticLoading_PubPlugin"), loadings) + "<br/>" +
                                   String.Format(Messages.Get("StatisticSuccesfullyLoaded_PubPlugin"), statistic.SuccessfullyLoaded) + "<br/>" +
                                   String.Format(Messages.Get("StatisticFailedLoaded_PubPlugin"), statistic.FailedLoaded) + "<br/>" +
                                   String.Format(Messages.Get("StatisticAvailableConnections_PubPlugin"), statistic.AvailableConnections) + "<br/><br/>" +
                                   String.Format(Messages.Get("StatisticTotalVerified_PubPlugin"), statistic.TotalVerified) + "<br/>" +
                                   String.Format(Messages.Get("StatisticTotalPublished_PubPlugin"), statistic.TotalPublished) + "<br/>" +
                                   String.Format(Messages.Get("StatisticVerifying_PubPlugin"), statistic.Verifying) + "<br/>" +
                                   String.Format(Messages.Get("StatisticPublishing_PubPlugin"), statistic.Publishing)
                                   ;
                        statisticRichTextLabel.Text = info;
                    }

                    // add controls
                    lock (loadingTerminalsForCreating)
                    {
                        // The queued controls are added between SuspendLayout and ResumeLayout, so
                        // the panel lays out once, and the queue is emptied.
                        terminalsFlowLayoutPanel.SuspendLayout();
                        foreach (var info in loadingTerminalsForCreating)
                        {
                            terminalsFlowLayoutPanel.Controls.Add(info.control);
                        }
                        loadingTerminalsForCreating.Clear();
                        terminalsFlowLayoutPanel.ResumeLayout();
                    }
                }
                else if (isCancelled)
                    Close();

                // Waits at most 100 ms for lockObject. The progress handlers hold it while they
                // Invoke onto this UI thread, so when the lock is busy the cleanup is skipped
                // until a later tick.
                if (Monitor.TryEnter(lockObject, 100))
                {
                    try
                    {
                        terminalsFlowLayoutPanel.SuspendLayout();
                        var forRemove = new List<Pair<string, LoadingProgressInfo>>();
                        // First pass: an active terminal whose deadline has passed and whose
                        // control is already on the panel is moved to the delete list. Dictionary
                        // removal waits until after the loop, because the keys are being
                        // enumerated.
                        foreach (string terminalId in loadingTerminals.Keys)
                        {
                            var info = loadingTerminals[terminalId];
                            foreach (Control control in terminalsFlowLayoutPanel.Controls)
                            {
                                if (info.dateTimeForDelete < DateTime.Now && control == info.control)
                                {
                                    loadingTerminalsForDelete.Add(info);
                                    forRemove.Add(new Pair<string, LoadingProgressInfo>(terminalId, info));
                                }
                            }
                        }
                        foreach (var pair in forRemove)
                        {
                            loadingTerminals.Remove(pair.First);
                        }
                        
                        // Second pass: any expired control is removed from the panel and the list.
                        // i-- keeps the index on the next item, and break leaves the control loop
                        // after a removal. A stale terminal moved here by the first pass is
                        // removed in the same tick, since its deadline has already passed.
                        for (int i = 0; i < loadingTerminalsForDelete.Count; i++)
                        {
                            var info = loadingTerminalsForDelete[i];
                            foreach (Control control in terminalsFlowLayoutPanel.Controls)
                            {
                                if (info.dateTimeForDelete < DateTime.Now && control == info.control)
                                {
                                    if (terminalsFlowLayoutPanel.Controls.Contains(control))
                                        terminalsFlowLayoutPanel.Controls.Remove(control);
                                    loadingTerminalsForDelete.Remove(info);
                                    i--;
                                    break;
                                }
                            }
                        }
                        terminalsFlowLayoutPanel.ResumeLayout();
                    }
                    finally
                    {
                        Monitor.Exit(lockObject);
                    }
                }

                // Restarts the loader after the delay that Loader_OnTerminalLoaded scheduled, then
                // clears the schedule so the restart happens only once.
                if (Settings.DockableInterface
                    && !PublishPluginSettings.IsUsePublishServer
                    && DateTime.Now > timeForRestartLoader)
                {
					if (loader != null)
                    	loader.Restart();
                	timeForRestartLoader = DateTime.MaxValue;
                }
            }
            catch (Exception ex)
            {
                Application.WriteLog(ex);
            }
            finally
            {
                // Restarting in finally keeps updates running after an exception, and stops them
                // for good once the dialog is cancelled.
                if (!isCancelled)
                    timer.Start();
            }
        }

        /// <summary>
        /// The isCancelled guard makes the body run only once. Close raises FormClosing, which
        /// calls this method again, and that second call then does nothing.
        /// </summary>
        private void cancel_Click(object sender, EventArgs e)
        {
            if (!isCancelled)
            {
                // если еще грузим, то спрашиваем
                if (!PublishPluginSettings.IsUsePublishServer && loader != null && loader.LoadingsInProgressSA > 0 && MessagesGUI.MessageBox(this,
                        string.Format(Messages.Get("LoadingsInProgress"), loader.LoadingsInProgressSA), Messages.Get("Confirm"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                cancel.Enabled = false;
                LogMessage(Messages.Get("StoppingLoading"));
                displayMessages = false;
                if (!PublishPluginSettings.IsUsePublishServer)
                {
                    try
                    {
                    	if (loader != null)
                        	loader.Stop(true, true);
                    }
                    catch (Exception ex)
                    {
                        LogMessage(ex);
                    }
                }
                isCancelled = true;
                // Called from FormClosing the window is closing already; closing it again from
                // there crashes Mono.
                if (!(e is FormClosingEventArgs))
                    Close();
            }
        }

        /// <summary>
        /// Clears the static Document and Instance so the next Show builds a new dialog, raises
        /// OnClose and empties the shared log.
        /// </summary>
        private void TerminalLoading_Closed(object sender, EventArgs e)
        {
            Document = null;
            Instance = null;

            if (OnClose != null)
                OnClose();

            uploadResult.Length = 0;
            wasChangeUploadResult = false;
        }

        private void TerminalLoading_FormClosing(object sender, FormClosingEventArgs e)
        {
            cancel_Click(sender, e);
        }

        private void TerminalLoading_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            // The help topic id is passed exactly as it stands.
            ContextHelp.Show(this, "107");
        }

        /// <summary>
        /// Acts only when something has subscribed to OnMinimize. The minimized form is then hidden
        /// as well.
        /// </summary>
        private void TerminalLoading_Resize(object sender, EventArgs e)
        {
            // если для диалога загрузки установлено свойство "свернутый", то прячем его и прерываем процесс
            if (WindowState == FormWindowState.Minimized && OnMinimize != null)
            {
                Visible = false;
                OnMinimize();
            }
        }

        /// <summary>
        /// Stops the loader without the immediate flag. In dockable mode it also schedules a
        /// restart COMTimeout seconds later, which the timer carries out.
        /// </summary>
        private void Loader_OnTerminalLoaded(DocumentProxy doc, string terminalName, string serialNumber, string sam)
        {
            if (loader != null)
            {
                loader.Stop(false, false);
                if (Settings.DockableInterface
                    )
                {
                    timeForRestartLoader = DateTime.Now.AddSeconds(PublishPluginSettings.COMTimeout);
                }
            }
        }

        /// <summary>
        /// Ignored unless the dialog is visible or minimized. The terminal is handled in one of
        /// three ways: revived from the delete list, updated if already active, or given a new
        /// control if under the cap.
        /// </summary>
        void OnProgress(string terminalid, string filename, int currentprogress, int filesize, int totalsize)
        {
            try
            {
                if (Instance != null && (Instance.Visible || Instance.WindowState == FormWindowState.Minimized))
                {
                    lock (lockObject)
                    {
                        LoadingProgressInfo info = FindLoadingTerminalForDelete(terminalid);
                        bool foundInForDelete = info != null;
                        // When a terminal that is already lingering in the delete list reports
                        // progress again, its deadline is pushed back and it is moved from that
                        // list back into loadingTerminals.
                        if (foundInForDelete)
                        {
                            // если повторно началась загрузка терминала, то его нужно переместить со скрытия в показ
                            info.dateTimeForDelete = DateTime.Now.AddSeconds(secondsShowLoadedTerminals);
                            loadingTerminalsForDelete.Remove(info);
                            loadingTerminals[terminalid] = info;
                        }
                        else if (loadingTerminals.ContainsKey(terminalid))
                        {
                            info = loadingTerminals[terminalid];
                        }

                        // The new control starts at 0 with an empty fileName, so progress from
                        // this first event is not drawn. The next event sees a different file name
                        // and takes the update branch. MaxValue falls back from the total to the
                        // file size and then to 1. Example: total 0 and file 800 gives max 800
                        // with per-file mode.
                        if (!loadingTerminals.ContainsKey(terminalid) && !foundInForDelete)
                        {
                            if (loadingTerminals.Count < maxLoadingTerminalsShowProgress)
                            {
                                // Controls must be created on the UI thread, so creation goes
                                // through Invoke. The dictionary entry is added inside that call,
                                // and the panel insert is left to the timer.
                                terminalsFlowLayoutPanel.Invoke((MethodInvoker)(() =>
                                    {
                                        var comp = new TerminalLoadingProgressControl
                                                       {
                                                           Name = terminalid,
                                                           TerminalName = terminalid,
                                                           MaxValue = totalsize > 0 ? totalsize : filesize > 0 ? filesize : 1,
                                                           Value = 0,
                                                           Font = events.Font
                                                       };
                                        var newInfo = new LoadingProgressInfo()
                                                          {
                                                              control = comp,
                                                              fileName = "",
                                                              prevValue = 0,
                                                              useTotal = totalsize > 0,
                                                              dateTimeForDelete = DateTime.Now.AddSeconds(secondsShowLoadedTerminals)
                                                          };
                                        loadingTerminals.Add(terminalid, newInfo);
                                        lock (loadingTerminalsForCreating)
                                        {
                                            loadingTerminalsForCreating.Add(newInfo);
                                        }
                                    }));
                            }
                        }
                        else
                        {
                            // On a file change, the current value is saved into prevValue. In
                            // per-file mode the bar restarts at 0 with a maximum equal to the new
                            // file size, or 1. Example: per-file mode, new file of 300 with 120
                            // done gives 120 of 300.
                            terminalsFlowLayoutPanel.Invoke((MethodInvoker)(() =>
                                {
                                    if (info != null)
                                    {
                                        // update text if file changed
                                        if (filename != info.fileName)
                                        {
                                            info.fileName = filename;
                                            info.prevValue = info.control.Value;
                                            info.control.FileName = Util.GetCompactFileName(filename, 30);
                                            if (!info.useTotal)
                                            {
                                                info.control.Value = 0;
                                                info.control.MaxValue = filesize > 0 ? filesize : 1;
                                            }
                                        }
                                        info.dateTimeForDelete = DateTime.Now.AddSeconds(secondsShowLoadedTerminals);

                                        if (info.useTotal)
                                        {
                                            info.control.Value = info.prevValue + currentprogress;
                                        }
                                        else
                                        {
                                            info.control.Value = currentprogress;
                                        }
                                    }
                                }));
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
        /// Marks a tracked terminal as finished. Success fills the bar; the colour shows the
        /// result. The entry moves to the delete list with a fresh 10-second deadline, and the
        /// timer removes it after that.
        /// </summary>
        private void OnTerminalProcessed(string terminalName, string serialNumber, bool result, Loader.ProcessedResult processedResult)
        {
            try
            {
                if (Instance != null && (Instance.Visible || Instance.WindowState == FormWindowState.Minimized))
                {
                    lock (lockObject)
                    {
                        if (loadingTerminals.ContainsKey(terminalName))
                        {
                            // The same steps run either through Invoke or directly, depending on
                            // whether the caller is already on the UI thread.
                            if (terminalsFlowLayoutPanel.InvokeRequired)
                            {
                                terminalsFlowLayoutPanel.Invoke((MethodInvoker)(() =>
                                    {
                                        var info = loadingTerminals[terminalName];
                                        if (result)
                                            info.control.Value = info.control.MaxValue;
                                        info.control.TerminalColor = result ? Color.LightGreen : Color.LightSalmon;
                                        info.dateTimeForDelete = DateTime.Now.AddSeconds(secondsShowLoadedTerminals);
                                        loadingTerminalsForDelete.Add(info);
                                        loadingTerminals.Remove(terminalName);
                                    }));
                            }
                            else
                            {
                                var info = loadingTerminals[terminalName];
                                if (result)
                                    info.control.Value = info.control.MaxValue;
                                info.control.TerminalColor = result ? Color.LightGreen : Color.LightSalmon;
                                info.dateTimeForDelete = DateTime.Now.AddSeconds(secondsShowLoadedTerminals);
                                loadingTerminalsForDelete.Add(info);
                                loadingTerminals.Remove(terminalName);
                            }
                        }
                    }

                    // Counters change here only for the local loader; with a publish server
                    // SetStatistic supplies them. A result is logged even for terminals that had
                    // no control.
                    if (!PublishPluginSettings.IsUsePublishServer)
                    {
                        statistic.IncrementTotalLoaded();
                        if (result)
                            statistic.IncrementSuccessfullyLoaded();
                    }

                    // log
                    if (!PublishPluginSettings.IsUsePublishServer)
                    {
                        var info = new TerminalInfo()
                        {
                            TerminalID = terminalName,
                            Action = TerminalInfo.ActionType.LoadingDonw,
                            node = Plugin.FindTerminalNode(terminalName),
                            doc = new DocumentProxy(Document),
                            result = result,
                        };

                        Plugin.ModifyLogNode(info, false, false, true, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

		
        /// <summary>
        /// Supplies the document for a connecting terminal that is not already active. The
        /// terminal's own node is tried first, then the first selected terminal. Returns null
        /// otherwise, and also when the terminal is already being tracked.
        /// </summary>
        private DocumentProxy loader_OnTerminalConnecting(Loader.TerminalConnectingInfo info)
        {
            lock (lockObject)
            {
                if (!loadingTerminals.ContainsKey(info.TerminalId))
                {
                    // find settings file:
                    XmlNodeCM node = Plugin.FindTerminalNode(info.TerminalId);
                    if (node != null)
                    {
                        XmlWithSchemaDocument doc = Plugin.LoadNodeAndCreateDocument(XmlWithSchemaDocument.GetRecordAnchor(node));
                        return new DocumentProxy(doc);
                    }
                    if (selectedTerminals != null && selectedTerminals.Count > 0)
                    {
                        XmlWithSchemaDocument toLoadDoc = Plugin.LoadNodeAndCreateDocument(
                            XmlWithSchemaDocument.GetRecordAnchor(selectedTerminals[0]));
                        return new DocumentProxy(toLoadDoc);
                    }
                }
            }

            return null;
        }
        #endregion

        #region Windows Forms Designer generated code

        private Nevron.UI.WinForm.Controls.NButton cancel;
        private System.Windows.Forms.Timer timer;

        private NTextBox events;
        private System.ComponentModel.IContainer components = null;
        private Nevron.UI.WinForm.Controls.NDecorator NDecorator1;

        /// <summary>
        /// Lays out the form: the log box fills the top of a horizontal split, and the progress
        /// panel and statistics label share the bottom. The Stop button is anchored bottom right.
        /// The timer is set to 500 ms, and Load, FormClosing, Closed, Resize and HelpRequested are
        /// wired to their handlers here.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TerminalLoading));
            this.cancel = new Nevron.UI.WinForm.Controls.NButton();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.events = new Nevron.UI.WinForm.Controls.NTextBox();
            this.NDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.nShadowDecorator1 = new Nevron.UI.WinForm.Controls.NShadowDecorator();
            this.terminalsFlowLayoutPanel = new Lanlara.PublishPlugIn.FlowLayoutPanelEx();
            this.statisticRichTextLabel = new Nevron.UI.WinForm.Controls.NRichTextLabel();
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).BeginInit();
            this.NDecorator1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nShadowDecorator1)).BeginInit();
            this.nShadowDecorator1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.statisticRichTextLabel)).BeginInit();
            this.SuspendLayout();
            // 
            // cancel
            // 
            this.cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancel.Location = new System.Drawing.Point(672, 694);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(100, 25);
            this.cancel.TabIndex = 0;
            this.cancel.Text = "%DialogStopLoading%";
            this.cancel.UseVisualStyleBackColor = false;
            this.cancel.Click += new System.EventHandler(this.cancel_Click);
            // 
            // timer
            // 
            this.timer.Interval = 500;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // events
            // 
            this.events.Dock = System.Windows.Forms.DockStyle.Fill;
            this.events.Location = new System.Drawing.Point(0, 0);
            this.events.Multiline = true;
            this.events.Name = "events";
            this.events.ReadOnly = true;
            this.events.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.events.Size = new System.Drawing.Size(776, 319);
            this.events.TabIndex = 2;
            // 
            // NDecorator1
            // 
            this.NDecorator1.Controls.Add(this.splitContainer1);
            this.NDecorator1.Controls.Add(this.cancel);
            this.NDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.NDecorator1.Location = new System.Drawing.Point(0, 0);
            this.NDecorator1.Name = "NDecorator1";
            this.NDecorator1.Size = new System.Drawing.Size(784, 731);
            this.NDecorator1.TabIndex = 3;
            this.NDecorator1.Text = "%DialogTerminalLoading%";
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.splitContainer1.BackColor = System.Drawing.Color.Transparent;
            this.splitContainer1.Location = new System.Drawing.Point(4, 4);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.events);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.nShadowDecorator1);
            this.splitContainer1.Panel2.Controls.Add(this.statisticRichTextLabel);
            this.splitContainer1.Size = new System.Drawing.Size(776, 684);
            this.splitContainer1.SplitterDistance = 319;
            this.splitContainer1.TabIndex = 4;
            // 
            // nShadowDecorator1
            // 
            this.nShadowDecorator1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.nShadowDecorator1.Controls.Add(this.terminalsFlowLayoutPanel);
            this.nShadowDecorator1.Location = new System.Drawing.Point(0, 3);
            this.nShadowDecorator1.Name = "nShadowDecorator1";
            this.nShadowDecorator1.Size = new System.Drawing.Size(603, 354);
            this.nShadowDecorator1.TabIndex = 5;
            this.nShadowDecorator1.Text = "nShadowDecorator1";
            // 
            // terminalsFlowLayoutPanel
            // 
            this.terminalsFlowLayoutPanel.AutoScroll = true;
            this.terminalsFlowLayoutPanel.BackColor = System.Drawing.Color.Transparent;
            this.terminalsFlowLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.terminalsFlowLayoutPanel.Location = new System.Drawing.Point(1, 1);
            this.terminalsFlowLayoutPanel.Name = "terminalsFlowLayoutPanel";
            this.terminalsFlowLayoutPanel.Size = new System.Drawing.Size(596, 347);
            this.terminalsFlowLayoutPanel.TabIndex = 3;
            // 
            // statisticRichTextLabel
            // 
            this.statisticRichTextLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.statisticRichTextLabel.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.statisticRichTextLabel.Item.ContentAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.statisticRichTextLabel.Location = new System.Drawing.Point(603, 2);
            this.statisticRichTextLabel.Name = "statisticRichTextLabel";
            this.statisticRichTextLabel.Size = new System.Drawing.Size(173, 355);
            this.statisticRichTextLabel.TabIndex = 4;
            // 
            // TerminalLoading
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(784, 731);
            this.CloseButton = false;
            this.Controls.Add(this.NDecorator1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimumSize = new System.Drawing.Size(200, 200);
            this.Name = "TerminalLoading";
            this.ShowCaptionImage = false;
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ControlBox = false;
            this.Text = "%DialogTerminalLoading%";
            this.Closed += new System.EventHandler(this.TerminalLoading_Closed);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TerminalLoading_FormClosing);
            this.Load += new System.EventHandler(this.TerminalLoading_Load);
            this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.TerminalLoading_HelpRequested);
            this.Resize += new System.EventHandler(this.TerminalLoading_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).EndInit();
            this.NDecorator1.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.nShadowDecorator1)).EndInit();
            this.nShadowDecorator1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.statisticRichTextLabel)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Starts the local loader only when there is no publish server. The timer always starts,
        /// and its first tick comes 500 ms later.
        /// </summary>
        private void TerminalLoading_Load(object sender, EventArgs e)
        {
            if (!PublishPluginSettings.IsUsePublishServer && loader != null)
            {
                loader.Start();
            }
            timer.Start();
        }
        #endregion
    }
}
