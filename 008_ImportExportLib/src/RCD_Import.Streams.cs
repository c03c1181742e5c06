using System.Collections.Generic;
using CommonLib.HelperCode;
using JdEicHelpers;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.UnitSystem;

namespace ImportExportLib
{
    public partial class RCD_Import
    {
        /// <summary>
        /// Reads the logged points of each log block: position, elevation (m), accuracies (mm),
        /// heading, time and the step in time (s) and distance (m) from the previous point.
        /// </summary>
        private static IEnumerable<getElevationLogFromStreamResult> getElevationLogFromStream(ILogStream logStream)
        {
            var units = UnitSystemManager.Instance.UnitOfMeasures;
            foreach (ILogBlock logBlock in logStream.LogBlocks)
            {
                var result = new getElevationLogFromStreamResult
                {
                    LogMetadata = getLogMetadata(logBlock, out var shapeLayer, out _, out _, out _, out _)
                };
                var time = logBlock.ConfigBlock.TaskRegion.UtcTimeStamp;

                shapeLayer.ResetShapeCursor();
                while (shapeLayer.MoveToNextShape())
                {
                    shapeLayer.CurrentShape.ResetPartCursor();
                    while (shapeLayer.CurrentShape.MoveToNextPart())
                    {
                        shapeLayer.CurrentShape.CurrentPart.ResetPointCursor();
                        while (shapeLayer.CurrentShape.CurrentPart.MoveToNextPoint())
                        {
                            var point = shapeLayer.CurrentShape.CurrentPart.CurrentPoint;
                            double duration = shapeLayer.DeltaTime?.SourceValue ?? 0d;
                            time = time.AddSeconds(duration);
                            result.Values.Add(new getElevationLogFromStreamPoint
                            {
                                Longitude = point.X.SourceValue,
                                Latitude = point.Y.SourceValue,
                                Elevation = shapeLayer.Elevation?.GetValue(units["m"]) ?? 0d,
                                GPSAccuracy = shapeLayer.GPSAccuracy?.GetValue(units["mm"]) ?? 0d,
                                GPSVerticalAccuracy = shapeLayer.GPSVerticalAccuracy?.GetValue(units["mm"]) ?? 0d,
                                Heading = shapeLayer.Heading?.SourceValue ?? 0d,
                                Time = time,
                                Duration = duration,
                                Distance = shapeLayer.DeltaDistance?.GetValue(units["m"]) ?? 0d
                            });
                        }
                    }
                }

                yield return result;
            }
        }

        /// <summary>
        /// Reads an AB curve: its points are relative to the A point; points at -999.9 only mark the
        /// curve's start and are skipped.
        /// </summary>
        private static ABCurveSet openABCurveStream(string client, string farm, string field, IABCurve curve)
        {
            var curveSet = new ABCurveSet
            {
                Client = string.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
                Farm = string.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
                Field = string.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
                Name = string.IsNullOrWhiteSpace(curve.Name) ? "Unnamed path" : curve.Name,
                APoint = new XYZPoint(curve.APoint.Longitude.SourceValue, curve.APoint.Latitude.SourceValue),
                BPoint = new XYZPoint(curve.BPoint.Longitude.SourceValue, curve.BPoint.Latitude.SourceValue),
                Heading = curve.Heading.TargetValue,
                EastShiftComponent = curve.EastShiftComponent.GetValue(curve.EastShiftComponent.SourceUnitOfMeasure),
                NorthShiftComponent = curve.NorthShiftComponent.GetValue(curve.NorthShiftComponent.SourceUnitOfMeasure),
                LastModified = curve.LastModified,
                SignalType = curve.SignalType is null ? "dtiSignalTypeUnknown" : curve.SignalType.ToString()
            };
            if (curve.TramLineAttribute != null)
            {
                curveSet.TramLineAttribute = new TramLineAttribute(curve.TramLineAttribute.TramOffset, curve.TramLineAttribute.TramSpacing);
            }

            var shapeLayer = curve.ShapeLayer;
            shapeLayer.ResetShapeCursor();
            while (shapeLayer.MoveToNextShape())
            {
                shapeLayer.CurrentShape.ResetPartCursor();
                while (shapeLayer.CurrentShape.MoveToNextPart())
                {
                    shapeLayer.CurrentShape.CurrentPart.ResetPointCursor();
                    while (shapeLayer.CurrentShape.CurrentPart.MoveToNextPoint())
                    {
                        var point = shapeLayer.CurrentShape.CurrentPart.CurrentPoint;
                        if (point.X.TargetValue == -999.9 && point.Y.TargetValue == -999.9)
                        {
                            continue;
                        }
                        curveSet.CenterCurve.Add(new XYZPoint(curveSet.APoint.X + point.X.TargetValue,
                                                              curveSet.APoint.Y + point.Y.TargetValue,
                                                              curve.Slope?.Value ?? 0d));
                    }
                }
            }

            return curveSet;
        }
    }
}
