/*
 * Turns a callback into an IDisposable for undoing a subscription or request; a null callback or
 * any Dispose call after the first does nothing.
 */
using System;

namespace ObnoTec {

    public sealed class Disposer : IDisposable {

        private Action dispose;

        public Disposer(Action dispose)
        {
            this.dispose = dispose;
        }

        public void Dispose()
        {
            if (dispose != null) {
                dispose();
                dispose = null;
            }
        }
    }
}
