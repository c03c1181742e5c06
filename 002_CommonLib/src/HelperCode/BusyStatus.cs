/*
 * Tracks one busy activity for WPF binding. Start resets the state, shows the indicator and
 * returns a disposable whose action is FinishAndResetCancelled. Cancellation flows from
 * CancelCommand or Cancel into IsCancelled, which cancels the shared CancellationTokenSource.
 * Resetting IsCancelled swaps in a fresh source, so a worker must read CancellationToken after
 * Start. Progress arrives through ProgressChangedEventHandler, which updates the percentage and
 * text; the percentage decides IsIndeterminate unless ForceIndeterminate holds it on.
 */
using NGettext.Wpf;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;


using System.Windows.Threading;


namespace CommonLib.HelperCode
{
    public class BusyStatus : NotifyPropertyChanged
    {

        /// <summary>
        /// Static, so every BusyStatus and any view bound to it share this one routed command
        /// instance.
        /// </summary>
        public static RoutedCommand CancelActivityCommand = new RoutedCommand();


        public BusyStatus()
        {

            // The command is disabled once IsCancelled is true. Its enabled state refreshes only
            // when WPF raises RequerySuggested, because SimpleCommand forwards CanExecuteChanged
            // to it.
            CancelCommand = new SimpleCommand
            {
                CanExecuteDelegate = x => !IsCancelled,
                ExecuteDelegate = x => IsCancelled = true
            };

            // A null argument does nothing, since both null-conditional checks then fail. Negative
            // percentages are skipped, and UserState replaces the text only when it is a string.
            ProgressChangedEventHandler = (o, e) =>
              {
                  if (e?.ProgressPercentage >= 0)
                  {
                      BusyIndicatorProgressValue = e.ProgressPercentage;
                  }

                  if (e?.UserState is string s)
                  {
                      BusyIndicatorText = s;
                  }
              };

        }



        bool _showBusyIndicator;
        public bool ShowBusyIndicator
        {
            get => _showBusyIndicator;
            set => setValue(ref _showBusyIndicator, value);
        }

        bool _allowCancel;
        bool _busyIndicatorIsIndeterminate;

        bool _isCancelled;
        string _busyIndicatorText = "Busy";
        int _busyIndicatorProgressValue;
        /// <summary>
        /// Defaults to 200 ms, the same value Start substitutes when no delay is passed.
        /// </summary>
        TimeSpan _displayDelay = TimeSpan.FromMilliseconds(200);

        /// <summary>A task (token) cancellation token source.</summary>
        public CancellationToken CancellationToken => _cancellationTokenSource.Token;

        /// <summary> Cancels busy activity
        /// </summary>
        public void Cancel()
        {
            IsCancelled = true;
        }
        /// <summary>True if activity was cancelled by user
        /// </summary>
        public bool IsCancelled
        {
            get => _isCancelled;
            set
            {
                setValue(ref _isCancelled, value);
                // Assigning true cancels the current source every time. Assigning false always
                // disposes and replaces the source, even when the flag was already false. A token
                // read before that reset belongs to the disposed source and never sees later
                // cancellations.
                if (value)
                {
                    _cancellationTokenSource.Cancel();
                }
                else
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = new CancellationTokenSource();
                }
            }
        }

        /// <summary> True if the user can cancel busy activity
        /// </summary>
        public bool AllowCancel
        {
            get => _allowCancel;
            set
            {
                setValue(ref _allowCancel, value);
                // Enabling cancel clears any earlier cancellation, which also creates a fresh
                // token source.
                if (_allowCancel)
                {
                    IsCancelled = false;
                }
            }
        }

        bool _forceIndeterminate;

        /// <summary> Sets indicator to indeterminate until progress happens
        /// </summary>
        public bool ForceIndeterminate
        {
            get => _forceIndeterminate;
            set
            {
                // Turning this off does not clear IsIndeterminate; only the next changed progress
                // value or FinishAndResetCancelled does that.
                if (setValue(ref _forceIndeterminate, value))
                {
                    if (value)
                    {
                        IsIndeterminate = true;
                    }
                }
            }
        }

        #region Event Handlers

        public ProgressChangedEventHandler ProgressChangedEventHandler;

        #endregion

        #region Properties
        public bool IsIndeterminate
        {
            get => BusyIndicatorIsIndeterminate;
            set => BusyIndicatorIsIndeterminate = value;
        }
        public bool BusyIndicatorIsIndeterminate
        {
            get => _busyIndicatorIsIndeterminate;
            // Raises change notification for both names, so bindings to either alias update.
            set => setValue(ref _busyIndicatorIsIndeterminate, value, nameof(BusyIndicatorIsIndeterminate), nameof(IsIndeterminate));
        }

        public string BusyIndicatorText
        {
            get => _busyIndicatorText;
            set => setValue(ref _busyIndicatorText, value);
        }

        public int BusyIndicatorProgressValue
        {
            get => _busyIndicatorProgressValue;
            set
            {
                // Recomputed only when setValue reports a change: a value of 0 or below means
                // indeterminate, so 0 shows a spinning bar and 40 shows a 40% bar, unless
                // ForceIndeterminate is set.
                if (setValue(ref _busyIndicatorProgressValue, value))
                {
                    if (!ForceIndeterminate)
                    {
                        IsIndeterminate = value <= 0;
                    }
                }
            }
        }

        /// <summary>
        /// Only stored and announced for bindings; nothing in this class waits on it.
        /// </summary>
        public TimeSpan DisplayDelay
        {
            get => _displayDelay;
            set => setValue(ref _displayDelay, value);
        }

        #endregion

        #region Commands
        public ICommand CancelCommand { get; }
        #endregion

        CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        ///     Indicates that an activity is commencing
        /// </summary>
        /// <param name="text">Text to display</param>
        /// <param name="allowCancel">If set to <c>true</c> , allow user to cancel activity.</param>
        /// <param name="displayAfter">Display activity after, null means now.</param>
        /// <param name="progress">Progress after</param>
        /// <param name="isIndeterminate">If set to <c>true</c> sets this status to Indeterminate until progress happens.</param>
        /// <returns>A IDisposable object to indicate end of activity</returns>
        public IDisposable Start(string text, bool allowCancel = false, TimeSpan? displayAfter = null, int progress = 0, bool isIndeterminate = false)
        {
            // A null displayAfter becomes 200 ms, so the TimeSpan.Zero branch below runs only when
            // zero is passed explicitly.
            displayAfter ??= TimeSpan.FromMilliseconds(200);
            DisplayDelay = displayAfter.Value;
            AllowCancel = allowCancel;
            BusyIndicatorText = text;
            // Progress is set before IsIndeterminate = true, so the bar starts indeterminate even
            // for a nonzero starting progress. IsCancelled = false comes after AllowCancel, so a
            // fresh token exists whatever allowCancel is.
            BusyIndicatorProgressValue = progress;
            IsIndeterminate = true;
            ForceIndeterminate = isIndeterminate;
            IsCancelled = false;
            ShowBusyIndicator = true;
            // ReSharper disable once PossibleInvalidOperationException
            if (displayAfter == TimeSpan.Zero)
            {
                // A synchronous Invoke of an empty delegate at Background priority waits until
                // dispatcher work of higher priority, such as layout and render, has run. This
                // means the indicator is drawn before the caller continues.
                Application.Current?.Dispatcher?.Invoke(DispatcherPriority.Background, new ThreadStart(delegate { }));
            }
            // The action handed to DisposableWithAction is FinishAndResetCancelled, which clears
            // the state this method set up.
            return new DisposableWithAction(() => { FinishAndResetCancelled(); });
        }

        #region Methods


        /// <summary> Hides the busy indicator and resets Cancelled
        /// This is the going to be the most called method
        /// </summary>
        public void FinishAndResetCancelled()
        {
            // The progress value, ForceIndeterminate and DisplayDelay keep their last values until
            // the next Start overwrites them.
            ShowBusyIndicator = false;
            AllowCancel = false;
            // This swaps in a new token source, so tokens handed out during the finished activity
            // are never cancelled afterward.
            IsCancelled = false;
            IsIndeterminate = false;
            BusyIndicatorText = "Busy";
        }

        #endregion
    }
    public class SimpleCommand : ICommand
    {
        public Predicate<object> CanExecuteDelegate { get; set; }
        public Action<object> ExecuteDelegate { get; set; }

        /// <summary>
        /// With no predicate set, the command is always executable.
        /// </summary>
        public bool CanExecute(object parameter) => CanExecuteDelegate?.Invoke(parameter) ?? true;

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public void Execute(object parameter)
        {
            ExecuteDelegate?.Invoke(parameter);
        }
    }
}
