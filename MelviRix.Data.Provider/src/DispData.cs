using System;
using System.Runtime.Serialization;

namespace MelviRix.Data.Provider
{
    [DataContract()]
    [KnownType("GetTypes")]
    public class DispData<T> where T : new()
    {
        protected T min;
        protected T max;

        public DispData()
        {
            this.min = new T();
            this.max = new T();
        }

        public DispData(T min, T max)
        {
            this.min = min;
            this.max = max;
        }

        public double GetMin()
        {
            return Convert.ToDouble(this.min);
        }

        public double GetMax()
        {
            return Convert.ToDouble(this.max);
        }

        public double GetValue()
        {
            // Midpoint of the pair, e.g. min 2 and max 6 give 4.
            return (GetMin() + GetMax()) * 0.5;
        }

        static Type[] GetTypes()
        {
            Type[] types = new Type[1];
            types[0] = typeof(DispData<T>);
            return types;
        }
    }
}
