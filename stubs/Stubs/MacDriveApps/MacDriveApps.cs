// Stand-in for the maker's MacDriveAppsLibrary. The suite's other programs aren't part of this
// project, so opening one writes to Trace which it was; the settings are the user's registry values.
using Microsoft.Win32;
using System.Diagnostics;

namespace MacDriveAppsLibrary
{
    public static class MacDriveApps
    {
        public static void ShowMacDrive() => Trace.WriteLine("MacDriveApps: show MacDrive");

        public static void ShowAdvancedOptions() => Trace.WriteLine("MacDriveApps: show advanced options");

        public static void ShowDiskManager() => Trace.WriteLine("MacDriveApps: show Disk Manager");

        public static void ShowDiskRepair(string volumePath) => Trace.WriteLine($"MacDriveApps: show Disk Repair for {volumePath ?? "(no volume)"}");
    }

    public static class MacDriveSettings
    {
        /// <summary>
        /// HKCU\Software\IXDEFEN\MacDrive\11, DWORD ShowWhenDiskConnected; on when it is missing.
        /// </summary>
        public static bool ShowWhenDiskConnected
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\IXDEFEN\MacDrive\11"))
                {
                    return ((key?.GetValue("ShowWhenDiskConnected") as int?) ?? 1) != 0;
                }
            }
        }
    }
}
