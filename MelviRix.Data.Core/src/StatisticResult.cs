/*
 * Holds one monitor group's statistics between two cursors and times, with a result for each
 * channel in StatisticList.
 */
using System;
using System.Collections.Generic;

namespace MelviRix.Data.Core
{    
    public class StatisticResult
    {        
        public int MonitorGroupNo;
        public double Interval;
        public Int64 CursorA;
        public Int64 CursorB;
        public DateTime StartTime;
        public DateTime EndTime;

        /// <summary>
        /// Either cursor being negative, for example CursorA = -1, makes the result invalid.
        /// </summary>
        public bool Valid { get { return (CursorA >= 0 && CursorB >= 0); } }

        public List<SChannelStatisticResult> StatisticList = new List<SChannelStatisticResult>();        
    }  
}
