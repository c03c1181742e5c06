/*
 * A projects view model that adds nothing beyond the shared wizard base.
 */
namespace WelveRix.ViewModels
{
    public class LorvaLioProjectsViewModel : LorvaLioWizardBaseViewModel
    {
        public LorvaLioProjectsViewModel() : base() { }
    }
}
