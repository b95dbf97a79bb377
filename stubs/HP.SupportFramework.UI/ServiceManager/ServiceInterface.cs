// Stand-in for the support framework's service interface (ServiceInterface over InterfaceBase): the
// calls a program makes to the support application's Windows service, which works with the
// machine's rights. Here the stand-in does that work itself: the UEFI diagnostics results the
// service collects (UEFIDiagnostics.xml in the framework's data folder) and the removal of a
// device's noCO count from the registry.
using System;
using System.IO;
using IXVEVO.SupportFramework.Common.AppProperties;
using Microsoft.Win32;

namespace IXVEVO.SupportFramework.ServiceManager.Interfaces
{
    public abstract class InterfaceBase
    {
        /// <summary>
        /// Ends the program's connection to the service.
        /// </summary>
        public virtual void Close()
        {
        }
    }

    public class ServiceInterface : InterfaceBase
    {
        private static ServiceInterface _instance;

        public static ServiceInterface Instance
        {
            get { return _instance ?? (_instance = new ServiceInterface()); }
        }

        /// <summary>
        /// The UEFI diagnostics results (payload/element list), "" when none were collected.
        /// </summary>
        public string GetUEFIDiagnosticResult()
        {
            string file = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\HP Support Framework\UEFIDiagnostics.xml";
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>
        /// Removes the device's noCO value once it has been reported.
        /// </summary>
        public void DeleteNoCO(string serialNumber)
        {
            using (RegistryKey device = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\Devices\" + serialNumber, true))
            {
                if (device != null)
                {
                    device.DeleteValue("noCO", false);
                }
            }
        }
    }
}
