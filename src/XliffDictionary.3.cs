/*
 * Loads XLIFF translation units into an in-memory map from each unit's id attribute to its target
 * text, and answers lookups against that map. The file and embedded-resource readers both pass a
 * stream to EnumerateStream, which pulls id, source and target out of each trans-unit element.
 * ReadStream then stores those pairs, so a later pair with the same id replaces an earlier one.
 * Reads can be chained and keep adding entries until Clear is called.
 */
#pragma warning disable CS1591

namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Xml;

    public class XliffDictionary
    {
        private readonly Dictionary<String, String> _dictionary = new Dictionary<String, String>();

        public Int32 Count => this._dictionary.Count;

        /// <summary>
        /// Missing keys return the key unchanged, so this["Save"] yields "Save" when no unit has
        /// that id.
        /// </summary>
        public String this[String key] => this._dictionary.TryGetValue(key, out var value) ? value : key;

        public IEnumerable<String> Keys => this._dictionary.Keys;

        public void Clear() => this._dictionary.Clear();

        /// <summary>
        /// Returns this so several files can be loaded in a row; entries from later files override
        /// earlier ones with equal ids.
        /// </summary>
        public XliffDictionary ReadFile(String filePathName)
        {
            using var stream = new FileStream(filePathName, FileMode.Open, FileAccess.Read);
            this.ReadStream(stream);
            return this;
        }

        public XliffDictionary ReadResource(Assembly assembly, String resourcePathName)
        {
            assembly.CheckNullArgument(nameof(assembly));
            using var stream = assembly.GetManifestResourceStream(resourcePathName);
            this.ReadStream(stream);
            return this;
        }

        private XliffDictionary ReadStream(Stream stream)
        {
            foreach (var pair in EnumerateStream(stream))
            {
                // Uses indexer assignment rather than Add, so duplicate ids don't throw and the
                // last one read wins.
                this._dictionary[pair.Key] = pair.Value;
            }

            return this;
        }

        /// <summary>
        /// Because this is an iterator, the file is opened only when enumeration starts and is
        /// closed when it finishes or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<KeyValuePair<String, String>> EnumerateFile(String filePathName)
        {
            using var stream = new FileStream(filePathName, FileMode.Open, FileAccess.Read);
            foreach (var pair in EnumerateStream(stream))
            {
                yield return pair;
            }
        }

        /// <summary>
        /// Because this is an iterator, the null check also runs lazily, on the first MoveNext
        /// rather than at call time.
        /// </summary>
        public static IEnumerable<KeyValuePair<String, String>> EnumerateResource(Assembly assembly, String resourcePathName)
        {
            assembly.CheckNullArgument(nameof(assembly));
            using var stream = assembly.GetManifestResourceStream(resourcePathName);
            foreach (var pair in EnumerateStream(stream))
            {
                yield return pair;
            }
        }

        public static IEnumerable<KeyValuePair<String, String>> EnumerateStream(Stream stream)
        {
            // Rewinds first, so the stream must support seeking.
            stream.Seek(0, SeekOrigin.Begin);

            using var reader = XmlReader.Create(stream);
            // Anything before the first xliff element is skipped, and a document without one
            // throws.
            if (!reader.ReadToFollowing("xliff"))
            {
                throw new InvalidOperationException("Not a valid XLIFF file");
            }

            while (reader.ReadToFollowing("trans-unit"))
            {
                // Reset for each unit, so values from one trans-unit never carry into the next.
                var id = "";
                var source = "";
                var target = "";

                using var subtree = reader.ReadSubtree();
                while (subtree.Read())
                {
                    if (subtree.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    // The subtree's first element is the trans-unit itself, so the id is read
                    // before any of its children.
                    if (subtree.Name.EqualsNoCase("trans-unit"))
                    {
                        id = subtree.GetAttribute("id").XmlDecode();
                    }
                    else if (subtree.Name.EqualsNoCase("source"))
                    {
                        source = subtree.ReadInnerXml().XmlDecode();
                    }
                    else if (subtree.Name.EqualsNoCase("target"))
                    {
                        target = subtree.ReadInnerXml().XmlDecode();
                        if (String.IsNullOrEmpty(id) || String.IsNullOrEmpty(source) || String.IsNullOrEmpty(target))
                        {
                            continue;
                        }

                        target = target.XmlDecode();
                    }
                    else
                    {
                        continue;
                    }

                    if (!subtree.Name.EqualsNoCase("target") && !String.IsNullOrEmpty(target) && false)
                    {
                        continue;
                    }

                    // A pair is produced only once id, source and target are all non-empty, so a
                    // unit lacking any of them yields nothing.
                    if (target.Length == 0 || id.Length == 0 || source.Length == 0)
                    {
                        continue;
                    }

                    yield return new KeyValuePair<String, String>(id.XmlDecode(), target);
                    // Cleared so the same unit yields again only if another target element
                    // follows.
                    target = "";
                }
            }
        }
    }
}
