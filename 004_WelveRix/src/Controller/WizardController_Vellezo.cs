/*
 * Joins the wizard to the map: DisplayMapperWindow puts the project in the step the wizard asks
 * for (the surfacing step, or the step of the wizard page in use) and opens the map window for it,
 * first closing a map that is already open so its changes are kept or undone. TryOpenGpsPort
 * opens the receiver's ports unless they are open already or must stay shut.
 */
using MapLib;
using WelveRix.Helpers;
using WelveRix.Models;
using WelveRix.Singleton;
using WelveRix.ViewModels;

namespace WelveRix.Controller
{
    public class WizardController_Vellezo
    {
        public WizardController_Vellezo(MainWindow view, LorvaLioWizardViewModel viewModel)
        {
            View = view;
            ViewModel = viewModel;
            viewModel.Controller = this;
            MapperController = new MapperController(view.mapperWindow, new LorvaLioMapperViewModel());
            CommunicationsHub.OnRequestMapperWindowShow += () => MapperController.Show(View.mapperWindow.IsVisible);
        }

        public MainWindow View { get; }

        public LorvaLioWizardViewModel ViewModel { get; }

        public MapperController MapperController { get; }

        public void DisplayMapperWindow(LorvaLioWindowOpenActions action)
        {
            var isHotSwap = View.mapperWindow.IsVisible;
            if (isHotSwap && !MapperController.TryClose())
                return;

            AppModel.Instance.ProjectVariables.Temp.CurrentWizardStep = action == LorvaLioWindowOpenActions.OpenElevationSurfacingTab
                ? LorvaLioWizardSteps.ImportRawMapData
                : View.CurrentPageStep;
            MapperController.Show(isHotSwap);
        }

        public void TryOpenGpsPort()
        {
            var port = AppModel.Instance.NmeaPort;
            if (port == null || port.IsOpen || port.ForceNotOpen)
                return;
            AppModel.Instance.OpenSerialPorts();
        }
    }
}
