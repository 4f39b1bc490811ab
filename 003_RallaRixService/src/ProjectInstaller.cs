/*
 * Describes the service to the installer tools: it runs under the LocalSystem account and starts
 * automatically with the system.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace RallaRixService
{
    /// <summary>
    /// Registers the service "RallaRixService"; used by --install and --uninstall.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            // The service is registered and controlled by this ServiceName, which is the same
            // string SCService sets in its constructor.
            Installers.Add(new ServiceInstaller { ServiceName = "RallaRixService", DisplayName = "RallaRixService", StartType = ServiceStartMode.Automatic });
        }
    }
}
