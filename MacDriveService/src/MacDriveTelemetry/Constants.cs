/*
 * Telemetry application ID and the HKLM-relative registry path of the telemetry settings.
 */
namespace MacDriveTelemetry
{
    static class Constants
    {
        public const string AppID = @"TELEMETRY_APP_ID_PLACEHOLDER";
        public const string SettingsRegistryPath = @"SOFTWARE\IXDEFEN\MacDrive\11\Telemetry";
    }
}
