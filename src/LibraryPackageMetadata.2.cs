/*
 * Works out where library packages live on disk and reads and writes their YAML metadata.
 * LibraryPackageHelpers maps a package type to its root directory and package file extension,
 * while LibraryPackageMetadata holds the fields stored in LibraryPackage.yaml. Reads from a file,
 * a package directory or a zip package all funnel into TryReadFromString, which rejects missing
 * required fields, bad names and bad versions, and sets invalid URLs to null. Reads from disk also
 * record FilePath and fill unset icon names from icon files beside the metadata file. Writes
 * serialize back into the .ZalbevanPackage subdirectory of the package directory.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    using YamlDotNet.Serialization;

    public static class LibraryPackageHelpers
    {
        /// <summary>
        /// Matches the "Media" literal that GetRootDirectoryPath combines with the data directory.
        /// </summary>
        public const String DirectoryName = "Media";

        public static String GetRootDirectoryPath()
        {
            return Path.Combine(Helpers.GetZalbevanDataDirectory(), "Media");
        }

        /// <summary>
        /// Animations and icons share the Media subtree, but plugins sit directly under the data
        /// directory. Any other type, BrandIcon included, is traced and gives null, so callers must
        /// handle a null root.
        /// </summary>
        public static String GetRootDirectoryPath(LibraryPackageType libraryPackageType)
        {
            switch (libraryPackageType)
            {
                case LibraryPackageType.Animation:
                    return Path.Combine(GetRootDirectoryPath(), "Animations");

                case LibraryPackageType.Icon:
                    return Path.Combine(GetRootDirectoryPath(), "Icons");

                case LibraryPackageType.Plugin:
                    return Path.Combine(Helpers.GetZalbevanDataDirectory(), "Plugins");

                default:
                    Tracer.Trace($"{nameof(LibraryPackageHelpers)}.{nameof(GetRootDirectoryPath)}(): Unexpected libraryPackageType: {libraryPackageType}");
                    return null;
            }
        }

        /// <summary>
        /// Returns null whenever the type has no root directory, rather than combining a null path.
        /// </summary>
        public static String GetPackageDirectoryPath(LibraryPackageType libraryPackageType, String libraryPackageName)
        {
            var rootDirectoryPath = GetRootDirectoryPath(libraryPackageType);
            return rootDirectoryPath != null ? Path.Combine(rootDirectoryPath, libraryPackageName) : null;
        }

        /// <summary>
        /// Falls back to default(LibraryPackageType) when parsing fails. The failure is already
        /// logged as a warning by TryGetLibraryPackageType, so callers cannot tell a bad string
        /// from the default value.
        /// </summary>
        public static LibraryPackageType GetLibraryPackageType(String libraryPackageTypeString)
        {
            if (!TryGetLibraryPackageType(libraryPackageTypeString, out var libraryPackageType))
            {
                // This should never happen.
                return default(LibraryPackageType);
            }

            return libraryPackageType;
        }

        /// <summary>
        /// Parsing ignores case, so "plugin" and "PLUGIN" both give LibraryPackageType.Plugin.
        /// </summary>
        public static Boolean TryGetLibraryPackageType(String libraryPackageTypeString, out LibraryPackageType libraryPackageType)
        {
            if (Enum.TryParse(libraryPackageTypeString, true, out libraryPackageType))
            {
                return true;
            }

            Tracer.Warning($"{nameof(LibraryPackage)}.{nameof(TryGetLibraryPackageType)}(): Parsing {nameof(libraryPackageTypeString)}='{libraryPackageTypeString}' failed.");
            return false;
        }

        /// <summary>
        /// Null means the type has no known package file extension.
        /// </summary>
        public static String GetLibraryPackageFileExtension(LibraryPackageType libraryPackageType)
        {
            if (!TryGetLibraryPackageFileExtension(libraryPackageType, out var fileExtension))
            {
                return null;
            }

            return fileExtension;
        }

        public static Boolean TryGetLibraryPackageFileExtension(LibraryPackageType libraryPackageType, out String fileExtension)
        {
            switch (libraryPackageType)
            {
                case LibraryPackageType.Plugin:
                    fileExtension = LibraryPackageFile.FileExtension;
                    return true;

                case LibraryPackageType.Animation:
                    fileExtension = LibraryPackageFile.FileExtensionAnimation;
                    return true;

                case LibraryPackageType.Icon:
                    fileExtension = LibraryPackageFile.FileExtensionIcon;
                    return true;

                // BrandIcon is handled in the default branch rather than as its own case, so any
                // type not matched here still ends with a null extension and false.
                default:
                    if (libraryPackageType == LibraryPackageType.BrandIcon)
                    {
                        fileExtension = LibraryPackageFile.FileExtensionBrandIcon;
                        return true;
                    }

                    fileExtension = null;
                    return false;
            }
        }
    }

    /// <summary>
    /// Serialized to and from YAML. The two Is*Only properties are marked YamlIgnore, so only the
    /// capabilities list itself carries the OS restriction into the file.
    /// </summary>
    [Serializable]
    public class LibraryPackageMetadata
    {
        /// <summary>
        /// These read-only statics are assigned in the static constructor below. The path helpers
        /// in both files build on MetadataDirectoryName and MetadataFileName.
        /// </summary>
        public static readonly String MetadataFileName;
        public static readonly String LibraryPackageNameRegexPattern;
        public static readonly String MetadataDirectoryName;
        public static readonly String PluginIconFileName;

        /// <summary>
        /// Starts as an empty list, so the capability checks and setters work on metadata that
        /// never had a Capabilities entry.
        /// </summary>
        private List<String> capabilities = new List<String>();
        private String type;
        private String name;
        private String displayName;
        private String version;
        private String description;
        private String author;
        private String copyright;
        private String license;
        private String licenseUrl;
        private String homePageUrl;
        private String supportPageUrl;
        private String moreContentUrl;
        private String icon16x16;
        private String icon32x32;
        private String icon48x48;
        private String icon256x256;
        private String minimumZalbevanVersion;

        [YamlIgnore]
        public Boolean IsWindowsOnly => Capabilities.ContainsNoCase(LibraryPackageCapabilityNames.WindowsOnlyPlugin);

        [YamlIgnore]
        public Boolean IsMacOnly => Capabilities.ContainsNoCase(LibraryPackageCapabilityNames.MacOnlyPlugin);

        public String Type
        {
            get => this.type;
            set => this.type = value;
        }

        public String Name
        {
            get => this.name;
            set => this.name = value;
        }

        public String DisplayName
        {
            get => this.displayName;
            set => this.displayName = value;
        }

        public String Version
        {
            get => this.version;
            set => this.version = value;
        }

        public String Description
        {
            get => this.description;
            set => this.description = value;
        }

        public String Author
        {
            get => this.author;
            set => this.author = value;
        }

        public String Copyright
        {
            get => this.copyright;
            set => this.copyright = value;
        }

        public String License
        {
            get => this.license;
            set => this.license = value;
        }

        public String LicenseUrl
        {
            get => this.licenseUrl;
            set => this.licenseUrl = value;
        }

        public String HomePageUrl
        {
            get => this.homePageUrl;
            set => this.homePageUrl = value;
        }

        public String SupportPageUrl
        {
            get => this.supportPageUrl;
            set => this.supportPageUrl = value;
        }

        public String MoreContentUrl
        {
            get => this.moreContentUrl;
            set => this.moreContentUrl = value;
        }

        public String Icon16x16
        {
            get => this.icon16x16;
            set => this.icon16x16 = value;
        }

        public String Icon32x32
        {
            get => this.icon32x32;
            set => this.icon32x32 = value;
        }

        public String Icon48x48
        {
            get => this.icon48x48;
            set => this.icon48x48 = value;
        }

        public String Icon256x256
        {
            get => this.icon256x256;
            set => this.icon256x256 = value;
        }

        public String MinimumZalbevanVersion
        {
            get => this.minimumZalbevanVersion;
            set => this.minimumZalbevanVersion = value;
        }

        public List<String> Capabilities
        {
            get => this.capabilities;
            set => this.capabilities = value;
        }

        /// <summary>
        /// Set only by TryReadFromFile. Metadata read from a string or a zip package keeps it null,
        /// which makes GetPackageDirectoryPath fall back to the target directory.
        /// </summary>
        internal String FilePath { get; set; }

        /// <summary>
        /// Adding one OS restriction removes the other, so these setters never leave both
        /// Windows-only and Mac-only in the list.
        /// </summary>
        public void SetWindowsOnly()
        {
            Capabilities.AddUniqueNoCase(LibraryPackageCapabilityNames.WindowsOnlyPlugin);
            Capabilities.RemoveNoCase(LibraryPackageCapabilityNames.MacOnlyPlugin);
        }

        public void SetMacOnly()
        {
            Capabilities.AddUniqueNoCase(LibraryPackageCapabilityNames.MacOnlyPlugin);
            Capabilities.RemoveNoCase(LibraryPackageCapabilityNames.WindowsOnlyPlugin);
        }

        /// <summary>
        /// Removing both restrictions is how "supported everywhere" is expressed; there is no
        /// separate capability for it.
        /// </summary>
        public void SetWindowsAndMac()
        {
            Capabilities.RemoveNoCase(LibraryPackageCapabilityNames.WindowsOnlyPlugin);
            Capabilities.RemoveNoCase(LibraryPackageCapabilityNames.MacOnlyPlugin);
        }

        /// <summary>
        /// Looks only at the Windows-only capability, not at the Mac-only one or the running
        /// platform.
        /// </summary>
        public Boolean IsOperatingSystemSupported()
        {
            return this.IsWindowsOnly == false;
        }

        static LibraryPackageMetadata()
        {
            MetadataFileName = "LibraryPackage.yaml";
            MetadataDirectoryName = ".ZalbevanPackage";
            // A valid name is at least two dot-separated segments, each starting with a letter and
            // followed by letters or digits. "Acme.Clock" matches, while "Clock" (no dot) and
            // "Acme.1Clock" (digit first) do not.
            LibraryPackageNameRegexPattern = @"^[a-zA-Z][a-zA-Z0-9]*(\.[a-zA-Z][a-zA-Z0-9]*)+$";
            PluginIconFileName = "icon.png";
        }

        /// <summary>
        /// Validation runs in a fixed order: YAML parse, required fields, name rule for the type,
        /// then version. Only after all of these pass are URLs cleaned. The metadata object is
        /// still returned through the out parameter on validation failures.
        /// </summary>
        public static Boolean TryReadFromString<T>(String metadataYamlString, out T metadata) where T : LibraryPackageMetadata
        {
            if (!YamlHelpers.TryDeserialize(metadataYamlString, out metadata))
            {
                Tracer.Error($"{nameof(LibraryPackageMetadata)}.{nameof(TryReadFromString)}(): Parsing {nameof(metadataYamlString)} failed.");
                return false;
            }

            // Type must be present before GetPackageType below, because the type decides which
            // name rule applies.
            if (String.IsNullOrEmpty(metadata.Type)
                || String.IsNullOrEmpty(metadata.Name)
                || String.IsNullOrEmpty(metadata.DisplayName)
                || String.IsNullOrEmpty(metadata.Version))
            {
                Tracer.Error($"{nameof(LibraryPackageMetadata)}.{nameof(TryReadFromString)}(): Required metadata properties are missing.");
                return false;
            }

            // A Type string that fails to parse becomes the enum default here, and is then
            // validated as that type.
            var packageType = metadata.GetPackageType();

            // Plugins need the dotted name pattern; every other type only needs a name usable as
            // one directory, because GetTargetPackageDirectoryPath combines it straight onto the
            // root path.
            if (packageType == LibraryPackageType.Plugin)
            {
                if (!VerifyName(metadata.Name))
                {
                    Tracer.Error($"{nameof(LibraryPackageMetadata)}.{nameof(TryReadFromString)}(): " +
                                 $"Invalid {nameof(metadata.Name)}='{metadata.Name}'. " +
                                 $"{nameof(LibraryPackageType)}='{metadata.Type}' requires a valid plugin name with GUID suffix.");
                    return false;
                }
            }
            else if (!IsSingleDirectoryName(metadata.Name))
            {
                Tracer.Error($"{nameof(LibraryPackageMetadata)}.{nameof(TryReadFromString)}(): " +
                             $"Invalid {nameof(metadata.Name)}='{metadata.Name}'. " +
                             $"{nameof(metadata.Name)} must be a single directory name.");
                return false;
            }

            if (!System.Version.TryParse(metadata.Version, out _))
            {
                Tracer.Error($"{nameof(LibraryPackageMetadata)}.{nameof(TryReadFromString)}(): " +
                             $"Invalid {nameof(metadata.Version)}='{metadata.Version}' " +
                             $"for {nameof(metadata.Name)}='{metadata.Name}'. " +
                             $"{nameof(metadata.Version)} must be in format major.minor.");
                return false;
            }

            // Returns the URL unchanged when NetworkHelpers accepts it as an HTTP URL, otherwise
            // null. A bad URL therefore clears the field instead of failing the whole read.
            static String VerifyUrl(String url)
            {
                if (!NetworkHelpers.IsValidHttpUrl(url))
                {
                    return null;
                }

                return url;
            }

            // LicenseUrl is checked for every type; the other URL fields are checked only for the
            // types that use them.
            metadata.LicenseUrl = VerifyUrl(metadata.LicenseUrl);

            switch (packageType)
            {
                case LibraryPackageType.Plugin:
                    metadata.HomePageUrl = VerifyUrl(metadata.HomePageUrl);
                    metadata.SupportPageUrl = VerifyUrl(metadata.SupportPageUrl);
                    break;

                case LibraryPackageType.Animation:
                case LibraryPackageType.Icon:
                    metadata.MoreContentUrl = VerifyUrl(metadata.MoreContentUrl);
                    break;

                // Brand icons keep their HomePageUrl, SupportPageUrl and MoreContentUrl exactly as
                // read. The same holds for any type with no case here.
                case LibraryPackageType.BrandIcon:
                    break;
            }

            return true;
        }

        /// <summary>
        /// A name passes only if it is non-empty, matches the dotted pattern, and does not end in
        /// ".LibraryPackage". For example, "Acme.LibraryPackage" matches the pattern but is still
        /// rejected.
        /// </summary>
        public static Boolean VerifyName(String name)
        {
            return String.IsNullOrEmpty(name) == false
                       && Regex.IsMatch(name, LibraryPackageNameRegexPattern, RegexOptions.Compiled)
                       && !name.EndsWithNoCase(".LibraryPackage");
        }

        public Boolean VerifyName()
        {
            return VerifyName(this.Name);
        }

        /// <summary>
        /// Trimming trailing dots and spaces first rejects names such as "..." or " . ", which trim
        /// to nothing. Separators and rooted paths are rejected so the name cannot climb out of, or
        /// reach past, the root directory.
        /// </summary>
        private static Boolean IsSingleDirectoryName(String name)
        {
            return name.TrimEnd('.', ' ').Length > 0
                   && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                   && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0
                   && !Path.IsPathRooted(name);
        }

        public static Boolean TryReadFromFile(String metadataFilePath, out LibraryPackageMetadata metadata)
        {
            return TryReadFromFile<LibraryPackageMetadata>(metadataFilePath, out metadata);
        }

        /// <summary>
        /// Reads the whole file, runs the string validation, then adds disk-only details. FilePath
        /// is set only after validation passes, and a failed read leaves the out value as whatever
        /// TryReadFromString produced.
        /// </summary>
        public static Boolean TryReadFromFile<T>(String metadataFilePath, out T metadata) where T : LibraryPackageMetadata
        {
            metadata = null;

            if (!File.Exists(metadataFilePath))
            {
                Tracer.Warning($"{nameof(LibraryPackageMetadata)}.{nameof(TryReadFromFile)}(): {nameof(metadataFilePath)}=" + $"'{metadataFilePath}'" + " is missing.");
                return false;
            }

            var metadataFileContent = IoHelpers.ReadTextFile(metadataFilePath);

            // A null result from IoHelpers.ReadTextFile is treated as empty content and ends the
            // read.
            if (metadataFileContent == null)
            {
                Tracer.Warning($"{nameof(LibraryPackageMetadata)}.{nameof(TryReadFromFile)}(): {nameof(metadataFilePath)}=" + $"'{metadataFilePath}'" + " contents is empty.");
                return false;
            }

            if (!TryReadFromString(metadataFileContent, out metadata))
            {
                return false;
            }

            metadata.FilePath = metadataFilePath;

            // Icon lookup is relative to the metadata file's own directory. For the current layout
            // that is .ZalbevanPackage; for the legacy layout it is the package directory itself.
            var metadataDirectoryPath = Path.GetDirectoryName(metadataFilePath);

            // Icon names written in the YAML win; a name is probed on disk only when the field is
            // null. For example, a missing Icon32x32 becomes "icon_32x32.png" if that file exists
            // beside the metadata, and stays null otherwise.
            metadata.Icon16x16 = metadata.Icon16x16 ?? GetIconFileName(metadataDirectoryPath, 16);
            metadata.Icon32x32 = metadata.Icon32x32 ?? GetIconFileName(metadataDirectoryPath, 32);
            metadata.Icon48x48 = metadata.Icon48x48 ?? GetIconFileName(metadataDirectoryPath, 48);
            metadata.Icon256x256 = metadata.Icon256x256 ?? GetIconFileName(metadataDirectoryPath, 256);

            return true;
        }

        /// <summary>
        /// Returns only the file name, not the full path, so stored icon values stay relative to
        /// the metadata directory.
        /// </summary>
        private static String GetIconFileName(String directoryPath, Int32 size)
        {
            var fileName = $"icon_{size}x{size}.png";

            if (!File.Exists(Path.Combine(directoryPath, fileName)))
            {
                return null;
            }

            return fileName;
        }

        public static Boolean TryReadFromDirectory(String packageDirectoryPath, out LibraryPackageMetadata metadata)
        {
            return TryReadFromDirectory<LibraryPackageMetadata>(packageDirectoryPath, out metadata);
        }

        /// <summary>
        /// Tries &lt;package&gt;/.ZalbevanPackage/LibraryPackage.yaml first, then the legacy
        /// &lt;package&gt;/LibraryPackage.yaml, and reads whichever exists first.
        /// </summary>
        public static Boolean TryReadFromDirectory<T>(String packageDirectoryPath, out T metadata) where T : LibraryPackageMetadata
        {
            var metadataFilePath = GetMetadataFilePath(packageDirectoryPath);

            if (!File.Exists(metadataFilePath))
            {
                Tracer.Warning($"{nameof(LibraryPackageMetadata)}.{nameof(TryReadFromDirectory)}(): {nameof(metadataFilePath)} is missing.");

                // Try reading metadata from legacy location
                metadataFilePath = Path.Combine(packageDirectoryPath, MetadataFileName);

                if (!File.Exists(metadataFilePath))
                {
                    Tracer.Warning($"{nameof(LibraryPackageMetadata)}.{nameof(TryReadFromDirectory)}(): {nameof(metadataFilePath)} is missing.");
                    metadata = null;
                    return false;
                }
            }

            return TryReadFromFile(metadataFilePath, out metadata);
        }

        public static Boolean TryReadFromPackage(String packageFilePath, out LibraryPackageMetadata metadata)
        {
            return TryReadFromPackage<LibraryPackageMetadata>(packageFilePath, out metadata);
        }

        /// <summary>
        /// Looks for the metadata entry inside the zip under .ZalbevanPackage first, then at the
        /// archive root. No icon probing is done and FilePath stays unset, because nothing has been
        /// extracted to disk.
        /// </summary>
        public static Boolean TryReadFromPackage<T>(String packageFilePath, out T metadata) where T : LibraryPackageMetadata
        {
            metadata = null;

            var metadataFileContent = ZipHelpers.ExtractTextFile(packageFilePath, Path.Combine(MetadataDirectoryName, MetadataFileName));

            if (metadataFileContent == null)
            {
                // Legacy metadata file name
                metadataFileContent = ZipHelpers.ExtractTextFile(packageFilePath, MetadataFileName);
            }

            if (metadataFileContent == null)
            {
                Tracer.Warning($"{nameof(LibraryPackageMetadata)}.{nameof(TryReadFromPackage)}(): {nameof(metadataFileContent)} is missing.");
                return false;
            }

            if (!TryReadFromString(metadataFileContent, out metadata))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Overwrites whatever is at metadataFilePath with the serialized YAML. The result reflects
        /// both serialization and the file write.
        /// </summary>
        public static Boolean WriteToFile<T>(T metadata, String metadataFilePath) where T : LibraryPackageMetadata
        {
            if (!YamlHelpers.TrySerialize(metadata, out var metadataFileContent))
            {
                Tracer.Error($"{nameof(LibraryPackageMetadata)}.{nameof(WriteToFile)}(): Serializing {nameof(LibraryPackageMetadata)} failed.");
                return false;
            }

            return IoHelpers.WriteTextFile(metadataFilePath, metadataFileContent);
        }

        /// <summary>
        /// Always writes to the current .ZalbevanPackage location, even if the package was read
        /// from the legacy root file.
        /// </summary>
        public static Boolean WriteToDirectory<T>(T metadata, String packageDirectoryPath) where T : LibraryPackageMetadata
        {
            var metadataFilePath = GetMetadataFilePath(packageDirectoryPath);
            return WriteToFile(metadata, metadataFilePath);
        }

        /// <summary>
        /// Checks the raw Type string for a case-insensitive "SDKPlugin." prefix, independently of
        /// the enum parsing used by GetPackageType.
        /// </summary>
        public Boolean IsPlugin()
        {
            return this.Type.StartsWithNoCase("SDKPlugin.");
        }

        private static String GetMetadataFilePath(String packageDirectoryPath)
        {
            return Path.Combine(packageDirectoryPath, MetadataDirectoryName, MetadataFileName);
        }
    }
}
