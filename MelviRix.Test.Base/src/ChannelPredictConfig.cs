/*
 * Holds a channel's prediction settings and round-trips them through Json.NET. The settings are an
 * enable flag, an algorithm name, a prediction length in seconds, and an algorithm-specific JSON
 * parameter string. MakeConfigStr serializes the whole object and LoadConfigStr rebuilds one from
 * such a string. Both swallow exceptions and report failure only through their return value.
 */
using Newtonsoft.Json;
using System;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 通道预测功能的配置
    /// </summary>
    public class ChannelPredictConfig
    {
        /// <summary>
        /// 是否启用预测功能
        /// </summary>
        public bool EnablePredict { get; set; }

        /// <summary>
        /// 预测算法的名称（指向算法库里的某个可用算法）
        /// </summary>
        public string AlgorithmName { get; set; }

        /// <summary>
        /// 预测时间长度（单位：秒）
        /// </summary>
        public double PredictTimeLen { get; set; }

        /// <summary>
        /// 附加参数（Json格式，不同预测方法拥有的附加参数也不同）
        /// </summary>
        public string AdditionalParam { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public ChannelPredictConfig(bool enable, string algorithmName, double predictTimeLen, string additionalParam)
        {
            EnablePredict = enable;
            AlgorithmName = algorithmName;
            PredictTimeLen = predictTimeLen;
            AdditionalParam = additionalParam;
        }

        /// <summary>
        /// 将当前的配置导出成字符串
        /// </summary>
        /// <returns>字符创</returns>
        public string MakeConfigStr()
        {
            string configStr = "";
            try
            {
                // If serialization throws, the empty string assigned above is returned instead.
                configStr = JsonConvert.SerializeObject(this);
            }
            catch (Exception)
            {
            }
            return configStr;
        }

        /// <summary>
        /// 从字符串里导入配置
        /// </summary>
        /// <param name="configStr">配置的字符串</param>
        /// <returns>配置结果</returns>
        static public ChannelPredictConfig LoadConfigStr(string configStr)
        {
            ChannelPredictConfig predictConfig = null;
            // Null or empty input skips parsing and yields null, and so does any exception from
            // the deserializer, so callers must null-check the result.
            if (!string.IsNullOrEmpty(configStr))
            {
                try
                {
                    // The class has no parameterless constructor, so Json.NET builds the object
                    // through the four-argument constructor and binds its parameters by name to
                    // the JSON properties.
                    predictConfig = JsonConvert.DeserializeObject<ChannelPredictConfig>(configStr);
                }
                catch (Exception)
                {
                }
            }
            return predictConfig;
        }
    }
}
