using System;
using System.Threading;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// WriterLock的包装器，用于确保线程完成代码段操作后释放资源
    /// </summary>
   public class WriterLockWrapper:IDisposable
    {
        ReaderWriterLock _rwlock = null;

        /// <summary>
        /// Timeout of the one-argument constructor: the server's default lock timeout, 60 s.
        /// </summary>
        public const int DefaultTimeout = 60000;

        public WriterLockWrapper(ReaderWriterLock rwlock) : this(rwlock, DefaultTimeout)
        {
        }

        public WriterLockWrapper(ReaderWriterLock rwlock, int millisecondsTimeout)
        {
            rwlock.AcquireWriterLock(millisecondsTimeout);
            _rwlock = rwlock;
        }

        /// <summary>
        /// 释放函数，using块结束时释放WriterLock
        /// </summary>
        public void Dispose()
        {
            if (_rwlock != null)
            {
                _rwlock.ReleaseWriterLock();
                _rwlock = null;
            }
        }
    }
}
