/*
 * Stores and recognizes a software type as a SHA-256 hash of machine name, type name and user
 * name, so a stored value matches only on the same machine and account. ReadType recomputes the
 * hash for each known type and compares it case-insensitively with the "ServiceType" setting;
 * WriteType stores the hash under "SeviceDataHash".
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Zalbevan
{
    /// <summary>
    /// Service type check, is it a daily software or business software.
    /// </summary>
    public class ZalbevanServiceType
    {
        private const String SettingKeyComputerId = "ComputerId";

        /// <summary>
        /// Read type from database
        /// </summary>
        /// <returns>empty if not set</returns>
        public static ZalbevanSoftwareType ReadType()
        {
            var fileContent = ZalbevanSettings.Instance.Get("ServiceType", String.Empty, null);
            // A missing setting, or one matching neither type's hash, reads as None.
            if (String.IsNullOrEmpty(fileContent))
            {
                return ZalbevanSoftwareType.None;
            }

            if (Equals(fileContent, ZalbevanSoftwareType.DailySoftware))
            {
                return ZalbevanSoftwareType.DailySoftware;
            }

            if (Equals(fileContent, ZalbevanSoftwareType.MassProduction))
            {
                return ZalbevanSoftwareType.MassProduction;
            }

            return ZalbevanSoftwareType.None;
        }

        /// <summary>
        /// Write service type to database
        /// </summary>
        /// <param name="zalbevanSoftwareType"></param>
        public static void WriteType(ZalbevanSoftwareType zalbevanSoftwareType)
        {
            var text = Calculate(zalbevanSoftwareType);
            ZalbevanSettings.Instance.Set("SeviceDataHash", text, null);
        }

        private static Boolean Equals(String a, ZalbevanSoftwareType b)
        {
            var text = Calculate(b);
            return a.EqualsNoCase(text);
        }

        private static String Calculate(ZalbevanSoftwareType a)
        {
            var aScii = Encoding.ASCII;
            // Example: machine "PC1", DailySoftware and user "user1" hash the string
            // "PC1DailySoftwareuser1"; renaming the machine or user changes the hash.
            var b = $"{System.Environment.MachineName}{a}{System.Environment.UserName}";

            // ASCII encoding turns each non-ASCII character into '?', so names differing only in
            // such characters hash alike.
            var bytes = aScii.GetBytes(b);
            var sha256Managed = new SHA256Managed();
            return sha256Managed.ComputeHash(bytes).ToHexString();
        }
    }
}
