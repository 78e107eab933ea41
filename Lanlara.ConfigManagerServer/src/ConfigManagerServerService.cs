/*
 * Runs as a Windows service that, on start, configures one database connection from the program
 * and plug-in settings, opens it, and exposes the connection's proxy to remote clients over a TCP
 * remoting channel. On stop it takes these down in the reverse order. The proxy and channel fields
 * carry that state from OnStart to OnStop, so OnStop relies on OnStart having set both. The
 * connection is fully configured before Open is called. The proxy is marshalled before the channel
 * is registered, so clients can reach it only once the channel is listening.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.ServiceProcess;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
using Lanlara.LogRoute;
using Lanlara.Xml;

namespace Lanlara.ConfigManagerServer
{
    /// <summary>
    /// The Windows service "UNIPOS Config Manager server": opens the database of the settings'
    /// RecentDSN (and AdditionalDSNs) and publishes DatabaseConnectionProxy over .NET Remoting TCP
    /// as tcp://MachineName:SinkPortForConfigManagerServer/DatabaseConnectionProxy (MachineName
    /// empty: localhost).
    /// </summary>
    public class ConfigManagerServerService : ServiceBase
    {
        /// <summary>
        /// Also assigned as ServiceName in the constructor, so this is the name the service control
        /// manager knows the service by.
        /// </summary>
        public const string LocalServiceName = "ConfigManagerServer";

        /// <summary>
        /// Both fields are set in OnStart and used in OnStop; they stay null until OnStart has run.
        /// </summary>
        private TcpChannel channel;
        private DatabaseConnectionProxy proxy;

        public ConfigManagerServerService()
        {
            ServiceName = LocalServiceName;
        }

        /// <summary>
        /// The entry point hands the service to the service control manager, which then calls
        /// OnStart and OnStop.
        /// </summary>
        static void Main()
        {
            Run(new ConfigManagerServerService());
        }

        protected override void OnStart(string[] args)
        {
            // The log level is set before the start-up entry is written, so that entry and any
            // error raised while opening the database are logged at the configured level.
            Log.Level = Settings.LogLevel;
            Log.OnApplicationStarted(ServiceName, Assembly.GetExecutingAssembly().GetName().Version.ToString(), Util.GetProgramFolder(), 7);
            Messages.Language = Settings.Language;

            // the server's connection (it loads the plug-ins of the Scripts folder) takes the
            // settings; its remote GetConfig/SetConfig work on the file they are read from
            proxy = new DatabaseConnectionProxy();
            DatabaseConnection connection = proxy.Instance;
            connection.SettingsPath = Settings.SettingsPath;
            connection.RecentDSN = Settings.RecentDSN;
            connection.AdditionalDSNs = ConfigManagerServerPluginSettings.AdditionalDSNs;
            connection.IsBackupRecords = ConfigManagerServerPluginSettings.IsBackupRecords;
            connection.IsUseRecordsCache = ConfigManagerServerPluginSettings.IsUseRecordsCache;
            connection.RecordsCacheSize = ConfigManagerServerPluginSettings.RecordsCacheSize;
            connection.MaxSQLQueryLength = ConfigManagerServerPluginSettings.MaxSQLQueryLength;
            connection.IsUseSinglePageQuery = ConfigManagerServerPluginSettings.IsUseSinglePageQuery;
            connection.DefaultIsSaveBothXmlNonXml = ConfigManagerServerPluginSettings.IsSaveBothXmlNonXml;
            connection.GCTimeout = ConfigManagerServerPluginSettings.GCTimeout;
            connection.SaveAllAsOneTransaction = ConfigManagerServerPluginSettings.SaveAllAsOneTransaction;
            connection.IsUseMultiInsert = ConfigManagerServerPluginSettings.IsUseMultiInsert;
            connection.UpdateDatabaseMethod = ConfigManagerServerPluginSettings.UpdateDatabaseMethod;
            // Open comes last so the connection opens with all the settings above. If it throws,
            // OnStart ends before the proxy is published or any channel is registered.
            connection.Open();

            // Publishes this single proxy instance under the URI DatabaseConnectionProxy, so every
            // client works with the same connection object instead of a new one per call.
            RemotingServices.Marshal(proxy, "DatabaseConnectionProxy");

            // A null or empty MachineName falls back to localhost; for example, MachineName ""
            // gives host "localhost". That host is both resolved for the bind address and
            // advertised as machineName.
            string host = string.IsNullOrEmpty(ConfigManagerServerPluginSettings.MachineName) ? "localhost" : ConfigManagerServerPluginSettings.MachineName;
            IDictionary properties = new Hashtable();
            properties["port"] = ConfigManagerServerPluginSettings.SinkPortForConfigManagerServer;
            // Binds to the first IPv4 address the host resolves to. First throws
            // InvalidOperationException when there is none, and the service start then fails.
            properties["bindTo"] = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
            properties["machineName"] = host;
            // clients pass delegates and MarshalByRef objects, so the full type filter level
            channel = new TcpChannel(properties, new BinaryClientFormatterSinkProvider(),
                new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full });
            // Registering the channel starts listening on the configured port.
            ChannelServices.RegisterChannel(channel, false);
        }

        protected override void OnStop()
        {
            // Remote access to the proxy is cut first, then the channel stops listening, and only
            // then is the underlying connection disposed, so calls are cut off before the
            // connection they use goes away.
            RemotingServices.Disconnect(proxy);
            ChannelServices.UnregisterChannel(channel);
            proxy.Instance.Dispose();
            Log.OnApplicationStopped();
        }
    }
}
