/*
 * Wraps a plist array element as a read-only list. Each child is parsed through PLElement.Parse at
 * construction, so nested dicts and arrays are built recursively. An unsupported child type throws
 * InvalidDataException.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;

namespace DmgMounter.PropertyList
{
    internal class PLArray : PLElement, IReadOnlyList<PLElement>
    {
        private readonly List<PLElement> _list = new List<PLElement>();

        public PLArray(XElement element)
        {
            foreach (var childElement in element.Elements())
            {
                _list.Add(PLElement.Parse(childElement));
            }
        }

        public PLElement this[int index] => _list[index];

        public int Count => _list.Count;

        public IEnumerator<PLElement> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }
    }
}
