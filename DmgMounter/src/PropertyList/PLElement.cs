/*
 * Base of the plist node types. Parse picks the subclass from the element's local name, and each
 * As property returns this node as that type, or null when it is another kind.
 */
using System.IO;
using System.Xml.Linq;

namespace DmgMounter.PropertyList
{
    internal abstract class PLElement
    {
        internal static PLElement Parse(XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "dict": return new PLDict(element);
                case "array": return new PLArray(element);
                case "string": return new PLString(element);
                case "data": return new PLData(element);
                // Any other element name, such as integer or true, throws InvalidDataException.
                default: throw new InvalidDataException();
            }
        }

        public PLDict AsDict => this as PLDict;
        public PLArray AsArray => this as PLArray;
        public PLString AsString => this as PLString;
        public PLData AsData => this as PLData;
    }
}
