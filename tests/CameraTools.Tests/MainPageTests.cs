/*
 * Drives MainPage through PhoneDriver taps, shutter presses, tilt changes and simulated time, then
 * checks canvasDraw, the open page and the files in Pictures. Each test presets the stored camera
 * mode, timers and preview timeout before Start. A preview timeout of 0 sends shots straight to
 * Pictures instead of leaving them on the preview page. Lines tells grid, focus bracket and
 * horizon apart by the colour of their visible lines.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Devices;
using StandIn;
using Xunit;

namespace CameraTools.Tests
{
    public class MainPageTests : PhoneTest
    {
        /// <summary>
        /// Reads the source path of a named Image, which shows which flash or camera-mode icon is
        /// on screen.
        /// </summary>
        private static string ImageOf(string name) => ((BitmapImage)Find<Image>(name).Source).UriSource.OriginalString;

        /// <summary>
        /// Filters out collapsed lines, so only what is on screen counts.
        /// </summary>
        private static Line[] Lines(Color stroke) => Find<Canvas>("canvasDraw").Children.OfType<Line>()
            .Where(l => l.Visibility == Visibility.Visible && ((SolidColorBrush)l.Stroke).Color.Equals(stroke)).ToArray();

        private static void TapShutter() => PhoneDriver.Tap("imgTakePic");

        [Fact]
        public void OpeningShowsSavedChoicesGridHorizonAndCamera()
        {
            Preset(("edtNrGridCells", 4), ("cbxGrid", true), ("cbxVirtualHorizon", true), ("captureResolutionIdx", 1),
                ("flashMode", FlashMode.Off), ("cameraMode", MainPage.CameraMode.CamMode_Burst));
            Start();

            Assert.Equal("640 x 480", Find<TextBlock>("txtResolution").Text);
            Assert.Equal("/images/btn_flash_off-01.png", ImageOf("imgFlash"));
            Assert.Equal("/images/btn_cameramode_burst-01.png", ImageOf("imgCameraMode"));
            // Grid and horizon together give 8 + 6 gray lines, and the first four start 160 apart,
            // at 80, 240, 400 and 560.
            Assert.Equal(8 + 6, Lines(Colors.Gray).Length);
            Assert.Single(Find<Canvas>("canvasDraw").Children.OfType<Ellipse>());
            Assert.Equal(new[] { 80.0, 240, 400, 560 }, Lines(Colors.Gray).Take(4).Select(l => l.X1));
        }

        [Fact]
        public void ShotGoesToPreviewWithTimeoutAndToPicturesWithout()
        {
            Start();
            TapShutter();
            Assert.IsType<ImagePreviewPage>(PhoneDriver.Page);
            // Without a preset the preview timeout is 10 s, so the shot waits on the preview page
            // and nothing is saved yet; its width of 1280 is the default resolution.
            Assert.Equal(1280, MainPage.currentImage.PixelWidth);
            Assert.Empty(Pictures);

            Preset(("txtPreviewTimeout", 0));
            Start();
            TapShutter();
            Assert.IsType<MainPage>(PhoneDriver.Page);
            Assert.Single(Pictures);
        }

        [Fact]
        public void FocusBracketTurnsGreenOrRedAndReleaseHidesIt()
        {
            Start();
            PhoneDriver.Tap("imgFocus");
            // Tapping the focus icon draws the eight-line bracket, green because focus succeeds by
            // default.
            Assert.Equal(8, Lines(Colors.Green).Length);

            PhoneDriver.FocusSucceeds = false;
            // A failed focus on half press turns the same bracket red, and releasing hides it
            // without shooting.
            PhoneDriver.ShutterHalfPress();
            Assert.Equal(8, Lines(Colors.Red).Length);

            PhoneDriver.ShutterRelease();
            Assert.Empty(Lines(Colors.Red));
            Assert.Empty(Pictures);
        }

        /// <summary>
        /// The rows say that modes 0 and 2 shoot whatever the focus result, while mode 1 shoots
        /// only after a successful focus.
        /// </summary>
        [Theory]
        [InlineData(0, false, true)]
        [InlineData(1, false, false)]
        [InlineData(1, true, true)]
        [InlineData(2, false, true)]
        public void CameraButtonModeDecidesWhetherFocusShoots(int buttonMode, bool focusSucceeds, bool shoots)
        {
            Preset(("captureButtonModeIdx", buttonMode), ("txtPreviewTimeout", 0));
            Start();
            PhoneDriver.FocusSucceeds = focusSucceeds;
            TapShutter();
            Assert.Equal(shoots ? 1 : 0, Pictures.Length);
        }

        [Fact]
        public void HardwareShutterShootsInCurrentMode()
        {
            Start();
            PhoneDriver.ShutterFullPress();
            Assert.IsType<ImagePreviewPage>(PhoneDriver.Page);
        }

        [Fact]
        public void SecondShutterPressStopsRunningMode()
        {
            Preset(("cameraMode", MainPage.CameraMode.CamMode_SelfTimer), ("edtSelfTimerDelay", 5), ("txtPreviewTimeout", 0));
            Start();
            PhoneDriver.ShutterFullPress();
            // Two seconds into a 5 s self-timer, the counter shows the remaining 3.
            PhoneDriver.Run(2);
            Assert.Equal("3", Find<TextBlock>("counterTxt").Text);

            // A second press while the timer runs cancels it: the counter box goes away, and no
            // shot follows even after 10 s.
            PhoneDriver.ShutterFullPress();
            PhoneDriver.Run(10);
            Assert.Equal(Visibility.Collapsed, Find<Border>("counterTxtBox").Visibility);
            Assert.Empty(Pictures);
        }

        [Fact]
        public void SelfTimerBeepsInLastFiveSecondsThenShoots()
        {
            Preset(("cameraMode", MainPage.CameraMode.CamMode_SelfTimer), ("edtSelfTimerDelay", 7), ("txtPreviewTimeout", 0), ("cbxEnableSounds", true));
            Start();
            PhoneDriver.ShutterFullPress();
            // With a 7 s delay nothing is taken at 6.5 s; by 7.5 s there have been five beeps, for
            // the last five seconds, and one shot.
            PhoneDriver.Run(6.5);
            Assert.Empty(Pictures);
            PhoneDriver.Run(1);
            Assert.Equal(5, Count("sound beep.wav"));
            Assert.Single(Pictures);
        }

        [Fact]
        public void BurstTakesSetNumberAfterDelay()
        {
            Preset(("cameraMode", MainPage.CameraMode.CamMode_Burst), ("edtBurstModePics", 3), ("edtBurstModePicsDelay", 2));
            Start();
            TapShutter();
            // The counter first shows the 2 s delay, and all three shots land between 1.5 s and
            // 2.5 s. They reach Pictures although the preview timeout keeps its default.
            Assert.Equal("2", Find<TextBlock>("counterTxt").Text);
            PhoneDriver.Run(1.5);
            Assert.Empty(Pictures);
            PhoneDriver.Run(1);
            Assert.Equal(3, Pictures.Length);
            Assert.Equal(Visibility.Collapsed, Find<Border>("counterTxtBox").Visibility);
        }

        [Fact]
        public void TimeLapseShootsEachIntervalUntilStopped()
        {
            Preset(("cameraMode", MainPage.CameraMode.CamMode_TimeLapse), ("edtTimeLapseInterval", 3));
            Start();
            TapShutter();
            // A 3 s interval gives three shots within 7.5 s; the second tap stops the series, so
            // the count holds for 10 more seconds.
            PhoneDriver.Run(7.5);
            Assert.Equal(3, Pictures.Length);
            TapShutter();
            PhoneDriver.Run(10);
            Assert.Equal(3, Pictures.Length);
        }

        /// <summary>
        /// Rocks the phone left and right every 0.02 s for the given time (25 steps for 0.5 s),
        /// then leaves it level.
        /// </summary>
        private static void Shake(double seconds, double amplitude)
        {
            for (int i = 0; i < seconds / 0.02; ++i)
            {
                PhoneDriver.SetTilt(i % 2 == 0 ? amplitude : -amplitude, -1, 0);
                PhoneDriver.Run(0.02);
            }
            PhoneDriver.SetTilt(0, -1, 0);
        }

        [Fact]
        public void AntiShakeWaitsForStillPhoneAndSliderSetsHowStill()
        {
            Preset(("cameraMode", MainPage.CameraMode.CamMode_AntiShake), ("txtPreviewTimeout", 0));
            Start();
            TapShutter();
            // At the default sensitivity a 0.03 shake holds the shot back, and it is taken only
            // after half a second of stillness.
            Shake(0.5, 0.03);
            Assert.Empty(Pictures);
            PhoneDriver.Run(0.5);
            Assert.Single(Pictures);

            PhoneDriver.Tap("imgSettings");
            // Raising the slider to 5 lets the same shake through, so the second shot is taken
            // while shaking; leaving Settings with Back stores the slider.
            PhoneDriver.Slide("sldAntiShakeSensitivity", 5);
            PhoneDriver.Back();
            TapShutter();
            Shake(0.5, 0.03);
            Assert.Equal(2, Pictures.Length);
        }

        [Fact]
        public void ListsApplyChoiceAtOnceAndKeepItOnNextStart()
        {
            Preset(("txtPreviewTimeout", 0));
            Start();
            // Each icon opens the shared list canvas, and choosing an item applies it at once and
            // closes the list.
            PhoneDriver.Tap("imgFlash");
            Assert.Equal(Visibility.Visible, Find<Canvas>("canvasListbox").Visibility);
            PhoneDriver.Choose("listboxSelection", 2);
            Assert.Equal("/images/btn_flash_off-01.png", ImageOf("imgFlash"));
            Assert.Equal(Visibility.Collapsed, Find<Canvas>("canvasListbox").Visibility);

            PhoneDriver.Tap("imgCameraMode");
            // Index 2 of the mode list is burst, as the icon after the restart shows; Run(10) lets
            // the burst finish before the log is checked.
            PhoneDriver.Choose("listboxSelection", 2);
            PhoneDriver.Tap("txtResolution");
            PhoneDriver.Choose("listboxSelection", 0);
            Assert.Equal("320 x 240", Find<TextBlock>("txtResolution").Text);
            TapShutter();
            PhoneDriver.Run(10);
            Assert.Contains("camera shot 320 x 240, flash Off", PhoneDriver.Log);

            // Quit and Start with no Preset show that the app itself stored the list choices.
            PhoneDriver.Quit();
            Start();
            Assert.Equal("/images/btn_flash_off-01.png", ImageOf("imgFlash"));
            Assert.Equal("/images/btn_cameramode_burst-01.png", ImageOf("imgCameraMode"));
            Assert.Equal("320 x 240", Find<TextBlock>("txtResolution").Text);
        }

        [Fact]
        public void ListStaysOpenOnDragAndBackClosesItWithoutLeaving()
        {
            Start();
            PhoneDriver.Tap("imgCameraMode");
            PhoneDriver.Drag("listboxSelection", 0, 40);
            Assert.Equal(Visibility.Visible, Find<Canvas>("canvasListbox").Visibility);

            // Back closes an open list instead of leaving the app.
            PhoneDriver.Back();
            Assert.Equal(Visibility.Collapsed, Find<Canvas>("canvasListbox").Visibility);
            Assert.False(PhoneDriver.Closed);

            PhoneDriver.Tap("imgFlash");
            PhoneDriver.Choose("listboxSelection", 0);
            Assert.Equal(Visibility.Collapsed, Find<Canvas>("canvasListbox").Visibility);
        }

        [Fact]
        public void HorizonFollowsTiltAndTurnsGreenWhenLevel()
        {
            Preset(("cbxGrid", false));
            Start();
            PhoneDriver.Run(0.2);
            // With the grid off, canvas child 5 is read as the horizon bar, which is green while
            // the phone is level.
            var bar = (Line)Find<Canvas>("canvasDraw").Children[5];
            Assert.Equal(Colors.Green, ((SolidColorBrush)bar.Stroke).Color);

            // Gravity turned by 0.2 rad makes the bar gray and gives it a slope of tan 0.2,
            // checked to one decimal place.
            PhoneDriver.SetTilt(System.Math.Sin(0.2), -System.Math.Cos(0.2), 0);
            PhoneDriver.Run(1);
            Assert.Equal(Colors.Gray, ((SolidColorBrush)bar.Stroke).Color);
            Assert.Equal(System.Math.Tan(0.2) * System.Math.Abs(bar.X2 - bar.X1), System.Math.Abs(bar.Y2 - bar.Y1), 1);
        }

        [Fact]
        public void ShutterSoundPlaysOnlyWithSoundsOn()
        {
            Start();
            TapShutter();
            Assert.Equal(1, Count("sound shutter.wav"));

            // Sounds are on by default; after they are turned off and the app restarts, a zero
            // count needs a log without the first run's lines.
            Preset(("cbxEnableSounds", false));
            Start();
            TapShutter();
            Assert.Equal(0, Count("sound shutter.wav"));
        }

        [Fact]
        public void SettingsButtonOpensSettingsPage()
        {
            Start();
            PhoneDriver.Tap("imgSettings");
            Assert.IsType<SettingsPage>(PhoneDriver.Page);
        }
    }
}
