namespace HelperApp.Library.Services.DriverMessage
{
    /// <summary>
    /// Lists all supported trace Ids.
    /// </summary>
    internal enum DriverMessageID
    {
        /// <summary>
        /// Maximum positive 32-bit value.
        /// </summary>
        TestID = 0x7FFFFFFF
    }
}
