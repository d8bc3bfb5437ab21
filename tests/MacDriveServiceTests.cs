using MacDriveService.Library;
using MacDriveService.Library.Native;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service's jobs through BackgroundServices, over the stand-ins' folders and the
    /// service's own licence key.
    /// </summary>
    public class MacDriveServiceTests : IDisposable
    {
        private static readonly string[] _devices = { "MacDrive", "MacDriveApfsDriver", "MacDriveRAIDBusDriver" };

        private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Uses the licence key path MacDrive's service looks up. The LicenceKey helper makes a new
        /// file folder for every test and deletes the key and folder on Dispose.
        /// </summary>
        private readonly LicenceKey _licenceKey = new LicenceKey(@"Software\IXDEFEN\MacDrive\11\Licenses\macdrive-11");
        private readonly TraceLines _trace = new TraceLines();

        public MacDriveServiceTests()
        {
            foreach (var name in new[] { "volumes", "disks", "devices" })
            {
                Directory.CreateDirectory(Path.Combine(_root, name));
            }
            foreach (var device in _devices)
            {
                File.WriteAllBytes(Path.Combine(_root, "devices", device), new byte[0]);
            }
            Environment.SetEnvironmentVariable("STORAGEINFO_VOLUMES", Path.Combine(_root, "volumes"));
            Environment.SetEnvironmentVariable("STORAGE_DISKS", Path.Combine(_root, "disks"));
            Environment.SetEnvironmentVariable("NATIVEIO_DEVICES", Path.Combine(_root, "devices"));
            Trace.Listeners.Add(_trace);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(_trace);
            _licenceKey.Dispose();
            Directory.Delete(_root, true);
        }

        [Fact]
        public void ServiceStartsAndStopsUnderMonoService()
        {
            var lockFile = Path.Combine(_root, "service.lock");
            // With -l, mono-service writes its process ID to the lock file, and --no-daemon keeps
            // it attached so that its output can be read.
            var start = new ProcessStartInfo("mono-service", $"--no-daemon -l:{lockFile} MacDriveService.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Sends the service's Trace output to standard output, so that "Service started" can
            // be read from here.
            start.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
            using (var service = Process.Start(start))
            {
                var output = new TraceLines();
                // e.Data is null when the output ends, so an empty line is recorded instead.
                service.OutputDataReceived += (sender, e) => output.WriteLine(e.Data ?? "");
                service.BeginOutputReadLine();

                try
                {
                    Assert.True(Eventually.True(() => output.Contains("Service started")));
                    // kill with no signal option sends SIGTERM to the process ID from the lock
                    // file, and the service is expected to exit within 30 seconds.
                    Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
                    Assert.True(service.WaitForExit(30000));
                }
                finally
                {
                    // Makes sure a service that did not stop is not left running after a failed
                    // assertion.
                    if (!service.HasExited) service.Kill();
                }
            }
        }

        [Fact]
        public void LicenceFileWrittenReachesTheDrivers()
        {
            using (var services = new BackgroundServices())
            {
                services.Start();
                // The licence file is written after Start, so the service learns of it as a change
                // rather than at startup.
                File.WriteAllText(_licenceKey.FilePath, "licence");

                // The engine stand-in reports Invalid for a licence file: an unlisted state.
                Assert.True(Eventually.True(() => _devices.All(device => SentStates(device).Contains(LICENSE_STATE.UNKNOWN))));

                // No licence file is OutOfTheBox, which the drivers learn as expired.
                File.Delete(_licenceKey.FilePath);
                File.WriteAllText(Path.Combine(_licenceKey.Folder, "other"), "a write beside the licence");
                // Only the last state sent to each device matters here, because the earlier writes
                // left UNKNOWN records in front of it.
                Assert.True(Eventually.True(() => _devices.All(device => SentStates(device).Last() == LICENSE_STATE.EXPIRED)));
            }
        }

        [Fact]
        public void RaidBusDriverIsSkippedWhenSoftRaidIsInstalled()
        {
            const string softRaidKey = @"SYSTEM\CurrentControlSet\Services\SoftRAID";
            // Only the key's existence matters, so the handle is closed at once.
            Registry.LocalMachine.CreateSubKey(softRaidKey).Close();
            try
            {
                using (var services = new BackgroundServices())
                {
                    services.Start();
                    File.WriteAllText(_licenceKey.FilePath, "licence");

                    // Waits until the APFS driver has been sent a licence state. The RAID bus
                    // driver's file staying empty then shows that it was never sent one.
                    Assert.True(Eventually.True(() => SentStates("MacDriveApfsDriver").Any()));
                    Assert.NotEmpty(SentStates("MacDrive"));
                    Assert.Empty(SentStates("MacDriveRAIDBusDriver"));
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(softRaidKey, false);
            }
        }

        [Fact]
        public void MacVolumesSubmitVolumeMounted()
        {
            // This volume exists before Start, and with no licence file written it is reported
            // with the OutOfTheBox state.
            AddVolume("Present", "APFS");
            using (var services = new BackgroundServices())
            {
                services.Start();
                Assert.True(Eventually.True(() => _trace.Contains("Volume mounted [Volume: Format=APFS, License: State=OutOfTheBox, License: Is activated=False, License: Is trial=False]")));

                AddVolume("Windows", "FAT32");
                // The FAT32 volume is detected as a mount, but it must never produce a "Volume
                // mounted" line.
                Assert.True(Eventually.True(() => _trace.Contains("Mount detected: " + Path.Combine(_root, "volumes", "Windows"))));
                AddVolume("Mac", "HFS+");
                Assert.True(Eventually.True(() => _trace.Contains("Volume mounted [Volume: Format=HFS+")));

                // Gives a late FAT32 "Volume mounted" line half a second to appear before its
                // absence is checked.
                Thread.Sleep(500);
                Assert.False(_trace.Contains("Format=FAT32"));
            }
        }

        [Fact]
        public void SoftRaidDisksGoOnlineAndWritable()
        {
            var present = AddDisk(@"SoftRAID\VirtualDisk");
            var other = AddDisk(@"USBSTOR\Disk");
            using (var services = new BackgroundServices())
            {
                services.Start();
                // The disk present before Start is checked right after Start without waiting, so
                // it must already be online and writable by then. The USB disk's file is left as
                // it was written.
                Assert.Contains("IsOnline=True\nIsReadOnly=False", ReadSharedText(present));
                Assert.Contains("IsOnline=False\nIsReadOnly=True", ReadSharedText(other));

                var arriving = AddDisk(@"ROOT\SoftRAIDVolume");
                Assert.True(Eventually.True(() => ReadSharedText(arriving).Contains("IsOnline=True\nIsReadOnly=False")));
            }
        }

        /// <summary>
        /// Each IOCTL the device file holds must be the licence one; its state is returned.
        /// </summary>
        private List<LICENSE_STATE> SentStates(string device)
        {
            var bytes = ReadShared(Path.Combine(_root, "devices", device));
            var size = sizeof(int) + Marshal.SizeOf<LICENSE_INFORMATION>();
            var states = new List<LICENSE_STATE>();
            for (var offset = 0; offset + size <= bytes.Length; offset += size)
            {
                Assert.Equal(IOCTL.MACDRIVE_IOCTL_SET_DRIVER_PROPERTY, BitConverter.ToInt32(bytes, offset));
                // Every record sent must carry an ExpirationTime of zero. Its LicenseState field
                // is then collected in the order it was sent.
                Assert.Equal(0UL, BitConverter.ToUInt64(bytes, offset + sizeof(int) + (int)Marshal.OffsetOf<LICENSE_INFORMATION>("ExpirationTime")));
                states.Add((LICENSE_STATE)BitConverter.ToInt32(bytes, offset + sizeof(int) + (int)Marshal.OffsetOf<LICENSE_INFORMATION>("LicenseState")));
            }
            return states;
        }

        /// <summary>
        /// Read as the stand-ins write, sharing the file, so that no write fails while a test reads.
        /// </summary>
        private static byte[] ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                return bytes;
            }
        }

        private static string ReadSharedText(string path) => System.Text.Encoding.UTF8.GetString(ReadShared(path));

        /// <summary>
        /// Written beside the folder and moved in, so the stand-in sees it whole.
        /// </summary>
        private void AddVolume(string name, string fileSystemName)
        {
            Directory.CreateDirectory(Path.Combine(_root, "volumes", name));
            MoveIn($"FileSystemName={fileSystemName}\nCapacity=1000\n", Path.Combine(_root, "volumes", name + ".volume"));
        }

        private string AddDisk(string hardwareID)
        {
            var path = Path.Combine(_root, "disks", Guid.NewGuid() + ".disk");
            MoveIn($"HardwareIDs={hardwareID}\nIsOnline=False\nIsReadOnly=True\n", path);
            return path;
        }

        private void MoveIn(string text, string path)
        {
            // The temporary file is made in the root, outside the watched folders, so the watchers
            // only see the finished file when the move brings it in.
            var temporary = Path.Combine(_root, Guid.NewGuid().ToString("N"));
            File.WriteAllText(temporary, text);
            File.Move(temporary, path);
        }
    }
}
