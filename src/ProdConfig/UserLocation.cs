/*
 * Reads the Windows Geo "Nation" value for a user and turns it into a two-letter code. GetLocation
 * first asks WMI for the owner SID of a named process. If that yields nothing, it takes the
 * logged-on user name from Win32_ComputerSystem and translates it to a SID. That SID names the
 * user's hive under HKEY_USERS, where Control Panel\International\Geo is read, and GetLocationCode
 * maps the Nation value with a string switch. A missing key or any exception gives "NULL", while
 * an unmapped value gives "XX".
 */
using System;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Xml.Schema;
using System.Linq;
using System.Net.NetworkInformation;

namespace ProdConfig
{
    /// <summary>
    /// Only static members and no fields. GetLocation is the only non-private method, and it calls
    /// the others in this order: owner SID lookup, user-name fallback, SID translation, then code
    /// lookup.
    /// </summary>
    class UserLocation
    {
        /// <summary>
        /// Returns the mapped code, "XX" for an unmapped Nation value, or "NULL" when the Geo key
        /// is absent or any step throws. For example, a Nation value of "244" traced through
        /// GetLocationCode returns "US".
        /// </summary>
        public static string GetLocation()
        {
            try
            {
                string location, userfriendlyvalue;
                string regSubPath = "";
                // An empty result means either that no matching process is running or that the WMI
                // call failed; both take the fallback below.
                string SID = GetSIDValue();
                if (string.IsNullOrEmpty(SID)) //HPSF process not running. Get Logged on user and his SID
                {
                    // If the user lookup fails it returns the text "NULL". getSID returns ""
                    // whenever translation throws, so SID ends up empty rather than null.
                    SID = getSID(getLoggedOnUser());
                }

                // A loaded user hive sits under HKEY_USERS with the SID as its key name. So a SID
                // of the form S-1-5-21-… gives S-1-5-21-…\Control Panel\International\Geo.
                regSubPath = SID + "\\Control Panel\\International\\Geo";
                userfriendlyvalue = "Nation";
                // OpenSubKey opens read-only and returns null instead of throwing when the path is
                // missing, which is why the null test below exists.
                using (RegistryKey rky = Registry.Users.OpenSubKey(regSubPath))
                {
                    if (rky == null)
                        return "NULL";

                    // If the Nation value is missing, GetValue returns null and ToString throws;
                    // the outer catch then turns this into "NULL".
                    location = rky.GetValue(userfriendlyvalue).ToString();
                }
                return (GetLocationCode(location));
            }
            catch
            {
                // Exceptions from WMI, SID translation and registry access all collapse into the
                // same "NULL" string, so a caller cannot tell the causes apart.
                return "NULL";

            }
        }

        /// <summary>
        /// Returns the owner SID of the first process matched by the WMI query, or "" when none
        /// matches or the query throws.
        /// </summary>
        private static string GetSIDValue()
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
                    // The return inside the loop ends it after one pass. With several matching
                    // processes, the SID therefore comes from whichever one WMI lists first.
                    foreach (ManagementObject mo in processes)
                    {
                        String[] args = new String[1];
                        // Win32_Process.GetOwnerSid has one out parameter, and InvokeMethod copies
                        // out parameters back into the array passed in, so args[0] holds the SID
                        // string after the call.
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
            // Reached only when the collection reports a nonzero count but enumerates no object.
            return SID;
        }

        /// <summary>
        /// Reads UserName from Win32_ComputerSystem and strips any domain prefix. It returns "NULL"
        /// on any failure, including a null UserName, whose ToString throws.
        /// </summary>
        private static string getLoggedOnUser()
        {
            try
            {
                string username = "";
                ObjectQuery oQuery = new ObjectQuery("SELECT * FROM Win32_ComputerSystem");
                using (ManagementObjectSearcher mObjSearch = new ManagementObjectSearcher(oQuery))
                using (ManagementObjectCollection mObjCollection = mObjSearch.Get())
                {
                    // If several objects come back, the last one's value is kept.
                    foreach (ManagementObject mObj in mObjCollection)
                    {
                        username = mObj["UserName"].ToString();//this will return like Domain\UserName.
                    }
                }
                return username.Substring(username.LastIndexOf('\\') + 1);
            }
            catch
            {
                return "NULL";
            }
        }

        /// <summary>
        /// Translates an account name to its SID in S-1-… string form. Returns "" when the name
        /// cannot be resolved or translation throws for any other reason.
        /// </summary>
        private static string getSID(string userAccount)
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
        /// Exact text match of the Nation value. Leading zeros, whitespace or any unlisted number
        /// fall through to "XX". Long values such as "10028789" are compared as text like the rest.
        /// </summary>
        private static string GetLocationCode(string geoID)
        {
            switch (geoID)
            {
                case "3": return "AF";
                case "6": return "AL";
                case "8": return "AD";
                case "9": return "AO";
                case "10": return "AS";
                case "10028789": return "AX";
                case "4": return "DZ";
                case "15": return "AI";
                case "2": return "AG";
                case "11": return "AR";
                case "7": return "AM";
                case "1": return "AW";
                case "12": return "AU";
                case "14": return "AT";
                case "5": return "AZ";
                case "19": return "BW";
                case "22": return "BS";
                case "17": return "BH";
                case "23": return "BD";
                case "18": return "BB";
                case "28": return "BJ";
                case "161832258": return "BQ";
                case "29": return "BY";
                case "21": return "BE";
                case "24": return "BZ";
                case "20": return "BM";
                case "26": return "BO";
                case "27": return "MM";
                case "25": return "BA";
                case "32": return "BR";
                case "34": return "BT";
                case "35": return "BG";
                case "37": return "BN";
                case "38": return "BI";
                case "40": return "KH";
                case "39": return "CA";
                case "41": return "TD";
                case "43": return "CG";
                case "44": return "CD";
                case "47": return "KY";
                case "46": return "CL";
                case "45": return "CN";
                case "49": return "CM";
                case "273": return "CW";
                case "50": return "KM";
                case "135": return "CX";
                case "48": return "CC";
                case "51": return "CO";
                case "58": return "CK";
                case "54": return "CR";
                case "55": return "CF";
                case "56": return "CU";
                case "57": return "CV";
                case "108": return "HR";
                case "59": return "CY";
                case "75": return "CZ";
                case "61": return "DK";
                case "62": return "DJ";
                case "63": return "DM";
                case "65": return "DO";
                case "66": return "EC";
                case "67": return "EG";
                case "69": return "GQ";
                case "71": return "ER";
                case "72": return "SV";
                case "73": return "ET";
                case "70": return "EE";
                case "78": return "FJ";
                case "77": return "FI";
                case "80": return "FM";
                case "81": return "FO";
                case "84": return "FR";
                case "76": return "GF";
                case "86": return "GM";
                case "87": return "GA";
                case "88": return "GE";
                case "94": return "DE";
                case "89": return "GH";
                case "98": return "GR";
                case "90": return "GI";
                case "91": return "GD";
                case "93": return "GL";
                case "96": return "GP";
                case "99": return "GT";
                case "100": return "GN";
                case "101": return "GY";
                case "103": return "HT";
                case "106": return "HN";
                case "104": return "HK";
                case "109": return "HU";
                case "110": return "IS";
                case "113": return "IN";
                case "114": return "IO";
                case "111": return "ID";
                case "116": return "IR";
                case "119": return "CI";
                case "121": return "IQ";
                case "68": return "IE";
                case "117": return "IL";
                case "118": return "IT";
                case "124": return "JM";
                case "122": return "JP";
                case "126": return "JO";
                case "137": return "KZ";
                case "129": return "KE";
                case "131": return "KP";
                case "133": return "KI";
                case "134": return "KR";
                case "136": return "KW";
                case "130": return "KG";
                case "138": return "LA";
                case "140": return "LV";
                case "139": return "LB";
                case "141": return "LT";
                case "142": return "LR";
                case "145": return "LI";
                case "146": return "LS";
                case "147": return "LU";
                case "148": return "LY";
                case "199": return "MH";
                case "151": return "MO";
                case "149": return "MG";
                case "167": return "MY";
                case "160": return "MU";
                case "165": return "MV";
                case "166": return "MX";
                case "152": return "MD";
                case "156": return "MW";
                case "158": return "MC";
                case "154": return "MN";
                case "155": return "MS";
                case "157": return "ML";
                case "159": return "MA";
                case "162": return "MR";
                case "163": return "MT";
                case "176": return "NL";
                case "168": return "MZ";
                case "169": return "AN";
                case "170": return "NC";
                case "178": return "NP";
                case "180": return "NR";
                case "183": return "NZ";
                case "182": return "NI";
                case "173": return "NE";
                case "175": return "NG";
                case "52": return "MP";
                case "177": return "NO";
                case "164": return "OM";
                case "190": return "PK";
                case "161498099": return "PS";
                case "192": return "PA";
                case "194": return "PG";
                case "185": return "PY";
                case "187": return "PE";
                case "195": return "PW";
                case "196": return "GW";
                case "201": return "PH";
                case "191": return "PL";
                case "193": return "PT";
                case "202": return "PR";
                case "197": return "QA";
                case "198": return "RE";
                case "200": return "RO";
                case "203": return "RU";
                case "204": return "RW";
                case "207": return "KN";
                case "208": return "SC";
                case "210": return "SN";
                case "214": return "SM";
                case "276": return "SS";
                case "30967": return "SX";
                case "218": return "LC";
                case "248": return "VC";
                case "259": return "WS";
                case "205": return "SA";
                case "215": return "SG";
                case "143": return "SK";
                case "212": return "SI";
                case "213": return "SL";
                case "30": return "SB";
                case "209": return "ZA";
                case "216": return "SO";
                case "217": return "ES";
                case "219": return "SD";
                case "42": return "LK";
                case "181": return "SR";
                case "220": return "SJ";
                case "221": return "SE";
                case "222": return "SY";
                case "223": return "CH";
                case "232": return "TG";
                case "237": return "TW";
                case "228": return "TJ";
                case "227": return "TH";
                case "7299303": return "TL";
                case "225": return "TT";
                case "231": return "TO";
                case "233": return "ST";
                case "234": return "TN";
                case "235": return "TR";
                case "236": return "TV";
                case "238": return "TM";
                case "239": return "TZ";
                case "229": return "TC";
                case "240": return "UG";
                case "241": return "UA";
                case "224": return "AE";
                case "242": return "GB";
                case "244": return "US";
                case "245": return "BF";
                case "246": return "UY";
                case "247": return "UZ";
                case "174": return "VU";
                case "206": return "PM";
                case "249": return "VE";
                case "251": return "VN";
                case "250": return "VG";
                case "252": return "VI";
                case "253": return "VA";
                case "254": return "NA";
                case "257": return "EH";
                case "260": return "SZ";
                case "261": return "YE";
                case "263": return "ZM";
                case "264": return "ZW";
                case "269": return "RS";
                case "270": return "ME";
                // Both "269" and "271" give "RS", so one code can come from more than one value.
                case "271": return "RS";
                case "301": return "AQ";
                case "306": return "BV";
                case "315": return "FK";
                case "318": return "PF";
                case "319": return "TF";
                case "322": return "GU";
                case "324": return "GG";
                case "325": return "HM";
                case "328": return "JE";
                case "330": return "MQ";
                case "331": return "YT";
                case "335": return "NU";
                case "336": return "NF";
                case "339": return "PN";
                case "342": return "GS";
                case "343": return "SH";
                case "347": return "TK";
                case "352": return "WF";
                case "15126": return "IM";
                case "19618": return "MK";
                case "31706": return "MF";
                case "161832015": return "BL";
                case "161832256": return "UM";
                // Unmapped input, including null or an empty string, yields "XX". This differs
                // from the "NULL" that GetLocation uses for lookup failures.
                default: return "XX";
            }
        }
    }
}
