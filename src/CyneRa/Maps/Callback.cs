/*
 * Holds the outcome of a license check: customer name, standard-license and expired-trial flags,
 * days until expiration and the licensed version number.
 */
namespace CyneRa.Maps
{
	using System;


	internal partial class Callback
	{
		#region Реализация переменных

		private readonly string token;
		private readonly Int32 stub;
		private readonly Boolean value;
		private readonly Boolean m_Manager;
		private readonly int _Database;
		#endregion

		/// <summary>
		/// The parameters are stored under different field names: FlushMapping returns expiringBy,
		/// CountMapping returns isStandard and RateMapping returns isExpiredTrial.
		/// </summary>
		internal Callback(string customer, bool isStandard, bool isExpiredTrial, int expiringBy, int version)
		{
			token = customer;
			value = isStandard;
			m_Manager = isExpiredTrial;
			stub = expiringBy;
			_Database = version;
		}

		internal string Customer => token;
		internal int FlushMapping() => stub;
		internal bool CountMapping() => value;
		internal bool RateMapping() => m_Manager;
		internal int Version => _Database;
	}
}
