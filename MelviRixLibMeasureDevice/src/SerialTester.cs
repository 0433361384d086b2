using System;
using System.IO.Ports;

namespace MelviRix.LibMeasureDevice
{
    /// <summary>
    /// A tester on a serial link: the port is opened with the link's settings, and the link is valid
    /// when the instrument answers its identification query.
    /// </summary>
    public abstract class SerialTester
    {
        private SerialPort port;

        public bool Open(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            try
            {
                port = new SerialPort(portName, baudRate, parity, dataBits, stopBits) { NewLine = "\r\n", ReadTimeout = 1000, WriteTimeout = 1000 };
                port.Open();
                return true;
            }
            catch (Exception)
            {
                port = null;
                return false;
            }
        }

        public bool TestCommValidity()
        {
            try
            {
                port.WriteLine("*IDN?");
                return port.ReadLine().Trim().Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Close()
        {
            if (port != null)
            {
                port.Close();
                port = null;
            }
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
