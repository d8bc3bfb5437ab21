/*
 * Holds the telemetry app identifier and the registry key for telemetry settings.
 */
namespace MacDriveTelemetry
{
    internal static class Constants
    {
        public const string AppID = "<TELEMETRY_APP_ID>";
        public const string SettingsRegistryPath = @"SOFTWARE\IXDEFEN\MacDrive\11\Telemetry";
    }
}
