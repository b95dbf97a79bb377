/*
 * Reads and writes settings in ActiveHealthProperties.ini under the common data folder through one
 * shared static parser. Each getter asks the parser on every access and each setter hands the new
 * value to AddSetting. Most keys sit in the General section, with TestMode under Debug.
 */
namespace IXVEVO.ActiveHealth.Commons.Properties
{
    public class BaseActiveHealthPropertiesIni
    {
        // main section that most settings are under
        protected const string INI_SECTION_GENERAL = "General";

        // main ini path
        protected static string INI_PATH = string.Format(@"{0}\ActiveHealthProperties.ini", ActiveHealthConstants.CommonDataFolderPath);
        
        // ini file object
        protected static Utils.IniParser _INI_FILE = Utils.IniParser.ForFile(INI_PATH);

        #region ini keys

        // General
        private const string ACCOUNT_NAME = "AccountName";
        private const string ACTIVE_HEALTH_ID = "ActiveHealthID";
        private const string TRANSMISSION_ENABLED = "TransmissionEnabled";
        private const string CPS_UPDATE_ENABLED = "CpsUpdateEnabled";
        private const string JSON_RETENTION = "JsonRetention";

        // Debug
        protected const string INI_SECTION_DEBUG = "Debug";
        private const string TEST_MODE = "TestMode";

        #endregion

        #region ini settings

        // General
        public static string AccountName { get { return _INI_FILE.GetStringSetting(INI_SECTION_GENERAL, ACCOUNT_NAME, null); } set { _INI_FILE.AddSetting(INI_SECTION_GENERAL, ACCOUNT_NAME, value); } }
        public static string ActiveHealthID { get { return _INI_FILE.GetStringSetting(INI_SECTION_GENERAL, ACTIVE_HEALTH_ID, null); } set { _INI_FILE.AddSetting(INI_SECTION_GENERAL, ACTIVE_HEALTH_ID, value); } }
        /// <summary>
        /// Transmission and CPS update default to true here, and BaseActiveHealthProperties still
        /// ANDs each with the matching state ini value.
        /// </summary>
        public static bool TransmissionEnabled { get { return _INI_FILE.GetBoolSetting(INI_SECTION_GENERAL, TRANSMISSION_ENABLED, true); } set { _INI_FILE.AddSetting(INI_SECTION_GENERAL, TRANSMISSION_ENABLED, value); } }
        public static bool CpsUpdateEnabled { get { return _INI_FILE.GetBoolSetting(INI_SECTION_GENERAL, CPS_UPDATE_ENABLED, true); } set { _INI_FILE.AddSetting(INI_SECTION_GENERAL, CPS_UPDATE_ENABLED, value); } }
        public static bool JsonRetention { get { return _INI_FILE.GetBoolSetting(INI_SECTION_GENERAL, JSON_RETENTION, false); } set { _INI_FILE.AddSetting(INI_SECTION_GENERAL, JSON_RETENTION, value); } }

        // Debug
        public static bool TestMode { get { return _INI_FILE.GetBoolSetting(INI_SECTION_DEBUG, TEST_MODE, false); } set { _INI_FILE.AddSetting(INI_SECTION_DEBUG, TEST_MODE, value); } }

        #endregion
    }
}
