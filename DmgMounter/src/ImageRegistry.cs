/*
 * Tracks mounted images across processes with one small XML record per mount in a shared temp
 * folder. Each record is held open with delete-on-close, so it lives as long as the returned
 * handle. IsMounted scans those records for a matching source path. AcquireExclusive serializes
 * launches with a named mutex, so callers can take it, check IsMounted and then Add without
 * another launch slipping in between.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Linq;

namespace DmgMounter
{
    internal static class ImageRegistry
    {
        private static readonly string _tempFolderPath = Path.Combine(Path.GetTempPath(), "ixdefen.macdrive.disk-images");

        internal static IDisposable Add(string imageFilePath, string mountPoint)
        {
            if (!Directory.Exists(_tempFolderPath))
            {
                Directory.CreateDirectory(_tempFolderPath);
            }

            // A fresh GUID per record keeps concurrent mounts from overwriting each other's files.
            var fileName = $"mounted-{Guid.NewGuid():N}.xml";
            var filePath = Path.Combine(_tempFolderPath, fileName);

            {
                var doc = new XDocument(
                    new XElement("DiskImage",
                        new XAttribute("Source", Path.GetFullPath(imageFilePath)),
                        new XAttribute("MountPoint", mountPoint),
                        new XAttribute("ProcessID", Process.GetCurrentProcess().Id)
                    )
                );

                // The record is fully written and closed before it is reopened below, so readers
                // never see a half-written file.
                using (var fs = new FileStream(filePath, FileMode.Create))
                {
                    doc.Save(fs);
                }
            }

            // Read sharing lets other launches read the record while this handle keeps it alive.
            // Disposing the returned stream deletes the file, which is how a mount is
            // unregistered.
            return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
        }
        

        /// <summary>
        /// Waits until no other launch holds the mutex; disposing the result releases it.
        /// </summary>
        internal static IDisposable AcquireExclusive()
        {
            // The Global\ prefix makes the mutex visible across sessions. It starts unowned, so
            // WaitOne blocks until no other holder remains.
            var mutex = new Mutex(initiallyOwned: false, name: @"Global\macdrive.dmgmounter.mount");
            try
            {
                mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // A launch that ended while holding it leaves it owned by this one.
            }
            return new MutexOwnership(mutex);
        }

        private sealed class MutexOwnership : IDisposable
        {
            private readonly Mutex _mutex;

            internal MutexOwnership(Mutex mutex) => _mutex = mutex;

            /// <summary>
            /// ReleaseMutex works only on the thread that acquired the mutex, so dispose on that
            /// same thread.
            /// </summary>
            public void Dispose()
            {
                _mutex.ReleaseMutex();
                _mutex.Dispose();
            }
        }

        internal static bool IsMounted(string imageFilePath, out string existingMountPoint)
        {
            existingMountPoint = default;

            if (!Directory.Exists(_tempFolderPath))
            {
                return false;
            }

            // Normalized the same way Add stores Source. The comparison below is exact and
            // case-sensitive.
            imageFilePath = Path.GetFullPath(imageFilePath);

            foreach (var file in Directory.EnumerateFiles(_tempFolderPath, "mounted-*.xml", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    // Delete sharing is requested alongside read sharing so the record can be
                    // opened while its owner's delete-on-close handle exists.
                    using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096))
                    {
                        var doc = XDocument.Load(fs);
                        var existingImageFilePath = doc.Root.Attribute("Source").Value;
                        if (existingImageFilePath == imageFilePath)
                        {
                            existingMountPoint = doc.Root.Attribute("MountPoint").Value;
                            return true;
                        }
                    }
                }
                catch { }
            }

            return false;
        }
    }
}
