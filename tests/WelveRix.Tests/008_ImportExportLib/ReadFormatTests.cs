using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommonLib.HelperCode;
using System.Data;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using ImportExportLib;
using ImportExportLib.Models;
using MapLib;
using WelveRix.Models;
using WelveRix.Tests.GeoImageLib;
using WelveRix.Views.Windows;
using Xunit;
using static WelveRix.Tests.ImportExportLibTests.ImportExportTestData;

namespace WelveRix.Tests.ImportExportLibTests
{
    /// <summary>Small files of other programs, read by the import the factory picks.</summary>
    [Collection("ImportExport")]
    public class ReadFormatTests
    {
        /// <summary>Each file holds the plane z = 100 + 0.1 x + 0.2 y around the origin; the value at (2, 2) is read back.</summary>
        [Theory]
        [InlineData("surface.grd")]
        [InlineData("surface.xyz")]
        [InlineData("surface.xml")]
        [InlineData("surface.tif")]
        public async Task SurfaceFileIsRead(string name)
        {
            var path = TempFile(name);
            double z(double x, double y) => 100 + 0.1 * x + 0.2 * y;
            string Xy(double x, double y) => FormattableString.Invariant($"{Origin.X + x} {Origin.Y + y}");
            switch (Path.GetExtension(name))
            {
                case ".grd": // Surfer 6 text grid: rows from the south, 3 x 3 nodes 2 m apart
                    File.WriteAllText(path, "DSAA\n3 3\n" + FormattableString.Invariant($"{Origin.X} {Origin.X + 4}\n{Origin.Y} {Origin.Y + 4}\n100 101.2\n")
                        + string.Join("\n", new[] { 0, 2, 4 }.Select(y => string.Join(" ", new[] { 0, 2, 4 }.Select(x => FormattableString.Invariant($"{z(x, y)}"))))));
                    break;
                case ".xyz":
                    File.WriteAllText(path, string.Join("\n", from y in new[] { 0, 2, 4 } from x in new[] { 0, 2, 4 } select Xy(x, y) + FormattableString.Invariant($" {z(x, y)}")));
                    break;
                case ".xml": // LandXML: two triangles, points as "northing easting z", in WGS 84 UTM 56 S
                    string P(int id, double x, double y) => FormattableString.Invariant($"<P id=\"{id}\">{Origin.Y + y} {Origin.X + x} {z(x, y)}</P>");
                    File.WriteAllText(path, "<LandXML><Units><Metric linearUnit=\"meter\"/></Units><CoordinateSystem epsgCode=\"32756\"/><Surfaces><Surface name=\"Ground\"><Definition><Pnts>"
                        + P(1, 0, 0) + P(2, 10, 0) + P(3, 0, 10) + P(4, 10, 10) + "</Pnts><Faces><F>1 2 3</F><F>2 4 3</F></Faces></Definition></Surface></Surfaces></LandXML>");
                    break;
                default: // GeoTIFF of floats, 4 x 4 pixels of 2 m, in WGS 84 UTM 56 S
                    GeoImageTests.WriteGeoTiff(path, 4, 4, new double[] { 2, 2, 0 }, new double[] { 0, 0, 0, Origin.X, Origin.Y + 8, 0 },
                        new short[] { 1, 1, 0, 2, 1024, 0, 1, 1, 3072, 0, 1, 32756 }, (col, row) => (float)z(2 * col + 1, 8 - (2 * row + 1)));
                    break;
            }

            var results = await ImportAsTheProgram(path, pixelSize: 1);
            var surface = results.Rasters.Single().Raster;
            Assert.Equal(z(3, 3), surface.GetElevation(new System.Windows.Point(Origin.X + 3, Origin.Y + 3)).Value, 1);
        }

        /// <summary>A Surfer text grid whose values are parted by more than one space is read cell by cell.</summary>
        [Fact]
        public async Task SurferGridWithWideSpacingIsRead()
        {
            var path = TempFile("spaced.grd");
            File.WriteAllText(path, "DSAA\n3  3\n" + FormattableString.Invariant($"{Origin.X}  {Origin.X + 4}\n{Origin.Y}  {Origin.Y + 4}\n100  101.2\n")
                + string.Join("\n", new[] { 0, 2, 4 }.Select(y => string.Join("   ", new[] { 0, 2, 4 }.Select(x => FormattableString.Invariant($"{PlaneZ(x, y)}"))))));

            var results = await ImportAsTheProgram(path, pixelSize: 1);
            Assert.Equal(PlaneZ(3, 3), ValueAt(results.Rasters.Single().Raster, 3, 3).Value, 1);
        }

        /// <summary>The master bench of a Multiplane file in feet comes in at its height in metres, as its points do.</summary>
        [Fact]
        public async Task MultiplaneMasterBenchHeightIsInMetres()
        {
            var path = TempFile("plane.txt");
            File.WriteAllText(path, "1,0,0,0,MB,-27:30:00 / 151:54:00,100\n2,100,0,0,I\n");
            var import = ImportFactory.GetImportForFile(path);

            var results = await Import(import, path, afterScan: i => ((Multiplane_Import)i).LengthType = LengthTypes.feet);
            Assert.Equal(30.48, results.Markers.Single().Position.Z, 3);
            Assert.Equal(30.48, results.PointLayers.Single().Points.Single().Single().Z, 3);
        }

        /// <summary>The import window's one panel sets both the projection and the pixel size, and the surface comes in;
        /// the file's zone picked there is read, also after a LandXML file left the shared panel in its UTM mode.</summary>
        [Theory]
        [InlineData("surface.dxf", 55)]
        [InlineData("surface.ezigrade", Zone)] // its surfaces aren't reprojected
        public async Task SurfaceIsReadWithTheProjectionAndPixelSizeOfOnePanel(string name, int projectZone)
        {
            var path = TempFile(name);
            if (name.EndsWith(".dxf"))
            {
                var dxf = (DXF_3DFaces_Export)Export<DXF_3DFaces_Export>();
                dxf.Projection.CoordinateSystemType = GenericCoordinateSystemTypes.UTM;
                Assert.True(dxf.Export(path, new[] { Plane() }, utmZone: Zone, utmNS: NS));
            }
            else // four points with the ground and the design 0.5 above it, in two triangles
                File.WriteAllText(path, "#Points\n" + string.Join("\n", new[] { (1, 0, 0), (2, 40, 0), (3, 0, 20), (4, 40, 20) }.Select(p =>
                    FormattableString.Invariant($"{p.Item1},P{p.Item1},{Origin.X + p.Item2},{Origin.Y + p.Item3},{PlaneZ(p.Item2, p.Item3)},{PlaneZ(p.Item2, p.Item3) + 0.5}"))) + "\n#Surface\n1,2,3\n2,4,3\n");
            await landXmlChosen();
            var import = ImportFactory.GetImportForFile(path);
            Assert.Equal("WithReprojectionAndPixelSize", ImportWindow_FilePicker_Vellezo.OptionsTemplateKey(import));

            // the file's 56 S picked in the panel; the DXF goes into a project of the next zone
            var results = await Import(import, path, pixelSize: 1, afterScan: i => PickProjection(i, Zone), project: new LorvaLioProjectVariablesV2 { UtmZone = projectZone, UtmNS = NS });
            var inProjectZone = CoordsConvert.ConvertLlToUtm(ToLatLon(11, 9), projectZone, NS);
            Assert.Equal(PlaneZ(11, 9), results.Rasters.First().Raster.GetElevation(inProjectZone).Value, 1);
        }

        /// <summary>A DXF circle and ellipse of the file's 56 S, read into a project of the next zone, keep their centre and size.</summary>
        [Fact]
        public async Task DxfCircleAndEllipseAreReadWhereTheyAreDrawn()
        {
            var path = TempFile("shapes.dxf");
            var centre = At(20, 10, 0);
            string entity(string type, string size) => FormattableString.Invariant($"0\n{type}\n8\nShapes\n10\n{centre.X}\n20\n{centre.Y}\n30\n0\n{size}");
            await landXmlChosen(); // the shared panel left in its UTM mode at another zone: the zone picked in it is read
            File.WriteAllText(path, "0\nSECTION\n2\nENTITIES\n" + entity("CIRCLE", "40\n5\n") + entity("ELLIPSE", "11\n5\n21\n0\n31\n0\n40\n0.5\n") + "0\nENDSEC\n0\nEOF\n");
            var import = ImportFactory.GetImportForFile(path);

            var results = await Import(import, path, pixelSize: 1, afterScan: i => PickProjection(i, Zone), project: new LorvaLioProjectVariablesV2 { UtmZone = 55, UtmNS = NS });
            var inProjectZone = CoordsConvert.ConvertLlToUtm(ToLatLon(20, 10), 55, NS);
            var distances = results.PointLayers.Select(l => l.Points.Single().Select(p => Math.Sqrt(Math.Pow(p.X - inProjectZone.X, 2) + Math.Pow(p.Y - inProjectZone.Y, 2))).ToList()).ToList();
            Assert.All(distances[0], d => Assert.Equal(5, d, 1));
            Assert.Equal((5, 2.5), (Math.Round(distances[1].Max(), 1), Math.Round(distances[1].Min(), 1)));
        }

        /// <summary>An Esri ASCII grid with dot decimals is read in a comma culture, and so is one the export wrote in that culture.</summary>
        [Theory]
        [InlineData(".")]
        [InlineData(",")]
        public async Task EsriAsciiGridIsReadInACommaCulture(string decimalSeparator)
        {
            var path = TempFile("surface.asc");
            File.WriteAllText(path, FormattableString.Invariant($"ncols 3\nnrows 3\nxllcorner {Origin.X}\nyllcorner {Origin.Y}\ncellsize 2{decimalSeparator}5\nNODATA_value -9999\n")
                + string.Join("\n", Enumerable.Repeat($"100{decimalSeparator}25 100{decimalSeparator}25 100{decimalSeparator}25", 3)));
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                var surface = (await ImportAsTheProgram(path)).Rasters.Single().Raster;
                Assert.Equal(7.5, surface.Envelope.Width, 3);
                Assert.Equal(100.25, ValueAt(surface, 6, 6).Value, 3);
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>Ezigrade surfaces whose points lack the design or the ground height, and a file of two surfaces, are read.</summary>
        [Theory]
        [InlineData("ground only", 1)]
        [InlineData("design only", 1)]
        [InlineData("two surfaces", 4)]
        public async Task EzigradeSurfacesAreRead(string kind, int surfaces)
        {
            var path = TempFile("surface.ezigrade");
            string height(double z, bool has) => has ? FormattableString.Invariant($"{z}") : "null";
            File.WriteAllText(path, "#Points\n" + string.Join("\n", new[] { (1, 0, 0), (2, 40, 0), (3, 0, 20), (4, 40, 20) }.Select(p =>
                FormattableString.Invariant($"{p.Item1},P{p.Item1},{Origin.X + p.Item2},{Origin.Y + p.Item3},") + height(PlaneZ(p.Item2, p.Item3), kind != "design only")
                + "," + height(PlaneZ(p.Item2, p.Item3) + 0.5, kind != "ground only")))
                + "\n#Surface\n// Ground\n// Exported\n1,2,3\n2,4,3\n" + (kind == "two surfaces" ? "#Surface\n1,2,3\n2,4,3\n" : ""));
            var import = ImportFactory.GetImportForFile(path);

            var results = await Import(import, path, pixelSize: 1, afterScan: i => PickProjection(i, Zone));
            Assert.Equal(surfaces, results.Rasters.Count());
            var first = results.Rasters.First();
            Assert.EndsWith(" Ground", first.Name);
            Assert.Equal(PlaneZ(11, 9) + (kind == "design only" ? 0.5 : 0), ValueAt(first.Raster, 11, 9).Value, 1);
        }

        /// <summary>After a LandXML file, longitudes and latitudes are read in the WGS 1984 picked in the CSV panel, into a project without a zone.</summary>
        [Fact]
        public async Task CsvIsReadInTheProjectionPickedInItsPanel()
        {
            await landXmlChosen();
            var path = TempFile("points.csv");
            var survey = Survey();
            File.WriteAllText(path, "Longitude,Latitude,Elevation\n" + string.Join("\n", survey.Select(p => ToLatLon(p.X - Origin.X, p.Y - Origin.Y))
                .Zip(survey, (ll, p) => FormattableString.Invariant($"{ll.X},{ll.Y},{p.Z}"))));
            var import = ImportFactory.GetImportForFile(path);

            var results = await Import(import, path, afterScan: i => PickProjection(i), project: new LorvaLioProjectVariablesV2());
            var read = results.PointLayers.Single().Points.Single();
            Assert.All(read.Zip(survey), p => Assert.True(Math.Abs(p.First.X - p.Second.X) < 0.05 && Math.Abs(p.First.Y - p.Second.Y) < 0.05, p.First.ToString()));
            Assert.Equal((Zone, NS), ((int)import.UtmManager.UTMZone, import.UtmManager.UTMNS));
        }

        /// <summary>A LandXML file with an EPSG code chosen in the import window: its scan leaves the shared projection panel in the UTM mode.</summary>
        private static async Task landXmlChosen()
        {
            var path = TempFile("site.xml");
            File.WriteAllText(path, "<LandXML><Units><Metric linearUnit=\"meter\"/></Units><CoordinateSystem epsgCode=\"32755\"/></LandXML>");
            Assert.Null(await ((ICanScan)ImportFactory.GetImportForFile(path)).Scan(path));
        }

        [Fact]
        public async Task TelviTroDesignFileIsOfferedByTheDialogAndRead()
        {
            var path = TempFile("design.agd");
            var grid = from x in new[] { 0, 10, 20, 30, 40 } from y in new[] { 0, 10, 20, 30, 40 } select (x, y, ll: ToLatLon(x, y));
            File.WriteAllText(path, "Latitude (deg),Longitude (deg),Elevation Existing(m),Elevation Proposed(m),CutFill(m),Code,Comments\nMB\n"
                + string.Join("\n", grid.Select(p => FormattableString.Invariant($"{p.ll.Y},{p.ll.X},{PlaneZ(p.x, p.y) + 0.3},{PlaneZ(p.x, p.y)},0.3,,"))));
            var import = (IImportSingleFile)ImportFactory.GetImportForFile(path);
            Assert.IsType<TelviTroDesign_Import>(import);
            Assert.EndsWith("*" + import.Extension, import.FileDialogFilter);

            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE"); // the file's dot decimals in a comma culture
            try
            {
                var results = await Import(import, path);
                Assert.Equal(PlaneZ(20, 20), ValueAt(results.Rasters.Single(r => r.RasterType == SurfaceLayerTypesV2.WorkingDataPlaneOfBestFit).Raster, 20, 20).Value, 1);
                Assert.Equal(0.3, ValueAt(results.Rasters.Single(r => r.RasterType == SurfaceLayerTypesV2.WorkingDataCutFill).Raster, 20, 20).Value, 2);
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>An XYZ export's existing and proposed elevations become the source and target surfaces; a file without a valid data line is refused with a message.</summary>
        [Fact]
        public async Task XyzOutSurfacesAreTheExistingAndProposedElevations()
        {
            var path = TempFile("design.xyzout");
            var grid = from x in new[] { 0, 10, 20, 30, 40 } from y in new[] { 0, 10, 20, 30, 40 } select (x, y, ll: ToLatLon(x, y));
            var header = "PointNo,Longitude (deg),Latitude (deg),Easting(m),Northing(m),Elevation Existing(m),Elevation Proposed(m),CutFill(m),Code\nMB\n";
            File.WriteAllText(path, header + string.Join("\n", grid.Select(p => FormattableString.Invariant($"1,{p.ll.X},{p.ll.Y},0,0,{PlaneZ(p.x, p.y) + 0.3},{PlaneZ(p.x, p.y)},-0.3,"))));

            var results = await ImportAsTheProgram(path);
            Assert.Equal(PlaneZ(20, 20) + 0.3, ValueAt(results.Rasters.Single(r => r.RasterType == SurfaceLayerTypesV2.IsoscratchSource).Raster, 20, 20).Value, 1);
            Assert.Equal(PlaneZ(20, 20), ValueAt(results.Rasters.Single(r => r.RasterType == SurfaceLayerTypesV2.IsoscratchTarget).Raster, 20, 20).Value, 1);

            File.WriteAllText(path, header + "1,x,y,0,0,100,100,0,\n");
            Assert.NotNull((await ImportFactory.GetImportForFile(path).Import(path)).ErrorMessage);
        }

        /// <summary>A generic XYZ grid whose rows lie further apart than its columns, or whose spacing is a decimal fraction, is read node by node.</summary>
        [Theory]
        [InlineData(2, 3)]
        [InlineData(0.3, 0.3)]
        public async Task XyzGridWithItsOwnSpacingIsRead(double columnSpacing, double rowSpacing)
        {
            var path = TempFile("grid.xyz");
            File.WriteAllText(path, string.Join("\n", from j in Enumerable.Range(0, 5) from i in Enumerable.Range(0, 6)
                select FormattableString.Invariant($"{Origin.X + i * columnSpacing} {Origin.Y + (4 - j) * rowSpacing} {PlaneZ(i, 4 - j)}")));

            var surface = (await ImportAsTheProgram(path)).Rasters.Single().Raster;
            Assert.Equal((6, 5), (surface.Grid.GetLength(0), surface.Grid.GetLength(1)));
            Assert.Equal(rowSpacing, surface.CellHeight, 6);
            Assert.Equal(PlaneZ(3, 1), surface.Grid[3, 3], 6);
        }

        /// <summary>Polygons with an elevation column become a surface at the pixel size of the shapefile's panel.</summary>
        [Fact]
        public async Task ShapefilePolygonsBecomeASurfaceAtThePanelsPixelSize()
        {
            var path = TempFile("zones.shp");
            var shapes = new FeatureSet(FeatureType.Polygon) { Projection = KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection("WGS1984UTMZone56S") };
            shapes.DataTable.Columns.Add(new DataColumn("Depth", typeof(double)));
            foreach (var (x, depth) in new[] { (0, 0.5), (10, 1.0) })
                shapes.AddFeature(new Polygon(new[] { (0, 0), (10, 0), (10, 10), (0, 10), (0, 0) }.Select(p => new Coordinate(Origin.X + x + p.Item1, Origin.Y + p.Item2)))).DataRow["Depth"] = depth;
            shapes.SaveAs(path, true);
            var import = (Shapefile_Import_DotSpatial)ImportFactory.GetImportForFile(path);
            import.UtmManager = new UTMManager(Zone, NS);
            Assert.Null(await import.Scan(path));
            import.ElevationColumn = import.AdditionalDataColumns.Keys.Single(k => k == "Depth"); // a column of the panel's list
            import.ElevationUnits = CommonLib.HelperCode.InteropLengthUnits.METERS;
            import.PixelSize = 0;
            Assert.Equal("Pixel size is invalid", (await import.Import(path)).ErrorMessage);

            import.PixelSize = 1;
            var results = await import.Import(path);
            var cutFill = results.Rasters.Single(r => r.RasterType == SurfaceLayerTypesV2.ElevationCutFill).Raster;
            Assert.Equal(new[] { 0.5, 1.0 }, new[] { 5.5, 15.5 }.Select(x => System.Math.Abs(ValueAt(cutFill, x, 5.5).Value)));
        }

        [Fact]
        public async Task LasPointsAreReadInTheChosenProjection()
        {
            var path = TempFile("points.las");
            var points = Survey();
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("LASF"));
                writer.Write(new byte[20]); // source id, encoding, GUID
                writer.Write((byte)1); writer.Write((byte)2);
                writer.Write(new byte[64]); // system, software
                writer.Write((ushort)1); writer.Write((ushort)2024);
                writer.Write((ushort)227); writer.Write(227u); writer.Write(0u);
                writer.Write((byte)0); writer.Write((ushort)20); writer.Write((uint)points.Count);
                writer.Write(new byte[20]); // points by return
                foreach (var v in new[] { 0.01, 0.01, 0.01, Origin.X, Origin.Y, 0,
                             points.Max(p => p.X), points.Min(p => p.X), points.Max(p => p.Y), points.Min(p => p.Y), points.Max(p => p.Z), points.Min(p => p.Z) })
                    writer.Write(v);
                foreach (var p in points)
                {
                    writer.Write((int)Math.Round((p.X - Origin.X) * 100)); writer.Write((int)Math.Round((p.Y - Origin.Y) * 100)); writer.Write((int)Math.Round(p.Z * 100));
                    writer.Write((ushort)0); writer.Write((byte)0); writer.Write((byte)2); writer.Write((sbyte)0); writer.Write((byte)0); writer.Write((ushort)0);
                }
            }

            var import = ImportFactory.GetImportForFile(path);
            Assert.IsType<LAS_Import>(import);
            var results = await Import(import, path, afterScan: i => PickProjection(i, Zone));

            var read = results.PointLayers.Single().Points.SelectMany(p => p).ToList();
            Assert.Equal(points.Count, read.Count);
            Assert.Equal(points[3].Z, read.OrderBy(p => p.X).ElementAt(3).Z, 2);
        }
    }
}
