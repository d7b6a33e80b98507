/*
 * Maps library package types to their install directories and file extensions, and parses type
 * names from strings. GetRootDirectoryPath and GetPackageDirectoryPath build paths under the
 * application data directory. TryGetLibraryPackageType feeds GetLibraryPackageType, and
 * TryGetLibraryPackageFileExtension feeds GetLibraryPackageFileExtension.
 * IsTypeCompatibleWithExtension checks a package file name against a requested type.
 */
using System;
using System.IO;

#nullable enable

namespace Zalbevan
{
    public static class LibraryPackageHelpers
    {
        public const String DirectoryName = "Media";

        public static String? GetRootDirectoryPath() => Path.Combine(Helpers.GetZalbevanDataDirectory(), LibraryPackageHelpers.DirectoryName);

        /// <summary>
        /// Dial, keyboard and icon library packages live in subfolders of the Media root, while
        /// analog dials sit directly under the data directory. Any other type is traced and yields
        /// null.
        /// </summary>
        public static String? GetRootDirectoryPath(LibraryPackageType libraryPackageType)
        {
            switch (libraryPackageType)
            {
                case LibraryPackageType.Dial: return Path.Combine(LibraryPackageHelpers.GetRootDirectoryPath(), DialHelpers.DirectoryName);
                case LibraryPackageType.Keyboard: return Path.Combine(LibraryPackageHelpers.GetRootDirectoryPath(), KeyboardHelpers.KeyboardDirectoryName);
                case LibraryPackageType.IconLibrary: return Path.Combine(LibraryPackageHelpers.GetRootDirectoryPath(), PluginImages.DirectoryName);
                case LibraryPackageType.AnalogDial: return Path.Combine(Helpers.GetZalbevanDataDirectory(), AnalogDialHelpers.DirectoryName);
                default:
                    Tracer.Trace($"Unsupported Library Package Type: {libraryPackageType}");
                    return null;
            }
        }

        /// <summary>
        /// Returns null when the type has no root directory, so callers get no path rather than one
        /// built on a missing root.
        /// </summary>
        public static String? GetPackageDirectoryPath(LibraryPackageType libraryPackageType, String libraryPackageName)
        {
            if (LibraryPackageHelpers.GetRootDirectoryPath(libraryPackageType) is not { } rootDirectoryPath)
            {
                return null;
            }
            return IoHelpers.CombinePathSafe(rootDirectoryPath, libraryPackageName);
        }

        /// <summary>
        /// A string that fails to parse collapses to Unsupported, so callers can test the result
        /// against that value instead of handling a failure flag.
        /// </summary>
        public static LibraryPackageType GetLibraryPackageType(String libraryPackageTypeString)
        {
            if (!LibraryPackageHelpers.TryGetLibraryPackageType(libraryPackageTypeString, out LibraryPackageType libraryPackageType))
            {
                return LibraryPackageType.Unsupported;
            }
            return libraryPackageType;
        }

        public static Boolean TryGetLibraryPackageType(String libraryPackageTypeString, out LibraryPackageType libraryPackageType)
        {
            // Parsing ignores case, so "keyboard" and "KEYBOARD" both give Keyboard.
            if (Enum.TryParse(libraryPackageTypeString, ignoreCase: true, out libraryPackageType))
            {
                return true;
            }
            Tracer.Warning($"Library Package type '{libraryPackageTypeString}' is not supported.");
            return false;
        }

        public static String? GetLibraryPackageFileExtension(LibraryPackageType libraryPackageType)
        {
            if (!LibraryPackageHelpers.TryGetLibraryPackageFileExtension(libraryPackageType, out String fileExtension))
            {
                return null;
            }
            return fileExtension;
        }

        /// <summary>
        /// Only Dial, Keyboard and AnalogDial have a package file extension. IconLibrary and any
        /// other type return false with a null extension.
        /// </summary>
        public static Boolean TryGetLibraryPackageFileExtension(LibraryPackageType libraryPackageType, out String fileExtension)
        {
            switch (libraryPackageType)
            {
                case LibraryPackageType.Dial: 
                    fileExtension = DialPackage.FileExtension;
                    return true;
                case LibraryPackageType.Keyboard: 
                    fileExtension = KeyboardPackage.FileExtension;
                    return true;
                case LibraryPackageType.AnalogDial: 
                    fileExtension = AnalogDialPackage.FileExtension;
                    return true;
                default:
                    fileExtension = null;
                    return false;
            }
        }

        public static Boolean IsTypeCompatibleWithExtension(String libraryPackageFilePath, LibraryPackageType libraryPackageType)
        {
            // The extension is taken without its dot and lowercased, so "Pack.LPK" yields "lpk"
            // and matches only Keyboard. A path with no extension gives an empty string and falls
            // to the default case.
            String extension = Path.GetExtension(libraryPackageFilePath)?.TrimStart('.').ToLowerInvariant();
            switch (extension)
            {
                case "lpi":
                    return libraryPackageType == LibraryPackageType.Dial;
                case "lpk":
                    return libraryPackageType == LibraryPackageType.Keyboard;
                case "lpad":
                    return libraryPackageType == LibraryPackageType.AnalogDial;
                // An lplug4 file is accepted whatever type is asked for.
                case "lplug4":
                    return true;
                default:
                    return false;
            }
        }
    }
}
