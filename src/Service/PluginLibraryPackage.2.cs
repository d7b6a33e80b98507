/*
 * Opens a plugin library package zip and extracts single entries from it on demand. Open returns
 * an instance only when the file exists and its package metadata can be read. Extracted files go
 * into a temporary directory that the instance creates on first use and releases on Dispose. The
 * archive's entry list is also read once and cached.
 */
namespace Zalbevan.Service;

using System;
using System.Collections.Generic;
using System.IO;

public sealed class PluginLibraryPackage : IDisposable
{
  private readonly string m_PackageFilePath;
  private TemporaryDirectory m_TemporaryDirectory;
  private List<string> m_FileList;

  /// <summary>
  /// When the metadata cannot be read, Metadata stays null; Open relies on this to reject the
  /// package.
  /// </summary>
  public PluginLibraryPackage(string packageFilePath)
  {
    this.m_PackageFilePath = packageFilePath;
    PluginLibraryPackageMetadata packageMetadata;
    if (!LibraryPackageMetadata.TryReadFromPackage<PluginLibraryPackageMetadata>(packageFilePath, out packageMetadata))
      return;
    this.Metadata = packageMetadata;
  }

  public static PluginLibraryPackage Open(string packageFilePath)
  {
    if (string.IsNullOrEmpty(packageFilePath))
    {
      Tracer.Error("Failed to open package (path is empty)");
      return null;
    }
    if (!File.Exists(packageFilePath))
    {
      Tracer.Error("Failed to open package (file does not exist): " + packageFilePath);
      return null;
    }
    PluginLibraryPackage pluginLibraryPackage = new PluginLibraryPackage(packageFilePath);
    if (pluginLibraryPackage.Metadata != null)
      return pluginLibraryPackage;
    Tracer.Error("Failed to open plugin package (" + packageFilePath + ") because it seems there is no package.yaml");
    return null;
  }

  public PluginLibraryPackageMetadata Metadata { get; }

  /// <summary>
  /// Clearing the field means a later extraction creates a fresh temporary directory; the cached
  /// file list is kept.
  /// </summary>
  public void Dispose()
  {
    this.m_TemporaryDirectory?.Dispose();
    this.m_TemporaryDirectory = null;
  }

  /// <summary>
  /// Tries the candidate profile names in the order the enumeration yields them, taking the first
  /// archive entry whose name ends with each candidate. If an extraction fails, it moves on to the
  /// next candidate, using a new temporary file name each time. The extracted file lives in this
  /// instance's temporary directory until Dispose.
  /// </summary>
  public bool TryExtractDefaultProfile(DeviceType deviceType, out string defaultProfileFilePath)
  {
    List<string> fileList = this.GetFileList();
    using (IEnumerator<string> enumerator = PluginPackage.EnumerateProfileFileNames(deviceType, null).GetEnumerator())
    {
      while (enumerator.MoveNext())
      {
        string candidateProfileName = enumerator.Current;
        string archivePath = fileList.Find(fileName => fileName.EndsWithNoCase(candidateProfileName));
        if (archivePath != null)
        {
            defaultProfileFilePath = this.GetTemporaryDirectory().GetTempFileName();
            if (ZipHelpers.ExtractToFile(this.m_PackageFilePath, archivePath, defaultProfileFilePath))
                return true;
        }
      }
    }
    defaultProfileFilePath = null;
    return false;
  }

  /// <summary>
  /// Returns false for packages whose metadata does not mark them as native plugins. Metadata must
  /// be non-null, which Open ensures. The entry path is the plugin directory name joined with the
  /// plugin file name.
  /// </summary>
  public bool TryExtractPluginAssembly(out string pluginAssemblyFilePath)
  {
    if (this.Metadata.IsNativePlugin)
    {
      string archivePath = Path.Combine(this.Metadata.GetPluginDirectoryName(), this.Metadata.PluginFileName);
        pluginAssemblyFilePath = this.GetTemporaryDirectory().GetTempFileName();
        if (ZipHelpers.ExtractToFile(this.m_PackageFilePath, archivePath, pluginAssemblyFilePath))
            return true;
    }
    pluginAssemblyFilePath = null;
    return false;
  }

  /// <summary>
  /// Created lazily so that packages that only read metadata never make a temporary directory.
  /// </summary>
  private TemporaryDirectory GetTemporaryDirectory()
  {
    if (this.m_TemporaryDirectory == null)
      this.m_TemporaryDirectory = new TemporaryDirectory();
    return this.m_TemporaryDirectory;
  }

  /// <summary>
  /// The entry names are read from the zip once per instance, and the list is reused by every
  /// profile lookup.
  /// </summary>
  private List<string> GetFileList()
  {
    if (this.m_FileList == null)
      this.m_FileList = ZipHelpers.GetFileNames(this.m_PackageFilePath);
    return this.m_FileList;
  }
}
