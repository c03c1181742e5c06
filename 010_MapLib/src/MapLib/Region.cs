/*
 * A named map region that holds a source elevation raster and an output raster, caches values
 * derived from them, and raises change notifications so bound views update. The source raster can
 * be set directly or through its serializable grid form used for XML; setting either keeps the
 * other in step and clears the cached outline, serialized copy and over-depth count. The
 * output-minus-source difference is built on demand, coloured with a zero-balanced scheme, and
 * used to count cells cut deeper than MaxCutDepth. int.MaxValue marks that count as not yet
 * computed, so every setter that affects it resets the field to that value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using CommonLib.HelperCode;

namespace MapLib
{
    public class Region : INotifyPropertyChanged, IComparable
    {
        private string _name;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the caller's name, or an explicit first name, and then once
        /// for each extra name, so one setter can also refresh dependent computed properties.
        /// </summary>
        private void onPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propName = null, params string[] propNames)
        {
            foreach (var s in new[] { propName }.Concat(propNames))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(s));
            }
        }

        public string Name { get => _name; set { if (_name == value) { return; } _name = value; onPropertyChanged(); } }

        private RasterStoreFast _sourceRaster;
        private SerializableGridLayer _serializableSourceRaster;

        [XmlIgnore]
        public RasterStoreFast SourceRaster
        {
            get => _sourceRaster;
            // Replacing the raster invalidates everything derived from it: the outline is rebuilt
            // lazily, the serializable snapshot is rebuilt on its next read, and the over-depth
            // count goes back to its not-computed marker.
            set
            {
                if (_sourceRaster == value) { return; }
                _sourceRaster = value;
                _outline = null;
                _serializableSourceRaster = null;
                _pixelsGreaterThanMaxCutDepth = int.MaxValue;
                onPropertyChanged(nameof(SourceRaster), nameof(SerializableSourceRaster), nameof(Outline), nameof(PixelsGreaterThanMaxCutDepth));
            }
        }

        public SerializableGridLayer SerializableSourceRaster
        {
            // Builds an encoded grid snapshot from the live raster only when it is read, such as
            // by the XML serializer; it stays null while there is no source raster.
            get
            {
                if (_serializableSourceRaster == null && _sourceRaster != null)
                { _serializableSourceRaster = new SerializableGridLayer { UtmNS = _sourceRaster.UTMNS, UtmZone = _sourceRaster.UTMZone, NullValue = _sourceRaster.NullValue, PixelSize = _sourceRaster.CellWidth, Origin = new Point(_sourceRaster.Envelope.X, _sourceRaster.Envelope.Y), Grid = _sourceRaster.GetGrid(), GridStringFormat = SerializableGridLayer.GridStringFormats.Encoded }; }
                return _serializableSourceRaster;
            }
            set
            {
                if (_serializableSourceRaster == value) { return; }
                _serializableSourceRaster = value;
                // Assigning SourceRaster clears _serializableSourceRaster again, so the next read
                // rebuilds the snapshot from the new raster rather than returning the assigned
                // object.
                if (_serializableSourceRaster != null) { SourceRaster = _serializableSourceRaster.ToRasterStore("Serialized Grid", SurfaceLayerTypesV2.Empty); }
                else { SourceRaster = null; }
            }
        }

        private RasterStoreFast _outputRaster;
        [XmlIgnore]
        public RasterStoreFast OutputRaster { get => _outputRaster; set { if (_outputRaster == value) { return; } _outputRaster = value; _pixelsGreaterThanMaxCutDepth = int.MaxValue; onPropertyChanged(nameof(OutputRaster), nameof(PixelsGreaterThanMaxCutDepth)); } }

        /// <summary>
        /// Both rasters must be set, because the difference map reads grids from each;
        /// PixelsGreaterThanMaxCutDepth checks this before calling.
        /// </summary>
        public RasterStore DifferenceRaster(LorvaLioCutFillColorSchemes cutFillColorScheme = LorvaLioCutFillColorSchemes.DefaultColors)
        {
            return createDifferenceMap(OutputRaster, SourceRaster, cutFillColorScheme);
        }

        private List<Point> _outline;
        [XmlIgnore]
        public List<Point> Outline
        {
            get
            {
                // The outline is the convex hull of the source raster's non-null cells, cached
                // until the source raster changes.
                if (_outline == null)
                {
                    if (_sourceRaster == null) { return null; }
                    var g = _sourceRaster.GetGrid();
                    _outline = GridHelpers.GetGridNonNullConvexHull(g, _sourceRaster.Envelope, _sourceRaster.NullValue);
                    // Appending the first point closes the ring, so a hull of four corners becomes
                    // five points with the last equal to the first.
                    _outline.Add(_outline[0]);
                }
                return _outline;
            }
        }

        private PlaneOfBestFitParameters _bestFitParameters = new PlaneOfBestFitParameters();

        public PlaneOfBestFitParameters BestFitParameters { get => _bestFitParameters; set { if (_bestFitParameters == value) { return; } _bestFitParameters = value; onPropertyChanged(); } }

        private ConstrainedSlopeVariables _slopeVariables = new ConstrainedSlopeVariables();

        public ConstrainedSlopeVariables SlopeVariables { get => _slopeVariables; set { if (_slopeVariables == value) { return; } _slopeVariables = value; onPropertyChanged(); } }

        private double? _outputCutFillRatio;

        /// <summary>
        /// Excluded from XML, unlike CutFillRatio, so it must be recomputed after loading.
        /// </summary>
        [XmlIgnore]
        public double? OutputCutFillRatio
        {
            get => _outputCutFillRatio;
            set
            {
                if (_outputCutFillRatio == value) { return; }
                _outputCutFillRatio = value; onPropertyChanged();
            }
        }

        private double _cutFillRatio = 1.0;
        public double CutFillRatio
        {
            get => _cutFillRatio;
            set
            {
                if (_cutFillRatio == value) { return; }
                _cutFillRatio = value; onPropertyChanged();
            }
        }

        private double _maxCutDepth = 1.0;
        public double MaxCutDepth
        {
            get => _maxCutDepth;
            set
            {
                if (_maxCutDepth == value) { return; }
                _maxCutDepth = value;
                // A new threshold changes which cells count, so the cached count is reset.
                _pixelsGreaterThanMaxCutDepth = int.MaxValue;
                onPropertyChanged(nameof(MaxCutDepth), nameof(PixelsGreaterThanMaxCutDepth));
            }
        }

        private double _importVolume = 0;
        public double ImportVolume
        {
            get => _importVolume;
            set
            {
                if (_importVolume == value) { return; }
                _importVolume = value; onPropertyChanged();
            }
        }

        private string _earthWorksStats = string.Empty;
        public string EarthWorksStats { get => _earthWorksStats; set { if (_earthWorksStats == value) { return; } _earthWorksStats = value; onPropertyChanged(); } }

        private string _bestFitStats = string.Empty;
        public string BestFitStats { get => _bestFitStats; set { if (_bestFitStats == value) { return; } _bestFitStats = value; onPropertyChanged(); } }

        private string _multiFitStats = string.Empty;
        public string MultiFitStats { get => _multiFitStats; set { if (_multiFitStats == value) { return; } _multiFitStats = value; onPropertyChanged(); } }

        private int _pixelsGreaterThanMaxCutDepth = int.MaxValue;

        [XmlIgnore]
        public int PixelsGreaterThanMaxCutDepth
        {
            get
            {
                if (_pixelsGreaterThanMaxCutDepth == int.MaxValue)
                {
                    // Returns 0 without caching while either raster is missing, so the count is
                    // computed once both are assigned.
                    if (OutputRaster == null || SourceRaster == null) { return 0; }
                    _pixelsGreaterThanMaxCutDepth =
                        countPixelsGreaterThanMaxCutDepth(DifferenceRaster(), MaxCutDepth);
                }
                return _pixelsGreaterThanMaxCutDepth;
            }
        }

        public override string ToString() { return Name; }

        /// <summary>
        /// Regions sort by Name; any other object type throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is Region region)
            {
                return Name.CompareTo(region.Name);
            }
            else
                throw new ArgumentException("Object is not a Region.", nameof(obj));
        }

        #region Private Functions

        /// <summary>
        /// The clone of rasterStore1 supplies the result's georeferencing, and rasterStore2 is read
        /// only over rasterStore1's envelope so cells line up. A cell that is null in either input
        /// becomes the clone's null value; otherwise it is output minus source, so 102.5 over 103.0
        /// gives -0.5, a cut of 0.5.
        /// </summary>
        private static RasterStore createDifferenceMap(RasterStoreFast rasterStore1, RasterStoreFast rasterStore2, LorvaLioCutFillColorSchemes cutFillColorScheme = LorvaLioCutFillColorSchemes.DefaultColors)
        {
            var diffRaster = rasterStore1.Clone();
            var r1Grid = rasterStore1.GetGrid();
            var r2Grid = rasterStore2.GetGridSubset(rasterStore1.Envelope);
            var diff = new double[r1Grid.GetLength(0), r2Grid.GetLength(1)];
            var xMax = r1Grid.GetLength(0);
            var yMax = r1Grid.GetLength(1);
            var nV = diffRaster.NullValue;
            for (var i = 0; i < xMax; i++)
            {
                for (var j = 0; j < yMax; j++)
                {
                    if (r1Grid[i, j] == nV || r2Grid[i, j] == rasterStore2.NullValue)
                    {
                        diff[i, j] = nV;
                    }
                    else
                    {
                        diff[i, j] = r1Grid[i, j] - r2Grid[i, j];
                    }
                }
            }
            diffRaster.Grid = diff;
            var ds = diffRaster.ZStatistics;
            // The largest absolute difference sets a colour range symmetric about zero; a minimum
            // of -3 and a maximum of 2 give 3, so the ramp spans -3 to +3.
            var maxRange = Math.Abs(ds.Maximum);
            maxRange = Math.Max(maxRange, Math.Abs(ds.Minimum));
            switch (cutFillColorScheme)
            {
                case LorvaLioCutFillColorSchemes.DefaultColors:
                    diffRaster.ColorTableList = ColorTablesLib.CreateZeroBalancedColorTableListMagentaToGreen(maxRange);
                    break;
                case LorvaLioCutFillColorSchemes.Trimble3StandardDevitationColors:
                    diffRaster.ColorTableList = ColorTablesLib.CreateZeroBalancedColorTableListTrimbleCutFill3StdDev(ds);
                    break;
                case LorvaLioCutFillColorSchemes.Trimble2StandardDevitationColors:
                    diffRaster.ColorTableList = ColorTablesLib.CreateZeroBalancedColorTableListTrimbleCutFill2StdDev(ds);
                    break;
                case LorvaLioCutFillColorSchemes.Trimble1StandardDevitationColors:
                    diffRaster.ColorTableList = ColorTablesLib.CreateZeroBalancedColorTableListTrimbleCutFill1StdDev(ds);
                    break;
                // Any value not listed falls back to the same magenta-to-green scheme as
                // DefaultColors.
                default:
                    diffRaster.ColorTableList = ColorTablesLib.CreateZeroBalancedColorTableListMagentaToGreen(maxRange);
                    break;
            }
            diffRaster.ContinuousColorTable = new ContinuousColorTables(diffRaster);
            return diffRaster;
        }

        /// <summary>
        /// Counts non-null cells whose negated value exceeds maxCutDepth, meaning cuts deeper than
        /// the limit. With a limit of 1.0, a cell of -1.2 counts and -1.0 does not, because the
        /// comparison is strict. A NaN limit gives 0.
        /// </summary>
        private static int countPixelsGreaterThanMaxCutDepth<T>(T cutFillRaster, double maxCutDepth) where T : RasterStore, new()
        {
            var retVal = 0;
            if (!double.IsNaN(maxCutDepth))
            {
                var grid = cutFillRaster.GetGrid();
                var xMax = cutFillRaster.ColumnCount;
                var yMax = cutFillRaster.RowCount;
                var nV = cutFillRaster.NullValue;
                for (var i = 0; i < xMax; i++)
                {
                    for (var j = 0; j < yMax; j++)
                    {
                        if (grid[i, j] != nV && -1 * grid[i, j] > maxCutDepth) { retVal++; }
                    }
                }
            }
            return retVal;
        }

        #endregion Private Functions

        /// <summary>
        /// Unlike the setters above, these four raise PropertyChanged even when the value is
        /// unchanged.
        /// </summary>
        public Point PointA { get => _pointA; set { _pointA = value; onPropertyChanged(); } }

        public Point PointB { get => _pointB; set { _pointB = value; onPropertyChanged(); } }

        public int SplitStep { get => _splitStep; set { _splitStep = value; onPropertyChanged(); } }

        public Point SplitSourceCenter { get => _splitSourceCenter; set { _splitSourceCenter = value; onPropertyChanged(); } }

        #region Variable Dump

        private Point _pointA;
        private Point _pointB;
        private int _splitStep = 0;
        private Point _splitSourceCenter  = new Point(0,0);
        #endregion Variable Dump
    }
}
