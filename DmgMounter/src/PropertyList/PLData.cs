/*
 * Holds a plist data element's bytes, decoded from base64 once at construction; malformed text
 * throws FormatException.
 */
using System;
using System.Xml.Linq;

namespace DmgMounter.PropertyList
{
    internal class PLData : PLElement
    {
        public PLData(XElement element)
        {
            Value = Convert.FromBase64String(element.Value);
        }

        public byte[] Value { get; }

        public static implicit operator byte[] (PLData s)
        {
            return s.Value;
        }
    }
}
