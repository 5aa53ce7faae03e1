/*
 * Runs a cancellable operation against a timeout, with one form that returns a result and one that
 * does not. The operation and the delay share one token source, and whichever task finishes first
 * decides the outcome. If the delay wins, the token is cancelled and a TimeoutException is thrown.
 * Otherwise the operation is awaited, so its result or its exception passes straight through.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace ObnoTec.Common.Helpers
{
    public static class TaskHelper
    {
        public static async Task<T> ExecuteWithTimeoutAsync<T>(
            Func<CancellationToken, Task<T>> taskFunc,
            TimeSpan timeout,
            bool runInTask = false)
        {
            using (var cts = new CancellationTokenSource())
            {
                // With runInTask false, taskFunc runs on the caller's thread until its first
                // await, so a blocking start delays the timeout check; Task.Run moves that start
                // onto the thread pool.
                var task =
                    runInTask ?
                    Task.Run(() => taskFunc(cts.Token))
                    : taskFunc(cts.Token);

                var timeoutTask = Task.Delay(timeout, cts.Token);

                var completedTask = await Task.WhenAny(task, timeoutTask);

                if (completedTask == timeoutTask)
                {
                    // Tells the operation to stop through the same token it was handed.
                    cts.Cancel();
                    throw new TimeoutException("The operation timed out.");
                }

                return await task;
            }
        }

        public static async Task ExecuteWithTimeoutAsync(
            Func<CancellationToken, Task> taskFunc,
            TimeSpan timeout,
            bool runInTask = false)
        {
            using (var cts = new CancellationTokenSource())
            {
                var task =
                    runInTask ? 
                    Task.Run(() => taskFunc(cts.Token))
                    : taskFunc(cts.Token);
                
                var timeoutTask = Task.Delay(timeout, cts.Token);

                var completedTask = await Task.WhenAny(task, timeoutTask);

                if (completedTask == timeoutTask)
                {
                    cts.Cancel();
                    throw new TimeoutException("The operation timed out.");
                }

                await task;
            }
        }
    }
}
