/*
 * Holds named groups of test channels and converts a collection of them to and from a versioned
 * binary form. GetBytes always writes version 1, while ToObject reads version 0 or 1 and returns
 * an empty collection for any other number. Version 0 lacks the scaling flag, A, B, PredictConfig
 * and Ext, so ToObject fills those with the class defaults. On reading, each channel gets a new
 * DeviceChannelSetting built from the stored channel info, plus a BenchTerminalSetting only when
 * both bench and terminal IDs are non-negative. Group and channel record IDs are not stored, so
 * objects read back keep -1.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;

using MelviRix.Data.Core;


namespace MelviRix.Test.Base
{
    public class TestGroupSetting
    {
        public Int64 ID { get; set; }
        public Int64 TestID { get; set; }
        public string Name { get; set; }
        public ObservableCollection<TestChannelSetting> Channels { get; set; }

        /// <summary>
        /// Channels starts as an empty collection, so ToObject can add to it directly.
        /// </summary>
        public TestGroupSetting()
        {
            this.ID = -1;
            this.TestID = -1;
            this.Name = "";
            this.Channels = new ObservableCollection<TestChannelSetting>();
        }

        /// <summary>
        /// Layout: Int32 version, Int32 group count, then for each group a length-prefixed string
        /// name, an Int32 channel count and the channels.
        /// </summary>
        public static byte[] GetBytes(ObservableCollection<TestGroupSetting> groups)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);

            // The literal is an int, so this writes a four-byte version 1; an empty collection
            // therefore yields 8 bytes, the version followed by a zero count.
            bw.Write(1);
            
            int groupCount = groups.Count;
            bw.Write(groupCount);
            for (int groupIndex = 0; groupIndex < groupCount; groupIndex++)
            {
                TestGroupSetting group = groups[groupIndex];

                bw.Write(group.Name);
                bw.Write(group.Channels.Count);

                for (int chIndex = 0; chIndex < group.Channels.Count; chIndex++)
                {
                    TestChannelSetting tc = group.Channels[chIndex];

                    // For each channel, in order: the four Int64 IDs, terminal number and name,
                    // channel name, scaling flag, A, B, PredictConfig, Ext, then the channel info
                    // fields and four alarm pairs; ToObject reads exactly this order.
                    bw.Write(tc.DevID);
                    bw.Write(tc.DevChID);
                    bw.Write(tc.BenchID);
                    bw.Write(tc.TerminalID);
                    // Without a terminal, two empty strings keep the record layout fixed so the
                    // reader can still consume both fields.
                    if (tc.Terminal != null)
                    {
                        bw.Write(tc.Terminal.TerminalNo);
                        bw.Write(tc.Terminal.TerminalName);
                    }
                    else
                    {
                        bw.Write("");
                        bw.Write("");
                    }
                    bw.Write(tc.Name);
                    bw.Write(tc.Scaling);
                    bw.Write(tc.A);
                    bw.Write(tc.B);
                    bw.Write(tc.PredictConfig);
                    bw.Write(tc.Ext);
                    // Prefers the channel link; when it is null the terminal's channel is used, so
                    // a channel with neither link set throws here.
                    ChannelInfo chInfo = null;
                    if (tc.Channel != null)
                    {
                        chInfo = tc.Channel.Channel;
                    }
                    else
                    {
                        chInfo = tc.Terminal.Channel.Channel;
                    }
                    bw.Write(chInfo.type);
                    bw.Write(chInfo.no);
                    bw.Write(chInfo.unit);
                    bw.Write(chInfo.tagNo);
                    bw.Write(chInfo.tagComment);
                    bw.Write(chInfo.decimalPoint);
                    bw.Write(chInfo.origMin);
                    bw.Write(chInfo.origMax);
                    bw.Write(chInfo.min);
                    bw.Write(chInfo.max);
                    bw.Write(chInfo.rangeMin);
                    bw.Write(chInfo.rangeMax);
                    // Exactly four alarm pairs are written, so both arrays need at least four
                    // entries.
                    for (int i = 0; i < 4; i++)
                    {
                        bw.Write(chInfo.alarmTypes[i]);
                        bw.Write(chInfo.alarmValues[i]);
                    }
                }                
            }

            // Closing the writer also closes the memory stream.
            bw.Close();
            ms.Close();

            // ToArray still works on a closed MemoryStream and returns everything written.
            return ms.ToArray();
        }

        public static ObservableCollection<TestGroupSetting> ToObject(byte[] data)
        {
            ObservableCollection<TestGroupSetting> gList = new ObservableCollection<TestGroupSetting>();

            // Truncated or misaligned data makes the reader throw, since each Read expects the
            // exact byte count of its field.
            MemoryStream ms = new MemoryStream(data);
            BinaryReader br = new BinaryReader(ms);

            int ver = br.ReadInt32();
            if (ver == 0)
            {
                int groupCount = br.ReadInt32();
                for (int groupIndex = 0; groupIndex < groupCount; groupIndex++)
                {
                    TestGroupSetting tg = new TestGroupSetting();

                    tg.Name = br.ReadString();

                    int chCount = br.ReadInt32();
                    for (int chIndex = 0; chIndex < chCount; chIndex++)
                    {
                        TestChannelSetting tc = new TestChannelSetting();

                        tc.DevID = br.ReadInt64();
                        tc.DevChID = br.ReadInt64();
                        tc.BenchID = br.ReadInt64();
                        tc.TerminalID = br.ReadInt64();
                        // Terminal strings are always read to keep the stream aligned, but they
                        // are kept only if a terminal is built below.
                        string terminalNo = br.ReadString();
                        string terminalName = br.ReadString();
                        tc.Name = br.ReadString();
                        // Version 0 carries no scaling flag, A, B, PredictConfig or Ext in the
                        // stream, so these get the defaults.
                        tc.Scaling = false;
                        tc.A = 1;
                        tc.B = 0;
                        tc.PredictConfig = "";
                        tc.Ext = "";
                        ChannelInfo channel = new ChannelInfo();
                        // The reader expects Int32 type, number and decimal point, strings for the
                        // unit and tag fields, Doubles for the six limits, and Int16/Double alarm
                        // pairs; GetBytes must write ChannelInfo fields of those same types.
                        channel.type = br.ReadInt32();
                        channel.no = br.ReadInt32();
                        channel.unit = br.ReadString();
                        channel.tagNo = br.ReadString();
                        channel.tagComment = br.ReadString();
                        channel.decimalPoint = br.ReadInt32();
                        channel.origMin = br.ReadDouble();
                        channel.origMax = br.ReadDouble();
                        channel.min = br.ReadDouble();
                        channel.max = br.ReadDouble();
                        channel.rangeMin = br.ReadDouble();
                        channel.rangeMax = br.ReadDouble();
                        // Writes into arrays that the new ChannelInfo must already hold, each at
                        // least four long.
                        for (int i = 0; i < 4; i++)
                        {
                            channel.alarmTypes[i] = br.ReadInt16();
                            channel.alarmValues[i] = br.ReadDouble();
                        }

                        DeviceChannelSetting chSetting = new DeviceChannelSetting();
                        // The channel setting takes its IDs from the record, and RefNum starts at
                        // 0.
                        chSetting.ID = tc.DevChID;
                        chSetting.DevID = tc.DevID;
                        chSetting.RefNum = 0;
                        chSetting.Channel = channel;

                        // Example: BenchID 3 and TerminalID 7 give a terminal with ID 7, bench 3
                        // and ChID equal to DevChID, with tc.Channel and tc.Terminal.Channel
                        // pointing to the same chSetting; BenchID -1 gives no terminal and drops
                        // the two strings.
                        if (tc.BenchID >= 0 && tc.TerminalID >= 0)
                        {
                            tc.Terminal = new BenchTerminalSetting();
                            tc.Terminal.ID = tc.TerminalID;
                            tc.Terminal.BenchID = tc.BenchID;
                            tc.Terminal.ChID = tc.DevChID;
                            tc.Terminal.TerminalNo = terminalNo;
                            tc.Terminal.TerminalName = terminalName;
                            tc.Terminal.Channel = chSetting;
                            tc.Channel = chSetting;
                        }
                        else
                        {
                            tc.Terminal = null;
                            tc.Channel = chSetting;
                        }

                        tg.Channels.Add(tc);
                    }

                    gList.Add(tg);
                }
            }
            else if (ver == 1)
            {
                // Version 1 matches GetBytes and reads every field it writes.
                int groupCount = br.ReadInt32();
                for (int groupIndex = 0; groupIndex < groupCount; groupIndex++)
                {
                    TestGroupSetting tg = new TestGroupSetting();

                    tg.Name = br.ReadString();

                    int chCount = br.ReadInt32();
                    for (int chIndex = 0; chIndex < chCount; chIndex++)
                    {
                        TestChannelSetting tc = new TestChannelSetting();

                        tc.DevID = br.ReadInt64();
                        tc.DevChID = br.ReadInt64();
                        tc.BenchID = br.ReadInt64();
                        tc.TerminalID = br.ReadInt64();
                        string terminalNo = br.ReadString();
                        string terminalName = br.ReadString();
                        tc.Name = br.ReadString();
                        tc.Scaling = br.ReadBoolean();
                        tc.A = br.ReadDouble();
                        tc.B = br.ReadDouble();
                        tc.PredictConfig = br.ReadString();
                        tc.Ext = br.ReadString();
                        ChannelInfo channel = new ChannelInfo();
                        channel.type = br.ReadInt32();
                        channel.no = br.ReadInt32();
                        channel.unit = br.ReadString();
                        channel.tagNo = br.ReadString();
                        channel.tagComment = br.ReadString();
                        channel.decimalPoint = br.ReadInt32();
                        channel.origMin = br.ReadDouble();
                        channel.origMax = br.ReadDouble();
                        channel.min = br.ReadDouble();
                        channel.max = br.ReadDouble();
                        channel.rangeMin = br.ReadDouble();
                        channel.rangeMax = br.ReadDouble();
                        for (int i = 0; i < 4; i++)
                        {
                            channel.alarmTypes[i] = br.ReadInt16();
                            channel.alarmValues[i] = br.ReadDouble();
                        }

                        DeviceChannelSetting chSetting = new DeviceChannelSetting();
                        chSetting.ID = tc.DevChID;
                        chSetting.DevID = tc.DevID;
                        chSetting.RefNum = 0;
                        chSetting.Channel = channel;

                        if (tc.BenchID >= 0 && tc.TerminalID >= 0)
                        {
                            tc.Terminal = new BenchTerminalSetting();
                            tc.Terminal.ID = tc.TerminalID;
                            tc.Terminal.BenchID = tc.BenchID;
                            tc.Terminal.ChID = tc.DevChID;
                            tc.Terminal.TerminalNo = terminalNo;
                            tc.Terminal.TerminalName = terminalName;
                            tc.Terminal.Channel = chSetting;
                            tc.Channel = chSetting;
                        }
                        else
                        {
                            tc.Terminal = null;
                            tc.Channel = chSetting;
                        }

                        tg.Channels.Add(tc);
                    }

                    gList.Add(tg);
                }
            }

            br.Close();
            ms.Close();

            return gList;
        }
    }
}
