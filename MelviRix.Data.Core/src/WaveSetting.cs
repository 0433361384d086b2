/*
 * Holds the display settings of one wave: channel or tag identity, scale and zone limits, number
 * format, meter type, colour and Y axis. StoreData writes a self-contained version 1 blob in which
 * everything after the identity fields is present only when the wave is valid. RestoreData
 * therefore evaluates validity on the values it has just read to know whether more data follows.
 * The colour and axis write and read inline within the same stream.
 */
using System;

namespace MelviRix.Data.Core
{
    public class WaveSetting
    {
        public short index;
        public long logicalChNo;
        public bool use;
        public double scaleMin;
        public double scaleMax;
        public double zoneMin;
        public double zoneMax;
        public DigitFormat format;
        public MeterType meterType;
        public ColorValue color;
        public YAxisSetting yAxis;
        public int monitorGroupNo;
        public string tagID;

        public WaveSetting()
        {
            this.index = 0;
            this.logicalChNo = -1;
            this.use = false;
            this.scaleMin = 0.0;
            this.scaleMax = 100.0;
            this.zoneMin = 0.0;
            this.zoneMax = 100.0;
            this.format = DigitFormat.Float;
            this.meterType = MeterType.Analog;
            this.color = new ColorValue();
            this.yAxis = new YAxisSetting();
            this.monitorGroupNo = 1;
            this.tagID = string.Empty;
        }

        /// <summary>
        /// Resets to the constructor's defaults and replaces the colour and axis with new
        /// instances.
        /// </summary>
        public void Initialize()
        {
            this.index = 0;
            this.logicalChNo = -1;
            this.use = false;
            this.scaleMin = 0.0;
            this.scaleMax = 100.0;
            this.zoneMin = 0.0;
            this.zoneMax = 100.0;
            this.format = DigitFormat.Float;
            this.meterType = MeterType.Analog;
            this.color = new ColorValue();
            this.yAxis = new YAxisSetting();
            this.monitorGroupNo = 1;
            this.tagID = string.Empty;
        }

        public byte[] StoreData()
        {
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
            System.IO.BinaryWriter writer = new System.IO.BinaryWriter(memoryStream);

            // Version 1
            writer.Write((int)1);

            writer.Write(this.index);
            writer.Write(this.logicalChNo);
            // BinaryWriter rejects a null string, so tagID must be non-null here.
            writer.Write(this.tagID);

            // An invalid wave ends its blob after the tag, and a reader then leaves the remaining
            // fields unchanged.
            if (IsValid())
            {
                writer.Write(this.use);
                writer.Write(this.scaleMin);
                writer.Write(this.scaleMax);
                writer.Write(this.zoneMin);
                writer.Write(this.zoneMax);
                writer.Write((short)this.format);
                writer.Write((short)this.meterType);
                color.StoreData(writer);
                yAxis.StoreData(writer);
                writer.Write(this.monitorGroupNo);
            }

            writer.Close();
            memoryStream.Close();

            return memoryStream.ToArray();
        }

        public bool RestoreData(byte[] data)
        {
            bool result = false;

            System.IO.MemoryStream stream = new System.IO.MemoryStream(data);
            System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);

            int version = reader.ReadInt32();

            // Version 0 has no tag and no monitor group, so those fields keep their current
            // values. Its validity test uses the channel number alone.
            if (version == 0)
            {
                result = true;
                this.index = reader.ReadInt16();
                this.logicalChNo = reader.ReadInt64();
                if (this.logicalChNo >= 0)
                {
                    this.use = reader.ReadBoolean();
                    this.scaleMin = reader.ReadDouble();
                    this.scaleMax = reader.ReadDouble();
                    this.zoneMin = reader.ReadDouble();
                    this.zoneMax = reader.ReadDouble();
                    this.format = (DigitFormat)reader.ReadInt16();
                    this.meterType = (MeterType)reader.ReadInt16();
                    // color is a field, not a property, so calling the mutating RestoreData
                    // updates the stored struct in place and not a copy.
                    this.color.RestoreData(reader);
                    this.yAxis.RestoreData(reader);
                }
            }
            else if (version == 1)
            {
                result = true;
                this.index = reader.ReadInt16();
                this.logicalChNo = reader.ReadInt64();
                this.tagID = reader.ReadString();

                // The tag has just been read, so IsValid here sees the stored identity and matches
                // the condition StoreData used when writing.
                if (IsValid())
                {
                    this.use = reader.ReadBoolean();
                    this.scaleMin = reader.ReadDouble();
                    this.scaleMax = reader.ReadDouble();
                    this.zoneMin = reader.ReadDouble();
                    this.zoneMax = reader.ReadDouble();
                    this.format = (DigitFormat)reader.ReadInt16();
                    this.meterType = (MeterType)reader.ReadInt16();
                    this.color.RestoreData(reader);
                    this.yAxis.RestoreData(reader);
                    this.monitorGroupNo = reader.ReadInt32();
                }
            }

            reader.Close();
            stream.Close();

            return result;
        }

        /// <summary>
        /// Returns true when the wave has a non-negative channel number or a non-empty tag. For
        /// example, channel -1 with an empty tag is invalid.
        /// </summary>
        public bool IsValid()
        {
            return (logicalChNo >= 0 || !string.IsNullOrEmpty(tagID));
        }
    }
}
