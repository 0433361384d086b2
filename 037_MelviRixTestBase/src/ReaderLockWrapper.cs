using System;
using System.Threading;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// Use in a using block; Dispose releases the reader lock once, and later calls do nothing.
    /// </summary>
    public class ReaderLockWrapper : IDisposable
    {
        private ReaderWriterLock _rwlock;

        public ReaderLockWrapper(ReaderWriterLock rwlock, int millisecondsTimeout)
        {
            // If acquiring times out it throws, so no object exists and nothing is released.
            rwlock.AcquireReaderLock(millisecondsTimeout);

            _rwlock = rwlock;
        }

        public void Dispose()
        {
            if (_rwlock != null)
            {
                _rwlock.ReleaseReaderLock();

                _rwlock = null;
            }
        }
    }
}
