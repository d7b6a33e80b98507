namespace Zalbevan.Service
{
    using System;

    /// <summary>Why the messaging layer itself failed a message; sent as the response's error code, in the numbers of ZalbevanErrorCodes.</summary>
    public enum ZalbevanMessageStatus
    {
        BadMessageFormat = ZalbevanErrorCodes.BadFormat,

        MessageTooLarge = ZalbevanErrorCodes.InvalidData,
    }
}
