/*
 * Shows the wizard's first page, whose text depends on the user's permissions, and offers to open
 * the quick reference guide, load or import a project, or start in Vellezo mode. The guide is opened
 * through the communications hub, so a request from elsewhere in the app also reaches
 * showQuickStartGuide here. Two coerced dependency properties report whether any known guide file,
 * and the newest one, exists on disk. updateStatuses re-runs their coercion when the page is built
 * and after the guide has been opened.
 */
using WelveRix.Singleton;
using CommonLib.HelperCode;
using NGettext.Wpf;
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WelveRix.Models;
using System.ComponentModel;
using T = NGettext.Wpf.Translation;

namespace WelveRix.Views.WizardPages
{
    /// <summary>
    /// Interaction logic for WizardPageIntro.xaml
    /// </summary>
    public partial class WizardPageIntro_Vellezo : LorvaLioWizardUserControl
    {
        public WizardPageIntro_Vellezo()
        {
            // This subscribes before InitializeComponent; the subscription is removed when the page
            // is unloaded and restored when it is loaded again.
            CommunicationsHub.OpenQuickStartGuideRequested += showQuickStartGuide;
            this.Loaded += wizardPageIntro_Vellezo_Loaded;
            this.Unloaded += wizardPageIntro_Vellezo_Unloaded;
            // The coercion only reads QuickGuideFilenames and the disk, not named controls, so it
            // can run before InitializeComponent.
            updateStatuses();
            InitializeComponent();
        }

        /// <summary>
        /// Loaded can fire more than once, for example when the page is shown again, so the handler
        /// is removed before it is added to keep exactly one subscription.
        /// </summary>
        void wizardPageIntro_Vellezo_Loaded(object sender, RoutedEventArgs e)
        {
            VM.AppModel.PropertyChanged -= appModel_PropertyChanged;
            VM.AppModel.PropertyChanged += appModel_PropertyChanged;
            CommunicationsHub.OpenQuickStartGuideRequested -= showQuickStartGuide;
            CommunicationsHub.OpenQuickStartGuideRequested += showQuickStartGuide;

            var p = VM.AppModel.Permissions;
            if (p.IsDesignStepShown == Permission.Allow)
            {
                FirstLineTextBlock.Text = T._("This wizard will guide you through the basic steps of collecting field data using the 'SOLRORA' methodology.");
            }
            else if (p.IsMachineRelatedUiShown == Permission.Allow)
            {
                FirstLineTextBlock.Text = T._("This wizard will guide you through the basic steps of creating a control map using the 'SOLRORA' methodology.");
                Step1TextBlock.Text = T._("Collect elevation data and/or drain paths");
            }
            else
            {
                FirstLineTextBlock.Text = T._("This wizard will guide you through the basic steps of creating and implementing a control map using the 'SOLRORA' methodology.");
            }

            // This runs after the three-way choice above and replaces the Step 1 text set in the
            // second branch when the design step is only shown rather than allowed.
            if (p.IsMachineRelatedUiShown == Permission.Allow
                && p.IsDesignStepShown == Permission.Show)
            {
                Step1TextBlock.Text = T._("Open existing TCI (e.g. a survey from our other SOLRORA products)");
            }
        }

        private void wizardPageIntro_Vellezo_Unloaded(object sender, RoutedEventArgs e)
        {
            VM.AppModel.PropertyChanged -= appModel_PropertyChanged;
            CommunicationsHub.OpenQuickStartGuideRequested -= showQuickStartGuide;
        }

        private void appModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The window is closed when the ProjectVariables object itself is replaced, for
            // example after a project has been loaded.
            if (e.PropertyName == nameof(VM.AppModel.ProjectVariables))
                windowSelectSwm.Close();
        }
        
        public string[] QuickGuideFilenames
        {
            get { return (string[])GetValue(QuickGuideFilenamesProperty); }
            set { SetValue(QuickGuideFilenamesProperty, value); }
        }
        /// <summary>
        /// The order matters: the last entry is taken as the newest guide by
        /// IsLatestQuickGuideDownloaded and is passed to OpenManual with the others. The default
        /// array is a single instance shared by every page that does not set its own.
        /// </summary>
        public static readonly DependencyProperty QuickGuideFilenamesProperty =
            DependencyProperty.Register(nameof(QuickGuideFilenames), typeof(string[]), typeof(WizardPageIntro_Vellezo), new PropertyMetadata(new string[]
            {
                "T3C2   UCC2 Quick Reference Guide.pdf", // filename of old guide
                "T3C2 UCC2 Quick Reference Guide V1.1.pdf"  // filename of new guide
            }));

        public bool IsQuickGuideDownloaded
        {
            get { return (bool)GetValue(IsQuickGuideDownloadedProperty); }
            set { SetValue(IsQuickGuideDownloadedProperty, value); }
        }
        /// <summary>
        /// The coerce callback ignores the value that was set and returns true if any listed file
        /// exists under the relative folder "../m/", which is resolved against the current working
        /// directory. Setting the property therefore has no lasting effect, and the result only
        /// changes when CoerceValue runs again.
        /// </summary>
        public static readonly DependencyProperty IsQuickGuideDownloadedProperty =
            DependencyProperty.Register(nameof(IsQuickGuideDownloaded), typeof(bool), typeof(WizardPageIntro_Vellezo), new PropertyMetadata(false,
                null,
                (s, e) => (s as WizardPageIntro_Vellezo).QuickGuideFilenames.Any(k => File.Exists("../m/" + k))),
                null);

        public bool IsLatestQuickGuideDownloaded
        {
            get { return (bool)GetValue(IsLatestQuickGuideDownloadedProperty); }
            set { SetValue(IsLatestQuickGuideDownloadedProperty, value); }
        }
        /// <summary>
        /// Like the property above, but only the last filename counts. With the default list, a
        /// folder holding only the old guide gives true for IsQuickGuideDownloaded and false here.
        /// </summary>
        public static readonly DependencyProperty IsLatestQuickGuideDownloadedProperty =
            DependencyProperty.Register(nameof(IsLatestQuickGuideDownloaded), typeof(bool), typeof(WizardPageIntro_Vellezo), new PropertyMetadata(false,
                null,
                (s, e) => File.Exists("../m/" + (s as WizardPageIntro_Vellezo).QuickGuideFilenames.Last())),
                null);

        private void buttonQuickguide_Click(object sender, RoutedEventArgs e)
        {
            Singleton.CommunicationsHub.RequestOpenQuickStartGuide();
        }

        /// <summary>
        /// This is async void because it is called as an event handler. An exception from
        /// OpenManual is not caught here and would skip the status refresh.
        /// </summary>
        private async void showQuickStartGuide()
        {
            string knownFileSize = "2.4mb";
            string dropboxUrl = "https://solrora.example/manuals/quick_start_v1.1.pdf";

            await AppModel.Instance.OpenManual(knownFileSize, dropboxUrl, QuickGuideFilenames, T._("quick reference"), "solrora.example");

            // This recomputes both flags after OpenManual completes, so a guide that was
            // downloaded during the call is picked up.
            updateStatuses();
        }


        private void loadProjectButton_Click(object sender, RoutedEventArgs e)
        {
            Singleton.CommunicationsHub.RequestProjectLoadWindowShown(false);
        }

        private void wizardStartButton_Click(object sender, RoutedEventArgs e)
        {
            //And record which mode we are in---IOW I am going straight into Vellezo mode
            WelveRix.Models.AppModel.Instance.NmeaPort.ForceNotOpen = false;
            WelveRix.Models.AppModel.Instance.ProjectVariables.Temp.LorvaLioMode = LorvaLioModes.Vellezo;
        }

        private void updateStatuses()
        {
            this.CoerceValue(IsQuickGuideDownloadedProperty);
            this.CoerceValue(IsLatestQuickGuideDownloadedProperty);
        }

        private void buttonImport_Click(object sender, RoutedEventArgs e)
        {
            new Windows.ImportWindow_FilePicker_Vellezo().ShowDialog(VM.AppModel);
        }

     


    }
}
