using MapLib;

namespace WelveRix.Models
{
    /// <summary>A reference point on the map, in UTM metres.</summary>
    public class ReferencePoint
    {
        public double Easting { get; set; }
        public double Northing { get; set; }
    }

    /// <summary>The contour sets whose lines carry the id of the region they belong to.</summary>
    public class RegionContourSets
    {
        public ContourCollection BadgirtSci3dContours { get; set; }
        public ContourCollection PointsNoBadgirtSci3dContours { get; set; }
        public ContourCollection SelectedContourCollectionSci3d { get; set; }
        public ContourCollection SelectedContourCollectionWithDAsSci3d { get; set; }
        public ContourCollection UnselectedContours3d { get; set; }
    }

    /// <summary>A cut-and-flatten area, tied to a region by its id.</summary>
    public class CutFlattenArea
    {
        public int RegionId { get; set; }
    }
}
