using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// Mono's registry is machine-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProductConfig.Tests
{
    /// <summary>
    /// The machine a test prepares for a run of ProductConfig: registry values, a Program Files folder and the files
    /// the program reads. It removes what the test and the run wrote when the test ends.
    /// </summary>
    public abstract class TestMachine : IDisposable
    {
        public const string ActiveSupport = @"Software\Velvito-Calmelix\HPActiveSupport";
        public const string Devices = ActiveSupport + @"\Devices";
        public const string Targeting = ActiveSupport + @"\HPSF\Targeting";
        public const string Warranty = ActiveSupport + @"\HPSF\Warranty";
        public const string SystemProperties = @"Software\Velvito-Calmelix\System Properties";
        public const string RemoteDevices = @"Software\Velvito-Calmelix\HPSF\Devices";
        public const string UserSid = "S-1-5-21-1004336348-1177238915-682003330-1001";

        private static readonly string[] ProgramKeys = { @"Software\Velvito-Calmelix", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree\Product Configurator" };
        private readonly List<KeyValuePair<RegistryKey, string>> writtenKeys = new List<KeyValuePair<RegistryKey, string>>();

        /// <summary>
        /// The folder that stands for Program Files (x86) in this test
        /// </summary>
        protected readonly string ProgramFiles = Path.Combine(Path.GetTempPath(), "pc-test-" + Guid.NewGuid().ToString("N"));

        protected TestMachine()
        {
            Clean();
            Directory.CreateDirectory(ProgramFiles);
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", ProgramFiles + Path.DirectorySeparatorChar);
        }

        public void Dispose()
        {
            Clean();
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            Environment.SetEnvironmentVariable("POWER_SUPPLY_PATH", null);
            foreach (KeyValuePair<RegistryKey, string> key in writtenKeys)
            {
                key.Key.DeleteSubKeyTree(key.Value, false);
            }
            Directory.Delete(ProgramFiles, true);
        }

        /// <summary>
        /// HPActiveSupport of the given HPSA version, with its HPSF ConfigVersion and Devices key
        /// </summary>
        protected void InstallHpsa(string version)
        {
            Set(Devices, null, null);
            Set(ActiveSupport, "Version", version);
            Set(ActiveSupport + @"\HPSF", "ConfigVersion", version.Substring(0, 3));
        }

        /// <summary>
        /// A computer of the given maker in the WMI stand-in's repository, with its logged-on user, SKU, baseboard and
        /// Windows 10, and an HPSF.exe owned by that user, whose country (a GeoID) is set under HKEY_USERS
        /// </summary>
        protected void UseComputer(string manufacturer, string sku, string nation)
        {
            UseWmi("<Instance Class='Win32_ComputerSystem'><Property Name='Manufacturer'>" + manufacturer + "</Property>" +
                "<Property Name='UserName'>PC\\alice</Property><Property Name='Model'>Velvito-Calmelix ProBook 450</Property></Instance>" +
                "<Instance Class='MS_SystemInformation'><Property Name='SystemSKU'>" + sku + "</Property></Instance>" +
                "<Instance Class='Win32_BaseBoard'><Property Name='Product'>8079</Property></Instance>" +
                "<Instance Class='Win32_OperatingSystem'><Property Name='Version'>10.0.19045</Property></Instance>" +
                "<Instance Class='Win32_Process'><Property Name='Name'>HPSF.exe</Property><Property Name='ProcessId' Type='UInt32'>4242</Property>" +
                "<Method Name='GetOwnerSid'><Out>" + UserSid + "</Out></Method></Instance>");
            if (nation != null) Set(Registry.Users, UserSid + @"\Control Panel\International\Geo", "Nation", nation);
        }

        protected void UseWmi(string instances)
        {
            string repositoryPath = Path.Combine(ProgramFiles, "wmi.xml");
            File.WriteAllText(repositoryPath, "<Repository>" + instances + "</Repository>");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repositoryPath);
        }

        /// <summary>
        /// a date offset from today, in the warranty record's form
        /// </summary>
        protected static string Day(int daysFromToday)
        {
            return DateTime.Today.AddDays(daysFromToday).ToString("yyyyMMdd");
        }

        /// <summary>
        /// A warranty record at recordKey (Warranty, or its subkey for a device), its dates given in days from today
        /// and left out where null
        /// </summary>
        protected void WarrantyRecord(string recordKey, string msgCodes, int? wsd, int? wed, int? ced, int? oed, int? eos)
        {
            Set(recordKey, "MsgCodes", msgCodes);
            if (wsd.HasValue) Set(recordKey, "WSD", Day(wsd.Value));
            if (wed.HasValue) Set(recordKey, "WED", Day(wed.Value));
            if (ced.HasValue) Set(recordKey, "CED", Day(ced.Value));
            if (oed.HasValue) Set(recordKey, "OED", Day(oed.Value));
            if (eos.HasValue) Set(recordKey, "EOS", Day(eos.Value));
        }

        protected void Set(string keyPath, string name, object value)
        {
            Set(Registry.LocalMachine, keyPath, name, value);
        }

        protected void Set(RegistryKey hive, string keyPath, string name, object value)
        {
            string path = null;
            foreach (string part in keyPath.Split('\\'))
            {
                path = path == null ? part : path + @"\" + part;
                using (RegistryKey existing = hive.OpenSubKey(path))
                {
                    if (existing != null) continue;
                }
                writtenKeys.Add(new KeyValuePair<RegistryKey, string>(hive, path));
                break;
            }

            using (RegistryKey key = hive.CreateSubKey(keyPath))
            {
                if (name != null) key.SetValue(name, value);
            }
        }

        /// <summary>
        /// The Windows path the program builds below Program Files (x86), one file name in this test's folder
        /// </summary>
        protected static string ProgramFilesPath(string windowsPath)
        {
            return Environment.GetEnvironmentVariable("ProgramFiles(x86)") + windowsPath;
        }

        /// <summary>
        /// Writes a file under the Windows path the program builds below CommonApplicationData: File.Exists looks for
        /// that one file name, while XmlDocument.Load reads the path its URI makes of it, with the backslashes as folders
        /// </summary>
        protected static void WriteProgramData(string windowsPath, string text)
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + windowsPath;
            File.WriteAllText(path, text);
            Directory.CreateDirectory(Path.GetDirectoryName(path.Replace('\\', '/')));
            File.WriteAllText(path.Replace('\\', '/'), text);
        }

        protected static string Value(string keyPath, string name)
        {
            return Value(Registry.LocalMachine, keyPath, name);
        }

        protected static string Value(RegistryKey hive, string keyPath, string name)
        {
            using (RegistryKey key = hive.OpenSubKey(keyPath))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? null : Convert.ToString(value);
            }
        }

        /// <summary>
        /// Starts ProductConfig the way its task or the assistant does
        /// </summary>
        protected static void RunProgram(params string[] args)
        {
            Call(typeof(ProdConfig.Program), "Main", new object[] { args });
        }

        /// <summary>
        /// Starts ProductConfig.exe in a process of its own, as its scheduled task does: GetBatteryCapacity reads the
        /// battery utility's results as those of the main thread, which a test's thread is not
        /// </summary>
        protected static void StartProgram(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProductConfig.exe") + "\" " + arguments);
            start.UseShellExecute = false;
            using (Process run = Process.Start(start))
            {
                run.WaitForExit();
                Assert.Equal(0, run.ExitCode);
            }
        }

        /// <summary>
        /// Calls a private static method of the program
        /// </summary>
        protected static object Call(Type type, string name, params object[] args)
        {
            try
            {
                return type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        private static void Clean()
        {
            foreach (string keyPath in ProgramKeys)
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
            }
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            foreach (string folder in new[] { "MellaDor", "Hewlett-Calmelix" })
            {
                if (Directory.Exists(Path.Combine(programData, folder))) Directory.Delete(Path.Combine(programData, folder), true);
            }
            foreach (string entry in Directory.GetFileSystemEntries(Path.GetDirectoryName(programData)))
            {
                if (!entry.StartsWith(programData + @"\")) continue;
                if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
            }
        }
    }
}
