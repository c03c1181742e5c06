/*
 * The map window: it hosts the map page and is hidden, not closed, when the user closes it, once
 * the map controller has settled what happens to the changes made in it.
 */
using System.ComponentModel;
using System.Windows;
using WelveRix.Controller;

namespace WelveRix.Views.Windows
{
    public partial class MapperWindow : Window
    {
        public MapperWindow()
        {
            InitializeComponent();
        }

        public MapperController Controller { get; set; }

        /// <summary>Set when the program ends, so the window really closes.</summary>
        public bool AllowClose { get; set; }

        public void ClearMap3d() => mapperPage.ClearMap3d();

        private void window_Closing(object sender, CancelEventArgs e)
        {
            if (AllowClose)
                return;
            e.Cancel = true;
            if (Controller?.TryClose() ?? true)
                Hide();
        }
    }
}
