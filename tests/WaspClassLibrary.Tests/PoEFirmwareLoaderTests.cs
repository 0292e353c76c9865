/*
 * Runs PoEFirmwareLoader against a PoeBootloader on loopback and checks firmware updates end to
 * end: status reads over UDP and TCP, programming from a zip package, CRC checks, bootloader
 * patching, OEM keys and timeouts. Package builds zip packages that the library's own ZipArchive
 * reads through FirmwareStream. Program turns the loader's status callback into a return value by
 * polling for up to 30 seconds. The bootloader records each command and the data written, so tests
 * compare Commands, Application, Bootloader and OemKey afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CalreVex.WaspClassLibrary.Programming;
using WaspBridge;
using Xunit;
using PackageArchive = CalreVex.WaspClassLibrary.Programming.ZipArchive;

namespace WaspClassLibrary.Tests
{
    /// <summary>Firmware updates of a wired bridge, against the stand-in bootloader on 127.0.0.1:55441.</summary>
    public class PoEFirmwareLoaderTests
    {
        private static Stream Package(params (string Name, byte[] Data)[] entries)
        {
            MemoryStream zip = new MemoryStream();
            // leaveOpen true keeps the MemoryStream usable after the archive is disposed, which is
            // when the zip directory is written; the stream is then rewound for reading.
            using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(zip, ZipArchiveMode.Create, true))
                foreach (var entry in entries)
                    using (Stream stream = archive.CreateEntry(entry.Name).Open())
                        stream.Write(entry.Data, 0, entry.Data.Length);
            zip.Position = 0;
            return zip;
        }

        private static ProgrammingStatusCode Program(PoEFirmwareLoader loader, Stream image, bool bootloader, ConcurrentQueue<int> progress = null, bool oemKey = false)
        {
            ProgrammingStatusCode? result = null;
            // Progress may be reported from another thread, hence the ConcurrentQueue; the status
            // callback only sets result, which the wait below polls.
            loader.Program(image, bootloader, new CalreVex.WaspClassLibrary.Programming.Progress<ProgrammingProgress>(p => progress?.Enqueue(p.Progress)), status => result = status, oemKey);
            Assert.True(Loopback.WaitFor(() => result.HasValue, 30000));
            return result.Value;
        }

        [Fact]
        public void ApplicationFromAPackageIsProgrammedAndStatusIsReadOverUdpAndTcp()
        {
            // WithCrc appends a CRC to 3000 patterned bytes, giving an image the loader accepts.
            byte[] application = PoeBootloader.WithCrc(Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray());
            using (PoeBootloader bridge = new PoeBootloader(IPAddress.Loopback))
            {
                PoEFirmwareLoader loader = new PoEFirmwareLoader(IPAddress.Loopback);
                Assert.True(loader.GetStatus());
                Assert.Equal(bridge.Mac, loader.MACAddress);
                Assert.Equal("1.4", loader.BootloaderVersion);
                Assert.Equal("2.5.7", loader.ApplicationVersion);
                Assert.Equal(SystemState.APPLICATION, loader.State);

                // false selects TCP instead of UDP; both reads must give the same MAC and symbol
                // MD5.
                PoEFirmwareLoader tcp = new PoEFirmwareLoader(IPAddress.Loopback, false);
                Assert.True(tcp.GetStatus());
                Assert.Equal(loader.MACAddress, tcp.MACAddress);
                Assert.Equal(loader.ApplicationSymbolMD5, tcp.ApplicationSymbolMD5);
                tcp.Disconnect();

                FirmwareStream image = new FirmwareStream(new FirmwareFile { name = "app.bin", region = "APP1" }, new PackageArchive(Package(("app.bin", application))));
                ConcurrentQueue<int> progress = new ConcurrentQueue<int>();
                Assert.Equal(ProgrammingStatusCode.SUCCESS, Program(loader, image, false, progress));
                Assert.Equal(application, bridge.Application);
                // The image is expected to go out in three 0x0002 commands.
                Assert.Equal(3, bridge.Commands.Count(c => c == 0x0002));
                Assert.True(Loopback.WaitFor(() => progress.Contains(100)));
                // Progress reaches 100 and also passes through at least one value between 5 and
                // 100.
                Assert.Contains(progress, p => p > 5 && p < 100);
            }
        }

        [Fact]
        public void ImageWithABadCrcIsRefusedBeforeItsDataIsSent()
        {
            byte[] application = PoeBootloader.WithCrc(new byte[2048]);
            // Flipping one byte after WithCrc breaks the CRC, so the loader must stop before any
            // 0x0002 command and leave the flash as it was.
            application[100] ^= 0xFF;
            using (PoeBootloader bridge = new PoeBootloader(IPAddress.Loopback))
            {
                byte[] before = bridge.Application;
                PoEFirmwareLoader loader = new PoEFirmwareLoader(IPAddress.Loopback);
                Assert.Equal(ProgrammingStatusCode.INVALID_CHECKSUM_IN_FW_FILE, Program(loader, new MemoryStream(application), false));
                Assert.DoesNotContain((ushort)0x0002, bridge.Commands);
                Assert.Equal(before, bridge.Application);
            }
        }

        [Fact]
        public void BootloaderImageIsPatchedWithTheMacAndAValidCrc()
        {
            // In this 64 KiB image each byte equals the low byte of its offset, so a byte left
            // untouched can be checked by its value.
            MemoryStream image = new MemoryStream(Enumerable.Range(0, 65536).Select(i => (byte)i).ToArray());
            using (PoeBootloader bridge = new PoeBootloader(IPAddress.Loopback))
            {
                PoEFirmwareLoader loader = new PoEFirmwareLoader(IPAddress.Loopback);
                Assert.Equal(ProgrammingStatusCode.SUCCESS, Program(loader, image, true));
                Assert.Equal(65536, bridge.Bootloader.Length);
                // The MAC lands at 65504, 32 bytes before the end, and the CRC is valid
                // afterwards; byte 0x20 still holds 0x20.
                Assert.Equal(bridge.Mac, bridge.Bootloader.Skip(65504).Take(6));
                Assert.True(PoeBootloader.CrcValid(bridge.Bootloader));
                Assert.Equal(0x20, bridge.Bootloader[0x20]);
            }
        }

        [Fact]
        public void PackageEntryTakesTheConfigurationAndTheMac()
        {
            // CfgOffset "10" and MACoffset "40" take effect as 0x10 and 0x40, as the checks below
            // show.
            FirmwareFile file = new FirmwareFile { name = "app.bin", region = "APP2", CfgOffset = "10", MACoffset = "40" };
            Stream package = Package(("app.bin", new byte[0x60]), ("config.bin", new byte[] { 1, 2, 3, 4 }));
            FirmwareStream image = new FirmwareStream(file, new PackageArchive(package));
            image.SetMacAddress(new byte[] { 0xA, 0xB, 0xC, 0xD, 0xE, 0xF });
            byte[] bytes = new byte[image.Length];
            image.Position = 0;
            image.Read(bytes, 0, bytes.Length);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, bytes.Skip(0x10).Take(4));
            Assert.Equal(new byte[] { 0xA, 0xB, 0xC, 0xD, 0xE, 0xF }, bytes.Skip(0x40).Take(6));
            // The patches overwrite bytes in place, so the length stays 0x60.
            Assert.Equal(0x60, bytes.Length);
            Assert.Equal(FirmwareStream.APP2FlashControllerBaseAddr, image.FlashControllerAddress);
            Assert.Equal(0x08000000u, image.FlashDataAddress);
            Assert.Equal(0x06000000u, image.FlashSwapAddress);

            // An entry read through Open is still extracted whole.
            var config = new PackageArchive(Package(("config.bin", new byte[] { 1, 2, 3, 4 }))).GetEntry("config.bin");
            // Reading the entry to its end through Open first must still leave ExtractToFile with
            // all four bytes.
            config.Open().CopyTo(Stream.Null);
            string path = Path.GetTempFileName();
            config.ExtractToFile(path);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(path));
            File.Delete(path);
        }

        /// <summary>A reply too short for its header or for a status, and no reply at all during
        /// the wait for a reset, end the exchange in time.</summary>
        [Fact]
        public void LoaderGivesUpInTimeOnAShortReplyOrNoReply()
        {
            // This socket takes the bootloader's port, so the loader talks to the thread below.
            using (UdpClient device = new UdpClient(new IPEndPoint(IPAddress.Loopback, PoeBootloader.Port)))
            {
                // The first request gets 5 bytes, the second a status of 10 bytes.
                new Thread(() =>
                {
                    try
                    {
                        IPEndPoint from = null;
                        byte[] request = device.Receive(ref from);
                        // Five bytes are too short for a reply header.
                        device.Send(Encoding.ASCII.GetBytes("WRSP").Concat(new byte[] { 1 }).ToArray(), 5, from);
                        request = device.Receive(ref from);
                        // After "WRSP", this reply echoes request bytes 4 to 7, then the four
                        // bytes 1, 0, 10, 0 and ten zero bytes.
                        byte[] reply = Encoding.ASCII.GetBytes("WRSP").Concat(request.Skip(4).Take(4)).Concat(new byte[] { 1, 0, 10, 0 }).Concat(new byte[10]).ToArray();
                        device.Send(reply, reply.Length, from);
                    }
                    catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { }
                }) { IsBackground = true }.Start();
                PoEFirmwareLoader loader = new PoEFirmwareLoader(IPAddress.Loopback);
                // The exchange ends in COMMAND_TIMEOUT rather than hanging, and the GetStatus that
                // follows fails because the thread sends nothing more.
                Assert.Equal(ProgrammingStatusCode.COMMAND_TIMEOUT, Program(loader, new MemoryStream(new byte[16]), false));
                Assert.False(loader.GetStatus());
            }

            PoEFirmwareLoader silent = new PoEFirmwareLoader(IPAddress.Loopback);
            Stopwatch watch = Stopwatch.StartNew();
            // With nothing answering, WaitForReset(5) returns false with RESET_TIMEOUT; the 4 to
            // 15 second range leaves room for the wait's own timing.
            Assert.False(silent.WaitForReset(5, out ProgrammingStatusCode status));
            Assert.Equal(ProgrammingStatusCode.RESET_TIMEOUT, status);
            Assert.InRange(watch.Elapsed.TotalSeconds, 4, 15);
        }
    
        [Fact]
        public void OemKeyIsSetOnceAndAKeyAlreadySetCountsAsDone()
        {
            using (PoeBootloader bridge = new PoeBootloader(IPAddress.Loopback))
            {
                PoEFirmwareLoader loader = new PoEFirmwareLoader(IPAddress.Loopback);
                byte[] key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
                // The key of bytes 1 to 32 is set first; a second attempt with other bytes also
                // reports SUCCESS, but the bridge keeps the first key.
                Assert.Equal(ProgrammingStatusCode.SUCCESS, Program(loader, new MemoryStream(key), false, oemKey: true));
                Assert.Equal(ProgrammingStatusCode.SUCCESS, Program(loader, new MemoryStream(new byte[32]), false, oemKey: true));
                Assert.Equal(key, bridge.OemKey);
                Assert.True(loader.EraseNVM());
            }
        }
    }
}
