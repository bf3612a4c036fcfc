using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace ProductConfig.Tests
{
    public class ProgramTests : TestMachine
    {
        private const string Task = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree\Product Configurator";
        private static readonly string DebugLogPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
            @"\MellaDor\HP Support Framework\Debug/ProductConfig.log";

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

        [Fact]
        public void ExistingProductConfiguratorTaskIsLeftAsItWas()
        {
            InstallHpsa("8.5.0.0");
            Set(@"Software\Velvito-Calmelix\HPSATest", "Debug", 1);
            Set(Task, "Path", @"C:\old\ProductConfig.exe");
            Set(Task, "Arguments", "/old");

            RunProgram("/noreport");

            Assert.Equal(@"C:\old\ProductConfig.exe", Value(Task, "Path"));
            Assert.Equal("/old", Value(Task, "Arguments"));
            Assert.Contains("Product Configurator task already exists.", File.ReadAllText(DebugLogPath));
        }

        [Fact]
        public void LastRunsPerDeviceKeysAreCleared()
        {
            InstallHpsa("8.5.0.0");
            string[] stale = { "ACREnabled", "CarepackExists", "WarrantyNoCarepaq", "ExtendWarrantyPw", "AfterEOS", "DeviceUnderWarranty", "DeviceAfter90days", "BeforeEOS", "RetailerWarranty" };
            foreach (string name in stale)
            {
                Set(Devices + @"\PRN1", name, "True");
                Set(Devices + @"\NB1", name, "True");
                Set(Registry.CurrentUser, RemoteDevices + @"\PRN2", name, "True");
            }
            Set(Devices + @"\NB1", "ProductType", "2");
            Set(Registry.CurrentUser, RemoteDevices + @"\PRN2", "ProductType", "1");

            RunProgram("/noreport");

            foreach (string name in stale)
            {
                Assert.Null(Value(Devices + @"\PRN1", name));
            }
            Assert.Equal("True", Value(Devices + @"\NB1", "ACREnabled"));
            Assert.Null(Value(Devices + @"\NB1", "WarrantyNoCarepaq"));
            foreach (string name in new[] { "ACREnabled", "CarepackExists", "DeviceUnderWarranty", "DeviceAfter90days", "BeforeEOS", "RetailerWarranty" })
            {
                Assert.Null(Value(Registry.CurrentUser, RemoteDevices + @"\PRN2", name));
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData(@"\PRN1")]
        public void Hpsa7RemovesTheDevicesKey(string device)
        {
            InstallHpsa("7.0.0.0");
            UseComputer("Velvito-Calmelix", "N5Y05UA#ABA", "244");
            if (device != null) Set(Devices + device, "ProductNumber", "F5S44B");

            RunProgram("/noreport");

            Assert.NotNull(Registry.LocalMachine.OpenSubKey(ActiveSupport));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Devices));
        }

        [Theory]
        [InlineData(@"\HP\HP Recovery Manager\rebecca.exe")]
        [InlineData(@"\MellaDor\HP Recovery Manager\rebecca.exe")]
        [InlineData(@"\MellaDor\Recovery\RecoveryMgr.exe")]
        public void ShowHPRecoveryWhenARecoveryManagerIsInstalled(string recoveryManager)
        {
            InstallHpsa("8.5.0.0");
            File.WriteAllText(ProgramFilesPath(recoveryManager), "");

            RunProgram("/noreport");

            Assert.Equal("True", Value(Targeting, "ShowHPRecovery"));
        }

        [Theory]
        [InlineData("8.2.0.0", "9.0.8112.16421", null, null)]
        [InlineData("8.3.0.0", "11.0.9600.19180", "True", "True")]
        public void InternetExplorerAndSupportCenterFlags(string hpsaVersion, string ieVersion, string ie10AndHigher, string showCtsSC)
        {
            InstallHpsa(hpsaVersion);
            Set(@"Software\Microsoft\Internet Explorer", "svcVersion", ieVersion);

            RunProgram("/noreport");

            Assert.Equal(ie10AndHigher, Value(Targeting, "IE10AndHigher"));
            Assert.Equal(showCtsSC, Value(Targeting, "ShowCtsSC"));
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(0, false)]
        public void DebugSwitchLogsTheRun(int debug, bool logged)
        {
            InstallHpsa("8.5.0.0");
            Set(@"Software\Velvito-Calmelix\HPSATest", "Debug", debug);

            RunProgram("/noreport");

            Assert.Equal(logged, File.Exists(DebugLogPath));
            if (logged)
            {
                string log = File.ReadAllText(DebugLogPath);
                Assert.Contains("============Begin ", log);
                Assert.Contains("Calling Close dynamically in ServiceInterface", log);
                Assert.DoesNotContain("Exception in DynamicInvoke.Invoke HP.SupportFramework.ServiceManager.Interfaces.ServiceInterface", log);
                Assert.EndsWith("=================== End Session ===================" + Environment.NewLine, log);
            }
        }

        [Theory]
        [InlineData(new[] { "/noreport" }, true)]
        [InlineData(new[] { "/firstboot" }, true)]
        [InlineData(new[] { "/other" }, false)]
        [InlineData(new string[0], false)]
        [InlineData(null, false)]
        public void OnlyTheAssistantsStartSendsTheReport(string[] args, bool noReport)
        {
            Assert.Equal(noReport, Call(typeof(ProdConfig.Program), "CheckFirstBootORNoReport", new object[] { args }));
        }
    }
}
