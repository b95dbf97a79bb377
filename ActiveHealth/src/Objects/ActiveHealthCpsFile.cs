/*
 * Extends a CPS config file, passing the properties and load flag to the base, and adds a lookup
 * that turns a string property into a ReleaseMode.
 */
using System;
using IXVEVO.Smarttce.TransferInterface.CpsConfig;
using IXVEVO.ActiveHealth.Core.Enums;

namespace IXVEVO.ActiveHealth.Core.Objects
{
    public class ActiveHealthCpsFile : CpsConfigFile
    {
        public ActiveHealthCpsFile(ICpsProperties props, bool load = true) : base(props, load)
        {
        }

        // Read the Release mode from the named property
        public ReleaseMode ReadReleaseModeConfig(String name)
        {
            var releaseMode = ReadStringProperty(name);

            // Matching is exact and case-sensitive, so "release_commit" or a null value falls to
            // the default case and yields UNASSIGNED.
            switch (releaseMode)
            {
                case "RELEASE_COMMIT":
                    return ReleaseMode.RELEASE_COMMIT;
                case "RELEASE_ROLLBACK":
                    return ReleaseMode.RELEASE_ROLLBACK;
                case "PRERELEASE":
                    return ReleaseMode.PRERELEASE;
                default:
                    return ReleaseMode.UNASSIGNED;
            }
        }
    }
}
