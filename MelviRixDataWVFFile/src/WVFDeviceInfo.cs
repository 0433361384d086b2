using System;
using System.Collections.Generic;

namespace MelviRix.Data.WVFFile
{
    /// <summary>
    /// What a wave file's header says about the recording.
    /// </summary>
    public class WVFDeviceInfo
    {
        public double hResolution;
        public DateTime triggerTime;
        public List<WVFTagInfo> tagInfos = new List<WVFTagInfo>();
    }
}
