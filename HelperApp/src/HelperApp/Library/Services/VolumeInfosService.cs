/*
 * Watches for newly arrived volumes and, on Mac-formatted ones, marks a Time Machine backup folder
 * with a shell class ID and can show the Mac drive app. Start hooks the arrival event before
 * starting the storage service. Each arrival is filtered by file-system name. A mounted volume
 * with a Backups.backupdb folder or file at its root gets a hidden Desktop.ini written inside it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Caliburn.Micro;
using StorageInfo;
using RocketApp;
using RocketApp.Attributes;
using HelperApp.Library.Native;
using MacDriveAppsLibrary;

namespace HelperApp.Library.Services
{
    [Singleton]
    internal class VolumeInfosService : IBackgroundService
    {
        /// <summary>
        /// Compared exactly against the CLSID value read back from Desktop.ini, so it decides
        /// whether the file is rewritten.
        /// </summary>
        private const string clsid = "{9FECA9E9-D855-4EEA-9B23-343EC9064537}";

        private readonly IEventAggregator _eventAggregator;
        private readonly IStorageInfoService _storageInfoService;
        private readonly AppSettingsService _settings;

        #region Fields

        /// <summary>
        /// Matched with Contains, so a name must equal an entry exactly, including case.
        /// </summary>
        private string[] macFormats = new[]
        {
            "HFS",
            "HFS+",
            "HFSJ",
            "HFSX",
            "APFS"
        };

        private string[] winFormats = new[]
        {
            "FAT32",
            "exFAT"
        };

        #endregion

        #region Constructors

        public VolumeInfosService(
            IEventAggregator eventAggregator,
            IStorageInfoService storageInfoService,
            AppSettingsService settings)
        {
            _eventAggregator = eventAggregator;
            _storageInfoService = storageInfoService;
            _settings = settings;
        }

        ~VolumeInfosService()
        {
            Dispose(false);
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the storage service whether reached from Dispose or from the finalizer; the
        /// flag is not checked.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _storageInfoService.Dispose();
        }

        public void Start()
        {
            // Subscribing before Start means volumes reported while the service starts are not
            // missed.
            _storageInfoService.VolumeInfos.VolumeInfoArrived += OnVolumeArrived;
            _storageInfoService.Start();
        }

        #region EventHandlers

        private void OnVolumeArrived(object sender, VolumeInfoEventArgs e)
        {
            if (IsSupported(e.VolumeInfo))
            {
                // Only the backup marking needs a mount point; the Mac drive prompt below still
                // runs for unmounted volumes.
                if (e.VolumeInfo.MountPoints.Length > 0)
                {
                    // For a volume path of X:\ this yields X:\Backups.backupdb.
                    string backupdbPath = Path.Combine(e.VolumeInfo.Path, "Backups.backupdb");
                    if (IsDriveTimeMachineBackup(backupdbPath))
                    {
                        string desktopPath = Path.Combine(backupdbPath, "Desktop.ini");
                        // 50 characters holds the 38-character CLSID; a missing key reads back as
                        // the empty default.
                        int capacity = 50;
                        StringBuilder sb = new StringBuilder(capacity);
                        NativeMethods.GetPrivateProfileString(".ShellClassInfo", "CLSID", "", sb, capacity, desktopPath);
                        // Exact, case-sensitive match; a file already holding this value is left
                        // untouched, including its attributes. A failed write (a read-only volume)
                        // leaves no file whose attributes could be set.
                        if (!sb.ToString().Equals(clsid)
                            && NativeMethods.WritePrivateProfileString(".ShellClassInfo", "CLSID", clsid, desktopPath))
                        {
                            // All-null arguments flush the cached profile so the file is on disk
                            // before its attributes are read.
                            _ = NativeMethods.WritePrivateProfileString(null, null, null, null);
                            // ORs in Hidden, keeping the file's other attributes.
                            File.SetAttributes(desktopPath, File.GetAttributes(desktopPath) | FileAttributes.Hidden);
                        }
                    }
                }
                // IsMacFormatted already held to get here, so the setting alone decides.
                if (MacDriveSettings.ShowWhenDiskConnected && IsMacFormatted(e.VolumeInfo))
                {
                    MacDriveApps.ShowMacDrive();
                }
            }
        }

        #endregion

        /// <summary>
        /// Only Mac formats count; winFormats is not consulted.
        /// </summary>
        private bool IsSupported(IVolumeInfo volumeInfo)
        {
            return IsMacFormatted(volumeInfo);
        }

        private bool IsMacFormatted(IVolumeInfo volumeInfo)
        {
            return macFormats.Contains(volumeInfo.FileSystemName);
        }

        // Check if a directory or file exists.
        private bool IsDriveTimeMachineBackup(string backupDbPath)
        {
            return Directory.Exists(backupDbPath) || File.Exists(backupDbPath);
        }
    }
}
