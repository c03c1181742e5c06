using System.Windows;
using CommonLib.HelperCode;
using CommonLib.Models;
using Xunit;

namespace WelveRix.Tests.CommonLibTests
{
    public class ConversionTests
    {
        [Fact]
        public void DegreesMinutesSecondsRoundTripKeepsTheSign()
        {
            var dms = UnitConversions.DD2DMS(-27.5125);
            Assert.Equal((-27, 30, 45.0), (dms.Degrees, dms.Minutes, System.Math.Round(dms.Seconds, 6)));
            Assert.Equal(-27.5125, UnitConversions.DMS2DD(dms), 9);

            // under one degree the minus moves to the minutes
            var small = UnitConversions.DD2DMS(-0.5);
            Assert.Equal((0, -30), (small.Degrees, small.Minutes));
            Assert.Equal(-0.5, UnitConversions.DMS2DD(small), 9);

            Assert.Equal(-27.47, UnitConversions.ColonSeparatedDMS2DD("-27:28:12"), 9);
            Assert.Equal(-33.875, UnitConversions.DM2DD(UnitConversions.DD2DM(-33.875).ToString()), 9);
            Assert.Equal(151.2575, UnitConversions.TopconDMS2DD(UnitConversions.DD2TopconDMS(151.2575)), 9);
        }

        [Fact]
        public void UnderOneDegreeTheFormattedFormsKeepTheMinutes()
        {
            Assert.Equal(0.3045, UnitConversions.DD2TopconDMS(0.5125).Formatted, 6);
            Assert.Equal(30.5, new DegreesMinutes { Degrees = 0, Minutes = 30.5 }.Formatted, 9);
            Assert.Equal(-30.5, ((DegreesMinutes)(-30.5)).Formatted, 9);
            Assert.Equal(-0.5, UnitConversions.DM2DD(UnitConversions.DD2DM(-0.5).ToString()), 9);
        }

        [Fact]
        public void SlopeNotationsConvert()
        {
            Assert.Equal(2000, UnitConversions.Percent2Ratio(0.05), 9);
            Assert.Equal(0.05, UnitConversions.Ratio2Percent(2000), 9);
            Assert.Equal(45, 100.0.Percent2Deg(), 9);
            Assert.Equal(100, 45.0.Deg2Percent(), 9);

            // the constrained-slope settings keep percent and ratio in step
            var slopes = new ConstrainedSlopeVariables { SlopeMinimumAsPercent = 0.1 };
            Assert.Equal(1000, slopes.SlopeMinimumAsRatio, 9);
        }

        [Fact]
        public void AnglesAndBearings()
        {
            Assert.Equal(270, AngleCalcs.NormalizeAngle0To360(-90), 9);
            Assert.Equal(-90, AngleCalcs.NormalizeAngleMinus180To180(270), 9);
            Assert.Equal(90, GeoCalcs.Points2Bearing(new Point(0, 0), new Point(5, 0)), 9);
        }

        [Fact]
        public void DistanceToASegmentUsesTheEndBeyondIt()
        {
            var a = new Point(0, 0);
            var b = new Point(10, 0);
            Assert.Equal(3, PolyLineUtils.DistanceOfPointToLine(a, b, new Point(5, 3), true), 9);
            Assert.Equal(5, PolyLineUtils.DistanceOfPointToLine(a, b, new Point(14, 3), true), 9);
            Assert.Equal(3, PolyLineUtils.DistanceOfPointToLine(a, b, new Point(14, 3), false), 9);
            Assert.Equal(-3, PolyLineUtils.SignedDistanceToSegment(a, b, new Point(5, 3)), 9);
        }

        [Fact]
        public void LatLonToUtmAndBack()
        {
            // on zone 31's central meridian at the equator: the false easting, northing 0
            var equator = CoordsConvert.ConvertLlToUtm(0, 3, 31);
            Assert.Equal(500000, equator.X, 3);
            Assert.Equal(0, equator.Y, 3);

            var brisbane = CoordsConvert.ConvertLlToUtm(-27.4698, 153.0251, 56, "S");
            Assert.InRange(brisbane.X, 502000, 503000);
            Assert.InRange(brisbane.Y, 6961000, 6962000);
            var back = CoordsConvert.ConvertUtmToLl(brisbane, 56, "S");
            Assert.Equal(153.0251, back.X, 6);
            Assert.Equal(-27.4698, back.Y, 6);
            Assert.Equal(56, CoordsConvert.GetUtmZoneFromSRID(CoordsConvert.GetWGS84UtmSRID(56, "S")));
        }

        [Fact]
        public void RasterWithoutAZoneIsCloned()
        {
            // a raster keeps its unset zone (-1, "N") until the project gives it one; Clone copies it through its SRID
            var raster = MapLib.MapLibTestData.Raster(2, 2, 1, (x, y) => 100);
            (raster.UTMZone, raster.UTMNS) = (-1, "N");
            Assert.Equal(-1, raster.Clone().UTMZone);
        }
    }
}
