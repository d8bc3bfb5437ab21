/*
 * Wraps a volume's info as a Mac volume, and tells Mac volumes apart by their file system name.
 * The name must equal HFS, HFS+, HFSJ, HFSX or APFS exactly, case included.
 */
using System.Linq;
using StorageInfo;

namespace MacDrive
{
    /// <summary>
    /// A volume with a Mac file system.
    /// </summary>
    internal class MacVolume
    {
        private readonly IVolumeInfo _volumeInfo;

        private MacVolume(IVolumeInfo volumeInfo)
        {
            _volumeInfo = volumeInfo;
        }

        public static MacVolume FromVolumeInfo(IVolumeInfo volumeInfo) => new MacVolume(volumeInfo);
    }

    internal static class VolumeInfoExtensions
    {
        private static readonly string[] _macFormats = { "HFS", "HFS+", "HFSJ", "HFSX", "APFS" };

        public static bool IsMacVolume(this IVolumeInfo volumeInfo) => _macFormats.Contains(volumeInfo.FileSystemName);
    }
}
