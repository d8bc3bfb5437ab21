/*
 * Holds a plist string element's text, which includes all descendant text. It converts implicitly
 * to string and prints as that text.
 */
using System.Xml.Linq;

namespace DmgMounter.PropertyList
{
    internal class PLString : PLElement
    {
        public PLString(XElement element)
        {
            Value = element.Value;
        }

        public string Value { get; }

        public static implicit operator string (PLString s)
        {
            return s.Value;
        }

        public override string ToString()
        {
            return Value;
        }
    }
}
