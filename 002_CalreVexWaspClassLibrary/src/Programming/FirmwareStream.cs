/*
 * Holds one firmware image in memory and exposes it as a seekable stream for programming. The
 * constructor maps the file's region to flash controller, data and swap addresses, copies the
 * image from a zip entry or a plain stream, optionally overlays a configuration file, and then
 * rewinds. Afterwards, callers can patch the MAC address or configuration in place. These calls
 * move the shared position, so a caller must seek back before reading the image out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;

namespace CalreVex.WaspClassLibrary.Programming
{
    public class FirmwareStream : Stream
    {
        public const uint APP1FlashControllerBaseAddr = 0x07000300u;
        public const uint APP2FlashControllerBaseAddr = 0x07000400u;
        public const uint WLANFlashControllerBaseAddr = 0x05000D00u;
        private const uint APP1FlashBaseAddr = 0x06000000u;
        private const uint APP2FlashBaseAddr = 0x08000000u;
        private const uint WlanFlashBaseAddr = 0x03000000u;

        private MemoryStream fwStream = new MemoryStream();
        private uint? macOffset, cfgOffset;


        public FirmwareStream(FirmwareFile fw, ZipArchive zip = null, Stream str = null)
        {
            this.FlashRegion = fw.region;
            // Each named region has a fixed controller, data and swap address; APP1 and APP2 use
            // each other's area as swap, and WLAN swaps into APP2.
            switch (fw.region)
            {
                case "APP1": FlashControllerAddress = APP1FlashControllerBaseAddr; FlashDataAddress = APP1FlashBaseAddr; FlashSwapAddress = APP2FlashBaseAddr; break;
                case "APP2": FlashControllerAddress = APP2FlashControllerBaseAddr; FlashDataAddress = APP2FlashBaseAddr; FlashSwapAddress = APP1FlashBaseAddr; break;
                case "WLAN": FlashControllerAddress = WLANFlashControllerBaseAddr; FlashDataAddress = WlanFlashBaseAddr; FlashSwapAddress = APP2FlashBaseAddr; break;
                // Any other region is read as a hex data address with no controller or swap, so
                // "8000" gives 0x8000; text that is not hex makes Parse throw.
                default:
                    FlashControllerAddress = 0u;
                    FlashDataAddress = uint.Parse(fw.region, System.Globalization.NumberStyles.HexNumber);
                    FlashSwapAddress = 0u;
                    break;
            }
            this.Name = fw.name;
            this.macOffset = fw.macOffset;
            this.cfgOffset = fw.cfgOffset;
            // A zip takes precedence over str when both are given; with neither, the image stays
            // empty.
            if (zip != null)
            {
                using (Stream entry = zip.GetEntry(fw.name).Open())
                    entry.CopyTo(fwStream);
                // The config.bin overlay applies only when the file declares a configuration
                // offset and the archive holds that entry; it overwrites bytes at the offset and
                // extends the image if it runs past the end.
                if (fw.cfgOffset.HasValue)
                {
                    var cfgFile = zip.GetEntry("config.bin");
                    if (cfgFile != null)
                    {
                        using (MemoryStream cfgStream = new MemoryStream())
                        {
                            using (Stream cfgEntry = cfgFile.Open())
                                cfgEntry.CopyTo(cfgStream);

                            this.fwStream.Seek(fw.cfgOffset.Value, SeekOrigin.Begin);
                            // GetBuffer can be larger than the data written, so Length limits the
                            // copy.
                            this.fwStream.Write(cfgStream.GetBuffer(), 0, (int)cfgStream.Length);
                        }
                    }
                }
            } 
            else if (str != null)
            {
                str.CopyTo(fwStream);
            }

            // Rewinding makes the first Read start at the beginning of the image.
            fwStream.Seek(0, SeekOrigin.Begin);
        }
        public override bool CanRead {get {return fwStream.CanRead; } }
        public override bool CanSeek {get {return fwStream.CanSeek; } }
        public override bool CanWrite {get {return fwStream.CanWrite; } }
        /// <summary>
        /// Adds all buffer bytes as int and takes the bitwise complement: bytes 0x01 and 0x02 sum
        /// to 3, which gives -4.
        /// </summary>
        public int Checksum { get { return ~fwStream.GetBuffer().Sum(s => s); } }
        public uint FlashControllerAddress { get; private set; }
        public uint FlashDataAddress { get; set; }
        public string FlashRegion { get; set; }
        public uint FlashSwapAddress { get; set; }
        public bool HasMacAddress { get { return macOffset != null; } }
        public bool HasConfiguration { get { return cfgOffset != null; } }
        public override long Length { get { return fwStream.Length; } }
        public override long Position{get{return fwStream.Position;}set{fwStream.Position=value;} }
        public string Name { get; private set; }

        public override void Flush() {fwStream.Flush();}
        public override int Read(byte[] buffer, int offset, int count) { return fwStream.Read(buffer, offset, count); }
        public override long Seek(long offset, SeekOrigin origin) { return fwStream.Seek(offset, origin); }
        public override void SetLength(long value) { fwStream.SetLength(value); }
        /// <summary>
        /// Overwrites mac.Length bytes at the MAC offset and leaves Position just after them;
        /// throws when the file declared no MAC offset.
        /// </summary>
        public void SetMacAddress(byte[] mac)
        {
            if (macOffset.HasValue)
            {
                fwStream.Seek(macOffset.Value, SeekOrigin.Begin);
                fwStream.Write(mac, 0, mac.Length);
            }
            else
                throw new System.InvalidOperationException("This region of the firmware does not contain the MAC address.");
        }

        /// <summary>
        /// Copies bytes from the configuration offset into config, whose size the caller chooses,
        /// and leaves Position after them.
        /// </summary>
        public void GetConfiguration(byte[] config)
        {
            if (cfgOffset.HasValue)
            {
                fwStream.Seek(cfgOffset.Value, SeekOrigin.Begin);
                fwStream.Read(config, 0, config.Length);
            }
            else
                throw new System.InvalidOperationException("This region of the firmware does not contain the configuration.");
        }

        public void SetConfiguration(byte[] config)
        {
            if (cfgOffset.HasValue)
            {
                fwStream.Seek(cfgOffset.Value, SeekOrigin.Begin);
                fwStream.Write(config, 0, config.Length);
            }
            else
                throw new System.InvalidOperationException("This region of the firmware does not contain the configuration.");
        }

        /// <summary>
        /// Writes at the current position, which the patch methods may have moved.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) 
        {
            fwStream.Write(buffer, offset, count);
        }
    }
}
