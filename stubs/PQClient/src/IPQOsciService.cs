// Stands in for the service contract of the iPQAnalyzer process (MelviRix.PQClient library, not in
// the tree): the calls the oscilloscope layer (032/033) and the PQ analyser driver (060) make.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using MelviRix.Data.Core;
using MelviRix.Osci;

namespace MelviRix.PQClient
{
    [ServiceContract(Namespace = "http://MelviRix/iPQAnalyzer/osci")]
    public interface IPQOsciService
    {
        [OperationContract]
        bool StartMonitor(OsciDeviceType devType, string host);

        [OperationContract]
        bool StopMonitor();

        [OperationContract]
        bool IsMonitoring();

        [OperationContract]
        void Shutdown();

        [OperationContract]
        void GetTrigger(ref string ch, ref EdgeTriggerType triggerType, ref double level, ref double hysteresis,
            ref int triggerPosition, ref double triggerPosition2, ref double bufferLenUnits);

        [OperationContract]
        void SetTrigger(string ch, EdgeTriggerType triggerType, double level, double hysteresis,
            int triggerPosition, double triggerPosition2, double bufferLenUnits);

        [OperationContract]
        void SetChEnable(string ch, bool enable);

        [OperationContract]
        bool StartTrigger();

        [OperationContract]
        void StopTrigger();

        [OperationContract]
        void ForceTrigger();

        [OperationContract]
        bool GetTriggeredCount(ref int count);

        [OperationContract]
        bool GetTriggeredInfo(int index, ref long dataNo, ref DateTime dataTime);

        [OperationContract]
        bool GetTriggeredFile(int index, ref string filePath);

        [OperationContract]
        bool GetFastMetaData(ref List<TagInfo> tags, ref long originNo, ref DateTime originTime, ref double interval,
            ref List<double> scales, ref List<double> offsets);

        [OperationContract]
        bool GetFastDataRange(out long startNo, out long endNo);

        [OperationContract]
        bool GetFastRawData(ref long startNo, ref long endNo, ref byte[] dataBuf);

        [OperationContract]
        bool ExecuteOnDevice(string command);

        [OperationContract]
        bool ExecuteOnDeviceOut(string command, out string recv);
    }
}
