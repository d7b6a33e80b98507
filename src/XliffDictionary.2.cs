namespace Zalbevan
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml;

    /// <summary>
    /// Simple implementation of a XLIFF file parser.
    /// </summary>
    public class XliffDictionary
    {
        private readonly Dictionary<string, string> _keyValuePairs = new Dictionary<string, string>();

		public int Count => this._keyValuePairs.Count;

		/// <summary>
		/// Gets the translated value for a given key.
        /// If the key is not found, the key itself is returned as default value. 
        /// </summary>
        /// <param name="key">Key name.</param>
        /// <returns>Translated value for the given key or default.</returns>
        public string this[string key] => this._keyValuePairs.GetValueOrDefault(key, key);

        /// <summary>
        /// Gets the collection of keys in the dictionary.
        /// </summary>
        public IEnumerable<string> Keys => this._keyValuePairs.Keys;

		/// <summary>
		/// Clears the dictionary of all keys.
		/// </summary>
		public void Clear()
		{
			this._keyValuePairs.Clear();
		}

		/// <summary>
		/// Reads a language file and adds the key-value elements to the <see cref="XliffDictionary"/>.
		/// </summary>
		/// <param name="filePathName">Full path to the file.</param>
		/// <returns>Instance of the <see cref="XliffDictionary"/>.</returns>
		public XliffDictionary ReadFile(String filePathName)
        {
            // Entries are merged into those already loaded, so call Clear first to replace them.
            // Returning this lets reads be chained.
            using(var stream = new FileStream(filePathName, FileMode.Open, FileAccess.Read))
            {
				this.ReadStream(stream);
			}
			return this;
        }

		/// <summary>
		/// Reads a language file using the supplied assembly and adds the key-value elements to the <see cref="XliffDictionary"/>.
		/// </summary>
		/// <param name="assembly">Assembly that contains the embedded resource.</param>
		/// <param name="resourcePathName">Full path to the embedded resource name.</param>
		/// <returns>Instance of the <see cref="XliffDictionary"/>.</returns>
		public XliffDictionary ReadResource(Assembly assembly, String resourcePathName)
        {
            assembly.CheckNullArgument(nameof(assembly));
			using (var stream = assembly.GetManifestResourceStream(resourcePathName))
			{
				this.ReadStream(stream);
			}
			return this;
        }

		private XliffDictionary ReadStream(Stream stream)
		{
			foreach (var entry in EnumerateStream(stream))
			{
				// A key read again overwrites the earlier value, so across several files or
				// resources the last one read wins.
				this._keyValuePairs[entry.Key] = entry.Value;
			}
			return this;
		}

		/// <summary>
		/// Parses a properly formed XLIFF file and returns the key-value pair elements.
		/// </summary>
		/// <param name="filePathName">Full path to the file.</param>
		public static IEnumerable<KeyValuePair<String, String>> EnumerateFile(String filePathName)
        {
			// Because this is an iterator, the file is opened only when enumeration starts and is
			// closed when enumeration ends or the enumerator is disposed.
			using (var stream = new FileStream(filePathName, FileMode.Open, FileAccess.Read))
			{
				foreach (var entry in EnumerateStream(stream))
				{
					yield return entry;
				}
			}
		}

		/// <summary>
		/// Parses a properly formed XLIFF file in an assembly embedded resource and returns the key-value pair elements.
		/// </summary>
		/// <param name="assembly">Assembly that contains the embedded resource.</param>
		/// <param name="resourcePathName">Full path to the embedded resource name.</param>
		public static IEnumerable<KeyValuePair<String, String>> EnumerateResource(Assembly assembly, String resourcePathName)
		{
			// Because this is an iterator, this check runs only when enumeration begins, not at
			// the call.
			assembly.CheckNullArgument(nameof(assembly));
			using (var stream = assembly.GetManifestResourceStream(resourcePathName))
			{
				foreach (var entry in EnumerateStream(stream))
				{
					yield return entry;
				}
			}
		}

		/// <summary>
		/// Parses a properly formed XLIFF stream and returns the key-value pair elements.
		/// </summary>
		/// <param name="stream">Stream that contains the XLIFF data.</param>
		public static IEnumerable<KeyValuePair<String, String>> EnumerateStream(Stream stream)
        {
            // Parsing always starts at the beginning, whatever the current position, so the stream
            // must support seeking.
            stream.Seek(0, SeekOrigin.Begin);

            // Look for key-pair values (lang:trans-unit) from XLIFF data
            using (var reader = XmlReader.Create(stream))
            {
                // Data without an element named xliff is rejected before any entry is
                // yielded.
                if (!reader.ReadToFollowing("xliff"))
                {
                    throw new InvalidOperationException("Invalid XLIFF data.");
                }

                while (reader.ReadToFollowing("file"))
                {
                    // Both values are reset for each file element, so nothing carries over from a
                    // previous file.
                    string sourceLang = "";
                    string targetLang = "";
                    string id = "";
                    // Closing the subtree reader leaves the outer reader on the end of this file
                    // element, so the next ReadToFollowing moves on to the following file.
                    using (var subreader = reader.ReadSubtree())
                    {
                        while (subreader.Read())
                        {
                            if (subreader.NodeType != XmlNodeType.Element)
                            {
                                continue;
                            }
                            if (subreader.Name.EqualsNoCase("file"))
                            {
                                sourceLang = subreader.GetAttribute("source-language").XmlDecode();
                                continue;
                            }
                            if (subreader.Name.EqualsNoCase("trans-unit"))
                            {
                                id = subreader.GetAttribute("id").XmlDecode();
                                continue;
                            }
                            if (subreader.Name.EqualsNoCase("source"))
                            {
                                targetLang = subreader.ReadInnerXml().XmlDecode();
                                continue;
                            }
                            if (!subreader.Name.EqualsNoCase("target"))
                            {
                                continue;
                            }

                            var translation = subreader.ReadInnerXml().XmlDecode();
                            // A target yields an entry only when its file has a non-empty
                            // source-language, a source with text was read before it in this file,
                            // and the target itself has text.
                            if (String.IsNullOrEmpty(sourceLang) ||
                                String.IsNullOrEmpty(targetLang) ||
                                String.IsNullOrEmpty(translation))
                            {
                                continue;
                            }
                            translation = translation.XmlDecode();

                            yield return new KeyValuePair<String, String>(id, translation);
                        }
                    }
                }
            }
        }
    }
}
