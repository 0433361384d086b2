/*
 * Wraps an iPQ acquisition process as an oscilloscope behind IOscilloscopeComm. Device settings
 * and acquisition control go through the executor from a successful Open. Waveform reads are
 * answered from a WVF trigger file loaded in memory. Calls must follow this order: Open,
 * configure, StartSingleAcq, poll GetAcqState until a triggered file appears, then
 * GetWaveformChList (directly or through IsChWaveformExist) to load that file. Only then do the
 * length, axis, unit and data getters return true. Trigger settings are changed by
 * read-modify-write: each setter reads the whole trigger block, changes its own fields and writes
 * the block back.
 */
using System;
using System.Collections.Generic;
using System.IO;

using MelviRix.Data.Provider;
using MelviRix.Data.WVFFile;
using MelviRix.PQClient;
using MelviRix.Data.Core;

namespace MelviRix.Osci
{
    /// <summary>
    /// iPQ示波器通信控制器
    /// </summary>
    public class PQOsciComm : IOscilloscopeComm
    {
        #region 变量

        /// <summary>
        /// Owns the connection to the external iPQ process; created once and reused by every Open.
        /// </summary>
        private PQProcess _iPQProcessor = new PQProcess();
        /// <summary>
        /// Set only when Open succeeds and cleared by Close; the executor-based methods require it
        /// to be non-null.
        /// </summary>
        private PQOsciExecutor _executor = null;

        /// <summary>
        /// Holds the most recently loaded trigger file and is assigned only in GetWaveformChList
        /// after a full read succeeds. It survives Close and later triggers until a newer file
        /// loads, so the waveform getters may still answer from an earlier acquisition.
        /// </summary>
        private WVFFileDataProvider _dataProvider = null;

        #endregion

        #region 构造函数与析构函数

        /// <summary>
        /// 构造函数
        /// </summary>
        public PQOsciComm()
        {
            _executor = null;
        }

        #endregion

        #region 接口实现

        /// <summary>
        /// 连接示波器
        /// </summary>
        /// <param name="host">示波器端口号、IP地址等</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool Open(string host)
        {
            // Connects to the process first; the monitor is started only if that connection
            // succeeds.
            bool ret = _iPQProcessor.ConnectToiPQAProcess("");
            if (ret)
            {
                // The host string passes unchanged to the monitor together with the PicoScope
                // device type.
                ret = _iPQProcessor.iPQAStartMonitor(OsciDeviceType.ODT_PicoScope, host);
            }

            if (ret)
            {
                // The executor is fetched only after both steps succeed, so a failed Open leaves
                // _executor as it was.
                _executor = _iPQProcessor.GetExecutor();
            }

            return ret;
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            // A second Close, or Close without Open, does nothing.
            if (_executor != null)
            {
                _executor.Disconnect();
                // Clearing the executor makes later executor-based calls unusable until Open runs
                // again.
                _executor = null;
            }
        }

        /// <summary>
        /// 发送测试命令并读取返回值
        /// </summary>
        /// <param name="cmd">测试命令</param>
        /// <param name="buf">返回的数据</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool TestCommand(string cmd, out string buf)
        {
            buf = "";
            return true;
        }

        /// <summary>
        /// 只发送命令，不读取返回值
        /// </summary>
        /// <param name="cmd">命令</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool TestSendCommand(string cmd)
        {
            return true;
        }

        /// <summary>
        /// 设置触发方式
        /// </summary>
        /// <param name="mode">触发模式，"Simple"表示简易触发，“OR”表示或触发，“AND”表示与触发</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool SetTriggereMode(string mode = "Simple")
        {
            return true;
        }

        /// <summary>
        /// 设置触发位置
        /// </summary>
        /// <param name="percent">触发位置的百分比，1%~99%</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool SetTriggerPosition(double percent)
        {
            // The locals below are defaults; GetTrigger's return value is ignored, so if the read
            // fails those defaults are written back to the device.
            return _executor.Execute((client) =>
            {
                string ch = "";
                EdgeTriggerType triggerType = EdgeTriggerType.ETT_FALLINGEDGE;
                double level = 0d;
                double hysteresis = 0d;
                int triggerPosition = 1;
                double triggerPosition2 = 0.5;
                double bufferLenUnits = 1d;

                client.GetTrigger(
                    ref ch, ref triggerType, 
                    ref level, ref hysteresis, 
                    ref triggerPosition, ref triggerPosition2,
                    ref bufferLenUnits);

                // Converts the percentage to a fraction, e.g. 25 gives 0.25; the integer
                // triggerPosition keeps the value just read.
                triggerPosition2 = percent / 100;

                // Writes back the whole trigger block so channel, edge, level and buffer length
                // keep their current values.
                client.SetTrigger(ch, triggerType, level, hysteresis,
                    triggerPosition, triggerPosition2, bufferLenUnits);
            });
        }

        /// <summary>
        /// 设置通道量程
        /// </summary>
        /// <param name="ch">通道号</param>
        /// <param name="range">量程</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool SetChRange(string ch, RangeType range)
        {
            return true;
        }

        /// <summary>
        /// 设置通道耦合方式
        /// </summary>
        /// <param name="ch">通道号</param>
        /// <param name="coupling">耦合方式</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool SetChCoupling(string ch, CouplingMode coupling)
        {
            return true;
        }

        /// <summary>
        /// 设置通道是否开启
        /// </summary>
        /// <param name="ch">通道号</param>
        /// <param name="enable">是否开启</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool SetChEnable(string ch, bool enable)
        {
            // Passes the channel and flag straight to the client; Execute's result is the only
            // success signal.
            return _executor.Execute((client) =>
            {
                client.SetChEnable(ch, enable);
            });
        }

        /// <summary>
        /// 设置通道独立的触发条件
        /// </summary>
        /// <param name="ch">通道号</param>
        /// <param name="level">触发上升/下降的比较值level，单位是V</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool SetChTrigger(string ch, double level)
        {
            return true;
        }

        /// <summary>
        /// 设置通道为边沿触发
        /// </summary>
        /// <param name="ch">通道号</param>
        /// <param name="triggerType">边沿触发类型</param>
        /// <param name="level">触发上升/下降的比较值level，单位是V</param>
        /// <param name="hysteresis">是避免产生触发毛刺（抖动）的，直接设置0</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool SetEdgeTrigger(string ch, EdgeTriggerType triggerType, double level, double hysteresis)
        {
            // Same read-modify-write pattern as SetTriggerPosition, with locals suffixed 1 so the
            // parameters are not overwritten by GetTrigger.
            return _executor.Execute((client) =>
            {
                string ch1 = "";
                EdgeTriggerType triggerType1 = EdgeTriggerType.ETT_FALLINGEDGE;
                double level1 = 0d;
                double hysteresis1 = 0d;
                int triggerPosition = 1;
                double triggerPosition2 = 0.5;
                double bufferLenUnits = 1d;

                client.GetTrigger(
                    ref ch1, ref triggerType1,
                    ref level1, ref hysteresis1,
                    ref triggerPosition, ref triggerPosition2,
                    ref bufferLenUnits);

                // Replaces channel, edge type, level and hysteresis; trigger position and buffer
                // length keep what GetTrigger returned.
                ch1 = ch;
                triggerType1 = triggerType;
                level1 = level;
                hysteresis1 = hysteresis;

                client.SetTrigger(ch1, triggerType1, level1, hysteresis1,
                    triggerPosition, triggerPosition2, bufferLenUnits);
            });
        }

        /// <summary>
        /// 设置采样率
        /// </summary>
        /// <param name="sampleRate">采样率，单位为HZ</param>
        /// <param name="recordLength">记录长度（样本数），示波器设为1000000</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool SetSampleRate(long sampleRate, long recordLength = 1000000)
        {
            // Sample rate is not sent directly but encoded as the trigger block's buffer length.
            return _executor.Execute((client) =>
            {
                string ch = "";
                EdgeTriggerType triggerType = EdgeTriggerType.ETT_FALLINGEDGE;
                double level = 0d;
                double hysteresis = 0d;
                int triggerPosition = 1;
                double triggerPosition2 = 0.5;
                double bufferLenUnits = 1d;

                client.GetTrigger(
                    ref ch, ref triggerType,
                    ref level, ref hysteresis,
                    ref triggerPosition, ref triggerPosition2,
                    ref bufferLenUnits);

                // Record length divided by sample rate, e.g. 1,000,000 samples at 10,000,000 Hz
                // gives 0.1. The 1.0 factor forces floating-point division, so a sampleRate of 0
                // produces infinity instead of an exception.
                bufferLenUnits = 1.0 * recordLength / sampleRate;

                client.SetTrigger(ch, triggerType, level, hysteresis,
                    triggerPosition, triggerPosition2, bufferLenUnits);
            });
        }

        /// <summary>
        /// 读取采样率
        /// </summary>
        /// <param name="sampleRate">采样率，单位为HZ</param>
        /// <param name="recordLength">记录长度（样本数），示波器设为1000000</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool GetSampleRate(out long sampleRate, out long recordLength)
        {
            sampleRate = 100000;

            recordLength = 100000;

            return false;
        }

        /// <summary>
        /// 开始一次信号采集
        /// </summary>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool StartSingleAcq()
        {
            bool ret;
            bool started = false;

            // The client's start result is captured through the closure because Execute reports
            // only whether the action ran.
            ret = _executor.Execute((client) =>
            {
                started = client.StartTrigger();
            });

            // Succeeds only when the call executed and the trigger actually started.
            return ret && started;
        }

        /// <summary>
        /// 停止采集
        /// </summary>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool StopAcq()
        {
            return _executor.Execute((client) =>
            {
                client.StopTrigger();
            });
        }

        /// <summary>
        /// 获取信号采集状态
        /// </summary>
        /// <param name="isAcqing">表示信号已采集完成或正在采集中</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool GetAcqState(out bool isAcqing)
        {
            // Assigned up front because an out parameter must be set before the lambda runs.
            isAcqing = true;
            bool triggered = false;
            bool ret = _executor.Execute((client) =>
            {
                int triggerCount = 0;
                string filePath = "";
                // The file path is queried only when the count read succeeds and is positive,
                // otherwise filePath stays empty.
                if (client.GetTriggeredCount(ref triggerCount) && triggerCount > 0)
                {
                    client.GetTriggeredFile(0, ref filePath);
                }

                // A trigger counts as done only when there is at least one trigger and its file
                // path is non-empty.
                triggered = (triggerCount > 0 && filePath.Length > 0);
            });

            // Acquisition is reported as still running until the first triggered file exists; the
            // return value reflects only whether Execute ran.
            isAcqing = !triggered;

            return ret;
        }

        /// <summary>
        /// 发送强制触发
        /// </summary>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool ForceTrigger()
        {
            return _executor.Execute((client) =>
            {
                client.ForceTrigger();
            });
        }

        /// <summary>
        /// 获取指定通道波形数据的点数
        /// </summary>
        /// <param name="ch">通道号</param>
        /// <param name="length">波形数据的点数</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool GetWaveformDataLength(string ch, out long length)
        {
            length = 0;
            bool ret = false;

            // Answers from the loaded file, not the device; false until GetWaveformChList has
            // loaded a file containing the channel.
            if (_dataProvider != null
                && _dataProvider.Tags.FindIndex(t => t.tagNo == ch) >= 0)
            {
                // Every channel in the file reports the same length, the file's data count.
                length = _dataProvider.FileDataNum;
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// 读取采集到波形数据的起始时间（绝对时间）和采样间隔
        /// </summary>
        /// <param name="ch">通道号</param>
        /// <param name="startTime">波形数据的起始时间</param>
        /// <param name="unit">波形数据横轴所用的单位时间。时：“h”，分：“min”，秒：“s”， 毫秒：“ms”，微妙：“us”</param>
        /// <param name="interval">波形数据的采样间隔，以unit为单位时间</param>
        /// <param name="triggerPos">波形数据的触发位置</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool GetWaveformXAxisParam(string ch, out DateTime startTime, out string unit, out double interval, out long triggerPos)
        {
            // Only the first trigger (index 0) is examined; dataNo stays -1 when there is none.
            int triggerCount = 0;
            long dataNo = -1;
            DateTime dataTime = DateTime.MinValue;

            bool ret = _executor.Execute((client) =>
            {
                client.GetTriggeredCount(ref triggerCount);
                if (triggerCount > 0)
                {
                    client.GetTriggeredInfo(0, ref dataNo, ref dataTime);
                }
            });

            // Uses real values only when the call ran, trigger info was read and a file is loaded;
            // otherwise fixed fallbacks are returned with Execute's result.
            if (ret && dataNo >= 0 && _dataProvider != null)
            {
                //dataTime是触发时间点，实际采集开始时间是在触发时间点之前的
                //求出开始时间
                unit = "s";
                interval = _dataProvider.Interval;
                triggerPos = dataNo;
                // Moves back from the trigger time by the pre-trigger samples, e.g. interval 1e-6
                // s and dataNo 500 put the start 0.5 ms before the trigger.
                startTime = dataTime.AddSeconds(-interval * dataNo);
            }
            else
            {
                unit = "s";
                // Fallback interval of 10e-6, i.e. 1e-5 s, paired with triggerPos -1 and
                // DateTime.MinValue to mark missing data.
                interval = 10e-6;
                triggerPos = -1;
                startTime = DateTime.MinValue;
            }

            return ret;
        }

        /// <summary>
        /// 读取波形数据在纵轴上的偏移（典型值为 0）和标度系数（每点对应的byte值）
        /// </summary>
        /// <param name="ch">通道号</param>
        /// <param name="offset">波形数据在纵舟上的偏移，单位为Y轴的物理单位，也叫做y轴原点</param>
        /// <param name="scale">波形数据的标度系数，即波形Y轴上每格代表的物理单位</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool GetWaveformYAxisParam(string ch, out double offset, out double scale)
        {
            offset = 0;
            scale = 1;
            bool ret = false;

            if (_dataProvider != null)
            {
                // Channels are matched by tag number; the tag's index is also the channel index in
                // the provider.
                int index = _dataProvider.Tags.FindIndex(t => t.tagNo == ch);
                if (index >= 0)
                {
                    FastChannelData f = _dataProvider.GetChannel(index) as FastChannelData;
                    // These offset and scale values are what the double overload applies to the
                    // raw samples.
                    offset = f.Offset;
                    scale = f.Scale;
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// 读取波形数据纵轴的计量单位
        /// </summary>
        /// <param name="ch">通道号</param>
        /// <param name="unit">y轴的计量单位（V、mV、uV、A、mA、uA等）</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool GetWaveformYAxisUnit(string ch, out string unit)
        {
            bool ret = false;
            unit = "";

            if (_dataProvider != null)
            {
                int index = _dataProvider.Tags.FindIndex(t => t.tagNo == ch);
                if (index >= 0)
                {
                    // The unit is read from the tag's channel info, not from the device.
                    unit = _dataProvider.Tags[index].channelInfo.unit;
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// 获取通道波形数据
        /// </summary>
        /// <param name="ch">通道号</param>
        /// <param name="start">从波形数据起始点的偏移量（波形数据点数的下标）</param>
        /// <param name="end">波形数据终止点到波形数据起始点的偏移量（波形数据点数的下标）</param>
        /// <param name="rawData">波形数据（当前只采集了8位，数据范围不是-128 ~ 127，而是0 ~ 255）</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool GetWaveformData(string ch, long start, long end, out byte[] rawData)
        {
            rawData = null;
            bool ret = false;
            byte[] d = null;

            if (_dataProvider != null)
            {
                int index = _dataProvider.Tags.FindIndex(t => t.tagNo == ch);
                if (index >= 0)
                {
                    // end is treated as exclusive: start 0 and end 1000 request indices 0 through
                    // 999.
                    _dataProvider.GetData(index, start, end - 1, out d);
                    // Reports success once the tag is found; the array may still be null if
                    // GetData produced none.
                    ret = true;
                }
            }

            rawData = d;

            return ret;
        }

        /// <summary>
        /// 获取通道波形数据（2个字节一个点，有符号）
        /// </summary>
        public bool GetWaveformData(string ch, long start, long end, out short[] datas)
        {
            datas = null;
            byte[] rawData = null;
            // Fails when the byte read fails or yields a null array, so the conversion below
            // always has data.
            bool ret = GetWaveformData(ch, start, end, out rawData) && rawData != null;

            if (ret)
            {
                // Two bytes form one sample; an odd trailing byte is dropped, e.g. 2001 bytes give
                // 1000 samples.
                datas = new short[rawData.Length / 2];
                // Copies bytes in memory order, so each sample takes the platform's native byte
                // order.
                Buffer.BlockCopy(rawData, 0, datas, 0, datas.Length * 2);
            }

            return ret;
        }

        /// <summary>
        /// 获取通道波形数据（按纵轴的偏移和标度系数换算后的物理值）
        /// </summary>
        public bool GetWaveformData(string ch, long start, long end, out double[] datas)
        {
            datas = null;
            short[] data = null;
            double offset = 0;
            double scale = 1;
            // The short read runs first; the axis parameters are read only if it succeeds.
            bool ret = GetWaveformData(ch, start, end, out data)
                && GetWaveformYAxisParam(ch, out offset, out scale);

            if (ret)
            {
                datas = new double[data.Length];
                for (int i = 0; i < data.Length; i++)
                {
                    // Physical value is raw times scale plus offset, e.g. raw 200, scale 0.01 and
                    // offset -1 give 1.0.
                    datas[i] = data[i] * scale + offset;
                }
            }

            return ret;
        }

        /// <summary>
        /// 通道是否有波形数据（已载入的触发文件中是否有该通道）
        /// </summary>
        public bool IsChWaveformExist(string ch, out bool exist)
        {
            List<string> chList = null;
            // Going through GetWaveformChList may load a newer trigger file as a side effect.
            bool ret = GetWaveformChList(out chList);
            // exist is false whenever the list call fails, including when no channels are loaded.
            exist = ret && chList.Contains(ch);

            return ret;
        }

        /// <summary>
        /// 获取波形通道列表
        /// </summary>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool GetWaveformChList(out List<string> chList)
        {
            int triggerCount = 0;
            string filePath = "";

            bool ret = _executor.Execute((client) =>
            {
                client.GetTriggeredCount(ref triggerCount);
                if (triggerCount > 0)
                {
                    // Only the first triggered file is used, matching the index 0 used by
                    // GetAcqState and GetWaveformXAxisParam.
                    client.GetTriggeredFile(0, ref filePath);
                }
            });

            if (ret && triggerCount > 0 && filePath.Length > 0)
            {
                WVFFileDataProvider p = new WVFFileDataProvider();
                // Header information is read before the data; both must succeed before the
                // provider is kept.
                ret = p.ReadInfo(filePath);

                if (ret)
                {
                    ret = p.ReadData(p.OriginNo, -1);
                }

                if (ret)
                {
                    // A failed read leaves the earlier provider in place, but ret stays false for
                    // this call.
                    _dataProvider = p;
                }

                try
                {
                    // The trigger file is deleted whether or not it loaded, so each file can be
                    // read only once; delete errors are swallowed.
                    File.Delete(filePath);
                }
                catch
                { 

                }
            }

            List<string> tagNameList = null;
            // With no new trigger file, the channel list comes from the previously loaded
            // provider.
            if (_dataProvider != null)
            {
                tagNameList = new List<string>();
                _dataProvider.Tags.ForEach(t => tagNameList.Add(t.tagNo));
            }

            chList = tagNameList;

            // True only when the executor call and any file load succeeded and at least one
            // channel exists.
            return ret && chList != null && chList.Count > 0;
        }

        /// <summary>
        /// 获取示波器面板图像
        /// </summary>
        /// <param name="path">面板图像文件的绝对路径，为bmp格式。</param>
        /// <returns>操作成功返回true，失败返回false</returns>
        public bool GetDeviceImage(string path)
        {
            return false;
        }
        #endregion
    }
}
