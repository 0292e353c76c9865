using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// ANT command acknowledgement class.
    /// </summary>
    internal class SensorCommandAck
    {
        /// <summary>
        /// Result of the command.
        /// </summary>
        internal bool Success { get; private set; } = false;

        /// <summary>
        /// Time to wait between retries in milliseconds.
        /// </summary>
        private const int RETRY_TIMEOUT_MS = 3000;

        /// <summary>
        /// Verification variable name.
        /// </summary>
        internal string VerificationVariableName;

        /// <summary>
        /// Verfication variable.
        /// </summary>
        internal ushort VerificationVariableValue;

        /// <summary>
        /// Datapage expectation.
        /// </summary>
        private int _dataPage;

        /// <summary>
        /// Payload value.
        /// </summary>
        internal int PayloadValue;

        /// <summary>
        /// Command byte.
        /// </summary>
        internal byte Command;

        /// <summary>
        /// Retry count.
        /// </summary>
        private int _retries;

        /// <summary>
        /// Running condition of the send loop.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Event to set/reset for verification process.
        /// </summary>
        private AutoResetEvent _done;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="page"></param>
        /// <param name="command"></param>
        /// <param name="value"></param>
        /// <param name="done"></param>
        /// <param name="retries"></param>
        public SensorCommandAck(
            byte page, 
            byte command, 
            ushort value, 
            AutoResetEvent done,
            int retries = 3)
        {
            _dataPage = page;
            _retries = retries;
            PayloadValue = value;
            Command = command;
            _done = done;
            // The shared event is reset so a signal from an earlier command cannot be taken as
            // this one's confirmation.
            _done.Reset();
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="variable"></param>
        /// <param name="value"></param>
        /// <param name="done"></param>
        /// <param name="retries"></param>
        public SensorCommandAck(
            string variable,
            ushort value, 
            AutoResetEvent done,
            int retries = 3)
        {
            VerificationVariableName = variable;
            VerificationVariableValue = value;
            _retries = retries;
            _done = done;
            _done.Reset();
        }

        /// <summary>
        /// Send a command to the sensor.
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="parameter"></param>
        /// <param name="sender"></param>
        public void SendVerifiedCommand(byte cmd, ushort parameter,
            Action<byte, ushort> sender)
        {
            // With no sender there is no send and no signal, so a waiter on the event waits with
            // no timeout from here.
            if (sender == null)
                return;
            Command = cmd;
            Success = false;
            _running = true;
            // Sending and waiting run on a task, so this call returns before the command is
            // verified.
            Task.Factory.StartNew(() =>
            {
                // Each pass sends once, then waits 3 s; CommandVerified clears _running to stop
                // further sends.
                while ((_retries > 0) && _running)
                {
                    Trace.WriteLineIf(
                        Wasp._logVerbosity >= Wasp.WaspLogLevel.CommandVerification, 
                        $"* ANT Send {cmd} - {parameter}", 
                        DateTime.Now.ToString("HH:mm:ss.ffff"));
                    sender(cmd, parameter);
                    Thread.Sleep(RETRY_TIMEOUT_MS);
                    Trace.WriteLineIf(
                        _running, 
                        $"* ANT Retry {cmd} - {parameter} [{_retries}] ", 
                        DateTime.Now.ToString("HH:mm:ss.ffff"));
                    // With the default 3 retries it gives up about 9 s after the first send and
                    // signals failure, unless the command was verified during the wait.
                    if (_running && --_retries == 0)
                    {
                        Trace.WriteLine(
                            $"* ANT timed out {cmd} - {parameter} [{_retries}] ", 
                            DateTime.Now.ToString("HH:mm:ss.ffff"));
                        CommandVerified(false);
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Callback to indicate if the command was verified.
        /// </summary>
        /// <param name="status"></param>
        internal void CommandVerified(bool status)
        {
            // The loop reads _running and Success from another thread without a lock or volatile.
            _running = false;
            Success = status;
            // Setting the event releases whoever waits, whether the command succeeded or failed.
            _done.Set();

            Trace.WriteLineIf(
                Wasp._logVerbosity >= Wasp.WaspLogLevel.CommandVerification, 
                $"* ANT Complete {Command} - {PayloadValue}", 
                DateTime.Now.ToString("HH:mm:ss.ffff"));
        }
    }
}
