/*
 * Groups one output command: a channel and value to write, plus channel names and checkers for
 * finish and result.
 */
using MelviRix.Test.Script;

namespace MelviRix.Test.Panel
{
    internal struct OutputCommand
    {
        public string chName;
        public double value;
        public string finishChName;
        public string resultChName;
        public OutputChecker finishChecker;
        public OutputChecker resultChecker;
    }
}
