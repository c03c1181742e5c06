using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using CommonLib;
using CommonLib.HelperCode;
using MapLib;
using VelroRa.HelperCode.FileComponents;


namespace VelroRa.HelperCode
{
    public class PctiWrite
    {
        /// <summary>
        /// Creates description of .pcti document used in a .pcti file. This contains an inventory of the data layer/s and layer information stored in the .pcti file.
        /// </summary>
        /// <param name="grower">Name of the grower.</param>
        /// <param name="farm">Name of the farm.</param>
        /// <param name="field">Name of the field.</param>
        /// <param name="comments">File comments. Including basic information about the file being created.</param>
        /// <param name="pedigree">A pipe '|' delimited string containing pedigree information.</param>
        /// <param name="layerCombination">See LayerCombinations enum.</param>
        /// <param name="georeferenceInfo">Optional argument. Required for maps of vineyards.</param>
        /// <param name="layerInfos">A list of all of the layers being stored in the file.</param>
        /// <param name="compressionMethod">See PctiCompressionMethods enum.</param>
        /// <returns>Returns PctiDocumentInfo object.</returns>
        public PctiDocumentInfo CreatePctiDocumentInfo(string grower, string farm, string field, string comments, string pedigree,
            LayerCombinations layerCombination, PctiGeoreferenceInfo georeferenceInfo,
            List<PctiLayerInfo> layerInfos, PctiCompressionMethods compressionMethod)
        {
            var pctiDocumentInfo = new PctiDocumentInfo
            {
                Grower = grower,
                Farm = farm,
                Field = field,
                Comments = comments,
                Pedigree = pedigree,
                LayerCombination = layerCombination,
                GeoreferenceInfo = georeferenceInfo,
                DataLayers = layerInfos,
                CompressionMethod = compressionMethod
            };

            return pctiDocumentInfo;
        }

        public static byte[] CreatePctiByteArray(byte[] bytePreviewSection, byte[] byteDocumentSection, byte[] byteDataSection, PctiCompressionMethods compressionMethod = PctiCompressionMethods.GZipStream)
        {
            byte[] byteFull;
            if (compressionMethod == PctiCompressionMethods.NoCompression)
            {
                byteFull = new byte[bytePreviewSection.Length + byteDocumentSection.Length + byteDataSection.Length];
                Buffer.BlockCopy(bytePreviewSection, 0, byteFull, 0, bytePreviewSection.Length);
                Buffer.BlockCopy(byteDocumentSection, 0, byteFull, bytePreviewSection.Length, byteDocumentSection.Length);
                Buffer.BlockCopy(byteDataSection, 0, byteFull, bytePreviewSection.Length + byteDocumentSection.Length, byteDataSection.Length);
            }
            else
            {
                var byteCompressedSection = new byte[byteDocumentSection.Length + byteDataSection.Length];

                Buffer.BlockCopy(byteDocumentSection, 0, byteCompressedSection, 0, byteDocumentSection.Length);
                Buffer.BlockCopy(byteDataSection, 0, byteCompressedSection, byteDocumentSection.Length, byteDataSection.Length);
                byteCompressedSection = PctiCompressionHelpers.CompressByteArray(byteCompressedSection, compressionMethod);

                byteFull = new byte[bytePreviewSection.Length + byteCompressedSection.Length];
                Buffer.BlockCopy(bytePreviewSection, 0, byteFull, 0, bytePreviewSection.Length);
                Buffer.BlockCopy(byteCompressedSection, 0, byteFull, bytePreviewSection.Length, byteCompressedSection.Length);
            }

            return CryptoHelpers.AppendHash(byteFull);
        }

        /// <summary>
        /// Create an .pcti file from a raster store and metadata. Generated file name is set to "filename". The .pcti file only contains a single layer.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="filename">Filename of map to be exported.</param>
        /// <param name="grower">Name of the grower.</param>
        /// <param name="farm">Name of the farm.</param>
        /// <param name="field">Name of the field.</param>
        /// <param name="fileComments">File comments. Including basic information about the file being created.</param>
        /// <param name="pedigree">A pipe '|' delimited string containing pedigree information.</param>
        /// <param name="fileCustomData">A list of metadata that will be stored as XML elements in the CustomXml section of the PCTI file.</param>
        /// <param name="fileCustomXml">An XML document stored as a string in the File level CustomXml part of the PCTI file format.</param>
        /// <param name="layerName">Display name of the layer to be shown in the map viewer.</param>
        /// <param name="season">Season associated with the workorder the iRow file was captured in.</param>
        /// <param name="layerTags">Used to help locate layers in the layer manager. For example: Yield</param>
        /// <param name="dataUnit">Measurement unit of the layer being exported.</param>
        /// <param name="dataDerivatives">See DataDerivativeTypes enum for more details.</param>
        /// <param name="rasterStore">RasterStore of the layer to be exported.</param>
        /// <param name="compressionMethod">See PctiCompressionMethods enum.</param>
        public static void CreateSingle<T>(string filename, string grower, string farm, string field, string fileComments, string pedigree, List<PctiExtendedData> fileCustomData, string fileCustomXml, string layerName, string season, List<string> layerTags, string dataUnit,
            DataDerivativeTypes dataDerivatives, T rasterStore, PctiCompressionMethods compressionMethod) where T : RasterStore, new()
        {
            var pctiSeason = PctiGetSeason(season);
            var pctiDataTypeInfo = GetPctiLayerInfoFromRasterStore(rasterStore, layerName, layerTags, dataUnit, dataDerivatives, pctiSeason, null, "", 0);
            Create(filename, grower, farm, field, fileComments, pedigree, fileCustomData, fileCustomXml, new List<PctiLayerInfo> { pctiDataTypeInfo }, new List<T> { rasterStore }, compressionMethod);
        }

        /// <summary>
        /// Creates an .pcti file from a raster store and metadata. The DirectoryInfo is used to infer where the file will be saved and using what file name. Returns the filename without a file extension.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="directoryInfo">Directory DirectoryInfo where the file will be saved.</param>
        /// <param name="grower">Name of the grower.</param>
        /// <param name="farm">Name of the farm.</param>
        /// <param name="field">Name of the field.</param>
        /// <param name="fileComments">File comments. Including basic information about the file being created.</param>
        /// <param name="pedigree">A pipe '|' delimited string containing pedigree information.</param>
        /// <param name="fileCustomData">A list of metadata that will be stored as XML elements in the CustomXml section of the PCTI file.</param>
        /// <param name="fileCustomXml">An XML document stored as a string in the File level CustomXml part of the PCTI file format.</param>
        /// <param name="layerInfos">A list of all of the layers being stored in the file.</param>
        /// <param name="rasterStores">A RasterStore list that contains all of the rasters the file will store. These should all have the exact same geography.</param>
        /// <param name="compressionMethod">See PctiCompressionMethods enum.</param>
        /// <returns>Returns file name of .pcti file created. Note: does not include extension.</returns>
        public static string Create<T>(DirectoryInfo directoryInfo, string grower, string farm, string field, string fileComments, string pedigree, List<PctiExtendedData> fileCustomData, string fileCustomXml,
            List<PctiLayerInfo> layerInfos,
            List<T> rasterStores, PctiCompressionMethods compressionMethod) where T : RasterStore, new()
        {
            var pctiDocumentInfo = CreateBasicPctiDocumentInfo(grower, farm, field, fileComments, pedigree, fileCustomData, fileCustomXml,
                layerInfos, rasterStores, compressionMethod);

            var filename = GuessFilenameFromPctiDocumentInfo(pctiDocumentInfo);

            Create(Path.Combine(directoryInfo.FullName, filename + ".pcti"), pctiDocumentInfo, layerInfos, rasterStores);

            return filename;
        }

        /// <summary>
        /// Creates an .pcti file from a raster store and metadata. The filename is used to infer which directory to save it to along with setting the filename for the PCTI file.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="filename">Filename the file is to be exported to.</param>
        /// <param name="grower">Name of the grower.</param>
        /// <param name="farm">Name of the farm.</param>
        /// <param name="field">Name of the field.</param>
        /// <param name="fileComments">File comments. Including basic information about the file being created.</param>
        /// <param name="pedigree">A pipe '|' delimited string containing pedigree information.</param>
        /// <param name="fileCustomData">A list of metadata that will be stored as XML elements in the CustomXml section of the PCTI file.</param>
        /// <param name="fileCustomXml">An XML document stored as a string in the File level CustomXml part of the PCTI file format.</param>
        /// <param name="layerInfos">A list of all of the layers being stored in the file.</param>
        /// <param name="rasterStores">A RasterStore list that contains all of the rasters the file will store. These should all have the exact same geography.</param>
        /// <param name="compressionMethod">See PctiCompressionMethods enum.</param>
        public static void Create<T>(string filename, string grower, string farm, string field, string fileComments, string pedigree, List<PctiExtendedData> fileCustomData, string fileCustomXml,
            List<PctiLayerInfo> layerInfos,
            List<T> rasterStores, PctiCompressionMethods compressionMethod) where T : RasterStore, new()
        {
            var pctiDocumentInfo = CreateBasicPctiDocumentInfo(grower, farm, field, fileComments, pedigree, fileCustomData, fileCustomXml,
                layerInfos, rasterStores, compressionMethod);

            Create(filename, pctiDocumentInfo, layerInfos, rasterStores);
        }

        /// <summary>
        /// Creates an .pcti file from a raster store and metadata. The filename is used to infer which directory to save it to along with setting the filename for the PCTI file. This overload takes no compression method, because the PctiDocumentInfo object already contains the compression method information.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="filename">Filename the file is to be exported to.</param>
        /// <param name="pctiDocumentInfo">The .pcti document section information, for example as created by CreateBasicPctiDocumentInfo().</param>
        /// <param name="layerInfos">A list of all of the layers being stored in the file.</param>
        /// <param name="rasterStores">A RasterStore list that contains all of the rasters the file will store. These should all have the exact same geography.</param>
        public static void Create<T>(string filename, PctiDocumentInfo pctiDocumentInfo, List<PctiLayerInfo> layerInfos,
            List<T> rasterStores) where T : RasterStore, new()
        {
            var fileType = Path.GetExtension(filename);
            var fileFormat = "BRIROREN Image";
            if (fileType.ToUpperInvariant() == ".TCI")
            {
                fileFormat = "BRIROREN LorvaLio Image";
            }
            else if (fileType.ToUpperInvariant() == ".VRPI")
            {
                fileFormat = "BRIROREN VRP Image";
            }
            else if (fileType.ToUpperInvariant() == ".VrpSectorProject".ToUpperInvariant())
            {
                fileFormat = "BRIROREN VRP Sector Proj";
            }
            else if (fileType.ToUpperInvariant() == ".VrpZoneProject".ToUpperInvariant())
            {
                fileFormat = "BRIROREN VRP Zone Proj";
            }

            var byteArrayDocumentSection = XMLHelper.Serialize(pctiDocumentInfo);
            var byteArrayPreviewSection = PctiRead.GetPctiDocumentPreviewSection(pctiDocumentInfo, fileFormat, 0);

            var byteArrayDocumentSectionFull = new byte[byteArrayDocumentSection.Length];
            byteArrayDocumentSectionFull = PctiByteHelpers.SetString(byteArrayDocumentSectionFull, 0, byteArrayDocumentSection.Length, byteArrayDocumentSection);

            var firstRasterStore = rasterStores.FirstOrDefault();
            foreach (var rasterStore in rasterStores.Skip(1))
            {
                if (!doRastersHaveSameLayout(firstRasterStore, rasterStore))
                {
                    throw new InvalidProgramException("Programmer error: Unable to export TCI file because elevation grids are different sizes.");
                }
            }

            var byteArrayDataSection = GetPctiDataSectionFromRasterStores(rasterStores, out var errorMessage);
            if (byteArrayDataSection == null)
            {
                throw new InvalidOperationException(errorMessage);
            }
            var byteArrayFull = CreatePctiByteArray(byteArrayPreviewSection, byteArrayDocumentSectionFull, byteArrayDataSection, pctiDocumentInfo.CompressionMethod);

            FileHelpers.WriteByteArrayToDisk(byteArrayFull, filename);
        }

        private static bool doRastersHaveSameLayout<T>(T raster1, T raster2) where T : RasterStore
        {
            if ((raster1.CellWidth == raster2.CellWidth) && (raster1.CellHeight == raster2.CellHeight) && (raster1.RowCount == raster2.RowCount) && (raster1.ColumnCount == raster2.ColumnCount) && Math.Abs(raster1.Envelope.X - raster2.Envelope.X) < 1e-11 && Math.Abs(raster1.Envelope.Y - raster2.Envelope.Y) < 1e-11 && Math.Abs(raster1.Envelope.Width - raster2.Envelope.Width) < 1e-11 && Math.Abs(raster1.Envelope.Height - raster2.Envelope.Height) < 1e-11)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Used to create a PctiDocumentInfo, to be used in a .pcti file. This method relies on raster stores to automatically generate default values for PCTI metadata file. For greater control over metadata, please use CreatePctiDocumentInfo().
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="grower">Name of the grower.</param>
        /// <param name="farm">Name of the farm.</param>
        /// <param name="field">Name of the field.</param>
        /// <param name="fileComments">File comments. Including basic information about the file being created.</param>
        /// <param name="pedigree">A pipe '|' delimited string containing pedigree information.</param>
        /// <param name="fileCustomData">A list of metadata that will be stored as XML elements in the CustomXml section of the PCTI file.</param>
        /// <param name="fileCustomXml">An XML document stored as a string in the File level CustomXml part of the PCTI file format.</param>
        /// <param name="layerInfos">A list of all of the layers being stored in the file.</param>
        /// <param name="rasterStores">A RasterStore list that contains all of the rasters the file will store. These should all have the exact same geography.</param>
        /// <param name="compressionMethod">See PctiCompressionMethods enum.</param>
        /// <param name="fileFormat">Name of the file format stored in the document section.</param>
        /// <param name="version">Version of the file format stored in the document section.</param>
        public static PctiDocumentInfo CreateBasicPctiDocumentInfo<T>(string grower, string farm, string field, string fileComments, string pedigree, List<PctiExtendedData> fileCustomData, string fileCustomXml, List<PctiLayerInfo> layerInfos,
            List<T> rasterStores, PctiCompressionMethods compressionMethod, string fileFormat = "BRIROREN Image", int version = 1) where T : RasterStore, new()
        {
            var pctiDocumentInfo = new PctiDocumentInfo
            {
                FormatName = fileFormat,
                FormatVersion = version,
                LayerCombination = LayerCombinations.None,
                Grower = grower,
                Farm = farm,
                Field = field,
                CompressionMethod = compressionMethod,
                Comments = fileComments,
                Pedigree = pedigree,
                CustomData = fileCustomData,
                CustomXml = fileCustomXml,
                DataLayers = layerInfos
            };

            if (rasterStores != null && rasterStores.Count > 0)
            {
                pctiDocumentInfo.GeoreferenceInfo = new PctiGeoreferenceInfo
                {
                    NumberOfColumns = rasterStores[0].ColumnCount,
                    NumberOfRows = rasterStores[0].RowCount,
                    Origin = new Point(rasterStores[0].Envelope.X, rasterStores[0].Envelope.Y),
                    PixelSize = rasterStores[0].CellWidth,
                    SRID = CoordsConvert.GetWGS84UtmSRID(rasterStores[0].UTMZone, rasterStores[0].UTMNS),
                    WKTProj = string.Empty
                };
            }

            return pctiDocumentInfo;
        }

        /// <summary>
        /// Creates the layer information for a raster store, including its color tables and data section offsets.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStore">Raster layer selected for export.</param>
        /// <param name="layerName">Display name of the layer to be shown in the map viewer.</param>
        /// <param name="layerTags">Tags used to help locate the layer in the layer manager.</param>
        /// <param name="dataUnit">Measurement unit of the layer being exported.</param>
        /// <param name="dataDerivatives">See DataDerivativeTypes enum for more details.</param>
        /// <param name="pctiSeason">Season the layer belongs to.</param>
        /// <param name="customData">A list of metadata that will be stored as XML elements in the CustomXml section of the PCTI file.</param>
        /// <param name="customXml">An XML document stored as a string in the layer CustomXml part of the PCTI file format.</param>
        /// <param name="dataDisplayPrecision">Display precision stored with the layer.</param>
        public static PctiLayerInfo GetPctiLayerInfoFromRasterStore<T>(T rasterStore, string layerName, List<string> layerTags, string dataUnit,
            DataDerivativeTypes dataDerivatives, PctiSeason pctiSeason, List<PctiExtendedData> customData, string customXml, int dataDisplayPrecision = 0) where T : RasterStore, new()
        {
            var pctiDataTypeInfo = new PctiLayerInfo(ConvertRasterDataTypeToPctiDataType(rasterStore.RasterDataType))
            {
                LayerName = layerName,
                LayerTags = layerTags,
                Season = pctiSeason
            };
            pctiDataTypeInfo.DataUnit = dataUnit ?? string.Empty;
            pctiDataTypeInfo.DataDerivativeType = dataDerivatives;
            pctiDataTypeInfo.Comments = rasterStore.Comments;
            pctiDataTypeInfo.CustomData = customData;
            pctiDataTypeInfo.CustomXml = customXml;
            pctiDataTypeInfo.DataDisplayPrecision = dataDisplayPrecision;
            pctiDataTypeInfo.ColorTable = CreatePctiColorTablesFromRasterStore(rasterStore);
            pctiDataTypeInfo.DataIndex = new PctiDataIndex
            {
                IndexType = IndexTypes.None
            };

            pctiDataTypeInfo.BitmaskStartByteOffset = 0;

            var columnCount = rasterStore.ColumnCount;
            var rowCount = rasterStore.RowCount;
            var arraySize = columnCount * rowCount;
            pctiDataTypeInfo.DataStartByteOffset = pctiDataTypeInfo.BitmaskStartByteOffset + 4 * PctiRead.GetArrayLength(arraySize, 32);

            return pctiDataTypeInfo;
        }


        /// <summary>
        /// Used to get all of the data section of the PCTI file when the PCTI being created is a multilayer file
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStores">List of RasterStores that describe the layers to be combined to create one PCTI file.</param>
        /// <param name="errorMessage">Contains error message if there is one. Set to string.Empty otherwise.</param>
        public static byte[] GetPctiDataSectionFromRasterStores<T>(List<T> rasterStores, out string errorMessage) where T : RasterStore, new()
        {
            var pctiDataSection = new byte[0];
            errorMessage = string.Empty;
            if (rasterStores != null)
            {
                foreach (var rasterStore in rasterStores)
                {
                    var pctiDataSectionLayer = GetPctiDataSectionFromRasterStore(rasterStore, out errorMessage);
                    if (pctiDataSectionLayer == null)
                    {
                        return null;
                    }

                    var newSection = new byte[pctiDataSection.Length + pctiDataSectionLayer.Length];
                    Buffer.BlockCopy(pctiDataSection, 0, newSection, 0, pctiDataSection.Length);
                    Buffer.BlockCopy(pctiDataSectionLayer, 0, newSection, pctiDataSection.Length,
                        pctiDataSectionLayer.Length);
                    pctiDataSection = newSection;
                    newSection = null;
                }
            }

            return pctiDataSection;
        }


        /// <summary>
        /// Used to get the data section of the PCTI file. Contains the bitmask, and actual data.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStore">RasterStore representing the layer that is to be exported to an pcti file.</param>
        /// <param name="errorMessage">Contains error message if there is one. Set to string.Empty otherwise.</param>
        /// <returns>Returns byte array of data (i.e: the data array with the bitmask appended to the front.</returns>
        public static byte[] GetPctiDataSectionFromRasterStore<T>(T rasterStore, out string errorMessage) where T : RasterStore, new()
        {
            byte[] byteArrayDataSection = null;
            errorMessage = string.Empty;
            try
            {
                // first determine the number of bytes needed to store all of the data
                // after the PCTI document section
                var columnCount = rasterStore.ColumnCount;
                var rowCount = rasterStore.RowCount;
                var arraySize = columnCount * rowCount;
                var byteArrayBitmaskSize = sizeof(int) * PctiRead.GetArrayLength(arraySize, 32);
                var bitmaskArray = GetBitmaskFromRasterStore(rasterStore);

                var byteArrayLayerData = GetLayerDataFromRasterStore(rasterStore, ConvertRasterDataTypeToPctiDataType(rasterStore.RasterDataType));

                byteArrayDataSection = new byte[byteArrayBitmaskSize + byteArrayLayerData.Length];
                Buffer.BlockCopy(bitmaskArray.GetInternalByteArray(), 0, byteArrayDataSection, 0, byteArrayBitmaskSize);
                Buffer.BlockCopy(byteArrayLayerData, 0, byteArrayDataSection, byteArrayBitmaskSize,
                    byteArrayLayerData.Length);
            }
            catch (Exception exception)
            {
                Telemetry.TrackException(exception);
                errorMessage = exception.Message;
            }

            return byteArrayDataSection;
        }

        /// <summary>
        /// Converts raster stores to a similar, more compact, data type representation. Does not alter any values. Used because some raster stores have very large data type representations, but only contain values smaller data type representation can use adequately represent.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStore">RasterStore representing layer to be exported to the PCTI file.</param>
        public static RasterDataTypes DownConvertDataType<T>(T rasterStore) where T : RasterStore, new()
        {
            //NOTE: This is a somewhat bodgy conversion stage. The more appropriate fix would be to fix the
            //upstream code, which has a bug in the DBF display (you can download a grid with boundary of
            //values that are above or below 255, and can upload the scalt file, but it unreliably shows
            //these values on screen).
            var oldCellType = rasterStore.RasterDataType;
            if (rasterStore.RasterDataType == RasterDataTypes.Double)
            {
                var nullValue = rasterStore.NullValue;
                var rowCount = rasterStore.RowCount;
                var columnCount = rasterStore.ColumnCount;

                var grid = rasterStore.GetGrid();

                // Determine percent error
                var sumError = 0.0;
                var cellCount = 0;
                for (var j = 0; j < columnCount; j++)
                {
                    for (var i = 0; i < rowCount; i++)
                    {
                        if (grid[j, i] != nullValue)
                        {
                            sumError += Math.Abs(grid[j, i] - (float)grid[j, i]);
                            cellCount++;
                        }
                    }
                }

                var avgError = sumError / cellCount;
                var percErr = 100 * avgError / rasterStore.ZStatistics.Range;
                Console.WriteLine("Avg error = " + avgError);
                Console.WriteLine("% error = " + percErr);
                if (percErr < 0.01)
                {
                    /* The conversion error is negligible, so the grid is converted to a Float. */
                    oldCellType = RasterDataTypes.Single;
                    rasterStore.RasterDataType = RasterDataTypes.Single;
                    var newNullValue = rasterStore.NullValue; // Needed because '_double_' nulls are 'lost' in conversion
                    for (var j = 0; j < columnCount; j++)
                    {
                        for (var i = 0; i < rowCount; i++)
                        {
                            if (grid[j, i] == nullValue)
                            {
                                grid[j, i] = newNullValue;
                            }
                            else
                            {
                                grid[j, i] = (float)grid[j, i];
                            }
                        }
                    }

                    rasterStore.SetGrid(grid);
                }
            }

            return oldCellType;
        }

        /// <summary>
        /// Used to convert season as a string to a PctiSeason object. If season param is blank space or empty string, it will be set to "All Seasons". If the season param is a year (i.e: 1980), a new PctiSeason object is created with Name property the value of the param, Start data is January 1, and End Date is December 31.
        /// </summary>
        /// <param name="season">Season name, for example a year.</param>
        public static PctiSeason PctiGetSeason(string season)
        {
            season = season.Trim();
            if (string.IsNullOrEmpty(season))
            {
                season = "All Seasons";
            }
            PctiSeason pctiSeason = new PctiSeason
            {
                Name = season
            };

            if (season.StartsWith("Year", StringComparison.OrdinalIgnoreCase) & season.Length > 4)
            {
                if (int.TryParse(season.Trim().Substring(4), out var yearInt))
                {
                    season = yearInt.ToString();
                }
            }

            if (int.TryParse(season, out var year))
            {
                pctiSeason = new PctiSeason
                {
                    Name = year.ToString(),
                    StartDate = new DateTime(year, 1, 1),
                    EndDate = new DateTime(year, 12, 31, 23, 59, 59)
                };
            }

            return pctiSeason;
        }

        public static bool LayerHasFewerThanXUniqueValues<T>(T rasterStore, int number) where T : RasterStore, new()
        {
            return GridHelpers.GetDistinctNonNullGridValuesHashSetCountLimited(rasterStore.GetGrid(), rasterStore.NullValue, number).Count < number;
        }

        /// <summary>
        /// Creates a PctiDataIndex object and metadata to be used when layers with very few unique values. The resulting index (list of unique to some integer), is often used when a layer has a string representation of some value. For example: instead of storing "Calmar" with a value of "6", this index is used to store the corresponding ID of 6 in the TCI file.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStore"></param>
        /// <param name="layerName">The name of the layer represented by the raster store.</param>
        public static PctiDataIndex CreatePctiDataIndex<T>(T rasterStore, string layerName) where T : RasterStore, new()
        {
            PctiDataIndex pctiDataIndex = new PctiDataIndex
            {
                IndexType = IndexTypes.Single, IndexNames = new List<string> { layerName }
            };

            if (rasterStore.DataIndex.Count > 0)
            {
                pctiDataIndex.IndexDataType = new List<PctiDataTypes> { PctiDataTypes.String };
                var index = new List<PctiDataIndexEntry>(rasterStore.DataIndex.Count);

                foreach (var data in rasterStore.DataIndex)
                {
                    index.Add(new PctiDataIndexEntry
                    {
                        Key = (int)data.Value,
                        Value = new List<string> { data.Key }
                    });
                }
                pctiDataIndex.Index = index;
                rasterStore = ConvertRasterStoreToByteRepresentation(rasterStore);
            }
            else
            {
                pctiDataIndex.IndexDataType = new List<PctiDataTypes> { ConvertRasterDataTypeToPctiDataType(rasterStore.RasterDataType) };
                var uniqueValuesDictionary = GetPctiDataIndex(rasterStore);
                pctiDataIndex.Index = GetPctiDataIndexEntries(uniqueValuesDictionary);
                rasterStore = ApplyIndexValuesToRasterStore(rasterStore, uniqueValuesDictionary);
            }
            return pctiDataIndex;
        }

        /// <summary>
        /// Used by CreatePctiDataIndex() to create a list of PctiDataIndexEntry from a dictionary that contains all of the distinct values found within a grid, each mapped to some unique integer value.
        /// </summary>
        /// <param name="pctiDataIndex">Contains distinct values in a grid, each mapped to some unique number. The point of the mapping is not to waste space by storing multiple copies of strings that represent some numeric values. For example a layer with names for soil types will only store a copy of the soil type once and then set all grid cells in that layer to link to that value.</param>
        public static List<PctiDataIndexEntry> GetPctiDataIndexEntries(Dictionary<double, int> pctiDataIndex)
        {
            var keysList = new List<double>(pctiDataIndex.Keys);
            keysList.Sort();

            var ret = new List<PctiDataIndexEntry>(keysList.Count);

            foreach (var key in keysList)
            {
                ret.Add(new PctiDataIndexEntry { Key = pctiDataIndex[key], Value = new List<string>(1) { key.ToString() } });
            }

            return ret;
        }

        /// <summary>
        /// Used by CreatePctiDataIndex()
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStore">Input RasterStore</param>
        public static Dictionary<double, int> GetPctiDataIndex<T>(T rasterStore) where T : RasterStore, new()
        {
            var distinctValues = GridHelpers.GetDistinctNonNullGridValuesHashSet(rasterStore.GetGrid(), rasterStore.NullValue);
            var listOfDistinctValues = new List<double>(distinctValues);
            listOfDistinctValues.Sort();

            var dictionaryOfUniqueValueIndex = new Dictionary<double, int>(distinctValues.Count);
            var index = 0;
            foreach (var value in listOfDistinctValues)
            {
                dictionaryOfUniqueValueIndex.Add(value, index);
                index++;
            }

            return dictionaryOfUniqueValueIndex;
        }

        /// <summary>
        /// Used by CreatePctiDataIndex()
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStore">Input RasterStore</param>
        /// <param name="dictionaryOfUniqueValueIndex">Maps old cell values to new summary value index representation.</param>
        public static T ApplyIndexValuesToRasterStore<T>(T rasterStore, Dictionary<double, int> dictionaryOfUniqueValueIndex)
            where T : RasterStore, new()
        {
            var grid = rasterStore.GetGrid();
            var nullValue = rasterStore.NullValue;
            var columnCount = rasterStore.ColumnCount;
            var rowCount = rasterStore.RowCount;

            double newNullValue = 255;

            for (var j = 0; j < columnCount; j++)
            {
                for (var i = 0; i < rowCount; i++)
                {
                    if (grid[j, i] == nullValue)
                    {
                        grid[j, i] = newNullValue;
                    }
                    else
                    {
                        grid[j, i] = dictionaryOfUniqueValueIndex[grid[j, i]];
                    }
                }
            }

            rasterStore.RasterDataType = RasterDataTypes.Byte;
            rasterStore.SetGrid(grid);
            return rasterStore;
        }

        /// <summary>
        /// Used by CreatePctiDataIndex(). Converts raster store to RasterDataTypes.Byte in cases where the raster store has a data index.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStore">Input RasterStore</param>
        public static T ConvertRasterStoreToByteRepresentation<T>(T rasterStore) where T : RasterStore, new()
        {
            var grid = rasterStore.GetGrid();
            var nullValue = rasterStore.NullValue;
            var columnCount = rasterStore.ColumnCount;
            var rowCount = rasterStore.RowCount;

            double newNullValue = 255;

            for (var j = 0; j < columnCount; j++)
            {
                for (var i = 0; i < rowCount; i++)
                {
                    if (grid[j, i] == nullValue)
                    {
                        grid[j, i] = newNullValue;
                    }
                    else
                    {
                        grid[j, i] = Convert.ToByte(Math.Round(grid[j, i], 0, MidpointRounding.AwayFromZero));
                    }
                }
            }

            rasterStore.RasterDataType = RasterDataTypes.Byte;
            rasterStore.SetGrid(grid);
            return rasterStore;
        }

        /// <summary>
        /// Used to get the bitmask of a raster grid.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStore">Input RasterStore</param>
        public static BitArray GetBitmaskFromRasterStore<T>(T rasterStore) where T : RasterStore, new()
        {
            var grid = (rasterStore as RasterStoreFast)?.Grid ?? rasterStore.GetGrid();

            return grid.GetNonNullBitmaskFromGrid(rasterStore.NullValue);
        }

        /// <summary>
        /// Used to get the layer data from grid. Layer data represents numeric values in raster store as byte array.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStore">Input RasterStore</param>
        /// <param name="layerDataType">The type of the data. For example: PctiDataTypes.Double</param>
        public static byte[] GetLayerDataFromRasterStore<T>(T rasterStore, PctiDataTypes layerDataType) where T : RasterStore, new()
        {
            var nullValue = rasterStore.NullValue;
            var columnCount = rasterStore.ColumnCount;
            var rowCount = rasterStore.RowCount;
            var grid = rasterStore.GetGrid();

            var byteSize = PctiDataTypesByteSizes.Sizes[layerDataType];
            var ret = new byte[columnCount * rowCount * byteSize];
            var index = 0;
            var actualDataPointCountToStore = 0;
            for (var row = 0; row < rowCount; row++)
            {
                for (var col = 0; col < columnCount; col++)
                {
                    if (grid[col, row] != nullValue)
                    {
                        actualDataPointCountToStore++;
                        switch (layerDataType)
                        {
                            case PctiDataTypes.String:
                                throw new NotImplementedException();
                            case PctiDataTypes.Bit:
                                throw new NotImplementedException();
                            case PctiDataTypes.Sbyte:
                                ret[index] = (byte)(sbyte)grid[col, row];
                                break;
                            case PctiDataTypes.Byte:
                                ret[index] = Convert.ToByte(grid[col, row]);
                                break;
                            case PctiDataTypes.Int16:
                                Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToInt16(grid[col, row])), 0, ret, index, byteSize);
                                break;
                            case PctiDataTypes.Uint16:
                                Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToUInt16(grid[col, row])), 0, ret, index, byteSize);
                                break;
                            case PctiDataTypes.Int32:
                                Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToInt32(grid[col, row])), 0, ret, index, byteSize);
                                break;
                            case PctiDataTypes.Uint32:
                                Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToUInt32(grid[col, row])), 0, ret, index, byteSize);
                                break;
                            case PctiDataTypes.Int64:
                                Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToInt64(grid[col, row])), 0, ret, index, byteSize);
                                break;
                            case PctiDataTypes.Uint64:
                                Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToUInt64(grid[col, row])), 0, ret, index, byteSize);
                                break;
                            case PctiDataTypes.Float:
                                Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToSingle(grid[col, row])), 0, ret, index, byteSize);
                                break;
                            case PctiDataTypes.Double:
                                Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToDouble(grid[col, row])), 0, ret, index, byteSize);
                                break;
                            case PctiDataTypes.RGB24bit:
                                Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToDouble(grid[col, row])), 0, ret, index, byteSize);
                                break;
                            case PctiDataTypes.ARGB32bit:
                                Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToInt32(grid[col, row])), 0, ret, index, byteSize);
                                break;
                        }
                        index += byteSize;
                    }
                }
            }

            if (actualDataPointCountToStore * byteSize < columnCount * rowCount * byteSize)
            {
                // Data is sparse, so we need to trim the final ret array down.
                var reallySmallArray = new byte[actualDataPointCountToStore * byteSize];
                Buffer.BlockCopy(ret, 0, reallySmallArray, 0, actualDataPointCountToStore * byteSize);
                return reallySmallArray;
            }

            return ret;
        }

        /// <summary>
        /// DEPRECATED: This method is bytesize agnostic. Please use GetLayerDataFromRasterStore(rasterStore, layerDataType).
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStore">Input RasterStore</param>
        public static double[] GetLayerDataFromRasterStore<T>(T rasterStore) where T : RasterStore, new()
        {
            var nullValue = rasterStore.NullValue;
            var columnCount = rasterStore.ColumnCount;
            var rowCount = rasterStore.RowCount;
            var grid = rasterStore.GetGrid();

            var finalSize = grid.CalcNonNullCount(nullValue);
            var valuesInMap = new double[finalSize];
            var valueIndex = 0;
            for (var row = 0; row < rowCount; row++)
            {
                for (var col = 0; col < columnCount; col++)
                {
                    if (grid[col, row] != nullValue)
                    {
                        valuesInMap[valueIndex] = grid[col, row];
                        valueIndex++;
                    }
                }
            }

            return valuesInMap.ToArray();
        }

        public static PctiDataTypes ConvertRasterDataTypeToPctiDataType(RasterDataTypes ddsType)
        {
            var pctiType = PctiDataTypes.Double;

            switch (ddsType)
            {
                case RasterDataTypes.Boolean:
                    pctiType = PctiDataTypes.Bit;
                    break;
                case RasterDataTypes.Byte:
                    pctiType = PctiDataTypes.Byte;
                    break;
                case RasterDataTypes.SByte:
                    pctiType = PctiDataTypes.Sbyte;
                    break;
                case RasterDataTypes.Char:
                    pctiType = PctiDataTypes.Byte;
                    break;
                case RasterDataTypes.Decimal:
                    throw new NotImplementedException();
                case RasterDataTypes.Double:
                    pctiType = PctiDataTypes.Double;
                    break;
                case RasterDataTypes.Single:
                    pctiType = PctiDataTypes.Float;
                    break;
                case RasterDataTypes.Int16:
                    pctiType = PctiDataTypes.Int16;
                    break;
                case RasterDataTypes.UInt16:
                    pctiType = PctiDataTypes.Uint16;
                    break;
                case RasterDataTypes.Int32:
                    pctiType = PctiDataTypes.Int32;
                    break;
                case RasterDataTypes.UInt32:
                    pctiType = PctiDataTypes.Uint32;
                    break;
                case RasterDataTypes.Int64:
                    pctiType = PctiDataTypes.Int64;
                    break;
                case RasterDataTypes.UInt64:
                    pctiType = PctiDataTypes.Uint64;
                    break;
                case RasterDataTypes.ARGBByte:
                    pctiType = PctiDataTypes.ARGB32bit;
                    break;
            }

            return pctiType;
        }

        public static RasterDataTypes ConvertPctiDataTypeToRasterDataType(PctiDataTypes pctiDataType)
        {
            RasterDataTypes ret;
            switch (pctiDataType)
            {
                case PctiDataTypes.String:
                    throw new NotImplementedException();
                case PctiDataTypes.Bit:
                    throw new NotImplementedException();
                case PctiDataTypes.Sbyte:
                    ret = RasterDataTypes.SByte;
                    break;
                case PctiDataTypes.Byte:
                    ret = RasterDataTypes.Byte;
                    break;
                case PctiDataTypes.Int16:
                    ret = RasterDataTypes.Int16;
                    break;
                case PctiDataTypes.Uint16:
                    ret = RasterDataTypes.UInt16;
                    break;
                case PctiDataTypes.Int32:
                    ret = RasterDataTypes.Int32;
                    break;
                case PctiDataTypes.Uint32:
                    ret = RasterDataTypes.UInt32;
                    break;
                case PctiDataTypes.Int64:
                    ret = RasterDataTypes.Int64;
                    break;
                case PctiDataTypes.Uint64:
                    ret = RasterDataTypes.UInt64;
                    break;
                case PctiDataTypes.Float:
                    ret = RasterDataTypes.Single;
                    break;
                case PctiDataTypes.Double:
                    ret = RasterDataTypes.Double;
                    break;
                case PctiDataTypes.RGB24bit:
                    throw new NotImplementedException();
                case PctiDataTypes.ARGB32bit:
                    ret = RasterDataTypes.ARGBByte;
                    break;
                default:
                    throw new NotImplementedException();
            }

            return ret;
        }


        /// <summary>
        /// Used to create the color table for a raster store. The returned PctiColorTable object generated is based entirely on the raster store's color tables (property names ColorTableList and ContinuousColorTable respectively).
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rasterStore">Input RasterStore</param>
        public static PctiColorTables CreatePctiColorTablesFromRasterStore<T>(T rasterStore) where T : RasterStore, new()
        {
            var pctiColorTables = new PctiColorTables();
            if (ColorTablesLib.DiscreteColorTablesAreValid(rasterStore))
            {
                var pctiColorTablesDiscrete = new PctiColorTablesDiscrete
                {
                    ColorTableEntries = new List<PctiColorTableEntry>(rasterStore.ColorTableList.Count)
                };

                foreach (var tableEntry in rasterStore.ColorTableList)
                {
                    var pctiColorTableEntry = new PctiColorTableEntry
                    {
                        MinimumValue = tableEntry.Minimum,
                        MaximumValue = tableEntry.Maximum,
                        Opacity = 255,
                        RedIntensity = tableEntry.Red,
                        GreenIntensity = tableEntry.Green,
                        BlueIntensity = tableEntry.Blue
                    };
                    pctiColorTablesDiscrete.ColorTableEntries.Add(pctiColorTableEntry);
                }
                pctiColorTables.Discrete = pctiColorTablesDiscrete;
            }
            else
            {
                /* Important:
					 * 
					 * The renderers produce continuous color tables whose minimum intensity is not in the first
					 * index of the array, it's at index 1.
					 * 
					 * All other color tables (map stats color bar, map color bar, etc) take the first element in the color table and the last (255 element)
					 * as the minimum and maximum values and scale the rest of the array. The table is therefore resampled
					 * from index 1 onwards so it matches those.
					 * 
					 */
                var pctiColorTablesContinuous = new PctiColorTablesContinuous();
                for (var i = 0; i < 256; i++)
                {
                    pctiColorTablesContinuous.RedIntensity[i] = rasterStore.ContinuousColorTable.ColorTableRed[1 + (int)((i * 254) / 255.0)];
                    pctiColorTablesContinuous.GreenIntensity[i] = rasterStore.ContinuousColorTable.ColorTableGreen[1 + (int)((i * 254) / 255.0)];
                    pctiColorTablesContinuous.BlueIntensity[i] = rasterStore.ContinuousColorTable.ColorTableBlue[1 + (int)((i * 254) / 255.0)];
                }

                pctiColorTables.Continuous = pctiColorTablesContinuous;
            }

            return pctiColorTables;
        }

        /// <summary>
        /// Used to try to best guess at what one may set the data unit to be placed in the PctiLayerInfo object if it isn't already set. This method is expected to change over time as names of commonly used layers show themselves. 
        /// </summary>
        /// <param name="layerName">The name of the layer, which will be shown in the map viewer, and is stored in PctiLayerInfo object. This is the name this method uses as a rough basis for inferring what kind of unit the layer's data might be stored in. It's perfectly reasonable to be the same as the filename.</param>
        /// <param name="utmNs">UTM N/S value. Disambiguates between whether a Metric or Imperial system is used for elevation, for example.</param>
        public static string GuessDataUnitFromLayerName(string layerName, string utmNs)
        {
            string lbsAcre = "Pounds Per Acre";
            string bushelsAcre = "Bushels Per Acre";
            string tonsHa = "Tonnes Per Hectare";
            string kgHa = "Kilograms Per Hectare";
            string balesAcre = "Bales Per Acre";
            string balesHectare = "Bales Per Hectare";
            string seedsAcre = "Seeds Per Acre";
            string seedsHectare = "Seeds Per Hectare";
            string gallonsPerHr = "Gallons Per Hour";
            string litresPerHr = "Litres Per Hour";

            var regexForYield = "(?i)(?=.*?(?:YIELD)).*";
            if (textMatchesRegex(layerName, regexForYield))
            {
                var regexForLbsPerAcreCrops = "(?i)(?=.*?(?:CORN|MAIZE|SOYBEAN|WHEAT|BARLEY|CHICKPEA|SUNFLOWER|SORGHUM|RICE|LUPINS|CANOLA|MILLET|FABA BEANS|FIELD PEAS|LENTILS|TRITICALE|EDIBLE BEANS)).*";
                var regexForBalesPerAcreCrops = "(?i)(?=.*?(?:COTTON)).*";
                var regexForKgsPerHaCrops = "(?i)(?=.*?(?:RYEGRASS|SNOW PEAS|CARROTS|RADISH)).*";
                var regexForTsPerHaCrops = "(?i)(?=.*?(?:POTATOES|GRAPES|ONIONS|SUGAR CANE|PEANUTS|YAY)).*";
                if (utmNs == "N")
                {
                    if (textMatchesRegex(layerName, regexForLbsPerAcreCrops))
                    {
                        return bushelsAcre;
                    }

                    if (textMatchesRegex(layerName, regexForBalesPerAcreCrops))
                    {
                        return balesAcre;
                    }
                }
                else
                {
                    if (textMatchesRegex(layerName, regexForLbsPerAcreCrops))
                    {
                        return tonsHa;
                    }

                    if (textMatchesRegex(layerName, regexForBalesPerAcreCrops))
                    {
                        return balesHectare;
                    }

                    if (textMatchesRegex(layerName, regexForKgsPerHaCrops))
                    {
                        return kgHa;
                    }

                    if (textMatchesRegex(layerName, regexForTsPerHaCrops))
                    {
                        return tonsHa;
                    }
                }
            }

            var regexForFuelRate = "(?i)(?=.*?(?:FUEL RATE)).*";
            if (textMatchesRegex(layerName, regexForFuelRate))
            {
                if (utmNs == "N")
                {
                    return gallonsPerHr;
                }

                return litresPerHr;
            }

            var regexForSeedingPlanting = "(?i)(?=.*?(?:SEEDING|PLANTING|SEED RATE)).*";
            if (textMatchesRegex(layerName, regexForSeedingPlanting))
            {
                if (utmNs == "N")
                {
                    return seedsAcre;
                }

                return seedsHectare;
            }

            var regexForTargetTreatment = "(?i)(?=.*?(?:TARGET|TREATMENT|APPLICATION)).*";
            if (textMatchesRegex(layerName, regexForTargetTreatment))
            {
                if (utmNs == "N")
                {
                    return lbsAcre;
                }

                return kgHa;
            }

            var regexForElevation = "(?i)(?=.*?(?:ELEVATION)).*";
            if (textMatchesRegex(layerName, regexForElevation))
            {
                if (utmNs == "N")
                {
                    return "Feet";
                }

                return "Meters";
            }

            var regexForSlope = "(?i)(?=.*?(?:SLOPE)).*";
            if (textMatchesRegex(layerName, regexForSlope))
            {
                return "Percent";
            }

            var regexForAspect = "(?i)(?=.*?(?:ASPECT)).*";
            if (textMatchesRegex(layerName, regexForAspect))
            {
                return "Degrees";
            }

            var regexForSoilLayers = "(?i)(?=.*?(?:DUALEM|DUAL EM|EM38|EM 38|EM31|EM 31|VERIS)).*";
            if (textMatchesRegex(layerName, regexForSoilLayers))
            {
                return "MilliSiemens Per Meter";
            }


            var regexForRadiometrics = "(?i)(?=.*?(?:RADIOMETRICS)).*";
            if (textMatchesRegex(layerName, regexForRadiometrics))
            {
                var regexForThoriumUranum = "(?i)(?=.*?(?:THORIUM|URANIUM)).*";
                var regexForPotassiumPerc = "(?i)(?=.*?(?:POTASSIUM))(?!.*?(?:COUNT)).*";
                var regexForPotassiumCount = "(?i)(?=.*?(?:POTASSIUM))(?=.*?(?:COUNT)).*";
                if (textMatchesRegex(layerName, regexForThoriumUranum))
                {
                    return "Parts Per Million";
                }

                if (textMatchesRegex(layerName, regexForPotassiumPerc))
                {
                    return "Percent";
                }

                if (textMatchesRegex(layerName, regexForPotassiumCount))
                {
                    return "Counts Per Second";
                }
            }

            return "Unknown";
        }

        /// <summary>
        /// Used to try to best guess at what one may set the data type to be placed in the PctiLayerInfo object if it isn't already set. This method is expected to change over time as new layers added that require this type of inferencing. 
        /// </summary>
        /// <param name="layerName">The name of the layer, which will be shown in the map viewer.</param>
        /// <param name="rasterDataType">The RasterStore's data type. This method will infer based on a combination of this value and LayerName, since some layers will contain a grid of strings, which are better represented by a LayerTag in the PCTI metadata, as opposed to the more standard data (i.e: yield data that need to be surfaced).</param>
        public static DataDerivativeTypes GuessDataDerivativeTypeFromLayerName(string layerName, RasterDataTypes rasterDataType)
        {
            return GuessDataDerivativeTypeFromLayerName(layerName, ConvertRasterDataTypeToPctiDataType(rasterDataType));
        }

        public static DataDerivativeTypes GuessDataDerivativeTypeFromLayerName(string layerName, PctiDataTypes pctiDataType)
        {
            var derivativeType = DataDerivativeTypes.Surfaced;
            if (pctiDataType == PctiDataTypes.ARGB32bit || pctiDataType == PctiDataTypes.RGB24bit)
            {
                derivativeType = DataDerivativeTypes.Imagery;
            }
            else if (layerName.ToUpperInvariant().EndsWith("ZONES", StringComparison.OrdinalIgnoreCase) || layerName.ToUpperInvariant().EndsWith("CLASSES", StringComparison.OrdinalIgnoreCase))
            {
                derivativeType = DataDerivativeTypes.SurfacedAndZoned;
            }

            var pcdNdviRapidEyeLayers =
                "(?i)(?=.*?(?:PCD|NDVI|RAPIDEYE|TERRALINK|IMAGE)).*";
            if (textMatchesRegex(layerName, pcdNdviRapidEyeLayers))
            {
                derivativeType = DataDerivativeTypes.Imagery;
            }

            return derivativeType;
        }

        /// <summary>
        /// Used to try to best guess what layer tags to set if they aren't already set. This method is generally essential if the creator of PCTI documents uses terms to describe layers in that layer manager, which are not automatically related to other layers.
        /// </summary>
        /// <param name="layerName">The name of the layer, which will be shown in the map viewer.</param>
        /// <returns>Returns list of tags to describe layers in the layer manager</returns>
        public static List<string> GuessLayerTagsFromLayerName(string layerName)
        {
            var tags = new List<string>();

            var soilLayers = "(?i)(?=.*?(?:DUALEM|DUAL EM|EM38|EM 38|EM31|EM 31|VERIS|RADIOMETRICS|SLOPE|EFP|ERROR FROM PLANE|LANDSCAPE CHANGE|ELEVATION|DEPRESSION|WETNESS INDEX|SOIL|GRID)).*";
            if (textMatchesRegex(layerName, soilLayers))
            {
                tags.Add("Soil Related");
            }

            var regexForYield = "(?i)(?=.*?(?:YIELD)).*";
            if (textMatchesRegex(layerName, regexForYield))
            {
                tags.Add("Yield Related");
            }

            var pcdNdviRapidEyeLayers =
                "(?i)(?=.*?(?:PCD|NDVI|RAPIDEYE|TERRALINK|IMAGE)).*";
            if (textMatchesRegex(layerName, pcdNdviRapidEyeLayers))
            {
                tags.Add("Imagery Related");
            }

            var runoffErosionElevationAnalysis =
                "(?i)(?=.*?(?:ELEVATION|SLOPE|EFP|ERROR FROM PLANE|LANDSCAPE CHANGE|DEPRESSION|WETNESS INDEX)).*";
            if (textMatchesRegex(layerName, runoffErosionElevationAnalysis))
            {
                tags.Add("Elevation Related");
            }

            var vri = "(?i)(?=.*?(?:VRI|IRRIGATION)).*";
            if (textMatchesRegex(layerName, vri))
            {
                tags.Add("Irrigation Related");
            }

            return tags;
        }

        private static bool textMatchesRegex(string text, string regex)
        {
            return Regex.Matches(text, regex).Count > 0;
        }


        /// <summary>
        /// Helper method that tries to determine the file name of a .pcti file given a set of metadata for that .pcti file
        /// </summary>
        /// <param name="pctiDocumentInfo">The metadata the file being created is based on.</param>
        public static string GuessFilenameFromPctiDocumentInfo(PctiDocumentInfo pctiDocumentInfo)
        {
            // [Field Name] - [Layer 1 Name], ..., [Layer n Name] - [Season Name]. End of file name is the substring ".pcti" or ".tci".

            StringBuilder filenameBuilder = new StringBuilder();

            // filename -> Field Name - [Layer 1 Name, Layer 2 Name, Layer n Name] - [Season Name]
            var layerNames = pctiDocumentInfo.DataLayers.Select(l => l.LayerName).ToArray();
            if (layerNames.Length > 0)
            {
                filenameBuilder.Append(string.Join(",", layerNames));

                // Add season information
                // filename -> Field Name - [Layer 1 Name, Layer 2 Name, Layer n Name] - [Season Name]
                string season = string.Empty;

                var seasonNames = pctiDocumentInfo.DataLayers.Select(l => l.Season.Name).Distinct().ToArray();
                if (seasonNames.Length > 1)
                {
                    // Every file with multiple seasons will now contain the word, Multiseason.
                    season = " - MultiSeason";
                }
                else if (seasonNames[0].ToUpperInvariant() != "ALL SEASONS")
                {
                    // Every file with a known season will now contain the season's name.
                    season = " - " + seasonNames[0];
                }

                filenameBuilder.Append(season);

                // Field Name - [Layer 1 Name, Layer 2 Name, Layer n Name] - [Season Name]
                filenameBuilder.Insert(0, pctiDocumentInfo.Field + " - ");
            }

            return FileHelpers.MakeValidFileName(filenameBuilder.ToString());
        }
    }
}
