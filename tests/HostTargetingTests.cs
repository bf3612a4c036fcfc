using System;
using Xunit;

namespace ProductConfig.Tests
{
    public class HostTargetingTests : TestMachine
    {
        public HostTargetingTests()
        {
            InstallHpsa("8.5.0.0");
            Set(ActiveSupport, "ProductType", "Notebook");
            Set(Warranty, "WSD", Day(-200));
            Set(Warranty, "WED", Day(365));
            Set(Warranty, "EOS", Day(1825));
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
    }
}
