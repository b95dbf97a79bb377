/*
 * Read-only static accessors that gather settings from three INI-backed classes.
 * ApplicationEnabled comes from the state INI, JsonRetention from the base properties INI, and the
 * rest from ActiveHealthPropertiesIni. The integer values there read as int.MinValue when unset,
 * so callers test for a value greater than zero.
 */
using IXVEVO.ActiveHealth.Core.Enums;
using IXVEVO.ActiveHealth.Commons.Utils;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Properties;

namespace IXVEVO.ActiveHealth.Core.Objects
{
    internal class ActiveHealthProperties : BaseActiveHealthProperties
    {
        public static ReleaseMode ReleaseMode
        {
            get
            {
                return ActiveHealthPropertiesIni.ReleaseMode;
            }
        }

        public static int MaxConcurrentThreads
		{
			get
			{
				return ActiveHealthPropertiesIni.MaxConcurrentThreads;
			}
		}

        public static int MaxHistoryFileSize
        {
            get
            {
                return ActiveHealthPropertiesIni.MaxHistoryFileSize;
            }
        }

        public static bool ApplicationEnabled
        {
            get
            {
                return ActiveHealthStateIni.ApplicationEnabled;
            }
        }

        public static int MaxJsonSize
        {
            get
            {
                return ActiveHealthPropertiesIni.MaxJsonSize;
            }
        }

        public static bool JsonRetention
        {
            get
            {
                return BaseActiveHealthPropertiesIni.JsonRetention;
            }
        }

        public static int HashBucket
        {
            get
            {
                return ActiveHealthPropertiesIni.HashBucket;
            }
        }
    }
}
