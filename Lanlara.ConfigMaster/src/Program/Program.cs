using System;
using System.Reflection;
using System.Windows.Forms;
using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara.Xml;
using Application = Lanlara.ConfigMaster.Automation.Application;
using Settings = Lanlara.ConfigMaster.Automation.Settings;

namespace Lanlara.ConfigMaster
{
    /// <summary>
    /// ConfigManager: the log, the messages and the settings, the main window, the user's log-in,
    /// the plug-ins beside the program, and the window until it is closed.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            Log.OnApplicationStarted("ConfigManager", Assembly.GetExecutingAssembly().GetName().Version.ToString(), Util.GetProgramFolder(), 7);
            try
            {
                Application application = Start();
                if (LogIn(application.ConfigManagerSecurityInstance))
                {
                    application.LoadPlugins(Util.GetProgramFolder());
                    System.Windows.Forms.Application.Run((Form)application.Window.MainWindowInstance);
                }
            }
            finally
            {
                Log.OnApplicationStopped();
            }
        }

        /// <summary>
        /// The database of the settings' DSN when configurations are kept there, its messages over
        /// the program's own, the settings' language among them, and the Application with its main window.
        /// </summary>
        public static Application Start()
        {
            Log.Write(Messages.Get("FullProgramName"));
            DatabaseWrapper db = null;
            if (Settings.Storage == Settings.StorageType.Database)
            {
                try
                {
                    db = new DatabaseWrapper();
                    db.IsUseConfigManagerServer = Settings.IsUseConfigManagerServer;
                    db.ConfigManagerServerAddressPort = Settings.ConfigManagerServerAddressPort;
                    db.SinkPortForConfigManagerServer = Settings.SinkPortForConfigManagerServer;
                    db.Open(Settings.RecentDSN);
                    db.LoadMessagesFromDB();
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    MessagesGUI.DisplayError(ex.Message);
                    db = null;
                }
            }
            try
            {
                Messages.Language = Settings.Language;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                MessagesGUI.DisplayError(ex.Message);
                Messages.Language = "en";
            }
            return new Application(new ConfigManagerSecurity(db), db);
        }

        /// <summary>
        /// Reads the users and lets one log in; false, after the program's own message, when that
        /// cannot happen.
        /// </summary>
        public static bool LogIn(ConfigManagerSecurity security)
        {
            try
            {
                string result;
                if (!security.Load(out result))
                {
                    MessagesGUI.DisplayError(result);
                    return false;
                }
                if (!security.Login())
                    return false;
                security.Save();
                return true;
            }
            catch (LoginException)
            {
                return false;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                MessagesGUI.DisplayError(ex.Message);
                return false;
            }
        }
    }
}
