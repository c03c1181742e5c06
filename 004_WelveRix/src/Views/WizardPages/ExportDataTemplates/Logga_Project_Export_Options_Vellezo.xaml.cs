/*
 * Lets the user choose or create grower, farm and field folders under the application's root save
 * folder for a project export. A FolderWatcher over that folder lives from Loaded to Unloaded, and
 * each of its collection changes re-filters the watched tree into ManagedFiles. Each sync also
 * tries to preselect the folders that hold the open project file. The save handlers validate a
 * typed name and reuse an existing folder of that name regardless of case; otherwise they add a
 * directory item, re-sync and select it. Farms go under the selected grower and fields under the
 * selected farm, so creation follows that order.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using WelveRix.Models;
using ImportExportLib;
using NGettext.Wpf;
using FileItem = CommonWindows.HelperCode.FileItem;

namespace WelveRix.Views.WizardPages.ExportDataTemplates
{
    public partial class Logga_Project_Export_Options_Vellezo : UserControl
    {
        public ObservableCollection<FolderWatcherItem> ManagedFiles { get; } = new ObservableCollection<FolderWatcherItem>();
        public LoggaProject_Export Export => (LoggaProject_Export)DataContext;
        public string ManagedFilesPath => AppModel.Instance.ApplicationSettings.RootSaveFolder;

        public Logga_Project_Export_Options_Vellezo()
        {
            InitializeComponent();

            Loaded += logga_Project_Export_Options_Vellezo_Loaded;
        }

        private void logga_Project_Export_Options_Vellezo_Loaded(object sender, RoutedEventArgs e)
        {
            FolderWatcher = new FolderWatcher(ManagedFilesPath);
            FolderWatcher.CollectionChanged += syncFilteredItems;

            // Unloaded is hooked only here, so its handler always finds a FolderWatcher that
            // Loaded created.
            Unloaded += logga_Project_Export_Options_Vellezo_Unloaded;

            syncFilteredItems(null, null);
        }

        private void logga_Project_Export_Options_Vellezo_Unloaded(object sender, RoutedEventArgs e)
        {
            FolderWatcher.CollectionChanged -= syncFilteredItems;
            FolderWatcher.Dispose();

            Unloaded -= logga_Project_Export_Options_Vellezo_Unloaded;
        }

        public FolderWatcher FolderWatcher { get; set; }

        private void syncFilteredItems(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Invoke runs the body synchronously on the UI thread, which ManagedFiles and the
            // selector controls need whichever thread raised CollectionChanged; the save handlers
            // also call this directly.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {        
                // Directory items with Depth below 3 and file items with Depth exactly 3 are kept;
                // a directory at depth 3 or a file at depth 2 is dropped.
                var filteredItems = FolderWatcher.Items.CloneAndFilter(item =>
                    item is DirectoryItem && item.Depth < 3 ||
                    item is FileItem && item.Depth == 3).ToList();

                //Update list of managed files and chose the current file if managed
                ManagedFiles.SyncWith(filteredItems);
                // Any exception during this lookup is swallowed, leaving the selectors as they
                // were while ManagedFiles stays synced.
                try
                {
                    // Files are gathered from the Items of each child directory of the filtered
                    // entries. A file whose Path equals the open project's filename has its
                    // parent, grandparent and great-grandparent selected as field, farm and
                    // grower.
                    var files = filteredItems.SelectMany(m => (m as DirectoryItem).ChildDirectories).ToList().
                        SelectMany(m => m.Items).Where(m => m is FileItem).ToList().Cast<FileItem>();
                    var currentPath = AppModel.Instance.ProjectVariables.Temp.ProjectFilename;
                    if (!string.IsNullOrEmpty(currentPath))
                    {
                        var currentItem = files.FirstOrDefault(f => f.Path == currentPath);
                        if (currentItem != null)
                        {
                            GrowerSelector.SelectedItem = currentItem.Parent.Parent.Parent;
                            FarmSelector.SelectedItem = currentItem.Parent.Parent;
                            FieldSelector.SelectedItem = currentItem.Parent;
                        }
                    }

                }
                catch
                {
                }
            }));
        }

        private void saveNewGrower(object sender, RoutedEventArgs e)
        {
            var input = GrowerNewTextbox.Text.Trim();
            if (!checkNameIsValid(input, Path.GetInvalidFileNameChars()))
                return;


            // The duplicate check ignores case, so typing "north" when "North" exists selects the
            // existing grower instead of adding one.
            var newItem = ManagedFiles.FirstOrDefault(f => f.Name.Equals(input, StringComparison.InvariantCultureIgnoreCase));
            if (newItem == null)
            {
                // Only the returned item's Path is used afterwards, because the object to select
                // must come from the re-synced ManagedFiles.
                var dirItem = FolderWatcher.Items.AddR(new DirectoryItem()
                {
                    Name = input,
                    Path = System.IO.Path.Combine(ManagedFilesPath, input)
                });
                // Now add dir and re-sync

                syncFilteredItems(null, null);
                newItem = ManagedFiles.FirstOrDefault(d => d.Path == dirItem.Path);
            }

            // Showing the selector again reverses the collapse that showCreate applies to the
            // selector held in a button's Tag.
            GrowerSelector.Visibility = Visibility.Visible;
            GrowerSelector.SelectedItem = newItem;
        }
        private void saveNewFarm(object sender, RoutedEventArgs e)
        {
            var dir = GrowerSelector.SelectedItem as DirectoryItem;

            if (dir != null)
            {
                var input = FarmNewTextbox.Text.Trim();
                if (!checkNameIsValid(input, Path.GetInvalidFileNameChars()))
                    return;

                var newItem = dir.Items?.FirstOrDefault(f => f.Name.Equals(input, StringComparison.InvariantCultureIgnoreCase));
                if (newItem == null)
                {
                    DirectoryItem dirItem;
                    try
                    {
                        // Only ArgumentException, which DirectoryInfo throws for a path it cannot
                        // accept, becomes the error message; other exceptions propagate.
                        dirItem = new DirectoryItem(new DirectoryInfo(System.IO.Path.Combine(dir.Path, input)));
                    }
                    catch (ArgumentException)
                    {
                        MessageBoxHelper.ShowNonblocking(Translation._("Unable to create directory. There might be illegal characters in one of the names (farm,grower,field)"),
                            Translation._("Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }

                    (dir.Reference as DirectoryItem).AddFakeItem(dirItem);
                    // Now add dir and re-sync
                    syncFilteredItems(null, null);
                    // The new folder is attached through the grower's Reference, and after the
                    // re-sync the entry to select is found by Path among the grower's Items.
                    newItem = dir.Items.FirstOrDefault(d => d.Path == dirItem.Path);
                }

                FarmSelector.Visibility = Visibility.Visible;
                FarmSelector.SelectedItem = newItem;
            }
            else
            {
                Telemetry.Error("Somehow couldn't find dir");
            }
        }

        private void saveNewField(object sender, RoutedEventArgs e)
        {
            var farm = FarmSelector.SelectedItem as DirectoryItem;
            // Field creation needs the selected farm's Reference to be a DirectoryItem; otherwise
            // only an error is logged through Telemetry.
            var farmDir = farm?.Reference as DirectoryItem;

            if (farmDir != null)
            {
                var input = FieldNewTextbox.Text.Trim();
                if (!checkNameIsValid(input, Path.GetInvalidFileNameChars()))
                    return;

                var newItem = farm.Items.FirstOrDefault(f => f.Name.Equals(input, StringComparison.InvariantCultureIgnoreCase));
                if (newItem == null)
                {
                    DirectoryItem dirItem;
                    try
                    {
                        // Unlike the farm case, any exception while building the path shows the
                        // error message and stops.
                        dirItem = new DirectoryItem(new DirectoryInfo(System.IO.Path.Combine(farmDir.Path, input)));
                    }
                    catch
                    {
                        MessageBoxHelper.ShowNonblocking(Translation._("Unable to create directory. There might be illegal characters in one of the names (farm,grower,field)"),
                            Translation._("Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }

                    farmDir.AddFakeItem(dirItem);
                    // Now add dir and re-sync
                    syncFilteredItems(null, null);
                    newItem = farm.Items.FirstOrDefault(d => d.Path == dirItem.Path);
                }

                FieldSelector.Visibility = Visibility.Visible;
                FieldSelector.SelectedItem = newItem;
            }
            else
            {
                Telemetry.Error("Somehow couldn't find dir");
            }
        }

        private bool checkNameIsValid(string text, char[] invalidLetters)
        {
            // Blank or whitespace-only names are rejected with a prompt. Otherwise each offending
            // character is listed once, so "a<b<c" reports only "<".
            if (string.IsNullOrWhiteSpace(text))
            {
                MessageBoxHelper.ShowNonblocking(Translation._("You need to enter a name"));
                return false;
            }

            var letters = text.Where(t => invalidLetters.Contains(t));
            if (letters.Any())
            {
                MessageBoxHelper.ShowNonblocking(Translation._("You can't have that in the name.")
                                                 + "(" + string.Join(",", letters.Distinct()) + ")" + Environment.NewLine +
                                                 Translation._("Please type something else in."));
                return false;
            }
            return true;
        }

        private void showCreate(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag holds the selector to collapse; hideCreate below makes it
            // visible again.
            var box = (sender as Button).Tag as ComboBox;
            box.Visibility = Visibility.Collapsed;
        }
        private void hideCreate(object sender, RoutedEventArgs e)
        {
            var box = (sender as Button).Tag as ComboBox;
            box.Visibility = Visibility.Visible;
        }
    }
}
