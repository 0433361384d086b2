/*
 * Fills a new MemDataProvider with synthetic waveform records. For each data number, CalcData
 * produces every channel's value and the loop gives it a status word. GetScanData then encodes it
 * with that channel's data type, status presence and decimal position, and the encodings are laid
 * end to end into one record passed to AppendData. The tag-count overload builds a plain tag list
 * and delegates to the list overload. GenerateAbnormalData runs the same loop but forces a series
 * of fixed status values onto channel 1 in 50-record windows.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>
    ///Data Provider Generator
    /// </summary>
    public class DataProviderGenerator
    {
        /// <summary>
        /// Selects the formula that CalcData applies to each channel and record.
        /// </summary>
        public enum WaveType : int
        {
            /// <summary>
            /// Sine Wave 
            /// </summary>
            Sin,
            /// <summary>
            /// Triangle Wave
            /// </summary>
            Triangle,
            /// <summary>
            /// Square Wave
            /// </summary>
            Square,
            /// <summary>
            /// Slope Wave
            /// </summary>
            Slope,
            /// <summary>
            /// Natural logarithm
            /// </summary>
            Ln
        }

        /// <summary>
        /// Generate Data Provider 
        /// </summary>
        /// <param name="tags"></param>
        /// <param name="dataStatusExist"></param>
        /// <param name="startNo"></param>
        /// <param name="startTime"></param>
        /// <param name="dataNum"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="interval"></param>
        /// <param name="period">this value is used for some wav types </param>
        /// <returns></returns>
        public IDataProvider GenerateData(WaveType waveType, List<TagInfo> tags, bool dataStatusExist, bool fastMode, long startNo, DateTime startTime, int dataNum, double min, double max, double interval, double period = 10)
        {
            // The maximum data number of 10000000 is passed to MemDataProvider.
            IDataProvider provider = new MemDataProvider(tags, startNo, startTime, interval, 10000000, dataStatusExist, fastMode);
            // This is the size of one record across all channels, and the per-channel encodings
            // must fill it exactly.
            int dataRecSize = provider.GetScanSize();

            //圧縮テスト用
            int bufferDataNum = 1;

            /* スキャンデータ作成 */
            byte[] baseData = new byte[dataRecSize];
            // temp holds bufferDataNum copies of the same record. With bufferDataNum at 1 it is a
            // single record, and currentNo advances by the same count.
            byte[] temp = new byte[dataRecSize * bufferDataNum];
            long currentNo = startNo;
            while (currentNo < startNo + dataNum)
            {
                // データ更新
                int pos = 0;
                for (int chNo = 0; chNo < tags.Count; chNo++)
                {
                    // The period in seconds is converted to records, so period 10 at interval 0.5
                    // gives 20. A result of 0, such as period 10 at interval 100, becomes 1 so the
                    // modulo in CalcData never divides by zero.
                    int periodRecords = (int)(period / interval);
                    double dvalue = CalcData(waveType, chNo, min, max, currentNo, periodRecords == 0 ? 1 : periodRecords);
                    ushort status = 0;
                    // Only channel 0 gets status bits: Ppos when the value is above max/2, and
                    // Pneg ORed in when it is below -max/2.
                    if (chNo == 0 && dvalue > max / 2)
                    {
                        status = (ushort)SimpleStatus.Ppos;
                    }
                    if (chNo == 0 && dvalue < -max /2)
                    {
                        status |= (ushort)SimpleStatus.Pneg;

                    }
                    IChannel channel = provider.GetChannel(chNo);
                    var dataType = channel.GetDataType();
                    var dataStatusExistOfChannel = channel.DataStatusExist;
                    var deciPos = channel.GetDeciPos();
                    // When bit 0x01000000 of the channel type is set, the channel is encoded as a
                    // min/max pair instead of a single value.
                    bool isDispChannel = (tags[chNo].channelInfo.type & 0x01000000) == 0x01000000;

                    byte[] data = GetScanData(dataType, dataStatusExistOfChannel, deciPos, dvalue, status, isDispChannel);
                    Array.Copy(data, 0, baseData, pos, data.Length);
                    pos += data.Length;
                }

                /* データ列を纏める */
                pos = 0;
                // Each copy of baseData is written one record size further into temp.
                for (int i = 0; i < bufferDataNum; i++)
                {
                    Array.Copy(baseData, 0, temp, pos, dataRecSize);
                    pos += dataRecSize;
                }
                /* データ列を書き込む */
                provider.AppendData(currentNo, temp);
                currentNo += bufferDataNum;
            }
            return provider;
        }
        /// <summary>
        /// The loop is the same as GenerateData, but with CalcData's default periods and forced
        /// statuses on one channel.
        /// </summary>
        public IDataProvider GenerateAbnormalData(WaveType waveType, List<TagInfo> tags, bool dataStatusExist, bool fastMode, long startNo, DateTime startTime, int dataNum, double min, double max, double interval)
        {
            // This buffer allows 100000 records, far fewer than GenerateData's.
            IDataProvider provider = new MemDataProvider(tags, startNo, startTime, interval, 100000, dataStatusExist, fastMode);
            int dataRecSize = provider.GetScanSize();

            //圧縮テスト用
            int bufferDataNum = 1;

            /* スキャンデータ作成 */
            byte[] baseData = new byte[dataRecSize];
            byte[] temp = new byte[dataRecSize * bufferDataNum];
            long currentNo = startNo;
            while (currentNo < startNo + dataNum)
            {
                // データ更新
                int pos = 0;
                for (int chNo = 0; chNo < tags.Count; chNo++)
                {
                    // A period of -1 makes CalcData use its own defaults: 3600 records for Slope
                    // and 240 for Triangle.
                    double dvalue = CalcData(waveType, chNo, min, max, currentNo, -1);
                    ushort status = 0;
                    if (chNo == 0 && dvalue > max / 2)
                    {
                        status = (ushort)SimpleStatus.Ppos;
                    }

                    // Channel 1 receives a different fixed status for numbers 100 to 149, 200 to
                    // 249, and so on up to 1500 to 1549. Outside those windows it keeps status 0.
                    int abnormalChNo = 1;
                    if (chNo == abnormalChNo && 100 <= currentNo && currentNo < 150)
                    {
                        status = (ushort)0x101;
                    }
                    else if (chNo == abnormalChNo && 200 <= currentNo && currentNo < 250)
                    {
                        status = (ushort)0x202;
                    }
                    else if (chNo == abnormalChNo && 300 <= currentNo && currentNo < 350)
                    {
                        status = (ushort)0x303;
                    }
                    else if (chNo == abnormalChNo && 400 <= currentNo && currentNo < 450)
                    {
                        status = (ushort)0x404;
                    }
                    else if (chNo == abnormalChNo && 500 <= currentNo && currentNo < 550)
                    {
                        status = (ushort)0x505;
                    }
                    else if (chNo == abnormalChNo && 600 <= currentNo && currentNo < 650)
                    {
                        status = (ushort)0x606;
                    }
                    else if (chNo == abnormalChNo && 700 <= currentNo && currentNo < 750)
                    {
                        status = (ushort)0x707;
                    }
                    else if (chNo == abnormalChNo && 800 <= currentNo && currentNo < 850)
                    {
                        status = (ushort)0x808;
                    }
                    else if (chNo == abnormalChNo && 900 <= currentNo && currentNo < 950)
                    {
                        status = (ushort)0x909;
                    }
                    else if (chNo == abnormalChNo && 1000 <= currentNo && currentNo < 1050)
                    {
                        status = (ushort)0xa0a;
                    }
                    else if (chNo == abnormalChNo && 1100 <= currentNo && currentNo < 1150)
                    {
                        status = (ushort)0xb0b;
                    }
                    else if (chNo == abnormalChNo && 1200 <= currentNo && currentNo < 1250)
                    {
                        status = (ushort)0xc0c;
                    }
                    else if (chNo == abnormalChNo && 1300 <= currentNo && currentNo < 1350)
                    {
                        // The StsSts value is cast to byte first, so it occupies only the low byte
                        // of the status word.
                        status = (ushort)(byte)StsSts.CAL;
                    }
                    else if (chNo == abnormalChNo && 1400 <= currentNo && currentNo < 1450)
                    {
                        status = (ushort)(byte)StsSts.REQ;
                    }
                    else if (chNo == abnormalChNo && 1500 <= currentNo && currentNo < 1550)
                    {
                        status = (ushort)(byte)StsSts.CT;
                    }
                    IChannel channel = provider.GetChannel(chNo);
                    var dataType = channel.GetDataType();
                    var dataStatusExistOfChannel = channel.DataStatusExist;
                    var deciPos = channel.GetDeciPos();
                    bool isDispChannel = (tags[chNo].channelInfo.type & 0x01000000) == 0x01000000;

                    byte[] data = GetScanData(dataType, dataStatusExistOfChannel, deciPos, dvalue, status, isDispChannel);
                    Array.Copy(data, 0, baseData, pos, data.Length);
                    pos += data.Length;
                }

                /* データ列を纏める */
                pos = 0;
                for (int i = 0; i < bufferDataNum; i++)
                {
                    Array.Copy(baseData, 0, temp, pos, dataRecSize);
                    pos += dataRecSize;
                }
                /* データ列を書き込む */
                provider.AppendData(currentNo, temp);
                currentNo += bufferDataNum;
            }
            return provider;
        }
        /// <summary>
        /// Builds tagNum identical tags and delegates to the list overload with its default period
        /// of 10.
        /// </summary>
        public IDataProvider GenerateData(WaveType waveType, int tagNum, bool dataStatusExist, bool fastMode, long startNo, DateTime startTime, int dataNum, double min, double max, double interval, bool dispCh = false)
        {
            List<TagInfo> tags = new List<TagInfo>();
            for (int i = 0; i < tagNum; i++)
            {
                // Every tag gets data type 4 and tag decimal point 3, while its channel gets
                // decimal point 4 and a range of 1.2 times min and max.
                TagInfo tagInfo = new TagInfo()
                {
                    index = (short)i,
                    tagNo = string.Format("tag{0}", (i + 1)),
                    tagComment = string.Format("tagcomment{0}", (i + 1)),
                    decimalPoint = 3,
                    dataType = 4,
                };
                if (!dispCh)
                {
                    tagInfo.channelInfo = new ChannelInfo() { no = i, decimalPoint = 4, unit = "V", type = 4, rangeMin = min * 1.2, rangeMax = max * 1.2 };
                }
                else
                {
                    // With dispCh set, the channel type becomes WaveDisp, so the list overload
                    // encodes min/max pairs if that type has bit 0x01000000 set.
                    tagInfo.channelInfo = new ChannelInfo() { no = i, decimalPoint = 4, unit = "V", type = (int)ChannelType.WaveDisp, rangeMin = min * 1.2, rangeMax = max * 1.2 };
                }
                // Only tag 0 gets an alarm, a High alarm at max/2 in alarm slot 0.
                if (i == 0)
                {
                    tagInfo.channelInfo.alarmTypes[0] = (byte)AlarmType.High;
                    tagInfo.channelInfo.alarmValues[0] = max / 2;
                }
                tags.Add(tagInfo);
            }
            return GenerateData(waveType, tags, dataStatusExist, fastMode, startNo, startTime, dataNum, min, max, interval);
        }

        /// <summary>
        /// format scan data by using dataType, dataStatusExist and value
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="dataStatusExist"></param>
        /// <param name="deciPos"></param>
        /// <param name="dvalue"></param>
        /// <param name="status"></param>
        /// <param name="dispCh"></param>
        /// <returns></returns>
        private byte[] GetScanData(int dataType, bool dataStatusExist, int deciPos, double dvalue, ushort status, bool dispCh = false)
        {
            byte[] data;
            int dataSize = dataType & 0xff;
            // A value's width is the low byte of the data type, doubled for a pair channel and
            // plus 2 for the status word.
            int size = dispCh ? dataSize * 2 : dataSize; ;

            if (dataStatusExist)
            {
                size += 2;
            }

            data = new byte[size];

            int pos = 0;

            if (dataStatusExist)
            {
                /* ステータスを格納 */
                byte[] b = BitConverter.GetBytes(status);
                int len = 2;
                // The status word's 2 bytes come first, so values start at offset 2.
                Array.Copy(b, data, len);
                pos += len;
            }
            List<double> values = new List<double>() { dvalue };
            if (dispCh)
            {
                // A pair channel writes dvalue - 2 as min and dvalue + 2 as max, so value 5
                // becomes 3 and 7.
                values[0] = dvalue - 2;
                values.Add(dvalue + 2);
            }
            values.ForEach(d =>
            {
                /* データを格納 */
                if (dataType == DataTypeHelper.DT_BOOL8)
                {
                    // Bool8 truncates the unscaled value to a byte.
                    data[pos] = (byte)d;
                }
                else if (dataType == DataTypeHelper.DT_INT16)
                {
                    // Integer types are scaled by 10^deciPos and truncated by the cast, so 1.25
                    // with deciPos 2 becomes 125.
                    byte[] b = BitConverter.GetBytes((short)(d * Math.Pow(10, deciPos)));
                    Array.Copy(b, 0, data, pos, b.Length);

                }
                else if (dataType == DataTypeHelper.DT_WORD16)
                {
                    // Unsigned types store the absolute value, so -3.5 with deciPos 1 becomes 35.
                    byte[] b = BitConverter.GetBytes((ushort)(Math.Abs(d * Math.Pow(10, deciPos))));
                    Array.Copy(b, 0, data, pos, b.Length);
                }
                else if (dataType == DataTypeHelper.DT_INT32)
                {
                    byte[] b = BitConverter.GetBytes((int)(d * Math.Pow(10, deciPos)));
                    Array.Copy(b, 0, data, pos, b.Length);
                }
                else if (dataType == DataTypeHelper.DT_WORD32)
                {
                    byte[] b = BitConverter.GetBytes((uint)(Math.Abs(d * Math.Pow(10, deciPos))));
                    Array.Copy(b, 0, data, pos, b.Length);

                }
                else if (dataType == DataTypeHelper.DT_FLOAT)
                {
                    // Floating types store the value unscaled.
                    byte[] b = BitConverter.GetBytes((float)d);
                    Array.Copy(b, 0, data, pos, b.Length);
                }
                else if (dataType == DataTypeHelper.DT_DOUBLE)
                {
                    byte[] b = BitConverter.GetBytes(d);
                    Array.Copy(b, 0, data, pos, b.Length);
                }
                pos += dataSize;
            });
            return data;
        }


        /// <summary>
        /// Returns one channel's value at dataNo for the chosen wave. Any other wave type returns
        /// 0.
        /// </summary>
        private double CalcData(WaveType waveType, int tagIndex, double min, double max, long dataNo, int period)
        {
            double value = 0;
            if (waveType == WaveType.Sin)
            {
                // The value is the midpoint plus half the span times a sine, with dataNo read in
                // degrees and the channel index added in radians as a phase shift. With min 0, max
                // 10, channel 0 and dataNo 90, the result is 10.
                value = ((max - min) / 2) * (1 + Math.Sin(tagIndex + dataNo * Math.PI / 180)) + min;
            }
            else if (waveType == WaveType.Square)
            {
                value = ((max - min) / 2) * (1 + Math.Sin(tagIndex + dataNo * Math.PI / 180)) + min;
                // The sine is quantised into three levels: values above max - span/3 become that
                // level, values below min + span/3 become that level, and the rest become 0. With
                // min -10 and max 10 the levels are about 6.67, -6.67 and 0.
                double positiveOver = max - (max - min) / 3;
                double negativeOver = min + (max - min) / 3;
                if (value > positiveOver)
                {
                    value = positiveOver;
                }
                else if (value < negativeOver)
                {
                    value = negativeOver;
                }
                else
                {
                    value = 0;
                }
            }
            else if (waveType == WaveType.Slope)
            {
                if (period < 0)
                {
                    period = 3600;
                }
                // This is a sawtooth that climbs from min over period records, with each channel
                // shifted 3 records. With min 0, max 100, period 20, channel 1 and dataNo 7, the
                // step is 10 and the value is 50.
                value = (max - min) * ((tagIndex * 3 + dataNo) % period) / period + min;
            }
            else if (waveType == WaveType.Triangle)
            {
                if (period < 0)
                {
                    period = 240;
                }
                // The first half of the period rises from min toward max and the second half falls
                // back. With period 240, min 0 and max 10, step 60 gives 5.
                int mod = (int)((tagIndex * 3 + dataNo) % period);

                if (mod < period / 2)
                {
                   value = 2 * (max - min) * mod / period + min;
                }
                else
                {
                    value = 2 * (max - min) * (period - mod) / period + min;
                }
            }
            else if (waveType == WaveType.Ln)
            {
                long buffSize = 50000;
                // The value rises logarithmically from min toward max as the count wraps every
                // 50000, normalised by ln 50000.
                value = (max - min) * Math.Log((tagIndex * 3 + dataNo + 1) % buffSize, Math.E) / Math.Log(buffSize, Math.E) + min;
            }
            return value;
        }
    }
}
