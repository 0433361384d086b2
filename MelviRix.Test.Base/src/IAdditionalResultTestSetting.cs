using System;
using System.Collections.Generic;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 测试结束后，需要存储和读取附加测试结果的实现接口
    /// </summary>
    public interface IAdditionalResultTestSetting : ITestExtendable
    {
        /// <summary>
        /// 存储附加的结果文件(每个结果文件的相对路径存储到 GetAdditionalResultRelFilePaths 列举的相对路径中)
        /// </summary>
        /// <param name="baseDir">存储路径的根目录</param>
        /// <returns>是否保存成功</returns>
        bool SaveAdditionalResultFiles(string baseDir);

        /// <summary>
        /// 加载附加的结果文件
        /// </summary>
        /// <param name="baseDir">读取路径的根目录</param>
        /// <returns>是否读取成功</returns>
        bool LoadAdditionalResults(string baseDir);

        /// <summary>
        /// 返回附加测试结果相对于 baseDir 的文件清单
        /// </summary>
        /// <returns>附加测试结果相对文件清单(相对于 baseDir，如"sub1/adad_edf.edf"等等)</returns>
        List<String> GetAdditionalResultRelFilePaths();
    }
}
