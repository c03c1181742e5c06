/*
 * Opens and closes the map window. Show readies the model for the current step (which may refuse
 * and send the user back to the wizard) and then shows and redraws the map; TryClose asks the map's
 * view model whether to keep or undo the changes and refuses when the user cancels.
 */
using WelveRix.Models;
using WelveRix.ViewModels;
using WelveRix.Views.Windows;

namespace WelveRix.Controller
{
    public class MapperController
    {
        public MapperController(MapperWindow window, LorvaLioMapperViewModel viewModel)
        {
            Window = window;
            ViewModel = viewModel;
            viewModel.MapController = this;
            window.Controller = this;
            window.DataContext = viewModel;
        }

        public MapperWindow Window { get; }

        public LorvaLioMapperViewModel ViewModel { get; }

        public void Show(bool isHotSwap)
        {
            if (!AppModel.Instance.SetupModelPriorToShowingMapperScreen(isHotSwap))
                return;
            ViewModel.MapperIsClosedOrClosing = false;
            AppModel.Instance.ProjectVariables.Temp.IsMapperShowing = true;
            Window.Show();
            Window.Activate();
            Window.mapperPage.RedrawAll();
            Window.mapperPage.controlMap3d.ZoomAll();
        }

        public bool TryClose()
        {
            if (!ViewModel.TryPersistChanges())
                return false;
            ViewModel.MapperIsClosedOrClosing = true;
            AppModel.Instance.ProjectVariables.Temp.IsMapperShowing = false;
            return true;
        }
    }
}
