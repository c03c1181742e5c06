/*
 * Turns the program's linework (UTM) into display guidance in longitude/latitude (in-house
 * JdEicHelpers): AB curves, curved track lines and SWM track sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib.HelperCode;
using MapLib;

namespace JdEicHelpers
{
    public static class CreatePathFromPoints
    {
        private const string UnknownSignalType = "dtiSignalTypeUnknown";

        private static List<XYZPoint> toLatLon(LineworkPath path, int utmZone, string utmNS)
        {
            return path.Path.Select(p =>
            {
                var ll = CoordsConvert.ConvertUtmToLl(new System.Windows.Point(p.X, p.Y), utmZone, utmNS);
                return new XYZPoint(ll.X, ll.Y, p.Z);
            }).ToList();
        }

        private static double heading(List<XYZPoint> curve)
        {
            return SphericalCoordCalcs.HaversineBearing(curve.First().X, curve.First().Y, curve.Last().X, curve.Last().Y);
        }

        public static IEnumerable<ABCurveSet> CreateABCurveSet(string client, string farm, string field, IEnumerable<LineworkPath> paths, int utmZone, string utmNS)
        {
            foreach (var path in paths.Where(p => p.Path?.Count > 1))
            {
                var curve = toLatLon(path, utmZone, utmNS);
                yield return new ABCurveSet
                {
                    Client = client,
                    Farm = farm,
                    Field = field,
                    Name = path.Label,
                    APoint = curve.First(),
                    BPoint = curve.Last(),
                    Heading = heading(curve),
                    SignalType = UnknownSignalType,
                    CenterCurve = curve,
                    LastModified = DateTime.Now
                };
            }
        }

        public static IEnumerable<AdaptiveCurveSet> CreateAdaptiveCurveSet(string client, string farm, string field, IEnumerable<LineworkPath> paths, int utmZone, string utmNS)
        {
            foreach (var path in paths.Where(p => p.Path?.Count > 1))
            {
                var curve = toLatLon(path, utmZone, utmNS);
                yield return new AdaptiveCurveSet
                {
                    Client = client,
                    Farm = farm,
                    Field = field,
                    Name = path.Label,
                    GeometryType = "Polyline",
                    SignalType = UnknownSignalType,
                    RefPoint = curve.First(),
                    ShapeCount = 1,
                    Curve = curve,
                    LastModified = DateTime.Now
                };
            }
        }

        public static SwmCurveSet CreateSwmTrack(string client, string farm, string field, IEnumerable<LineworkPath> paths, CurveTypes curveType, int utmZone, string utmNS)
        {
            var tracks = paths.Where(p => p.Path?.Count > 1).Select(path =>
            {
                var curve = toLatLon(path, utmZone, utmNS);
                return new Track
                {
                    Name = path.Label,
                    NumberOfSegments = curve.Count - 1,
                    APoint = curve.First(),
                    BPoint = curve.Last(),
                    Heading = heading(curve),
                    Path = curve
                };
            }).ToList<JohnDeere.EIC.Models.RCD.Spatial.IAbLine>();

            return new SwmCurveSet(curveType)
            {
                Client = client,
                Farm = farm,
                Field = field,
                Name = "[" + curveType + "]",
                GeometryType = "Polyline",
                SignalType = UnknownSignalType,
                RefPoint = tracks.Cast<Track>().FirstOrDefault()?.APoint,
                ShapeCount = (uint)tracks.Count,
                Tracks = tracks,
                LastModified = DateTime.Now
            };
        }
    }
}
