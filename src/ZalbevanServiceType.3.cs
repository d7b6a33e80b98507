/*
 * Records which software type was set up for the current machine and user by storing a SHA-256 hex
 * digest of machine name, type name and user name in settings. ReadType recovers the type by
 * recomputing the digest for each known type and comparing it with the stored value. A missing,
 * empty or unmatched value reads back as None, including one copied from another machine or user.
 */
namespace Zalbevan
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    public class ZalbevanServiceType
    {
        private const String ComputerIdKey = "ComputerId";

        public static ZalbevanSoftwareType ReadType()
        {
            var id = ZalbevanSettings.Instance.Get(ComputerIdKey, (String)null);
            if (String.IsNullOrEmpty(id))
            {
                return ZalbevanSoftwareType.None;
            }

            if (Equals(id, ZalbevanSoftwareType.Logi))
            {
                return ZalbevanSoftwareType.Logi;
            }

            if (Equals(id, ZalbevanSoftwareType.MX2))
            {
                return ZalbevanSoftwareType.MX2;
            }

            return ZalbevanSoftwareType.None;
        }

        public static void WriteType(ZalbevanSoftwareType zalbevanSoftwareType)
        {
            var id = Calculate(zalbevanSoftwareType);

            ZalbevanSettings.Instance.Set(ComputerIdKey, id);
        }

        private static Boolean Equals(String id, ZalbevanSoftwareType softwareType)
        {
            var expected = Calculate(softwareType);

            // The comparison ignores case, so a stored digest matches whichever hex case
            // ToHexString produces.
            return StringExtensions.EqualsNoCase(id, expected);
        }

        private static String Calculate(ZalbevanSoftwareType softwareType)
        {
            var temp = Encoding.ASCII.GetBytes(String.Concat(Environment.MachineName, softwareType, Environment.UserName));
            var objArray = new SHA256Managed();

            return objArray.ComputeHash(temp).ToHexString();
        }
    }
}
