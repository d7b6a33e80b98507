/*
 * Writes an XLIFF-style localization file for a plugin: the constructor creates the file and opens
 * the root element, and only Dispose closes it and the file. Between them callers open sections
 * and string groups, write strings into them and close each in reverse order, since every end call
 * just closes the innermost open element. Each text is written once per file, and an optional
 * fake-language mode fills targets from the source text. Static helpers build the output
 * directory, file path and hash-based IDs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;

namespace Zalbevan
{
    public sealed class XliffFileWriter : IDisposable
    {
        public String PluginName { get; }

        /// <summary>
        /// When set, sections get FakeLanguage as target language and each target holds
        /// text.Reverse() instead of being empty.
        /// </summary>
        private readonly Boolean _useFakeLanguage;

        private readonly FileStream _fileStream;

        private readonly XmlWriter _xmlWriter;

        /// <summary>
        /// Every text written so far; WriteString checks it, so repeats are detected by text, not
        /// by ID.
        /// </summary>
        private readonly List<String> _writtenStrings;

        /// <summary>
        /// Starts false and becomes true once the meta-data block is written, so only the first
        /// section carries it.
        /// </summary>
        private Boolean _firstSection;

        public XliffFileWriter(String pluginName, String xliffFilePath, Boolean useFakeLanguage = false)
        {
            this._writtenStrings = new List<String>();
            this.PluginName = pluginName;
            this._useFakeLanguage = useFakeLanguage;

            // FileMode.Create overwrites any existing file, and FileShare.None blocks other opens
            // until Dispose.
            this._fileStream = new FileStream(xliffFilePath, FileMode.Create, FileAccess.Write, FileShare.None);

            // CloseOutput is false, so closing the XmlWriter leaves the file stream open, which is
            // why Dispose closes both.
            this._xmlWriter = XmlWriter.Create(
                this._fileStream,
                new XmlWriterSettings()
                {
                    CloseOutput = false,
                    Indent = true,
                });

            this._xmlWriter.WriteStartDocument();
            this._xmlWriter.WriteStartElement("file");
            this._xmlWriter.WriteAttributeString("xml", "lang", null, "en");
        }

        public void Dispose()
        {
            // Ends the root element opened by the constructor, then the document.
            this._xmlWriter.WriteEndElement();
            this._xmlWriter.WriteEndDocument();

            // The XML buffer is flushed into the stream before the stream itself is flushed and
            // both are closed.
            this._xmlWriter.Flush();
            this._fileStream.Flush();

            this._xmlWriter.Close();
            this._fileStream.Close();

            this._writtenStrings.Clear();
        }

        public void WriteStartSection(String sectionName)
        {
            this._xmlWriter.WriteStartElement("section");
            this._xmlWriter.WriteAttributeString("name", sectionName);

            this._xmlWriter.WriteAttributeString("source-language", LocalizationEngine.DefaultLanguage);
            this._xmlWriter.WriteAttributeString("target-language", this._useFakeLanguage ? LocalizationEngine.FakeLanguage : String.Empty);
            this._xmlWriter.WriteAttributeString("section-attribute", "section-value");

            if (!this._firstSection)
            {
                this._xmlWriter.WriteStartElement("meta-data");

                this._xmlWriter.WriteElementString(
                    "generator",
                    $"{CommonStrings.ZalbevanProcessName} {Helpers.ZalbevanSoftwareVersion}");

                this._xmlWriter.WriteElementString(
                    "generation-date",
                    Tracer.GetDateTime() ?? String.Empty);

                this._xmlWriter.WriteElementString(
                    "generation-session",
                    ScarifTelemetry.Instance?.LogiHostId ?? String.Empty);

                this._xmlWriter.WriteEndElement();

                this._firstSection = true;
            }
            
            // String group
            this._xmlWriter.WriteStartElement("group");
        }

        public void WriteEndSection()
        {
            // Closes the group opened by WriteStartSection and then the section, so any
            // string-group inside must be ended first.
            this._xmlWriter.WriteEndElement(); // End the string group
            this._xmlWriter.WriteEndElement(); // End the section
        }

        public void WriteStartGroup(String groupName)
        {
            this._xmlWriter.WriteStartElement("string-group");
            this._xmlWriter.WriteAttributeString("name", groupName);
        }

        public void WriteEndGroup()
        {
            this._xmlWriter.WriteEndElement();
        }

        public void WriteString(String id, String text, String note)
        {
            // Empty text or text already written is skipped, even under a new ID, so that ID gets
            // no entry.
            if (String.IsNullOrEmpty(text) || this._writtenStrings.Contains(text))
            {
                return;
            }

            this._writtenStrings.Add(text);

            this._xmlWriter.WriteStartElement("string");
            this._xmlWriter.WriteAttributeString("id", id);
            // xml:space="preserve" keeps leading, trailing and repeated whitespace in source and
            // target.
            this._xmlWriter.WriteAttributeString("xml", "space", null, "preserve");

            this._xmlWriter.WriteElementString("source", text);
            this._xmlWriter.WriteElementString("target", this._useFakeLanguage ? text.Reverse() : String.Empty);
            if (!String.IsNullOrEmpty(note))
            {
                this._xmlWriter.WriteElementString("note", note);
            }

            this._xmlWriter.WriteEndElement();
        }

        public void WriteGeneralStrings()
        {
            this.WriteStartGroup("Miscellaneous");

            this.WriteString(ActionString.ToString(this.PluginName, "ZalbevanService", "ResetButtonText"), LocalizationEngine.ResetDisplayNameTemplate, null);

            this.WriteEndGroup();
        }

        public void WriteModeNames(IEnumerable<PluginMode> modes)
        {
            this.WriteStartGroup("Modes");

            foreach (var mode in modes)
            {
                // The null-conditional access treats a null mode as having no name or description,
                // so null entries are skipped and mode.Name is only read for non-null modes.
                if (!String.IsNullOrEmpty(mode?.DisplayName))
                {
                    this.WriteString(ActionString.ToString(this.PluginName, "Mode display name", mode.Name), mode.DisplayName, null);
                }

                if (!String.IsNullOrEmpty(mode?.Description))
                {
                    this.WriteString(ActionString.ToString(this.PluginName, "Mode description", mode.Name), mode.Description, null);
                }
            }

            this.WriteEndGroup();
        }

        public void WriteGroupNames(IEnumerable<String> groupNames)
        {
            this.WriteStartGroup("Action Groups");

            foreach(var groupName in groupNames)
            {
                if (!String.IsNullOrEmpty(groupName))
                {
                    // The ID is built from CreateStringHash of the name, while the name itself is
                    // written as the source text.
                    this.WriteString(ActionString.ToString(this.PluginName, "ActionGroupName", CreateStringHash(groupName)), groupName, null);
                }
            }

            this.WriteEndGroup();
        }

        public void WriteResourceStrings(System.Reflection.Assembly assembly, String entityName)
        {
            this.WriteStartGroup("String resources");


            var resxFileName = assembly.FindFile("Resources.resx");
            if (!String.IsNullOrEmpty(resxFileName))

            {
                Tracer.Trace($"[Resources] entityName={entityName} resourceDirectory={assembly.FullName} resxFileName={resxFileName}");

                var stream = assembly.GetStream(resxFileName);
                // Rewinds so the reader starts at the first byte whatever the stream's current
                // position.
                stream.Seek(0, SeekOrigin.Begin);

                using (var reader = new System.Resources.ResourceReader(stream))
                {
                    foreach (System.Collections.DictionaryEntry entry in reader)
                    {
                        var key = entry.Key as String;
                        var value = entry.Value as String;
                        // Only entries whose key and value are both strings are written; all
                        // others are skipped.
                        if (key is null || value is null)
                        {
                            continue;
                        }

                        // These IDs use entityName rather than PluginName.
                        this.WriteString(ActionString.ToString(entityName, "String resources", key), value, null);
                    }
                }
            }

            // The group is closed even when no Resources.resx is found, leaving an empty
            // string-group.
            this.WriteEndGroup();
        }

        public static String CreateXliffDirectoryPath(String directoryExtension)
        {
            return Path.Combine(Helpers.GetZalbevanDataDirectory(), "Plugin Localization Project" + directoryExtension);
        }

        public static String CreateXliffFilePath(String directoryPath, String fileName, PluginImageSize pluginImageSize = PluginImageSize.Unspecified, Boolean useFakeLanguage = false)
        {
            // Creates the directory as a side effect, so callers need not.
            IoHelpers.EnsureDirectoryExists(directoryPath);

            var imageSizeExtension = pluginImageSize == PluginImageSize.Unspecified ? String.Empty : "." + pluginImageSize.GetFolderName();
            var languageTag = useFakeLanguage ? "." + LocalizationEngine.FakeLanguage : String.Empty;

            // Example: fileName "Keys" with size Unspecified and fake language off gives
            // directoryPath/Keys.xliff; a size inserts its folder name and fake language its tag,
            // in that order, before ".xliff".
            return Path.Combine(directoryPath, fileName + imageSizeExtension + languageTag + ".xliff");
        }

        /// <summary>
        /// Lowercase hex of the hash padded to at least 16 digits, followed by the text length in
        /// decimal, so "Media" yields the hex digits and then "5".
        /// </summary>
        public static String CreateStringHash(String text) => $"{text.GetKnuthHash():x016}{text.Length}";
    }
}
