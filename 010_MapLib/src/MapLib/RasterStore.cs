/*
 * Keeps one raster layer: a name, a UTM zone and hemisphere, a world envelope, colour tables, and
 * a grid of cell values held in one typed value store per supported data type, with only the store
 * matching RasterDataType in use. Every grid, size and null-value member switches on
 * RasterDataType and forwards to that store, handing values out as doubles indexed [column, row].
 * Grid changes clear the cached statistics and edge kd-tree, which are rebuilt lazily under a
 * shared lock on the next read. Set RasterDataType before NullValue or grid data, because changing
 * the type empties the other stores and the null value lives in the active one.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CommonLib.HelperCode;

namespace MapLib
{
    #region RasterStats
    /// <summary>
    /// Plain holder of summary figures with no logic of its own; the statistics RasterStore
    /// actually computes and caches are DataStatistics objects, not this type.
    /// </summary>
    public class RasterStats
    {
        public double Min { get; set; }
        public double Mean { get; set; }
        public double Max { get; set; }
        public double Sum { get; set; }
        public double StdDev { get; set; }
        public double Area { get; set; }
        public int Count { get; set; }
    }
    #endregion

    /// <summary>
    /// UTMZone and UTMNS are the stored georeference, and SRID is computed from them on every read.
    /// </summary>
    public class RasterStore : CommonLib.Models.IHasUtmZoneUtmNS
    {
        #region -data members

        public string RasterName { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonIgnore]
        [Obsolete("Don't use - here for legacy files.")]
        public string Description { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonIgnore]
        [Obsolete("Don't use - here for legacy files.")]
        public string Comments { get; set; } = string.Empty;

        private int _sRID = -1;
        /// <summary>
        /// -1 and "N" stand until a zone is assigned, either directly or through the SRID setter.
        /// </summary>
        public int UTMZone { get; set; } = -1;

        public string UTMNS { get; set; } = "N";

        [Newtonsoft.Json.JsonIgnore]
        public DateTime ActivityPeriodStart { get; set; } = DateTime.MinValue;

        [Newtonsoft.Json.JsonIgnore]
        public DateTime ActivityPeriodEnd { get; set; } = DateTime.MaxValue;
        /// <summary>
        /// World extent of the whole grid. Cell width and height are this extent divided by the
        /// column and row counts, so it has to agree with the grid's dimensions.
        /// </summary>
        public Rect Envelope { get; set; } = Rect.Empty;

        public List<DiscreteColorTableEntry> ColorTableList { get; set; } = new List<DiscreteColorTableEntry>();
        public ContinuousColorTables ContinuousColorTable { get; set; } = new ContinuousColorTables();
        
        /// <summary>
        /// Backing field for RasterDataType; it starts as Double, which is the type a RasterStore
        /// built with the parameterless constructor keeps.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        protected RasterDataTypes _rasterDataType = RasterDataTypes.Double;

        public Dictionary<string, double> DataIndex { get; set; } = new Dictionary<string, double>();

        [Obsolete("Don't use - here for legacy files.")]
        public string DataUnits { get; set; } = string.Empty;
        #region - raster values

        /// <summary>
        /// One store per element type, each built with its type tag and that type's maximum
        /// converted to double (false, that is 0, for Boolean). Field initializers run before any
        /// constructor body, so the RasterDataType setter called from the constructors can already
        /// clear them.
        /// </summary>
        RasterValues<bool> _zValuesBoolean_ = new RasterValues<bool>(RasterDataTypes.Boolean, Convert.ToDouble(false));
        RasterValues<byte> _zValuesByte_ = new RasterValues<byte>(RasterDataTypes.Byte, Convert.ToDouble(byte.MaxValue));
        RasterValues<sbyte> _zValuesSByte_ = new RasterValues<sbyte>(RasterDataTypes.SByte, Convert.ToDouble(sbyte.MaxValue));
        RasterValues<sbyte> _zValuesChar_ = new RasterValues<sbyte>(RasterDataTypes.SByte, Convert.ToDouble(sbyte.MaxValue));
        RasterValues<short> _zValuesInt16_ = new RasterValues<short>(RasterDataTypes.Int16, Convert.ToDouble(short.MaxValue));
        RasterValues<ushort> _zValuesUInt16_ = new RasterValues<ushort>(RasterDataTypes.UInt16, Convert.ToDouble(ushort.MaxValue));
        RasterValues<int> _zValuesInt32_ = new RasterValues<int>(RasterDataTypes.Int32, Convert.ToDouble(int.MaxValue));
        RasterValues<uint> _zValuesUInt32_ = new RasterValues<uint>(RasterDataTypes.UInt32, Convert.ToDouble(uint.MaxValue));
        RasterValues<long> _zValuesInt64_ = new RasterValues<long>(RasterDataTypes.Int64, Convert.ToDouble(long.MaxValue));
        RasterValues<ulong> _zValuesUInt64_ = new RasterValues<ulong>(RasterDataTypes.UInt64, Convert.ToDouble(ulong.MaxValue));
        RasterValues<float> _zValuesSingle_ = new RasterValues<float>(RasterDataTypes.Single, Convert.ToDouble(float.MaxValue));
        RasterValues<double> _zValuesDouble_ = new RasterValues<double>(RasterDataTypes.Double, Convert.ToDouble(double.MaxValue));
        RasterValues<decimal> _zValuesDecimal_ = new RasterValues<decimal>(RasterDataTypes.Decimal, Convert.ToDouble(decimal.MaxValue));
        RasterValues<int> _zValuesARGBByte_ = new RasterValues<int>(RasterDataTypes.ARGBByte, Convert.ToDouble(int.MaxValue));

        #endregion

        #endregion

        #region - constructors

        public RasterStore()
        {
        }

        /// <summary>
        /// Assigning through the property rather than the field empties every store but the chosen
        /// one and resets the caches.
        /// </summary>
        public RasterStore(RasterDataTypes rasterDataType)
        {
            this.RasterDataType = rasterDataType;
        }
        public RasterStore(RasterDataTypes rasterDataType, string name)
        {
            this.RasterDataType = rasterDataType;
            this.RasterName = name;
        }
        #endregion

        [Newtonsoft.Json.JsonIgnore]
        public int SRID
        {
            // Recomputed from UTMZone and UTMNS on each read rather than returned from _sRID, so
            // it follows later direct changes to the zone or hemisphere.
            get => CoordsConvert.GetWGS84UtmSRID(this.UTMZone, this.UTMNS);
            // Splits the code into zone and hemisphere, which are what later reads of SRID are
            // rebuilt from.
            set
            {
                this._sRID = value;
                this.UTMZone = CoordsConvert.GetUtmZoneFromSRID(this._sRID);
                this.UTMNS = CoordsConvert.GetUtmNSFromSRID(this._sRID);
            }
        }

        /// <summary>
        /// Selects which typed store backs the grid. Changing it does not convert existing values:
        /// cells held in the previous type's store are discarded, so the grid must be loaded after
        /// the type is chosen.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public virtual RasterDataTypes RasterDataType
        {
            get => this._rasterDataType;
            set
            {
                _rasterDataType = value;
                #region - get rid of the other raster depending on the data type
                // Every store other than the selected one is emptied. The selected store is left
                // alone, so assigning the same type again keeps its data while still dropping the
                // caches below.
                if (_rasterDataType != RasterDataTypes.Boolean)
                    this._zValuesBoolean.ClearGrid();
                if (_rasterDataType != RasterDataTypes.Byte)
                    this._zValuesByte.ClearGrid();
                if (_rasterDataType != RasterDataTypes.SByte)
                    this._zValuesSByte.ClearGrid();
                if (_rasterDataType != RasterDataTypes.Char)
                    this._zValuesChar.ClearGrid();
                if (_rasterDataType != RasterDataTypes.Decimal)
                    this._zValuesDecimal.ClearGrid();
                if (_rasterDataType != RasterDataTypes.Double)
                    this._zValuesDouble.ClearGrid();
                if (_rasterDataType != RasterDataTypes.Single)
                    this._zValuesSingle.ClearGrid();
                if (_rasterDataType != RasterDataTypes.Int16)
                    this._zValuesInt16.ClearGrid();
                if (_rasterDataType != RasterDataTypes.UInt16)
                    this._zValuesUInt16.ClearGrid();
                if (_rasterDataType != RasterDataTypes.Int32)
                    this._zValuesInt32.ClearGrid();
                if (_rasterDataType != RasterDataTypes.UInt32)
                    this._zValuesUInt32.ClearGrid();
                if (_rasterDataType != RasterDataTypes.Int64)
                    this._zValuesInt64.ClearGrid();
                if (_rasterDataType != RasterDataTypes.UInt64)
                    this._zValuesUInt64.ClearGrid();
                if (_rasterDataType != RasterDataTypes.ARGBByte)
                    this._zValuesARGBByte.ClearGrid();

                #endregion
                // The cached statistics and edge kd-tree describe the old grid, so both are
                // dropped.
                ClearZStatistics();
            }
        }

        /// <summary>
        /// Builds a RasterStoreFast carrying the same metadata plus the double grid from GetGrid.
        /// The colour table list and DataIndex dictionary are assigned, not cloned, so both objects
        /// share and see each other's edits to them.
        /// </summary>
        public RasterStoreFast ToFastRaster()
        {
            // Reading EdgesKdTree here builds the kd-tree on this object first if it is not cached
            // yet. SRID is assigned before UTMNS and UTMZone, so those explicit copies are what
            // the new raster finally holds.
            var r = new RasterStoreFast
            {
                NullValue = this.NullValue,
                ActivityPeriodEnd = this.ActivityPeriodEnd,
                ActivityPeriodStart = this.ActivityPeriodStart,
                ColorTableList = this.ColorTableList,
                ContinuousColorTable = this.ContinuousColorTable,
                DataIndex = this.DataIndex,
                Comments = this.Comments,
                DataUnits = this.DataUnits,
                Description = this.Description,
                EdgesKdTree = this.EdgesKdTree,
                Envelope = this.Envelope,
                RasterDataType = this.RasterDataType,
                RasterName = this.RasterName,
                SRID = this.SRID,
                UTMNS = this.UTMNS,
                UTMZone = this.UTMZone,
                Grid = this.GetGrid()
            };
            return r;
        }

        /// <summary>
        /// Product of the already rounded cell sides, e.g. 0.5 by 0.5 gives 0.25.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public double CellArea => this.CellHeight * this.CellWidth;

        [Newtonsoft.Json.JsonIgnore]
        public virtual double CellWidth
        {
            get
            {
                // Rounded to six decimals, e.g. width 100 over 3 columns gives 33.333333. With
                // zero columns the double division yields infinity or NaN instead of throwing.
                var f = Math.Round(this.Envelope.Width / this.ColumnCount, 6);
                return f;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public virtual double CellHeight
        {
            get
            {
                // Same rounding as CellWidth, using Envelope.Height and RowCount.
                var f = Math.Round(this.Envelope.Height / this.RowCount, 6);
                return f;
            }
        }

        /// <summary>
        /// Dimensions of the active store's grid; ColumnCount and RowCount both read through here.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        protected virtual GridDimensions _gridSize
        {
            get
            {
                GridDimensions gridDimensions;

                switch (this.RasterDataType)
                {
                    case RasterDataTypes.Boolean: gridDimensions = this._zValuesBoolean.GridSize; break;
                    case RasterDataTypes.Byte: gridDimensions = this._zValuesByte.GridSize; break;
                    case RasterDataTypes.SByte: gridDimensions = this._zValuesSByte.GridSize; break;
                    case RasterDataTypes.Char: gridDimensions = this._zValuesChar.GridSize; break;
                    case RasterDataTypes.Decimal: gridDimensions = this._zValuesDecimal.GridSize; break;
                    case RasterDataTypes.Double: gridDimensions = this._zValuesDouble.GridSize; break;
                    case RasterDataTypes.Single: gridDimensions = this._zValuesSingle.GridSize; break;
                    case RasterDataTypes.Int16: gridDimensions = this._zValuesInt16.GridSize; break;
                    case RasterDataTypes.UInt16: gridDimensions = this._zValuesUInt16.GridSize; break;
                    case RasterDataTypes.Int32: gridDimensions = this._zValuesInt32.GridSize; break;
                    case RasterDataTypes.UInt32: gridDimensions = this._zValuesUInt32.GridSize; break;
                    case RasterDataTypes.Int64: gridDimensions = this._zValuesInt64.GridSize; break;
                    case RasterDataTypes.UInt64: gridDimensions = this._zValuesUInt64.GridSize; break;
                    case RasterDataTypes.ARGBByte: gridDimensions = this._zValuesARGBByte.GridSize; break;
                    // Reached only for a RasterDataType value not handled by any case above.
                    default: throw new Exception("can't figure out what the GridDimensions for " + this.RasterDataType + " are");
                }
                return gridDimensions;
            }
        }


        /// <summary>
        /// Null marker of the active store only. Each store keeps its own, so a value set while one
        /// type is active is not seen after RasterDataType changes; the type has to be set first.
        /// </summary>
        public virtual double NullValue
        {
            get
            {
                double val;
                switch (this.RasterDataType)
                {
                    case RasterDataTypes.Boolean: val = this._zValuesBoolean_.NullValue; break;
                    case RasterDataTypes.Byte: val = this._zValuesByte_.NullValue; break;
                    case RasterDataTypes.SByte: val = this._zValuesSByte_.NullValue; break;
                    case RasterDataTypes.Char: val = this._zValuesChar_.NullValue; break;
                    case RasterDataTypes.Decimal: val = this._zValuesDecimal_.NullValue; break;
                    case RasterDataTypes.Double: val = this._zValuesDouble_.NullValue; break;
                    case RasterDataTypes.Single: val = this._zValuesSingle_.NullValue; break;
                    case RasterDataTypes.Int16: val = this._zValuesInt16_.NullValue; break;
                    case RasterDataTypes.UInt16: val = this._zValuesUInt16_.NullValue; break;
                    case RasterDataTypes.Int32: val = this._zValuesInt32_.NullValue; break;
                    case RasterDataTypes.UInt32: val = this._zValuesUInt32_.NullValue; break;
                    case RasterDataTypes.Int64: val = this._zValuesInt64_.NullValue; break;
                    case RasterDataTypes.UInt64: val = this._zValuesUInt64_.NullValue; break;
                    case RasterDataTypes.ARGBByte: val = this._zValuesARGBByte_.NullValue; break;
                    default: throw new Exception("can't figure out what the GridDimensions for " + this.RasterDataType + " are");
                }
                return val;
            }
            set
            {
                switch (this.RasterDataType)
                {
                    case RasterDataTypes.Boolean: this._zValuesBoolean_.NullValue = value; break;
                    case RasterDataTypes.Byte: this._zValuesByte_.NullValue = value; break;
                    case RasterDataTypes.SByte: this._zValuesSByte_.NullValue = value; break;
                    case RasterDataTypes.Char: this._zValuesChar_.NullValue = value; break;
                    case RasterDataTypes.Decimal: this._zValuesDecimal_.NullValue = value; break;
                    case RasterDataTypes.Double: this._zValuesDouble_.NullValue = value; break;
                    case RasterDataTypes.Single: this._zValuesSingle_.NullValue = value; break;
                    case RasterDataTypes.Int16: this._zValuesInt16_.NullValue = value; break;
                    case RasterDataTypes.UInt16: this._zValuesUInt16_.NullValue = value; break;
                    case RasterDataTypes.Int32: this._zValuesInt32_.NullValue = value; break;
                    case RasterDataTypes.UInt32: this._zValuesUInt32_.NullValue = value; break;
                    case RasterDataTypes.Int64: this._zValuesInt64_.NullValue = value; break;
                    case RasterDataTypes.UInt64: this._zValuesUInt64_.NullValue = value; break;
                    case RasterDataTypes.ARGBByte: this._zValuesARGBByte_.NullValue = value; break;
                    default: throw new Exception("can't figure out what the GridDimensions for " + this.RasterDataType + " are");
                }
            }
        }
        /// <summary>
        /// Cached statistics of the current grid; null means stale, and the ZStatistics getter
        /// rebuilds it.
        /// </summary>
        protected DataStatistics _zStatistics { get; set; }
        /// <summary>
        /// Shared by the ZStatistics and EdgesKdTree getters and ClearZStatistics, so building and
        /// clearing the caches do not interleave.
        /// </summary>
        protected readonly object _lockObject = new object();

        #region - properties

        /// <summary>
        /// Computed from the full double grid and NullValue on the first read after an
        /// invalidation, then served from cache. The setter stores any value without taking the
        /// lock and without checking it against the grid.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public virtual DataStatistics ZStatistics
        {
            get
            {
                lock (this._lockObject)
                {
                    if (this._zStatistics == null)
                    {
                        // A cut/fill raster passes the plain statistics and ZeroCutFillRange to
                        // ZStatsForCutFill; _isCutFillRaster tests HasValue, so .Value cannot
                        // throw here.
                        if (this._isCutFillRaster)
                            this._zStatistics = CommonLib.HelperCode.DataStatistics.ZStatsForCutFill(new DataStatistics(GetGrid(), this.NullValue), this.ZeroCutFillRange.Value);
                        else
                            this._zStatistics = new DataStatistics(this.GetGrid(), this.NullValue);
                    }
                    return this._zStatistics;
                }
            }
            set { this._zStatistics = value; }
        }

        /// <summary>
        /// Cached kd-tree built from the grid's edges; null means the next read rebuilds it.
        /// </summary>
        protected TwoDTree.Double.TwoDTree<double> _edgesKdTree;
        [Newtonsoft.Json.JsonIgnore]
        public TwoDTree.Double.TwoDTree<double> EdgesKdTree
        {
            get
            {
                lock (this._lockObject)
                {
                    if (this._edgesKdTree == null)
                    {
                        double[,] Raster = (this as RasterStoreFast)?.Grid ?? this.GetGrid(); // if it's already fast don't do that conversion again
                        // Dimension 0 is the column and dimension 1 the row, matching the [column,
                        // row] indexing of the cell methods; a grid allocated as [10, 4] gives 10
                        // columns and 4 rows.
                        var ColumnCount = Raster.GetLength(0);
                        var RowCount = Raster.GetLength(1);
                        // The current NullValue is baked into the tree, so a later NullValue
                        // change only takes effect after ClearZStatistics drops it.
                        this._edgesKdTree = GridHelpers.GetKdTreeFromGridEdges(Raster, ColumnCount, RowCount, this.NullValue);
                    }
                    return this._edgesKdTree;
                }
            }
            set { this._edgesKdTree = value; }
        }

        #endregion

        /// <summary>
        /// Property wrappers over the store fields. Replacing a store through one drops cached
        /// statistics but, unlike ClearZStatistics, leaves the edge kd-tree in place. Their getters
        /// return the same objects as the fields, so either spelling reads the same store.
        /// </summary>
        RasterValues<bool> _zValuesBoolean { get { return this._zValuesBoolean_; } set { this._zValuesBoolean_ = value; this._zStatistics = null; } }
        RasterValues<byte> _zValuesByte { get { return this._zValuesByte_; } set { this._zValuesByte_ = value; this._zStatistics = null; } }
        RasterValues<sbyte> _zValuesSByte { get { return this._zValuesSByte_; } set { this._zValuesSByte_ = value; this._zStatistics = null; } }
        RasterValues<sbyte> _zValuesChar { get { return this._zValuesChar_; } set { this._zValuesChar_ = value; this._zStatistics = null; } }
        RasterValues<short> _zValuesInt16 { get { return this._zValuesInt16_; } set { this._zValuesInt16_ = value; this._zStatistics = null; } }
        RasterValues<ushort> _zValuesUInt16 { get { return this._zValuesUInt16_; } set { this._zValuesUInt16_ = value; this._zStatistics = null; } }
        RasterValues<int> _zValuesInt32 { get { return this._zValuesInt32_; } set { this._zValuesInt32_ = value; this._zStatistics = null; } }
        RasterValues<uint> _zValuesUInt32 { get { return this._zValuesUInt32_; } set { this._zValuesUInt32_ = value; this._zStatistics = null; } }
        RasterValues<long> _zValuesInt64 { get { return this._zValuesInt64_; } set { this._zValuesInt64_ = value; this._zStatistics = null; } }
        RasterValues<ulong> _zValuesUInt64 { get { return this._zValuesUInt64_; } set { this._zValuesUInt64_ = value; this._zStatistics = null; } }
        RasterValues<float> _zValuesSingle { get { return this._zValuesSingle_; } set { this._zValuesSingle_ = value; this._zStatistics = null; } }
        RasterValues<double> _zValuesDouble { get { return this._zValuesDouble_; } set { this._zValuesDouble_ = value; this._zStatistics = null; } }
        RasterValues<decimal> _zValuesDecimal { get { return this._zValuesDecimal_; } set { this._zValuesDecimal_ = value; this._zStatistics = null; } }
        RasterValues<int> _zValuesARGBByte { get { return this._zValuesARGBByte_; } set { this._zValuesARGBByte_ = value; this._zStatistics = null; } }

        /// <summary>
        /// A raster counts as cut/fill exactly when ZeroCutFillRange is set; null turns the
        /// cut/fill statistics off.
        /// </summary>
        protected bool _isCutFillRaster { get { return this.ZeroCutFillRange.HasValue; } }
        private double? _zeroCutFillRange;
        /// <summary>
        /// Changing the range invalidates only the statistics, not the edge kd-tree, and does so
        /// without taking the lock.
        /// </summary>
        public double? ZeroCutFillRange
        {
            get
            {
                return this._zeroCutFillRange;
            }
            set
            {
                this._zeroCutFillRange = value;
                this._zStatistics = null; // make sure stats are recalcd
            }
        }

        /// <summary>
        /// Drops both caches under the lock so the next read of ZStatistics or EdgesKdTree rebuilds
        /// from the current grid and NullValue. The grid-changing methods and the RasterDataType
        /// setter call this after their change.
        /// </summary>
        public void ClearZStatistics()
        {
            lock (this._lockObject)
            {
                // Setting the property to null only drops the tree; building a new one waits for
                // the next read.
                this.EdgesKdTree = null;
                this._zStatistics = null;
            }
        }


        #region - grid methods
        /// <summary>
        /// Hands the double grid to the active store only; the other stores are not touched.
        /// </summary>
        public virtual void SetGrid(double[,] grid)
        {
            switch (this.RasterDataType)
            {
                case RasterDataTypes.Boolean: this._zValuesBoolean_.SetGrid(grid); break;
                case RasterDataTypes.Byte: this._zValuesByte_.SetGrid(grid); break;
                case RasterDataTypes.SByte: this._zValuesSByte_.SetGrid(grid); break;
                case RasterDataTypes.Char: this._zValuesChar_.SetGrid(grid); break;
                case RasterDataTypes.Decimal: this._zValuesDecimal_.SetGrid(grid); break;
                case RasterDataTypes.Double: this._zValuesDouble_.SetGrid(grid); break;
                case RasterDataTypes.Single: this._zValuesSingle_.SetGrid(grid); break;
                case RasterDataTypes.Int16: this._zValuesInt16_.SetGrid(grid); break;
                case RasterDataTypes.UInt16: this._zValuesUInt16_.SetGrid(grid); break;
                case RasterDataTypes.Int32: this._zValuesInt32_.SetGrid(grid); break;
                case RasterDataTypes.UInt32: this._zValuesUInt32_.SetGrid(grid); break;
                case RasterDataTypes.Int64: this._zValuesInt64_.SetGrid(grid); break;
                case RasterDataTypes.UInt64: this._zValuesUInt64_.SetGrid(grid); break;
                case RasterDataTypes.ARGBByte: this._zValuesARGBByte_.SetGrid(grid); break;
                default: throw new Exception("can't figure out what the SetGrid for " + this.RasterDataType + " are");
            }
            // Runs after the store is updated so the next cache rebuild sees the new contents.
            ClearZStatistics();
        }

        /// <summary>
        /// Copies the whole grid out, changes one cell and writes the whole grid back, so each call
        /// costs a full GetGrid plus SetGrid. On a 1000 by 1000 raster that is a million-cell round
        /// trip per edited cell. Indices outside the grid throw IndexOutOfRangeException at the
        /// array write, before anything is stored back.
        /// </summary>
        [Obsolete("Get and get grid yourself. Very slow")]
        public virtual void SetGridCellValue(int column, int row, double val)
        {
            switch (this.RasterDataType)
            {
                case RasterDataTypes.Boolean: var grid = this._zValuesBoolean_.GetGrid(); grid[column, row] = val; this._zValuesBoolean_.SetGrid(grid); break;
                case RasterDataTypes.Byte: var grid1 = this._zValuesByte_.GetGrid(); grid1[column, row] = val; this._zValuesByte_.SetGrid(grid1); break;
                case RasterDataTypes.SByte: var grid2 = this._zValuesSByte_.GetGrid(); grid2[column, row] = val; this._zValuesSByte_.SetGrid(grid2); break;
                case RasterDataTypes.Char: var grid3 = this._zValuesChar_.GetGrid(); grid3[column, row] = val; this._zValuesChar_.SetGrid(grid3); break;
                case RasterDataTypes.Decimal: var grid4 = this._zValuesDecimal_.GetGrid(); grid4[column, row] = val; this._zValuesDecimal_.SetGrid(grid4); break;
                case RasterDataTypes.Double: var grid5 = this._zValuesDouble_.GetGrid(); grid5[column, row] = val; this._zValuesDouble_.SetGrid(grid5); break;
                case RasterDataTypes.Single: var grid6 = this._zValuesSingle_.GetGrid(); grid6[column, row] = val; this._zValuesSingle_.SetGrid(grid6); break;
                case RasterDataTypes.Int16: var grid7 = this._zValuesInt16_.GetGrid(); grid7[column, row] = val; this._zValuesInt16_.SetGrid(grid7); break;
                case RasterDataTypes.UInt16: var grid8 = this._zValuesUInt16_.GetGrid(); grid8[column, row] = val; this._zValuesUInt16_.SetGrid(grid8); break;
                case RasterDataTypes.Int32: var grid9 = this._zValuesInt32_.GetGrid(); grid9[column, row] = val; this._zValuesInt32_.SetGrid(grid9); break;
                case RasterDataTypes.UInt32: var grid10 = this._zValuesUInt32_.GetGrid(); grid10[column, row] = val; this._zValuesUInt32_.SetGrid(grid10); break;
                case RasterDataTypes.Int64: var grid11 = this._zValuesInt64_.GetGrid(); grid11[column, row] = val; this._zValuesInt64_.SetGrid(grid11); break;
                case RasterDataTypes.UInt64: var grid12 = this._zValuesUInt64_.GetGrid(); grid12[column, row] = val; this._zValuesUInt64_.SetGrid(grid12); break;
                case RasterDataTypes.ARGBByte: var grid13 = this._zValuesARGBByte_.GetGrid(); grid13[column, row] = val; this._zValuesARGBByte_.SetGrid(grid13); break;
                default: throw new Exception("can't figure out what the SetGridCellValue for " + this.RasterDataType + " are");
            }
            ClearZStatistics();
        }

        /// <summary>
        /// Empties only the active store; emptying the others is done by the RasterDataType setter.
        /// </summary>
        public virtual void ClearGrid()
        {
            switch (this.RasterDataType)
            {
                case RasterDataTypes.Boolean: this._zValuesBoolean.ClearGrid(); break;
                case RasterDataTypes.Byte: this._zValuesByte.ClearGrid(); break;
                case RasterDataTypes.SByte: this._zValuesSByte.ClearGrid(); break;
                case RasterDataTypes.Char: this._zValuesChar.ClearGrid(); break;
                case RasterDataTypes.Decimal: this._zValuesDecimal.ClearGrid(); break;
                case RasterDataTypes.Double: this._zValuesDouble.ClearGrid(); break;
                case RasterDataTypes.Single: this._zValuesSingle.ClearGrid(); break;
                case RasterDataTypes.Int16: this._zValuesInt16.ClearGrid(); break;
                case RasterDataTypes.UInt16: this._zValuesUInt16.ClearGrid(); break;
                case RasterDataTypes.Int32: this._zValuesInt32.ClearGrid(); break;
                case RasterDataTypes.UInt32: this._zValuesUInt32.ClearGrid(); break;
                case RasterDataTypes.Int64: this._zValuesInt64.ClearGrid(); break;
                case RasterDataTypes.UInt64: this._zValuesUInt64.ClearGrid(); break;
                case RasterDataTypes.ARGBByte: this._zValuesARGBByte.ClearGrid(); break;
                default: throw new Exception("Can't figure out what the GetGrid for " + this.RasterDataType + " is.");
            }
            ClearZStatistics();
        }

        /// <summary>
        /// Returns the active store's cells as doubles indexed [column, row]; every unmatched type
        /// throws, so the initial null is never returned.
        /// </summary>
        public virtual double[,] GetGrid()
        {
            double[,] grid = null;
            switch (this.RasterDataType)
            {
                case RasterDataTypes.Boolean: grid = this._zValuesBoolean_.GetGrid(); break;
                case RasterDataTypes.Byte: grid = this._zValuesByte_.GetGrid(); break;
                case RasterDataTypes.SByte: grid = this._zValuesSByte_.GetGrid(); break;
                case RasterDataTypes.Char: grid = this._zValuesChar_.GetGrid(); break;
                case RasterDataTypes.Decimal: grid = this._zValuesDecimal_.GetGrid(); break;
                case RasterDataTypes.Double: grid = this._zValuesDouble_.GetGrid(); break;
                case RasterDataTypes.Single: grid = this._zValuesSingle_.GetGrid(); break;
                case RasterDataTypes.Int16: grid = this._zValuesInt16_.GetGrid(); break;
                case RasterDataTypes.UInt16: grid = this._zValuesUInt16_.GetGrid(); break;
                case RasterDataTypes.Int32: grid = this._zValuesInt32_.GetGrid(); break;
                case RasterDataTypes.UInt32: grid = this._zValuesUInt32_.GetGrid(); break;
                case RasterDataTypes.Int64: grid = this._zValuesInt64_.GetGrid(); break;
                case RasterDataTypes.UInt64: grid = this._zValuesUInt64_.GetGrid(); break;
                case RasterDataTypes.ARGBByte: grid = this._zValuesARGBByte_.GetGrid(); break;
                default: throw new Exception("Can't figure out what the GetGrid for " + this.RasterDataType + " is.");
            }
            return grid;
        }

        /// <summary>
        /// Reads one cell straight from the active store without building the whole double grid.
        /// </summary>
        public virtual double GetGridCellValue(int column, int row)
        {
            double val;
            switch (this.RasterDataType)
            {
                case RasterDataTypes.Boolean: val = this._zValuesBoolean_.GetGridCellValue(column, row); break;
                case RasterDataTypes.Byte: val = this._zValuesByte_.GetGridCellValue(column, row); break;
                case RasterDataTypes.SByte: val = this._zValuesSByte_.GetGridCellValue(column, row); break;
                case RasterDataTypes.Char: val = this._zValuesChar_.GetGridCellValue(column, row); break;
                case RasterDataTypes.Decimal: val = this._zValuesDecimal_.GetGridCellValue(column, row); break;
                case RasterDataTypes.Double: val = this._zValuesDouble_.GetGridCellValue(column, row); break;
                case RasterDataTypes.Single: val = this._zValuesSingle_.GetGridCellValue(column, row); break;
                case RasterDataTypes.Int16: val = this._zValuesInt16_.GetGridCellValue(column, row); break;
                case RasterDataTypes.UInt16: val = this._zValuesUInt16_.GetGridCellValue(column, row); break;
                case RasterDataTypes.Int32: val = this._zValuesInt32_.GetGridCellValue(column, row); break;
                case RasterDataTypes.UInt32: val = this._zValuesUInt32_.GetGridCellValue(column, row); break;
                case RasterDataTypes.Int64: val = this._zValuesInt64_.GetGridCellValue(column, row); break;
                case RasterDataTypes.UInt64: val = this._zValuesUInt64_.GetGridCellValue(column, row); break;
                case RasterDataTypes.ARGBByte: val = this._zValuesARGBByte_.GetGridCellValue(column, row); break;
                default: throw new Exception("can't figure out what the SetGrid for " + this.RasterDataType + " are");
            }
            return val;
        }


        /// <summary>
        /// The counts come from the active store's grid, not from Envelope. CellWidth, CellHeight
        /// and SanityCheck divide the envelope by them.
        /// </summary>
        public virtual int ColumnCount
        {
            get
            {
                return this._gridSize.ColumnCount;
            }
        }

        public virtual int RowCount
        {
            get
            {
                return this._gridSize.RowCount;
            }
        }


        #endregion

        public override string ToString()
        {
            return RasterName;
        }

        /// <summary>
        /// Throws InvalidOperationException unless both cell sides are exact multiples of 0.25 and
        /// NullValue equals RasterMorphs.DefaultNull&lt;double&gt;(). It only reports; nothing is
        /// changed.
        /// </summary>
        public void SanityCheck()
        {
            // Unlike CellHeight and CellWidth these are not rounded, so a side such as 100 / 3
            // fails even though its rounded form looks regular.
            var ch = this.Envelope.Height / this.RowCount;
            var cw = this.Envelope.Width / this.ColumnCount;
            // 0.25 is exact in binary, so exact quarters pass: width 100 over 400 columns gives
            // 0.25 and passes, while 300 columns gives 0.333... and throws. With zero columns the
            // width is infinite, infinity % 0.25 is NaN, NaN != 0 holds, and the check throws.
            if (cw % 0.25 != 0)
                throw new InvalidOperationException("The raster is invalid. Reason: cellWidth was " + cw + ".(Envelope.width:" + this.Envelope.Width + ",ColumnCount:" + this.ColumnCount + ")");
            if (ch % 0.25 != 0)
                throw new InvalidOperationException("The raster is invalid. Reason: cellHeight was " + ch + ".(Envelope.height:" + this.Envelope.Height + ",RowCount:" + this.RowCount + ")");
            // Checked last, so a bad cell size is reported before a wrong null value.
            if (this.NullValue != RasterMorphs.DefaultNull<double>()) throw new InvalidOperationException("The raster is invalid. Reason: nullValue was " + this.NullValue);
        }

        /// <summary>
        /// Column count first, then row count, the same order as the grid's indices.
        /// </summary>
        public BitArray2D MakeBitArray2D()
        {
            return new BitArray2D(this.ColumnCount, this.RowCount, true);
        }

        public bool EnvelopesIntersect(RasterStore with)
        {
            // A null argument is replaced by Rect.Empty, and WPF reports no intersection with an
            // empty Rect, so the result is false rather than an exception; an empty Envelope on
            // this raster also gives false.
            return this.Envelope.IntersectsWith(with?.Envelope ?? Rect.Empty);
        }
    }
}
