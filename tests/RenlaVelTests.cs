using RenlaVel;
using RenlaVel.Flow;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;
using License = RenlaVel.License;

namespace Tests
{
    public class RenlaVelTests
    {
        private const int AccessDenied = unchecked((int)0x80070005);

        [Fact]
        public void OpenReadsTheLicenceThroughTheEngine()
        {
            using (var key = new LicenceKey())
            using (var license = License.Open(key.Path))
            {
                Assert.Equal(key.Path, license.Path);
                Assert.Equal(LicenseState.OutOfTheBox, license.State);
                Assert.False(license.IsActive);
                Assert.Equal(default(ExpirationType), license.ExpirationType);
                Assert.Equal(0, license.ActiveFeatures);
                Assert.Null(license.SoftExpirationDate);
                Assert.Null(license.HardExpirationDate);
                Assert.Null(license.ExpirationDate);
                Assert.Equal("", license.SerialNumber);
                Assert.False(license.HasBeenActivated);
                license.Refresh();
                license.Target(1);
                Assert.Equal(AccessDenied, Assert.Throws<COMException>(() => license.Verify()).HResult);
                Assert.Throws<LicenseExpiredException>(() => license.ThrowIfInactive());

                File.WriteAllText(key.FilePath, "licence");
                Assert.Equal(LicenseState.Invalid, license.State);
                Assert.Throws<LicenseInvalidException>(() => license.ThrowIfInactive());
            }
        }

        [Fact]
        public void OpeningAMissingKeyThrowsAndReleasesTheComThread()
        {
            Assert.Throws<FileNotFoundException>(() => License.Open(@"HKLM\Software\Tests-missing"));

            // Had the failed open kept its ComThread, both acquires would get that same one.
            var first = ComThread.Acquire();
            first.Release();
            var second = ComThread.Acquire();
            second.Release();
            Assert.NotSame(first, second);
        }

        [Fact]
        public void WritingTheLicenceFileRaisesPropertyChanged()
        {
            using (var key = new LicenceKey())
            using (var license = License.Open(key.Path))
            {
                var changed = new List<string>();
                var done = new ManualResetEventSlim();
                PropertyChangedEventHandler handler = (sender, e) =>
                {
                    lock (changed)
                    {
                        changed.Add(e.PropertyName);
                        if (changed.Count == 3) done.Set();
                    }
                };
                license.PropertyChanged += handler;
                File.WriteAllText(key.FilePath, "licence");

                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(new[] { "State", "IsActive", "HasBeenActivated" }, changed);
                license.PropertyChanged -= handler;
            }
        }

        [Fact]
        public void PropertyChangedNeedsAnHklmPath()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                using (var license = License.Open(Path.Combine(folder, "licence.lic")))
                {
                    Assert.Equal(LicenseState.OutOfTheBox, license.State);
                    Assert.Throws<NotSupportedException>(() => license.PropertyChanged += (sender, e) => { });
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void VerifierChecksAtOnceAndStartsOnce()
        {
            using (var key = new LicenceKey())
            using (var license = new CountingLicense(License.Open(key.Path)))
            using (var verifier = new LicenseVerifier(license))
            {
                // The engine refuses to verify: the verifier stops without throwing.
                verifier.Start();
                Assert.Equal(1, license.VerifyCount);
                Assert.Throws<InvalidOperationException>(() => verifier.Start());
            }
        }

        [Fact]
        public void FlowKeepsItsPropertiesUntilRestart()
        {
            using (var key = new LicenceKey())
            using (var license = License.Open(key.Path))
            using (var flow = license.CreateFlow(FlowType.Activation))
            {
                flow.SetProperty("Email", "someone@example.com");
                flow.SetProperty("Seats", 3);
                Assert.Equal("someone@example.com", flow.GetProperty("Email"));
                Assert.Equal(3, flow.GetProperty("Seats"));

                flow.Restart();
                Assert.Null(flow.GetProperty("Email"));

                var next = flow.NextElementAsync();
                Assert.Equal(AccessDenied, Assert.Throws<COMException>(() => next.GetAwaiter().GetResult()).HResult);
            }
        }

        /// <summary>
        /// Counts Verify calls on its way to a real licence.
        /// </summary>
        private sealed class CountingLicense : ILicense
        {
            private readonly ILicense _license;

            public CountingLicense(ILicense license) => _license = license;

            public int VerifyCount { get; private set; }

            public void Verify()
            {
                VerifyCount++;
                _license.Verify();
            }

            public string Path => _license.Path;
            public LicenseState State => _license.State;
            public bool IsActive => _license.IsActive;
            public ExpirationType ExpirationType => _license.ExpirationType;
            public int ActiveFeatures => _license.ActiveFeatures;
            public DateTime? SoftExpirationDate => _license.SoftExpirationDate;
            public DateTime? HardExpirationDate => _license.HardExpirationDate;
            public DateTime? ExpirationDate => _license.ExpirationDate;
            public string SerialNumber => _license.SerialNumber;
            public bool HasBeenActivated => _license.HasBeenActivated;
            public void Refresh() => _license.Refresh();
            public void Target(int target) => _license.Target(target);
            public void ThrowIfInactive() => _license.ThrowIfInactive();
            public LicenseFlow CreateFlow(FlowType flowType) => _license.CreateFlow(flowType);
            public void Dispose() => _license.Dispose();

            public event PropertyChangedEventHandler PropertyChanged
            {
                add => _license.PropertyChanged += value;
                remove => _license.PropertyChanged -= value;
            }
        }
    }
}
