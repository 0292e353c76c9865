/*
 * Observable sensor list that also indexes each item by ExtendedDeviceNumber in a concurrent
 * dictionary. Insert, remove and clear run under one lock, so the list and the dictionary change
 * together. An item whose device number is already present is silently ignored. Change
 * notifications go to the synchronization context captured when the collection was built. Items
 * must be AntDevice instances, because every change casts them.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Threading;

namespace CalreVex.WaspClassLibrary
{
	public class GenericSensorCollection<T> : ObservableCollection<T>
	{	
    	private SynchronizationContext synchronizationContext;
		ConcurrentDictionary<uint, T> _sensor = new ConcurrentDictionary<uint, T>();
		
		public GenericSensorCollection()
	    	: base()
	    {
    		// Captures the constructing thread's context; if there is none, notifications are
    		// raised inline on the calling thread.
    		this.synchronizationContext = SynchronizationContext.Current;
	    }
		
		protected override void ClearItems()
		{
			lock (this.collectionLock)
			{
				this._sensor.Clear();
				base.ClearItems();
			}
		}
		
		protected override void InsertItem(int index, T item)
	    {
			lock (this.collectionLock)
			{
				// A non-AntDevice item becomes null here, and reading its device number then
				// throws.
				AntDevice device = item as AntDevice;
				if (!this._sensor.ContainsKey(device.ExtendedDeviceNumber))
				{
					this._sensor.TryAdd(device.ExtendedDeviceNumber, item);
					// base.InsertItem raises OnCollectionChanged, which takes the same lock again;
					// this works because C# lock is reentrant on the same thread.
					base.InsertItem(index, item);
				}
			}
	    }
	
	    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
	    {
			lock (this.collectionLock)
			{
				if (null != this.synchronizationContext)
				{
					// Sent, not posted: the handlers run on the context before the list can
					// change again, so the event matches the list they see.
					this.synchronizationContext.Send(delegate { base.OnCollectionChanged(e); }, null);
				}
				else
		        {
					base.OnCollectionChanged(e);
		        }
			}
	    }
	
		protected override void RemoveItem(int index)
	    {
			lock (this.collectionLock)
			{
				T element;
				AntDevice device = this.Items[index] as AntDevice;
				// The dictionary entry is removed before the list entry, inside the same lock.
				this._sensor.TryRemove(device.ExtendedDeviceNumber, out element);
				base.RemoveItem(index);
			}
	    }
		
		/// <summary>
		/// Reads only the dictionary, without taking the lock.
		/// </summary>
		public bool TryGetValue(uint extendedDeviceNumber, out T theSensor)
		{
			return this._sensor.TryGetValue(extendedDeviceNumber, out theSensor);
		}

		private object collectionLock = new object();
	}
}
