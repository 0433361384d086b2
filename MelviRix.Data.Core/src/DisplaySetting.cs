/*
 * Holds the whole display configuration: view flags, a fixed array of group settings (each holding
 * wave settings) and a sorted set of data marks with a counter for the next mark number. Save and
 * Load wrap GetBytes and Parse. These use a versioned binary layout: a version int, header fields,
 * length-prefixed group blobs from GroupSetting, then the mark count, the next mark number and the
 * marks. Parse restores groups into the existing array by index, so the array must be allocated at
 * least as large as the stored group count. Static Clone overloads build deep copies, and mark
 * deletion skips locked marks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace MelviRix.Data.Core
{
    public class DisplaySetting
    {
        /// <summary>
        /// 0 means absolute timestamps; any other value means time relative to sample 0, as handled
        /// by DataUtility.GetDateTimeStr.
        /// </summary>
        public int timeMode;
        public bool dimensionAutoConvert;
        public LabelMode labelMode = LabelMode.TagIndex;
        public bool autoX;
        public bool autoY;
        public bool isLink;
        public bool showAlarm = true;
        public GroupSetting[] groups;
        /// <summary>
        /// Keyed by MarkNo. Because the dictionary is sorted, the last key is the highest, which
        /// CalcNextMarkNo relies on.
        /// </summary>
        public SortedDictionary<int, DataMark> dataMarks = new SortedDictionary<int, DataMark>();
        /// <summary>
        /// The number AddMark gives to the next new mark. It is restored from the stream or derived
        /// from the highest key.
        /// </summary>
        public int nextMarkNo;

        /// <summary>
        /// The groups are allocated before Initialize runs, because Initialize calls Setup on every
        /// array element.
        /// </summary>
        public DisplaySetting(int groupNum = 50, int waveNumPerGroup = 50)
        {
            groups = new GroupSetting[groupNum];
            for (int i = 0; i < groupNum; i++)
            {
                groups[i] = new GroupSetting(waveNumPerGroup);
            }

            Initialize();
        }

        public void Initialize()
        {
            timeMode = 0;
            showAlarm = true;
            dimensionAutoConvert = false;

            // Marks every group as unused.
            Initialize(0);

            dataMarks.Clear();
            nextMarkNo = 0;
        }

        /// <summary>
        /// usedGroupNum must not exceed groups.Length. Groups below it are set up as used and the
        /// rest as unused, each with its own index.
        /// </summary>
        public void Initialize(int usedGroupNum)
        {
            labelMode = LabelMode.TagIndex;

            for (int i = 0; i < usedGroupNum; i++)
            {
                groups[i].Setup(i, true);
            }
            for (int i = usedGroupNum; i < groups.Length; i++)
            {
                groups[i].Setup(i, false);
            }
        }

        public bool Save(string path)
        {
            bool result = false;
            try
            {
                // A null result means serialization failed, and the method returns false without
                // touching the file.
                byte[] data = this.GetBytes();
                if (data != null)
                {
                    System.IO.File.WriteAllBytes(path, data);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, "Display setting save failed.");
                MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
            }

            return result;
        }

        public bool Load(string path)
        {
            bool result = false;
            // Marks are cleared before reading, so a failed load leaves no marks, while groups and
            // flags may already have been partly overwritten by Parse.
            dataMarks.Clear();
            try
            {
                byte[] data = System.IO.File.ReadAllBytes(path);
                if (data != null)
                {
                    result = Parse(data);
                }
            }
            catch (Exception ex)
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, "Display setting load failed.");
                MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
            }

            return result;
        }

        public int AddMark(DataMark mark)
        {
            // An existing MarkNo replaces the stored mark and keeps its number. Any other mark
            // gets its MarkNo overwritten with the counter. For example, with nextMarkNo 3, a mark
            // carrying 99 is stored as 3 and the counter becomes 4.
            if (dataMarks.ContainsKey(mark.MarkNo))
            {
                dataMarks[mark.MarkNo] = mark;
            }
            else
            {
                mark.MarkNo = nextMarkNo++;
                dataMarks.Add(mark.MarkNo, mark);
            }

            return mark.MarkNo;
        }

        public void SetMark(DataMark mark)
        {
            // Stores the mark under its own MarkNo without consulting or advancing nextMarkNo. An
            // entry already present under that number is left as it is.
            if (!dataMarks.ContainsKey(mark.MarkNo))
            {
                dataMarks.Add(mark.MarkNo, mark);
            }
        }

        public void DeleteMark(long groupMask, long startDataNo, long endDataNo)
        {
            List<DataMark> deleteList = new List<DataMark>();

            // Matches marks whose group mask shares any bit with groupMask and whose data number
            // is in the inclusive range. They are collected first because removing entries while
            // enumerating Keys would throw.
            foreach (int key in dataMarks.Keys)
            {
                DataMark mark = dataMarks[key];
                if (((mark.groupMask & groupMask) > 0) &&
                    mark.dataNo >= startDataNo && mark.dataNo <= endDataNo)
                {
                    deleteList.Add(mark);
                }
            }
            foreach (DataMark m in deleteList)
            {
                DeleteMark(m);
            }
        }

        public void DeleteMark(int monitorGroupNo, long groupMask, long startDataNo, long endDataNo)
        {
            List<DataMark> deleteList = new List<DataMark>();

            foreach (int key in dataMarks.Keys)
            {
                DataMark mark = dataMarks[key];
                // Same as the overload above, but also requires the mark's monitor group to match.
                if ((mark.monitorGroupNo == monitorGroupNo) &&
                    ((mark.groupMask & groupMask) > 0) &&
                    mark.dataNo >= startDataNo && mark.dataNo <= endDataNo)
                {
                    deleteList.Add(mark);
                }
            }
            foreach (DataMark m in deleteList)
            {
                DeleteMark(m);
            }
        }

        public void DeleteMark(List<IDataProvider> providers, long groupMask, DateTime startDataTime, DateTime endDataTime)
        {
            List<DataMark> deleteList = new List<DataMark>();

            foreach (int key in dataMarks.Keys)
            {
                DataMark mark = dataMarks[key];
                // Each mark's data number is turned into a time through the provider of its own
                // monitor group. Marks with no provider, or whose time lookup fails, are kept.
                IDataProvider provider = DataHelper.GetProvider(providers, mark.monitorGroupNo);
                DateTime dt;
                if (provider != null && provider.GetTime(mark.dataNo, out dt))
                {
                    if (((mark.groupMask & groupMask) > 0) &&
                        dt >= startDataTime && dt <= endDataTime)
                    {
                        deleteList.Add(mark);
                    }
                }
            }
            foreach (DataMark m in deleteList)
            {
                DeleteMark(m);
            }
        }

        public void DeleteMark(DataMark mark)
        {
            // Removes by MarkNo only. A mark whose label counts as locked stays in place without
            // any signal to the caller.
            if (dataMarks.ContainsKey(mark.MarkNo))
            {
                if (!DataMarkHelper.IsMarkLocked(mark.label))
                {
                    dataMarks.Remove(mark.MarkNo);
                }
            }
        }

        public void ResetMarks()
        {
            // Also restarts numbering, so the next added mark gets number 0.
            dataMarks.Clear();
            nextMarkNo = 0;
        }

        public int GetMarkNum()
        {
            return dataMarks.Count;
        }

        public DataMark GetMark(int markNo)
        {
            DataMark mark;
            if (dataMarks.ContainsKey(markNo))
            {
                mark = dataMarks[markNo];
            }
            else
            {
                // A missing mark returns a new mark with MarkNo and dataNo set to -1, instead of
                // null.
                mark = new DataMark { MarkNo = -1, dataNo = -1 };
            }

            return mark;
        }

        /// <summary>
        /// Returns true when no group has use set.
        /// </summary>
        public static bool IsDisplaySettingEmpty(DisplaySetting setting)
        {
            GroupSetting gs = null;
            for (int groupIndex = 0; groupIndex < setting.groups.Length; groupIndex++)
            {
                if (setting.groups[groupIndex].use)
                {
                    gs = setting.groups[groupIndex] as GroupSetting;
                    break;
                }
            }

            return (gs == null);
        }


        // groupの使用数を計算
        public static int GetVisibleGroupNum(DisplaySetting setting)
        {
            int num = 0;
            for (int i = 0; i < setting.groups.Length; i++)
            {
                if (setting.groups[i].use)
                {
                    num++;
                }
            }

            return num;
        }


        public static DisplaySetting Clone(DisplaySetting setting, Boolean includeMark = true)
        {
            // The sizes come from the source, with the per-group wave count taken from group 0, so
            // the source must have at least one group. The groups created by the constructor are
            // then replaced by copies.
            var groupNum = setting.groups.Length;
            var waveNumPerGroup = setting.groups[0].waves.Length;
            DisplaySetting dst = new DisplaySetting(groupNum, waveNumPerGroup);

            dst.dimensionAutoConvert = setting.dimensionAutoConvert;
            dst.labelMode = setting.labelMode;
            dst.showAlarm = setting.showAlarm;
            dst.timeMode = setting.timeMode;

            dst.groups = new GroupSetting[groupNum];
            for (int i = 0; i < groupNum; i++)
            {
                dst.groups[i] = Clone(setting.groups[i]);
            }

            // Without marks, the copy keeps the empty mark set and counter 0 from its constructor.
            if (includeMark)
            {
                CloneDataMarks(setting, dst);
            }

            return dst;
        }

        private static GroupSetting Clone(GroupSetting group)
        {
            var waveNum = group.waves.Length;
            GroupSetting dst = new GroupSetting(waveNum);

            dst.cursorA = group.cursorA;
            dst.cursorB = group.cursorB;
            dst.dataPerLine = group.dataPerLine;
            // Strings are immutable, so sharing the name reference is equivalent to copying it.
            dst.groupName = group.groupName;
            dst.limitMode = group.limitMode;
            dst.lineWidth = group.lineWidth;
            dst.showCursorValue = group.showCursorValue;
            dst.use = group.use;
            dst.viewStartDataNo = group.viewStartDataNo;
            dst.zoneMode = group.zoneMode;

            dst.waves = new WaveSetting[waveNum];
            for (int i = 0; i < waveNum; i++)
            {
                dst.waves[i] = Clone(group.waves[i]);
            }

            return dst;
        }

        private static WaveSetting Clone(WaveSetting wave)
        {
            WaveSetting dst = new WaveSetting
            {
                index = wave.index,
                logicalChNo = wave.logicalChNo,
                use = wave.use,
                scaleMin = wave.scaleMin,
                scaleMax = wave.scaleMax,
                zoneMin = wave.zoneMin,
                zoneMax = wave.zoneMax,
                format = wave.format,
                meterType = wave.meterType,
                monitorGroupNo = wave.monitorGroupNo,
                tagID = wave.tagID,
                color = Clone(wave.color),
                yAxis = Clone(wave.yAxis),
            };
            return dst;
        }

        private static YAxisSetting Clone(YAxisSetting axis)
        {
            YAxisSetting dst = new YAxisSetting
            {
                no = axis.no,
                mode = axis.mode,
                type = axis.type,
                titleMode = axis.titleMode,
                title = axis.title,
                frontChNo = axis.frontChNo,
                gridUse = axis.gridUse,
                gridValue = axis.gridValue,
            };
            // The arrays are sized from tripValue. tripUse and tripColor must be at least as long.
            int tripNum = axis.tripValue.Length;
            dst.tripUse = new bool[tripNum];
            dst.tripValue = new double[tripNum];
            dst.tripColor = new ColorValue[tripNum];
            for (int i = 0; i < tripNum; i++)
            {
                dst.tripUse[i] = axis.tripUse[i];
                dst.tripValue[i] = axis.tripValue[i];
                dst.tripColor[i] = Clone(axis.tripColor[i]);
            }

            return dst;
        }

        private static ColorValue Clone(ColorValue color)
        {
            ColorValue dst = new ColorValue
            {
                A = color.A,
                R = color.R,
                G = color.G,
                B = color.B,
            };
            return dst;
        }

        /// <summary>
        /// Writes the version 3 layout, which Parse reads back in the same field order.
        /// </summary>
        public byte[] GetBytes(Boolean includeMark = true)
        {
            byte[] data = null;
            try
            {
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                {
                    using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream))
                    {
                        try
                        {
                            // Version 3
                            writer.Write((int)3);

                            writer.Write((byte)this.labelMode);
                            writer.Write((byte)this.timeMode);
                            writer.Write((bool)this.showAlarm);
                            writer.Write((bool)this.dimensionAutoConvert);
                            writer.Write((bool)this.autoX);
                            writer.Write((bool)this.autoY);
                            writer.Write((bool)this.isLink);
                            // Each group blob is length-prefixed, so a reader can take exactly
                            // that many bytes even if the group's own layout changes.
                            writer.Write((int)this.groups.Length);
                            for (int i = 0; i < this.groups.Length; i++)
                            {
                                byte[] value = this.groups[i].StoreData();
                                writer.Write((int)value.Length);
                                writer.Write(value);
                            }

                            // With includeMark false the stored mark count is 0.
                            int markNum = (includeMark ? this.dataMarks.Count : 0);
                            writer.Write((int)markNum);
                            writer.Write((int)this.nextMarkNo);

                            foreach (int key in this.dataMarks.Keys)
                            {
                                StoreMark(writer, this.dataMarks[key]);
                            }
                        }
                        catch (Exception ex)
                        {
                            MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
                            return null;
                        }

                        writer.Close();
                    }
                    stream.Close();

                    // GetBuffer returns the stream's whole internal buffer, which can be longer
                    // than the bytes written. Parse reads only the fields it expects, so trailing
                    // zero bytes are not read.
                    data = stream.GetBuffer();
                }
            }
            catch (Exception ex)
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
            }

            return data;
        }

        public bool Parse(byte[] data, Boolean includeMark = true)
        {
            bool result = false;

            if (includeMark)
            {
                this.dataMarks.Clear();
            }

            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(data))
            {
                using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream))
                {
                    try
                    {
                        // Each known version has its own branch. An unknown version reads nothing
                        // more and returns false. An exception inside any branch is logged and
                        // returns false without rolling back fields already assigned.
                        int version = reader.ReadInt32();
                        if (version == 0)
                        {
                            result = true;
                            this.labelMode = (LabelMode)reader.ReadByte();
                            this.timeMode = reader.ReadByte();
                            this.showAlarm = reader.ReadBoolean();
                            this.dimensionAutoConvert = reader.ReadBoolean();

                            // A stored group count above groups.Length throws on the array index,
                            // which makes the whole parse fail.
                            int groupNum = reader.ReadInt32();
                            for (int i = 0; i < groupNum; i++)
                            {
                                int numOfBytes = reader.ReadInt32();
                                byte[] groupData = reader.ReadBytes(numOfBytes);

                                this.groups[i].RestoreData(groupData);
                            }

                            if (includeMark)
                            {
                                int markNum = reader.ReadInt32();
                                for (int i = 0; i < markNum; i++)
                                {
                                    DataMark mark = new DataMark();
                                    RestoreMark(reader, ref mark);
                                    this.dataMarks.Add(mark.MarkNo, mark);
                                }
                            }
                            // Versions 0 and 1 store no counter, so it is derived from the highest
                            // restored mark number.
                            this.nextMarkNo = CalcNextMarkNo();
                            result = true;
                        }
                        else if (version == 1)
                        {
                            result = true;
                            this.labelMode = (LabelMode)reader.ReadByte();
                            this.timeMode = reader.ReadByte();
                            this.showAlarm = reader.ReadBoolean();
                            this.dimensionAutoConvert = reader.ReadBoolean();
                            this.autoX = reader.ReadBoolean();
                            this.autoY = reader.ReadBoolean();
                            this.isLink = reader.ReadBoolean();

                            int groupNum = reader.ReadInt32();
                            for (int i = 0; i < groupNum; i++)
                            {
                                int numOfBytes = reader.ReadInt32();
                                byte[] groupData = reader.ReadBytes(numOfBytes);

                                this.groups[i].RestoreData(groupData);
                            }

                            if (includeMark)
                            {
                                int markNum = reader.ReadInt32();
                                for (int i = 0; i < markNum; i++)
                                {
                                    DataMark mark = new DataMark();
                                    RestoreMark(reader, ref mark);
                                    this.dataMarks.Add(mark.MarkNo, mark);
                                }
                            }
                            this.nextMarkNo = CalcNextMarkNo();
                            result = true;
                        }
                        else if (version == 2)
                        {
                            result = true;
                            this.labelMode = (LabelMode)reader.ReadByte();
                            this.timeMode = reader.ReadByte();
                            this.showAlarm = reader.ReadBoolean();
                            this.dimensionAutoConvert = reader.ReadBoolean();
                            this.autoX = reader.ReadBoolean();
                            this.autoY = reader.ReadBoolean();
                            this.isLink = reader.ReadBoolean();

                            int groupNum = reader.ReadInt32();
                            for (int i = 0; i < groupNum; i++)
                            {
                                int numOfBytes = reader.ReadInt32();
                                byte[] groupData = reader.ReadBytes(numOfBytes);

                                this.groups[i].RestoreData(groupData);
                            }

                            if (includeMark)
                            {
                                int markNum = reader.ReadInt32();
                                // From version 2 on, the counter is stored and read back directly.
                                this.nextMarkNo = reader.ReadInt32();
                                for (int i = 0; i < markNum; i++)
                                {
                                    DataMark mark = new DataMark();
                                    RestoreMark(reader, ref mark);
                                    // A duplicate MarkNo in the stream makes Dictionary.Add throw,
                                    // so the parse fails.
                                    this.dataMarks.Add(mark.MarkNo, mark);
                                }
                            }
                            result = true;
                        }
                        else if (version == 3)
                        {
                            // Version 3 : Based on Version 2
                            //          + Include monitorGroupNo in Data Mark.
                            result = true;
                            this.labelMode = (LabelMode)reader.ReadByte();
                            this.timeMode = reader.ReadByte();
                            this.showAlarm = reader.ReadBoolean();
                            this.dimensionAutoConvert = reader.ReadBoolean();
                            this.autoX = reader.ReadBoolean();
                            this.autoY = reader.ReadBoolean();
                            this.isLink = reader.ReadBoolean();

                            int groupNum = reader.ReadInt32();
                            for (int i = 0; i < groupNum; i++)
                            {
                                int numOfBytes = reader.ReadInt32();
                                byte[] groupData = reader.ReadBytes(numOfBytes);
                                // In version 3 a bad group blob is skipped instead of failing the
                                // parse. The reader stays aligned because the blob's bytes were
                                // already consumed through its length prefix.
                                try
                                {
                                    this.groups[i].RestoreData(groupData);
                                }
                                catch
                                {
                                }
                            }

                            if (includeMark)
                            {
                                int markNum = reader.ReadInt32();
                                this.nextMarkNo = reader.ReadInt32();
                                for (int i = 0; i < markNum; i++)
                                {
                                    DataMark mark = new DataMark();
                                    // Version 3 marks carry their monitor group number, so they
                                    // need the longer reader.
                                    RestoreMarkR3(reader, ref mark);
                                    this.dataMarks.Add(mark.MarkNo, mark);
                                }
                            }
                            result = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        MelviRix.Log.LogWriter.Instance.WriteToLog(ex);
                        result = false;
                    }
                    reader.Close();
                }
                stream.Close();
            }

            return result;
        }

        public static void CloneDataMarks(DisplaySetting src, DisplaySetting dst)
        {
            // Reset clears the counter to 0, so the source counter is copied only after all marks
            // are added.
            dst.ResetMarks();
            foreach (int key in src.dataMarks.Keys)
            {
                dst.SetMark(src.dataMarks[key]);
            }
            dst.nextMarkNo = src.nextMarkNo;
        }

        private void StoreMark(System.IO.BinaryWriter writer, DataMark mark)
        {
            // Times use DateTime.ToBinary so the DateTimeKind survives the round trip. The label
            // is written length-prefixed by BinaryWriter.
            writer.Write((long)mark.time.ToBinary());
            writer.Write((long)mark.dataTime.ToBinary());
            writer.Write((long)mark.dataNo);
            writer.Write((long)mark.groupMask);
            writer.Write((string)mark.label);
            writer.Write((int)mark.MarkNo);
            writer.Write((int)mark.monitorGroupNo);
        }

        private void RestoreMark(System.IO.BinaryReader reader, ref DataMark mark)
        {
            mark.time = DateTime.FromBinary(reader.ReadInt64());
            mark.dataTime = DateTime.FromBinary(reader.ReadInt64());
            mark.dataNo = reader.ReadInt64();
            mark.groupMask = reader.ReadInt64();
            mark.label = reader.ReadString();
            mark.MarkNo = reader.ReadInt32();
            // Pre-version-3 marks carry no monitor group, so they are assigned group 1.
            mark.monitorGroupNo = 1;
        }

        private void RestoreMarkR3(System.IO.BinaryReader reader, ref DataMark mark)
        {
            mark.time = DateTime.FromBinary(reader.ReadInt64());
            mark.dataTime = DateTime.FromBinary(reader.ReadInt64());
            mark.dataNo = reader.ReadInt64();
            mark.groupMask = reader.ReadInt64();
            mark.label = reader.ReadString();
            mark.MarkNo = reader.ReadInt32();
            mark.monitorGroupNo = reader.ReadInt32();
            // Stored group numbers below 1 are raised to 1, for example 0 or -3 become 1.
            if (mark.monitorGroupNo < 1)
            {
                mark.monitorGroupNo = 1;
            }
        }

        private int CalcNextMarkNo()
        {
            // Returns the highest key plus one, for example keys {0, 4, 7} give 8. An empty set
            // gives 0. ElementAt walks the sorted entries to reach the last one.
            int no = 0;
            if (dataMarks.Count > 0)
            {
                no = dataMarks.ElementAt(dataMarks.Count - 1).Key + 1;
            }

            return no;
        }
    }
}
