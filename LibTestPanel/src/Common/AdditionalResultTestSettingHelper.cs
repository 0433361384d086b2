/*
 * Finds the folder that holds a test setting's additional results, then asks the setting to load
 * them from it or save them to it. Both public methods build the folder the same way, from the
 * global data folder plus the relative path of the setting's complete form. Each returns false
 * without calling the setting when the setting is null or the folder comes out empty.
 */
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel.Common
{
    public static class AdditionalResultTestSettingHelper
    {
        /// <summary>
        /// 加载测试结果
        /// </summary>
        /// <param name="testSetting"></param>
        /// <returns></returns>
        public static bool LoadTestResult(IAdditionalResultTestSetting testSetting)
        {
            bool ret = false;

            if (testSetting != null)
            {
                string testDataBaseDir = GetTestDataBaseDir(testSetting);
                if (!string.IsNullOrEmpty(testDataBaseDir))
                {
                    ret = testSetting.LoadAdditionalResults(testDataBaseDir);
                }
            }

            return ret;
        }

        /// <summary>
        /// 保存测试结果
        /// </summary>
        /// <param name="testSetting"></param>
        /// <returns></returns>
        public static bool SaveTestResult(IAdditionalResultTestSetting testSetting)
        {
            bool ret = false;

            if (testSetting != null)
            {
                string testDataBaseDir = GetTestDataBaseDir(testSetting);
                if (!string.IsNullOrEmpty(testDataBaseDir))
                {
                    ret = testSetting.SaveAdditionalResultFiles(testDataBaseDir);
                }
            }

            return ret;
        }

        /// <summary>
        /// 获取测试数据基目录
        /// </summary>
        /// <param name="testSetting"></param>
        /// <returns></returns>
        private static string GetTestDataBaseDir(IAdditionalResultTestSetting testSetting)
        {
            // Plain string concatenation adds no separator, so one of the two parts must supply
            // it. A null part counts as empty, so the result is empty only when both parts are
            // null or empty, and callers then return false.
            return SystemSetting.Setting.DataFolder + testSetting.GetCompleteSetting().MakeRelativeFilePath();
        }
    }
}
