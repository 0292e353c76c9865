/*
 * Keeps an observable list of muscle oxygen monitors in step with a dictionary keyed by each
 * monitor's extended device number. A lookup by number then needs no list scan, and the same
 * device cannot be listed twice. Every list change goes through overrides that share one lock.
 * Change notifications are sent to the synchronization context captured when the collection was
 * built.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Threading;

namespace CalreVex.WaspClassLibrary
{
    public class MuscleOxygenCollection : ObservableCollection<MuscleOxygenMonitor>
    {
        /// <summary>
        /// Null when the collection is built on a thread that has no context; handlers then run on
        /// whichever thread changed the list.
        /// </summary>
        SynchronizationContext synchronizationContext;
        ConcurrentDictionary<uint, MuscleOxygenMonitor> moxs = new ConcurrentDictionary<uint, MuscleOxygenMonitor>();
        private object collectionLock = new object();

        public MuscleOxygenCollection()
        {
            this.synchronizationContext = SynchronizationContext.Current;
        }

        protected override void ClearItems()
        {
            lock (collectionLock)
            {
                moxs.Clear();
                base.ClearItems();
            }
        }

        /// <summary>
        /// Inserting a monitor whose device number is already present does nothing and raises no
        /// event.
        /// </summary>
        protected override void InsertItem(int index, MuscleOxygenMonitor item)
        {
            lock (collectionLock)
            {
                if (!moxs.ContainsKey(item.ExtendedDeviceNumber))
                {
                    moxs.TryAdd(item.ExtendedDeviceNumber, item);
                    // base.InsertItem raises the changed event, and OnCollectionChanged takes
                    // collectionLock again. This works because a C# lock can be re-entered by the
                    // thread that already holds it.
                    base.InsertItem(index, item);
                }
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            lock (collectionLock)
            {
                if(synchronizationContext != null)
                {
                    // Sent, not posted: the handlers run on the context before the list can
                    // change again, so the event matches the list they see.
                    synchronizationContext.Send((_) => { base.OnCollectionChanged(e); }, null);
                }
                else
                {
                    base.OnCollectionChanged(e);
                }

            }
        }

        protected override void RemoveItem(int index)
        {
            lock (collectionLock)
            {
                MuscleOxygenMonitor item;
                moxs.TryRemove(this.Items[index].ExtendedDeviceNumber, out item);
                base.RemoveItem(index);
            }
        }

        public bool TryGetValue(uint extendedDeviceNumber, out MuscleOxygenMonitor mox)
        {
            return moxs.TryGetValue(extendedDeviceNumber, out mox);
        }
    }
}
