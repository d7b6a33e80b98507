/*
 * Serves translated strings for one module from a binary dictionary cache. The cache is built from
 * XLIFF files in a localization folder, and from XLIFF or .resources data embedded in an assembly.
 * The constructor first scans the XLIFF sources to collect the supported languages, then selects a
 * language. Selecting a language opens its cache file, or rebuilds the file from the sources when
 * it is missing or cannot be opened. All lookups go through one shared reader, so only one
 * language is loaded at a time and switching closes the previous one. The XLIFF scan identifies
 * each source by the id of its first trans-unit, and the same scan serves both language discovery
 * and dictionary building through different callbacks.
 */
namespace Zalbevan;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

public sealed class FastDictionaryEngine : IDisposable
{
    public const String AfterLoadExtension = "AfterLoad";

    public const String BeforeUnloadExtension = "BeforeUnload";

    private readonly String _moduleName;

    // LocalizationDirectory or PluginDirectory/Localization directory
    private readonly DirectoryInfo _localizationDirectoryInfo;

    // Assembly (null means no embedded resource)
    private readonly Assembly _assembly;

    // Default language
    private readonly String _defaultLanguage;

    // Supported languages, the default language first
    private readonly List<String> _supportedLanguages = new List<String>();

    // Language dictionary (single module file)
    private readonly FastDictionaryFileReader _dictionaryReader = new FastDictionaryFileReader();

    // Currently used language code
    public String CurrentLanguage { get; private set; }

    // Currently used cultureInfo
    public CultureInfo CurrentCultureInfo { get; private set; }

    public FastDictionaryEngine(String moduleName, DirectoryInfo localizationDirectoryInfo, Assembly assembly, String language)
    {
        this._moduleName = moduleName.CheckNullOrEmptyArgument(nameof(moduleName));
        this._localizationDirectoryInfo = localizationDirectoryInfo;
        this._assembly = assembly;

        this.UpdateSupportedLanguages();

        this._defaultLanguage = this._supportedLanguages.ContainsNoCase(LocalizationEngine.DefaultLanguage)
            ? LocalizationEngine.DefaultLanguage
            : this._supportedLanguages.FirstOrDefault();

        // A null or empty language succeeds without opening a dictionary. An unsupported one is
        // logged, and the default language is selected instead.
        if (!this.SetCurrentLanguage(language))
        {
            this.SetCurrentLanguage(this._defaultLanguage);
        }
    }

    public void Dispose()
    {
        // Only the cache file path computed for LocalizationEngine.DefaultLanguage is deleted
        // here.
        this._dictionaryReader.Dispose();
        this._supportedLanguages.Clear();

        IoHelpers.DeleteFiles(GetCacheFilePath(LocalizationEngine.DefaultLanguage));
    }

    public String[] GetSupportedLanguages() => this._supportedLanguages.ToArray();

    public Boolean IsLanguageSupported(String language) => this._supportedLanguages.ContainsNoCase(language);

    public void UpdateSupportedLanguages()
    {
        // Rebuilds the list from scratch. Every XLIFF source adds the id of its first trans-unit
        // through OnTraverseLanguages, and duplicates are ignored regardless of case.
        this._supportedLanguages.Clear();

        this.EnumerateXliffFiles(this.OnTraverseLanguages);

        // Move default language to the front
        this._supportedLanguages.RemoveNoCase(LocalizationEngine.DefaultLanguage);
        // The default language is always present and always first, even when no file provides it,
        // so callers can rely on index 0.
        this._supportedLanguages.Insert(0, LocalizationEngine.DefaultLanguage);

        Tracer.Verbose($"Supported languages for Module '{this._moduleName}': {String.Join(", ", this._supportedLanguages)}");
    }

    public Boolean SetCurrentLanguage(String language)
    {
        // Null or empty closes the reader, so lookups return false and GetString echoes the key.
        // CurrentLanguage becomes the default, while the culture is still computed from the empty
        // argument.
        if (String.IsNullOrEmpty(language))
        {
            // Close current reader
            this._dictionaryReader.Close();
            this.CurrentLanguage = LocalizationEngine.DefaultLanguage;
            this.CurrentCultureInfo = LocalizationEngine.GetCultureInfo(language);
            return true;
        }

        if (language.EqualsNoCase(this.CurrentLanguage) && this._dictionaryReader.IsOpen)
        {
            return true;
        }

        if (!this.IsLanguageSupported(language))
        {
            Tracer.Error($"Module '{this._moduleName}': unsupported language '{language}'");
            return false;
        }

        // The language counts as set whether or not a dictionary was opened. With no open reader,
        // lookups simply miss.
        this.OpenDictionaryReader(language);
        this.CurrentLanguage = language;
        this.CurrentCultureInfo = LocalizationEngine.GetCultureInfo(language);
        return true;
    }

    /// <summary>
    /// A missing translation yields the key itself, so GetString("Save") returns "Save" when no
    /// entry exists.
    /// </summary>
    public String GetString(String key) => this.TryGetString(key, out var value) ? value : key;

    public Boolean TryGetString(String key, out String value)
    {
        if (this._dictionaryReader.IsOpen && this._dictionaryReader.TryGetString(key, out value))
        {
            return true;
        }

        value = null;
        return false;
    }

    // Returns true, if language was found
    private Boolean EnumerateXliffFiles(Func<Stream, String, Boolean> onEnumerateFile)
    {
        // Files or resources whose name contains localization.xliff or .resx. (in any case) are
        // skipped by both scans. The callback's return value controls the walk: false stops it and
        // makes this method return true. Both callbacks in this class always return true, so every
        // source is visited and the result is false.
        static Boolean IsShortNameFile(String filename) => filename.ContainsNoCase("localization.xliff")
            || filename.ContainsNoCase(".resx.");

        var parserParameter = new ParserParameter { OnEnterTranslationKey = onEnumerateFile };
        onEnumerateFile.CheckNullArgument(nameof(onEnumerateFile));

        try
        {
            // Scan file system for languages
            if (this._localizationDirectoryInfo?.Exists == true)
            {
                // Only the top level of the folder is searched. A file that fails to open or parse
                // is logged and skipped without ending the scan.
                foreach (var f in this._localizationDirectoryInfo.EnumerateFiles("*.xliff"))
                {
                    if (IsShortNameFile(f.Name))
                    {
                        continue;
                    }

                    try
                    {
                        // DecodeXliffStream disposes its StreamReader, which closes the stream, so
                        // each file handle is released once the callback returns.
                        if (!DecodeXliffStream(f.OpenRead(), ref parserParameter))
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warning(ex, $"Failed to parse Dictionary '{f.FullName}'");
                    }
                }
            }

            // Scan embedded resource languages
            if (this._assembly != null)
            {
                var resourceNames = this._assembly.GetManifestResourceNames();
                foreach (var resourceName in resourceNames)
                {
                    if (IsShortNameFile(resourceName))
                    {
                        continue;
                    }

                    if (!resourceName.EndsWithNoCase(".xliff"))
                    {
                        continue;
                    }

                    try
                    {
                        if (!DecodeXliffStream(this._assembly.GetStream(resourceName), ref parserParameter))
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warning(ex, $"Failed to parse Dictionary '{resourceName}'");
                    }
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, "Error matching language files");
        }

        return false;
    }

    private Boolean OpenDictionaryReader(String language)
    {
        try
        {
            Tracer.Trace($"Opening FastDictionary of module '{this._moduleName}' for '{language}'");
            var timeElapsed = new TimeElapsed();

            // Closing first means that neither a rebuild nor a failure leaves the previous
            // language's dictionary answering lookups.
            this._dictionaryReader.Close();

            var path = this.GetCacheFilePath(language);
            // A cache file that exists and opens is used directly. A file that is missing or fails
            // to open is deleted and regenerated below.
            if (File.Exists(path))
            {
                if (this._dictionaryReader.Open(path))
                {
                    Tracer.Trace($"Done opening FastDictionary '{path}' with {this._dictionaryReader.Count} words for '{language}', elapsed={timeElapsed.TotalMilliseconds}ms");
                    return true;
                }
            }

            IoHelpers.DeleteFile(path);
            using (var writer = new FastDictionaryFileWriter())
            {
                if (writer.Create(path))
                {
                    // Only XLIFF sources whose first trans-unit id equals the language, ignoring
                    // case, are copied into the writer.
                    this.EnumerateXliffFiles((stream, source) => OnTraverseLanguage(stream, source, language, writer));

                    if (this._assembly != null)
                    {
                        try
                        {
                            var resourcesNames = this._assembly.GetManifestResourceNames();
                            for (var index = 0; index < resourcesNames.Length; index++)
                            {
                                var resourceName = resourcesNames[index];
                                // Only the first manifest resource ending in .resources is read,
                                // and its base name is the resource name without that extension.
                                // Passing false for tryParents means there is no fallback to a
                                // parent culture. Only string keys with string values are written.
                                if (resourceName.EndsWithNoCase(".resources"))
                                {
                                    var resourceManager = new System.Resources.ResourceManager(Path.ChangeExtension(resourceName, null), this._assembly);
                                    var resourceSet = resourceManager.GetResourceSet(LocalizationEngine.GetCultureInfo(language), true, false);
                                    if (resourceSet != null)
                                    {
                                        foreach (DictionaryEntry e in resourceSet)
                                        {
                                            if (e.Key is String key)
                                            {
                                                if (e.Value is String value)
                                                {
                                                    writer.Add(key, value);
                                                }
                                            }
                                        }
                                    }

                                    resourceManager.ReleaseAllResources();
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Tracer.Warning(ex, $"Failed to parse ResourceManager Resources in '{this._moduleName}'");
                        }
                    }

                    writer.Close();

                    // An empty result deletes the file and still returns true with the reader
                    // closed. Lookups then fall back to keys, and the next selection of this
                    // language rebuilds the file again.
                    if (writer.EntryCount == 0)
                    {
                        Tracer.Verbose($"No content in FastDictionary for '{language}', elapsed={timeElapsed.TotalMilliseconds}ms");

                        // Empty file, remove it
                        IoHelpers.DeleteFile(path);
                        return true;
                    }
                }
            }

            // This point is also reached when writer.Create fails. The method still returns true;
            // only an exception makes it return false.
            if (this._dictionaryReader.Open(path))
            {
                Tracer.Trace($"Finished opening FastDictionary with {this._dictionaryReader.Count} words for '{language}', elapsed={timeElapsed.TotalMilliseconds}ms");
            }
            else
            {
                Tracer.Verbose($"Could not open FastDictionary with {this._dictionaryReader.Count} words for '{language}', elapsed={timeElapsed.TotalMilliseconds}ms");
            }

            return true;
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, $"Failed to generate FastDictionary Xliff for '{language}' of module '{this._moduleName}'");
        }

        return false;
    }

    /// <summary>
    /// The .dic extension is appended to the combined name, after the language.
    /// </summary>
    private String GetCacheFilePath(String language) =>
        Path.Combine(GetCacheDirectoryPath(), this._moduleName + ".Localization." + language) + ".dic";

    public static String GetCacheDirectoryPath() => Path.Combine(Helpers.GetZalbevanTempDirectory(), "FastDictionaryCache");

    private Boolean OnTraverseLanguages(Stream stream, String source)
    {
        // Adds the first trans-unit id as a language, skipping duplicates that differ only in
        // case, and returns true to keep the scan going.
        if (!this._supportedLanguages.ContainsNoCase(source))
        {
            this._supportedLanguages.Add(source);
        }

        return true;
    }

    // Loads the entries of the matching language into the FastDictionaryFileWriter
    private static Boolean OnTraverseLanguage(Stream stream, String source, String language, FastDictionaryFileWriter writer)
    {
        // Reads the rest of the stream through XliffDictionary only when the file's first
        // trans-unit id is the wanted language. Other files are passed over, but the scan
        // continues.
        if (source.EqualsNoCase(language))
        {
            foreach (var p in XliffDictionary.EnumerateStream(stream))
            {
                writer.Add(p.Key, p.Value);
            }
        }

        return true;
    }

    private static Boolean DecodeXliffStream(Stream stream, ref ParserParameter parserParameter)
    {
        using (var reader = new StreamReader(stream))
        {
            // Only the first line that contains <trans-unit with an id attribute is used. Its
            // captured id, such as de from <trans-unit id="de">, goes to the callback, and the
            // callback's result is returned at once. A stream without such a line returns true.
            while (reader.ReadLine() is { } line)
            {
                if (!line.ContainsNoCase("<trans-unit"))
                {
                    continue;
                }

                var match = Regex.Match(line, "^.*<trans-unit.*id=\"([^\"]+)\".*>.*$", RegexOptions.IgnoreCase);
                if (!match.Success)
                {
                    continue;
                }

                if (match.Groups.Count != 2)
                {
                    continue;
                }

                var translationKey = match.Groups[1].Value;

                return parserParameter.OnEnterTranslationKey(stream, translationKey);
            }
        }

        return true;
    }

    private struct ParserParameter
    {
        /// <summary>
        /// The callback receives the open stream and the first trans-unit id. It must finish with
        /// the stream before returning, because the reader wrapping the stream is disposed right
        /// after.
        /// </summary>
        public Func<Stream, String, Boolean> OnEnterTranslationKey;
    }
}
