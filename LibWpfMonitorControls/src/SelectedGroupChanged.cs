/*
 * Delegate passing the sender and the index of a group.
 */
namespace MelviRix.WPF.Controls.Monitor
{
  public delegate void SelectedGroupChanged(object sender, int groupIndex);
}
