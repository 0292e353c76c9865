/*
 * Gathers bike power and heart-rate readings from ANT+, Suunto and Polar H7 device events into
 * shared tables keyed by device number, and a background worker publishes copies of those tables
 * about once per _updateInterval milliseconds. Event handlers run on whatever threads raise them,
 * so each table has its own lock, and the worker takes the same locks when it prunes and copies.
 * Start creates the tables and launches the worker, and Stop cancels the worker and disposes the
 * device source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.Specialized;
using System.Threading;
using CalreVex.WaspClassLibrary;

namespace NorbeDor.WaspSensorsFound.Classes
{
	public class DeviceInfo
	{
		public string DeviceName { get; set; }

		public string DeviceValue { get; set; }
	}

	/// <summary>
	/// Collects power and heart-rate readings from sensor events and, every _updateInterval
	/// milliseconds, reports copies of both tables through the worker's ProgressChanged handler.
	/// </summary>
	public class WASPHelper
	{
		/// <summary>
		/// Maximum number of recent power samples kept per device for the moving average in
		/// bikePowerSensor_BikePowerOnlyEvent.
		/// </summary>
		public const int CountValuesFilter = 3;

		/// <summary>
		/// A device not updated for more than this many seconds is dropped by the worker loop.
		/// </summary>
		public const int TotalTimeOutSeconds = 30;

		public static int _updateInterval = 1000;

		private static Dictionary<string, DateTime> _powersTimeUpdate = new Dictionary<string, DateTime>();

		private static BackgroundWorker _updateDevicesWorker;

		private static Dictionary<string, DeviceInfo>	_powers;

		private static Dictionary<string, DeviceInfo>	_heartRates = new Dictionary<string, DeviceInfo>();

		private static Dictionary<string, DateTime> _heartRatesTimeUpdate = new Dictionary<string, DateTime>();

		/// <summary>
		/// Recent power samples per device, oldest first; a key is added to or removed from this
		/// table, _powers and _powersTimeUpdate together, under objectLockPowers.
		/// </summary>
		private static Dictionary<string, List<int>>	_powerFilter;

		private static object objectLockPowers = new object();

		private static object objectLockHeartRates = new object();

		private static AntPlusDevices _ants;
		private static bool start = false;

		public static void Start(ProgressChangedEventHandler afterUpdatedHandler, AntPlusDevices ants)
		{
			// Repeated calls do nothing while the flag is set; the tables are created before the
			// worker runs, so they exist before any sensor handler is subscribed.
			if (!start)
			{
				_powers			= new Dictionary<string, DeviceInfo>();
				_powerFilter	= new Dictionary<string, List<int>>();
				_heartRates = new Dictionary<string, DeviceInfo>();
				_heartRatesTimeUpdate = new Dictionary<string, DateTime>();
				_powersTimeUpdate = new Dictionary<string, DateTime>();
				_updateDevicesWorker = new BackgroundWorker();
				_updateDevicesWorker.DoWork += _updateDevicesWorker_DoWork;
				_updateDevicesWorker.WorkerReportsProgress = true;
				_updateDevicesWorker.WorkerSupportsCancellation = true;
				// The caller's handler gets a List<object> in UserState, with the power copy at
				// index 0 and the heart-rate copy at index 1; when Start runs on a UI thread,
				// BackgroundWorker raises it on that thread.
				_updateDevicesWorker.ProgressChanged += afterUpdatedHandler;
				_ants = ants;
				_updateDevicesWorker.RunWorkerAsync();
				start = true;
			}
		}

		private static void _updateDevicesWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			var worker = sender as BackgroundWorker;
			_ants.AntPlusDeviceEvent += ant_AntPlusDeviceEvent;
			_ants.SuuntoHeartRateMonitors.CollectionChanged += SuuntoHeartRateMonitors_CollectionChanged;
			_ants.PolarH7HeartRateMonitors.CollectionChanged += PolarH7HeartRateMonitors_CollectionChanged;
			while (!worker.CancellationPending)
			{
				var values = new List<object>();
				lock (objectLockPowers)
				{
					// ToList gathers the expired keys first, because removing entries while the
					// query still enumerates the dictionary would throw; a device last heard 31
					// seconds ago exceeds the 30-second limit and leaves all three power tables.
					foreach (var disabledId in _powersTimeUpdate.Where(p => (DateTime.Now - p.Value).TotalSeconds > TotalTimeOutSeconds).Select(p => p.Key).ToList())
					{
						_powers.Remove(disabledId);
						_powersTimeUpdate.Remove(disabledId);
						_powerFilter.Remove(disabledId);
					}
					values.Add(new Dictionary<string, DeviceInfo>(_powers));   // for making the local copy
				}
				lock (objectLockHeartRates)
				{
					foreach (var disabledId in _heartRatesTimeUpdate.Where(p => (DateTime.Now - p.Value).TotalSeconds > TotalTimeOutSeconds).Select(p => p.Key).ToList())
					{
						_heartRates.Remove(disabledId);
						_heartRatesTimeUpdate.Remove(disabledId);
					}
					values.Add(new Dictionary<string, DeviceInfo>(_heartRates));   // for making the local copy
				}
				// The snapshots were copied inside the locks, so the handler can read them without
				// locking while sensor events keep changing the live tables.
				worker.ReportProgress(0, values);
				Thread.Sleep(_updateInterval);
			}
			e.Cancel = true;
		}



		private static void SuuntoHeartRateMonitors_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				foreach (SuuntoHRM suunto in e.NewItems)
				{
					suunto.PropertyChanged += SuuntoHrm_PropertyChanged;
				}
			}
		}


		private static void SuuntoHrm_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var hrm = sender as SuuntoHRM;
			if (hrm != null)
			{
				// Suunto IDs are keyed in hexadecimal, so device 255 becomes "FF", while Polar and
				// ANT+ IDs use decimal text.
				HandleHeartRateEvent(hrm.DeviceId.ToString("X"), hrm.FilteredHeartRate);
			}
		}
		private static void PolarH7HeartRateMonitors_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				foreach (PolarH7 polar in e.NewItems)
				{
					polar.PropertyChanged += polar_PropertyChanged;
				}
			}
		}

		private static void polar_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var hrm = sender as PolarH7;
			if (hrm != null)
			{
				HandleHeartRateEvent(hrm.DeviceId.ToString(), hrm.FirstHeartRate);
			}
		}

		#region ANT

		private static void ant_AntPlusDeviceEvent(object sender, AntPlusDeviceEventArgs e)
		{
			switch (e.DeviceType)
			{
				case AntDeviceType.BikePowerSensor:
					(e.Device as BikePowerSensor).BikePowerOnlyEvent += bikePowerSensor_BikePowerOnlyEvent;
					break;
				case AntDeviceType.HeartRateMonitor:
					(e.Device as HeartRateMonitor).HeartRateMessageEvent += hrm_HeartRateMessageEvent;
					break;
			}
		}

		#region BikePower Only

		private static void bikePowerSensor_BikePowerOnlyEvent(object sender, PowerOnlyEventArgs e)
		{
			var devNumber = e.DeviceNumber.ToString();
			// A zero cadence or zero average power counts as the device stopping: its entries and
			// filter history are dropped instead of stored.
			if (e.InstantaneousCadence != 0 && e.AveragePower != 0)
			{
				lock (objectLockPowers)
				{
					if (_powers.ContainsKey(devNumber))
					{

						// Moving average of the last CountValuesFilter samples, truncated to int:
						// readings 200, 210, 220 give 210; a fourth reading of 230 evicts 200 and
						// gives 220; samples 200 and 201 give 200.
						var itemsList = _powerFilter[devNumber]; 
						itemsList.Add((int)e.AveragePower);
						if (itemsList.Count > CountValuesFilter)
						{
							itemsList.RemoveAt(0);
						}
						_powersTimeUpdate[devNumber] = DateTime.Now;
						_powers[devNumber] = new DeviceInfo
							{
								DeviceName = devNumber,
								DeviceValue = ((int)itemsList.Average()).ToString()
							};
					}
					else
					{
						_powers.Add(devNumber, new DeviceInfo
							{
								DeviceName = devNumber,
								DeviceValue = e.AveragePower.ToString()
							});

						_powersTimeUpdate.Add(devNumber, DateTime.Now);

						_powerFilter.Add(devNumber, new List<int> { (int)e.AveragePower });
					}
				}
			}
			else
			{
				lock (objectLockPowers)
				{
					if (_powers.ContainsKey(devNumber))
					{
						_powers.Remove(devNumber);
						_powersTimeUpdate.Remove(devNumber);
						_powerFilter.Remove(devNumber);
					}
				}
			}
		}

		private static void hrm_HeartRateMessageEvent(object sender, HeartRateMonitorMessageEventArgs e)
		{
			HandleHeartRateEvent(e.DeviceNumber.ToString(), e.ComputedHeartrate);
		}

		private static void HandleHeartRateEvent(string deviceNumber, int computedHeartRate)
		{
			// A non-positive rate removes the device at once; otherwise the latest value replaces
			// the old one without averaging.
			if (computedHeartRate > 0)
			{
				lock (objectLockHeartRates)
				{

					if (_heartRates.ContainsKey(deviceNumber))
					{
						_heartRates[deviceNumber] = new DeviceInfo
						{
							DeviceName = deviceNumber,
							DeviceValue = computedHeartRate.ToString()
						};

						_heartRatesTimeUpdate[deviceNumber] = DateTime.Now;
					}
					else
					{
						_heartRates.Add(deviceNumber, new DeviceInfo
						{
							DeviceName = deviceNumber,
							DeviceValue = computedHeartRate.ToString()
						});

						_heartRatesTimeUpdate.Add(deviceNumber, DateTime.Now);
					}
				}
			}
			else
			{
				lock (objectLockHeartRates)
				{
					_heartRates.Remove(deviceNumber);
					_heartRatesTimeUpdate.Remove(deviceNumber);
				}
			}
		}

		#endregion BikePower Only

		#endregion ANT


		/// <summary>
		/// Also disposes the AntPlusDevices instance passed to Start, so callers must not use it
		/// afterward.
		/// </summary>
		public static void Stop()
		{
			if (start)
			{
				if (_updateDevicesWorker != null)
				{
					// The worker loop stops at its next check, which can be up to _updateInterval
					// milliseconds later.
					_updateDevicesWorker.CancelAsync();
				}
				if (_ants != null)
				{
					_ants.Dispose();
				}
			}
		}
	}
}
