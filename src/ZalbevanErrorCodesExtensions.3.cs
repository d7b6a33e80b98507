/*
 * Extension helpers that check a ZalbevanErrorCodes value for Success and throw a
 * ZalbevanException, whose ErrorCode stays -1, for any other code.
 */
namespace Zalbevan
{
    using System;

    public static class ZalbevanErrorCodesExtensions
    {
        public static Boolean IsSuccess(this ZalbevanErrorCodes responseStatusCode)
        {
            return responseStatusCode == ZalbevanErrorCodes.Success;
        }

        public static Boolean RaiseExceptionOnError(this ZalbevanErrorCodes response)
        {
            if (!response.IsSuccess())
            {
                // Format x8 pads to eight hex digits: 5 becomes 0x00000005.
                throw new ZalbevanException($"Operation not Possible. Zalbevan returns 0x{(Int32)response:x8} : {response}");
            }

            return true;
        }
    }
}
