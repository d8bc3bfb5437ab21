/*
 * Holds the installer upgrade code GUID for the MacDrive package.
 */
namespace MacDrive
{
	static class MacDriveMsiPackage
    {
        public const string UpgradeCode = "{B6916668-60EA-4EE6-AC3E-DA8989868EC0}";
    }
}
