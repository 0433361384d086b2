/*
 * Reports free hard-disk space and whether the server is in trial mode.
 */
using System;

namespace MelviRix.Test.Base
{
    public struct ServerStatus
    {
        public Int64 HardDiskFreeSpace { get; set; }
        public bool trialMode { get; set; }
    }
}
