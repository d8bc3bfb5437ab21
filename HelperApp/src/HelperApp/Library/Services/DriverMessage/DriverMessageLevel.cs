#region Using Directives


#endregion


namespace HelperApp.Library.Services.DriverMessage
{
    /// <summary>
    /// Lists all supported trace levels.
    /// </summary>
    internal enum DriverMessageLevel
    {
        /// <summary>
        /// Values run from 0 to 5; a lower number means higher severity.
        /// </summary>
        LogAlways = 0x00,
        Critical = 0x01,
        Error = 0x02,
        Warning = 0x03,
        Informational = 0x04,
        Verbose = 0x05,
    }
}
