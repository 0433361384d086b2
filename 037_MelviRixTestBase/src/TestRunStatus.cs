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
    }
}
