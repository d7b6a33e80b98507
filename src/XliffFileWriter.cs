/*
 * Writes a plugin's localizable strings to an XLIFF XML file. The constructor creates the file and
 * opens the root element. Callers then open sections with WriteStartSection, fill them with groups
 * of entries, and close each section with WriteEndSection. Dispose closes the root and the file.
 * Start and end calls must pair up, because each end call closes whatever element is currently
 * innermost. A text already written anywhere in this writer is skipped, so each source string
 * appears once per file.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Resources;
    using System.Xml;

    public sealed class XliffFileWriter : IDisposable
    {
        private readonly Boolean _useFakeLanguage;
        private readonly FileStream _fileStream;
        private readonly XmlWriter _writer;
        /// <summary>
        /// Holds every source text written so far; the duplicate check compares texts, not ids.
        /// </summary>
        private readonly List<String> _savedStrings = new List<String>();
        /// <summary>
        /// Makes the header go only into the first section of the file.
        /// </summary>
        private Boolean _xliffTechnicalInfoWritten;
        private readonly String _pluginName;

        public String PluginName => this._pluginName;

        public XliffFileWriter(String pluginName, String xliffFilePath, Boolean useFakeLanguage = false)
        {
            this._pluginName = pluginName;
            this._useFakeLanguage = useFakeLanguage;

            // FileMode.Create truncates an existing file, and FileShare.None keeps other opens out
            // until Dispose.
            this._fileStream = new FileStream(xliffFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            // CloseOutput is false, so the XmlWriter leaves the FileStream open, and Dispose
            // closes each of them itself.
            this._writer = XmlWriter.Create(this._fileStream, new XmlWriterSettings { CloseOutput = false, Indent = true });

            this._writer.WriteStartDocument();
            this._writer.WriteStartElement(XliffKeys.Xliff);
            this._writer.WriteAttributeString(XliffKeys.Version, XliffKeys.Xliff_1_2);
        }

        public void Dispose()
        {
            // This closes the root opened by the constructor; WriteEndDocument then closes any
            // element still left open before everything is flushed and closed.
            this._writer.WriteEndElement();
            this._writer.WriteEndDocument();
            this._writer.Flush();
            this._fileStream.Flush();
            this._writer.Close();
            this._fileStream.Close();
            this._savedStrings.Clear();
        }

        public void WriteStartSection(String sectionName)
        {
            this._writer.WriteStartElement(XliffKeys.File);
            this._writer.WriteAttributeString(XliffKeys.Original_Capital, sectionName);
            this._writer.WriteAttributeString(XliffKeys.SourceLang, LocalizationEngine.DefaultLanguage);
            // The attribute is always written, with an empty value when the fake language is off.
            this._writer.WriteAttributeString(XliffKeys.PseudoLangLower, this._useFakeLanguage ? LocalizationEngine.FakeLanguage : "");
            this._writer.WriteAttributeString(XliffKeys.DataType, XliffKeys.PlainText);
            // The header records the process name with the software version, a timestamp and the
            // host id, or empty strings when those are null.
            if (!this._xliffTechnicalInfoWritten)
            {
                this._writer.WriteStartElement(XliffKeys.Header);
                this._writer.WriteElementString(XliffKeys.ZalbevanNote, $"{CommonStrings.ZalbevanProcessName} v.{Helpers.ZalbevanSoftwareVersion}");
                this._writer.WriteElementString(XliffKeys.ZalbevanTimestamp, Tracer.GetDateTime() ?? "");
                this._writer.WriteElementString(XliffKeys.LogiHostId, ScarifTelemetry.Instance?.LogiHostId ?? "");
                this._writer.WriteEndElement();
                this._xliffTechnicalInfoWritten = true;
            }
            // The body stays open for groups, so WriteEndSection needs two end calls, one for the
            // body and one for the section element.
            this._writer.WriteStartElement(XliffKeys.Body);
        }

        public void WriteEndSection()
        {
            this._writer.WriteEndElement();
            this._writer.WriteEndElement();
        }

        public void WriteStartGroup(String groupName)
        {
            this._writer.WriteStartElement(XliffKeys.GroupXliff_Capital);
            this._writer.WriteAttributeString(XliffKeys.ResnameXliff, groupName);
        }

        public void WriteEndGroup()
        {
            this._writer.WriteEndElement();
        }

        public void WriteString(String id, String text, String note)
        {
            // Empty text is dropped, and a repeated text keeps only the id it was first written
            // under.
            if (String.IsNullOrEmpty(text) || this._savedStrings.Contains(text))
            {
                return;
            }
            this._savedStrings.Add(text);
            this._writer.WriteStartElement(XliffKeys.TransUnit);
            this._writer.WriteAttributeString(XliffKeys.Id, id);
            this._writer.WriteAttributeString(XliffKeys.Space, XliffKeys.Preserve);
            this._writer.WriteElementString(XliffKeys.Source, text);
            // With the fake language on, the target is built from the source by
            // StringExtensions.Reverse; otherwise the target is left empty for translators.
            this._writer.WriteElementString(XliffKeys.Target, this._useFakeLanguage ? StringExtensions.Reverse(text) : "");
            if (!String.IsNullOrEmpty(note))
            {
                this._writer.WriteElementString(XliffKeys.Note, note);
            }
            this._writer.WriteEndElement();
        }

        public void WriteGeneralStrings()
        {
            this.WriteStartGroup(XliffKeys.GeneralStrings);

            this.WriteString(ActionString.ToString(PluginName, SectionName.General, XliffKeys.ResetDisplayName), LocalizationEngine.ResetDisplayNameTemplate, null);

            this.WriteEndGroup();
        }

        public void WriteModeNames(IEnumerable<PluginMode> modes)
        {
            this.WriteStartGroup(XliffKeys.ModeNames);
            foreach (var mode in modes)
            {
                // The null-conditional skips null modes; display name and description use
                // different section names, so they get distinct ids for the same mode name.
                if (!String.IsNullOrEmpty(mode?.DisplayName))
                {
                    this.WriteString(ActionString.ToString(PluginName, SectionName.Modes, mode.Name), mode.DisplayName, null);
                }
                if (!String.IsNullOrEmpty(mode?.Description))
                {
                    this.WriteString(ActionString.ToString(PluginName, SectionName.ModeNames, mode.Name), mode.Description, null);
                }
            }
            this.WriteEndGroup();
        }

        public void WriteGroupNames(IEnumerable<String> groupNames)
        {
            this.WriteStartGroup(XliffKeys.GroupNames);
            foreach (var groupName in groupNames)
            {
                if (!String.IsNullOrEmpty(groupName))
                {
                    // The id uses CreateStringHash of the name instead of the raw name.
                    this.WriteString(ActionString.ToString(PluginName, SectionName.Groups, CreateStringHash(groupName)), groupName, null);
                }
            }
            this.WriteEndGroup();
        }

        public void WriteResourceStrings(Assembly assembly, String entityName)
        {
            this.WriteStartGroup(SectionName.Resources);
            // When no satellite resources file is found, the group is still opened and closed, but
            // it stays empty.
            var resourcesFile = assembly.FindFile(XliffKeys.SatelliteResourcesFile);
            if (!String.IsNullOrEmpty(resourcesFile))
            {
                Tracer.Trace($"[{entityName}] [{assembly.FullName}] Writing strings from {resourcesFile}");
                var resourceStream = assembly.GetStream(resourcesFile);
                // Rewinds the stream so the ResourceReader starts from the beginning; entries
                // whose key or value is not a string are skipped below.
                resourceStream.Seek(0, SeekOrigin.Begin);
                using (var resourceReader = new ResourceReader(resourceStream))
                {
                    var enumerator = resourceReader.GetEnumerator();
                    enumerator.Reset();
                    while (enumerator.MoveNext())
                    {
                        var key = enumerator.Key as String;
                        if (key == null)
                        {
                            continue;
                        }
                        var value = enumerator.Value as String;
                        if (value == null)
                        {
                            continue;
                        }
                        this.WriteString(ActionString.ToString(entityName, SectionName.Resources, key), value, null);
                    }
                }
            }
            this.WriteEndGroup();
        }

        public static String CreateXliffDirectoryPath(String directoryExtension)
        => Path.Combine(Helpers.GetZalbevanDataDirectory(), XliffKeys.XliffFolder + directoryExtension);

        public static String CreateXliffFilePath(String directoryPath, String fileName, PluginImageSize pluginImageSize = PluginImageSize.Width60, Boolean useFakeLanguage = false)
        {
            IoHelpers.EnsureDirectoryExists(directoryPath);
            // Example: fileName "Strings" at Width60 without the fake language gives "Strings"
            // plus the extension; any other size inserts "_" and its folder name, and the fake
            // language adds "_" and FakeLanguage.
            var sizePart = pluginImageSize == PluginImageSize.Width60 ? "" : "_" + pluginImageSize.GetFolderName();
            var fakeLangPart = useFakeLanguage ? "_" + LocalizationEngine.FakeLanguage : "";
            return Path.Combine(directoryPath, fileName + sizePart + fakeLangPart + XliffKeys.XliffExtensionDot);
        }

        /// <summary>
        /// The id is the Knuth hash in uppercase hex padded to at least 8 digits, followed by the
        /// text length padded to at least 2 digits. For a 10-character text, the id ends with "0A".
        /// </summary>
        public static String CreateStringHash(String text) => $"{text.GetKnuthHash():X8}{text.Length:X2}";

    }
}
