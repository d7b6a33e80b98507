/*
 * Derives package type, version and file-system locations from LibraryPackageMetadata. The package
 * type comes from the Type string and selects the root directory. The package directory is taken
 * from the metadata file's location when that file exists, and from the root plus Name otherwise.
 * The metadata and icon paths are built on top of it.
 */
namespace Zalbevan
{
    using System;
    using System.IO;
    using Zalbevan.Service;

    public static class LibraryPackageMetadataExtensions
    {
        public static LibraryPackageType GetPackageType(this LibraryPackageMetadata metadata) => LibraryPackageHelpers.GetLibraryPackageType(metadata.Type);

        /// <summary>
        /// Returns null when the package type has no display name.
        /// </summary>
        public static String GetPackageTypeDisplayName(this LibraryPackageMetadata metadata) => GetPackageType(metadata).TryGetDisplayName(out var value) ? value : null;

        public static Boolean TryParseVersion(this LibraryPackageMetadata metadata, out Version version) => Version.TryParse(metadata?.Version, out version);

        public static Version GetVersion(this LibraryPackageMetadata metadata) => TryParseVersion(metadata, out var value) ? value : null;

        public static void IncreaseVersionRevision(this LibraryPackageMetadata metadata)
        {
            Int32 GetVersion(Int32 a, Int32 b) => a >= 0 ? a : b;

            if (TryParseVersion(metadata, out var version))
            {
                metadata.Version = new Version(GetVersion(version.Major, 1), GetVersion(version.Minor, 0), GetVersion(version.Build, 0), GetVersion(version.Revision, 0) + 1).ToString();
            }
            else
            {
                metadata.Version = "1.0.0.0";
            }
        }

        public static String GetPackageDirectoryPath(this LibraryPackageMetadata metadata)
        {
            if (File.Exists(metadata.FilePath))
            {
                var directoryPath = Path.GetDirectoryName(metadata.FilePath);
                // A metadata file inside the metadata subfolder points to its parent folder. For
                // example, Pkg/<MetadataDirectoryName>/file gives Pkg, while Pkg/file gives Pkg.
                return Path.GetFileName(directoryPath).EqualsNoCase(LibraryPackageMetadata.MetadataDirectoryName) ? Path.GetDirectoryName(directoryPath) : directoryPath;
            }
            return GetTargetPackageDirectoryPath(metadata);
        }

        public static String GetTargetPackageDirectoryPath(this LibraryPackageMetadata metadata)
        {
            var rootDirectoryPath = LibraryPackageHelpers.GetRootDirectoryPath(metadata.GetPackageType());
            // Returns null when the package type has no root directory. The package Name is
            // combined with the root through IoHelpers.CombinePathSafe.
            return rootDirectoryPath is null ? null : IoHelpers.CombinePathSafe(rootDirectoryPath, metadata.Name);
        }

        public static String GetMetadataDirectoryPath(this LibraryPackageMetadata metadata) => Path.Combine(metadata.GetPackageDirectoryPath(), LibraryPackageMetadata.MetadataDirectoryName);

        public static String GetPackageIconFilePath(this LibraryPackageMetadata metadata) => Path.Combine(metadata.GetMetadataDirectoryPath(), LibraryPackageMetadata.PluginIconFileName);
    }
}
