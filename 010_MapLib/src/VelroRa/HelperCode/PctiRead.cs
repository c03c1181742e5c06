/*
 * Reads a raster file laid out as a 32768-byte preview block, then an XML document-info section
 * followed by per-layer bitmask and value bytes (stored raw or as one compressed block), then a
 * trailing 16-byte checksum. Callers first read the preview to learn the compression method, then
 * parse the info section, whose character length (LengthInStringForm) and per-layer byte offsets
 * locate each layer's bitmask and values. A layer's bitmask and values are combined into
 * PctiLayerData, which getRasterStoreFromPcti turns into a RasterStoreFast with georeference,
 * index and colour tables. Failures are reported through an errorMessage string that is empty on
 * success, together with a null or -1 return; exceptions raised while reading layer bytes are
 * caught, sent to Telemetry and turned into messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using CommonLib;
using CommonLib.HelperCode;
using MapLib;
using VelroRa.HelperCode.FileComponents;

namespace VelroRa.HelperCode
{
    /// <summary>
    /// A set of static functions for reading Pcti files
    /// </summary>
    public class PctiRead
    {
        /// <summary>
        /// Reads a file header and returns a string describing the format found.
        /// </summary>
        public static string ReadDocumentPreviewFormatType(string filename)
        {
            // The whole preview block is parsed just to return its format name.
            return ReadPctiDocumentPreview(filename).FormatName;
        }

        /// <summary>
        /// Reads preview section of a pcti file (the first 32k of a file)
        /// </summary>
        public static PctiDocumentPreview ReadPctiDocumentPreview(string filename)
        {
            // The stream is disposed as soon as the preview object has been built from the first
            // 32768 bytes, so no file handle outlives this call.
            using (var fs = File.OpenRead(filename))
            {
                // 32768 is the fixed size of the preview block; every other reader here uses the
                // same constant as the offset where the info section begins.
                return new PctiDocumentPreview(PctiByteHelpers.ReadBytes(fs, 0, 32768));
            }
        }

        /// <summary>
        /// Returns the preview section data in the form of a byte array (typically 32k + padding characters).
        /// </summary>
        public static byte[] GetPctiDocumentPreviewSection(PctiDocumentInfo pctiDocumentInfo,
            string fileFormat = "", int version = 0)
        {
            // fill in preview info
            if (string.IsNullOrWhiteSpace(fileFormat))
            {
                // The format name is chosen in order: explicit argument, then the document's own
                // FormatName, then the default name; e.g. an empty argument and a null FormatName
                // give "BRIROREN Image".
                if (string.IsNullOrWhiteSpace(pctiDocumentInfo.FormatName))
                {
                    fileFormat = "BRIROREN Image";
                }
                else
                {
                    fileFormat = pctiDocumentInfo.FormatName;
                }
            }

            // The version falls back the same way: a non-positive argument uses FormatVersion, and
            // if that is also non-positive the result is 1; e.g. version 0 with FormatVersion -3
            // gives 1.
            if (version <= 0)
            {
                if (pctiDocumentInfo.FormatVersion <= 0) 
                {
                    version = 1;
                }
                else
                {
                    version = pctiDocumentInfo.FormatVersion;
                }

            }

            // One preview entry is built for each data layer, in DataLayers order, so a layer's
            // position in the preview matches its index in the info section.
            var pctiLayerPreviewInfoList = new List<PctiLayerPreview>(); // newly formed PctiLayerPreview objects to make up PctiDocumentPreview

            for (var i = 0; i < pctiDocumentInfo.DataLayers.Count; i++)
            {
                // Season and DataIndex of every layer must be non-null here, or building the
                // preview throws.
                var newPctiLayerPreviewInfo = new PctiLayerPreview(pctiDocumentInfo.DataLayers[i].LayerName,
                    pctiDocumentInfo.DataLayers[i].Season.Name,
                    pctiDocumentInfo.DataLayers[i].LayerTags,
                    pctiDocumentInfo.DataLayers[i].DataDerivativeType,
                    pctiDocumentInfo.DataLayers[i].DataIndex.IndexType,
                    pctiDocumentInfo.DataLayers[i].DataIndex.IndexNames);
                pctiLayerPreviewInfoList.Add(newPctiLayerPreviewInfo);
            }

            // The compression method is written into the preview so that later readers can choose
            // between the raw and decompressing paths before the info section is parsed.
            var pctiDocumentPreview = new PctiDocumentPreview(fileFormat, version, pctiDocumentInfo.Grower,
                pctiDocumentInfo.Farm,
                pctiDocumentInfo.Field, pctiLayerPreviewInfoList, pctiDocumentInfo.CompressionMethod);

            return pctiDocumentPreview.DataArray;
        }

        /// <summary>
        /// Reads the PctiDocumentInfo section of a Pcti file and returns a PctiDocumentInfo. Outputs an empty error message on success.
        /// </summary>
        public static PctiDocumentInfo ReadPctiDocumentInfoSection(string filename, out string errorMessage)
        {
            // The preview is read only to learn the compression method the info-section reader
            // needs.
            var pctiPreview = ReadPctiDocumentPreview(filename);

            return ReadPctiDocumentInfoSection(filename, out errorMessage, pctiPreview.CompressionMethod);
        }

        /// <summary>
        /// Reads the PctiDocumentInfo section of a Pcti file and returns a PctiDocumentInfo. Outputs an empty error message on success.
        /// </summary>
        public static PctiDocumentInfo ReadPctiDocumentInfoSection(string filename, out string errorMessage,
            PctiCompressionMethods compressionMethod)
        {
            // The string reader sets errorMessage; an empty or whitespace message is the only
            // success signal checked below.
            var pctiDocumentInfoString =
                ReadPctiDocumentInfoSectionAsString(filename, out errorMessage, compressionMethod);

            if (!String.IsNullOrWhiteSpace(errorMessage))
            {
                // On any read error no XML is parsed and the caller gets null with the reader's
                // message.
                return null;
            }

            // LengthInStringForm is the character count of the XML text, including its closing
            // tag; the layer readers add it to byte offsets, which assumes each character of the
            // section took one byte.
            var pctiDocumentInfo = XMLHelper.Deserialize<PctiDocumentInfo>(pctiDocumentInfoString);
            pctiDocumentInfo.LengthInStringForm = pctiDocumentInfoString.Length;

            // The all-capitals spelling is rewritten to the mixed-case name used as the default in
            // GetPctiDocumentPreviewSection, so both spellings come back as one value.
            if (pctiDocumentInfo.FormatName == "BRIROREN IMAGE")
            {
                pctiDocumentInfo.FormatName = "BRIROREN Image";
            }

            return pctiDocumentInfo;
        }

        /// <summary>
        /// Reads the PctiDocumentInfo section of a Pcti file and returns a string. Returns an empty string when an error is encountered.
        /// </summary>
        public static string ReadPctiDocumentInfoSectionAsString(string filename, out string errorMessage,
            PctiCompressionMethods compressionMethod)
        {
            // Any named compression method goes straight to the compressed reader, with no
            // raw-text attempt.
            if (compressionMethod != PctiCompressionMethods.NotSpecified)
            {
                return readCompressedPctiDocumentInfoSectionAsString(filename, compressionMethod, out errorMessage);
            }

            // With no method named, the raw reader is tried first; an empty errorMessage means the
            // closing tag was found in the plain text.
            var uncompressedString = readUncompressedPctiDocumentInfoSectionAsString(filename, out errorMessage);
            if (errorMessage.Length == 0)
            {
                return uncompressedString;
            }
            else if (errorMessage == @"PctiDocumentInfo section not found")
            {
                // Only the exact "not found" text triggers a retry as GZipStream, so changing that
                // message in the raw reader would silently remove this fallback; the recursion
                // stops because the second call no longer passes NotSpecified.
                compressionMethod = PctiCompressionMethods.GZipStream;
                return ReadPctiDocumentInfoSectionAsString(filename, out errorMessage, compressionMethod);
            }
            else
            {
                // Other failures (missing file, empty file, bad checksum) keep their message and
                // return an empty string without a retry.
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the UTM Grid corners of the Pcti's data layer
        /// </summary>
        public static Rect GetLayerExtents(string filename, out int utmZone, out string utmNS)
        {
            // The extents come from the georeference: Origin is the corner and the size is columns
            // and rows times PixelSize; e.g. 200 columns, 150 rows and PixelSize 2 give a 400 by
            // 300 rectangle.
            var pctiDocumentInfo = ReadPctiDocumentInfoSection(filename, out var errorMessage);
            if (errorMessage.Length == 0)
            {
                // Zone and hemisphere are both derived from the SRID stored in the info section.
                utmZone = CoordsConvert.GetUtmZoneFromSRID(pctiDocumentInfo.GeoreferenceInfo.SRID);
                utmNS = CoordsConvert.GetUtmNSFromSRID(pctiDocumentInfo.GeoreferenceInfo.SRID);
                return new Rect(pctiDocumentInfo.GeoreferenceInfo.Origin,
                    new Size(
                        pctiDocumentInfo.GeoreferenceInfo.NumberOfColumns *
                        pctiDocumentInfo.GeoreferenceInfo.PixelSize,
                        pctiDocumentInfo.GeoreferenceInfo.NumberOfRows *
                        pctiDocumentInfo.GeoreferenceInfo.PixelSize));
            }
            // On failure the zone is -1, the hemisphere empty and the rectangle Rect.Empty, so
            // callers can test any one of them.
            utmZone = -1;
            utmNS = string.Empty;
            return Rect.Empty;
        }

        /// <summary>
        /// Reads an uncompressed Pcti Document Info string from the file specified
        /// </summary>
        private static string readUncompressedPctiDocumentInfoSectionAsString(string filename, out string errorMessage)
        {
            // The default message is replaced on every path that returns, so it is only seen if an
            // exception escapes.
            errorMessage = "Failure unknown";
            if (File.Exists(filename))
            {
                FileInfo fileInfo = new FileInfo(filename);

                // note: a zero file length is treated like a missing file
                if (fileInfo.Length > 0)
                {
                    // The checksum of the whole file is verified before any text is decoded.
                    if (pctiMD5HashIsCorrect(filename))
                    {
                        using (FileStream fs = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read))
                        {
                            StringBuilder sb = new StringBuilder();
                            int blockSize = 8192;
                            // The reader starts at byte 0 with its default decoding, so the
                            // accumulated text includes the preview block, which is cut off once
                            // the closing tag is found.
                            using (StreamReader streamReader = new StreamReader(fs))
                            {
                                char[] charBuffer = new char[blockSize];
                                int index = 0;
                                // The first block is read with ReadBlock and later ones with Read;
                                // index stays 0, so every read asks for a full 8192 characters.
                                int charsRead = streamReader.ReadBlock(charBuffer, index, blockSize);
                                if (charsRead == 0)
                                {
                                    // A stream that yields no characters on its first read is
                                    // treated as an exception rather than an error message.
                                    throw new Exception("File is 0 bytes");
                                }

                                while (charsRead > 0)
                                {
                                    sb.Append(charBuffer, 0, charsRead);
                                    // The whole accumulated text is searched on every block, not
                                    // just the new block, because the closing tag may straddle two
                                    // blocks.
                                    if (sb.ToString().Contains(@"</PctiDocumentInfo>"))
                                    {
                                        // align end byte to end tag
                                        int documentInfoEndTagIndex =
                                            sb.ToString().IndexOf(@"</PctiDocumentInfo>") +
                                            @"</PctiDocumentInfo>".Length;

                                        // delete extra appended data
                                        sb = sb.Remove(documentInfoEndTagIndex, sb.Length - documentInfoEndTagIndex);

                                        // remove header data
                                        sb = sb.Remove(0, 32768);
                                        // At this point everything after the closing tag and the
                                        // first 32768 characters (the preview block) have been
                                        // removed, so the result is the XML alone and its length
                                        // becomes LengthInStringForm.
                                        errorMessage = string.Empty;
                                        return sb.ToString();
                                    }

                                    charsRead = streamReader.Read(charBuffer, index, blockSize - index);
                                } // End While

                                // The stream ended without a closing tag; this exact text is what
                                // makes ReadPctiDocumentInfoSectionAsString retry with GZip
                                // decompression.
                                errorMessage = "PctiDocumentInfo section not found";
                                return string.Empty;
                            }
                        }
                    }
                    else
                    {
                        // The checksum failed, so the file is not read at all and no fallback is
                        // tried.
                        errorMessage = "Incorrect MD5Hash. This file is corrupted in some way.";
                    }
                }
                else
                {
                    errorMessage = "File empty";
                }
            }
            else
            {
                errorMessage = "File does not exist";
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads a compressed Pcti Document Info string from the file specified
        /// </summary>
        private static string readCompressedPctiDocumentInfoSectionAsString(string filename,
            PctiCompressionMethods compressionMethod,
            out string errorMessage)
        {
            ///////////////////////////////////////////////
            /// Check to see if the file exists
            if (!File.Exists(filename))
            {
                // The compressed reader makes the same existence and empty-file checks as the raw
                // reader, with the same messages.
                errorMessage = "File does not exist";
                return string.Empty;
            }

            FileInfo fileInfo = new FileInfo(filename);

            // note: a zero file length is treated like a missing file
            if (fileInfo.Length <= 0)
            {
                errorMessage = "File empty";
                return string.Empty;
            }
            ///////////////////////////////////////////////

            if (fileInfo.Length < 32768 + 16)
            {
                // A file shorter than the preview plus the 16-byte checksum cannot hold a
                // compressed section; it reports the same "not found" text as the raw reader.
                errorMessage = @"PctiDocumentInfo section not found";
                return string.Empty;
            }

            byte[] compressedBytes;
            using (FileStream fileReader = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read))
            {
                // The entire file is loaded into memory; the length is cast to int, so the buffer
                // and loop assume a file under the int range.
                compressedBytes = new byte[fileReader.Length];
                int bytesLeftToRead = (int)fileReader.Length;
                int fileOffSet = 0;
                while (bytesLeftToRead > 0)
                {
                    // Read may return fewer bytes than asked, so the loop advances the offset
                    // until everything is read; a zero return ends it early and leaves the rest of
                    // the buffer as zeros.
                    int numberOfBytesRead = fileReader.Read(compressedBytes, fileOffSet, bytesLeftToRead);
                    if (numberOfBytesRead == 0)
                    {
                        break;
                    }

                    fileOffSet += numberOfBytesRead;
                    bytesLeftToRead -= numberOfBytesRead;
                }
            }

            // now, confirm the the MD5 hash is up-to snuff
            byte[] checkSum = new byte[16];
            // The last 16 bytes hold the MD5 hash of every byte before them, preview included.
            System.Buffer.BlockCopy(compressedBytes, compressedBytes.Length - 16,
                checkSum, 0, 16);
            MD5CryptoServiceProvider md5Hash = new MD5CryptoServiceProvider();
            // check to see if the hash checks out!
            var compressedBytes2Check = compressedBytes.AsEnumerable<byte>()
                .Take(compressedBytes.Length - 16)
                .ToArray();
            // The hash is recomputed over all bytes except the last 16 and must match byte for
            // byte; otherwise the file is rejected before decompression.
            if (!md5Hash.ComputeHash(compressedBytes2Check).SequenceEqual(checkSum))
            {
                errorMessage = "Incorrect MD5Hash. This file is corrupted in some way.";
                return string.Empty;
            }

            // now decompress the data
            byte[] compressedByteArray = new byte[compressedBytes.Length -
                                                  16 -
                                                  32768];
            // The compressed payload is everything between the preview and the checksum; e.g. a
            // 40000-byte file gives 40000 - 16 - 32768 = 7216 compressed bytes starting at offset
            // 32768.
            System.Buffer.BlockCopy(compressedBytes, 32768, compressedByteArray, 0,
                compressedByteArray.Length);

            // The decompressed bytes start with the info XML, followed by the layers' bitmask and
            // value bytes.
            byte[] pctiDocumentInfoArray = PctiCompressionHelpers.DecompressByteArray(compressedByteArray, compressionMethod);

            // The closing tag is matched as ASCII bytes in the decompressed data, since the end of
            // the XML is not otherwise recorded.
            byte[] endTagBA = Encoding.ASCII.GetBytes(@"</PctiDocumentInfo>");
            int lengthOfEndTag = endTagBA.Length;
            int endByte = -1;
            bool foundEndOfTag = false;
            int tagPosition = 0;

            // cannot find tag on very small arrays..
            if (pctiDocumentInfoArray.Length <= lengthOfEndTag)
            {
                // An array no longer than the tag cannot contain the tag followed by anything, so
                // the search is skipped.
                errorMessage = @"PctiDocumentInfo section not found";
                return string.Empty;
            }

            // find end byte position
            for (int i = 0; i < pctiDocumentInfoArray.Length; i++)
            {
                // tagPosition counts how many consecutive bytes have matched the tag so far; a
                // mismatch resets the count to 0, and when the count reaches the tag length,
                // endByte is the index of the tag's last byte.
                if (pctiDocumentInfoArray[i] == endTagBA[tagPosition])
                {
                    tagPosition++;
                    if (tagPosition == lengthOfEndTag)
                    {
                        foundEndOfTag = true;
                        endByte = i;
                        break;
                    }
                }
                else
                {
                    tagPosition = 0;
                }
            }

            if (!foundEndOfTag)
            {
                // Unlike the raw reader, this message has an extra suffix, so it never triggers
                // the GZip retry.
                errorMessage = "PctiDocumentInfo section not found. Missing end tag.";
                return string.Empty;
            }

            errorMessage = string.Empty;
            // Bytes 0 to endByte inclusive are decoded; e.g. a tag whose last byte is at index 999
            // yields a 1000-byte string.
            return PctiByteHelpers.GetString(pctiDocumentInfoArray, 0, endByte + 1);
        }

        /// <summary>
        /// Returns the length of an array needed to store n items
        /// </summary>
        public static int GetArrayLength(int n, int div)
        {
            // Ceiling division: the number of div-sized slots needed for n items; e.g. n = 100,
            // div = 32 gives (99 / 32) + 1 = 4, and n = 0 or negative gives 0. div must be
            // positive.
            if (n <= 0)
            {
                return 0;
            }

            return (((n - 1) / div) + 1);
        }

        
        /// <summary>
        /// Returns the number of live values in the PCTI's layer.
        /// </summary>
        public static int GetLivePixelCount(string filename, int layerIndex, out string errorMessage)
        {
            // -1 distinguishes a failed read from a layer with no live cells.
            var pctiDocumentInfo = ReadPctiDocumentInfoSection(filename, out errorMessage);
            if (errorMessage.Length > 0)
            {
                return -1;
            }

            var pctiLayerData = ReadPctiLayerDataSection(filename, layerIndex, pctiDocumentInfo, out errorMessage);
            if (errorMessage.Length > 0)
            {
                return -1;
            }

            // The bitmask has one bit per grid cell and set bits mark live cells, so counting them
            // gives the live pixel count.
            return pctiLayerData.BitMask.CountSetBits();
        }



        /// <summary>
        /// Returns the PctiLayerData for the layer specified.
        /// </summary>
        public static PctiLayerData ReadPctiLayerDataSection(PctiLayerPreviewInfo pctiLayerPreviewInfo, out string errorMessage)
        {
            // reads entire layer data for the layer specified

            // first, read in the PctiDocumentInfo object to get the data sizes
            string filename = pctiLayerPreviewInfo.Filename;
            // The preview entry already carries file, layer and compression method, so the preview
            // block does not have to be read again.
            int layerIndex = pctiLayerPreviewInfo.LayerIndex;
            PctiCompressionMethods compressionMethod = pctiLayerPreviewInfo.CompressionMethod;

            var pctiDocumentInfo = ReadPctiDocumentInfoSection(filename, out errorMessage,
                compressionMethod);
            if (errorMessage.Length > 0)
            {
                return null;
            }
            // The info section is parsed first because its offsets and LengthInStringForm are
            // needed to locate the layer bytes.
            return ReadPctiLayerDataSection(filename, layerIndex, pctiDocumentInfo, out errorMessage);
        }

        /// <summary>
        /// Returns the PctiLayerData for the layer specified.
        /// </summary>
        public static PctiLayerData ReadPctiLayerDataSection(string filename, int layerIndex, PctiDocumentInfo pctiDocumentInfo, out string errorMessage)
        {
            // This loads up the entire PctiLayerData object for a layer based on the pctiDocumentInfo

            ///////////////////////////////////////////////
            /// Check to see if the file exists
            errorMessage = "Failure unknown";
            // Each check below returns null with a specific message; "Failure unknown" is only
            // left if an exception escapes.
            if (!File.Exists(filename))
            {
                errorMessage = "File does not exist";
                return null;
            }

            FileInfo fileInfo = new FileInfo(filename);

            // note: a zero file length is treated like a missing file
            if (fileInfo.Length <= 0)
            {
                errorMessage = "File empty";
                return null;
            }
            ///////////////////////////////////////////////

            ///////////////////////////////////////////////
            /// Check to see if the MD5 Hash of the file is correct / the file is uncorrupted
            if (!pctiMD5HashIsCorrect(filename))
            {
                // The whole file is read and hashed again here even when the info section was just
                // read, so every layer read pays for a full-file checksum.
                errorMessage = "Incorrect MD5Hash. This file is corrupted in some way.";
                return null;
            }
            ///////////////////////////////////////////////

            if (layerIndex < 0 || layerIndex >= pctiDocumentInfo.DataLayers.Count)
            {
                // The index is checked against DataLayers.Count before any offset lookup uses it.
                errorMessage = "Layer index out of range";
                return null;
            }

            // Exceptions from the bitmask read, from decompression or from the range checks land
            // in the outer handler and are reported as "Problem reading bitmask"; only failures
            // while reading values use the inner handler's "Problem reading data".
            try
            {
                var compressionMethod = pctiDocumentInfo.CompressionMethod;
                // Raw files are read piecewise: bitmask and values are fetched straight from disk
                // at 32768 + LengthInStringForm + the layer's offset.
                if (compressionMethod == PctiCompressionMethods.NotSpecified)
                {
                    // bit mask 1 bits are live
                    var bitMask = readPctiBitMaskFromFile(filename, layerIndex, pctiDocumentInfo);

                    try
                    {
                        var values = readPctiLayerDataFromFile(fileInfo, layerIndex, pctiDocumentInfo);

                        errorMessage = string.Empty; // no errors!
                        return new PctiLayerData(bitMask, values);
                    }
                    catch (Exception e)
                    {
                        // After the inner handler records the error, control falls through to the
                        // final return null, since the outer handler is not entered.
                        Telemetry.TrackException(e);   
                        errorMessage = "Problem reading data: " + e.Message;
                    }
                }
                else
                {
                    byte[] decompressedPctiByteArray = new byte[] { };
                    // Compressed files are read whole, stripped of the preview and checksum and
                    // decompressed in one go; offsets below are then relative to the start of the
                    // decompressed data, with no 32768 added.
                    var baseCompressedDataArray = FileHelpers.ReadFileBytes(fileInfo.FullName);
                    if (baseCompressedDataArray.Length < 32768 + 16)
                    {
                        throw new InvalidDataException("File is too short");
                    }
                    
                    byte[] baseCompressedByteArray = new byte[baseCompressedDataArray.Length -
                                                          16 -
                                                          32768];
                    System.Buffer.BlockCopy(baseCompressedDataArray, 32768, baseCompressedByteArray, 0,
                        baseCompressedByteArray.Length);
                    
                    decompressedPctiByteArray = PctiCompressionHelpers.DecompressByteArray(baseCompressedByteArray, compressionMethod);

                    // need to see how long the array is that's needed  
                    int numberOfValues = getNumberOfValues(pctiDocumentInfo);
                    // The bitmask occupies whole 32-bit ints; e.g. a 10 by 10 grid has 100 cells,
                    // GetArrayLength(100, 32) is 4 ints, so the mask is 16 bytes.
                    int bitMaskLengthInBytes = sizeof(int) * GetArrayLength(numberOfValues, (sizeof(int) * 8));

                    // The bitmask starts after the info XML, at the layer's BitmaskStartByteOffset
                    // within the data that follows it.
                    long bitMaskStartLocationInBytes = pctiDocumentInfo.LengthInStringForm +
                                                       pctiDocumentInfo.DataLayers[layerIndex].BitmaskStartByteOffset;
                    // The range is checked before the copy, so the int cast of the start offset
                    // below stays inside the decompressed array.
                    if (!isRangeInside(bitMaskStartLocationInBytes, bitMaskLengthInBytes,
                            decompressedPctiByteArray.Length))
                    {
                        throw new InvalidDataException("Bitmask lies outside the layer data");
                    }

                    byte[] bitMaskArrayOfBytes = new byte[bitMaskLengthInBytes];

                    // copy the bitMask data from the byte array
                    System.Buffer.BlockCopy(decompressedPctiByteArray,
                        (int)bitMaskStartLocationInBytes, bitMaskArrayOfBytes, 0,
                        bitMaskLengthInBytes);

                    // The copied bytes become a BitArray sized to the grid's cell count.
                    var bitMask = readPctiBitMaskFromByteArray(bitMaskArrayOfBytes, pctiDocumentInfo);

                    // next the data
                    try
                    {
                        // allocate a decompressed data array
                        long dataStartLocationInBytes = pctiDocumentInfo.LengthInStringForm +
                                                        pctiDocumentInfo.DataLayers[layerIndex].DataStartByteOffset;

                        // A layer's values run up to one byte before the next layer's
                        // DataStartByteOffset, or to the end of the decompressed data for the last
                        // layer; e.g. with LengthInStringForm 1000 and layers starting at 400 and
                        // 800, layer 0 covers bytes 1400 to 1799.
                        long dataEndLocationInBytes = pctiDocumentInfo.NumberOfLayers > (layerIndex + 1)
                            ? pctiDocumentInfo.LengthInStringForm +
                              pctiDocumentInfo.DataLayers[layerIndex + 1].DataStartByteOffset - 1
                            : decompressedPctiByteArray.Length - 1;

                        // The end offset is inclusive, hence the + 1 in the length; the whole span
                        // must lie within the decompressed array.
                        if (!isRangeInside(dataStartLocationInBytes,
                                (dataEndLocationInBytes - dataStartLocationInBytes) + 1,
                                decompressedPctiByteArray.Length))
                        {
                            throw new InvalidDataException("Layer values lie outside the layer data");
                        }

                        byte[] dataArrayBytes = new byte[(dataEndLocationInBytes - dataStartLocationInBytes) + 1];
                        
                        Buffer.BlockCopy(decompressedPctiByteArray, (int)dataStartLocationInBytes, dataArrayBytes, 0, dataArrayBytes.Length);

                        // The raw bytes are decoded into one double per value according to the
                        // layer's data type.
                        var values = readPctiLayerDataFromByteArray(dataArrayBytes, layerIndex, pctiDocumentInfo);

                        errorMessage = string.Empty; // no errors!
                        return new PctiLayerData(bitMask, values);
                    }
                    catch (Exception e)
                    {
                        Telemetry.TrackException(e);
                        errorMessage = "Problem reading data: " + e.Message;
                    }
                }
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                errorMessage = "Problem reading bitmask: " + e.Message;
            }
            return null;
        }

        /// <summary>
        /// Reads pcti data layer
        /// </summary>
        public static byte[] ReadPctiLayerDataSectionBytes(string filename, out string errorMessage)
        {
            // Missing, empty or corrupt files return null with "Failure unknown" left in place;
            // only a failed info-section read replaces the message.
            errorMessage = "Failure unknown";
            if (File.Exists(filename))
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(filename);
                // note: a zero file length is treated like a missing file
                if (fileInfo.Length > 0)
                {
                    if (pctiMD5HashIsCorrect(filename))
                    {
                        // The preview supplies the compression method both for parsing the info
                        // section and for deciding below whether to decompress.
                        var pctiDocumentPreview = ReadPctiDocumentPreview(filename);
                        var pctiDocumentInfo =
                            ReadPctiDocumentInfoSection(filename, out errorMessage, pctiDocumentPreview.CompressionMethod);
                        if (errorMessage.Length == 0)
                        {
                            var fileBA = FileHelpers.ReadFileBytes(fileInfo.FullName);
                            // A file shorter than preview plus checksum has no data section to
                            // copy.
                            if (fileBA.Length < 32768 + 16)
                            {
                                errorMessage = "File is too short";
                                return null;
                            }
                            
                            // drop preview and checksum sections
                            var byteArray = new byte[fileBA.Length - 16 - 32768];
                            // The preview and the 16-byte checksum are dropped, leaving the stored
                            // (raw or compressed) data section.
                            System.Buffer.BlockCopy(fileBA, 32768,
                                byteArray, 0, byteArray.Length);

                            // In both cases fileBA ends up holding the info XML followed by the
                            // layer data, so one offset cut works for both.
                            if (pctiDocumentPreview.CompressionMethod == PctiCompressionMethods.NotSpecified)
                            {
                                fileBA = byteArray;
                            }
                            else
                            {
                                fileBA = PctiCompressionHelpers.DecompressByteArray(byteArray,
                                    pctiDocumentPreview.CompressionMethod);
                            }

                            // copy the layer data, leaving out the Document Info data
                            if (pctiDocumentInfo.LengthInStringForm < 0 ||
                                pctiDocumentInfo.LengthInStringForm > fileBA.Length)
                            {
                                // LengthInStringForm is checked against the buffer before it is
                                // used as a copy offset.
                                errorMessage = "PctiDocumentInfo section length is out of range";
                                return null;
                            }

                            // The result is all bytes after the info XML: every layer's bitmask
                            // and values, not just one layer's.
                            var layerDataArray = new byte[fileBA.Length - pctiDocumentInfo.LengthInStringForm];
                            System.Buffer.BlockCopy(fileBA, pctiDocumentInfo.LengthInStringForm, layerDataArray, 0, layerDataArray.Length);

                            return layerDataArray;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the layer data from a byte array
        /// </summary>
        private static double[] readPctiLayerDataFromByteArray(byte[] dataArray, int layerIndex,
            PctiDocumentInfo pctiDocumentInfo, int indexIndex = 0)
        {
            // The layer's data type picks the per-value byte size from PctiDataTypesByteSizes; a
            // type missing from that table throws on lookup.
            var dataType = pctiDocumentInfo.DataLayers[layerIndex].DataType;
            int byteSize = PctiDataTypesByteSizes.Sizes[dataType];
            // Trailing bytes that do not fill a whole value are ignored; e.g. 10 bytes of 4-byte
            // Int32 data give 2 values.
            int numberOfValues = (dataArray.Length) / byteSize;

            double[] data = new double[numberOfValues];

            for (int i = 0; i < numberOfValues; i++)
            {
                switch (dataType)
                {
                    case PctiDataTypes.String:
                    case PctiDataTypes.Bit:
                    case PctiDataTypes.Uint32:
                    case PctiDataTypes.Int64:
                    case PctiDataTypes.Uint64:
                    case PctiDataTypes.RGB24bit:
                        // These types throw on the first value, so an empty array of any type
                        // still returns an empty result.
                        throw new NotImplementedException();
                    case PctiDataTypes.Sbyte:
                        // The cast reinterprets the stored byte as signed, so a stored 255 reads
                        // back as -1.
                        data[i] = (sbyte)dataArray[(i * byteSize)];
                        break;
                    case PctiDataTypes.Byte:
                        data[i] = dataArray[(i * byteSize)];
                        break;
                    case PctiDataTypes.Int16:
                        data[i] = PctiByteHelpers.GetInt16(dataArray, (i * byteSize), byteSize);
                        break;
                    case PctiDataTypes.Uint16:
                        data[i] = PctiByteHelpers.GetUInt16(dataArray, (i * byteSize), byteSize);
                        break;
                    case PctiDataTypes.Int32:
                        data[i] = PctiByteHelpers.GetInt32(dataArray, (i * byteSize), byteSize);
                        break;
                    case PctiDataTypes.Float:
                        data[i] = PctiByteHelpers.GetSingle(dataArray, (i * byteSize), byteSize);
                        break;
                    case PctiDataTypes.Double:
                        data[i] = PctiByteHelpers.GetDouble(dataArray, (i * byteSize));
                        break;
                    case PctiDataTypes.ARGB32bit:
                        // ARGB colours are read as a signed 32-bit int, so the whole packed colour
                        // becomes a single double.
                        data[i] = PctiByteHelpers.GetInt32(dataArray, (i * byteSize), byteSize);
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }

            return data;
        }

        /// <summary>
        /// Reads the layer data from a pcti data file
        /// </summary>
        private static double[] readPctiLayerDataFromFile(FileInfo fileInfo, int layerIndex,
            PctiDocumentInfo pctiDocumentInfo)
        {
            // read in data from file 
            // first figure out how big the array is needed

            long dataStartLocationInBytes = (long)32768 +
                                            pctiDocumentInfo.LengthInStringForm +
                                            pctiDocumentInfo.DataLayers[layerIndex].DataStartByteOffset;
            
            // For raw files the last layer ends just before the 16-byte checksum; e.g. in a
            // 50000-byte file its final data byte is at 49983.
            long dataEndLocationInBytes = pctiDocumentInfo.NumberOfLayers > (layerIndex + 1)
                ? (long)32768 + pctiDocumentInfo.LengthInStringForm +
                  pctiDocumentInfo.DataLayers[layerIndex + 1].DataStartByteOffset - 1
                : fileInfo.Length -
                  16 - 1;

            // Values must lie inside the file minus its checksum, so a bad offset in the info
            // section throws instead of reading the checksum or past the end.
            if (!isRangeInside(dataStartLocationInBytes,
                    dataEndLocationInBytes - dataStartLocationInBytes + 1,
                    fileInfo.Length - 16))
            {
                throw new InvalidDataException("Layer values lie outside the file data");
            }

            // Only the computed span is read from disk, not the whole file.
            byte[] dataArray =
                FileHelpers.ReadByteArrayFromDisk(fileInfo.FullName, (int)dataStartLocationInBytes,
                    (int)(dataEndLocationInBytes - dataStartLocationInBytes + 1));

            // From here raw and compressed layers share the same decoding.
            return readPctiLayerDataFromByteArray(dataArray, layerIndex, pctiDocumentInfo);
        }

        /// <summary>
        /// Reads the bitMask from a byte array
        /// </summary>
        private static BitArray readPctiBitMaskFromByteArray(byte[] bitMaskArray, PctiDocumentInfo pctiDocumentInfo)
        {
            // convert to BitArray
            BitArray bitMask = new BitArray(getNumberOfValues(pctiDocumentInfo));
            // The BitArray length is the grid cell count, which may be shorter than the padded
            // byte array holding the mask.
            bitMask.SetInternalArrayUsingBytes(bitMaskArray);

            return bitMask;
        }

        /// <summary>
        /// Reads the bitMask from a pcti data file
        /// </summary>
        private static BitArray readPctiBitMaskFromFile(string filename, int layerIndex,
            PctiDocumentInfo pctiDocumentInfo)
        {
            // first figure out how big the bit mask is
            int numberOfValues = getNumberOfValues(pctiDocumentInfo);

            // Same size rule as the compressed branch: one bit per cell, rounded up to whole
            // 32-bit ints.
            int bitMaskLengthInBytes = sizeof(int) * GetArrayLength(numberOfValues, (sizeof(int) * 8));

            // Moving onto reading the data! 
            long bitMaskStartLocationInBytes = (long)32768 +
                                               pctiDocumentInfo.LengthInStringForm +
                                               pctiDocumentInfo.DataLayers[layerIndex].BitmaskStartByteOffset;

            // The mask must end before the trailing checksum; the file length is read again here.
            if (!isRangeInside(bitMaskStartLocationInBytes, bitMaskLengthInBytes,
                    new FileInfo(filename).Length - 16))
            {
                throw new InvalidDataException("Bitmask lies outside the file data");
            }

            // read all of the bitMask data in and return
            var byteArray = FileHelpers.ReadByteArrayFromDisk(filename, (int)bitMaskStartLocationInBytes,
                bitMaskLengthInBytes);

            return readPctiBitMaskFromByteArray(byteArray, pctiDocumentInfo);
        }

        /// <summary>
        /// Converts the PctiLayerInfo section to a grid of doubles
        /// </summary>
        public static RasterStoreFast GetRasterStoreFromPcti(PctiLayerPreviewInfo pctiLayerPreviewInfo, out string errorMessage)
        {
            // Forwards the preview entry's file, layer index and compression method to the full
            // overload.
            return GetRasterStoreFromPcti(pctiLayerPreviewInfo.Filename, pctiLayerPreviewInfo.LayerIndex,
                pctiLayerPreviewInfo.CompressionMethod, out errorMessage);
        }

        /// <summary>
        /// Converts the PctiLayerInfo section to a grid of doubles
        /// </summary>
        public static RasterStoreFast GetRasterStoreFromPcti(string filename, int layerIndex,
            PctiCompressionMethods compressionMethod, out string errorMessage)
        {
            // The info section is read first because the layer reader and the raster builder both
            // need its georeference and layer list.
            var pctiDocumentInfo = ReadPctiDocumentInfoSection(filename, out errorMessage,
                compressionMethod);
            if (string.IsNullOrWhiteSpace(errorMessage) == false)
            {
                return null; // end with error
            }

            // read all of the layer data
            var pctiLayerData = ReadPctiLayerDataSection(filename, layerIndex, pctiDocumentInfo, out errorMessage);
            if (string.IsNullOrWhiteSpace(errorMessage) == false)
            {
                return null; // end with error
            }

            // errorMessage is empty at this point and is passed by ref so the builder can set it
            // for bad georeference.
            return getRasterStoreFromPcti(pctiLayerData, pctiDocumentInfo.DataLayers[layerIndex], pctiDocumentInfo,
                ref errorMessage);
        }

        /// <summary>
        /// Creates a raster store from a set of PctiData 
        /// </summary>
        private static RasterStoreFast getRasterStoreFromPcti(PctiLayerData pctiLayerData,
            PctiLayerInfo pctiLayerInfo, PctiDocumentInfo pctiDocumentInfo, ref string errorMessage)
        {
            // Zone and hemisphere both come from the stored SRID; the raster needs them for its
            // UTM fields.
            string utmNS = CoordsConvert.GetUtmNSFromSRID(pctiDocumentInfo.GeoreferenceInfo.SRID);
            int utmZone = CoordsConvert.GetUtmZoneFromSRID(pctiDocumentInfo.GeoreferenceInfo.SRID);

            // Any hemisphere value other than "N" or "S" is itself copied in as the error message.
            if ((utmNS != @"N") && (utmNS != @"S"))
            {
                errorMessage = utmNS;
            }
            else if (utmZone == -1)
            {
                errorMessage = @"An incorrect UTM Zone was encountered.";
            }

            // One check covers both the hemisphere and the zone failure set above.
            if (string.IsNullOrWhiteSpace(errorMessage) == false)
            {
                return null; // end with error
            }

            // create the raster store, prepopulating the key info
            RasterStoreFast rasterStore = new RasterStoreFast
            {
                RasterDataType = PctiWrite.ConvertPctiDataTypeToRasterDataType(pctiLayerInfo.DataType),
                RasterName = pctiLayerInfo.LayerName,
                Comments = pctiLayerInfo.Comments,
                Envelope = new Rect(pctiDocumentInfo.GeoreferenceInfo.Origin.X,
                    pctiDocumentInfo.GeoreferenceInfo.Origin.Y,
                    pctiDocumentInfo.GeoreferenceInfo.NumberOfColumns * pctiDocumentInfo.GeoreferenceInfo.PixelSize,
                    pctiDocumentInfo.GeoreferenceInfo.NumberOfRows * pctiDocumentInfo.GeoreferenceInfo.PixelSize),
                UTMNS = utmNS,
                UTMZone = utmZone,
                ActivityPeriodStart =
                    (pctiLayerInfo.Season.ActivityPeriod == null)
                        ? DateTime.MinValue
                        : pctiLayerInfo.Season.ActivityPeriod.StartDate,
                ActivityPeriodEnd =
                    (pctiLayerInfo.Season.ActivityPeriod == null)
                        ? DateTime.MaxValue
                        : pctiLayerInfo.Season.ActivityPeriod.EndDate
            };

            // Only layers with no index or a single index can be converted; any other index type
            // throws out of GetRasterStoreFromPcti, which does not catch it.
            switch (pctiLayerInfo.DataIndex.IndexType)
            {
                case IndexTypes.NoIndex:
                    // handle directly
                    rasterStore.Grid = pctiLayerData.GetDataAsGrid(pctiDocumentInfo.GeoreferenceInfo.NumberOfColumns,
                        pctiDocumentInfo.GeoreferenceInfo.NumberOfRows, rasterStore.NullValue);
                    rasterStore.DataUnits = pctiLayerInfo.DataUnit;
                    break;

                case IndexTypes.Single: 
                    // need to parse through index values here!
                    var pctiDataIndex =
                        pctiLayerInfo.DataIndex;

                    // For indexed layers the grid first holds the stored index codes.
                    var grid = pctiLayerData.GetDataAsGrid(pctiDocumentInfo.GeoreferenceInfo.NumberOfColumns,
                        pctiDocumentInfo.GeoreferenceInfo.NumberOfRows, rasterStore.NullValue);

                    // parse to find out if data needs to be converted to an index
                    
                    // create index list in grid
                    if (pctiDataIndex.IndexDataType[0] == PctiDataTypes.String)
                    {
                        rasterStore.DataIndex = new Dictionary<string, double>(); 
                        foreach (var indexEntry in pctiDataIndex.Index)
                        {
                            rasterStore.DataIndex.Add(indexEntry.Value[0], indexEntry.Key);
                        }
                    }
                    else
                    {
                        // have to convert values into an index; it's fast
                        rasterStore.DataIndex = new Dictionary<string, double>();
                        var numberOfRows = pctiDocumentInfo.GeoreferenceInfo.NumberOfRows;
                        var numberOfColumns = pctiDocumentInfo.GeoreferenceInfo.NumberOfColumns;
                        // NullValue is read before and after switching RasterDataType to Double,
                        // so cells holding the old null value get the null value that matches the
                        // new type.
                        var nullValue = rasterStore.NullValue;
                        rasterStore.RasterDataType = RasterDataTypes.Double;
                        var newNullValue = rasterStore.NullValue;
                        // The grid is indexed [column, row]; each non-null code is rounded to the
                        // nearest whole number, midpoints away from zero (2.5 becomes 3), and
                        // replaced by the first matching index entry's value converted to double.
                        for (var col = 0; col < numberOfColumns; col++)
                        {
                            for (var row = 0; row < numberOfRows; row++)
                            {
                                if (grid[col, row] == nullValue)
                                {
                                    grid[col, row] = newNullValue;
                                }
                                else
                                {
                                    // need to convert value!!
                                    grid[col, row] = Convert.ToDouble(
                                        pctiDataIndex.Index.Where(k => k.Key == Math.Round(grid[col, row], 0, MidpointRounding.AwayFromZero))
                                            .First().Value[0]);
                                }
                            }
                        }
                    }

                    // The grid is assigned only after every cell has been converted.
                    rasterStore.Grid = grid;
                    break;
                default:
                    throw new Exception(
                        @"Sorry, the program is not sufficiently advanced yet to be able to handle multi-index pcti data layers");
            }
            
            // create rasterStore.ColorTableList from PCTI Color Tables (discrete ONLY!)
            if ((pctiLayerInfo.ColorTable.Discrete != null) &&
                (pctiLayerInfo.ColorTable.Discrete.ColorTableEntries.Count > 0))
            {
                // A non-empty discrete table becomes both the discrete colour list and, scaled by
                // the store's ZStatistics, the continuous table; ColorTable must be non-null.
                rasterStore.ColorTableList =
                    CreateDiscreteColorTableFromPctiDiscreteColorTable(pctiLayerInfo.ColorTable.Discrete.ColorTableEntries);
                rasterStore.ContinuousColorTable =
                    new ContinuousColorTables(rasterStore.ZStatistics, rasterStore.ColorTableList, false);
            }
            else
            {
                // Reached only when the discrete table is missing or empty, so the helper takes
                // its continuous branch.
                rasterStore.ContinuousColorTable =
                    CreateContinuousColorTableFromPctiColorTables(pctiLayerInfo.ColorTable);
            }

            return rasterStore;
        }

        
        /// <summary>
        /// Builds a 256-entry continuous table either from discrete entries (the only path that
        /// uses min and max, which default to the full double range) or by copying the continuous
        /// intensity arrays.
        /// </summary>
        public static ContinuousColorTables CreateContinuousColorTableFromPctiColorTables(
            PctiColorTables pctiColorTables, double min = double.MinValue,
            double max = double.MaxValue)
        {
            var continuousColorTable = new ContinuousColorTables();

            if ((pctiColorTables.Discrete != null) && (pctiColorTables.Discrete.ColorTableEntries.Count > 0))
            {
                // read discrete color table
                continuousColorTable =
                    CreateContinuousColorTableFromPctiDiscreteColorTable(
                        pctiColorTables.Discrete, min, max);
            }
            else
            {
                int[] redArray = new int[256];
                int[] greenArray = new int[256];
                int[] blueArray = new int[256];

                // Entry z reads source index (int)(255 * (z - 1) / 255), which is z - 1 in exact
                // arithmetic; e.g. z = 1 reads entry 0 and z = 255 reads entry 254, so the
                // source's entry 255 is never used and the arrays need at least 255 entries.
                for (var z = 1; z < 256; z++)
                {
                    // entry 0 is left empty; it is interpreted as null
                    redArray[z] =
                        pctiColorTables.Continuous.RedIntensity[(int)((255.0) * ((z - 1.0) / 255.0))];
                    greenArray[z] =
                        pctiColorTables.Continuous.GreenIntensity[(int)((255.0) * ((z - 1.0) / 255.0))];
                    blueArray[z] =
                        pctiColorTables.Continuous.BlueIntensity[(int)((255.0) * ((z - 1.0) / 255.0))];
                }

                continuousColorTable.ColorTableRed = redArray;
                continuousColorTable.ColorTableGreen = greenArray;
                continuousColorTable.ColorTableBlue = blueArray;
            }

            return continuousColorTable;
        }

        /// <summary>
        /// Discrete entries are turned into a list first, then wrapped with the given min and max.
        /// </summary>
        public static ContinuousColorTables CreateContinuousColorTableFromPctiDiscreteColorTable(
            PctiColorTablesDiscrete pctiColorTablesDiscrete, double min, double max)
        {
            var discreteColorTable =
                CreateDiscreteColorTableFromPctiDiscreteColorTable(pctiColorTablesDiscrete.ColorTableEntries);
            return new ContinuousColorTables(min, max, discreteColorTable, true);
        }

        public static List<DiscreteColorTableEntry>
            CreateDiscreteColorTableFromPctiDiscreteColorTable(List<PctiColorTableEntry> entries)
        {
            // The output keeps the input's order and count, with capacity preset to that count.
            var discreteColorTable = new List<DiscreteColorTableEntry>(entries.Count);

            foreach (var pctiEntry in entries)
            {
                // Range and RGB are copied as they are, and the last argument is always 255.
                discreteColorTable.Add(new DiscreteColorTableEntry(pctiEntry.MinimumValue, pctiEntry.MaximumValue,
                    pctiEntry.RedIntensity, pctiEntry.GreenIntensity, pctiEntry.BlueIntensity, 255));
            }

            return discreteColorTable;
        }

        /// <summary>
        /// Returns the number of cells in the layer grid
        /// </summary>
        private static int getNumberOfValues(PctiDocumentInfo pctiDocumentInfo)
        {
            // Cell count is columns times rows; negative dimensions are rejected, while a zero
            // dimension gives 0 cells.
            int columns = pctiDocumentInfo.GeoreferenceInfo.NumberOfColumns;
            int rows = pctiDocumentInfo.GeoreferenceInfo.NumberOfRows;
            if (columns < 0 || rows < 0)
            {
                throw new InvalidDataException("Invalid grid dimensions");
            }

            // The multiplication is checked, so a grid larger than int.MaxValue cells throws
            // OverflowException instead of wrapping to a wrong mask size.
            return checked(columns * rows);
        }

        /// <summary>
        /// Returns true when the range [start, start + length) lies within [0, total)
        /// </summary>
        private static bool isRangeInside(long start, long length, long total)
        {
            // Written as start <= total - length so that start + length cannot overflow; e.g.
            // start 100, length 50 passes with total 150 but fails with total 149, and a
            // zero-length range exactly at total passes.
            return start >= 0 && length >= 0 && start <= total - length;
        }

        /// <summary>
        /// Checks to see if the MD5Hash of the file is correct
        /// </summary>
        private static bool pctiMD5HashIsCorrect(string filename)
        {
            // read MD5Hash entire file is read in!!
            if (File.Exists(filename))
            {
                // The whole file is read into memory to check its hash; a missing file returns
                // false.
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(filename);
                using (System.IO.FileStream fileReader = new System.IO.FileStream(fileInfo.FullName, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read))
                {
                    /// read file in
                    byte[] dataBuffer = new byte[fileReader.Length];
                    var bytesLeftToRead = (int)fileReader.Length;
                    int fileOffSet = 0;
                    while (bytesLeftToRead > 0)
                    {
                        // Short reads are handled by advancing the offset; a zero return stops the
                        // loop and leaves the rest of the buffer as zeros.
                        int numberOfBytesRead = fileReader.Read(dataBuffer, fileOffSet, bytesLeftToRead);
                        if (numberOfBytesRead == 0)
                        {
                            break;
                        }
                        fileOffSet += numberOfBytesRead;
                        bytesLeftToRead -= numberOfBytesRead;
                    }

                    //////////////////////////////////////////////
                    // check to see if the file is corrupted / if the checksum is bad
                    if (CryptoHelpers.IsHashCorrect(dataBuffer))
                    {
                        // CryptoHelpers.IsHashCorrect is given the full buffer, checksum included,
                        // and decides on its own what part of it to hash.
                        return true; // totally all good! 
                    }
                }
            }
            return false;
        }
    }
}
