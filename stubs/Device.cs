// Stand-in for the device's OS services: package identity and deployment (Windows.ApplicationModel,
// Windows.Management.Deployment), launching apps and programs (Windows.System) and the home region
// (Windows.System.UserProfile). Packages are registered as their manifests under the device folder's Packages/.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Management.Deployment;
using Windows.Storage.Streams;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major, Minor, Build, Revision;
    }

    public sealed class PackageId
    {
        public string Name { get; internal set; }
        public PackageVersion Version { get; internal set; }
        /// <summary>
        /// Gives only name and version joined by an underscore; Windows' PackageId.FullName also
        /// holds architecture, resource id and publisher id.
        /// </summary>
        public string FullName => $"{Name}_{Version.Major}.{Version.Minor}.{Version.Build}.{Version.Revision}";
    }

    public sealed class Package
    {
        public static Package Current { get; } = FromManifest(XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Package.appxmanifest")));
        public PackageId Id { get; private set; }

        public IAsyncOperation<IReadOnlyList<AppListEntry>> GetAppListEntriesAsync() =>
            AsyncInfo.Run(token => Task.FromResult<IReadOnlyList<AppListEntry>>([new AppListEntry(this)]));

        // The package of a manifest's <Identity Name Version>, or null when it has none.
        internal static Package FromManifest(XDocument manifest)
        {
            var identity = manifest.Descendants().FirstOrDefault(e => e.Name.LocalName == "Identity");
            if (identity == null) return null;
            var version = global::System.Version.Parse(identity.Attribute("Version").Value);
            return new Package
            {
                Id = new PackageId
                {
                    Name = identity.Attribute("Name").Value,
                    Version = new PackageVersion { Major = (ushort)version.Major, Minor = (ushort)version.Minor, Build = (ushort)version.Build, Revision = (ushort)version.Revision },
                },
            };
        }
    }

    public sealed class AppListEntry
    {
        readonly Package package;
        internal AppListEntry(Package package) => this.package = package;
        public IAsyncOperation<bool> LaunchAsync() => AsyncInfo.Run(token => Task.Run(() => ManagedApp.Start(package, "its app list entry")));
    }
}

namespace Windows.Management.Deployment
{
    public enum DeploymentOptions { None = 0, ForceApplicationShutdown = 1 }
    public enum DeploymentProgressState { Queued = 0, Processing = 1 }

    public struct DeploymentProgress
    {
        public DeploymentProgressState state;
        public uint percentage;
    }

    public sealed class DeploymentResult
    {
        public string ErrorText { get; internal set; } = "";
        public Exception ExtendedErrorCode { get; internal set; }
        public bool IsRegistered { get; internal set; }
    }

    public class PackageManager
    {
        static string Registered(string fullName) => Host.Device("Packages", fullName + ".xml");

        public IEnumerable<Package> FindPackages() =>
            Directory.GetFiles(Host.Device("Packages"), "*.xml").Select(file => Package.FromManifest(XDocument.Load(file))).ToList();

        // Reads each package's identity from the manifest inside it, then registers the dependencies and the package,
        // each replacing the registered package of its name. A package that can't be read ends the operation with its error.
        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> AddPackageAsync(Uri packageUri, IEnumerable<Uri> dependencyPackageUris, DeploymentOptions deploymentOptions) =>
            AsyncInfo.Run<DeploymentResult, DeploymentProgress>((token, progress) => Task.Run(() =>
            {
                // deploymentOptions is never read here; in Windows, ForceApplicationShutdown
                // closes the package's running processes before it is updated.
                progress.Report(new DeploymentProgress { state = DeploymentProgressState.Queued });
                var manifests = dependencyPackageUris.Append(packageUri).Select(uri => ReadManifest(uri.LocalPath)).ToList();
                foreach (var (manifest, done) in manifests.Select((manifest, i) => (manifest, i + 1)))
                {
                    var package = Package.FromManifest(manifest);
                    foreach (var old in FindPackages().Where(p => p.Id.Name == package.Id.Name)) File.Delete(Registered(old.Id.FullName));
                    manifest.Save(Registered(package.Id.FullName) + ".tmp");
                    File.Move(Registered(package.Id.FullName) + ".tmp", Registered(package.Id.FullName), true);
                    progress.Report(new DeploymentProgress { state = DeploymentProgressState.Processing, percentage = (uint)(done * 100 / manifests.Count) });
                }
                return new DeploymentResult { IsRegistered = true };
            }, token));

        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> RemovePackageAsync(string packageFullName) =>
            AsyncInfo.Run<DeploymentResult, DeploymentProgress>((token, progress) => Task.Run(() =>
            {
                // An unregistered name returns a result carrying ErrorText and a
                // FileNotFoundException here, where in Windows the removal operation itself ends
                // in error.
                if (!File.Exists(Registered(packageFullName)))
                    return new DeploymentResult { ErrorText = $"{packageFullName} is not installed.", ExtendedErrorCode = new FileNotFoundException() };
                File.Delete(Registered(packageFullName));
                progress.Report(new DeploymentProgress { state = DeploymentProgressState.Processing, percentage = 100 });
                return new DeploymentResult();
            }, token));

        static XDocument ReadManifest(string file)
        {
            using var zip = ZipFile.OpenRead(file);
            var entry = zip.GetEntry("AppxManifest.xml") ?? zip.GetEntry("AppxMetadata/AppxBundleManifest.xml");
            using var stream = entry?.Open();
            var manifest = stream == null ? null : XDocument.Load(stream);
            return manifest != null && Package.FromManifest(manifest) != null ? manifest : throw new InvalidDataException($"{Path.GetFileName(file)} has no package identity.");
        }
    }
}

namespace Windows.System
{
    public enum VirtualKey { F1 = 112, F2, F3, F4, F5, F6, F7, F8, F9, F10 }

    public sealed class LauncherOptions
    {
        /// <summary>
        /// Nothing reads this in the stub; in Windows, true makes the system show a warning before
        /// the launch goes ahead.
        /// </summary>
        public bool TreatAsUntrusted { get; set; }
    }

    public static class Launcher
    {
        // The URI's scheme names the registered app that it starts.
        public static IAsyncOperation<bool> LaunchUriAsync(Uri uri, LauncherOptions options) => AsyncInfo.Run(token => Task.Run(() =>
            ManagedApp.Start(new PackageManager().FindPackages().FirstOrDefault(p => p.Id.Name.Contains(uri.Scheme, StringComparison.OrdinalIgnoreCase)), uri.ToString())));
    }

    public sealed class ProcessLauncherOptions
    {
        public IOutputStream StandardOutput { get; set; }
    }

    public sealed class ProcessLauncherResult
    {
        public uint ExitCode { get; internal set; }
    }

    public static class ProcessLauncher
    {
        // Runs the program that the Windows path names under the device folder (c:\x\y maps to C/x/y).
        public static IAsyncOperation<ProcessLauncherResult> RunToCompletionAsync(string fileName, string args, ProcessLauncherOptions options) => AsyncInfo.Run(async token =>
        {
            using var process = Process.Start(new ProcessStartInfo(Host.Device(fileName[..1].ToUpper(), fileName[3..].Replace('\\', '/')), args) { RedirectStandardOutput = true });
            var buffer = new byte[4096];
            // Here options and its StandardOutput must be set, and be an
            // InMemoryRandomAccessStream, or the cast or write throws; Windows accepts any
            // IOutputStream.
            for (int read; (read = await process.StandardOutput.BaseStream.ReadAsync(buffer, token)) > 0;)
                ((InMemoryRandomAccessStream)options.StandardOutput).Write(buffer, read);
            await process.WaitForExitAsync(token);
            return new ProcessLauncherResult { ExitCode = (uint)process.ExitCode };
        });
    }
}

namespace Windows.System.UserProfile
{
    public static class GlobalizationPreferences
    {
        // The device's setting, region.txt in the device folder (the console's region command writes it); US when unset.
        public static string HomeGeographicRegion => File.Exists(Host.Device("region.txt")) ? File.ReadAllText(Host.Device("region.txt")).Trim() : "US";
    }
}

namespace Windows
{
    // Stands in for the managed app (MIZ-21C) on the device: once started it clears its start-up marker, and while it is
    // registered it answers a backup request by writing Documents/LogBackup/.
    internal static class ManagedApp
    {
        internal static bool Start(Package app, string how)
        {
            if (app == null || !new PackageManager().FindPackages().Any(p => p.Id.FullName == app.Id.FullName)) return false;
            Console.WriteLine($"[device] {app.Id.FullName} started by {how}");
            File.Delete(Host.Device("Documents", "Miz21Startup.txt"));
            return true;
        }

        internal static void AnswerBackup()
        {
            var request = Host.Device("Documents", "create_miz21_backup.papa");
            var app = new PackageManager().FindPackages().FirstOrDefault(p => p.Id.Name.Contains("MIZ21C", StringComparison.OrdinalIgnoreCase));
            if (app == null || !File.Exists(request)) return;
            Directory.CreateDirectory(Host.Device("Documents", "LogBackup"));
            File.WriteAllText(Host.Device("Documents", "LogBackup", "Backup.txt"), $"{app.Id.FullName} backed up at {DateTime.Now:u}\n");
            File.Delete(request);
        }
    }
}
