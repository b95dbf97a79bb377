/*
 * Installs or uninstalls a Windows service through a TransactedInstaller, which rolls the whole
 * install back if any installer fails.
 */
using System;
using System.Collections;
using System.Configuration.Install;

namespace IXVEVO.ActiveHealth.Commons.Utils
{
    public class ServiceUtils
    {
        //  Method to install a windows service
        public static void InstallService(Installer serviceInstaller)
        {
            TransactedInstaller ti = new TransactedInstaller();
            ti.Installers.Add(serviceInstaller);
            String path = serviceInstaller.GetType().Assembly.Location;
            // assemblypath points at the assembly defining serviceInstaller's type, which service
            // installers read as the executable path.
            ti.Context = new InstallContext(null, new[] { String.Format("/assemblypath={0}", path) });
            ti.Install(new Hashtable());
        }

        //  Method to uninstall a windows service
        public static void UninstallService(Installer serviceInstaller)
        {
            TransactedInstaller ti = new TransactedInstaller();
            ti.Installers.Add(serviceInstaller);
            String path = serviceInstaller.GetType().Assembly.Location;
            ti.Context = new InstallContext(null, new[] { String.Format("/assemblypath={0}", path) });
            // Uninstall gets null as saved state, whereas Install above starts from an empty
            // Hashtable.
            ti.Uninstall(null);
        }
    }
}
