namespace Zalbevan
{
    //! Settings extensions
    public static class ZalbevanSettingsExtensions
    {
        //! \brief Gets the last seen device
        //! \return The device type
        public static DeviceType GetLastSeenDevice(this ZalbevanSettings zalbevanSettings) =>
            DeviceTypeExtensions.ToDeviceType(zalbevanSettings.Get(Constants.LAST_SEEN_DEVICE_SETTINGS_KEY, "", null),
                                              DeviceType.Unknown);

        //! \brief Sets the last seen device
        public static void SetLastSeenDevice(this ZalbevanSettings zalbevanSettings,
                                             DeviceType             lastSeenDevice)
        {
            // Only devices of the original family also update their own key, so that key keeps the
            // last original-family model even after another model is seen later.
            if (lastSeenDevice.IsAlkuperainenDevice())
            {
                zalbevanSettings.Set(Constants.LAST_SEEN_ALKUPERAINEN_DEVICE_SETTINGS_KEY,
                                      lastSeenDevice.ToString(), null);
            }

            // Always written, so the general key holds the most recent device of any family. The
            // value is the enum name, which GetLastSeenDevice converts back, falling back to
            // Unknown. Renaming an enum member would therefore turn an already stored value into
            // Unknown.
            zalbevanSettings.Set(Constants.LAST_SEEN_DEVICE_SETTINGS_KEY, lastSeenDevice.ToString(), null);
        }

        //! \brief Gets the overlay enabled setting
        public static Boolean GetOverlayEnabled(this ZalbevanSettings zalbevanSettings) =>
            zalbevanSettings.Get(Constants.OVERLAY_ENABLED_KEY, Constants.OVERLAY_ENABLED_DEFAULT);

        //! \brief Sets the overlay enabled setting
        public static void SetOverlayEnabled(this ZalbevanSettings zalbevanSettings, Boolean overlayEnabled) =>
            zalbevanSettings.Set(Constants.OVERLAY_ENABLED_KEY, overlayEnabled, Constants.OVERLAY_ENABLED_DESCRIPTION);

        //! \brief Gets the always show encoder page setting
        public static Boolean GetAlwaysShowEncoderPage(this ZalbevanSettings zalbevanSettings) =>
            zalbevanSettings.Get(Constants.ALWAYS_SHOW_ENCODER_KEY, Constants.ALWAYS_SHOW_ENCODER_DEFAULT);

        //! \brief Sets the always show encoder page setting
        public static void SetAlwaysShowEncoderPage(this ZalbevanSettings zalbevanSettings,
                                                    Boolean                alwaysShowEncoderPage) =>
            zalbevanSettings.Set(Constants.ALWAYS_SHOW_ENCODER_KEY, alwaysShowEncoderPage,
                                  Constants.ALWAYS_SHOW_ENCODER_DESCRIPTION);
    }
}
