/*
 * Holds a reader lock on the given ReaderWriterLock from construction until Dispose, so a using
 * block can scope the lock.
 */
using System;
using System.Threading;

namespace MelviRix.Test.Base
{
    public class ReaderLockWrapper : IDisposable
    {
        private ReaderWriterLock _rwlock;

        /// <summary>
        /// Timeout of the one-argument constructor: the server's default lock timeout, 60 s.
        /// </summary>
        public const int DefaultTimeout = 60000;

        public ReaderLockWrapper(ReaderWriterLock rwlock) : this(rwlock, DefaultTimeout)
        {
        }

        public ReaderLockWrapper(ReaderWriterLock rwlock, int millisecondsTimeout)
        {
            // On timeout this throws, so no wrapper exists and nothing is released.
            rwlock.AcquireReaderLock(millisecondsTimeout);

            _rwlock = rwlock;
        }

        public void Dispose()
        {
            // Clearing the field makes a second Dispose a no-op.
            if (_rwlock != null)
            {
                _rwlock.ReleaseReaderLock();

                _rwlock = null;
            }
        }
    }
}
