using System.IO.Ports;
using MelviRix.Driver;

namespace MelviRix.LibMeasureDevice
{
    /// <summary>
    /// A tester on a serial link: the port is opened with the link's settings, and the link is valid
    /// when the instrument answers its identification query.
    /// </summary>
    public abstract class SerialTester
    {
        private readonly SyncSerial link = new SyncSerial();

        public bool Open(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            link.Setup(new RS232C() { Port = portName, BaudRate = baudRate, Parity = parity, DataBits = dataBits, StopBits = stopBits }, 1000, null);
            return link.Open();
        }

        public bool TestCommValidity()
        {
            string reply;
            return link.SendString("*IDN?\r\n") && link.RecvString(out reply) && reply.Trim().Length > 0;
        }

        public void Close()
        {
            link.Close();
        }
    }

    /// <summary>
    /// An insulation-resistance tester
    /// </summary>
    public class InsulationTester : SerialTester
    {
    }

    /// <summary>
    /// A dielectric-strength (withstand-voltage) tester
    /// </summary>
    public class DielectricTester : SerialTester
    {
    }
}
