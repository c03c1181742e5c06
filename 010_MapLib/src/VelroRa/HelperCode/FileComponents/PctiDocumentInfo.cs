using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows;
using CommonLib.HelperCode;
using static System.Net.Mime.MediaTypeNames;

namespace VelroRa.HelperCode.FileComponents {
    /// <summary>
    /// Holds the basic information for a PCTi document.
    /// </summary>
    /// <remarks>
    /// These fields are used:
    /// - FormatName(string): up to 32 chars
    /// - FormatVersion(int)
    /// - CompressionMethod(int)
    /// - Grower(string): up to 128 chars
    /// - Farm(string): up to 128 chars
    /// - Field(string): up to 128 chars
    /// - NumberOfLayers(int)
    /// </remarks>
    [Serializable]
    public class PctiDocumentInfo : NotifyPropertyChanged {

        private string _formatName = "BRIROREN Image";
        private int _formatVersion = 1;
        private PctiCompressionMethods _compressionMethod = PctiCompressionMethods.GZipStream;
        private string _grower = "Unknown Grower";
        private string _farm = "Unknown Farm";
        private string _field = "Unknown Field";
        private LayerCombinations _layerCombination;
        private string _pedigree;
        private DateTime _dateCreatedUtc = DateTime.UtcNow;
        private DateTime _dateCreated = DateTime.Now;
        private DateTime _dateLastModifiedUtc = DateTime.UtcNow;
        private DateTime _dateLastModified = DateTime.Now;
        private string _comments;
        private PctiGeoreferenceInfo _georeferenceInfo = new PctiGeoreferenceInfo();
        List<PctiExtendedData> _customData;
        string _customXml = string.Empty;
        List<PctiLayerInfo> _dataLayers = new List<PctiLayerInfo>();

        /// <summary>
        /// PCTi is the name of the format.
        /// </summary>
        /// Note: It may be important to change this in the future to accomodate updated and successor file formats.
        public string FormatName { get => _formatName; set => setValue(ref _formatName, value); }

        /// <summary>
        /// The version of the PCTi format. Increments indicate the format has changed and is not backwards compatible.
        /// </summary>
        public int FormatVersion { get => _formatVersion; set => setValue(ref _formatVersion, value); }

        /// <summary>
        /// What type of compression is employed in this file. Supported types are: None, GZipStream, DeflateStream, and bzip2(deprecated).
        /// </summary>
        public PctiCompressionMethods CompressionMethod { get => _compressionMethod; set => setValue(ref _compressionMethod, value); }

        /// <summary>
        /// Name of the grower operating the field.
        /// </summary>
        public string Grower { get => _grower; set => setValue(ref _grower, value); }

        /// <summary>
        /// Farm enclosing the field.
        /// </summary>
        public string Farm { get => _farm; set => setValue(ref _farm, value); }

        /// <summary>
        /// Field containing the logged zone.
        /// </summary>
        public string Field { get => _field; set => setValue(ref _field, value); }

        /// <summary>
        /// Number of layers that are in this file. Essentially the dimensionality of the data.
        /// </summary>
        public int NumberOfLayers { get => DataLayers.Count; }


        /// <summary>
        /// How the layers of this file are combined. RGB needs 3 layers and ARGB needs 4 layers.
        /// </summary>
        public LayerCombinations LayerCombination {
            get {
                return _layerCombination;
            }
            set {
                switch (value) {
                    case LayerCombinations.RGB:
                        if (NumberOfLayers == 3)
                            setValue(ref _layerCombination, value);
                        else
                            throw new Exception($"There must be 3 layers set to use the RGB layer combination type.");
                        break;
                    case LayerCombinations.ARGB:
                        if (NumberOfLayers == 4)
                            setValue(ref _layerCombination, value);
                        else
                            throw new Exception($"There must be 4 layers set to use the ARGB layer combination type.");
                        break;
                    default:
                        setValue(ref _layerCombination, value);
                        break;
                }
            }
        }


        /// <summary>
        /// A list of the names of all the organisms that make up the strain.
        /// </summary>
        public string Pedigree { get => _pedigree; set => setValue(ref _pedigree, value); }


        /// <summary>
        /// UTC date that the file was created.
        /// </summary>
        public DateTime DateCreatedUtc { get => _dateCreatedUtc; set => setValue(ref _dateCreatedUtc, value); }


        /// <summary>
        /// Local computer time that the file was created.
        /// </summary>
        public DateTime DateCreated { get => _dateCreated; set => setValue(ref _dateCreated, value); }


        /// <summary>
        /// UTC date that the file was last changed and saved.
        /// </summary>
        public DateTime DateLastModifiedUtc { get => _dateLastModifiedUtc; set => setValue(ref _dateLastModifiedUtc, value); }


        /// <summary>
        /// Local comuter time that the file was last changed and saved.
        /// </summary>
        public DateTime DateLastModified { get => _dateLastModified; set => setValue(ref _dateLastModified, value); }


        /// <summary>
        /// Unofficial comments about the file.
        /// </summary>
        public string Comments { get => _comments; set => setValue(ref _comments, value); }


        /// <summary>
        /// An object holding all the georeference info needed to accurately register and display the layer's data
        /// with respect to the greater world.
        /// </summary>
        public PctiGeoreferenceInfo GeoreferenceInfo { get => _georeferenceInfo; set => setValue(ref _georeferenceInfo, value); }


        /// <summary>
        /// Name value pairs that contain data specific to the type of file or application this a BRIROREN Image is being written by.
        /// </summary>
        public List<PctiExtendedData> CustomData { get => _customData; set => setValue(ref _customData, value); }


        /// <summary>
        /// Any arbitrary XML that the database or application may need to store that is not defined in these headers.
        /// This is the field that needs storage in the database - plus other values to arrive at a full URL.
        /// </summary>
        public string CustomXml { get => _customXml; set => setValue(ref _customXml, value); }

        /// <summary>
        /// The list of all the layers in this file.
        /// </summary>
        public List<PctiLayerInfo> DataLayers { get => _dataLayers; set => setValue(ref _dataLayers, value); }

        #region File metadata
        int _lengthInStringForm = -1;

        /// <summary>
        /// Length of the document in string form, or -1 when unknown.
        /// </summary>
        public int LengthInStringForm { get => _lengthInStringForm; set => setValue(ref _lengthInStringForm, value); }

        #endregion
    }
}
