using System;
using System.Collections.Generic;
using MelviRix.Osci.SimplenessComm;


namespace MelviRix.Osci
{
    /// <summary>
    /// Every member returns bool to report success. Query results come back only through out
    /// parameters, so check the result before using them.
    /// </summary>
    public interface IOscilloscopeComm
    {
        bool Open(string host);
        void Close();
        

        bool StartSingleAcq();
        bool StopAcq();

        /// <summary>
        /// The return value says whether the query worked, not whether the scope is acquiring; that
        /// state comes back in isAcqing.
        /// </summary>
        bool GetAcqState(out bool isAcqing);

        bool ForceTrigger();

        // command
        bool TestCommand(string cmd, out string buf);
        bool TestSendCommand(string cmd);

        // 触发模式接口
        bool SetTriggereMode(string mode = "Simple");

        // 触发位置
        bool SetTriggerPosition(double percent);

        // 通道接口
        // range - mV
        bool SetChRange(string ch, RangeType range);
        // BD - B: 0:AFE OFF 1:DC OFF,  D: 0=AFE DC, 1=AFE AC
        bool SetChCoupling(string ch, CouplingMode coupling);
        // enable - 0 disable, 1 enable channel
        bool SetChEnable(string ch, bool enable);
        // trigger level - display divisions
        bool SetChTrigger(string ch, double level);

        // 边沿触发
        bool SetEdgeTrigger(string ch, EdgeTriggerType triggerType, double level, double hysteresis);

        // 采样率
        // 10ns ~ 10s, 1~2-5, 0.1~2-5 sa/s, 1~10^9 Max record length (DP04104B: 10M)
        bool SetSampleRate(long sampleRate, long recordLength = 1000000);
        /// <summary>
        /// Reads back the pair SetSampleRate sets. SetSampleRate passes 1000000 as recordLength
        /// when the caller omits it.
        /// </summary>
        bool GetSampleRate(out long sampleRate, out long recordLength);

        // wave memory Length
        // CH1,CH2,CH3,CH4,D15~D0,MATH
        bool GetWaveformDataLength(
            string ch,
            out long length);

        // 可用通道列表
        bool GetWaveformChList(out List<string> chList);

        // 波形数据， ch - CH1, CH2, CH3, CH4, D15~D0, MATH
        // start - 开始index
        // end - 末尾index
        // 解析：源数据 荡量*（GetWaveformYAxisScale）+GetWaveformYAxisOffset 可以得到实际值；
        //       X 轴使用 GetWaveformXAxisScale 可以取得横轴时间
        bool GetWaveformData(string ch, long start, long end, out byte[] rawData);

        bool GetWaveformXAxisParam(
            string ch,
            out DateTime startTime,
            out string unit,
            out double interval,
            out long triggerPos);

        // Y axis
        // analog
        bool GetWaveformYAxisParam(
            string ch,
            out double offset,
            out double scale);

        // Y轴单位(V/A...)
        bool GetWaveformYAxisUnit(string ch, out string unit);

        bool GetDeviceImage(string path);
    }
}
