/*
 * Supplies an item count and a list of items taken by start index and count.
 */
using System.Collections.Generic;

namespace MelviRix.WPF.Controls.Monitor
{
  public interface IItemsProvider<T>
  {
    int GetCount();
    IList<T> GetRange(int startIndex, int count);
  }
}
