/*
 * Holds the string names of settings and settings sections as constants; because each is const,
 * its text is compiled into every caller, so changing a value needs those callers rebuilt.
 */
using System;

namespace Zalbevan
{
    public static class ZalbevanSettingNames
    {
        public const String DeveloperMode = "DeveloperMode";

        public const String LastSeenDevice = "LastSeenDevice";

        public const String LastSeenAlkuperainenDevice = "LastSeenAlkuperainenDevice";

        public const String OverlaySectionName = "Overlay";

        /// <summary>
        /// The key text here is IsEnabled, which differs from the member name, whereas most other
        /// members spell out their own names.
        /// </summary>
        public const String OverlayEnabled = "IsEnabled";

        public const String ServiceSettingsSectionName = "ServiceSettings";

        /// <summary>
        /// This value begins with a lowercase letter, unlike every other value in the class.
        /// </summary>
        public const String AlwaysShowEncoderPage = "alwaysShowEncoderPage";

        public const String DeveloperSectionName = "Developer";

        public const String ExtendedSectionName = "Extended";

        public const String ExtendedReverseClicks71 = "ReverseClicks71";

        public const String ExtendedClicksMultiplier71 = "ClicksMultiplier71";

        public const String CloudSectionName = "Cloud";

        public const String SentrySectionName = "Sentry";

        public const String TestSectionName = "Test";
    }
}
