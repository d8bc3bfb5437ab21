using Microsoft.Win32;
using System;
using System.IO;

namespace Tests
{
    /// <summary>
    /// An HKLM licence key of the test's own whose default value names a licence file in a
    /// folder of its own; both are deleted on Dispose.
    /// </summary>
    internal sealed class LicenceKey : IDisposable
    {
        public LicenceKey(string keyPath = null)
        {
            KeyPath = keyPath ?? @"Software\Tests-" + Guid.NewGuid().ToString("N");
            Folder = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            FilePath = System.IO.Path.Combine(Folder, "licence.lic");
            using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.SetValue("", FilePath);
            }
        }

        public string KeyPath { get; }
        public string Path => @"HKLM\" + KeyPath;
        public string Folder { get; }
        public string FilePath { get; }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
            Directory.Delete(Folder, true);
        }
    }
}
