/*
 * Stores the software type in the "ComputerId" setting as a SHA-256 hex hash of the machine name,
 * the type name and the user name, never as the plain name. ReadType recomputes the hash for
 * Desktop and Site and returns whichever matches. A value written by another user or on another
 * machine therefore reads back as None.
 */
namespace Zalbevan
{
    using System;

    public class ZalbevanServiceType
    {
        const String KeyName = "ComputerId";

        public static ZalbevanSoftwareType ReadType()
        {
            var zalbevanSettingsValue = ZalbevanSettings.Instance.Get(KeyName, (String)null);
            if (String.IsNullOrEmpty(zalbevanSettingsValue))
            {
                return ZalbevanSoftwareType.None;
            }
            if (Equals(zalbevanSettingsValue, ZalbevanSoftwareType.Desktop))
            {
                return ZalbevanSoftwareType.Desktop;
            }
            if (Equals(zalbevanSettingsValue, ZalbevanSoftwareType.Site))
            {
                return ZalbevanSoftwareType.Site;
            }
            return ZalbevanSoftwareType.None;
        }

        public static void WriteType(ZalbevanSoftwareType zalbevanSoftwareType)
        {
            String zalbevanSettingsValue = Calculate(zalbevanSoftwareType);
            ZalbevanSettings.Instance.Set(KeyName, zalbevanSettingsValue);
        }

        /// <summary>
        /// The comparison ignores case, so stored hex in either letter case still matches.
        /// </summary>
        static Boolean Equals(String a, ZalbevanSoftwareType b)
        {
            var bb = Calculate(b);
            return String.Equals(a, bb, StringComparison.OrdinalIgnoreCase);
        }

        static String Calculate(ZalbevanSoftwareType a)
        {
            var enc = System.Text.Encoding.ASCII;
            // The enum is formatted by name, so a host "HOST" and user "user" with Site hash
            // "HOSTSiteuser"; ASCII encoding turns any non-ASCII character into '?' before
            // hashing.
            var str = $"{System.Environment.MachineName}{a}{System.Environment.UserName}";
            var bytes = enc.GetBytes(str);
            var sha256 = new System.Security.Cryptography.SHA256Managed();
            var bytesHash = sha256.ComputeHash(bytes);
            return ByteArrayExtensions.ToHexString(bytesHash, "");
        }
    }
}
