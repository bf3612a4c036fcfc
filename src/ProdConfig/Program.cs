/*
 * Runs once per launch and recomputes the registry values the support application reads: targeting
 * flags, host and per-device warranty flags, SKU keys, printer LEDM flags, battery data, location
 * and assorted feature flags. Main calls a fixed sequence of steps that read registry data, WMI,
 * an embedded SKU XML, printer LEDM files and the shared Warranty object, and each writes its
 * results under the HPActiveSupport tree in HKLM or the HPSF Devices tree in HKCU. Most steps
 * catch and log their own exceptions, so one failing step does not stop the rest. The static
 * _warranty instance is shared by every warranty check: each check resets it with CleanData and
 * points it at one device (null for the host PC), so the checks must run one after another.
 * Because ApplyRegistryChanges wipes the Targeting key, the targeting writers Main calls after it
 * must stay after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Management;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Xml;
using System.Reflection;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using HP.SupportFramework.Common.Utilities;
using HP.SupportFramework.Common.Security;
using HP.Support.ActiveCheckCommon;
using HP.SupportAssistant.Engine.Utils;
using System.Resources;
using ProductConfig;

namespace ProdConfig
{
   #region Main Class
    /// <summary>
    /// Every member is static, and the static fields below are initialized before Main runs, so the
    /// lists and the shared Warranty object exist for the whole process.
    /// </summary>
    static class Program
    {
        #region variables
        /// <summary>
        /// Passed by reference to PingHP.Ping; if it is still false afterwards, or the ping was
        /// skipped, Main closes the service interface itself before exiting.
        /// </summary>
        static bool isChannelClosed = false;
        /// <summary>
        /// Registry path fragment inserted right after "Software\" in every HKLM path built in this
        /// class; it is computed once and reused by all steps.
        /// </summary>
        static string str64RegPath = Common.Set64BitPath();
        /// <summary>
        /// Shared by all warranty checks; each check calls CleanData and assigns UserDevice before
        /// reading dates or message codes, so afterwards it describes whichever device was checked
        /// last.
        /// </summary>
        static Warranty _warranty = new Warranty();
        /// <summary>
        /// Product line codes that let a printer take part in the LEDM scan in GetValidPrinterInfo;
        /// the registry value is uppercased before lookup, so entries must stay uppercase.
        /// </summary>
        static List<string> validPLs = new List<string> { "2B", "2N", "2Q", "3Y", "4H", "4L", "4M", "5M", "6J", "6V", "7S", "7T", "83", "8A", "C2", "DL", "DU", "K5", "KV", "LY", "MA", "PQ", "SB", "T2" };
        /// <summary>
        /// Printer product numbers for which ACREnabled can be set; K4U05B has no firmware list
        /// below, because ProcessACRData enables it without reading firmware.
        /// </summary>
        static List<string> ValidPNForACREnable = new List<string> { "F5S44B", "K4U05B", "F5R96B", "F0V64B", "F1H97B" };
        /// <summary>
        /// Firmware revisions accepted for each product number in ProcessACRData; the device's
        /// Revision text is uppercased before the comparison, so entries must stay uppercase.
        /// </summary>
        static List<string> FirmwareVersion_F5S44B = new List<string> { "SIP1FN1514BR", "SIP1FN1532AR", "SIP1FN1544AR", "SIP1FN1622AR", "SIP1FN1629AR" };
        static List<string> FirmwareVersion_F5R96B = new List<string> { "SUP1FN1512CR", "SUP1FN1522CR", "SUP1FN1604CR", "SUP1FN1620AR" };
        static List<string> FirmwareVersion_F0V64B = new List<string> { "CCP1FN1515AR", "CCP1FN1617BR" };
        static List<string> FirmwareVersion_F1H97B = new List<string> { "CEP1FN1522BR", "CEP1FN1617AR" };

        /// <summary>
        /// Host product numbers eligible for the HPSureHeal targeting value; compared with the full
        /// uppercased product number, including the part after '#'.
        /// </summary>
        static List<string> ValidPNForHPSureHeal = new List<string>() { "N5Y05UA#ABA", "P1A95UA#ABA", "L0T33UA#ABA", "W2M88UA#ABA", "N5Y90UA#ABA", "K3Y84UA#ABA", "L0T32UA#ABA", "K3Y85UA#ABA", "N5Y09UA#ABA", "J8X12UA#ABA", "N5Y24UA#ABA", "M1V66UA#ABA", "K7W77UA#ABA", "K3N16UA#ABA", "M9Z89AA#ABA", "D1E80UA#ABA", "J8A22UA#ABA", "J9M35UA#ABA", "G4B06AA#ABA", "N5Y04UA#ABA", "T6C50UA#ABA", "M9Z92AA#ABA" };
        
        /// <summary>
        /// If any comma-separated message code from the warranty data is in this list, neither
        /// WarrantyNoCarepaq nor ExtendWarrantyPw is set, for the host or for a device.
        /// </summary>
        static List<string> MsgCodes = new List<string> { "-1", "1", "200", "201", "301", "302", "305", "319", "401", "403", "404", "405", "452", "453", "454", "455", "457", "458", "459", "500", "501", "503", "504", "505", "620", "621", "622", "623", "624", "625", "630", "631", "632", "633", "634", "635", "640", "641", "642", "643", "644", "645", "650", "651", "652", "653", "654", "655", "660", "661", "662", "663", "664", "665", "666", "670", "671", "672", "673", "682", "683" };
        /// <summary>
        /// Any of these codes sets RetailerWarranty in SetRetailerWarranty; "503" is also in
        /// MsgCodes, so that code both blocks the IW/PW keys and sets RetailerWarranty.
        /// </summary>
        static List<string> MsgCodes_RetailerWarranty = new List<string>() { "452", "453", "454", "455", "457", "458", "459", "503" };
        #endregion variables

        #region Application entry point
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args = null)
        {
            // Logging is set up before any other step, so the debug messages of every later step
            // are captured.
            DebugLog.Init("Software\\" + Common.Set64BitPath() + "Velvito-Calmelix\\HPSATest",
                Common.ProgramDataPath() + "\\MellaDor\\HP Support Framework\\Debug",
                "ProductConfig", false, false);

            // Each step defined in this class catches and logs its own exceptions. Their order
            // still matters: DeleteRegKeyForDevice must run before SetKeysforDevices, because the
            // flags that method sets are only ever written as True and would otherwise never be
            // cleared. ApplyRegistryChanges clears the Targeting values that SetShowHPRecoveryKey
            // and SetIE10AndHigherShowCtsSCKey add, so those calls must come after it.
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("============Begin " + Application.ProductName + " v" + Application.ProductVersion + "============", DebugLog.IndentType.None);

            // create task to call ProductConfig
            CreateTaskToCallProductConfig();

            //Delete RegKey For Device
            DeleteRegKeyForDevice();

            //set the HPSAUUID value under HKLM\Software\Velvito-Calmelix\System Properties if HPSAUUID value not exist
            SetHPSAUUID();

            // set the keys for all the printers
            SetKeysforDevices();

            // Host-only call: with no device given, SetEOSDate chooses the Devices root or the
            // warranty-checker key by HPSA version and keeps the later of the stored and the
            // computed end-of-service date.
            SetEOSDate();

            // run post scan routine to set the MASL flag
            PostScanRoutine();

            // get battery capacity
            Dictionary<string, string> capacities = GetBatteryCapacity();

            // save battery check value
            if (Common.IsHPMachine && Common.GetProductTypeFromRegistry().ToUpper() == "NOTEBOOK")
            {
                // Add the batteries info to registry and file
                SaveBatteryCheckValue(capacities);
                // capacities is null when the battery interop library is missing or reading fails;
                // both battery methods then return without writing, so older history and Bc values
                // remain unless SaveBatteryCheckValue runs with data.
                BuildBatteryHistory(capacities);
            }

            //update location before calling PingHP
            bool bLocationUpdated = UpdateLocation();


            //Check whether HPM.exe or IIS initiated the task
            if (!CheckFirstBootORNoReport(args))
            {
                //Ping Observer/IIS only from IIS or HPM
                PingHP.Ping(bLocationUpdated, ref isChannelClosed, null, capacities, true);
            }

            //apply all the changes to the registry keys under HPActiveSupport
            ApplyRegistryChanges();

            //set the LocalUserGuide key
            SetLocalUserGuide();

            //set the showHPRecovery key
            SetShowHPRecoveryKey();

            //set the IE10AndHigher key
            SetIE10AndHigherShowCtsSCKey();

            // closing the event threads if open
            if (!isChannelClosed)
            {
                // Reached only when PingHP.Ping did not close the channel, or was skipped because
                // of /firstboot or /noreport; the service interface is reached by reflection, so
                // this project needs no compile-time reference to it.
                string assemblyName = "HP.SupportFramework.ServiceManager";
                string typeName = "HP.SupportFramework.ServiceManager.Interfaces.ServiceInterface";

                object obj = DynamicInvoke.Invoke(assemblyName,typeName,"Instance",null,null,true,false);

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Calling Close dynamically in ServiceInterface", DebugLog.IndentType.None);
                // The object returned by the Instance call is passed as the target, so Close acts
                // on that same instance.
                DynamicInvoke.Invoke(assemblyName, typeName, "Close", null, obj, true, false);
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("=================== End Session ===================", DebugLog.IndentType.None);
                // Flush is called only in debug mode, the only mode in which messages are logged.
                DebugLog.Flush(true);
            }

        }
        #endregion Application entry point

        #region DTOCustomFunCollection

        /// <summary>
        /// Rebuilds the host's targeting state. It clears the Targeting key except SessionId and a
        /// fixed set of Devices-root values, then writes OS, product, SysID, SKU, region-dependent
        /// warranty, HPSureHeal, EService, host device and NoAV values. Returns false if any step
        /// throws; values written before the exception remain, and all three keys are closed in the
        /// finally block.
        /// </summary>
        public static bool ApplyRegistryChanges()
        {
            RegistryKey hpasKey = null;
            RegistryKey targetingKey = null;
            RegistryKey hpsaDeviceKey = null;
            try
            {
                // hpasKey stays null when the HPActiveSupport key is missing, because this method
                // never creates it; the null checks below then skip the host ProductID, SysID,
                // audience and ProductType writes that depend on it.
                string path = @"Software\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport";
                hpasKey = Registry.LocalMachine.OpenSubKey(path, true);

                // Two-character product line code of the host, used only to look up
                // ProductAudience.
                string productLineCode = Common.GetTwoCodeProuctLineFromRegistry();

                targetingKey = Registry.LocalMachine.OpenSubKey(@"Software\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\HPSF\Targeting", true);
                hpsaDeviceKey = Registry.LocalMachine.OpenSubKey(@"Software\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\Devices", true);

                // Targeting and Devices are created when absent, so every later write in this
                // method has a key to write to.
                if(targetingKey == null)
                {
                    targetingKey = Registry.LocalMachine.CreateSubKey(@"Software\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\HPSF\Targeting");
                }

                if(hpsaDeviceKey == null)
                {
                    hpsaDeviceKey = Registry.LocalMachine.CreateSubKey(@"Software\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\Devices");
                }

                //Do the Cleanup First: Delete unused keys in Targeting and Devices
                try
                {
                    // Removes every Targeting value except SessionId, so a targeting flag exists
                    // after this run only if this run sets it again. The inner catch lets a failed
                    // delete end the cleanup loop without aborting the method.
                    foreach(string valueName in targetingKey.GetValueNames())
                    {
                        if (valueName != "SessionId")
                            targetingKey.DeleteValue(valueName);
                    }
                }
                catch { }

                // Host-level flags kept directly on the Devices root. Later code writes each of
                // them only when its condition holds, so deleting them first keeps a condition
                // that no longer holds from leaving an old value behind.
                List<string> keyList = new List<string>() { "AfterEOS",
                    "BeforeEOS",
                    "CarepackExists",
                    "DeviceAfter90days",
                    "DeviceUnderWarranty",
                    "ExtendWarrantyPw",
                    "ProductAudience",
                    "RetailerWarranty",
                    "ShowEService",
                    "WarrantyNoCarepaq",
                    "Windows"
                };

                foreach (string key in keyList)
                {
                    // The false argument makes a missing value a no-op instead of an exception.
                    hpsaDeviceKey.DeleteValue(key, false);
                }

                //For Host PC, OS version should be always correct. So put the operation outside of Host PC check.
                targetingKey.SetValue("Windows", Common.GetOSVersion());

                // Both identifiers are read once and reused for the SKU matches below; an empty
                // product number or board ID switches off the ProductID or SysID match.
                string deviceProductNumber = Common.GetProductNumber();
                string deviceSysID = GetSysID();

                if (Common.IsHPMachine)
                {
                    if (hpasKey != null)
                    {
                        hpasKey.SetValue("ProductID", deviceProductNumber);
                        hpasKey.SetValue("SysID", deviceSysID);
                        // UpdateSysID also copies the board ID under the ActiveCheck key, but only
                        // for HPSA versions below 8.5 and only for a non-empty ID.
                        UpdateSysID(deviceSysID);
                        hpasKey.SetValue("ProductAudience", Common.GetProductAudience(productLineCode));
                    }

                    if (Common.IsHPSA8OrLater)
                    {
                        hpsaDeviceKey.SetValue("ProductAudience", Common.GetProductAudience(productLineCode));
                    }
                }

                // Null when the SKU assembly is missing, fails the signature check, or its
                // resource can't be read; all SKU targeting is then skipped for this run.
                XmlDocument skuXmlDoc = LoadSKUXml();

                if (skuXmlDoc != null)
                {
                    // SKUs are applied in ProcessingOrder. For ProductID, SysID and CountryId a
                    // later match overwrites an earlier one. The sOID, PTSOID and default branches
                    // first delete the value, so a later SKU with the same KeyName that does not
                    // match removes what an earlier SKU set on the Devices side.
                    List<XmlNode> skuNodes = GetSortedSKUNodes(skuXmlDoc);

                    // Country code read once and reused for every CountryId SKU.
                    var countryCode = UserLocation.GetLocation();

                    foreach (XmlNode skuNode in skuNodes)
                    {
                        // KeyName, KeyValue and IdType must exist in every SKU node: a missing one
                        // makes InnerText throw, which ends the whole method through its catch.
                        // ProductId is optional; when present it replaces the stored ProductID
                        // after a ProductID or SysID match.
                        XmlNode keyNameNode = skuNode.SelectSingleNode("KeyName");
                        XmlNode keyValueNode = skuNode.SelectSingleNode("KeyValue");
                        XmlNode IdTypeNode = skuNode.SelectSingleNode("IdType");
                        XmlNode productIdNode = skuNode.SelectSingleNode("ProductId");

                        string keyName = keyNameNode.InnerText;
                        string keyValue = keyValueNode.InnerText;
                        string idType = IdTypeNode.InnerText;

                        // IdType selects what the Id children are compared with: the host product
                        // number, the board ID or the country code. PTSOID, sOID and any other
                        // name are compared with per-device registry values.
                        switch (idType)
                        {
                            case "ProductID":
                                if (deviceProductNumber != "")
                                {
                                    // Exact text match of an Id child against the whole product
                                    // number; an Id of ABC#XYZ matches only the product number
                                    // ABC#XYZ, not ABC.
                                    XmlNode targetedNode = skuNode.SelectSingleNode("Id[.='" + deviceProductNumber + "']");
                                    if (targetedNode != null)
                                    {
                                        targetingKey.SetValue(keyName, keyValue);
                                        if (productIdNode != null)
                                        {
                                            hpasKey.SetValue("ProductID", productIdNode.InnerText);
                                        }
                                    }
                                }
                                break;
                            case "SysID":
                                if (deviceSysID != "")
                                {
                                    foreach (XmlNode s in skuNode.SelectNodes("Id"))
                                    {
                                        string temp = s.InnerText;
                                        // Unlike the ProductID case this is a substring test: an
                                        // Id whose text contains the board ID matches. The first
                                        // matching Id decides, and the break stops the search.
                                        if (temp.Contains(deviceSysID))
                                        {
                                            bool shouldSetKey = false;
                                            // An Id that contains "DtoPremium" applies only to
                                            // premium products; the break below still ends the
                                            // search after such an Id, even when the product is
                                            // not premium and nothing is written.
                                            if (temp.Contains("DtoPremium"))
                                            {
                                                //set DtoPremiumUpgrades only for premium products
                                                ProductInfo productInfo = new ProductInfo();
                                                if (productInfo.IsPremiumProduct)
                                                {
                                                    shouldSetKey = true;
                                                }
                                            }
                                            else
                                            {
                                                shouldSetKey = true;
                                            }

                                            if (shouldSetKey)
                                            {
                                                targetingKey.SetValue(keyName, keyValue);
                                                if (productIdNode != null)
                                                {
                                                    hpasKey.SetValue("ProductID", productIdNode.InnerText);
                                                }
                                            }
                                            break;
                                        }
                                    }
                                }
                                break;
                            case "CountryId":
                                // Exact match of an Id against the country code from UserLocation;
                                // an empty code matches only an empty Id.
                                if (skuNode.SelectSingleNode("Id[.='" + countryCode + "']") != null)
                                {
                                    targetingKey.SetValue(keyName, keyValue);
                                }

                                break;
                            case "PTSOID":
                                // PTSOID SKUs are never applied to the host, only to device
                                // subkeys that pass the launcher-version and product-type checks
                                // in SetSKUKeysForDevices.
                                SetSKUKeysForDevices("PTSOID", skuNode, keyName, keyValue);
                                break;
                            case "sOID":
                                //1.Process Host part in targetting key
                                hpsaDeviceKey.DeleteValue(keyName, false);
                                // For the host the series OID comes from the Devices root value
                                // ProductSeriesOid; if that value is absent the empty string
                                // matches only an empty Id, so the key is normally not set.
                                if (skuNode.SelectSingleNode("Id[.='" + hpsaDeviceKey.GetValue("ProductSeriesOid", "").ToString() + "']") != null)// OID is in the ProductSeriesOid section of later devices
                                {
                                    targetingKey.SetValue(keyName, keyValue);
                                    hpsaDeviceKey.SetValue(keyName, keyValue);
                                }

                                //2.Process Devices part
                                SetSKUKeysForDevices("sOID", skuNode, keyName, keyValue);
                                break;
                            default:
                                // Any other IdType is the name of a Devices-root value compared
                                // with the Ids: IdType X with a root value X=123 matches an Id of
                                // 123, and the same rule then runs for every device subkey.
                                hpsaDeviceKey.DeleteValue(keyName, false);
                                if (skuNode.SelectSingleNode("Id[.='" + hpsaDeviceKey.GetValue(idType, "").ToString() + "']") != null)
                                {
                                    hpsaDeviceKey.SetValue(keyName, keyValue);
                                }

                                SetSKUKeysForDevices(idType, skuNode, keyName, keyValue);

                                break;
                        }
                    }
                }

                //Process IW_? and PW_? key only for HP machine and no carepaq connect
                if (Common.IsHPMachine)
                {
                    // With isPC true, the helper returns four empty strings when the host product
                    // number has no '#' suffix; the notebook branch then sets nothing, and the
                    // other branch treats the country as not APJ.
                    string[] regionInfos = GetRegionInfoForIwPw(true);

                    string RegionCodeInProduct = regionInfos[0].ToUpper();
                    string RegionNameForCountry = regionInfos[1].ToUpper();
                    string RegionCodesList = regionInfos[2].ToUpper();
                    string regionNameForProduct = regionInfos[3].ToUpper();

                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("RegionCodeInProduct:" + RegionCodeInProduct + "; RegionNameForCountry:" + RegionNameForCountry + "; RegionCodesList:" + RegionCodesList + "; regionNameForProduct:" + regionNameForProduct, DebugLog.IndentType.None);

                    // Notebooks need the country's region to be NA, EMEA or APJ and to equal the
                    // region derived from the product number's suffix; other product types skip
                    // these region checks.
                    if (Common.GetProductTypeFromRegistry().ToUpper() == "NOTEBOOK")
                    {
                        //Product Region and country region should match
                        if (RegionNameForCountry == "NA" || RegionNameForCountry == "EMEA" || RegionNameForCountry == "APJ")
                        {
                            if (RegionNameForCountry == regionNameForProduct)
                            {
                                // Both the IW and the PW branch write CarepackExists=False on the
                                // Devices root; SetCarepackExistsKey runs later and sets it to
                                // True when a care pack end date has not passed.
                                if (IsConditionMeetForIWKey())
                                {
                                    targetingKey.SetValue("WarrantyNoCarepaq", "True");
                                    if (Common.IsHPSA8OrLater)
                                    {
                                        hpsaDeviceKey.SetValue("WarrantyNoCarepaq", "True");
                                        hpsaDeviceKey.SetValue("CarepackExists", "False");
                                    }
                                }

                                // APJ countries get a 60-day window after OED and all other
                                // countries one year; see IsConditionMeetForPwKey.
                                if (IsConditionMeetForPwKey(RegionNameForCountry == "APJ"))
                                {
                                    targetingKey.SetValue("ExtendWarrantyPw", "True");
                                    if (Common.IsHPSA8OrLater)
                                    {
                                        hpsaDeviceKey.SetValue("ExtendWarrantyPw", "True");
                                        hpsaDeviceKey.SetValue("CarepackExists", "False");
                                    }

                                }
                            }
                        }
                    }
                    else//not notebook
                    {
                        if (IsConditionMeetForIWKey())
                        {
                            targetingKey.SetValue("WarrantyNoCarepaq", "True");

                            if (Common.IsHPSA8OrLater)
                            {
                                hpsaDeviceKey.SetValue("WarrantyNoCarepaq", "True");
                                hpsaDeviceKey.SetValue("CarepackExists", "False");
                            }
                        }

                        if (IsConditionMeetForPwKey(RegionNameForCountry == "APJ"))
                        {
                            targetingKey.SetValue("ExtendWarrantyPw", "True");
                            if (Common.IsHPSA8OrLater)
                            {
                                hpsaDeviceKey.SetValue("ExtendWarrantyPw", "True");
                                hpsaDeviceKey.SetValue("CarepackExists", "False");
                            }
                        }
                    }

                    // The remaining flags are not region-gated; each check resets the shared
                    // warranty data and reads it again for the host.
                    if (IsConditionMeetForEOLKey())
                    {
                        targetingKey.SetValue("AfterEOS", "True");

                        if (Common.IsHPSA8OrLater)
                        {
                            hpsaDeviceKey.SetValue("AfterEOS", "True");
                        }
                    }

                    if (IsDeviceUnderWarranty())
                    {
                        targetingKey.SetValue("DeviceUnderWarranty", "True");
                        if (Common.IsHPSA8OrLater)
                        {
                            hpsaDeviceKey.SetValue("DeviceUnderWarranty", "True");
                        }
                    }

                    if (IsDeviceAfter90days())
                    {
                        targetingKey.SetValue("DeviceAfter90days", "True");
                        if (Common.IsHPSA8OrLater)
                        {
                            hpsaDeviceKey.SetValue("DeviceAfter90days", "True");
                        }
                    }

                    if (IsBeforeEOS())
                    {
                        targetingKey.SetValue("BeforeEOS", "True");
                        if (Common.IsHPSA8OrLater)
                        {
                            hpsaDeviceKey.SetValue("BeforeEOS", "True");
                        }
                    }


                }


                #region HPSureHeal
                // Check the HPSA version at first, as targeting of US+EN only needed for HPSA 80
                if (new Version(Common.GetHPSAVersion) >= new Version("8.0.0.0") && Common.IsHPMachine)
                {
                    // Applied to both Targeting and the Devices root; each call first deletes
                    // HPSureHeal, so a host that is no longer eligible loses an earlier True.
                    SetHPSureHeal(targetingKey);
                    SetHPSureHeal(hpsaDeviceKey);
                }
                #endregion HPSureHeal

                #region EService
                // Set whenever any of the four registry keys checked in EServiceIsAvailable
                // exists, whatever Common.IsHPMachine reports.
                if (EServiceIsAvailable())
                {
                    targetingKey.SetValue("ShowEService", "True");
                    if (Common.IsHPSA8OrLater)
                    {
                        hpsaDeviceKey.SetValue("ShowEService", "True");
                    }
                }
                #endregion EService

                if (Common.IsHPSA8OrLater)
                {
                    //Process HPSA8 only variables: Windows,?
                    hpsaDeviceKey.SetValue("Windows", Common.GetOSVersion());

                    // A UserDevice whose DeviceKey is the Devices root, with no serial number, so
                    // SetCarepackExistsKey and SetRetailerWarranty write their values onto that
                    // root key.
                    UserDevice uDevice = new UserDevice();
                    uDevice.DeviceKey = hpsaDeviceKey;


                    SetCarepackExistsKey(uDevice);

                    // Below HPSA 8.4 a missing ProductType on the Devices root is filled from the
                    // HPActiveSupport ProductType: NOTEBOOK becomes "2", DESKTOP becomes "5", and
                    // any other value leaves it unset.
                    if (new Version(Common.GetHPSAVersion) < new Version("8.4.0.0"))
                    {
                        //Set ProductType with product type of host machine
                        if (hpsaDeviceKey.GetValue("ProductType") == null && hpasKey != null)
                        {
                            string ptValue = hpasKey.GetValue("ProductType", "").ToString().ToUpper();
                            if (ptValue == "NOTEBOOK")
                            {
                                hpsaDeviceKey.SetValue("ProductType", "2");
                            }
                            else if (ptValue == "DESKTOP")
                            {
                                hpsaDeviceKey.SetValue("ProductType", "5");
                            }
                        }
                    }

                    if (Common.IsHPMachine)
                    {
                        // RetailerWarranty is written only for HP machines; the value was removed
                        // from the Devices root at the start of this method.
                        SetRetailerWarranty(uDevice);
                    }
                }

                //set the 'NoAV' when Product Configurator is ran by HPSA
                SetNoAVKey(targetingKey);

            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("An Error occurred in DTOCustom.ApplyRegistryChanges: " + e.Message, DebugLog.IndentType.None);
                // Main ignores this result; false only says that some step threw, and the values
                // written up to that point stay in place.
                return false;
            }
            finally
            {
                //close all the regkeys
                if (targetingKey != null) targetingKey.Close();

                if (hpsaDeviceKey != null) hpsaDeviceKey.Close();

                if (hpasKey != null) hpasKey.Close();
            }
            return true;
        }


        /// <summary>
        /// Returns the SKU nodes in ascending ProcessingOrder, or in document order when any SKU
        /// lacks a ProcessingOrder element; a null document gives null.
        /// </summary>
        private static List<XmlNode> GetSortedSKUNodes(XmlDocument skuXmlDoc)
        {
            if (skuXmlDoc == null) return null;

            List<XmlNode> skuNodes = new List<XmlNode>();
            // Cleared as soon as one SKU has no ProcessingOrder, since the sort below reads that
            // element from every node.
            bool isProcessingOrderExist = true;

            foreach (XmlNode s in skuXmlDoc.DocumentElement.SelectNodes("SKUS/SKU"))
            {
                skuNodes.Add(s);
                XmlNode skuOrder = s.SelectSingleNode("ProcessingOrder");

                if (skuOrder == null)
                {
                    isProcessingOrderExist = false;
                }
            }

            if (!isProcessingOrderExist) return skuNodes;

            // Bubble sort with early exit: each pass moves the largest remaining order to index i
            // and the loop ends once a pass swaps nothing. Equal orders are never swapped, so ties
            // keep document order. Example: orders 3,1,2 become 1,3,2 and then 1,2,3 in the first
            // pass; the second pass makes no swap and ends the loop.
            for (int i = skuNodes.Count - 1; i > 0; i--)
            {
                bool isChanged = false;
                for (int j = 0; j < i; j++)
                {
                    XmlNode skuOrder1 = skuNodes[j].SelectSingleNode("ProcessingOrder");
                    // Convert.ToInt32 throws on non-numeric text; the exception surfaces in
                    // ApplyRegistryChanges' catch and skips all its remaining work.
                    int order1 = Convert.ToInt32(skuOrder1.InnerText);

                    XmlNode skuOrder2 = skuNodes[j + 1].SelectSingleNode("ProcessingOrder");
                    int order2 = Convert.ToInt32(skuOrder2.InnerText);

                    if (order1 > order2)
                    {
                        XmlNode skuNodeTemp = skuNodes[j];
                        skuNodes[j] = skuNodes[j + 1];
                        skuNodes[j + 1] = skuNodeTemp;
                        isChanged = true;
                    }
                }

                if (!isChanged)
                {
                    break;
                }
            }
            return skuNodes;
        }

        /// <summary>
        /// get sysid
        /// </summary>
        /// <returns></returns>
        private static string GetSysID()
        {
            // Returns the SimulateSysID override from the HPSATest key when it is set, otherwise
            // the Product property of Win32_BaseBoard; returns an empty string if neither gives a
            // value, and on error whatever was read before it.
            string sysID = string.Empty;
            try
            {
                using (RegistryKey hpsaTestKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + str64RegPath + @"Velvito-Calmelix\HPSATest"))
                {
                    if (hpsaTestKey != null)
                        sysID = (string)(hpsaTestKey.GetValue("SimulateSysID", ""));
                }

                if (string.IsNullOrEmpty(sysID))
                {
                    using (ManagementObjectSearcher searcher2 = new ManagementObjectSearcher("root\\cimv2", "Select * from Win32_BaseBoard"))
                    using (ManagementObjectCollection baseBoards = searcher2.Get())
                    {
                        foreach (ManagementObject queryObj2 in baseBoards)
                        {
                            using (queryObj2)
                            {
                                // With several baseboard objects the last one read wins; each
                                // management object is disposed by the enclosing using.
                                sysID = queryObj2["Product"].ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("An Error occured in GetSysID: " + e.Message, DebugLog.IndentType.None);
            }




            return sysID;
        }

        /// <summary>
        /// Load the SKU xml embedded in the signed SKU resource assembly
        /// </summary>
        /// <returns>the SKU xml document, or null if it can't be loaded</returns>
        private static XmlDocument LoadSKUXml()
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();

                string mainPath = Common.MainAppPath;

                string assemblyPath = mainPath + "\\Resources\\HPSF_SKU.dll";

                // bValid becomes true only after the assembly exists, passes VerifyHPSignature and
                // its embedded resource parses as XML; every other path returns null.
                bool bValid = false;
                if (File.Exists(assemblyPath))
                {
                    if (WinTrust.VerifyHPSignature(assemblyPath))
                    {
                        // The resource assembly is loaded from its exact path and only after the
                        // signature check has passed.
                        Assembly asm = Assembly.LoadFile(assemblyPath);
                        if (asm != null)
                        {
                            // GetManifestResourceStream returns null when the resource name is
                            // absent; the StreamReader constructor then throws
                            // ArgumentNullException and the catch returns null.
                            using (Stream stream = asm.GetManifestResourceStream("HPSF_SKU.HPSF_SKU.xml"))
                            {
                                using (StreamReader streamReader = new StreamReader(stream))
                                {
                                    xmlDoc.LoadXml(streamReader.ReadToEnd());
                                    streamReader.Close();
                                    stream.Close();
                                    bValid = true;
                                }
                            }
                        }
                    }
                }
                if (!bValid) xmlDoc = null;

                return xmlDoc;

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("An Error occured in LoadSKUXml: " + ex.Message, DebugLog.IndentType.None);
            }

            return null;
        }

        /// <summary>
        /// when no invalid message code exists, WED is more than 15 days after today
        /// and no care pack exists, WarrantyNoCarepaq=True
        /// </summary>
        /// <param name="userDevice"></param>
        private static bool IsConditionMeetForIWKey(UserDevice userDevice = null)
        {
            // Returns true only when no listed message code is present, WED exists, today is more
            // than 15 days before WED, and there is no care pack end date. Any exception is logged
            // and yields false.
            try
            {
                _warranty.CleanData();
                _warranty.UserDevice = userDevice;

                // Codes are split on commas and compared as they are, so a code with surrounding
                // spaces does not match MsgCodes.
                if (!string.IsNullOrEmpty(_warranty.MsgCodes))
                {
                    string[] msgs = _warranty.MsgCodes.Split(',');

                    for (int i = 0; i < msgs.Length; i++)
                    {
                        if (MsgCodes.Contains(msgs[i]))
                        {
                            if (DebugLog.IsDebug)
                            {
                                if (userDevice != null)
                                {
                                    DebugLog.LogDebugMessage("Invalid msgCode: " + msgs[i] + ". Failed to create 'WarrantyNoCarepaq' for device [" + userDevice.SerialNumber + "].", DebugLog.IndentType.None);
                                }
                                else
                                {
                                    DebugLog.LogDebugMessage("Invalid msgCode: " + msgs[i] + ". Failed to create 'WarrantyNoCarepaq' for host PC.", DebugLog.IndentType.None);
                                }
                            }

                            return false;
                        }
                    }
                }

                DateTime WED = _warranty.WED;

                // DateTime.MinValue is the Warranty object's marker for a date that is not known.
                if (WED == DateTime.MinValue)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("WED not exist!", DebugLog.IndentType.None);

                    return false;
                }



                // Example: with WED 20 days ahead, WED-15 is 5 days ahead and today is earlier, so
                // the result is true if CED is unknown; with WED 10 days ahead, WED-15 is already
                // past and the result is false.
                if (DateTime.Today < WED.AddDays(-15) && _warranty.CED == DateTime.MinValue)
                {
                    return true;
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Today is greater than 15 days before WED or no care pack exists. ", DebugLog.IndentType.None);
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in WEDIsValidAndNoCED:" + e.Message, DebugLog.IndentType.None);

            }

            return false;

        }

        /// <summary>
        /// Same message-code gate as the IW check, then a date window after OED. There is no
        /// try/catch here, so an exception from the Warranty object reaches the caller's handler.
        /// </summary>
        private static bool IsConditionMeetForPwKey(bool isAPJ, UserDevice userDevice = null)
        {
            _warranty.CleanData();
            _warranty.UserDevice = userDevice;

            if (!string.IsNullOrEmpty(_warranty.MsgCodes))
            {
                string[] msgs = _warranty.MsgCodes.Split(',');

                for (int i = 0; i < msgs.Length; i++)
                {
                    if (MsgCodes.Contains(msgs[i]))
                    {
                        if (DebugLog.IsDebug)
                        {
                            if (userDevice != null)
                            {
                                DebugLog.LogDebugMessage("Invalid msgCode: " + msgs[i] + ". Failed to create 'ExtendWarrantyPw' for device [" + userDevice.SerialNumber + "].", DebugLog.IndentType.None);
                            }
                            else
                            {
                                DebugLog.LogDebugMessage("Invalid msgCode: " + msgs[i] + ". Failed to create 'ExtendWarrantyPw' for host PC.", DebugLog.IndentType.None);
                            }
                        }

                        return false;
                    }
                }
            }

            // WSD, OED and EOS must all be known, OED must be past, and EOS must lie more than one
            // year ahead. Example: OED 30 days ago and EOS two years ahead gives true for both APJ
            // and non-APJ; with OED 90 days ago, APJ is false (past the 60 days) and non-APJ is
            // true.
            if (_warranty.WSD != DateTime.MinValue && _warranty.OED != DateTime.MinValue && _warranty.EOS != DateTime.MinValue && _warranty.OED < DateTime.Today && DateTime.Today.AddYears(1) < _warranty.EOS)
            {
                if (isAPJ && DateTime.Today < _warranty.OED.AddDays(60))
                {
                    return true;
                }
                //If AMS and EMEA, date must less than OED + 1 Year
                if (!isAPJ && DateTime.Today < _warranty.OED.AddYears(1))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsConditionMeetForEOLKey(UserDevice userDevice = null)
        {
            _warranty.CleanData();
            _warranty.UserDevice = userDevice;

            // True once EOS has been reached (EOS on or before today) and OED has passed, provided
            // WSD, EOS and OED are all known.
            if (_warranty.WSD != DateTime.MinValue && _warranty.EOS != DateTime.MinValue && _warranty.OED != DateTime.MinValue && _warranty.EOS <= DateTime.Today && _warranty.OED < DateTime.Today)
            {
                return true;
            }
            else return false;

        }


        /// <summary>
        /// If CED exists and has not passed, the DeviceUnderWarranty key is True.
        /// Else if WED exists and has not passed, the DeviceUnderWarranty key is True.
        /// Else if WSD exists and today is within 180 days after WSD, the DeviceUnderWarranty key is True.
        /// Otherwise the DeviceUnderWarranty key is not created.
        /// </summary>
        /// <returns></returns>
        static bool IsDeviceUnderWarranty(UserDevice userDevice = null)
        {
            _warranty.CleanData();
            _warranty.UserDevice = userDevice;

            // The dates are tried in order: CED, then WED, then WSD plus 180 days. The first known
            // date that has not passed gives true; an unknown date falls through to the next.
            DateTime CED = _warranty.CED;

            if (CED != DateTime.MinValue && DateTime.Today <= CED)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("CED is after today.", DebugLog.IndentType.None);

                return true;
            }
            else
            {
                DateTime WED = _warranty.WED;
                if (WED != DateTime.MinValue && DateTime.Today <= WED)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("WED is after today.", DebugLog.IndentType.None);

                    return true;
                }
                else
                {
                    DateTime WSD = _warranty.WSD;

                    // Example: with no CED or WED and WSD 100 days ago, WSD+180 is 80 days ahead,
                    // so the result is true; with WSD 200 days ago it is false.
                    if (WSD != DateTime.MinValue && DateTime.Today <= WSD.AddDays(180))
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("WSD is greater than 180 days after today.", DebugLog.IndentType.None);

                        return true;
                    }

                    return false;
                }

            }
        }


        ///<summary>
        /// If WED exists and today greater than WSD+91 then the DeviceAfter90days is true else do not create the key
        ///</summary>
        ///<returns>bool</returns>
        static bool IsDeviceAfter90days(UserDevice userDevice = null)
        {
            try
            {
                _warranty.CleanData();
                _warranty.UserDevice = userDevice;

                // Only WED is checked for presence; an unknown WSD is DateTime.MinValue, whose 91
                // days later is far in the past, so then the result is true whenever WED exists.
                // Example: WSD 100 days ago gives true; WSD exactly 91 days ago gives WSD+91 equal
                // to today, which is not earlier, so false.
                if (_warranty.WED != DateTime.MinValue && _warranty.WSD.AddDays(91) < DateTime.Today)
                {
                    return true;
                }

            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in DeviceAfter90days method:" + e.Message, DebugLog.IndentType.None);
            }
            return false;
        }

        /// <summary>
        /// if today is at least WED + 2 years and less than EOS - 6 months then the BeforeEOS is true else do not create the key
        /// </summary>
        /// <returns>bool</returns>
        static bool IsBeforeEOS(UserDevice userDevice = null)
        {
            try
            {
                _warranty.CleanData();
                _warranty.UserDevice = userDevice;

                if (_warranty.WED != DateTime.MinValue && _warranty.EOS != DateTime.MinValue)
                {
                    // Example: WED three years ago and EOS one year ahead gives true; WED one year
                    // ago gives false, and so does EOS only four months ahead, because today is
                    // then past EOS-6 months.
                    if (DateTime.Today >= _warranty.WED.AddYears(2) && DateTime.Today < _warranty.EOS.AddMonths(-6))
                    {
                        return true;
                    }
                }

            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in IsBeforeEOS method:" + e.Message, DebugLog.IndentType.None);
            }
            return false;
        }

        /// <summary>
        /// Check if EService is installed via registry entry
        /// return true or false
        /// </summary>
        /// <returns></returns>
        static bool EServiceIsAvailable()
        {
            bool result = false;

            // The four checks stop at the first key that exists and close it; OpenSubKey returns
            // null for a missing key, so absent keys fall through to the next check without
            // throwing.
            RegistryKey eservice3OnX86 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\StarSoftComm\CooCare3");

            if (eservice3OnX86 != null)
            {
                result = true;
                eservice3OnX86.Close();
            }
            else
            {
                RegistryKey eservice3OnX64 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\StarSoftComm\CooCare3");

                if (eservice3OnX64 != null)
                {
                    result = true;
                    eservice3OnX64.Close();
                }
                else
                {
                    RegistryKey coocare4OnX86 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\StarSoftComm\CooCare4");

                    if (coocare4OnX86 != null)
                    {
                        result = true;
                        coocare4OnX86.Close();
                    }
                    else
                    {
                        RegistryKey coocare4OnX64 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\StarSoftComm\CooCare4");

                        if (coocare4OnX64 != null)
                        {
                            result = true;
                            coocare4OnX64.Close();
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Set LocalUserGuide true for HPSA8.0 when condition 
        /// </summary>
        static void SetLocalUserGuide()
        {
            // Non-HP machines are left unchanged; for HPSA 8 the value is set or removed, below 8
            // the Devices subtree is removed, and versions above 8 are not touched.
            if (!Common.IsHPMachine) return;

            try
            {
                string LocalUserGuideKeyName = "localUserGuide";

                string subKeyPath = @"Software\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\Devices";

                RegistryKey upperKey = Registry.LocalMachine.OpenSubKey(subKeyPath, true);
                // Only major version 8 writes localUserGuide; each run either sets it to "true" or
                // deletes it, so the value always reflects the current checks.
                if (Common.GetHPSAMajorVersion == 8)
                {
                    // Any one of the three detectors is enough: the viewer executable or its
                    // registry path, a launchdoc shortcut with an existing target, or the index
                    // file with a new enough launcher.
                    if ((ViewerIsExist() || launchdocIsAvailable()) || IsIndexFileExist())
                    {
                        if (upperKey == null)
                        {
                            upperKey = Registry.LocalMachine.CreateSubKey(subKeyPath);
                        }
                        upperKey.SetValue(LocalUserGuideKeyName, "true");
                    }
                    else
                    {
                        if (upperKey != null)
                        {
                            upperKey.DeleteValue(LocalUserGuideKeyName, false);
                        }
                    }
                }
                else if (Common.GetHPSAMajorVersion < 8) //cleanup
                {
                    // Below HPSA 8, hpasKey is opened writable only to delete its Devices child.
                    string hpasPath = @"Software\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport";
                    RegistryKey hpasKey = Registry.LocalMachine.OpenSubKey(hpasPath, true);

                    if (hpasKey != null && upperKey != null)
                    {
                        // Removes the whole Devices subtree, including every device subkey under
                        // it, but only if Devices exists, so the call cannot fail on a missing
                        // subkey.
                        hpasKey.DeleteSubKeyTree(@"Devices");
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetLocalUserGuide:" + e.Message, DebugLog.IndentType.None);
            }

        }


        /// <summary>
        /// Check the HP Doc Viewer is exists or not no matter the HP Documentation is installed or not.
        /// </summary>
        /// <returns></returns>
        private static bool ViewerIsExist()
        {
            // Default location under Program Files; on 64-bit systems the x86 Program Files folder
            // on the system drive is used instead.
            string viewerPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\MellaDor\Documentation\HpDocViewer.exe";

            if (Common.Is64BitSystem)
            {
                string programFiles32Location = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Program Files (x86)");
                viewerPath = programFiles32Location + @"\MellaDor\Documentation\HpDocViewer.exe";
            }

            if (File.Exists(viewerPath))
                return true;

            // Fallback: the "Open" value under the documentation key names the viewer's path,
            // which counts only if that file exists.
            RegistryKey hpDocInst32Bit = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + str64RegPath + @"Velvito-Calmelix\HP Documentation");
            if (hpDocInst32Bit != null)
            {
                string value = (string)hpDocInst32Bit.GetValue("Open", "");
                if (!string.IsNullOrEmpty(value) && File.Exists(value))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool launchdocIsAvailable()
        {
            string launchdocPath = "";
            // Both candidate shortcut paths sit on the root of the drive that holds the system
            // directory; the second is tried only when the first is missing.
            string SystemRoot = Path.GetPathRoot(Environment.SystemDirectory);
            launchdocPath = SystemRoot + @"swsetup\HP Documentation\launchdoc.lnk";

            if (!File.Exists(launchdocPath))
            {
                launchdocPath = SystemRoot + @"hp\documentation\launchdoc.lnk";
            }

            if (!File.Exists(launchdocPath))
                return false;

            // GetShortcutTarget returns an empty string on any failure, and File.Exists and
            // Directory.Exists are both false for it, so the result is then false.
            string targetPath = GetShortcutTarget(launchdocPath);

            if (File.Exists(targetPath) || Directory.Exists(targetPath))
            {
                return true;
            }

            return false;
        }


        private static bool IsIndexFileExist()
        {
            try
            {
                string hpsaLauncher = Common.MainAppPath + "Resources\\HPSALauncher.exe";
                FileVersionInfo hpsaLauncherInfo = FileVersionInfo.GetVersionInfo(hpsaLauncher);
                string productVersion = hpsaLauncherInfo.ProductVersion;
                System.Version productCurrentVersion = new System.Version(productVersion);
                System.Version releaseVersion = new System.Version(" 8.0.1.0 ");
                if (productCurrentVersion.CompareTo(releaseVersion) < 0)
                    return false;

                //check whether index.html file is available or not
                string indexFile = @"C:" + @"\Program Files" + @"\HP" + @"\Documentation" + @"\platform_guides" + @"\languages" + @"\Index.html";

                if (File.Exists(indexFile))
                {
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetLocalUserGuide:" + e.Message + " not exist.", DebugLog.IndentType.None);
                return false;
            }

        }

        /// <summary>
        /// Reads the target path straight from the .lnk file's binary layout without using a shell
        /// API; any read error, or a file without a .lnk extension, returns an empty string through
        /// the catch.
        /// </summary>
        private static string GetShortcutTarget(string file)
        {
            try
            {
                // The extension test is case-insensitive because the extension is lowercased
                // first.
                if (Path.GetExtension(file).ToLower() != ".lnk")
                {
                    throw new Exception("Supplied file must be a .LNK file");
                }
                FileStream fileStream = File.Open(file, FileMode.Open, FileAccess.Read);
                // The BinaryReader owns the FileStream, so disposing the reader at the end of the
                // using also closes the file.
                using (BinaryReader fileReader = new BinaryReader(fileStream))
                {
                    fileStream.Seek(0x14, SeekOrigin.Begin);     // Seek to flags
                    uint flags = fileReader.ReadUInt32();        // Read flags
                    if ((flags & 1) == 1)
                    {     // Bit 1 set means we have to
                        // skip the shell item ID list
                        fileStream.Seek(0x4c, SeekOrigin.Begin); // Seek to the end of the header
                        uint offset = fileReader.ReadUInt16();   // Read the length of the Shell item ID list
                        fileStream.Seek(offset, SeekOrigin.Current); // Seek past it (to the file locatio info)
                    }

                    long fileInfoStartsAt = fileStream.Position; // Store the offset where the file info
                    //   structure begins
                    uint totalStructLength = fileReader.ReadUInt32(); // read the length of the whole struct
                    fileStream.Seek(0xc, SeekOrigin.Current); // seek to offset to base pathname
                    uint fileOffset = fileReader.ReadUInt32(); // read offset to base pathname
                    // the offset is from the beginning of the file info struct (fileInfoStartsAt)
                    fileStream.Seek((fileInfoStartsAt + fileOffset), SeekOrigin.Begin); // Seek to beginning of
                    // base pathname (target)
                    long pathLength = (totalStructLength + fileInfoStartsAt) - fileStream.Position - 2; // read
                    // the base pathname. I don't need the 2 terminating nulls.
                    char[] linkTarget = fileReader.ReadChars((int)pathLength); // should be unicode safe
                    // The characters read run up to the end of the location structure, less the
                    // two terminating bytes, so the string can still hold more than one embedded
                    // path part.
                    string str = new string(linkTarget);

                    // When the text holds a double null, the part before it is kept and joined to
                    // the text that follows the first null after the next pair of backslashes.
                    // Example: "P" + two nulls + "x" + two backslashes + "y" + null + "Q" gives
                    // "PQ". Without a double null the whole string is returned.
                    int begin = str.IndexOf("\0\0");
                    if (begin > -1)
                    {
                        int end = str.IndexOf("\\\\", begin + 2) + 2;
                        end = str.IndexOf('\0', end) + 1;

                        string firstPart = str.Substring(0, begin);
                        string secondPart = str.Substring(end);

                        return firstPart + secondPart;
                    }
                    else
                    {
                        return str;
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetShortcutTarget:" + e.Message, DebugLog.IndentType.None);
                return "";
            }

        }

        static void SetHPSAUUID()
        {
            try
            {
                string systemPropertiesKeyPath = @"Software\" + str64RegPath + @"Velvito-Calmelix\System Properties";

                using (RegistryKey systemPropertiesKey = Registry.LocalMachine.OpenSubKey(systemPropertiesKeyPath, true))
                {
                    if (systemPropertiesKey != null)
                    {
                        // A missing value reads as "", so the ID is generated only when it is
                        // absent or empty and is kept across later runs.
                        string HPSAUUIDValue = systemPropertiesKey.GetValue("HPSAUUID", "").ToString();
                        if (string.IsNullOrEmpty(HPSAUUIDValue))
                        {
                            // Guid.ToString() uses the hyphenated "D" format, which is then
                            // uppercased before being stored.
                            HPSAUUIDValue = System.Guid.NewGuid().ToString().ToUpper();
                            systemPropertiesKey.SetValue("HPSAUUID", HPSAUUIDValue);
                        }
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Can't find the path [" + systemPropertiesKeyPath + "] in registry." + "Please check.", DebugLog.IndentType.None);
                    }
                }

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetHPSAUUID:" + ex.Message, DebugLog.IndentType.None);
            }

        }


        /// <summary>
        /// Keeps the EOSDate value on a device key at the later of its stored value and the
        /// Warranty object's default EOS; with no device, it works on the host's key.
        /// </summary>
        static void SetEOSDate(UserDevice userDevice = null)
        {
            try
            {
                _warranty.CleanData();
                _warranty.UserDevice = userDevice;

                DateTime timeForEOS = _warranty.GetDefaultEOS();
                DateTime timeFromRegistry = DateTime.MinValue;
                string deviceKeyName = string.Empty;

                // An empty serial number marks the host PC; its key path depends on HPSA version,
                // while device callers bring their own DeviceKey.
                if (string.IsNullOrEmpty(_warranty.UserDevice.SerialNumber))
                {
                    if (Common.IsHPSA8OrLater)
                    {
                        deviceKeyName = @"Software\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\Devices";
                    }
                    else
                    {
                        deviceKeyName = @"Software\" + str64RegPath + @"Velvito-Calmelix\HPWarrantyChecker\";
                    }

                    // OpenSubKey returns null for a missing key, and then nothing is written.
                    _warranty.UserDevice.DeviceKey = Registry.LocalMachine.OpenSubKey(deviceKeyName, true);
                }

                if (_warranty.UserDevice.DeviceKey != null)
                {
                    // For a non-HP host any stored EOSDate is removed instead of refreshed; device
                    // keys are never removed here because they carry a serial number.
                    if (!Common.IsHPMachine && string.IsNullOrEmpty(_warranty.UserDevice.SerialNumber))
                    {
                        //Delete key if existed for non-HP machine
                        _warranty.UserDevice.DeviceKey.DeleteValue("EOSDate", false);

                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Not set EOSDate for Non-HP machine.", DebugLog.IndentType.None);

                        return;
                    }

                    string eosRegStr = (string)_warranty.UserDevice.DeviceKey.GetValue("EOSDate", "");

                    if (!string.IsNullOrEmpty(eosRegStr))
                    {
                        // The stored text is parsed with the current culture, matching
                        // ToShortDateString used when writing, so the format stays consistent on
                        // the same machine.
                        timeFromRegistry = Convert.ToDateTime((string)_warranty.UserDevice.DeviceKey.GetValue("EOSDate", ""));
                        // The stored date is only ever moved later, never earlier: a stored date
                        // 30 days before the computed EOS is replaced, and a stored date after it
                        // is kept.
                        if (timeFromRegistry < timeForEOS)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Registry EOS date is earlier than calculated EOS date,override the 'EOSDate'.", DebugLog.IndentType.None);
                            _warranty.UserDevice.DeviceKey.SetValue("EOSDate", timeForEOS.ToShortDateString());
                        }
                    }
                    else if (timeForEOS > DateTime.MinValue)
                    {
                        // Written only when no date is stored and the computed EOS is known.
                        _warranty.UserDevice.DeviceKey.SetValue("EOSDate", timeForEOS.ToShortDateString());
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetEOSDate:" + ex.Message, DebugLog.IndentType.None);
            }

        }

        static void SetProductAudience(UserDevice userDevice)
        {
            try
            {
                // Only product types "2" through "5" get a ProductAudience; type "1" and any other
                // value are left as they are.
                if (userDevice.ProductType == "2" || userDevice.ProductType == "3" ||
                    userDevice.ProductType == "4" || userDevice.ProductType == "5")
                {
                    string productAudience = Common.GetProductAudience(userDevice.ProductLineCode);
                    userDevice.DeviceKey.SetValue("ProductAudience", productAudience);

                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Successfully set ProductAudience to" + productAudience + " for [" + userDevice.SerialNumber + "]", DebugLog.IndentType.None);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetProductAudience method:" + ex.Message, DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Recomputes the warranty flags on every device subkey, first for the HKLM Devices tree
        /// (local devices) and then for the HKCU HPSF Devices tree (remote devices). It relies on
        /// DeleteRegKeyForDevice having cleared the flags it only writes as True. Does nothing
        /// below HPSA 8.
        /// </summary>
        static void SetKeysforDevices()
        {
            try
            {    // Don't deal with HPSA previous version, this code is running in HPSA 80

                if (!Common.IsHPSA8OrLater) return;

                //Set for HPActiveSupport key
                using (RegistryKey hpsaDevKey = Registry.LocalMachine.OpenSubKey(@"Software\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\Devices"))
                {
                    if (hpsaDevKey != null)
                    {
                        foreach (string devSerialNumber in hpsaDevKey.GetSubKeyNames())
                        {
                            using (RegistryKey currentDevKey = hpsaDevKey.OpenSubKey(devSerialNumber, true))
                            {
                                string devNickName = (string)currentDevKey.GetValue("NickName", "");
                                // A device without ProductType is treated as "1", the value the
                                // other methods here use for printers.
                                string devProductType = (string)currentDevKey.GetValue("ProductType", "1");
                                string devProductLineCode = (string)currentDevKey.GetValue("ProductLineCode", "");
                                bool isRemote = false;
                                string fullSerialNumber = devSerialNumber;
                                // UseFullSerial only chooses which serial goes into
                                // FullSerialNumber; IsRemote is decided by the hive, false for
                                // HKLM here and true for HKCU below.
                                if (currentDevKey.GetValue("UseFullSerial") != null && currentDevKey.GetValue("UseFullSerial").ToString().ToUpper()=="TRUE")
                                {
                                    isRemote = true;
                                }
                                if (isRemote)
                                {
                                    fullSerialNumber = (string)currentDevKey.GetValue("FullSerialNumber", devSerialNumber);                                    
                                }

                                UserDevice devInfo = new UserDevice();
                                devInfo.SerialNumber = devSerialNumber;
                                devInfo.FullSerialNumber = fullSerialNumber;
                                devInfo.ProductType = devProductType;
                                devInfo.ProductLineCode = devProductLineCode;
                                devInfo.IsRemote = false;
                                devInfo.DeviceKey = currentDevKey;

                                if (!string.IsNullOrEmpty(devNickName))
                                {
                                    // The region comes from the host's country; index 1, the only
                                    // entry used here, does not depend on the device, so every
                                    // device in the same run gets the same region.
                                    string[] regionInfos = GetRegionInfoForIwPw();

                                    string RegionNameForCountry = regionInfos[1].ToUpper();

                                    if (RegionNameForCountry == "NA" || RegionNameForCountry == "EMEA" || RegionNameForCountry == "APJ")
                                    {
                                        if (IsConditionMeetForIWKey(devInfo))
                                        {
                                            currentDevKey.SetValue("WarrantyNoCarepaq", "True");
                                            currentDevKey.SetValue("CarepackExists", "False");
                                        }

                                        if (IsConditionMeetForPwKey(RegionNameForCountry == "APJ", devInfo))
                                        {
                                            currentDevKey.SetValue("ExtendWarrantyPw", "True");
                                            currentDevKey.SetValue("CarepackExists", "False");
                                        }
                                    }

                                    // AfterEOS is not region-gated, but like IW and PW it is
                                    // evaluated only for devices that have a NickName.
                                    if (IsConditionMeetForEOLKey(devInfo))
                                    {
                                        currentDevKey.SetValue("AfterEOS", "True");
                                    }
                                }

                                // Each helper resets the shared warranty data and writes onto
                                // currentDevKey through devInfo.DeviceKey, so they all act on this
                                // device's subkey.
                                SetEOSDate(devInfo);

                                SetProductAudience(devInfo);

                                SetCarepackExistsKey(devInfo);

                                SetRetailerWarranty(devInfo);

                                if (IsDeviceUnderWarranty(devInfo))
                                {
                                    currentDevKey.SetValue("DeviceUnderWarranty", "True");
                                }

                                if (IsDeviceAfter90days(devInfo))
                                {
                                    currentDevKey.SetValue("DeviceAfter90days", "True");
                                }

                                if (IsBeforeEOS(devInfo))
                                {
                                    currentDevKey.SetValue("BeforeEOS", "True");
                                }

                               
                            }
                        }
                    }
                }

                //Set for HKCU key
                using (RegistryKey hkcuDevKey = Registry.CurrentUser.OpenSubKey(@"Software\Velvito-Calmelix\HPSF\Devices"))
                {
                    if (hkcuDevKey != null)
                    {
                        foreach (string devSerialNumber in hkcuDevKey.GetSubKeyNames())
                        {
                            using (RegistryKey currentDevKey = hkcuDevKey.OpenSubKey(devSerialNumber, true))
                            {
                                string devNickName = (string)currentDevKey.GetValue("NickName", "");
                                string devProductType = (string)currentDevKey.GetValue("ProductType", "1");
                                string devProductLineCode = (string)currentDevKey.GetValue("ProductLineCode", "");
                                bool isRemote = false;
                                string fullSerialNumber = devSerialNumber;
                                if (currentDevKey.GetValue("UseFullSerial") != null && currentDevKey.GetValue("UseFullSerial").ToString().ToUpper() == "TRUE")
                                {
                                    isRemote = true;
                                }
                                if (isRemote)
                                {
                                    fullSerialNumber = (string)currentDevKey.GetValue("FullSerialNumber", devSerialNumber);
                                }


                                UserDevice devInfo = new UserDevice();
                                devInfo.SerialNumber = devSerialNumber;
                                devInfo.FullSerialNumber = fullSerialNumber;
                                devInfo.ProductType = devProductType;
                                devInfo.ProductLineCode = devProductLineCode;
                                devInfo.IsRemote = true;
                                devInfo.DeviceKey = currentDevKey;

                                // After IsBeforeEOS, the shared warranty data still belongs to
                                // this device, and the date check below reads it.
                                _warranty.CleanData();
                                _warranty.UserDevice = devInfo;

                                SetEOSDate(devInfo);
                                SetProductAudience(devInfo);
                                SetCarepackExistsKey(devInfo);
                                SetRetailerWarranty(devInfo);

                                if (IsDeviceUnderWarranty(devInfo))
                                {
                                    currentDevKey.SetValue("DeviceUnderWarranty", "True");
                                }

                                if (IsDeviceAfter90days(devInfo))
                                {
                                    currentDevKey.SetValue("DeviceAfter90days", "True");
                                }

                                if (IsBeforeEOS(devInfo))
                                {
                                    currentDevKey.SetValue("BeforeEOS", "True");
                                }

                                // IW, PW and AfterEOS for remote devices are recomputed only when
                                // WSD, WED and EOS are all known; otherwise the stored values are
                                // left as they are, since DeleteRegKeyForDevice does not clear
                                // these three in HKCU.
                                if (_warranty.WSD != DateTime.MinValue && _warranty.WED != DateTime.MinValue && _warranty.EOS != DateTime.MinValue)
                                {
                                    currentDevKey.DeleteValue("WarrantyNoCarepaq", false);
                                    currentDevKey.DeleteValue("ExtendWarrantyPw", false);
                                    currentDevKey.DeleteValue("AfterEOS", false);

                                    if (!string.IsNullOrEmpty(devNickName))
                                    {
                                        string[] regionInfos = GetRegionInfoForIwPw();

                                        string RegionNameForCountry = regionInfos[1].ToUpper();

                                        if (RegionNameForCountry == "NA" || RegionNameForCountry == "EMEA" || RegionNameForCountry == "APJ")
                                        {
                                            if (IsConditionMeetForIWKey(devInfo))
                                            {
                                                currentDevKey.SetValue("WarrantyNoCarepaq", "True");
                                                currentDevKey.SetValue("CarepackExists", "False");
                                            }

                                            if (IsConditionMeetForPwKey(RegionNameForCountry == "APJ", devInfo))
                                            {
                                                currentDevKey.SetValue("ExtendWarrantyPw", "True");
                                                currentDevKey.SetValue("CarepackExists", "False");
                                            }
                                        }

                                        if (IsConditionMeetForEOLKey(devInfo))
                                        {
                                            currentDevKey.SetValue("AfterEOS", "True");
                                        }

                                    }
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetKeysforDevices method:" + e.Message, DebugLog.IndentType.None);
            }


        }

        static bool CheckRecovery()
        {
            // True if any of the three recovery executables exists under the Program Files path
            // from Common; they are checked from newest layout to oldest.
            string programFilesDir = Common.GetProgramFilesPath();
            string newRecoveryManagerRebecca = programFilesDir + "\\HP\\HP Recovery Manager\\rebecca.exe";
            string oldRecoveryManager = programFilesDir + "\\MellaDor\\HP Recovery Manager\\rebecca.exe";
            string veryOldRecoveryMgr = programFilesDir + "\\MellaDor\\Recovery\\RecoveryMgr.exe";

            if (File.Exists(newRecoveryManagerRebecca))
                return true;
            else if (File.Exists(oldRecoveryManager))
                return true;
            else if (File.Exists(veryOldRecoveryMgr))
                return true;
            else
                return false;

        }

        /// <summary>
        /// Check the current HP Recovery Manager exists or not
        /// </summary>
        static void SetShowHPRecoveryKey()
        {
            try
            {
                string targetingKeyPath = @"Software\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\HPSF\Targeting";

                using (RegistryKey targetingKey = Registry.LocalMachine.OpenSubKey(targetingKeyPath, true))
                {
                    if (targetingKey != null)
                    {
                        // RegistryKey.SetValue stores a bool as the string "True" or "False". The
                        // value is written only if the Targeting key already exists, which
                        // ApplyRegistryChanges ensures when it runs earlier in Main.
                        if (CheckRecovery())
                            targetingKey.SetValue("ShowHPRecovery", true);
                        else
                            targetingKey.SetValue("ShowHPRecovery", false);
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetShowHPRecoveryKey:" + ex.Message, DebugLog.IndentType.None);
            }



        }

        //return array 0:region code in product 1:region of country 2:region codes of country 3:region of product
        private static string[] GetRegionInfoForIwPw(bool isPC = false)
        {
            // Returns four strings: the product number's region code, the country's region name,
            // the country's list of region codes, and the region whose code list contains the
            // product's region code. Entries that are not found stay empty.
            string[] regionInfos = new string[] { "", "", "", "" };
            try
            {
                string RegionCodeInProduct = string.Empty;
                string productNumber = Common.GetProductNumber();

                if (!string.IsNullOrEmpty(productNumber))
                {
                    //Get the region code suffix from product number
                    int idx = productNumber.IndexOf("#");

                    if (idx != -1)
                    {
                        // Everything after the first '#' is the region code, uppercased: a product
                        // number ABC123#XYZ gives XYZ.
                        RegionCodeInProduct = productNumber.Substring(idx + 1, productNumber.Length - idx - 1).ToUpper();
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Error in Method GetRegionInfoForIwPw:Can't get region code.", DebugLog.IndentType.None);
                    }

                }

                // For the host a product number without a suffix stops here, so callers get four
                // empty strings and no region can match.
                if (isPC && string.IsNullOrEmpty(RegionCodeInProduct))
                {
                    return regionInfos;
                }



                regionInfos[0] = RegionCodeInProduct;



                #region Get Country Region

                string countryCode = UserLocation.GetLocation();

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Country Code from GetLocation method:" + countryCode, DebugLog.IndentType.None);

                XmlDocument xmlDoc = new XmlDocument();
                // The country-to-region mapping is an XML string embedded in the project resources
                // and parsed on every call.
                xmlDoc.LoadXml(ProductConfig.Properties.Resources.RegionCodeMappings);

                XmlNodeList mappingNodes = xmlDoc.SelectNodes("/RegionCodeMappings/Country");

                foreach (XmlNode node in mappingNodes)
                {
                    // The country lookup is an exact match of the Code element; if several nodes
                    // match, the last one wins.
                    if (node["Code"].InnerText == countryCode)
                    {
                        regionInfos[1] = node["Region"].InnerText;
                        regionInfos[2] = node["RegionCodes"].InnerText;
                    }

                    // Substring test on the RegionCodes text, and the last node that matches wins.
                    // An empty region code is contained in every list, so then index 3 becomes the
                    // region of the last node.
                    if (node["RegionCodes"].InnerText.Contains(RegionCodeInProduct))
                    {
                        regionInfos[3] = node["Region"].InnerText;
                    }
                }


                #endregion

                return regionInfos;
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetCountryCode:" + e.Message, DebugLog.IndentType.None);
            }

            return regionInfos;

        }

        private static bool CheckFirstBootORNoReport(string[] args)
        {
            bool retVal = false;
            if (args != null && args.Length > 0)
            {

                //if initiated on first boot or as a task ("/noreport") then do not ping IIS
                Boolean bAskForInfoRecord = false;
                foreach (string s in args)
                {
                    // The match is exact and case-sensitive; either switch anywhere in the
                    // arguments suppresses the ping, and the scheduled task created by
                    // CreateTaskToCallProductConfig always passes /noreport.
                    if (s == "/firstboot" || s == "/noreport")
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("ProductConfig first Boot or called as instance task, not sending IIS report!", DebugLog.IndentType.None);
                        bAskForInfoRecord = true;
                        break;
                    }
                }

                retVal = bAskForInfoRecord;
            }

            return retVal;
        }
        //This method is to update Location key value if it is empty, return false if PerformDeviceScanIfNeeded() Exception Occured
        private static bool UpdateLocation()
        {
            bool bLocationUpdated = false;
            try
            {
                // Scan type "M" gets a 10-second detection timeout, every other type 120 seconds.
                if (Common.GetScantype() == "M")
                {
                    bLocationUpdated = PerformDeviceScanIfNeeded(10);
                }
                else
                {
                    bLocationUpdated = PerformDeviceScanIfNeeded(120);
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in UpdateLocation method:" + e.Message, DebugLog.IndentType.None);
            }
            return bLocationUpdated;
        }

        private static void PostScanRoutine()
        {
            try
            {
                if (Common.GetHPSAMajorVersion == 8)
                {
                    TimeSpan deviceScanTimeout = TimeSpan.FromSeconds(10);

                    List<UserDevice> validPrinters = GetValidPrinterInfo();
                    if (validPrinters == null || validPrinters.Count == 0)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("No valid printer found!", DebugLog.IndentType.None);
                        return;
                    }

                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("There is(are) " + validPrinters.Count + " valid device(s).", DebugLog.IndentType.None);

                    // A missing IdfClient module or an unparsable version throws, and the outer
                    // catch then skips the whole routine.
                    System.Version idfClientVersion = new System.Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(Common.FrameworkPath + @"Modules\HP.SSF.Controllers.IdfClient.dll").ProductVersion);

                    if (idfClientVersion >= new System.Version("1.2.0.0"))
                    {
                        foreach (UserDevice printer in validPrinters)
                        {
                            ProcessLedmData(printer);

                            // Only printers (type "1") whose product number is in
                            // ValidPNForACREnable have their ACR data processed.
                            if (printer.ProductType == "1" && ValidPNForACREnable.Contains(printer.ProductNumber))
                            {
                                //Retrieve AcrData and process data
                                ProcessACRData(printer);
                            }
                        }
                    }
                    else
                    {
                        // Start of the shared 10-second budget that all joins below draw from.
                        DateTime startTime = DateTime.UtcNow;

                        // Sized for every printer; skipped printers do not use a slot, so only the
                        // first count entries are filled.
                        Thread[] threadArray = new Thread[validPrinters.Count];

                        int count = 0;
                        string fileRootPath = Common.ProgramDataPath() + "\\MellaDor\\HP Support Framework\\Devices\\";

                        foreach (UserDevice device in validPrinters)
                        {
                            // Skips a printer whose serial number would lead outside the Devices
                            // folder, for example one that contains "..\".
                            if (!IsPathUnderFolder(fileRootPath, fileRootPath + device.SerialNumber))
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Device folder is outside the devices folder, skip printer :" + device.SerialNumber, DebugLog.IndentType.None);
                                continue;
                            }

                            // ProductConfigDyn.xml is fetched only for printers that can have ACR
                            // enabled; every printer gets ConsumableConfigDyn.xml.
                            List<string> filePaths = new List<string>() { fileRootPath + device.SerialNumber + @"\ConsumableConfigDyn.xml" };
                            if (device.ProductType == "1" && ValidPNForACREnable.Contains(device.ProductNumber))
                            {
                                filePaths.Add(fileRootPath + device.SerialNumber + @"\ProductConfigDyn.xml");
                            }

                            // device and filePaths are fresh variables on each iteration, so each
                            // thread works on its own printer and file list. Background threads do
                            // not keep the process alive once Main returns.
                            threadArray[count] = new Thread(() => { RetrieveLEDMData(device, filePaths); });
                            threadArray[count].IsBackground = true;

                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Starting thread " + count.ToString() + " for printer :" + device.SerialNumber, DebugLog.IndentType.None);

                            threadArray[count].Start();
                            count++;
                        }

                        for (int i = 0; i < count; i++)
                        {
                            // Waits until each thread has left the Unstarted state, pumping
                            // Windows messages meanwhile, so the joins below only see threads that
                            // have started.
                            while (((threadArray[i].ThreadState) & System.Threading.ThreadState.Unstarted) == System.Threading.ThreadState.Unstarted)
                            {
                                System.Windows.Forms.Application.DoEvents();
                            }
                        }

                        for (int i = 0; i < count; i++)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("State for thread b4 join " + i.ToString() + ": " + threadArray[i].ThreadState, DebugLog.IndentType.None);

                            TimeSpan timeElapsed = DateTime.UtcNow - startTime;
                            TimeSpan timeRemaining = deviceScanTimeout - timeElapsed;

                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Time remaining for thread " + i.ToString() + ": " + timeRemaining.TotalSeconds, DebugLog.IndentType.None);

                            if (timeRemaining.TotalSeconds > 0)
                            {
                                // Each join waits only for what remains of the shared budget.
                                // Example: if the first thread takes 7 seconds, the second gets
                                // about 3; once 10 seconds have passed, later threads are not
                                // waited for at all.
                                threadArray[i].Join(timeRemaining);
                            }
                        }
                    }

                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Finish fuction SetMasl!", DebugLog.IndentType.None);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetMasl method:" + ex.Message, DebugLog.IndentType.None);
            }
        }

        private static bool IsPathUnderFolder(string folder, string path)
        {
            try
            {
                // A trailing separator is added to the folder, so "...\Devices2\x" does not count
                // as inside "...\Devices". Both paths are made absolute first, so "..\" segments
                // are resolved before the compare; invalid paths throw and give false.
                string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void UpdateSysID(string sysID)
        {
            // From HPSA 8.5 the ActiveCheck SysID is left as it is.
            if (new Version(Common.GetHPSAVersion) >= new Version("8.5.0.0"))
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("HPSA version is higher or equals to 8.5, won't update SysID under ActiveCheck", DebugLog.IndentType.None);

                return;
            }

            if (string.IsNullOrEmpty(sysID))
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Error in UpdateSysID method: Can't get the correct SysID, won't update it under ActiveCheck", DebugLog.IndentType.None);
                return;
            }

            string CPSSPath = Common.GetCPSSPath();

            // Written only if the ActiveCheck key already exists under the CPSS path; this method
            // never creates it.
            using (RegistryKey xKey = Registry.LocalMachine.OpenSubKey(CPSSPath+"\\ActiveCheck",true))
            {
                if (xKey != null)
                {
                    xKey.SetValue("SysID",sysID);
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Success to update SysID to " + sysID, DebugLog.IndentType.None);

                }
            }
        }

        private static List<UserDevice> GetValidPrinterInfo()
        {
            List<UserDevice> validPrinters = new List<UserDevice>();

            try
            {
                string localPrinterKeyPath = @"SOFTWARE\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\Devices";

                using (RegistryKey localPrinterKey = Registry.LocalMachine.OpenSubKey(localPrinterKeyPath))
                {
                    if (localPrinterKey != null)
                    {
                        foreach (string serialNumber in localPrinterKey.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = localPrinterKey.OpenSubKey(serialNumber))
                            {
                                string location = (string)subKey.GetValue("Location", "");
                                string nickName = (string)subKey.GetValue("NickName", "");
                                string plCode = (string)subKey.GetValue("ProductLineCode", "");
                                string pn = (string)subKey.GetValue("ProductNumber", "");
                                string ptype = (string)subKey.GetValue("ProductType", "1");

                                bool isQualifiedForDevicesScan = false;
                                // A printer qualifies only with a listed product line, a non-empty
                                // Location that does not contain "USB" (case-insensitive), and a
                                // non-empty NickName.
                                if (validPLs.Contains(plCode.ToUpper()) && !string.IsNullOrEmpty(location) && !location.ToUpper().Contains("USB") && !string.IsNullOrEmpty(nickName))
                                {
                                    isQualifiedForDevicesScan = true;

                                    UserDevice device = new UserDevice();
                                    device.Location = location;
                                    // The uppercased product number is what ValidPNForACREnable,
                                    // the firmware switch and the K4U05B checks compare against.
                                    device.ProductNumber = pn.ToUpper();
                                    device.ProductType = ptype;
                                    device.IsRemote = false;
                                    device.SerialNumber = serialNumber;
                                    validPrinters.Add(device);
                                }

                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Printer SerialNumber: " + serialNumber + ";  Name: " + nickName + ";  Location: " + location + ";  PL:" + plCode + ";  ProductNumber:" + pn + ";  ProductType:" + ptype + ";  IsQualified: " + isQualifiedForDevicesScan.ToString(), DebugLog.IndentType.None);
                            }
                        }
                    }
                }

                // Remote printers come from the current user's hive and are marked IsRemote, which
                // decides where OperateKeyForDevice writes their flags.
                string remotePrinterKeyPath = @"Software\Velvito-Calmelix\HPSF\Devices";

                using (RegistryKey remotePrinterKey = Registry.CurrentUser.OpenSubKey(remotePrinterKeyPath))
                {
                    if (remotePrinterKey != null)
                    {
                        foreach (string serialNumber in remotePrinterKey.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = remotePrinterKey.OpenSubKey(serialNumber))
                            {
                                string location = (string)subKey.GetValue("Location", "");
                                string nickName = (string)subKey.GetValue("NickName", "");
                                string plCode = (string)subKey.GetValue("ProductLineCode", "");
                                string pn = (string)subKey.GetValue("ProductNumber", "");
                                string ptype = (string)subKey.GetValue("ProductType", "1");

                                bool isQualifiedForDevicesScan = false;
                                if (validPLs.Contains(plCode.ToUpper()) && !string.IsNullOrEmpty(location) && !location.ToUpper().Contains("USB") && !string.IsNullOrEmpty(nickName))
                                {
                                    isQualifiedForDevicesScan = true;

                                    UserDevice device = new UserDevice();
                                    device.Location = location;
                                    device.ProductNumber = pn.ToUpper();
                                    device.ProductType = ptype;
                                    device.IsRemote = true;
                                    device.SerialNumber = serialNumber;
                                    validPrinters.Add(device);
                                }

                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Remote printer SerialNumber: " + serialNumber + ";  Name: " + nickName + ";  Location: " + location + ";  PL:" + plCode + ";  ProductNumber:" + pn + ";  ProductType:" + ptype + ";  IsQualified: " + isQualifiedForDevicesScan.ToString(), DebugLog.IndentType.None);
                            }
                        }
                    }
                }

                return validPrinters;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetValidPrinterInfo method:" + ex.Message, DebugLog.IndentType.None);
                // On an exception the printers collected so far are still returned.
                return validPrinters;
            }

        }

        /// <summary>
        /// Retrieve LEDM data and process it
        /// </summary>
        /// <param name="device"></param>
        /// <param name="filePaths"></param>
        private static void RetrieveLEDMData(UserDevice device, List<string> filePaths)
        {
            // Builds the LEDM connection by reflection: a UnifiedLedmSource instance and the
            // printer's Location are passed to the UnifiedLedmIo constructor, and that object then
            // serves each GetLedmData call. Fetches each file to disk, then reads the Masl and ACR
            // flags from it.
            string assemblyName = Common.FrameworkPath + @"Modules\IdfSoftware.Harvesters.dll";
            string typeName2 = Common.FrameworkPath + @"Modules\IdfSoftware.Contracts.dll";
            string harversterTypeName = "IdfSoftware.Harvesters.UnifiedLedmIo";
            string contractsTypeName = "IdfSoftware.Contracts.UnifiedLedmSource";
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();

            try
            {

                //Get Device Id

                object instanceObj = DynamicInvoke.Invoke(typeName2, contractsTypeName, null, null, null, true, false);

                object[] args2 = { instanceObj, device.Location };
                object deviceID = DynamicInvoke.Invoke(assemblyName, harversterTypeName, null, args2, null, false, false);

                if (filePaths.Count < 0) return;

                foreach (string filePath in filePaths)
                {

                    // A directory sitting at the file's path is removed so the XML can later be
                    // saved there as a file.
                    if (Directory.Exists(filePath))
                    {
                        Directory.Delete(filePath,true);
                    }
                    
                    if (filePath.Contains("ProductConfigDyn.xml"))
                    {
                        // K4U05B needs no ProductConfigDyn.xml, because ProcessACRData enables it
                        // without reading firmware.
                        if (device.ProductNumber == "K4U05B")
                        {
                            continue;
                        }
                    }

                    string fileName = Path.GetFileName(filePath);
                    // The LEDM resource path is "/DevMgmt/" plus the file name, for example
                    // /DevMgmt/ConsumableConfigDyn.xml.
                    string strFileValue = (string)DynamicInvoke.Invoke(assemblyName, harversterTypeName, "GetLedmData", new string[] { @"/DevMgmt/" + fileName }, deviceID, true, false);
                    
                    if (string.IsNullOrEmpty(strFileValue))
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("LEDM data -" + fileName + " not present for device " + device.SerialNumber, DebugLog.IndentType.None);
                        continue;
                    }

                    XmlDocument xmlDoc = new XmlDocument();
                    // Data that is not valid XML throws here; the catch then skips the remaining
                    // files, the processing and the cleanup for this printer.
                    xmlDoc.LoadXml(strFileValue);

                    string destFolderPath = Path.GetDirectoryName(filePath);

                    if (!Directory.Exists(destFolderPath))
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Create the destination folder:" + destFolderPath, DebugLog.IndentType.None);
                        Directory.CreateDirectory(destFolderPath);
                    }

                    xmlDoc.Save(filePath);
                }

                // Processing reads the files saved above from disk, so it must follow the download
                // loop.
                ProcessLedmData(device);

                if (device.ProductType == "1" && ValidPNForACREnable.Contains(device.ProductNumber))
                {
                    //Retrieve AcrData and process data
                    ProcessACRData(device);
                }

                // Cleanup runs only when every step succeeded, since an exception jumps straight
                // to the catch.
                DynamicInvoke.Cleanup(assemblyName, harversterTypeName);
                DynamicInvoke.Cleanup(typeName2, contractsTypeName);

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in RetrieveLEDMData for printer " + device.SerialNumber + "( " + device.Location + "):" + ex.Message, DebugLog.IndentType.None);
            }

            if(DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Time taken for printer " + device.SerialNumber + "(" + device.Location + "): " + sw.Elapsed.TotalSeconds.ToString() + " seconds", DebugLog.IndentType.None);
            sw.Stop();
        }

        private static void ProcessLedmData(UserDevice device)
        {
            try
            {
                // Reads the MarkingAgentSubscriptionLevel element from the printer's
                // ConsumableConfigDyn.xml and stores its text as the Masl value; a missing file or
                // element writes nothing.
                string filePath = Common.ProgramDataPath() + "\\MellaDor\\HP Support Framework\\Devices\\" + device.SerialNumber + @"\ConsumableConfigDyn.xml";

                if (!File.Exists(filePath))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("ConsumableConfigDyn.xml file not exist for printer " + device.SerialNumber, DebugLog.IndentType.None);
                    return;
                }

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(filePath);

                XmlNamespaceManager mgr = new XmlNamespaceManager(xmlDoc.NameTable);
                foreach (XmlAttribute attribute in xmlDoc.DocumentElement.Attributes)
                {
                    string prefix = "ccdyn";
                    try
                    {
                        // A namespace prefix is taken from each root attribute name: "xmlns:ccdyn"
                        // gives ccdyn. A name without a colon, such as "xmlns", throws on index 1,
                        // so the default namespace is registered as ccdyn.
                        prefix = attribute.Name.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[1];
                    }
                    catch (Exception e)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Exception when trying to get prefix 'ccdyn' for printer " + device.SerialNumber + "(" + device.Location + ") :" + e.Message, DebugLog.IndentType.None);
                    }

                    mgr.AddNamespace(prefix, attribute.Value);

                }


                // The path needs both elements under the ccdyn namespace; the prefix mapping above
                // lets this work whether the file declares ccdyn by name or as its default
                // namespace.
                XmlNode mLevelNode = xmlDoc.DocumentElement.SelectSingleNode("ccdyn:ProductConsumableInfo/ccdyn:MarkingAgentSubscriptionLevel", mgr);

                if (mLevelNode == null)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("masl flag not present in ledmdata for printer " + device.SerialNumber + "(" + device.Location + ")", DebugLog.IndentType.None);
                }
                else
                {
                    if (!string.IsNullOrEmpty(mLevelNode.InnerText))
                    {
                        // Empty text is not written, so an existing Masl value is left in place.
                        Common.OperateKeyForDevice(device.SerialNumber, "Masl", mLevelNode.InnerText, device.IsRemote, true);

                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("masl flag for printer " + device.SerialNumber + "(" + device.Location + "): " + mLevelNode.InnerText, DebugLog.IndentType.None);
                    }
                }

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in ProcessLedmData method for printer " + device.SerialNumber + "(" + device.Location + "): " + ex.Message, DebugLog.IndentType.None);
            }
        }

        private static void ProcessACRData(UserDevice printer)
        {
            try
            {
                // K4U05B is enabled at once, with no file or firmware check.
                if (printer.ProductNumber == "K4U05B")
                {
                    Common.OperateKeyForDevice(printer.SerialNumber, "ACREnabled", "True", printer.IsRemote, true);
                    return;
                }

                string filePath = Common.ProgramDataPath() + "\\MellaDor\\HP Support Framework\\Devices\\" + printer.SerialNumber + @"\ProductConfigDyn.xml";

                if (!File.Exists(filePath))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("ProductConfigDyn.xml file not exist for printer " + printer.SerialNumber, DebugLog.IndentType.None);
                    return;
                }

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(filePath);

                bool isACREnabled = false;

                XmlNamespaceManager mgr = new XmlNamespaceManager(xmlDoc.NameTable);
                foreach (XmlAttribute attribute in xmlDoc.DocumentElement.Attributes)
                {
                    string prefix = "prdcfgdyn";
                    try
                    {
                        prefix = attribute.Name.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[1];
                    }
                    catch (Exception e)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Exception when trying to get prefix 'prdcfgdyn' for printer " + printer.SerialNumber + ":" + e.Message, DebugLog.IndentType.None);
                    }

                    mgr.AddNamespace(prefix, attribute.Value);

                }

                // The dd prefix must be declared on the root element; if it is not,
                // SelectSingleNode throws and the catch leaves ACREnabled unset.
                XmlNode firmwareRevision = xmlDoc.DocumentElement.SelectSingleNode("prdcfgdyn:ProductInformation/dd:Version/dd:Revision", mgr);

                if (firmwareRevision == null)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Revision flag not present in ACR data for printer " + printer.SerialNumber, DebugLog.IndentType.None);
                }
                else
                {
                    // Only product numbers with a firmware list can pass; any other number leaves
                    // isACREnabled false.
                    switch (printer.ProductNumber)
                    {
                        case "F5S44B":
                            if (FirmwareVersion_F5S44B.Contains(firmwareRevision.InnerText.ToUpper()))
                                isACREnabled = true;
                            break;
                        case "F5R96B":
                            if (FirmwareVersion_F5R96B.Contains(firmwareRevision.InnerText.ToUpper()))
                                isACREnabled = true;
                            break;
                        case "F0V64B":
                            if (FirmwareVersion_F0V64B.Contains(firmwareRevision.InnerText.ToUpper()))
                                isACREnabled = true;
                            break;
                        case "F1H97B":
                            if (FirmwareVersion_F1H97B.Contains(firmwareRevision.InnerText.ToUpper()))
                                isACREnabled = true;
                            break;
                    }
                }

                if (isACREnabled)
                {
                    Common.OperateKeyForDevice(printer.SerialNumber, "ACREnabled", "True", printer.IsRemote, true);
                }
                else
                {
                    // Logged only when a revision was found but not accepted; a missing revision
                    // was already logged above.
                    if (firmwareRevision != null)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Printer [" + printer.SerialNumber + "]: Firmware version is invalid, not set ACREnable key, version is:" + firmwareRevision.InnerText, DebugLog.IndentType.None);
                    }
                }


            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in ProcessACRData method:" + e.Message, DebugLog.IndentType.None);
                }

            }


        }

        /// <summary>
        /// This method is to perform LocalScan and update Devices Location key for discovered devices which has empty Location key. It will return false if any Exception occurs
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private static bool PerformDeviceScanIfNeeded(int timeout)
        {
            // needUpdateLocation becomes true only when the scan fills at least one Location that
            // was empty; the result is then passed to PingHP.Ping by Main.
            bool needUpdateLocation = false;
            bool isLocationMissing = false;

            //Only for HPSA versions from 8.0 to below 8.3
            Version HPSAVersion = new Version(Common.GetHPSAVersion);
            if (HPSAVersion >= new Version("8.3") || HPSAVersion < new Version("8.0"))
                return false;

            //Check whether Product has local deviceInfo with empty Location key or not
            RegistryKey deviceSubKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\Devices\");

            try
            {
                if (deviceSubKey != null)
                {

                    // Serial numbers longer than 10 characters are skipped only in this check; the
                    // update loop below writes to any subkey whose name matches a detected serial.
                    foreach (string serialNumber in deviceSubKey.GetSubKeyNames())
                    {
                        //Should not write the registry under PC
                        if (serialNumber.Length > 10)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("The SerialNumber for printer[" + serialNumber + "] is more than 10 digit,ignore it.", DebugLog.IndentType.None);
                            continue;
                        }

                        using (RegistryKey subKey = deviceSubKey.OpenSubKey(serialNumber))
                        {
                            string location = (string)subKey.GetValue("Location", "");

                            // One device with an empty Location is enough to start a full scan.
                            if (string.IsNullOrEmpty(location))
                            {
                                isLocationMissing = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in checking for locationMissing:" + e.Message, DebugLog.IndentType.None);
            }


            //If found any devices with empty Location key, perform device scan to update location key for whole devices which has empty Location key.
            if (isLocationMissing)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Location info missing, start devices scan!", DebugLog.IndentType.None);

                string assemblyName = Common.FrameworkPath + @"Modules\DetectionInterop.dll";
                string typeName1 = "DetectionInterop.DeviceDetectionClass";
                string typeName2 = "DetectionInterop.DeviceCollectionClass";
                string typeName3 = "DetectionInterop.DeviceClass";

                object detectObj = null, deviceCollectionObj = null;

                try
                {
                    detectObj = DynamicInvoke.Invoke(assemblyName, typeName1, null, null, null, false, false);

                    if (detectObj != null)
                    {
                        // Configures the detector before DetectSync: SystemBios is switched off,
                        // the other discovery methods on, and the timeout from the caller is set.
                        DynamicInvoke.Invoke(assemblyName, typeName1, "SystemBios", false, detectObj, true, false);
                        DynamicInvoke.Invoke(assemblyName, typeName1, "EnumPrinter", true, detectObj, true, false);
                        DynamicInvoke.Invoke(assemblyName, typeName1, "USB", true, detectObj, true, false);
                        DynamicInvoke.Invoke(assemblyName, typeName1, "SNMP", true, detectObj, true, false);
                        DynamicInvoke.Invoke(assemblyName, typeName1, "SLP", true, detectObj, true, false);
                        DynamicInvoke.Invoke(assemblyName, typeName1, "WSD", true, detectObj, true, false);
                        DynamicInvoke.Invoke(assemblyName, typeName1, "HTTP", true, detectObj, true, false);
                        DynamicInvoke.Invoke(assemblyName, typeName1, "MaximumTimeOut", timeout, detectObj, true, false);
                        // DetectSync blocks until detection ends, at most for the timeout set
                        // above.
                        deviceCollectionObj = DynamicInvoke.Invoke(assemblyName, typeName1, "DetectSync", null, detectObj, true, false);


                        int count = (int)DynamicInvoke.Invoke(assemblyName, typeName2, "Count", null, deviceCollectionObj, true, false);

                        // The collection is read from index 1 to Count inclusive.
                        for (int i = 1; i <= count; i++)
                        {
                            object device = DynamicInvoke.Invoke(assemblyName, typeName2, "get_Item", i, deviceCollectionObj, true, false);

                            if (device != null)
                            {
                                string serialNumber = (string)DynamicInvoke.Invoke(assemblyName, typeName3, "SerialNumber", null, device, true, false);
                                string address = (string)DynamicInvoke.Invoke(assemblyName, typeName3, "IpAddress", null, device, true, false);

                                try
                                {
                                    using (RegistryKey xKey = deviceSubKey.OpenSubKey(serialNumber, true))
                                    {
                                        if (xKey == null) continue;

                                        string oldLocation = (string)xKey.GetValue("Location", "");
                                        // Location is overwritten with the detected address even
                                        // when it was already set; only a formerly empty value
                                        // counts towards the result.
                                        xKey.SetValue("Location", address);

                                        if (string.IsNullOrEmpty(oldLocation))
                                        {
                                            needUpdateLocation = true;
                                        }

                                        if (DebugLog.IsDebug)
                                            DebugLog.LogDebugMessage("Printer [" + serialNumber + "]: Update location from " + oldLocation + "to:" + address, DebugLog.IndentType.None);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("Exception when trying to set the location info:" + ex.Message, DebugLog.IndentType.None);
                                }

                                DynamicInvoke.Cleanup(assemblyName, typeName3);
                                // Each device object is released in the loop; the detector and the
                                // collection are released in the finally block.
                                Marshal.ReleaseComObject(device);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure during detection reports false, even if some locations were
                    // already updated.
                    needUpdateLocation = false;
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exceptionin PerformDeviceScanIfNeeded method:" + ex.Message, DebugLog.IndentType.None);
                }
                finally
                {
                    DynamicInvoke.Cleanup(assemblyName, typeName2);
                    DynamicInvoke.Cleanup(assemblyName, typeName1);

                    if (deviceCollectionObj != null)
                    {
                        Marshal.ReleaseComObject(deviceCollectionObj);
                    }

                    if (detectObj != null)
                    {
                        Marshal.ReleaseComObject(detectObj);
                    }
                }
            }

            // Closed only here, after the scan, because the update loop above still opens device
            // subkeys beneath it.
            if (deviceSubKey != null) deviceSubKey.Close();

            return needUpdateLocation;
        }

        /// <summary>
        /// Set sku keys for printers
        /// </summary>
        /// <param name="IdType"></param>
        /// <param name="skuNode"></param>
        /// <param name="keyName"></param>
        /// <param name="keyValue"></param>
        private static void SetSKUKeysForDevices(string IdType, XmlNode skuNode, string keyName, string keyValue)
        {
            // Applies one SKU's key to every device subkey in HKLM and HKCU: the value is deleted
            // first, then written again if the device's lookup value equals one of the SKU's Id
            // elements.
            try
            {
                try
                {
                    //1.Process Host part in HPActiveSupport key
                    string hpsaDevicesKeyPath;

                    hpsaDevicesKeyPath = @"SOFTWARE\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\Devices\";

                    using (RegistryKey hpsaDevicesKey = Registry.LocalMachine.OpenSubKey(hpsaDevicesKeyPath))
                    {
                        if (hpsaDevicesKey != null)
                        {
                            foreach (string serialNumber in hpsaDevicesKey.GetSubKeyNames())
                            {
                                using (RegistryKey subKey = hpsaDevicesKey.OpenSubKey(serialNumber,true))
                                {
                                    // Deleting before any check means a device that is skipped
                                    // below ends up without the key rather than keeping a stale
                                    // value.
                                    subKey.DeleteValue(keyName, false);

                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("Printer[" + serialNumber + "] : Successfully delete old SKU key - " + keyName + " = " + keyValue, DebugLog.IndentType.None);


                                    string search_SystemId = "";

                                    switch (IdType)
                                    {
                                        // For sOID the lookup value is the device's
                                        // ProductSeriesOid, and a device without one is skipped.
                                        case "sOID":
                                            search_SystemId = (string)subKey.GetValue("ProductSeriesOid", "");

                                            if (string.IsNullOrEmpty(search_SystemId))
                                            {
                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage("Device[" + serialNumber + "] : Can't find reg key ProductSeriesOid, or its value is empty.", DebugLog.IndentType.None);

                                                continue;
                                            }
                                            break;
                                        case "PTSOID":
                                            string skuProcessorSetupPath = Common.MainAppPath + "Resources\\HPSALauncher.exe";
                                            System.Version skuProcessorSetupVersion = new System.Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(skuProcessorSetupPath).ProductVersion);

                                            if (skuProcessorSetupVersion < new System.Version("8.0.2.0"))
                                            {

                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage("The version of HPSALauncher is lower than 8.0.2.0. Not create troubleshooter key.", DebugLog.IndentType.None);

                                                continue;
                                            }

                                            search_SystemId = (string)subKey.GetValue("ProductSeriesOid", "");
                                            string pType = (string)subKey.GetValue("ProductType", "1");

                                            // PTSOID applies only to devices of type "1" (the
                                            // default when ProductType is missing) that have a
                                            // ProductSeriesOid.
                                            if (string.IsNullOrEmpty(search_SystemId) || pType != "1")
                                            {
                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage("Device[" + serialNumber + "] : Can't find reg key ProductSeriesOid, or its value is empty, or not printer.", DebugLog.IndentType.None);

                                                continue;
                                            }
                                            break;
                                        default:
                                            // For other types IdType is the name of the device
                                            // value to compare, such as a value named X compared
                                            // with Ids for IdType X.
                                            search_SystemId = (string)subKey.GetValue(IdType, "");

                                            if (string.IsNullOrEmpty(search_SystemId))
                                            {
                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage("Device[" + serialNumber + "] : Can't find reg key " + IdType
                                                        + ", or its value is empty, or not printer.", DebugLog.IndentType.None);
                                                continue;
                                            }
                                            break;
                                    }


                                    // Exact text match against the Id children, as in
                                    // ApplyRegistryChanges.
                                    XmlNode targetedNode = skuNode.SelectSingleNode("Id[.='" + search_SystemId + "']");

                                    if (targetedNode != null)
                                    {
                                        subKey.SetValue(keyName, keyValue);

                                        if (DebugLog.IsDebug)
                                            DebugLog.LogDebugMessage("Device[" + serialNumber + "] : Successfully create SKU key - " + keyName + " = " + keyValue, DebugLog.IndentType.None);
                                    }
                                }
                            }
                        }
                    }

                    //2.Process Remote part in HKCU key
                    string hkcuDevicesKeyPath = @"Software\Velvito-Calmelix\HPSF\Devices";

                    // Same steps for remote devices in the current user's hive.
                    using (RegistryKey hkcuDevicesKey = Registry.CurrentUser.OpenSubKey(hkcuDevicesKeyPath))
                    {
                        if (hkcuDevicesKey != null)
                        {
                            foreach (string serialNumber in hkcuDevicesKey.GetSubKeyNames())
                            {
                                using (RegistryKey subKey = hkcuDevicesKey.OpenSubKey(serialNumber,true))
                                {
                                    subKey.DeleteValue(keyName, false);

                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("Device[" + serialNumber + "] : Successfully delete old SKU key - " + keyName + " = " + keyValue, DebugLog.IndentType.None);


                                    string search_SystemId = "";

                                    switch (IdType)
                                    {
                                        case "sOID":
                                            search_SystemId = (string)subKey.GetValue("ProductSeriesOid", "");


                                            if (string.IsNullOrEmpty(search_SystemId))
                                            {
                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage("Device[" + serialNumber + "] : Can't find reg key ProductSeriesOid, or its value is empty.", DebugLog.IndentType.None);


                                                continue;
                                            }
                                            break;
                                        case "PTSOID":

                                            string skuProcessorSetupPath = Common.MainAppPath + "Resources\\HPSALauncher.exe";
                                            System.Version skuProcessorSetupVersion = new System.Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(skuProcessorSetupPath).ProductVersion);

                                            if (skuProcessorSetupVersion < new System.Version("8.0.2.0"))
                                            {

                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage("The version of HPSALauncher is lower than 8.0.2.0. Not create troubleshooter key.", DebugLog.IndentType.None);

                                                continue;
                                            }

                                            search_SystemId = (string)subKey.GetValue("ProductSeriesOid", "");
                                            string pType = (string)subKey.GetValue("ProductType", "1");
                                            if (string.IsNullOrEmpty(search_SystemId) || pType != "1")
                                            {
                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage("Device[" + serialNumber + "] : Can't find reg key ProductSeriesOid, or its value is empty, or not printer.", DebugLog.IndentType.None);

                                                continue;
                                            }
                                            break;
                                        default:
                                            search_SystemId = (string)subKey.GetValue(IdType, "");

                                            if (string.IsNullOrEmpty(search_SystemId))
                                            {
                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage("Device[" + serialNumber + "] : Can't find reg key " + IdType
                                                        + ", or its value is empty, or not printer.", DebugLog.IndentType.None);
                                                continue;
                                            }
                                            break;
                                    }


                                    XmlNode targetedNode = skuNode.SelectSingleNode("Id[.='" + search_SystemId + "']");

                                    if (targetedNode != null)
                                    {
                                        subKey.SetValue(keyName, keyValue);

                                        if (DebugLog.IsDebug)
                                            DebugLog.LogDebugMessage("Device[" + serialNumber + "] : Successfully create SKU key - " + keyName + " = " + keyValue, DebugLog.IndentType.None);
                                    }
                                }
                            }
                        }
                    }


                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception when create SKU key:" + ex.Message, DebugLog.IndentType.None);
                }

            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetSKUKeysForDevices:" + e.Message, DebugLog.IndentType.None);
            }
        }




        private static void SetHPSureHeal(RegistryKey targetingKey)
        {
            try
            {
                if (targetingKey != null)
                {
                    targetingKey.DeleteValue("HPSureHeal", false);
                    // All four conditions must hold: a listed product number, US location, en-US
                    // UI language, and no capp.exe at the fixed Program Files path.
                    if (ValidPNForHPSureHeal.Contains(Common.GetProductNumber().ToUpper()) && UserLocation.GetLocation() == "US"
                        && Common.UILanguage == "en-US" && !File.Exists(@"C:\Program Files\HP\Proactive Intelligence\capp.exe"))
                    {
                        targetingKey.SetValue("HPSureHeal", "True");
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetHPSureHeal method:" + e.Message, DebugLog.IndentType.None);
            }
        }


        //set the 'NoAV' when Product Configurator is ran by HPSA
        private static void SetNoAVKey(RegistryKey targetingKey)
        {
            try
            {
                // Requires Common.IsHPMachine and HPSA 8.5 or later; otherwise the NoAV value is
                // not written.
                if (!Common.IsHPMachine || new Version(Common.GetHPSAVersion) < new Version("8.5.0.0"))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("HPSA version is lower than 8.5 or not HP machine, not create NoAV key.", DebugLog.IndentType.None);
                    return;
                }

                string objectStatePath = @"Software\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\HPSF\ObjectState";

                using (RegistryKey objectStateKey = Registry.LocalMachine.OpenSubKey(objectStatePath))
                {
                    if (objectStateKey == null)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("ObjectState reg key not exists, no create NoAV key.", DebugLog.IndentType.None);
                        return;
                    }

                    // Either of the two ObjectState values is enough; only their presence is
                    // checked, not their content.
                    if (objectStateKey.GetValue("McAfeeNoAV_A") != null || objectStateKey.GetValue("McAfeeNoAV_B") != null)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("NoAV key created.", DebugLog.IndentType.None);
                        // A bool is stored as the string "True"; since ApplyRegistryChanges
                        // cleared Targeting earlier, NoAV is present only when this run sets it.
                        targetingKey.SetValue("NoAV", true);
                    }
                }

            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetNoAVKey method: " + e.Message, DebugLog.IndentType.None);
            }
        }

        private static void SetCarepackExistsKey(UserDevice device)
        {
            try
            {

                if (!Common.IsHPSA8OrLater) return;

                _warranty.CleanData();
                _warranty.UserDevice = device;


                // Writes only "True", when a care pack end date exists and has not passed; False
                // values come from the IW and PW branches, and absence after DeleteRegKeyForDevice
                // means no current care pack.
                if (_warranty.CED != DateTime.MinValue && DateTime.Today <= _warranty.CED)
                {
                    if (_warranty.UserDevice.DeviceKey != null)
                        _warranty.UserDevice.DeviceKey.SetValue("CarepackExists", "True");
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetCarepackExistsKey method" + e.Message, DebugLog.IndentType.None);
            }
        }

        private static void SetRetailerWarranty(UserDevice device)
        {
            try
            {
                // Unlike the other checks this does not call CleanData; every caller runs it right
                // after SetCarepackExistsKey for the same device, which has already reset the
                // shared data.
                _warranty.UserDevice = device;

                if (!string.IsNullOrEmpty(_warranty.MsgCodes))
                {
                    string[] msgs = _warranty.MsgCodes.Split(',');

                    for (int i = 0; i < msgs.Length; i++)
                    {
                        // The first listed code found sets the value and stops the scan; the codes
                        // are compared as they are after splitting on commas.
                        if (MsgCodes_RetailerWarranty.Contains(msgs[i]))
                        {
                            _warranty.UserDevice.DeviceKey.SetValue("RetailerWarranty", "True");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetRetailerWarranty method: " + e.Message, DebugLog.IndentType.None);
            }
        }

        private static void SetIE10AndHigherShowCtsSCKey()
        {

            try
            {
                // Below HPSA 8 neither value is written.
                if (Common.GetHPSAMajorVersion < 8)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Not set IE10AndHigher key when HPSA version lower than 8 .", DebugLog.IndentType.None);
                    return;
                }
                string targetingKeyPath = @"Software\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\HPSF\Targeting";

                using (RegistryKey targetingKey = Registry.LocalMachine.OpenSubKey(targetingKeyPath, true))
                {
                    string IEVersion = Common.GetIEVersion();

                    // Example: IE version "11.0" gives true and "9.0.8112.16421" gives false; an
                    // IE version string that Version cannot parse throws and both values stay
                    // unset.
                    if (new Version(IEVersion) >= new Version("10.0.0.0"))
                    {
                        targetingKey.SetValue("IE10AndHigher", true);
                    }

                    // ShowCtsSC depends only on HPSA being 8.3 or later, not on the IE version.
                    if (new Version(Common.GetHPSAVersion) >= new Version("8.3.0.0"))
                    {
                        targetingKey.SetValue("ShowCtsSC", true);
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetIE10AndHigherShowCtsSCKey method:" + e.Message, DebugLog.IndentType.None);
            }

        }

        private static void SaveBatteryCheckValue(Dictionary<string, string> capacities)
        {
            try
            {
                if (capacities == null) return;

                int i = 1;

                using (RegistryKey hpasKey = Registry.LocalMachine.OpenSubKey(@"Software\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\Devices", true))
                {
                    if (hpasKey == null) return;

                    // Values from earlier runs are removed first, so a battery without data this
                    // run leaves no old Bc entry.
                    hpasKey.DeleteValue("Bc1", false);
                    hpasKey.DeleteValue("Bc1Date", false);
                    hpasKey.DeleteValue("Bc2", false);
                    hpasKey.DeleteValue("Bc2Date", false);

                    foreach (var item in capacities)
                    {
                        // The number follows the entry's position in the dictionary, and NoData
                        // entries still advance it, so a second battery keeps slot 2 when the
                        // first has no data. Example: entries NoData1=-1 and a label with 87 give
                        // only Bc2=87 and Bc2Date as today in yyyyMMdd.
                        if (!item.Key.StartsWith("NoData"))
                        {
                            hpasKey.SetValue("Bc" + i, item.Value);
                            hpasKey.SetValue("Bc" + i + "Date", DateTime.Now.ToString("yyyyMMdd", new CultureInfo("en-US")));
                        }
                        i++;
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SaveBatteryCheckValue method:" + e.Message, DebugLog.IndentType.None);
            }

        }

        private static Dictionary<string, string> GetBatteryCapacity()
        {
            try
            {
                bool isHputils = true;
                string realPath = Common.GetProgramFilesPath();
                string net45 = "";
                // HPSA 8 and later look for the interop library in a Net4.5 subfolder of each
                // shared folder.
                if (Common.IsHPSA8OrLater)
                {
                    net45 = "\\Net4.5";
                }

                // The first of the two shared folders that contains the library is used; without
                // it the method returns null.
                if (File.Exists(realPath + "\\HP\\Shared" + net45 + "\\Interop.hputilsLib.dll"))
                {
                    realPath = realPath + "\\HP\\Shared" + net45 + "\\Interop.hputilsLib.dll";
                }
                else if (File.Exists(realPath + "\\MellaDor\\Shared" + net45 + "\\Interop.hputilsLib.dll"))
                {
                    realPath = realPath + "\\MellaDor\\Shared" + net45 + "\\Interop.hputilsLib.dll";
                }
                else
                {
                    isHputils = false;
                }

                if (isHputils)
                {
                    Dictionary<string, string> getCapacity = new Dictionary<string, string>();

                    // Queries battery index 0 and then 1 and builds a map from each battery's
                    // CTLabel to its health percentage.
                    for (int i = 0; i < 2; i++)
                    {
                        // The result XML comes back through the third argument of Execute, not
                        // through the return value, which is unused.
                        object objCapacity = DynamicInvoke.Invoke(realPath, "hputilsLib.CaslCommandClass", "Execute", new object[] { "Battery.Info", (byte)i, new object() }, null, true, false);

                        bool isXmlLoadSuccess = false;

                        XmlDocument doc = new XmlDocument();
                        try
                        {
                            // LastParameterSet holds the arguments after the last call; element 1
                            // is the argument array and its third entry is the returned data. Null
                            // data throws here and the inner catch skips that battery.
                            object data = ((object[])DynamicInvoke.LastParameterSet[1])[2];
                            if (!(data.ToString().StartsWith("<?xml")))
                            {
                                DebugLog.LogDebugMessage("Error: Battery " + (i + 1) + " no data.", DebugLog.IndentType.None);
                                // A missing battery is recorded as NoData1 or NoData2 with -1,
                                // which both battery writers skip.
                                getCapacity.Add("NoData" + (i + 1), "-1");
                                continue;
                            }
                            doc.LoadXml(data.ToString());
                            isXmlLoadSuccess = true;
                        }
                        catch (Exception e1)
                        {
                            DebugLog.LogDebugMessage("Exception:" + e1.Message, DebugLog.IndentType.None);
                        }

                        if (isXmlLoadSuccess)
                        {
                            string designCapacity = doc.GetElementsByTagName("DesignCapacity")[0].InnerText;
                            string lastfullchargecapacity = doc.GetElementsByTagName("LastFullChargeCapacity")[0].InnerText;
                            string ctlabel = doc.GetElementsByTagName("CTLabel")[0].InnerText;

                            // Integer percentage of design capacity, rounded down: 4500 * 100 /
                            // 5000 = 90. A design capacity of 0 throws, and the outer catch then
                            // returns null for all batteries.
                            int percent = Convert.ToInt32(lastfullchargecapacity) * 100 / Convert.ToInt32(designCapacity);
                            DebugLog.LogDebugMessage("Battery" + (i + 1) + " : " + percent.ToString() + "%", DebugLog.IndentType.None);

                            // Two batteries reporting the same CTLabel make Add throw, and the
                            // outer catch then returns null.
                            getCapacity.Add(ctlabel, percent.ToString());
                        }
                    }
                    // May hold fewer than two entries if a battery's XML failed to parse.
                    return getCapacity;
                }
                else
                {
                    DebugLog.LogDebugMessage("Related dll file not exists!", DebugLog.IndentType.None);
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetBatteryCapacity method: " + e.Message, DebugLog.IndentType.None);
            }
            return null;
        }

        private static void BuildBatteryHistory(Dictionary<string, string> batterycapacity)
        {
            try
            {
                // BatteryHistory.json in the Devices folder keeps a dated capacity series per
                // CTLabel; this method adds today's readings to it or creates it.
                string filePath = Common.ProgramDataPath() + @"\MellaDor\HP Support Framework\Devices";
                string fileName = "BatteryHistory.json";

                BatteryHistory batteryHistory = new BatteryHistory();
                batteryHistory.Batteries = new System.Collections.Generic.List<BatteryInfo>();

                // A null map leaves an existing history file as it is.
                if (batterycapacity == null)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("No battery data.", DebugLog.IndentType.None);
                    return;
                }

                if (!Directory.Exists(filePath))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Devices folder no exist, create it.", DebugLog.IndentType.None);
                    Directory.CreateDirectory(filePath);
                }

                if (File.Exists(filePath + "\\" + fileName))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Start to update the battery history.", DebugLog.IndentType.None);

                    string file_json = File.ReadAllText(filePath + "\\" + fileName);
                    // Existing history is loaded and changed in place, then written back in full
                    // below.
                    batteryHistory = SerializeUtil.Deserialize<BatteryHistory>(file_json);


                    foreach (var item in batterycapacity)
                    {
                        int num = 0;
                        // num counts the stored batteries whose label differs from this reading;
                        // it equals the number of batteries exactly when none matched.
                        foreach (BatteryInfo battery in batteryHistory.Batteries)
                        {
                            if (item.Key == battery.CTLabel)
                            {
                                Capacity last = battery.ChargeCapacity.Last();
                                int lastbatteryday = Convert.ToInt32(last.D);
                                // yyyyMMdd read as an integer grows with the date, also across
                                // months and years, so comparing the integers compares the days.
                                int thisbatteryday = Convert.ToInt32(DateTime.Now.ToString("yyyyMMdd", new CultureInfo("en-US")));

                                // A reading from a later day adds a new entry; one from the same
                                // day replaces the last capacity only if it changed, so each
                                // battery has at most one entry per day.
                                if (thisbatteryday > lastbatteryday)
                                {
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("Add new history.", DebugLog.IndentType.None);
                                    battery.ChargeCapacity.Add(new Capacity()
                                    {
                                        D = thisbatteryday.ToString(),
                                        C = item.Value
                                    });
                                }
                                else if (thisbatteryday == lastbatteryday && item.Value != last.C)
                                {
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("Update the latest history with the new capacity.", DebugLog.IndentType.None);
                                    last.C = item.Value;
                                }
                            }
                            else
                            {
                                num++;
                            }
                        }

                        // Readings with a new label become a new battery entry; NoData
                        // placeholders never do.
                        if (num >= batteryHistory.Batteries.Count())
                        {
                            if (!item.Key.StartsWith("NoData"))
                            {
                                BatteryInfo addnew = CreatNewBattery(item);

                                if (addnew != null)
                                {
                                    batteryHistory.Batteries.Add(addnew);
                                }
                            }
                        }
                    }

                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Start to create new battery history.", DebugLog.IndentType.None);

                    // With no history file, every battery with data starts a new series of one
                    // entry.
                    foreach (var item in batterycapacity)
                    {
                        if (!item.Key.StartsWith("NoData"))
                        {
                            BatteryInfo addnew = CreatNewBattery(item);

                            if (addnew != null)
                            {
                                batteryHistory.Batteries.Add(addnew);
                            }
                        }
                    }
                }

                string battery_json = SerializeUtil.Serialize<BatteryHistory>(batteryHistory);
                File.WriteAllText(filePath + "\\" + fileName, battery_json);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in BuildBatteryHistory method: " + e.Message, DebugLog.IndentType.None);
            }

        }

        private static BatteryInfo CreatNewBattery(KeyValuePair<string, string> capacityItem)
        {
            try
            {
                // A new battery entry holds one capacity dated today, in the same yyyyMMdd format
                // BuildBatteryHistory compares.
                BatteryInfo oneBatteryInfo = new BatteryInfo();
                Capacity cap = new Capacity();
                cap.D = DateTime.Now.ToString("yyyyMMdd", new CultureInfo("en-US"));
                cap.C = capacityItem.Value;

                oneBatteryInfo.ChargeCapacity = new System.Collections.Generic.List<Capacity>();
                oneBatteryInfo.ChargeCapacity.Add(cap);

                oneBatteryInfo.CTLabel = capacityItem.Key;

                return oneBatteryInfo;
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in CreatNewBattery method: " + e.Message, DebugLog.IndentType.None);
                return null;
            }

        }

        /// <summary>
        /// delete reg key for all the printers when upgrade
        /// </summary>
        private static void DeleteRegKeyForDevice()
        {
            try
            {
                //Don't deal with HPSA previous version, this code is running in HPSA 80

                if (!Common.IsHPSA8OrLater) return;

                //Set for HPActiveSupport key
                using (RegistryKey hpsaDevKey = Registry.LocalMachine.OpenSubKey(@"Software\" + str64RegPath + @"Velvito-Calmelix\HPActiveSupport\Devices"))
                {
                    if (hpsaDevKey != null)
                    {
                        foreach (string devSerialNumber in hpsaDevKey.GetSubKeyNames())
                        {
                            using (RegistryKey currentDevKey = hpsaDevKey.OpenSubKey(devSerialNumber, true))
                            {
                                string devProductType = (string)currentDevKey.GetValue("ProductType", "1");

                                // ACREnabled is removed only from printers (ProductType "1", also
                                // the default here), so ProcessACRData can set it again when the
                                // firmware still qualifies.
                                if (devProductType == "1")
                                {
                                    currentDevKey.DeleteValue("ACREnabled", false);
                                }

                                // These are the flags SetKeysforDevices and the SKU code write
                                // only as True, or as False in the IW/PW branches; clearing them
                                // lets each run start from a clean state.
                                currentDevKey.DeleteValue("CarepackExists", false);
                                currentDevKey.DeleteValue("WarrantyNoCarepaq", false);
                                currentDevKey.DeleteValue("ExtendWarrantyPw", false);
                                currentDevKey.DeleteValue("AfterEOS", false);
                                currentDevKey.DeleteValue("DeviceUnderWarranty", false);
                                currentDevKey.DeleteValue("DeviceAfter90days", false);
                                currentDevKey.DeleteValue("BeforeEOS", false);
                                currentDevKey.DeleteValue("RetailerWarranty", false);
                            }
                        }
                    }
                }

                //Set for HKCU key
                using (RegistryKey hkcuDevKey = Registry.CurrentUser.OpenSubKey(@"Software\Velvito-Calmelix\HPSF\Devices"))
                {
                    if (hkcuDevKey != null)
                    {
                        foreach (string devSerialNumber in hkcuDevKey.GetSubKeyNames())
                        {
                            using (RegistryKey currentDevKey = hkcuDevKey.OpenSubKey(devSerialNumber, true))
                            {
                                // In HKCU a device without ProductType defaults to "0", so its
                                // ACREnabled value is kept.
                                string devProductType = (string)currentDevKey.GetValue("ProductType", "0");


                                if (devProductType == "1")
                                {
                                    currentDevKey.DeleteValue("ACREnabled", false);
                                }

                                // WarrantyNoCarepaq, ExtendWarrantyPw and AfterEOS are not cleared
                                // in HKCU here; SetKeysforDevices removes them for a remote device
                                // only when all its warranty dates are known.
                                currentDevKey.DeleteValue("CarepackExists", false);
                                currentDevKey.DeleteValue("DeviceUnderWarranty", false);
                                currentDevKey.DeleteValue("DeviceAfter90days", false);
                                currentDevKey.DeleteValue("BeforeEOS", false);
                                currentDevKey.DeleteValue("RetailerWarranty", false);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in DeleteRegKeyForDevice method:" + ex.Message, DebugLog.IndentType.None);
            }
        }

        public static void CreateTaskToCallProductConfig()
        {
            try
            {
                string productconfigtaskName = "Product Configurator";
                Tasks Task = new Tasks();
                // The task is created once and never updated; an existing task with this name is
                // left as it is.
                if (Task.DoesHPSATaskExist(productconfigtaskName))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Product Configurator task already exists.", DebugLog.IndentType.None);
                    return;
                }
                const bool runWhenItIsReady = true;
                string path = Common.MainAppPath + "Resources\\ProductConfig.exe";
                string taskDescription = "Sets targeting variables based on products configurations";
                // The task starts ProductConfig.exe with /noreport, so runs started by the task
                // skip the PingHP call in Main.
                Task.CreateInstantTask(runWhenItIsReady, path, productconfigtaskName, taskDescription,"/noreport");

            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in CreateTaskToCallProductConfig:" + e.Message, DebugLog.IndentType.None);
            }
        }

        #endregion
    }
    #endregion Main Class
}
