using System.Diagnostics;

namespace CyneRa.PelleRio
{
    /// <summary>
    /// The parts' log: a line marked as important goes to the trace listeners, any other line to
    /// the debug listeners only.
    /// </summary>
    public sealed class AwnDebug
    {
        public void WriteLine(string text)
        {
            WriteLine(text, false);
        }

        public void WriteLine(string text, bool important)
        {
            if (important)
                Trace.WriteLine(text);
            else
                Debug.WriteLine(text);
        }
    }
}
