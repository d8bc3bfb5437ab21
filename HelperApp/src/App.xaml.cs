/*
 * Registers the app's services as singletons in one Caliburn.Micro container, points IoC at that
 * container, then shows the tray icon and starts the volume service; registration has to finish
 * before anything is resolved.
 */
using System.Windows;
using Caliburn.Micro;
using HelperApp.Library.Services;
using RocketApp;
using StorageInfo;

namespace HelperApp
{
    /// <summary>
    /// Starts as a tray icon; the volume service runs in the background.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Holds every service registered below and is the container that IoC resolves from.
        /// </summary>
        private readonly SimpleContainer _container = new SimpleContainer();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            _container.Singleton<IEventAggregator, EventAggregator>();
            _container.Singleton<IStorageInfoService, StorageInfoService>();
            _container.Singleton<AppSettingsService>();
            _container.Singleton<TaskbarService>();
            _container.Singleton<VolumeInfosService>();
            // AppCommands resolve services through IoC.
            IoC.GetInstance = _container.GetInstance;

            _container.GetInstance<TaskbarService>().ShowTrayIcon();
            // Resolving here returns the single instance registered above.
            _container.GetInstance<VolumeInfosService>().Start();
        }
    }
}
