using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NGettext.Wpf;

namespace CommonLib.HelperCode
{
    public class RunWith
    {
        /// <summary>
        /// Run with a Cancellation Token
        /// </summary>
        /// <typeparam name="T">Return type from Lambda</typeparam>
        /// <param name="action">Lambda</param>
        /// <param name="cancellationToken">Cancellation</param>
        /// <returns></returns>
        public static T CancellationToken<T>(Func<T> action, CancellationToken cancellationToken)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            try
            {
                // .NET 10 cannot abort a thread: on cancellation stop waiting and leave the work to finish unseen.
                var task = Task.Run(action, cancellationToken);
                task.Wait(cancellationToken);

                return task.Result;
            }
            catch (Exception ex) when ((ex is OperationCanceledException || ex is ThreadAbortException
                                                                         || ex.InnerException is OperationCanceledException 
                                                                         || ex.InnerException is ThreadAbortException))
            {
                // Ignored
            }
            throw new OperationCanceledException(cancellationToken);
        }

        /// <summary>
        /// Run, and on cancellation stop waiting for it (.NET 10 cannot abort the thread, so the lambda runs on unseen)
        /// any cancelling should be support throughout all lambda/task operations accepting a CancellationToken Argument
        /// </summary>
        /// <param name="action">Lambda</param>
        /// <param name="cancellationToken">CancellationToken</param>
        public static void ThreadAbortingCancellation(Action action, CancellationToken cancellationToken)
        {
            ExceptionHelper.ThrowIfArgNull(action, nameof(action));
            try
            {
                var task = Task.Run(action, cancellationToken);
                task.Wait(cancellationToken);
            }
            catch (Exception ex) when ((ex is OperationCanceledException || ex is ThreadAbortException
                                                                               || ex.InnerException is OperationCanceledException
                                                                               || ex.InnerException is ThreadAbortException))
            {
                throw new OperationCanceledException(cancellationToken);
            }
        }

        /// <summary>
        /// Invoke action - and if out of memory retry with Garbage Collection in between
        /// </summary>
        /// <param name="action">Lambda Func</param>
        public static void RetryIfRunsOutOfMemory(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            try
            {
                action();
            }
            catch (Exception ex) when (ex is OutOfMemoryException
                                       || ex is COMException
                                       || ex.Message == "Insufficient memory to continue the execution of the program.")
            {
                Telemetry.Info("RetryIfRunsOutOfMemory: Running Garbage collection as we ran out of memory");
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                action();
            }
        }

        /// <summary>
        /// Invoke action - and if out of memory retry with Garbage Collection in between and return result
        /// </summary>
        /// <typeparam name="T">Return Type</typeparam>
        /// <param name="action">Lambda Func</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static T RetryIfRunsOutOfMemory<T>(Func<T> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            try
            {
                return action();
            }
            catch (Exception ex) when (ex is OutOfMemoryException
                                       || ex is COMException
                                       || ex.Message == "Insufficient memory to continue the execution of the program.")
            {
                Telemetry.Info("RetryIfRunsOutOfMemory: Running Garbage collection as we ran out of memory");
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                return action();
            }
        }

        /// <summary>
        /// Retry on TException with a cool down. Default retry with X attempts, default = 3 
        /// </summary>
        public static void RetryOn<TException>(Action lambda, int coolDownMillis = 100, uint maxAttempts = 3) where TException : Exception
        {
            RetryOn<bool, TException>(() => { lambda(); return true; }, coolDownMillis, maxAttempts);
        }

        /// <summary>
        /// Retry on TException with a cool down. Default retry with X attempts, default = 3 
        /// </summary>
        public static TResult RetryOn<TResult, TException>(Func<TResult> lambda, int coolDownMillis = 100, uint maxAttempts = 3) where TException : Exception
        {
            var attempts = 1u;
            while (true)
            {
                try
                {
                    return lambda();
                }
                catch (TException e) when (attempts < maxAttempts)
                {
                    Telemetry.Error($"RetryOn: attempt {attempts} of {maxAttempts} of {typeof(TException)}  :(", ("exception", e));
                    ++attempts;
                    Thread.Sleep(coolDownMillis);
                }
            }
        }

        /// <summary>
        /// Retry on TException with a cool down. Default retry with X attempts, default = 3 
        /// </summary>
        /// <typeparam name="TResult">Return type from lambda</typeparam>
        /// <typeparam name="TException">Exception to target</typeparam>
        /// <param name="lambda">Lambda</param>
        /// <param name="coolDownMillis">Cool down time in milliseconds</param>
        /// <param name="maxAttempts">Max attempts</param>
        /// <returns></returns>
        public static async Task<TResult> RetryOnAsync<TResult, TException>(Func<Task<TResult>> lambda, int coolDownMillis, uint maxAttempts = 3) where TException : Exception
        {
            var attempts = 1u;
            while (true)
            {
                try
                {
                    return await lambda();
                }
                catch (TException e) when (attempts < maxAttempts)
                {
                    Telemetry.Error($"RetryOn: attempt {attempts} of {maxAttempts} of {typeof(TException)}  :(", ("exception", e));
                    ++attempts;
                    await Task.Delay(coolDownMillis);
                }
            }
        }
    }
}
