namespace Zalbevan
{
    using System;

    /// <summary>The kinds of device a plugin can support (flags).</summary>
    [Flags]
    public enum DeviceType
    {
    }

    public static class DeviceTypeExtensions
    {
        public static Boolean TryParseDeviceType(this String deviceName, out DeviceType deviceType) => Enum.TryParse(deviceName?.Trim(), true, out deviceType);
    }
}
