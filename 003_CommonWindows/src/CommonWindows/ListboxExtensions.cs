using System;
using System.Windows.Controls;

namespace CommonWindows
{
    /// <summary>
    /// Extensions for working with WPF Listboxes.
    /// </summary>
    public static class ListboxExtensions
    {
        /// <summary>
        /// A very common task when working a list box, this toggles the selection of all values.
        /// - Will do nothing if the listbox does not support multiple selections.
        /// - Will use the base WPF listbox features for checking if items has been selected.
        /// </summary>
        public static void ToggleSelection(this ListBox list)
        { 
            if (list.SelectionMode == SelectionMode.Single)
            {
                return;
            }

            if (list.SelectedItems.Count == list.Items.Count)
            {
                list.UnselectAll();
            }
            else
            {
                list.SelectAll();
            }
        }
    }
}
