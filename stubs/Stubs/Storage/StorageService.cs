// Stand-in for the maker's Storage and Devices libraries (Windows disk management). The disks are
// the files <disk GUID>.disk in the folder that STORAGE_DISKS names, each with the lines
// HardwareIDs=<id>;<id>..., IsOnline=True|False and IsReadOnly=True|False. Setting IsOnline or
// IsReadOnly writes the file back; a file added while it runs raises MediaArrived.
using Devices;
using Stubs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Devices
{
    public interface IDevice
    {
        string[] HardwareIDs { get; }
    }
}

namespace Storage
{
    public enum DiskEvent
    {
        MediaArrived,
    }

    public class DiskNotification
    {
        public DiskNotification(DiskEvent diskEvent, Guid diskID)
        {
            Event = diskEvent;
            DiskID = diskID;
        }

        public DiskEvent Event { get; }
        public Guid DiskID { get; }
    }

    public static class DiskNotificationExtensions
    {
        public static IEnumerable<DiskNotification> Of(this IEnumerable<DiskNotification> notifications, DiskEvent diskEvent)
        {
            return notifications.Where(notification => notification.Event == diskEvent);
        }
    }

    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(IEnumerable<DiskNotification> notifications)
        {
            Notifications = notifications;
        }

        public IEnumerable<DiskNotification> Notifications { get; }
    }

    public interface IDiskInterface
    {
        IDevice Device { get; }
    }

    public interface IDisk
    {
        IDiskInterface DiskInterface { get; }
        bool IsOnline { get; set; }
        bool IsReadOnly { get; set; }
    }

    public interface IDiskCollection : IEnumerable<IDisk>
    {
        IDisk TryGet(Guid diskID);
    }

    public interface IStorageService : IDisposable
    {
        IDiskCollection Disks { get; }
        event EventHandler<NotificationEventArgs> NotificationsArrived;
    }

    public class StorageService : IStorageService, IDiskCollection
    {
        private readonly string _folder = Environment.GetEnvironmentVariable("STORAGE_DISKS");
        private readonly HashSet<string> _arrived = new HashSet<string>();
        private FileSystemWatcher _watcher;

        public StorageService()
        {
            if (_folder != null)
            {
                _arrived.UnionWith(Directory.GetFiles(_folder, "*.disk"));
                _watcher = KeyValueFile.Watch(_folder, ".disk", OnDiskFile);
            }
        }

        public IDiskCollection Disks => this;

        public event EventHandler<NotificationEventArgs> NotificationsArrived;

        private void OnDiskFile(string path)
        {
            var disk = Disk.TryRead(path);
            lock (_arrived)
            {
                // A file still being written is read again on its next change.
                if (disk == null || !_arrived.Add(path))
                {
                    return;
                }
            }
            NotificationsArrived?.Invoke(this, new NotificationEventArgs(new[] { new DiskNotification(DiskEvent.MediaArrived, disk.ID) }));
        }

        public IDisk TryGet(Guid diskID) => this.Cast<Disk>().FirstOrDefault(disk => disk.ID == diskID);

        public IEnumerator<IDisk> GetEnumerator()
        {
            var files = _folder == null ? new string[0] : Directory.GetFiles(_folder, "*.disk");
            return files.Select(Disk.TryRead).Where(disk => disk != null).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
            _watcher?.Dispose();
            _watcher = null;
        }

        private class Disk : IDisk, IDiskInterface, IDevice
        {
            private readonly string _path;
            private readonly Dictionary<string, string> _values;

            private Disk(string path)
            {
                _path = path;
                _values = KeyValueFile.Read(path);
                ID = Guid.Parse(Path.GetFileNameWithoutExtension(path));
                HardwareIDs = _values["HardwareIDs"].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                // A file still being written fails here, and is read again on its next change.
                bool.Parse(_values["IsOnline"]);
                bool.Parse(_values["IsReadOnly"]);
            }

            public static Disk TryRead(string path)
            {
                try
                {
                    return new Disk(path);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            public Guid ID { get; }
            public string[] HardwareIDs { get; }
            public IDevice Device => this;
            public IDiskInterface DiskInterface => this;

            public bool IsOnline
            {
                get => bool.Parse(_values["IsOnline"]);
                set => Set("IsOnline", value);
            }

            public bool IsReadOnly
            {
                get => bool.Parse(_values["IsReadOnly"]);
                set => Set("IsReadOnly", value);
            }

            private void Set(string name, bool value)
            {
                _values[name] = value.ToString();
                KeyValueFile.Write(_path, _values);
            }
        }
    }
}
