/*
 * Reads TestRunStatus as flags: the bits under RunMask hold one run state compared for equality,
 * while StartConditionMatched, TestingConditionMatched and TestPausing are tested as separate
 * bits.
 */
namespace MelviRix.Test.Base
{
    public static class TestRunnerStatusHelper
    {
        /// <summary>
        /// This is an extension method, as is IsTestPausing; the others must be called on the
        /// class.
        /// </summary>
        public static bool IsTestRunning(this TestRunStatus status)
        {
            return (status & TestRunStatus.RunMask) == TestRunStatus.Running;
        }
        public static bool IsTestFinished(TestRunStatus status)
        {
            // The Finished and Abnormal run states both count as finished.
            return ((status & TestRunStatus.RunMask) == TestRunStatus.Finished || (status & TestRunStatus.RunMask) == TestRunStatus.Abnormal);
        }
        public static bool IsTestCreated(TestRunStatus status)
        {
            return (status & TestRunStatus.RunMask) == TestRunStatus.Created;
        }
        public static bool IsTestStartConditionMatched(TestRunStatus status)
        {
            return (status & TestRunStatus.StartConditionMatched) > 0;
        }

        public static bool IsTestStopConditionMatched(TestRunStatus status)
        {
            return (status & TestRunStatus.TestingConditionMatched) > 0;
        }
        public static bool IsTestPausing(this TestRunStatus status)
        {
            // True only when the run state is finished and the TestPausing bit is also set.
            return IsTestFinished(status) && ((status & TestRunStatus.TestPausing) == TestRunStatus.TestPausing);
        }
    }
}
