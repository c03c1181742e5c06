/*
 * Adds the points of the survey files the user picks to the project, where each file is a name
 * plus arrays whose first two values are coordinates and whose third is an elevation. Show must
 * run first to supply the model and the list. Select then converts and appends the points, sets
 * the elevation range and wizard state, closes the dialog and starts unattended surfacing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelveRix;
using WelveRix.Controls;
using WelveRix.Models;
using CommonLib;
using MapLib;
using CommonLib.HelperCode;
using NGettext.Wpf;
using Xceed.Wpf.Toolkit;
using System.Diagnostics;

namespace WelveRix.Views.Windows
{
    /// <summary>
    ///     Import many SWM file and create surface.
    /// </summary>
    public partial class SwmSelectPage_Vellezo
    {
        //  variables
        public static readonly DependencyProperty ContainerWindowProperty =
            DependencyProperty.Register("ContainerWindow", typeof(ChildWindow), typeof(SwmSelectPage_Vellezo));

        /// <summary>
        /// Set only by Show, and the select handler dereferences it, so Show must be called before
        /// any button is used.
        /// </summary>
        private AppModel _appModel;

        /// <summary>
        /// Each tuple pairs a file name, displayed through DisplayMemberPath Item1, with its points
        /// as arrays of at least three values.
        /// </summary>
        public static readonly DependencyProperty SwmListProperty =
            DependencyProperty.Register("SwmList", typeof(List<Tuple<string, List<double[]>>>),
                typeof(SwmSelectPage_Vellezo));

        //  constructors
        public SwmSelectPage_Vellezo()
        {
            InitializeComponent();
            // Makes the control its own binding source so the list box's SwmList binding resolves
            // to the property below.
            DataContext = this;
        }

        //  public properties
        public ChildWindow ContainerWindow
        {
            get { return (ChildWindow) GetValue(ContainerWindowProperty); }
            set { SetValue(ContainerWindowProperty, value); }
        }

        public List<Tuple<string, List<double[]>>> SwmList
        {
            get { return (List<Tuple<string, List<double[]>>>) GetValue(SwmListProperty); }
            set { SetValue(SwmListProperty, value); }
        }

        //  public methods
        /// <summary>
        ///     Open the dialog and provide the SWM list for the user to select from.
        /// </summary>
        /// <param name="appModel"></param>
        /// <param name="data"></param>
        public void Show(AppModel appModel, List<Tuple<string, List<double[]>>> data)
        {
            _appModel = appModel;
            SwmList = data;
            // ContainerWindow must already be assigned, since it is dereferenced here.
            ContainerWindow.Show();
        }

        //  private methods
        private void buttonClose_Click(object sender, RoutedEventArgs args)
        {
            ContainerWindow.Close();
        }

        private void buttonSelect_Click(object sender, RoutedEventArgs args)
        {
            addElevationlist();
        }
        private void addElevationlist()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            foreach (var elevations in listboxSwmList.SelectedItems)
            {
                var elevationList = (Tuple<string, List<double[]>>)elevations;
                // Files with no points are skipped, which also keeps Average from throwing on an
                // empty sequence.
                if (elevationList.Item2.Any())
                {
                    // The zone comes from the file's mean position, e.g. x values 10.1 and 10.3
                    // average to 10.2, so a whole file is judged by one zone.
                    var averageX = elevationList.Item2.Average(a => a[0]);
                    var averageY = elevationList.Item2.Average(a => a[1]);
                    var utmZone = CoordsConvert.GetUtmZone(new System.Windows.Point(averageX, averageY));
                    var ns = CoordsConvert.GetUtmNS(new System.Windows.Point(averageX, averageY));
                    // A zone of zero or less means none is set yet, so the first usable file fixes
                    // it without asking.
                    if (_appModel.ProjectVariables.UtmZone <= 0)
                    {
                        _appModel.ProjectVariables.SetUtmZone(utmZone, ns);
                    }
                    else if (Math.Abs(_appModel.ProjectVariables.UtmZone) != Math.Abs(utmZone))
                    {
                        // Only magnitudes are compared, so zones differing only in sign pass
                        // without a prompt; any answer but Yes skips the file.
                        if (MessageBoxHelper.Show(Translation._("{0} has a different UTM zone ({1}).", elevationList.Item1, utmZone) +
                                                  Environment.NewLine + Translation._("Do you want to add this?"),
                                Translation._("Alert"), MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                            continue;
                    }
                    // Re-read from the project so every file, including one accepted despite a
                    // different zone, is converted in the project's zone.
                    utmZone = _appModel.ProjectVariables.UtmZone;
                    for (int i = 0; i < elevationList.Item2.Count; i++)
                    {
                        var tmpPoint = CoordsConvert.ConvertLlToUtm(new System.Windows.Point(elevationList.Item2[i][0],elevationList.Item2[i][1]), utmZone, "");
                        // The third value of each array becomes the elevation of the converted
                        // point.
                        _appModel.ProjectVariables.ElevationList.Add(new XYZPoint(tmpPoint, elevationList.Item2[i][2]));
                    }
                }
            }
            Telemetry.Obsolete_TrackRequest("[Import]SWM Survey", stopwatch, true, null);

            MessageBoxHelper.ShowNonblocking(Translation._("Successfully imported files."), "",
                                  MessageBoxButton.OK, MessageBoxImage.None);
            // The steps below run even when nothing was selected or every file was skipped.
            ContainerWindow.Close();
 double minZ, maxZ;
            // The range spans the whole elevation list, including points held before this import.
            AppModel.GetMinMaxZ(_appModel.ProjectVariables.ElevationList, out minZ, out maxZ);
            _appModel.ProjectVariables.Temp.ElevationMin = minZ;
            _appModel.ProjectVariables.Temp.ElevationMax = maxZ;
            _appModel.ProjectVariables.Temp.LorvaLioMode = LorvaLioModes.LeadLine;
            _appModel.ProjectVariables.Temp.CurrentWizardStep = LorvaLioWizardSteps.Step4;

            _appModel.ProjectVariables.ElevationPointsBeingCollected = _appModel.ProjectVariables.ElevationList;
            _appModel.UnattendedSurfacing(false);
        }

       

        private void buttonSelectAll_Click(object sender, RoutedEventArgs e)
        {
           
            // Acts only when the sender is a Button; the label follows clicks here, not selections
            // made by hand.
            if (sender is Button button)
            {
                // With an empty list both counts are zero, so this branch runs and the label stays
                // Select All.
                if (listboxSwmList.SelectedItems.Count == listboxSwmList.Items.Count)
                {
                    listboxSwmList.UnselectAll();
                    button.Content = Translation._("Select All");
                }
                else
                {
                    listboxSwmList.SelectAll();
                    button.Content = Translation._("Deselect All");
                }

            }
        }
    }

    
}
