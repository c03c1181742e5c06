/*
 * Cancels a DataGrid's pending edit in two calls, first the current cell and then its row. It
 * returns the same grid, so calls can be chained.
 */
using System.Windows.Controls;
namespace CommonLib.HelperCode
{
    public static class DataGridExtensions
    {
        public static T CancelAllEdits<T>(this T grid) where T : DataGrid
        {
            // cancel the edit of the current cell
            grid.CancelEdit();
            // second time - the first (above) just cancels the current cell,
            // so now, cancel the row you were working on.
            grid.CancelEdit();

            return grid;
        }
    }
}
