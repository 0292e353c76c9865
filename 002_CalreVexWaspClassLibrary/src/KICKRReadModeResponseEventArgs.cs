/*
 * Extends the common KICKR response with the trainer mode read from payload byte 4. The setter is
 * protected so that a subclass can override the mode.
 */
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary
{
    public class KICKRReadModeResponseEventArgs : KICKRCommandResponseEventArgs
    {
        private const string KickrCat = "KICKR";

        [Category(KickrCat)]
        [DisplayName("Trainer mode")]
        public WFKickr.WFBikeTrainerMode TrainerMode { get; protected set; }

        internal KICKRReadModeResponseEventArgs(AntData antData) : base(antData)
        {
            TrainerMode = (WFKickr.WFBikeTrainerMode)antData.Payload[4];
        }
    }
}
