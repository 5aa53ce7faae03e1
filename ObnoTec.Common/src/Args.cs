/*
 * Wraps one result value as EventArgs; the non-generic Create lets the compiler infer T from the
 * value.
 */
using System;

namespace ObnoTec {

    public class Args<T> : EventArgs {

        public T Result { get; private set; }

        public Args(T result)
        {
            Result = result;
        }
    }

    public static class Args {

        public static Args<T> Create<T>(T result) => new Args<T>(result);
    }
}
