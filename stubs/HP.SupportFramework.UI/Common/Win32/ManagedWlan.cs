// Stand-in for the support framework's ManagedWlan and Wlan: a wrapper of the Windows WLAN API
// (wlanapi.dll), a device interface. Here no WLAN client is present: OpenHandle answers false.
using System;

namespace IXVEVO.SupportFramework.Common.Win32
{
    public static class Wlan
    {
        [Flags]
        public enum WlanAvailableNetworkFlags
        {
            Connected = 1,
            HasProfile = 2
        }

        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        public struct WlanInterfaceInfo
        {
            public Guid interfaceGuid;
        }

        public struct WlanAvailableNetwork
        {
            public Dot11Ssid dot11Ssid;
            public uint wlanSignalQuality;
            public WlanAvailableNetworkFlags flags;
        }
    }

    public class ManagedWlan
    {
        /// <summary>
        /// Opens the WLAN client; false when there is none.
        /// </summary>
        public bool OpenHandle()
        {
            return false;
        }

        public void CloseHandle()
        {
        }

        public Wlan.WlanInterfaceInfo[] EnumInterfaces()
        {
            return new Wlan.WlanInterfaceInfo[0];
        }

        public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(Guid interfaceGuid, ref bool includeHidden)
        {
            return new Wlan.WlanAvailableNetwork[0];
        }

        public static string GetStringForSSID(Wlan.Dot11Ssid ssid)
        {
            return System.Text.Encoding.ASCII.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
        }
    }
}
