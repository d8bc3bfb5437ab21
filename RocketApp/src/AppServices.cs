using System.Windows;

namespace RocketApp
{
    /// <summary>
    /// A service started with the WPF application; the bool reports whether it started.
    /// </summary>
    public interface IAppService
    {
        bool Start(Application app);
    }

    /// <summary>
    /// Orders service startup relative to creation of the user interface.
    /// </summary>
    public enum AppServicePriority
    {
        BeforeUI = 0,
        AfterUI = 1,
        Last = 2,
    }

    /// <summary>
    /// A service whose Start is called by a collection instead of the application.
    /// </summary>
    public interface IBackgroundService
    {
        void Start();
    }

    public interface IBackgroundServiceCollection
    {
        /// <summary>
        /// Returns the collection so registrations can be chained.
        /// </summary>
        IBackgroundServiceCollection Add<TService>()
            where TService : IBackgroundService;

        void Start();
    }
}
