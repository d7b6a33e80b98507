/*
 * The kind of device a request or setting is about, and its parsing from the names that travel in
 * messages and settings.
 */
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
        Unknown = 0x40000000,
        CreatorCI = 0x100,
        ZalbevanCt = 0x200,
        Original = 0x400,
        Revised = 0x800,
        IxtelinStreamController = 0x1000,
        IxtelinStreamControllerX = 0x2000,
    }

    public static class DeviceTypeExtensions
    {
        /// <summary>The original models.</summary>
        private const DeviceType AlkuperainenDevices = DeviceType.Zalbevan | DeviceType.ZalbevanPlus;

        /// <summary>The models that came after the original ones.</summary>
        private const DeviceType ZalbevanExtendedFamilyDevices = DeviceType.ZalbevanLive | DeviceType.ZalbevanLiveS | DeviceType.ZalbevanCtV2 | DeviceType.ZalbevanCtSE | DeviceType.ZalbevanCtKDE | DeviceType.ZalbevanLike;

        /// <summary>Parses a device type name, ignoring case; gives the default for a null, empty or unknown name.</summary>
        public static DeviceType ToDeviceType(this String name, DeviceType defaultDeviceType = DeviceType.Unknown) => name.TryParseDeviceType(out var deviceType) ? deviceType : defaultDeviceType;

        /// <summary>True when the name is a device type name (any case), which is then returned.</summary>
        public static Boolean TryParseDeviceType(this String name, out DeviceType deviceType)
        {
            deviceType = DeviceType.Unknown;
            return !String.IsNullOrEmpty(name) && !Char.IsDigit(name[0]) && name[0] != '-' && Enum.TryParse(name, true, out deviceType);
        }

        public static Boolean IsAlkuperainenDevice(this DeviceType deviceType) => deviceType != DeviceType.None && (deviceType & ~AlkuperainenDevices) == DeviceType.None;

        public static Boolean IsZalbevanExtendedFamily(this DeviceType deviceType) => deviceType != DeviceType.None && (deviceType & ~ZalbevanExtendedFamilyDevices) == DeviceType.None;
    }
}
