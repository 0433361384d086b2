using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using MelviRix.TMCTL;
using static MelviRix.Osci.InvariantNumber;

namespace MelviRix.Osci
{
    public class WT5000Comm : IOsciDeviceComm
    {
        #region フィールド

        TMCTLComm comm;
        int commHeader;
        int commVerbose;
        bool isAcqData;

        public const short ADRange = 32767;
        public const short ADInvalid = -32768;
        public const short ADMax = 32767;
        public const short ADMin = -32767;

        #endregion

        #region プロパティ        

        public OsciDevice Device { get; set; }

        #endregion

        #region コンストラクタ

        public WT5000Comm()
        {
            comm = null;
            Device = new OsciDevice();
            Device.SampleRate = 100000;
            Device.RecordTime = CommonDevParams.RecordTime850;
            Device.PreTrigger = 10.0;
            Device.LogicType = MultiLogicType.OR;
            Device.Channels = new List<OsciChannel>();
        }
        #endregion

        #region インターフェース実装

        public bool Open(string host)
        {
            comm = new TMCTLComm();
            bool ret = comm.Open(host, 8/*WT5000*/,(string modelStr)=> { return modelStr.StartsWith("WT5000"); });

            if(ret)
            {
                ret = comm.QueryValue(":COMMunicate:HEADer?", int.TryParse, ref commHeader);
            }

            if (ret)
            {
                ret = comm.QueryValue(":COMMunicate:VERBose?", int.TryParse, ref commVerbose);
            }

            if (ret)
            {
                ret = comm.Send(":COMMunicate:HEADer 0;:COMMunicate:VERBose 0");
            }

            if(ret)
            {
                ret = comm.Send(":ACQUISITION:STREAMING:STATE 0");
                isAcqData = false;
            }

            // *IDN? is sent even if the earlier setup failed, so ret here reflects only the
            // identification exchange. Fields 1 to 3 are model, serial and firmware, and the first
            // character of the firmware field is dropped.
            ret = comm.Send("*IDN?");
            if (ret)
            {
                string strBuf = "";
                ret = comm.Receive(out strBuf);

                string[] strPart = strBuf.Replace("\n", "").Split(',');
                if (strPart.Length >= 4)
                {
                    Device.DevModel = strPart[1];
                    Device.SerialNo = strPart[2];
                    Device.FirmVersion = strPart[3].Substring(1);
                }
            }

            return ret;
        }

        public void Close()
        {
            if (comm != null)
            {
                comm.Send(":COMMunicate:REMote OFF");
                // Restores the header and verbose settings saved in Open, so the instrument is
                // left as it was found.
                comm.Send($":COMMunicate:HEADer {commHeader};:COMMunicate:VERBose {commVerbose}");

                comm.Close();
                comm = null;
            }
        }

        public bool ReceiveSetting()
        {
            bool ret = true;

            int channelCount = 0;

            double sampleRate = 1;
            if (ret && comm.QueryValue(":ACQuisition:STReaming:SRATe?", ParseInvariant, ref sampleRate))
            {
                Device.SampleRate = (long)sampleRate;
            }
            else
            {
                ret = false;
            }

            if (ret)
            {
                double interval = 1;
                if (ret && comm.QueryValue(":UPDATE:RATE?", ParseInvariant, ref interval))
                {
                    Device.Interval = (int)(interval * 1000);
                }
                else
                {
                    ret = false;
                }
            }

            if(ret)
            {
                string buf = "";
                if (ret = comm.QueryValue(":INPut:MODUle?", out buf))
                {
                    string[] modules = buf.Split(',');
                    // int.Parse throws on a non-numeric entry; it does not fail softly.
                    modules = modules.Where(m => int.Parse(m) != 0).ToArray();

                    // Modules reported as 0 are empty slots and are dropped. Channel count,
                    // channel order and every later per-element loop rely on the filtered order.
                    channelCount = modules.Length;//Get element count.

                    MakeOsciDeviceChannels(modules);
                }
            }

            if (ret)
            {
                string strBuf = "";
                ret = comm.QueryValue(":INPUT:VOLT:Range?", out strBuf);

                string[] uRanges = strBuf.Split(';');
                for (int ch = 0; ch < channelCount && ch < uRanges.Length; ch++)
                {
                    double uRange = double.Parse(uRanges[ch], CultureInfo.InvariantCulture);
                    // Full scale is taken as 1.2 times the range on each side of zero, spread over
                    // 32767 counts. For example, a 100 V range gives 100*2*1.2/32767, about
                    // 0.00732 V per count.
                    Device.Channels[ch * 2].Scale    = uRange * 2*1.2 / 32767;
                    Device.Channels[ch * 2].Offset   = 0;
                    // Ranges are stored in thousandths as RangeType, so 100 V becomes 100000.
                    // CalcRange divides by 1000.0 to turn this back into the value sent to the
                    // instrument.
                    Device.Channels[ch * 2].Range    = (RangeType)(int)(uRange * 1000);
                }
            }

            if (ret)
            {
                string strRangeBuf = "", strSRatioBuf = "";
                ret = comm.QueryValue(":INPUT:CURRENT:Range?", out strRangeBuf) && comm.QueryValue(":INPUT:CURRENT:SRATio?", out strSRatioBuf);

                string[] iRanges = strRangeBuf.Split(';');
                string[] iSratios = strSRatioBuf.Split(';');
                for (int ch = 0; ch < channelCount && ch < iRanges.Length; ch++)
                {
                    double iRange = 0;
                    if (iRanges[ch].StartsWith("EXT"))
                    {
                        //EXT Mode
                        Device.Channels[ch * 2 + 1].ConType = (int)IConTypes.EXT;
                        // The reply looks like "EXT,<value>", so the first four characters are
                        // skipped. The PROB branch below skips "PROB," in the same way.
                        iRange = double.Parse(iRanges[ch].Substring(4, iRanges[ch].Length - 4), CultureInfo.InvariantCulture);
                        Device.Channels[ch * 2 + 1].Range = (RangeType)(int)(iRange * 1000);
                        double sRatio = double.Parse(iSratios[ch], CultureInfo.InvariantCulture);
                        // A sensor ratio of 1000 means unity gain. Any other ratio turns on A/B
                        // scaling with A = 1000/ratio, e.g. ratio 500 gives A = 2.
                        iRange = iRange * 1000 / sRatio;
                        if (sRatio == 1000)
                        {
                            Device.Channels[ch * 2 + 1].ABModeOn = false;
                        }
                        else
                        {
                            Device.Channels[ch * 2 + 1].ABModeOn = true;
                            Device.Channels[ch * 2 + 1].B = 0.0;
                            Device.Channels[ch * 2 + 1].A = 1000.0 / sRatio;
                        }
                    }
                    else if(iRanges[ch].StartsWith("PROB"))
                    {
                        Device.Channels[ch * 2 + 1].ConType = (int)IConTypes.EXT;
                        // Only a current sensor element has the probe input; the mark makes
                        // SendElementSetting send it back as probe range and probe rate.
                        Device.Channels[ch * 2 + 1].Module = ElementModuleType.CT.ToString();
                        iRange = double.Parse(iRanges[ch].Substring(5, iRanges[ch].Length - 5), CultureInfo.InvariantCulture);
                        Device.Channels[ch * 2 + 1].Range = (RangeType)(int)(iRange * 1000);

                        string probRateStr;
                        ret = comm.QueryValue($":CURRent:PROBe:RATE:ELEMent{ch+1}?", out probRateStr);
                        var rate = double.Parse(probRateStr, CultureInfo.InvariantCulture);
                        // The probe rate divides the range. A rate of 10 turns a 50 range into 5
                        // and sets A to 0.1.
                        iRange = iRange / rate;
                        if(rate == 1)
                        {
                            Device.Channels[ch * 2 + 1].ABModeOn = false;
                        }
                        else
                        {
                            Device.Channels[ch * 2 + 1].ABModeOn = true;
                            Device.Channels[ch * 2 + 1].B = 0.0;
                            Device.Channels[ch * 2 + 1].A = 1.0 / rate;
                        }
                    }
                    else if(comm.QueryValue($":CURRent:TERMinal:ELEMent{ch + 1}?", out string terminalStr) && terminalStr == IConTypes.CT.ToString())
                    {
                        //Get CT Resistance Infomation.
                        string ctResistanceStr = "";  //Resitance is in ratio specification.
                        ret = comm.QueryValue($":CURRent:CT:RESistance:ELEMent{ch + 1}?", out ctResistanceStr);

                        Device.Channels[ch * 2 + 1].ConType = (int)IConTypes.CT;
                        // The instrument reports CT resistance as a ratio, and it is stored times
                        // ten as an integer. SendElementSetting divides by 10.0 when writing it
                        // back.
                        Device.Channels[ch * 2 + 1].Resistance = Convert.ToInt32(Convert.ToDouble(ctResistanceStr, CultureInfo.InvariantCulture) * 10); //To STR specification.
                        iRange = double.Parse(iRanges[ch], CultureInfo.InvariantCulture);
                        Device.Channels[ch * 2 + 1].Range = (RangeType)(int)(iRange * 1000);
                        Device.Channels[ch * 2 + 1].ABModeOn = false;
                        Device.Channels[ch * 2 + 1].B = 0.0;
                        Device.Channels[ch * 2 + 1].A = 1.0;
                    }
                    else
                    {
                        Device.Channels[ch * 2 + 1].ConType = (int)IConTypes.DIRECT;
                        iRange = double.Parse(iRanges[ch], CultureInfo.InvariantCulture);
                        Device.Channels[ch * 2 + 1].Range = (RangeType)(int)(iRange * 1000);
                        Device.Channels[ch * 2 + 1].ABModeOn = false;
                        Device.Channels[ch * 2 + 1].B = 0.0;
                        Device.Channels[ch * 2 + 1].A = 1.0;
                        Device.Channels[ch * 2 + 1].Resistance = 0;
                    }

                    // Same counts-per-unit formula as the voltage channel, using the effective
                    // current range after any sensor or probe ratio.
                    Device.Channels[ch * 2 + 1].Scale = (double)iRange * 2 * 1.2 / 32767;
                    Device.Channels[ch * 2 + 1].Offset = 0;
                }
            }

            //有効/無効 のACSensorモジュール設定
            if (ret)
            {
                string isScaleStr = "", vtStr = "", ctStr = "";
                ret = comm.QueryValue(":INPut:SCALing:STATe?", out isScaleStr) && comm.QueryValue(":INPUT:SCALing:VT?", out vtStr) && comm.QueryValue(":INPUT:SCALing:CT?", out ctStr);

                string[] isScale = isScaleStr.Split(';');
                string[] vt = vtStr.Split(';');
                string[] ct = ctStr.Split(';');
                for (int ch = 0; ch < channelCount && ch < isScale.Length; ch++)
                {
                    // When scaling is on, the scale per count is multiplied by the VT or CT
                    // factor, so this step has to run after the range-based scale is set.
                    if (int.Parse(isScale[ch]) == 1)
                    {
                        Device.Channels[ch * 2].ABModeOn = true;
                        Device.Channels[ch * 2].A = double.Parse(vt[ch], CultureInfo.InvariantCulture);
                        Device.Channels[ch * 2 + 1].Ratio = double.Parse(ct[ch], CultureInfo.InvariantCulture);
                        Device.Channels[ch * 2].Scale = Device.Channels[ch * 2].Scale * Device.Channels[ch * 2].A;
                        Device.Channels[ch * 2 + 1].Scale = Device.Channels[ch * 2 + 1].Scale * Device.Channels[ch * 2 + 1].Ratio;
                    }
                }
            }

            //有効/無効 のPQモジュール(ラインフィルター)設定
            if (ret)
            {
                string lineFilter;
                ret =comm.QueryValue(":INPUT:FILTer:LINE?", out lineFilter);
                string[] lf = lineFilter.Split(';');
                    for (int ch = 0; ch < channelCount; ch++)
                    {
                        // The line-filter reply has two leading entries before the per-element
                        // values, so element ch is read at ch+2. The cutoff reply below has one,
                        // so it is read at ch+1.
                        if(lf[ch+2] == "OFF")
                        {
                            Device.Channels[ch * 2].BWidth = 0;
                            Device.Channels[ch * 2 + 1].BWidth = 0;
                        }
                        else
                        {
                            // The cutoff is kept in thousandths to match SendElementSetting, which
                            // divides BWidth by 1000.
                            Device.Channels[ch * 2].BWidth = (int)(double.Parse(lf[ch+2], CultureInfo.InvariantCulture)*1000);
                            Device.Channels[ch * 2 + 1].BWidth = (int)(double.Parse(lf[ch+2], CultureInfo.InvariantCulture)*1000);
                        }
                    }
            }
            //カットオフ周波数設定
            if (ret)
            {
                string dLPF;
                ret = comm.QueryValue(":INPUT:FILTer:FREQuency?", out dLPF);
                string[] df = dLPF.Split(';');
                for (int ch = 0; ch < channelCount; ch++)
                {
                    if (df[ch + 1] == "OFF")
                    {
                        // OFF is stored as 0, and values read back are capped at 1000.
                        Device.Channels[ch * 2].FreqCutoff = 0; 
                        Device.Channels[ch * 2+1].FreqCutoff  = 0;
                    }
                    else
                    {
                        int freqCutoff = (int)double.Parse(df[ch + 1], CultureInfo.InvariantCulture);
                        if (freqCutoff > 1000)
                            freqCutoff = 1000;
                        
                        Device.Channels[ch * 2].FreqCutoff = freqCutoff;
                        Device.Channels[ch * 2 + 1].FreqCutoff  = freqCutoff;
                    }
                }
            }

            //結線法設定
            if (ret)
            {
                string wiringString;
                if (ret = comm.QueryValue(":WIRing?", out wiringString))
                    Device.Wiring = wiringString;
            }

            //同期演算設定
            if (ret)
            {
                string syncString;
                if (ret = comm.QueryValue(":SYNChronize?", out syncString))
                {
                    string[] syncTargetArray = syncString.Split(';');
                    for (int ch = 0; ch < channelCount; ch++)
                    {
                        //通道号/2で、同期演算対象例を取得
                        if (syncTargetArray[ch].Substring(0, 1) == "U")
                        {
                            int number = Convert.ToInt32(syncTargetArray[ch].Substring(1, 1));
                            // Synchronization holds a channel number: Un maps to 2n-1 and In maps
                            // to 2n. A source that is neither defaults to the element's own U
                            // channel.
                            Device.Channels[2 * ch].Synchronization = 2 * number -1 ;
                            Device.Channels[2 * ch + 1].Synchronization = 2 * number-1 ;
                        }
                        else if (syncTargetArray[ch].Substring(0, 1) == "I")
                        {
                            int number = Convert.ToInt32(syncTargetArray[ch].Substring(1, 1));
                            Device.Channels[2*ch].Synchronization = 2*number;
                            Device.Channels[2 * ch + 1].Synchronization = 2 * number;
                        }
                        else
                        {
                            Device.Channels[2*ch].Synchronization = 2*ch+1;
                            Device.Channels[2 * ch + 1].Synchronization = 2 * ch + 1;
                        }
                    }
                }
            }

            return ret;
        }

        public bool SendInitSetting()
        {
            bool ret = false;

            string measureMode = "";
            ret = comm.QueryValue(":MEASURE:MODE?", out measureMode);

            // Only NORM mode is accepted. Flicker measurement must reach RES before the mode can
            // be changed. Both waits poll every 100 ms, giving up after about 10 s and 20 s.
            if (measureMode != "NORM")
            {
                if (measureMode == "FLIC")
                {
                    ret = comm.Send(":FLICker:Reset");

                    string flickerMode = "";
                    ret = comm.QueryValue(":FLICker:STATe?", out flickerMode);

                    int num = 0;

                    while (flickerMode != "RES")
                    {
                        System.Threading.Thread.Sleep(100);

                        ret = comm.QueryValue(":FLICker:STATe?", out flickerMode);

                        num++;
                        if (num > 100)
                        {
                            return false;
                        }
                    }
                }

                //计算精度模式
                ret = comm.Send($":MEASURE:MODE NORMAL");

                int num1 = 0;
                while (measureMode != "NORM")
                {
                    System.Threading.Thread.Sleep(100);

                    ret = comm.QueryValue(":MEASURE:MODE?", out measureMode);

                    num1++;
                    if (num1 > 200)
                    {
                        return false;
                    }
                }

            }

            ///////////常规/////////////////
            //显示更新方式    以间隔时间更新
            if (ret)
            {
                ret = comm.Send($":UPDATE:MODE CONSTANT");
            }
            //更新(保持)
            if (ret)
            {
                ret = comm.Send($":HOLD OFF");
            }

            //自动量程
            if (ret)
            {
                ret = comm.Send($":CURRent:AUTO OFF;:VOLTage:AUTO OFF");
            }

            //电流积分状态复位
            if (ret)
            {
                string integrateState = "";
                ret = comm.QueryValue(":INTEGrate:STATe?", out integrateState);
                // Integration is reset in every known state. A running integration is stopped
                // first.
                if (integrateState == "STAR")
                {
                    ret = comm.Send(":INTEGrate:STOP;:INTEGrate:RESet");
                }
                if (integrateState == "STOP")
                {
                    ret = comm.Send(":INTEGrate:RESet");
                }
                if (integrateState == "ERR")
                {
                    ret = comm.Send(":INTEGrate:RESet");
                }
                if (integrateState == "TIM")
                {
                    ret = comm.Send(":INTEGrate:RESet");
                }
            }

            ///// ----- 示波器滤波器--
            if (ret)
            {
                ret = comm.Send($":FILTer:ADVanced 0");
            }
            if(ret)
            {
                ret = comm.Send($":FILTer:TYPE BUTTerworth");
            }
            if (ret)
            {
                ret = comm.Send($":ACQuisition:STReaming:SRATe {Device.SampleRate}");
            }
            if (ret)
            {
                ret = comm.Send($":UPDATE:RATE {Device.Interval}ms");
            }
            ///// -- 波形取得最大周期编号
            string dataMAXNO = "";
            // This step runs even if an earlier send failed, so ret reflects only this query and
            // the crest-factor step that follows.
            ret = comm.QueryValue(":INPut:CFACtor?", out dataMAXNO);
            if (ret)
            {
                if (dataMAXNO != "3")
                {
                    ret = comm.Send($":INPut:CFACtor 3");
                }
            }

            //增加丢包策略[n/m]
            if (ret)
            {
                ret = comm.Send($":HISTory:COMMunicate:OUTPutmode DSSync");
            }

            return ret;
        }

        public bool SendSetting()
        {
            bool ret = SendInitSetting();

            //结线方式
            if (ret)
            {
                ret = comm.Send($":WIRing {Device.Wiring}");
            }

            //element indexes
            for (int i = 0; i < Device.Channels.Count/2 && ret; i++)
            {
                ret = SendElementSetting(Device.Channels[2*i], Device.Channels[2*i+1]);
            }

            return ret;
        }

        public bool StartAcq(bool isReadDevSampleRate = true)
        {
            bool ret = false;

            if (comm != null)
            {
                ret = comm.Send(":COMMunicate:REMote ON");

                if (ret)
                {
                    string headerResult = "";
                    ret = comm.QueryValue(":NUMeric:HEADer? 1", out headerResult);
                }

                //关闭数据流传送
                if (ret)
                {
                    ret = comm.Send(":ACQUISITION:STREAMING:STATE 0");
                }
                //波形采集有/无模式
                if (ret)
                {
                    for (int i = 1; i <= Device.Channels.Count/2 && ret; i++)
                    {
                        ret = comm.Send($":ACQUISITION:STREAMING:U{i} 1");
                        if (ret)
                        {
                            ret = comm.Send($":ACQUISITION:STREAMING:I{i} 1");
                        }
                    }

                    string modelBuf = "";
                    ret = comm.QueryValue(":SYSTem:SUFFix?", out modelBuf);
                    if (ret && !string.IsNullOrEmpty(modelBuf))
                    {
                        string[] modelParts = modelBuf.Split('/');

                        //判断机型（WP5600->MTR2） 电机通道：所有可选通道都为关
                        if (modelParts.Contains("MTR1"))
                        {
                            for (int i = 1; i <= 2 && ret; i++)
                            {
                                ret = comm.Send($":ACQUISITION:STREAMING:SPEed{i} 0");
                                ret = comm.Send($":ACQUISITION:STREAMING:TORQue{i} 0");
                            }

                            for (int i = 1; i <= 4 && ret; i++)
                            {
                                ret = comm.Send($":ACQUISITION:STREAMING:AUX{i} 0");
                            }
                        }
                        if (modelParts.Contains("MTR2"))
                        {
                            for (int i = 3; i <= 4 && ret; i++)
                            {
                                ret = comm.Send($":ACQUISITION:STREAMING:SPEed{i} 0");
                                ret = comm.Send($":ACQUISITION:STREAMING:TORQue{i} 0");
                            }

                            for (int i = 5; i <= 8 && ret; i++)
                            {
                                ret = comm.Send($":ACQUISITION:STREAMING:AUX{i} 0");
                            }
                        }
                    }

                    // After the suffix query, ret is overwritten by the streaming-start send.
                    // Failures in the per-channel enables are not carried forward.
                    Thread.Sleep(50);

                    //打开数据流传送
                    ret = comm.Send(":ACQUISITION:STREAMING:STATE 1");
                    if (ret)
                    {
                        // Waits for streaming to settle, then confirms that the STATE query reads
                        // back 1 before marking acquisition active.
                        Thread.Sleep(2000);

                        int accState = 0;
                        ret = comm.QueryValue(":ACQUISITION:STREAMING:STATE?", int.TryParse, ref accState) && accState == 1;
                        if (ret)
                        {
                            isAcqData = true;
                            ret = comm.Send(":STATUS:FILTER6 FALL");
                        }
                    }
                }
            }

            return ret;
        }

        public bool StopAcq()
        {
            bool ret = (comm != null);

            if (ret)
            {
                ret = comm.Send($":COMMunicate:REMote OFF");
            }

            if (ret)
            {
                ret = comm.Send($":ACQUISITION:STREAMING:STATE 0");
            }

            isAcqData = false;

            return ret;
        }

        public bool IsDataReady()
        {
            bool ret = comm != null && isAcqData;
            if (ret)
            {
                string buf;
                ret = comm.QueryValue(":STATUS:EESR?", out buf);
                if (ret)
                {
                    // Bit 5 of the extended event register signals that a block is ready.
                    ret = ((Convert.ToInt32(buf) & 1 << 5) == 1 << 5);
                }
            }

            return ret;
        }

        public bool ReadData(out byte[] data, out DateTime time, out int waveDataNo, out int waveDataNum, out int waveDataSize)
        {
            data = null;
            time = DateTime.MinValue;
            waveDataNo = -1;
            waveDataNum = 0;
            waveDataSize = 0;

            bool ret = comm != null && isAcqData;

            if (ret)
            {
                ret = comm.Send(":ACQuisition:STReaming:Send?");
            }

            if (ret)
            {
                byte[] buf = null;
                ret = comm.ReceiveBlockData(out buf, 1, CommonDevParams.WT5000DataNum, false);
                // A reply of 32 bytes or fewer carries no samples; ret stays true, but data is
                // null and waveDataNo stays -1, so callers must check those as well.
                if(ret && buf.Length > 32 )
                {
                    var blockData = new StreamDataBlock();

                    // Header is 32 bytes: six little-endian Int32 fields at offsets 0 to 20, then
                    // an Int64 data size at 24; the sample payload starts at byte 32.
                    blockData.mainChannelNumer = BitConverter.ToInt32(buf, 0);
                    blockData.subChannelNumber = BitConverter.ToInt32(buf, 4);
                    blockData.dataType = BitConverter.ToInt32(buf, 8);
                    blockData.dataNo = BitConverter.ToInt32(buf, 12);
                    blockData.unixTime = BitConverter.ToInt32(buf, 16);
                    blockData.tickTime = BitConverter.ToInt32(buf, 20);
                    blockData.dataSize = BitConverter.ToInt64(buf, 24);

                    data = new byte[buf.Length - 32];
                    Array.Copy(buf, 32, data, 0, data.Length);

                    var baseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // The seconds field counts from the Unix epoch in UTC. tickTime is divided by
                    // 100 before AddTicks (100 ns units), e.g. tickTime 5000000 adds 50000 ticks,
                    // which is 5 ms.
                    time = baseTime.AddSeconds(blockData.unixTime).AddTicks(blockData.tickTime / 100);

                    waveDataNo = blockData.dataNo;
                    // Each sample is a 4-byte value, so a dataSize of 4000 bytes gives 1000
                    // samples.
                    waveDataNum = (int)(blockData.dataSize / 4); //int is 4 bytes
                    waveDataSize = (int)blockData.dataSize;
                }
            }

            return ret;
        }

        public bool GetDevStatus(out bool isAcq, out bool isRec)
        {
            isAcq = isAcqData;
            isRec = isAcqData;

            return true;
        }

        public void SetAnalyzedDataNo(long dataNo)
        {

        }

        public DateTime GetDeviceTime()
        {
            throw new NotSupportedException();
        }

        public bool SaveData()
        {
            throw new NotSupportedException();
        }

        public bool SetRecordToHD()
        {
            throw new NotSupportedException();
        }

        public bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
        {
            return true;
        }

        #endregion

        public bool ReceiveSetting(string[] allowedModel)
        {
            return this.ReceiveSetting();
        }

        public bool TestCommand(string cmd, out string buf)
        {
            buf = "";

            bool ret = comm.Send(cmd);
            if (ret)
                ret = comm.Receive(out buf);

            return ret;
        }

        public bool TestSendCommand(string cmd)
        {
            bool ret = comm.Send(cmd);

            return ret;
        }

        public bool StartRec()
        {
            return true;
        }

        public bool StopRec()
        {
            return true;
        }

        /// <summary>
        /// If no session is open, a temporary connection is opened only for this command and then
        /// closed.
        /// </summary>
        public bool TurnLcdOn(string host)
        {
            
            bool ret = (comm != null);
            if (ret)
            {
                ret = comm.Send($":SYSTem:LCD ON");
            }
            else
            {
                TMCTLComm commLcd;
                commLcd = new TMCTLComm();
                ret = commLcd.Open(host, 8/*WT5000*/, (string modelStr) => { return modelStr.StartsWith("WT5000"); });
                if (ret)
                {
                    ret = commLcd.Send($":SYSTem:LCD ON");
                }
                commLcd.Close();
            }

            return ret;
        }

        public bool TurnLcdOff(string host)
        {
            
            bool ret = (comm != null);
            if (ret)
            {
                ret = comm.Send($":SYSTem:LCD OFF");
            }
            else
            {
                TMCTLComm commLcd;
                commLcd = new TMCTLComm();
                ret = commLcd.Open(host, 8/*WT5000*/, (string modelStr) => { return modelStr.StartsWith("WT5000"); });
                if (ret)
                {
                    ret = commLcd.Send($":SYSTem:LCD OFF");
                }
                commLcd.Close();
            }

            return ret;
        }

        public bool GetAcqStartTime(out DateTime startTime)
        {
            throw new NotSupportedException();
        }

        public bool ExecLatch()
        {
            throw new NotSupportedException();
        }

        public long GetFileDataNum()
        {
            return 0;
        }

        public bool GetLatchCount(out long count, out bool reachEnd)
        {
            throw new NotSupportedException();
        }

        public bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount)
        {
            throw new NotSupportedException();
        }

        public bool SetupMode()
        {
            return true;
        }

        public bool SetRange(List<OsciChannel> newRanges)
        {
            bool ret = false;

            foreach(var cn in newRanges)
            {
                int elementIndex = 0;
                bool isUChannel = true;
                if(cn.ChNo % 2 == 0)
                {
                    elementIndex = cn.ChNo / 2;
                    isUChannel = false;
                }
                else
                {
                    elementIndex = (cn.ChNo + 1) / 2;
                    isUChannel = true;
                }

                string element = string.Format(":ELEMent{0}", elementIndex);

                if(isUChannel)
                {
                    ret = comm.Send(":VOLTage:RANGe" + element + " " + CalcRange(cn.Range).ToString(CultureInfo.InvariantCulture));       
                }
                else
                {
                    if(cn.ConType == (int)IConTypes.DIRECT)
                    {
                        ret = comm.Send(":CURRent:RANGe" + element + " " + CalcRange(cn.Range).ToString(CultureInfo.InvariantCulture));
                    }
                    else if(cn.ConType == (int)IConTypes.EXT)
                    {
                        ret = comm.Send(":CURRent:RANGe" + element + " ext," + CalcRange(cn.Range).ToString(CultureInfo.InvariantCulture));
                    }
                    else if(cn.ConType == (int)IConTypes.CT)
                    {
                        ret = comm.Send(":CURRent:RANGe" + element + " " + CalcRange(cn.Range).ToString(CultureInfo.InvariantCulture));
                    }
                }
            }

            return ret;
        }

        public int GetStatusCondition()
        {
            return 0;
        }

        public bool IsRunning()
        {
            return true;
        }

        bool GetConditionBit(int condition, int i)
        {
            return true;
        }

        public bool SendChCmd(TMCTLComm calibComm, int chIndex, CalibProperty func, string value)
        {
            bool result = true;
            // Here chIndex is zero-based over channels, so indexes 0 and 1 both address element 1.
            string element = string.Format(":ELEMent{0}", chIndex / 2 + 1);

            if (func == CalibProperty.CURRENT_RANGE)
            {
                result = calibComm.Send(":VOLTage:RANGe" + element + " " + value);
            }
            else if (func == CalibProperty.CONDITION_RANGE)
            {
                result = calibComm.Send(":CURRent:RANGe" + element + " " + value);
            }
            else if (func == CalibProperty.CONDITION_SREATIO)
            {
                result = calibComm.Send(":CURRent:SRATio" + element + " " + value);
            }
            else if (func == CalibProperty.CONDITION_PROBE)
            {
                result = calibComm.Send(":CURRent:PROBe:Rate" + element + " " + value);
            }
            else if (func == CalibProperty.CONDITION_CT)
            {
                result = calibComm.Send(":CURRent:TERMinal" + element + " " + IConTypes.CT.ToString());
                result = calibComm.Send(":CURRent:CT:RESistance" + element + " " + value);
            }
            else if (func == CalibProperty.SYNCHRONIZATION)
            {
                result = calibComm.Send(":SYNChronize" + element + " " + value);
            }
            else if (func == CalibProperty.HARMONICS_FUND_SET)
            {
                result = calibComm.Send(":HARMonics1:PLLSource " + value);
                result = calibComm.Send(":HARMonics2:PLLSource " + value);
            }
            else if (func == CalibProperty.FILTER_CF)
            {
                // The value arrives in thousandths and integer division drops any remainder, e.g.
                // 5500 becomes 5.
                result = calibComm.Send(":FILTer:LINE" + element + " " + int.Parse(value) / 1000);
            }
            else if (func == CalibProperty.WIRING)
            {
                result = calibComm.Send(":WIRing " + value);
            }

            return result;
        }

        public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {
            TMCTLComm calibComm = null;

            bool result = (comm != null);
            if (result)
            {
                for (int i = 0; i < cmdList.Count; i++)
                {
                    if (result)
                        result = SendChCmd(comm, cmdList[i].ChIndex, cmdList[i].CmdType, cmdList[i].Value);
                }
            }
            else
            {
                calibComm = new TMCTLComm();
                result = calibComm.Open(host, 8/*WT5000*/, (string modelStr) => { return modelStr.StartsWith("WT5000"); });
                if (result)
                {
                    for (int i = 0; i < cmdList.Count; i++)
                    {
                        if (result)
                            result = SendChCmd(calibComm, cmdList[i].ChIndex, cmdList[i].CmdType, cmdList[i].Value);
                    }
                }

                calibComm.Close();
            }

            return result;
        }

        #region helper methods

        protected void MakeOsciDeviceChannels(string[] modules)
        {
            Device.Channels.Clear();
            for (int ch = 0; ch < modules.Length; ch++)
            {
                string serialNumberStr = "";
                int elementIndex = ch + 1;
                comm.QueryValue($":SYSTem:ELEMent{elementIndex}:SERial?",out serialNumberStr);

                var chU = new OsciChannel()
                {
                    ChNo = ch * 2 + 1,
                    SubChNo = 0,
                    ChLabel = string.Format("U{0}", elementIndex),
                    Module = "M"+modules[ch],
                    SerialNo = serialNumberStr,
                    Visible = true,
                    Coupling = CouplingMode.DC,
                    Probe = ProbeType.X1,
                    Range = RangeType.Range_5000,
                    Offset = 0.0,
                    Scale = 1.0,
                    OrTrigger = OrTriggerType.Off,
                    AndTrigger = AndTriggerType.Off,
                    TriggerLevel = 0.0,
                    TriggerWin = 0.0,
                    ABModeOn = false,
                    A = 1.0,
                    B = 0.0,
                    SampleRateRatio = 1,
                    Unit = "V",
                };
                var chI = new OsciChannel()
                {
                    ChNo = ch * 2 + 2,
                    SubChNo = 0,
                    ChLabel = string.Format("I{0}", elementIndex),
                    Module = "M" + modules[ch],
                    SerialNo = serialNumberStr,
                    Visible = true,
                    Coupling = CouplingMode.DC,
                    Probe = ProbeType.X1,
                    Range = RangeType.Range_5000,
                    Offset = 0.0,
                    Scale = 1.0,
                    OrTrigger = OrTriggerType.Off,
                    AndTrigger = AndTriggerType.Off,
                    TriggerLevel = 0.0,
                    TriggerWin = 0.0,
                    ABModeOn = false,
                    A = 1.0,
                    B = 0.0,
                    SampleRateRatio = 1,
                    Unit = "A",
                };

                Device.Channels.Add(chU);
                Device.Channels.Add(chI);

            }
       
        }

        protected bool SendElementSetting(OsciChannel chU, OsciChannel chI)
        {
            bool ret = false;

            // chI.ChNo is always 2n for element n, so halving it gives the element number.
            string elementIndex = string.Format(":ELEMent{0}", chI.ChNo / 2);
            ret = comm.Send(":VOLTage:RANGe"+elementIndex + " " +CalcRange(chU.Range).ToString(CultureInfo.InvariantCulture));
            if(ret)
            {
                if(chI.ConType == (int)IConTypes.DIRECT)
                {
                    ret = comm.Send(":CURRent:RANGe" + elementIndex + " " + CalcRange(chI.Range).ToString(CultureInfo.InvariantCulture));
                    
                }
                else if(chI.ConType == (int)IConTypes.EXT)
                {
                    string prbStr = " ext,";
                    if (chI.Module == ElementModuleType.CT.ToString())  //If is ACsensoe
                            prbStr = " prob,";
                    
                    ret = comm.Send(":CURRent:RANGe" + elementIndex +prbStr+CalcRange(chI.Range).ToString(CultureInfo.InvariantCulture));
                }
                else if(chI.ConType == (int)IConTypes.CT)
                {
                    string IConTypeStr = IConTypes.CT.ToString();
                    ret = comm.Send(":CURRent:TERMinal" + elementIndex +" "+IConTypeStr);

                    ret = comm.Send(":CURRent:CT:RESistance" + elementIndex + " " + (chI.Resistance/10.0).ToString(CultureInfo.InvariantCulture));

                    ret = comm.Send(":CURRent:RANGe" + elementIndex + " " + CalcRange(chI.Range).ToString(CultureInfo.InvariantCulture));
                }
            }

            //Scale[A;B]
            if(ret)
            {
                // Scaling is turned on when either the voltage A factor or the current ratio
                // differs from 1. Both VT and CT are then written together.
                if ((chU.ABModeOn && chU.A != 1) || chI.Ratio != 1)
                {
                    ret = comm.Send($":SCALing:STATe{elementIndex} ON");
                    if (ret)
                    {
                        ret = comm.Send(FormattableString.Invariant($":SCALing:VT{elementIndex} {chU.A}"));
                    }

                    if (ret)
                    {
                        ret = comm.Send(FormattableString.Invariant($":SCALing:CT{elementIndex} {chI.Ratio}"));
                    }
                    
                }
                else
                {
                    ret = comm.Send($":SCALing:STATe{elementIndex} OFF");
                }
            }

            if(ret)
            {
                if (chI.ABModeOn || chI.A == 1)
                {
                    if(chI.Module == ElementModuleType.CT.ToString())  //If is ACsensoe
                        ret = comm.Send(":CURRent:PROBe:Rate"+elementIndex+" "+(1.0 / chI.A).ToString(CultureInfo.InvariantCulture));
                    else
                        ret = comm.Send(":CURRent:SRATio" + elementIndex + " " + (1000.0 / chI.A).ToString(CultureInfo.InvariantCulture));
                }
            }

            if(ret)
            {
                if (chU.BWidth == 0)
                {
                    ret = comm.Send(":FILTer:LINE" + elementIndex + " OFF");
                }
                else
                {
                    ret = comm.Send(":FILTer:LINE" + elementIndex + " " + (int)chU.BWidth/1000 );
                }
            }

            if(ret)
            {
                string syncElementIndex = "";
                // This reverses the ReceiveSetting mapping: an even channel number 2n maps to In,
                // and an odd channel number 2n-1 maps to Un.
                if(chU.Synchronization % 2 == 0)
                {
                    syncElementIndex = string.Format("I{0}", chU.Synchronization / 2);
                }
                else
                {
                    syncElementIndex = string.Format("U{0}",chU.Synchronization/2+1);
                }
                
                ret = comm.Send(":SYNChronize" + elementIndex + " " + syncElementIndex);
            }

            //Freq Cutoff[HOUR]
            if (ret)
            {
                comm.Send(":FILTer:FREQuency:ADVanced OFF");
                // 0 means off. Nonzero values below 100 are raised to 100 before sending.
                if (chU.FreqCutoff == 0)
                {
                    ret = comm.Send($":FILTer:FREQuency{elementIndex} OFF");
                }
                else if(chU.FreqCutoff < 100)
                {
                    ret = comm.Send($":FILTer:FREQuency{elementIndex} {100}");
                }
                else
                {
                    ret = comm.Send($":FILTer:FREQuency{elementIndex} {chU.FreqCutoff}");
                }
            }

            return ret;
        }

        /// <summary>
        /// Converts thousandths back to instrument units, e.g. 5000 gives 5.
        /// </summary>
        protected double CalcRange(RangeType range)
        {
            return (int)range / 1000.0;
        }

        #endregion
    }
    public class StreamDataBlock
    {
        public int mainChannelNumer;
        public int subChannelNumber;
        public int dataType;
        public int dataNo;
        public int unixTime;
        public int tickTime;
        public long dataSize;

        public StreamDataBlock()
        {
            mainChannelNumer = 0;
            subChannelNumber = 0;
            dataType = 0;
            dataNo = 0;
            unixTime = 0;
            tickTime = 0;
            dataSize = 0;
        }

        public void DumpData()
        {
        }
    }
}
