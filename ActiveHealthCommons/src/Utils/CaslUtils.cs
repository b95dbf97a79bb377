/*
 * Gives the rest of the program Get, Set and Execute access to the CASL COM interop assembly,
 * which it loads by reflection from a Shared program folder. The static constructor picks the
 * newer or the older install location and passes the file and an expected subject name to
 * SecurityUtils.VerifyFileSignature. It then creates one CaslCommandClass instance and caches the
 * command names that instance reports as supported; _initialized becomes true only if all of this
 * succeeds. Every call takes one lock, refuses unlisted commands, invokes the COM method by name
 * and turns failures into a log entry, a Windows event and default(T) instead of an exception. The
 * version is read from CaslVer.exe, with a CASL Get as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using IXVEVO.Smarttce.TransferInterface.Utils;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using IXVEVO.ActiveHealth.Commons.Objects;

namespace IXVEVO.ActiveHealth.Commons.Utils
{
    public class CaslUtils
    {
#pragma warning disable 414
        /// <summary>
        /// Expected certificate subject for the older install folder, passed to the signature check
        /// in the static constructor.
        /// </summary>
        private const string  OLD_CASL_SUBJECT_NAME =
            "CN=MellaDor Company, O=MellaDor Company, L=Exampletown, S=California, C=US";
#pragma warning restore 414
        // unfortunately .Net C# doesn't support environment macros
        private static string CASL_VER_EXE_PATH;
        /// <summary>
        /// Both paths are set by the static constructor before the signature check and stay null
        /// when no install is found; the exe path stays set even when the check fails, so the
        /// version can still be read from that file.
        /// </summary>
        private static string CASL_INTEROP_LOCATION;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CaslUtils));
        /// <summary>
        /// Command-name lists filled once from the interop object. Get, Set and Execute reject any
        /// name that is not listed, matching exactly and case-sensitively.
        /// </summary>
        private static List<String> _supportedGetCommands = new List<string>();
        private static List<String> _supportedSetCommands = new List<string>();
        private static List<String> _supportedExecuteCommands = new List<string>();
        /// <summary>
        /// Serializes every use of the single _caslCommand instance together with Unload.
        /// </summary>
        private static readonly Object _mutexLock = new Object();
        private static Assembly _caslAssembly;
        private static Type _caslCommandType;
        /// <summary>
        /// The one COM object that all calls share; null until initialization succeeds and again
        /// after Unload.
        /// </summary>
        private static Object _caslCommand;
        /// <summary>
        /// True only after the assembly has loaded, the instance exists and all three command lists
        /// were read; every call checks it first.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Maps HResults to text for the COMException handlers. Keys are uint so they match an
        /// HResult cast from int: an int HResult of -2147479550 becomes 0x80001002, "The
        /// command/method is invalid or not supported". Codes not in the table are logged as "[NON
        /// CASL ESPECIFIC = 0x…]".
        /// </summary>
        private static Dictionary<uint, string> CASL_ERROR_CODES = new Dictionary<uint, string>()
        {
            {0, "Method successful" },
            {0x80000001, "Return value from BIOS indicating that data is pending." },
            {0x80000002, "Return value from BIOS indicating an invalid signature." },
            {0x80000003, "Return value from BIOS indicating an invalid command value." },
            {0x80000004, "Return value from BIOS indicating an invalid command type." },
            {0x80000005, "Return value from BIOS indicating invalid data size." },
            {0x80000006, "Return value from BIOS indicating an invalid command parameter." },
            {0x80000007, "Return value from BIOS indicating that a secure/encrypted command is required." },
            {0x80000008, "Return value from BIOS indicating that no secure session established." },
            {0x80000009, "Return value from BIOS indicating that a secure session is already established." },
            {0x8000000A, "Return value from BIOS indicating that the attempt to start a secure session has failed." },
            {0x8000000B, "Return value from BIOS indicating some other permission/authentication has failed." },
            {0x8000000C, "Return value from BIOS indicating an invalid username." },
            {0x8000000D, "Return value from BIOS indicating a hardware error example is failure to write to the flash." },
            {0x8000000E, "Return value from BIOS indicating an invalid administrator password." },
            {0x8000000F, "Return value from BIOS indicating that an invalid number of bytes was attempted to be read from or written to flash memory." },
            {0x80000010, "Return value from BIOS indicating an invalid offset was passed for a flash read or write operation." },
            {0x80000011, "Return value from BIOS indicating an invalid flash interface version." },
            {0x80000012, "Return value from BIOS indicating an invalid flash memory checksum." },
            {0x80000013, "Return value from BIOS indicating a flash operation is already in progress." },
            {0x80000014, "Return value from BIOS indicating that a flash-in-progress flag has not been set." },
            {0x8000001C, "Return value from BIOS indicating an unknown error." },
            {0x80000020, "Return value from BIOS indicating that a theft recovery key has already been activated." },
            {0x80000021, "Return value from BIOS indicating that an invalid theft recovery key has been provided." },
            {0x80000022, "Return value from BIOS indicating that the theft recovery retry count has been exceeded." },
            {0x80000023, "Return value from BIOS indicating that the presented theft recovery key does not match." },
            {0x80000024, "Return value from BIOS indicating that a proposed new user name already exists." },
            {0x80000025, "Return value from BIOS indicating that a requested user is not present in BIOS." },
            {0x80000026, "Return value from BIOS indicating that no Auth.Next Domain policy has been set yet." },
            {0x80000027, "Return value from BIOS indicating that the BIOS domain is not yet enabled." },
            {0x80000028, "Return value from BIOS indicating that a proposed BIOS admin password violates the BIOS password policy." },
            {0x80000029, "Return value from BIOS indicating that a password can NOT be input using BIOS input mechanisms.Used with command enBIOSSecurityCommandTypes.e_GET_VALIDATE_WINDOWS_PASSWORD." },
            {0x80000030, "Return value from BIOS indicating that the Token Policy not set" },
            {0x80000031, "Return value from BIOS indicating that the IXVEVO SpareKey override policy not set" },
            {0x80000032, "Return value from BIOS indicating that the number of PT Users added to BIOS has exceeded the maximum limit." },
            {0x80000033, "Keyboard layout provided to validate a password is not supported by the BIOS domain" },
            {0x80000034, "Battery not available" },
            {0x80000035, "Embedded controller unable to perform the command" },
            {0x80000036, "Embedded controller unable to perform the command as a battery control operation is in progress" },
            {0x80000037, "Battery detected but not communicating. (The embedded controller will trickle charge the battery for 30 seconds if it is not communicating to wake up the battery.)" },
            {0x80000038, "Administrator password not set - Set VT possible return code" },
            {0x80000039, "Peak Power Shift and Charging schedules are in conflict after Set." },
            {0x80000040, "Return value from BIOS indicating that Firebird is already active and not available." },
            {0x80000041, "Return value from BIOS indicating that Firebird timed out on last command." },
            {0x80000042, "Return value from BIOS indicating that the given customer public key does not exist." },
            {0x80000043, "Return value from BIOS indicating that the Remote Secure Erase feature has been permanently disabled" },
            {0x80000044, "Return value from BIOS indicating that the SMC command blob for RSE is missing the public key or customer name." },
            {0x80000045, "Return value from BIOS indicating that there is no Remote Secure Erase log entry." },
            {0x80000186, "Unable to communicate with BIOS." },
            {0x80001001, "A general exception occurred"},
            {0x80001002, "The command/method is invalid or not supported"},
            {0x80001003, "The XML supplied does not comply with the schema as outlined in hpCasl.xsd"},
            {0x80001005, "The calling process is not signed by MellaDor"},
            {0x80001006, "Invalid parameter to Get/Set/Execute method. The command is not supported."},
            {0x80001007, "XML element not found in the specified XML document."},
            {0x80001008, "Not authorized to access the info."},
            {0x80001009, "The value is out of valid range."},
            {0x8000100A, "The process does not have elevated privilege."},
            {0x8000100B, "The command name is null"},
            {0x8000100C, "A necessary component is missing"},
            {0x8000100D, "The event has already been registered as shared"},
            {0x8000100E, "The event has already been registered as exclusive"},
            {0x8000100F, "The event has already been registered"},
            {0x80001010, "The event has not been registered"},
            {0x80001011, "CASL notification fails to start"},
            {0x80001012, "The data was not provided by the source (usually BIOS)"},
            {0x80001013, "The command is not supported on the system under the current conditions"},
            {0x80001014, "The system failed to perform a memory allocation"},
            {0x80001015, "The call to the plug-in did not arrive via the CASL Library"},
            {0x80001016, "Same as VDS_E_NOT_ENOUGH_SPACE. See vdserr.h.There is not enough space availabe to create the HP_TOOLS partition."},
            {0x80001017, "Same as VDS_E_PARTITION_LIMIT_REACHED. See vdserr.h.The maximum number of partitions (primary partitions or primary partitions with an extended partition) already exists when the caller tries to create an additional primary partition or extended partition."},
            {0x80001018, "Returned when an attempt is made to create an HP_TOOLS partition on a GPT disk.Currently only MBR disks are supported."},
            {0x80001019, "The HP_TOOLS partition is available but there is no drive letter associated with it.Access MUST be made via the GUID path or not at all."},
            {0x8000101A, "The HP_TOOLS partition is available but there is no drive letter associated with it.Access MUST be made via the GUID path or not at all."},
            {0x8000103F, "An unknown error has occurred. "}
        };


        /// <summary>
        /// Runs once, before the first use of any member. On 64-bit Windows the base folder is
        /// Program Files (x86), otherwise Program Files. The x64… paths are tried first and treated
        /// as the newer install, with their own subject name. A missing install or a failed
        /// signature check returns early, and any exception is logged and reported as an event; in
        /// every one of these cases _initialized stays false.
        /// </summary>
        static CaslUtils()
        {
            string x86CaslYesCasl7VerExe = String.Format("{0}\\MellaDor\\Shared\\CaslVer.exe", Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles));
            string x64CaslYesCasl7VerExe = String.Format("{0}\\IXVEVO\\Shared\\CaslVer.exe", Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles));
            string x86CaslYesCasl7LocationInterop = String.Format("{0}\\MellaDor\\Shared\\Net4.5\\Interop.hputilsLib.dll", Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles));
            string x64CaslYesCasl7LocationInterop = String.Format("{0}\\IXVEVO\\Shared\\Net4.5\\Interop.hputilsLib.dll", Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles));

            try
            {
                LOG.Debug("Static constructor initialized");

                if (File.Exists(x64CaslYesCasl7LocationInterop))
                {
                    LOG.Info("Using CASL 7+.X");
                    CASL_VER_EXE_PATH = x64CaslYesCasl7VerExe;
                    CASL_INTEROP_LOCATION = x64CaslYesCasl7LocationInterop;
                    // Each location has its own expected certificate subject, and on a mismatch
                    // the assembly is never loaded.
                    if (!SecurityUtils.VerifyFileSignature(new FileInfo(CASL_INTEROP_LOCATION),
                        "CN=MellaDor Company, OU=IXVEVO Cyber Security, O=MellaDor Company, STREET=100 Example Street, L=Exampletown, S=CA, PostalCode=00000, C=US"))
                    {
                        LOG.Warn("CASL assembly isn't signed");
                        EventLogUtils.WriteEntryInEvents("CASL assembly isn't signed", EventLogEntryType.Warning, WindowsEventCodes.CaslIncorrectlySigned);
                        return;
                    }
                }
                else if (File.Exists(x86CaslYesCasl7LocationInterop))
                {
                    LOG.Info("Using CASL 6.X");
                    CASL_VER_EXE_PATH = x86CaslYesCasl7VerExe;
                    CASL_INTEROP_LOCATION = x86CaslYesCasl7LocationInterop;
                    if (!SecurityUtils.VerifyFileSignature(new FileInfo(CASL_INTEROP_LOCATION), OLD_CASL_SUBJECT_NAME))
                    {
                        LOG.Warn("CASL assembly isn't signed");
                        EventLogUtils.WriteEntryInEvents("CASL assembly isn't signed", EventLogEntryType.Warning, WindowsEventCodes.CaslIncorrectlySigned);
                        return;
                    }
                }
                else
                {
                    LOG.Info("CASL not found");
                    return;
                }


                // Loads the interop file by path and creates CaslCommandClass through Activator,
                // so no compile-time reference to the library is needed.
                _caslAssembly = Assembly.LoadFile(CASL_INTEROP_LOCATION);
                _caslCommandType = _caslAssembly.GetType("hputilsLib.CaslCommandClass");
                _caslCommand = Activator.CreateInstance(_caslCommandType);

                // One-element array reused for all three Supported*Commands calls. Each call
                // writes its out string[] back into parameters[0], which is copied into the
                // matching list before the next call overwrites it; a null array there makes
                // AddRange throw, which lands in the catch below.
                Object[] parameters = new Object[1];
                LOG.Debug("Reading supported GET commands");
                _caslCommandType.GetMethod("SupportedGetCommands").Invoke(_caslCommand, parameters);
                _supportedGetCommands.AddRange((String[]) parameters[0]);



                LOG.Debug("Reading supported SET commands");
                _caslCommandType.GetMethod("SupportedSetCommands").Invoke(_caslCommand, parameters);
                _supportedSetCommands.AddRange((String[])parameters[0]);



                LOG.Debug("Reading supported EXECUTE commands");
                _caslCommandType.GetMethod("SupportedExecuteCommands").Invoke(_caslCommand, parameters);
                _supportedExecuteCommands.AddRange((String[])parameters[0]);

                // Set last, so a failure in any step above leaves the class uninitialized.
                _initialized = true;
                LOG.Debug("Static contructor finished");

            }
            catch (Exception exception)
            {
                string message = "CASL Initialization failed = " + exception.Message;
                LOG.Error(message, exception);
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Error, WindowsEventCodes.CaslInitializationFailed);
            }
        }

        /// <summary>
        /// Returns the result of a supported Get command as T, or default(T) when the class is
        /// uninitialized, the command is unsupported or the call fails. Callers cannot tell a
        /// failure from a real null, 0 or false.
        /// </summary>
        public static T GetCaslValue<T>(String caslConstant)
        {
            lock (_mutexLock)
            {
                // Checked inside the lock so that Unload cannot clear the handles between this
                // check and the Invoke below.
                if (!_initialized)
                {
                    LOG.Warn("CASL wasn't properly initialized");
                    return default(T);
                }

                LOG.DebugFormat("Running a CASL GET '{0}'", caslConstant);

                // A command that the installed library did not report at startup is refused before
                // any COM call.
                if (!_supportedGetCommands.Contains(caslConstant))
                {
                    LOG.Warn("CASL GET " + caslConstant + " is not supported");
                    return default(T);
                }

                try
                {
                    // The second slot receives the output, because reflection copies the out or
                    // ref value back into the array after Invoke.
                    Object[] parameters = { caslConstant, new Object() };
                    _caslCommandType.GetMethod("Get").Invoke(_caslCommand, parameters);
                    Object caslGetReturnValue = parameters[1];
                    LOG.DebugFormat("CASL GET '{0}' returned", caslConstant);

                    // A mismatch is only reported and the cast still runs. A value that is not a T
                    // throws InvalidCastException and ends in the general catch as default(T); a
                    // null result fails at GetType() and ends the same way.
                    if (caslGetReturnValue.GetType() != typeof(T))
                    {
                        String message = "Different return type for CASL GET than expected. Returned: " + caslGetReturnValue.GetType().FullName + " | Expected: " + typeof(T).FullName;
                        LOG.Warn(message);
                        EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Warning, WindowsEventCodes.CaslWrongType);
                    }
                    return (T)caslGetReturnValue;
                }
                catch (COMException exception)
                {
                    // HResult is a signed int, and the unchecked cast gives the 0x8000xxxx form
                    // used as table keys.
                    uint errorValue = (uint)exception.HResult;
                    String sandraErrorCode = CASL_ERROR_CODES.ContainsKey(errorValue) ? CASL_ERROR_CODES[errorValue] : "[NON CASL ESPECIFIC = 0x" + errorValue.ToString("X") + "]";
                    String message = string.Format("COM Exception running a Casl GET {0} command = {1}", caslConstant, sandraErrorCode);
                    LOG.Warn(message, exception);
                    EventLogUtils.WriteEntryInEvents(message + ": " + exception.Message, EventLogEntryType.Warning, WindowsEventCodes.Casl);
                    return default(T);
                }
                catch (Exception exception)
                {
                    String message = String.Format("Error running a Casl GET {0} command", caslConstant);
                    LOG.Warn(message, exception);
                    EventLogUtils.WriteEntryInEvents(message + ": " + exception.Message, EventLogEntryType.Warning, WindowsEventCodes.Casl);
                    return default(T);
                }
            }
        }

        /**
         * T is the expected return, input should be passed in a XML
         */
        public static T ExecuteCaslCommand<T>(String caslCommand, object input)
        {
            // Uses the same lock, checks and error handling as GetCaslValue, but passes an input
            // argument and reads the result from the third parameter slot.
            lock (_mutexLock)
            {
                if (!_initialized)
                {
                    LOG.Warn("CASL wasn't properly initialized");
                    return default(T);
                }

                // input is logged through its ToString(), so a large XML string appears in full in
                // the debug log.
                LOG.DebugFormat("Running a CASL EXECUTE '{0}', params {1}", caslCommand, input == null ? "null" : input.ToString() );

                if (!_supportedExecuteCommands.Contains(caslCommand))
                {
                    LOG.Warn("CASL EXECUTE " + caslCommand + " is not supported");
                    return default(T);
                }

                try
                {
                    // Execute takes the command name, the input and an output slot; only
                    // parameters[2] is read back.
                    Object[] parameters = { caslCommand, input, new Object() };
                    _caslCommandType.GetMethod("Execute").Invoke(_caslCommand, parameters);
                    LOG.DebugFormat("CASL EXECUTE '{0}' returned", caslCommand);

                    Object caslExecuteReturnValue = parameters[2];
                    // Same report-then-cast behaviour as in GetCaslValue, with the same
                    // fallthrough to default(T).
                    if (caslExecuteReturnValue.GetType() != typeof (T))
                    {
                        String message = "Different return type for CASL EXECUTE than expected. Returned: " + caslExecuteReturnValue.GetType().FullName + " | Expected: " + typeof (T).FullName;
                        LOG.Warn(message);
                        EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Warning, WindowsEventCodes.CaslWrongType);
                    }
                    return (T)caslExecuteReturnValue;
                }
                catch (COMException exception)
                {
                    uint errorValue = (uint)exception.HResult;
                    String sandraErrorCode = CASL_ERROR_CODES.ContainsKey(errorValue) ? CASL_ERROR_CODES[errorValue] : "[NON CASL ESPECIFIC = 0x" + errorValue.ToString("X") + "]";
                    String message = string.Format("COM Exception running a Casl EXECUTE {0} command = {1}", caslCommand, sandraErrorCode);
                    LOG.Warn(message, exception);
                    EventLogUtils.WriteEntryInEvents(message + ": " + exception.Message, EventLogEntryType.Warning, WindowsEventCodes.Casl);
                    return default(T);
                }
                catch (Exception exception)
                {
                    String message = String.Format("Error running a Casl EXECUTE {0} command", caslCommand);
                    LOG.Warn(message, exception);
                    EventLogUtils.WriteEntryInEvents(message + ": " + exception.Message, EventLogEntryType.Warning, WindowsEventCodes.Casl);
                    return default(T);
                }
            }
        }

        public static void SetCaslValue<T>(String caslConstant, T parameter)
        {
            // Writes through a supported Set command. Nothing is returned and every failure is
            // swallowed after logging, so callers cannot learn whether the value was actually set.
            lock (_mutexLock)
            {
                if (!_initialized)
                {
                    LOG.Warn("CASL wasn't properly initialized");
                    return;
                }

                LOG.DebugFormat("Running a CASL SET '{0}'", caslConstant);

                if (!_supportedSetCommands.Contains(caslConstant))
                {
                    LOG.Warn("CASL SET " + caslConstant + " is not supported");
                    return;
                }

                try
                {
                    // parameter is passed as is; no conversion to the COM type happens here.
                    Object[] parameters = {caslConstant, parameter};
                    _caslCommandType.GetMethod("Set").Invoke(_caslCommand, parameters);
                    LOG.DebugFormat("CASL SET '{0}' returned", caslConstant);
                }
                catch (COMException exception)
                {
                    uint errorValue = (uint)exception.HResult;
                    String sandraErrorCode = CASL_ERROR_CODES.ContainsKey(errorValue) ? CASL_ERROR_CODES[errorValue] : "[NON CASL ESPECIFIC = 0x" + errorValue.ToString("X") + "]";
                    String message = string.Format("COM Exception running a Casl SET {0} command = {1}", caslConstant, sandraErrorCode);
                    LOG.Warn(message, exception);
                    EventLogUtils.WriteEntryInEvents(message + ": " + exception.Message, EventLogEntryType.Warning, WindowsEventCodes.Casl);
                }
                catch (Exception exception)
                {
                    // Unlike the COM branch, this message also includes the value being set,
                    // formatted through its ToString().
                    String message = String.Format("Error running a Casl SET {0} = {1} command", caslConstant, parameter);
                    LOG.Warn(message, exception);
                    EventLogUtils.WriteEntryInEvents(message + ": " + exception.Message, EventLogEntryType.Warning, WindowsEventCodes.Casl);
                }
            }
        }

        public static bool CaslPresent
        {
            // Is false without touching the version when uninitialized; otherwise it reads
            // CaslVersion, which goes to the file system on every access.
            get { return _initialized && CaslVersion != null; }
        }

        public static string CaslVersion
        {
            get
            {
                // Not cached: every read calls CaslVersionFromExe again.
                return CaslVersionFromExe();
            }
        }

        /// <summary>
        /// Clears the reflection handles under the calls' lock; later calls return default as
        /// when uninitialized.
        /// </summary>
        public static void Unload()
        {
            lock (_mutexLock)
            {
                // Only the handles are cleared and the command lists stay filled. Nothing in the
                // class runs the static constructor again, so CASL calls stay disabled for the
                // life of the process.
                _initialized = false;
                _caslCommandType = null;
                _caslAssembly = null;
                _caslCommand = null;
            }
        }

        public static string CaslVersionFromExe()
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(new FileInfo(CASL_VER_EXE_PATH).FullName).ProductVersion.Replace(",", ".");
            }
            catch (Exception exception)
            {
                string errorMessage = string.Format("Unable to read CASL version from inspecting [{0}]. Using default way.", CASL_VER_EXE_PATH);
                LOG.Warn(errorMessage, exception);
                return GetCaslValue<string>("CASL.Version");
            }
        }
    }
}
