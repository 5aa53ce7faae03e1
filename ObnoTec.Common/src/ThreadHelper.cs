/*
 * Starts background threads that run an action with an optional error callback, and aborts a
 * thread through a reference that is then cleared.
 */
using System;
using System.Threading;

namespace ObnoTec {

    public static class ThreadHelper {

        public static Thread Start(Action action, Action<Exception> error = null, string name=null, 
            ThreadPriority priority=ThreadPriority.Normal) {

            if (action == null) throw new ArgumentNullException(nameof(action));

            // Without an error callback, the exception is rethrown, and an unhandled exception on
            // a thread ends the process; only the ThreadInterruptedException that Abort raises in a
            // waiting thread ends it quietly, as an aborted thread did. With a callback, it runs on
            // the worker thread itself and also receives that ThreadInterruptedException.
            var thread = new Thread(() => {
                try {
                    action();
                } catch (Exception e) {
                    if (error == null && e is ThreadInterruptedException) return;
                    if (error == null) throw;
                    error(e);
                }
            });
            // As a background thread it does not keep the process alive at exit.
            thread.IsBackground = true;
            thread.Priority = priority;
            thread.Name = name;
            thread.Start();
            return thread;
        }

        public static void Abort(ref Thread thread)
        {
            if (thread != null) {
                // Setting the ref to null clears the caller's own variable, so a second Abort call
                // does nothing.
                thread.Interrupt(); // Thread.Abort is not supported on .NET Core and later
                thread = null;
            }
        }
    }
}
