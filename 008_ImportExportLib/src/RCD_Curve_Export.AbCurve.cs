using System.Collections.Generic;
using CommonLib.HelperCode;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.SpatialTools;

namespace ImportExportLib
{
    public partial class RCD_Curve_Export
    {
        /// <summary>
        /// Adds the points to an AB curve's layer, each as a shape of its own, relative to the A point
        /// (a point at -999.9 marks the curve's start and is written as it is); the slope column
        /// keeps each point's Z.
        /// </summary>
        static private void createPointsForAbCurve(IABCurve abCurve, DefShapeLayerBase shapeLayer, XYZPoint aPoint, List<XYZPoint> points)
        {
            foreach (var p in points)
            {
                bool isMarker = p.X == -999.9 && p.Y == -999.9;
                shapeLayer.NewShape().NewPart().NewPoint().SetXY(isMarker ? p.X : p.X - aPoint.X, isMarker ? p.Y : p.Y - aPoint.Y);
                abCurve.Slope.Value = p.Z;
            }
        }
    }
}
