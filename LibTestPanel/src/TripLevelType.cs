namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Index of a trip level in YAxisSetting.tripUse/tripValue/tripColor.
    /// </summary>
    public enum TripLevelType
    {
        UpperLimit = 0,
        LowerLimit = 1,
        UpperAlarm = 2,
        LowerAlarm = 3,
    }
}
