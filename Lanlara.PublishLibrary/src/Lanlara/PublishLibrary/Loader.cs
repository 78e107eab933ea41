/*
 * Runs terminal loading for a publish folder in one of two modes, chosen by
 * PublishPluginSettings.ConfigPublishFolderFTPFlag when the Loader is built or restarted. In the
 * local mode a background thread can start an embedded FTP server and can initialize the native
 * SALoader.dll for Ethernet and RS232. The native side then calls back into OnTerminalConnected,
 * OnFileLoaded and OnFileUploadedEx, which resolve the terminal's document through
 * FireTerminalConnecting, register manifest files and variables, and call LoadTerminal. In the
 * external mode a watcher thread polls a remote FTP folder and hands downloaded .dir files to
 * OnParametersRepackNeeded. Per-terminal documents, task ids and FTP connection owners live in
 * concurrent dictionaries shared by these callbacks, and two counters cap concurrent loadings at 2
 * in demo mode or when IsLoadingFeatureEnabled is false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Lanlara.ConfigMaster.Automation;
using Lanlara.Ftp;
using Lanlara.Ftp.FileSystem;
using Lanlara.Ftp.General;
using Lanlara.LogRoute;
using Lanlara.Xml;

namespace Lanlara.PublishLibrary
{
    /// <summary>
    /// Each instance owns one worker thread at a time. The events below are how the host supplies
    /// documents, publishing and logging, and every raise checks for a handler first, so an event
    /// without a handler is skipped.
    /// </summary>
    public class Loader
    {
        /// <summary>
        /// Extension of the response files a terminal uploads. FTPWatchThreadProc, OnFileUploadedEx
        /// and the SystemAudit branch of OnTerminalConnected all treat files with it as parameter
        /// data to repack.
        /// </summary>
        public const string terminalResponseExt = ".dir";
        private const string AllowPurgeTerminalsFlag = "AllowPurgeTerminals";
        /// <summary>
        /// Extension of the per-terminal load report. OnFileLoaded appends one line to it per
        /// delivered file, and OnTerminalConnected deletes it before each LoadTerminal call and
        /// passes it on afterwards if it exists.
        /// </summary>
        public const string terminalReportExt = ".rpt";

        /// <summary>
        /// Only one of loadingThread and ftpWatcherThread is created, depending on the FTP flag at
        /// construction or Restart; the other field is left as it was.
        /// </summary>
        private Thread loadingThread;
        /// <summary>
        /// When true, a terminal with no parameter node whose log status equals the localized
        /// Deleted text gets a purge manifest instead of an error. It is set once, in the
        /// constructor.
        /// </summary>
        private readonly bool allowPurgeTerminals;
        private Thread ftpWatcherThread;
        private FTPWrapper ftpWrapper;
        /// <summary>
        /// Loadings in progress through the native loader and through the embedded FTP server. They
        /// are changed with Interlocked, reset to 0 by Stop, and clamped back to 0 after a
        /// decrement goes negative.
        /// </summary>
        private int loadingsInProgressSA;
        private int loadingsInProgressFTP;

        /// <summary>
        /// Keyed by terminal id, this holds the document resolved when the terminal connected.
        /// Later callbacks that receive only an id, such as OnFileLoaded and the FTP upload
        /// handler, find the document here. Entries are removed when the terminal's session ends.
        /// </summary>
        private readonly ConcurrentDictionary<string, DocumentProxy> terminalDocuments = new ConcurrentDictionary<string, DocumentProxy>();
        /// <summary>
        /// Maps a terminal id to its native task id, or to the connection id for an FTP session.
        /// StopTerminalLoading reads it to cancel a single terminal.
        /// </summary>
        private readonly ConcurrentDictionary<string, ulong> terminalIds = new ConcurrentDictionary<string, ulong>();
        /// <summary>
        /// Manual reset, so once Stop sets it every waiter sees it until Start resets it.
        /// FTPWatchThreadProc polls it, and ThreadProc blocks on it before shutting the FTP server
        /// down.
        /// </summary>
        private readonly EventWaitHandle stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Maps an FTP connection id to the terminal whose manifest that connection fetched.
        /// ftpServer_ConnectionClosed reads it to free the FTP loading slot and the terminal's
        /// entries.
        /// </summary>
        private readonly ConcurrentDictionary<int, string> loadedViaFtp = new ConcurrentDictionary<int, string>();

        /// <summary>
        /// Native loader entry points, all cdecl. Every result checked in this class treats 0 as
        /// success. Initialize must succeed before SetParams and WaitForConnections are called, and
        /// Cleanup is called only after it did.
        /// </summary>
        [DllImport("SALoader.dll", EntryPoint = "Initialize", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Initialize(InitInfo initInfo);

        [DllImport("SALoader.dll", EntryPoint = "Cleanup", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Cleanup();

        [DllImport("SALoader.dll", EntryPoint = "SetParams", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetParams(ParamStruct param);

        [DllImport("SALoader.dll", EntryPoint = "LoadTerminal", CallingConvention = CallingConvention.Cdecl)]
        private static extern int LoadTerminal(ulong taskID, int separatePublishFolderForTerminal);

        [DllImport("SALoader.dll", EntryPoint = "CancelLoading", CallingConvention = CallingConvention.Cdecl)]
        private static extern int CancelLoading(bool interruptByUser);

        /// <summary>
        /// Called once per file, before LoadTerminal, for the same task id.
        /// </summary>
        [DllImport("SALoader.dll", EntryPoint = "AddFileForDownloading", CallingConvention = CallingConvention.Cdecl)]
        private static extern int AddFileForDownloading(ulong taskID, string path, bool setDriveF);

        /// <summary>
        /// Writes into the caller's buffer; GetLastMessageHelper gives it a capacity of 512
        /// characters.
        /// </summary>
        [DllImport("SALoader.dll", EntryPoint = "GetLastMessage", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetLastMessage(StringBuilder message);

        [DllImport("SALoader.dll", EntryPoint = "WaitForConnections", CallingConvention = CallingConvention.Cdecl)]
        private static extern int WaitForConnections(bool listenRS232);

        /// <summary>
        /// Takes VarsInfo by value, so the array inside must have the fixed length of 64 declared
        /// on VarsInfo.variables.
        /// </summary>
        [DllImport("SALoader.dll", EntryPoint = "AddVariablesForDownloading", CallingConvention = CallingConvention.Cdecl)]
        private static extern int AddVariablesForDownloading(ulong taskID, VarsInfo varsInfo);

        [DllImport("SALoader.dll", EntryPoint = "AddFileForUploading", CallingConvention = CallingConvention.Cdecl)]
        private static extern int AddFileForUploading(ulong taskID, string path, string saveFolder);

        [DllImport("SALoader.dll", EntryPoint = "UploadTerminal", CallingConvention = CallingConvention.Cdecl)]
        private static extern int UploadTerminal(ulong taskID);

        [DllImport("SALoader.dll", EntryPoint = "GetStatistic", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetStatistic(ref StatisticInfo info);

        [DllImport("SALoader.dll", EntryPoint = "CancelTerminalLoading", CallingConvention = CallingConvention.Cdecl)]
        private static extern int CancelTerminalLoading(ulong taskID);

        /// <summary>
        /// OnFileUploaded, OnTerminalLoaded, OnTerminalConnectingEx and OnTerminalLoading are
        /// static, so a handler attached to them hears every Loader instance. The other events are
        /// per instance.
        /// </summary>
        public static event OnFileUploadedHandler OnFileUploaded;
        /// <summary>
        /// Asked to publish a terminal whose manifest is absent, or whose manifest must always be
        /// rebuilt. A false answer makes the caller treat the manifest as not found. Without a
        /// handler, loading goes on with whatever manifest exists.
        /// </summary>
        public event OnPublishNeededHandler OnPublishNeeded;
        /// <summary>
        /// Receives a terminal name and the folder holding its uploaded .dir file. Its bool result
        /// is not read in this class.
        /// </summary>
        public event OnParametersRepackNeededHandler OnParametersRepackNeeded;
        public event ApplLogWriteCallback ApplLogWrite;
        public event ApplLogWriteWithSubstrCallback ApplLogWriteWithSubstr;
        public event ApplLogWriteExceptionCallback ApplLogWriteException;
        /// <summary>
        /// User-facing message sink. LogMessage and the FTP error handler route text through it,
        /// and messages are dropped when it has no handler.
        /// </summary>
        public event PrintMessageCallback PrintMessage;
        public static event OnTerminalLoadedHandler OnTerminalLoaded;
        public event OnProgressHandler OnProgress;
        /// <summary>
        /// In OnTerminalConnected this is raised once per connection, either by an early exit or by
        /// the common tail after the try block, never both.
        /// </summary>
        public event OnTerminalProcessedHandler OnTerminalProcessed;
        /// <summary>
        /// Supplies the document for a connecting terminal, and null means the terminal is unknown.
        /// As with any multicast delegate, only the last handler's return value is used.
        /// </summary>
        public event TerminalConnecting OnTerminalConnecting;
        public static event TerminalConnectingEx OnTerminalConnectingEx;
        public static event TerminalLoading OnTerminalLoading;

        /// <summary>
        /// Creates, but does not start, the worker thread for the mode selected by
        /// ConfigPublishFolderFTPFlag. Start, Stop and IsThreadAlive read the same flag again, so
        /// it must not change between construction and Start. Only Restart builds a thread for a
        /// changed mode.
        /// </summary>
        public Loader(bool allowPurgeTerminalsFlag = false)
        {
            if (!PublishPluginSettings.ConfigPublishFolderFTPFlag)
            {
                loadingThread = new Thread(ThreadProc) { Name = "Loader::LoadingThread" };
            }
            else
            {
                ftpWatcherThread = new Thread(FTPWatchThreadProc) { Name = "Loader::FtpWatcherThread" };
            }
            allowPurgeTerminals = allowPurgeTerminalsFlag;
        }

        /// <summary>
        /// When false, the same limit of 2 concurrent loadings as in demo mode applies to both
        /// native and FTP loadings.
        /// </summary>
        public bool IsLoadingFeatureEnabled { get; set; }

        /// <summary>
        /// Read only when a Zontalk terminal connects without an id. If the list holds exactly one
        /// node, that node is loaded.
        /// </summary>
        public List<XmlNodeCM> SelectedTerminals { get; set; }

        /// <summary>
        /// Checks only the thread for the current mode. Restart uses it to decide whether Stop must
        /// run first.
        /// </summary>
        public bool IsThreadAlive
        {
            get
            {
                if (PublishPluginSettings.ConfigPublishFolderFTPFlag)
                {
                    return ftpWatcherThread != null && ftpWatcherThread.IsAlive;
                }
                return loadingThread != null && loadingThread.IsAlive;
            }
        }

        public int LoadingsInProgressSA
        {
            get { return loadingsInProgressSA; }
        }

        public int LoadingsInProgressFTP
        {
            get { return loadingsInProgressFTP; }
        }

        public static string TerminalIdNode { get; set; }

        /// <summary>
        /// Body of the local-mode thread. It checks the publish folder, optionally starts the
        /// embedded FTP server, then initializes the native loader for Ethernet and/or RS232,
        /// configures it and calls WaitForConnections. Cleanup and the FTP shutdown run in finally,
        /// and the FTP shutdown waits for stopEvent. The attribute lets the catch blocks here
        /// receive corrupted-state exceptions, such as access violations raised inside the native
        /// calls, which the runtime otherwise does not deliver to managed handlers.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void ThreadProc()
        {
            FtpServer ftpServer = null;
            WriteLog("ThreadProc started", Log.LogLevel.Info);
            // Set only after Initialize returns 0, so Cleanup in finally runs only for a loader
            // that was initialized.
            bool initialized = false;
            // Without a publish folder there is nothing to serve. The error is logged and the
            // thread ends at once, so IsThreadAlive turns false.
            if (string.IsNullOrEmpty(PublishPluginSettings.ConfigPublishFolder))
            {
                ConfigManagerException folderException = new ConfigManagerException(ConfigManagerExceptionIDs.PublishSettingsError, (Exception)null);
                Log.Write(folderException);
                return;
            }
            try
            {
                // Callbacks handed to native code as function pointers. fileLoadedCallbackEx stays
                // null, and every other callback goes to a method of this instance.
                InitInfo initInfo;
                initInfo.terminalConnectedCallback = new TerminalConnected(OnTerminalConnected);
                initInfo.fileLoadedCallback = new FileLoadedHandler(OnFileLoaded);
                initInfo.logWriteCallback = new LogWriteCallback(SALoader_Log);
                initInfo.messageCallback = new MessageCallback(LogMessageToWindow);
                initInfo.language = Messages.Language;
                initInfo.progressCallback = new ProgressCallback(Progress);
                initInfo.fileLoadedCallbackEx = null;
                initInfo.fileUploadedCallbackEx = new FileUploadedExHandler(OnFileUploadedEx);

                // The local address is only announced to the user; a null result skips the
                // message.
                if (PublishPluginSettings.LoadViaEthernetFTP || PublishPluginSettings.LoadViaEthernet)
                {
                    IPAddress localAddress = Util.GetLocalAddress();
                    if (localAddress != null)
                    {
                        LogMessage(string.Format(Messages.Get("LocalIPAddress"), localAddress));
                    }
                }

                // The embedded FTP server serves ConfigPublishFolder to a single account taken
                // from settings. Existing users are removed first, so only this login exists, and
                // its starting directory is the publish folder. A start failure is logged, and the
                // native loader is still set up below.
                if (PublishPluginSettings.LoadViaEthernetFTP)
                {
                    try
                    {
                        UserData.Get().RemoveAllUsers();
                        UserData.Get().AddUser(PublishPluginSettings.FTPLogin);
                        UserData.Get().SetUserPassword(PublishPluginSettings.FTPLogin, PublishPluginSettings.FTPPassword);
                        UserData.Get().SetUserStartingDirectory(PublishPluginSettings.FTPLogin, PublishPluginSettings.ConfigPublishFolder);
                        ftpServer = new FtpServer(new StandardFileSystemClassFactory());
                        // These handlers carry the FTP side of loading. GetSize and Downloading
                        // resolve the terminal from a requested .mnf name, Uploaded and Progress
                        // report by connection, and ConnectionClosed ends the session. All of them
                        // are detached again in finally.
                        ftpServer.OnFileDownloaded += ftpServer_OnFileDownloaded;
                        ftpServer.OnFileUploaded += ftpServer_OnFileUploaded;
                        ftpServer.OnFileDownloading += ftpServer_OnFileDownloading;
                        ftpServer.OnFileGetSize += ftpServer_OnFileGetSize;
                        ftpServer.OnProgress += ftpServer_OnProgress;
                        ftpServer.ConnectionClosed += ftpServer_ConnectionClosed;
                        FtpServerMessageHandler.Message += FtpServerMessageHandler_Message;
                        FtpServerMessageHandler.Error += FtpServerMessageHandler_Error;
                        FtpServerMessageHandler.Log += FtpServerMessageHandler_Log;
                        ftpServer.Start(PublishPluginSettings.FTPPortNumberMin, PublishPluginSettings.FTPPortNumberMax, PublishPluginSettings.IsSSLFTP, PublishPluginSettings.SSLCertificateCNFTP, PublishPluginSettings.IsSSLClientAuthFTP);
                    }
                    catch (Exception ex)
                    {
                        WriteLog("%FailToStartFTPServer%", new string[] { ex.Message }, Log.LogLevel.Error);
                    }
                }

                // The native loader is initialized only when Ethernet or RS232 loading is on.
                if (PublishPluginSettings.LoadViaEthernet || PublishPluginSettings.LoadViaRS232)
                {
                    if (Initialize(initInfo) == 0)
                    {
                        initialized = true;
                        string message;
                        if (PublishPluginSettings.LoadViaRS232)
                        {
                            // ComPortNumber is zero-based in settings and shown one-based, so a
                            // setting of 2 is announced as port 3.
                            message = string.Format(Messages.Get("SARS232WaitingForConnect"), PublishPluginSettings.ComPortNumber + 1, PublishPluginSettings.ComProtocol);
                            LogMessage(message);
                        }
                        if (PublishPluginSettings.LoadViaEthernet)
                        {
                            message = string.Format(Messages.Get("SAEthernetWaitingForConnect"), PublishPluginSettings.EthernetPortNumber, PublishPluginSettings.EthernetProtocol);
                            LogMessage(message);
                            if (!string.IsNullOrEmpty(PublishPluginSettings.ForcedLocalIPForLoadingViaEthernet))
                            {
                                LogMessage(string.Format(Messages.Get("ForcedLocalIPForLoadingViaEthernet_PubPlugin"), PublishPluginSettings.ForcedLocalIPForLoadingViaEthernet));
                            }
                        }

                        // ParamStruct is passed by value to SetParams, so every field is filled
                        // here. byteSize, parity, stopBits and flowCtrl are fixed values rather
                        // than settings.
                        ParamStruct param = new ParamStruct();
                        // A transport that is off gets port 0. RS232 uses the same one-based
                        // conversion as the message above, so setting 2 becomes 3.
                        param.comPortNumber = PublishPluginSettings.LoadViaRS232 ? PublishPluginSettings.ComPortNumber + 1 : 0;
                        param.baudRate = PublishPluginSettings.ComSpeed;
                        param.byteSize = 8;
                        param.parity = 0;
                        param.stopBits = 0;
                        param.flowCtrl = 2;
                        param.ethernetPortNumber = PublishPluginSettings.LoadViaEthernet ? PublishPluginSettings.EthernetPortNumber : 0;
                        param.saPacketSize = PublishPluginSettings.SAPacketSize;
                        // Timeout and pause settings are multiplied by 1000 before they reach the
                        // native loader, so 5 becomes 5000. The z* settings are passed unscaled.
                        param.saPacketTimeout = PublishPluginSettings.SAPacketTimeout * 1000;
                        param.saAckTimeout = PublishPluginSettings.SAACKTimeout * 1000;
                        param.saNakCount = PublishPluginSettings.SANAKCount;
                        param.saEnqCount = PublishPluginSettings.SAENQCount;
                        param.saEnqPause = PublishPluginSettings.SAENQPause * 1000;
                        param.saByteTimeout = PublishPluginSettings.SAByteTimeout * 1000;
                        param.comProtocol = (int)PublishPluginSettings.ComProtocol;
                        param.ethernetProtocol = (int)PublishPluginSettings.EthernetProtocol;
                        param.zMaxPingENQCount = PublishPluginSettings.zMaxPingENQCount;
                        param.zENQTimeOut = PublishPluginSettings.zENQTimeout;
                        param.zTimeoutResponse = PublishPluginSettings.zTimeoutResponse;
                        param.zSendPause = PublishPluginSettings.zSendPause;
                        param.defaultWorkDir = PublishPluginSettings.ConfigPublishFolder;
                        param.isClientMode = PublishPluginSettings.IsClientMode ? 1 : 0;
                        param.isSSLEthernet = PublishPluginSettings.IsSSLEthernet ? 1 : 0;
                        param.sslCertificateCNEthernet = PublishPluginSettings.SSLCertificateCNEthernet;
                        param.sslClientAuthEthernet = PublishPluginSettings.IsSSLClientAuthEthernet ? 1 : 0;
                        param.forcedLocalIPForLoadingViaEthernet = PublishPluginSettings.ForcedLocalIPForLoadingViaEthernet;
                        param.maxTaskCount = PublishPluginSettings.MaxLoadingTaskCount;
                        // Both auto task counts are passed as -1 when automatic task sizing is
                        // off.
                        param.autoLoadingMinTaskCount = PublishPluginSettings.AutoLoadingTaskEnabled ? PublishPluginSettings.AutoMinLoadingTaskCount : -1;
                        param.autoLoadingMaxTaskCount = PublishPluginSettings.AutoLoadingTaskEnabled ? PublishPluginSettings.AutoMaxLoadingTaskCount : -1;
                        // Additional IPs are joined with ';' and the trailing separator is
                        // trimmed, so entries a and b give "a;b". An empty list leaves an empty
                        // string.
                        param.additionalIPForLoadingViaEthernet = "";
                        param.noLimitWhenCreateLoadingTask = PublishPluginSettings.NoLimitWhenCreateLoadingTask ? 1 : 0;
                        param.waitForWriteForRS232 = PublishPluginSettings.WaitForWriteForRS232 ? 1 : 0;
                        foreach (string additionalIP in PublishPluginSettings.AdditionalIPs)
                        {
                            param.additionalIPForLoadingViaEthernet = param.additionalIPForLoadingViaEthernet + additionalIP + ";";
                        }
                        param.additionalIPForLoadingViaEthernet = param.additionalIPForLoadingViaEthernet.TrimEnd(';');
                        SetParams(param);
                        LogMessage(Messages.Get("TerminalHasNotConnected"));

                        // For RS232 the configured port must exist among the system's serial ports
                        // before serial listening is requested. If the port is absent or
                        // WaitForConnections(true) fails, a port error and the native message are
                        // shown. WaitForConnections(false) is then called in both branches.
                        if (PublishPluginSettings.LoadViaRS232)
                        {
                            bool portExists = false;
                            foreach (string portName in SerialPort.GetPortNames())
                            {
                                // A port matches only as COM followed by digits whose number minus
                                // one equals ComPortNumber, so COM3 matches setting 2. A name with
                                // other characters after COM fails the digit test, so
                                // Convert.ToInt32 does not see it.
                                if (string.Compare(portName, 0, "COM", 0, 3) == 0
                                    && CollectionTest<char>.ForAll(portName.Substring(3), new CollectionTest<char>.TestDelegate(char.IsDigit))
                                    && Convert.ToInt32(portName.Substring(3)) - 1 == PublishPluginSettings.ComPortNumber)
                                {
                                    portExists = true;
                                    break;
                                }
                            }
                            if (!portExists || WaitForConnections(true) != 0)
                            {
                                message = string.Format(Messages.Get("ErrorLoadingRS232Port"), PublishPluginSettings.ComPortNumber + 1);
                                LogMessage(message);
                                WriteLog(GetLastMessageHelper(), Log.LogLevel.Error);
                            }
                            WaitForConnections(false);
                        }
                        else
                        {
                            WaitForConnections(false);
                        }
                    }
                    // Runs whether or not Initialize succeeded and shows the native loader's last
                    // message.
                    LogMessage(GetLastMessageHelper());
                }
                // Keeps the delegates referenced by initInfo reachable up to this point, so the
                // garbage collector cannot reclaim callbacks the native loader may still call
                // during the waits above.
                GC.KeepAlive(initInfo);

                // With no transport selected, the error is logged and the thread waits for Stop,
                // so it stays alive instead of ending.
                if (!PublishPluginSettings.LoadViaRS232 && !PublishPluginSettings.LoadViaEthernet && !PublishPluginSettings.LoadViaEthernetFTP)
                {
                    ConfigManagerException noWayException = new ConfigManagerException(ConfigManagerExceptionIDs.PublishSettingsError, Messages.Get("NoOneLoadingWaySelected"));
                    Log.Write(noWayException);
                    LogMessage(Messages.Get("TerminalHasNotConnected"));
                    stopEvent.WaitOne();
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including corrupted-state ones from native calls, are shown as full
                // text and end the thread's work.
                LogMessage(ex.ToString());
            }
            finally
            {
                try
                {
                    // Cleanup runs before the FTP server wait, so native loading is torn down as
                    // soon as the try block is left. A failure in Cleanup is only logged, so the
                    // FTP shutdown still happens.
                    if (initialized)
                    {
                        Cleanup();
                    }
                }
                catch (Exception ex)
                {
                    WriteLog(ex, Log.LogLevel.Error);
                }
                if (ftpServer != null)
                {
                    // The embedded server keeps serving until Stop sets stopEvent. Only then is it
                    // stopped, the FTP account removed and every handler detached, so a later
                    // Restart does not attach duplicates to the static FtpServerMessageHandler
                    // events.
                    stopEvent.WaitOne();
                    ftpServer.Stop();
                    UserData.Get().RemoveAllUsers();
                    ftpServer.OnFileDownloaded -= ftpServer_OnFileDownloaded;
                    ftpServer.OnFileUploaded -= ftpServer_OnFileUploaded;
                    ftpServer.OnFileDownloading -= ftpServer_OnFileDownloading;
                    ftpServer.OnFileGetSize -= ftpServer_OnFileGetSize;
                    ftpServer.OnProgress -= ftpServer_OnProgress;
                    ftpServer.ConnectionClosed -= ftpServer_ConnectionClosed;
                    FtpServerMessageHandler.Message -= FtpServerMessageHandler_Message;
                    FtpServerMessageHandler.Error -= FtpServerMessageHandler_Error;
                    FtpServerMessageHandler.Log -= FtpServerMessageHandler_Log;
                }
                Log.Write("ThreadProc ended", Log.LogLevel.Info);
            }
        }

        /// <summary>
        /// Resets stopEvent, which a previous Stop left set, then starts the thread for the current
        /// mode. A Thread can be started only once, so a second Start without Restart throws
        /// ThreadStateException.
        /// </summary>
        public void Start()
        {
            stopEvent.Reset();
            if (!PublishPluginSettings.ConfigPublishFolderFTPFlag)
            {
                loadingThread.Start();
                return;
            }
            ftpWatcherThread.Start();
        }

        /// <summary>
        /// Sets stopEvent, asks the native loader to cancel (a failure there is only logged) and
        /// zeroes both loading counters. With immediately, it waits up to 5 seconds for the current
        /// mode's thread to end and logs if it did not; otherwise it returns without waiting.
        /// </summary>
        public void Stop(bool immediately, bool interruptByUser)
        {
            WriteLog("stopEvet.set()", Log.LogLevel.Info);
            stopEvent.Set();
            try
            {
                CancelLoading(interruptByUser);
            }
            catch (Exception ex)
            {
                WriteLog(ex, Log.LogLevel.Error);
            }
            // Zeroing the counters while loadings may still be finishing is why the decrements in
            // OnTerminalConnected and ftpServer_ConnectionClosed clamp negative values back to 0.
            loadingsInProgressFTP = 0;
            loadingsInProgressSA = 0;
            if (immediately)
            {
                if (!PublishPluginSettings.ConfigPublishFolderFTPFlag)
                {
                    if (!loadingThread.Join(5000))
                    {
                        WriteLog("loadingThread.Join() not successfull", Log.LogLevel.Info);
                    }
                }
                else if (!ftpWatcherThread.Join(5000))
                {
                    WriteLog("ftpWatcherThread.Join() not successfull", Log.LogLevel.Info);
                }
            }
            WriteLog("stopped " + (immediately ? "immediately" : ""), Log.LogLevel.Info);
        }

        /// <summary>
        /// Stops a running thread and waits for it, then builds a fresh Thread, because a finished
        /// one cannot be started again. The mode is taken from the current flag.
        /// </summary>
        public void Restart()
        {
            if (IsThreadAlive)
            {
                Stop(true, false);
            }
            if (!PublishPluginSettings.ConfigPublishFolderFTPFlag)
            {
                loadingThread = new Thread(ThreadProc) { Name = "Loader::LoadingThread" };
            }
            else
            {
                ftpWatcherThread = new Thread(FTPWatchThreadProc) { Name = "Loader::FtpWatcherThread" };
            }
            Start();
        }

        /// <summary>
        /// Drops the message when PrintMessage has no handler.
        /// </summary>
        private void LogMessage(string message)
        {
            if (PrintMessage != null)
            {
                PrintMessage(message);
            }
        }

        /// <summary>
        /// Registers one file for the task with the native loader and logs the outcome. The task id
        /// is logged as 8 hex digits, so 26 appears as 0000001A. setDriveF is passed through
        /// unchanged.
        /// </summary>
        private void LoadFile(ulong taskID, string fileName, string terminalNumber, string protocol, string channel, bool setDriveF)
        {
            WriteLog(AddFileForDownloading(taskID, fileName, setDriveF) == 0 ? "%FileSentToTerminal%" : "%ErrorFileSentToTerminal_PubPlugin%",
                new string[] { fileName, terminalNumber, channel, protocol, taskID.ToString("X8") }, Log.LogLevel.Info);
        }

        /// <summary>
        /// Asks the native loader to fetch fileName from the terminal into the directory of
        /// savedFileName; for Pub\T1.dir that directory is Pub.
        /// </summary>
        private void UploadFile(ulong taskID, string fileName, string savedFileName, string terminalNumber, string protocol, string channel)
        {
            WriteLog(AddFileForUploading(taskID, fileName, Path.GetDirectoryName(savedFileName)) == 0 ? "%FileReceivedFromTerminal%" : "%FileReceivedFromTerminal_PubPlugin%",
                new string[] { fileName, terminalNumber, channel, protocol, taskID.ToString("X8") }, Log.LogLevel.Info);
        }

        /// <summary>
        /// Builds the variable list for a task from manifest variable text, or, when there is none,
        /// from the loaded zip names. The result is sent through AddVariablesForDownloading only if
        /// at least one variable was produced.
        /// </summary>
        private void LoadVariables(ulong taskID, string vars, string terminalNumber, string protocol, string channel, List<string> zipFiles, bool isContainsPackageInstaller)
        {
            List<VarInfo> variables = new List<VarInfo>();
            if (!string.IsNullOrEmpty(vars))
            {
                // Splitting on both CR and LF with empty entries removed handles CRLF, LF and
                // blank lines alike.
                string[] lines = vars.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                for (int index = 0; index < lines.Length; index++)
                {
                    // Only lines with exactly two non-empty parts are used: A=1 gives name A and
                    // value 1, while A= and A=1=2 are skipped. Surrounding quotes are trimmed from
                    // the stored pair but not from the logged one.
                    string[] pair = lines[index].Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                    if (pair.Length == 2)
                    {
                        VarInfo variable;
                        variable.name = pair[0].Trim('"');
                        variable.value = pair[1].Trim('"');
                        variables.Add(variable);
                        WriteLog("%VarSentToTerminal%", new string[] { pair[0], pair[1], terminalNumber, channel, protocol }, Log.LogLevel.Info);
                    }
                }
            }
            else if (zipFiles.Count > 0)
            {
                VarInfo unzipVariable;
                unzipVariable.name = "*UNZIP2";
                unzipVariable.value = "";
                foreach (string zipFile in zipFiles)
                {
                    unzipVariable.value = unzipVariable.value + string.Format("{0}{1},", isContainsPackageInstaller ? "F:" : "", zipFile);
                }
                unzipVariable.value = unzipVariable.value.TrimEnd(',');
                variables.Add(unzipVariable);
                WriteLog("%VarSentToTerminal%", new string[] { unzipVariable.name, unzipVariable.value, terminalNumber, channel, protocol }, Log.LogLevel.Info);
                // *GO names PkgInst.out, the installer whose presence in a zip set
                // isContainsPackageInstaller.
                if (isContainsPackageInstaller)
                {
                    VarInfo goVariable;
                    goVariable.name = "*GO";
                    goVariable.value = "PkgInst.out";
                    variables.Add(goVariable);
                    WriteLog("%VarSentToTerminal%", new string[] { goVariable.name, goVariable.value, terminalNumber, channel, protocol }, Log.LogLevel.Info);
                }
            }
            VarsInfo varsInfo = new VarsInfo();
            varsInfo.variables = variables.ToArray();
            // The array is padded with default entries to the 64 slots fixed by SizeConst on
            // VarsInfo.variables, because an inline by-value array must have exactly that length
            // to marshal. variablesCount tells the native side how many slots are real.
            Array.Resize(ref varsInfo.variables, 64);
            // Nothing is sent when the list is empty.
            if (variables.Count > 0)
            {
                varsInfo.variablesCount = variables.Count;
                AddVariablesForDownloading(taskID, varsInfo);
            }
        }

        /// <summary>
        /// The three WriteLog overloads forward to the matching host event and drop the entry when
        /// no handler is attached.
        /// </summary>
        private void WriteLog(string s, Log.LogLevel level)
        {
            if (ApplLogWrite != null)
            {
                ApplLogWrite(s, level);
            }
        }

        private void WriteLog(string s, string[] strFormatparams, Log.LogLevel level)
        {
            if (ApplLogWriteWithSubstr != null)
            {
                ApplLogWriteWithSubstr(s, strFormatparams, level);
            }
        }

        private void WriteLog(Exception ex, Log.LogLevel level)
        {
            if (ApplLogWriteException != null)
            {
                ApplLogWriteException(ex, level);
            }
        }

        /// <summary>
        /// Body of the external-FTP thread. It connects an FTPWrapper with the configured address
        /// and account, then loops until stopEvent is set, listing the remote folder on each pass.
        /// </summary>
        private void FTPWatchThreadProc()
        {
            string message;
            if (PublishPluginSettings.ConfigPublishFolderFTPFlag)
            {
                ftpWrapper = new FTPWrapper(PublishPluginSettings.ConfigPublishFolderFTPAddressPort, PublishPluginSettings.ConfigPublishFolderFTPLogin, PublishPluginSettings.ConfigPublishFolderFTPPassword);
                message = string.Format(Messages.Get("ExternalFTPWaitingForConnect"), PublishPluginSettings.ConfigPublishFolderFTPAddressPort);
                LogMessage(message);
            }
            // Each pass begins after a 1-second wait that also serves as the stop check.
            while (!stopEvent.WaitOne(1000))
            {
                try
                {
                    if (PublishPluginSettings.ConfigPublishFolderFTPFlag)
                    {
                        List<FTPWrapper.FTPFileInfo> files = ftpWrapper.GetDirectoryList();
                        // A failed listing is reported through MessagesGUI and tried again on the
                        // next pass. Any exception during a pass is logged and the loop continues.
                        if (files == null)
                        {
                            MessagesGUI.ThrowMessage("FTPGetDirectoryListingError_PubPlugin");
                        }
                        else
                        {
                            foreach (FTPWrapper.FTPFileInfo file in files)
                            {
                                if (!file.IsDirectory)
                                {
                                    // The extension check is case-insensitive. A .dir file is
                                    // downloaded, repacked and removed; any other file is
                                    // announced to OnFileUploaded without a document.
                                    if (file.Name.ToLower().EndsWith(terminalResponseExt))
                                    {
                                        message = string.Format(Messages.Get("FTPDownloadFile_PubPlugin"), file.Name);
                                        LogMessage(message);
                                        FTPWatcherExtractFile(ftpWrapper, file.Name, new FTPWatchHandler(FTPWatchParametersRepackNeeded), null, true);
                                    }
                                    else if (OnFileUploaded != null)
                                    {
                                        OnFileUploaded(null, file.Name);
                                    }
                                    // The 1-second wait between files keeps Stop responsive during
                                    // long listings; once stopEvent is set, the rest of the list
                                    // is skipped.
                                    if (stopEvent.WaitOne(1000))
                                    {
                                        break;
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
        }

        /// <summary>
        /// Waits until a remote file stops growing, downloads it into the temp folder, deletes it
        /// on the server, then passes it to handler together with doc. Each failing step is
        /// reported through MessagesGUI.ThrowMessage.
        /// </summary>
        public static void FTPWatcherExtractFile(FTPWrapper ftpWrapper, string fileName, FTPWatchHandler handler, DocumentProxy doc, bool eraseDownloadedAfterProcessing = false)
        {
            // The size is polled until it stops growing and 3 seconds have passed since the last
            // growth. For polled sizes 100, 200, 200, … the deadline is reset at 100 and at 200,
            // and the loop ends once 200 has held for 3 seconds.
            DateTime stableUntil = DateTime.Now + TimeSpan.FromSeconds(3);
            long previousSize;
            long currentSize = 0;
            do
            {
                previousSize = currentSize;
                currentSize = ftpWrapper.GetFileSize(fileName);
                if (currentSize == -1)
                {
                    MessagesGUI.ThrowMessage("FTPGetFileSizeError_PubPlugin", new object[] { fileName });
                }
                if (previousSize < currentSize)
                {
                    stableUntil = DateTime.Now + TimeSpan.FromSeconds(3);
                }
            }
            while (previousSize < currentSize || DateTime.Now < stableUntil);

            // localPath joins the temp folder string directly with the file name. handler receives
            // the folder, not the full path.
            string tempFolder = Util.GetTempFolder(null, false);
            string localPath = tempFolder + fileName;
            Log.Write("%FTPDownloadFile_PubPlugin%", new string[] { fileName }, Log.LogLevel.Info);
            FtpStatusCode status;
            if (!ftpWrapper.DownloadFile(fileName, localPath, out status))
            {
                MessagesGUI.ThrowMessage("FTPDownloadFileError_PubPlugin", new object[] { fileName, status });
            }
            // The remote copy is removed before handler runs, so the next watcher pass does not
            // pick the file up again.
            if (!ftpWrapper.DeleteFile(fileName))
            {
                MessagesGUI.ThrowMessage("FTPGetFileSizeError_PubPlugin", new object[] { fileName });
            }
            if (handler != null)
            {
                handler(fileName, tempFolder, doc);
            }
            // The local copy is deleted only after handler returns, so handler must finish with
            // the file within the call.
            if (eraseDownloadedAfterProcessing)
            {
                File.Delete(localPath);
            }
        }

        /// <summary>
        /// Turns a downloaded .dir name into a terminal name by dropping the extension, so T1.dir
        /// gives T1. Nothing happens without a repack handler.
        /// </summary>
        private void FTPWatchParametersRepackNeeded(string fileName, string folderName, DocumentProxy doc)
        {
            string terminalName = Path.GetFileNameWithoutExtension(fileName);
            if (OnParametersRepackNeeded != null)
            {
                LogMessage(string.Format(Messages.Get("FileProcessing"), fileName));
                OnParametersRepackNeeded(terminalName, folderName);
            }
        }

        /// <summary>
        /// Resolves the document for a connecting terminal through OnTerminalConnecting.
        /// OnTerminalConnectingEx runs only when a document was found and may veto it. A null
        /// result with a null status means the terminal is unknown; a null result with a status
        /// means it was rejected.
        /// </summary>
        private DocumentProxy FireTerminalConnecting(string terminalID, string serialNumber, string sam, ulong taskId, out string status)
        {
            status = null;
            DocumentProxy doc = null;
            if (OnTerminalConnecting != null)
            {
                doc = OnTerminalConnecting(new TerminalConnectingInfo(terminalID, serialNumber, taskId));
            }
            if (OnTerminalConnectingEx != null && doc != null)
            {
                TerminalConnectingExInfo info = new TerminalConnectingExInfo(terminalID, serialNumber, sam, doc);
                OnTerminalConnectingEx(info);
                // A handler rejects the terminal by setting ErrorResult in the code:detail form
                // that OnTerminalConnected parses, and the document is then discarded.
                if (info.ErrorResult != null)
                {
                    status = info.ErrorResult;
                    return null;
                }
            }
            return doc;
        }

        /// <summary>
        /// Inserts or overwrites both maps for the terminal. An empty id records nothing, and a
        /// null doc leaves any stored document in place while the id is still updated.
        /// </summary>
        private void AddToTerminalDocuments(string terminalId, DocumentProxy doc, ulong id)
        {
            if (string.IsNullOrEmpty(terminalId))
            {
                return;
            }
            if (doc != null)
            {
                if (!terminalDocuments.ContainsKey(terminalId))
                {
                    terminalDocuments.TryAdd(terminalId, doc);
                }
                else
                {
                    terminalDocuments[terminalId] = doc;
                }
            }
            if (!terminalIds.ContainsKey(terminalId))
            {
                terminalIds.TryAdd(terminalId, id);
                return;
            }
            terminalIds[terminalId] = id;
        }

        /// <summary>
        /// Clears both maps for the terminal. Null, empty and unknown ids are ignored.
        /// </summary>
        private void RemoveFromTerminalDocument(string terminalId)
        {
            if (!string.IsNullOrEmpty(terminalId))
            {
                DocumentProxy doc;
                terminalDocuments.TryRemove(terminalId, out doc);
                ulong id;
                terminalIds.TryRemove(terminalId, out id);
            }
        }

        /// <summary>
        /// Returns null for an empty id or an unknown terminal, and callers pass that null on to
        /// the node resolver.
        /// </summary>
        private DocumentProxy GetDocumentFromTerminalDocument(string terminalId)
        {
            DocumentProxy doc = null;
            if (!string.IsNullOrEmpty(terminalId))
            {
                terminalDocuments.TryGetValue(terminalId, out doc);
            }
            return doc;
        }

        /// <summary>
        /// Binds an FTP connection to the terminal whose manifest it fetched, overwriting an
        /// earlier binding. An empty id is not recorded, so such a connection is not counted when
        /// it closes.
        /// </summary>
        private void AddToLoadedViaFTP(int connectionId, string terminalId)
        {
            if (string.IsNullOrEmpty(terminalId))
            {
                return;
            }
            if (!loadedViaFtp.ContainsKey(connectionId))
            {
                loadedViaFtp.TryAdd(connectionId, terminalId);
                return;
            }
            loadedViaFtp[connectionId] = terminalId;
        }

        private void RemoveFromLoadedViaFTP(int connectionId)
        {
            string terminalId;
            loadedViaFtp.TryRemove(connectionId, out terminalId);
        }

        private string GetTerminalFromLoadedViaFtp(int connectionId)
        {
            string terminalId;
            loadedViaFtp.TryGetValue(connectionId, out terminalId);
            return terminalId;
        }

        /// <summary>
        /// True only when this same connection is already bound to this terminal, so a new
        /// connection for a known terminal counts as a new loading.
        /// </summary>
        private bool CheckIfTerminalAlreadyLoadedViaFTP(int connectionId, string terminalId)
        {
            string loadedTerminalId;
            loadedViaFtp.TryGetValue(connectionId, out loadedTerminalId);
            return loadedTerminalId != null && loadedTerminalId == terminalId;
        }

        /// <summary>
        /// The native loader fills the struct, which holds its number of available connections.
        /// </summary>
        public StatisticInfo GetLoaderStatictic()
        {
            StatisticInfo info = new StatisticInfo();
            GetStatistic(ref info);
            return info;
        }

        /// <summary>
        /// Cancels only a terminal whose id is still in terminalIds; an unknown id does nothing,
        /// and a null id throws ArgumentNullException from the dictionary.
        /// </summary>
        public void StopTerminalLoading(string terminalId)
        {
            ulong taskId;
            if (terminalIds.TryGetValue(terminalId, out taskId))
            {
                CancelTerminalLoading(taskId);
            }
        }

        /// <summary>
        /// Scans the schema's forced settings. When SeparatePublishFolderForTerminal appears more
        /// than once the last entry wins, and if it is absent the result is false.
        /// </summary>
        private bool IsSeparatePublishFolderForTerminal(System.Xml.Schema.XmlSchema schema)
        {
            bool separate = false;
            List<Pair<string, Pair<string, bool>>> forcedSettings = XmlWithSchemaDocument.GetForcedSettings(schema);
            foreach (Pair<string, Pair<string, bool>> setting in forcedSettings)
            {
                if (setting.First == "SeparatePublishFolderForTerminal")
                {
                    separate = Settings.IsTRUEstring(setting.Second.First);
                }
            }
            return separate;
        }

        /// <summary>
        /// Accepts a name only when it can serve as a single path segment: empty names, names with
        /// invalid file name characters, "." and ".." are rejected. On Windows, ..\x and T/1
        /// therefore fail while T1 passes.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name != "."
                && name != "..";
        }

        /// <summary>
        /// The 512 capacity is the largest message GetLastMessage can return through this helper.
        /// </summary>
        private string GetLastMessageHelper()
        {
            StringBuilder message = new StringBuilder(512);
            GetLastMessage(message);
            return message.ToString();
        }

        /// <summary>
        /// Native callback for each terminal connection; it returns whether the task succeeded. It
        /// enforces the demo limit, resolves the document and terminal node, then by processFlag
        /// loads (0), uploads (1) or runs a load driven by the native side (2). Any other value
        /// does nothing and returns false. Exceptions become user messages and leave result
        /// unchanged. The common tail reports the outcome under the id the native side gave and
        /// removes that terminal's entries, and early exits report on their own and skip the tail.
        /// </summary>
        private bool OnTerminalConnected(string terminalID, string serialNumber, ulong taskID, int reqId, string connectMode, int processFlag, string sam, string model)
        {
            bool result = false;
            string terminalName = "";
            // Kept apart because terminalID may be replaced for a Zontalk terminal below; the tail
            // reports and removes entries under the original id.
            string connectedTerminalID = terminalID;
            // Set only after the native loading counter is incremented, so finally decrements only
            // what was added.
            bool counted = false;
            try
            {
                // RS232 connections use ComProtocol, and any other mode uses EthernetProtocol.
                // Zontalk connections drop the serial number.
                PublishPluginSettings.LoadingProtocol protocol = connectMode == "RS232" ? PublishPluginSettings.ComProtocol : PublishPluginSettings.EthernetProtocol;
                if (protocol == PublishPluginSettings.LoadingProtocol.Zontalk)
                {
                    serialNumber = "";
                }
                // In demo mode or without the loading feature, a third concurrent native loading
                // is refused: with 2 in progress, the terminal is reported as Fail and the
                // callback returns false.
                if (License.IsDemoMode || !IsLoadingFeatureEnabled)
                {
                    if (LoadingsInProgressSA >= 2)
                    {
                        LogMessage(string.Format(Messages.Get("MaxLoadingsInDemo"), 2));
                        if (OnTerminalProcessed != null)
                        {
                            OnTerminalProcessed(terminalID, serialNumber, false, ProcessedResult.Fail);
                        }
                        return false;
                    }
                }

                string status;
                DocumentProxy doc = FireTerminalConnecting(terminalID, serialNumber, sam, taskID, out status);
                if (doc == null)
                {
                    // A rejection status has the form code:detail. For -1:X the code matches
                    // SerialNumberMismatch and X fills the expected value in the message; the
                    // exception goes to the catch and the common tail. A non-numeric code makes
                    // int.Parse throw and ends up in the same catch. With no status at all the
                    // terminal is unknown and is reported as TerminalNotFound before returning.
                    if (!string.IsNullOrEmpty(status))
                    {
                        string[] statusParts = status.Split(':');
                        int statusCode = int.Parse(statusParts[0]);
                        if (statusCode == (int)TerminalConnectStatusEnum.SerialNumberMismatch)
                        {
                            string mismatchMessage = string.Format(Messages.Get("SerialNumberMismatchForConnectedTerminal"), terminalID, serialNumber, statusParts[1]);
                            throw new ConfigManagerException(ConfigManagerExceptionIDs.SerialNumberMismatch, mismatchMessage);
                        }
                    }
                    else
                    {
                        LogMessage(string.Format(Messages.Get("NoParamsForConnectedTerminal"), terminalID));
                        if (OnTerminalProcessed != null)
                        {
                            OnTerminalProcessed(terminalID, serialNumber, false, ProcessedResult.TerminalNotFound);
                        }
                        return false;
                    }
                }

                // Computed before terminalID may change. It is an int because LoadTerminal takes
                // it that way.
                int separateFolder = doc != null && IsSeparatePublishFolderForTerminal(doc.Schema) ? 1 : 0;
                // Registered before loading, so OnFileLoaded, which the native side raises during
                // LoadTerminal, can find the document by id.
                AddToTerminalDocuments(terminalID, doc, taskID);

                string loadTerminalID;
                XmlNodeCM terminalNode;
                // An id from the native side is used as given. An empty id is accepted only for
                // Zontalk with exactly one selected terminal, whose id is read from that node;
                // every other empty-id case fails.
                if (!string.IsNullOrEmpty(terminalID))
                {
                    WriteLog("%TerminalHasConnected%", new string[] { terminalID, connectMode, protocol.ToString() }, Log.LogLevel.Info);
                    loadTerminalID = terminalID;
                    terminalNode = NodeNamesResolverStatic.GetTerminalNodeFromDocument(doc, loadTerminalID);
                }
                else if (protocol == PublishPluginSettings.LoadingProtocol.Zontalk && SelectedTerminals != null && SelectedTerminals.Count == 1)
                {
                    terminalNode = SelectedTerminals[0];
                    loadTerminalID = NodeNamesResolverStatic.GetTerminalID(doc, terminalNode);
                    terminalID = loadTerminalID;
                }
                else
                {
                    if (OnTerminalProcessed != null)
                    {
                        OnTerminalProcessed(terminalID, serialNumber, false, ProcessedResult.Fail);
                    }
                    return false;
                }

                // The id becomes a folder name below, so anything that is not a single plain path
                // segment is refused.
                if (!IsPlainFileName(terminalID))
                {
                    if (OnTerminalProcessed != null)
                    {
                        OnTerminalProcessed(terminalID, serialNumber, false, ProcessedResult.Fail);
                    }
                    return false;
                }

                // publishFolder ends with a separator: Pub with terminal T1 gives Pub\, or Pub\T1\
                // with separate folders.
                string publishFolder = PublishPluginSettings.ConfigPublishFolder + '\\' + (separateFolder == 1 ? terminalID + '\\' : "");
                string manifestPath;
                // A terminal without a parameter node can only be purged. Without purge
                // permission, or when its log status is not Deleted, a NoParamsForTerminal
                // exception goes to the catch.
                if (terminalNode == null)
                {
                    string noParamsMessage = string.Format(Messages.Get("NoParamsForConnectedTerminal"), terminalID);
                    if (!allowPurgeTerminals)
                    {
                        throw new ConfigManagerException(ConfigManagerExceptionIDs.NoParamsForTerminal, noParamsMessage);
                    }
                    string logStatus = NodeNamesResolverStatic.GetTerminalLogStatus(doc, terminalID);
                    if (logStatus == Messages.Get("Deleted"))
                    {
                        Manifest purgeManifest = new Manifest();
                        BlockManifest purgeBlock = new BlockManifest();
                        // The purge manifest holds one block, PurgeFlag=01, and is written into
                        // publishFolder as <id>.mnf, which is the manifestPath set on the next
                        // lines.
                        purgeBlock.Create(string.Format("{0}=01", "PurgeFlag"));
                        purgeManifest.Blocks.Add(purgeBlock);
                        purgeManifest.Generate(publishFolder, terminalID, 1);
                        manifestPath = publishFolder + terminalID + ".mnf";
                        LoadFile(taskID, manifestPath, loadTerminalID, protocol.ToString(), connectMode, false);
                        // The purge outcome is only shown as a message. OnTerminalProcessed
                        // reports Success and the callback returns true either way, and the common
                        // tail is skipped.
                        int purgeResult = LoadTerminal(taskID, separateFolder);
                        string purgeMessage = string.Format(purgeResult == 0 ? Messages.Get("TerminalPurgingDone") : Messages.Get("TerminalPurgingFailed"), terminalID);
                        LogMessage(purgeMessage);
                        if (OnTerminalProcessed != null)
                        {
                            OnTerminalProcessed(terminalID, serialNumber, true, ProcessedResult.Success);
                        }
                        return true;
                    }
                    throw new ConfigManagerException(ConfigManagerExceptionIDs.NoParamsForTerminal, noParamsMessage);
                }

                // Counting starts only here, after every early exit, so refused or unknown
                // terminals never occupy a slot.
                Interlocked.Increment(ref loadingsInProgressSA);
                counted = true;
                string idNodeName = NodeNamesResolverStatic.GetTerminalIdNodeName(doc);
                XmlNodeCM idNode = XmlWithSchemaDocument.GetChildByName(terminalNode, idNodeName);
                // File and folder names come from the text of the document's id node, not from the
                // id the connection supplied.
                terminalName = idNode.InnerText;
                manifestPath = publishFolder + terminalName + ".mnf";
                // The per-terminal folder is created if needed, and Util.ClearDirectory is run on
                // it before each session.
                Directory.CreateDirectory(publishFolder + terminalName);
                Util.ClearDirectory(publishFolder + "\\" + terminalName, false);

                switch (processFlag)
                {
                    case 0:
                    {
                        // An absent manifest is fatal unless the publish mode is on demand. In
                        // those modes the manifest is published through OnPublishNeeded when it is
                        // absent, or every time in OnDemandAlways mode, and a false answer is
                        // treated as manifest not found.
                        if (!File.Exists(manifestPath)
                            && PublishPluginSettings.PublishMode != PublishPluginSettings.PublishModes.OnDemand
                            && PublishPluginSettings.PublishMode != PublishPluginSettings.PublishModes.OnDemandAlways)
                        {
                            string notFoundMessage = string.Format(Messages.Get("ManifestFileNotFound"), manifestPath);
                            throw new ConfigManagerException(ConfigManagerExceptionIDs.ManifestNotFound, notFoundMessage);
                        }
                        if (!File.Exists(manifestPath) || PublishPluginSettings.PublishMode == PublishPluginSettings.PublishModes.OnDemandAlways)
                        {
                            if (OnPublishNeeded != null && !OnPublishNeeded(terminalNode, terminalName))
                            {
                                string notPublishedMessage = string.Format(Messages.Get("ManifestFileNotFound"), manifestPath);
                                throw new ConfigManagerException(ConfigManagerExceptionIDs.ManifestNotFound, notPublishedMessage);
                            }
                        }
                        string message = string.Format(Messages.Get("TerminalLoadingStarted"), terminalName, connectMode);
                        LogMessage(message);
                        if (OnTerminalLoading != null)
                        {
                            OnTerminalLoading(doc, terminalID, serialNumber, sam);
                        }
                        // For SystemAudit the terminal's .dir response is uploaded first, into
                        // publishFolder.
                        if (protocol == PublishPluginSettings.LoadingProtocol.SystemAudit)
                        {
                            string responseFileName = terminalID + terminalResponseExt;
                            string responseFilePath = publishFolder + "\\" + responseFileName;
                            UploadFile(taskID, responseFileName, responseFilePath, loadTerminalID, protocol.ToString(), connectMode);
                            if (UploadTerminal(taskID) == 0)
                            {
                                // Polls every 30 ms for up to 10 seconds while the response file
                                // still exists with content. OnFileUploadedEx deletes uploaded
                                // .dir files after raising OnParametersRepackNeeded, so the file
                                // disappearing marks the end of that step.
                                DateTime deadline = DateTime.Now + new TimeSpan(0, 0, 10);
                                FileInfo responseFile = new FileInfo(responseFilePath);
                                do
                                {
                                    Thread.Sleep(30);
                                }
                                while (File.Exists(responseFilePath) && responseFile.Length > 0 && DateTime.Now < deadline);
                                // If the response file remains, that is only logged and the
                                // manifest path is kept. Once it is gone, publishFolder and
                                // manifestPath switch to the terminal-named subfolder inside
                                // publishFolder.
                                if (File.Exists(responseFilePath))
                                {
                                    WriteLog("%FileNotDeleted%", new string[] { responseFileName }, Log.LogLevel.Info);
                                }
                                else
                                {
                                    publishFolder = publishFolder + '\\' + terminalName + '\\';
                                    manifestPath = publishFolder + terminalName + ".mnf";
                                }
                            }
                            else
                            {
                                LogMessage(GetLastMessageHelper());
                            }
                        }

                        // Every block with a path names a software file that must exist under
                        // publishFolder and is registered in manifest order. A block pointing at
                        // an absent file aborts the whole load.
                        Manifest manifest = new Manifest(manifestPath, null);
                        string variables = "";
                        List<string> zipFiles = new List<string>();
                        bool containsPackageInstaller = false;
                        foreach (BlockManifest block in manifest.Blocks)
                        {
                            if (!string.IsNullOrEmpty(block.path))
                            {
                                string softwarePath = publishFolder + block.path;
                                if (!File.Exists(softwarePath))
                                {
                                    string softwareMessage = string.Format(Messages.Get("SoftwareFileNotFound"), block.path);
                                    throw new ConfigManagerException(ConfigManagerExceptionIDs.ManifestNotFound, softwareMessage);
                                }
                                if (!string.IsNullOrEmpty(block.variables))
                                {
                                    // Block variables are stored as hex and decoded with code page
                                    // 1251. Text from all blocks is concatenated in block order.
                                    variables += Encoding.GetEncoding(1251).GetString(HexCoder.FromHexToByte(block.variables));
                                }
                                string extension = Path.GetExtension(block.path);
                                if (extension != null && extension.ToLower() == ".zip")
                                {
                                    zipFiles.Add(Path.GetFileName(block.path));
                                    // Once a zip containing the file PkgInst.out (matched
                                    // case-insensitively) is found, later zips are not opened. The
                                    // flag stays set for every later LoadFile in this manifest,
                                    // including files that are not zips.
                                    if (!containsPackageInstaller)
                                    {
                                        using (ZipFile zipFile = new ZipFile(softwarePath))
                                        {
                                            for (int index = 0; index < zipFile.Count; index++)
                                            {
                                                ZipEntry entry = zipFile[index];
                                                if (entry.IsFile && entry.Name.Equals("PkgInst.out", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    containsPackageInstaller = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                LoadFile(taskID, softwarePath, loadTerminalID, protocol.ToString(), connectMode, containsPackageInstaller);
                            }
                        }
                        // The manifest is registered after all software files and before the
                        // variables, and then the single LoadTerminal call runs the task.
                        LoadFile(taskID, manifestPath, loadTerminalID, protocol.ToString(), connectMode, false);
                        LoadVariables(taskID, variables, loadTerminalID, protocol.ToString(), connectMode, zipFiles, containsPackageInstaller);

                        // The old report is deleted first, so a report present after LoadTerminal
                        // was written during this run by OnFileLoaded.
                        string reportPath = publishFolder + '\\' + terminalName + terminalReportExt;
                        File.Delete(reportPath);
                        int loadResult = LoadTerminal(taskID, separateFolder);
                        if (OnFileUploaded != null)
                        {
                            if (File.Exists(reportPath))
                            {
                                OnFileUploaded(doc, terminalName + terminalReportExt);
                            }
                        }
                        if (OnTerminalLoaded != null)
                        {
                            // OnTerminalLoaded is raised whatever loadResult was.
                            OnTerminalLoaded(doc, terminalName, serialNumber, sam);
                        }
                        result = loadResult == 0;
                        message = string.Format(loadResult == 0 ? Messages.Get("TerminalLoadingDone") : Messages.Get("TerminalLoadingFailed"), terminalName);
                        LogMessage(message);
                        break;
                    }
                    // Upload only: the native loader fetches whatever files were registered for
                    // the task, and no manifest or report handling happens.
                    case 1:
                    {
                        string message = string.Format(Messages.Get("TerminalUploadingStarted"), terminalName, connectMode);
                        LogMessage(message);
                        if (UploadTerminal(taskID) == 0)
                        {
                            LogMessage(Messages.Get("UploadDone"));
                            result = true;
                        }
                        else
                        {
                            LogMessage(GetLastMessageHelper());
                        }
                        break;
                    }
                    // Uses the same manifest checks as case 0, but registers no files here;
                    // LoadTerminal alone drives the transfer. Afterwards the report and every .log
                    // file under the terminal folder go to OnFileUploaded, and a result of -1 is
                    // shown as an interrupted loading rather than a failure.
                    case 2:
                    {
                        string message = string.Format(Messages.Get("TerminalHasConnected"), terminalID, connectMode, protocol);
                        LogMessage(message);
                        if (!File.Exists(manifestPath)
                            && PublishPluginSettings.PublishMode != PublishPluginSettings.PublishModes.OnDemand
                            && PublishPluginSettings.PublishMode != PublishPluginSettings.PublishModes.OnDemandAlways)
                        {
                            string notFoundMessage = string.Format(Messages.Get("ManifestFileNotFound"), manifestPath);
                            throw new ConfigManagerException(ConfigManagerExceptionIDs.ManifestNotFound, notFoundMessage);
                        }
                        if (!File.Exists(manifestPath) || PublishPluginSettings.PublishMode == PublishPluginSettings.PublishModes.OnDemandAlways)
                        {
                            if (OnPublishNeeded != null && !OnPublishNeeded(terminalNode, terminalName))
                            {
                                string notPublishedMessage = string.Format(Messages.Get("ManifestFileNotFound"), manifestPath);
                                throw new ConfigManagerException(ConfigManagerExceptionIDs.ManifestNotFound, notPublishedMessage);
                            }
                        }
                        string reportPath = publishFolder + '\\' + terminalName + terminalReportExt;
                        File.Delete(reportPath);
                        if (OnTerminalLoading != null)
                        {
                            OnTerminalLoading(doc, terminalID, serialNumber, sam);
                        }
                        int loadResult = LoadTerminal(taskID, separateFolder);
                        if (OnFileUploaded != null)
                        {
                            if (File.Exists(reportPath))
                            {
                                OnFileUploaded(doc, terminalName + terminalReportExt);
                            }
                            // The folder was created above, so the search does not fail on a
                            // missing directory. Log files are passed with full paths, while the
                            // report is passed by name only.
                            string[] logFiles = Directory.GetFiles(publishFolder + '\\' + terminalName, "*.log", SearchOption.AllDirectories);
                            foreach (string logFile in logFiles)
                            {
                                OnFileUploaded(doc, logFile);
                            }
                        }
                        if (OnTerminalLoaded != null)
                        {
                            OnTerminalLoaded(doc, terminalName, serialNumber, sam);
                        }
                        result = loadResult == 0;
                        if (!result)
                        {
                            // On failure, the native last message is logged only when it is not
                            // empty.
                            string lastMessage = GetLastMessageHelper();
                            if (lastMessage.Length > 0)
                            {
                                WriteLog(lastMessage, Log.LogLevel.Info);
                            }
                        }
                        message = string.Format(loadResult == 0 ? Messages.Get("TerminalLoadingDone") : loadResult == -1 ? Messages.Get("LoadingBreak") : Messages.Get("TerminalLoadingFailed"), terminalName);
                        LogMessage(message);
                        break;
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                // A FileNotFoundException is shown by file name. Other exceptions are logged in
                // full and their message shown. In both cases result keeps the value it had when
                // the exception was thrown.
                LogMessage(string.Format(Messages.Get("FileNotFoundEx"), ex.FileName));
                LogMessage(string.Format(Messages.Get("TerminalLoadingFailed"), terminalName));
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                LogMessage(ex.Message);
                LogMessage(string.Format(Messages.Get("TerminalLoadingFailed"), terminalName));
            }
            finally
            {
                // The clamp covers a Stop that zeroed the counter while this loading was still
                // running.
                if (counted)
                {
                    Interlocked.Decrement(ref loadingsInProgressSA);
                    if (loadingsInProgressSA < 0)
                    {
                        loadingsInProgressSA = 0;
                    }
                }
            }

            // A throwing handler is logged so that the terminal's entries are still removed below.
            if (OnTerminalProcessed != null)
            {
                try
                {
                    OnTerminalProcessed(connectedTerminalID, serialNumber, result, result ? ProcessedResult.Success : ProcessedResult.Fail);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            RemoveFromTerminalDocument(connectedTerminalID);
            return result;
        }

        /// <summary>
        /// Native callback after each delivered file. It shows the file to the user and appends it
        /// to the terminal's report, using the document registered when the terminal connected. An
        /// empty file name is ignored, and errors are logged and shown.
        /// </summary>
        private void OnFileLoaded(string terminalID, string fileName, ulong taskID, string connectMode)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    return;
                }
                string shortFileName = Path.GetFileName(fileName);
                LogMessage(string.Format(Messages.Get("FileDownloadOK"), shortFileName, terminalID, connectMode));
                DocumentProxy doc = GetDocumentFromTerminalDocument(terminalID);
                XmlNodeCM terminalNode = NodeNamesResolverStatic.GetTerminalNodeFromDocument(doc, terminalID);
                // A terminal without a parameter node is an error unless purging is allowed; when
                // purging is allowed, the file is only left out of the report.
                if (terminalNode == null && !allowPurgeTerminals)
                {
                    string noParamsMessage = string.Format(Messages.Get("NoParamsForConnectedTerminal"), terminalID);
                    throw new ConfigManagerException(ConfigManagerExceptionIDs.NoParamsForTerminal, noParamsMessage);
                }
                // The report is written next to the manifest, in publishFolder as
                // <terminalName>.rpt, and opened for append in code page 866. Each line is the
                // file name, the time and the localized Successful text, for example a.zip
                // 14:03:22 followed by that text.
                if (terminalNode != null && IsPlainFileName(terminalID))
                {
                    bool separateFolder = IsSeparatePublishFolderForTerminal(doc.Schema);
                    string idNodeName = NodeNamesResolverStatic.GetTerminalIdNodeName(doc);
                    XmlNodeCM idNode = XmlWithSchemaDocument.GetChildByName(terminalNode, idNodeName);
                    string terminalName = idNode.InnerText;
                    string publishFolder = PublishPluginSettings.ConfigPublishFolder + '\\' + (separateFolder ? terminalID + '\\' : "");
                    using (StreamWriter writer = new StreamWriter(publishFolder + '\\' + terminalName + terminalReportExt, true, Encoding.GetEncoding(866)))
                    {
                        string line = string.Format("{0} {1} {2}\r\n", shortFileName, DateTime.Now.ToString("HH:mm:ss"), Messages.Get("Successful"));
                        writer.Write(line);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                LogMessage(ex.ToString());
            }
        }

        /// <summary>
        /// Native callback after a file arrives from a terminal. Only .dir files are acted on: they
        /// are handed to OnParametersRepackNeeded with their folder and then deleted. Errors are
        /// logged only.
        /// </summary>
        private void OnFileUploadedEx(string terminalId, string fileName, int reqId)
        {
            try
            {
                // The extension must be exactly .dir; this comparison is case-sensitive, unlike
                // the watcher's.
                if (Path.GetExtension(fileName) == terminalResponseExt)
                {
                    if (OnParametersRepackNeeded != null)
                    {
                        LogMessage(string.Format(Messages.Get("FileProcessing"), Path.GetFileName(fileName)));
                        OnParametersRepackNeeded(terminalId, Path.GetDirectoryName(fileName));
                    }
                    Log.Write("%DeletingFile%", new string[] { fileName }, Log.LogLevel.Info);
                    bool deleted = false;
                    // The file may still be held open just after the upload, so deletion is
                    // retried for up to 10 seconds, yielding with Sleep(0) between attempts. The
                    // log records whether the file was deleted or the time ran out.
                    DateTime deadline = DateTime.Now + new TimeSpan(0, 0, 10);
                    while (DateTime.Now < deadline)
                    {
                        try
                        {
                            File.Delete(fileName);
                            deleted = true;
                            break;
                        }
                        catch
                        {
                            Thread.Sleep(0);
                        }
                    }
                    Log.Write("%File_PubLibrary%", new string[] { fileName, deleted ? Messages.Get("DeletedSuccessfully") : Messages.Get("NotDeletedTimeout") }, Log.LogLevel.Info);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Prefixes server log lines with the connection id, for example FTP (3): text.
        /// </summary>
        private void FtpServerMessageHandler_Log(int nId, string sMessage)
        {
            WriteLog("FTP (" + nId + "): " + sMessage.Trim(), Log.LogLevel.Info);
        }

        /// <summary>
        /// Shows the error text to the user and logs the full exception.
        /// </summary>
        private void FtpServerMessageHandler_Error(int nId, Exception e)
        {
            if (PrintMessage != null)
            {
                PrintMessage(e.Message);
            }
            WriteLog(e, Log.LogLevel.Error);
        }

        /// <summary>
        /// sMessage is a resource key; the resource text is formatted with param when param is not
        /// null.
        /// </summary>
        private void FtpServerMessageHandler_Message(int nId, string sMessage, params string[] param)
        {
            LogMessage(param == null ? Messages.Get(sMessage) : string.Format(Messages.Get(sMessage), param));
        }

        /// <summary>
        /// The document is found through the connection's bound terminal. It is null for a
        /// connection that never fetched a manifest.
        /// </summary>
        private void ftpServer_OnFileUploaded(int connectionId, string fileName, bool succeeded)
        {
            LogMessage(string.Format(Messages.Get(succeeded ? "FTPUploadOK" : "FTPUploadFail"), fileName));
            if (succeeded && OnFileUploaded != null)
            {
                string terminalId = GetTerminalFromLoadedViaFtp(connectionId);
                DocumentProxy doc = GetDocumentFromTerminalDocument(terminalId);
                OnFileUploaded(doc, fileName);
            }
        }

        /// <summary>
        /// A plain download event carries no terminal, so the terminal slot in the message stays
        /// empty and the channel is shown as FTP.
        /// </summary>
        private void ftpServer_OnFileDownloaded(int connectionId, string fileName, bool succeeded)
        {
            LogMessage(string.Format(Messages.Get(succeeded ? "FileDownloadOK" : "FileDownloadFail"), fileName, "", "FTP"));
        }

        /// <summary>
        /// Handles a size request for a .mnf file, the first point where an FTP terminal becomes
        /// known. The terminal id is the file name without extension. The document is resolved once
        /// per connection and terminal, and an absent manifest is published or replaced by a purge
        /// manifest before the size is reported; succeeded is set to the publishing or purge
        /// result.
        /// </summary>
        private void ftpServer_OnFileGetSize(int connectionId, string fileName, ref bool succeeded)
        {
            try
            {
                string extension = Path.GetExtension(fileName);
                if (extension == null || extension.ToLower() != ".mnf")
                {
                    return;
                }
                string terminalId = Path.GetFileNameWithoutExtension(fileName);
                // A connection that already resolved this terminal reuses the stored document
                // instead of raising the connecting events again.
                bool alreadyLoaded = CheckIfTerminalAlreadyLoadedViaFTP(connectionId, terminalId);
                DocumentProxy doc;
                if (!alreadyLoaded)
                {
                    string status;
                    doc = FireTerminalConnecting(terminalId, "", "", (ulong)connectionId, out status);
                    if (doc == null)
                    {
                        LogMessage(string.Format(Messages.Get("NoParamsForConnectedTerminal"), terminalId));
                        return;
                    }
                    AddToTerminalDocuments(terminalId, doc, (ulong)connectionId);
                }
                else
                {
                    doc = GetDocumentFromTerminalDocument(terminalId);
                }
                // The manifest is looked up directly in ConfigPublishFolder under the requested
                // name; per-terminal folders are not used on the FTP path.
                string manifestPath = PublishPluginSettings.ConfigPublishFolder + '\\' + fileName;
                XmlNodeCM terminalNode = NodeNamesResolverStatic.GetTerminalNodeFromDocument(doc, terminalId);
                if (!File.Exists(manifestPath) && !allowPurgeTerminals)
                {
                    if (terminalNode == null)
                    {
                        string noParamsMessage = string.Format(Messages.Get("NoParamsForConnectedTerminal"), terminalId);
                        throw new ConfigManagerException(ConfigManagerExceptionIDs.NoParamsForTerminal, noParamsMessage);
                    }
                    if (OnPublishNeeded != null)
                    {
                        succeeded = OnPublishNeeded(terminalNode, terminalId);
                    }
                }
                else if (allowPurgeTerminals)
                {
                    // With purging allowed, a terminal without a node whose log status is Deleted
                    // gets a purge manifest written into the publish folder, and the request
                    // succeeds.
                    if (terminalNode == null)
                    {
                        string logStatus = NodeNamesResolverStatic.GetTerminalLogStatus(doc, terminalId);
                        if (logStatus == Messages.Get("Deleted"))
                        {
                            Manifest purgeManifest = new Manifest();
                            BlockManifest purgeBlock = new BlockManifest();
                            purgeBlock.Create(string.Format("{0}=01", "PurgeFlag"));
                            purgeManifest.Blocks.Add(purgeBlock);
                            string publishFolder = PublishPluginSettings.ConfigPublishFolder + '\\';
                            purgeManifest.Generate(publishFolder, terminalId, 1);
                            succeeded = true;
                            return;
                        }
                    }
                    string purgeMessage = string.Format(Messages.Get("NoParamsForConnectedTerminal"), terminalId);
                    throw new ConfigManagerException(ConfigManagerExceptionIDs.NoParamsForTerminal, purgeMessage);
                }
            }
            catch (Exception ex)
            {
                // Errors here are only logged, so succeeded keeps whatever value it had.
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Handles the download request of a .mnf file. It applies the demo limit to FTP loadings,
        /// counts the loading once per connection and terminal, and binds the connection to the
        /// terminal. It then repeats the manifest checks of the size handler, using the document
        /// that handler stored.
        /// </summary>
        private void ftpServer_OnFileDownloading(int connectionId, string fileName, ref bool succeeded)
        {
            try
            {
                string extension = Path.GetExtension(fileName);
                if (extension == null || extension.ToLower() != ".mnf")
                {
                    return;
                }
                string terminalId = Path.GetFileNameWithoutExtension(fileName);
                bool alreadyLoaded = CheckIfTerminalAlreadyLoadedViaFTP(connectionId, terminalId);
                // In demo mode or without the loading feature, a new loading is refused while 2
                // are in progress. A connection already bound to this terminal is let through
                // without counting again.
                if (License.IsDemoMode || !IsLoadingFeatureEnabled)
                {
                    if (!alreadyLoaded && LoadingsInProgressFTP >= 2)
                    {
                        succeeded = false;
                        LogMessage(string.Format(Messages.Get("MaxLoadingsInDemo"), 2));
                        return;
                    }
                }
                if (!alreadyLoaded)
                {
                    Interlocked.Increment(ref loadingsInProgressFTP);
                }
                DocumentProxy doc = GetDocumentFromTerminalDocument(terminalId);
                string manifestPath = PublishPluginSettings.ConfigPublishFolder + '\\' + fileName;
                XmlNodeCM terminalNode = NodeNamesResolverStatic.GetTerminalNodeFromDocument(doc, terminalId);
                // The binding is recorded before the checks below, so a counted connection is
                // always freed by ftpServer_ConnectionClosed, even when a check throws.
                AddToLoadedViaFTP(connectionId, terminalId);
                if (!File.Exists(manifestPath) && !allowPurgeTerminals)
                {
                    if (terminalNode == null)
                    {
                        string noParamsMessage = string.Format(Messages.Get("NoParamsForConnectedTerminal"), terminalId);
                        throw new ConfigManagerException(ConfigManagerExceptionIDs.NoParamsForTerminal, noParamsMessage);
                    }
                    if (OnPublishNeeded != null)
                    {
                        succeeded = OnPublishNeeded(terminalNode, terminalId);
                    }
                }
                else if (allowPurgeTerminals)
                {
                    if (terminalNode == null)
                    {
                        string logStatus = NodeNamesResolverStatic.GetTerminalLogStatus(doc, terminalId);
                        if (logStatus == Messages.Get("Deleted"))
                        {
                            Manifest purgeManifest = new Manifest();
                            BlockManifest purgeBlock = new BlockManifest();
                            purgeBlock.Create(string.Format("{0}=01", "PurgeFlag"));
                            purgeManifest.Blocks.Add(purgeBlock);
                            string publishFolder = PublishPluginSettings.ConfigPublishFolder + '\\';
                            purgeManifest.Generate(publishFolder, terminalId, 1);
                            succeeded = true;
                            return;
                        }
                    }
                    string purgeMessage = string.Format(Messages.Get("NoParamsForConnectedTerminal"), terminalId);
                    throw new ConfigManagerException(ConfigManagerExceptionIDs.NoParamsForTerminal, purgeMessage);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                // Unlike the size handler, errors are rethrown after logging, so the FTP server
                // sees that the download request failed.
                throw;
            }
        }

        /// <summary>
        /// The terminal comes from the connection binding. Without one, a .rpt file name supplies
        /// it, so T1.rpt gives T1. The total size is passed as -1 for FTP transfers.
        /// </summary>
        private void ftpServer_OnProgress(int connectionId, string fileName, int currentProgress, int fileSize)
        {
            if (OnProgress != null)
            {
                string terminalId = GetTerminalFromLoadedViaFtp(connectionId);
                if (string.IsNullOrEmpty(terminalId) && !string.IsNullOrEmpty(fileName) && fileName.ToLower().EndsWith(terminalReportExt))
                {
                    terminalId = Path.GetFileNameWithoutExtension(fileName);
                }
                OnProgress(terminalId, fileName, currentProgress, fileSize, -1);
            }
        }

        private void ftpServer_ConnectionClosed(int connectionId)
        {
            // Runs for every closed connection, bound or not: OnTerminalProcessed always reports
            // Success, with a null id for a connection that never fetched a manifest.
            string terminalId = GetTerminalFromLoadedViaFtp(connectionId);
            if (OnTerminalProcessed != null)
            {
                OnTerminalProcessed(terminalId, "", true, ProcessedResult.Success);
            }
            // only a connection that was counted in ftpServer_OnFileDownloading frees its loading
            if (terminalId != null)
            {
                Interlocked.Decrement(ref loadingsInProgressFTP);
            }
            if (loadingsInProgressFTP < 0)
            {
                loadingsInProgressFTP = 0;
            }
            RemoveFromTerminalDocument(terminalId);
            RemoveFromLoadedViaFTP(connectionId);
        }

        /// <summary>
        /// The native level number is cast directly, so it must follow the numbering of
        /// Log.LogLevel.
        /// </summary>
        private void SALoader_Log(string sMessage, int logLevel)
        {
            WriteLog(sMessage, (Log.LogLevel)logLevel);
        }

        /// <summary>
        /// The terminal id and request id are ignored; resource references in the text are replaced
        /// before it is shown.
        /// </summary>
        private void LogMessageToWindow(string terminalId, int reqId, string sMessage)
        {
            LogMessage(XmlWithSchemaDocument.GetNodeUINameWithReplacedResource(sMessage));
        }

        /// <summary>
        /// Forwards native progress without the request id.
        /// </summary>
        private void Progress(string terminalID, string fileName, int reqId, int currentProgress, int fileSize, int totalSize)
        {
            if (OnProgress != null)
            {
                OnProgress(terminalID, fileName, currentProgress, fileSize, totalSize);
            }
        }

        /// <summary>
        /// Data passed to OnTerminalConnecting: the id and serial number as received, with the
        /// serial emptied for Zontalk, plus the native task id or, for FTP, the connection id.
        /// </summary>
        public class TerminalConnectingInfo
        {
            public readonly string TerminalId;
            public readonly string SerialNumber;
            public readonly ulong TaskId;

            public TerminalConnectingInfo(string terminalId, string serialNumber, ulong taskId)
            {
                TerminalId = terminalId;
                SerialNumber = serialNumber;
                TaskId = taskId;
            }
        }

        /// <summary>
        /// Passed to OnTerminalConnectingEx along with the resolved document. A handler rejects the
        /// terminal by setting ErrorResult to code:detail, for example -1 followed by the expected
        /// serial number when the serial numbers do not match.
        /// </summary>
        public class TerminalConnectingExInfo
        {
            public readonly string TerminalId;
            public readonly string SerialNumber;
            public readonly string Sam;
            public readonly DocumentProxy Document;
            public string ErrorResult;

            public TerminalConnectingExInfo(string terminalId, string serialNumber, string sam, DocumentProxy doc)
            {
                TerminalId = terminalId;
                SerialNumber = serialNumber;
                Sam = sam;
                Document = doc;
                ErrorResult = null;
            }
        }

        /// <summary>
        /// The private delegate types are the signatures of callbacks the native loader calls
        /// through InitInfo, so they must match what it expects. The public ones type the
        /// host-facing events.
        /// </summary>
        public delegate void ApplLogWriteCallback(string s, Log.LogLevel level);
        public delegate void ApplLogWriteExceptionCallback(Exception ex, Log.LogLevel level);
        public delegate void ApplLogWriteWithSubstrCallback(string s, string[] strFormatParams, Log.LogLevel level);
        public delegate void FTPWatchHandler(string fileName, string folderName, DocumentProxy doc);
        private delegate void FileLoadedExHandler(string terminalID, string fileName, int reqId);
        private delegate void FileLoadedHandler(string terminalID, string fileName, ulong taskID, string connectMode);
        private delegate void FileUploadedExHandler(string terminalID, string fileName, int reqId);
        private delegate void LogWriteCallback(string s, int logLevel);
        private delegate void MessageCallback(string terminalID, int reqId, string message);
        public delegate void OnFileUploadedHandler(DocumentProxy doc, string fileName);
        public delegate bool OnParametersRepackNeededHandler(string terminalName, string folder);
        public delegate void OnProgressHandler(string terminalID, string fileName, int currentProgress, int fileSize, int totalSize);
        public delegate bool OnPublishNeededHandler(XmlNodeCM node, string terminalName);
        public delegate void OnTerminalLoadedHandler(DocumentProxy doc, string terminalName, string serialNumber, string sam);
        public delegate void OnTerminalProcessedHandler(string terminalName, string serialNumber, bool result, ProcessedResult processedResult);
        public delegate void PrintMessageCallback(string s);
        private delegate void ProgressCallback(string terminalID, string fileName, int reqId, int currentProgress, int fileSize, int totalSize);
        private delegate bool TerminalConnected(string terminalID, string serialNumber, ulong taskID, int reqId, string connectMode, int processFlag, string sam, string model);
        public delegate DocumentProxy TerminalConnecting(TerminalConnectingInfo info);
        public delegate void TerminalConnectingEx(TerminalConnectingExInfo info);
        public delegate void TerminalLoading(DocumentProxy doc, string terminalID, string physicalNumber, string sam);

        /// <summary>
        /// Passed by value to Initialize. Its fields are laid out sequentially in this order, with
        /// delegates marshaled as function pointers, so the field order is part of the native
        /// contract.
        /// </summary>
        private struct InitInfo
        {
            public TerminalConnected terminalConnectedCallback;
            public FileLoadedHandler fileLoadedCallback;
            public LogWriteCallback logWriteCallback;
            public MessageCallback messageCallback;
            public string language;
            public ProgressCallback progressCallback;
            public FileLoadedExHandler fileLoadedCallbackEx;
            public FileUploadedExHandler fileUploadedCallbackEx;
        }

        /// <summary>
        /// Passed by value to SetParams with sequential layout. The field order and the LPStr
        /// marshaling of the four strings, sent as ANSI character pointers, form the native
        /// contract.
        /// </summary>
        private struct ParamStruct
        {
            public int comPortNumber;
            public int baudRate;
            public int byteSize;
            public int parity;
            public int stopBits;
            public int flowCtrl;
            public int ethernetPortNumber;
            public int saPacketSize;
            public int saPacketTimeout;
            public int saAckTimeout;
            public int saNakCount;
            public int saEnqCount;
            public int saEnqPause;
            public int saByteTimeout;
            public int comProtocol;
            public int ethernetProtocol;
            public int zMaxPingENQCount;
            public int zENQTimeOut;
            public int zTimeoutResponse;
            public int zSendPause;
            [MarshalAs(UnmanagedType.LPStr)]
            public string defaultWorkDir;
            [MarshalAs(UnmanagedType.LPStr)]
            public string forcedLocalIPForLoadingViaEthernet;
            public int isClientMode;
            [MarshalAs(UnmanagedType.LPStr)]
            public string sslCertificateCNEthernet;
            public int isSSLEthernet;
            public int sslClientAuthEthernet;
            public int maxTaskCount;
            public int autoLoadingMinTaskCount;
            public int autoLoadingMaxTaskCount;
            [MarshalAs(UnmanagedType.LPStr)]
            public string additionalIPForLoadingViaEthernet;
            public int noLimitWhenCreateLoadingTask;
            public int waitForWriteForRS232;
        }

        /// <summary>
        /// Outcome passed to OnTerminalProcessed. TerminalNotFound is used only when no document
        /// was found for a native connection.
        /// </summary>
        public enum ProcessedResult
        {
            Fail = 0,
            Success = 1,
            TerminalNotFound = 2,
        }

        /// <summary>
        /// Filled in place by GetStatistic through ref.
        /// </summary>
        public struct StatisticInfo
        {
            public int availableConnections;
        }

        /// <summary>
        /// Codes parsed from the part of TerminalConnectingExInfo.ErrorResult before ':'. Only
        /// SerialNumberMismatch is checked.
        /// </summary>
        internal enum TerminalConnectStatusEnum
        {
            Ok = 0,
            SerialNumberMismatch = -1,
        }

        /// <summary>
        /// One name/value pair sent to the terminal, for example *GO with PkgInst.out.
        /// </summary>
        private struct VarInfo
        {
            public string name;
            public string value;
        }

        /// <summary>
        /// Fixed block of 64 pairs marshaled inline; variablesCount says how many are in use, and
        /// LoadVariables pads the array to 64 before sending.
        /// </summary>
        private struct VarsInfo
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public VarInfo[] variables;
            public int variablesCount;
        }
    }
}
