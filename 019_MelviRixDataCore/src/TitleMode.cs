namespace MelviRix.Data.Core
{
    public enum TitleMode
    {
        /// <summary>
        /// Tag shows the tag title on the axis; AxisTitle shows the axis title text.
        /// </summary>
        Tag = 0,
        AxisTitle = 1
    }
}
