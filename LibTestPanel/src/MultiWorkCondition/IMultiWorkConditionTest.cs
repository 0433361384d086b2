/*
 * Declares pause control for a test with several work conditions. A pause can wait for the current
 * condition and then run a callback, be cancelled, or abort immediately; resume and result reset
 * are also provided.
 */
using MelviRix.Message;

namespace MelviRix.Test.Panel.MultiWorkCondition
{
    public interface IMultiWorkConditionTest
    {
        bool PauseAfterCurrentConditionFinish(System.Action pausedAction);
        bool CancelPauseRequest();
        bool IsWaitingForPause();
        ErrorCode AbortCurrentConditionAndPause();
        ErrorCode Resume();
        bool CanPause();
        ErrorCode ResetSelectWorkConditionResult();
    }
}
