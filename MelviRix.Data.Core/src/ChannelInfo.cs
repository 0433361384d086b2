/*
 * Holds one measurement channel's configuration as a data-contract type, and maps channel-type bit
 * flags to data-type flags and back. ChannelInfo keeps four alarm slots, each with a type and a
 * value, beside its range and display fields. Clone gives a copy with its own alarm arrays, and
 * IsConfigEqual compares every field, both arrays included. ChannelTypeConvertor converts in
 * either direction through one shared table of flag pairs.
 */
using System;
using System.Runtime.Serialization;

namespace MelviRix.Data.Core
{
    [DataContract]
    public class ChannelInfo:ICloneable
    {
        [DataMember]
        public int no { get; set; }    // 채널번호
        [DataMember]
        public int type;             // 정수형, 군데이터 채널 등 
        [DataMember]
        public string unit;            // 태그 단위 mm, bar 등
        [DataMember]
        public string tagNo; // "BFP1-TI80B";    // tag 번호
        [DataMember]
        public string tagComment; // "Main Steam to Deareator";  // tag 설명
        [DataMember]
        public int decimalPoint;    // 소수점 위치
        [DataMember]
        public int pad;          // Unused(0x00)
        /// <summary>
        /// Slot i holds the type code for alarm level i+1, which AlarmHelper casts to AlarmType.
        /// </summary>
        [DataMember]
        // 알람 타입
        public short[] alarmTypes = new short[4];
        [DataMember]
        // 알람 값
        public double[] alarmValues = new double[4];
        [DataMember]
        public double origMin;     // float, 본래 전기신호의 하한값
        [DataMember]
        public double origMax;     // float, 본래 전기신호의 상한값
        [DataMember]
        public double min;         // float, 처리 후 원본 전기신호가 가지는 범위의 하한값
        [DataMember]
        public double max;         // float, 처리 후 원본 전기신호가 가지는 범위의 상한값
        [DataMember]
        public double rangeMin;
        [DataMember]
        public double rangeMax;

        /// <summary>
        /// Type codes by the value a channel carries, for the type field (010 names them so).
        /// </summary>
        public static class ValueType
        {
            /// <summary>
            /// This is the same code as TYPE.T_TEMP, since both come from ChannelType.Float.
            /// </summary>
            public const int FloatingPoint = (int)ChannelType.Float;
        }

        /// <summary>
        /// Channel-type codes for the type field (005 names them so).
        /// </summary>
        public enum TYPE
        {
            // A measured analog value (temperature, voltage): a float channel.
            T_TEMP = (int)ChannelType.Float,
        }

        public ChannelInfo()
        {
            this.type = 0;
            this.no = 0;
            this.unit = "";
            this.tagNo = "";
            this.tagComment = "";
            this.decimalPoint = 0;
            this.origMin = 0.0;
            this.origMax = 0.0;
            this.min = 0.0;
            this.max = 0.0;
            this.rangeMin = 0.0;
            this.rangeMax = 0.0;

            for (int i = 0; i < 4; i++)
            {
                alarmTypes[i] = 0;
                alarmValues[i] = 0;
            }
        }

        /// <summary>
        /// Copies the alarm arrays element by element into the new instance's own arrays, so
        /// changing a clone's slot leaves the source as it was. Only four slots are copied, the
        /// size the constructor allocates.
        /// </summary>
        public object Clone()
        {
            ChannelInfo info = new ChannelInfo();
            info.type = this.type;
            info.no = this.no;
            info.unit = this.unit;
            info.tagNo = this.tagNo;
            info.tagComment = this.tagComment;
            info.decimalPoint = this.decimalPoint;
            info.origMin = this.origMin;
            info.origMax = this.origMax;
            info.min = this.min;
            info.max = this.max;
            info.rangeMin = this.rangeMin;
            info.rangeMax = this.rangeMax;

            for (int i = 0; i < 4; i++)
            {
                info.alarmTypes[i] = this.alarmTypes[i];
                info.alarmValues[i] = this.alarmValues[i];
            }

            return info;
        }

        /// <summary>
        /// Returns false for null. Doubles are compared exactly with ==, so 0.1+0.2 and 0.3 differ.
        /// For each array, two nulls count as equal and one null as unequal; otherwise the lengths
        /// and then the elements must match, and the loop stops at the first mismatch. Each later
        /// check runs only if everything before it matched.
        /// </summary>
        public bool IsConfigEqual(ChannelInfo other)
        {
            bool result = false;
            if (other != null)
            {
                result = this.type == other.type
                    && this.no == other.no
                    && this.unit == other.unit
                    && this.tagNo == other.tagNo
                    && this.tagComment == other.tagComment
                    && this.decimalPoint == other.decimalPoint
                    && this.origMin == other.origMin
                    && this.origMax == other.origMax
                    && this.min == other.min
                    && this.max == other.max
                    && this.rangeMin == other.rangeMin
                    && this.rangeMax == other.rangeMax
                    ;

                if (result)
                {
                    if (alarmTypes != null && other.alarmTypes != null)
                    {
                        result = alarmTypes.Length == other.alarmTypes.Length;
                        for (int i = 0; i < alarmTypes.Length && result; i++)
                        {
                            result = alarmTypes[i] == other.alarmTypes[i];
                        }
                    }
                    else if (alarmTypes != null || other.alarmTypes != null)
                    {
                        result = false;
                    }
                }

                if (result)
                {
                    if (alarmValues != null && other.alarmValues != null)
                    {
                        result = alarmValues.Length == other.alarmValues.Length;
                        for (int i = 0; i < alarmValues.Length && result; i++)
                        {
                            result = alarmValues[i] == other.alarmValues[i];
                        }
                    }
                    else if (alarmValues != null || other.alarmValues != null)
                    {
                        result = false;
                    }
                }

            }
            return result;
        }
    }

    public class ChannelTypeConvertor
    {
        private struct ChTypePair
        {
            public uint chType;
            public uint dataType;

            public ChTypePair(uint chType, uint dataType)
            {
                this.chType = chType;
                this.dataType = dataType;
            }
        }

        /// <summary>
        /// Both conversions read this one table, so a change to a row affects both directions. Row
        /// order doesn't matter, because matches are only ORed together.
        /// </summary>
        private static ChTypePair[] chTypeTable = new ChTypePair[]
        {
            new ChTypePair(0x0000, 0x0000),
            new ChTypePair(0x0201, 0x1801),
            new ChTypePair(0x0002, 0x0002),
            new ChTypePair(0x0202, 0x0802),
            new ChTypePair(0x0004, 0x0004),
            new ChTypePair(0x0204, 0x0804),
            new ChTypePair(0x0104, 0x0404),
            new ChTypePair(0x0400, 0x0200),
            new ChTypePair(0x1000, 0x0100),
            new ChTypePair(0x2000, 0x2000),
            new ChTypePair(0x0800, 0x1000),
            new ChTypePair((uint)0x80000000, (uint)0x80000000),
        };

        /// <summary>
        /// An entry matches when all of its chType bits are set in the input, not when only some
        /// are, and each matching entry's dataType bits are ORed in. An input that matches no entry
        /// gives 0.
        /// </summary>
        public static void ConvertChTypeToDataType(int chType, out int dataType)
        {
            dataType = 0;
            uint ret = 0;
            int count = chTypeTable.Length;
            for (int i = 0; i < count; i++)
            {
                if ((chTypeTable[i].chType & chType) == chTypeTable[i].chType)
                {
                    ret |= chTypeTable[i].dataType;
                }
            }

            // The uint is reinterpreted as int, so a result with the top bit set comes out
            // negative.
            dataType = (int)ret;
        }

        /// <summary>
        /// Uses the same all-bits test on the dataType column and ORs the chType bits of the
        /// matches.
        /// </summary>
        public static void ConvertChTypeToPacket(int dataType, out int chType)
        {
            chType = 0;
            uint ret = 0;
            int count = chTypeTable.Length;
            for (int i = 0; i < count; i++)
            {
                if ((chTypeTable[i].dataType & dataType) == chTypeTable[i].dataType)
                {
                    ret |= chTypeTable[i].chType;
                }
            }

            chType = (int)ret;
        }
    }
}
