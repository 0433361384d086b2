// Stands in for the WCF client of the iPQAnalyzer process (MelviRix.PQClient library, not in the tree).
using System;
using System.Collections.Generic;
using System.ServiceModel;
using MelviRix.Data.Core;
using MelviRix.Osci;

namespace MelviRix.PQClient
{
    public class PQOsciClient : ClientBase<IPQOsciService>, IPQOsciService
    {
        public PQOsciClient(string namedPipeAddr)
            : base(new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue,
                ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max,
            }, new EndpointAddress(namedPipeAddr))
        {
        }

        public bool StartMonitor(OsciDeviceType devType, string host) { return Channel.StartMonitor(devType, host); }

        public bool StopMonitor() { return Channel.StopMonitor(); }

        public bool IsMonitoring() { return Channel.IsMonitoring(); }

        public void Shutdown() { Channel.Shutdown(); }

        public void GetTrigger(ref string ch, ref EdgeTriggerType triggerType, ref double level, ref double hysteresis,
            ref int triggerPosition, ref double triggerPosition2, ref double bufferLenUnits)
        {
            Channel.GetTrigger(ref ch, ref triggerType, ref level, ref hysteresis, ref triggerPosition, ref triggerPosition2, ref bufferLenUnits);
        }

        public void SetTrigger(string ch, EdgeTriggerType triggerType, double level, double hysteresis,
            int triggerPosition, double triggerPosition2, double bufferLenUnits)
        {
            Channel.SetTrigger(ch, triggerType, level, hysteresis, triggerPosition, triggerPosition2, bufferLenUnits);
        }

        public void SetChEnable(string ch, bool enable) { Channel.SetChEnable(ch, enable); }

        public bool StartTrigger() { return Channel.StartTrigger(); }

        public void StopTrigger() { Channel.StopTrigger(); }

        public void ForceTrigger() { Channel.ForceTrigger(); }

        public bool GetTriggeredCount(ref int count) { return Channel.GetTriggeredCount(ref count); }

        public bool GetTriggeredInfo(int index, ref long dataNo, ref DateTime dataTime) { return Channel.GetTriggeredInfo(index, ref dataNo, ref dataTime); }

        public bool GetTriggeredFile(int index, ref string filePath) { return Channel.GetTriggeredFile(index, ref filePath); }

        public bool GetFastMetaData(ref List<TagInfo> tags, ref long originNo, ref DateTime originTime, ref double interval,
            ref List<double> scales, ref List<double> offsets)
        {
            return Channel.GetFastMetaData(ref tags, ref originNo, ref originTime, ref interval, ref scales, ref offsets);
        }

        public bool GetFastDataRange(out long startNo, out long endNo) { return Channel.GetFastDataRange(out startNo, out endNo); }

        public bool GetFastRawData(ref long startNo, ref long endNo, ref byte[] dataBuf) { return Channel.GetFastRawData(ref startNo, ref endNo, ref dataBuf); }

        public bool ExecuteOnDevice(string command) { return Channel.ExecuteOnDevice(command); }

        public bool ExecuteOnDeviceOut(string command, out string recv) { return Channel.ExecuteOnDeviceOut(command, out recv); }
    }
}
