using MelviRix.Log;
using Script = MelviRix.Test.Script;

namespace MelviRix.Test.Panel.ParallelScript
{
    /// <summary>
    /// A parallel script's log (IScriptLogWriter): its lines go into the program log with the id
    /// of the runner's test.
    /// </summary>
    public class ScriptLogWriter : Script.Parallel.IScriptLogWriter
    {
        private readonly long _testId;

        public ScriptLogWriter(long testId)
        {
            _testId = testId;
        }

        public void WriteLog(Script.Parallel.LogLevel level, string message)
        {
            EventLogEntryType type = level == Script.Parallel.LogLevel.Error ? EventLogEntryType.Error
                : level == Script.Parallel.LogLevel.Warn ? EventLogEntryType.Warning : EventLogEntryType.Information;
            LogWriter.Instance.WriteToLog(type, string.Format("Script of test {0}: {1}", _testId, message));
        }
    }
}
