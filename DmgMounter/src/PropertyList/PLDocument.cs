/*
 * Parses plist XML bytes and exposes, as Root, the single value element under the document root.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace DmgMounter.PropertyList
{
    internal class PLDocument
    {
        public PLDocument(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            {
                var doc = XDocument.Load(reader);
                // Single throws when the root has no child or more than one.
                Root = PLElement.Parse(doc.Root.Elements().Single());
            }
        }

        public PLElement Root { get; }
    }
}
