/*
 * Shoots with a preset preview timeout, then works the ImagePreviewPage: its countdown, a tap that
 * holds the photo, and the OK, Back and Delete exits. Each case checks which page is open and how
 * many files reach Pictures.
 */
using System.Windows;
using System.Windows.Controls;
using StandIn;
using Xunit;

namespace CameraTools.Tests
{
    public class PreviewPageTests : PhoneTest
    {
        private static void ShootWithTimeout(int seconds)
        {
            Preset(("txtPreviewTimeout", seconds));
            Start();
            PhoneDriver.Tap("imgTakePic");
        }

        [Fact]
        public void CountdownShowsPhotoThenReturnsToCameraUnlessTapped()
        {
            ShootWithTimeout(3);
            Assert.Same(MainPage.currentImage, Find<Image>("imagePreview").Source);
            Assert.Equal("3 s", Find<TextBlock>("counterTxt").Text);
            PhoneDriver.Run(2);
            // The counter shows whole seconds: 3 s at once and 1 s two seconds later; at zero the
            // page returns to the camera without saving.
            Assert.Equal("1 s", Find<TextBlock>("counterTxt").Text);
            PhoneDriver.Run(2);
            Assert.IsType<MainPage>(PhoneDriver.Page);
            Assert.Empty(Pictures);

            PhoneDriver.Tap("imgTakePic");
            // Tapping the photo hides the counter and stops the return, so the preview is still
            // open 10 s later.
            PhoneDriver.Tap("imagePreview");
            Assert.Equal(Visibility.Collapsed, Find<TextBlock>("counterTxt").Visibility);
            PhoneDriver.Run(10);
            Assert.IsType<ImagePreviewPage>(PhoneDriver.Page);
        }

        [Theory]
        [InlineData("btnOk", 1)]
        [InlineData("back", 1)]
        [InlineData("btnDelete", 0)]
        public void OkAndBackSavePhotoDeleteDropsIt(string action, int pictures)
        {
            // A 10 s timeout keeps the countdown from ending before the action.
            ShootWithTimeout(10);
            if (action == "back")
            {
                PhoneDriver.Back();
            }
            else
            {
                PhoneDriver.Tap(action);
            }
            Assert.IsType<MainPage>(PhoneDriver.Page);
            Assert.Equal(pictures, Pictures.Length);
        }
    }
}
