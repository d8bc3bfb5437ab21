/*
 * Exposes a native license object, fetched by path through a COM class factory, as managed
 * properties, and runs every native call on a COM thread that is acquired at construction and
 * released on disposal. Open builds the object and runs Start, which fetches the native license
 * and records its state, expiration type, dates and active features in the last-known fields.
 * While PropertyChanged has subscribers, a file watcher on the license file's directory triggers a
 * fresh read of those values. Each value that differs from its recorded copy is stored and raises
 * notifications for the properties that depend on it.
 */
using Microsoft.Win32;
using RenlaVel.Flow;
using RenlaVel.Native;
using System;
using System.ComponentModel;
using System.IO;

namespace RenlaVel
{
    public class License : ILicense, INotifyPropertyChanged, IDisposable
    {
        private FileSystemWatcher _fileSystemWatcher;
        /// <summary>
        /// Last-known values, written by Start and by FileSystemWatcher_Changed. They only decide
        /// which change notifications fire, since the public properties always read the native
        /// object.
        /// </summary>
        private LicenseState _lastKnownState;
        private ExpirationType _lastKnownExpirationType;
        private long _lastKnownSoftExpirationDate;
        private long _lastKnownHardExpirationDate;
        private int _lastKnownActiveFeatures;
        /// <summary>
        /// Number of PropertyChanged subscribers; the watcher runs while this is above zero.
        /// </summary>
        private int _propertyChangedClientCount;
        private PropertyChangedEventHandler _propertyChanged;
        /// <summary>
        /// Guards the handler list, the subscriber count and the updates to the last-known values.
        /// </summary>
        private readonly object _syncRoot = new object();

        private License(string licensePath)
        {
            Path = licensePath;
            // The COM thread is acquired here, so every License that gets built must reach Dispose
            // to release it, which Open also does when Start fails.
            ComThread = RenlaVel.ComThread.Acquire();
        }

        ~License()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Runs on both the explicit and finalizer paths. The native object is released on the
            // COM thread, and the thread handle is released last and cleared.
            StopFileSystemWatcher();

            // NativeLicense is still null if Start threw before GetNativeLicense returned, as when
            // Open disposes a half-built object.
            if (NativeLicense != null)
            {
                ComThread.Dispatcher.Invoke(() =>
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(NativeLicense);
                    NativeLicense = null;
                });
            }

            ComThread.Release();
            ComThread = null;
        }

        /// <summary>
        /// If Start throws, the partly built object is disposed so that its COM thread is released,
        /// and the original exception is rethrown.
        /// </summary>
        public static ILicense Open(string licensePath)
        {
            var license = new License(licensePath);
            try
            {
                license.Start();
                return license;
            }
            catch
            {
                license.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Fetches the license and reads every starting value inside a single dispatcher call on
        /// the COM thread.
        /// </summary>
        private void Start()
        {
            ComThread.Dispatcher.Invoke(() =>
            {
                NativeLicense = GetNativeLicense();
                _lastKnownState = NativeLicense.State;
                _lastKnownExpirationType = NativeLicense.ExpirationType;
                _lastKnownSoftExpirationDate = NativeLicense.SoftExpirationDate;
                _lastKnownHardExpirationDate = NativeLicense.HardExpirationDate;
                _lastKnownActiveFeatures = NativeLicense.ActiveFeatures;
            });
        }

        public string Path { get; }

        /// <summary>
        /// Called from Start on the COM thread. The factory wrapper is disposed as soon as
        /// GetLicense returns, which fully releases the factory.
        /// </summary>
        internal INativeLicense GetNativeLicense()
        {
            using (var factory = ClassFactory.CoCreateInstance<INativeLicenseFactory, LicenseFactoryClass>())
            {
                return factory.Native.GetLicense(Path);
            }
        }

        internal ComThread ComThread { get; private set; }

        internal INativeLicense NativeLicense { get; private set; }

        /// <summary>
        /// Native dates are UTC Windows file times, and 0 means no date, so it maps to null.
        /// </summary>
        private System.DateTime? GetDateFromNative(long nativeDate)
        {
            if (nativeDate == 0)
            {
                return null;
            }

            return System.DateTime.FromFileTimeUtc(nativeDate);
        }

        /// <summary>
        /// Each property reads the native object again on the COM thread instead of returning the
        /// last-known fields.
        /// </summary>
        public LicenseState State => ComThread.Dispatcher.Invoke(() => NativeLicense.State);
        public bool IsActive => State == LicenseState.Active;
        public ExpirationType ExpirationType => ComThread.Dispatcher.Invoke(() => NativeLicense.ExpirationType);
        public int ActiveFeatures => ComThread.Dispatcher.Invoke(() => NativeLicense.ActiveFeatures);
        public System.DateTime? SoftExpirationDate => GetDateFromNative(ComThread.Dispatcher.Invoke(() => NativeLicense.SoftExpirationDate));
        public System.DateTime? HardExpirationDate => GetDateFromNative(ComThread.Dispatcher.Invoke(() => NativeLicense.HardExpirationDate));
        public string SerialNumber => ComThread.Dispatcher.Invoke(() => NativeLicense.SerialNumber);

        public void Refresh() => ComThread.Dispatcher.Invoke(() => NativeLicense.Refresh());
        public void Target(int target) => ComThread.Dispatcher.Invoke(() => NativeLicense.Target(target));
        /// <summary>
        /// Reads both dates in one COM-thread call. It picks the earlier one when both are set,
        /// otherwise whichever is non-zero, and null when both are 0. For example, soft 200 and
        /// hard 100 give the date for 100, and soft 0 with hard 100 also gives 100. Comparing the
        /// raw longs works because file time values grow with time.
        /// </summary>
        public System.DateTime? ExpirationDate => ComThread.Dispatcher.InvokeAsync(() =>
               {
                   long softExpirationDate = NativeLicense.SoftExpirationDate;
                   long hardExpirationDate = NativeLicense.HardExpirationDate;
                   if (softExpirationDate != 0 && hardExpirationDate != 0)
                   {
                       return GetDateFromNative(Math.Min(softExpirationDate, hardExpirationDate));
                   }

                   System.DateTime? expirationDate = GetDateFromNative(softExpirationDate);
                   return expirationDate == null ? GetDateFromNative(hardExpirationDate) : expirationDate;
               }).Result;

        public LicenseFlow CreateFlow(FlowType flowType) => new LicenseFlow(this, flowType);

        public bool HasBeenActivated => ComThread.Dispatcher.Invoke(() => NativeLicense.IsActivated);

        /// <summary>
        /// State is read twice, once through IsActive and again for the switch, so the exception
        /// chosen follows the second read. VerifyPeriodExpired and OutOfTheBox throw the expired
        /// exception, Invalid throws the invalid one, and any other state throws
        /// InvalidOperationException.
        /// </summary>
        public void ThrowIfInactive()
        {
            if (IsActive)
            {
                return;
            }

            switch (State)
            {
                case LicenseState.VerifyPeriodExpired:
                case LicenseState.OutOfTheBox:
                    throw new LicenseExpiredException();
                case LicenseState.Invalid:
                    throw new LicenseInvalidException();
                default:
                    throw new System.InvalidOperationException();
            }
        }

        /// <summary>
        /// The custom accessors count subscribers under _syncRoot. The first add starts the
        /// watcher, and the remove that brings the count to zero stops it, so watching only runs
        /// while someone listens.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                lock (_syncRoot)
                {
                    _propertyChanged += value;
                    if (++_propertyChangedClientCount == 1)
                    {
                        StartFileSystemWatcher();
                    }
                }
            }
            remove
            {
                lock (_syncRoot)
                {
                    _propertyChanged -= value;
                    if (--_propertyChangedClientCount == 0)
                    {
                        StopFileSystemWatcher();
                    }
                }
            }
        }

        private void StopFileSystemWatcher()
        {
            _fileSystemWatcher?.Dispose();
            _fileSystemWatcher = null;
        }

        /// <summary>
        /// Only HKLM registry paths are supported. The prefix is stripped, and the key's default
        /// value is read as a file path whose directory is then watched for last-write changes. For
        /// example, a default value of C:\L\a.lic makes the watcher watch C:\L.
        /// </summary>
        private void StartFileSystemWatcher()
        {
            const string registryPathPrefix = @"HKLM\";
            var registryPath = Path;
            if (!registryPath.StartsWith(registryPathPrefix))
            {
                throw new System.NotSupportedException();
            }

            registryPath = registryPath.Substring(registryPathPrefix.Length);

            using (var hklm = Registry.LocalMachine.OpenSubKey(registryPath))
            {
                var filePathOfLicense = System.IO.Path.GetDirectoryName((string)hklm.GetValue(""));
                _fileSystemWatcher = new FileSystemWatcher(filePathOfLicense);
                _fileSystemWatcher.NotifyFilter = NotifyFilters.LastWrite;
                _fileSystemWatcher.Changed += FileSystemWatcher_Changed;
                _fileSystemWatcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Runs on a watcher callback thread. The locals start from the last-known values and are
        /// overwritten with fresh native reads, then compared under the lock. A state change raises
        /// State, IsActive and HasBeenActivated, and each date change also raises ExpirationDate,
        /// so if both dates change ExpirationDate is raised twice.
        /// </summary>
        private void FileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            var currentState = _lastKnownState;
            var currentExpirationType = _lastKnownExpirationType;
            var currentSoftExpirationDate = _lastKnownSoftExpirationDate;
            var currentHardExpirationDate = _lastKnownHardExpirationDate;
            var currentActiveFeatures = _lastKnownActiveFeatures;

            // The native reads happen before the lock is taken, so the COM thread is never called
            // while _syncRoot is held.
            ComThread.Dispatcher.Invoke(() =>
            {
                currentState = NativeLicense.State;
                currentExpirationType = NativeLicense.ExpirationType;
                currentSoftExpirationDate = NativeLicense.SoftExpirationDate;
                currentHardExpirationDate = NativeLicense.HardExpirationDate;
                currentActiveFeatures = NativeLicense.ActiveFeatures;
            });

            lock (_syncRoot)
            {
                if (currentState != _lastKnownState)
                {
                    _lastKnownState = currentState;
                    _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
                    _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
                    _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasBeenActivated)));
                }

                // A change of expiration type raises HasBeenActivated only, since no
                // ExpirationType notification is raised here.
                if (currentExpirationType != _lastKnownExpirationType)
                {
                    _lastKnownExpirationType = currentExpirationType;
                    _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasBeenActivated)));
                }

                if (currentSoftExpirationDate != _lastKnownSoftExpirationDate)
                {
                    _lastKnownSoftExpirationDate = currentSoftExpirationDate;
                    _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SoftExpirationDate)));
                    _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExpirationDate)));
                }

                if (currentHardExpirationDate != _lastKnownHardExpirationDate)
                {
                    _lastKnownHardExpirationDate = currentHardExpirationDate;
                    _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HardExpirationDate)));
                    _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExpirationDate)));
                }

                if (currentActiveFeatures != _lastKnownActiveFeatures)
                {
                    _lastKnownActiveFeatures = currentActiveFeatures;
                    _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveFeatures)));
                }
            }
        }

        /// <summary>
        /// Runs the native license check on the COM thread. LicenseVerifier calls this on its timer
        /// schedule, and exceptions from it propagate to the caller.
        /// </summary>
        public void Verify() => ComThread.Dispatcher.Invoke(() => NativeLicense.VerifyLicense());
    }
}
