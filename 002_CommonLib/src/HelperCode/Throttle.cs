/*
 * Debounces an action. Each Kick restarts a timer, and only when Milliseconds pass without another
 * Kick does the synchronous or asynchronous action run, given that kick's cancellation token. With
 * completeOnceKicked, kicks that arrive while a cycle is pending or running do not restart the
 * timer but set a flag, and the handler kicks once more when the run ends, so a burst collapses
 * into at most one extra run. Running, RunningTask and Active raise change notifications through
 * setValue, and Cancel stops a pending run and signals the token of one in progress.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CommonLib.HelperCode
{
    public class Throttle : NotifyPropertyChanged
    {
        private readonly bool _completeOnceKicked;
        /// <summary>
        /// volatile because Kick sets it while the handler, which runs as a task continuation,
        /// clears and reads it.
        /// </summary>
        private volatile bool _runItForMeOneMoreTime;
        /// <summary>
        /// Exactly one of these two is set, depending on which public constructor was used; the
        /// handler checks the asynchronous one first.
        /// </summary>
        private readonly Func<CancellationToken, Task> _elapsedActionAsync;
        private readonly Action<CancellationToken> _elapsedActionSynchronous;

        private CancellationTokenSource _canceller;
        private readonly object _cancellerLock = new object();
        private bool _running;
        private Task _runningTask;
        private bool _active;

        public Throttle(int milliseconds, Func<CancellationToken, Task> elapsedAction, bool completeOnceKicked = false)
            : this(milliseconds, completeOnceKicked)
        {
            _elapsedActionAsync = elapsedAction;
        }

        public Throttle(int milliseconds, Action<CancellationToken> elapsedAction, bool completeOnceKicked = false)
            : this(milliseconds, completeOnceKicked)
        {
            _elapsedActionSynchronous = elapsedAction;
        }

        private Throttle(int milliseconds, bool completeOnceKicked = false)
        {
            _completeOnceKicked = completeOnceKicked;
            Milliseconds = milliseconds;
        }

        public bool Running
        {
            get => _running;
            private set => setValue(ref _running, value);
        }

        public Task RunningTask
        {
            get => _runningTask;
            private set => setValue(ref _runningTask, value);
        }

        public bool Active
        {
            get => _active;
            set => setValue(ref _active, value);
        }

        public int Milliseconds { get; }

        public void Kick()
        {
            // In this mode a kick during a pending or running cycle only requests a repeat, and
            // the timer is not restarted, so the first kick of a burst sets when the run happens.
            if (_completeOnceKicked && Active)
            {
                _runItForMeOneMoreTime = true;
                return;
            }

            Active = true;

            // Cancelling the previous source stops its pending delay and, because the continuation
            // is registered with that token, keeps its handler from starting; a run already in
            // progress sees the cancellation on its token.
            CancellationToken token;
            lock (_cancellerLock)
            {
                _canceller?.Cancel();
                _canceller?.Dispose();
                _canceller = new CancellationTokenSource();
                token = _canceller.Token;
            }
            // A delay cancelled by a later Kick or by Cancel cancels this continuation too, so a
            // superseded kick never reaches the handler.
            Task.Delay(TimeSpan.FromMilliseconds(Milliseconds), token).ContinueWith(o =>
            {
                elapsed_Handler(token);
            }, token);
        }

        private async void elapsed_Handler(CancellationToken token)
        {
            // Cleared before the action starts, so only kicks that arrive during this run cause
            // another run.
            _runItForMeOneMoreTime = false;
            Running = true;
            try
            {
                // Catches a cancellation that arrived between the delay finishing and the handler
                // starting.
                token.ThrowIfCancellationRequested();
                if (_elapsedActionAsync != null)
                {
                    RunningTask = _elapsedActionAsync(token);
                    await RunningTask;
                }
                else
                    _elapsedActionSynchronous(token);
            }
            catch (OperationCanceledException)
            {
                // This can happen if this timer has started the routine
                // OR if explicitly awaiting for this timer to be completed
                // We don't care the user cancelled. We just want to make sure we finished so that we can kick once our 
                // other awaiting code has completed.
            }
            catch (Exception ex) when (ex.InnerException is OperationCanceledException)
            {
                // This can happen if this timer has started the routine
                // OR if explicitly awaiting for this timer to be completed
                // We don't care the user cancelled. We just want to make sure we finished so that we can kick once our 
                // other awaiting code has completed.
            }
            catch (Exception ex)
            {
                // The action's own failure is recorded here, as nothing awaits this handler on the
                // pool thread; the repeat kick below still runs.
                Telemetry.TrackException(ex);
            }
            finally
            {
                // Reset in finally, so the flags drop whatever the action did.
                Running = false;
                // Active is left to a later cycle that superseded this one.
                lock (_cancellerLock)
                {
                    if (_canceller == null || _canceller.Token == token)
                        Active = false;
                }
            }

            // Active is false here unless a later cycle owns it, so this Kick starts a fresh delay
            // instead of being recorded as another repeat request.
            if (_runItForMeOneMoreTime)
                Kick();
        }

        /// <summary>
        /// The repeat flag is not cleared, so a running action that was kicked again still kicks
        /// once more after it finishes.
        /// </summary>
        public void Cancel()
        {
            lock (_cancellerLock)
            {
                _canceller?.Cancel();
                _canceller?.Dispose();
                _canceller = null;
            }
            Active = false;
        }
    }
}
