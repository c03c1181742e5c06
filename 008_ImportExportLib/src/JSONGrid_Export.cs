/*
 * Exports exactly one raster as a JSON grid document. Export validates the inputs, opens a
 * telemetry tracker and hands the single raster to Write. Write asks getJson for the object model
 * and serializes it either as JSON text or as BSON. getJson copies the raster's footprint, CRS
 * code and data type into one value layer, flattens the cells into a value array plus an optional
 * non-null bitmask, and attaches a discrete or continuous colour palette for non-ARGB rasters.
 * Write and getJson are static and keep no state, so they can run without an export instance.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using CommonLib.HelperCode;
using ImportExportLib.JsonGrid;
using ImportExportLib.JsonGrid.Structures;
using Range = ImportExportLib.JsonGrid.Structures.Range;
using MapLib;
using NGettext.Wpf;
using System.Collections.Generic;
using System.Threading;
using CommonLib;
using static ImportExportLib.ImportExportHelper;

namespace ImportExportLib
{
    public class JSONGrid_Export : INotifyPropertyChanged, IExportSingleFile
    {
        /// <summary>
        /// This is the same extension string the importer declares, so files written here match its
        /// file filter.
        /// </summary>
        public static string DefaultExtension = ".jsongrid";

        public string Extension => DefaultExtension;
        public static string DefaultFileDialogFilter => "JSONGrid Format (*.jsongrid)|*.jsongrid";
        public string FileDialogFilter => DefaultFileDialogFilter;

        public bool SupportsRasters => false;
        public bool SupportsImages => true;

        public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => IExportHelpers.AllRasterTypes;
        public bool SupportsLinework => false;
        public bool SupportsMarkers => false;
        public bool SupportsGuideLines => false;
        public bool SupportsSurvey => false;
        public string Name => Translation._("JSON Grid Surface");
        public string Description => Translation._("Export a single surface as a .jsongrid. Used by SOLRORA Design.");

        public string RequiredDescription => Translation._("A single surface, doesn't support multiple surfaces at once.");

        string _warning;
        public string Warning {
            get => _warning;
            set
            {
                // Equal values return early, so bound views only receive PropertyChanged when the
                // text really changes; Error below follows the same rule.
                if (string.Equals(_warning, value)) return;
                _warning = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Warning)));
            }
        }
        string _error;
        public string Error {
            get => _error;set
            {
                if (string.Equals(_error, value)) return;
                _error = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Error)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }

        public string InvalidMessage(
            IEnumerable<RasterStoreFast> rastersOrImages,
            IEnumerable<PointLabel> pointLabels,
            IEnumerable<LineworkPath> linework,
            IEnumerable<LineworkPath> guidanceLines,
            IEnumerable<XYZPoint> surveyPoints,
            int utmZone,
            string utmNS)
        {
            // The shared checks run first, and their message, if any, is returned instead of the
            // single-raster rule below.
            var generic = IExportHelpers.IsValidSanityCheck(
                this,
                rastersOrImages,
                pointLabels,
                linework,
                guidanceLines,
                surveyPoints,
                utmZone
                );

            if (generic != null)
                return generic;

            // For a null collection the null-conditional yields null, which ?? turns into true.
            // Both a missing collection and any count other than one, for example zero or two
            // rasters, are therefore rejected.
            if (!rastersOrImages?.CountIs(1) ?? true)
                return Translation._("This tool only supports exporting a single raster");

            return null;
        }

        public bool Export(
            string outputPath,
            IEnumerable<RasterStoreFast> rastersOrImages = null,
            IEnumerable<PointLabel> markers = null,
            IEnumerable<LineworkPath> linework = null,
            IEnumerable<LineworkPath> guidanceLines = null,
            IEnumerable<XYZPoint> surveyPoints = null,
            int utmZone = 0,
            string utmNS = null,
            ProgressChangedEventHandler progressChanged = null,
            CancellationToken token = default)
        {
            // When the IsValid check fails, nothing is written and the caller gets false.
            if (!this.IsValid(
                rastersOrImages,
                markers,
                linework,
                guidanceLines,
                surveyPoints,
                utmZone,
                utmNS
                ))
                return false;

            // The input counts are recorded for telemetry, and the using block disposes the
            // tracker even if Write throws.
            Tracker t = CommonLib.Telemetry.TrackFunction("JsonGrid", "Export", token,
                ("Raster count", rastersOrImages?.Count()),
                ("Linework count", linework?.Count()),
                ("GuidanceLines count", guidanceLines?.Count()),
                ("SurveyPoints count", surveyPoints?.Count()));

            using (t)
            {
                // Validation has already required exactly one raster, so Single returns it. This
                // entry point always writes with precision -1, masking on and plain JSON text
                // rather than BSON.
                Write(
                    rastersOrImages.Single(),
                    outputPath,
                    -1,
                    true,
                    false);

                return true;
            }
        }

        /// <summary>
        /// precision is passed straight to the flattening helper. useMask chooses between writing a
        /// separate bitmask and writing none. bson selects binary BSON output instead of JSON text.
        /// </summary>
        public static void Write(RasterStore gridStore, string filename, int precision = -1, bool useMask = true, bool bson = false)
        {
            var grid = getJson(gridStore, precision, useMask);

            if (bson)
            {
                // The BSON document is first built in a memory stream and only then written to
                // filename by the file helper.
                var ms = new System.IO.MemoryStream();
                using (BsonWriter writer = new BsonWriter(ms))
                {
                    new JsonSerializer().Serialize(writer, grid);
                }
                CommonLib.HelperCode.FileHelpers.WriteMemoryStreamToDisk(filename, ms);
            }
            else
            {
                // Text mode serializes with default Newtonsoft settings, and File.WriteAllText
                // replaces any existing file at filename.
                var str = JsonConvert.SerializeObject(grid);
                File.WriteAllText(filename, str);
            }
        }

        private static JsonGrid.Structures.JsonGrid getJson(RasterStore gridStore, int precision, bool useMask)
        {
            // The header fields are fixed, with version 1. MetaData is an empty object, so the
            // field still appears in the output as {}.
            var json = new JsonGrid.Structures.JsonGrid
            {
                Format = "VeltaNo JSON Grid",
                Version = 1,
                MetaData = new object(),
            };

            // Only CellWidth is written as CellSize, so the footprint carries a single cell size
            // for both axes. Origin is the envelope's X and Y, and the CRS name comes from the
            // SRID: SRID 32633 gives "EPSG:32633". ARGBByte rasters are labelled ARGB, the name
            // the importer maps back to ARGBByte, while every other type uses its enum name. The
            // layer's NullValue is always NaN, whatever null value the source raster uses.
            var layer = new JsonGridValueLayer()
            {
                Footprint = new JsonGridFootprint()
                {
                    CellSize = gridStore.CellWidth,
                    ColumnCount = gridStore.ColumnCount,
                    RowCount = gridStore.RowCount,
                    Origin = new[] { gridStore.Envelope.X, gridStore.Envelope.Y },
                    CRS = new NamedCoordinateReferenceSystem()
                    {
                        type = "name",
                        properties = new NamedProperty()
                        {
                            name = "EPSG:" + gridStore.SRID,
                        }
                    }
                },
                Name = gridStore.RasterName,
                DataType = gridStore.RasterDataType == RasterDataTypes.ARGBByte ? JsonGridDataTypes.ARGB.ToString() : gridStore.RasterDataType.ToString(),
                NullValue = double.NaN,
                Units = "Meters",
                Type = JsonGridLayerTypes.Value.ToString()
            };

            // The values are flattened from the grid using the raster's own null value and the
            // layer's NaN. The fourth argument is the negation of useMask, so it is true exactly
            // when no mask is written.
            layer.Values = JsonGridHelpers.FlattenGrid(gridStore.GetGrid(), gridStore.NullValue, precision, !useMask, layer.NullValue);
            // The mask is computed from a second GetGrid call against the raster's null value;
            // with useMask false the field stays null.
            layer.Mask = useMask ? JsonGridHelpers.GetNonNullBitmaskFromGrid(gridStore.GetGrid(), gridStore.NullValue) : null;

            // Palettes are only produced for non-ARGB rasters, so an ARGB layer leaves Colors
            // unset.
            if (gridStore.RasterDataType != RasterDataTypes.ARGBByte)
            {
                // A non-empty colour table produces a discrete palette; otherwise the continuous
                // 256-entry table is used.
                if (gridStore.ColorTableList != null && gridStore.ColorTableList.Count > 0)
                {
                    // The array is sized for one class per colour table entry. The data-index
                    // branch replaces it with a list whose length follows the index instead.
                    var colors = new DiscreteColorPalette() { colors = new ColorClass[gridStore.ColorTableList.Count] };
                    if (gridStore.DataIndex != null && gridStore.DataIndex.Count > 0)
                    {
                        var list = new List<ColorClass>();
                        // Each data-index key is parsed as a number, and its bin becomes a class
                        // one unit wide: bin 3 gives the range 2.5 to 3.5 with an inclusive
                        // maximum. The colour comes from the first colour table entry whose
                        // Minimum to Maximum span contains the parsed key value.
                        foreach (var entry in gridStore.DataIndex.Keys)
                        {
                            var val = double.Parse(entry);
                            int bin = (int)gridStore.DataIndex[entry];
                            double min = bin - .5;
                            double max = bin + .5;
                            var ct = gridStore.ColorTableList.Where(e => val >= e.Minimum && val <= e.Maximum).FirstOrDefault();
                            // Colours are written as lowercase RRGGBBAA hex. For example, red 255,
                            // green 128, blue 0 and opacity 255 give "ff8000ff".
                            string color = ct.Red.ToString("x2") + ct.Green.ToString("x2") + ct.Blue.ToString("x2") + ct.Opacity.ToString("x2");
                            list.Add(new ColorClass()
                            {
                                color = color,
                                range = new Range { min = min, max = max, type = RangeType.InclusiveMax.ToString() }
                            });
                        }
                        colors.colors = list.ToArray();
                    }
                    else
                    {
                        // Without a data index, each colour table entry keeps its own Minimum and
                        // Maximum as the class range, in table order.
                        for (var i = 0; i < gridStore.ColorTableList.Count; i++)
                        {
                            colors.colors[i] =
                                new ColorClass()
                                {
                                    color = gridStore.ColorTableList[i].Red.ToString("x2") + gridStore.ColorTableList[i].Green.ToString("x2") + gridStore.ColorTableList[i].Blue.ToString("x2") + gridStore.ColorTableList[i].Opacity.ToString("x2"),
                                    range = new Range { min = gridStore.ColorTableList[i].Minimum, max = gridStore.ColorTableList[i].Maximum, type = RangeType.InclusiveMax.ToString() }
                                };
                        }
                    }

                    layer.Colors = colors;
                }
                else
                {
                    var colors = new ContinuousColorPalette()
                    {
                        inverted = false,
                        projection = "None"
                    };
                    // Slot 0 is filled from table index 1, and slots 1 to 255 from their own
                    // indices, so the first two palette entries share a colour. Alpha is fixed at
                    // "ff" for every entry.
                    var cs = new string[256];
                    cs[0] = gridStore.ContinuousColorTable.ColorTableRed[1].ToString("x2") + gridStore.ContinuousColorTable.ColorTableGreen[1].ToString("x2") + gridStore.ContinuousColorTable.ColorTableBlue[1].ToString("x2") + "ff";
                    for (var i = 1; i < 256; i++)
                    {
                        cs[i] = gridStore.ContinuousColorTable.ColorTableRed[i].ToString("x2") + gridStore.ContinuousColorTable.ColorTableGreen[i].ToString("x2") + gridStore.ContinuousColorTable.ColorTableBlue[i].ToString("x2") + "ff";
                    }
                    colors.colors = cs;
                    layer.Colors = colors;
                }
            }

            // The single layer is attached last, after its values, mask and palette have been set.
            json.Layer = layer;

            return json;
        }
    }
}
