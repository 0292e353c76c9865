/*
 * Drives a KICKR trainer over one ANT channel. Each public setter builds an 8-byte command and
 * queues it, only the head of the queue is on air at a time, and a 2-second timer resends the head
 * until a response arrives or the retries run out. Parse picks out response pages by their first
 * byte, skips repeats by sequence number, raises CommandResponseEvent with an args type chosen by
 * opcode, and then moves the queue on. The queue, timer and retry count are shared by caller
 * threads, the receive path and the timer thread; apart from Dispose, they are touched only under
 * a lock on commandQueue.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CalreVex.WaspClassLibrary
{
    public class WFKickr : BikePowerSensor
    {
        /// <summary>
        /// Status as decoded from the third payload byte of a response.
        /// KICKRCommandResponseEventArgs masks off the top bit, so a status of 128 comes out there
        /// as Success rather than Success1.
        /// </summary>
        public enum CommandStatus : int
        {
            Success = 0,
            UnspecifiedError = 1,
            WrongMode = 2,
            RangeError = 4,
            WrongState = 5,
            InvalidParameter = 6,
            AntConfigurationError = 7,
            ControlDisabled = 8,
            AntChannelError = 9,
            Success1 = 128,
        }

        /// <summary>
        /// First payload byte of a KICKR page. Parse looks for 240 on receive, and every command
        /// built below starts with 0xF1, which is 241.
        /// </summary>
        private enum DataPages : int
        {
            KickrResponsePage = 240,
            KickrCommandPage = 241,
        }

        public enum WFBikeTrainerLevel : byte
        {
            WF_BIKE_TRAINER_LEVEL_NONE = 0,
            WF_BIKE_TRAINER_LEVEL_1 = 1,
            WF_BIKE_TRAINER_LEVEL_2 = 2,
            WF_BIKE_TRAINER_LEVEL_3 = 3,
            WF_BIKE_TRAINER_LEVEL_4 = 4,
            WF_BIKE_TRAINER_LEVEL_5 = 5,
            WF_BIKE_TRAINER_LEVEL_6 = 6,
            WF_BIKE_TRAINER_LEVEL_7 = 7,
            WF_BIKE_TRAINER_LEVEL_8 = 8,
            WF_BIKE_TRAINER_LEVEL_9 = 9,
        }

        public enum WFBikeTrainerMode : byte
        {
            None = 0,
            Standard = 1,
            Erg = 2,
            Sim = 3,
            Resistance = 4,
            FTP = 5,
        }

        /// <summary>
        /// Each command puts the opcode byte at index 1, and Parse reads it back from payload byte
        /// 1 of a response. For example, SetErgMode (66) is sent as 0x42.
        /// </summary>
        public enum WFKICKROpcodes : byte
        {
            None = 0,
            ReadTemperature = 8,
            SetResistanceMode = 64,
            SetStandardMode = 65,
            SetErgMode = 66,
            SetSimMode = 67,
            SetCRR = 68,
            SetC = 69,
            SetGrade = 70,
            SetWindSpeed = 71,
            SetWheelCircumference = 72,
            InitializeSpindown = 73,
            ReadMode = 74,
            SetFTPMode = 75,
            ConnectAntSensor = 79,
            TestOP = 80,
            SetControlPasscode = 81,
            ResetControlPasscode = 82,
            EnableControl = 83,
            SetFeatureEnableState = 84,
            ReadFeatureEnableState = 85,
            SpindownResult = 90,
        }

        /// <summary>
        /// Picks the WASP returned by GetStrongestWasp, its radio 0 and a channel assigned on that
        /// radio. Every send in AddCommand, SendNextCommand and the timeout callback goes out on
        /// this channel through this radio.
        /// </summary>
        internal WFKickr(SynchronizationContext ctx, AntData antData) : base(ctx, antData)
        {
            wasp = GetStrongestWasp();
            radio = wasp.GetAntRadio(0);
            channel = radio.AssignChannelToAnt();
        }

        /// <summary>
        /// Only stops a pending resend timer. Commands still in the queue are left there.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (requestTimeoutTimer != null)
            {
                requestTimeoutTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        public override void Parse(AntData antData)
        {
            if (antData.Payload[0] == (byte)DataPages.KickrResponsePage)
            {
                byte op = antData.Payload[1];
                byte subp = antData.Payload[2];
                byte seq = antData.Payload[3];
                // The same response can arrive more than once with the same sequence byte, so only
                // a change counts as a new response.
                if (commandSequenceRx != seq)
                {
                    // The timer is stopped rather than disposed. This happens under the lock
                    // because SendNextCommand and the timeout callback may dispose the timer and
                    // set it to null at the same time.
                    lock (commandQueue)
                    {
                        if(requestTimeoutTimer != null)
                        {
                            requestTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        }
                    }
                    commandSequenceRx = seq;
                    // Opcodes missing from this switch, such as ReadTemperature, still stop the
                    // timer but raise no event. Because the queue only advances from
                    // OnCommandResponse, they leave the head command queued with no resend
                    // pending.
                    switch ((WFKICKROpcodes)op)
                    {
                        case WFKICKROpcodes.SetResistanceMode:
                        case WFKICKROpcodes.SetStandardMode:
                        case WFKICKROpcodes.SetErgMode:
                        case WFKICKROpcodes.SetSimMode:
                        case WFKICKROpcodes.SetFTPMode:                        
                            OnCommandResponse(new KICKRSetModeResponseEventArgs(antData));
                            break;
                        case WFKICKROpcodes.SetCRR:
                        case WFKICKROpcodes.SetC:
                        case WFKICKROpcodes.SetGrade:
                        case WFKICKROpcodes.SetWindSpeed:
                        case WFKICKROpcodes.SetWheelCircumference:
                        case WFKICKROpcodes.InitializeSpindown:
                            OnCommandResponse(new KICKRCommandResponseEventArgs(antData));
                            break;
                        case WFKICKROpcodes.ReadMode:
                            OnCommandResponse(new KICKRReadModeResponseEventArgs(antData));
                            break;
                        case WFKICKROpcodes.SpindownResult:
                            OnCommandResponse(new KICKRSpindownResultEventArgs(antData));
                            break;
                    }
                }
            }
            else 
            {
                base.Parse(antData);
            }
        }

        /// <summary>
        /// Non-null exactly while commandQueue holds a command. AddCommand creates it for the first
        /// command, and it is disposed and nulled when the queue empties or the retries run out.
        /// </summary>
        private Timer requestTimeoutTimer;
        public event EventHandler<KICKRCommandResponseEventArgs> CommandResponseEvent;
        /// <summary>
        /// Holds the last response sequence byte seen. It starts at -1, which no byte equals, so
        /// the first response always passes.
        /// </summary>
        private int commandSequenceRx = -1;
        /// <summary>
        /// Pending commands in send order. The head is the command on air and stays queued until a
        /// response or a final timeout removes it. The queue also serves as the lock object.
        /// </summary>
        private Queue<byte[]> commandQueue = new Queue<byte[]>();

        /// <summary>
        /// Handlers are copied to a local first, so an unsubscribe between the null check and the
        /// call cannot leave a null delegate. With a SynchronizationContext, handlers are posted
        /// and run later, while SendNextCommand runs at once. The next command may therefore
        /// already be sent before handlers see this response.
        /// </summary>
        private void OnCommandResponse(KICKRCommandResponseEventArgs e)
        {
            var temp = CommandResponseEvent;
            if(temp != null)
            {
                if(syncCtx != null)
                {
                    syncCtx.Post(_ =>
                    {
                        temp(this, e);
                    }, null);
                }
                else
                {
                    temp(this, e);
                }
            }
            SendNextCommand(e);
        }

        /// <summary>
        /// Runs for every response raised through OnCommandResponse, whatever its Status. A failed
        /// command is dropped just like a successful one; it is not resent.
        /// </summary>
        private void SendNextCommand(KICKRCommandResponseEventArgs e)
        {
            // The queue and the timer are shared with AddCommand and the timer's callback.
            lock (commandQueue)
            {
                if (commandQueue.Count > 0)
                {
                    // remove command that succeeded
                    commandQueue.Dequeue();
                    if(commandQueue.Count > 0)
                    {
                        // The next command gets its own resends.
                        retries = CommandRetries;
                        // No null check is needed here, because the timer exists while the queue
                        // still holds a command.
                        requestTimeoutTimer.Change(2000, Timeout.Infinite);
                        AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, commandQueue.Peek()));
                        radio.StartOrQueueChannel(channel, this);
                    }
                    else
                    {
                        if (requestTimeoutTimer != null)
                        {
                            requestTimeoutTimer.Dispose();
                            requestTimeoutTimer = null;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Only a command that lands in an empty queue is sent at once; later ones wait for
        /// SendNextCommand. For example, three quick setter calls send the first now and the other
        /// two one by one as responses come in.
        /// </summary>
        private void AddCommand(byte[] command)
        {
            lock (commandQueue)
            {
                commandQueue.Enqueue(command);
                if (commandQueue.Count == 1)
                {
                    retries = CommandRetries;
                    // The timer is one-shot (its period is Infinite). Each resend or next send
                    // re-arms it for 2000 ms.
                    requestTimeoutTimer = new Timer(RequestTimeoutCallback, this, 2000, Timeout.Infinite);
                    AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, command));
                    radio.StartOrQueueChannel(channel, this);
                }
            }
        }

        private void RequestTimeoutCallback(object state)
        {
            lock (commandQueue)
            {
                // A response may have emptied the queue and dropped the timer meanwhile.
                if (commandQueue.Count == 0)
                    return;
                // retries is decremented before the test. With CommandRetries of 3, the head goes
                // out once from AddCommand or SendNextCommand and twice more here, and the third
                // timeout drops the queue.
                if (--retries > 0)
                {
                    requestTimeoutTimer.Change(2000, Timeout.Infinite);
                    AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, commandQueue.Peek()));
                    radio.StartOrQueueChannel(channel, this);
                }
                else
                {
                    // After the retries are used up, every pending command is dropped, not just the
                    // head, and the timer goes; the next command makes a new one.
                    commandQueue.Clear();
                    requestTimeoutTimer.Dispose();
                    requestTimeoutTimer = null;
                }
            }
        }

        /// <summary>
        /// As in every setter below, bytes 2-3 carry ExtendedDeviceNumber low byte first, and
        /// unused bytes are 0xFF. Watts go out little-endian, so 250 W is sent as 0xFA 0x00, and
        /// simSpeed becomes 1 or 0.
        /// </summary>
        public void SetErgMode(UInt16 watts, bool simSpeed)
        {
            lastMessage = new byte[] {
                0xF1, 0x42, (byte)ExtendedDeviceNumber, (byte)(ExtendedDeviceNumber >> 8), (byte)watts, (byte)(watts >> 8), Convert.ToByte(simSpeed), 0xFF};
            AddCommand(lastMessage);
        }

        /// <summary>
        /// ftp and percent are each sent as 16-bit little-endian values, in bytes 4-5 and 6-7.
        /// </summary>
        public void SetFtpMode(UInt16 ftp, UInt16 percent)
        {
            lastMessage = new byte[] {
                0xF1, 0x4B, (byte)ExtendedDeviceNumber, (byte)(ExtendedDeviceNumber >> 8), (byte)ftp, (byte)(ftp >> 8), (byte)percent, (byte)(percent >> 8)};
            AddCommand(lastMessage);
        }

        /// <summary>
        /// The clamped scale is inverted before it is scaled to 0..0x3FFF. A scale of 1 sends 0, 0
        /// sends 16383, and 0.25 becomes 0.75 * 16383 = 12287.
        /// </summary>
        public void SetResistanceMode(float scale)
        {
            if (scale < 0) scale = 0;
            if (scale > 1) scale = 1;
            scale = 1 - scale;
            UInt16 scaled = (UInt16)(scale * 0x3FFF);
            lastMessage = new byte[] {
                0xF1, 0x40, (byte)ExtendedDeviceNumber, (byte)(ExtendedDeviceNumber >> 8), (byte)scaled, (byte)(scaled >> 8), 0xFF, 0xFF};
            AddCommand(lastMessage);
        }

        public void SetStandardMode(WFBikeTrainerLevel level)
        {
            lastMessage = new byte[] {
                0xF1, 0x41, (byte)ExtendedDeviceNumber, (byte)(ExtendedDeviceNumber >> 8), (byte)level, 0xFF, 0xFF, 0xFF};
            AddCommand(lastMessage);
        }

        /// <summary>
        /// Queues three commands in order: wind resistance, rolling resistance, then the mode with
        /// the weight. Each one waits for the previous response. The weight is sent in hundredths,
        /// so 75.0 goes out as 7500.
        /// </summary>
        public void SetSimMode(float weight, float windResistance, float rollingResistance)
        {
            SetWindResistance(windResistance);
            SetRollingResistance(rollingResistance);
            UInt16 kg = (UInt16)(weight * 100.0);
            lastMessage = new byte[] {
                0xF1, 0x43, (byte)ExtendedDeviceNumber, (byte)(ExtendedDeviceNumber >> 8), (byte)kg, (byte)(kg >> 8), 0xFF, 0xFF};
            AddCommand(lastMessage);
        }

        /// <summary>
        /// Sent with the SetC opcode (0x45) in thousandths, so 0.5 becomes 500. The cast truncates
        /// any remainder.
        /// </summary>
        public void SetWindResistance(float windResistance)
        {
            UInt16 s = (UInt16)(windResistance * 1000.0);
            lastMessage = new byte[] {
                0xF1, 0x45, (byte)ExtendedDeviceNumber, (byte)(ExtendedDeviceNumber >> 8), (byte)s, (byte)(s >> 8), 0xFF, 0xFF};
            AddCommand(lastMessage);
        }

        /// <summary>
        /// Sent with the SetCRR opcode (0x44) in ten-thousandths, so 0.004 becomes 40.
        /// </summary>
        public void SetRollingResistance(float rollingResistance)
        {
            UInt16 s = (UInt16)(rollingResistance * 10000.0);
            lastMessage = new byte[] {
                0xF1, 0x44, (byte)ExtendedDeviceNumber, (byte)(ExtendedDeviceNumber >> 8), (byte)s, (byte)(s >> 8), 0xFF, 0xFF};
            AddCommand(lastMessage);
        }

        public void SetGrade(float slope)
        {
            // The slope is clamped to -1..1 and shifted to 0..2, then scaled so that 0 maps to
            // 32768. A slope of 0.05 becomes 1.05 * 32768 = 34406; 1 gives the largest, 65535.
            if (slope > 1) slope = 1;
            if (slope < -1) slope = -1;
            slope += 1;
            // Math.Min is needed because a slope of 1 yields 65536, one past what 16 bits can
            // hold.
            UInt16 grade = (UInt16)Math.Min(slope * 0x10000 / 2.0, UInt16.MaxValue);
            lastMessage = new byte[] {
                0xF1, 0x46, (byte)ExtendedDeviceNumber, (byte)(ExtendedDeviceNumber >> 8), (byte)grade, (byte)(grade >> 8), 0xFF, 0xFF};
            AddCommand(lastMessage);
        }

        public void SetWindSpeed(float windSpeed)
        {
            // The wind speed is clamped to ±32.768, offset by 32.768 and scaled by 1000, so 0 is
            // sent as 32768, -2.0 as 30768 and 32.768 as the largest, 65535.
            if (windSpeed > 32.768f) windSpeed = 32.768f;
            if (windSpeed < -32.768f) windSpeed = -32.768f;
            windSpeed += 32.768f;
            // As with SetGrade, the largest wind speed yields 65536, which Math.Min caps to fit 16
            // bits.
            UInt16 speed = (UInt16)Math.Min(windSpeed * 1000, UInt16.MaxValue);
            lastMessage = new byte[] {
                0xF1, 0x47, (byte)ExtendedDeviceNumber, (byte)(ExtendedDeviceNumber >> 8), (byte)speed, (byte)(speed >> 8), 0xFF, 0xFF};
            AddCommand(lastMessage);
        }

        public void SetWheelCircumference(float circumference)
        {
            // The value is multiplied by 10 for the wire, and WheelCircumference is set from the
            // result divided by 10000. So 2096 sends 20960 and stores 2.096.
            UInt16 centimeters = (UInt16)(circumference * 10.0);
            WheelCircumference = (centimeters) / 10000.0;
            lastMessage = new byte[] {
                0xF1, 0x48, (byte)ExtendedDeviceNumber, (byte)(ExtendedDeviceNumber >> 8), (byte)centimeters, (byte)(centimeters >> 8), 0xFF, 0xFF};
            AddCommand(lastMessage);
        }

        /// <summary>
        /// The reply carries the ReadMode opcode and is parsed as KICKRReadModeResponseEventArgs,
        /// with the mode taken from payload byte 4.
        /// </summary>
        public void ReadMode()
        {
            lastMessage = new byte[] {
                0xF1, 0x4A, (byte)ExtendedDeviceNumber, (byte)(ExtendedDeviceNumber >> 8), 0xFF, 0xFF, 0xFF, 0xFF};
            AddCommand(lastMessage);
        }

        /// <summary>
        /// The reply to this command is a plain command response. A separate SpindownResult page is
        /// parsed into KICKRSpindownResultEventArgs.
        /// </summary>
        public void InitializeSpinDown()
        {
            lastMessage = new byte[] {
                0xF1, 0x49, (byte)ExtendedDeviceNumber, (byte)(ExtendedDeviceNumber >> 8), 0xFF, 0xFF, 0xFF, 0xFF};
            AddCommand(lastMessage);
        }
    }
}
