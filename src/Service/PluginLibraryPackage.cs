/*
 * Reads a plugin package zip without unpacking it all. Open checks the path and the metadata and
 * returns null if either is unusable. The instance pulls single entries, a default device profile
 * or the native plugin binary, into temporary files. Those files go in one temporary directory
 * that the instance creates on first use and Dispose releases. The list of archive entries is read
 * once and reused.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public sealed class PluginLibraryPackage : IDisposable
    {
        private readonly String _packageFilePath;

        private TemporaryDirectory _temporaryDirectory;
        private List<String> _fileList;

        private readonly PluginLibraryPackageMetadata _packageMetadata;

        public static PluginLibraryPackage Open(String packageFilePath)
        {
            if (String.IsNullOrEmpty(packageFilePath))
            {
                Tracer.Error($"Not a package path");
                return null;
            }

            if (!File.Exists(packageFilePath))
            {
                Tracer.Error("Package file doesn't exist. Path=" + packageFilePath);
                return null;
            }

            var package = new PluginLibraryPackage(packageFilePath);

            if (package.Metadata == null)
            {
                Tracer.Error("Failed to read package metadata. Path=" + packageFilePath + ".");
                return null;
            }

            return package;
        }

        public PluginLibraryPackageMetadata Metadata => _packageMetadata;

        /// <summary>
        /// Does not check the path, and leaves Metadata null if the metadata cannot be read.
        /// Callers that skip Open must check Metadata themselves, because TryExtractPluginAssembly
        /// reads it without a check.
        /// </summary>
        public PluginLibraryPackage(String packageFilePath)
        {
            _packageFilePath = packageFilePath;

            if ( LibraryPackageMetadata.TryReadFromPackage(packageFilePath, out PluginLibraryPackageMetadata pluginPackageMetadata) )
            {
                _packageMetadata = pluginPackageMetadata;
            }
        }
        
        public void Dispose()
        {
            _temporaryDirectory?.Dispose();
            _temporaryDirectory = null;
        }

        /// <summary>
        /// Candidate name endings are tried in the order EnumerateProfileFileNames yields them, and
        /// each matches the first entry that ends with it, ignoring case. If the first ending
        /// matches no entry or fails to extract, the next ending is tried, and each attempt gets a
        /// new temporary file name.
        /// </summary>
        public Boolean TryExtractDefaultProfile(DeviceType deviceType, out String defaultProfileFilePath)
        {
            var fileList = GetFileList();

            foreach (var fileEndsWith in PluginPackage.EnumerateProfileFileNames(deviceType, null))
            {
                var fileName = fileList.Find(a => a.EndsWithNoCase(fileEndsWith));

                if (fileName == null)
                {
                    continue;
                }

                defaultProfileFilePath = GetTemporaryDirectory().GetTempFileName();

                if (ZipHelpers.ExtractToFile(_packageFilePath, fileName, defaultProfileFilePath))
                {
                    return true;
                }
            }

            defaultProfileFilePath = null;
            return false;
        }

        /// <summary>
        /// Only native plugins are extracted. The entry path is built from the plugin directory
        /// name and the file name in the metadata, and any other plugin gives false with a null
        /// path.
        /// </summary>
        public Boolean TryExtractPluginAssembly(out String pluginAssemblyFilePath)
        {
            if (Metadata.IsNativePlugin)
            {
                var entryName = Path.Combine(Metadata.GetPluginDirectoryName(), Metadata.PluginFileName);
                pluginAssemblyFilePath = GetTemporaryDirectory().GetTempFileName();

                if (ZipHelpers.ExtractToFile(_packageFilePath, entryName, pluginAssemblyFilePath))
                {
                    return true;
                }
            }

            pluginAssemblyFilePath = null;
            return false;
        }

        /// <summary>
        /// Created only on the first extraction, so an instance that never extracts creates no
        /// directory. Dispose clears the field, so a later extraction makes a new directory.
        /// </summary>
        private TemporaryDirectory GetTemporaryDirectory()
        {
            if (_temporaryDirectory == null)
            {
                _temporaryDirectory = new TemporaryDirectory();
            }

            return _temporaryDirectory;
        }

        /// <summary>
        /// Read once and reused, so later changes to the package file are not seen by this
        /// instance.
        /// </summary>
        private List<String> GetFileList()
        {
            if (_fileList == null)
            {
                _fileList = ZipHelpers.GetFileNames(_packageFilePath);
            }

            return _fileList;
        }
    }
}
