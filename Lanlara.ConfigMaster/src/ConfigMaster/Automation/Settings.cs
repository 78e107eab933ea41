using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using Lanlara.LogRoute;
using Lanlara.Xml;

namespace Lanlara.ConfigMaster.Automation
{
    /// <summary>
    /// The program's settings, read from and written to Settings.xml in the program folder: one element per setting
    /// under the root "Settings", and the plug-ins' own settings under "Settings/PlugIn", one
    /// element per plug-in, named after it.
    /// </summary>
    public static class Settings
    {
        public enum StorageType
        {
            Database,
            DataBase = Database,
            File,
            FileSystem = File,
            Disk = File,
            FTP,
            LocaStore,
            ServerDb
        }

        public class PlugInSetting
        {
            public PlugInSetting(string name)
            {
                Name = name;
            }

            internal string Name { get; private set; }

            public XmlNode Node { get; set; }
        }

        private const string SettingsFileName = "Settings.xml";
        private const string RootNode = "Settings";
        private const string PlugInNode = "PlugIn";

        private static readonly object lockObject = new object();

        public static string SettingsPath
        {
            get { return Util.GetProgramFolder() + SettingsFileName; }
        }

        /// <summary>
        /// The file as it is now (others, like the download server's SetConfig, rewrite it); a
        /// missing or unreadable file gives an empty "Settings" document, so every setting has its
        /// default.
        /// </summary>
        private static XmlDocument Load()
        {
            XmlDocument settings = new XmlDocument();
            try
            {
                if (File.Exists(SettingsPath))
                    settings.Load(SettingsPath);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                settings = new XmlDocument();
            }
            if (settings.DocumentElement == null)
                settings.AppendChild(settings.CreateElement(RootNode));
            return settings;
        }

        private static void Save(XmlDocument settings)
        {
            if (File.Exists(SettingsPath))
                File.SetAttributes(SettingsPath, FileAttributes.Normal);
            settings.Save(SettingsPath);
        }

        private static string GetValue(string name)
        {
            lock (lockObject)
            {
                XmlNode node = Load().DocumentElement[name];
                return node != null ? node.InnerText : null;
            }
        }

        internal static void SetValue(string name, string value)
        {
            lock (lockObject)
            {
                XmlDocument settings = Load();
                XmlNode node = settings.DocumentElement[name] ?? settings.DocumentElement.AppendChild(settings.CreateElement(name));
                node.InnerText = value ?? "";
                Save(settings);
            }
        }

        private static bool GetBool(string name, bool defaultValue)
        {
            string value = GetValue(name);
            return string.IsNullOrEmpty(value) ? defaultValue : IsTRUEstring(value);
        }

        private static int GetInt(string name, int defaultValue)
        {
            int value;
            return int.TryParse(GetValue(name), out value) ? value : defaultValue;
        }

        public static bool IsTRUEstring(string value)
        {
            return value != null && value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null when the settings cannot be read; otherwise a setting whose Node is null when the
        /// plug-in has stored nothing yet.
        /// </summary>
        public static PlugInSetting GetPlugInSettings(string pluginName)
        {
            try
            {
                lock (lockObject)
                {
                    XmlNode plugIns = Load().DocumentElement[PlugInNode];
                    return new PlugInSetting(pluginName) { Node = plugIns != null ? plugIns[pluginName] : null };
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return null;
        }

        /// <summary>
        /// Replaces the plug-in's element under "Settings/PlugIn" with the setting's node and
        /// writes the file.
        /// </summary>
        public static void SetPlugInSettings(PlugInSetting setting)
        {
            try
            {
                lock (lockObject)
                {
                    XmlDocument settings = Load();
                    XmlNode plugIns = settings.DocumentElement[PlugInNode] ??
                                      settings.DocumentElement.AppendChild(settings.CreateElement(PlugInNode));
                    XmlNode old = plugIns[setting.Name];
                    if (old != null)
                        plugIns.RemoveChild(old);
                    if (setting.Node != null)
                        plugIns.AppendChild(settings.ImportNode(setting.Node, true));
                    Save(settings);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Database (by RecentDSN) unless the settings say otherwise.
        /// </summary>
        public static StorageType Storage
        {
            get
            {
                StorageType storage;
                return Enum.TryParse(GetValue("Storage"), true, out storage) ? storage : StorageType.Database;
            }
            internal set { SetValue("Storage", value.ToString()); }
        }

        public static string RecentDSN
        {
            get { return GetValue("RecentDSN"); }
            internal set { SetValue("RecentDSN", value); }
        }

        /// <summary>
        /// Whether the database is reached through ConfigManagerServer at ConfigManagerServerAddressPort,
        /// which calls back on a port of SinkPortForConfigManagerServer (one port or a range).
        /// </summary>
        public static bool IsUseConfigManagerServer
        {
            get { return GetBool("IsUseConfigManagerServer", false); }
        }

        public static string ConfigManagerServerAddressPort
        {
            get { return GetValue("ConfigManagerServerAddressPort") ?? "localhost:8688"; }
        }

        public static string SinkPortForConfigManagerServer
        {
            get { return GetValue("SinkPortForConfigManagerServer") ?? "8689-8699"; }
        }

        /// <summary>
        /// The messages' language code; "en", that of the shipped messages, unless the settings say otherwise.
        /// </summary>
        public static string Language
        {
            get { return GetValue("Language") ?? "en"; }
        }

        public static bool UseBigIcons
        {
            get { return GetBool("UseBigIcons", false); }
        }

        public static bool DockableInterface
        {
            get { return GetBool("DockableInterface", false); }
        }

        public static bool NoLinesAndPlusSignStyle
        {
            get { return GetBool("NoLinesAndPlusSignStyle", false); }
        }

        public static int PageNodeSize
        {
            get { return GetInt("PageNodeSize", 500); }
        }

        public static Log.LogLevel LogLevel
        {
            get
            {
                Log.LogLevel level;
                return Enum.TryParse(GetValue("LogLevel"), true, out level) ? level : Log.LogLevel.System;
            }
        }

        /// <summary>
        /// The font as the hex of its binary serialisation, as CreateFontFromString reads it.
        /// </summary>
        public static string FontString
        {
            get { return GetValue("FontString"); }
        }

        /// <summary>
        /// Null for an empty string or one that does not hold a serialised font.
        /// </summary>
        public static Font CreateFontFromString(string fontString)
        {
            if (string.IsNullOrEmpty(fontString))
                return null;
            try
            {
                using (MemoryStream ms = new MemoryStream(HexCoder.FromHexToByte(fontString)))
                {
                    return new BinaryFormatter().Deserialize(ms) as Font;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return null;
        }

        public static string ReportBugFolder
        {
            get { return GetValue("ReportBugFolder"); }
        }

        public static string ReportBugEmailFrom
        {
            get { return GetValue("ReportBugEmailFrom"); }
        }

        public static string ReportBugEmailFromPassword
        {
            get { return GetValue("ReportBugEmailFromPassword"); }
        }

        public static string ReportBugEmailSMTPHost
        {
            get { return GetValue("ReportBugEmailSMTPHost"); }
        }

        public static int ReportBugEmailSMTPPort
        {
            get { return GetInt("ReportBugEmailSMTPPort", 25); }
        }

        public static bool ReportBugEmailSMTPUseSSL
        {
            get { return GetBool("ReportBugEmailSMTPUseSSL", false); }
        }
    }
}
