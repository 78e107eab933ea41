using System;
using Lanlara.ConfigMaster.Automation;
using System.Reflection;
using System.Xml;

namespace Lanlara.BelveLix
{
    /// <summary>
    /// Класс предназначен для работы с настройками плагина
    /// </summary>
    internal class BelveLixPluginSettings
    {
        /// <summary>
        /// Load only reads children of this element; any other child of the plug-in node is
        /// skipped.
        /// </summary>
        private const string ELEMENT_PARAMETERS = "Parameters";

        private const string LICENSE_FOLDER_NAME = "LicenseFolder";
        private const string SIGN_KEYS_FOLDER_NAME = "SignKeysFolder";

        private const string TERMINAL_REPORT_COLUMNS = "TerminalReportColumns";
        private const string TERMINAL_REPORT_FILE = "TerminalReportFile";
        private const string TERMINAL_REPORT_CSV_DELIMITER = "TerminalReportCSVDelimiter";
        private const string TERMINAL_REPORT_MULTINODE_DELIMITER = "TerminalReportMultinodeDelimiter";
        private const string TERMINAL_REPORT_PAGE_NODE_SIZE = "TerminalReportPageNodeSize";

        /// <summary>
        /// Constructor
        /// </summary>
        internal BelveLixPluginSettings()
        {
            // The class is used only through its static members, so creating an instance is
            // refused.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Static constructor
        /// </summary>
        static BelveLixPluginSettings()
        {
            // Defaults are set before Load so that any element missing from the stored settings
            // keeps these values.
            SignKeysFolder = "";
            LicenseFolder = "";
            TerminalReportColumns = "";
            TerminalReportFile = "";
            TerminalReportCSVDelimiter = ";";
            TerminalReportMultinodeDelimiter = ",";
            TerminalReportPageNodeSize = 400;
            // Load runs the first time any member of the class is touched. If it throws here, the
            // runtime wraps it in a TypeInitializationException and the
            // class stays unusable for the rest of the process.
            Load();
        }

        /// <summary>
        /// Метод предназначен для загрузки настроек
        /// </summary>
        public static void Load()
        {
            // The settings are keyed by this assembly's name, the same name Save writes under.
            // Renaming the assembly leaves any previously stored settings unread.
            Settings.PlugInSetting setting = Settings.GetPlugInSettings(Assembly.GetExecutingAssembly().GetName().Name);

            if (setting != null)
            {
                XmlNode node = setting.Node;
                if (node != null)
                {
                    // Every Parameters child found is applied in document order, so a later
                    // element overwrites a value set by an earlier one.
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        switch (childNode.Name)
                        {
                            case ELEMENT_PARAMETERS:
                                LoadParameters(childNode);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Метод предназначен для загрузки параметров
        /// </summary>
        /// <param name="rootParameters">Корневой элемент параметров</param>
        private static void LoadParameters(XmlNode rootParameters)
        {
            // A missing or empty Parameters element leaves every property at its current value.
            if ((rootParameters != null) && (rootParameters.HasChildNodes))
            {
                foreach (XmlNode childNode in rootParameters.ChildNodes)
                {
                    // Element names are matched case-sensitively. Unknown names are ignored, so
                    // older or newer files still load the elements they share with this list.
                    switch (childNode.Name)
                    {
                        case LICENSE_FOLDER_NAME:
                            LicenseFolder = childNode.InnerText;
                            break;
                        case SIGN_KEYS_FOLDER_NAME:
                            SignKeysFolder = childNode.InnerText;
                            break;
                        case TERMINAL_REPORT_COLUMNS:
                            TerminalReportColumns = childNode.InnerText;
                            break;
                        case TERMINAL_REPORT_FILE:
                            TerminalReportFile = childNode.InnerText;
                            break;
                        case TERMINAL_REPORT_CSV_DELIMITER:
                            TerminalReportCSVDelimiter = childNode.InnerText;
                            break;
                        case TERMINAL_REPORT_MULTINODE_DELIMITER:
                            TerminalReportMultinodeDelimiter = childNode.InnerText;
                            break;
                        case TERMINAL_REPORT_PAGE_NODE_SIZE:
                            // Text that is not an integer, such as an empty element, leaves the
                            // current value in place and the remaining elements are still read.
                            int pageNodeSize;
                            if (int.TryParse(childNode.InnerText, out pageNodeSize))
                                TerminalReportPageNodeSize = pageNodeSize;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Метод предназначен для сохранения настроек
        /// </summary>
        public static void Save()
        {
            // A new setting object is built from scratch, so the stored node is replaced as a
            // whole rather than merged with what was loaded.
            Settings.PlugInSetting setting = new Settings.PlugInSetting(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);

            XmlDocument doc = new XmlDocument();

            // The root element is named after the assembly, matching the key Load looks up.
            setting.Node = doc.CreateElement(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);

            //Добавление корневого элемента параметров
            setting.Node.AppendChild(doc.CreateElement(ELEMENT_PARAMETERS));

            XmlNode node = doc.CreateElement(LICENSE_FOLDER_NAME);
            node.InnerText = LicenseFolder;
            // FirstChild is the Parameters element because it is the only child appended to the
            // root. Adding another child before it would redirect every value below.
            setting.Node.FirstChild.AppendChild(node);

            node = doc.CreateElement(SIGN_KEYS_FOLDER_NAME);
            node.InnerText = SignKeysFolder;
            setting.Node.FirstChild.AppendChild(node);
 
            node = doc.CreateElement(TERMINAL_REPORT_COLUMNS);
            node.InnerText = TerminalReportColumns;
            setting.Node.FirstChild.AppendChild(node);

            node = doc.CreateElement(TERMINAL_REPORT_FILE);
            node.InnerText = TerminalReportFile;
            setting.Node.FirstChild.AppendChild(node);

            node = doc.CreateElement(TERMINAL_REPORT_CSV_DELIMITER);
            node.InnerText = TerminalReportCSVDelimiter;
            setting.Node.FirstChild.AppendChild(node);

            node = doc.CreateElement(TERMINAL_REPORT_MULTINODE_DELIMITER);
            node.InnerText = TerminalReportMultinodeDelimiter;
            setting.Node.FirstChild.AppendChild(node);

            node = doc.CreateElement(TERMINAL_REPORT_PAGE_NODE_SIZE);
            // Written with ToString so that Load's int.TryParse can parse it back.
            node.InnerText = TerminalReportPageNodeSize.ToString();
            setting.Node.FirstChild.AppendChild(node);

            // Every property is written on each save, including empty strings, so a reload gives
            // back exactly these values.
            Settings.SetPlugInSettings(setting);
        }

        /// <summary>
        /// Путь к папке с лицензиями
        /// </summary>
        public static string LicenseFolder { get; set; }

        /// <summary>
        /// Путь к папке с ключами для подписи
        /// </summary>
        public static string SignKeysFolder { get; set; }

        // свойства для установки параметров генерации отчета по терминалам
        public static string TerminalReportColumns { get; set; }

        public static string TerminalReportFile { get; set; }

        public static string TerminalReportCSVDelimiter { get; set; }

        public static string TerminalReportMultinodeDelimiter { get; set; }

        public static int TerminalReportPageNodeSize { get; set; }
    }
}
