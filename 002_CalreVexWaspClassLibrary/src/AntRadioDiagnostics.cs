/*
 * Holds the radio's diagnostic counters and raises PropertyChanged when one of them actually
 * changes, so a bound view can follow them. Each setter compares before assigning, so writing the
 * current value again raises nothing.
 */
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary {
    public class AntRadioDiagnostics : INotifyPropertyChanged {

        private int retries;
        private int responseTimeout;
        private int channelResponseError;
        private int transferInProgress;

        public event PropertyChangedEventHandler PropertyChanged;

        public int ChannelResponseError {
            get {
                return channelResponseError;
            }
            set {
                if (channelResponseError != value) {
                    channelResponseError = value;
                    OnPropertyChanged("ChannelResponseError");
                }
            }
        }

        public int ResponseTimeout {
            get {
                return responseTimeout;
            }
            set {
                // Increments such as Diagnostics.ResponseTimeout++ pass through this setter, so
                // each one raises a notification.
                if (responseTimeout != value) {
                    responseTimeout = value;
                    OnPropertyChanged("ResponseTimeout");
                }
            }
        }

        public int Retries {
            get {
                return retries;
            }
            set {
                if (retries != value) {
                    retries = value;
                    OnPropertyChanged("Retries");
                }
            }
        }

        public int TransferInProgress {
            get {
                return transferInProgress;
            }
            set {
                if (transferInProgress != value) {
                    transferInProgress = value;
                    OnPropertyChanged("TransferInProgress");
                }
            }
        }

        private void OnPropertyChanged(string name) {
            // Handlers run synchronously on the thread that changed the value. ResponseTimeout,
            // for one, is incremented from a thread-pool timer callback.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public void Reset() {
            // Assigns the fields rather than the properties, so no per-property events fire. The
            // single empty-name notification below tells listeners that every property changed.
            retries = 0;
            responseTimeout = 0;
            channelResponseError = 0;
            transferInProgress = 0;
            OnPropertyChanged(string.Empty);
        }
    }
}
