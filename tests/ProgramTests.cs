using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The two programs started as their users start them, under stubs/run.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "lanvofen-" + Guid.NewGuid().ToString("N"));
        private readonly string stubsLog;

        public ProgramTests()
        {
            stubsLog = Path.Combine(dir, "stubs.log");
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string StubsLog => File.Exists(stubsLog) ? File.ReadAllText(stubsLog) : "";

        private Process Start(string fileName, string arguments, string disc)
        {
            var start = new ProcessStartInfo(fileName, arguments);
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.WorkingDirectory = dir;
            start.EnvironmentVariables["STUBS_LOG"] = stubsLog;
            start.EnvironmentVariables["STUBS_CDROM"] = disc;
            var process = Process.Start(start);
            process.StandardInput.Close();
            return process;
        }

        private bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void TheServiceRunsEachDiscThatGoesIn()
        {
            string disc = Path.Combine(dir, "FastOSAPI");
            Directory.CreateDirectory(disc);
            File.WriteAllText(Path.Combine(disc, "data.json"), "{\"Action\":\"SetPWD\",\"ObjPassword\":\"First-1\"}");
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanvoFen.exe");
            using (var service = Start("mono-service", "--debug -l:" + Path.Combine(dir, "lock") + " " + exe, disc))
            {
                try
                {
                    Assert.True(WaitFor(() => Directory.Exists(disc + ".ejected")), StubsLog);
                    Assert.Contains("net.exe user administrator First-1", StubsLog);
                    // The ejected disc is taken away, and after a while a second one goes in.
                    Directory.Delete(disc + ".ejected", true);
                    Thread.Sleep(3000);
                    Directory.CreateDirectory(disc);
                    File.WriteAllText(Path.Combine(disc, "data.json"), "{\"Action\":\"SetPWD\",\"ObjPassword\":\"Second-2\"}");
                    Assert.True(WaitFor(() => Directory.Exists(disc + ".ejected")), StubsLog);
                    Assert.Contains("net.exe user administrator Second-2", StubsLog);
                }
                finally
                {
                    service.Kill();
                }
            }
        }

        [Fact]
        public void InstallutilInstallsTheServiceThatRuns()
        {
            // Mono's installutil reads an argument that begins with "/" as an option, so it runs
            // beside the program.
            var start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe LanvoFen.exe");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            using (var installutil = Process.Start(start))
            {
                Assert.Contains("OnAfterInstall", installutil.StandardOutput.ReadToEnd());
                installutil.WaitForExit();
                Assert.Equal(0, installutil.ExitCode);
            }
            var installed = new LanvoFen.ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(new LanvoFen.CVMService().ServiceName, installed.ServiceName);
        }

        [Fact]
        public void InstallFeedsItsScriptToCmdWithANewPassword()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install.exe");
            string[] passwords = new string[2];
            for (int run = 0; run < 2; run++)
            {
                File.Delete(stubsLog);
                string output;
                using (var install = Start("mono", exe, ""))
                {
                    output = install.StandardOutput.ReadToEnd();
                    install.WaitForExit();
                }
                Assert.Contains("\"开始安装VNC服务...\"", output);
                Assert.Contains("安装完成！", output);
                Assert.DoesNotContain(@"C:\>", output);
                Assert.Contains("cmd.exe \"" + AppDomain.CurrentDomain.BaseDirectory, StubsLog);
                Assert.Contains("instsrv.exe\" FastOSAPIService ", StubsLog);
                var user = Regex.Match(StubsLog, @"cmd\.exe net user FastOSAPI_VNC (\S+) /add");
                Assert.True(user.Success, StubsLog);
                // The complexity policy asks for three of upper case, lower case, digits and symbols.
                Assert.True(new[] { "[A-Z]", "[a-z]", "[0-9]", "[^A-Za-z0-9]" }.Count(c => Regex.IsMatch(user.Groups[1].Value, c)) >= 3, user.Groups[1].Value);
                Assert.Contains("FastOSAPIVNC \"" + AppDomain.CurrentDomain.BaseDirectory, StubsLog);
                Assert.Contains(@"-a .\FastOSAPI_VNC -p " + user.Groups[1].Value, StubsLog);
                passwords[run] = user.Groups[1].Value;
            }
            Assert.NotEqual(passwords[0], passwords[1]);
        }
    }
}
