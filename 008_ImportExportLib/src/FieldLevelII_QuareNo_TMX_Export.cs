namespace ImportExportLib
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.IO;
  using System.Linq;
  using System.Runtime.InteropServices;
  using System.Threading;
  using System.Windows;

  using CommonLib.HelperCode;

  using ImportExportLib.QuareNo;
  using ImportExportLib.QuareNo.HelperCode;
  using ImportExportLib.QuareNo.Trimble;

  using MapLib;

  using NGettext;
  using NGettext.Wpf;

  /// <summary>
  /// Class to export field surfaces as a "quareno" file, using the larger TMX format
  /// </summary>
  public class FieldLevelII_QuareNo_TMX_Export : INotifyPropertyChanged, IExportSingleFile
  {
    /// <summary>
    /// Gets a filter to use in a open/save file dialog
    /// </summary>
    /// <returns>A file dialog filter</returns>
    public static string DefaultFileDialogFilter => "Field Level II(*.gps)|*.gps";
    
    /// <summary>
    /// Gets the file extension to use for .gps files
    /// </summary>
    public static string DefaultExtension => ".gps";

    /// <summary>
    /// Gets the file extension to use for .gps files
    /// </summary>
    public string Extension => DefaultExtension;

    /// <summary>
    /// Gets  FileDialog filter to use for this export format.
    /// </summary>
    public string FileDialogFilter { get => DefaultFileDialogFilter; }
  
    /// <summary>
    /// Gets an value indicating whether this export type supports rasters (heightmaps, color maps)
    /// </summary>
    public bool SupportsRasters => true;

    /// <summary>
    /// Gets supported rasters, by type.
    /// </summary>
    public IEnumerable<SurfaceLayerTypesV2> SupportedRasters { get => new SurfaceLayerTypesV2[] { SurfaceLayerTypesV2.DesignSurface, SurfaceLayerTypesV2.CutFillSurface }; }

    /// <summary>
    /// Gets an value indicating whether this export type supports linework
    /// </summary>
    public bool SupportsLinework => true;

    /// <summary>
    /// Gets a value indicating whether this export supports markers
    /// </summary>
    public bool SupportsMarkers => true; //can export cut/fill benchmarks

    /// <summary>
    /// Gets a value indicating whether or not this filetype supports saving guidance lines
    /// </summary>
    public bool SupportsGuideLines => false; //FLII only has one single section line, does not support multiple guidance lines

    /// <summary>
    /// Gets an value indicating whether this export type supports raster images
    /// </summary>
    public bool SupportsImages => false;

    /// <summary>
    /// Gets a value indicating whether or not this filetype supports saving survey data
    /// </summary>
    public bool SupportsSurvey => false;

    protected PointLabel GetComputedMasterBench(IEnumerable<PointLabel> pointLabels)
    {
      PointLabel mb = PointLabelHelpers.GetMasterBench(pointLabels) ?? pointLabels?.FirstOrDefault(); // First point is master, if nothing else has been marked as master
      return mb;
    }

    private string errorMessage;

    /// <summary>
    /// Gets or sets a translated error message string if there was something wrong with the export process
    /// </summary>
    public string ErrorMessage
    {
      get => this.errorMessage;
      set
      {
          if (string.Equals(this.errorMessage, value, StringComparison.Ordinal))
          {
              return;
          }

          this.errorMessage = value;
                 this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(ErrorMessage)));
      }
    }

    /// <summary>
    /// Gets the name of this export object
    /// </summary>
    public virtual string Name => NGettext.Wpf.Translation._("Field Level II TMX");

    /// <summary>
    /// Gets the description of this export object
    /// </summary>
    public virtual string Description => NGettext.Wpf.Translation._("Field Level II .gps file in the new TMX format. " +
      "This differs from the FMX in that it allows much larger filesizes.");

    /// <summary>
    /// Gets an example of what is required to do this export, to help UIs be more descriptive about what data the user needs to prepare
    /// </summary>
    public virtual string RequiredDescription => NGettext.Wpf.Translation._("1 cut/fill surface, 1 design surface, and a master bench (marker named MB)");


    private double rowDirectionDegrees;
    /// <summary>
    /// Gets or sets the antenna heading, relative to true north, which should be used to orient the map. 0 represents true north, 90 represents true east, 180 true south, 270 true west.
    /// </summary>
    public double RowDirectionDegrees
    {
      get => this.rowDirectionDegrees;
      set
      {
        if (this.rowDirectionDegrees == value)
        {
          return;
        }

        this.rowDirectionDegrees = value;
        this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(RowDirectionDegrees)));
      }
    }

    private string cardName;

    /// <summary>
    /// Gets or sets optionally specified name of the Field Level II card, which can show up on screen. Defaults to the application name if none is specified.
    /// </summary>
    public string CardName
    {
      get => this.cardName;
      set
      {
          if (string.Equals(this.cardName, value, StringComparison.Ordinal))
          {
              return;
          }

          this.cardName = value;
                 this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(CardName)));
      }
    }

    PointLabel masterBenchMark;

    public PointLabel MasterBenchMark
    {
      get => this.masterBenchMark;
      set
      {
        if (object.Equals(this.masterBenchMark, value))
        {
            return;
        }

        this.masterBenchMark = value;
               this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(MasterBenchMark)));
      }
    }

    private bool canExceedMaximumStorageSize = true;

    /// <summary>
    /// Gets or sets a value indicating whether this export is allowed to use more storage space than was originally allowed by some older Trimbl receivers.
    /// </summary>
    public bool CanExceedMaximumStorageSize 
    { 
      get => this.canExceedMaximumStorageSize;
      set
      {
        if (this.canExceedMaximumStorageSize == value)
        {
          return;
        }

        this.canExceedMaximumStorageSize = value;
        this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(CanExceedMaximumStorageSize)));
      }
    }

    private string warning;

    /// <summary>
    /// Gets or sets a translated warning message string if there was something wrong with the export process, but we were able to create a valid file anyway
    /// </summary>
    public string Warning
    {
      get => this.warning;
      set
      {
          if (string.Equals(this.warning, value, StringComparison.Ordinal))
          {
              return;
          }

          this.warning = value;
                 this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Warning)));
      }
    }

    private string error;

    /// <summary>
    /// Gets or sets a translated error message string if there was something wrong with the export process
    /// </summary>
    public string Error
    {
      get => this.error;
      set
      {
          if (string.Equals(this.error, value, StringComparison.Ordinal))
          {
              return;
          }

          this.error = value;
                 this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Error)));
      }
    }

    /// <summary>
    /// Saves .gps to disk. 
    /// </summary>
    /// <param name="outputPath">The complete path to write the file to</param>
    /// <param name="rastersOrImages">The surface data to use for the base layer</param>
    /// <param name="markers">Any markers where special features may be marked (such as vertices, or rice bunches)</param>
    /// <param name="lineworks">Any lines that should be drawn</param>
    /// <param name="guidanceLines">Lines that should be recorded for guidance purposes while operating. Will always use radial offsets. In line A order.</param>
    /// <param name="surveyPoints">Any survey points that should be written to the file</param>
    /// <param name="utmZone">Specify the world zone of x and y</param>
    /// <param name="utmNS">Specify the world hemimsphere of x and y</param>
    /// <param name="progressChanged">Report progress</param>
    /// <param name="token">The standard cancellation request.</param>
    /// <returns>True on success, false on error</returns>
    public virtual bool Export(
        string outputPath,
        IEnumerable<RasterStoreFast> rastersOrImages = null,
        IEnumerable<PointLabel> markers = null,
        IEnumerable<LineworkPath> lineworks = null,
        IEnumerable<LineworkPath> guidanceLines = null,
        IEnumerable<XYZPoint> surveyPoints = null,
        int utmZone = 0,
        string utmNS = null,
        ProgressChangedEventHandler progressChanged = null,
        CancellationToken token = default(CancellationToken))
    {
        //Default master bench mark is the marker named as master bench, or else the first marker
        var masterBench = this.MasterBenchMark ?? GetComputedMasterBench(markers) ?? new PointLabel(new XYZPoint());

        if (!CoordsConvert.IsUtmZone(utmZone))
        {
            // try to use the raster default
            utmZone = rastersOrImages?.FirstOrDefault()?.UTMZone ?? -1;
            utmNS = rastersOrImages?.FirstOrDefault()?.UTMNS ?? "";
        }

        if (markers == null)
        {
            markers = new PointLabel[] { masterBench }; // SAVE MASTER BENCH MARK
        }

        if (!markers.Contains(masterBench))
        {
            markers = markers.Concat(new PointLabel[] { masterBench });
        }

        if (!this.IsValid(rastersOrImages, markers, lineworks, guidanceLines, surveyPoints, utmZone, utmNS))
        {
            return false;
        }

        RasterStoreFast designSurface = rastersOrImages.First(r => r.LayerType == SurfaceLayerTypesV2.DesignSurface);
        RasterStoreFast cutFillSurface = rastersOrImages.First(r => r.LayerType == SurfaceLayerTypesV2.CutFillSurface);
        var masterBenchLl = new XYZPoint(CoordsConvert.ConvertUtmToLl(masterBench.Position, utmZone, utmNS), masterBench.Position.Z);

        var result = this.exportInner(
            outputPath,
            designSurface,
            cutFillSurface,
            masterBenchLl,
            this.CanExceedMaximumStorageSize,
            utmZone,
            utmNS,
            lineworks?.Select(l => l.Path.To2dPoints()),
            markers.Select(m => new XYZPoint(m.Position.X, m.Position.Y, m.Position.Z) { Tag = m.Label }).ToList(), // a benchmark takes its name from the tag
            this.RowDirectionDegrees,
            this.CardName);

        // Section lines and benchmarks are optional. No section lines is normal when using variable shape areas. Benchmarks may not always be needed.
        switch (result)
        {
        case SaveQuareNoFileResults.Success:
            return true;
        case SaveQuareNoFileResults.FailedDueToSizeConstraints:
            ErrorMessage = NGettext.Wpf.Translation._("It seems that your file was too large. Try increasing the pixel size a bit more, or splitting the design into subsections.");
            return false;
        case SaveQuareNoFileResults.Failed:
            ErrorMessage = NGettext.Wpf.Translation._("The export failed for an unknown reason");
            return false;
        default:
            throw new System.FormatException();
        }
    }

    /// <summary>
    /// Saves .gps to disk.
    /// </summary>
    /// <param name="outputPath">Location to write file</param>
    /// <param name="rasters">Heights of map</param>
    /// <param name="masterBenchMark">Master benchmark</param>
    /// <param name="canExceedMaximumStorageSize">See <see cref="CanExceedMaximumStorageSize"/></param>
    /// <param name="sectionLines">Lines that should be recorded for guidance purposes while operating. Will always use radial offsets. In line A order.</param>
    /// <param name="benchmarks">Benchmarks to store in card. Optional - if blank, will not be saved.</param>
    /// <param name="rowDirectionDegrees">See <see cref="RowDirectionDegrees"/></param>
    /// <param name="cardName">See <see cref="CardName"/></param>
    /// <returns>Result of whether file saved successfully</returns>
    public bool Export(
      string outputPath, 
      IEnumerable<RasterStoreFast> rasters, 
      PointLabel masterBenchMark, 
      bool canExceedMaximumStorageSize,
      IEnumerable<List<Point>> sectionLines = null,
      IEnumerable<PointLabel> benchmarks = null,
      double rowDirectionDegrees = 0,
      string cardName = null)
    {
      // Backwards compatible
      this.RowDirectionDegrees = rowDirectionDegrees;
      this.CardName = cardName;
      this.MasterBenchMark = masterBenchMark;

      this.CanExceedMaximumStorageSize = canExceedMaximumStorageSize;
      var lineworks = sectionLines?.Select(s => new LineworkPath(s)).ToList();

      return this.Export(outputPath, rasters, benchmarks, lineworks);
    }

    /// <summary>
    /// Save QuareNo (.gps) files for use with Field Level II receivers with a QuareNo card
    /// </summary>
    /// <param name="filename">Location to write file</param>
    /// <param name="designGrid">Interpolated data for height of map</param>
    /// <param name="cutFillGrid">Interpolated data for cut/fill map</param>
    /// <param name="masterBenchLocationLL">lat/long of master bench - bottom left corner is location of fields in Field Level II, that doesn't appear to be changeable</param>
    /// <param name="canExceedMaximumStorageSize">True if you want to allow a storage size beyond what some old receivers can handle.</param>
    /// <param name="utmZone">World zone of data</param>
    /// <param name="utmNs">Hemisphere of data</param>
    /// <param name="linework">Section lines. A section is typically a single area that you can turn on or off. Cannot have too too many points in them.</param>
    /// <param name="benchmarks">Optionally export special benchmark locations.</param>
    /// <param name="rowDirectionDegrees">Degree direction of row direction relative to true north. Defaults to zero (row direction matches a bearing of true north)</param>
    /// <param name="cardName">Optionally specify the name of the QuareNo card which will be displayed on screen. Defaults to the application name.</param>
    /// <returns>Result of whether file saved successfully</returns>
    private SaveQuareNoFileResults exportInner(
      string filename,
      RasterStoreFast designGrid,
      RasterStoreFast cutFillGrid,
      XYZPoint masterBenchLocationLL,
      bool canExceedMaximumStorageSize,
      int utmZone,
      string utmNs,
      IEnumerable<List<Point>> linework = null,
      IEnumerable<XYZPoint> benchmarks = null,
      double rowDirectionDegrees = 0,
      string cardName = null)
    {
      if (File.Exists(filename))
      {
          File.Delete(filename);
      }
     
      TrimbleStorage storage = new TrimbleStorage();

      cardName = cardName ?? ("By " + CommonLib.Telemetry.ApplicationName.Description());
      if (cardName.Length > 32)
      {
        cardName = cardName.Substring(0, 32);
      }

      // Create the storage card
      System.TimeSpan diff = System.DateTime.Now.Date - new System.DateTime(1970, 1, 1);

      Card card = new Card
      {
        name = cardName,
        date = (uint)diff.TotalDays, // Am setting date in days since 1970, may not be correct, documentation unclear
        time = (ushort)((System.DateTime.Now.TimeOfDay.TotalDays) * UInt16.MaxValue) // Am setting time in 16th of some interval, may not be correct, documentation unclear
      };
      storage.setCard(card);

      // Find edges of grid so dev doesn't have to think about it
      QuareNoGridSpecs gridSpecs = FindEnclosingEnvelope(designGrid, cutFillGrid, designGrid.CellWidth, masterBenchLocationLL, rowDirectionDegrees);

      // Process design grid
      (TrimbleGrid designTrimbleGrid, XYZPoint original, short[] masterBenchmarkLocationQuareNoGridCoords) = GetQuareNoGridFromUtmGrid(designGrid, gridSpecs);

      Field field = new Field
      {
        name = "Field #1",
        benchmark = new Real_3D_Point(),      // Undocumented field. 
        flags = 6,                  // Whether this field has been read.
        north = (uint)(Math.Round((rowDirectionDegrees % 360) * 10000000, 0, MidpointRounding.AwayFromZero)),
        bench_lat = (int)Math.Round(original.Y * 3600 * 1000, 0, MidpointRounding.AwayFromZero),
        bench_long = (int)Math.Round(original.X * 3600 * 1000, 0, MidpointRounding.AwayFromZero),
        bench_alt = (int)Math.Round(original.Z * 100, 0, MidpointRounding.AwayFromZero),
        BenchAltMeters = original.Z
      };
      storage.setField(field);

      // if benchmark specified, process that, too
      if (benchmarks != null && benchmarks.Any())
      {
        var dotBenchmarks = benchmarks.Select(xyz => new Bench(xyz, masterBenchLocationLL, rowDirectionDegrees, utmZone, utmNs)).ToList();
        storage.setBenchmarks(dotBenchmarks);
      }

      // SAVE GUIDANCE/SECTION LINES
      if (linework != null && linework.Any())
      {
        linework = linework.ToArray(); // have to iterate over it at least twice
        foreach (var section in linework)
        {
          // The legacy/CAB/depreciated code required that sections by counter-clockwise and wouldn't save if it wasn't
          // The dll allows clockwise, but it just decides to save it as counter-clockwise, making holes into fills and vice-versa. 
          // I am manually reversing to get around this.
          if (section.IsClosed() && PolygonUtils.IsClockwise(section))
          {
            section.Reverse();
          }
        }

        storage.setSections(this.getSectionsFromSectionLines(linework.Select(s => s.Select(p => CoordsConvert.ConvertUtmToLl(p, utmZone, utmNs)).ToList()).ToList(), masterBenchLocationLL, rowDirectionDegrees), false);
      }

      // Old versions of pcm cards and receivers only worked up to 80mb or so, the TMX format supports more.
      if (storage.Index + designTrimbleGrid.getSize() * 2 > storage.Pcmcia.Length)
      {
        if (!canExceedMaximumStorageSize)
        {
          return SaveQuareNoFileResults.FailedDueToSizeConstraints;
        }
      }

      storage.setDesignGrid(designTrimbleGrid, masterBenchmarkLocationQuareNoGridCoords, canExceedMaximumStorageSize);

      // Process cut fill grid 
      (TrimbleGrid cutFillTrimbleGrid, XYZPoint cOriginal, short[] cMasterBenchmarkLocationQuareNoGridCoords) = GetQuareNoGridFromUtmGrid(cutFillGrid, gridSpecs, true);

      // If they don't have the same extents, something is wrong
      if (designTrimbleGrid.num_points != cutFillTrimbleGrid.num_points)
      {
        throw new InvalidDataException("QuareNo grids are different sizes, cannot export reliably.");
      }

      storage.setOriginalGrid(cutFillTrimbleGrid, cMasterBenchmarkLocationQuareNoGridCoords, canExceedMaximumStorageSize);

      storage.writeGps(filename);

      return SaveQuareNoFileResults.Success;
    }

    /// <summary>
    /// Checks the export has what a Field Level II file needs: one design and one cut/fill surface,
    /// and a master bench.
    /// </summary>
    public virtual string InvalidMessage(IEnumerable<RasterStoreFast> rastersOrImages, IEnumerable<PointLabel> pointLabels, IEnumerable<LineworkPath> linework, IEnumerable<LineworkPath> guidanceLines, IEnumerable<XYZPoint> surveyPoints, int utmZone, string utmNS)
    {
      var sanityCheck = IExportHelpers.IsValidSanityCheck(this, rastersOrImages, pointLabels, linework, guidanceLines, surveyPoints, utmZone);
      if (sanityCheck != null)
      {
        return sanityCheck;
      }

      if (rastersOrImages?.Count(r => r.LayerType == SurfaceLayerTypesV2.DesignSurface) != 1 || rastersOrImages.Count(r => r.LayerType == SurfaceLayerTypesV2.CutFillSurface) != 1)
      {
        return NGettext.Wpf.Translation._("Requires 1 cut/fill surface and 1 design surface.");
      }

      if ((this.MasterBenchMark ?? this.GetComputedMasterBench(pointLabels)) == null)
      {
        return NGettext.Wpf.Translation._("Requires a master bench (marker named MB).");
      }

      return null;
    }

    /// <summary>
    /// Samples the surface on the grid of the specs around the master bench, in the metric units of
    /// a Field Level II grid: positions in 0.25 m from the master bench along the rotated axes,
    /// heights in 2.5 mm above the master bench (design) or as fill (cut/fill, stored negated).
    /// Rows go from the south (first) to the north, columns from the west.
    /// </summary>
    /// <returns>The grid's header, the master bench (longitude, latitude, altitude) and the grid's values.</returns>
    public static (TrimbleGrid grid, XYZPoint masterBench, short[] data) GetQuareNoGridFromUtmGrid(RasterStoreFast utmGrid, QuareNoGridSpecs gridSpecs, bool isCutFill = false)
    {
      const double coordinateUnitMeters = 0.25;
      const double valueUnitMeters = 0.0025;
      const short noValue = -32768;

      ushort precision = (ushort)Math.Max(1, Math.Round(gridSpecs.cellSize / coordinateUnitMeters));
      double originX = Math.Floor(gridSpecs.minX / coordinateUnitMeters);
      double originY = Math.Floor(gridSpecs.minY / coordinateUnitMeters);
      int columns = (int)Math.Ceiling((gridSpecs.maxX / coordinateUnitMeters - originX) / precision) + 1;
      int rows = (int)Math.Ceiling((gridSpecs.maxY / coordinateUnitMeters - originY) / precision) + 1;
      double sizeX = originX + (columns - 1) * precision;
      double sizeY = originY + (rows - 1) * precision;
      if (originX < short.MinValue || originY < short.MinValue || sizeX > short.MaxValue || sizeY > short.MaxValue)
      {
        throw new MasterBenchDistanceException(NGettext.Wpf.Translation._("The surface is too far from the master bench. A Field Level II grid can only reach about 8 km from it."));
      }

      XYZPoint masterBench = gridSpecs.masterBenchLocation;
      var masterBench2d = new Point(masterBench.X, masterBench.Y);
      var data = new short[columns * rows];
      for (int row = 0; row < rows; row++)
      {
        for (int column = 0; column < columns; column++)
        {
          var latLon = SphericalCoordCalcs.VincentyOffsetPoint(masterBench2d, (originX + column * precision) * coordinateUnitMeters, (originY + row * precision) * coordinateUnitMeters, gridSpecs.rowDirectionDegrees);
          double? z = utmGrid.GetElevation(CoordsConvert.ConvertLlToUtm(latLon, utmGrid.UTMZone, utmGrid.UTMNS));
          data[row * columns + column] = z == null
            ? noValue
            : (short)Math.Max(-short.MaxValue, Math.Min(short.MaxValue, Math.Round((isCutFill ? -z.Value : z.Value - masterBench.Z) / valueUnitMeters)));
        }
      }

      var values = data.Where(d => d != noValue).ToList();
      var grid = new TrimbleGrid
      {
        origin = new Real_2D_Point { x = (short)originX, y = (short)originY },
        size = new Real_2D_Point { x = (short)sizeX, y = (short)sizeY },
        precision = precision,
        compressed = 0,
        smallest = new Real_1D_Point { z = values.Any() ? values.Min() : (short)0 },
        num_points = (uint)data.Length
      };

      return (grid, new XYZPoint(masterBench.X, masterBench.Y, masterBench.Z), data);
    }

    /// <summary>
    /// Find a grid that encloses the whole design
    /// </summary>
    /// <param name="design">Design data with original source resolution</param>
    /// <param name="cutFill">Cut/Fill data with original source resolution</param>
    /// <param name="cellSizeInMeters">Size that you want the cells to be</param>
    /// <param name="masterBenchLocationLL">lat/long of master bench - bottom left corner is location of fields in Field Level II, that doesn't appear to be changeable</param>
    /// <param name="rowDirectionDegrees">Degree direction of row direction relative to true north. Defaults to zero (row direction matches a bearing of true north)</param>
    /// <returns>A grid that encloses the whole design</returns>
    public static QuareNoGridSpecs FindEnclosingEnvelope(
      RasterStoreFast design, 
      RasterStoreFast cutFill, 
      double cellSizeInMeters, 
      XYZPoint masterBenchLocationLL, 
      double rowDirectionDegrees)
    {
      design = RasterMorphs.MaskRaster(design, cutFill); // only check palces that have both design and cut fill surface, design links some otherwise unselectable edges together
      cutFill = RasterMorphs.MaskRaster(cutFill, design); // set places where design is null to null on cut-fill

      Rect designRect = design.Envelope;
      string utm = design.UTMZone + design.UTMNS;
      double designNull = design.NullValue;
      double designWidth = design.CellWidth;
      var designGrid = design.Grid;

      Rect cutFillRect = cutFill.Envelope;
      double cutFillNull = cutFill.NullValue;
      var cutFillGrid = cutFill.Grid;

      Rect intersect = RectExtensions.Intersect(designRect, cutFillRect);

      int designColumns = designGrid.GetLength(0);
      int designRows = designGrid.GetLength(1);

      double utmWestEdge = intersect.X + 0.5 * designWidth; // Column 0
      double utmNorthEdge = intersect.Y + intersect.Height - 0.5 * designWidth; // Row 0

      // Normally we would find the min and max x values in LL, convert to UTM, and then add one cell size so partial rows have a chance to be covered.
      // For QuareNo, we are selecting a pre-determined rotation, so the min and max x and the master bench are all in the same row/column, and wouldn't all be onscreen.
      // So we need to find the min/max x and y positions, and then select the corners, which are what actually matter. 
      Point masterBench = new Point(masterBenchLocationLL.X, masterBenchLocationLL.Y);
      double minX = double.PositiveInfinity;
      double maxX = double.NegativeInfinity;
      double minY = double.PositiveInfinity;
      double maxY = double.NegativeInfinity;
      for (int r = 0; r < designRows; r++)
      {
        for (int c = 0; c < designColumns; c++)
        {
          if (designGrid[c, r] != designNull && cutFillGrid[c, r] != cutFillNull)
          {
            double utmX = utmWestEdge + c * designWidth;
            double utmY = utmNorthEdge - r * designWidth;
            Point wgs = CoordsConvert.ConvertUtmToLl(new Point(utmX, utmY), utm);

            Point xSegmentWithMasterBenchY = new Point(wgs.X, masterBench.Y);
            double xSegmentXDist = SphericalCoordCalcs.VincentyDistance(masterBench, xSegmentWithMasterBenchY);
            double xSegmentYDist = SphericalCoordCalcs.VincentyDistance(xSegmentWithMasterBenchY, wgs);
            if (wgs.X < masterBench.X)
            {
              xSegmentXDist = -xSegmentXDist; // reverse signs as appropriate, negative is South/West, because we are doing *relative* distances, not absolute
            }

            if (wgs.Y < masterBench.Y)
            {
              xSegmentYDist = -xSegmentYDist;
            }

            // Rotating the design would make it such that we could use some incorrect ground when we have rows that aren't at right angles to the edge of the pass. 
            // So QuareNo lets us rotate the indexes around the master bench to get around that problem.
            Point rotatedAxesDist = UnitConversions.RotatePointAroundOrigin(rowDirectionDegrees, new Point(xSegmentXDist, xSegmentYDist));

            if (rotatedAxesDist.X < minX)
            {
              minX = rotatedAxesDist.X;
            }

            if (rotatedAxesDist.X > maxX)
            {
              maxX = rotatedAxesDist.X;
            }

            if (rotatedAxesDist.Y < minY)
            {
              minY = rotatedAxesDist.Y;
            }

            if (rotatedAxesDist.Y > maxY)
            {
              maxY = rotatedAxesDist.Y;
            }
          }
        }
      }

      if (minX > maxX || minY > maxY)
      {
        throw new ArgumentOutOfRangeException("surface", "No valid elevations in exported surface");
      }

      double xRange = maxX - minX; // M
      double yRange = maxY - minY; // M

      int xCells = (int)Math.Ceiling(xRange / cellSizeInMeters);
      int yCells = (int)Math.Ceiling(yRange / cellSizeInMeters);

      return new QuareNoGridSpecs(cellSizeInMeters, rowDirectionDegrees, masterBenchLocationLL, xCells, yCells, minX, maxX, minY, maxY);
    }

    /// <summary>
    /// Section lines. A section is typically a single area that you can turn on or off. Cannot have too too many points in them.
    /// </summary>
    /// <param name="sectionLines">List of position points ORDERED. Must set polygon area to counter clockwise if you want it to work with clicking inside a hole to enable filling. What do other systems do?</param>
    /// <param name="masterBench">Where is the bottom left corner of the field? In VERY precisely specified lat/long, this is where stuff will show up if you specify both 0 for fields on the main changeable device.</param>
    /// <param name="rowDirectionDegrees">See <see cref="RowDirectionDegrees"/></param>
    /// <returns>Simple representation of objects</returns>
    private List<Section> getSectionsFromSectionLines(List<List<Point>> sectionLines, XYZPoint masterBench, double rowDirectionDegrees)
    {
      var sections = new List<Section>(sectionLines.Count);
      foreach (var sectionLine in sectionLines)
      {
        sections.Add(this.getSectionFromSectionLine(sectionLine, masterBench, rowDirectionDegrees));
      }

      return sections;
    }

    /// <summary>
    /// Section work. Order of points to be red is in line 'A' order
    /// </summary>
    /// <param name="sectionLine">Points to be ready, in line 'A' order</param>
    /// <param name="masterBench">Location of bench, in lat/long</param>
    /// <param name="rowDirectionDegrees">See <see cref="RowDirectionDegrees"/></param>
    /// <returns>New QUARENO section</returns>
    private Section getSectionFromSectionLine(List<Point> sectionLine, XYZPoint masterBench, double rowDirectionDegrees)
    {
      Section section = new Section
      {
        points = new List<Real_3D_Point>()
      };

      Point masterBench2d = new Point(masterBench.X, masterBench.Y);

      for (int i = 0; i < sectionLine.Count; i++)
      {
        Real_3D_Point point = new Real_3D_Point();

        // Positive necessary, because VincentyDistance does not independently evaluate x and y, and so will always be positive
        // Do not care about decimals, anything < 0.1 should be at master bench anyway
        short xDistanceSign = (short)Math.Sign(sectionLine[i].X - masterBench.X);
        short yDistanceSign = (short)Math.Sign(sectionLine[i].Y - masterBench.Y);

        Point pt = new Point(sectionLine[i].X, sectionLine[i].Y);
        Point ptOnXAxis = new Point(pt.X, masterBench.Y);
        double xDistMeters = SphericalCoordCalcs.VincentyDistance(masterBench2d, ptOnXAxis);
        double yDistMeters = SphericalCoordCalcs.VincentyDistance(ptOnXAxis, pt);

        // QuareNo stores data in 16 bit integers - 25 centimeters each, on the grid's axes turned by the row direction
        Point onGridAxes = UnitConversions.RotatePointAroundOrigin(rowDirectionDegrees, new Point(xDistanceSign * xDistMeters, yDistanceSign * yDistMeters));
        point.x = (short)Math.Round(onGridAxes.X * 4);
        point.y = (short)Math.Round(onGridAxes.Y * 4);

        point.z = 0;

        section.points.Add(point);
      }

      return section;
    }

    /// <summary>
    /// Inner event
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises <see cref="PropertyChanged"/>
    /// </summary>
    /// <param name="eventArgs">The changed property</param>
    protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
    {
      this.PropertyChanged?.Invoke(this, eventArgs);
    }
  }
}
