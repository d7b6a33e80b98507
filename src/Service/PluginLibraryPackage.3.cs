/*
 * Wraps a plugin package file, treated as a zip archive, that carries package metadata. Open
 * checks the path and refuses packages without metadata, so callers that go through Open can rely
 * on Metadata being non-null. Entry names are listed once and cached. Extraction writes to fresh
 * temporary file paths inside a temporary directory that is created on first use and disposed with
 * the package, and those paths are returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Zalbevan.Service
{
    public sealed class PluginLibraryPackage : IDisposable
    {
        private readonly String _packageFilePath;
        private TemporaryDirectory _temporaryDirectory;
        private List<String> _fileList;
        private readonly PluginLibraryPackageMetadata _metadata;

        public static PluginLibraryPackage Open(String packageFilePath)
        {
            if (String.IsNullOrEmpty(packageFilePath))
            {
                Tracer.Error("Invalid input file path!");
                return null;
            }

            if (File.Exists(packageFilePath) == false)
            {
                Tracer.Error("Input file not found: " + packageFilePath);
                return null;
            }

            var result = new PluginLibraryPackage(packageFilePath);

            if (result.Metadata == null)
            {
                Tracer.Error("Input file is missing metadata: " + packageFilePath + " This is likely to be an old \"V5\" plugin package! Offline plugin installation is not possible with the package until the plugin is updated!");
                return null;
            }

            return result;
        }

        public PluginLibraryPackageMetadata Metadata => this._metadata;

        /// <summary>
        /// Missing or unreadable metadata does not make construction fail; Metadata is simply left
        /// null, which Open then checks.
        /// </summary>
        public PluginLibraryPackage(String packageFilePath)
        {
            this._packageFilePath = packageFilePath;

            if (LibraryPackageMetadata.TryReadFromPackage<PluginLibraryPackageMetadata>(packageFilePath, out var metadata))
            {
                this._metadata = metadata;
            }
        }

        public void Dispose()
        {
            this._temporaryDirectory?.Dispose();
            this._temporaryDirectory = null;
        }

        public Boolean TryExtractDefaultProfile(DeviceType deviceType, out String defaultProfileFilePath)
        {
            var fileList = this.GetFileList();

            // Candidates are tried in the order given. For each one, the first archive entry
            // ending with that name is extracted, and a failed extraction moves on to the next
            // candidate instead of returning.
            foreach (var profileFileName in PluginPackage.EnumerateProfileFileNames(deviceType))
            {
                var entryFileName = fileList.Find(path => path.EndsWithNoCase(profileFileName));
                if (entryFileName != null)
                {
                    defaultProfileFilePath = this.GetTemporaryDirectory().GetTempFileName();

                    if (ZipHelpers.ExtractToFile(this._packageFilePath, entryFileName, defaultProfileFilePath))
                    {
                        return true;
                    }
                }
            }

            defaultProfileFilePath = null;
            return false;
        }

        public Boolean TryExtractPluginAssembly(out String pluginAssemblyFilePath)
        {
            // Metadata is read without a null check, so this needs a package created through Open.
            // Only native plugins are extracted, using the plugin directory name joined with the
            // plugin file name as the entry name; for any other plugin the result is false with a
            // null path.
            if (this.Metadata.IsNativePlugin)
            {
                var nativePluginFileName = Path.Combine(this.Metadata.GetPluginDirectoryName(), this.Metadata.PluginFileName);

                pluginAssemblyFilePath = this.GetTemporaryDirectory().GetTempFileName();

                if (ZipHelpers.ExtractToFile(this._packageFilePath, nativePluginFileName, pluginAssemblyFilePath))
                {
                    return true;
                }
            }

            pluginAssemblyFilePath = null;
            return false;
        }

        private TemporaryDirectory GetTemporaryDirectory()
        {
            return this._temporaryDirectory ??= new TemporaryDirectory();
        }

        private List<String> GetFileList()
        {
            // Read from the archive on first call and cached, so later changes to the package file
            // are not seen.
            return this._fileList ??= ZipHelpers.GetFileNames(this._packageFilePath);
        }
    }
}
