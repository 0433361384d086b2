/*
 * Declares three callback signatures: a bool-returning trigger handler, a validity-change
 * notifier, and a mark-range update.
 */
using MelviRix.Message;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
    public delegate bool TriggerEventHandler(object sender, int triggerNo);
    public delegate void ValidChangedEventHandler(bool valid);
    public delegate void UpdateMarkHandler(object sender, int startMarkNo, int endMarkNo);
}
