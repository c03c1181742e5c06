/*
 * Writes a SWM track set as a display's surface water management stream (in-house
 * JdEicHelpers): a ditch track set keeps the slope (Z) of its points, a levee track set doesn't.
 */
using System;
using System.Linq;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.Factories;
using JohnDeere.EIC.SpatialTools;
using JohnDeere.UnitSystem;
using CommonLib.HelperCode;

namespace JdEicHelpers
{
    public static class SwmTracks
    {
        public static ISurfaceWaterManagementStream CreateSwmTrack(RcdModelFactory factory, IField field, SwmCurveSet trackSet)
        {
            var stream = factory.CreateSurfaceWaterManagementStream(field);
            var refPoint = factory.CreateSpatialPoint(trackSet.RefPoint.X, trackSet.RefPoint.Y);
            bool isDitch = trackSet.EicObjectType == CurveTypes.DitchTrack.Description();
            ILeveeTrack trackData = isDitch ? factory.CreateDitchTrack(refPoint) : factory.CreateLeveeTrack(refPoint);
            trackData.GeometryType = GeometryType.Polyline;
            trackData.SignalType = RcdHelpers.CreateDefinedTypeVal("dtSignalType", trackSet.SignalType);

            var degrees = UnitSystemManager.Instance.UnitOfMeasures["arcdeg"];
            var layer = new DefLineShapeLayer(degrees, degrees);
            var slope = isDitch ? layer.AddSpatialValueBinary() : null;
            foreach (var track in trackSet.Tracks.OfType<Track>())
            {
                var part = layer.NewShape().NewPart();
                for (int i = 0; i < track.Path.Count; i++)
                {
                    part.NewPoint().SetXY(track.Path[i].X - track.APoint.X, track.Path[i].Y - track.APoint.Y);
                    if (slope != null && i == 0)
                    {
                        slope.Value = track.Path.SelectMany(q => BitConverter.GetBytes((float)q.Z)).ToArray();
                    }
                }

                var data = factory.CreateTrackData(track.Name,
                    factory.CreateSpatialPoint(track.APoint.X, track.APoint.Y),
                    factory.CreateSpatialPoint(track.BPoint.X, track.BPoint.Y),
                    RcdHelpers.CreateVariableNum(73, "arcdeg", track.Heading),
                    RcdHelpers.CreateVariableNum(127, "cm", track.EastShiftComponent),
                    RcdHelpers.CreateVariableNum(128, "cm", track.NorthShiftComponent));
                data.NumberOfSegments = track.Path.Count - 1;
                trackData.TrackData.Add(data);
            }
            trackData.ShapeLayer = layer;

            if (isDitch)
            {
                var ditchTrack = (IDitchTrack)trackData;
                ditchTrack.Slope = slope;
                stream.DitchTrack = ditchTrack;
            }
            else
            {
                stream.LeveeTrack = trackData;
            }
            return stream;
        }
    }
}
