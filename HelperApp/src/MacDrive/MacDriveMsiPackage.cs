/*
 * Holds the MSI upgrade code that identifies the product across installer versions.
 */
namespace MacDrive
{
    internal static class MacDriveMsiPackage
    {
        public const string UpgradeCode = "{B6916668-60EA-4EE6-AC3E-DA8989868EC0}";
    }
}
