namespace MelviRix.Data.Engine
{
    /// <summary>
    /// Members have explicit int values, so reordering them keeps their numbers.
    /// </summary>
    public enum TaskType : int
    {
        DAQTask = 0,            // 一般類型，DAQ 任務
        GA10Task = 1,           // GA10, ESM-8010 通訊裝置
        DAQTaskNoResampler = 2, // 一般類型，DAQ 任務, 不用 resampler
        // Names 036 uses for the general DAQ task.
        AIO = DAQTask,
        TT_PTEST = DAQTask,
    };
}
