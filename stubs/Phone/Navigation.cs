// Stand-in for the Windows Phone 8 SDK: the frame and its pages, navigation, the Back key, the application service,
// the app bar, the web browser control and task, and the phone toolkit's ListPicker.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Phone.Shell;
using StandIn;

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(object content, Uri uri)
        {
            Content = content;
            Uri = uri;
        }

        public object Content { get; }

        public Uri Uri { get; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        internal NavigationFailedEventArgs(Uri uri, Exception exception)
        {
            Uri = uri;
            Exception = exception;
        }

        public Uri Uri { get; }

        public Exception Exception { get; }

        public bool Handled { get; set; }
    }

    public sealed class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame m_frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            m_frame = frame;
        }

        public bool Navigate(Uri source)
        {
            return m_frame.Navigate(source);
        }

        public void GoBack()
        {
            m_frame.GoBack();
        }
    }
}

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// The frame's work: it makes the page for "/Name.xaml" from that page's markup, keeps the pages it left on the
    /// back stack, and raises each page's navigation calls. Navigation runs after the caller's own work, as the phone's does.
    /// </summary>
    public class PhoneApplicationFrame : ContentControl
    {
        public PhoneApplicationFrame()
        {
            PhoneDriver.Frame = PhoneDriver.Frame ?? this;
        }

        private readonly Stack<PhoneApplicationPage> m_backStack = new Stack<PhoneApplicationPage>();

        public event EventHandler<NavigationEventArgs> Navigated;

        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        internal bool CanGoBack => m_backStack.Count > 0;

        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() =>
            {
                PhoneApplicationPage page;
                try
                {
                    page = CreatePage(source);
                }
                catch (Exception ex)
                {
                    var args = new NavigationFailedEventArgs(source, ex);
                    NavigationFailed?.Invoke(this, args);
                    if (args.Handled)
                    {
                        return;
                    }
                    throw;
                }
                var current = (PhoneApplicationPage)Content;
                if (current != null)
                {
                    m_backStack.Push(current);
                }
                Show(current, page, source);
            });
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack)
            {
                throw new InvalidOperationException("There is no page to go back to.");
            }
            Dispatcher.BeginInvoke(() =>
            {
                var page = m_backStack.Pop();
                Show((PhoneApplicationPage)Content, page, page.Source);
            });
        }

        /// <summary>The Back key: the page may cancel it; else the frame goes back, or the app closes on its first page.</summary>
        internal void BackKey()
        {
            var page = (PhoneApplicationPage)Content;
            var args = new CancelEventArgs();
            page.BackKeyPress(args);
            if (args.Cancel)
            {
                return;
            }
            if (CanGoBack)
            {
                GoBack();
            }
            else
            {
                Close();
            }
        }

        /// <summary>Leaves the current page and closes the app, as the phone does when the app ends.</summary>
        internal void Close()
        {
            var page = (PhoneApplicationPage)Content;
            page?.NavigatedFrom(new NavigationEventArgs(null, null));
            Content = null;
            PhoneApplicationService.Current?.RaiseClosing();
            PhoneDriver.Closed = true;
        }

        private void Show(PhoneApplicationPage from, PhoneApplicationPage to, Uri source)
        {
            from?.NavigatedFrom(new NavigationEventArgs(to, source));
            Content = to;
            to.NavigationService = new NavigationService(this);
            PhoneDriver.Report("page " + source);
            var args = new NavigationEventArgs(to, source);
            Navigated?.Invoke(this, args);
            to.NavigatedTo(args);
        }

        private static PhoneApplicationPage CreatePage(Uri source)
        {
            Assembly app = Application.Current.GetType().Assembly;
            string className;
            using (Stream markup = app.GetManifestResourceStream(source.OriginalString.TrimStart('/')))
            {
                if (markup == null)
                {
                    throw new InvalidOperationException("No XAML resource was found at " + source + ".");
                }
                className = (string)XDocument.Load(markup).Root.Attribute(XamlLoader.X + "Class");
            }
            try
            {
                var page = (PhoneApplicationPage)Activator.CreateInstance(app.GetType(className, true));
                page.Source = source;
                return page;
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }
    }

    public class PhoneApplicationPage : UserControl
    {
        internal Uri Source;

        public NavigationService NavigationService { get; internal set; }

        public ApplicationBar ApplicationBar { get; set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        protected virtual void OnBackKeyPress(CancelEventArgs e)
        {
        }

        internal void NavigatedTo(NavigationEventArgs e) => OnNavigatedTo(e);

        internal void NavigatedFrom(NavigationEventArgs e) => OnNavigatedFrom(e);

        internal void BackKeyPress(CancelEventArgs e) => OnBackKeyPress(e);
    }

    /// <summary>Stand-in for the phone toolkit's ListPicker: a list with one chosen entry.</summary>
    public class ListPicker : Selector
    {
    }

    /// <summary>Keeps the page it was told to show.</summary>
    public class WebBrowser : Control
    {
        public bool IsScriptEnabled { get; set; }

        /// <summary>
        /// On the phone, Source can also be set to start a navigation. Here only Navigate sets it,
        /// and with a web server set it changes again when the load ends, to the address
        /// PhoneWebRequest.Load returns.
        /// </summary>
        public Uri Source { get; private set; }

        /// <summary>Loads the page off the UI thread and follows its redirects; without a web server it only keeps the address.</summary>
        public void Navigate(Uri uri)
        {
            Source = uri;
            if (PhoneDriver.WebServer == null)
            {
                PhoneDriver.Report("web page " + uri);
                return;
            }
            Dispatcher.Background(() => Source = PhoneWebRequest.Load(uri));
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode
    {
        Enabled,
        Disabled,
    }

    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; internal set; }

        /// <summary>
        /// Only stored in this stub. On the phone, Disabled keeps the lock screen from coming on
        /// while the user leaves the screen untouched.
        /// </summary>
        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;

        /// <summary>
        /// This stub never raises Activated or Deactivated, since it has no raise method for them.
        /// The phone raises them when the app is resumed or sent to the background.
        /// </summary>
        public event EventHandler<ActivatedEventArgs> Activated;

        public event EventHandler<DeactivatedEventArgs> Deactivated;

        public event EventHandler<ClosingEventArgs> Closing;

        internal void RaiseLaunching()
        {
            Launching?.Invoke(this, new LaunchingEventArgs());
        }

        internal void RaiseClosing()
        {
            Closing?.Invoke(this, new ClosingEventArgs());
        }
    }

    public class ApplicationBar
    {
        public IList MenuItems { get; } = new List<object>();
    }

    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }

        public event EventHandler Click;

        internal void OnClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    public class WebBrowserTask
    {
        public Uri Uri { get; set; }

        public void Show()
        {
            // The phone opens its web browser at Uri; this stub only adds the address to
            // PhoneDriver's log and passes it to PhoneDriver.Shown.
            PhoneDriver.Report("browser task " + Uri);
        }
    }
}
