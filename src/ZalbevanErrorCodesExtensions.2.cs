/*
 * Treats an error code as success only when its numeric value is zero, and turns any other code
 * into a thrown ZalbevanException carrying that number.
 */
namespace Zalbevan
{
    public static class ZalbevanErrorCodesExtensions
    {
        public static bool IsSuccess(this ZalbevanErrorCodes responseStatusCode)
        {
            return ((int)responseStatusCode) == 0;
        }

        /// <summary>
        /// Returns true on success, so calls can sit inside expressions; a failure message holds
        /// the name and number, e.g. code 3 gives Error (its name) [3].
        /// </summary>
        public static bool RaiseExceptionOnError(this ZalbevanErrorCodes response)
        {
            if (!IsSuccess(response))
            {
                var message = $"Error ({response}) [{(int)response}]";
                throw new ZalbevanException(message, (int)response);
            }
            return true;
        }
    }
}
