/*
 * Reads and writes the ApplicationEnabled flag in the "General" section of the state INI file, and
 * exposes that file's path and reset.
 */
using System;

using log4net;
using Newtonsoft.Json.Linq;

using IXVEVO.ActiveHealth.Commons.Utils;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Properties;

namespace IXVEVO.ActiveHealth.Core.Objects
{
    public class ActiveHealthStateIni : BaseActiveHealthStateIni
    {
        private const String APPLICATION_ENABLED = "ApplicationEnabled";

        internal static String BackingFile
        {
            get
            {
                return INI_PATH;
            }
        }
        internal static void Reset()
        {
            _INI_FILE.Reset();
        }

        public static bool ApplicationEnabled
        {
            get
            {
                // A missing setting reads as true, so the application counts as enabled unless the
                // file explicitly disables it.
                return _INI_FILE.GetBoolSetting("General", APPLICATION_ENABLED, true);
            }
            set
            {
                _INI_FILE.AddSetting("General", APPLICATION_ENABLED, value);
            }
        }
    }
}
