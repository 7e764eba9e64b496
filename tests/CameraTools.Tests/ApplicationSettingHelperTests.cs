/*
 * Checks the settings helper against the isolated store: a missing key gives the default, both
 * AddOrUpdateValue calls report true, and a value saved before a restart is read back on the next
 * Start.
 */
using Microsoft.Phone.Applications.Common;
using StandIn;
using Xunit;

namespace CameraTools.Tests
{
    public class ApplicationSettingHelperTests : PhoneTest
    {
        [Fact]
        public void ReadsWithDefaultAddsUpdatesAndSaves()
        {
            Assert.Equal(5, ApplicationSettingHelper.TryGetValueWithDefault("count", 5));
            Assert.True(ApplicationSettingHelper.AddOrUpdateValue("count", 7));
            Assert.True(ApplicationSettingHelper.AddOrUpdateValue("count", 8));
            // The key holds an int, so asking for a string gives the default back.
            Assert.Equal("none", ApplicationSettingHelper.TryGetValueWithDefault("count", "none"));
            ApplicationSettingHelper.Save();

            Start();
            Assert.Equal(8, ApplicationSettingHelper.TryGetValueWithDefault("count", 5));
        }
    }
}
