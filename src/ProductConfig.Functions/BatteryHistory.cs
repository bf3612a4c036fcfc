/*
 * Holds a settable list of BatteryInfo entries; it has no behavior of its own.
 */
using System.Collections.Generic;

namespace ProductConfig
{
    public class BatteryHistory
    {
        public List<BatteryInfo> Batteries { get; set; }
    }
}
