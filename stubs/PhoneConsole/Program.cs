// Stand-in for the Windows Phone 8 SDK: a console phone. It does the phone's part and no more: it starts CameraTools,
// runs its UI thread on the wall clock, prints what a person would see and hear, and takes a person's actions, one a
// line, from standard input.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using StandIn;

namespace PhoneConsole
{
    internal static class Program
    {
        private const string Help = "actions: show | tap NAME [ITEM] | drag NAME X Y | type NAME TEXT | check NAME on|off | slide NAME VALUE"
            + " | menu TEXT | back | shutter half|full|release | tilt X Y Z | focus ok|fail | wait SECONDS | quit";

        private static readonly BlockingCollection<string> s_lines = new BlockingCollection<string>();
        private static DateTime s_waitUntil;

        private static int Main()
        {
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    s_lines.Add(line);
                }
                s_lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            PhoneDriver.Shown = line =>
            {
                Console.WriteLine("> " + line);
                if (line.StartsWith("page ", StringComparison.Ordinal))
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() => Console.WriteLine(PhoneDriver.Describe()));
                }
            };
            PhoneDriver.MessageBoxAnswer = (text, caption, button) =>
            {
                Console.WriteLine(button == MessageBoxButton.OK ? "  (answer: ok)" : "  (answer: ok | cancel)");
                foreach (string line in s_lines.GetConsumingEnumerable())
                {
                    if (line.Trim() == "ok" || line.Trim() == "cancel" && button == MessageBoxButton.OKCancel)
                    {
                        return line.Trim() == "ok" ? MessageBoxResult.OK : MessageBoxResult.Cancel;
                    }
                    Console.WriteLine("! the message box waits for: ok" + (button == MessageBoxButton.OK ? "" : " or cancel"));
                }
                return MessageBoxResult.Cancel;
            };

            string services = Environment.GetEnvironmentVariable("WEBSERVICES_DATA")
                ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CameraToolsPhone", "WebServices");
            using WebServices.StandInServer server = WebServices.StandInServer.Start(services);
            PhoneDriver.WebServer = server.Address;
            Console.WriteLine("CameraTools on the console phone. Pictures: " + PhoneDriver.PicturesFolder + "; web services at " + server.Address + ", uploads in " + services);
            Console.WriteLine(Help);
            PhoneDriver.Start(typeof(CameraTools.App).Assembly, onWallClock: true);
            PhoneDriver.RunOnWallClock(OnIdle);
            Console.WriteLine("> app closed");
            return 0;
        }

        /// <summary>Whenever the phone has nothing to do, the person's next action.</summary>
        private static bool OnIdle()
        {
            if (PhoneDriver.Closed)
            {
                return false;
            }
            if (DateTime.UtcNow < s_waitUntil || !s_lines.TryTake(out string line))
            {
                if (s_lines.IsCompleted)
                {
                    PhoneDriver.Quit();
                    return false;
                }
                return true;
            }
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                Perform(words);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is FormatException || ex is IndexOutOfRangeException || ex is InvalidCastException)
            {
                Console.WriteLine("! " + (ex is IndexOutOfRangeException || ex is FormatException ? Help : ex.Message));
            }
            return !PhoneDriver.Closed;
        }

        private static void Perform(string[] words)
        {
            Func<int, double> number = i => double.Parse(words[i], CultureInfo.InvariantCulture);
            switch (words.Length == 0 ? "" : words[0])
            {
                case "":
                    break;
                case "show":
                    Console.WriteLine(PhoneDriver.Describe());
                    break;
                case "tap" when words.Length > 2:
                    PhoneDriver.Choose(words[1], int.Parse(words[2], CultureInfo.InvariantCulture));
                    break;
                case "tap":
                    PhoneDriver.Tap(words[1]);
                    break;
                case "drag":
                    PhoneDriver.Drag(words[1], number(2), number(3));
                    break;
                case "type":
                    PhoneDriver.Type(words[1], string.Join(" ", words.Skip(2)));
                    break;
                case "check":
                    PhoneDriver.Check(words[1], words[2] == "on");
                    break;
                case "slide":
                    PhoneDriver.Slide(words[1], number(2));
                    break;
                case "menu":
                    PhoneDriver.Menu(string.Join(" ", words.Skip(1)));
                    break;
                case "back":
                    PhoneDriver.Back();
                    break;
                case "shutter" when words[1] == "half":
                    PhoneDriver.ShutterHalfPress();
                    break;
                case "shutter" when words[1] == "full":
                    PhoneDriver.ShutterFullPress();
                    break;
                case "shutter" when words[1] == "release":
                    PhoneDriver.ShutterRelease();
                    break;
                case "tilt":
                    PhoneDriver.SetTilt(number(1), number(2), number(3));
                    break;
                case "focus":
                    PhoneDriver.FocusSucceeds = words[1] == "ok";
                    break;
                case "wait":
                    s_waitUntil = DateTime.UtcNow.AddSeconds(number(1));
                    break;
                case "quit":
                    PhoneDriver.Quit();
                    break;
                default:
                    throw new FormatException();
            }
        }
    }
}
