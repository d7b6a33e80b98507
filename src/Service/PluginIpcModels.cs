namespace Zalbevan.Service
{
    using System;

    /// <summary>
    /// Defines the messages used between the host process and the plugin process.
    /// </summary>
    public enum ZalbevanMessageType
    {
        /// <summary>
        /// Zero is the default value of an unset field, so a message that never had its type
        /// assigned reads as None rather than as a request.
        /// </summary>
        None = 0,

        /// <summary>
        /// A request message requires acknowledgement by message ID that is enclosed in the message. Asynchronous request has the ID and no straight response.
        /// </summary>
        Request,

        /// <summary>
        /// An event message that describes an action or a change in a state. There is no need to have an acknowledgement by ID.
        /// </summary>
        Event,
        
        /// <summary>
        /// A response message that is the acknowledgement of a request message. It has the ID of the request.
        /// </summary>
        Response
    }

    public enum DuplexWebSocketMessageType
    {
        None = 0,
        Request,
        Event,
        Response
    }

    public enum ActionIconItemType
    {
        None = 0,
        Text,
        Image
    }

    public enum ActionIconType
    {
        None = 0,
        ImageOnly,
        TextOnly,
        ImageAndText,
        TextAndImageAndText,
        // The preset names ActionIcon.Create uses
        BottomImage = ImageAndText,
        CenterImage = TextAndImageAndText,
    }

    [Flags]
    public enum ActionIconModifiableFeatures
    {
        None = 0,
        /// <summary>
        /// Layout and background sit in the low bits, text features from 0x10000 and image features
        /// from 0x1000000, so each group keeps separate bits and any mix can be combined with
        /// bitwise OR.
        /// </summary>
        Layout = 0x01,
        BackgroundColor = 0x02,
        TextVisibility = 0x10000,
        TextColor = 0x20000,
        FontName = 0x40000,
        FontSize = 0x80000,
        ImageVisibility = 0x1000000,
        ImageColor = 0x2000000,
        ImageRotation = 0x4000000,
        // The names ActionIcon.CreateModifiedCopy tests
        TextFontName = FontName,
        TextFontSize = FontSize,
    }

    [Flags]
    public enum ChildProcessRunnerFlags
    {
        None = 0,
        RedirectStandardOutput = 0x01,
        RedirectErrorOutput = 0x02,
    }

    public enum ConfigurationWindowType
    {
        /// <summary>
        /// Any is -1, below every other member, so it cannot collide with a real window type.
        /// </summary>
        Any = -1,
        None = 0,
        Zalbevan = 1,
        OptionsPlus = 2,
    }

    public enum LpsErrorLevel
    {
        Error = 0,
        /// <summary>
        /// Fatal is numerically above Error, so comparing values orders them by severity.
        /// </summary>
        Fatal = 1,
    }

    public enum LpsLifecycle
    {
        Initializing = 0,
        Running = 1,
        ShuttingDown = 2,
    }

    [Flags]
    public enum PluginCapabilityNames
    {
        None = 0,
        HasApplication = 1,
        ActivatesApplication = 2,
        RequiresAdminInstallation = 3,
        RequiresAdminUninstallation = 4,
        RequireApplicationCloseOnInstallWin = 5,
        RequireApplicationCloseOnInstallMac = 6,
        HasHapticMapping = 7,
        RequestsUserFeedback = 8,
        HasUniversal = 9,
        RequiresAdminInstall = 10,
        RequiresAdminUninstall = 11,
        RequiresAppCloseOnInstallWin = 12,
        RequiresAppCloseOnInstallMac = 13,
        SupportsUserFeedback = 14,
    }

    public enum PluginRuntimeType
    {
        None = 0,
        NodeJs22 = 22,
        Dotnet = 1,
        Net10Dot0 = 10,
    }

    public enum PluginTypeName
    {
        None = 0,
        Native = 1,
        Virtual = 2,
        Remote = 3,
    }

    [Flags]
    public enum RemotePluginActionType
    {
        None = 0,
        Command = 1,
        Adjustment = 2,
        Reset = 4,
        /// <summary>
        /// Composite members are unions of the single bits: 5 is Command (1) plus Reset (4), and 6
        /// is Adjustment (2) plus Reset (4).
        /// </summary>
        ResetCommand = 5,
        AdjustmentWithReset = 6,
    }
}
