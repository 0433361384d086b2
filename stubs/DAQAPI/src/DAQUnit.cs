// Stands in for the logger unit behind the vendor's DAQ API (MX100 / DA100): an idle unit with one module of
// four DC voltage channels in slot 0, measuring since it was opened. A channel's value is a sine wave of
// its own phase, computed from the time of the last measurement and the channel's range.
using System;
using System.Collections.Generic;
using System.Threading;

namespace DAQAPI
{
    internal class DAQUnit
    {
        public const int ChannelNum = 4;
        public const double Range = 2.0;
        public const int DecimalPoint = 3;

        private static readonly Dictionary<int, DAQUnit> units = new Dictionary<int, DAQUnit>();
        private static int lastHandle = 0;

        public readonly string Address;
        private readonly DateTime openTime = DateTime.Now;
        private double measuredSec = 0;

        private DAQUnit(string address)
        {
            Address = address;
        }

        public static int Open(string address, out int errCode)
        {
            errCode = string.IsNullOrEmpty(address) ? 1 : 0;
            if (errCode != 0)
            {
                return 0;
            }
            int handle = Interlocked.Increment(ref lastHandle);
            lock (units)
            {
                units[handle] = new DAQUnit(address);
            }
            return handle;
        }

        public static int Close(int handle)
        {
            lock (units)
            {
                return units.Remove(handle) ? 0 : 1;
            }
        }

        public static DAQUnit Get(int handle)
        {
            lock (units)
            {
                DAQUnit unit;
                return units.TryGetValue(handle, out unit) ? unit : null;
            }
        }

        /// <summary>Channel numbers are module * 10 + channel (1-based); only module 0 is fitted.</summary>
        public static bool HasChannel(int chNo)
        {
            return chNo >= 1 && chNo <= ChannelNum;
        }

        /// <summary>Takes one measurement of all channels now.</summary>
        public void Measure()
        {
            measuredSec = (DateTime.Now - openTime).TotalSeconds;
        }

        public double Value(int chNo)
        {
            return Math.Round(Range / 2 * Math.Sin(2 * Math.PI * measuredSec / 10 + chNo), DecimalPoint + 2);
        }
    }
}
