/*
 * Delegate passing the sender with a start and an end DateTime.
 */
using System;

namespace MelviRix.WPF.Controls.Monitor
{
  public delegate void SelectionRangeChangedEvent(object sender, DateTime startTime, DateTime endTime);
}
