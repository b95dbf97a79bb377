/*
 * Gathers a snapshot of the machine's state and flattens it into one pipe-delimited string of
 * "name+value" pairs. The inputs are the application version, support settings stored in the
 * registry, WMI facts about hardware and the OS, network and Bluetooth presence, disk usage,
 * recovery media, UEFI diagnostic results and recent guide sessions. State reflects over the
 * class's public properties, reads each one from a fresh instance, and joins the non-empty values.
 * Every '+' inside a value becomes '#', so '+' only ever separates a name from its value.
 * UEFIDiagResult filters an XML result history through GetEligibleNodes and formats each chosen
 * element with a builder picked by test name. Product details are loaded lazily from WMI into
 * three private fields shared by SerialNumber, ProductNumber and ProductName.
 */
using IXVEVO.SupportFramework.Common;
using IXVEVO.SupportFramework.Common.AppProperties;
using IXVEVO.SupportFramework.Common.Config;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Common.Win32;
using IXVEVO.SupportFramework.ServiceManager;
using IXVEVO.SupportFramework.ServiceManager.Interfaces;
using IXVEVO.SupportFramework.UI;
using IXVEVO.SupportFramework.UI.Controls;
using Microsoft.Win32;
using System;
using System.Xml;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Management;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace ContactTechnicalSupport.Model
{
    /// <summary>
    /// State reads every public property by reflection and casts each value to string, so any new
    /// public string property joins the output automatically. A public property of another type
    /// would make the cast throw, and State would then return "".
    /// </summary>
    public class PCStateData
    {
        #region DllImport
        /// <summary>
        /// Reads a value from an INI file. RcvrMedia passes a 128-character string pre-filled with
        /// spaces as the return buffer, then keeps only the text before the first NUL.
        /// </summary>
        [DllImport("KERNEL32.DLL", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, EntryPoint = "GetPrivateProfileStringW", ExactSpelling = true)]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, string lpReturnString, int nSize, string lpFilename);
        #endregion
        #region external properties

        /// <summary>
        /// Collected state data of all properties
        /// </summary>
        public string State
        {
            get
            {
                try
                {
                    // A new instance is read instead of this one, so the lazily loaded product
                    // fields are queried again through WMI on every call to State.
                    PCStateData pc = new PCStateData();

                    // GetProperties returns only public properties, so the private SessionNumber
                    // is left out. The output order is whatever order this call returns.
                    System.Reflection.PropertyInfo[] props = pc.GetType().GetProperties();
                    StringBuilder sb = new StringBuilder();

                    foreach (System.Reflection.PropertyInfo prop in props)
                    {
                        // State is skipped so the getter does not recurse into itself. The two
                        // single-session guide properties are skipped because GetGuideSessions
                        // appends up to five sessions, renumbered, after the loop.
                        if ((prop.Name == "State") || (prop.Name == "dguidesession") || (prop.Name == "guidetitle"))
                            continue;
                        string value = (string)prop.GetValue(pc, null);
                        if (!String.IsNullOrEmpty(value))
                        {
                            // UEFIDiagResult already arrives as "|"-joined, escaped
                            // "index-name+value" pairs. It is therefore appended raw, with no name
                            // prefix, and escaping it again would turn its own '+' separators into
                            // '#'.
                            if (prop.Name != "UEFIDiagResult")
                            {
                                value = value.Replace('+', '#');
                            }
                            if (!String.IsNullOrEmpty(sb.ToString()))
                            {
                                if (prop.Name != "UEFIDiagResult")
                                {
                                    sb.Append(@"|" + prop.Name + "+" + value);
                                }
                                else
                                {
                                    sb.Append(@"|" + value);
                                }
                            }
                            else
                            {
                                if (prop.Name != "UEFIDiagResult")
                                {
                                    sb.Append(prop.Name + "+" + value);
                                }
                                else
                                {
                                    sb.Append(value);
                                }
                            }
                        }
                    }

                    //add 5 GUide sessions
                    string guideSessionStateData = GetGuideSessions();
                    // Guide sessions always come last, joined by the same rule of adding a
                    // separator only when text already precedes them.
                    if (!String.IsNullOrEmpty(guideSessionStateData))
                    {
                        if (!String.IsNullOrEmpty(sb.ToString()))
                            sb.Append(@"|" + guideSessionStateData);
                        else
                            sb.Append(guideSessionStateData);
                    }

                    return sb.ToString();
                }
                catch (Exception)
                {
                    // An exception from any getter or from the reflection calls throws away
                    // everything collected so far, and the whole snapshot becomes "".
                    return "";
                }
            }
        }

        /// <summary>
        /// HP Support Assistant version
        /// </summary>
        public string DordalioVersion
        {
            get
            {
                return SupportAssistantCommon.ApplicationVersion;
            }
        }

        /// <summary>
        /// UEFI Diagnostics results.
        /// </summary>
        public string UEFIDiagResult
        {
            get
            {
                try
                {
                    // An empty or null XML string skips all parsing, and the property returns
                    // string.Empty.
                    string uefiDiagXml = ServiceInterface.Instance.GetUEFIDiagnosticResult();
                    XmlDocument xdoc = new XmlDocument();
                    if (!String.IsNullOrEmpty(uefiDiagXml))
                    {
                        xdoc.LoadXml(uefiDiagXml);

                        // The configuration is loaded before the two limits below are read from
                        // its analysis section.
                        Configuration.Instance.Load(false);

                        // The first limit is the maximum number of result elements to report. The
                        // second is how many days before the newest test an element may have
                        // started and still be considered.
                        int elementNumberToRead = Configuration.Instance.MaintainConfig.AnalysisSection.StateDataResultsMax;
                        int dateRangeBeforeLastCheckDate = Configuration.Instance.MaintainConfig.AnalysisSection.UEFIResultsMaxDays;

                        // Nodes come back newest first, because GetEligibleNodes scans the
                        // document from its end.
                        List<XmlNode> xnNodeList = GetEligibleNodes(xdoc, elementNumberToRead, dateRangeBeforeLastCheckDate);
                        if (xnNodeList.Count > 0)
                        {
                            StringBuilder sb = new StringBuilder();
                            int index = 0;
                            foreach (XmlNode xn in xnNodeList)
                            {
                                // The test name from the "a0" attribute chooses the builder. Names
                                // containing "Battery" or "HardDrive" add extra z-attributes on
                                // top of the common set, and every other name gets only the common
                                // set.
                                if (GetTestNameForNode(xn).Contains("Battery"))
                                {
                                    sb.Append(GetBatteryProperties(xn, index));
                                }
                                else if (GetTestNameForNode(xn).Contains("HardDrive"))
                                {
                                    sb.Append(GetHardDriveProperties(xn, index));
                                }
                                else
                                {
                                    sb.Append(GetNormalProperties(xn, index));
                                }
                                // The index is the node's position in the newest-first list, so
                                // every pair of the first node is prefixed "0-", every pair of the
                                // next "1-", and so on.
                                index++;
                            }
                            // Each builder's output begins with '|', so the first character is
                            // dropped. For example, "|0-a0+Battery|0-p0+x" becomes
                            // "0-a0+Battery|0-p0+x".
                            return sb.ToString().Substring(1);

                        }
                    }
                }
                catch (Exception e) {
                    // Failures such as malformed XML, an unparseable date or a configuration error
                    // are logged only when debug logging is on. The property then returns
                    // string.Empty.
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Exception when get UEFI data in PCStateData in CTS. and The details are:" + Environment.NewLine + e.ToString(), DebugLog.IndentType.Increase);
                    }
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the date parsed from the value of the "attribute" child named "p0"; if several
        /// exist, the last one wins. Without any such child, the time defaults to one month before
        /// now. A value DateTime.Parse rejects throws to the caller.
        /// </summary>
        static DateTime GetTestStartTimeForNode(XmlNode xn)
        {
            DateTime startTime = DateTime.Now.AddMonths(-1);
            XmlNodeList xl = xn.SelectNodes("attribute");
            foreach (XmlNode node in xl)
            {
                if (node.Attributes["name"].Value == "p0")
                {
                    startTime = DateTime.Parse(node.Attributes["value"].Value);

                }
            }

            return startTime;

        }
        /// <summary>
        /// Returns true when the value of an "a0" attribute contains "HardDrive" or "ACAdapter".
        /// The match is case-sensitive, and nodes without "a0" return false.
        /// </summary>
        public static bool IsElementHDOrAC(XmlNode xn)
        {
            XmlNodeList xl = xn.SelectNodes("attribute");
            foreach (XmlNode node in xl)
            {
                if (node.Attributes["name"].Value == "a0")
                {
                    if (node.Attributes["value"].Value.Contains("HardDrive") || node.Attributes["value"].Value.Contains("ACAdapter")) // hard drive or AC adapter
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Walks the "payload/element" nodes from last to first and collects those whose
        /// d-attributes qualify. The walk stops at the first element that started more than
        /// DayRangeBeforeLastCheckDate days before the last element, or once ResultNumber nodes are
        /// collected. The default arguments apply only when a caller omits them.
        /// </summary>
        static List<XmlNode> GetEligibleNodes(XmlDocument xdoc, int ResultNumber = 5, int DayRangeBeforeLastCheckDate = 100)
        {
            List<XmlNode> nlist = new List<XmlNode>();

            XmlNodeList xnl = xdoc.SelectNodes("payload/element");
            // The last element in document order anchors the date window. If it started at time T
            // and the range is 100, the cutoff is T minus 100 days.
            XmlNode latest = xnl[xnl.Count - 1];
            DateTime endTime = GetTestStartTimeForNode(latest).AddDays(-1 * DayRangeBeforeLastCheckDate);

            for (int i = xnl.Count - 1; i >= 0; i--)
            {
                XmlNode xn = xnl[i];
                // This is a break, not a skip: once one element falls before the cutoff, older
                // elements are never examined, even if their own dates would fit the window.
                if (GetTestStartTimeForNode(xn) < endTime)
                {
                    break;
                }

                XmlNodeList xl = xn.SelectNodes("attribute");
                foreach (XmlNode node in xl)
                {
                    // Each break after an Add ensures an element is added at most once, however
                    // many of its attributes qualify.
                    if (node.Attributes["name"].Value == "d0" && node.Attributes["value"].Value == "3") // unavailable result
                    {
                        nlist.Add(xn);
                        break;
                    }

                    // Any attribute whose name starts with "d" and whose value ends in "3"
                    // qualifies the element, so values "3" and "13" both match.
                    if (node.Attributes["name"].Value.StartsWith("d") && node.Attributes["value"].Value.EndsWith("3"))
                    {
                        nlist.Add(xn);
                        break;
                    }
                    // A value ending in "7" qualifies only when the element's "a0" test name
                    // contains "HardDrive" or "ACAdapter", as checked by IsElementHDOrAC.
                    if (node.Attributes["name"].Value.StartsWith("d") && node.Attributes["value"].Value.EndsWith("7") && IsElementHDOrAC(xn))
                    {
                        nlist.Add(xn);
                        break;
                    }
                }
                // The limit is checked after each element. With ResultNumber 0 or below, the walk
                // stops after the first element, which is kept only if it qualified.
                if (nlist.Count >= ResultNumber)
                {
                    break;
                }
            }

            return nlist;
        }

        /// <summary>
        /// Returns the value of the first "a0" attribute, or "" when there is none. An empty name
        /// sends the node to GetNormalProperties.
        /// </summary>
        static string GetTestNameForNode(XmlNode xn)
        {
            XmlNodeList xl = xn.SelectNodes("attribute");
            foreach (XmlNode node in xl)
            {
                if (node.Attributes["name"].Value == "a0")
                {
                    return node.Attributes["value"].Value;

                }
            }

            return "";
        }

        /// <summary>
        /// Emits pairs in the XML order of the attributes, not in the order of these checks. It
        /// covers the common names a0, a1, p0, p12 and z0, plus z70 and z105, plus every attribute
        /// whose name starts with "d". None of the fixed names start with "d", so no attribute is
        /// emitted twice.
        /// </summary>
        static string GetBatteryProperties(XmlNode xn, int index)
        {
            StringBuilder sb = new StringBuilder();

            XmlNodeList xl = xn.SelectNodes("attribute");
            foreach (XmlNode node in xl)
            {
                if (node.Attributes["name"].Value == "a0")
                {
                    sb.Append(GetSeparateValue("a0", index, node));
                }
                if (node.Attributes["name"].Value == "a1")
                {
                    sb.Append(GetSeparateValue("a1", index, node));
                }
                if (node.Attributes["name"].Value == "p0")
                {
                    sb.Append(GetSeparateValue("p0", index, node));
                }
                if (node.Attributes["name"].Value == "p12")
                {
                    sb.Append(GetSeparateValue("p12", index, node));
                }
                if (node.Attributes["name"].Value == "z0")
                {
                    sb.Append(GetSeparateValue("z0", index, node));
                }
                if (node.Attributes["name"].Value == "z70")
                {
                    sb.Append(GetSeparateValue("z70", index, node));
                }
                if (node.Attributes["name"].Value == "z105")
                {
                    sb.Append(GetSeparateValue("z105", index, node));
                }
                if (node.Attributes["name"].Value.StartsWith("d"))
                {
                    sb.Append(GetSeparateValue(node.Attributes["name"].Value, index, node));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds one pair with a leading separator. For example, index 2, name "p0" and value
        /// "a+b" give "|2-p0+a#b". The '+' in the value is escaped so the name/value separator
        /// stays unique.
        /// </summary>
        static string GetSeparateValue(string name, int index, XmlNode xn)
        {
            return "|" + index.ToString() + "-" + name + "+" + xn.Attributes["value"].Value.Replace('+', '#');
        }

        /// <summary>
        /// Same walk as the battery builder, but the extra names are z30 through z34 instead of z70
        /// and z105.
        /// </summary>
        static string GetHardDriveProperties(XmlNode xn, int index)
        {
            StringBuilder sb = new StringBuilder();

            XmlNodeList xl = xn.SelectNodes("attribute");
            foreach (XmlNode node in xl)
            {
                if (node.Attributes["name"].Value == "a0")
                {
                    sb.Append(GetSeparateValue("a0", index, node));
                }
                if (node.Attributes["name"].Value == "a1")
                {
                    sb.Append(GetSeparateValue("a1", index, node));
                }
                if (node.Attributes["name"].Value == "p0")
                {
                    sb.Append(GetSeparateValue("p0", index, node));
                }
                if (node.Attributes["name"].Value == "p12")
                {
                    sb.Append(GetSeparateValue("p12", index, node));
                }
                if (node.Attributes["name"].Value == "z0")
                {
                    sb.Append(GetSeparateValue("z0", index, node));
                }
                if (node.Attributes["name"].Value == "z30")
                {
                    sb.Append(GetSeparateValue("z30", index, node));
                }
                if (node.Attributes["name"].Value == "z31")
                {
                    sb.Append(GetSeparateValue("z31", index, node));
                }
                if (node.Attributes["name"].Value == "z32")
                {
                    sb.Append(GetSeparateValue("z32", index, node));
                }
                if (node.Attributes["name"].Value == "z33")
                {
                    sb.Append(GetSeparateValue("z33", index, node));
                }
                if (node.Attributes["name"].Value == "z34")
                {
                    sb.Append(GetSeparateValue("z34", index, node));
                }
                if (node.Attributes["name"].Value.StartsWith("d"))
                {
                    sb.Append(GetSeparateValue(node.Attributes["name"].Value, index, node));
                }
            }

            return sb.ToString();
        }
        /// <summary>
        /// Emits only the common names a0, a1, p0, p12 and z0, plus every attribute whose name
        /// starts with "d", in XML order.
        /// </summary>
        static string GetNormalProperties(XmlNode xn, int index)
        {
            StringBuilder sb = new StringBuilder();

            XmlNodeList xl = xn.SelectNodes("attribute");
            foreach (XmlNode node in xl)
            {
                if (node.Attributes["name"].Value == "a0")
                {
                    sb.Append(GetSeparateValue("a0", index, node));
                }
                if (node.Attributes["name"].Value == "a1")
                {
                    sb.Append(GetSeparateValue("a1", index, node));
                }
                if (node.Attributes["name"].Value == "p0")
                {
                    sb.Append(GetSeparateValue("p0", index, node));
                }
                if (node.Attributes["name"].Value == "p12")
                {
                    sb.Append(GetSeparateValue("p12", index, node));
                }
                if (node.Attributes["name"].Value == "z0")
                {
                    sb.Append(GetSeparateValue("z0", index, node));
                }
                if (node.Attributes["name"].Value.StartsWith("d"))
                {
                    sb.Append(GetSeparateValue(node.Attributes["name"].Value, index, node));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// HP Support Assistant Update Mode
        /// </summary>
        public string DordalioUpdateMode
        {
            get
            {
                // The key path includes the prefix from SharedCommon.Set64BitPath. A missing key
                // or value yields "".
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"Velvito-Packard\HPActiveSupport\HPHC");
                if (rk != null)
                {
                    string result = (string)rk.GetValue("Install", "");
                    // Only an all-digit string is returned. The pattern rejects the empty default,
                    // so a missing value also gives "".
                    if (Regex.IsMatch(result, "^[0-9]+$"))
                    {
                        return result;
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// Dordalio Last Run
        /// </summary>
        public string DordalioLastRun
        {
            get
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"Velvito-Packard\HPActiveSupport\HPHC");
                if (rk != null)
                {
                    string result = (string)rk.GetValue("LastRun", "");
                    // The value is expected to be three digit groups, month+day+year, separated by
                    // '+'. It is reformatted as year, month and day with zero padding, so
                    // "1+2+345" becomes "03450102".
                    if (!String.IsNullOrEmpty(result) && Regex.IsMatch(result, "^[0-9+]+$"))
                    {
                        try
                        {
                            // i and j are the positions of the first two '+' characters. If they
                            // are missing or misplaced, Substring or Convert throws, the catch
                            // swallows it, and the property returns "".
                            int i = result.IndexOf('+');
                            int j = result.IndexOf('+', i + 1);
                            int m = Convert.ToInt32(result.Substring(0, i));
                            int d = Convert.ToInt32(result.Substring(i + 1, j - i - 1));
                            int y = Convert.ToInt32(result.Substring(j + 1));
                            return String.Format("{0:D4}{1:D2}{2:D2}", y, m, d);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// Dordalio Update Number 
        /// </summary>
        public string DordalioUpdateNb
        {
            get
            {
                try
                {
                    // Any exception from the helper is swallowed and the property returns "".
                    return ActionItemHelper.GetActiveCheckCount();
                }
                catch { }

                return "";
            }
        }

        /// <summary>
        /// Product Line
        /// </summary>
        public string PL
        {
            get
            {
                // Returns the two characters at positions 9 and 10 of the product line, so
                // "ABCDEFGHIJK" gives "JK". Strings shorter than 11 characters give "".
                string productLine = SharedCommon.ProductLine;
                if (!String.IsNullOrEmpty(productLine) && productLine.Length >= 11)
                    return productLine.Substring(9, 2);

                return "";
            }
        }

        /// <summary>
        /// Memory
        /// </summary>
        public string Memory
        {
            get
            {
                try
                {
                    // Sums the Capacity, in bytes, of every installed memory module. With no
                    // modules the result is "0B".
                    string query = "SELECT Capacity FROM Win32_PhysicalMemory";
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                    double memorySize = 0;
                    foreach (ManagementObject memoryModule in searcher.Get())
                    {
                        memorySize += Convert.ToDouble(memoryModule.Properties["Capacity"].Value);
                    }
                    string[] sizes = { "B", "KB", "MB", "GB", "TB" };
                    double len = memorySize;
                    int order = 0;
                    // Divides by 1024 while the value is at least 1024, moving one unit up each
                    // time. For example, 8589934592 bytes becomes 8 after three divisions, and
                    // "{0:0}" formats it as "8GB".
                    while (order < sizes.Length && memorySize >= 1024)
                    {
                        len = memorySize / 1024;
                        order++;
                        memorySize = memorySize / 1024;
                    }
                    searcher.Dispose();

                    return String.Format("{0:0}{1}", len, sizes[order]);
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Serial Number
        /// </summary>
        public string SerialNumber
        {
            get
            {
                // A single LoadProductInfo call fills all three product fields, so the next getter
                // skips the query. A field that stays empty makes every read of its getter query
                // WMI again.
                if (String.IsNullOrEmpty(_serialNumber))
                    LoadProductInfo();

                return _serialNumber;
            }
        }

        /// <summary>
        /// Product Number
        /// </summary>
        public string ProductNumber
        {
            get
            {
                if (String.IsNullOrEmpty(_productNumber))
                    LoadProductInfo();

                return _productNumber;
            }
        }

        /// <summary>
        /// Product Name
        /// </summary>
        public string ProductName
        {
            get
            {
                if (String.IsNullOrEmpty(_productName))
                    LoadProductInfo();

                return _productName;
            }
        }

        /// <summary>
        /// Product Name OID
        /// </summary>
        public string ProductNameOID
        {
            get
            {
                string result = "";
                // The first registry location is tried first and the second is the fallback. Each
                // value is accepted only if it is all digits; otherwise the result is "".
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"Velvito-Packard\HPActiveSupport\Resources\HPWarrantyChecker");
                if (rk != null)
                {
                    result = (string)rk.GetValue("ProductOID", "");
                    if (!String.IsNullOrEmpty(result) && Regex.IsMatch(result, "^[0-9]+$"))
                    {
                        return result;
                    }
                }

                // try to get detected product information from the devices key.
                RegistryKey rk2 = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"Velvito-Packard\HPActiveSupport\Devices");
                if (rk2 != null)
                {
                    result = (string)rk2.GetValue("ProductNameOid", "");
                    if (!String.IsNullOrEmpty(result) && Regex.IsMatch(result, "^[0-9]+$"))
                    {
                        return result;
                    }
                }

                return "";
            }
        }

        /// <summary> 
        /// Language code Default culture
        /// </summary>
        public string LC
        {
            get
            {
                // Returns the current UI culture's name, such as "en-US", which can be empty for
                // the invariant culture.
                return System.Globalization.CultureInfo.CurrentUICulture.Name;
            }
        }

        /// <summary>
        /// Country code
        /// </summary>
        public string CC
        {
            get
            {
                return SharedCommon.UserLocation;
            }
        }

        /// <summary>
        /// Warranty Status
        /// </summary>
        public string WSD
        {
            get
            {

                // The value read below is returned only when the separate "WED" value under the
                // same key is also a non-empty string of digits. Both must be numeric.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"Velvito-Packard\HPActiveSupport\HPSF\Warranty");
                if (rk != null)
                {
                    string value = (string)rk.GetValue("WED", "");
                    if (!String.IsNullOrEmpty(value) && (Regex.IsMatch(value, "^[0-9]+$")))
                    {
                        string result = (string)rk.GetValue("WSD", "");
                        if (Regex.IsMatch(result, "^[0-9]+$"))
                        {
                            return result;
                        }
                    }
                }
                return "";
            }
        }

        /// <summary> 
        /// Operating System
        /// </summary>
        public string OS
        {
            get
            {
                // Produces "system.sku.arch.servicepack", with 99 as the code for any part that
                // cannot be determined.
                try
                {
                    string osSKU = "";
                    string osArch = "";
                    string osServiceMajor = "";
                    string osVersion = "";
                    // WmiCall returns null on failure, and enumerating null throws, so the outer
                    // catch returns "".
                    ManagementObjectCollection moc = WmiCall("cimv2", "Select * from Win32_OperatingSystem");
                    // If several OS objects are returned, the last one wins. A null property makes
                    // ToString throw, and the outer catch returns "".
                    foreach (ManagementObject mo in moc)
                    {
                        osSKU = mo["OperatingSystemSKU"].ToString();
                        osArch = mo["OSArchitecture"].ToString();
                        osServiceMajor = mo["ServicePackMajorVersion"].ToString();
                        osVersion = mo["Version"].ToString();
                    }
                    int systemCode = 99;
                    int servicePackCode = 99;
                    int skuCode = 99;
                    int archCode = 99;
                    // These Environment.OSVersion values are kept only when the WMI version string
                    // cannot be split and parsed.
                    int osFamily = System.Environment.OSVersion.Version.Major;
                    int osRel = System.Environment.OSVersion.Version.Minor;

                    //Try to parse OS version from WMI
                    try
                    {
                        string[] arrVersion = osVersion.Split('.');
                        osFamily = Convert.ToInt32(arrVersion[0]);
                        osRel = Convert.ToInt32(arrVersion[1]);
                    }
                    catch (Exception)
                    {
                    }

                    // For example, version "6.1.7601" gives family 6 and release 1, so systemCode
                    // is 2. Family 10 falls through to 5, and anything below 6 maps to 0.
                    if (osFamily < 6)
                        systemCode = 0;
                    else if ((osFamily == 6) && (osRel == 0))
                        systemCode = 1;
                    else if ((osFamily == 6) && (osRel == 1))
                        systemCode = 2;
                    else if ((osFamily == 6) && (osRel == 2))
                        systemCode = 3;
                    else if ((osFamily == 6) && (osRel == 3))
                        systemCode = 4;
                    else systemCode = 5;

                    if (osArch.Contains("32"))
                        archCode = 32;
                    else if (osArch.Contains("64"))
                        archCode = 64;
                    else archCode = 99;

                    try
                    {
                        servicePackCode = Convert.ToInt32(osServiceMajor);
                    }
                    catch
                    {
                        servicePackCode = 99;
                    }
                    try
                    {
                        skuCode = Convert.ToInt32(osSKU);
                    }
                    catch
                    {
                        skuCode = 99;
                    }
                    return systemCode.ToString() + "." + skuCode.ToString() + "." + archCode.ToString() + "." + servicePackCode.ToString();
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Operating System Update Mode
        /// </summary>
        public string OSUpdateMode
        {
            get
            {
                return SecCenter.GetOSUpdateStatus();
            }
        }

        /// <summary>
        /// User Account Control
        /// </summary>
        public string UAC
        {
            get
            {
                return SecCenter.GetUACStatus();
            }
        }

        /// <summary>
        /// WiFi Presence
        /// </summary>
        public string WifiStatus
        {
            get
            {
                try
                {
                    // The result is "1" as soon as one interface that is not down and not loopback
                    // supports IPv4, has IPv4 properties and is 802.11 wireless. Otherwise, or on
                    // any exception, the result is "0".
                    NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                    if (nics == null || nics.Length < 1)
                    {
                        return "0";
                    }

                    foreach (NetworkInterface adapter in nics)
                    {
                        if (adapter.OperationalStatus != OperationalStatus.Down)
                        {
                            if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback && adapter.Supports(NetworkInterfaceComponent.IPv4))
                            {
                                IPInterfaceProperties properties = adapter.GetIPProperties();
                                IPv4InterfaceProperties ipprops = properties.GetIPv4Properties();

                                if (ipprops != null && adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                                {
                                    return "1";
                                }
                            }

                        }
                    }
                }
                catch (Exception)
                {
                }

                return "0";
            }
        }
        /// <summary>
        /// WiFi Strength
        /// </summary>
        public string WifiStrength
        {
            get
            {
                string wifiStrength = "";
                try
                {
                    // Reports the signal quality of a connected network with a non-empty SSID,
                    // such as "72%". The break leaves only the network loop, so a connected
                    // network on a later interface overwrites the value from an earlier one. When
                    // nothing is connected the result is "".
                    ManagedWlan wlan = new ManagedWlan();
                    if (wlan.OpenHandle())
                    {
                        Wlan.WlanInterfaceInfo[] wlanIface = wlan.EnumInterfaces();
                        if ((wlanIface != null) && (wlanIface.Length >= 1))
                        {
                            foreach (Wlan.WlanInterfaceInfo info in wlanIface)
                            {
                                bool bHidden = false;
                                Wlan.WlanAvailableNetwork[] networks = wlan.GetAvailableNetworkList(info.interfaceGuid, ref bHidden);

                                if ((networks != null) && (networks.Length >= 1))
                                {
                                    foreach (Wlan.WlanAvailableNetwork network in networks)
                                    {
                                        string ssid = ManagedWlan.GetStringForSSID(network.dot11Ssid);
                                        // SSIDs can carry NUL padding, which is removed so an
                                        // all-NUL SSID counts as empty.
                                        string realssid = ssid.Replace("\0", "");
                                        if ((!String.IsNullOrEmpty(realssid)) && ((network.flags & Wlan.WlanAvailableNetworkFlags.Connected) == Wlan.WlanAvailableNetworkFlags.Connected))
                                        {
                                            wifiStrength = network.wlanSignalQuality.ToString() + "%";
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    wlan.CloseHandle();
                }
                catch (Exception)
                {
                }
                return wifiStrength;
            }
        }

        /// <summary>
        /// Bluetooth Presence
        /// </summary>
        public string BluetoothStatus
        {
            get
            {
                // A DWORD "State" equal to 1 under this key means Bluetooth is reported present at
                // once. This read sits outside the try block, so a non-integer value throws to the
                // caller.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\bthserv\Parameters\BluetoothControlPanelTasks");
                if (rk != null)
                {
                    object state = rk.GetValue("State");
                    if (state != null)
                    {
                        int iValue = (int)state;
                        if (iValue == 1)
                            return "1";
                    }
                }

                try
                {
                    // Fallback check: the property reports "1" when any adapter's NetConnectionId
                    // contains "bluetooth", ignoring case.
                    SelectQuery query = new SelectQuery("SELECT * FROM Win32_NetworkAdapter WHERE NetConnectionId != NULL");
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                    using (ManagementObjectCollection netAdapters = searcher.Get())
                    {
                        foreach (ManagementObject netAdapter in netAdapters)
                        {
                            string netAdapterNetConnectionID = (string)netAdapter["NetConnectionId"];
                            if (netAdapterNetConnectionID.ToLowerInvariant().Contains("bluetooth"))
                            {
                                return "1";
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                return "0";
            }
        }

        /// <summary>
        /// Hard Drive Usage
        /// </summary>
        public string HDUsage
        {
            get
            {
                try
                {
                    // Totals are summed over ready fixed drives only, so removable, network and
                    // unready drives are ignored.
                    long totalSize = 0;
                    long totalFreeSpace = 0;
                    DriveInfo[] drives = DriveInfo.GetDrives();
                    foreach (DriveInfo drive in drives)
                    {
                        if (drive.IsReady && drive.DriveType == DriveType.Fixed)
                        {
                            totalSize += drive.TotalSize;
                            totalFreeSpace += drive.TotalFreeSpace;
                        }
                    }
                    // Integer percentage of free space, with 0 when no drive counted, so the
                    // division never has a zero divisor. For example, 250 free out of 1000 gives
                    // 25.
                    long freeSizePercent = totalSize != 0 ? totalFreeSpace * 100 / totalSize : 0;
                    string[] sizes = { "B", "KB", "MB", "GB", "TB" };
                    int order = 0;
                    double len = totalSize;
                    // totalSize is truncated to whole units at each step, while len keeps the
                    // fraction for the final rounding. For example, 1000204886016 bytes becomes
                    // len 931.51, formatted as "932GB-25%".
                    while (order < sizes.Length && totalSize >= 1024)
                    {
                        len = totalSize / 1024d;
                        order++;
                        totalSize = totalSize / 1024;
                    }

                    return String.Format("{0:0}{1}-{2:0}%", len, sizes[order], freeSizePercent);
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Hard Drive Smart Status
        /// </summary>
        public string HDSmartStatus
        {
            get
            {
                // This property always returns "", so State leaves it out of the snapshot.
                return "";
            }
        }

        /// <summary>
        /// Recovery Media Presence
        /// </summary>
        public string RcvrMedia
        {
            get
            {
                // "1" means either the marker file exists in System32 or RM.ini records that media
                // was created. Otherwise the result is "0".
                string rcvrStatus = "0";
                try
                {
                    string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                    string rebeccaFile = Path.Combine(windir, @"System32\Rebecca.dat");
                    if (File.Exists(rebeccaFile))
                    {
                        rcvrStatus = "1";
                    }
                    else
                    {
                        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                        // When Set64BitPath returns empty, the plain Program Files folder is
                        // searched instead of the x86 one.
                        if (String.IsNullOrEmpty(SharedCommon.Set64BitPath()))
                        {
                            programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                        }

                        string rmIniFile = Path.Combine(programFiles, @"Velvito-Packard\Recovery\RM.ini");
                        if (File.Exists(rmIniFile))
                        {
                            string value = new string(' ', 128);
                            GetPrivateProfileString("RMCreator", "MediaCreated", "", value, 128, rmIniFile);
                            if (!String.IsNullOrEmpty(value))
                            {
                                // Only the text before the first NUL is kept, and "yes" is
                                // compared without regard to case.
                                string str = value.Split(new char[] { '\0' })[0];
                                if (!String.IsNullOrEmpty(str) && str.ToLowerInvariant() == "yes")
                                {
                                    rcvrStatus = "1";
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                return rcvrStatus;
            }
        }

        /// <summary>
        /// Recovery Partition Presence
        /// </summary>
        public string RcvrPart
        {
            get
            {
                try
                {
                    // Returns "1" when any volume label, upper-cased, contains "RECOVERY" or
                    // equals "FACTORY_IMAGE"; otherwise, or on error, "0".
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_Volume"))
                    {
                        foreach (ManagementObject objvol in searcher.Get())
                        {
                            string volLabel = (string)objvol["Label"];
                            if (!String.IsNullOrEmpty(volLabel))
                            {
                                if (volLabel.ToUpper().Contains("RECOVERY") || (volLabel.ToUpper() == "FACTORY_IMAGE"))
                                {
                                    return "1";
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                return "0";
            }
        }

        /// <summary>
        /// Latest guide session
        /// </summary>
        public string dguidesession
        {
            get
            {
                // A negative session number means no sessions are recorded, so nothing is read.
                // This property and guidetitle are excluded from State.
                int sessionNumber = SessionNumber;
                if (sessionNumber < 0)
                    return "";

                RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Velvito-Packard\HPSF\Dezide");
                if (rk != null)
                {
                    return (string)rk.GetValue("dguidesession" + sessionNumber, "");
                }
                return "";
            }
        }

        /// <summary>
        /// Latest guide title
        /// </summary>
        public string guidetitle
        {
            get
            {
                int sessionNumber = SessionNumber;
                if (sessionNumber < 0)
                    return "";

                RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Velvito-Packard\HPSF\Dezide");
                if (rk != null)
                {
                    return (string)rk.GetValue("guidetitle" + sessionNumber, "");

                }
                return "";
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Reads up to five sessions, counting back from the latest session number and renumbering
        /// them from 0. Latest number 7 reads sessions 7 to 3 as guidesession0 to guidesession4.
        /// Latest number 2 yields only three pairs.
        /// </summary>
        private string GetGuideSessions()
        {
            int sessionNumber = SessionNumber;
            if (sessionNumber < 0)
                return "";

            RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Velvito-Packard\HPSF\Dezide");
            if (rk == null)
            {
                return "";
            }

            StringBuilder result = new StringBuilder();

            // i counts down through the stored session numbers, n counts the output slots, and the
            // loop ends when either limit is reached.
            for (int i = sessionNumber, n = 0; (i >= 0) && (n < 5); i--, n++)
            {
                string guideSession = (string)rk.GetValue("dguidesession" + i, "");
                string guideTitle = (string)rk.GetValue("guidetitle" + i, "");

                // remove + from value if any invalid characters
                guideSession = guideSession.Replace('+', '#');
                guideTitle = guideTitle.Replace('+', '#');

                if (n == 0)
                {
                    // Missing registry values still produce pairs with empty values, such as
                    // "guidesession1+". The output names omit the leading "d" of the registry
                    // value names.
                    result.Append("guidesession" + n.ToString() + "+" + guideSession);
                    result.Append("|guidetitle" + n.ToString() + "+" + guideTitle);
                }
                else
                {
                    result.Append("|guidesession" + n.ToString() + "+" + guideSession);
                    result.Append("|guidetitle" + n.ToString() + "+" + guideTitle);
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Latest session number
        /// </summary>
        private int SessionNumber
        {
            get
            {
                RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Velvito-Packard\HPSF\Dezide");
                if (rk != null)
                {
                    // -1 when the value is missing, which every caller treats as "no sessions".
                    return (int)rk.GetValue("sessionnumber", -1);
                }
                return -1;
            }
        }

        /// <summary>
        /// Load Serial Number and Product Number from system
        /// </summary>
        private void LoadProductInfo()
        {
            try
            {
                // Serial number comes from IdentifyingNumber, falling back to the BIOS
                // SerialNumber. Product number comes from SKUNumber, falling back to SystemSKU in
                // the root\wmi namespace. With several objects, the last one wins.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystemProduct");
                foreach (ManagementObject product in searcher.Get())
                {
                    if (product["Name"] != null) _productName = product["Name"].ToString();

                    if (product["IdentifyingNumber"] != null && !String.IsNullOrEmpty(product["IdentifyingNumber"].ToString()))
                    {
                        _serialNumber = product["IdentifyingNumber"].ToString();
                    }
                    else
                    {
                        ManagementObjectSearcher biosSearcher = new ManagementObjectSearcher("Select * from Win32_BIOS");
                        foreach (ManagementObject bios in biosSearcher.Get())
                        {
                            _serialNumber = bios["SerialNumber"].ToString();
                        }
                        biosSearcher.Dispose();
                    }
                    if (product["SKUNumber"] != null && !String.IsNullOrEmpty(product["SKUNumber"].ToString()))
                    {
                        _productNumber = product["SKUNumber"].ToString();
                    }
                    else
                    {
                        ManagementObjectSearcher systemInfoSearcher = new ManagementObjectSearcher("root\\wmi", "Select * from MS_SystemInformation");
                        foreach (ManagementObject systemInfo in systemInfoSearcher.Get())
                        {
                            _productNumber = systemInfo["SystemSKU"].ToString();
                        }
                        systemInfoSearcher.Dispose();
                    }
                }
                // Any exception leaves the fields with whatever values were assigned before it,
                // and the getters retry on their next read if a field is still empty.
                searcher.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the scope from the namespace argument, so "cimv2" becomes \\localhost\root\cimv2,
        /// and runs the query there.
        /// </summary>
        private ManagementObjectCollection WmiCall(string wmiNamespace, string query)
        {
            try
            {
                ManagementScope msc = new ManagementScope("\\\\localhost\\root\\" + wmiNamespace);
                ObjectQuery oq = new ObjectQuery(query);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(msc, oq);
                return searcher.Get();
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region Private fields
        /// <summary>
        /// These fields start as "", which the getters treat as "not loaded yet".
        /// </summary>
        private string _serialNumber = "";
        private string _productNumber = "";
        private string _productName = "";
        #endregion
    }
}
