/*
 * Lets the user pick or create grower and farm folders from a live view of the root save folder.
 * On load a FolderWatcher is created over that folder, and each of its change events refilters its
 * items into ManagedFiles, which feeds the grower list, while the farm list binds to the chosen
 * grower's Items. Creating a grower or farm adds a directory item, resyncs, then selects the
 * matching item by path. Unloading detaches the change handler and disposes the watcher.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using WelveRix.Models;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WelveRix.Views.WizardPages.ExportDataTemplates
{
	/// <summary>
	/// Interaction logic for Shape_JD_Export_Options_Vellezo.xaml
	/// </summary>
	public partial class Shape_JD_Export_Options_Vellezo : UserControl
	{
		/// <summary>
		/// Direct cast, so a DataContext of any other type throws InvalidCastException when this is
		/// read.
		/// </summary>
		public ImportExportLib.UploadToJD_Boundary_Export Export => (ImportExportLib.UploadToJD_Boundary_Export)DataContext;

		/// <summary>
		/// Read from the settings on every access, so the watcher root and new grower paths follow
		/// the current setting.
		/// </summary>
		public string ManagedFilesPath => AppModel.Instance.ApplicationSettings.RootSaveFolder;
		public ObservableCollection<FolderWatcherItem> ManagedFiles { get; } = new();

		public Shape_JD_Export_Options_Vellezo()
		{
			InitializeComponent();

			Loaded += shape_JD_Export_Options_Vellezo_Loaded;
		}

		private void shape_JD_Export_Options_Vellezo_Loaded(object sender, RoutedEventArgs e)
		{
			FolderWatcher = new FolderWatcher(ManagedFilesPath);

			FolderWatcher.CollectionChanged += syncFilteredItems;
			Unloaded += Shape_JD_Export_Options_Vellezo_Unloaded;

			// Fills the lists once at start, since no change event has fired yet.
			syncFilteredItems(null, null);
		}

		private void Shape_JD_Export_Options_Vellezo_Unloaded(object sender, RoutedEventArgs e)
		{
			FolderWatcher.CollectionChanged -= syncFilteredItems;
			FolderWatcher.Dispose();

			// Only the Unloaded handler is removed here; Loaded adds it again and recreates the
			// watcher when the page is shown again.
			Unloaded -= Shape_JD_Export_Options_Vellezo_Unloaded;
		}

		public FolderWatcher FolderWatcher { get; set; }

		private void syncFilteredItems(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Runs synchronously through the dispatcher, so the UI-bound collection and both
			// selectors are changed on the UI thread whatever thread raised the event.
			Application.Current.Dispatcher.Invoke(() =>
			{
				var managedFiles = FolderWatcher.Items.CloneAndFilter(item =>
				{
					// Keeps directories with Depth below 3 and files with Depth exactly 3; the
					// project file lookup below walks up three parents from such a file.
					return item is DirectoryItem && item.Depth < 3
						|| item is FileItem && item.Depth == 3;
				}).ToList();

				ManagedFiles.SyncWith(managedFiles);

				// Any exception here, such as a null from the DirectoryItem cast or a missing
				// parent, only skips the preselection and leaves the current selection as it is.
				try
				{
					var getFiles = managedFiles.
						SelectMany(m => (m as DirectoryItem).ChildDirectories).ToList()
						.SelectMany(m => m.Items)
						.Where(m => m is FileItem).ToList().
						Cast<FileItem>();
					if (!string.IsNullOrEmpty(AppModel.Instance.ProjectVariables.Temp.ProjectFilename))
					{
						var currentFile = getFiles.FirstOrDefault(f => f.Path == AppModel.Instance.ProjectVariables.Temp.ProjectFilename);
						if (currentFile != null)
						{
							// The file's third ancestor becomes the grower and its second the
							// farm; the farm is set after the grower so it is in the list that the
							// grower's Items supply.
							GrowerSelector.SelectedItem = currentFile.Parent.Parent.Parent;
							FarmSelector.SelectedItem = currentFile.Parent.Parent;
						}
					}
				}
				catch
				{ }
			});
		}

		private void saveNewGrower(object sender, RoutedEventArgs e)
		{
			var newName = GrowerNewTextbox.Text.Trim();
			if (!checkNameIsValid(newName, Path.GetInvalidFileNameChars()))
			{
				return;
			}


			// Case-insensitive, so typing Smith when smith exists selects the existing folder
			// instead of adding another.
			FolderWatcherItem newFolderWatcherItem = ManagedFiles.FirstOrDefault(f => f.Name.Equals(newName, StringComparison.InvariantCultureIgnoreCase));
			if (newFolderWatcherItem == null)
			{
				var newItem = FolderWatcher.Items.AddR(new DirectoryItem()
				{
					Name = newName,
					Path = Path.Combine(ManagedFilesPath, newName)
				});
				// Resync first so the new item reaches ManagedFiles, then look it up by path to
				// get the instance the combo box holds.
				syncFilteredItems(null, null);
				newFolderWatcherItem = ManagedFiles.FirstOrDefault(d => d.Path == newItem.Path);
			}

			GrowerSelector.Visibility = Visibility.Visible;
			GrowerSelector.SelectedItem = newFolderWatcherItem;
		}

		private void saveNewFarm(object sender, RoutedEventArgs e)
		{
			// With no grower chosen nothing is created and only a telemetry error is logged.
			var grower = GrowerSelector.SelectedItem as DirectoryItem;
			if (grower != null)
			{
				var newName = FarmNewTextbox.Text.Trim();
				if (!checkNameIsValid(newName, Path.GetInvalidFileNameChars()))
				{
					return;
				}

				FolderWatcherItem newFolderWatcherItem = grower.Items?.FirstOrDefault(f => f.Name.Equals(newName, StringComparison.InvariantCultureIgnoreCase));
				if (newFolderWatcherItem == null)
				{
					DirectoryItem? newItem;
					try
					{
						// DirectoryInfo throws ArgumentException for names the path rules reject,
						// which ends here with an error box.
						newItem = new DirectoryItem(new DirectoryInfo(Path.Combine(grower.Path, newName)));
					}
					catch (ArgumentException)
					{
						MessageBoxHelper.ShowNonblocking($"{NGettext.Wpf.Translation._("Unable to create directory. There might be illegal characters in one of the names (farm,grower)")}", NGettext.Wpf.Translation._("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
						return;
					}
					(grower.Reference as DirectoryItem).AddFakeItem(newItem);
					syncFilteredItems(null, null);
					newFolderWatcherItem = grower.Items.FirstOrDefault(d => d.Path == newItem.Path);
				}

				FarmSelector.Visibility = Visibility.Visible;
				FarmSelector.SelectedItem = newFolderWatcherItem;
			}
			else
			{
				CommonLib.Telemetry.Error("Somehow couldn't find dir");
			}

		}

		private bool checkNameIsValid(string text, char[] invalidLetters)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				MessageBoxHelper.ShowNonblocking($"{NGettext.Wpf.Translation._("You need to enter a name")}", "", MessageBoxButton.OK, MessageBoxImage.None);
				return false;
			}
			// Deferred query, evaluated again by Any and by the message; for the name <a>b< the
			// message lists (<,>).
			var doesNotHaveCharacters = text.Where(t => invalidLetters.Contains(t));

			if (doesNotHaveCharacters.Any())
			{
				MessageBoxHelper.ShowNonblocking($"{NGettext.Wpf.Translation._("You can't have that in the name.")}({string.Join(",", doesNotHaveCharacters.Distinct())}){Environment.NewLine}" +
					$"{NGettext.Wpf.Translation._("Please type something else in.")}", "", MessageBoxButton.OK, MessageBoxImage.None);
				return false;
			}

			return true;
		}

		private void showCreate(object sender, RoutedEventArgs e)
		{
			// The button's Tag must hold the ComboBox it toggles; showCreate collapses it and
			// hideCreate shows it again.
			var combo = ((sender as Button).Tag as ComboBox);
			combo.Visibility = Visibility.Collapsed;
		}

		private void hideCreate(object sender, RoutedEventArgs e)
		{
			var combo = ((sender as Button).Tag as ComboBox);
			combo.Visibility = Visibility.Visible;
		}

	}
}
