namespace MelviRix.LibMailSender
{
    /// <summary>
    /// Result of sending a mail, as the test service's SendTestMailMsg returns it (047).
    /// </summary>
    public enum EmailCode
    {
        NoError = 0,
    }
}
