using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ProdConfig;
using Xunit;

namespace ProductConfig.Tests
{
    public class PingTests : TestMachine
    {
        [Fact]
        public void DeviceReportUrlDescribesTheDevice()
        {
            InstallHpsa("8.5.0.0");
            string device = Devices + @"\prn1";
            Set(device, "ProductNumber", "F5S44B");
            Set(device, "ProductLineCode", "2B");
            Set(device, "ProductType", "1");
            Set(device, "Location", "USB001");
            Set(device, "Masl", "instantInk");
            Set(device, "UseFullSerial", "True");
            Set(device, "FullSerialNumber", "PRN1FULL");
            Set(Warranty + @"\PRN1FULL", "WSD", "20240115");
            Set(Warranty + @"\PRN1FULL", "WED", "20250114");
            Set(Warranty + @"\PRN1FULL", "CED", "20270114");
            WriteProgramData(@"\Hewlett-Calmelix\IXVEVO Support Framework\Devices\prn1\ProductUsageDyn.xml",
                "<pudyn:ProductUsageDyn xmlns:pudyn='urn:test:productusagedyn' xmlns:dd='urn:test:dictionaries'>" +
                "<pudyn:PrinterSubunit><dd:TotalImpressions>1234</dd:TotalImpressions></pudyn:PrinterSubunit></pudyn:ProductUsageDyn>");
            byte[] hash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes("prn1"));
            Array.Resize(ref hash, 16);
            string uuid = new Guid(hash).ToString().ToUpper();

            string url;
            using (RegistryKey deviceKey = Registry.LocalMachine.OpenSubKey(device, true))
            {
                url = (string)Call(typeof(PingHP), "GetDeviceInfoURL", "S1", "prn1", false, deviceKey);
            }

            Assert.Equal("?&SessionId=S1&Pn=F5S44B&Uuid=" + uuid + "&UuidSrc=1&Pl=2B&Type=1&ConType=2&Masl=instantInk&fs=1" +
                "&wsd=01/15/2024&wed=01/14/2025&ced=01/14/2027&pcount=1234&end", url);
            Assert.Equal(uuid, Value(device, "UUID"));
            Assert.Equal("1", Value(device, "UUIDSource"));
        }

        [Fact]
        public void AssistantsStartSavesTheReportSessionWithoutAnHphcKey()
        {
            InstallHpsa("8.5.0.0");
            Set(Targeting, null, null);
            string updater = Path.Combine(ProgramFiles, "HPSSFUpdater");
            File.Copy("/bin/sleep", updater);

            // the assistant's updater running is what lets the report go
            using (Process running = Process.Start(updater, "60"))
            {
                try
                {
                    RunProgram();
                }
                finally
                {
                    running.Kill();
                }
            }

            Guid sessionId;
            Assert.True(Guid.TryParse(Value(Targeting, "SessionId"), out sessionId));
        }

        [Theory]
        [InlineData("2020-01-15", "2021-03-20", 1, 2, 5)]
        [InlineData("2021-03-20", "2020-01-15", 1, 2, 5)]
        [InlineData("2020-01-31", "2020-02-29", 0, 1, 0)]
        [InlineData("2019-02-28", "2020-02-29", 1, 0, 1)]
        public void DeviceAgeBetweenTwoDates(string date1, string date2, int years, int months, int days)
        {
            PingHP.DateTimeSpan span = PingHP.DateTimeSpan.CompareDates(DateTime.Parse(date1), DateTime.Parse(date2));

            Assert.Equal(new[] { years, months, days }, new[] { span.Years, span.Months, span.Days });
        }

        [Theory]
        [InlineData("6F9619FF-8B86-D011-B42D-00C04FC964FF", true)]
        [InlineData("03000200-0400-0500-0006-000700080009", false)]
        [InlineData("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", false)]
        [InlineData("ABABABAB-ABAB-ABAB-ABAB-ABABABABAB0B", false)]
        [InlineData("6F961234-5678-90AB-B42D-00C04FC964FF", false)]
        [InlineData("6F9619FF-8B86-D011-B42D-FEDCBA098765", false)]
        [InlineData("6F9619FF-8B86-D011-B427-890ABCDEF1FF", false)]
        [InlineData("6F9619FF-0000-0000-0000-00C04FC964FF", false)]
        [InlineData("", false)]
        public void MachineUuidValidity(string uuid, bool valid)
        {
            Assert.Equal(valid, Call(typeof(PingHP), "IsValidUUId", uuid));
        }
    }
}
