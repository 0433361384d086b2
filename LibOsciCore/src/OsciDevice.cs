using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace MelviRix.Osci
{
    /// <summary>
    /// Settings of one oscilloscope / recorder: acquisition, trigger logic and its channels.
    /// GetBytes/Parse(byte[]) store it in a test setting's ext data.
    /// </summary>
    public class OsciDevice
    {
        /// <summary>
        /// Layout version written first by GetBytes.
        /// </summary>
        private const int BytesVersion = 1;

        public List<OsciChannel> Channels { get; set; }
        /// <summary>
        /// Channels of modules the device reported but the test may not use.
        /// </summary>
        public List<OsciChannel> NotAllowedChannels { get; set; }

        public AcquisitionModeType AcquisitionMode { get; set; }
        public MultiLogicType LogicType { get; set; }
        /// <summary>
        /// Pre-trigger position in percent.
        /// </summary>
        public double PreTrigger { get; set; }
        public long RecordTime { get; set; }
        /// <summary>
        /// Samples per second.
        /// </summary>
        public long SampleRate { get; set; }
        /// <summary>
        /// Update interval in ms (power analysers).
        /// </summary>
        public int Interval { get; set; }
        public string Wiring { get; set; }
        public string DevModel { get; set; }
        public string FirmVersion { get; set; }
        public string SerialNo { get; set; }

        public OsciDevice()
        {
            Channels = new List<OsciChannel>();
            NotAllowedChannels = new List<OsciChannel>();
            Wiring = "";
            DevModel = "";
            FirmVersion = "";
            SerialNo = "";
        }

        /// <summary>
        /// A device parsed from GetBytes data; null when the data cannot be read.
        /// </summary>
        public static OsciDevice CreateInstance(byte[] data)
        {
            OsciDevice device = new OsciDevice();
            return device.Parse(data) ? device : null;
        }

        /// <summary>
        /// A four-channel oscilloscope (CH1..CH4) for trigger scopes whose channels are not read.
        /// </summary>
        public static OsciDevice CreateDemoDevice()
        {
            OsciDevice device = new OsciDevice();
            device.AcquisitionMode = AcquisitionModeType.TRIGGER;
            device.LogicType = MultiLogicType.OR;
            device.PreTrigger = 10.0;
            for (int i = 1; i <= 4; i++)
            {
                device.Channels.Add(new OsciChannel()
                {
                    ChNo = i,
                    SubChNo = 0,
                    ChLabel = "CH" + i,
                    Visible = true,
                    Coupling = CouplingMode.DC,
                    Probe = ProbeType.X1,
                    Range = RangeType.RT_1V,
                    Unit = "V",
                });
            }
            return device;
        }

        /// <summary>
        /// Rate of the fastest channel: the device sample rate divided by the smallest channel
        /// sample-rate ratio (ratios below 1 count as 1).
        /// </summary>
        public double GetChannelsSampleRate()
        {
            int minRatio = 0;
            foreach (OsciChannel ch in Channels)
            {
                int ratio = ch.SampleRateRatio < 1 ? 1 : ch.SampleRateRatio;
                if (minRatio == 0 || ratio < minRatio)
                {
                    minRatio = ratio;
                }
            }
            if (minRatio == 0)
            {
                minRatio = 1;
            }
            return (double)SampleRate / minRatio;
        }

        public byte[] GetBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(BytesVersion);
                writer.Write((int)AcquisitionMode);
                writer.Write((int)LogicType);
                writer.Write(PreTrigger);
                writer.Write(RecordTime);
                writer.Write(SampleRate);
                writer.Write(Interval);
                writer.Write(Wiring ?? "");
                writer.Write(DevModel ?? "");
                writer.Write(FirmVersion ?? "");
                writer.Write(SerialNo ?? "");
                WriteChannels(writer, Channels);
                WriteChannels(writer, NotAllowedChannels);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Replaces this device's settings with GetBytes data. Returns false, leaving the device as it
        /// was, when data is empty, of another layout version or cut short.
        /// </summary>
        public bool Parse(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }
            try
            {
                using (MemoryStream stream = new MemoryStream(data))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    if (reader.ReadInt32() != BytesVersion)
                    {
                        return false;
                    }
                    AcquisitionModeType acquisitionMode = (AcquisitionModeType)reader.ReadInt32();
                    MultiLogicType logicType = (MultiLogicType)reader.ReadInt32();
                    double preTrigger = reader.ReadDouble();
                    long recordTime = reader.ReadInt64();
                    long sampleRate = reader.ReadInt64();
                    int interval = reader.ReadInt32();
                    string wiring = reader.ReadString();
                    string devModel = reader.ReadString();
                    string firmVersion = reader.ReadString();
                    string serialNo = reader.ReadString();
                    List<OsciChannel> channels = ReadChannels(reader);
                    List<OsciChannel> notAllowed = ReadChannels(reader);

                    AcquisitionMode = acquisitionMode;
                    LogicType = logicType;
                    PreTrigger = preTrigger;
                    RecordTime = recordTime;
                    SampleRate = sampleRate;
                    Interval = interval;
                    Wiring = wiring;
                    DevModel = devModel;
                    FirmVersion = firmVersion;
                    SerialNo = serialNo;
                    Channels = channels;
                    NotAllowedChannels = notAllowed;
                    return true;
                }
            }
            catch (EndOfStreamException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Applies a test type's init data: "采样率" (samples/s), "记录时间" (record time) and
        /// "预触发" (pre-trigger %). Missing keys, or a null token, change nothing.
        /// </summary>
        public void Parse(JToken initData)
        {
            if (initData == null || initData.Type != JTokenType.Object)
            {
                return;
            }
            JToken token = initData["采样率"];
            if (token != null)
            {
                SampleRate = token.ToObject<long>();
            }
            token = initData["记录时间"];
            if (token != null)
            {
                RecordTime = token.ToObject<long>();
            }
            token = initData["预触发"];
            if (token != null)
            {
                PreTrigger = token.ToObject<double>();
            }
        }

        /// <summary>
        /// Takes the settings read from the device: the acquisition settings, and for each of this
        /// device's channels the settings of the device channel with the same ChNo/SubChNo (label and
        /// visibility stay). Channels the device does not report keep their settings.
        /// </summary>
        public void UpdateSetting(OsciDevice other)
        {
            if (other == null)
            {
                return;
            }
            AcquisitionMode = other.AcquisitionMode;
            LogicType = other.LogicType;
            PreTrigger = other.PreTrigger;
            RecordTime = other.RecordTime;
            SampleRate = other.SampleRate;
            Interval = other.Interval;
            Wiring = other.Wiring;
            DevModel = other.DevModel;
            FirmVersion = other.FirmVersion;
            SerialNo = other.SerialNo;
            foreach (OsciChannel ch in Channels)
            {
                OsciChannel src = other.Channels.Find(c => c.CompareTo(ch.ChNo, ch.SubChNo));
                if (src != null)
                {
                    ch.UpdateSetting(src);
                }
            }
        }

        private static void WriteChannels(BinaryWriter writer, List<OsciChannel> channels)
        {
            if (channels == null)
            {
                writer.Write(0);
                return;
            }
            writer.Write(channels.Count);
            foreach (OsciChannel ch in channels)
            {
                ch.Write(writer);
            }
        }

        private static List<OsciChannel> ReadChannels(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0)
            {
                throw new IOException("Negative channel count.");
            }
            List<OsciChannel> channels = new List<OsciChannel>();
            for (int i = 0; i < count; i++)
            {
                channels.Add(OsciChannel.Read(reader));
            }
            return channels;
        }
    }
}
