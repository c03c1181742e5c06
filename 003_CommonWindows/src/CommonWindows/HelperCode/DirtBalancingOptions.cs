using CommonLib.HelperCode;
using System;
using System.Linq;
using System.Text;
using MapLib;
using Newtonsoft.Json;

namespace CommonWindows.HelperCode {
    /// <summary>
    /// Special balancing options to adjust the dirt mode in a design.
    /// There is for instance no extra property for ParabolaScaleFactor, because it
    /// will use the property <see cref="CompactionRatio" /> instead, so that there is only 
    /// one instance of this value.
    /// This is because the CompactionRatio is shown to the user directly on the view,
    /// while the ParabolaScaleFactor is used by calculation only.
    /// </summary>
    public class DirtBalancingOptions : NotifyPropertyChanged, ICacheable {

        public DirtBalancingOptions() : this(DirtBalancing.Both, true, true) {

        }
        public DirtBalancingOptions(DirtBalancing initialMode, bool showNone = true, bool enableShift = true) {
            switch(initialMode) {
                case DirtBalancing.DepthOffset:
                    IsDepthOffset = true;
                    break;

                case DirtBalancing.VerticalShift:
                    IsVerticallyShifted = true;
                    break;

                case DirtBalancing.Both:
                    IsCompactionRatioSelected = true;
                    break;

                case DirtBalancing.CutsOnly:
                    IsCutsOnly = true;
                    break;
            }
            ShowNoneBalancing = showNone;
            VerticalShiftEnabled = enableShift;
        }

        #region UI flag properties

        /// <summary>
        /// Returns true if cuts offset option has priority (is used in design)
        /// </summary>

        private bool _isCutsOnly;
        public bool IsCutsOnly {
            get => _isCutsOnly;
            set {
                setValue(ref _isCutsOnly, value, nameof(IsCutsOnly), nameof(ModeSummary));
                if(value == true) {
                    IsImporting = false;
                    IsExporting = false;
                    IsCompactionRatioSelected = false;
                }
            }
        }

        /// <summary>
        /// Returns true if vertical shift option has priority (is used in design)
        /// </summary>
        private bool _isVerticallyShifted;
        public bool IsVerticallyShifted {
            get => _isVerticallyShifted;
            set {
                setValue(ref _isVerticallyShifted, value, nameof(IsVerticallyShifted), nameof(ModeSummary));
                if(value == true) {
                    IsImporting = false;
                    IsExporting = false;
                    IsCompactionRatioSelected = false;
                }
            }
        }

        /// <summary>
        /// Returns true if vertical shift option (depth offset) has priority (is used in design)
        /// </summary>
        private bool _isDepthOffset;
        public bool IsDepthOffset {
            get => _isDepthOffset;
            set {
                setValue(ref _isDepthOffset, value, nameof(IsDepthOffset), nameof(ModeSummary));
                if(value == true) {
                    IsImporting = false;
                    IsExporting = false;
                    IsCompactionRatioSelected = false;
                }
            }
        }

        /// <summary>
        /// Returns true if compaction ratio option has priority (is used in design)
        /// </summary>
        private bool _isCompactionRatioSelected;
        public bool IsCompactionRatioSelected {
            get => _isCompactionRatioSelected;
            set {
                setValue(ref _isCompactionRatioSelected, value, nameof(IsCompactionRatioSelected), nameof(IsVolumetric), nameof(ModeSummary));
                if(value == true) {
                    IsCutsOnly = false;
                    IsDepthOffset = false;
                    IsVerticallyShifted = false;
                } else if(IsImportingOrExporting == true) {
                    ImportExportCompacted = false;
                }
            }
        }

        private bool _isImporting;
        public bool IsImporting {
            get => _isImporting;
            set {
                setValue(ref _isImporting, value, nameof(IsImporting), nameof(IsImportingOrExporting), nameof(IsVolumetric), nameof(ModeSummary));
                if(value == true) {
                    IsCutsOnly = false;
                    IsDepthOffset = false;
                    IsVerticallyShifted = false;
                    IsExporting = false;
                    IsCompactionRatioSelected = IsCompactionRatioSelected || ImportExportCompacted;
                }
            }
        }

        private bool _isExporting;
        public bool IsExporting {
            get => _isExporting;
            set {
                setValue(ref _isExporting, value, nameof(IsExporting), nameof(IsImportingOrExporting), nameof(IsVolumetric), nameof(ModeSummary));
                if(value == true) {
                    IsCutsOnly = false;
                    IsDepthOffset = false;
                    IsVerticallyShifted = false;
                    IsImporting = false;
                    IsCompactionRatioSelected = IsCompactionRatioSelected || ImportExportCompacted;
                }
            }
        }

        [JsonIgnore]
        public bool AnythingSelected => IsCutsOnly || IsDepthOffset || IsVerticallyShifted || IsCompactionRatioSelected || IsImporting || IsExporting;
        [JsonIgnore]
        public bool NothingSelected => !AnythingSelected;

        #endregion

        #region Hidden properties (to reduce clutter in UI)

        [JsonIgnore]
        public bool IsImportingOrExporting {
            get => IsImporting || IsExporting;
            set {
                if(value == false) {
                    IsImporting = false;
                    IsExporting = false;
                } else if(value == true && IsImporting == false && IsExporting == false) {
                    IsImporting = value;
                }
            }
        }
        /// <summary>
        /// Is the server running in volumetric mode?
        /// </summary>
        [JsonIgnore]
        public bool IsVolumetric => IsCompactionRatioSelected || IsImportingOrExporting;

        [JsonIgnore]
        public string ModeSummary {
            get {
                var SB = new StringBuilder();
                void cont (string joiner, string actualContent) {
                    if(SB.Length > 0) {
                        SB.Append(joiner).Append(char.ToLowerInvariant(actualContent[0])).Append(actualContent, 1, actualContent.Length - 1);
                    } else {
                        SB.Append(actualContent);
                    }
                }
                //Balancing
                if (IsVerticallyShifted) {
                    SB.Append("Shifted " + Units.FormatAsChosenLengthUnits(VerticalShiftMeters));
                } else if (IsDepthOffset) {
                    SB.Append("Floor shifted " + Units.FormatAsChosenLengthUnits(DepthOffset));
                } else if (IsCompactionRatioSelected) {
                    SB.Append($"Ratio {CompactionRatio:N2}");
                }

                //Importing/Exporting
                if(IsImporting && ImportCubicMeters != 0) {
                    cont(", ", "Importing " + Units.FormatAsChosenVolumeUnits(ImportCubicMeters));
                } else if(IsExporting && ExportCubicMeters != 0) {
                    cont(", ", "Exporting " + Units.FormatAsChosenVolumeUnits(ExportCubicMeters));
                }
                //Cuts Only
                if (IsCutsOnly) {
                    cont(" with ", "Cuts only");
                }

                if(SB.Length == 0) {
                    SB.Append("Off");
                }

                return SB.ToString();
            }
        }

        #endregion

        #region UI enabling properties
        private bool _showNoneBalancing = true;
        public bool ShowNoneBalancing {
            get => _showNoneBalancing;
            set => setValue(ref _showNoneBalancing, value);
        }

        private bool _showVerticalShift = true;
        public bool ShowVerticalShift {
            get => _showVerticalShift;
            set {
                setValue(ref _showVerticalShift, value);
                if(value == true) {
                    ShowDepthOffset = false;
                    IsDepthOffset = false;
                }
            }
        }

        private bool _showDepthOffset;
        /// <summary>
        /// Specifies if the user can select DepthOffset as a selectable option
        /// </summary>
        public bool ShowDepthOffset {
            get => _showDepthOffset;
            set {
                setValue(ref _showDepthOffset, value);
                if(value == true) {
                    ShowVerticalShift = false;
                    IsVerticallyShifted = false;
                }
            }
        }

        private bool _verticalShiftEnabled = true;
        public bool VerticalShiftEnabled {
            get => _verticalShiftEnabled;
            set => setValue(ref _verticalShiftEnabled, value);
        }

        private bool _noneBalancingEnabled = true;
        public bool NoneBalancingEnabled {
            get => _noneBalancingEnabled;
            set => setValue(ref _noneBalancingEnabled, value);
        }

        private bool _showCutsOnly;
        public bool ShowCutsOnly {
            get => _showCutsOnly;
            set => setValue(ref _showCutsOnly, value);
        }

        private bool _compactionShown = true;
        public bool CompactionShown {
            get => _compactionShown;
            set => setValue(ref _compactionShown, value);
        }

        #endregion

        /// <summary>
        /// Saved property for "<see cref="VerticalShiftMetersEffective"/>".
        /// This may be round, but does not respect priority conditions.
        /// </summary>
        private double _verticalShiftMeters;
        public double VerticalShiftMeters {
            get => _verticalShiftMeters;
            set => setValue(ref _verticalShiftMeters, value, nameof(VerticalShiftMeters), nameof(ModeSummary));
        }

        private double _depthOffset = -30;

        /// <summary>
        /// Saved property for "<see cref="VerticalShiftMetersEffective"/>".
        /// Not the final *effective* value. 
        /// This may be round, but does not respect priority conditions.
        /// </summary>
        [Cache(0)]
        public double DepthOffset {
            get => _depthOffset;
            set => setValue(ref _depthOffset, value, nameof(DepthOffset), nameof(ModeSummary));
        }

        /// <summary>
        /// The specific vertical shift value to apply in the design.
        /// This will be null if neither <see cref="IsVerticallyShifted"/> nor <see cref="IsDepthOffset"/> is true.
        /// </summary>
        [JsonIgnore]
        public double? VerticalShiftMetersEffective => IsVerticallyShifted? VerticalShiftMeters : IsDepthOffset? DepthOffset : null;

        private double _compactionRatio = 1;
        [Cache(1)]
        public double CompactionRatio {
            get => _compactionRatio;
            set => setValue(ref _compactionRatio, Math.Max(.01, value), nameof(CompactionRatio), nameof(ModeSummary));
        }

        /// <summary>
        /// The specific compation ratio value to apply in the design.
        /// This will be null if <see cref="IsCompactionRatioSelected"/> is false.
        /// </summary>
        [JsonIgnore] 
        public double? CompactionRatioEffective => IsCompactionRatioSelected? CompactionRatio : null;

        [JsonIgnore]
        public double? ImportExportCubicMetersEffective {
            get {
                var a =
                        IsImporting ? ImportCubicMeters:
                        IsExporting ? -ExportCubicMeters:
                                     (double?) null;
                if(ImportExportCompacted == false) {
                    a = a / CompactionRatio;
                }
                return a;
            }
            set {
                if(ImportExportCompacted == false) {
                    value = value * CompactionRatio;
                }
                if(value == null) {
                    IsImporting = IsExporting = false;
                } else if(value >= 0) {
                    ImportCubicMeters = value.Value;
                    IsImporting = true;
                } else {
                    ExportCubicMeters = -value.Value;
                    IsExporting = true;
                }
            }
        }

        private double _importCubicMeters;

        /// <summary>
        /// Saved property for "<see cref="ImportExportCubicMetersEffective"/>".
        /// This is the real number presented to the user, not accounting for compaction factor.
        /// Zero or greater: Material import. Negative: Material export.
        /// </summary>
        [Cache(0)]
        public double ImportCubicMeters {
            get => _importCubicMeters;
            set => setValue(ref _importCubicMeters, value, nameof(ImportCubicMeters), nameof(ModeSummary), nameof(ImportExportCubicMetersEffective));
        }

        private double _exportCubicMeters;

        /// <summary>
        /// Saved property for "<see cref="ImportExportCubicMetersEffective"/>".
        /// This is the real number presented to the user, not accounting for compaction factor.
        /// Zero or greater: Material import. Negative: Material export.
        /// </summary>
        [Cache(0)]
        public double ExportCubicMeters {
            get => _exportCubicMeters;
            set => setValue(ref _exportCubicMeters, value, nameof(ExportCubicMeters), nameof(ModeSummary), nameof(ImportExportCubicMetersEffective));
        }

        private bool _importExportCompacted;
        [Cache(true)]
        public bool ImportExportCompacted {
            get => _importExportCompacted;
            set {
                setValue(ref _importExportCompacted, value, nameof(ImportExportCompacted), nameof(ModeSummary), nameof(ImportExportCubicMetersEffective));
                if(value == true && IsImportingOrExporting) {
                    IsCompactionRatioSelected = true;
                }
            }
        }

        public void CopyOnlyValuesTo(DirtBalancingOptions another) {
            another.CompactionRatio = CompactionRatio;
            another.ImportCubicMeters = ImportCubicMeters;
            another.ExportCubicMeters = ExportCubicMeters;
            another.VerticalShiftMeters = VerticalShiftMeters;
            another.DepthOffset = DepthOffset;
            another.ImportExportCompacted = ImportExportCompacted;
        }

        /// <summary>
        /// Clones (copies) all values in this instance to another instance.
        /// </summary>
        /// <param name="another"></param>
        public void CopyTo(DirtBalancingOptions another) {
            another.IsCutsOnly = IsCutsOnly;
            another.IsVerticallyShifted = IsVerticallyShifted;
            another.IsDepthOffset = IsDepthOffset;
            another.IsCompactionRatioSelected = IsCompactionRatioSelected;
            another.IsImporting = IsImporting;
            another.IsExporting = IsExporting;
            another.ImportExportCompacted = ImportExportCompacted;

            another.ShowNoneBalancing = ShowNoneBalancing;
            another.ShowVerticalShift = ShowVerticalShift;
            another.IsDepthOffset = IsDepthOffset;
            another.VerticalShiftEnabled = VerticalShiftEnabled;
            another.NoneBalancingEnabled = NoneBalancingEnabled;
            another.ShowCutsOnly = ShowCutsOnly;
            another.CompactionShown = CompactionShown;

            another.VerticalShiftMeters = VerticalShiftMeters;
            another.CompactionRatio = CompactionRatio;
            another.ImportCubicMeters = ImportCubicMeters;
            another.ExportCubicMeters = ExportCubicMeters;
            another.DepthOffset = DepthOffset;
            another.ShowDepthOffset = ShowDepthOffset;
        }

        public DirtBalancingOptions Clone() {
            var r = new DirtBalancingOptions();
            CopyTo(r);
            return r;
        }

        /// <summary>
        /// Applies this instance to the given design and the original surface beneath the design.
        /// Returns the cut/fill diff as a grid.
        /// </summary>
        /// <param name="original"></param>
        /// <param name="designGrid"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">If the two grids given do not share the same dimensions.</exception>
        public double[,] BalanceGrid(SerializableGridLayer original, ref double[,] designGrid) => BalanceGrid(original.Grid, ref designGrid, original.NullValue, original.PixelSize);

        /// <summary>
        /// Applies this instance to the given design and the original surface beneath the design.
        /// Returns the cut/fill diff as a grid.
        /// </summary>
        /// <param name="original"></param>
        /// <param name="designGrid"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">If the two grids given do not share the same dimensions.</exception>
        public double[,] BalanceGrid(RasterStoreFast original, ref double[,] designGrid) => BalanceGrid(original.Grid, ref designGrid, original.NullValue, original.CellWidth);

        /// <summary>
        /// Applies this instance to the given design and the original surface beneath the design.
        /// Returns the cut/fill diff as a grid.
        /// </summary>
        /// <param name="original"></param>
        /// <param name="designGrid"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">If the two grids given do not share the same dimensions.</exception>
        public double[,] BalanceGrid(double[,] originalGrid, ref double[,] designGrid, double nullValue, double pixelSize) {
            if(!GridHelpers.AreGridsSameSize(originalGrid, designGrid)) {
                throw new ArgumentException($"Can only compare grids of the same size");
            }

            if(double.IsNaN(pixelSize) || pixelSize <= 0) {
                throw new ArgumentOutOfRangeException(nameof(pixelSize), "Pixel size must be positive");
            }

            if(IsVerticallyShifted && ShowVerticalShift) {
                GridHelpers.AddValueToGridInPlace(designGrid, nullValue, VerticalShiftMeters);
            } else if(IsCompactionRatioSelected || IsImportingOrExporting) {
                CutFillBias.CalculateCutBiasJJ(originalGrid, designGrid, nullValue, CompactionRatioEffective ?? 1,ImportExportCubicMetersEffective ?? 0, pixelSize, 0.0001, out var newGrid);
                designGrid = newGrid;
            }

            return designGrid;
        }
    }
}
