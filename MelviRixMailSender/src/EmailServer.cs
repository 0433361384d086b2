namespace MelviRix.LibMailSender
{
    /// <summary>
    /// The SMTP server mails are sent through, as the test service's mail operations carry it (047)
    /// </summary>
    public class EmailServer
    {
        /// <summary>
        /// Host name or address of the SMTP server
        /// </summary>
        public string Host { get; set; }

        public int Port { get; set; }

        public bool EnableSsl { get; set; }

        /// <summary>
        /// Account on the server; empty sends without logging in
        /// </summary>
        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// The sender's address
        /// </summary>
        public string From { get; set; }

        public EmailServer()
        {
            Host = "";
            Port = 25;
            UserName = "";
            Password = "";
            From = "";
        }
    }
}
