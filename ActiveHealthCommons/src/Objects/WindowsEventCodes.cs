/*
 * Numeric codes that EventLogUtils.WriteEntryInEvents casts to int and passes as the Windows event
 * ID for each entry it writes. General and core codes sit below 100. Each component then gets a
 * base value that names it, and its specific failures are numbered upward from that base. The
 * values are unique, so an event ID maps back to one member. They must also stay within the 0 to
 * 65535 range that EventLog.WriteEntry accepts for event IDs.
 */
namespace IXVEVO.ActiveHealth.Commons.Objects
{
    public enum WindowsEventCodes
    {
        /// <summary>
        /// Codes 1 to 33 cover general failures not tied to a single component, and 34 to 79 are
        /// unused.
        /// </summary>
        IncorrectDigitalSignanture = 1,
        ActiveHealthCore = 2,
        Casl = 3,
        RegistryRead = 4,
        GetSMART = 5,
        ManufactureDate = 6,
        IncorrectHistoryDeserealization = 7,
        NotAbleToDownloadCps = 8,
        AgentFileNotSigned = 9,
        PluginDirectoryNotFound = 10,
        UnableToLoadAgentsFromFile = 11,
        AgentNotInConfiguration = 12,
        UnableToAddFileToBacklog = 13,
        ErrorGeneratingJson = 14,
        NotAbleToOverrideCps = 15,
        ErrorEnteringPrereleaseMode = 16,
        ErrorRollbackingPrereleaseMode = 17,
        ErrorCommitingPrereleaseMode = 18,
        ErrorDeseralizingJsonViaUtils = 19,
        ErrorDeseralizingJsonArrayViaUtils = 20,
        ErrorSeralizingJsonViaUtils = 21,
        CaslWrongType = 22,
        FileVersioningCommit = 23,
        CaslInitializationFailed = 24,
        DordalioAssembly = 25,
        DordalioMethodNotFound = 26,
        ProcessPerformanceCounter = 27,
        GenericTransfer = 28,
        FileVersioningDuplicatedKey = 29,
        TaskAlternativeMethod = 30,
        AgentAborted = 31,
        CaslIncorrectlySigned = 32,
        AgentsFinishedCollecting = 33,

        //Active Health Core

        HashStoreDeserialization = 80,
        HashStoreSerialization = 81,
        /// <summary>
        /// The Security members, 82 to 88, share the core block with the hash store codes, and 89
        /// is unused.
        /// </summary>
        SecurityStateTamperedWith = 82,
        SecurityHistoryTamperedWith = 83,
        SecurityCpsTamperedWith = 84,
        SecurityEmergencyBundledCps = 85,
        SecurityPrereleaseTamperedWith = 86,
        SecurityBacklogTamperedWith = 87,
        SecurityIniTamperedWith = 88,
        /// <summary>
        /// The fatal codes take 90 and 91 and Undefined takes 99, the top of the block below 100.
        /// </summary>
        FatalUnhandeldException = 90,
        FatalUnresolvedResource = 91,


        Undefined = 99,


        //Battery
        Battery = 200,
        /// <summary>
        /// From Battery on, each block's bare member holds a base that is a multiple of 100, and
        /// its Name_Reason members count up from base+1.
        /// </summary>
        Battery_NotSigned = 201,
        Battery_NoCasl = 202,
        Battery_NotSupported = 203,
        Battery_BatteryCheckError = 204,
        Battery_BatteryCheckFail = 205,

        //Bios
        Bios = 1200,
        /// <summary>
        /// Blocks are not in numeric order (Bios 1200 comes before DiskLogical 1000), so search the
        /// whole enum before picking a new base.
        /// </summary>
        Bios_Wmi = 1201,

        //DiskLogical
        DiskLogical = 1000,
        DiskLogical_ErrorParsing = 1001,
        DiskLogical_ErrorIterating = 1002,
        DiskLogical_Wmi = 1003,

        //DiskPhysical
        DiskPhysical = 1100,
        DiskPhysical_NotSigned = 1101,
        DiskPhysical_ErrorParsing = 1102,
        DiskPhysical_Wmi = 1103,
        DiskPhysical_WmiIterating = 1104,

        //DriverCrash
        DriverCrash = 2200,
        DriverCrash_MinidumpFolderUnavailable = 2201,

        //HPBiosphere
        Biosphere = 500,
        Biosphere_CaslError = 501,

        //Graphics
        Graphics = 900,
        Graphics_Aero = 901,
        Graphics_ErrorParsing = 902,
        Graphics_ErrorIterating = 903,
        Graphics_Wmi = 904,
        //HPImage
        HPITImage = 1500,
        HPITImage_DateTime = 1501,

        //Memory
        Memory = 800,
        Memory_ErrorParsing = 801,
        Memory_ErrorRetrieving = 802,
        Memory_Wmi = 803,

        //MemoryPhysical
        MemoryPhysical = 1600,
        MemoryPhysical_ErrorParsing = 1601,
        MemoryPhysical_Wmi = 1602,

        //OperatingSystem
        OperatingSystem = 700,
        OperatingSystem_Wmi = 701,

        //PnPDevice
        PnPDevice = 300,
        PnPDevice_ErrorParsing = 301,
        PnPDevice_ErrorIterating = 302,
        PnPDevice_Wmi = 303,

        //PnpDriver
        PnPDriver = 1900,
        /// <summary>
        /// The PnpDriver_ members use a lowercase p, unlike the PnPDriver base, and references must
        /// match that spelling.
        /// </summary>
        PnpDriver_ErrorParsing = 1901,
        PnpDriver_ErrorIterating = 1902,
        PnpDriver_Wmi = 1903,

        //RealTimeClock
        RealTimeClock = 1800,
        RealTimeClock_W32TmProcess = 1801,
        RealTimeClock_Service_Not_Running = 1802,
        RealTimeClock_RegexRelated = 1803,
        RealTimeClock_W32TmParsing = 1804,

        //SmartDrive
        SmartDrive = 400,
        SmartDrive_NotSigned = 401,
        SmartDrive_AllZero = 402,

        //DiskSelfTest
        DiskSelfTest = 2100,
        DiskSelfTest_NotSigned = 2101,
        DiskSelfTest_CpsIgnoredStatusMissing = 2102,
        DiskSelfTest_CpsDiskProbeWaitTimeMissing = 2103,
        
        //StorageUsage
        StorageUsage = 3200,
        StorageUsage_WmiPhysicalDisk = 3201,
        StorageUsage_WmiLogicalDisk = 3202,
        StorageUsage_UnauthorizedAccessToDirectory = 3203,
        StorageUsage_ErrorAccessingDirectory = 3204,

        //SystemAgent
        System = 600,
        System_Processor = 601,
        System_Wmi = 602,

        //Thermal
        Thermal = 1700,
        Thermal_NotSigned = 1701,
        Thermal_SmartNotSigned = 1702,
        Thermal_CaslCommand = 1703,
        Thermal_NoOutput = 1704,
        Thermal_NonZeroExitCode = 1705,
        /// <summary>
        /// ThermalUtils_HardwareRestrictionsFound takes 9900, outside the 1700 Thermal block, so it
        /// does not follow the base-plus-offset pattern.
        /// </summary>
        ThermalUtils_HardwareRestrictionsFound = 9900,


        //UserAgent
        User = 1300,
        //System Events
        WindowsEvents = 1400,
        WindowsEvents_InvalidConfiguration = 1401,
        WindowsEvents_InvalidChannel = 1402,
        WindowsEvents_UnauthorizedOperation = 1403,
        WindowsEvents_ErrorReadingChannelEvents = 1404,

        
        /// <summary>
        /// Members from Status onward have no section comments, but each still takes its own
        /// multiple of 100 as base.
        /// </summary>
        Status = 2300,
        WindowsProcesses = 2400,
        ApplicationsInstalled = 2500,
        ApplicationsInstalled_Wmi = 2501,
        ApplicationsInstalled_ErrorParsing = 2502,
        ApplicationsInstalled_ErrorRetrieving = 2503,
        ApplicationsInstalled_Anonymizing = 2504,
        
        Network = 2600,
        Network_Router = 2601,
        
        WindowsServices = 2700,
        WindowsServices_Wmi = 2701,
        
        SystemState = 2800,
        
        WindowsUpdates = 2900,
        WindowsUpdates_Search = 2901,
        WindowsUpdates_Item = 2902,
        WindowsUpdates_Timeout = 2903,

        DordalioUpdates = 3100,
        /// <summary>
        /// DordalioUpdates leaves 3101 unused and starts its reasons at 3102; DordalioMessages,
        /// declared after it at 3000, likewise skips 3001.
        /// </summary>
        DordalioUpdates_Classes_Not_Loaded = 3102,
        DordalioUpdates_Search = 3103,

        DordalioMessages = 3000,
        DordalioMessages_Classes_Not_Loaded = 3002,
        DordalioMessages_Search = 3003,

        /// <summary>
        /// HPApps at 10000 is the largest value and is still well inside the event ID range.
        /// </summary>
        HPApps = 10000,
        HPApps_ConfigurationString = 10001,
        HPApps_AppMetadata = 10002
    }
}
