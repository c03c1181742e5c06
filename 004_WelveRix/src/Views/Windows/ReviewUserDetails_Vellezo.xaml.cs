/*
 * Shows a licence review panel inside a ChildWindow. Show stores the AppModel, loads the unlock
 * details from disk into UserDetails, writes the expiry line and hooks the window's Closed event.
 * The OK button runs applyUnlock, which asks for confirmation on a blank code and sets Sending
 * while Permissions.RefreshCredentials runs under a busy indicator. On success the window closes;
 * otherwise the expiry line is redrawn. ContainerWindow must be set before Show is called.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using CommonLib;
using CommonLib.HelperCode;
using NGettext.Wpf;
using Xceed.Wpf.Toolkit;
using WelveRix.Controls;
using WelveRix.Models;
using System.Windows.Threading;

namespace WelveRix.Views.Windows;

/// <summary>
/// Interaction logic for ReviewUserDetails_Vellezo.xaml
/// </summary>
public partial class ReviewUserDetails_Vellezo : UserControl
{
    public static readonly DependencyProperty ContainerWindowProperty = DependencyProperty.Register("ContainerWindow", typeof (ChildWindow), typeof(ReviewUserDetails_Vellezo));
    public static readonly DependencyProperty UserDetailsProperty = DependencyProperty.Register("UserDetails", typeof (UnlockDetailsSnapshot), typeof (ReviewUserDetails_Vellezo), new PropertyMetadata(null));
    public static readonly DependencyProperty SendingProperty = DependencyProperty.Register( "Sending", typeof(bool), typeof(ReviewUserDetails_Vellezo), new PropertyMetadata(false));
    /// <summary>
    /// Static, so it is shared by every instance; Show sets it and the Closed handler clears it.
    /// </summary>
    public static bool IsUserDetailOpen = false;
    private AppModel? _appModel;
    

    public ReviewUserDetails_Vellezo()
    {
        InitializeComponent();
        // Makes this control the binding source, so XAML bindings resolve against UserDetails and
        // Sending.
        DataContext = this;
    }
    public void ReviewUserDetails_Vellezo_Closed(object? sender, EventArgs e)
    {
        // If Show was never called, _appModel is null and the lifted comparison is false, so the
        // process is not ended.
        if (_appModel?.Permissions.SupportsUnlicenced == Permission.Allowed && _appModel.Permissions.IsDemo)
        {
            // Ends the whole process, so IsUserDetailOpen is never reset on this path.
            Environment.Exit(0);
        }
        IsUserDetailOpen = false;
    }

    /// <summary>
    /// Raised after every refresh attempt, whether it succeeds, fails or throws, with null event
    /// args.
    /// </summary>
    public event EventHandler? UpdateUI;
    public ChildWindow ContainerWindow
    {
        get => (ChildWindow)GetValue(ContainerWindowProperty);
        set => SetValue(ContainerWindowProperty, value);
    }
    public UnlockDetailsSnapshot UserDetails
    {
        get { return (UnlockDetailsSnapshot)GetValue(UserDetailsProperty); }
        set { SetValue(UserDetailsProperty, value); }
    }
    public bool Sending
    {
        get => (bool)GetValue(SendingProperty);
        set => SetValue(SendingProperty, value);
    }
    public void Show(AppModel appModel)
    {
        _appModel = appModel;
        // This snapshot is the object later handed to RefreshCredentials; refreshExpiryMessage
        // reads its own separate copy from disk.
        UserDetails = Permissions.GetUnlockDetailsFromDisk();

        refreshExpiryMessage();

        Telemetry.Obsolete_TrackPageView("ReviewUserDetails");
        ContainerWindow.Show();
        IsUserDetailOpen = true;

        // Removing before adding keeps exactly one subscription when Show runs more than once on
        // the same window.
        ContainerWindow.Closed -= ReviewUserDetails_Vellezo_Closed;
        ContainerWindow.Closed += ReviewUserDetails_Vellezo_Closed;
    }

    private void refreshExpiryMessage()
    {
        UnlockDetailsSnapshot snapshot = Permissions.GetUnlockDetailsFromDisk();
        // Both lines are cleared first so no stale text stays when the code is blank or expiration
        // is off.
        textBlockLicensedEndDate.Text = "";
        textBlockDemoEndDate.Text = "";

        if (snapshot.IsUsingExpiration && !string.IsNullOrWhiteSpace(snapshot.UnlockCode))
        {
            if (!snapshot.IsAfterExpiry)
            {
                // For a dealer demo before expiry, the argument "Demo " gives "Demo unlock ends
                // at:", then the local expiry date as yyyy-MM-dd.
                textBlockDemoEndDate.Text = Translation._("{0}unlock ends at:", snapshot.IsDealerDemo ? "Demo " : "") + " " +
                                                    snapshot.LicenseExpiry.ToLocalTime().ToString("yyyy-MM-dd");
            }
            else
            {
                textBlockDemoEndDate.Text = Translation._("{0}unlock ended at:", snapshot.IsDealerDemo ? "Demo " : "") + " " + 
                                                    snapshot.LicenseExpiry.ToLocalTime().ToString("yyyy-MM-dd");
            }
        }
    }

    private async void buttonOkUserDetails_Click(object sender, RoutedEventArgs e)
    {
        textBlockDemoEndDate.Text = "";
        textBlockLicensedEndDate.Text = "";
        await applyUnlock();
    }
    private async Task applyUnlock()
    {
        bool success = false;
        // The busy indicator is disposed when this block exits, including on the early return.
        using (_appModel!.BusyIndicationStatus.Start(Translation._("Updating license details")))
        {
            string errorMessage = Translation._("Are you sure you want to enter a blank unlock code?");
            errorMessage += GlobalProperties.IsSupportDemo() ? "" : Translation._("{0} will be turned off.", GlobalProperties.ApplicationName.Description());

            UnlockDetailsSnapshot snapshot = UserDetails;
            // Only a blank or whitespace code triggers the prompt, and any answer other than Yes
            // stops before the refresh.
            if (string.IsNullOrWhiteSpace(snapshot.UnlockCode) && MessageBoxResult.Yes !=
                MessageBoxHelper.Show(errorMessage, Translation._("Blank unlock code"), MessageBoxButton.YesNo))
            {
                return;
            }

            try
            {
                Sending = true;
                success = await _appModel.Permissions.RefreshCredentials(snapshot, Permissions.SourceOfRefreshRequests.UnlockWindow);
            }
            finally
            {
                // Runs even if RefreshCredentials throws, so Sending never stays true.
                Sending = false;
                UpdateUI?.Invoke(this, null);
            }
        }

        if (success)
        {
            ContainerWindow.Close();
        }
        else
        {
            // Rereads the details from disk and redraws the expiry line at Send priority.
            DispatcherHelper.RunOnUI( () =>
            {
                refreshExpiryMessage();
            }, DispatcherPriority.Send);
        }
    }
    private void buttonCancelUserDetails_Click(object sender, RoutedEventArgs e)
    {
        // Closing triggers the Closed handler hooked in Show, which may exit the application.
        ContainerWindow.Close();
    }
}
