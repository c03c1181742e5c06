using System;
using System.Threading;

namespace CommonLib.HelperCode
{
    public static class CancellationTokenSourceExtensions
    {
        /// <summary>
        /// Safely call Cancel on this instance.
        /// This method is thread-safe and is guaranteed to not throw ObjectDisposedException.
        /// </summary>
        public static void TryCancel(this CancellationTokenSource token)
        {
            if (token == null)
                throw new ArgumentNullException("token");
            try
            {
                token.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // ignore, we don't care if the cts was already disposed
            }
        }
    }
}
