/*
 * Lists the project's drain lines and lets the user delete one or all manual drains, edit a
 * selected drain, apply drawn drains and rename drains. The map is not changed directly. The panel
 * raises events for editing a drain, updating its heading and length, deactivating and resetting
 * nodes, and the map side handles them. IsEditMode is set when an edit starts. It is cleared when
 * AppModel.ApplyManualDrains succeeds or the edit is cancelled. After an apply or a delete, the
 * last drain in the list is selected.
 */
using CommonLib.HelperCode;
using CommonWindows;
using CommonWindows.HelperCode;
using WelveRix.Controls;
using WelveRix.Helpers;
using WelveRix.Models;
using WelveRix.Singleton;
using MapLib;
using NGettext.Wpf;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows.MapperBlades
{
    public partial class ManualDrainDesign : NotifyableUserControl
    {
        public static readonly DependencyProperty AppModelProperty =
            DependencyProperty.Register("AppModel", typeof(AppModel), typeof(ManualDrainDesign), new PropertyMetadata(AppModel.Instance));

        public AppModel AppModel
        {
            get { return (AppModel)GetValue(AppModelProperty); }
            set { SetValue(AppModelProperty, value); }
        }

        public static readonly DependencyProperty IsEditModeProperty =
            DependencyProperty.Register("IsEditMode", typeof(bool), typeof(ManualDrainDesign), new PropertyMetadata(false));

        public delegate void resetManualNodesHanlder();
        public event resetManualNodesHanlder ResetManualNodesExecuted;

        public delegate void resetManualNodesEditHanlder(DrainLine d);
        public event resetManualNodesEditHanlder EditSelectedManualNodesExecuted;

        public delegate void updateManualNodeHeadingHanlder(double heading, double length);
        public event updateManualNodeHeadingHanlder UpdateManualNodeHeadingExecuted;

        public delegate void InactiveManualNodesEditHanlder();
        public event InactiveManualNodesEditHanlder DeactivateManualNodesExecuted;

        public bool IsEditMode
        {
            get { return (bool)GetValue(IsEditModeProperty); }
            set { SetValue(IsEditModeProperty, value); }
        }

        /// <summary>
        /// Returns the first selected item, or null when nothing is selected.
        /// </summary>
        public DrainLine SelectedManualDrain
        {
            get
            {
                var drain = ListDrainsManual.SelectedItems
                    .Cast<DrainLine>()
                    .FirstOrDefault();
                return drain;
            }
        }

        public ManualDrainDesign()
        {

            this.InitializeComponent();

            DataContext = this;

            // A double-click toggles the row's selection, so the same row can be selected and
            // deselected again.
            ListDrainsManual.MouseDoubleClick += (s, e) => ListDrainsManual.ToggleSelection();
        }

        private void onDeleteManualDrains(object sender, RoutedEventArgs args)
        {
            if (SelectedManualDrain == null)
            {
                MessageBoxHelper.ShowNonblocking(_("Select drain to remove."));
                return;
            }

            if (MessageBoxResult.Yes != MessageBoxHelper.Show(_("Do you want to delete {0}?", SelectedManualDrain.Name), _("Alert"), MessageBoxButton.YesNo))
                return;


            // The log entry is written before the removal while the drain's name can still be read
            // from the selection.
            AppModel.ProjectVariables.ActivityLog.Add(new LogActivity() { Title = _("Deleted manual drain({0})", SelectedManualDrain.Name) });
            AppModel.ProjectVariables.Drains.Remove(SelectedManualDrain);
            // Assigns the list back to itself so the Drains setter runs again after the in-place
            // removal.
            AppModel.ProjectVariables.Drains = AppModel.ProjectVariables.Drains;
            CommunicationsHub.ReqestDrainsRedraw();
            selectLastDrain();
        }

        private void onClearAllManualDrains(object sender, RoutedEventArgs args)
        {
            if (MessageBoxResult.Yes != MessageBoxHelper.Show(_("Do you want to delete all manual drains?"), _("Alert"), MessageBoxButton.YesNo))
                return;

            // Only drains flagged IsManualDrain are removed, and any others stay in the list.
            AppModel.ProjectVariables.Drains.RemoveAll(AppModel.ProjectVariables.Drains.Where(d => d.IsManualDrain));

            AppModel.ProjectVariables.ActivityLog.Add(new LogActivity() { Title = _("Deleted all manual drains") });
            CommunicationsHub.ReqestDrainsRedraw();
        }

        private void onEditManualDrain(object sender, RoutedEventArgs args)
        {
            if (SelectedManualDrain == null)
            {
                MessageBoxHelper.ShowNonblocking(_("Select drain to edit."));
                return;
            }
            // Clears the skip flag so the drain lines are drawn before the selected drain is
            // handed to the editor.
            AppModel.ProjectVariables.Temp.SkipDrawingDrainLines = false;
            CommunicationsHub.ReqestDrainsRedraw();
            EditSelectedManualNodesExecuted?.Invoke(SelectedManualDrain);
            IsEditMode = true;
        }

        private void onSaveManualDrain(object sender, RoutedEventArgs e)
        {
            // Edit mode stays on when the apply fails, so the user can correct the drain. On
            // success the nodes are deactivated and reset.
            IsEditMode = !AppModel.ApplyManualDrains(SelectedManualDrain);
            if (!IsEditMode)
            {
                DeactivateManualNodesExecuted?.Invoke();
                setDefaultNodes();
            }
        }
        private void applyManualDrains(object sender, RoutedEventArgs e)
        {
            // Passing null applies the drawn drains without naming a selected one. The nodes are
            // reset only if the apply succeeds.
            if (AppModel.ApplyManualDrains(null))
            {
                resetNodesToDefault();
                selectLastDrain();
            }
        }

        private void selectLastDrain()
        {
            // An empty list leaves the selection alone. With 4 drains, index 3 is selected.
            if (ListDrainsManual.Items.Count > 0)
            {
                ListDrainsManual.SelectedIndex = ListDrainsManual.Items.Count - 1;
            }
        }
        private void setDefaultNodes()
        {
            ResetManualNodesExecuted?.Invoke();
        }

        private void onCancelManualDrain(object sender, RoutedEventArgs e)
        {
            resetNodesToDefault();
        }

        private void resetNodesToDefault()
        {
            // Nodes are deactivated before edit mode is cleared and the defaults are restored.
            DeactivateManualNodesExecuted?.Invoke();
            IsEditMode = false;
            setDefaultNodes();
        }


        private void showUpDownWindowWith0Decimals(object sender, RoutedEventArgs e)
        {
            // The heading and length boxes pass updateNodeLocation as the calculator's callback,
            // with an unbounded range, so the node on the map follows each entered value.
            if (sender == textBoxHeading || sender == textBoxLength)
            {
                CommunicationsHub.ShowCalculator(sender as TextBox, 1, double.MinValue, double.MaxValue, double.NaN, updateNodeLocation);
            }
            else
                CommunicationsHub.ShowCalculator(sender as TextBox, 1);
        }
        private void updateNodeLocation()
        {
            // Reads the values the heading and length text boxes are bound to and sends them to
            // the map.
            UpdateManualNodeHeadingExecuted?.Invoke(AppModel.ProjectVariables.Temp.ManualDrainNodeHeading, AppModel.ProjectVariables.Temp.ManualDrainNodeLength);
        }


        private void ButtonRename_Click(object sender, RoutedEventArgs e)
        {
            // Get the DrainLine object from the button's DataContext
            var drainLine = (sender as Button)?.DataContext as MapLib.DrainLine;
            CommunicationsHub.RequestNewNameForDrainLine(drainLine, false);


        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the event handled keeps WPF from shifting the window when a touch pan
            // reaches the end of a scrollable area.
            e.Handled = true;
        }
    }
}
