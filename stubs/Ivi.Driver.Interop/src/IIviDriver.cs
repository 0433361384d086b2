// Stands in for IVI-COM's inherent interfaces IIviDriver and IIviDriverUtility (Ivi.Driver.Interop), as plain
// .NET interfaces with only the members the EX1401 driver calls.
namespace Ivi.Driver.Interop
{
    public interface IIviDriver
    {
        IIviDriverUtility Utility { get; }
        /// <summary>Opens the session to the instrument named by ResourceName (e.g. "TCPIP::host::INSTR").</summary>
        void Initialize(string ResourceName, bool IdQuery, bool Reset, string OptionString = "");
        /// <summary>True while a session is open.</summary>
        bool Initialized { get; }
        void Close();
    }

    public interface IIviDriverUtility
    {
        /// <summary>Reads the instrument's error queue: code and message.</summary>
        void ErrorQuery(ref int ErrorCode, ref string ErrorMessage);
    }
}
