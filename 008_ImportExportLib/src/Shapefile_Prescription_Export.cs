/*
 * Turns one surface raster into a prescription shapefile of zone polygons. Export checks its
 * inputs, maps each cell into the elevation ranges held in Zones, and can merge small zones. It
 * then traces zone outlines, moves them from grid to map coordinates and simplifies them.
 * saveToShapefile writes one feature per polygon, with attributes taken from the matching
 * ZoneInfo, and saves it in WGS84 when the feature set can be reprojected. Zones are usually built
 * by CreateZones from breaks that FindClassBreaks returns. The constructor restores cached values,
 * and only a successful export caches them again.
 */
using CommonLib;
using CommonLib.HelperCode;
using DotSpatial.Data;
using DotSpatial.Topology;
using MapLib;
using NGettext.Wpf;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using static MapLib.GridHelpers;
using Range = MapLib.GridHelpers.Range;

namespace ImportExportLib
{
    public class Shapefile_Prescription_Export : IExportSingleFile, INotifyPropertyChanged, ICacheable
	{
        public static string DefaultFileDialogFilter => $"Shapefiles (*{DefaultExtension})|*{DefaultExtension}";
        public static string DefaultExtension => ".shp";
        public string Extension => DefaultExtension;
        public string FileDialogFilter => DefaultFileDialogFilter;
        public bool SupportsRasters => true;
        public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => IExportHelpers.AllRasterTypes;
        public bool SupportsLinework => false;
        public bool SupportsMarkers => false;
        public bool SupportsGuideLines => false;
        public bool SupportsImages => false;
        public bool SupportsSurvey => false;
        public virtual string Name => Translation._("Shapefile RX (Prescription)");

        public virtual string Description => Translation._("Exports surfaces as prescription files");
        public string RequiredDescription => Translation._("A single surface");

#pragma warning disable S1104 // Fields should not have public accessibility
        /// <summary>
        /// Area threshold handed to ZoneConsolidatorOneShot with the AreaInField cutoff; it is read
        /// only when removeSmallZones is true.
        /// </summary>
        public double minimumZoneSize = 1000;
        public bool removeSmallZones;

        /// <summary>
        /// Restoring from the cache here means ColumnHeading may already hold a value from an
        /// earlier successful export.
        /// </summary>
        public Shapefile_Prescription_Export() { CacheUtil.RestoreFromCache(this); }
#pragma warning restore S1104 // Fields should not have public accessibility

        /// <summary>
        /// Return a string message indicating whether current properties and parameters are valid. Can be used for IsEnabled.
        /// </summary>
        /// <returns>null if valid. Otherwise, a message indicating why export won't work right now</returns>
        public string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages, IEnumerable<PointLabel> pointLabels,
          IEnumerable<LineworkPath> linework, IEnumerable<LineworkPath> guidanceLines,
          IEnumerable<XYZPoint> surveyPoints, int utmZone, string utmNS)
        {
            // The shared sanity check runs first, and any non-empty message from it is returned
            // unchanged.
            string ret = IExportHelpers.IsValidSanityCheck(this, rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone);
            if (!string.IsNullOrEmpty(ret)) return ret;

            if (!CoordsConvert.IsUtmZone(utmZone)) return Translation._("Somehow no UTM zone was set. This is likely a developer error.");
            // Export takes the raster with Single(), which needs exactly one element, so a second
            // surface is refused here.
            if (rastersOrImages.CountIsGreaterOrEqualTo(2)) return Translation._("Only able to export one surface at a time.");
            // A null Zones list gives null from the conditional access, and null == false is
            // false, so only an empty list produces this message.
            if (Zones?.Any() == false) return Translation._("No zones specified.");
            return null;
        }

        #region Checks
        private string warning;

        public string Warning
        {
            get => warning;
            set
            {
                // An ordinal comparison means only a real text change raises PropertyChanged, so
                // bound views are not refreshed for nothing.
                if (string.Equals(warning, value, StringComparison.Ordinal)) return;
                warning = value;
                OnPropertyChanged(nameof(Warning));
            }
        }

        private string error;

        public string Error
        {
            get => error;
            set
            {
                if (string.Equals(error, value, StringComparison.Ordinal)) return;
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }
        #endregion

        #region Properties
        IList<ZoneInfo> zones;
        public IList<ZoneInfo> Zones
        {
            get => zones;
            set
            {
                // Equals compares list references, so assigning a new list raises a change but
                // adding or removing items in the current list does not.
                if (Equals(Zones, value)) return;
                zones = value;
                OnPropertyChanged(nameof(Zones));
            }
        }

        private string columnHeading;
        /// <summary>
        /// The heading becomes the name of the second attribute column and is cut to 10 characters
        /// when the shapefile is written.
        /// </summary>
        [Cache("Elevation", int.MaxValue)]
        public string ColumnHeading
        {
            get => columnHeading;
            set
            {
                if (string.Equals(columnHeading, value, StringComparison.Ordinal)) return;
                columnHeading = value;
                OnPropertyChanged(nameof(ColumnHeading));
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool Export(string outputPath, IEnumerable<RasterStoreFast> rastersOrImages = null,
          IEnumerable<PointLabel> markers = null, IEnumerable<LineworkPath> linework = null,
          IEnumerable<LineworkPath> guidanceLines = null, IEnumerable<XYZPoint> surveyPoints = null,
          int utmZone = 0, string utmNS = null,
ProgressChangedEventHandler progressChanged = null, CancellationToken token = new CancellationToken())
        {
            // When this general validation fails, false is returned without setting Error.
            if (!IExportHelpers.IsValid(this, rastersOrImages, markers, linework,
              guidanceLines, surveyPoints, utmZone, utmNS)) return false;
            using (Tracker tracker = Telemetry.TrackFunction("Shapefile", "Export", token,
              ("Raster count", rastersOrImages?.Count()), ("Linework count", linework?.Count()),
              ("GuidanceLines count", guidanceLines?.Count()),
              ("SurveyPoints count", surveyPoints?.Count())))
            {
                // EndsWith is case-sensitive here, so a path ending in ".SHP" is rejected.
                if (!outputPath.EndsWith(".shp"))
                {
                    Error = Translation._("Shapefile exports must end in .shp");

                    // Assigning false to tracker.Success records the failure for telemetry, and
                    // the same value is returned.
                    return tracker.Success = false;
                }
                if (string.IsNullOrEmpty(ColumnHeading))
                {
                    Error = Translation._("Please enter a column heading");
                    return tracker.Success = false;
                }

                var rasterStore = rastersOrImages.Single();
                // Each zone's MinElev and MaxElev become one Range, in list order, so the
                // quantized classes follow the order of Zones.
                IEnumerable<Range> classes = Zones.Select(c => new Range(c.MinElev, c.MaxElev));
                var theInt = QuantizeGrid(rasterStore.Grid, rasterStore.NullValue, classes);
                // From here on, quantizedStore rather than rasterStore supplies the grid, the
                // coordinates and the UTM zone for each step.
                var quantizedStore = rasterStore.Clone(theInt);
                if (this.removeSmallZones)
                {
                    progressChanged.Report(60, Translation._("Clumping zones"));
                    // Consolidation returns a new store that replaces the quantized one before
                    // vectorizing.
                    quantizedStore = new ZoneConsolidatorOneShot(quantizedStore, ZoneConsolidationCuttofMethods.AreaInField, this.minimumZoneSize).ConsolidateImmediate(progressChanged);
                }
                progressChanged.Report(33, Translation._("Creating zone boundaries"));
                List<Shapes2DHelper.Polygon> zonePolygons = null;
                // Only vectorizing is wrapped in try, so exceptions from the later conversion,
                // simplification or save steps reach the caller.
                try
                {
                    zonePolygons = ZoneVectorizer.Vectorize(quantizedStore);
                    if (zonePolygons == null)
                    {
                        Error = Translation._("Unable to create zone verticies so unable to create shapefile");
                        return tracker.Success = false;
                    }

                }
                catch (Exception ex)
                {
                    tracker.TrackException(ex);
                    Error = Translation._("Error vectorizing zones.") + Environment.NewLine + ex.Message;
                    return false;
                }
                progressChanged.Report(44, Translation._("Converting grid coords"));
                // The vectorizer's polygons are in grid index space and need map coordinates
                // before they are simplified and written.
                zonePolygons = ZoneVectorizer.ConvertGridCoordsToReal(quantizedStore, zonePolygons);
                if (zonePolygons == null)
                {
                    Error = Translation._("Unable to create zone polygons so unable to create shapefile");
                    return tracker.Success = false;
                }
                progressChanged.Report(66, Translation._("Simplifying zone boundaries"));
                zonePolygons = simplifyPolygons(zonePolygons);
                if (zonePolygons == null)
                {
                    Error = Translation._("Unable to simplify zone polygons so unable to create shapefile");
                    return tracker.Success = false;
                }

                // The file is written before the last two progress reports, so "Finished" is
                // reported only after SaveAs returns.
                saveToShapefile(outputPath, zonePolygons, ColumnHeading, Zones, quantizedStore.UTMZone, quantizedStore.UTMNS);
                progressChanged.Report(88, Translation._("Creating Shapefile DB"));
                progressChanged.Report(100, Translation._("Finished"));
                // Values are cached only on this success path, so a failed export leaves the
                // earlier cache in place.
                CacheUtil.CacheValues(this);
                return true;
            }
        }

        /// <summary>
        /// Simplifies the zone polygon boundaries.
        /// </summary>
        /// <param name="zonePolygons"></param>
        /// <returns></returns>
        private static List<Shapes2DHelper.Polygon> simplifyPolygons(List<Shapes2DHelper.Polygon> zonePolygons)
		{
			// The order matters: topology is established on the input polygons first, then the
			// method is chosen, and RemakePolygons builds the returned list.
			var simplifier = new PolygonSimplifier(zonePolygons, 10d);
			simplifier.EstablishTopology();
			simplifier.SimplificationMethod = SimplificationMethods.RamerDouglasPeucker;
			zonePolygons = simplifier.RemakePolygons();
			return zonePolygons;
		}

		/// <summary>
		/// Returns the X and Y coordinates within the raster store's extents.
		/// </summary>
		/// <param name="coords"></param>
		/// <param name="rasterStore"></param>
		/// <returns></returns>
		private static List<System.Windows.Point> convertGridIndicesToRealCoords(List<System.Windows.Point> coords, RasterStore rasterStore)
		{
			// Indices map to cell centres, and row 0 is the top row, so Y falls as the row index
			// grows. With Envelope.X=1000, Envelope.Y=5000, Height=100, and cells 2 wide and 2
			// high, index (3,0) maps to x=1000+1+6=1007 and y=5000+100-1=5099.
			var realCoords = new List<System.Windows.Point>();
			foreach (System.Windows.Point coord in coords)
			{
				var pt = new System.Windows.Point(((rasterStore.Envelope.X + (rasterStore.CellWidth / 2.0)) + (coord.X * rasterStore.CellWidth)), ((rasterStore.Envelope.Y + rasterStore.Envelope.Height - (rasterStore.CellHeight / 2.0)) - (coord.Y * rasterStore.CellHeight)));
				realCoords.Add(pt);
			}
			return realCoords;
		}

		/// <summary>
		/// Builds a polygon feature set in the given UTM zone, attaches zone attributes to each
		/// polygon, then saves it.
		/// </summary>
		private static void saveToShapefile(string filename, IList<Shapes2DHelper.Polygon> polygons, string columnName, IList<ZoneInfo> zones, int utmZone, string utmNS)
		{
			var featureSet = new FeatureSet(FeatureType.Polygon);
			// The columns are added in this order because the rows below are filled by position,
			// from 0 to 4.
			featureSet.DataTable.Columns.Add(new DataColumn("Id", typeof(int)));
			// The name is limited to 10 characters because dBase attribute files, which shapefiles
			// use, cap field names at that length.
			featureSet.DataTable.Columns.Add(new DataColumn(columnName.LimitLength(10), typeof(string)));
			featureSet.DataTable.Columns.Add(new DataColumn("Area", typeof(string)));
			featureSet.DataTable.Columns.Add(new DataColumn("Color", typeof(string)));
            featureSet.DataTable.Columns.Add(new DataColumn("zone_color", typeof(string)));
            featureSet.CoordinateType = global::DotSpatial.Data.CoordinateType.Regular;
            // The projection key is built from its parts; for zone 14 with utmNS "N", it is
            // "WGS1984UTMZone14N".
            featureSet.Projection = global::DotSpatial.Projections.KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection("WGS1984UTMZone" + utmZone.ToString() + utmNS);
			for (int i = 0; i < polygons.Count; i++)
			{
				var extCoords = polygons[i].PolyCoords.Select(p => new Coordinate(p.X, p.Y)).ToList();
				// A shapefile ring must be closed, so the first point is appended when the last
				// point differs from it.
				if (extCoords[0] != extCoords[extCoords.Count - 1]) { extCoords.Add(extCoords[0]); }
				var polyCoords = new global::DotSpatial.Topology.Polygon(extCoords);
				if (polygons[i].InnerRings.Count > 0)
				{
					var linearRings = new List<LinearRing>();
					foreach (Shapes2DHelper.Polygon innerRing in polygons[i].InnerRings)
					{
						// Inner rings are closed the same way and become holes in the outer
						// polygon.
						var linCoords = new LinearRing(innerRing.PolyCoords.Select(p => new Coordinate(p.X, p.Y)));
						if (linCoords.Coordinates[0] != linCoords.Coordinates[linCoords.Count - 1])
						{ linCoords.Coordinates.Add(linCoords[0]); }
						linearRings.Add(linCoords);
					}
					polyCoords.Holes = linearRings.ToArray();
				}
				IFeature feature = featureSet.AddFeature(polyCoords);
                // A polygon matches a zone when MinElev < Value <= MaxElev. A polygon whose value
                // equals the lowest zone's MinElev matches no zone, and its attribute row stays
                // unset.
                var zone = zones.Where(z => (z.MinElev < polygons[i].Value && z.MaxElev >= polygons[i].Value)).FirstOrDefault();

                if (zone != null)
                {
                    feature.DataRow.BeginEdit();
                    // Id is the zone's 1-based position in the list, so every polygon of the same
                    // zone shares one Id.
                    feature.DataRow[0] = zones.IndexOf(zone) + 1;
                    feature.DataRow[1] = zone.Value;
                    feature.DataRow[2] = zone.Area;
                    feature.DataRow[3] = zone.Color.ToString();
                    feature.DataRow[4] = zone.RgbColorString;
                    feature.DataRow.EndEdit();
                }
			}
			if (featureSet != null)
			{
				var wgs84 = global::DotSpatial.Projections.KnownCoordinateSystems.Geographic.World.WGS1984;
				// When reprojection is not possible, the file is saved in the UTM projection set
				// above. SaveAs is called with overwrite set to true.
				if (featureSet.CanReproject) { featureSet.Reproject(wgs84); }
				featureSet.SaveAs(filename, true);
			}
		}

		/// <summary>
		/// One class of the prescription: its elevation range, display label, area, mean value and
		/// colour, with change notification for data binding.
		/// </summary>
		public class ZoneInfo : INotifyPropertyChanged
		{
			private string _value;
			private Color _color;
			private double _area;
			private double _average;
			private double _minElev;
			private double _maxElev;

			public string Value
			{
				get => _value;
				set
				{
					if (string.Equals(_value, value, StringComparison.Ordinal)) return;
					_value = value;
					OnPropertyChanged(nameof(Value));
				}
			}
			public Color Color
			{
				get => _color;
				set
				{
					// HexColorString and RgbColorString are computed from Color, so change events
					// are raised for them too.
					if (Color.Equals(_color, value)) return;
					_color = value;
					OnPropertyChanged(nameof(HexColorString));
					OnPropertyChanged(nameof(RgbColorString));
					OnPropertyChanged(nameof(Color));
				}
			}

			/// <summary>
			/// For R=255, G=128 and B=0, this gives "#FF8000", and RgbColorString gives
			/// "(255,128,0)".
			/// </summary>
			public string HexColorString => "#" + Color.R.ToString("X2") + Color.G.ToString("X2") + Color.B.ToString("X2");

			public string RgbColorString => "(" + Color.R.ToString() + "," + Color.G.ToString() + "," + Color.B.ToString() + ")";

			public ZoneInfo(double mean, double totalArea, double minimum, double maximum)
			{
				// Assigning through the properties sets the backing fields. At construction, no
				// handler is attached yet, so no events reach anyone.
				Average = mean;
				Area = totalArea;
				MinElev = minimum;
				MaxElev = maximum;
			}
			public double Area
			{
				get => _area;
				set
				{
					if (_area == value) return;
					_area = value;
					OnPropertyChanged(nameof(Area));
				}
			}
			public double Average
			{
				get => _average;
				set
				{
					if (_average == value) return;
					_average = value;
					OnPropertyChanged(nameof(Average));
				}
			}
			public double MinElev
			{
				get => _minElev;
				set
				{
					if (_minElev == value) return; _minElev = value;
					OnPropertyChanged(nameof(MinElev));
				}
			}
			public double MaxElev
			{
				get => _maxElev;
				set
				{
					if (_maxElev == value) return;
					_maxElev = value;
					OnPropertyChanged(nameof(MaxElev));
				}
			}

			/// <summary>
			/// Scans every cell to collect the values in this zone, then sets Average, Area and
			/// Color from them. Doing so overwrites whatever the constructor received.
			/// </summary>
			public void calculateAreaAndAverage(RasterStoreFast raster)
			{
				if (raster == null)
				{
					throw new ArgumentNullException(nameof(raster));
				}
				var grid = raster.Grid;
				var goodValues = new List<double>();
				for (int c = 0; c < raster.ColumnCount; c++)
				{
					for (int r = 0; r < raster.RowCount; r++)
					{
						double value = grid[c, r];
						// A cell counts when it is not the null value and lies in (MinElev,
						// MaxElev]. The lower bound is also included when MinElev equals the
						// raster minimum, so the lowest cell is counted. With breaks at 20 and 35,
						// a cell of exactly 20 goes to the first zone and not the second.
						if (value.CompareTo(raster.NullValue) != 0 && (value > this.MinElev || (value == this.MinElev && this.MinElev == raster.ZStatistics.Minimum)) && this.MaxElev >= value)
						{
							goodValues.Add(value);
						}
					}
				}
				// A zone with no cells gets an average of 0 instead of Average() throwing on an
				// empty list.
				Average = goodValues.Any() ? goodValues.Average() : 0;
				// Area is the cell count times the area of one cell; for 250 cells of 4 each, it
				// is 1000.
				Area = raster.CellArea * goodValues.Count;
				// The colour is read from the raster's own colour scale at the zone's mean value.
				Color = RasterBitmapHelpers.GetColorFromRasterStore(raster, Average);
			}
			public event PropertyChangedEventHandler PropertyChanged;

			protected void OnPropertyChanged(string propertyName)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}
		}
        #region Utility methods
        /// <summary>
        /// Builds one zone per interval between breaks. With no breaks, it builds a single zone
        /// spanning the raster minimum to maximum. For min 10, max 50 and breaks [20, 35], it
        /// creates ranges 10–20, 20–35 and 35–50. The breaks are assumed to be ascending and inside
        /// that span.
        /// </summary>
        public static ObservableCollection<ZoneInfo> CreateZones(RasterStoreFast raster, IList<double> zoneBreaks)
        {
            var zoneInfos = new ObservableCollection<ZoneInfo>();
            if (zoneBreaks.Any() == false)
            {
                ZoneInfo zInfo = new ZoneInfo(raster.ZStatistics.Mean, raster.ZStatistics.Count * raster.CellArea, raster.ZStatistics.Minimum, raster.ZStatistics.Maximum);
                zoneInfos.Add(zInfo);
            }
            else
            {
                for (int i = 0; i <= zoneBreaks.Count; i++)
                {
                    ZoneInfo zInfo;
                    if (i < zoneBreaks.Count)
                    {
                        zInfo = new ZoneInfo(0, 0, (i == 0) ? raster.ZStatistics.Minimum : zoneBreaks[i - 1], (i == zoneBreaks.Count) ? raster.ZStatistics.Maximum : zoneBreaks[i]);
                    }
                    else
                    {
                        // The last zone runs from the final break to the raster maximum.
                        zInfo = new ZoneInfo(0, 0, zoneBreaks[i - 1], raster.ZStatistics.Maximum);
                    }
                    zoneInfos.Add(zInfo);
                }
            }

            // Each zone is then measured against the raster, and its label is the rounded result
            // of passing the mean to LengthConverter.MetersTo with 2 decimals.
            foreach (var zInfo in zoneInfos)
            {
                zInfo.calculateAreaAndAverage(raster);
                zInfo.Value = CommonLib.HelperCode.LengthConverter.MetersTo(zInfo.Average, 2);
            }
            return zoneInfos;
        }

        /// <summary>
        /// The class breaks of a method: standard deviations about the mean, equal intervals, or equal areas.
        /// The user's own breaks start from equal intervals. Breaks are rounded to <paramref name="decimals"/>
        /// places unless it is negative.
        /// </summary>
        public static List<double> FindClassBreaks(RasterStoreFast raster, ClassificationMethods method, double intervalForStdDev,
            int numClassesForEqualInterval, int numClassesForEqualArea, int decimals)
        {
            var stats = raster.ZStatistics;
            var breaks = new List<double>();
            switch (method)
            {
                case ClassificationMethods.StdDev:
                    // The breaks are spaced one step apart and centred on the mean. For mean 100,
                    // standard deviation 10, interval 1, min 80 and max 120, step is 10, and the
                    // breaks are [85, 95, 105, 115]. The mean sits inside the middle class.
                    var step = intervalForStdDev * stats.StandardDeviation;
                    // Insert(0) keeps the downward breaks ascending. The step > 0 test stops both
                    // loops at once when the deviation or interval is zero or negative, so they
                    // cannot run forever.
                    for (var b = stats.Mean - step / 2; step > 0 && b > stats.Minimum; b -= step)
                        breaks.Insert(0, b);
                    for (var b = stats.Mean + step / 2; step > 0 && b < stats.Maximum; b += step)
                        breaks.Add(b);
                    break;
                case ClassificationMethods.EqualArea:
                    breaks = FindClassBreaksEqualArea(raster, numClassesForEqualArea);
                    break;
                default:
                    // For min 0, max 100 and 4 classes, the breaks are 25, 50 and 75. A class
                    // count of 1 or less gives no breaks.
                    for (int i = 1; i < numClassesForEqualInterval; i++)
                        breaks.Add(stats.Minimum + i * (stats.Maximum - stats.Minimum) / numClassesForEqualInterval);
                    break;
            }
            // A negative decimals value skips rounding. Rounding can make two close breaks equal.
            return decimals < 0 ? breaks : breaks.Select(b => Math.Round(b, decimals)).ToList();
        }

        /// <summary>
        /// Returns up to numClassesForEqualArea - 1 breaks, each being the last sorted value of a
        /// group holding about the same number of non-null cells.
        /// </summary>
        public static List<double> FindClassBreaksEqualArea(RasterStoreFast raster, int numClassesForEqualArea)
        {
            var classBreaks = new List<double>();
            var goodValues = new List<double>();
            // Identify break values for a discretization that would place an equal number of raster grid cells 
            // into each class
            // Get the number and identification of non-null rasters
            var grid = raster.Grid;
            var nullValue = raster.NullValue;
            for (int c = 0; c < raster.ColumnCount; c++)
            {
                for (int r = 0; r < raster.RowCount; r++)
                {
                    double value = grid[c, r];
                    if (value.CompareTo(nullValue) != 0)
                    {
                        goodValues.Add(value);
                    }
                }
            }
            //   Sort the grid cell identifiers by measured yield
            goodValues.Sort();
            // Divide the sorted array into equal groups based upon the number of 
            // desired classes.
            double CellsInClass = (double)goodValues.Count / numClassesForEqualArea;
            int CellCount = 0;
            int Class = 1;
            // Calculate the break values upon boundaries between groups; count any
            //   remaining grid cells with the last group
            for (int c = 0; c < goodValues.Count; c++)
            {
                CellCount = CellCount + 1;
                // For 10 values and 3 classes, CellsInClass is 3.33. At c=3 the count is 4, so the
                // 3rd sorted value becomes a break. At c=6 the count is 7, so the 6th does, and
                // Class reaches 3 and the loop ends. Repeated values can yield equal breaks.
                if (c > 0 && CellCount > (CellsInClass * Class))
                {
                    classBreaks.Add(goodValues[c - 1]);
                    Class = Class + 1;
                    // Stopping here leaves the remaining cells to the last class. With one class,
                    // no break is ever added because the count never exceeds the total.
                    if (Class == numClassesForEqualArea)
                    {
                        break;
                    }
                }
            }
            return classBreaks;
        }

        /// <summary>
        /// Gives each class the colour of one representative value on the raster's continuous
        /// colour table. The resulting discrete table is stored on the same store that was passed
        /// in, and that store is returned.
        /// </summary>
        public static RasterStoreFast ConvertContinuousColorsToDiscreteColors(RasterStoreFast rasterStore, IEnumerable<Range> classes)
        {
            var colorTableList = new List<DiscreteColorTableEntry>();
            foreach (var c in classes)
            {
                double middle;
                // An open lower bound takes the midpoint between the raster minimum and c.Max, or
                // c.Max itself when that is below the minimum. For minimum 10 and class (-∞, 20),
                // the middle is 15.
                if (double.IsNegativeInfinity(c.Min))
                {
                    if (c.Max < rasterStore.ZStatistics.Minimum)
                    {
                        middle = c.Max;
                    }
                    else { middle = (rasterStore.ZStatistics.Minimum + c.Max) / 2d; }
                }
                else if (double.IsPositiveInfinity(c.Max))
                {
                    if (c.Min > rasterStore.ZStatistics.Maximum)
                    {
                        middle = c.Min;
                    }
                    else{ middle = (c.Min + rasterStore.ZStatistics.Maximum) / 2d; }
                }
                else
                {
                    // For a bounded class, the midpoint is clamped into the raster's value range,
                    // so classes outside the data still get an end colour of the scale.
                    middle = (c.Min + c.Max) / 2d;
                    if (middle < rasterStore.ZStatistics.Minimum) { middle = rasterStore.ZStatistics.Minimum; }
                    else if (middle > rasterStore.ZStatistics.Maximum) { middle = rasterStore.ZStatistics.Maximum; }
                }
                int valueAsRaster = RasterBitmapHelpers.ScaledValue(middle, rasterStore.ZStatistics, rasterStore.RasterDataType);
                // A middle equal to the raster's null value gets white instead of a table colour.
                var color = (middle != rasterStore.NullValue) ? rasterStore.ContinuousColorTable.MatchColor(valueAsRaster) : Colors.White;
                var rgbColor = color;
                colorTableList.Add(new DiscreteColorTableEntry(c.Min, c.Max, rgbColor.R, rgbColor.G, rgbColor.B, 255));
            }
            rasterStore.ColorTableList = colorTableList;

            return rasterStore;
        }
        #endregion   

        /// <summary>
        /// The static constructor passes the classification labels to Translation.Noop, listing
        /// them as translatable strings without translating anything at that point.
        /// </summary>
        internal class EnumDescriptionsTranslatorPrimer
        {
            static EnumDescriptionsTranslatorPrimer()
            {
                Translation.Noop("Standard Deviation");
                Translation.Noop("Equal Interval");
                Translation.Noop("Set Breaks");
                Translation.Noop("Equal Area");
                Translation.Noop("Custom");
            }
        }
    }
}
