/*
 * The floating window that holds the A-B surface profile; closing it only hides it and ends the
 * profile, as the panel's own close button does.
 */
using System.ComponentModel;
using System.Windows;

namespace WelveRix.Views.Windows.MapperBlades
{
    public partial class AbProfileWindow_Vellezo : Window
    {
        public AbProfileWindow_Vellezo()
        {
            InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Profile.OnClearProfile(this, null);
        }
    }
}
