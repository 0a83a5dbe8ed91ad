/*
 * Base class for the dispose pattern. Public Dispose sets IsDisposed, runs the virtual
 * Dispose(true) and suppresses finalization, while the finalizer calls Dispose(false). Create
 * wraps an action in a nested subclass whose override runs that action on explicit disposal, never
 * from the finalizer.
 */
using System;

namespace Renvaren.Data
{
    public class Disposable : IDisposable
    {
        public static IDisposable Create(Action callback)
        {
            return new LambdaDisposable(callback);
        }

        private class LambdaDisposable : Disposable
        {
            private Action _disposeCallback;

            public LambdaDisposable(Action callback)
            {
                if (callback == null)
                    throw new ArgumentNullException("callback");

                _disposeCallback = callback;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // The field is cleared before the callback runs, so a second Dispose call
                    // finds null and does nothing.
                    Action cb = _disposeCallback; _disposeCallback = null;
                    if (cb != null)
                        cb();
                }

                base.Dispose(disposing);
            }
        }

        #region IsDisposed property

        public bool IsDisposed { get; set; }

        #endregion

        #region Dispose events

        protected virtual void Dispose(bool disposing)
        { }

        public void Dispose()
        {
            IsDisposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        ~Disposable()
        {
            Dispose(false);
        }
    }
}
