/*
 * Extension forms of TaskUtil.WithTimeout that let a task, or a delegate producing one, be given a
 * millisecond timeout and an optional cancellation token at the call site. Each overload only
 * forwards its arguments, so timeout and cancellation behave exactly as TaskUtil defines them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.Common
{
    public static class TaskExtensions
    {
        public static Task<T> WithTimeout<T>(this Func<Task<T>> action, int timeoutMs, CancellationToken token = default)
            => TaskUtil.WithTimeout(action, timeoutMs, token);

        public static Task WithTimeout(this Func<Task> action, int timeoutMs, CancellationToken token = default)
            => TaskUtil.WithTimeout(action, timeoutMs, token);

        public static Task<T> WithTimeout<T>(this Task<T> task, int timeoutMs, CancellationToken token = default)
            => TaskUtil.WithTimeout(task, timeoutMs, token);

        public static Task WithTimeout(this Task task, int timeoutMs, CancellationToken token = default)
            => TaskUtil.WithTimeout(task, timeoutMs, token);
    }
}
