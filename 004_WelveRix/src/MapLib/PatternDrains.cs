using CommonLib.HelperCode;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TrackMap3D;

namespace MapLib
{
    /// <summary>A user selectable drain/line that will be copied to create more drains/lines</summary>
    public class PatternDrains : CommonLib.HelperCode.NotifyPropertyChanged, ICacheable
    {
        private Point _origin;
        private double _length;
        private double _copyCount;
        private double _copyDirection;
        private double _copyOffsetOrigin;
        private double _copyOffsetPerpendicular;
        private bool _lockCopyDirectionWithHeading = true;
        private double _heading = 90;

        public PatternDrains()
        {
            LockCopyDirectionWithHeading = false;
            CacheUtil.RestoreFromCache(this);
            this.PropertyChanged += (s, e) =>
            {
                WelveRix.Singleton.CommunicationsHub.RequestRedrawPatternDrainCopies();
            };
            var temp = CopyOffsetOrigin;
            CopyOffsetOrigin = 0;
            CopyOffsetOrigin = temp;
        }

        /// <summary>UTM coordinate of the starting point of the line</summary>
        public Point Origin { get => _origin; set => setValue(ref _origin, value); }

        /// <summary>Direction of the line in degrees</summary>
        [Cache(90)]
        public double Heading
        {
            get => _heading;
            set
            {
                value = value.RoundToNearest(0.0001);
                if (value != _heading)
                {
                    if (LockCopyDirectionWithHeading)
                    {
                        double delta = value - Heading;
                        _lockCopyDirectionWithHeading = false;
                        CopyDirection = AngleCalcs.NormalizeAngle0To360(CopyDirection + delta);
                        _lockCopyDirectionWithHeading = true;
                    }
                    setValue(ref _heading, value);
                    refreshPerpendicularOffset();
                }
            }
        }

        /// <summary>Length in meters</summary>
        [Cache(150)]
        public double Length
        {
            get => _length;
            set
            {
                setValue(ref _length, value);
            }
        }

        /// <summary>Number of copies to be made with the copygap distance</summary>
        [Cache(20)]
        public double CopyCount
        {
            get => _copyCount;
            set
            {
                if (value < 1) { value = 1; }
                if (value > 10000) { value = 10000; }
                setValue(ref _copyCount, Math.Truncate(value));
            }
        }

        /// <summary>The direction the copies will be made</summary>
        [Cache]
        public double CopyDirection
        {
            get => _copyDirection;
            set
            {
                value = value.RoundToNearest(0.0001);
                if (_copyDirection != value)
                {
                    if (LockCopyDirectionWithHeading)
                    {
                        double delta = value - CopyDirection;
                        _lockCopyDirectionWithHeading = false;

                        Heading = AngleCalcs.NormalizeAngle0To360(Heading + delta);
                        _lockCopyDirectionWithHeading = true;
                    }
                    setValue(ref _copyDirection, value);
                }
            }
        }

        /// <summary>If true, changing the heading or the copy direction rotates the other by the same amount</summary>
        [Cache(true)]
        public bool LockCopyDirectionWithHeading { get => _lockCopyDirectionWithHeading; set => setValue(ref _lockCopyDirectionWithHeading, value); }

        /// <summary>Distance between the copies along the copy direction</summary>
        [Cache(15)]
        public double CopyOffsetOrigin
        {
            get => _copyOffsetOrigin;
            set
            {
                if (setValue(ref _copyOffsetOrigin, value))
                {
                    refreshPerpendicularOffset();
                }
            }
        }

        private void refreshPerpendicularOffset()
        {
            double copyOffsetPerpendicular = Math.Abs(Math.Sin(GeoCalcs.Deg2Rad(Heading - CopyDirection))) * _copyOffsetOrigin;
            setValue(ref _copyOffsetPerpendicular, copyOffsetPerpendicular, nameof(CopyOffsetPerpendicular));
        }

        /// <summary>Distance between the copies measured perpendicular to the line</summary>
        public double CopyOffsetPerpendicular
        {
            get => _copyOffsetPerpendicular;
            set
            {
                if (setValue(ref _copyOffsetPerpendicular, value))
                {
                    double copyOffsetOrigin = _copyOffsetPerpendicular / Math.Abs(Math.Sin(GeoCalcs.Deg2Rad(CopyDirection - Heading)));
                    setValue(ref _copyOffsetOrigin, copyOffsetOrigin, nameof(CopyOffsetOrigin));
                }
            }
        }

        /// <summary>Get the lines from this one</summary>
        public IEnumerable<(Point start, Point end)> GetLines()
        {
            var lines = new List<(Point start, Point end)>();
            Vector lineVector = new Vector(0, Length).Rotate(Heading);

            for (int i = 0; i < this.CopyCount; i++)
            {
                Vector copyVector = new Vector(0, this.CopyOffsetOrigin * i).Rotate(CopyDirection);
                Point copyPoint = Origin + copyVector;
                Point copyPoint2 = Origin + lineVector + copyVector;
                lines.Add((copyPoint, copyPoint2));
            }

            return lines;
        }

        /// <summary>Get the preview shapes from this point</summary>
        public IList<MyShape> GetLineShapesForPreview() =>
            GetLines().Select(line => (MyShape)new MyPolyline(new Point[] { line.start, line.end }, System.Windows.Media.Color.FromArgb(128, 0, 0, 255), 0.5) { Tag = "PatternDrains" }).ToList();

        /// <summary>Convert to drainlines that can be used in a lorvalio model.</summary>
        public IEnumerable<DrainLine> ToDrainlines(RasterStoreFast elevationRaster, int existingPatternDrainCount = 0)
        {
            var lines = GetLines();
            int count = 0;
            foreach (var line in lines)
            {
                var p1 = line.start;
                var p2 = line.end;
                count++;

                Point start, end;
                try
                {
                    var start1Point = elevationRaster.UTM2GridPoint_Obsolete(p1);
                    var start2Point = elevationRaster.UTM2GridPoint_Obsolete(p2);
                    try
                    {
                        var startInGridPoint = GridHelpers.FindNonNullPointOnLine(elevationRaster.Grid, elevationRaster.NullValue, start2Point, start1Point);
                        var endInGridPoint = GridHelpers.FindNonNullPointOnLine(elevationRaster.Grid, elevationRaster.NullValue, start1Point, start2Point);
                        start = elevationRaster.GridPoint2UTM(startInGridPoint);
                        end = elevationRaster.GridPoint2UTM(endInGridPoint);
                    }
                    catch (InvalidOperationException)
                    {
                        continue;
                    }
                }
                catch (InvalidOperationException)
                {
                    continue;
                }


                DrainLine drainLine = new DrainLine()
                {
                    RealPoints = new List<XYZPoint>() { new XYZPoint(start, elevationRaster.GetRasterValue(start).Value), new XYZPoint(end, elevationRaster.GetRasterValue(end).Value) },
                    IsPatternDrain = true,
                    Name = Translation._("Pattern Drain") + " " + (count + existingPatternDrainCount)
                };
                yield return drainLine;
            }
        }

        /// <summary>Returns a representation of the line.</summary>
        public string ToStringForActivityLog()
        {
            return Translation._("Heading:") + " " + Heading + "°" + Environment.NewLine
                + Translation._("Length:") + " " + Length.FormatAsChosenLengthUnits("F2") + Environment.NewLine
                + Translation._("Number of copies:") + " " + CopyCount + Environment.NewLine
                + Translation._("Copy direction:") + " " + CopyDirection + "°" + Environment.NewLine
                + Translation._("Offset:") + " " + CopyOffsetOrigin.FormatAsChosenLengthUnits("F2");
        }

        /// <summary>Updation of user line given an origin, heading and length</summary>
        public void UpdateUserLine(Point origin, double heading, double length)
        {
            Origin = origin;
            Heading = AngleCalcs.NormalizeAngle0To360(heading);
            Length = length;
        }
    }
}
