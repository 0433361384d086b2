using System.Collections.Generic;

namespace MelviRix.Test.Script
{
    /// <summary>
    /// Moving average over the last windowSize values.
    /// </summary>
    internal class MACalculator
    {
        private readonly int windowSize;
        private readonly Queue<double> window = new Queue<double>();
        private double sum = 0;

        public MACalculator(int windowSize)
        {
            this.windowSize = windowSize;
        }

        public double Calc(double value)
        {
            window.Enqueue(value);
            sum += value;
            if (window.Count > windowSize)
            {
                sum -= window.Dequeue();
            }
            return sum / window.Count;
        }
    }

    internal static class ListExtension
    {
        /// <summary>
        /// Index of the smallest value (the first one on ties), -1 for an empty list.
        /// </summary>
        public static int MinIndex(this List<double> list)
        {
            int index = -1;
            for (int i = 0; i < list.Count; i++)
            {
                if (index < 0 || list[i] < list[index])
                {
                    index = i;
                }
            }
            return index;
        }
    }
}
