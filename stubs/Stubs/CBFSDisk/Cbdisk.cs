// Stand-in for the commercial CBFS Disk virtual-disk driver's .NET API, a device that can't be had
// here. Mounting reads the whole disk through the OnGetDiskSize and OnDiskRead handlers, as the
// system would, into the file disk.img in a folder under the temp folder; that folder is the
// mounting point's Name. DeleteStorage removes it. Installing the driver only checks the cab file.
using System;
using System.Collections.Generic;
using System.IO;

namespace callback.CBFSDisk
{
    public class CbdiskGetDiskSizeEventArgs : EventArgs
    {
        public long Size { get; set; }
    }

    public class CbdiskDiskReadEventArgs : EventArgs
    {
        public long Offset { get; set; }
        public byte[] Buffer { get; set; }
        public long BytesToRead { get; set; }
        public long BytesRead { get; set; }
        public int ResultCode { get; set; }
    }

    public class CbdiskMountingPoint
    {
        public string Name { get; set; }
    }

    public class Cbdisk : IDisposable
    {
        private const string ImageFileName = "disk.img";
        private const int BlockSize = 64 * 1024;

        private string _folder;

        public Cbdisk(string runtimeLicense)
        {
        }

        public int StorageCharacteristics { get; set; }
        public int StorageType { get; set; }
        public List<CbdiskMountingPoint> MountingPoints { get; } = new List<CbdiskMountingPoint>();

        public event EventHandler<CbdiskGetDiskSizeEventArgs> OnGetDiskSize;
        public event EventHandler<CbdiskDiskReadEventArgs> OnDiskRead;

        public void Initialize(string productID)
        {
        }

        public void CreateStorage()
        {
            _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cbdisk-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public void MountMedia(int timeout)
        {
            var size = new CbdiskGetDiskSizeEventArgs();
            OnGetDiskSize?.Invoke(this, size);
            using (var image = File.Create(Path.Combine(_folder, ImageFileName)))
            {
                for (long offset = 0; offset < size.Size; offset += BlockSize)
                {
                    var read = new CbdiskDiskReadEventArgs { Offset = offset, Buffer = new byte[BlockSize], BytesToRead = Math.Min(BlockSize, size.Size - offset) };
                    OnDiskRead?.Invoke(this, read);
                    if (read.ResultCode != 0)
                    {
                        throw new IOException($"Reading the disk at {offset} failed.", read.ResultCode);
                    }
                    image.Write(read.Buffer, 0, (int)read.BytesToRead);
                }
            }
        }

        public void AddMountingPoint(string mountingPoint, int flags, long authenticationID)
        {
            MountingPoints.Add(new CbdiskMountingPoint { Name = string.IsNullOrEmpty(mountingPoint) ? _folder : mountingPoint });
        }

        public void DeleteStorage(bool forceUnmount)
        {
            MountingPoints.Clear();
            Directory.Delete(_folder, true);
        }

        public bool Install(string cabPathName, string productID, string pathToInstall, int modulesToInstall, int flags)
        {
            return CheckCab(cabPathName);
        }

        public bool Uninstall(string cabPathName, string productID, string installedPath, int flags)
        {
            return CheckCab(cabPathName);
        }

        /// <summary>
        /// No reboot is needed; a missing cab file fails as the real installer does.
        /// </summary>
        private static bool CheckCab(string cabPathName)
        {
            if (!File.Exists(cabPathName))
            {
                throw new FileNotFoundException("The driver package was not found.", cabPathName);
            }
            return false;
        }

        public void Dispose()
        {
        }
    }
}
