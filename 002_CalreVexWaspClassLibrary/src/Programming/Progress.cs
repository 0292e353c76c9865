using System;
using System.Threading;

namespace CalreVex.WaspClassLibrary.Programming
{
    /// <summary>
    /// This provides an IProgress implementation.
    /// Provides the ability for two different methods of invoking updates to the UI thread.
    /// Using a delgate delegate or using an event handler.
    /// </summary>
    /// <typeparam name="T">The payload to hold the delegated parameters</typeparam>
    public class Progress<T> : IProgress<T>
    {
        private Action<T> _parameter;
        private SynchronizationContext _context;
        /// <summary>
        /// Event update to serve as a way to send a Progress message to the UI
        /// </summary>
        public Action<Progress<T>, T> ProgressChanged { get; set; }

        /// <summary>
        /// This constructor will be used populate ProgressChanged by using an event handler
        /// </summary>
        public Progress()
        {
            // Captures the context of the constructing thread, so build this on the UI thread for
            // reports to land there.
            _context = SynchronizationContext.Current;
            if (_context == null)
            {
                // With no current context, the base SynchronizationContext posts to the thread
                // pool, so callbacks run off the caller's thread.
                _context = new SynchronizationContext();
            }
        }

        /// <summary>
        /// This constructor will be used populate ProgressChanged by using a delegate
        /// </summary>
        /// <param name="param"></param>
        public Progress(Action<T> param) : this()
        {
            _parameter = param;
        }

        /// <summary>
        /// This handles returning the payload to the UI thread.
        /// </summary>
        /// <param name="param">The payload</param>
        public void Report(T param)
        {
            // A constructor delegate takes priority; ProgressChanged is used only when no delegate
            // was given.
            if (_parameter != null)
            {
                if (_context != null)
                {
                    // Post is asynchronous, so Report never blocks the worker and callbacks may
                    // run after the work has finished.
                    _context.Post(delegate (object _) { _parameter(param); }, null);
                }
            }
            else if (ProgressChanged is Action<Progress<T>, T> handler)
            {
                // handler is a copy, so a handler cleared before the post runs cannot make it null.
                if (_context != null)
                {
                    _context.Post(delegate (object _) { handler(this, param); }, null);
                }
            }
        }
    }
}
