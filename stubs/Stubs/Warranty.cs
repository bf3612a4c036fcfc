// Stand-in for the maker's HP.Support.ActiveCheckCommon.Warranty, which can't be had:
// the warranty record that the assistant keeps for the host PC and for each device.
using System;
using System.Globalization;
using Microsoft.Win32;

namespace HP.Support.ActiveCheckCommon
{
    public class Warranty
    {
        #region variables
        private const string WarrantyKeyPath = @"SOFTWARE\Velvito-Calmelix\HPActiveSupport\HPSF\Warranty";

        private UserDevice userDevice = new UserDevice();
        private bool isLoaded;
        private string msgCodes;
        private DateTime wsd, wed, ced, oed, eos;
        #endregion variables

        /// <summary>
        /// The device whose record is read; null stands for the host PC
        /// </summary>
        public UserDevice UserDevice
        {
            get { return userDevice; }
            set { userDevice = value ?? new UserDevice(); }
        }

        public string MsgCodes { get { Load(); return msgCodes; } }
        public DateTime WSD { get { Load(); return wsd; } }
        public DateTime WED { get { Load(); return wed; } }
        public DateTime CED { get { Load(); return ced; } }
        public DateTime OED { get { Load(); return oed; } }
        public DateTime EOS { get { Load(); return eos; } }

        /// <summary>
        /// Forgets the values read, so that the next read takes them from the record of the current UserDevice
        /// </summary>
        public void CleanData()
        {
            isLoaded = false;
        }

        /// <summary>
        /// returns the end of support date of the record, DateTime.MinValue when it has none
        /// </summary>
        public DateTime GetDefaultEOS()
        {
            return EOS;
        }

        private void Load()
        {
            if (isLoaded) return;

            string keyPath = WarrantyKeyPath;
            if (!string.IsNullOrEmpty(userDevice.SerialNumber))
            {
                keyPath += @"\" + (string.IsNullOrEmpty(userDevice.FullSerialNumber) ? userDevice.SerialNumber : userDevice.FullSerialNumber);
            }

            using (RegistryKey warrantyKey = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                msgCodes = warrantyKey == null ? "" : Convert.ToString(warrantyKey.GetValue("MsgCodes", ""));
                wsd = ReadDate(warrantyKey, "WSD");
                wed = ReadDate(warrantyKey, "WED");
                ced = ReadDate(warrantyKey, "CED");
                oed = ReadDate(warrantyKey, "OED");
                eos = ReadDate(warrantyKey, "EOS");
            }
            isLoaded = true;
        }

        private static DateTime ReadDate(RegistryKey warrantyKey, string valueName)
        {
            DateTime date;
            if (warrantyKey != null && DateTime.TryParseExact(Convert.ToString(warrantyKey.GetValue(valueName, "")), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            return DateTime.MinValue;
        }
    }
}
