using System.Collections.Generic;
using System.ServiceProcess;
using System.ComponentModel.Design;

namespace Lanlara.ConfigManagerServer
{
    /// <summary>
    /// RunInstaller(true) lets installer tools find this class and run it when the service is
    /// installed.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private readonly System.ServiceProcess.ServiceProcessInstaller
           serviceProcessInstaller1;
        private readonly System.ServiceProcess.ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            // Both installers must be created and configured before they are added to Installers
            // at the end of the constructor.
            serviceProcessInstaller1 =
                new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();

            // Runs under the system account.
            serviceProcessInstaller1.Account =
                ServiceAccount.LocalSystem;
            // Don't use a specific username and password.
            serviceProcessInstaller1.Password = null;
            // With the LocalSystem account, no credentials are needed, so none are prompted for.
            serviceProcessInstaller1.Username = null;

            // Registers with the Service Control Manager as
            // an auto start service.
            serviceInstaller1.ServiceName = ConfigManagerServerService.LocalServiceName;
            // The service name comes from the service class, so the installed name and the name
            // the service runs under stay in step.
            serviceInstaller1.Description = "UNIPOS Config Manager server";
            // Automatic start type makes the service start when the machine boots.
            serviceInstaller1.StartType = ServiceStartMode.Automatic;

            // Installers is a collection of service installers the project installer
            // must contain in order to install this service.
            Installers.AddRange(
                new System.Configuration.Install.Installer[] {
                    serviceProcessInstaller1,serviceInstaller1});
        }

        public void Dispose()
        {
            if (serviceProcessInstaller1 != null)
                serviceProcessInstaller1.Dispose();
            if (serviceInstaller1 != null)
                serviceInstaller1.Dispose();
            base.Dispose();
        }
    }
}
