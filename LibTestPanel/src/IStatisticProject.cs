/*
 * Declares a single method through which a caller passes a list of TestItem selections.
 */
using System.Collections.Generic;

namespace MelviRix.Test.Panel
{
    public interface IStatisticProject
    {
        void SetSelectedTestItems(List<TestItem> testItems);
    }
}
