namespace MelviRix.Platform
{
    /// <summary>
    /// LEFT, CENTER and RIGHT share the values of Left, Center and Right. They compare equal, and a
    /// switch cannot use both names of one value as case labels.
    /// </summary>
    public enum Alignment
    {
        Left,
        Center,
        Right,
        LeftCenter,
        CenterCenter,
        RightCenter,
        LEFT = Left,
        CENTER = Center,
        RIGHT = Right,
    }

    public enum FontStyle
    {
        Regular,
        Bold,
        Italic,
        Pen,
        Normal = Regular,
        NORMAL = Regular,
    }

    public enum FillMode
    {
        NONE,
        Fill,
        Solid,
        StretchFill,
        Display,
        Normal = NONE,
        SolidFill = Solid,
    }

    public enum TimerType
    {
        Scrollbar,
        MouseMove,
        TILE,
        BlinkTimer,
    }

    public enum CursorType
    {
        Default,
        Arrow,
        UpDown,
        LeftRight,
        Size,
        Hand,
        DEFAULT = Default,
        ARROW = Arrow,
        NS = UpDown,
        EW = LeftRight,
        Horizontal = LeftRight,
        SIZE = Size,
        HAND = Hand,
    }

    public enum MouseButtons
    {
        None,
        Left,
        Right,
        Middle,
        LEFT = Left,
        RIGHT = Right,
    }

    public enum LineTypes
    {
        Normal,
        Dot,
        Dash,
    }

    /// <summary>
    /// Both is 3, which equals Start | End numerically, although the enum is not marked [Flags].
    /// </summary>
    public enum LineArrow
    {
        Disable,
        Start,
        End,
        Both,
    }
}
