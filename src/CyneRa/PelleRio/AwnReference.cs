namespace CyneRa.PelleRio
{
    /// <summary>
    /// What a send refers to.
    /// </summary>
    public sealed class AwnReference
    {
        public AwnReferenceId Id { get; set; }
    }
}
