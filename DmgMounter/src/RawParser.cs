using System.Security.Cryptography;

namespace DmgMounter
{
    internal static class RawParser
    {
        /// <summary>
        /// Needs at least 0x402 bytes. Returns true for an APFS container or an HFS/HFS+ volume;
        /// both outputs stay zero.
        /// </summary>
        public static bool TryGetFirstVolumeExtent(byte[] streamBytes, out ulong partitionOffset, out ulong partitionSize)
        {
            partitionOffset = 0;
            partitionSize = 0;

            const uint HFS_SIGNATURE = 0x4244;
            const uint HFS_PLUS_SIGNATURE = 0x482B;
            const uint NXSB_SIGNATURE = 0x4E585342;

            // The signature of an APFS container superblock is at offset 0x20,
            // the signature of an HFS or HFS+ volume header is at offset 0x400.
            var apfsSignature =
                (uint)streamBytes[0x20] << 24 |
                (uint)streamBytes[0x21] << 16 |
                (uint)streamBytes[0x22] << 8 |
                streamBytes[0x23];
            // Both signatures are read big-endian.
            var hfsSignature =
                (uint)streamBytes[0x400] << 8 |
                streamBytes[0x401];

            var isHFS = hfsSignature == HFS_SIGNATURE || hfsSignature == HFS_PLUS_SIGNATURE;

            return isHFS || apfsSignature == NXSB_SIGNATURE;
        }
    }
}
