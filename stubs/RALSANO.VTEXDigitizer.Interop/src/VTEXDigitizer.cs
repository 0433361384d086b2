// Stands in for the coclass VTEXDigitizer of the AMETEK/RALSANO VTEXDigitizer IVI-COM driver
// (RALSANO.VTEXDigitizer.Interop) and the digitizer behind it, which are not here. It answers as an idle
// EX1401: a session opens on any resource name (Initialized until Close); its saved configuration is 16
// channels at 1000 samples/s. Once initiated it takes one record of 0.1 s of samples per channel after the
// other; each channel's samples are a sine of its own phase over the time they were taken.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Ivi.Driver.Interop;

namespace RALSANO.VTEXDigitizer.Interop
{
    public class VTEXDigitizer : IVTEXDigitizer
    {
        /// <summary>IVI_ERROR_NOT_INITIALIZED: no session is open.</summary>
        private const int NotInitialized = unchecked((int)0xBFFA000C);

        private Digitizer session;

        private Digitizer Session
        {
            get
            {
                if (session == null)
                {
                    throw new COMException("The instrument session is not initialized.", NotInitialized);
                }
                return session;
            }
        }

        public void Initialize(string ResourceName, bool IdQuery, bool Reset, string OptionString = "")
        {
            session = new Digitizer();
        }

        public bool Initialized { get { return session != null; } }

        public void Close() { session = null; }

        public IIviDriverUtility Utility { get { return Session; } }

        public IVTEXDigitizerMeasurement Measurement { get { return Session; } }

        public IVTEXDigitizerConfiguration Configuration { get { return Session; } }

        private class Digitizer : IIviDriverUtility, IVTEXDigitizerConfiguration, IVTEXDigitizerMeasurement, IVTEXDigitizerMeasurementSampling
        {
            private const int ChannelNum = 16;
            private const double RecordSeconds = 0.1;
            private DateTime start = DateTime.MinValue;
            private long read;

            public double SampleRate { get; set; } = 1000;
            public long NumRecordsPerTrigger { get; set; } = 1;
            public IVTEXDigitizerMeasurementSampling Sampling { get { return this; } }

            public VTEXDigitizerMeasurementStateEnum State
            {
                get { return start == DateTime.MinValue ? VTEXDigitizerMeasurementStateEnum.VTEXDigitizerMeasurementStateIdle : VTEXDigitizerMeasurementStateEnum.VTEXDigitizerMeasurementStateMeasuring; }
            }

            public void ErrorQuery(ref int ErrorCode, ref string ErrorMessage)
            {
                ErrorCode = 0;
                ErrorMessage = "No error";
            }

            public void LoadSavedConfiguration()
            {
                SampleRate = 1000;
            }

            public void Initiate()
            {
                start = DateTime.UtcNow;
                read = 0;
            }

            public void Abort() { start = DateTime.MinValue; }

            /// <summary>
            /// The records taken and not yet read, waiting up to MaxTimeMilliseconds for one: data
            /// record by record, channel by channel; one channel name ("EX1401!CH&lt;n&gt;") and one
            /// flag set per channel per record; one start time per record.
            /// </summary>
            public void Read(int MaxTimeMilliseconds, int NumRecords, ref int ActualRecords, ref string Channel, ref double[] Data, ref double[] TimeSeconds, ref double[] TimeFraction, ref string AdditionalData)
            {
                DateTime until = DateTime.UtcNow.AddMilliseconds(MaxTimeMilliseconds);
                long due = 0;
                while (start != DateTime.MinValue && (due = (long)((DateTime.UtcNow - start).TotalSeconds / RecordSeconds) - read) < 1 && DateTime.UtcNow < until)
                {
                    Thread.Sleep(10);
                }
                int records = (int)Math.Max(0, Math.Min(due, NumRecords));
                int points = (int)(SampleRate * RecordSeconds);
                Data = new double[records * ChannelNum * points];
                TimeSeconds = new double[records];
                TimeFraction = new double[records];
                var flags = new StringBuilder();
                for (int r = 0; r < records; r++)
                {
                    double t0 = (start - new DateTime(1970, 1, 1)).TotalSeconds + (read + r) * RecordSeconds;
                    TimeSeconds[r] = Math.Floor(t0);
                    TimeFraction[r] = t0 - TimeSeconds[r];
                    for (int c = 0; c < ChannelNum; c++)
                    {
                        for (int p = 0; p < points; p++)
                        {
                            Data[(r * ChannelNum + c) * points + p] = Math.Sin(2 * Math.PI * (t0 + p / SampleRate) + c + 1);
                        }
                        flags.Append("{\"Valid Data\": true, \"Over-Range\": false},");
                    }
                }
                read += records;
                ActualRecords = records;
                Channel = string.Join(",", Enumerable.Repeat(Enumerable.Range(1, ChannelNum).Select(c => "EX1401!CH" + c), records).SelectMany(n => n));
                AdditionalData = flags.ToString();
            }
        }
    }
}
