using System;
using Microsoft.Win32;
using Xunit;

namespace ProductConfig.Tests
{
    public class DeviceTests : TestMachine
    {
        private const string Ledm = @"\MellaDor\HP Support Framework\Devices\";

        public DeviceTests()
        {
            InstallHpsa("8.5.0.0");
            UseComputer("Velvito-Calmelix", "N5Y05UA#ABA", "244");
        }

        [Fact]
        public void DevicesGetWarrantyKeysFromTheirRecords()
        {
            Set(Devices + @"\CN1", "NickName", "Office laptop");
            Set(Devices + @"\CN1", "ProductType", "2");
            Set(Devices + @"\CN1", "ProductLineCode", "5U");
            WarrantyRecord(Warranty + @"\CN1", "", -200, 365, null, null, 1825);
            Set(Registry.CurrentUser, RemoteDevices + @"\RM1", "NickName", "Home printer");
            Set(Registry.CurrentUser, RemoteDevices + @"\RM1", "ProductType", "1");
            Set(Registry.CurrentUser, RemoteDevices + @"\RM1", "UseFullSerial", "True");
            Set(Registry.CurrentUser, RemoteDevices + @"\RM1", "FullSerialNumber", "RM1FULL");
            WarrantyRecord(Warranty + @"\RM1FULL", "", -395, -30, null, -30, 1825);
            Set(Registry.CurrentUser, RemoteDevices + @"\RM2", "ProductType", "3");
            WarrantyRecord(Warranty + @"\RM2", "", -200, 365, null, null, 1825);

            RunProgram("/noreport");

            Assert.Equal("True", Value(Devices + @"\CN1", "WarrantyNoCarepaq"));
            Assert.Equal("False", Value(Devices + @"\CN1", "CarepackExists"));
            Assert.Null(Value(Devices + @"\CN1", "ExtendWarrantyPw"));
            Assert.Equal(DateTime.Today.AddDays(1825).ToShortDateString(), Value(Devices + @"\CN1", "EOSDate"));
            Assert.Equal("com", Value(Devices + @"\CN1", "ProductAudience"));
            Assert.Equal("True", Value(Devices + @"\CN1", "DeviceUnderWarranty"));
            Assert.Equal("True", Value(Devices + @"\CN1", "DeviceAfter90days"));

            string remote = RemoteDevices + @"\RM1";
            Assert.Equal("True", Value(Registry.CurrentUser, remote, "ExtendWarrantyPw"));
            Assert.Equal("False", Value(Registry.CurrentUser, remote, "CarepackExists"));
            Assert.Null(Value(Registry.CurrentUser, remote, "WarrantyNoCarepaq"));
            Assert.Null(Value(Registry.CurrentUser, remote, "DeviceUnderWarranty"));
            Assert.Equal("True", Value(Registry.CurrentUser, remote, "DeviceAfter90days"));
            Assert.Equal(DateTime.Today.AddDays(1825).ToShortDateString(), Value(Registry.CurrentUser, remote, "EOSDate"));

            Assert.Null(Value(Registry.CurrentUser, RemoteDevices + @"\RM2", "WarrantyNoCarepaq"));
            Assert.Equal("cons", Value(Registry.CurrentUser, RemoteDevices + @"\RM2", "ProductAudience"));
            Assert.Equal("True", Value(Registry.CurrentUser, RemoteDevices + @"\RM2", "DeviceUnderWarranty"));
        }

        [Theory]
        [InlineData("100,457", "True")]
        [InlineData("100,620", null)]
        public void RetailerWarrantyFromTheRecordsMessageCodes(string msgCodes, string retailerWarranty)
        {
            Set(Devices + @"\CN1", "ProductType", "2");
            WarrantyRecord(Warranty + @"\CN1", msgCodes, -200, 365, null, null, 1825);

            RunProgram("/noreport");

            Assert.Equal(retailerWarranty, Value(Devices + @"\CN1", "RetailerWarranty"));
        }

        [Fact]
        public void PrintersGetInkSubscriptionAndAcrFlags()
        {
            // Mono's registry gives subkey names in lower case, and the program names the printers' files after them
            foreach (string printer in new[] { "prn1", "prn2" })
            {
                Set(Devices + @"\" + printer, "NickName", "Printer " + printer);
                Set(Devices + @"\" + printer, "ProductLineCode", "2B");
                Set(Devices + @"\" + printer, "Location", "NET:printer.example");
                Set(Devices + @"\" + printer, "ProductNumber", "F5S44B");
                Set(Devices + @"\" + printer, "ProductType", "1");
                Set(Devices + @"\" + printer, "ACREnabled", "True");
                WriteProgramData(Ledm + printer + @"\ConsumableConfigDyn.xml",
                    "<ccdyn:ConsumableConfigDyn xmlns:ccdyn='urn:test:consumableconfigdyn'><ccdyn:ProductConsumableInfo>" +
                    "<ccdyn:MarkingAgentSubscriptionLevel>instantInk</ccdyn:MarkingAgentSubscriptionLevel></ccdyn:ProductConsumableInfo></ccdyn:ConsumableConfigDyn>");
            }
            WriteProgramData(Ledm + @"prn1\ProductConfigDyn.xml", ProductConfig("SIP1FN1532AR"));
            WriteProgramData(Ledm + @"prn2\ProductConfigDyn.xml", ProductConfig("SIP1FN1400AR"));
            // any file with a plain version of 1.2 or more stands for the IdfClient module
            System.IO.File.Copy(typeof(object).Assembly.Location, ProgramFilesPath(@"\Hewlett-Calmelix\IXVEVO Support Solutions\Modules\HP.SSF.Controllers.IdfClient.dll"));

            RunProgram("/noreport");

            Assert.Equal("instantInk", Value(Devices + @"\prn1", "Masl"));
            Assert.Equal("True", Value(Devices + @"\prn1", "ACREnabled"));
            Assert.Null(Value(Devices + @"\prn2", "ACREnabled"));
        }

        private static string ProductConfig(string firmware)
        {
            return "<prdcfgdyn:ProductConfigDyn xmlns:prdcfgdyn='urn:test:productconfigdyn' xmlns:dd='urn:test:dictionaries'><prdcfgdyn:ProductInformation>" +
                "<dd:Version><dd:Revision>" + firmware + "</dd:Revision></dd:Version></prdcfgdyn:ProductInformation></prdcfgdyn:ProductConfigDyn>";
        }
    }
}
