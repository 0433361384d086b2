using System;
using System.Threading;
using Modbus.Device;

namespace MelviRix.Modbus
{
    /// <summary>
    /// Runs each request of a Modbus master under the link's shared lock (a serial port several
    /// drivers use), then waits the inter-frame delay before the lock is released.
    /// </summary>
    public class ModbusMasterProxy
    {
        private readonly ModbusMaster master;
        private readonly object commLock;
        private readonly int delayMs;

        public ModbusMasterProxy(ModbusMaster master, object commLock, int delayMs)
        {
            this.master = master;
            this.commLock = commLock ?? new object();
            this.delayMs = delayMs;
        }

        public T Execute<T>(Func<ModbusMaster, T> request)
        {
            lock (commLock)
            {
                try
                {
                    return request(master);
                }
                finally
                {
                    if (delayMs > 0)
                    {
                        Thread.Sleep(delayMs);
                    }
                }
            }
        }
    }
}
