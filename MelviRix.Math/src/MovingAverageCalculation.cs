/*
 * Computes moving averages that persist across calls. There is one ring-buffer calculator per key,
 * where a key combines a tag index or tag number text with a window size. A calculator is created
 * on first use and discarded only by Reset. NaN and infinite samples are stored but left out of
 * the average. A repeated call with the previous timestamp does not add the value again.
 */
using System;
using System.Collections.Generic;


namespace MelviRix.Math
{
    internal class MovingAverageCalculation
    {
        /// <summary>
        /// Each key owns its own history, so the same tag with two window sizes keeps two separate
        /// buffers.
        /// </summary>
        private Dictionary<MAKey, MACalculator> calculatorDict = new Dictionary<MAKey, MACalculator>();

        public MovingAverageCalculation()
        {
        }
        
        /// <summary>
        /// The index and window arrive as doubles and are truncated to int. For example, a window
        /// of 5.9 becomes 5.
        /// </summary>
        public double CalcMovingAverage(double tagIndex, double windowSize, double value, DateTime dataTime)
        {
            MAKey key = new MAKey((int)tagIndex, "", (int)windowSize);
            return CalcMovingAverage(key, value, dataTime);
        }

        public double CalcMovingAverage(string tagNo, double windowSize, double value, DateTime dataTime)
        {
            // Keys built from tag number text use index -1, while keys built from an index use
            // empty text. The two forms therefore differ for any non-negative index.
            MAKey key = new MAKey(-1, tagNo, (int)windowSize);
            return CalcMovingAverage(key, value, dataTime);
        }

        /// <summary>
        /// Drops every calculator. The next call for each key starts again with an empty buffer.
        /// </summary>
        public void Reset()
        {
            calculatorDict.Clear();
        }

        private double CalcMovingAverage(MAKey key, double value, DateTime dataTime)
        {
            double mvgAvg = double.NaN;

            if (calculatorDict.ContainsKey(key) == false)
            {
                // A window of zero or less creates no calculator, and the call returns NaN.
                if(key.GetDataNum() > 0)
                {
                    MACalculator calc = new MACalculator(key.GetDataNum());
                    calculatorDict.Add(key, calc);
                }
            }
            if (calculatorDict.ContainsKey(key))
            {
                mvgAvg = calculatorDict[key].Calc(value, dataTime);
            }

            return mvgAvg;
        }
    }

    internal class MAKey : IEquatable<MAKey>
    {
        private int tagIndex = 0;
        private string tagNo = "";
        private int windowSize = 0;

        public MAKey(int tagIndex, string tagNo, int windowSize)
        {
            this.tagIndex = tagIndex;
            this.tagNo = tagNo;
            this.windowSize = windowSize;
        }

        /// <summary>
        /// Two keys are equal when the index, the tag number text and the window size all match.
        /// This matching, together with GetHashCode, is what the dictionary relies on.
        /// </summary>
        public bool Equals(MAKey other)
        {
            bool isEqual = false;
            if (this != null && other != null)
            {
                isEqual = (this.tagIndex == other.tagIndex) && (this.tagNo.CompareTo(other.tagNo) == 0) && (this.windowSize == other.windowSize);
            }
            else if (this == null && other == null)
            {
                isEqual = true;
            }

            return isEqual;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType().Equals(obj.GetType()) == false)
            {
                return false;
            }
            else
            {
                return Equals((MAKey)obj);
            }
        }

        /// <summary>
        /// Combines the three field hashes with XOR. Equal keys therefore always produce equal
        /// hashes.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = tagIndex.GetHashCode();
            hash ^= tagNo.GetHashCode();
            hash ^= windowSize.GetHashCode();
            return hash;
        }

        public int GetDataNum()
        {
            return windowSize;
        }
    }

    /// <summary>
    /// A fixed-size ring buffer that keeps a running sum and a count of the finite samples it
    /// holds.
    /// </summary>
    internal class MACalculator
    {
        readonly int WindowSize = 0;
        double[] dataBuffer = null;

        /// <summary>
        /// curCount is the number of occupied slots. validDataCount is the number of finite samples
        /// among them, and nextDataIndex is the slot written next, which is the oldest slot once
        /// the buffer is full.
        /// </summary>
        int curCount = 0;
        int validDataCount = 0;
        int nextDataIndex = 0;

        double sum = 0.0;
        /// <summary>
        /// This starts at MinValue, so a first call stamped with DateTime.MinValue adds nothing.
        /// </summary>
        DateTime preProcessDataTime = DateTime.MinValue;

        public MACalculator(int windowSize)
        {
            this.dataBuffer = new double[windowSize];
            this.WindowSize = windowSize;

            this.curCount = 0;
            this.validDataCount = 0;
            this.nextDataIndex = 0;
            this.sum = 0.0;
            this.preProcessDataTime = DateTime.MinValue;
        }

        /// <summary>
        /// Adds the sample and returns the sum divided by the number of finite samples. For
        /// example, with a window of 3, the inputs 1, 2, NaN and 4 give 1, 1.5, 1.5 and then 3. The
        /// last value is 3 because 4 evicts 1, leaving a sum of 6 over 2 finite samples.
        /// </summary>
        public double Calc(double value, DateTime dataTime)
        {
            double mvgAvg = double.NaN;

            // A repeated timestamp skips the insert and only returns the current average.
            if (dataTime != this.preProcessDataTime)
            {
                // When the buffer is full, the oldest slot is evicted first. Its value leaves the
                // sum only if it was counted when added.
                if (IsBufferFull())
                {
                    if (IsValidData(dataBuffer[nextDataIndex]))
                    {
                        sum -= dataBuffer[nextDataIndex];
                        validDataCount--;
                    }
                    curCount--;
                }

                if (IsValidData(value))
                {
                    sum += value;
                    validDataCount++;
                }

                dataBuffer[nextDataIndex++] = value;
                curCount++;

                // The write position wraps to 0 after the last slot.
                if (nextDataIndex >= WindowSize)
                    nextDataIndex = 0;

                preProcessDataTime = dataTime;
            }

            // If no sample in the window is finite, the result is NaN.
            if(validDataCount > 0)
                mvgAvg = sum / validDataCount;

            return mvgAvg;
        }
        
        private bool IsBufferFull()
        {
            return curCount == WindowSize;
        }

        private bool IsValidData(double v)
        {
            return (double.IsNaN(v) == false && double.IsInfinity(v) == false);
        }
    }
}
