using System;

namespace CyneRa.PelleRio.Exceptions
{
    /// <summary>
    /// An operation that a record does not allow.
    /// </summary>
    public sealed class AwnIllegalOperationException : Exception
    {
    }
}
