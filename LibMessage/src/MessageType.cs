/*
 * Kinds of message that select a panel's icon and dialog title.
 */
namespace MelviRix.Message
{
    public enum MessageType
    {
        Information,
        Warning,
        Error
    }
}
