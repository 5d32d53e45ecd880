/*
 * An attribute that holds three flags and one string, each read and written through its own
 * get/set method pair with inlining disabled. The static constructor checks the declaring
 * assembly's public key token before the type is first used, and hangs the thread if the check
 * fails. Two static helpers return fixed boolean constants.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using PelleRio.Net.Items;

namespace CyneRa.Strategies;

/// <summary>
/// AllowMultiple lets several instances sit on one target, and Inherited = false keeps them off
/// derived types.
/// </summary>
[ComVisible(true)]
[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Delegate | AttributeTargets.Enum | AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Struct, Inherited = false, AllowMultiple = true)]
internal sealed class StrategyCustomer : Attribute
{
	private bool itemCustomer;

	private bool reponseCustomer;

	private bool m_CodeCustomer;

	private string m_FactoryCustomer;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool VerifyCustomer()
	{
		return itemCustomer;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void InsertCustomer(bool e)
	{
		itemCustomer = e;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool VisitCustomer()
	{
		return reponseCustomer;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void StartCustomer(bool e)
	{
		reponseCustomer = e;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public string DeleteCustomer()
	{
		return m_FactoryCustomer;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void CallCustomer(string e)
	{
		m_FactoryCustomer = e;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool NewCustomer()
	{
		return m_CodeCustomer;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ReflectCustomer(bool e)
	{
		m_CodeCustomer = e;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	static StrategyCustomer()
	{
		// Base64-encodes the assembly's public key token, passes it with "Rm" through
		// RemoveCustomer, and compares the result to a fixed value; a mismatch enters the loop
		// below, which never exits.
		if (ItemCollectionItem.RemoveCustomer(Convert.ToBase64String(typeof(StrategyCustomer).Assembly.GetName().GetPublicKeyToken()), "Rm") != "oDojOG8nKxhFCE4szri9ifUJLY0SSnnsSvPcmNkx+1A=")
		{
			while (true)
			{
				ItemCollectionItem.ce4DmfsmSrOT856tDgfrkMb();
			}
		}
	}

	/// <summary>
	/// Always returns true; DefineVisitor is its false counterpart.
	/// </summary>
	internal static bool CalculateVisitor()
	{
		return true;
	}

	internal static bool DefineVisitor()
	{
		return false;
	}
}
