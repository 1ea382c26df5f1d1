// Stands in for the device's screen, touch panel, keys and OS: the host that starts the app on its UI thread, then reads
// the console's commands (see the README) from standard input, one a line.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.Core;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;

namespace Windows
{
    internal static class Host
    {
        static CoreDispatcher Ui => CoreWindow.GetForCurrentThread().Dispatcher;
        static Timer managedApp;

        // A path in the device folder, which the environment variable PAPA_DEVICE names.
        internal static string Device(params string[] parts) => Path.Combine([Environment.GetEnvironmentVariable("PAPA_DEVICE"), .. parts]);

        internal static void Run(ApplicationInitializationCallback callback)
        {
            managedApp = new Timer(state => ManagedApp.AnswerBackup(), null, 0, 250);
            Ui.Send(() =>
            {
                callback(new ApplicationInitializationCallbackParams());
                Application.Current.OnLaunched(new LaunchActivatedEventArgs(string.Join(" ", Environment.GetCommandLineArgs().Skip(1))));
            });
            for (string line; (line = Console.ReadLine()) != null && line != "quit";)
            {
                var command = line.Split(' ', 2)[0];
                var text = line[command.Length..].Trim();
                if (command == "wait") Wait(text);
                else if (command == "region") File.WriteAllText(Device("region.txt"), text);
                else Ui.Send(() => Do(command, text));
            }
            Environment.Exit(0);
        }

        static void Do(string command, string text)
        {
            var shown = Shown().ToList();
            switch (command)
            {
                case "click" when shown.OfType<Button>().FirstOrDefault(b => $"{b.Content}" == text) is { } button: button.OnClick(); break;
                case "select" when shown.OfType<ListBoxItem>().FirstOrDefault(i => $"{i.Content}" == text) is { } item: item.IsSelected = true; break;
                case "tap" when shown.Any(e => e.Tap()): break;
                case "key" when Enum.TryParse<VirtualKey>(text, out var key): Ui.Key(key); break;
                case "resume": CoreApplication.Resume(); break;
                case "launch": Application.Current.OnLaunched(new LaunchActivatedEventArgs(text)); break;
                case "screen": Console.Write(Screen()); break;
                default: Console.WriteLine($"{command} {text}".Trim() + ": nothing on the screen takes that"); break;
            }
        }

        static void Wait(string text)
        {
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 10; Thread.Sleep(100))
            {
                var screen = "";
                Ui.Send(() => screen = Screen());
                if (screen.Contains(text)) return;
            }
            Console.WriteLine($"wait {text}: timed out, the screen does not show it");
        }

        // What takes input: the open dialog's elements, else the page's, shown ones in tree order.
        internal static IEnumerable<FrameworkElement> Shown() => Shown(ContentDialog.Open ?? Window.Current.Content as FrameworkElement);

        static IEnumerable<FrameworkElement> Shown(FrameworkElement element) => element?.Visibility != Visibility.Visible ? [] :
            element.Kids.Where(kid => kid is not ContentDialog).SelectMany(Shown).Prepend(element);

        static string Screen() =>
            string.Join("\n", Shown(Window.Current.Content as FrameworkElement).Concat(Shown(ContentDialog.Open))
                .Select(e => e.Shown).Where(s => !string.IsNullOrEmpty(s))
                .Append($"focus: {(FocusManager.GetFocusedElement() as FrameworkElement)?.Shown}")) + "\n";
    }
}
