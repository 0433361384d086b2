/*
 * Delegate passing the sender and two long cursor values, A and B.
 */
namespace MelviRix.WPF.Controls.Monitor
{
  public delegate void DigitalCursorChangedEvent(object sender, long cursorA, long cursorB);
}
