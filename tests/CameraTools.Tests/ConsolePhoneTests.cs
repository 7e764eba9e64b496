/*
 * Runs the console build of the phone as a child process and feeds it a command script on standard
 * input. It then checks the printed replies and the one picture file the run leaves in a private
 * data folder.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CameraTools.Tests
{
    public class ConsolePhoneTests
    {
        [Fact]
        public void PersonShootsAndKeepsPhotoAtConsolePhone()
        {
            string home = Directory.CreateTempSubdirectory("console-phone").FullName;
            var start = new ProcessStartInfo("dotnet", Path.Combine(Path.GetDirectoryName(typeof(ConsolePhoneTests).Assembly.Location), "PhoneConsole.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Points the child's data folder at the fresh temp directory, so the Pictures count
            // below sees only this run.
            start.Environment["XDG_DATA_HOME"] = home;
            using (Process phone = Process.Start(start))
            {
                phone.StandardInput.Write("tap nothing\ntap imgTakePic\nwait 1\nshow\ntap btnOk\nwait 1\nquit\n");
                // Closing input ends the script, so the child reaches quit and exits.
                phone.StandardInput.Close();
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string output = phone.StandardOutput.ReadToEnd();
                phone.WaitForExit();

                Assert.Contains("! The page has no UIElement named nothing.", output);
                Assert.Contains("btnOk: button OK", output);
                Assert.Contains("> picture saved", output);
                Assert.EndsWith("> app closed\n", output);
                Assert.Single(Directory.GetFiles(Path.Combine(home, "CameraToolsPhone", "Pictures")));
            }
        }
    }
}
