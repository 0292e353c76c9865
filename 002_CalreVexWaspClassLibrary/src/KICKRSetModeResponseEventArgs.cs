/*
 * Response to a set-mode command. Its trainer mode is taken from the echoed opcode rather than
 * from payload byte 4.
 */
namespace CalreVex.WaspClassLibrary
{
    public class KICKRSetModeResponseEventArgs : KICKRReadModeResponseEventArgs
    {
        internal KICKRSetModeResponseEventArgs(AntData antData) : base(antData)
        {
            // The base constructor has already filled TrainerMode from byte 4, and this switch
            // overwrites it. For example, a SetErgMode response always reports Erg, and any opcode
            // not listed reports None.
            switch (CommandId)
            {
                case WFKickr.WFKICKROpcodes.SetResistanceMode:
                    TrainerMode = WFKickr.WFBikeTrainerMode.Resistance;
                    break;
                case WFKickr.WFKICKROpcodes.SetStandardMode:
                    TrainerMode = WFKickr.WFBikeTrainerMode.Standard;
                    break;
                case WFKickr.WFKICKROpcodes.SetErgMode:
                    TrainerMode = WFKickr.WFBikeTrainerMode.Erg;
                    break;
                case WFKickr.WFKICKROpcodes.SetFTPMode:
                    TrainerMode = WFKickr.WFBikeTrainerMode.FTP;
                    break;
                case WFKickr.WFKICKROpcodes.SetSimMode:
                    TrainerMode = WFKickr.WFBikeTrainerMode.Sim;
                    break;
                default:
                    TrainerMode = WFKickr.WFBikeTrainerMode.None;
                    break;
            }
        }
    }
}
