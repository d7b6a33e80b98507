namespace Zalbevan
{
    using System;

    /// <summary>The device models, one bit each.</summary>
    [Flags]
    public enum DeviceType
    {
        None = 0,
        Zalbevan = 0x1,
        ZalbevanPlus = 0x2,
        ZalbevanLive = 0x4,
        ZalbevanLiveS = 0x8,
        ZalbevanCtV2 = 0x10,
        ZalbevanCtSE = 0x20,
        ZalbevanCtKDE = 0x40,
        ZalbevanLike = 0x80,
    }

    public static class DeviceTypeExtensions
    {
        /// <summary>The original models.</summary>
        private const DeviceType AlkuperainenDevices = DeviceType.Zalbevan | DeviceType.ZalbevanPlus;

        /// <summary>The models that came after the original ones.</summary>
        private const DeviceType ZalbevanExtendedFamilyDevices = DeviceType.ZalbevanLive | DeviceType.ZalbevanLiveS | DeviceType.ZalbevanCtV2 | DeviceType.ZalbevanCtSE | DeviceType.ZalbevanCtKDE | DeviceType.ZalbevanLike;

        /// <summary>The device type named by the text (any case), or the default value.</summary>
        public static DeviceType ToDeviceType(this String str, DeviceType defaultValue) => Enum.TryParse<DeviceType>(str, true, out var deviceType) ? deviceType : defaultValue;

        public static Boolean IsAlkuperainenDevice(this DeviceType deviceType) => deviceType != DeviceType.None && (deviceType & ~AlkuperainenDevices) == DeviceType.None;

        public static Boolean IsZalbevanExtendedFamily(this DeviceType deviceType) => deviceType != DeviceType.None && (deviceType & ~ZalbevanExtendedFamilyDevices) == DeviceType.None;
    }
}
