namespace MelviRix.Data.CSVFile
{
    /// <summary>
    /// Channel constants shared with the panel view.
    /// </summary>
    public class PCF
    {
        /// <summary>
        /// Channel numbering and channel type flags.
        /// </summary>
        public enum CHTYPE : int
        {
            /// <summary>
            /// First math channel number (character-prefix numbering 0x40000000 plus 1); channel
            /// numbers below it are measurement channels.
            /// </summary>
            CHTYPE_INI_MATH = 0x40000001,
            /// <summary>
            /// Display channel flag in ChannelInfo.type: the channel's records hold a min/max pair
            /// (ChannelType.MinMaxMask).
            /// </summary>
            CHTYPE_INI_DISP = 0x01000000,
        }
    }
}
