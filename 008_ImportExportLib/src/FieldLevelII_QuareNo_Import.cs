/*
 * Reads a binary .gps field file and turns its contents into map layers: linework for sections and
 * hinges, markers for benches, and rasters for the design and cut/fill grids. Read walks a
 * fixed-layout big-endian header, jumps to the field record by its stored offset, and follows
 * offset-linked chains of bench and line records, plus grids of 16-bit values. ImportInternal then
 * fixes the shared UtmManager zone from the field's master bench and moves each local offset to
 * UTM. Each offset is scaled to meters, rotated by the field's north angle about the bench, offset
 * to lat/lon, then projected. The zone has to be set before any of these conversions.
 * CreateRasterStore resamples each grid onto a north-up UTM raster by undoing that chain for every
 * output cell, and the design and cut/fill rasters are combined into an elevation raster.
 */
using MapLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommonLib;
using CommonLib.HelperCode;
using NGettext.Wpf;
using ImportExportLib.QuareNo;
using ImportExportLib.QuareNo.HelperCode;
using ImportExportLib.QuareNo.Trimble;

namespace ImportExportLib{
    
    /// <summary>
    /// Read and ReadAsync are static, so the byte parser works without an importer instance, while
    /// the raster builders are instance methods called from ImportInternal.
    /// </summary>
    public class FieldLevelII_QuareNo_Import : ImportBase, IImportSingleFile
    {
        /// <summary>
        /// The display name is passed as a lambda, so Translation._ runs whenever the base class
        /// evaluates it rather than once here; the meaning of the four boolean flags is defined by
        /// ImportBase.
        /// </summary>
        public FieldLevelII_QuareNo_Import():  base(()=> Translation._("Field Level II"), "FieldLevel .gps", true, true, true, true)
        {
        }

        public static string DefaultFileDialogFilter => "Field Level II files (*.gps)|*.gps";
        public static string DefaultExtension => ".gps";

        /// <summary>
        /// The instance properties forward to the static defaults, so code holding only the type
        /// and code holding an instance see the same extension and filter.
        /// </summary>
        public string Extension { get { return DefaultExtension; } }
        public string FileDialogFilter { get { return DefaultFileDialogFilter; } }
        public override string Description { get { return Translation._("Imports a Field Level II .gps file. Supports bringing in survey data, boundary data, section lines, and markers."); } }

        /// <summary>
        /// Returns an error result for a missing file, for a master bench that UtmManager rejects,
        /// or for any InvalidOperationException raised while reading or building rasters. Other
        /// exception types pass out to the caller, such as the ArgumentOutOfRangeException from
        /// getGridData or the plain Exception for an all-null grid. Every progress report uses 0 as
        /// its value.
        /// </summary>
        internal override async Task<ImportResults> ImportInternal(string path, Tracker tracker, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = new CancellationToken())
        {
            // Each list may stay empty; a readable file with no lines, benches or grids still
            // returns a result holding only the MB marker.
            List<ImportPointsLayer> resultPointLayers = new List<ImportPointsLayer>();
            List<ImportMarkerLayer> resultMarkerLayers = new List<ImportMarkerLayer>();
            List<ImportRasterLayer> resultRasterLayers = new List<ImportRasterLayer>();

            if (!File.Exists(path)){return ImportResults.Error(Translation._("Unable to find the file"));}

            //process data
            try
            {
                progressChanged.Report(0, Translation._("Reading file"));

                // The whole file is parsed before any conversion starts, so a bad offset or count
                // fails here before any layer exists.
                GpsFileContents contents = await ReadAsync(path, cancellationToken);

                //we want this to be more of a "building" point than  corner - the field master bench is the corner

                Point benchLL = contents.Field.MasterBench;
                // UtmManager.ConvertLlToUtm below takes no zone argument, so it depends on the
                // zone fixed here from the master bench; this call must come before any
                // conversion, and a false result stops the import.
                bool utmSuccess = UtmManager.SetUTMZoneIfRequired(benchLL);
                if (!utmSuccess) { return ImportResults.Error(Translation._("Can't import the file, it's too far away from current data.")); }
                // Every z value below is stored relative to this bench altitude.
                double benchAltM = contents.Field.BenchAltMeters;
                // Local x/y units become meters through 0.25 for metric fields or the
                // feet-to-meters factor otherwise, and z gets an extra 0.01. For a metric field,
                // vertex (400, 200, 100) lies 100 m and 50 m from the bench before rotation and
                // 0.25 m above the bench altitude.
                double pointConversionM = contents.Field.IsMetric ? 0.25 : Units.FEET_TO_METERS_MULTIPLIER;
                // The same angle rotates every vertex, marker and grid node about the bench, so
                // all layers stay aligned with each other.
                double rotationDegrees = contents.Field.NorthDegrees;

                //convert the points/lines
                foreach (var (name, list) in new[]
                {
                    (Translation._("Sections"), contents.Sections),
                    (Translation._("Hinges"), contents.Hinges)
                }.Where(x => x.Item2?.Any() == true))
                {
                    // Only lists holding at least one line get here, because of the Where filter
                    // above. Each non-empty line becomes its own linework layer named after its
                    // list, so three sections give three layers, all named Sections.
                    progressChanged.Report(0, Translation._("Processing") + " " + name);
                    // Null or empty lines are skipped, so a line record with size 0 produces no
                    // layer.
                    foreach (List<Real_3D_Point> trimbleLinestring in list.Where(s => s?.Any() == true))
                    {
                        List<XYZPoint> linestring = new List<XYZPoint>();
                        foreach (var vertex in trimbleLinestring)
                        {
                            //cm to m, then from meters or feet origin, then rotate, then go from ll to utm

                            Point latLon = SphericalCoordCalcs.VincentyOffsetPoint(benchLL, vertex.x * pointConversionM, vertex.y * pointConversionM, rotationDegrees);
                            Point utm = UtmManager.ConvertLlToUtm(latLon);
                            // Example: bench altitude 50 m, metric field, z = 40 gives 50 + 40 *
                            // 0.01 * 0.25 = 50.1 m.
                            linestring.Add(new XYZPoint(utm, benchAltM + vertex.z * 0.01 * pointConversionM));
                        }

                        resultPointLayers.Add(new ImportPointsLayer(ImportPointsType.Linework, linestring) { Name = name });
                    }
                }

                progressChanged.Report(0, Translation._("Processing markers"));

                // The master bench becomes a marker named MB at the bench altitude; it is added
                // before the bench list, so it is always the first marker.
                Point benchUTM = UtmManager.ConvertLlToUtm(benchLL);
                resultMarkerLayers.Add(new ImportMarkerLayer() { Position = new XYZPoint(benchUTM, benchAltM), Name = "MB" });

                //now do the markers
                foreach (Bench trimbleMarker in contents.Benches)
                {
                    // Bench offsets go through the same scale, rotation and projection as line
                    // vertices, so markers line up with the linework.
                    Point latLon = SphericalCoordCalcs.VincentyOffsetPoint(benchLL, trimbleMarker.benchmark.x * pointConversionM, trimbleMarker.benchmark.y * pointConversionM, rotationDegrees);
                    Point utm = UtmManager.ConvertLlToUtm(latLon);
                    ImportMarkerLayer resultMarker = new ImportMarkerLayer() { Position = new XYZPoint(utm, benchAltM + trimbleMarker.benchmark.z * 0.01 * pointConversionM), Name = trimbleMarker.name };

                    resultMarkerLayers.Add(resultMarker);
                }

                // designStore stays null when the file has no design grid; the cut/fill envelope
                // and the elevation step below both check for that.
                RasterStoreFast designStore = null;
                if (contents.Design != null)
                {
                    progressChanged.Report(0, Translation._("Processing design surface"));
                    // Rect.Empty asks CreateRasterStore to derive the envelope from the grid's own
                    // projected nodes.
                    designStore = CreateRasterStore(contents.Design, Translation._("Design surface"), Rect.Empty, false);
                    resultRasterLayers.Add(new ImportRasterLayer(SurfaceLayerTypesV2.Design, designStore));
                }

                RasterStoreFast originalStore = null;
                if (contents.Original != null)
                {
                    progressChanged.Report(0, Translation._("Processing cut fill surface"));
                    // Passing the design envelope makes the cut/fill raster cover the same
                    // rectangle as the design raster, so the two can be combined cell by cell
                    // below. Without a design grid, the cut/fill raster falls back to its own
                    // extent. The true flag lowers the valid minimum to 0 and flips the sign of
                    // the sampled values.
                    originalStore = CreateRasterStore(contents.Original, Translation._("Cut/Fill surface"), designStore?.Envelope ?? Rect.Empty, true);
                    resultRasterLayers.Add(new ImportRasterLayer(SurfaceLayerTypesV2.CutFill, originalStore));
                }

                if (designStore != null && originalStore != null)
                {
                    progressChanged.Report(0, Translation._("Processing elevation surface"));
                    // Working on a clone leaves the design layer unchanged while the elevation
                    // layer is built from the copy.
                    RasterStoreFast elevation = designStore.Clone();
                    elevation.LayerType = SurfaceLayerTypesV2.Elevation;
                    elevation.RasterName = Translation._("Elevation surface");
                    // The cut/fill values combined here were already sign-flipped inside
                    // CreateRasterStore, so a change to that flip changes this result too.
                    RasterMorphs.AddOrSubtractRasterStores(elevation, originalStore, true, false);
                    resultRasterLayers.Add(new ImportRasterLayer(SurfaceLayerTypesV2.Elevation, elevation));
                }

            }
            catch (InvalidOperationException ex)
            {
                // Shows both the exception message and its inner message; with no inner exception
                // the second argument is null.
                return ImportResults.Error(Translation._("The file isn't valid.") + " " + Translation._("Reason: {0}\nDetails: {1}", ex.Message, ex.InnerException?.Message));
            }

            // All three layer lists are returned even when empty, together with the source path
            // and this importer.
            return new ImportResults
            {
                Markers = resultMarkerLayers,
                PointLayers = resultPointLayers,
                Rasters = resultRasterLayers,
                Filename = path,
                SourceImport = this
            };

        }

        /// <summary>
        /// Reads the whole file into one buffer and hands it to Read; FileShare.Read lets other
        /// readers keep the file open meanwhile. The length is cast to int, so the file has to fit
        /// in a single array.
        /// </summary>
        public static async Task<GpsFileContents> ReadAsync(string filename, CancellationToken cancellationToken = new CancellationToken())
        {
            byte[] file_bytes;
            using (var file = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                file_bytes = new byte[file.Length];
                await file.ReadAsync(file_bytes, 0, (int) file.Length, cancellationToken);
            }
            return Read(file_bytes);
        }

        /// <summary>
        /// Parses the card header from offset 0, then follows its first_field offset to the field
        /// record; every other structure is reached through absolute byte offsets stored in that
        /// record, and 0 marks an absent chain or grid. Reading past the end of the array raises
        /// the exceptions of Buffer.BlockCopy or Encoding.GetString, which ImportInternal does not
        /// turn into an error result.
        /// </summary>
        public static GpsFileContents Read(byte[] fileBytes)
        {
            // mystart is the running cursor; each read advances it by that value's byte width, so
            // the card occupies 72 bytes ending with first_time.
            int mystart = 0;
            Card card = new Card();
            card.next_block = getUint32(fileBytes, mystart); mystart += 4;

            card.first_field = getUint32(fileBytes, mystart); mystart += 4;

            card.first_free = getUint32(fileBytes, mystart); mystart += 4;

            card.id = getUint32(fileBytes, mystart); mystart += 4;

            card.version = getUint16(fileBytes, mystart); mystart += 2;

            card.revision = getUint16(fileBytes, mystart); mystart += 2;

            //on card, there is a name. might be utf8...or just plain ascii
            card.name = removeNullChars(Encoding.UTF8.GetString(fileBytes, mystart, 32)); mystart += 32;

            card.date = getUint32(fileBytes, mystart); mystart += 4;

            card.time = getUint16(fileBytes, mystart); mystart += 2;

            card.flag = getUint16(fileBytes, mystart); mystart += 2;

            card.checksum = getUint32(fileBytes, mystart); mystart += 4;

            card.anti_checksum = getUint32(fileBytes, mystart); mystart += 4;

            card.first_time = getUint32(fileBytes, mystart); mystart += 4;

            // Parsing continues only from first_field; the card's other values are simply carried
            // into the returned contents.
            Field field = getField(fileBytes, (int)card.first_field);

            // Benches form a chain through next_bench, and 0 ends it; an offset whose top bit is
            // set turns negative after the int cast, which also ends the loop.
            int benchstart = (int)field.first_bench;
            List<Bench> benches = new List<Bench>();
            // Remembers every offset already read, so a chain such as 100 -> 200 -> 100 throws
            // instead of looping forever.
            HashSet<int> visitedBenches = new HashSet<int>();
            while (benchstart > 0)
            {
                if (!visitedBenches.Add(benchstart))
                {
                    throw new InvalidOperationException(Translation._("The benchmark list refers back to itself."));
                }
                Bench nextbench = getBench(fileBytes, benchstart);
                benches.Add(nextbench);
                benchstart = (int)nextbench.next_bench;
            }
            
            // Absent sections or hinges leave empty lists rather than null, which ImportInternal's
            // Any filter accepts as well.
            List<List<Real_3D_Point>> sections = new List<List<Real_3D_Point>>();
            if (field.first_section > 0)
            {
                sections = getLineStrings(fileBytes, (int)field.first_section);
            }

            List<List<Real_3D_Point>> hinges = new List<List<Real_3D_Point>>();
            if (field.first_hinge > 0)
            {
                hinges = getLineStrings(fileBytes, (int)field.first_hinge);
            }
            
            // A helper stays null when its grid offset is 0, and ImportInternal then skips the
            // matching raster.
            TrimbleGridHelper designHelper = null;
            TrimbleGridHelper originalHelper = null;
            if (field.first_design != 0)
            {
                designHelper =  getGridData(fileBytes, (int)field.first_design, field);
            }
            if (field.first_original > 0)
            {
                originalHelper = getGridData(fileBytes, (int)field.first_original, field);
            }

            GpsFileContents returnField = new GpsFileContents { Card = card, Design = designHelper, Original = originalHelper, Field = field, Benches = benches, Hinges = hinges, Sections = sections };
            return returnField;
        }

        #region fileFormat

        /// <summary>
        /// Reads the grid header, then ColumnCount * RowCount signed 16-bit values that follow it
        /// directly. The header's num_points must be at least that cell count, and the values must
        /// fit in the array; otherwise ArgumentOutOfRangeException is thrown. Past the check,
        /// gridPointCount always equals the cell count: 10 columns by 20 rows with num_points 250
        /// reads exactly 200 values.
        /// </summary>
        private static TrimbleGridHelper getGridData(byte[] fileBytes, int startByte, Field field)
        {
            TrimbleGrid grid = getGrid(fileBytes, startByte);
            // 48 is the byte size of the header getGrid reads: six 4-byte offsets, two 4-byte 2D
            // points, three 2-byte values, the 4-byte num_points and two unused fields of 2 and 4
            // bytes.
            int tinStart = startByte + 48;

            var totalGridPoints = grid.ColumnCount * grid.RowCount;
            var gridPointCount = Math.Min(totalGridPoints, (int) grid.num_points);

            // totalGridPoints goes negative when the int product overflows, and a num_points above
            // int.MaxValue casts to a negative count; 2L keeps the end-of-data sum in long
            // arithmetic so it cannot wrap.
            if (totalGridPoints < 0 || gridPointCount < 0 || grid.num_points < totalGridPoints || tinStart + 2L * gridPointCount > fileBytes.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(grid.num_points), "Expected at least enough points to fill the grid. File is incomplete.");
            }

            // num_points is overwritten with the count actually read before the grid is handed to
            // TrimbleGridHelper.
            grid.num_points = (uint) gridPointCount;

            //alloc the total gridPointCount, just in case the grid contains holes.
            int[] returnGrid = new int[gridPointCount];

            //now loop and read the elevations, even if there are holes in the grid.

            int bytePlace = tinStart;
            for (int mpt = 0; mpt < gridPointCount; mpt++)
            {
                // Values stay raw integers here; the unit factor and minimum valid value are
                // applied later through DoubleGrid.
                returnGrid[mpt] = getInt16(fileBytes, bytePlace);
                bytePlace += 2;
            }
            
            TrimbleGridHelper returnStore = new TrimbleGridHelper(grid, returnGrid, field);
            return returnStore;
        }

        /// <summary>
        /// Reads the header fields in file order; only the cursor arithmetic ties them to their
        /// positions, so resizing one shifts everything after it and also breaks the 48 used in
        /// getGridData.
        /// </summary>
        private static TrimbleGrid getGrid(byte[] fileBytes, int startByte)
        {
            TrimbleGrid returnGrid = new TrimbleGrid();
            int bytestart = startByte;
            returnGrid.next_block = getUint32(fileBytes, bytestart); bytestart += 4;
            returnGrid.next_grid = getUint32(fileBytes, bytestart); bytestart += 4;
            returnGrid.next_portion_left = getUint32(fileBytes, bytestart); bytestart += 4;
            returnGrid.next_portion_right = getUint32(fileBytes, bytestart); bytestart += 4;
            returnGrid.next_portion_up = getUint32(fileBytes, bytestart); bytestart += 4;
            returnGrid.next_portion_down = getUint32(fileBytes, bytestart); bytestart += 4;
            // A 2D point is two 16-bit values, hence the 4-byte step.
            returnGrid.origin = getReal_2D_Point(fileBytes, bytestart); bytestart += 4;
            returnGrid.size = getReal_2D_Point(fileBytes, bytestart); bytestart += 4;
            returnGrid.precision = getUint16(fileBytes, bytestart); bytestart += 2;
            returnGrid.compressed = getUint16(fileBytes, bytestart); bytestart += 2;
            returnGrid.smallest = getReal_1D_Point(fileBytes, bytestart); bytestart += 2;
            returnGrid.num_points = getUint32(fileBytes, bytestart); bytestart += 4;
            returnGrid.unused_1 = getUint16(fileBytes, bytestart); bytestart += 2;
            returnGrid.unused_2 = getUint32(fileBytes, bytestart); bytestart += 4;
            return returnGrid;
        }

        /// <summary>
        /// The file stores numbers big-endian; reversing the bytes gives the order BitConverter
        /// reads on little-endian hosts, so bytes 00 00 01 2C give 300.
        /// </summary>
        private static uint getUint32(byte[] fileBytes, int startIndex)
        {
            byte[] bytes = new byte[4];
            Buffer.BlockCopy(fileBytes, startIndex, bytes, 0, 4);
            Array.Reverse(bytes);
            return BitConverter.ToUInt32(bytes, 0);

        }

        /// <summary>
        /// Signed counterpart of getUint32, used for the bench latitude, longitude and altitude
        /// fields.
        /// </summary>
        private static int getInt32(byte[] fileBytes, int startIndex)
        {
            byte[] bytes = new byte[4];
            Buffer.BlockCopy(fileBytes, startIndex, bytes, 0, 4);
            Array.Reverse(bytes);
            return BitConverter.ToInt32(bytes, 0);
        }

        private static ushort getUint16(byte[] fileBytes, int startIndex)
        {
            byte[] bytes = new byte[2];
            Buffer.BlockCopy(fileBytes, startIndex, bytes, 0, 2);
            Array.Reverse(bytes);
            return BitConverter.ToUInt16(bytes, 0);
        }

        /// <summary>
        /// Every coordinate and grid value passes through here; bytes FF 38 give -200.
        /// </summary>
        private static short getInt16(byte[] fileBytes, int startIndex)
        {
            byte[] bytes = new byte[2];
            Buffer.BlockCopy(fileBytes, startIndex, bytes, 0, 2);
            Array.Reverse(bytes);
            return BitConverter.ToInt16(bytes, 0);
        }

        /// <summary>
        /// Reads three consecutive 16-bit values; callers advance their cursor by 6 afterwards.
        /// </summary>
        private static Real_3D_Point getReal_3D_Point(byte[] fileBytes, int startByte)
        {
            Real_3D_Point reals = new Real_3D_Point();
            reals.x = getInt16(fileBytes, startByte);
            startByte += 2;
            reals.y = getInt16(fileBytes, startByte);
            startByte += 2;
            reals.z = getInt16(fileBytes, startByte);
            return reals;
        }

        private static Real_2D_Point getReal_2D_Point(byte[] fileBytes, int startByte)
        {
            Real_2D_Point reals = new Real_2D_Point();
            reals.x = getInt16(fileBytes, startByte);
            startByte += 2;
            reals.y = getInt16(fileBytes, startByte);
            startByte += 2;
            return reals;
        }

        /// <summary>
        /// Only z is filled; the record is a single 2-byte value.
        /// </summary>
        private static Real_1D_Point getReal_1D_Point(byte[] fileBytes, int startByte)
        {
            Real_1D_Point reals = new Real_1D_Point();
            reals.z = getInt16(fileBytes, startByte);
            return reals;
        }

        /// <summary>
        /// Follows next_line offsets from startByte and collects each record's points as one list.
        /// The start offset is seeded into the visited set, so a chain that returns to its first
        /// record is caught as well. The loop stops at 0 or at an offset that turns negative after
        /// the int cast.
        /// </summary>
        private static List<List<Real_3D_Point>> getLineStrings(byte[] fileBytes, int startByte)
        {
            List<List<Real_3D_Point>> listLineSegments = new List<List<Real_3D_Point>>();
            HashSet<int> visitedLines = new HashSet<int> { startByte };
            Line_Str linewithdata = getLine_Str(fileBytes, startByte, out List<Real_3D_Point> points);
            listLineSegments.Add(points);
            while (linewithdata.next_line > 0 && (int)linewithdata.next_line > 0)
            {
                if (!visitedLines.Add((int)linewithdata.next_line))
                {
                    throw new InvalidOperationException(Translation._("The line list refers back to itself."));
                }
                linewithdata = getLine_Str(fileBytes, (int)linewithdata.next_line, out points);
                listLineSegments.Add(points);
            }

            return listLineSegments;
        }

        /// <summary>
        /// Reads the field record at fixed widths in file order. The offsets first_section,
        /// first_hinge, first_design, first_original and first_bench read here drive the rest of
        /// Read, so a change to any width above them moves all of them.
        /// </summary>
        private static Field getField(byte[] fileBytes, int startByte)
        {
            var field = new Field();
            int i = startByte;
            field.next_block = getUint32(fileBytes, i); i += 4;
            field.first_field = getUint32(fileBytes, i); i += 4;
            field.first_laser = getUint32(fileBytes, i); i += 4;
            field.first_interior = getUint32(fileBytes, i); i += 4;
            field.first_inc_border = getUint32(fileBytes, i); i += 4;
            field.first_exc_border = getUint32(fileBytes, i); i += 4;
            field.first_progress_interior = getUint32(fileBytes, i); i += 4;
            field.first_progress_inc_border = getUint32(fileBytes, i); i += 4;
            field.first_progress_exc_border = getUint32(fileBytes, i); i += 4;
            field.first_section = getUint32(fileBytes, i); i += 4;
            field.first_hinge = getUint32(fileBytes, i); i += 4;
            field.first_design = getUint32(fileBytes, i); i += 4;
            field.first_original = getUint32(fileBytes, i); i += 4;
            // The name is a fixed 32-byte slot padded with null characters.
            field.name = removeNullChars(Encoding.UTF8.GetString(fileBytes, i, 32)); i += 32;
            field.date = getUint32(fileBytes, i); i += 4;
            field.time = getUint16(fileBytes, i); i += 2;
            field.north = getUint32(fileBytes, i); i += 4;
            // Six bytes: the x, y and z 16-bit values of the benchmark point.
            field.benchmark = getReal_3D_Point(fileBytes, i); i += 6;
            field.x_slope = getInt16(fileBytes, i); i += 2;
            field.y_slope = getUint16(fileBytes, i); i += 2;
            field.flags = getUint16(fileBytes, i); i += 2;
            field.first_bench = getUint32(fileBytes, i); i += 4;
            field.first_no_laser = getUint32(fileBytes, i); i += 4;
            // Latitude, longitude and altitude of the bench are signed 32-bit values.
            field.bench_lat = getInt32(fileBytes, i); i += 4;
            field.bench_long = getInt32(fileBytes, i); i += 4;
            field.border_offset = getUint16(fileBytes, i); i += 2;
            field.bench_alt = getInt32(fileBytes, i); i += 4;
            field.unused_1 = getUint32(fileBytes, i); i += 4;

            return field;
        }

        /// <summary>
        /// Reads one 52-byte bench record: two offsets, a 32-byte name, the x/y/z offset that
        /// ImportInternal scales and rotates about the master bench, and two unused fields.
        /// </summary>
        private static Bench getBench(byte[] fileBytes, int startByte)
        {
            Bench bench = new Bench();
            int i = startByte;
            bench.next_block = getUint32(fileBytes, i); i += 4;
            bench.next_bench = getUint32(fileBytes, i); i += 4;
            bench.name = removeNullChars(Encoding.UTF8.GetString(fileBytes, i, 32)); i += 32;
            bench.benchmark = getReal_3D_Point(fileBytes, i); i += 6;
            bench.unused_1 = getUint16(fileBytes, i); i += 2;
            bench.unused_2 = getUint32(fileBytes, i); i += 4;
            
            return bench;
        }

        /// <summary>
        /// A 24-byte header is followed by size points of 6 bytes each; the points go out through
        /// pointList, and the header is returned for its next_line.
        /// </summary>
        private static Line_Str getLine_Str(byte[] fileBytes, int startByte, out List<Real_3D_Point> pointList)
        {
            int i = startByte;
            Line_Str vector = new Line_Str();
            vector.next_block = getUint32(fileBytes, i); i += 4;
            vector.next_line = getUint32(fileBytes, i); i += 4;
            vector.next_portion = getUint32(fileBytes, i); i += 4;

            vector.size = getUint32(fileBytes, i); i += 4;
            vector.compressed = getUint16(fileBytes, i); i += 2;

            vector.smallest = getReal_3D_Point(fileBytes, i); i += 6;
            // Checks size against the bytes left before the list is sized from it; i > Length
            // covers a header that already ran past the end. Example: 100 bytes after the header
            // hold 16 points, so size 17 throws.
            if (i > fileBytes.Length || vector.size > (uint)((fileBytes.Length - i) / 6))
            {
                throw new InvalidOperationException(Translation._("The line has more points than the file contains."));
            }
            pointList = new List<Real_3D_Point>((int)vector.size);
            for (var pt = 0; pt < vector.size; pt++)
            {
                pointList.Add(getReal_3D_Point(fileBytes, i));
                i += 6;
            }

            return vector;
        }

        #endregion

        /// <summary>
        /// Trims null characters from both ends and keeps only the part before any inner null:
        /// "AB\0\0" gives "AB", and "AB\0xy\0" gives "AB".
        /// </summary>
        private static string removeNullChars(string text)
        {
            text=text.Trim('\0');
            return text.Split('\0')[0];
        }
        
        /// <summary>
        /// Builds a raster the same way as CreateRasterStore, with these differences: it takes the
        /// UTM zone and hemisphere from CoordsConvert at the grid centre instead of UtmManager,
        /// derives the extent inline, stores the grid through SetGrid and does not flip the sign of
        /// cut/fill values.
        /// </summary>
        public RasterStoreFast CreateRasterStore_CoordsConvert(TrimbleGridHelper gridHelper, string name, Rect rect, bool isCutFillLayer = false)
        {
            Field field = gridHelper.Field;
            TrimbleGrid grid = gridHelper.Grid;

            RasterStoreFast returnRaster = new RasterStoreFast(RasterDataTypes.Double, name);

            bool FieldIsMetric = gridHelper.Field.IsMetric;
            double BenchmarkTotalAltitude = field.BenchmarkTotalAltitude;
            Point BenchmarkLocationLatLon = field.MasterBench;
            double rasterToLocal = FieldIsMetric ? 0.25 : Units.FEET_TO_METERS_MULTIPLIER;

            //add back in the original size as place holders for distance
            double gridWidth = (grid.size.x - grid.origin.x) * rasterToLocal;
            double gridHeight = (grid.size.y - grid.origin.y) * rasterToLocal;
            double xSpacing = gridWidth / (gridHelper.ColumnCount - 1); //this is width between the values / number of gaps = width of cells
            double ySpacing = gridHeight / (gridHelper.RowCount - 1); //this is width between the values / number of gaps = width of cells
            
            gridWidth += xSpacing;
            gridHeight += ySpacing;            
            double GridOriginOffsetX = grid.origin.x * rasterToLocal;
            double GridOriginOffsetY = grid.origin.y * rasterToLocal;
            double FieldNorthAngleDegrees = field.NorthDegrees;

            //calculate the extent of the grid            upper left, offset by an additional half*the xspacing to get upper left
            Point gridUpperLeftLatLon = SphericalCoordCalcs.VincentyOffsetPoint(BenchmarkLocationLatLon, GridOriginOffsetX - 0.5 * xSpacing, GridOriginOffsetY - 0.5 * ySpacing, 0);
            //lower right, offset the grid width and height
            Point gridLowerRightLatLon = SphericalCoordCalcs.VincentyOffsetPoint(gridUpperLeftLatLon, gridWidth, gridHeight, 0);
            //which averaged is the center location of the raster
            Point centerLatLon = new Point((gridUpperLeftLatLon.X + gridLowerRightLatLon.X) / 2, (gridUpperLeftLatLon.Y + gridLowerRightLatLon.Y) / 2);                      
            double pixelSizeMeters = xSpacing;
            // The zone comes from the grid centre here, without the UtmManager range check that
            // CreateRasterStore applies.
            returnRaster.UTMZone = CoordsConvert.GetUtmZone(centerLatLon);
            returnRaster.UTMNS = CoordsConvert.GetUtmNS(centerLatLon);
            
            //get the grid
            double minValidValueMeters = isCutFillLayer ? 0 : BenchmarkTotalAltitude;
            double multFactor = FieldIsMetric ? 1 : Units.FEET_TO_METERS_MULTIPLIER;

            double[,] trueValuesInTrueMetersWithNulls = gridHelper.DoubleGrid(minValidValueMeters, multFactor, returnRaster.NullValue);
            
            PointsStore ptStore = new PointsStore();

            //loop over every spot
            bool containsAtLeastOneValue = true;
            // Besides detecting data, this loop collects every non-null node's UTM position, and
            // the extent below is taken from those positions.
            for (int iy = 0; iy < trueValuesInTrueMetersWithNulls.GetLength(1); iy++)
            {
                for (int ix = 0; ix < trueValuesInTrueMetersWithNulls.GetLength(0); ix++)
                {
                    if (trueValuesInTrueMetersWithNulls[ix, iy] != returnRaster.NullValue)
                    {
                        // Row 0 lies at the top: y starts at the origin plus the widened grid
                        // height and drops by ySpacing per row.
                        double x = GridOriginOffsetX + ix * xSpacing;//the orign corner (cells look backward)                    
                        double y = GridOriginOffsetY + gridHeight - iy * ySpacing;//need an inversion here too
                        containsAtLeastOneValue = false;
                        // The conversion is pinned to the raster's own zone, so every node lands
                        // in the same UTM grid.
                        Point XYLatLon = CoordsConvert.ConvertLlToUtm(SphericalCoordCalcs.VincentyOffsetPoint(BenchmarkLocationLatLon, x, y,FieldNorthAngleDegrees), returnRaster.UTMZone);
                        ptStore.AddPoint(new XYZPoint(XYLatLon.X, XYLatLon.Y, trueValuesInTrueMetersWithNulls[ix, iy]));
                    }
                }
            }

            // containsAtLeastOneValue stays true only when every cell equals NullValue.
            if (containsAtLeastOneValue){throw new Exception("The given field contains no elevation data.");}

            if (rect == Rect.Empty)
            {
                //we always make the return raster rect be a whole number of the pixel size...which can cause an indexing issue if round - so use floor and ceiling instead!
                rect = new Rect { X = Math.Floor(ptStore.XStats.Minimum / pixelSizeMeters) * pixelSizeMeters,
                                 Y = Math.Floor(ptStore.YStats.Minimum / pixelSizeMeters) * pixelSizeMeters };
                rect.Width = Math.Ceiling(ptStore.XStats.Maximum / pixelSizeMeters) * pixelSizeMeters - rect.X;//and ceiling the widths/heights
                rect.Height = Math.Ceiling(ptStore.YStats.Maximum / pixelSizeMeters) * pixelSizeMeters - rect.Y;
            }

            returnRaster.Envelope = rect;

            //flip it
            Rect trueValuesMetersGridEnvelope = new Rect(GridOriginOffsetX - 0.5 * xSpacing, GridOriginOffsetY - 0.5 * ySpacing, gridWidth, gridHeight);

            //now get the TIN values for each
            int gridHeightInt = Convert.ToInt32((returnRaster.Envelope.Height / pixelSizeMeters));
            // Convert.ToInt32 rounds to the nearest integer, so a height of 50.0000001 pixels
            // still gives 50 rows.
            int gridWidthInt = Convert.ToInt32((returnRaster.Envelope.Width / pixelSizeMeters));
            double[,] returnGrid = GridHelpers.InitializeGridWithValue<double>(gridWidthInt, gridHeightInt, returnRaster.NullValue);

            //loop over the cells in the return raster
            for (int ix = 0; ix < gridHeightInt; ix++)
            {
                for (int iy = 0; iy < gridWidthInt; iy++)
                {
                    // Cells are sampled at their centres, with rows counted down from the
                    // envelope's top edge.
                    double xLatLon = returnRaster.Envelope.X + (iy + 0.5) * pixelSizeMeters;
                    double yLatLon = returnRaster.Envelope.Y + returnRaster.Envelope.Height - (ix + 0.5) * pixelSizeMeters;
                    Point outputSquare = CoordsConvert.ConvertUtmToLl(new Point(xLatLon, yLatLon), returnRaster.UTMZone, returnRaster.UTMNS);

                    //with the grids, the origin gets ais odd - if you set XYZ to be the true center point, all of the pixels then "hit" true 0,0 and the other neighbors.
                    //the vincenty library calls this an "antipodal point" which bugs out the calcs ( https://en.wikipedia.org/wiki/Antipodal_point)
                    //we "hack" around this by using the true base point "Y" to calc X,Y positions. We then appropriately apply "X values" to the resulting Y offset.
                    Point xRefBasePoint = new Point(outputSquare.X, BenchmarkLocationLatLon.Y);
                    // The two legs share the bench's Y, so the first distance measures only the X
                    // change and the second only the Y change; the comparisons below give them
                    // signs.
                    double trueXMeters = SphericalCoordCalcs.VincentyDistance(BenchmarkLocationLatLon, xRefBasePoint);
                    double trueYMeters = SphericalCoordCalcs.VincentyDistance(xRefBasePoint, outputSquare);
                    if (outputSquare.X < BenchmarkLocationLatLon.X) {trueXMeters = -trueXMeters;}//check x
                    if (outputSquare.Y < BenchmarkLocationLatLon.Y) {trueYMeters = -trueYMeters;}//check y

                    //now we need to unrotate fit the pixels to the grid extent                    
                    Point offsetPointRotated = UnitConversions.RotatePointAroundOrigin(FieldNorthAngleDegrees, new Point(trueXMeters, trueYMeters));

                    // returnGrid is indexed [column, row]: iy runs over columns and ix over rows
                    // here.
                    returnGrid[iy, ix] = RasterMorphs.GetRasterValueClosestQuad(trueValuesInTrueMetersWithNulls, trueValuesMetersGridEnvelope, returnRaster.NullValue, offsetPointRotated.X, offsetPointRotated.Y, false);
                }
            }

            //commit the final return grid
            returnRaster.SetGrid(returnGrid);
            return returnRaster;
        }

        //this is the actual method used
        public RasterStoreFast CreateRasterStore(TrimbleGridHelper gridHelper, string name, Rect rect, bool isCutFillLayer = false)
        {
            // Turns one grid into a north-up UTM raster. It sizes the source grid in meters around
            // the bench, fixes the zone from the grid centre, converts raw values with DoubleGrid,
            // then finds or accepts an envelope. Each output cell is then filled by undoing the
            // projection and rotation and sampling the source grid. Throws
            // InvalidOperationException when the centre is too far from current data, and a plain
            // Exception when every value is null.
            Field field = gridHelper.Field;
            TrimbleGrid grid = gridHelper.Grid;

            RasterStoreFast returnRaster = new RasterStoreFast(RasterDataTypes.Double, name);

            bool FieldIsMetric = gridHelper.Field.IsMetric;
            double BenchmarkTotalAltitude = field.BenchmarkTotalAltitude;
            Point BenchmarkLocationLatLon = field.MasterBench;
            // Same scale as line vertices in ImportInternal, so rasters line up with the linework.
            double rasterToLocal = FieldIsMetric ? 0.25 : Units.FEET_TO_METERS_MULTIPLIER;

            //add back in the original size as place holders for distance
            double gridWidth = (grid.size.x - grid.origin.x) * rasterToLocal;
            double gridHeight = (grid.size.y - grid.origin.y) * rasterToLocal;
            // Example: metric field, origin.x 0, size.x 400 and 101 columns give a width of 100 m
            // and a spacing of 1 m.
            double xSpacing = gridWidth / (gridHelper.ColumnCount - 1); //this is width between the values / number of gaps = width of cells
            double ySpacing = gridHeight / (gridHelper.RowCount - 1); //this is width between the values / number of gaps = width of cells

            // Widening by one spacing makes the extent run from half a cell before the first node
            // to half a cell after the last, so 100 m becomes 101 m; the -0.5 * spacing offsets
            // below match this.
            gridWidth += xSpacing;
            gridHeight += ySpacing;
            double GridOriginOffsetX = grid.origin.x * rasterToLocal;
            double GridOriginOffsetY = grid.origin.y * rasterToLocal;
            double FieldNorthAngleDegrees = field.NorthDegrees;

            //calculate the extent of the grid            upper left, offset by an additional half*the xspacing to get upper left
            Point gridUpperLeftLatLon = SphericalCoordCalcs.VincentyOffsetPoint(BenchmarkLocationLatLon, GridOriginOffsetX - 0.5 * xSpacing, GridOriginOffsetY - 0.5 * ySpacing, 0);
            //lower right, offset the grid width and height
            Point gridLowerRightLatLon = SphericalCoordCalcs.VincentyOffsetPoint(gridUpperLeftLatLon, gridWidth, gridHeight, 0);
            //which averaged is the center location of the raster
            Point centerLatLon = new Point((gridUpperLeftLatLon.X + gridLowerRightLatLon.X) / 2, (gridUpperLeftLatLon.Y + gridLowerRightLatLon.Y) / 2);
            // Output pixels are square and use the column spacing; the row spacing only affects
            // source positions.
            double pixelSizeMeters = xSpacing;

            // A false result becomes an InvalidOperationException, which ImportInternal reports as
            // an invalid file.
            bool utmSuccess = UtmManager.SetUTMZoneIfRequired(centerLatLon);
            if (!utmSuccess) { throw new InvalidOperationException(Translation._("The points are too far from the current data.")); }
            // The raster adopts the shared zone, the same zone that getExtent and the sampling
            // loop convert through.
            returnRaster.UTMZone = UtmManager.UTMZone; ;
            returnRaster.UTMNS = UtmManager.UTMNS;

            //get the grid
            double minValidValueMeters = isCutFillLayer ? 0 : BenchmarkTotalAltitude;
            // Cut/fill grids accept values down to 0, while other grids use the bench's total
            // altitude as the minimum; this value, the unit factor (1 for metric, feet-to-meters
            // otherwise) and the raster's null marker all go to DoubleGrid.
            double multFactor = FieldIsMetric ? 1 : Units.FEET_TO_METERS_MULTIPLIER;
            double[,] trueValuesInTrueMetersWithNulls = gridHelper.DoubleGrid(minValidValueMeters, multFactor, returnRaster.NullValue);

            //loop over every spot
            bool containsAtLeastOneValue = true;
            // containsAtLeastOneValue stays true only when every cell equals NullValue; break
            // leaves only the inner loop.
            for (int iy = 0; iy < trueValuesInTrueMetersWithNulls.GetLength(1); iy++)
            {
                for (int ix = 0; ix < trueValuesInTrueMetersWithNulls.GetLength(0); ix++)
                {
                    if (trueValuesInTrueMetersWithNulls[ix, iy] != returnRaster.NullValue)
                    {
                        containsAtLeastOneValue = false;
                        break;
                    }
                }
            }

            // This plain Exception is not among the types ImportInternal catches, so it reaches
            // the caller.
            if (containsAtLeastOneValue) { throw new Exception("The given field contains no elevation data."); }

            // A non-empty rect, as passed for the cut/fill grid, is used exactly as given, so both
            // rasters share one envelope.
            if (rect == Rect.Empty)
            {
                rect = getExtent(returnRaster, BenchmarkLocationLatLon, gridHeight, xSpacing, ySpacing, GridOriginOffsetX, GridOriginOffsetY, FieldNorthAngleDegrees, pixelSizeMeters, trueValuesInTrueMetersWithNulls);
            }

            returnRaster.Envelope = rect;

            //flip it
            Rect trueValuesMetersGridEnvelope = new Rect(GridOriginOffsetX - 0.5 * xSpacing, GridOriginOffsetY - 0.5 * ySpacing, gridWidth, gridHeight);

            //now get the TIN values for each
            int gridHeightInt = Convert.ToInt32((returnRaster.Envelope.Height / pixelSizeMeters));
            // Width and height in pixels are rounded to the nearest integer from the envelope,
            // which getExtent already snaps to whole pixels.
            int gridWidthInt = Convert.ToInt32((returnRaster.Envelope.Width / pixelSizeMeters));
            double[,] returnGrid = GridHelpers.InitializeGridWithValue<double>(gridWidthInt, gridHeightInt, returnRaster.NullValue);

            //loop over the cells in the return raster
            for (int ix = 0; ix < gridHeightInt; ix++)
            {
                for (int iy = 0; iy < gridWidthInt; iy++)
                {
                    // Example: Envelope.Y 1000, height 50, pixel 1; row 0 samples y = 1049.5 and
                    // row 49 samples y = 1000.5.
                    double xUTM = returnRaster.Envelope.X + (iy + 0.5) * pixelSizeMeters;
                    double yUTM = returnRaster.Envelope.Y + returnRaster.Envelope.Height - (ix + 0.5) * pixelSizeMeters;
                    // Converting back through UtmManager uses the same zone the envelope was built
                    // in.
                    Point outputSquare = UtmManager.ConvertUtmToLl(new Point(xUTM, yUTM));

                    //with the grids, the origin gets ais odd - if you set XYZ to be the true center point, all of the pixels then "hit" true 0,0 and the other neighbors.
                    //the vincenty library calls this an "antipodal point" which bugs out the calcs ( https://en.wikipedia.org/wiki/Antipodal_point)
                    //we "hack" around this by using the true base point "Y" to calc X,Y positions. We then appropriately apply "X values" to the resulting Y offset.
                    Point xRefBasePoint = new Point(outputSquare.X, BenchmarkLocationLatLon.Y);
                    // The distance to xRefBasePoint covers only the X change from the bench, and
                    // the next one only the Y change; the comparisons below make them signed.
                    double trueXMeters = SphericalCoordCalcs.VincentyDistance(BenchmarkLocationLatLon, xRefBasePoint);
                    double trueYMeters = SphericalCoordCalcs.VincentyDistance(xRefBasePoint, outputSquare);
                    if (outputSquare.X < BenchmarkLocationLatLon.X) { trueXMeters = -trueXMeters; }//check x
                    if (outputSquare.Y < BenchmarkLocationLatLon.Y) { trueYMeters = -trueYMeters; }//check y

                    //now we need to unrotate fit the pixels to the grid extent                    
                    Point offsetPointRotated = UnitConversions.RotatePointAroundOrigin(FieldNorthAngleDegrees, new Point(trueXMeters, trueYMeters));

                    // The rotated local offset is looked up in the source grid, whose envelope
                    // starts half a cell before the first node; returnGrid is indexed [column,
                    // row], since iy runs over columns and ix over rows.
                    returnGrid[iy, ix] = RasterMorphs.GetRasterValueClosestQuad(trueValuesInTrueMetersWithNulls, trueValuesMetersGridEnvelope, returnRaster.NullValue, offsetPointRotated.X, offsetPointRotated.Y, false);
                }
            }

            // Cut/fill values get their sign flipped into a new grid, with NullValue passed along;
            // the elevation step in ImportInternal relies on this sign.
            if (isCutFillLayer) { returnGrid = GridHelpers.MultiplyGridByValueToNewGrid(returnGrid, returnRaster.NullValue, -1); }

            //commit the final return grid
            returnRaster.Grid = returnGrid;
            return returnRaster;
        }

        /// <summary>
        /// Projects every non-null source node to UTM the same way ImportInternal projects
        /// vertices, then snaps the bounding box outward to whole multiples of pixelSize. With
        /// pixelSize 2, X values from 1001.3 to 1050.1 give X = 1000 and width 1052 - 1000 = 52.
        /// </summary>
        private Rect getExtent(RasterStoreFast rasterStore, Point benchmarkLocation, double gridHeightInM, double xSpacingInM, double ySpacingInM, double originOffsetX,
                                        double originOffsetY, double rotation, double pixelSize, double[,] doubleGrid)
        {
            PointsStore ptStore = new PointsStore();

            //loop over every spot
            for (int iy = 0; iy < doubleGrid.GetLength(1); iy++)
            {
                for (int ix = 0; ix < doubleGrid.GetLength(0); ix++)
                {
                    if (doubleGrid[ix, iy] != rasterStore.NullValue)
                    {
                        //x and y both use 0 and heights of meter measurements because it's relative to the map (not raster) origin
                        double x = originOffsetX + ix * xSpacingInM;
                        // gridHeightInM is the widened height passed by CreateRasterStore, so row
                        // 0 sits at originOffsetY plus that height and each later row lowers y by
                        // one spacing.
                        double y = originOffsetY + gridHeightInM - iy * ySpacingInM;
                        // Uses the field rotation, so the box covers the rotated grid rather than
                        // its unrotated outline.
                        Point latLon = SphericalCoordCalcs.VincentyOffsetPoint(benchmarkLocation, x, y, rotation);
                        Point xy = UtmManager.ConvertLlToUtm(latLon);
                        ptStore.AddPoint(new XYZPoint(xy.X, xy.Y, doubleGrid[ix, iy]));
                    }
                }
            }

            // Floor on the minimum and ceiling on the maximum keep every projected node inside the
            // box.
            Rect rect = new Rect { X = Math.Floor(ptStore.XStats.Minimum / pixelSize) * pixelSize,
                                   Y = Math.Floor(ptStore.YStats.Minimum / pixelSize) * pixelSize };
            rect.Width = Math.Ceiling(ptStore.XStats.Maximum / pixelSize) * pixelSize - rect.X;
            rect.Height = Math.Ceiling(ptStore.YStats.Maximum / pixelSize) * pixelSize - rect.Y;
            return rect;
        }

    }
}
