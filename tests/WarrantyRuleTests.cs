using ProdConfig;
using Xunit;

namespace ProductConfig.Tests
{
    /// <summary>
    /// The conditions of the warranty keys, on the host's warranty record (days from today; null where the record has no such date)
    /// </summary>
    public class WarrantyRuleTests : TestMachine
    {
        private static bool HostMeets(string condition)
        {
            return (bool)Call(typeof(Program), condition, new object[] { null });
        }

        [Theory]
        [InlineData("", 30, null, true)]
        [InlineData("100,620", 30, null, false)]
        [InlineData("", 10, null, false)]
        [InlineData("", 30, 100, false)]
        [InlineData("", null, null, false)]
        public void WarrantyNoCarepaq(string msgCodes, int? wed, int? ced, bool expected)
        {
            WarrantyRecord(Warranty, msgCodes, -300, wed, ced, null, 1825);

            Assert.Equal(expected, HostMeets("IsConditionMeetForIWKey"));
        }

        [Theory]
        [InlineData(true, "", -30, 1825, true)]
        [InlineData(true, "", -90, 1825, false)]
        [InlineData(false, "", -90, 1825, true)]
        [InlineData(false, "", -400, 1825, false)]
        [InlineData(false, "", 10, 1825, false)]
        [InlineData(false, "", -30, 200, false)]
        [InlineData(false, "453", -30, 1825, false)]
        public void ExtendWarrantyPw(bool isAPJ, string msgCodes, int oed, int eos, bool expected)
        {
            WarrantyRecord(Warranty, msgCodes, -800, oed, null, oed, eos);

            Assert.Equal(expected, (bool)Call(typeof(Program), "IsConditionMeetForPwKey", isAPJ, null));
        }

        [Theory]
        [InlineData(0, -100, true)]
        [InlineData(100, -100, false)]
        [InlineData(-10, 10, false)]
        public void AfterEOS(int eos, int oed, bool expected)
        {
            WarrantyRecord(Warranty, "", -1500, oed, null, oed, eos);

            Assert.Equal(expected, HostMeets("IsConditionMeetForEOLKey"));
        }

        [Theory]
        [InlineData(-400, -10, 10, true)]
        [InlineData(-400, 10, -10, true)]
        [InlineData(-100, -10, null, true)]
        [InlineData(-200, -10, null, false)]
        [InlineData(-400, -10, -1, false)]
        public void DeviceUnderWarranty(int wsd, int wed, int? ced, bool expected)
        {
            WarrantyRecord(Warranty, "", wsd, wed, ced, null, null);

            Assert.Equal(expected, HostMeets("IsDeviceUnderWarranty"));
        }

        [Theory]
        [InlineData(-100, 265, true)]
        [InlineData(-50, 315, false)]
        [InlineData(-100, null, false)]
        public void DeviceAfter90days(int wsd, int? wed, bool expected)
        {
            WarrantyRecord(Warranty, "", wsd, wed, null, null, null);

            Assert.Equal(expected, HostMeets("IsDeviceAfter90days"));
        }

        [Theory]
        [InlineData(-800, 365, true)]
        [InlineData(-800, 100, false)]
        [InlineData(-300, 1000, false)]
        [InlineData(-800, null, false)]
        public void BeforeEOS(int wed, int? eos, bool expected)
        {
            WarrantyRecord(Warranty, "", wed - 365, wed, null, null, eos);

            Assert.Equal(expected, HostMeets("IsBeforeEOS"));
        }
    }
}
