/*
 * Holds the on/off switches for transmission and CPS update in ActiveHealthState.ini, kept apart
 * from the properties ini and read and written through its own static parser.
 */
namespace IXVEVO.ActiveHealth.Commons.Properties
{
    public class BaseActiveHealthStateIni
    {
        // main section that most settings are under
        protected const string INI_SECTION_GENERAL = "General";

        // state ini path
        protected static string INI_PATH = string.Format(@"{0}\ActiveHealthState.ini", ActiveHealthConstants.CommonDataFolderPath);

        // ini file object
        protected static Utils.IniParser _INI_FILE = Utils.IniParser.ForFile(INI_PATH);

        #region ini keys

        // General
        private const string TRANSMISSION_ENABLED = "TransmissionEnabled";
        private const string CPS_UPDATE_ENABLED = "CpsUpdateEnabled";

        #endregion

        #region ini settings

        // General
        public static bool TransmissionEnabled { get { return _INI_FILE.GetBoolSetting(INI_SECTION_GENERAL, TRANSMISSION_ENABLED, true); } set { _INI_FILE.AddSetting(INI_SECTION_GENERAL, TRANSMISSION_ENABLED, value); } }
        public static bool CpsUpdateEnabled { get { return _INI_FILE.GetBoolSetting(INI_SECTION_GENERAL, CPS_UPDATE_ENABLED, true); } set { _INI_FILE.AddSetting(INI_SECTION_GENERAL, CPS_UPDATE_ENABLED, value); } }

        #endregion
    }
}
