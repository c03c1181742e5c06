/*
 * Shows the project's saved markers in a list inside a child window and reports the chosen
 * marker's position to a callback when that window closes. Show copies the markers, preselects the
 * first one and hooks the window's Closed event. The OK button records an OK result before
 * closing, and the closed handler passes that result on, with Cancel for every other way of
 * closing.
 */
using CommonLib.HelperCode;
using WelveRix.Models;
using WelveRix.Singleton;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows {
    /// <summary>
    /// Interaction logic for PointLabelListpage_Vellezo.xaml
    /// </summary>
    public partial class PointLabelListpage_Vellezo : UserControl {
        public static readonly DependencyProperty ContainerWindowProperty =
            DependencyProperty.Register("ContainerWindow", typeof(ChildWindow), typeof(PointLabelListpage_Vellezo));

        public ChildWindow ContainerWindow {
            get { return (ChildWindow)GetValue(ContainerWindowProperty); }
            set { SetValue(ContainerWindowProperty, value); }
        }

        public static readonly DependencyProperty PointLabelsProperty =
            DependencyProperty.Register("PointLabels", typeof(ObservableCollection<MapLib.PointLabel>), typeof(PointLabelListpage_Vellezo));

        public ObservableCollection<MapLib.PointLabel> PointLabels {
            get { return (ObservableCollection<MapLib.PointLabel>)GetValue(PointLabelsProperty); }
            set { SetValue(PointLabelsProperty, value); }
        }


        private AppModel _appModel;
        private Action<MessageBoxResult, Point> _onClose;
        /// <summary>
        /// Null until the OK button sets it, and reset on every Show so that an OK from an earlier
        /// opening does not carry over.
        /// </summary>
        private MessageBoxResult? _closeMode;

        public PointLabelListpage_Vellezo() {
            InitializeComponent();
            DataContext = this;//bind the controls to this code behind for updates
        }

        public void Show(AppModel appModel, Action<MessageBoxResult, Point> onClose = null) {
            _appModel = appModel;
            _onClose = onClose;
            _closeMode = null;

            // With no markers the window is not shown and onClose is never called, so the caller
            // gets no result at all.
            if (_appModel.ProjectVariables.PointLabels.Count == 0) {
                MessageBoxHelper.ShowNonblocking(_("set markers first."));
                return;
            }

            // A new collection is built on each call, so the list shows the markers as they were
            // when Show ran.
            this.PointLabels = new ObservableCollection<MapLib.PointLabel>(_appModel.ProjectVariables.PointLabels);
            if (listboxMarkers.SelectedIndex == -1 && listboxMarkers.HasItems) {
                listboxMarkers.SelectedIndex = 0;
            }

            // Removing before adding keeps exactly one Closed subscription when Show is called
            // again on the same window.
            ContainerWindow.Closed -= closed;
            ContainerWindow.Closed += closed;

            ContainerWindow.Show();
        }

        private void buttonClose_Click(object sender, RoutedEventArgs args) {
            ContainerWindow.Close();
        }

        private void buttonOk_Click(object sender, RoutedEventArgs args) {
            _closeMode = MessageBoxResult.OK;
            ContainerWindow.Close();
        }
        private void closed(object sender, EventArgs e) {
            if (_onClose != null) {
                MapLib.PointLabel selected = (MapLib.PointLabel)listboxMarkers.SelectedItem;
                // The selected marker's position is passed for Cancel as well as for OK, so
                // callers must check the result first.
                _onClose(_closeMode ?? MessageBoxResult.Cancel, new Point(selected.Position.X, selected.Position.Y));
            }
        }
    }
}
