/*
 * Re-verifies a license with a one-shot timer that is restarted only after a verification
 * succeeds, so one failing Verify ends the schedule. The interval is six days, or one hour when
 * the license's HKLM registry key has a non-zero Test.FastLicenseVerify integer value.
 */
using Microsoft.Win32;
using System;

namespace RenlaVel
{
    public class LicenseVerifier : IDisposable
    {
        private readonly ILicense _license;
        private System.Timers.Timer _timer;
        private readonly bool _shortTimerInterval;

        public LicenseVerifier(ILicense license)
        {
            _license = license;

            var licensePath = license.Path;
            if (licensePath.StartsWith(@"HKLM\"))
            {
                licensePath = licensePath.Substring(@"HKLM\".Length);
                using (var regKey = Registry.LocalMachine.OpenSubKey(licensePath))
                {
                    // A missing key, or a value that is not an int, counts as zero and keeps the
                    // long interval.
                    _shortTimerInterval = (regKey?.GetValue("Test.FastLicenseVerify") as int?).GetValueOrDefault() != 0;
                }
            }
        }

        ~LicenseVerifier()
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
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>
        /// An exception from Verify is swallowed and skips _timer.Start, so the timer stays
        /// stopped.
        /// </summary>
        private void VerifyAndContinueTimer()
        {
            try
            {
                _license.Verify();
                _timer.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Verifies once synchronously before the first interval starts, and a second call throws.
        /// A failure in that first Verify is swallowed as well, and then the timer never starts.
        /// </summary>
        public void Start()
        {
            if (_timer != null)
            {
                throw new InvalidOperationException("Already started.");
            }

            _timer = new System.Timers.Timer()
            {
                Interval = _shortTimerInterval ? TimeSpan.FromHours(1).TotalMilliseconds : TimeSpan.FromDays(6).TotalMilliseconds,
                AutoReset = false
            };

            _timer.Elapsed += (sender, e) => VerifyAndContinueTimer();

            VerifyAndContinueTimer();
        }
    }
}
