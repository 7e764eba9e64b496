// Stand-in for the Windows Phone 8 SDK: the Silverlight application object, its deployment and theme resources.
using System.Collections;
using System.Collections.Generic;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using StandIn;

namespace System.Windows
{
    public class Application
    {
        public Application()
        {
            Current = this;
            // Only these eight theme keys exist, and each text style key maps to its own name as a
            // string, where the phone gives Style objects.
            Resources = new ResourceDictionary
            {
                { "PhoneBackgroundColor", Colors.Black },
                { "PhoneForegroundBrush", new SolidColorBrush(Colors.White) },
                { "PhoneFontFamilyNormal", "Segoe WP" },
                { "PhoneFontSizeNormal", 20.0 },
                { "PhoneFontSizeLarge", 32.0 },
                { "PhoneTextNormalStyle", "PhoneTextNormalStyle" },
                { "PhoneTextLargeStyle", "PhoneTextLargeStyle" },
                { "PhoneTextTitle1Style", "PhoneTextTitle1Style" },
            };
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; private set; }

        public SilverlightHost Host { get; } = new SilverlightHost();

        public UIElement RootVisual { get; set; }

        public IList ApplicationLifetimeObjects { get; } = new List<object>();

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }

        /// <summary>Raises UnhandledException; true when a handler marked it handled.</summary>
        internal bool ReportUnhandled(Exception exception)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(exception);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception exception)
        {
            ExceptionObject = exception;
        }

        public Exception ExceptionObject { get; }

        public bool Handled { get; set; }
    }

    public class Deployment
    {
        internal Deployment(Dispatcher dispatcher)
        {
            Dispatcher = dispatcher;
        }

        public static Deployment Current { get; internal set; }

        public Dispatcher Dispatcher { get; }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }

    public class Settings
    {
        /// <summary>
        /// Only stored here, where the phone draws frame rate counters on screen when this is set.
        /// </summary>
        public bool EnableFrameRateCounter { get; set; }
    }
}

namespace System.Windows.Ink
{
    internal static class NamespaceHolder
    {
    }
}

namespace System.Windows.Media.Animation
{
    internal static class NamespaceHolder
    {
    }
}

namespace System.Windows.Documents
{
    internal static class NamespaceHolder
    {
    }
}
