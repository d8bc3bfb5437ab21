/*
 * Reads the 512-byte master boot record at the start of a stream by marshalling it into a struct.
 * It checks the boot signature and returns the byte extent of the first partition entry of type
 * 0xAF. It returns false with zero outputs when either check fails.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DmgMounter.MBR
{
	internal static class MbrParser
	{
		// https://technet.microsoft.com/en-us/library/cc976786.aspx

		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 512)]
		private struct MBR
		{
			/// <summary>
			/// 446 + 4 × 16 + 2 = 512 bytes, matching the declared struct size.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 446)]
			public byte[] BootstrapArea;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			public MBR_PARTITION_ENTRY[] Partitions;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
			public byte[] Signature;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16)]
		private struct MBR_PARTITION_ENTRY
		{
			public byte Status;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
			public byte[] FirstSectorChs;
			public byte PartitionType;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
			public byte[] LastSectorChs;
			public uint FirstSectorLBA;
			public uint SectorCount;
		}

		public static bool TryGetFirstVolumeExtent(byte[] streamBytes, out ulong partitionOffset, out ulong partitionSize)
		{
			using (var stream = new MemoryStream(streamBytes))
			{
				return TryGetFirstVolumeExtent(stream, out partitionOffset, out partitionSize);
			}
		}

		public static bool TryGetFirstVolumeExtent(Stream stream, out ulong partitionOffset, out ulong partitionSize)
		{
			partitionOffset = 0;
			partitionSize = 0;

			// Always reads from the start, whatever position the caller left.
			stream.Position = 0;
			var mbr = stream.ReadStruct<MBR>();
			if (mbr.Signature[0] != 0x55
				|| mbr.Signature[1] != 0xAA) return false;

			// The cast to nullable makes FirstOrDefault yield null, not a zeroed entry, when no
			// partition matches.
			var apple_uts = mbr.Partitions
				.Where(p => p.PartitionType == 0xAF) // Apple UTS
				.Cast<MBR_PARTITION_ENTRY?>()
				.FirstOrDefault();

			if (apple_uts.HasValue)
			{
				// Widening before multiplying keeps large sector counts from overflowing uint. For
				// example, LBA 40 and count 1000 give offset 20480 and size 512000.
				partitionOffset = (ulong)apple_uts.Value.FirstSectorLBA * 512;
				partitionSize = (ulong)apple_uts.Value.SectorCount * 512;

				return true;
			}

			return false;
		}
	}
}
