/*
 * Provides an empty static Initialize hook and an empty constructor, both with inlining disabled.
 */
using System.Runtime.CompilerServices;

namespace PelleRio.Net.Consumers;

internal class RoleCustomer
{
	private static bool _WatcherCustomer;

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static void Initialize()
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public RoleCustomer()
	{
	}
}
