/*
 * Holds a rectangular extent together with the column and row counts for a layer subset.
 */
using System.Windows;

namespace CommonLib.HelperCode
{
    public class LayerSubsetParams
    {
        public Rect Envelope { get; set; }

        public int NumberOfColumns { get; set; }

        public int NumberOfRows { get; set; }
    }
}
