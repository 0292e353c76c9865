/*
 * Crank torque message args that add averaged cadence to TorqueMessage.
 */
namespace CalreVex.WaspClassLibrary
{
	public class CrankTorqueEventArgs : TorqueMessage
	{
		public double AverageCadence
		{ get; internal set; }
		
		internal CrankTorqueEventArgs(AntData antData)
			: base(antData)
		{
		}
	}
}
