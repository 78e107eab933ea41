/*
 * Holds the plug-in's settings as static properties that any caller reads or changes directly. The
 * static constructor first assigns a default to every property, then asks the ConfigMaster
 * automation settings store for the entry named ConfigManagerServerPlugIn and passes each
 * Parameters element to LoadParameters. LoadParameters matches child element names and converts
 * each text value into its property, while ParseAdditionalDSNs decodes the nested DSN list. Save
 * rebuilds the same XML shape from the current property values and hands it back to the store.
 * Because loading runs in the static constructor, it happens once, on first use of the class, and
 * Save writes whatever values callers have set since then.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara.Xml;

namespace Lanlara.ConfigManagerServer 
{
    /// <summary>
    /// ConfigManagerServer PlugIn settings class encapsulated all setting for ConfigManagerServer PlugIn
    /// </summary>
    public class ConfigManagerServerPluginSettings
    {
        /// <summary>
        /// Plugin settings name
        /// </summary>
        private const string PLUGIN_NAME = "ConfigManagerServerPlugIn";
        /// <summary>
        /// Parameters string constant
        /// </summary>
        private const string ELEMENT_PARAMETERS = "Parameters";
        /// <summary>
        /// SinkPortForConfigManagerServer string constant
        /// </summary>
        private const string SINK_PORT_FOR_CONFIG_MANAGER_SERVER = "SinkPortForConfigManagerServer";
        /// <summary>
        /// MachineName string constant
        /// </summary>
        private const string MACHINE_NAME = "MachineName";
        /// <summary>
        /// UseFullTablesBackup string constant
        /// </summary>
        private const string USE_FULL_TABLES_BACKUP = "UseFullTablesBackup";
        /// <summary>
        /// FullTablesBackupTime string constant
        /// </summary>
        private const string FULL_TABLES_BACKUP_TIME = "FullTablesBackupTime";
        /// <summary>
        /// FullTablesBackupWeekdays string constant
        /// </summary>
        private const string FULL_TABLES_BACKUP_WEEKDAYS = "FullTablesBackupWeekdays";
        /// <summary>
        /// IsBackupRecords string constant
        /// </summary>
        private const string IS_BACKUP_RECORDS = "IsBackupRecords";
        /// <summary>
        /// IsUseRecordsCache string constant
        /// </summary>
        private const string IS_USE_RECORDS_CACHE = "IsUseRecordsCache";
        /// <summary>
        /// RecordsCacheSize string constant
        /// </summary>
        private const string RECORDS_CACHE_SIZE = "RecordsCacheSize";
        /// <summary>
        /// AdditionalDSNs string constant
        /// </summary>
        private const string ADDITIONAL_DSNS = "AdditionalDSNs";
        /// <summary>
        /// AdditionalDSN string constant
        /// </summary>
        private const string ADDITIONAL_DSN = "AdditionalDSN";
        /// <summary>
        /// DSN string constant
        /// </summary>
        private const string DSN = "DSN";
        /// <summary>
        /// MaxSQLQueryLength string constant
        /// </summary>
        private const string MAX_SQL_QUERY_LENGTH = "MaxSQLQueryLength";
        /// <summary>
        /// IsUseSinglePageQuery string constant
        /// </summary>
        private const string IS_USE_SINGLE_PAGE_QUERY = "IsUseSinglePageQuery";
        /// <summary>
        /// IsSaveBothXmlNonXml string constant
        /// </summary>
        private const string IS_SAVE_BOTH_XML_NON_XML = "IsSaveBothXmlNonXml";
        /// <summary>
        /// GCTimeout string constant
        /// </summary>
        private const string GC_TIMEOUT = "GCTimeout";
        /// <summary>
        /// SaveAllAsOneTransaction string constant
        /// </summary>
        private const string SAVE_ALL_AS_ONE_TRANSACTION = "SaveAllAsOneTransaction";
        /// <summary>
        /// IsUseMultiInsert string constant
        /// </summary>
        private const string IS_USE_MULTI_INSERT = "IsUseMultiInsert";
        /// <summary>
        /// UpdateDatabaseMethod string constant
        /// </summary>
        private const string UPDATE_DATABASE_METHOD = "UpdateDatabaseMethod";

        /// <summary>
        /// Constructor for internal use only
        /// </summary>
        internal ConfigManagerServerPluginSettings()
        {
            // The class is used only through its static members, so any attempt to create an
            // instance, even from inside the assembly, throws NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Static constructor, loads settings if any exist
        /// </summary>
        static ConfigManagerServerPluginSettings()
        {
            // Set the defualt property values
            SinkPortForConfigManagerServer = 8688;
            // These defaults stay in force for any value that is missing from the stored XML or
            // fails to parse, because LoadParameters overwrites a property only after a successful
            // conversion.
            MachineName = null;
            UseFullTablesBackup = false;
            // The time is kept as a plain string, and neither this default nor a loaded value is
            // checked for format.
            FullTablesBackupTime = "00:00";
            // Zero means no weekday flags are set; this starting value matters because
            // LoadParameters ORs parsed days into the property instead of assigning it.
            FullTablesBackupWeekdays = 0;
            IsBackupRecords = false;
            IsUseRecordsCache = true;
            RecordsCacheSize = 64000;
            // Starts as an empty list, never null, so SaveAdditionalDSNs can enumerate it even
            // when nothing was loaded and then writes an empty AdditionalDSNs element.
            AdditionalDSNs = new List<string>();
            MaxSQLQueryLength = 1024;
            IsUseSinglePageQuery = false;
            IsSaveBothXmlNonXml = false;
            GCTimeout = 2;
            SaveAllAsOneTransaction = true;
            IsUseMultiInsert = true;
            UpdateDatabaseMethod = DatabaseConnection.UpdateDatabaseMethodType.Direct;

            // Get the settings
            ConfigMaster.Automation.Settings.PlugInSetting settings = null;
            // If the store returns null, or an entry whose Node is null, the defaults above are
            // kept unchanged.
            settings = Lanlara.ConfigMaster.Automation.Settings.GetPlugInSettings(PLUGIN_NAME);
            if (settings != null)
            {
                // If no settings were stored on disk, we are done
                if (settings.Node != null)
                {
                    // Loop through the settings
                    foreach (System.Xml.XmlNode node in settings.Node.ChildNodes)
                    {
                        // Only children named Parameters are read and any other element is
                        // ignored. If there are several Parameters elements, each is loaded in
                        // order: later scalar values replace earlier ones, while weekday flags
                        // keep accumulating.
                        switch (node.Name)
                        {
                            // If the settings has ELEMENT_PARAMETERS
                            case ELEMENT_PARAMETERS:
                                // LoadParameters is called from the static constructor, so every
                                // property it sets must already hold its default before the loop
                                // starts.
                                LoadParameters(node);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads parameters from XML
        /// </summary>
        /// <param name="rootParameters">Root parameters node</param>
        private static void LoadParameters(System.Xml.XmlNode rootParameters)
        {
            // If root parameters exist and has childs
            if (rootParameters != null && rootParameters.HasChildNodes)
            {
                // Loop threw the childs
                foreach (System.Xml.XmlNode node in rootParameters.ChildNodes)
                {
                    // The try wraps one element at a time, so a bad value is swallowed and only
                    // that setting keeps its previous value while the rest still load. For
                    // example, "abc" as the port makes Convert.ToInt32 throw a FormatException and
                    // leaves 8688 in place.
                    try
                    {
                        // Depending on the node
                        switch (node.Name)
                        {
                            // If it is SINK_PORT_FOR_CONFIG_MANAGER_SERVER
                            case SINK_PORT_FOR_CONFIG_MANAGER_SERVER:
                                // Trim allows surrounding whitespace, so " 9000 " gives 9000. A
                                // value outside the Int32 range throws an OverflowException, which
                                // the catch below swallows.
                                SinkPortForConfigManagerServer = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            // If it is MACHINE_NAME
                            case MACHINE_NAME:
                                // Stored as is, without trimming, so any whitespace inside the
                                // element becomes part of the name.
                                MachineName = node.InnerText;
                                break;
                            // If it is USE_FULL_TABLES_BACKUP
                            case USE_FULL_TABLES_BACKUP:
                                // Save writes these flags with bool.ToString(), giving "True" or
                                // "False", and IsTRUEstring converts the text back into a bool.
                                UseFullTablesBackup = Lanlara.ConfigMaster.Automation.Settings.IsTRUEstring(node.InnerText);
                                break;
                            // If it is FULL_TABLES_BACKUP_TIME
                            case FULL_TABLES_BACKUP_TIME:
                                FullTablesBackupTime = node.InnerText;
                                break;
                            // If it is FULL_TABLES_BACKUP_WEEKDAYS
                            case FULL_TABLES_BACKUP_WEEKDAYS:
                                // Splits on semicolons and drops empty pieces, so "1;;4;" yields
                                // "1" and "4". Save writes numeric values, and Enum.Parse accepts
                                // those as well as member names.
                                string[] values = node.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (string value in values)
                                {
                                    // An unknown name throws and ends the weekday loop, but any
                                    // days already ORed in before the failing entry stay set.
                                    Log.WeekDays etDay = (Log.WeekDays)Enum.Parse(typeof(Log.WeekDays), value);
                                    // The flags are combined with OR and never cleared first, so
                                    // days from an earlier Parameters element remain. "1;4" adds 1
                                    // | 4 = 5 to whatever was already set.
                                    FullTablesBackupWeekdays |= etDay;
                                }
                                break;
                            // If it is IS_BACKUP_RECORDS
                            case IS_BACKUP_RECORDS:
                                IsBackupRecords = Lanlara.ConfigMaster.Automation.Settings.IsTRUEstring(node.InnerText);
                                break;
                            // If it is IS_USE_RECORDS_CACHE
                            case IS_USE_RECORDS_CACHE:
                                IsUseRecordsCache = Lanlara.ConfigMaster.Automation.Settings.IsTRUEstring(node.InnerText);
                                break;
                            // If it is RECORDS_CACHE_SIZE
                            case RECORDS_CACHE_SIZE:
                                // Parsed the same way as the port. The value is not range-checked,
                                // so zero or a negative number is accepted.
                                RecordsCacheSize = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            // If it is ADDITIONAL_DSNS
                            case ADDITIONAL_DSNS:
                                // Replaces the whole list rather than merging, so a second
                                // AdditionalDSNs element discards the first element's entries.
                                AdditionalDSNs = ParseAdditionalDSNs(node);
                                break;
                            // If it is MAX_SQL_QUERY_LENGTH
                            case MAX_SQL_QUERY_LENGTH:
                                // Trimmed and converted like the other integers, with no lower or
                                // upper bound applied.
                                MaxSQLQueryLength = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            // If it is IS_USE_SINGLE_PAGE_QUERY
                            case IS_USE_SINGLE_PAGE_QUERY:
                                IsUseSinglePageQuery = Lanlara.ConfigMaster.Automation.Settings.IsTRUEstring(node.InnerText);
                                break;
                            // If it is IS_SAVE_BOTH_XML_NON_XML
                            case IS_SAVE_BOTH_XML_NON_XML:
                                IsSaveBothXmlNonXml = Lanlara.ConfigMaster.Automation.Settings.IsTRUEstring(node.InnerText);
                                break;
                            // If it is GC_TIMEOUT
                            case GC_TIMEOUT:
                                // Same conversion rules as the other integer settings; the unit is
                                // not defined here.
                                GCTimeout = Convert.ToInt32(node.InnerText.Trim());
                                break;
                            // If it is SAVE_ALL_AS_ONE_TRANSACTION
                            case SAVE_ALL_AS_ONE_TRANSACTION:
                                SaveAllAsOneTransaction = Lanlara.ConfigMaster.Automation.Settings.IsTRUEstring(node.InnerText);
                                break;
                            // If it is IS_USE_MULTI_INSERT
                            case IS_USE_MULTI_INSERT:
                                IsUseMultiInsert = Lanlara.ConfigMaster.Automation.Settings.IsTRUEstring(node.InnerText);
                                break;
                            // If it is UPDATE_DATABASE_METHOD
                            case UPDATE_DATABASE_METHOD:
                                // Enum.Parse is called on the untrimmed text with the
                                // case-sensitive overload. Save writes the member name through
                                // ToString, which this reads back.
                                UpdateDatabaseMethod = (DatabaseConnection.UpdateDatabaseMethodType)Enum.Parse(typeof(DatabaseConnection.UpdateDatabaseMethodType), node.InnerText);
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
        /// Save the settings
        /// </summary>
        public static void Save()
        {
            // Create a plugin setting
            Lanlara.ConfigMaster.Automation.Settings.PlugInSetting settings = new Lanlara.ConfigMaster.Automation.Settings.PlugInSetting(PLUGIN_NAME);
            // Create a xml document
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // Create the root
            settings.Node = doc.CreateElement(PLUGIN_NAME);
            // Add the root parameters
            settings.Node.AppendChild(doc.CreateElement(ELEMENT_PARAMETERS));
            // Add the plugin Parameters
            System.Xml.XmlNode node = doc.CreateElement(SINK_PORT_FOR_CONFIG_MANAGER_SERVER);
            // Every parameter element is appended to settings.Node.FirstChild, the Parameters
            // element created just above, which keeps the nesting that the static constructor
            // expects when it reads the settings back.
            node.InnerText = SinkPortForConfigManagerServer.ToString();
            settings.Node.FirstChild.AppendChild(node);
            node = doc.CreateElement(MACHINE_NAME);
            // MachineName defaults to null, so unless a value was loaded or set, this element is
            // written from a null value.
            node.InnerText = MachineName;
            settings.Node.FirstChild.AppendChild(node);
            node = doc.CreateElement(USE_FULL_TABLES_BACKUP);
            // Booleans are written as "True" or "False", which the loader turns back into flags
            // through IsTRUEstring.
            node.InnerText = UseFullTablesBackup.ToString();
            settings.Node.FirstChild.AppendChild(node);
            node = doc.CreateElement(FULL_TABLES_BACKUP_TIME);
            node.InnerText = FullTablesBackupTime;
            settings.Node.FirstChild.AppendChild(node);
            node = doc.CreateElement(FULL_TABLES_BACKUP_WEEKDAYS);
            StringBuilder strWeekdays = new StringBuilder();
            // Casting each enum value to int means the enum must have an int underlying type, or
            // the foreach cast throws at run time.
            foreach (int day in Enum.GetValues(typeof(Log.WeekDays)))
            {
                // A defined value is written only when all of its bits are set in the flags. If
                // the enum defines 1 and 4 and the flags are 5, the text becomes "1;4;" before
                // trimming. A member equal to zero would always pass this test.
                if ((FullTablesBackupWeekdays & (Log.WeekDays)day) == (Log.WeekDays)day)
                {
                    // Writes the numeric value rather than the name, which Enum.Parse in
                    // LoadParameters still accepts on reload.
                    strWeekdays.Append(day + ";");
                }
            }
            // Removes the trailing separator. With no days set the text is empty, and the loader
            // then parses nothing and leaves the flags at zero.
            node.InnerText = strWeekdays.ToString().TrimEnd(new char[] { ';' });
            settings.Node.FirstChild.AppendChild(node);
            node = doc.CreateElement(IS_BACKUP_RECORDS);
            node.InnerText = IsBackupRecords.ToString();
            settings.Node.FirstChild.AppendChild(node);
            node = doc.CreateElement(IS_USE_RECORDS_CACHE);
            node.InnerText = IsUseRecordsCache.ToString();
            settings.Node.FirstChild.AppendChild(node);
            node = doc.CreateElement(RECORDS_CACHE_SIZE);
            node.InnerText = RecordsCacheSize.ToString();
            settings.Node.FirstChild.AppendChild(node);
            node = doc.CreateElement(MAX_SQL_QUERY_LENGTH);
            node.InnerText = MaxSQLQueryLength.ToString();
            settings.Node.FirstChild.AppendChild(node);
            node = doc.CreateElement(IS_USE_SINGLE_PAGE_QUERY);
            node.InnerText = IsUseSinglePageQuery.ToString();
            settings.Node.FirstChild.AppendChild(node);
            node = doc.CreateElement(IS_SAVE_BOTH_XML_NON_XML);
            node.InnerText = IsSaveBothXmlNonXml.ToString();
            settings.Node.FirstChild.AppendChild(node);
            node = doc.CreateElement(GC_TIMEOUT);
            node.InnerText = GCTimeout.ToString();
            settings.Node.FirstChild.AppendChild(node);
            node = doc.CreateElement(SAVE_ALL_AS_ONE_TRANSACTION);
            node.InnerText = SaveAllAsOneTransaction.ToString();
            settings.Node.FirstChild.AppendChild(node);
            node = doc.CreateElement(IS_USE_MULTI_INSERT);
            node.InnerText = IsUseMultiInsert.ToString();
            settings.Node.FirstChild.AppendChild(node);
            node = doc.CreateElement(UPDATE_DATABASE_METHOD);
            // Written as the enum member name, the form that Enum.Parse in LoadParameters reads
            // back.
            node.InnerText = UpdateDatabaseMethod.ToString();
            settings.Node.FirstChild.AppendChild(node);
            // Save AdditionalDSNs
            SaveAdditionalDSNs(doc, settings.Node.FirstChild);
            // Save
            Lanlara.ConfigMaster.Automation.Settings.SetPlugInSettings(settings);
        }

        /// <summary>
        /// Parses AdditionalDSNs from the additionalDSNs node
        /// </summary>
        /// <param name="additionalDSNs">AdditionalDSNs node</param>
        private static List<string> ParseAdditionalDSNs(System.Xml.XmlNode additionalDSNs)
        {
            // A new list is built on every call, so the result never shares entries with the list
            // it replaces.
            List<string> additionalDSNList = new List<string>();
            // Only direct children are examined, and elements with other names fall through the
            // switch without effect.
            foreach (System.Xml.XmlNode node in additionalDSNs.ChildNodes)
            {
                // A failure while decoding one entry skips only that entry, and the remaining DSNs
                // are still collected.
                try
                {
                    switch (node.Name)
                    {
                        // If it is ADDITIONAL_DSN
                        case ADDITIONAL_DSN:
                            // Only the first child is checked, and it must be named DSN. An
                            // AdditionalDSN element without children, or whose first child has
                            // another name, is ignored.
                            if (node.HasChildNodes && (node.FirstChild.Name == DSN))
                            {
                                // Util.DecodeDSN reverses the EncodeDSN call that
                                // SaveAdditionalDSNs applies, so the list holds the decoded
                                // strings.
                                string dsn = Lanlara.Xml.Util.DecodeDSN(node.FirstChild.InnerText);
                                // Null or empty decoded values are dropped, so the list holds only
                                // non-empty strings.
                                if (!String.IsNullOrEmpty(dsn))
                                    additionalDSNList.Add(dsn);
                            }
                            break;
                    }
                }
                catch
                {
                }
            }
            // Returns an empty list, never null, when no usable entry is found.
            return additionalDSNList;
        }

        /// <summary>
        /// Save AdditionalDSNs to additionalDSNs
        /// </summary>
        /// <param name="doc">XML document</param>
        /// <param name="root">Root parameters</param>
        private static void SaveAdditionalDSNs(System.Xml.XmlDocument doc, System.Xml.XmlNode root)
        {
            // The AdditionalDSNs element is appended after all other parameters, as the last child
            // of the Parameters element.
            System.Xml.XmlNode additionalDSNs = doc.CreateElement(ADDITIONAL_DSNS);
            root.AppendChild(additionalDSNs);
            // AdditionalDSNs must not be null here, because enumerating it is the only step
            // between Save and writing the list.
            foreach (string str in AdditionalDSNs)
            {
                // Each string gets its own AdditionalDSN element with a single DSN child, exactly
                // the shape that ParseAdditionalDSNs requires for the entry to load again.
                System.Xml.XmlNode additionalDSN = doc.CreateElement(ADDITIONAL_DSN);
                additionalDSNs.AppendChild(additionalDSN);
                System.Xml.XmlNode dsn = doc.CreateElement(DSN);
                // The text is stored encoded through Util.EncodeDSN, and ParseAdditionalDSNs
                // decodes it with Util.DecodeDSN on load.
                dsn.InnerText = Lanlara.Xml.Util.EncodeDSN(str);
                additionalDSN.AppendChild(dsn);
            }
        }

        /// <summary>
        /// SinkPortForConfigManagerServer
        /// </summary>
        public static int SinkPortForConfigManagerServer { get; set; }
        /// <summary>
        /// MachineName
        /// </summary>
        public static string MachineName { get; set; }
        /// <summary>
        /// UseFullTablesBackup
        /// </summary>
        public static bool UseFullTablesBackup { get; set; }
        /// <summary>
        /// FullTablesBackupTime
        /// </summary>
        public static string FullTablesBackupTime { get; set; }
        /// <summary>
        /// FullTablesBackupWeekdays
        /// </summary>
        public static Log.WeekDays FullTablesBackupWeekdays { get; set; }
        /// <summary>
        /// IsBackupRecords
        /// </summary>
        public static bool IsBackupRecords { get; set; }
        /// <summary>
        /// IsUseRecordsCache
        /// </summary>
        public static bool IsUseRecordsCache { get; set; }
        /// <summary>
        /// RecordsCacheSize
        /// </summary>
        public static int RecordsCacheSize { get; set; }
        /// <summary>
        /// AdditionalDSNs
        /// </summary>
        public static List<string> AdditionalDSNs { get; set; }
        /// <summary>
        /// MaxSQLQueryLength
        /// </summary>
        public static int MaxSQLQueryLength { get; set; }
        /// <summary>
        /// IsUseSinglePageQuery
        /// </summary>
        public static bool IsUseSinglePageQuery { get; set; }
        /// <summary>
        /// IsSaveBothXmlNonXml
        /// </summary>
        public static bool IsSaveBothXmlNonXml { get; set; }
        /// <summary>
        /// GCTimeout
        /// </summary>
        public static int GCTimeout { get; set; }
        /// <summary>
        /// SaveAllAsOneTransaction
        /// </summary>
        public static bool SaveAllAsOneTransaction { get; set; }
        /// <summary>
        /// IsUseMultiInsert
        /// </summary>
        public static bool IsUseMultiInsert { get; set; }
        /// <summary>
        /// UpdateDatabaseMethod
        /// </summary>
        public static DatabaseConnection.UpdateDatabaseMethodType UpdateDatabaseMethod { get; set; }
    }
}
