/*
 * Reads a USGS DEM text file into an elevation raster and reprojects it into the UTM zone held by
 * UtmManager. Read splits the stream into 1024-character records. It parses the first record as a
 * DemARecord (units, corners, resolutions) and the rest as DemBRecord column profiles, whose
 * samples can continue across several records. getExtent unions the sampled area of every profile,
 * and getElevations drops each sample into a column-by-row grid in which the largest Y lands in
 * row 0 and double.MaxValue marks cells with no data. ImportInternal then either reprojects from
 * lat/lon or tags the grid with the file's UTM zone before reprojecting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MapLib;
using CommonLib.HelperCode;
using CommonLib.Models;

namespace ImportExportLib
{
    /// <summary>
    /// Single-file importer; ImportInternal is the entry point and runs synchronously, wrapping its
    /// result in a completed Task.
    /// </summary>
    public class DEM_Import : ImportBase, IImportSingleFile
    {
        #region Constants

        /// <summary>
        /// Length of every record array handed out by getNextRecordFromBuffer, and the minimum
        /// DemARecord accepts.
        /// </summary>
        public const int BLOCK_SIZE = 1024;
        /// <summary>
        /// Characters pulled from the stream whenever the working buffer drops to BLOCK_SIZE or
        /// fewer.
        /// </summary>
        public const int RUNNING_BUFFER_SIZE = 4096;
        /// <summary>
        /// Raw sample value that ReadSamples turns into double.MaxValue, the same filler
        /// getElevations uses for empty cells.
        /// </summary>
        public const int NO_DATA = -32767;

        #endregion

        #region Constructor

        public DEM_Import()
            : base(() => NGettext.Wpf.Translation._("USGS DEM files"), "DEM", true, true, false, false) { }

        #endregion

        #region Public properties

        public static string DefaultFileDialogFilter { get { return "USGS DEM files (*.dem)|*.dem"; } }
        public static string DefaultExtension = ".dem";

        public string Extension { get { return DefaultExtension; } }
        public string FileDialogFilter { get { return DefaultFileDialogFilter; } }
        public override string Description { get { return NGettext.Wpf.Translation._("Contains either points (vector) or pixels (raster), with each point or pixel having an elevation value."); } }
        #endregion

        #region Internal methods

        /// <summary>
        /// Returns an error result with tracker.Success set to false when the location can't be
        /// placed in a UTM zone; cancellation is checked during reading and once more after
        /// reprojection.
        /// </summary>
        internal override Task<ImportResults> ImportInternal(string path, CommonLib.Tracker tracker, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Parsing happens first and fully in memory, so the grid is built from every B record
            // before any projection check runs.
            var (ARecord, bRecords) = Read(path, progressChanged, cancellationToken);

            var extent = getExtent(bRecords);
            var elevations = getElevations(ARecord, bRecords);
            var store = new RasterStoreFast() { Grid = elevations, Envelope = extent };

            // IsLatLon means ground reference code 0, so corners and resolutions are already in
            // degrees.
            if (ARecord.IsLatLon)
            {
                progressChanged?.Invoke(this, new ProgressChangedEventArgs(90, $"Reprojecting {Path.GetFileName(path)}"));
                // Passes only the SW and NE corners, each twice, as the four points used to pick
                // or verify the UTM zone.
                if (!UtmManager.SetUTMZoneIfRequired(new[] { ARecord.SouthWestCorner, ARecord.SouthWestCorner, ARecord.NorthEastCorner, ARecord.NorthEastCorner }))
                {
                    tracker.Success = false;
                    return Task.FromResult(ImportResults.Error(NGettext.Wpf.Translation._("Can't import the file, it's too far away from current data.")));
                }

                // Replaces the store with a new grid in UTM coordinates; the lat/lon store is not
                // kept.
                store = Helpers.LlGrid2UtmGrid.ReprojectLlToUtm(store, UtmManager, progressChanged);
            }
            else
            {
                // UtmZone comes from the A record's ground reference zone field and stays -1 when
                // the file is lat/lon.
                if (!CoordsConvert.IsUtmZone(ARecord.UtmZone))
                {
                    tracker.Success = false;
                    return Task.FromResult(ImportResults.Error(NGettext.Wpf.Translation._("Can't import the file, the geo-reference info is invalid (seems to be indicating the UTM zone is " + ARecord.UtmZone.ToString())));
                }
                // UtmNS is "S" only when the A record saw a negative SW northing; see DemARecord.
                if (!UtmManager.SetUTMZoneIfRequired(ARecord.UtmZone, ARecord.UtmNS))
                {
                    tracker.Success = false;
                    return Task.FromResult(ImportResults.Error(NGettext.Wpf.Translation._("Can't import the file, it's too far away from current data.")));
                }

                // The zone and hemisphere must be set on the store before Reproject, which
                // converts from the store's own zone to UtmManager's.
                store.UTMZone = ARecord.UtmZone;
                store.UTMNS = ARecord.UtmNS;
                ImportExportLib.DotSpatial.DotSpatialHelpers.Reproject(store, UtmManager);
            }
            cancellationToken.ThrowIfCancellationRequested();

            return Task.FromResult(new ImportResults() { Rasters = new ImportRasterLayer[] { new ImportRasterLayer(store) } });
        }

        /// <summary>
        /// Returns the header plus only the B records that have at least one row. A profile's
        /// samples are spread over its first record (after a 144-character header) and as many
        /// following records as it needs, and bRecordRowCount tracks how many are still owed.
        /// </summary>
        internal (DemARecord ARecord, List<DemBRecord> bRecords) Read(string filename, ProgressChangedEventHandler progressChanged, CancellationToken cancellationToken)
        {
            // Used only for progress percentages.
            var fileSize = (int)new FileInfo(filename).Length;
            char[] buffer = new char[0];

            DemARecord ARecord;
            var bRecords = new List<DemBRecord>();

            using (var sr = new StreamReader(filename, System.Text.Encoding.ASCII))
            {
                // The first call reads from the empty buffer, so it fills from the stream before
                // cutting the A record.
                var block = getNextRecordFromBuffer(ref buffer, sr);
                var blockCount = block.Length;

                var lastBrirorenDone = 0;

                // Always first block of 1024 characters is 'A'
                ARecord = new DemARecord(block);

                // And subsequent blocks are 'B'
                int bRecordRowCount = 0;
                DemBRecord bRecord = null;
                // Ends once the buffer is drained and no more characters can be read;
                // getNextRecordFromBuffer refills before it runs low.
                while (buffer.Length > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    block = getNextRecordFromBuffer(ref buffer, sr);
                    blockCount += block.Length;
                    int startIndex = 0;
                    int samples;
                    // Zero means the previous profile is complete, so this record starts a new B
                    // record.
                    if (bRecordRowCount == 0)
                    {
                        bRecord = new DemBRecord(ARecord, block);
                        bRecordRowCount = bRecord.Rows;
                        if (bRecordRowCount == 0)
                        {
                            // Records without rows hold no samples
                            continue;
                        }
                        bRecords.Add(bRecord);
                        samples = bRecordRowCount;
                        // A first record holds (1023 - 144 + 1) / 6 = 146 six-character samples
                        // after the header, so this cap matches what ReadSamples can parse from
                        // it.
                        if (samples > 146)
                        {
                            samples = 146;
                        }
                        // Sample fields of a first record begin after the 144-character header
                        // parsed by the DemBRecord constructor.
                        startIndex = 144;
                    }
                    else
                    {
                        // A continuation record has no header: 1024 / 6 = 170 whole sample fields.
                        // For example, Rows = 500 is read as 146, then 170, 170 and the last 14.
                        samples = bRecordRowCount;
                        if (samples > 170)
                        {
                            samples = 170;
                        }
                    }
                    // ReadSamples may read fewer if the block parses to fewer fields, but the
                    // countdown below still subtracts the requested number.
                    bRecord.ReadSamples(block, startIndex, samples);
                    bRecordRowCount -= samples;

                    // blockCount grows by 1024 per record because every record array has that
                    // length. In a 1 MB file each record adds about 0.1 percent, so an event fires
                    // roughly every tenth record.
                    var brirorenDone = (int)(100L * blockCount / fileSize);
                    // Throttle event firing - don't need too many updates to be honest
                    if (brirorenDone > lastBrirorenDone)
                    {
                        progressChanged?.Invoke(this, new ProgressChangedEventArgs(brirorenDone, $"Reading {Path.GetFileName(filename)}"));
                        lastBrirorenDone = brirorenDone;
                    }
                }
                sr.Close();
            }

            return (ARecord, bRecords);
        }

        /// <summary>
        /// Cuts one record from the front of buffer and returns it in a fresh 1024-char array whose
        /// unused tail stays '\0'. A record ends at the first CR or LF within the first 1024
        /// characters, or after exactly 1024 characters when there is none. buffer is replaced by a
        /// shorter array each time.
        /// </summary>
        private char[] getNextRecordFromBuffer(ref char[] buffer, StreamReader reader)
        {
            // The array is always BLOCK_SIZE long even when the line is shorter, which is what
            // DemARecord's length check and ReadSamples' fixed end index of 1023 rely on.
            var recordData = new char[BLOCK_SIZE];
            var foundRecord = false;

            // Read data if near end of buffer
            if (buffer.Length <= BLOCK_SIZE)
            {
                // Read may return fewer than 4096 characters; zero means end of stream, and buffer
                // is left unchanged.
                var newData = new char[RUNNING_BUFFER_SIZE];
                var read = reader.Read(newData, 0, RUNNING_BUFFER_SIZE);
                if (read > 0)
                {
                    var newBuffer = new char[buffer.Length + read];
                    // Buffer.BlockCopy counts bytes, and a char is two bytes, hence every length
                    // here is doubled.
                    Buffer.BlockCopy(buffer, 0, newBuffer, 0, 2 * buffer.Length);
                    Buffer.BlockCopy(newData, 0, newBuffer, 2 * buffer.Length, 2 * read);
                    buffer = newBuffer;
                }
            }

            // Look for EOL character then grab record
            int i;
            // The scan stops at 1024. A line of exactly 1024 characters followed by CR/LF
            // therefore takes the fixed-length path, and the terminator is stripped afterwards.
            for (i = 0; i < Math.Min(BLOCK_SIZE, buffer.Length); i++)
            {
                // Copies the i characters before the terminator and leaves the terminator at the
                // front of buffer for the stripping loop below.
                if (buffer[i] == 13)
                {
                    // CR
                    Buffer.BlockCopy(buffer, 0, recordData, 0, 2 * i);
                    buffer = deleteLeadingCharsFromBuffer(buffer, i);
                    foundRecord = true;
                    break;
                }
                else if (buffer[i] == 10)
                {
                    // LF (or CR/LF)
                    Buffer.BlockCopy(buffer, 0, recordData, 0, 2 * i);
                    buffer = deleteLeadingCharsFromBuffer(buffer, i);
                    foundRecord = true;
                    break;
                }
            }
            // Either no terminator was seen in the first 1024 characters, or fewer remain; takes
            // up to 1024, so the final short record of a file ends up padded with '\0'.
            if (!foundRecord)
            {
                // Fixed length record
                var chunk = Math.Min(BLOCK_SIZE, buffer.Length);
                Buffer.BlockCopy(buffer, 0, recordData, 0, 2 * chunk);
                buffer = deleteLeadingCharsFromBuffer(buffer, chunk);
            }
            // Remove CR/LF
            while (buffer.Length > 0 && (buffer[0] == 13 || buffer[0] == 10))
            {
                // Strips every leading CR or LF, so a CR/LF pair or blank lines between records
                // never produce an empty record.
                buffer = deleteLeadingCharsFromBuffer(buffer, 1);
            }

            return recordData;
        }

        /// <summary>
        /// Returns a new array without the first count characters; count must not exceed
        /// buffer.Length.
        /// </summary>
        internal char[] deleteLeadingCharsFromBuffer(char[] buffer, int count)
        {
            var newBuffer = new char[buffer.Length - count];
            Buffer.BlockCopy(buffer, 2 * count, newBuffer, 0, 2 * newBuffer.Length);
            return newBuffer;
        }

        #region Parsing functions

        /// <summary>
        /// end is inclusive, so (0, 39) covers 40 characters. Leading and trailing whitespace is
        /// removed.
        /// </summary>
        internal static string ParseString(char[] buffer, int start, int end)
        {
            var result = new string(buffer, start, end - start + 1);
            return result.Trim();
        }

        /// <summary>
        /// 'D' is swapped for 'E' so exponents written with D parse. A field that fails to parse
        /// yields 0 without an error.
        /// </summary>
        internal static int ParseInt(char[] buffer, int start, int end)
        {
            int.TryParse(ParseString(buffer, start, end).Replace('D', 'E'), out var result);
            return result;
        }

        /// <summary>
        /// With no tokenLength, the text is split on spaces. Otherwise it is cut into (end - start
        /// + 1) / tokenLength fixed-width fields, and a trailing partial field is dropped: (0, 11,
        /// 6) gives 2 fields. Fields that fail to parse stay 0, so the result always has one entry
        /// per field.
        /// </summary>
        internal static int[] ParseInts(char[] buffer, int start, int end, int tokenLength = -1)
        {
            string[] tokens;
            if (tokenLength <= 0)
            {
                tokens = ParseString(buffer, start, end).Replace('D', 'E').Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                // Fixed-width fields keep their padding spaces; int.TryParse's default style
                // accepts leading and trailing whitespace.
                tokens = new string[(end - start + 1) / tokenLength];
                int tokenIndex = 0;
                for (var i = tokens.Length; i > 0; i--)
                {
                    tokens[tokenIndex++] = new string(buffer, start, tokenLength).Replace('D', 'E');
                    start += tokenLength;
                }
            }

            int[] results;
            results = new int[tokens.Length];
            for (int i = 0; i < tokens.Length; i++)
            {
                if (int.TryParse(tokens[i], out int resultPart))
                {
                    results[i] = resultPart;
                }
            }
            return results;
        }

        /// <summary>
        /// Same as ParseInt; for example "0.12D+03" becomes "0.12E+03" and parses to 120.
        /// </summary>
        internal static double ParseDouble(char[] buffer, int start, int end)
        {
            double.TryParse(ParseString(buffer, start, end).Replace('D', 'E'), out var result);
            return result;
        }

        /// <summary>
        /// Double counterpart of ParseInts with the same fixed-width and split rules; unparseable
        /// fields stay 0.
        /// </summary>
        internal static double[] ParseDoubles(char[] buffer, int start, int end, int tokenLength = -1)
        {
            string[] tokens;
            if (tokenLength <= 0)
            {
                tokens = ParseString(buffer, start, end).Replace('D', 'E').Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                tokens = new string[(end - start + 1) / tokenLength];
                int tokenIndex = 0;
                for (var i = tokens.Length; i > 0; i--)
                {
                    tokens[tokenIndex++] = new string(buffer, start, tokenLength).Replace('D', 'E');
                    start += tokenLength;
                }
            }

            double[] results;
            results = new double[tokens.Length];
            for (int i = 0; i < tokens.Length; i++)
            {
                if (double.TryParse(tokens[i], out double resultPart))
                {
                    results[i] = resultPart;
                }
            }
            return results;
        }

        #endregion

        /// <summary>
        /// Union of the sampled area of every B record. An empty or null list gives Rect.Empty,
        /// whose negative infinite width getElevations then rejects as an invalid extent.
        /// </summary>
        internal Rect getExtent(List<DemBRecord> bRecords)
        {
            if (bRecords == null || !bRecords.Any())
            {
                return Rect.Empty;
            }

            // Rect is a struct, so Union below changes only this local copy. A record whose Extent
            // is Empty contributes nothing.
            var result = bRecords[0].Extent;
            foreach (var record in bRecords.Skip(1))
            {
                result.Union(record.Extent);
            }

            return result;
        }

        /// <summary>
        /// Builds a grid indexed [column, row] sized from the union extent. Each profile fills one
        /// column, and samples that fall outside the grid are skipped. Cells no sample reaches keep
        /// double.MaxValue.
        /// </summary>
        internal double[,] getElevations(DemARecord ARecord, List<DemBRecord> bRecords)
        {
            var extent = getExtent(bRecords);
            // The negated comparisons also reject NaN, because NaN > 0 is false.
            if (!(ARecord.XResolution > 0d) || !(ARecord.YResolution > 0d) || double.IsInfinity(ARecord.XResolution) || double.IsInfinity(ARecord.YResolution))
            {
                throw new InvalidDataException("The DEM file contains an invalid grid resolution.");
            }
            // Each profile's extent is one cell wide and centred on its X. Profiles at X = 0, 30
            // and 60 with XResolution 30 span -15 to 75, so width 90 gives 3 columns.
            var columnsValue = Math.Round(extent.Width / ARecord.XResolution);
            var rowsValue = Math.Round(extent.Height / ARecord.YResolution);
            if (double.IsNaN(columnsValue) || double.IsNaN(rowsValue) || columnsValue < 0d || rowsValue < 0d || columnsValue > int.MaxValue || rowsValue > int.MaxValue)
            {
                throw new InvalidDataException("The DEM file contains an invalid grid extent.");
            }
            var columns = (int)columnsValue;
            var rows = (int)rowsValue;
            // Dimension 0 is taken as the column count and dimension 1 as the row count, matching
            // the [i, row] indexing below.
            var elevations = GridHelpers.InitializeGridWithValue(columns, rows, double.MaxValue);
            var gridColumns = elevations.GetLength(0);
            var gridRows = elevations.GetLength(1);

            foreach (var record in bRecords)
            {
                // extent.X sits half a cell before the first profile, so the ratio lands mid-cell
                // before Floor. The profile at X = 30 in the example above gives (30 + 15) / 30 =
                // 1.5, so column 1.
                var iValue = Math.Floor((record.XY0.X - extent.X) / ARecord.XResolution);
                var j0Value = Math.Floor((record.XY0.Y - extent.Y) / ARecord.YResolution);
                if (double.IsNaN(iValue) || double.IsNaN(j0Value) || iValue < 0d || iValue >= gridColumns || j0Value < int.MinValue || j0Value > int.MaxValue)
                {
                    continue;
                }
                var i = (int)iValue;
                var j0 = (long)j0Value;
                for (var j = 0; j < record.Rows && j < record.Samples.Length; j++)
                {
                    // j0 + j counts cells up from the southern edge, so the first sample of the
                    // lowest profile goes to the last row. With rows = 100, j0 = 0 and j = 0, the
                    // row is 99.
                    var row = rows - (j0 + j) - 1;
                    if (row < 0 || row >= gridRows)
                    {
                        continue;
                    }
                    elevations[i, (int)row] = record.Samples[j];
                }
            }


            return elevations;
        }

        /// <summary>
        /// Values match the ground-unit code read from the A record, which is cast directly;
        /// elevation units are mapped separately.
        /// </summary>
        public enum MeasureUnits
        {
            Radian = 0,
            Feet = 1,
            Meters = 2,
            ArcSeconds = 3
        }

        /// <summary>
        /// Cast directly from the single-character process code field of the A record.
        /// </summary>
        public enum ProcessCodes
        {
            AutocorrelationResampleSimpleBilinear = 1,
            ManualProfileGRIDEMSimpleBilinear = 2,
            DLGHysographyCTOG8DirectionLinear = 3,
            DCASS4DirectionLinearInterpolation = 4,
            DLGHypsographyLINETRACE = 5,
            DLGHypsographyCPSANUDEMGRASSComplexPolynomial = 6,
            ElectronicImaging = 7
        }

        /// <summary>
        /// Delimiter for fields parsed without a fixed token length, such as the projection
        /// parameters.
        /// </summary>
        public static char[] SEPARATOR = new char[] { ' ' };

        #endregion

        #region Nested classes

        /// <summary>
        /// Parses the 1024-character header record by fixed, inclusive character ranges and
        /// converts corners and resolutions into metres or degrees. For UTM data it also derives
        /// the zone and hemisphere.
        /// </summary>
        internal class DemARecord : IHasUtmZoneUtmNS
        {
            public string Filename { get; private set; }
            public string FreeFormatText { get; private set; }
            public string SEGeographicCorner { get; private set; }  // for use by SBET
            public ProcessCodes ProcessCode { get; private set; }
            public string SectionalIndicator { get; private set; }
            public string OriginCode { get; private set; }
            public int DemLevelCode { get; private set; }
            public int ElevationPatternCode { get; private set; }
            public int GroundRefSystemCode { get; private set; }
            public int GroundRefSystemZone { get; private set; }
            public string UtmNS { get; set; }
            public double[] ProjectionParams { get; private set; }
            public MeasureUnits GroundUnits { get; private set; }
            public MeasureUnits ElevationUnits { get; private set; }
            public int PolygonSides { get; private set; }
            public double MinElevation { get; private set; }
            public double MaxElevation { get; private set; }
            public double RefAngle { get; private set; }
            public int ElevationsAccuracyCode { get; private set; }
            public double XResolution { get; private set; }
            public double YResolution { get; private set; }
            public double ZResolution { get; private set; }
            public Point SouthWestCorner { get; private set; }
            public Point NorthWestCorner { get; private set; }
            public Point SouthEastCorner { get; private set; }
            public Point NorthEastCorner { get; private set; }

            /// <summary>
            /// Ground reference code 0 is the only value treated as geographic; any other code is
            /// handled as UTM.
            /// </summary>
            public bool IsLatLon { get { return GroundRefSystemCode == 0; } }
            /// <summary>
            /// Stays -1 for lat/lon files, since it is only assigned in the UTM branch of the
            /// constructor.
            /// </summary>
            public int UtmZone { get; set; } = -1;

            public DemARecord(char[] data)
            {
                if (data == null)
                {
                    throw new ArgumentNullException("data", "Data cannot be null");
                }
                if (data.Length < BLOCK_SIZE)
                {
                    throw new ArgumentException("Not enough data (1024 characters required)");
                }

                Filename = DEM_Import.ParseString(data, 0, 39);
                FreeFormatText = DEM_Import.ParseString(data, 40, 79);
                SEGeographicCorner = DEM_Import.ParseString(data, 109, 134);
                ProcessCode = (ProcessCodes)DEM_Import.ParseInt(data, 135, 135);
                SectionalIndicator = DEM_Import.ParseString(data, 137, 139);
                OriginCode = DEM_Import.ParseString(data, 140, 143);
                DemLevelCode = DEM_Import.ParseInt(data, 144, 149);
                ElevationPatternCode = DEM_Import.ParseInt(data, 150, 155);
                GroundRefSystemCode = DEM_Import.ParseInt(data, 156, 161);
                GroundRefSystemZone = DEM_Import.ParseInt(data, 162, 167);
                ProjectionParams = DEM_Import.ParseDoubles(data, 168, 527);
                GroundUnits = (MeasureUnits)DEM_Import.ParseInt(data, 528, 533);
                var elevationUnits = DEM_Import.ParseInt(data, 534, 539);
                // Code 1 means feet; any other value, including an unparsed 0, is treated as
                // metres.
                ElevationUnits = (elevationUnits == 1 ? MeasureUnits.Feet : MeasureUnits.Meters);

                // Feet become metres, arc seconds become degrees (for example -324000 / 3600 =
                // -90), and radians become degrees; metres stay unchanged.
                double conversion = 1d;
                if (GroundUnits == MeasureUnits.Feet)
                {
                    conversion = Units.FEET_TO_METERS_MULTIPLIER;  // feet to metres
                }
                else if (GroundUnits == MeasureUnits.ArcSeconds)
                {
                    conversion = 1d / 3600d;  // arc seconds to degrees
                }
                else if (GroundUnits == MeasureUnits.Radian)
                {
                    conversion = 180 / Math.PI;
                }
                var elevationConversion = (ElevationUnits == MeasureUnits.Feet ? Units.FEET_TO_METERS_MULTIPLIER : 1);   // feet to metres
                PolygonSides = DEM_Import.ParseInt(data, 540, 545);
                // Hemisphere defaults to north here and switches to south below only when the SW
                // northing is negative.
                if (!IsLatLon)
                {
                    UtmZone = GroundRefSystemZone;
                    UtmNS = "N";
                }
                // 192 characters in 24-character fields give 8 values, read as X/Y pairs in the
                // order SW, NW, NE, SE.
                var corners = DEM_Import.ParseDoubles(data, 546, 737, 24);
                var df = 0d;
                // Tests the raw SW northing before conversion. When it is negative, 10,000,000 is
                // added to every corner's Y, so -500 becomes 9,999,500.
                if (corners[1] < 0d && !IsLatLon)
                {
                    df = 1e7d;
                    UtmNS = "S";
                }
                SouthWestCorner = new Point(corners[0] * conversion, corners[1] * conversion + df);
                NorthWestCorner = new Point(corners[2] * conversion, corners[3] * conversion + df);
                NorthEastCorner = new Point(corners[4] * conversion, corners[5] * conversion + df);
                SouthEastCorner = new Point(corners[6] * conversion, corners[7] * conversion + df);
                // 48 characters give two 24-character fields, the minimum and maximum elevation.
                var elevations = DEM_Import.ParseDoubles(data, 738, 785, 24);
                MinElevation = elevations[0] * elevationConversion;
                MaxElevation = elevations[1] * elevationConversion;
                RefAngle = DEM_Import.ParseDouble(data, 786, 809);
                ElevationsAccuracyCode = DEM_Import.ParseInt(data, 810, 815);
                // 36 characters in 12-character fields give X, Y and Z resolution. Z uses the
                // elevation conversion so samples come out in metres.
                var resolutions = DEM_Import.ParseDoubles(data, 816, 851, 12);
                XResolution = resolutions[0] * conversion;
                YResolution = resolutions[1] * conversion;
                ZResolution = resolutions[2] * elevationConversion;
            }
        }

        /// <summary>
        /// Holds one elevation profile, which is a single grid column. The header fields come from
        /// the first 144 characters of its first record, and samples arrive through repeated
        /// ReadSamples calls.
        /// </summary>
        internal class DemBRecord
        {
            /// <summary>
            /// Count of samples stored so far; it is the next write position and caps the height of
            /// Extent.
            /// </summary>
            private int _sampleIndex;
            public DemARecord ARecord { get; private set; }
            public Point XY0 { get; private set; }
            public double ProfileElevation { get; private set; }
            public int Column { get; private set; }
            public int Rows { get; private set; }
            public double MinElevation { get; private set; }
            public double MaxElevation { get; private set; }
            public double[] Samples { get; private set; }

            /// <summary>
            /// Covers only the samples read so far: one cell wide, starting half a cell below and
            /// left of XY0. Five samples at YResolution 30 give a height of 150.
            /// </summary>
            public Rect Extent
            {
                get
                {
                    if (_sampleIndex == 0)
                    {
                        // Nothing read yet - intent of function is to return only the area of read samples
                        return Rect.Empty;
                    }

                    var x = XY0.X - ARecord.XResolution / 2;
                    var y = XY0.Y - ARecord.YResolution / 2;
                    return new Rect(x, y, ARecord.XResolution, _sampleIndex * ARecord.YResolution);
                }
            }

            /// <summary>
            /// Converts units the same way as DemARecord, so XY0 and the elevations share the
            /// header's metres or degrees.
            /// </summary>
            public DemBRecord(DemARecord aRecord, char[] data)
            {
                ExceptionHelper.ThrowIfArgNull(aRecord, nameof(aRecord));
                ExceptionHelper.ThrowIfArgNull(data, nameof(data));
                if (data.Length < 144)
                {
                    throw new ArgumentException("Not enough data (min. 144 characters required)");
                }

                ARecord = aRecord;
                // Two 6-character integers; only the second is kept, as Column.
                var linCol = DEM_Import.ParseInts(data, 0, 11, 6);
                Column = linCol[1];
                // Two 6-character integers; only the first is used, as the row count that drives
                // the sample countdown in Read.
                var rows = DEM_Import.ParseInts(data, 12, 23, 6);
                Rows = rows[0];
                // Samples starts empty and only for positive row counts; ReadSamples grows it as
                // blocks arrive.
                if (Rows > 0)
                {
                    Samples = new double[0];
                }

                double groundConversion = 1d;
                switch (ARecord.GroundUnits)
                {
                    case MeasureUnits.Feet:
                        groundConversion = Units.FEET_TO_METERS_MULTIPLIER;
                        break;
                    case MeasureUnits.ArcSeconds:
                        groundConversion = 1d / 3600d;  // arc seconds to degrees
                        break;
                    case MeasureUnits.Radian:
                        groundConversion = 180 / Math.PI;
                        break;
                }
                var elevationConversion = (ARecord.ElevationUnits == MeasureUnits.Feet ? Units.FEET_TO_METERS_MULTIPLIER : 1d);   // feet to metres

                // Two 24-character doubles give the X and Y of the profile's first sample.
                var bb = DEM_Import.ParseDoubles(data, 24, 71, 24);
                var x0 = bb[0] * groundConversion;
                var y0 = bb[1] * groundConversion;
                // Applies the same 10,000,000 false-northing shift that DemARecord uses for
                // southern UTM data, judged on this profile's own Y.
                if (y0 < 0d && !ARecord.IsLatLon)
                {
                    y0 += 1e7d;
                }
                XY0 = new Point(x0, y0);
                ProfileElevation = DEM_Import.ParseDouble(data, 72, 95) * elevationConversion;
                var eleMinMax = DEM_Import.ParseDoubles(data, 96, 143, 24);
                MinElevation = eleMinMax[0] * elevationConversion;
                MaxElevation = eleMinMax[1] * elevationConversion;
            }

            /// <summary>
            /// Appends up to samples values parsed from 6-character fields between samplesOffset
            /// and the end of the 1024-character block. Each value is scaled by ZResolution and
            /// offset by ProfileElevation, and the array is never filled past Rows.
            /// </summary>
            public void ReadSamples(char[] data, int samplesOffset, int samples)
            {
                // Offset 144 yields 146 fields and offset 0 yields 170; fields that fail to parse
                // come back as 0.
                var dt = DEM_Import.ParseInts(data, samplesOffset, 1023, 6);
                samples = Math.Min(samples, dt.Length);

                // The target length is capped at Rows. Growth at least doubles but never exceeds
                // Rows: with Rows = 500 and blocks of 146, 170 and 170, the length goes 146, 316,
                // then 500 rather than 632.
                var required = (int)Math.Min(Rows, (long)_sampleIndex + Math.Max(samples, 0));
                if (Samples != null && Samples.Length < required)
                {
                    var grown = Samples;
                    Array.Resize(ref grown, (int)Math.Min(Rows, Math.Max(required, 2L * grown.Length)));
                    Samples = grown;
                }

                double value;
                for (int i = 0; i < samples; i++)
                {
                    // Missing samples are stored as double.MaxValue, matching the value
                    // getElevations puts in unfilled cells.
                    if (dt[i] == NO_DATA)
                    {
                        value = double.MaxValue;
                    }
                    else
                    {
                        // Converts the stored integer into an elevation: raw 120 with ZResolution
                        // 0.5 and ProfileElevation 100 gives 160.
                        value = dt[i] * ARecord.ZResolution + ProfileElevation;
                    }
                    // Values beyond the array length are dropped, so a profile never keeps more
                    // than Rows samples.
                    if (_sampleIndex < Samples.Length)
                    {
                        Samples[_sampleIndex++] = value;
                    }
                }
            }
        }

        #endregion

    }
}
