using System;

namespace MelviRix.Test.Base
{
    [Flags] 
    public enum TestRunStatus
    {
        None = 0,

        // (mapped to BaseTestInfo.status)
        Created = 0x01, // 新建但尚未运行(可切换状态：运行->新建)
        Running = 0x02,  // 运行中(可切换状态：运行中->取消中，其它动作不允许)
        Finished = 0x04, // 最终完成(结果显示用)
        Abnormal = 0x08,  // 异常状态

        // 优先顺序为： Finished > Abnormal > TestPausing(supported only base status == Running) > StartConditionMatched > StopConditionMatched > 报告生成中 

        StopConditionMatched = 0x10, // 测试中达到停止条件
        StartConditionMatched = 0x20, // 测试中达到开始条件

        TestPausing = 0x40, // 暂停(base status == Running)

        RunMask = 0x0F, // Bit 0-3 : 用于标记该测试的运行主状态
        ConditionMask = 0xF0,  // Bit 4-7 : 用于标记该测试的条件满足状态(目前定义2个条件: 开始、结束)

        // Names the server (036), DB access (040) and panels (045) use, each with the value that
        // means the same here.
        // run state masks
        TR_RUNNING_MASK = RunMask,
        OperateMask = RunMask,
        TEST_STATUS_MASK = RunMask,
        StatusMask = RunMask, // 044
        Status_MASK = RunMask,
        StatusDetail_MASK = RunMask,
        // reason / condition masks
        ReasonMask = ConditionMask,
        TestResult_MASK = ConditionMask,
        kAbortMask = ConditionMask,
        // Created (not started, or reset / cancelled back to it)
        TR_CREATED = Created,
        INIT = Created,
        Create = Created,
        BEFORETEST = Created,
        Idle = Created,
        Waiting = Created,
        NotReady = Created,
        Unloaded = Created,
        kIdle = Created,
        CanceledBeforeStart = Created,
        Normal = Created, // a manual test's state between its runs
        // Running
        TR_RUNNING = Running,
        RUNNING = Running,
        CONFIRMING = Running,
        kRunning = Running,
        // Finished
        TR_FINISHED = Finished,
        FINISHED = Finished,
        DONE = Finished,
        Done = Finished, // 044
        Completed = Finished,
        Stopped = Finished,
        STOPPED = Finished,
        kStopped = Finished,
        // ended without finishing
        TR_UNGRACEFUL_MASK = Abnormal,
        StoppedByAbnormal = Abnormal,
        ERROR = Abnormal,
        CANCELED = Abnormal,
        Canceled = Abnormal,
        Cancelled = Abnormal,
        // condition bits
        TR_CONDITIONTRIGGERFINISH_MASK = StopConditionMatched,
        TestingConditionMatched = StopConditionMatched,
        ByCondition = StopConditionMatched,
        Fail_StopConditionHit = StopConditionMatched,
        StopByComplete = StopConditionMatched,
        TR_CONDITIONTRIGGERSTART_MASK = StartConditionMatched,
        StoppedByCondition = Finished | StopConditionMatched,
        // pausing: a finished run carrying the TestPausing bit
        TR_PAUSING_MASK = TestPausing,
        IsPause = TestPausing, // 044
        PauseByUser = Finished | TestPausing,
        kPaused = Finished | TestPausing,
        kMask = RunMask | TestPausing, // run state with the pause bit, so kStopped and kPaused differ
        // flag bits outside the two nibbles
        TR_PARTIAL_DACQSTOPPED = 0x100, // part of the acquisition was stopped before the test ended
        TR_PARTIAL_MASK = TR_PARTIAL_DACQSTOPPED,
        FILED = 0x200, // archived
        kAbortByProcessDataFull = 0x80, // reason bit: stopped because the data store was full
        // Names the panels (045) use.
        初始化完成 = Created,
    }
}
