// Stands in for the interfaces of the VTEX10xxA IVI-COM interop assembly (RALSANO.VTEX10xxA.Interop), as plain
// .NET interfaces with only the members the EX1000A driver calls.
namespace RALSANO.VTEX10xxA.Interop
{
    /// <summary>
    /// A COM indexed property (Name(Index), Item2(Name)), which C# reads as Prop[index] but cannot declare.
    /// </summary>
    public interface IVTEX10xxAIndexed<TIndex, TValue>
    {
        TValue this[TIndex index] { get; }
    }

    public interface IVTEX10xxA2
    {
        void Initialize(string ResourceName, bool IdQuery, bool Reset, string OptionString = "");
        void Close();
        IVTEX10xxAArm Arm { get; }
        IVTEX10xxAChannels Channels { get; }
        IVTEX10xxAMeasurement Measurement { get; }
        IVTEX10xxATime Time { get; }
        IVTEX10xxASystem System { get; }
        IVTEX10xxAMeasurement2 Measurement2 { get; }
        IVTEX10xxAChannels2 Channels2 { get; }
        IVTEX10xxATrigger2 Trigger2 { get; }
        IVTEX10xxA2Platform Platform { get; }
    }

    public interface IVTEX10xxA2Platform
    {
        string Model { get; }
    }

    public interface IVTEX10xxASystem
    {
        string SerialNumber { get; }
    }

    public interface IVTEX10xxATime
    {
        /// <summary>Device clock: whole seconds since 1970-01-01 (UTC) and the fraction.</summary>
        void GetSystemTime(ref double TimeSeconds, ref double TimeFractional);
    }

    public interface IVTEX10xxAArm
    {
        void ConfigureSources(int[] TriggerBusDetections, bool[] TriggerBusEnableds, int[] DigitalIODetections, bool[] DigitalIOEnableds, int[] LANEventDetections, bool[] LANEventEnableds, bool TimerEnabled, bool Immediate);
        void QuerySources(int[] TriggerBusDetections, bool[] TriggerBusEnableds, int[] DigitalIODetections, bool[] DigitalIOEnableds, int[] LANEventDetections, bool[] LANEventEnableds, ref bool TimerEnabled, ref bool Immediate);
        double Delay { get; set; }
        bool Infinite { get; set; }
        bool Immediate { get; set; }
    }

    public interface IVTEX10xxATrigger2
    {
        void ConfigureSources(int[] TriggerBusDetections, bool[] TriggerBusEnableds, int[] DigitalIODetections, bool[] DigitalIOEnableds, int[] LANEventDetections, bool[] LANEventEnableds, bool TimerEnabled, bool Immediate);
        void QuerySources(int[] TriggerBusDetections, bool[] TriggerBusEnableds, int[] DigitalIODetections, bool[] DigitalIOEnableds, int[] LANEventDetections, bool[] LANEventEnableds, ref bool TimerEnabled, ref bool Immediate);
        double Delay { get; set; }
        bool Infinite { get; set; }
        bool TimerEnabled { get; }
        /// <summary>Timer period in seconds.</summary>
        double TimerInterval { get; }
        double TriggerSourceTimer { set; }
    }

    public interface IVTEX10xxAMeasurement
    {
        void Initiate();
        void Abort();
        bool ReportTimestamps { get; set; }
        bool ReportCJC { get; set; }
    }

    public interface IVTEX10xxAMeasurement2 : IVTEX10xxAMeasurement
    {
        VTEX10xxATemperatureUnitsEnum TemperatureUnits { get; set; }
        /// <summary>Samples interleaved by enabled channel; start times as whole seconds plus fractions.</summary>
        int FetchOTDEx(int MaxTimeSeconds, int RequestedScans, ref double[] StartTimesSeconds, ref double[] StartTimesFractions, ref double[] Samples, ref int ActualSamples);
    }

    public interface IVTEX10xxAChannel
    {
        bool Enabled { get; set; }
    }

    public interface IVTEX10xxAChannels
    {
        int Count { get; }
        /// <summary>Channel by name.</summary>
        IVTEX10xxAChannel this[string Name] { get; }
        /// <summary>Channel name by 1-based index.</summary>
        IVTEX10xxAIndexed<int, string> Name { get; }
    }

    public interface IVTEX10xxAChannels2 : IVTEX10xxAChannels
    {
        /// <summary>Channel name by 1-based index.</summary>
        string this[int Index] { get; }
        /// <summary>Channel (with its settings) by name.</summary>
        IVTEX10xxAIndexed<string, VTEX10xxAChannel> Item2 { get; }
    }

    public interface VTEX10xxAChannel : IVTEX10xxAChannel
    {
        VTEX10xxAEuConversionEnum Conversion { get; set; }
        VTEX10xxAFilterFrequencyEnum FilterFrequency { get; set; }
        double LinearCorrectionGain { get; set; }
        double LinearCorrectionOffset { get; set; }
        bool OtdEnabled { get; set; }
        double Range { get; set; }
        double Set0LowerLimit { get; set; }
        bool Set0ManualLimitsEnabled { get; set; }
        double Set0UpperLimit { get; set; }
        double Set1LowerLimit { get; set; }
        double Set1UpperLimit { get; set; }
        VTEX10xxAChannelTypeEnum Type { get; set; }
        double UserCJCTemperature { get; set; }
        bool UserCJCTemperatureEnabled { get; set; }
    }
}
