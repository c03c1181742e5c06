/*
 * A support window that checks once a second whether the remote-support helper is online, shows
 * its status and ID, and offers to download and install it when it is offline. A thread-pool timer
 * drives updateStatusOnUI, which queries the helper off the UI thread and sends each UI change
 * through DispatcherHelper.RunOnUI. The timer is paused while a check runs and during
 * installation. The _isDisposed flag, set on Closed, stops it from being restarted. Notifications
 * appear in a text box and clear themselves after a delay.
 */
using WelveRix.Singleton;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommonLib.HelperCode;
using CommonLib.Models;
using System.Windows.Media;
using CommonWindows.HelperCode;
using static NGettext.Wpf.Translation;
using static CommonLib.Telemetry;

namespace WelveRix.Views.Windows
{
    /// <summary>
    /// Interaction logic for GetSupportPage_Vellezo.xaml
    /// </summary>
    public partial class GetSupportPage_Vellezo : WindowBase
    {
        public static readonly DependencyProperty BusyIndicationStatusProperty = DependencyProperty.Register("BusyIndicationStatus", typeof(BusyStatus), typeof(GetSupportPage_Vellezo), new PropertyMetadata(new BusyStatus()));

        public BusyStatus BusyIndicationStatus
        {
            get => (BusyStatus)GetValue(BusyIndicationStatusProperty);
            set => SetValue(BusyIndicationStatusProperty, value);
        }

        public static readonly DependencyProperty AnyDeskIdProperty =
             DependencyProperty.Register("AnyDeskId", typeof(string), typeof(GetSupportPage_Vellezo), new PropertyMetadata(default_anydesk_id_hint));

        /// <summary>
        /// This text also marks that no ID has been fetched yet. updateStatusOnUI fetches the ID
        /// only while the shown value equals this text.
        /// </summary>
        const string default_anydesk_id_hint = "Loading...";

        public string AnyDeskId
        {
            get => (string)GetValue(AnyDeskIdProperty);
            set => SetValue(AnyDeskIdProperty, value);
        }

        TimeSpan _updateStatusTimerPeriod = TimeSpan.FromSeconds(1);
        readonly Timer _updateStatusTimer;
        bool _isDisposed = false;

        public GetSupportPage_Vellezo()
        {
            InitializeComponent();

            // A due time of zero makes the first check run right away. Each tick first stops the
            // timer with Change(-1, -1), so a slow query cannot overlap the next tick. It then
            // restarts the timer with the one-second period in finally. Both changes and Closed's
            // dispose take the timer's lock, so no change reaches a disposed timer.
            _updateStatusTimer = new Timer(state =>
            {
                lock (_updateStatusTimer)
                {
                    if (_isDisposed) return;
                    _updateStatusTimer.Change(-1, -1);
                }
                try
                {
                    updateStatusOnUI();
                }
                catch (Exception ex)
                {
                    // This call is not awaited. The message appears and clears on its own.
                    setNotification(_("Error querying AnyDesk ID. Is it running as admin?") + Environment.NewLine + ex.Message);
                    TrackException(ex, ex is Win32Exception);
                }
                finally
                {
                    // Once Closed has disposed the timer, it must not be restarted.
                    lock (_updateStatusTimer)
                        if (!_isDisposed)
                            _updateStatusTimer.Change(_updateStatusTimerPeriod, _updateStatusTimerPeriod);
                }
            }, null, Timeout.InfiniteTimeSpan, _updateStatusTimerPeriod);
            // Started only once assigned, as the first tick reads _updateStatusTimer.
            _updateStatusTimer.Change(TimeSpan.Zero, _updateStatusTimerPeriod);

            Closed += (s, e) =>
            {
                lock (_updateStatusTimer)
                {
                    _updateStatusTimer.Dispose();
                    _isDisposed = true;
                }
            };
        }

        /// <remarks>Must not be called on the UI thread!</remarks>
        private bool updateStatusOnUI()
        {
            // The status query runs on the calling pool thread. Only the UI updates below are sent
            // to the dispatcher.
            var (isOnline, message) = AnydeskHelpers.GetAnyDeskOnlineStatus();

            var anyDeskId = DispatcherHelper.RunOnUI(() =>
            {
                onlineStatusTextBox.Text = message;
                onlineStatusTextBox.Foreground = isOnline ? Brushes.Green : Brushes.Red;

                setupButton.Visibility = isOnline ? Visibility.Collapsed : Visibility.Visible;
                // Going offline resets the ID to the marker text, so the ID is fetched again the
                // next time the helper comes online.
                if (!isOnline)
                    AnyDeskId = default_anydesk_id_hint;

                return AnyDeskId;
            });

            // On the first online check the shown ID is still "Loading...", so the ID is fetched
            // here once, and later checks find a real ID and skip the fetch. A null result shows
            // an error text instead. That text is not the marker, so no new fetch happens until
            // the helper goes offline.
            if (isOnline && anyDeskId == default_anydesk_id_hint)
            {
                anyDeskId = AnydeskHelpers.GetAnyDeskID();

                DispatcherHelper.RunOnUI(() => AnyDeskId = anyDeskId ?? _("Error getting ID. Please restart."));
            }

            return isOnline;
        }

        private async void installProgram(object sender, RoutedEventArgs e)
        {
            try
            {
                // The object returned by Start is disposed when the block exits, including when
                // the download throws.
                using (BusyIndicationStatus.Start(_("Downloading support package (~4MB)"), allowCancel: true))
                {
                    // Status checks stop during download and installation. They restart at once
                    // afterwards, also after a failure or cancel, unless the window has been closed
                    // in the meantime.
                    _updateStatusTimer.Change(-1, -1);
                    await AnydeskHelpers.DownloadAndInstall(BusyIndicationStatus.ProgressChangedEventHandler);
                    BusyIndicationStatus.BusyIndicatorText = _("Finishing up");
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // cancelled
            {
            }
            catch (ExceptionTelemetryIgnored ex)
            {
                // Messages from ExceptionTelemetryIgnored are shown without being tracked. Win32
                // error 1223, marked as a cancellation, is ignored silently.
                MessageBoxHelper.ShowNonblocking(ex.Message);
            }
            catch (Exception ex)
            {
                // All other failures are tracked and reported to the user with their message.
                TrackException(ex);
                MessageBoxHelper.ShowNonblocking(_("There was an error setting up the remote support. Please try again.") + Environment.NewLine 
                    + _("Error message: ") + ex.Message);
            }
            finally
            {
                if (!_isDisposed) _updateStatusTimer.Change(TimeSpan.Zero, _updateStatusTimerPeriod);
            }
        }

        private void copyToClipboard(object sender, RoutedEventArgs e)
        {
            // Copies whatever the ID text holds at that moment, which may still be the loading
            // text or the error text.
            Clipboard.SetText(AnyDeskId);
            setNotification(_("Copied to clipboard"));
        }

        /// <summary>
        /// Shows the text at once, then clears the box after expireAfter, which is 30 seconds by
        /// default.
        /// </summary>
        async Task setNotification(string text, TimeSpan? expireAfter = null)
        {
            // this is called outside dispatcher so sometimes we need to switch back to the dispatcher thread
            try
            {
                DispatcherHelper.RunOnUI(() => textboxNotification.Text = text);

                // Clearing is also sent to the dispatcher, because the continuation runs on a pool
                // thread.
                await Task.Run(() => Task.Delay(expireAfter ?? TimeSpan.FromSeconds(30))).ContinueWith(_ => DispatcherHelper.RunOnUI(() => textboxNotification.Text = ""));
            }
            catch { } // ignore disposed objectdisposed exception
        }

        private void close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
