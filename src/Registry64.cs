/*
 * Keys and values in the 64-bit view of the Windows registry, given as a hive and a key path.
 * Each call reports failure in its result; off Windows every call fails.
 */
namespace Zalbevan
{
    using System;
    using Microsoft.Win32;

    public enum Registry64Hive
    {
        CurrentUser,
    }

    public static class Registry64
    {
        /// <summary>Creates (or opens) parent\subKey, sets its default value unless null, and gives its path.</summary>
        public static Boolean CreateSubKey(Registry64Hive hive, String parentKey, String subKey, out String subKeyPath, String defaultValue)
        {
            subKeyPath = parentKey + @"\" + subKey;
            try
            {
                using var baseKey = Registry64.OpenBaseKey(hive);
                using var key = baseKey.CreateSubKey(subKeyPath, true);
                if (defaultValue != null)
                {
                    key.SetValue(String.Empty, defaultValue);
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Registry64: cannot create key '{subKeyPath}'");
                return false;
            }
        }

        public static Boolean CreateSubKey(Registry64Hive hive, String parentKey, String subKey, String defaultValue) => Registry64.CreateSubKey(hive, parentKey, subKey, out _, defaultValue);

        public static Boolean WriteValue(Registry64Hive hive, String keyPath, String name, String value)
        {
            try
            {
                using var baseKey = Registry64.OpenBaseKey(hive);
                using var key = baseKey.CreateSubKey(keyPath, true);
                key.SetValue(name, value);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Registry64: cannot write value '{name}' of '{keyPath}'");
                return false;
            }
        }

        /// <summary>Deletes parent\subKey with all below it; true also when it was not there.</summary>
        public static Boolean DeleteSubKey(Registry64Hive hive, String parentKey, String subKey)
        {
            try
            {
                using var baseKey = Registry64.OpenBaseKey(hive);
                baseKey.DeleteSubKeyTree(parentKey + @"\" + subKey, false);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Registry64: cannot delete key '{parentKey}\\{subKey}'");
                return false;
            }
        }

        private static RegistryKey OpenBaseKey(Registry64Hive hive) => hive switch
        {
            Registry64Hive.CurrentUser => RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64),
            _ => throw new ArgumentOutOfRangeException(nameof(hive)),
        };
    }
}
