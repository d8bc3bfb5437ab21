/*
 * Keeps the MacDrive drivers told of the license state. The constructor opens the license, leaving
 * License null if that fails, and subscribes to its changes; when state, expiration type or date,
 * or activation changes, the license is reopened, packed into a LICENSE_INFORMATION block and sent
 * by IOCTL to the generic and APFS drivers, and to the RAID bus driver only when neither SoftRAID
 * service key exists. Start launches the verifier and refreshes the license on an STA thread.
 */
using MacDrive;
using MacDriveService.Library.Native;
using Microsoft.Win32;
using IXDEFEN.NativeIO;
using RenlaVel;
using System;
using System.ComponentModel;
using static MacDriveService.Library.Native.IOCTL;
using LICENSE_INFORMATION = MacDriveService.Library.Native.LICENSE_INFORMATION;


namespace MacDriveService.Library
{
	class LicenseService : IDisposable
	{
		private const string SOFTRAID_DRIVER_INSTALL_PATH_0 = @"SYSTEM\CurrentControlSet\Services\SoftRAID";
		private const string SOFTRAID_DRIVER_INSTALL_PATH_1 = @"SYSTEM\CurrentControlSet\Services\SRDisk";

		private LicenseVerifier _licenseVerifier;

		public LicenseService()
		{
			try
			{
				// Any exception leaves License null, and then no verifier is created and no change
				// is ever forwarded to the drivers.
				License = MacDriveLicense.Open();
			}
			catch (Exception)
			{
			}

			if (License != null)
			{
				License.PropertyChanged += License_OnPropertyChanged;
				_licenseVerifier = new LicenseVerifier(License);
			}
		}

		~LicenseService()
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
			if (License != null)
			{
				License.PropertyChanged -= License_OnPropertyChanged;
				License.Dispose();
			}
		}

		public ILicense License { get; }

		public void Start()
		{
			_licenseVerifier?.Start();

			// The refresh runs on its own STA thread, so Start does not wait for it;
			// RefreshLicense swallows its errors, and the returned task is not observed.
			STATask.Run(() =>
			{
				RefreshLicense();
			});
		}

		private void RefreshLicense()
		{
			try
			{
				// Refresh works on a separately opened license handle that is disposed at once,
				// not on License.
				using (var license = MacDriveLicense.Open())
				{
					license.Refresh();
				}
			}
			catch (Exception)
			{
			}
		}

		private void License_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var relevantProperties = new string[]
			{
				nameof(ILicense.State),
				nameof(ILicense.ExpirationType),
				nameof(ILicense.ExpirationDate),
				nameof(ILicense.HasBeenActivated),
			};

			// Any other property name returns early without contacting the drivers.
			var sendToDrivers = Array.Exists(relevantProperties, x => x == e.PropertyName);

			if (!sendToDrivers)
			{
				return;
			}

			SendLicenseToDrivers();
		}

		private static string MACDRIVE_FILE_SYSTEM_PATH_GENERIC = @"\\.\MacDrive";
		private static string MACDRIVE_FILE_SYSTEM_PATH_APFS = @"\\.\MacDriveApfsDriver";
		private static string MACDRIVE_FILE_SYSTEM_PATH_RAID = @"\\.\MacDriveRAIDBusDriver";

		private void SendLicenseToDrivers()
		{
			// The block is built from a freshly opened license handle, not from the instance that
			// raised the event.
			using (var license = MacDriveLicense.Open())
			{
				var data = GenerateLicenseInformation(license);

				using (var generic = NativeFile.OpenDevice(MACDRIVE_FILE_SYSTEM_PATH_GENERIC, NativeFile.DeviceAccessFlags.Full))
				{
					generic.DeviceIoControl(MACDRIVE_IOCTL_SET_DRIVER_PROPERTY, data);
				}

				using (var apfs = NativeFile.OpenDevice(MACDRIVE_FILE_SYSTEM_PATH_APFS, NativeFile.DeviceAccessFlags.Full))
				{
					apfs.DeviceIoControl(MACDRIVE_IOCTL_SET_DRIVER_PROPERTY, data);
				}

				var isSoftRAIDDriverInstalled = IsSoftRAIDDriverInstalled();

				if (!isSoftRAIDDriverInstalled)
				{
					using (var raid = NativeFile.OpenDevice(MACDRIVE_FILE_SYSTEM_PATH_RAID, NativeFile.DeviceAccessFlags.Full))
					{
						raid.DeviceIoControl(MACDRIVE_IOCTL_SET_DRIVER_PROPERTY, data);
					}
				}
			}
		}

		private LICENSE_INFORMATION GenerateLicenseInformation(ILicense license)
		{
			LICENSE_INFORMATION data = new LICENSE_INFORMATION();

			data.Key = DEVPROPKEYS.MACDRIVE_PROPERTY_LICENSE_INFORMATION;

			// VerifyPeriodExpired and OutOfTheBox both map to EXPIRED, Active to OK, and Unknown
			// or any other state to UNKNOWN.
			switch (license.State)
			{
				case LicenseState.VerifyPeriodExpired:
				case LicenseState.OutOfTheBox:
					data.LicenseState = LICENSE_STATE.EXPIRED;
					break;
				case LicenseState.Unknown:
					data.LicenseState = LICENSE_STATE.UNKNOWN;
					break;
				case LicenseState.Active:
					data.LicenseState = LICENSE_STATE.OK;
					break;
				default:
					data.LicenseState = LICENSE_STATE.UNKNOWN;
					break;
			}

			//from docs: if ILicense.HardExpirationDate is null
			//		  we should set LICENSE_INFORMATION.ExpirationTime to 0
			data.ExpirationTime = (ulong)(license.HardExpirationDate?.ToFileTime() ?? 0);

			return data;
		}

		/// <summary>
		/// The second key is checked only when the first is absent; either one existing counts as
		/// installed.
		/// </summary>
		private bool IsSoftRAIDDriverInstalled()
		{
			bool installed = false;

			if (!installed)
			{
				using (var key = Registry.LocalMachine.OpenSubKey(SOFTRAID_DRIVER_INSTALL_PATH_0))
				{
					if (key != null)
						installed = true;
				}
			}

			if (!installed)
			{
				using (var key = Registry.LocalMachine.OpenSubKey(SOFTRAID_DRIVER_INSTALL_PATH_1))
				{
					if (key != null)
						installed = true;
				}
			}

			return installed;
		}
	}
}
