/*
 * Puts an icon in the notification area whose menu runs application commands. ShowTrayIcon builds
 * the menu, loads the icon from a WPF resource whose path comes from an attribute, and keeps the
 * NotifyIcon in _notifyIcon; CloseTrayIcon hides and disposes it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Input;
using HelperApp.Library.Commands;

namespace HelperApp.Library.Services
{
    /// <summary>
    /// The tray icon and its menu of AppCommands.
    /// </summary>
    internal class TaskbarService
    {
        /// <summary>
        /// Null before ShowTrayIcon and after CloseTrayIcon, so a second CloseTrayIcon does
        /// nothing.
        /// </summary>
        private NotifyIcon _notifyIcon;

        public void ShowTrayIcon()
        {
            var menu = new ContextMenuStrip();
            AddMenuItem(menu, "Show MacDrive", AppCommands.ShowMacDriveCommand);
            AddMenuItem(menu, "Options", AppCommands.ShowOptionsCommand);
            AddMenuItem(menu, "Disk Manager", AppCommands.ShowDiskManagerCommand);
            AddMenuItem(menu, "Disk Repair", AppCommands.ShowDiskRepairCommand);
            AddMenuItem(menu, "Hide Icon", AppCommands.HideIconCommand);

            // The icon's resource path is the Description of its TaskbarIcon value.
            var iconPath = typeof(TaskbarIcon).GetField(nameof(TaskbarIcon.TrayIcon)).GetCustomAttribute<DescriptionAttribute>().Description;
            // The resource stream stays open only while the Icon is built from it.
            using (var stream = System.Windows.Application.GetResourceStream(new Uri(iconPath, UriKind.Relative)).Stream)
            {
                _notifyIcon = new NotifyIcon
                {
                    Icon = new Icon(stream),
                    Text = "MacDrive",
                    ContextMenuStrip = menu,
                    Visible = true,
                };
            }
        }

        /// <summary>
        /// Removes the icon from the tray.
        /// </summary>
        public void CloseTrayIcon()
        {
            if (_notifyIcon != null)
            {
                // Hiding the icon first takes it out of the tray before the object is released.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
        }

        private static void AddMenuItem(ContextMenuStrip menu, string text, ICommand command)
        {
            // Each item has no image, and its click runs the command with a null parameter without
            // asking CanExecute.
            menu.Items.Add(text, null, (sender, e) => command.Execute(null));
        }
    }
}
