using Caliburn.Micro;
using HelperApp.Library.Services;
using HelperApp.Library.Services.DriverMessage;
using Microsoft.Win32;
using RocketApp;
using StorageInfo;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class HelperAppTests
    {
        private const string SettingsKey = @"Software\IXDEFEN\MacDrive\11";
        private const string ShowMacDrive = "MacDriveApps: show MacDrive";

        /// <summary>
        /// VolumeInfosService from a container joined as App.OnStartup joins it. The stand-in raises
        /// arrivals in order on one thread, so once the last one is traced, the ones before it
        /// were handled.
        /// </summary>
        [Fact]
        public void MacVolumesArrivingShowMacDriveWhenTheSettingIsOn()
        {
            var volumes = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("STORAGEINFO_VOLUMES", volumes);
            var trace = new TraceLines();
            Trace.Listeners.Add(trace);
            // Every service is registered as a singleton, so VolumeInfosService gets the same
            // aggregator, settings and storage service that the container hands out elsewhere.
            var container = new SimpleContainer();
            container.Singleton<IEventAggregator, EventAggregator>();
            container.Singleton<IStorageInfoService, StorageInfoService>();
            container.Singleton<AppSettingsService>();
            container.Singleton<TaskbarService>();
            container.Singleton<VolumeInfosService>();
            var service = container.GetInstance<VolumeInfosService>();
            try
            {
                service.Start();

                AddVolume(volumes, "Windows", "FAT32");
                AddVolume(volumes, "Mac", "HFS+");
                // Waiting for a count of exactly one shows that the FAT32 volume did not open the
                // window and the HFS+ volume did.
                Assert.True(Eventually.True(() => trace.Count(ShowMacDrive) == 1));

                // A DWORD of 0 turns the setting off.
                SetShowWhenDiskConnected(0);
                AddVolume(volumes, "MacWhileOff", "APFS");
                AddVolume(volumes, "Last", "exFAT");
                // The exFAT volume is added last, so it is waited for.
                Assert.True(Eventually.True(() => trace.Contains("volume arrived " + Path.Combine(volumes, "Last.volume"))));
                Assert.Equal(1, trace.Count(ShowMacDrive));
            }
            finally
            {
                service.Dispose();
                Trace.Listeners.Remove(trace);
                using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
                {
                    key.DeleteValue("ShowWhenDiskConnected", false);
                }
                Directory.Delete(volumes, true);
            }
        }

        [Fact]
        public void DriverMessagesAreHeldBackWithinAMinuteAndFiftyAreKept()
        {
            var history = new DriverMessageHistory();
            for (var i = 0; i < 50; i++)
            {
                Assert.True(history.CanShow($"message {i}"));
            }
            // Fifty distinct messages all pass, and a repeat of one of them is held back.
            Assert.False(history.CanShow("message 1"));

            // The 51st distinct message drops the oldest, which then counts as new.
            Assert.True(history.CanShow("message 50"));
            Assert.False(history.CanShow("message 50"));
            // After "message 50" pushed out message 0, the history holds messages 1 to 50. Message
            // 0 now pushes out message 1, so message 2 is still held back.
            Assert.True(history.CanShow("message 0"));
            Assert.False(history.CanShow("message 2"));
        }

        private static void SetShowWhenDiskConnected(int value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                key.SetValue("ShowWhenDiskConnected", value, RegistryValueKind.DWord);
            }
        }

        private static void AddVolume(string volumes, string name, string fileSystemName)
        {
            Directory.CreateDirectory(Path.Combine(volumes, name));
            var temporary = Path.Combine(volumes, name + ".tmp");
            File.WriteAllText(temporary, $"FileSystemName={fileSystemName}\nCapacity=1000\n");
            File.Move(temporary, Path.Combine(volumes, name + ".volume"));
        }
    }
}
