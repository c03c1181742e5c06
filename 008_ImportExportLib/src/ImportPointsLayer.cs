/*
 * Holds imported polylines of XYZ points as one layer with a type, a colour and a vertical error
 * setting. Lines are stored raw. When the type is the simplified elevation survey, Points hands
 * out a simplified copy, computed on first use and cached until the raw lines are replaced.
 * Changes raise property notifications, the 2D extent is cached from the raw lines, and each line
 * can be exported as a linework path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using CommonLib;

using CommonLib.HelperCode;
using MapLib;
using NGettext.Wpf;

namespace ImportExportLib
{
    public class ImportPointsLayer : ImportLayer, IExportToLinework
    {
        private class ImportPointsTypeTranslation
        {
            /// <summary>
            /// These calls only mark the type descriptions as translatable text; nothing here
            /// translates them.
            /// </summary>
            private ImportPointsTypeTranslation()
            {
                Translation.Noop("Marker");
                Translation.Noop("Linework");
                Translation.Noop("Drain");
                Translation.Noop("Boundary");
                Translation.Noop("Elevation Survey (Raw)");
                Translation.Noop("Elevation Survey (Simplified)");
            }
        }

        private ImportPointsType _LineType;

        private Color _LineColor = Colors.Black;

        private double _MaxVerticalError;

        private Rect _extent;

        private IList<IList<XYZPoint>> _pointsSimplified;

        private IList<IList<XYZPoint>> _rawPoints = new List<IList<XYZPoint>>();

        public ImportPointsLayer()
        {
        }

        public ImportPointsLayer(ImportPointsType layerType, IEnumerable<XYZPoint> line,
            string name = null) : base(name ?? layerType.Description())
        {
            LineType = layerType;
            _rawPoints = new List<IList<XYZPoint>>
            {
                line.OrEmptyIfNull().ToList()
            };
        }

        /// <summary>
        /// Null lines are skipped, and every other line is copied into its own list.
        /// </summary>
        public ImportPointsLayer(ImportPointsType layerType,
            IEnumerable<IEnumerable<XYZPoint>> lines, string name = null) : base(name ?? layerType.Description())
        {
            LineType = layerType;
            _rawPoints = new List<IList<XYZPoint>>();
            foreach (var l in lines.OrEmptyIfNull()
                         .Where(L => L != null))
            {
                _rawPoints.Add(l.ToList());
            }
        }

        public virtual IList<IList<XYZPoint>> Points
        {
            get
            {
                // Readers see the simplified lines only for the simplified survey type. The setter
                // always replaces the raw lines and drops the cached simplification.
                if (LineType == ImportPointsType.ElevationSurvey_Simplified)
                    return PointsSimplified;
                return _rawPoints;
            }
            set
            {
                _rawPoints = value;
                _pointsSimplified = null;
            }
        }

        /// <summary>
        /// Counts points across all lines of whichever list Points returns; for example, lines of 3
        /// and 4 points give 7.
        /// </summary>
        public int TotalPointsCount => Points?.SelectMany(p => p)?.Count() ?? 0;

        public bool HasAnyZ =>
            Points.Any(pts => pts != null && pts.Any(P => P?.HasZ ?? false));

        internal virtual IList<IList<XYZPoint>> PointsSimplified
        {
            // Built from the raw lines on first read, then reused until Points is set.
            get { return _pointsSimplified ?? (_pointsSimplified = RasterMorphs.SimplifySurvey(_rawPoints, 500000)); }
        }

        public ImportPointsType LineType
        {
            get { return _LineType; }
            set
            {
                ImportPointsLayer ipl = this;
                if (_LineType == value)
                    return;
                _LineType = value;
                // Points, TotalPointsCount and HasAnyZ depend on the type, so bindings are told to
                // refresh them too.
                ipl.OnPropertyChanged(nameof(Points));
                ipl.OnPropertyChanged(nameof(TotalPointsCount));
                ipl.OnPropertyChanged(nameof(HasAnyZ));
                ipl.OnPropertyChanged(nameof(LineType));
            }
        }

        public Color Color
        {
            get { return _LineColor; }
            set
            {
                ImportPointsLayer ipl = this;
                if (Color.Equals(_LineColor, value))
                    return;
                _LineColor = value;
                ipl.OnPropertyChanged(nameof(Color));
            }
        }

        public double MaxVerticalError
        {
            get { return _MaxVerticalError; }
            set
            {
                ImportPointsLayer ipl = this;
                if (_MaxVerticalError == value)
                    return;
                _MaxVerticalError = value;
                ipl.OnPropertyChanged(nameof(MaxVerticalError));
            }
        }

        public override Rect Extent
        {
            get
            {
                // The extent is taken from the raw lines, never the simplified ones, and is kept
                // once computed. Starting from Rect.Empty lets Union grow it line by line. With no
                // lines, Rect.Empty is returned without being stored.
                if (_extent != default(Rect))
                    return _extent;
                if (_rawPoints?.Any() ?? false)
                {
                    _extent = Rect.Empty;
                    foreach (var P in _rawPoints)
                    {
                        _extent.Union(P.GetExtent2D());
                    }

                    return _extent;
                }

                return Rect.Empty;
            }
        }

        public IEnumerable<LineworkPath> ExportAsLinework()
        {
            // Each line of Points becomes one path tagged with this layer. The query is lazy, and
            // Cast requires every point to be an XYZPoint<double>.
            return Points.Select(p => new LineworkPath
            {
                Path = p.Cast<XYZPoint<double>>().ToList(),
                Label = Name,
                LineColor = Color,
                Tag = this
            });
        }
    }
}
