/*
 * Extension methods that work out a library package's type, display name and version, and where
 * its folders are, from its metadata. The folder lookups build on each other. The icon path is
 * built on the metadata folder. The metadata folder is built on the package folder. The package
 * folder comes from where the metadata file sits, or from the package type's root folder plus the
 * package name when that file does not exist.
 */
namespace Zalbevan;

using System;
using System.IO;

public static class LibraryPackageMetadataExtensions
{
    public static LibraryPackageType GetPackageType(this LibraryPackageMetadata metadata)
        => LibraryPackageHelpers.GetLibraryPackageType(metadata.Type);

    public static String GetPackageTypeDisplayName(this LibraryPackageMetadata metadata)
        => EnumExtensions.TryGetDisplayName(metadata.GetPackageType(), out var displayName) ? displayName : null;

    public static Boolean TryParseVersion(this LibraryPackageMetadata metadata, out Version version)
        => Version.TryParse(metadata?.Version, out version);

    public static Version GetVersion(this LibraryPackageMetadata metadata)
        => metadata.TryParseVersion(out var version) ? version : null;

    public static void IncreaseVersionRevision(this LibraryPackageMetadata metadata)
    {
        static Int32 GetVersion(Int32 a, Int32 b) => a < 0 ? b : a;

        if (metadata.TryParseVersion(out var version))
        {
            metadata.Version = new Version(
                    GetVersion(version.Major, 1),
                    GetVersion(version.Minor, 0),
                    GetVersion(version.Build, 0),
                    GetVersion(version.Revision, 0) + 1)
                .ToString();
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
            var parentDir = Path.GetDirectoryName(metadata.FilePath);

            // A metadata file kept in the metadata subfolder belongs to the folder above it, so
            // Pkg/<metadata folder>/file resolves to Pkg. The name check ignores case.
            return Path.GetFileName(parentDir).EqualsNoCase(LibraryPackageMetadata.MetadataDirectoryName)
                ? Path.GetDirectoryName(parentDir)
                : parentDir;
        }
        else
        {
            return metadata.GetTargetPackageDirectoryPath();
        }
    }

    public static String GetTargetPackageDirectoryPath(this LibraryPackageMetadata metadata)
    {
        var targetDir = LibraryPackageHelpers.GetRootDirectoryPath(metadata.GetPackageType());

        return targetDir != null
            ? IoHelpers.CombinePathSafe(targetDir, metadata.Name)
            : null;
    }

    public static String GetMetadataDirectoryPath(this LibraryPackageMetadata metadata)
        => Path.Combine(metadata.GetPackageDirectoryPath(), LibraryPackageMetadata.MetadataDirectoryName);

    public static String GetPackageIconFilePath(this LibraryPackageMetadata metadata)
        => Path.Combine(metadata.GetMetadataDirectoryPath(), LibraryPackageMetadata.PluginIconFileName);
}
