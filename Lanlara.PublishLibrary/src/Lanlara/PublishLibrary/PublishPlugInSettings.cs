/*
 * Holds the publishing module's configuration as static properties. It fills them with built-in
 * defaults, overlays any values stored under the plug-in key "PublishPlugIn", and writes them back
 * when asked. The static constructor runs once, before the first use of any member. It assigns the
 * defaults and then passes each stored "Parameters" element to LoadParameters, which matches child
 * elements by name and converts their text. Save rebuilds the whole XML tree from the current
 * values and hands it to Settings.SetPlugInSettings. List settings go through small parse and save
 * helper pairs, and DownloadServerInfo does the same for extra download servers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Lanlara.ConfigMaster.Automation;
using Lanlara.LogRoute;

namespace Lanlara.PublishLibrary
{
    /// <summary>
    /// Параметры модуля публикации.
    /// </summary>
    public class PublishPluginSettings
    {
        /// <summary>
        /// No instances are ever needed, because every member is static. This constructor is
        /// internal and throws, so no instance can be created from this assembly, and outside code
        /// gets no default constructor at all.
        /// </summary>
        internal PublishPluginSettings()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The runtime runs this once, on first access to any static member, so reading any
        /// property also loads the stored settings. Defaults are assigned first and stored values
        /// second. A parameter that is missing from storage, or whose text fails to convert, keeps
        /// the value set here.
        /// </summary>
        static PublishPluginSettings()
        {
            ConfigPublishFolder = "";
            VerifyBeforePublish = true;
            AutoLoadingOnStartup = false;
            ComPortNumber = 0;

            // 800 is also the value LoadParameters substitutes when a stored port falls outside
            // 1..65535.
            EthernetPortNumber = 800;
            LoadViaRS232 = true;

            LoadViaEthernet = true;
            LoadViaEthernet = false;

            LoadViaEthernetFTP = true;
            LoadViaEthernetFTP = false;

            FTPLogin="11111";
            FTPPassword="22222";

            // Unlike EthernetPortNumber, these two are stored and restored as read, with no range
            // check and no comparison with each other.
            FTPPortNumberMin = 10000;
            FTPPortNumberMax = 65535;

            ComSpeed = 115200;

            // These are defaults for the SA protocol settings. Most are stored under an element
            // named after the property. SAACKTimeout, SANAKCount, SAENQCount and SAENQPause
            // instead use elements without the SA prefix: ACKTimeout, NAKCount, ENQCount and
            // ENQPause.
            SAPacketSize = 16000;
            SAPacketTimeout = 45;

            SAACKTimeout = 20;
            SANAKCount = 3;
            SAENQCount = 0;
            SAENQPause = 4;
            SAByteTimeout = 3;

            // Настройки загрузки в терминалы
            TerminalNode = "Terminal";
            // The Terminal* properties hold node names as text values. The constants
            // TERMINAL_NODE, TERMINALS_NODE and TERMINAL_ID_NODE are only the element names they
            // are stored under. So the default "Terminal" is saved inside a TerminalNode element.
            TerminalsNode = "TerminalPreset";
            // Here the constant also serves as a value: the default id node name is the same "id"
            // text that names the element storing it.
            TerminalIdNode = TERMINAL_ID_NODE;
            // SA is also what LoadParameters assigns when stored protocol text does not parse as a
            // LoadingProtocol.
            ComProtocol = LoadingProtocol.SA;
            EthernetProtocol = LoadingProtocol.SA;
            // The z-prefixed settings are stored under elements with the same z-prefixed names
            // (zMaxPingENQCount, zENQTimeout, zTimeoutResponse, zSendPause).
            zMaxPingENQCount = 0;
            zENQTimeout = 50;
            zTimeoutResponse = 30000;
            zSendPause = 0;
            // Forced is also the fallback that LoadParameters uses when the stored mode text
            // cannot be parsed.
            PublishMode = PublishModes.Forced;

            //Остальные параметры
            LogNode = "log";
            // Like the Terminal* names, LogNode and LogsNode are text values, stored under
            // elements named LogNode and LogsNode.
            LogsNode = "logpreset";

            IsClientMode = true;
            IsUsePublishServer = false;
            // Kept as a single "host:port" string that nothing in this class splits or checks. The
            // sink port is a separate string and is trimmed when loaded.
            PublishServerAddressPort = "localhost:8686";
            SinkPortForPublishServer = "8687";
                        
            GenerateFilesFolder = "";

            DownloadServerConfigPath = "";
            ConfigPublishFolderFTPAddressPort = "";
            ConfigPublishFolderFTPLogin = "";
            ConfigPublishFolderFTPPassword = "";
            ConfigPublishFolderFTPFlag = false;

            IsSSLEthernet = false;
            SSLCertificateCNEthernet = "";
            IsSSLFTP = false;
            SSLCertificateCNFTP = "";            
            IsSSLClientAuthEthernet = false;
            IsSSLClientAuthFTP = false;
            // This is the only string default set to null rather than empty. Code that reads
            // MachineName must allow for null until a stored value has been loaded.
            MachineName = null;

            // The heartbeat and server queue limits are plain integers, stored and restored
            // without range checks.
            HeartbeatTimeout = 90;
             RetryHeartbeatTimeout = 10;
             ServerMaxPublishingVerifyingTerminalsThreads = 5;
            ServerMaxPublishingVerifyingTerminalsInQueue = 20;
            ServerMaxPublishingVerifyingTerminalsQueueTimeout = 100;
            ProcessDocumentChangedEventsFromServer = false;
            ForcedLocalIPForLoadingViaEthernet = "";
            MaxLoadingTaskCount = 300;
            IsBackupRecords = false;
            IsUseRecordsCache = true;
            // RecordsCacheSize is stored independently of IsUseRecordsCache; loading either one
            // does not change the other.
            RecordsCacheSize = 64000;

            // Each list starts empty, so the Save helpers that enumerate AdditionalDSNs,
            // AdditionalIPs and AdditionalDownloadServers have a non-null collection when nothing
            // was stored. When its element is loaded, a list is replaced rather than merged.
            AdditionalDSNs = new List<string>();
            DirResponseWaitTimout = 50;

            UseCleanPublishFolder = false;
            CleanPublishFolderTime = "00:00";//Каждый день в полночь
            CleanPublishFolderWeekdays = Log.WeekDays.None;//запускать не каждый день, надо отметить галочки на это

            // Kept as one raw string. This class neither splits it into file names nor checks it.
            ExcludeFilesFromCleanPublishFolder = "";

            UseParametersSigning = false;
            IsCreateDebugParametersXml = false;

            // The compression level is stored as any integer, with no clamping to a valid range.
            ZIPCompressLevel = 3;
            ServerMaxPublishingVerifyingConnectionsPoolSize = 1;
            ServerMaxLoadingConnectionsPoolSize = 1;
			COMTimeout = 20;
            AutoLoadingTaskEnabled = false;

            // The automatic minimum and maximum are saved and loaded separately. Nothing here
            // requires the minimum to be below the maximum.
            AutoMinLoadingTaskCount = 100;
            AutoMaxLoadingTaskCount = 500;
			MaxSQLQueryLength = 1024;
            IsUseSinglePageQuery = false;
            PublishAfterSave = false;
            AdditionalIPs = new List<string>();

            IsSaveBothXmlNonXml = false;

            GCTimeout = 2;

            SaveAllAsOneTransaction = true;

            IsUseMultiInsert = true;
            NoLimitWhenCreateLoadingTask = true;
            AdditionalDownloadServers = new List<DownloadServerInfo>();

            WaitForWriteForRS232 = false;

            // Both thread pool values default to 0 and are restored as plain integers.
            MinThreadsInThreadPool = 0;
            MaxThreadsInThreadPool = 0;

            // Восстановить параметры
            Settings.PlugInSetting publishPluginSettings = Settings.GetPlugInSettings("PublishPlugIn");

            // Null means nothing is stored for the key, and every value keeps its default. The
            // same key "PublishPlugIn" is used by Save, so both places must change together.
            if (publishPluginSettings != null)
            {

                // A stored entry may have no XML node. In that case the restore step is skipped
                // and the defaults stand.
                XmlNode publishPluginNode = publishPluginSettings.Node;

                if (publishPluginNode != null)
                {

                    // Only children named "Parameters" are read, and other child elements are
                    // ignored. If several exist, they are loaded in document order, and later ones
                    // override earlier ones.
                    foreach (XmlNode xmlNode in publishPluginNode.ChildNodes)
                    {
                        switch (xmlNode.Name)
                        {
                            case ELEMENT_PARAMETERS:
                                LoadParameters(xmlNode); // копируем настройки
                                break;
                        }
                    }
                }
            }

        }


        #region Load and Save settings
        /// <summary>
        /// Copies each known child of the Parameters element into its property, converting text to
        /// int, bool or enum as needed. It runs only from the static constructor, after the
        /// defaults are set, so any element it cannot use leaves the default in place.
        /// </summary>
        private static void LoadParameters(XmlNode rootParameters)
        {
            // A null node, or one without children, changes nothing. Element order does not
            // matter. When an element name repeats, the last occurrence wins for plain values,
            // while weekday lists accumulate.
            if (rootParameters != null && rootParameters.HasChildNodes)
            {
                foreach (XmlNode node in rootParameters.ChildNodes)
                {
                    // The empty catch below keeps a failure within one element. For example,
                    // COMPortNumber with text "abc" makes Convert.ToInt32 throw FormatException;
                    // ComPortNumber keeps its earlier value (0 by default) and the loop moves on.
                    // Unknown element names match no case and have no effect.
                    try
                    {
                        switch (node.Name)
                        {
                            case VERIFY_BEFORE_PUBLISH:
                                VerifyBeforePublish = Settings.IsTRUEstring(node.InnerText);
                                VerifyBeforePublish = true; // по умолчанию всегда проверяем перед публикацией
                                break;                             
                            case AUTO_LOADING_ON_STARTUP:
                                AutoLoadingOnStartup = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case CONFIG_PUBLISH_FOLDER:
                                ConfigPublishFolder = node.InnerText;
                                break;
                            case COM_PORT_NUMBER:
                                // Trim allows surrounding whitespace, so " 5 " becomes 5. An empty
                                // element, a decimal such as "5.0", or a number outside the Int32
                                // range throws, and the catch skips it.
                                ComPortNumber = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case ETHERNET_PORT_NUMBER:
                                EthernetPortNumber = Convert.ToInt32(node.InnerText.Trim()); 
                                // Ports outside 1..65535 are replaced with 800: "0" and "70000"
                                // both give 800, while "8080" is kept. Text that fails to convert
                                // never reaches this check and leaves the earlier value.
                                if (EthernetPortNumber < 1 || EthernetPortNumber > 65535)                                
                                    EthernetPortNumber = 800;                                
                                break;
                            case LOAD_VIA_RS232:
                                LoadViaRS232 = Settings.IsTRUEstring(node.InnerText);
                                LoadViaRS232 = true; // не используем этот тумблер
                                break;
                            case LOAD_VIA_ETHERNET:
                                LoadViaEthernet = Settings.IsTRUEstring(node.InnerText);
                                LoadViaEthernet = false; // не используем этот тумблер
                                break;
                            case LOAD_VIA_ETHERNET_FTP:
                                LoadViaEthernetFTP = Settings.IsTRUEstring(node.InnerText);
                                LoadViaEthernetFTP = false; // не используем этот тумблер
                                break;
                            case FTP_LOGIN:
                                // Login and password text are taken verbatim, including any
                                // surrounding whitespace, because no Trim is applied.
                                FTPLogin = node.InnerText;
                                break;
                            case FTP_PASSWORD:
                                FTPPassword = node.InnerText;
                                break;
                            case FTP_PORT_MIN:
                                FTPPortNumberMin = Convert.ToInt32(node.InnerText.Trim()); ;
                                break;
                            case FTP_PORT_MAX:
                                FTPPortNumberMax = Convert.ToInt32(node.InnerText.Trim()); ;
                                break;
                            case COM_SPEED:
                                ComSpeed = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case SA_PACKET_SIZE:
                                SAPacketSize = Convert.ToInt32(node.InnerText.Trim()); ;
                                break;
                            case SA_PACKET_TIMEOUT:
                                SAPacketTimeout = Convert.ToInt32(node.InnerText.Trim()); ;
                                break;
                            case ACK_TIMEOUT:
                                SAACKTimeout = Convert.ToInt32(node.InnerText.Trim()); ;
                                break;
                            case NAK_COUNT:
                                SANAKCount = Convert.ToInt32(node.InnerText.Trim()); ;
                                break;
                            case ENQ_COUNT:
                                SAENQCount = Convert.ToInt32(node.InnerText.Trim()); ;
                                break;
                            case ENQ_PAUSE:
                                SAENQPause = Convert.ToInt32(node.InnerText.Trim()); ;
                                break;
                            case SA_BYTE_TIMEOUT:
                                SAByteTimeout = Convert.ToInt32(node.InnerText.Trim()); ;
                                break;
                            case TERMINAL_NODE:
                                // Node name settings are taken as written, with no trimming. An
                                // empty element sets the name to an empty string.
                                TerminalNode = node.InnerText;
                                break;
                            case TERMINALS_NODE:
                                TerminalsNode = node.InnerText;
                                break;
                            case TERMINAL_ID_NODE:
                                TerminalIdNode = node.InnerText;
                                break;
                            case COM_PROTOCOL:
                                try
                                {
                                    // Enum.Parse here is case-sensitive and accepts either a
                                    // member name or a number. "Zontalk" and "1" both select
                                    // Zontalk, while "zontalk" throws and the inner catch sets SA.
                                    // A number that matches no member is still accepted as a cast
                                    // value.
                                    ComProtocol = (LoadingProtocol)Enum.Parse(typeof(LoadingProtocol), node.InnerText);
                                }
                                catch
                                {
                                    ComProtocol = LoadingProtocol.SA;
                                }
                                break;
                            case ETHERNET_PROTOCOL:
                                try
                                {
                                    // This follows the same rule as ComProtocol but has its own
                                    // try, so a bad value for one protocol does not change the
                                    // other.
                                    EthernetProtocol = (LoadingProtocol)Enum.Parse(typeof(LoadingProtocol), node.InnerText);
                                }
                                catch
                                {
                                    EthernetProtocol = LoadingProtocol.SA;
                                }
                                break;
                            case Z_MAX_PING_ENQ_COUNT:
                                zMaxPingENQCount = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case Z_ENQ_TIMEOUT:
                                zENQTimeout = Convert.ToInt32(node.InnerText.Trim()); ;
                                break;
                            case Z_TIMEOUT_RESPONSE:
                                zTimeoutResponse = Convert.ToInt32(node.InnerText.Trim()); ;
                                break;
                            case Z_SEND_PAUSE:
                                zSendPause = Convert.ToInt32(node.InnerText.Trim()); ;
                                break;
                            case PUBLISH_MODE:
                                try
                                {
                                    // Because PublishModes defines alias names, any of them
                                    // parses: "ParamOnly" and "OnTerminalLoading" both give the
                                    // same value as OnDemandAlways. Text that matches no name
                                    // falls back to Forced.
                                    PublishMode = (PublishModes)Enum.Parse(typeof(PublishModes), node.InnerText);
                                }
                                catch
                                {
                                    PublishMode = PublishModes.Forced;
                                }
                                break;
                            case LOG_NODE:
                                LogNode = node.InnerText;
                                break;
                            case LOGS_NODE:
                                LogsNode = node.InnerText;
                                break;
                            case IS_CLIENT_MODE:
                                IsClientMode = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case IS_USE_PUBLISH_SERVER:
                                IsUsePublishServer = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case PUBLISH_SERVER_ADDRESS_PORT:
                                PublishServerAddressPort = node.InnerText;
                                break;
                            case SINK_PORT_FOR_PUBLISH_SERVER:
                                // This is the only text setting trimmed on load. The address,
                                // folders, logins and names keep any whitespace they were stored
                                // with.
                                SinkPortForPublishServer = node.InnerText.Trim();
                                break;
                            case GENERATE_FILES_FOLDER:
                                GenerateFilesFolder = node.InnerText;
                                break;
                            case GENERATE_FILES_COM_PORT_NUMBER:
                                // GenerateFilesComPortNumber and GenerateFilesComSpeed get no
                                // value in the static constructor, so they stay 0 unless stored.
                                GenerateFilesComPortNumber = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case GENERATE_FILES_COM_SPEED:
                                GenerateFilesComSpeed = Convert.ToInt32(node.InnerText.Trim()); ;
                                break;
                            case DOWNLOAD_SERVER_CONFIG_PATH:
                                DownloadServerConfigPath = node.InnerText;
                                break;
                            case CONFIG_PUBLISH_FOLDER_FTP_ADDRESS_PORT:
                                ConfigPublishFolderFTPAddressPort = node.InnerText;
                                break;
                            case CONFIG_PUBLISH_FOLDER_FTP_LOGIN:
                                ConfigPublishFolderFTPLogin = node.InnerText;
                                break;
                            case CONFIG_PUBLISH_FOLDER_FTP_PASSWORD:
                                ConfigPublishFolderFTPPassword = node.InnerText;
                                break;
                            case CONFIG_PUBLISH_FOLDER_FTP_FLAG:
                                // The flag is read through Settings.IsTRUEstring like the other
                                // booleans. Save writes this one in lower case, which the same
                                // reader handles.
                                ConfigPublishFolderFTPFlag = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case IS_SSL_ETHERNET:
                                IsSSLEthernet = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case SSL_CERTIFICATE_CN_ETHERNET:
                                SSLCertificateCNEthernet = node.InnerText;
                                break;
                            case IS_SSL_FTP:
                                IsSSLFTP = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case SSL_CERTIFICATE_CN_FTP:
                                SSLCertificateCNFTP = node.InnerText;
                                break;
                            case IS_SSL_CLIENT_AUTH_ETHERNET:
                                IsSSLClientAuthEthernet = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case IS_SSL_CLIENT_AUTH_FTP:
                                IsSSLClientAuthFTP = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case MACHINE_NAME:
                                MachineName = node.InnerText; // в локальную очередь загрузки будет поставлена задача с 
                                break;                        // соответствующим свойством, для подстановки значений %machine% и %machine_opt%
                            case HEARTBEAT_TIMEOUT:
                                HeartbeatTimeout = Convert.ToInt32(node.InnerText.Trim()); 
                                break;
                            case RETRY_HEARTBEAT_TIMEOUT:
                                RetryHeartbeatTimeout = Convert.ToInt32(node.InnerText.Trim()); ;
                                break;
                            case SERVER_MAX_PUBLISHING_VERIFYING_TERMINALS:
                                ServerMaxPublishingVerifyingTerminalsThreads = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case SERVER_MAX_PUBLISHING_VERIFYING_TERMINALS_IN_QUEUE:
                                ServerMaxPublishingVerifyingTerminalsInQueue = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case SERVER_MAX_PUBLISHING_VERIFYING_TERMINALS_QUEUE_TIMEOUT:
                                ServerMaxPublishingVerifyingTerminalsQueueTimeout = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case PROCESS_DOCUMENT_CHANGED_EVENTS_FROM_SERVER:
                                ProcessDocumentChangedEventsFromServer = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case FORCED_LOCAL_IP_FOR_LOADING_VIA_ETHERNET:
                                ForcedLocalIPForLoadingViaEthernet = node.InnerText;
                                break;
                            case MAX_LOADING_TASK_COUNT:
                                MaxLoadingTaskCount = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case NO_LIMIT_WHEN_CREATE_LOADING_TASK:
                                NoLimitWhenCreateLoadingTask = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case IS_BACKUP_RECORDS:
                                IsBackupRecords = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case IS_USE_RECORDS_CACHE:
                                IsUseRecordsCache = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case RECORDS_CACHE_SIZE:
                                RecordsCacheSize = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case ADDITIONAL_DSNS:
                                // The parsed list replaces the default, so stored entries do not
                                // add to it. A stored element with no usable DSN results in an
                                // empty list.
                                AdditionalDSNs = ParseAdditionalDSNs(node);
                                break;
                            case DIR_RESPONSE_WAIT_TIMEOUT:
                                DirResponseWaitTimout = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case USE_CLEAN_PUBLISH_FOLDER:
                                UseCleanPublishFolder = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case CLEAN_PUBLISH_FOLDER_TIME:
                                CleanPublishFolderTime = node.InnerText;
                                break;
                            case CLEAN_PUBLISH_FOLDER_WEEKDAYS:
                                // Tokens are split on ';' with empty ones dropped, so "1;;4;"
                                // yields "1" and "4". Each token, given as a name or a number, is
                                // ORed into the current mask, which starts at the default None. If
                                // the element repeats, the days from both copies combine.
                                string[] splits = node.InnerText.Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries);
                                foreach (string str in splits)
                                {
                                    // A token that names no member throws here, which ends the
                                    // loop but keeps the days already added: "1;x;4" adds only 1.
                                    Log.WeekDays wd = (Log.WeekDays)Enum.Parse(typeof(Log.WeekDays), str);
                                    CleanPublishFolderWeekdays |= wd;
                                }
                                break;
                            case EXCLUDE_FILES_FROM_CLEAN_PUBLISH_FOLDER:
                                ExcludeFilesFromCleanPublishFolder = node.InnerText;
                                break;
                            case USE_PARAMETERS_SIGNING:
                                UseParametersSigning = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case IS_CREATE_DEBUG_PARAMETERS_XML:
                                IsCreateDebugParametersXml = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case ZIP_COMPRESS_LEVEL:
                                ZIPCompressLevel = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case SERVER_MAX_PUBLISHING_VERIFYING_CONNECTIONS_POOL_SIZE:
                                ServerMaxPublishingVerifyingConnectionsPoolSize = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case SERVER_MAX_LOADING_CONNECTIONS_POOL_SIZE:
                                ServerMaxLoadingConnectionsPoolSize = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case COM_TIMEOUT:
                                COMTimeout = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case AUTO_MIN_LOADING_TASK_COUNT:
                                AutoMinLoadingTaskCount = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case AUTO_MAX_LOADING_TASK_COUNT:
                                AutoMaxLoadingTaskCount = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case AUTO_LOADING_TASK_ENABLED:
                                AutoLoadingTaskEnabled = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case MAX_SQL_QUERY_LENGTH:
                                MaxSQLQueryLength = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case IS_USE_SINGLE_PAGE_QUERY:
                                IsUseSinglePageQuery = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case PUBLISH_AFTER_SAVE:
                                PublishAfterSave = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case ADDITIONAL_IPS:
                                // As with the DSNs, the parsed list replaces the current one. IP
                                // texts are kept as stored.
                                AdditionalIPs = ParseAdditionalIPs(node);
                                break;
                            case IS_SAVE_BOTH_XML_NON_XML:
                                IsSaveBothXmlNonXml = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case GC_TIMEOUT:
                                GCTimeout = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case SAVE_ALL_AS_ONE_TRANSACTION:
                                SaveAllAsOneTransaction = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case IS_USE_MULTI_INSERT:
                                IsUseMultiInsert = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case ADDITIONAL_DOWNLOAD_SERVERS:
                                // The server list is rebuilt from XML by DownloadServerInfo and
                                // replaces the current list rather than extending it.
                                AdditionalDownloadServers = DownloadServerInfo.ParseAdditionalDownloadServers(node);
                                break;
                            case WAIT_FOR_WRITE_FOR_RS232:
                                WaitForWriteForRS232 = Settings.IsTRUEstring(node.InnerText);
                                break;
                            case MIN_THREADS_IN_THREAD_POOL:
                                MinThreadsInThreadPool = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            case MAX_THREADS_IN_THREAD_POOL:
                                MaxThreadsInThreadPool = Convert.ToInt32(node.InnerText.Trim());
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Serializes all current static values into a new tree: a PublishPlugIn element holding
        /// one Parameters element, with one child per setting. The tree is then handed to
        /// Settings.SetPlugInSettings. Every setting is written on each call, so values never
        /// loaded are stored with their defaults. The write order differs from the load switch,
        /// which is harmless because loading matches by name.
        /// </summary>
        public static void Save()
        {
            // The key must match the one read in the static constructor, or the saved values would
            // not be restored.
            Settings.PlugInSetting publishPluginSettings = new Settings.PlugInSetting("PublishPlugIn");

            // Генерим дерево xml-настроек модуляPublishPlugIn
            XmlDocument xd = new XmlDocument();
            // The elements are created by xd but never become its document element. The
            // PlugInSetting reaches the tree only through its Node.
            publishPluginSettings.Node = xd.CreateElement("PublishPlugIn");

            // Parameters is the root's only child, so every later Node.FirstChild refers to it.
            // Adding another child ahead of it would redirect all the writes below.
            publishPluginSettings.Node.AppendChild(xd.CreateElement(ELEMENT_PARAMETERS));

            XmlNode temp = xd.CreateElement(VERIFY_BEFORE_PUBLISH);
            // The conditional produces the same text as VerifyBeforePublish.ToString(): "True" or
            // "False".
            temp.InnerText = VerifyBeforePublish ? true.ToString() : false.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);  

            temp = xd.CreateElement(AUTO_LOADING_ON_STARTUP);
            temp.InnerText = AutoLoadingOnStartup ? true.ToString() : false.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);


            temp = xd.CreateElement(CONFIG_PUBLISH_FOLDER);
            temp.InnerText = ConfigPublishFolder;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(COM_PORT_NUMBER);
            temp.InnerText = ComPortNumber.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(ETHERNET_PORT_NUMBER);
            temp.InnerText = EthernetPortNumber.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(LOAD_VIA_RS232);
            // These three flags are written in lower case ("true" or "false"). Most later flags
            // keep bool.ToString's "True" or "False", and both forms are read back through
            // Settings.IsTRUEstring.
            temp.InnerText = LoadViaRS232.ToString().ToLower();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(LOAD_VIA_ETHERNET);
            temp.InnerText = LoadViaEthernet.ToString().ToLower();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(LOAD_VIA_ETHERNET_FTP);
            temp.InnerText = LoadViaEthernetFTP.ToString().ToLower();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);


            temp = xd.CreateElement(FTP_LOGIN);
            temp.InnerText = FTPLogin;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(FTP_PASSWORD);
            temp.InnerText = FTPPassword;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);


            temp = xd.CreateElement(FTP_PORT_MIN);
            // The FTP port bounds are written as decimal text, matching the Convert.ToInt32 parse
            // on load.
            temp.InnerText = FTPPortNumberMin.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(FTP_PORT_MAX);
            temp.InnerText = FTPPortNumberMax.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);



            temp = xd.CreateElement(COM_SPEED);
            temp.InnerText = ComSpeed.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(SA_PACKET_SIZE);
            temp.InnerText = SAPacketSize.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(SA_PACKET_TIMEOUT);
            temp.InnerText = SAPacketTimeout.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);


            temp = xd.CreateElement(ACK_TIMEOUT);
            temp.InnerText = SAACKTimeout.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(NAK_COUNT);
            temp.InnerText = SANAKCount.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(ENQ_COUNT);
            temp.InnerText = SAENQCount.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(ENQ_PAUSE);
            temp.InnerText = SAENQPause.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(SA_BYTE_TIMEOUT);
            temp.InnerText = SAByteTimeout.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);


            temp = xd.CreateElement(TERMINAL_NODE);
            temp.InnerText = TerminalNode;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(TERMINALS_NODE);
            temp.InnerText = TerminalsNode;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(TERMINAL_ID_NODE);
            temp.InnerText = TerminalIdNode;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(COM_PROTOCOL);
            // Enum.ToString writes the member name, such as "Zontalk", which LoadParameters parses
            // back. A value that matches no member is written as its number, which Enum.Parse also
            // accepts.
            temp.InnerText = ComProtocol.ToString(); ;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(ETHERNET_PROTOCOL);
            temp.InnerText = EthernetProtocol.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(Z_MAX_PING_ENQ_COUNT);
            temp.InnerText = zMaxPingENQCount.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(Z_ENQ_TIMEOUT);
            temp.InnerText = zENQTimeout.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(Z_TIMEOUT_RESPONSE);
            temp.InnerText = zTimeoutResponse.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(Z_SEND_PAUSE);
            temp.InnerText = zSendPause.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(PUBLISH_MODE);
            // For a value shared by several PublishModes names, ToString returns one of them.
            // Every such name parses back to the same value, so the stored mode survives a save
            // and load.
            temp.InnerText = PublishMode.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(LOG_NODE);
            temp.InnerText = LogNode;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(LOGS_NODE);
            temp.InnerText = LogsNode;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);


            temp = xd.CreateElement(IS_CLIENT_MODE);
            // From here on most flags use bool.ToString directly, which gives the capitalized
            // "True" or "False".
            temp.InnerText = IsClientMode.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(IS_USE_PUBLISH_SERVER);
            temp.InnerText = IsUsePublishServer.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(PUBLISH_SERVER_ADDRESS_PORT);
            temp.InnerText = PublishServerAddressPort;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(SINK_PORT_FOR_PUBLISH_SERVER);
            temp.InnerText = SinkPortForPublishServer;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(GENERATE_FILES_FOLDER);
            temp.InnerText = GenerateFilesFolder;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(GENERATE_FILES_COM_PORT_NUMBER);
            temp.InnerText = GenerateFilesComPortNumber.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(GENERATE_FILES_COM_SPEED);
            temp.InnerText = GenerateFilesComSpeed.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(DOWNLOAD_SERVER_CONFIG_PATH);
            temp.InnerText = DownloadServerConfigPath;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(CONFIG_PUBLISH_FOLDER_FTP_ADDRESS_PORT);
            temp.InnerText = ConfigPublishFolderFTPAddressPort;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(CONFIG_PUBLISH_FOLDER_FTP_LOGIN);
            temp.InnerText = ConfigPublishFolderFTPLogin;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(CONFIG_PUBLISH_FOLDER_FTP_PASSWORD);
            temp.InnerText = ConfigPublishFolderFTPPassword;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(CONFIG_PUBLISH_FOLDER_FTP_FLAG);
            temp.InnerText = ConfigPublishFolderFTPFlag.ToString().ToLower();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);
                        

            temp = xd.CreateElement(IS_SSL_ETHERNET);
            temp.InnerText = IsSSLEthernet.ToString().ToLower();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(SSL_CERTIFICATE_CN_ETHERNET);
            temp.InnerText = SSLCertificateCNEthernet;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(IS_SSL_FTP);
            temp.InnerText = IsSSLFTP.ToString().ToLower();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(SSL_CERTIFICATE_CN_FTP);
            temp.InnerText = SSLCertificateCNFTP;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);


            temp = xd.CreateElement(IS_SSL_CLIENT_AUTH_ETHERNET );
            temp.InnerText = IsSSLClientAuthEthernet.ToString().ToLower();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(IS_SSL_CLIENT_AUTH_FTP );
            temp.InnerText = IsSSLClientAuthFTP.ToString().ToLower();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);


            temp = xd.CreateElement(MACHINE_NAME);
            // MachineName defaults to null. Whatever text ends up in this element is read back
            // verbatim by LoadParameters.
            temp.InnerText = MachineName;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);


            temp = xd.CreateElement(HEARTBEAT_TIMEOUT  );
            temp.InnerText = HeartbeatTimeout.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(RETRY_HEARTBEAT_TIMEOUT);
            temp.InnerText = RetryHeartbeatTimeout.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(SERVER_MAX_PUBLISHING_VERIFYING_TERMINALS);
            temp.InnerText = ServerMaxPublishingVerifyingTerminalsThreads.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(SERVER_MAX_PUBLISHING_VERIFYING_TERMINALS_IN_QUEUE);
            temp.InnerText = ServerMaxPublishingVerifyingTerminalsInQueue.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(SERVER_MAX_PUBLISHING_VERIFYING_TERMINALS_QUEUE_TIMEOUT);
            temp.InnerText = ServerMaxPublishingVerifyingTerminalsQueueTimeout.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(PROCESS_DOCUMENT_CHANGED_EVENTS_FROM_SERVER);
            temp.InnerText = ProcessDocumentChangedEventsFromServer.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(FORCED_LOCAL_IP_FOR_LOADING_VIA_ETHERNET);
            temp.InnerText = ForcedLocalIPForLoadingViaEthernet;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(MAX_LOADING_TASK_COUNT);
            temp.InnerText = MaxLoadingTaskCount.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(NO_LIMIT_WHEN_CREATE_LOADING_TASK);
            temp.InnerText = NoLimitWhenCreateLoadingTask.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(IS_BACKUP_RECORDS);
            temp.InnerText = IsBackupRecords.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(IS_USE_RECORDS_CACHE);
            temp.InnerText = IsUseRecordsCache.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(RECORDS_CACHE_SIZE);
            temp.InnerText = RecordsCacheSize.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            // The DSN list is written at this point as a nested AdditionalDSNs element among the
            // flat settings. Its position does not affect loading.
            SaveAdditionalDSNs(xd, publishPluginSettings.Node.FirstChild);

            temp = xd.CreateElement(DIR_RESPONSE_WAIT_TIMEOUT);
            temp.InnerText = DirResponseWaitTimout.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(USE_CLEAN_PUBLISH_FOLDER);
            temp.InnerText = UseCleanPublishFolder.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(CLEAN_PUBLISH_FOLDER_TIME);
            temp.InnerText = CleanPublishFolderTime;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(EXCLUDE_FILES_FROM_CLEAN_PUBLISH_FOLDER);
            temp.InnerText = ExcludeFilesFromCleanPublishFolder;
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(IS_CREATE_DEBUG_PARAMETERS_XML);
            temp.InnerText = IsCreateDebugParametersXml.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(ZIP_COMPRESS_LEVEL);
            temp.InnerText = ZIPCompressLevel.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            // The stored day list is derived from the mask by testing each member defined in
            // Log.WeekDays.
            temp = xd.CreateElement(CLEAN_PUBLISH_FOLDER_WEEKDAYS);
            StringBuilder sb = new StringBuilder();
            foreach (object obj in Enum.GetValues(typeof(Log.WeekDays)))
            {                
                // A member passes when all of its bits are present in the mask. A member whose
                // value is zero passes for any mask and is written too; on reload it ORs nothing
                // in.
                if ((CleanPublishFolderWeekdays & (Log.WeekDays)obj) == (Log.WeekDays)obj)
                    sb.Append((int)obj + ";");
            }
            // The trailing ';' is trimmed. If the enum had members 0, 1 and 4 and the mask were 5,
            // the builder would hold "0;1;4;" and the stored text would be "0;1;4", which
            // LoadParameters splits and parses as numbers.
            temp.InnerText = sb.ToString().TrimEnd(';');
            publishPluginSettings.Node.FirstChild.AppendChild(temp);
            
            temp = xd.CreateElement(USE_PARAMETERS_SIGNING);
            temp.InnerText = UseParametersSigning.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(SERVER_MAX_PUBLISHING_VERIFYING_CONNECTIONS_POOL_SIZE);
            temp.InnerText = ServerMaxPublishingVerifyingConnectionsPoolSize.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(SERVER_MAX_LOADING_CONNECTIONS_POOL_SIZE);
            temp.InnerText = ServerMaxLoadingConnectionsPoolSize.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);                       
				
			temp = xd.CreateElement(COM_TIMEOUT);
			temp.InnerText = COMTimeout.ToString();
			publishPluginSettings.Node.FirstChild.AppendChild(temp);
      
            temp = xd.CreateElement(AUTO_MIN_LOADING_TASK_COUNT);
			temp.InnerText = AutoMinLoadingTaskCount.ToString();
			publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(AUTO_MAX_LOADING_TASK_COUNT);
			temp.InnerText = AutoMaxLoadingTaskCount.ToString();
			publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(AUTO_LOADING_TASK_ENABLED);
			temp.InnerText = AutoLoadingTaskEnabled.ToString();
			publishPluginSettings.Node.FirstChild.AppendChild(temp);

			temp = xd.CreateElement(MAX_SQL_QUERY_LENGTH);
			temp.InnerText = MaxSQLQueryLength.ToString();
			publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(IS_USE_SINGLE_PAGE_QUERY);
			temp.InnerText = IsUseSinglePageQuery.ToString();
			publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(PUBLISH_AFTER_SAVE);
			temp.InnerText = PublishAfterSave.ToString();
			publishPluginSettings.Node.FirstChild.AppendChild(temp);

            // Like the DSNs, the additional IPs are written as a nested element at this position.
            SaveAdditionalIPs(xd, publishPluginSettings.Node.FirstChild);

            temp = xd.CreateElement(IS_SAVE_BOTH_XML_NON_XML);
            temp.InnerText = IsSaveBothXmlNonXml.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);
            
            temp = xd.CreateElement(GC_TIMEOUT);
            temp.InnerText = GCTimeout.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(SAVE_ALL_AS_ONE_TRANSACTION);
            temp.InnerText = SaveAllAsOneTransaction.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(IS_USE_MULTI_INSERT);
            temp.InnerText = IsUseMultiInsert.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);
                        
            // Download servers are written by the nested class, which reads the static
            // AdditionalDownloadServers list itself.
            DownloadServerInfo.SaveAdditionalDownloadServers(xd, publishPluginSettings.Node.FirstChild);

            temp = xd.CreateElement(WAIT_FOR_WRITE_FOR_RS232);
            temp.InnerText = WaitForWriteForRS232.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(MIN_THREADS_IN_THREAD_POOL);
            temp.InnerText = MinThreadsInThreadPool.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            temp = xd.CreateElement(MAX_THREADS_IN_THREAD_POOL);
            temp.InnerText = MaxThreadsInThreadPool.ToString();
            publishPluginSettings.Node.FirstChild.AppendChild(temp);

            // Only this call persists anything. Until then the tree exists only in memory, and a
            // failure earlier in Save leaves the previously stored settings in place.
            Settings.SetPlugInSettings(publishPluginSettings);
            
        }

        /// <summary>
        /// Values are stored by name in the ComProtocol and EthernetProtocol elements. Renaming a
        /// member makes previously stored text fail to parse, and it then loads as SA.
        /// </summary>
        public enum LoadingProtocol
        {
            SA,
            Zontalk,
            SystemAudit
        }

        /// <summary>
        /// The three primary members take the values 0, 1 and 2. The names below are aliases that
        /// share those values, so a comparison cannot tell an alias from its primary member.
        /// </summary>
        public enum PublishModes
        {
            Forced, //всегда публиковать по получении нового параметра (по умолчалнию)
            OnDemand, //публиковать только, если терминал в таблице TERMINALS запросил этот параметр
            OnDemandAlways, //публиковать, если этот терминал запрашивал его хоть раз
            // the names the plug-in and the download server use for the same modes
            OnSelectedNodes = Forced,
            /// <summary>
            /// ParamAndLoad and OnFirstTerminalConnection are both OnDemand, and ParamOnly and
            /// OnTerminalLoading are both OnDemandAlways. A switch over this enum may list only one
            /// name per value, or it will not compile.
            /// </summary>
            OnFirstTerminalConnection = OnDemand,
            ParamAndLoad = OnDemand,
            OnTerminalLoading = OnDemandAlways,
            ParamOnly = OnDemandAlways
        }

        /// <summary>
        /// Collects DSN texts from every AdditionalDSN child in document order, decoding each
        /// through Xml.Util.DecodeDSN. Children with other names are ignored. Several AdditionalDSN
        /// wrappers are merged into one list, although Save writes only one.
        /// </summary>
        private static List<string> ParseAdditionalDSNs(XmlNode additionalDSNs)
        {
            List<string> list = new List<string>();
            foreach (XmlNode node in additionalDSNs.ChildNodes)
            {
                try
                {
                    switch (node.Name)
                    {
                        case ADDITIONAL_DSN:
                            // Only direct DSN children count. If decoding throws, the catch ends
                            // this wrapper but keeps the entries already added from it, and the
                            // next wrapper is still read.
                            foreach (XmlNode dsnNode in node.ChildNodes)
                            {
                                if (dsnNode.Name == DSN)
                                {
                                    string dsn = Xml.Util.DecodeDSN(dsnNode.InnerText);
                                    // Null or empty decoded values are dropped instead of being
                                    // added as blank entries.
                                    if (!string.IsNullOrEmpty(dsn))
                                    {
                                        list.Add(dsn);
                                    }
                                }
                            }
                            break;
                    }
                }
                catch
                {
                }
            }
            return list;
        }

        /// <summary>
        /// Writes AdditionalDSNs with exactly one AdditionalDSN wrapper, even for an empty list,
        /// which ParseAdditionalDSNs reads back as empty. Each entry passes through
        /// Xml.Util.EncodeDSN, the counterpart of the decode on load. AdditionalDSNs must not be
        /// null when this runs, or the foreach throws.
        /// </summary>
        private static void SaveAdditionalDSNs(XmlDocument doc, XmlNode root)
        {
            XmlNode additionalDSNsNode = doc.CreateElement(ADDITIONAL_DSNS);
            root.AppendChild(additionalDSNsNode);

            XmlNode additionDSNNode = doc.CreateElement(ADDITIONAL_DSN);
            additionalDSNsNode.AppendChild(additionDSNNode);

            XmlNode dsnNode;
            foreach (string str in AdditionalDSNs)
            {
                dsnNode = doc.CreateElement(DSN);
                dsnNode.InnerText = Xml.Util.EncodeDSN(str);
                additionDSNNode.AppendChild(dsnNode);
            }
        }

        /// <summary>
        /// Has the same shape as ParseAdditionalDSNs. IP texts are taken verbatim, with no
        /// decoding, trimming or address check.
        /// </summary>
        private static List<string> ParseAdditionalIPs(XmlNode additionalIPs)
        {
            List<string> list = new List<string>();
            foreach (XmlNode node in additionalIPs.ChildNodes)
            {
                try
                {
                    switch (node.Name)
                    {                        
                        case ADDITIONAL_IP:
                            foreach (XmlNode ipNode in node.ChildNodes)
                            {
                                // Only IP elements with non-empty text are kept, so a blank entry
                                // written by Save disappears on the next load.
                                if (ipNode.Name == IP && !string.IsNullOrEmpty(ipNode.InnerText))
                                {
                                    list.Add(ipNode.InnerText);
                                }
                            }
                            break;
                    }
                }
                catch
                {
                }
            }
            return list;
        }

        /// <summary>
        /// Writes one AdditionalIPs element containing a single AdditionalIP wrapper with one IP
        /// element per string. AdditionalIPs must be non-null.
        /// </summary>
        private static void SaveAdditionalIPs(XmlDocument doc, XmlNode root)
        {
            XmlNode additionalIPsNode = doc.CreateElement(ADDITIONAL_IPS);
            root.AppendChild(additionalIPsNode);

            XmlNode additionIPNode = doc.CreateElement(ADDITIONAL_IP);
            additionalIPsNode.AppendChild(additionIPNode);

            XmlNode node;
            foreach (string str in AdditionalIPs)
            {
                node = doc.CreateElement(IP);
                node.InnerText = str;
                additionIPNode.AppendChild(node);
            }
        }
        #endregion

        /// <summary>
        /// Describes one extra download server using the same four values the top-level settings
        /// hold for the main one. It also owns reading and writing the AdditionalDownloadServers
        /// list.
        /// </summary>
        public class DownloadServerInfo
        {
            public string PublishServerAddressPort { get; set; }
            public string SinkPortForPublishServer { get; set; }            
            public bool ProcessDocumentChangedEventsFromServer { get; set; }
            public string MachineName { get; set; }

            /// <summary>
            /// The AdditionalDownloadServers element is always written, and stays empty when the
            /// list is empty. Each server's children reuse top-level element names, but
            /// LoadParameters only looks at direct children of Parameters, so it never mistakes
            /// them for the main settings.
            /// </summary>
            internal static void SaveAdditionalDownloadServers(XmlDocument doc, XmlNode root)
            {
                XmlNode additionalDownloadServersNode = doc.CreateElement(ADDITIONAL_DOWNLOAD_SERVERS);
                root.AppendChild(additionalDownloadServersNode);

                // The Count check only skips the loop for an empty list. The list itself must be
                // non-null, or reading Count throws.
                if (PublishPluginSettings.AdditionalDownloadServers.Count > 0)
                {
                    XmlNode serverNode, node;
                    foreach (DownloadServerInfo info in PublishPluginSettings.AdditionalDownloadServers)
                    {
                        serverNode = doc.CreateElement(ADDITIONAL_DOWNLOAD_SERVER);
                        additionalDownloadServersNode.AppendChild(serverNode);

                        node = doc.CreateElement(PUBLISH_SERVER_ADDRESS_PORT);
                        node.InnerText = info.PublishServerAddressPort;
                        serverNode.AppendChild(node);

                        node = doc.CreateElement(SINK_PORT_FOR_PUBLISH_SERVER);
                        node.InnerText = info.SinkPortForPublishServer;
                        serverNode.AppendChild(node);

                        node = doc.CreateElement(MACHINE_NAME);
                        node.InnerText = info.MachineName;
                        serverNode.AppendChild(node);

                        node = doc.CreateElement(PROCESS_DOCUMENT_CHANGED_EVENTS_FROM_SERVER);
                        // The boolean is written as "True" or "False" and read back through
                        // Settings.IsTRUEstring in ParseAdditionalDownloadServers.
                        node.InnerText = info.ProcessDocumentChangedEventsFromServer.ToString();
                        serverNode.AppendChild(node);                        
                    }
                }
            }

            /// <summary>
            /// Builds a new list. Each AdditionalDownloadServer element with at least one child
            /// becomes an entry. If none of its children has a known name, the entry still gets
            /// added, with its strings null and its flag false.
            /// </summary>
            internal static List<DownloadServerInfo> ParseAdditionalDownloadServers(XmlNode additionalDownloadServers)
            {
                List<DownloadServerInfo> list = new List<DownloadServerInfo>();
                foreach (XmlNode node in additionalDownloadServers.ChildNodes)
                {
                    try
                    {
                        switch (node.Name)
                        {
                            case ADDITIONAL_DOWNLOAD_SERVER:                            
                            // Empty server elements are skipped entirely rather than producing an
                            // entry with no values.
                            if (node.HasChildNodes)
                            {
                                DownloadServerInfo info = new DownloadServerInfo();
                                foreach (XmlNode infoNode in node.ChildNodes)
                                {
                                    // Children are matched by name and in any order. A repeated
                                    // child name overwrites the earlier value for that server.
                                    switch (infoNode.Name)
                                    {
                                        case PUBLISH_SERVER_ADDRESS_PORT:
                                            info.PublishServerAddressPort = infoNode.InnerText;
                                            break;
                                        case SINK_PORT_FOR_PUBLISH_SERVER:
                                            info.SinkPortForPublishServer = infoNode.InnerText;
                                            break;
                                        case MACHINE_NAME:
                                            info.MachineName = infoNode.InnerText;
                                            break;
                                        case PROCESS_DOCUMENT_CHANGED_EVENTS_FROM_SERVER:
                                            info.ProcessDocumentChangedEventsFromServer = Settings.IsTRUEstring(infoNode.InnerText);
                                            break;
                                    }
                                }
                                // If anything in the server's child loop throws, the catch skips
                                // this Add, so a partly read server is dropped while the servers
                                // after it are still parsed.
                                list.Add(info);
                            }
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// These strings are the element names in the stored XML. Changing one orphans values
        /// already saved under the old name, and those values then load as defaults.
        /// </summary>
        private const string ELEMENT_PARAMETERS = "Parameters";
        private const string VERIFY_BEFORE_PUBLISH = "VerifyBeforePublish";
        private const string AUTO_LOADING_ON_STARTUP = "AutoLoadingOnStartup";
        private const string CONFIG_PUBLISH_FOLDER = "ConfigPublishFolder";
        /// <summary>
        /// The stored element is spelled COMPortNumber, while the property is ComPortNumber.
        /// Loading and saving both go through this constant.
        /// </summary>
        private const string COM_PORT_NUMBER = "COMPortNumber";
        private const string ETHERNET_PORT_NUMBER = "EthernetPortNumber";
        private const string LOAD_VIA_RS232 = "LoadViaRS232";
        private const string LOAD_VIA_ETHERNET = "LoadViaEthernet";
        private const string LOAD_VIA_ETHERNET_FTP = "LoadViaEthernetFTP";
        private const string FTP_LOGIN = "FTPLogin";
        private const string FTP_PASSWORD = "FTPPassword";
        private const string FTP_PORT_MIN = "FTPPortMin";
        private const string FTP_PORT_MAX = "FTPPortMax";
        private const string COM_SPEED = "COMSpeed";
        private const string SA_PACKET_SIZE = "SAPacketSize";
        private const string SA_PACKET_TIMEOUT = "SAPacketTimeout";        
        private const string SA_BYTE_TIMEOUT = "SAByteTimeout";

        private const string ACK_TIMEOUT = "ACKTimeout";
        private const string NAK_COUNT = "NAKCount";
        private const string ENQ_COUNT  = "ENQCount";
        private const string ENQ_PAUSE = "ENQPause";

        private const string COM_PROTOCOL  = "ComProtocol";
        private const string ETHERNET_PROTOCOL   = "EthernetProtocol";
        private const string Z_MAX_PING_ENQ_COUNT  = "zMaxPingENQCount" ;
        private const string Z_ENQ_TIMEOUT   = "zENQTimeout";
        private const string Z_TIMEOUT_RESPONSE = "zTimeoutResponse";
        private const string Z_SEND_PAUSE  = "zSendPause";
        private const string PUBLISH_MODE= "PublishMode";
        
        //Для публикации и мониторинга:

        public const string TERMINAL_NODE = "TerminalNode";
        public const string TERMINALS_NODE="TerminalsNode";
        /// <summary>
        /// This constant is both the element name for TerminalIdNode and that property's default
        /// value.
        /// </summary>
        public const string TERMINAL_ID_NODE="id";
        public const string LOG_NODE = "LogNode";
        public const string LOGS_NODE = "LogsNode";
        /// <summary>
        /// These are public, unlike the other element names, so code outside this class can
        /// reference them. This class itself reads or writes only the terminal and log names among
        /// them.
        /// </summary>
        public const string SEPARATE_PUBLISH_FOLDER_FOR_TERMINALS="SeparatePublishFolderForTerminal";
        public const string SOFT_NODE = "Soft"; 
        public const string SOFT_PRODUCT_NODE = "SoftProduct";
        public const string SOFT_FILE_NAME_NODE = "SoftFileName";
        public const string SOFT_VERSION_NODE = "SoftVersion"; 
        public const string SOFT_INSTALL_FLAG_NODE = "SoftInstallFlag"; 
        public const string LICENSE_FILES_NODE = "LicenseFiles";
        public const string SIGN_KEY_NODE = "SignKey";
        public const string OS_NODE="OS";
        public const string OS_INSTALL_FLAG_NODE  = "OSInstallFlag";
        public const string OS_FILE_NAME_NODE  = "OSFileName";
        public const string UPLOAD_LOGS_NODE = "UploadLogsFlag";
        public const string INSTALLATIONS_NODE="InstallationsNode";
        public const string INSTALLATIONS_OS_NODE="InstallationsOSNode";
        public const string LOAD_SOFT_DATETIME_NODE="LoadSoftDateTimeNode";
        public const string LOAD_PARAMETERS_FLAG_NODE="LoadParametersFlag";

        private const string IS_CLIENT_MODE = "IsClientMode";
        private const string IS_USE_PUBLISH_SERVER = "IsUsePublishServer";
        /// <summary>
        /// This name is used at top level and again inside each AdditionalDownloadServer element,
        /// as are SINK_PORT_FOR_PUBLISH_SERVER, MACHINE_NAME and
        /// PROCESS_DOCUMENT_CHANGED_EVENTS_FROM_SERVER.
        /// </summary>
        private const string PUBLISH_SERVER_ADDRESS_PORT = "PublishServerAddressPort";
        private const string SINK_PORT_FOR_PUBLISH_SERVER = "SinkPortForPublishServer";


        
        
        
        private const string GENERATE_FILES_FOLDER = "GenerateFilesFolder";
        private const string GENERATE_FILES_COM_PORT_NUMBER = "GenerateFilesCOMPortNumber";        
        private const string GENERATE_FILES_COM_SPEED = "GenerateFilesCOMSpeed";

        private const string DOWNLOAD_SERVER_CONFIG_PATH = "DownloadServerConfigPath";
        private const string CONFIG_PUBLISH_FOLDER_FTP_ADDRESS_PORT = "ConfigPublishFolderFTPAddressPort";
        private const string CONFIG_PUBLISH_FOLDER_FTP_LOGIN = "ConfigPublishFolderFTPLogin";
        private const string CONFIG_PUBLISH_FOLDER_FTP_PASSWORD = "ConfigPublishFolderFTPPassword";
        private const string CONFIG_PUBLISH_FOLDER_FTP_FLAG = "ConfigPublishFolderFTPFlag";


        private const string IS_SSL_ETHERNET = "IsSSLEthernet";
        private const string SSL_CERTIFICATE_CN_ETHERNET = "SSLCertificateCNEthernet";
        private const string IS_SSL_FTP = "IsSSLFTP";
        private const string SSL_CERTIFICATE_CN_FTP = "SSLCertificateCNFTP";
        private const string IS_SSL_CLIENT_AUTH_ETHERNET = "IsSSLClientAuthEthernet";
        private const string IS_SSL_CLIENT_AUTH_FTP = "IsSSLClientAuthFTP";

        private const string MACHINE_NAME = "MachineName";
        private const string HEARTBEAT_TIMEOUT = "HeartbeatTimeout";
        private const string RETRY_HEARTBEAT_TIMEOUT = "RetryHeartbeatTimeout";
        private const string SERVER_MAX_PUBLISHING_VERIFYING_TERMINALS = "ServerMaxPublishingVerifyingTerminalsThreads";
        private const string SERVER_MAX_PUBLISHING_VERIFYING_TERMINALS_IN_QUEUE = "ServerMaxPublishingVerifyingTerminalsInQueue";
        private const string SERVER_MAX_PUBLISHING_VERIFYING_TERMINALS_QUEUE_TIMEOUT = "ServerMaxPublishingVerifyingTerminalsQueueTimeout";
        private const string PROCESS_DOCUMENT_CHANGED_EVENTS_FROM_SERVER = "ProcessDocumentChangedEventsFromServer";
        private const string FORCED_LOCAL_IP_FOR_LOADING_VIA_ETHERNET = "ForcedLocalIPForLoadingViaEthernet";
        private const string MAX_LOADING_TASK_COUNT = "MaxLoadingTaskCount";
        private const string IS_BACKUP_RECORDS = "IsBackupRecords";
        private const string IS_USE_RECORDS_CACHE = "IsUseRecordsCache";
        private const string RECORDS_CACHE_SIZE = "RecordsCacheSize";
        /// <summary>
        /// The three DSN names form the nesting AdditionalDSNs, then AdditionalDSN, then DSN. Both
        /// helpers depend on this exact nesting.
        /// </summary>
        private const string ADDITIONAL_DSNS = "AdditionalDSNs";
        private const string ADDITIONAL_DSN = "AdditionalDSN";
        private const string DSN = "DSN";
        private const string DIR_RESPONSE_WAIT_TIMEOUT = "DirResponseWaitTimeout";
        private const string USE_CLEAN_PUBLISH_FOLDER = "UseCleanPublishFolder";
        private const string CLEAN_PUBLISH_FOLDER_TIME = "CleanPublishFolderTime";
        private const string CLEAN_PUBLISH_FOLDER_WEEKDAYS = "CleanPublishFolderWeekdays";
        
        private const string IS_CREATE_DEBUG_PARAMETERS_XML = "IsCreateDebugParametersXml"; 
        private const string ZIP_COMPRESS_LEVEL = "ZIPCompressLevel";

        private const string SERVER_MAX_PUBLISHING_VERIFYING_CONNECTIONS_POOL_SIZE = "ServerMaxPublishingVerifyingConnectionsPoolSize";
        private const string SERVER_MAX_LOADING_CONNECTIONS_POOL_SIZE = "ServerMaxLoadingConnectionsPoolSize";
        private const string COM_TIMEOUT = "COMTimeout";
        private const string AUTO_MIN_LOADING_TASK_COUNT = "AutoMinLoadingTaskCount";
        private const string AUTO_MAX_LOADING_TASK_COUNT = "AutoMaxLoadingTaskCount";
        private const string AUTO_LOADING_TASK_ENABLED = "AutoLoadingTaskEnabled";
        private const string USE_PARAMETERS_SIGNING = "UseParametersSigning";
        private const string EXCLUDE_FILES_FROM_CLEAN_PUBLISH_FOLDER = "ExcludeFilesFromCleanPublishFolder";
        private const string MAX_SQL_QUERY_LENGTH = "MaxSQLQueryLength";
        private const string IS_USE_SINGLE_PAGE_QUERY = "IsUseSinglePageQuery";
        private const string PUBLISH_AFTER_SAVE = "PublishAfterSave";
        /// <summary>
        /// This is the same three-level nesting as the DSNs: AdditionalIPs, then AdditionalIP, then
        /// IP.
        /// </summary>
        private const string ADDITIONAL_IPS = "AdditionalIPs";
        private const string ADDITIONAL_IP = "AdditionalIP";
        private const string IP = "IP";

        private const string IS_SAVE_BOTH_XML_NON_XML = "IsSaveBothXmlNonXml";
        private const string GC_TIMEOUT = "GCTimeout";
        private const string SAVE_ALL_AS_ONE_TRANSACTION = "SaveAllAsOneTransaction";
        private const string IS_USE_MULTI_INSERT = "IsUseMultiInsert";
        private const string NO_LIMIT_WHEN_CREATE_LOADING_TASK = "NoLimitWhenCreateLoadingTask";
        /// <summary>
        /// The outer list element and the per-server element, used by DownloadServerInfo for
        /// reading and writing.
        /// </summary>
        private const string ADDITIONAL_DOWNLOAD_SERVERS = "AdditionalDownloadServers";
        private const string ADDITIONAL_DOWNLOAD_SERVER = "AdditionalDownloadServer";

        private const string WAIT_FOR_WRITE_FOR_RS232 = "WaitForWriteForRS232";
        private const string MIN_THREADS_IN_THREAD_POOL = "MinThreadsInThreadPool";
        private const string MAX_THREADS_IN_THREAD_POOL = "MaxThreadsInThreadPool";
         
        #region Параметры демона публикации, можно импортировать/экспортировать (используется в нескольких библиотеках)
        /// <summary>
        /// These are static auto-properties with no locking or validation. Setting one changes only
        /// memory until Save is called.
        /// </summary>
        public static string ConfigPublishFolder { get; set; }
        public static bool VerifyBeforePublish { get; set; }
        public static bool AutoLoadingOnStartup { get; set; }
        public static int ComPortNumber { get; set; }

        /// <summary>
        /// The 1..65535 range is enforced only when loading from XML. A value assigned through this
        /// setter is kept and saved as is.
        /// </summary>
        public static int EthernetPortNumber { get; set; }
        public static bool LoadViaRS232 { get; set; }
        public static bool LoadViaEthernet { get; set; }
        public static bool LoadViaEthernetFTP { get; set; }

        public static string FTPLogin { get; set; }
        public static string FTPPassword { get; set; }

        public static int FTPPortNumberMin { get; set; }
        public static int FTPPortNumberMax{ get; set; }

        public static int ComSpeed { get; set; }

        public static int SAPacketSize { get; set; }
        public static int SAPacketTimeout { get; set; }
        

        public static int SAACKTimeout { get; set; }
        public static int SANAKCount{ get; set; }
        public static int SAENQCount{ get; set; }
        public static int SAENQPause{ get; set; }
        public static int SAByteTimeout { get; set; }

        
        //Параметры сетевой загрузки
        public static string TerminalNode { get; set; }
        public static string TerminalsNode { get; set; }
        public static string TerminalIdNode { get; set; }

        /// <summary>
        /// Each transport keeps its own protocol. Both default to SA and fall back to SA
        /// independently when stored text does not parse.
        /// </summary>
        public static LoadingProtocol ComProtocol { get; set; }
        public static LoadingProtocol EthernetProtocol { get; set; }

        public static int zMaxPingENQCount { get; set; }
        public static int zENQTimeout { get; set; }
        public static int zTimeoutResponse { get; set; }
        public static int zSendPause { get; set; }


        //Режим публикации
        public static PublishModes PublishMode { get; set; }
        #endregion параметры демона


        //Остальные параметры
        public static string LogNode { get; set; }

        public static string LogsNode { get; set; }

        public static bool IsClientMode { get; set; }

        public static bool IsUsePublishServer { get; set; }

        public static string PublishServerAddressPort { get; set; }

        public static string SinkPortForPublishServer { get; set; }
        
        public static string MachineName { get; set; }
        public static bool ProcessDocumentChangedEventsFromServer { get; set; }
        /// <summary>
        /// Replaced wholesale on load. Save reads it through DownloadServerInfo, so it must stay
        /// non-null.
        /// </summary>
        public static List<DownloadServerInfo> AdditionalDownloadServers { get; set; }

        public static string GenerateFilesFolder { get; set; }
        
        public static int GenerateFilesComPortNumber { get; set; }
        
        public static int GenerateFilesComSpeed { get; set; }

        public static string DownloadServerConfigPath { get; set; }
        
        public static string ConfigPublishFolderFTPAddressPort { get; set; }
        public static string ConfigPublishFolderFTPLogin { get; set; }
        public static string ConfigPublishFolderFTPPassword { get; set; }
        public static bool ConfigPublishFolderFTPFlag { get; set; }

        public static bool IsSSLEthernet { get; set; }
        public static string SSLCertificateCNEthernet { get; set; }
        public static bool IsSSLFTP { get; set; }
        public static string SSLCertificateCNFTP { get; set; }

        public static bool IsSSLClientAuthEthernet { get; set; }
        public static bool IsSSLClientAuthFTP { get; set; }

        public static int HeartbeatTimeout { get; set; }

        public static int RetryHeartbeatTimeout { get; set; }

        
        public static int ServerMaxPublishingVerifyingTerminalsThreads { get; set; }

        public static int ServerMaxPublishingVerifyingTerminalsInQueue { get; set; }

        public static int ServerMaxPublishingVerifyingTerminalsQueueTimeout{ get; set; }

        public static string ForcedLocalIPForLoadingViaEthernet { get; set; }

        public static int MaxLoadingTaskCount{ get; set; }

        public static bool IsBackupRecords { get; set; }
        
        public static bool IsUseRecordsCache { get; set; }
        public static int RecordsCacheSize { get; set; }

        /// <summary>
        /// Holds decoded DSN strings; encoding happens only when Save writes them.
        /// </summary>
        public static List<string> AdditionalDSNs { get; set; }

        /// <summary>
        /// The property is stored under the element name DirResponseWaitTimeout.
        /// </summary>
        public static int DirResponseWaitTimout { get; set; }

        public static bool UseCleanPublishFolder { get; set; }

        //cleanpublish
        public static String CleanPublishFolderTime { get; set; }
        /// <summary>
        /// This mask starts at None and has stored days ORed in on load. Save writes back every
        /// defined member fully covered by it.
        /// </summary>
        public static Log.WeekDays CleanPublishFolderWeekdays { get; set; }
        
        public static string ExcludeFilesFromCleanPublishFolder { get; set; }

        public static bool UseParametersSigning { get; set; }

        public static bool IsCreateDebugParametersXml { get; set; }

        public static int ZIPCompressLevel { get; set; }

        public static int ServerMaxPublishingVerifyingConnectionsPoolSize { get; set; }
        public static int ServerMaxLoadingConnectionsPoolSize { get; set; }	
		public static int COMTimeout { get; set; }
        public static int AutoMinLoadingTaskCount { get; set; }

        public static int AutoMaxLoadingTaskCount { get; set; }

        public static bool AutoLoadingTaskEnabled { get; set; }

		public static int MaxSQLQueryLength { get; set; }

		public static bool IsUseSinglePageQuery { get; set; }        

        public static bool PublishAfterSave { get; set; }
        /// <summary>
        /// Holds IP texts exactly as stored. Replaced on load and enumerated by Save, so it must
        /// stay non-null.
        /// </summary>
        public static List<string> AdditionalIPs { get; set; }

        public static bool IsSaveBothXmlNonXml { get; set; }

		public static int GCTimeout { get; set; }

		public static bool SaveAllAsOneTransaction { get; set; }

        public static bool IsUseMultiInsert { get; set; }

        public static bool NoLimitWhenCreateLoadingTask { get; set; }

        public static bool WaitForWriteForRS232 { get; set; }

        /// <summary>
        /// Both thread pool values default to 0 and go through the same integer conversion on load.
        /// Their declaration order does not matter to loading or saving.
        /// </summary>
        public static int MaxThreadsInThreadPool { get; set; }
        public static int MinThreadsInThreadPool { get; set; }
    }
}
