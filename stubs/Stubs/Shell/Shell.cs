// Stand-in for the maker's IXDEFEN.Shell library over the Windows shell, which isn't here.
using System.IO;

namespace IXDEFEN.Shell
{
    public class SHFileInfo
    {
        private SHFileInfo(string path)
        {
            DisplayName = Path.GetFileName(path);
        }

        public string DisplayName { get; }

        public static SHFileInfo ForPath(string path) => new SHFileInfo(path);
    }

    public static class DriveNotifications
    {
        /// <summary>
        /// There is no shell here to tell that the drives changed.
        /// </summary>
        public static void SendRefresh()
        {
        }
    }
}
