/*
 * Describes a plugin package on top of library package metadata: capability strings become boolean
 * flags, and per-platform folder and close-on-install settings resolve by the running OS. Path
 * helpers join the package directory, the cleaned plugin folder and the plugin file name.
 * Supported and unsupported device name lists combine into one DeviceType mask. Capability checks
 * ignore case.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Zalbevan.PluginBuilderTasks;
    using Zalbevan.Utilities.WinPath.Obsolete_RespositoryAPIs;

    [Serializable]
    public class PluginLibraryPackageMetadata : LibraryPackageMetadata
    {
        public String PluginHostType { get; set; }

        public List<String> SupportedDevices { get; set; }

        public List<String> UnsupportedDevices { get; set; }

        public List<String> PluginCapabilities { get; set; }

        public Boolean IsApplicationPlugin => this.PluginCapabilities.ContainsNoCase(PluginCapabilitiesConstants.Application);

        /// <summary>
        /// A plugin is universal unless its capabilities contain the no-application marker, so a
        /// list without that entry counts as universal.
        /// </summary>
        public Boolean IsUniversalPlugin => this.PluginCapabilities.ContainsNoCase(PluginCapabilitiesConstants.NoApplication) == false;

        public Boolean RequiresAdminInstall => this.PluginCapabilities.ContainsNoCase(PluginCapabilitiesConstants.RequiresAdminInstall);

        public Boolean RequiresAdminUninstall => this.PluginCapabilities.ContainsNoCase(PluginCapabilitiesConstants.RequiresAdminUninstall);

        public Boolean RequireApplicationCloseOnInstallWin => this.PluginCapabilities.ContainsNoCase(PluginCapabilitiesConstants.RequireApplicationCloseOnInstallWin);

        public Boolean RequireApplicationCloseOnInstallMac => this.PluginCapabilities.ContainsNoCase(PluginCapabilitiesConstants.RequireApplicationCloseOnInstallMac);

        /// <summary>
        /// The running OS picks the Windows or Mac setting, and any non-Windows host uses the Mac
        /// value.
        /// </summary>
        public Boolean RequireApplicationCloseOnInstall => Helpers.IsWindows() ? this.RequireApplicationCloseOnInstallWin : this.RequireApplicationCloseOnInstallMac;

        public String PluginFileName { get; set; }

        public String PluginFolderWin { get; set; }

        public String PluginFolderMac { get; set; }

        public String PluginFolder => Helpers.IsWindows() ? this.PluginFolderWin : this.PluginFolderMac;

        public UInt32 BackgroundColor { get; set; }

        public UInt32 ForegroundColor { get; set; }

        public PluginApplicationPatterns ApplicationPatterns { get; set; }

        public String GetPluginDirectoryName(Boolean isWindows)
        {
            var directoryPath = (isWindows ? this.PluginFolderWin : this.PluginFolderMac) ?? "";

            // Leading slashes, backslashes, tabs and spaces are dropped so Path.Combine treats the
            // folder as relative, and inner tabs become the platform separator; for example "/
            // Foo\tBar " becomes "Foo/Bar" on Mac, and a null folder gives "".
            var libraryPackageDirectoryPath = directoryPath.TrimStart("\\/\t ".ToCharArray()).Trim().Replace('\t', Path.DirectorySeparatorChar);

            return libraryPackageDirectoryPath;
        }

        public String GetPluginDirectoryName() => this.GetPluginDirectoryName(Helpers.IsWindows());

        public String GetPluginFilePath(String libraryPackageDirectoryPath, Boolean isWindows)
        {
            var actualPluginFilePath = this.GetPluginDirectoryName(isWindows);

            actualPluginFilePath = Path.Combine(libraryPackageDirectoryPath, actualPluginFilePath);

            var pluginFilePath = Path.Combine(actualPluginFilePath, this.PluginFileName);

            // A missing file only logs a warning, and the path is still returned so callers get
            // the expected location.
            if (!File.Exists(pluginFilePath))
            {
                Tracer.Warning($"Failed to find plugin file '{pluginFilePath}' specified in the package metadata");
            }

            return pluginFilePath;
        }

        public String GetPluginFilePath(String libraryPackageDirectoryPath) => this.GetPluginFilePath(libraryPackageDirectoryPath, Helpers.IsWindows());

        public DeviceType GetSupportedDevices()
        {
            // A null or empty supported list means all devices, and unsupported ones are masked
            // out; for example, supported {A, B} with unsupported {B} leaves only A.
            var supported = this.SupportedDevices?.Count > 0 ? this.ParseDeviceTypes(this.SupportedDevices) : DeviceType.All;
            var unsupported = (DeviceType)(this.UnsupportedDevices?.Count > 0 ? this.ParseDeviceTypes(this.UnsupportedDevices) : 0);
            return supported & ~unsupported;
        }

        private DeviceType ParseDeviceTypes(List<String> deviceTypeNames)
        {
            var deviceType = (DeviceType)0;
            foreach (var deviceTypeName in deviceTypeNames)
            {
                // Names that fail to parse are skipped, so a supported list of only unknown names
                // yields 0, which means no devices at all.
                if (DeviceTypeExtensions.TryParseDeviceType(deviceTypeName, out var parsedDeviceType))
                {
                    deviceType |= parsedDeviceType;
                }
            }
            return deviceType;
        }

        public class PluginApplicationPatterns
        {
            public String ProcessNamePattern { get; set; }

            public String BundleNamePattern { get; set; }

            public String DisplayNamePattern { get; set; }

            public String ExecutablePathPattern { get; set; }
        }
    }
}
