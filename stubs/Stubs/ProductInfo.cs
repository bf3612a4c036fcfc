// Stand-in for the maker's HP.Support.ActiveCheckCommon.ProductInfo, which can't be had:
// whether the computer is one of the maker's premium models, from its WMI model name.
using System;
using System.Linq;
using System.Management;

namespace HP.Support.ActiveCheckCommon
{
    public class ProductInfo
    {
        private static readonly string[] PremiumFamilies = { "Spectre", "ENVY", "OMEN", "EliteBook", "ZBook", "Dragonfly" };

        /// <summary>
        /// true when the model name names a premium family; false when it can't be read
        /// </summary>
        public bool IsPremiumProduct
        {
            get
            {
                try
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Model FROM Win32_ComputerSystem"))
                    {
                        foreach (ManagementObject computer in searcher.Get())
                        {
                            string model = Convert.ToString(computer["Model"]);
                            return PremiumFamilies.Any(family => model.IndexOf(family, StringComparison.OrdinalIgnoreCase) >= 0);
                        }
                    }
                }
                catch (Exception)
                {
                }
                return false;
            }
        }
    }
}
