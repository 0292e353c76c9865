/*
 * Pairs an endpoint and a UdpClient in one value type whose copies share the same client, and
 * lists three access methods.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;

namespace CalreVex.WaspClassLibrary
{
	[SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
	public struct UdpState
	{
		public IPEndPoint ep;
		public UdpClient client;
	}
}

namespace CalreVex.WaspClassLibrary.Programming
{
	public enum AccessMethod
	{
		WiFi,
		Ethernet,
		USB
	};
}
