/*
 * Owns the service's background workers: storage service, license service, mount usage tracking
 * and the virtual disk mount helper. The tracker shares the license service's license and the
 * mount helper the storage service. Start runs license, tracking, then the helper.
 */
using System;
using Devices;
using MacDriveService.Library.Native;
using MacDriveTelemetry;
using IXDEFEN.NativeIO;
using RenlaVel;
using StorageInfo;
using Storage;
using static MacDriveService.Library.Native.IOCTL;
using LICENSE_INFORMATION = MacDriveService.Library.Native.LICENSE_INFORMATION;

namespace MacDriveService.Library
{
	class BackgroundServices : IDisposable
	{
		private Storage.StorageService _storageService;

		private readonly LicenseService _licenseService;
		private readonly MountUsageTracking _mountUsageTracking;
		private VirtualDiskMountHelper _virtualDiskMountHelper;

		public BackgroundServices()
		{
			_storageService = new Storage.StorageService();

			_licenseService = new LicenseService();
			_mountUsageTracking = new MountUsageTracking(_licenseService.License);
			_virtualDiskMountHelper = new VirtualDiskMountHelper(_storageService);
		}

		public void Start()
		{
			_licenseService.Start();
			_mountUsageTracking.Start();
			_virtualDiskMountHelper.Start();
		}

		~BackgroundServices()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The helper goes first because its Dispose unsubscribes from the storage service,
			// which is disposed last.
			_virtualDiskMountHelper?.Dispose();
			_virtualDiskMountHelper = null;

			_mountUsageTracking.Dispose();
			_licenseService.Dispose();
			_storageService?.Dispose();
			_storageService = null;
		}
	}
}
