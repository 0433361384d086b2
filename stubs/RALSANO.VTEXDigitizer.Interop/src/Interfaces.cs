// Stands in for the interfaces and the enumeration of the VTEXDigitizer IVI-COM interop assembly
// (RALSANO.VTEXDigitizer.Interop), as plain .NET types with only the members the EX1401 driver calls.
using Ivi.Driver.Interop;

namespace RALSANO.VTEXDigitizer.Interop
{
    public enum VTEXDigitizerMeasurementStateEnum
    {
        VTEXDigitizerMeasurementStateIdle = 0x3e8,
        /// <summary>A measurement is initiated and records are being taken.</summary>
        VTEXDigitizerMeasurementStateMeasuring = 0x3ee,
    }

    public interface IVTEXDigitizer : IIviDriver
    {
        IVTEXDigitizerMeasurement Measurement { get; }
        IVTEXDigitizerConfiguration Configuration { get; }
    }

    public interface IVTEXDigitizerConfiguration
    {
        void LoadSavedConfiguration();
    }

    public interface IVTEXDigitizerMeasurement
    {
        void Initiate();
        void Abort();
        /// <summary>Up to NumRecords records within MaxTimeMilliseconds; the arrays and strings come back replaced.</summary>
        void Read(int MaxTimeMilliseconds, int NumRecords, ref int ActualRecords, ref string Channel, ref double[] Data, ref double[] TimeSeconds, ref double[] TimeFraction, ref string AdditionalData);
        long NumRecordsPerTrigger { get; set; }
        VTEXDigitizerMeasurementStateEnum State { get; }
        IVTEXDigitizerMeasurementSampling Sampling { get; }
    }

    public interface IVTEXDigitizerMeasurementSampling
    {
        double SampleRate { get; set; }
    }
}
