using System.IO;
using System.Windows.Forms;
using Lanlara.Xml;

namespace Lanlara.ConfigMaster
{
    /// <summary>
    /// Opens a topic of the program's help file, ConfigManager.chm beside the program; without
    /// the file nothing is shown.
    /// </summary>
    public static class ContextHelp
    {
        private const string HelpFileName = "ConfigManager.chm";

        public static void Show(Form owner, string topicId)
        {
            string helpFile = Util.GetProgramFolder() + HelpFileName;
            if (File.Exists(helpFile))
            {
                Help.ShowHelp(owner, helpFile, HelpNavigator.TopicId, topicId);
            }
        }
    }
}
