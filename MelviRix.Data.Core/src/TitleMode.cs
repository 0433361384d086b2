namespace MelviRix.Data.Core
{
    public enum TitleMode
    {
        /// <summary>
        /// Tag shows the tag title on the axis; AxisTitle shows the axis title text.
        /// </summary>
        Tag = 0,
        AxisTitle = 1,
        // Names the server's tests (036) use.
        TITLEMODE_USERDEFINE = AxisTitle,
        YA_1 = Tag, // 029: title from the tag
        Auto = Tag, // 029
        USER_DEFINE = AxisTitle,
        // Names the panels (045) use.
        TITLE_MANUAL = AxisTitle,
        OPERATOR = AxisTitle,
        Detail = Tag,
        NameUnit = Tag,
        SameAsScalingName = Tag,
        Separate = Tag,
        TitleOnly = AxisTitle, // 051 WBarControl
    }
}
