/*
 * Holds one layer's pixels as a bitmask of which pixels have values plus a packed array of only
 * those values. GetDataBytes encodes the values at a fixed width taken from
 * PctiDataTypesByteSizes. GetAllBytes places the mask bytes in front of those values.
 * GetDataAsGrid reverses the packing: it walks the mask in row-major order, consumes Data in step
 * with the set bits and fills every other cell with a null value.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using CommonLib;
using CommonLib.HelperCode;

namespace VelroRa.HelperCode.FileComponents {
    public class PctiLayerData {

        public PctiLayerData(BitArray bitMask, double[] data) {
            BitMask = bitMask;
            Data = data;
        }

        /// <summary>
        /// List of all the bits
        /// </summary>
        public BitArray BitMask { get; set; }

        /// <summary>
        /// Values of the pixels that are set in the bitmask.
        /// </summary>
        public double[] Data { get; set; }

        public byte[] BitMaskBytes => this.BitMask.GetInternalByteArray();

        public byte[] GetDataBytes(PctiDataTypes layerDataType) {
            // Width per value; a type missing from Sizes throws here before the switch runs. For
            // example, three values as Int16 give a 6-byte buffer, with value i at offset 2*i.
            var size = PctiDataTypesByteSizes.Sizes[layerDataType];
            var len = this.Data.Length;
            var bytes = new byte[size * len];
            var pos = 0;

            // Each Convert.ToX rounds the double to the nearest integer, with halves going to even
            // (2.5 becomes 2), and throws OverflowException when the value is out of the target
            // range. BitConverter writes the bytes in the machine's byte order.
            for (int i = 0; i < len; i++, pos += size) {
                switch (layerDataType) {
                    case PctiDataTypes.String:
                        throw new NotSupportedException();
                    case PctiDataTypes.Bit:
                        throw new NotSupportedException();
                    case PctiDataTypes.Sbyte:
                        // The unchecked cast keeps the two's-complement bit pattern, so -1 is
                        // stored as 0xFF.
                        bytes[pos] = unchecked((byte)Convert.ToSByte(Data[i]));
                        break;
                    case PctiDataTypes.Byte:
                        bytes[pos] = Convert.ToByte(Data[i]);
                        break;
                    case PctiDataTypes.Int16:
                        Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToInt16(Data[i])), 0, bytes, pos, size);
                        break;
                    case PctiDataTypes.Uint16:
                        Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToUInt16(Data[i])), 0, bytes, pos, size);
                        break;
                    case PctiDataTypes.Int32:
                        Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToInt32(Data[i])), 0, bytes, pos, size);
                        break;
                    case PctiDataTypes.Uint32:
                        Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToUInt32(Data[i])), 0, bytes, pos, size);
                        break;
                    case PctiDataTypes.Int64:
                        Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToInt64(Data[i])), 0, bytes, pos, size);
                        break;
                    case PctiDataTypes.Uint64:
                        Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToUInt64(Data[i])), 0, bytes, pos, size);
                        break;
                    case PctiDataTypes.Float:
                        Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToSingle(Data[i])), 0, bytes, pos, size);
                        break;
                    case PctiDataTypes.Double:
                        Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToDouble(Data[i])), 0, bytes, pos, size);
                        break;
                    case PctiDataTypes.RGB24bit:
                        throw new NotSupportedException();
                    case PctiDataTypes.ARGB32bit:
                        // ARGB values are written as the 4 bytes of an Int32.
                        Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToInt32(Data[i])), 0, bytes, pos, size);
                        break;
                    default:
                        break;
                }

            }
            return bytes;
        }

        /// <summary>
        /// The result is the mask bytes followed directly by the data bytes, so its length is the
        /// mask byte length plus Data.Length * size.
        /// </summary>
        public byte[] GetAllBytes(PctiDataTypes layerDataType) {
            var maskBytes = BitMaskBytes;
            var dataBytes = GetDataBytes(layerDataType);
            byte[] allBytes = new byte[maskBytes.Length + dataBytes.Length];
            Buffer.BlockCopy(maskBytes, 0, allBytes, 0, maskBytes.Length);
            Buffer.BlockCopy(dataBytes, 0, allBytes, maskBytes.Length, dataBytes.Length);
            return allBytes;
        }

        /// <summary>
        /// Determine the number of data values
        /// </summary>
        public int NumberOfNonNullPixels => BitMask.Cast<bool>().Where(m => m).Count();

        /// <summary>
        /// The grid is indexed [column, row]. Mask bit i is pixel i in row-major order: with
        /// columnCount 3, i = 7 gives row 2, column 1.
        /// </summary>
        public double[,] GetDataAsGrid(int columnCount, int rowCount, double nullValue) {
            var grid = new double[columnCount, rowCount];
            var di = 0;
            bool showedError = false;

            for (int i = 0; i < this.BitMask.Length; i++) {
                var wholeRow = (int)Math.Floor(1D * i / columnCount);
                var columnI = i - wholeRow * columnCount;

                if (this.BitMask[i]) {
                    // If the mask has more set bits than Data has values, the extra pixels get
                    // nullValue. The error is logged and shown only once per call.
                    if (di < 0 || di >= this.Data.Length) {
                        if (!showedError) {
                            Telemetry.Error($"Tried to read beyond the length of the data array. (i={columnI})");
                            MessageBoxHelper.ShowNonblocking("This TCI file contains inconsistently sized surface data - one or more of the surfaces will be invalid.", "TCI export error", MessageBoxButton.OK, MessageBoxImage.Error);
                            showedError = true;
                        }
                        grid[columnI, wholeRow] = nullValue;
                        continue;
                    }

                    // di advances only on set bits, so Data stays aligned with the set pixels in
                    // mask order.
                    grid[columnI, wholeRow] = this.Data[di];
                    di++;
                    continue;
                }

                // Pixels whose mask bit is clear get nullValue.
                grid[columnI, wholeRow] = nullValue;
            }

            return grid;
        }
    }
}
