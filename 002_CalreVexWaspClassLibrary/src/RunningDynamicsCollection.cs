using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Running Dynamics collection.
    /// </summary>
    public class RunningDynamicsCollection : ObservableCollection<RunningDynamics>
    {
        /// <summary>
        /// Captured at construction, so the collection should be built on the thread that must get
        /// change events.
        /// </summary>
        private SynchronizationContext _synchronizationContext = null;

        /// <summary>
        /// Dictionary of current objects.
        /// </summary>
        readonly ConcurrentDictionary<uint, RunningDynamics>
            _rds = new ConcurrentDictionary<uint, RunningDynamics>();

        private object collectionLock = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        public RunningDynamicsCollection()
        {
            _synchronizationContext = SynchronizationContext.Current;
        }


        /// <summary>
        /// Clear the collection items.
        /// </summary>
        protected override void ClearItems()
        {
            lock (collectionLock)
            {
                _rds.Clear();
                base.ClearItems();
            }
        }

        /// <summary>
        /// Insert an item into the collection.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="item"></param>
        protected override void InsertItem(int index, RunningDynamics item)
        {
            lock (collectionLock)
            {
                // Device numbers are unique: a second insert with the same extended number is
                // dropped silently.
                if (!_rds.ContainsKey(item.ExtendedDeviceNumber))
                {
                    _rds.TryAdd(item.ExtendedDeviceNumber, item);
                    base.InsertItem(index, item);
                }
            }
        }

        /// <summary>
        /// React to property changes.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnCollectionChanged(
            NotifyCollectionChangedEventArgs e)
        {
            lock (collectionLock)
            {
                // Sent, not posted: the handlers run on the context before the list can change
                // again, so the event matches the list they see.
                if (_synchronizationContext != null)
                {
                    // Change dispatcher to UI thread
                    _synchronizationContext.Send(_ =>
                            base.OnCollectionChanged(e),
                        null);
                    return;
                }

                // Raise the event.
                base.OnCollectionChanged(e);
            }
        }

        /// <summary>
        /// Remove the indexed item.
        /// </summary>
        /// <param name="index"></param>
        protected override void RemoveItem(int index)
        {
            lock (collectionLock)
            {
                // The dictionary entry is removed before the list item so both stay in step under
                // the lock.
                _rds.TryRemove(Items[index].ExtendedDeviceNumber, out _);
                base.RemoveItem(index);
            }
        }

        /// <summary>
        /// Try to get the specified sensor by device number, returns false if not found.
        /// </summary>
        /// <param name="extendedDeviceNumber"></param>
        /// <param name="rd"></param>
        /// <returns></returns>
        public bool TryGetValue(uint extendedDeviceNumber, out RunningDynamics rd)
        {
            // This is read without the lock; ConcurrentDictionary keeps the lookup consistent on
            // its own.
            return _rds.TryGetValue(extendedDeviceNumber, out rd);
        }
    }
}
