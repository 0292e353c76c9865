/*
 * Reprograms one Wasp radio as a chain of device commands, each sent only after the previous one
 * is answered. Program stores the firmware, progress sink and completion callback, sends the start
 * command and arms a one-shot 20-second timer. Each NRFStatusEvent with no error then advances
 * StateMachine through erase, block writes of the soft device from address 0 and of the
 * application from the CR0 address, CRC checks of both regions, finalize and exit. Error statuses
 * go to ErrorHandler, and a reply that never comes lets CommandTimeoutCallback end the run. Every
 * ending path reports 100 percent, closes the connection, detaches from the Wasp's events and
 * calls the completion callback with the status.
 */
using System;
using System.Linq;
using System.Text;

using System.IO;
using System.Diagnostics;
using System.Threading;
using CalreVex.IO;
using CalreVex.WaspClassLibrary;
using CalreVex.HashAlgorithms;

namespace CalreVex.WaspClassLibrary.Programming
{
    /// <summary>
    /// Fields below _wasp are filled by Program and then read and changed by the event handlers and
    /// the timer callback, which may run on different threads.
    /// </summary>
    public class RadioFirmwareLoader
    {
        // this class's state
        private enum NrfStates
        {
            /// <summary>
            /// On success the states run in declared order; NOT_ACTIVE is both the idle state and
            /// the end state whose arrival triggers completion in StateMachine, and EXITING waits
            /// for the reply to the exit command.
            /// </summary>
            NOT_ACTIVE = 0,
            STARTING,
            ERASING,
            PROGRAMMING_SOFT_DVC,
            PROGRAMMING_APP,
            VERIFYING_SOFT_DVC,
            VERIFYING_APP,
            FINALIZING,
            EXITING
        };
        private Wasp _wasp;
        private NrfStates _state; // this program's state
        /// <summary>
        /// Set on CRC mismatch, device error or timeout, and handed to the completion callback when
        /// the run ends.
        /// </summary>
        private ProgrammingStatusCode _status; // this program's status when it exits internally
        /// <summary>
        /// One-shot timer created per Program call; each restart gives the radio 20 seconds to
        /// answer the command just sent, and if it fires the run ends.
        /// </summary>
        private System.Threading.Timer _commandTimeoutTimer;

        #region constants
        /// <summary>
        /// The required maximum write block size is 512 bytes.
        /// </summary>
        private const int maxBlockSize = 512;
        /// <summary>
        /// The timeout for commands issued to the radio to program.
        /// </summary>
        private const int NRF_COMMAND_TIMEOUT_MS = 20000;
        /// <summary>
        /// The portion of programming time that is used to program
        /// </summary>
        private const Double PROGRAM_TIME_PERCENTAGE = .92;
        /// <summary>
        /// The portion of programming time that is used to verify
        /// </summary>
        private const Double VERIFY_TIME_PERCENTAGE = .08;
        /// <summary>
        /// How quickly the hardware can execute the program and verify commands in bytes per second.
        /// </summary>
        private const double PROGRAMMING_RATE_BYTES_PER_SECOND = 2048;
        #endregion

        private Double _softDeviceDataPercentage; // How much write data is the soft device firmware
        private Double _applicationDataPercentage; // How much write data is the application firmware
        private RadioFirmware _radioFirmware;
        /// <summary>
        /// Flash address for the next WriteBlock; set to 0 for the soft device and to _cr0Length
        /// for the application, then advanced by the bytes each block carried.
        /// </summary>
        private UInt32 _deviceAddress;
        /// <summary>
        /// Also the start address for the application CRC check and the value sent with the
        /// finalize command.
        /// </summary>
        private UInt32 _cr0Length; // CR0 length in bytes, where the application code region starts and the soft device region ends.
        private CodeProtection _codeProtect; // if this radio's code should be protected, done when program is finished.
        private IProgress<ProgrammingProgress> _progress;
        private CompletionCallback _completionCallback;
        /// <summary>
        /// The handler is attached before RequestConnection so a Connected event raised by that
        /// call is not missed; Connected is what attaches the NRFStatusEvent handler that drives
        /// the state machine.
        /// </summary>
        public RadioFirmwareLoader(Wasp wasp)
        {
            _wasp = wasp;
            _wasp.ConnectionEvent += Wasp_ConnectionEvent;
            _wasp.RequestConnection(false);
        }
        /// <summary>
        /// Status events are handled only while connected; any other connection state detaches the
        /// handler, so replies stop driving the state machine and only the timer can end a run in
        /// progress.
        /// </summary>
        private void Wasp_ConnectionEvent(object sender, ConnectionEventArgs e)
        {
            if (e.Connection == ConnectionState.Connected)
            {
                _wasp.NRFStatusEvent += Wasp_NRFStatusEvent;
            }
            else
            {
                _wasp.NRFStatusEvent -= Wasp_NRFStatusEvent;
            }
        }
        /// <summary>
        /// The radio will calculate the CRC for the given region. Wait for the NRFStatusEvent.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="length"></param>
        private void CalculateCrc(UInt32 address, UInt32 length)
        {
            // Payload is 8 bytes: start address then region length, each a little-endian UInt32 as
            // BinaryWriter writes them; the radio's answer arrives as an NRFStatusEvent whose
            // message data starts with the CRC.
            MemoryStream calculateCrcBlock = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(calculateCrcBlock))
            {
                writer.Write(address);
                writer.Write(length);
                _wasp.Write(calculateCrcBlock.ToArray(), Wasp.WaspControlCmd.NRFCalculateCRC);
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread when no reply came within NRF_COMMAND_TIMEOUT_MS; it ends
        /// the run directly with COMMAND_TIMEOUT, without sending the exit command.
        /// </summary>
        private void CommandTimeoutCallback(object unused)
        {
            if (_wasp.MAC != null)
                Trace.WriteLine(String.Format("RadioFirmwareLoader: {0} Command timed out in state {1}", BitConverter.ToString(_wasp.MAC).Replace('-', ':'), _state.ToString()), DateTime.Now.ToString("HH:mm:ss.ffff"));
            _state = NrfStates.NOT_ACTIVE;
            _status = ProgrammingStatusCode.COMMAND_TIMEOUT;
            _commandTimeoutTimer.Dispose();
            _progress.Report(new ProgrammingProgress("", 100));
            _wasp.CloseConnection(true);
            _wasp.ConnectionEvent -= Wasp_ConnectionEvent;
            _wasp.NRFStatusEvent -= Wasp_NRFStatusEvent;
            _completionCallback(_status);
        }
        private void ErrorHandler(StatusCodes errorCode)
        {
            Trace.WriteLine("RadioFirmwareLoader Error code " + errorCode.ToString() + " in state " + _state.ToString());
            // A device error while idle or already exiting ends the run at once; in any other
            // state the radio is asked to leave update mode and the run waits in EXITING, so the
            // error status recorded here is what the completion callback later receives.
            switch (_state)
            {
                case NrfStates.NOT_ACTIVE:
                case NrfStates.EXITING:
                    _state = NrfStates.NOT_ACTIVE;
                    _progress.Report(new ProgrammingProgress("failed.", 100));
                    _wasp.CloseConnection(true);
                    // The status is ERROR offset by the numeric value of the device's error code,
                    // so the specific code is kept in the status.
                    _status = ProgrammingStatusCode.ERROR + (int)errorCode;
                    StopCommandTimer();
                    _wasp.ConnectionEvent -= Wasp_ConnectionEvent;
                    _wasp.NRFStatusEvent -= Wasp_NRFStatusEvent;
                    _completionCallback(_status);
                    break;
                default:
                    // unexpected error... signal exit
                    _progress.Report(new ProgrammingProgress("Failed.", 100));
                    // Empty payload; the reply to this command, with or without error, is handled
                    // in the EXITING state, and the restarted timer covers a reply that never
                    // comes.
                    _wasp.Write(new Byte[] { }, Wasp.WaspControlCmd.NRFExitFirmwareUpdate);
                    _state = NrfStates.EXITING;
                    _status = ProgrammingStatusCode.ERROR + (int)errorCode;
                    RestartCommandTimer();
                    break;
            }
        }
        /// <summary>
        /// The theoretical time that the radio will take to program the given RadioFirmware in milliseconds
        /// </summary>
        /// <param name="radioFirmware"></param>
        /// <returns>The theoretical time that the radio will take to program the given RadioFirmware in milliseconds</returns>
        public static uint EstimateProgrammingTime(RadioFirmware radioFirmware)
        {
            double firmwareSize_B = (double)radioFirmware.ApplicationStream.Length + (double)radioFirmware.SoftDeviceStream.Length;
            // Total bytes over 2048 B/s gives the write time, and dividing by 0.92 stretches it to
            // include verification; e.g. 188,416 bytes take 92 s to write and roughly 100 s, about
            // 100,000 ms, in all.
            double estimatedProgrammingTimeSeconds = firmwareSize_B / PROGRAMMING_RATE_BYTES_PER_SECOND * (1 / PROGRAM_TIME_PERCENTAGE);
            // The cast truncates any fraction of a millisecond.
            return (uint)(estimatedProgrammingTimeSeconds * 1000); // how many milliseconds the radio will take to program
        }
        private void FinalizeRadio(UInt32 clenr0, CodeProtection protect)
        {
            // Payload is 5 bytes: the CR0 length as a little-endian UInt32 followed by the
            // code-protection value as one byte.
            MemoryStream fw = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(fw))
            {
                writer.Write(clenr0);
                writer.Write((Byte)protect);
                _wasp.Write(fw.ToArray(), Wasp.WaspControlCmd.NRFFinalizeUpdate);
            }
        }
        /// <summary>
        /// Start the radio programming process. The progress and completionCallBack do not need control to be marshalled.
        /// </summary>
        /// <param name="radioIndex"></param>
        /// <param name="radioFirmware"></param>
        /// <param name="progress"></param>
        /// <param name="completionCallback"></param>
        public void Program(int radioIndex, RadioFirmware radioFirmware, IProgress<ProgrammingProgress> progress, CompletionCallback completionCallback)
        {
            // The logged estimate is whole seconds, since the millisecond value is divided as an
            // integer.
            if (_wasp.MAC != null)
                Trace.WriteLine(String.Format("Start programming radio {0} on device {1}. Estimated time {2}", radioIndex, BitConverter.ToString(_wasp.MAC).Replace('-', ':'), RadioFirmwareLoader.EstimateProgrammingTime(radioFirmware) / 1000), DateTime.Now.ToString("HH:mm:ss.ffff"));
            _radioFirmware = radioFirmware;
            _progress = progress;
            _completionCallback = completionCallback;
            // The two shares sum to 1 and split the programming part of the progress bar by size;
            // a 96 KB soft device and 32 KB application give 0.75 and 0.25.
            _softDeviceDataPercentage = (Double)radioFirmware.SoftDeviceStream.Length / (Double)(radioFirmware.SoftDeviceStream.Length + radioFirmware.ApplicationStream.Length);
            _applicationDataPercentage = (Double)radioFirmware.ApplicationStream.Length / (Double)(radioFirmware.SoftDeviceStream.Length + radioFirmware.ApplicationStream.Length);
            // CR0Length is hex text without prefix, e.g. "18000" gives 0x18000 = 98,304; text with
            // a "0x" prefix or other malformed text throws FormatException before the start
            // command is sent.
            _cr0Length = UInt32.Parse(radioFirmware.CR0Length, System.Globalization.NumberStyles.HexNumber);
            _codeProtect = radioFirmware.Protection;
            // Created before StartUpdate so a reply arriving before the timer is armed still finds
            // a timer to restart.
            _commandTimeoutTimer = new System.Threading.Timer(CommandTimeoutCallback);
            // If StartUpdate rejects its arguments it throws, and the timer is left unarmed.
            StartUpdate(radioIndex, radioFirmware.FirmwareType, radioFirmware.Version);
            RestartCommandTimer();
        }
        private void RestartCommandTimer()
        {
            _commandTimeoutTimer.Change(RadioFirmwareLoader.NRF_COMMAND_TIMEOUT_MS, Timeout.Infinite);
        }
        /// <summary>
        /// Arguments are checked before any state change: a radioIndex above 3, an undefined
        /// firmware type or a version longer than 31 characters throws ArgumentException.
        /// </summary>
        private void StartUpdate(int radioIndex, FirmwareTypes firmwareType, string version)
        {
            // sanitize inputs
            if (radioIndex > 3 || !Enum.IsDefined(typeof(FirmwareTypes), firmwareType) || version.Length > 31)
                throw new ArgumentException("An invalid argument was passed to StartUpdate.");
            // update this program's state
            _state = NrfStates.STARTING;
            _progress.Report(new ProgrammingProgress("Starting...", 0));
            // this stream gets written to the radio over USB
            MemoryStream resetRadioMessage = new MemoryStream(); // Holds data to be sent to the radio
            using (BinaryWriter writer = new BinaryWriter(resetRadioMessage))
            {
                // Payload: radio index byte, firmware type byte, the version as ASCII and a
                // terminating zero byte; version "1.2.3" gives 1 + 1 + 5 + 1 = 8 bytes.
                writer.Write((Byte)radioIndex);
                writer.Write((Byte)firmwareType);
                writer.Write(Encoding.ASCII.GetBytes(version));
                writer.Write((Byte)0);
                _wasp.Write(resetRadioMessage.ToArray(), Wasp.WaspControlCmd.NRFStartFirmwareUpdate);
            }
        }
        /// <summary>
        /// Only no-error replies advance the state machine; any other status, in any state, goes to
        /// ErrorHandler.
        /// </summary>
        private void Wasp_NRFStatusEvent(object sender, NRFStatusEventArgs e)
        {
            if (e.StatusCode == StatusCodes.NO_ERROR)
                StateMachine(e.MessageData);
            else
                ErrorHandler(e.StatusCode);
        }
        /// <summary>
        /// Each call handles the reply to the command sent in the current state, sends the next
        /// command and moves on; the shared tail restarts the timer while a run is active and
        /// completes the run when the state reaches NOT_ACTIVE.
        /// </summary>
        private void StateMachine(byte[] messageData)
        {
            Byte[] block;
            UInt32 crc, calcCrc;
            switch (_state)
            {
                case NrfStates.NOT_ACTIVE:
                    break;
                // Start acknowledged: the radio's flash is erased before any block is written.
                case NrfStates.STARTING:
                    _state = NrfStates.ERASING;
                    _progress.Report(new ProgrammingProgress("Erasing...", 0));
                    _wasp.Write(new Byte[] { }, Wasp.WaspControlCmd.NRFEraseAll);
                    break;
                // Erase acknowledged: soft device writing begins at address 0, reading from the
                // soft device stream's current position.
                case NrfStates.ERASING:
                    _state = NrfStates.PROGRAMMING_SOFT_DVC;
                    _progress.Report(new ProgrammingProgress("Programming Soft Device...", 0));
                    _deviceAddress = 0;
                    WriteBlock(_radioFirmware.SoftDeviceStream);
                    break;
                // Each acknowledged block triggers the next; when WriteBlock finds the stream
                // exhausted, nothing more is sent for the soft device and the application starts
                // at the CR0 address.
                case NrfStates.PROGRAMMING_SOFT_DVC:
                    if (!WriteBlock(_radioFirmware.SoftDeviceStream))
                    {
                        _state = NrfStates.PROGRAMMING_APP;
                        // Soft device done: its share of the 92 percent programming budget, e.g.
                        // 0.75 × 0.92 gives about 69 percent.
                        Double progress = _softDeviceDataPercentage * RadioFirmwareLoader.PROGRAM_TIME_PERCENTAGE;
                        _progress.Report(new ProgrammingProgress("Programming App...", (int)(progress * 100)));
                        _deviceAddress = _cr0Length;
                        WriteBlock(_radioFirmware.ApplicationStream);
                    }
                    else
                    {
                        // Bytes consumed over soft device length, scaled by its share and the
                        // programming budget; halfway through a 0.75 share gives 0.5 × 0.75 × 0.92
                        // = 0.345, reported as 34.
                        Double progress = ((Double)_radioFirmware.SoftDeviceStream.Position / (Double)_radioFirmware.SoftDeviceStream.Length) * _softDeviceDataPercentage * RadioFirmwareLoader.PROGRAM_TIME_PERCENTAGE;
                        _progress.Report(new ProgrammingProgress("Programming Soft Device...", (int)(progress * 100)));
                    }
                    break;
                case NrfStates.PROGRAMMING_APP:
                    // After the last application block, the soft device CRC is requested over its
                    // region starting at address 0.
                    if (!WriteBlock(_radioFirmware.ApplicationStream))
                    {
                        _state = NrfStates.VERIFYING_SOFT_DVC;
                        Double progress = RadioFirmwareLoader.PROGRAM_TIME_PERCENTAGE;
                        _progress.Report(new ProgrammingProgress("Verifying Soft Device...", (int)(progress * 100)));
                        CalculateCrc(0, (UInt32)_radioFirmware.SoftDeviceStream.Length);
                    }
                    else
                    {
                        // Adds the finished soft device share to the consumed fraction of the
                        // application share; halfway with shares 0.75 and 0.25 gives (0.75 +
                        // 0.125) × 0.92 = 0.805, reported as 80.
                        Double progress = (_softDeviceDataPercentage + (((Double)_radioFirmware.ApplicationStream.Position / (Double)_radioFirmware.ApplicationStream.Length) * _applicationDataPercentage)) * RadioFirmwareLoader.PROGRAM_TIME_PERCENTAGE;
                        _progress.Report(new ProgrammingProgress("Programming App...", (int)(progress * 100)));
                    }
                    break;
                case NrfStates.VERIFYING_SOFT_DVC:
                    // The radio's CRC is the first four bytes of the reply; the reference CRC32 is
                    // computed over the whole soft device stream, rewound to position 0 first.
                    crc = BitConverter.ToUInt32(messageData, 0);
                    block = new Byte[_radioFirmware.SoftDeviceStream.Length];
                    _radioFirmware.SoftDeviceStream.Seek(0, SeekOrigin.Begin);
                    _radioFirmware.SoftDeviceStream.Read(block, 0, block.Length);
                    calcCrc = Hash.Crc32(ref block);
                    if (crc == calcCrc)
                    {
                        _state = NrfStates.VERIFYING_APP;
                        // Progress moves into the 8 percent verify budget in proportion to the
                        // soft device share, e.g. 0.92 + 0.08 × 0.75 = 0.98.
                        Double progress = PROGRAM_TIME_PERCENTAGE +  (VERIFY_TIME_PERCENTAGE * _softDeviceDataPercentage);
                        _progress.Report(new ProgrammingProgress("Verifying App...", (int)(progress * 100)));
                        CalculateCrc(_cr0Length, (UInt32)_radioFirmware.ApplicationStream.Length);
                    }
                    else
                    {
                        // On mismatch the radio is told to leave update mode, and the run ends
                        // through the EXITING reply with RADIO_FIRMWARE_CRC_FAILURE.
                        _state = NrfStates.EXITING;
                        _wasp.Write(new Byte[] { }, Wasp.WaspControlCmd.NRFExitFirmwareUpdate);
                        _status = ProgrammingStatusCode.RADIO_FIRMWARE_CRC_FAILURE;
                        Trace.WriteLine(String.Format("deviceCRC: {0}, file CRC: {1}", crc, calcCrc), DateTime.Now.ToString("HH:mm:ss.ffff"));
                    }
                    break;
                // Same check for the application region, which was requested from the CR0 address.
                case NrfStates.VERIFYING_APP:
                    crc = BitConverter.ToUInt32(messageData, 0);
                    block = new Byte[this._radioFirmware.ApplicationStream.Length];
                    _radioFirmware.ApplicationStream.Seek(0, SeekOrigin.Begin);
                    _radioFirmware.ApplicationStream.Read(block, 0, block.Length);
                    calcCrc = Hash.Crc32(ref block);
                    if (crc == calcCrc)
                    {
                        _state = NrfStates.FINALIZING;
                        _progress.Report(new ProgrammingProgress("Finalizing...", 100));
                        // Its acknowledgement leads to the exit command.
                        FinalizeRadio(_cr0Length, _codeProtect);
                    }
                    else
                    {
                        _state = NrfStates.EXITING;
                        _wasp.Write(new Byte[] { }, Wasp.WaspControlCmd.NRFExitFirmwareUpdate);
                        _status = ProgrammingStatusCode.RADIO_FIRMWARE_CRC_FAILURE;
                        Trace.WriteLine(String.Format("deviceCRC: {0}, file CRC: {1}", crc, calcCrc), DateTime.Now.ToString("HH:mm:ss.ffff"));
                    }
                    break;
                case NrfStates.FINALIZING:
                    _state = NrfStates.EXITING;
                    _progress.Report(new ProgrammingProgress("Exiting.", 100));
                    _wasp.Write(new Byte[] { }, Wasp.WaspControlCmd.NRFExitFirmwareUpdate);
                    break;
                // Exit acknowledged, which also ends the error and CRC-failure paths: the
                // connection is closed and NOT_ACTIVE triggers completion below.
                case NrfStates.EXITING:
                    this._state = NrfStates.NOT_ACTIVE;
                    _progress.Report(new ProgrammingProgress("", 100));
                    _wasp.CloseConnection(true);
                    break;
            }
            // Every state that sent a command re-arms the 20-second timer; reaching NOT_ACTIVE
            // instead stops it, detaches both handlers and hands _status to the completion
            // callback.
            if (_state != NrfStates.NOT_ACTIVE)
                RestartCommandTimer();
            else
            {
                if (_wasp.MAC != null)
                    Trace.WriteLine(String.Format("RadioFirmwareLoader: {0} Radio FW Update complete with status {1}", BitConverter.ToString(_wasp.MAC).Replace('-', ':'), _status), DateTime.Now.ToString("HH:mm:ss.ffff"));
                StopCommandTimer();
                _wasp.ConnectionEvent -= Wasp_ConnectionEvent;
                _wasp.NRFStatusEvent -= Wasp_NRFStatusEvent;
                _completionCallback(_status);
            }
        }
        private void StopCommandTimer()
        {
            // Called when the run ends; the next run makes its own timer.
            _commandTimeoutTimer.Dispose();
        }
        // this method also increments the device address
        private bool WriteBlock(Stream firmware)
        {
            // Reads up to 512 bytes from the stream's current position, so successive calls walk
            // the stream; a 1,300-byte stream yields blocks of 512, 512 and 276 bytes at base,
            // base+512 and base+1024, and a fourth call reads 0 and returns false without writing.
            Byte[] fwBuffer = new Byte[RadioFirmwareLoader.maxBlockSize];
            UInt32 bytesRead = (UInt32)firmware.Read(fwBuffer, 0, fwBuffer.Length);
            bool rval;
            if (bytesRead > 0)
            {
                MemoryStream command = new MemoryStream();
                using (BinaryWriter writer = new BinaryWriter(command))
                {
                    // Block header: target address as UInt32 and the count of bytes read as
                    // UInt16, followed by the buffer.
                    writer.Write(_deviceAddress);
                    writer.Write((UInt16)bytesRead);
                    writer.Write(fwBuffer);
                    _wasp.Write(command.ToArray(), Wasp.WaspControlCmd.NRFWriteBlock);
                }
                // The next block lands right after this one.
                _deviceAddress += bytesRead;
                rval = true;
            }
            else
                rval = false;
            return rval;
        }
    }
}
