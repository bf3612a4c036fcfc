using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Net;
using System.Management;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Windows.Forms;
using HP.SupportFramework.Common.Utilities;
using HP.SupportFramework.Common.Security;
using System.Reflection;
using System.Web;
using Microsoft.Win32;
using ProductConfig;

namespace ProdConfig
{

    class PingHP
    {
        private static string str64RegPath = Common.Set64BitPath();
        private static bool needSendReport = true;
        private static string m_ceementStatus = null;
        private static string m_error = null;
        private static string m_updTry = null;
        private static string m_updErr = null;

        public static void Ping(bool locationUpdated, ref bool isChannelClosed, Dictionary<string, bool> flags = null, Dictionary<string, string> capacity = null, bool isProductConfig = false)
        {
            try
            {
                String reportAddress = string.Empty;
                string fileName = string.Empty;
                if (Common.GetScantype() == "S"  && !NeedReportToday())
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Not send IIS report!");
                    needSendReport = false;
                }
                
                if (isProductConfig)
                {
                    SetScanreport();
                    if (!ScanIsRunning())
                        return;
                    reportAddress = "http://support.example/helpandsupport/ScanCfg.html";
                    fileName = "ScanCfg.html";
                }
                else
                {
                    SaveReportFields(flags);
                
                    if (StopReporting())
                    {
                        return;
                    }
                
                    reportAddress = "http://support.example/helpandsupport/ScanDtl.html";
                    fileName = "ScanDtl.html";
                }

                string expandStatus = "";
                using (RegistryKey rkHPHC = Registry.LocalMachine.OpenSubKey(@"Software\" + str64RegPath + "Velvito-Calmelix\\HPActiveSupport\\HPHC"))
                {
                    if (rkHPHC != null) expandStatus = (string)rkHPHC.GetValue("Install", "");
                }
                if (expandStatus != "0")
                {
                    string sessionId = Guid.NewGuid().ToString().ToUpper();
                    SetSessionId(sessionId);

                    string url = GetURL(locationUpdated, sessionId, isProductConfig, ref isChannelClosed, capacity);
                    PingWebServer(reportAddress, url, fileName);

                    // For HPSA, send local and remote device URL ping for each SFP device.
                    if (Common.IsHPSA8OrLater)
                    {
                        try
                        {

                            string deviceReportAddress = "http://support.example/helpandsupport/HpsaActiveDevices.html";

                            // LOCAL DEVICES
                            string localDevicesHiveKeyName = @"SOFTWARE\" + str64RegPath + "Velvito-Calmelix\\HPActiveSupport\\Devices";
                            using (RegistryKey localDevicesKey = Registry.LocalMachine.OpenSubKey(localDevicesHiveKeyName))
                            {
                                // Enum each device:
                                if (localDevicesKey != null)
                                {
                                    foreach (string deviceKeyStr in localDevicesKey.GetSubKeyNames())
                                    {
                                        using (RegistryKey deviceKey = localDevicesKey.OpenSubKey(deviceKeyStr, true))
                                        {
                                            string nickName = (string)deviceKey.GetValue("NickName", "");
                                            if (string.IsNullOrEmpty(nickName))
                                            {
                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage("Local device [" + deviceKey + "] not active: No nick name or nick name empty.");
                                                continue;
                                            }
                                            string deviceUrl = GetDeviceInfoURL(sessionId, deviceKeyStr, false, deviceKey);
                                            PingWebServer(deviceReportAddress, deviceUrl, "HpsaActiveDevices.html");
                                        }
                                    }
                                }
                            }

                            // Remote devices
                            string remoteDevicesHiveKeyName = @"Software\Velvito-Calmelix\HPSF\Devices";
                            using (RegistryKey remoteDevicesKey = Registry.CurrentUser.OpenSubKey(remoteDevicesHiveKeyName))
                            {
                                // Enum each device:
                                if (remoteDevicesKey != null)
                                {
                                    foreach (string deviceKeyStr in remoteDevicesKey.GetSubKeyNames())
                                    {
                                        using (RegistryKey deviceKey = remoteDevicesKey.OpenSubKey(deviceKeyStr, true))
                                        {
                                            string nickName = (string)deviceKey.GetValue("NickName", "");
                                            string isRemoved = (string)deviceKey.GetValue("IsRemoved", "FALSE");
                                            if (string.IsNullOrEmpty(nickName) || isRemoved.ToUpper() == "TRUE")
                                            {
                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage("Remote device [" + deviceKey + "] not active: No nick name or nick name empty or been removed.");
                                                continue;
                                            }
                                            string deviceUrl = GetDeviceInfoURL(sessionId, deviceKeyStr, true, deviceKey);
                                            PingWebServer(deviceReportAddress, deviceUrl, "HpsaActiveDevices.html");
                                        }
                                    }
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Exception in Device Ping:" + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in Ping:" + ex.Message);
            }
        }

        private static void PingWebServer(string baseUrl, string queryUrl, string reportUrl)
        {
            string fullUrl = baseUrl + queryUrl;
            string onlineReportExePath = string.Empty; //The path of HPSFReport.exe for offline engine(the first gen)
            int majorVersion = Common.GetHPSAMajorVersion;
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            try
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("PostIISLog: " + fullUrl);

                if (!needSendReport)
                {
                    return;
                }

                if (majorVersion == 7)
                {
                    onlineReportExePath = Common.GetProgramFilesPath() + @"\Hewlett-Calmelix\IXVEVO Support Framework\Resources\HPSFReport.exe";
                }
                else if (majorVersion == 8)
                {
                    onlineReportExePath = Common.GetProgramFilesPath() + @"\Hewlett-Calmelix\IXVEVO Support Solutions\Modules\HPSFReport.exe";
                }

                //Use default webrequest as offlien engine method if HPSFReport is not signed
                if (!WinTrust.VerifyHPSignature(onlineReportExePath))
                {
                    OnlineReport(fullUrl);
                    return;
                }

                object invokeResult = DynamicInvoke.Invoke(onlineReportExePath, "HPSFReport.ReportEngine", "SendReport", new object[] { reportUrl, queryUrl });

                //If as offlien engine failed the fallback to static method
                if (invokeResult == null)
                {
                    if(DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("HPSFReport.exe doesn't support offline engine.");

                    OnlineReport(fullUrl);
                }
            }
            catch (Exception ex) //If as offlien engine failed the fallback to static method
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Error when dynamic invoke offlie line API in HPSFReport.exe: " + ex.Message);

                OnlineReport(fullUrl);
            }
        }

        private static void OnlineReport(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            WebResponse response = null;
            request.Proxy = WebRequest.DefaultWebProxy;
            request.Timeout = 10000;

            try
            {
                response = request.GetResponse();
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Error in OnlineReport: " + ex.Message);
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }

        }

        // Returns false if the last run date is today or later
        private static bool NeedReportToday()
        {
            try
            {
                using (RegistryKey rkHPHC = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + str64RegPath + "Velvito-Calmelix\\HPActiveSupport\\HPHC"))
                {
                    if (rkHPHC != null)
                    {
                        string lastRunDate = rkHPHC.GetValue("LastRun", "").ToString();
                        if (!string.IsNullOrEmpty(lastRunDate))
                        {
                            string[] ss = lastRunDate.Split('+');
                            if (ss.Length >= 3)
                            {
                                DateTime lastRun = new DateTime(Convert.ToInt32(ss[2]), Convert.ToInt32(ss[0]), Convert.ToInt32(ss[1]));
                                DateTimeFormatInfo mat = new CultureInfo("en-US", true).DateTimeFormat;
                                DateTime today = Convert.ToDateTime(DateTime.Today, mat);
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Last run date is:" + lastRun.ToShortDateString() + ", Current date is:" + today.ToShortDateString());

                                if (lastRun >= today)
                                {
                                    return false;
                                }                                
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in DoesReportedToday method" + ex.Message);
                return true;
            }
        }

        private static void SetScanreport()
        {
            RegistryKey rkHPSFScanreport = Registry.LocalMachine.OpenSubKey(@"Software\" + str64RegPath + "Velvito-Calmelix\\HPActiveSupport\\HPSF", true);
            if (rkHPSFScanreport != null)
            {
                string scanreport = (string)rkHPSFScanreport.GetValue("Scanreport", "");
                if (string.IsNullOrEmpty(scanreport))
                {
                    rkHPSFScanreport.SetValue("Scanreport", "PC");
                }
            }
        }

        private static void SetSessionId(string sessionId)
        {
            try
            {
                using (RegistryKey rkHPSFTargeting = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + str64RegPath + "Velvito-Calmelix\\HPActiveSupport\\HPSF\\Targeting", true))
                {
                    if (rkHPSFTargeting != null)
                    {
                        rkHPSFTargeting.SetValue("SessionId", sessionId);
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Successfully save SessionID under targeting key.");
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("No Targeting key, can't set session Id.");
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetSessionId method:" + ex.Message);
            }
        }

        /// <summary>
        /// Gets the parent process of the current process.
        /// </summary>
        /// <returns>An instance of the Process class.</returns>
        private static Process GetParentProcess()
        {
            try
            {
                // Get current process id
                int iCurrentProcessId = Process.GetCurrentProcess().Id;
                // Construct Select query to retrieve ParentProcessId field from Win32_Process
                string csqlQueryParentProcessId = string.Format("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}", iCurrentProcessId);

                // Create the searcher with the above query
                ManagementObjectSearcher mosQueryParentProcessId = new ManagementObjectSearcher(@"root\CIMV2", csqlQueryParentProcessId);
                // Get the enumerator and position it on the first element (as there should be only 1)
                ManagementObjectCollection.ManagementObjectEnumerator moeQueryParentProcessId = mosQueryParentProcessId.Get().GetEnumerator();
                moeQueryParentProcessId.MoveNext();
                // The current element is a management object with just 1 property which is the ParentProcessId
                ManagementBaseObject mboQueryParentProcessId = moeQueryParentProcessId.Current;
                uint uiParentProcessId = (UInt32)mboQueryParentProcessId["ParentProcessId"];
                Process prntProc = Process.GetProcessById((int)uiParentProcessId);
                return prntProc;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetParentProcess" + ex.Message);
            }


            return null;
        }

        /// <summary>
        /// If the scan is running, this function will return true.
        /// </summary>
        /// <returns></returns>
        private static bool ScanIsRunning()
        {
            // Get parent process
            Process parentProcess = GetParentProcess();
            if (parentProcess != null)
            {
                string parentProcessName = parentProcess.ProcessName;
                switch (parentProcessName)
                {
                    case "HPResources":
                        // We need to make sure that the HpResources is not a fake!!!
                        string hpResourcesPath = parentProcess.MainModule.FileName;
                        if (!string.IsNullOrEmpty(hpResourcesPath) && hpResourcesPath.EndsWith("\\Resources\\HPResources.exe"))
                        {
                            return true;
                        }

                        break;
                    case "HPSSFUpdater":
                        return true;
                    default:
                        break;
                }
            }
            else
            {
                // Try to get it by another way
                Process[] processes = Process.GetProcessesByName("HPResources");
                if (processes != null && processes.Length > 0)
                {
                    Process theUIProcess = processes[0];
                    string hpResourcesPath = theUIProcess.MainModule.FileName;
                    if (!string.IsNullOrEmpty(hpResourcesPath) && hpResourcesPath.EndsWith("\\Resources\\HPResources.exe"))
                    {
                        return true;
                    }

                }
                else
                {
                    processes = Process.GetProcessesByName("HPSSFUpdater");
                    if (processes != null && processes.Length > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Function to return the URL to call.
        /// </summary>
        /// <returns></returns>
        private static string GetURL(bool locationUpdated, string sessionId, bool isProductConfig, ref bool isChannelClosed, Dictionary<string,string> capacity = null)
        { 
            StringBuilder url = new StringBuilder();
            url.Append("?");
            int majorVersion = Common.GetHPSAMajorVersion;
            string activeSupport = @"Software\" + str64RegPath + "Velvito-Calmelix\\HPActiveSupport";
            url.Append(FormatURLParameter("hpsa", activeSupport, "Version"));

            string productline = Common.GetTwoCodeProuctLineFromRegistry();
            if (!string.IsNullOrEmpty(productline))
            {
                url.Append("&productline=" + productline);
            }
            string osver = GetOSVersion();
            if (!string.IsNullOrEmpty(osver))
            {
                url.Append("&os=" + osver);
            }
            url.Append(FormatURLParameter("&lng", activeSupport + @"\HPHC", "Lang"));
            String configver = GetConfigVersion();
            if (!string.IsNullOrEmpty(configver))
            {
                url.Append("&configfile=" + configver);
            }

            url.Append(FormatURLParameter("&resource", activeSupport + @"\HPSF", "ResourceVersion"));
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string updaterPath = programData + "\\Velvito-Calmelix\\IXVEVO Support Framework\\Resources\\Updater\\HPSFUpdater.exe";
            string installType = "1";
            if (majorVersion == 7)
            {
                updaterPath = programData + "\\Velvito-Calmelix\\IXVEVO Support Framework\\Resources\\Updater7\\HPSFUpdater.exe";
            }
            else if (majorVersion == 8)
            {
                using (RegistryKey hpssfKey = Registry.LocalMachine.OpenSubKey(@"Software\" + str64RegPath + "Velvito-Calmelix\\HPSSF"))
                {
                    if (hpssfKey != null)
                    {
                        updaterPath = (string)hpssfKey.GetValue("Path", "");
                        installType = (string)hpssfKey.GetValue("InstallSource", "1");
                        if (!string.IsNullOrEmpty(updaterPath))
                            updaterPath = updaterPath + "Modules\\HPSSFUpdater.exe";
                    }
                }
            }
            if (File.Exists(updaterPath))
            {
                FileVersionInfo updaterInfo = FileVersionInfo.GetVersionInfo(updaterPath);
                url.Append("&updater=" + updaterInfo.FileVersion);
            }

            string cpssPath = Common.GetCPSSPath();
            if ( new Version(Common.GetHPSAVersion) < new Version("8.5.0.0"))
            {
                url.Append(FormatURLParameter("&objectversion", cpssPath + "\\ActiveCheck", "Object_Version"));
            }

            if (majorVersion == 7)
            {
                url.Append(FormatURLParameter("&asset", cpssPath + "\\HPAsset", "Version"));
            }
            else if (majorVersion == 8)
            {
                if (new Version(Common.GetHPSAVersion) < new Version("8.5.0.0"))
                {
                    string hpAssetPath = Common.GetProgramFilesPath() + @"\Hewlett-Calmelix\IXVEVO Support Solutions\Modules\ActiveCheck\HPAsset.exe";
                    try
                    {
                        FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(hpAssetPath);
                        string assetVersion = fileVersion.FileVersion;
                        if (!string.IsNullOrEmpty(assetVersion))
                        {
                            url.Append("&asset=" + assetVersion);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Exception in GetURL-asset:" + ex.Message + " doesn't exist.");
                    }
                }
            }

            //get CEE path
            using (RegistryKey rkSDPApp = Registry.LocalMachine.OpenSubKey(@"Software\" + str64RegPath + "Velvito-Calmelix\\SDPApp"))
            {
                if (rkSDPApp != null)
                {
                    string ceePath = (string)rkSDPApp.GetValue("CeePath");
                    if ( File.Exists(ceePath))
                    {
                        FileVersionInfo fileVersion;
                        fileVersion = FileVersionInfo.GetVersionInfo(ceePath);
                        url.Append("&ceement=" + fileVersion.FileVersion);
                    }

                }
            }
            
            //nbcee (number of CEE)
            string ceeFileDir;
            ceeFileDir = Common.GetLoggedOnUserAppDataPath() + "\\Velvito-Calmelix\\IXVEVO Support Framework\\cee";
            if (Directory.Exists(ceeFileDir))
            {
                int nbcee = Directory.GetFiles(ceeFileDir, "*.cee", SearchOption.TopDirectoryOnly).Length;
                url.Append("&nbcee=" + nbcee.ToString());
            }
            
            //hpsfreport
            using (RegistryKey rkActiveSupport = Registry.LocalMachine.OpenSubKey(activeSupport))
            {
                string reportDir = (string)rkActiveSupport.GetValue("Path");
                if (majorVersion == 7)
                    reportDir += "\\Resources";
                else if (majorVersion == 8)
                {
                    reportDir = reportDir.Substring(0, reportDir.Length - 22);
                    reportDir += @"\IXVEVO Support Solutions\Modules";
                }
                if (File.Exists(reportDir + "\\HPSFReport.exe"))
                {
                    FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(reportDir + "\\HPSFReport.exe");
                    url.Append("&hpsfreport=" + fileVersion.FileVersion);
                }
            }
            url.Append(FormatURLParameter("&install", activeSupport + @"\HPHC", "Install"));
            url.Append(FormatURLParameter("&lastrun", activeSupport + @"\HPHC", "LastRun"));

            url.Append("&typescan=" + Common.GetScantype());

            //hpsacc
            url.Append(FormatURLParameter("&hpsacc", activeSupport + @"\HPSF", "Country"));

            //warranty status
            string wed = "";
            try
            {
                using (RegistryKey rkWarranty = Registry.LocalMachine.OpenSubKey(activeSupport + @"\HPSF\Warranty"))
                {
                    if (rkWarranty != null)
                    {
                        wed = (string)rkWarranty.GetValue("WED", string.Empty);
                        if (string.IsNullOrEmpty(wed))
                        {
                            url.Append("&ws=UN");
                        }
                        else
                        {
                            DateTime dtWarrantyEndDate = new DateTime(Convert.ToInt16(wed.Substring(0, 4)), Convert.ToInt16(wed.Substring(4, 2)), Convert.ToInt16(wed.Substring(6)));
                            url.Append("&ws=" + (dtWarrantyEndDate > DateTime.Now ? "IW" : "OW"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                   DebugLog.LogDebugMessage("Exception in GetURL when trying to get ws:" + ex.Message);
            }

            //hpsf bod
            DateTime bod = GetBODFromServiceId();
            if (bod.Year == 1)
            {
                url.Append(FormatURLParameter("&bod", activeSupport + @"\HPSF\Warranty", "Born_On_Date", true));
            }
            else
            {
                url.Append("&bod=" + bod.ToString("MM/dd/yyyy"));
            }
            //wsd, wed, ced
            url.Append(FormatURLParameter("&wsd", activeSupport + @"\HPSF\Warranty", "WSD", true));
            url.Append(FormatURLParameter("&wed", activeSupport + @"\HPSF\Warranty", "WED", true));
            url.Append(FormatURLParameter("&ced", activeSupport + @"\HPSF\Warranty", "CED", true));

            //CIP
            if (getCIP()) url.Append("&cip=1");

            string uuid = GetRegUUId();
            if (!string.IsNullOrEmpty(uuid))
            {
                url.Append("&uuid=" + uuid);
            }

            url.Append(FormatURLParameter("&hpsauuid", @"Software\" + str64RegPath + "Velvito-Calmelix\\System Properties", "HPSAUUID"));

            if (!string.IsNullOrEmpty(GetUFC()))
            {
                url.Append("&ufc=" + GetUFC());
            }

            if (!string.IsNullOrEmpty(m_updErr))
            {
                url.Append("&UpdErr=" + m_updErr);
            }

            // dev age, report months between today and warranty start date.
            try
            {
                using (RegistryKey rkWarranty = Registry.LocalMachine.OpenSubKey(activeSupport + @"\HPSF\Warranty"))
                {
                    if (rkWarranty != null)
                    {
                        string wsd = (string)rkWarranty.GetValue("WSD", string.Empty);
                        if (!string.IsNullOrEmpty(wsd))
                        {
                            DateTime dtWarrantyStartDate = new DateTime(Convert.ToInt16(wsd.Substring(0, 4)), Convert.ToInt16(wsd.Substring(4, 2)), Convert.ToInt16(wsd.Substring(6)));
                            if (DateTime.Today >= dtWarrantyStartDate)
                            {
                                DateTimeSpan dateDiff = DateTimeSpan.CompareDates(DateTime.Today, dtWarrantyStartDate);
                                int months = dateDiff.Years * 12 + dateDiff.Months;
                                url.Append("&devage=" + months);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetURL when trying to get devage:" + ex.Message);
            }

            if (isProductConfig)
            {
                AppendGhostReport(ref url, locationUpdated);
            }
            else
            {
                if (!string.IsNullOrEmpty(m_error))
                {
                    url.Append("&error=" + m_error);
                }

                // warranty check country code
                try
                {
                    WarrantyObjectChecker.LangCountry langCountry = new WarrantyObjectChecker.LangCountry();
                    url.Append("&wcc=" + langCountry.GetCountryCodeForCurrentUser());
                }
                catch (Exception ex)
                {
                    if(DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception getting country code: " + ex.Message);
                }
            }

            // &cc= country code
            try
            {
                string reportCountryCode = string.Empty;
                if (new Version(Common.GetHPSAVersion) < new Version("8.4.0.0"))
                {
                    using (RegistryKey pingKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\HPSF"))
                    {
                        if (pingKey != null)
                        {
                            reportCountryCode = (string)pingKey.GetValue("Country", "");
                        }
                    }
                    if (string.IsNullOrEmpty(reportCountryCode))
                    {
                        reportCountryCode = UserLocation.GetLocation();
                    }
                }
                else
                {
                    reportCountryCode = UserLocation.GetLocation();
                }
                url.Append("&cc=" + reportCountryCode);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception getting country code: " + ex.Message);
            }

            // get machine product number
            string serialNumber = Common.GetProductNumber();
            if (!string.IsNullOrEmpty(serialNumber))
            {
                url.Append("&pn=" + HttpUtility.UrlEncode(serialNumber));
            }

            //ProductNameOid
            try
            {
                if (majorVersion >= 8)
                {
                    url.Append(FormatURLParameter("&oid", activeSupport + @"\Devices", "ProductNameOid"));
                }
                if (majorVersion == 7)
                {
                    using (RegistryKey rkContactOption = Registry.LocalMachine.OpenSubKey(activeSupport + @"\HPSF\ContactOption\Parameters"))
                    {
                        if (rkContactOption != null)
                        {
                            string productNameOid = (string)rkContactOption.GetValue("ProductNameOid", "");
                            if (!string.IsNullOrEmpty(productNameOid))
                            {
                                url.Append("&oid=" + productNameOid);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetURL when trying to get ProductNameOid:" + ex.Message);
            }

            // add Warranty Opt-In
            string optIn = CheckWarrantyOpt();
            if (!string.IsNullOrEmpty(optIn))
            {
                url.Append("&wtyopt=" + optIn);
            }

            //hpwsd
            string hpwsdVer = GetHPWSDVersion();
            if (!string.IsNullOrEmpty(hpwsdVer))
            {
                url.Append("&hpwsd=" + hpwsdVer);
            }

            //mfr
            if (Common.IsHPMachine)
            {
                string sn = GetSerialNumber(); //Win32_BIOS.SerialNumber
                if (!string.IsNullOrEmpty(sn) && sn.Length >= 6)
                {
                    url.Append("&mfr=" + sn.Substring(3, 3));
                }
                else
                {
                    url.Append("&mfr=");
                }

                //"winbod" Windows Born on date via Win Version
                string osWinBod = "";
                Version osVersion;
                Version osWin = new Version("3.0");
                if (!Version.TryParse(osver, out osVersion) || osVersion.CompareTo(osWin) < 0)
                {
                    osWinBod = "";
                }
                else
                {
                    using (RegistryKey rkCurrentVersion = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\OOBE\Stats"))
                    {
                        if (rkCurrentVersion != null)
                        {
                            byte[] timestamp = (byte[])rkCurrentVersion.GetValue("EndTimeStamp");
                            if (timestamp != null)
                            {
                                osWinBod = BitConverter.ToString(timestamp).Replace("-", "");
                            }
                        }
                    }
                }
                url.Append("&winbod=" + osWinBod);
            }

            // r&d
            url.Append("&sessionId=" + sessionId);
            url.Append("&pconfig=" + GetProductConfigVersion());
            url.Append("&ssf=" + GetSSFVersion());
            url.Append("&ie=" + Common.GetIEVersion());
            url.Append("&build=" + GetOSBuildNumber());

            // Tell HPSA that when the Install Source key is not found in the registry
            if (majorVersion >= 8)
            {
                if (string.IsNullOrEmpty(installType))
                {
                    installType = "1";
                }
                url.Append("&installSource=" + installType);
            }

            // Add &bc#= for system health capacity detail report (complementary integration).
            // both PC(system health) and printer data are in "baggage_scan" alert type.
            // system health capacity only available on main unit
            if (Common.IsHPMachine && Common.GetProductTypeFromRegistry().ToUpper() == "NOTEBOOK")
            {
                if (capacity != null)
                {
                    int index = 1;
                    foreach (var capacityValue in capacity)
                    {
                        if (capacityValue.Key != "NoData")
                        {
                            url.Append("&bc" + index + "=" + capacityValue.Value);
                        }
                        index++;
                    }
                }
            }
           
            // only the following code indicates the end of URL
            url.Append("&end");

            return url.ToString();
        }

        ///<summary> append the Ghost error report to the url </summary>
        private static void AppendGhostReport(ref StringBuilder url, bool locationUpdated)
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\" + str64RegPath + "Velvito-Calmelix\\HPActiveSupport\\HPSF\\Targeting");
                if (key == null)
                    return;
                string error = (string)key.GetValue("Report_error", "");
                if (!string.IsNullOrEmpty(error))
                {
                    url.Append("&error=" + error);
                }
                // see if we need to add sp error
                string subKeyName = @"SOFTWARE\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\HPSF";
                RegistryKey spKey = Registry.LocalMachine.OpenSubKey(subKeyName);
                if (spKey != null && spKey.GetValue("ServiceUpdater1") != null)
                {
                    string sp = spKey.GetValue("ServiceUpdater1", "").ToString();
                    if (sp == "1")
                    {
                        if (string.IsNullOrEmpty(error))
                            url.Append("&error=SP");
                        else
                            url.Append(";SP");
                        error += "SP";
                    }
                }

                if (locationUpdated)
                {
                    if (string.IsNullOrEmpty(error))
                        url.Append("&error=D1");
                    else
                        url.Append(";D1");
                }

                string upderr = (string)key.GetValue("Report_UpdErr", "");
                if (!string.IsNullOrEmpty(upderr))
                {
                    url.Append("&UpdErr=" + upderr);
                }
                string wcc = (string)key.GetValue("Report_wcc", "");
                if (!string.IsNullOrEmpty(wcc))
                {
                    url.Append("&wcc=" + wcc);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GAppendGhostReport:" + ex.Message);
            }
        }

        ///<summary>format url's parameter from registry key</summary>
        private static string FormatURLParameter(string paramName, string HKLMSubKeyName, string valueName, bool isHPSADateStr = false)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(HKLMSubKeyName))
                {
                    if (rk == null)
                        return "";
                    string value = (string)rk.GetValue(valueName);
                    if (!string.IsNullOrEmpty(value))
                    {
                        if (isHPSADateStr) //HPSA uses YYYYMMDD, we are using MM/DD/YYYY
                        {
                            return paramName + "=" + value.Substring(4, 2) + "/" + value.Substring(6, 2) + "/" + value.Substring(0, 4);
                        }
                        return paramName + "=" + value;

                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in FormatURLParameter:" + ex.Message);
            }
            return "";
        }

        /// <summary>Report Device Infomation per device </summary>
        private static string GetDeviceInfoURL(string sessionId, string serialNo, bool isRemote, RegistryKey deviceKey)
        {
            StringBuilder url = new StringBuilder();
            url.Append("?");
            url.Append("&SessionId=" + sessionId);

            // pn;uuid;pl;devtype;conntype;masl
            string pn = GetDeviceRegValue(deviceKey, "ProductNumber");
            if (!string.IsNullOrEmpty(pn))
            {
                url.Append("&Pn=" + HttpUtility.UrlEncode(pn));
            }

            url.Append("&Uuid=" + GetDeviceUuid(deviceKey, serialNo));
            url.Append("&UuidSrc=" + GetDeviceRegValue(deviceKey, "UUIDSource"));
            url.Append("&Pl=" + GetDeviceRegValue(deviceKey, "ProductLineCode"));
            url.Append("&Type=" + GetDeviceType(deviceKey));
            url.Append("&ConType=" + GetDeviceConnectionType(deviceKey));

            String product_masl = GetDeviceRegValue(deviceKey, "Masl");
            if (!string.IsNullOrEmpty(product_masl))
            {
                url.Append("&Masl=" + product_masl);
            }

            string fsValue = GetDeviceRegValue(deviceKey, "UseFullSerial");
            if (!string.IsNullOrEmpty(fsValue))
            {
                if (fsValue.ToUpper() == "TRUE")
                    url.Append("&fs=1");
                else if (fsValue.ToUpper() == "FALSE")
                    url.Append("&fs=0");
            }


            string detectMethol = GetDeviceRegValue(deviceKey, "DetectMethod");
            if (!string.IsNullOrEmpty(detectMethol))
            {
                url.Append("&Det=" + detectMethol);
            }

            if (isRemote)
            {
                url.Append("&IsRemote=1");
            }

            // Warr status
            string registrySubKeyName = @"Software\" + str64RegPath + "Velvito-Calmelix\\HPActiveSupport";
            string registrySerialNumber = serialNo;
            if (deviceKey.GetValue("UseFullSerial") != null && deviceKey.GetValue("UseFullSerial").ToString().ToUpper() == "TRUE")
            {
                registrySerialNumber = deviceKey.GetValue("FullSerialNumber", serialNo).ToString();
            }
            url.Append(FormatURLParameter("&wsd", registrySubKeyName + @"\HPSF\Warranty\" + registrySerialNumber, "WSD", true));
            url.Append(FormatURLParameter("&wed", registrySubKeyName + @"\HPSF\Warranty\" + registrySerialNumber, "WED", true));
            url.Append(FormatURLParameter("&ced", registrySubKeyName + @"\HPSF\Warranty\" + registrySerialNumber, "CED", true));

            // Ink % / Paper Count - only for printers
            if (deviceKey.GetValue("ProductType", "1").ToString() == "1")
            {
                string inkLevelStr = GetInkLevel(serialNo);
                if (!string.IsNullOrEmpty(inkLevelStr))
                {
                    url.Append("&" + inkLevelStr);
                }
                string paperUsageStr = GetPaperCount(serialNo);
                if (paperUsageStr != "0")
                {
                    url.Append("&pcount=" + paperUsageStr);
                }
                    
            }
                
            // only the following code indicates the end of URL
            url.Append("&end");

            return url.ToString();
        }

        /// <summary>
        /// Reads OS Version from WMI
        /// </summary>
        /// <returns>String type which is OS Version</returns>
        private static string GetOSVersion()
        {
            ObjectQuery versionQuery = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(versionQuery);

            try
            {
                string osType = "";
                string osBit = "";
                string servicePack = "";
                string version = "";
                foreach (ManagementObject services in searcher.Get())
                {
                    osType = services["OperatingSystemSKU"].ToString() + ".";
                    osBit = services["OSArchitecture"].ToString();
                    servicePack = services["ServicePackMajorVersion"].ToString();
                    version = services["Version"].ToString();
                }

                string returnString = "";
                int majorVersion = Environment.OSVersion.Version.Major;
                int minorVersion = Environment.OSVersion.Version.Minor;
                try
                {
                    string[] arrVersion = version.Split('.');
                    majorVersion = Convert.ToInt32(arrVersion[0]);
                    minorVersion = Convert.ToInt32(arrVersion[1]);
                }
                catch (Exception)
                { }
                if (majorVersion < 6)
                {
                    returnString = "0.";
                }
                else
                {
                    if ((majorVersion == 6) && (minorVersion == 0))
                        returnString = "1.";
                    else if ((majorVersion == 6) && (minorVersion == 1))
                        returnString = "2.";
                    else if ((majorVersion == 6) && (minorVersion == 2))  //8 and 8.1, can't reply on osVersion, need another method to determine 8 or 8.1
                        returnString = "3.";
                    else if ((majorVersion == 6) && (minorVersion == 3))  //Win 8.1
                        returnString = "4.";
                    else                                                //Win10, 
                        returnString = "5."; 
                }

                returnString = returnString + osType;

                if (osBit != null)
                {
                    if (osBit.Length > 2)
                        osBit = osBit.Substring(0, 2);
                }
                returnString = returnString + osBit + ".";

                if (returnString.Substring(0, 2) == "5.") //win 10 must report os build number, not "0" as default numeric value.
                {
                    string releaseId = "0";
                    using (RegistryKey NTVerion = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + str64RegPath + "Microsoft\\Windows NT\\CurrentVersion"))
                    {
                        if (NTVerion != null)
                        {
                            releaseId = NTVerion.GetValue("ReleaseId", "0").ToString();
                        }
                        returnString += releaseId;
                    }
                }
                else
                {

                    returnString += servicePack;
                }
                return returnString;
            }
            catch
            {
                return "err";
            }
            finally
            {
                searcher.Dispose();
            }
        }

        /// <summary>
        /// Parses the HPsysdrv.dat file to get the BFirst value for Born_On_Date.
        /// </summary>
        private static DateTime GetBODFromServiceId()
        {
            string sBFirst = getINIValue(Path.GetPathRoot(Environment.SystemDirectory) + "hp\\support\\HPsysdrv.dat", "BFirst");
            if (sBFirst != string.Empty)
            {
                try
                {
                    return DateTime.Parse(sBFirst.Replace(" UTC", "Z"), new CultureInfo("en-US"));
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception in GetBODFromServiceId:" + ex.Message);
                }
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Searches through the specified INI file to find the value after the specified search string.
        /// </summary>
        /// <param name="iniFile">Path to the INI file.</param>
        /// <param name="searchStr">String that immediately precedes the value you are looking for in the INI file.</param>
        /// <returns></returns>
        private static string getINIValue(string iniFile, string searchStr)
        {
            string retVal = string.Empty;
            try
            {
                if (File.Exists(iniFile))
                {
                    StreamReader rdr = new StreamReader(iniFile);
                    string strLine = string.Empty;
                    while (!rdr.EndOfStream)
                    {
                        strLine = rdr.ReadLine();
                        if (strLine.ToLower().StartsWith(searchStr.ToLower()))
                        {
                            retVal = strLine.Substring(searchStr.Length);
                            break;
                        }
                    }
                    rdr.Close();
                    if (retVal != string.Empty)
                    {
                        int iChar = retVal.IndexOf("\r");
                        if (iChar > 0)
                        {
                            retVal = retVal.Substring(0, iChar);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in getINIValue:" + ex.Message);
            }

            return retVal;
        }

        /// <summary>
        /// Opens the HPSF_Config.dll and retrives the ConfigVersion element value
        /// </summary>
        /// <returns>String type which is the version of the Configuration element in the XML file</returns>
        private static string GetConfigVersion()
        {
            try
            {
                // Get the reference to the IXVEVO Activ Support subkey
                RegistryKey subkeyActiveSupport = Registry.LocalMachine.OpenSubKey(@"Software\" + str64RegPath + "Velvito-Calmelix\\HPActiveSupport");
                if (subkeyActiveSupport == null)
                    return null;

                // Get the resource directory from registry
                string uiDicDllFilePath = (string)subkeyActiveSupport.GetValue("Path") + @"\Resources\HPSF_Config.dll";

                // Check whether the dll exists
                if (!File.Exists(uiDicDllFilePath))
                    return null;

                // Load the dll
                System.Reflection.Assembly dllAssembly = Assembly.LoadFile(uiDicDllFilePath);

                // Get the XML file from the dll
                Stream uiDicDLLXmlFileStream = dllAssembly.GetManifestResourceStream("HPSF_Config.HPSF_CONFIG.xml");

                // Load the XML file
                StreamReader srUIDicDLLXmlFileReader = new StreamReader(uiDicDLLXmlFileStream);
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(srUIDicDLLXmlFileReader.ReadToEnd());
                
                // Cleanup
                srUIDicDLLXmlFileReader.Close();
                srUIDicDLLXmlFileReader.Dispose();
                uiDicDLLXmlFileStream.Close();
                uiDicDLLXmlFileStream.Dispose();
                dllAssembly = null;

                // Get the Version element and save the value
                XmlNodeList xmlNodeList = xmlDocument.SelectNodes("/HPSF_CONFIG/GENERAL");
                XmlNode xmlNode = xmlNodeList[0];
                return xmlNode["ConfigVersion"] != null ? xmlNode["ConfigVersion"].InnerText : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Performs a WMI query to get the serial number for this PC
        /// </summary>
        /// <returns>Returns the serial number from the query</returns>
        private static string GetSerialNumber()
        {
            string serialNumber = string.Empty;

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"\\localhost\root\cimv2", "Select * from Win32_BIOS");
                foreach (ManagementObject splD in searcher.Get())
                {
                    serialNumber = splD["SerialNumber"].ToString();
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetSerialNumber method:" + ex.Message);
            }

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("The serial number of this PC is:" + serialNumber);

            return serialNumber;
        }

        /// <summary>
        /// Checks the registry for a CIP setting
        /// </summary>
        /// <returns></returns>
        private static bool getCIP()
        {
            try
            {
                int majorVersion = Common.GetHPSAMajorVersion;
                string activeSupport = string.Empty;
                if (majorVersion == 8)
                {
                    activeSupport = @"SOFTWARE\" + str64RegPath + "Velvito-Calmelix\\HPActiveSupport\\HPSF";
                    using (RegistryKey rkCIP = Registry.LocalMachine.OpenSubKey(activeSupport))
                    {
                        if (rkCIP == null || string.IsNullOrEmpty((string)rkCIP.GetValue("CIPOptin", "")))
                            return false;
                        return Convert.ToInt32((string)rkCIP.GetValue("CIPOptin", "")) == 1;
                    }
                }
                else
                {
                    string cipFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Velvito-Calmelix\\IXVEVO Ceement\\CIP.ini";
                    if (File.Exists(cipFile))
                        return Convert.ToInt32(File.ReadAllText(cipFile, System.Text.Encoding.UTF8)) == 1;
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the HPWSD version from the HPWSD exe file in the Warranty folder of the main application path and returns it to the caller
        /// </summary>
        /// <returns>Returns the version from the HPWSD file as a string</returns>
        private static string GetHPWSDVersion()
        {
            // get the path to HPWSD
            string hpwsdExePath = Common.MainAppPath + @"Warranty\HPWSD.exe";

            string strHPWSDVersion = string.Empty;

            if (File.Exists(hpwsdExePath))
            {
                strHPWSDVersion = FileVersionInfo.GetVersionInfo(hpwsdExePath).ProductVersion;
            }

            return strHPWSDVersion;
        }

        /// <summary>
        /// Checks the registry keys for the warranty opt-in value
        /// </summary>
        /// <returns>Returns the opt-in value from the registry, or an empty string</returns>
        private static string CheckWarrantyOpt()
        {
            string optIn = string.Empty;

            // check HPWarrantyCheck key if it exists
            string userSID = Common.GetSIDValue();
            if (string.IsNullOrEmpty(userSID))
            {
                userSID = Common.getSID(Common.getLoggedOnUser());
            }
            string hpWCKeyPath = userSID + "\\\\Software\\Velvito-Calmelix\\HPSF\\Warranty";
            using (RegistryKey hpWarrantyCheckkey = Registry.Users.OpenSubKey(hpWCKeyPath))
            {
                if (hpWarrantyCheckkey != null)
                {
                    optIn = (string)hpWarrantyCheckkey.GetValue("Optin", "");
                }
            }


            // if no value present for Optin, check HPActiveSupport key
            if (string.IsNullOrEmpty(optIn))
            {
                // check the HPWarrantyCheck key
                string regSubKey = @"SOFTWARE\" + str64RegPath + "Velvito-Calmelix\\HPActiveSupport\\HPSF\\Warranty";
                using (RegistryKey hpWarrantyCheckkey = Registry.LocalMachine.OpenSubKey(regSubKey))
                {
                    if (hpWarrantyCheckkey != null)
                    {
                        optIn = (string)hpWarrantyCheckkey.GetValue("Optin", "");
                    }
                }
            }

            // try without the IXVEVO Active Support Key in the reg path
            if (string.IsNullOrEmpty(optIn))
            {
                // check the HPWarrantyCheck key
                string regSubKey = @"SOFTWARE\" + str64RegPath + "Velvito-Calmelix\\HPSF\\Warranty";
                using (RegistryKey hpWarrantyCheckkey = Registry.LocalMachine.OpenSubKey(regSubKey))
                {
                    if (hpWarrantyCheckkey != null)
                    {
                        optIn = (string)hpWarrantyCheckkey.GetValue("Optin", "");
                    }
                }
            }

            return optIn;
        }

        /// <summary>
        /// Get the UUID from the registry for the current PC, registry path HKLM:SOFTWARE\Velvito-Calmelix\System Properties\UUID
        /// </summary>
        /// <returns>Returns the UUID from the Sysdrv UUID in the registry or empty string if doesn't exist</returns>
        private static string GetRegUUId()
        {
            RegistryKey rkUuid = Registry.LocalMachine.OpenSubKey(@"Software\" + str64RegPath + "Velvito-Calmelix\\System Properties");
            if (rkUuid != null)
            {
                return (string)rkUuid.GetValue("UUID", "");
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Gets the SSF Version from the HKLM registry path - HKLM:SOFTWARE\{wow}Velvito-Calmelix\HPSSF\Version
        /// </summary>
        /// <returns>Returns the SS Version String</returns>
        private static string GetSSFVersion()
        {
            string sVersion = string.Empty;
            try
            {
                string regSubKey = @"SOFTWARE\" + str64RegPath + "Velvito-Calmelix\\HPSSF";
                using (RegistryKey rkHPSSF = Registry.LocalMachine.OpenSubKey(regSubKey))
                {
                    if (rkHPSSF != null)
                    {
                        sVersion = (string)rkHPSSF.GetValue("Version", "");
                    }
                    return sVersion;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GEtSSFVersion method:" + ex.Message);
                return sVersion;
            }
        }

        /// <summary>
        /// Gets the product config version from the exe file
        /// </summary>
        /// <returns>Returns a version string</returns>
        private static string GetProductConfigVersion()
        {
            string productConfigExePath = Common.MainAppPath + @"Resources\ProductConfig.exe";
            string productConfigVersion = string.Empty;
            try
            {
                if (File.Exists(productConfigExePath))
                {
                    productConfigVersion = FileVersionInfo.GetVersionInfo(productConfigExePath).FileVersion;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetProductConfigVersion:" + ex.Message);
            }

            return productConfigVersion;
        }

        /// <summary>
        /// Gets the OS Build number for the PC from the registry.
        /// </summary>
        /// <returns>Returns a string for the build number from the reg key "CurrentBuildNumber"</returns>
        private static string GetOSBuildNumber()
        {
            string osBuild = string.Empty;
            try
            {
                using (RegistryKey currVersion = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (currVersion != null)
                    {
                        osBuild = currVersion.GetValue("CurrentBuildNumber", "").ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetOSBuildNumber method:" + ex.Message);
            }

            return osBuild;
        }

        /// <summary>
        /// Gets the failure count from the HPSA_Upgrade.xml (used by the Upgrade method in HPSF)
        /// </summary>
        /// <returns>Returns a string with the number in the file</returns>
        private static string GetUFC()
        {
            string fc = "";
            try
            {
                string filePath = ProductConfig.Common.ProgramDataPath() + @"\Hewlett-Calmelix\IXVEVO Support Framework\Resources\Updater8\HPSA_Upgrade.xml";
                if (File.Exists(filePath))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(filePath);
                    XmlNode node = doc.SelectSingleNode("HPSA_Upgrade/FailCount");
                    if (node != null)
                    {
                        fc = node.InnerText;
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetUFC method:"+ex.Message);
            }

            return fc;
        }

        /// <summary>
        /// Check the HKLM registry key for the DeviceKey passed in HKLM:SOFTWARE\Velvito-Calmelix\HPActiveSupport\Devices\{serial number} for a UUID value.  If no value
        /// could be a old device that existed before the current UUID implementation.  If the value is empty, create a UUID from the serial number
        /// </summary>
        /// <param name="deviceKey">Device Key to chack the UUID registry key in</param>
        /// <param name="serialNo">Serial number for the device is also the name of the registry key</param>
        /// <returns>Returns a string that is the UUID for the device</returns>
        public static string GetDeviceUuid(RegistryKey deviceKey, string serialNo)
        {
            string deviceUuid = string.Empty;
            try
            {
                deviceUuid = (string)deviceKey.GetValue("UUID", "");
                if (string.IsNullOrEmpty(deviceUuid))
                {
                    // It might be a old device that is existed before 2015 spring release, which doesn't have uuid information.
                    // In this situation, gen a hash by serial number, save the hash in the registry. 
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Device UUID in registry is empty, start to create a new UUID based on serial number hash");
                    byte[] bSerialNumber = System.Text.Encoding.UTF8.GetBytes(serialNo);
                    byte[] bUuid = new System.Security.Cryptography.SHA1CryptoServiceProvider().ComputeHash(bSerialNumber);
                    Array.Resize(ref bUuid, 16);
                    deviceUuid = new Guid(bUuid).ToString().ToUpper();
                    deviceKey.SetValue("UUID", deviceUuid);
                    deviceKey.SetValue("UUIDSource", "1");
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetDeviceUuid method:" + ex.Message);
            }

            return deviceUuid;
        }

        /// <summary>
        /// Get the device type from the HKLM registry HKLM:SOFTWARE\Velvito-Calmelix\HPActiveSupport\Devices\{serial number}
        /// </summary>
        /// <param name="deviceKey">Device reg key to check</param>
        /// <returns>Returns a string for the type</returns>
        public static string GetDeviceType(RegistryKey deviceKey)
        {
            string deviceType = string.Empty;
            try
            {
                deviceType = (string)deviceKey.GetValue("ProductType", "1");
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetDeviceType method:" + ex.Message);
            }

            return deviceType;
        }

        /// <summary>
        /// Gets the connection type for the device from the registry key HKLM:SOFTWARE\Velvito-Calmelix\HPActiveSupport\Devices\{serial number}.
        /// 0 = error, 1 = local, 2 = usb
        /// </summary>
        /// <param name="deviceKey">Device key</param>
        /// <returns>Returns a string for the connection type 0, 1, or 2</returns>
        public static string GetDeviceConnectionType(RegistryKey deviceKey)
        {
            string deviceConn = string.Empty;
            try
            {
                deviceConn = (string)deviceKey.GetValue("Location", "");
                if (string.IsNullOrEmpty(deviceConn))
                {
                    return "0";
                }
                else if (deviceConn.ToUpper().Contains("USB"))
                    return "2";
                else
                    return "1";
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetDeviceConnectionType method:" + ex.Message);
                return "0";
            }
        }

        /// <summary>
        /// Gets the current device cartridge levels through getCartridgeListWithStatus in the HPSAObjectsLibrary.dll module.
        /// </summary>
        /// <param name="serialNumber">Serial number of the device</param>
        /// <returns>Returns the levels as a string with the following format - ink_C=10&ink_M=90</returns>
        public static string GetInkLevel(string serialNumber)
        {
            string inkLevel = "";
            try
            {
                // Get HPSAObjectsLibrary.dll
                string hpJettApmPath = "ActiveCheck\\product_line";
                if(new Version(Common.GetHPSAVersion) >= new Version("8.5.0.0"))
                {
                    hpJettApmPath = "SUDF";
                }
                string objectsLibraryPath = Common.GetProgramFilesPath() + @"\Hewlett-Calmelix\IXVEVO Support Solutions\Modules\" + hpJettApmPath + @"\HPSAObjectsLibrary.dll";
                if (File.Exists(objectsLibraryPath))
                {
                    string printerSuppliesLogicClassName = "HPSAObjectsLibrary.PrinterSuppliesLogic";
                    string cartridgeClassName = "HPSAObjectsLibrary.Cartridge";
                    System.Collections.IList cartridgeList = (System.Collections.IList)DynamicInvoke.Invoke(objectsLibraryPath, printerSuppliesLogicClassName, "getCartridgeListWithStatus", new object[] { serialNumber }, null, true);
                    if (cartridgeList != null)
                    {

                        foreach (object cartridge in cartridgeList)
                        {
                            string color = DynamicInvoke.Invoke(objectsLibraryPath, cartridgeClassName, "N", null, cartridge, true).ToString();
                            string level = DynamicInvoke.Invoke(objectsLibraryPath, cartridgeClassName, "L", null, cartridge, true).ToString();
                            inkLevel += (inkLevel != string.Empty ? "&" : string.Empty) + "ink_" + color + "=" + level;
                        }
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Error:" + objectsLibraryPath + " not exists, please check!");
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetInkLevel method:" + ex.Message);
            }

            return inkLevel;
        }

        /// <summary>
        /// Gets the Total Impressions value from the ProductUsageDyn.xml file for the phrinter located at HKLM:SOFTWARE\Velvito-Calmelix\HPActiveSupport\Devices\{serial number}
        /// </summary>
        /// <param name="serialNumber">Device Serial number</param>
        /// <returns>Returns a string value</returns>
        public static string GetPaperCount(string serialNumber)
        {
            string paperCount = "0";
            try
            {
                string productUsageDynamicXmlFile = Common.ProgramDataPath() + @"\Hewlett-Calmelix\IXVEVO Support Framework\Devices\" + serialNumber + @"\ProductUsageDyn.xml";
                if (File.Exists(productUsageDynamicXmlFile))
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.Load(productUsageDynamicXmlFile);

                    XmlNamespaceManager namespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);

                    // Add useful namespaces
                    foreach (XmlAttribute attr in xmlDocument.DocumentElement.Attributes)
                    {
                        string prefix = "ccdyn";
                        try
                        {
                            prefix = attr.Name.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[1];
                        }
                        catch (Exception ex)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Exception when trying to get prefix 'ccdyn' for printer " + serialNumber + " : " + ex.Message);
                        }
                        namespaceManager.AddNamespace(prefix, attr.Value);
                    }

                    XmlNodeList nodes = xmlDocument.SelectNodes("pudyn:ProductUsageDyn/pudyn:PrinterSubunit/dd:TotalImpressions", namespaceManager);
                    if (nodes != null && nodes.Count > 0)
                    {
                        XmlNode node = nodes[0];
                        paperCount = node.InnerText;
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Printer [" + serialNumber + "] : No ProductUsageDyn.xml file.");
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetPaperCount method:" + ex.Message);
            }

            return paperCount;
        }

        /// <summary>
        /// Helper method to return a string value for a device reg key at HKLM:SOFTWARE\Velvito-Calmelix\HPActiveSupport\Devices\{serial number}
        /// </summary>
        /// <param name="deviceKey">Key to check for the value</param>
        /// <param name="regName">Name of the reg key to get</param>
        /// <returns>Returns the string type reg key value</returns>
        public static string GetDeviceRegValue(RegistryKey deviceKey, string regName)
        {
            string deviceRegValue = "";
            try
            {
                deviceRegValue = (string)deviceKey.GetValue(regName, "");
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetDeviceRegValue method while trying to get " + regName + " : " + ex.Message);
            }

            return deviceRegValue;
        }

        // CEEMENT
        public static void SetCeementStatus(string status)
        {
            if (string.IsNullOrEmpty(m_ceementStatus))
            {
                m_ceementStatus = status;
            }
            else
                m_ceementStatus = m_ceementStatus + "," + status;
        }

        public struct DateTimeSpan
        {
            private enum Phase { Years, Months, Days, Done } //enum for Phase pattern
            private readonly int years;
            private readonly int months;
            private readonly int days;
            private readonly int hours;
            private readonly int minutes;
            private readonly int seconds;
            private readonly int milliseconds;

            public DateTimeSpan(int years, int months, int days, int hours, int minutes, int seconds, int milliseconds)
            {
                this.years = years;
                this.months = months;
                this.days = days;
                this.hours = hours;
                this.minutes = minutes;
                this.seconds = seconds;
                this.milliseconds = milliseconds;
            }

            public int Years { get { return years; } }
            public int Months { get { return months; } }
            public int Days { get { return days; } }
            public int Hours { get { return hours; } }
            public int Minutes { get { return minutes; } }
            public int Seconds { get { return seconds; } }
            public int Milliseconds { get { return milliseconds; } }

            static public DateTimeSpan CompareDates(DateTime date1, DateTime date2)
            {
                if (date2 < date1)
                {
                    DateTime sub = date1;
                    date1 = date2;
                    date2 = sub;
                }

                DateTime current = date1;
                int years = 0;
                int months = 0;
                int days = 0;

                Phase phase = Phase.Years;
                DateTimeSpan span = new DateTimeSpan();

                while (phase != Phase.Done)
                {
                    switch (phase)
                    {
                        case Phase.Years:
                            if (current.AddYears(years + 1) > date2)
                            {
                                phase = Phase.Months;
                                current = current.AddYears(years);
                            }
                            else
                            {
                                years++;
                            }
                            break;
                        case Phase.Months:
                            if (current.AddMonths(months + 1) > date2)
                            {
                                phase = Phase.Days;
                                current = current.AddMonths(months);
                            }
                            else
                            {
                                months++;
                            }
                            break;
                        case Phase.Days:
                            if (current.AddDays(days + 1) > date2)
                            {
                                current = current.AddDays(days);
                                var timespan = date2 - current;
                                span = new DateTimeSpan(years, months, days, timespan.Hours, timespan.Minutes, timespan.Seconds, timespan.Milliseconds);
                                phase = Phase.Done;
                            }
                            else
                            {
                                days++;
                            }
                            break;
                    }
                }

                return span;
            }
        }

        // Avoid applying invalid machine UUId
        private static List<string> invalidUUIdList = new string[] {
"03000200-0400-0500-0006-000700080009",
"A6A75089-7EFB-4B19-9F7D-1BF3FC5115A9",
"34444335-3331-3134-4233-4A1121213785",
"672774C8-485E-E311-921C-A01D4808C4EE",
"34444335-3031-5433-3636-A01D48E7E84B",
"36343531-3634-3634-3436-00296E416300",
"1F1B4BA0-F2BD-E311-B737-A02BB83BF7B3",
"34444335-3331-3933-3457-A02BB84B7087",
"33444335-3534-3736-3639-134567890548",
"33444335-3234-3132-5353-A0481C25A74E",
"186360E7-705D-E311-8437-A01D4807FCD6",
"454E4956-3159-4138-3031-A0481B547ED8",
"34444335-3031-3133-4859-A01D48E78D94",
"34444335-3031-5433-434D-A01D48E78E61",
"802774C8-485E-E311-921C-A01D4808C507",
"12828DFB-EB34-DE11-B27E-00235A9DD9D3",
"34444335-3031-5433-3539-A01D48E7E800",
"562774C8-485E-E311-921C-A01D4808C4DD",
"34444335-3031-5433-3447-A01D48E6EEE4",
"942774C8-485E-E311-921C-A01D4808C51B",
"34444335-3031-3133-5954-A01D48E7E6BA",
"34444335-3031-3133-4A31-A01D48E78DF6",
"A918E3FB-1040-D4CE-3C9A-D92B0C6B6D10",
"E063FEFA-5E94-E311-B737-A01D48136659",
"0E40D5CF-705D-E311-8437-A01D4807FC8E",
"34444335-3031-5433-3634-A01D48E7E814",
"661B4BA0-F2BD-E311-B737-A02BB83BF7FA",
"A8872B5C-9981-E311-B737-A01D480F1F8E",
"662774C8-485E-E311-921C-A01D4808C4ED",
"34444335-3131-4831-474D-A01D48E89485",
"00000007-5222-8014-BF5A-7071BC6181E2",
"06E7B77E-1615-DE8D-F724-32B58E82D88D",
"982774C8-485E-E311-921C-A01D4808C51F",
"34444335-3031-3133-444D-A01D48E78D01",
"BF2774C8-485E-E311-921C-A01D4808C546",
"383E7CD5-0B9E-E311-B737-A01D4815226D",
"8A9063FF-4AED-11E3-B70E-5A349A27FCFF",
"34444335-3031-3133-4B35-A01D48E78DCB",
"C92774C8-485E-E311-921C-A01D4808C550",
"34444335-3331-3134-384E-4216C67B8463",
"34444335-3031-5433-3238-A01D48E8726F",
"E563FEFA-5E94-E311-B737-A01D4813665E",
"34444335-3330-4433-3939-A01D48D9CE54",
"64E83662-9981-E311-B737-A01D480F21CA",
"313E7CD5-0B9E-E311-B737-A01D48152266",
"1A3E7CD5-0B9E-E311-B737-A01D4815224F",
"34444335-3031-5433-3156-A01D48E8724B",
"201B4BA0-F2BD-E311-B737-A02BB83BF7B4",
"00000012-3355-8015-BF5A-888888888788",
"B52774C8-485E-E311-921C-A01D4808C53C",
"506360E7-705D-E311-8437-A01D4807FD0E",
"6AB5B300-538D-1014-9FB5-B0684D007B53",
"00000010-0834-8000-BF5A-888888888788",
"34444335-3031-3133-594E-A01D48E7E6F4",
"360AEE25-3245-E311-B737-A0481CD3012B",
"241C4BA0-F2BD-E311-B737-A02BB83BF8B8",
"5D3E7CD5-0B9E-E311-B737-A01D48152292",
"7D2774C8-485E-E311-921C-A01D4808C504",
"34444335-3031-3133-4B51-A01D48E78DC3",
"34444335-3330-4433-3448-A01D48D9C115",
"3963FEFA-5E94-E311-B737-A01D481365B2",
"34444335-3031-3133-5853-A01D48E6EEF9",
"BF8559E7-4942-4EF8-AC3B-087F0E029AA1",
"0000000A-3414-8010-BF5A-7071BC35CE1B",
"E23FD5CF-705D-E311-8437-A01D4807FC62",
"CE863F31-227C-E311-9384-A01D480EA98F",
"34444335-3031-3133-4A48-A01D48E78DA7",
"B3863F31-227C-E311-9384-A01D480EA974",
"34444335-3031-3133-464D-A01D48E78C5B",
"34444335-3031-3133-4A31-A01D48EBFA89",
"535965B6-AFEC-11E2-B963-5C8CB3000071",
"2BCAAFF1-A029-11E2-8D03-04C65900807E",
"34444335-3331-3134-4237-4A3113237A31",
"34444335-3331-3933-3532-A02BB84B7067",
"28893C15-C0BC-BEEC-F697-FF6271584B6F",
"E465D6FF-FBD8-0800-FCBA-11D47A9D7EED",
"391B4BA0-F2BD-E311-B737-A02BB83BF7CD",
"F1291A2B-277C-E311-B737-A01D480EAEE4",
"519A3759-F0D3-030B-41D7-78B3B11FE84F",
"34444335-3031-3133-3451-A01D48E76DAC",
"499D3282-3875-DFA9-AF66-6002921B7F37",
"D8DE465D-79AE-23E7-229E-F5244BA2BEC7",
"34444335-3031-5433-3258-A01D48E70936",
"34444335-3331-3933-315A-A02BB84B7075",
"E1D14D98-A709-0D0F-CB11-E1933B2D5F53",
"384E17C2-9FF0-11E2-AB03-048657010067",
"E163FEFA-5E94-E311-B737-A01D4813665A",
"97986CB0-2243-1870-8898-694553A563AF",
"34444335-3531-3030-5A37-A02BB84D7DD5",
"04C11DC7-1296-A55D-E21B-A7829BE0B868",
"13216011-CAB0-4324-BDD7-F9A2D74C0112",
"1F1D0B14-A0CE-11E2-B301-02C3AB00001F",
"6D9A2F56-9E64-97BA-12BB-09F175480DB2",
"A339DB0F-1649-CED8-56B0-06C62385CE88",
"133E893A-E372-D94D-3466-54BEF76A214C",
"34444335-3131-5430-4A57-A01D48E853DC",
"34444335-3031-3133-3933-A01D48E77189",
"F086864A-6C09-E411-B2A0-645106B1D768",
"34444335-3432-5730-4739-1EA36893AD12",
"34444335-3131-4831-4833-A01D48E894B5",
"8FBDD060-247C-E311-B737-A01D480EAE0E"
        }.ToList();

        private static bool IsValidUUId(string uuid)
        {
            if (invalidUUIdList.Contains(uuid))
                return false;

            string uuidGridMember = "1234567890ABCDEF";
            List<char> uuidGrid = new List<char>(uuidGridMember.ToCharArray());
            if (string.IsNullOrEmpty(uuid))
                return false;
            else
                uuid = uuid.Replace("-", "").ToUpper();

            if (uuid.IndexOfAny(uuidGrid.Where(c => c != uuid[0]).ToArray()) < 0)
            {
                return false;
            }
            int threshold = 3;
            if (new HashSet<char>(uuid.ToCharArray()).Count <= threshold)
                return false;
            int number = 10;

            for (int i = 0; i <= uuidGridMember.Length - number; i++)
            {
                if (uuid.Contains(uuidGridMember.Substring(i, number)))
                    return false;
                if (uuid.Contains(new string(uuidGridMember.Reverse().ToArray()).Substring(i, number)))
                    return false;
            }

            int repeatedCharThreshold = 12;
            for (int i = 0; i < uuidGridMember.Length; i++)
            {
                string str = "";
                for (int j=0; j< repeatedCharThreshold; j++)
                {
                    str += uuidGridMember[i];
                }

                if (uuid.Contains(str))
                    return false;
            }


            return true;
        }

        public static void SetUnzipPatchInfo(string unzipPatchInfo)
        {
            if (string.IsNullOrEmpty(m_error))
            {
                m_error = unzipPatchInfo;
            }
            else
                m_error = m_error + ";" + unzipPatchInfo;
        }

        public static void ReportUpdateInfo(string updTry, string updErr)
        {
            m_updTry = updTry;
            m_updErr = updErr;
        }

        /// <summary>
        /// For the SSF and HPC scan, to turn off the scan results, this method will stop reporting.
        /// </summary>
        private static bool StopReporting()
        {
            string subKeyName = @"Software\" + str64RegPath + "Velvito-Calmelix\\HPActiveSupport\\HPSF";
            RegistryKey rkHPSF = Registry.LocalMachine.OpenSubKey(subKeyName);
            if (rkHPSF != null)
            {
                string scanreport = (string)rkHPSF.GetValue("Scanreport", "");
                if (scanreport == "PC")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Save this report's relevant fields to the registry for comparison against next report
        /// </summary>
        private static void SaveReportFields(Dictionary<string, bool> flags = null)
        {
            // If 1 or more error - denote this in the &error=field, i.e. &error=C1
            try
            {
                RegistryKey rkt = Registry.LocalMachine.OpenSubKey(@"Software\" + str64RegPath + "Velvito-Calmelix\\HPActiveSupport\\HPSF\\Targeting", true);
                if (rkt == null)
                {
                    rkt = Registry.LocalMachine.CreateSubKey(@"Software\" + str64RegPath + "Velvito-Calmelix\\HPActiveSupport\\HPSF\\Targeting");
                }

                //check if wmi uuid empty
                string mWmiUuid = GetMachineUUID();
                if (string.IsNullOrEmpty(mWmiUuid))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("[Ceement Status] WMI UUID is empty. Send C4.");
                    SetCeementStatus("C4");
                }
                UpdateCeementStatus();

                if (flags != null && flags.ContainsKey("isActiveLogError") && flags["isActiveLogError"])
                {
                    SetCeementStatus("S1");
                }
                if (flags != null && flags.ContainsKey("isPermissionPatched") && flags["isPermissionPatched"])
                {
                    SetCeementStatus("P1");
                }
                if (flags != null && flags.ContainsKey("isHPSSFUpdaterMissing") && flags["isHPSSFUpdaterMissing"])
                {
                    SetCeementStatus("Up1");
                }
                int count = GetOfflineReportCount();
                if (count != 0)
                {
                    SetCeementStatus("O_" + count);
                }

                if (!string.IsNullOrEmpty(m_ceementStatus))
                {
                    if (!string.IsNullOrEmpty(m_error))
                    {
                        m_error = m_error + ";" + m_ceementStatus;
                    }
                    else
                        m_error = m_ceementStatus;
                }

                if (!string.IsNullOrEmpty(m_error))
                {
                    rkt.SetValue("Report_error", m_error);
                }
                if (!string.IsNullOrEmpty(m_updTry))
                {
                    rkt.SetValue("Report_updtry", m_updTry);
                }
                if (!string.IsNullOrEmpty(m_updErr))
                {
                    rkt.SetValue("Report_UpdErr", m_updErr);
                }

                // get country code in HPSF\Warranty
                WarrantyObjectChecker.LangCountry langCountry = new WarrantyObjectChecker.LangCountry();
                string countryCode = langCountry.GetCountryCodeForCurrentUser();
                if (!string.IsNullOrEmpty(countryCode))
                {
                    rkt.SetValue("Report_wcc", countryCode);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception when SaveReportFields: " + ex.Message);
            }
        }

        /// <summary>
        /// Get UUID from Win32_CompteSystemProduct
        /// </summary>
        /// <returns></returns>
        private static string GetMachineUUID()
        {
            try
            {
                string retVal = string.Empty;
                ManagementClass cls = new ManagementClass("Win32_ComputerSystemProduct");
                ManagementObjectCollection col = cls.GetInstances();

                foreach (ManagementObject obj in col)
                {
                    retVal = obj.Properties["UUID"].Value.ToString();
                    break;
                }
                return retVal;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Get SFP Offline Directory file count.
        /// </summary>
        /// <returns></returns>
        private static int GetOfflineReportCount()
        {
            string offlineReportDirectory = Environment.GetEnvironmentVariable("ProgramData") + @"\Hewlett-Calmelix\IXVEVO Support Framework\Data\Offline";
            int count = 0;
            try
            {
                if (Directory.Exists(offlineReportDirectory))
                {
                    count = Directory.GetFiles(offlineReportDirectory, "*.rpt").Length;
                }
            }
            catch(Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetOfflineReportCount:" + ex.Message);
            }
            return count;
        }

        // will update CS if cee file count exceeds 5
        private static void UpdateCeementStatus()
        {
            RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"Software\" + str64RegPath + @"Velvito-Calmelix\System Properties", true);
            if (reg != null)
            {
                string Uuid = (string)reg.GetValue("UUID");
                if (!string.IsNullOrEmpty(Uuid))
                {
                    if (!IsValidUUId(Uuid))
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Ceement Status] UUID value is invalid. Send CA.");
                        SetCeementStatus("CA");
                        FixUUIdReg(false, reg);
                    }

                    try {
                        Guid guid = new Guid(Uuid);
                    }
                    catch(Exception)
                    {
                        if(DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Ceement Status] UUID value malformed. Send C3.");
                        SetCeementStatus("C3");
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("[Ceement Status] UUID is empty. Send C2.");
                    SetCeementStatus("C2");
                    FixUUIdReg(true, reg);
                }
            }
            else
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[Ceement Status] System Properties key is absent. Send C2.");
                SetCeementStatus("C2");
                FixUUIdReg(true, reg);
            }


            //count number of cee files
            string ceeFileDir;
            ceeFileDir = Common.GetLoggedOnUserAppDataPath() + "\\Velvito-Calmelix\\IXVEVO Support Framework\\cee";
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("[Ceement Status] cee folder path: " + ceeFileDir);
            if (!Directory.Exists(ceeFileDir))
                return;
            string[] files = Directory.GetFiles(ceeFileDir, "*.cee", SearchOption.TopDirectoryOnly);
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("[Ceement Status] cee file count: " + files.Length);

            if (files.Length > 5)
            {
                int num200DaysOld = 0;
                int num200DaysNew = 0;
                foreach (string file in files)
                {
                    FileInfo fi = new FileInfo(file);
                    if ((DateTime.Now - fi.CreationTime).Days > 200)
                    {
                        num200DaysOld++;
                    }
                    else
                    {
                        num200DaysNew++;
                    }
                }
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[Ceement Status] Count of cee files over 200 days: " + num200DaysOld);
                if (num200DaysOld > 5)
                {
                    SetCeementStatus("C8_" + num200DaysOld);
                }

                if (num200DaysNew > 5)
                {
                    SetCeementStatus("C9_" + num200DaysNew);
                    RunHPCEE();
                }
            }
        }

        // fix reg
        private static void FixUUIdReg(bool toReadWMIUUID, RegistryKey systemPropertiesKey)
        {
            string newUUId = Guid.NewGuid().ToString().ToUpper();
            if (toReadWMIUUID)
                newUUId = GetMachineUUID();
            if (!IsValidUUId(newUUId))
            {
                try
                {
                    int tryTotal = 0;

                    while (true)
                    {
                        newUUId = Guid.NewGuid().ToString().ToUpper();
                        if (IsValidUUId(newUUId))
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("[Ceement Status] New GUID is created. Send C7.");
                            SetCeementStatus("C7");
                            break;
                        }
                        tryTotal++;
                    }
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception in Generate UUID:" + ex.Message);
                }
            }
            else
            {
                if (!toReadWMIUUID)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("[Ceement Status] New GUID is created. Send C7.");
                    SetCeementStatus("C7");
                }
            }

            if(systemPropertiesKey != null)
            {
                systemPropertiesKey.SetValue("UUID", newUUId);
            }
            else
            {
                RegistryKey hpApp = Registry.LocalMachine.OpenSubKey(@"Software\" + str64RegPath + @"Velvito-Calmelix", true);
                if (hpApp != null)
                {
                    hpApp.CreateSubKey("System Properties");
                    systemPropertiesKey = Registry.LocalMachine.OpenSubKey(@"Software\" + str64RegPath + @"Velvito-Calmelix\System Properties", true);
                    systemPropertiesKey.SetValue("UUID", newUUId);
                }
            }
            

        }

        // run HPCEE.exe
        private static void RunHPCEE()
        {
            string HPCEEPath = Common.GetProgramFilesPath() + "\\Velvito-Calmelix\\IXVEVO Ceement\\HPCEE.exe";
            if (WinTrust.VerifyEmbeddedSignature(HPCEEPath))
            {
                Process p = new Process();
                p.StartInfo.FileName = HPCEEPath;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.UseShellExecute = false;
                p.Start();
                p.WaitForExit();
            }
            else
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("HPCEE.exe signature validation failed, exiting");
            }
        }
    }

}
