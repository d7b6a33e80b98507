/*
 * Extension methods that derive values from package metadata: the parsed package type, version
 * parsing and revision bumps, and the directory and icon paths of a package. The path helpers
 * first rely on FilePath from a disk read, and fall back to the type's root directory plus Name
 * when no metadata file exists yet.
 */
namespace Zalbevan
{
    using System;
    using System.IO;

    public static class LibraryPackageMetadataExtensions
    {
        public static LibraryPackageType GetPackageType(this LibraryPackageMetadata metadata)
        {
            return LibraryPackageHelpers.GetLibraryPackageType(metadata.Type);
        }

        public static String GetPackageTypeDisplayName(this LibraryPackageMetadata metadata)
        {
            if (!metadata.GetPackageType().TryGetDisplayName(out var displayName))
            {
                return null;
            }

            return displayName;
        }

        /// <summary>
        /// The null-conditional lets a null metadata simply fail the parse instead of throwing.
        /// </summary>
        public static Boolean TryParseVersion(this LibraryPackageMetadata metadata, out Version version)
        {
            return Version.TryParse(metadata?.Version, out version);
        }

        public static Version GetVersion(this LibraryPackageMetadata metadata)
        {
            if (!metadata.TryParseVersion(out var version))
            {
                return null;
            }

            return version;
        }

        public static void IncreaseVersionRevision(this LibraryPackageMetadata metadata)
        {
            if (metadata.TryParseVersion(out var version))
            {
                metadata.Version = new Version(GetVersion(version.Major, 1),
                                               GetVersion(version.Minor, 0),
                                               GetVersion(version.Build, 0),
                                               GetVersion(version.Revision, 0) + 1).ToString();
            }
            else
            {
                metadata.Version = "0.0";
            }

            return;

            static Int32 GetVersion(Int32 number, Int32 alternative) => number >= 0 ? number : alternative;
        }

        /// <summary>
        /// For .../Pkg/.ZalbevanPackage/LibraryPackage.yaml this returns .../Pkg. For the legacy
        /// .../Pkg/LibraryPackage.yaml it also returns .../Pkg, because the .ZalbevanPackage level
        /// is stripped only when present.
        /// </summary>
        public static String GetPackageDirectoryPath(this LibraryPackageMetadata metadata)
        {
            if (File.Exists(metadata.FilePath))
            {
                var packageDirectoryPath = Path.GetDirectoryName(metadata.FilePath);

                if (Path.GetFileName(packageDirectoryPath).EqualsNoCase(LibraryPackageMetadata.MetadataDirectoryName))
                {
                    return Path.GetDirectoryName(packageDirectoryPath);
                }

                return packageDirectoryPath;
            }

            // Metadata has not been serialized or saved yet.
            return GetTargetPackageDirectoryPath(metadata);
        }

        /// <summary>
        /// Combines the type's root directory with Name, giving null for types without a root
        /// directory.
        /// </summary>
        public static String GetTargetPackageDirectoryPath(this LibraryPackageMetadata metadata)
        {
            var libraryPackageType = GetPackageType(metadata);
            var rootDirectoryPath = LibraryPackageHelpers.GetRootDirectoryPath(libraryPackageType);
            return rootDirectoryPath != null ? Path.Combine(rootDirectoryPath, metadata.Name) : null;
        }

        public static String GetMetadataDirectoryPath(this LibraryPackageMetadata metadata)
        {
            return Path.Combine(metadata.GetPackageDirectoryPath(), LibraryPackageMetadata.MetadataDirectoryName);
        }

        /// <summary>
        /// Builds the icon.png path inside .ZalbevanPackage, whether or not that file exists.
        /// </summary>
        public static String GetPackageIconFilePath(this LibraryPackageMetadata metadata)
        {
            return Path.Combine(metadata.GetMetadataDirectoryPath(), LibraryPackageMetadata.PluginIconFileName);
        }
    }
}
