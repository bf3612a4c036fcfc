// Stand-in for the maker's hardware utility hputilsLib.CaslCommandClass, a COM library for a device this machine
// lacks: "Battery.Info" reads the batteries from Linux's power-supply class folder, /sys/class/power_supply,
// or the folder that the environment variable POWER_SUPPLY_PATH names.
using System;
using System.IO;
using System.Linq;
using System.Security;

namespace hputilsLib
{
    public class CaslCommandClass
    {
        /// <summary>
        /// Runs command; for "Battery.Info" result is an XML document with the DesignCapacity, LastFullChargeCapacity
        /// and CTLabel of battery index (0 the first battery by name), or an empty string when there is no such battery
        /// </summary>
        public void Execute(string command, byte index, ref object result)
        {
            result = string.Empty;
            if (command != "Battery.Info") return;

            string powerSupplyPath = Environment.GetEnvironmentVariable("POWER_SUPPLY_PATH");
            if (string.IsNullOrEmpty(powerSupplyPath)) powerSupplyPath = "/sys/class/power_supply";
            if (!Directory.Exists(powerSupplyPath)) return;

            string[] batteries = Directory.GetDirectories(powerSupplyPath).Where(supply => Read(supply, "type") == "Battery").OrderBy(supply => supply, StringComparer.Ordinal).ToArray();
            if (index >= batteries.Length) return;

            string battery = batteries[index];
            long design, lastFull;
            if (!(long.TryParse(Read(battery, "charge_full_design"), out design) && long.TryParse(Read(battery, "charge_full"), out lastFull)) &&
                !(long.TryParse(Read(battery, "energy_full_design"), out design) && long.TryParse(Read(battery, "energy_full"), out lastFull)))
            {
                return;
            }
            // µAh or µWh, reported in mAh or mWh
            design /= 1000;
            lastFull /= 1000;

            result = "<?xml version=\"1.0\" encoding=\"utf-8\"?><BatteryInfo><DesignCapacity>" + design + "</DesignCapacity><LastFullChargeCapacity>" + lastFull +
                "</LastFullChargeCapacity><CTLabel>" + SecurityElement.Escape(Read(battery, "serial_number")) + "</CTLabel></BatteryInfo>";
        }

        private static string Read(string folder, string attribute)
        {
            string path = Path.Combine(folder, attribute);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        }
    }
}
