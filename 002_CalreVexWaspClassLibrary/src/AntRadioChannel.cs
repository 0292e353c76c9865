using System;
using System.Collections.Concurrent;
using System.Linq;

namespace CalreVex.WaspClassLibrary {
    /// <summary>
    /// Sends the message queue of one ANT at a time on a single channel. Other ANTs wait in
    /// _antQueue until that one completes, fails or times out.
    /// </summary>
    public class AntRadioChannel {

        public AntRadio AntRadio { get; private set; }
        public byte Channel { get; private set; }

        private Wasp _wasp;
        private AntDevice _ant;
        private byte[] _inFlightMessage;
        private ConcurrentQueue<AntDevice> _antQueue = new ConcurrentQueue<AntDevice>();
        private object channelLock = new object();
        private object messageLock = new object();
        private bool _busy;
        private int _retries;
        private System.Threading.Timer _timeoutTimer;

        /// <summary>
        /// Initializes the ANT radio channel
        /// </summary>
        /// <param name="wasp">WASP class</param>
        /// <param name="channel">Channel assigned</param>
        public AntRadioChannel(Wasp wasp, AntRadio antRadio, byte channel) {
            _wasp = wasp;
            AntRadio = antRadio;
            Channel = channel;
            // This constructor passes the timer itself as the callback state. The timer stays
            // disarmed until Change is called.
            _timeoutTimer = new System.Threading.Timer(ChannelResponseTimeoutCallback);
        }

        /// <summary>
        /// Indicates the ANT exists in the queue already
        /// </summary>
        /// <param name="ant">ANT object to determine if exists in the queue.""return""</param>
        /// <returns></returns>
        public bool Contains(AntDevice ant) {
            return _antQueue.Contains(ant);
        }

        /// <summary>
        /// Flushes the queue of ANTS for this channel
        /// </summary>
        public void Flush() {
            while (_antQueue.TryDequeue(out _ant)) ;
            // The last, failing TryDequeue sets _ant to null, so the ANT currently being sent is
            // dropped too.
            _busy = false;
        }

        /// <summary>
        /// Queues an ANT for bursting
        /// </summary>
        /// <param name="ant">ANT to burst</param>
        public void QueueAntForTransmission(AntDevice ant) {
            // The same lock as NextAntQueue, so an ANT is never queued after the queue was found
            // empty and the channel freed.
            lock (channelLock) {
                if (_busy) {
                    _antQueue.Enqueue(ant);
                }
                else {
                    _busy = true;
                    _ant = ant;
                    SendMessage();
                }
            }
        }

        /// <summary>
        /// Sends the specified message
        /// </summary>
        public void SendMessage() {
            if (_ant != null) {
                if (_ant.AntMessageQueue.TryDequeue(out _inFlightMessage)) {
                    lock (messageLock) {
                        _retries = 0;
                        // Byte 2 is the channel field in the command layout, so queued messages
                        // are retargeted to whichever channel sends them.
                        _inFlightMessage[2] = Channel;
                        _wasp.Write(_inFlightMessage, AntRadio.Radio);

                        // A period of 0 makes the timer one-shot. Each send or resend re-arms it.
                        _timeoutTimer.Change(AntRadio.ChannelResponseTimeout, 0);
                    }
                }
                else {
                    // An empty message queue means the burst finished: stop the timer, count
                    // retries, report success and start the next ANT.
                    _timeoutTimer.Change(-1, 0);
                    _inFlightMessage = null;
                    AntRadio.Diagnostics.Retries += _retries;
                   AntRadio.RadioStatus(Channel, true);
                    if (_ant != null) _ant.SendMessageComplete(this, true);
                    NextAntQueue();
                }
            }
        }

        internal void NextAntQueue() {
            // Required when the burst fails and it's going to close the channel, don't
            // void access to the queue while it's running.
            lock (channelLock) {

                if (_antQueue.TryDequeue(out _ant)) {
                    _retries = 0;
                    SendMessage();
                }
                else {
                    _timeoutTimer.Change(-1, 0);
                    _busy = false;
                }
            }
        }

        /// <summary>
        /// Indicates the message timed out, retires if count exceeded, if not, sends message again.
        /// </summary>
        public void RetryMessage() {

            // The count is incremented before the check, so with Retries = 5 a message is resent
            // up to 5 times and the sixth failure gives up.
            if (++_retries > AntRadio.Retries || _inFlightMessage == null) {
                lock (messageLock) {
                    _timeoutTimer.Change(-1, 0);
                    _inFlightMessage = null;
                    AntRadio.Diagnostics.Retries += _retries;
                }
                AntRadio.RadioStatus(Channel, false);
                if (_ant != null) _ant.SendMessageComplete(this, false);
                NextAntQueue();
            }
            else {
                System.Diagnostics.Trace.WriteLine(String.Format("RetryMessage. Channel = {0} Message = {1}",
                    Channel, BitConverter.ToString(_inFlightMessage)));
                _wasp.Write(_inFlightMessage, AntRadio.Radio);
                _timeoutTimer.Change(AntRadio.ChannelResponseTimeout, 0);
            }
        }

        /// <summary>
        /// Called when the ANT fails to respond in a timely fashion withing the specified time.
        /// </summary>
        /// <param name="state"></param>
        private void ChannelResponseTimeoutCallback(object state) {

            (state as System.Threading.Timer).Change(-1, 0);

            System.Diagnostics.Trace.WriteLine("ChannelResponseTimeoutCallback: WASP = " + _wasp?.ToString() + " channel = " + Channel.ToString());
            AntRadio.Diagnostics.ResponseTimeout++;

            /* Get the current ANT and tell it the channel response timed out. This will update
             * the diagnostics. But first, make sure '_ant' wasn't set to null as in the ant is currently
             * getting a timeout or some other event.
             */
            var ant = _ant;
            if (ant != null) {
                System.Diagnostics.Trace.WriteLine("ANT = " + (ant.ExtendedDeviceNumber & 0xFFFF));
                ant.ChannelResponseTimeout(this);
            }
            /* In this instance, we are ignoring the channelLock condition and attempting to get the 
             * next ANT to burst even if the timeout is still being processed. It's assumed that diagnostics
             * will still work out OK although still being processed.*/
            NextAntQueue();
        }
    }
}
