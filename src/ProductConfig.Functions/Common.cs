/*
 * Gathers machine and install facts: program paths, UI language, OS version label, product line,
 * number and type, scan type, audience and per-device registry values. Most come from a vendor key
 * under HKEY_LOCAL_MACHINE\Software, where Set64BitPath inserts Wow6432Node when Is64BitSystem
 * finds a 64-bit Windows, so most registry paths depend on that check. Other values come from WMI
 * queries, a running process, environment variables or the current UI culture. Members are static
 * and mostly swallow exceptions, returning fallbacks such as "", "False", "^^", "M" or "en-US",
 * and log through DebugLog only when it reports debug mode.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Windows.Forms;
using System.Management;
using System.Diagnostics;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Linq;
using System.Net.NetworkInformation;
using HP.SupportFramework.Common.Utilities;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace ProductConfig
{
    /// <summary>
    /// Nothing is cached, so every property access repeats its file, registry or WMI lookup.
    /// UILanguage, for example, may read the same key up to three times: twice through
    /// TestModeLanguage, then for Lang.
    /// </summary>
    class Common
    {

        #region Common Procedures

        /// <summary>
        /// Returns Wow6432Node for 64bit and an empty 
        /// string in case of 32bit
        /// </summary>
        /// <returns>Path of Wow6432Node for 64bit else empty string</returns>
        public static string Set64BitPath()
        {
            string retValue = "";
            try
            {
                // The result is inserted between "Software\" and the vendor key name. This gives
                // Software\Wow6432Node\… on 64-bit Windows and Software\… otherwise.
                retValue = Is64BitSystem ? @"Wow6432Node\" : @"";
            }
            catch (System.Exception)
            {
            }
            return retValue;
        }


        /// <summary>
        /// returns a bool as to whether this is a 64-bit system.
        /// if it is 64-bit, the WOW6432Node key will have to be part of the 
        /// subkey value in order to work correctly.
        /// </summary>
        /// <returns>true or false</returns>
        public static bool Is64BitSystem
        {
            get
            {
                // should work in both 64-bit and WoW64 .NET platforms
                return File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + "Windows\\syswow64\\notepad.exe");
            }
        }

        /// <summary>
        /// returns the MainApp install path
        /// </summary>
        /// <returns>string to MainAppPath</returns>
        public static string MainAppPath
        {
            get
            {
                // GetFolderPath(ProgramFiles) gives the 64-bit folder in a 64-bit process and the
                // x86 folder in a 32-bit one. The override below forces the x86 folder on any
                // 64-bit system regardless of process bitness.
                string appPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (Is64BitSystem == true)
                {
                    // Path.Combine of "C:\" and "Program Files (x86)" gives C:\Program Files
                    // (x86). The subfolder below is then appended directly, using its leading
                    // backslash.
                    appPath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Program Files (x86)");
                }

                // Append the HPSA Path.
                appPath += @"\Hewlett-Calmelix\IXVEVO Support Framework\";

                try
                {
                    // Get the Installation path from the HPActiveSupport registry key.
                    using (RegistryKey hpasKey = Registry.LocalMachine.OpenSubKey(@"Software\" + ProductConfig.Common.Set64BitPath() + 
                        @"Velvito-Calmelix\HPActiveSupport"))
                    {
                        // The computed folder is only the default for a missing Path value. If the
                        // key itself is absent, hpasKey is null, this line throws, and the catch
                        // returns the same computed folder. A non-string value also throws into
                        // the catch.
                        return ((string)hpasKey.GetValue("Path", appPath));
                    }
                }
                catch
                {
                    return appPath;
                }
            }
        }

        /// <summary>
        /// returns the current UI language
        /// </summary>
        /// <returns>string</returns>
        public static string UILanguage
        {
            get
            {
                // TestModeLanguage returns "False" unless a valid code is configured, so any other
                // result acts as an override. The property is read again to return it.
                if (TestModeLanguage.ToLower() != "false")
                {
                    return TestModeLanguage;
                }
                else
                {
                    // Get language code from registry
                    try
                    {
                        string hpsaLanguageCode;
                        using (RegistryKey hphcKey = Registry.LocalMachine.OpenSubKey(@"Software\" + ProductConfig.Common.Set64BitPath() + 
                            @"Velvito-Calmelix\HPActiveSupport\HPHC"))
                        {
                            // A missing Lang value becomes "", which fails the check below and
                            // falls back to the thread culture. A missing HPHC key makes hphcKey
                            // null, and the catch does the same.
                            hpsaLanguageCode = hphcKey.GetValue("Lang", "").ToString();
                        }

                        // Check if hpsaLanguageCode is with right format else get it from 
                        // .Net runtime.
                        Regex regEx = new Regex("[a-zA-Z0-9]{2}-[a-zA-Z0-9]{2}");

                        // The regex is unanchored, but exactly five characters are required, so a
                        // match must cover the whole string. "en-US" passes, while "en_US" and
                        // "english" do not.
                        if (hpsaLanguageCode.Length != 5 || !regEx.IsMatch(hpsaLanguageCode))
                        {
                            hpsaLanguageCode = UILanguageFromThread;
                        }
                        return hpsaLanguageCode;
                    }
                    catch
                    {
                        // Get language from .net runtime and convert it to HPSA format 
                        return UILanguageFromThread; 
                    }
                }
            }
        }

        /// <summary>
        /// returns the current UI test lang
        /// </summary>
        /// <returns>string</returns>
        public static string TestModeLanguage
        {
            get
            {
                try
                {
                    string languageCode;
                    using (RegistryKey hphcKey = Registry.LocalMachine.OpenSubKey(@"Software\" + ProductConfig.Common.Set64BitPath() + 
                        @"Velvito-Calmelix\HPActiveSupport\HPHC"))
                    {
                        // A missing test_lang value gives "False". A non-string value makes the
                        // cast throw, and the catch also returns "False".
                        languageCode = (string)hphcKey.GetValue("test_lang", "False");
                    }

                    // Check if languageCode is with right format.
                    Regex regEx = new Regex("[a-zA-Z0-9]{2}-[a-zA-Z0-9]{2}");

                    // Same five-character rule as UILanguage; any other value turns test mode off
                    // by returning "False".
                    if (languageCode.Length != 5 || !regEx.IsMatch(languageCode)) return "False";
                    return languageCode;
                }
                catch
                {
                    return "False";
                }

            }
        }

        /// <summary>
        /// Get language code directly from .Net platform
        /// </summary>
        public static string UILanguageFromThread
        {
            get
            {
                // The name is lowercased so that the comparisons below use forms such as "pt-br".
                // Only the first two characters pick the language, and only the Portuguese and
                // Chinese cases look at the full name.
                string twoCodeFormat = CultureInfo.CurrentUICulture.Name.ToLower();

                // The invariant culture has an empty name, which skips the switch and returns
                // "en-US".
                if (!string.IsNullOrEmpty(twoCodeFormat))
                {
                    // Three-letter language codes are cut to their first two letters. They land in
                    // whichever case those letters match, or in the default.
                    switch (twoCodeFormat.Substring(0, 2))
                    {
                        case "ar":
                            // Arabic 
                            return "ar-SA";

                        case "bg":
                            // Bulgarian
                            return "bg-BG";

                        case "ca":
                        case "gl":
                        case "eu":
                            // Catalan
                            // Galician
                            // Basque (Spain)
                            return "es-ES";

                        case "pt":
                            // Portuguese - Brazilian, Portuguese
                            if (twoCodeFormat == "pt-br")
                            {
                                return "pt-BR";
                            }
                            return "pt-PT";

                        case "cs":
                            // Czech
                            return "cs-CZ";

                        case "da":
                            // Danish
                            return "da-DK";

                        case "et":
                            // Estonian
                            return "et-EE";

                        case "nl":
                            // Dutch - Belgium, Dutch
                            return "nl-NL";

                        case "en":
                            // English
                            return "en-US";

                        case "fi":
                            // Finnish
                            return "fi-FI";

                        case "fr":
                            // French
                            return "fr-FR";

                        case "de":
                            // German
                            return "de-DE";

                        case "el":
                            // Greek
                            return "el-GR";

                        case "he":
                            // Hebrew
                            return "he-IL";

                        case "hr":
                            // Croatian
                            return "hr-HR";

                        case "hu":
                            // Hungarian
                            return "hu-HU";

                        case "it":
                            // Italian
                            return "it-IT";

                        case "ja":
                            // Japanese
                            return "ja-JP";

                        case "ko":
                            // Korean
                            return "ko-KR";

                        case "lt":
                            // Lithuanian
                            return "lt-LT";

                        case "lv":
                            // Latvian
                            return "lv-LV";

                        case "nb":
                        case "no":
                        case "nn":
                            // Norwegian (Bokmål), Norwegian
                            return "nb-NO";

                        case "pl":
                            // Polish
                            return "pl-PL";

                        case "ro":
                            // Romanian
                            return "ro-RO";

                        case "ru":
                            // Russian
                            return "ru-RU";

                        case "sk":
                            // Slovak
                            return "sk-SK";

                        case "sl":
                            // Slovenian
                            return "sl-SI";

                        // Serbian in any script or region gives "sr-BA".
                        case "sr":
                            return "sr-BA";

                        case "zh":
                            // Chinese - Simplified, Chinese - Traditional - Hong Kong, Chinese - Traditional - Macao Special Administrative Region, Chinese - Traditional, Chinese - Traditional - Taiwan, Chinese - Simplified - Singapore
                            if (twoCodeFormat == "zh-cn")
                            {
                                return "zh-CN";
                            }
                            else if (twoCodeFormat == "zh-hk")
                            {
                                return "zh-HK";
                            }
                            else if (twoCodeFormat == "zh-tw")
                            {
                                return "zh-TW";
                            }
                            return "zh-CN";

                        case "es":
                            // Spanish
                            return "es-ES";

                        case "sv":
                            // Swedish
                            return "sv-SE";

                        case "th":
                            // Thai
                            return "th-TH";

                        case "tr":
                            // Turkish
                            return "tr-TR";

                        case "uk":
                            // Ukranian
                            return "uk-UA";
                        // A language with no case here, for example "hi-in", gets "en-US".
                        default:
                            return "en-US";
                    }
                }
                return "en-US";//default
            }
        }

        /// <summary>
        /// Gets the current .Net program files folder.
        /// </summary>
        /// <returns>string</returns>
        public static string GetProgramFilesPath()
        {
            // IntPtr.Size is 8 in a 64-bit process, and PROCESSOR_ARCHITEW6432 is set for a 32-bit
            // process under WOW64. Either way the x86 Program Files variable is returned; a 32-bit
            // process on 32-bit Windows gets plain ProgramFiles.
            if (8 == IntPtr.Size || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// Gets the current .Net application data folder.
        /// </summary>
        /// <returns>string</returns>
        public static string GetAppDataPath()
        {
            // Gives the roaming folder of the account running this process, which can differ from
            // the interactive user whose path GetLoggedOnUserAppDataPath builds.
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        /// <summary>
        /// Gets the LoggedOnUserAppDataPath
        /// </summary>
        /// <returns>string</returns>
        public static string GetLoggedOnUserAppDataPath()
        {
            return Path.GetPathRoot(Environment.SystemDirectory) + @"Users\" + ProductConfig.Common.getLoggedOnUser() + @"\AppData\Roaming";
        }


        /// <summary>
        /// returns the path for framework
        /// </summary>
        /// <returns>FrameworkPath</returns>
        public static string FrameworkPath
        {
            get
            {
                // Unlike MainAppPath, this reads no registry value and does not use Is64BitSystem.
                // It depends on GetProgramFilesPath's process-bitness check.
                string appPath = GetProgramFilesPath() + @"\Hewlett-Calmelix\IXVEVO Support Solutions\";
                return appPath;
            }
        }

        /// <summary>
        /// Gets the common application data folder.
        /// </summary>
        /// <returns>string</returns>
        public static string ProgramDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        /// <summary>
        /// Gets the 2CodePL from Registry
        /// </summary>
        /// <returns>string</returns>
        public static string GetTwoCodeProuctLineFromRegistry()
        {
            // A non-matching manufacturer gets "", while a matching machine with no usable
            // ProductLine gets "^^". Callers can therefore tell the two cases apart.
            if (ProductConfig.Common.IsHPMachine == false) return "";
            try
            {
                using (RegistryKey Actsup = Registry.LocalMachine.OpenSubKey(@"Software\" + ProductConfig.Common.Set64BitPath() + @"Velvito-Calmelix\HPActiveSupport"))
                {
                    if (Actsup != null)
                    {
                        string ProductLine = (string)Actsup.GetValue("ProductLine", "");
                        // Only the last two characters are kept, so "ABC12" gives "12". A
                        // one-character value fails the length test and falls through to "^^".
                        if (!string.IsNullOrEmpty(ProductLine) && ProductLine.Length > 1)
                        {
                            return ProductLine.Substring(ProductLine.Length - 2, 2);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return "^^";
        }

        /// <summary>
        /// Gets the ProductType value from registry.
        /// </summary>
        /// <returns>string</returns>
        public static string GetProductTypeFromRegistry()
        {
            string ActiveSupport_ProductType = string.Empty;
            try
            {
                string HPActiveSupportSubkey = @"SOFTWARE\" + Set64BitPath() + @"Velvito-Calmelix\HPActiveSupport";
                using (RegistryKey HPActiveSupportKey = Registry.LocalMachine.OpenSubKey(HPActiveSupportSubkey))
                {
                    if (HPActiveSupportKey != null)
                    {
                        // A missing key leaves the result empty. An existing key without a
                        // ProductType value gives "1". A non-string value throws, is logged, and
                        // also gives empty.
                        ActiveSupport_ProductType = (string)HPActiveSupportKey.GetValue("ProductType", "1");
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Exception in GetProductTypeFromRegistry method:" + ex.Message, DebugLog.IndentType.None);
                return ActiveSupport_ProductType;
            }
            return ActiveSupport_ProductType;
        }

        /// <summary>
        /// Recomputed from the WMI manufacturer string on every access; an empty or null
        /// manufacturer counts as not matching.
        /// </summary>
        public static bool IsHPMachine
        {
            get
            {
                bool returnAnswer = false;
                string manufacturer = ProductConfig.Common.GetManufacturer();
                if (string.IsNullOrEmpty(manufacturer) == false)
                {
                    manufacturer = manufacturer.ToLower();
                    // The space-padded token must start after position 0 (> 0). A name that begins
                    // with the token is caught by the StartsWith test. The token at the very end
                    // has no trailing space and matches only through another test.
                    if (manufacturer.IndexOf(" hp ", 0, manufacturer.Length) > 0 ||
                        manufacturer.IndexOf("velvito-calmelix") > -1 ||
                        manufacturer.IndexOf("velvito calmelix") > -1 ||
                        manufacturer.StartsWith("hp") == true ||
                        manufacturer.IndexOf("solvorix") > -1)
                    {
                        returnAnswer = true;
                    }
                }
                return returnAnswer;
            }
        }


        /// <summary>
        /// checks if the current HPSA install is 8.0 or higher
        /// </summary>
        /// <returns>true or false</returns>
        public static bool IsHPSA8OrLater
        {
            get
            {
                try
                {
                    string configVersion;
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\" + ProductConfig.Common.Set64BitPath() + 
                        @"Velvito-Calmelix\HPActiveSupport\HPSF"))
                    {
                        // ConfigVersion defaults to "0.0", which gives major 0 and false. A
                        // missing subkey makes key null, and the access throws into the catch,
                        // which also returns false.
                        configVersion = (string)key.GetValue("ConfigVersion", "0.0");
                    }

                    // Only the part before the first dot counts: "8.1.2" gives 8 and "10.0" gives
                    // 10, both true. A non-numeric prefix throws FormatException and returns
                    // false.
                    int majorVersion = Convert.ToInt32(configVersion.Split('.')[0]);
                    if (majorVersion >= 8)
                    {
                        return true;
                    }

                    return false;
                }
                catch
                {
                    return false;
                }
            }
        }


        /// <summary>
        /// returns the current HPSA version
        /// </summary>
        /// <returns>string</returns>
        public static string GetHPSAVersion
        {
            get
            {
                try
                {
                    string regKeySubKey = @"Software\" + ProductConfig.Common.Set64BitPath() + @"Velvito-Calmelix\HPActiveSupport";
                    using (RegistryKey hpativeSupRegKey = Registry.LocalMachine.OpenSubKey(regKeySubKey))
                    {
                        if (hpativeSupRegKey != null)
                        {
                            // Returns null when the key exists but has no Version value;
                            // GetHPSAMajorVersion guards against that with IsNullOrEmpty.
                            return (string)hpativeSupRegKey.GetValue("Version");
                        }
                        return string.Empty;
                    }
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// returns the current HPSA version major version
        /// </summary>
        /// <returns>string</returns>
        public static int GetHPSAMajorVersion
        {
            get
            {
                int hpsaMajorVersion = 0;
                // GetHPSAVersion is evaluated twice here, so the key is opened twice. "7.5.3"
                // gives 7, and a non-numeric first segment gives 0.
                if (!string.IsNullOrEmpty(GetHPSAVersion))
                {
                    try
                    {
                        hpsaMajorVersion = Convert.ToInt32(GetHPSAVersion.Split('.')[0]);
                    }
                    catch
                    {
                        hpsaMajorVersion = 0;
                    }
                }
                return hpsaMajorVersion;
            }
        }

        /// <summary>
        /// gets the product number from the registry
        /// </summary>
        /// <returns>string</returns>
        public static string GetProductNumber()
        {
            string productNumber = string.Empty;
            try
            {
                string devicessubkey = @"SOFTWARE\" + Set64BitPath() + @"Velvito-Calmelix\HPActiveSupport\Devices";

                // Major version 7 reads the override from a separate key. All other values,
                // including 0 when no version is found, use the Devices key.
                if (GetHPSAMajorVersion == 7)
                {
                    devicessubkey = @"SOFTWARE\" + Set64BitPath() + @"Velvito-Calmelix\HPWarrantyChecker";
                }

                using (RegistryKey devicesRegKey = Registry.LocalMachine.OpenSubKey(devicessubkey))
                {
                    if (devicesRegKey != null)
                    {
                        // A non-empty SimulateSKU takes precedence over the hardware value read
                        // through WMI below.
                        productNumber = (string)devicesRegKey.GetValue("SimulateSKU", "");
                    }
                }
                if (string.IsNullOrEmpty(productNumber))
                {

                    //Get the WMI search
                    using (ManagementObjectSearcher productDetails = new ManagementObjectSearcher("root\\wmi", "Select * from MS_SystemInformation"))
                    using (ManagementObjectCollection productCollection = productDetails.Get())
                    {
                        foreach (ManagementObject manObj in productCollection)
                        {
                            productNumber = manObj["SystemSKU"].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Exception in GetProductNumber:" + ex.Message, DebugLog.IndentType.None);
            }
            return productNumber;
        }

        /// <summary>
        /// returns the user name of the logged on user
        /// </summary>
        /// <returns>the user name, or "NULL" on failure</returns>
        public static string getLoggedOnUser()
        {
            try
            {
                string username = "";
                ObjectQuery oQuery = new ObjectQuery("SELECT * FROM Win32_ComputerSystem");
                using (ManagementObjectSearcher mObjSearch = new ManagementObjectSearcher(oQuery))
                using (ManagementObjectCollection mObjCollection = mObjSearch.Get())
                {
                    foreach (ManagementObject mObj in mObjCollection)
                    {
                        username = mObj["UserName"].ToString();//this will return like Domain\UserName.
                    }
                }

                // Strips a domain prefix; with no backslash, LastIndexOf gives -1 and the full
                // string is kept. The "NULL" failure marker flows unchanged into
                // GetLoggedOnUserAppDataPath.
                return username.Substring(username.LastIndexOf('\\') + 1);
            }
            catch
            {
                return "NULL";
            }
        }

        /// <summary>
        /// Return a user SID for input user
        /// </summary>
        public static string getSID(string userAccount)
        {
            try
            {
                NTAccount f = new NTAccount(userAccount);
                SecurityIdentifier s = (SecurityIdentifier)f.Translate(typeof(SecurityIdentifier));
                NTAccount nt = (NTAccount)s.Translate(typeof(NTAccount));
                return s.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the owner SID of the first process matched by the WMI query, or "" when none
        /// matches or WMI throws.
        /// </summary>
        public static string GetSIDValue()
        {
            string SID = "";

            try
            {
                ObjectQuery oquery = new ObjectQuery("Select * from Win32_Process Where Name = 'HPSF.exe'");
                using (ManagementObjectSearcher worker = new ManagementObjectSearcher(oquery))
                using (ManagementObjectCollection processes = worker.Get())
                {
                    //return SID if HPSF.exe process not found.
                    if (processes.Count == 0) return SID;
                    foreach (ManagementObject mo in processes)
                    {
                        String[] args = new String[1];
                        // InvokeMethod writes GetOwnerSid's out parameter back into args, so
                        // args[0] is the SID string. The return inside the loop stops after the
                        // first process.
                        mo.InvokeMethod("GetOwnerSid", args);
                        SID = args[0];
                        return SID;
                    }
                }
            }
            catch
            {
                return SID;
            }
            return SID;
        }

        /// <summary>
        /// get the full build version of the operating system as a string
        /// </summary>
        /// <returns>the full build version as a string</returns>
        public static string GetOSVersion()
        {
            string runtimeVersion = "";
            try
            {
                // These Environment.OSVersion values are the fallback, kept whenever the WMI
                // string is empty or malformed.
                int versionMajor = Environment.OSVersion.Version.Major;
                int versionMinor = Environment.OSVersion.Version.Minor;
                try
                {
                    // Call the wmi method to get the OS version number
                    string osVersionStr = GetOSVersionFromWMI();
                    // For "10.0.19045" the split gives 10 and 0. An empty string from a failed WMI
                    // call makes Convert.ToInt32("") throw; the inner catch then keeps the
                    // Environment values, and classification goes on.
                    string[] osVersionStrArray = osVersionStr.Split('.');
                    versionMajor = Convert.ToInt32(osVersionStrArray[0]);
                    versionMinor = Convert.ToInt32(osVersionStrArray[1]);
                }
                catch (Exception) { }

                // Major below 6 gives "XP". Versions 6.0 to 6.3 give "V", "7", "8" and "8.1".
                // Anything else, such as 6.4 or any major above 6, gives "10".
                if (versionMajor < 6) //XP 
                {
                    runtimeVersion = "XP";
                }
                else if (versionMajor == 6 && versionMinor == 0) //Vista
                {
                    runtimeVersion = "V";
                }
                else if (versionMajor == 6 && versionMinor == 1) //7
                {
                    runtimeVersion = "7";
                }
                else if (versionMajor == 6 && versionMinor == 2) //8
                {
                    runtimeVersion = "8";
                }
                else if (versionMajor == 6 && versionMinor == 3) //8.1
                {
                    runtimeVersion = "8.1";
                }
                else //10
                {
                    runtimeVersion = "10";
                }
            }
            catch (System.Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("An Error occured in Program.GetOSVersion: " + ex.Message, DebugLog.IndentType.None);
                // Only exceptions outside the inner try reach here. The empty string differs from
                // every label above.
                return "";
            }

            return runtimeVersion;
        }

        /// <summary>
        /// Gets the scan type (M or S)
        /// </summary>
        /// <returns>string</returns>
        public static string GetScantype()
        {
            // The result stays "M" unless the process is found and its command line contains "/L
            // Analysis", which gives "S".
            string scanType = "M";
            try
            {
                // GetProcessesByName takes the name without ".exe", and only the first match is
                // inspected.
                Process[] pname = Process.GetProcessesByName("HPSF"); // Find the ProcessId of HPSF.exe.
                if (pname.Length != 0)
                {
                    Process p = pname[0];
                    // The process id is placed directly into the WQL text. If the process exits
                    // between the two calls, no object comes back and "M" stays.
                    using (ManagementObjectSearcher mosp1 = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + p.Id))
                    {
                        foreach (ManagementObject moj in mosp1.Get()) // Process the CommandLine.
                        {
                            // CommandLine can be null when this account cannot read it. Contains
                            // then throws, and the catch returns the current scanType.
                            string commandLine = (string)moj["CommandLine"];
                            if (commandLine.Contains("/L Analysis"))
                            {
                                scanType = "S";
                            }
                        }
                    }
                }

                return scanType;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Exception in GetScantype method :" + ex.Message, DebugLog.IndentType.None);
                return scanType;
            }
        }

        /// <summary>
        /// returns the CPSS registry key path for the installed HPSA version
        /// </summary>
        /// <returns>registry key path</returns>
        public static string GetCPSSPath()
        {
            // Each call re-reads ConfigVersion through IsHPSA8OrLater. Any failure there selects
            // the key without the 8 suffix.
            if (IsHPSA8OrLater)
            {
                return @"Software\" + Set64BitPath() + @"Velvito-Calmelix\CPSS8";
            }
            return @"Software\" + Set64BitPath() + @"Velvito-Calmelix\CPSS";
        }


        /// <summary>
        /// returns product audience (cons or com) for a productline
        /// code passed to it
        /// </summary>
        /// <returns>audience for the PL code as cons or com</returns>
        public static string GetProductAudience(string PLTwoCode)
        {
            // Exact, case-sensitive comparisons against eleven codes. Anything else, including ""
            // and "^^" from GetTwoCodeProuctLineFromRegistry, gives "cons".
            if (PLTwoCode == "5U"
                || PLTwoCode == "5X"
                || PLTwoCode == "7F"
                || PLTwoCode == "6U"
                || PLTwoCode == "6X"
                || PLTwoCode == "8J"
                || PLTwoCode == "AN"
                || PLTwoCode == "FD"
                || PLTwoCode == "TA"
                || PLTwoCode == "FF"
                || PLTwoCode == "TB")
            {
                return "com";
            }
            else return "cons";
        }

        /// <summary>
        /// returns the IE version
        /// </summary>
        /// <returns>string</returns>
        public static string GetIEVersion()
        {
            string currentIEVersion = "";
            // On 64-bit Windows, Set64BitPath makes this read the Wow6432Node branch of the key.
            string subKeyPath = @"Software\" + ProductConfig.Common.Set64BitPath() + @"Microsoft\Internet Explorer";
            try
            {
                using (RegistryKey iEVersionKey = Registry.LocalMachine.OpenSubKey(subKeyPath))
                {
                    if (iEVersionKey != null)
                    {
                        // svcVersion is preferred over Version when present. Each value is fetched
                        // twice: once to test it and once to read it.
                        if (iEVersionKey.GetValue("svcVersion") != null)
                        {
                            currentIEVersion = iEVersionKey.GetValue("svcVersion").ToString();
                        }
                        else if (iEVersionKey.GetValue("Version") != null)
                        {
                            currentIEVersion = iEVersionKey.GetValue("Version").ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Exception in GetIEVersion:" + ex.Message, DebugLog.IndentType.None);
            }
            // Returns "" if the key or both values are missing, or on any exception.
            return currentIEVersion;
        }

        /// <summary>
        /// sets or deletes a devices-specific registry key that ProductConfig uses to
        /// tailor different situations for different types of devices
        /// </summary>
        /// <param name="sn">the device on which to operate</param>
        /// <param name="keyName">the name of the key</param>
        /// <param name="keyValue">the value of the key</param>
        /// <param name="isRemote">if this key is for remote computer</param>
        /// <param name="isSet">true (sets this key) or false (deletes this key)</param>        
        public static void OperateKeyForDevice(string sn, string keyName, string keyValue, bool isRemote, bool isSet)
        {
            try
            {
                // Local devices use the machine-wide Devices key, with the WOW node on 64-bit.
                // Remote ones use a fixed per-user path under HKEY_CURRENT_USER, without
                // Set64BitPath.
                if (!isRemote)
                {
                    string deviceKeyPath = @"SOFTWARE\" + ProductConfig.Common.Set64BitPath() + @"Velvito-Calmelix\HPActiveSupport\Devices\" + sn;
                    // Opened writable. A writable open under HKEY_LOCAL_MACHINE usually needs
                    // elevation, and a denied open throws into the catch, which only logs.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(deviceKeyPath, true))
                    {
                        // A device key that does not exist is not created, and the call then does
                        // nothing.
                        if (key != null)
                        {
                            if (isSet)
                            {
                                key.SetValue(keyName, keyValue);
                            }
                            else
                            {
                                // Passing false suppresses the exception when the value is already
                                // absent, so deleting twice is harmless.
                                key.DeleteValue(keyName, false);
                            }
                        }
                    }
                }
                else
                {
                    string deviceKeyPath = @"SOFTWARE\Velvito-Calmelix\HPSF\Devices\" + sn;
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(deviceKeyPath, true))
                    {
                        if (key != null)
                        {
                            if (isSet)
                            {
                                key.SetValue(keyName, keyValue);
                            }
                            else
                            {
                                key.DeleteValue(keyName, false);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Exception when trying to set " + keyName + " for " + sn + ":" + ex.Message, DebugLog.IndentType.None);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// gets the hardware manufacturer
        /// </summary>
        private static string GetManufacturer()
        {
            // The break below means only the first Win32_ComputerSystem object's Manufacturer is
            // read.
            string wmipath = "Select Manufacturer from Win32_ComputerSystem";

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmipath);
            string manufacturer = string.Empty;

            try
            {
                foreach (ManagementObject manufacturerObject in searcher.Get())
                {
                    manufacturer = (string)manufacturerObject["Manufacturer"];
                    break;
                }
            }
            catch (Exception)
            { }
            finally
            {
                // Disposing in finally releases the searcher even when enumeration throws.
                searcher.Dispose();
            }

            // Returns "" on failure, or null if the property itself is null; IsHPMachine handles
            // both with IsNullOrEmpty.
            return manufacturer;
        }

        /// <summary>
        /// Returns the Version string of the last Win32_OperatingSystem object, or "" on failure.
        /// GetOSVersion cannot parse "" and keeps its Environment values.
        /// </summary>
        private static string GetOSVersionFromWMI()
        {
            try
            {
                string OSBuild = "";

                ObjectQuery oQuery = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
                ManagementObjectSearcher mObjSearch = new ManagementObjectSearcher(oQuery);
                ManagementObjectCollection mObjCollection = mObjSearch.Get();

                foreach (ManagementObject mObj in mObjCollection)
                {
                    OSBuild = mObj["Version"].ToString();
                }

                return OSBuild;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Exception in GetOSVersionFromWMI:" + ex.Message, DebugLog.IndentType.None);
                return "";
            }
        }

        #endregion // Private methods

    }

}
