/*
 * Describes a plugin package that is read from and written to YAML. Stored fields hold the raw
 * values, and the [YamlIgnore] properties derive flags from them, so derived values are never
 * persisted. Capability flags look up names in PluginCapabilities without regard to case, and the
 * Set…Plugin methods edit that same list. Platform values come in Win/Mac pairs, and
 * Helpers.IsWindows picks one, so any non-Windows host gets the Mac value. GetPluginFilePath
 * builds on GetPluginDirectoryName to turn a package directory into the path of an existing plugin
 * file, or null.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using YamlDotNet.Serialization;

    [Serializable]
    public class PluginLibraryPackageMetadata : LibraryPackageMetadata
    {
        private String _pluginType;
        public String PluginType { get => this._pluginType; set => this._pluginType = value; }
        
        /// <summary>
        /// A null or empty PluginType counts as native. Comparison ignores case, and a type that is
        /// neither native nor virtual makes both this and IsVirtualPlugin false.
        /// </summary>
        [YamlIgnore]
        public Boolean IsNativePlugin => String.IsNullOrEmpty(this.PluginType) || StringExtensions.EqualsNoCase(this.PluginType, PluginTypeName.Native.ToString());

        [YamlIgnore]
        public Boolean IsVirtualPlugin => StringExtensions.EqualsNoCase(this.PluginType, PluginTypeName.Virtual.ToString());
        
        /// <summary>
        /// SupportedDevices and UnsupportedDevices hold device type names that GetSupportedDevices
        /// parses into flags; names that fail to parse are ignored.
        /// </summary>
        private List<String> _supportedDevices = new List<String>();
        public List<String> SupportedDevices { get => this._supportedDevices; set => this._supportedDevices = value; }
        
        private List<String> _unsupportedDevices = new List<String>();
        public List<String> UnsupportedDevices { get => this._unsupportedDevices; set => this._unsupportedDevices = value; }

        /// <summary>
        /// Capability names that each flag from IsApplicationPlugin to RequestsUserFeedback looks
        /// up without regard to case; the Set…Plugin methods add and remove entries here.
        /// </summary>
        private List<String> _pluginCapabilities = new List<String>();
        public List<String> PluginCapabilities { get => this._pluginCapabilities; set => this._pluginCapabilities = value; }

        [YamlIgnore]
        public Boolean IsApplicationPlugin => GenericCollectionExtensions.ContainsNoCase(this.PluginCapabilities, PluginCapabilityNames.Application);

        /// <summary>
        /// True when the Universal entry is absent, so an empty list reads as universal, and
        /// SetApplicationPlugin, which adds Universal, makes this false.
        /// </summary>
        [YamlIgnore]
        public Boolean IsUniversalPlugin => !GenericCollectionExtensions.ContainsNoCase(this.PluginCapabilities, PluginCapabilityNames.Universal);

        [YamlIgnore]
        public Boolean RequiresAdminInstall => GenericCollectionExtensions.ContainsNoCase(this.PluginCapabilities, PluginCapabilityNames.RequireAdminInstall);

        [YamlIgnore]
        public Boolean RequiresAdminUninstall => GenericCollectionExtensions.ContainsNoCase(this.PluginCapabilities, PluginCapabilityNames.RequireAdminUninstall);
        
        [YamlIgnore]
        public Boolean RequireApplicationCloseOnInstallWin => GenericCollectionExtensions.ContainsNoCase(this.PluginCapabilities, PluginCapabilityNames.RequireApplicationCloseOnInstallWin);

        [YamlIgnore]
        public Boolean RequireApplicationCloseOnInstallMac => GenericCollectionExtensions.ContainsNoCase(this.PluginCapabilities, PluginCapabilityNames.RequireApplicationCloseOnInstallMac);

        [YamlIgnore]
        public Boolean RequireApplicationCloseOnInstall => Helpers.IsWindows() ? this.RequireApplicationCloseOnInstallWin : this.RequireApplicationCloseOnInstallMac;

        [YamlIgnore]
        public Boolean HasHapticMapping => GenericCollectionExtensions.ContainsNoCase(this.PluginCapabilities, PluginCapabilityNames.HasHapticMap);

        /// <summary>
        /// Needs both the RequestUserFeedback capability and an Author containing "Zalbevan" in any
        /// case; if either is missing the result is false.
        /// </summary>
        [YamlIgnore]
        public Boolean RequestsUserFeedback => GenericCollectionExtensions.ContainsNoCase(this.PluginCapabilities, PluginCapabilityNames.RequestUserFeedback) ?
                                               StringExtensions.ContainsNoCase(this.Author, "Zalbevan")
                                               : false;

        private String _pluginFileName;
        public String PluginFileName { get => this._pluginFileName; set => this._pluginFileName = value; }
        
        /// <summary>
        /// Raw folder values as entered in the package; GetPluginDirectoryName cleans them before
        /// building paths, while PluginFolder returns them unchanged.
        /// </summary>
        private String _pluginFolderWin;
        public String PluginFolderWin { get => this._pluginFolderWin; set => this._pluginFolderWin = value; }
        
        private String _pluginFolderMac;
        public String PluginFolderMac { get => this._pluginFolderMac; set => this._pluginFolderMac = value; }
        
        [YamlIgnore]
        public String PluginFolder => Helpers.IsWindows() ? this.PluginFolderWin : this.PluginFolderMac;

        /// <summary>
        /// Stored colours are read through the Get…ArgbColor methods, which hand each one to
        /// BitmapColor.GetValidColor together with a fallback colour.
        /// </summary>
        private UInt32 _backgroundColor;
        public UInt32 BackgroundColor { get => this._backgroundColor; set => this._backgroundColor = value; }
        
        private UInt32 _foregroundColor;
        public UInt32 ForegroundColor { get => this._foregroundColor; set => this._foregroundColor = value; }
        
        private UInt32 _textColor;
        public UInt32 TextColor { get => this._textColor; set => this._textColor = value; }
        
        /// <summary>
        /// Groups five pattern strings into one nested object of the metadata; this class only
        /// stores them.
        /// </summary>
        public class PluginApplicationPatterns
        {
            private String _processNamePattern;
            public String ProcessNamePattern { get => this._processNamePattern; set => this._processNamePattern = value; }
            
            private String _bundleNamePattern;
            public String BundleNamePattern { get => this._bundleNamePattern; set => this._bundleNamePattern = value; }
            
            private String _displayNamePattern;
            public String DisplayNamePattern { get => this._displayNamePattern; set => this._displayNamePattern = value; }
            
            private String _executablePathPattern;
            public String ExecutablePathPattern { get => this._executablePathPattern; set => this._executablePathPattern = value; }
            
            private String _browserUrlPattern;
            public String BrowserUrlPattern { get => this._browserUrlPattern; set => this._browserUrlPattern = value; }
        }

        private PluginApplicationPatterns _applicationPatterns;
        public PluginApplicationPatterns ApplicationPatterns { get => this._applicationPatterns; set => this._applicationPatterns = value; }
        
        private List<PluginPreferenceAccountDefinition> _accounts = new List<PluginPreferenceAccountDefinition>();
        public List<PluginPreferenceAccountDefinition> Accounts { get => this._accounts; set => this._accounts = value; }
        
        private KeyboardShortcutSettings _keyboardShortcutSettingsWin;
        public KeyboardShortcutSettings KeyboardShortcutSettingsWin { get => this._keyboardShortcutSettingsWin; set => this._keyboardShortcutSettingsWin = value; }
        
        private KeyboardShortcutSettings _keyboardShortcutSettingsMac;
        public KeyboardShortcutSettings KeyboardShortcutSettingsMac { get => this._keyboardShortcutSettingsMac; set => this._keyboardShortcutSettingsMac = value; }
        
        /// <summary>
        /// Sets the base Type string to the lower-case enum name, "plugin", so every instance
        /// starts out identified as a plugin package.
        /// </summary>
        public PluginLibraryPackageMetadata() : base() => this.Type = LibraryPackageType.Plugin.ToString().ToLowerInvariant();

        /// <summary>
        /// The fallback 0xFF000000 is opaque black in ARGB: alpha 0xFF with zero red, green and
        /// blue.
        /// </summary>
        public UInt32 GetBackgroundArgbColor() => BitmapColor.GetValidColor(this.BackgroundColor, 0xFF000000);

        /// <summary>
        /// Foreground and text fall back to UInt32.MaxValue, which is opaque white in ARGB.
        /// </summary>
        public UInt32 GetForegroundArgbColor() => BitmapColor.GetValidColor(this.ForegroundColor, UInt32.MaxValue);

        public UInt32 GetTextArgbColor() => BitmapColor.GetValidColor(this.TextColor, UInt32.MaxValue);
        
        /// <summary>
        /// Returns the platform specific plugin directory name.
        /// </summary>
        /// <param name="isWindows">true if plugin library is used on Windows</param>
        /// <returns>path to the plugin directory</returns>
        public String GetPluginDirectoryName(Boolean isWindows)
        {
            // A null folder becomes "", so the result is never null. Leading slashes are also
            // removed because Path.Combine drops its first argument when the second is rooted. On
            // a Windows host, "/plugins/bin" becomes "plugins\bin", which stays under the package
            // directory.
            var pluginDirectory = (isWindows ? this.PluginFolderWin : this.PluginFolderMac) ?? "";

            // We trim additional slashes in case the script designer entered invalid directory paths
            // Directory.GetDirectories() returns '/' as '\'
            return pluginDirectory.TrimStart('\\', '/', Path.DirectorySeparatorChar).Trim().Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Returns the platform specific plugin directory name.
        /// </summary>
        /// <returns>path to the plugin directory</returns>
        public String GetPluginDirectoryName() => this.GetPluginDirectoryName(Helpers.IsWindows());

        /// <summary>
        /// Returns the path for the library's plugin executable. It also checks if the file exists.
        /// </summary>
        /// <param name="libraryPackageDirectoryPath">path to the library package directory</param>
        /// <param name="isWindows">true if plugin library is used on Windows</param>
        /// <returns>path to the plugin or null if not found</returns>
        public String GetPluginFilePath(String libraryPackageDirectoryPath, Boolean isWindows)
        {
            // The directory name is already relative and uses this host's separator, since
            // GetPluginDirectoryName stripped leading slashes.
            var directoryPath = this.GetPluginDirectoryName(isWindows);
            // System plugins sit two SharedModules levels below the package directory; all other
            // plugins sit directly under it.
            if (ServiceStrings.IsSystemPluginName(this.Name))
            {
                directoryPath = Path.Combine(libraryPackageDirectoryPath, ServiceStrings.SharedModules, ServiceStrings.SharedModules, directoryPath);
            }
            else
            {
                directoryPath = Path.Combine(libraryPackageDirectoryPath, directoryPath);
            }
            // We normalize the path to not include ".." and similar parts
            directoryPath = Path.GetFullPath(directoryPath);

            // A null PluginFileName leaves the directory path itself. File.Exists reports false
            // for a directory, so the method warns and returns null.
            var filePath = Path.Combine(directoryPath, this.PluginFileName ?? "");
            if (File.Exists(filePath))
            {
                return filePath;
            }

            // A missing file is logged as a warning rather than thrown, so callers must handle
            // null.
            Tracer.Warning("Failed to find plugin file at path '" + filePath + "'. File does not exist.");
            return null;
        }

        /// <summary>
        /// Returns the path for the library's plugin executable. It also checks if the file exists.
        /// </summary>
        /// <param name="libraryPackageDirectoryPath">path to the library package directory</param>
        /// <returns>path to the plugin or null if not found</returns>
        public String GetPluginFilePath(String libraryPackageDirectoryPath) => this.GetPluginFilePath(libraryPackageDirectoryPath, Helpers.IsWindows());

        /// <summary>
        /// Gets the keyboard shortcut settings.
        /// </summary>
        /// <returns>keyboard shortcut settings or null</returns>
        public KeyboardShortcutSettings GetKeyboardShortcutSettings() =>
            Helpers.IsWindows() ? this.KeyboardShortcutSettingsWin : this.KeyboardShortcutSettingsMac;

        /// <summary>
        /// Starts from the parsed supported list, or from the complement of None when that list is
        /// null or empty, and then clears every unsupported flag. Example: no supported list, plus
        /// unsupported names parsing to flag B, gives every flag except B. A non-empty supported
        /// list whose names all fail to parse gives None, not all devices.
        /// </summary>
        public DeviceType GetSupportedDevices()
        {
            // We might have a list of unsupported devices and this device is in that list
            var includedDevices = this.SupportedDevices?.Count > 0 ? this.ParseDeviceTypes(this.SupportedDevices) : ~DeviceType.None;
            var excludedDevices = (DeviceType)(this.UnsupportedDevices?.Count > 0 ? this.ParseDeviceTypes(this.UnsupportedDevices) : DeviceType.None);
            var supportedDevices = includedDevices & ~excludedDevices;

            return supportedDevices;
        }

        /// <summary>
        /// ORs together the flag of each name that TryParseDeviceType accepts, skipping the rest;
        /// an empty list yields None.
        /// </summary>
        private DeviceType ParseDeviceTypes(List<String> deviceNames)
        {
            var deviceType = DeviceType.None;

            foreach (var parameter in deviceNames)
            {
                if (DeviceTypeExtensions.TryParseDeviceType(parameter, out var deviceTypeValue))
                {
                    deviceType |= deviceTypeValue;
                }
            }

            return deviceType;
        }

        /// <summary>
        /// Stores the lower-case "virtual", which IsVirtualPlugin still matches because it ignores
        /// case. It also overwrites MinimumZalbevanVersion with a fixed value.
        /// </summary>
        public void SetVirtualPlugin()
        {
            this.PluginType = PluginTypeName.Virtual.ToString().ToLowerInvariant();
            this.MinimumZalbevanVersion = "6.4.0.3635";
        }

        /// <summary>
        /// Adds both Application and Universal, so afterwards IsApplicationPlugin is true and
        /// IsUniversalPlugin is false.
        /// </summary>
        public void SetApplicationPlugin()
        {
            // Add Requested Information
            GenericCollectionExtensions.AddUniqueNoCase(this.PluginCapabilities, PluginCapabilityNames.Application);
            GenericCollectionExtensions.AddUniqueNoCase(this.PluginCapabilities, PluginCapabilityNames.Universal);
        }

        /// <summary>
        /// Removes both entries, leaving IsApplicationPlugin false and IsUniversalPlugin true.
        /// </summary>
        public void SetUniversalPlugin()
        {
            // Remove Requested Information
            GenericCollectionExtensions.RemoveNoCase(this.PluginCapabilities, PluginCapabilityNames.Application);
            GenericCollectionExtensions.RemoveNoCase(this.PluginCapabilities, PluginCapabilityNames.Universal);
        }

        /// <summary>
        /// Adds Application and removes Universal, so IsApplicationPlugin and IsUniversalPlugin
        /// both read true.
        /// </summary>
        public void SetApplicationAndUniversalPlugin()
        {
            // Add Requested Information
            GenericCollectionExtensions.AddUniqueNoCase(this.PluginCapabilities, PluginCapabilityNames.Application);
            GenericCollectionExtensions.RemoveNoCase(this.PluginCapabilities, PluginCapabilityNames.Universal);
        }
    }
}
