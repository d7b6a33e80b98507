/*
 * Enum helpers: parsing a stored text back into a value and the readable names that
 * DisplayNameAttribute gives enum members.
 */
namespace Zalbevan
{
    using System;
    using System.Globalization;
    using System.Reflection;

    public static class EnumExtensions
    {
        /// <summary>Parses an enum member name or number, any case, or another convertible value; the value is set only on success.</summary>
        public static Boolean TryGetEnumValue<T>(this String str, ref T value) where T : struct, IConvertible
        {
            if (String.IsNullOrEmpty(str))
            {
                return false;
            }

            if (typeof(T).IsEnum)
            {
                if (Enum.TryParse(typeof(T), str, true, out var result))
                {
                    value = (T)result;
                    return true;
                }

                return false;
            }

            try
            {
                value = (T)Convert.ChangeType(str, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static Boolean TryGetDisplayName(this Enum value, out String displayName)
        {
            displayName = value.GetType().GetField(value.ToString())?.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;
            return displayName != null;
        }

        public static String GetDisplayName(this Enum value, String defaultName) => value.TryGetDisplayName(out var displayName) ? displayName : defaultName;

        /// <summary>Combines the named flags (member names or numbers, any case); false when one of them does not parse.</summary>
        public static Boolean TryConvertToFlagsEnum<T>(this String[] names, out T value) where T : struct, Enum
        {
            value = default;
            UInt64 flags = 0;
            foreach (var name in names)
            {
                if (!Enum.TryParse(name, true, out T flag))
                {
                    return false;
                }

                flags |= Convert.ToUInt64(flag, CultureInfo.InvariantCulture);
            }

            value = (T)Enum.ToObject(typeof(T), flags);
            return true;
        }
    }
}
