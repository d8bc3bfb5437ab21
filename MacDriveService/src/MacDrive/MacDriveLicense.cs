/*
 * Opens the MacDrive license stored under a fixed HKLM registry location. TryOpen returns null
 * when the key is absent or opening throws, writing the error to the console.
 */
using System;
using Microsoft.Win32;
using RenlaVel;

namespace MacDrive
{
    internal static class MacDriveLicense
    {
        private const string _path = @"HKLM\Software\IXDEFEN\MacDrive\11\Licenses\macdrive-11";

        public static ILicense Open()
        {
            return License.Open(_path);
        }

        public static ILicense TryOpen()
        {
            try
            {
                if (IsInstalled)
                    return Open();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error opening license file. ");
                Console.WriteLine(e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Registry.LocalMachine is already rooted at HKLM, so the prefix must be removed before
        /// OpenSubKey can find the key.
        /// </summary>
        private static string HklmRelativePath => _path.Replace(@"HKLM\", string.Empty);

        public static bool IsInstalled
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(HklmRelativePath))
                {
                    // Existence of the key alone counts as installed; its values are not read.
                    return key != null;
                }
            }
        }
    }
}
