/*
 * Opens SettingsPage from the camera page and checks the values it loads from the store and what
 * it writes back when the user leaves with Back.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using StandIn;
using Xunit;

namespace CameraTools.Tests
{
    public class SettingsPageTests : PhoneTest
    {
        private static void OpenSettings()
        {
            Start();
            PhoneDriver.Tap("imgSettings");
        }

        private static string Text(string name) => Find<TextBox>(name).Text;

        [Fact]
        public void ShowsDefaultsWhenNothingIsStored()
        {
            OpenSettings();
            Assert.Equal(2, Find<ListPicker>("listResolution").SelectedIndex);
            Assert.Equal(1, Find<ListPicker>("listWebResize").SelectedIndex);
            Assert.Equal(0, Find<ListPicker>("listCameraTouchButtonMode").SelectedIndex);
            Assert.Equal(new[] { "10", "3", "3", "2", "10", "5" }, new[] { Text("txtPreviewTimeout"), Text("edtNrGridCells"),
                Text("edtBurstModePics"), Text("edtBurstModePicsDelay"), Text("edtSelfTimerDelay"), Text("edtTimeLapseInterval") });
            Assert.False(Find<CheckBox>("cbxGrid").IsChecked);
            Assert.Equal(2.0, Find<Slider>("sldAntiShakeSensitivity").Value);
        }

        [Fact]
        public void LeavingSavesEveryFieldClampedTruncatedOrKept()
        {
            Preset(("edtBurstModePics", 4), ("edtSelfTimerDelay", -3));
            OpenSettings();
            // A stored -3 already shows as 0 when the page loads.
            Assert.Equal("0", Text("edtSelfTimerDelay"));
            PhoneDriver.Choose("listResolution", 0);
            PhoneDriver.Choose("listWebResize", 5);
            PhoneDriver.Check("cbxGrid", true);
            // Each typed value tests one rule: 25 grid cells is saved as 10, 2.9 s as 2, the
            // non-number "many" keeps the stored 4, and slider 12 is saved as 10.
            PhoneDriver.Type("edtNrGridCells", "25");
            PhoneDriver.Type("txtPreviewTimeout", "2.9");
            PhoneDriver.Type("edtBurstModePics", "many");
            PhoneDriver.Slide("sldAntiShakeSensitivity", 12);
            // Leaving with Back is what saves, since the asserts read the store right afterwards.
            PhoneDriver.Back();

            Assert.Equal(0, Settings["captureResolutionIdx"]);
            Assert.Equal(5, Settings["webuploadResizeIdx"]);
            Assert.Equal(true, Settings["cbxGrid"]);
            Assert.Equal(10, Settings["edtNrGridCells"]);
            Assert.Equal(2, Settings["txtPreviewTimeout"]);
            Assert.Equal(4, Settings["edtBurstModePics"]);
            Assert.Equal(0, Settings["edtSelfTimerDelay"]);
            Assert.Equal(10.0, Settings["sldAntiShakeSensitivity"]);

            PhoneDriver.Tap("imgSettings");
            // Zero grid cells is raised to 1.
            PhoneDriver.Type("edtNrGridCells", "0");
            PhoneDriver.Back();
            Assert.Equal(1, Settings["edtNrGridCells"]);
        }

        [Fact]
        public void MenuShowsInfoAndOpensWebsite()
        {
            OpenSettings();
            AnswerMessageBoxes(MessageBoxResult.OK);
            PhoneDriver.Menu("info");
            // The info item shows a message box captioned with the app name, answered by the
            // preset OK, and the website item opens a browser task.
            Assert.Contains(PhoneDriver.Log, l => l.StartsWith("message box \"Camera Tools\""));
            PhoneDriver.Menu("website");
            Assert.Contains("browser task http://go.camvendor.example/cameratools", PhoneDriver.Log);
        }
    }
}
