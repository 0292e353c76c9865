using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using CalreVex.WaspClassLibrary;
using NorbeDor.WaspSensorsFound.Classes;

namespace NorbeDor.WaspSensorsFound
{
    /// <summary>
    /// Shows the power meters and heart-rate monitors that WASPHelper reports every second.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The window handle exists from here on: the saved USB mode picks the collection.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IntPtr handle = new WindowInteropHelper(this).Handle;
            WaspCollection wasps = Properties.Settings.Default.WaspUsbMode ? new WaspCollection(handle) : new WaspCollection();
            WASPHelper.Start(Devices_Updated, new AntPlusDevices(wasps));
        }

        private void Devices_Updated(object sender, ProgressChangedEventArgs e)
        {
            List<object> tables = (List<object>)e.UserState;
            powerList.ItemsSource = ((Dictionary<string, DeviceInfo>)tables[0]).Values;
            heartRateList.ItemsSource = ((Dictionary<string, DeviceInfo>)tables[1]).Values;
        }

        protected override void OnClosed(EventArgs e)
        {
            WASPHelper.Stop();
            base.OnClosed(e);
        }
    }
}
