namespace MelviRix.Test.Panel
{
    public static class ChannelHelper
    {
        /// <summary>
        /// A channel measures temperature when its unit is a temperature unit (as the server's
        /// tests judge it).
        /// </summary>
        public static bool IsTemperatureChannel(string unit)
        {
            return unit == "°C" || unit == "C" || unit == "℃" || unit == "K";
        }
    }
}
