/*
 * Drives a smart-card security module through GlobalPlatformTools. It connects to a reader and
 * authenticates to a security domain or to one of three license applets, installs and removes
 * those applets, and reads and writes products, features, clients, keys and signed licenses as hex
 * APDU strings. The single Sam instance holds the connection parameters, the applet it treats as
 * current, and scratch command and status fields that the command methods overwrite. A usual
 * sequence is SetConnectionParams or a parameterised Connect, then Authenticate (directly or as a
 * side effect of GetAppletStates, GetAppletVersion or PutData), then the data methods, then
 * Disconnect. Nested Product and Client objects send their own commands through Sam.Apdu, and the
 * license classes flatten their contents into byte arrays for checking.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Lanlara.SmartCard.CardReader;
using Lanlara.LogRoute;
using Lanlara.SmartCard;
using Lanlara.SmartCard.GlobalPlatform;
using Lanlara.Xml;
using System.Threading;

namespace Lanlara.SAM
{
    using Messages = Lanlara.Xml.Messages;
    using Util = Lanlara.Xml.Util;
    using Log = Lanlara.LogRoute.Log;

    public sealed partial class Sam : MarshalByRefObject
    {
        #region Private constants

        /// <summary>
        /// Applet AIDs as hex strings. AppletTypeDict maps the Storage, Master and Cert applet
        /// types to these values, and Authenticate, Select and the install and remove methods look
        /// AIDs up there.
        /// </summary>
        private const string LicenseStorageAppletAid   = "F643494E5041534C494353544F52";
        private const string LicenseMasterAppletAid    = "F643494E5041534C49434D415354";
        private const string LicenseCertAppletAid      = "F643494E5041534C494343455254";
        /// <summary>
        /// Packet AID. Its 20 hex characters are the leading 10 bytes shared by the three applet
        /// AIDs above. RemoveApplet deletes it whenever GetFilteredPacketsList reports it.
        /// </summary>
        private const string LicensePacketAid          = "F643494E5041534C4943";

        /// <summary>
        /// Sixteen zero bytes written as hex. Encrypting them with two-key triple DES in ECB mode
        /// and keeping the first three bytes gives the key check value used by ChangeKey, SetKey
        /// and ComputeKCV.
        /// </summary>
        private const string ZeroString = "00000000000000000000000000000000";
        /// <summary>
        /// Fixed 16-byte starting value for the key-encryption key in SetKey and DeleteKey. A fresh
        /// copy is XORed with each supplied encryption key of matching length before it is used.
        /// </summary>
        private const string SaltString = "00001800008100001800008100001800";

        #endregion

        #region Private Members

        /// <summary>
        /// Reader and card wrapper that carries the reader, power, select, authenticate and APDU
        /// calls of this class. It is created in the constructor, so it stays null if its own
        /// construction throws there.
        /// </summary>
        private readonly GlobalPlatformTools gpSmartCard;
        /// <summary>
        /// Master keys for secure-channel authentication, passed unchanged to
        /// gpSmartCard.Authenticate. They are set by the parameterised Connect or by
        /// SetConnectionParams, and are reused by Authenticate and by Connect(readerName).
        /// </summary>
        private string encMasterKey;
        private string macMasterKey;
        private string kekMasterKey;
        /// <summary>
        /// The constructor replaces this initial value with an empty string. No security domain AID
        /// is known until Connect, SetConnectionParams, the SecurityDomainAID setter, or a
        /// successful fallback in Select sets one.
        /// </summary>
        private string securityDomainAid = "A0000000030000";
        /// <summary>
        /// Default enum values until Connect or SetConnectionParams sets them. Authenticate passes
        /// both values to gpSmartCard.Authenticate.
        /// </summary>
        private GlobalPlatformTools.KeyDerivationSchema _derivationSchema;
        private GlobalPlatformTools.ExtAuthSecurityLevel _securityLevel;
        /// <summary>
        /// Reader used by the parameterless Connect. Only SetConnectionParams sets it, so
        /// SetConnectionParams must run first.
        /// </summary>
        private string constantReaderName;

        #endregion
        /// <summary>
        /// Sam instance, which is used as a singleton.
        /// </summary>
        public static Sam Instance { get; private set; }

        // Next table depends on SAM data model and stored in it data. SAM doesn't return information on the applet data model.
        public static Dictionary<LicenseAppletType, string> AppletTypeDict;

        /// <summary>
        /// Must-known list of Security Domain AIDS. "A0000000030000" is the most probable AID and is the first in the list.
        /// Another AIDs are the variations from different smart-cards and are used when selecting the applets.
        /// </summary>
        private static readonly List<string> securityDomainAidList = new List<string>
                                                                         {
                                                                             "A0000000030000",
                                                                             "A000000004000000",
                                                                             "A0000001510000"
                                                                         };

        // Brief description for certain applet types.
        public static Dictionary<LicenseAppletType, string> AppletUINameDict;

        /// <summary>
        /// Localised display text for each applet state, filled once in the constructor from
        /// Messages.
        /// </summary>
        public static Dictionary<LicenseAppletState, string> AppletStateDict;

        /// <summary>
        /// Security Domain AIDs to try when connecting.
        /// </summary>
        public StringCollection SecurityDomainAids;

        #region Private Fields

        /// <summary>
        /// Optional progress sink set by SetProgressIndication. The Progress_ helpers do nothing
        /// while it is null.
        /// </summary>
        private ProgressIndication progress;

        /// <summary>
        /// Scratch status word, response and command shared by the command methods; each call
        /// overwrites them. Several callers read _sw right after a helper such as PutData returns,
        /// to report that helper's last status.
        /// </summary>
        private string _sw;
        private string response;
        private string apdu;

        #endregion

        /// <summary>
        /// Applet this object treats as current. It is set after a successful Authenticate and
        /// after the plain select in some Connect overloads. Disconnect, GetCplc and a failed
        /// restore in Authenticate reset it to None. Authenticate skips the work when asked for
        /// this same applet, and the Product methods branch on it to choose a data layout.
        /// </summary>
        private LicenseAppletType authenticatedApplet;

        public static byte MinTransportKeys = 2;

        public static byte MaxTransportKeys = 8;

        /// <summary>
        /// Maps card status words to message keys. GetSwDescription resolves a key to localised
        /// text through Messages and falls back to the raw status word for codes not listed here.
        /// </summary>
        private static readonly Dictionary<string, string> swErrors = new Dictionary<string, string>
                                                                          {
                                                                              {"6982", "SecurityStatusNotSatisfied"},
                                                                              {"64F0", "WrongCPLC"},
                                                                              {"64F1", "WrongLicenseSignature"},
                                                                              {"64F2", "WrongKeySignature"},
                                                                              {"64F3", "UnableToAddProduct"},
                                                                              {"64F4", "UnableToAddFeature"},
                                                                              {"64F5", "UnableToAddClient"},
                                                                              {"64F6", "FeatureCounterTooMuch"},
                                                                              {"64F7", "FeatureExpirationDateTooMuch"},
                                                                              {"64F8", "SecurityTokenInvalid"}
                                                                          };

        /// <summary>
        /// Runs before the first use of Sam and creates the single instance. Because the
        /// constructor is private, Instance is the way callers reach the object.
        /// </summary>
        static Sam()
        {
            Instance = new Sam();
        }

        /// <summary>Constructor</summary>
        private Sam()
        {
            // The constructor opens the log and records the readers present, then clears the keys
            // and the security domain AID and fills the static lookup tables. Any exception is
            // written to the console and swallowed. The tables are filled after the reader listing
            // in the same try block, so a failure while listing readers leaves AppletTypeDict and
            // the other tables null.
            Console.WriteLine("SAM constructor called!");
            try
            {
                gpSmartCard = new GlobalPlatformTools();

                // Logging starts before the reader listing so that the reader names end up in the
                // GlobalPlatformTools log.
                gpSmartCard.StartLog();
                gpSmartCard.WriteLogLine("Started: " + gpSmartCard.ToString());

                StringCollection readersList = gpSmartCard.GetReadersList();
                gpSmartCard.WriteLogLine("Readers Count = " + readersList.Count + ":");
                foreach (string readerName in readersList)
                {
                    gpSmartCard.WriteLogLine(readerName);
                }

                encMasterKey = "";
                macMasterKey = "";
                kekMasterKey = "";
                // Clearing the AID here means the SecurityDomain entry added below starts as an
                // empty string, until the parameterised Connect writes the real AID into the
                // table.
                securityDomainAid = "";

                // Lookup from applet type to AID, used by Authenticate, Select, Connect,
                // GetAppletStates and the install and remove methods. The None entry is empty.
                AppletTypeDict = new Dictionary<LicenseAppletType, string>(5);
                AppletTypeDict[LicenseAppletType.LicAppType_None] = "";
                AppletTypeDict[LicenseAppletType.LicAppType_SecurityDomain] = securityDomainAid;
                AppletTypeDict[LicenseAppletType.LicAppType_Storage] = LicenseStorageAppletAid;
                AppletTypeDict[LicenseAppletType.LicAppType_Master] = LicenseMasterAppletAid;
                AppletTypeDict[LicenseAppletType.LicAppType_Cert] = LicenseCertAppletAid;

                // Message keys that InstallAppletWrapper resolves through Messages.Get to name an
                // applet in its prompts.
                AppletUINameDict = new Dictionary<LicenseAppletType, string>(5);
                AppletUINameDict[LicenseAppletType.LicAppType_None] = "Unknown";
                AppletUINameDict[LicenseAppletType.LicAppType_SecurityDomain] = "SecurityDomain";
                AppletUINameDict[LicenseAppletType.LicAppType_Storage] = "StorageLicense";
                AppletUINameDict[LicenseAppletType.LicAppType_Master] = "MasterLicense";
                AppletUINameDict[LicenseAppletType.LicAppType_Cert] = "EndEntityLicense";

                AppletStateDict = new Dictionary<LicenseAppletState, string>(3);
                AppletStateDict[LicenseAppletState.LicAppState_NotInstalled] = Messages.Get("SAM_NotInstalled");
                AppletStateDict[LicenseAppletState.LicAppState_Installed] = Messages.Get("SAM_InstalledNotPersonalized");
                AppletStateDict[LicenseAppletState.LicAppState_Personilized] = Messages.Get("SAM_Personalized");
            } 
            catch (Exception e)
            {   //no reader found
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>Destructor</summary>
        ~Sam()
        {
            // Finaliser. It writes a stop line and closes the GlobalPlatformTools log if the tools
            // were created. Any error is caught and printed, so the finaliser itself does not
            // throw.
            try
            {
                if (null != gpSmartCard)
                {
                    gpSmartCard.WriteLogLine("Stopped: " + gpSmartCard.ToString());
                    gpSmartCard.StopLog();
                }
            } catch (Exception e)
            {
                Console.WriteLine(e.ToString());   
            }
            Console.WriteLine("SAM destructor called!");
        }

        /// <summary>
        /// Gets or sets the Security Domain AID.
        /// </summary>
        public string SecurityDomainAID
        {
            get { return securityDomainAid; }
            // The setter changes only the field. AppletTypeDict keeps the old security domain AID
            // until the parameterised Connect copies the field into it.
            set { securityDomainAid = value; }
        }

        /// <summary>
        /// Gets the authenticated applet.
        /// </summary>
        public LicenseAppletType AuthenticatedApplet
        {
            // The setter throws, so the value changes only through Authenticate, the Connect
            // overloads, Disconnect and GetCplc.
            get { return authenticatedApplet; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Gets the List of all the registered Readers accessible from 
        /// this computer.
        /// </summary>
        public StringCollection  ReaderNames
        {
            // Each read queries the reader list again. The setter throws NotSupportedException.
            get
            {
                Console.WriteLine("gpSmartCard.GetReadersList()");
                return gpSmartCard.GetReadersList();
            }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Connects to specified SAM with default parameters
        /// </summary>
        /// <param name="readerName">Name of SAM reader</param>
        /// <returns>True or false</returns>
        /// <exception cref="ArgumentException" />
        ///<exception cref="SupportDllCardReaderException" />
        /// <exception cref="Exception" />
        public bool Connect(string readerName, string securityDomainAidParam, string encMasterKeyParam,
            string macMasterKeyParam, string kekMasterKeyParam, string derivationSchemaParam, string securityLevelParam, bool dummy)
        {
            // Both enum names are parsed case-insensitively. An unknown name makes Enum.Parse
            // throw ArgumentException before any reader is opened.
            var derivationSchema = (GlobalPlatformTools.KeyDerivationSchema)Enum.Parse(typeof (GlobalPlatformTools.KeyDerivationSchema), derivationSchemaParam, true);
            var securityLevel = (GlobalPlatformTools.ExtAuthSecurityLevel)Enum.Parse(typeof(GlobalPlatformTools.ExtAuthSecurityLevel), securityLevelParam, true);
            return Connect(readerName, securityDomainAidParam, encMasterKeyParam, macMasterKeyParam, kekMasterKeyParam, derivationSchema, securityLevel);
        }

        /// <summary>
        /// Connects to specified SAM.
        /// </summary>
        /// <param name="readerName">Name of SAM reader</param>
        /// <returns>True or false</returns>
        /// <exception cref="ArgumentException" />
        ///<exception cref="SupportDllCardReaderException" />
        /// <exception cref="Exception" />
        public bool Connect(string readerName, string securityDomainAidParam, string encMasterKeyParam,
            string macMasterKeyParam, string kekMasterKeyParam, GlobalPlatformTools.KeyDerivationSchema derivationSchemaParam, 
            GlobalPlatformTools.ExtAuthSecurityLevel securityLevelParam)
        {
            // Returns false without throwing when the reader name is empty or the reader cannot be
            // opened. Any failure after power-on (empty ATR, bad AID length, failed
            // authentication) lands in the catch. The catch disconnects and rethrows the error
            // wrapped with the reader name, so a true result means the security domain
            // authenticated with the new keys.
            var result = false;

            if (readerName.Length > 0 && gpSmartCard.ReaderOpen(readerName))
            {
                // The protocol is set before PowerOn so that the power-on uses it.
                gpSmartCard.ActiveProtocol = CardProtocol.T0_T1_P8_P12;

                string atr;

                gpSmartCard.PowerOn(out atr);

                try
                {
                    // An empty ATR means the card gave no answer to reset. The condition is
                    // reported through MessagesGUI.ThrowMessage, and anything that call throws
                    // reaches the catch below.
                    if (string.IsNullOrEmpty(atr))
                    {
                        MessagesGUI.ThrowMessage("Empty ATR!");
                    }

                    securityDomainAid = securityDomainAidParam;
                    if (securityDomainAid.Length == 0)
                    {
                        MessagesGUI.ThrowMessage("SAM_EmptySecurityDomain", readerName);
                    }
                    else
                        if (securityDomainAid.Length < 10 || securityDomainAid.Length > 32)
                        {
                            MessagesGUI.ThrowMessage("SAM_InvalidSecurityDomain", securityDomainAid, readerName);
                        }
                        else
                        {
                            // The AID is written into AppletTypeDict before authenticating because
                            // Authenticate looks the security domain up there. The keys, schema
                            // and level are stored so that later Authenticate calls and
                            // Connect(readerName) can reuse them.
                            AppletTypeDict[LicenseAppletType.LicAppType_SecurityDomain] = securityDomainAid;
                            encMasterKey = encMasterKeyParam;
                            macMasterKey = macMasterKeyParam;
                            kekMasterKey = kekMasterKeyParam;
                            _derivationSchema = derivationSchemaParam;
                            _securityLevel = securityLevelParam;
                            // Clearing the current applet forces the next line to really
                            // authenticate. Authenticate would otherwise skip the security domain
                            // if it was already marked current from an earlier session.
                            authenticatedApplet = LicenseAppletType.LicAppType_None;

                            Authenticate(LicenseAppletType.LicAppType_SecurityDomain);

                            result = true;
                        }
                } catch (Exception ex)
                {
                    // Disconnect powers off, closes the reader and clears the current applet
                    // before the wrapped error is thrown.
                    Disconnect();
                    throw new Exception(string.Format("Error connecting to SAM in card-reader {0}", readerName), ex);
                }
            }

            return result;
        }

        /// <summary>
        /// Connects to the SAM with default reader name
        /// </summary>
        /// <returns>True or false</returns>
        public bool Connect(string readerName)
        {
            // Reconnects with the parameters saved by an earlier Connect or SetConnectionParams.
            // If no AID was ever saved, the empty security domain AID makes the main overload
            // report SAM_EmptySecurityDomain.
            return Connect(readerName, securityDomainAid, encMasterKey, macMasterKey, kekMasterKey, _derivationSchema, _securityLevel);
        }
        /// <summary>
        /// Connects to the SAM with default reader name
        /// </summary>
        /// <returns>True or false</returns>
        public bool Connect()
        {
            // The call-context value named identity is only written to the console. It does not
            // affect which reader or keys are used.
            var ctx = CallContext.GetData("identity");
            var identity = "empty";
            if (ctx!=null) identity = ctx.ToString();
            Console.WriteLine("SAM Connect(): Context value of 'identity' = " + identity);
            
            return Connect(constantReaderName);
        }

        /// <summary>
        /// Connects to specified SAM with specified applet.
        /// </summary>
        /// <param name="readerName">Name of SAM reader</param>
        /// <param name="appletType">Type of Applet to be used</param>
        /// <returns>True or false</returns>
        /// <exception cref="ArgumentException" />
        ///<exception cref="SupportDllCardReaderException" />
        /// <exception cref="Exception" />
        public bool Connect(string readerName, LicenseAppletType appletType)
        {
            // Selects the applet without secure-channel authentication, then records it as the
            // current applet, so a later Authenticate for that type skips authenticating. Returns
            // false when the reader cannot be opened, the ATR is empty or the select fails; the
            // last two cases also disconnect. Select errors are printed to the console, not
            // thrown.
            var result = false;

            if (readerName.Length > 0 && gpSmartCard.ReaderOpen(readerName))
            {
                gpSmartCard.ActiveProtocol = CardProtocol.T0_T1_P8_P12;

                string atr;

                gpSmartCard.PowerOn(out atr);

                if (!string.IsNullOrEmpty(atr))
                {
                    try
                    {
                        // A type missing from AppletTypeDict throws KeyNotFoundException here, and
                        // the catch treats it like a failed select.
                        gpSmartCard.Select(AppletTypeDict[appletType]);
                        authenticatedApplet = appletType;

                        result = true;
                    } catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                    }
                }
                if (!result)
                {
                    Disconnect();
                }
            }
            return result;
        }

        /// <summary>
        /// Connects to specified SAM with specified applet.
        /// </summary>
        /// <param name="readerName">Name of SAM reader</param>
        /// <param name="aid">AID of the applet to be selected</param>
        /// <returns>True or false</returns>
        /// <exception cref="ArgumentException" />
        ///<exception cref="SupportDllCardReaderException" />
        /// <exception cref="Exception" />
        public bool Connect(string readerName, string aid)
        {
            // Works like the applet-type overload but selects a raw AID and records it as the
            // security domain. The next overload tries its fallback AIDs this way.
            var result = false;

            if (readerName.Length > 0 && gpSmartCard.ReaderOpen(readerName))
            {
                gpSmartCard.ActiveProtocol = CardProtocol.T0_T1_P8_P12;

                string atr;

                gpSmartCard.PowerOn(out atr);

                if (!string.IsNullOrEmpty(atr))
                {
                    try
                    {
                        gpSmartCard.Select(aid);
                        authenticatedApplet = LicenseAppletType.LicAppType_SecurityDomain;

                        result = true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                    }
                }

                if (!result)
                {
                    Disconnect();
                }
            }

            return result;
        }

        /// <summary>
        /// Tries to connect to the SAM using derivation algorithm and if fails - forcedly selects the first applet.
        /// </summary>
        /// <returns>Whether the applet has been connected with authentication (True) or forcedly selected (False).</returns>
        public bool Connect(string readerName, string selectedAID, LicenseAppletType appletType)
        {
            // For the security domain, tries in order: the caller's AID (skipped when empty), then
            // the AID stored for the security domain in AppletTypeDict, then each entry of
            // SecurityDomainAids that differs case-insensitively from both. Each attempt reopens
            // and powers the reader and only selects. SecurityDomainAids is enumerated directly,
            // so it must be set before this path is reached.
            if (appletType == LicenseAppletType.LicAppType_SecurityDomain)
            {
                if (selectedAID.Length > 0
                    && Connect(readerName, selectedAID))
                {
                    return true;
                }

                // Attempt authentication of Security Domain.
                if (Connect(readerName, appletType))
                {
                    return true;
                }

                // Read after the second attempt so that the skip list holds the AID that attempt
                // used.
                var defaultAIDString = AppletTypeDict[appletType];
                // Security Domain is not authenticated. Trying to re-select the next-first supported AID
                foreach (var aid in SecurityDomainAids)
                {
                    if (!aid.Equals(selectedAID, StringComparison.OrdinalIgnoreCase)
                        && !aid.Equals(defaultAIDString, StringComparison.OrdinalIgnoreCase)
                        && Connect(readerName, aid))
                    {
                        return true;
                    }
                }

                // Reader doesn't support any AID that we need to proceed work with SAM, so connection wanst successful.
                return false;
            }
            else
            {
                // Other applet types get a single plain select attempt with no fallback.
                return Connect(readerName, appletType);
            }
        }

        /// <summary>
        /// Sets the parameters that are used by the Connect() method. But does not actually connects 
        /// to the reader.
        /// This is needed because application stores the connection parameters
        /// in its own ini file, so we can not rely on connection string stored in our SAM app.
        /// </summary>
        public void SetConnectionParams(string readerName, string securityDomainAidParam, string encMasterKeyParam,
            string macMasterKeyParam, string kekMasterKeyParam, GlobalPlatformTools.KeyDerivationSchema derivationSchemaParam,
            GlobalPlatformTools.ExtAuthSecurityLevel securityLevelParam)
        {
            // Stores the parameters without touching the reader or AppletTypeDict. The security
            // domain entry in AppletTypeDict is updated only when the parameterised Connect runs,
            // which Connect(readerName) and Connect() both reach.
            securityDomainAid = securityDomainAidParam;
            encMasterKey = encMasterKeyParam;
            macMasterKey = macMasterKeyParam;
            kekMasterKey = kekMasterKeyParam;
            _derivationSchema = derivationSchemaParam;
            _securityLevel = securityLevelParam;

            constantReaderName = readerName;
        }

        /// <summary>
        /// Disconnects from the SAM - powers off the card and closes the connection.
        /// </summary>
        public void Disconnect()
        {
            // Powers off before closing the reader, then clears the current applet so that the
            // next Authenticate really authenticates.
            gpSmartCard.PowerOff();
            gpSmartCard.ReaderClose();
            authenticatedApplet = LicenseAppletType.LicAppType_None;
        }

        /// <summary>
        /// Determines whether the applet is installed. 
        /// </summary>
        public static bool IsAppletInstalled(LicenseAppletType appType, Dictionary<LicenseAppletType, Pair<LicenseAppletState, string>> appletStates)
        {
            // The key must be present before its state is read, so an applet missing from the map
            // counts as neither installed nor personalized. The two states exclude each other.
            return appletStates.ContainsKey(appType) && appletStates[appType].First == LicenseAppletState.LicAppState_Installed;
        }

        /// <summary>
        /// Determines whether the applet is personalized.
        /// </summary>
        public static bool IsAppletPersonalized(LicenseAppletType appType, Dictionary<LicenseAppletType, Pair<LicenseAppletState, string>> appletStates)
        {
            return appletStates.ContainsKey(appType) && appletStates[appType].First == LicenseAppletState.LicAppState_Personilized;
        }

        /// <summary>
        /// Retrieves the list of applets installed at SAM.
        /// </summary>
        public Dictionary<LicenseAppletType, Pair<LicenseAppletState, string>> GetAppletStates()
        {
            // Authenticates to the security domain, lists all card applets, and keeps those whose
            // AID equals a value in AppletTypeDict, recording each one's state and version.
            // GetAppletVersion authenticates to every matched applet, so afterwards the current
            // applet is the last one matched, not the security domain. Applets with other AIDs are
            // left out of the result.
            var result = new Dictionary<LicenseAppletType, Pair<LicenseAppletState, string>>();

            Authenticate(LicenseAppletType.LicAppType_SecurityDomain);

            var allApplets = gpSmartCard.GetAppletsList();

            for (var i = 0; i < allApplets.Count; i++)
            {
                foreach (var pair in AppletTypeDict)
                {
                    // The AID comparison is an exact, case-sensitive string match. The break below
                    // stops at the first table entry that matches.
                    if (((GlobalPlatformTools.AppletData)allApplets[i]).AppletAid.Equals(pair.Value))
                    {
                        // A listing in any other card state keeps NotInstalled but is still added
                        // to the result. Callers must therefore check the state, not just whether
                        // the key is present.
                        var state = LicenseAppletState.LicAppState_NotInstalled;
                        // Card states other than INSTALLED and PERSONALIZED map to NotInstalled.
                        switch ((GlobalPlatformTools.ApplicationsStatus)((GlobalPlatformTools.AppletData)allApplets[i]).State)
                        {
                            case GlobalPlatformTools.ApplicationsStatus.INSTALLED:
                                state = LicenseAppletState.LicAppState_Installed;
                                break;
                            case GlobalPlatformTools.ApplicationsStatus.PERSONALIZED:
                                state = LicenseAppletState.LicAppState_Personilized;
                                break;
                        }

                        // GetAppletVersion swallows its own errors and returns unknown, so one
                        // unreadable version does not stop the scan.
                        result[pair.Key] = new Pair<LicenseAppletState, string>(state, GetAppletVersion(pair.Key));
                        break;
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Retrieves the applet version.
        /// </summary>
        public string GetAppletVersion(LicenseAppletType appletType)
        {
            var result = "unknown";

            try
            {
                Authenticate(appletType);

                apdu = "8030000000";

                // Instance is this same singleton, so the call goes through Sam.Apdu and failures
                // are logged there.
                response = Instance.Apdu(apdu, out _sw);
                if (_sw == "9000" && response.Length > 0)
                {
                    result = byte.Parse(response.Substring(0, 2), NumberStyles.AllowHexSpecifier).ToString();
                    if (response.Length > 1)
                    {
                        result += ".";
                        result += byte.Parse(response.Substring(2, 2), NumberStyles.AllowHexSpecifier);
                        if (response.Length > 2)
                        {
                            result += ".";
                            result += byte.Parse(response.Substring(4, 2), NumberStyles.AllowHexSpecifier);
                            if (response.Length > 4)
                            {
                                result += ".";
                                result += short.Parse(response.Substring(6, 4), NumberStyles.AllowHexSpecifier);
                            }
                        }
                    }
                }
            } 
            catch {}

            return result;
        }

        /// <summary>
        /// Loads and installs all supported applets onto the SAM from the provided packet (CAP file).
        /// </summary>
        /// <param name="capFilePath">Path to the CAP file containing the packet.</param>
        /// <returns>Whether applets were successfully loaded and installed.</returns>
        public bool InstallApplet(string capFilePath)
        {
            // Authenticates to the security domain and loads the packet on a worker thread while
            // this thread advances progress. It then creates the Storage, Master and Cert applets
            // that the packet lists. The result is true when at least one applet was created; Cert
            // counts only if it also personalizes. When none was created the packet is deleted
            // again. Errors are shown unless Silent is set, and the method returns false instead
            // of throwing.
            var ok = false;

            try
            {
                Authenticate(LicenseAppletType.LicAppType_SecurityDomain);

                // Loading packet.
                Progress_TaskStarted(Messages.Get("SAM_InstallingPacket"), 0, false);
                var packetAid = "";
                var appletAids = new StringCollection();

                Thread t = null;
                Exception exOccured = null;
                try
                {
                    // The worker stores its result and any exception in captured locals. The Join
                    // in the finally block completes before those locals are read below.
                    ThreadStart ts = () =>
                    {
                        try
                        {
                            ok = LoadPacket(capFilePath, out packetAid, out appletAids);
                        }
                        catch (Exception ex)
                        {
                            exOccured = ex;
                        }
                    };
                    t = new Thread(ts);
                    t.Start();

                    // Polls every millisecond so the progress indicator keeps moving while
                    // LoadPacket works on the card.
                    while (t.IsAlive)
                    {
                        Progress_Step();
                        Thread.Sleep(1);
                    }

                }
                catch (Exception ex)
                {
                    exOccured = ex;

                }
                finally
                {
                    if (t != null) t.Join();
                }
                // A worker exception overrides the worker's return value, so the applet stage
                // below is skipped.
                if (exOccured != null)
                {
                    ok = false;
                    if (!Silent)
                    {
                        MessagesGUI.DisplayError(exOccured);
                    }
                }

                // Each applet type is installed only if the loaded packet lists its AID and the
                // wrapper succeeds. In non-silent mode the user may decline each one.
                if (ok)
                {
                    ok = false;

                    // Creating applets.
                    if (appletAids.Contains(AppletTypeDict[LicenseAppletType.LicAppType_Storage])
                        && InstallAppletWrapper(packetAid, LicenseAppletType.LicAppType_Storage))
                    {
                        ok = true;
                    }

                    if (appletAids.Contains(AppletTypeDict[LicenseAppletType.LicAppType_Master])
                        && InstallAppletWrapper(packetAid, LicenseAppletType.LicAppType_Master))
                    {
                        ok = true;
                    }

                    if (appletAids.Contains(AppletTypeDict[LicenseAppletType.LicAppType_Cert])
                        && InstallAppletWrapper(packetAid, LicenseAppletType.LicAppType_Cert))
                    {
                        // A Cert applet that cannot be personalized is deleted again. Before the
                        // delete, Authenticate(SecurityDomain) makes sure the security domain is
                        // current.
                        if (PersonalizeApplet(LicenseAppletType.LicAppType_Cert))
                        {
                            ok = true;
                        }
                        else
                        {
                            Progress_TaskStarted(Messages.Get("SAM_RemovingApplet"), 1, false);
                            Authenticate(LicenseAppletType.LicAppType_SecurityDomain);
                            gpSmartCard.Delete(AppletTypeDict[LicenseAppletType.LicAppType_Cert]);
                            Progress_Step();
                        }
                    }

                    // With no applet created, the packet loaded above is removed, so a failed
                    // install does not leave that packet on the card.
                    if (!ok)
                    {
                        Progress_TaskStarted(Messages.Get("SAM_RemovingPacket"), 1, false);
                        Authenticate(LicenseAppletType.LicAppType_SecurityDomain);
                        gpSmartCard.Delete(packetAid);
                        Progress_Step();

                        if (!Silent)
                        {
                            MessagesGUI.DisplayError(Messages.Get("SAM_DoneWithError"));
                        }
                    }
                    else if (!Silent)
                    {
                        MessagesGUI.MessageBox(Messages.Get("SAM_InstallingAllAppletsDone"), Messages.Get("SAM_Information"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
            } catch (Exception ex)
            {
                if (!Silent)
                {
                    MessagesGUI.DisplayError(ex);
                }
            }

            return ok;
        }

        /// <summary>
        /// Deletes specified packet from the SAM.
        /// </summary>
        /// <param name="aid">AID of the packet to be removed.</param>
        public void DeletePacket(string aid)
        {
            // Deletes through GlobalPlatformTools under whatever authentication is current; this
            // method does no authentication of its own.
            gpSmartCard.Delete(aid);
        }

        /// <summary>
        /// Installs the applet with the specified type from the specified packet on the SAM.
        /// </summary>
        /// <param name="packetAid">AID of a packet, containing the applet to be installed.</param>
        /// <param name="appletType">Type of the applet to be installed.</param>
        public void InstallApplet(string packetAid, LicenseAppletType appletType)
        {
            // Passes the applet's AID twice, three empty strings and 00 to
            // GlobalPlatformTools.InstallApplet. Unlike InstallAppletWrapper, it shows no prompt
            // or progress and lets exceptions propagate.
            gpSmartCard.InstallApplet(packetAid, AppletTypeDict[appletType], AppletTypeDict[appletType], "", "", "", "00");
        }

        /// <summary>
        /// Wrapper for installation of applets from the specified SAM packet.
        /// Uses wrapper-methods to visualize installation process.
        /// </summary>
        /// <param name="packetAid">AID of a packet, containing the applet to be installed.</param>
        /// <param name="appletType">Type of the applet to be installed.</param>
        private bool InstallAppletWrapper(string packetAid, LicenseAppletType appletType)
        {
            // Asks the user first unless Silent is set; a No answer returns false without touching
            // the card. The install runs on a worker thread while this thread advances progress,
            // and the worker's exception is captured and shown after Join. A card-reader error
            // whose message contains SW = 6A84 is shown as a not-enough-space message even in
            // silent mode. Other errors are shown only when not silent.
            var ok = false;

            var appName = Messages.Get(AppletUINameDict[appletType]);
            if (Silent || MessagesGUI.MessageBox(string.Format(Messages.Get("SAM_InstallingAppletQuestion"), appName), Messages.Get("SAM_InstallingApplet"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                Progress_TaskStarted(string.Format(Messages.Get("SAM_InstallingApplet"), appName), 0, false);

                Thread t = null;
                Exception exOccured = null;
                try
                {
                    ThreadStart ts = () =>
                    {
                        try
                        {
                            gpSmartCard.InstallApplet(packetAid, AppletTypeDict[appletType], AppletTypeDict[appletType], "", "", "", "00");
                        }
                        catch (Exception ex)
                        {
                            exOccured = ex;
                        }
                    };
                    t = new Thread(ts);
                    t.Start();

                    while (t.IsAlive)
                    {
                        Progress_Step();
                        Thread.Sleep(1);
                    }

                    // Set once the worker has finished. A captured worker exception below turns it
                    // back to false.
                    ok = true;
                }
                catch (Exception ex)
                {
                    exOccured = ex;

                }
                finally
                {
                    if (t != null) t.Join();
                }
                if (exOccured != null)
                {
                    ok = false;

                    if (exOccured is SupportDllCardReaderException && exOccured.Message.Contains("SW = 6A84"))
                    {
                        MessagesGUI.DisplayError(new SupportDllCardReaderException(Messages.Get("ThereIsntEnoughSpace")));
                    }
                    else if (!Silent)
                    {
                        MessagesGUI.DisplayError(exOccured);
                    }
                }

                Progress_Step();
            }
            return ok;
        }

        /// <summary>
        /// Personalizes the applet with the specified type on the SAM.
        /// </summary>
        /// <param name="appType">Applet type to be personalized.</param>
        public bool PersonalizeApplet(LicenseAppletType appType)
        {
            // Authenticates to the applet, sends a command with class byte 84 and instruction F0,
            // and treats status 9000 as success. The finally block re-authenticates the applet
            // that was current before, so the caller's context survives; when that was None,
            // Authenticate does nothing. Errors are shown through MessagesGUI regardless of Silent
            // and give false. An error during the restore in finally propagates.
            var result = false;

            var prevAuthenticatedApplet = authenticatedApplet;
            try
            {

                Authenticate(appType);

                apdu = "84F0000000";

                response = Apdu(apdu, out _sw);

                if (_sw == "9000")
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                result = false;
                MessagesGUI.DisplayError(ex);
            }
            finally
            {
                if (prevAuthenticatedApplet != authenticatedApplet)
                {
                    Authenticate(prevAuthenticatedApplet);
                }
            }

            return result;
        }

        /// <summary>
        /// Removes Applet from SAM.
        /// </summary>
        /// <param name="appletType">Type of Applet to be removed.</param>
        public bool RemoveApplet(LicenseAppletType appletType)
        {
            // Authenticates to the security domain and deletes the applet if the filtered applet
            // list contains its AID. It then deletes the license packet if the filtered packet
            // list contains it, advancing progress four times for the four steps. Returns true on
            // success, or false after showing the error unless Silent is set.
            try
            {
                Authenticate(LicenseAppletType.LicAppType_SecurityDomain);

                Progress_TaskStarted(Messages.Get("SAM_RemovingApplet"), 4, false);

                // Deleting Applet.
                gpSmartCard.GetAppletsList();
                Progress_Step();

                var filteredAppletsList = gpSmartCard.GetFilteredAppletsList(0x80, 0x00);
                // Deletion is attempted only when the AID appears in the filtered list, so
                // removing an applet that is not there still ends in success.
                if (filteredAppletsList.Contains(AppletTypeDict[appletType]))
                {
                    gpSmartCard.Delete(AppletTypeDict[appletType]);
                }
                Progress_Step();

                // Deleting Packet if we uninstalled last applet from StorageLicense packet.
                gpSmartCard.GetPacketsList();
                Progress_Step();

                filteredAppletsList = gpSmartCard.GetFilteredPacketsList(0x01);
                // The packet is deleted whenever the filtered packet list contains it, whichever
                // applet type was removed.
                if (filteredAppletsList.Contains(LicensePacketAid))
                {
                    gpSmartCard.Delete(LicensePacketAid);
                }
                Progress_Step();

                if (!Silent)
                {
                    MessagesGUI.MessageBox(Messages.Get("SAM_DoneWithSuccess"), Messages.Get("SAM_Information"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }

                return true;
            } 
            catch (Exception ex)
            {
                if (!Silent)
                {
                    MessagesGUI.DisplayError(ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the product IDs list.
        /// </summary>
        /// <returns>List of Product IDs</returns>
        public List<short> GetProductIDs()
        {
            // Reads the product ID list from the applet currently selected; no authentication is
            // done here. The response is split into 4-hex-character IDs, so 00010002 gives 1 and
            // 2. FFFF parses as -1 because the hex parse fills a signed 16-bit value. Status 6A83
            // returns an empty list. Other statuses go through MessagesGUI.ThrowMessage inside the
            // try, so anything it throws is wrapped.
            var result = new List<short>();

            #region Get the IDs

            try
            {
                apdu = "8030010000";

                response = gpSmartCard.Apdu(apdu, out _sw);
                if (_sw == "9000")
                {
                    // The integer division drops a trailing fragment shorter than four characters.
                    for (var i = 0; i < response.Length / 4; i++)
                    {
                        var temp = short.Parse(response.Substring(i * 4, 4), NumberStyles.AllowHexSpecifier);
                        result.Add(temp);
                    }
                }
                else if(_sw != "6A83")
                {
                    MessagesGUI.ThrowMessage("SAM_GettingProductIDError", _sw);
                }
            } catch (Exception ex)
            {
                throw new Exception("Getting product IDs error!", ex);
            }

            #endregion

            return result;
        }

        /// <summary>
        /// Gets the product(s) public key and feature(s) currently registered on SAM for the given product ids. 
        /// No feature values are retrieved ;)
        /// </summary>
        public List<Product> GetProducts(bool retrieveData)
        {
            // Builds one Product per ID from GetProductIDs and reads its features from the card.
            // With retrieveData true it also reads the key modulus and exponent; a false result
            // from that read is not acted on here. Any failure is wrapped.
            var result = new List<Product>();

            try
            {
                var prodIDs = GetProductIDs();
                Product product;
                foreach (var prodID in prodIDs)
                {
                    product = new Product(prodID, this);
                    product.PopulateFromSam(retrieveData);

                    result.Add(product);
                }
            } catch (Exception ex)
            {
                throw new Exception("Getting products error!", ex);
            }

            return result;
        }

        /// <summary>
        /// Gets the client IDs list.
        /// </summary>
        /// <returns>List of Client IDs</returns>
        public List<short> GetClientIDs()
        {
            // Same parsing and 6A83 handling as GetProductIDs, using the client-list read 80 30 21
            // 00.
            var result = new List<short>();

            #region Get the IDs

            try
            {
                apdu = "8030210000";

                response = gpSmartCard.Apdu(apdu, out _sw);
                if (_sw == "9000")
                {
                    for (var i = 0; i < response.Length / 4; i++)
                    {
                        var temp = short.Parse(response.Substring(i * 4, 4), NumberStyles.AllowHexSpecifier);
                        result.Add(temp);
                    }
                }
                else if(_sw != "6A83")
                {
                    MessagesGUI.ThrowMessage("SAM_GettingClientIDError", _sw);
                }
            } catch (Exception ex)
            {
                throw new Exception("Getting client IDs error!", ex);
            }

            #endregion

            return result;
        }

        /// <summary>
        /// Gets the clients public key.
        /// </summary>
        /// <param name="retrieveData">if set to <c>true</c> the SAM data retrieved.</param>
        public List<Client> GetClients(bool retrieveData)
        {
            // Creates a Client for each ID and reads its branch data and, when retrieveData is
            // true, its key modulus and exponent. Clients whose key read returned false are still
            // added.
            var results = new List<Client>();

            try
            {
                var clientIDs = GetClientIDs();
                Client result;
                foreach (var clientID in clientIDs)
                {
                    result = new Client(clientID, this);
                    result.PopulateFromSam(retrieveData);

                    results.Add(result);
                }
            } catch (Exception ex)
            {
                throw new Exception("Getting clients error!", ex);
            }

            return results;
        }

        /// <summary>
        /// Returns the first client from GetClients, or null when the card lists none. Any further
        /// clients are read and then discarded.
        /// </summary>
        public Client GetClient(bool retrieveData)
        {
            var results = GetClients(retrieveData);
            return results.Count > 0 ? results[0] : null;
        }

        /// <summary>
        /// Gets the client branchId.
        /// </summary>
        /// <returns>Branch ID</returns>
        public short GetBranchID()
        {
            // Parses the whole response as one signed 16-bit hex value. Any status other than 9000
            // returns 0. A response longer than four hex digits makes the parse overflow, and the
            // error is wrapped.
            var result = (short)0;

            #region Get the IDs

            try
            {
                apdu = "8030410000";

                response = gpSmartCard.Apdu(apdu, out _sw);
                if (_sw == "9000")
                {
                    result = short.Parse(response, NumberStyles.AllowHexSpecifier);
                }
            } catch (Exception ex)
            {
                throw new Exception("Getting BranchID error!", ex);
            }

            #endregion

            return result;
        }

        /// <summary>
        /// Gets the client branch level.
        /// branchLevel 1 means 1 branchId  is defined for this installation, otherwise transaction will fail.
        /// </summary>
        /// <returns>Branch level</returns>
        public byte GetBranchLevel()
        {
            // Same as GetBranchID for a single byte. A non-9000 status gives 0, and more than two
            // hex digits overflow and are wrapped.
            byte result = 0;
            
            #region Get the IDs

            try
            {
                apdu = "8030420000";

                response = gpSmartCard.Apdu(apdu, out _sw);
                if (_sw == "9000")
                {
                    result = byte.Parse(response, NumberStyles.AllowHexSpecifier);
                }
            } catch (Exception ex)
            {
                throw new Exception("Getting Branch Level error!", ex);
            }

            #endregion

            return result;
        }

        /// <summary>
        /// gets product token
        /// </summary>
        /// <returns></returns>
        public string GetProductToken(short prodID)
        {
            // Sends the product ID as two data bytes (Lc 02); product 1 gives 80300900020001.
            // Returns the response hex on 9000, otherwise an empty string.
            var _token = "";

            try
            {
                apdu = "8030090002" + prodID.ToString("X4");

                response = gpSmartCard.Apdu(apdu, out _sw);
                if (_sw == "9000")
                {
                    _token = response;
                }
            } catch (Exception ex)
            {
                throw new Exception("Getting product Token error!", ex);
            }

            return _token;
        }

        /// <summary>
        /// Gets the end entity license for further use:
        /// retrieves feature license details, cplc, signature
        /// </summary>
        /// <returns></returns>
        public EndEntityLicense GetEndEntityLicense()
        {
            // For each product on the card, collects a date mark, the first client and its
            // certificate, the CPLC and the license signature into the parallel lists of an
            // EndEntityLicense. The single-value fields take the first value found. Commands go to
            // whatever applet the caller left selected. Returns null when no product produced a
            // signature, and wraps every exception.
            var result = new EndEntityLicense();
            var signatureFound = false;

            try
            {
                // single Product for Master License
                // multiple Product for End Entity License
                var products = GetProducts(false);

                if (products.Count > 0)
                {
                    result.Product = products[0];
                    result.Products.AddRange(products);
                }

                // getting all dateMarks, cplcs, clients, signatures, feature license details
                // one by one, for each product 
                for (int i = 0; i < products.Count; i++)
                {
                    // get Feature license update date Mark
                    var product = products[i];
                    // With a single product no select is sent, so the card's current product
                    // selection is used.
                    if (products.Count > 1)
                        SelectProduct(product.ProdID);
                    // Date-mark read. When the response returns all products at once it holds 8
                    // hex characters per product; otherwise the first 8 characters are used.
                    apdu = "8030700000";
                    response = Instance.Apdu(apdu, out _sw);
                    if (_sw == "9000" && response.Length > 0)
                    {
                        var date = 0;
                        try
                        {
                            var startIdx = 0;
                            var finishIdx = 4;
                            try
                            {
                                // For three products, a 24-character response makes the product at
                                // index 1 use characters 8 to 15. Any other length falls back to
                                // characters 0 to 7.
                                if (response.Length.Equals(8 * products.Count))
                                {
                                    startIdx = 8 * i;
                                    finishIdx = 8 * i + 4;
                                }
                            }
                            catch (Exception ex)
                            {
                            }

                            // The two 4-character halves are swapped before parsing, so the
                            // response 56781234 becomes 12345678.
                            var work = response.Substring(finishIdx, 4) + response.Substring(startIdx, 4);

                            date = int.Parse(work, NumberStyles.HexNumber);

                            var minUnix = Util.ConvertToUnixTimestamp(new DateTime(2000, 1, 1, 0, 0, 0, 0));
                            var maxUnix = Util.ConvertToUnixTimestamp(DateTime.Now);

                            // A value outside the range from the year-2000 bound to now is reread
                            // as decimal digits times 100. Read as hex, 12345678 is 305419896,
                            // below the bound, so it becomes 1234567800. If the decimal parse
                            // fails, the hex value set above is kept and the error is logged.
                            if (date < minUnix || date > maxUnix)
                            {
                                // the date mark is stored as decimal digits
                                date = int.Parse(work) * 100;
                            }
                        }
                        catch (Exception ex)
                        {
                            Lanlara.LogRoute.Log.Write(string.Format(Messages.Get("ErrorOfGettingDateMark"), ex.Message));
                        }

                        // A zero date (nothing parsed) is not recorded, so DateMarks can be
                        // shorter than Products.
                        if (date != 0) result.DateMarks.Add(date);
                    }

                    // get Client
                    var clients = GetClients(true);
                    // GetClients(true) runs once per product, after the product select, and only
                    // its first client is kept. Client and ClientKeyCert take the client found for
                    // the first product that has one.
                    if (clients.Count > 0)
                    {
                        if (result.Client == null)
                        {
                            result.Client = clients[0];
                            result.ClientKeyCert = result.Client.GetPublicKeyCertificate();
                        }

                        result.Clients.Add(clients[0]);
                        result.ClientKeyCerts.Add(clients[0].GetPublicKeyCertificate());
                    }

                    // get CPLC
                    apdu = "8030400000";
                    // CPLC read. The hex response is decoded to bytes and turned back into a
                    // string with ByteArrayToString, and the first value found also fills Cplc.
                    response = Instance.Apdu(apdu, out _sw);
                    if (_sw == "9000" && response.Length > 0)
                    {
                        var cplc = StringConvert.ByteArrayToString(StringConvert.HexStringToByteArray(response));
                        if (result.Cplc == null) result.Cplc = cplc;
                        result.Cplcs.Add(cplc);
                    }

                    // get signature
                    apdu = "8030310000";
                    // Signature read. A 9000 response holds the signature length in hex, and the
                    // signature is then fetched in 255-byte pieces, with offset and length sent as
                    // 2-byte fields. For a length of 600 that means pieces at offsets 0 and 255 of
                    // 255 bytes each, then a last piece of 90 bytes at offset 510.
                    response = Instance.Apdu(apdu, out _sw);
                    if (_sw == "9000")
                    {
                        short size = short.Parse(response, NumberStyles.AllowHexSpecifier);
                        var signature = "";
                        short j = 0;
                        for (; j < size / 255; j++)
                        {
                            apdu = "8030320004 " + ((short)(255 * j)).ToString("X4") + ((short)(255)).ToString("X4");
                            signature += Instance.Apdu(apdu, out _sw);
                            // A failed piece clears the signature and zeroes the size. The
                            // remainder read is then skipped and the error branch below is taken.
                            if (_sw != "9000")
                            {
                                signature = "";
                                size = 0;
                                break;
                            }
                        }

                        if (size % 255 > 0)
                        {
                            apdu = "8030320004 " + ((short)(255 * j)).ToString("X4") + ((short)(size % 255)).ToString("X4");
                            signature += Instance.Apdu(apdu, out _sw);

                        }
                        if (signature.Length > 0)
                        {
                            if (result.Signature == null) result.Signature = signature;
                            result.Signatures.Add(signature);
                            signatureFound = true;
                        }
                        else
                        {
                            MessagesGUI.ThrowMessage("SAM_SignatureError", _sw);
                        }

                    }
                    else if (_sw == "6700" || _sw == "6A82" || _sw == "6A83")
                    {
                        // These status words on the length read stop the whole scan with a
                        // DataException that carries the status word. Any other failing status
                        // only skips the signature for this product.
                        throw new DataException(_sw);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Getting End-Entity License error!", ex);
            }

            // The license is returned only if at least one product produced a signature.
            if (!signatureFound) result = null;

            return result;
        }

        /// <summary>
        /// apdu select product
        /// </summary>
        /// <param name="prodID"></param>
        /// <returns></returns>
        public bool SelectProduct(short prodID)
        {
            // Sends the product ID as two data bytes. Status 9000 returns true, 6A83 returns
            // false, and any other status throws and is wrapped.
            try
            {
                apdu = "8030060002" + prodID.ToString("X4");

                response = Instance.Apdu(apdu, out _sw);
                if ((_sw != "9000") && (_sw != "6A83"))
                {
                    throw new Exception();
                }
                return _sw == "9000";

            } catch (Exception ex)
            {
                throw new Exception("Selecting product error!", ex);
            }
        }

        /// <summary>
        /// Updates/changes Master License for SAM-Card.
        /// </summary>
        /// <param name="license">License to be updated</param>
        public bool UpdateMasterLicense(MasterLicense license)
        {
            // Writes a replacement master license in stages: a header with client, branch,
            // product, token and CPLC, then the features in batches, then four key and signature
            // values through PutData, then a trigger command. A failed stage is reported through
            // MessagesGUI.ThrowMessage with a description of the status word. Every exception is
            // wrapped, and true is returned when no exception escapes.
            try
            {
                var cplc = license.Cplc;

                if (license.Client == null
                    || license.ClientKeyCert == null
                    || license.Product == null)
                {
                    throw new Exception("Invalid License!");
                }

                // Header data: client ID 2 bytes, branch ID 2, branch level 1, product ID 2, the
                // token padded with 0 to 16 hex characters (8 bytes; a longer token is not cut),
                // then the CPLC as given. With a 20-character CPLC that is 15 + 10 = 25 bytes, so
                // the prefix below becomes 8040301319.
                apdu = license.Client.ClientID.ToString("X4")
                       + license.Client.BranchID.ToString("X4")
                       + license.Client.BranchLevel.ToString("X2")
                       + license.Product.ProdID.ToString("X4")
                       + license.Token.PadRight(16, '0')
                       + cplc;
                // Lc is the data length in bytes, written as two hex digits.
                apdu = "80403013" + ((apdu.Length / 2).ToString("X2")) + apdu;
                Instance.Apdu(apdu, out _sw);
                if (_sw != "9000")
                {
                    MessagesGUI.ThrowMessage("SAM_CreateLicenseError1", Sam.GetSwDescription(_sw));
                }

                apdu = "";
                short blockCounter = 0;
                // Each feature adds its ID (2 bytes), its max counter (2 bytes) and ExpDate as
                // stored (8 hex characters, 4 bytes, when read from the card), 8 bytes in all. A
                // batch is sent once its bytes plus 8 exceed 255. After 31 features the batch
                // holds 248 bytes, 256 > 255, so it goes out with Lc 8 * 31 = 248 (F8).
                foreach (var feature in license.Product.Features)
                {
                    apdu += feature.FeatureID.ToString("X4") + feature.MaxCounter.ToString("X4") + feature.ExpDate;
                    ++blockCounter;
                    if (apdu.Length / 2 + 8 > 255)
                    {
                        // Lc counts 8 bytes per feature, so every ExpDate must be exactly 8 hex
                        // characters for the length to match the data.
                        var temp = (byte)(8 * blockCounter);
                        apdu = "80403023" + temp.ToString("X2") + apdu;
                        Instance.Apdu(apdu, out _sw);
                        apdu = "";
                        blockCounter = 0;

                        // On a failed batch the loop stops with the counter already reset. Nothing
                        // is re-sent, and the status check after the loop reports the failure.
                        if (_sw != "9000")
                        {
                            break;
                        }
                    }
                }

                // Sends the final partial batch. With no features at all nothing is sent, and _sw
                // still holds the header's status.
                if (blockCounter > 0)
                {
                    var temp = (byte)(8 * blockCounter);
                    apdu = "80403023" + temp.ToString("X2") + apdu;
                    Instance.Apdu(apdu, out _sw);
                }

                if (_sw != "9000")
                {
                    MessagesGUI.ThrowMessage("SAM_CreateLicenseError2", Sam.GetSwDescription(_sw));
                }

                // write Master License update key data
                if (!PutData(AppletDataType.LicenseUpdateProductKeyModulus, license.Product.KeyModulus, license.Product.ProdID, null))
                {
                    // PutData returns false on a failing status and leaves that status in _sw,
                    // which this message then shows. Each PutData call also reads the Cert applet
                    // version, which authenticates that applet (see PutData).
                    MessagesGUI.ThrowMessage("SAM_KeyWriteError", _sw);
                }
                if (!PutData(AppletDataType.LicenseUpdateProductPublicKeyExponent, license.Product.PublicKeyExponent, license.Product.ProdID, null))
                {
                    MessagesGUI.ThrowMessage("SAM_KeyWriteError", _sw);
                }
                if (!PutData(AppletDataType.LicenseUpdateClientPublicKeySignature, license.ClientKeyCert.Signature, license.Product.ProdID, null))
                {
                    MessagesGUI.ThrowMessage("SAM_KeyWriteError", _sw);
                }
                if (!PutData(AppletDataType.LicenseUpdateSignature, license.Signature, license.Product.ProdID, null))
                {
                    MessagesGUI.ThrowMessage("SAM_KeyWriteError", _sw);
                }

                // Trigger update
                apdu = "8040300300";
                // Trigger command 80 40 30 03 with no data. The header and feature commands above
                // use the same class, instruction and P1, with P2 13 and 23.
                Instance.Apdu(apdu, out _sw);
                if (_sw != "9000")
                {
                    MessagesGUI.ThrowMessage("SAM_CreateLicenseError3", Sam.GetSwDescription(_sw));
                }
            } catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                throw new Exception("Updating Master License error!", ex);
            }

            return true;
        }

        /// <summary>
        /// Put Data (not Begin Length Value (BLV) like exponent, modulus etc).
        /// </summary>
        /// <param name="dataType">Type of the data</param>
        /// <param name="data">Data to put onto the Card</param>
        public bool PutData(AppletDataType dataType, string data, short ownerID, List<byte> keyIDs)
        {
            try
            {
                string curData;

                // HardwareID is passed as plain text and is converted to hex here
                if (dataType == AppletDataType.HardwareId)
                {
                    curData = StringConvert.ByteArrayToHexString(StringConvert.StringToByteArray(data));
                }
                else
                {
                    curData = data;
                }

                // Update Data
                var cap = (curData.Length < 510 ? (short)(curData.Length / 2) : (short)(255));

                // P1 is the slot number as two hex digits: HardwareId (0x40) gives 804040…, and
                // ClientPrivateKeyExponent (0x2F) gives 80402F…. The value cap above is the first
                // piece in bytes: half the hex length when under 510 characters, otherwise 255.
                var blockNumber = (short)dataType;

                // GetAppletVersion authenticates the Cert applet, so PutData leaves Cert as the
                // current applet when that works. If it fails, the version is unknown and the P2
                // 02 layout is used for the first piece.
                string appletVersion = GetAppletVersion(LicenseAppletType.LicAppType_Cert);

                if (appletVersion.Equals("1.1.2.1"))
                {
                    apdu = "8040" + blockNumber.ToString("X2") + "01" + cap.ToString("X2") + curData.Substring(0, cap * 2);
                }
                else
                {
                    apdu = "8040" + blockNumber.ToString("X2") + "02" + cap.ToString("X2") + curData.Substring(0, cap * 2);
                }

                Instance.Apdu(apdu, out _sw);
                if (_sw != "9000")
                {
                    // Returns false with the failing status left in _sw for the caller to report.
                    return _sw == "9000";
                }

                // Worked example for 1200 hex characters (600 bytes). The first command sends
                // characters 0 to 509. dataBlocks is 2, so the loop sends 510 to 1019 with i = 1.
                // i ends at 2, and the remainder (1200 - 510) % 510 = 180 characters, 90 bytes
                // (5A), is sent from offset 1020. Data under 510 characters goes out whole in the
                // first command and skips both steps.
                var dataBlocks = (curData.Length / 510);
                short i = 1;
                for (; i < dataBlocks; ++i)
                {
                    apdu = "8040"
                           + blockNumber.ToString("X2")
                           + "02"
                           + ((short)(255)).ToString("X2")
                           + curData.Substring((i * 255 * 2), 510);

                    Instance.Apdu(apdu, out _sw);
                    if (_sw != "9000")
                    {
                        return _sw == "9000";
                    }
                }

                if (((curData.Length - (cap * 2)) % 510) > 0)
                {
                    apdu = "8040"
                           + blockNumber.ToString("X2")
                           + "02"
                           + (((curData.Length - (cap * 2)) % 510) / 2).ToString("X2")
                           + curData.Substring((i * 255 * 2), (curData.Length % 510));

                    Instance.Apdu(apdu, out _sw);
                    if (_sw != "9000")
                    {
                        return _sw == "9000";
                    }
                }

                // Update Owner
                if (appletVersion.Equals("1.1.2.1"))
                {
                    // Owner record: the owner ID as 2 bytes when positive, then one byte per key
                    // ID. Owner 0x7F02 with keys 1 and 2 gives length 04 and data 7F020102. With
                    // neither, a zero-length command is still sent.
                    apdu = "8040" + blockNumber.ToString("X2") + "03 ";
                    byte blockSize = 0;
                    var data1 = "";
                    if (ownerID > 0)
                    {
                        blockSize += 2;
                        data1 += ownerID.ToString("X4");
                    }

                    if (keyIDs != null && keyIDs.Count > 0)
                    {
                        blockSize += (byte)keyIDs.Count;
                        foreach (var keyID in keyIDs)
                        {
                            data1 += keyID.ToString("X2");
                        }
                    }
                    apdu += blockSize.ToString("X2") + data1;
                    Instance.Apdu(apdu, out _sw);
                    if (_sw != "9000")
                    {
                        return _sw == "9000";
                    }
                }
            } catch (Exception ex)
            {
                throw new Exception("Putting data error!", ex);
            }

            return true;
        }

        /// <summary>
        /// Clears all Master License and client data, modulus and exponent (resets all update data)
        /// </summary>
        /// <returns>True or false</returns>
        /// <exception cref="Exception">Error occured while clearing all data!</exception>
        public bool ClearAllData()
        {
            try
            {
                // Sends P1 FF and P2 00 with no data. Returns true on 9000 and false on any other
                // status; exceptions from Apdu are wrapped.
                apdu = "8040 FF00 00";

                Instance.Apdu(apdu, out _sw);

                if (_sw == "9000")
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Clearing data error!", ex);
            }

            return false;
        }

        /// <summary>
        /// Removes the Master License and all related keys
        /// </summary>
        /// <returns>True or false</returns>
        /// <exception cref="Exception">Error occured while removing licences!</exception>
        public bool RemoveLicenses()
        {
            try
            {
                // Same command shape as ClearAllData, with P2 02.
                apdu = "8040 FF02 00";

                Instance.Apdu(apdu, out _sw);

                if (_sw == "9000")
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Removing the licenses error!", ex);
            }

            return false;
        }

        /// <summary>
        /// Creates new key pair specified by the List (just user Keys)
        /// </summary>
        /// <param name="encKeysDictionary">List of encryption keys</param>
        /// <param name="usedEncKeys">IDs of the encryption keys to use</param>
        /// <param name="keyPair">The key pair.</param>
        /// <exception cref="Exception">Error generating key pair!</exception>
        public void GenerateKeyPair(List<Pair<byte, string>> encKeysDictionary, List<byte> usedEncKeys, ref KeyPair keyPair)
        {
            // Uses client 0x7F01 on the card as a scratch slot. It adds the client if missing, has
            // the card generate a key pair for it, reads back the public modulus and exponent, and
            // obtains the private exponent through GetPrivateKey with the key IDs in usedEncKeys.
            // EncKeys is then rebuilt from the encKeysDictionary entries whose ID is in
            // usedEncKeys, in dictionary order. An ID listed twice there is copied twice.
            try
            {
                // A null reference is replaced, so callers can pass null and read the filled
                // object back.
                if (keyPair == null) keyPair = new KeyPair();

                // Create Client (ClientID 0x7F01 is used for key generation)
                var client = new Client(0x7F01, Instance);
                // GetClientIDs reads from the applet currently selected, so the scratch client is
                // looked up there.
                if (!GetClientIDs().Contains(0x7F01))
                {
                    if (!client.AddToSam(false))
                    {
                        MessagesGUI.ThrowMessage("ErrorAddClientToSam");
                    }
                }
                // generate phase
                if (!client.GenerateKeyPair() || !client.PopulateFromSam(true))
                {
                    MessagesGUI.ThrowMessage("ErrorKeyGenerating");
                }

                keyPair.Modulus = client.KeyModulus;
                keyPair.PublicExponent = client.PublicKeyExponent;
                // GetPrivateKey returns an empty string when the card does not answer 9000, and
                // that empty value is stored without an error.
                keyPair.PrivateExponent = client.GetPrivateKey(usedEncKeys);

                if (keyPair.EncKeys == null)
                {
                    // An existing list is cleared rather than replaced, so other references to it
                    // see the new contents.
                    keyPair.EncKeys = new List<Pair<byte, string>>(usedEncKeys.Count);
                }
                else
                {
                    keyPair.EncKeys.Clear();
                }

                foreach (var pair in encKeysDictionary)
                {
                    if (usedEncKeys.Contains(pair.First))
                    {
                        keyPair.EncKeys.Add(pair);
                    }
                }
            } catch (Exception ex)
            {
                throw new Exception("Generating key pair error!", ex);
            }
        }

        /// <summary>
        /// Authenticates the specified applet type with derivation algorithm.
        /// </summary>
        public void Authenticate(LicenseAppletType appType)
        {
            // Runs secure-channel authentication through gpSmartCard with the stored keys, schema
            // and level. It is skipped when the applet is already current or is None. On failure
            // it tries to re-authenticate the applet that was current before. If that works, the
            // original error is still thrown and the previous applet stays recorded as current. If
            // it also fails, the current applet becomes None and the second error is thrown.
            gpSmartCard.WriteLogLine(
                string.Format("Authenticating applet '{0}' ...",
                              Enum.GetName(typeof (LicenseAppletType), appType)));

            // authenticate the Applet if it isn't authenticated yet
            if (appType != authenticatedApplet && appType != LicenseAppletType.LicAppType_None)
            {
                try
                {
                    // AppletTypeDict supplies the AID, so the security domain entry must already
                    // have been set by Connect. A type absent from the map throws, and that is
                    // handled like a failed authentication.
                    gpSmartCard.Authenticate(AppletTypeDict[appType], _securityLevel,
                                             encMasterKey, macMasterKey, kekMasterKey, _derivationSchema);
                    authenticatedApplet = appType;
                    gpSmartCard.WriteLogLine("OK");
                }
                catch (Exception ex)
                {
                    // Authentication failed. 
                    gpSmartCard.WriteLogLine("Failed:");
                    gpSmartCard.WriteLogLine(ex.ToString());

                    // Try to restore the previously authenticated applet.
                    if (authenticatedApplet != LicenseAppletType.LicAppType_None && appType != authenticatedApplet)
                    {
                        gpSmartCard.WriteLogLine(
                            string.Format("Trying to authenticate with previous applet '{0}' ...",
                                          Enum.GetName(typeof (LicenseAppletType), authenticatedApplet)));

                        try
                        {
                            // Reauthenticate applet which was authenticated before
                            gpSmartCard.Authenticate(AppletTypeDict[authenticatedApplet], _securityLevel,
                                                     encMasterKey, macMasterKey, kekMasterKey,
                                                     _derivationSchema);
                            gpSmartCard.WriteLogLine("OK");
                        }
                        catch(Exception ex1)
                        {
                            gpSmartCard.WriteLogLine("Failed:");
                            gpSmartCard.WriteLogLine(ex1.ToString());

                            authenticatedApplet = LicenseAppletType.LicAppType_None;
                            throw new Exception(Messages.Get("AuthenticatingError"), ex1);
                        }
                    }

                    throw new Exception(Messages.Get("AuthenticatingError"), ex);
                }
            }
            else
            {
                // The skip branch only writes diagnostics, including the caller's stack trace, to
                // the log.
                gpSmartCard.WriteLogLine("nothing to do");
                gpSmartCard.WriteLogLine(string.Format("appType: {0}", appType));
                gpSmartCard.WriteLogLine(string.Format("authenticatedApplet: {0}", authenticatedApplet));
                gpSmartCard.WriteLogLine(string.Format("Environment.StackTrace: {0}", Environment.StackTrace));
            }
        }

        /// <summary>
        /// Selects the specified applet
        /// </summary>
        public void Select(LicenseAppletType appType)
        {
            // A plain select without authentication; it does not change the recorded current
            // applet. For the security domain it tries the configured AID first, then each
            // built-in AID not yet tried. The first built-in AID that selects is stored as the
            // configured AID. If none selects, SAM_SuitableSecurityDomainAidNotFound is reported
            // through MessagesGUI.
            if (appType == LicenseAppletType.LicAppType_SecurityDomain)
            {
                // Collects the AIDs that failed, so the configured AID is not retried when it also
                // appears in the built-in list.
                var prohibitedAIDs = new List<string>(1 + securityDomainAidList.Count);
                var succeeded = false;

                // First attempt to select the SD with provided AID
                if (securityDomainAid.Length > 0)
                {
                    try
                    {
                        gpSmartCard.Select(securityDomainAid);
                        succeeded = true;
                    }
                    catch
                    {
                        prohibitedAIDs.Add(securityDomainAid);
                    }
                }

                if (succeeded)
                {
                    return;
                }

                foreach (var aid in securityDomainAidList)
                {
                    if (!prohibitedAIDs.Contains(aid))
                    {
                        try
                        {
                            gpSmartCard.Select(aid);
                            succeeded = true;
                            // No exceptions, so the AID is correct - save it.
                            securityDomainAid = aid;
                        }
                        catch
                        {
                            prohibitedAIDs.Add(aid);
                        }

                        if (succeeded)
                        {
                            break;
                        }
                    }
                }

                if (!succeeded)
                {
                    MessagesGUI.ThrowMessage("SAM_SuitableSecurityDomainAidNotFound");
                }
            }
            else
            {
                // Other applet types are selected once by their AppletTypeDict AID, and errors
                // propagate.
                gpSmartCard.Select(AppletTypeDict[appType]);
            }
        }

        /// <summary>
        /// Abstraction of SAM APDU.
        /// Using to control Length parameter & log request to SAM if required.
        /// </summary>
        /// <param name="command">APDU command string</param>
        /// <param name="sw">Status string after execution of an APDU command</param>
        /// <returns>Response string from SAM</returns>
        public string Apdu(string command, out string sw)
        {
            // Passes the command through unchanged. A failing status is logged with command,
            // status and response only when a log file is configured and the level is All. The
            // status word reaches the caller either way. Methods that call gpSmartCard.Apdu
            // directly, such as GetProductIDs and the key methods, bypass this logging.
            var result = gpSmartCard.Apdu(command, out sw);

            if (sw != "9000" && Log.LogFileName != null && Log.Level == Log.LogLevel.All)
            {
                Log.Write(string.Format("APDU: COMMAND={0} --> SW={1} : RESPONSE={2}", command, sw, result),
                          Log.LogLevel.All);
            }

            return result;
        }

        /// <summary>
        /// Gets the cplc of the CLIENT!
        /// for intern use only :)
        /// </summary>
        /// <returns></returns>
        public string GetCplc()
        {
            // Selects the security domain without authenticating, then marks no applet as current,
            // so the next Authenticate call authenticates again after this plain select. Any error
            // gives an empty string.
            var result = "";

            try
            {
                Select(LicenseAppletType.LicAppType_SecurityDomain);
                authenticatedApplet = LicenseAppletType.LicAppType_None;

                result = gpSmartCard.GetCplc();
            } 
            catch{}

            return result;
        }

        // IC Fabricator C1 + IC Type C2 + Batch No B5 + Module C3 + Manufacture year C4 + 
        // Day of year C5 + Sq Nr No N8 + Operating System I2 + Balance 0 + IC vendors C6

        /// <summary>
        /// Retrieves the IC Serial Number
        /// </summary>
        /// <returns></returns>
        public string GetSN()
        {
            // Returns characters 30 to 37 of the CPLC string, or an empty string when the CPLC is
            // shorter than 38 characters. That includes the empty result GetCplc gives on error.
            var cplc = GetCplc();
            return cplc.Length >= 38 ? cplc.Substring(30, 8) : "";
        }

        /// <summary>
        /// gets the free space
        /// </summary>
        /// <returns></returns>
        public string GetFreeSpace()
        {
            string result;
            // Authenticates to the security domain and sends 80 E0 00 00 with 7 data bytes. On
            // 9000 with at least 8 hex characters, the first 8 are parsed as a 32-bit number and
            // returned as decimal text; 00010000 gives 65536. Otherwise the SAM_FreeMemSpaceError
            // text with the status word is returned. The finally block re-authenticates the applet
            // that was current before.
            var prevAuthenticatedApplet = authenticatedApplet;
            try
            {
                Authenticate(LicenseAppletType.LicAppType_SecurityDomain);

                response = Apdu("80E0000007 4F050000000000", out _sw);

                result = _sw == "9000" & response.Length >= 8
                        ? int.Parse(response.Substring(0, 8), NumberStyles.AllowHexSpecifier).ToString()
                        : string.Format(Messages.Get("SAM_FreeMemSpaceError"), _sw);
            }
            catch (Exception ex)
            {
                throw new Exception("Getting free space error!", ex);
            }
            finally
            {
                if (prevAuthenticatedApplet != authenticatedApplet)
                {
                    Authenticate(prevAuthenticatedApplet);
                }
            }
            return result;
        }

        /// <summary>
        /// shows the free space (called from menu item "Free Space" arisen when the smartcard is replugged
        /// </summary>
        public void ShowFreeSpace()
        {
            // Exceptions from GetFreeSpace propagate, and the box is shown even when Silent is
            // set.
            MessagesGUI.MessageBox(string.Format(Messages.Get("SAM_FreeMemSpaceInfo"), GetFreeSpace()), Messages.Get("SAM_Information"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Gets the key ID list.
        /// </summary>
        /// <returns>List of Key IDs</returns>
        public List<byte> GetKeyIDs()
        {
            // Splits the response into 2-hex-character key IDs, so 0102 gives 1 and 2. Any
            // non-9000 status gives an empty list without an error.
            var result = new List<byte>();

            #region Get the IDs

            try
            {
                apdu = "8030510000";

                response = gpSmartCard.Apdu(apdu, out _sw);
                if (_sw == "9000")
                {
                    for (var i = 0; i < response.Length / 2; i++)
                    {
                        var temp = byte.Parse(response.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier);
                        result.Add(temp);
                    }
                }
            } catch (Exception ex)
            {
                throw new Exception("Getting key IDs error!", ex);
            }

            #endregion

            return result;
        }

        /// <summary>
        /// Retrieves KCV of one Encryption key specified by ID
        /// </summary>
        /// <param name="keyID">ID of the key to get KCV</param>
        /// <returns>KCV of the specified key</returns>
        public string GetKeyKCV(byte keyID)
        {
            // Sends the key ID as one data byte and returns the response hex on 9000. Status 6A83
            // is reported through MessagesGUI as a missing key; any other status returns an empty
            // string.
            var result = "";

            try
            {
                apdu = "8030520001 " + keyID.ToString("X2");

                response = gpSmartCard.Apdu(apdu, out _sw);
                if (_sw == "9000")
                {
                    result = response;
                }
                else if (_sw == "6A83")
                {
                    MessagesGUI.ThrowMessage("SAM_KeyNotFoundError", keyID);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Getting KCV error!", ex);
            }

            return result;
        }

        /// <summary>
        /// Retrieves Encryption key value by ID
        /// </summary>
        /// <param name="keyID">ID of the key to get value</param>
        /// <returns>Value of the specified key</returns>
        public string GetKey(byte keyID)
        {
            // Always throws NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the session value for update.
        /// </summary>
        /// <returns>Session value</returns>
        internal string GetSessionValueForKeyUpdate()
        {
            // Fetches the value that ChangeKey, SetKey and DeleteKey append to their encrypted
            // payloads; each of those calls fetches it again. A non-9000 status returns an empty
            // string, which makes the Substring in DeleteKey throw.
            var result = "";

            #region Get Session value

            try
            {
                apdu = "8040500000";

                response = gpSmartCard.Apdu(apdu, out _sw);

                if (_sw == "9000")
                {
                    result = response;
                }
            } catch (Exception ex)
            {
                throw new Exception("Getting Session value for key updating error!", ex);
            }

            #endregion

            return result;
        }

        /// <summary>
        /// change key by ID
        /// </summary>
        /// <param name="keyID"></param>
        /// <param name="oldKey"></param>
        /// <param name="newKey"></param>
        /// <returns></returns>
        public bool ChangeKey(byte keyID, string oldKey, string newKey)
        {
            // Builds the plaintext: newKey, the first 3 bytes of newKey's check value, the key ID
            // and the session value. It encrypts this with two-key triple DES in ECB mode without
            // padding under oldKey and sends it after the key ID with a fixed Lc of 0x19. With a
            // 16-byte new key and a 4-byte session value the plaintext is 24 bytes (three DES
            // blocks), and 1 + 24 = 25 matches Lc. A plaintext whose length is not a multiple of 8
            // bytes makes the encryptor throw, and the error is wrapped.
            bool result;

            try
            {
                using (var des = new TripleDESCryptoServiceProvider())
                {
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.None;
                    // The IV is set, but ECB mode does not use it.
                    des.IV = StringConvert.HexStringToByteArray("0000000000000000");
                    des.KeySize = 128;
                    des.Key = StringConvert.HexStringToByteArray(newKey);

                    var encryptor = des.CreateEncryptor();
                    // The check value is the encryption of 16 zero bytes. ECB encrypts them as two
                    // identical blocks, and only the first 3 bytes are kept below.
                    var desKCV = encryptor.TransformFinalBlock(StringConvert.HexStringToByteArray(ZeroString), 0, ZeroString.Length / 2);

                    var sessionValue = GetSessionValueForKeyUpdate();
                    var work = newKey + StringConvert.ByteArrayToHexString(desKCV, 0, 3) + keyID.ToString("X2") + sessionValue;

                    des.Key = StringConvert.HexStringToByteArray(oldKey);
                    encryptor = des.CreateEncryptor();
                    var encryptedData = encryptor.TransformFinalBlock(StringConvert.HexStringToByteArray(work), 0, work.Length / 2);
                    apdu = "80405400 19 " + keyID.ToString("X2") + StringConvert.ByteArrayToHexString(encryptedData);
                    response = gpSmartCard.Apdu(apdu, out _sw);
                    if (_sw != "9000")
                    {
                        throw new Exception(string.Format(Messages.Get("SAM_KeyChangeError"), _sw));
                    }
                    result = true;
                }
            } catch (Exception ex)
            {
                throw new Exception("Changing key error!", ex);
            }

            return result;
        }

        /// <summary>
        /// Sets Encryption key into the SAM by ID
        /// </summary>
        /// <param name="keyID">ID of the key</param>
        /// <param name="newKey">New key value</param>
        /// <param name="encKeys">Encryption keys for encrypting</param>
        /// <returns>True or false</returns>
        /// <exception cref="Exception">Error occured while setting key to SAM!</exception>
        public bool SetKey(byte keyID, string newKey, List<Pair<byte, string>> encKeys)
        {
            // Works like ChangeKey, but the plaintext is encrypted under a derived key: the fixed
            // salt XORed with each supplied encryption key value. The command carries the key ID,
            // the 24 encrypted bytes and then one ID byte per encryption key, naming the keys
            // whose values were combined.
            try
            {
                bool ok;

                using (var des = new TripleDESCryptoServiceProvider())
                {
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.None;
                    des.IV = StringConvert.HexStringToByteArray("0000000000000000");
                    des.KeySize = 128;
                    des.Key = StringConvert.HexStringToByteArray(newKey);

                    var encryptor = des.CreateEncryptor();
                    var encKCV = encryptor.TransformFinalBlock(StringConvert.HexStringToByteArray(Sam.ZeroString), 0, ZeroString.Length / 2);

                    var salt = StringConvert.HexStringToByteArray(SaltString);

                    foreach (var pair in encKeys)
                    {
                        // XorKeys leaves the salt unchanged for a key whose byte length differs
                        // from the 16-byte salt, yet that key's ID is still appended to the
                        // command below.
                        XorKeys(salt, StringConvert.HexStringToByteArray(pair.Second));
                    }

                    var sessionValue = GetSessionValueForKeyUpdate();

                    var work = newKey + StringConvert.ByteArrayToHexString(encKCV, 0, 3) + keyID.ToString("X2") + sessionValue;

                    des.Key = salt;
                    encryptor = des.CreateEncryptor();
                    var encryptedData = encryptor.TransformFinalBlock(StringConvert.HexStringToByteArray(work), 0, work.Length / 2);

                    // Lc counts the key ID, 24 encrypted bytes and the trailing IDs. With two
                    // encryption keys it is 25 + 2 = 27 (1B).
                    var numBytes = (byte)(25 + encKeys.Count);

                    apdu = "80405300 " + numBytes.ToString("X2") + keyID.ToString("X2") + StringConvert.ByteArrayToHexString(encryptedData);
                    foreach (var pair in encKeys)
                    {
                        apdu += pair.First.ToString("X2");
                    }

                    response = gpSmartCard.Apdu(apdu, out _sw);

                    if (_sw != "9000")
                    {
                        throw new Exception(string.Format(Messages.Get("SAM_KeySetError"), _sw));
                    }

                    ok = true;
                }

                return ok;
            } catch (Exception ex)
            {
                throw new Exception("Setting key error!", ex);
            }
        }

        /// <summary>
        /// Sets Encryption keys into the SAM by ID
        /// </summary>
        /// <param name="keys">Dictionary of ID/value pairs for new keys to set</param>
        /// <returns>True or false</returns>
        /// <exception cref="Exception">Error occured while setting key to SAM!</exception>
        public bool SetKeys(List<Pair<byte, string>> keys)
        {
            // Sends the pairs unencrypted: one ID byte followed by the key hex. Lc counts 17 bytes
            // per pair, so each key value must be 32 hex characters. Lc is a byte cast, so 16 or
            // more keys wrap; 16 keys give 272, sent as 10.
            try
            {
                var numBytes = (byte)(17 * keys.Count);
                apdu = "80405600 " + numBytes.ToString("X2");

                foreach (var pair in keys)
                {
                    apdu += pair.First.ToString("X2") + pair.Second;
                }

                response = gpSmartCard.Apdu(apdu, out _sw);

                if (_sw != "9000")
                {
                    throw new Exception(string.Format(Messages.Get("SAM_KeyWriteError"), _sw));
                }

                return true;
            }
            catch (Exception ex)
            {
                throw new Exception("Setting multiple keys error!", ex);
            }
        }

        /// <summary>
        /// Deletes Encryption key from the SAM by ID
        /// </summary>
        /// <param name="keyID">ID of the key</param>
        /// <param name="encKeys">Encryption keys for encrypting</param>
        /// <returns>True or false</returns>
        /// <exception cref="Exception">Error occured while deleting key from SAM!</exception>
        public bool DeleteKey(byte keyID, List<Pair<byte, string>> encKeys)
        {
            // Encrypts one 8-byte block under the salt XORed with the encryption keys. It sends
            // the key ID, the block and one ID byte per encryption key.
            try
            {
                bool ok;

                using (var des = new TripleDESCryptoServiceProvider())
                {
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.None;
                    des.IV = StringConvert.HexStringToByteArray("0000000000000000");
                    des.KeySize = 128;

                    var salt = StringConvert.HexStringToByteArray(SaltString);

                    foreach (var pair in encKeys)
                    {
                        XorKeys(salt, StringConvert.HexStringToByteArray(pair.Second));
                    }

                    var sessionValue = GetSessionValueForKeyUpdate();
                    // Plaintext: the first 3 bytes of the session value, key ID 1, session
                    // value. For a 4-byte session value that is 8 bytes, one DES block, which
                    // matches Lc 9 + key count.
                    var work = sessionValue.Substring(0, 6) + keyID.ToString("X2") + sessionValue;

                    des.Key = salt;
                    var encryptor = des.CreateEncryptor();
                    var encryptedData = encryptor.TransformFinalBlock(StringConvert.HexStringToByteArray(work), 0, work.Length / 2);

                    // With two encryption keys Lc is 9 + 2 = 11 (0B): the key ID (1 byte), the
                    // block (8 bytes) and the two IDs.
                    var numBytes = (byte)(9 + encKeys.Count);

                    apdu = "80405500 " + numBytes.ToString("X2") + keyID.ToString("X2") + StringConvert.ByteArrayToHexString(encryptedData);
                    foreach (Pair<byte, string> pair in encKeys)
                    {
                        apdu += pair.First.ToString("X2");
                    }

                    response = gpSmartCard.Apdu(apdu, out _sw);

                    if (_sw != "9000")
                    {
                        throw new Exception(string.Format(Messages.Get("SAM_KeyDeleteError"), _sw));
                    }

                    ok = true;
                }

                return ok;
            }
            catch (Exception ex)
            {
                throw new Exception("Deleting key error!", ex);
            }
        }

        /// <summary>
        /// XORs the specified arrays of keys.
        /// </summary>
        /// <param name="accumulatedKey">The arrays to XOR.</param>
        public static void XorKeys(byte[] accumulatedKey, byte[] addedKey)
        {
            // XORs addedKey into accumulatedKey in place; 0F XOR F0 gives FF. Arrays of different
            // lengths leave accumulatedKey unchanged without an error, so such a key drops out of
            // the combination.
            if (addedKey.Length != accumulatedKey.Length)
            {
                return;
            }

            for (var i = 0; i < addedKey.Length; ++i)
            {
                accumulatedKey[i] ^= addedKey[i];
            }
        }

        /// <summary>
        /// Computes the KCV for the input key.
        /// </summary>
        /// <param name="key">Key, for which KVC have to be computed</param>
        /// <returns>KCV for the input key</returns>
        public static string ComputeKCV(string key)
        {
            // Computes the check value on the host with the same steps as ChangeKey and SetKey:
            // two-key triple DES in ECB mode over 16 zero bytes, returning the first 6 hex
            // characters (3 bytes). The key must be a 16-byte hex string to fit the 128-bit key
            // size.
            string result;

            using (var des = new TripleDESCryptoServiceProvider())
            {
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.None;
                des.IV = HexCoder.FromHexToByte("0000000000000000");
                des.KeySize = 128;
                des.Key = HexCoder.FromHexToByte(key);

                var encKCV = des.CreateEncryptor();
                var tmp = encKCV.TransformFinalBlock(HexCoder.FromHexToByte(ZeroString), 0, ZeroString.Length / 2);
                result = HexCoder.FromByteToHex(tmp).Substring(0, 6);
            }

            return result;
        }

        /// <summary>
        /// Re-encrypts data with the new keys
        /// </summary>
        /// <param name="src">Source data to be encrypted</param>
        /// <param name="decKeys">Decryption keys</param>
        /// <param name="encKeys">Encryption keys</param>
        /// <returns>Encrypted data</returns>
        /// <exception cref="Exception">Error occured while reencryption data in SAM!</exception>
        public string ReEncryptData(string src, List<byte> decKeys, List<byte> encKeys)
        {
            // Uses client 0x7F02 on the card as a scratch slot and adds it if missing. It writes
            // src as that client's private exponent through PutData, with decKeys as the owner key
            // IDs. It then reads the exponent back through GetPrivateKey with encKeys, so the
            // value written with decKeys is returned for encKeys. PutData sends the owner and key
            // IDs only on applet version 1.1.2.1.
            string result;
            try
            {
                var client = new Client(0x7F02, Instance);

                if (!GetClientIDs().Contains(0x7F02))
                {
                    if (!client.AddToSam(false))
                    {
                        MessagesGUI.ThrowMessage("ErrorAddClientToSam");
                    }
                }

                // write private key exponent
                if (!PutData(AppletDataType.ClientPrivateKeyExponent, src, 0x7F02, decKeys))
                {
                    MessagesGUI.ThrowMessage("ErrorSetClientPrivateKeyExponent");
                }

                // An empty string means the read-back did not get status 9000; it is returned
                // without an error.
                result = client.GetPrivateKey(encKeys);
            } catch (Exception ex)
            {
                throw new Exception("Re-encrypting data error!", ex);
            }

            return result;
        }

        #region New features added new applet

        /// <summary>
        /// SAM. get current licenseState signature (LSS)
        /// </summary>
        /// <param name="token">8 bytes / 16 chars</param>
        /// <param name="branchId"></param>
        /// <returns></returns>
        public string GetLicenseStateSignature(string token, short branchId)
        {
            // Requires a 16-character token (8 bytes) and returns an empty string otherwise. Sends
            // the token and the branch ID, reads a signature length, then fetches the signature in
            // 255-byte pieces with P1 71. A failing status on the first read, on any piece, or on
            // the last read gives an empty string.
            if (token.Length != 16) return "";

            var result = "";

            try
            {
                // Lc 0A covers the token (8 bytes) plus the branch ID (2 bytes).
                apdu = "803070000A " + token + branchId.ToString("X4");
                response = Instance.Apdu(apdu, out _sw);
                if (_sw == "9000")
                {
                    short size = short.Parse(response, NumberStyles.AllowHexSpecifier);
                    result = "";
                    short i = 0;
                    for (; i < size / 255; i++)
                    {
                        apdu = "8030710004 " + ((short)(255 * i)).ToString("X4") + ((short)(255)).ToString("X4");
                        result += Instance.Apdu(apdu, out _sw);
                        if (_sw != "9000")
                        {
                            result = "";
                            size = 0;
                            break;
                        }
                    }

                    if (size % 255 > 0)
                    {
                        apdu = "8030710004 " + ((short)(255 * i)).ToString("X4") + ((short)(size % 255)).ToString("X4");
                        result += Instance.Apdu(apdu, out _sw);
                    }
                    if (_sw != "9000")
                    {
                        result = "";
                    }
                }

            }
            catch (Exception ex)
            {
                throw new Exception("Getting License State signature error!", ex);
            }

            return result;
        }

        /// <summary>
        /// This is used in installer to check whether there is card in the specified reader.
        /// </summary>
        /// <param name="readerName"></param>
        /// <returns></returns>
        public bool IsCardInserted(string readerName)
        {
            // Opens the reader only to ask whether a card is present, then closes it again; the
            // card is not powered on. A null or empty name, or a reader that will not open, gives
            // false.
            bool result = false;

            if (!string.IsNullOrEmpty(readerName) && gpSmartCard.ReaderOpen(readerName))
            {
                result = gpSmartCard.IsCardInserted();
                gpSmartCard.ReaderClose();
            }

            return result;
        }
        #endregion New features added new applet

        #region Internal Members

        /// <summary>
        /// Sets progress indication option for SAM commands that might run for a long time.
        /// </summary>
        /// <param name="aProgress">ProgressBar to use while command is executed.</param>
        public void SetProgressIndication(ProgressIndication aProgress)
        {
            // Progress is shown only when this object is set and the ProgressIndication flag is
            // true.
            progress = aProgress;
        }

        #region Internal Classes

        /// <summary>
        /// Product.
        /// </summary>
        [Serializable]
        public class Product
        {
            /// <summary>
            /// ProdID.
            /// </summary>
            public short ProdID;

            /// <summary>
            /// Product's key modulus
            /// </summary>
            public string KeyModulus;

            /// <summary>
            /// Product's public key exponent
            /// </summary>
            public string PublicKeyExponent;

            /// <summary>
            /// The Sam whose Apdu carries this product's commands. Those commands therefore reach
            /// whichever applet that Sam currently has selected.
            /// </summary>
            private readonly Sam _instance;

            /// <summary>
            /// _features.
            /// </summary>
            public readonly List<ProductFeature> Features;

            /// <summary>
            /// Per-object scratch status, response and command, like Sam's own; each call
            /// overwrites them.
            /// </summary>
            private string _sw;
            private string response;
            private string apdu;
            
            /// <summary>
            /// Initializes a new instance of the <see cref="Product"/> class.
            /// </summary>
            /// <param name="prodID">The Product ID.</param>
            public Product(short prodID, Sam sam)
            {
                ProdID = prodID;
                Features = new List<ProductFeature>();
                _instance = sam;
            }

            /// <summary>
            /// Populates object from Sam.
            /// </summary>
            /// <param name="retrieveData">if set to <c>true</c> [data get from Sam].</param>
            public bool PopulateFromSam(bool retrieveData)
            {
                // Features are read on every call, while the key values are read only when
                // retrieveData is true. The result reports only that key read, and is true when
                // the read is skipped.
                var result = !retrieveData || RetrieveProduct();
                RetrieveFeatures();
                return result;
            }

            /// <summary>
            /// Adds Product to Sam.
            /// </summary>
            /// <param name="retrieveData">true--> get from Sam</param>
            /// <returns>True or false</returns>
            public bool AddToSam(bool retrieveData)
            {
                // Sends the product ID as two data bytes. On 9000, retrieveData additionally
                // requires the key modulus and exponent to be readable. Any other status returns
                // false.
                try
                {
                    apdu = "8040010002 " + ProdID.ToString("X4");
                    _instance.Apdu(apdu, out _sw);
                    if (_sw == "9000")
                    {
                        return !retrieveData || RetrieveProduct();
                    }
                } catch (Exception ex)
                {
                    throw new Exception(Messages.Get("ErrorAddProduct") + ProdID, ex);
                }
                return false;
            }

            /// <summary>
            /// Adds Product to Sam.
            /// </summary>
            /// <param name="retrieveData">if set to <c>true</c> [data get from Sam].</param>
            /// <param name="dateMark">Date of transaction, represent in UNIX timestamp format</param>
            /// <param name="clientID">ID of the client</param>
            /// <param name="branchID">Branch ID</param>
            /// <param name="branchLevel">Branch Level</param>
            /// <param name="invalidDateMark">Is datemark invalid</param>
            /// <returns>True or false</returns>
            public bool AddToSam(bool retrieveData, int dateMark, short clientID, short branchID, byte branchLevel, out bool invalidDateMark)
            {
                try
                {
                    var appletVersion = _instance.GetAppletVersion(LicenseAppletType.LicAppType_Cert);
                    if (appletVersion.Equals("1.1.2.1"))
                    {
                        apdu = "804001000B " + ProdID.ToString("X4") + dateMark.ToString("X8") + clientID.ToString("X4") + branchID.ToString("X4") + branchLevel.ToString("X2");
                    }
                    else
                    {
                        apdu = "8040010008 " + ProdID.ToString("X4") + dateMark.ToString("X8") + clientID.ToString("X4");
                    }
                    
                    _instance.Apdu(apdu, out _sw);
                    invalidDateMark = (_sw == "6A80");
                    if (_sw == "9000")
                    {
                        return !retrieveData || RetrieveProduct();
                    }
                } catch (Exception ex)
                {
                    throw new Exception(Messages.Get("ErrorAddProduct") + ProdID, ex);
                }
                return false;
            }

            /// <summary>
            /// Removes Product from Sam.
            /// </summary>
            /// <returns>True or false</returns>
            public bool RemoveFromSam()
            {
                // Status 9000 returns true and any other status false. Exceptions are wrapped with
                // the product ID appended to the message.
                try
                {
                    apdu = "8040020002 " + ProdID.ToString("X4");
                    _instance.Apdu(apdu, out _sw);
                    if (_sw == "9000")
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(Messages.Get("ErrorRemoveProduct") + ProdID, ex);
                }
                return false;
            }

            /// <summary>
            /// Adds Product Features to Sam.
            /// </summary>
            /// <param name="productFeatures">Product features</param>
            /// <returns>True or false</returns>
            /// <exception cref="Exception">Error adding Product Features to Sam!</exception>
            public bool AddFeatureToSam(List<ProductFeature> productFeatures)
            {
                // An empty list succeeds without sending a command. The layout depends on the
                // Sam's current applet. Storage sends the product ID plus 4 bytes per feature (ID
                // and remaining counter). Cert sends 8 bytes per feature (ID, max counter,
                // ExpDate) with no product ID. Any other current applet returns false without
                // sending.
                if (productFeatures.Count < 1)
                {
                    return true;
                }

                try
                {
                    apdu = "";
                    
                    short blockCounter = 0;
                    switch (_instance.AuthenticatedApplet)
                    {
                        case LicenseAppletType.LicAppType_Storage:
                            foreach (var feature in productFeatures)
                            {
                                apdu += feature.FeatureID.ToString("X4") + feature.CounterRemain.ToString("X4");

                                blockCounter++;
                                // Storage batch: 2 bytes of product ID plus 4 bytes per feature. A
                                // batch goes out once 2 + its bytes + 4 exceeds 255. That happens
                                // at 63 features (2 + 252 + 4 = 258), sent with Lc 2 + 4 * 63 =
                                // 254 (FE).
                                if (2 + apdu.Length / 2 + 4 > 255)
                                {
                                    byte block = (byte)(2 + 4 * blockCounter);
                                    apdu = "80401100" + block.ToString("X2") + ProdID.ToString("X4") + apdu;
                                    _instance.Apdu(apdu, out _sw);

                                    apdu = "";
                                    blockCounter = 0;

                                    // A failed batch ends the loop with the counter already reset,
                                    // so the trailing send is skipped and the check below returns
                                    // false.
                                    if (_sw != "9000")
                                    {
                                        break;
                                    }
                                }
                            }

                            if (blockCounter > 0)
                            {
                                byte block = (byte)(2 + 4 * blockCounter);
                                apdu = "80401100" + block.ToString("X2") + ProdID.ToString("X4") + apdu;
                                _instance.Apdu(apdu, out _sw);
                            }

                            if (_sw == "9000")
                            {
                                return true;
                            }
                            break;


                        case LicenseAppletType.LicAppType_Cert:
                            foreach (var feature in productFeatures)
                            {
                                apdu += feature.FeatureID.ToString("X4") + feature.MaxCounter.ToString("X4") + feature.ExpDate;

                                blockCounter++;
                                // The Cert batch follows the same 31-feature, Lc F8 rule as
                                // UpdateMasterLicense, with P1 11 and P2 00.
                                if (apdu.Length / 2 + 8 > 255)
                                {
                                    byte block = (byte)(8 * blockCounter);
                                    apdu = "80401100" + block.ToString("X2") + apdu;
                                    _instance.Apdu(apdu, out _sw);

                                    apdu = "";
                                    blockCounter = 0;
                                    if (_sw != "9000") break;
                                }
                            }

                            if (blockCounter > 0)
                            {
                                byte block = (byte)(8 * blockCounter);
                                apdu = "80401100" + block.ToString("X2") + apdu;
                                _instance.Apdu(apdu, out _sw);
                            }

                            if (_sw == "9000")
                            {
                                return true;
                            }
                            break;
                    }
                } catch (Exception ex)
                {
                    throw new Exception("Adding Product Features error!", ex);
                }

                return false;
            }

            /// <summary>
            /// Removes Product Features from Sam.
            /// </summary>
            /// <param name="productFeatures">Product features</param>
            /// <returns>True or false</returns>
            /// <exception cref="Exception">Error removing Product Features from Sam!</exception>
            public bool RemoveFeatureFromSam(List<ProductFeature> productFeatures)
            {
                // Sends feature IDs (2 bytes each) after the product ID, with P1 12. The batch
                // limit is compared with the hex string length, so a batch is sent after 63 IDs (2
                // + 252 + 2 = 256 > 255), with Lc 2 + 2 * 63 = 128 (80).
                if (productFeatures.Count < 1)
                {
                    return true;
                }

                try
                {
                    apdu = "";

                    short blockCounter = 0;
                    foreach (var feature in productFeatures)
                    {
                        apdu += feature.FeatureID.ToString("X4");

                        blockCounter++;
                        if (2 + apdu.Length + 2 > 255)
                        {
                            byte block = (byte)(2 + 2 * blockCounter);
                            apdu = "80401200" + block.ToString("X2") + ProdID.ToString("X4") + apdu;
                            _instance.Apdu(apdu, out _sw);

                            if (_sw != "9000") break;
                            apdu = "";
                            blockCounter = 0;
                        }
                    }

                    if (blockCounter > 0)
                    {
                        byte block = (byte)(2 + 2 * blockCounter);
                        apdu = "80401200" + block.ToString("X2") + ProdID.ToString("X4") + apdu;
                        _instance.Apdu(apdu, out _sw);
                    }

                    if (_sw == "9000")
                    {
                        return true;
                    }
                } catch (Exception ex)
                {
                    throw new Exception("Removing Product Features error!", ex);
                }

                return false;
            }

            /// <summary>
            /// Update Product Features on Sam.
            /// </summary>
            /// <param name="productFeatures">Product features</param>
            /// <returns>True or false</returns>
            /// <exception cref="Exception">Error updating Product Features on Sam!</exception>
            public bool UpdateFeatureOnSam(List<ProductFeature> productFeatures)
            {
                // Same framing as the Storage path of AddFeatureToSam with P1 13, sending the ID
                // and remaining counter for each feature. The limit is again compared with the hex
                // string length, so a batch goes out after 32 features (2 + 256 + 4 = 262 > 255),
                // with Lc 2 + 4 * 32 = 130 (82).
                if (productFeatures.Count < 1)
                {
                    return true;
                }

                try
                {
                    apdu = "";

                    short blockCounter = 0;
                    foreach (var feature in productFeatures)
                    {
                        apdu += feature.FeatureID.ToString("X4") + feature.CounterRemain.ToString("X4");

                        blockCounter++;
                        if (2 + apdu.Length + 4 > 255)
                        {
                            byte block = (byte)(2 + 4 * blockCounter);
                            apdu = "80401300" + block.ToString("X2") + ProdID.ToString("X4") + apdu;
                            _instance.Apdu(apdu, out _sw);

                            if (_sw != "9000") break;
                            apdu = "";
                            blockCounter = 0;
                        }
                    }

                    if (blockCounter > 0)
                    {
                        byte block = (byte)(2 + 4 * blockCounter);
                        apdu = "80401300" + block.ToString("X2") + ProdID.ToString("X4") + apdu;
                        _instance.Apdu(apdu, out _sw);
                    }

                    if (_sw == "9000")
                    {
                        return true;
                    }
                } catch (Exception ex)
                {
                    throw new Exception("Updating Product Features error!", ex);
                }

                return false;
            }

            /// <summary>
            /// Generates the Product key pair.
            /// </summary>
            /// <returns>True or false</returns>
            /// <exception cref="Exception">Error generating Product pair!</exception>
            public bool GenerateKeyPair()
            {
                // Asks the card to generate a key pair for this product ID; 9000 gives true and
                // any other status false. The new public values are not read back here;
                // PopulateFromSam(true) does that.
                try
                {
                    apdu = "8040030002 " + ProdID.ToString("X4");

                    _instance.Apdu(apdu, out _sw);

                    if (_sw == "9000")
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Generating Product key pair error!", ex);
                }

                return false;
            }

            /// <summary>
            /// Acquires the end entity license for the client and CPLC.
            /// </summary>
            /// <param name="aClient"></param>
            /// <param name="aCplc"></param>
            /// <returns></returns>
            public EndEntityLicense AquireEndEntityLicense(Client aClient, string aCplc, Sam samInstance=null)
            {
                // Returns null when the product has no features or the CPLC is empty. Otherwise it
                // fetches the client's key certificate for this product, then sends the header,
                // the features in batches with P2 21 and the trigger, and reads the signature
                // length and pieces. A failing status is reported through MessagesGUI with a
                // status description, and every exception is wrapped. The recorded date mark is
                // the current time in Unix seconds, not a value from the card.
                if ((Features.Count == 0) || (aCplc.Length == 0))
                {
                    return null;
                }

                var result = new EndEntityLicense { Product = this, Client = aClient, Cplc = aCplc };

                // When samInstance is given, it replaces the Sam this product was created with for
                // all commands in this method.
                var instance = samInstance ?? _instance;
                result.DateMarks.Add(Util.ConvertToUnixTimestamp(DateTime.Now));

                try
                {
                    var signature = "";

                    // The CPLC arrives as text and is converted through StringToByteArray to hex
                    // here. AquireMasterLicense instead sends aCplc as it stands.
                    var cplc = StringConvert.ByteArrayToHexString(StringConvert.StringToByteArray(aCplc));

                    // identity cert (sign(ClientID + idLength + id + modulLength + modul + exponent_len + exponent)
                    result.ClientKeyCert = aClient.GetPublicKeyCertificate(ProdID, instance);

                    // The certificate wraps aClient's KeyModulus and PublicKeyExponent, so the
                    // client must have been filled with PopulateFromSam(true) first. Null values
                    // throw and are wrapped.
                    if (result.ClientKeyCert == null)
                    {
                        throw new Exception(Messages.Get("SAM_CreateCertificateClientKeyError"));
                    }

                    // ClientID + ProdID + CPLC
                    apdu = aClient.ClientID.ToString("X4") + ProdID.ToString("X4") + cplc;
                    // Header data is the client ID (2 bytes), the product ID (2 bytes) and the hex
                    // CPLC. Lc counts them in bytes.
                    apdu = "80403011" + ((apdu.Length / 2).ToString("X2")) + apdu;

                    instance.Apdu(apdu, out _sw);
                    if (_sw != "9000")
                    {
                        MessagesGUI.ThrowMessage("SAM_CreateLicenseError1", Sam.GetSwDescription(_sw));
                    }

                    apdu = "";
                    short blockCounter = 0;
                    foreach (var feature in Features)
                    {
                        apdu += feature.FeatureID.ToString("X4") + feature.MaxCounter.ToString("X4") + feature.ExpDate;

                        blockCounter++;
                        // Same 8-bytes-per-feature rule as UpdateMasterLicense: a batch goes out
                        // after 31 features with Lc F8.
                        if (apdu.Length / 2 + 8 > 255)
                        {
                            var block = (byte)(8 * blockCounter);
                            apdu = "80403021" + block.ToString("X2") + apdu;
                            instance.Apdu(apdu, out _sw);

                            apdu = "";
                            blockCounter = 0;

                            if (_sw != "9000")
                            {
                                break;
                            }
                        }
                    }

                    if (blockCounter > 0)
                    {
                        var block = (byte)(8 * blockCounter);
                        apdu = "80403021" + block.ToString("X2") + apdu;
                        instance.Apdu(apdu, out _sw);
                    }

                    if (_sw != "9000")
                    {
                        MessagesGUI.ThrowMessage("SAM_CreateLicenseError2", Sam.GetSwDescription(_sw));
                    }

                    // Trigger sign
                    apdu = "8040300300";
                    instance.Apdu(apdu, out _sw);
                    if (_sw != "9000")
                    {
                        MessagesGUI.ThrowMessage("SAM_CreateLicenseError3", Sam.GetSwDescription(_sw));
                    }

                    apdu = "8030310000";
                    response = instance.Apdu(apdu, out _sw);
                    if (_sw != "9000")
                    {
                        MessagesGUI.ThrowMessage("SAM_CreateLicenseError4", Sam.GetSwDescription(_sw));
                    }
                    // The signature length is in hex. Pieces are fetched 255 bytes at a time with
                    // offset and length fields, as in GetEndEntityLicense, but a failing piece is
                    // reported instead of clearing the result.
                    short size = short.Parse(response, NumberStyles.AllowHexSpecifier);
                    short j = 0;
                    for (; j < size / 255; j++)
                    {
                        apdu = "8030320004 " + ((short)(255 * j)).ToString("X4") + ((short)(255)).ToString("X4");
                        signature += instance.Apdu(apdu, out _sw);
                        if (_sw != "9000")
                        {
                            MessagesGUI.ThrowMessage("SAM_CreateLicenseError5", Sam.GetSwDescription(_sw));
                        }
                    }
                    if (size % 255 > 0)
                    {
                        apdu = "8030320004 " + ((short)(255 * j)).ToString("X4") + ((short)(size % 255)).ToString("X4");
                        signature += instance.Apdu(apdu, out _sw);
                        if (_sw != "9000")
                        {
                            MessagesGUI.ThrowMessage("SAM_CreateLicenseError5", Sam.GetSwDescription(_sw));
                        }
                    }

                    result.Signature = signature;
                } catch (Exception ex)
                {
                    throw new Exception("Acquiring End-Entity License error!", ex);
                }

                return result;
            }

            /// <summary>
            /// Acquires the master license for the client, CPLC and token.
            /// </summary>
            /// <param name="aClient"></param>
            /// <param name="aCplc"></param>
            /// <returns></returns>
            public MasterLicense AquireMasterLicense(Client aClient, string aCplc, string aToken, Sam samInstance)
            {
                // Works like AquireEndEntityLicense with a token. Returns null when the features,
                // CPLC or token are empty. Sends the header with P2 12 and the features with P2
                // 22, and records no date mark. The header layout matches UpdateMasterLicense:
                // client ID, branch ID, branch level, product ID, the token padded to 8 bytes,
                // then the CPLC.
                if ((Features.Count == 0) || (aCplc.Length == 0) || (aToken.Length == 0))
                {
                    return null;
                }

                var result = new MasterLicense { Product = this, Client = aClient, Cplc = aCplc, Token = aToken };

                try
                {
                    var signature = "";

                    var cplc = aCplc;

                    // identity cert (sign(ClientID + idLength + id + modulLength + modul + exponent_len + exponent)
                    var instance = samInstance ?? _instance;
                    result.ClientKeyCert = aClient.GetPublicKeyCertificate(ProdID, instance);

                    if (result.ClientKeyCert == null)
                    {
                        throw new Exception(Messages.Get("SAM_CreateCertificateClientKeyError"));
                    }

                    // ClientID + BranchID + BranchLevel + ProdID + Token + CPLC
                    apdu = aClient.ClientID.ToString("X4")
                           + aClient.BranchID.ToString("X4")
                           + aClient.BranchLevel.ToString("X2")
                           + ProdID.ToString("X4")
                           + aToken.PadRight(16, '0')
                           + cplc;
                    apdu = "80403012" + ((apdu.Length / 2).ToString("X2")) + apdu;

                    
                    instance.Apdu(apdu, out _sw);
                    if (_sw != "9000")
                    {
                        MessagesGUI.ThrowMessage("SAM_CreateLicenseError1", Sam.GetSwDescription(_sw));
                    }

                    apdu = "";
                    short blockCounter = 0;
                    foreach (var feature in Features)
                    {
                        apdu += feature.FeatureID.ToString("X4") + feature.MaxCounter.ToString("X4") + feature.ExpDate;

                        blockCounter++;
                        if (apdu.Length / 2 + 8 > 255)
                        {
                            byte block = (byte)(8 * blockCounter);
                            apdu = "80403022" + block.ToString("X2") + apdu;
                            instance.Apdu(apdu, out _sw);
                            
                            apdu = "";
                            blockCounter = 0;

                            if (_sw != "9000")
                            {
                                break;
                            }
                        }
                    }

                    if (blockCounter > 0)
                    {
                        byte block = (byte)(8 * blockCounter);
                        apdu = "80403022" + block.ToString("X2") + apdu;
                        instance.Apdu(apdu, out _sw);
                    }

                    if (_sw != "9000")
                    {
                        MessagesGUI.ThrowMessage("SAM_CreateLicenseError2", Sam.GetSwDescription(_sw));
                    }

                    // Trigger sign
                    apdu = "8040300300";
                    instance.Apdu(apdu, out _sw);
                    if (_sw != "9000")
                    {
                        MessagesGUI.ThrowMessage("SAM_CreateLicenseError3", Sam.GetSwDescription(_sw));
                    }

                    apdu = "8030310000";
                    response = instance.Apdu(apdu, out _sw);
                    if (_sw != "9000")
                    {
                        MessagesGUI.ThrowMessage("SAM_CreateLicenseError4", Sam.GetSwDescription(_sw));
                    }
                    short size = short.Parse(response, NumberStyles.AllowHexSpecifier);
                    short j = 0;
                    for (; j < size / 255; j++)
                    {
                        apdu = "8030320004 " + ((short)(255 * j)).ToString("X4") + ((short)(255)).ToString("X4");
                        signature += instance.Apdu(apdu, out _sw);
                        if (_sw != "9000")
                        {
                            MessagesGUI.ThrowMessage("SAM_CreateLicenseError5", Sam.GetSwDescription(_sw));
                        }
                    }
                    if (size % 255 > 0)
                    {
                        apdu = "8030320004 " + ((short)(255 * j)).ToString("X4") + ((short)(size % 255)).ToString("X4");
                        signature += instance.Apdu(apdu, out _sw);
                        if (_sw != "9000")
                        {
                            MessagesGUI.ThrowMessage("SAM_CreateLicenseError5", Sam.GetSwDescription(_sw));
                        }
                    }
                    
                    result.Signature = signature;
                } catch (Exception ex)
                {
                    throw new Exception("Acquiring Master License error!", ex);
                }

                return result;
            }

            /// <summary>
            /// Retrieves the product from the SAM.
            /// </summary>
            /// <returns>True or false</returns>
            private bool RetrieveProduct()
            {
                // Clears both key fields, then reads each one as a hex length followed by 255-byte
                // pieces. P1 0A and 0B are used for the modulus and 0C and 0D for the exponent,
                // with the product ID in each piece request. Returns true only when both values
                // came back non-empty. A non-9000 length read leaves that value empty.
                KeyModulus = "";
                PublicKeyExponent = "";

                #region Get key modulus

                try
                {
                    apdu = "80300A0002 " + ProdID.ToString("X4");

                    response = _instance.Apdu(apdu, out _sw);
                    if (_sw == "9000" && response.Length > 0)
                    {
                        short size = short.Parse(response, NumberStyles.AllowHexSpecifier);

                        string keyModulus = "";
                        short i = 0;
                        for (; i < size / 255; i++)
                        {
                            // For a 256-byte modulus (length 0100), the loop reads 255 bytes at
                            // offset 0, and the remainder read fetches 1 byte at offset 00FF.
                            apdu = "80300B0006 " + ProdID.ToString("X4") + ((short)(255 * i)).ToString("X4") + ((short)(255)).ToString("X4");
                            keyModulus += _instance.Apdu(apdu, out _sw);
                        }

                        if (size % 255 > 0)
                        {
                            apdu = "80300B0006 " + ProdID.ToString("X4") + ((short)(255 * i)).ToString("X4") + ((short)(size % 255)).ToString("X4");
                            keyModulus += _instance.Apdu(apdu, out _sw);
                        }

                        KeyModulus = keyModulus;
                    }
                } catch (Exception ex)
                {
                    throw new Exception(string.Format(Messages.Get("RetrievingProduct"), ProdID), ex);
                }

                #endregion

                #region Get public key exponent

                try
                {
                    apdu = "80300C0002 " + ProdID.ToString("X4");

                    response = _instance.Apdu(apdu, out _sw);

                    if (_sw == "9000" && response.Length > 0)
                    {
                        short size = short.Parse(response, NumberStyles.AllowHexSpecifier);

                        string pubKeyExponent = "";
                        short i = 0;
                        for (; i < size / 255; i++)
                        {
                            apdu = "80300D0006 " + ProdID.ToString("X4") + ((short)(255 * i)).ToString("X4") + ((short)(255)).ToString("X4");
                            pubKeyExponent += _instance.Apdu(apdu, out _sw);
                        }

                        if (size % 255 > 0)
                        {
                            apdu = "80300D0006 " + ProdID.ToString("X4") + ((short)(255 * i)).ToString("X4") + ((short)(size % 255)).ToString("X4");
                            pubKeyExponent += _instance.Apdu(apdu, out _sw);
                        }

                        PublicKeyExponent = pubKeyExponent;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format(Messages.Get("RetrievingProduct"), ProdID), ex);
                }

                #endregion

                return (KeyModulus.Length > 0 && PublicKeyExponent.Length > 0);
            }

            /// <summary>
            /// Retrieves the Feature IDs from the SAM.
            /// </summary>
            /// <returns>Feature IDs List</returns>
            private List<short> RetrieveFeatureIDs()
            {
                // Same 4-hex-character split and 6A83-as-empty rule as GetProductIDs, applied to
                // the features of this product.
                var result = new List<short>();

                try
                {
                    apdu = "8030110002 " + ProdID.ToString("X4");

                    response = _instance.Apdu(apdu, out _sw);
                    if (_sw == "9000")
                    {
                        for (var i = 0; i < response.Length / 4; i++)
                        {
                            var featureID = short.Parse(response.Substring(i * 4, 4), NumberStyles.AllowHexSpecifier);
                            result.Add(featureID);
                        }
                    }
                    else if (_sw != "6A83")
                    {
                        MessagesGUI.ThrowMessage("SAM_GettingFeatureIDError", _sw);
                    }

                } catch (Exception ex)
                {
                    throw new Exception("Retrieving Feature IDs for Product " + ProdID, ex);
                }

                return result;
            }

            /// <summary>
            /// Retrieves the Feature from the SAM.
            /// </summary>
            /// <param name="featureID">ProductFeature ID</param>
            /// <returns>ProductFeature</returns>
            private ProductFeature RetrieveFeature(short featureID)
            {
                // The response layout depends on the Sam's current applet. Storage gives the
                // remaining counter and the history (2 bytes each). Master gives the remaining
                // counter and a 4-byte ExpDate kept as 8 hex characters. Cert gives the max
                // counter and ExpDate. Any other applet, or a failing status, sets the result to
                // null and reports through MessagesGUI.
                var result = new ProductFeature { FeatureID = featureID, MaxCounter = 0, ExpDate = "" };

                try
                {
                    apdu = "8030120004 " + ProdID.ToString("X4") + featureID.ToString("X4");

                    response = _instance.Apdu(apdu, out _sw);
                    if (_sw == "9000")
                    {
                        switch (_instance.AuthenticatedApplet)
                        {
                            case LicenseAppletType.LicAppType_Storage:
                                // For Storage, ExpDate stays empty. MaxCounter reads the same
                                // value as CounterRemain because both properties share one field.
                                result.CounterRemain = short.Parse(response.Substring(0, 4), NumberStyles.AllowHexSpecifier);
                                result.CounterHistory = short.Parse(response.Substring(4, 4), NumberStyles.AllowHexSpecifier);
                                break;

                            case LicenseAppletType.LicAppType_Master:
                                result.CounterRemain = short.Parse(response.Substring(0, 4), NumberStyles.AllowHexSpecifier);
                                // ExpDate keeps the 8 hex characters that follow the counter, the
                                // form the feature batches send as they stand.
                                result.ExpDate = response.Substring(4, 8);
                                break;

                            case LicenseAppletType.LicAppType_Cert:
                                result.MaxCounter = short.Parse(response.Substring(0, 4), NumberStyles.AllowHexSpecifier);
                                result.ExpDate = response.Substring(4, 8);
                                break;

                            default:
                                result = null;
                                MessagesGUI.ThrowMessage("SAM_GettingFeatureError1", ProdID, featureID);
                                break;
                        }
                    }
                    else
                    {
                        result = null;
                        MessagesGUI.ThrowMessage("SAM_GettingFeatureError2", ProdID, featureID, _sw);
                    }
                } catch (Exception ex)
                {
                    throw new Exception("Retrieving product Feature error!", ex);
                }

                return result;
            }

            /// <summary>
            /// Retrieves Features of the product from the SAM
            /// </summary>
            private void RetrieveFeatures()
            {
                // Features is cleared before reading, so a failure part-way leaves only the
                // features read so far. Null results from RetrieveFeature are skipped.
                var featureIDs = RetrieveFeatureIDs();

                Features.Clear();
                ProductFeature productFeature;
                foreach (var featureID in featureIDs)
                {
                    productFeature = RetrieveFeature(featureID);
                    if (productFeature != null)
                    {
                        Features.Add(productFeature);
                    }
                }
            }

            /// <summary>
            /// Retrieves Product's private key from the Sam.
            /// </summary>
            public string GetPrivateKey(List<byte> encKeyIds)
            {
                // Sends the product ID and one byte per encryption key ID, so Lc is 2 + count (04
                // for two keys). The result is read as a hex length and then 255-byte pieces with
                // P1 0F; the piece requests carry no product ID. Returns an empty string when the
                // first status is not 9000.
                var result = "";

                try
                {
                    var numBytes = (byte)(2 + encKeyIds.Count);
                    apdu = "80300E00 " + numBytes.ToString("X2") + ProdID.ToString("X4");
                    foreach (var keyID in encKeyIds)
                    {
                        apdu += keyID.ToString("X2");
                    }

                    response = _instance.Apdu(apdu, out _sw);

                    if (_sw == "9000" && response.Length > 0)
                    {
                        short size = short.Parse(response, NumberStyles.AllowHexSpecifier);

                        string privateKeyExponent = "";
                        short i = 0;
                        for (; i < size / 255; i++)
                        {
                            apdu = "80300F0004 " + ((short)(255 * i)).ToString("X4") + ((short)(255)).ToString("X4");
                            privateKeyExponent += _instance.Apdu(apdu, out _sw);
                        }

                        if (size % 255 > 0)
                        {
                            apdu = "80300F0004 " + ((short)(255 * i)).ToString("X4") + ((short)(size % 255)).ToString("X4");
                            privateKeyExponent += _instance.Apdu(apdu, out _sw);
                        }

                        result = privateKeyExponent;
                    }
                } catch (Exception ex)
                {
                    throw new Exception("Retrieving Product's private key error!", ex);
                }

                return result;
            }
        }

        /// <summary>
        /// Represents Product Features. 
        /// </summary>
        [Serializable]
        public class ProductFeature
        {
            /// <summary>
            /// Product's feature ID
            /// </summary>            
            public short FeatureID;

            /// <summary>
            /// Product's feature counter value
            /// </summary>
            private short counter1;

            /// <summary>
            /// Remain counter value for Storage licence case.
            /// </summary>
            public short CounterRemain
            {
                // CounterRemain and MaxCounter are two names for one stored value: setting
                // MaxCounter = 5 makes CounterRemain read 5. Which meaning applies depends on the
                // applet the feature came from (see RetrieveFeature).
                get { return counter1; }
                set { counter1 = value; }
            }

            /// <summary>
            /// Counter value for Master and End-Entity licence cases.
            /// </summary>
            public short MaxCounter
            {
                get { return counter1; }
                set { counter1 = value; }
            }

            /// <summary>
            /// Counter history for Storage licence case.
            /// </summary>
            public short CounterHistory { get; set; }

            /// <summary>
            /// Expiration date value for Master and End-Entity licence cases.
            /// </summary>
            public string ExpDate;
        }

        /// <summary>
        /// Represents the client
        /// </summary>
        [Serializable]
        public class Client
        {
            /// <summary>
            /// Client ID
            /// </summary>            
            public short ClientID;

            /// <summary>
            /// Branch ID
            /// </summary>            
            public short BranchID;

            /// <summary>
            /// Branch Level
            /// </summary>
            public byte BranchLevel;

            /// <summary>
            /// Client's key modulus
            /// </summary>
            public string KeyModulus;

            /// <summary>
            /// Client's public key exponent
            /// </summary>
            public string PublicKeyExponent;

            /// <summary>
            /// The Sam whose Apdu carries this client's commands, to whichever applet it currently
            /// has selected.
            /// </summary>
            private readonly Sam _instance;

            private string _sw;
            private string response;
            private string apdu;

            /// <summary>
            /// Initializes Client instance
            /// </summary>
            /// <param name="clientID">Client ID</param>
            public Client(short clientID, Sam sam)
            {
                ClientID = clientID;
                _instance = sam;
            }

            /// <summary>
            /// Populates object from Sam.
            /// </summary>
            /// <param name="retrieveData">If true get data from Sam</param>
            public bool PopulateFromSam(bool retrieveData)
            {
                #region Get branch id

                // The branch ID and level are read with commands that carry no client ID, so every
                // Client receives the same card values. A failing status leaves the field at its
                // previous value. With retrieveData the key modulus and exponent are also read,
                // and that read's success is returned.
                try
                {
                    apdu = "8030410000";

                    response = _instance.Apdu(apdu, out _sw);
                    if (_sw == "9000" && response.Length > 0)
                    {
                        BranchID = short.Parse(response, NumberStyles.AllowHexSpecifier);
                    }
                } catch (Exception ex)
                {
                    throw new Exception("Populating Client error!", ex);
                }

                #endregion

                #region Get branch level

                try
                {
                    apdu = "8030420000";

                    response = _instance.Apdu(apdu, out _sw);
                    if (_sw == "9000" && response.Length > 0)
                    {
                        BranchLevel = byte.Parse(response, NumberStyles.AllowHexSpecifier);
                    }
                } catch (Exception ex)
                {
                    throw new Exception("Populating Client error!", ex);
                }

                #endregion

                return !retrieveData || RetrieveClient();
            }

            /// <summary>
            /// Adds Client to Sam.
            /// </summary>
            /// <param name="retrieveData">if set to <c>true</c> [data get from Sam].</param>
            /// <returns>True or false</returns>
            public bool AddToSam(bool retrieveData)
            {
                try
                {
                   var appletVersion = _instance.GetAppletVersion(LicenseAppletType.LicAppType_Cert);
                   var clientData = ClientID.ToString("X4");

                    // Branch Id and Branch Level are sent only when they are set
                   if (appletVersion.Equals("1.1.2.1") && BranchID > 0 && BranchLevel > 0)
                   {
                       clientData += BranchID.ToString("X4");
                       clientData += BranchLevel.ToString("X2");
                   }
                   apdu = "80402100 " + ((clientData.Length / 2).ToString("X2")+" "+clientData);

                    _instance.Apdu(apdu, out _sw);
                    if (_sw == "9000")
                    {
                        return !retrieveData || RetrieveClient();
                    }
                } catch (Exception ex)
                {
                    throw new Exception("Adding Client error!", ex);
                }

                return false;
            }

            /// <summary>
            /// Removes Client from Sam.
            /// </summary>
            /// <returns>True or false</returns>
            public bool RemoveFromSam()
            {
                try
                {
                    // Sends the client ID as two data bytes. Status 9000 gives true and any other
                    // status false.
                    apdu = "8040220002 " + ClientID.ToString("X4");
                    _instance.Apdu(apdu, out _sw);
                    if (_sw == "9000")
                    {
                        return true;
                    }
                } catch (Exception ex)
                {
                    throw new Exception("Removing Client error!", ex);
                }

                return false;
            }

            /// <summary>
            /// Generates the Client key pair.
            /// </summary>
            /// <returns>True or false</returns>
            public bool GenerateKeyPair()
            {
                try
                {
                    // Card-side key generation for this client ID. Sam.GenerateKeyPair follows it
                    // with PopulateFromSam(true) to read the public values.
                    apdu = "8040230002 " + ClientID.ToString("X4");

                    _instance.Apdu(apdu, out _sw);

                    if (_sw == "9000")
                    {
                        return true;
                    }
                } catch (Exception ex)
                {
                    throw new Exception("Generating Client key pair error!", ex);
                }

                return false;
            }

            /// <summary>
            /// Retrieves the client from the SAM.
            /// </summary>
            /// <returns>True or false</returns>
            /// <exception cref="Exception">Error retrieving Client!</exception>
            private bool RetrieveClient()
            {
                // Same length-then-pieces reads as RetrieveProduct, keyed by client ID, with P1 2A
                // and 2B for the modulus and 2C and 2D for the exponent.
                KeyModulus = "";
                PublicKeyExponent = "";

                #region Get key modulus

                try
                {
                    apdu = "80302A0002 " + ClientID.ToString("X4");

                    response = _instance.Apdu(apdu, out _sw);
                    if (_sw == "9000" && response.Length > 0)
                    {
                        short size = short.Parse(response, NumberStyles.AllowHexSpecifier);

                        string keyModulus = "";
                        short i = 0;
                        for (; i < size / 255; i++)
                        {
                            apdu = "80302B0006 " + ClientID.ToString("X4") + ((short)(255 * i)).ToString("X4") + ((short)(255)).ToString("X4");
                            keyModulus += _instance.Apdu(apdu, out _sw);
                        }

                        if (size % 255 > 0)
                        {
                            apdu = "80302B0006 " + ClientID.ToString("X4") + ((short)(255 * i)).ToString("X4") + ((short)(size % 255)).ToString("X4");
                            keyModulus += _instance.Apdu(apdu, out _sw);
                        }

                        KeyModulus = keyModulus;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Retrieving Client error!", ex);
                }

                #endregion

                #region Get public key exponent

                try
                {
                    apdu = "80302C0002 " + ClientID.ToString("X4");

                    response = _instance.Apdu(apdu, out _sw);
                    if (_sw == "9000" && response.Length > 0)
                    {
                        short size = short.Parse(response, NumberStyles.AllowHexSpecifier);

                        string pubKeyExponent = "";
                        short i = 0;
                        for (; i < size / 255; i++)
                        {
                            apdu = "80302D0006 " + ClientID.ToString("X4") + ((short)(255 * i)).ToString("X4") + ((short)(255)).ToString("X4");
                            pubKeyExponent += _instance.Apdu(apdu, out _sw);
                        }

                        if (size % 255 > 0)
                        {
                            apdu = "80302D0006 " + ClientID.ToString("X4") + ((short)(255 * i)).ToString("X4") + ((short)(size % 255)).ToString("X4");
                            pubKeyExponent += _instance.Apdu(apdu, out _sw);
                        }

                        PublicKeyExponent = pubKeyExponent;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Retrieving Client error!", ex);
                }

                #endregion

                return (KeyModulus.Length > 0 && PublicKeyExponent.Length > 0);
            }

            /// <summary>
            /// Retrieves Client's private key from the Sam.
            /// </summary>
            public string GetPrivateKey(List<byte> encKeyIds)
            {
                // Same as Product.GetPrivateKey, with P1 2E and 2F and the client ID. Lc is 2 plus
                // the number of key IDs.
                var result = "";

                try
                {
                    var numBytes = (byte)(2 + encKeyIds.Count);
                    apdu = "80302E00 " + numBytes.ToString("X2") + ClientID.ToString("X4");
                    foreach (var keyID in encKeyIds)
                    {
                        apdu += keyID.ToString("X2");
                    }

                    response = _instance.Apdu(apdu, out _sw);

                    if (_sw == "9000" && response.Length > 0)
                    {
                        short size = short.Parse(response, NumberStyles.AllowHexSpecifier);

                        string privateKeyExponent = "";
                        short i = 0;
                        for (; i < size / 255; i++)
                        {
                            apdu = "80302F0004 " + ((short)(255 * i)).ToString("X4") + ((short)(255)).ToString("X4");
                            privateKeyExponent += _instance.Apdu(apdu, out _sw);
                        }

                        if (size % 255 > 0)
                        {
                            apdu = "80302F0004 " + ((short)(255 * i)).ToString("X4") + ((short)(size % 255)).ToString("X4");
                            privateKeyExponent += _instance.Apdu(apdu, out _sw);
                        }

                        result = privateKeyExponent;
                    }

                } catch (Exception ex)
                {
                    throw new Exception("Retrieving Client's private key error!", ex);
                }

                return result;
            }

            /// <summary>
            /// Retrieves Public key certificate by ClientID and ProductID
            /// </summary>
            /// <param name="prodID">Product ID</param>
            /// <returns>KeyCertificate Class</returns>
            /// <exception cref="Exception">Error retrieving Client's public key certificate!</exception>
            public KeyCertificate GetPublicKeyCertificate(short prodID, Sam samInstance=null)
            {
                // Reads the signature the card holds for this client and product: a length, then
                // 255-byte pieces whose requests carry only offset and length. It pairs the
                // signature with this object's KeyModulus and PublicKeyExponent. Returns null when
                // the length read fails or no signature came back. A failing piece clears the
                // signature.
                KeyCertificate result = null;

                try
                {
                    var instance = samInstance ?? _instance;

                    apdu = "8030280004 " + ClientID.ToString("X4") + prodID.ToString("X4");

                    response = instance.Apdu(apdu, out _sw);
                    if (_sw == "9000")
                    {
                        var size = short.Parse(response, NumberStyles.AllowHexSpecifier);
                        var signature = "";

                        short i = 0;
                        for (; i < size / 255; i++)
                        {
                            apdu = "8030290004 " + ((short)(255 * i)).ToString("X4") + ((short)(255)).ToString("X4");
                            signature += instance.Apdu(apdu, out _sw);
                            if (_sw != "9000")
                            {
                                signature = "";
                                size = 0;
                                break;
                            }
                        }

                        if (size % 255 > 0)
                        {
                            apdu = "8030290004 " + ((short)(255 * i)).ToString("X4") + ((short)(size % 255)).ToString("X4");
                            signature += instance.Apdu(apdu, out _sw);
                        }

                        if (signature.Length > 0)
                        {
                            // ModulusLength and ExponentLength are byte counts, half the hex
                            // string lengths. A null KeyModulus throws here, and the error is
                            // wrapped.
                            result = new KeyCertificate
                            {
                                SubjID = ClientID,
                                ModulusLength = (short)(KeyModulus.Length / 2),
                                Modulus = KeyModulus,
                                ExponentLength = (short)(PublicKeyExponent.Length / 2),
                                Exponent = PublicKeyExponent,
                                Signature = signature
                            };
                        }
                    }
                } catch (Exception ex)
                {
                    throw new Exception("Getting Client public key Certificate error!", ex);
                }

                return result;
            }

            /// <summary>
            /// Retrieves Public key certificate by ClientID
            /// </summary>
            /// <returns>KeyCertificate Class</returns>
            /// <exception cref="Exception">Error retrieving Client's public key certificate!</exception>
            public KeyCertificate GetPublicKeyCertificate()
            {
                // Same as the product overload, except that the length request carries only the
                // client ID and each piece request repeats the client ID before offset and length
                // (Lc 06).
                KeyCertificate result = null;

                try
                {
                    apdu = "8030280002 " + ClientID.ToString("X4");

                    response = _instance.Apdu(apdu, out _sw);
                    if (_sw == "9000")
                    {
                        short size = short.Parse(response, NumberStyles.AllowHexSpecifier);

                        string signature = "";
                        short i = 0;
                        for (; i < size / 255; i++)
                        {
                            apdu = "8030290006 " + ClientID.ToString("X4") + ((short)(255 * i)).ToString("X4") + ((short)(255)).ToString("X4");
                            signature += _instance.Apdu(apdu, out _sw);
                            if (_sw != "9000")
                            {
                                signature = "";
                                size = 0;
                                break;
                            }
                        }

                        if (size % 255 > 0)
                        {
                            apdu = "8030290006 " + ClientID.ToString("X4") + ((short)(255 * i)).ToString("X4") + ((short)(size % 255)).ToString("X4");
                            signature += _instance.Apdu(apdu, out _sw);
                        }

                        if (signature.Length > 0)
                        {
                            result = new KeyCertificate
                            {
                                SubjID = ClientID,
                                ModulusLength = (short)(KeyModulus.Length / 2),
                                Modulus = KeyModulus,
                                ExponentLength = (short)(PublicKeyExponent.Length / 2),
                                Exponent = PublicKeyExponent,
                                Signature = signature
                            };
                        }
                    }
                } catch (Exception ex)
                {
                    throw new Exception("Getting Client public key Certificate error!", ex);
                }

                return result;
            }
        }

        /// <summary>
        /// Represents the public key certificate.
        /// </summary>
        [Serializable]
        public class KeyCertificate
        {
            /// <summary>
            /// Subject ID
            /// </summary>
            public short SubjID;

            /// <summary>
            /// Length of the modulus
            /// </summary>
            public short ModulusLength;

            /// <summary>
            /// Key modulus
            /// </summary>
            public string Modulus;

            /// <summary>
            /// Length of the exponent
            /// </summary>
            public short ExponentLength;

            /// <summary>
            /// Public key exponent
            /// </summary>
            public string Exponent;

            /// <summary>
            /// Signature of the certificate
            /// </summary>
            public string Signature;
        }

        /// <summary>
        /// Represents the base license.
        /// </summary>
        [Serializable]
        public abstract class BaseLicense
        {
            /// <summary>
            /// Product instance
            /// </summary>
            public Product Product;

            /// <summary>
            /// Client instance
            /// </summary>
            public Client Client;

            /// <summary>
            /// ClientKeyCert instance
            /// </summary>
            public KeyCertificate ClientKeyCert;

            /// <summary>
            /// CPLC gotten from Client
            /// </summary>
            public string Cplc;

            /// <summary>
            /// Signature of the license
            /// </summary>
            public string Signature;

            /// <summary>
            /// Abstract method to get the right array for the Features check.
            /// </summary>
            /// <returns></returns>
            public abstract byte[] GetArrayForFeaturesCheck();

            /// <summary>
            /// Method to get the right array for the Client key check.
            /// </summary>
            /// <returns></returns>
            public byte[] GetArrayForClientKeyCheck()
            {
                // Byte layout: client ID (2), modulus length in bytes (2), modulus, exponent
                // length (2), exponent. A 128-byte modulus with a 3-byte exponent gives 2 + 2 +
                // 128 + 2 + 3 = 137 bytes. Client and both of its key fields must be set.
                var result = new List<byte>();

                result.AddRange(HexCoder.FromHexToByte(Client.ClientID.ToString("X4")));
                result.AddRange(HexCoder.FromHexToByte((Client.KeyModulus.Length / 2).ToString("X4")));
                result.AddRange(HexCoder.FromHexToByte(Client.KeyModulus));
                result.AddRange(HexCoder.FromHexToByte((Client.PublicKeyExponent.Length / 2).ToString("X4")));
                result.AddRange(HexCoder.FromHexToByte(Client.PublicKeyExponent));

                return result.ToArray();
            }
        }

        /// <summary>
        /// Represents the end entity license.
        /// </summary>
        [Serializable]
        public class EndEntityLicense : BaseLicense
        {
            /// <summary>
            /// Lists filled by GetEndEntityLicense. Products is added all at once, while the other
            /// lists get an entry only when a value was found for a product, so an index lines up
            /// across lists only when every product produced every value.
            /// </summary>
            public List<Product> Products = new List<Product>();
            public List<Client> Clients = new List<Client>();
            public List<KeyCertificate> ClientKeyCerts = new List<KeyCertificate>();
            public List<string> Cplcs = new List<string>();
            public List<string> Signatures = new List<string>();
            public List<int> DateMarks = new List<int>();
            
            /// <summary>
            /// Method to get the right array for the Features check.
            /// </summary>
            /// <returns></returns>
            public override byte[] GetArrayForFeaturesCheck()
            {
                // Product ID, then for each feature its ID, max counter and ExpDate decoded from
                // hex, then the CPLC as ASCII bytes rather than hex-decoded.
                var result = new List<byte>();

                result.AddRange(HexCoder.FromHexToByte(Product.ProdID.ToString("X4")));
                foreach (var feature in Product.Features)
                {
                    result.AddRange(HexCoder.FromHexToByte(feature.FeatureID.ToString("X4")));
                    result.AddRange(HexCoder.FromHexToByte(feature.MaxCounter.ToString("X4")));
                    result.AddRange(HexCoder.FromHexToByte(feature.ExpDate));
                }
                result.AddRange(Encoding.ASCII.GetBytes(Cplc));

                return result.ToArray();
            }

            /// <summary>
            /// Same layout for the product and CPLC at the given index. An index at or past the end
            /// of either list gives an empty array rather than an exception.
            /// </summary>
            public byte[] GetArrayForFeaturesCheck(int index)
            {
                var result = new List<byte>();

                if (index < Products.Count && index < Cplcs.Count )
                {
                    result.AddRange(HexCoder.FromHexToByte(Products[index].ProdID.ToString("X4")));
                    foreach (var feature in Products[index].Features)
                    {
                        result.AddRange(HexCoder.FromHexToByte(feature.FeatureID.ToString("X4")));
                        result.AddRange(HexCoder.FromHexToByte(feature.MaxCounter.ToString("X4")));
                        result.AddRange(HexCoder.FromHexToByte(feature.ExpDate));
                    }
                    result.AddRange(Encoding.ASCII.GetBytes(Cplcs[index]));
                }

                return result.ToArray();
            }

            /// <summary>
            /// Indexed version of GetArrayForClientKeyCheck. An index at or past the end of Clients
            /// gives an empty array.
            /// </summary>
            public byte[] GetArrayForClientKeyCheck(int index)
            {
                var result = new List<byte>();

                if (index < Clients.Count)
                {
                    result.AddRange(HexCoder.FromHexToByte(Clients[index].ClientID.ToString("X4")));
                    result.AddRange(HexCoder.FromHexToByte((Clients[index].KeyModulus.Length / 2).ToString("X4")));
                    result.AddRange(HexCoder.FromHexToByte(Clients[index].KeyModulus));
                    result.AddRange(HexCoder.FromHexToByte((Clients[index].PublicKeyExponent.Length / 2).ToString("X4")));
                    result.AddRange(HexCoder.FromHexToByte(Clients[index].PublicKeyExponent));
                }

                return result.ToArray();
            }
        }

        /// <summary>
        /// Represents the master license.
        /// </summary>
        [Serializable]
        public class MasterLicense : BaseLicense
        {
            /// <summary>
            /// Master License Update token
            /// </summary>
            public string Token;

            /// <summary>
            /// Method to get the right array for the Features check.
            /// </summary>
            /// <returns></returns>
            public override byte[] GetArrayForFeaturesCheck()
            {
                // Same as the end-entity layout, with the token padded to 16 hex characters (8
                // bytes) and inserted between the features and the CPLC bytes.
                var result = new List<byte>();

                result.AddRange(HexCoder.FromHexToByte(Product.ProdID.ToString("X4")));
                foreach (var feature in Product.Features)
                {
                    result.AddRange(HexCoder.FromHexToByte(feature.FeatureID.ToString("X4")));
                    result.AddRange(HexCoder.FromHexToByte(feature.MaxCounter.ToString("X4")));
                    result.AddRange(HexCoder.FromHexToByte(feature.ExpDate));
                }
                result.AddRange(HexCoder.FromHexToByte(Token.PadRight(16, '0')));
                result.AddRange(Encoding.ASCII.GetBytes(Cplc));

                return result.ToArray();
            }
        }

        /// <summary>
        /// Represents the key pair.
        /// </summary>
        [Serializable]
        public class KeyPair
        {
            /// <summary>
            /// Key modulus
            /// </summary>
            public string Modulus;

            /// <summary>
            /// Public key exponent
            /// </summary>
            public string PublicExponent;

            /// <summary>
            /// Private key exponent
            /// </summary>
            public string PrivateExponent;

            /// <summary>
            /// List of Encryption Keys used to encrypt key
            /// </summary>
            public List<Pair<byte, string>> EncKeys;
        }

        #region Enums

        /// <summary>
        /// Defines SAM data types.
        /// Contains big list of data stored on SAM, but currently it is not customized for License-SAM.
        /// </summary>
        public enum AppletDataType
        {
            /// <summary>
            /// Slot numbers that PutData sends as P1. The key and signature entries equal the P1
            /// bytes of the matching piece reads in this class: 0B, 0D, 0F, 2B, 2D, 2F, 29 and 32.
            /// </summary>
            ProductKeyModulus = 0x0B,
            ProductPublicKeyExponent = 0x0D,
            ProductPrivateKeyExponent = 0x0F,
            ClientKeyModulus = 0x2B,
            ClientPublicKeyExponent = 0x2D,
            ClientPrivateKeyExponent = 0x2F,
            ClientPublicKeySignature = 0x29,

            DataSignature = 0x32,
            HardwareId = 0x40,

            /// <summary>
            /// Slots written by UpdateMasterLicense.
            /// </summary>
            LicenseUpdateProductKeyModulus = 0x61,
            LicenseUpdateProductPublicKeyExponent = 0x62,
            LicenseUpdateClientPublicKeySignature = 0x63,
            LicenseUpdateSignature = 0x64,
        }

        /// <summary>
        /// Applet states.
        /// </summary>
        public enum LicenseAppletState
        {
            /// <summary>
            /// GetAppletStates produces these from the card's INSTALLED and PERSONALIZED statuses;
            /// every other card status maps to NotInstalled.
            /// </summary>
            LicAppState_NotInstalled = 0x00,
            LicAppState_Installed = 0x01,
            LicAppState_Personilized = 0x02,
        }

        /// <summary>
        /// Applet types.
        /// </summary>
        public enum LicenseAppletType
        {
            /// <summary>
            /// Keys of AppletTypeDict and AppletUINameDict. None marks that no applet is current,
            /// and Authenticate does nothing when asked for it.
            /// </summary>
            LicAppType_None = 0,
            LicAppType_SecurityDomain = 1,
            LicAppType_Storage = 2,
            LicAppType_Master = 3,
            LicAppType_Cert = 4
        }

        #endregion
        #endregion
        
        /// <summary>
        /// Replugs SAM device
        /// </summary>
        public static void ReplugSAMReader()
        {
            // Disables and then re-enables devices of this class through DeviceHelper, passing
            // null as the second argument. Each step's error is logged and swallowed, so enabling
            // is attempted even when disabling failed.
            Guid ACPIClass = new Guid("{50dd5230-ba8a-11d1-bf5d-0000f805f530}");

            try
            {
                Log.Write("Disabling SAM reader...", Log.LogLevel.All);
                Lanlara.Xml.DeviceHelper.SetDeviceEnabled(ACPIClass, null, false);
            } catch (Exception ex)
            {
                Log.Write(ex);
            }

            try
            {
                Log.Write("Enabling SAM reader...", Log.LogLevel.All);
                Lanlara.Xml.DeviceHelper.SetDeviceEnabled(ACPIClass, null, true);
            } catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Runs a fixed sequence of commands directly on gpSmartCard. It authenticates with the
        /// four-argument overload to the security domain and to the Storage AID in turn, so
        /// authenticatedApplet is not updated. It shows free space and values read in 30-byte
        /// pieces in message boxes, and issues fixed add, update and remove commands. On an
        /// exception the error is shown and an empty list is returned.
        /// </summary>
        private StringCollection Test()
        {
            var result = new StringCollection();

            try
            {
                gpSmartCard.Authenticate(securityDomainAid, encMasterKey, macMasterKey, kekMasterKey);
                response = gpSmartCard.Apdu("80E0000007 4F050000000000", out _sw);
                MessagesGUI.MessageBox("Free space: " + (int.Parse(response.Substring(0, 8), NumberStyles.AllowHexSpecifier)), "Info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);


                #region Storage
                // str
                gpSmartCard.Authenticate(LicenseStorageAppletAid, encMasterKey, macMasterKey, kekMasterKey);

                apdu = "8030010000";
                response = gpSmartCard.Apdu(apdu, out _sw);

                apdu = "8040010002 0001";
                response = gpSmartCard.Apdu(apdu, out _sw);

                apdu = "8040010002 0002";
                response = gpSmartCard.Apdu(apdu, out _sw);
                #endregion

                #region End-Entity
                // cert
                gpSmartCard.Authenticate(securityDomainAid, encMasterKey, macMasterKey, kekMasterKey);
                response = gpSmartCard.Apdu("80E0000007 4F050000000000", out _sw);
                MessagesGUI.MessageBox("Free space: " + (int.Parse(response.Substring(0, 8), NumberStyles.AllowHexSpecifier)), "Info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                gpSmartCard.Authenticate(LicenseStorageAppletAid, encMasterKey, macMasterKey, kekMasterKey);

                apdu = "80300A0002 0001";
                response = gpSmartCard.Apdu(apdu, out _sw);

                // Pieces here are 30 bytes. A length of 64 gives two 30-byte reads at offsets 0
                // and 1E, then a 4-byte read at 3C.
                var size = short.Parse(response, NumberStyles.AllowHexSpecifier);
                var keyModulus = "";
                short i = 0;
                for (; i < size / 30; i++)
                {
                    apdu = "80300B0006 0001 " + ((short)(30 * i)).ToString("X4") + ((short)(30)).ToString("X4");
                    keyModulus += gpSmartCard.Apdu(apdu, out _sw);
                }

                if (size % 30 > 0)
                {
                    apdu = "80300B0006 0001 " + ((short)(30 * i)).ToString("X4") + ((short)(size % 30)).ToString("X4");
                    keyModulus += gpSmartCard.Apdu(apdu, out _sw);
                }
                MessagesGUI.MessageBox(keyModulus);


                apdu = "80300C0002 0001";
                response = gpSmartCard.Apdu(apdu, out _sw);

                size = short.Parse(response, NumberStyles.AllowHexSpecifier);
                keyModulus = "";
                i = 0;
                for (; i < size / 30; i++)
                {
                    apdu = "80300D0006 0001 " + ((short)(30 * i)).ToString("X4") + ((short)(30)).ToString("X4");
                    keyModulus += gpSmartCard.Apdu(apdu, out _sw);
                }

                if (size % 30 > 0)
                {
                    apdu = "80300D0006 0001 " + ((short)(30 * i)).ToString("X4") + ((short)(size % 30)).ToString("X4");
                    keyModulus += gpSmartCard.Apdu(apdu, out _sw);
                }
                MessagesGUI.MessageBox(keyModulus);


                apdu = "80300E0002 0001";
                response = gpSmartCard.Apdu(apdu, out _sw);

                size = short.Parse(response, NumberStyles.AllowHexSpecifier);
                keyModulus = "";
                i = 0;
                for (; i < size / 30; i++)
                {
                    apdu = "80300F0006 0001 " + ((short)(30 * i)).ToString("X4") + ((short)(30)).ToString("X4");
                    keyModulus += gpSmartCard.Apdu(apdu, out _sw);
                }

                if (size % 30 > 0)
                {
                    apdu = "80300F0006 0001 " + ((short)(30 * i)).ToString("X4") + ((short)(size % 30)).ToString("X4");
                    keyModulus += gpSmartCard.Apdu(apdu, out _sw);
                }
                MessagesGUI.MessageBox(keyModulus);

                apdu = "8030010000";
                response = gpSmartCard.Apdu(apdu, out _sw);

                // get end entity (cert) applet test
                apdu = "8030110002 0001";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030110002 0002";
                response = gpSmartCard.Apdu(apdu, out _sw);

                apdu = "804011000A 0001 001100FF 00130064";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "804011000E 0002 001100FF 00210024 00220003";
                response = gpSmartCard.Apdu(apdu, out _sw);

                gpSmartCard.Authenticate(securityDomainAid, encMasterKey, macMasterKey, kekMasterKey);
                response = gpSmartCard.Apdu("80E0000007 4F050000000000", out _sw);
                MessagesGUI.MessageBox("Free space: " + (int.Parse(response.Substring(0, 8), NumberStyles.AllowHexSpecifier)), "Info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                gpSmartCard.Authenticate(LicenseStorageAppletAid, encMasterKey, macMasterKey, kekMasterKey);

                apdu = "8030110002 0001";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030110002 0002";
                response = gpSmartCard.Apdu(apdu, out _sw);

                apdu = "8040110006 0001 00120006";
                response = gpSmartCard.Apdu(apdu, out _sw);

                gpSmartCard.Authenticate(securityDomainAid, encMasterKey, macMasterKey, kekMasterKey);
                response = gpSmartCard.Apdu("80E0000007 4F050000000000", out _sw);
                MessagesGUI.MessageBox("Free space: " + (int.Parse(response.Substring(0, 8), NumberStyles.AllowHexSpecifier)), "Info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                gpSmartCard.Authenticate(LicenseStorageAppletAid, encMasterKey, macMasterKey, kekMasterKey);

                apdu = "8030110002 0001";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030110002 0002";
                response = gpSmartCard.Apdu(apdu, out _sw);

                #endregion

                #region Master license (fnct)

                apdu = "8030120004 0001 0011";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030120004 0001 0012";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030120004 0001 0013";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030120004 0001 0021";
                response = gpSmartCard.Apdu(apdu, out _sw);

                apdu = "8030120004 0002 0011";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030120004 0002 0021";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030120004 0002 0022";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030120004 0002 0013";
                response = gpSmartCard.Apdu(apdu, out _sw);


                apdu = "804013000A 0001 00130002 00110004";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8040130006 0003 00111234";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8040130012 0002 00220987 00210654 00110321 00994444";
                response = gpSmartCard.Apdu(apdu, out _sw);

                apdu = "8030120004 0001 0011";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030120004 0001 0012";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030120004 0001 0013";
                response = gpSmartCard.Apdu(apdu, out _sw);

                apdu = "8030120004 0002 0011";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030120004 0002 0021";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030120004 0002 0022";
                response = gpSmartCard.Apdu(apdu, out _sw);
                #endregion

                #region Client ID
                apdu = "8040210002 0101";
                response = gpSmartCard.Apdu(apdu, out _sw);

                apdu = "8030210000";
                response = gpSmartCard.Apdu(apdu, out _sw);

                // get client 
                apdu = "80302A0002 0101";
                response = gpSmartCard.Apdu(apdu, out _sw);
                size = short.Parse(response, NumberStyles.AllowHexSpecifier);
                keyModulus = "";
                i = 0;
                for (; i < size / 30; i++)
                {
                    apdu = "80302B0006 0101 " + ((short)(30 * i)).ToString("X4") + ((short)(30)).ToString("X4");
                    keyModulus += gpSmartCard.Apdu(apdu, out _sw);
                }

                if (size % 30 > 0)
                {
                    apdu = "80302B0006 0101 " + ((short)(30 * i)).ToString("X4") + ((short)(size % 30)).ToString("X4");
                    keyModulus += gpSmartCard.Apdu(apdu, out _sw);
                }
                MessagesGUI.MessageBox(keyModulus);


                apdu = "80302C0002 0101";
                response = gpSmartCard.Apdu(apdu, out _sw);

                size = short.Parse(response, NumberStyles.AllowHexSpecifier);
                keyModulus = "";
                i = 0;
                for (; i < size / 30; i++)
                {
                    apdu = "80302D0006 0101 " + ((short)(30 * i)).ToString("X4") + ((short)(30)).ToString("X4");
                    keyModulus += gpSmartCard.Apdu(apdu, out _sw);
                }

                if (size % 30 > 0)
                {
                    apdu = "80302D0006 0101 " + ((short)(30 * i)).ToString("X4") + ((short)(size % 30)).ToString("X4");
                    keyModulus += gpSmartCard.Apdu(apdu, out _sw);
                }
                MessagesGUI.MessageBox(keyModulus);

                apdu = "80302E0002 0101";
                response = gpSmartCard.Apdu(apdu, out _sw);

                size = short.Parse(response, NumberStyles.AllowHexSpecifier);
                keyModulus = "";
                i = 0;
                for (; i < size / 30; i++)
                {
                    apdu = "80302F0006 0101 " + ((short)(30 * i)).ToString("X4") + ((short)(30)).ToString("X4");
                    keyModulus += gpSmartCard.Apdu(apdu, out _sw);
                }

                if (size % 30 > 0)
                {
                    apdu = "80302F0006 0101 " + ((short)(30 * i)).ToString("X4") + ((short)(size % 30)).ToString("X4");
                    keyModulus += gpSmartCard.Apdu(apdu, out _sw);
                }
                MessagesGUI.MessageBox(keyModulus);

                // get client signature
                apdu = "8030280004 0101 0001";
                response = gpSmartCard.Apdu(apdu, out _sw);

                short size1 = short.Parse(response, NumberStyles.AllowHexSpecifier);
                string signature = "";
                short i1 = 0;
                for (; i1 < size1 / 30; i1++)
                {
                    apdu = "8030290004 " + ((short)(30 * i1)).ToString("X4") + ((short)(30)).ToString("X4");
                    signature += gpSmartCard.Apdu(apdu, out _sw);
                }

                if (size1 % 30 > 0)
                {
                    apdu = "8030290004 " + ((short)(30 * i1)).ToString("X4") + ((short)(size1 % 30)).ToString("X4");
                    signature += gpSmartCard.Apdu(apdu, out _sw);
                }
                MessagesGUI.MessageBox(signature);
                #endregion

                #region Acquire license

                // acquire license
                apdu = "804030011E 0101 0001 4250327212916181070080890200BCAF44201292832612938326";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8040300210 0012 000A 07D90B01 0013 0001 07D90B02";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8040300300";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030300400";
                response = gpSmartCard.Apdu(apdu, out _sw);

                size = short.Parse(response, NumberStyles.AllowHexSpecifier);
                signature = "";
                i = 0;
                for (; i < size / 30; i++)
                {
                    apdu = "8030300504 " + ((short)(30 * i)).ToString("X4") + ((short)(30)).ToString("X4");
                    signature += gpSmartCard.Apdu(apdu, out _sw);
                }

                if (size % 30 > 0)
                {
                    apdu = "8030300504 " + ((short)(30 * i)).ToString("X4") + ((short)(size % 30)).ToString("X4");
                    signature += gpSmartCard.Apdu(apdu, out _sw);
                }
                MessagesGUI.MessageBox(signature);
                #endregion

                #region Update license

                // Update license
                apdu = "8040020002 0002";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8040020002 0003";
                response = gpSmartCard.Apdu(apdu, out _sw);

                #endregion

                #region Test

                gpSmartCard.Authenticate(securityDomainAid, encMasterKey, macMasterKey, kekMasterKey);
                response = gpSmartCard.Apdu("80E0000007 4F050000000000", out _sw);
                MessagesGUI.MessageBox("Free space: " + (int.Parse(response.Substring(0, 8), NumberStyles.AllowHexSpecifier)), "Info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                gpSmartCard.Authenticate(LicenseStorageAppletAid, encMasterKey, macMasterKey, kekMasterKey);
                apdu = "8030010000";
                response = gpSmartCard.Apdu(apdu, out _sw);

                apdu = "8030110002 0001";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030110002 0002";
                response = gpSmartCard.Apdu(apdu, out _sw);

                apdu = "8030120004 0001 0011";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030120004 0001 0012";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030120004 0001 0013";
                response = gpSmartCard.Apdu(apdu, out _sw);

                apdu = "8040120006 0002 0011 0012";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8040120004 0002 0022";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8040120004 0003 0044";
                response = gpSmartCard.Apdu(apdu, out _sw);

                apdu = "8030110002 0001";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030110002 0002";
                response = gpSmartCard.Apdu(apdu, out _sw);

                apdu = "8030120004 0002 0011";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030120004 0002 0012";
                response = gpSmartCard.Apdu(apdu, out _sw);
                apdu = "8030120004 0002 0022";
                response = gpSmartCard.Apdu(apdu, out _sw);

                #endregion

                // This status and response belong to the last feature read above. They are split
                // into 4-hex-character values for the returned list.
                if (_sw == "9000")
                {
                    for (var i2 = 0; i2 < response.Length / 4; i2++)
                    {
                        var prodId = short.Parse(response.Substring(i2 * 4, 4), NumberStyles.AllowHexSpecifier);
                        result.Add(Convert.ToString(prodId));
                    }
                }
            } catch (SupportDllCardReaderException ex)
            {
                MessagesGUI.DisplayError(ex);
            }
            catch (GlobalPlatformToolsException ex)
            {
                MessagesGUI.DisplayError(ex);
            }
            catch (Exception ex)
            {
                MessagesGUI.DisplayError(ex);
            }

            return result;
        }

        /// <summary>
        /// Gets or sets the silent.
        /// </summary>
        /// <value>The silent.</value>
        public bool Silent { get; set; }

        /// <summary>
        /// Gets or sets the progress indication thing.
        /// </summary>
        /// <value>The progress indication.</value>
        public bool ProgressIndication { get; set; }

        /// <summary>
        /// Assigns the progress indication object to show 
        /// LoadPacket process.
        /// </summary>
        private void Progress_TaskStarted(string taskDescription, int piecesOfWork, bool cancelEnabled)
        {
            // Forwards only when a progress object is set and ProgressIndication is true;
            // otherwise the call does nothing.
            if (progress != null && ProgressIndication)
            {
                progress.Progress_TaskStarted(taskDescription, piecesOfWork, cancelEnabled);
            }
        }

        /// <summary>
        /// Indicates the next step of the working process. 
        /// </summary>
        private void Progress_Step()
        {
            // Same conditions as Progress_TaskStarted: both the progress object and the flag are
            // required.
            if (progress != null && ProgressIndication)
            {
                progress.Progress_Step();
            }
        }
        /// <summary>
        /// The text overload ignores the ProgressIndication flag. It returns true when no progress
        /// object is set, otherwise the progress object's own answer.
        /// </summary>
        private bool Progress_Step(string text)
        {
            if (progress != null)
                return progress.Progress_Step(text, 0);
            return true;
        }
        #endregion

        #region static
        /// <summary>
        /// Upper-cases the status word before the lookup, so 64f1 finds the 64F1 entry. Unknown
        /// codes come back unchanged.
        /// </summary>
        private static string GetSwDescription(string SW)
        {
            if (swErrors.ContainsKey(SW.ToUpper()))
            {
                return Messages.Get(swErrors[SW.ToUpper()]);
            }

            return SW;
        }

        #endregion

    }
}
