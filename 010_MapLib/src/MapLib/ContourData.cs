/*
 * Models contour lines with their labels, the settings they were made with, and a collection that
 * measures their worst vertical error against a raster. The collection also exports them as CSV
 * and converts them to and from the parallel-list ContoursInfo form. Copies go through Clone,
 * which duplicates point lists and labels, so a copy can be edited without changing the source.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace MapLib
{
    public class ContourLabel : ICloneable
    {
        public double Elevation { get; set; }
        public Point LabelPoint { get; set; }
        public double LabelAngle { get; set; }
        public string LabelText { get; set; }

        /// <summary>
        /// Point is a struct, so the clone shares nothing mutable with the original.
        /// </summary>
        public object Clone()
        {
            var newlabel = new ContourLabel
            {
                Elevation = this.Elevation,
                LabelPoint = new Point(LabelPoint.X, LabelPoint.Y),
                LabelAngle = this.LabelAngle,
                LabelText = this.LabelText,
            };
            return newlabel;
        }

        public override string ToString()
        {
            return LabelText + " @elevation: " + Elevation.FormatAsChosenLengthUnits("N2");
        }
    }

    /// <summary>The settings contours are made with (the contour creation model).</summary>
    public interface IContourCreationSettings
    {
        double StartElevation { get; }
        double VerticalInterval { get; }
        double SmoothStrength { get; }
        double MinContourSize { get; }
        bool ReverseNumbering { get; }
    }

    public class ContourData : ICloneable, IExportToLinework
    {
        public static Color ContourLineColour { get; } = Colors.LightSteelBlue;
        /// <summary>
        /// NaN marks an elevation or setting that has not been set yet. The settings values are
        /// filled by the copy constructor or by Clone.
        /// </summary>
        public double Elevation { get; set; } = double.NaN;
        public double StartElevation { get; set; } = double.NaN;
        public double VerticalInterval { get; set; } = double.NaN;
        public double SmoothStrength { get; set; } = double.NaN;
        public double MinContourSize { get; set; } = double.NaN;

        public List<Point> Line { get; set; }
        public ContourLabel Label { get; set; }
        public bool ReverseNumbering { get; set; }

        public int? RegionId { get; set; }

        public ContourData()
        { }

        /// <summary>A copy of <paramref name="source"/>; with <paramref name="settings"/>, it takes the settings the contours were made with.</summary>
        public ContourData(ContourData source, IContourCreationSettings settings = null)
        {
            // Cloning first gives this instance its own Line and Label. The source must not be
            // null, because Clone is called on it directly.
            var copy = (ContourData)source.Clone();
            Elevation = copy.Elevation;
            Line = copy.Line;
            Label = copy.Label;
            RegionId = copy.RegionId;
            // Each setting comes from settings when it is supplied, and otherwise from the copied
            // source.
            StartElevation = settings?.StartElevation ?? copy.StartElevation;
            VerticalInterval = settings?.VerticalInterval ?? copy.VerticalInterval;
            SmoothStrength = settings?.SmoothStrength ?? copy.SmoothStrength;
            MinContourSize = settings?.MinContourSize ?? copy.MinContourSize;
            ReverseNumbering = settings?.ReverseNumbering ?? copy.ReverseNumbering;
        }

        public object Clone()
        {
            var newContour = new ContourData
            {
                Elevation = this.Elevation,
                Line = this.Line?.Select(v =>
                {
                    var pp = new Point(v.X, v.Y);
                    return pp;
                })?.ToList()
            };
            newContour.Label = (ContourLabel)this.Label?.Clone();
            newContour.StartElevation = StartElevation;
            newContour.VerticalInterval = VerticalInterval;
            newContour.SmoothStrength = SmoothStrength;
            newContour.MinContourSize = MinContourSize;
            newContour.ReverseNumbering = ReverseNumbering;
            newContour.RegionId = RegionId;
            return newContour;
        }

        /// <summary>
        /// Returns true only when both the width and the height of the line's extent are below the
        /// limit. With a 3 by 8 extent and a limit of 5, the result is false. Line must be set.
        /// </summary>
        public bool IsSmallerThan(double minContourSize)
        {
            var extent = Line.GetExtent();
            return extent.Width < minContourSize && extent.Height < minContourSize;
        }

        /// <summary>
        /// Finds the largest absolute difference between Elevation and the raster value under each
        /// line point. Points with no double value, the raster null value, or an infinite
        /// difference are skipped. At elevation 100 with raster values 99.5 and 101.2, the result
        /// is 1.2. The result is 0 if no point hits valid data, and NaN if the line is empty.
        /// </summary>
        internal double MeasureError(RasterStoreFast raster)
        {
            if(Line == null || !Line.Any())
            {
                return double.NaN;
            }

            double localerror = 0.0;
            foreach (var p in Line)
            {
                if (RasterMorphs.GetRasterValue(raster, p) is double vv && vv != raster.NullValue)
                {
                    var ec = Math.Abs(vv - Elevation);
                    if (ec > localerror && !double.IsInfinity(ec))
                    {
                        localerror = ec;
                    }
                }
            }

            return localerror;
        }

        public IEnumerable<LineworkPath> ExportAsLinework()
        {
            // With no label, the path is named "Contour: " alone.
            yield return new LineworkPath(Line, "Contour: " + Label?.LabelText) { LineColor = ContourLineColour };
        }
    }

    public class ContourCollection : CommonLib.HelperCode.NotifyPropertyChanged, ICloneable
    {
        private List<ContourData> _contours;
        public List<ContourData> Contours { get => _contours; set => setValue(ref _contours, value); }

        private double _verticalErrorBase = double.NaN;
        public double VerticalErrorBase
        {
            get => _verticalErrorBase;
            // Values are stored rounded to two decimals. ExtraVerticalError is passed to setValue
            // because it is derived from this value.
            set => setValue(ref _verticalErrorBase, Math.Round(value, 2), nameof(ExtraVerticalError));
        }

        private double _verticalError = double.NaN;
        public double VerticalError
        {
            get => _verticalError;
            set => setValue(ref _verticalError, Math.Round(value, 2), nameof(ExtraVerticalError));
        }

        /// <summary>
        /// The result is the error above the base, floored at 0: a VerticalError of 0.35 over a
        /// base of 0.20 gives 0.15. It stays NaN while either value is NaN.
        /// </summary>
        public double ExtraVerticalError => Math.Max(0,VerticalError - VerticalErrorBase);

        public ContourCollection()
        { }

        public ContourCollection(IEnumerable<ContourData> contours)
            : this()
        {
            Contours = contours?.ToList();
        }

        /// <summary>
        /// If lines is null or empty, Contours stays null. Missing elevations are padded with NaN
        /// and missing labels with null, so lines decides how many contours are created.
        /// </summary>
        public ContourCollection(List<double> elevations, List<Point[]> lines, List<ContourLabel> labels)
            : this()
        {
            if (lines is null || !lines.Any())
                return;

            Contours = new List<ContourData>();
            for (int i = 0; i < lines.Count; i++)
            {
                Contours.Add(new ContourData
                {
                    Elevation = elevations!=null && i<elevations.Count ? elevations[i] : double.NaN,
                    Line = lines[i].ToList(),
                    Label = labels!=null && i<labels.Count? labels[i]:null,
                    RegionId = null
                });
            }
        }

        /// <summary>
        /// Returns null when there are no contours. StartElevation and VerticalInterval are
        /// overwritten for every contour, so the last contour's values win. Every contour needs a
        /// non-null Line.
        /// </summary>
        public ContoursInfo GetContoursInfo()
        {
            if (Contours == null || !Contours.Any())
                return null;

            var info = new ContoursInfo
            {
                Elevations = new List<double>(),
                Labels = new List<ContourLabel>(),
                Lines = new List<Point[]>()
            };
            Contours.ForEach(contour =>
            {
                info.Elevations.Add(contour.Elevation);
                info.Labels.Add(contour.Label);
                info.Lines.Add(contour.Line.ToArray());
                info.StartElevation = contour.StartElevation;
                info.VerticalInterval = contour.VerticalInterval;
            });
            return info;
        }

        public object Clone()
        {
            // The setters round the copied error values again, which leaves values that are
            // already rounded unchanged.
            var newone = new ContourCollection
            {
                Contours = Contours?.Select(v => (ContourData)v.Clone()).ToList(),
                VerticalErrorBase = this.VerticalErrorBase,
                VerticalError = this.VerticalError,
            };
            return newone;
        }

        /// <summary>
        /// Writes one "x,y,elevation" row per point, using invariant culture so the decimal
        /// separator is always a point. Contours are separated by a blank line. Contours must not
        /// be null.
        /// </summary>
        public string ToCSV(bool exportLatLon, int utmZone, string utmNs)
        {
            var strbld = new StringBuilder();
            // utmZone 33 with utmNs "N" gives the zone string "33N".
            string zone = $"{utmZone}{utmNs}";
            double lat = 0.0;
            double lon = 0.0;
            for (int i1 = 0; i1 < Contours.Count; i1++)
            {
                if (i1 > 0)
                {
                    strbld.AppendLine();
                    strbld.AppendLine();
                }

                var contour = Contours[i1];
                var contourPoints = contour.Line;
                var elevation = contour.Elevation;
                for (int i = 0; i < contourPoints.Count; i++)
                {
                    if (i > 0) strbld.AppendLine();
                    var p = contourPoints[i];
                    if (exportLatLon)
                    {
                        // p is a copy of the struct, so writing longitude into X and latitude into
                        // Y changes only the output, not the stored line.
                        CoordsConvert.IUTM2LatLon(p.Y, p.X, zone, ref lat, ref lon);
                        p.X = lon;
                        p.Y = lat;
                    }

                    strbld.Append(FormattableString.Invariant($"{p.X},{p.Y},{elevation}"));
                }
            }
            return strbld.ToString();
        }

        public double MeasureError(RasterStoreFast raster)
        {
            // Keeps the largest per-contour error and ignores NaN results. If the first value is
            // NaN, the next number replaces it. Per-contour errors of NaN, 0.4 and 1.1 give 1.1.
            // The result is NaN when there are no contours or none gives a number.
            double totalerror = double.NaN;
            foreach (var contour in Contours ?? new List<ContourData>())
            {
                var locval = contour.MeasureError(raster);
                if(double.IsNaN(totalerror))
                {
                    totalerror = locval;
                }
                else if(!double.IsNaN(locval))
                {
                    totalerror = Math.Max(locval, totalerror);
                }
            }
            return totalerror;
        }
    }

    /// <summary>
    /// Clone expects all three lists to be set. Labels may hold null entries, which stay null in
    /// the copy.
    /// </summary>
    [Obsolete("Only for Cutter V1 support")]
    public class ContoursInfo : ICloneable
    {
        public List<double> Elevations { get; set; }
        public List<Point[]> Lines { get; set; }
        public List<ContourLabel> Labels { get; set; }
        public double StartElevation { get; set; }
        public double VerticalInterval { get; set; }

        public ContoursInfo() { }

        public ContoursInfo(List<double> elevations, List<Point[]> lines, List<ContourLabel> labels)
        {
            Elevations = elevations;
            Lines = lines;
            Labels = labels;
        }

        public object Clone()
        {
            return new ContoursInfo
            {
                Elevations = this.Elevations.ToList(),
                Lines = this.Lines.Select(v => (Point[])v.Clone()).ToList(),
                Labels = this.Labels.Select(v => (ContourLabel)v?.Clone()).ToList(),
                StartElevation = this.StartElevation,
                VerticalInterval = this.VerticalInterval,
            };
        }
    }
}
