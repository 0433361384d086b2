namespace MelviRix.Test.Panel
{
    #region Enum
    /// <summary>
    /// 0 means no channel, 1 to 12 are current channels and 13 to 24 voltage channels. The voltage
    /// channel of terminal n is n + 12, so U3 = 15.
    /// </summary>
    public enum ChannelRelationType
    {
        None = 0,   // No Channel
        I1 = 1,     // Current channel of Terminal 1
        I2 = 2,     //// Current channel of Terminal 2
        I3 = 3,     //// Current channel of Terminal 3
        I4 = 4,     //// Current channel of Terminal 4
        I5 = 5,     //// Current channel of Terminal 5
        I6 = 6,     //// Current channel of Terminal 6
        I7 = 7,     //// Current channel of Terminal 7
        I8 = 8,     //// Current channel of Terminal 8
        I9 = 9,     //// Current channel of Terminal 9
        I10 = 10,   //// Current channel of Terminal 10
        I11 = 11,   //// Current channel of Terminal 11
        I12 = 12,   //// Current channel of Terminal 12
        U1 = 13,    //// Voltage channel of Terminal 1
        U2 = 14,    //// Voltage channel of Terminal 2
        U3 = 15,    //// Voltage channel of Terminal 3
        U4 = 16,    //// Voltage channel of Terminal 4
        U5 = 17,    //// Voltage channel of Terminal 5
        U6 = 18,    //// Voltage channel of Terminal 6
        U7 = 19,    //// Voltage channel of Terminal 7
        U8 = 20,    //// Voltage channel of Terminal 8
        U9 = 21,    //// Voltage channel of Terminal 9
        U10 = 22,   //// Voltage channel of Terminal 10
        U11 = 23,   //// Voltage channel of Terminal 11
        U12 = 24,   //// Voltage channel of Terminal 12
        // Names the panels (045) use.
        Unused = None,
    };
    #endregion Parameter

    #region Event Handlers
    /// <summary>
    /// nextChannel is optional and is null unless the raiser passes one.
    /// </summary>
    public delegate void ChannelItemChangedEventHandler(object sender, Base.TestChannelSetting channel,
                                                             Base.TestChannelSetting nextChannel = null);
    #endregion Event Handlers

    public interface IChannelSettingPanel
    {
        #region Property
        /// <summary>
        /// These are properties rather than events, so assigning replaces any handler already held.
        /// Use += to add one instead.
        /// </summary>
        ChannelItemChangedEventHandler ChannelAdded { get; set; }
        ChannelItemChangedEventHandler ChannelRemoved { get; set; }
        #endregion Property

        #region Methods
        void Initialize();
        int ChannelNum { get; }
        void EnablePanel(bool enable);
        void AddChannel(Base.TestChannelSetting testChannelSetting, IServerDataModel serverDataModel);
        void RemoveSelectedChannels();
        void RemoveAllChannels();
        string GroupName { get; set; }
        string GetChannelName(int channelIndex);
        bool ContainTermial(long termialID);
        bool ContainChannel(long channelID);
        /// <summary>
        /// Both conversions report success through the return value.
        /// </summary>
        bool ConvertDataToFrame(Base.TestGroupSetting setting);
        bool ConvertFrameToData(Base.TestGroupSetting setting);
        #endregion Methods
    }
}
