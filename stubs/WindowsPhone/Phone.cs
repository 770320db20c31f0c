// Stand-in of the Windows Phone 8 shell and pages (Microsoft.Phone.Controls, Microsoft.Phone.Shell, the
// toolkit's TransitionFrame, System.Windows.Navigation, .Input, .Data) and of the phone itself (PhoneHost):
// a frame that navigates by XAML path, an application bar, the app's lifetime events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Phone.Controls;

namespace System.Windows.Input
{
    /// <summary>
    /// Only the letter keys are defined here, unlike Silverlight's Key, which also has digits,
    /// arrows, Enter and more.
    /// </summary>
    public enum Key { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; private set; }

        public KeyEventArgs(Key key)
        {
            Key = key;
        }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public class MouseButtonEventArgs : RoutedEventArgs
    {
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }
}

namespace System.Windows.Ink
{
    internal class Placeholder
    {
    }
}

namespace System.Windows.Documents
{
    internal class Placeholder
    {
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    internal class Placeholder
    {
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        public Uri Uri { get; internal set; }
        public object Content { get; internal set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    public class NavigationFailedEventArgs : EventArgs
    {
        public Uri Uri { get; internal set; }
        public Exception Exception { get; internal set; }
        public bool Handled { get; set; }
    }

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public class NavigationContext
    {
        public IDictionary<string, string> QueryString { get; } = new Dictionary<string, string>();
    }

    public class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame _frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            _frame = frame;
        }

        public bool Navigate(Uri source)
        {
            return _frame.Navigate(source);
        }
    }
}

namespace Microsoft.Phone.Controls
{
    [Flags]
    public enum PageOrientation { None = 0, Portrait = 1, Landscape = 2, PortraitUp = 5, PortraitDown = 9, LandscapeLeft = 18, LandscapeRight = 34 }
    public enum SupportedPageOrientation { Portrait = 1, Landscape = 2, PortraitOrLandscape = 3 }

    public class OrientationChangedEventArgs : EventArgs
    {
        public PageOrientation Orientation { get; private set; }

        public OrientationChangedEventArgs(PageOrientation orientation)
        {
            Orientation = orientation;
        }
    }

    public class PhoneApplicationPage : UserControl
    {
        public Microsoft.Phone.Shell.ApplicationBar ApplicationBar { get; set; }
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
        public PageOrientation Orientation { get; set; } = PageOrientation.Portrait;
        public SupportedPageOrientation SupportedOrientations { get; set; }
        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        /// <summary>The phone turned: the page turns where its SupportedOrientations allow it.</summary>
        public void Turn(PageOrientation orientation)
        {
            if (((int)SupportedOrientations & (int)orientation & 3) == 0 || Orientation == orientation)
                return;
            Orientation = orientation;
            OrientationChanged?.Invoke(this, new OrientationChangedEventArgs(orientation));
        }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        internal void NavigatedTo(NavigationEventArgs e)
        {
            OnNavigatedTo(e);
        }
    }

    /// <summary>Navigates by the XAML at the URI's path, on the UI thread; keeps a back stack of pages.</summary>
    public class PhoneApplicationFrame : ContentControl
    {
        internal static PhoneApplicationFrame Created;
        private readonly Stack<PhoneApplicationPage> _back = new Stack<PhoneApplicationPage>();
        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;

        public PhoneApplicationFrame()
        {
            Created = this;
        }

        public bool CanGoBack { get { return _back.Count > 0; } }

        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() => Load(source));
            return true;
        }

        public void GoBack()
        {
            // Going back reuses the stored page instance, but the event passes a null Uri, whereas
            // the phone passes the page's Uri and marks the navigation as Back.
            Show(_back.Pop(), null, false);
        }

        private void Load(Uri source)
        {
            string[] parts = source.OriginalString.Split('?');
            var page = XamlLoader.CreatePage(parts[0]) as PhoneApplicationPage;
            if (page == null)
            {
                var failed = new NavigationFailedEventArgs { Uri = source, Exception = new InvalidOperationException("No page at " + source) };
                NavigationFailed?.Invoke(this, failed);
                if (!failed.Handled)
                    throw failed.Exception;
                return;
            }
            page.NavigationService = new NavigationService(this);
            page.NavigationContext = new NavigationContext();
            foreach (string pair in parts.Length > 1 ? parts[1].Split('&') : new string[0])
            {
                string[] kv = pair.Split('=');
                page.NavigationContext.QueryString[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            }
            Show(page, source, true);
        }

        /// <summary>
        /// Only OnNavigatedTo and Navigated are raised; the leaving page gets no OnNavigatedFrom
        /// and there is no Navigating event, unlike the phone's frame.
        /// </summary>
        private void Show(PhoneApplicationPage page, Uri source, bool forward)
        {
            if (forward && Content != null)
                _back.Push((PhoneApplicationPage)Content);
            Content = page;
            Console.WriteLine("[navigated] " + page.GetType().FullName);
            var e = new NavigationEventArgs { Uri = source, Content = page };
            page.NavigatedTo(e);
            Navigated?.Invoke(this, e);
        }
    }

    public class TransitionFrame : PhoneApplicationFrame
    {
    }
}

namespace Microsoft.Phone.Shell
{
    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class PhoneApplicationService
    {
        public static PhoneApplicationService Current { get; private set; }
        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        /// <summary>
        /// Activated and Deactivated are never raised in this stub, since the app is never sent to
        /// the background, whereas the phone raises them when the user leaves the app and returns.
        /// </summary>
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;

        public PhoneApplicationService()
        {
            Current = this;
        }

        internal void RaiseLaunching()
        {
            Launching?.Invoke(this, new LaunchingEventArgs());
        }

        internal void RaiseClosing()
        {
            Closing?.Invoke(this, new ClosingEventArgs());
        }
    }

    public static class SystemTray
    {
        public static bool IsVisible { get; set; }
    }

    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;
        public event EventHandler Click;

        /// <summary>Host input: a finger tapping the item.</summary>
        public void RaiseClick()
        {
            if (IsEnabled)
                Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public Uri IconUri { get; set; }
    }

    public class ApplicationBar
    {
        public bool IsVisible { get; set; } = true;
        public bool IsMenuEnabled { get; set; } = true;
        /// <summary>
        /// Any number of buttons is accepted here, whereas the phone's ApplicationBar allows at
        /// most four.
        /// </summary>
        public IList Buttons { get; } = new List<object>();
        public IList MenuItems { get; } = new List<object>();
    }

    /// <summary>The phone's part: starts the app as the phone does, runs its UI thread, presses Back and
    /// closes it. The Emulator and the tests drive the app through it.</summary>
    public static class PhoneHost
    {
        public static PhoneApplicationFrame Frame { get { return PhoneApplicationFrame.Created; } }

        public static void Start(Func<Application> createApp, string startPage)
        {
            Dispatcher.Start();
            Application app = createApp();
            foreach (var service in app.ApplicationLifetimeObjects)
                (service as PhoneApplicationService)?.RaiseLaunching();
            Frame.Navigate(new Uri(startPage, UriKind.Relative));
        }

        public static void Pump(int milliseconds)
        {
            Dispatcher.Current.Pump(milliseconds);
        }

        /// <summary>The Back key: goes back a page, or on the first page closes the app (false).</summary>
        public static bool Back()
        {
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
                return true;
            }
            Close();
            return false;
        }

        public static void Close()
        {
            foreach (var service in Application.Current.ApplicationLifetimeObjects)
                (service as PhoneApplicationService)?.RaiseClosing();
        }
    }
}
