/*
 * Holds the values that CalcMerchant builds from a license: customer name, two flags, a day count
 * and a version. Every field is readonly, so the values are fixed once the object is built. The
 * getters and methods return the fields unchanged, and the type initializer makes the same
 * public-key-token check as the other types.
 */
using System;

namespace PelleRio.Net.Mappers
{
	internal class StrategyConfigMapper
	{

		private readonly String _Adapter;

		private readonly Int32 _Reponse;

		private readonly Boolean m_Reader;

		private readonly Boolean observer;

		private readonly Int32 list;

		internal String Customer
		{
			get
			{
				return  _Adapter;
			}
		}

		internal Int32 FlushMerchant()
		{
			return  _Reponse;
		}

		internal Boolean LoginMerchant()
		{
			return  m_Reader;
		}

		internal Boolean ConcatMerchant()
		{
			return  observer;
		}

		internal Int32 Version
		{
			get
			{
				return  list;
			}
		}

		static StrategyConfigMapper()
		{
			if (CyneRa.Authentication.FilterToken.DisableToken(Convert.ToBase64String(typeof(PelleRio.Net.Mappers.StrategyConfigMapper).Assembly.GetName().GetPublicKeyToken()), "nF") != "+tAaAY4qHdmidfAR3b6YhmN/DDR9QRjWIxa6MrKNNfw=")
			{
				while (true)
				{
					CyneRa.Authentication.FilterToken.ce4DmfsmSrOT856tDgfrkMb();
				}
			}
		}

		internal static bool EnableStrategy()
		{
			return true;
		}

		internal static bool PublishStrategy()
		{
			return false;
		}
	}
}
