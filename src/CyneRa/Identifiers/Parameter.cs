namespace CyneRa.Identifiers
{
	using System;
	using System.Net;


	internal sealed class Parameter
		: EventArgs
	{
		#region Реализация переменных

		private readonly IPAddress m_Parser;
		private readonly string m_Container;
		#endregion

		/// <summary>
		/// Returns the stored address as is; nothing here checks it for null.
		/// </summary>
		internal IPAddress EnableMapping() => m_Parser;
		internal string Version => m_Container;
	}
}
