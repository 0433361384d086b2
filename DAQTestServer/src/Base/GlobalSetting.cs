/*
 * Keeps the process-wide lock timeout, in milliseconds, that the server passes to its
 * reader/writer lock waits. The value starts at 60000 (one minute), can be replaced with
 * ChangeTimeout or restored with ResetTimeout. Every read and write goes through lockObj, so a
 * change applies to lock acquisitions made after it.
 */
namespace MelviRix.Server.Base
{
    public class GlobalSetting
    {
        private static object lockObj = new object();
        private const int defaultLockTimeout = 60000;
        private static int lockTimeout = defaultLockTimeout;

        private static GlobalSetting setting = null;

        public static GlobalSetting Setting
        {
            get
            {
                if (setting == null)
                {
                    setting = new GlobalSetting();
                }

                return setting;
            }
        }

        public static int LockTimeout
        {
            get
            {
                int result = 0;

                lock (lockObj)
                {
                    result = lockTimeout;
                }

                return result;
            }
        }

        public static void ChangeTimeout(int milliSec)
        {
            lock (lockObj)
            {
                lockTimeout = milliSec;
            }
        }

        public static void ResetTimeout()
        {
            lock (lockObj)
            {
                lockTimeout = defaultLockTimeout;
            }
        }
    }
}
