using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Diagnostics;
using System.Text.RegularExpressions;

using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Common.AppProperties;
using IXVEVO.SupportFramework.Common.Security;

using ContactTechnicalSupport.CommonHelp;

namespace IXVEVO.SupportAssistant.Engine.Contact
{
    /// <summary>    
    /// Save persona information and option selection
    /// </summary>
    [Serializable]
    public class RegistrationInfo
    {
        /// <summary>
        /// Shared instance, created on first access to Instance and reused after that.
        /// </summary>
        private static RegistrationInfo _uniqueInstance;        // Single instance
        private string _firstName;                              // First Name        
        private string _lastName;                               // Last Name       
        private string _phone;                                  // Phone       
        private string _email;                                  // Email       
        private string _problemDescription;                     // Problem description        
        private string _countryName;                            // Country Name              
        private string _uniqueCaseID;                           // Unique Case ID           
        private string _systemID;                               // System ID             
        private string _selectDeviceSN;                         // Selected Device's Serial Number              
        private ContactOption _optionSelect;                    // Selected radio button     

        private string _DORDALIOVersion;                            // Current DORDALIO version
        private string _uiLanguage;                             // Current DORDALIO UI Language
        private string _contactHPOptions;                       // Select action after AP9 "Get IXVEVO Assistance"
        private string _selfHelpOptions;                        // Select action after AP9 "Help Me Resolve This Issue"

        /// <summary>
        /// Constructor
        /// </summary>
        private RegistrationInfo() { }                        

        /// <summary>
        /// The single instance for this class
        /// </summary>
        public static RegistrationInfo Instance
        {
            get
            {
                // Load never returns null, so Load runs only once and every later access gets the
                // same object.
                if (_uniqueInstance == null)
                {
                    _uniqueInstance = Load();
                }

                return _uniqueInstance;
            }
        }

        /// <summary>
        /// Load registration information from file
        /// </summary>
        public static RegistrationInfo Load()
        {
            // Stays null when decryption produces no output or an exception is caught. The check
            // before returning then substitutes an empty instance.
            RegistrationInfo regInfo = null;

            try
            {
                //--- load configuration data

                string sourceFilePath = RegistrationFilePath + "\\RegistrationInfo.xml";               
                // A saved encrypted file takes precedence. Setup registration data is read only
                // when no saved file exists yet.
                if (File.Exists(sourceFilePath))
                {                    
                    string decrypterFilePath = SupportAssistantCommon.MainAppPath + "HPSF_Utils.exe";

                    //Check HPSF EXE is Signed or not. If not, it will return false, otherwise true
                    if (!Validation.VerifyHPSignature(decrypterFilePath))
                    {
                        // If the helper is unsigned, an empty instance is returned and neither the
                        // saved file nor the setup data is read.
                        return new RegistrationInfo();
                    }

                    // Random unused name, so the decrypted plain text does not overwrite another
                    // file in the temp folder.
                    string decryptedFilePath = GetTempFileName();

                    // Execute decryption
                    Process decryptProcess = new Process();
                    decryptProcess.StartInfo.FileName = decrypterFilePath;
                    // Arguments are verb, input, output. The paths are quoted so that spaces in
                    // them keep each path a single argument.
                    decryptProcess.StartInfo.Arguments = "decrypt \"" + sourceFilePath + "\" \"" + decryptedFilePath + "\"";
                    decryptProcess.Start();
                    // Wait so the output file is complete before it is read. Only the presence of
                    // the output file is taken as success.
                    decryptProcess.WaitForExit();

                    // load decrypted source file
                    if (File.Exists(decryptedFilePath))
                    {
                        // The using block closes the stream before File.Delete below, which could
                        // not delete a file that is still open. The plain text is deleted even
                        // when it does not deserialize.
                        try
                        {
                            using (FileStream stream = new FileStream(decryptedFilePath, FileMode.Open, FileAccess.Read))
                            {
                                // XmlSerializer fills only public read/write properties. CountryISO
                                // has no setter, so it is never stored and always comes from the
                                // registry.
                                XmlSerializer xs = new XmlSerializer(typeof(RegistrationInfo));
                                regInfo = (RegistrationInfo)xs.Deserialize(stream);
                            }
                        }
                        finally
                        {
                            File.Delete(decryptedFilePath);
                        }
                    }
                }
                else
                {                                       // For release hat first use, copy from IXVEVO Setup Registration
                    // Used on first use only. This may return null, which the check below replaces
                    // with an empty instance.
                    regInfo = loadSetupRegData();
                }
            }
            catch (Exception ex)
            {
                // We don't want a load exception to cause the application to fail
                if (DebugLog.IsDebug)
                {
                    // Exceptions are logged only in debug mode. Otherwise they are swallowed and
                    // an empty instance is returned.
                    DebugLog.LogDebugMessage("Exception in RegistrationInfo Load(): " + ex.ToString());
                }
            }
           
            if (regInfo == null)
            {                
                // Whether the registration or option info is created successfully
                regInfo = new RegistrationInfo();
            }

            return regInfo;
        }

        /// <summary>
        /// Save registration information to file
        /// </summary>
        public void Save()
        {
            try
            {                
                //--- save configuration data
 
                string encrypterFilePath = SupportAssistantCommon.MainAppPath + "HPSF_Utils.exe";

                //Check HPSF EXE is Signed or not. If not, it will return false, otherwise true
                if (!Validation.VerifyHPSignature(encrypterFilePath))
                {
                    // If the helper is unsigned, nothing is saved and no plain-text file is
                    // written.
                    return;
                }

                string plainFilePath = GetTempFileName();

                // save source file
                using (FileStream stream = new FileStream(plainFilePath, FileMode.Create, FileAccess.Write))
                {
                    XmlSerializer xs = new XmlSerializer(typeof(RegistrationInfo));
                    // Writes every public read/write property of this instance as plain XML. It is
                    // encrypted in the next step.
                    xs.Serialize(stream, this);
                }

                //50361 - Security - Official Exe or File can be Replaced
                //No need to check HPFS_Utils.exe is Signed as we alread checked before
                // encrypt source file                             
                if (File.Exists(plainFilePath))
                {
                    string encryptFilePath = RegistrationFilePath + "\\RegistrationInfo.xml";

                    // Create folder if not exist
                    if (!Directory.Exists(RegistrationFilePath))
                    {
                        // The Reg folder may not exist before the first save. The helper needs it
                        // in place to write its output. CreateDirectory also creates missing
                        // parent folders.
                        Directory.CreateDirectory(RegistrationFilePath);
                    }

                    // Execute encryption
                    Process encryptProcess = new Process();
                    encryptProcess.StartInfo.FileName = encrypterFilePath;
                    // Overwrites the saved file at the same path that Load decrypts.
                    encryptProcess.StartInfo.Arguments = "encrypt \"" + plainFilePath + "\" \"" + encryptFilePath + "\"";
                    encryptProcess.Start();
                    // The helper reads the plain file, so it must finish before that file is
                    // deleted.
                    encryptProcess.WaitForExit();

                    // After this, the encrypted file is the only copy kept on disk.
                    File.Delete(plainFilePath);
                }

                return;
            }
            catch (Exception ex)
            {
                // We don't want a save exception to cause the application to fail
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in RegistrationInfo Save(): " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Load registration information from IXVEVO Setup Registration
        /// </summary>          
        private static RegistrationInfo loadSetupRegData()
        {
            // Check whether the IXVEVO Setup Registration file is existed
            if (!File.Exists(SupportAssistantCommon.HPSetupRegistrationFilePath))
            {
                // Each null return here makes Load fall back to an empty instance.
                return null;
            }

            // Check whether the executable is existed
            string decrypterFilePath = SupportAssistantCommon.MainAppPath + "HPSF_Utils.exe";
            if (!File.Exists(decrypterFilePath))
            {                
                return null;
            }

            //Check HPSF EXE is Signed or not. If not, it will return false, otherwise true
            if (!Validation.VerifyHPSignature(decrypterFilePath))
            {                
                return null;
            }

            string decryptedFilePath = Path.GetTempPath() + "DecyptedFile.xml";

            // Execute decryption
            Process decryptProcess = new Process();
            decryptProcess.StartInfo.FileName = decrypterFilePath;
            decryptProcess.StartInfo.Arguments = "decrypt \"" + SupportAssistantCommon.HPSetupRegistrationFilePath
                                                    + "\" \"" + decryptedFilePath + "\"";
            decryptProcess.Start();
            decryptProcess.WaitForExit();

            // load decrypted setup registration file
            if (File.Exists(decryptedFilePath))
            {
                XmlDocument xDoc = new XmlDocument();
                // With no resolver, external entities and DTDs referenced by the decrypted file
                // are not fetched during Load.
                xDoc.XmlResolver = null;
                xDoc.Load(decryptedFilePath);

                RegistrationInfo regInfo = new RegistrationInfo();
                // If this node is absent, the attribute reads below throw, and Load's catch then
                // returns an empty instance.
                XmlNode registrationNode = xDoc.DocumentElement.SelectSingleNode("payload/registration/FoundationBlock");

                // Attributes that are missing leave the matching property null.
                if (registrationNode.Attributes["pers_give_nm"] != null)
                {
                    regInfo.FirstName = registrationNode.Attributes["pers_give_nm"].Value;
                }
                if (registrationNode.Attributes["pers_last_nm"] != null)
                {
                    regInfo.LastName = registrationNode.Attributes["pers_last_nm"].Value;
                }                
                if (registrationNode.Attributes["email_add_nm"] != null)
                {
                    regInfo.Email = registrationNode.Attributes["email_add_nm"].Value;
                }
                // The phone number is built from a city code (personal before business) and a
                // number (personal before business), joined by "-". For example, city code "20"
                // and number "5550100" give "20-5550100".
                if (registrationNode.Attributes["tele_city_cd"] != null)
                {
                    regInfo.Phone = registrationNode.Attributes["tele_city_cd"].Value;
                }
                else if (registrationNode.Attributes["tele_city_cd_bus"] != null)
                {
                    regInfo.Phone = registrationNode.Attributes["tele_city_cd_bus"].Value;
                }
                if (registrationNode.Attributes["tele_phone_nr"] != null)
                {
                    if (!String.IsNullOrEmpty(regInfo.Phone))
                    {
                        regInfo.Phone = regInfo.Phone + "-" + registrationNode.Attributes["tele_phone_nr"].Value;
                    }
                    else
                    {
                        regInfo.Phone = registrationNode.Attributes["tele_phone_nr"].Value;
                    }
                }
                else if (registrationNode.Attributes["tele_phone_nr_bus"] != null)
                {                    
                    if (!String.IsNullOrEmpty(regInfo.Phone))
                    {
                        regInfo.Phone = regInfo.Phone + "-" + registrationNode.Attributes["tele_phone_nr_bus"].Value;
                    }
                    else
                    {
                        // Phone is null or empty here, and appending to null yields just the
                        // number.
                        regInfo.Phone = regInfo.Phone + registrationNode.Attributes["tele_phone_nr_bus"].Value;
                    }
                }

                // The mobile number is used only when neither the city code nor the number
                // attributes produced anything.
                if (String.IsNullOrEmpty(regInfo.Phone) && registrationNode.Attributes["mobile_phone_nr"] != null)
                {
                    regInfo.Phone = registrationNode.Attributes["mobile_phone_nr"].Value;
                }
                
                // Removes the decrypted plain copy before returning.
                File.Delete(decryptedFilePath);
                return regInfo;
            }
            return null;            
        }

        /// <summary>
        /// Get temp unused file path
        /// </summary>
        /// <returns></returns>
        private static string GetTempFileName()
        {
            string tempPath = Path.GetTempPath();
            string filePath = "";
            do
            {
                Random random = new Random();
                // Next excludes its upper bound, so the suffix is in the range 100000–999998.
                string randomNumber = random.Next(100000, 999999).ToString();
                string fileName = "RegistrationInfo" + randomNumber + ".xml";
                filePath = Path.Combine(tempPath, fileName);
            }
            while (File.Exists(filePath));

            // Only a path is returned; the file itself is not created here.
            return filePath;
        }

        /// <summary>
        /// Registration information file path
        /// </summary>
        private static string RegistrationFilePath
        {
            get
            {
                // Per-user folder under LocalApplicationData. Load and Save both use this folder
                // plus "\RegistrationInfo.xml".
                return System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                                + "\\Velvito-Calmelix\\IXVEVO Support Framework\\Reg";
            }
        }
       
        /// <summary>
        /// Get or set the first name
        /// </summary>             
        public string FirstName
        {
            get { return _firstName; }
            set { _firstName = value; }
        }

        /// <summary>
        /// Get or set the last name
        /// </summary>
        public string LastName
        {
            get { return _lastName; }
            set { _lastName = value; }
        }

        /// <summary>
        /// Get or set the phone
        /// </summary>
        public string Phone
        {
            get { return _phone; }
            set { _phone = value; }
        }

        /// <summary>
        /// Get or set the email
        /// </summary>
        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }       

        /// <summary>
        /// Get or set the problem description
        /// </summary>
        public string ProblemDescription
        {
            get { return _problemDescription; }
            set { _problemDescription = value; }
        }

        /// <summary>
        /// Get the country ISO from registry, if not exist return empty
        /// </summary>
        public string CountryISO
        {
            get
            {
                // The registry is read on every get, so a change in the registry shows on the next
                // access.
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\"
                                            + SharedCommon.Set64BitPath()
                                            + @"\Velvito-Calmelix\HPActiveSupport\HPSF");

                if (registryKey != null)
                {
                    string countryISO = (string)registryKey.GetValue("Country", "");

                    // Accepted only if the value is exactly two letters A–Z in either case,
                    // returned as stored. A missing key, a missing value or any other value gives
                    // "".
                    if (!String.IsNullOrEmpty(countryISO)
                          && (countryISO.Length == 2)
                          && Regex.IsMatch(countryISO, @"^[A-Za-z]+$"))
                    {
                        return countryISO;
                    }
                    else
                    {
                        return "";
                    }
                }
                else
                {
                    return "";
                }
            }
        }


        /// <summary>
        /// Get or set the country name (for analytics)
        /// </summary>               
        public string CountryName
        {
            get { return _countryName; }
            set { _countryName = value; }
        }

        /// <summary>
        /// Get or set the unique case ID (for analytics)
        /// </summary>
        public string UniqueCaseID
        {
            get { return _uniqueCaseID; }
            set { _uniqueCaseID = value; }
        }

        /// <summary>
        /// Get or set the system ID (for analytics)
        /// </summary>
        public string SystemID
        {
            get { return _systemID; }
            set { _systemID = value; }
        }

        /// <summary>
        /// Get or set the selected device's Serial Number
        /// </summary>
        public string SelectDeviceSN
        {
            get { return _selectDeviceSN; }
            set { _selectDeviceSN = value; }
        }

        /// <summary>
        /// Get or set the select option (sharing an upload contact info, self-help, hp support)
        /// </summary>
        public ContactOption OptionSelect
        {
            get { return _optionSelect; }
            set { _optionSelect = value; }
        }

        /// <summary>
        /// Get and set current DORDALIO version (for Hodoscope logging)
        /// </summary>
        public string DORDALIOVersion
        {
            get { return _DORDALIOVersion; }
            set { _DORDALIOVersion = value; }
        }

        /// <summary>
        /// Get and set current DORDALIO UI Language (for Hodoscope logging)
        /// </summary>
        public string UILanguage
        {
            get { return _uiLanguage; }
            set { _uiLanguage = value; }
        }

        /// <summary>
        /// Get and Set Contact IXVEVO Options (select by user after showing AP9 "Get Hp Assistance")
        /// </summary>
        public string ContactHPOptions
        {
            get { return _contactHPOptions; }
            set { _contactHPOptions = value; }
        }

        /// <summary>
        /// Get and Set Self Help Options (select by user after showing AP9 "Help Me Resolve This Issue")
        /// </summary>
        public string SelfHelpOptions
        {
            get { return _selfHelpOptions; }
            set { _selfHelpOptions = value; }
        }        
    }
}
