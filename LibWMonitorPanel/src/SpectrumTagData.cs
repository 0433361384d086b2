using System.Collections.Generic;

namespace MelviRix.Monitor
{
    /// <summary>
    /// The spectrum of one channel for WSpectrumTrend: its tag number and comment and the
    /// amplitude of each frequency line (line i at i times the frequency interval).
    /// </summary>
    public class SpectrumTagData
    {
        public string TagNo { get; set; }
        public string TagComment { get; set; }
        public List<double> AmpList { get; set; }
    }
}
