using System;
using System.Collections.Generic;
using System.IO;
using YamlDotNet.Serialization;

namespace Zalbevan.Service
{
    /// <summary>
    /// Plugin package metadata read from the package YAML; members marked YamlIgnore are derived
    /// from the stored fields and are never written back.
    /// </summary>
    [Serializable]
    public class PluginLibraryPackageMetadata : LibraryPackageMetadata
    {
        /// <summary>
        /// Plugin Type: Supports native or virtual plugins. The default is a native plugin.
        /// You can set this to "virtual" to indicate that this plugin is a virtual one without an underlying Zalbevan hardware.
        /// This plugin would not use any Zalbevan hardware connection and will run within the Zalbevan Software Plus application.
        /// </summary>
        public String PluginType { get; set; }

        /// <summary>
        /// Is native plugin type?
        /// </summary>
        [YamlIgnore]
        public Boolean IsNativePlugin => String.IsNullOrEmpty(this.PluginType) ? true : this.PluginType.EqualsNoCase(PluginTypeName.Native.ToString());

        /// <summary>
        /// Is virtual plugin type?
        /// </summary>
        [YamlIgnore]
        public Boolean IsVirtualPlugin => this.PluginType.EqualsNoCase(PluginTypeName.Virtual.ToString());

        /// <summary>
        /// Is network plugin type?
        /// </summary>
        [YamlIgnore]
        public Boolean IsRemotePlugin => this.PluginType.EqualsNoCase(PluginTypeName.Remote.ToString());

        /// <summary>
        /// Set of supported devices by the plugin.
        /// If it is empty, all devices are supported.
        /// </summary>
        public List<String> SupportedDevices { get; set; } = new List<String>();

        /// <summary>
        /// Set of additional unsupported devices by the plugin,
        /// which are not supported in the default set of devices.
        /// </summary>
        public List<String> UnsupportedDevices { get; set; } = new List<String>();

        /// <summary>
        /// Set of plugin capabilities supported by the plugin.
        /// </summary>
        public List<String> PluginCapabilities { get; set; } = new List<String>();

        /// <summary>
        /// Application based plugin?
        /// </summary>
        [YamlIgnore]
        public Boolean IsApplicationPlugin => this.PluginCapabilities.ContainsNoCase(PluginCapabilityNames.HasApplication);

        /// <summary>
        /// Universal plugin?
        /// </summary>
        [YamlIgnore]
        public Boolean IsUniversalPlugin => this.PluginCapabilities.ContainsNoCase(PluginCapabilityNames.HasUniversal) == false;

        /// <summary>
        /// Requires admin install?
        /// </summary>
        [YamlIgnore]
        public Boolean RequiresAdminInstall => this.PluginCapabilities.ContainsNoCase(PluginCapabilityNames.RequiresAdminInstall);

        /// <summary>
        /// Requires admin uninstall?
        /// </summary>
        [YamlIgnore]
        public Boolean RequiresAdminUninstall => this.PluginCapabilities.ContainsNoCase(PluginCapabilityNames.RequiresAdminUninstall);

        /// <summary>
        /// Requires application close upon install on Windows?
        /// </summary>
        [YamlIgnore]
        public Boolean RequireApplicationCloseOnInstallWin => this.PluginCapabilities.ContainsNoCase(PluginCapabilityNames.RequiresAppCloseOnInstallWin);

        /// <summary>
        /// Requires application close upon install on Mac?
        /// </summary>
        [YamlIgnore]
        public Boolean RequireApplicationCloseOnInstallMac => this.PluginCapabilities.ContainsNoCase(PluginCapabilityNames.RequiresAppCloseOnInstallMac);

        /// <summary>
        /// Requires application close upon install based on OS?
        /// </summary>
        [YamlIgnore]
        public Boolean RequireApplicationCloseOnInstall => Helpers.IsWindows() ? this.RequireApplicationCloseOnInstallWin : this.RequireApplicationCloseOnInstallMac;

        /// <summary>
        /// Has haptic mapping?
        /// </summary>
        [YamlIgnore]
        public Boolean HasHapticMapping => this.PluginCapabilities.ContainsNoCase(PluginCapabilityNames.HasHapticMapping);

        /// <summary>
        /// The plugin requests feedback from the user?
        /// </summary>
        [YamlIgnore]
        public Boolean RequestsUserFeedback => this.PluginCapabilities.ContainsNoCase(nameof(PluginCapabilityNames.SupportsUserFeedback)) &&
                                               PluginInfo.TeamZalbevanOnly(this.Author);

        /// <summary>
        /// Plugin file name.
        /// </summary>
        public String PluginFileName { get; set; }

        /// <summary>
        /// Plugin folder where the plugin should be installed on Windows platform.
        /// </summary>
        public String PluginFolderWin { get; set; }

        /// <summary>
        /// Plugin folder where the plugin should be installed on Mac platform.
        /// </summary>
        public String PluginFolderMac { get; set; }

        /// <summary>
        /// Plugin folder where the plugin should be installed based on current OS platform.
        /// </summary>
        [YamlIgnore]
        public String PluginFolder => Helpers.IsWindows() ? this.PluginFolderWin : this.PluginFolderMac;

        /// <summary>
        /// Background color of plugin for at shortcut level on Zalbevan hardware
        /// </summary>
        public UInt32 BackgroundColor { get; set; }

        /// <summary>
        /// Foreground color of plugin for at shortcut level on Zalbevan hardware
        /// </summary>
        public UInt32 ForegroundColor { get; set; }

        /// <summary>
        /// Text color of plugin, e.g. Tab name at shortcut level on Zalbevan hardware
        /// </summary>
        public UInt32 TextColor { get; set; }

        /// <summary>
        /// Plugin Application Patterns for app detection
        /// </summary>
        public PluginApplicationPatterns ApplicationPatterns { get; set; }

        /// <summary>
        /// Plugin runtime, for example, dotnet
        /// </summary>
        public String PluginRuntime { get; set; }
        /// <summary>
        /// Stored as given; GetPluginRuntime reads only PluginRuntime, not this value.
        /// </summary>
        public String PluginRuntimeVersion { get; set; }
        public String EntryPoint { get; set; }

        /// <summary>
        /// Keyboard shortcut settings on Windows platform.
        /// </summary>
        public KeyboardShortcutSettings KeyboardShortcutSettingsWin { get; set; }

        /// <summary>
        /// Keyboard shortcut settings on Mac platform.
        /// </summary>
        public KeyboardShortcutSettings KeyboardShortcutSettingsMac { get; set; }

        /// <summary>
        /// Helper class that represents application plugin patterns (e.g. in plugin.yaml for application plugins)
        /// </summary>
        public class PluginApplicationPatterns
        {
            /// <summary>
            /// Optional
            /// Application process/executable name pattern for Windows OS ApplicationDetector pattern matching
            /// It can be .NET Regex with (?) wildcard character for name search or a file name with no directory or path.
            /// </summary>
            public String ProcessNamePattern { get; set; }

            /// <summary>
            /// Optional
            /// Application bundle name pattern for Mac OS ApplicationDetector pattern matching
            /// It can be .NET Regex with (?) wildcard character for name search or a file name with no directory or path.
            /// </summary>
            public String BundleNamePattern { get; set; }

            /// <summary>
            /// Optional
            /// Application display name pattern for Mac OS ApplicationDetector pattern matching
            /// It can be .NET Regex with (?) wildcard character for name search or a file name with no directory or path.
            /// </summary>
            public String DisplayNamePattern { get; set; }

            /// <summary>
            /// Optional
            /// Application executable full path name pattern for Windows and Mac OSes ApplicationDetector pattern matching
            /// It can be .NET Regex with (?) wildcard character for the full path executable name search.
            /// </summary>
            public String ExecutablePathPattern { get; set; }

            /// <summary>
            /// Optional
            /// Application browser URL full path pattern for Windows and Mac OSes ApplicationDetector pattern matching
            /// It can be .NET Regex with (?) wildcard character for URL search.
            /// </summary>
            public String BrowserUrlPattern { get; set; }
        }

        /// <summary>
        /// Type is fixed to the lowercase plugin package name so every instance identifies itself
        /// as a plugin package without the YAML having to say so.
        /// </summary>
        public PluginLibraryPackageMetadata()
        {
            this.Type = LibraryPackageType.Plugin.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Falls back to gray when the stored value is not accepted by GetValidColor, for example
        /// when the YAML leaves it at zero.
        /// </summary>
        public UInt32 GetBackgroundArgbColor()
        {
            return BitmapColor.GetValidColor(this.BackgroundColor, BitmapColor.ARGB_GRAY);
        }

        /// <summary>
        /// Falls back to UInt32.MaxValue, which as ARGB is opaque white.
        /// </summary>
        public UInt32 GetForegroundArgbColor()
        {
            return BitmapColor.GetValidColor(this.ForegroundColor, UInt32.MaxValue);
        }

        /// <summary>
        /// Same white fallback as the foreground colour.
        /// </summary>
        public UInt32 GetTextArgbColor()
        {
            return BitmapColor.GetValidColor(this.TextColor, UInt32.MaxValue);
        }

        /// <summary>
        /// Get the plugin runtime
        /// </summary>
        /// <returns></returns>
        public PluginRuntimeType GetPluginRuntime()
        {
            // naked .NET
            if (StringExtensions.EqualsNoCase(this.PluginRuntime, ".net")) {
                // The bare ".net" string is checked before enum parsing and maps to the .NET 10
                // runtime value.
                return PluginRuntimeType.Net10Dot0;

            } else if (Enum.TryParse(this.PluginRuntime, true, out PluginRuntimeType runtime)) {
                // Enum.TryParse ignores case here, so any casing of a member name is accepted.
                return runtime;

            } else {
                // Null, empty or unknown runtime strings all fall back to Dotnet rather than
                // failing.
                return PluginRuntimeType.Dotnet;
            }
        }

        /// <summary>
        /// Get the plugin directory name with appropriate trims and OS specific path delimiter
        /// </summary>
        /// <returns>String</returns>
        public String GetPluginDirectoryName(Boolean isWindows)
        {
            // A missing folder becomes an empty string, so the result is never null and the
            // package directory itself is used.
            var pluginFolder = (isWindows ? this.PluginFolderWin : this.PluginFolderMac) ?? "";
            // Leading separators are stripped so Path.Combine treats the folder as relative
            // instead of rooted; for example "\Plugins\Foo" becomes "Plugins/Foo" on Mac.
            return pluginFolder.TrimStart(new[] { '\\', '/', Path.DirectorySeparatorChar }).Trim().Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Get the plugin directory name with appropriate trims and OS specific path delimiter for the current OS
        /// </summary>
        /// <returns>String</returns>
        public String GetPluginDirectoryName()
        {
            // Uses the running OS, so Mac folders are chosen on every non-Windows platform.
            return this.GetPluginDirectoryName(Helpers.IsWindows());
        }

        /// <summary>
        /// Get the plugin file path (full path to plugin) within the library package directory
        /// </summary>
        /// <param name="libraryPackageDirectoryPath"></param>
        /// <param name="isWindows"></param>
        /// <returns></returns>
        public String GetPluginFilePath(String libraryPackageDirectoryPath, Boolean isWindows)
        {
            // System plugins get the lpc folder name twice in the path below, as lpc/lpc/<folder>.
            var pluginFolder = this.GetPluginDirectoryName(isWindows);

            // If it is the internal system plugin under the System folder, add the lpc sub-folder to the plugin path folder
            pluginFolder = ServiceStrings.IsSystemPluginName(this.Name) ? Path.Combine(libraryPackageDirectoryPath, ServiceStrings.PluginLpcFolerName, ServiceStrings.PluginLpcFolerName, pluginFolder) :
                                                                          Path.Combine(libraryPackageDirectoryPath, pluginFolder);
            // Normalises any "." or ".." segments before the file check and before the path is
            // returned.
            pluginFolder = Path.GetFullPath(pluginFolder);

            // Add the plugin physical file name at the end
            var pluginFullPath = Path.Combine(pluginFolder, this.PluginFileName ?? "");
            // Returns null rather than throwing when the file is absent; callers must check for
            // null.
            if (File.Exists(pluginFullPath)) {
                return pluginFullPath;
            }
            else {
                Tracer.Warning("PluginLibraryPackage.GetPluginFilePath - plugin file physical file not found: " + pluginFullPath + " within library package directory");
                return null;
            }
        }

        /// <summary>
        /// Get the plugin file path (full path to plugin) within the library package directory based on current OS
        /// </summary>
        /// <param name="libraryPackageDirectoryPath"></param>
        /// <returns></returns>
        public String GetPluginFilePath(String libraryPackageDirectoryPath)
        {
            return this.GetPluginFilePath(libraryPackageDirectoryPath, Helpers.IsWindows());
        }

        /// <summary>
        /// Get keyboard shortcut settings based on current OS.
        /// </summary>
        public KeyboardShortcutSettings GetKeyboardShortcutSettings()
        {
            // Either setting may be null when the YAML leaves it out.
            return Helpers.IsWindows() ? this.KeyboardShortcutSettingsWin : this.KeyboardShortcutSettingsMac;
        }

        /// <summary>
        /// Get the supported devices for the plugin.
        /// </summary>
        /// <returns>DeviceType</returns>
        public DeviceType GetSupportedDevices()
        {
            // If supported devices are empty, it means all devices are supported and set in the enum range below
            var supportedDevices = (this.SupportedDevices?.Count > 0) ? this.ParseDeviceTypes(this.SupportedDevices) : (DeviceType)(-1);
            // An empty supported list means every bit set (-1); an empty unsupported list removes
            // nothing.
            var unsupportedDevices = (this.UnsupportedDevices?.Count > 0) ? this.ParseDeviceTypes(this.UnsupportedDevices) : (DeviceType)0;

            // Unsupported devices are masked out after supported ones, so a device in both lists
            // ends up unsupported.
            return supportedDevices & ~unsupportedDevices;
        }

        /// <summary>
        /// Parse device types in the array from Yaml to the enumeration values.
        /// </summary>
        /// <param name="deviceList"></param>
        /// <returns></returns>
        private DeviceType ParseDeviceTypes(List<String> deviceList)
        {
            // Names that fail to parse are skipped silently, so a list of only unknown names gives
            // zero, meaning no devices.
            DeviceType deviceTypes = (DeviceType)0;

            foreach (var deviceName in deviceList) {
                if (DeviceTypeExtensions.TryParseDeviceType(deviceName, out DeviceType deviceType)) {
                    deviceTypes |= deviceType;
                }
            }

            return deviceTypes;
        }

        /// <summary>
        /// Updates different attributes and settings as virtual plugin.
        /// </summary>
        public void SetVirtualPlugin()
        {
            this.PluginType = PluginTypeName.Virtual.ToString().ToLowerInvariant();
            // Setting a virtual plugin also raises the minimum required version.
            this.MinimumZalbevanVersion = "6.0.0";
        }

        /// <summary>
        /// Sets the application plugin capability based on the requirements.
        /// </summary>
        public void SetApplicationPlugin()
        {
            // Add the application plugin if it was not there
            this.PluginCapabilities.AddUniqueNoCase(PluginCapabilityNames.HasApplication);

            // Make sure it is not anymore Universal plugin
            this.PluginCapabilities.AddUniqueNoCase(PluginCapabilityNames.HasUniversal);
        }

        /// <summary>
        /// Sets the universal plugin capability based on the requirements.
        /// </summary>
        public void SetUniversalPlugin()
        {
            // Universal means neither capability is present; IsUniversalPlugin is true only when
            // HasUniversal is absent.
            this.PluginCapabilities.RemoveNoCase(PluginCapabilityNames.HasApplication);
            this.PluginCapabilities.RemoveNoCase(PluginCapabilityNames.HasUniversal);
        }

        /// <summary>
        /// Sets the application/universal plugin capability based on the requirements. So it can be both.
        /// </summary>
        public void SetApplicationAndUniversalPlugin()
        {
            // Add the application plugin if it was not there
            this.PluginCapabilities.AddUniqueNoCase(PluginCapabilityNames.HasApplication);

            // Removing HasUniversal makes IsUniversalPlugin true while HasApplication keeps
            // IsApplicationPlugin true.
            this.PluginCapabilities.RemoveNoCase(PluginCapabilityNames.HasUniversal);
        }
    }
}
