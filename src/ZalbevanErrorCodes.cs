namespace Zalbevan;

#region Enums

/// <summary>
/// Values are set explicitly and have gaps, so a cast from an arbitrary int may give an undefined
/// member. Success is 0 and GenericError is the only negative value. Changing a number changes what
/// any caller comparing raw integers sees. Each DisplayName holds the readable message, so keep it
/// in step with the summary.
/// </summary>
public enum ZalbevanErrorCodes
{
    /// <summary>The operation failed</summary>
    [DisplayName("The operation failed")]
    GenericError = -1,

    /// <summary>The operation completed successfully</summary>
    [DisplayName("The operation completed successfully")]
    Success = 0,

    /// <summary>Incorrect function</summary>
    [DisplayName("Incorrect function")]
    InvalidFunction = 1,

    /// <summary>Data not found</summary>
    [DisplayName("Data not found")]
    NotFound = 2,

    /// <summary>Access is denied</summary>
    [DisplayName("Access is denied")]
    AccessDenied = 5,

    /// <summary>The data has incorrect format</summary>
    [DisplayName("The data has incorrect format")]
    BadFormat = 11,

    /// <summary>The data is invalid</summary>
    [DisplayName("The data is invalid")]
    InvalidData = 13,

    /// <summary>The device is not ready</summary>
    [DisplayName("The device is not ready")]
    NotReady = 21,

    /// <summary>The request is not supported</summary>
    [DisplayName("The request is not supported")]
    NotSupported = 50,

    /// <summary>This function is not supported</summary>
    [DisplayName("This function is not supported")]
    NotImplemented = 120,

    /// <summary>One or more arguments are not correct</summary>
    [DisplayName("One or more arguments are not correct")]
    BadArguments = 160,

    /// <summary>The requested resource is in use</summary>
    [DisplayName("The requested resource is in use")]
    Busy = 170,

    /// <summary>Existing entry found</summary>
    [DisplayName("Existing entry found")]
    AlreadyExists = 183,

    /// <summary>The operation was canceled by the user</summary>
    [DisplayName("The operation was canceled by the user")]
    Cancelled = 1223,

    /// <summary>Function failed during execution</summary>
    [DisplayName("Function failed during execution")]
    FunctionFailed = 1627,

    /// <summary>The package signature or contents could not be verified</summary>
    [DisplayName("The package signature or contents could not be verified")]
    PackageVerificationFailed = 4201,

    /// <summary>The plugin could not be loaded</summary>
    [DisplayName("The plugin could not be loaded")]
    PluginLoadFailed = 4202,

    /// <summary>The plugin's install step failed</summary>
    [DisplayName("The plugin's install step failed")]
    PluginInstallFailed = 4203,

    /// <summary>An argument of the message is not correct</summary>
    [DisplayName("An argument of the message is not correct")]
    InvalidArgument = 8001,

    /// <summary>The message has an invalid format</summary>
    [DisplayName("The message has an invalid format")]
    InvalidFormat = 8002,

    /// <summary>The requested operation is not supported</summary>
    [DisplayName("The requested operation is not supported")]
    UnsupportedOperation = 8003,

    /// <summary>A required parameter is missing or invalid</summary>
    [DisplayName("A required parameter is missing or invalid")]
    LkqInvalidParameterException = 8004,

    /// <summary>The request could not be handled</summary>
    [DisplayName("The request could not be handled")]
    RequestError = 8005,

    /// <summary>A required parameter is missing or has a bad value</summary>
    [DisplayName("A required parameter is missing or has a bad value")]
    ParameterNotFound = 87,
}

#endregion Enums
