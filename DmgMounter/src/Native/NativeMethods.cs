/*
 * Imports the Win32 calls that get a window's system menu and enable or gray its items, with
 * MF_GRAYED as the graying flag.
 */
using System;
using System.Runtime.InteropServices;

namespace DmgMounter.Native
{
    static class NativeMethods
    {
        internal const uint MF_GRAYED = 0x00000001;

        [DllImport("user32.dll")]
        internal static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        internal static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);
    }
}
