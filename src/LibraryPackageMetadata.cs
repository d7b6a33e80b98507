/*
 * Holds the descriptive fields of a library package as read from or written to a YAML metadata
 * file, and validates them on load. The TryReadFrom methods for files, directories and package
 * archives each locate the YAML text and pass it to TryReadFromString. That method deserializes
 * the text, rejects missing or invalid required fields, and clears URLs that fail the HTTP check.
 * Reading from a file also records its path and fills in missing icon names from PNG files beside
 * it. Capabilities carry the operating system restriction, which the Set methods change and
 * IsOperatingSystemSupported queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

#nullable enable

namespace Zalbevan
{
    [Serializable]
    public class LibraryPackageMetadata
    {
        private String _type;             // required
        private String _name;             // required
        private String _displayName;      // required
        private String _version;          // required
        private String _description;
        private String _author;
        private String _copyright;
        private String _license;
        private String _licenseUrl;
        private String _homePageUrl;
        private String _supportPageUrl;
        private String _moreContentUrl;
        private String _icon16x16;
        private String _icon32x32;
        private String _icon48x48;
        private String _icon256x256;
        private String _minimumZalbevanVersion;  // optional
        /// <summary>
        /// Initialized to an empty list so a new instance can use the capability checks and setters
        /// without a list being assigned first.
        /// </summary>
        private List<String> _capabilities = new();        // optional
        /// <summary>
        /// Path of the metadata file this instance was loaded from, set by TryReadFromFile once
        /// validation succeeds.
        /// </summary>
        private String _filePath;

        public String Type { get => this._type; set => this._type = value; }
        public String Name { get => this._name; set => this._name = value; }
        public String DisplayName { get => this._displayName; set => this._displayName = value; }
        public String Version { get => this._version; set => this._version = value; }
        public String Description { get => this._description; set => this._description = value; }
        public String Author { get => this._author; set => this._author = value; }
        public String Copyright { get => this._copyright; set => this._copyright = value; }
        public String License { get => this._license; set => this._license = value; }
        public String LicenseUrl { get => this._licenseUrl; set => this._licenseUrl = value; }
        public String HomePageUrl { get => this._homePageUrl; set => this._homePageUrl = value; }
        public String SupportPageUrl { get => this._supportPageUrl; set => this._supportPageUrl = value; }
        public String MoreContentUrl { get => this._moreContentUrl; set => this._moreContentUrl = value; }
        public String Icon16x16 { get => this._icon16x16; set => this._icon16x16 = value; }
        public String Icon32x32 { get => this._icon32x32; set => this._icon32x32 = value; }
        public String Icon48x48 { get => this._icon48x48; set => this._icon48x48 = value; }
        public String Icon256x256 { get => this._icon256x256; set => this._icon256x256 = value; }
        public String MinimumZalbevanVersion { get => this._minimumZalbevanVersion; set => this._minimumZalbevanVersion = value; }
        public List<String> Capabilities { get => this._capabilities; set => this._capabilities = value; }
        internal String FilePath { get => this._filePath; set => this._filePath = value; }

        // Optional, default is Windows+Mac
        [YamlDotNet.Serialization.YamlIgnore]
        public Boolean IsWindowsOnly => this.Capabilities.ContainsNoCase(LibraryPackageCapabilityNames.WindowsOnly);
        /// <summary>
        /// Derived from Capabilities, so it is excluded from YAML like IsWindowsOnly.
        /// </summary>
        [YamlDotNet.Serialization.YamlIgnore]
        public Boolean IsMacOnly => this.Capabilities.ContainsNoCase(LibraryPackageCapabilityNames.MacOnly);
        /// <summary>
        /// Each OS setter adds its own flag once, ignoring case, and removes the opposite flag, so
        /// the two flags cannot coexist through these methods.
        /// </summary>
        public void SetWindowsOnly()
        {
            this.Capabilities.AddUniqueNoCase(LibraryPackageCapabilityNames.WindowsOnly);
            this.Capabilities.RemoveNoCase(LibraryPackageCapabilityNames.MacOnly);
        }
        public void SetMacOnly()
        {
            this.Capabilities.AddUniqueNoCase(LibraryPackageCapabilityNames.MacOnly);
            this.Capabilities.RemoveNoCase(LibraryPackageCapabilityNames.WindowsOnly);
        }
        /// <summary>
        /// Removing both flags restores the default of running on both Windows and Mac.
        /// </summary>
        public void SetWindowsAndMac()
        {
            this.Capabilities.RemoveNoCase(LibraryPackageCapabilityNames.WindowsOnly);
            this.Capabilities.RemoveNoCase(LibraryPackageCapabilityNames.MacOnly);
        }
        /// <summary>
        /// On Windows only a MacOnly flag rejects the package, and on any other system only
        /// WindowsOnly does, so a package with neither flag is accepted everywhere.
        /// </summary>
        public Boolean IsOperatingSystemSupported() => Helpers.IsWindows() ? this.IsMacOnly == false : this.IsWindowsOnly == false;

        public static readonly String MetadataFileName = "metadata.yaml";
        /// <summary>
        /// Allows only ASCII letters, digits and underscores, so a name such as "My_Dial2" passes
        /// while spaces, dots or dashes fail.
        /// </summary>
        public static readonly String LibraryPackageNameRegexPattern = @"^[a-zA-Z0-9_]+$";
        public static readonly String MetadataDirectoryName = "metadata";
        public static readonly String PluginIconFileName = "icon256x256.png";
        
        public static Boolean TryReadFromString<T>(String metadataYamlString, out T metadata) where T : LibraryPackageMetadata
        {
            // Keeps a URL only when it passes the HTTP URL check; otherwise the field becomes null
            // rather than failing the whole read.
            String VerifyUrl(String url) => url.IsValidHttpUrl() ? url : null;
            if (!YamlHelpers.TryDeserialize(metadataYamlString, out metadata))
            {
                Tracer.Error("Failed to deserialize metadata string, terminating.");
                return false;
            }
            // Check if required properties are set
            if (String.IsNullOrEmpty(metadata.Type) || String.IsNullOrEmpty(metadata.Name) ||
                String.IsNullOrEmpty(metadata.DisplayName) || String.IsNullOrEmpty(metadata.Version))
            {
                Tracer.Error("All required properties are not set, terminating.");
                // Returning false here and in the checks below leaves metadata holding the
                // rejected object, so callers must go by the return value.
                return false;
            }
            // Check if Name is a safe filename
            if (!metadata.Name.IsSafeFileName())
            {
                // Only the safe-file-name test applies here; the stricter pattern in VerifyName is
                // not checked when reading.
                Tracer.Error($"Invalid metadata Package Name: '{metadata.Name}'.");
                return false;
            }
            // Check package type
            if (metadata.GetPackageType() == LibraryPackageType.Unsupported)
            {
                Tracer.Error($"Package '{metadata.Name}': Type '{metadata.Type}' is not supported.");
                return false;
            }
            // Check version
            if (System.Version.TryParse(metadata.Version, out _) == false)
            {
                Tracer.Error($"Package '{metadata.Name}': Version '{metadata.Version}' is not a valid version number.");
                return false;
            }
            // Check and fix URLs
            metadata.LicenseUrl = VerifyUrl(metadata.LicenseUrl);
            // These run only after every required check passes, so a rejected read leaves the URLs
            // as deserialized.
            metadata.HomePageUrl = VerifyUrl(metadata.HomePageUrl);
            metadata.MoreContentUrl = VerifyUrl(metadata.MoreContentUrl);
            metadata.SupportPageUrl = VerifyUrl(metadata.SupportPageUrl);
            return true;
        }

        /// <summary>
        /// Stricter than the read-time check: the name must be a safe file name, match the
        /// letters-digits-underscore pattern, and not end with the package file extension, compared
        /// without regard to case.
        /// </summary>
        public static Boolean VerifyName(String name)
        {
            if (name.IsSafeFileName() == false)
            {
                return false;
            }
            if (Regex.IsMatch(name, LibraryPackageMetadata.LibraryPackageNameRegexPattern) == false)
            {
                return false;
            }
            if (name.EndsWithNoCase(ZalbevanPackage.FileExtension))
            {
                return false;
            }
            return true;
        }

        public Boolean VerifyName() => LibraryPackageMetadata.VerifyName(this.Name);

        public static Boolean TryReadFromFile(String metadataFilePath, out LibraryPackageMetadata metadata) =>
            LibraryPackageMetadata.TryReadFromFile<LibraryPackageMetadata>(metadataFilePath, out metadata);
        
        public static Boolean TryReadFromFile<T>(String metadataFilePath, out T metadata) where T : LibraryPackageMetadata
        {
            // Cleared first so the missing-file and unreadable-file failures hand back null.
            metadata = null;
            if (File.Exists(metadataFilePath) == false)
            {
                Tracer.Warning($"Metadata file does not exist: '{metadataFilePath}'.");
                return false;
            }
            if (IoHelpers.ReadTextFile(metadataFilePath) is not { } metadataString)
            {
                Tracer.Warning($"Failed to read metadata file: '{metadataFilePath}'.");
                return false;
            }
            // Read and parse file contents
            if (LibraryPackageMetadata.TryReadFromString<T>(metadataString, out metadata) == false)
            {
                return false;
            }
            // FilePath is recorded only for file reads; metadata read from a string or a package
            // archive leaves it unset.
            metadata.FilePath = metadataFilePath;
            // If not available in metadata, check directory for default icons
            String packageDirectory = Path.GetDirectoryName(metadataFilePath);
            // An icon named in the YAML wins, even an empty string. Otherwise the plain file name,
            // e.g. icon16x16.png, is used if that file exists in the metadata file's folder; if
            // not, the field stays null.
            metadata.Icon16x16 = metadata.Icon16x16 ?? LibraryPackageMetadata.GetIconFileName(packageDirectory, 16);
            metadata.Icon32x32 = metadata.Icon32x32 ?? LibraryPackageMetadata.GetIconFileName(packageDirectory, 32);
            metadata.Icon48x48 = metadata.Icon48x48 ?? LibraryPackageMetadata.GetIconFileName(packageDirectory, 48);
            metadata.Icon256x256 = metadata.Icon256x256 ?? LibraryPackageMetadata.GetIconFileName(packageDirectory, 256);
            return true;
        }

        /// <summary>
        /// Returns the bare file name, not the full path, so the value stays relative to the
        /// metadata file's folder; for size 48 it checks icon48x48.png.
        /// </summary>
        private static String GetIconFileName(String packageDirectoryPath, Int32 iconSize)
        {
            String iconFileName = $"icon{iconSize}x{iconSize}.png";
            if (File.Exists(Path.Combine(packageDirectoryPath, iconFileName)))
            {
                return iconFileName;
            }
            return null;
        }

        public static Boolean TryReadFromDirectory(String packageDirectoryPath, out LibraryPackageMetadata metadata) =>
            LibraryPackageMetadata.TryReadFromDirectory<LibraryPackageMetadata>(packageDirectoryPath, out metadata);
        
        public static Boolean TryReadFromDirectory<T>(String packageDirectoryPath, out T metadata) where T : LibraryPackageMetadata
        {
            // The current layout keeps metadata.yaml in a metadata subfolder; the package root is
            // tried only when that file is missing.
            String metadataFilePath = LibraryPackageMetadata.GetMetadataFilePath(packageDirectoryPath);
            if (File.Exists(metadataFilePath) == false)
            {
                Tracer.Warning($"✘ Metadata file does not exist: '{metadataFilePath}', trying legacy location.");
                // Fallback to legacy file location
                metadataFilePath = Path.Combine(packageDirectoryPath, LibraryPackageMetadata.MetadataFileName);
                if (File.Exists(metadataFilePath) == false)
                {
                    Tracer.Warning($"✘ Metadata file does not exist: '{metadataFilePath}'.");
                    metadata = null;
                    return false;
                }
            }
            return LibraryPackageMetadata.TryReadFromFile<T>(metadataFilePath, out metadata);
        }

        public static Boolean TryReadFromPackage(String packageFilePath, out LibraryPackageMetadata metadata) =>
            LibraryPackageMetadata.TryReadFromPackage<LibraryPackageMetadata>(packageFilePath, out metadata);
        
        public static Boolean TryReadFromPackage<T>(String packageFilePath, out T metadata) where T : LibraryPackageMetadata
        {
            // The archive is searched for the metadata subfolder entry first and the root entry
            // second, mirroring TryReadFromDirectory. Neither FilePath nor default icons are set
            // on this path.
            String metadataYaml = ZipHelpers.ExtractTextFile(packageFilePath, Path.Combine(LibraryPackageMetadata.MetadataDirectoryName, LibraryPackageMetadata.MetadataFileName));
            if (metadataYaml is null)
            {
                // Fallback to legacy file location
                metadataYaml = ZipHelpers.ExtractTextFile(packageFilePath, LibraryPackageMetadata.MetadataFileName);
            }
            if (metadataYaml is null)
            {
                Tracer.Warning("Package does not contain Metadata.");
                metadata = null;
                return false;
            }
            return LibraryPackageMetadata.TryReadFromString<T>(metadataYaml, out metadata);
        }

        public static Boolean WriteToFile<T>(T metadata, String metadataFilePath) where T : LibraryPackageMetadata
        {
            // Nothing is written when serialization fails, so an existing file is left as it was.
            if (YamlHelpers.TrySerialize(metadata, out String metadataYaml) == false)
            {
                Tracer.Error("Failed to serialize Metadata.");
                return false;
            }
            return IoHelpers.WriteTextFile(metadataFilePath, metadataYaml);
        }
        
        public static Boolean WriteToDirectory<T>(T metadata, String packageDirectoryPath) where T : LibraryPackageMetadata
        {
            // Always writes to the metadata subfolder, never to the legacy root location that the
            // readers still accept.
            String metadataFilePath = LibraryPackageMetadata.GetMetadataFilePath(packageDirectoryPath);
            return LibraryPackageMetadata.WriteToFile(metadata, metadataFilePath);
        }

        /// <summary>
        /// Any type beginning with "plugin", in any case, counts as a plugin, e.g. "Plugin" or
        /// "pluginX".
        /// </summary>
        public Boolean IsPlugin() => this.Type.StartsWithNoCase("plugin");
        
        /// <summary>
        /// A missing or unparsable minimum version means any running version is supported. With
        /// "6.1" and a running 6.0, minimumVersion becomes 6.1 and the result is false.
        /// </summary>
        public Boolean SupportsRunningVersion(Version runningVersion, out Version minimumVersion) => System.Version.TryParse(this.MinimumZalbevanVersion, out minimumVersion) == false || minimumVersion <= runningVersion;

        private static String GetMetadataFilePath(String packageDirectoryPath) => Path.Combine(packageDirectoryPath, LibraryPackageMetadata.MetadataDirectoryName, LibraryPackageMetadata.MetadataFileName);
    }
}
