// Stands in for the coclass VTEX10xxA of the AMETEK/RALSANO VTEX10xxA IVI-COM driver (RALSANO.VTEX10xxA.Interop).
// The vendor driver and its instrument link are not here: the object is created, but no session opens.
// Every call answers as the COM driver does when it is missing: a COMException "class not registered".
using System.Runtime.InteropServices;

namespace RALSANO.VTEX10xxA.Interop
{
    public class VTEX10xxA : IVTEX10xxA2
    {
        /// <summary>REGDB_E_CLASSNOTREG: the COM driver is not installed.</summary>
        private const int ClassNotRegistered = unchecked((int)0x80040154);

        private static COMException NoDriver()
        {
            return new COMException("The VTEX10xxA IVI-COM driver is not installed on this machine; no instrument session can be opened.", ClassNotRegistered);
        }

        public void Initialize(string ResourceName, bool IdQuery, bool Reset, string OptionString = "") { throw NoDriver(); }

        public void Close() { throw NoDriver(); }

        public IVTEX10xxAArm Arm { get { throw NoDriver(); } }

        public IVTEX10xxAChannels Channels { get { throw NoDriver(); } }

        public IVTEX10xxAMeasurement Measurement { get { throw NoDriver(); } }

        public IVTEX10xxATime Time { get { throw NoDriver(); } }

        public IVTEX10xxASystem System { get { throw NoDriver(); } }

        public IVTEX10xxAMeasurement2 Measurement2 { get { throw NoDriver(); } }

        public IVTEX10xxAChannels2 Channels2 { get { throw NoDriver(); } }

        public IVTEX10xxATrigger2 Trigger2 { get { throw NoDriver(); } }

        public IVTEX10xxA2Platform Platform { get { throw NoDriver(); } }
    }
}
