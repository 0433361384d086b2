/*
 * Holds the settings of one oscilloscope or recorder channel and moves them in three ways. Write
 * and Read turn the channel into a binary record and back, and each field has a fixed place in
 * that record. UpdateSetting copies device-read settings onto an existing channel. CompareTo tells
 * which channel a setting belongs to by its ChNo and SubChNo pair. Read must take the fields in
 * exactly the order and types that Write puts them out, or every later field, and every later
 * channel in the same stream, is misread.
 */
using System.IO;

namespace MelviRix.Osci
{
    /// <summary>
    /// Settings of one oscilloscope / recorder channel. A channel is named by its unit channel
    /// number and sub-channel number (0 for single-channel modules).
    /// </summary>
    public class OsciChannel
    {
        public int ChNo { get; set; }
        public int SubChNo { get; set; }
        public string ChLabel { get; set; }
        /// <summary>
        /// Module name, e.g. "M720281"; "CT" marks a current sensor element.
        /// </summary>
        public string Module { get; set; }
        public string SerialNo { get; set; }
        public string Unit { get; set; }
        public bool Visible { get; set; }

        public CouplingMode Coupling { get; set; }
        public ProbeType Probe { get; set; }
        public RangeType Range { get; set; }
        public double Offset { get; set; }
        public double Scale { get; set; }
        public int BWidth { get; set; }

        public OrTriggerType OrTrigger { get; set; }
        public AndTriggerType AndTrigger { get; set; }
        public double TriggerLevel { get; set; }
        public double TriggerWin { get; set; }

        /// <summary>
        /// Linear scaling y = A * x + B, on when ABModeOn.
        /// </summary>
        public bool ABModeOn { get; set; }
        public double A { get; set; }
        public double B { get; set; }

        /// <summary>
        /// The channel samples at the device sample rate divided by this ratio.
        /// </summary>
        public int SampleRateRatio { get; set; }

        /// <summary>
        /// Current input terminal, an int of IConTypes.
        /// </summary>
        public int ConType { get; set; }
        public double Ratio { get; set; }
        public int Synchronization { get; set; }
        public int FreqCutoff { get; set; }
        public int Resistance { get; set; }
        public bool DOCancel { get; set; }

        /// <summary>
        /// Sets the defaults that give a neutral channel: A = 1 and B = 0 make the A/B scaling y =
        /// 1 * x + 0, and Scale, Ratio and SampleRateRatio of 1 leave values and rates unchanged.
        /// The empty strings keep Write from ever meeting a null on a freshly made channel.
        /// </summary>
        public OsciChannel()
        {
            ChLabel = "";
            Module = "";
            SerialNo = "";
            Unit = "";
            Probe = ProbeType.X1;
            Scale = 1.0;
            A = 1.0;
            SampleRateRatio = 1;
            Ratio = 1.0;
        }

        /// <summary>
        /// True when this is the channel chNo / subChNo.
        /// </summary>
        public bool CompareTo(int chNo, int subChNo)
        {
            // Returns a match, not an ordering, and both numbers must agree: channel (2, 0) does
            // not match (2, 1).
            return ChNo == chNo && SubChNo == subChNo;
        }

        /// <summary>
        /// Each value goes out as its own binary type: ints and enums as Int32, doubles as 8 bytes,
        /// bools as 1 byte, and strings with a length prefix. A null string is written as "", so
        /// after a round trip through Read it comes back as "". A new field must be added here and
        /// in Read at the same place.
        /// </summary>
        internal void Write(BinaryWriter writer)
        {
            writer.Write(ChNo);
            writer.Write(SubChNo);
            writer.Write(ChLabel ?? "");
            writer.Write(Module ?? "");
            writer.Write(SerialNo ?? "");
            writer.Write(Unit ?? "");
            writer.Write(Visible);
            // Enums are stored by their int value, so renaming a member or adding an alias keeps
            // old records readable, but changing a member's value does not.
            writer.Write((int)Coupling);
            writer.Write((int)Probe);
            writer.Write((int)Range);
            writer.Write(Offset);
            writer.Write(Scale);
            writer.Write(BWidth);
            writer.Write((int)OrTrigger);
            writer.Write((int)AndTrigger);
            writer.Write(TriggerLevel);
            writer.Write(TriggerWin);
            writer.Write(ABModeOn);
            writer.Write(A);
            writer.Write(B);
            writer.Write(SampleRateRatio);
            writer.Write(ConType);
            writer.Write(Ratio);
            writer.Write(Synchronization);
            writer.Write(FreqCutoff);
            writer.Write(Resistance);
            writer.Write(DOCancel);
        }

        /// <summary>
        /// Starts from the constructor defaults, but every field is then overwritten from the
        /// stream. If the data ends early, BinaryReader throws EndOfStreamException, and the caller
        /// handles it.
        /// </summary>
        internal static OsciChannel Read(BinaryReader reader)
        {
            OsciChannel ch = new OsciChannel();
            ch.ChNo = reader.ReadInt32();
            ch.SubChNo = reader.ReadInt32();
            ch.ChLabel = reader.ReadString();
            ch.Module = reader.ReadString();
            ch.SerialNo = reader.ReadString();
            ch.Unit = reader.ReadString();
            ch.Visible = reader.ReadBoolean();
            ch.Coupling = (CouplingMode)reader.ReadInt32();
            ch.Probe = (ProbeType)reader.ReadInt32();
            ch.Range = (RangeType)reader.ReadInt32();
            ch.Offset = reader.ReadDouble();
            ch.Scale = reader.ReadDouble();
            ch.BWidth = reader.ReadInt32();
            ch.OrTrigger = (OrTriggerType)reader.ReadInt32();
            ch.AndTrigger = (AndTriggerType)reader.ReadInt32();
            ch.TriggerLevel = reader.ReadDouble();
            ch.TriggerWin = reader.ReadDouble();
            ch.ABModeOn = reader.ReadBoolean();
            ch.A = reader.ReadDouble();
            ch.B = reader.ReadDouble();
            ch.SampleRateRatio = reader.ReadInt32();
            ch.ConType = reader.ReadInt32();
            ch.Ratio = reader.ReadDouble();
            ch.Synchronization = reader.ReadInt32();
            ch.FreqCutoff = reader.ReadInt32();
            ch.Resistance = reader.ReadInt32();
            ch.DOCancel = reader.ReadBoolean();
            return ch;
        }

        /// <summary>
        /// Takes the settings read from a device, keeping this channel's label and visibility.
        /// </summary>
        internal void UpdateSetting(OsciChannel other)
        {
            // Copies everything except ChNo and SubChNo, which say which channel this is, and
            // ChLabel and Visible, which stay as the user set them. other must not be null,
            // because each line reads a member of it.
            Module = other.Module;
            SerialNo = other.SerialNo;
            Unit = other.Unit;
            Coupling = other.Coupling;
            Probe = other.Probe;
            Range = other.Range;
            Offset = other.Offset;
            Scale = other.Scale;
            BWidth = other.BWidth;
            OrTrigger = other.OrTrigger;
            AndTrigger = other.AndTrigger;
            TriggerLevel = other.TriggerLevel;
            TriggerWin = other.TriggerWin;
            ABModeOn = other.ABModeOn;
            A = other.A;
            B = other.B;
            SampleRateRatio = other.SampleRateRatio;
            ConType = other.ConType;
            Ratio = other.Ratio;
            Synchronization = other.Synchronization;
            FreqCutoff = other.FreqCutoff;
            Resistance = other.Resistance;
            DOCancel = other.DOCancel;
        }
    }
}
