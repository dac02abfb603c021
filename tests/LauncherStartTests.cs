/*
 * Runs Launcher.exe under mono as a child process and checks the event log messages it leaves.
 * Each test gets its own temp directory, which holds both the mono event logs and the firmware
 * state file. Firmware bytes are poked before the run to choose CC30 or CC40. Copies of /bin/sleep
 * stand under the process names FnKey and CC40, so Launcher finds them running. Dispose kills
 * those copies and removes the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>
    /// Runs the built Launcher.exe under Mono as it runs at sign-in, with event logs and firmware
    /// state of each test's own. One class, so that no FnKey or CC40 process runs beside a test
    /// that expects none.
    /// </summary>
    public class LauncherStartTests : IDisposable
    {
        static readonly string LauncherDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        /// <summary>
        /// string.Replace changes every "Launcher" in the path to "FnKey", not only the last folder
        /// name.
        /// </summary>
        static readonly string FnKeyDir = LauncherDir.Replace("Launcher", "FnKey");
        /// <summary>
        /// Each expected message is a prefix, then '^', then a backslash path joined onto the Unix
        /// directory, with any arguments after it.
        /// </summary>
        static readonly string Cc30wk = "w_arg254^" + FnKeyDir + "\\cc30wk.exe 0x0020";
        static readonly string FnKey = "w_arg254^" + FnKeyDir + "\\FnKey.exe";
        static readonly string TPStatus = "w_arg253^" + LauncherDir + "\\TPStatus.exe 0";
        static readonly string CC40 = "w_arg254^" + FnKeyDir + "\\CC40\\CC40.exe";

        /// <summary>
        /// Created during field initialisation, so the directory exists before the constructor adds
        /// the log folders.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly List<Process> running = new List<Process>();

        /// <summary>
        /// No file exists here until Firmware.Poke creates it with OpenOrCreate.
        /// </summary>
        string State => Path.Combine(dir, "InsydeDCHU.state");

        public LauncherStartTests()
        {
            // The service's part: it registers both logs.
            Directory.CreateDirectory(Path.Combine(dir, "PowerBiosServerLog"));
            Directory.CreateDirectory(Path.Combine(dir, "OutLog"));
        }

        public void Dispose()
        {
            foreach (Process p in running)
            {
                p.Kill();
                // Waiting for exit lets each process end before the directory is deleted.
                p.WaitForExit();
            }
            Directory.Delete(dir, true);
        }

        void SetUpFirmware(bool cc40Bit, byte styleByte)
        {
            // 0x08 in the byte after Command16 is bit 3 + 8 = bit 11 of the 16-bit value, the
            // BIT11 the theory refers to.
            Firmware.Poke(State, Firmware.Command16 + 1, (byte)(cc40Bit ? 0x08 : 0));
            Firmware.Poke(State, Firmware.CcStyle, styleByte);
        }

        /// <summary>A copy of sleep under the process name given.</summary>
        void StartProcess(string name)
        {
            string path = Path.Combine(dir, name);
            // The copy's file name becomes its process name, which is what GetProcessesByName
            // matches.
            File.Copy("/bin/sleep", path);
            running.Add(Process.Start(path, "60"));
            // Polls until the process is listed, so Launcher cannot start before it sees FnKey or
            // CC40.
            while (Process.GetProcessesByName(name).Length == 0)
                Thread.Sleep(10);
        }

        void RunLauncher(string args = "")
        {
            // UseShellExecute must be false for EnvironmentVariables to apply, and the working
            // directory lets the relative "Launcher.exe" resolve.
            var info = new ProcessStartInfo("mono", "Launcher.exe " + args) { UseShellExecute = false, WorkingDirectory = LauncherDir };
            // With a local event log store, entries land as numbered .log files in per-log folders
            // under dir, which Log reads.
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + dir;
            info.EnvironmentVariables["INSYDEDCHU_STATE"] = State;
            using (Process p = Process.Start(info))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        /// <summary>The messages of a log, oldest first.</summary>
        string[] Log(string name) => Directory.GetFiles(Path.Combine(dir, name), "*.log")
            .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
            .Select(f => File.ReadAllLines(f).Last().TrimEnd('\0'))
            .ToArray();

        [Fact]
        public void WithNoFnKeyRequestsFnKey()
        {
            RunLauncher();
            // With empty firmware state the style is CC30, and Cc30wk is requested before FnKey.
            Assert.Equal(new[] { Cc30wk, FnKey }, Log("PowerBiosServerLog"));
            Assert.Contains("Launcher, CC Style=CC30, SupportCCfunction=False", Log("OutLog"));
            Assert.Contains("fnkey not exist", Log("OutLog"));
        }

        [Fact]
        public void WithAnArgumentRequestsCc30wkAlone()
        {
            // Any argument suppresses the FnKey request.
            RunLauncher("x");
            Assert.Equal(new[] { Cc30wk }, Log("PowerBiosServerLog"));
        }

        [Fact]
        public void WithFnKeyRunningRequestsNoFnKey()
        {
            StartProcess("FnKey");
            RunLauncher();
            Assert.Equal(new[] { Cc30wk }, Log("PowerBiosServerLog"));
        }

        [Fact]
        public void OnACc40MachineWithFnKeyAndNoCc40RequestsTPStatusThenCc40()
        {
            SetUpFirmware(true, 2);
            StartProcess("FnKey");
            RunLauncher();
            // With BIT11 set and style byte 2, TPStatus comes before CC40, both after Cc30wk.
            Assert.Equal(new[] { Cc30wk, TPStatus, CC40 }, Log("PowerBiosServerLog"));
            // Offset 0x2d of app settings page 1 records the style number.
            Assert.Equal(2, Firmware.Peek(State, Firmware.AppSettingsPage1 + 0x2d));
        }

        [Theory]
        [InlineData(true, 0, 1)] // CC40_Style_1
        [InlineData(false, 2, 0)] // no BIT11: CC30 whatever the style byte
        public void RecordsTheStyleInAppSettings(bool cc40Bit, byte styleByte, int recorded)
        {
            SetUpFirmware(cc40Bit, styleByte);
            RunLauncher();
            Assert.Equal(recorded, Firmware.Peek(State, Firmware.AppSettingsPage1 + 0x2d));
        }

        [Fact]
        public void WithCc40RunningRequestsNoLaunch()
        {
            SetUpFirmware(true, 2);
            StartProcess("FnKey");
            StartProcess("CC40");
            RunLauncher();
            // A running CC40 stops both the TPStatus and CC40 requests.
            Assert.Equal(new[] { Cc30wk }, Log("PowerBiosServerLog"));
            Assert.Contains("CC40 exist", Log("OutLog"));
        }
    }
}
