namespace RocketApp
{
    /// <summary>
    /// The application's settings, handed to the services that depend on them.
    /// </summary>
    public class AppSettingsService
    {
    }
}
