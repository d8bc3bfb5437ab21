// Stand-in for the maker's StorageInfo library (the Windows volume manager). The volumes are the
// files <name>.volume in the folder that STORAGEINFO_VOLUMES names, each with the lines
// FileSystemName=... and Capacity=<bytes>; the folder <name> beside the file is the volume's root
// and only mount point (no mount point when it is missing). A file added while it runs arrives:
// the arrival goes to Trace, then to the handlers, one at a time.
using Stubs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace StorageInfo
{
    public interface IVolumeInfo
    {
        string Path { get; }
        string[] MountPoints { get; }
        string FileSystemName { get; }
        long Capacity { get; }
    }

    public class VolumeInfoEventArgs : EventArgs
    {
        public VolumeInfoEventArgs(IVolumeInfo volumeInfo)
        {
            VolumeInfo = volumeInfo;
        }

        public IVolumeInfo VolumeInfo { get; }
    }

    public interface IVolumeInfoCollection : IEnumerable<IVolumeInfo>
    {
        event EventHandler<VolumeInfoEventArgs> VolumeInfoArrived;
    }

    public interface IStorageInfoService : IDisposable
    {
        IVolumeInfoCollection VolumeInfos { get; }
        void Start();
    }

    public class StorageInfoService : IStorageInfoService
    {
        private readonly VolumeInfoCollection _volumeInfos = new VolumeInfoCollection(Environment.GetEnvironmentVariable("STORAGEINFO_VOLUMES"));

        public IVolumeInfoCollection VolumeInfos => _volumeInfos;

        public void Start() => _volumeInfos.Start();

        public void Dispose() => _volumeInfos.Dispose();
    }

    internal class VolumeInfoCollection : IVolumeInfoCollection, IDisposable
    {
        private readonly string _folder;
        private readonly HashSet<string> _arrived = new HashSet<string>();
        private FileSystemWatcher _watcher;

        public VolumeInfoCollection(string folder)
        {
            _folder = folder;
        }

        public event EventHandler<VolumeInfoEventArgs> VolumeInfoArrived;

        public void Start()
        {
            if (_folder == null)
            {
                return;
            }
            lock (_arrived)
            {
                _arrived.UnionWith(Directory.GetFiles(_folder, "*.volume"));
            }
            _watcher = KeyValueFile.Watch(_folder, ".volume", OnVolumeFile);
        }

        private void OnVolumeFile(string path)
        {
            var volumeInfo = TryRead(path);
            lock (_arrived)
            {
                // A file still being written is read again on its next change.
                if (volumeInfo == null || !_arrived.Add(path))
                {
                    return;
                }
            }
            Trace.WriteLine($"StorageInfo: volume arrived {path}");
            VolumeInfoArrived?.Invoke(this, new VolumeInfoEventArgs(volumeInfo));
        }

        private static IVolumeInfo TryRead(string path)
        {
            try
            {
                var values = KeyValueFile.Read(path);
                var root = System.IO.Path.ChangeExtension(path, null) + System.IO.Path.DirectorySeparatorChar;
                return new VolumeInfo
                {
                    Path = root,
                    MountPoints = Directory.Exists(root) ? new[] { root } : new string[0],
                    FileSystemName = values["FileSystemName"],
                    Capacity = long.Parse(values["Capacity"]),
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        public IEnumerator<IVolumeInfo> GetEnumerator()
        {
            var files = _folder == null ? new string[0] : Directory.GetFiles(_folder, "*.volume");
            return files.Select(TryRead).Where(volumeInfo => volumeInfo != null).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
            _watcher?.Dispose();
            _watcher = null;
        }

        private class VolumeInfo : IVolumeInfo
        {
            public string Path { get; set; }
            public string[] MountPoints { get; set; }
            public string FileSystemName { get; set; }
            public long Capacity { get; set; }
        }
    }
}
