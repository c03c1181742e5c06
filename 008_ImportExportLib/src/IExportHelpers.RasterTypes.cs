using System;
using System.Collections.Generic;
using System.Linq;
using MapLib;

namespace ImportExportLib
{
    public static partial class IExportHelpers
    {
        /// <summary>
        /// Every surface layer type: the SupportedRasters of an export that takes any surface. The
        /// sanity check tells such an export apart by this very instance.
        /// </summary>
        public static IEnumerable<SurfaceLayerTypesV2> AllRasterTypes { get; } = Enum.GetValues(typeof(SurfaceLayerTypesV2)).Cast<SurfaceLayerTypesV2>().Distinct().ToArray();
    }
}
