using System;
using System.ComponentModel;
using System.Threading;
using CalreVex.WaspClassLibrary.USB;

namespace CalreVex.WaspClassLibrary.Programming
{
    /// <summary>
    /// Base Programming service class for programming and erasing
    /// </summary>
    public abstract class ProgrammingService
    {
        /// <summary>
        /// Return codes sent from the UARTInterfaceFrame
        /// </summary>
        public enum ErrorCode
        {
            OK                  = 0,
            ModuleBusy          = 1,
            Param               = 2,
            Timeout             = 0x11,
            Checksum            = 0x12,
            Flash               = 0x13,
            SeqNum              = 0x14,
            RamOverlap          = 0x15,
            StatusInvalid       = 0x16,
        }

        /// <summary>
        /// 32F Chip N addresses
        /// </summary>
        protected const UInt32 AppResetRegister = 0x5000010;  // CM3_ITCM_BASE + SYSCONF_NONSEC_BASE + 0x10
        protected const UInt32 AppResetValue = 4;
        protected const UInt32 DeviceConfRegAddr = 0x5000100;  // CM3_ITCM_BASE + SYSCONF_NONSEC_BASE + 0x100
        protected const UInt32 GS2KDeviceConfRegAddr = 0x5001000;  // CM3_ITCM_BASE + SYSCONF_GS2K_CUST0_REG
        protected const UInt32 FCEraseCntlReg = 0;
        protected const UInt32 FCWriteEnableReg = 24;
        protected const UInt32 FlashEraseAll = (1u << 31);
        protected const UInt32 FlashWriteEnableKey = 0x57694C44;

        /// <summary>
        /// ROM command opcodes
        /// </summary>
        protected const byte ReadCmd = 0x1;
        protected const byte WriteCmd = 0x2;
        protected const byte ReadModifyWriteCmd = 0x3;
        protected const byte DumpCmd = 0x4;
        protected const byte EraseSPIFCmd = 0x5;
        protected const byte FlashReadCmd = 0x46;
        protected const byte FlashEraseCmd = 0x49;
        protected const byte FlashChecksumCmd = 0x4c;
        protected const byte FlashEraseCheckCmd = 0x4d;
        protected const byte RspOpcode = 0x10;

        /// <summary>
        /// UartHostInterface opcodes
        /// </summary>
        protected enum Opcode
        {
            DownloadReq         = 1,
            CopyReq             = 2,
            ErrorInd            = 4,
            ACK                 = 5,
            WriteCmdRsp         = (RspOpcode | WriteCmd),
            FlashReadRsp        = 0x86,
            FlashEraseRsp       = 0x89,
            FlashChecksumRsp    = 0x8c,
            FlashEraseCheckRsp  = 0x8d,
        }

        /// <summary>
        /// UsbStream object
        /// </summary>
        protected UsbStream hi;

        /// <summary>
        /// This constructor creates a ProgrammingService object
        /// </summary>
        /// <param name="hostInterface">An open HostInterface object</param>
        protected ProgrammingService(UsbStream hostInterface)
        {
            this.hi = hostInterface;
        }

        /// <summary>
        /// This poll's the status of the MCU to determine when the operation is complete
        /// </summary>
        /// <param name="sequenceNumber">byte sequence ID sent in with the packet being polled</param>
        /// <returns></returns>
        protected virtual ErrorCode GetStatus(byte sequenceNumber)
        {
            // numBytes accumulates across reads so a partial header is completed by later reads
            // instead of being overwritten.
            int numBytes = 0;
            // Bounds the header wait to 15 read attempts; after that the poll gives up with
            // Timeout.
            int count = 15;

            // Stays StatusInvalid when the reply opcode matches no case below, so unknown replies
            // are never reported as OK.
            ErrorCode status = ErrorCode.StatusInvalid;

            byte[] buff = new byte[8];

            // read the expected header
            do
            {
                Thread.Sleep(0); // yield in case the MCU is being busy
                // Reads only the bytes still missing, so the header ends at exactly 8 bytes and
                // never overruns buff.
                numBytes += hi.Read(buff, numBytes, 8 - numBytes);
                --count;
            } while (numBytes < 8 && count > 0);

            // Checks numBytes as well, since a header finished on the last attempt also leaves
            // count at zero and must not count as a timeout.
            if (count == 0 && numBytes < 8)
            {
                return ErrorCode.Timeout;
            }

            UartHostInterfaceFrame stat = new UartHostInterfaceFrame(buff);
            // The header's Length field sizes the payload; a zero length gives an empty array and
            // data[0] below would throw.
            byte[] data = new byte[(int)stat.Length];

            // Read like the header, so a payload that arrives in pieces is put together; one still
            // short after 15 attempts is StatusInvalid.
            numBytes = 0;
            count = 15;
            do
            {
                numBytes += hi.Read(data, numBytes, (int)stat.Length - numBytes);
                --count;
            } while (numBytes < stat.Length && count > 0);
            if (numBytes != stat.Length)
            {
                return ErrorCode.StatusInvalid;
            }

            switch ((UInt16)data[0])
            {
                case (UInt16)Opcode.ACK:
                    // An ACK counts only when it echoes the sequence number that was sent; a stale
                    // ACK for an earlier packet gives SeqNum.
                    status = (sequenceNumber == data[1]) ? ErrorCode.OK : ErrorCode.SeqNum;
                    break;
                case (UInt16)Opcode.WriteCmdRsp:
                    status = ErrorCode.OK;
                    break;
                case (UInt16)Opcode.ErrorInd:
                    // The device's error byte is cast straight to ErrorCode, so values outside the
                    // enum pass through unchanged.
                    status = ((ErrorCode)data[2]);
                    if (status == ErrorCode.ModuleBusy)
                    {
                        // Waits before returning ModuleBusy so a caller that polls again right
                        // away gives the device time to free up.
                        Thread.Sleep(100);
                    }
                    break;
                case (UInt16)Opcode.FlashEraseRsp:
                    status = ErrorCode.OK;
                    break;
                default:
                    break;
            }

            return status;
        }

        /// <summary>
        /// This determines if the bundle version provided is newer than the firmware version provided
        /// </summary>
        /// <param name="fw">Firmware version</param>
        /// <param name="bndl">Firmware bundle to check if the associated firmware version is newer</param>
        /// <returns></returns>
        public static bool IsBundleNewer(string fw, Bundle bndl)
        {
            System.Version bundleVersion;
            // For example Major 2, Minor 1, Release 5 gives "2.1.5"; null parts become empty and
            // the parse below fails.
            string expectedVersion = string.Format("{0}.{1}.{2}", bndl.Major, bndl.Minor, bndl.Release);
            // Only Major, Minor, Release is available from older versions
            if ((bndl.Major == null) && (!string.IsNullOrEmpty(bndl.Release)))
            {
                expectedVersion = bndl.Release;
            }

            System.Version expectedVersionNumber;

            // Returns true only when both strings parse and the bundle is strictly greater; equal
            // versions or any parse failure give false. Version compares part by part as numbers,
            // so 1.10 is newer than 1.9.
            if (System.Version.TryParse(expectedVersion, out expectedVersionNumber) && System.Version.TryParse(fw, out bundleVersion) && expectedVersionNumber > bundleVersion)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This function submits the enter bootloader request to the FC1000
        /// </summary>
        public abstract void EnterBootLoaderMode();

        /// <summary>
        /// This function submits the leave bootloader request to the FC1000
        /// </summary>
        public abstract void LeaveBootLoaderMode();

        /// <summary>
        /// This function programs the MCU with the firmware uploaded
        /// </summary>
        /// <param name="firmware">MCU FirmwareStream to program firmware onto the FC1000</param>
        /// <param name="worker">A BackgroundWorker object which executes on a separate thread that is used to asynchronously update the UI</param>
        /// <param name="userState">BackgroundWorker userState object</param>
        /// <param name="more">If more is true, this is not the last firmware job to program.  Do not perform any programming tasks reserved for complete programming.</param>
        public abstract void Program(FirmwareStream firmware, BackgroundWorker worker, object userState, bool more);

        /// <summary>
        /// This function programs the MCU with the firmware uploaded
        /// </summary>
        /// <param name="firmware">MCU FirmwareStream to program firmware onto the FC1000</param>
        /// <param name="progress">A generic progress object asynchronously updates the UI</param>
        /// <param name="more">If more is true, this is not the last firmware job to program.  Do not perform any programming tasks reserved for complete programming.</param>
        public abstract void Program(FirmwareStream firmware, IProgress<ProgrammingProgress> progress, bool more);

        /// <summary>
        /// This function erases the MCUs flash image
        /// </summary>
        /// <param name="worker">A BackgroundWorker object which executes on a separate thread that is used to asynchronously update the UI</param>
        /// <param name="userState">BackgroundWorker userState object</param>
        public abstract ErrorCode Erase(BackgroundWorker worker, object userState);

        /// <summary>
        /// This function erases the MCUs flash image
        /// </summary>
        /// <param name="progress">A generic progress object asynchronously updates the UI</param>
        public abstract ErrorCode Erase(IProgress<ProgrammingProgress> progress);
    }
}
