/*
 * Holds a stop-condition definition and packs it to and from a compact binary form. The enum gives
 * several names per kind, each an alias of one of four base values, so a comparison against a base
 * name also matches its aliases. StoreData writes only the fields the type uses, and RestoreData
 * reads them back in the same order.
 */
using System;
using System.IO;

namespace MelviRix.Test.Condition
{
    public enum ConditionType
    {
        Manual = 0,
        TimeSpecified,
        TempUpWithTime,
        TempUpWithoutTime,
        // Names the test logic (042) uses.
        feedbackedValue = TempUpWithTime,
        TemperTimeRatio = TempUpWithTime,
        TemperTimeStable = TempUpWithoutTime,
        // No stop condition: the test is stopped by hand (036).
        None = Manual,
        // Names the panels (045) use.
        Infinite = Manual,
        Timer = TimeSpecified,
        RunTime = TimeSpecified,
        TemperatureIndexData = TempUpWithTime,
        TemperatureIndexTime = TempUpWithoutTime,
        Complex = TempUpWithTime,
        Simple = TempUpWithoutTime,
    }

    public class ConditionSetting
    {
        public long ID { get; set; }

        public ConditionType Type { get; set; }

        public string Parameter { get; set; }

        public string Name { get; set; }

        public string ReferCriterion { get; set; }

        public string Description { get; set; }

        public TimeSpan RunTime { get; set; }

        public int SampleDataNum { get; set; }

        /// <summary>
        /// Seconds between samples; GetSampleDataNumInterval divides it by the provider interval to
        /// get scan numbers.
        /// </summary>
        public int SampleDataInterval { get; set; }

        /// <summary>
        /// Percent of the recorded time that ConditionCheckTempUpWithoutTime uses as sample spacing
        /// when it exceeds SampleDataInterval.
        /// </summary>
        public int SampleTimePercent { get; set; }

        public bool WithoutTempUp { get; set; }

        public bool WithoutObviousChange { get; set; }

        public bool HasValueDiff { get; set; }

        public double ValueLimit { get; set; }

        public bool OnlyNotified { get; set; }

        public ConditionSetting()
        {
            this.ID = -1;
            this.Type = ConditionType.Manual;
            this.Name = "";
            this.ReferCriterion = "";
            this.Description = "";
            this.RunTime = new TimeSpan(0, 4, 0, 0);
            this.SampleDataNum = 3;
            this.SampleDataInterval = 900;
            this.SampleTimePercent = 20;
            this.WithoutTempUp = true;
            this.WithoutObviousChange = false;
            this.HasValueDiff = false;
            this.ValueLimit = 1;
            this.OnlyNotified = false;
        }

        /// <summary>
        /// Layout: int32 0, int64 ID, int32 Type. Unless the type is Manual, RunTime days, hours
        /// and minutes follow as int32 and OnlyNotified as one byte. For the two sampling types the
        /// sampling fields follow, with ValueLimit as a double. Seconds of RunTime are not kept, so
        /// 1:30:45 comes back as 1:30:00.
        /// </summary>
        public byte[] StoreData()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(stream);

            bw.Write((int)0);
            bw.Write(this.ID);
            bw.Write((int)this.Type);

            if (this.Type != ConditionType.Manual) {
                bw.Write(this.RunTime.Days);
                bw.Write(this.RunTime.Hours);
                bw.Write(this.RunTime.Minutes);
                bw.Write(this.OnlyNotified);
            }

            if ((this.Type == ConditionType.TempUpWithTime) ||
                (this.Type == ConditionType.TempUpWithoutTime)) {
                bw.Write(this.SampleDataNum);
                bw.Write(this.SampleDataInterval);
                bw.Write(this.SampleTimePercent);
                bw.Write(this.WithoutTempUp);
                bw.Write(this.WithoutObviousChange);
                bw.Write(this.HasValueDiff);
                bw.Write(this.ValueLimit);
            }

            bw.Close();
            stream.Close();

            // ToArray still works on a closed MemoryStream.
            return stream.ToArray();
        }

        /// <summary>
        /// Reads the StoreData layout. If the leading int32 is not 0, nothing else is read and all
        /// fields keep their values. Fields the stored type does not carry also keep their values,
        /// and an array that is too short makes the reader throw.
        /// </summary>
        public void RestoreData(byte[] data)
        {
            MemoryStream stream = new MemoryStream(data);
            BinaryReader reader = new BinaryReader(stream);

            if (reader.ReadInt32() == 0) {
                this.ID = reader.ReadInt64();
                this.Type = (ConditionType)reader.ReadInt32();

                if (this.Type != ConditionType.Manual) {
                    int d = reader.ReadInt32();
                    int h = reader.ReadInt32();
                    int m = reader.ReadInt32();
                    // Rebuilt from components, so a stored 26 hours (Days 1, Hours 2) comes back
                    // unchanged.
                    this.RunTime = new TimeSpan(d, h, m, 0);
                    this.OnlyNotified = reader.ReadBoolean();
                }

                if ((this.Type == ConditionType.TempUpWithTime) ||
                    (this.Type == ConditionType.TempUpWithoutTime)) {
                    this.SampleDataNum = reader.ReadInt32();
                    this.SampleDataInterval = reader.ReadInt32();
                    this.SampleTimePercent = reader.ReadInt32();
                    this.WithoutTempUp = reader.ReadBoolean();
                    this.WithoutObviousChange = reader.ReadBoolean();
                    this.HasValueDiff = reader.ReadBoolean();
                    this.ValueLimit = reader.ReadDouble();
                }
            }

            reader.Close();
            stream.Close();
        }
    }
}
