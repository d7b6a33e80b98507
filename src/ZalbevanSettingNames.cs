namespace Zalbevan;

/// <summary>
///     Standard settings and sections names. Used to easily target certain standard behavior of the Zalbevan service.
/// </summary>
public static class ZalbevanSettingNames
{
    /// <summary>
    ///     Contains the serial number of the Zalbevan device that was last seen. This device will be automatically opened when
    ///     service starts.
    /// </summary>
    public const String LastSeenDevice = "LastSeenDevice";

    /// <summary>
    ///     When true, that means that the last seen Zalbevan device is of the Alkuperainen type
    /// </summary>
    public const String LastSeenAlkuperainenDevice = "LastSeenAlkuperainenDevice";

    /// <summary>
    ///     When true, that means that the last seen Zalbevan device belonged to the Extended family devices
    /// </summary>
    public const String LastSeenExtendedFamilyDevice = "LastSeenExtendedFamilyDevice";

    /// <summary>
    ///     The name of the settings section for the Overlay component.
    /// </summary>
    public const String OverlaySectionName = "Overlay";

    /// <summary>
    ///     Use with the <see cref="OverlaySectionName">overlay section</see>. 'True' means it is enabled. All other values are
    ///     regarded as 'False'.
    /// </summary>
    public const String OverlayEnabled = "IsEnabled";

    /// <summary>
    ///     The name of the settings section for the Zalbevan Service.
    /// </summary>
    public const String ServiceSettingsSectionName = "ServiceSettings";

    /// <summary>
    ///     Use with the <see cref="ServiceSettingsSectionName">Service Settings Section</see>. 'True' means the Zalbevan
    ///     Service is allowed to show the Encoder tray for all applications.
    ///     E.g. If the Spotify client is not a native plugin but the Spotify Web Service is, then LPS can open the encoder tray
    ///     when the web service is in focus, even though the Spotify client is in focus.
    /// </summary>
    public const String AlwaysShowEncoderPage = "alwaysShowEncoderPage";

    /// <summary>
    ///     The name of the settings section that is only to be used in development mode. Such as e.g. Target Locales and
    ///     Publishing workflows.
    /// </summary>
    public const String DeveloperSectionName = "Developer";

    /// <summary>
    ///     Use with the <see cref="DeveloperSectionName">developer setting section</see>. 'True' means Developer mode is
    ///     enabled. Any other value will be interpreted as a 'False'.
    /// </summary>
    public const String DeveloperMode = "DeveloperMode";

    /// <summary>
    ///     Section for settings only related to 7.1 devices.
    /// </summary>
    public const String ExtendedSectionName = "Extended";

    /// <summary>
    ///     Use with the <see cref="ExtendedSectionName">Extended Devices Section</see>.
    ///     'True', or 'T' means that the clicks on Sense Controller should be reversed (negative value).
    ///     I.e. when pushing the device to the right or pressing the right key, then it something should be subtracted.
    /// </summary>
    public const String ExtendedReverseClicks71 = "ReverseClicks71";

    /// <summary>
    ///     Use with the <see cref="ExtendedSectionName">Extended Devices Section</see>.
    ///     Floating point value (optionally with Punctation as decimal separator; '0.5', '1.0', '1.5', etc),
    ///     that acts as a multiplier of number of 'clicks' that should be sent to application when such input is requested.
    ///     This is a work-around for some applications that do not have a proper range conversion, and will send too many or too few
    ///     events for the action.
    /// </summary>
    public const String ExtendedClicksMultiplier71 = "ClicksMultiplier71";

    /// <summary>
    ///     The name of the settings section for cloud settings.
    /// </summary>
    public const String CloudSectionName = "Cloud";

    /// <summary>
    ///     The name of the settings section for the Sentry crash reporting system.
    /// </summary>
    public const String SentrySectionName = "Sentry";

    /// <summary>
    ///     Used for testing purposes
    /// </summary>
    public const String TestSectionName = "Test";
}
