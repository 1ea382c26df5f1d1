/*
 * Runs a page that finds, launches, installs, uninstalls and exports logs for one separate app
 * package: the first installed package whose upper-cased name contains a fixed token. Buttons and
 * function keys start async handlers that share the NotBusy flag. They write progress through the
 * Outputter event into the Output text box. They publish the showing ContentDialog through
 * ActiveDialog so its buttons can be pressed from the keyboard. Install and uninstall first make
 * sure a LogBackup folder exists in Documents, requesting one through a marker file and polling
 * until that file is gone. On first load, a stored version string and a startup marker file decide
 * whether the package is launched again automatically.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Utilities;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Management.Deployment;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation.Peers;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

namespace Papa
{
    public sealed partial class MainPage : Page, System.ComponentModel.INotifyPropertyChanged
    {

        /// <summary>
        /// Set to the page in the constructor, so other code can reach the page statically; null
        /// until one has been built.
        /// </summary>
        public static MainPage Me { get; private set; } = null;

        private MetroLog.ILogger Log = MetroLog.LogManagerFactory.DefaultLogManager.GetLogger<MainPage>();

        public MainPage()
        {
            // Bindings in the markup resolve against the page itself, which is why the property
            // setters call Notify.
            DataContext = this;
            InitializeComponent();

            ApplicationView.GetForCurrentView().SetPreferredMinSize(new Size(150, 150)); // allow tiny windows
            // Hooked at the window's dispatcher so function keys are seen whatever control has
            // focus, including while a dialog is open.
            Windows.UI.Core.CoreWindow.GetForCurrentThread().Dispatcher.AcceleratorKeyActivated += Dispatcher_AcceleratorKeyActivated;

            Me = this;
            Loaded += MainPage_Loaded;
            // Every message raised through Outputter ends up in the Output text box; the handlers
            // call Outputter without a null check, so this subscription must exist first.
            Outputter += AppendOutput;

            // The language is re-derived on every resume, as well as on navigation and on incoming
            // messages.
            CoreApplication.Resuming += Current_Resuming;

        }

        private void Current_Resuming(object sender, object e)
        {
            RecheckLang();
        }

        /// <summary>
        /// Re-derives the language through Aapp.InitFromGeo and, only if it changed, raises
        /// PropertyChanged with an empty name so every bound, translated string is read again.
        /// </summary>
        private void RecheckLang()
        {
            var old = Aapp.Language;
            Aapp.InitFromGeo();
            if (old != Aapp.Language)
            {
                Notify(string.Empty);
            }
        }

        /// <summary>
        /// Message sink for user-visible output; a one-character message is appended without a line
        /// break (see AppendOutput), which the backup progress dots rely on.
        /// </summary>
        public EventHandler<string> Outputter;
        public bool X { get; }

        private bool nb = false;
        /// <summary>
        /// Starts false; install and uninstall set it false and restore true in their finally
        /// blocks, and HandleMsgAsync sets it true.
        /// </summary>
        public bool NotBusy { get => nb; set { nb = value; Notify("NotBusy"); } }

        /// <summary>
        /// Shorthand for the shared FileHandler processor, so ExtractZip and the tap handler use
        /// the same queue and message list as ExportLogs_Click.
        /// </summary>
        public Utilities.BackgroundFileProcessor Processor => Utilities.FileHandler.Processor;

        ContentDialog dlg = null;
        /// <summary>
        /// Template buttons per dialog, keyed by the dialog's Name, so each dialog's visual tree is
        /// searched only once; dialogs with the same Name would share one entry.
        /// </summary>
        private Dictionary<string, (Button PrimaryButton, Button SecondaryButton, Button CloseButton)> btns = new();
        /// <summary>
        /// Buttons of the dialog currently in ActiveDialog, or all null when none is showing; the
        /// F1–F3 keys invoke these.
        /// </summary>
        private (Button PrimaryButton, Button SecondaryButton, Button CloseButton) b;

        /// <summary>
        /// Setting a dialog finds its Primary, Secondary and Close template buttons, or takes them
        /// from the cache, and then re-announces every property derived from the dialog. Callers
        /// set it just before ShowAsync and back to null once ShowAsync returns.
        /// </summary>
        public ContentDialog ActiveDialog { get => dlg; set
            {
                dlg = value;
                if (dlg is not null)
                {
                    if (!btns.TryGetValue(dlg.Name, out b))
                    {
                        // Applying the template first builds the dialog's inner visual tree, so
                        // the named buttons can be found before the dialog is shown.
                        dlg.ApplyTemplate();
                        b = (FindNamedChild(dlg, "PrimaryButton") as Button, FindNamedChild(dlg, "SecondaryButton") as Button, FindNamedChild(dlg, "CloseButton") as Button);
                        btns.Add(dlg.Name, b);
                    }
                }
                else
                { b = (null, null, null); }

                // Each of these reads ActiveDialog, so each must be re-announced here; a new
                // derived property needs its own Notify line.
                Notify("ActiveDialog");
                Notify("IsNoDialogShowing");
                Notify("IsDialogShowing");
                Notify("PrimaryText");
                Notify("SecondaryText");
                Notify("CloseText");
                Notify("HasPrimary");
                Notify("HasSecondary");
                Notify("HasClose");
            }
        }
        public bool IsNoDialogShowing => ActiveDialog is null;

        public bool IsDialogShowing { get => ActiveDialog is not null; }

        /// <summary>
        /// Texts are read live from the dialog, so they reflect whatever MiscDialog was last
        /// configured with before being set as ActiveDialog.
        /// </summary>
        public string PrimaryText => ActiveDialog?.PrimaryButtonText;
        public string SecondaryText => ActiveDialog?.SecondaryButtonText;
        public string CloseText => ActiveDialog?.CloseButtonText;

        /// <summary>
        /// An empty button text marks a button as absent, as the code sets on MiscDialog; the
        /// keyboard handler then skips that button.
        /// </summary>
        public bool HasPrimary { get => !string.IsNullOrEmpty(PrimaryText); }
        public bool HasSecondary { get => !string.IsNullOrEmpty(SecondaryText); }
        public bool HasClose { get => !string.IsNullOrEmpty(CloseText); }

        private bool OldVersionInstalled()
        {
            if (CurrentInstall == null) return false;
            var pv = CurrentInstall.Id.Version;
            if (pv.Major == 1 && pv.Minor == 0 && pv.Build <= 5) return true;
            if (pv.Major == 99 && pv.Minor == 99)
            {
                if (pv.Build < 4 || (pv.Build == 4 && pv.Revision < 85)) return true;
            }
            return false;
        }

        public SystemOptions Sys { get; } = new SystemOptions();
        /// <summary>
        /// Loaded can fire again when the page re-enters the visual tree, so the startup logic
        /// below runs only once.
        /// </summary>
        bool been_here = false;

        /// <summary>
        /// One-time startup that initialises Sys and then, if a package is installed, may relaunch
        /// it. The first load after this app's own version changes only records that version.
        /// Otherwise a leftover startup marker stops the relaunch and reports the time stored in
        /// it. If neither applies, the package is started directly or after the Launcher dialog.
        /// </summary>
        private async void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (!been_here)
            {
                been_here = true;
                await Sys.InitAsync(Dispatcher, true);
                if (CurrentInstall != null)
                {
                    try
                    {
                        // OpenIfExists creates an empty file on first run, so its contents never
                        // match; the first launch after any version change of this app just
                        // records the version and returns. Read or write failures are swallowed
                        // and fall through to the checks below.
                        var file = await ApplicationData.Current.LocalFolder.CreateFileAsync("LastRun.papa", CreationCollisionOption.OpenIfExists);
                        var contents = await FileIO.ReadTextAsync(file);
                        var version = VersionString(Package.Current.Id.Version, true);
                        Log.Info($"{contents}, {version}");
                        if (version != contents)
                        {
                            await FileIO.WriteTextAsync(file, version);
                            return;
                        }
                    }
                    catch { /*oh well*/ }
                    // Old versions skip the startup marker check entirely.
                    if (!OldVersionInstalled())
                    {
                        bool worked = false;
                        try
                        {
                            // FailIfExists makes the create throw when the marker is already
                            // there, which is read as an earlier failed start; any other failure
                            // to create it takes the same path.
                            var file = await KnownFolders.DocumentsLibrary.CreateFileAsync("Miz21Startup.txt", CreationCollisionOption.FailIfExists);

                            // Format "u" is the universal sortable pattern, which ends in a
                            // literal Z even for local time, so the Z is dropped before storing.
                            var startup = System.DateTime.Now.ToString("u");

                            if (startup.EndsWith("Z")) startup = startup.Remove(startup.Length - 1);
                            await FileIO.WriteTextAsync(file, startup);
                        }
                        catch
                        { worked = true; }
                        // worked here means the marker could not be created; its stored time is
                        // reported, and no relaunch happens on this load.
                        if (worked)
                        {
                            try
                            {
                                var file = await KnownFolders.DocumentsLibrary.GetFileAsync("Miz21Startup.txt");
                                var contents = await FileIO.ReadTextAsync(file);
                                Outputter(this, String.Format(Aapp.Translate("MIZ-21C failed to start up at {0}. Launch it manually or reinstall."), contents));
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Not sure what might go wrong here", ex);
                            }
                            return;
                        }
                    }

                    var restart = false;
                    bool ok = (CurrentInstall.Id.Version.Major < 50 && !OldVersionInstalled());

                    if (ok)
                    {
                        restart = true;
                    }
                    else
                    {
                        ActiveDialog = Launcher;
                        // The dialog operation is kept so it can be cancelled, while its task
                        // races a 5000 ms delay.
                        var dt = Launcher.ShowAsync();
                        var tt = dt.AsTask();
                        // If the dialog is still open after 5 s, relaunch anyway and close it by
                        // cancelling; an answer within 5 s relaunches only when it is the primary
                        // button.
                        if ((await Task.WhenAny(tt, Task.Delay(5000))) == tt)
                        {
                            // dt has already completed here, so this await only fetches its
                            // result.
                            if ((await dt) == ContentDialogResult.Primary)
                            {
                                restart = true;
                            }
                        }
                        else
                        {
                            restart = true;
                            dt.Cancel();
                        }
                        ActiveDialog = null;
                    }
                    // Switch_Click ignores its arguments, so a null sender and null args are
                    // allowed.
                    if (restart) Switch_Click(null, null);
                }
            }
        }

        public static String VersionString(Windows.ApplicationModel.PackageVersion pversion, bool with_revision)
        {
            if (with_revision)
            {
                return $"{pversion.Major}.{pversion.Minor}.{pversion.Build}.{pversion.Revision}";
            }
            return $"{pversion.Major}.{pversion.Minor}.{pversion.Build}";
        }


        public string PapaVersion
        {
            get
            {
                // This app's own package version, not the managed package's.
                var ver = Windows.ApplicationModel.Package.Current.Id.Version;
                return Aapp.Translate("Version Manager") + ": " + VersionString(ver, true);
            }
        }

        private Package ci = null;
        public Package CurrentInstall
        {
            get => ci;
            // MizVersion and Deets are derived from CurrentInstall, so they are re-announced with
            // it.
            private set { ci = value; Notify("CurrentInstall"); Notify("MizVersion"); Notify("Deets"); }
        }

        public string MizVersion
        {
            get
            {
                if (CurrentInstall == null) return null;
                return $"MIZ-21C {VersionString(CurrentInstall.Id.Version, true)}";
            }
        }
        public string Deets
        {
            get
            {
                // With no install, this shows the not-installed text and MizVersion is null.
                if (CurrentInstall == null) return Aapp.Translate("MIZ-21C software not installed");
                return string.Format(Aapp.Translate("{0} installed"), MizVersion);
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // CurrentInstall is refreshed here; the startup logic in MainPage_Loaded reads it.
            FindCurrentVersion();
            RecheckLang();
            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// The message arguments are not used; each message re-checks the language and clears the
        /// busy state, completing synchronously.
        /// </summary>
        internal Task HandleMsgAsync(string arguments)
        {
            RecheckLang();
            NotBusy = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Takes the first package, in enumeration order, whose upper-cased name contains the
        /// token, or null if none matches. Any exception from the package query is reported and
        /// leaves CurrentInstall null. Setting CurrentInstall also refreshes the version texts.
        /// </summary>
        private void FindCurrentVersion()
        {
            try
            {
                var pm = new PackageManager();
                var papash = pm.FindPackages().Where((Package p) => { return p.Id.Name.ToUpper().Contains("MIZ21C"); }).FirstOrDefault();
                CurrentInstall = papash;
            }
            catch (Exception exc)
            {
                Outputter(this, String.Format(Aapp.Translate("Unknown issue looking for MIZ-21C install - {0}"), exc));
                CurrentInstall = null;
            }
        }

        /// <summary>
        /// Installs a zip from the USB drive's Updates folder. The user picks one, a backup is
        /// ensured unless the file name marks it as exempt, then PerformSoftwareUpdate runs. Early
        /// returns inside the try still restore NotBusy in finally, but they skip the progress
        /// reset and version refresh at the end.
        /// </summary>
        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                NotBusy = false;
                Progress.Text = "";
                Output.Text = "";

                // Get installable files from flash drive, storage
                var usb = await FileHandler.GetUSBRootAsync();
                // No drive, or no Updates folder, ends the install with a message before any
                // dialog appears.
                if (usb == null)
                {
                    Outputter(this, Aapp.Translate("No USB drive found."));
                    return;
                }

                Windows.Storage.StorageFolder updates;
                try
                {
                    updates = await usb.GetFolderAsync("Updates");
                }
                catch
                {
                    Outputter(this, Aapp.Translate("MIZ-21C\\Updates folder not found."));
                    return;
                }

                // Only names ending in lowercase .zip are listed, since the check is
                // case-sensitive, and they are ordered newest creation date first.
                List<string> zips = (await updates.GetFilesAsync()).Where((StorageFile f) => { return f.Name.EndsWith(".zip"); }).OrderByDescending((StorageFile f) => f.DateCreated).Select((StorageFile f) => f.Name).ToList();

                if (zips.Count == 0)
                {
                    Outputter(this, Aapp.Translate("No zip files found in the MIZ-21C\\Updates folder."));
                    return;
                }

                Installers.ItemsSource = zips;
                // Index 0 is the newest zip, so it is preselected.
                Installers.SelectedIndex = 0;
                ActiveDialog = InstallPicker;
                var result = await InstallPicker.ShowAsync();
                ActiveDialog = null;
                // Any answer other than the primary button, or no selection, cancels without
                // touching the install.
                if (result != ContentDialogResult.Primary || Installers.SelectedItem == null)
                {
                    return;
                }
                bool ok = true;
                var file_name = (string)Installers.SelectedItem;
                Log.Info($"Installing {file_name}");
                // backup first
                bool skip_backup = file_name.Contains("SystemUpdates") || file_name.Contains("Management") || file_name.Contains("Drivers") || CurrentInstall == null;
                if (!skip_backup)
                {
                    try
                    {
                        // An existing LogBackup folder counts as a backup; otherwise Backup
                        // requests one and, if that also fails, asks whether to force the install.
                        await KnownFolders.DocumentsLibrary.GetFolderAsync("LogBackup");
                    }
                    catch
                    {
                        ok = false;
                    }
                    if (!ok) ok = await Backup(Aapp.Translate("Force Install"), Aapp.Translate("Tried and failed to create a backup.\nDo you want to try to force the install?\nIf you continue, you may lose your calibration, logs and any unsaved techniques."));
                }
                if (ok)
                {
                    // The zip is passed as a full file-system path because ExtractZip hands it to
                    // ZipFile.
                    await PerformSoftwareUpdate(Path.Combine(updates.Path, file_name));
                }
            }
            catch (Exception exc)
            {
                Outputter(this, exc.ToString());
            }
            finally
            {
                NotBusy = true;
            }
            Progress.Text = "";
            FindCurrentVersion();
        }

        /// <summary>
        /// Requests a backup by creating a marker file in Documents, then waits until the file is
        /// gone or 150 s pass. It checks every 250 ms after an initial 750 ms and prints a dot per
        /// step. It succeeds when a LogBackup folder exists afterwards. Otherwise, given a title,
        /// it asks the user and returns true on Continue.
        /// </summary>
        private async Task<bool> Backup(string title, string content)
        {
            bool worked = false;
            Log.Info("Backing up");

            // OpenIfExists keeps a request that is already waiting, instead of failing.
            await KnownFolders.DocumentsLibrary.CreateFileAsync("create_miz21_backup.papa", CreationCollisionOption.OpenIfExists);
            Outputter?.Invoke(null, Aapp.Translate("Waiting for backup to complete"));

            var watch = new Stopwatch();
            watch.Start();
            // Single-character messages are appended without a line break, so the dots build up
            // one line.
            Outputter?.Invoke(null, ".");
            await Task.Delay(750);
            Outputter?.Invoke(null, ".");
            do
            {
                Outputter?.Invoke(null, ".");
                await Task.Delay(250);
                try
                {
                    await KnownFolders.DocumentsLibrary.GetFileAsync("create_miz21_backup.papa");
                }
                catch (FileNotFoundException)
                {
                    // Only a missing file ends the wait; other errors are printed and polling
                    // continues.
                    break;
                }
                catch (Exception exc) { Outputter?.Invoke(null, exc.ToString()); }
                // Hard cap of 150 000 ms, so a marker that never disappears holds up the caller
                // for about 2.5 minutes at most.
                if (watch.ElapsedMilliseconds > (150 * 1000)) break;
                Outputter?.Invoke(null, ".");
            }
            while (true);
            // A lone "\n" is also one character, so it ends the dot line without adding a blank
            // line.
            Outputter?.Invoke(null, "\n");

            try
            {
                await KnownFolders.DocumentsLibrary.GetFolderAsync("LogBackup");
                worked = true;
            }
            catch { worked = false; }

            // A null title, as ExportLogs_Click passes, returns the folder check without asking.
            if (!worked && title != null)
            {
                MiscDialog.Content = content;
                MiscDialog.Title = title;
                MiscDialog.PrimaryButtonText = Aapp.Translate("Continue");
                MiscDialog.SecondaryButtonText = Aapp.Translate("Cancel");
                // An empty close text hides that button and keeps F2 from invoking it.
                MiscDialog.CloseButtonText = "";
                ActiveDialog = MiscDialog;
                var result = await MiscDialog.ShowAsync();
                ActiveDialog = null;
                if (result == ContentDialogResult.Primary)
                {
                    worked = true;
                }
            }
            return worked;
        }

        /// <summary>
        /// Launches the custom URI scheme with page as the address part, as Switch_Click does with
        /// "manual". A refused launch shows an Ok-only dialog and returns false; an exception
        /// returns false with no dialog.
        /// </summary>
        private async Task<bool> LaunchMiz21Async(string page)
        {
            try
            {
                var uri = new Uri("miz21c://" + page);

                var options = new Windows.System.LauncherOptions();
                options.TreatAsUntrusted = false;

                var worked = await Windows.System.Launcher.LaunchUriAsync(uri, options);
                if (!worked)
                {
                    MiscDialog.Content = string.Format(Aapp.Translate("Failed to start MIZ-21C for {0}."), page);
                    // Only the close button has text, so only F2 can dismiss this dialog from the
                    // keyboard.
                    MiscDialog.PrimaryButtonText = "";
                    MiscDialog.SecondaryButtonText = "";
                    MiscDialog.CloseButtonText = Aapp.Translate("Ok");
                    ActiveDialog = MiscDialog;
                    await MiscDialog.ShowAsync();
                    ActiveDialog = null;
                }
                return worked;
            }
            catch
            {
                return false;
            }

        }


        /// <summary>
        /// Starts the installed package through its first app list entry. With no install, or if
        /// that throws (an empty entry list makes First throw), it falls back to the URI launch.
        /// </summary>
        private async void Switch_Click(object sender, RoutedEventArgs e)
        {
            Progress.Text = "";
            Output.Text = "";
            if (CurrentInstall != null)
            {
                try
                {
                    var entries = await CurrentInstall.GetAppListEntriesAsync();
                    await entries.First().LaunchAsync();
                    return; // we're done, see you on the other side
                }
                catch
                {
                    //valiant though it was, we failed
                }
            }
            Log.Info("Manually starting 21C");
            await LaunchMiz21Async("manual");
        }

        /// <summary>
        /// Uninstalls the current package after ensuring a backup and asking for confirmation, then
        /// reports RemovePackageAsync's error text or success. Refusing the forced backup skips the
        /// uninstall but still refreshes the version. Cancelling the confirmation returns early, so
        /// only the finally block runs.
        /// </summary>
        private async void Kill_Click(object sender, RoutedEventArgs e)
        {
            NotBusy = false;
            try
            {
                if (CurrentInstall == null)
                {
                    // Refresh once in case the package has appeared since navigation; if there is
                    // still none, there is nothing to uninstall.
                    FindCurrentVersion();
                    if (CurrentInstall == null) return;
                }
                Log.Info("Uninstalling");
                Progress.Text = "";
                Output.Text = "";
                var ok = true;
                try
                {
                    await KnownFolders.DocumentsLibrary.GetFolderAsync("LogBackup");
                }
                catch
                {
                    ok = false;
                }
                if (!ok) ok = await Backup(Aapp.Translate("Force Uninstall"), Aapp.Translate("Tried and failed to create a backup.\nDo you want to try to force the uninstall?\nIf you continue, you may lose your calibration, logs and any unsaved techniques."));
                if (ok)
                {
                    MiscDialog.Content = String.Format(Aapp.Translate("Are you sure want to uninstall {0}?"), MizVersion);
                    MiscDialog.Title = Aapp.Translate("Uninstall MIZ-21C");
                    MiscDialog.PrimaryButtonText = Aapp.Translate("Uninstall");
                    MiscDialog.SecondaryButtonText = Aapp.Translate("Cancel");
                    MiscDialog.CloseButtonText = "";

                    ActiveDialog = MiscDialog;
                    var result = await MiscDialog.ShowAsync();
                    ActiveDialog = null;
                    if (result == ContentDialogResult.Primary)
                    {
                        var pm = new Windows.Management.Deployment.PackageManager();
                        var progress = new Progress<DeploymentProgress>();
                        progress.ProgressChanged += UninstallProgressChanged;
                        // The full package name identifies the exact installed version; progress
                        // reports go to UninstallProgressChanged.
                        var result2 = await pm.RemovePackageAsync(CurrentInstall.Id.FullName).AsTask(progress);
                        // A non-empty ErrorText is taken as failure.
                        if (!string.IsNullOrEmpty(result2.ErrorText))
                        {
                            Outputter(this, String.Format(Aapp.Translate("Failed to uninstall. {0} - {1}"), result2.ErrorText, result2.ExtendedErrorCode));
                        }
                        else
                        {
                            Outputter(this, Aapp.Translate("Uninstall succeeded"));
                        }
                    }
                    else
                    {
                        return;
                    }
                }
            }
            catch (Exception exc)
            {
                Outputter(this, exc.ToString());
            }
            finally
            {
                NotBusy = true;
            }
            FindCurrentVersion();
            Progress.Text = "";
        }

        /// <summary>
        /// Empties the temporary SwUpdate folder through the shared processor and waits at most 12
        /// × 250 ms = 3 s for its queue to drain. It then extracts the zip there on a worker thread
        /// and returns the folder. If deletes are still pending, extraction can meet existing
        /// files; ZipFile.ExtractToDirectory then throws, and PerformSoftwareUpdate reports it.
        /// </summary>
        public async Task<Windows.Storage.StorageFolder> ExtractZip(string zip)
        {
            Outputter(this, String.Format(Aapp.Translate("Un-zipping {0}.\n"), zip));
            var temp = Windows.Storage.ApplicationData.Current.TemporaryFolder;
            var temp_dir = await Utilities.FileHandler.GetFolderAsync(temp, "SwUpdate");
            var files = await temp_dir.GetItemsAsync();
            foreach (var f in files)
            {
                await Processor.Delete(f, false, false, false);
            }
            Processor.Kickoff();
            var tries = 0;
            while (Processor.Remain > 0)
            {
                // tries reaches 12 after the twelfth delay, so the loop waits 3 s at most even if
                // Remain never drops to zero.
                if (tries++ >= 12) break;
                await Task.Delay(250);
            }

            // Extraction runs off the UI thread so output and progress keep updating.
            await Task.Run(() => { System.IO.Compression.ZipFile.ExtractToDirectory(zip, temp_dir.Path); });
            return temp_dir;
        }

        /// <summary>
        /// Applies an extracted update in one of two ways. If any top-level item is a .cab, each
        /// top-level item (with the one exception below) is staged with ApplyUpdate.exe and then
        /// committed, and the tool's output is streamed to Outputter. Otherwise each top-level
        /// .appx or .appxbundle is installed with all .appx files from Dependencies\Arm as
        /// dependencies. Exceptions are caught and reported.
        /// </summary>
        public async Task PerformSoftwareUpdate(string zip)
        {
            try
            {
                // wait for it to unzip, or throw
                var folder = await ExtractZip(zip);
                var items = await folder.GetItemsAsync();

                if (items.Any((Windows.Storage.IStorageItem f) => { return f.Name.EndsWith(".cab", StringComparison.OrdinalIgnoreCase); }))
                {
                    Outputter(this, "\n" + Aapp.Translate("Staging update.") + "\n");
                    using (var stream = new InMemoryRandomAccessStream())
                    {
                        var options = new ProcessLauncherOptions();
                        // The stage runs and the commit all write their standard output into this
                        // one stream, which the reader below follows.
                        options.StandardOutput = stream;

                        var exe = @"c:\windows\system32\ApplyUpdate.exe";
                        Windows.System.ProcessLauncherResult processResult = null;
                        using (var inStream = stream.GetInputStreamAt(0))
                        using (var reader = new DataReader(inStream))
                        {
                            // Partial lets LoadAsync return with whatever bytes are available
                            // instead of waiting for the full count.
                            reader.InputStreamOptions = Windows.Storage.Streams.InputStreamOptions.Partial;

                            foreach (var f in items)
                            {
                                // An item whose name contains "Mama" is staged only when some
                                // item's name contains "Papa"; otherwise it is reported and
                                // skipped.
                                if (f.Name.Contains("Mama"))
                                {
                                    if (!items.Any((Windows.Storage.IStorageItem item) => { return item.Name.Contains("Papa"); }))
                                    {
                                        Outputter(this, String.Format(Aapp.Translate("Skipping {0}"), f.Name));
                                        continue;
                                    }
                                }
                                Log.Info($"Staging {f.Name}");
                                var args = $"-stage \"{f.Path}\"";
                                Outputter(this, args);
                                // The process is polled every 100 ms while it runs, and each pass
                                // reads only the bytes beyond loadedLength. A final read after the
                                // process exits picks up output written at the end.
                                var watcher = Windows.System.ProcessLauncher.RunToCompletionAsync(exe, args, options);
                                {
                                    var loadedLength = 0ul;
                                    do
                                    {
                                        await Task.Delay(100);
                                        if (stream.Size > loadedLength)
                                        {
                                            var loadedNumBytes = await reader.LoadAsync((uint)(stream.Size - loadedLength));
                                            if (loadedNumBytes > 0)
                                            {
                                                var str = reader.ReadString(loadedNumBytes);
                                                loadedLength += loadedNumBytes;
                                                Outputter(this, str);
                                            }
                                        }
                                    }
                                    while (watcher.Status == Windows.Foundation.AsyncStatus.Started);

                                    processResult = await watcher;
                                    if (stream.Size > loadedLength)
                                    {
                                        var loadedNumBytes = await reader.LoadAsync((uint)(stream.Size - loadedLength));
                                        if (loadedNumBytes > 0)
                                        {
                                            var str = reader.ReadString(loadedNumBytes);
                                            loadedLength += loadedNumBytes;
                                            Outputter(this, str);
                                        }
                                    }
                                    // The exit code is reported but does not stop later items or
                                    // the commit.
                                    Outputter(this, string.Format(Aapp.Translate("stage returned {0}."), processResult.ExitCode));
                                }
                            }

                            // commit
                            Outputter(this, "\n" + Aapp.Translate("Restart will happen automatically when complete.") + "\n\n");

                            {
                                // Commit runs once after every item has been staged, whatever
                                // their exit codes; its output is followed the same way.
                                var args = "-commit";
                                var watcher = Windows.System.ProcessLauncher.RunToCompletionAsync(exe, args, options);
                                {
                                    var loadedLength = 0ul;
                                    do
                                    {
                                        await Task.Delay(100);
                                        if (stream.Size > loadedLength)
                                        {
                                            var loadedNumBytes = await reader.LoadAsync((uint)(stream.Size - loadedLength));
                                            if (loadedNumBytes > 0)
                                            {
                                                var str = reader.ReadString(loadedNumBytes);
                                                loadedLength += loadedNumBytes;
                                                Outputter(this, str);
                                            }
                                        }
                                    }
                                    while (watcher.Status == Windows.Foundation.AsyncStatus.Started);

                                    processResult = await watcher;
                                    if (stream.Size > loadedLength)
                                    {
                                        var loadedNumBytes = await reader.LoadAsync((uint)(stream.Size - loadedLength));
                                        if (loadedNumBytes > 0)
                                        {
                                            var str = reader.ReadString(loadedNumBytes);
                                            loadedLength += loadedNumBytes;
                                            Outputter(this, str);
                                        }
                                    }
                                    Outputter(this, string.Format(Aapp.Translate("commit returned {0}."), processResult.ExitCode));
                                }
                            }
                        }
                    }
                }
                else
                {
                    // This path requires Dependencies\Arm inside the zip; if either folder is
                    // missing, GetFolderAsync throws and the outer catch reports the install as
                    // failed.
                    var arm = await folder.GetFolderAsync("Dependencies");
                    arm = await arm.GetFolderAsync("Arm");
                    var files = await arm.GetFilesAsync();
                    // Dependency files are matched case-sensitively on .appx, and the lazy query
                    // is re-evaluated each time uris is enumerated.
                    var deps = files.Where((StorageFile f) => f.Name.EndsWith(".appx"));
                    var uris = deps.Select((f) => { return new Uri(f.Path); });
                    var num_processed = 0;
                    foreach (var f in items)
                    {
                        // Top-level package files are matched case-insensitively; anything else,
                        // such as folders, is skipped and not counted.
                        if (!f.Name.EndsWith(".appx", StringComparison.OrdinalIgnoreCase) && !f.Name.EndsWith(".appxbundle", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        num_processed++;
                        var manager = new Windows.Management.Deployment.PackageManager();
                        var pf = new Uri(Path.Combine(folder.Path, f.Name));
                        Log.Info($"Adding package {f.Name}");
                        Outputter(this, string.Format(Aapp.Translate("Installing {0} with dependencies:"), f.Name) + "\n\t" + string.Join("\n\t", uris.Select((u) => { return u.Segments.LastOrDefault(); })));
                        using (var source = new CancellationTokenSource())
                        {
                            // Each package install is cancelled after 60 s; cancellation is
                            // reported as a timeout because the deployment may still complete.
                            source.CancelAfter(TimeSpan.FromSeconds(60));
                            var progress = new Progress<DeploymentProgress>();
                            progress.ProgressChanged += InstallProgressChanged;
                            try
                            {
                                // ForceApplicationShutdown lets the deployment replace the package
                                // even while its app is running.
                                var result = await manager.AddPackageAsync(pf, uris, DeploymentOptions.ForceApplicationShutdown).AsTask(source.Token, progress);
                                if (!result.IsRegistered)
                                {
                                    Outputter(this, String.Format(Aapp.Translate("Failed to install. {0} - {1}"), result.ErrorText, result.ExtendedErrorCode));
                                }
                                else
                                {
                                    Outputter(this, "\n" + Aapp.Translate("Install succeeded"));
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                Outputter(this, Aapp.Translate("Install timed out, but may have succeeded."));
                            }
                            catch (Exception exc)
                            {
                                Outputter(this, String.Format(Aapp.Translate("Failed to install. {0} - {1}"), exc.Message, exc.HResult));
                            }
                        }
                    }
                    // A count of zero means the zip held neither packages nor cab files at its top
                    // level.
                    if (num_processed == 0) Outputter(this, Aapp.Translate("No .appx, .appxbundle, or .cab files found in zip installer"));
                }
            }
            catch (Exception exc)
            {
                Outputter(this, Aapp.Translate("Failed to install update"));
                Outputter(this, exc.ToString());
            }
        }

        /// <summary>
        /// Marshals each message to the UI thread and appends it, then scrolls to the bottom.
        /// One-character messages are appended as they are; anything else, including an empty
        /// string, gets a trailing line break. For example ".", ".", "\n" adds "..\n", while "Done"
        /// adds "Done\n".
        /// </summary>
        private async void AppendOutput(object sender, string e)
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
            () =>
            {
                if (e.Length != 1) { Output.Text += e + "\n"; }
                else { Output.Text += e; }
                scrolly.ChangeView(0.0, scrolly.ExtentHeight, 1.0f);
            });
        }

        /// <summary>
        /// Maps function keys on key-up only and marks them handled unless they fall to the default
        /// case. With no dialog open, F1 launches, F2 uninstalls and F3 installs. With a dialog
        /// open, these keys press its primary, close and secondary buttons when those have text. F4
        /// and F6 move the install list selection, F5 and F7 move focus, and F8 presses the focused
        /// button.
        /// </summary>
        private void Dispatcher_AcceleratorKeyActivated(CoreDispatcher sender, AcceleratorKeyEventArgs args)
        {
            if (args.EventType == CoreAcceleratorKeyEventType.KeyUp || args.EventType == CoreAcceleratorKeyEventType.SystemKeyUp)
            {
                args.Handled = true;

                switch (args.VirtualKey)
                {
                    case Windows.System.VirtualKey.F1:
                        {
                            if (IsNoDialogShowing)
                            {
                                Switch_Click(null, null);
                                return;
                            }
                            // A dialog with no usable primary button just swallows F1, since
                            // Handled stays true.
                            if (b.PrimaryButton != null && !string.IsNullOrEmpty(PrimaryText))
                            {
                                // Invoking through the automation peer acts like a click, so the
                                // dialog closes with that button's result.
                                new ButtonAutomationPeer(b.PrimaryButton).Invoke();
                                return;
                            }
                            break;
                        }
                    case Windows.System.VirtualKey.F2:
                        {
                            if (IsNoDialogShowing)
                            {
                                Kill_Click(null, null);
                                return;
                            }
                            if (b.CloseButton != null && !string.IsNullOrEmpty(CloseText))
                            {
                                new ButtonAutomationPeer(b.CloseButton).Invoke();
                                return;
                            }
                            break;
                        }
                    case Windows.System.VirtualKey.F3:
                        {
                            if (IsNoDialogShowing)
                            {
                                Install_Click(null, null);
                                return;
                            }
                            if (b.SecondaryButton != null && !string.IsNullOrEmpty(SecondaryText))
                            {
                                new ButtonAutomationPeer(b.SecondaryButton).Invoke();
                                return;
                            }
                            break;
                        }
                    case Windows.System.VirtualKey.F4:
                    case Windows.System.VirtualKey.F6:
                        {
                            // Acts only when a list item has focus, as in the install picker.
                            if (Windows.UI.Xaml.Input.FocusManager.GetFocusedElement() is ListBoxItem li)
                            {
                                // F6 moves down and F4 moves up, clamped to the list: from index
                                // 0, F4 stays at 0, and from the last index, F6 stays there.
                                var r = Installers.Items.IndexOf(li.DataContext);
                                var dir = args.VirtualKey == Windows.System.VirtualKey.F6 ? 1 : -1;
                                r+=dir;
                                r = Math.Max(0, Math.Min(Installers.Items.Count-1, r));
                                (Installers.ContainerFromIndex(r) as ListBoxItem).IsSelected = true;
                                break;
                            }
                            break;
                        }
                    case Windows.System.VirtualKey.F7:
                        {
                            Windows.UI.Xaml.Input.FocusManager.TryMoveFocus(FocusNavigationDirection.Previous);
                            break;
                        }
                    case Windows.System.VirtualKey.F5:
                        {
                            Windows.UI.Xaml.Input.FocusManager.TryMoveFocus(FocusNavigationDirection.Next);
                            break;
                        }
                    case Windows.System.VirtualKey.F8:
                        {
                            if (Windows.UI.Xaml.Input.FocusManager.GetFocusedElement() is Button b)
                            {
                                new ButtonAutomationPeer(b).Invoke();
                                return;
                            }
                            break;
                        }
                    case Windows.System.VirtualKey.F9:
                    case Windows.System.VirtualKey.F10:
                    // F9, F10 and all other keys are left unhandled so normal key processing still
                    // sees them.
                    default:
                        args.Handled = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree below rootElement. It returns the first element
        /// whose Name matches, checking each child before that child's descendants and earlier
        /// children first, or null if nothing matches.
        /// </summary>
        public static FrameworkElement FindNamedChild(FrameworkElement rootElement, string childName)
        {
            int count = VisualTreeHelper.GetChildrenCount(rootElement);
            for (int i = 0; i < count; i++)
            {
                var childElement = VisualTreeHelper.GetChild(rootElement, i) as FrameworkElement;
                if (childElement != null && childElement.Name == childName)
                {
                    return childElement;
                }
                var recursiveResult = FindNamedChild(childElement, childName);
                if (recursiveResult != null)
                {
                    return recursiveResult;
                }
            }
            return null;
        }

        /// <summary>
        /// Forces a backup without prompting, then queues copies of the local MetroLogs folder to
        /// Logs\VersionMgmt on the USB drive. It also queues each LogBackup item to Logs, and
        /// finally starts the processor.
        /// </summary>
        async void ExportLogs_Click(object sender, RoutedEventArgs e)
        {
            Output.Text = "";
            // first flush any logs
            await Backup(null, null);

            var usb_logs = await FileHandler.GetFolderAsync(await FileHandler.GetUSBRootAsync(), "Logs");
            var metro_logs = await FileHandler.GetFolderAsync(ApplicationData.Current.LocalFolder, "MetroLogs");
            var backups = await FileHandler.GetFolderAsync(KnownFolders.DocumentsLibrary, "LogBackup");
            await FileHandler.Processor.QueueCopy(metro_logs, await FileHandler.GetFolderAsync(usb_logs, "VersionMgmt"), true);
            foreach (var item in await backups.GetItemsAsync())
            {
                if (item is StorageFile file)
                {
                    FileHandler.Processor.QueueCopy(file, usb_logs, true, false);
                }
                else if (item is StorageFolder folder)
                {
                    await FileHandler.Processor.QueueCopy(folder, usb_logs, true);
                }
            }
            FileHandler.Processor.Kickoff();
        }

        /// <summary>
        /// Dumps the processor's accumulated error messages once and clears them, so a second tap
        /// shows only new ones.
        /// </summary>
        private void FileProcessorInfo_Tapped(object sender, TappedRoutedEventArgs e)
        {
            if (Processor.Messages.Count > 0)
            {
                Outputter(this, "File Operation Errors:");
                foreach (var m in Processor.Messages)
                {
                    Outputter(this, $"* { m.Message}");
                }
                Processor.Messages.Clear();
            }
        }

        /// <summary>
        /// The text update is dispatched to the UI thread before touching Progress; the deployment
        /// state's enum name is passed through Translate as its lookup key.
        /// </summary>
        private async void UninstallProgressChanged(object obj, DeploymentProgress p)
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                    () =>
                    {
                        Progress.Text = $"{p.percentage}% - {Aapp.Translate(p.state.ToString())}";
                    });
        }
        /// <summary>
        /// Same display as UninstallProgressChanged, fed by package installs.
        /// </summary>
        private async void InstallProgressChanged(object obj, DeploymentProgress p)
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                    () =>
                    {
                        Progress.Text = $"{p.percentage}% - {Aapp.Translate(p.state.ToString())}";
                    });
        }
    }
}
