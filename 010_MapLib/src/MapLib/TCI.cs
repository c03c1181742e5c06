/*
 * Helpers for SurfaceLayerTypesV2: a test for which layer types are elevation models, and a fixed
 * table of display names for six types.
 */
using CommonLib.HelperCode;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace MapLib {
	public static class TCI
	{
		/// <summary>
		/// Design, Elevation and ElevationAsApplied return true, and every other type returns
		/// false.
		/// </summary>
		public static bool SurfaceLayerTypeIsElevationModel(this SurfaceLayerTypesV2 type)
		{
			switch (type)
			{
				case SurfaceLayerTypesV2.Design:
				case SurfaceLayerTypesV2.Elevation:
				case SurfaceLayerTypesV2.ElevationAsApplied:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Types without an entry, such as Empty, make the indexer throw KeyNotFoundException.
		/// </summary>
		public static readonly ReadOnlyDictionary<SurfaceLayerTypesV2, string> LayerNames = new ReadOnlyDictionary<SurfaceLayerTypesV2, string>(
			new Dictionary<SurfaceLayerTypesV2, string>
			{
				{ SurfaceLayerTypesV2.Elevation, "Elevation Surface"},
				{ SurfaceLayerTypesV2.Design, "Design Surface"},
				{ SurfaceLayerTypesV2.CutAndFill, "Cut/Fill Surface"},
				{ SurfaceLayerTypesV2.ElevationAsApplied, "Elevation As Applied Surface"},
				{ SurfaceLayerTypesV2.CutAndFillAsApplied, "Cut/Fill As Applied Surface"},
				{ SurfaceLayerTypesV2.PathCount, "Number of passes" },
			});
	}
}
