/*
 * Delegate for handlers that receive the sender and a userCursor flag.
 */
namespace MelviRix.WPF.Controls.Monitor
{
  public delegate void AutoZoomEventHandler(object sender, bool userCursor);
}
