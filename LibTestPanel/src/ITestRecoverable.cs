/*
 * Declares pause and resume for a test, each returning an ErrorCode, plus a CanPause query.
 */
using MelviRix.Message;

namespace MelviRix.Test.Panel
{
    public interface ITestRecoverable
    {
        ErrorCode Pause();
        ErrorCode Resume();
        bool CanPause();
    }
}
