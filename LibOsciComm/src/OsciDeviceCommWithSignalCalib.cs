/*
 * Declares an enum of trigger mode names and the contract for an oscilloscope device connection.
 * The contract covers opening a host, reading and sending settings, and starting and stopping
 * single or continuous acquisition. It also covers polling status and latch counts and reading raw
 * channel data. The interface keeps no state itself apart from the Device property it requires.
 */
using MelviRix.Osci.SimplenessComm;
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace MelviRix.Osci
{
    /// <summary>
    /// Member names keep their mixed upper and lower case exactly as written, and ToString returns
    /// that same case.
    /// </summary>
    enum DHO4804Mode
    {
        EDGE,
        PULSe,
        SLOPe,
        VIDeo,
        PATTern,
        DURation,
        TIMeout,
        RUNT,
        WINDow,
        DELay,
        SETup,
        NEDGe,
        RS232,
        IIC,
        SPI,
        CAN,
        FLEXray,
        LIN,
        IIS,
        M1553
    }

    public interface IOsciDeviceComm
    {
        /// <summary>
        /// The only property in the contract. It is settable, so it can be assigned before Open or
        /// replaced later.
        /// </summary>
        OsciDevice Device { get; set; }

        // 连接
        bool Open(string host);
        void Close();

        DateTime GetDeviceTime();

        // 保存数据
        bool SaveData();

        // 存储到硬盘  需要对应设备的W2019以上的版本        
        bool SetRecordToHD();

        // 用于镜头的滤光片功能
        bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels);

        bool ReceiveSetting();// 支持指定型号
        /// <summary>
        /// This overload takes an explicit array of model names. The parameterless form takes no
        /// list.
        /// </summary>
        bool ReceiveSetting(string[] allowedModel);// 支持指定类型（含测试模型）

        bool SendInitSetting();

        bool SendSetting();

        // 命令传输和接收
        bool TestCommand(string cmd, out string buf);

        bool TestSendCommand(string cmd);

        // 把示波器设置为单次采集模式后，开始采集
        // isReadDevSampleRate 是否读取设备的采样频率(不读取时需要确认当前采样频率已获取)
        bool StartAcq(bool isReadDevSampleRate = true);

        // 停止采集
        bool StopAcq();

        // 获取采集状态
        bool GetDevStatus(out bool isAcq, out bool isRec);


        // 触发图像参数
        bool SetRange(List<OsciChannel> newRanges);


        // 以下方式用于自动获取数据----------------------------
        // 开始采集（alwayson,连续采集模式）
        bool StartRec();

        // 停止采集(alwayson)
        bool StopRec();

        // 打开LCD
        bool TurnLcdOn(string host);
        // 关闭LCD
        bool TurnLcdOff(string host);

        // 取得开始采集时间
        bool GetAcqStartTime(out DateTime startTime);

        // 是否在采集中
        bool IsRunning();

        // 发送采集触发命令
        bool ExecLatch();

        // 读取采集槽组数
        // reachEnd: 采集是否结束。在插槽数已达到设定时为true；
        bool GetLatchCount(out long count, out bool reachEnd);

        // 获取原始数据
        bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount);

        // setupMode设置，以及获取显示范围 
        bool SetupMode();

        int GetStatusCondition();

        /// <summary>
        /// Like Open, TurnLcdOn and TurnLcdOff, this takes the host explicitly. It also takes a
        /// list of calibration channel settings.
        /// </summary>
        bool SendCmdList(string host, System.Collections.Generic.List<CalibChannelSet> cmdList);

        /// <summary>
        /// Returns nothing, so the caller gets no success flag, unlike the bool-returning commands.
        /// </summary>
        void SetAnalyzedDataNo(long dataNo);

        // 获取总个数
        long GetFileDataNum();
    }


}
