/*
 * Base class for the phone tests. The constructor resets PhoneDriver's shared static settings and
 * installs the app, the helpers preset stored values and read back pictures and log lines, and
 * Dispose quits whatever run is still open. Parallel runs are turned off because every test shares
 * that static driver state. Preset must come before Start for the app to read the values.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CameraTools.Tests
{
    /// <summary>Each test gets a new install of the app on the stand-in phone, and quits it at the end.</summary>
    public abstract class PhoneTest : IDisposable
    {
        protected PhoneTest()
        {
            // Resets every driver setting a test may change, so a message-box answer, a failed
            // focus or a tilt from one test does not carry into the next.
            PhoneDriver.PicturesFolder = Path.Combine(Path.GetTempPath(), "CameraToolsTests", "Pictures");
            PhoneDriver.MessageBoxAnswer = null;
            PhoneDriver.FocusSucceeds = true;
            PhoneDriver.SetTilt(0, -1, 0);
            PhoneDriver.Install();
        }

        public virtual void Dispose()
        {
            if (PhoneDriver.Frame != null)
            {
                PhoneDriver.Quit();
            }
        }

        protected static IsolatedStorageSettings Settings => IsolatedStorageSettings.ApplicationSettings;

        /// <summary>
        /// Gives an empty array while the folder does not exist yet, so tests can assert that no
        /// pictures exist before the first save.
        /// </summary>
        protected static string[] Pictures => Directory.Exists(PhoneDriver.PicturesFolder) ? Directory.GetFiles(PhoneDriver.PicturesFolder) : new string[0];

        /// <summary>Stores settings as an earlier run of the app would have, before it starts.</summary>
        protected static void Preset(params (string Key, object Value)[] values)
        {
            foreach (var (key, value) in values)
            {
                // Uses the app's own save routine, so values are stored as the app stores them,
                // and Save writes them before Start reads them.
                MainPage.saveValueToIsolatedStore(Settings, key, value);
            }
            Settings.Save();
        }

        protected static void Start()
        {
            PhoneDriver.Start(typeof(App).Assembly);
        }

        protected static T Find<T>(string name) where T : class => PhoneDriver.Find<T>(name);

        protected static int Count(string logStart) => PhoneDriver.Log.Count(l => l.StartsWith(logStart, StringComparison.Ordinal));

        protected static void AnswerMessageBoxes(MessageBoxResult answer)
        {
            // Every message box gets the same answer, whatever its text.
            PhoneDriver.MessageBoxAnswer = (text, caption, button) => answer;
        }
    }
}
