// Stands in for the coclass VTEXDigitizer of the AMETEK/RALSANO VTEXDigitizer IVI-COM driver
// (RALSANO.VTEXDigitizer.Interop). The vendor driver and its instrument link are not here: the object is
// created, but no session opens (Initialized stays false). The other calls answer as the COM driver does
// when it is missing: a COMException "class not registered".
using System.Runtime.InteropServices;
using Ivi.Driver.Interop;

namespace RALSANO.VTEXDigitizer.Interop
{
    public class VTEXDigitizer : IVTEXDigitizer
    {
        /// <summary>REGDB_E_CLASSNOTREG: the COM driver is not installed.</summary>
        private const int ClassNotRegistered = unchecked((int)0x80040154);

        private static COMException NoDriver()
        {
            return new COMException("The VTEXDigitizer IVI-COM driver is not installed on this machine; no instrument session can be opened.", ClassNotRegistered);
        }

        public void Initialize(string ResourceName, bool IdQuery, bool Reset, string OptionString = "") { throw NoDriver(); }

        public bool Initialized { get { return false; } }

        public void Close() { throw NoDriver(); }

        public IIviDriverUtility Utility { get { throw NoDriver(); } }

        public IVTEXDigitizerMeasurement Measurement { get { throw NoDriver(); } }

        public IVTEXDigitizerConfiguration Configuration { get { throw NoDriver(); } }
    }
}
