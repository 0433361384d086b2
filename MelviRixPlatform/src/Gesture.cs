using System.Drawing;

namespace MelviRix.Platform
{
    /// <summary>
    /// Touch gestures handed to the graph objects with mouse input (null for plain mouse input).
    /// </summary>
    public class Gesture
    {
    }

    public class PanGesture : Gesture
    {
        public int Touches;
        public Point Translation;
    }

    public enum SwipeDirection
    {
        Left,
        Right,
        Up,
        Down,
    }

    public class SwipeGesture : Gesture
    {
        public SwipeDirection Direction;
    }

    public class PinchGesture : Gesture
    {
        public double Velocity;
    }

    public class TapGesture : Gesture
    {
    }
}
