// Stands in for the coclass VTEX10xxA of the AMETEK/RALSANO VTEX10xxA IVI-COM driver (RALSANO.VTEX10xxA.Interop)
// and the instrument behind it, which are not here. It answers as an idle EX10xxA: a session opens on any
// resource name (the serial number is its host part, the model the option string's "Model="); the channels
// keep the settings written to them; a measurement, once initiated, yields one scan per timer interval, each
// channel's value computed from its settings (voltage or thermocouple, range, units, linear correction).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace RALSANO.VTEX10xxA.Interop
{
    public class VTEX10xxA : IVTEX10xxA2
    {
        /// <summary>IVI_ERROR_NOT_INITIALIZED: no session is open.</summary>
        private const int NotInitialized = unchecked((int)0xBFFA000C);

        private Instrument session;

        private Instrument Session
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

        /// <summary>
        /// IdQuery and Reset are ignored and no instrument is contacted, unlike the IVI Initialize
        /// contract, where IdQuery asks for a check of the instrument's identity and Reset for an
        /// instrument reset; calling it again here just replaces the session with fresh default
        /// settings.
        /// </summary>
        public void Initialize(string ResourceName, bool IdQuery, bool Reset, string OptionString = "")
        {
            session = new Instrument(ResourceName, OptionString);
        }

        public void Close() { session = null; }

        public IVTEX10xxAArm Arm { get { return Session.Arm; } }

        public IVTEX10xxAChannels Channels { get { return Session.Channels; } }

        public IVTEX10xxAMeasurement Measurement { get { return Session.Measurement; } }

        public IVTEX10xxATime Time { get { return Session; } }

        public IVTEX10xxASystem System { get { return Session; } }

        public IVTEX10xxAMeasurement2 Measurement2 { get { return Session.Measurement; } }

        public IVTEX10xxAChannels2 Channels2 { get { return Session.Channels; } }

        public IVTEX10xxATrigger2 Trigger2 { get { return Session.Trigger; } }

        public IVTEX10xxA2Platform Platform { get { return Session; } }

        private class Instrument : IVTEX10xxATime, IVTEX10xxASystem, IVTEX10xxA2Platform
        {
            public const int ChannelNum = 8;
            public readonly Sources Arm = new Sources() { Immediate = true, Infinite = true };
            public readonly Sources Trigger = new Sources() { Infinite = true, TimerEnabled = true, TimerInterval = 0.1 };
            public readonly ChannelList Channels = new ChannelList();
            public readonly Acquisition Measurement;

            public Instrument(string resourceName, string optionString)
            {
                string[] parts = resourceName.Split(new[] { "::" }, StringSplitOptions.None);
                SerialNumber = parts.Length > 1 ? parts[1] : resourceName;
                int modelIndex = optionString.IndexOf("Model=");
                Model = modelIndex < 0 ? "EX1000A" : optionString.Substring(modelIndex + 6).Split(',')[0].Trim();
                Measurement = new Acquisition(this);
            }

            public string Model { get; private set; }

            public string SerialNumber { get; private set; }

            public void GetSystemTime(ref double TimeSeconds, ref double TimeFractional)
            {
                // Reads the host computer's UTC clock rather than a clock on the device.
                double t = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                TimeSeconds = Math.Floor(t);
                TimeFractional = t - TimeSeconds;
            }
        }

        /// <summary>The arm or trigger layer: its sources, delay, and (trigger) the timer.</summary>
        private class Sources : IVTEX10xxAArm, IVTEX10xxATrigger2
        {
            private Array[] sources = { new int[8], new bool[8], new int[8], new bool[8], new int[8], new bool[8] };

            public double Delay { get; set; }
            public bool Infinite { get; set; }
            public bool Immediate { get; set; }
            public bool TimerEnabled { get; set; }
            public double TimerInterval { get; set; }

            public double TriggerSourceTimer
            {
                set { TimerInterval = value; TimerEnabled = true; }
            }

            public void ConfigureSources(int[] TriggerBusDetections, bool[] TriggerBusEnableds, int[] DigitalIODetections, bool[] DigitalIOEnableds, int[] LANEventDetections, bool[] LANEventEnableds, bool TimerEnabled, bool Immediate)
            {
                sources = new Array[] { TriggerBusDetections, TriggerBusEnableds, DigitalIODetections, DigitalIOEnableds, LANEventDetections, LANEventEnableds }
                    .Select(a => (Array)a.Clone()).ToArray();
                this.TimerEnabled = TimerEnabled;
                this.Immediate = Immediate;
            }

            public void QuerySources(int[] TriggerBusDetections, bool[] TriggerBusEnableds, int[] DigitalIODetections, bool[] DigitalIOEnableds, int[] LANEventDetections, bool[] LANEventEnableds, ref bool TimerEnabled, ref bool Immediate)
            {
                Array[] to = { TriggerBusDetections, TriggerBusEnableds, DigitalIODetections, DigitalIOEnableds, LANEventDetections, LANEventEnableds };
                for (int i = 0; i < to.Length; i++)
                {
                    Array.Copy(sources[i], to[i], Math.Min(sources[i].Length, to[i].Length));
                }
                TimerEnabled = this.TimerEnabled;
                Immediate = this.Immediate;
            }
        }

        private class Channel : VTEX10xxAChannel
        {
            public bool Enabled { get; set; } = true;
            public VTEX10xxAEuConversionEnum Conversion { get; set; }
            public VTEX10xxAFilterFrequencyEnum FilterFrequency { get; set; }
            public double LinearCorrectionGain { get; set; } = 1;
            public double LinearCorrectionOffset { get; set; }
            public bool OtdEnabled { get; set; }
            public double Range { get; set; } = 10;
            public double Set0LowerLimit { get; set; } = -10;
            public bool Set0ManualLimitsEnabled { get; set; }
            public double Set0UpperLimit { get; set; } = 10;
            public double Set1LowerLimit { get; set; } = -10;
            public double Set1UpperLimit { get; set; } = 10;
            public VTEX10xxAChannelTypeEnum Type { get; set; } = VTEX10xxAChannelTypeEnum.VTEX10xxAChannelTypeVoltage;
            public double UserCJCTemperature { get; set; } = 25;
            public bool UserCJCTemperatureEnabled { get; set; }
        }

        private class Indexed<TIndex, TValue> : IVTEX10xxAIndexed<TIndex, TValue>
        {
            private readonly Func<TIndex, TValue> get;

            public Indexed(Func<TIndex, TValue> get) { this.get = get; }

            public TValue this[TIndex index] { get { return get(index); } }
        }

        /// <summary>The channels, named CH01... and indexed from 1.</summary>
        private class ChannelList : IVTEX10xxAChannels2
        {
            public readonly List<string> Names = Enumerable.Range(1, Instrument.ChannelNum).Select(i => string.Format("CH{0:D2}", i)).ToList();
            public readonly Dictionary<string, Channel> ByName;

            public ChannelList()
            {
                ByName = Names.ToDictionary(n => n, n => new Channel());
            }

            public int Count { get { return Names.Count; } }

            public IVTEX10xxAChannel this[string Name] { get { return ByName[Name]; } }

            public string this[int Index] { get { return Names[Index - 1]; } }

            public IVTEX10xxAIndexed<int, string> Name { get { return new Indexed<int, string>(i => this[i]); } }

            public IVTEX10xxAIndexed<string, VTEX10xxAChannel> Item2 { get { return new Indexed<string, VTEX10xxAChannel>(n => ByName[n]); } }
        }

        /// <summary>
        /// Once initiated, scan k falls due at the start plus k timer intervals. A fetch returns the
        /// scans due and not yet fetched (waiting up to MaxTimeSeconds for one), the enabled channels'
        /// samples interleaved.
        /// </summary>
        private class Acquisition : IVTEX10xxAMeasurement2
        {
            private readonly Instrument instrument;
            private DateTime start = DateTime.MinValue;
            private long fetched;

            public Acquisition(Instrument instrument) { this.instrument = instrument; }

            public bool ReportTimestamps { get; set; } = true;
            /// <summary>
            /// ReportTimestamps and ReportCJC are only stored; a fetch here returns the same data
            /// whatever they hold.
            /// </summary>
            public bool ReportCJC { get; set; } = true;
            public VTEX10xxATemperatureUnitsEnum TemperatureUnits { get; set; } = VTEX10xxATemperatureUnitsEnum.VTEX10xxATemperatureUnitsCelsius;

            public void Initiate()
            {
                start = DateTime.UtcNow;
                fetched = 0;
            }

            public void Abort() { start = DateTime.MinValue; }

            public int FetchOTDEx(int MaxTimeSeconds, int RequestedScans, ref double[] StartTimesSeconds, ref double[] StartTimesFractions, ref double[] Samples, ref int ActualSamples)
            {
                double interval = instrument.Trigger.TimerInterval;
                DateTime until = DateTime.UtcNow.AddSeconds(MaxTimeSeconds);
                long due = 0;
                while (start != DateTime.MinValue && (due = (long)((DateTime.UtcNow - start).TotalSeconds / interval) + 1 - fetched) < 1 && DateTime.UtcNow < until)
                {
                    Thread.Sleep(10);
                }
                int scans = (int)Math.Max(0, Math.Min(due, RequestedScans));
                var channels = instrument.Channels.Names.Select(n => instrument.Channels.ByName[n]).Select((c, i) => new { c, no = i + 1 }).Where(x => x.c.Enabled).ToList();
                StartTimesSeconds = new double[scans];
                StartTimesFractions = new double[scans];
                Samples = new double[scans * channels.Count];
                for (int s = 0; s < scans; s++)
                {
                    double t = (start - new DateTime(1970, 1, 1)).TotalSeconds + (fetched + s) * interval;
                    StartTimesSeconds[s] = Math.Floor(t);
                    StartTimesFractions[s] = t - StartTimesSeconds[s];
                    for (int k = 0; k < channels.Count; k++)
                    {
                        Samples[s * channels.Count + k] = Value(channels[k].c, channels[k].no, t);
                    }
                }
                fetched += scans;
                ActualSamples = Samples.Length;
                return 0;
            }

            /// <summary>
            /// A voltage channel sees a sine of half its range; a thermocouple one 25 °C plus 5 °C of
            /// sine, in the units set. The linear correction applies last.
            /// </summary>
            private double Value(Channel ch, int no, double t)
            {
                // Samples are computed from time and channel number instead of being measured, so
                // a channel's FilterFrequency, Type, OtdEnabled, limits and CJC settings are
                // stored but have no effect on them.
                double wave = Math.Sin(2 * Math.PI * t / 10 + no);
                double v = ch.Conversion == VTEX10xxAEuConversionEnum.VTEX10xxAEuConversionNone ? ch.Range / 2 * wave : 25 + 5 * wave;
                if (ch.Conversion != VTEX10xxAEuConversionEnum.VTEX10xxAEuConversionNone && TemperatureUnits == VTEX10xxATemperatureUnitsEnum.VTEX10xxATemperatureUnitsFahrenheit)
                {
                    v = v * 9 / 5 + 32;
                }
                return ch.LinearCorrectionGain * v + ch.LinearCorrectionOffset;
            }
        }
    }
}
