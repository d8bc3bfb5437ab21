/*
 * Opens a UDIF disk image and serves reads of the volume inside it. The constructor rejects
 * encrypted images, reads the koly trailer for the data fork offset and the property list, and
 * turns each blkx table's mish block into chunk entries that map disk byte ranges to stored data.
 * The volume is the first table that RawParser recognizes, or the partition MbrParser finds in it.
 * ReadVolume goes through ReadDisk and GetBlock, which keeps the last decompressed chunk in _block
 * so that reads within one chunk decompress it only once.
 */
using DmgMounter.DMG;
using DmgMounter.MBR;
using DmgMounter.PropertyList;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DmgMounter
{
    /// <summary>
    /// A UDIF disk image (.dmg) and the volume in it: an HFS/HFS+ or APFS table, or the Apple
    /// partition of a table that holds an MBR. Numbers in the image are big-endian.
    /// </summary>
    internal class DmgImage : IDisposable
    {
        /// <summary>
        /// The koly trailer is the file's last 512 bytes: the data fork offset is at 24, and the
        /// property list's offset and length are at 216 and 224.
        /// </summary>
        private const int TrailerSize = 512;
        /// <summary>
        /// Records start at mish offset 204, after the count at 200: type at +0, start sector +8,
        /// sector count +16, stored offset +24, stored length +32.
        /// </summary>
        private const int ChunkRecordSize = 40;

        private readonly Stream _stream;
        private readonly List<ChunkEntry> _chunks = new List<ChunkEntry>();
        private readonly ulong _volumeOffset;
        private ChunkBlock _block;

        private DmgImage(Stream stream)
        {
            _stream = stream;

            var head = ReadFile(0, (int)Math.Min(8, stream.Length));
            var tail = ReadFile(Math.Max(0, stream.Length - 8), (int)Math.Min(8, stream.Length));
            if (Encoding.ASCII.GetString(head) == "encrcdsa" || Encoding.ASCII.GetString(tail) == "cdsaencr")
            {
                throw new EncryptedImageNotSupportedException();
            }

            // A file shorter than the trailer gets a zeroed buffer, which then fails the koly
            // check below.
            var trailer = stream.Length < TrailerSize ? new byte[TrailerSize] : ReadFile(stream.Length - TrailerSize, TrailerSize);
            if (Encoding.ASCII.GetString(trailer, 0, 4) != "koly")
            {
                throw new UnrecognizedImageFormatException();
            }
            var dataForkOffset = ReadUInt64(trailer, 24);
            var plist = new PLDocument(ReadFile((long)ReadUInt64(trailer, 216), (int)ReadUInt64(trailer, 224)));

            var tables = new List<(ulong Offset, ulong Length)>();
            foreach (var entry in plist.Root.AsDict["resource-fork"].AsDict["blkx"].AsArray.Select(element => element.AsDict))
            {
                byte[] mish = entry["Data"].AsData;
                if (Encoding.ASCII.GetString(mish, 0, 4) != "mish")
                {
                    throw new InvalidDataException();
                }
                var firstSector = ReadUInt64(mish, 8);
                // The table's extent in bytes: the start sector at mish 8 and the sector count at
                // mish 16, each multiplied by SectorSize.
                tables.Add((firstSector * ChunkEntry.SectorSize, ReadUInt64(mish, 16) * ChunkEntry.SectorSize));

                var chunkCount = ReadUInt32(mish, 200);
                for (var i = 0; i < chunkCount; i++)
                {
                    // Record offsets step by 40, so chunk 0 is at 204 and chunk 1 at 244.
                    var record = 204 + i * ChunkRecordSize;
                    // Chunk sectors are relative to the table, so firstSector is added:
                    // firstSector 64 with a record start of 8 gives 72 times SectorSize bytes. The
                    // table's data offset (mish 24) and the data fork offset are added by
                    // ReadChunk to find the stored bytes.
                    _chunks.Add(new ChunkEntry
                    {
                        TableName = entry["Name"].AsString,
                        EntryType = (ChunkEntryType)ReadUInt32(mish, record),
                        TargetOffset = (firstSector + ReadUInt64(mish, record + 8)) * ChunkEntry.SectorSize,
                        TargetLength = ReadUInt64(mish, record + 16) * ChunkEntry.SectorSize,
                        CompressedOffset = ReadUInt64(mish, record + 24),
                        CompressedLength = ReadUInt64(mish, record + 32),
                        DataOffset = ReadUInt64(mish, 24),
                        DataForkOffset = dataForkOffset,
                    });
                }
            }

            // The volume is the first table that is one, or the Apple partition of the first
            // table that holds an MBR.
            foreach (var table in tables)
            {
                var first = new byte[0x402];
                // Only as many bytes as the table has are read; for a shorter table, the rest of
                // the buffer stays zero.
                ReadDisk(table.Offset, first, (uint)Math.Min((ulong)first.Length, table.Length));
                // The extent the parser returns is discarded, and the whole table becomes the
                // volume.
                if (RawParser.TryGetFirstVolumeExtent(first, out _, out _))
                {
                    _volumeOffset = table.Offset;
                    Size = (long)table.Length;
                    return;
                }
                if (MbrParser.TryGetFirstVolumeExtent(first, out var partitionOffset, out var partitionSize))
                {
                    // The partition offset is relative to the table, so it is added to the table's
                    // disk offset.
                    _volumeOffset = table.Offset + partitionOffset;
                    Size = (long)partitionSize;
                    return;
                }
            }
            throw new UnrecognizedImageFormatException();
        }

        public static DmgImage FromFile(string path)
        {
            var stream = File.OpenRead(path);
            // If the constructor throws, the stream is closed here; on success, the image owns the
            // stream and Dispose closes it.
            try
            {
                return new DmgImage(stream);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Bytes of the volume.
        /// </summary>
        public long Size { get; }

        /// <summary>
        /// Reads up to count bytes of the volume at offset, stopping at its end.
        /// </summary>
        public uint ReadVolume(ulong offset, byte[] buffer, uint count)
        {
            // Offsets at or past the end read nothing, and count is clamped: Size 1000, offset 900
            // and count 512 read 100 bytes.
            if (offset >= (ulong)Size)
            {
                return 0;
            }
            // The lock serializes reads, since _block and the stream position are shared by every
            // read.
            lock (_chunks)
            {
                return ReadDisk(_volumeOffset + offset, buffer, (uint)Math.Min(count, (ulong)Size - offset));
            }
        }

        public void Dispose()
        {
            _stream.Dispose();
        }

        /// <summary>
        /// Copies chunk by chunk from the disk offset and returns fewer than count bytes when no
        /// chunk covers an offset. The constructor calls it without the lock.
        /// </summary>
        private uint ReadDisk(ulong offset, byte[] buffer, uint count)
        {
            uint read = 0;
            while (read < count)
            {
                var block = GetBlock(offset + read);
                if (block == null)
                {
                    break;
                }
                var size = block.ChunkEntry.SizeInChunkFromAbsoluteExtent(offset + read, count - read);
                Array.Copy(block.Data, block.ChunkEntry.OffsetIntoChunkFromAbsoluteOffset(offset + read), buffer, read, size);
                read += size;
            }
            return read;
        }

        /// <summary>
        /// The chunk holding the disk offset, decompressed once for the reads that follow.
        /// </summary>
        private ChunkBlock GetBlock(ulong offset)
        {
            if (_block == null || !_block.ChunkEntry.ContainsOffset(offset))
            {
                var entry = _chunks.FirstOrDefault(chunk => chunk.ContainsOffset(offset));
                // An entry with TargetLength 0 ends the read: null tells ReadDisk to stop.
                if (entry.TargetLength == 0)
                {
                    return null;
                }
                _block = new ChunkBlock(entry, ReadChunk(entry));
            }
            return _block;
        }

        private byte[] ReadChunk(ChunkEntry entry)
        {
            var stored = new SubStream(_stream, (long)(entry.DataForkOffset + entry.DataOffset + entry.CompressedOffset), (long)entry.CompressedLength);
            stored.Position = 0;
            switch (entry.EntryType)
            {
                case ChunkEntryType.ZeroFill:
                case ChunkEntryType.Ignore:
                    // Zero-fill and ignored chunks read nothing from the file and yield zeros.
                    return new byte[entry.TargetLength];
                case ChunkEntryType.Raw:
                    return ReadAll(stored, entry.TargetLength);
                case ChunkEntryType.Zlib:
                    return ReadAll(new InflaterInputStream(stored), entry.TargetLength);
                case ChunkEntryType.Bzip2:
                    return ReadAll(new BZip2InputStream(stored), entry.TargetLength);
                default:
                    throw new NotSupportedException($"Chunk type 0x{(uint)entry.EntryType:X8} is not supported.");
            }
        }

        /// <summary>
        /// Fills the chunk's full length until the stream ends, so a short stream leaves trailing
        /// zeros. The stream is disposed afterwards.
        /// </summary>
        private static byte[] ReadAll(Stream stream, ulong length)
        {
            using (stream)
            {
                var data = new byte[length];
                var read = 0;
                int count;
                while (read < data.Length && (count = stream.Read(data, read, data.Length - read)) > 0)
                {
                    read += count;
                }
                return data;
            }
        }

        private byte[] ReadFile(long offset, int count)
        {
            var data = new byte[count];
            _stream.Position = offset;
            // This is a single Read, which may return fewer bytes and leave the rest zero; it also
            // moves the shared stream position.
            _stream.Read(data, 0, count);
            return data;
        }

        private static uint ReadUInt32(byte[] data, int offset)
        {
            // Big-endian: the bytes 12 34 56 78 give 0x12345678.
            return (uint)data[offset] << 24 | (uint)data[offset + 1] << 16 | (uint)data[offset + 2] << 8 | data[offset + 3];
        }

        private static ulong ReadUInt64(byte[] data, int offset)
        {
            return (ulong)ReadUInt32(data, offset) << 32 | ReadUInt32(data, offset + 4);
        }
    }
}
