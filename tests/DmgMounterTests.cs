/*
 * Builds UDIF disk images with the Udif helper in a temporary folder that belongs to one test,
 * then opens them through DmgImage to check what the tests expect. The tests cover the bytes a
 * mounted volume gives back, which partition table or MBR entry is taken as the volume, which
 * files are rejected when they are loaded, and where reads stop. They also cover ImageRegistry's
 * locking across two launches, the property list reader, the MBR and raw parsers, and the window a
 * SubStream reads. Only the mount test goes through VirtualDisk.
 */
using DmgMounter;
using DmgMounter.MBR;
using DmgMounter.PropertyList;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class DmgMounterTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets its own
        /// folder and its images never collide.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Deletes the folder recursively, with every image the test wrote into it.
        /// </summary>
        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// MountingWindow's mount, without the window.
        /// </summary>
        [Fact]
        public void MountPresentsTheVolumeAndRecordsIt()
        {
            // Uses one chunk of each kind: zlib, raw, zero-fill and bzip2. Reading the whole
            // disk.img therefore decodes all four in order, and the zero-fill chunk gives 3 * 512
            // = 1536 zero bytes.
            var volume = new Udif.Table("Apple_HFS : 1",
                new Udif.Chunk(Udif.Zlib, Udif.HfsPlus(4)),
                new Udif.Chunk(Udif.Raw, Udif.Sectors(2)),
                new Udif.Chunk(Udif.ZeroFill, new byte[3 * 512]),
                new Udif.Chunk(Udif.Bzip2, Udif.Sectors(200)));
            var imagePath = Udif.Write(_folder, volume);

            // Declared outside the usings so that, after the disk is disposed, the last assertion
            // can check that the mount point is gone.
            string mountPoint;
            using (var image = DmgImage.FromFile(imagePath))
            using (var disk = new VirtualDisk(image))
            {
                mountPoint = disk.Mount();
                // Add returns the registry entry as an IDisposable. IsMounted reports the path
                // only while the entry lives, and the assertion after this block checks that
                // disposing it removes the entry.
                using (ImageRegistry.Add(imagePath, mountPoint))
                {
                    Assert.Equal(volume.Bytes, File.ReadAllBytes(Path.Combine(mountPoint, "disk.img")));
                    Assert.True(ImageRegistry.IsMounted(imagePath, out var existingMountPoint));
                    Assert.Equal(mountPoint, existingMountPoint);
                }
                Assert.False(ImageRegistry.IsMounted(imagePath, out _));
            }
            // Disposing the VirtualDisk must remove the mount point directory as well as unmount
            // it.
            Assert.False(Directory.Exists(mountPoint));
        }

        /// <summary>
        /// MountingWindow checks and records a mount under AcquireExclusive: a second launch of the
        /// same image waits for the first, then finds its mount.
        /// </summary>
        [Fact]
        public void ASecondLaunchWaitsForTheFirstToRecordItsMount()
        {
            // The image file is never created, because only the registry is exercised here.
            var imagePath = Path.Combine(_folder, "image.dmg");
            IDisposable entry;
            Task<bool> secondLaunch;
            using (ImageRegistry.AcquireExclusive())
            {
                // The second launch runs on a pool thread and must block in AcquireExclusive while
                // this thread holds it.
                secondLaunch = Task.Run(() =>
                {
                    using (ImageRegistry.AcquireExclusive())
                    {
                        return ImageRegistry.IsMounted(imagePath, out _);
                    }
                });
                // False after half a second means the second launch has not got past the lock yet.
                Assert.False(secondLaunch.Wait(500));
                // The entry is added before the lock is released, so the waiting launch must find
                // it when it gets in.
                entry = ImageRegistry.Add(imagePath, _folder);
            }
            // The entry stays alive until the second launch has read the registry; disposing it
            // earlier would let that launch report false.
            using (entry)
            {
                Assert.True(secondLaunch.Wait(TimeSpan.FromSeconds(30)));
                Assert.True(secondLaunch.Result);
            }
        }

        [Fact]
        public void TheVolumeIsTheFirstTableThatIsOne()
        {
            var apfs = Udif.Sectors(3);
            // Writes the ASCII magic "NXSB" at offset 0x20, where an APFS container superblock
            // keeps it. The zero-filled driver descriptor map before this table does not count as
            // a volume, and the HFS+ table after it is never reached.
            Encoding.ASCII.GetBytes("NXSB").CopyTo(apfs, 0x20);
            var imagePath = Udif.Write(_folder,
                new Udif.Table("Driver Descriptor Map", new Udif.Chunk(Udif.ZeroFill, new byte[512])),
                new Udif.Table("Apple_APFS", new Udif.Chunk(Udif.Raw, apfs)),
                new Udif.Table("Apple_HFS", new Udif.Chunk(Udif.Raw, Udif.HfsPlus(3))));

            Assert.Equal(apfs, ReadWholeVolume(imagePath));
        }

        [Fact]
        public void AnMbrTableGivesItsApplePartition()
        {
            var disk = Udif.Sectors(6);
            // An MBR partition entry is 16 bytes long and starts at 446 + 16 * index. Its type is
            // at +4, its start sector at +8 and its sector count at +12. The first entry has type
            // 0x07, and the test expects it to be passed over.
            disk[446 + 4] = 0x07;
            // The second entry has type 0xAF, the Apple HFS type, and covers sectors 2 to 4.
            disk[446 + 16 + 4] = 0xAF;
            BitConverter.GetBytes(2u).CopyTo(disk, 446 + 16 + 8);
            BitConverter.GetBytes(3u).CopyTo(disk, 446 + 16 + 12);
            // Without the 0x55 0xAA signature in bytes 510 and 511, the sector is not taken as an
            // MBR.
            disk[510] = 0x55;
            disk[511] = 0xAA;
            var imagePath = Udif.Write(_folder, new Udif.Table("MBR", new Udif.Chunk(Udif.Raw, disk)));

            // The expected volume starts at byte 2 * 512 = 1024 and is 3 * 512 = 1536 bytes long.
            Assert.Equal(disk.Skip(2 * 512).Take(3 * 512), ReadWholeVolume(imagePath));
        }

        [Fact]
        public void ImagesThatCantBeMountedThrow()
        {
            var encrypted = Path.Combine(_folder, "encrypted.dmg");
            // The marker "encrcdsa" at the start of the file and the reversed marker "cdsaencr" in
            // the last eight bytes both have to be detected as encryption, and FromFile fails on
            // them.
            File.WriteAllBytes(encrypted, Encoding.ASCII.GetBytes("encrcdsa").Concat(new byte[1024]).ToArray());
            Assert.Throws<EncryptedImageNotSupportedException>(() => DmgImage.FromFile(encrypted));
            File.WriteAllBytes(encrypted, new byte[1024].Concat(Encoding.ASCII.GetBytes("cdsaencr")).ToArray());
            Assert.Throws<EncryptedImageNotSupportedException>(() => DmgImage.FromFile(encrypted));

            var notADmg = Path.Combine(_folder, "text.dmg");
            File.WriteAllText(notADmg, "not a disk image");
            Assert.Throws<UnrecognizedImageFormatException>(() => DmgImage.FromFile(notADmg));

            // A well-formed UDIF whose only table is "Free" holds no volume. It is rejected by
            // FromFile itself rather than on a later read.
            var noVolume = Udif.Write(_folder, new Udif.Table("Free", new Udif.Chunk(Udif.ZeroFill, new byte[4 * 512])));
            Assert.Throws<UnrecognizedImageFormatException>(() => DmgImage.FromFile(noVolume));
        }

        [Fact]
        public void ReadsStopAtTheVolumeEndAndAtUnknownChunkTypes()
        {
            var imagePath = Udif.Write(_folder, new Udif.Table("Apple_HFS",
                new Udif.Chunk(Udif.Raw, Udif.HfsPlus(4)),
                new Udif.Chunk(0x80000007, Udif.Sectors(1))));
            using (var image = DmgImage.FromFile(imagePath))
            {
                var buffer = new byte[4096];
                // Size covers both chunks, 5 * 512 = 2560 bytes, even though the last chunk has a
                // type that cannot be read.
                Assert.Equal(5 * 512, image.Size);
                // A read starting exactly at Size returns 0 without touching any chunk, so the
                // unknown chunk type is not reported.
                Assert.Equal(0u, image.ReadVolume(5 * 512, buffer, 100));
                // This read starts 10 bytes before the end, so it reaches the last chunk. That
                // chunk's unknown type must fail with its code written in hexadecimal in the
                // message.
                var unknown = Assert.Throws<NotSupportedException>(() => image.ReadVolume(5 * 512 - 10, buffer, 100));
                Assert.Contains("80000007", unknown.Message);
            }
        }

        [Fact]
        public void PropertyListRejectsWhatItDoesNotRead()
        {
            // Wraps each fragment in a plist root so that the tests only have to write the inner
            // element.
            PLDocument Parse(string xml) => new PLDocument(Encoding.UTF8.GetBytes($"<plist>{xml}</plist>"));

            var root = Parse("<dict><key>a</key><array><string>s</string><data>AQI=</data></array></dict>").Root.AsDict;
            Assert.Equal("s", (string)root["a"].AsArray[0].AsString);
            Assert.Equal(new byte[] { 1, 2 }, (byte[])root["a"].AsArray[1].AsData);
            // Asking an array node for AsDict gives null rather than throwing.
            Assert.Null(root["a"].AsDict);

            // A key with no value after it ends the dict's children early, and the reader fails
            // with IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => Parse("<dict><key>a</key></dict>"));
            // A string where a key is expected is rejected as invalid data, as is an integer
            // element, which the reader does not handle.
            Assert.Throws<InvalidDataException>(() => Parse("<dict><string>a</string><string>b</string></dict>"));
            Assert.Throws<InvalidDataException>(() => Parse("<integer>1</integer>"));
            // Two root elements in the plist fail with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Parse("<dict/><dict/>"));
            // Data that is not valid base64 fails when it is decoded, with FormatException.
            Assert.Throws<FormatException>(() => Parse("<data>*</data>"));
        }

        [Fact]
        public void ParsersRecogniseVolumesAndPartitions()
        {
            // 0x402 = 1026 bytes is enough for sector 0 and for bytes 0x400 and 0x401, which the
            // raw parser checks.
            var mbr = new byte[0x402];
            // An all-zero buffer has no signature. A buffer with the signature but only empty
            // entries is also rejected.
            Assert.False(MbrParser.TryGetFirstVolumeExtent(mbr, out _, out _));
            mbr[510] = 0x55;
            mbr[511] = 0xAA;
            Assert.False(MbrParser.TryGetFirstVolumeExtent(mbr, out _, out _));
            // The Apple entry is in the fourth slot (446 + 48), so the parser searches past the
            // first slot. The expected offset is 40 * 512 = 20480 and the expected size is 8 * 512
            // = 4096.
            mbr[446 + 48 + 4] = 0xAF;
            BitConverter.GetBytes(40u).CopyTo(mbr, 446 + 48 + 8);
            BitConverter.GetBytes(8u).CopyTo(mbr, 446 + 48 + 12);
            Assert.True(MbrParser.TryGetFirstVolumeExtent(mbr, out var offset, out var size));
            Assert.Equal(20480ul, offset);
            Assert.Equal(4096ul, size);

            var volume = new byte[0x402];
            Assert.False(RawParser.TryGetFirstVolumeExtent(volume, out _, out _));
            // "BD" at byte 1024 is the classic HFS signature, and with it a bare volume with no
            // partition map is recognised.
            volume[0x400] = (byte)'B';
            volume[0x401] = (byte)'D';
            Assert.True(RawParser.TryGetFirstVolumeExtent(volume, out _, out _));
        }

        [Fact]
        public void SubStreamReadsOnlyItsWindow()
        {
            // The window starts at byte 10 and is 20 bytes long, so positions 0 to 19 read bytes
            // 10 to 29. Position 15 is byte 25, and only 5 bytes remain after it.
            var inner = new MemoryStream(Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
            using (var window = new SubStream(inner, 10, 20))
            {
                var buffer = new byte[50];
                window.Position = 15;
                Assert.Equal(5, window.Read(buffer, 0, 50));
                Assert.Equal(new byte[] { 25, 26, 27, 28, 29 }, buffer.Take(5));
                // Once the window's end is reached, reads give 0 even though the inner stream
                // still has 70 bytes.
                Assert.Equal(0, window.Read(buffer, 0, 50));
                Assert.Equal(20, window.Seek(0, SeekOrigin.End));
            }
            // Disposing the SubStream leaves the inner stream open.
            Assert.True(inner.CanRead);
        }

        private static byte[] ReadWholeVolume(string imagePath)
        {
            using (var image = DmgImage.FromFile(imagePath))
            {
                // Asks for one sector more than Size. Getting exactly Size bytes back shows that
                // reads stop at the volume's end, and the result is then trimmed to Size.
                var volume = new byte[image.Size + 512];
                Assert.Equal((uint)image.Size, image.ReadVolume(0, volume, (uint)volume.Length));
                return volume.Take((int)image.Size).ToArray();
            }
        }
    }
}
