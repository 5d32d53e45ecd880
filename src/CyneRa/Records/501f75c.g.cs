using System;

namespace CyneRa.Records
{
    internal interface ListStatusRecord
    {
        CyneRa.PelleRio.AwnAction AwakeStatus();
        void PushStatus(CyneRa.PelleRio.AwnAction p0);
        CyneRa.PelleRio.AwnDIQuality DIQuality { get; set; }
        CyneRa.PelleRio.AwnDOQuality DOQuality { get; set; }
        String License { get; set; }
        Int32 Priority { get; set; }
        CyneRa.PelleRio.AwnRepeat Repeat { get; set; }
        DateTime RepeatSince { get; set; }
        String InstantiateStatus();
        void AssetStatus(String p0);
        CyneRa.PelleRio.Interfaces.IAwnHeader Header { get; set; }
    }
}
