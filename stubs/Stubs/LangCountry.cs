// Stand-in for the maker's WarrantyObjectChecker.LangCountry, which can't be had:
// the current user's country from the framework's current region.
using System.Globalization;

namespace WarrantyObjectChecker
{
    public class LangCountry
    {
        /// <summary>
        /// returns the current user's two-letter country code
        /// </summary>
        public string GetCountryCodeForCurrentUser()
        {
            return RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }
    }
}
