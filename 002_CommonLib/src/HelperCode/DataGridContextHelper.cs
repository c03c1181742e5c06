/*
 * Lets a DataGrid's DataContext reach its columns, which sit outside the visual tree and so do not
 * inherit it. The static constructor registers DataContext on DataGridColumn and hooks DataGrid's
 * change callback, which copies each new DataContext onto the grid's current columns.
 */
using System.Windows;
using System.Windows.Controls;

namespace CommonLib.HelperCode
{
    // http://stackoverflow.com/questions/2245024/can-datacontext-be-inherited-by-datagridtemplatecolumn
    public class DataGridContextHelper
    {
        static DataGridContextHelper()
        {
            FrameworkElement.DataContextProperty.AddOwner(
                typeof(DataGridColumn));

            FrameworkElement.DataContextProperty.OverrideMetadata(
                typeof(DataGrid), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits,
                    OnDataContextChanged));
        }

        public static void OnDataContextChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = d as DataGrid;
            if (grid != null)
            {
                foreach (DataGridColumn column in grid.Columns)
                {
                    // Only columns present at the moment of the change are updated; a column added
                    // later gets nothing until the DataContext changes again.
                    column.SetValue(FrameworkElement.DataContextProperty, e.NewValue);
                }
            }
        }
    }
}
