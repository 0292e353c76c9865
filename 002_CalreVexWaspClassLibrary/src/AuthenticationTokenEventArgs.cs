using System;

namespace CalreVex.WaspClassLibrary
{
	// Encapsulates the authentication token event from the device class.
	public class AuthenticationTokenEventArgs : MessageEventArgs
	{
		public UInt64 AuthenticationToken
		{
			get;
			private set;
		}

		internal AuthenticationTokenEventArgs(AntData antData)
			: base(antData)
		{
			// Byte 0 is the page number, so shifting right by 8 keeps the seven token bytes from
			// bytes 1 to 7.
			AuthenticationToken = BitConverter.ToUInt64(antData.Payload, 0);
			AuthenticationToken >>= 8;
		}
	}
}
