// Stand-in for the maker's IXDEFEN.NativeIO library (Windows device I/O). A device \\.\<name> is the
// file <name> in the folder that NATIVEIO_DEVICES names: opening a missing one fails as it does
// when the driver isn't loaded, and DeviceIoControl appends the code (4 bytes, little-endian) and
// the structure's bytes to it.
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace IXDEFEN.NativeIO
{
    public enum FILE_DEVICE
    {
        UNKNOWN = 0x22,
    }

    public enum METHOD
    {
        BUFFERED = 0,
    }

    public enum FILE
    {
        ANY_ACCESS = 0,
    }

    public static class Ioctl
    {
        public static int CTL_CODE(FILE_DEVICE deviceType, int function, METHOD method, FILE access)
        {
            return ((int)deviceType << 16) | ((int)access << 14) | (function << 2) | (int)method;
        }
    }

    public class NativeFile : IDisposable
    {
        private const int ERROR_FILE_NOT_FOUND = 2;

        [Flags]
        public enum DeviceAccessFlags
        {
            Full = 3,
        }

        private readonly FileStream _stream;

        private NativeFile(FileStream stream)
        {
            _stream = stream;
        }

        public static NativeFile OpenDevice(string path, DeviceAccessFlags access)
        {
            var file = Path.Combine(Environment.GetEnvironmentVariable("NATIVEIO_DEVICES") ?? ".", path.Substring(@"\\.\".Length));
            if (!File.Exists(file))
            {
                throw new Win32Exception(ERROR_FILE_NOT_FOUND);
            }
            return new NativeFile(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
        }

        public void DeviceIoControl<T>(int code, T data)
            where T : struct
        {
            var bytes = new byte[sizeof(int) + Marshal.SizeOf<T>()];
            BitConverter.GetBytes(code).CopyTo(bytes, 0);
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(data, handle.AddrOfPinnedObject() + sizeof(int), false);
            }
            finally
            {
                handle.Free();
            }
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
        }

        public void Dispose() => _stream.Dispose();
    }
}
