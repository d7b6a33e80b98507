namespace Zalbevan
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Resources;
    using System.Text.RegularExpressions;

    public sealed class FastDictionaryEngine : IDisposable
    {
        public const String AfterLoadExtension = "AfterLoad";

        public const String BeforeUnloadExtension = "BeforeUnload";

        private readonly String moduleName;

        private readonly DirectoryInfo localizationDirectoryInfo;

        private readonly Assembly assembly;

        /// <summary>
        /// Filled by UpdateSupportedLanguages with LocalizationEngine.DefaultLanguage at index 0,
        /// followed by languages in the order their files were found; comparisons against it ignore
        /// case.
        /// </summary>
        private readonly List<String> supportedLanguages;

        private readonly String fallbackLanguage;

        /// <summary>
        /// One reader is reused for every language: OpenDictionaryReader closes it before opening
        /// the next cache file.
        /// </summary>
        private readonly FastDictionaryFileReader fastDictionary;

        private String currentLanguage;
        public String CurrentLanguage { get => currentLanguage; private set => currentLanguage = value; }

        private CultureInfo currentCultureInfo;
        public CultureInfo CurrentCultureInfo { get => currentCultureInfo; private set => currentCultureInfo = value; }

        public FastDictionaryEngine(String moduleName, DirectoryInfo localizationDirectoryInfo, Assembly assembly, String language)
        {
            this.moduleName = moduleName.CheckNullOrEmptyArgument(nameof(moduleName));
            this.localizationDirectoryInfo = localizationDirectoryInfo;
            this.assembly = assembly;
            this.supportedLanguages = [];
            this.UpdateSupportedLanguages();
            this.fastDictionary = new FastDictionaryFileReader();
            // UpdateSupportedLanguages has just put the default language in the list, so the first
            // branch is the one expected here; FirstOrDefault only covers an empty list.
            this.fallbackLanguage = this.supportedLanguages.ContainsNoCase(LocalizationEngine.DefaultLanguage) ? LocalizationEngine.DefaultLanguage : this.supportedLanguages.FirstOrDefault();
            // If the requested language is unknown or fails to open, the fallback is tried; the
            // result of that second attempt is not checked.
            if (!this.SetCurrentLanguage(language))
            {
                _ = this.SetCurrentLanguage(this.fallbackLanguage);
            }
        }

        public void Dispose()
        {
            this.fastDictionary.Dispose();
            this.supportedLanguages.Clear();
            // Removes the cache file named after LocalizationEngine for this module, not the
            // per-language files built by OpenDictionaryReader.
            _ = IoHelpers.DeleteFiles(this.GetCacheFilePath(nameof(LocalizationEngine)));
        }

        public String[] GetSupportedLanguages() => this.supportedLanguages.ToArray();

        public Boolean IsLanguageSupported(String language) => this.supportedLanguages.ContainsNoCase(language);

        public void UpdateSupportedLanguages()
        {
            this.supportedLanguages.Clear();
            // OnFileParsed adds each language it sees and always returns true, so every file and
            // resource is visited; the return value is discarded.
            _ = this.EnumerateXliffFiles(this.OnFileParsed);
            // Removing and re-inserting keeps the default language at index 0 exactly once, even
            // when no file declares it or a file declares it in different casing.
            this.supportedLanguages.RemoveNoCase(LocalizationEngine.DefaultLanguage);
            this.supportedLanguages.Insert(0, LocalizationEngine.DefaultLanguage);
            Tracer.Verbose($"[{this.moduleName}] SUPPORTED LANGUAGES: {String.Join(", ", this.supportedLanguages)}");
        }

        public Boolean SetCurrentLanguage(String language)
        {
            // Null or empty selects the default language with no dictionary open, so GetString
            // then returns every key unchanged.
            if (String.IsNullOrEmpty(language))
            {
                this.fastDictionary.Close();
                this.CurrentLanguage = LocalizationEngine.DefaultLanguage;
                this.CurrentCultureInfo = LocalizationEngine.GetCultureInfo(this.CurrentLanguage);
                return true;
            }

            // Case-insensitive; the current language is not reloaded while its dictionary is open.
            if (language.EqualsNoCase(this.CurrentLanguage) && this.fastDictionary.IsOpen)
            {
                return true;
            }

            if (!this.IsLanguageSupported(language))
            {
                Tracer.Error($"[{this.moduleName}] UKNOWN LANGUAGE {language}");
                return false;
            }

            // CurrentLanguage and CurrentCultureInfo change only when the dictionary opens; on
            // failure they keep their previous values, although the reader has already been
            // closed.
            if (this.OpenDictionaryReader(language))
            {
                this.CurrentLanguage = language;
                this.CurrentCultureInfo = LocalizationEngine.GetCultureInfo(this.CurrentLanguage);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Falls back to the key itself, so an untranslated "OK" is shown as "OK".
        /// </summary>
        public String GetString(String key) => this.TryGetString(key, out var value) ? value : key;

        public Boolean TryGetString(String key, out String value)
        {
            // With no open dictionary (default language or an empty cache), every lookup misses.
            if (this.fastDictionary.IsOpen && this.fastDictionary.TryGetString(key, out value))
            {
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Visits directory files first, then embedded resources, and hands each one to
        /// ParseStream. It returns true only when fileAction returned false and stopped the scan;
        /// otherwise it returns false, including after an outer exception.
        /// </summary>
        private Boolean EnumerateXliffFiles(Func<Stream, String, Boolean> fileAction)
        {
            // Names containing either marker are skipped in both the directory and the resource
            // lists.
            static Boolean IsShortNameFile(String name) => name.ContainsNoCase("AppData~") || name.ContainsNoCase("USERPR~");

            fileAction.CheckNullArgument(nameof(fileAction));
            try
            {
                if (this.localizationDirectoryInfo?.Exists == true)
                {
                    foreach (var fileInfo in this.localizationDirectoryInfo.EnumerateFiles("*.xlf"))
                    {
                        if (IsShortNameFile(fileInfo.Name))
                        {
                            continue;
                        }
                        // An unreadable or malformed file is logged and skipped, so one bad file
                        // does not stop the scan.
                        try
                        {
                            if (!ParseStream(fileInfo.OpenRead(), fileAction))
                            {
                                return true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Tracer.Warning(ex, "[" + this.moduleName + "] LocalizationEngine EXCEPTION: " + fileInfo.FullName + ". Skipping.");
                        }
                    }
                }

                if (this.assembly is not null)
                {
                    foreach (var resourceName in this.assembly.GetManifestResourceNames())
                    {
                        // Manifest resource names are matched on their .xlf ending, because
                        // GetManifestResourceNames lists every embedded resource.
                        if (!resourceName.EndsWithNoCase(".xlf"))
                        {
                            continue;
                        }
                        if (IsShortNameFile(resourceName))
                        {
                            continue;
                        }
                        try
                        {
                            if (!ParseStream(this.assembly.GetStream(resourceName), fileAction))
                            {
                                return true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Tracer.Warning(ex, "[" + this.moduleName + "] LocalizationEngine EXCEPTION: " + resourceName + ". Skipping.");
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "LocalizationEngine EXCEPTION");
            }
            return false;
        }

        private Boolean OpenDictionaryReader(String language)
        {
            try
            {
                // Every successful path below returns this value; false comes only from the catch
                // block.
                const Boolean IS_ADD_RESOURCE = true;

                Tracer.Trace($"[{this.moduleName}] Load {language}.");
                var timeElapsed = new TimeElapsed();
                this.fastDictionary.Close();

                var cacheFilePath = this.GetCacheFilePath(language);
                // An existing cache file is opened as is. Its contents are not compared with the
                // source files, so a stale cache stays in use until it is deleted.
                if (File.Exists(cacheFilePath) && this.fastDictionary.Open(cacheFilePath))
                {
                    Tracer.Trace($"[{this.moduleName}] Cache open {language}. elapsed={timeElapsed.TotalMilliseconds:F1}ms");
                    return IS_ADD_RESOURCE;
                }

                // The old file is removed before a new one is written at the same path, either
                // because it failed to open or because it did not exist.
                IoHelpers.DeleteFile(cacheFilePath);
                using (var fastDictionaryWriter = new FastDictionaryFileWriter())
                {
                    if (fastDictionaryWriter.Create(cacheFilePath))
                    {
                        // The callback keeps only streams whose declared language matches,
                        // ignoring case, and returns true so the scan continues through all
                        // sources.
                        _ = this.EnumerateXliffFiles((stream, streamLanguage) =>
                        {
                            if (streamLanguage.EqualsNoCase(language))
                            {
                                foreach (var pair in XliffDictionary.EnumerateStream(stream))
                                {
                                    fastDictionaryWriter.Add(pair.Key, pair.Value);
                                }
                            }
                            return IS_ADD_RESOURCE;
                        });

                        if (this.assembly is not null)
                        {
                            try
                            {
                                foreach (var resourceName in this.assembly.GetManifestResourceNames())
                                {
                                    // Only the first manifest resource ending in .resources is
                                    // read, because of the break below. Its base name is the
                                    // resource name without that extension.
                                    if (resourceName.EndsWithNoCase(".resources"))
                                    {
                                        var resourceManager = new ResourceManager(Path.ChangeExtension(resourceName, null), this.assembly);
                                        // With tryParents false, only strings for this exact
                                        // culture are added; no parent or neutral culture is
                                        // consulted.
                                        var resourceSet = resourceManager.GetResourceSet(LocalizationEngine.GetCultureInfo(language), tryParents: false, createIfNotExists: true);
                                        if (resourceSet is not null)
                                        {
                                            foreach (DictionaryEntry entry in resourceSet)
                                            {
                                                if (entry.Key is String key && entry.Value is String str)
                                                {
                                                    fastDictionaryWriter.Add(key, str);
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
                                Tracer.Warning(ex, "[" + this.moduleName + "] Add resource EXCEPTION:");
                            }
                        }
                        // The writer is closed before EntryCount is checked and before the reader
                        // opens the same path.
                        fastDictionaryWriter.Close();

                        // With no entries the cache file is deleted and the method still reports
                        // success, leaving the dictionary closed. SetCurrentLanguage then accepts
                        // the language, and lookups fall back to the key.
                        if (fastDictionaryWriter.EntryCount == 0)
                        {
                            Tracer.Verbose($"[{this.moduleName}] '{language}' FastDictionary empty. elapsed={timeElapsed.TotalMilliseconds:F1}ms");
                            _ = IoHelpers.DeleteFile(cacheFilePath);
                            return IS_ADD_RESOURCE;
                        }
                    }
                }

                if (this.fastDictionary.Open(cacheFilePath))
                {
                    Tracer.Trace($"[{this.moduleName}] FastDictionary {language}. elapsed={timeElapsed.TotalMilliseconds:F1}ms");
                }
                else
                {
                    Tracer.Verbose($"[{this.moduleName}] FastDictionary loaded {language} with {this.fastDictionary.Count} entries. elapsed={timeElapsed.TotalMilliseconds:F1}ms");
                }

                return IS_ADD_RESOURCE;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "[" + this.moduleName + "] Error with language " + language + ".");
            }
            return false;
        }

        private String GetCacheFilePath(String language)
        {
            // Module "Core" and language "de" give "Core_de.json" in the cache folder.
            return Path.Combine(GetCacheDirectoryPath(), this.moduleName + "_" + language + ".json");
        }

        public static String GetCacheDirectoryPath() => Path.Combine(Helpers.GetZalbevanTempDirectory(), "LocalizationCache");

        private Boolean OnFileParsed(Stream stream, String language)
        {
            if (!this.supportedLanguages.ContainsNoCase(language))
            {
                this.supportedLanguages.Add(language);
            }
            return true;
        }

        internal static Boolean IsShortNamedFile(String path) => path.ContainsNoCase("AppData~") || path.ContainsNoCase("USERPR~");

        private static Boolean ParseStream(Stream stream, Func<Stream, String, Boolean> fileAction)
        {
            using (var streamReader = new StreamReader(stream))
            {
                String line;
                while ((line = streamReader.ReadLine()) != null)
                {
                    if (line.ContainsNoCase("<file "))
                    {
                        var match = Regex.Match(line, "<file [^>]*original=\"([^\"]*)", RegexOptions.IgnoreCase);
                        if (!match.Success || match.Groups.Count != 2)
                        {
                            continue;
                        }

                        var language = match.Groups[1].Value;
                        return fileAction(stream, language);
                    }
                }
            }
            return true;
        }
    }
}
