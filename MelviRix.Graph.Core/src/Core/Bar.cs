using MelviRix.Graph.Core.UI;
using MelviRix.Platform;

namespace MelviRix.Graph.Core
{
    /// <summary>
    /// Thumb track of a scrollbar (the parent). position and size are the thumb's offset and
    /// length along the track; the drag state is shared by all bars.
    /// </summary>
    public class Bar : GraphObj
    {
        public static AreaType where = AreaType.None;
        public static long clickPos;
        public static long targetPos;

        public long position;
        public long size;
        protected PColor topLeft;
        protected PColor bottomRight;

        public Bar(GraphObj parent, int x, int y, int width, int height, int borderWidth)
            : base(parent, x, y, width, height)
        {
            this.borderWidth = borderWidth;
            if (parent is Scrollbar)
                ((Scrollbar)parent).bar = this;
        }

        /// <summary>Part of the track at a coordinate along it (bar coordinates).</summary>
        public AreaType Where(long pos)
        {
            if (pos < position)
                return AreaType.PrevPage;
            if (pos >= position + size)
                return AreaType.NextPage;
            return AreaType.ScrollBox;
        }

        /// <summary>Scrollbar value at which the thumb's leading edge sits at pos on a track of length.</summary>
        public long CalcValue(long pos, long length)
        {
            Scrollbar scrollbar = parent as Scrollbar;
            if (scrollbar == null)
                return 0;
            long free = length - size;
            if (free <= 0)
                return scrollbar.min;
            return scrollbar.min + (long)((double)pos / free * (scrollbar.max - scrollbar.min - scrollbar.view));
        }
    }
}
