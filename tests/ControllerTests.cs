using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using LanvoFen;
using LanvoFen.String;
using Microsoft.Win32;
using Xunit;

// The tests share the working folder, the environment and the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each action through Controller.BuildAndRunScript, with a table as the service reads it from
    /// data.json, under stubs/run.
    /// </summary>
    public class ControllerTests : IDisposable
    {
        [DllImport("libc")]
        private static extern int symlink(string target, string linkPath);

        private readonly string dir = Path.Combine(Path.GetTempPath(), "lanvofen-" + Guid.NewGuid().ToString("N"));
        private readonly string stubsLog;
        private readonly string disc;
        private readonly string dayLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
        private readonly long dayLogStart;
        // Two real non-loopback adapters of this machine (the same one twice where it has one).
        private readonly PhysicalAddress extMac;
        private readonly PhysicalAddress intMac;

        public ControllerTests()
        {
            stubsLog = Path.Combine(dir, "stubs.log");
            disc = Path.Combine(dir, "FastOSAPI");
            Directory.CreateDirectory(disc);
            Environment.SetEnvironmentVariable("STUBS_LOG", stubsLog);
            Environment.SetEnvironmentVariable("STUBS_CDROM", disc);
            dayLogStart = File.Exists(dayLog) ? new FileInfo(dayLog).Length : 0;
            var macs = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet && n.GetPhysicalAddress().GetAddressBytes().Length == 6)
                .Select(n => n.GetPhysicalAddress()).ToList();
            extMac = macs.First();
            intMac = macs.Last();
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static void Run(string json)
        {
            Controller.BuildAndRunScript(json.JsonToObj<Hashtable>());
        }

        private string StubsLog => File.Exists(stubsLog) ? File.ReadAllText(stubsLog) : "";

        private bool Ejected => !Directory.Exists(disc) && Directory.Exists(disc + ".ejected");

        private string NewDayLog
        {
            get
            {
                byte[] bytes = File.Exists(dayLog) ? File.ReadAllBytes(dayLog) : new byte[0];
                return Encoding.UTF8.GetString(bytes, (int)dayLogStart, bytes.Length - (int)dayLogStart);
            }
        }

        /// <summary>
        /// Makes the action's batch file a link to a file of the test's own, runs the action, and
        /// returns what the batch file held.
        /// </summary>
        private string RunWithBat(string batName, Action run)
        {
            string held = Path.Combine(dir, "held.bat");
            File.WriteAllText(held, "");
            Assert.Equal(0, symlink(held, batName));
            run();
            Assert.False(File.Exists(batName));
            return File.ReadAllText(held);
        }

        private string SetIPJson(string action)
        {
            // The extranet MAC is given in lower case without colons, the intranet one in upper
            // case with them, as the host may give either.
            return "{\"Action\":\"" + action + "\"," +
                "\"ExtranetMACAddress\":\"" + extMac.ToString().ToLower() + "\"," +
                "\"ExtranetIP\":[{\"IP\":\"203.0.113.10\",\"Mask\":\"255.255.255.0\",\"Gateway\":\"203.0.113.1\"},{\"IP\":\"203.0.113.11\",\"Mask\":\"255.255.255.0\",\"Gateway\":\"203.0.113.1\"}]," +
                "\"ExtranetIPV6\":[{\"IP\":\"2001:db8::10\",\"Mask\":\"64\",\"Gateway\":\"2001:db8::1\"},{\"IP\":\"2001:db8::11\",\"Mask\":\"64\",\"Gateway\":\"2001:db8::1\"}]," +
                "\"ExtranetDNS\":\"203.0.113.53,198.51.100.53,192.0.2.53\",\"ExtranetDNSV6\":\"2001:db8::53\"," +
                "\"IntranetMACAddress\":\"" + string.Join(":", intMac.GetAddressBytes().Select(b => b.ToString("X2"))) + "\"," +
                "\"IntranetIP\":\"10.0.0.10\",\"IntranetSubIP\":\"255.255.0.0\",\"IntranetGateway\":\"10.0.0.1\",\"IntranetDNS\":\"\"," +
                "\"ObjPassword\":\"Init-Pa55\",\"RemotePort\":\"4000\",\"DataDiskNum\":\"2\"}";
        }

        [Fact]
        public void SetPWDSetsTheAdministratorPasswordAndEjects()
        {
            Run("{\"Action\":\"SetPWD\",\"ObjPassword\":\"Pa55word\"}");
            Assert.Contains("net.exe user administrator Pa55word", StubsLog);
            Assert.Contains("mci set cdaudio door open", StubsLog);
            Assert.True(Ejected);
        }

        [Fact]
        public void SetPWDWithoutPasswordLogsTheErrorAndStillEjects()
        {
            Run("{\"Action\":\"SetPWD\"}");
            Assert.Contains("修改管理员密码出错", NewDayLog);
            Assert.DoesNotContain("net.exe", StubsLog);
            Assert.True(Ejected);
        }

        [Fact]
        public void ChangePortWritesThePortToBothKeysAndTheFirewall()
        {
            string bat = RunWithBat(@"c:\setport.bat", () => Run("{\"Action\":\"ChangePort\",\"RemotePort\":\"5000\"}"));
            Assert.Equal(2, Regex.Matches(bat, "/v PortNumber /t reg_dword /d 5000 /f").Count);
            Assert.Contains("netsh firewall set portopening all 5000 rdp-pre enable", bat);
            Assert.Contains("netsh firewall set portopening all 5000 rdp enable", bat);
            Assert.True(Ejected);
        }

        [Fact]
        public void ChangePortWithAPortThatIsNotANumberUses3389()
        {
            string bat = RunWithBat(@"c:\setport.bat", () => Run("{\"Action\":\"ChangePort\",\"RemotePort\":\"rdp\"}"));
            Assert.Equal(2, Regex.Matches(bat, "/v PortNumber /t reg_dword /d 3389 /f").Count);
        }

        [Fact]
        public void SetIPWritesNetshLinesForBothAdapters()
        {
            string bat = RunWithBat(@"c:\setip.bat", () => Run(SetIPJson("SetIP")));
            var ext = Regex.Match(bat, @"netsh interface ip set address name=(\d+) source=static addr=203\.0\.113\.10 mask=255\.255\.255\.0 gateway=203\.0\.113\.1 gwmetric=1");
            Assert.True(ext.Success, bat);
            string index = ext.Groups[1].Value;
            // The shared gateway is set once only.
            Assert.Contains("netsh interface ip add address name=" + index + "  addr=203.0.113.11 mask=255.255.255.0 \r\n", bat);
            Assert.Contains("netsh interface ip set dns name=" + index + " source=static addr=203.0.113.53 register=primary", bat);
            Assert.Contains("netsh interface ip add dns name=" + index + " addr=198.51.100.53 index=2", bat);
            Assert.DoesNotContain("192.0.2.53", bat);
            Assert.Contains("netsh interface ipv6 set address interface=" + index + " addr=2001:db8::10/64", bat);
            Assert.Contains("netsh interface ipv6 add address interface=" + index + " addr=2001:db8::11/64", bat);
            Assert.Matches(@"netsh interface ip set address name=\d+ source=static addr=10\.0\.0\.10 mask=255\.255\.0\.0 gateway=10\.0\.0\.1 gwmetric=1", bat);
            Assert.True(Ejected);
        }

        [Fact]
        public void SetIPWithoutTheIPv6DNSKeyUsesTheDefaultAndStillSetsTheIntranet()
        {
            string bat = RunWithBat(@"c:\setip.bat", () => Run(SetIPJson("SetIP").Replace("\"ExtranetDNSV6\":\"2001:db8::53\",", "")));
            Assert.Matches(@"netsh interface ipv6 set dnsservers name=\d+ source=static address=2001:4860:4860::8888 ", bat);
            Assert.Matches(@"netsh interface ip set address name=\d+ source=static addr=10\.0\.0\.10 ", bat);
            Assert.DoesNotContain("设置IP出错", NewDayLog);
        }

        [Fact]
        public void SetIPTakesThePowerShellRouteFromVersion5()
        {
            // Mono's store folds key names to lower case; the folder "PowerShell" lets UsePS find
            // the name in the case it looks for.
            string store = "/etc/mono/registry/LocalMachine/software/microsoft/PowerShell";
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine").SetValue("PowerShellVersion", "5.1.14393");
            Directory.CreateDirectory(store);
            try
            {
                Run(SetIPJson("SetIP"));
            }
            finally
            {
                Directory.Delete(store);
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\PowerShell");
            }
            var first = Regex.Match(StubsLog, @"powershell New-NetIPAddress -InterfaceIndex (\d+) -IPAddress 203\.0\.113\.10 -PrefixLength 24 -DefaultGateway 203\.0\.113\.1\n");
            Assert.True(first.Success, StubsLog);
            string index = first.Groups[1].Value;
            Assert.Contains("powershell New-NetIPAddress -InterfaceIndex " + index + " -IPAddress 203.0.113.11 -PrefixLength 24\n", StubsLog);
            Assert.Contains("powershell Set-DnsClientServerAddress -InterfaceIndex " + index + " -ServerAddress(\"203.0.113.53\",\"198.51.100.53\",\"192.0.2.53\")", StubsLog);
            Assert.Matches(@"powershell New-NetIPAddress -InterfaceIndex \d+ -IPAddress 10\.0\.0\.10 -PrefixLength 16\n", StubsLog);
            Assert.True(Ejected);
        }

        [Fact]
        public void SetIPWithAMissingKeyLogsTheErrorWithoutThePassword()
        {
            Run("{\"Action\":\"SetIP\",\"ObjPassword\":\"Secret99\"}");
            Assert.Contains("设置IP出错", NewDayLog);
            Assert.Contains("\"Action\":\"SetIP\"", NewDayLog);
            Assert.DoesNotContain("Secret99", NewDayLog);
            Assert.True(Ejected);
        }

        private string RunInit(string json)
        {
            return RunWithBat(@"c:\sysinit.bat", () =>
            {
                Run(json);
                // Init runs on a pool thread and ends with the reboot.
                for (int i = 0; i < 300 && !StubsLog.EndsWith("shutdown.exe -r -t 0\n"); i++)
                    Thread.Sleep(100);
            });
        }

        [Fact]
        public void InitSetsDisksPortAndPasswordThenReboots()
        {
            string bat = RunInit(SetIPJson("Init"));
            Assert.EndsWith("shutdown.exe -r -t 0\n", StubsLog);
            Assert.Contains("net.exe user administrator Init-Pa55", StubsLog);
            Assert.Contains(@"diskpart /s c:\autodisk_d.txt", bat);
            Assert.Contains(@"diskpart /s c:\autodisk_e.txt", bat);
            Assert.DoesNotContain("autodisk_g", bat);
            Assert.Contains("/v PortNumber /t reg_dword /d 4000 /f", bat);
            Assert.Contains("select disk 2\r\noffline disk\r\nonline disk\r\nattributes disk clear readonly\r\ncreate partition primary\r\nassign letter e", File.ReadAllText(@"c:\autodisk_e.txt"));
            File.Delete(@"c:\autodisk_d.txt");
            File.Delete(@"c:\autodisk_e.txt");
            Assert.True(Ejected);
        }

        [Fact]
        public void InitWithoutPasswordPortOrDisksKeepsThePasswordAndUsesTheDefaults()
        {
            string bat = RunInit(SetIPJson("Init").Replace(",\"ObjPassword\":\"Init-Pa55\",\"RemotePort\":\"4000\",\"DataDiskNum\":\"2\"", ""));
            Assert.EndsWith("shutdown.exe -r -t 0\n", StubsLog);
            Assert.DoesNotContain("net.exe", StubsLog);
            Assert.Contains("/v PortNumber /t reg_dword /d 3389 /f", bat);
            Assert.DoesNotContain("diskpart", bat);
            Assert.True(Ejected);
        }

        [Fact]
        public void ExecFileRunsNothingWithoutACDROMDrive()
        {
            File.WriteAllText(Path.Combine(disc, "setup.bat"), "");
            Run("{\"Action\":\"ExecFile\",\"FileName\":\"setup\"}");
            Assert.Equal("", StubsLog);
            Assert.True(Directory.Exists(disc));
        }

        [Fact]
        public void ResolveOnDriveKeepsNamesUnderTheRoot()
        {
            var resolve = typeof(Controller).GetMethod("ResolveOnDrive", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(Path.Combine(disc, "tools", "setup.bat"), resolve.Invoke(null, new object[] { disc, "tools/setup.bat" }));
            Assert.Null(resolve.Invoke(null, new object[] { disc, "../setup.bat" }));
            // A sibling whose name begins with the root's is outside it too.
            Assert.Null(resolve.Invoke(null, new object[] { disc, "../FastOSAPI2/setup.bat" }));
        }

        [Fact]
        public void ATableWithoutActionDoesNothing()
        {
            Run("{\"ObjPassword\":\"Pa55word\"}");
            Assert.Equal("", StubsLog);
            Assert.True(Directory.Exists(disc));
        }
    }
}
