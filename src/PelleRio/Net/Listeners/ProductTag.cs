namespace PelleRio.Net.Listeners;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Interfaces;

/// <summary>
/// Contract for a scheduled action.
/// </summary>
internal interface ProductTag
{
    /// <summary>
    /// The action is read through ChangeTag and written through PushTag, not through a property.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    CyneRa.PelleRio.AwnAction ChangeTag();

    [System.Runtime.CompilerServices.SpecialName]
    void PushTag(CyneRa.PelleRio.AwnAction action);

    CyneRa.PelleRio.AwnDIQuality DIQuality { get; set; }

    CyneRa.PelleRio.AwnDOQuality DOQuality { get; set; }

    string License { get; set; }

    int Priority { get; set; }

    CyneRa.PelleRio.AwnRepeat Repeat { get; set; }

    /// <summary>
    /// Start time that the Repeat schedule counts from.
    /// </summary>
    System.DateTime RepeatSince { get; set; }

    [System.Runtime.CompilerServices.SpecialName]
    string UpdateComparator();

    [System.Runtime.CompilerServices.SpecialName]
    void RegisterComparator(string comparator);

    CyneRa.PelleRio.Interfaces.IAwnHeader Header { get; set; }
}
