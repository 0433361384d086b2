/*
 * Reads wave files through WVFDataFileReader and turns their header and tag information into
 * TagInfo records. ReadWaveDataFileInfo opens a file, builds one TagInfo per tag along with scale
 * and offset lists, and keeps the reader and path on the instance. ReadWaveScanData then uses that
 * stored reader to fetch a sample range for all tags at once, so it must follow a successful
 * ReadWaveDataFileInfo. ReadWaveDataFileInfoDirectly is a static probe that reads only timing and
 * the sample count, and keeps nothing. CalcOsciChSpan turns an oscilloscope channel's range and
 * linear coefficients into a min/max span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Osci;
using MelviRix.Data.WVFFile;
using MelviRix.Data;
using MelviRix.Data.Core;
using MelviRix.Message;

namespace MelviRix.Test.Panel
{
    public class WaveDataFile
    {
        /// <summary>
        /// Upper bound on the samples per tag that one ReadWaveScanData call fetches; larger
        /// requests are cut to this many.
        /// </summary>
        public const int waveBlockDataSize = 200000;
        /// <summary>
        /// Updated together with waveFileReader, so it names the file that the stored reader was
        /// opened on.
        /// </summary>
        public string CurrentFilePath { get; private set; } = "";
        /// <summary>
        /// Set only by a successful ReadWaveDataFileInfo; ReadWaveScanData returns
        /// CannotFindWaveFile while it is null.
        /// </summary>
        public WVFDataFileReader waveFileReader;

        public WaveDataFile()
        {
        }

        /// <summary>
        /// Fills a new DisplaySetting from the helper for the given data file path. On failure the
        /// out value is null and false is returned, so callers must check the result before using
        /// it.
        /// </summary>
        public static bool LoadWaveDisplaySetting(string dataFilePath, out DisplaySetting dispSetting)
        {
            bool success = false;
            DisplaySetting setting = new DisplaySetting(50, DataHelper.NUM_WavePerGroup);
            if (Monitor.DisplaySettingHelper.LoadDisplaySetting(setting, dataFilePath))
            {
                dispSetting = setting;
                success = true;
            }
            else
            {
                dispSetting = null;
            }
            return success;
        }

        /// <summary>
        /// Accepts only existing paths ending in .wvf, in any letter case, and reads the header
        /// with a local reader that is not stored. Returns true only when device info was read. On
        /// any failure the outputs keep their defaults: count 0, interval 1, and both times
        /// DateTime.MinValue.
        /// </summary>
        public static bool ReadWaveDataFileInfoDirectly(string filePath, out int dataNum, out double interval, out DateTime startTime, out DateTime endTime)
        {
            ErrorCode errCode = 0;
            dataNum = 0;
            interval = 1;
            startTime = DateTime.MinValue;
            endTime = DateTime.MinValue;

            if (System.IO.File.Exists(filePath) && filePath.ToLower().EndsWith(".wvf"))
            {
                var reader = new WVFDataFileReader(null);
                reader.SetPath(filePath);
                if (reader.ReadHeader())
                {
                    WVFDeviceInfo devInfo;
                    if (reader.GetDeviceInfo(out devInfo))
                    {
                        interval = devInfo.hResolution;
                        // The sample count comes from the first tag's block size, so the file
                        // needs at least one tag. The end time is derived from the trigger time,
                        // the interval and that count by DataProviderHelper.AddInterval.
                        dataNum = devInfo.tagInfos[0].blockSize;
                        startTime = devInfo.triggerTime;
                        endTime = Data.Provider.DataProviderHelper.AddInterval(startTime, interval, dataNum);
                    }
                    else
                    {
                        errCode = ErrorCode.CannotReadWaveFile;
                    }
                }
                else
                {
                    errCode = ErrorCode.CannotReadWaveFile;
                }
            }
            else
            {
                errCode = ErrorCode.CannotFindWaveFile;
            }

            return errCode == ErrorCode.AllRight;
        }

        /// <summary>
        /// Unlike the static probe, this does not check the extension. On success it returns one
        /// TagInfo per tag in file order, plus parallel lists holding each tag's vResolution and
        /// vOffset at the same index. It also stores the reader and path for ReadWaveScanData. On
        /// failure the lists stay null and the stored reader is left as it was.
        /// </summary>
        public ErrorCode ReadWaveDataFileInfo(string filePath, OsciDevice dev, out List<TagInfo> tags, out long originNo, out DateTime originTime, out double interval, out int dataNum, out List<double> scales, out List<double> offsets)
        {
            ErrorCode errCode = ErrorCode.AllRight;
            tags = null;
            originNo = -1;
            originTime = DateTime.MinValue;
            interval = 1;
            dataNum = 0;
            scales = null;
            offsets = null;

            if (System.IO.File.Exists(filePath))
            {
                var reader = new WVFDataFileReader(null);
                reader.SetPath(filePath);
                if (reader.ReadHeader())
                {
                    WVFDeviceInfo devInfo;
                    if (reader.GetDeviceInfo(out devInfo))
                    {
                        tags = new List<TagInfo>();
                        scales = new List<double>();
                        offsets = new List<double>();
                        for (int ti = 0; ti < devInfo.tagInfos.Count; ti++)
                        {
                            var tag = Convert(ti, devInfo.tagInfos[ti]);
                            tags.Add(tag);
                            // When a device is given, the fixed ±30000 span set by Convert is
                            // replaced by the span of the device channel at the same index. Tags
                            // beyond the device's channel count keep the fixed span.
                            if (dev != null && ti < dev.Channels.Count)
                            {
                                var min = 0.0;
                                var max = 0.0;
                                CalcOsciChSpan(dev.Channels[ti], out min, out max);
                                tag.channelInfo.min = min;
                                tag.channelInfo.max = max;
                            }
                            scales.Add(devInfo.tagInfos[ti].vResolution);
                            offsets.Add(devInfo.tagInfos[ti].vOffset);
                        }

                        // The first sample is numbered 0 and stamped with the file's trigger time.
                        originNo = 0;
                        originTime = devInfo.triggerTime;
                        interval = devInfo.hResolution;
                        dataNum = devInfo.tagInfos[0].blockSize;
                        waveFileReader = reader;
                        CurrentFilePath = filePath;
                    }
                    else
                    {
                        errCode = ErrorCode.CannotReadWaveFile;
                    }
                }
                else
                {
                    errCode = ErrorCode.CannotReadWaveFile;
                }
            }
            else
            {
                errCode = ErrorCode.CannotFindWaveFile;
            }

            return errCode;
        }

        /// <summary>
        /// Reads samples startNo..endNo, inclusive, for every tag and joins them into one buffer:
        /// tag 0's bytes first, then tag 1's, each block as long as tag 0's buffer. endNo is moved
        /// to the last sample read. If tag 0 returns no bytes, data stays null and endNo is
        /// unchanged, yet the result is still AllRight.
        /// </summary>
        public ErrorCode ReadWaveScanData(ref long startNo, ref long endNo, out byte[] data)
        {
            ErrorCode errCode = ErrorCode.AllRight;
            data = null;
            if (waveFileReader != null)
            {
                // The count is inclusive and clamped to waveBlockDataSize: startNo 0 and endNo
                // 299999 give 300000, which is cut to 200000.
                var rdsize = (int)(endNo - startNo + 1);
                if (rdsize > waveBlockDataSize)
                    rdsize = waveBlockDataSize;
                WVFDeviceInfo devInfo;
                bool retb = waveFileReader.GetDeviceInfo(out devInfo);
                if (retb && devInfo != null)
                {
                    int tagCount = devInfo.tagInfos.Count;
                    byte[][] datas = new byte[tagCount][];
                    byte[] oneData = null;
                    // Stops at the first tag whose read fails. rdsize is passed both as the
                    // requested count and by ref, and whatever value it holds afterwards is used
                    // for the following tags and for the new endNo.
                    for (int i = 0; i < tagCount && retb; i++)
                    {
                        retb = waveFileReader.ReadData(i, startNo, rdsize, ref rdsize, ref oneData);
                        datas[i] = oneData;
                    }
                    if (retb && datas[0].Length > 0)
                    {
                        var onelen = datas[0].Length;
                        data = new byte[onelen * tagCount];
                        for (int i = 0; i < tagCount; i++)
                        {
                            Array.Copy(datas[i], 0, data, i * onelen, onelen);
                        }
                        // After the clamp, a request for 0..299999 comes back with endNo 199999 if
                        // the reader returns all 200000 samples, so the caller can see how far the
                        // read got.
                        endNo = startNo + rdsize - 1;
                    }
                }
                if (retb == false)
                    errCode = ErrorCode.CannotReadWaveFile;
            }
            else
            {
                errCode = ErrorCode.CannotFindWaveFile;
            }

            return errCode;
        }

        /// <summary>
        /// Builds a TagInfo for an oscilloscope channel. The index is 0-based and the device
        /// channel number is 1-based. The label serves as both tag number and comment, and min,
        /// max, original and range bounds all take the channel's computed span.
        /// </summary>
        public static TagInfo Convert(int index, OsciChannel ch)
        {
            var min = 0.0;
            var max = 0.0;
            CalcOsciChSpan(ch, out min, out max);
            var tag = new TagInfo
            {
                index = (short)index,
                devIndex = (short)0,
                devChNo = index + 1,
                dataType = 1028,
                decimalPoint = 6,
                tagNo = ch.ChLabel,
                tagComment = ch.ChLabel,
                channelInfo = new ChannelInfo
                {
                    no = index + 1,
                    type = 260,
                    decimalPoint = 6,
                    min = min,
                    max = max,
                    origMin = min,
                    origMax = max,
                    rangeMin = min,
                    rangeMax = max,
                    tagNo = ch.ChLabel,
                    tagComment = ch.ChLabel,
                    unit = ch.Unit,
                    alarmTypes = new short[4],
                    alarmValues = new double[4]
                }
            };
            // All four alarm slots get type 0 and value 0.
            for (int ai = 0; ai < 4; ai++)
            {
                tag.channelInfo.alarmTypes[ai] = 0;
                tag.channelInfo.alarmValues[ai] = 0;
            }
            return tag;
        }

        /// <summary>
        /// Builds a TagInfo from a wave file tag, using its name, unit and decimal point. The span
        /// is fixed at -30000..30000 with zero original and range bounds; ReadWaveDataFileInfo
        /// overwrites min and max when a matching device channel exists.
        /// </summary>
        static TagInfo Convert(int wtagIndex, WVFTagInfo wtag)
        {
            var tag = new TagInfo
            {
                index = (short)wtagIndex,
                devIndex = (short)0,
                devChNo = wtagIndex + 1,
                dataType = 1028,
                decimalPoint = wtag.vDecimalPoint,
                tagNo = wtag.name,
                tagComment = wtag.name,
                channelInfo = new ChannelInfo
                {
                    no = wtagIndex + 1,
                    type = 260,
                    decimalPoint = wtag.vDecimalPoint,
                    min = -30000,
                    max = 30000,
                    origMin = 0,
                    origMax = 0,
                    rangeMin = 0,
                    rangeMax = 0,
                    tagNo = wtag.name,
                    tagComment = wtag.name,
                    unit = wtag.vUnit,
                    alarmTypes = new short[4],
                    alarmValues = new double[4]
                }
            };
            for (int ai = 0; ai < 4; ai++)
            {
                tag.channelInfo.alarmTypes[ai] = 0;
                tag.channelInfo.alarmValues[ai] = 0;
            }
            return tag;
        }

        /// <summary>
        /// Span before scaling is 0..100 by default, but both branches overwrite it. Ranges 200 and
        /// 500 are used as-is, and any other range is divided by 1000, so
        /// 1500 gives -1.5..1.5 and 100 gives -0.1..0.1.
        /// </summary>
        static void CalcOsciChSpan(OsciChannel ch, out double min, out double max)
        {
            min = 0;
            max = 100;
            if ((int)ch.Range == 200 || (int)ch.Range == 500)
            {
                var vv = (int)ch.Range;
                min = -vv;
                max = vv;
            }
            else
            {
                var vv = (int)ch.Range;
                min = -vv / 1000.0;
                max = vv / 1000.0;
            }
            // The raw span is then scaled linearly by the channel's A and B: range 200 with A = 2
            // and B = 1 gives -399..401.
            min = min * ch.A + ch.B;
            max = max * ch.A + ch.B;
        }
    }
}
