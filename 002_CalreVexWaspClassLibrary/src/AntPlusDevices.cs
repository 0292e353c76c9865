/*
 * Tracks the sensors heard through a WaspCollection, turning each incoming ANT or Bluetooth
 * message into a per-device object that is created when the device is first seen and updated after
 * that. The constructor subscribes to the collection's raw ANT and Bluetooth events. The ANT
 * handler keeps only broadcast and acknowledged data, picks a dictionary or collection by device
 * type keyed by extended device number, and calls Parse on the matching object. The Bluetooth
 * handler passes each packet to brand-specific or generic BLE collections. New ANT devices are
 * announced through AntPlusDeviceEvent, failures are kept in Diagnostics, and Dispose detaches,
 * disposes the WaspCollection and empties the ANT dictionaries.
 */
#pragma warning disable IDE0063
#pragma warning disable IDE0060
using CalreVex.WaspClassLibrary.Bluetooth;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// One lookup is kept per device kind. The properties below return the live dictionaries and
    /// collections, so callers see devices as soon as the handlers add them, and any change a
    /// caller makes affects later lookups.
    /// </summary>
    public class AntPlusDevices : IDisposable
    {
        /// <summary>
        /// Source of raw ANT and Bluetooth messages. It is subscribed in the constructor, and in
        /// Dispose it is unsubscribed, disposed and set to null, so this object owns the collection
        /// even when a caller passed it in.
        /// </summary>
        private WaspCollection Wasps;
        /// <summary>
        /// heart rate monitor instances
        /// </summary>
        private Dictionary<uint, HeartRateMonitor> heartRateMonitors = new Dictionary<uint, HeartRateMonitor>();
        /// <summary>
        /// bike cadence sensor instances
        /// </summary>
        private Dictionary<uint, BikeCadenceSensor> bikeCadenceSensors = new Dictionary<uint, BikeCadenceSensor>();
        /// <summary>
        /// bike speed sensor instances
        /// </summary>
        private Dictionary<uint, BikeSpeedSensor> bikeSpeedSensors = new Dictionary<uint, BikeSpeedSensor>();
        /// <summary>
        /// bike speed and cadence sensor instances
        /// </summary>
        private Dictionary<uint, BikeSpeedAndCadenceSensor> bikeSpeedAndCadenceSensors = new Dictionary<uint, BikeSpeedAndCadenceSensor>();
        /// <summary>
        /// bike power sensor instances
        /// </summary>
        private Dictionary<uint, BikePowerSensor> bikePowerSensors = new Dictionary<uint, BikePowerSensor>();
        /// <summary>
        /// fitness equipment instance
        /// </summary>
        private Dictionary<uint, FitnessEquipmentControls.FitnessEquipment> fitnessEquipment = new Dictionary<uint, FitnessEquipmentControls.FitnessEquipment>();
        /// <summary>
        /// pairing pod instances; destination for cadence sensor paired with bike speed sensor
        /// </summary>
        private Dictionary<uint, PairingPod> pairingPods = new Dictionary<uint, PairingPod>();
        /// <summary>
        /// environmental sensor instances
        /// </summary>
        private Dictionary<uint, EnvironmentSensor> environmentSensors = new Dictionary<uint, EnvironmentSensor>();
        /// <summary>
        /// Kickr trainers are keyed by extended device number like the other dictionaries. They
        /// have no device type of their own and are filled from bike power messages whose extended
        /// number passes the offset test in the ANT handler.
        /// </summary>
        private Dictionary<uint, WFKickr> kickrTrainers = new Dictionary<uint, WFKickr>();
        /// <summary>
        /// Keyed by extended device number and filled only by the Geocache case of the ANT handler.
        /// </summary>
        private Dictionary<uint, Geocache> geocaches = new Dictionary<uint, Geocache>();
        /// <summary>
        /// unknown devices
        /// </summary>
        private Dictionary<uint, UnknownDevice> unknownDevices = new Dictionary<uint, UnknownDevice>();
        /// <summary>
        /// These Bluetooth collections are fed by the Bluetooth handler, which calls their
        /// advertisement, scan response and update methods rather than adding devices to them
        /// directly.
        /// </summary>
        private SuuntoHRMCollection suuntoHRMs = new SuuntoHRMCollection();
        private PolarH7Collection polarH7s = new PolarH7Collection();
        private KeiserM3Collection keiserM3s = new KeiserM3Collection();
        private GenericBleCollection _genericBLEs = new GenericBleCollection();
        /// <summary>
        /// These three, together with ActivityMonitors, are ANT collections rather than
        /// dictionaries. The ANT handler looks devices up in them by extended device number with
        /// TryGetValue, but adds them by passing only the device.
        /// </summary>
        private MuscleOxygenCollection _moxMonitors = new MuscleOxygenCollection();
        private RunningDynamicsCollection _dynamics = new RunningDynamicsCollection();
        private SdmPodCollection _footpods = new SdmPodCollection();
        private static object _lock;
        /// <summary>
        /// Raised once for each ANT device, the first time a message from it is handled. While the
        /// event has no subscribers, the ANT handler skips dispatch entirely, so no ANT device is
        /// created or updated until a handler is attached.
        /// </summary>
        public event EventHandler<AntPlusDeviceEventArgs> AntPlusDeviceEvent;
        /// <summary>
        /// Gets the heart rate monitors.
        /// </summary>
        /// <value>
        /// The heart rate monitors.
        /// </value>
        public Dictionary<uint, HeartRateMonitor> HeartRateMonitors
        {
            get { return heartRateMonitors; }
        }
        /// <summary>
        /// Gets the bike cadence sensors.
        /// </summary>
        /// <value>
        /// The bike cadence sensors.
        /// </value>
        public Dictionary<uint, BikeCadenceSensor> BikeCadenceSensors
        {
            get { return bikeCadenceSensors; }
        }
        /// <summary>
        /// Gets the bike speed sensors.
        /// </summary>
        /// <value>
        /// The bike speed sensors.
        /// </value>
        public Dictionary<uint, BikeSpeedSensor> BikeSpeedSensors
        {
            get { return bikeSpeedSensors; }
        }
        /// <summary>
        /// Gets the bike speed and cadence sensors.
        /// </summary>
        /// <value>
        /// The bike speed and cadence sensors.
        /// </value>
        public Dictionary<uint, BikeSpeedAndCadenceSensor> BikeSpeedAndCadenceSensors
        {
            get { return bikeSpeedAndCadenceSensors; }
        }
        /// <summary>
        /// Gets the bike power sensors.
        /// </summary>
        /// <value>
        /// The bike power sensors.
        /// </value>
        public Dictionary<uint, BikePowerSensor> BikePowerSensors
        {
            get { return bikePowerSensors; }
        }
        /// <summary>
        /// Gets the fitness equipments.
        /// </summary>
        /// <value>
        /// The fitness equipments.
        /// </value>
        public Dictionary<uint, FitnessEquipmentControls.FitnessEquipment> FitnessEquipments
        {
            get { return fitnessEquipment; }
        }
        /// <summary>
        /// Gets the pairing pod instances of speed and cadence sensors.
        /// </summary>
        /// <value>
        /// The pairing pods.
        /// </value>
        public Dictionary<uint, PairingPod> PairingPods
        {
            get { return pairingPods; }
        }
        /// <summary>
        /// Gets the environment sensors.
        /// </summary>
        /// <value>
        /// The environment sensors.
        /// </value>
        public Dictionary<uint, EnvironmentSensor> EnvironmentSensors
        {
            get { return environmentSensors; }
        }
        /// <summary>
        /// Gets the kickr trainers.
        /// </summary>
        /// <value>
        /// The kickr trainers.
        /// </value>
        public Dictionary<uint, WFKickr> WFKickrs
        {
            get { return kickrTrainers; }
        }
        /// <summary>
        /// Gets the geocaches.
        /// </summary>
        /// <value>
        /// The geocaches.
        /// </value>
        public Dictionary<uint, Geocache> Geocaches
        {
            get { return geocaches; }
        }
        /// <summary>
        /// Gets the unknown devices.
        /// </summary>
        /// <value>
        /// The unknown devices.
        /// </value>
        public Dictionary<uint, UnknownDevice> UnknownDevices
        {
            get { return unknownDevices; }
        }
        /// <summary>
        /// Gets the activity monitors.
        /// </summary>
        /// <value>
        /// The activity monitors.
        /// </value>
        public ActivityMonitorCollection ActivityMonitors { get; } = new ActivityMonitorCollection();
        /// <summary>
        /// The Bluetooth collections exposed here are filled only by the Bluetooth handler; no ANT
        /// message reaches them.
        /// </summary>
        public SuuntoHRMCollection SuuntoHeartRateMonitors => suuntoHRMs;
        public PolarH7Collection PolarH7HeartRateMonitors => polarH7s;
        public KeiserM3Collection KeiserM3Bikes => keiserM3s;
        public GenericBleCollection GenericBleDevices => _genericBLEs;
        public MuscleOxygenCollection MuscleOxygenMonitors => _moxMonitors;
        public RunningDynamicsCollection RunningDynamicsMonitors => _dynamics;
        public SdmPodCollection Footpods => _footpods;
        /// <summary>
        /// Holds the most recent exception caught by either message handler. Each new failure
        /// replaces the previous one, and messages that succeed leave it unchanged.
        /// </summary>
        public MessageEventDiagnostics Diagnostics { get; private set; }        
        /// <summary>
        /// Set by Dispose(bool), so every Dispose call after the first does nothing.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// The chained constructor runs first with a new WaspCollection: it subscribes to that
        /// collection's events and captures the current synchronization context. This body then
        /// assigns another MessageEventDiagnostics in place of the one created there.
        /// </summary>
        public AntPlusDevices() : this(new WaspCollection()) 
        {
            Diagnostics = new MessageEventDiagnostics();
        }
        public AntPlusDevices(WaspCollection wasps)
        {
            if (_lock == null)
                _lock = new object();
            Wasps = wasps;
            // Both handlers are attached here and detached only in Dispose. Until then, the
            // collection keeps this object reachable through its event delegates.
            Wasps.RawAntMessageEvent += Wasps_RawAntMessageEvent;
            Wasps.BluetoothMessageEvent += Wasps_BluetoothMessageEvent;
            // Captured once, at construction. If this runs on a thread that has a context, such as
            // a UI thread, new-device events are posted to that thread. If Current is null, events
            // are raised synchronously on the thread that delivers the message. The same value is
            // passed to every device constructor.
            syncCtx = SynchronizationContext.Current;
            Diagnostics = new MessageEventDiagnostics();            
        }

        /// <summary>
        /// Runs for each batch of Bluetooth packets from a WASP and passes each packet, with the
        /// WASP it came from, to the collection that should interpret it. Because the try block
        /// encloses the loop, an exception from one packet skips the rest of that batch.
        /// </summary>
        private void Wasps_BluetoothMessageEvent(object sender, BluetoothMessageEventArgs e)
        {
            try
            {
                foreach (BluetoothMessage packet in e.BLEPackets)
                {
                    // Advertisements and scan responses are routed separately: manufacturer data
                    // selects the brand-specific collection, and scan responses go to the Suunto,
                    // Polar and generic collections so each can match its own devices.
                    if (!packet.ScanResponse)
                        if (((IDictionary<string, object>)packet.AdvertisingData).ContainsKey("ManufacturerID"))
                        {
                            // Reached only when the advertising data, read as a string-keyed
                            // dictionary, contains a ManufacturerID key, so the member is read
                            // only when it is present. An ID matching none of the three brand IDs
                            // falls through to the generic collection.
                            if (packet.AdvertisingData.ManufacturerID == CompanyIds.Suunto)
                                suuntoHRMs.HandleAdvertisement(packet, e.WASP);
                            else if (packet.AdvertisingData.ManufacturerID == CompanyIds.PolarElectro)
                                polarH7s.HandleAdvertisement(packet, e.WASP);
                            else if (packet.AdvertisingData.ManufacturerID == CompanyIds.Keiser)
                                keiserM3s.HandleAdvertisement(packet, e.WASP);
                            else
                            {
                                _genericBLEs.HandleAdvertisement(packet, e.WASP);
                            }

                        }
                        else
                        {
                            // Advertisements without manufacturer data always reach the generic
                            // collection. They are also passed to the Polar collection as updates,
                            // but only once that collection holds at least one entry.
                            _genericBLEs.HandleAdvertisement(packet, e.WASP);

                            if (polarH7s.Count > 0)
                                polarH7s.Update(packet, e.WASP);
                        }
                    else // scan response
                    {
                        // Every scan response is offered to these three collections in turn; the
                        // Keiser collection never receives scan responses.
                        suuntoHRMs.HandleScanResponse(packet, e.WASP);
                        polarH7s.HandleScanResponse(packet, e.WASP);
                        _genericBLEs.HandleScanResponse(packet, e.WASP);
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is written with a time-of-day category and stored rather than
                // rethrown, so the exception does not propagate back to the code raising the
                // Bluetooth event.
                System.Diagnostics.Trace.WriteLine(string.Format("Exception {0} occurred", ex.ToString()), DateTime.Now.ToString("HH:mm:ss.ffff"));
                Diagnostics.LastException = ex;
            }
        }

        /// <summary>
        /// Null when this object was built on a thread without a synchronization context;
        /// OnNewDevice then calls handlers directly.
        /// </summary>
        SynchronizationContext syncCtx;
        /// <summary>
        /// Holds the message most recently handled by the ANT handler. Each call replaces it before
        /// dispatch, and every device created or updated in that call receives this instance.
        /// </summary>
        private AntData antData;

        /// <summary>
        /// Decodes each raw ANT message into AntData and routes it by device type. Each case
        /// repeats the same steps: look up the device by extended device number, and on a miss
        /// construct it from this message, store it and announce it through OnNewDevice. Then Parse
        /// is called with the message, so the first message both creates the device and updates it.
        /// </summary>
        private void Wasps_RawAntMessageEvent(object sender, RawAntMessageEventArgs e)
        {
            try
            {
                antData = new AntData(e.WaspIPAddress, e.RawAntMessage, e.WASP);
                
                // Only broadcast and acknowledged data are dispatched. Any other message ID is
                // still decoded into antData, then dropped.
                if (antData.MessageID == AntMessageID.BroadcastData || antData.MessageID == AntMessageID.AcknowledgedData)
                {
                    if (AntPlusDeviceEvent != null)
                    {
                        switch (antData.DeviceType)
                        {
                            // Audio control, blood pressure and weight scale messages are dropped
                            // here, so these types never reach the unknown-device dictionary
                            // either.
                            case AntDeviceType.AudioControl:
                            case AntDeviceType.BloodPressure:
                            case AntDeviceType.WeightScale:
                                break;
                            case AntDeviceType.BikePowerSensor:
                                WFKickr wks;
                                // A power message counts as a Kickr when its extended device
                                // number exceeds the plain device number by exactly 10 × 65536 =
                                // 655360. Example: device number 1234 with extended number 656594
                                // gives 656594 − 1234 = 655360, so it goes to kickrTrainers; an
                                // extended number of 1234 gives 0 and goes to bikePowerSensors.
                                // Both kinds are announced as BikePowerSensor.
                                if (antData.ExtendedDeviceNumber - antData.DeviceNumber == 65536 * 10)
                                {
                                    if (!kickrTrainers.TryGetValue(antData.ExtendedDeviceNumber, out wks))
                                    {
                                        wks = new WFKickr(syncCtx, antData);
                                        kickrTrainers.Add(antData.ExtendedDeviceNumber, wks);
                                        OnNewDevice(new AntPlusDeviceEventArgs(AntDeviceType.BikePowerSensor, wks, antData));
                                    }
                                    wks.Parse(antData);
                                }
                                else
                                {
                                    if (!bikePowerSensors.TryGetValue(antData.ExtendedDeviceNumber, out BikePowerSensor bp))
                                    {
                                        bp = new BikePowerSensor(syncCtx, antData);
                                        bikePowerSensors.Add(antData.ExtendedDeviceNumber, bp);
                                        OnNewDevice(new AntPlusDeviceEventArgs(AntDeviceType.BikePowerSensor, bp, antData));
                                    }
                                    if (bp != null)
                                        bp.Parse(antData);
                                    else
                                        System.Diagnostics.Trace.WriteLine(string.Format("bp variable for {0} is null", antData.ExtendedDeviceNumber), DateTime.Now.ToString("HH:mm:ss.ffff"));
                                }

                                break;
                            case AntDeviceType.HeartRateMonitor:
                                // Each device type is looked up only in its own dictionary, so an
                                // extended device number that reports two device types gets a
                                // separate object in each.
                                if (!heartRateMonitors.TryGetValue(antData.ExtendedDeviceNumber, out HeartRateMonitor hr))
                                {
                                    hr = new HeartRateMonitor(syncCtx, antData);
                                    heartRateMonitors.Add(antData.ExtendedDeviceNumber, hr);
                                    OnNewDevice(new AntPlusDeviceEventArgs(AntDeviceType.HeartRateMonitor, hr, antData));
                                }
                                hr.Parse(antData);
                                break;
                            case AntDeviceType.CombinedBikeSpeedCadence:
                                if (!bikeSpeedAndCadenceSensors.TryGetValue(antData.ExtendedDeviceNumber, out BikeSpeedAndCadenceSensor bsc))
                                {
                                    bsc = new BikeSpeedAndCadenceSensor(syncCtx, antData);
                                    bikeSpeedAndCadenceSensors.Add(antData.ExtendedDeviceNumber, bsc);
                                    OnNewDevice(new AntPlusDeviceEventArgs(AntDeviceType.CombinedBikeSpeedCadence, bsc, antData));
                                }

                                bsc.Parse(antData);
                                break;
                            case AntDeviceType.BikeCadenceSensor:
                                if (!bikeCadenceSensors.TryGetValue(antData.ExtendedDeviceNumber, out BikeCadenceSensor c))
                                {
                                    c = new BikeCadenceSensor(syncCtx, antData);
                                    bikeCadenceSensors.Add(antData.ExtendedDeviceNumber, c);
                                    OnNewDevice(new AntPlusDeviceEventArgs(AntDeviceType.BikeCadenceSensor, c, antData));
                                }

                                c.Parse(antData);
                                break;
                            case AntDeviceType.BikeSpeedSensor:
                                if (!bikeSpeedSensors.TryGetValue(antData.ExtendedDeviceNumber, out BikeSpeedSensor s))
                                {
                                    s = new BikeSpeedSensor(syncCtx, antData);
                                    bikeSpeedSensors.Add(antData.ExtendedDeviceNumber, s);
                                    OnNewDevice(new AntPlusDeviceEventArgs(AntDeviceType.BikeSpeedSensor, s, antData));
                                }

                                s.Parse(antData);
                                break;
                            case AntDeviceType.StrideSpeedDistance:
                                if (!Footpods.TryGetValue(antData.ExtendedDeviceNumber, out SdmPod pod))
                                {
                                    pod = new SdmPod(syncCtx, antData);
                                    Footpods.Add(pod);
                                    OnNewDevice(new AntPlusDeviceEventArgs(AntDeviceType.StrideSpeedDistance, pod, antData));
                                }

                                pod.Parse(antData);
                                break;
                            case AntDeviceType.FitnessEquipment:
                                if (!fitnessEquipment.TryGetValue(antData.ExtendedDeviceNumber, out FitnessEquipmentControls.FitnessEquipment fe))
                                {
                                    fe = new FitnessEquipmentControls.FitnessEquipment(syncCtx, antData);
                                    fitnessEquipment.Add(antData.ExtendedDeviceNumber, fe);
                                    OnNewDevice(new AntPlusDeviceEventArgs(AntDeviceType.FitnessEquipment, fe, antData));
                                }

                                fe.Parse(antData);
                                break;
                            case AntDeviceType.PairingPod:
                                if (!pairingPods.TryGetValue(antData.ExtendedDeviceNumber, out PairingPod pp))
                                {
                                    pp = new PairingPod(syncCtx, antData);
                                    pairingPods.Add(antData.ExtendedDeviceNumber, pp);
                                    OnNewDevice(new AntPlusDeviceEventArgs(AntDeviceType.PairingPod, pp, antData));
                                }

                                pp.Parse(antData);
                                break;
                            case AntDeviceType.EnvironmentSensor:
                                if (!environmentSensors.TryGetValue(antData.ExtendedDeviceNumber, out EnvironmentSensor es))
                                {
                                    es = new EnvironmentSensor(syncCtx, antData);
                                    environmentSensors.Add(antData.ExtendedDeviceNumber, es);
                                    OnNewDevice(new AntPlusDeviceEventArgs(AntDeviceType.EnvironmentSensor, es, antData));
                                }

                                es.Parse(antData);
                                break;
                            case AntDeviceType.Geocache:
                                if (!geocaches.TryGetValue(antData.ExtendedDeviceNumber, out Geocache g))
                                {
                                    g = new Geocache(syncCtx, antData);
                                    geocaches.Add(antData.ExtendedDeviceNumber, g);
                                    OnNewDevice(new AntPlusDeviceEventArgs(AntDeviceType.Geocache, g, antData));
                                }
                                g.Parse(antData);
                                break;
                            case AntDeviceType.MuscleOxygenMonitor:
                                if (!MuscleOxygenMonitors.TryGetValue(antData.ExtendedDeviceNumber, out MuscleOxygenMonitor moxMonitor))
                                {
                                    moxMonitor = new MuscleOxygenMonitor(syncCtx, antData);
                                    MuscleOxygenMonitors.Add(moxMonitor);
                                    OnNewDevice(new AntPlusDeviceEventArgs(AntDeviceType.MuscleOxygenMonitor, moxMonitor, antData));
                                }
                                moxMonitor.Parse(antData);
                                break;
                            case AntDeviceType.RunningDynamicsSensor:
                                if (!RunningDynamicsMonitors.TryGetValue(antData.ExtendedDeviceNumber, out RunningDynamics dynamics))
                                {
                                    dynamics = new RunningDynamics(syncCtx, antData);
                                    RunningDynamicsMonitors.Add(dynamics);
                                    OnNewDevice(new AntPlusDeviceEventArgs(AntDeviceType.RunningDynamicsSensor, dynamics, antData));
                                }
                                dynamics.Parse(antData);
                                break;
                            case AntDeviceType.ActivityMonitor:
                                if (!ActivityMonitors.TryGetValue(antData.ExtendedDeviceNumber, out ActivityMonitor activityMonitor))
                                {
                                    activityMonitor = new ActivityMonitor(syncCtx, antData);
                                    ActivityMonitors.Add(activityMonitor);
                                    OnNewDevice(new AntPlusDeviceEventArgs(AntDeviceType.ActivityMonitor, activityMonitor, antData));
                                }
                                activityMonitor.Parse(antData);
                                break;
                            // Any device type not named above is stored in unknownDevices and
                            // announced as UnknownSensor rather than as its actual type. Devices
                            // here are still parsed on every message.
                            default:
                                if (!unknownDevices.TryGetValue(antData.ExtendedDeviceNumber, out UnknownDevice unknown))
                                {
                                    unknown = new UnknownDevice(syncCtx, antData);
                                    unknownDevices.Add(antData.ExtendedDeviceNumber, unknown);
                                    OnNewDevice(new AntPlusDeviceEventArgs(AntDeviceType.UnknownSensor, unknown, antData));
                                }

                                unknown.Parse(antData);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is written, not the message, followed by the inner
                // exception's stack trace when there is one. The exception itself is kept in
                // Diagnostics.
                System.Diagnostics.Trace.WriteLine(ex.StackTrace, DateTime.Now.ToString("HH:mm:ss.ffff"));
                if (ex.InnerException != null)
                    System.Diagnostics.Trace.WriteLine("Inner exception: " + ex.InnerException.StackTrace);
                Diagnostics.LastException = ex;
            }
        }

        /// <summary>
        /// Announces a newly created device to AntPlusDeviceEvent subscribers. The ANT handler
        /// calls it before the new device parses its first message.
        /// </summary>
        private void OnNewDevice(AntPlusDeviceEventArgs antPlusDeviceEventArgs)
        {
            // The delegate is copied to a local first, so a subscriber removed on another thread
            // between the null check and the call cannot cause a null invocation.
            EventHandler<AntPlusDeviceEventArgs> handler = AntPlusDeviceEvent;

            // With a captured context, Post queues the handler and returns at once, so the handler
            // may run after Parse has already handled the first message. Without a context, the
            // handler runs before Parse, on the message thread.
            if (handler != null)
                if (syncCtx != null)
                    syncCtx.Post(_ => handler(this, antPlusDeviceEventArgs), null);
                else
                    handler(this, antPlusDeviceEventArgs);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cleans up only on the first call with disposing true. A call with disposing false does
        /// no cleanup but still sets _disposed. The handlers are detached before the dictionaries
        /// are emptied, so later messages no longer reach this object while teardown runs.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Wasps.RawAntMessageEvent -= Wasps_RawAntMessageEvent;
                    Wasps.BluetoothMessageEvent -= Wasps_BluetoothMessageEvent;
                    // The collection is disposed even when the caller supplied it, so it must not
                    // be reused after this object is disposed.
                    Wasps.Dispose();
                    Wasps = null;

                    ReleaseAntDevices(heartRateMonitors);
                    ReleaseAntDevices(bikeCadenceSensors);
                    ReleaseAntDevices(bikeSpeedSensors);
                    ReleaseAntDevices(bikeSpeedAndCadenceSensors);
                    ReleaseAntDevices(bikePowerSensors);
                    ReleaseAntDevices(fitnessEquipment);
                    ReleaseAntDevices(pairingPods);
                    ReleaseAntDevices(environmentSensors);
                    ReleaseAntDevices(kickrTrainers);
                    ReleaseAntDevices(geocaches);
                    ReleaseAntDevices(unknownDevices);
                    // The Suunto and Polar collections are only cleared here, not disposed device
                    // by device.
                    suuntoHRMs.Clear();
                    polarH7s.Clear();
                    
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Releases the ant devices.
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TElement"></typeparam>
        /// <param name="dictionary">The dictionary.</param>
        private void ReleaseAntDevices<TKey, TElement>(IDictionary<TKey, TElement> dictionary)
        {
            // Every value is cast to AntDevice, so each stored type must derive from it, or Cast
            // throws InvalidCastException when that element is reached. If a device's Dispose
            // throws, the remaining devices are not disposed and the dictionary is not cleared.
            foreach (var d in dictionary.Values.Cast<AntDevice>())
                d.Dispose();
            dictionary.Clear();
        }
    }
}
