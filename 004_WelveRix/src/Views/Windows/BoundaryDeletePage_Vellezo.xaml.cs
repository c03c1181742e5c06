/*
 * Lists the boundaries being collected in the project so the user can delete a multi-selection of
 * them or rename one, inside a ChildWindow assigned to ContainerWindow. Show binds the list
 * directly to the model's collection. Rename opens the embedded RequestTextPage with a validator
 * that flags names already used by another boundary. Only an OK result renames through the model
 * and rebinds the list.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

using WelveRix.Models;

using NGettext.Wpf;

using MapLib;

using Xceed.Wpf.Toolkit;

using Telemetry = CommonLib.Telemetry;

namespace WelveRix.Views.Windows
{
    /// <summary>
    /// Interaction logic for BoundaryDeletePage_Vellezo.xaml
    /// </summary>
    public partial class BoundaryDeletePage_Vellezo : UserControl
    {
        public BoundaryDeletePage_Vellezo()
        {
            InitializeComponent();
            this.DataContext = this;
        }


        public static readonly DependencyProperty ContainerWindowProperty =
            DependencyProperty.Register("ContainerWindow", typeof(ChildWindow), typeof(BoundaryDeletePage_Vellezo));

        public ChildWindow ContainerWindow
        {
            get { return (ChildWindow)GetValue(ContainerWindowProperty); }
            set { SetValue(ContainerWindowProperty, value); }
        }


        /// <summary>
        /// The property is registered under the name "_boundaryLines" so that the markup's
        /// ItemsSource binding can find it, with DataContext set to the control itself.
        /// </summary>
        public static readonly DependencyProperty BoundaryLinesProperty =
            DependencyProperty.Register("_boundaryLines", typeof(ObservableCollection<BoundaryLine>), typeof(BoundaryDeletePage_Vellezo));

        ObservableCollection<BoundaryLine> _boundaryLines
        {
            get
            {
                return (ObservableCollection<BoundaryLine>)GetValue(BoundaryLinesProperty);
            }
            set
            {
                SetValue(BoundaryLinesProperty, value);
            }
        }

        private AppModel _appModel;

        public void Show(AppModel appModel)
        {
            // The count is read with null-conditional access only for logging; the lines that
            // follow require appModel and its ProjectVariables.
            Telemetry.TrackToolOpened("Boundary Delete Window", "Show", ("boundary count", appModel?.ProjectVariables?.BoundariesBeingCollected?.Count));
            _appModel = appModel;
            _boundaryLines = _appModel.ProjectVariables.BoundariesBeingCollected;
            ContainerWindow.Show();
        }

        private void buttonClose_Click(object sender, RoutedEventArgs args)
        {
            ContainerWindow.Close();
        }

        private void buttonDelete_Click(object sender, RoutedEventArgs args)
        {
            // Every selected row is deleted in one call, since the list allows extended selection;
            // with nothing selected, an empty sequence is passed.
            _appModel.DeleteBoundaries(listboxBoundaries.SelectedItems.Cast<BoundaryLine>());
            buttonClose_Click(sender, args);
        }

        private void buttonRename_Click(object sender, RoutedEventArgs e)
        {
            // The row's Rename button inherits its BoundaryLine as DataContext from the item
            // template.
            BoundaryLine boundaryLine = ((Button)sender).DataContext as BoundaryLine;
            Telemetry.TrackToolOpened("Boundary Rename", "buttonRename_Click", ("name", boundaryLine.Name));

            RenameWindow.Show("", boundaryLine.Name, MessageBoxButton.OKCancel, boundaryName =>
            {
                // Runs on each candidate name. For example, with boundaries "A" and "B", renaming
                // B to "A" sets Error, while keeping "B" sets none because the boundary itself is
                // excluded.
                RenameWindow.Error = _appModel.ProjectVariables.BoundariesBeingCollected.Any(b => b != boundaryLine && b.Name == boundaryName) ? Translation._("That boundary name is already in use!") : null;
                return;
            },
                     (result, value) =>
                     {
                         // Only OK renames; value is the entered name.
                         if (result == MessageBoxResult.OK)
                         {
                             _appModel.renameBoundaryLine(boundaryLine, value);
                             // Reading the collection again keeps the list bound to whatever
                             // collection the model holds after the rename.
                             _boundaryLines = _appModel.ProjectVariables.BoundariesBeingCollected;
						 }
						 });
        }
    }
}
