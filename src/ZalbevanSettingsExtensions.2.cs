/*
 * Extension methods that read and write device and display preferences on a ZalbevanSettings
 * store, with every key looked up by number through StringTable. Device types are stored as their
 * ToString text and parsed back through DeviceTypeExtensions.ToDeviceType. The boolean preferences
 * pass a second table string to Get and Set alongside the key.
 */
namespace Zalbevan
{
    using System;

    public static class ZalbevanSettingsExtensions
    {
        public static DeviceType GetLastSeenDevice(this ZalbevanSettings zalbevanSettings) =>
            GetLastSeenDevice(zalbevanSettings, StringTable.GetString(13471));

        public static DeviceType GetLastSeenAlkuperainenDevice(this ZalbevanSettings zalbevanSettings) =>
            GetLastSeenDevice(zalbevanSettings, StringTable.GetString(13473));

        public static DeviceType GetLastSeenExtendedFamilyDevice(this ZalbevanSettings zalbevanSettings) =>
            GetLastSeenDevice(zalbevanSettings, StringTable.GetString(13805));

        /// <summary>
        /// The three public getters differ only in the key they pass here; a missing entry yields
        /// the empty-string default, which ToDeviceType then converts.
        /// </summary>
        private static DeviceType GetLastSeenDevice(this ZalbevanSettings zalbevanSettings, String name) =>
            DeviceTypeExtensions.ToDeviceType(zalbevanSettings.Get<String>(name, ""));

        /// <summary>
        /// A device passing both category checks is written under both category keys; the general
        /// key is written every time, after them.
        /// </summary>
        public static void SetLastSeenDevice(this ZalbevanSettings zalbevanSettings, DeviceType lastSeenDevice)
        {
            if (lastSeenDevice.IsAlkuperainenDevice())
            {
                zalbevanSettings.Set(StringTable.GetString(13002), lastSeenDevice.ToString());
            }

            if (lastSeenDevice.IsZalbevanExtendedFamily())
            {
                zalbevanSettings.Set(StringTable.GetString(13029), lastSeenDevice.ToString());
            }

            zalbevanSettings.Set(StringTable.GetString(12972), lastSeenDevice.ToString());
        }

        /// <summary>
        /// Reads as true when no value has been stored.
        /// </summary>
        public static Boolean GetOverlayEnabled(this ZalbevanSettings zalbevanSettings) =>
            zalbevanSettings.Get(StringTable.GetString(13269), true, StringTable.GetString(13279));

        public static void SetOverlayEnabled(this ZalbevanSettings zalbevanSettings, Boolean overlayEnabled) =>
            zalbevanSettings.Set(StringTable.GetString(13255), overlayEnabled, StringTable.GetString(13160));

        /// <summary>
        /// Reads as false when no value has been stored.
        /// </summary>
        public static Boolean GetAlwaysShowEncoderPage(this ZalbevanSettings zalbevanSettings) =>
            zalbevanSettings.Get(StringTable.GetString(12379), false, StringTable.GetString(12401));

        public static void SetAlwaysShowEncoderPage(this ZalbevanSettings zalbevanSettings, Boolean alwaysShowEncoderPage) =>
            zalbevanSettings.Set(StringTable.GetString(12385), alwaysShowEncoderPage, StringTable.GetString(12619));
    }
}
