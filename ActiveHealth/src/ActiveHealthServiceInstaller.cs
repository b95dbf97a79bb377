using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace IXVEVO.ActiveHealth.Core
{
    /// <summary>
    /// Registers ActiveHealth.exe with the service control manager, as a service of the local
    /// system account that starts on demand (ServiceUtils installs it for --install-service).
    /// </summary>
    [RunInstaller(true)]
    public class ActiveHealthServiceInstaller : Installer
    {
        public ActiveHealthServiceInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = "IXVEVO Active Health",
                DisplayName = "IXVEVO Active Health",
                Description = "Collects the IXVEVO Active Health data of this device",
                StartType = ServiceStartMode.Manual
            });
        }
    }
}
