/*
 * Holds the contact type for this run in static state and derives from it the option string, phone
 * requirement and phone mask. GetCTSType turns contact option strings into a CTSTypes value. The
 * other getters answer from whatever was last assigned to CTSType. ActivateDORDALIO starts
 * HPSF.exe with a command for the selected device, but only when an HPSF process is already
 * running.
 */
using System;
using Microsoft.Win32;
using IXVEVO.SupportFramework.Common;
using IXVEVO.SupportFramework.Common.AppProperties;
using IXVEVO.SupportAssistant.Engine.Contact;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace ContactTechnicalSupport.Model
{
    public class UIFeature
    {
        /// <summary>
        /// Static, so every caller shares it. Until CTSType is assigned, it holds the enum's
        /// default value.
        /// </summary>
        private static CTSTypes _ctsType;
        private static string _CFCaseNumber;

        public static CTSTypes CTSType
        { 
            get
            {
                return _ctsType;
            }
            set
            {
                _ctsType = value;
            }
        }

        /// <summary>
        /// All three chat variants map to CHAT. Any type not listed, such as NONE, gives an empty
        /// string.
        /// </summary>
        public static string OptionRealType
        {
            get
            {
                if (_ctsType == CTSTypes.LMIChat || _ctsType == CTSTypes.LMIChatCallback 
                    || _ctsType == CTSTypes.LMIChatReboot)
                {
                    return IXVEVO.SupportAssistant.Engine.Contact.ContactOptionType.CHAT;
                }
                else if (_ctsType == CTSTypes.CallHP)
                {
                    return IXVEVO.SupportAssistant.Engine.Contact.ContactOptionType.CALL_WITH_DATA;
                }
                else if (_ctsType == CTSTypes.CallMe)
                {
                    return IXVEVO.SupportAssistant.Engine.Contact.ContactOptionType.CALL_ME;
                }
                else if (_ctsType == CTSTypes.Call)
                {
                    return IXVEVO.SupportAssistant.Engine.Contact.ContactOptionType.PHONE;
                }

                return "";
            }
        }
        /// <summary>
        /// Only LMIChat gives NotPresent. LMIChatCallback, LMIChatReboot, Call and NONE fall
        /// through to None. SFDCClient sends a phone number only for Mandatory or Optional.
        /// </summary>
        public static PhoneRequirements PhoneRequirement
        {
            get
            {
                if (_ctsType == CTSTypes.CallMe)
                {
                    return PhoneRequirements.Mandatory;
                }
                else if (_ctsType == CTSTypes.CallHP)
                {
                    return PhoneRequirements.Optional;
                }
                else if (_ctsType == CTSTypes.LMIChat)
                {
                    return PhoneRequirements.NotPresent;
                }
                else
                {
                    return PhoneRequirements.None;
                }
            }
        }
        /// <summary>
        /// Returns the mask only for CallMe or CallHP when the registry Country is exactly "US" or
        /// "CA". The comparison is case-sensitive, so "us" gives an empty string, as do a missing
        /// key and any exception.
        /// </summary>
        public static string PhoneNumberMask
        {
            get
            {
                try
                {
                    RegistryKey keyHPSF = Registry.LocalMachine
                        .OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF");

                    if (keyHPSF != null)
                    {
                        string country = (string)keyHPSF.GetValue("Country", "");
                        keyHPSF.Close();
                        if (!string.IsNullOrEmpty(country) 
                            && country.Length == 2 
                            && Regex.IsMatch(country, "^[A-Za-z]+$"))
                        {
                            // If is Call-Me or Call-with-data and in US or CA
                            bool isUSCA = false;
                            if (country == "US" || country == "CA")
                            {
                                isUSCA = true;
                            }

                            bool isCallMeOrCallWithData = (UIFeature.CTSType == CTSTypes.CallMe 
                                || UIFeature.CTSType == CTSTypes.CallHP);

                            if (isUSCA)
                            {
                                if (isCallMeOrCallWithData)
                                {
                                    return "(iii) iii-iiii";
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {              
                }

                return "";
            }
        }

        public static string CFCaseNumber 
        {
            get { return _CFCaseNumber; }
            set { _CFCaseNumber = value; }
        }

        /// <summary>
        /// For serial ABC123, the arguments are "/L GetAssistCTS /Device:ABC123". The executable
        /// path comes from MainAppPath.
        /// </summary>
        public static void ActivateDORDALIO()
        {
            Process[] processes = Process.GetProcessesByName("HPSF");
            if (processes.Length == 0)
            {
                return;
            }

            Process process = new Process();
            process.StartInfo.FileName = Path.Combine(SupportAssistantCommon.MainAppPath, "HPSF.exe");
            process.StartInfo.Arguments = "/L GetAssistCTS" + " /Device:" + RegistrationInfo.Instance.SelectDeviceSN;
            process.Start();
        }

        /// <summary>
        /// Returns NONE for an empty real type or for one that matches no constant. When
        /// contactOptionType is CHAT and the real type is "lmichat" in any case, the result is
        /// LMIChat before the identifier is looked at. A real type equal to CHAT or CALL_WITH_DATA
        /// gives NONE when the identifier is "srdash" in any case. Real types are compared with the
        /// constants case-sensitively.
        /// </summary>
        public static CTSTypes GetCTSType(string contactOptionType, string contactOptionRealType, string identifier)
        {
            if (!string.IsNullOrEmpty(contactOptionRealType))
            {
                if (contactOptionType == ContactOptionType.CHAT
                    && contactOptionRealType.ToLowerInvariant() == "lmichat")
                {
                    return CTSTypes.LMIChat;
                }

                if (contactOptionRealType == ContactOptionType.CHAT)
                {                 
                    if(!string.IsNullOrEmpty(identifier) && identifier.ToLowerInvariant()=="srdash")
                    {
                        return CTSTypes.NONE;
                    }
                    return CTSTypes.LMIChat;
                }
                else if (contactOptionRealType == ContactOptionType.CALL_WITH_DATA)
                {
                    if (!string.IsNullOrEmpty(identifier) && identifier.ToLowerInvariant() == "srdash")
                    {
                        return CTSTypes.NONE;
                    }

                    return CTSTypes.CallHP;
                }
                else if (contactOptionRealType == ContactOptionType.CALL_ME)
                {
                    return CTSTypes.CallMe;
                }
                else if (contactOptionRealType == ContactOptionType.PHONE)
                {
                    return CTSTypes.Call;
                }    
            }

            return CTSTypes.NONE;
        }
    }
}
