/*
 * Holds an elevation raster as a double[column,row] grid in which cells equal to NullValue mean no
 * data, and keeps lazily computed Z statistics and an edge kd-tree over it. Writes through the
 * indexers keep both of these in step cell by cell, while assigning a new Grid discards them.
 * Elevation and distance lookups map UTM positions onto grid cells through Envelope and report
 * nodata as null or infinity. Binary serialization, deep cloning and a JSON form for unit tests
 * carry the grid together with its name, UTM zone, units and colour tables.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using TwoDTree;
using Point = System.Windows.Point;

namespace MapLib
{
    [Serializable]
    public class RasterStoreFast: RasterStore, ISerializable, ICloneable<RasterStoreFast>
    {
        /// <summary>
        /// The first index is the column and the second the row, matching GetLength(0) and
        /// GetLength(1) in _gridSize.
        /// </summary>
        public double this[int colX, int colY]
        {
            get
            {
                return _grid[colX, colY];
            }
            set
            {
                // The statistics update receives both the old and the new value, so it must run
                // before the assignment below overwrites the old one.
                ZStatistics.UpdateSingleValue(colX, colY, NullValue, _grid[colX, colY],value);

                _grid[colX, colY] = value;

                // The kd-tree is only touched when it exists, is non-empty and already holds a
                // node at this cell, so writes to other cells never add nodes to it.
                if (_edgesKdTree != null && EdgesKdTree.NumberOfNodes != 0 && EdgesKdTree.Search(colX, colY) == true)
                {
                    EdgesKdTree.Update(colX,colY,value);
                }
            }
        }
        [JsonIgnore]
        public SurfaceLayerTypesV2 LayerType { get; set; }

        /// <summary>
        /// Both point indexers route through the column,row indexer, so statistics and the kd-tree
        /// stay in step whichever form is used.
        /// </summary>
        public double this[Point<int> point]
        {
            get
            {
                return this[point.X, point.Y];
            }
            set
            {
                this[point.X, point.Y] = value;
            }
        }

        public double this[PoInt point]
        {
            get
            {
                return this[point.X, point.Y];
            }
            set
            {
                this[point.X, point.Y] = value;
            }
        }

        public bool IsInBounds(Point<int> point)
        {
            return GridHelpers.IsInbounds(Grid, point);
        }

        /// <summary>
        /// A new image is rendered on every read, so callers that use it repeatedly should keep the
        /// result.
        /// </summary>
        public Image Image
        {
            get
            {
                return RasterBitmapHelpers.Raster2Image(this);
            }
        }


        /// <summary>
        /// Starts as an empty 0×0 array, so size queries and enumeration work before any data is
        /// loaded.
        /// </summary>
        double[,] _grid = new double[0, 0];
        public RasterStoreFast() : base()
        {


        }

        public RasterStoreFast(RasterDataTypes rasterDataType) : base(rasterDataType)
        {
        }

        public RasterStoreFast(RasterDataTypes rasterDataType, string name) : base(rasterDataType, name)
        {
        }

        /// <summary>
        /// Reads back the values that GetObjectData writes, using the same property-name keys. Grid
        /// is assigned last, and its setter clears the statistics and the kd-tree for the loaded
        /// data.
        /// </summary>
        protected RasterStoreFast(SerializationInfo info, StreamingContext context) 
        {
            RasterDataType = (RasterDataTypes)info.GetValue(nameof(RasterDataType),typeof(RasterDataTypes));
            RasterName = info.GetString(nameof(RasterName));
            NullValue = info.GetDouble(nameof(NullValue));
            UTMNS = info.GetString(nameof(UTMNS));
            UTMZone = info.GetInt16(nameof(UTMZone));
            DataUnits = info.GetString(nameof(DataUnits));
            Comments = info.GetString(nameof(Comments));
            Description = info.GetString(nameof(Description));

            DataIndex = (Dictionary<string, double>)info.GetValue(nameof(DataIndex), typeof(Dictionary<string, double>));
            ColorTableList = (List<DiscreteColorTableEntry>)info.GetValue(nameof(ColorTableList), typeof(List<DiscreteColorTableEntry>));
            Envelope = (System.Windows.Rect)info.GetValue(nameof(Envelope), typeof(System.Windows.Rect));
            ContinuousColorTable = (ContinuousColorTables)info.GetValue(nameof(ContinuousColorTable), typeof(ContinuousColorTables));

            Grid = (double[,])info.GetValue(nameof(Grid), typeof(double[,]));

        }

        [Obsolete("Not needed given that we are working with a generic")]
        public override RasterDataTypes RasterDataType 
        { get => _rasterDataType;
            set
            {
                _rasterDataType = value;
                // A default is chosen only while NullValue still equals the shared default null,
                // so a null value that was set explicitly is kept; for example, Byte gives 255 and
                // Int16 gives 32767.
                if (NullValue== (RasterMorphs.DefaultNull<double>()))
                {
                    switch (value)
                    {
                        case RasterDataTypes.Byte:
                            NullValue = Convert.ToDouble(byte.MaxValue);
                            break;

                        case RasterDataTypes.SByte:
                            NullValue = Convert.ToDouble(sbyte.MaxValue);
                            break;

                        case RasterDataTypes.Int16:
                            NullValue = Convert.ToDouble(Int16.MaxValue);
                            break;

                        case RasterDataTypes.UInt16:
                            NullValue = Convert.ToDouble(UInt16.MaxValue);
                            break;

                        case RasterDataTypes.Int32:
                            NullValue = Convert.ToDouble(Int32.MaxValue);
                            break;

                        case RasterDataTypes.UInt32:
                            NullValue = Convert.ToDouble(UInt32.MaxValue);
                            break;

                        case RasterDataTypes.Int64:
                            NullValue = Convert.ToDouble(Int64.MaxValue);
                            break;

                        case RasterDataTypes.UInt64:
                            NullValue = Convert.ToDouble(UInt64.MaxValue);
                            break;

                        case RasterDataTypes.Single:
                            NullValue = Convert.ToDouble(Single.MaxValue);
                            break;

                        case RasterDataTypes.Double:
                            NullValue = Convert.ToDouble(Double.MaxValue);
                            break;

                        case RasterDataTypes.Decimal:
                            NullValue = Convert.ToDouble(Decimal.MaxValue);
                            break;

                        case RasterDataTypes.ARGBByte:
                            NullValue = Convert.ToDouble(Int32.MaxValue);
                            break;

                    }
                }
            } }

        public double[,] Grid
        {
            get
            {
                return _grid;

            }
            set
            {
                // Statistics and the edge kd-tree describe the previous array, so both are
                // dropped, and ZStatistics rebuilds the statistics on its next read.
                _grid = value;
                ClearZStatistics();
                EdgesKdTree = null;
            }
        }


        [JsonIgnore]
        protected override GridDimensions _gridSize => new GridDimensions() { ColumnCount = Grid?.GetLength(0) ?? 0, RowCount = Grid?.GetLength(1) ?? 0 };

        [Obsolete("Use the grid object directly. This method is slow.")]
        public override void SetGrid(double[,] grid)
        {
            // Stores a copy, so later edits to the caller's array do not reach this raster.
            Grid = (double[,])grid.Clone();
        }

        [Obsolete("Use the grid object directly. This method is slow.")]
        public override double[,] GetGrid()
        {
            return GridHelpers.CloneGrid(Grid);
        }

        [Obsolete("Use the grid object directly. This method is slow as it does a type conversion.")]
        public override double GetGridCellValue(int column, int row)
        {
               return Convert.ToDouble(Grid[column, row]);
        }

        [Obsolete("Use the grid object directly. This method is slow as it does a type conversion.")]
        public override void SetGridCellValue(int column, int row, double val)
        {
            this[column, row] = RasterMorphs.ConvertDoubleToT<double>(val);
        }

        public double? GetElevation(Point locationUTM)
        {
            double? result = RasterMorphs.GetRasterValueClosestQuad(this, locationUTM);
            // A cell equal to NullValue is returned as null. A null from the lookup also stays
            // null, because comparing null with a double is false.
            return result == NullValue ? null : result;
        }

        public double? GetElevation(double x, double y)
        {
            double? result = RasterMorphs.GetRasterValueClosestQuad(this, x, y);
            return result == NullValue ? null : result;
        }

        [JsonIgnore]
        public override DataStatistics ZStatistics
        {
            get
            {
               
                // The lock means concurrent first reads build the statistics only once, and later
                // reads return the cached object until it is cleared or reassigned.
                lock (_lockObject)
                {
                    if (_zStatistics == null)
                    {
                        if (_isCutFillRaster)
                        {
                            // For cut-fill rasters, the plain statistics are passed through
                            // ZStatsForCutFill together with ZeroCutFillRange, which must have a
                            // value at this point.
                            _zStatistics = DataStatistics.ZStatsForCutFill(new DataStatistics(Grid, NullValue, ColumnCount, RowCount), ZeroCutFillRange.Value);

                        }
                        else
                        {
                            _zStatistics = new DataStatistics(Grid, NullValue, ColumnCount, RowCount);
                        }
                    }

                    return _zStatistics;
                }
            }
            set { _zStatistics = value; }
        }



        /// <summary>
        /// Keys are the property names and must match those read in the serialization constructor;
        /// the grid is written whole as a double[,].
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
             info.AddValue(nameof(RasterDataType), RasterDataType, typeof(RasterDataTypes));
             info.AddValue(nameof(RasterName), RasterName, typeof(string));
             info.AddValue(nameof(NullValue), NullValue, typeof(double));
             info.AddValue(nameof(UTMNS), UTMNS, typeof(string));
             info.AddValue(nameof(UTMZone), UTMZone, typeof(int));
             info.AddValue(nameof(Comments), Comments, typeof(string));
             info.AddValue(nameof(Description), Description, typeof(string));
             info.AddValue(nameof(DataUnits), DataUnits, typeof(string));
             info.AddValue(nameof(DataIndex), DataIndex, typeof(Dictionary<string,double>));
             info.AddValue(nameof(ColorTableList), ColorTableList, typeof(List<DiscreteColorTableEntry>));
             info.AddValue(nameof(Envelope), Envelope, typeof(System.Windows.Rect));
             info.AddValue(nameof(ContinuousColorTable), ContinuousColorTable, typeof(ContinuousColorTables));
            info.AddValue(nameof(Grid), Grid, typeof(double[,]));




        }

        public string ToJSONForUnitTests(bool roundValues = true)
        {
            // Works on a clone, so nulling the colour tables and rounding the grid leave this
            // raster unchanged.
            var cloned = this.Clone();
            cloned.ColorTableList = null;
            cloned.ContinuousColorTable = null;
            if (roundValues)
            {
                cloned.Grid = GridHelpers.RoundGridValues(cloned.Grid, 1, cloned.NullValue);
            }
            // 1.7976931348623157E+308 is how double.MaxValue is printed, which is the NullValue
            // the Double case of RasterDataType assigns, and these replacements turn such cells
            // into empty slots. Replace does not match overlapping text, so one pass turns ",X,X,"
            // into ",,X," and a second pass is needed to give ",,,". The last two replacements
            // handle a null at the end or the start of an inner array.
            return JsonConvert.SerializeObject(cloned).Replace(",1.7976931348623157E+308,", ",,").Replace(",1.7976931348623157E+308,", ",,").Replace(",1.7976931348623157E+308]", ",]").Replace("[1.7976931348623157E+308,", "[,");
        }

        public static RasterStoreFast FromJSONForUnitTest(string json)
        {
            while (json.Contains(",,"))
            {
                // Each pass fills only every other gap in a run, so it repeats: ",,," becomes
                // ",X,," and then ",X,X,", where X is double.MaxValue.
                json = json.Replace(",,", ",1.7976931348623157E+308,");
            }
            // These restore nulls at the first or last position of an inner array, which the comma
            // loop cannot reach.
            json = json.Replace(",]", ",1.7976931348623157E+308]");
            json = json.Replace("[,", "[1.7976931348623157E+308,");

            return JsonConvert.DeserializeObject<RasterStoreFast>(json);

        }

        public RasterStoreFast Clone()
        {
            // Passing a null grid makes the overload deep-copy the current grid and reuse the
            // current statistics.
            return Clone(null);
         }
        public RasterStoreFast Clone(double[,] withGrid =null)
        {
            // With the source grid, the statistics are copied field by field rather than
            // recomputed; with a supplied grid, they are left null and that array is stored by
            // reference. NullValue is assigned after RasterDataType, so the source's null value
            // replaces any default the RasterDataType setter picks.
            RasterStoreFast r = new RasterStoreFast()
            {
                ZeroCutFillRange = this.ZeroCutFillRange,
                SRID = this.SRID,
                UTMNS = this.UTMNS,
                UTMZone = this.UTMZone,
                LayerType = this.LayerType,
                DataUnits = this.DataUnits,
                Description = this.Description,
                Comments = this.Comments,
                RasterDataType = this.RasterDataType,
                NullValue = this.NullValue,
                RasterName = this.RasterName,
                //we don't want to calculate all the stats
                ZStatistics = withGrid == null? new DataStatistics() { Maximum = ZStatistics.Maximum, Minimum = ZStatistics.Minimum, Count = ZStatistics.Count, NullCount = ZStatistics.NullCount, StandardDeviation = ZStatistics.StandardDeviation, Sum = ZStatistics.Sum, SumOfSquares = ZStatistics.SumOfSquares } : null,
                Grid = withGrid == null? this.GetGrid():withGrid
        };

            r.Envelope = new System.Windows.Rect(Envelope.X, Envelope.Y, Envelope.Width, Envelope.Height);
            // The colour arrays are copied so the clone's table can be edited on its own; with no
            // table, the currently selected continuous table is used.
            r.ContinuousColorTable = ContinuousColorTable != null ? new ContinuousColorTables(ContinuousColorTable.ColorTableRed.ToArray(), ContinuousColorTable.ColorTableGreen.ToArray(), ContinuousColorTable.ColorTableBlue.ToArray()) : ColorTablesLib.SelectedContinuousColorTable();
            r.DataIndex=DataIndex.ToDictionary(d=>d.Key, d=>d.Value);
            r.ActivityPeriodStart = new DateTime(ActivityPeriodStart.Ticks);
            r.ActivityPeriodEnd = new DateTime(ActivityPeriodEnd.Ticks);
            var discreteColorTable = r;

            // This must follow the ContinuousColorTable assignment, because when there is no
            // discrete list one is derived from the clone's continuous table.
            discreteColorTable.ColorTableList = ColorTableList != null ? ColorTableList.Select(c => new DiscreteColorTableEntry(c.Minimum, c.Maximum, c.Red, c.Green, c.Blue, c.Opacity)).ToList() : ColorTablesLib.CreateColorTableListFromContinuousColorTable(discreteColorTable);
          
            return discreteColorTable;


        }

        /// <summary>
        /// Walks the grid column by column, and row by row within each column, yielding only
        /// non-null cells. It runs lazily over the array held when enumeration starts.
        /// </summary>
        public IEnumerable<double> TESTONLYEnumerate()
        {
           var grid = Grid;
            var upperColumn = grid.GetUpperBound(0);
            var upperRow = grid.GetUpperBound(1);

            var lowerColumn = grid.GetLowerBound(0);
            for (int column = lowerColumn; column <= upperColumn; column++)
            {
                var lowerRow = grid.GetLowerBound(1);
                for (int row = lowerRow; row <= upperRow; row++)
                {
                    var val = grid[column, row];
                    if (val != NullValue)
                    {
                        yield return val;
                    }
                }
            }
        }



        public PoInt? Utm2GridPoint(Point utmPoint)
        {
            // Rect.Contains counts points on the envelope's edges as inside, so only points
            // strictly outside return null.
            if (Envelope.Contains(utmPoint)== false)
            {
                return null;
            }

            var result = GridHelpers.GetGridLocation(Envelope, Grid, utmPoint);
            return result;
        }

        public double GetDistanceTo(Point queryLocationUtm)
        {
            // Any non-null value at the nearest cell means the point lies on data, so the distance
            // is 0.
            var result = RasterMorphs.GetRasterValueClosestQuad(this, queryLocationUtm);
            if(result != null && result!= NullValue)
            {
                return 0;
            }

            var gridPoint = GridHelpers.GetGridLocation(Envelope, Grid, queryLocationUtm);
            // Without a built, non-empty edge tree there is nothing to measure to, so the result
            // is infinity rather than an error.
            if (EdgesKdTree == null || EdgesKdTree.NumberOfNodes==0)
            {
                return double.PositiveInfinity;
            }
            var closestNode = EdgesKdTree.NearestNode(gridPoint.X, gridPoint.Y);
            if (closestNode?.Point == null)
            {
                return double.PositiveInfinity;
            }

            // The nearest edge node is found in grid units and converted back to UTM, so the
            // length is in map units; for example, a query at (100,50) whose edge cell maps to
            // (103,54) gives 5.
            return (queryLocationUtm - RasterMorphs.GridPoint2UTM(this, (int)closestNode.Point.X, (int)closestNode.Point.Y)).Length;
          }
    }
}
