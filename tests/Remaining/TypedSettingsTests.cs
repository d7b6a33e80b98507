namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using Xunit;

    [Collection("Settings")]
    public class TypedSettingsTests
    {
        private static String NewFilePath() => Path.Combine(Path.GetTempPath(), "zalbevan-tests", Guid.NewGuid().ToString("N"), "Zalbevan.ini");

        [Fact]
        public void TypedPreferencesKeepTheLastDeviceOfEachFamilyAcrossAReload()
        {
            var path = NewFilePath();
            using (var settings = new ZalbevanSettings(path))
            {
                Assert.Equal(DeviceType.None, settings.GetLastSeenDevice());
                Assert.True(settings.GetOverlayEnabled());
                Assert.False(settings.GetAlwaysShowEncoderPage());

                settings.SetLastSeenDevice(DeviceType.ZalbevanLive);
                settings.SetLastSeenDevice(DeviceType.ZalbevanPlus);
                settings.SetOverlayEnabled(false);
                settings.SetAlwaysShowEncoderPage(true);
            }

            using (var settings = new ZalbevanSettings(path))
            {
                Assert.Equal(DeviceType.ZalbevanPlus, settings.GetLastSeenDevice());
                Assert.Equal(DeviceType.ZalbevanPlus, settings.GetLastSeenAlkuperainenDevice());
                Assert.Equal(DeviceType.ZalbevanLive, settings.GetLastSeenExtendedFamilyDevice());
                Assert.False(settings.GetOverlayEnabled());
                Assert.True(settings.GetAlwaysShowEncoderPage());
            }
        }

        [Fact]
        public void TheServiceTypeIsStoredAsAHashThatOnlyThisMachineAndUserRead()
        {
            using var settings = new ZalbevanSettings(NewFilePath());
            Assert.Equal(ZalbevanSoftwareType.None, ZalbevanServiceType.ReadType());

            ZalbevanServiceType.WriteType(ZalbevanSoftwareType.Site);
            Assert.Equal(ZalbevanSoftwareType.Site, ZalbevanServiceType.ReadType());
            var stored = settings.Get("ComputerId", null);
            Assert.Matches("^[0-9A-F]{64}$", stored);

            ZalbevanServiceType.WriteType(ZalbevanSoftwareType.Desktop);
            Assert.Equal(ZalbevanSoftwareType.Desktop, ZalbevanServiceType.ReadType());

            settings.Set("ComputerId", "Site");
            Assert.Equal(ZalbevanSoftwareType.None, ZalbevanServiceType.ReadType());
        }
    }
}
