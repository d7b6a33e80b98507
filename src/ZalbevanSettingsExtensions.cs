/*
 * Persists app preferences as extension methods on ZalbevanSettings, keying every value by its
 * getter's name via nameof, so each setter writes where its getter reads and renaming a getter
 * leaves saved values behind. Device models round-trip as their ToString text through one private
 * reader.
 */
namespace Zalbevan
{
    public static class ZalbevanSettingsExtensions
    {
        public static DeviceType GetLastSeenDevice(this ZalbevanSettings zalbevanSettings) => GetLastSeenDevice(zalbevanSettings, nameof(GetLastSeenDevice));
        public static DeviceType GetLastSeenAlkuperainenDevice(this ZalbevanSettings zalbevanSettings) => GetLastSeenDevice(zalbevanSettings, nameof(GetLastSeenAlkuperainenDevice));
        public static DeviceType GetLastSeenExtendedFamilyDevice(this ZalbevanSettings zalbevanSettings) => GetLastSeenDevice(zalbevanSettings, nameof(GetLastSeenExtendedFamilyDevice));

        /// <summary>
        /// All three public device getters share this reader, differing only in the key passed as
        /// settingName.
        /// </summary>
        private static DeviceType GetLastSeenDevice(this ZalbevanSettings zalbevanSettings, string settingName) => zalbevanSettings.Get(settingName, "", (string)null).ToDeviceType(default(DeviceType));

        /// <summary>
        /// The general key is always written, but each family key is written only for that family's
        /// devices, so it keeps the last model of its own family. The two checks are independent,
        /// so a device in both families updates both keys.
        /// </summary>
        public static void SetLastSeenDevice(this ZalbevanSettings zalbevanSettings, DeviceType lastSeenDevice)
        {
            if (lastSeenDevice.IsAlkuperainenDevice())
            {
                zalbevanSettings.Set(nameof(GetLastSeenAlkuperainenDevice), lastSeenDevice.ToString(), (string)null);
            }
            if (lastSeenDevice.IsZalbevanExtendedFamily())
            {
                zalbevanSettings.Set(nameof(GetLastSeenExtendedFamilyDevice), lastSeenDevice.ToString(), (string)null);
            }
            zalbevanSettings.Set(nameof(GetLastSeenDevice), lastSeenDevice.ToString(), (string)null);
        }

        /// <summary>
        /// Defaults to shown when nothing is stored.
        /// </summary>
        public static bool GetOverlayEnabled(this ZalbevanSettings zalbevanSettings) => zalbevanSettings.Get(nameof(GetOverlayEnabled), true);

        public static void SetOverlayEnabled(this ZalbevanSettings zalbevanSettings, bool overlayEnabled) => zalbevanSettings.Set(nameof(GetOverlayEnabled), overlayEnabled);

        /// <summary>
        /// Defaults to off when nothing is stored.
        /// </summary>
        public static bool GetAlwaysShowEncoderPage(this ZalbevanSettings zalbevanSettings) => zalbevanSettings.Get(nameof(GetAlwaysShowEncoderPage), false);

        public static void SetAlwaysShowEncoderPage(this ZalbevanSettings zalbevanSettings, bool alwaysShowEncoderPage) => zalbevanSettings.Set(nameof(GetAlwaysShowEncoderPage), alwaysShowEncoderPage);
    }
}
