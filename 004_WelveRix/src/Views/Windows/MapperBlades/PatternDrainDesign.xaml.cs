/*
 * Code-behind for the pattern drain panel. It binds to itself and passes button and text-box
 * events to the shared AppModel's project variables and to the communications hub. Heading changes
 * are reported through a callback that the host assigns. When drains are deleted, an auto drain
 * loses its leaf in the auto drain tree and the drain list is rebuilt from that tree plus the
 * non-auto drains; any other drain is removed directly. After deletions the list is reassigned to
 * itself, the deletions are logged and a redraw is requested.
 */
using CommonLib.HelperCode;
using CommonWindows;
using WelveRix.Controls;
using WelveRix.Helpers;
using WelveRix.Models;
using MapLib;
using MvvmLib;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using static NGettext.Wpf.Translation;
using Point = System.Windows.Point;

namespace WelveRix.Views.Windows.MapperBlades
{
    /// <summary>
    /// Interaction logic for the pattern drain design view
    /// </summary>
    public partial class PatternDrainDesign
    {
        /// <summary>
        /// Receives the pattern's heading, a false flag, its origin and its length. It is called
        /// with Invoke and no null check, so it must be assigned before updateAngleIndicator fires.
        /// </summary>
        public Action<double, bool, Point?, double?> UpdateAngleIndicator;
        /// <summary>
        /// The default value is AppModel.Instance, so every instance binds to the shared model
        /// without an explicit assignment.
        /// </summary>
        public static readonly DependencyProperty AppModelProperty =
            DependencyProperty.Register(nameof(AppModel), typeof(Models.AppModel), typeof(PatternDrainDesign), new PropertyMetadata(AppModel.Instance));
        public AppModel AppModel
        {
            get => (AppModel)GetValue(AppModelProperty);
            set => SetValue(AppModelProperty, value);
        }

        private RelayCommand _togglePatternDrainsSelectionCommand;
        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public ICommand TogglePatternDrainsSelectionCommand => _togglePatternDrainsSelectionCommand ??
            (_togglePatternDrainsSelectionCommand = new RelayCommand(() => ListDrainsPattern.ToggleSelection()));

        #region Internal

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the feedback handled stops the window from shifting when a touch pan reaches
            // the edge of a scrollable area.
            e.Handled = true;
        }

        public PatternDrainDesign()
        {
            InitializeComponent();
            // XAML bindings resolve against this view, so AppModel and the commands can be reached
            // by name.
            DataContext = this;

            //Handle double clicking on a drain
            ListDrainsPattern.MouseDoubleClick += (sender, e) =>
            {
                ListDrainsPattern.ToggleSelection();
            };
        }
        #endregion

        #region Event Handlers
        private void onDeletePatternDrains(object sender, RoutedEventArgs args)
        {
            // The selection is copied to a list before the loop because removing drains changes
            // the collection the selection comes from.
            var selectedDrains = ListDrainsPattern.SelectedItems.Cast<DrainLine>().ToList();
            var drainsDeleted = new List<string>();

            foreach (var drain in selectedDrains)
            {
                // When the tree is null, auto drains take the plain removal path below, the same
                // as regular drains.
                if (drain.IsAutodrain && (AppModel.ProjectVariables.AutoDrains.Tree != null))
                {
                    //Auto drain. Remove it from the tree and rebuild the drain lines from it
                    AutoDrainTree.Node node = AppModel.ProjectVariables.AutoDrains.Tree.FindLeaf(drain);
                    if (node != null)
                    {
                        AppModel.ProjectVariables.AutoDrains.Tree.RemoveNode(node);
                        // Only tree removals add a log line, so a selection of regular drains only
                        // produces an activity entry with an empty outcome.
                        drainsDeleted.Add(_("Auto drain with watershed id") + " " + drain.AutoDrainLink.WatershedId + " " + _("and path id") + " " + drain.AutoDrainLink.PathId + " " + _("is marked as deleted"));
                    }

                    // This rebuild runs once for each selected auto drain, so each later lookup
                    // searches a tree that has already lost the earlier leaves.
                    AppModel.ProjectVariables.Drains =
                        AppModel.ProjectVariables.AutoDrains.GetDrainLines(AppModel.ProjectVariables.Drains.Where(d => !d.IsAutodrain)).ToObservable();
                }
                else
                {
                    //Regular drain
                    AppModel.ProjectVariables.Drains.Remove(drain);
                }
            }

            AppModel.ProjectVariables.Drains = AppModel.ProjectVariables.Drains; // Trigger update
            AppModel.ProjectVariables.ActivityLog.Add(new LogActivity { Title = _("Deleted Drain"), Outcome = string.Join(Environment.NewLine, drainsDeleted.ToArray()) });
            Singleton.CommunicationsHub.ReqestDrainsRedraw();
        }

        private void onClearAllPatternDrains(object sender, RoutedEventArgs args)
        {
            if (MessageBoxHelper.Show(_("Do you want to delete all?"), _("Alert"),
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Drains whose IsPatternDrain is false are kept. Choosing No leaves everything
                // unchanged and requests no redraw.
                AppModel.ProjectVariables.Drains.RemoveAll(AppModel.ProjectVariables.Drains.Where(d => d.IsPatternDrain));
                Singleton.CommunicationsHub.ReqestDrainsRedraw();
            }
        }

        private void updateAngleIndicator(object sender, RoutedEventArgs e)
        {
            var drainsPattern = AppModel?.ProjectVariables?.PatternDrains;
            // Returns early when the pattern settings are missing or another design type is
            // active, so the map indicator only follows this panel in pattern drain mode.
            if (drainsPattern == null || AppModel.ProjectVariables.Temp.CurrentDesignType != LorvaLioDesignTypes.PatternDrains) return;
            UpdateAngleIndicator.Invoke(drainsPattern.Heading, false, drainsPattern.Origin, drainsPattern.Length);
        }

        private void patternDrainsLockCopyDirectionWithHeading_Click(object sender, RoutedEventArgs e)
        {
            AppModel.ProjectVariables.PatternDrains.LockCopyDirectionWithHeading =
                !AppModel.ProjectVariables.PatternDrains.LockCopyDirectionWithHeading;
        }

        private void showUpDownWindowWith0Decimals(object sender, RoutedEventArgs e)
        {
            // An increment of 1 suits whole-number fields. The two-decimal handler below relies on
            // the calculator's default increment.
            Singleton.CommunicationsHub.ShowCalculator(sender as System.Windows.Controls.TextBox, increment: 1);
        }
        private void showUpDownWindowWith2Decimals(object sender, RoutedEventArgs e)
        {
            Singleton.CommunicationsHub.ShowCalculator(sender as System.Windows.Controls.TextBox);
        }

        private void applyPatternDrains(object sender, RoutedEventArgs e)
        {
            AppModel.ApplyPatternDrains();
        }

        private void ButtonRename_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the drain in its list row, so the rename applies to the
            // row that was clicked rather than to the selection.
            Singleton.CommunicationsHub.RequestNewNameForDrainLine((sender as System.Windows.Controls.Button).DataContext as DrainLine);
        }

        #endregion
    }
}
