/*
 * Models a field region as a bindable object that holds a source raster, an output raster and
 * fitting settings, and turns it into labelled outlines for linework display. Each raster has a
 * serializable twin that is built lazily on first read, and setting either side of a pair replaces
 * the other. Changing a raster clears the cached outlines (and, for the source, the area), so they
 * are recomputed on the next read. Outlines come from the source raster when one is set, otherwise
 * from the output raster, and each gets a label point inside it. ExportAsLinework then samples the
 * output raster at those points for height. The extension class merges the output rasters of many
 * regions and extracts the parts of region borders that lie away from a raster's edge.
 */
using CommonLib;
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;

namespace MapLib
{
	public class PolyRegion : NotifyPropertyChanged, IComparable, IExportToLinework
	{

		public PolyRegion()
		{
		}
		/// <summary>
		/// Semi-transparent white (alpha 100 of 255), shared by all instances and used as the line
		/// colour of every exported region outline.
		/// </summary>
		public static Color RegionColour = Color.FromArgb(100, 255, 255, 255);

		/// <summary>
		/// Not serialized because it is rebuilt from UserFriendlyId on every read.
		/// </summary>
		[XmlIgnore]
		public string Name
		{
			get
			{
				var name = "";
				// int.MinValue + 1 reads as all regions, -1 as the whole field and 0 as deleted;
				// every other value goes to the default branch.
				switch (UserFriendlyId)
				{
					case -2147483647:
						name = "All Regions";
						break;
					case -1:
						name = "Whole Field";
						break;
					case 0:
						name = "Deleted";
						break;
					default:
						// Negative values other than the special ones leave the name empty; for
						// example, 7 gives "Region 7" with the word translated.
						if(UserFriendlyId > 0)
						{
							name = NGettext.Wpf.Translation._("Region") + " " + UserFriendlyId.ToString();
						}
						break;
				}
				return name;
			}
		}

		private int _userFriendlyId;
		public int UserFriendlyId
		{
			get { return _userFriendlyId; }
			set { setValue(ref _userFriendlyId, value); }
		}

		private int _id;
		/// <summary>
		/// Sort key used by CompareTo. A zero value is reported through telemetry but is still
		/// assigned and notified like any other value.
		/// </summary>
		public int Id
		{
			get { return _id; }
			set
			{
				if(value == 0)
				{
					// Region ID 0 not a valid ID
					Telemetry.Warn("Invalid region ID (0)");
				}
				setValue(ref _id, value);
			}
		}

		private bool _isDeleted;
		public bool IsDeleted
		{
			get { return _isDeleted; }
			set { setValue(ref _isDeleted, value); }
		}

		private RasterStoreFast _sourceRaster;
		[XmlIgnore]
		public RasterStoreFast SourceRaster
		{
			get => _sourceRaster;
			set
			{
				// Returning early on the same reference keeps the caches below from being cleared
				// when nothing changed.
				if (_sourceRaster == value)
					return;
				setValue(ref _sourceRaster, value);

				// Zero makes TotalArea recount from the new raster, and a null outline list makes
				// ClumpsOutlineWithCenter rebuild it on the next read.
				_totalArea = 0d;
				_clumpsOutlineWithCenter = null;
				// Ensure we invalidate the serialized version
				_serializableSourceRaster = null;
				// Raised after the caches are cleared, so listeners that read the dependent
				// properties get rebuilt values.
				onPropertyChanged(nameof(SourceRaster), nameof(SerializableSourceRaster), nameof(ClumpsOutlineWithCenter));
			}
		}
		private SerializableGridLayer _serializableSourceRaster;
		public SerializableGridLayer SerializableSourceRaster
		{
			get
			{
				// Create a serialized version of the SourceRaster if needed
				if (_serializableSourceRaster == null && _sourceRaster != null)
				{
					// Pixel size is taken from CellWidth alone and the origin from the envelope's
					// X and Y; the snapshot stays cached until SourceRaster changes.
					_serializableSourceRaster = new SerializableGridLayer()
					{
						UtmNS = _sourceRaster.UTMNS,
						UtmZone = _sourceRaster.UTMZone,
						NullValue = _sourceRaster.NullValue,
						PixelSize = _sourceRaster.CellWidth,
						Origin = new Point(_sourceRaster.Envelope.X, _sourceRaster.Envelope.Y),
						Grid = _sourceRaster.GetGrid(),
						GridStringFormat = SerializableGridLayer.GridStringFormats.Encoded
					};
				}
				return _serializableSourceRaster;
			}
			set
			{
				if (_serializableSourceRaster == value)
					return;
				// The SourceRaster setter below nulls _serializableSourceRaster again after
				// converting, so the next read builds a fresh snapshot from the converted raster
				// instead of returning the value just assigned.
				setValue(ref _serializableSourceRaster, value);

				// Create a RasterStoreFast version of the SerializableSourceRaster if needed
				if (_serializableSourceRaster != null)
				{
					SourceRaster = _serializableSourceRaster.ToRasterStore("Serialized Grid", SurfaceLayerTypesV2.Empty);
				}
				else
				{
					SourceRaster = null;
				}
			}
		}

		//implement line work interface
		public IEnumerable<LineworkPath> ExportAsLinework()
		{
			// Produces one path per cached outline, labelled with the region name. The result is
			// an empty list when neither raster is set.
			List<LineworkPath> layers = new List<LineworkPath>();

			//get region outline and center (stored in memory)
			foreach (var outlineAndCenter in ClumpsOutlineWithCenter ?? new List<(Point Center, List<Point> OutlinePoints)>())
			{
				Point center = outlineAndCenter.Item1;
				List<Point> outline = outlineAndCenter.Item2;

				// Heights come from OutputRaster even when the outlines were taken from
				// SourceRaster; a null lookup becomes NaN in the label position.
				double? zValue = RasterMorphs.GetRasterValue(OutputRaster, center);
				layers.Add(new LineworkPath(outline, "Region: " + Name) { LabelPosition = new XYZPoint(center, zValue ?? double.NaN), LineColor = RegionColour });
			}
			return layers;
		}

		[XmlIgnore]
		public RasterStoreFast OutputRaster
		{
			get => _outputRaster;
			set
			{
				// setValue reports whether the value changed, and the caches are dropped only
				// then. TotalArea is left alone because it depends on the source raster only.
				if (setValue(ref _outputRaster, value, nameof(OutputRaster), nameof(SerializableOutputRaster)))
				{
					_clumpsOutlineWithCenter = null;
					_serializableOutputRaster = null;
				}
			}
		}
		public SerializableGridLayer SerializableOutputRaster
		{
			get
			{
				// Create a serialized version of the OutputRaster if needed
				if (_serializableOutputRaster == null && _outputRaster != null)
				{
					// Built the same way as the source snapshot and cached until OutputRaster
					// changes.
					_serializableOutputRaster = new SerializableGridLayer()
					{
						UtmNS = _outputRaster.UTMNS,
						UtmZone = _outputRaster.UTMZone,
						NullValue = _outputRaster.NullValue,
						PixelSize = _outputRaster.CellWidth,
						Origin = new Point(_outputRaster.Envelope.X, _outputRaster.Envelope.Y),
						Grid = _outputRaster.GetGrid(),
						GridStringFormat = SerializableGridLayer.GridStringFormats.Encoded
					};
				}
				return _serializableOutputRaster;
			}
			set
			{
				if (_serializableOutputRaster == value)
					return;
				// As with the source pair, the OutputRaster setter nulls this field after
				// conversion, so the next read rebuilds it from the converted raster.
				setValue(ref _serializableOutputRaster, value);

				// Create a RasterStoreFast version of the SerializableOutputRaster if needed
				if (_serializableOutputRaster != null)
				{
					OutputRaster = _serializableOutputRaster.ToRasterStore("Serialized Grid", SurfaceLayerTypesV2.Empty);
				}
				else
				{
					OutputRaster = null;
				}
			}
		}

		/// <summary>
		/// True only when both rasters exist and some edge of the output envelope lies 0.5 or more
		/// from the matching source edge. For example, source X 100 with width 50 against output X
		/// 100.2 with width 50.6 gives a right-edge difference of 0.8, which is a mismatch.
		/// </summary>
		public bool HasEnvelopeMismatch
		{
			get
			{
				var hasMismatch = false;
				var raster = SourceRaster;
				if (raster != null)
				{
					var otherRaster = OutputRaster;
					if (otherRaster != null)
					{
						// The left, right, top and bottom edges are checked separately, so either
						// a shift or a resize alone is enough to count.
						var x1Diff = Math.Abs(otherRaster.Envelope.X - raster.Envelope.X);
						var x2Diff = Math.Abs(otherRaster.Envelope.X + otherRaster.Envelope.Width - raster.Envelope.X - raster.Envelope.Width);
						var y1Diff = Math.Abs(otherRaster.Envelope.Y - raster.Envelope.Y);
						var y2Diff = Math.Abs(otherRaster.Envelope.Y + otherRaster.Envelope.Height - raster.Envelope.Y - raster.Envelope.Height);
						hasMismatch = x1Diff >= 0.5 || x2Diff >= 0.5 || y1Diff >= 0.5 || y2Diff >= 0.5;
					}
				}
				return hasMismatch;
			}
		}

		private PlaneOfBestFitParameters _bestFitParameters = new PlaneOfBestFitParameters();
		private ConstrainedSlopeVariables _slopeVariables = new ConstrainedSlopeVariables();
		private RasterStoreFast _outputRaster;
		private SerializableGridLayer _serializableOutputRaster;
		/// <summary>
		/// Cache of closed outlines with their label points; null means not yet computed or cleared
		/// by a raster change.
		/// </summary>
		private List<(Point Center, List<Point> OutlinePoints)> _clumpsOutlineWithCenter;
		/// <summary>
		/// Both ratio and depth start at 1 for a new region.
		/// </summary>
		private double _cutFillRatio = 1;
		private double _maxCutDepth = 1;
		private double? _outputCutFillRatio;
		[XmlIgnore]
		public List<(Point Center, List<Point> OutlinePoints)> ClumpsOutlineWithCenter
		{
			get
			{
				// Only calculate outlines once - normally we would test against the output raster, but the output image is not a match for applied areas.
				if (_clumpsOutlineWithCenter == null)
				{
					// The source raster takes priority, and the output raster is only a fallback.
					var inputRaster = _sourceRaster ?? _outputRaster;
					if (inputRaster == null)
						return null;
					var outlines = new List<(Point Center, List<Point> OutlinePoints)>();
					// Outlines whose bounding-box area is 10 or less are dropped; a 3 by 3 box (9)
					// is skipped and a 4 by 3 box (12) is kept.
					var innerOutlines = RasterMorphs.GetRasterOutsideLinesSimplified(inputRaster).Where(v => v.BoundingBox().Size.Height * v.BoundingBox().Size.Width > 10);
					foreach (var outline in innerOutlines.ToList())
					{
						// Coordinates are narrowed to float and passed with a precision argument
						// of 1. This runs before the ring is closed, so the repeated first point
						// is not included.
						var label = PolyLabel.GetPolyLabel(new[] { outline.Select(v1 => new[] { (float)v1.X, (float)v1.Y }).ToArray() }, 1f);
						//add to the end also to close it
						outline.Add(outline[0]);
						outlines.Add((new Point(label[0], label[1]), outline));
					}
					// Cached even when empty, so a raster with no large outlines is not rescanned
					// until a raster changes.
					_clumpsOutlineWithCenter = outlines;
				}
				return _clumpsOutlineWithCenter;
			}
		}

		public PlaneOfBestFitParameters BestFitParameters
		{
			get { return _bestFitParameters; }
			set { setValue(ref _bestFitParameters, value); }
		}

		public ConstrainedSlopeVariables SlopeVariables
		{
			get { return _slopeVariables; }
			set { setValue(ref _slopeVariables, value); }
		}

		[XmlIgnore]
		public double? OutputCutFillRatio
		{
			get { return _outputCutFillRatio; }
			set { setValue(ref _outputCutFillRatio, value); }
		}

		[XmlIgnore]
		public double AppliedOffSet
		{
			get => _appliedOffSet;
			set => setValue(ref _appliedOffSet, value);
		}

		public double CutFillRatio
		{
			get { return _cutFillRatio; }
			set { setValue(ref _cutFillRatio, value); }
		}
		public double MaxCutDepth
		{
			get { return _maxCutDepth; }
			set { setValue(ref _maxCutDepth, value); }
		}

		private double _appliedOffSet;

		private double _importVolume;
		public double ImportVolume
		{
			get { return _importVolume; }
			set { setValue(ref _importVolume, value); }
		}

		/// <summary>
		/// Counts non-null cells whose value is below -maxCutDepth and returns 0 for a NaN or
		/// non-positive limit. With a limit of 1, a cell of -1.5 counts while -1.0 and 0.5 do not.
		/// </summary>
		public static int CountPixelsGreaterThanMaxCutDepth(RasterStoreFast cutFillRaster, double maxCutDepth)
		{
			var count = 0;
			if (!double.IsNaN(maxCutDepth) && maxCutDepth > 0)
			{
				var raster = cutFillRaster.GetGrid();
				var columns = cutFillRaster.ColumnCount;
				var rows = cutFillRaster.RowCount;
				var nullValue = cutFillRaster.NullValue;
				// The grid is indexed [column, row], which matches the loop bounds.
				for (var i = 0; i < columns; i++)
				{
					for (var j = 0; j < rows; j++)
					{
						if (raster[i, j] != nullValue && -1.0 * raster[i,j] > maxCutDepth)
						{
							count++;
						}
					}
				}
			}
			return count;
		}

		private string _stats;
		public string Stats
		{
			get { return _stats; }
			set { setValue(ref _stats, value); }
		}

		private double _totalArea;
		[XmlIgnore]
		public double TotalArea
		{
			// Zero doubles as "not computed", so a raster whose count is zero is recounted on
			// every read. The area is CellArea times ZStatistics.Count; for example, 400 cells of
			// 0.25 each give 100.
			get
			{
				if (SourceRaster == null)
					return 0;
				if (_totalArea == 0)
				{
					var cellArea = SourceRaster.CellArea;
					//area of all the nonNull squares
					var raster = SourceRaster;
					// Assigned through the setter, so the cached value also raises change
					// notification.
					TotalArea = cellArea * raster.ZStatistics.Count;
				}
				return _totalArea;
			}
			set { setValue(ref _totalArea, value); }
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Orders by Id. A null argument also throws, because the type pattern fails on null.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (!(obj is PolyRegion po))
				throw new ArgumentException("Object is not a PolyRegion", nameof(obj));
			return Id.CompareTo(po.Id);
		}
	}

	public static class PolyRegionExtensions
	{
		/// <summary>
		/// If there are no regions, returns null.
		/// Otherwise, merges the output rasters of all regions into one
		/// </summary>
		public static RasterStoreFast Merge(this IEnumerable<PolyRegion> regions, Rect targetEnvelope)
		{
			if ((regions == null) || (!regions.Any()))
				return null;
			// Regions without an output raster are skipped; if all of them lack one, MergeRasters
			// gets an empty sequence rather than the method returning null.
			return RasterMorphs.MergeRasters(targetEnvelope, regions.Select(r => r.OutputRaster).Where(r => r != null));
		}

		/// <summary>
		/// Lazily yields, per region, runs of source-outline points that are not on the boundary of
		/// the given raster. A jump between consecutive kept points longer than four cell heights
		/// starts a new run, so with 1-unit cells a 5-unit gap splits the list.
		/// </summary>
		public static IEnumerable<IEnumerable<Point>> GetInternalRegionBorders(this IEnumerable<PolyRegion> regions, RasterStoreFast raster)
		{
			foreach (var region in regions)
			{
				// All outlines of a region are flattened into one list, so a run can also break
				// where one outline ends and the next begins.
				var boundary = RasterMorphs.GetRasterOutsideLines(region.SourceRaster)
					.SelectMany(b => b)
					.Where(point => !RasterMorphs.IsOnBoundry(raster, RasterMorphs.UTM2GridPoint_Obsolete(raster, point)))
					.ToList();
				if (boundary.Any())
				{
					var start = 0;
					for (var i = 1; i < boundary.Count; i++)
					{
						var lastPoint = boundary[i - 1];
						if ((boundary[i] - lastPoint).Length > raster.CellHeight * 4)
						{
							//break the loop
							yield return boundary.Skip(start).Take(i - start).ToList();
							start = i;
						}
					}
					//what's left over
					if (start != boundary.Count)
					{
						yield return boundary.Skip(start).ToList();
					}
				}
			}
		}
	}

	/// <summary>
	/// A labelled, coloured display path whose points are all stored as XYZPoint&lt;double&gt;;
	/// each point constructor chains through the name constructor, so Label is set before Path.
	/// </summary>
	public class LineworkPath : NotifyPropertyChanged
	{
		private string _label;
		private object _tag;
		private XYZPoint _labelPosition;
		private List<XYZPoint<double>> _path;
		private double _width;
		private Color _lineColor;

		public LineworkPath()
		{
		}

		public LineworkPath(string name) : this()
		{
			Label = name;
		}

		public LineworkPath(IEnumerable<XYZPoint> points, string name = null) : this(name)
		{
			// Cast needs every element to actually be an XYZPoint<double>, and any other element
			// throws while the list is built.
			Path = points.Cast<XYZPoint<double>>().ToList();
		}

		public LineworkPath(IEnumerable<Point> points, string name = null) : this(name)
		{
			Path = points.Select(p => new XYZPoint<double>(p)).ToList();
		}

		public LineworkPath(IEnumerable<Point3D> points, string name = null) : this(name)
		{
			Path = points.Select(p => new XYZPoint<double>(p.X, p.Y, p.Z)).ToList();
		}

		public string Label
		{
			// Never returns null, because an unset label reads as empty, and ToString returns the
			// same value.
			get { return _label ?? string.Empty; }
			set { setValue(ref _label, value); }
		}

		// Parent of this linework
		[Newtonsoft.Json.JsonIgnore]
		[XmlIgnore]
		public object Tag
		{
			get { return _tag; }
			set { setValue(ref _tag, value); }
		}

		public XYZPoint LabelPosition
		{
			get { return _labelPosition; }
			set { setValue(ref _labelPosition, value); }
		}

		public List<XYZPoint<double>> Path
		{
			get { return _path; }
			set { setValue(ref _path, value); }
		}

		public double Width
		{
			get { return _width; }
			set { setValue(ref _width, value); }
		}

		public Color LineColor
		{
			get { return _lineColor; }
			set { setValue(ref _lineColor, value); }
		}

		public override string ToString()
		{
			return Label;
		}
	}
}
