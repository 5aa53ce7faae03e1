/*
 * Routes actions through a replaceable dispatcher; until Initialize installs one, OnUIThread runs
 * the action synchronously on the calling thread.
 */
using System;

namespace ObnoTec {

        public static class Execute {

        static Action<Action> executor = action => action();

        public static void Initialize(Action<Action> exec)
        {
            executor = exec;
        }

        public static void OnUIThread(this Action action)
        {
            executor(action);
        }
    }
}
