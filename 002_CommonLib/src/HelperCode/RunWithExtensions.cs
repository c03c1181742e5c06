/*
 * Extension-method forms of the RunWith helpers, so a lambda can be run with cancellation, retried
 * after running out of memory, or retried on a chosen exception type. Each call is forwarded
 * unchanged to RunWith.
 */
using System;
using System.Threading;
using CommonLib.HelperCode;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Extension methods for RunWith
    /// </summary>
    public static class RunWithExtensions
    {
        public static T CancellationToken<T>(this Func<T> action, CancellationToken cancellationToken)
            => RunWith.CancellationToken(action, cancellationToken);

        public static void RetryIfRunsOutOfMemory(this Action action) => RunWith.RetryIfRunsOutOfMemory(action);

        /// <summary>
        /// This overload returns void, so the lambda's result is discarded.
        /// </summary>
        public static void RetryIfRunsOutOfMemory<T>(this Func<T> action) => RunWith.RetryIfRunsOutOfMemory(action);

        /// <summary>
        /// Unlike RunWith.RetryOn, coolDownMillis has no default here and must be supplied.
        /// </summary>
        public static void RetryOn<TException>(this Action lambda, int coolDownMillis, uint maxAttempts = 3)
            where TException : Exception => RunWith.RetryOn<TException>(lambda, coolDownMillis, maxAttempts);
        public static TResult RetryOn<TResult, TException>(this Func<TResult> lambda, int coolDownMillis, uint maxAttempts = 3)
            where TException : Exception => RunWith.RetryOn<TResult , TException>(lambda, coolDownMillis, maxAttempts);
    }
}
