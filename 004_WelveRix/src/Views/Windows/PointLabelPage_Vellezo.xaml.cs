/*
 * Lets the user name a new map marker, proposes a name based on the last saved marker, and adds
 * the marker to the project on OK. Show fills Label and LastMarkerName from the project's markers,
 * and makeLabelWithCount builds a numbered name from LastMarkerName. The numbering check box
 * switches Label between that numbered name and the plain last name, and the text-changed handler
 * rebuilds Error when the name or position clashes with an existing marker. The window closes on
 * OK only when AppModel.AddPointLabel accepts the marker.
 */
using CommonLib.HelperCode;
using WelveRix.Models;
using WelveRix.Singleton;
using MapLib;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows {
    /// <summary>
    /// Interaction logic for PointLabelPage_Vellezo.xaml
    /// </summary>
    public partial class PointLabelPage_Vellezo : UserControl {
        public static readonly DependencyProperty ContainerWindowProperty =
            DependencyProperty.Register("ContainerWindow", typeof(ChildWindow), typeof(PointLabelPage_Vellezo));

        public ChildWindow ContainerWindow {
            get { return (ChildWindow)GetValue(ContainerWindowProperty); }
            set { SetValue(ContainerWindowProperty, value); }
        }

        public static readonly DependencyProperty AppModelProperty =
            DependencyProperty.Register("AppModel", typeof(AppModel), typeof(PointLabelPage_Vellezo), new PropertyMetadata(null));

        public AppModel AppModel {
            get { return (AppModel)GetValue(AppModelProperty); }
            set { SetValue(AppModelProperty, value); }
        }

        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(string), typeof(PointLabelPage_Vellezo), new FrameworkPropertyMetadata(string.Empty, OnPointLabelChanged));
        public string Label {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public static readonly DependencyProperty LastMarkerNameProperty = DependencyProperty.Register("LastMarkerName", typeof(string), typeof(PointLabelPage_Vellezo), new FrameworkPropertyMetadata(string.Empty));
        public string LastMarkerName {
            get { return (string)GetValue(LastMarkerNameProperty); }
            set { SetValue(LastMarkerNameProperty, value); }
        }
        public static void OnPointLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        }

        public static readonly DependencyProperty ErrorProperty = DependencyProperty.Register("Error", typeof(string), typeof(PointLabelPage_Vellezo));
        public string Error {
            get { return (string)GetValue(ErrorProperty); }
            set { SetValue(ErrorProperty, value); }
        }

        private string DEFAULT_MARKER_NAME = _("Marker");

        /// <summary>
        /// The marker being named; OK overwrites its Label and hands it to AddPointLabel.
        /// </summary>
        private PointLabel _targetPointLabel;

        public PointLabelPage_Vellezo() {
            InitializeComponent();
            ctrlTextBox.TextChanged = ctrlTextBoxTextChanged;
        }

        public void Show(AppModel appModel, PointLabel pointLabel) {
            this.AppModel = appModel;
            _targetPointLabel = pointLabel;
            Label = pointLabel.Label == null ? string.Empty : pointLabel.Label;

            // There are three cases: with saved markers, the last one's name becomes the base and
            // an empty or already used name is replaced by a numbered one; with no markers and no
            // name, both become the translated default; otherwise the given name serves as the
            // base.
            PointLabel lastPoint = AppModel.ProjectVariables.PointLabels.LastOrDefault();
            if (lastPoint != null) {
                LastMarkerName = lastPoint.Label;

                if (string.IsNullOrEmpty(pointLabel.Label) || AppModel.ProjectVariables.PointLabels.Any(p => p.Label.Equals(Label))) {
                    Label = makeLabelWithCount();
                }
            }
            else if (string.IsNullOrEmpty(pointLabel.Label)) {
                LastMarkerName = DEFAULT_MARKER_NAME;
                Label = DEFAULT_MARKER_NAME;
            }
            else {
                LastMarkerName = Label;
            }

            ContainerWindow.Show();

            // Focus is set only after the window is shown, because WPF does not focus an element
            // that is not visible; the caret then goes to the end of the text with nothing
            // selected.
            CommunicationsHub.OpenOnScreenKeyboard();
            ctrlTextBox.InnerTextBlock.Focus();
            ctrlTextBox.InnerTextBlock.Select(ctrlTextBox.InnerTextBlock.Text.Length, 0);
        }

        /// <summary>
        /// Returns LastMarkerName unchanged when numbering is off; otherwise it increments the
        /// trailing number, or appends " 1" when there is no trailing number or it overflows an
        /// int.
        /// </summary>
        private string makeLabelWithCount() {
            if (!AppModel.ProjectVariables.Temp.NumberingMarkers) {
                return LastMarkerName;
            }

            //parse the name
            int numStart = int.MaxValue;
            // Walks back from the last character while it is a digit, leaving numStart at the
            // first digit of the trailing run; for "Marker 12" the walk stops at the space, giving
            // numStart 7.
            for (int i = LastMarkerName.Length; --i >= 0 && char.IsDigit(LastMarkerName[i]);) {
                numStart = i;
            }

            int num = 1;
            if (numStart != int.MaxValue) {
                try {
                    num = Convert.ToInt32(LastMarkerName.Substring(numStart)) + 1;
                }
                catch (OverflowException) {
                    return LastMarkerName + " 1";
                }
            }
            else {
                return LastMarkerName + " 1";
            }

            // The text before the number is trimmed and a single space is added, so "Marker 12"
            // gives "Marker" plus " 13", that is "Marker 13".
            return (numStart > 0 ? LastMarkerName.Substring(0, numStart).Trim() : "") + " " + string.Format("{0}", num);
        }

        private void buttonOk_Click(object sender, RoutedEventArgs args) {
            _targetPointLabel.Label = Label.Trim();
            // On false the window stays open and a warning shows the marker's UTM position to
            // three decimals, so the user can change the name or cancel.
            bool appendlabel = AppModel.AddPointLabel(_targetPointLabel);

            if (appendlabel) {
                ContainerWindow.Close();
            }
            else {
                MessageBoxHelper.Show(_("Cannot add a marker here.") + Environment.NewLine +
                                         string.Format("(UTM: {0:N3}, {1:N3})", _targetPointLabel.Position.X, _targetPointLabel.Position.Y),
                                     _("Error"),
                                     MessageBoxButton.OK,
                                     MessageBoxImage.Warning);
            }
        }

        private void ctrlTextBoxTextChanged() {
            Error = null;

            // The name check is an exact, case-sensitive comparison with the text box contents.
            if (AppModel.ProjectVariables.PointLabels.Any((pLabel) => { return pLabel.Label == ctrlTextBox.InnerTextBlock.Text; })) {
                Error = _("This name is already in use.");
            }

            // Comparing squared distance with 0.3 squared flags any marker closer than 0.3
            // position units without taking a square root; when both checks fail, the two messages
            // are joined by a newline.
            if (AppModel.ProjectVariables.PointLabels.Any((pLabel) => { return pLabel.Position.DistanceBetweenSquared(_targetPointLabel.Position) < 0.3 * 0.3; })) {
                Error += string.IsNullOrEmpty(Error) ? "" : Environment.NewLine;
                Error += _("There's already a marker here.");
            }
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs args) {
            ContainerWindow.Close();
        }

        /// <summary>
        /// makeLabelWithCount reads ProjectVariables.Temp.NumberingMarkers itself, so this gives a
        /// numbered name only if that flag is already true at this point.
        /// </summary>
        private void checkBoxNumbering_Checked(object sender, RoutedEventArgs e) {
            Label = makeLabelWithCount();
        }

        private void checkBoxNumbering_Unchecked(object sender, RoutedEventArgs e) {
            Label = LastMarkerName;
        }
    }
}
