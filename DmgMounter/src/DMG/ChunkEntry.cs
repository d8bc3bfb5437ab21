/*
 * Describes one chunk of a disk image: where its bytes land in the assembled volume (the target
 * range) and where they sit in the file. Its helpers map an absolute volume offset into that
 * chunk.
 */
using DmgMounter.PropertyList;
using System;
using System.Linq;

namespace DmgMounter.DMG
{
    internal struct ChunkEntry
    {
        public const int SectorSize = 512;

        public string TableName;

        public ChunkEntryType EntryType;

        public ulong TargetOffset;
        public ulong TargetLength;

        public ulong CompressedOffset;
        public ulong CompressedLength;

        public ulong DataOffset;
        public ulong DataForkOffset;

        public override string ToString()
        {
            return $"offset: {TargetOffset:x8}; length: {TargetLength:x8} ({EntryType}/{TableName})";
        }

        public bool ContainsOffset(ulong offset)
        {
            // The range is half-open: TargetOffset 0x1000 with TargetLength 0x200 contains 0x1000
            // through 0x11FF, but not 0x1200.
            return TargetOffset <= offset && TargetOffset + TargetLength > offset;
        }

        public int OffsetIntoChunkFromAbsoluteOffset(ulong offset)
        {
            return (int)(offset - TargetOffset);
        }

        public uint SizeInChunkFromAbsoluteExtent(ulong offset, ulong size)
        {
            var endOffset = TargetOffset + TargetLength;
            // Clamps the request to the chunk's end. Offset 0x1100 and size 0x400 on that entry
            // give 0x1200 - 0x1100 = 0x100 bytes.
            return (uint)(Math.Min(offset + size, endOffset) - offset);
        }
    }
}
