/*
 * Brings SoftRAID virtual disks online and writable. Start handles disks already present, and
 * media-arrival notifications from the storage service handle later ones; each disk whose device
 * hardware IDs contain "SoftRAID" is set online if offline and read-write if read-only, with
 * errors ignored. Dispose only unsubscribes, leaving the storage service to its owner.
 */
using System;
using System.Linq;
using Devices;
using RocketHelpers;
using Storage;

namespace MacDriveService.Library
{
	class VirtualDiskMountHelper : Disposable
	{
		private readonly IStorageService _storageService;

		public VirtualDiskMountHelper(IStorageService storageService)
		{
			_storageService = storageService;
			_storageService.NotificationsArrived += StorageService_NotificationsArrived;
		}

		protected override void Dispose(bool disposing)
		{
			_storageService.NotificationsArrived -= StorageService_NotificationsArrived;
		}

		private void StorageService_NotificationsArrived(object sender, NotificationEventArgs e)
		{
			// Only MediaArrived notifications are acted on; their disk IDs are copied into an
			// array before any disk is handled.
			var diskIds = e.Notifications.Of(DiskEvent.MediaArrived).Select(d => d.DiskID).ToArray();

			foreach (var diskId in diskIds)
			{
				OnDiskArrived(diskId);
			}
		}

		public void Start()
		{
			foreach (var disk in _storageService.Disks)
			{
				OnDiskArrived(disk);
			}
		}

		private void OnDiskArrived(Guid diskID)
		{
			try
			{
				// A disk not found by its ID gives null and is skipped.
				var disk = _storageService.Disks.TryGet(diskID);
				
				if (disk != null)
				{
					OnDiskArrived(disk);
				}
			}
			catch
			{
			}
		}

		public static bool IsSoftRAIDVirtualDisk(IDevice device)
		{
			return device.HardwareIDs.Any(hwid => hwid.Contains("SoftRAID"));
		}

		public static bool IsSoftRAIDVirtualDisk(IDisk disk)
		{
			return IsSoftRAIDVirtualDisk(disk.DiskInterface.Device);
		}

		private void OnDiskArrived(IDisk disk)
		{
		    if(!IsSoftRAIDVirtualDisk(disk))
		        return;

            try
		    {
		        if (!disk.IsOnline)
		            disk.IsOnline = true;
		        if (disk.IsReadOnly)
		            disk.IsReadOnly = false;
		    }
		    catch
		    {

		    }
		}
	}
}
