/*
 * Delegate for handlers that receive the sender and a file name.
 */
namespace MelviRix.WPF.Controls.Monitor
{
  public delegate void DataFileEventHandler(object sender, string fileName);
}
