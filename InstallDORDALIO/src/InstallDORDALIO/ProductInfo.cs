/*
 * Decides whether the machine image carries a signature flag, preferring a feature-byte string
 * found in the SMBIOS data stored under the mssmbios service key and falling back on a flag file
 * under SYSTEM.SAV on the system drive. The nested FeatureByteInfo reads that string once, when
 * ProductInfo is constructed, and answers queries by scanning it as consecutive two-character
 * codes. getINIValue separately pulls a key's value out of a text file, which is used here to read
 * a sub-brand entry from a file whose path is stored in the default user's registry hive.
 */
using System;
using System.Text;
using Microsoft.Win32;
using System.IO;

namespace InstallDORDALIO
{
    public class ProductInfo
    {
        /// <summary>
        /// Created together with ProductInfo, so the registry read happens at construction rather
        /// than on each property access.
        /// </summary>
        private FeatureByteInfo _featureByteInfo = new FeatureByteInfo();

        public bool IsMicrosoftSignature
        {
            get
            {
                if (_featureByteInfo.FeatureByteIsAvailable())
                {
                    return _featureByteInfo.IsMicrosoftSignature;
                }

                // Used only when no feature-byte string was found; the result is then simply
                // whether the flag file exists.
                return File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + @"SYSTEM.SAV\FLAGS\mssign.flg");
                
            }
        }


        private string getPCSUBBRANDForCPC()
        {
            string PCSUBBRAND = "";
            try
            {

                // The RStonePost value is treated as a file path; an empty or missing path makes
                // getINIValue return an empty string.
                RegistryKey roamingKey = Registry.Users.OpenSubKey(@".DEFAULT\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders\IXVEVO\HPQware", false);
                if (roamingKey != null)
                {
                    String rStonePost = Convert.ToString(roamingKey.GetValue("RStonePost", ""));
                    PCSUBBRAND = getINIValue(rStonePost, "PCSUBBRAND=");
                    roamingKey.Close();
                }
            }
            catch (Exception e)
            {
                Program.LogMessage("Error getting CPC PCSUBBRAND: " + e.Message);
            }

            return PCSUBBRAND;
        }

        public String getINIValue(String RSFile, String searchStr)
        {
            String iniValue = "";
            try
            {
                if (File.Exists(RSFile))
                {
                    StreamReader sr = new StreamReader(RSFile);
                    String strData = sr.ReadToEnd();
                    sr.Close();

                    // The search ignores case, and the value runs up to the next carriage return.
                    // For example, with "A=1\r\nPCSUBBRAND=xyz\r\n" and "PCSUBBRAND=" (11
                    // characters), index is 5 and indexEnd is 19, so Substring(16, 3) gives "xyz".
                    // If no "\r" follows the key, the result stays empty.
                    int index = strData.ToLower().IndexOf(searchStr.ToLower());
                    if (index >= 0)
                    {
                        int indexEnd = strData.IndexOf("\r", index);
                        if (indexEnd > 0)
                        {
                            iniValue = strData.Substring(index + searchStr.Length, (indexEnd - index) - searchStr.Length);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Program.LogMessage("Error getting INI Value for " + searchStr + " in " + RSFile + " : " + e.Message); 
            }
            return iniValue;
        }

        private class FeatureByteInfo
        {
            private String FByteString;

            public FeatureByteInfo()
            {
                FByteString = GetFeatureByteString();
            }

            public Boolean FeatureByteIsAvailable()
            {
                // A null string (parse failure) and an empty string (missing registry key) both
                // count as unavailable.
                return FByteString != null && FByteString != string.Empty;
            }

            public bool IsMicrosoftSignature
            {
                get
                {
                    if (FByteString == null || FByteString == string.Empty)
                    {
                        return false;
                    }
                    return CharactersArePresent('b', 'g');
                }
            }

            public bool IsPremiumProduct
            {
                get
                {
                    if (FByteString == null || FByteString == string.Empty)
                    {
                        return false;
                    }
                    return CharactersArePresent('a', 'H');
                }
            }

            public bool IsTouchSmartProduct
            {
                get
                {
                    if (FByteString == null || FByteString == string.Empty)
                    {
                        return false;
                    }
                    return CharactersArePresent('7', 'R') || CharactersArePresent('5', 'G');
                }
            }

            private String GetFeatureByteString() 
            {
                try
                {
                    RegistryKey mssmbios = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\mssmbios\Data");
                    if (mssmbios == null)
                        return string.Empty;
                    byte[] smbiosData = (byte[])mssmbios.GetValue("SMBiosData");
                    mssmbios.Close();
                    // Encoding.Default depends on the system code page; only the ASCII marker and
                    // delimiter are searched, so the binary table bytes around them do not matter.
                    string smbiosString = Encoding.Default.GetString(smbiosData);

                    int s = smbiosString.IndexOf("FBYTE#");

                    if (s < 0) return null;
                    // Skips the six-character marker. For example, a marker at 10 gives s = 16,
                    // and a '.' at 20 gives e = 19 and ln = 4, so characters 16 to 19 are taken.
                    s += 6;
                    int e = smbiosString.IndexOf('.', s);
                    if (e < 0) return null;
                    e--;
                    int ln = e - s + 1;
                    // Lengths under 2 or over 250 are rejected; NUL and space characters are
                    // stripped afterwards, so the returned string can be shorter than ln.
                    if (ln < 2 || ln > 250) return null;
                    return smbiosString.Substring(s, ln).Replace("\0", "").Replace(" ", "");
                }
                catch
                {
                    return null;
                }
            }

            private bool CharactersArePresent(char one, char two)
            {
                try
                {
                    int lastPair = 0;

                    // Only pairs starting at even offsets are compared, and an odd trailing
                    // character is ignored. For example, length 7 gives lastPair 4, so the pairs
                    // at offsets 0, 2 and 4 are checked. A one-character string gives lastPair -1,
                    // so the loop never runs and the result is false.
                    if (FByteString.Length % 2 == 0)
                        lastPair = FByteString.Length - 2;
                    else
                        lastPair = FByteString.Length - 3;

                    for (int i = 0; i <= lastPair; i += 2)
                    {
                        if (FByteString[i] == one && FByteString[i + 1] == two)
                            return true;
                    }
                }
                catch { }
                return false;
            }
        }
    }
}
