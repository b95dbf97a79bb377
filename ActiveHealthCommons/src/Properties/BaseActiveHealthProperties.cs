/*
 * Combines the state and properties ini files into effective read-only flags; transmission and CPS
 * update count as on only when both files allow them.
 */
namespace IXVEVO.ActiveHealth.Commons.Properties
{
    public class BaseActiveHealthProperties
    {
        /// <summary>
        /// Example: properties ini true and state ini false gives false.
        /// </summary>
        public static bool TransmissionEnabled { get { return BaseActiveHealthStateIni.TransmissionEnabled && BaseActiveHealthPropertiesIni.TransmissionEnabled; } }

        public static bool CpsUpdateEnabled { get { return BaseActiveHealthStateIni.CpsUpdateEnabled && BaseActiveHealthPropertiesIni.CpsUpdateEnabled; } }

        public static bool TestMode { get { return BaseActiveHealthPropertiesIni.TestMode; } }

        public static string AccountName { get { return BaseActiveHealthPropertiesIni.AccountName; } }

        public static string ActiveHealthID { get { return BaseActiveHealthPropertiesIni.ActiveHealthID; } }
    }
}
