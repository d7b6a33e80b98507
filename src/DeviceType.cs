/*
 * The kind of device a request or setting is about, and its parsing from the names that travel in
 * messages and settings.
 */
namespace Zalbevan
{
    using System;

    [Flags]
    public enum DeviceType
    {
        None = 0,
        Unknown = 0x40000000,
    }

    public static class DeviceTypeExtensions
    {
        /// <summary>Parses a device type name, ignoring case; gives the default for a null, empty or unknown name.</summary>
        public static DeviceType ToDeviceType(this String name, DeviceType defaultDeviceType = DeviceType.Unknown) => name.TryParseDeviceType(out var deviceType) ? deviceType : defaultDeviceType;

        /// <summary>True when the name is a device type name (any case), which is then returned.</summary>
        public static Boolean TryParseDeviceType(this String name, out DeviceType deviceType)
        {
            deviceType = DeviceType.Unknown;
            return !String.IsNullOrEmpty(name) && !Char.IsDigit(name[0]) && name[0] != '-' && Enum.TryParse(name, true, out deviceType);
        }
    }
}
