using MelviRix.Platform;

namespace MelviRix.Graph.Core
{
    /// <summary>
    /// Node that holds child objects; children are laid out in the group's own coordinates.
    /// </summary>
    public class GraphGroup : GraphObj
    {
        public GraphGroup(GraphObj parent, int x, int y, int width, int height, int borderWidth = 0, FillMode fillMode = FillMode.Fill)
            : base(parent, x, y, width, height)
        {
            this.borderWidth = borderWidth;
            this.fillMode = fillMode;
        }

        public GraphGroup(GraphObj parent)
            : this(parent, 0, 0, 0, 0)
        {
        }
    }
}
