/*
 * Debounces a UI action. Each Kick cancels the token of the pending or running invocation and
 * restarts a DispatcherTimer, so the action runs only after the kicks pause for the interval. The
 * tick handler runs the synchronous or async action on the dispatcher thread with the current
 * token and flips Running and Active for binding. In complete-once mode, kicks that arrive during
 * a run only set a flag, and that flag restarts the timer after the run ends. Kick, the tick
 * handler and cancelAnd share _canceller, _runItForMeOneMoreTime and the timer.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Throttles the specified action so that no matter how often it is kicked it will only be excuted ever X seconds.
    /// Usefull for delay the UI search as the user continues to type.
    /// </summary>
    public class DispatcherThrottle : NotifyPropertyChanged
    {
        /// <summary>
        /// When true, a kick that arrives while Active neither cancels the running work nor
        /// restarts the timer.
        /// </summary>
        private readonly bool _completeOnceKicked;
        /// <summary>
        /// Any number of kicks during one run collapse into this single flag, which the tick
        /// handler clears when it acts on it.
        /// </summary>
        private volatile bool _runItForMeOneMoreTime;
        /// <summary>
        /// Only one of the two delegates is set by the public constructors, and the tick handler
        /// tries the async one first.
        /// </summary>
        private readonly Func<CancellationToken, Task> _elapsedActionAsync;
        private readonly Action<CancellationToken> _elapsedActionSynchronous;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Replaced on every restart. The token handed to an action is cancelled by the next
        /// restart or Cancel, so a running action can see that newer input arrived. It is null
        /// after Cancel.
        /// </summary>
        private System.Threading.CancellationTokenSource _canceller;
        private bool _running;
        private bool _active;

        /// <summary>
        /// Creates a new DispatcherThrottle instance
        /// </summary>
        /// <param name="milliseconds">The period of time to wait before the action should be executed</param>
        /// <param name="elapsedAction">The action to throttle</param>
        /// <param name="completeOnceKicked">If true once a kick has been executed
        /// it won't execute again until that kick has completed. Associated actions will always be
        /// executed if they have been kicked, even if they have been cancelled.</param>
        /// <param name="priority">The priority to use for the background operation (normally DispatcherPriority.Background)</param>
        public DispatcherThrottle(int milliseconds,
            Func<CancellationToken, Task> elapsedAction,
            bool completeOnceKicked = false,
            DispatcherPriority priority = DispatcherPriority.Background) : this(milliseconds, completeOnceKicked, priority)
        {
            _elapsedActionAsync = elapsedAction;
        }

        /// <summary>
        /// Creates a new DispatcherThrottle instance
        /// </summary>
        /// <param name="milliseconds">The period of time to wait before the action should be executed</param>
        /// <param name="elapsedAction">The action to throttle. Will start on the UI thress</param>
        /// <param name="completeOnceKicked">If true once ta kick has been executed
        /// it won't execute again until that kick has completed. Associated actions will always be
        /// executed if they have been kicked, even if they have been cancelled.</param>
        /// <param name="priority">The priority to use for the background operation (normally DispatcherPriority.Background)</param>
        public DispatcherThrottle(int milliseconds,
            Action<CancellationToken> elapsedAction,
            bool completeOnceKicked = false,
            DispatcherPriority priority = DispatcherPriority.Background) : this(milliseconds, completeOnceKicked, priority)
        {
            _elapsedActionSynchronous = elapsedAction;
        }

        /// <summary>
        /// An exception that is assignable to any type in this set restarts the timer even when no
        /// rerun was requested.
        /// </summary>
        DotSpatial.Topology.Voronoi.HashSet<Type> _retryOnTheseExceptions = new DotSpatial.Topology.Voronoi.HashSet<Type>();

        DispatcherThrottle(int milliseconds,
            bool completeOnceKicked = false,
            DispatcherPriority priority = DispatcherPriority.Background)
        {
            _completeOnceKicked = completeOnceKicked;
            // The priority sets where ticks sit in the dispatcher queue. The timer starts
            // disabled, so nothing runs before the first Kick.
            _timer = new DispatcherTimer(priority)
            {
                Interval = TimeSpan.FromMilliseconds(milliseconds),
                IsEnabled = false
            };
            _timer.Tick += elapsed_Handler;
        }

        /// <summary>
        /// currently executing?
        /// </summary>
        public bool Running
        {
            get => _running;
            set => setValue(ref _running, value);
        }

        /// <summary>
        /// Any pending actions
        /// </summary>
        public bool Active
        {
            get => _active;
            set => setValue(ref _active, value);
        }

        /// <summary>
        /// retry the timer if this is not the last exception.
        /// </summary>
        public DispatcherThrottle RekickOnException(Type exceptionType)
        {
            // Registered types are checked with IsAssignableFrom, so a base type also matches its
            // subclasses. Returning this lets registrations chain after construction.
            _retryOnTheseExceptions.Add((exceptionType));
            return this;
        }


        /// <summary>
        /// Kick is our 'start' method, which will queue the timer
        /// </summary>
        public void Kick()
        {
            // For example, three kicks during one run produce one extra run. The pending tick is
            // not delayed by them.
            if (_completeOnceKicked && Active)
            {
                // if we are meant to run once, and falied / or cancelled / hit a bump, regardless, restart our work
                _runItForMeOneMoreTime = true;
                return;
            }

            Active = true;
            // With a 500 ms interval, kicks at 0, 200 and 400 ms give a single tick at 900 ms.
            // Each kick stops the timer, cancels the old token and starts counting again.
            cancelAnd(true);
        }

        /// <summary>
        /// This is async void because it is an event handler. An exception rethrown here has no
        /// task to hold it, so it reaches the dispatcher as an unhandled exception.
        /// </summary>
        private async void elapsed_Handler(object sender, EventArgs e)
        {
            _timer.Stop();
            try
            {
                Running = true;

                if (_elapsedActionAsync != null)
                {
                    // After Cancel, _canceller is null, so the action gets a default token that
                    // can never be cancelled.
                    await _elapsedActionAsync(_canceller?.Token ?? new CancellationToken());
                }
                else // (_elapsedActionSynchronous != null)
                {
                    _elapsedActionSynchronous(_canceller?.Token ?? new CancellationToken());
                }
            }
            catch (Exception ex)
            {
                // some work has been done ultimately as a result of the user's request
                Running = false;

                // A rerun requested during a failed run still goes ahead, and an exception that
                // matches a registered type reruns too. Otherwise the throttle goes idle.
                if (_runItForMeOneMoreTime || _retryOnTheseExceptions.Any(t => t.IsAssignableFrom(ex.GetType())))
                {
                    _runItForMeOneMoreTime = false;

                    Active = true;
                    cancelAnd(true);
                }
                else
                {
                    Active = false;
                }

                // Rethrowing keeps the original stack. The finally block still clears Running, but
                // the code after the try is skipped, so the restart decision for failures is made
                // in this catch.
                throw;
            }
            finally
            {
                Running = false;
            }

            // This is the success path. A rerun requested mid-run restarts the timer with a fresh
            // token, and otherwise the throttle reports idle.
            if (_runItForMeOneMoreTime)
            {
                _runItForMeOneMoreTime = false;

                Active = true;
                cancelAnd(true);
            }
            else
            {
                Active = false;
            }
        }

        /// <summary>
        /// Stop waiting for the action to be executed.
        /// </summary>
        public void Cancel()
        {
            cancelAnd(false);
        }

        void cancelAnd(bool restart)
        {
            _timer.Stop();
            // Cancelling signals any action still using the old token before its source is
            // disposed and replaced.
            _canceller?.Cancel();
            _canceller?.Dispose();

            // A restart counts the full interval from now. Active mirrors the restart choice, so
            // Cancel leaves it false.
            if (restart)
            {
                _canceller = new CancellationTokenSource();
                _timer.Start();
            }
            else
            {
                _canceller = null;
            }
            Active = restart;
        }
    }
}
