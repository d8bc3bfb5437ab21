/*
 * Names the tray and message icons. Each value carries its application-rooted .ico resource path
 * in a Description attribute.
 */
#region Using Directives

using System.ComponentModel;
using System.Windows;
using System.Windows.Resources;


#endregion

namespace HelperApp.Library.Services
{
    internal enum TaskbarIcon
    {
        /// <summary>
        /// Values are 0 to 5 in declaration order.
        /// </summary>
        [Description("/Resources/TrayIcon.ico")]
        TrayIcon,
        [Description("/Resources/TrayIconWithWarning.ico")]
        TrayIconWithWarning,
        [Description("/Resources/Normal.ico")]
        Normal,
        [Description("/Resources/InformationIcon.ico")]
        Information,
        [Description("/Resources/WarningIcon.ico")]
        Warning,
        [Description("/Resources/StopIcon.ico")]
        Stop

    }
}
