/*
 * Pairs a chunk table entry with the bytes held for it; both are fixed at construction.
 */
namespace DmgMounter.DMG
{
    internal class ChunkBlock
    {
        public ChunkBlock(ChunkEntry chunkEntry, byte[] data)
        {
            ChunkEntry = chunkEntry;
            Data = data;
        }

        public ChunkEntry ChunkEntry { get; }
        public byte[] Data { get; }
    }
}
