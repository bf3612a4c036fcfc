using System;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace ProductConfig.Tests
{
    public class BatteryTests : TestMachine
    {
        private readonly string battery;

        public BatteryTests()
        {
            InstallHpsa("8.5.0.0");
            Set(ActiveSupport, "ProductType", "Notebook");
            UseComputer("Velvito-Calmelix", "N5Y05UA#ABA", "244");

            battery = Path.Combine(ProgramFiles, "power_supply", "BAT0");
            Directory.CreateDirectory(battery);
            File.WriteAllText(Path.Combine(battery, "type"), "Battery\n");
            File.WriteAllText(Path.Combine(battery, "serial_number"), "41167\n");
            File.WriteAllText(Path.Combine(battery, "charge_full_design"), "4000000\n");
            Environment.SetEnvironmentVariable("POWER_SUPPLY_PATH", Path.GetDirectoryName(battery));

            // the battery utility where an HPSA 8 install has it
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Interop.hputilsLib.dll"),
                ProgramFilesPath(@"\HP\Shared\Net4.5\Interop.hputilsLib.dll"));
        }

        [Fact]
        public void NotebookKeepsOneHistoryEntryADayForEachBattery()
        {
            string today = DateTime.Today.ToString("yyyyMMdd");
            File.WriteAllText(Path.Combine(battery, "charge_full"), "3000000\n");
            StartProgram("/noreport");

            Assert.Equal("75", Value(Devices, "Bc1"));
            Assert.Equal(today, Value(Devices, "Bc1Date"));
            Assert.Null(Value(Devices, "Bc2"));

            File.WriteAllText(Path.Combine(battery, "charge_full"), "2000000\n");
            StartProgram("/noreport");

            string historyPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\HP Support Framework\Devices\BatteryHistory.json";
            BatteryHistory history = new JavaScriptSerializer().Deserialize<BatteryHistory>(File.ReadAllText(historyPath));
            BatteryInfo info = Assert.Single(history.Batteries);
            Assert.Equal("41167", info.CTLabel);
            Capacity capacity = Assert.Single(info.ChargeCapacity);
            Assert.Equal(today, capacity.D);
            Assert.Equal("50", capacity.C);
            Assert.Equal("50", Value(Devices, "Bc1"));
        }

        [Fact]
        public void NotebookBatteryOfMoreThan32767mWhIsChecked()
        {
            File.Delete(Path.Combine(battery, "charge_full_design"));
            File.WriteAllText(Path.Combine(battery, "energy_full_design"), "56000000\n");
            File.WriteAllText(Path.Combine(battery, "energy_full"), "48000000\n");
            StartProgram("/noreport");

            Assert.Equal("85", Value(Devices, "Bc1"));
        }
    }
}
