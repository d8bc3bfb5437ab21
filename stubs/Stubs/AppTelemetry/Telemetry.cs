// Stand-in for the maker's AppTelemetry library. The telemetry server can't be had here: each
// submitted event goes to Trace with the app id and its properties.
using Microsoft.Win32;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AppTelemetry
{
    public static class Telemetry
    {
        private static string _appId;

        /// <summary>
        /// The settings key may be null when it isn't in the registry.
        /// </summary>
        public static void Start(string appId, RegistryKey settingsKey)
        {
            _appId = appId;
            Trace.WriteLine($"Telemetry started: {appId}, settings {settingsKey?.Name ?? "(none)"}");
        }

        public static TelemetryEvent Event(string name) => new TelemetryEvent(name);

        internal static void Submit(TelemetryEvent telemetryEvent)
        {
            var properties = string.Join(", ", telemetryEvent.Properties.Select(pair => $"{pair.Key}={pair.Value}"));
            Trace.WriteLine($"Telemetry {_appId}: {telemetryEvent.Name} [{properties}]");
        }
    }

    public class TelemetryEvent
    {
        internal TelemetryEvent(string name)
        {
            Name = name;
        }

        internal string Name { get; }
        internal List<KeyValuePair<string, object>> Properties { get; } = new List<KeyValuePair<string, object>>();

        public TelemetryEvent SetProperty(string name, object value)
        {
            Properties.Add(new KeyValuePair<string, object>(name, value));
            return this;
        }

        public void Submit() => Telemetry.Submit(this);
    }
}
