// Stand-in for the Windows Phone 8 SDK: the phone's own part. It starts the app as the phone does, runs its UI
// thread, and does what a person does with the phone: taps, typing, Back, the shutter key, tilting it, answering
// message boxes. Tests and the console phone drive the app through it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Devices;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace StandIn
{
    public static class PhoneDriver
    {
        private static readonly List<string> s_log = new List<string>();
        private static bool s_onWallClock;

        /// <summary>Where the phone keeps its pictures: PHONE_PICTURES, else a folder in the user's local data.</summary>
        public static string PicturesFolder { get; set; } = Environment.GetEnvironmentVariable("PHONE_PICTURES")
            ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CameraToolsPhone", "Pictures");

        /// <summary>Whether the camera's next focus succeeds.</summary>
        public static bool FocusSucceeds { get; set; } = true;

        /// <summary>Gravity on the phone's X, Y and Z axes, in g; upright by default.</summary>
        public static double[] Tilt { get; private set; } = { 0, -1, 0 };

        /// <summary>Answers each message box: text, caption and buttons in, the button pressed out.</summary>
        public static Func<string, string, MessageBoxButton, MessageBoxResult> MessageBoxAnswer { get; set; }

        /// <summary>Told each thing the phone shows or plays, as it happens.</summary>
        public static Action<string> Shown { get; set; }

        /// <summary>Where the phone's web requests go, keeping their own host; none: the requests go out as they are.</summary>
        public static Uri WebServer { get; set; }

        public static string AppFolder { get; private set; }

        public static Application App { get; private set; }

        public static PhoneApplicationFrame Frame { get; internal set; }

        public static PhoneApplicationPage Page => (PhoneApplicationPage)Frame?.Content;

        public static bool Closed { get; internal set; }

        public static List<string> Log
        {
            get { lock (s_log) { return s_log.ToList(); } }
        }

        internal static void Report(string line)
        {
            lock (s_log)
            {
                s_log.Add(line);
            }
            Shown?.Invoke(line);
        }

        internal static MessageBoxResult AnswerMessageBox(string text, string caption, MessageBoxButton button)
        {
            Report(string.Format("message box \"{0}\": {1} [{2}]", caption, text, button));
            if (MessageBoxAnswer == null)
            {
                throw new InvalidOperationException("A message box waits for an answer: " + text);
            }
            return MessageBoxAnswer(text, caption, button);
        }

        /// <summary>A new install of the app: its isolated store and the phone's pictures are emptied.</summary>
        public static void Install()
        {
            IsolatedStorageSettings.Reset();
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                foreach (string file in store.GetFileNames())
                {
                    store.DeleteFile(file);
                }
            }
            if (Directory.Exists(PicturesFolder))
            {
                Directory.Delete(PicturesFolder, true);
            }
        }

        /// <summary>Starts the app as the phone does, after ending the one that runs: Launching, then the frame shows the manifest's start page.</summary>
        public static void Start(Assembly app, bool onWallClock = false)
        {
            if (Frame != null)
            {
                Quit();
            }
            s_onWallClock = onWallClock;
            lock (s_log)
            {
                s_log.Clear();
            }
            Closed = false;
            Frame = null;
            CameraButtons.Reset();
            IsolatedStorageSettings.Reset();
            PhoneApplicationService.Current = null;
            Deployment.Current = new Deployment(new Dispatcher());
            WebRequest.RegisterPrefix("http://", new PhoneWebRequest.Creator());
            WebRequest.RegisterPrefix("https://", new PhoneWebRequest.Creator());
            AppFolder = System.IO.Path.GetDirectoryName(app.Location);
            string startPage = (string)XDocument.Load(System.IO.Path.Combine(AppFolder, "Properties", "WMAppManifest.xml"))
                .Descendants().First(e => e.Name.LocalName == "DefaultTask").Attribute("NavigationPage");
            try
            {
                App = (Application)Activator.CreateInstance(app.GetTypes().First(t => t.IsSubclassOf(typeof(Application))));
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
            PhoneApplicationService.Current.RaiseLaunching();
            Frame.Navigate(new Uri("/" + startPage, UriKind.Relative));
            Run();
        }

        /// <summary>Runs the UI thread for the given seconds of the phone's time, and until nothing is left to do.</summary>
        public static void Run(double seconds = 0)
        {
            if (!s_onWallClock)
            {
                Deployment.Current.Dispatcher.Run(TimeSpan.FromSeconds(seconds));
            }
        }

        /// <summary>Runs the UI thread on the wall clock; onIdle runs on it whenever nothing is due, until it returns false.</summary>
        public static void RunOnWallClock(Func<bool> onIdle)
        {
            Deployment.Current.Dispatcher.RunOnWallClock(onIdle);
        }

        /// <summary>Ends the app as the phone does: the page is left, then Closing.</summary>
        public static void Quit()
        {
            if (!Closed)
            {
                Frame.Close();
                Run();
            }
        }

        public static T Find<T>(string name) where T : class
        {
            return Page?.FindName(name) as T ?? throw new ArgumentException("The page has no " + typeof(T).Name + " named " + name + ".");
        }

        /// <summary>A tap: a button's click, or an element's press, release and tap.</summary>
        public static void Tap(string name)
        {
            UIElement element = ShownElement(name);
            Act(() =>
            {
                if (element is Button button)
                {
                    button.OnClick();
                }
                else
                {
                    element.Touch(new Point());
                }
            });
        }

        /// <summary>A finger put on the element and moved before it is lifted.</summary>
        public static void Drag(string name, double x, double y)
        {
            UIElement element = ShownElement(name);
            Act(() => element.Touch(new Point(x, y)));
        }

        /// <summary>A tap on a list's item; a list picker just takes the choice.</summary>
        public static void Choose(string name, int index)
        {
            var list = (Selector)ShownElement(name);
            Act(() =>
            {
                if (list is ListPicker)
                {
                    list.SelectedIndex = index;
                }
                else
                {
                    list.Touch(new Point(), () => list.SelectedIndex = index);
                }
            });
        }

        public static void Type(string name, string text)
        {
            var box = (TextBox)ShownElement(name);
            Act(() => box.Text = text);
        }

        public static void Check(string name, bool value)
        {
            var box = (CheckBox)ShownElement(name);
            Act(() => box.IsChecked = value);
        }

        public static void Slide(string name, double value)
        {
            var slider = (Slider)ShownElement(name);
            Act(() => slider.Value = value);
        }

        public static void Menu(string text)
        {
            ApplicationBarMenuItem item = Page.ApplicationBar?.MenuItems.OfType<ApplicationBarMenuItem>().FirstOrDefault(i => i.Text == text)
                ?? throw new ArgumentException("The page has no menu item " + text + ".");
            Act(item.OnClick);
        }

        public static void Back()
        {
            Act(Frame.BackKey);
        }

        public static void ShutterHalfPress()
        {
            Act(CameraButtons.HalfPress);
        }

        public static void ShutterFullPress()
        {
            Act(CameraButtons.FullPress);
        }

        public static void ShutterRelease()
        {
            Act(CameraButtons.Release);
        }

        public static void SetTilt(double x, double y, double z)
        {
            Tilt = new[] { x, y, z };
        }

        /// <summary>What the page shows: each visible named element, with its text, items, state or value.</summary>
        public static string Describe()
        {
            var lines = new List<string> { "page " + Page.Source };
            foreach (KeyValuePair<string, object> named in Page.Names)
            {
                if (named.Value is UIElement element && element.IsShown)
                {
                    string state = Describe(element);
                    if (state != null)
                    {
                        lines.Add("  " + named.Key + ": " + state);
                    }
                }
            }
            if (Page.ApplicationBar != null)
            {
                lines.Add("  menu: " + string.Join(", ", Page.ApplicationBar.MenuItems.OfType<ApplicationBarMenuItem>().Select(i => i.Text)));
            }
            return string.Join(Environment.NewLine, lines);
        }

        private static string Describe(UIElement element)
        {
            switch (element)
            {
                case TextBlock text:
                    return "\"" + text.Text + "\"";
                case TextBox box:
                    return "text box \"" + box.Text + "\"";
                case CheckBox box:
                    return (box.IsChecked == true ? "[x] " : "[ ] ") + box.Content;
                case Button button:
                    return "button " + button.Content;
                case RangeBase range:
                    return string.Format("{0} {1} of {2}..{3}", range.GetType().Name, range.Value, range.Minimum, range.Maximum);
                case Selector list:
                    return "list " + string.Join(" | ", list.Items.Select((item, i) => (i == list.SelectedIndex ? "*" : "") + i + " " + ItemText(item)));
                case Image image:
                    return "image " + ((image.Source as BitmapImage)?.UriSource?.OriginalString ?? image.Source?.GetType().Name);
                case WebBrowser browser:
                    return "web page " + browser.Source;
                case Canvas canvas:
                    return "drawing " + string.Join(", ", canvas.Children.OfType<Shape>().Where(s => s.Visibility == Visibility.Visible)
                        .GroupBy(s => s.GetType().Name + " " + ColorName(((SolidColorBrush)s.Stroke).Color)).Select(g => g.Count() + " " + g.Key));
                default:
                    return null;
            }
        }

        private static string ItemText(object item)
        {
            return item.GetType().GetProperties().Where(p => p.PropertyType == typeof(string)).Select(p => (string)p.GetValue(item)).FirstOrDefault();
        }

        private static string ColorName(Color color)
        {
            return typeof(Colors).GetProperties().FirstOrDefault(p => p.GetValue(null).Equals(color))?.Name ?? color.ToString();
        }

        private static UIElement ShownElement(string name)
        {
            UIElement element = Find<UIElement>(name);
            return element.IsShown ? element : throw new InvalidOperationException(name + " is not shown.");
        }

        /// <summary>What a person does happens on the UI thread, after what is already queued there.</summary>
        private static void Act(Action action)
        {
            Deployment.Current.Dispatcher.BeginInvoke(action);
            Run();
        }
    }
}
