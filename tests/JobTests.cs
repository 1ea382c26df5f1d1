using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Papa.Tests
{
    // Each test starts the program as the README does, on a new device folder, and drives it through the console.
    public class JobTests : IDisposable
    {
        const string Dependency = "Dependencies/Arm/Microsoft.VCLibs.appx=<Identity Name='Microsoft.VCLibs' Version='14.0.0.0'/>";
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own empty device
        /// folder, deleted with all its contents in Dispose.
        /// </summary>
        readonly string device = Directory.CreateTempSubdirectory("papa-").FullName;
        string Usb => Path.Combine(device, "Removable", "usb", "MIZ-21C");
        string Documents => Path.Combine(device, "Documents");
        string Packages => Path.Combine(device, "Packages");

        public void Dispose() => Directory.Delete(device, true);

        string Run(params string[] commands)
        {
            // Four folders up from bin/<configuration>/<framework> is the folder holding tests and
            // stubs, so moving the test output breaks this path.
            var start = new ProcessStartInfo("sh", Path.Combine(AppContext.BaseDirectory, "../../../../stubs/start.sh")) { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["PAPA_DEVICE"] = device;
            using var program = Process.Start(start);
            // The trailing quit and closing the input let the program end, so ReadToEnd returns
            // instead of blocking.
            program.StandardInput.Write(string.Join("\n", commands) + "\nquit\n");
            program.StandardInput.Close();
            return program.StandardOutput.ReadToEnd();
        }

        // The managed app registered on the device; lastRun: this version of the program has run before.
        void Installed(string version, bool lastRun = true)
        {
            Directory.CreateDirectory(Packages);
            // Files are named Name_Version.xml, the same form the install test expects for
            // packages the program deploys.
            File.WriteAllText(Path.Combine(Packages, $"Acme.MIZ21C_{version}.xml"), $"<Package><Identity Name='Acme.MIZ21C' Version='{version}'/></Package>");
            Directory.CreateDirectory(Path.Combine(device, "LocalState"));
            // This is the value the program writes itself after running, as the start-up test
            // checks, so a matching file means this version has run before.
            if (lastRun) File.WriteAllText(Path.Combine(device, "LocalState", "LastRun.papa"), "1.2.0.0");
        }

        static string App(string version) => $"Acme.MIZ21C.appx=<Identity Name='Acme.MIZ21C' Version='{version}'/>";

        // A zip in the USB drive's Updates folder; an .appx entry is a package whose manifest holds the text after '='.
        void Update(string zip, params string[] entries)
        {
            Directory.CreateDirectory(Path.Combine(Usb, "Updates"));
            using var archive = ZipFile.Open(Path.Combine(Usb, "Updates", zip), ZipArchiveMode.Create);
            // Splitting at the first '=' only keeps any '=' inside the manifest text; an .appx
            // entry needs one, or entry[1] is out of range.
            foreach (var entry in entries.Select(e => e.Split('=', 2)))
            {
                using var stream = archive.CreateEntry(entry[0]).Open();
                // Entries other than .appx stay empty files.
                if (!entry[0].EndsWith(".appx")) continue;
                using var appx = new ZipArchive(stream, ZipArchiveMode.Create);
                using var manifest = new StreamWriter(appx.CreateEntry("AppxManifest.xml").Open());
                manifest.Write($"<Package>{entry[1]}</Package>");
            }
        }

        // The backup's a.txt can't be copied to the USB drive: a folder stands where it goes.
        void ExportWithAFailingCopy()
        {
            // With no LastRun file, start-up does not launch the app.
            Installed("2.1.0.0", lastRun: false);
            Directory.CreateDirectory(Path.Combine(Documents, "LogBackup", "Cal"));
            File.WriteAllText(Path.Combine(Documents, "LogBackup", "Cal", "k.txt"), "k");
            File.WriteAllText(Path.Combine(Documents, "LogBackup", "a.txt"), "a");
            Directory.CreateDirectory(Path.Combine(Usb, "Logs", "a.txt"));
        }

        [Fact]
        public void StartUpLaunchesTheInstalledApp()
        {
            Installed("2.1.0.0");
            Assert.Contains("[device] Acme.MIZ21C_2.1.0.0 started", Run("key F2", "wait Are you sure"));
            Assert.False(File.Exists(Path.Combine(Documents, "Miz21Startup.txt")));
        }

        [Theory]
        [InlineData("1.0.3.0", "key F1", true)]
        [InlineData("55.0.0.0", "click Cancel", false)]
        [InlineData("55.0.0.0", "wait the 5 s to pass", true)]
        public void StartUpAsksBeforeLaunchingAnOldOrAHighVersion(string version, string answer, bool launched)
        {
            Installed(version);
            var output = Run("wait [Start]", answer, "key F2", "wait Are you sure");
            Assert.Equal(launched, output.Contains("started"));
        }

        [Fact]
        public void StartUpDoesNotLaunchAfterAnUpdateOfThisProgramOrAFailedStart()
        {
            Installed("2.1.0.0", lastRun: false);
            Assert.DoesNotContain("started", Run("key F2", "wait Are you sure"));
            Assert.Equal("1.2.0.0", File.ReadAllText(Path.Combine(device, "LocalState", "LastRun.papa")));
            File.WriteAllText(Path.Combine(Documents, "Miz21Startup.txt"), "2026-12-01 10:00:00");
            // The date written to Miz21Startup.txt must appear in the message, or the wait times
            // out.
            var output = Run("wait MIZ-21C failed to start up at 2026-12-01 10:00:00. Launch it manually or reinstall.", "key F2", "wait Are you sure");
            Assert.DoesNotContain("timed out", output);
            Assert.DoesNotContain("started", output);
        }

        [Fact]
        public void LaunchStartsTheAppElseShowsTheFailure()
        {
            Assert.Contains("Failed to start MIZ-21C for manual.\n[Ok]", Run("click Launch", "wait [Ok]", "screen"));
            Installed("2.1.0.0", lastRun: false);
            // Exactly one match means only F1 launched the app; start-up did not launch it as
            // well.
            Assert.Single(Regex.Matches(Run("key F1", "key F2", "wait Are you sure"), "started by its app list entry"));
        }

        [Fact]
        public void UninstallRemovesTheAppOnceConfirmed()
        {
            Installed("2.1.0.0", lastRun: false);
            // This run answers the prompt with F3; only the next run confirms with F1, after which
            // Packages must be empty.
            Run("key F2", "wait Are you sure", "key F3");
            var output = Run("key F2", "wait Are you sure want to uninstall MIZ-21C 2.1.0.0?", "key F1", "wait Uninstall succeeded");
            Assert.DoesNotContain("timed out", output);
            Assert.Empty(Directory.GetFiles(Packages));
        }

        [Fact]
        public void InstallDeploysAnAppxUpdateWithItsDependencyTwice()
        {
            Update("MIZ21C-2.1.zip", App("2.1.0.0"), Dependency);
            var install = new[] { "key F3", "wait Select update", "key F1", "wait Install succeeded" };
            // Installing the same zip twice must still leave exactly one file for each package.
            var output = Run([.. install, .. install, "key F2", "wait uninstall MIZ-21C 2.1.0.0?"]);
            Assert.DoesNotContain("timed out", output);
            Assert.Equal(["Acme.MIZ21C_2.1.0.0.xml", "Microsoft.VCLibs_14.0.0.0.xml"], Directory.GetFiles(Packages).Select(Path.GetFileName).Order());
            Assert.True(File.Exists(Path.Combine(device, "TempState", "SwUpdate", "Acme.MIZ21C.appx")));
        }

        [Fact]
        public void InstallStagesAndCommitsACabUpdate()
        {
            Update("SystemUpdates-7.zip", "Mama.cab", "Papa.cab");
            var output = Run("click Install", "wait Select update", "click Install", "wait commit returned", "screen");
            Assert.Matches(@"Staged Mama\.cab\s+stage returned 0\.[^$]+Staged Papa\.cab\s+stage returned 0\.[^$]+Applied Mama\.cab\s+Applied Papa\.cab\s+commit returned 0\.", output);
        }

        [Theory]
        [InlineData(null, "No USB drive found.")]
        [InlineData("", "MIZ-21C\\Updates folder not found.")]
        [InlineData("Updates", "No zip files found in the MIZ-21C\\Updates folder.")]
        [InlineData("Dependencies/Arm/readme.txt", "No .appx, .appxbundle, or .cab files found in zip installer")]
        [InlineData("Acme.MIZ21C.appx=|" + Dependency, "Failed to install. Acme.MIZ21C.appx has no package identity.")]
        [InlineData("Mama.cab", "Skipping Mama.cab")]
        public void InstallSaysWhatStopsIt(string usb, string message)
        {
            // Null makes no USB drive, "" only the drive's MIZ-21C folder, and "Updates" an empty
            // Updates folder. Path.Combine with "" gives Usb itself.
            if (usb != null) Directory.CreateDirectory(Path.Combine(Usb, usb == "Updates" ? usb : ""));
            // Only entry names reach the picker, since they hold a '.'. The other cases stop
            // before it.
            string[] pick = usb?.Contains('.') == true ? ["wait Select update", "key F1"] : [];
            // '|' separates zip entries, because '=' already separates an entry's name from its
            // manifest text.
            if (pick.Length > 0) Update("SystemUpdates.zip", usb.Split('|'));
            Assert.DoesNotContain("timed out", Run(["key F3", .. pick, $"wait {message}"]));
        }

        [Fact]
        public void InstallDoesNothingWhenThePickerIsCancelled()
        {
            Update("MIZ21C-2.1.zip", App("2.1.0.0"), Dependency);
            Run("key F3", "wait Select update", "key F3", "click Launch", "wait Failed to start");
            Assert.False(Directory.Exists(Path.Combine(device, "TempState", "SwUpdate")));
        }

        [Fact]
        public void PickerKeysMoveTheFocusAndTheSelectionAndPress()
        {
            Update("MIZ21C-2.1.zip", App("2.1.0.0"), Dependency);
            // The pause gives the two zips different write times. The screen asserted below lists
            // the later one first.
            Thread.Sleep(50);
            Update("MIZ21C-3.0.zip", App("3.0.0.0"), Dependency);
            var output = Run("key F3", "wait Select update", "key F5", "key F6", "key F4", "key F6", "key F5", "key F5", "key F7", "key F5", "screen", "key F8", "wait Install succeeded");
            Assert.Contains("  MIZ21C-3.0.zip\n* MIZ21C-2.1.zip\n[Install]\n[Cancel]\nfocus: [Install]", output);
            Assert.True(File.Exists(Path.Combine(Packages, "Acme.MIZ21C_2.1.0.0.xml")));
        }

        [Fact]
        public void ExportLogsCopiesLogsAndBackupAndTheTapListsTheFailedCopy()
        {
            ExportWithAFailingCopy();
            // Each screen ends with a focus line, so screens[0] is the screen before the tap and
            // screens[1] the one after it.
            var screens = Run("click Export Logs", "wait 0 File Operations Remaining", "screen", "tap", "screen").Split("focus:");
            Assert.Contains("progress 0/4\n1 File Handling Errors\n0 File Operations Remaining", screens[0]);
            Assert.Contains("File Operation Errors:\n* ", screens[1]);
            Assert.DoesNotContain("File Handling Errors", screens[1]);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(Usb, "Logs", "VersionMgmt"), "*.log"));
            Assert.True(File.Exists(Path.Combine(Usb, "Logs", "k.txt")));
            Assert.True(File.Exists(Path.Combine(Usb, "Logs", "Backup.txt")));
        }

        [Theory]
        [InlineData("DE", "Kein USB-Laufwerk gefunden.", "MIZ-21C konnte für manual nicht gestartet werden.\n[OK]")]
        [InlineData("FR", "No USB drive found.", "Failed to start MIZ-21C for manual.\n[Ok]")]
        public void TheHomeRegionPicksTheLanguageElseEnglish(string region, string noDrive, string failedLaunch)
        {
            // FR has no translation of its own, so the program falls back to English.
            File.WriteAllText(Path.Combine(device, "region.txt"), region);
            var output = Run("click Install", $"wait {noDrive}", "click Launch", "wait manual", "screen");
            Assert.DoesNotContain("timed out", output);
            Assert.Contains(failedLaunch, output);
        }

        [Fact]
        public void ResumeAfterARegionChangeTranslatesThePanel()
        {
            ExportWithAFailingCopy();
            Assert.DoesNotContain("timed out", Run("click Export Logs", "wait 1 File Handling Errors", "region DE", "resume", "wait 1 Dateifehler"));
        }

        [Fact]
        public void ASecondLaunchRechecksTheLanguage()
        {
            Assert.DoesNotContain("timed out", Run("region DE", "launch update", "click Install", "wait Kein USB-Laufwerk gefunden."));
        }
    }
}
