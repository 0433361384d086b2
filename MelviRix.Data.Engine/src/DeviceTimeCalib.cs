using System;

namespace MelviRix.Data.Engine
{
    /// <summary>
    /// Maps a FIFO device's clock to PC time: pc = originPcTime + (dev - originDevTime) * rate.
    /// The rate is measured from the PC times at which the device's samples arrive, so samples
    /// are placed by the device's own timing while the device clock's drift is followed.
    /// </summary>
    public class DeviceTimeCalib
    {
        // ==================== Fields ====================
        private DateTime originPcTime = DateTime.MinValue;
        private DateTime originDevTime = DateTime.MinValue;
        private double rate = 1.0;

        /// <summary>
        /// Device seconds after which the origin moves on, so the rate follows recent drift.
        /// </summary>
        private double calibSpanSec = 300;
        /// <summary>
        /// Device seconds needed before a rate is measured at all.
        /// </summary>
        private double minCalibSpanSec = 60;

        /// <summary>
        /// A measured rate further than this from 1 comes from a stalled read or a reset clock,
        /// not from drift, and is not taken.
        /// </summary>
        private const double maxRateError = 0.01;

        // ==================== Public Method ====================
        /// <summary>
        /// Starts a new mapping at the pair (pcTime, devTime) with rate 1.
        /// </summary>
        public void Setup(DateTime pcTime, DateTime devTime, int calibSpanSec, int minCalibSpanSec)
        {
            this.originPcTime = pcTime;
            this.originDevTime = devTime;
            this.rate = 1.0;
            this.calibSpanSec = calibSpanSec;
            this.minCalibSpanSec = minCalibSpanSec;
        }

        /// <summary>
        /// pcTime is the PC time of the first sample of a read, devTime its device time, and
        /// lastPcTime the PC time of the next slot of the provider the samples go to.
        /// </summary>
        public void CalcCalib(DateTime pcTime, DateTime lastPcTime, DateTime devTime)
        {
            double devSpan = (devTime - this.originDevTime).TotalSeconds;
            if (devSpan >= this.minCalibSpanSec)
            {
                double newRate = (pcTime - this.originPcTime).TotalSeconds / devSpan;
                if (System.Math.Abs(newRate - 1.0) <= maxRateError)
                {
                    this.rate = newRate;
                }

                if (devSpan >= this.calibSpanSec)
                {
                    // The new origin is where the stored data go on, so the data make no jump.
                    this.originPcTime = lastPcTime;
                    this.originDevTime = devTime;
                }
            }
        }

        /// <summary>
        /// The PC time of a sample taken at devTime by the device's clock.
        /// </summary>
        public DateTime CalcFifoTime(DateTime devTime)
        {
            return this.originPcTime.AddTicks((long)System.Math.Round((devTime - this.originDevTime).Ticks * this.rate));
        }
    }
}
