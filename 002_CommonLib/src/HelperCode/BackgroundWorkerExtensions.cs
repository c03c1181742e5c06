using System.ComponentModel;
using System.Threading;

namespace CommonLib.HelperCode
{
    public static class BackgroundWorkerExtensions
    {
        /// <summary>
        /// Gets a new CancellationToken that will cancel the given <paramref name="worker"/> when it is cancelled.
        /// The source of this CancellationToken is disposed when the worker is disposed.
        /// </summary>
        public static CancellationToken GetCancellationToken(this BackgroundWorker worker)
        {
            var cts = new CancellationTokenSource();
            CancellationToken token = cts.Token;

            // cancel the worker when the token is cancelled
            token.Register(worker.CancelAsync);

            // release the token source together with the worker
            worker.Disposed += (s, e) => cts.Dispose();
            return token;
        }
    }
}
