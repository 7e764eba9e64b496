/*
 * Starts the app once and checks how it is wired: MainPage is shown, the root frame is the root
 * visual, the phone service is the only lifetime object, and the resolution shows the default 1280
 * x 960.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Shell;
using StandIn;
using Xunit;

namespace CameraTools.Tests
{
    public class StartTests : PhoneTest
    {
        [Fact]
        public void PhoneStartsAppOnMainPageWithLifetimeHandlersJoined()
        {
            Start();

            var app = (App)PhoneDriver.App;
            Assert.IsType<MainPage>(PhoneDriver.Page);
            Assert.Same(app.RootFrame, app.RootVisual);
            Assert.Same(PhoneApplicationService.Current, Assert.Single(app.ApplicationLifetimeObjects));
            Assert.Equal("1280 x 960", Find<TextBlock>("txtResolution").Text);
        }
    }
}
