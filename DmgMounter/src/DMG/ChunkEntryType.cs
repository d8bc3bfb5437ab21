namespace DmgMounter.DMG
{
    /// <summary>
    /// How a chunk's sectors are stored in the data fork.
    /// </summary>
    internal enum ChunkEntryType : uint
    {
        ZeroFill = 0x00000000,
        Raw = 0x00000001,
        Ignore = 0x00000002,
        Zlib = 0x80000005,
        Bzip2 = 0x80000006,
        Comment = 0x7FFFFFFE,
        Last = 0xFFFFFFFF,
    }
}
