/*
 * Each numeric value is that character's code, so a cast to char gives what is written, and a char
 * read from a field casts straight back. A code with no name still casts and keeps its number.
 */
namespace CyneRa.PelleRio
{
    // Each value is the character that stands for it in its one-character field.

    public enum AwnHeaderId
    {
        /// <summary>
        /// AwnHeader reads and writes these ids as its first field.
        /// </summary>
        SendId = 'S',
        MessageId = 'M',
        SeqId = 'Q',
        ReadyId = 'R'
    }

    /// <summary>
    /// AwnSend writes this code into its reference field.
    /// </summary>
    public enum AwnReferenceId
    {
        Install = 'I',
        Config = 'C',
        Config2 = '2',
        Remote = 'R',
        LiveStream = 'L',
        VehicleType = 'V',
        Order = 'O',
        LicensePlate = 'P',
        VehicleIdentificationNumber = 'N',
        Customer = 'U',
        Echo = 'E',
        TimeSync = 'T'
    }

    public enum AwnOperation
    {
        Insert = 'I',
        Delete = 'D'
    }

    public enum AwnDataType
    {
        Memory = 'M',
        File = 'F'
    }

    public enum AwnAction
    {
        Login = 'I',
        Logoff = 'O',
        Announce = 'A',
        Query = 'Q',
        Query2 = '2'
    }

    public enum AwnRepeat
    {
        Last = 'L'
    }

    public enum AwnDIQuality
    {
    }

    public enum AwnDOQuality
    {
    }

    public enum AwnDateTimeType
    {
        /// <summary>
        /// Only selects the AwnDateTime constructor that writes a blank field.
        /// </summary>
        NotUsed
    }
}
