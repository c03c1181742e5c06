/*
 * Moves a BitArray's bits to and from int and byte arrays, counts set bits and prints the bits as
 * a tab-separated grid. getInternalArray copies the bits into 32-bit words, which the counting and
 * export methods read. setInternalArray writes words back into the caller's own instance. Ints
 * become bytes four at a time through BitConverter, so bytes from GetInternalByteArray can be
 * passed back to SetInternalArrayUsingBytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CommonLib.HelperCode
{
   /// <summary>
   /// Useful Bit Array things.
   /// </summary>
   public static class BitArrayExtensions
   {
      // The bits as 32-bit words, lowest bit first (BitArray's own layout), through its public API.
      static int[] getInternalArray(BitArray array)
      {
         // Rounds up to whole words, so 33 bits need 2 ints; bits past Length in the last word
         // stay zero.
         var ret = new int[(array.Length + 31) / 32];
         array.CopyTo(ret, 0);
         return ret;
      }

      // Replaces every bit; the array keeps its length (bits past intArray become false).
      static void setInternalArray(BitArray bitArray, int[] intArray)
      {
         // Setting Length truncates or pads the copy to the target's size, which the Or call
         // needs, since BitArray.Or rejects arrays of different lengths.
         var source = new BitArray(intArray) { Length = bitArray.Length };
         // Clearing and then Or-ing fills the caller's existing instance in place rather than
         // returning a new array.
         bitArray.SetAll(false);
         bitArray.Or(source);
      }

      public static IEnumerable<int> GetInternalValues(this BitArray array)
      {
         var ret = getInternalArray(array);
         return ret;
      }

      public static byte[] GetInternalByteArray(this BitArray array)
      {
         var ret = Int32ArrayToByteArray(array.GetInternalValues().ToArray());
         return ret;
      }

      public static void SetInternalArrayUsingBytes(this BitArray array, byte[] byteArray)
      {
         var intArray = ByteArrayToInt32Array(byteArray);
         setInternalArray(array, intArray);
      }

      public static void SetInternalArrayUsingInts(this BitArray array, int[] intArray)
      {
         setInternalArray(array, intArray);
      }

      public static byte[] Int32ArrayToByteArray(int[] array)
      {
         byte[] retValue = new byte[array.Length * 4];
         for (int i = 0; i < array.Length; i++)
         {
            // Each int becomes four bytes in the machine's byte order, so the int 1 gives 01 00 00
            // 00 on little-endian hardware.
            Buffer.BlockCopy(BitConverter.GetBytes(array[i]), 0, retValue, i * 4, 4);
         }
         return retValue;
      }

      public static int[] ByteArrayToInt32Array(byte[] array)
      {
         // Integer division drops trailing bytes that do not fill a whole int, so 7 bytes yield 1
         // int.
         int[] retValue = new int[array.Length / 4];
         for (int i = 0; i < retValue.Length; i++)
         {
            retValue[i] = BitConverter.ToInt32(array, i * 4);
         }
         return retValue;
      }

      public static int CountSetBits(this BitArray bitArray)
      {
         int result = 0;
         var array = getInternalArray(bitArray);
         int length = bitArray.Length;
         for (int i = 0; i < length; i++)
         {
            if ((array[i / 32] & (1 << (i % 32))) != 0)
            {
               result++;
            }
         }
         return result;
      }

      /// <summary>
      /// Counts the number of set bits up to and including the given index.
      /// </summary>
      public static int CountSetBitsUpToAndIncluding(this BitArray bitArray, int index)
      {
         int result = 0;
         var array = getInternalArray(bitArray);
         int length = index + 1;
         for (int i = 0; i < length; i++)
         {
            if ((array[i / 32] & (1 << (i % 32))) != 0)
            {
               result++;
            }
         }
         return result;
      }

      public static string ToExcel(this BitArray bitArray, int nx, int ny)
      {
         StringBuilder retValue = new StringBuilder();
         int n = 0;
         for (int y = 0; y < ny; y++)
         {
            for (int x = 0; x < nx; x++)
            {
               // Bits are read row by row, with n running from 0 to nx*ny-1, so nx*ny must not
               // exceed Length or the indexer throws. A set bit prints as 1 and a clear bit as an
               // empty cell.
               if (bitArray[n++])
               {
                  retValue.Append("1\t");
               }
               else
               {
                  retValue.Append("\t");
               }
            }
            retValue.AppendLine();
         }
         return retValue.ToString();
      }

   }
}
