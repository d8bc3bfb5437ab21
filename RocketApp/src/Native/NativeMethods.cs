using System;
using System.Runtime.InteropServices;

namespace RocketApp.Native
{
    static class NativeMethods
    {
        /// <summary>
        /// Returns false when the system refuses to bring the window to the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// The return value tells whether the window was previously visible, not whether the call
        /// succeeded.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, WindowShowStyle nCmdShow);
    }

    /// <summary>
    /// Values passed as nCmdShow to ShowWindow; the numbers must match the SW_* constants, and
    /// ShowMaximized and Maximize share the value 3.
    /// </summary>
    enum WindowShowStyle : uint
    {
        /// <summary>Hides the window and activates another window.</summary>
        /// <remarks>See SW_HIDE</remarks>
        Hide = 0,

        /// <summary>Activates and displays a window. If the window is minimized or 
        /// maximized, the system restores it to its original size and position.
        /// An application should specify this flag when displaying the window 
        /// for the first time.</summary>
        /// <remarks>See SW_SHOWNORMAL</remarks>
        ShowNormal = 1,

        /// <summary>Activates the window and displays it as a minimized window.</summary>
        /// <remarks>See SW_SHOWMINIMIZED</remarks>
        ShowMinimized = 2,

        /// <summary>Activates the window and displays it as a maximized window.</summary>       
        /// <remarks>See SW_SHOWMAXIMIZED</remarks>
        ShowMaximized = 3,

        /// <summary>Maximizes the specified window.</summary>
        /// <remarks>See SW_MAXIMIZE</remarks>
        Maximize = 3,

        /// <summary>Displays a window in its most recent size and position. 
        /// This value is similar to <see cref="ShowNormal"/>, except the 
        /// window is not activated.</summary>
        /// <remarks>See SW_SHOWNOACTIVATE</remarks>
        ShowNormalNoActivate = 4,

        /// <summary>Activates the window and displays it in its current size and position.</summary>
        /// <remarks>See SW_SHOW</remarks>
        Show = 5,

        /// <summary>Minimizes the specified window and activates the next top-level 
        /// window in the Z order.</summary>
        /// <remarks>See SW_MINIMIZE</remarks>
        Minimize = 6,

        /// <summary>Displays the window as a minimized window. This value is 
        /// similar to <see cref="ShowMinimized"/>, except the 
        /// window is not activated.</summary>
        /// <remarks>See SW_SHOWMINNOACTIVE</remarks>
        ShowMinNoActivate = 7,

        /// <summary>Displays the window in its current size and position. This 
        /// value is similar to <see cref="Show"/>, except the 
        /// window is not activated.</summary>
        /// <remarks>See SW_SHOWNA</remarks>
        ShowNoActivate = 8,

        /// <summary>Activates and displays the window. If the window is minimized or 
        /// maximized, the system restores it to its original size and position. 
        /// An application should specify this flag when restoring a minimized window.</summary>
        /// <remarks>See SW_RESTORE</remarks>
        Restore = 9,

        /// <summary>Sets the show state based on the SW_* value specified in the 
        /// STARTUPINFO structure passed to the CreateProcess function by the 
        /// program that started the application.</summary>
        /// <remarks>See SW_SHOWDEFAULT</remarks>
        ShowDefault = 10,

        /// <summary>Windows 2000/XP: Minimizes a window, even if the thread 
        /// that owns the window is not responding. This flag should only be 
        /// used when minimizing windows from a different thread.</summary>
        /// <remarks>See SW_FORCEMINIMIZE</remarks>
        ForceMinimized = 11
    }
}
