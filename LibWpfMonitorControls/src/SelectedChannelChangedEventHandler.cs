/*
 * Delegate passing the sender with a group number and a wave number.
 */
namespace MelviRix.WPF.Controls.Monitor
{
  public delegate void SelectedChannelChangedEventHandler(
    object sender, int groupNo, int waveNo);
}
