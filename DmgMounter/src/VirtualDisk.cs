/*
 * Presents a disk image as a system disk through the Cbdisk component. The constructor wires the
 * component's size and read events to the image. Mount creates the storage, mounts the media and
 * returns the first mounting point's name. Disposal deletes that storage and tells the shell that
 * drives changed. Static helpers install or remove the driver from a cab file beside the
 * executable.
 */
using callback.CBFSDisk;
using IXDEFEN.Shell;
using RocketHelpers;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;

namespace DmgMounter
{
    internal class VirtualDisk : Disposable
    {
        private const string _license = "YOUR_CBFS_DISK_LICENSE_KEY";
        private const string _productID = "{B6916668-60EA-4EE6-AC3E-DA8989868EC0}";

        private readonly Cbdisk _disk;
        private readonly DmgImage _dmgImage;
        private bool _storageCreated;

        public VirtualDisk(DmgImage dmgImage)
        {
            _dmgImage = dmgImage;
            _disk = new Cbdisk(_license);
            _disk.StorageCharacteristics = 2;
            _disk.StorageType = 0;
            // Reads are served only by this handler, which forwards to the image. The disk reports
            // the image's size.
            _disk.OnDiskRead += Disk_OnDiskRead;
            _disk.OnGetDiskSize += Disk_OnGetDiskSize;
        }

        private void Disk_OnGetDiskSize(object sender, CbdiskGetDiskSizeEventArgs e)
        {
            e.Size = _dmgImage.Size;
        }

        private void Disk_OnDiskRead(object sender, CbdiskDiskReadEventArgs e)
        {
            try
            {
                // Each request's offset, buffer and length go straight to the image, and the count
                // it returns is reported as read.
                e.BytesRead = _dmgImage.ReadVolume((ulong)e.Offset, e.Buffer, (uint)e.BytesToRead);
            }
            catch (Exception ex)
            {
                // The exception's HResult becomes the request's result code, so the read fails
                // instead of throwing into the component.
                e.ResultCode = ex.HResult;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The flag limits DeleteStorage to disks that got past CreateStorage. Disposing an
            // unmounted disk only disposes the component.
            if (_storageCreated)
            {
                _disk.DeleteStorage(true);
                _storageCreated = false;
            }
            _disk.Dispose();
            DriveNotifications.SendRefresh();
        }

        /// <summary>
        /// The cab is resolved next to the executing assembly, not the working directory.
        /// </summary>
        private static string CabFilePath => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "cbdisk.cab");
        internal static void InstallDrivers()
        {
            using (var disk = new Cbdisk(_license))
            {
                disk.Install(CabFilePath, _productID, string.Empty, 2, 1);
            }
        }

        internal static void UninstallDrivers()
        {
            using (var disk = new Cbdisk(_license))
            {
                disk.Uninstall(CabFilePath, _productID, string.Empty, 0);
            }
        }

        internal string Mount()
        {
            // The order matters: initialize, create storage, mount media, then add the mounting
            // point. The flag is set right after creation, so a later failure still deletes the
            // storage on dispose.
            _disk.Initialize(_productID);
            _disk.CreateStorage();
            _storageCreated = true;
            _disk.MountMedia(10_000);
            _disk.AddMountingPoint(string.Empty, 0x40010000, 0);
            var mountPoint = _disk.MountingPoints.FirstOrDefault().Name;

            // The delayed refresh runs in the background and is not awaited, so Mount returns
            // before it fires.
            Task.Run(async () =>
            {
                // Be sure that the drive got remounted before sending the refresh message
                await Task.Delay(2000);
                DriveNotifications.SendRefresh();
            });

            return mountPoint;
        }
    }
}
