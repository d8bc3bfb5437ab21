/*
 * Reads a struct's marshalled size in bytes and converts them with PtrToStructure. The buffer is
 * pinned so its address stays fixed during the copy and is freed even on failure.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace DmgMounter
{
	internal static class StreamExtensions
	{
		public static TStruct ReadStruct<TStruct>(this Stream stream)
		{
			var requiredSize = Marshal.SizeOf<TStruct>();

			var data = new byte[requiredSize];
			stream.Read(data, 0, requiredSize);

			var gchandle = GCHandle.Alloc(data, GCHandleType.Pinned);
			try
			{
				return Marshal.PtrToStructure<TStruct>(gchandle.AddrOfPinnedObject());
			}
			finally
			{
				gchandle.Free();
			}
		}
	}
}
