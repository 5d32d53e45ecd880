using System;

namespace CyneRa.PelleRio.Exceptions
{
    /// <summary>
    /// A number that does not fit its field: negative, or above 9999.
    /// </summary>
    public sealed class AwnIllegalNumberException : Exception
    {
        public AwnIllegalNumberException(int number)
            : base("Illegal number: " + number)
        {
        }
    }
}
