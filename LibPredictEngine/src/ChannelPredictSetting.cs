/*
 * Holds one channel's prediction configuration: whether prediction is on, which named algorithm to
 * use, a time length that the engine divides by the source interval, and an extra parameter string
 * passed to the algorithm.
 */
namespace MelviRix.Server.LibPredictEngine
{
    public class ChannelPredictSetting
    {
        public bool EnablePredict { get; set; }
        public string AlgorithmName { get; set; }
        public double PredictTimeLen { get; set; }
        public string AdditionalParam { get; set; }

        public ChannelPredictSetting(bool enable, string algorithmName, double predictTimeLen, string additionalParam)
        {
            this.EnablePredict = enable;
            this.AlgorithmName = algorithmName;
            this.PredictTimeLen = predictTimeLen;
            this.AdditionalParam = additionalParam;
        }
    }
}
