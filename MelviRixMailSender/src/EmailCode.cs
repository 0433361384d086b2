namespace MelviRix.LibMailSender
{
    /// <summary>
    /// Result of sending a mail, as the test service's SendTestMailMsg returns it (047).
    /// </summary>
    public enum EmailCode
    {
        NoError = 0,
        /// <summary>
        /// The server, sender or receiver is not given or not a valid address
        /// </summary>
        InvalidAddress,
        /// <summary>
        /// The SMTP server could not be reached or refused the mail
        /// </summary>
        SendFailed,
    }
}
