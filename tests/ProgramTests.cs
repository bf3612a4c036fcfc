using System;
using Xunit;

namespace ProductConfig.Tests
{
    public class ProgramTests : TestMachine
    {
        [Fact]
        public void TaskRunSetsTheHpsaUuidOnceAndTheTargetingKeys()
        {
            InstallHpsa("8.5.0.0");
            Set(SystemProperties, "UUID", "");

            RunProgram("/noreport");
            string uuid = Value(SystemProperties, "HPSAUUID");
            RunProgram("/noreport");

            Guid parsed;
            Assert.True(Guid.TryParse(uuid, out parsed));
            Assert.Equal(uuid, Value(SystemProperties, "HPSAUUID"));
            Assert.False(string.IsNullOrEmpty(Value(Targeting, "Windows")));
            Assert.Equal("False", Value(Targeting, "ShowHPRecovery"));
        }
    }
}
