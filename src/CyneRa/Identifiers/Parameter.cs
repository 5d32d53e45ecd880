/*
 * Event arguments carrying a version string and an IP address, both set once by the internal
 * constructor and exposed read-only.
 */
namespace CyneRa.Identifiers
{
	using System;
	using System.Net;


	public sealed class Parameter
		: EventArgs
	{
		#region Реализация переменных

		private readonly IPAddress m_Address;
		private readonly string m_Version;
		#endregion

		internal Parameter(string version, IPAddress address)
		{
			m_Version = version;
			m_Address = address;
		}

		public IPAddress GetAddress() => m_Address;
		public string Version => m_Version;
	}
}
