/*
 * Sends a telemetry event for each Mac volume that is mounted. Start creates a storage info
 * service, subscribes to volume arrivals, starts it and then replays the volumes it already knows
 * on a worker task, so volumes present at startup are reported too. Each arrival is checked and
 * reported on its own task. The license may be null, giving an empty state and false flags.
 */
using System;
using MacDrive;
using StorageInfo;
using System.Threading.Tasks;
using System.Diagnostics;
using RenlaVel;
using AppTelemetry;

namespace MacDriveService.Library
{
	class MountUsageTracking : IDisposable
	{
		private readonly ILicense _license;

		private IStorageInfoService _storageInfoService;

		public MountUsageTracking(ILicense license)
		{
			_license = license;
		}

		~MountUsageTracking()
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
			_storageInfoService?.Dispose();
			_storageInfoService = null;
		}

		internal void Start()
		{
			_storageInfoService = new StorageInfoService();
			_storageInfoService.VolumeInfos.VolumeInfoArrived += (s, e) =>
			  {
				  OnVolumeArrived(e.VolumeInfo);
			  };
			_storageInfoService.Start();

			Task.Run(() =>
			{
				ProcessExistingVolumes();
			});
		}

		private void ProcessExistingVolumes()
		{
			foreach (var volumeInfo in _storageInfoService.VolumeInfos)
			{
				OnVolumeArrived(volumeInfo);
			}
		}

		private void OnVolumeArrived(IVolumeInfo volumeInfo)
		{
			Trace.WriteLine(@"Mount detected: " + volumeInfo.Path);

			Task.Run(() =>
			{

				if (volumeInfo.IsMacVolume())
				{
					var macVolume = MacVolume.FromVolumeInfo(volumeInfo);
					var size = NearestPowerOfTwo((ulong)volumeInfo.Capacity);

					// A soft expiration date marks a trial, so "Is activated" and "Is trial" are
					// never both true; with no license (it could not be opened) the state is empty
					// and both are false.
					Telemetry.Event("Volume mounted")
						.SetProperty("Volume: Format", volumeInfo.FileSystemName)
						.SetProperty("License: State", _license?.State)
						.SetProperty("License: Is activated", _license != null && _license.IsActive && !_license.SoftExpirationDate.HasValue)
						.SetProperty("License: Is trial", _license?.SoftExpirationDate.HasValue == true)
						.Submit();
				}
			});
		}

		/// <summary>
		/// Rounds n to the nearer power of two, ties going up. For n = 6: next = 8, pot = 4, 2 ≤ 2,
		/// so 8. For n = 5: 3 &gt; 1, so 4. For n = 0, n − 1 sets every bit, ++ wraps to 0, and 0
		/// is returned.
		/// </summary>
		private static ulong NearestPowerOfTwo(ulong n)
		{
			var next = n;
			--next;
			next |= next >> 1;
			next |= next >> 2;
			next |= next >> 4;
			next |= next >> 8;
			next |= next >> 16;
			next |= next >> 32; // only needed for 64b longs
			++next;

			var pot = next >> 1;

			return ((next - n) <= (n - pot)) ? next : pot;
		}
	}
}
