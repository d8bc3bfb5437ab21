/*
 * Exposes static tray-icon commands that bindings invoke directly. Each one wraps a parameterless
 * delegate that opens a MacDrive window, or closes the tray icon.
 */
#region Using Directives

using System.Windows.Input;

using RocketApp.Commands;

#endregion

namespace HelperApp.Library.Commands
{
    /// <summary>
    /// Collection and description of the supported commands.
    /// </summary>
    public static class AppCommands
    {
        /// <summary>
        /// Tray Icon commands
        /// </summary>
        public static ICommand ShowMacDriveCommand = new DelegateCommand(() => MacDriveAppsLibrary.MacDriveApps.ShowMacDrive());
        public static ICommand ShowOptionsCommand = new DelegateCommand(() => MacDriveAppsLibrary.MacDriveApps.ShowAdvancedOptions());
        public static ICommand ShowDiskManagerCommand = new DelegateCommand(() => MacDriveAppsLibrary.MacDriveApps.ShowDiskManager());
        public static ICommand ShowDiskRepairCommand = new DelegateCommand(() => MacDriveAppsLibrary.MacDriveApps.ShowDiskRepair(null));
        /// <summary>
        /// TaskbarService is resolved from Caliburn.Micro's IoC only when the command runs, so it
        /// must be registered before the command is used.
        /// </summary>
        public static ICommand HideIconCommand = new DelegateCommand(() => Caliburn.Micro.IoC.Get<Services.TaskbarService>().CloseTrayIcon());

    }
}
