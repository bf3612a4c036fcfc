/*
 * Pairs a CTLabel string with a list of Capacity entries; data only, no logic.
 */
using System.Collections.Generic;

namespace ProductConfig
{
    public class BatteryInfo
    {
        public string CTLabel { get; set; }
        public List<Capacity> ChargeCapacity { get; set; }
    }
}
