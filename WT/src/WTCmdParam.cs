/*
 * Carries one instrument command: code, sent text, group, read-back query, execute time and
 * read-back value, between the handlers.
 */
using System;

namespace MelviRix.Driver
{
    public class WTCmdParam
    {
        public int commandValue = 0;
        public string commandString = "";
        public int commandGroup = 0;
        public int commandType = 0;
        public int codeIndex = 0;
        public DateTime executeTime = DateTime.MinValue;
        public string queriesResultCommand = "";
        public string strSettedVal = "";
    }
}
