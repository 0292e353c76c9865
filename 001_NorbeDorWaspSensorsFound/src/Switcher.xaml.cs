/*
 * Two-button toggle for the WaspUsbMode setting: only the button that selects the other mode is
 * enabled, and each click flips the setting and saves it at once.
 */
using System.Windows;
using System.Windows.Controls;
using NorbeDor.WaspSensorsFound.Properties;

namespace NorbeDor.WaspSensorsFound
{
    /// <summary>
    ///     Логика взаимодействия для Switcher.xaml
    /// </summary>
    public partial class Switcher : UserControl
    {
        public Switcher()
        {
            InitializeComponent();
            // The left button is enabled while USB mode is on, and clicking it turns USB mode off;
            // the right button does the opposite.
            leftBtn.IsEnabled = Settings.Default.WaspUsbMode;
            rightBtn.IsEnabled = !Settings.Default.WaspUsbMode;
        }

        private void leftBtn_Click(object sender, RoutedEventArgs e)
        {
            leftBtn.IsEnabled = false;
            rightBtn.IsEnabled = true;
            Settings.Default.WaspUsbMode = false;
            SaveSettings();
        }

        private void rightBtn_Click(object sender, RoutedEventArgs e)
        {
            leftBtn.IsEnabled = true;
            rightBtn.IsEnabled = false;
            Settings.Default.WaspUsbMode = true;
            SaveSettings();
        }

        private void SaveSettings()
        {
            Settings.Default.Save();
        }
    }
}
