using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace CyneRa.Stubs;

/// <summary>
/// Scheduled action contract. Each SpecialName method pair gets and sets a value alongside the
/// ordinary properties.
/// </summary>
internal interface FieldModelStub
{
        [SpecialName]
        PelleRio.AwnAction CompareModel();
        string License { get; set; }
        [SpecialName]
        string EnableParam();
        PelleRio.AwnDOQuality DOQuality { get; set; }
        PelleRio.AwnDIQuality DIQuality { get; set; }
        int Priority { get; set; }
        PelleRio.Interfaces.IAwnHeader Header { get; set; }
        [SpecialName]
        void DefineModel(PelleRio.AwnAction p0);
        PelleRio.AwnRepeat Repeat { get; set; }
        /// <summary>
        /// Paired with Repeat to mark when repetition starts.
        /// </summary>
        DateTime RepeatSince { get; set; }
        [SpecialName]
        void ConcatParam(string p0);
}
