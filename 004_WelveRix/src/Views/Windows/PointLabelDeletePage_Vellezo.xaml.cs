/*
 * Lists the project's map markers for selecting, deleting, renaming and copying their coordinates.
 * Show stores the app model and builds PointLabels as a copy of the model's marker list. Every
 * change goes through the app model, and the copy is rebuilt afterwards, so the view never edits
 * the model's list directly. Selection allows several items: a select/deselect button pair
 * switches between all and none, and a double click toggles one item. Deleting the last marker
 * closes the window.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using WelveRix.Models;
using MapLib;
using MvvmLib;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;

namespace WelveRix.Views.Windows
{
    /// <summary>
    /// Interaction logic for PointLabelDeletePage.xaml
    /// </summary>
    public partial class PointLabelDeletePage_Vellezo : NotifyableUserControl
    {
        #region Component Init
        public PointLabelDeletePage_Vellezo()
        {
            InitializeComponent();
            // The control is its own DataContext, so the list's ItemsSource binds to PointLabels.
            DataContext = this;
        }

        /// <summary>
        /// This is set only by Show, and every handler below reads it, so none of them works before
        /// Show has run.
        /// </summary>
        AppModel _appModel = null;
        public AppModel LocalAppModel => _appModel;
        #endregion

        #region ContainerWindow Property

        /// <summary>
        /// The Container Window containing the map view
        /// </summary>
        public Xceed.Wpf.Toolkit.ChildWindow ContainerWindow
        {
            get { return (Xceed.Wpf.Toolkit.ChildWindow)GetValue(ContainerWindowProperty); }
            set { SetValue(ContainerWindowProperty, value); }
        }

        /// <summary>
        /// Container Window Property
        /// </summary>
        public static readonly DependencyProperty ContainerWindowProperty
            = DependencyProperty.Register("ContainerWindow", typeof(Xceed.Wpf.Toolkit.ChildWindow), typeof(PointLabelDeletePage_Vellezo));

        #endregion

        public static readonly DependencyProperty PointLabelsProperty
            = DependencyProperty.Register("PointLabels", typeof(ObservableCollection<PointLabel>), typeof(PointLabelDeletePage_Vellezo));

        public ObservableCollection<PointLabel> PointLabels
        {
            get { return (ObservableCollection<PointLabel>)GetValue(PointLabelsProperty); }
            set { SetValue(PointLabelsProperty, value); }
        }

        /// <summary>
        /// Show the control with the point labels of the specified app model
        /// </summary>
        /// <param name="appModel"></param>
        public void Show(AppModel appModel)
        {

            _appModel = appModel;
            // A new collection is copied from the model's markers. Rebuilding it after each change
            // is how the list view picks up deletions and renames.
            PointLabels = new ObservableCollection<PointLabel>(_appModel.ProjectVariables.PointLabels);
            // The first marker is preselected only when nothing is selected and the list has
            // items.
            if (listboxMarkers.SelectedIndex == -1 && listboxMarkers.HasItems) listboxMarkers.SelectedIndex = 0;
            // The page starts in the not-all-selected state, with only Select All visible.
            buttonDeselect.Visibility = Visibility.Collapsed;
            buttonSelectAll.Visibility = Visibility.Visible;
            ContainerWindow.Show();
        }

        /// <summary>
        /// Handles the close button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void buttonClose_Click(object sender, RoutedEventArgs args)
        {
            ContainerWindow.Close();
        }

        /// <summary>
        /// Handles the delete Button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void buttonDelete_Click(object sender, RoutedEventArgs args)
        {
            // The selected items are captured before the confirmation box is shown.
            List<PointLabel> pointLabels = new List<PointLabel>();
            foreach (var item in listboxMarkers.SelectedItems)
            {
                pointLabels.Add(item as PointLabel);
            }

            if (MessageBoxHelper.Show(Translation._("Are you sure you want to delete?"), Translation._("Alert"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                _appModel.DeletePointLabels(pointLabels);
            }
            // The copy is rebuilt from the model whether or not the user confirmed.
            PointLabels = new ObservableCollection<PointLabel>(_appModel.ProjectVariables.PointLabels);
            //if there are no more point labels close
            if (_appModel.ProjectVariables.PointLabels.Count == 0)
            {
                ContainerWindow.Close();
            }
        }

        #region ToggleSelectionCommand
        RelayCommand<object> _toggleSelectionCommand;

        public ICommand ToggleSelectionCommand
        {
            get
            {
                // The command is created once and reused. Its parameter is passed as the sender,
                // so it has an effect only when the parameter is a ListBox.
                return _toggleSelectionCommand ?? (_toggleSelectionCommand = new RelayCommand<object>(
                    (s) =>
                    {
                        toggleListSelection(s, null);
                    }
                    )
                    );
            }
        }


        void toggleListSelection(object sender, EventArgs e)
        {
            // ListView derives from ListBox, so the double click on listboxMarkers passes this
            // check; any other sender is ignored.
            ListBox listBox = sender as ListBox;
            if (listBox != null)
            {
                CommonWindows.ListboxExtensions.ToggleSelection(listBox);
            }
        }

        #endregion
        public void updateDistanceToMarkers()
        {
            // Nothing happens while the page is hidden or the list is empty. Otherwise each marker
            // receives Implement1's zero-calibrated UTM position from the GPS manager.
            if (IsVisible)
            {
                if (PointLabels?.Count > 0 && IsVisible)
                {
                    foreach (var point in PointLabels)
                    {
                        point.UpdatedNewDistanceInfomation(_appModel.GPSManager.Implement1.UtmPositionZeroCalibrated);
                    }
                }
            }
        }

        #region Measure and Marker Options
        private void writeUtmXyToClipboard(object sender, RoutedEventArgs e)
        {
            // The menu item's DataContext is the marker of the row it was opened on.
            var s = ((MenuItem)sender).DataContext as PointLabel;

            // Writes one comma-separated line: the label, then X, Y and Z of the marker's
            // position.
            Clipboard.SetText($"{s.Label},{s.Position.X},{s.Position.Y},{s.Position.Z}");
        }

        private void writeLatLongToClipboard(object sender, RoutedEventArgs e)
        {
             
            var s = ((MenuItem)sender).DataContext as PointLabel;
            var x = s.Position.X;
            var y = s.Position.Y;
            // The zone argument combines the project's UtmZone and UtmNS. Only X and Y are
            // converted; Z is copied unchanged from the position.
            var ll = CommonLib.HelperCode.CoordsConvert.ConvertUtmToLl(new Point(x, y), _appModel.ProjectVariables.UtmZone + _appModel.ProjectVariables.UtmNS);
            Clipboard.SetText($"{s.Label},{ll.X},{ll.Y},{s.Position.Z}");
        }
        #endregion

        #region Event handlers
        private void buttonSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // This handler is shared by Select All and Deselect. The clicked button hides and the
            // other one is shown, so exactly one of them is visible.
            Button button = sender as Button;
            if (button != null)
            {
                button.Visibility = Visibility.Collapsed;
                // The Name check tells which of the two buttons was pressed.
                if (button.Name == "buttonSelectAll")
                {
                    listboxMarkers.SelectAll();
                    buttonDeselect.Visibility = Visibility.Visible;
                }
                else
                {
                    listboxMarkers.UnselectAll();
                    buttonSelectAll.Visibility = Visibility.Visible;
                }
            }
        }
        #endregion

        private void buttonRename_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the marker of its row.
            var pointLabel = ((Button)sender).DataContext as PointLabel;
            RenameWindow.Show("", pointLabel.Label, MessageBoxButton.OKCancel,
                (label) =>
                {
                    RenameWindow.Error = null;
                    // The name is checked against the model's full marker list. A name used by
                    // another marker sets an error, but keeping the marker's own name is allowed,
                    // because the marker itself is excluded by reference.
                    if (_appModel.ProjectVariables.PointLabels.Any(p => p != pointLabel && p.Label == label))
                        RenameWindow.Error = Translation._("That marker name is already in use!");
                },
                (result, value) =>
                {
                    if (result == MessageBoxResult.OK)
                    {
                        // Only on OK is the marker renamed through the app model and the copy
                        // rebuilt, so the list shows the new name.
                        _appModel.renamePointLabel(pointLabel, value);
                        PointLabels = new ObservableCollection<PointLabel>(_appModel.ProjectVariables.PointLabels);
                    }
                },0);
    }


    #region
    /// <summary>
    /// A custom numeric format with two decimals followed by the current length unit. With "m",
    /// 3.14159 would show as "3.14m".
    /// </summary>
    public string DistanceFormatString
        {
            get
            {
                return $"0.00{Units.CurrentLengthUnitAbbreviation()}";
            }
        }

        /// <summary>
        /// One decimal followed by a degree sign: 45.27 shows as "45.3°".
        /// </summary>
        public string DegreeString
        {
            get
            {
                return "0.0°";
            }
        }
        #endregion
    }
}
