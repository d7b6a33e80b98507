/*
 * Turns device status codes into control flow: IsSuccess compares numeric values with Success, and
 * RaiseExceptionOnError throws an ZalbevanException carrying the code or otherwise returns true.
 */
namespace Zalbevan
{
    using System;

    public static class ZalbevanErrorCodesExtensions
    {
        public static Boolean IsSuccess(this ZalbevanErrorCodes responseStatusCode) => responseStatusCode == ZalbevanErrorCodes.Success;

        public static Boolean RaiseExceptionOnError(this ZalbevanErrorCodes response)
        {
            if (!response.IsSuccess())
            {
                throw new ZalbevanException($"Error {(Int32)response} ({response})", (Int32)response);
            }

            return true;
        }
    }
}
