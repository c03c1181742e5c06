/*
 * Imports an SRTM elevation tile (.hgt SRTM1/SRTM3 or .dem SRTM30) as a UTM raster layer.
 * ImportInternal checks the file name and size, then LoadPointsAsLatLonGrid reads 16-bit samples
 * into a column-by-row grid using a header from GetSrtmDemHeader. That header comes from a sidecar
 * .hdr file when one exists; otherwise the file name and size pick one of the Srtm1, Srtm3 or
 * Srtm30 header subclasses, which supply grid size, cell size and the no-data value. The grid's
 * geographic envelope is derived from the header, the UTM zone is set from that envelope, and the
 * grid is reprojected to UTM.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommonLib;
using CommonLib.HelperCode;
using MapLib;
using ImportExportLib.Helpers;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
	public class SRTM_Dem_Import : ImportBase, IImportSingleFile
	{
		public static string DefaultExtension = ".hgt";

		public SRTM_Dem_Import() : base(() => _("Space Shuttle Radar Topography (SRTM)"), "STRM1 or STRM3 DEM", true, true, false, false) { }

		public static string DefaultFileDialogFilter
		{
			// Both SRTM1 and SRTM3 entries select the same *.hgt files; the two are told apart
			// later only by file size.
			get { return "SRTM1 files (*.hgt)|*.hgt|SRTM3 files (*.hgt)|*.hgt|SRTM30 files (*.dem)|*.dem"; }
		}

		public string Extension => DefaultExtension;

		public string FileDialogFilter => DefaultFileDialogFilter;

		public override string Description
		{
			get { return _("The Shuttle Radar Topography Mission (SRTM) is an international research effort that obtained digital elevation models on a near-global scale from 56°S to 60°N."); }
		}

		#region ImportInternal

		internal override Task<ImportResults> ImportInternal(string path, Tracker tracker,
			ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			// A non-null message aborts the import before any file data is read.
			string importMessage = validateSrtmDemFile(path);
			if (importMessage != null) return Task.FromResult(ImportResults.Error(importMessage));

			SrtmDemHeader header;
			// The loader returns an int grid indexed [column, row], which is converted to double
			// for the raster store.
			var grid = GridHelpers.ConvertGridType<int, double>(LoadPointsAsLatLonGrid(path, out header, progressChanged));
			// ULXMAP/ULYMAP are the centre of the upper-left cell, so the edges sit half a cell
			// outward; e.g. SRTM3 tile n45e007 has ULXMAP 7 and ULYMAP 46, giving left 7 -
			// 1.5/3600, bottom 46 - 1200×3/3600 - 1.5/3600 = 45 - 1.5/3600, and width 1201×3/3600.
			Rect llEnvelope = new Rect(header.ULXMAP - header.XDIM / 2, header.ULYMAP - (header.NROWS - 1) * header.YDIM - (header.YDIM / 2), (header.XDIM * header.NCOLS), (header.YDIM * header.NROWS));
			  
			// If the UTM manager rejects the envelope, the import ends with an error and nothing
			// is reprojected.
			if (!UtmManager.SetUTMZoneIfRequired(llEnvelope))
				return Task.FromResult(ImportResults.Error(_("Can't import the file, it's too far away from current data.")));

			if (progressChanged != null) progressChanged.Report(this, 90, _("Reprojecting"));

			var utmRaster = LlGrid2UtmGrid.ReprojectLlToUtm(new RasterStoreFast() { Grid = grid, Envelope = llEnvelope }, UtmManager, progressChanged);

			ImportResults r = new ImportResults();
			r.Rasters = new ImportRasterLayer[] { new ImportRasterLayer(utmRaster) };
			// All work above runs synchronously, so the returned task is already complete; the
			// cancellation token is never consulted.
			return Task.FromResult(r);
		}

        private static string validateSrtmDemFile(string filename)
        {
            // Stays null when every check passes, which ImportInternal treats as a valid file.
            string message = null;

            if (!File.Exists(filename)) return _("File could not be found!");

            FileInfo fileInfo = new FileInfo(filename);

            string name = Path.GetFileNameWithoutExtension(filename).ToLowerInvariant();

            // An .hgt name must look like "n45e007", with a latitude letter first and a longitude
            // letter at index 3, and its size must be 3601×3601×2 = 25934402 bytes (SRTM1) or
            // 1201×1201×2 = 2884802 bytes (SRTM3).
            if (Path.GetExtension(filename).Equals(".hgt", StringComparison.InvariantCultureIgnoreCase))
            {
                if ((!name.StartsWith("n") && !name.StartsWith("s"))) return _("Filename does not start with an expected character!");

                if (name.Substring(3, 1) != "e" && name.Substring(3, 1) != "w") return _("Filename does not contain an expected character!");

                if (fileInfo.Length != 25934402 && fileInfo.Length != 2884802)
                    return _("File is not expected size!");
            }
            else if (Path.GetExtension(filename).Equals(".hgt", StringComparison.InvariantCultureIgnoreCase))
            {
                if (fileInfo.Length != 25934402) return _("File is not expected size!");

                if ((!name.StartsWith("w") && !name.StartsWith("e"))) return _("Filename does not start with an expected character!");

                if (name.Substring(4, 1) != "n" && name.Substring(4, 1) != "s") return _("Filename does not contain an expected character!");
            }

            // Files with any extension other than .hgt reach this point after only the existence
            // check.
            return message;
        }

		internal static int[,] LoadPointsAsLatLonGrid(string filename, out SrtmDemHeader header, ProgressChangedEventHandler progressCallback = null)
		{
			// Stays null when the file is missing, and the method then returns a null grid.
			header = null;

			if (progressCallback != null)
				progressCallback.Report(0, "Reading from file");

			if (!File.Exists(filename))
			{
				return null;
			}

			header = GetSrtmDemHeader(filename);

			int numberOfValues = header.NCOLS * header.NROWS;
			// Gives roughly 100 progress steps; for SRTM3, 1201×1201 = 1442401 values gives a step
			// of 14424.
			int updateStep = numberOfValues / 100;
			int lastSent = 0;

			// Cells start at int.MaxValue, so cells whose sample equals NODATA keep that value as
			// a no-data marker.
			var grid = GridHelpers.InitializeGridWithValue(header.NCOLS, header.NROWS, int.MaxValue);

			byte[] bytes = FileHelpers.ReadFileBytes(filename);
			int column = 0;
			int row = 0;

			byte[] pairBytes = new byte[2];
			for (int i = 0; i < numberOfValues; i++)
			{
				// Each sample is two bytes at offset i×2, and reversing them turns the file's
				// big-endian order into the order BitConverter reads on little-endian hosts.
				// BYTEORDER is not consulted here.
				Array.Copy(bytes, i * 2, pairBytes, 0, 2);
				Array.Reverse(pairBytes);
				var value = BitConverter.ToInt16(pairBytes, 0);

				// The short sample is widened to double and compared with NODATA, which is -32768
				// for SRTM1/3 and -9999 by default for SRTM30.
				if (value != header.NODATA)
				{
					// Samples run row by row from the top; e.g. with NCOLS 1201, i = 1202 gives
					// column 1, row 1.
					column = i % header.NCOLS;

					row = i / header.NCOLS;

					grid[column, row] = value;
				}

				if (progressCallback != null)
				{
					// A report is sent only when the whole percentage rises, not on every sample.
					int complete = i / updateStep;

					if (complete > lastSent)
					{
						if (progressCallback != null)
							progressCallback.Report(complete, "Reading " + Path.GetFileName(filename));

						lastSent = complete;
					}
				}
			}

			if (progressCallback != null)
				progressCallback.Report(100, "Reading complete");

			return grid;
		}

		private static Srtm30DemHeader readHeaderFromFile(string filename)
		{
			// Returning null when no .hdr exists lets GetSrtmDemHeader fall back to the file name.
			if (!File.Exists(filename)) return null;

			try
			{
				// The header starts from SRTM30 defaults, so any key missing from the .hdr keeps
				// the 6000×4800 grid, 30-arc-second cells and -9999 no-data value.
				Srtm30DemHeader header = new Srtm30DemHeader();

				string[] lines = File.ReadAllText(filename).Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

				foreach (string line in lines)
				{
					// A line counts only if it splits into exactly a key and a value on spaces or
					// tabs; other lines and unknown keys are ignored.
					string[] parts = line.Split(new string[] { " ", "\t" }, StringSplitOptions.RemoveEmptyEntries);

					if (parts.Length != 2) continue;

					switch (parts[0].ToUpperInvariant())
					{
						case "BYTEORDER":
							header.BYTEORDER = parts[1];
							break;
						case "LAYOUT":
							header.LAYOUT = parts[1];
							break;
						case "NROWS":
							header.NROWS = Convert.ToInt32(parts[1], CultureInfo.InvariantCulture);
							break;
						case "NCOLS":
							header.NCOLS = Convert.ToInt32(parts[1], CultureInfo.InvariantCulture);
							break;
						case "NBANDS":
							header.NBANDS = Convert.ToInt32(parts[1], CultureInfo.InvariantCulture);
							break;
						case "NBITS":
							header.NBITS = Convert.ToInt32(parts[1], CultureInfo.InvariantCulture);
							break;
						case "BANDROWBYTES":
							header.BANDROWBYTES = Convert.ToInt32(parts[1], CultureInfo.InvariantCulture);
							break;
						case "TOTALROWBYTES":
							header.TOTALROWBYTES = Convert.ToInt32(parts[1], CultureInfo.InvariantCulture);
							break;
						case "BANDGAPBYTES":
							header.BANDGAPBYTES = Convert.ToInt32(parts[1], CultureInfo.InvariantCulture);
							break;
						case "NODATA":
							header.NODATA = Convert.ToDouble(parts[1], CultureInfo.InvariantCulture);
							break;
						case "ULXMAP":
							header.ULXMAP = Convert.ToDouble(parts[1], CultureInfo.InvariantCulture);
							break;
						case "ULYMAP":
							header.ULYMAP = Convert.ToDouble(parts[1], CultureInfo.InvariantCulture);
							break;
						case "XDIM":
							header.XDIM = Convert.ToDouble(parts[1], CultureInfo.InvariantCulture);
							break;
						case "YDIM":
							header.YDIM = Convert.ToDouble(parts[1], CultureInfo.InvariantCulture);
							break;
					}
				}

				return header;
			}
			catch (Exception ex)
			{
				Telemetry.TrackException(ex, false);
				// Any parse failure, such as a non-numeric value, is logged and rethrown as a
				// general Exception carrying the original message.
				throw new Exception("Problem reading SRTM30 header file." + Environment.NewLine + ex.Message);
			}
		}

		internal static SrtmDemHeader GetSrtmDemHeader(string filename)
		{
			// A .hdr file with the same base name takes precedence over anything read from the
			// file name.
			SrtmDemHeader header = readHeaderFromFile(Path.ChangeExtension(filename, ".hdr"));

			if (header == null)
				header = readHeaderFromFilename(filename);

			// Filename parsers return null for names that do not match their expected pattern.
			if (header == null)
				throw new Exception("Could not determine header information for this SRTM30 file!");

			return header;
		}

		private static SrtmDemHeader readHeaderFromFilename(string filename)
		{
			// The extension decides first; for any other extension, a size of 6000×4800×2 =
			// 57600000 bytes selects SRTM30 and anything else is treated as SRTM1/3.
			if (Path.GetExtension(filename).ToUpperInvariant() == ".DEM")
				return readSrtm30HeaderFromFilename(filename);

			if (Path.GetExtension(filename).ToUpperInvariant() == ".HGT")
				return readSrtm1Or3HeaderFromFilename(filename);

			FileInfo fileInfo = new FileInfo(filename);

			if (fileInfo.Length == 57600000)
				return readSrtm30HeaderFromFilename(filename);

			return readSrtm1Or3HeaderFromFilename(filename);
		}

		private static Srtm30DemHeader readSrtm30HeaderFromFilename(string filename)
		{
			string name = Path.GetFileNameWithoutExtension(filename).ToLowerInvariant();

			// Expects seven characters such as "w020n40", naming the upper-left corner, and moves
			// ULXMAP/ULYMAP half a cell inward to that cell's centre: w020n40 gives ULXMAP -20 +
			// 15/3600 and ULYMAP 40 - 15/3600.
			if (name.Length != 7) return null;
			if (!name.StartsWith("w") && !name.StartsWith("e")) return null;
			if (name.Substring(4, 1) != "n" && name.Substring(4, 1) != "s") return null;

			Srtm30DemHeader header = new Srtm30DemHeader();

			switch (name.Substring(0, 1))
			{
				case "e":
					header.ULXMAP = Convert.ToInt32(name.Substring(1, 3)) + header.XDIM / 2;
					break;
				case "w":
					header.ULXMAP = -1 * Convert.ToInt32(name.Substring(1, 3)) + header.XDIM / 2;
					break;
			}

			switch (name.Substring(4, 1))
			{
				case "n":
					header.ULYMAP = Convert.ToInt32(name.Substring(5, 2)) - header.YDIM / 2;
					break;
				case "s":
					header.ULYMAP = -1 * Convert.ToInt32(name.Substring(5, 2)) - header.YDIM / 2;
					break;
			}

			return header;
		}

		private static SrtmDemHeader readSrtm1Or3HeaderFromFilename(string filename)
		{
			FileInfo fileInfo = new FileInfo(filename);

			// The size picks the resolution, and any other size throws instead of returning null.
			if (fileInfo.Length == 25934402)
				return readSrtm1HeaderFromFilename(filename);

			if (fileInfo.Length == 2884802)
				return readSrtm3HeaderFromFilename(filename);

			throw new Exception("Could not figure out the geographic location of this file.");
		}

		private static SrtmDemHeader readSrtm3HeaderFromFilename(string filename)
		{
			string name = Path.GetFileNameWithoutExtension(filename).ToLowerInvariant();

			// The named latitude is the centre of the bottom row, so ULYMAP adds 1200×3/3600 = 1
			// degree: n45e007 gives ULXMAP 7 and ULYMAP 46, while s12w077 gives ULXMAP -77 and
			// ULYMAP -11.
			if (name.Length != 7) return null;
			if (!name.StartsWith("n") && !name.StartsWith("s")) return null;
			if (name.Substring(3, 1) != "e" && name.Substring(3, 1) != "w") return null;

			Srtm3DemHeader header = new Srtm3DemHeader();

			switch (name.Substring(3, 1))
			{
				case "e":
					header.ULXMAP = Convert.ToInt32(name.Substring(4, 3));
					break;
				case "w":
					header.ULXMAP = -1 * Convert.ToInt32(name.Substring(4, 3));
					break;
			}

			switch (name.Substring(0, 1))
			{
				case "n":
					header.ULYMAP = Convert.ToInt32(name.Substring(1, 2)) + (header.NROWS - 1) * header.YDIM;
					break;
				case "s":
					header.ULYMAP = -1 * Convert.ToInt32(name.Substring(1, 2)) + (header.NROWS - 1) * header.YDIM;
					break;
			}

			return header;
		}

		private static SrtmDemHeader readSrtm1HeaderFromFilename(string filename)
		{
			string name = Path.GetFileNameWithoutExtension(filename).ToLowerInvariant();

			// Same naming as SRTM3, with 3600 intervals of 1/3600 degree also spanning one degree:
			// n45 gives ULYMAP 46.
			if (name.Length != 7) return null;
			if (!name.StartsWith("n") && !name.StartsWith("s")) return null;
			if (name.Substring(3, 1) != "e" && name.Substring(3, 1) != "w") return null;

			Srtm1DemHeader header = new Srtm1DemHeader();

			switch (name.Substring(3, 1))
			{
				case "e":
					header.ULXMAP = Convert.ToInt32(name.Substring(4, 3));
					break;
				case "w":
					header.ULXMAP = -1 * Convert.ToInt32(name.Substring(4, 3));
					break;
			}

			switch (name.Substring(0, 1))
			{
				case "n":
					header.ULYMAP = Convert.ToInt32(name.Substring(1, 2)) + (header.NROWS - 1) * header.YDIM;
					break;
				case "s":
					header.ULYMAP = -1 * Convert.ToInt32(name.Substring(1, 2)) + (header.NROWS - 1) * header.YDIM;
					break;
			}

			return header;
		}

		#endregion
	}

	/// <summary>
	/// Grid description shared by all three formats: it defaults to one 16-bit band with no band
	/// gap, places ULXMAP/ULYMAP at the upper-left cell centre in degrees, and gives XDIM/YDIM as
	/// the cell size in degrees.
	/// </summary>
	class SrtmDemHeader
	{
		public SrtmDemHeader()
		{
            BYTEORDER = "M";
            LAYOUT = "BIL";
            NBANDS = 1;
            NBITS = 16;
            BANDGAPBYTES = 0;
        }

		public string BYTEORDER { get; set; }
		public string LAYOUT { get; set; }
		public int NROWS { get; set; }
		public int NCOLS { get; set; }
		public int NBANDS { get; set; }
		public int NBITS { get; set; }
		public int BANDROWBYTES { get; set; }
		public int TOTALROWBYTES { get; set; }
		public int BANDGAPBYTES { get; set; }
		public double NODATA { get; set; }
		public double ULXMAP { get; set; }
		public double ULYMAP { get; set; }
		public double XDIM { get; set; }
		public double YDIM { get; set; }
    }

    class Srtm30DemHeader : SrtmDemHeader
	{
		public Srtm30DemHeader()
		{
			// 6000 rows and 4800 columns of 1/120 degree cover 50 by 40 degrees.
			NROWS = 6000;
			NCOLS = 4800;

			BANDROWBYTES = NBITS * NCOLS;
			TOTALROWBYTES = BANDROWBYTES * NBANDS;

			XDIM = 30.0 / 3600.0;
			YDIM = 30.0 / 3600.0;
			NODATA = -9999;
		}
	}

	class Srtm3DemHeader : SrtmDemHeader
	{
		public Srtm3DemHeader()
		{
			// 1201 cells of 3 arc-seconds per side, matching the 2884802-byte size check.
			NROWS = 1201;
			NCOLS = 1201;

			BANDROWBYTES = NBITS * NCOLS;
			TOTALROWBYTES = BANDROWBYTES * NBANDS;

			XDIM = 3.0/3600.0;
			YDIM = 3.0 / 3600.0;
			NODATA = -32768;
		}
	}

	class Srtm1DemHeader : SrtmDemHeader
	{
		public Srtm1DemHeader()
		{
			// 3601 cells of 1 arc-second per side, matching the 25934402-byte size check.
			NROWS = 3601;
			NCOLS = 3601;

			BANDROWBYTES = NBITS * NCOLS;
			TOTALROWBYTES = BANDROWBYTES * NBANDS;

			XDIM = 1.0 / 3600.0;
			YDIM = 1.0 / 3600.0;
			NODATA = -32768;
		}
	}
}
