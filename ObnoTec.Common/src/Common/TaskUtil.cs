/*
 * Wraps work in a timeout given in milliseconds that also honours a caller token. Two overloads
 * take delegates and start them with Task.Run, using a token linked to the caller's token and to
 * an internal source. The other two overloads wait on a task that is already running. The delay is
 * bound only to the caller token, so a caller cancellation ends the wait early and surfaces as
 * OperationCanceledException rather than TimeoutException. When the work finishes first, it is
 * awaited, so its result or its exception reaches the caller.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace ObnoTec.Common
{
    public static class TaskUtil
    {
        public static async Task WithTimeout(Func<Task> action, int timeoutMs, CancellationToken token = default)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            using (var combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutCancellationTokenSource.Token))
            {
                // Task.Run checks the combined token only before it starts the action; once the
                // action runs it cannot see the token, because Func<Task> takes none.
                var actionTask = Task.Run(action, combinedTokenSource.Token);
                // For example, with timeoutMs 500 and a caller cancel at 100 ms, the delay is
                // cancelled at 100 ms, wins WhenAny, and ThrowIfCancellationRequested throws. A
                // value of -1 waits without limit, and values below -1 make Task.Delay throw
                // ArgumentOutOfRangeException.
                var timeoutTask = Task.Delay(timeoutMs, token);

                var t = await Task.WhenAny(actionTask, timeoutTask);

                if (t == actionTask)
                {
                    timeoutCancellationTokenSource.Cancel();
                    await actionTask;
                }
                else
                {
                    // Cancelling the linked token drops a Task.Run that has not yet started; an
                    // action that is already running does not receive the token.
                    combinedTokenSource.Cancel();
                    // This distinguishes caller cancellation from a real timeout, since both cases
                    // leave timeoutTask as the winner.
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException();
                }
            }
        }

        // Method overload for functions returning a result
        public static async Task<T> WithTimeout<T>(Func<Task<T>> action, int timeoutMs, CancellationToken token = default)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            using (var combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutCancellationTokenSource.Token))
            {
                var actionTask = Task.Run(action, combinedTokenSource.Token);
                var timeoutTask = Task.Delay(timeoutMs, token);

                var t = await Task.WhenAny(actionTask, timeoutTask);

                if (t == actionTask)
                {
                    timeoutCancellationTokenSource.Cancel();
                    return await actionTask;
                }
                else
                {
                    combinedTokenSource.Cancel();
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException();
                }
            }
        }

        /// Overload the WithTimeout method to accept a Task argument
        public static async Task<T> WithTimeout<T>(Task<T> task, int timeoutMs, CancellationToken token = default)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            using (var combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutCancellationTokenSource.Token))
            {
                // The given task is already running and gets no token from this method; a timeout
                // ends only the wait, not the task.
                var timeoutTask = Task.Delay(timeoutMs, token);

                var t = await Task.WhenAny(task, timeoutTask);

                if (t == task)
                {
                    timeoutCancellationTokenSource.Cancel();
                    return await task;
                }
                else
                {
                    combinedTokenSource.Cancel();
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException();
                }
            }
        }

        /// Overload the WithTimeout method to accept a Task argument
        public static async Task WithTimeout(Task task, int timeoutMs, CancellationToken token = default)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            using (var combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutCancellationTokenSource.Token))
            {
                var timeoutTask = Task.Delay(timeoutMs, token);

                // Same comparison as the delegate overloads: if the task finishes first, awaiting
                // it rethrows any fault, and if the delay wins, the outcome is a cancellation or a
                // timeout.
                var t = await Task.WhenAny(task, timeoutTask);

                if (t == task)
                {
                    timeoutCancellationTokenSource.Cancel();
                    await task;
                }
                else
                {
                    combinedTokenSource.Cancel();
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException();
                }

            }
        }
    }
}
