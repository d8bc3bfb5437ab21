/*
 * Dispatches on a single command-line argument. Two switches install or uninstall the virtual disk
 * drivers and exit at once. A plain path opens a mounting window and starts mounting that image.
 */
using System;
using System.Windows;

namespace DmgMounter
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (e.Args.Length == 1 && e.Args[0] == "/installdriver")
            {
                VirtualDisk.InstallDrivers();
                Shutdown();
                return;
            }
            else if (e.Args.Length == 1 && e.Args[0] == "/uninstalldriver")
            {
                VirtualDisk.UninstallDrivers();
                Shutdown();
                return;
            }
            else if (e.Args.Length == 1 && !e.Args[0].StartsWith("/"))
            {
                var filePath = e.Args[0];
                var window = new MountingWindow(IXDEFEN.Shell.SHFileInfo.ForPath(filePath).DisplayName);
                window.Show();
                // Returns without waiting for the mount. The window closes itself on failure, and
                // its closing shuts the app down.
                window.MountAsync(filePath);
                return;
            }

            // No arguments, several arguments or an unknown switch end startup with an exception.
            throw new ArgumentException();
        }
    }
}
