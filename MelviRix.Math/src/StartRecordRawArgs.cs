/*
 * Event data for StartRecordRawEvent, carrying the start and length arguments of startrecordraw.
 */
using System;
namespace MelviRix.Math
{
    public class StartRecordRawArgs : System.EventArgs
    {
        public int Start { get; set; }
        public int Length { get; set; }
    }
}
