/*
 * Resolves localized strings for one module from a binary dictionary file kept per language in a
 * temp cache folder, building that file on first use. The constructor scans XLIFF files from the
 * module's localization folder and assembly resources to learn the supported languages, then calls
 * SetCurrentLanguage. SetCurrentLanguage opens a cached file, or rebuilds it from matching XLIFF
 * pairs and the assembly's first .resources resource. TryGetString and GetString read only through
 * the shared reader, so they find nothing until a dictionary has been opened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;

using Zalbevan.Service;

namespace Zalbevan
{
    public sealed class FastDictionaryEngine : IDisposable
    {
        public const String AfterLoadExtension = "AfterLoad";

        public const String BeforeUnloadExtension = "BeforeUnload";

        public String CurrentLanguage { get; private set; }

        public CultureInfo CurrentCultureInfo { get; private set; }

        private readonly String ModuleName;

        private readonly DirectoryInfo ModuleLocalizationDirectoryInfo;

        private readonly Assembly ModuleAssembly;

        private readonly String DefaultLanguage;

        private readonly List<String> SupportedLanguages = new List<String>();

        /// <summary>
        /// Shared by all lookups; OpenDictionaryReader closes and reopens it on every language
        /// switch, and Dispose releases it.
        /// </summary>
        private readonly FastDictionaryFileReader FastDictionaryReader = new FastDictionaryFileReader();

        public FastDictionaryEngine(String moduleName, DirectoryInfo localizationDirectoryInfo, Assembly assembly, String language)
        {
            this.ModuleName = moduleName.CheckNullOrEmptyArgument(nameof(moduleName));
            this.ModuleLocalizationDirectoryInfo = localizationDirectoryInfo;
            this.ModuleAssembly = assembly;

            // The language list must exist before the default and the requested language are
            // checked against it.
            this.UpdateSupportedLanguages();

            // UpdateSupportedLanguages always inserts LocalizationEngine.DefaultLanguage first, so
            // this test holds and the FirstOrDefault branch is not reached after that call.
            this.DefaultLanguage = this.SupportedLanguages.ContainsNoCase(LocalizationEngine.DefaultLanguage)
                ? LocalizationEngine.DefaultLanguage
                : this.SupportedLanguages.FirstOrDefault();

            // An unsupported language returns false without changing state, so the engine falls
            // back to the default language.
            if (!this.SetCurrentLanguage(language))
            {
                this.SetCurrentLanguage(this.DefaultLanguage);
            }
        }

        /// <summary>
        /// Only the pseudo-language cache file is deleted; cache files for real languages stay in
        /// the temp folder and are reused by later engines for the same module.
        /// </summary>
        public void Dispose()
        {
            this.FastDictionaryReader.Dispose();
            this.SupportedLanguages.Clear();
            IoHelpers.DeleteFiles(this.GetCacheFilePath(LocalizationEngine.PseudoLanguage));
        }

        public String[] GetSupportedLanguages() => this.SupportedLanguages.ToArray();

        public Boolean IsLanguageSupported(String language) => this.SupportedLanguages.ContainsNoCase(language);

        /// <summary>
        /// Rebuilds the list from scratch, keeping one entry per folder name regardless of case, in
        /// discovery order.
        /// </summary>
        public void UpdateSupportedLanguages()
        {
            this.SupportedLanguages.Clear();
            _ = this.EnumerateXliffFiles((_, folderName) =>
            {
                if (!this.SupportedLanguages.ContainsNoCase(folderName))
                {
                    this.SupportedLanguages.Add(folderName);
                }

                return true;
            });

            // Removing before inserting keeps the default language exactly once and at index 0,
            // even if a scan found it under different casing.
            this.SupportedLanguages.RemoveNoCase(LocalizationEngine.DefaultLanguage);
            this.SupportedLanguages.Insert(0, LocalizationEngine.DefaultLanguage);

            var interpolatedStringHandler = $"Module '{this.ModuleName}' supported languages: ";
            interpolatedStringHandler += $"{String.Join(", ", this.SupportedLanguages)}.";
            Tracer.Verbose(interpolatedStringHandler);
        }

        // Changes the current culture info, culture name and opens the right binary dictionary if applicable.
        public Boolean SetCurrentLanguage(String language)
        {
            // A null or empty language closes the reader, so later lookups miss and GetString
            // returns each key unchanged.
            if (String.IsNullOrEmpty(language))
            {
                this.FastDictionaryReader.Close();
                this.CurrentLanguage = LocalizationEngine.DefaultLanguage;
                this.CurrentCultureInfo = LocalizationEngine.GetCultureInfo(language);

                return true;
            }

            // Skips reopening an open reader when the language is unchanged, compared without case.
            if (language.EqualsNoCase(this.CurrentLanguage) && this.FastDictionaryReader.IsOpen)
            {
                return true;
            }

            // Returns before touching the reader, so the previous language and its open dictionary
            // stay active.
            if (!this.IsLanguageSupported(language))
            {
                Tracer.Error($"Module '{this.ModuleName}': unsupported language '{language}'!");

                return false;
            }

            // Its result is ignored: the language is recorded even when no dictionary could be
            // opened, and lookups then fall back to the key.
            this.OpenDictionaryReader(language);

            this.CurrentLanguage = language;
            this.CurrentCultureInfo = LocalizationEngine.GetCultureInfo(language);

            return true;
        }

        /// <summary>
        /// On a miss the key itself is the result, e.g. GetString("Save") returns "Save" when no
        /// entry exists or no dictionary is open.
        /// </summary>
        public String GetString(String key) => this.TryGetString(key, out var value) ? value : key;

        public Boolean TryGetString(String key, out String value)
        {
            if (this.FastDictionaryReader.IsOpen)
            {
                if (this.FastDictionaryReader.TryGetString(key, out value))
                {
                    return true;
                }
            }

            value = null;

            return false;
        }

        /// <summary>
        /// Calls func once per XLIFF source whose header line matches, passing the stream and the
        /// captured language folder name. Returns true only when func returns false, which stops
        /// the scan early; it returns false after a full scan or when the outer try fails. A
        /// failing single source is logged as a warning and skipped.
        /// </summary>
        private Boolean EnumerateXliffFiles(Func<Stream, String, Boolean> func)
        {
            // Names containing either word, ignoring case, are excluded from both the directory
            // scan and the resource scan.
            bool IsShortNameFile(String name) => name.ContainsNoCase(@"messages") || name.ContainsNoCase(@"xliff");

            // Returns func's answer for the first line that yields a match with eight groups, and
            // true when none does so the scan goes on; the using block disposes the stream once
            // func has returned.
            Boolean ProcessXliffStream(Stream stream)
            {
                using (var streamReader = new StreamReader(stream))
                {
                    String line;
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        if (!line.ContainsNoCase(""))
                        {
                            continue;
                        }

                        var match = Regex.Match(line, "", RegexOptions.IgnoreCase);
                        if (match.Success && match.Groups.Count == 8)
                        {
                            return func(stream, match.Groups[1].Value);
                        }
                    }
                }

                return true;
            }

            func.CheckNullArgument(nameof(func));

            try
            {
                // Folder files are visited before assembly resources, so a folder name found on
                // disk is added to the language list first.
                if (this.ModuleLocalizationDirectoryInfo?.Exists == true)
                {
                    foreach (var xliffFileInfo in this.ModuleLocalizationDirectoryInfo.EnumerateFiles("*.xliff"))
                    {
                        if (!IsShortNameFile(xliffFileInfo.Name))
                        {
                            try
                            {
                                if (!ProcessXliffStream(xliffFileInfo.OpenRead()))
                                {
                                    return true;
                                }
                            }
                            catch (Exception exception)
                            {
                                Tracer.Warning(exception, $"Failed to enumerate '{xliffFileInfo.FullName}'.");
                            }
                        }
                    }
                }

                if (this.ModuleAssembly != null)
                {
                    var manifestResourceNames = this.ModuleAssembly.GetManifestResourceNames();
                    for (var i = 0; i < manifestResourceNames.Length; i++)
                    {
                        var manifestResourceName = manifestResourceNames[i];
                        if (IsShortNameFile(manifestResourceName))
                        {
                            continue;
                        }

                        // Only resources ending in .xliff reach the stream reader.
                        if (!manifestResourceName.EndsWithNoCase(".xliff"))
                        {
                            continue;
                        }

                        try
                        {
                            if (!ProcessXliffStream(this.ModuleAssembly.GetStream(manifestResourceName)))
                            {
                                return true;
                            }
                        }
                        catch (Exception exception)
                        {
                            Tracer.Warning(exception, $"Failed to enumerate '{manifestResourceName}'.");
                        }
                    }
                }

                return false;
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, "EnumerateXliff error");
            }

            return false;
        }

        // Loads or looks up the right dictionary and opens it to resolve string keys.
        private Boolean OpenDictionaryReader(String language)
        {
            TimeElapsed timeElapsed;
            try
            {
                var interpolatedStringHandler = $"Opening '{this.ModuleName}' dictionary for '{language}'...";
                Tracer.Trace(interpolatedStringHandler);

                timeElapsed = new TimeElapsed();
                this.FastDictionaryReader.Close();

                // For module "Core" and language "de" this is "Core.de.loc" inside the
                // FastDictionary temp folder.
                var filePath = this.GetCacheFilePath(language);
                if (File.Exists(filePath))
                {
                    if (this.FastDictionaryReader.Open(filePath))
                    {
                        interpolatedStringHandler = $"Opened dictionary '{filePath}' i ({this.FastDictionaryReader.Count} entries) for '{language}' in {(Single)timeElapsed.TotalMilliseconds}ms!";
                        Tracer.Trace(interpolatedStringHandler);

                        return true;
                    }
                }

                // A cache file that exists but fails to open is removed here and rebuilt below.
                IoHelpers.DeleteFile(filePath);
                var fastDictionaryWriter = new FastDictionaryFileWriter();
                try
                {
                    if (fastDictionaryWriter.Create(filePath))
                    {
                        // Every source is visited because the callback always returns true; only
                        // pairs from sources whose folder name equals the language, ignoring case,
                        // are written.
                        this.EnumerateXliffFiles((stream, folderName) =>
                        {
                            if (folderName.EqualsNoCase(language))
                            {
                                foreach (var pair in XliffDictionary.EnumerateStream(stream))
                                {
                                    fastDictionaryWriter.Add(pair.Key, pair.Value);
                                }
                            }

                            return true;
                        });

                        if (this.ModuleAssembly != null)
                        {
                            try
                            {
                                var manifestResourceNames = this.ModuleAssembly.GetManifestResourceNames();
                                for (var i = 0; i < manifestResourceNames.Length; i++)
                                {
                                    var manifestResourceName = manifestResourceNames[i];
                                    // Only the first resource ending in .resources is read, since
                                    // the loop breaks after it.
                                    if (!manifestResourceName.EndsWithNoCase(".resources"))
                                    {
                                        continue;
                                    }

                                    // Dropping the extension gives the base name that
                                    // ResourceManager expects.
                                    var resourceManager = new ResourceManager(Path.ChangeExtension(manifestResourceName, null), ModuleAssembly);
                                    // tryParents is false, so only entries for this exact culture
                                    // are copied, not those of its neutral or invariant parents.
                                    var resourceSet = resourceManager.GetResourceSet(LocalizationEngine.GetCultureInfo(language), createIfNotExists: true, tryParents: false);
                                    if (resourceSet != null)
                                    {
                                        foreach (DictionaryEntry table in resourceSet)
                                        {
                                            // Non-string keys and values, such as images, are
                                            // skipped.
                                            if (!(table.Key is String key))
                                            {
                                                continue;
                                            }

                                            if (!(table.Value is String value))
                                            {
                                                continue;
                                            }

                                            fastDictionaryWriter.Add(key, value);
                                        }
                                    }

                                    resourceManager.ReleaseAllResources();

                                    break;
                                }
                            }
                            catch (Exception exception)
                            {
                                Tracer.Warning(exception, $"Failed to load '{this.ModuleName}.resources' but this may not be a problem.");
                            }
                        }

                        // The writer is closed before EntryCount is read and before the reader
                        // opens the same path.
                        fastDictionaryWriter.Close();

                        // If the generate dictionary is empty (no localized entries).
                        if (fastDictionaryWriter.EntryCount == 0)
                        {
                            interpolatedStringHandler = $"No localized strings were nonempty key/value pairs in '{language}' source, generated dictionary is empty ({(Single)timeElapsed.TotalMilliseconds}ms)!";
                            Tracer.Verbose(interpolatedStringHandler);
                            // With no entries the file is removed and the reader stays closed, so
                            // every lookup returns its key; the next call rebuilds again.
                            IoHelpers.DeleteFile(filePath);

                            return true;
                        }
                    }
                }
                finally
                {
                    // Runs on every exit from the try block, including the early return for an
                    // empty dictionary.
                    fastDictionaryWriter?.Dispose();
                }
                if (this.FastDictionaryReader.Open(filePath))
                {
                    interpolatedStringHandler = $"Opened generated dictionary iii ({this.FastDictionaryReader.Count} entries) for '{language}' in {(Single)timeElapsed.TotalMilliseconds}ms!";
                    Tracer.Trace(interpolatedStringHandler);

                    return true;
                }

                interpolatedStringHandler = $"Unable to open generated dictionary ii ({this.FastDictionaryReader.Count} entries) for '{language}' in {(Single)timeElapsed.TotalMilliseconds}ms.";
                Tracer.Verbose(interpolatedStringHandler);

                return true;
            }
            catch (Exception exception)
            {
                var interpolatedStringHandler = $"Unable to open '{language}' cache and/or source dictionary for module '{this.ModuleName}'!";
                Tracer.Warning(exception, interpolatedStringHandler);
            }

            return false;
        }

        /// <summary>
        /// The file name joins module and language with dots, so each module and language pair gets
        /// its own cache file.
        /// </summary>
        private String GetCacheFilePath(String language) => Path.Combine(GetCacheDirectoryPath(), this.ModuleName + "." + language + ".loc");

        public static String GetCacheDirectoryPath() => Path.Combine(Helpers.GetZalbevanTempDirectory(), "FastDictionary");
    }
}
