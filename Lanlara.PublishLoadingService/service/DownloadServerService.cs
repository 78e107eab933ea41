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
using Lanlara.LogRoute;
using Lanlara.PublishLibrary;
using Lanlara.PublishLoadingCommandProcessor;
using Lanlara.Xml;

namespace Lanlara.PublishLoadingService
{
    /// <summary>
    /// The Windows service "UNIPOS Download server": publishes CommandProcessorProxy over .NET
    /// Remoting TCP as tcp://host:port/CommandProcessorProxy, host and port taken from
    /// PublishPluginSettings.PublishServerAddressPort (default localhost:8686), the address its
    /// clients are given.
    /// </summary>
    public class DownloadServerService : ServiceBase
    {
        public const string LocalServiceName = "DownloadServer";

        private TcpChannel channel;
        private CommandProcessorProxy proxy;

        public DownloadServerService()
        {
            ServiceName = LocalServiceName;
        }

        static void Main()
        {
            Run(new DownloadServerService());
        }

        protected override void OnStart(string[] args)
        {
            Log.Level = Settings.LogLevel;
            Log.OnApplicationStarted(ServiceName, Assembly.GetExecutingAssembly().GetName().Version.ToString(), Util.GetProgramFolder(), 7);
            Messages.Language = Settings.Language;

            // the processor starts (databases, loader, plug-ins) before clients can reach it
            proxy = new CommandProcessorProxy();
            RemotingServices.Marshal(proxy, "CommandProcessorProxy");

            string[] hostPort = PublishPluginSettings.PublishServerAddressPort.Split(':');
            IDictionary properties = new Hashtable();
            properties["port"] = Convert.ToInt32(hostPort[1]);
            properties["bindTo"] = Dns.GetHostAddresses(hostPort[0]).First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
            properties["machineName"] = hostPort[0];
            // clients pass delegates and MarshalByRef objects, so the full type filter level
            channel = new TcpChannel(properties, new BinaryClientFormatterSinkProvider(),
                new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full });
            ChannelServices.RegisterChannel(channel, false);
        }

        protected override void OnStop()
        {
            RemotingServices.Disconnect(proxy);
            ChannelServices.UnregisterChannel(channel);
            proxy.Instance.Dispose();
            Log.OnApplicationStopped();
        }
    }
}
