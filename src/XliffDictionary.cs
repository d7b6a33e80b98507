/*
 * Reads XLIFF trans-unit entries into an id-to-translation table, where unknown ids come back as
 * themselves. File, resource and stream sources all go through EnumerateStream, which rewinds the
 * stream, requires a body element and yields one pair per target whose id, source and target are
 * all non-empty. ReadStream merges those pairs into the table, so repeated reads accumulate until
 * Clear is called. The static Enumerate methods are lazy iterators: their stream opens on first
 * iteration and closes when the enumeration ends or is disposed.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Xml;

    public class XliffDictionary
    {
        private readonly Dictionary<String, String> _items = new Dictionary<String, String>();

        public Int32 Count => this._items.Count;

        /// <summary>
        /// A missing key is returned unchanged; for example, looking up "Save" with no entry gives
        /// "Save".
        /// </summary>
        public String this[String key]
        {
            get
            {
                if (!this._items.TryGetValue(key, out var value))
                {
                    return key;
                }

                return value;
            }
        }

        public IEnumerable<String> Keys => this._items.Keys;

        public void Clear() => this._items.Clear();

        public XliffDictionary ReadFile(String filePathName)
        {
            using (var stream = new FileStream(filePathName, FileMode.Open, FileAccess.Read))
            {
                this.ReadStream(stream);
            }

            return this;
        }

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
            // Each pair is stored as soon as it is yielded, so an exception partway through keeps
            // the entries already read.
            foreach (var entry in EnumerateStream(stream))
            {
                // Add or replace the old value with a new one
                this._items[entry.Key] = entry.Value;
            }

            return this;
        }

        /// <summary>
        /// Nothing is opened until the caller starts iterating, so a bad path only throws at that
        /// point.
        /// </summary>
        public static IEnumerable<KeyValuePair<String, String>> EnumerateFile(String filePathName)
        {
            using (var stream = new FileStream(filePathName, FileMode.Open, FileAccess.Read))
            {
                foreach (var entry in EnumerateStream(stream))
                {
                    yield return entry;
                }
            }
        }

        public static IEnumerable<KeyValuePair<String, String>> EnumerateResource(Assembly assembly, String resourcePathName)
        {
            assembly.CheckNullArgument(nameof(assembly));

            using (var stream = assembly.GetManifestResourceStream(resourcePathName))
            {
                foreach (var entry in EnumerateStream(stream))
                {
                    yield return entry;
                }
            }
        }

        public static IEnumerable<KeyValuePair<String, String>> EnumerateStream(Stream stream)
        {
            // The stream must support seeking; rewinding makes a stream that was already read from
            // parse from its start.
            stream.Seek(0, SeekOrigin.Begin);

            using (var reader = XmlReader.Create(stream))
            {
                // Any trans-unit elements that come before the body are skipped over by this
                // search.
                if (!reader.ReadToFollowing("body"))
                {
                    throw new InvalidOperationException("Missing <body> in the XLIFF data stream.");
                }

                while (reader.ReadToFollowing("trans-unit"))
                {
                    // These are reset for every unit, so an id or source never carries over into
                    // the next unit.
                    var id = "";
                    var source = "";

                    // The subtree keeps reading inside this trans-unit; disposing it leaves the
                    // outer reader at the unit's end, ready for the next search.
                    using (var subtree = reader.ReadSubtree())
                    {
                        // ReadInnerXml leaves the reader on the node after the element, which the
                        // next round takes as it is instead of reading past it.
                        var isOnNextNode = false;
                        while (isOnNextNode || subtree.Read())
                        {
                            isOnNextNode = false;
                            if (subtree.NodeType != XmlNodeType.Element)
                            {
                                continue;
                            }

                            // The subtree's first element is the trans-unit itself, so the id is
                            // known before its children are read.
                            if (subtree.Name.EqualsNoCase("trans-unit"))
                            {
                                id = subtree.GetAttribute("id").XmlDecode();
                                continue;
                            }

                            if (subtree.Name.EqualsNoCase("source"))
                            {
                                source = subtree.ReadInnerXml().XmlDecode();
                                isOnNextNode = true;
                                continue;
                            }

                            if (subtree.Name.EqualsNoCase("target"))
                            {
                                var target = subtree.ReadInnerXml().XmlDecode();
                                isOnNextNode = true;
                                // A target that comes before its source is dropped, because source
                                // is still empty at that point; each further valid target yields
                                // another pair.
                                if (String.IsNullOrEmpty(id) || String.IsNullOrEmpty(source) || String.IsNullOrEmpty(target))
                                {
                                    continue;
                                }

                                yield return new KeyValuePair<string, string>(id.XmlDecode(), target.XmlDecode());
                            }
                        }
                    }
                }
            }
        }
    }
}
