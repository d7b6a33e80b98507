/*
 * Writes an XLIFF 1.2 file of translatable strings for one plugin, streaming straight to disk
 * through an XmlWriter. The constructor opens the root element and Dispose closes it. In between,
 * calls must nest as sections containing groups containing strings, with each start matched by its
 * end. Strings are deduplicated by text across the whole file. With the fake language chosen, each
 * target is derived from its source text instead of left empty.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Resources;
    using System.Xml;
    using Zalbevan.Service;

    public sealed partial class XliffFileWriter : IDisposable
    {
        // ------------------------------------------------------------

        #region Private Fields

        private readonly bool _useFakeLanguage = false;

        private readonly FileStream _fileStream = null;

        private readonly XmlWriter _xmlWriter = null;

        /// <summary>
        /// Every source text written so far, in any section; a repeated text is skipped even under
        /// a different id.
        /// </summary>
        private readonly List<String> _strings = new List<String>();

        /// <summary>
        /// Set once the first section is started, so only that section carries the header.
        /// </summary>
        private bool _isSectionWritten = false;

        private readonly String _pluginName;

        #endregion

        // ------------------------------------------------------------

        #region Public Properties

        public String PluginName => _pluginName;

        #endregion

        // ------------------------------------------------------------

        #region Constructors, Destuctors

        public XliffFileWriter(String pluginName, String xliffFilePath, bool useFakeLanguage = false)
        {
            _pluginName = pluginName;

            _useFakeLanguage = useFakeLanguage;

            // FileMode.Create truncates an existing file, and FileShare.None keeps other openers
            // out until Dispose closes the stream.
            _fileStream = new FileStream(xliffFilePath, FileMode.Create, FileAccess.Write, FileShare.None);

            _xmlWriter = XmlWriter.Create(_fileStream, new XmlWriterSettings
            {
                CloseOutput = true,
                Indent = true,
            });

            _xmlWriter.WriteStartDocument();
            _xmlWriter.WriteStartElement("xliff");
            _xmlWriter.WriteAttributeString("version", "1.2");
        }

        /// <summary>
        /// The file is complete only after this runs: the root is ended, WriteEndDocument closes
        /// anything still open, and both writers are flushed and closed.
        /// </summary>
        public void Dispose()
        {
            _xmlWriter.WriteEndElement();
            _xmlWriter.WriteEndDocument();

            _xmlWriter.Flush();
            _fileStream.Flush();

            _xmlWriter.Close();
            _fileStream.Close();

            _strings.Clear();
        }

        #endregion

        // ------------------------------------------------------------

        #region Methods

        public void WriteStartSection(String sectionName)
        {
            _xmlWriter.WriteStartElement("file");
            _xmlWriter.WriteAttributeString("original", sectionName);
            _xmlWriter.WriteAttributeString("source-language", LocalizationEngine.DefaultLanguage);
            // Without the fake language, the target-language attribute is written empty rather
            // than omitted.
            _xmlWriter.WriteAttributeString("target-language", _useFakeLanguage ? LocalizationEngine.FakeLanguage : "");

            // The header with tool name and version, time and telemetry host id goes only into the
            // first section; a missing time or host id becomes an empty element.
            if(_isSectionWritten == false)
            {
                _xmlWriter.WriteStartElement("header");
                _xmlWriter.WriteAttributeString("phase-name", "Plugin");
                _xmlWriter.WriteElementString("tool", $"{CommonStrings.ZalbevanProcessName} v{Helpers.ZalbevanSoftwareVersion}");
                _xmlWriter.WriteElementString("date-time", Tracer.GetDateTime() ?? "");
                _xmlWriter.WriteElementString("LogiHostId", ScarifTelemetry.Instance?.LogiHostId ?? "");
                _xmlWriter.WriteEndElement();

                _isSectionWritten = true;
            }

            // The body stays open for groups and strings, and WriteEndSection later ends the body
            // and then the file element.
            _xmlWriter.WriteStartElement("body");
        }

        public void WriteEndSection()
        {
            _xmlWriter.WriteEndElement();
            _xmlWriter.WriteEndElement();
        }

        public void WriteStartGroup(String groupName)
        {
            _xmlWriter.WriteStartElement("group");
            _xmlWriter.WriteAttributeString("resname", groupName);
        }

        public void WriteEndGroup()
        {
            _xmlWriter.WriteEndElement();
        }

        public void WriteString(String id, String text, String note)
        {
            // Empty texts are dropped, as is any text seen before, so only the first id written
            // for a given text is kept.
            if(String.IsNullOrEmpty(text) || _strings.Contains(text))
            {
                return;
            }

            _strings.Add(text);

            _xmlWriter.WriteStartElement("trans-unit");
            _xmlWriter.WriteAttributeString("id", id);
            _xmlWriter.WriteAttributeString("translate", "yes");
            _xmlWriter.WriteElementString("source", text);
            // The fake-language target is produced from the source through Reverse; otherwise the
            // target is empty.
            _xmlWriter.WriteElementString("target", _useFakeLanguage ? text.Reverse() : "");

            if(String.IsNullOrEmpty(note) == false)
            {
                _xmlWriter.WriteElementString("note", note);
            }

            _xmlWriter.WriteEndElement();
        }

        public void WriteGeneralStrings()
        {
            WriteStartGroup(ActionString.PluginStringsEntity);

            // Writes a single entry whose text is the reset display name template, keyed by the
            // plugin name, the plugin-strings entity and that same template.
            WriteString(ActionString.ToString(PluginName, ActionString.PluginStringsEntity, LocalizationEngine.ResetDisplayNameTemplate), LocalizationEngine.ResetDisplayNameTemplate, null);

            WriteEndGroup();
        }

        public void WriteModeNames(IEnumerable<PluginMode> modes)
        {
            WriteStartGroup(ActionString.ModeEntity);

            // A null mode, or an empty display name or description, contributes nothing for that
            // part; the name and the description get separate keys built from the mode's Name.
            foreach(var mode in modes)
            {
                if(String.IsNullOrEmpty(mode?.DisplayName) == false)
                {
                    WriteString(ActionString.ToString(PluginName, ActionString.ModeEntity, mode.Name), mode.DisplayName, null);
                }

                if(String.IsNullOrEmpty(mode?.Description) == false)
                {
                    WriteString(ActionString.ToString(PluginName, ActionString.ModeDescriptionKey, mode.Name), mode.Description, null);
                }
            }

            WriteEndGroup();
        }

        public void WriteGroupNames(IEnumerable<String> groupNames)
        {
            WriteStartGroup(ActionString.ActionGroupEntity);

            foreach(var groupName in groupNames)
            {
                if(String.IsNullOrEmpty(groupName) == false)
                {
                    // Group names have no id of their own, so the key is built from a hash of the
                    // name text.
                    WriteString(ActionString.ToString(PluginName, ActionString.ActionGroupEntity, CreateStringHash(groupName)), groupName, null);
                }
            }

            WriteEndGroup();
        }

        public void WriteResourceStrings(Assembly assembly, String entityName)
        {
            WriteStartGroup(ActionString.ResourceEntity);

            var resourceName = assembly.FindFile("Resources." + LocalizationEngine.DefaultLanguage);

            // Without a default-language resource the group is still written, empty, so the
            // caller's nesting stays balanced.
            if(String.IsNullOrEmpty(resourceName))
            {
                WriteEndGroup();
                return;
            }

            Tracer.Trace($"'{entityName}' <- '{assembly.FullName}' <- '{resourceName}'");

            var stream = assembly.GetStream(resourceName);

            // Rewinds so the ResourceReader starts at the beginning even if the stream was read
            // before.
            stream.Seek(0, SeekOrigin.Begin);

            // Keys here are built from entityName rather than PluginName, unlike the other groups.
            using(var reader = new ResourceReader(stream))
            {
                // Create an enumerator to retrieve the resources.
                var resourceEnumerator = reader.GetEnumerator();

                // Go to the start of the resource.
                resourceEnumerator.Reset();

                // Use the enumerator to list all resources.
                while(resourceEnumerator.MoveNext())
                {
                    // Get the name of a resource.
                    if(resourceEnumerator.Key is not string resKey)
                    {
                        // Entries whose key or value is not a string are skipped.
                        continue;
                    }

                    // Get the value of the string resource.
                    if(resourceEnumerator.Value is not string resValue)
                    {
                        continue;
                    }

                    // Write the xliff entry
                    WriteString(ActionString.ToString(entityName, ActionString.ResourceEntity, resKey), resValue, null);
                }
            }

            WriteEndGroup();
        }

        public static String CreateXliffDirectoryPath(String directoryExtension)
            => Path.Combine(Helpers.GetZalbevanDataDirectory(), XliffDirectoryName + directoryExtension);

        public static String CreateXliffFilePath(String directoryPath, String fileName, PluginImageSize pluginImageSize = PluginImageSize.Width60, bool useFakeLanguage = false)
        {
            // Creates the directory first so the returned path can be opened for writing.
            IoHelpers.EnsureDirectoryExists(directoryPath);

            // The default 60-width size adds no suffix. For fileName "Demo" with another size and
            // the fake language, the name is Demo, an underscore and the size's folder name, an
            // underscore and the fake language code, then the extension.
            var imageSizeSuffix = pluginImageSize == PluginImageSize.Width60 ? "" : $"_{pluginImageSize.GetFolderName()}";
            var fakeLanguageSuffix = useFakeLanguage ? $"_{LocalizationEngine.FakeLanguage}" : "";

            return Path.Combine(directoryPath, $"{fileName}{imageSizeSuffix}{fakeLanguageSuffix}{XliffFileExtension}");
        }

        /// <summary>
        /// Formats the Knuth hash as at least eight uppercase hex digits, then the length after a
        /// literal underscore; a 12-character text gives the hex digits followed by "_12".
        /// </summary>
        public static String CreateStringHash(String text)
            => $"{text.GetKnuthHash():X8}{text.Length:_0}";

        #endregion
    }
}
