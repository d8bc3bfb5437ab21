/*
 * Builds a read-only dictionary from a plist dict, whose children alternate key elements and value
 * elements. Values are parsed recursively through PLElement.Parse.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DmgMounter.PropertyList
{
    internal class PLDict : PLElement, IReadOnlyDictionary<string, PLElement>
    {
        private readonly Dictionary<string, PLElement> _dictionary = new Dictionary<string, PLElement>();

        public PLDict(XElement element)
        {
            var children = element.Elements().ToArray();
            // Walks the children in pairs: index 0 is a key and 1 its value, 2 a key and 3 its
            // value. An odd child count makes children[i + 1] throw IndexOutOfRangeException.
            for (int i = 0; i < children.Length; i += 2)
            {
                var keyElement = children[i];
                // A non-key element in a key position rejects the whole dict.
                if (keyElement.Name.LocalName != "key") throw new InvalidDataException();
                var valueElement = children[i + 1];
                // Assigning by indexer means a repeated key keeps its last value instead of
                // throwing.
                _dictionary[keyElement.Value] = Parse(valueElement);
            }
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException; TryGetValue avoids that.
        /// </summary>
        public PLElement this[string key] => _dictionary[key];

        public IEnumerable<string> Keys => _dictionary.Keys;

        public IEnumerable<PLElement> Values => _dictionary.Values;

        public int Count => _dictionary.Count;

        public bool ContainsKey(string key)
        {
            return _dictionary.ContainsKey(key);
        }

        public IEnumerator<KeyValuePair<string, PLElement>> GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }

        public bool TryGetValue(string key, out PLElement value)
        {
            return _dictionary.TryGetValue(key, out value);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }
    }
}
