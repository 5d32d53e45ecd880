/*
 * Declares a contract with action, license, label, quality, priority, header and repeat settings.
 * Action and label go through paired get and set methods, while the rest are ordinary properties.
 */
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace CyneRa.Stubs;

internal interface FieldModelStub
{
        [SpecialName]
        PelleRio.AwnAction GetAction();
        string License { get; set; }
        [SpecialName]
        string GetLabel();
        PelleRio.AwnDOQuality DOQuality { get; set; }
        PelleRio.AwnDIQuality DIQuality { get; set; }
        int Priority { get; set; }
        PelleRio.Interfaces.IAwnHeader Header { get; set; }
        [SpecialName]
        void SetAction(PelleRio.AwnAction action);
        PelleRio.AwnRepeat Repeat { get; set; }
        DateTime RepeatSince { get; set; }
        [SpecialName]
        void SetLabel(string label);
}
