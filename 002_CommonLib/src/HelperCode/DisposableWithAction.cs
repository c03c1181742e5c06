/*
 * Runs a given action when disposed, so a using block can undo or close something on exit; calling
 * Dispose twice runs the action twice.
 */
using System;

namespace CommonLib.HelperCode
{
    public class DisposableWithAction : IDisposable
    {
        public DisposableWithAction(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            OnDispose = action;
        }

        public Action OnDispose { get; }

        public void Dispose()
        {
            OnDispose();
        }
    }
}
