/*
 * Defines the result codes for operations, each tagged through DisplayNameAttribute with a
 * readable message; Success is zero and GenericError is minus one.
 */
namespace Zalbevan
{
    /// <summary>
    /// Values are explicit and sparse, so numbers in the gaps, such as 3 or 4, have no name;
    /// casting such an integer still yields an enum value that matches no member.
    /// </summary>
    public enum ZalbevanErrorCodes
    {
        [DisplayNameAttribute("The operation failed")]
        GenericError = -1,

        [DisplayNameAttribute("The operation completed successfully")]
        Success = 0,

        [DisplayNameAttribute("Incorrect function")]
        InvalidFunction = 1,

        [DisplayNameAttribute("Data not found")]
        NotFound = 2,

        [DisplayNameAttribute("Access is denied")]
        AccessDenied = 5,

        [DisplayNameAttribute("The data has incorrect format")]
        BadFormat = 11,

        [DisplayNameAttribute("The data is invalid")]
        InvalidData = 13,

        [DisplayNameAttribute("The device is not ready")]
        NotReady = 21,

        [DisplayNameAttribute("The request is not supported")]
        NotSupported = 50,

        [DisplayNameAttribute("This function is not supported")]
        NotImplemented = 120,

        [DisplayNameAttribute("One or more arguments are not correct")]
        BadArguments = 160,

        [DisplayNameAttribute("The requested resource is in use")]
        Busy = 170,

        [DisplayNameAttribute("Existing entry found")]
        AlreadyExists = 183,

        [DisplayNameAttribute("The operation was canceled by the user")]
        Cancelled = 1223,

        [DisplayNameAttribute("Function failed during execution")]
        FunctionFailed = 1627
    }
}
