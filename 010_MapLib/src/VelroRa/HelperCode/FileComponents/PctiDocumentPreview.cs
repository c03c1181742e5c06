using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace VelroRa.HelperCode.FileComponents {
    /// <summary>
    /// Holds the basic information for a PCTi document in much more efficient data types.
    /// </summary>
    public class PctiDocumentPreview {

        /// <summary>
        /// Create a new <see cref="PctiDocumentPreview"/>
        /// </summary>
        /// <param name="formatName">Name of the format. Will be persisted as a string with up to 32 chars supported.</param>
        /// <param name="formatVersion">The version of the PCTi format. Increments indicate the format has changed and is not backwards compatible.</param>
        /// <param name="grower">Name of the grower operating the field. Will be persisted as a string with up to 128 chars supported.</param>
        /// <param name="farm">Farm enclosing the field. Will be persisted as a string with up to 128 chars supported.</param>
        /// <param name="field">Field containing the logged zone. Will be persisted as a string with up to 128 chars supported.</param>
        /// <param name="listOfLayerPreviews">A list of the layers.</param>
        /// <param name="compressionMethod">What type of compression is employed in this file. Supported types are: None, GZipStream, DeflateStream, and bzip2(deprecated).</param>
        public PctiDocumentPreview(string formatName, int formatVersion, string grower, string farm, string field,
            List<PctiLayerPreview> listOfLayerPreviews, 
            PctiCompressionMethods compressionMethod = PctiCompressionMethods.GZipStream) {
            // section sizes: 32, 4, 128, 128, 128, 4, 4 = 428 
            // + layers      

            DataArray = new byte[32768];//atleast the length of the start of the document, assume we'll always have at least 2 layers.

            FormatName = formatName;
            FormatVersion = formatVersion;
            Grower = grower;
            Farm = farm;
            Field = field;
            NumberOfLayers = listOfLayerPreviews.Count;
            Layers = listOfLayerPreviews;
            CompressionMethod = compressionMethod;
        }

        /// <summary>
        /// Create a new instance of <see cref="PctiDocumentPreview"/> from <see cref="byte[]"/>.
        /// </summary>
        /// <param name="array">Representation of object in memory.</param>
        public PctiDocumentPreview(byte[] array) {
            DataArray = array;
        }

        /// <summary>
        /// Internal representation of data.
        /// </summary>
        public byte[] DataArray { get; set; }

        /// <summary>
        /// Name or title of the format. Editable up to 32 chars.
        /// </summary>
        public string FormatName {
            get {
                return PctiByteHelpers.GetString(DataArray, 0, 32);
            }
            set {
                DataArray = PctiByteHelpers.SetString(DataArray, 0, 32, value);
            }
        }

        /// <summary>
        /// Version of the format.
        /// </summary>
        public int FormatVersion {
            get {
                return PctiByteHelpers.GetInt32(DataArray, 32, 4);
            }
            set {
                DataArray = PctiByteHelpers.SetInt32(DataArray, 32, 4, value);
            }
        }

        /// <summary>
        /// Grower who controls the field.
        /// </summary>
        public string Grower {
            get {
                return PctiByteHelpers.GetString(DataArray, 36, 128);
            }
            set {
                DataArray = PctiByteHelpers.SetString(DataArray, 36, 128, value);
            }
        }

        /// <summary>
        /// Farm containing the field.
        /// </summary>
        public string Farm {
            get {
                return PctiByteHelpers.GetString(DataArray, 36 + 128, 128);
            }
            set {
                DataArray = PctiByteHelpers.SetString(DataArray, 36 + 128, 128, value);
            }
        }

        /// <summary>
        /// The field logged.
        /// </summary>
        public string Field {
            get {
                return PctiByteHelpers.GetString(DataArray, 36 + 128 + 128, 128);
            }
            set {
                DataArray = PctiByteHelpers.SetString(DataArray, 36 + 128 + 128, 128, value);
            }
        }

        /// <summary>
        /// Number of layers contained in the file
        /// </summary>
        public int NumberOfLayers {
            get {
                return PctiByteHelpers.GetInt32(DataArray, 36 + 128 + 128 + 128, 4);
            }
            set {
                DataArray = PctiByteHelpers.SetInt32(DataArray, 36 + 128 + 128 + 128, 4, value);
            }
        }

        /// <summary>
        /// Compression scheme used for all sections.
        /// </summary>
        public PctiCompressionMethods CompressionMethod {
            get {
                return (PctiCompressionMethods)PctiByteHelpers.GetInt32(DataArray, 36 + 128 + 128 + 128 + 4, 4);
            }
            set {
                DataArray = PctiByteHelpers.SetInt32(DataArray, 36 + 128 + 128 + 128 + 4, 4, (int)value);
            }
        }

        /// <summary>
        /// A list of the layers in this file.
        /// </summary>
        public List<PctiLayerPreview> Layers {
            get {
                List<PctiLayerPreview> layerPreviews = new List<PctiLayerPreview>();

                int pos = 36 + 128 + 128 + 128 + 4 + 4;
                // read each section for sizes

                for (int i = 0; i < NumberOfLayers; i++) {
                    int dataIndexCountOffset = 264;
                    int dataIndexEntriesCountOffset = 268;
                    int fixedLayerInfoLength = (128 * 2) + (4 * 4);

                    if (DataArray.Length - pos < fixedLayerInfoLength)
                        throw new InvalidDataException("The layer section extends beyond the end of the document data.");

                    int numberOfDataIndexItems = PctiByteHelpers.GetInt32(DataArray, pos + dataIndexCountOffset, 4);
                    int numberOfDataIndexEntries = PctiByteHelpers.GetInt32(DataArray, pos + dataIndexEntriesCountOffset, 4);

                    if (numberOfDataIndexItems < 0 || numberOfDataIndexEntries < 0)
                        throw new InvalidDataException("The layer section holds a negative count.");

                    //layerInfo length = 128 + 128 + 4 + 4 + 4 + 4 + 128 per index name + 128 per tag
                    long totalLayerInfoLength = fixedLayerInfoLength + (numberOfDataIndexItems * 128L) + (numberOfDataIndexEntries * 128L);

                    if (totalLayerInfoLength > DataArray.Length - pos)
                        throw new InvalidDataException("The layer section extends beyond the end of the document data.");

                    int layerInfoLength = (int)totalLayerInfoLength;


                    byte[] layerBytes = new byte[layerInfoLength];
                    Buffer.BlockCopy(DataArray, pos, layerBytes, 0, layerInfoLength);
                    layerPreviews.Add(new PctiLayerPreview(layerBytes));

                    pos += layerInfoLength;//each row is full
                }
                return layerPreviews;
            }
            set {
                int layerPos = 36 + 128 + 128 + 128 + 4 + 4;

                foreach (var l in value) {
                    Buffer.BlockCopy(l.DataArray, 0, DataArray, layerPos, l.DataArray.Length);
                    layerPos += l.DataArray.Length;
                }
            }
        }
    }

    /// <summary>
    /// Holds the preview data of <see cref="PctiLayerInfo"/>.
    /// </summary>
    public class PctiLayerPreview {
        private readonly int _numberOfIndexes;
        private readonly int _numberOfTags;

        /// <summary>
        /// Create a new <see cref="PctiLayerPreview"/>
        /// </summary>
        /// <param name="layerName">Name of layer.</param>
        /// <param name="season">Season this layer was logged in.</param>
        /// <param name="layerTags">Tags used to categorize this layer.</param>
        /// <param name="dataDerivativeType">What surfacing, if any, has been preformed on this data.</param>
        /// <param name="indexType">What type of discrete data is held by the index.</param>
        /// <param name="indexNames">Field names that go along with the discrete data index values.</param>
        public PctiLayerPreview(string layerName, string season, List<string> layerTags,
            DataDerivativeTypes dataDerivativeType, IndexTypes indexType, List<string> indexNames) {

            _numberOfIndexes = indexNames != null ? indexNames.Count : 0;
            _numberOfTags = layerTags != null ? layerTags.Count : 0;

            int length = 128 * 2 + 4 * 4 + _numberOfIndexes * 128 + _numberOfTags * 128;
            DataArray = new byte[length];
            LayerName = layerName;
            Season = season;
            DataDerivativeType = dataDerivativeType;
            IndexType = indexType;
            IndexCount = _numberOfIndexes;
            LayerTagsCount = layerTags == null ? 0 : layerTags.Count;

            IndexNames = indexNames;
            LayerTags = layerTags;
        }

        /// <summary>
        /// Create a new instance of <see cref="PctiLayerPreview"/>.
        /// </summary>
        /// <param name="array">Representation of object as <see cref="byte[]"/>.</param>
        public PctiLayerPreview(byte[] array) {
            DataArray = array;
        }

        /// <summary>
        /// Internal representation of data.
        /// </summary>
        public byte[] DataArray { get; set; }

        /// <summary>
        /// Name or title of the layer.
        /// </summary>
        public string LayerName {
            get {
                return PctiByteHelpers.GetString(DataArray, 0, 128);
            }
            set {
                DataArray = PctiByteHelpers.SetString(DataArray, 0, 128, value);
            }
        }

        /// <summary>
        /// Time of year the data was collected (time of year).
        /// </summary>
        public string Season {
            get {
                return PctiByteHelpers.GetString(DataArray, 128, 128);
            }
            set {
                DataArray = PctiByteHelpers.SetString(DataArray, 128, 128, value);
            }
        }

        /// <summary>
        /// What surfacing, if any, has been preformed on this data.
        /// </summary>
        public DataDerivativeTypes DataDerivativeType {
            get {
                return (DataDerivativeTypes)PctiByteHelpers.GetInt32(DataArray, 128 + 128, 4);
            }
            set {
                DataArray = PctiByteHelpers.SetInt32(DataArray, 128 + 128, 4, (int)value);
            }

        }

        /// <summary>
        /// What type of discrete data is held by this index.
        /// </summary>
        public IndexTypes IndexType {
            get {
                return (IndexTypes)PctiByteHelpers.GetInt32(DataArray, 128 + 128 + 4, 4);
            }
            set {
                DataArray = PctiByteHelpers.SetInt32(DataArray, 128 + 128 + 4, 4, (int)value);
            }
        }

        /// <summary>
        /// Number of index values.
        /// </summary>
        public int IndexCount {
            get {
                return PctiByteHelpers.GetInt32(DataArray, 128 + 128 + 4 + 4, 4);
            }
            set {
                DataArray = PctiByteHelpers.SetInt32(DataArray, 128 + 128 + 4 + 4, 4, value);
            }
        }

        /// <summary>
        /// Number of index tags.
        /// </summary>
        public int LayerTagsCount {
            get {
                return PctiByteHelpers.GetInt32(DataArray, 128 + 128 + 4 + 4 + 4, 4);
            }
            set {
                DataArray = PctiByteHelpers.SetInt32(DataArray, 128 + 128 + 4 + 4 + 4, 4, value);
            }
        }

        /// <summary>
        /// Gets or sets the field names that go along with each of the discrete data index values.
        /// </summary>
        public List<string> IndexNames {
            get {
                int pos = 128 + 128 + 4 + 4 + 4 + 4;
                int count = checkedCount(IndexCount, pos);
                List<string> list = new List<string>(count);

                for (int i = 0; i < count; i++) {
                    list.Add(PctiByteHelpers.GetString(DataArray, pos, 128));
                    pos += 128;
                }
                return list;
            }
            set {
                int pos = 128 + 128 + 4 + 4 + 4 + 4;

                if (value != null) {
                    foreach (var l in value) {
                        DataArray = PctiByteHelpers.SetString(DataArray, pos, 128, l);
                        pos += 128;
                    }
                }
            }
        }

        /// <summary>
        /// Tags that describe a layer's intention.
        /// </summary>
        public List<string> LayerTags {
            get {
                int indexCount = checkedCount(IndexCount, 128 + 128 + 4 + 4 + 4 + 4);
                int pos = 128 + 128 + 4 + 4 + 4 + 4 + indexCount * 128;
                int count = checkedCount(LayerTagsCount, pos);
                List<string> list = new List<string>(count);

                for (int i = 0; i < count; i++) {
                    list.Add(PctiByteHelpers.GetString(DataArray, pos, 128));
                    pos += 128;
                }
                return list;
            }
            set {
                int pos = 128 + 128 + 4 + 4 + 4 + 4 + IndexCount * 128;

                if (value != null) {
                    foreach (var l in value) {
                        DataArray = PctiByteHelpers.SetString(DataArray, pos, 128, l);
                        pos += 128;
                    }
                }
            }
        }

        private int checkedCount(int count, int pos) {
            if (count < 0 || count * 128L > DataArray.Length - (long)pos)
                throw new InvalidDataException("The layer data is shorter than its entry count requires.");
            return count;
        }
    }
}
