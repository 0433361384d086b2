namespace MelviRix.Test.Panel
{
    /// <summary>
    /// Message numbers of the panels' results; MsgNoError is ErrorCode's success value.
    /// </summary>
    public static class MessageDefine
    {
        public const int MsgNoError = 0;
    }
}
