// Stand-in for the UWP UI: Windows.UI.Xaml (application, window, the controls the page uses, x:Bind), Windows.UI.Core
// (the UI thread's dispatcher and its keys), CoreApplication and ApplicationView. Plain objects: no layout, no drawing;
// the console (Host.cs) shows them and drives them.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Navigation;

namespace Windows.UI.Xaml
{
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public class RoutedEventArgs { }
    public enum Visibility { Visible = 0, Collapsed = 1 }
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);
    public class ApplicationInitializationCallbackParams { }
    public class ResourceDictionary : Dictionary<object, object> { }

    public class DependencyObject
    {
        /// <summary>
        /// Every object gives the one main-thread dispatcher in this stub, unlike UWP, where it is
        /// the dispatcher of the thread that created the object.
        /// </summary>
        public CoreDispatcher Dispatcher => CoreWindow.GetForCurrentThread().Dispatcher;
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public event TappedEventHandler Tapped;
        internal bool Tap()
        {
            Tapped?.Invoke(this, new TappedRoutedEventArgs());
            return Tapped != null;
        }
    }

    public class FrameworkElement : UIElement
    {
        public string Name { get; set; }
        public object DataContext { get; set; }
        public event RoutedEventHandler Loaded;
        internal void OnLoaded() => Loaded?.Invoke(this, new RoutedEventArgs());
        internal virtual IEnumerable<FrameworkElement> Kids => [];
        internal virtual string Shown => null;
    }

    public class Application
    {
        public Application() => Current = this;
        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; } = new();
        protected internal virtual void OnLaunched(LaunchActivatedEventArgs args) { }
        public static void Start(ApplicationInitializationCallback callback) => Host.Run(callback);
        public static void LoadComponent(object component, Uri resourceLocator) =>
            XamlLoader.Fill(component, XElement.Load(Path.Combine(AppContext.BaseDirectory, resourceLocator.AbsolutePath.TrimStart('/'))), component);
    }

    public sealed class Window
    {
        public static Window Current { get; } = new();
        public UIElement Content { get; set; }
        /// <summary>
        /// Activate does nothing in this stub, while in UWP it brings the window to the foreground
        /// and dismisses the splash screen.
        /// </summary>
        public void Activate() { }
    }

    // Reads a .xaml file at run time: creates its elements, sets the attributes that name a property, wires events to the
    // component's methods, fills x:Name fields and Application.Resources, and keeps {x:Bind ..., Mode=OneWay} live.
    internal static class XamlLoader
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        internal static void Fill(object element, XElement xml, object component)
        {
            var type = element.GetType();
            foreach (var attribute in xml.Attributes())
            {
                var value = attribute.Value;
                if (attribute.Name == X + "Name")
                {
                    ((FrameworkElement)element).Name = value;
                    component.GetType().GetField(value, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, element);
                }
                else if (attribute.Name.Namespace != XNamespace.None) { }
                else if (type.GetEvent(attribute.Name.LocalName) is { } e) e.AddEventHandler(element, Delegate.CreateDelegate(e.EventHandlerType, component, value));
                else if (type.GetProperty(attribute.Name.LocalName) is not { } property) { } // layout only
                else if (value.StartsWith("{x:Bind ")) Bind(component, element, property, value);
                else property.SetValue(element, property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, value) : value);
            }
            foreach (var child in xml.Elements())
            {
                if (child.Name.LocalName.EndsWith(".Resources"))
                    foreach (var resource in child.Elements()) Application.Current.Resources[resource.Attribute(X + "Key").Value] = Create(resource, component);
                else if (child.Name.LocalName.Contains('.')) { } // other property elements are layout only
                else if (element is Panel panel) panel.Children.Add((UIElement)Create(child, component));
                else type.GetProperty(element is Border ? "Child" : "Content").SetValue(element, Create(child, component));
            }
        }

        static object Create(XElement xml, object component)
        {
            var ns = xml.Name.NamespaceName;
            var element = Activator.CreateInstance(ns.StartsWith("using:")
                ? component.GetType().Assembly.GetType($"{ns[6..]}.{xml.Name.LocalName}")
                : typeof(XamlLoader).Assembly.GetType($"Windows.UI.Xaml.Controls.{xml.Name.LocalName}"));
            Fill(element, xml, component);
            return element;
        }

        static void Bind(object component, object target, PropertyInfo property, string markup)
        {
            var m = Regex.Match(markup, @"^\{x:Bind (?<path>[\w.]+)(.*?Converter=\{StaticResource (?<converter>\w+)\})?(.*?ConverterParameter='(?<parameter>[^']*)')?");
            var converter = m.Groups["converter"].Success ? (IValueConverter)Application.Current.Resources[m.Groups["converter"].Value] : null;
            var watched = new List<INotifyPropertyChanged>();
            void Update(object sender, PropertyChangedEventArgs e)
            {
                foreach (var source in watched) source.PropertyChanged -= Update;
                watched.Clear();
                object value = component;
                foreach (var name in m.Groups["path"].Value.Split('.'))
                {
                    if (value is INotifyPropertyChanged source)
                    {
                        source.PropertyChanged += Update;
                        watched.Add(source);
                    }
                    value = value.GetType().GetProperty(name).GetValue(value);
                }
                if (converter != null) value = converter.Convert(value, property.PropertyType, m.Groups["parameter"].Value, null);
                if (value is bool visible && property.PropertyType == typeof(Visibility)) value = visible ? Visibility.Visible : Visibility.Collapsed;
                property.SetValue(target, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            }
            Update(null, null);
        }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public enum ContentDialogResult { None = 0, Primary = 1, Secondary = 2 }

    public class Panel : FrameworkElement
    {
        public List<UIElement> Children { get; } = new();
        internal override IEnumerable<FrameworkElement> Kids => Children.Cast<FrameworkElement>();
    }
    public class Grid : Panel { }
    public class StackPanel : Panel { }

    public class Border : FrameworkElement
    {
        public UIElement Child { get; set; }
        internal override IEnumerable<FrameworkElement> Kids => Child is FrameworkElement child ? [child] : [];
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        internal override string Shown => Text;
    }

    public class ProgressBar : FrameworkElement
    {
        public double Maximum { get; set; } = 100;
        public double Value { get; set; }
        internal override string Shown => $"progress {Value}/{Maximum}";
    }

    public class ContentControl : FrameworkElement
    {
        public object Content { get; set; }
        internal override IEnumerable<FrameworkElement> Kids => Content is FrameworkElement content ? [content] : [];
    }

    public class ScrollViewer : ContentControl
    {
        /// <summary>
        /// ExtentHeight is always 0 and ChangeView scrolls nothing in this stub, unlike UWP, where
        /// they follow the content's size and move the view.
        /// </summary>
        public double ExtentHeight => 0;
        public bool ChangeView(double? horizontalOffset, double? verticalOffset, float? zoomFactor) => true;
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;
        internal void OnClick() => Click?.Invoke(this, new RoutedEventArgs());
        internal override string Shown => $"[{Content}]";
    }

    public class Page : ContentControl
    {
        protected internal virtual void OnNavigatedTo(NavigationEventArgs e) { }
    }

    public class Frame : ContentControl
    {
        /// <summary>
        /// The parameter is ignored here, while UWP hands it to the page as
        /// NavigationEventArgs.Parameter.
        /// </summary>
        public bool Navigate(Type sourcePageType, object parameter)
        {
            var page = (Page)Activator.CreateInstance(sourcePageType);
            Content = page;
            page.OnNavigatedTo(new NavigationEventArgs());
            Dispatcher.Post(page.OnLoaded);
            return true;
        }
    }

    public class ListBox : FrameworkElement
    {
        readonly List<ListBoxItem> containers = new();
        object source;
        public List<object> Items { get; } = new();
        public int SelectedIndex { get; set; } = -1;
        public object SelectedItem => SelectedIndex < 0 ? null : Items[SelectedIndex];
        public object ItemsSource
        {
            get => source;
            // The items are copied once, so later changes to an observable source do not show,
            // unlike UWP's ListBox, which follows them.
            set
            {
                source = value;
                Items.Clear();
                containers.Clear();
                foreach (var item in (IEnumerable)value)
                {
                    Items.Add(item);
                    containers.Add(new ListBoxItem { Owner = this, DataContext = item, Content = item });
                }
            }
        }
        public DependencyObject ContainerFromIndex(int index) => containers[index];
        internal override IEnumerable<FrameworkElement> Kids => containers;
    }

    public class ListBoxItem : ContentControl
    {
        internal ListBox Owner;
        public bool IsSelected
        {
            get => Owner.SelectedIndex >= 0 && Owner.ContainerFromIndex(Owner.SelectedIndex) == this;
            // Setting false leaves the selection as it is in this stub, while UWP deselects the
            // item.
            set { if (value) Owner.SelectedIndex = Owner.Items.IndexOf(DataContext); }
        }
        internal override string Shown => $"{(IsSelected ? "*" : " ")} {Content}";
    }

    public class ContentDialog : ContentControl
    {
        internal static ContentDialog Open;
        readonly Button primary = new() { Name = "PrimaryButton" }, secondary = new() { Name = "SecondaryButton" }, close = new() { Name = "CloseButton" };
        TaskCompletionSource<ContentDialogResult> result;
        bool templated;
        public object Title { get; set; }
        public string PrimaryButtonText { get; set; } = "";
        public string SecondaryButtonText { get; set; } = "";
        public string CloseButtonText { get; set; } = "";

        public ContentDialog()
        {
            primary.Click += (sender, e) => Hide(ContentDialogResult.Primary);
            secondary.Click += (sender, e) => Hide(ContentDialogResult.Secondary);
            close.Click += (sender, e) => Hide(ContentDialogResult.None);
        }

        public IAsyncOperation<ContentDialogResult> ShowAsync()
        {
            if (Open != null) throw new InvalidOperationException("Only a single ContentDialog can be open at any time.");
            (Open, FocusManager.Focused, result) = (this, null, new());
            ApplyTemplate();
            (primary.Content, secondary.Content, close.Content) = (PrimaryButtonText, SecondaryButtonText, CloseButtonText);
            foreach (var button in new[] { primary, secondary, close })
                button.Visibility = string.IsNullOrEmpty((string)button.Content) ? Visibility.Collapsed : Visibility.Visible;
            return AsyncInfo.Run(token =>
            {
                token.Register(() => Hide(ContentDialogResult.None));
                return result.Task;
            });
        }

        // The buttons are parts of the dialog's template: they are in the visual tree once it is applied.
        public bool ApplyTemplate() => !templated && (templated = true);

        void Hide(ContentDialogResult pressed)
        {
            if (Open == this) (Open, FocusManager.Focused) = (null, null);
            result.TrySetResult(pressed);
        }

        internal override IEnumerable<FrameworkElement> Kids => templated ? base.Kids.Concat([primary, secondary, close]) : base.Kids;
        internal override string Shown => $"dialog: {Title}" + (Content is string text ? "\n" + text : "");
    }
}

namespace Windows.UI.Xaml.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, string language);
        object ConvertBack(object value, Type targetType, object parameter, string language);
    }
}

namespace Windows.UI.Xaml.Input
{
    public delegate void TappedEventHandler(object sender, TappedRoutedEventArgs e);
    public class TappedRoutedEventArgs : RoutedEventArgs { }
    public enum FocusNavigationDirection { Next = 0, Previous = 1 }

    public static class FocusManager
    {
        internal static object Focused;
        public static object GetFocusedElement() => Focused;

        // Moves over the buttons and list items shown (those of the open dialog, else the page's), in tree order.
        public static bool TryMoveFocus(FocusNavigationDirection focusNavigationDirection)
        {
            var all = Host.Shown().Where(e => e is Button || e is ListBoxItem).ToList();
            if (all.Count == 0) return false;
            var next = focusNavigationDirection == FocusNavigationDirection.Next;
            var at = all.IndexOf(Focused as FrameworkElement);
            Focused = all[at < 0 ? (next ? 0 : all.Count - 1) : (at + (next ? 1 : all.Count - 1)) % all.Count];
            return true;
        }
    }
}

namespace Windows.UI.Xaml.Media
{
    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference) => ((FrameworkElement)reference).Kids.Count();
        public static DependencyObject GetChild(DependencyObject reference, int childIndex) => ((FrameworkElement)reference).Kids.ElementAt(childIndex);
    }
}

namespace Windows.UI.Xaml.Navigation
{
    public class NavigationEventArgs { }
}

namespace Windows.UI.Xaml.Automation.Peers
{
    public class ButtonAutomationPeer
    {
        readonly Button owner;
        public ButtonAutomationPeer(Button owner) => this.owner = owner;
        public void Invoke() => owner.OnClick();
    }
}

namespace Windows.UI.ViewManagement
{
    public sealed class ApplicationView
    {
        public static ApplicationView GetForCurrentView() => new();
        /// <summary>
        /// Ignored in this stub, while UWP keeps the window from being resized below this size.
        /// </summary>
        public void SetPreferredMinSize(Size minSize) { }
    }
}

namespace Windows.ApplicationModel.Activation
{
    public sealed class LaunchActivatedEventArgs
    {
        internal LaunchActivatedEventArgs(string arguments) => Arguments = arguments;
        public string Arguments { get; }
    }
}

namespace Windows.ApplicationModel.Core
{
    public static class CoreApplication
    {
        public static event EventHandler<object> Resuming;
        internal static void Resume() => Resuming?.Invoke(null, null);
    }
}

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority { Normal = 0 }
    public enum CoreAcceleratorKeyEventType { KeyUp = 1, SystemKeyUp = 5 }
    public delegate void DispatchedHandler();

    public sealed class AcceleratorKeyEventArgs
    {
        public CoreAcceleratorKeyEventType EventType { get; internal set; }
        public Windows.System.VirtualKey VirtualKey { get; internal set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWindow
    {
        static readonly CoreWindow main = new();
        public static CoreWindow GetForCurrentThread() => main;
        public CoreDispatcher Dispatcher { get; } = new();
    }

    // The UI thread: runs what is posted to it in order, with a SynchronizationContext that brings awaits back to it.
    public sealed class CoreDispatcher
    {
        readonly BlockingCollection<Action> queue = new();

        internal CoreDispatcher() => new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new Context(this));
            foreach (var action in queue.GetConsumingEnumerable()) action();
        }).Start();

        public event TypedEventHandler<CoreDispatcher, AcceleratorKeyEventArgs> AcceleratorKeyActivated;
        internal void Key(Windows.System.VirtualKey key) =>
            AcceleratorKeyActivated?.Invoke(this, new AcceleratorKeyEventArgs { EventType = CoreAcceleratorKeyEventType.KeyUp, VirtualKey = key });

        internal void Post(Action action) => queue.Add(action);

        internal void Send(Action action)
        {
            var done = new TaskCompletionSource();
            Post(() => { action(); done.SetResult(); });
            done.Task.Wait();
        }

        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            var done = new TaskCompletionSource();
            Post(() => { agileCallback(); done.SetResult(); });
            return AsyncInfo.Run(token => done.Task);
        }

        sealed class Context(CoreDispatcher dispatcher) : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => dispatcher.Post(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
