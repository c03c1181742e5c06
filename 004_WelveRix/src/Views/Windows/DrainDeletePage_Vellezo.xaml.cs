/*
 * A page that lists the drain lines recorded in the project, where the user can select and delete
 * several at once or rename one. Show points the list at the project's DrainsBeingCollected
 * collection, asks for a drain redraw and opens the container window. Deletion and renaming go
 * through AppModel methods, and the page only reads the collection again afterwards.
 * ContainerWindow must be set before Show.
 */
using WelveRix.Models;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows
{
    /// <summary>
    /// Interaction logic for DrainDeletePage_Vellezo.xaml
    /// </summary>
    public partial class DrainDeletePage_Vellezo : UserControl
    {
        private AppModel _appModel;
        public static readonly DependencyProperty ContainerWindowProperty =
             DependencyProperty.Register ("ContainerWindow", typeof (ChildWindow), typeof (DrainDeletePage_Vellezo));

        /// <summary>
        /// Registered under the name of the private property below. Bindings can reach it because
        /// the page is set as its own data context.
        /// </summary>
        public static readonly DependencyProperty DrainLinesProperty =
             DependencyProperty.Register ("_drainLines", typeof (ObservableCollection<MapLib.DrainLine>), typeof (DrainDeletePage_Vellezo));


        public DrainDeletePage_Vellezo ()
        {
            InitializeComponent ();

            // Set the data context for this control to itself. This is so
            // other XAML in this file can bind to it's properties.
            DataContext = this;
        }

        public ChildWindow ContainerWindow
        {
            get => (ChildWindow) GetValue (ContainerWindowProperty);
            set
            {
                SetValue (ContainerWindowProperty, value);
            }
        }
        private ObservableCollection<MapLib.DrainLine> _drainLines
        {
            get => (ObservableCollection<MapLib.DrainLine>) GetValue (DrainLinesProperty);
            set => SetValue (DrainLinesProperty, value);
        }

        public void Show (AppModel appModel)
        {
            _appModel = appModel;
            // This is a reference to the project's collection itself, so the list shows the
            // current drains.
            _drainLines = _appModel.ProjectVariables.DrainsBeingCollected;
            _appModel.ProjectVariables.Temp.SkipDrawingDrainLines = false;
            Singleton.CommunicationsHub.ReqestDrainsRedraw ();

            // Resets the select/deselect pair, so each opening starts with only Select all
            // showing.
            buttonDeselect.Visibility = Visibility.Collapsed;
            buttonSelectAll.Visibility = Visibility.Visible;
            ContainerWindow.Show ();
        }
        private void buttonClose_Click (object sender, RoutedEventArgs args)
        {
            ContainerWindow.Close ();
        }
        private void buttonDelete_Click (object sender, RoutedEventArgs args)
        {
            // Only the selected rows are passed on. The dialog then closes through the Close
            // handler.
            _appModel.DeleteDrains (listboxDrains.SelectedItems.Cast<MapLib.DrainLine> ());

            buttonClose_Click (sender, args);
        }
        private void ButtonRename_Click (object sender, RoutedEventArgs e)
        {
            // The rename button sits inside a list row, so its DataContext is that row's
            // DrainLine.
            var drainLine = (sender as Button).DataContext as MapLib.DrainLine;
            RenameWindow.Show ("", drainLine.Name, MessageBoxButton.OKCancel,
                (drainName) =>
                {
                    // Runs as the name is edited. A name is rejected when any other drain already
                    // uses it. Keeping the drain's own current name is allowed, because the drain
                    // itself is left out of the check. Null clears the error.
                    RenameWindow.Error = _appModel.ProjectVariables.DrainsBeingCollected.Any (d => d != drainLine && d.Name == drainName) ? _("That drain name is already in use!") : null;
                }, (result, value) =>
                {
                    if (result == MessageBoxResult.OK)
                    {
                        _appModel.renameDrainLine (drainLine, value);
                        // The collection is read again from the project after the rename.
                        _drainLines = _appModel.ProjectVariables.DrainsBeingCollected;
                    }
                });
        }

        /// <summary>
        /// Handles both the Select all and the Deselect buttons and tells them apart by Name. The
        /// clicked button hides and the other one appears: for example, Select all selects every
        /// row and shows Deselect.
        /// </summary>
        private void buttonSelectAll_Click (object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                button.Visibility = Visibility.Collapsed;
                if (button.Name == "buttonSelectAll")
                {
                    listboxDrains.SelectAll ();
                    buttonDeselect.Visibility = Visibility.Visible;
                }
                else
                {
                    listboxDrains.UnselectAll ();
                    buttonSelectAll.Visibility = Visibility.Visible;
                }

            }
        }
    }
}
