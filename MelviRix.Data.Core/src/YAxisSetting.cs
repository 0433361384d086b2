/*
 * Holds a Y axis's display settings, including four trip slots, each with a use flag, a value and
 * a colour. StoreData and RestoreData carry no version or length and write inline into the
 * enclosing wave's stream. Any change to the field order or to the slot count therefore breaks
 * reading of existing data. Every loop is fixed at four slots, so each trip array must have at
 * least four elements.
 */
namespace MelviRix.Data.Core
{
    public class YAxisSetting
    {
        public short no;
        public short mode;
        public AxisType type;
        public TitleMode titleMode;
        public string title;
        /// <summary>
        /// These three arrays are parallel: index i of each describes trip slot i.
        /// </summary>
        public bool[] tripUse;
        public double[] tripValue;
        public ColorValue[] tripColor;
        public short frontChNo;
        public bool gridUse;
        public double gridValue;

        public YAxisSetting()
        {
            this.no = 0;
            this.mode = 0;
            this.type = AxisType.Linear;
            this.titleMode = TitleMode.Tag;
            this.title = "";
            this.tripUse = new bool[4];
            this.tripValue = new double[4];
            this.tripColor = new ColorValue[4];
            for (int i = 0; i < 4; i++)
            {
                this.tripUse[i] = false;
                this.tripValue[i] = 0.0;
                this.tripColor[i] = new ColorValue();
            }
            this.frontChNo = 0;
            this.gridUse = false;
            this.gridValue = 1.0;
        }

        public void Initialize()
        {
            this.no = 0;
            this.mode = 0;
            this.type = AxisType.Linear;
            this.titleMode = TitleMode.Tag;
            this.title = "";
            for (int i = 0; i < 4; i++)
            {
                this.tripUse[i] = false;
                this.tripValue[i] = 0.0;
                // Array elements are variables, so the struct channels are zeroed in place without
                // replacing the ColorValue.
                this.tripColor[i].A = 0;
                this.tripColor[i].R = 0;
                this.tripColor[i].G = 0;
                this.tripColor[i].B = 0;
            }
            this.frontChNo = 0;
            this.gridUse = false;
            this.gridValue = 1.0;
        }

        public void StoreData(System.IO.BinaryWriter writer)
        {
            writer.Write((short)this.no);
            writer.Write((short)this.mode);
            // Enums are stored as 16-bit values and cast back on read, so their values must fit in
            // a short.
            writer.Write((short)this.type);
            writer.Write((short)this.titleMode);
            writer.Write((string)this.title);
            // Slots are written grouped by kind (all flags, then all values, then all colours),
            // not slot by slot, and RestoreData reads them in the same grouping.
            for (int i = 0; i < 4; i++)
            {
                writer.Write((bool)this.tripUse[i]);
            }
            for (int i = 0; i < 4; i++)
            {
                writer.Write((double)this.tripValue[i]);
            }
            for (int i = 0; i < 4; i++)
            {
                this.tripColor[i].StoreData(writer);
            }
            writer.Write((short)this.frontChNo);
            writer.Write((bool)this.gridUse);
            writer.Write((double)this.gridValue);
        }

        public void RestoreData(System.IO.BinaryReader reader)
        {
            this.no = reader.ReadInt16();
            this.mode = reader.ReadInt16();
            this.type = (AxisType)reader.ReadInt16();
            this.titleMode = (TitleMode)reader.ReadInt16();
            // BinaryReader reads the string through its length prefix, which is the counterpart of
            // BinaryWriter.Write(string).
            this.title = reader.ReadString();
            for (int i = 0; i < 4; i++)
            {
                this.tripUse[i] = reader.ReadBoolean();
            }
            for (int i = 0; i < 4; i++)
            {
                this.tripValue[i] = reader.ReadDouble();
            }
            for (int i = 0; i < 4; i++)
            {
                this.tripColor[i].RestoreData(reader);
            }
            this.frontChNo = reader.ReadInt16();
            this.gridUse = reader.ReadBoolean();
            this.gridValue = reader.ReadDouble();
        }

        /// <summary>
        /// Allocates new trip arrays. ColorValue is a struct, so assigning each element copies the
        /// colour, and the clone shares no mutable state with the original.
        /// </summary>
        public YAxisSetting Clone()
        {
            YAxisSetting clone = new YAxisSetting();
            clone.no = this.no;
            clone.mode = this.mode;
            clone.type = this.type;
            clone.titleMode = this.titleMode;
            clone.title = this.title;
            clone.tripUse = new bool[4];
            clone.tripValue = new double[4];
            clone.tripColor = new ColorValue[4];
            for (int i = 0; i < 4; i++)
            {
                clone.tripUse[i] = this.tripUse[i];
                clone.tripValue[i] = this.tripValue[i];
                clone.tripColor[i] = this.tripColor[i];
            }
            clone.frontChNo = this.frontChNo;
            clone.gridUse = this.gridUse;
            clone.gridValue = this.gridValue;

            return clone;
        }
    }
}
