/*
 * Contract for a list-status record: paired getters and setters over the PelleRio field types,
 * carrying the same Repeat and RepeatSince pair as AwnReady and an IAwnHeader.
 */
using System;

namespace CyneRa.Records
{
    internal interface ListStatusRecord
    {
        CyneRa.PelleRio.AwnAction GetAction();
        void SetAction(CyneRa.PelleRio.AwnAction action);
        CyneRa.PelleRio.AwnDIQuality DIQuality { get; set; }
        CyneRa.PelleRio.AwnDOQuality DOQuality { get; set; }
        String License { get; set; }
        Int32 Priority { get; set; }
        CyneRa.PelleRio.AwnRepeat Repeat { get; set; }
        DateTime RepeatSince { get; set; }
        String GetLabel();
        void SetLabel(String label);
        CyneRa.PelleRio.Interfaces.IAwnHeader Header { get; set; }
    }
}
