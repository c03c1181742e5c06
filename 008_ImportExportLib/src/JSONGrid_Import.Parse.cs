using System.Globalization;
using System.IO;
using ImportExportLib.JsonGrid.Structures;
using MapLib;
using Newtonsoft.Json;

namespace ImportExportLib
{
    public partial class JSONGrid_Import
    {
        /// <summary>
        /// Reads a JSON grid's value layer: values row by row from the north row, west to east
        /// (only the cells its mask marks "1" when it has a mask); the footprint's origin is the
        /// south-west corner and its CRS an "EPSG:" code.
        /// </summary>
        private static RasterStoreFast ParseJson(string json)
        {
            var jsonGrid = JsonConvert.DeserializeObject<JsonGrid.Structures.JsonGrid>(json);
            if (!(jsonGrid?.Layer is JsonGridValueLayer layer))
            {
                throw new InvalidDataException(NGettext.Wpf.Translation._("The JSON grid has no value layer."));
            }

            var footprint = layer.Footprint;
            var raster = new RasterStoreFast(getRasterDataType(layer.DataType ?? JsonGridDataTypes.@double.ToString()), layer.Name);
            var grid = new double[footprint.ColumnCount, footprint.RowCount];
            int next = 0;
            for (int row = 0; row < footprint.RowCount; row++)
            {
                for (int col = 0; col < footprint.ColumnCount; col++)
                {
                    int cell = row * footprint.ColumnCount + col;
                    bool hasValue = layer.Mask == null ? next < layer.Values.Length : layer.Mask[cell] == '1';
                    double value = hasValue ? layer.Values[layer.Mask == null ? cell : next] : raster.NullValue;
                    if (hasValue)
                    {
                        next++;
                    }

                    grid[col, row] = double.IsNaN(value) || value == layer.NullValue ? raster.NullValue : value;
                }
            }

            raster.Grid = grid;
            raster.Envelope = new System.Windows.Rect(footprint.Origin[0], footprint.Origin[1], footprint.ColumnCount * footprint.CellSize, footprint.RowCount * footprint.CellSize);
            if (footprint.CRS is NamedCoordinateReferenceSystem named
                && named.properties?.name?.StartsWith("EPSG:") == true
                && int.TryParse(named.properties.name.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out var srid))
            {
                raster.SRID = srid;
            }

            return raster;
        }
    }
}
