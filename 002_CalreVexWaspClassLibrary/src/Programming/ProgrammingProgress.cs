using System;

namespace CalreVex.WaspClassLibrary.Programming
{
    /// <summary>
    /// Used to report progress during a radio or device OTA
    /// </summary>
    public class ProgrammingProgress
    {
        /// <summary>
        /// Progress is a percentage from 0 to 100.
        /// </summary>
        public String Action { get; private set; }
        public int Progress { get; private set; }
        public ProgrammingProgress(String action, int progress)
        {
            Action = action;
            Progress = progress;
        }
    }
}
