/*
 * A LandXML surface as the import builds it: its points (by id), its triangle/quad faces and the
 * layer it becomes (a proposed surface is a design, others are elevations).
 */
using System.Collections.Generic;
using CommonLib.HelperCode;
using ImportExportLib.LandXML.LandXMLSubClasses;
using MapLib;

namespace ImportExportLib.LandXML
{
    public class LandXMLSurface
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Dictionary<int, XYZPoint> Points { get; set; }
        public List<int[]> Faces { get; set; }
        public StateType State { get; set; }

        public SurfaceLayerTypesV2 LayerType => State == StateType.Proposed ? SurfaceLayerTypesV2.Design : SurfaceLayerTypesV2.Elevation;
    }
}
