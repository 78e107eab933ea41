/*
 * Reads and writes this plugin's section of the system settings, keyed by the executing assembly's
 * name. The static constructor runs Load once before first use; Load walks the section's child
 * elements and hands each Parameters element to LoadParameters, while Save builds a fresh section
 * holding one empty Parameters element and passes it to Settings.SetPlugInSettings.
 */
namespace Lanlara.WizardPlugin
{
    using System;
    using System.Reflection;
    using System.Xml;
    using Settings = Lanlara.ConfigMaster.Automation.Settings;
    using PlugInSetting = Lanlara.ConfigMaster.Automation.Settings.PlugInSetting;

    internal class WizardPluginSettings
    {
        private const string ELEMENT_PARAMETERS = "Parameters";

        internal WizardPluginSettings()
        {
            // Instances are refused, so the type is used only through its static members.
            throw new NotSupportedException();
        }

        static WizardPluginSettings()
        {
            Load();
        }

        /// <summary>
        /// Загрузка настроек модуля из файла системных настроек
        /// </summary>
        public static void Load()
        {
            PlugInSetting setting = Settings.GetPlugInSettings(Assembly.GetExecutingAssembly().GetName().Name);
            // A missing section or null node makes Load do nothing, so absent settings are not an
            // error.
            if (setting != null)
            {
                XmlNode moduleNode = setting.Node;
                if (moduleNode != null)
                {
                    foreach (XmlNode node in moduleNode.ChildNodes)
                    {
                        // Other element names are skipped, and matching is exact and
                        // case-sensitive.
                        switch (node.Name)
                        {
                            case ELEMENT_PARAMETERS:
                                LoadParameters(node);
                                break;
                        }
                    }
                }
            }
        }

        private static void LoadParameters(XmlNode rootParameters)
        {
            if (rootParameters != null && rootParameters.HasChildNodes)
            {
                foreach (XmlNode node in rootParameters.ChildNodes)
                {
                }
            }
        }

        /// <summary>
        /// Сохранение параметров по умолчанию в файл системных настроек
        /// </summary>
        public static void Save()
        {
            PlugInSetting setting = new PlugInSetting(Assembly.GetExecutingAssembly().GetName().Name);
            XmlDocument doc = new XmlDocument();
            // The section element is named after the assembly, the same key Load reads by.
            setting.Node = doc.CreateElement(Assembly.GetExecutingAssembly().GetName().Name);
            setting.Node.AppendChild(doc.CreateElement(ELEMENT_PARAMETERS));
            Settings.SetPlugInSettings(setting);
        }
    }
}
