/*
 * Declares the operations a caller uses to drive an oscilloscope: connect and disconnect, set up
 * channels, triggers and timebase, control acquisition, and read waveform parameters, samples and
 * a screen image. Apart from Close, each member reports success as a bool and returns its data
 * through out parameters.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using MelviRix.Log;
using MelviRix.TMCTL;

namespace MelviRix.Osci
{
    public interface IOscilloscopeComm
    {
        bool Open(string host);

        void Close();

        bool SetChCoupling(string ch, CouplingMode coupling);

        bool SetChEnable(string ch, bool enable);

        bool SetChRange(string ch, RangeType range);
                
        /// <summary>
        /// The default mode comes from the declaration the call is compiled against; here it is
        /// "EDGE", as in DHO4804Comm.
        /// </summary>
        bool SetTriggereMode(string mode = "EDGE");

        bool SetEdgeTrigger(string ch, EdgeTriggerType triggerType, double level, double hysteresis);

        bool SetChTrigger(string ch, double level);
        
        bool SetTriggerPosition(double percent);

        bool SetSampleRate(long sampleRate, long recordLength = 1000000);

        bool StartSingleAcq();

        bool StopAcq();

        bool GetAcqState(out bool isAcqing);

        bool ForceTrigger();

        bool GetSampleRate(out long sampleRate, out long recordLength);

        bool IsChWaveformExist(string ch, out bool exist);

        bool GetWaveformChList(out List<string> chList);

        bool GetWaveformDataLength(string ch, out long length);

        bool GetWaveformXAxisParam(string ch, out DateTime startTime, out string unit, out double interval, out long triggerPos);

        bool GetWaveformYAxisParam(string ch, out double offset, out double scale);

        bool GetWaveformYAxisUnit(string ch, out string unit);

        /// <summary>
        /// These three overloads differ only in the out type, so the declared type of the caller's
        /// out variable picks the one used.
        /// </summary>
        bool GetWaveformData(string ch, long start, long end, out short[] datas);

        bool GetWaveformData(string ch, long start, long end, out double[] datas);

        bool GetWaveformData(string ch, long start, long end, out byte[] rawData);

        bool GetDeviceImage(string path);

        bool TestCommand(string cmd, out string buf);

        bool TestSendCommand(string cmd);
    }
}
