namespace CyneRa.PelleRio
{
    /// <summary>
    /// The data of a send whose content is received into a file.
    /// </summary>
    public sealed class AwnFile
    {
        public string FileName { get; set; }
    }
}
