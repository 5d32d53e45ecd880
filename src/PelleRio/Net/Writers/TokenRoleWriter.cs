/*
 * Holds a private static flag left at its default of false, plus an empty Initialize method and an
 * empty constructor.
 */
namespace PelleRio.Net.Writers;

using System.Runtime.CompilerServices;

internal class TokenRoleWriter
{
    static bool _CustomerModel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Initialize()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TokenRoleWriter()
    {
    }
}
