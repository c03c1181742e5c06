using System;
using System.Collections.Generic;
using CommonLib.HelperCode;

namespace VelroRa.HelperCode.FileComponents {
    /// <summary>
    /// Holds the basic information for a layer of a PCTi document.
    /// </summary>
    [Serializable]
    public class PctiLayerInfo : NotifyPropertyChanged {
        private PctiSeason _season = new PctiSeason();
        private string _layerName = string.Empty;
        private List<string> _layerTags = new List<string>();
        private List<PctiExtendedData> _customData;
        private string _dataUnit = "Unknown";
        private DataDerivativeTypes _dataDerivativeType = DataDerivativeTypes.Surfaced;
        private string _comments = string.Empty;
        private string _customXml = string.Empty;
        private int _dataDisplayPrecision;
        private double _nullValue = double.NaN;
        private PctiColorTables _colorTable;
        private PctiDataIndex _dataIndex;
        private bool _bitmaskExists = true;
        private long _bitmaskStartByteOffset;
        private long _dataStartByteOffset;
        private PctiDataTypes _dataType;

        /// <summary>
        /// Seasons that the data was collected.
        /// </summary>
        public PctiSeason Season {
            get {
                return _season;
            }
            set {
                if (_season != value) {
                    _season.PropertyChanged -= season_PropertyChanged;
                    setValue(ref _season, value);
                    _season.PropertyChanged += season_PropertyChanged;
                    onPropertyChanged(nameof(Season));
                }
            }
        }

        private void season_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            onPropertyChanged(nameof(Season));
        }

        /// <summary>
        /// The name of this layer or data product.
        /// </summary>
        public string LayerName {
            get {
                return _layerName;
            }
            set {
                if (_layerName != value) {
                    setValue(ref _layerName, value);
                    onPropertyChanged(nameof(LayerName));
                }
            }
        }

        /// <summary>
        /// Tags that describe a layer's intention.
        /// </summary>
        public List<string> LayerTags {
            get {
                return _layerTags;
            }
            set {
                if (_layerTags != value) {
                    setValue(ref _layerTags, value);
                    onPropertyChanged(nameof(LayerTags));
                }
            }
        }

        /// <summary>
        /// Unit represented by the data in the layer.
        /// </summary>
        public string DataUnit {
            get {
                return _dataUnit;
            }
            set {
                if (_dataUnit != value?.Trim()) {
                    setValue(ref _dataUnit, value?.Trim());
                    if (_dataUnit == null || _dataUnit.Length == 0)
                        _dataUnit = "Unknown";

                    onPropertyChanged(nameof(DataUnit));
                }
            }
        }

        /// <summary>
        /// What surfacing, if any, has been preformed on this data.
        /// <para>Raw or NonSurface are equivalent.</para>
        /// </summary>
        public DataDerivativeTypes DataDerivativeType {
            get {
                return _dataDerivativeType;
            }
            set {
                if (_dataDerivativeType != value) {
                    setValue(ref _dataDerivativeType, value);
                    onPropertyChanged(nameof(DataDerivativeType));
                }
            }
        }


        /// <summary>
        /// Unofficial comments about the layer.
        /// </summary>
        public string Comments {
            get {
                return _comments;
            }
            set {
                if (_comments != value) {
                    setValue(ref _comments, value);
                    onPropertyChanged(nameof(Comments));
                }
            }
        }

        /// <summary>
        /// Name value pairs that contain data specific to the type of file or application this a BRIROREN Image is being written by.
        /// </summary>
        public List<PctiExtendedData> CustomData {
            get {
                return _customData;
            }
            set {
                if (_customData != value) {
                    setValue(ref _customData, value);
                    onPropertyChanged(nameof(CustomData));
                }
            }
        }

        /// <summary>
        /// Any arbitrary XML that the database or application may need to store that is not defined in these headers.
        /// This is the field that needs storage in the database - plus other values to arrive at a full URL.
        /// </summary>
        public string CustomXml {
            get {
                return _customXml;
            }
            set {
                if (_customXml != value) {
                    setValue(ref _customXml, value);
                    onPropertyChanged(nameof(CustomXml));
                }
            }
        }

        /// <summary>
        /// Number of decimal digits to display when showing number values to end-users.
        /// </summary>
        public int DataDisplayPrecision {
            get {
                return _dataDisplayPrecision;
            }
            set {
                if (_dataDisplayPrecision != value) {
                    setValue(ref _dataDisplayPrecision, value);
                    onPropertyChanged(nameof(DataDisplayPrecision));
                }
            }
        }

        /// <summary>
        /// Holds the color table with attributes for rendering this layer as a heat map in an end user application.
        /// </summary>
        public PctiColorTables ColorTable {
            get {
                return _colorTable;
            }
            set {
                if (_colorTable != value) {
                    setValue(ref _colorTable, value);
                    onPropertyChanged(nameof(ColorTable));
                }
            }
        }

        /// <summary>
        /// Holds the index of the discrete data values of this layer.
        /// </summary>
        public PctiDataIndex DataIndex {
            get {
                return _dataIndex;
            }
            set {
                if (_dataIndex != value) {
                    setValue(ref _dataIndex, value);
                    onPropertyChanged(nameof(DataIndex));
                }
            }
        }
        /// <summary>
        /// Value that indicates that a data pixel is undefined or not valid.
        /// </summary>
        public double NullValue {
            get {
                return _nullValue;
            }
            set {
                if (_nullValue != value) {
                    setValue(ref _nullValue, value);
                    onPropertyChanged(nameof(NullValue));
                }
            }
        }

        /// <summary>
        /// Indicates if a bitmask exists for the data.
        /// </summary>
        public bool BitmaskExists {
            get {
                return _bitmaskExists;
            }
            set {
                if (_bitmaskExists != value) {
                    setValue(ref _bitmaskExists, value);
                    onPropertyChanged(nameof(BitmaskExists));
                }
            }
        }

        /// <summary>
        /// Starting byte offset in a file for the bitmask.  
        /// </summary>
        public long BitmaskStartByteOffset {
            get {
                return _bitmaskStartByteOffset;
            }
            set {
                if (BitmaskStartByteOffset != value) {
                    setValue(ref _bitmaskStartByteOffset, value);
                    onPropertyChanged(nameof(BitmaskStartByteOffset));
                }
            }
        }

        /// <summary>
        /// Starting byte offset in a file for the data. 
        /// </summary>
        public long DataStartByteOffset {
            get {
                return _dataStartByteOffset;
            }
            set {
                if (_dataStartByteOffset != value) {
                    setValue(ref _dataStartByteOffset, value);
                    onPropertyChanged(nameof(DataStartByteOffset));
                }
            }
        }

        /// <summary>
        /// Data type of the values in this layer.
        /// </summary>
        public PctiDataTypes DataType {
            get {
                return _dataType;
            }
            set {
                if (_dataType != value) {
                    setValue(ref _dataType, value);
                    onPropertyChanged(nameof(DataType));
                }
            }
        }

        public PctiLayerInfo() {
            _season.PropertyChanged += season_PropertyChanged;
        }
        public PctiLayerInfo(PctiDataTypes dataType) : this() {
            _dataType = dataType;
        }
    }
}
