namespace CyneRa.Identifiers
{
	using System;
	using System.Net;


	public sealed class Parameter
		: EventArgs
	{
		#region Реализация переменных

		private readonly IPAddress m_Parser;
		private readonly string m_Container;
		#endregion

		internal Parameter(string name, IPAddress address)
		{
			m_Container = name;
			m_Parser = address;
		}

		/// <summary>
		/// Returns the stored address as is; nothing here checks it for null.
		/// </summary>
		public IPAddress EnableMapping() => m_Parser;
		public string Version => m_Container;
	}
}
