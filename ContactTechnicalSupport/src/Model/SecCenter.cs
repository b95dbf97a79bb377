/*
 * Queries Windows Security Center health through wscapi.dll and turns the result into a "1", "0"
 * or "" status string. GetSecurityProviderHealth passes a provider value to the native call and
 * maps the returned integer to the exactly matching enum member. The two status methods each ask
 * about one provider and differ only in how NOTMONITORED is treated.
 */
using System;
using System.Runtime.InteropServices;

namespace ContactTechnicalSupport.Model
{
    internal static class SecCenter
    {
        [Flags]
        public enum WSC_SECURITY_PROVIDER_HEALTH
        {
            WSC_SECURITY_PROVIDER_HEALTH_GOOD = 0,
            WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED = 0x00000001, // monitoring is disabled
            WSC_SECURITY_PROVIDER_HEALTH_POOR = 0x00000002, // health of the monitored item is POOR
            WSC_SECURITY_PROVIDER_HEALTH_SNOOZE = 0x00000003, // health is poor, but its not bugging the end user
            WSC_SECURITY_PROVIDER_HEALTH_UNKNOWN = 0x00000004
        }

        [DllImport("wscapi.dll")]
        public static extern int WscGetSecurityProviderHealth(int inValue, ref int outValue);

        public static WSC_SECURITY_PROVIDER_HEALTH GetSecurityProviderHealth(int inputValue)
        {
            // -1 matches no member. If the call leaves it unchanged, or writes any value outside 0
            // to 4, the result is UNKNOWN.
            int health = -1;
            WscGetSecurityProviderHealth(inputValue, ref health);

            // Members are compared by exact value, so 3 maps to SNOOZE itself and is not treated
            // as NOTMONITORED combined with POOR.
            foreach (WSC_SECURITY_PROVIDER_HEALTH enumItem in Enum.GetValues(typeof(WSC_SECURITY_PROVIDER_HEALTH)))
            {
                if ((int)enumItem == health)
                {
                    return enumItem;
                }
            }
            return WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_UNKNOWN;
        }

        public static string GetUACStatus()
        {
            WSC_SECURITY_PROVIDER_HEALTH health = GetSecurityProviderHealth(0x20);

            if (health == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_GOOD)
                return "1";

            if (health == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_POOR
                || health == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_SNOOZE)
                return "0";

            // NOTMONITORED and UNKNOWN both give an empty string here.
            return "";
        }

        public static string GetOSUpdateStatus()
        {
            WSC_SECURITY_PROVIDER_HEALTH health = GetSecurityProviderHealth(0x2);

            // Unlike GetUACStatus, this method counts NOTMONITORED as "1".
            if (health == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_GOOD
                || health == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED)
                return "1";

            if (health == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_POOR
                || health == WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_SNOOZE)
                return "0";

            return "";
        }
    }
}
