/*
 * Describes how to reach an instrument. CommParam holds one settings object per link kind plus
 * CommType, which picks the settings that MakeConnectionString turns into a comma-separated
 * string. Each settings class derives from TMComm and formats only its own fields. Their
 * constructors fill defaults, so every branch yields a string with no further setup. DeviceBase
 * reads the same CommType to choose the IComm class it builds.
 */
using System.IO.Ports;

namespace MelviRix.Driver
{
    /// <summary>
    /// The TM_CTL_* values start at 1 and are consecutive. The plain links start at 100, so RS232
    /// is 100, SOCKET 101, USB 102, UDP 103, MQTT 104. The other names are aliases of these.
    /// </summary>
    public enum CommType
    {
        /// <summary>
        /// For None, MakeConnectionString returns an empty string and DeviceBase.MakeComm creates
        /// no IComm.
        /// </summary>
        None = 0,

        TM_CTL_GPIB = 1,
        TM_CTL_RS232,
        TM_CTL_USB,
        TM_CTL_VXI11,
        TM_CTL_ETHER,
        TM_CTL_SOCKET,
        TM_CTL_VISAUSB,

        RS232 = 100,
        SOCKET,
        USB,
        // Links that no IComm of this assembly serves; their drivers open their own link.
        UDP,
        MQTT,

        // Names the driver parts use for the same links.
        Ethernet = SOCKET, ETHERNET = SOCKET, LAN = SOCKET, LAN_TCP = SOCKET, CommType_Ethernet = SOCKET,
        /// <summary>
        /// Each alias has the same numeric value as its target, so a switch case or equality test
        /// on the target also matches every alias. For example, CommType.Serial takes the RS232
        /// branches.
        /// </summary>
        CommType_ethernet = SOCKET, CT_ETHERNET = SOCKET, SynchronousEthernet = SOCKET, TcpClient = SOCKET,
        EthernetClient = SOCKET, ETHW = SOCKET, GeneralEth = SOCKET, SocketTelnet = SOCKET,
        Ethernet_RS232C = SOCKET, CommTypeEthernetPromise = SOCKET, MODBUS_TCP = SOCKET,
        Serial = RS232, SerialCRLF = RS232, RS232W = RS232, GeneralSerial = RS232, CommTypeLocalPC = RS232,
        CommX = RS232, MODBUS_RTU = RS232,
        GeneralUsb = USB,
        // TMCTL over a serial (or USB-serial) port: wire 2.
        TMCTL = TM_CTL_RS232, CommTypeTMCTL = TM_CTL_RS232, UsbTmctl = TM_CTL_RS232,
        GPIB = TM_CTL_GPIB, Gpib = TM_CTL_GPIB, NI_GPIB = TM_CTL_GPIB,
        USBTMC = TM_CTL_USB,
        VXI11 = TM_CTL_VXI11, Ethernet_VXI11 = TM_CTL_VXI11, LAN_TMC = TM_CTL_VXI11,
        VISAUSB = TM_CTL_VISAUSB,
        Ethernet_ExtTCP = TM_CTL_SOCKET,
        Udp = UDP, Ethernet_UDP = UDP,
        ctMqtt = MQTT, MQTTMvn = MQTT,
    }

    /// <summary>
    /// Each member's value is the baud rate itself, and TMRS232C writes it as that number.
    /// </summary>
    public enum TMBaudRate
    {
        Baud_1200 = 1200,
        Baud_2400 = 2400,
        Baud_4800 = 4800,
        Baud_9600 = 9600,
        Baud_19200 = 19200,
        Baud_38400 = 38400
    };

    /// <summary>
    /// TMRS232C writes these as numbers: 0 to 2 and 4 to 6 in member order, while 3 has no member.
    /// The alias names map onto those same six values.
    /// </summary>
    public enum TMFormat
    { 
        BIT_7None = 0, BIT_7Odd, BIT_7Even, BIT_8None=4, BIT_8Odd, BIT_8Even
        // Names 017 uses (data bits, parity, stop bits); the format number holds no stop bits.
        , PD_8_N_1 = BIT_8None, PD_8_N_2 = BIT_8None, PD_8_E_1 = BIT_8Even, PD_8_O_1 = BIT_8Odd
    };

    /// <summary>
    /// None, XonXoff and Hardware are 0, 1 and 2, the numbers TMRS232C writes.
    /// </summary>
    public enum TMHandShake
    { 
        None = 0, XonXoff, Hardware
        , NoFlowControl = None
    };

    public class CommParam : TMComm
    {
        // 通讯类型
        public CommType CommType { get; set; }

        // RS232配置
        public Driver.RS232C RS232 { get; set; }
        // 网络配置
        public Ethernet Ethernet { get; set; }

        // GPIB/RS232/USB/VXI11配置
        public TMGpib Gpib { get; set; }
        /// <summary>
        /// Only the settings object chosen by CommType is read when formatting. The others keep
        /// whatever they hold.
        /// </summary>
        public TMRS232C TMRS232 { get; set; }
        public TMUsb Usb { get; set; }
        public TMVXI11 VXI11 { get; set; }

        // 数字信号USB配置保留为单独配置
        public Driver.Usb GeneralUsb { get; set; }

        /// <summary>
        /// Timeout defaults to 5000 and is passed unchanged to whichever IComm DeviceBase.MakeComm
        /// builds.
        /// </summary>
        public int Timeout { get; set; }

        // 配方数据
        public string ExtData { get; set; }

        public int TMTrimTailSize { get; set; }

        // 构造函数
        public CommParam()
        {
            CommType = CommType.None;
            RS232 = new Driver.RS232C();
            Ethernet = new Driver.Ethernet();
            GeneralUsb = new Driver.Usb();
            Gpib = new TMGpib();
            TMRS232 = new TMRS232C();
            Usb = new TMUsb();
            VXI11 = new TMVXI11();

            Timeout = 5000;
            ExtData = "";
            TMTrimTailSize = 0;
        }

        public override string MakeConnectionString()
        {
            string connStr = "";
            // The switch matches on numeric value, so aliases such as GPIB or Serial land on their
            // target's case. TM_CTL_USB, TM_CTL_VISAUSB and USB all format the TMUsb settings.
            // UDP, MQTT and None fall to the empty default.
            switch(CommType)
            {
                case CommType.TM_CTL_GPIB:
                    connStr = Gpib.MakeConnectionString();
                    break;
                case CommType.TM_CTL_RS232:
                    connStr = TMRS232.MakeConnectionString();
                    break;
                case CommType.TM_CTL_USB:
                    connStr = Usb.MakeConnectionString();
                    break;
                case CommType.TM_CTL_VXI11:
                    connStr = VXI11.MakeConnectionString();
                    break;
                case CommType.TM_CTL_ETHER:
                    // Yields the host, then the fixed word anonymous, then an empty field, e.g.
                    // "H,anonymous," for host H. The Ethernet port is not included.
                    connStr = string.Format("{0},{1},{2}", Ethernet.Host, "anonymous", "");
                    break;
                case CommType.TM_CTL_SOCKET:
                    connStr = Ethernet.MakeConnectionString();
                    break;
                case CommType.TM_CTL_VISAUSB:
                    connStr = Usb.MakeConnectionString();
                    break;
                case CommType.RS232:
                    connStr = RS232.MakeConnectionString();
                    break;
                case CommType.SOCKET:
                    connStr = Ethernet.MakeConnectionString();
                    break;
                case CommType.USB:
                    connStr = Usb.MakeConnectionString();
                    break;
                default:
                    connStr = "";
                    break;
            }
            return connStr;
        }
    }

    /// <summary>
    /// Each link settings class returns its own fields in a comma-separated order, and CommParam
    /// delegates to whichever one CommType selects.
    /// </summary>
    public abstract class TMComm
    {
        public abstract string MakeConnectionString();
    }

    public class RS232C : TMComm
    {
        // rs232 配置
        public string Port { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Handshake Handshake { get; set; }

        // 构造函数
        public RS232C()
        {
            Port = "COM1";
            BaudRate = 9600;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
            Handshake = Handshake.None;
        }

        public override string MakeConnectionString()
        {
            // Enum fields are written by name, so the defaults give "COM1,9600,None,8,One,None".
            return string.Format("{0},{1},{2},{3},{4},{5}", Port, BaudRate, Parity, DataBits, StopBits, Handshake);
        }
    }

    public class TMGpib : TMComm
    {
        // gpib 配置
        public int Address { get; set; }

        // 构造函数
        public TMGpib()
        {
            Address = 1;
        }

        public override string MakeConnectionString()
        {
            // The GPIB address is written as a plain number, "1" by default.
            return Address.ToString();
        }
    }

    public class TMRS232C : TMComm
    {
        // rs232 配置
        public short Port { get; set; }
        public TMBaudRate BaudRate { get; set; }
        public TMFormat Format { get; set; }
        public TMHandShake HandShake { get; set; }

        // 构造函数
        public TMRS232C()
        {
            Port = 1;
            BaudRate = TMBaudRate.Baud_9600;
            Format = TMFormat.BIT_8None;
            HandShake = TMHandShake.None;
        }

        public override string MakeConnectionString()
        {
            // Enum fields are cast to int, so the defaults give "1,9600,4,0".
            return string.Format("{0},{1},{2},{3}", Port, (int)BaudRate, (int)Format, (int)HandShake);
        }
    }

    public class TMUsb : TMComm
    {
        // usb 配置
        public int ID { get; set; }

        // 构造函数
        public TMUsb()
        {
            ID = 1;
        }

        public override string MakeConnectionString()
        {
            return ID.ToString();
        }
    }

    public class TMVXI11 : TMComm
    {
        // vxi11 配置
        public string Address { get; set; }

        // 构造函数
        public TMVXI11()
        {
            Address = "192.168.168.100";
        }

        public override string MakeConnectionString()
        {
            return Address;
        }
    }

    public class Ethernet : TMComm
    {
        // 网络配置
        public string Host { get; set; }
        public ushort Port { get; set; }

        public Ethernet()
        {
            Host = "192.168.168.100";
            Port = 10001;
        }

        public override string MakeConnectionString()
        {
            // Host and port joined by a comma. The default port is 10001.
            return string.Format("{0},{1}", Host, Port);
        }
    }

    public class Usb : TMComm
    {
        // usb 配置
        public string Param { get; set; }
        public int Port { get; set; }

        // 构造函数
        public Usb()
        {
            Param = "id";
            Port = 0;
        }

        public override string MakeConnectionString()
        {
            // With the defaults this yields "USB,id,0".
            return string.Format("USB,{0},{1}", Param, Port);
        }
    }
}
