namespace MelviRix.LibMailSender
{
    /// <summary>
    /// The mail server settings the test service's mail operations carry (047). No code in the
    /// tree reads a member of it yet, so it has none.
    /// </summary>
    public class EmailServer
    {
    }
}
