/*
 * Two kinds: Channel (zero, the default) and Terminal.
 */
namespace MelviRix.Test.Base
{
    public enum ChannelIdentifiers
    {
        Channel,
        /// <summary>
        /// 以BenchTerminaleSetting为大单位;同一个group中，至多只能有一个启用端子channel
        /// </summary>
        Terminal
    }
}
