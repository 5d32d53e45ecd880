/*
 * Declares the contract for an item that holds an action, input and output quality, a license, a
 * priority, repeat settings with a start time, a label and a header.
 */
namespace PelleRio.Net.Listeners;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Interfaces;

internal interface ProductTag
{
    /// <summary>
    /// The action is read through GetAction and written through SetAction, not through a property.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    CyneRa.PelleRio.AwnAction GetAction();

    [System.Runtime.CompilerServices.SpecialName]
    void SetAction(CyneRa.PelleRio.AwnAction action);

    CyneRa.PelleRio.AwnDIQuality DIQuality { get; set; }

    CyneRa.PelleRio.AwnDOQuality DOQuality { get; set; }

    string License { get; set; }

    int Priority { get; set; }

    CyneRa.PelleRio.AwnRepeat Repeat { get; set; }

    System.DateTime RepeatSince { get; set; }

    /// <summary>
    /// Like the action, the label has only a SpecialName get and set method pair, so an implementer
    /// must supply both methods instead of a property.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    string GetLabel();

    [System.Runtime.CompilerServices.SpecialName]
    void SetLabel(string label);

    CyneRa.PelleRio.Interfaces.IAwnHeader Header { get; set; }
}
