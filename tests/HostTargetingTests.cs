using System;
using Microsoft.Win32;
using ProdConfig;
using Xunit;

namespace ProductConfig.Tests
{
    public class HostTargetingTests : TestMachine
    {
        public HostTargetingTests()
        {
            InstallHpsa("8.5.0.0");
            Set(ActiveSupport, "ProductType", "Notebook");
            WarrantyRecord(Warranty, "", -200, 365, null, null, 1825);
        }

        [Fact]
        public void MakersNotebookGetsItsHostKeys()
        {
            UseComputer("Velvito-Calmelix", "N5Y05UA#ABA", "244");

            RunProgram("/noreport");

            Assert.Equal(DateTime.Today.AddDays(1825).ToShortDateString(), Value(Devices, "EOSDate"));
            Assert.Equal("N5Y05UA#ABA", Value(ActiveSupport, "ProductID"));
            Assert.Equal("8079", Value(ActiveSupport, "SysID"));
            Assert.Equal("cons", Value(ActiveSupport, "ProductAudience"));
            Assert.Equal("True", Value(Targeting, "DeviceUnderWarranty"));
            Assert.Equal("True", Value(Targeting, "WarrantyNoCarepaq"));
            Assert.Equal("True", Value(Devices, "WarrantyNoCarepaq"));
            Assert.Null(Value(Targeting, "ExtendWarrantyPw"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(ActiveSupport + @"\HPHC"));
        }

        [Fact]
        public void OtherMakersComputerGetsNoHostKeysAndLosesItsEosDate()
        {
            UseComputer("Contoso", "N5Y05UA#ABA", "244");
            Set(Devices, "EOSDate", "01/01/2031");

            RunProgram("/noreport");

            Assert.Null(Value(Devices, "EOSDate"));
            Assert.Null(Value(ActiveSupport, "ProductID"));
            Assert.Null(Value(ActiveSupport, "SysID"));
            Assert.Null(Value(ActiveSupport, "ProductAudience"));
            Assert.Null(Value(Targeting, "DeviceUnderWarranty"));
            Assert.Null(Value(Targeting, "WarrantyNoCarepaq"));
        }
    

        [Theory]
        [InlineData("8.3.0.0", "SIM1", "2", null)]
        [InlineData("8.5.0.0", "OLD", null, "True")]
        public void HostTargetingKeysFollowTheHpsaVersion(string hpsaVersion, string activeCheckSysId, string devicesProductType, string noAV)
        {
            InstallHpsa(hpsaVersion);
            UseComputer("Velvito-Calmelix", "N5Y05UA#ABA", "244");
            Set(ActiveSupport + @"\HPHC", "Lang", "en-US");
            Set(@"Software\Velvito-Calmelix\HPSATest", "SimulateSysID", "SIM1");
            Set(@"Software\Velvito-Calmelix\CPSS8\ActiveCheck", "SysID", "OLD");
            Set(@"SOFTWARE\StarSoftComm\CooCare4", null, null);
            Set(ActiveSupport + @"\HPSF\ObjectState", "McAfeeNoAV_A", "1");

            RunProgram("/noreport");

            Assert.Equal("SIM1", Value(ActiveSupport, "SysID"));
            Assert.Equal(activeCheckSysId, Value(@"Software\Velvito-Calmelix\CPSS8\ActiveCheck", "SysID"));
            Assert.Equal(devicesProductType, Value(Devices, "ProductType"));
            Assert.Equal("True", Value(Targeting, "ShowEService"));
            Assert.Equal("True", Value(Devices, "ShowEService"));
            Assert.Equal(noAV, Value(Targeting, "NoAV"));
            Assert.Equal("True", Value(Targeting, "HPSureHeal"));
        }

        [Theory]
        [InlineData("Notebook", null)]
        [InlineData("Desktop", "True")]
        public void OnlyANotebookNeedsItsProductAndCountryInOneRegion(string productType, string warrantyNoCarepaq)
        {
            Set(ActiveSupport, "ProductType", productType);
            UseComputer("Velvito-Calmelix", "N5Y05UA#ABU", "244");

            RunProgram("/noreport");

            Assert.Equal(warrantyNoCarepaq, Value(Targeting, "WarrantyNoCarepaq"));
        }

        [Theory]
        [InlineData("N5Y05UA#ABU", "244", new[] { "ABU", "NA", "ABA", "EMEA" })]
        [InlineData("N5Y05UA#ABJ", "122", new[] { "ABJ", "APJ", "ABJ", "APJ" })]
        [InlineData("N5Y05UA#ABA", "999999", new[] { "ABA", "", "", "NA" })]
        [InlineData("N5Y05UA", "244", new[] { "", "", "", "" })]
        public void RegionsOfTheProductAndTheCountry(string sku, string nation, string[] regionInfos)
        {
            UseComputer("Velvito-Calmelix", sku, nation);

            Assert.Equal(regionInfos, Call(typeof(Program), "GetRegionInfoForIwPw", true));
        }

        [Theory]
        [InlineData("244", "US")]
        [InlineData("122", "JP")]
        [InlineData("271", "RS")]
        [InlineData("999999", "XX")]
        [InlineData(null, "NULL")]
        public void UsersCountryFromTheirGeoId(string nation, string country)
        {
            UseComputer("Velvito-Calmelix", "N5Y05UA#ABA", nation);

            Assert.Equal(country, UserLocation.GetLocation());
        }
    }
}
