/*
 * Orders strings so that digit runs compare by number, putting "File9" before "File10". The two
 * non-generic comparers pass each pair's ToString text to the Windows function StrCmpLogicalW, and
 * the descending one swaps the arguments. NaturalSortComparer<T> instead splits each string into
 * text and digit parts, caches each split, and compares part by part.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace CommonLib.HelperCode
{
    public class NaturalComparerAscending : IComparer
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string strA, string strB);

        public int Compare(object x, object y)
        {
            if (x != null && y != null)
            {
                return StrCmpLogicalW(x.ToString(), y.ToString());
            }

            // Reached when either side is null, and the default comparer decides with the
            // arguments in their original order.
            return Comparer<object>.Default.Compare(x, y);
        }
    }

    public class NaturalComparerDescending : IComparer
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string strA, string strB);

        public int Compare(object x, object y)
        {
            if (x != null && y != null)
            {
                return StrCmpLogicalW(y.ToString(), x.ToString());
            }

            // A null on either side skips the swap, so nulls sort the same way as in the ascending
            // comparer.
            return Comparer<object>.Default.Compare(x, y);
        }
    }

    /// <summary>
    /// Natural Sort comparer Implementation as an IComparer
    /// </summary>
    public class NaturalSortComparer<T> : IComparer<string>, IDisposable
    {
        #region - fields -

        private readonly bool isAscending;

        #endregion - fields -

        #region - constructors -

        public NaturalSortComparer(bool inAscendingOrder = true)
        {
            this.isAscending = inAscendingOrder;
        }

        #endregion - constructors -

        #region - IComparer<string> methods -

        /// <summary>
        /// Cache of split results, keyed by the original string. It grows with each distinct string
        /// compared and is emptied only by Dispose.
        /// </summary>
        private Dictionary<string, string[]> table = new Dictionary<string, string[]>();

        int IComparer<string>.Compare(string x, string y)
        {
            if (x == y)
            {
                return 0;
            }

            if (!table.TryGetValue(x, out var x1))
            {
                // Spaces are removed first, so "A 1" and "A1" split alike and compare equal. The
                // capturing group keeps the digit runs in the result, so "File10" becomes "File",
                // "10", "".
                x1 = Regex.Split(x.Replace(" ", ""), "([0-9]+)");
                table.Add(x, x1);
            }

            if (!table.TryGetValue(y, out var y1))
            {
                y1 = Regex.Split(y.Replace(" ", ""), "([0-9]+)");
                table.Add(y, y1);
            }

            int returnVal;

            // The first differing part decides. "File9" and "File10" differ at part 1, where 9 <
            // 10 gives -1 in ascending order.
            for (int i = 0; i < x1.Length && i < y1.Length; i++)
            {
                if (x1[i] != y1[i])
                {
                    returnVal = PartCompare(x1[i], y1[i]);
                    return this.isAscending ? returnVal : -returnVal;
                }
            }
            // If every shared part matches, the string with fewer parts sorts first.
            if (y1.Length > x1.Length)
            {
                returnVal = -1;
            }
            else if (x1.Length > y1.Length)
            {
                returnVal = 1;
            }
            else
            {
                returnVal = 0;
            }
            return this.isAscending ? returnVal : -returnVal;
        }

        private static int PartCompare(string left, string right)
        {
            // Parts compare as numbers only when both parse as int. Otherwise, including digit
            // runs too long for int, they compare as strings.
            if (!int.TryParse(left, out int x))
                return left.CompareTo(right);

            if (!int.TryParse(right, out int y))
                return left.CompareTo(right);

            return x.CompareTo(y);
        }

        #endregion - IComparer<string> methods -

        /// <summary>
        /// After this the cache is null, so the comparer can't be used again.
        /// </summary>
        public void Dispose()
        {
            table.Clear();
            table = null;
        }
    }
}
