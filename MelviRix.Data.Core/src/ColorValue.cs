/*
 * Holds an ARGB colour as four int channels, with value equality and byte serialization. StoreData
 * and RestoreData read and write inline inside an enclosing setting's binary stream, so both must
 * keep the same A, R, G, B order.
 */
namespace MelviRix.Data.Core
{
    public struct ColorValue
    {
        public int A;
        public int R;
        public int G;
        public int B;

        public ColorValue(int a, int r, int g, int b)
        {
            this.A = a;
            this.R = r;
            this.G = g;
            this.B = b;
        }

        /// <summary>
        /// Each channel is cast to one byte, so only its low 8 bits are kept. For example, 300 is
        /// written as 44, and a read always yields 0 to 255.
        /// </summary>
        public void StoreData(System.IO.BinaryWriter writer)
        {
            writer.Write((byte)this.A);
            writer.Write((byte)this.R);
            writer.Write((byte)this.G);
            writer.Write((byte)this.B);
        }

        public void RestoreData(System.IO.BinaryReader reader)
        {
            this.A = reader.ReadByte();
            this.R = reader.ReadByte();
            this.G = reader.ReadByte();
            this.B = reader.ReadByte();
        }

        /// <summary>
        /// Two colours are equal only when all four channels match. Equals and GetHashCode build on
        /// this operator, so hashing stays consistent with ==.
        /// </summary>
        public static bool operator ==(ColorValue a, ColorValue b)
        {
            return (a.A == b.A && a.R == b.R && a.G == b.G && a.B == b.B);
        }

        public static bool operator !=(ColorValue a, ColorValue b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return (obj != null && obj is ColorValue && (this == (ColorValue)obj));
        }

        public override int GetHashCode()
        {
            return A.GetHashCode() ^ R.GetHashCode() ^ G.GetHashCode() ^ B.GetHashCode();
        }
    }		// ColorValue
}
