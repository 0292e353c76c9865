/*
 * Drives commands from the library's device classes and AntRadio down to a BridgeCore and checks
 * both what reaches the core and how its answers come back. Each test puts AntSensor entries into
 * a BridgeCore, starts a Loopback over it and waits, through Announced or AntPlusDeviceEvent, for
 * the matching device object. Commands are then called on that object, and Sent picks out the
 * frames the core recorded by control code and message byte. The core's flags shape the answers:
 * FailTransfers and Mute let the tests check resends, retry counts and timeouts.
 */
using System.Collections.Generic;
using System.Linq;
using CalreVex.WaspClassLibrary;
using CalreVex.WaspClassLibrary.Bluetooth;
using CalreVex.WaspClassLibrary.FitnessEquipmentControls;
using WaspBridge;
using Xunit;

namespace WaspClassLibrary.Tests
{
    public class ControlChannelTests
    {
        /// <summary>The first device of the given type that AntPlusDevices announces.</summary>
        internal static T Announced<T>(Loopback net, out AntPlusDevices devices) where T : AntDevice
        {
            AntDevice found = null;
            devices = new AntPlusDevices(net.Wasps);
            // The wait gives up after WaitFor's default five seconds, and the message names the
            // type that never came.
            devices.AntPlusDeviceEvent += (s, e) => { if (e.Device is T) found = e.Device; };
            Assert.True(Loopback.WaitFor(() => found != null), typeof(T).Name + " not announced");
            return (T)found;
        }

        private static byte[][] Sent(BridgeCore core, byte code, byte messageId) =>
            core.Received.Where(r => r.Code == code && r.Data.Length > 1 && r.Data[1] == messageId).Select(r => r.Data).ToArray();

        [Fact]
        public void SensorCommandReachesTheBridgeOnTheRightRadioAndChannelAndIsAnswered()
        {
            BridgeCore core = new BridgeCore();
            core.Sensors.Add(new AntSensor("power", 11, 321, 200, 90));
            using (Loopback net = new Loopback(core))
            {
                BikePowerSensor power = Announced<BikePowerSensor>(net, out _);
                CalreVex.WaspClassLibrary.CalibrationResponseEventArgs calibration = null;
                power.CalibrationResponseEvent += (s, e) => calibration = e;
                // Each test here calls GetStrongestWasp before sending a sensor command.
                power.GetStrongestWasp();
                power.ManualZero();
                Assert.True(Loopback.WaitFor(() => calibration != null));
                // The frame starts 0x0D, 0x5E, then holds the channel the library picked (1 to 7),
                // then the channel id: 321 as 0x41, 0x01 little-endian and the device type 11
                // given to the AntSensor, then the rest of the command.
                byte[] sent = Assert.Single(Sent(core, (byte)Wasp.WaspControlCmd.Radio1Select, 0x5E));
                Assert.InRange(sent[2], 1, 7);
                Assert.Equal(new byte[] { 0x0D, 0x5E }, sent.Take(2));
                Assert.Equal(new byte[] { 0x41, 0x01, 11, 0x01, 0x01, 0xAA, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, sent.Skip(3));
                Assert.Equal(CalibrationID.ManualZeroSucceeded, calibration.ID);

                AntRadio radio = net.Wasps[0].GetAntRadio(0);
                bool reset = false;
                radio.ResetEvent += (s, e) => reset = true;
                radio.Reset();
                Assert.True(Loopback.WaitFor(() => reset));

                List<AntRadioEventArgs> requested = new List<AntRadioEventArgs>();
                // Channel events are left out so that only answers to RequestMessage are counted;
                // the list is locked because the handler runs on the receiving thread.
                net.Wasps[0].AntRadioEvent += (s, e) => { if (e.MessageID != AntMessageID.ChannelEventMessage) lock (requested) requested.Add(e); };
                // Channel 3 is set up as a receive-only slave on network 1 with the same id as the
                // power sensor, so the core answers requests about it.
                radio.AssignChannel(3, AntRadio.ChannelType.SlaveReceiveOnlyChannel, 1);
                radio.SetChannelID(3, 321, AntDeviceType.BikePowerSensor, 0, false);
                radio.OpenChannel(3);
                radio.RequestMessage(3, (byte)AntMessageID.ChannelStatus);
                radio.RequestMessage(3, (byte)AntMessageID.SetChannelId);
                Assert.True(Loopback.WaitFor(() => requested.Count == 2));
                Assert.Equal(AntMessageID.ChannelStatus, requested[0].MessageID);
                // The status byte is 0x40 | 1 << 2 | 3 = 0x47, with the network number 1 from
                // AssignChannel shifted into it.
                Assert.Equal(new byte[] { 3, 0x40 | 1 << 2 | 3 }, requested[0].Message.Take(2));
                // The channel id reply echoes channel 3, device 321 as 0x41, 0x01, type 11 and the
                // transmission type 0 passed to SetChannelID.
                Assert.Equal(new byte[] { 3, 0x41, 0x01, 11, 0 }, requested[1].Message.Take(5));

                // A close that the radio refuses (the channel is not open) does not hold back the
                // next command.
                radio.CloseChannel(6);
                radio.RequestMessage(3, (byte)AntMessageID.ChannelStatus);
                Assert.True(Loopback.WaitFor(() => requested.Count == 3));

                new BluetoothRadio(net.Wasps[0], 1).SetScanMode(ScanMode.Active, 0x0102);
                Assert.True(Loopback.WaitFor(() => Sent(core, (byte)Wasp.WaspControlCmd.Radio2Select, 0xB0).Length == 1));
                // Radio index 1 goes out through Radio2Select, control code 2 here; the 0x0102
                // argument ends the frame as 0x02, 0x01.
                Assert.Equal(new byte[] { 0x04, 0xB0, 0x00, 0x03, 0x02, 0x01 }, Sent(core, 2, 0xB0)[0]);
            }
        }

        [Fact]
        public void FailedTransferIsResentAndCounted()
        {
            // With FailTransfers = 2 the test expects two retries, three sends of the 0x5E frame
            // and one success.
            BridgeCore core = new BridgeCore { FailTransfers = 2 };
            core.Sensors.Add(new AntSensor("power", 11, 321, 200, 90));
            using (Loopback net = new Loopback(core))
            {
                BikePowerSensor power = Announced<BikePowerSensor>(net, out _);
                power.GetStrongestWasp();
                power.AutoZeroConfiguration(AutoZero.On);
                AntRadio radio = net.Wasps[0].GetAntRadio(0);
                Assert.True(Loopback.WaitFor(() => radio.Diagnostics.Retries == 2));
                Assert.Equal(3, Sent(core, 1, 0x5E).Length);
                Assert.True(Loopback.WaitFor(() => power.Succeeded == 1));
            }
        }

        [Fact]
        public void CommandWithNoAnswerTimesOut()
        {
            BridgeCore core = new BridgeCore { Mute = true };
            core.Sensors.Add(new AntSensor("power", 11, 321, 200, 90));
            using (Loopback net = new Loopback(core))
            {
                BikePowerSensor power = Announced<BikePowerSensor>(net, out _);
                AntRadio radio = net.Wasps[0].GetAntRadio(0);
                // 300 ms keeps the wait for the unanswered command short.
                radio.ChannelResponseTimeout = 300;
                power.GetStrongestWasp();
                power.SetCrankLength(172.5);
                Assert.True(Loopback.WaitFor(() => radio.Diagnostics.ResponseTimeout == 1));
                // After the timeout, exactly one frame reached the core, with 125 at byte 11 for
                // the 172.5 requested.
                Assert.Equal(125, Assert.Single(Sent(core, 1, 0x5E))[11]);
            }
        }

        /// <summary>A KICKR command sent after one that needed a resend gets all its resends too.</summary>
        [Fact]
        public void KickrCommandAfterAResentOneIsResentAsOften()
        {
            BridgeCore core = new BridgeCore { Mute = true };
            core.Sensors.Add(new AntSensor("kickr", 11, 43, 200, 90));
            using (Loopback net = new Loopback(core))
            {
                WFKickr kickr = Announced<WFKickr>(net, out _);
                net.Wasps[0].GetAntRadio(0).ChannelResponseTimeout = 300;
                // Each command may be resent twice.
                kickr.CommandRetries = 2;
                // The answer to the first command mutes the radios before the second is sent.
                kickr.CommandResponseEvent += (s, e) => core.Mute = true;
                kickr.SetErgMode(250, false);
                kickr.ReadMode();
                // KICKR commands are frames with 0xF1 at byte 7 and the opcode at byte 8; the test
                // counts SetErgMode by 0x42 and ReadMode by 0x4A.
                byte[][] Commands(byte opcode) => Sent(core, 1, 0x5E).Where(m => m[7] == 0xF1 && m[8] == opcode).ToArray();
                Assert.True(Loopback.WaitFor(() => Commands(0x42).Length == 1));
                // Unmuting lets the resend of SetErgMode be answered, and that answer mutes the
                // core again. ReadMode then goes out unanswered and must be resent, so SetErgMode
                // ends at two sends while ReadMode reaches two.
                core.Mute = false;
                // The longer waits leave room for 300 ms timeouts and the resends after them.
                Assert.True(Loopback.WaitFor(() => Commands(0x4A).Length == 1, 4000));
                Assert.Equal(2, Commands(0x42).Length);
                Assert.True(Loopback.WaitFor(() => Commands(0x4A).Length == 2, 4000));
            }
        }

        [Fact]
        public void TargetPowerEndsWhenTheCommandStatusMatches()
        {
            BridgeCore core = new BridgeCore();
            // Device type 17 is announced as FitnessEquipment.
            core.Sensors.Add(new AntSensor("fe", 17, 55, 30));
            using (Loopback net = new Loopback(core))
            {
                FitnessEquipment trainer = Announced<FitnessEquipment>(net, out _);
                trainer.SetTargetPower(150);
                Assert.True(Loopback.WaitFor(() => trainer.Status != null && trainer.Status.LastCommandReceived == 0x31));
                Assert.Equal(CommandStatus.Status.Pass, trainer.Status.LastCommandStatus);
                // Read little-endian, 0x58, 0x02 is 600, four times the 150 requested.
                Assert.Equal(new byte[] { 0xFF, 0xFF, 0x58, 0x02 }, trainer.Status.ResponseData);
                // The pause gives a resend time to happen; a single 0x31 frame shows that the
                // matching status ended the command.
                System.Threading.Thread.Sleep(1500);
                Assert.Single(Sent(core, 1, 0x5E), m => m[7] == 0x31);
            }
        }

        [Fact]
        public void PageRequestIsAnsweredWithTheRequestedPage()
        {
            BridgeCore core = new BridgeCore();
            core.Sensors.Add(new AntSensor("hr", 120, 4321, 70));
            using (Loopback net = new Loopback(core))
            {
                HeartRateMonitor monitor = Announced<HeartRateMonitor>(net, out _);
                monitor.GetStrongestWasp();
                monitor.RequestBatteryStatus();
                monitor.RequestProductInformation();
                Assert.True(Loopback.WaitFor(() => monitor.Battery != null && monitor.Product != null && monitor.Manufacturer != null));
                // The serial number is the 4321 given to the AntSensor.
                Assert.Equal(4321u, monitor.Product.SerialNumber);
            }
        }

        [Fact]
        public void CalibrationsAreAnsweredWithTheirOutcomeAndTheValuesGiven()
        {
            BridgeCore core = new BridgeCore();
            core.Sensors.Add(new AntSensor("power", 11, 51, 200, 90));
            core.Sensors.Add(new AntSensor("fe", 17, 52, 30));
            using (Loopback net = new Loopback(core))
            {
                AntPlusDevices devices = new AntPlusDevices(net.Wasps);
                BikePowerSensor power = null;
                FitnessEquipment trainer = null;
                devices.AntPlusDeviceEvent += (s, e) =>
                {
                    if (e.Device is BikePowerSensor p) power = p;
                    else if (e.Device is FitnessEquipment f) trainer = f;
                };
                Assert.True(Loopback.WaitFor(() => power != null && trainer != null));
                List<CalreVex.WaspClassLibrary.CalibrationResponseEventArgs> answers = new List<CalreVex.WaspClassLibrary.CalibrationResponseEventArgs>();
                // The list is locked because answers arrive on the receiving thread.
                power.CalibrationResponseEvent += (s, e) => { lock (answers) answers.Add(e); };
                power.GetStrongestWasp();
                power.AutoZeroConfiguration(AutoZero.On);
                power.SetCustomCalibrationParameters(new byte[] { 1, 2, 3, 4, 5, 6 });
                power.GetCustomCalibrationParameters();
                // Three requests bring three answers, and they are checked in the order the calls
                // were made.
                Assert.True(Loopback.WaitFor(() => answers.Count == 3));
                Assert.Equal(CalibrationID.ManualZeroSucceeded, answers[0].ID);
                Assert.Equal(AutoZero.On, answers[0].AutoZeroStatus);
                Assert.Equal(0x1000, answers[0].CalibrationData);
                Assert.Equal(CalibrationID.CustomParameterUpdateResponse, answers[1].ID);
                Assert.Equal(CalibrationID.CustomParameterResponse, answers[2].ID);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, answers[2].CustomCalibrationData);

                CalreVex.WaspClassLibrary.FitnessEquipmentControls.CalibrationResponseEventArgs calibration = null;
                trainer.CalibrationResponseEvent += (s, e) => calibration = e;
                trainer.RequestCalibration(FitnessEquipment.Calibration.SpinDown);
                trainer.RequestCapabilites();
                // The wait treats None as no answer yet, so it also covers RequestCapabilites.
                Assert.True(Loopback.WaitFor(() => calibration != null && trainer.Capabilities != SupportedTrainingModes.None));
                Assert.True(calibration.SpinDownStatus);
                Assert.False(calibration.ZeroOffsetStatus);
                Assert.Equal(0xFFFF, calibration.ZeroOffset);
                Assert.Equal(3000, calibration.SpindownTime);
                Assert.Equal(1000, trainer.MaximumResistance);
                Assert.Equal(SupportedTrainingModes.BasicResistance | SupportedTrainingModes.TargetPower | SupportedTrainingModes.Simulation, trainer.Capabilities);
            }
        }

        [Fact]
        public void SensorCommandsAreAnsweredWithTheirResponsePages()
        {
            BridgeCore core = new BridgeCore();
            core.Sensors.Add(new AntSensor("kickr", 11, 40, 200, 90));
            core.Sensors.Add(new AntSensor("power", 11, 41, 200, 90));
            // Two sensors share device type 11, yet one is announced as WFKickr and the other as
            // BikePowerSensor.
            core.Sensors.Add(new AntSensor("stride", 124, 42, 3, 90));
            using (Loopback net = new Loopback(core))
            {
                AntPlusDevices devices = new AntPlusDevices(net.Wasps);
                WFKickr kickr = null;
                BikePowerSensor power = null;
                SdmPod pod = null;
                devices.AntPlusDeviceEvent += (s, e) =>
                {
                    if (e.Device is WFKickr k) kickr = k;
                    else if (e.Device is BikePowerSensor p) power = p;
                    else if (e.Device is SdmPod d) pod = d;
                };
                Assert.True(Loopback.WaitFor(() => kickr != null && power != null && pod != null));

                KICKRCommandResponseEventArgs response = null;
                kickr.CommandResponseEvent += (s, e) => response = e;
                kickr.SetErgMode(250, false);
                Assert.True(Loopback.WaitFor(() => response != null));
                Assert.Equal(WFKickr.WFKICKROpcodes.SetErgMode, response.CommandId);
                Assert.Equal(WFKickr.CommandStatus.Success, response.Status);
                kickr.ReadMode();
                // The second check keeps a KICKRSetModeResponseEventArgs answer from passing for
                // the ReadMode one.
                Assert.True(Loopback.WaitFor(() => response is KICKRReadModeResponseEventArgs && !(response is KICKRSetModeResponseEventArgs)));
                Assert.Equal(WFKickr.WFBikeTrainerMode.Erg, ((KICKRReadModeResponseEventArgs)response).TrainerMode);

                CrankParametersEventArgs crank = null;
                power.CrankParametersEvent += (s, e) => crank = e;
                power.GetStrongestWasp();
                power.SetCrankLength(175);
                power.GetBicycleParameters();
                Assert.True(Loopback.WaitFor(() => crank != null));
                // The crank length set above comes back through GetBicycleParameters, marked as
                // manually set.
                Assert.Equal(175, crank.CrankLength);
                Assert.Equal(CrankParametersEventArgs.CrankStatus.LengthManuallySet, crank.CrankLengthStatus);

                pod.GetStrongestWasp();
                pod.RequestCapabilities();
                pod.RequestDistanceStridesSinceReset();
                // Capabilities other than zero and a positive stride count show that both requests
                // were answered.
                Assert.True(Loopback.WaitFor(() => pod.Capabilities != 0 && pod.StridesSinceReset > 0));
            }
        }
    }
}
